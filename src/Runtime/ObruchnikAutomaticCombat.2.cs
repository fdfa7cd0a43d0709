/*
 * Runs an automatic close-range attack cycle for the creature, on the master client or in
 * singleplayer only. Each physics step checks that the native game, navigation and locomotion are
 * ready, then looks for the player the navigation mind is chasing. A player within 0.85 m (1.5 m
 * if crouching) and 25° gets a low attack: Update prepares its phases a few at a time into
 * `prepared`, and Advance then commits them frame by frame through a pose transaction, logging
 * each commit in `trail` so SafeReturn can walk the pose back. A player further out but within 3.2
 * m and 50° gets a standing strike, which poses the front arms over the gait. FixedUpdate stops
 * early while that strike is in use, so only PresentGaitAttack moves it forward. `Cycle` owns the
 * phase timeline, and Release folds counters, disposes every per-series object and restores the
 * protected volume and face reactions.
 */
using Obruchnik.Technical;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Obruchnik.Runtime
{
    /// <summary>
    /// A negative execution order makes Update and FixedUpdate here run before components left at
    /// the default order of zero.
    /// </summary>
    [DefaultExecutionOrder(-350)]
    public sealed class ObruchnikAutomaticCombat : MonoBehaviour
    {
        /// <summary>
        /// This and the next two references are overwritten by GetComponent in OnEnable, so they
        /// must live on the same GameObject.
        /// </summary>
        public ObruchnikGameAdapter bridge;
        public ObruchnikNavigationAdapter navigation;
        public ObruchnikAuthoredLocomotion locomotion;
        /// <summary>
        /// Created in Begin for each low series and disposed in Release, after its unlocated
        /// planning contacts are added to PreflightContactsWithoutPoint.
        /// </summary>
        private ObruchnikCombatQueryRig query;
        /// <summary>
        /// Loaded lazily the first time either attack path needs it, then kept for later series;
        /// Release does not clear it.
        /// </summary>
        private ObruchnikCombatPoseBank bank;
        /// <summary>
        /// The low phase whose preparation is in progress; it is null between phases, which tells
        /// Update to create the plan for lowPhases[buildAt].
        /// </summary>
        private ObruchnikCombatPreparedPhase building;
        /// <summary>
        /// Created when playback starts, or by Return if playback never started; its damage and
        /// tumble counts move into the finished totals when Release disposes it.
        /// </summary>
        private ObruchnikCombatPoseTransaction transaction;
        private PlayerAvatar target;
        /// <summary>
        /// The protected volume's local position and scale are saved in Begin and put back in
        /// Release, but only while capturedVolume is set.
        /// </summary>
        private Vector3 entryVolumePosition;
        private Vector3 entryVolumeScale;
        private bool capturedVolume;
        /// <summary>
        /// Incremented on every enable; passed to Cycle.BeginLife and built into cue keys, so cues
        /// from an earlier enable get different keys.
        /// </summary>
        private long life;
        /// <summary>
        /// Index into lowPhases of the next phase to prepare; reaching 3 (Prepare, Warn, Lower
        /// done) or the array length lets playback go ahead.
        /// </summary>
        private int buildAt;
        /// <summary>
        /// Last committed segment of the phase in `playing`; it is reset to 0 whenever the cycle
        /// enters a new phase.
        /// </summary>
        private int frame;
        /// <summary>
        /// This and the next two fields hold totals from transactions and strikes already released;
        /// the public counters add the live ones on top.
        /// </summary>
        private int finishedDamage;
        private int finishedNominal;
        private int finishedTumbles;
        private CombatPhase playing;
        /// <summary>
        /// True while the body is being given up to 0.8 s to come to rest before a low attack;
        /// WantsStop reports it.
        /// </summary>
        private bool braking;
        /// <summary>
        /// Set once enough low phases are checked, or straight away for a standing strike; Update
        /// prepares nothing more while it is true.
        /// </summary>
        private bool readyForPlayback;
        private bool playbackStarted;
        /// <summary>
        /// Whether face reactions were on before the attack; Release turns them back on only in
        /// that case.
        /// </summary>
        private bool faceWasEnabled;
        private bool returnComplete;
        /// <summary>
        /// Keeps CancelledSeries to one count per series and stops TickObserved from cancelling a
        /// second time.
        /// </summary>
        private bool cancelCounted;
        /// <summary>
        /// Set once the lowered pose has been committed in LowReady; Update waits for it before
        /// preparing the remaining phases.
        /// </summary>
        private bool postLowerChecked;
        private bool postLowPrepared;
        /// <summary>
        /// No new attack is tried before this time: 2 s after a cancel, 0.4 s after a failed
        /// settle, 0.1 s after cooldown ends.
        /// </summary>
        private double retryAt;
        private double brakeUntil;
        /// <summary>
        /// Rate limit for Diagnostic; messages within 3 s of the last one logged are dropped.
        /// </summary>
        private double nextDiagnostic;
        /// <summary>
        /// Non-null only during a standing strike; UsesGait and the early return in FixedUpdate
        /// both depend on it.
        /// </summary>
        private StandingStrike standingStrike;
        /// <summary>
        /// Unit horizontal direction toward the target, set at start and refreshed at Warn by
        /// LockStandingAim.
        /// </summary>
        private Vector3 strikeHeading;
        public bool OwnsPose { get; private set; }
        /// <summary>
        /// Asks for a stop while settling, or while posed in a phase where the cycle does not allow
        /// high movement.
        /// </summary>
        public bool WantsStop => braking || OwnsPose && !Cycle.AllowHighMovement;
        internal bool UsesGait => standingStrike != null;
        public Quaternion HoldRotation { get; private set; }
        public float SupportHeight { get; private set; }
        public int Attempts { get; private set; }
        public int Warnings { get; private set; }
        public int CompletedSeries { get; private set; }
        public int CancelledSeries { get; private set; }
        public int PoseCommits { get; private set; }
        /// <summary>
        /// Each of these totals adds finished series to the live transaction and strike, so the
        /// value stays continuous across Release.
        /// </summary>
        public int DamageRequests => finishedDamage + (transaction?.DamageRequests ?? 0) + (standingStrike?.Damage.Applied ?? 0);
        public int RequestedDamage => finishedNominal + (transaction?.RequestedDamage ?? 0) + (standingStrike?.Damage.RequestedDamage ?? 0);
        public int TumbleRequests => finishedTumbles + (transaction?.TumbleRequests ?? 0);
        public int PreflightContactsWithoutPoint { get; private set; }
        public string LastFailure { get; private set; }
        public string LastCancellationFailure { get; private set; }
        public double MaximumPreparationCallMilliseconds { get; private set; }
        public Vector3 FrozenAim { get; private set; }
        public Vector3 FrozenOrigin { get; private set; }
        /// <summary>
        /// Damage counts as armed only while this component owns the pose, the cycle arms it, and
        /// playback is ready.
        /// </summary>
        public bool DamageArmed => OwnsPose && Cycle.DamageArmed && readyForPlayback;
        public ObruchnikCombatCycle Cycle { get; } = new ObruchnikCombatCycle();

        /// <summary>
        /// Order in which the low attack's phases are prepared and played; `prepared` is keyed by
        /// these values, and playback looks each phase up there.
        /// </summary>
        private static readonly CombatPhase[] lowPhases =
        {
            CombatPhase.Prepare, CombatPhase.Warn, CombatPhase.Lower, CombatPhase.LowReady,
            CombatPhase.ThrustLeft, CombatPhase.RetractLeft,
            CombatPhase.ThrustRight, CombatPhase.RetractRight,
            CombatPhase.Recover, CombatPhase.Rise
        };

        /// <summary>
        /// Readers for native PlayerAvatar fields, found by field name; Alive uses the first two
        /// and Advance uses the crouch flag.
        /// </summary>
        private static readonly Func<PlayerAvatar, bool> dead = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
        private static readonly Func<PlayerAvatar, bool> disabled = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isDisabled");
        private static readonly Func<PlayerAvatar, bool> crouching = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isCrouching");
        /// <summary>
        /// One prepared plan per low phase; Dictionary.Add throws on a repeated phase, and Release
        /// disposes and clears every entry.
        /// </summary>
        private readonly Dictionary<CombatPhase, ObruchnikCombatPreparedPhase> prepared = new Dictionary<CombatPhase, ObruchnikCombatPreparedPhase>();
        /// <summary>
        /// Each committed low frame in order, with its plan; Return pops entries from the end to
        /// reverse the pose one frame at a time.
        /// </summary>
        private readonly List<Played> trail = new List<Played>();
        private readonly struct Played { public readonly ObruchnikCombatPreparedPhase Plan; public readonly int Frame; public Played(ObruchnikCombatPreparedPhase plan, int frame) { Plan = plan; Frame = frame; } }
        /// <summary>
        /// Poses the two front arms from the authored clip on top of the walking gait and rejects
        /// any arm pose that would sweep into solid geometry or the protected volume.
        /// </summary>
        private sealed class StandingStrike : IDisposable
        {
            private readonly ObruchnikGameAdapter actor;
            private readonly ObruchnikCombatPoseBank bank;
            private readonly Transform[] bones;
            private readonly Arm left;
            private readonly Arm right;
            private readonly ObruchnikContactSweep sweep;
            /// <summary>
            /// Shared overlap buffer; a query that fills all 128 slots may have missed colliders,
            /// so Clear treats it as blocked.
            /// </summary>
            private readonly Collider[] nearby = new Collider[128];
            public readonly ObruchnikDamageBoundary Damage;

            /// <summary>
            /// Binds the bank to the actor's bones and builds both arms, each of which records its
            /// hull poses. It then measures each arm's authored aim and creates the damage
            /// boundary. Any throw here reaches BeginStanding, which cancels the series.
            /// </summary>
            public StandingStrike(ObruchnikGameAdapter actor, ObruchnikCombatPoseBank bank, ObruchnikCombatCycle cycle)
            {
                this.actor = actor;
                this.bank = bank;
                bones = bank.Bind(actor.transform);
                left = new Arm(bones, actor.poses.walker.guard.skin, "_Arm_FrontLeft_");
                right = new Arm(bones, actor.poses.walker.guard.skin, "_Arm_FrontRight_");
                MeasureAim(left, CombatPhase.ThrustLeft);
                MeasureAim(right, CombatPhase.ThrustRight);
                sweep = new ObruchnikContactSweep();
                Damage = new ObruchnikDamageBoundary(actor, cycle);
            }

            /// <summary>
            /// Samples the arm at the end of its thrust clip and finds its single main spike
            /// (Single throws on zero or several). The signed horizontal angle from body forward to
            /// that spike's mesh centre is stored as AuthoredYaw. The finally block blends fully
            /// back to the captured gait pose, so measuring leaves the arm unchanged.
            /// </summary>
            private void MeasureAim(Arm arm, CombatPhase phase)
            {
                arm.Capture();
                try
                {
                    bank.Sample(bones, ObruchnikCombatPoseBank.ClipTime(phase, CombatPoseVariant.HighPlayer, 1), arm.Indices);
                    MeshCollider main = arm.Parts.Single(part => ObruchnikCombatPartDomain.MainSpike(part.name, phase));
                    Vector3 reach = main.transform.TransformPoint(main.sharedMesh.bounds.center) - actor.transform.position;
                    arm.AuthoredYaw = Vector3.SignedAngle(actor.transform.forward, Vector3.ProjectOnPlane(reach, Vector3.up), Vector3.up);
                }
                finally { arm.BlendToGait(1); }
            }

            /// <summary>
            /// The arm weight ramps in over Prepare, ramps out over Recover and is full otherwise;
            /// for example, Recover at progress 0.25 gives weight 0.75. activeArm is set only
            /// during the matching side's thrust, and only if that arm's pose was clear.
            /// </summary>
            public bool Present(CombatPhase phase, float progress, Vector3 heading, out MeshCollider[] activeArm)
            {
                float time = ObruchnikCombatPoseBank.ClipTime(phase, CombatPoseVariant.HighPlayer, progress);
                float weight = phase == CombatPhase.Recover ? 1 - progress : phase == CombatPhase.Prepare ? progress : 1;
                bool l = Present(left, time, weight, heading), r = Present(right, time, weight, heading);
                activeArm = phase == CombatPhase.ThrustLeft && l ? left.Parts : phase == CombatPhase.ThrustRight && r ? right.Parts : null;
                return l || r;
            }

            /// <summary>
            /// Captures the gait pose, samples the clip onto the arm bones, and turns the shoulder
            /// so the authored aim lines up with the heading. For example, a heading 30° right of
            /// forward with AuthoredYaw 10° gives a 20° correction, clamped to ±50°. The result is
            /// then blended back toward gait by 1 − weight.
            /// </summary>
            private bool Present(Arm arm, float time, float weight, Vector3 heading)
            {
                arm.Capture();
                bank.Sample(bones, time, arm.Indices);
                float correction = Vector3.SignedAngle(actor.transform.forward, heading, Vector3.up) - arm.AuthoredYaw;
                arm.Shoulder.rotation = Quaternion.AngleAxis(Mathf.Clamp(correction, -50, 50), Vector3.up) * arm.Shoulder.rotation;
                arm.BlendToGait(1 - weight);
                // The collider transforms must match the moved bones before Clear queries them.
                Physics.SyncTransforms();
                bool clear = Clear(arm);
                if (!clear)
                {
                    arm.BlendToGait(1);
                    Physics.SyncTransforms();
                }
                // Records the pose actually shown, so the next sweep starts from where the hull
                // really is.
                arm.RecordHullPoses();
                return clear;
            }

            /// <summary>
            /// For each arm part, builds the box swept from the last recorded pose to the current
            /// one and gathers solid colliders overlapping it. Each one is tested with a continuous
            /// sweep, skipping the creature's own body, its children and players. Any impact, or
            /// more than 4 mm of penetration into the protected volume, fails the arm.
            /// </summary>
            private bool Clear(Arm arm)
            {
                ObruchnikTerrainSkinGuard skin = actor.poses.walker.guard;
                for (int index = 0; index < arm.Parts.Length; index++)
                {
                    MeshCollider part = arm.Parts[index];
                    ObruchnikRigidPose before = arm.Previous[index];
                    ObruchnikRigidPose after = ObruchnikRigidPose.Capture(part);
                    Bounds box = ObruchnikMotionGuard.SweptBounds(ObruchnikMotionGuard.PartBounds(part, before), ObruchnikMotionGuard.PartBounds(part, after), before, after);
                    int count = Physics.OverlapBoxNonAlloc(box.center, box.extents, nearby, Quaternion.identity, actor.poses.solidMask, QueryTriggerInteraction.Ignore);
                    if (count == nearby.Length) return false;
                    for (int i = 0; i < count; i++)
                    {
                        Collider other = nearby[i];
                        if (other.attachedRigidbody == actor.poses.body || other.transform.IsChildOf(actor.transform) || ObruchnikDamageBoundary.Player(other)) continue;
                        ObruchnikRigidPose otherPose = ObruchnikRigidPose.Capture(other);
                        if (sweep.Sweep(part, before, after, other, otherPose, otherPose, 256, 14, 0.003f).Kind != ImpactKind.Clear) return false;
                    }
                    MeshCollider protectedVolume = skin.protectedVolume;
                    if (protectedVolume && Physics.ComputePenetration(part, after.Position, after.Rotation, protectedVolume, protectedVolume.transform.position, protectedVolume.transform.rotation, out _, out float depth) && depth > 0.004f) return false;
                }
                return true;
            }

            public void Dispose()
            {
                sweep.Dispose();
                Damage.Dispose();
            }

            /// <summary>
            /// One arm's bones (names containing the tag), its single yaw shoulder bone and its
            /// hull colliders, plus the gait pose captured before each sample.
            /// </summary>
            private sealed class Arm
            {
                public readonly int[] Indices;
                public readonly Transform Shoulder;
                public readonly MeshCollider[] Parts;
                public readonly ObruchnikRigidPose[] Previous;
                public float AuthoredYaw;
                private readonly Transform[] bones;
                private readonly Vector3[] positions;
                private readonly Quaternion[] rotations;

                public Arm(Transform[] bones, MeshCollider[] skin, string tag)
                {
                    this.bones = bones;
                    Indices = Enumerable.Range(0, bones.Length).Where(i => bones[i].name.Contains(tag)).ToArray();
                    Shoulder = Indices.Select(i => bones[i]).Single(bone => bone.name.EndsWith("_Yaw", StringComparison.Ordinal));
                    Parts = skin.Where(part => part.name.Contains(tag)).ToArray();
                    positions = new Vector3[Indices.Length];
                    rotations = new Quaternion[Indices.Length];
                    Previous = new ObruchnikRigidPose[Parts.Length];
                    RecordHullPoses();
                }

                /// <summary>
                /// Saves the local transforms of the arm bones as the gait reference that
                /// BlendToGait returns toward.
                /// </summary>
                public void Capture()
                {
                    for (int i = 0; i < Indices.Length; i++)
                    {
                        Transform bone = bones[Indices[i]];
                        positions[i] = bone.localPosition;
                        rotations[i] = bone.localRotation;
                    }
                }

                /// <summary>
                /// Weight 1 restores the captured gait pose exactly, weight 0 keeps the sampled
                /// attack pose, and values in between blend from the current pose toward gait.
                /// </summary>
                public void BlendToGait(float weight)
                {
                    for (int i = 0; i < Indices.Length; i++)
                    {
                        Transform bone = bones[Indices[i]];
                        bone.SetLocalPositionAndRotation(
                            Vector3.Lerp(bone.localPosition, positions[i], weight),
                            Quaternion.Slerp(bone.localRotation, rotations[i], weight));
                    }
                }

                public void RecordHullPoses()
                {
                    for (int i = 0; i < Parts.Length; i++) Previous[i] = ObruchnikRigidPose.Capture(Parts[i]);
                }
            }
        }

        /// <summary>
        /// Every attack step needs all three components initialised and enabled, the body walking
        /// and alive, local authority, and the game in its main state.
        /// </summary>
        private bool NativeReady =>
            bridge && bridge.isActiveAndEnabled && bridge.Initialized && !bridge.Dead && bridge.poses.State == PhysicalPoseState.Walking &&
            navigation && navigation.isActiveAndEnabled && navigation.Initialized && locomotion && locomotion.isActiveAndEnabled && locomotion.Initialized &&
            SemiFunc.IsMasterClientOrSingleplayer() && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
        /// <summary>
        /// A player counts as alive when not dead, not disabled and still holding a health
        /// component.
        /// </summary>
        private bool Alive(PlayerAvatar player) => player && !dead(player) && !disabled(player) && player.playerHealth;

        private void OnEnable()
        {
            bridge = GetComponent<ObruchnikGameAdapter>();
            navigation = GetComponent<ObruchnikNavigationAdapter>();
            locomotion = GetComponent<ObruchnikAuthoredLocomotion>();
            if (bridge) bridge.CancelCombat += NativeCancel;
            // Cycle listeners are attached before BeginLife, so the new life's transitions reach
            // Changed.
            Cycle.Changed += Changed;
            Cycle.BeginLife(++life, Time.timeAsDouble);
            playing = CombatPhase.Inactive;
        }

        /// <summary>
        /// Reacts to cycle transitions. Entering Warn re-aims a standing strike, starts the network
        /// warning, counts it and plays the low or standing warning cue; thrust and retract phases
        /// play their cues.
        /// </summary>
        private void Changed(CombatTransition change)
        {
            if (change.Phase == CombatPhase.Warn)
            {
                if (UsesGait) LockStandingAim();
                bridge.network?.BeginWarning(change);
                Warnings++;
                Cue(Cycle.Intent.Low ? "lower_warn" : "tension");
            }
            if (change.Phase == CombatPhase.ThrustLeft || change.Phase == CombatPhase.ThrustRight) Cue("thrust");
            if (change.Phase == CombatPhase.RetractLeft || change.Phase == CombatPhase.RetractRight) Cue("retract");
        }
        /// <summary>
        /// Handlers are removed before Cycle.Cancel, so any transition the cancel raises does not
        /// reach Changed, and Release then clears all attack state.
        /// </summary>
        private void OnDisable() { Cycle.Changed -= Changed; if (bridge) bridge.CancelCombat -= NativeCancel; Cycle.Cancel(CombatCancel.Despawn, Time.timeAsDouble); Release(); }

        /// <summary>
        /// Cancels when the roster or authority changes mid-attack, so the series does not continue
        /// on stale peer state.
        /// </summary>
        public void NetworkChanged() { if (OwnsPose || braking) Cancel(CombatCancel.Requested, "network-roster-or-authority-changed"); }
        internal void InterruptForFooting() { if (OwnsPose || braking) Cancel(CombatCancel.Stun, "recovering-footing"); }
        /// <summary>
        /// Turns a native cancel into a reason, checked in priority order: death, despawn, hold,
        /// freeze, stun or not walking, and otherwise a plain request.
        /// </summary>
        private void NativeCancel()
        {
            if (!bridge || bridge.Dead) { Cancel(CombatCancel.Death, "native-death"); return; }
            if (!bridge.isActiveAndEnabled || !bridge.gameObject.activeInHierarchy) { Cancel(CombatCancel.Despawn, "native-disabled"); return; }
            PhysicalPoseState state = bridge.poses.State;
            CombatCancel reason = bridge.NativeHeld || state == PhysicalPoseState.Held ? CombatCancel.NativeHold :
                bridge.enemy.FreezeTimer > 0 ? CombatCancel.NativeFreeze :
                state != PhysicalPoseState.Walking || bridge.enemy.IsStunned() ? CombatCancel.Stun : CombatCancel.Requested;
            Cancel(reason, "native-" + reason);
        }

        /// <summary>
        /// Cancels the cycle and sets a 2 s retry delay. In gait mode the hold rotation keeps only
        /// the current yaw. When nothing was committed, or the cycle is inactive or suppressed, it
        /// releases at once; otherwise the pose stays owned so SafeReturn can reverse the trail.
        /// </summary>
        private void Cancel(CombatCancel reason, string failure)
        {
            if (UsesGait) HoldRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            LastFailure = LastCancellationFailure = failure;
            Cycle.Cancel(reason, Time.timeAsDouble);
            braking = false;
            retryAt = Time.timeAsDouble + 2;
            // Counted only once per series and only while the pose is owned, so later cancels of
            // the same series do not add to CancelledSeries.
            if (!cancelCounted && OwnsPose) { CancelledSeries++; cancelCounted = true; Diagnostic("cancelled combat: " + failure); }
            if (Cycle.Phase == CombatPhase.Inactive || Cycle.Phase == CombatPhase.Suppressed) Release();
            else
            {
                if (bridge && bridge.audio) bridge.audio.CancelAttack();
                if (trail.Count == 0) Release();
            }
        }

        private void Diagnostic(string reason)
        {
            double now = Time.timeAsDouble;
            if (now < nextDiagnostic) return;
            nextDiagnostic = now + 3;
            Debug.Log("Obruchnik " + reason);
        }

        /// <summary>
        /// Adds the live transaction's and strike's counters to the finished totals before
        /// disposing them, so the public counters do not drop. It then clears all per-series state
        /// and marks the return complete.
        /// </summary>
        private void Release()
        {
            if (transaction != null) { finishedTumbles += transaction.TumbleRequests; finishedDamage += transaction.DamageRequests; finishedNominal += transaction.RequestedDamage; transaction.Dispose(); transaction = null; }
            if (standingStrike != null) { finishedDamage += standingStrike.Damage.Applied; finishedNominal += standingStrike.Damage.RequestedDamage; standingStrike.Dispose(); standingStrike = null; }
            foreach (ObruchnikCombatPreparedPhase plan in prepared.Values) plan.Dispose();
            prepared.Clear(); building = null;
            if (query != null) PreflightContactsWithoutPoint += query.Guard.UnlocatedPlanningContacts;
            query?.Dispose(); query = null; trail.Clear();
            OwnsPose = braking = readyForPlayback = playbackStarted = false; returnComplete = true;
            if (capturedVolume && bridge && bridge.poses && bridge.poses.walker.guard.protectedVolume)
            {
                Transform volume = bridge.poses.walker.guard.protectedVolume.transform;
                volume.localPosition = entryVolumePosition;
                volume.localScale = entryVolumeScale;
            }
            capturedVolume = false;
            // Face reactions come back only if they were on before the attack and the body is
            // walking and alive.
            if (bridge && bridge.poses && bridge.poses.reactions && faceWasEnabled && bridge.poses.State == PhysicalPoseState.Walking && !bridge.Dead) bridge.poses.reactions.enabled = true;
            faceWasEnabled = false;
        }

        /// <summary>
        /// Plays a cue only if the audio bank holds it; the key combines the life, the cycle stamp
        /// and the transition sequence.
        /// </summary>
        private void Cue(string id) { if (bridge.audio.bank && bridge.audio.bank.Find(id) != null) bridge.audio.PlayCue(id, "combat-" + life + "-" + Cycle.Stamp.Cycle + "-" + Cycle.TransitionSequence, -1, true); }
        /// <summary>
        /// Looks only while the mind is chasing a positive target id, and only outside narrow mode.
        /// The first living player whose mind id matches decides the result: it must be within 3.2
        /// m (squared 10.24) and 50° of forward, with peers ready in multiplayer and a clear line
        /// of sight.
        /// </summary>
        private bool SelectTarget()
        {
            if (locomotion && locomotion.NarrowMode) return false;
            int mind = navigation.Mind.Target;
            if (mind <= 0 || navigation.Mind.State != MindState.Chase) return false;
            foreach (PlayerAvatar player in SemiFunc.PlayerGetList())
            {
                if (!Alive(player) || !player.photonView || ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), player.photonView.ViewID) != mind) continue;
                // While settling, a different matched player abandons the attempt rather than
                // switching targets.
                if (braking && player != target) return false;
                Vector3 offset = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
                if (offset.sqrMagnitude > 10.240001f || Vector3.Angle(transform.forward, offset) > 50) return false;
                if (GameManager.Multiplayer() && (!bridge.network || !bridge.network.PeersReady))
                {
                    Diagnostic(!bridge.network ? "combat waiting for the native network view." :
                        !ObruchnikNetIdentity.Ready ? "combat blocked by a local package content mismatch." : "combat waiting for matching co-op peers.");
                    return false;
                }
                if (!navigation.LineOfSight(SightPoint(player), player)) return false;
                target = player;
                return true;
            }
            return false;
        }
        private static Vector3 SightPoint(PlayerAvatar player) => player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform.position : player.transform.position + Vector3.up;

        /// <summary>
        /// Starts a low series only when the body is still (under 0.05 m/s horizontal speed) and
        /// all four soles touch floor. It freezes the aim, origin, rotation and support height
        /// first so the intent and later error checks use the same values. After TryBegin succeeds
        /// it resets per-series state, saves the protected volume, turns off face reactions and
        /// builds the query rig.
        /// </summary>
        private void Begin(double now)
        {
            if (!Alive(target) || locomotion.Turning || locomotion.TerrainMode) return;
            Vector3 planarVelocity = bridge.poses.body.velocity;
            if (new Vector2(planarVelocity.x, planarVelocity.z).magnitude > 0.05f) return;
            int supports = navigation.ProbeSoles(out float floor);
            if (supports < 4) { LastFailure = "waiting-stance:floor-supports=" + supports; return; }
            FrozenAim = target.transform.position; FrozenOrigin = transform.position;
            HoldRotation = transform.rotation; SupportHeight = floor;
            if (!Cycle.TryBegin(new CombatIntent(ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), target.photonView.ViewID), true, false, FrozenAim.x, FrozenAim.y, FrozenAim.z, transform.eulerAngles.y), now, true, true, true, true)) return;
            OwnsPose = true; braking = false; cancelCounted = returnComplete = false;
            Attempts++; LastFailure = LastCancellationFailure = null; buildAt = 0; playing = CombatPhase.Inactive; frame = 0;
            postLowerChecked = postLowPrepared = false;
            Transform volume = bridge.poses.walker.guard.protectedVolume.transform;
            entryVolumePosition = volume.localPosition; entryVolumeScale = volume.localScale; capturedVolume = true;
            faceWasEnabled = bridge.poses.reactions.enabled; bridge.poses.reactions.enabled = false;
            if (bank == null) bank = ObruchnikCombatPoseBank.Load(null);
            query = new ObruchnikCombatQueryRig(bridge, bank, true, true);
        }

        /// <summary>
        /// Prepares low phases a step per frame while the cycle is in Prepare, or in LowReady after
        /// the lowered pose is committed. A plan moves from Created through Step, then through
        /// PreviewWorld, to Checked, after which the next phase starts.
        /// </summary>
        private void Update()
        {
            if (!OwnsPose || readyForPlayback || (Cycle.Phase != CombatPhase.Prepare && Cycle.Phase != CombatPhase.LowReady) || !NativeReady) return;
            if (Cycle.Phase == CombatPhase.LowReady && !postLowerChecked) return;
            try
            {
                if (building == null)
                {
                    CombatPhase plannedPhase = lowPhases[buildAt];
                    building = new ObruchnikCombatPreparedPhase(query, Cycle, plannedPhase,
                        ObruchnikCombatPoseBank.ClipTime(plannedPhase, CombatPoseVariant.Low, 0),
                        ObruchnikCombatPoseBank.ClipTime(plannedPhase, CombatPoseVariant.Low, 1), true);
                    prepared.Add(plannedPhase, building);
                }
                // The arguments 8 and 64 are passed on to the plan's Step and PreviewWorld calls
                // unchanged.
                if (building.State == CombatPreparation.Created) building.Step(8, 64);
                else if (building.State == CombatPreparation.Prepared || building.State == CombatPreparation.Previewing) building.PreviewWorld(8, 64);
                MaximumPreparationCallMilliseconds = Math.Max(MaximumPreparationCallMilliseconds, building.MaximumCallMilliseconds);
                if (building.State == CombatPreparation.Rejected) { Cancel(CombatCancel.Obstruction, "prepare:" + building.Phase + ":" + building.LastFailure); return; }
                if (building.State != CombatPreparation.Checked) return;
                building = null; buildAt++;
                // Playback may begin after Prepare, Warn and Lower are checked; the remaining
                // phases are prepared later, during LowReady.
                if (buildAt == 3 || buildAt == lowPhases.Length) readyForPlayback = true;
            }
            catch (Exception caught)
            {
                // Cancels before rethrowing so a failed preparation does not leave the pose owned.
                Cancel(CombatCancel.Requested, "preparation-exception:" + caught.GetType().Name);
                throw;
            }
        }

        /// <summary>
        /// TargetAlive is treated as true in Recover and Cooldown, so a target dying late does not
        /// cancel the series. Position and yaw drift are measured only for the low attack, against
        /// the frozen origin and hold rotation.
        /// </summary>
        private CombatObservation Observe(bool complete) => new CombatObservation
        {
            Authority = true, Ready = NativeReady,
            TargetAlive = Cycle.Phase == CombatPhase.Recover || Cycle.Phase == CombatPhase.Cooldown || Alive(target), GeometryClear = true,
            PoseComplete = complete, FourSupports = navigation.GroundSupports == 4,
            Moving = navigation.agent && !navigation.agent.isStopped && new Vector2(bridge.poses.body.velocity.x, bridge.poses.body.velocity.z).magnitude > 0.05f,
            HorizontalError = OwnsPose && !UsesGait ? new Vector2(transform.position.x - FrozenOrigin.x, transform.position.z - FrozenOrigin.z).magnitude : 0,
            YawError = OwnsPose && !UsesGait ? Mathf.DeltaAngle(HoldRotation.eulerAngles.y, transform.eulerAngles.y) : 0
        };

        /// <summary>
        /// If a running cycle moves itself to SafeReturn or Suppressed, Cancel runs with the
        /// cycle's own reason; cancelCounted stops this from repeating once the component has
        /// already cancelled.
        /// </summary>
        private void TickObserved(double now, CombatObservation observation)
        {
            bool activeBefore = Cycle.Running;
            Cycle.Tick(now, observation);
            if (activeBefore && !cancelCounted && (Cycle.Phase == CombatPhase.SafeReturn || Cycle.Phase == CombatPhase.Suppressed))
                Cancel(Cycle.LastCancellation, "policy-" + Cycle.LastCancellation);
        }

        private void FixedUpdate()
        {
            if (!NativeReady)
            {
                // Losing readiness while attacking cancels as a stun under local authority, and as
                // lost ownership otherwise.
                if (OwnsPose || braking) Cancel(SemiFunc.IsMasterClientOrSingleplayer() ? CombatCancel.Stun : CombatCancel.OwnershipLost, "native-not-ready");
                return;
            }
            double now = Time.timeAsDouble;
            // A standing strike is advanced only by PresentGaitAttack.
            if (UsesGait) return;
            Advance(now);
        }

        /// <summary>
        /// Drives the low attack each physics step. From Idle it picks a target and either starts a
        /// standing strike or settles and begins a low one. In the running phases it commits
        /// prepared frames, reverses them in SafeReturn, and releases on completion or suppression.
        /// </summary>
        private void Advance(double now)
        {
            if (Cycle.Phase == CombatPhase.Suppressed)
            {
                Cycle.ResumeAfterInterruption(now, true);
                returnComplete = true;
            }
            if (Cycle.Phase == CombatPhase.Idle)
            {
                if (now < retryAt) return;
                if (!SelectTarget()) { braking = false; return; }
                Vector3 offset = Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up);
                // Targets beyond 0.85 m (squared 0.7225), or beyond 1.5 m when crouching, get the
                // standing strike. For example, a target at 1.2 m gives 1.44: standing if upright,
                // low if crouching.
                if (!(offset.sqrMagnitude < 0.7225f || (crouching(target) && offset.sqrMagnitude < 2.25f))) { braking = false; BeginStanding(now); return; }
                // The low attack also needs the target within 25° of forward and locomotion
                // outside terrain mode.
                if (locomotion.TerrainMode || Vector3.Angle(transform.forward, offset) > 25) { braking = false; return; }

                // Settling that takes longer than 0.8 s gives up and tries again after 0.4 s.
                if (braking && now >= brakeUntil)
                {
                    Diagnostic("could not settle for combat: " + (LastFailure ?? "body still moving"));
                    braking = false; retryAt = now + .4; return;
                }
                if (!braking)
                {
                    braking = true; brakeUntil = now + .8;
                    HoldRotation = transform.rotation; LastFailure = null;
                }
                // Begin is tried on every tick while settling and returns without starting until
                // the body is still and fully supported.
                Begin(now);
                return;
            }
            if (Cycle.Phase == CombatPhase.Cooldown)
            {
                Cycle.Tick(now, Observe(true));
                if (Cycle.Phase == CombatPhase.Idle) retryAt = now + .1;
                return;
            }
            if (Cycle.Phase == CombatPhase.Inactive) return;
            if (Cycle.Phase == CombatPhase.SafeReturn) { Return(now); return; }
            // A cycle that still runs after the pose was released is only ticked, reporting the
            // pose as complete.
            if (!OwnsPose) { Cycle.Tick(now, Observe(true)); return; }
            if (Cycle.Phase == CombatPhase.Warn && bridge.network && bridge.network.WarningExpired) { Cancel(CombatCancel.Requested, "peer-warning-ack-timeout"); return; }
            // Before any frame is played, a target that has moved more than 1 m from the frozen
            // aim ends the series.
            if (Cycle.Phase == CombatPhase.Prepare && !playbackStarted && Alive(target) && Vector3.Distance(target.transform.position, FrozenAim) > 1) { Cancel(CombatCancel.TargetLost, "target-left-during-preparation"); return; }
            TickObserved(now, Observe(false));
            if (Cycle.Phase == CombatPhase.SafeReturn || Cycle.Phase == CombatPhase.Suppressed) { if (Cycle.Phase == CombatPhase.Suppressed) Release(); return; }
            // In LowReady with phases still unprepared, playback is held. The lowered pose is
            // committed once, with a stage callback that only returns true, so Update can go on
            // preparing; AwaitingPhysicalStep retries on the next tick.
            if (Cycle.Phase == CombatPhase.LowReady && buildAt < lowPhases.Length)
            {
                readyForPlayback = false;
                if (!postLowerChecked)
                {
                    CombatPoseCommit lower = transaction.TryCommit(Cycle.Phase, now, () => true);
                    if (lower == CombatPoseCommit.Committed) postLowerChecked = true;
                    else if (lower != CombatPoseCommit.AwaitingPhysicalStep) Cancel(CombatCancel.Obstruction, "post-lowering:" + transaction.LastFailure);
                }
                return;
            }
            // Once every phase is prepared, the transaction is rebased a single time before
            // playback resumes from LowReady.
            if (Cycle.Intent.Low && Cycle.Phase == CombatPhase.LowReady && !postLowPrepared)
            {
                if (!transaction.TryRebaseAfterChange()) { Cancel(CombatCancel.Obstruction, "low-ready-resume:" + transaction.LastFailure); return; }
                postLowPrepared = true;
            }
            if (!readyForPlayback) { Cycle.HoldPreparation(now); return; }
            if (!playbackStarted)
            {
                // The first playback tick creates the transaction, and playing is set to Inactive
                // so the line below loads the current phase.
                Cycle.HoldPreparation(now);
                transaction = new ObruchnikCombatPoseTransaction(bridge, Cycle);
                playbackStarted = true; playing = CombatPhase.Inactive;
            }
            if (playing != Cycle.Phase) { playing = Cycle.Phase; frame = 0; }
            ObruchnikCombatPreparedPhase plan = prepared[playing];
            // Finds the last segment whose time is at or before the clip time. For example,
            // segment times 0, 0.1, 0.2, 0.3 with clip time 0.25 and frame 0 give goal 2.
            float time = ObruchnikCombatPoseBank.ClipTime(playing, CombatPoseVariant.Low, Cycle.Progress(now));
            int goal = frame;
            while (goal < plan.Segments && plan.TimeAt(goal + 1) <= time + 1e-6f) goal++;
            int commit = frame;
            if (goal > frame)
            {
                List<CombatPoseKey> keys = new List<CombatPoseKey>(goal - frame);
                float start = plan.TimeAt(frame), end = plan.TimeAt(goal);
                for (int next = frame + 1; next <= goal; next++)
                {
                    int candidate = next;
                    // Each key carries its fraction of the path between the current frame and the
                    // goal, with the final key fixed at exactly 1.
                    keys.Add(new CombatPoseKey(next == goal ? 1 : (plan.TimeAt(next) - start) / (end - start), () => plan.StageCandidate(candidate, false)));
                }
                double traversalTime = now;
                double phaseEnd = Cycle.PhaseStarted + Cycle.Duration;
                // A tick that lands at most 1e-6 s past the phase end is clamped to the end, so
                // the traversal still counts as inside the phase.
                if (now > phaseEnd && now - phaseEnd <= 1e-6) traversalTime = phaseEnd;
                CombatPoseCommit result = transaction.TryCommitPath(playing, traversalTime, keys);
                // A path rejected because a tumble contact needs single steps is retried with only
                // the next frame.
                if (result == CombatPoseCommit.NeedsSubdivision && keys.Count > 1 && transaction.LastFailure == "tumble-contact-requires-single-step")
                {
                    goal = frame + 1;
                    result = transaction.TryCommit(playing, traversalTime, () => plan.StageCandidate(goal, false));
                }
                // The transaction is waiting on a physics step; nothing is recorded, and the same
                // path is tried again next tick.
                if (result == CombatPoseCommit.AwaitingPhysicalStep) return;
                if (result != CombatPoseCommit.Committed && result != CombatPoseCommit.CommittedAwaitingTumble) { Cancel(CombatCancel.Obstruction, "execute:" + result + ":" + transaction.LastFailure); return; }
                // Only committed frames go on the trail, so SafeReturn reverses exactly what was
                // shown.
                for (int next = frame + 1; next <= goal; next++) trail.Add(new Played(plan, next));
                frame = goal; PoseCommits++;
            }
            else if (goal == commit && playing == CombatPhase.Warn && GameManager.Multiplayer())
            {
                CombatPoseCommit held = transaction.TryCommit(playing, now, () => plan.StageCandidate(frame, false));
                if (held == CombatPoseCommit.AwaitingPhysicalStep) return;
                if (held != CombatPoseCommit.Committed && held != CombatPoseCommit.CommittedAwaitingTumble) { Cancel(CombatCancel.Obstruction, "hold:" + transaction.LastFailure); return; }
            }
            // A phase is complete once its last segment is committed; Warn must also have the
            // peers' warning acknowledged, when a network component exists.
            bool complete = frame == plan.Segments && (playing != CombatPhase.Warn || !bridge.network || bridge.network.WarningReady);
            CombatPhase before = Cycle.Phase;
            TickObserved(now, Observe(complete));
            // Only reaching Cooldown from Recover or Rise counts as a completed series.
            if ((before == CombatPhase.Recover || before == CombatPhase.Rise) && Cycle.Phase == CombatPhase.Cooldown)
            {
                CompletedSeries++;
                Release();
            }
        }

        /// <summary>
        /// Reverses the low pose one committed frame per tick. The target pose is the entry before
        /// the last, or frame 0 of Prepare when one entry is left, and the last entry is popped
        /// only after a successful commit. A failure is recorded, the transaction is rebased, and
        /// the step is tried again next tick.
        /// </summary>
        private void Return(double now)
        {
            if (!OwnsPose || returnComplete || trail.Count == 0)
            {
                // With nothing to reverse, the cycle is ticked as complete with drift ignored;
                // when not owning the pose, supports are also reported as satisfied.
                CombatObservation value = Observe(true); value.HorizontalError = value.YawError = 0; if (!OwnsPose) value.FourSupports = true;
                Cycle.Tick(now, value);
                if (Cycle.Phase == CombatPhase.Recover) { returnComplete = true; if (OwnsPose) Release(); }
                return;
            }
            if (transaction == null) transaction = new ObruchnikCombatPoseTransaction(bridge, Cycle);
            int candidateIndex = trail.Count - 2;
            Played candidate = candidateIndex >= 0 ? trail[candidateIndex] : new Played(prepared[CombatPhase.Prepare], 0);
            CombatPoseCommit reverse = transaction.TryCommit(CombatPhase.SafeReturn, now, () => candidate.Plan.StageCandidate(candidate.Frame, true));
            if (reverse == CombatPoseCommit.Committed)
            {
                if (trail.Count > 0) trail.RemoveAt(trail.Count - 1);
                PoseCommits++; if (trail.Count == 0) returnComplete = true;
            }
            else { LastFailure = "return:" + reverse + ":" + transaction.LastFailure; transaction.TryRebaseAfterChange(); }
            CombatObservation observation = Observe(returnComplete); observation.HorizontalError = observation.YawError = 0;
            Cycle.Tick(now, observation);
            // Entering Recover means the return finished, so the pose is handed back.
            if (Cycle.Phase == CombatPhase.Recover) Release();
        }

        /// <summary>
        /// Needs floor under the root or at least one grounded sole. The strike heading is frozen
        /// from the current target position before the cycle begins. If building the arms throws,
        /// the series is cancelled and the exception rethrown; otherwise playback is ready at once,
        /// as the strike needs no preparation.
        /// </summary>
        private void BeginStanding(double now)
        {
            if (!navigation.FloorBelowRoot() && navigation.GroundSupports == 0) return;
            FrozenAim = target.transform.position;
            FrozenOrigin = transform.position;
            HoldRotation = transform.rotation;
            strikeHeading = Vector3.ProjectOnPlane(FrozenAim - FrozenOrigin, Vector3.up).normalized;
            int identity = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), target.photonView.ViewID);
            if (bank == null) bank = ObruchnikCombatPoseBank.Load(null);
            if (!Cycle.TryBegin(new CombatIntent(identity, false, true, FrozenAim.x, FrozenAim.y, FrozenAim.z, transform.eulerAngles.y), now, true, true, false, true)) return;
            try { standingStrike = new StandingStrike(bridge, bank, Cycle); }
            catch { Cancel(CombatCancel.Requested, "standing-setup-failed"); throw; }
            faceWasEnabled = bridge.poses.reactions.enabled;
            bridge.poses.reactions.enabled = false;
            OwnsPose = readyForPlayback = true;
            returnComplete = cancelCounted = false;
            Attempts++; LastFailure = LastCancellationFailure = null;
            Diagnostic("started standing attack.");
        }

        /// <summary>
        /// Called on entering Warn. The aim is refreshed only if the target is still visible, at
        /// least 0.1 m away horizontally and within 50° of forward; otherwise the heading from the
        /// start is kept.
        /// </summary>
        private void LockStandingAim()
        {
            Debug.Log("Obruchnik standing attack warning.");
            if (!Alive(target) || !navigation.LineOfSight(SightPoint(target), target)) return;
            Vector3 offset = Vector3.ProjectOnPlane(target.transform.position - transform.position, Vector3.up);
            if (offset.sqrMagnitude < .01f || Vector3.Angle(transform.forward, offset) > 50) return;
            FrozenAim = target.transform.position;
            strikeHeading = offset.normalized;
            HoldRotation = Quaternion.LookRotation(strikeHeading);
        }

        /// <summary>
        /// Advances the standing strike in one call. It ticks the cycle and stops if the phase
        /// changed or the strike was released. Otherwise it poses the arms, requests damage once
        /// the phase is 35% through while armed and not past the phase end, then ticks again with
        /// the pose reported complete.
        /// </summary>
        internal void PresentGaitAttack()
        {
            if (!UsesGait || !NativeReady) return;
            double now = Time.timeAsDouble;
            if (GameManager.Multiplayer() && (!bridge.network || !bridge.network.PeersReady)) { Cancel(CombatCancel.Requested, "standing-peer-mismatch"); return; }
            if (Cycle.Phase == CombatPhase.Warn && bridge.network && bridge.network.WarningExpired) { Cancel(CombatCancel.Requested, "peer-warning-ack-timeout"); return; }
            CombatPhase phase = Cycle.Phase; CombatObservation observation = Observe(false);
            TickObserved(now, observation);
            if (!UsesGait || phase != Cycle.Phase) return;
            float progress = (float)Cycle.Progress(now);
            // PoseCommits counts frames in which at least one arm could be shown.
            if (standingStrike.Present(phase, progress, strikeHeading, out MeshCollider[] activeArm)) PoseCommits++;
            bool endBoundaryTolerated = now <= Cycle.PhaseStarted + Cycle.Duration;
            if (Cycle.DamageArmed && progress >= .35f && endBoundaryTolerated)
            {
                if (activeArm == null) Diagnostic("standing strike blocked at the arm.");
                else if (standingStrike.Damage.TryStandingStrike(activeArm, target, strikeHeading, now)) Debug.Log("Obruchnik standing strike requested 50 HP.");
            }
            observation.PoseComplete = phase != CombatPhase.Warn || !bridge.network || bridge.network.WarningReady;
            TickObserved(now, observation);
            // Finishing Recover into Cooldown counts the series, releases the arms and hands
            // control back to navigation.
            if (phase == CombatPhase.Recover && Cycle.Phase == CombatPhase.Cooldown) { CompletedSeries++; Release(); navigation.ResumeAfterStandingStrike(); }
        }
    }
}
