/*
 * Runs a creature's body through a physical stun-and-recovery cycle. A stun, grab or death hands
 * the body to physics; it then falls, lands, lies stunned and stands back up under overlap checks
 * before movement resumes. Stun, SetHeld, Die and ReplantAfterEscape switch state from outside.
 * Tick, run each fixed step, advances the timers and moves Fall → Land → Stunned → GetUp →
 * StunExit → Ready. Every transition through Set restarts the clock and that state's clip,
 * reapplies the rig and turns the movement capsule on only in Ready. Prepare builds the vertex and
 * bounds tables that FitHeight and EmbeddedInLevel read, so it has to run before them.
 */
using System;
using UnityEngine;
using Obruchnik.Animations;

namespace Obruchnik.Technical;

[DefaultExecutionOrder(100)]
public sealed class ObruchnikPhysicalState : MonoBehaviour
{
    public ObruchnikPhysicalRig rig;
    public ObruchnikTerrainWalker walker;
    public Rigidbody body;
    public Animator animator;
    public MeshCollider[] hulls;
    public ObruchnikOrganicReactionPlayer reactions;
    public Func<Matrix4x4[]> CurrentPose;
    public LayerMask supportMask = 1 << 18;
    public LayerMask solidMask = (1 << 18) | (1 << 24);
    public float gravity = 30;
    public bool nativePhysics = true;

    public PhysicalPoseState State { get; private set; }
    public bool DamageEnabled => false;
    /// <summary>
    /// Ready is the only state Tick skips while the body is still alive and enabled, so movement
    /// belongs to the walker or agent only there.
    /// </summary>
    public bool MovementEnabled => State == PhysicalPoseState.Ready;
    public bool RecoverBlocked { get; private set; }
    public bool WaitingForStunEnd => stunRemaining > 0;
    /// <summary>
    /// True when lying stunned, or when a get-up attempt is paused by an overlap.
    /// </summary>
    public bool RecoveryStalled => State == PhysicalPoseState.Stunned ||
        (State == PhysicalPoseState.GetUp && RecoverBlocked);
    /// <summary>
    /// Allowed during GetUp, or when Stunned once the stun timer has run out.
    /// </summary>
    internal bool CanClearRecoveryPlayer => State == PhysicalPoseState.GetUp ||
        (State == PhysicalPoseState.Stunned && !WaitingForStunEnd);
    internal Collider RecoveryObstacle { get; set; }
    /// <summary>
    /// clock restarts on every Set, so this measures the time since Fall was entered.
    /// </summary>
    public bool FallingFor(float seconds) =>
        State == PhysicalPoseState.Fall && clock >= seconds;
    public string BlockReason { get; private set; }
    public int RecoveryCount { get; private set; }
    public event Action<PhysicalPoseState> Changed;
    public event Action<Vector3> NavigationResume;
    public float MaxObservedPenetration { get; private set; }
    public int LastBlockLayer { get; private set; }

    const float StunEntrySeconds = .1f;
    const float RecoveryRetrySeconds = .2f;
    const float ClearanceTolerance = .006f;
    const float LiftStep = .01f;
    const int LiftSteps = 25;
    const float RecoveryStallSeconds = 1.5f;
    /// <summary>
    /// clock counts the seconds in the current state. quiet is how long the body has been resting.
    /// recoveryRetryAt is the clock value before which no recovery step runs.
    /// </summary>
    float clock, stunRemaining, quiet, recoveryRetryAt, stunEntryRate;
    bool held, groundContact;
    Quaternion recoveryRotation, recoveryHeading;
    /// <summary>
    /// extension is the get-up progress from 0 to 1. recoveryProgressAt is the clock value of the
    /// last step that moved, turned or unfolded the body.
    /// </summary>
    float extension, supportLevel, recoveryProgressAt;
    bool recoveryRefolding;
    int recoveryHeadingAttempt;
    Vector3[][] vertices;
    Bounds[] hullBounds;
    Collider clearanceObstacle;
    CapsuleCollider movementCapsule;
    (LayerMask excluded, int priority)[] skinLayers;
    int playerLayers;
    /// <summary>
    /// A query that fills either buffer is treated as an overflow and reported as blocked, since
    /// further hits may have been dropped.
    /// </summary>
    readonly Collider[] nearby = new Collider[64], liftNearby = new Collider[128];
    readonly ContactPoint[] contacts = new ContactPoint[32];
    const float SupportRayStart = .65f;
    /// <summary>
    /// Yaw offsets in degrees from the first heading, tried in turn on successive get-up attempts.
    /// </summary>
    static readonly float[] RecoveryYawOffsets =
        { 0, -45, 45, -90, 90, 180 };

    /// <summary>
    /// Null unless the capsule exists and is enabled, so callers can use it as a test for "capsule
    /// mode".
    /// </summary>
    internal CapsuleCollider MovementCapsule =>
        movementCapsule && movementCapsule.enabled ? movementCapsule : null;

    /// <summary>
    /// World collision for the capsule ignores the player layers, which the hulls keep handling.
    /// </summary>
    internal int MovementWorldMask => solidMask.value & ~playerLayers;

    internal void ConfigureMovementCapsule()
    {
        // Idempotent: the capsule and the saved hull layer settings are created once.
        if (movementCapsule) return;
        playerLayers = LayerMask.GetMask("Player", "PlayerRagdoll");
        var holder = new GameObject("Obruchnik movement capsule");
        holder.transform.SetParent(body.transform, false);
        holder.layer = hulls[0].gameObject.layer;
        holder.tag = "Phys Grab Object";
        movementCapsule = holder.AddComponent<CapsuleCollider>();
        movementCapsule.radius = .6f;
        movementCapsule.height = 2.35f;
        movementCapsule.center = Vector3.up * 1.195f;
        movementCapsule.sharedMaterial = hulls[0].sharedMaterial;
        movementCapsule.contactOffset = .001f;
        movementCapsule.layerOverridePriority = int.MaxValue;
        movementCapsule.excludeLayers = playerLayers;
        // Starts disabled, and SetMovementCapsule switches it. The hulls' original exclude layers
        // and priorities are saved below so they can be restored when it turns off.
        movementCapsule.enabled = false;
        holder.AddComponent<PhysGrabObjectCollider>();
        skinLayers = new (LayerMask, int)[hulls.Length];
        for (var i = 0; i < hulls.Length; i++)
            skinLayers[i] = (hulls[i].excludeLayers, hulls[i].layerOverridePriority);
    }

    internal void SetMovementCapsule(bool active)
    {
        if (!movementCapsule || movementCapsule.enabled == active) return;
        for (var i = 0; i < hulls.Length; i++)
        {
            // While the capsule is active, each hull excludes every non-player layer, so only the
            // capsule touches the world and the hulls only meet players. The maximum priority
            // makes these per-collider overrides win.
            hulls[i].excludeLayers = active
                ? skinLayers[i].excluded.value | ~playerLayers
                : skinLayers[i].excluded.value;
            hulls[i].layerOverridePriority = active
                ? int.MaxValue
                : skinLayers[i].priority;
        }
        movementCapsule.enabled = active;
    }

    internal void MovementCapsuleShape(out Vector3 bottom, out Vector3 top,
        out float radius)
    {
        var capsule = MovementCapsule;
        var t = capsule.transform;
        var scale = t.lossyScale;
        var center = t.TransformPoint(capsule.center);
        // Radius scales by the larger horizontal scale. The half segment is the half height minus
        // the radius, clamped at 0. Unscaled: 2.35 × .5 − .6 = .575, so the end spheres sit .575
        // above and below the world centre.
        radius = capsule.radius *
            Mathf.Max(Mathf.Abs(scale.x), Mathf.Abs(scale.z));
        var half = Mathf.Max(0,
            capsule.height * .5f * Mathf.Abs(scale.y) - radius);
        bottom = center - t.up * half;
        top = center + t.up * half;
    }

    public void Prepare()
    {
        vertices = new Vector3[hulls.Length][];
        hullBounds = new Bounds[hulls.Length];
        for (var i = 0; i < hulls.Length; i++)
        {
            // The HashSet removes vertices repeated across triangles, so FitHeight casts fewer
            // rays.
            var set = new System.Collections.Generic.HashSet<Vector3>(
                hulls[i].sharedMesh.vertices);
            vertices[i] = new Vector3[set.Count];
            set.CopyTo(vertices[i]);
        }
        // The pose is saved and put back so that rebinding and evaluating the animator cannot
        // shift the body.
        var p = transform.position;
        var r = transform.rotation;
        animator.enabled = false;
        animator.Rebind();
        animator.Update(0);
        transform.SetPositionAndRotation(p, r);
        body.position = p;
        body.rotation = r;
        // With native physics the body is a dynamic rigidbody under built-in gravity. Otherwise it
        // starts kinematic, and Tick applies gravity itself while it is dynamic.
        body.isKinematic = !nativePhysics;
        body.useGravity = nativePhysics;
        held = groundContact = false;
        clock = stunRemaining = quiet = recoveryRetryAt = 0;
        recoveryHeadingAttempt = 0;
        // An age of 10 s marks ground contact as stale until a collision refreshes it.
        contactAge = 10;
        MaxObservedPenetration = 0;
        RecoverBlocked = false;
        BlockReason = null;
        State = PhysicalPoseState.Ready;
        RecoveryObstacle = null;
    }

    /// <summary>
    /// Maps a state to its animator state name. Every other state uses its enum name.
    /// </summary>
    string Clip(PhysicalPoseState s) => s switch
    {
        PhysicalPoseState.Stunned => "StunLoop",
        PhysicalPoseState.Ready => "Ready",
        _ => s.ToString()
    };

    void Set(PhysicalPoseState value)
    {
        State = value;
        clock = 0; recoveryRetryAt = 0;
        RecoveryObstacle = null;
        // Plays from normalized time 0 and evaluates at once, so the rig sees the new clip's first
        // frame this step.
        animator.Play(Clip(value), 0, 0);
        animator.Update(0);
        if (value == PhysicalPoseState.StunEnter)
            stunEntryRate =
                animator.GetCurrentAnimatorStateInfo(0).length / StunEntrySeconds;
        rig.Apply();
        SetMovementCapsule(value == PhysicalPoseState.Ready);
        Changed?.Invoke(value);
    }

    void Cancel(ReactionInterrupt reason)
    {
        walker.driveFromAgent = false;
        walker.enabled = false;
        // isStopped can only be set on an active agent that is placed on a NavMesh, hence the
        // guard.
        if (walker.agent && walker.agent.enabled && walker.agent.isOnNavMesh)
            walker.agent.isStopped = true;
        reactions?.Interrupt(reason);
    }

    public void Stun(float seconds, Matrix4x4[] currentPose = null)
    {
        // Overlapping stuns keep the longer remaining time and never shorten it. From any other
        // state the call only extends the timer.
        stunRemaining = Mathf.Max(stunRemaining, seconds);
        if (State != PhysicalPoseState.Ready &&
            State != PhysicalPoseState.GetUp &&
            State != PhysicalPoseState.StunExit)
        {
            return;
        }
        Cancel(ReactionInterrupt.Stun);
        if (State == PhysicalPoseState.Ready)
        {
            // The current clip pose was already applied before authority
            // transferred. Avoid one terrain-authored transition frame.
            rig.Capture(currentPose ?? CurrentPose?.Invoke() ??
                rig.source.NativeWorld, false);
            rig.recovering = false;
            rig.fold = 0;
        }
        else if (State == PhysicalPoseState.GetUp ||
                 State == PhysicalPoseState.StunExit)
        {
            // From a partly risen or exiting pose, the rig's current world pose is frozen as the
            // starting point.
            rig.Capture(rig.World, false);
            rig.recovering = false;
            rig.fold = 0;
        }
        recoveryHeadingAttempt = 0;
        quiet = 0; body.isKinematic = false;
        body.useGravity = nativePhysics;
        RecoverBlocked = false;
        Set(held ? PhysicalPoseState.Held : PhysicalPoseState.StunEnter);
    }

    public void SetHeld(bool value)
    {
        if (value && (State == PhysicalPoseState.GetUp ||
                      State == PhysicalPoseState.StunExit))
        {
            // held is cleared so Stun enters StunEnter rather than Held. Tick then switches to
            // Held when the short entry clip finishes, because held is true again.
            held = false; Stun(.3f); held = true;
            Cancel(ReactionInterrupt.Grab);
            return;
        }
        held = value;
        if (value)
        {
            // From Ready, Stun sees held already true and goes straight to Held, so the branch
            // below only reapplies the rig.
            if (State == PhysicalPoseState.Ready) Stun(.3f);
            Cancel(ReactionInterrupt.Grab);
            body.isKinematic = false;
            body.useGravity = nativePhysics;
            rig.fold = 1;
            if (State == PhysicalPoseState.Held) rig.Apply();
            else Set(PhysicalPoseState.Held);
        }
        else
        {
            Cancel(ReactionInterrupt.Grab);
            body.isKinematic = false;
            body.useGravity = nativePhysics;
            rig.fold = 1;
            recoveryHeadingAttempt = 0;
            // Stale contact keeps Fall from turning into Land until a fresh support collision
            // arrives.
            groundContact = false; contactAge = 10;
            quiet = 0; Set(PhysicalPoseState.Fall);
        }
    }

    public bool TryAttack() => false;

    /// <summary>
    /// Resets every timer and flag and jumps straight to Ready without playing a clip. It counts a
    /// recovery only if the body was not already Ready, and always tells navigation where to
    /// resume.
    /// </summary>
    internal void ReplantAfterEscape()
    {
        held = groundContact = false;
        clock = stunRemaining = quiet = recoveryRetryAt = 0; contactAge = 10;
        recoveryHeadingAttempt = 0;
        RecoverBlocked = false;
        BlockReason = null; RecoveryObstacle = null;
        rig.fold = 0; rig.recovering = false; rig.headNod = 0;
        body.isKinematic = false; body.useGravity = nativePhysics;
        body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero;
        body.WakeUp();
        if (State != PhysicalPoseState.Ready)
        {
            RecoveryCount++;
            State = PhysicalPoseState.Ready;
            SetMovementCapsule(true);
            Changed?.Invoke(State);
        }
        NavigationResume?.Invoke(body.position);
        reactions?.Controller.ReadyAfterInterrupt(Time.timeAsDouble);
    }

    public void Die()
    {
        if (State == PhysicalPoseState.Dead) return;
        Cancel(ReactionInterrupt.Death);
        rig.Capture(CurrentPose?.Invoke() ?? rig.World ?? rig.source.NativeWorld,
            false);
        rig.recovering = false;
        rig.fold = 1;
        rig.Apply();
        held = false;
        body.isKinematic = false;
        // Tick stops for Dead, so the built-in gravity carries the corpse.
        body.useGravity = true;
        SetMovementCapsule(false);
        State = PhysicalPoseState.Dead;
        Changed?.Invoke(State);
    }

    void OnCollisionStay(Collision c) => Contact(c);
    void OnCollisionEnter(Collision c) => Contact(c);
    void Contact(Collision c)
    {
        // Only support layers count, and only a contact whose normal points mostly upward marks
        // ground.
        if ((supportMask & (1 << c.gameObject.layer)) == 0) return;
        var count = c.GetContacts(contacts);
        for (var i = 0; i < count; i++)
            if (contacts[i].normal.y > .45f)
            {
                groundContact = true;
                contactAge = 0;
                LastContact = c.gameObject.name;
                break;
            }
    }

    bool Height(Vector3 p, out float y)
    {
        // Casts from .65 above p down 2.15, so ground from .65 above to 1.5 below p is found. Only
        // nearly flat hits (normal.y > .8) count as support.
        if (Physics.Raycast(p + Vector3.up * SupportRayStart, Vector3.down,
                out var hit, 2.15f, supportMask, QueryTriggerInteraction.Ignore)
            && hit.normal.y > .8f)
        { y = hit.point.y; return true; }
        y = 0; return false;
    }
    public string LastContact;
    float contactAge = 10;

    /// <summary>
    /// Reports whether the body overlaps solid geometry deeper than tolerance. On failure it
    /// records the obstacle, its layer and a reason. observeAccepted also tracks the deepest
    /// overlap seen, even an accepted one.
    /// </summary>
    public bool Clear(float tolerance, bool observeAccepted = false)
    {
        LastBlockLayer = -1;
        clearanceObstacle = null;
        // Rig changes move collider transforms, and the sync makes the queries see them.
        Physics.SyncTransforms();
        if (MovementCapsule)
            return CapsuleClear(tolerance, false, observeAccepted);
        for (var i = 0; i < hulls.Length; i++)
        {
            var h = hulls[i];
            // A 2 mm margin on the box catches colliders just touching the hull.
            var b = h.bounds;
            var count = Physics.OverlapBoxNonAlloc(b.center,
                b.extents + Vector3.one * .002f, nearby, Quaternion.identity,
                solidMask, QueryTriggerInteraction.Ignore);
            if (count == nearby.Length)
            {
                BlockReason = "query-overflow";
                return false;
            }
            for (var j = 0; j < count; j++)
            {
                if (nearby[j].attachedRigidbody == body) continue;
                if (Physics.ComputePenetration(h, h.transform.position,
                        h.transform.rotation, nearby[j],
                        nearby[j].transform.position, nearby[j].transform.rotation,
                        out var direction, out var depth))
                {
                    if (observeAccepted)
                        MaxObservedPenetration = Mathf.Max(
                            MaxObservedPenetration, depth);
                    if (depth > tolerance)
                    {
                        clearanceObstacle = nearby[j];
                        LastBlockLayer = nearby[j].gameObject.layer;
                        BlockReason = h.name + " vs " + nearby[j].name + " depth=" +
                                      depth;
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Capsule mode reuses CapsuleClear but ignores rigidbodies. Otherwise the union of the enabled
    /// hull bounds, grown from the pivot, is one broad query, and static colliders outside this
    /// hierarchy are tested per hull.
    /// </summary>
    public bool EmbeddedInLevel(float minimumDepth)
    {
        if (MovementCapsule)
            return !CapsuleClear(minimumDepth, true, false);
        var bounds = new Bounds(transform.position, Vector3.zero);
        for (var i = 0; i < hulls.Length; i++)
        {
            var hull = hulls[i];
            if (!hull || !hull.enabled) continue;
            hullBounds[i] = hull.bounds;
            bounds.Encapsulate(hullBounds[i]);
        }
        var count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents,
            liftNearby, Quaternion.identity, solidMask,
            QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            var world = liftNearby[i];
            if (!world || world.attachedRigidbody ||
                world.transform.IsChildOf(transform)) continue;
            var worldBounds = world.bounds;
            for (var h = 0; h < hulls.Length; h++)
            {
                var hull = hulls[h];
                if (!hull || !hull.enabled ||
                    !hullBounds[h].Intersects(worldBounds)) continue;
                if (Physics.ComputePenetration(hull, hull.transform.position,
                    hull.transform.rotation, world, world.transform.position,
                    world.transform.rotation, out _, out var depth) &&
                    depth >= minimumDepth)
                {
                    return true;
                }
            }
        }
        return false;
    }

    bool CapsuleClear(float tolerance, bool staticOnly, bool observeAccepted)
    {
        var capsule = MovementCapsule;
        MovementCapsuleShape(out var bottom, out var top, out var radius);
        var count = Physics.OverlapCapsuleNonAlloc(bottom, top, radius, nearby,
            MovementWorldMask, QueryTriggerInteraction.Ignore);
        if (count == nearby.Length)
        {
            BlockReason = "capsule-query-overflow";
            return false;
        }
        for (var i = 0; i < count; i++)
        {
            var other = nearby[i];
            if (other.attachedRigidbody == body) continue;
            // In static-only mode, colliders with a rigidbody (props and other bodies) never
            // block.
            if (staticOnly && other.attachedRigidbody) continue;
            if (Physics.ComputePenetration(capsule, capsule.transform.position,
                    capsule.transform.rotation, other, other.transform.position,
                    other.transform.rotation, out _, out var depth))
            {
                if (observeAccepted)
                    MaxObservedPenetration = Mathf.Max(
                        MaxObservedPenetration, depth);
                if (depth > tolerance)
                {
                    clearanceObstacle = other;
                    LastBlockLayer = other.gameObject.layer;
                    BlockReason = "movement capsule vs " + other.name +
                                  " depth=" + depth;
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Searches lifts of 1–25 cm in 1 cm steps for the smallest one that clears every hull. Bit s
    /// of valid stands for a lift of (s + 1) × LiftStep, and an overlap deeper than
    /// ClearanceTolerance clears it.
    /// </summary>
    bool TryLiftClearance(out float lift)
    {
        lift = 0;
        var valid = (uint)((1 << LiftSteps) - 1);
        // Shifting the box centre up .125 and growing its extents by .125 keeps its bottom in
        // place and raises its top by .25, the largest lift tried.
        var probe = Vector3.up * .125f;
        foreach (var hull in hulls)
        {
            var b = hull.bounds;
            var count = Physics.OverlapBoxNonAlloc(b.center + probe,
                b.extents + probe + Vector3.one * .002f, liftNearby,
                Quaternion.identity, solidMask, QueryTriggerInteraction.Ignore);
            if (count == liftNearby.Length)
            {
                BlockReason = "lift-query-overflow";
                return false;
            }
            var origin = hull.transform.position;
            var rotation = hull.transform.rotation;
            for (var j = 0; j < count && valid != 0; j++)
            {
                var other = liftNearby[j];
                if (other.attachedRigidbody == body) continue;
                var otherPosition = other.transform.position;
                var otherRotation = other.transform.rotation;
                for (var s = 0; s < LiftSteps; s++)
                {
                    var bit = 1u << s;
                    if ((valid & bit) == 0) continue;
                    var candidate = origin +
                        Vector3.up * ((s + 1) * LiftStep);
                    if (Physics.ComputePenetration(hull, candidate, rotation,
                        other, otherPosition, otherRotation,
                        out _, out var depth) &&
                        depth > ClearanceTolerance)
                        valid &= ~bit;
                }
            }
            // Once no lift works for some hull, the search stops.
            if (valid == 0) return false;
        }
        // Lowest set bit first: if steps 0–3 are blocked, the lift is 5 × .01 = .05.
        for (var s = 0; s < LiftSteps; s++)
            if ((valid & (1 << s)) != 0)
            {
                lift = (s + 1) * LiftStep;
                return true;
            }
        return false;
    }

    /// <summary>
    /// Returns the pivot height that puts every hull vertex 4 mm above the ground under it. Each
    /// vertex gives ground − drop + .004, and the maximum wins. A vertex .3 below the pivot over
    /// ground at 1.0 needs 1.304. It returns negative infinity when no vertex finds support.
    /// </summary>
    float FitHeight()
    {
        var minimum = float.NegativeInfinity;
        var pivot = transform.position.y;
        var topRay = supportLevel + SupportRayStart;
        for (var h = 0; h < hulls.Length; h++)
        {
            var mesh = hulls[h];
            var localToWorld = mesh.transform.localToWorldMatrix;
            foreach (var source in vertices[h])
            {
                var v = localToWorld.MultiplyPoint3x4(source);
                var drop = v.y - pivot;
                // The highest possible hit is topRay, so a vertex whose best case cannot beat the
                // current maximum skips its raycast.
                if (topRay - drop + .0041f <= minimum) continue;
                if (Height(new Vector3(v.x, supportLevel, v.z), out var h2))
                    minimum = Mathf.Max(minimum, h2 - drop + .004f);
            }
        }
        return minimum;
    }

    bool BeginRecovery()
    {
        RecoveryObstacle = null;
        if (!Height(transform.position, out var ground))
        {
            BlockReason = "no recovery support beneath body";
            return false;
        }
        var originalPosition = transform.position;
        var originalRotation = transform.rotation;
        Quaternion candidate;
        // Only the first attempt of a cycle takes the heading from the body's flattened forward. A
        // nearly vertical forward falls back to world forward.
        if (recoveryHeadingAttempt == 0)
        {
            var f = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            recoveryHeading = Quaternion.LookRotation(
                f.sqrMagnitude < .1f ? Vector3.forward : f.normalized);
        }
        candidate = recoveryHeading *
            Quaternion.Euler(0, RecoveryYawOffsets[recoveryHeadingAttempt], 0);
        // The attempt index wraps, so repeated failures cycle through all six headings.
        recoveryHeadingAttempt = (recoveryHeadingAttempt + 1) %
            RecoveryYawOffsets.Length;
        var candidateClear = false;
        walker.guard.BlockingCollider = null;
        try
        {
            // Trial stand: the walker is placed on the ground at the candidate heading and the
            // native standing pose is captured, so Clear tests the body as it would stand.
            walker.Initialize(
                new Vector3(originalPosition.x, ground, originalPosition.z),
                candidate);
            supportLevel = ground;
            recoveryRotation = candidate;
            rig.Capture(rig.source.NativeWorld, true);
            candidateClear = Clear(ClearanceTolerance);
            RecoveryObstacle = clearanceObstacle;
        }
        catch (Exception e)
        {
            BlockReason = e.Message;
            RecoveryObstacle = walker.guard.BlockingCollider;
        }
        // Whatever the trial did, the body returns to its folded, lying pose before the result is
        // used.
        transform.SetPositionAndRotation(originalPosition, originalRotation);
        rig.fold = 1;
        rig.recovering = true;
        rig.Apply();
        Physics.SyncTransforms();
        if (!candidateClear)
        {
            // Keep the sequence on the frozen cadaver. Retry at the cooldown;
            // never enter the animation with an overlapping standing body.
            RecoverBlocked = true;
            return false;
        }
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        // During GetUp, Recover moves the body directly, so physics is held off.
        body.isKinematic = true;
        extension = recoveryProgressAt = 0;
        recoveryRefolding = false;
        RecoverBlocked = false;
        BlockReason = null;
        Set(PhysicalPoseState.GetUp);
        return true;
    }

    void PauseRecovery(Collider obstacle)
    {
        RecoveryObstacle = obstacle;
        RecoverBlocked = true;
        // After RecoveryStallSeconds without progress, Recover switches to refolding back into the
        // stun pose instead of retrying the stand.
        if (clock - recoveryProgressAt >= RecoveryStallSeconds)
            recoveryRefolding = true;
        recoveryRetryAt = clock + RecoveryRetrySeconds;
    }

    /// <summary>
    /// Folds the rig back at 2 per second. A step that would overlap is undone and retried later.
    /// Once fully folded, physics takes the body again in Stunned, which later calls BeginRecovery
    /// with the next heading.
    /// </summary>
    void RefoldRecovery(float dt)
    {
        var known = rig.fold;
        if (known < 1)
        {
            rig.fold = Mathf.MoveTowards(known, 1, dt * 2);
            rig.Apply();
            if (!Clear(ClearanceTolerance))
            {
                rig.fold = known;
                rig.Apply();
                Physics.SyncTransforms();
                PauseRecovery(clearanceObstacle);
                return;
            }
        }
        RecoverBlocked = false;
        RecoveryObstacle = null;
        if (rig.fold < 1) return;
        body.isKinematic = false;
        quiet = 0;
        Set(PhysicalPoseState.Stunned);
    }

    void Recover(float dt)
    {
        if (recoveryRefolding) { RefoldRecovery(dt); return; }
        var originalPosition = transform.position;
        var originalRotation = transform.rotation;
        var originalFold = rig.fold;
        // The body first turns toward the chosen heading at 150°/s. The stand-up only advances,
        // over .85 s, once it is within 1° of the heading.
        var rotation = Quaternion.RotateTowards(originalRotation,
            recoveryRotation, dt * 150);
        var desired = extension;
        if (Quaternion.Angle(rotation, recoveryRotation) < 1)
            desired = Mathf.Min(1, extension + dt / .85f);
        animator.Play("GetUp", 0, desired);
        animator.Update(0);
        // fold is 1 minus smoothstep(desired): desired .25 gives .15625, so fold .84375; desired
        // .5 gives fold .5.
        rig.fold = 1 - desired * desired * (3 - 2 * desired);
        transform.rotation = rotation;
        rig.Apply();
        var target = FitHeight();
        // With no support under any vertex, the step is undone and the body drops back to Fall.
        if (float.IsNegativeInfinity(target))
        {
            transform.SetPositionAndRotation(originalPosition,
                originalRotation);
            rig.fold = originalFold;
            rig.Apply();
            Set(PhysicalPoseState.Fall);
            body.isKinematic = false;
            return;
        }
        transform.position = new Vector3(originalPosition.x, target,
            originalPosition.z);
        rig.Apply();
        // When the blocker is on a support layer, a small upward lift may clear the step.
        if (!Clear(ClearanceTolerance) && LastBlockLayer >= 0 &&
            (supportMask & (1 << LastBlockLayer)) != 0 &&
            TryLiftClearance(out var lift))
        {
            target += lift;
        }
        // The pivot climbs toward the target at 2.5 m/s.
        var y = Mathf.MoveTowards(originalPosition.y, target, dt * 2.5f);
        var candidate = new Vector3(originalPosition.x, y,
            originalPosition.z);
        transform.position = candidate;
        rig.Apply();
        // The pose step is kept only once the pivot reaches the fitted height without overlap.
        // Otherwise the rotation and fold are undone, but any rise is kept if that raised,
        // unchanged pose passes a looser 8 mm check.
        if (target > candidate.y + .001f || !Clear(ClearanceTolerance))
        {
            var blocker = clearanceObstacle;
            transform.SetPositionAndRotation(new Vector3(originalPosition.x,
                Mathf.Max(originalPosition.y, candidate.y),
                originalPosition.z), originalRotation);
            rig.fold = originalFold;
            rig.Apply();
            var raised = candidate.y > originalPosition.y + .001f;
            if (!Clear(.008f))
            {
                blocker = clearanceObstacle;
                transform.SetPositionAndRotation(originalPosition,
                    originalRotation);
                rig.Apply(); raised = false;
            }
            // A rise alone counts as progress, so it neither pauses nor moves toward refolding.
            if (raised)
            {
                recoveryProgressAt = clock;
                RecoverBlocked = false;
                RecoveryObstacle = blocker;
                return;
            }
            PauseRecovery(blocker);
            return;
        }
        // Progress is more extension, more than LiftStep degrees of turn, or over 1 mm of height
        // change.
        if (desired > extension ||
            Quaternion.Angle(originalRotation, rotation) > LiftStep ||
            Mathf.Abs(candidate.y - originalPosition.y) > .001f)
            recoveryProgressAt = clock;
        extension = desired;
        RecoverBlocked = false;
        RecoveryObstacle = null;
        // Finishing needs a full extension within 12 mm of the fitted height, then one more walker
        // placement and overlap check.
        if (desired >= 1 && Mathf.Abs(candidate.y - target) < .012f)
        {
            walker.guard.BlockingCollider = null;
            try
            {
                walker.Initialize(candidate, recoveryRotation);
                if (Clear(ClearanceTolerance))
                {
                    rig.Capture(rig.source.NativeWorld, true);
                    rig.fold = 0; rig.Apply();
                    BlockReason = null;
                    Set(PhysicalPoseState.StunExit);
                    return;
                }
                RecoveryObstacle = clearanceObstacle;
            }
            catch (InvalidOperationException e)
            {
                BlockReason = e.Message;
                RecoveryObstacle = walker.guard.BlockingCollider;
            }
            // On failure the body stays at the reached height and heading, and the attempt is
            // retried after RecoveryRetrySeconds.
            transform.SetPositionAndRotation(candidate, rotation);
            rig.Apply();
            PauseRecovery(RecoveryObstacle);
        }
    }

    void FixedUpdate() => Tick(Time.fixedDeltaTime);

    public void Tick(float dt)
    {
        if (State == PhysicalPoseState.Ready || State == PhysicalPoseState.Disabled ||
            State == PhysicalPoseState.Dead) return;
        clock += dt; stunRemaining = Mathf.Max(0, stunRemaining - dt);
        contactAge += dt;
        // GetUp returns early, before gravity and the rest checks, because the body is kinematic
        // and moved by Recover.
        if (State == PhysicalPoseState.GetUp)
        {
            if (clock >= recoveryRetryAt) Recover(dt);
            return;
        }
        // The epsilon lets fixed steps whose float sum falls just short of .1 s still end the
        // entry.
        if (State == PhysicalPoseState.StunEnter &&
            clock + 1e-6f >= StunEntrySeconds)
            Set(held ? PhysicalPoseState.Held : PhysicalPoseState.Stunned);
        else
        {
            var fold = rig.fold;
            var nod = rig.headNod;
            animator.Update(State == PhysicalPoseState.StunEnter
                ? dt * stunEntryRate : dt);
            // The rig is reapplied only when the animator update changed fold or headNod.
            if (rig.fold != fold || rig.headNod != nod) rig.Apply();
        }
        if (!nativePhysics && !body.isKinematic)
            body.AddForce(Vector3.down * gravity, ForceMode.Acceleration);
        // Counts as resting when ground contact is under .08 s old, or when grounded and asleep.
        // quiet grows only while resting and slower than .35 m/s and .8 rad/s, and resets
        // otherwise.
        var sleeping = contactAge < .08f || (groundContact && body.IsSleeping());
        quiet = sleeping && body.velocity.sqrMagnitude < .35f * .35f &&
                body.angularVelocity.sqrMagnitude < .8f * .8f
            ? quiet + dt : 0;
        if (held)
        {
            // While held, the entry clip may finish, but any other state is forced to Held and no
            // further transitions run.
            if (State != PhysicalPoseState.StunEnter &&
                State != PhysicalPoseState.Held)
                Set(PhysicalPoseState.Held);
            return;
        }
        if (State == PhysicalPoseState.Fall && sleeping) Set(PhysicalPoseState.Land);
        else if (State == PhysicalPoseState.Land && clock > .22f)
            Set(PhysicalPoseState.Stunned);
        else if (State == PhysicalPoseState.Stunned && stunRemaining == 0 &&
                 quiet > .25f && clock >= recoveryRetryAt)
        {
            if (!BeginRecovery())
            {
                RecoverBlocked = true;
                recoveryRetryAt = clock + RecoveryRetrySeconds;
            }
        }
        else if (State == PhysicalPoseState.StunExit && clock > .16f)
        {
            rig.fold = 0;
            // The walker and a kinematic body are used only without native physics; with native
            // physics the body stays dynamic.
            walker.enabled = !nativePhysics;
            body.isKinematic = !nativePhysics;
            RecoveryCount++;
            Set(PhysicalPoseState.Ready);
            NavigationResume?.Invoke(transform.position);
            reactions?.Controller.ReadyAfterInterrupt(Time.timeAsDouble);
        }
    }

    /// <summary>
    /// Any state but Ready becomes Disabled, which Tick skips, after ongoing reactions and
    /// navigation are cancelled.
    /// </summary>
    void OnDisable()
    {
        SetMovementCapsule(false);
        if (State == PhysicalPoseState.Ready) return;
        Cancel(ReactionInterrupt.Despawn);
        body.useGravity = !nativePhysics && !body.isKinematic;
        State = PhysicalPoseState.Disabled;
    }

}
