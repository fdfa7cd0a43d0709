/*
 * Drives the body through timed obstacle detours, a short backing-away retreat after a player is
 * dropped, and capsule stair climbing, and applies the resulting locomotion pose each step.
 * TryPursuitDetour picks a lane through TryLevelCapsuleLane and stores its origin, end and expiry
 * in fields that TryFollowDetour then follows until they expire or get blocked, after which the
 * outcome goes into detourMemory. RetreatAfterDrop arms the retreat fields and DriveDropRetreat
 * consumes them per step, probing lanes with TryDropRetreatLane until EndDropRetreat clears them.
 * The drive routines set the native body's follow target and the gait plan before calling Pose,
 * which undoes and blocks a rejected pose and schedules a retry.
 */
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.AI;
using ObruchnikTerrainWalkerLocomotion = global::Obruchnik.Technical.ObruchnikTerrainWalker;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
{

    /// <summary>
    /// Keeps steering toward the stored detour end while it is unexpired. When it stops, it records
    /// the finished detour and clears it. The direction it outputs is normalized only when it
    /// returns true.
    /// </summary>
    bool TryFollowDetour(Vector3 root, double now, out Vector3 direction, bool bodyOnly = false)
    {
        // Flattened to the horizontal plane, so height differences between the root and the detour
        // end never count toward the 0.16 m arrival distance.
        direction = Vector3.ProjectOnPlane(detourEnd - root, Vector3.up);
        float distance = direction.magnitude;
        if (now < detourUntil && distance > .16f)
        {
            // Only checks up to 0.45 m ahead, or less when the end is closer, so a blocked spot
            // beyond that does not end the detour early.
            if (bodyOnly
                ? CapsuleCorridorClear(direction / distance, Mathf.Min(.45f, distance), out _)
                : CorridorClear(direction / distance, Mathf.Min(.45f, distance), out _))
            {
                direction /= distance; return true;
            }
        }
        // The final flag is true when the detour stopped with more than 0.16 m still to go,
        // meaning it expired or was blocked rather than reached. detourMemory can then refuse
        // similar lanes.
        if (detourUntil > 0) detourMemory.Remember(now, Point(detourOrigin), Point(detourEnd), distance > .16f);
        detourUntil = 0; return false;
    }

    /// <summary>
    /// Tries ten rotated lanes: 35, 70, 105, 140 and 175 degrees, each turned first by a negative
    /// and then by a positive angle, so the lane closest to the original heading wins. The first
    /// lane that memory allows and that passes TryLevelCapsuleLane becomes the active detour.
    /// </summary>
    bool TryPursuitDetour(Vector3 root, Vector3 direction, Collider obstruction, double now, out Vector3 detour, bool bodyOnly = false)
    {
        detour = direction;
        bool compact = authored && authored.NarrowMode;
        // When no attempt can be charged, it returns at once and leaves every detour field
        // untouched.
        if (!TryChargeDetourAttempt(root)) return false;
        // Saved because the lane probes below may overwrite BlockReason; it is put back when every
        // candidate fails.
        string blockReason = BlockReason;
        // Sets a 0.75 s cooldown for the failure case; a success replaces it with the detour
        // expiry plus 0.2 s.
        detourAttemptAt = now + .75;
        const float maximum = 175f; float distance = compact ? .6f : .9f;
        for (int angle = 35; angle <= maximum; angle += 35)
            foreach (float direction_ in new[] { -1f, 1f })
            {
                Vector3 candidate = Quaternion.AngleAxis(angle * direction_, Vector3.up) * direction;
                if (!detourMemory.Allows(now, Point(root), Point(root + candidate * distance))
                    || !TryLevelCapsuleLane(root, candidate, distance, out Vector3 candidateEnd, bodyOnly)) continue;
                detourOrigin = root; detourEnd = candidateEnd;
                // Narrow mode uses a shorter 0.6 m lane but keeps it for 2.6 s instead of 2.0 s.
                detourUntil = now + (compact ? 2.6 : 2.0); detourAttemptAt = detourUntil + .2;
                if (ObruchnikDiagnostics.Enabled)
                    ObruchnikDiagnostics.Recovery(bridge, "blocked-route", compact ? "compact-detour" : "detour",
                        0, root, candidateEnd);
                detour = candidate; return true;
            }
        BlockReason = blockReason;
        return false;
    }

    /// <summary>
    /// Accepts a straight lane only if its end snaps to the navmesh, the navmesh has no edge
    /// between the agent and that point, the corridor and floor corridor are clear, and the floor
    /// stays level. The out end is the unsnapped point root + direction * distance.
    /// </summary>
    bool TryLevelCapsuleLane(Vector3 root, Vector3 direction, float distance, out Vector3 end,
        bool bodyOnly = false, bool articulated = false, PlayerAvatar separatingFrom = null)
    {
        end = root + direction * distance;
        // Returning false here leaves end set to the unsnapped point, so callers must rely on the
        // return value.
        if (!NavPoint(end, out Vector3 destination) || NavMesh.Raycast(agent.nextPosition, destination, out _, Query)) return false;
        if (!(bodyOnly
            ? CapsuleCorridorClear(direction, distance, out _, bodyOnly: true, separatingFrom: separatingFrom)
            : CorridorClear(direction, distance, out _))
            || !PursuitFloorCorridor(root, direction, distance, !articulated)) return false;
        // Samples the floor every 0.15 m and clamps the last sample to the lane end. For a 0.9 m
        // lane that is 0.15, 0.30 … 0.90. Any sample more than 0.12 m above or below the root
        // rejects the lane, which keeps out steps and ramps.
        for (float progress = .15f; progress < distance + .15f; progress += .15f)
        {
            Vector3 sample = root + direction * Mathf.Min(progress, distance);
            if (!TryPursuitFloor(sample, out float height) || Mathf.Abs(height - root.y) > .12f) return false;
        }
        return true;
    }

    /// <summary>
    /// Starts a four-second retreat from the given player. It does nothing in fixture mode or
    /// without a movement capsule.
    /// </summary>
    internal void RetreatAfterDrop(PlayerAvatar focus, double now)
    {
        if (fixtureMode || !bridge.poses.MovementCapsule) return;
        retreatTarget = focus; retreatLane = false;
        // The end starts at the current body position, so the body does not move until
        // DriveDropRetreat finds a lane.
        retreatEnd = bridge.poses.body.position;
        // Setting the probe time to now lets the first DriveDropRetreat call probe for a lane at
        // once.
        retreatProbeAt = now; retreatUntil = inspectUntil = now + 4;
        CancelDetour();
    }

    void EndDropRetreat()
    {
        retreatTarget = null; retreatUntil = inspectUntil = 0; retreatLane = false;
    }
    bool OtherDropTargetAvailable()
    {
        // Converts the retreat target into the same mind id used by observations, so that player
        // is skipped in the scan below.
        int retreatedMind = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), retreatTarget.photonView.ViewID);
        // Any other alive observation that is reachable and either visible or grab-provoked ends
        // the retreat.
        foreach (AiObservation candidate in observations)
            if (candidate.id > 0 && candidate.id != retreatedMind && candidate.alive && (candidate.visible || candidate.grabProvoked) && candidate.route == AiRouteStatus.Reachable)
                return true;
        return false;
    }

    /// <summary>
    /// Looks for a level lane for the capsule, tried angle by angle from DropRetreatAngles, that
    /// ends where the horizontal distance from the target reaches the recovery range.
    /// </summary>
    bool TryDropRetreatLane(Vector3 root, Vector3 fromTarget, out Vector3 end)
    {
        end = root;
        SyncAgent();
        if (!agent.enabled || !agent.isOnNavMesh) return false;
        // If the body is almost on top of the target (under 0.05 m), it backs away opposite its
        // own facing instead.
        Vector3 awayDirection = fromTarget.sqrMagnitude > .0025f ? fromTarget.normalized
            : -Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        foreach (float angle in DropRetreatAngles)
        {
            Vector3 candidate = Quaternion.AngleAxis(angle, Vector3.up) * awayDirection;
            // Solves |fromTarget + candidate * d|² = RecoveryRange for d, so RecoveryRange works
            // as a squared distance. With fromTarget 0.5 m straight along the candidate and
            // RecoveryRange 1.96, d = √(0.25 + 1.96 − 0.25) − 0.5 = 0.9 m.
            float projection = Vector3.Dot(fromTarget, candidate);
            float distance = Mathf.Sqrt(projection * projection + RecoveryRange
                - fromTarget.sqrMagnitude) - projection;
            if (TryLevelCapsuleLane(root, candidate, distance, out end,
                bodyOnly: true, articulated: true, separatingFrom: retreatTarget))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Runs one step of the retreat and returns true while it owns the body's motion for that step.
    /// It backs away from the player while turning to face them.
    /// </summary>
    bool DriveDropRetreat(Vector3 root, double now, float deltaTime)
    {
        if (!retreatTarget) return false;
        // Each of these cancels the retreat: the window has run out, the target is dead, disabled
        // or has lost its photon view, capsule gait is unavailable, or someone else is worth
        // chasing.
        if (now >= inspectUntil || dead(retreatTarget) || disabled(retreatTarget)
            || !retreatTarget.photonView || !bridge.poses.MovementCapsule || !authored.CanUseCapsuleGait
            || OtherDropTargetAvailable())
        {
            EndDropRetreat(); return false;
        }
        Vector3 away = Vector3.ProjectOnPlane(root - retreatTarget.transform.position, Vector3.up);
        Quaternion current = Quaternion.Euler(0f, bridge.poses.body.rotation.eulerAngles.y, 0f);
        // The desired rotation looks toward the player (−away), so the body backs off while facing
        // them.
        Quaternion desired = away.sqrMagnitude > .0025f ? Quaternion.LookRotation(-away) : current;
        // 1.9600003 is roughly 1.4², so the body counts as clear once it is about 1.4 m from the
        // player horizontally.
        bool clear = away.sqrMagnitude >= 1.9600003f;
        // The retreat ends only when the body is far enough and also within 8 degrees of facing
        // the player.
        if (clear && Quaternion.Angle(current, desired) <= 8) { EndDropRetreat(); return false; }
        holdRotation = Quaternion.RotateTowards(current, desired, deltaTime * 120f);
        float acceleration = driveSpeed;
        Stop();
        // While still too close and without a lane, it probes for one at most every 0.2 s.
        if (!clear && !retreatLane && now >= retreatProbeAt)
        {
            retreatLane = TryDropRetreatLane(root, away, out retreatEnd);
            retreatProbeAt = now + .2;
        }
        Vector3 offset = Vector3.ProjectOnPlane(retreatEnd - root, Vector3.up);
        float separation = offset.magnitude;
        Vector3 step = separation > .001f ? offset / separation : Vector3.zero;
        float support = Mathf.Min(separation, .4f);
        // Ramps speed toward 1.7 at 16 per second. From rest with dt 0.02 this gives 0.32, a step
        // of 0.0064 m.
        float target = Mathf.MoveTowards(acceleration, 1.7f, deltaTime * 16f);
        Vector3 destination = root + step * Mathf.Min(separation, target * deltaTime);
        BlockReason = null;
        // The body moves only when the step does not point back toward the player (a dot product
        // of at least −0.01), the capsule corridor is clear for up to 0.4 m, and the floor ahead
        // checks out.
        bool moving = !clear && retreatLane && separation > .04f && Vector3.Dot(step, away) >= -.01f
            && CapsuleCorridorClear(step, support, out _, separatingFrom: retreatTarget)
            && InspectCapsuleFloorAhead(root, destination, step, support);
        // Dropping the lane makes the next probe window search again instead of pressing into a
        // blocked lane.
        if (!moving) retreatLane = false;
        // Blocked is reported only while the body is still too close and cannot move; once clear
        // it is only turning.
        driveSpeed = moving ? target : 0f; Blocked = !clear && !moving;
        bridge.nativeBody.OverrideFollowPosition(.2f, 1.7f, 30f);
        bridge.nativeBody.OverrideFollowRotation(.2f, 15f);
        bridge.nativeBody.followTarget.SetPositionAndRotation(moving ? destination : root, holdRotation);
        authored.PlanCapsuleGait(deltaTime, driveSpeed, false, step);
        Pose(deltaTime);
        return true;
    }

    /// <summary>
    /// Estimates how far the route rises or falls relative to the agent's navmesh height. It tries
    /// the near steering corner first, then the point past it, then physical stair surfaces along
    /// the route. It returns 0 when none differs enough.
    /// </summary>
    float CapsuleRouteRise(Vector3 root, Vector3 route, Vector3 nextSegment, Vector3 destination)
    {
        Vector3 steering = agent.steeringTarget; float site = agent.nextPosition.y;
        // 4.84 is 2.2², so the steering corner counts only within 2.2 m (a 3D distance) and more
        // than 0.1 m off level.
        if (Mathf.Abs(steering.y - site) > .1f && (steering - root).sqrMagnitude < 4.84f) return steering.y - site;
        if (nextSegment.sqrMagnitude > .001f && NavPoint(steering + nextSegment, out Vector3 after) && Mathf.Abs(after.y - site) > .1f)
            return after.y - site;
        // Routes shorter than 0.4 m (0.16 is 0.4²) skip the stair probe.
        if (route.sqrMagnitude < .16f) return 0;
        Vector3 direction = route.normalized;
        // Probes at 0.4, 0.6, 0.8, 1.0 and 1.2 m along the route and returns the first floor more
        // than 0.12 m off the agent's height.
        for (float distance = .4f; distance <= 1.2f; distance += .2f)
            if (TryStairSurface(root + direction * distance, out RaycastHit floor)
                && Mathf.Abs(floor.point.y - site) > .12f)
                return floor.point.y - site;
        return 0;
    }

    /// <summary>
    /// Finds the nearest walkable static floor along a vertical ray that starts 0.34 m above the
    /// point and reaches 0.44 m below it.
    /// </summary>
    bool TryStairSurface(Vector3 point, out RaycastHit floor)
    {
        floor = default;
        int count = Physics.RaycastNonAlloc(point + Vector3.up * .34f, Vector3.down, hits, .34f + .44f,
            bridge.poses.supportMask, QueryTriggerInteraction.Ignore);
        // A full hit buffer may have dropped hits, so the result is rejected rather than trusted.
        if (count == hits.Length) return false;
        float nearest = float.PositiveInfinity;
        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = hits[index];
            // Skips colliders with rigidbodies and any surface whose normal has a y below 0.75.
            // Because non-alloc results are unordered, the loop keeps the smallest distance
            // itself.
            if (hit.collider && !hit.collider.attachedRigidbody && hit.normal.y >= .75f
                && hit.distance < nearest) { nearest = hit.distance; floor = hit; }
        }
        return floor.collider;
    }

    // Forward overlap says whether anything occupies the intended step; a
    // downward projection says whether the capsule's foot support would close
    // the real vertical distance.
    bool TryStairStep(Vector3 root, Vector3 direction, float distance,
        out float support, out Collider obstruction)
    {
        obstruction = null;
        // The support is an absolute root height found by sweeping at the step's horizontal
        // offset.
        if (!TryCapsuleStairSupport(root, direction * distance, out support)) return false;
        // Adds upward motion only when the support is above the root, so a downward step checks
        // just the horizontal move.
        Vector3 displacement = direction * distance +
            Vector3.up * Mathf.Max(0, support - root.y);
        // A zero-length move, such as a zero probe onto level or lower support, counts as clear
        // without a sweep.
        return displacement.sqrMagnitude <= .0001f
            || CapsuleCorridorClear(displacement.normalized, displacement.magnitude, out obstruction);
    }

    /// <summary>
    /// Sidesteps an enemy on stairs by trying lanes 70 degrees to either side of forward. The side
    /// that worked last is tried first.
    /// </summary>
    bool TryStepAroundEnemy(Vector3 root, Vector3 forward, float horizon,
        ref Vector3 direction, out float support)
    {
        // After a failed search it waits 0.2 s before trying again.
        support = 0; if (Time.fixedTimeAsDouble < stairProbeAt) return false;
        for (int offset = 0; offset < 2; offset++)
        {
            int side = offset == 0 ? stairBypassSide : -stairBypassSide;
            Vector3 lane = Quaternion.AngleAxis(side * 70f, Vector3.up) * forward;
            Vector3 laneEnd = root + lane * .24f;
            if (!NavPoint(laneEnd, out Vector3 point)) continue;
            Vector3 overlap = Vector3.ProjectOnPlane(point - laneEnd, Vector3.up);
            // A lane is usable only when all of these hold: its 0.24 m end snaps to the navmesh
            // within 0.08 m (0.0064 is 0.08²), the navmesh path is unbroken, a walkable floor lies
            // within 0.23 m of root height, and capsule steps are clear at both 0.24 m and the
            // full horizon.
            if (overlap.sqrMagnitude > .0064f || NavMesh.Raycast(agent.nextPosition, point, out _, Query)
                || !TryStairSurface(laneEnd, out RaycastHit floor)
                || Mathf.Abs(floor.point.y - root.y) > .23f
                || !TryStairStep(root, lane, .24f, out _, out _)
                || !TryStairStep(root, lane, horizon, out support, out _)) continue;
            // Remembering the side keeps repeated bypasses going the same way instead of
            // alternating.
            stairBypassSide = side;
            direction = lane;
            NavigationDispatch = "stairs-enemy-bypass";
            BlockReason = null;
            return true;
        }
        stairProbeAt = Time.fixedTimeAsDouble + .2;
        return false;
    }

    /// <summary>
    /// Drives the capsule over stairs for one step. It picks a speed and heading from where the
    /// target is, checks the step with a capsule sweep, sidesteps enemies or pushes doors when
    /// blocked, then sets the follow target, gait and pose.
    /// </summary>
    void DriveCapsuleStairs(Vector3 root, Vector3 direction, Vector3 destination, float dt)
    {
        direction = direction.normalized; float target = 1.5f;
        Vector3 displacement = Vector3.ProjectOnPlane(destination - root, Vector3.up);
        float gap = displacement.magnitude; Vector3 desired = displacement.normalized;
        Vector3 forward = authored.StairFacing(direction);
        RaycastHit visitorFloor = default, candidateFloor = default;
        // The target counts as on near-level floor when it is visible, under 1.8 m away, and both
        // floors lie within 0.3 m of each other.
        bool nearVisualFloor = Mind.TargetVisible && gap < 1.8f
            && TryStairSurface(root, out visitorFloor)
            && TryStairSurface(destination, out candidateFloor)
            && Mathf.Abs(candidateFloor.point.y - visitorFloor.point.y) <= .3f;
        // An overhead step means the target floor and the floor 0.24 m ahead are both more than
        // 0.08 m above the body's floor. The body then climbs slowly along the stair facing.
        bool overheadStep = nearVisualFloor
            && candidateFloor.point.y > visitorFloor.point.y + .08f
            && TryStairSurface(root + forward * .24f, out RaycastHit overheadStepFloor)
            && overheadStepFloor.point.y > visitorFloor.point.y + .08f;
        // Attack range means the target is on near-level floor, not up a step, and within 1.15 m.
        bool attackRange = nearVisualFloor && !overheadStep
            && gap <= 1.15f;
        holdingAttackRange = attackRange;
        // On near-level floor, speed falls to zero as the gap closes to 1.05 m. A 1.3 m gap gives
        // (1.3 − 1.05) × 4 = 1.0, and 1.425 m or more reaches the 1.5 cap.
        if (overheadStep) { direction = forward; target = .55f; }
        else if (nearVisualFloor)
        { direction = desired; target = Mathf.Min(target, Mathf.Max(0, (gap - 1.05f) * 4f)); }
        else if (Mind.TargetVisible && gap < 2.35f && destination.y > root.y + .38f)
        { bridge.poses.MovementCapsuleShape(out Vector3 _, out Vector3 __, out float radius);
            direction = authored.StairApproach(direction, destination, radius); }
        stairLift = null;
        Blocked = false; BlockReason = null;
        // When the heading is degenerate, no distance is requested.
        float requested = direction.sqrMagnitude > .5f ? target * dt : 0;
        // Any requested move is probed at least 0.06 m ahead, so very small steps still detect
        // obstacles.
        float probe = requested > .001f ? Mathf.Max(.06f, requested) : 0;
        bool supported = TryCapsuleStairSupport(root, Vector3.zero, out float support);
        float rise = 0; Collider obstruction = null;
        bool clear = supported && TryStairStep(root, direction, probe, out rise,
            out obstruction);
        // Only a sweep that actually hit something is handled. A blocked result with no collider
        // means there was no support.
        if (!clear && obstruction)
        {
            Rigidbody obstructionBody = obstruction.attachedRigidbody;
            // Enemy bodies get a sidestep attempt, but only when a move was requested. Any other
            // obstruction is handed to door pushing.
            if (probe > 0 && obstructionBody
                && obstructionBody.GetComponent<EnemyRigidbody>())
            {
                string blockReason = BlockReason;
                clear = TryStepAroundEnemy(root, direction, probe, ref direction, out rise);
                // A failed sidestep keeps the blocking enemy for diagnostics and restores the
                // earlier block reason.
                if (!clear) { DiagnosticCapsuleObstacle = obstruction; BlockReason = blockReason; }
            }
            else TryPushDoor(obstruction, direction, false);
        }
        Blocked = !clear;
        // A clear step stores the rise it will reach; a blocked one keeps the support height at
        // the current position.
        if (supported) terrainSupport = clear ? rise : support;
        // A lift is set only when the checked step climbs more than 0.01 m above the root.
        if (clear && rise > root.y + .01f) stairLift = rise;
        if (Blocked && BlockReason == null) BlockReason = "stairs-no-checked-capsule-step";
        Transform follow = bridge.nativeBody.followTarget;
        Quaternion current = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        Vector3 facing = nearVisualFloor && !overheadStep ? desired : forward;
        // While holding attack range with rear support, the body keeps its heading if it is within
        // 72 degrees of the target. Otherwise it turns at up to 120 degrees per second.
        if (holdingAttackRange && authored.HasRearCapsuleSupport && Vector3.Angle(current * Vector3.forward, desired) <= 72)
            holdRotation = current;
        else if (facing.sqrMagnitude > .5f) holdRotation = Quaternion.RotateTowards(current,
            Quaternion.LookRotation(facing), dt * 120f);
        driveSpeed = Blocked ? 0 : target; agent.isStopped = driveSpeed <= 0;
        agent.speed = 1.5f; if (nativeNavigation) nativeNavigation.OverrideAgent(1.5f, 8f, .2f);
        bridge.nativeBody.OverrideFollowPosition(.2f, 1.5f, 30f);
        bridge.nativeBody.OverrideFollowRotation(.2f, 15f);
        follow.SetPositionAndRotation(root + direction * driveSpeed * dt, holdRotation);
        // The gait stops stepping in attack range once at least two ground contacts are held.
        authored.PlanCapsuleGait(dt, !Blocked && direction.sqrMagnitude > .5f
            && (!holdingAttackRange || authored.GroundContacts < 2) ? target : 0, false, direction);
        Pose(dt);
    }

    /// <summary>
    /// Sweeps the capsule's lower sphere down from 0.28 m above, over 0.7 m, at the given
    /// horizontal offset. It outputs the root height at which the capsule would rest on the first
    /// static surface whose normal has a y of at least 0.3.
    /// </summary>
    bool TryCapsuleStairSupport(Vector3 root, Vector3 offset, out float support)
    {
        bridge.poses.MovementCapsuleShape(out Vector3 lower, out Vector3 upper, out float radius);
        Vector3 origin = lower + offset + Vector3.up * .28f;
        // The radius is shrunk by 0.008 m so the sweep does not snag on walls it merely touches.
        int count = Physics.SphereCastNonAlloc(origin, radius - .008f, Vector3.down, hits, .7f,
            bridge.poses.supportMask, QueryTriggerInteraction.Ignore);
        support = 0;
        if (count == hits.Length) return false;
        float nearest = float.PositiveInfinity;
        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = hits[index];
            // Distance 0 is excluded because it marks colliders that already overlapped at the
            // start of the sweep, not floors below.
            if (hit.collider && !hit.collider.attachedRigidbody && hit.distance > 0
                && hit.normal.y >= .3f && hit.distance < nearest) nearest = hit.distance;
        }
        if (float.IsPositiveInfinity(nearest)) return false;
        // The sphere centre at contact is origin.y − nearest. Subtracting the lower sphere's
        // offset above the root gives the root height, and 0.008 makes up for the smaller radius.
        support = origin.y - nearest - (lower.y - root.y) + .008f;
        return true;
    }

    void FixtureRotation(Quaternion target)
    {
        Rigidbody body = bridge.poses.body;
        // Torque grows linearly up to 10 at 10 degrees of error and stays at 10 beyond; an error
        // of 5 degrees gives 5.
        float torque = 10f * Mathf.Clamp01(Quaternion.Angle(body.rotation, target) / 10f);
        body.AddTorque(SemiFunc.PhysFollowRotation(transform, target, body, torque),
            ForceMode.Impulse);
    }

    /// <summary>
    /// Pins the follow target to the body's current position. Only with a non-kinematic fixture
    /// transport does it also apply holding forces.
    /// </summary>
    void StopMotor()
    {
        Rigidbody body = bridge.poses.body;
        // In narrow mode while the body is following, the current rotation is kept, so stopping
        // does not snap the body back to an older heading.
        if (!fixtureMode && authored && authored.BodyFollowing
            && authored.NarrowMode) holdRotation = transform.rotation;
        bridge.nativeBody.followTarget.SetPositionAndRotation(body.position, holdRotation);
        if (!fixtureMode || !FixtureTransport || body.isKinematic) return;
        Vector3 hold = SemiFunc.PhysFollowPosition(body.position, body.position, body.velocity, 5);
        // The vertical component is dropped so the hold impulse only resists drift sideways. The
        // 30 m/s² downward force presses the body into its support.
        hold.y = 0;
        body.AddForce(hold, ForceMode.Impulse);
        body.AddForce(Vector3.down * 30, ForceMode.Acceleration);
        FixtureRotation(holdRotation);
    }

    /// <summary>
    /// Applies one locomotion pose. On rejection it restores the previous bones or gait root, marks
    /// the body blocked, pushes blocking doors, schedules a retry and keeps support. On success it
    /// counts ground contacts, updates support and samples a recovery pose.
    /// </summary>
    void Pose(float dt)
    {
        ObruchnikTerrainRig.Binding[] rigBindings = bridge.poses.rig.source.bindings;
        // Without an authored gait, bone transforms are snapshotted first so a rejected pose can
        // be undone exactly.
        if (!authored)
            for (int index = 0; index < rigBindings.Length; index++)
            {
                oldBonePositions[index] = rigBindings[index].bone.position;
                oldBoneRotations[index] = rigBindings[index].bone.rotation;
            }
        string failure = null;
        bool capsuleGait = bridge.poses.MovementCapsule;
        bool posed;
        if (authored)
        {
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            ObruchnikTerrainRig rig = bridge.poses.rig.source;
            // The guard's masks are changed only while Present runs. The finally block restores
            // them, along with the rig's environment mask, even if Present throws.
            LayerMask saved = guard ? guard.terrainMask : default,
                environment = rig.environmentMask;
            if (guard)
            {
                guard.PursuitSupportMask = fixtureMode || Mind.State != MindState.Chase
                    ? default : bridge.poses.supportMask;
                guard.TurningSupportMask = fixtureMode ? default : bridge.poses.supportMask;
            }
            if (capsuleGait && guard) guard.terrainMask = bridge.poses.solidMask;
            try { posed = authored.Present(); }
            finally
            {
                rig.environmentMask = environment;
                if (guard)
                {
                    guard.terrainMask = saved;
                    guard.PursuitSupportMask = default;
                    guard.TurningSupportMask = default;
                }
            }
            if (!posed) failure = authored.LastFailure;
        }
        else posed = bridge.poses.walker.FollowPhysical(dt, out failure);
        if (!posed)
        {
            Collider blocker = authored && bridge.poses.walker.guard ? bridge.poses.walker.guard.BlockingCollider : null;
            // The gait root is restored unless the authored gait is body-following.
            if (!authored || !authored.BodyFollowing) RestoreRejectedGaitRoot();
            if (!fixtureMode && capsuleGait && authored) authored.FoldBesideObstacle(blocker);
            // Only the first failure is stored and logged, so a stuck pose does not flood the log.
            if (FirstPoseFailure == null)
            {
                FirstPoseFailure = failure;
                if (!fixtureMode) Debug.LogWarning("Obruchnik rejected a locomotion pose: " + failure);
            }
            if (!authored)
                for (int index = 0; index < rigBindings.Length; index++)
                    rigBindings[index].bone.SetPositionAndRotation(oldBonePositions[index], oldBoneRotations[index]);
            // Free pursuit gets a 0.25 s grace period from its first rejection. While the floor
            // and skin checks pass, it keeps support and returns without blocking.
            if (authored && authored.FreePursuit && !authored.CompactMode)
            {
                authored.SkipRejectedPursuitSample();
                double now = Time.timeAsDouble;
                // NaN means no rejection streak is running; a successful pose resets it to NaN.
                if (double.IsNaN(poseRejectedAt)) poseRejectedAt = now;
                if (now - poseRejectedAt <= .25 && TryPursuitFloor(bridge.poses.body.position, out _)
                    && bridge.poses.Clear() && RecoverySkinClear())
                {
                    GroundSupports = ProbeSoles(out float fallbackSupport);
                    MaintainSupport(fallbackSupport, 1);
                    return;
                }
            }
            // Any rejection outside the grace period marks the body blocked, and the prefix
            // separates pose failures from movement block reasons.
            Blocked = true; BlockReason = "pose:" + failure;
            if (capsuleGait && blocker && Mind.HasDestination)
            {
                bool obstructedStride = authored && authored.HoldStrideForLeaf(blocker);
                Vector3 desired = obstructedStride
                    ? authored.PassageAxis
                    : Vector3.ProjectOnPlane(Vector(Mind.Destination) - transform.position, Vector3.up).normalized;
                TryPushDoor(blocker, desired, obstructedStride, true,
                    obstructedStride || authored && authored.BodyFollowing && !authored.FurnitureFold);
            }
            driveSpeed = 0;
            if (authored)
            {
                if (bridge.poses.walker.guard) ClearTumbledPlayer(bridge.poses.walker.guard.BlockingCollider);
                // Body-following clears pending retries. Other gaits retry the pose after 0.02 s
                // in compact mode, else after 0.12 s with a flat pose. Free pursuit instead
                // invalidates the goal and repaths after 0.12 s.
                if (authored.BodyFollowing) { retryPoseAt = settleUntil = 0; retryFlatPose = false; }
                else if (!authored.FreePursuit)
                {
                    retryPoseAt = Time.timeAsDouble + (authored.CompactMode ? .02 : .12);
                    if (!authored.CompactMode) retryFlatPose = true;
                }
                else { goalValid = false; retryPathAt = Time.timeAsDouble + .12; }
                holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            }
            if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
            StopMotor();
            GroundSupports = ProbeSoles(out float support);
            MaintainSupport(support, 1);
            return;
        }
        // A successful pose ends the rejection streak and becomes the root to return to if a later
        // pose is rejected.
        poseRejectedAt = double.NaN; RememberGaitRoot();
        GroundSupports = 0; SupportAcceleration = 0; float lowest = float.PositiveInfinity;
        if (authored)
        {
            GroundSupports = authored.GroundContacts; lowest = authored.SupportHeight;
        }
        // Without an authored gait, a planted foot counts as support only when every sole sample
        // hits floor with a normal y of at least 0.8 within 0.04 m of the sample.
        for (int index = 0; !authored && index < bridge.poses.walker.feet.Length; index++)
        {
            ObruchnikTerrainWalkerLocomotion.Foot foot = bridge.poses.walker.feet[index];
            if (foot.swing) continue;
            bool complete = true;
            foreach (Vector3 offset in bridge.poses.walker.rig.legs[index].soleOffsets)
            {
                Vector3 sample = foot.position + foot.rotation * offset;
                if (!Physics.Raycast(sample + Vector3.up * .08f, Vector3.down, out RaycastHit floor, .16f,
                    bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore)
                    || floor.normal.y < .8f || Mathf.Abs(floor.point.y - sample.y) > .04f)
                { complete = false; break; }
            }
            if (!complete) continue;
            // The support height is taken 0.11 m below each supporting foot's position.
            GroundSupports++; lowest = Mathf.Min(lowest, foot.position.y - .11f);
        }
        // Free pursuit replaces the contact count and lowest height with a direct sole probe.
        if (authored && authored.FreePursuit) GroundSupports = ProbeSoles(out lowest);
        MaintainSupport(lowest, authored ? 1 : 2);
        // In capsule gait the recovery pose is sampled every 0.2 s; otherwise it is sampled every
        // call.
        if (!authored || !authored.CapsuleGait || Time.timeAsDouble >= capsuleRecoverySampleAt)
        {
            if (authored && authored.CapsuleGait) capsuleRecoverySampleAt = Time.timeAsDouble + .2;
            RememberRecoveryPose();
        }
    }

    /// <summary>
    /// Returns the ray-hit floor height when the pursuit floor check passes, and 0 when it fails.
    /// </summary>
    bool TryPursuitFloor(Vector3 root, out float height)
    {
        bool ok = InspectPursuitFloor(root, out RaycastHit hit, out _) == null;
        height = ok ? hit.point.y : 0f;
        return ok;
    }

    /// <summary>
    /// Returns null when the floor is usable and a short failure reason otherwise. navPoint stays
    /// null unless the navmesh snap succeeded.
    /// </summary>
    internal string InspectPursuitFloor(Vector3 root, out RaycastHit hit,
        out Vector3? navPoint)
    {
        navPoint = null;
        string surface = InspectPursuitFloorSurface(root, out hit);
        if (surface != null) return surface;
        if (!NavPoint(root, out Vector3 navigationPoint)) return "no-navmesh";
        navPoint = navigationPoint;
        // The navmesh and physical floor must agree within 0.22 m in height.
        if (Mathf.Abs(navigationPoint.y - hit.point.y) > .22f)
            return "navmesh-height-mismatch";
        // 0.0484 is 0.22², so the snapped navmesh point must also lie within 0.22 m horizontally.
        return Vector3.ProjectOnPlane(root - navigationPoint, Vector3.up).sqrMagnitude
            <= .0484f
            ? null : "navmesh-too-far";
    }

    string InspectPursuitFloorSurface(Vector3 root, out RaycastHit hit)
    {
        // The ray starts 0.14 m above the root and reaches 0.28 m below it. Surfaces whose normal
        // has a y below 0.75 are reported as too steep.
        if (!Physics.Raycast(root + Vector3.up * .14f, Vector3.down, out hit, .42f,
            bridge.poses.supportMask, QueryTriggerInteraction.Ignore)) return "no-surface";
        return hit.normal.y >= .75f ? null : "surface-too-steep";
    }
}
