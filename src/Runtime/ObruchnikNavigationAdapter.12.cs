/*
 * Drives a multi-legged enemy's navigation and footing on the authoritative peer, which is the
 * master client, single player, or a test fixture. Each physics step, TickNavigation measures the
 * body's real speed, polls players into observations, ticks ObruchnikMind and copies its target
 * and state onto the native Enemy. It then either holds still or follows a NavMeshAgent path,
 * placing the native follow target one step ahead of the body after sweeping for walls, doors,
 * turns and detours. Pose then presents the authored or physical walking pose, and MaintainSupport
 * pushes the body up from measured sole contacts or releases the pose hold after a real fall.
 * Supported poses are kept in a small ring so TryEscapeStuck can move back onto one, and
 * InitializeNavigation must run, from Start or an accepted native spawn, before any of this ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obruchnik.Technical;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

namespace Obruchnik.Runtime;

/// <summary>
/// Order -300 makes Unity call this component's callbacks before those of scripts left at the
/// default order of 0.
/// </summary>
[DefaultExecutionOrder(-300)]
public sealed class ObruchnikNavigationAdapter : MonoBehaviour
{
    /// <summary>
    /// Each accessor is built once for the class by ObruchnikNativeFields from a member name on a
    /// native game type. Reader values return the named field, Writer values assign it, and Method
    /// invokes the named method.
    /// </summary>
    private static readonly Func<EnemyRigidbody, PlayerAvatar> grabbingPlayer =
        ObruchnikNativeFields.Reader<EnemyRigidbody, PlayerAvatar>("onGrabbedPlayerAvatar");
    private static readonly Func<PlayerTumble, bool> tumbling =
        ObruchnikNativeFields.Reader<PlayerTumble, bool>("isTumbling");
    private static readonly Func<EnemyStateInvestigate, Vector3> noisePoint =
        ObruchnikNativeFields.Reader<EnemyStateInvestigate, Vector3>("onInvestigateTriggeredPosition");
    /// <summary>
    /// Used by Spawn to take back a native spawn whose placement was rejected.
    /// </summary>
    private static readonly Action<EnemyParent> nativeDespawn =
        ObruchnikNativeFields.Method<EnemyParent>("Despawn");
    /// <summary>
    /// Written before each TryNativePlacement attempt in TryManualPlacement, so the parent's first
    /// spawn point is the candidate level point and its used flag is cleared.
    /// </summary>
    private static readonly Action<EnemyParent, LevelPoint> firstPoint =
        ObruchnikNativeFields.Writer<EnemyParent, LevelPoint>("firstSpawnPoint");
    private static readonly Action<EnemyParent, bool> firstPointUsed =
        ObruchnikNativeFields.Writer<EnemyParent, bool>("firstSpawnPointUsed");
    private static readonly Func<PlayerAvatar, bool> disabled =
        ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isDisabled");
    private static readonly Func<PlayerAvatar, bool> dead =
        ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
    private static readonly Func<PlayerTumble, float> tumbleHold =
        ObruchnikNativeFields.Reader<PlayerTumble, float>("tumbleOverrideTimer");
    private static readonly Func<PlayerTumble, float> enemyHurtDisabled =
        ObruchnikNativeFields.Reader<PlayerTumble, float>("overrideEnemyHurtTimer");
    private static readonly Func<PhysGrabHinge, bool> doorClosed =
        ObruchnikNativeFields.Reader<PhysGrabHinge, bool>("closed");
    /// <summary>
    /// Target writers copy the mind's current target onto the native Enemy every tick, with view ID
    /// 0 and null when there is none.
    /// </summary>
    private static readonly Action<Enemy, int> targetId =
        ObruchnikNativeFields.Writer<Enemy, int>("TargetPlayerViewID");
    private static readonly Action<Enemy, PlayerAvatar> targetAvatar =
        ObruchnikNativeFields.Writer<Enemy, PlayerAvatar>("TargetPlayerAvatar");
    /// <summary>
    /// Assigned once in Awake so the investigate state refers to the bridge's Enemy.
    /// </summary>
    private static readonly Action<EnemyStateInvestigate, Enemy> investigateEnemy =
        ObruchnikNativeFields.Writer<EnemyStateInvestigate, Enemy>("Enemy");
    /// <summary>
    /// Largest 3D distance between the body and a saved pose that TryEscapeStuck will jump back to;
    /// it is compared squared, about 5.06.
    /// </summary>
    private const float RecoveryRange = 2.25f;

    /// <summary>
    /// Snapshot of a spot where the body stood on checked footing. It holds the body position, the
    /// root rotation, and each rig binding's local bone position and rotation, index-aligned with
    /// the bindings so CopyFootingBones can write them back.
    /// </summary>
    private sealed class SupportedPose
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public readonly Vector3[] Bones;
        public readonly Quaternion[] Rotations;

        public SupportedPose(int count)
        {
            Bones = new Vector3[count];
            Rotations = new Quaternion[count];
        }
    }

    /// <summary>
    /// Ring buffer of the last four supported poses. nextSupportedPose is the slot written next and
    /// supportedPoseCount stops at the array length, so the newest entry sits one slot behind
    /// nextSupportedPose. After five records nextSupportedPose is 1, the count is 4, and slot 0
    /// holds the newest.
    /// </summary>
    private readonly SupportedPose[] supportedPoses = new SupportedPose[4];
    private int nextSupportedPose;
    private int supportedPoseCount;

    /// <summary>
    /// Empties the ring and, outside fixture mode, reallocates every slot for the current bone
    /// count. In fixture mode the slots stay unallocated, and RememberRecoveryPose and
    /// TryEscapeStuck both return early there.
    /// </summary>
    private void ResetRecoveryPoses(int boneCount)
    {
        nextSupportedPose = supportedPoseCount = 0;
        if (fixtureMode)
        {
            return;
        }
        for (var i = 0; i < supportedPoses.Length; i++)
        {
            supportedPoses[i] = new(boneCount);
        }
    }

    /// <summary>
    /// Records only quiet, stable stances: outside fixture mode, with at least two soles on the
    /// ground, the pose hold dormant, combat not asking to stop, and the root within 10 degrees of
    /// upright.
    /// </summary>
    private void RememberRecoveryPose()
    {
        if (fixtureMode || GroundSupports < 2 || bridge.poses.State != ObruchnikHoldState.Dormant ||
            bridge.combat && bridge.combat.WantsStop || Vector3.Angle(transform.up, Vector3.up) > 10)
        {
            return;
        }

        var position = bridge.poses.body.position;
        // The slot before the write index is the newest record; with nextSupportedPose 0 it is (0
        // + 4 - 1) % 4 = 3. It is read even when the ring is empty, but its position is only
        // compared once supportedPoseCount is above zero.
        var previous = supportedPoses[(nextSupportedPose + supportedPoses.Length - 1)
            % supportedPoses.Length];
        // Skips positions within 0.45 m of the newest record, so the four slots cover distinct
        // places instead of one spot.
        if (supportedPoseCount > 0 && (position - previous.Position).sqrMagnitude < .45f * .45f)
        {
            return;
        }
        // The spot must also pass TryPursuitFloor with the floor within 0.1 m of the body height,
        // and the pose must be clear at a 0.012 margin. TryEscapeStuck repeats these checks before
        // it accepts a saved pose.
        if (!TryPursuitFloor(position, out var floor) || Mathf.Abs(position.y - floor) > .1f ||
            !bridge.poses.Clear(.012f))
        {
            return;
        }

        var slot = supportedPoses[nextSupportedPose];
        slot.Position = position;
        slot.Rotation = transform.rotation;
        CopyFootingBones(slot.Bones, slot.Rotations, save: true);
        // Advances the write index modulo the ring length and grows the count up to four, so the
        // oldest slot is overwritten once the ring is full.
        nextSupportedPose = (nextSupportedPose + 1) % supportedPoses.Length;
        supportedPoseCount = Mathf.Min(supportedPoseCount + 1, supportedPoses.Length);
    }

    /// <summary>
    /// When save is true, copies every rig binding bone's local position and rotation into the
    /// arrays; otherwise writes the arrays back onto the bones. Both arrays must be at least as
    /// long as the bindings, and InitializeNavigation and ResetRecoveryPoses size them from the
    /// binding count.
    /// </summary>
    private void CopyFootingBones(Vector3[] positions, Quaternion[] rotations, bool save)
    {
        var bindings = bridge.poses.rig.source.bindings;
        for (var i = 0; i < bindings.Length; i++)
        {
            var bone = bindings[i].bone;
            if (save)
            {
                positions[i] = bone.localPosition;
                rotations[i] = bone.localRotation;
            }
            else
            {
                bone.SetLocalPositionAndRotation(positions[i], rotations[i]);
            }
        }
    }

    /// <summary>
    /// Tries to lift the body out of a geometry stall by jumping back to a recently saved supported
    /// pose, newest first. It needs initialization, authority, at least one saved pose, an enemy
    /// that is not despawning and no combat stop request. It returns true only after a candidate
    /// passes every check.
    /// </summary>
    internal bool TryEscapeStuck()
    {
        if (!Initialized || fixtureMode || !Authority || supportedPoseCount == 0 ||
            bridge.enemy.CurrentState == EnemyState.Despawn ||
            (bridge.combat && bridge.combat.WantsStop))
        {
            return false;
        }

        var body = bridge.poses.body;
        var current = body.position;
        var currentRotation = body.rotation;
        // The current bone locals are saved first, so every rejected candidate can be rolled back
        // exactly.
        CopyFootingBones(oldBonePositions, oldBoneRotations, save: true);
        for (var back = 1; back <= supportedPoseCount; back++)
        {
            // back = 1 is the newest slot, and back = supportedPoseCount is the oldest still
            // valid.
            var pose = supportedPoses[(nextSupportedPose + supportedPoses.Length - back)
                % supportedPoses.Length];
            var delta = current - pose.Position;
            // Because && binds tighter than ||, a pose is skipped when it is over 2.25 m away,
            // more than 0.85 m above or below, unreachable by RecoveryRouteClear, or both under
            // 0.12 m away and within 12 degrees of the current rotation. A pose 0.1 m away but
            // rotated 30 degrees is therefore still tried.
            if (delta.sqrMagnitude > RecoveryRange * RecoveryRange ||
                Mathf.Abs(delta.y) > .85f ||
                delta.sqrMagnitude < .12f * .12f &&
                Quaternion.Angle(currentRotation, pose.Rotation) < 12 ||
                !RecoveryRouteClear(pose.Position, current))
            {
                continue;
            }

            // The transform and bones are moved tentatively, and SyncTransforms pushes them to the
            // physics scene. This way Clear, ProbeSoles and TryPursuitFloor test the candidate
            // rather than the stalled pose.
            transform.SetPositionAndRotation(pose.Position, pose.Rotation);
            CopyFootingBones(pose.Bones, pose.Rotations, save: false);
            Physics.SyncTransforms();
            // The candidate is accepted only if its pose is clear at a 0.012 margin, at least two
            // soles touch floor, and a navigable floor lies under it.
            if (bridge.poses.Clear(.012f) && ProbeSoles(out _) >= 2 &&
                TryPursuitFloor(pose.Position, out _))
            {
                if (bridge.combat)
                {
                    bridge.combat.InterruptForFooting();
                }
                // Combat is interrupted before the rigidbody is moved as well. The ring is then
                // emptied, so a later stall cannot jump back to poses recorded before this escape.
                body.position = pose.Position;
                body.rotation = pose.Rotation;
                bridge.poses.ReplantAfterEscape();
                Mind.RecoveredFooting(Time.timeAsDouble, Point(pose.Position));
                supportedPoseCount = 0;
                Debug.Log("Obruchnik escaped a geometry stall onto checked footing.");
                return true;
            }
            // For a rejected candidate, the stalled transform and bones are restored and physics
            // is resynced before the next older pose is tried.
            transform.SetPositionAndRotation(current, currentRotation);
            CopyFootingBones(oldBonePositions, oldBoneRotations, save: false);
            Physics.SyncTransforms();
        }
        return false;
    }

    /// <summary>
    /// Checks that the body could travel from a saved pose back to its current spot. The target is
    /// the current horizontal position at the saved pose's height. Both ends must sample the
    /// NavMesh, the sampled end must lie within 0.35 m of that target, and NavMesh.Raycast between
    /// them must report no edge hit.
    /// </summary>
    private bool RecoveryRouteClear(Vector3 from, Vector3 current)
    {
        var through = new Vector3(current.x, from.y, current.z);
        if (!NavPoint(from, out var start) || !NavPoint(through, out var end) ||
            end - through is {sqrMagnitude: > .35f * .35f} ||
            NavMesh.Raycast(start, end, out _, Query))
        {
            return false;
        }

        // Two physics rays then run from the saved pose toward the target, at 0.28 m and 1.2 m
        // above it, and stop 0.14 m short. For a pose at (0,0,0) and a body at (1.5,0.3,0) the
        // target is (1.5,0,0) and each ray is 1.36 m long. A gap of 0.14 m or less needs no ray.
        var move = through - from;
        var travel = move.magnitude - .14f;
        if (travel <= 0)
        {
            return true;
        }
        move /= move.magnitude;
        for (var level = 0; level < 2; level++)
        {
            var count = Physics.RaycastNonAlloc(from + Vector3.up * (level == 0 ? .28f : 1.2f),
                move, hits, travel, bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
            // A full hit buffer may have dropped hits, so the route is refused rather than judged
            // on partial results.
            if (count == hits.Length)
            {
                return false;
            }
            for (var i = 0; i < count; i++)
            {
                // Any hit on a collider not attached to the body's own rigidbody blocks the route.
                if (hits[i].collider.attachedRigidbody != bridge.poses.body)
                {
                    return false;
                }
            }
        }
        return true;
    }

    public bool Initialized { get; private set; }
    /// <summary>
    /// Horizontal speed of the body over the last tick, from its XZ displacement divided by dt.
    /// </summary>
    public float ActualSpeed { get; private set; }
    /// <summary>
    /// Blocked and BlockReason describe why the last tick refused to translate. The reason text
    /// comes from the sweep, turn and pose checks and is cleared when a driving tick ends
    /// unblocked.
    /// </summary>
    public bool Blocked { get; private set; }
    public string BlockReason { get; private set; }
    public int PathRequests { get; private set; }
    public int NoiseEvents { get; private set; }
    public int VisionEvents { get; private set; }
    public int RejectedSpawns { get; private set; }
    public string LastSpawnRejection { get; private set; }
    public Vector3 LastNoise { get; private set; }
    public string FirstPoseFailure { get; private set; }
    /// <summary>
    /// Largest per-sample displacement of any skin bone in the last TurnClear sampling; below 1 mm
    /// the turn query counts as not sampled.
    /// </summary>
    public float TurnQueryMotion { get; private set; }
    public int TurnChecks { get; private set; }
    /// <summary>
    /// Number of legs judged to stand on floor this tick, and the upward acceleration
    /// MaintainSupport applied for them.
    /// </summary>
    public int GroundSupports { get; private set; }
    public float SupportAcceleration { get; private set; }
    /// <summary>
    /// Counters for collision messages passed to ObserveTerrainCollision and for the contacts it
    /// forwarded as step constraints.
    /// </summary>
    public int StepContactMessages { get; private set; }
    public int StepContactConstraints { get; private set; }
    public int PursuitTurnSteps { get; private set; }

    /// <summary>
    /// True while a flat-stance retry is pending, or until the later of the settle and pose-retry
    /// deadlines.
    /// </summary>
    public bool SettlingAfterRejectedPose =>
        retryFlatPose || Time.timeAsDouble < Math.Max(settleUntil, retryPoseAt);

    /// <summary>
    /// True for 0.25 s after this body shoved a player over, while it is dormant with floor under
    /// its root. While it holds, MaintainSupport restarts its loss timer instead of releasing the
    /// hold.
    /// </summary>
    public bool PlayerBumpKeepsFooting =>
        Initialized && isActiveAndEnabled && bridge.poses.State == ObruchnikHoldState.Dormant &&
        Time.timeAsDouble < bumpFootingUntil && FloorBelowRoot();

    /// <summary>
    /// Only a dormant, non-fixture chase moving at 2 m/s or more, with combat not owning the pose,
    /// may shove tumbling players aside.
    /// </summary>
    private bool RunningForBump => !fixtureMode && Mind.State == MindState.Chase &&
        ActualSpeed >= 2 && bridge.poses.State == ObruchnikHoldState.Dormant &&
        (!bridge.combat || !bridge.combat.OwnsPose);

    /// <summary>
    /// Decision state machine. This adapter feeds it observations and turns its destination and
    /// target into movement and native enemy fields.
    /// </summary>
    public ObruchnikMind Mind { get; } = new();
    public ObruchnikGameAdapter bridge;
    public ObruchnikAuthoredLocomotion authored;
    public NavMeshAgent agent;
    public EnemyNavMeshAgent nativeNavigation;
    public EnemyVision vision;
    public EnemyStateInvestigate investigate;
    public EnemyStateSpawn spawn;
    public EnemyStateDespawn despawn;
    /// <summary>
    /// Walk and chase speeds are in m/s and feed the agent and the native follow. turnSpeed is in
    /// degrees per second for follow-target rotation.
    /// </summary>
    public float walkSpeed = 1.2f;
    public float chaseSpeed = 5f;
    public float turnSpeed = 30f;
    /// <summary>
    /// Lower bound for compact pursuit, so a chaseSpeed below 6.8 is raised to 6.8 there.
    /// </summary>
    private const float PursuitSpeed = 6.8f;
    public LayerMask visionMask;
    /// <summary>
    /// Fixture mode skips native spawn, vision anchoring, player polling and door pushing, and lets
    /// tests supply observations. FixtureTransport makes this component push the rigidbody itself
    /// with impulses toward the follow target.
    /// </summary>
    public bool fixtureMode;
    public bool FixtureTransport = true;
    public EnemyParent parent;
    /// <summary>
    /// Shared non-alloc query buffers. A completely filled buffer may have dropped hits, so the
    /// sweeps and sight checks treat it as blocked.
    /// </summary>
    private readonly RaycastHit[] hits = new RaycastHit[256];
    private readonly Collider[] turnNearby = new Collider[256];
    /// <summary>
    /// Parallel arrays indexed like SemiFunc.PlayerGetList, where observations[i] describes
    /// avatars[i]. In fixture mode only observations is used, filled by SetFixtureObservations.
    /// </summary>
    private AiObservation[] observations = Array.Empty<AiObservation>();
    private PlayerAvatar[] avatars = Array.Empty<PlayerAvatar>();
    private readonly ContactPoint[] stepContacts = new ContactPoint[64];
    /// <summary>
    /// One sole bone per leg for four legs, with the inverse of its binding offset, so ProbeSoles
    /// can rebuild the foot model frame from the bone.
    /// </summary>
    private readonly Transform[] soleBones = new Transform[4];
    private readonly Matrix4x4[] soleInverseOffsets = new Matrix4x4[4];
    /// <summary>
    /// Frictionless material swapped onto every hull while walking, with the original materials and
    /// contact offsets kept for restore.
    /// </summary>
    private PhysicsMaterial walkingContact;
    private PhysicsMaterial[] originalContacts;
    private float[] originalContactOffsets;
    private bool contactsOverride;
    /// <summary>
    /// Reusable path object for CanReach, so reachability checks do not allocate.
    /// </summary>
    private NavMeshPath probe;
    /// <summary>
    /// Cache of the last TurnClear query, holding when, where, which heading, which direction and
    /// the result; it is reused for 0.25 s while nothing has moved.
    /// </summary>
    private double turnProbeAt;
    private Vector3 turnProbePosition;
    private Vector3 turnProbeDirection;
    private Quaternion turnProbeHeading;
    private bool turnProbeClear;
    private string turnProbeReason;
    /// <summary>
    /// Scratch arrays for bone snapshots, sized to the rig binding count in InitializeNavigation.
    /// </summary>
    private Vector3[] oldBonePositions;
    private Quaternion[] oldBoneRotations;
    /// <summary>
    /// Body position at the previous tick, used to compute ActualSpeed.
    /// </summary>
    private Vector3 lastBody;
    /// <summary>
    /// Last destination sent to the agent. goalValid stays false until SetDestination succeeds and
    /// is cleared whenever a fresh path should be requested.
    /// </summary>
    private Vector3 goal;
    private Quaternion holdRotation;
    private bool goalValid;
    private bool bound;
    /// <summary>
    /// Deadlines on Time.timeAsDouble for the next player poll, the next idle roam and the end of
    /// the post-spawn hold.
    /// </summary>
    private double pollAt;
    private double roamAt;
    private double spawnUntil;
    private MindState previous;
    private float driveSpeed;
    private bool pendingPivot;
    private Transform visionMount;
    private Vector3 visionOffset;
    private double settleUntil;
    private double retryPoseAt;
    private double retryPathAt;
    /// <summary>
    /// NaN while feet are supported; otherwise the time support was first lost in the current
    /// lapse.
    /// </summary>
    private double supportLostAt = double.NaN;
    /// <summary>
    /// Deadlines for bump footing, the grab provocation window, the door push cooldown and the door
    /// probe cooldown.
    /// </summary>
    private double bumpFootingUntil;
    private double grabProvokedUntil;
    private PlayerAvatar grabProvoker;
    private double doorPushAt;
    private double doorProbeAt;
    /// <summary>
    /// Set after a pose rejection outside compact mode. TickNavigation then waits until the body is
    /// nearly still before rebasing to a flat stance.
    /// </summary>
    private bool retryFlatPose;
    /// <summary>
    /// Time of the first rejection in a run of free-pursuit pose rejections, NaN otherwise.
    /// </summary>
    private double poseRejectedAt = double.NaN;
    /// <summary>
    /// Endpoint and deadline of an active pursuit turn step.
    /// </summary>
    private Vector3 turnStepEnd;
    private double turnStepUntil;
    /// <summary>
    /// Index to start from in the next manual placement attempt, rotating past candidates that
    /// failed.
    /// </summary>
    private int manualCandidate;
    /// <summary>
    /// Per-player time until which TryTumblePlayer will not shove that player again.
    /// </summary>
    private readonly Dictionary<PlayerAvatar, double> kickCooldown = new();
    /// <summary>
    /// Hidden copy of the hierarchy, used only to sample turn clips in TurnClear.
    /// </summary>
    private GameObject turnGhostParent;
    private GameObject turnGhost;
    private Transform[] turnGhostBones;

    /// <summary>
    /// Converts between Unity vectors and the mind's AiPoint, component by component.
    /// </summary>
    public static AiPoint Point(Vector3 p) => new(p.x, p.y, p.z);

    public static Vector3 Vector(AiPoint p) => new(p.x, p.y, p.z);

    /// <summary>
    /// Configures the agent as a path planner only: it never moves or rotates the transform, never
    /// repaths and never traverses links by itself. Outside fixture mode it is given the native
    /// "Enemy" agent type.
    /// </summary>
    void Awake()
    {
        probe = new NavMeshPath();
        if (agent)
        {
            if (!fixtureMode)
            {
                agent.agentTypeID = NativeAgentType();
            }
            agent.updatePosition = false;
            agent.updateRotation = false;
            agent.autoRepath = false;
            agent.autoTraverseOffMeshLink = false;
        }
        if (investigate && bridge)
        {
            investigateEnemy(investigate, bridge.enemy);
        }
    }

    /// <summary>
    /// Returns the agent type whose NavMesh settings are named "Enemy", or throws if there is none.
    /// A missing type therefore fails in Awake rather than on the first path query.
    /// </summary>
    private static int NativeAgentType()
    {
        for (var i = 0; i < NavMesh.GetSettingsCount(); i++)
        {
            var settings = NavMesh.GetSettingsByIndex(i);
            if (NavMesh.GetSettingsNameFromID(settings.agentTypeID) == "Enemy")
            {
                return settings.agentTypeID;
            }
        }
        throw new InvalidOperationException("Native Enemy navigation settings missing");
    }

    /// <summary>
    /// The filter is rebuilt from the agent on each use, so every sample, raycast and path call
    /// matches the agent's type and area mask.
    /// </summary>
    private NavMeshQueryFilter Query => new()
    {
        agentTypeID = agent.agentTypeID,
        areaMask = agent.areaMask
    };

    /// <summary>
    /// In fixture mode OnDisable leaves Initialized set, so re-enabling reinitializes here
    /// directly. Outside fixture mode, Start or an accepted spawn does it.
    /// </summary>
    void OnEnable()
    {
        Bind();
        if (fixtureMode && Initialized)
        {
            InitializeNavigation();
        }
    }

    /// <summary>
    /// Subscribes once to the vision, noise, spawn, grab and pose-resume events. The bound flag
    /// makes repeated calls from OnEnable and InitializeNavigation harmless, and Unbind removes the
    /// same set.
    /// </summary>
    private void Bind()
    {
        if (bound || !bridge)
        {
            return;
        }
        if (vision)
        {
            vision.onVisionTriggered.AddListener(Vision);
        }
        if (investigate)
        {
            investigate.onInvestigateTriggered.AddListener(Noise);
        }
        if (spawn)
        {
            spawn.OnSpawn.AddListener(Spawn);
        }
        if (bridge.nativeBody)
        {
            bridge.nativeBody.onGrabbed.AddListener(Grabbed);
        }
        bridge.poses.NavigationResume += Resume;
        bound = true;
    }

    private void Unbind()
    {
        if (!bound)
        {
            return;
        }
        if (vision)
        {
            vision.onVisionTriggered.RemoveListener(Vision);
        }
        if (investigate)
        {
            investigate.onInvestigateTriggered.RemoveListener(Noise);
        }
        if (spawn)
        {
            spawn.OnSpawn.RemoveListener(Spawn);
        }
        if (bridge.nativeBody)
        {
            bridge.nativeBody.onGrabbed.RemoveListener(Grabbed);
        }
        bridge.poses.NavigationResume -= Resume;
        bound = false;
    }

    void Start()
    {
        // Initializes once outside fixture mode if the bridge is already ready; otherwise Spawn
        // does it later.
        if (!fixtureMode && bridge.Initialized && !Initialized)
        {
            InitializeNavigation();
        }
    }

    /// <summary>
    /// Resets all navigation state to a fresh start. The body gets a step contact relay that points
    /// back here. The mind, timers, grab and kick state are cleared, and the walker becomes a
    /// physical root not driven by the agent. Snapshot arrays and the recovery ring are sized from
    /// the rig, and sole bones are resolved. The enemy then holds still for 2 s (0 in fixture mode)
    /// and may roam 1.5 s after that.
    /// </summary>
    public void InitializeNavigation()
    {
        var relay = bridge.poses.body.GetComponent<ObruchnikStepContactRelay>();
        if (!relay)
        {
            relay = bridge.poses.body.gameObject
                .AddComponent<ObruchnikStepContactRelay>();
        }
        relay.navigation = this;
        PrepareContacts();
        Mind.Reset(Time.timeAsDouble, Point(transform.position));
        lastBody = transform.position;
        holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        goalValid = retryFlatPose = false;
        settleUntil = retryPoseAt = retryPathAt = 0;
        pollAt = 0;
        spawnUntil = Time.timeAsDouble + (fixtureMode ? 0 : 2);
        roamAt = spawnUntil + 1.5;
        previous = MindState.Idle;
        supportLostAt = double.NaN;
        bumpFootingUntil = doorPushAt = doorProbeAt = grabProvokedUntil = 0;
        grabProvoker = null;
        kickCooldown.Clear();
        bridge.poses.walker.physicalRoot = true;
        bridge.poses.walker.driveFromAgent = false;
        bridge.poses.walker.enabled = false;
        bridge.poses.walker.ResetPhysicalTracking();

        var rig = bridge.poses.rig.source;
        var bones = rig.bindings.Length;
        oldBonePositions = new Vector3[bones];
        oldBoneRotations = new Quaternion[bones];
        ResetRecoveryPoses(bones);
        // Each of the four legs takes the binding whose node is its foot. A leg whose binding has
        // no bone keeps no inverse offset and is skipped by ProbeSoles.
        for (var leg = 0; leg < soleBones.Length; leg++)
        {
            var foot = rig.legs[leg].foot;
            var binding = Array.Find(rig.bindings, b => b.node == foot);
            soleBones[leg] = binding.bone;
            if (binding.bone)
            {
                soleInverseOffsets[leg] = binding.offset.inverse;
            }
        }
        agent.updatePosition = false;
        agent.updateRotation = false;
        agent.autoTraverseOffMeshLink = false;
        agent.autoRepath = false;
        agent.speed = walkSpeed;
        agent.acceleration = 8;
        agent.angularSpeed = 0;
        // The vision transform is reparented to this root once, keeping its world pose. Its
        // original parent and local offset are remembered, so UpdateVisionAnchor can put it back
        // at the mount position each frame while it faces the horizontal heading.
        if (!fixtureMode)
        {
            visionMask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("HideTriggers");
            if (!visionMount)
            {
                var sight = vision.VisionTransform;
                visionMount = sight.parent;
                visionOffset = sight.localPosition;
                sight.SetParent(transform, true);
            }
            UpdateVisionAnchor();
        }
        // Only the authority peer runs an agent.
        agent.enabled = Authority;
        if (fixtureMode)
        {
            bridge.poses.body.isKinematic = false;
        }
        // SyncAgent runs before Initialized is set, so the agent sits on the NavMesh under the
        // body before the first tick.
        SyncAgent();
        Initialized = true;
        Bind();
        // Authored locomotion is looked up and initialized last, after the rig arrays and the
        // agent are ready.
        authored = GetComponent<ObruchnikAuthoredLocomotion>();
        if (authored)
        {
            authored.InitializeAuthored();
        }
    }

    /// <summary>
    /// Navigation runs only on the master client or in single player, or always in fixture mode.
    /// </summary>
    private bool Authority => fixtureMode || SemiFunc.IsMasterClientOrSingleplayer();

    /// <summary>
    /// Handler for the native spawn event on the authority peer. It places the body at a pending
    /// manual position or at a native spawn point. If placement fails, it counts the failure,
    /// records the reason and logs only the first one; when the parent counts as spawned, it also
    /// despawns it and sets a random 2 to 3 s timer. Only an accepted placement initializes
    /// navigation and plays the spawn cue, keyed by instance ID and frame.
    /// </summary>
    private void Spawn()
    {
        if (fixtureMode || !Authority)
        {
            return;
        }
        var director = parent.GetComponent<ObruchnikDirectorAdapter>();
        var manual = director && director.ManualPending;
        if (!(manual ? TryManualPlacement(director.ManualPosition) : TryNativePlacement()))
        {
            RejectedSpawns++;
            LastSpawnRejection = bridge.PresentationFailure ?? "no supported native spawn point";
            if (RejectedSpawns == 1)
            {
                Debug.LogWarning("Obruchnik rejected spawn: " + LastSpawnRejection);
            }
            if (ObruchnikDirectorAdapter.Spawned(parent))
            {
                nativeDespawn(parent);
                parent.DespawnedTimerSet(UnityEngine.Random.Range(2f, 3f), true);
            }
            return;
        }
        if (manual)
        {
            director.CompleteManualRequest();
            Debug.Log("Obruchnik manual spawn accepted on checked support.");
        }
        InitializeNavigation();
        bridge.audio.PlayCue("spawn", "spawn-" + GetInstanceID() + "-" + Time.frameCount, -1, true);
    }

    /// <summary>
    /// Resets the follow target to the local origin and runs native EnemySpawn. It then moves the
    /// follow target to the enemy's position, applies the optional facing, teleports the native
    /// body there and initializes presentation. Success means the presentation reports standing
    /// support, not only that the native spawn ran.
    /// </summary>
    private bool TryNativePlacement(Quaternion? facing = null)
    {
        var follow = bridge.nativeBody.followTarget;
        follow.localPosition = Vector3.zero;
        follow.localRotation = Quaternion.identity;
        if (!SemiFunc.EnemySpawn(bridge.enemy))
        {
            return false;
        }
        follow.position = bridge.enemy.transform.position;
        if (facing.HasValue)
        {
            follow.rotation = facing.Value;
        }
        bridge.nativeBody.Teleport();
        bridge.InitializePresentation();
        return bridge.StandingSupported;
    }

    /// <summary>
    /// Candidates are level points within 12 m of the request that sample the NavMesh and lie at
    /// least 2.5 m from every live player, nearest first and at most 12. Attempts begin at
    /// manualCandidate and wrap around: with 5 points and manualCandidate 2, the order is 2, 3, 4,
    /// 0, 1.
    /// </summary>
    private bool TryManualPlacement(Vector3 requested)
    {
        var players = SemiFunc.PlayerGetList();
        var player = PlayerAvatar.instance;
        var points = UnityEngine.Object.FindObjectsOfType<LevelPoint>()
            .Where(point =>
            {
                var p = point.transform.position;
                return (p - requested).sqrMagnitude <= 12f * 12f &&
                    NavPoint(p, out _) &&
                    players.All(player => !player || disabled(player) || dead(player) ||
                        (player.transform.position - p).sqrMagnitude >= 2.5f * 2.5f);
            })
            .OrderBy(point => (point.transform.position - requested).sqrMagnitude)
            .Take(12)
            .ToArray();
        for (var attempt = 0; attempt < points.Length; attempt++)
        {
            var index = (manualCandidate + attempt) % points.Length;
            var point = points[index];
            firstPoint(parent, point);
            firstPointUsed(parent, false);
            // Faces toward the local player, or toward the requested point when there is none, on
            // the horizontal plane. A flat offset under 0.1 m gives no facing.
            var toward = Vector3.ProjectOnPlane((player
                ? player.transform.position
                : requested) - point.transform.position, Vector3.up);
            if (TryNativePlacement(toward.sqrMagnitude > .01f
                ? Quaternion.LookRotation(toward)
                : null))
            {
                // Success resets the rotation, so the next manual request starts from the nearest
                // point.
                manualCandidate = 0;
                return true;
            }
            // When a failed attempt leaves the parent not spawned, the next candidate index is
            // stored and this request ends. A later request then resumes after the failed point.
            if (!ObruchnikDirectorAdapter.Spawned(parent))
            {
                manualCandidate = (index + 1) % points.Length;
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Places the vision transform at its original mount offset, facing the horizontal sight
    /// direction from authored locomotion or the root's forward. A near-vertical heading, with a
    /// squared length of 0.001 or less, leaves the rotation unchanged.
    /// </summary>
    private void UpdateVisionAnchor()
    {
        if (!visionMount)
        {
            return;
        }
        var heading = authored ? authored.SightDirection : transform.forward;
        heading = Vector3.ProjectOnPlane(heading, Vector3.up);
        if (heading.sqrMagnitude > .001f)
        {
            vision.VisionTransform.SetPositionAndRotation(
                visionMount.TransformPoint(visionOffset),
                Quaternion.LookRotation(heading));
        }
    }

    void LateUpdate()
    {
        if (!fixtureMode && Authority && bridge.Initialized)
        {
            UpdateVisionAnchor();
        }
    }

    /// <summary>
    /// Counts a native vision trigger and zeroes pollAt, so the next tick polls players at once
    /// instead of waiting up to 0.1 s.
    /// </summary>
    private void Vision()
    {
        if (!Authority)
        {
            return;
        }
        VisionEvents++;
        pollAt = 0;
    }

    /// <summary>
    /// Reads the native investigate position and hands it to the mind. The investigate reaction
    /// plays only if the mind actually switched to Investigate.
    /// </summary>
    private void Noise()
    {
        if (!Initialized || !Authority)
        {
            return;
        }
        NoiseEvents++;
        LastNoise = noisePoint(investigate);
        Mind.Noise(Time.timeAsDouble, Point(LastNoise));
        if (Mind.State == MindState.Investigate)
        {
            bridge.poses.reactions.InvestigateNoise(Time.timeAsDouble);
        }
    }

    /// <summary>
    /// Passes on the player the native body reports as grabbing it.
    /// </summary>
    private void Grabbed()
    {
        ObserveGrabber(grabbingPlayer(bridge.nativeBody));
    }

    /// <summary>
    /// Marks a live player who grabs the standing, dormant, unstunned and unfrozen enemy as
    /// provoking it for 0.3 s, and repeated grabs extend the window. A new provoker, or one
    /// arriving after the window lapsed, also forces an immediate poll and a log line.
    /// </summary>
    internal void ObserveGrabber(PlayerAvatar player)
    {
        if (fixtureMode || !Initialized || !bridge.Initialized || !Authority || bridge.Dead ||
            bridge.NativeHeld || bridge.poses.State != ObruchnikHoldState.Dormant ||
            bridge.enemy.IsStunned() || bridge.enemy.FreezeTimer > 0)
        {
            return;
        }
        if (!player || !player.photonView || disabled(player) || dead(player))
        {
            return;
        }
        var now = Time.timeAsDouble;
        if (grabProvoker != player || now >= grabProvokedUntil)
        {
            pollAt = 0;
            Debug.Log("Obruchnik noticed a player grabbing it.");
        }
        grabProvoker = player;
        grabProvokedUntil = now + .3;
    }

    /// <summary>
    /// Called through poses.NavigationResume with the body's actual position after a pose
    /// interruption. It clears the drive speed, goal, retry timers and support timers, re-snaps the
    /// agent and resets the walker's tracking, so the next tick starts from the real pose.
    /// </summary>
    private void Resume(Vector3 actual)
    {
        if (authored)
        {
            authored.ResetAfterInterrupt();
        }
        lastBody = actual;
        driveSpeed = 0;
        holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
        goalValid = retryFlatPose = false;
        settleUntil = retryPoseAt = retryPathAt = 0;
        pollAt = 0;
        supportLostAt = poseRejectedAt = double.NaN;
        SyncAgent();
        bridge.poses.walker.ResetPhysicalTracking();
        if (fixtureMode)
        {
            bridge.poses.body.isKinematic = false;
        }
    }

    /// <summary>
    /// Test-only entry for observations. ObservePlayers does not run in fixture mode, so these
    /// samples go straight to Mind.Tick.
    /// </summary>
    public void SetFixtureObservations(AiObservation[] samples)
    {
        if (!fixtureMode)
        {
            throw new InvalidOperationException("Normalized fixture observations are test-only");
        }
        observations = samples;
    }

    /// <summary>
    /// Checks sight from the vision transform to a point within VisionDistance, with a 0.0001 m
    /// tolerance; points within 1 mm count as seen. Every hit on the vision mask blocks, unless it
    /// belongs to this body or, when target is given, to that player, so the target's own colliders
    /// never hide it.
    /// </summary>
    public bool LineOfSight(Vector3 position, PlayerAvatar target = null)
    {
        var eye = vision.VisionTransform.position;
        var offset = position - eye;
        var distance = offset.magnitude;
        if (distance > vision.VisionDistance + .0001f)
        {
            return false;
        }
        if (distance < .001f)
        {
            return true;
        }
        var count = Physics.RaycastNonAlloc(eye, offset / distance, hits,
            distance, visionMask, QueryTriggerInteraction.Ignore);
        if (count == hits.Length)
        {
            return false;
        }
        for (var i = 0; i < count; i++)
        {
            if (hits[i].collider.attachedRigidbody != bridge.poses.body &&
                !(target && ObruchnikDamageBoundary.Player(hits[i].collider) == target))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Snaps a point to the NavMesh within 0.7 m (1.2 m in terrain mode) and accepts it only if the
    /// vertical gap is under 0.6 m (1.1 m). On failure, point returns the input unchanged.
    /// </summary>
    private bool NavPoint(Vector3 p, out Vector3 point)
    {
        var band = authored && authored.TerrainMode ? 1.2f : .7f;
        if (NavMesh.SamplePosition(p, out var hit, band, Query) &&
            Mathf.Abs(hit.position.y - p.y) < (authored && authored.TerrainMode ? 1.1f : .6f))
        {
            point = hit.position;
            return true;
        }
        point = p;
        return false;
    }

    /// <summary>
    /// True when the body is initialized but no acceptable NavMesh point lies under it.
    /// </summary>
    public bool MissingLocalNavMesh => Initialized && isActiveAndEnabled && agent &&
        !NavPoint(bridge.poses.body.position, out _);

    /// <summary>
    /// A target is reachable only with a complete path from the root's NavMesh point to its own; a
    /// partial path counts as unreachable.
    /// </summary>
    public bool CanReach(Vector3 p)
    {
        return NavPoint(transform.position, out var start) && NavPoint(p, out var end) &&
            NavMesh.CalculatePath(start, end, Query, probe) &&
            probe.status == NavMeshPathStatus.PathComplete;
    }

    /// <summary>
    /// Rebuilds one observation per player for the mind. A player is live unless null, disabled or
    /// dead, and entries that are not live get id 0 and a zero position. Visibility needs native
    /// vision or DirectlyAhead, plus a clear LineOfSight to the player's vision target or to 1 m
    /// above the feet.
    /// </summary>
    private void ObservePlayers()
    {
        if (Time.timeAsDouble >= grabProvokedUntil)
        {
            grabProvoker = null;
        }
        var players = SemiFunc.PlayerGetList();
        // The arrays are reallocated only when the player count changes.
        if (observations.Length != players.Count)
        {
            observations = new AiObservation[players.Count];
            avatars = new PlayerAvatar[players.Count];
        }
        for (var i = 0; i < players.Count; i++)
        {
            var player = players[i];
            avatars[i] = player;
            var live = player &&
                !disabled(player) &&
                !dead(player);
            var viewId = live && player.photonView ? player.photonView.ViewID : 0;
            var id = live ? ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), viewId) : 0;
            var position = live ? player.transform.position : Vector3.zero;
            // Players the native vision does not yet track are registered with the native enemy.
            if (id != 0 && !vision.VisionTriggered.ContainsKey(viewId))
            {
                bridge.enemy.PlayerAdded(viewId);
            }
            var directlyWatching = live && vision.VisionTriggered.TryGetValue(
                viewId, out var triggered) && triggered;
            var visible = live && (directlyWatching || DirectlyAhead(position)) &&
                LineOfSight(player.PlayerVisionTarget
                    ? player.PlayerVisionTarget.VisionTransform.position
                    : position + Vector3.up, player);
            var provoked = live && player == grabProvoker;
            // Paths are computed only for seen or provoking players; all others are reported
            // reachable without a query.
            var reachable = !(visible || provoked) || CanReach(position);
            // If the current target is seen but unreachable, it is reported as unseen, unprovoked
            // and reachable instead, so the mind never receives an unreachable observation for its
            // own target.
            if (!reachable && id != 0 && id == Mind.Target)
            {
                visible = provoked = false;
                reachable = true;
            }
            observations[i] = new AiObservation
            {
                id = id,
                position = Point(position),
                alive = live,
                visible = visible,
                grabProvoked = provoked,
                reachable = reachable
            };
        }
    }

    /// <summary>
    /// True when the player is within 8 m and, on the horizontal plane, within 45 degrees of the
    /// vision heading, tested as forward squared at least half the squared offset. An offset of
    /// (1,0,1) with a heading of (0,0,1) gives 1 ≥ 1, exactly at the limit.
    /// </summary>
    private bool DirectlyAhead(Vector3 position)
    {
        var offset = position - transform.position;
        if (offset.sqrMagnitude > 8 * 8)
        {
            return false;
        }
        offset.y = 0;
        var heading = Vector3.ProjectOnPlane(vision.VisionTransform.forward, Vector3.up)
            .normalized;
        var forward = Vector3.Dot(offset, heading);
        return forward > 0 && forward * forward >= .5f * offset.sqrMagnitude;
    }

    /// <summary>
    /// Keeps the agent on the NavMesh point under the root. A disabled or off-mesh agent is
    /// disabled, moved and re-enabled so it attaches at that point. nextPosition then follows the
    /// body, and outside fixture mode the native enemy transform is moved there too.
    /// </summary>
    private void SyncAgent()
    {
        if (!agent || !Authority || !NavPoint(transform.position, out var navPoint))
        {
            return;
        }
        if (!agent.enabled || !agent.isOnNavMesh)
        {
            agent.enabled = false;
            agent.transform.position = navPoint;
            agent.enabled = true;
        }
        if (!agent.isOnNavMesh)
        {
            return;
        }
        agent.nextPosition = navPoint;
        if (!fixtureMode)
        {
            bridge.enemy.transform.position = navPoint;
        }
    }

    /// <summary>
    /// Halts translation. It zeroes the drive, cancels any turn step, parks the follow target on
    /// the root (with holdRotation while dormant), stops the agent and clears its path. It also
    /// invalidates the goal, so the next move requests a fresh path.
    /// </summary>
    private void Stop()
    {
        driveSpeed = 0;
        turnStepUntil = 0;
        if (bridge && bridge.nativeBody && bridge.nativeBody.followTarget)
        {
            var body = bridge.nativeBody.followTarget;
            body.SetPositionAndRotation(transform.position, Initialized && bridge.poses.State == ObruchnikHoldState.Dormant
                ? holdRotation
                : transform.rotation);
        }
        if (agent && agent.enabled && agent.isOnNavMesh)
        {
            agent.isStopped = true;
            if (agent.hasPath)
            {
                agent.ResetPath();
            }
        }
        goalValid = false;
    }

    public bool CorridorClear(Vector3 direction, float distance)
    {
        return CorridorClear(direction, distance, out _);
    }

    /// <summary>
    /// Box-sweeps each hull along direction for distance; a capsule body uses CapsuleCorridorClear
    /// instead. Rib hulls are ignored in compact mode or pursuit, and front-arm hulls while combat
    /// uses the gait. Extents shrink by 6 mm, never below 2 mm, so resting contacts do not
    /// register. Hits on the body, or with an upward normal above 0.7, are ignored as floor.
    /// </summary>
    private bool CorridorClear(Vector3 direction, float distance, out Collider obstruction)
    {
        if (bridge.poses.MovementCapsule)
        {
            return CapsuleCorridorClear(direction, distance, out obstruction);
        }
        obstruction = null;
        // The floor check for running bumps is computed at most once per call and cached here.
        bool? pursuitFloor = null;
        var pursuing = Mind.State == MindState.Chase;
        var armBraceUsesGait = bridge.combat && bridge.combat.UsesGait;
        foreach (var hull in bridge.poses.hulls)
        {
            if (authored && (authored.CompactMode || pursuing) &&
                hull.name.Contains("_Rib"))
            {
                continue;
            }
            if (armBraceUsesGait && hull.name.Contains("_Arm_Front"))
            {
                continue;
            }
            var bounds = hull.bounds;
            var extents = bounds.extents - Vector3.one * .006f;
            extents = Vector3.Max(extents, Vector3.one * .002f);
            var count = Physics.BoxCastNonAlloc(bounds.center, extents, direction, hits,
                Quaternion.identity, distance, bridge.poses.solidMask,
                QueryTriggerInteraction.Ignore);
            if (count == hits.Length)
            {
                BlockReason = "sweep-query-full";
                return false;
            }
            for (var i = 0; i < count; i++)
            {
                var collider = hits[i].collider;
                if (!collider || collider.attachedRigidbody == bridge.poses.body ||
                    hits[i].normal.y > .7f)
                {
                    continue;
                }
                if (RunningForBump && collider.CompareTag("Player") &&
                    ObruchnikDamageBoundary.LiveTumble(ObruchnikDamageBoundary.Player(collider)) &&
                    (pursuitFloor ?? (pursuitFloor = FloorBelowRoot()) == true))
                {
                    continue;
                }
                // In compact mode or a live chase, a box hit must be confirmed by a penetration
                // above 0.5 mm at one, two or three thirds of the distance, so grazing sweep hits
                // do not stop pursuit. For a 0.4 m sweep the samples lie at about 0.13, 0.27 and
                // 0.4 m.
                if (authored && (authored.CompactMode ||
                        !fixtureMode && Mind.State == MindState.Chase))
                {
                    var actuallyBlocked = false;
                    for (var sample = 1; sample <= 3; sample++)
                    {
                        if (Physics.ComputePenetration(hull, hull.transform.position +
                            direction * (distance * sample / 3), hull.transform.rotation,
                            collider, collider.transform.position, collider.transform.rotation,
                            out _, out var contactDepth) && contactDepth > .0005f)
                        {
                            actuallyBlocked = true;
                            break;
                        }
                    }
                    if (!actuallyBlocked)
                    {
                        continue;
                    }
                }
                // The first confirmed hit is returned as the obstruction for door pushing, with a
                // reason naming the collider, its parent and the hull.
                obstruction = collider;
                BlockReason = "corridor:" + collider.name + " (" + collider.transform.parent?.name +
                    ") / " + hull.name;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sweeps the movement capsule with its radius reduced by 12 mm and keeps the nearest
    /// qualifying hit. Hits on the body are ignored, as is floor with a normal y above 0.72. Light
    /// loose props are ignored too: a non-kinematic body of 0.8 kg or less, not tagged Enemy, on
    /// the capsule's layer.
    /// </summary>
    private bool CapsuleCorridorClear(Vector3 direction, float distance, out Collider obstruction)
    {
        obstruction = null;
        bridge.poses.MovementCapsuleShape(out var start, out var end, out var radius);
        var count = Physics.CapsuleCastNonAlloc(start, end, radius - .012f, direction, hits,
            distance, bridge.poses.MovementWorldMask, QueryTriggerInteraction.Ignore);
        if (count == hits.Length)
        {
            BlockReason = "capsule-sweep-query-full";
            return false;
        }
        var nearest = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            var collider = hit.collider;
            if (!collider || collider.attachedRigidbody == bridge.poses.body ||
                hit.normal.y > .72f || hit.distance >= nearest)
            {
                continue;
            }
            var body = collider.attachedRigidbody;
            if (body && !body.isKinematic && body.mass <= .8f &&
                !body.CompareTag("Enemy") &&
                collider.gameObject.layer == bridge.poses.MovementCapsule.gameObject.layer)
            {
                continue;
            }
            nearest = hit.distance;
            obstruction = collider;
        }
        if (!obstruction)
        {
            return true;
        }
        BlockReason = "capsule-corridor:" + obstruction.name + " (" +
            obstruction.transform.parent?.name + ")";
        return false;
    }

    /// <summary>
    /// Returns the nearest collider along the ray that is not on this body or in its hierarchy,
    /// shrinking the search distance as nearer hits are found. A full buffer returns null.
    /// </summary>
    private Collider FirstObstacle(Vector3 origin, Vector3 direction, float distance)
    {
        var count = Physics.RaycastNonAlloc(origin, direction, hits, distance,
            bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
        if (count == hits.Length)
        {
            return null;
        }
        Collider first = null;
        for (var i = 0; i < count; i++)
        {
            var hit = hits[i];
            var collider = hit.collider;
            if (!collider || collider.attachedRigidbody == bridge.poses.body ||
                collider.transform.IsChildOf(transform) || hit.distance >= distance)
            {
                continue;
            }
            first = collider;
            distance = hit.distance;
        }
        return first;
    }

    /// <summary>
    /// Swings a blocking hinged door with one impulse. Only dynamic bodies on the
    /// PhysGrabObjectHinge layer qualify. The 0.25 s cooldown is set before the remaining checks,
    /// so failed attempts are throttled too. Returns true only when an impulse was applied.
    /// </summary>
    private bool TryPushDoor(Collider obstruction, Vector3 approach,
        bool firstOnRoute = false)
    {
        var now = Time.timeAsDouble;
        if (fixtureMode || !Authority || !obstruction || now < doorPushAt)
        {
            return false;
        }
        var body = obstruction.attachedRigidbody;
        if (!body || body.isKinematic ||
            body.gameObject.layer != LayerMask.NameToLayer("PhysGrabObjectHinge"))
        {
            return false;
        }
        doorPushAt = now + .25;
        // The door must carry all four components, be alive, not be held by any player, and not be
        // the shop keycard door.
        if (!body.TryGetComponent<DirtFinderMapDoor>(out _) ||
            !body.TryGetComponent<PhysGrabHinge>(out var hinge) ||
            !body.TryGetComponent<HingeJoint>(out var joint) ||
            !body.TryGetComponent<PhysGrabObject>(out var door) ||
            door.dead ||
            door.playerGrabbing?.Count > 0 ||
            ShopKeycardDoor.instance && ShopKeycardDoor.instance.hingedPhysGrabObject == door)
        {
            return false;
        }
        // The push point is the obstruction's bounds center, seen from 1.1 m above the body, and
        // it must be 0.01 to 2 m away.
        var contact = obstruction.bounds.center;
        var origin = bridge.poses.body.position + Vector3.up * 1.1f;
        var offset = contact - origin;
        var distance = offset.magnitude;
        if (distance > 2f || distance < .01f)
        {
            return false;
        }
        // Unless the caller already found the door as the first hit on the route, the door must be
        // the first thing this line reaches.
        if (!firstOnRoute)
        {
            var first = FirstObstacle(origin, offset / distance, distance + .05f);
            if (!first || first.attachedRigidbody != body)
            {
                return false;
            }
        }
        // Only near-vertical hinges, with axis y at least 0.85, are pushed, and only at contacts
        // at least 0.2 m from the hinge line, so the lever gives a usable tangent.
        var axis = joint.transform.TransformDirection(joint.axis).normalized;
        if (Mathf.Abs(axis.y) < .85f)
        {
            return false;
        }
        var lever = Vector3.ProjectOnPlane(contact -
            joint.transform.TransformPoint(joint.anchor), axis);
        if (lever.sqrMagnitude < .2f * .2f)
        {
            return false;
        }
        // turning is the door's tangential direction at the contact. Its sign against the approach
        // picks the push side, and alignments under 0.2 in magnitude are skipped as nearly
        // parallel.
        var turning = Vector3.Cross(axis, lever).normalized;
        var alignment = Vector3.Dot(turning, approach);
        if (Mathf.Abs(alignment) < .2f)
        {
            return false;
        }
        var side = Mathf.Sign(alignment);
        // With limits spanning at least 5 degrees, a door within 2 degrees of the limit it would
        // be pushed toward is pushed the other way instead. That happens only if the door is
        // closed and is not also at the other limit.
        if (joint.useLimits)
        {
            var limits = joint.limits;
            var angle = joint.angle;
            bool AtLimit(float side) => side > 0 ? angle >= limits.max - 2 : angle <= limits.min + 2;
            if (limits.max - limits.min < 5)
            {
                return false;
            }
            if (AtLimit(side))
            {
                if (!doorClosed(hinge) || AtLimit(-side))
                {
                    return false;
                }
                side = -side;
            }
        }
        // No push while the door already turns faster than 0.8 rad/s in the pushing direction.
        if (Vector3.Dot(body.angularVelocity, axis) * side > .8f)
        {
            return false;
        }
        // The impulse magnitude is the mass times 1.5, clamped to 2..8, so a 3 kg door gets 4.5
        // and a 10 kg door gets 8. A longer 0.45 s cooldown and a path refresh follow.
        body.AddForceAtPosition(turning * (side * Mathf.Clamp(body.mass * 1.5f, 2, 8)),
            contact, ForceMode.Impulse);
        doorPushAt = now + .45;
        goalValid = false;
        return true;
    }

    /// <summary>
    /// At most every 0.25 s, and never during a push cooldown, casts 1.6 m along the horizontal
    /// direction from 1.1 m above the root. The first hit is offered to TryPushDoor as already
    /// confirmed on the route. A vertical or zero direction normalizes to zero and is ignored.
    /// </summary>
    private void ProbeDoorAhead(Vector3 root, Vector3 direction)
    {
        var now = Time.timeAsDouble;
        direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
        if (fixtureMode || now < doorProbeAt || now < doorPushAt || direction.sqrMagnitude < .5f)
        {
            return;
        }
        doorProbeAt = now + .25;
        TryPushDoor(FirstObstacle(root + Vector3.up * 1.1f, direction, 1.6f), direction, true);
    }

    /// <summary>
    /// Recursively builds a bare GameObject copy of the hierarchy with the same local transforms,
    /// recording each source-to-copy pair in map.
    /// </summary>
    private static Transform CopyTransforms(Transform source, Transform parent,
        Dictionary<Transform, Transform> map)
    {
        var copy = new GameObject(source.name).transform;
        copy.SetParent(parent, false);
        copy.localPosition = source.localPosition;
        copy.localRotation = source.localRotation;
        copy.localScale = source.localScale;
        map.Add(source, copy);
        foreach (Transform child in source)
        {
            CopyTransforms(child, copy, map);
        }
        return copy;
    }

    /// <summary>
    /// Lazily builds a hidden, unsaved copy of this hierarchy with an Animator that uses the same
    /// controller and avatar. The Animator stays disabled, so the copy moves only when TurnClear
    /// samples a clip. turnGhostBones maps each skin collider to its copied bone.
    /// </summary>
    private void TurnGhost()
    {
        if (turnGhost)
        {
            return;
        }
        turnGhostParent = new GameObject("Obruchnik turn clearance query") {
            hideFlags = HideFlags.HideAndDontSave};
        var map = new Dictionary<Transform, Transform>();
        turnGhost = CopyTransforms(transform, turnGhostParent.transform, map).gameObject;
        var animator = turnGhost.AddComponent<Animator>();
        animator.runtimeAnimatorController = bridge.poses.animator.runtimeAnimatorController;
        animator.avatar = bridge.poses.animator.avatar;
        animator.applyRootMotion = false;
        animator.Rebind();
        animator.enabled = false;
        turnGhostBones = new Transform[bridge.poses.walker.guard.skin.Length];
        for (var i = 0; i < turnGhostBones.Length; i++)
        {
            turnGhostBones[i] = map[bridge.poses.walker.guard.skin[i].transform];
        }
    }

    /// <summary>
    /// Decides whether an in-place turn toward direction is free of collisions by replaying the
    /// closest authored turn clip on the ghost. Capsule bodies always pass. A result is reused for
    /// 0.25 s while the root has moved under 2 cm and both heading and direction have changed by
    /// under 1 degree.
    /// </summary>
    private bool TurnClear(Vector3 direction)
    {
        if (bridge.poses.MovementCapsule)
        {
            return true;
        }
        var now = Time.timeAsDouble;
        if (now < turnProbeAt && (transform.position - turnProbePosition).sqrMagnitude < .02f *
            .02f && Quaternion.Angle(transform.rotation, turnProbeHeading) < 1 &&
            Vector3.Angle(direction, turnProbeDirection) < 1)
        {
            if (!turnProbeClear)
            {
                BlockReason = turnProbeReason;
            }
            return turnProbeClear;
        }
        TurnChecks++;
        turnProbeAt = now + .25;
        turnProbePosition = transform.position;
        turnProbeHeading = transform.rotation;
        turnProbeDirection = direction;
        turnProbeClear = true;
        turnProbeReason = null;
        Physics.SyncTransforms();
        TurnGhost();
        // The steering angle is clamped to ±90 degrees, and the chosen clip is the one whose final
        // yaw has the same sign and lies closest to it. Mathf.Sign(0) is 1, so zero steering
        // considers only positive-yaw clips.
        var steering = Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up),
            direction, Vector3.up), -90f, 90f);
        var best = float.PositiveInfinity;
        ObruchnikLocomotionBank.Motion motion = null;
        foreach (var candidate in authored.bank.turns)
        {
            var final = candidate.yaws[candidate.yaws.Length - 1];
            if (Mathf.Sign(final) != Mathf.Sign(steering))
            {
                continue;
            }
            var difference = Mathf.Abs(final - steering);
            if (difference < best)
            {
                best = difference;
                motion = candidate;
            }
        }
        if (motion == null)
        {
            BlockReason = "turn-clip-missing";
            return false;
        }
        var root = transform.position;
        turnGhost.transform.SetPositionAndRotation(root, transform.rotation);
        turnGhost.transform.localScale = transform.lossyScale;
        // Samples lie no more than 1/60 s apart: a 0.8 s clip with a 0.02 s fixed step uses 48
        // intervals and 49 poses.
        var interval = Mathf.Min(Time.fixedDeltaTime, 1 / 60f);
        int samples =
            Mathf.CeilToInt(motion.duration / interval);
        var skin = bridge.poses.walker.guard.skin;
        var previous = new Vector3[skin.Length];
        TurnQueryMotion = 0;
        for (var sample = 0; sample <= samples; sample++)
        {
            var time = motion.duration * sample / samples;
            motion.clip.SampleAnimation(turnGhost, time);
            // Yaw is rescaled so the clip ends at the requested angle, rotating bones about the
            // root. A clip turning 60 degrees that is used for a 45 degree steer applies 0.75 of
            // its yaw at each sample.
            var progressiveYaw = motion.Yaw(time) * steering / motion.yaws[motion.yaws.Length - 1];
            var progressive = Quaternion.Euler(0, progressiveYaw, 0);
            for (var i = 0; i < skin.Length; i++)
            {
                var expression = skin[i];
                var ghostBone = turnGhostBones[i];
                if (sample == 0)
                {
                    previous[i] = ghostBone.position;
                }
                else
                {
                    TurnQueryMotion = Mathf.Max(TurnQueryMotion,
                        Vector3.Distance(previous[i], ghostBone.position));
                }
                var bounds = expression.sharedMesh.bounds;
                var querySpace = root + progressive * (ghostBone.TransformPoint(bounds.center) - root);
                var scale = ghostBone.lossyScale;
                var extents = Vector3.Scale(bounds.extents,
                    new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                var radius = extents.magnitude;
                // A sphere around each skin collider's scaled mesh bounds gathers candidates, and
                // actual penetration is then computed at the rotated pose.
                var count = Physics.OverlapSphereNonAlloc(querySpace, radius + .003f,
                    turnNearby, bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
                if (count == turnNearby.Length)
                {
                    turnProbeClear = false;
                    turnProbeReason = "turn-query-full";
                    break;
                }
                var posePosition = root + progressive *
                    (ghostBone.position - root);
                var poseRotation = progressive * ghostBone.rotation;
                for (var other = 0; other < count; other++)
                {
                    var obstacle = turnNearby[other];
                    if (obstacle.attachedRigidbody != bridge.poses.body &&
                        !obstacle.transform.IsChildOf(transform) &&
                        Physics.ComputePenetration(expression, posePosition, poseRotation,
                            obstacle, obstacle.transform.position, obstacle.transform.rotation,
                            out var separation, out var depth) && depth > .0005f)
                    {
                        // Foot and lower-support pieces may sink up to 2.5 cm into a floor whose
                        // top is no more than 4 cm above the root, when separation points mostly
                        // upward, as expected of standing contact.
                        if ((expression.name.Contains("FootCarrier") ||
                                 expression.name.Contains("SupportLower")) &&
                            separation.y > .8f && obstacle.bounds.max.y <= root.y + .04f &&
                            depth < .025f)
                        {
                            continue;
                        }
                        turnProbeClear = false;
                        turnProbeReason = "turn-clearance:" + expression.name + " vs " + obstacle.name +
                            " parent=" + obstacle.transform.parent?.name + " depth=" + depth;
                        break;
                    }
                }
                if (!turnProbeClear)
                {
                    break;
                }
            }
            if (!turnProbeClear)
            {
                break;
            }
        }
        // If no bone moved at least 1 mm between samples, the clip did not animate the ghost, and
        // the turn is refused rather than accepted.
        if (turnProbeClear && TurnQueryMotion < .001f)
        {
            turnProbeClear = false;
            turnProbeReason = "turn-query-pose-not-sampled";
        }
        if (!turnProbeClear)
        {
            BlockReason = turnProbeReason;
        }
        return turnProbeClear;
    }

    /// <summary>
    /// Checks whether rotating the current hull poses about the root to heading would overlap
    /// anything. Yaw differences under 0.1 degree and capsule bodies pass. Each hull's rotated
    /// bounds gather candidates with a 3 mm margin, and a penetration above 0.5 mm blocks. The
    /// exception is a foot or ankle hull sinking up to 2.5 cm into static support-layer floor no
    /// higher than 4 cm above the root.
    /// </summary>
    private bool MovingTurnClear(Quaternion heading, out string reason)
    {
        reason = null;
        if (bridge.poses.MovementCapsule)
        {
            return true;
        }
        var relative = heading * Quaternion.Inverse(Quaternion.Euler(0, transform.eulerAngles.y, 0));
        if (Quaternion.Angle(Quaternion.identity, relative) < .1f)
        {
            return true;
        }
        var root = transform.position;
        var locomotionBridge = bridge.combat && bridge.combat.UsesGait;
        foreach (var hull in bridge.poses.hulls)
        {
            if (locomotionBridge && hull.name.Contains("_Arm_Front"))
            {
                continue;
            }
            var bounds = hull.bounds;
            var count = Physics.OverlapBoxNonAlloc(root + relative * (bounds.center - root), bounds.extents + Vector3.one * .003f,
                turnNearby, relative, bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
            if (count == turnNearby.Length)
            {
                reason = "query-full";
                return false;
            }
            var queryPosition = root + relative * (hull.transform.position - root);
            var queryRotation = relative * hull.transform.rotation;
            for (var i = 0; i < count; i++)
            {
                var collider = turnNearby[i];
                if (collider.attachedRigidbody != bridge.poses.body &&
                    Physics.ComputePenetration(hull, queryPosition, queryRotation,
                        collider, collider.transform.position, collider.transform.rotation,
                        out var direction, out var depth) && depth > .0005f)
                {
                    if (ObruchnikTerrainSkinGuard.FootOrAnkle(hull) &&
                        !collider.attachedRigidbody &&
                        (bridge.poses.supportMask.value & 1 << collider.gameObject.layer) != 0 &&
                        direction.y > .85f && collider.bounds.max.y <= root.y + .04f && depth <= .025f)
                    {
                        continue;
                    }
                    reason = hull.name + " / " + collider.name;
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Clears pose retries, the turn step and the goal after a standing strike, and refreshes
    /// planted feet unless narrow mode is active, so the next tick plans from the current stance.
    /// </summary>
    internal void ResumeAfterStandingStrike()
    {
        if (authored && !authored.NarrowMode)
        {
            authored.RefreshPlantedFeet();
        }
        retryFlatPose = false;
        settleUntil = retryPoseAt = retryPathAt = 0;
        poseRejectedAt = double.NaN;
        turnStepUntil = 0;
        goalValid = false;
    }

    /// <summary>
    /// Ticks only when initialized, authoritative and not waiting on network recovery. Combat gait
    /// attacks are presented after navigation has placed the follow target.
    /// </summary>
    void FixedUpdate()
    {
        if (!Initialized || !bridge.Initialized || !Authority ||
            bridge.network && bridge.network.RecoveryPending)
        {
            return;
        }
        TickNavigation(Time.fixedDeltaTime);
        if (bridge.combat && bridge.combat.isActiveAndEnabled)
        {
            bridge.combat.PresentGaitAttack();
        }
    }

    /// <summary>
    /// Requires floor within 0.3 m below the body (a ray from 0.1 m above, 0.4 m long) with a
    /// normal y above 0.75, which allows at most about 41 degrees of slope.
    /// </summary>
    internal bool FloorBelowRoot() => Physics.Raycast(bridge.poses.body.position +
        Vector3.up * .1f, Vector3.down, out var hit, .4f,
        bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore) &&
        hit.normal.y > .75f;

    /// <summary>
    /// A player with a live tumble who is touched during a fast chase is shoved aside, provided
    /// floor lies underneath and the player is not behind the body.
    /// </summary>
    public void ObserveRunningBump(Collider other)
    {
        if (!Initialized || !isActiveAndEnabled || !Authority || !RunningForBump)
        {
            return;
        }
        var player = ObruchnikDamageBoundary.Player(other);
        var tumble = ObruchnikDamageBoundary.LiveTumble(player);
        if (!tumble || !FloorBelowRoot())
        {
            return;
        }
        var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        var offset = Vector3.ProjectOnPlane(player.transform.position -
            transform.position, Vector3.up);
        if (forward.sqrMagnitude < .5f || Vector3.Dot(forward, offset) < 0)
        {
            return;
        }
        ShovePlayer(player, tumble, forward, offset);
    }

    /// <summary>
    /// After a rejected chase pose, shoves aside a tumbling player when the guard's blocking
    /// collider is one of that player's tumble colliders. This is skipped while the native hurt
    /// collider is active with enemy logic.
    /// </summary>
    private void ClearTumbledPlayer(Collider obstacle)
    {
        if (fixtureMode || Mind.State != MindState.Chase || !obstacle || !FloorBelowRoot())
        {
            return;
        }
        var player = ObruchnikDamageBoundary.Player(obstacle);
        var tumble = ObruchnikDamageBoundary.LiveTumble(player);
        if (!tumble || !tumbling(tumble) || Array.IndexOf(tumble.colliders ?? Array.Empty<Collider>(),
                obstacle) < 0)
        {
            return;
        }
        var native = tumble.hurtCollider;
        if (native && native.isActiveAndEnabled && native.enemyLogic)
        {
            return;
        }
        var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        if (forward.sqrMagnitude < .5f)
        {
            return;
        }
        var offset = Vector3.ProjectOnPlane(obstacle.bounds.center - transform.position, Vector3.up);
        ShovePlayer(player, tumble, forward, offset);
    }

    /// <summary>
    /// The impulse is 6 toward the side the player is on, 2 forward and 1.5 up. Cross(up, forward)
    /// points to the body's right, so a player on the left gets the negated side. A successful
    /// shove grants 0.25 s of bump footing.
    /// </summary>
    private void ShovePlayer(PlayerAvatar player, PlayerTumble tumble,
        Vector3 forward, Vector3 offset)
    {
        var side = Vector3.Cross(Vector3.up, forward);
        var impulse = (Vector3.Dot(side, offset) < 0 ? -side : side) * 6f +
            forward * 2f + Vector3.up * 1.5f;
        if (TryTumblePlayer(player, tumble, impulse))
        {
            bumpFootingUntil = Time.timeAsDouble + .25;
        }
    }

    /// <summary>
    /// Pushes a player with a live tumble horizontally away from the root, along world +x when the
    /// player is within 0.1 m of the center. Returns true whenever such a player was found, even if
    /// the cooldown skipped the shove.
    /// </summary>
    internal bool ClearRecoveryPlayer(Collider obstacle)
    {
        var player = ObruchnikDamageBoundary.Player(obstacle);
        var tumble = ObruchnikDamageBoundary.LiveTumble(player);
        if (!tumble)
        {
            return false;
        }
        var offset = Vector3.ProjectOnPlane(obstacle.bounds.center - transform.position, Vector3.up);
        if (offset.sqrMagnitude < .01f)
        {
            offset = Vector3.right;
        }
        TryTumblePlayer(player, tumble, offset.normalized * 6f + Vector3.up * 1.5f);
        return true;
    }

    /// <summary>
    /// Shoves each player at most once per 0.65 s. The native enemy-hurt and tumble hold timers are
    /// raised to at least 0.45 s without shortening longer ones, and then the tumble and force are
    /// requested.
    /// </summary>
    private bool TryTumblePlayer(PlayerAvatar player, PlayerTumble tumble, Vector3 force)
    {
        var now = Time.timeAsDouble;
        if (kickCooldown.TryGetValue(player, out var until) && now < until)
        {
            return false;
        }
        kickCooldown[player] = now + .65;
        tumble.OverrideEnemyHurt(Mathf.Max(enemyHurtDisabled(tumble), .45f));
        tumble.TumbleRequest(true, false);
        tumble.TumbleOverrideTime(Mathf.Max(tumbleHold(tumble), .45f));
        tumble.TumbleForce(force);
        return true;
    }

    /// <summary>
    /// In terrain mode while dormant, turns collision contacts on this body's "_Support" colliders
    /// into step constraints for authored locomotion. Contacts are swapped so that proxy is always
    /// this body's collider, with the normal negated to match. Floor-like normals, with y above
    /// 0.8, and contacts with dynamic bodies are skipped.
    /// </summary>
    public void ObserveTerrainCollision(Collision collision)
    {
        StepContactMessages++;
        if (!Initialized || !Authority || !authored || !authored.TerrainMode ||
            bridge.poses.State != ObruchnikHoldState.Dormant)
        {
            return;
        }
        var count = collision.GetContacts(stepContacts);
        for (var i = 0; i < count; i++)
        {
            var point = stepContacts[i];
            var proxy = point.thisCollider;
            var other = point.otherCollider;
            var normal = point.normal;
            if (proxy.attachedRigidbody != bridge.poses.body)
            {
                proxy = point.otherCollider;
                other = point.thisCollider;
                normal = -normal;
            }
            if (normal.y > .8f || !proxy.name.Contains("_Support"))
            {
                continue;
            }
            if (other.attachedRigidbody && !other.attachedRigidbody.isKinematic)
            {
                continue;
            }
            // A "_RibN_" segment in the proxy name selects leg N-1, for N from 1 to 4.
            for (var leg = 0; leg < 4; leg++)
            {
                if (proxy.name.Contains("_Rib" + (leg + 1) + "_"))
                {
                    authored.ObserveStepContact(leg, proxy, other, normal);
                    StepContactConstraints++;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// One authoritative navigation step: measure, observe, think, mirror native state, then either
    /// hold or drive toward the mind's destination and present a pose.
    /// </summary>
    public void TickNavigation(float dt)
    {
        var now = Time.timeAsDouble;
        var body = bridge.poses.body;
        var bodyPosition = body.position;
        // For example, 0.05 m of horizontal travel in a 0.02 s step gives ActualSpeed 2.5 m/s; dt
        // is floored at 1 ms.
        var actualDelta = new Vector2(bodyPosition.x - lastBody.x, bodyPosition.z - lastBody.z);
        ActualSpeed = actualDelta.magnitude / Mathf.Max(.001f, dt);
        lastBody = bodyPosition;
        GroundSupports = 0;
        SupportAcceleration = 0;
        // Holding covers any active pose hold and the post-spawn window. The frictionless contacts
        // are used only while the body is free to walk and alive.
        var holding = bridge.poses.State != ObruchnikHoldState.Dormant || now < spawnUntil;
        SetContacts(!holding && !bridge.Dead);
        // Players are polled at 10 Hz, and the Vision, grab and spawn paths zero pollAt to poll at
        // once.
        if (!fixtureMode && now >= pollAt)
        {
            ObservePlayers();
            pollAt = now + .1;
        }
        // The final argument tells the mind that combat wants to stop or owns the pose, or that a
        // terrain step is still running, has not timed out and is not blocked.
        Mind.Tick(now, Point(bodyPosition), observations, true, holding, bridge.Dead,
            bridge.combat && (bridge.combat.WantsStop || bridge.combat.OwnsPose) ||
            (authored && authored.TerrainMode && authored.TerrainStepInProgress &&
             !authored.TerrainStepTimedOut && !Blocked));
        // A native despawn puts the mind in Leave and starts the despawn state unless the enemy is
        // dead; nothing else runs this tick.
        if (!fixtureMode && bridge.enemy.CurrentState == EnemyState.Despawn)
        {
            Mind.Leave();
            if (despawn && !bridge.Dead)
            {
                despawn.Despawn();
            }
            return;
        }
        if (Mind.State != previous)
        {
            if (Mind.State == MindState.Chase)
            {
                bridge.poses.reactions.Notice(now);
                if (!fixtureMode)
                {
                    Debug.Log("Obruchnik acquired a player target.");
                }
            }
            else if (Mind.State == MindState.Search)
            {
                bridge.poses.reactions.TargetLost(now);
            }
            previous = Mind.State;
        }
        // Idle roaming picks a level point 3 to 10 m away every 2 s and uses it only if a complete
        // path exists.
        if (Mind.State == MindState.Idle && !fixtureMode && now >= roamAt)
        {
            roamAt = now + 2;
            var point = SemiFunc.LevelPointGet(bodyPosition, 3f, 10f);
            if (point && CanReach(point.transform.position))
            {
                Mind.Roam(Point(point.transform.position));
            }
        }
        if (Mind.State == MindState.Leave && !fixtureMode)
        {
            parent.SpawnedTimer = 0;
        }
        if (!fixtureMode)
        {
            PlayerAvatar target = null;
            // Finds the avatar whose observation matches the mind's nonzero target; index i lines
            // up because observations and avatars share their indices.
            for (var i = 0; i < avatars.Length; i++)
            {
                if (observations[i].id == Mind.Target && Mind.Target != 0)
                {
                    target = avatars[i];
                }
            }
            targetId(bridge.enemy, target ? target.photonView.ViewID : 0);
            targetAvatar(bridge.enemy, target);
            // Chase keeps the native chase state and timer alive. Otherwise, unless the body is
            // holding or leaving, the native state becomes Investigate for search or investigate
            // and Roaming for everything else.
            if (Mind.State == MindState.Chase)
            {
                bridge.enemy.CurrentState = EnemyState.Chase;
                bridge.enemy.SetChaseTimer();
            }
            else if (!holding && Mind.State != MindState.Leave)
            {
                bridge.enemy.CurrentState = Mind.State == MindState.Search || Mind.State == MindState.Investigate
                    ? EnemyState.Investigate
                    : EnemyState.Roaming;
            }
        }
        // While holding or dead the motor stays parked. A living, dormant body still measures
        // soles, keeps its support force and may record a recovery pose.
        if (holding || bridge.Dead)
        {
            Stop();
            if (!bridge.Dead && bridge.poses.State == ObruchnikHoldState.Dormant)
            {
                GroundSupports = ProbeSoles(out var height);
                MaintainSupport(height, 1);
                RememberRecoveryPose();
            }
            return;
        }
        // During the 0.12 s pose retry delay, the body only keeps its support.
        if (authored && now < retryPoseAt)
        {
            StopMotor();
            GroundSupports = ProbeSoles(out var height);
            MaintainSupport(height, 1);
            return;
        }
        var combat = bridge.combat;
        // When combat asks to stop, the heading comes from combat. A combat pose without gait only
        // needs support; otherwise authored planning runs at zero speed so a turn in progress can
        // finish, and its turn rotation is held.
        if (combat && combat.isActiveAndEnabled && combat.WantsStop)
        {
            Stop();
            holdRotation = combat.HoldRotation;
            if (combat.OwnsPose && !combat.UsesGait)
            {
                StopMotor();
                CombatSupport();
                return;
            }
            var strikeWasTurning = authored && authored.Turning;
            if (authored)
            {
                authored.Plan(dt, 0, transform.forward, false);
            }
            if (strikeWasTurning)
            {
                holdRotation = authored.TurnRotation;
            }
            StopMotor();
            Pose(dt);
            return;
        }
        // After a rejected pose, once the body is nearly still (under 0.08 m/s) and the settle
        // time has passed, the stance is rebased flat. Another 0.2 s of settling follows before
        // the body moves again.
        if (authored && (retryFlatPose || now < settleUntil))
        {
            if (retryFlatPose && ActualSpeed < .08f && now >= settleUntil)
            {
                retryFlatPose = false;
                settleUntil = now + .2;
                holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
                authored.RebaseFlatStance();
            }
            Stop();
            StopMotor();
            authored.Plan(dt, 0, transform.forward, false);
            Pose(dt);
            return;
        }
        if (!Mind.HasDestination)
        {
            if (authored)
            {
                authored.Plan(dt, 0, transform.forward, false);
            }
            Stop();
            StopMotor();
            Pose(dt);
            return;
        }
        SyncAgent();
        // With no agent or NavMesh under the body, it stays blocked in place until SyncAgent can
        // attach it again.
        if (!agent.enabled || !agent.isOnNavMesh || !NavPoint(bodyPosition, out _))
        {
            Blocked = true;
            BlockReason = "no-current-navmesh";
            if (authored)
            {
                authored.Plan(dt, 0, transform.forward, false);
            }
            Stop();
            StopMotor();
            Pose(dt);
            return;
        }
        var destination = Vector(Mind.Destination);
        var direct = Vector3.ProjectOnPlane(destination - bodyPosition, Vector3.up);
        var compactPursuit = Mind.State == MindState.Chase;
        // A new path is requested when the retry delay has passed and no request is pending,
        // provided the goal is unset, the destination moved over 0.25 m, or the mind asks to
        // replan. A failed request waits 0.2 s before retrying, and an invalid computed path does
        // the same.
        if (now >= retryPathAt && !agent.pathPending &&
            (!goalValid || (destination - goal).sqrMagnitude > .25f * .25f ||
                Mind.Replan))
        {
            goal = destination;
            goalValid = NavPoint(destination, out var navDestination) && agent.SetDestination(navDestination);
            PathRequests++;
            if (!goalValid)
            {
                retryPathAt = now + .2;
            }
        }
        if (goalValid && !agent.pathPending && agent.pathStatus == NavMeshPathStatus.PathInvalid)
        {
            goalValid = false;
            retryPathAt = now + .2;
        }
        // Without a usable path yet, the body stays in place; a non-compact chase keeps its
        // pursuit planner ticking at zero speed.
        if (!goalValid || (agent.pathPending && !agent.hasPath))
        {
            if (!fixtureMode && compactPursuit && authored && !authored.CompactMode)
            {
                authored.PlanPursuit(dt, 0);
            }
            else if (authored)
            {
                authored.Plan(dt, 0, transform.forward, false);
            }
            driveSpeed = 0;
            StopMotor();
            Pose(dt);
            return;
        }
        var steeringDirection = Vector3.ProjectOnPlane(agent.steeringTarget - bodyPosition,
            Vector3.up);
        // In a chase, when the NavMesh has a straight unobstructed line to the destination, the
        // body heads straight there instead of toward the agent's next corner.
        if (!fixtureMode && compactPursuit && direct.sqrMagnitude > .01f &&
            NavPoint(destination, out var navTarget) &&
            !NavMesh.Raycast(agent.nextPosition, navTarget, out _, Query))
        {
            steeringDirection = direct;
        }
        if (authored)
        {
            authored.SurveyTraversal(steeringDirection, dt);
        }
        var portable = bridge.poses.MovementCapsule;
        var compact = !fixtureMode && compactPursuit && authored && !authored.CompactMode;
        agent.isStopped = false;
        // Compact pursuit runs at least PursuitSpeed, other chases at chaseSpeed, and everything
        // else at walkSpeed.
        var requestedSpeed = compactPursuit
            ? (compact ? Mathf.Max(chaseSpeed, PursuitSpeed) : chaseSpeed)
            : walkSpeed;
        // Without authored locomotion, crossing the 2 m/s gait threshold needs the physical walker
        // to change mode. That happens only when the body is nearly still with all feet planted,
        // and until then paceChanged keeps it stopped.
        var paceChanged = !authored &&
            (requestedSpeed > 2) != (bridge.poses.walker.requestedSpeed > 2);
        if (authored)
        {
            bridge.poses.walker.requestedSpeed = requestedSpeed;
        }
        if (paceChanged && ActualSpeed < .05f && bridge.poses.walker.AllPlanted)
        {
            bridge.poses.walker.ChangePhysicalMode(requestedSpeed);
            paceChanged = false;
        }
        var onSteps = authored ? authored.OnSteps : bridge.poses.walker.OnSteps;
        // Steps cap the speed at 1.8 m/s for a run or 0.9 m/s for a walk, and compact mode caps it
        // at 0.35 m/s.
        if (onSteps)
        {
            requestedSpeed = Mathf.Min(requestedSpeed, requestedSpeed > 2 ? 1.8f : .9f);
        }
        if (authored && authored.CompactMode)
        {
            requestedSpeed = Mathf.Min(requestedSpeed, .35f);
        }
        agent.speed = requestedSpeed;
        if (nativeNavigation)
        {
            nativeNavigation.OverrideAgent(requestedSpeed, 8, .2f);
        }
        if (compact)
        {
            bridge.nativeBody.OverrideFollowPosition(.2f, requestedSpeed, 30);
            bridge.nativeBody.OverrideFollowRotation(.2f, 15);
            // With combat using the gait, speed ramps from zero at 1.15 m from the destination to
            // full at 2.15 m, so at 1.65 m it is halved.
            if (combat && combat.UsesGait)
            {
                requestedSpeed *= Mathf.InverseLerp(1.15f, 2.15f, direct.magnitude);
            }
        }
        // When arrived within 0.35 m or out of steering, the body stops; on a partial path it also
        // checks for a door ahead.
        if (steeringDirection.sqrMagnitude < .01f || Vector3.Distance(bodyPosition, destination) < .35f)
        {
            if (agent.pathStatus == NavMeshPathStatus.PathPartial)
            {
                ProbeDoorAhead(bodyPosition, destination - bodyPosition);
            }
            agent.isStopped = true;
            if (compact)
            {
                authored.PlanPursuit(dt, 0);
            }
            else if (authored)
            {
                authored.Plan(dt, 0, transform.forward, false);
            }
            driveSpeed = 0;
            StopMotor();
            Pose(dt);
            return;
        }
        steeringDirection.Normalize();
        var routeDirection = steeringDirection;
        if (authored)
        {
            // The route direction is kept for door probes, while steering may be bent by passage
            // handling and facing may differ from steering.
            steeringDirection = authored.PassageDirection(steeringDirection);
        }
        var requestedDirection = authored
            ? authored.FacingDirection(steeringDirection) : steeringDirection;
        if (authored && authored.PassageTooSmall)
        {
            ProbeDoorAhead(bodyPosition, routeDirection);
            Blocked = true;
            BlockReason = "narrow-too-small";
            agent.isStopped = true;
            authored.Plan(dt, 0, transform.forward, false);
            driveSpeed = 0;
            StopMotor();
            Pose(dt);
            return;
        }
        // Yaw toward the wanted facing advances at 150, 90 or 60 degrees per second for compact
        // pursuit, other chases, and other movement.
        var turn = Vector3.Angle(Vector3.ProjectOnPlane(transform.forward,
            Vector3.up), requestedDirection);
        var wanted = Quaternion.LookRotation(requestedDirection);
        var desiredHolding = Quaternion.RotateTowards(Quaternion.Euler(0, transform.eulerAngles.y, 0),
            wanted, dt * (compact ? 150 : Mind.State == MindState.Chase ? 90 : 60));
        string movingTurnBlock = null;
        // In-place aiming lets the body rotate while moving. It needs authored locomotion outside
        // terrain mode, a turn of 30 degrees or less in narrow mode or outside a chase, no running
        // turn clip unless compact, and MovingTurnClear for this tick's yaw step.
        var terrainInPlaceAim = authored && !authored.TerrainMode && (!authored.NarrowMode || turn <= 30) &&
            (compact || !authored.Turning) && (Mind.State == MindState.Chase || turn <= 30) &&
            MovingTurnClear(desiredHolding, out movingTurnBlock);
        // Turns beyond 6 degrees (20 in terrain mode) that cannot be aimed while moving become
        // stationary turns, except in compact pursuit.
        var stationaryTurn = !compact && !terrainInPlaceAim &&
            turn > (authored && authored.TerrainMode ? 20f : 6);
        // Compact pursuit slows with the turn: full speed up to 45 degrees, half at 77.5, and
        // stopped from 110.
        if (compact)
        {
            requestedSpeed *= 1 - Mathf.InverseLerp(45, 110, turn);
        }
        else if (terrainInPlaceAim && turn > 50f)
        {
            requestedSpeed = Mathf.Min(requestedSpeed, walkSpeed);
        }
        // Before a stationary turn starts from rest, the turn clip is checked for clearance. A
        // blocked turn keeps the body parked and probes for a door.
        if (authored && !authored.Turning && stationaryTurn)
        {
            var velocity = body.velocity;
            if (new Vector2(velocity.x, velocity.z).magnitude <= .05f &&
                !TurnClear(requestedDirection))
            {
                ProbeDoorAhead(bodyPosition, routeDirection);
                Blocked = true;
                agent.isStopped = true;
                authored.Plan(dt, 0, transform.forward, false);
                driveSpeed = 0;
                StopMotor();
                Pose(dt);
                return;
            }
        }
        bool pivot, sharpRedirect;
        if (compact)
        {
            pivot = false;
            sharpRedirect = !terrainInPlaceAim && turn > 45f;
        }
        else if (authored)
        {
            authored.Plan(dt, requestedSpeed,
                terrainInPlaceAim ? desiredHolding * Vector3.forward : requestedDirection,
                terrainInPlaceAim);
            pivot = authored.Turning;
            sharpRedirect = !authored.CanTranslate;
        }
        else
        {
            // The physical walker pivots on any turn over 3 degrees. After the pivot ends,
            // sharpRedirect holds the body until the walker has aligned its physical heading while
            // nearly still.
            pivot = turn > 3;
            if (pivot)
            {
                pendingPivot = true;
            }
            sharpRedirect = pendingPivot && !pivot;
            if (sharpRedirect && ActualSpeed < .05f)
            {
                var aligned = bridge.poses.walker.PreparePhysicalHeading();
                if (aligned)
                {
                    pendingPivot = false;
                    sharpRedirect = false;
                }
            }
        }
        // In terrain mode, translation also waits while advance is not ready (for non-capsule
        // bodies) or while a turn of over 3 degrees remains.
        if (authored && authored.TerrainMode &&
            (!portable && !authored.TerrainAdvanceReady || turn > 3))
        {
            sharpRedirect = true;
        }
        // The sweep length is three ticks of current travel plus 2.5 cm, but at least 0.4 m (0.06
        // m in compact mode). At 5 m/s with dt 0.02 that gives 0.325 m, so 0.4 m is swept.
        Blocked = !CorridorClear(steeringDirection,
            Mathf.Max(authored && authored.CompactMode ? .06f : .4f, ActualSpeed * dt * 3 + .025f), out var obstruction);
        var doorOpening = Blocked && TryPushDoor(obstruction, routeDirection);
        // A blocked compact pursuit, or a capsule body outside compact mode, may bend around the
        // obstacle at up to 2.6 m/s when no door is being pushed.
        if (compact || portable && (!authored || !authored.CompactMode))
        {
            if (Blocked && !doorOpening &&
                TryPursuitDetour(bodyPosition, steeringDirection, out var detour))
            {
                steeringDirection = detour;
                requestedSpeed = Mathf.Min(requestedSpeed, 2.6f);
                Blocked = false;
            }
        }
        if (Blocked && !doorOpening)
        {
            ProbeDoorAhead(bodyPosition, routeDirection);
        }
        if (compact)
        {
            // In compact pursuit, a sharp redirect or an unfinished turn step is handled by
            // stepping 0.64 m along the heading. While stepping, aiming and the redirect are
            // cancelled and speed is capped at 1.35 m/s or chaseSpeed, whichever is lower.
            if (!doorOpening && (sharpRedirect || turnStepUntil > now) &&
                TryPursuitTurnStep(bodyPosition, requestedDirection, sharpRedirect, now,
                    out var step))
            {
                steeringDirection = step;
                requestedSpeed = Mathf.Min(chaseSpeed, 1.35f);
                terrainInPlaceAim = sharpRedirect = Blocked = false;
                holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            }
            // A redirect with no step available still counts as blocked, with the moving-turn
            // reason attached.
            if (sharpRedirect && !Blocked)
            {
                Blocked = true;
                BlockReason = "pursuit-turn-clearance:" + movingTurnBlock;
            }
            authored.PlanPursuit(dt, requestedSpeed);
        }
        else
        {
            turnStepUntil = 0;
        }
        if (!portable && authored && authored.TerrainStepTimedOut)
        {
            Blocked = true;
            BlockReason = "step-timeout";
        }
        // Any stop reason keeps the agent stopped and targets zero speed. Compact pursuit
        // decelerates at 24 and accelerates at 16; authored bodies that cannot translate, or that
        // are slowing in narrow mode, use 24, and all others 8. Being blocked drops the speed to
        // zero at once.
        agent.isStopped = Blocked || pivot || sharpRedirect || paceChanged;
        var follow = bridge.nativeBody.followTarget;
        var desiredSpeed = Blocked || pivot || sharpRedirect || paceChanged ? 0 : requestedSpeed;
        var acceleration = compact
            ? (desiredSpeed < driveSpeed ? 24f : 16f)
            : authored && (!authored.CanTranslate || authored.NarrowMode && desiredSpeed < driveSpeed) ? 24f : 8f;
        driveSpeed = Blocked ? 0 : Mathf.MoveTowards(driveSpeed, desiredSpeed, dt * acceleration);
        if (!Blocked)
        {
            BlockReason = null;
        }
        // The follow target leads the body by one tick of drive speed along the steering
        // direction.
        follow.position = bodyPosition + steeringDirection * driveSpeed * dt;
        if (authored)
        {
            // Authored bodies hold their heading unless a turn clip supplies rotation. Unblocked
            // or compact movement, without a pivot or stationary turn, may instead aim in place
            // or, in compact mode, rotate at turnSpeed.
            follow.rotation = pivot ? authored.TurnRotation : holdRotation;
            if ((!Blocked || compact) && !pivot && !stationaryTurn)
            {
                if (terrainInPlaceAim)
                {
                    follow.rotation = desiredHolding;
                }
                else if (authored.CompactMode)
                {
                    follow.rotation = Quaternion.RotateTowards(holdRotation, wanted, dt * turnSpeed);
                }
            }
        }
        else
        {
            // The physical walker rotates toward steering at turnSpeed, or at most 5 degrees per
            // second while pivoting. It pivots only when nearly still with all feet planted, and
            // does not rotate while blocked.
            var planarForward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            follow.rotation = Quaternion.RotateTowards(Quaternion.LookRotation(planarForward.normalized),
                Quaternion.LookRotation(steeringDirection),
                !Blocked && (!pivot || ActualSpeed < .05f &&
                    bridge.poses.walker.AllPlanted)
                    ? dt * (pivot ? Mathf.Min(turnSpeed, 5) : turnSpeed) : 0);
        }
        // The chosen rotation is carried as holdRotation into the next tick and the stop paths.
        holdRotation = follow.rotation;
        // With fixture transport this component moves the body itself: a horizontal impulse toward
        // the follow target, an extra 30 m/s² downward pull, and a rotation torque.
        if (fixtureMode && FixtureTransport)
        {
            var velocity = SemiFunc.PhysFollowPosition(bodyPosition, follow.position,
                body.velocity, requestedSpeed);
            velocity.y = 0;
            body.AddForce(velocity, ForceMode.Impulse);
            body.AddForce(Vector3.down * 30, ForceMode.Acceleration);
            FixtureRotation(holdRotation);
        }
        Pose(dt);
    }

    /// <summary>
    /// Continues or starts a short pursuit step that makes room for a sharp turn. An active step
    /// continues while more than 0.13 m remain and the corridor toward its endpoint is clear over
    /// at most 0.4 m. A new step needs start and a pursuit floor under the root, and tries 0.64 m
    /// along the heading, flipped to the facing side, before trying the opposite way. BlockReason
    /// is restored on failure because the corridor checks overwrite it.
    /// </summary>
    private bool TryPursuitTurnStep(Vector3 root, Vector3 facing, bool start, double now,
        out Vector3 direction)
    {
        var reason = BlockReason;
        if (now < turnStepUntil)
        {
            var remaining = Vector3.ProjectOnPlane(turnStepEnd - root, Vector3.up);
            if (remaining.magnitude > .13f &&
                CorridorClear(remaining.normalized,
                    Mathf.Min(.4f, remaining.magnitude), out _))
            {
                direction = remaining.normalized;
                return true;
            }
            turnStepUntil = 0;
        }
        direction = Vector3.zero;
        if (!start || !TryPursuitFloor(root, out var height))
        {
            BlockReason = reason;
            return false;
        }
        var heading = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        if (Vector3.Dot(heading, facing) < 0)
        {
            heading = -heading;
        }
        for (var side = 0; side < 2; side++)
        {
            var sidestep = side == 0 ? heading : -heading;
            var candidate = root + sidestep * .64f;
            // The step's floor must be within 6 cm of the current floor, on the NavMesh, reachable
            // by a straight NavMesh line and clear in the sweep; the step then lasts up to 0.8 s.
            if (TryPursuitFloor(candidate, out var floor) && Mathf.Abs(floor - height) <= .06f &&
                NavPoint(candidate, out var navCandidate) &&
                !NavMesh.Raycast(agent.nextPosition, navCandidate, out _, Query) &&
                CorridorClear(sidestep, .64f, out _))
            {
                direction = sidestep;
                turnStepEnd = candidate;
                turnStepUntil = now + .8;
                PursuitTurnSteps++;
                return true;
            }
        }
        BlockReason = reason;
        return false;
    }

    /// <summary>
    /// Tries bending direction by -35, +35, -70 and then +70 degrees. A candidate needs a NavMesh
    /// point within 0.2 m of a probe 0.65 m ahead, a straight NavMesh line to it, and a clear 0.45
    /// m sweep. If none passes, it fails with direction unchanged.
    /// </summary>
    private bool TryPursuitDetour(Vector3 root, Vector3 direction, out Vector3 detour)
    {
        for (var angle = 35; angle <= 70; angle += 35)
        {
            for (var sign = -1; sign <= 1; sign += 2)
            {
                var candidate = Quaternion.AngleAxis(angle * sign, Vector3.up) * direction;
                var probe = root + candidate * .65f;
                if (NavPoint(probe, out var navProbe) &&
                    (probe - navProbe).sqrMagnitude < .2f * .2f &&
                    !NavMesh.Raycast(agent.nextPosition, navProbe, out _, Query) &&
                    CorridorClear(candidate, .45f, out _))
                {
                    detour = candidate;
                    return true;
                }
            }
        }
        detour = direction;
        return false;
    }

    /// <summary>
    /// Torque strength grows linearly with the error up to 10 degrees, so 5 degrees off gives 5 and
    /// 10 degrees or more gives 10.
    /// </summary>
    private void FixtureRotation(Quaternion target)
    {
        var body = bridge.poses.body;
        var strength = 10f * Mathf.Clamp01(Quaternion.Angle(body.rotation, target) / 10f);
        body.AddTorque(SemiFunc.PhysFollowRotation(transform, target, body, strength),
            ForceMode.Impulse);
    }

    /// <summary>
    /// Parks the native follow target on the body with holdRotation. With fixture transport it also
    /// damps the horizontal velocity toward the current position and keeps the extra downward pull.
    /// </summary>
    private void StopMotor()
    {
        var body = bridge.poses.body;
        bridge.nativeBody.followTarget.SetPositionAndRotation(body.position, holdRotation);
        if (fixtureMode && FixtureTransport && !body.isKinematic)
        {
            var hold = SemiFunc.PhysFollowPosition(body.position, body.position,
                body.velocity, 5f);
            hold.y = 0;
            body.AddForce(hold, ForceMode.Impulse);
            body.AddForce(Vector3.down * 30, ForceMode.Acceleration);
            FixtureRotation(holdRotation);
        }
    }

    /// <summary>
    /// Presents this tick's locomotion pose and handles rejection. Without authored locomotion,
    /// world bone transforms are saved first so a rejected walker pose can be undone. A presented
    /// pose refreshes support from contacts and may record a recovery pose.
    /// </summary>
    private void Pose(float dt)
    {
        var rig = bridge.poses.rig.source;
        if (!authored)
        {
            for (var i = 0; i < rig.bindings.Length; i++)
            {
                oldBonePositions[i] = rig.bindings[i].bone.position;
                oldBoneRotations[i] = rig.bindings[i].bone.rotation;
            }
        }
        string failure = null;
        bool presented;
        var portablePose = bridge.poses.MovementCapsule;
        if (authored)
        {
            var guard = bridge.poses.walker.guard;
            // Guard masks are changed only around the Present call. The chase support mask applies
            // while chasing and the turning support mask during a turn clip, and capsule bodies
            // get their environment and terrain masks cleared. The finally block restores them
            // even if Present throws.
            var restoredEnvironmentMask = rig.environmentMask;
            var restoredTerrainMask = guard ? guard.terrainMask : default;
            if (guard)
            {
                guard.PursuitSupportMask = fixtureMode || Mind.State != MindState.Chase
                    ? default : bridge.poses.supportMask;
                guard.TurningSupportMask = fixtureMode || !authored.Turning
                    ? default : bridge.poses.supportMask;
            }
            if (portablePose)
            {
                if (guard)
                {
                    guard.terrainMask = default;
                }
                rig.environmentMask = default;
            }
            try
            {
                presented = authored.Present();
            }
            finally
            {
                rig.environmentMask = restoredEnvironmentMask;
                if (guard)
                {
                    guard.terrainMask = restoredTerrainMask;
                    guard.PursuitSupportMask = default;
                    guard.TurningSupportMask = default;
                }
            }
            if (!presented)
            {
                failure = authored.LastFailure;
            }
        }
        else
        {
            presented = bridge.poses.walker.FollowPhysical(dt, out failure);
        }
        if (!presented)
        {
            // Only the first rejection reason is kept and logged.
            if (FirstPoseFailure == null)
            {
                FirstPoseFailure = failure;
                if (!fixtureMode)
                {
                    Debug.LogWarning("Obruchnik rejected a locomotion pose: " + failure);
                }
            }
            if (!authored)
            {
                for (var i = 0; i < rig.bindings.Length; i++)
                {
                    rig.bindings[i].bone.SetPositionAndRotation(
                        oldBonePositions[i], oldBoneRotations[i]);
                }
            }
            // Capsule bodies skip a rejected free-pursuit sample and keep their support; this
            // branch never marks them blocked.
            if (portablePose)
            {
                if (authored && authored.FreePursuit)
                {
                    authored.SkipRejectedPursuitSample();
                }
                GroundSupports = ProbeSoles(out var capsuleHeight);
                MaintainSupport(capsuleHeight, 1);
                return;
            }
            // A free-pursuit body tolerates rejections for 0.25 s from the first one while it has
            // a pursuit floor and a clear pose, skipping the sample instead of stopping.
            if (authored && authored.FreePursuit)
            {
                authored.SkipRejectedPursuitSample();
                var rejectedAt = Time.timeAsDouble;
                if (double.IsNaN(poseRejectedAt))
                {
                    poseRejectedAt = rejectedAt;
                }
                if (rejectedAt - poseRejectedAt <= .25 &&
                    TryPursuitFloor(bridge.poses.body.position, out _) &&
                    bridge.poses.Clear(.012f))
                {
                    GroundSupports = ProbeSoles(out var pursuitHeight);
                    MaintainSupport(pursuitHeight, 1);
                    return;
                }
            }
            // Otherwise the body is blocked, and a tumbling player in the way is shoved. Free
            // pursuit then requests a new path after 0.12 s, while other modes pause posing for
            // 0.12 s, with a flat-stance retry outside compact mode.
            Blocked = true;
            BlockReason = "pose:" + failure;
            driveSpeed = 0;
            if (authored)
            {
                if (bridge.poses.walker.guard)
                {
                    ClearTumbledPlayer(bridge.poses.walker.guard.BlockingCollider);
                }
                if (authored.FreePursuit)
                {
                    goalValid = false;
                    retryPathAt = Time.timeAsDouble + .12;
                }
                else
                {
                    retryPoseAt = Time.timeAsDouble + .12;
                    if (!authored.CompactMode)
                    {
                        retryFlatPose = true;
                    }
                }
                holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            }
            if (agent.enabled && agent.isOnNavMesh)
            {
                agent.isStopped = true;
            }
            StopMotor();
            GroundSupports = ProbeSoles(out var rejectedHeight);
            MaintainSupport(rejectedHeight, 1);
            return;
        }
        // A presented pose ends any run of rejections.
        poseRejectedAt = double.NaN;
        GroundSupports = 0;
        SupportAcceleration = 0;
        var support = float.PositiveInfinity;
        var walker = bridge.poses.walker;
        if (authored)
        {
            GroundSupports = authored.GroundContacts;
            support = authored.SupportHeight;
        }
        // For the physical walker, a stance foot counts only if every sole offset finds floor,
        // with a normal y of at least 0.8, within 4 cm vertically. The support height is the
        // lowest counted foot minus 0.11 m. With no foot counted it stays infinite, and
        // MaintainSupport treats support as lost unless a direct floor applies.
        for (var i = 0; !authored && i < walker.feet.Length; i++)
        {
            var foot = walker.feet[i];
            if (foot.swing)
            {
                continue;
            }
            var contacted = true;
            foreach (var sole in walker.rig.legs[i].soleOffsets)
            {
                var point = foot.position + foot.rotation * sole;
                if (!Physics.Raycast(point + Vector3.up * .08f, Vector3.down, out var hit,
                        .16f, walker.groundMask, QueryTriggerInteraction.Ignore) ||
                    hit.normal.y < .8f || Mathf.Abs(hit.point.y - point.y) > .04f)
                {
                    contacted = false;
                    break;
                }
            }
            if (!contacted)
            {
                continue;
            }
            GroundSupports++;
            support = Mathf.Min(support, foot.position.y - .11f);
        }
        // Free pursuit measures support from the sole bones instead.
        if (authored && authored.FreePursuit)
        {
            GroundSupports = ProbeSoles(out support);
        }
        // Authored locomotion needs one supported leg and the physical walker two.
        MaintainSupport(support, authored ? 1 : 2);
        RememberRecoveryPose();
    }

    /// <summary>
    /// Accepts a root over walkable floor. A ray from 0.14 m above must find floor within 0.28 m
    /// below, with a normal y of at least 0.75. A NavMesh point must also lie within 0.22 m of that
    /// floor vertically and within 0.22 m of the root horizontally. height is the floor hit's y.
    /// </summary>
    private bool TryPursuitFloor(Vector3 root, out float height)
    {
        height = 0;
        if (!Physics.Raycast(root + Vector3.up * .14f, Vector3.down, out var hit, .42f,
                bridge.poses.supportMask, QueryTriggerInteraction.Ignore) ||
            hit.normal.y < .75f || !NavPoint(root, out var surface) ||
            Mathf.Abs(surface.y - hit.point.y) > .22f)
        {
            return false;
        }
        if (Vector3.ProjectOnPlane(root - surface, Vector3.up).sqrMagnitude > .22f * .22f)
        {
            return false;
        }
        height = hit.point.y;
        return true;
    }

    /// <summary>
    /// Holds the body up against gravity from measured support, or releases the pose hold after a
    /// real fall. Capsule bodies, and chases with too few supports or in free pursuit, may use the
    /// floor directly below instead.
    /// </summary>
    private void MaintainSupport(float support, int minimum)
    {
        var body = bridge.poses.body;
        var chase = !fixtureMode && Mind.State == MindState.Chase;
        float directHeight = 0;
        var directSupport = (bridge.poses.MovementCapsule ||
            chase && (GroundSupports < minimum || authored && authored.FreePursuit)) &&
            TryPursuitFloor(body.position, out directHeight);
        if (directSupport)
        {
            support = directHeight;
        }
        if (GroundSupports < minimum && !directSupport)
        {
            var now = Time.timeAsDouble;
            // Bump suppression or fresh bump footing restarts the loss timer, so the hold cannot
            // be released while either lasts.
            if (bridge.SuppressingBumpFall || PlayerBumpKeepsFooting)
            {
                supportLostAt = now;
                return;
            }
            if (double.IsNaN(supportLostAt))
            {
                supportLostAt = now;
            }
            var lostFor = now - supportLostAt;
            var vertical = body.velocity.y;
            // A release needs a downward speed of over 0.25 m/s. In a chase it must last more than
            // 0.22 s, or 0.1 s when falling at 2 m/s or faster. Otherwise it must last more than
            // 0.12 s, or 0.04 s at 0.8 m/s or faster.
            if (chase ? vertical < -.25f && (lostFor > .22 || vertical <= -2 && lostFor >= .1) :
                vertical < -.25f && (lostFor > .12 || vertical <= -.8f && lostFor >= .04f))
            {
                if (!fixtureMode)
                {
                    Debug.Log("Obruchnik lost its floor support.");
                }
                bridge.poses.SetHeld(false);
            }
            return;
        }
        supportLostAt = double.NaN;
        // Gravity compensation is 30 in fixture mode, matching its extra downward pull. Otherwise
        // it is world gravity plus native custom gravity per unit mass when enabled, and zero when
        // the body has no gravity.
        var gravity = fixtureMode ? 30 : body.useGravity
            ? Mathf.Max(0, -UnityEngine.Physics.gravity.y) +
                (bridge.nativeBody.gravity ? bridge.nativeBody.customGravity / body.mass : 0)
            : 0;
        // A spring-damper on height: 800 per metre of error and 60 per m/s of vertical speed,
        // clamped to 0..80 m/s² so it never pulls down. With 9.81 gravity and a still body 1 cm
        // below support, it gives 9.81 + 8 = 17.81.
        SupportAcceleration = Mathf.Clamp(gravity + (support - body.position.y) * 800 -
            body.velocity.y * 60, 0, 80);
        body.AddForce(Vector3.up * SupportAcceleration, ForceMode.Acceleration);
    }

    /// <summary>
    /// Counts legs whose every sole point rests on floor and estimates the body height they imply.
    /// Each leg's foot frame is rebuilt from its sole bone, and each sole point casts 0.16 m down
    /// from 0.08 m above, needing a normal y of at least 0.8 and floor within 4 cm. The largest
    /// floor-minus-sole gap of each leg is averaged over supported legs, so gaps of 0.01 and 0.03
    /// raise the height by 0.02.
    /// </summary>
    internal int ProbeSoles(out float bodyHeight)
    {
        var rig = bridge.poses.rig.source;
        var supported = 0;
        var correction = 0f;
        for (int leg = 0; leg < soleBones.Length; leg++)
        {
            var bone = soleBones[leg];
            if (!bone)
            {
                continue;
            }
            var model = bone.localToWorldMatrix * soleInverseOffsets[leg] * rig.legs[leg].footOffset;
            var contacted = true;
            var highest = float.NegativeInfinity;
            foreach (var sole in rig.legs[leg].soleOffsets)
            {
                var point = model.MultiplyPoint3x4(sole);
                if (!Physics.Raycast(point + Vector3.up * .08f, Vector3.down,
                        out var hit, .16f, bridge.poses.walker.groundMask,
                        QueryTriggerInteraction.Ignore) ||
                    hit.normal.y < .8f)
                {
                    contacted = false;
                    break;
                }
                if (Mathf.Abs(hit.point.y - point.y) > .04f)
                {
                    contacted = false;
                    break;
                }
                highest = Mathf.Max(highest, hit.point.y - point.y);
            }
            if (!contacted)
            {
                continue;
            }
            supported++;
            correction += highest;
        }
        bodyHeight = bridge.poses.body.position.y + (supported > 0 ? correction / supported : 0);
        return supported;
    }

    /// <summary>
    /// With all four soles down, the height supplied by combat is used; otherwise the measured one.
    /// </summary>
    private void CombatSupport()
    {
        GroundSupports = ProbeSoles(out var measuredSupport);
        MaintainSupport(GroundSupports == 4 ? bridge.combat.SupportHeight : measuredSupport, 1);
    }

    /// <summary>
    /// Records each hull's material and contact offset once. It also builds a walking material with
    /// zero friction and zero bounce, using Minimum combine modes.
    /// </summary>
    private void PrepareContacts()
    {
        if (originalContacts != null)
        {
            return;
        }
        var hulls = bridge.poses.hulls;
        originalContacts = new PhysicsMaterial[hulls.Length];
        originalContactOffsets = new float[hulls.Length];
        for (var i = 0; i < hulls.Length; i++)
        {
            originalContacts[i] = hulls[i].sharedMaterial;
            originalContactOffsets[i] = hulls[i].contactOffset;
        }
        walkingContact = new PhysicsMaterial("Obruchnik grounded locomotion")
        {
            dynamicFriction = 0, staticFriction = 0,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounciness = 0, bounceCombine = PhysicsMaterialCombine.Minimum
        };
    }

    /// <summary>
    /// Applies the walking material with a 1 mm contact offset, or restores the originals, only
    /// when the requested mode differs from the current one.
    /// </summary>
    private void SetContacts(bool walking)
    {
        if (originalContacts == null || contactsOverride == walking)
        {
            return;
        }
        contactsOverride = walking;
        for (var i = 0; i < originalContacts.Length; i++)
        {
            bridge.poses.hulls[i].sharedMaterial = walking
                ? walkingContact : originalContacts[i];
            bridge.poses.hulls[i].contactOffset = walking ? .001f : originalContactOffsets[i];
        }
    }

    /// <summary>
    /// Restores the hull contacts and destroys the runtime material and turn ghost this component
    /// created.
    /// </summary>
    void OnDestroy()
    {
        SetContacts(false);
        if (walkingContact)
        {
            Destroy(walkingContact);
        }
        if (turnGhostParent)
        {
            Destroy(turnGhostParent);
        }
    }

    /// <summary>
    /// Restores contacts, removes event subscriptions, parks motion, forgets grab provocation and
    /// resets the mind. Outside fixture mode, Initialized is cleared so the next accepted spawn
    /// sets navigation up again. Fixture mode keeps it set so OnEnable reinitializes.
    /// </summary>
    void OnDisable()
    {
        SetContacts(false);
        Unbind();
        Stop();
        grabProvoker = null;
        grabProvokedUntil = 0;
        if (Initialized)
        {
            Mind.Reset(Time.timeAsDouble, Point(transform.position));
        }
        if (!fixtureMode)
        {
            Initialized = false;
        }
    }
}
