/*
 * Steers a physically posed enemy body along its nav-mesh route as a capsule proxy, and keeps a
 * short memory of floored, clear roots for recovery. Each tick DriveCapsuleRoute picks a heading
 * from the agent's desired velocity, the route, an active detour or passage centering. It then
 * checks the capsule corridor and the floor ahead, and hands a ramped speed and a follow-target
 * position to the agent, the native body and the gait planner. Helpers decide when to stand still
 * for a strike, sidestep off a passage jamb, or commit and resume door strikes. A ring buffer of
 * supported poses backs the gait rollback and the backtrack corridor, and fields such as
 * driveSpeed, holdRotation, BlockReason and the detour state carry over between calls.
 */
using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Unity.Profiling;
using Obruchnik.Technical;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
{
    /// <summary>
    /// route is the offset to the current route point; its length caps the advance unless a detour
    /// is active. coverApproach tightens the arrival radius and slows the body near the
    /// destination.
    /// </summary>
    private void DriveCapsuleRoute(
        Vector3 root,
        Vector3 destination,
        Vector3 route,
        bool fast,
        bool directPursuit,
        float dt,
        double now,
        bool coverApproach = false)
    {
        using var _ = capsuleRouteMarker.Auto();
        // Every blocking and diagnostic field is reset up front, so values from an earlier tick
        // never survive into this one.
        NavigationDispatch = "capsule-route";
        Blocked = false;
        BlockReason = null;
        DiagnosticCapsuleObstacle = null;
        DiagnosticBodyStepStage = "capsule";
        DiagnosticTurnOnlyFailure = DiagnosticTranslationOnlyFailure = DiagnosticBodyStepFailure = null;
        DiagnosticYawDeferred = DiagnosticCombinedPlayerDenial = false;
        // When the authored gait is not the capsule gait, any body corridor, body progress and
        // detour from that other mode are ended here.
        if (!authored.CapsuleGait)
        {
            EndBodyCorridor("capsule-route");
            EndBodyProgress("capsule-route");
            CancelDetour();
        }
        Vector3 toDestination = Vector3.ProjectOnPlane(
            destination - root,
            Vector3.up);
        float distance = toDestination.magnitude;
        // Arrival: a near-zero route (length under about 0.032 m) or a destination within 0.35 m
        // (0.1 m for cover approach) stops the agent and motor, plans a zero-speed gait and
        // returns before any steering.
        if (route.sqrMagnitude < 0.001f || distance < (coverApproach ? 0.1f : 0.35f))
        {
            // A partial path that stops short of the destination may end at a door, so a 1.6 m
            // probe looks for one.
            if (agent.pathStatus == NavMeshPathStatus.PathPartial && distance >= 0.35f)
                ProbeDoorAhead(root, destination - root, 1.6f, true, false);
            driveSpeed = 0;
            agent.isStopped = true;
            StopMotor();
            authored.PlanCapsuleGait(dt, 0, fast);
            Pose(dt);
            return;
        }
        float diagonal = route.magnitude;
        // From here route is a unit direction; diagonal keeps its length for the advance cap
        // further down.
        route /= diagonal;
        ObserveRouteAdvanceAfterDetour(root, route, now);
        Vector3 desired = Vector3.ProjectOnPlane(
            agent.desiredVelocity,
            Vector3.up);
        Vector3 steering = desired.normalized;
        // The agent's steering is used only while it stays within about 53 degrees of the route
        // (dot above 0.6); otherwise the raw route direction is used.
        Vector3 waypointDirection = Vector3.Dot(steering, route) > 0.6f
            ? steering
            : route;
        bool detourActive = TryFollowDetour(
            root,
            now,
            out Vector3 detourDirection);
        if (detourActive) waypointDirection = detourDirection;
        // PASSAGE AWARENESS: direct visible passage steering, not repair.
        bool passageActive = !detourActive && authored.CapsulePassage
            && Vector3.Dot(route, authored.PassageAxis) > 0.25f
            && TryCenterCapsulePassage(root, ref waypointDirection);
        // In a chase, a body that has nearly stopped against a fresh contact (touched within 1.5
        // ticks, with the contact not well behind the heading) tries to push it as a door.
        // Otherwise, inside a passage, it probes 2 m ahead for a door.
        if (Mind.State == MindState.Chase)
        {
            if (ActualSpeed < 0.2f && capsuleContact
                && Time.fixedTimeAsDouble - capsuleContactAt <= dt * 1.5f
                && Vector3.Dot(
                    capsuleContact.ClosestPoint(root + Vector3.up) - root,
                    waypointDirection) > -0.6f)
            {
                TryPushDoor(
                    capsuleContact,
                    waypointDirection,
                    true,
                    true,
                    true);
            }
            else if (passageActive)
            {
                ProbeDoorAhead(
                    root,
                    waypointDirection,
                    2,
                    true,
                    true);
            }
        }
        // Look-ahead grows with the square of speed and never drops below 0.4 m or passes the
        // destination. At 4 m/s it is 16/24 + 0.18 = 0.85 m; at 1 m/s it is 0.22, which rises to
        // 0.4.
        float displacement = Mathf.Min(
            distance,
            Mathf.Max(
                0.4f,
                ActualSpeed * ActualSpeed / 24f
                    + 0.18f));
        // A detour never probes past its own end point.
        if (detourActive)
            displacement = Mathf.Min(
                displacement,
                (detourEnd - root).magnitude);
        bool clear = CapsuleCorridorClear(
            waypointDirection,
            displacement,
            out var hit);
        // Inside a passage, a jamb blocking the corridor is handled with a lateral sidestep and
        // not as an obstruction.
        if (!clear && passageActive && hit
            && authored.IsPassageJamb(hit)
            && TryMoveOffPassageJamb(root, hit, out var passageDirection))
        {
            waypointDirection = passageDirection;
            clear = true;
        }
        // Standing still to strike is only considered when something blocks the way.
        bool holdingStrike = !clear
            && HoldingStrikeAgainstTarget(root, destination, hit);
        if (holdingStrike)
        {
            // Holding a strike drops the detour and passage flags, so the speed rules below fall
            // into the strike branch.
            CancelDetour();
            detourActive = passageActive = false;
        }
        else if (!clear)
        {
            // A blocking collider is first tried as a door. A detour is only sought when no door
            // moved, no detour is running, the hit is not a passage jamb and the retry time has
            // passed.
            bool doorPushed = TryPushDoor(
                hit,
                waypointDirection,
                false,
                true,
                passageActive);
            if (hit && !doorPushed && !detourActive
                && (!passageActive || !authored.IsPassageJamb(hit))
                && now >= detourAttemptAt
                && TryPursuitDetour(
                    root,
                    route,
                    hit,
                    now,
                    out Vector3 detour))
            {
                waypointDirection = detour;
                clear = detourActive = true;
                passageActive = false;
            }
        }
        // While the combat side runs a door strike, locomotion gives way entirely and returns
        // before speed, gait planning and posing.
        if (bridge.combat && bridge.combat.DoorStrikeActive)
        {
            HoldDoorStrikeSupport();
            return;
        }
        // A detour that is itself blocked is abandoned.
        if (!clear && hit && detourActive) CancelDetour();
        // One speed contract: terminal braking closes authored snap-back.
        float speed = fast ? PursuitSpeed : walkSpeed;
        if (holdingStrike)
        {
            speed = 0;
            holdingAttackRange = true;
        }
        else if (coverApproach && !passageActive && !detourActive)
        {
            // Cover approach slows linearly near the spot. At 0.5 m it allows (0.5 - 0.1) * 4 =
            // 1.6 m/s, and at 0.15 m it allows 0.2. Attack range is held within 0.45 m.
            speed = Mathf.Min(speed, Mathf.Clamp(
                (distance - 0.1f) * 4,
                0.2f,
                1.8f));
            holdingAttackRange = distance <= 0.45f;
        }
        else if (directPursuit && !passageActive && !detourActive
                 && Mind.TargetVisible
                 && Mathf.Abs(destination.y - root.y) < 0.35f
                 && distance < 2.15f)
        {
            // Direct pursuit of a visible, level target stops short of it. The hold distance is
            // 1.15 m when high movement is allowed without door intent, otherwise 1.45 m. At 2.0 m
            // with 1.45 hold, the speed is (2.0 - 1.45) * 3.5 = 1.925, and it reaches zero at the
            // hold distance.
            float doorHoldDistance = bridge.combat
                && bridge.combat.Cycle.AllowHighMovement
                && !bridge.combat.Cycle.Intent.Door
                    ? 1.15f : 1.45f;
            speed = Mathf.Min(speed, Mathf.Max(
                0,
                (distance - doorHoldDistance) * 3.5f));
            holdingAttackRange = distance <= doorHoldDistance + 0.1f;
        }
        if (passageActive)
        {
            // Passages cap speed at 2.8 m/s when narrower than 2.4 m, else 3.2. A fresh contact
            // with the player that the mind currently targets stops the body in strike range, if
            // the passage allows striking toward the destination.
            speed = Mathf.Min(speed,
                authored.PassageWidth < 2.4f ? 2.8f : 3.2f);
            // ARRIVAL ONLY against the visible target, never a mere occupant.
            if (capsulePlayerContact && capsulePlayerContact.photonView
                && Mind.TargetVisible
                && Time.fixedTimeAsDouble - capsulePlayerAt
                    <= dt * 1.5f
                && Mind.Target == ObruchnikTargetIdentity.MindId(
                    GameManager.Multiplayer(),
                    capsulePlayerContact.photonView.ViewID)
                && authored.CanStrikeAlongPassage(
                    Vector(Mind.Destination)))
            {
                speed = 0;
                holdingAttackRange = true;
            }
        }
        var modeled = bridge.poses.body;
        // Only the body's yaw is kept, so pitch and roll of the physical body never leak into the
        // heading.
        var standingHeading = Quaternion.Euler(0,
            modeled.rotation.eulerAngles.y, 0);
        // The body faces the passage axis inside a passage, otherwise the travel direction. When
        // holding a strike or approaching cover, it faces the mind's destination instead, if that
        // lies more than 0.1 m away on the plane.
        Vector3 supportFacing = passageActive
            ? authored.PassageAxis : waypointDirection;
        if (holdingStrike || (coverApproach && !passageActive && !detourActive))
        {
            Vector3 visibleFacing = Vector3.ProjectOnPlane(
                Vector(Mind.Destination) - root,
                Vector3.up);
            if (visibleFacing.sqrMagnitude > 0.01f)
                supportFacing = visibleFacing.normalized;
        }
        // The held rotation turns at most 120 degrees per second toward the chosen facing.
        holdRotation = Quaternion.RotateTowards(
            standingHeading,
            Quaternion.LookRotation(supportFacing),
            dt * 120);
        // CLEARANCE GREETS UNSETTLED FEET: Rotation cannot advance root,
        // and route yaw cannot walk over the skin it is turning beneath.
        float turnAtThisSole = Mathf.SmoothStep(1, 0, Mathf.InverseLerp(
            45, 95,
            Vector3.Angle(standingHeading * Vector3.forward, supportFacing)));
        // Forward speed fades with the turn still to make: full under 45 degrees, none above 95,
        // smoothstep between. At 70 degrees InverseLerp gives 0.5, so half speed. A blocked
        // corridor requests zero.
        float target = clear
            ? speed * turnAtThisSole : 0;
        // Speed ramps down at 24 m/s² and up at 16 m/s². From 3 m/s toward 0 with dt 0.02, it
        // becomes 2.52.
        float requestedSpeed = Mathf.MoveTowards(driveSpeed, target, dt * (target < driveSpeed
            ? 24
            : 16));
        // SPEED IS DISTANCE/TIME; THE DETOUR'S DISTANCE IS THE MOST IT CAN BUY.
        float requestedDisplacement = requestedSpeed * dt;
        // The advance this tick cannot overshoot the route point or the detour end.
        float remainingRoute = detourActive
            ? (detourEnd - root).magnitude : diagonal;
        float advance = Mathf.Min(requestedDisplacement,
            remainingRoute);
        Vector3 candidateRoot = root + waypointDirection * advance;
        // The floor is inspected only when the body actually moves. The braking check reaches the
        // look-ahead distance, but never beyond the route point.
        bool floorClear = !clear || requestedSpeed <= 0.01f
            || InspectCapsuleFloorAhead(
                root, candidateRoot, waypointDirection,
                Mathf.Min(displacement, diagonal));
        if (!floorClear) BlockReason = "capsule-route-floor";
        clear = ObruchnikCapsuleFootPhase.CanAdvance(clear, floorClear);
        // A body holding a strike is stopped on purpose and is not reported as blocked. Otherwise
        // a floor failure keeps its reason and any other block gets the obstruction reason.
        Blocked = !clear && !holdingStrike;
        if (!Blocked) BlockReason = null;
        else BlockReason ??= "capsule-route-obstruction";
        // When not clear, the stored speed is zeroed so the next tick ramps up again from rest.
        driveSpeed = clear ? requestedSpeed : 0;
        agent.isStopped = !clear;
        agent.speed = speed;
        nativeNavigation.OverrideAgent(speed,
            16f, 0.2f);
        bridge.nativeBody.OverrideFollowPosition(0.2f, speed, 30);
        bridge.nativeBody.OverrideFollowRotation(0.2f, 15);
        // The follow target owns ROOT translation, never route yaw.
        bridge.nativeBody.followTarget.SetPositionAndRotation(
            clear ? candidateRoot : root, holdRotation);
        // The gait is planned from the ramped drive speed, not the capped target speed.
        authored.PlanCapsuleGait(dt, driveSpeed, fast, waypointDirection);
        Pose(dt);
    }

    /// <summary>
    /// Returns true only when combat allows high movement without door intent, the visible mind
    /// target matches the combat intent target, the destination is within 1.6 m on the plane and
    /// 0.35 m vertically, and the obstruction belongs to that same player.
    /// </summary>
    private bool HoldingStrikeAgainstTarget(Vector3 root, Vector3 destination,
                                            Collider obstruction)
    {
        if (!obstruction || !bridge.combat
            || !bridge.combat.Cycle.AllowHighMovement
            || bridge.combat.Cycle.Intent.Door
            || !Mind.TargetVisible
            || Mind.Target != bridge.combat.Cycle.Intent.Target)
            return false;
        Vector3 delta = destination - root;
        // Planar range is compared squared against 1.6 squared, which avoids a square root.
        float range = delta.x * delta.x + delta.z * delta.z;
        if (Mathf.Abs(delta.y) > 0.35f || range > 1.6f * 1.6f) return false;
        PlayerAvatar player = ObruchnikDamageBoundary.Player(obstruction);
        return player && player.photonView
            && ObruchnikTargetIdentity.MindId(
                GameManager.Multiplayer(),
                player.photonView.ViewID) == Mind.Target;
    }

    /// Floor ahead check: the projected root and the braking point must both
    /// have pursuit floor within 0.12 m of the current level.
    private bool InspectCapsuleFloorAhead(Vector3 root, Vector3 projected,
                                          Vector3 direction,
                                          float brakingDistance)
    {
        // A non-null result from the surface probe is treated as failure. The endpoint must lie
        // within 0.12 m of the root height, and the braking point within 0.12 m of the endpoint.
        // The two steps can chain, so an endpoint 0.1 m up and a braking point 0.2 m up both pass.
        if (InspectPursuitFloorSurface(projected, out RaycastHit endpoint) != null
            || Mathf.Abs(endpoint.point.y - root.y) > 0.12f)
            return false;
        // Accepting an edge is only the right to START a supported stride.
        // The braking point must have the same floor level, or an uneven
        // threshold/slope would tilt this flat capsule proxy.
        Vector3 brakingPoint = root + direction * brakingDistance;
        return InspectPursuitFloorSurface(brakingPoint, out RaycastHit braking) == null
            && Mathf.Abs(braking.point.y - endpoint.point.y)
                <= 0.12f;
    }

    /// A side-jamb contact inside a passage: step 0.16 m across the axis,
    /// away from the jamb, only onto nav mesh reachable from the agent and
    /// only through a clear capsule corridor.
    private bool TryMoveOffPassageJamb(Vector3 root, Collider jamb,
                                       out Vector3 direction)
    {
        // lateral is the horizontal normal to the passage axis. offset is how far the passage
        // center lies along it, and signedGap tells which side of the jamb the root is on.
        direction = default;
        Vector3 axis = authored.PassageAxis;
        Vector3 lateral = Vector3.Cross(Vector3.up, axis);
        float offset = Vector3.Dot(authored.PassageCenter - root, lateral);
        float signedGap = Vector3.Dot(
            root - jamb.ClosestPoint(root + Vector3.up), lateral);
        // Under 1 cm from the jamb's plane, the side to step toward is undefined, so no sidestep
        // is tried.
        if (Mathf.Abs(signedGap) < 0.01f) return false;
        // When the body is more than 4 cm off center, stepping away from the jamb must also step
        // toward the center.
        if (Mathf.Abs(offset) > 0.04f
            && Mathf.Sign(signedGap) != Mathf.Sign(offset))
            return false;
        direction = lateral * Mathf.Sign(signedGap);
        Vector3 sidestep = root + direction * 0.16f;
        // The 0.16 m sidestep must land within 8 cm of the nav mesh, be reachable from the agent
        // without a nav-mesh edge hit, and have a clear capsule corridor.
        return NavPoint(sidestep, out Vector3 recovered)
            && (sidestep - recovered).sqrMagnitude < 0.08f * 0.08f
            && !NavMesh.Raycast(agent.nextPosition, recovered,
                out _, Query)
            && CapsuleCorridorClear(direction, 0.16f, out _,
                default);
    }

    private bool TryCenterCapsulePassage(Vector3 root, ref Vector3 direction)
    {
        // The authored side reports the offset to the passage center, or declines centering.
        if (!authored.TryPassageCentering(root, out Vector3 offset))
            return false;
        Vector3 axis = authored.PassageAxis;
        Vector3 lateral = Vector3.Cross(Vector3.up, axis);
        // A pinned body is slow, touched a jamb within two fixed steps, and has a jamb normal
        // mostly sideways (lateral component above 0.45).
        bool jambPinned = ActualSpeed < 0.2f && capsuleJambContact
            && Time.fixedTimeAsDouble - capsuleJambAt
                <= Time.fixedDeltaTime * 2f
            && Mathf.Abs(Vector3.Dot(capsuleJambNormal, lateral)) > 0.45f;
        // A pinned body gets an extra 9 cm push along the jamb normal's lateral side.
        if (jambPinned)
            offset += lateral * (
                0.09f
                * Mathf.Sign(Vector3.Dot(capsuleJambNormal, lateral)));
        // The offset is scaled by 5, or 8 when pinned, clamped to length 1 and added to the axis.
        // A 0.1 m offset adds 0.5 sideways before normalizing.
        Vector3 center = (axis + Vector3.ClampMagnitude(
            offset * (jambPinned ? 8f : 5f), 1f)).normalized;
        Vector3 probe = root
            + center * 0.12f;
        // A 0.12 m probe along the new heading must sit within 8 cm of the nav mesh and be
        // reachable from the agent, or the direction is left unchanged.
        if (!NavPoint(probe, out Vector3 centered)
            || (probe - centered).sqrMagnitude >= 0.08f * 0.08f
            || NavMesh.Raycast(agent.nextPosition, centered, out _, Query))
            return false;
        direction = center;
        return true;
    }

    /// Requests a door break while the strike target still obstructs and the
    /// door progress allows it, then destroys the hinge.
    internal bool CommitDoorStrike(
        ObruchnikNavigationAdapter.DoorStrikeTarget target, double now)
    {
        // Both the obstruction check and the break request must succeed before anything changes.
        if (!DoorStrikeObstruction(target, out string shape, out Vector3 normal)
            || !doorProgress.TryRequestBreak(target.Id, now))
            return false;
        // Door pushing waits 1.25 s, and goalValid is cleared so the route goal is rebuilt after
        // the hinge is gone.
        doorPushAt = now + 1.25;
        goalValid = false;
        if (ObruchnikDiagnostics.Enabled)
            ObruchnikDiagnostics.DoorPush(bridge, target.Shape, target.WasHeld, true);
        target.Hinge.DestroyHinge();
        return true;
    }

    internal void ResumeAfterDoorStrike(
        ObruchnikNavigationAdapter.DoorStrikeTarget target, bool hit,
        double now)
    {
        // A strike that missed lets the door progress try opening again.
        if (!hit) doorProgress.RetryOpening(target.Id, now);
        ResumeAfterStandingStrike();
    }

    private void HoldDoorStrikeSupport()
    {
        // Zeroing driveSpeed makes motion ramp up from rest after the strike. Rotation follows the
        // combat hold.
        driveSpeed = 0;
        holdRotation = bridge.combat.HoldRotation;
        if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
        StopMotor();
        // Sole contacts are probed with a 0.04 m tolerance, and the measured support drives
        // MaintainSupport.
        GroundSupports = ProbeSoles(out float support, 0.04f);
        MaintainSupport(support, 1);
    }

    private void RememberGaitRoot()
    {
        // Stores body position, transform rotation and the time; RestoreRejectedGaitRoot only
        // accepts this record for 0.1 s.
        acceptedGaitRoot = true;
        gaitRoot = bridge.poses.body.position;
        gaitHeading = transform.rotation;
        gaitAcceptedAt = Time.timeAsDouble;
    }

    /// Rolls the body back to the last accepted gait root when, shortly after
    /// acceptance in narrow mode, the current pose has lost support or
    /// clearance and the saved root is floored and clear.
    private bool RestoreRejectedGaitRoot()
    {
        // Rollback needs a fresh accepted root in narrow mode, outside fixture mode and while
        // combat does not own the pose.
        if (!acceptedGaitRoot || fixtureMode || !authored
            || !authored.NarrowMode
            || (bridge.combat && bridge.combat.OwnsPose)
            || Time.timeAsDouble - gaitAcceptedAt > 0.1) return false;
        var body = bridge.poses.body;
        var root = body.position;
        var rootRotation = transform.rotation;
        var rejectedVelocity = body.velocity;
        Vector3 correction = root - gaitRoot;
        // Only small corrections are undone: at most 0.35 m, 0.08 m vertically and 12 degrees of
        // heading.
        if (correction.sqrMagnitude > 0.35f * 0.35f
            || Mathf.Abs(correction.y) > 0.08f
            || Quaternion.Angle(rootRotation, gaitHeading) > 12) return false;
        // A pose that still has two or more soles, floor and clearance is kept as it is.
        if (ProbeSoles(out _, 0.015f) >= 2
            && TryPursuitFloor(root, out _) && bridge.poses.Clear(0.012f, false)
            && RecoverySkinClear()) return false;
        // The transform moves first and physics transforms are synced, so the floor and clearance
        // checks see the saved root.
        transform.SetPositionAndRotation(gaitRoot, gaitHeading);
        Physics.SyncTransforms();
        // If the saved root is not floored or clear, the transform is put back and physics synced
        // again.
        if (!TryPursuitFloor(gaitRoot, out float floorY)
            || !bridge.poses.Clear(0.012f, false) || !RecoverySkinClear())
        {
            transform.SetPositionAndRotation(root, rootRotation);
            Physics.SyncTransforms();
            return false;
        }
        body.position = gaitRoot; body.rotation = gaitHeading;
        // Horizontal and upward velocity are dropped and only a downward fall speed remains.
        body.velocity = new Vector3(0, Mathf.Min(0, body.velocity.y), 0);
        body.angularVelocity = Vector3.zero;
        QueueRollbackSupportCorrection(body, floorY);
        holdRotation = gaitHeading; lastBody = gaitRoot;
        authored.ReconcileRejectedRoot(gaitRoot, correction);
        SyncAgent();
        // The rollback log is throttled to once per 0.5 s.
        if (Time.timeAsDouble >= gaitRollbackLogAt)
        {
            gaitRollbackLogAt = Time.timeAsDouble + .5;
            if (ObruchnikDiagnostics.Enabled)
                ObruchnikDiagnostics.Recovery(bridge, "rejected-gait",
                    "root-and-pose-restored", 0, root, gaitRoot,
                    null, rejectedVelocity, body.velocity,
                    SupportAcceleration);
        }
        return true;
    }

    private void ResetRecoveryPoses(int boneCount)
    {
        nextSupportedPose = supportedPoseCount = 0;
        recoveryMoveAt = 0;
        acceptedGaitRoot = false;
        // Counters are reset in every mode, but fixture mode leaves the pose buffer untouched.
        if (fixtureMode) return;
        for (int i = 0; i < supportedPoses.Length; i++)
            supportedPoses[i] = new SupportedPose(boneCount);
    }

    /// The authoritative root saver. Ground support, upright locomotion,
    /// authored poses, floor and clearance all agree before this copy
    /// becomes current.
    private void RememberRecoveryPose()
    {
        // Only an upright (within 10 degrees), ready, two-sole pose that combat does not want
        // stopped is recorded.
        if (fixtureMode || GroundSupports < 2
            || bridge.poses.State != PhysicalPoseState.Ready
            || (bridge.combat && bridge.combat.WantsStop)
            || Vector3.Angle(transform.up, Vector3.up)
                > 10f) return;
        Vector3 root = bridge.poses.body.position;
        // The newest entry is the slot just before nextSupportedPose. With next at 0 it is the
        // last slot.
        var newest = supportedPoses[(nextSupportedPose
            + supportedPoses.Length - 1) % supportedPoses.Length];
        bool atRecoveryCadence = supportedPoseCount > 0;
        // A new pose is only recorded 0.45 m or more from the newest one.
        if (atRecoveryCadence
            && (root - newest.Position).sqrMagnitude
                < 0.45f * 0.45f)
            return;
        // The root must lie within 0.1 m of the pursuit floor, with pose and skin clearance.
        if (!TryPursuitFloor(root, out float floorY)
            || Mathf.Abs(root.y - floorY) > 0.1f
            || !bridge.poses.Clear(0.012f, false)
            || !RecoverySkinClear()) return;
        // The oldest slot is overwritten in place, and the count stops at the buffer length.
        var pose = supportedPoses[nextSupportedPose];
        pose.Position = root;
        pose.Rotation = transform.rotation;
        CopyFootingBones(pose.Bones, pose.Rotations, true);
        nextSupportedPose = (nextSupportedPose + 1) % supportedPoses.Length;
        supportedPoseCount = Mathf.Min(supportedPoseCount + 1,
            supportedPoses.Length);
    }

    /// Skin clearance with the guard's masks switched to the pose solid and
    /// support masks and no pursuit support, restored afterwards.
    private bool RecoverySkinClear()
    {
        // The guard's masks are swapped to the pose solid and support masks for one query, and the
        // finally block restores them even if the query throws.
        var guard = bridge.poses.walker.guard;
        LayerMask previous = guard.terrainMask;
        LayerMask previousTurning = guard.TurningSupportMask;
        LayerMask previousPursuit = guard.PursuitSupportMask;
        guard.terrainMask = bridge.poses.solidMask;
        guard.TurningSupportMask = bridge.poses.supportMask;
        guard.PursuitSupportMask = 0;
        try
        {
            return guard.Clear();
        }
        finally
        {
            guard.terrainMask = previous;
            guard.TurningSupportMask = previousTurning;
            guard.PursuitSupportMask = previousPursuit;
        }
    }

    /// <summary>
    /// Bone i maps to array index i, so both arrays need at least as many entries as there are
    /// bindings.
    /// </summary>
    private void CopyFootingBones(Vector3[] positions, Quaternion[] rotations,
                                  bool save)
    {
        var bindings = bridge.poses.rig.source.bindings;
        for (int i = 0; i < bindings.Length; i++)
        {
            var bone = bindings[i].bone;
            if (save)
            {
                positions[i] = bone.localPosition;
                rotations[i] = bone.localRotation;
            }
            else bone.SetLocalPositionAndRotation(positions[i], rotations[i]);
        }
    }

    /// Counts the repath requests made for the supported-route stance check.
    internal int SupportedRouteRepaths { get; private set; }

    /// <summary>
    /// Returns false under any of these gates before probing, so no probe runs for an unowned,
    /// held, grabbed or off-mesh body.
    /// </summary>
    internal bool HasCheckedSupportedRouteStance()
    {
        if (!Initialized || fixtureMode || !Authority
            || bridge.poses.State != PhysicalPoseState.Ready
            || !agent || !agent.enabled || !agent.isOnNavMesh
            || MissingLocalNavMesh || bridge.NativeHeld
            || bridge.NativeGrabberCount > 0) return false;
        int directionDepth;
        int contacts = ProbeSoleContacts(out _, 0.015f,
            out directionDepth);
        // Two contacts also count when authored stride support is checked and the current block
        // reason starts with "carried-skin:".
        bool activeShield = contacts == 2 && authored
            && authored.HasCheckedStrideSupport(directionDepth)
            && BlockReason is { } reason
            && reason.StartsWith("carried-skin:", StringComparison.Ordinal);
        // Four sole contacts or that case, plus skin clearance, count as a checked stance.
        return (contacts == 4 || activeShield)
            && RecoverySkinClear();
    }

    internal bool RequestSupportedRouteRepath()
    {
        // A repath is refused while a progress task, body corridor or path computation is in
        // flight.
        if (progressTask != 0 || BodyCorridorActive || agent.pathPending)
            return false;
        // Invalidating the goal makes the route be rebuilt, and the counter records each accepted
        // request.
        goalValid = false;
        SupportedRouteRepaths++;
        return true;
    }

    internal bool TryWalkToPreviousSupport(double now)
    {
        if (detourBacktrackUsed || now < detourBacktrackProbeAt || BodyCorridorActive
            || progressTask != 0
            || now < detourUntil || agent.pathPending || !agent.hasPath
            || !authored.NarrowMode || !authored.FurnitureFold
            || !authored.BodyCorridorPoseReady(out _)) return false;
        // The next probe is pushed back 0.75 s before any candidate is tried, so a failed search
        // is also throttled.
        detourBacktrackProbeAt = now + .75;
        Vector3 root = bridge.poses.body.position;
        Vector3 corner = agent.steeringTarget;
        Vector3 route = Vector3.ProjectOnPlane(corner - root,
            Vector3.up).normalized;
        // A zero vector stays zero when normalized, so the 0.5 threshold rejects a corner directly
        // above or at the root.
        if (route.sqrMagnitude < .5f
            || !NavPoint(corner, out Vector3 routeDestination)) return false;
        // The lane probes may overwrite these diagnostics and the guard's blocking collider; the
        // finally block restores them.
        var saved = (BlockReason, DiagnosticCapsuleObstacle,
            bridge.poses.walker.guard.BlockingCollider);
        try
        {
            // Poses are tried newest first, walking back through the ring buffer.
            for (int age = 1; age <= supportedPoseCount; age++)
            {
                var pose = supportedPoses[(nextSupportedPose
                    + supportedPoses.Length - age) % supportedPoses.Length];
                Vector3 offset = Vector3.ProjectOnPlane(pose.Position - root,
                    Vector3.up);
                float distance = offset.magnitude;
                // Candidates must lie 0.25 to 0.9 m away on the plane and within 0.12 m in height.
                if (distance < .25f || distance > .9f
                    || Mathf.Abs(pose.Position.y - root.y) > .12f) continue;
                Vector3 laneRoute = offset / distance;
                // A pose more or less ahead along the route (dot above 0.35) is not a backtrack
                // and is skipped. Detour memory, a level capsule lane and a nav-mesh point within
                // 0.1 m must also agree.
                if (Vector3.Dot(laneRoute, route) > .35f
                    || !detourMemory.Allows(now, Point(root), Point(pose.Position))
                    || !TryLevelCapsuleLane(root, laneRoute, distance,
                        out Vector3 lane)
                    || !NavPoint(lane, out Vector3 laneDestination)
                    || (lane - laneDestination).sqrMagnitude > .01f) continue;
                // The lane end must reconnect to the route corner, and a body corridor step must
                // preview clear.
                if (!BodyLaneReconnects(laneDestination, routeDestination)
                    || !PreviewBodyCorridorStep(laneRoute,
                        transform.rotation, out _, .06f)) continue;
                // The first valid pose starts a 4 s body corridor, and the backtrack flag keeps it
                // to a single use.
                detourBacktrackUsed = true;
                corridorRoot = root; corridorEnd = lane;
                corridorCorner = corner; corridorDirection = laneRoute;
                corridorRoute = route; corridorHeading = transform.rotation;
                corridorUntil = now + 4;
                corridorProgress.Begin(now,
                    4);
                BodyCorridorProgress = 0;
                BodyCorridorChoices++;
                BodyCorridorEndReason = null;
                corridorPoseHeld = false;
                TraceBodyCorridor("history-backtrack", null);
                return true;
            }
            return false;
        }
        finally
        {
            (BlockReason, DiagnosticCapsuleObstacle,
                bridge.poses.walker.guard.BlockingCollider) = saved;
        }
    }

    /// <summary>
    /// Recovery needs authority outside fixture mode, no owning three-support or trajectory abort
    /// unless the pose is not ready, either a stored pose or a ready pose, no stun start and no
    /// combat stop request.
    /// </summary>
    internal bool CanAttemptFootingRecovery =>
        Initialized && !fixtureMode && Authority
        && (!authored
            || (!authored.BodyThreeSupportOwns && !authored.BodyTrajectoryAbortActive)
            || bridge.poses.State != PhysicalPoseState.Ready)
        && (supportedPoseCount > 0
            || bridge.poses.State == PhysicalPoseState.Ready)
        && bridge.enemy.CurrentState != EnemyState.StunnedInit
        && (!bridge.combat || !bridge.combat.WantsStop);
}
