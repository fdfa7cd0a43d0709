/*
 * Drives one combat attack through a timed phase machine and decides which contacts count as hits.
 * ObruchnikCombatCycle is started once per life by BeginLife and once per attack by TryBegin, and
 * each begin yields a new CombatStamp. Tick then advances phases by elapsed time and input checks,
 * while Cancel and ResumeAfterInterruption divert the cycle into SafeReturn, Suppressed or None.
 * Every phase change goes through Enter, which bumps a sequence number and raises Changed with a
 * CombatTransition. TryHit accepts a contact only while the matching phase is open, and only once
 * per player per stamp, against one clock that may not run backwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obruchnik.Runtime
{
    /// <summary>
    /// Identifies one attack: Life changes with each BeginLife and Cycle counts attacks within that
    /// life, so hits and plans tied to an older stamp stop matching once either part moves on.
    /// </summary>
    public readonly struct CombatStamp : IEquatable<CombatStamp>
    {
        public readonly long Life;
        public readonly long Cycle;

        public CombatStamp(long life, long cycle)
        {
            Life = life;
            Cycle = cycle;
        }

        public bool Equals(CombatStamp other) => Life == other.Life && Cycle == other.Cycle;
        public override bool Equals(object obj) => obj is CombatStamp value && Equals(value);
        /// <summary>
        /// Mixes both halves so stamps that differ only in Cycle usually hash differently; equality
        /// still compares both fields exactly.
        /// </summary>
        public override int GetHashCode() => (Life.GetHashCode() * 397) ^ Cycle.GetHashCode();
    }

    /// <summary>
    /// Low selects the lowered attack with its extra Lower, LowReady and Rise phases; MovingHigh
    /// lets a high attack keep walking.
    /// </summary>
    public readonly struct CombatIntent
    {
        public readonly bool Low;
        public readonly bool MovingHigh;
        public readonly int Target;
        public readonly float AimX;
        public readonly float AimY;
        public readonly float AimZ;
        public readonly float Heading;

        public CombatIntent(int target, bool low, bool movingHigh, float x, float y, float z, float heading)
        {
            Target = target;
            Low = low;
            MovingHigh = movingHigh;
            AimX = x;
            AimY = y;
            AimZ = z;
            Heading = heading;
        }
    }

    public readonly struct CombatHit
    {
        public readonly CombatStamp Stamp;
        public readonly int Player;
        public readonly int Damage;
        public readonly CombatHitPhase Kind;
        public readonly float TumbleSeconds;

        public CombatHit(CombatStamp stamp, int player, CombatHitPhase kind)
        {
            Stamp = stamp;
            Player = player;
            Kind = kind;
            // ThrustHit deals 50 with no tumble; every other kind, ArmHit and LoweringContact
            // included, deals 20 with a 2 second tumble.
            Damage = kind == CombatHitPhase.ThrustHit ? 50 : 20;
            TumbleSeconds = kind == CombatHitPhase.ThrustHit ? 0f : 2f;
        }
    }

    public readonly struct CombatTransition
    {
        public readonly CombatPhase Phase;
        public readonly CombatStamp Stamp;
        public readonly double Time;
        public readonly long Sequence;

        public CombatTransition(CombatPhase phase, CombatStamp stamp, double time, long sequence)
        {
            Phase = phase;
            Stamp = stamp;
            Time = time;
            Sequence = sequence;
        }
    }

    public static class ObruchnikStandingReach
    {
        /// <summary>
        /// 0.3025 is 0.55 squared, kept squared like the other reach values.
        /// </summary>
        public const float PaddingSquared = 0.3025f;

        /// <summary>
        /// Compares squared values to avoid a square root: distance must lie between 0.7 and 3.35,
        /// and forward squared at least 0.55 of distance squared keeps the target within about 42
        /// degrees of straight ahead. For distance 2 and forward 1.5, 2.25 ≥ 2.2 passes, while
        /// forward 1.4 gives 1.96 and fails. Height must lie between -0.35 and 2.30.
        /// </summary>
        public static bool InFront(float distanceSquared, float forward, float height) =>
            distanceSquared >= 0.7f * 0.7f && distanceSquared <= 3.35f * 3.35f && forward > 0f &&
            forward * forward >= 0.55f * distanceSquared && height >= -0.35f && height <= 2.30f;
    }

    /// <summary>
    /// Running counts every phase from Prepare to Rise in enum order, so the phase order here
    /// follows that enum's ordering.
    /// </summary>
    public sealed class ObruchnikCombatCycle
    {
        private const double WarningSeconds = 0.75d;
        private const double ThrustSeconds = 0.18d;
        private const double RetractSeconds = 0.40d;
        private const double RecoverySeconds = 1.00d;
        private const double CooldownSeconds = 2.00d;

        public CombatPhase Phase { get; private set; }
        public CombatStamp Stamp { get; private set; }
        public CombatIntent Intent { get; private set; }
        public double PhaseStarted { get; private set; }
        public CombatCancel LastCancellation { get; private set; }
        public long TransitionSequence { get; private set; }
        /// <summary>
        /// Latest accepted time; Time refuses anything earlier, so calls with stale timestamps are
        /// rejected instead of rewinding phase timing.
        /// </summary>
        private double clock;
        /// <summary>
        /// Set by BeginLife and Cancel, cleared by TryBegin; while set, damage is disarmed and
        /// Recover goes straight to Cooldown.
        /// </summary>
        private bool cancelled;
        /// <summary>
        /// Players already hit in the current stamp, kept apart for lowering contact and for both
        /// thrusts, so each player takes at most one of each per attack.
        /// </summary>
        private readonly HashSet<int> lowerHits = new HashSet<int>();
        private readonly HashSet<int> thrustHits = new HashSet<int>();
        public event Action<CombatTransition> Changed;

        /// <summary>
        /// Only the Lower phase and the two thrust phases can deal damage, and never after a
        /// cancellation.
        /// </summary>
        public bool DamageArmed =>
            !cancelled && (Phase == CombatPhase.Lower || Phase == CombatPhase.ThrustLeft || Phase == CombatPhase.ThrustRight);
        public bool Running =>
            Phase >= CombatPhase.Prepare && Phase <= CombatPhase.Rise;
        public bool AllowHighMovement =>
            Running && !cancelled && !Intent.Low && Intent.MovingHigh;

        private static bool IsThrustHit(CombatHitPhase kind) =>
            kind == CombatHitPhase.ThrustHit || kind == CombatHitPhase.ArmHit;

        /// <summary>
        /// Answers for the current stamp only, so an older stamp reports false even for a player
        /// hit in that attack; ThrustHit and ArmHit share one set.
        /// </summary>
        public bool HasHit(CombatStamp stamp, int player, CombatHitPhase kind) =>
            stamp.Equals(Stamp) && player > 0 &&
            (kind == CombatHitPhase.LoweringContact ? lowerHits.Contains(player) :
             IsThrustHit(kind) && thrustHits.Contains(player));

        private static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);

        /// <summary>
        /// Non-finite or backward times return false without moving the clock; an equal time is
        /// accepted.
        /// </summary>
        private bool Time(double now)
        {
            if (!Finite(now) || now < clock) return false;
            clock = now;
            return true;
        }

        /// <summary>
        /// Every phase change passes through here, so TransitionSequence orders events for
        /// listeners and PhaseStarted restarts the phase timer.
        /// </summary>
        private void Enter(CombatPhase phase, double now)
        {
            Phase = phase;
            PhaseStarted = now;
            TransitionSequence++;
            Changed?.Invoke(new CombatTransition(phase, Stamp, now, TransitionSequence));
        }

        /// <summary>
        /// Lives must strictly increase, so a stale or repeated life throws, and the time must be
        /// finite and non-negative. Cycle resets to 0 so the first TryBegin yields cycle 1, and
        /// cancelled stays true so nothing is armed while idle.
        /// </summary>
        public void BeginLife(long life, double now)
        {
            if (life <= 0 || life <= Stamp.Life || !Finite(now) || now < 0d)
                throw new ArgumentOutOfRangeException(nameof(life));
            Stamp = new CombatStamp(life, 0);
            Intent = default;
            clock = now;
            cancelled = true;
            lowerHits.Clear();
            thrustHits.Clear();
            LastCancellation = CombatCancel.None;
            Enter(CombatPhase.Idle, now);
        }

        public bool TryBegin(CombatIntent intent, double now, bool authority, bool ready,
            bool fourSupports, bool stationary = true)
        {
            // Rejects unless idle in a begun life with a positive target and finite aim; a low
            // attack also needs four supports, no movement and MovingHigh false. Time(now) runs
            // only after those checks pass, and the final check keeps the Cycle increment below
            // from overflowing.
            if (!authority || !ready || Phase != CombatPhase.Idle || Stamp.Life == 0 ||
                intent.Target <= 0 || !Finite(intent.AimX) || !Finite(intent.AimY) ||
                !Finite(intent.AimZ) || !Finite(intent.Heading) ||
                intent.Low && ((intent.MovingHigh || !fourSupports || !stationary) || !Time(now)) ||
                !intent.Low && !Time(now) ||
                Stamp.Cycle == long.MaxValue)
                return false;
            Intent = intent;
            // The new Cycle makes older hits, plans and HasHit queries stop matching.
            Stamp = new CombatStamp(Stamp.Life, Stamp.Cycle + 1);
            cancelled = false;
            LastCancellation = CombatCancel.None;
            lowerHits.Clear();
            thrustHits.Clear();
            Enter(CombatPhase.Prepare, now);
            return true;
        }

        /// <summary>
        /// Restarting PhaseStarted holds Prepare open, since Tick only leaves a phase once now
        /// minus PhaseStarted reaches Duration.
        /// </summary>
        public bool HoldPreparation(double now)
        {
            if (Phase != CombatPhase.Prepare || cancelled || !Time(now)) return false;
            PhaseStarted = now;
            return true;
        }

        public bool ContinueHighOnGait()
        {
            // Only a standing high attack in Warn can switch to moving; the new intent keeps
            // target and aim and sets MovingHigh, which turns AllowHighMovement on.
            if (cancelled || Phase != CombatPhase.Warn || Intent.Low || Intent.MovingHigh) return false;
            Intent = new CombatIntent(Intent.Target, false, true, Intent.AimX, Intent.AimY, Intent.AimZ, Intent.Heading);
            return true;
        }

        public double Duration
        {
            get
            {
                // Lower and Rise take twice RecoverySeconds, 2 s; phases without a case, such as
                // Idle or Suppressed, give 0.
                switch (Phase)
                {
                    case CombatPhase.Prepare: return Intent.Low ? 0.60d : 0.50d;
                    case CombatPhase.Warn: return WarningSeconds;
                    case CombatPhase.Lower: return RecoverySeconds * 2d;
                    case CombatPhase.LowReady: return 0.30d;
                    case CombatPhase.ThrustLeft:
                    case CombatPhase.ThrustRight: return ThrustSeconds;
                    case CombatPhase.RetractLeft:
                    case CombatPhase.RetractRight:
                    case CombatPhase.SafeReturn: return RetractSeconds;
                    case CombatPhase.Recover: return RecoverySeconds;
                    case CombatPhase.Rise: return RecoverySeconds * 2d;
                    case CombatPhase.Cooldown: return CooldownSeconds;
                    default: return 0d;
                }
            }
        }

        /// <summary>
        /// For Warn started at 10.0, now 10.375 gives 0.375 / 0.75 = 0.5; zero-length phases report
        /// 0.
        /// </summary>
        public double Progress(double now) =>
            Duration <= 0d ? 0d : Math.Max(0d, Math.Min(1d, (now - PhaseStarted) / Duration));

        public void Tick(double now, CombatObservation input)
        {
            // Checks run in a fixed order (clock, authority, phase, interruption, readiness, then
            // the running checks) before elapsed time is looked at, so a failure cancels
            // regardless of timing. Losing authority while idle does nothing.
            if (!Time(now)) return;
            if (!input.Authority)
            {
                if (Running || Phase == CombatPhase.SafeReturn)
                    Cancel(CombatCancel.AuthorityLost, now);
                return;
            }
            if (Phase == CombatPhase.None || Phase == CombatPhase.Idle || Phase == CombatPhase.Suppressed)
                return;
            if (input.Interruption != CombatCancel.None)
            {
                Cancel(input.Interruption, now);
                return;
            }
            if (!input.Ready)
            {
                Cancel(CombatCancel.Stun, now);
                return;
            }
            if (Running)
            {
                if (!input.TargetAlive) { Cancel(CombatCancel.TargetLost, now); return; }
                if (!input.GeometryClear) { Cancel(CombatCancel.Obstruction, now); return; }
                // A non-finite error, HorizontalError above 0.05, a YawError magnitude above 5, or
                // any movement during a low attack counts as displacement.
                if (!Finite(input.HorizontalError) || !Finite(input.YawError) ||
                    input.HorizontalError > 0.05f || Math.Abs(input.YawError) > 5f ||
                    Intent.Low && input.Moving)
                { Cancel(CombatCancel.Displaced, now); return; }
            }
            if (now - PhaseStarted < Duration) return;
            // Cooldown ends on time alone; every other phase also waits for PoseComplete, so a
            // slow pose stretches the phase instead of skipping it.
            if (Phase == CombatPhase.Cooldown) { Enter(CombatPhase.Idle, now); return; }
            if (!input.PoseComplete) return;
            switch (Phase)
            {
                case CombatPhase.Prepare:
                    // A low attack waits in Prepare until it stands on four supports and is still.
                    if (Intent.Low && (!input.FourSupports || input.Moving)) return;
                    Enter(CombatPhase.Warn, now); return;
                case CombatPhase.Warn:
                    Enter(Intent.Low ? CombatPhase.Lower : CombatPhase.ThrustLeft, now); return;
                case CombatPhase.Lower: Enter(CombatPhase.LowReady, now); return;
                case CombatPhase.LowReady:
                    if (!input.FourSupports || input.Moving) return;
                    Enter(CombatPhase.ThrustLeft, now); return;
                case CombatPhase.ThrustLeft: Enter(CombatPhase.RetractLeft, now); return;
                case CombatPhase.RetractLeft: Enter(CombatPhase.ThrustRight, now); return;
                case CombatPhase.ThrustRight: Enter(CombatPhase.RetractRight, now); return;
                case CombatPhase.RetractRight: Enter(CombatPhase.Recover, now); return;
                case CombatPhase.Recover:
                    // A cancelled cycle reaches Recover only through SafeReturn, so it goes to
                    // Cooldown and skips Rise.
                    Enter(Intent.Low && !cancelled ? CombatPhase.Rise : CombatPhase.Cooldown, now); return;
                case CombatPhase.Rise: Enter(CombatPhase.Cooldown, now); return;
                case CombatPhase.SafeReturn:
                    // Returning after a cancellation waits until geometry is clear and four
                    // supports hold.
                    if (input.GeometryClear && input.FourSupports) Enter(CombatPhase.Recover, now);
                    return;
            }
        }

        public bool TryHit(CombatStamp stamp, int player, CombatHitPhase kind, double contactTime, bool authority, out CombatHit hit)
        {
            hit = default(CombatHit);
            // The contact must fall within the phase, from PhaseStarted up to the earlier of the
            // clock and the phase end; for a thrust started at 5.00 lasting 0.18 s, a contact at
            // 5.20 is refused.
            bool window = DamageArmed && stamp.Equals(Stamp) && player > 0 && Finite(contactTime) &&
                contactTime >= PhaseStarted && contactTime <= clock && contactTime <= PhaseStarted + Duration;
            if (!authority || !window) return false;
            bool low = kind == CombatHitPhase.LoweringContact;
            // Lowering contact needs Lower, and thrust kinds need a thrust phase.
            if (low ? Phase != CombatPhase.Lower : !IsThrustHit(kind) || Phase != CombatPhase.ThrustLeft && Phase != CombatPhase.ThrustRight)
                return false;
            // ThrustHit and ArmHit share thrustHits, so a player struck by the left thrust cannot
            // be struck again by the right one in the same attack.
            HashSet<int> set = low ? lowerHits : thrustHits;
            // A repeat for the same player returns false and leaves hit at default.
            if (!set.Add(player)) return false;
            hit = new CombatHit(Stamp, player, kind);
            return true;
        }

        public bool Cancel(CombatCancel reason, double now)
        {
            if (reason == CombatCancel.None || !Time(now)) return false;
            // Death, Despawn and LevelChange end in None; Stun, Grab, Freeze and AuthorityLost
            // park the cycle in Suppressed; any other reason goes to SafeReturn. Those two groups
            // apply even from Idle or Cooldown, other reasons act only on a running, returning or
            // suppressed cycle, and nothing acts once in None.
            bool dead = reason == CombatCancel.Death || reason == CombatCancel.Despawn ||
                reason == CombatCancel.LevelChange;
            bool suppress = reason == CombatCancel.Stun || reason == CombatCancel.Grab ||
                reason == CombatCancel.Freeze || reason == CombatCancel.AuthorityLost;
            if (Phase == CombatPhase.None ||
                !Running && Phase != CombatPhase.SafeReturn && Phase != CombatPhase.Suppressed && !dead && !suppress)
                return false;
            cancelled = true;
            LastCancellation = reason;
            CombatPhase phase = dead ? CombatPhase.None : suppress ? CombatPhase.Suppressed : CombatPhase.SafeReturn;
            // A repeated cancel into the same phase records the reason but raises no new
            // transition.
            if (Phase != phase) Enter(phase, now);
            return true;
        }

        public bool ResumeAfterInterruption(double now, bool authority)
        {
            // Tick never advances Suppressed, so this call is its only way out, moving on through
            // SafeReturn to Recover and Cooldown.
            if (!authority || Phase != CombatPhase.Suppressed || !Time(now)) return false;
            Enter(CombatPhase.SafeReturn, now);
            return true;
        }
    }

    /// <summary>
    /// Name tables choosing which skin colliders count for each contact kind: the lowering frame
    /// parts with neck, head and jaw, and per side the slider as main spike plus its pitch, middle
    /// and distal segments.
    /// </summary>
    public static class ObruchnikCombatPartDomain
    {
        public static bool LoweringBody(string name) => name != null &&
            (name.StartsWith("TerrainSkin.B01_Body_LoweringFrame", StringComparison.Ordinal) ||
             name == "TerrainSkin.B50_Face_Neck" || name == "TerrainSkin.B51_Face_Head" ||
             name == "TerrainSkin.B52_Face_Jaw");

        /// <summary>
        /// Only the slider on the current thrust side counts; any other phase returns false.
        /// </summary>
        public static bool MainSpike(string name, CombatPhase phase) =>
            phase == CombatPhase.ThrustLeft && name == "TerrainSkin.B38_Arm_FrontLeft_Slider" ||
            phase == CombatPhase.ThrustRight && name == "TerrainSkin.B39_Arm_FrontRight_Slider";

        public static bool ActiveArm(string name, CombatPhase phase)
        {
            bool left =
                phase == CombatPhase.ThrustLeft && (
                    MainSpike(name, phase) || name == "TerrainSkin.B22_Arm_FrontLeft_Pitch" ||
                    name == "TerrainSkin.B26_Arm_FrontLeft_Middle" ||
                    name == "TerrainSkin.B34_Arm_FrontLeft_Distal");
            bool right =
                phase == CombatPhase.ThrustRight && (
                    MainSpike(name, phase) || name == "TerrainSkin.B23_Arm_FrontRight_Pitch" ||
                    name == "TerrainSkin.B27_Arm_FrontRight_Middle" ||
                    name == "TerrainSkin.B35_Arm_FrontRight_Distal");
            return left || right;
        }
    }
}
