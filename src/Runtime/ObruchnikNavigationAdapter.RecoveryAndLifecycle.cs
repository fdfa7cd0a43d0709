/*
 * Recovers the ghost body when its footing stalls, supplies a late per-step vertical support
 * reaction, and sets up and wires navigation state. TryEscapeStuck snapshots the body pose,
 * footing bones and native world matrices, then tries re-planting in place or replaying buffered
 * supported poses, restoring the snapshot after each failed try; a success hands off to
 * PlanRecoveryBypass for a short sideways detour. TryMoveFromRecoveryObstacle gives a stunned body
 * a one-off shove away from a static wall. QueueRollbackSupportCorrection stores a pending
 * vertical acceleration that ApplyLateSupportReaction may spend once in the same fixed step,
 * before its own check against downward steps into geometry. Awake, OnEnable and Start lead into
 * InitializeNavigation, which resets the timers and memories the other methods read.
 */
using System;
using ExitGames.Client.Photon;
using Newtonsoft.Json;
using Obruchnik.Technical;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;
using Object = UnityEngine.Object;
using PE = Obruchnik.Runtime.ObruchnikPhysicsNumbers;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>
        /// Returns true on the first recovery that passes every footing check; on false the
        /// transform, footing bones and native world matrices are put back to the values captured
        /// on entry. The stance restore runs before the buffered poses for a "blocked-route" reason
        /// and after them otherwise.
        /// </summary>
        internal bool TryEscapeStuck(string reason)
        {
            // When recovery cannot be attempted, only a diagnostic is reported and nothing is
            // moved or snapshotted.
            if (!CanAttemptFootingRecovery)
            {
                if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Recovery(
                    bridge, reason, "unavailable", supportedPoseCount,
                    null, null, null, null, null, null);
                return false;
            }
            var body = bridge.poses.body;
            var root = body.position;
            var rotation = body.rotation;
            // Native rooted poses replace the whole world state each visual LateUpdate.
            // Save that complete state, not just roots and EnemyBody's physical bones, so a
            // rejected recovery leaves the live mono-rig visible and semantically identical.
            var nativeWorld = (Matrix4x4[])bridge.poses.rig.source.NativeWorld.Clone();
            // Re-plants the ghost where it stands: the pose must clear with a .012 margin and a
            // pursuit floor must lie within .08 of the root height, so a floor at root.y - .05
            // passes and one at root.y - .09 fails. These first checks return false before any
            // restore.
            bool RestoreCurrentStance()
            {
                if (!bridge.poses.Clear(.012f, false) || !TryPursuitFloor(root, out var stanceFloor) ||
                    Mathf.Abs(stanceFloor - root.y) >= .08f ||
                    bridge.poses.walker.InitializeStanding == null) return false;
                // Once standing has been initialized, all four soles must be found within .04 and
                // the skin must be clear; otherwise the captured state is written back.
                if (!bridge.poses.walker.InitializeStanding() ||
                    ProbeSoles(out _, .04f) != 4 || !RecoverySkinClear())
                {
                    // Restore order is transform, footing bones, native world matrices, then a
                    // transform sync so later physics queries see the restored colliders rather
                    // than the rejected stance.
                    base.transform.SetPositionAndRotation(root, rotation);
                    CopyFootingBones(oldBonePositions, oldBoneRotations, false);
                    Array.Copy(nativeWorld, bridge.poses.rig.source.NativeWorld, nativeWorld.Length);
                    Physics.SyncTransforms();
                    return false;
                }
                // Passing root as both the recovery point and the blocked point gives
                // PlanRecoveryBypass a zero heading, so it steers from the mind's destination
                // instead.
                if (bridge.combat) bridge.combat.InterruptForFooting();
                bridge.poses.ReplantAfterEscape();
                if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
                Resume(root);
                Mind.RecoveredFooting(Time.timeAsDouble, Point(root));
                PlanRecoveryBypass(root, root, Time.timeAsDouble);
                if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Recovery(
                    bridge, reason, "stance-restored", supportedPoseCount,
                    root, root, null, null, null, null);
                return true;
            }
            // With true this fills the old bone arrays from the current footing bones; every
            // restore below copies those arrays back with false.
            CopyFootingBones(oldBonePositions, oldBoneRotations, true);
            var blockedRoute = reason == "blocked-route";
            // A steady wall-contact window spans the entire locked route. Replaying the
            // oldest recovered pose for every such tick makes the ghost appear pinned.
            // Resume the current proven stance first; spatial recovery poses remain the
            // fallback for a real footing loss, not a repeatedly crossed wall.
            if (blockedRoute && RestoreCurrentStance()) return true;
            // Walks the ring buffer from oldest to newest: with length 8, nextSupportedPose 5 and
            // count 3, i = 3, 2, 1 read slots 2, 3 and 4, and slot 4 is the last pose written.
            for (int i = supportedPoseCount; i >= 1; i--)
            {
                var pose = supportedPoses[(nextSupportedPose + supportedPoses.Length - i) % supportedPoses.Length];
                var delta = root - pose.Position;
                // A candidate must lie within 2.25 m of the root, within .85 m vertically, at
                // least .2 m away horizontally so it actually moves the body out of the stall, and
                // reachable along a clear route. For example a delta of (.1, 0, .1) has a flat
                // length of about .14 and is skipped.
                if (delta.sqrMagnitude > 2.25f * 2.25f ||
                    Mathf.Abs(delta.y) > .85f ||
                    Vector3.ProjectOnPlane(delta, Vector3.up).sqrMagnitude <
                        .2f * .2f ||
                    !RecoveryRouteClear(pose.Position, root)) continue;
                // The candidate is applied to the transform and bones and synced before testing,
                // because Clear, the floor query and ProbeSoles read the live colliders.
                base.transform.SetPositionAndRotation(pose.Position, pose.Rotation);
                CopyFootingBones(pose.Bones, pose.Rotations, false);
                Physics.SyncTransforms();
                if (bridge.poses.Clear(.012f, false) && TryPursuitFloor(pose.Position, out _) &&
                    bridge.poses.walker.InitializeStanding != null &&
                    bridge.poses.walker.InitializeStanding() &&
                    ProbeSoles(out _, .04f) >= 4 && RecoverySkinClear())
                {
                    if (bridge.combat) bridge.combat.InterruptForFooting();
                    // The rigidbody is moved as well so the physics body and the transform agree
                    // on the accepted pose.
                    body.position = pose.Position;
                    body.rotation = pose.Rotation;
                    bridge.poses.ReplantAfterEscape();
                    if (agent.enabled && agent.isOnNavMesh) agent.ResetPath();
                    Resume(pose.Position);
                    // An enemy steadying force can press it back into the wall within
                    // the same window. Give the route a bounded sideways plan, but do
                    // not teleport: the cleared pose remains space to walk or step.
                    Mind.RecoveredFooting(Time.timeAsDouble, Point(pose.Position));
                    PlanRecoveryBypass(pose.Position, root, Time.timeAsDouble);
                    if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Recovery(
                        bridge, reason, "escaped", supportedPoseCount,
                        root, pose.Position, null, null, null, null);
                    // Emptying the buffer keeps the next stall from replaying poses recorded
                    // before this escape.
                    supportedPoseCount = 0;
                    Debug.Log("Obruchnik escaped a geometry stall onto checked footing.");
                    return true;
                }
                // A rejected candidate is undone before the next one, so every candidate is tested
                // starting from the captured state.
                base.transform.SetPositionAndRotation(root, rotation);
                CopyFootingBones(oldBonePositions, oldBoneRotations, false);
                Array.Copy(nativeWorld, bridge.poses.rig.source.NativeWorld, nativeWorld.Length);
                Physics.SyncTransforms();
            }
            // A blocked route has already tried the stance restore first, so it is not repeated
            // here.
            if (!blockedRoute && RestoreCurrentStance()) return true;
            // Nothing passed, so the captured state is written back once more before reporting
            // that no pose was usable.
            base.transform.SetPositionAndRotation(root, rotation);
            CopyFootingBones(oldBonePositions, oldBoneRotations, false);
            Array.Copy(nativeWorld, bridge.poses.rig.source.NativeWorld, nativeWorld.Length);
            Physics.SyncTransforms();
            if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Recovery(
                bridge, reason, "no-safe-pose", supportedPoseCount,
                null, null, authored?.LastFailure, null, null, null);
            return false;
        }

        /// <summary>
        /// Picks the first side lane, out of turns of 90, -90, 120 and -120 degrees about the
        /// heading from root to the blocked point, that the detour memory allows and that a level
        /// capsule lane of 1 m can sweep. The lane end becomes the detour target for 3.5 s, and the
        /// next attempt waits .2 s beyond that; at now = 10 that gives detourUntil 13.5 and
        /// detourAttemptAt 13.7. It does nothing without a destination or an agent on the NavMesh.
        /// </summary>
        private void PlanRecoveryBypass(Vector3 root, Vector3 blocked, double now)
        {
            if (!Mind.HasDestination || !agent.enabled || !agent.isOnNavMesh) return;
            var forward = Vector3.ProjectOnPlane(blocked - root, Vector3.up);
            // A floor-recovery site has no blocked contact distinct from the restored
            // root; retain the real objective heading rather than choosing an invalid turn.
            if (forward.sqrMagnitude < 0.04f)
                forward = Vector3.ProjectOnPlane(Vector(Mind.Destination) - root, Vector3.up);
            // Headings shorter than .2 m flat (squared .04) give no usable direction, so no bypass
            // is planned.
            if (forward.sqrMagnitude < 0.04f) return;
            forward.Normalize();
            // Right-angle turns are tried before the wider 120 degree turns, which also lean back
            // away from the blocked side.
            foreach (var angle in new[] { 90f, -90f, 120f, -120f })
            {
                var direction = Quaternion.AngleAxis(angle, Vector3.up) * forward;
                if (detourMemory.Allows(now, Point(root), Point(root + direction)) &&
                    TryLevelCapsuleLane(root, direction, 1f, out var end, false, false, null))
                {
                    detourOrigin = root;
                    detourEnd = end;
                    detourUntil = now + 3.5;
                    detourAttemptAt = detourUntil + 0.2;
                    if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Recovery(bridge,
                        "restored-footing", "checked-bypass", 0, root,
                        end, null, null, null, null);
                    return;
                }
            }
        }

        // The level route from the recovery pose must stay on the NavMesh and let the
        // upright capsule sweep across without meeting a wall.
        private bool RecoveryRouteClear(Vector3 from, Vector3 current)
        {
            // Both ends must snap to the NavMesh, the current point taken at the pose's height
            // must snap within .35 m, and NavMesh.Raycast returns true when it meets a mesh edge,
            // which counts as blocked.
            if (!NavPoint(from, out var start) ||
                !NavPoint(new Vector3(current.x, from.y, current.z), out var flat) ||
                (flat - new Vector3(current.x, from.y, current.z)).sqrMagnitude > .35f *.35f ||
                NavMesh.Raycast(start, flat, out _, Query)) return false;
            var delta = new Vector3(current.x, from.y, current.z) - from;
            // The sweep stops .14 short of the current point; a flat distance of .14 or less is
            // accepted with no cast.
            var length = delta.magnitude - .14f;
            if (length <= 0f) return true;
            delta.Normalize();
            if (!bridge.poses.UprightCapsuleAt(from, out var first, out var second, out var radius))
                return false;
            // The cast radius is shrunk by .012 so a capsule already grazing a surface is not
            // reported as blocked at the start.
            var count = Physics.CapsuleCastNonAlloc(first, second, radius - .012f, delta, hits,
                length, bridge.poses.MovementWorldMask, QueryTriggerInteraction.Ignore);
            // A full hit buffer may have dropped hits, so it counts as blocked.
            if (count == hits.Length) return false;
            // Walkable floors and the ghost's own body do not block the route.
            for (int i = 0; i < count; i++)
                if (hits[i].collider.attachedRigidbody != bridge.poses.body &&
                    hits[i].normal.y < .72f) return false;
            return true;
        }

        // Collision recovery above deliberately suppresses its ordinary path refresh.
        // A slope/stair correction passes only when explicitly allowed; its fresh target
        // must reserve the slip replan it belongs to. If the current footing cannot
        // recover, leave that replan latched for the next body-fixed decision window.
        internal bool TryMoveFromRecoveryObstacle(double now)
        {
            // Only a stunned, non-kinematic, nearly still body (squared speed at most .2) standing
            // on a pursuit floor and pressed against a collider with no rigidbody qualifies, and
            // only once recoveryMoveAt has passed.
            var rig = bridge.poses; var body = rig.body; var wall = rig.StandingRecoveryObstacle;
            if (now < recoveryMoveAt || rig.State != PhysicalPoseState.Stunned ||
                body.isKinematic || !wall || wall.attachedRigidbody ||
                body.velocity.sqrMagnitude > .2f ||
                !TryPursuitFloor(body.position, out var floor)) return false;
            // The push is the flat direction from the wall's closest point to the centre of mass;
            // one shorter than .1 m gives no reliable direction.
            var push = Vector3.ProjectOnPlane(body.position -
                wall.ClosestPoint(body.worldCenterOfMass), Vector3.up);
            if (push.sqrMagnitude < .01f) return false;
            // The target .6 m out must have a floor within .08 of the current one, so the shove
            // does not step off a ledge or up a step.
            var target = body.position + push.normalized * .6f;
            if (!TryPursuitFloor(target, out var targetFloor) ||
                Mathf.Abs(targetFloor - floor) > .08f) return false;
            target.y = targetFloor;
            // The route is checked from the target back to the body, so the target must lie on the
            // NavMesh and the capsule must sweep back to the current position.
            if (!RecoveryRouteClear(target, body.position)) return false;
            // The 1.5 s cooldown is set before the shove so a failed shove is not repeated every
            // step; the 1.2 m/s velocity change ignores mass.
            recoveryMoveAt = now + 1.5;
            body.AddForce(push.normalized * 1.2f, ForceMode.VelocityChange);
            return true;
        }
        /// <summary>
        /// Counters and last values written by ApplyLateSupportReaction for diagnostics; the Late*
        /// per-step values are reset at the start of each call.
        /// </summary>
        internal int LateSupportChecks { get; private set; }
        internal int LateSupportReactions { get; private set; }
        internal int LateStoppedYawBrakes { get; private set; }
        internal int LateInvalidPhysicsReads { get; private set; }
        internal Vector3 LateQueuedTorque { get; private set; }
        internal int LateSupportSoles { get; private set; }
        internal float LateSupportDeltaY { get; private set; }
        internal float LateSupportForceY { get; private set; }
        internal string LateSupportReason { get; private set; }
        /// <summary>
        /// Outcomes of the pending rollback correction queued by QueueRollbackSupportCorrection.
        /// </summary>
        internal int RollbackSupportCorrections { get; private set; }
        internal int RollbackSupportCorrectionRejects { get; private set; }
        internal float RollbackSupportLastDeltaAcceleration { get; private set; }
        internal string RollbackSupportCorrectionReason { get; private set; }
        /// <summary>
        /// A spring-damper upward acceleration clamped to 0 to 80. With gravity 9.81, a body .01
        /// below support and no vertical speed gives 9.81 + 8 = 17.81; a body .1 above support
        /// gives 9.81 - 80, clamped to 0, so the spring only lifts.
        /// </summary>
        private static float SupportSpringAcceleration(float gravity, float support,
            Rigidbody body) => Mathf.Clamp(
                gravity + (support - body.position.y) * 800f - body.velocity.y * 60f,
                0f, 80f);
        /// <summary>
        /// Queues at most one correction per fixed step, and only in the step where the support
        /// spring ran, with at least two ground supports, the tilt lock active and no native hold
        /// or grabbers. The delta is the spring acceleration recomputed for the given floor minus
        /// the acceleration already applied.
        /// </summary>
        private void QueueRollbackSupportCorrection(Rigidbody body, float floor)
        {
            var now = Time.fixedTimeAsDouble;
            if (supportSpringAt != now || rollbackSupportAt == now || GroundSupports < 2 ||
                !bridge.poses.ReadyTiltLockActive ||
                bridge.NativeHeld || bridge.NativeGrabberCount > 0) return;
            var delta = SupportSpringAcceleration(supportSpringGravity, floor, body) -
                SupportAcceleration;
            if (!PE.Finite(delta) || Mathf.Abs(delta) < .0001f) return;
            // The root position is stored so the correction can be dropped if the body has moved
            // before it is applied.
            rollbackSupportAt = now; rollbackSupportRoot = body.position;
            rollbackSupportDeltaAcceleration = delta;
            RollbackSupportLastDeltaAcceleration = delta;
            RollbackSupportCorrectionReason = "pending";
        }
        private void RejectRollbackSupportCorrection(string reason)
        {
            RollbackSupportCorrectionRejects++; RollbackSupportCorrectionReason = reason;
        }
        /// <summary>
        /// Late in the fixed step, predicts the body's next displacement from its velocity, queued
        /// force and gravity, and cancels the vertical part when that step would carry it into
        /// loaded world geometry.
        /// </summary>
        internal void ApplyLateSupportReaction()
        {
            LateSupportSoles = 0; LateSupportForceY = LateSupportDeltaY = 0f;
            LateSupportReason = null;
            if (fixtureMode || !Initialized || !bridge || !bridge.Initialized || bridge.Dead || !Authority ||
                (bridge.network && bridge.network.RecoveryPending) ||
                !authored || !authored.Initialized || !bridge.poses.MovementCapsule ||
                bridge.poses.State != PhysicalPoseState.Ready ||
                !bridge.poses.ReadyTiltLockActive ||
                bridge.NativeHeld ||
                (bridge.combat && bridge.combat.MotionControl == CombatMotionControl.FullBody))
                return;
            var body = bridge.poses.body;
            // A zero, negative or non-finite mass would make force / mass meaningless, so no
            // reaction is attempted.
            if (body.isKinematic || body.mass <= 0f || !PE.Finite(body.mass)) return;
            var delta = Time.fixedDeltaTime;
            if (!PE.Finite(body.position) || !PE.Finite(body.rotation) ||
                !PE.Finite(body.velocity) || !PE.Finite(body.angularVelocity) ||
                !PE.Finite(delta) || delta <= 0f)
            {
                LateInvalidPhysicsReads++;
                LateSupportReason = "nonfinite-live-body";
                return;
            }
            var stoppedGait = bridge.combat && (bridge.combat.MotionControl ==
                CombatMotionControl.StopWithGait || bridge.combat.MotionControl ==
                CombatMotionControl.BrakeForDrop);
            // When blocked with adaptive support on, or stopped by combat gait, and already within
            // .1 degree of the follow target's rotation, any remaining yaw spin is zeroed so the
            // body does not drift off its held facing.
            if ((authored.BodyAdaptiveSupportEnabled && Blocked || stoppedGait) &&
                bridge.nativeBody.followTarget && Quaternion.Angle(body.rotation,
                    bridge.nativeBody.followTarget.rotation) < .1f)
            {
                var angular = body.angularVelocity;
                if (Mathf.Abs(angular.y) > .0001f)
                {
                    angular.y = 0f;
                    body.angularVelocity = angular;
                    LateStoppedYawBrakes++;
                }
            }
            // The force already queued for this step is read; gravity counts only when the body
            // uses it.
            var force = body.GetAccumulatedForce(delta);
            var gravity = body.useGravity ? Physics.gravity : Vector3.zero;
            if (!PE.Finite(force) || !PE.Finite(gravity))
            {
                LateInvalidPhysicsReads++;
                LateSupportReason = "nonfinite-queued-force";
                return;
            }
            // Semi-implicit Euler step: with zero velocity and queued force, g = -9.81 and dt =
            // .02, next.y = -9.81 * .02 * .02 = -.0039, which is below -.00025 and so gets
            // checked.
            var next = (body.velocity + (force / body.mass + gravity) * delta) * delta;
            LateSupportDeltaY = next.y; LateSupportForceY = force.y;
            if (!PE.Finite(next))
            {
                LateInvalidPhysicsReads++;
                LateSupportReason = "nonfinite-predicted-step";
                return;
            }
            var now = Time.fixedTimeAsDouble;
            // A queued correction is spent at most once per fixed time, even if this method runs
            // again in the same step.
            var rollback = rollbackSupportAt == now && !(rollbackSupportConsumedAt == now);
            if (rollback) rollbackSupportConsumedAt = now;
            if (next.y >= -.00025f && !rollback) return;
            // At least two soles within .015 must be found; otherwise the body is not standing on
            // anything and is left to fall.
            LateSupportSoles = ProbeSoles(out _, .015f);
            if (LateSupportSoles < 2)
            {
                LateSupportReason = "fewer-than-two-live-soles";
                if (rollback) RejectRollbackSupportCorrection(LateSupportReason);
                return;
            }
            // Carry the finite yaw update with the support candidate.
            var yawInertia = body.inertiaTensor.y;
            // A zero or non-finite yaw inertia cannot turn the queued torque into a yaw rate, so
            // the check is skipped.
            if (yawInertia <= 0f || float.IsNaN(yawInertia) || float.IsInfinity(yawInertia)) return;
            LateQueuedTorque = body.GetAccumulatedTorque(delta);
            if (!PE.Finite(LateQueuedTorque))
            {
                LateInvalidPhysicsReads++;
                LateSupportReason = "nonfinite-queued-torque";
                return;
            }
            // Predicts the yaw rate after the queued torque, clamps it to the body's angular limit
            // and rotates the current rotation by rate times dt, so the carry check tests the
            // orientation the body will actually have.
            var yaw = body.angularVelocity.y + LateQueuedTorque.y / yawInertia * delta;
            if (!PE.Finite(yaw) || !PE.Finite(body.maxAngularVelocity)) return;
            yaw = Mathf.Clamp(yaw, -body.maxAngularVelocity, body.maxAngularVelocity);
            var rotation = Quaternion.AngleAxis(yaw * Mathf.Rad2Deg * delta,
                Vector3.up) * body.rotation;
            if (!PE.Finite(rotation)) return;
            if (rollback)
            {
                // The correction is applied only when nothing grabs the body and it has moved at
                // most 1 mm since it was queued; its step adds delta times dt squared to the
                // prediction.
                if (bridge.NativeGrabberCount <= 0 && (body.position - rollbackSupportRoot).sqrMagnitude
                    <= .001f * .001f)
                {
                    var correctedStep = next + Vector3.up * (rollbackSupportDeltaAcceleration *
                        delta * delta);
                    if (authored.LoadedWorldCarryClear(correctedStep, rotation,
                        out var reason))
                    {
                        // On success the ordinary downward check is skipped for this step.
                        body.AddForce(Vector3.up * rollbackSupportDeltaAcceleration,
                            ForceMode.Acceleration);
                        RollbackSupportCorrections++;
                        RollbackSupportCorrectionReason = "accepted";
                        LateSupportDeltaY = correctedStep.y;
                        LateSupportForceY = force.y +
                            rollbackSupportDeltaAcceleration * body.mass;
                        return;
                    }
                    else RejectRollbackSupportCorrection(reason);
                }
                else RejectRollbackSupportCorrection("physical-source-changed");
            }
            // Without a rollback, or after a rejected one, only a downward predicted step is
            // checked.
            if (next.y >= -.00025f) return;
            LateSupportChecks++;
            // When the predicted step is clear, no reaction is needed; otherwise the reason is
            // kept and the same step with no vertical part is tried.
            if (authored.LoadedWorldCarryClear(next, rotation, out var deepReason)) return;
            LateSupportReason = deepReason;
            next.y = 0f;
            // If even the flat step is blocked, cancelling the vertical motion would not help, so
            // nothing is applied.
            if (!authored.LoadedWorldCarryClear(next, rotation, out var supportReason)) return;
            // Cancels the queued vertical force and gravity: with mass 50, g.y = -9.81 and force.y
            // = 0 the correction is 490.5 N upward. Vertical velocity is then zeroed, so the next
            // step moves the body only sideways.
            var correction = -force.y - body.mass * gravity.y;
            if (!PE.Finite(correction)) return;
            body.AddForce(Vector3.up * correction, ForceMode.Force);
            var velocity = body.velocity; velocity.y = 0f; body.velocity = velocity;
            LateSupportReactions++;
        }

        public bool Initialized { get; private set; }
        public float ActualSpeed { get; private set; }
        public bool Blocked { get; private set; }
        public string BlockReason { get; private set; }
        public int PathRequests { get; private set; }
        public int NoiseEvents { get; private set; }
        public int VisionEvents { get; private set; }
        public int ReachabilityChecks { get; private set; }
        public int RejectedSpawns { get; private set; }
        public string LastSpawnRejection { get; private set; }
        public Vector3 LastNoise { get; private set; }
        public string FirstPoseFailure { get; private set; }
        public float TurnQueryMotion { get; private set; }
        public int TurnChecks { get; private set; }
        public int GroundSupports { get; private set; }
        public float SupportAcceleration { get; private set; }
        internal Collider DiagnosticCapsuleObstacle { get; private set; }
        internal float? StairSupportHeight => terrainSupport;
        internal bool HoldingAttackRange => holdingAttackRange;
        /// <summary>
        /// True only while there is a retreat target and the inspect window is still open.
        /// </summary>
        internal bool BackingOffAfterDrop => retreatTarget && Time.timeAsDouble < inspectUntil;
        internal string NavigationDispatch { get; private set; }
        internal double RetreatSecondsRemaining => Math.Max(0d, retreatUntil -
            Time.timeAsDouble);
        internal double InspectSecondsRemaining => Math.Max(0d, inspectUntil -
            Time.timeAsDouble);
        internal double PoseRetrySecondsRemaining => Math.Max(0d, retryPoseAt -
            Time.timeAsDouble);
        internal double PoseSettleSecondsRemaining => Math.Max(0d, settleUntil -
            Time.timeAsDouble);
        internal bool FlatPoseRetryPending => retryFlatPose;
        internal Vector3 DropRetreatEnd => retreatEnd;
        /// <summary>
        /// A blocked route is reported only after any active detour window has ended.
        /// </summary>
        internal bool BlockedRoute => Initialized && Blocked && Mind.HasDestination &&
            Time.timeAsDouble >= detourUntil;
        internal PlayerAvatar DiagnosticTarget
        {
            get
            {
                // Scans the avatars by index against observations; returns null when there is no
                // target or no observation carries its id.
                for (int i = 0; i < avatars.Length; i++)
                    if (Mind.Target != 0 && observations[i].id == Mind.Target)
                        return avatars[i];
                return null;
            }
        }
        public int StepContactMessages { get; private set; }
        public int StepContactConstraints { get; private set; }
        internal bool ApproachingCover => lowCoverTarget != 0 && lowCoverTarget == Mind.Target;
        public int PursuitTurnSteps { get; private set; }
        /// <summary>
        /// True while a flat-pose retry is pending or until the later of the settle and retry
        /// times.
        /// </summary>
        public bool SettlingAfterRejectedPose =>
            retryFlatPose || Time.timeAsDouble < Math.Max(settleUntil, retryPoseAt);
        public bool PlayerBumpKeepsFooting => Initialized && isActiveAndEnabled &&
            bridge.poses.State == PhysicalPoseState.Ready &&
            Time.timeAsDouble < bumpFootingUntil && FloorBelowRoot();

        /// <summary>
        /// A chase at 2 m/s or more in the ready pose, with no combat component owning the pose.
        /// </summary>
        private bool RunningForBump => !fixtureMode && Mind.State == MindState.Chase && 
            ActualSpeed >= 2f && bridge.poses.State == PhysicalPoseState.Ready &&
            (!bridge.combat || !bridge.combat.OwnsPose);
        /// <summary>
        /// Fixture mode always counts as the authority; otherwise only the master client or a
        /// singleplayer game does.
        /// </summary>
        private bool Authority => fixtureMode || SemiFunc.IsMasterClientOrSingleplayer();
        public static AiPoint Point(Vector3 p) => new AiPoint(p.x, p.y, p.z);
        public static Vector3 Vector(AiPoint p) => new Vector3(p.x, p.y, p.z);

        /// <summary>
        /// The agent only plans paths: it neither moves nor turns the transform, and it neither
        /// repaths nor crosses off-mesh links by itself. Fixture mode keeps whatever agent type it
        /// was given.
        /// </summary>
        private void Awake()
        {
            probe = new NavMeshPath();
            if (agent)
            {
                if (!fixtureMode) agent.agentTypeID = NativeAgentType();
                agent.updatePosition = false;
                agent.updateRotation = false;
                agent.autoRepath = false;
                agent.autoTraverseOffMeshLink = false;
            }
            if (investigate && bridge)
                investigateEnemy.Invoke(investigate, bridge.enemy);
        }
        /// <summary>
        /// Returns the agent type whose settings name is "Enemy"; throws when none exists.
        /// </summary>
        private static int NativeAgentType()
        {
            for (int i = 0; i < NavMesh.GetSettingsCount(); i++)
            {
                var settings = NavMesh.GetSettingsByIndex(i);
                if (NavMesh.GetSettingsNameFromID(settings.agentTypeID) == "Enemy")
                    return settings.agentTypeID;
            }
            throw new InvalidOperationException("Native Enemy navigation settings missing");
        }
        /// <summary>
        /// Builds a new filter on each access from the agent's current type and area mask, which
        /// the NavMesh queries above use.
        /// </summary>
        private NavMeshQueryFilter Query => new NavMeshQueryFilter
        {
            agentTypeID = agent.agentTypeID,
            areaMask = agent.areaMask
        };
        /// <summary>
        /// A fixture that was already initialized is set up again each time it is re-enabled.
        /// </summary>
        private void OnEnable()
        {
            Bind();
            if (fixtureMode && Initialized) InitializeNavigation();
        }

        private void Bind()
        {
            // The bound flag keeps OnEnable and InitializeNavigation from registering listeners
            // twice; without a bridge nothing is bound.
            if (bound || !bridge) return;
            if (vision) vision.onVisionTriggered.AddListener(Vision);
            if (investigate) investigate.onInvestigateTriggered.AddListener(Noise);
            if (spawn) spawn.OnSpawn.AddListener(Spawn);
            if (bridge.nativeBody) bridge.nativeBody.onGrabbed.AddListener(Grabbed);
            bridge.poses.NavigationResume += Resume;
            bound = true;
        }
        private void Unbind()
        {
            // Removes exactly the listeners Bind added, and only if Bind ran.
            if (!bound) return;
            if (vision) vision.onVisionTriggered.RemoveListener(Vision);
            if (investigate) investigate.onInvestigateTriggered.RemoveListener(Noise);
            if (spawn) spawn.OnSpawn.RemoveListener(Spawn);
            if (bridge.nativeBody) bridge.nativeBody.onGrabbed.RemoveListener(Grabbed);
            bridge.poses.NavigationResume -= Resume;
            bound = false;
        }

        private void Start()
        {
            // Outside fixtures, navigation starts here only if the bridge is initialized and
            // navigation is not.
            if (!fixtureMode && bridge.Initialized && !Initialized) InitializeNavigation();
        }

        public void InitializeNavigation()
        {
            // Each relay component is fetched before being added, so repeated initialization keeps
            // one of each and repoints it at this adapter.
            var relay = bridge.poses.body.GetComponent<ObruchnikStepContactRelay>();
            if (!relay) relay = bridge.poses.body.gameObject.AddComponent<
                ObruchnikStepContactRelay>();
            relay.navigation = this;
            if (!fixtureMode)
            {
                var support = bridge.poses.body.GetComponent<ObruchnikLateSupportReaction>();
                if (!support) support = bridge.poses.body.gameObject.AddComponent<
                    ObruchnikLateSupportReaction>();
                support.navigation = this;
            }
            PrepareContacts();
            Mind.Reset(Time.timeAsDouble, Point(transform.position));
            lastBody = transform.position; holdRotation = Quaternion.Euler(0f,
                transform.eulerAngles.y, 0f); goalValid = retryFlatPose = false;
            settleUntil = retryPoseAt = retryPathAt = 0d;
            // Outside fixtures a 2 s spawn window is kept and roaming starts 1.5 s after it: at
            // time 5, spawnUntil is 7 and roamAt is 8.5.
            pollAt = 0d; spawnUntil = Time.timeAsDouble + (fixtureMode ? 0 : 2);
            roamAt = spawnUntil + 1.5;
            previous = MindState.Idle; supportLostAt = double.NaN;
            bumpFootingUntil = doorPushAt = doorProbeAt = doorRouteRefreshAt =
                grabProvokedUntil = pendingDamageUntil = 0d;
            previousRoamRoom = null;
            previousRoamPoint = null;
            doorProgress.Reset();
            doorRouteDirty = false;
            lastPushedDoor = null; lastPushedHinge = null; lastPushedGrab = null;
            doorBrakeUntil = 0d; grabProvoker = null; kickCooldown.Clear();
            observedRoutes.Clear(); searchedPoints.Clear();
            ResetBodyCorridor();
            detourMemory.Reset();
            directProbeAt = 0d;
            detourUntil = detourAttemptAt = 0d;
            EndDropRetreat();
            detourAttempts = 0; foldedStepUsed = holdingAttackRange = false;
            terrainSupport = null;
            bridge.poses.walker.physicalRoot = true;
            bridge.poses.walker.driveFromAgent = false;
            bridge.poses.walker.enabled = false;
            bridge.poses.walker.ResetPhysicalTracking();
            // Store proven local poses, but never snapshot the agent's world height.
            var rig = bridge.poses.rig.source;
            // The snapshot and recovery arrays are sized to the rig's binding count, which the
            // bone copies in TryEscapeStuck rely on.
            int boneCount = rig.bindings.Length;
            oldBonePositions = new Vector3[boneCount];
            oldBoneRotations = new Quaternion[boneCount];
            ResetRecoveryPoses(boneCount);
            // Each sole takes the bone bound to its leg's foot node; the inverse offset is set
            // only when that binding has a bone.
            for (int i = 0; i < soleBones.Length; i++)
            {
                int foot = rig.legs[i].foot;
                var binding = Array.Find(rig.bindings,
                    b => b.node == foot);
                soleBones[i] = binding.bone;
                if (binding.bone)
                    soleInverseOffsets[i] = binding.offset.inverse;
            }
            // The agent settings repeat Awake's, plus walk speed, an acceleration of 8 and an
            // angular speed of 0, so the agent never turns on its own.
            agent.updatePosition = false;
            agent.updateRotation = false;
            agent.autoTraverseOffMeshLink = false;
            agent.autoRepath = false;
            agent.speed = walkSpeed;
            agent.acceleration = 8f;
            agent.angularSpeed = 0f;
            if (!fixtureMode)
            {
                visionMask = (LayerMask)(int)SemiFunc.LayerMaskGetVisionObstruct() |
                    LayerMask.GetMask("HideTriggers");
                // The eye is re-parented to this transform only once; its earlier parent and local
                // position are kept in visionMount and visionOffset.
                if (!visionMount)
                {
                    var eye = vision.VisionTransform;
                    visionMount = eye.parent;
                    visionOffset = eye.localPosition;
                    eye.SetParent(transform, true);
                }
                UpdateVisionAnchor();
            }
            // Path queries run only on the authority; other clients keep the agent disabled.
            agent.enabled = Authority;
            // Enabled fixture bodies become kinematic on their second step.
            if (fixtureMode) bridge.poses.body.isKinematic = false;
            SyncAgent();
            // Initialized is set before the authored locomotion is initialized.
            Initialized = true;
            Bind();
            authored = GetComponent<ObruchnikAuthoredLocomotion>();
            if (authored) authored.InitializeAuthored();
            // Outside fixtures, pose reactions defer to LocomotionHoldsFace when deciding whether
            // locomotion holds the pose.
            if (!fixtureMode && bridge.poses.reactions)
                bridge.poses.reactions.PoseHeldByLocomotion = LocomotionHoldsFace;
        }
    }
}
