/*
 * Runs one navigation step for the adapter: it measures planar body speed, refreshes player
 * observations and door-push progress, ticks the mind, and mirrors the mind's state and target
 * onto the game's enemy. It then tries a fixed sequence of movement branches: suspended, pose
 * retry, combat, settling, drop retreat, no destination, off-navmesh, linked passage exit, pending
 * path, capsule stairs, capsule or native body routes, and finally the legacy gait that moves the
 * follow target directly. The first branch that applies returns, usually after labelling itself in
 * NavigationDispatch. Fields such as lastBody, GroundSupports, holdRotation, driveSpeed, goal and
 * the various timers carry state from one tick to the next. BlockedFoldedStep, TryPursuitTurnStep
 * and CancelDetour are helpers for the blocked, turning and suspended cases.
 */
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.AI;
namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>One navigation decision: read noise and sight, refresh the destination, drive pose.</summary>
        public void TickNavigation(float dt)
        {
            // These per-tick diagnostics are cleared first; "observe" remains the label only if an
            // early return happens before any branch sets its own.
            NavigationDispatch = "observe";
            DiagnosticCapsuleObstacle = null;
            terrainSupport = null;
            double now = Time.timeAsDouble;
            Rigidbody body = bridge.poses.body;
            Vector3 root = body.position;
            // Speed is the horizontal displacement since the previous tick divided by dt, floored
            // at 1 ms so it cannot divide by zero; for example 0.03 m over dt 0.02 gives 1.5 m/s.
            Vector2 delta = new(root.x - lastBody.x, root.z - lastBody.z);
            ActualSpeed = delta.magnitude / Mathf.Max(0.001f, dt);
            lastBody = root;
            // The grounded reading uses the supports counted during the previous tick (two or more
            // soles). The counter is then zeroed so that this tick's probes recount it.
            bool bodyGrounded = GroundSupports >= 2;
            GroundSupports = 0;
            SupportAcceleration = 0f;
            // The body is treated as a passenger when the physical pose is not Ready or the spawn
            // grace window is still open.
            bool passenger = bridge.poses.State != PhysicalPoseState.Ready || now < spawnUntil;
            ObruchnikAutomaticCombat combat = bridge.combat;
            // Combat only takes over motion while its component exists and is active; otherwise
            // the value falls back to Navigation.
            CombatMotionControl combatMotion = combat && combat.isActiveAndEnabled ? combat.MotionControl : CombatMotionControl.Navigation;
            SetContacts(!passenger && !bridge.Dead);
            // Players are observed at most every 0.1 s rather than every tick, and never in
            // fixture mode.
            if (!fixtureMode && now >= pollAt) { ObservePlayers(); pollAt = now + 0.1; }
            // A remembered door counts only while both its body and its hinge still exist;
            // otherwise the id is 0 and the door work below is skipped.
            int doorId = lastPushedDoor && lastPushedHinge ? lastPushedDoor.GetInstanceID() : 0;
            // Moving more than 3 m (9 is 3 squared) from the pushed door drops all door memory,
            // including the brake window.
            if (doorId != 0 && (lastPushedDoor.position - root).sqrMagnitude > 9f)
            {
                doorProgress.Reset(); lastPushedDoor = null; lastPushedHinge = null; lastPushedGrab = null; doorBrakeUntil = 0; doorId = 0;
            }
            if (doorId != 0)
            {
                // The swing is braked only while the body is not a passenger, the brake window is
                // still open, the grab object is alive and no player holds it; a null grabber list
                // compares as not greater than zero.
                if (!passenger && now < doorBrakeUntil && lastPushedGrab && !lastPushedGrab.dead && !(lastPushedGrab.playerGrabbing?.Count > 0))
                    ObruchnikDoorPush.BrakeOpening(lastPushedDoor, lastPushedHinge, dt);
                ObserveDoorOpening(doorId, lastPushedHinge.angle, now);
            }
            // Door progress only holds the mind in place while chasing or searching.
            bool doorPushing = doorProgress.Working(doorId, now)
                && (Mind.State == MindState.Chase || Mind.State == MindState.Search);
            // The flag passed before bodyGrounded is true whenever something other than the path
            // should keep the body where it is: door pushing, holding attack range while
            // unblocked, an inspection window, combat owning motion, or an authored terrain step
            // still in progress.
            Mind.Tick(now, Point(root), observations, true, passenger, bridge.Dead,
                doorPushing || (holdingAttackRange && !Blocked) || now < inspectUntil || combatMotion != CombatMotionControl.Navigation
                    || (authored && !bridge.poses.MovementCapsule && authored.TerrainMode
                        && authored.TerrainStepInProgress && !authored.TerrainStepTimedOut && !Blocked), bodyGrounded);
            // holdingAttackRange is a one-tick flag: Mind.Tick consumes it above, and the legacy
            // gait branch recomputes it further down.
            holdingAttackRange = false;
            ExploreLastSeenExits(root, now);
            // The uint cast passes only combat motion values 0 and 1, which also excludes negative
            // values; value 1 overlaps the first value the combat branch handles below.
            if (!passenger && !bridge.Dead && (uint)combatMotion <= 1) InvestigateDamage(root, now);
            if (!fixtureMode && bridge.enemy.CurrentState == EnemyState.Despawn)
            {
                // The enemy was despawned underneath us.
                Mind.Leave();
                // Despawn is forwarded only when the body is not already dead.
                if (despawn && !bridge.Dead) despawn.Despawn();
                return;
            }
            // Reactions fire once per state change, because previous records the last state that
            // was handled.
            if (Mind.State != previous)
            {
                if (Mind.State == MindState.Chase)
                {
                    bridge.poses.reactions.Notice(now);
                    if (!fixtureMode) Debug.Log("Obruchnik acquired a player target.");
                }
                else if (Mind.State == MindState.Search) bridge.poses.reactions.TargetLost(now);
                previous = Mind.State;
            }
            // In Idle, a new roam point is chosen at most every 2 seconds.
            if (Mind.State == MindState.Idle && !fixtureMode && now >= roamAt) { roamAt = now + 2; ChooseRoamPoint(root); }
            // While leaving, the parent's SpawnedTimer is pinned to zero on every tick.
            if (Mind.State == MindState.Leave && !fixtureMode) parent.SpawnedTimer = 0f;
            // The game's own reactions key off the target instead of being reimplemented here.
            // The attribution is the player's Photon view ID, resolved from the avatar the mind memorised.
            if (!fixtureMode)
            {
                // The loop keeps the last avatar whose observation id matches; a target of 0 means
                // none, so it never matches. observations must have at least as many entries as
                // avatars.
                PlayerAvatar owner = null;
                for (int i = 0; i < avatars.Length; i++)
                    if (observations[i].id == Mind.Target && Mind.Target != 0) owner = avatars[i];
                // When there is no owner, the enemy receives view ID 0 and a null avatar.
                targetId(bridge.enemy, owner ? owner.photonView.ViewID : 0);
                targetAvatar(bridge.enemy, owner);
                // Chase also restarts the chase timer. Passenger and Leave states leave the enemy
                // state untouched, Search and Investigate map to Investigate, and anything else
                // maps to Roaming.
                if (Mind.State == MindState.Chase) { bridge.enemy.CurrentState = EnemyState.Chase; bridge.enemy.SetChaseTimer(); }
                else if (!passenger && Mind.State != MindState.Leave)
                    bridge.enemy.CurrentState = Mind.State == MindState.Search || Mind.State == MindState.Investigate ? EnemyState.Investigate : EnemyState.Roaming;
            }
            // This branch stops all travel, detours, drop retreats and door progress without
            // calling Pose.
            if (passenger || bridge.Dead)
            {
                NavigationDispatch = "suspended";
                CancelDetour();
                EndDropRetreat();
                doorProgress.Reset();
                Stop();
                // The authored body owns position and support while captive or downed.
                if (!bridge.Dead && bridge.poses.State == PhysicalPoseState.Ready)
                {
                    // Probing the soles here keeps GroundSupports current, so next tick's
                    // bodyGrounded reading is valid even while suspended.
                    GroundSupports = ProbeSoles(out float supportY);
                    MaintainSupport(supportY, 1);
                    RememberRecoveryPose();
                }
                return;
            }
            // The body can still carry too much momentum when pose becomes authoritative again.
            if (authored && now < retryPoseAt)
            {
                // The motor is stopped and support maintained until retryPoseAt, so that leftover
                // momentum can die down before the path drives the body again.
                NavigationDispatch = "pose-retry";
                StopMotor();
                GroundSupports = ProbeSoles(out float retrySupportY);
                MaintainSupport(retrySupportY, 1);
                return;
            }
            // Combat motion values 1 and 2, plus StopWithGait, stop the path and let the combat
            // component set rotation and gait.
            if ((uint)(combatMotion - 1) <= 1 || combatMotion == CombatMotionControl.StopWithGait)
            {
                NavigationDispatch = "combat:" + combatMotion;
                // A door strike returns before Stop, so path state is kept while the strike holds
                // support.
                if (combat.DoorStrikeActive) { HoldDoorStrikeSupport(); return; }
                Stop();
                holdRotation = combat.HoldRotation;
                if (combatMotion == CombatMotionControl.FullBody)
                {
                    // FullBody pins the native follow target to the combat's frozen origin and
                    // rotation and suspends the authored foot source.
                    authored?.SuspendBodyFootSource();
                    StopMotor();
                    bridge.nativeBody.followTarget.SetPositionAndRotation(combat.FrozenOrigin, holdRotation);
                    CombatSupport();
                    return;
                }
                // Whether the body is spinning is read before planning, so a turn already in
                // progress keeps its own turn rotation instead of the combat hold rotation.
                bool spinning = authored && authored.Turning;
                if (authored && authored.CapsuleGait)
                {
                    int surface = -1;
                    // Sole contacts are probed for a surface index only while braking for a drop
                    // and nearly stopped (0.1 m/s or less); otherwise the surface stays -1.
                    if (combatMotion == CombatMotionControl.BrakeForDrop && ActualSpeed <= 0.1f) ProbeSoleContacts(out float heightAdvantage, 0.015f, out surface);
                    authored.PlanCapsuleGait(dt, 0f, false, default, surface);
                }
                else if (authored && authored.BodyFollowing && authored.NarrowMode)
                {
                    // Narrow body-following gets a zero foot offset and the current rotation, then
                    // plans at zero speed.
                    authored.SetBodyFootPlan(Vector3.zero, transform.rotation);
                    authored.PlanBodyFollowing(dt, 0f);
                }
                else if (authored) authored.Plan(dt, 0f, transform.forward, false);
                if (spinning) holdRotation = authored.TurnRotation;
                StopMotor();
                Pose(dt);
                return;
            }
            if (authored && (retryFlatPose || now < settleUntil))
            {
                NavigationDispatch = "pose-settle";
                // Once a flat-pose retry is pending, the body is slower than 0.08 m/s and the
                // settle window has ended, the stance is rebased and a further 0.2 s settle
                // begins.
                if (retryFlatPose && ActualSpeed < 0.08f && now >= settleUntil)
                {
                    retryFlatPose = false;
                    settleUntil = now + 0.2;
                    // Only the yaw is kept, so the rebased stance holds no pitch or roll.
                    holdRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                    authored.RebaseFlatStance();
                }
                Stop();
                StopMotor();
                authored.Plan(dt, 0f, transform.forward, false);
                Pose(dt);
                return;
            }
            // A drop retreat in progress outranks any destination.
            if (DriveDropRetreat(root, now, dt)) { NavigationDispatch = "drop-retreat"; return; }
            if (!Mind.HasDestination)
            {
                NavigationDispatch = "no-destination";
                // Without a destination the gait still plans at zero speed so that the pose keeps
                // updating.
                if (authored && authored.CapsuleGait) authored.PlanCapsuleGait(dt, 0f, false);
                else if (authored) authored.Plan(dt, 0f, transform.forward, false);
                Stop();
                StopMotor();
                Pose(dt);
                return;
            }
            // The agent is synced before its navmesh state is read. An agent that is disabled or
            // off the mesh, or a root with no nearby navmesh point, blocks the body.
            SyncAgent();
            if (!agent.enabled || !agent.isOnNavMesh || !NavPoint(root, out _))
            {
                Blocked = true;
                BlockReason = "no-current-navmesh";
                if (authored) authored.Plan(dt, 0f, transform.forward, false);
                Stop(); StopMotor(); Pose(dt); return;
            }
            Vector3 destination = Vector(Mind.Destination);
            // When the target sits behind low cover and the navmesh ray to the destination hits an
            // edge, the destination is swapped for an approach point built from that hit.
            bool nearLowCover = lowCoverTarget != 0 && lowCoverTarget == Mind.Target;
            if (nearLowCover && NavMesh.Raycast(agent.nextPosition, destination, out NavMeshHit coverHit, Query))
                destination = CoverApproach(root, destination, coverHit.position);
            Vector3 toDestination = Vector3.ProjectOnPlane(destination - root, Vector3.up);
            bool chasing = Mind.State == MindState.Chase;
            // Search also counts as pursuit when it is heading back to searchOrigin (within 0.1 m)
            // and the body is still more than 0.6 m away from it.
            bool pursuit = chasing
                || (Mind.State == MindState.Search && (destination - searchOrigin).sqrMagnitude < 0.01f && (root - searchOrigin).sqrMagnitude > 0.36f);
            // Path requests are throttled. A new path is requested only once the retry time has
            // passed and no path is pending, and then only if the goal has moved more than 0.25 m
            // (0.0625 is 0.25 squared) or the mind asks for a replan.
            if (now >= retryPathAt && !agent.pathPending)
            {
                if (!goalValid || (goal - destination).sqrMagnitude > 0.0625f || Mind.Replan)
                {
                    goal = destination;
                    goalValid = NavPoint(destination, out Vector3 endpoint) && agent.SetDestination(endpoint);
                    PathRequests++;
                    // A successful request waits 0.15 s before the next check, and a failed one
                    // waits 0.2 s.
                    retryPathAt = now + (goalValid ? 0.15 : 0.2);
                }
            }
            // A path the agent has finished computing but found invalid clears the goal and backs
            // off for 0.2 s.
            if (goalValid && !agent.pathPending && agent.pathStatus == NavMeshPathStatus.PathInvalid)
            {
                goalValid = false;
                retryPathAt = now + 0.2;
            }
            // The body waits when there is no valid goal, or when a path is still being computed
            // and no earlier path exists.
            bool waiting = !goalValid || (agent.pathPending && !agent.hasPath);
            // The is-pattern groups as Chase or Search. A linked passage exit is taken only while
            // a movement capsule and the authored body exist.
            if (!fixtureMode && bridge.poses.MovementCapsule && authored
                && Mind.State is MindState.Chase or MindState.Search
                && authored.TryGetLinkedPassageExit(out Vector3 mziExit))
            {
                // The exit is used when the body is waiting, or when the destination does not lie
                // at least 0.45 along the passage axis.
                if (waiting || Vector3.Dot(destination - root, authored.PassageAxis) < 0.45f)
                {
                    Vector3 mziRejoin = root + authored.PassageAxis * 0.12f;
                    if (NavPoint(mziRejoin, out Vector3 mziRouteRejoin))
                    {
                        Vector3 mziRejoinDelta = mziRejoin - mziRouteRejoin;
                        // The exit is taken only when a point 0.12 m further along the axis lands
                        // within 0.08 m of the navmesh (0.0064 is 0.08 squared) and that navmesh
                        // point can be reached by a navmesh ray.
                        if (mziRejoinDelta.sqrMagnitude < 0.0064f
                            && !NavMesh.Raycast(agent.nextPosition, mziRouteRejoin, out _, Query))
                        {
                            NavigationDispatch = "linked-frame-exit";
                            if (authored.CanUseCapsuleGait) DriveCapsuleRoute(root, mziExit, mziExit - root, pursuit, false, dt, now, false);
                            else DriveNativeBodyRoute(root, mziExit, mziExit - root, pursuit, false, dt, now);
                            RecordBodyRouteDecision();
                            return;
                        }
                    }
                }
            }
            if (waiting)
            {
                NavigationDispatch = "path-pending";
                // While waiting, the body plans whichever gait is active at zero speed and stops
                // the motor, so it stands instead of drifting.
                if (!fixtureMode && bridge.poses.MovementCapsule && authored && authored.CapsuleGait) authored.PlanCapsuleGait(dt, 0f, pursuit);
                else if (!fixtureMode && bridge.poses.MovementCapsule && authored && authored.LinkedPassageApproach) authored.PlanBodyFollowing(dt, 0f);
                else if (!fixtureMode && chasing && authored && !authored.CompactMode) authored.PlanPursuit(dt, 0f, true);
                else if (authored) authored.Plan(dt, 0f, transform.forward, false);
                driveSpeed = 0f; StopMotor(); Pose(dt); return;
            }
            // Steering aims at the agent's next corner, flattened onto the ground plane.
            Vector3 steering = Vector3.ProjectOnPlane(agent.steeringTarget - root, Vector3.up);
            // Direct pursuit needs a chase, more than 0.1 m of horizontal distance, and a navmesh
            // ray to the target's navmesh point that hits nothing.
            bool directPursuit = !fixtureMode && chasing && toDestination.sqrMagnitude > 0.01f
                && NavPoint(destination, out Vector3 directEndpoint)
                && !NavMesh.Raycast(agent.nextPosition, directEndpoint, out _, Query);
            // A capsule body within 0.25 m of the target's height skips the extra clearance check;
            // other bodies also need to be outside compact mode and pass DirectPursuitClear.
            bool compactTerrainDirect = directPursuit && bridge.poses.MovementCapsule && authored
                && authored.CanUseCapsuleGait && Mathf.Abs(destination.y - root.y) < 0.25f;
            if (compactTerrainDirect) directPursuit = true;
            else directPursuit = directPursuit && !(authored && authored.CompactMode) && DirectPursuitClear(now, root, destination);
            // Only the non-capsule direct case replaces path steering with the straight line to
            // the destination.
            if (directPursuit && !compactTerrainDirect) steering = toDestination;
            bool terrainCapsule = bridge.poses.MovementCapsule;
            if (authored)
            {
                Vector3 passageFoot = BodyPassageNextSegment(root, steering, now);
                // No rise estimate is passed without a movement capsule or in fixture mode.
                float? passageRise = !terrainCapsule || fixtureMode ? null : CapsuleRouteRise(root, steering, passageFoot, destination);
                authored.SurveyTraversal(steering, dt, passageFoot, destination, passageRise);
            }
            if (terrainCapsule && authored && authored.TerrainMode && !fixtureMode)
            {
                NavigationDispatch = "capsule-stairs";
                EndBodyCorridor("stairs");
                CancelDetour();
                Vector3 travel = steering.normalized;
                Vector3 toward = Vector3.ProjectOnPlane(destination - root, Vector3.up).normalized;
                // A higher adjacent floor can surface beneath the authored body before navigation admits it.
                if (destination.y > root.y + 0.25f && toward.sqrMagnitude > 0.5f
                    && TryStairSurface(root + toward * 0.62f, out RaycastHit adjacent) && adjacent.point.y > root.y - 0.2f)
                    travel = toward;
                DriveCapsuleStairs(root, authored.PassageDirection(travel), destination, dt);
                return;
            }
            // Stair lift state is cleared in every branch except stairs.
            stairLift = null;
            if (!fixtureMode && terrainCapsule && authored)
            {
                if (authored.CanUseCapsuleGait) DriveCapsuleRoute(root, destination, steering, pursuit, directPursuit, dt, now, nearLowCover);
                else
                {
                    NavigationDispatch = "native-body";
                    DriveNativeBodyRoute(root, destination, steering, pursuit, directPursuit, dt, now);
                }
                RecordBodyRouteDecision();
                return;
            }
            NavigationDispatch = "legacy-gait";
            bool temporaryPose = !fixtureMode && authored && !authored.CompactMode;
            agent.isStopped = false;
            // Pursuit uses chaseSpeed, raised to at least PursuitSpeed under a temporary pose; all
            // other travel uses walkSpeed.
            float speed = pursuit ? (temporaryPose ? Mathf.Max(chaseSpeed, PursuitSpeed) : chaseSpeed) : walkSpeed;
            // Without an authored body, crossing the 2 m/s line requires a physical mode change.
            // That change is applied only when the body is stopped (below 0.05 m/s) with all feet
            // planted; until then the request holds the agent still and zeroes the target speed
            // further down.
            bool requestPhysicalMode = !authored && (speed > 2f) != (bridge.poses.walker.requestedSpeed > 2f);
            if (authored) bridge.poses.walker.requestedSpeed = speed;
            if (requestPhysicalMode && ActualSpeed < 0.05f && bridge.poses.walker.AllPlanted)
            {
                bridge.poses.walker.ChangePhysicalMode(speed);
                requestPhysicalMode = false;
            }
            // A footstep reads differently at either speed, so each keeps its own register rather than sharing a cap.
            if (authored ? authored.OnSteps : bridge.poses.walker.OnSteps)
                speed = Mathf.Min(speed, speed > 2f ? 1.8f : 0.9f);
            if (authored && authored.CompactMode) speed = Mathf.Min(speed, authored.CompactTravelSpeed);
            agent.speed = speed;
            if (nativeNavigation) nativeNavigation.OverrideAgent(speed, 8f, 0.2f);
            if (temporaryPose)
            {
                bridge.nativeBody.OverrideFollowPosition(0.2f, speed, 30f);
                bridge.nativeBody.OverrideFollowRotation(0.2f, 15f);
            }
            // With a clear view on level ground, speed ramps down near the target at 3.5 per metre
            // beyond StandOff; 0.2 m beyond it gives a 0.7 cap, and at or inside it gives 0.
            if (terrainCapsule && directPursuit && Mind.TargetVisible && Mathf.Abs(destination.y - root.y) < 0.35f
                && !(authored && authored.NarrowMode) && now >= detourUntil)
            {
                float distance = toDestination.magnitude;
                speed = Mathf.Min(speed, Mathf.Max(0f, (distance - ObruchnikStandingReach.StandOff) * 3.5f));
                // Being within 1.55 m marks attack range for the next Mind.Tick.
                holdingAttackRange = distance <= 1.5500001f;
            }
            // The body counts as arrived when the corner is within 0.1 m or the destination within
            // 0.35 m. A partial path at that point probes for a door in the way.
            if (steering.sqrMagnitude < 0.01f || Vector3.Distance(root, destination) < 0.35f)
            {
                if (agent.pathStatus == NavMeshPathStatus.PathPartial)
                    ProbeDoorAhead(root, destination - root, 1.6f, true);
                agent.isStopped = true;
                if (temporaryPose) authored.PlanPursuit(dt, 0f, true);
                else if (authored) authored.Plan(dt, 0f, transform.forward, false);
                driveSpeed = 0f; StopMotor(); Pose(dt); return;
            }
            steering.Normalize();
            Vector3 clearanceDirection = steering;
            // clearanceDirection keeps the unbent path direction for door probes, while steering
            // may be bent by the passage.
            if (authored) steering = authored.PassageDirection(steering);
            bool routeDetour = terrainCapsule && !fixtureMode;
            Vector3 detourDirection = default;
            bool detouring = routeDetour && TryFollowDetour(root, now, out detourDirection, false);
            // When the passage is too small and no detour is already running, the body probes for
            // a door and tries a new detour. A fresh detour is skipped while a door opening is
            // still in progress, so the door gets time to move.
            if (authored && authored.PassageTooSmall && !detouring)
            {
                ProbeDoorAhead(root, clearanceDirection, 1.6f, true);
                Collider doorwayObstacle = FirstObstacle(root + Vector3.up * 1.1f, clearanceDirection, 1.6f);
                bool doorOpening = lastPushedDoor
                    && doorProgress.Working(lastPushedDoor.GetInstanceID(), now);
                detouring = routeDetour && !doorOpening && now >= detourAttemptAt
                    && TryPursuitDetour(root, clearanceDirection, doorwayObstacle, now, out detourDirection, false);
                if (!detouring)
                {
                    Blocked = true; BlockReason = "narrow-too-small";
                    agent.isStopped = true;
                    authored.Plan(dt, 0f, transform.forward, false);
                    driveSpeed = 0f; StopMotor(); Pose(dt); return;
                }
            }
            if (detouring)
            {
                steering = detourDirection;
                speed = Mathf.Min(speed, 1.8f);
            }
            // Clearance grows with speed. At 2 m/s with dt 0.02 the sum is 0.12 + 0.167 + 0.025 =
            // 0.31, so the 0.4 floor wins; at 4 m/s it is 0.93.
            float clearance = Mathf.Max(authored && authored.CompactMode ? 0.06f : 0.4f, ActualSpeed * dt * 3.0f + ActualSpeed * ActualSpeed / 24f + 0.025f);
            // While holding attack range, the corridor is checked up to the capsule surface
            // nearest the target.
            if (holdingAttackRange) clearance = Mathf.Max(clearance, toDestination.magnitude - bridge.poses.MovementCapsule.radius);
            Collider hitCollider = null;
            Blocked = (speed > 0.01f || holdingAttackRange) && !CorridorClear(steering, clearance, out hitCollider);
            // If the authored body can fold beside the obstacle, it stands and folds instead of
            // pushing or detouring.
            if (Blocked && !DiagnosticCapsuleObstacle && authored && authored.FoldBesideObstacle(hitCollider))
            {
                driveSpeed = 0f; StopMotor(); authored.Plan(dt, 0f, transform.forward, false); Pose(dt); return;
            }
            bool door = Blocked && TryPushDoor(hitCollider, clearanceDirection, false, true);
            // A detour is not attempted while the blocker is the door already being pushed and
            // that push is still making progress.
            bool existingDoorWork = Blocked && hitCollider && lastPushedDoor && hitCollider.attachedRigidbody == lastPushedDoor
                && doorProgress.Working(lastPushedDoor.GetInstanceID(), now);
            if (routeDetour && Blocked && !existingDoorWork && now >= detourAttemptAt && TryPursuitDetour(root, steering,
                    hitCollider, now, out detourDirection, false))
            {
                // A successful detour clears the block and the attack hold and caps speed at 1.8.
                steering = detourDirection; speed = holdingAttackRange ? 1.8f : Mathf.Min(speed, 1.8f);
                holdingAttackRange = false; Blocked = false;
                detouring = true;
            }
            if (Blocked && !door) ProbeDoorAhead(root, clearanceDirection, 1.6f, false);
            if (holdingAttackRange && !Blocked)
                ProbeDoorAhead(root, clearanceDirection, Mathf.Min(1.6f, toDestination.magnitude), false);
            // While detouring, the body keeps its current facing and moves sideways.
            Vector3 facing = detouring ? transform.forward : authored ? authored.FacingDirection(steering) : steering;
            float error = Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), facing);
            Quaternion target = Quaternion.LookRotation(facing);
            // Turn rates in degrees per second are 150 under a temporary pose, 90 while chasing
            // and 60 otherwise.
            Quaternion spin = Quaternion.RotateTowards(Quaternion.Euler(0f, transform.eulerAngles.y, 0f), target,
                dt * (temporaryPose ? 150f : chasing ? 90f : 60f));
            string turnBlocker = null;
            // A moving turn is allowed only when the swept rotation is clear, and then only while
            // chasing, in narrow mode, or within 30 degrees of error.
            bool clearedTurn = authored && !authored.TerrainMode && (temporaryPose || !authored.Turning)
                && (chasing || authored.NarrowMode || error <= 30f) && MovingTurnClear(spin, out turnBlocker);
            // A path arc steers in motion while its error is modest; a larger change still pivots in place.
            bool clearTurn = !temporaryPose && !clearedTurn && error > (authored && authored.TerrainMode ? 20f : 6f);
            // Under a temporary pose, speed falls linearly from full at 45 degrees of error to
            // zero at 110; for example, 77.5 degrees gives half speed.
            if (temporaryPose) speed *= 1f - Mathf.InverseLerp(45f, 110f, error);
            else if (authored && authored.NarrowMode && clearedTurn) speed *= 1f - Mathf.InverseLerp(10f, 35f, error);
            else if (clearedTurn && error > 50f)
                speed = Mathf.Min(speed, walkSpeed);
            if (authored && !authored.Turning && clearTurn)
            {
                Vector2 held = new(body.velocity.x, body.velocity.z);
                // A pivot with no horizontal velocity and no clear turn probes for doors and for a
                // backward detour, then takes at most a short folded step instead of waiting
                // forever.
                if (held.magnitude <= 0.05f && !TurnClear(facing))
                {
                    // When the held pivot has no usable advance it becomes a blocker, not a deadlock.
                    ProbeDoorAhead(root, clearanceDirection, 1.6f, false);
                    if (routeDetour && now >= detourAttemptAt) TryPursuitDetour(root, -transform.forward, null, now, out _, false);
                    Blocked = true;
                    agent.isStopped = true;
                    authored.Plan(dt, BlockedFoldedStep(root, now), transform.forward, true);
                    driveSpeed = 0f; StopMotor(); Pose(dt); return;
                }
            }
            bool turning, holdTranslation;
            if (temporaryPose)
            {
                turning = false;
                holdTranslation = !clearedTurn && error > 45f;
            }
            else if (authored)
            {
                // The plan follows the swept rotation when a moving turn is allowed, and otherwise
                // the raw facing.
                authored.Plan(dt, speed, clearedTurn ? spin * Vector3.forward : facing, clearedTurn);
                turning = authored.Turning;
                holdTranslation = !authored.CanTranslate;
            }
            else
            {
                // pendingPivot latches once a pivot starts. After the pivot ends, translation
                // stays held until the walker, stopped, confirms its physical heading.
                turning = error > 3f;
                if (turning) pendingPivot = true;
                holdTranslation = pendingPivot && !turning;
                if (holdTranslation && ActualSpeed < 0.05f && bridge.poses.walker.PreparePhysicalHeading())
                {
                    pendingPivot = false;
                    holdTranslation = false;
                }
            }
            // Terrain mode holds translation while any heading error above 3 degrees remains, or
            // while a non-capsule body's terrain advance is not ready.
            if (authored && authored.TerrainMode && (!terrainCapsule && !authored.TerrainAdvanceReady || error > 3f))
                holdTranslation = true;
            if (temporaryPose)
            {
                // Holding attack range cancels any running turn step.
                if (holdingAttackRange) turnStepUntil = 0;
                if (!holdingAttackRange && !door && (holdTranslation || turnStepUntil > now)
                    && TryPursuitTurnStep(root, facing, holdTranslation, now, out Vector3 turnStep))
                {
                    steering = turnStep;
                    speed = Mathf.Min(chaseSpeed, 1.35f);
                    Blocked = false; clearedTurn = false; holdTranslation = false;
                    holdRotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                }
                if (holdTranslation && !Blocked)
                {
                    Blocked = true;
                    BlockReason = "pursuit-turn-clearance:" + turnBlocker;
                }
                authored.PlanPursuit(dt, speed, pursuit);
            }
            else turnStepUntil = 0;
            if (!terrainCapsule && authored && authored.TerrainStepTimedOut) { Blocked = true; BlockReason = "step-timeout"; }
            agent.isStopped = Blocked || turning || holdTranslation || requestPhysicalMode;
            // The game's own machinery then does the posing: the follower's hard target moves the root.
            Transform follow = bridge.nativeBody.followTarget;
            // Any reason to hold the body gives a target speed of zero, and blocking drops
            // driveSpeed to zero at once.
            float targetSpeed = Blocked || turning || holdTranslation || requestPhysicalMode ? 0f : speed;
            // Otherwise driveSpeed ramps toward the target speed; at the rate of 8 with dt 0.02 it
            // changes by 0.16 m/s per tick.
            float rate = temporaryPose ? (targetSpeed < driveSpeed ? 24f : 16f)
                : authored && (!authored.CanTranslate || authored.NarrowMode && targetSpeed < driveSpeed) ? 24f : 8f;
            driveSpeed = Blocked ? 0f : Mathf.MoveTowards(driveSpeed, targetSpeed, dt * rate);
            if (!Blocked) BlockReason = null;
            // The follow target is placed one tick's travel ahead of the root, and the game's
            // follower moves the body toward it.
            follow.position = root + steering * driveSpeed * dt;
            if (authored)
            {
                follow.rotation = turning ? authored.TurnRotation : holdRotation;
                // The swept rotation replaces the hold rotation only for a cleared moving turn
                // that is not pivoting.
                if ((!Blocked || temporaryPose) && !turning && !clearTurn && clearedTurn) follow.rotation = spin;
            }
            else
            {
                // Without an authored body, rotation stops while blocked, or while turning with
                // feet not yet planted; turning is capped at 5.
                follow.rotation = Quaternion.RotateTowards(
                    Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized),
                    Quaternion.LookRotation(steering), !Blocked &&
                    (!turning || ActualSpeed < 0.05f && bridge.poses.walker.AllPlanted) ? dt * (turning ? Mathf.Min(turnSpeed, 5f) : turnSpeed) : 0f);
            }
            // The chosen rotation becomes next tick's hold rotation.
            holdRotation = follow.rotation;
            if (fixtureMode && FixtureTransport)
            {
                // Only the fixture, which moves nothing on its own, borrows the game's own follow maths.
                Vector3 move = SemiFunc.PhysFollowPosition(root, follow.position, body.velocity, speed);
                // The fixture moves only horizontally, by impulse, with a constant downward
                // acceleration that keeps it grounded.
                move.y = 0f; body.AddForce(move, ForceMode.Impulse);
                body.AddForce(Vector3.down * 30f, ForceMode.Acceleration);
                FixtureRotation(holdRotation);
            }
            Pose(dt);
        }

        /// <summary>
        /// In narrow mode, a blocked pivot gets one 0.35 step for 1.5 s per location. Moving more
        /// than 1.2 m from that spot allows another step.
        /// </summary>
        float BlockedFoldedStep(Vector3 root, double now)
        {
            if (!authored || !authored.NarrowMode) return 0f;
            if (foldedStepUsed && (root - foldedStepOrigin).sqrMagnitude > 1.2f * 1.2f) foldedStepUsed = false;
            if (!foldedStepUsed) { foldedStepUsed = true; foldedStepOrigin = root; foldedStepUntil = now + 1.5; }
            return now < foldedStepUntil ? 0.35f : 0f;
        }

        /// <summary>
        /// A running step continues until it is within 0.13 m of its end or its corridor closes. A
        /// new step tries 0.64 m along the body's forward, flipped toward the facing, then the
        /// opposite way; it needs a floor within 0.06 m of the current height, navmesh reachability
        /// and a clear corridor. Every failing return restores BlockReason to its value at entry.
        /// </summary>
        bool TryPursuitTurnStep(Vector3 root, Vector3 facing, bool start, double now, out Vector3 direction)
        {
            string previousBlocker = BlockReason;
            if (now < turnStepUntil)
            {
                Vector3 remaining = Vector3.ProjectOnPlane(turnStepEnd - root, Vector3.up);
                if (remaining.magnitude > 0.13f && CorridorClear(remaining.normalized, Mathf.Min(0.4f, remaining.magnitude), out _))
                { direction = remaining.normalized; return true; }
                turnStepUntil = 0;
            }
            direction = Vector3.zero;
            if (!start || !TryPursuitFloor(root, out float floorY)) { BlockReason = previousBlocker; return false; }
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (Vector3.Dot(forward, facing) < 0f) forward = -forward;
            for (int side = 0; side < 2; side++)
            {
                Vector3 traversal = side == 0 ? forward : -forward;
                Vector3 end = root + traversal * 0.64f;
                if (!TryPursuitFloor(end, out float endY) || Mathf.Abs(endY - floorY) > 0.06f
                    || !NavPoint(end, out Vector3 onNavMesh) || NavMesh.Raycast(agent.nextPosition, onNavMesh, out _, Query)
                    || !CorridorClear(traversal, 0.64f, out _)) continue;
                direction = traversal; turnStepEnd = end; turnStepUntil = now + 0.8;
                PursuitTurnSteps++; return true;
            }
            BlockReason = previousBlocker;
            return false;
        }

        /// <summary>
        /// An active detour is stored in detour memory with a false flag before its timer is
        /// cleared.
        /// </summary>
        void CancelDetour()
        {
            if (detourUntil > 0)
                detourMemory.Remember(Time.timeAsDouble, Point(detourOrigin), Point(detourEnd), false);
            detourUntil = 0;
        }
    }
}
