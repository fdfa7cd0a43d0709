/*
 * Runs a body-progress task that lets the adapter push the body past a refused move, whether the
 * refusal came from a physical blocker or from a support denial. SelectBodyProgress is called with
 * the current root, corner and route. It either admits a new task from the recorded refusal or
 * manages the live one: it rechecks the route with BodyProgressRouteCurrent, detects arrival or
 * invalidation, and otherwise steers toward progressGoal. Each live tick it tells the authored
 * locomotion about the task through ConfigureBodyProgress, negating the task id while advancing.
 * EndBodyProgress is the single teardown path and resets the shared progress fields. Counters, a
 * three-support brake and a passage lookahead helper support the loop.
 */
using System;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.AI;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>
        /// BodyRouteTicks counts every RecordBodyRouteDecision call; the other three count subsets
        /// of those same calls.
        /// </summary>
        internal int BodyRouteTicks { get; private set; }
        internal int BodyRouteCommandTicks { get; private set; }
        internal int BodyRouteTransferHoldTicks { get; private set; }
        internal int BodyRouteBlockedTicks { get; private set; }
        /// <summary>
        /// Reads the live drive speed rather than a counter.
        /// </summary>
        internal float BodyRouteCommandSpeed => driveSpeed;

        /// <summary>
        /// One call may raise several counters at once, because each condition is tested
        /// independently; a command tick needs driveSpeed above 0.01.
        /// </summary>
        private void RecordBodyRouteDecision()
        {
            BodyRouteTicks++;
            if (driveSpeed > .01f) BodyRouteCommandTicks++;
            // A transfer hold is counted when either the foot-repair hold or the foot-blocker hold
            // on the authored component is active.
            if (authored &&
                (authored.BodyFootRepairHolding || authored.BodyFootBlockerHolding))
                BodyRouteTransferHoldTicks++;
            if (Blocked) BodyRouteBlockedTicks++;
        }

        private void EndBodyProgress(string reason)
        {
            // When three-support owns the body, abort and brake first; if ownership survives the
            // abort request, the task is kept alive with outcome "aborting:reason" and advancing
            // cleared, so a later call must finish the teardown.
            if (authored && authored.BodyThreeSupportOwns)
            {
                authored.RequestBodyThreeSupportAbort(reason);
                BrakeThreeSupportMotor();
                if (authored.BodyThreeSupportOwns)
                {
                    progressAdvancing = false;
                    BodyProgressOutcome = "aborting:" + reason;
                    return;
                }
            }
            // Task id 0 means no live task, so the outcome and the failure count are only recorded
            // for a real task.
            if (progressTask != 0)
            {
                BodyProgressOutcome = reason;
                // The transient blocker's pose is captured only when the three-support refusal
                // belongs to this same task id, and progressHasTransient marks the capture as
                // filled.
                if (authored.BodyThreeSupportTransientTask == progressTask &&
                    authored.BodyThreeSupportTransientBlocker)
                {
                    progressTransientBlocker = authored.BodyThreeSupportTransientBlocker;
                    progressTransientPosition = progressTransientBlocker.transform.position;
                    progressTransientRotation = progressTransientBlocker.transform.rotation;
                    progressHasTransient = true;
                    if (ObruchnikDiagnostics.Enabled)
                        ObruchnikDiagnostics.Event(bridge,
                            "body-progress-transient-refusal", new JObject
                        {
                            ["task"] = progressTask,
                            ["obstacle"] = progressTransientBlocker.name,
                            ["player"] =
                                (bool)ObruchnikDamageBoundary.Player(
                                    progressTransientBlocker)
                        });
                }
                // Keeps the preparation leg only for this one reason string.
                if (reason == "stationary-support-repositioned")
                    progressRepositionedLeg =
                        authored.BodyThreeSupportPrepLeg;
                // Any reason other than exactly "actual-arrival" counts as a failure, including
                // "actual-arrival-no-native-gain".
                if (reason != "actual-arrival") BodyProgressFailedTasks++;
            }
            // Full reset: leg -1 and blocker null, and task 0 is passed to the authored side to
            // signal that no task is live.
            progressTask = 0;
            progressAdvancing = progressThreeSupport = progressSupportDenial = false;
            progressBlocker = null;
            progressLeg = -1;
            if (authored) authored.ConfigureBodyProgress(0, default, -1);
        }

        /// <summary>
        /// A support denial counts as current without any object; otherwise the blocker must still
        /// exist, be enabled and active, have moved at most 0.025 (compared squared) and have
        /// turned at most 4 degrees from its recorded pose.
        /// </summary>
        private bool BodyProgressBlockerCurrent()
        {
            return progressSupportDenial ||
                (progressBlocker && progressBlocker.enabled &&
                 progressBlocker.gameObject.activeInHierarchy &&
                 (progressBlocker.transform.position - progressBlockerPosition).
                     sqrMagnitude <= .025f * .025f &&
                 Quaternion.Angle(progressBlocker.transform.rotation,
                     progressBlockerRotation) <= 4f);
        }

        /// <summary>
        /// Checks run in order and the first failure names the reason; a corner within 0.6 of the
        /// last accepted one (0.36 squared) returns true early, without updating progressCorner or
        /// logging, while larger jumps must pass the navmesh and lane checks before they replace
        /// progressCorner.
        /// </summary>
        private bool BodyProgressRouteCurrent(Vector3 corner, double now)
        {
            bool blockerValid = BodyProgressBlockerCurrent();
            Vector3 oldCorner = progressCorner;
            string reason = null;
            float angle = 0f, ahead = 0f;
            bool accepted = false;
            if (!blockerValid) reason = "blocker-changed";
            else if (!ObruchnikPhysicsNumbers.Finite(corner) ||
                     !ObruchnikPhysicsNumbers.Finite(progressGoal) ||
                     !ObruchnikPhysicsNumbers.Finite(progressDeniedRoot) ||
                     !ObruchnikPhysicsNumbers.Finite(progressTaskRoute))
                reason = "route-nonfinite";
            else
            {
                // Horizontal task route, left unnormalized here; a squared length below 0.5 (about
                // 0.71 long) is treated as degenerate.
                var route = Vector3.ProjectOnPlane(
                    progressTaskRoute, Vector3.up);
                var cornerDisplacement = Vector3.ProjectOnPlane(
                    corner - progressDeniedRoot, Vector3.up);
                if (route.sqrMagnitude < .5f ||
                    cornerDisplacement.sqrMagnitude < 1e-6f)
                    reason = "route-degenerate";
                else
                {
                    route.Normalize();
                    // The corner must lie within 20 degrees of the route as seen from the denied
                    // root and past the goal along the route; for example, goal (0,0,1), route
                    // (0,0,2) and corner (0,0,3) give angle 0 and ahead 2.
                    angle = Vector3.Angle(route, cornerDisplacement);
                    ahead = Vector3.Dot(corner - progressGoal, route);
                    if (angle > 20f) reason = "route-angle";
                    else if (ahead <= 0f)
                        reason = "corner-not-ahead-of-goal";
                    else if ((corner - oldCorner).sqrMagnitude <=
                             .36f) return true;
                    else if (!NavPoint(progressGoal, out var sampledGoal) ||
                             (sampledGoal - progressGoal).sqrMagnitude >
                             .08f * .08f)
                        reason = "goal-off-navmesh";
                    else if (!NavPoint(corner, out var sampledCorner) ||
                             (sampledCorner - corner).sqrMagnitude >
                             .15f * .15f)
                        reason = "corner-off-navmesh";
                    else if (Vector3.Dot(sampledCorner - sampledGoal,
                                 route) <= 0f)
                        reason = "sampled-corner-not-ahead";
                    else if (!BodyLaneReconnects(sampledGoal,
                                 sampledCorner))
                        reason = "corner-disconnected";
                    else
                    {
                        progressCorner = corner;
                        accepted = true;
                    }
                }
            }
            // Logged for every outcome except the early small-move return; a null reason means the
            // corner was accepted.
            if (ObruchnikDiagnostics.Enabled)
                ObruchnikDiagnostics.Event(bridge,
                    "body-progress-route", new JObject
                {
                    ["task"] = progressTask,
                    ["time"] = now,
                    ["accepted"] = accepted,
                    ["reason"] = reason ?? "compatible-corner-update",
                    ["blockerValid"] = blockerValid,
                    ["angle"] = angle,
                    ["ahead"] = ahead,
                    ["oldCorner"] = new JArray(
                        oldCorner.x, oldCorner.y, oldCorner.z),
                    ["newCorner"] = new JArray(
                        corner.x, corner.y, corner.z),
                    ["origin"] = new JArray(progressDeniedRoot.x,
                        progressDeniedRoot.y, progressDeniedRoot.z),
                    ["route"] = new JArray(
                        progressTaskRoute.x, progressTaskRoute.y,
                        progressTaskRoute.z),
                    ["goal"] = new JArray(
                        progressGoal.x, progressGoal.y, progressGoal.z)
                });
            return accepted;
        }

        /// <summary>
        /// Returns true when it overrides direction and heading for this tick; on false, the caller
        /// keeps the route direction and the current rotation.
        /// </summary>
        private bool SelectBodyProgress(Vector3 root, Vector3 corner,
            Vector3 route, double now, out Vector3 direction, out Quaternion heading)
        {
            direction = route;
            heading = transform.rotation;
            // A moving foot has priority, so the task is paused but not ended.
            if (authored.BodyMovingFootOwns) return false;
            // Leaving narrow, following or adaptive-support mode ends the task.
            if (!authored.NarrowMode || !authored.BodyFollowing ||
                !authored.BodyAdaptiveSupportEnabled)
            {
                EndBodyProgress("mode-ended");
                return false;
            }
            bool valid;
            if (progressTask != 0)
            {
                // The goal tracks the three-support plan only when that plan is for this same task
                // and accepted, and it is refreshed before validation so the route check sees it.
                if (authored.BodyThreeSupportOwns &&
                    authored.BodyThreeSupportTask == progressTask &&
                    authored.BodyThreeSupportPlanAccepted)
                    progressGoal = authored.BodyThreeSupportGoal;
                valid = BodyProgressRouteCurrent(corner, now);
                // While three-support owns, an invalid route only requests an abort; if ownership
                // remains, the body steers straight at the goal with the task id passed positive.
                if (authored.BodyThreeSupportOwns)
                {
                    if (!valid)
                        authored.RequestBodyThreeSupportAbort(
                            "three-task-invalidated");
                    if (authored.BodyThreeSupportOwns)
                    {
                        progressAdvancing = authored.BodyThreeSupportAdvancing;
                        var threeDirection = Vector3.ProjectOnPlane(
                            progressGoal - root, Vector3.up);
                        direction = threeDirection.normalized;
                        heading = WithActualBodyTilt(progressHeading);
                        authored.ConfigureBodyProgress(progressTask,
                            progressGoal, progressLeg);
                        return true;
                    }
                }
                if (progressThreeSupport)
                {
                    if (authored.BodyProgressAcceptedTask != progressTask)
                    {
                        bool retry = authored.CanRetryBodyProgressLine(
                                progressTask) &&
                            progressLine == 0 && now < progressSearchUntil &&
                            valid;
                        TraceBodyProgressLine("three-line-rejected",
                            authored.BodyProgressPreparationFailure ??
                            "three-owner-ended");
                        if (retry)
                        {
                            progressLine++;
                            if (TryNextBodyProgressLine(root, now))
                            {
                                direction = progressDirection;
                                heading = WithActualBodyTilt(
                                    progressHeading);
                                authored.ConfigureBodyProgress(
                                    progressAdvancing ? -progressTask :
                                        progressTask, progressGoal,
                                    progressLeg);
                                return true;
                            }
                        }
                        BodyProgressRejects++;
                        EndBodyProgress(progressLineFailure ??
                            authored.BodyProgressPreparationFailure ??
                            "three-owner-ended");
                        return false;
                    }
                    // Acceptance starts advancing; a matching stationary step leaves the
                    // three-support phase with a fresh 0.45 s deadline.
                    progressAdvancing = true;
                    if (authored.BodyProgressStationaryStepTask == progressTask)
                    {
                        progressThreeSupport = false;
                        progressUntil = now + .45;
                    }
                }
                // Before advancing, the root must stay within 0.035 and 5 degrees of its pose at
                // admission; once advancing, drift is allowed, but the deadline still applies
                // outside three-support.
                if (!valid || (!progressThreeSupport && now >= progressUntil) ||
                    (!progressAdvancing &&
                     ((root - progressDeniedRoot).sqrMagnitude >
                          .035f * .035f ||
                      Quaternion.Angle(transform.rotation,
                          progressHeading) > 5f)))
                {
                    EndBodyProgress("task-invalidated");
                    return false;
                }
                // A failure reported for this task ends it unless the trajectory is holding.
                if (authored.BodyProgressFailedTask == progressTask &&
                    !authored.BodyTrajectoryHolding)
                {
                    BodyProgressRejects++;
                    EndBodyProgress(authored.BodyProgressPreparationFailure);
                    return false;
                }
                if (authored.BodyProgressAcceptedTask == progressTask)
                    progressAdvancing = true;
                // Progress is the root's offset from the denied root projected on
                // progressDirection; arrival also needs the horizontal sideways residual off that
                // line to be within 0.035.
                BodyProgressDistance = Vector3.Dot(root - progressDeniedRoot,
                    progressDirection);
                var displacement = Vector3.ProjectOnPlane(
                    root - progressDeniedRoot, Vector3.up);
                if (progressAdvancing && BodyProgressDistance >=
                    ObruchnikAuthoredLocomotion.BodyProgressArrivalDistance(
                        progressDeniedRoot, progressGoal) &&
                    (displacement - BodyProgressDistance *
                     progressDirection).sqrMagnitude <= .035f * .035f)
                {
                    BodyProgressArrivals++;
                    BodyProgressArrivalNativeProjection = Vector3.Dot(
                        displacement, progressTaskRoute);
                    // A refund needs a non-stationary task, at least 0.015 of movement along the
                    // unnormalized task route, and a horizontal position closer to the corner than
                    // at admission; it gives back one attempt from the budget.
                    bool oneStepRefund =
                        authored.BodyProgressStationaryStepTask !=
                        progressTask &&
                        BodyProgressArrivalNativeProjection >= .015f &&
                        Vector3.ProjectOnPlane(
                                progressCorner - root, Vector3.up)
                            .sqrMagnitude <
                        Vector3.ProjectOnPlane(
                                progressCorner - progressDeniedRoot,
                                Vector3.up)
                            .sqrMagnitude;
                    if (oneStepRefund)
                    {
                        progressAttempts--;
                        BodyProgressRefunds++;
                    }
                    EndBodyProgress(oneStepRefund ? "actual-arrival" :
                        "actual-arrival-no-native-gain");
                    return false;
                }
            }
            else
            {
                // Admission needs no active corridor and a recorded blocker or support denial to
                // react to.
                if (BodyCorridorActive || (!progressBlocker && !progressSupportDenial))
                    return false;
                bool sourceValid = false;
                // The refusal is still fresh only if the root stayed within 0.035 and 5 degrees of
                // the denied pose, a support denial is at most 0.12 s old, and the corner moved
                // less than 0.6.
                if (BodyProgressBlockerCurrent())
                {
                    var sourceMovement = root - progressDeniedRoot;
                    sourceValid = sourceMovement.sqrMagnitude <= .035f * .035f &&
                        (!progressSupportDenial ||
                         now - progressDeniedAt <= .12) &&
                        Quaternion.Angle(transform.rotation,
                            progressDeniedRotation) <= 5f &&
                        (corner - progressCorner).sqrMagnitude <= .36f;
                }
                if (!sourceValid)
                {
                    EndBodyProgress("stale-refusal");
                    return false;
                }
                // Without a ready corridor pose and four soles probed within 0.04 it returns false
                // but keeps the refusal, so a later tick can retry.
                if (!authored.BodyCorridorPoseReady(
                        out string poseFailure) ||
                    ProbeSoles(out var support, .04f) < 4)
                    return false;
                // After at least one admission, gaining 0.30 along the route recorded at the first
                // admission resets the whole attempt budget.
                if (progressAdmissionOrdinal > 0 &&
                    Vector3.Dot(root - progressBudgetRoot,
                        progressBudgetRoute) >= .30f)
                {
                    progressAdmissionOrdinal = 0;
                    progressAttempts = 0;
                    progressRepositionedLeg = -1;
                    progressFollowUpUsed = false;
                    progressHasTransient = false;
                    progressTransientBlocker = null;
                }
                // Two attempts use up the budget; a third needs CanFollowRepositionedSupport for
                // the witness leg and marks the follow-up as used.
                if (progressAttempts >= 2)
                {
                    if (!CanFollowRepositionedSupport(
                            progressWitnessLeg))
                        return false;
                    progressFollowUpUsed = true;
                }
                // Post-increment: only the first admission in a budget window records the root and
                // route used for the reset test above.
                int admissionOrdinal = progressAdmissionOrdinal++;
                if (admissionOrdinal == 0)
                {
                    progressBudgetRoot = root;
                    progressBudgetRoute = route;
                }
                progressAttempts++;
                // A corner that cannot be sampled onto the navmesh is counted as a failed task
                // before any task id is issued.
                if (!NavPoint(corner, out var navigationCorner))
                {
                    BodyProgressFailedTasks++;
                    BodyProgressOutcome = "native-corner-off-mesh";
                    EndBodyProgress("native-corner-off-mesh");
                    return false;
                }
                // Ids come from an increasing serial, so 0 never names a live task; the task gets
                // 1.2 s to progress and a 2 s window for line retries.
                progressTask = ++progressTaskSerial;
                progressThreeSupport = false;
                progressDeniedRoot = root;
                progressTaskRoute = route;
                progressHeading = transform.rotation;
                progressUntil = now + 1.2;
                progressSearchUntil = now + 2.0;
                progressFitsAtAdmission = authored.BodyThreeSupportFits;
                progressLine = 0;
                // Passage case, used when centering is available and the route points along the
                // passage axis (dot above 0.25): centering is scaled by 1/0.12 and clamped to
                // 0.85, so a 0.06 sideways offset adds 0.5 before normalizing.
                if (authored.TryPassageCentering(root,
                        out var centering) &&
                    Vector3.Dot(route, authored.PassageAxis) > .25f)
                {
                    var passageForward = authored.PassageAxis;
                    progressLines[0] = (passageForward +
                        Vector3.ClampMagnitude(centering / .12f, .85f))
                        .normalized;
                    var passageRight = Vector3.Cross(Vector3.up,
                        passageForward);
                    var supportBone = soleBones[progressLeg];
                    // The second line moves 0.045 further toward the side opposite the support
                    // leg, using -1 when the bone lies to the passage's right.
                    float supportSide = supportBone &&
                        Vector3.Dot(supportBone.position - root,
                            passageRight) > 0f ? -1f : 1f;
                    var offsetLine = centering + passageRight *
                        (supportSide * .045f);
                    progressLines[1] = (passageForward +
                        Vector3.ClampMagnitude(offsetLine / .12f, .85f))
                        .normalized;
                }
                else if (progressSupportDenial)
                {
                    var sideways = Vector3.Cross(Vector3.up, route);
                    var supportBone = soleBones[progressLeg];
                    float side = supportBone && Vector3.Dot(
                        supportBone.position - root, sideways) > 0f
                            ? -1f : 1f;
                    progressLines[0] = route;
                    progressLines[1] =
                        (route + sideways * side).normalized;
                }
                else
                {
                    var lateral = Vector3.ProjectOnPlane(route,
                        progressFaceNormal);
                    progressLines[0] = lateral.sqrMagnitude >= .01f
                        ? lateral.normalized : Vector3.zero;
                    progressLines[1] =
                        (progressFaceNormal + route * .5f).normalized;
                }
                BodyProgressDistance = 0f;
                BodyProgressTasks++;
                // At least one candidate line has to be accepted by TryNextBodyProgressLine,
                // otherwise the task is rejected at once.
                if (!TryNextBodyProgressLine(root, now))
                {
                    BodyProgressRejects++;
                    EndBodyProgress(progressLineFailure ?? "no-proved-face-lane");
                    return false;
                }
            }
            // Shared tail for live tasks: steer horizontally at the goal, with the task id negated
            // while advancing.
            var leverage = Vector3.ProjectOnPlane(progressGoal - root,
                Vector3.up);
            direction = leverage.normalized;
            heading = WithActualBodyTilt(progressHeading);
            authored.ConfigureBodyProgress(progressAdvancing ? -progressTask :
                progressTask, progressGoal, progressLeg);
            return true;
        }

        private Quaternion WithActualBodyTilt(Quaternion desiredYaw)
        {
            // Preserve the current tilt and replace only its yaw.
            var current = transform.rotation;
            // Rotates the current rotation about world up by the shortest yaw difference; for
            // example, a current yaw of 350 and a target of 10 gives a delta of +20, not -340.
            float currentYaw = current.eulerAngles.y;
            float targetYaw = desiredYaw.eulerAngles.y;
            float deltaYaw = Mathf.DeltaAngle(currentYaw, targetYaw);
            return Quaternion.AngleAxis(deltaYaw, Vector3.up) * current;
        }

        internal string DiagnosticBodyStepStage { get; private set; }
        internal string DiagnosticBodyStepFailure { get; private set; }
        internal bool DiagnosticCombinedPlayerDenial { get; private set; }
        internal string DiagnosticTranslationOnlyFailure { get; private set; }
        internal string DiagnosticTurnOnlyFailure { get; private set; }
        internal bool DiagnosticYawDeferred { get; private set; }
        internal int BodyTranslationFallbacks { get; private set; }
        internal int BodyTurnFallbacks { get; private set; }
        internal int BodyRecoveryStrideFallbacks { get; private set; }
        internal float BodyTranslationFallbackCommandDistance { get; private set; }

        private void BrakeThreeSupportMotor()
        {
            // Braking applies only under authority, with ready poses, no native hold or grabbers,
            // and some three-support involvement this frame.
            if (!Authority || !authored || !bridge ||
                bridge.poses.State != PhysicalPoseState.Ready ||
                bridge.NativeHeld || bridge.NativeGrabberCount > 0 ||
                (!authored.BodyThreeSupportOwns &&
                 !authored.BodyThreeSupportHolding &&
                 !authored.BodyThreeSupportHandledFrame)) return;
            var capsule = bridge.poses.body;
            if (!ObruchnikPhysicsNumbers.Finite(capsule.velocity) ||
                !ObruchnikPhysicsNumbers.Finite(capsule.angularVelocity))
                return;
            // Clears horizontal linear velocity and yaw rate while keeping vertical velocity and
            // pitch and roll rates; non-finite velocities are left alone.
            capsule.velocity = new Vector3(0f, capsule.velocity.y, 0f);
            var angular = capsule.angularVelocity;
            angular.y = 0f;
            capsule.angularVelocity = angular;
        }

        private Vector3 BodyPassageNextSegment(Vector3 root, Vector3 direction,
            double now)
        {
            // Returns the horizontal vector from the agent's steering corner to a point up to 1.4
            // along the next path segment, or zero when the capsule, the direction or the path
            // does not apply.
            if (fixtureMode || !bridge.poses.MovementCapsule ||
                direction.sqrMagnitude < .01f ||
                direction.sqrMagnitude > 2.4f * 2.4f ||
                !agent.hasPath || agent.pathPending)
                return default;
            var corner = agent.steeringTarget;
            // The commanded direction must already reach the corner, within 0.1 horizontally,
            // before looking past it.
            var uncommitted = Vector3.ProjectOnPlane(corner - root,
                Vector3.up) - direction;
            if (uncommitted.sqrMagnitude > .1f * .1f) return default;
            // The corner cache is refreshed at most every 0.2 s unless the steering corner moves
            // more than 0.1.
            if (now >= passageRouteProbeAt ||
                (corner - passageRouteCorner).sqrMagnitude > .1f * .1f)
            {
                passageRouteProbeAt = now + .2;
                passageRouteCorner = passageRouteEnd = corner;
                int count = agent.path.GetCornersNonAlloc(
                    passageRouteCorners);
                // Stopping at count - 1 keeps i + 1 in range; if the corner is not found in the
                // list, the end stays at the corner and the result is zero.
                for (int i = 0; i < count - 1; i++)
                {
                    if ((passageRouteCorners[i] -
                         corner).sqrMagnitude <= .1f * .1f)
                    {
                        passageRouteEnd = Vector3.MoveTowards(corner,
                            passageRouteCorners[i + 1], 1.4f);
                        break;
                    }
                }
            }
            return Vector3.ProjectOnPlane(passageRouteEnd - corner,
                Vector3.up);
        }
    }
}
