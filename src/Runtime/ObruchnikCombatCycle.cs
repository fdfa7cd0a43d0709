/*
 * Runs one attack at a time as a timed phase machine within each life. BeginLife starts a life at
 * Idle, and TryBegin checks an intent and enters Prepare under a new cycle stamp. Tick, fed an
 * observation, cancels on lost authority, interruptions, target loss, obstruction or displacement,
 * and otherwise moves to the next phase once Duration has elapsed and the pose is complete. TryHit
 * grants at most one lowering hit and one thrust hit per player per cycle, inside the current
 * damage phase. Every phase change goes through Enter, which bumps TransitionSequence and raises
 * Changed, and timed calls go through Time, which refuses non-finite or backward clocks.
 */
namespace Obruchnik.Runtime;

using System;
using System.Collections.Generic;

/// <summary>Stable identity of one attack cycle within one life.</summary>
public readonly struct CombatStamp : IEquatable<CombatStamp>
{
    /// <summary>
    /// Cycle restarts at 0 with each BeginLife and grows by one per started attack.
    /// </summary>
    public readonly long Life, Cycle;
    public CombatStamp(long life, long cycle)
    { Life = life; Cycle = cycle; }
    public bool Equals(CombatStamp other) => Life == other.Life && Cycle == other.Cycle;
    public override bool Equals(object obj) => obj is CombatStamp other && Equals(other);
    /// <summary>
    /// Multiplying Life's hash by 397 before the XOR makes swapped Life and Cycle values usually
    /// hash differently.
    /// </summary>
    public override int GetHashCode() => unchecked(Life.GetHashCode() * 397 ^ Cycle.GetHashCode());
}

public readonly struct CombatIntent
{
    public readonly bool Low;
    public readonly bool MovingHigh, DropOnly;
    public readonly bool Door;
    public readonly int Target;
    public readonly float AimX, AimY, AimZ, Heading;
    public CombatIntent(int target, bool low, bool movingHigh,
        float x, float y, float z, float heading, bool dropOnly = false,
        bool door = false)
    {
        Target = target; Low = low; MovingHigh = movingHigh;
        // DropOnly survives only on low intents: dropOnly true with low false gives false.
        DropOnly = low && dropOnly; Door = door;
        AimX = x; AimY = y; AimZ = z; Heading = heading;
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
    { Stamp = stamp; Player = player; Kind = kind; Damage = kind == CombatHitPhase.ThrustHit ? 50 : 20;
        TumbleSeconds = kind == CombatHitPhase.ThrustHit ? 0f : 2f; }
}

public readonly struct CombatTransition
{
    public readonly CombatPhase Phase;
    public readonly CombatStamp Stamp;
    public readonly double Time;
    public readonly long Sequence;
    public CombatTransition(CombatPhase phase, CombatStamp stamp,
        double time, long sequence)
    { Phase = phase; Stamp = stamp; Time = time; Sequence = sequence; }
}

/// <summary>Pose-gated authority for one front-leg attack.</summary>
public sealed class ObruchnikCombatCycle
{
    const double WarningSeconds = 0.75, ThrustSeconds = 0.18;
    const double RetractSeconds = 0.4, RecoverySeconds = 1.0;
    const double CooldownSeconds = 2.0;

    /// <summary>
    /// Per-cycle hit records, emptied by BeginLife and TryBegin, so each player can be hit once by
    /// lowering and once by thrust.
    /// </summary>
    readonly HashSet<int> lowerHits = new HashSet<int>();
    readonly HashSet<int> thrustHits = new HashSet<int>();

    public CombatPhase Phase { get; private set; }
    public CombatStamp Stamp { get; private set; }
    public CombatIntent Intent { get; private set; }
    public double PhaseStarted { get; private set; }
    public CombatCancel LastCancellation { get; private set; }
    public long TransitionSequence { get; private set; }
    /// <summary>
    /// Lengthens ThrustRight from 0.18 s to 0.48 s; reset to false by each TryBegin.
    /// </summary>
    internal bool LowSecondThrust { private get; set; }
    /// <summary>
    /// Latest accepted time; Time only lets it stay equal or grow.
    /// </summary>
    double clock;
    /// <summary>
    /// True from BeginLife until TryBegin and after any cancellation, which disarms damage and high
    /// movement.
    /// </summary>
    bool cancelled;

    public bool DamageArmed => !cancelled &&
        (Phase == CombatPhase.Lower || Phase == CombatPhase.ThrustLeft
        || Phase == CombatPhase.ThrustRight);
    /// <summary>
    /// Running covers every enum value from Prepare to Rise inclusive.
    /// </summary>
    public bool Running => Phase >= CombatPhase.Prepare
        && Phase <= CombatPhase.Rise;
    public bool AllowHighMovement => Running && !cancelled
        && !Intent.Low && Intent.MovingHigh;
    /// <summary>Invoked once after each transition has been applied.</summary>
    public event Action<CombatTransition> Changed;

    public bool HasHit(CombatStamp stamp, int player, CombatHitPhase kind)
    {
        // Only the current cycle's records are kept, so an older stamp always reports no hit.
        if (!stamp.Equals(Stamp) || player <= 0) return false;
        return kind == CombatHitPhase.LoweringContact ? lowerHits.Contains(player)
            : IsThrustHit(kind) && thrustHits.Contains(player);
    }

    static bool IsThrustHit(CombatHitPhase kind) =>
        kind == CombatHitPhase.ThrustHit || kind == CombatHitPhase.ArmHit;

    static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    bool Time(double now)
    {
        if (!Finite(now) || now < clock) return false;
        clock = now; return true;
    }
    void Enter(CombatPhase phase, double now)
    {
        Phase = phase; PhaseStarted = now; TransitionSequence++;
        Changed?.Invoke(new CombatTransition(phase, Stamp, now, TransitionSequence));
    }

    public void BeginLife(long life, double now)
    {
        // Each life number must be positive and strictly above the last one.
        if (life <= 0 || life <= Stamp.Life || !Finite(now) || now < 0)
            throw new ArgumentOutOfRangeException(nameof(life));
        Stamp = new CombatStamp(life, 0); Intent = default;
        clock = now; cancelled = true; lowerHits.Clear(); thrustHits.Clear();
        LastCancellation = CombatCancel.None; Enter(CombatPhase.Idle, now);
    }

    public bool TryBegin(CombatIntent intent, double now, bool authority,
        bool ready, bool fourSupports, bool stationary = true)
    {
        // Door intents need a nonzero target and must be neither low nor moving high; other
        // intents need a positive target.
        if (!authority || !ready || Phase != CombatPhase.Idle || Stamp.Life == 0
            || (intent.Door
                ? intent.Target == 0 || intent.Low || intent.MovingHigh
                : intent.Target <= 0)
            || !Finite(intent.AimX) || !Finite(intent.AimY)
            || !Finite(intent.AimZ) || !Finite(intent.Heading)) return false;
        // A low attack needs four supports and no movement, and cannot also move high.
        if (intent.Low && (intent.MovingHigh || !fourSupports || !stationary)) return false;
        // Refusing at long.MaxValue keeps the cycle number from wrapping.
        if (!Time(now) || Stamp.Cycle == long.MaxValue) return false;
        Intent = intent; Stamp = new CombatStamp(Stamp.Life, Stamp.Cycle + 1);
        cancelled = false; LastCancellation = CombatCancel.None;
        LowSecondThrust = false;
        lowerHits.Clear(); thrustHits.Clear(); Enter(CombatPhase.Prepare, now);
        return true;
    }

    /// <summary>Restarts the preparation timer while the attack may not start yet.</summary>
    public bool HoldPreparation(double now)
    {
        // Moving PhaseStarted to now restarts the elapsed check in Tick, so Prepare lasts at least
        // its duration after the last hold.
        if (Phase != CombatPhase.Prepare || cancelled || !Time(now)) return false;
        PhaseStarted = now; return true;
    }

    public bool ContinueHighOnGait()
    {
        if (cancelled || Phase != CombatPhase.Warn || Intent.Low
            || Intent.MovingHigh || Intent.Door) return false;
        // Only a standing, non-door high attack in Warn converts; the new intent is moving high
        // with Low, DropOnly and Door false.
        Intent = new CombatIntent(Intent.Target, false, true, Intent.AimX,
            Intent.AimY, Intent.AimZ, Intent.Heading);
        return true;
    }

    internal bool YieldStandingToDrop(int target, double now)
    {
        // Yields only a moving-high, non-door attack on the same target, going straight to Idle
        // without cooldown.
        if (!AllowHighMovement || Intent.Door || Intent.Target != target
            || !Time(now)) return false;
        cancelled = true; Intent = default; LastCancellation = CombatCancel.Requested;
        Enter(CombatPhase.Idle, now); return true;
    }

    /// <summary>
    /// For a low thrusting attack the phases run Prepare 0.6, Warn 0.75, Lower 2, LowReady 0.3,
    /// ThrustLeft 0.18, RetractLeft 0.4, ThrustRight 0.18, RetractRight 0.4, Recover 1, Rise 2 and
    /// Cooldown 2 seconds.
    /// </summary>
    public double Duration => Phase switch
    {
        CombatPhase.Prepare => Intent.Door ? .25 : (Intent.DropOnly ? .15 : (Intent.Low ? .6 : .5)),
        CombatPhase.Warn => WarningSeconds, CombatPhase.Lower => Intent.DropOnly ? .55 : 2.0,
        CombatPhase.LowReady => .3, CombatPhase.ThrustLeft => ThrustSeconds,
        CombatPhase.ThrustRight => LowSecondThrust ? .48 : ThrustSeconds,
        CombatPhase.RetractLeft or CombatPhase.RetractRight or CombatPhase.SafeReturn => RetractSeconds,
        CombatPhase.Recover => RecoverySeconds, CombatPhase.Rise => Intent.DropOnly ? .9 : 2.0,
        CombatPhase.Cooldown => Intent.Door ? .65 : CooldownSeconds, _ => 0.0 };
    /// <summary>
    /// Fraction of the current phase elapsed, clamped to 0 to 1; phases with no duration report 0.
    /// </summary>
    public double Progress(double now) => Duration <= 0 ? 0 :
        Math.Max(0, Math.Min(1, (now - PhaseStarted) / Duration));

    public void Tick(double now, CombatObservation input)
    {
        if (!Time(now)) return;
        // Losing authority cancels a running or returning attack as AuthorityLost, which
        // suppresses it; other phases are left as they are.
        if (!input.Authority) { if (Running || Phase == CombatPhase.SafeReturn)
            Cancel(CombatCancel.AuthorityLost, now); return; }
        if (Phase == CombatPhase.Inactive || Phase == CombatPhase.Idle
            || Phase == CombatPhase.Suppressed) return;
        if (input.Interruption != CombatCancel.None) { Cancel(input.Interruption, now); return; }
        if (!input.Ready) { Cancel(CombatCancel.Stun, now); return; }
        // Target, geometry and placement are checked only while an uncancelled attack runs, so
        // SafeReturn and Suppressed skip them.
        if (Running && !cancelled) {
            if (!input.TargetAlive) { Cancel(CombatCancel.TargetLost, now); return; }
            if (!input.GeometryClear) { Cancel(CombatCancel.Obstruction, now); return; }
            // Allows 0.05 of horizontal drift and 5 degrees of yaw; a low attack also may not
            // move.
            if (!Finite(input.HorizontalError) || !Finite(input.YawError)
                || input.HorizontalError > .05f || Math.Abs(input.YawError) > 5f
                || (Intent.Low && input.Moving)) { Cancel(CombatCancel.Displaced, now); return; }
        }
        if (now - PhaseStarted < Duration) return;
        if (Phase == CombatPhase.Cooldown) { Enter(CombatPhase.Idle, now); return; }
        // Apart from Cooldown, every transition also waits for the pose, so a phase can outlast
        // its Duration.
        if (!input.PoseComplete) return;
        switch (Phase) {
            case CombatPhase.Prepare:
                // A low attack stays in Prepare until it stands still on four supports.
                if (Intent.Low && (!input.FourSupports || input.Moving)) break;
                Enter(CombatPhase.Warn, now); break;
            case CombatPhase.Warn: Enter(Intent.Low ? CombatPhase.Lower : CombatPhase.ThrustLeft, now); break;
            case CombatPhase.Lower: Enter(CombatPhase.LowReady, now); break;
            case CombatPhase.LowReady:
                if (!input.FourSupports || input.Moving) break;
                Enter(Intent.DropOnly ? CombatPhase.Rise
                    : CombatPhase.ThrustLeft, now);
                break;
            case CombatPhase.ThrustLeft: Enter(CombatPhase.RetractLeft, now); break;
            // Door attacks make one thrust and go from the left retract straight to cooldown.
            case CombatPhase.RetractLeft: Enter(Intent.Door ? CombatPhase.Cooldown : CombatPhase.ThrustRight, now); break;
            case CombatPhase.ThrustRight: Enter(CombatPhase.RetractRight, now); break;
            case CombatPhase.RetractRight: Enter(CombatPhase.Recover, now); break;
            // A cancelled low attack that came back through SafeReturn skips Rise and cools down.
            case CombatPhase.Recover: Enter(Intent.Low && !cancelled ? CombatPhase.Rise : CombatPhase.Cooldown, now); break;
            case CombatPhase.Rise: Enter(CombatPhase.Cooldown, now); break;
            // SafeReturn holds until geometry is clear and four supports are down.
            case CombatPhase.SafeReturn: if (input.GeometryClear && input.FourSupports) Enter(Intent.Door ? CombatPhase.Cooldown : CombatPhase.Recover, now); break;
        }
    }

    public bool TryHit(CombatStamp stamp, int player, CombatHitPhase kind,
        double contactTime, bool authority, out CombatHit hit)
    {
        hit = default;
        // A contact counts only for the current stamp, for a positive player, and at a time
        // between PhaseStarted and both the latest clock and the phase end; door attacks never
        // produce a hit.
        if (!authority || Intent.Door || !DamageArmed || !stamp.Equals(Stamp) || player <= 0
            || !Finite(contactTime) || contactTime < PhaseStarted
            || contactTime > clock || contactTime > PhaseStarted + Duration) return false;
        bool lowering = kind == CombatHitPhase.LoweringContact;
        // Lowering contacts count only in Lower; thrust and arm contacts only in ThrustLeft or
        // ThrustRight.
        if (lowering ? Phase != CombatPhase.Lower
            : !IsThrustHit(kind)
              || (Phase != CombatPhase.ThrustLeft && Phase != CombatPhase.ThrustRight)) return false;
        // A second contact by the same player in the same cycle and group is refused here.
        if (!(lowering ? lowerHits : thrustHits).Add(player)) return false;
        hit = new CombatHit(Stamp, player, kind);
        return true;
    }

    internal void FinishDoorContact(double now)
    {
        // Door contact ends the left thrust early instead of waiting out its duration.
        if (Intent.Door && DamageArmed && Phase == CombatPhase.ThrustLeft && Time(now))
            Enter(CombatPhase.RetractLeft, now);
    }

    public bool Cancel(CombatCancel reason, double now)
    {
        if (reason == CombatCancel.None || !Time(now)) return false;
        // Death, despawn and level change go to Inactive. Suppressing reasons go to Suppressed, and
        // all other reasons go to SafeReturn. Life-ending and suppressing reasons apply even when
        // idle.
        bool life = reason is CombatCancel.Death or CombatCancel.Despawn or CombatCancel.LevelChange;
        bool suppress = reason is CombatCancel.Stun or CombatCancel.Grab or CombatCancel.Freeze or CombatCancel.AuthorityLost;
        // Nothing cancels from Inactive, and outside Running, SafeReturn and Suppressed only
        // life-ending or suppressing reasons apply.
        if (Phase == CombatPhase.Inactive || !Running && Phase != CombatPhase.SafeReturn
            && Phase != CombatPhase.Suppressed && !life && !suppress) return false;
        cancelled = true; LastCancellation = reason;
        CombatPhase next = life ? CombatPhase.Inactive : suppress ? CombatPhase.Suppressed : CombatPhase.SafeReturn;
        // When already in the target phase no transition is raised, though the reason is still
        // recorded.
        if (Phase != next) Enter(next, now);
        return true;
    }

    public bool ResumeAfterInterruption(double now, bool authority)
    {
        // Only a suppressed attack resumes, and it goes through SafeReturn rather than back to its
        // earlier phase.
        if (!authority || Phase != CombatPhase.Suppressed || !Time(now)) return false;
        Enter(CombatPhase.SafeReturn, now); return true;
    }
}
