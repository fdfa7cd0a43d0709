/*
 * Plans and stages one leg's swing across three target edges, so that the body pose moves from the
 * saved pose through fitted intermediate poses until that foot lands. TryStageBodyTrajectory is
 * the per-frame entry point. It drops the trajectory when the root drifts, and when no leg is
 * active it picks one from the live support mask and filters it through failure caches and support
 * budgets. BeginBodyTrajectory then snapshots the saved pose and builds the three targets.
 * Planning fits and checks at most two edges per call and publishes a hold pose until all edges
 * pass. After that, StageBodyTrajectoryEdge interpolates the planned poses and
 * CommitTrajectoryLanding plants the foot. Support masks use one bit per leg, so 15 means all four
 * feet are grounded. Planning temporarily overwrites authored, Rig.NativeWorld and the guard's
 * pursuit mask, and restores them in finally blocks.
 */
using Obruchnik.Technical;
using System;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Returns true only when a pose was staged, either as a hold or as an interpolated edge.
        /// handled tells the caller that the trajectory path owns this frame even when the result
        /// is false, and reason carries the failure tag. takeoff is an optional proposed swing
        /// whose leg, endpoints and soles can override the leg choice and the targets.
        /// </summary>
        private bool TryStageBodyTrajectory(Matrix4x4 map, out bool handled,
            out string reason, BodySwing? takeoff = null)
        {
            handled = false;
            reason = null;
            // These per-call outputs are cleared first so that a false return never reports the
            // execution, landing or step clearance of an earlier call.
            trajectoryExecuting = trajectoryLanding = trajectoryClearsStep = false;
            // -1 means no release leg was reacquired. CommitTrajectoryLanding sets it only when a
            // different staged release leg is found planted.
            trajectoryReacquiredRelease = -1;
            if (BodyTrajectoryAbortActive) {
                handled = true;
                // An expired abort ends here with the stored abort result as the reason. A pending
                // abort must begin successfully before any drift check or planning runs.
                if (ExpireTrajectoryAbort()) { reason = BodyTrajectoryAbortResult; return false; }
                if (trajectoryAbortPending && !BeginTrajectoryAbort(map, out reason))
                    return false;
            }
            // Drift tolerances are much tighter during an abort: 3 mm and 0.25 degrees, against
            // SupportRetargetLimit and 5 degrees otherwise. The distance test compares squared
            // values, so the limit is squared as well.
            float origin = BodyTrajectoryAbortActive ? 0.003f : SupportRetargetLimit;
            float yaw = BodyTrajectoryAbortActive ? 0.25f : 5f;
            // This check only applies while a leg is active. trajectoryRoot and trajectoryRotation
            // were captured by BeginBodyTrajectory, so any body motion since then invalidates the
            // planned poses.
            if (trajectoryLeg >= 0 && ((transform.position - trajectoryRoot).sqrMagnitude > origin * origin
                || Quaternion.Angle(transform.rotation, trajectoryRotation) > yaw)) {
                if (BodyTrajectoryAbortActive) HandoffTrajectoryAbort("trajectory-root-drift");
                else if (!RequestTrajectoryAbort("trajectory-root-drift")) {
                    trajectoryLeg = -1;
                    trajectoryReady = false;
                }
                handled = true;
                reason = "trajectory-root-drift";
                return false;
            }
            if (trajectoryLeg < 0) {
                // A transition is final only once no support-valid falling exists and
                // a non-retriable post-transition response has been published. The
                // stage reason need not already be terminal: earlier retriable proposals
                // may have been spent before this final dynamic settle.
                if (bodySwing.leg >= 0
                    || (takeoff == null && (bodyProgressTask != 0 || !bodyStageRejected)))
                    return false;
                // A narrow-mode takeoff with no preparation available and no recent denial for its
                // leg counts as a retake. It is held like a settling proposal below.
                bool progressRetake = takeoff != null && NarrowMode && !clearanceMode
                    && !BodyProgressPreparationAvailable
                    && !RecentAdaptiveFootDenial(takeoff.Value.leg, transform.position);
                // Held proposals return false without handling until the root moves 2 cm (0.02
                // squared is 0.0004) from trajectoryAdvanceOrigin, or until trajectoryAdvanceUntil
                // passes.
                if (((takeoff == null || !AdaptiveProposalStartsGrounded(takeoff.Value))
                    || progressRetake) && Time.timeAsDouble < trajectoryAdvanceUntil) {
                    // A settling grounded proposal, or a rejected stepping proposal whose
                    // native-current landing keeps the old support, is not allowed to
                    // begin elapsed-time retest and cache-budget churn. The caller expires
                    // this hold after its fair progress window or real root drift.
                    if ((transform.position - trajectoryAdvanceOrigin).sqrMagnitude < 0.0004f)
                        return false;
                }
                int live = ReadTrajectorySupports(map);
                // allGrounded is true only when all four support bits are set (1+2+4+8 = 15).
                bool allGrounded = live == 15;
                // With every foot down and a trajectory failure already recorded for an earlier
                // takeoff, a call without a takeoff has nothing new to try.
                if (takeoff == null && allGrounded && trajectoryTakeoff != null
                    && (BodyAdaptiveFailure?.StartsWith(
                        "trajectory", StringComparison.Ordinal) ?? false))
                    return false;
                // SelectTrajectoryLeg prefers legs that are not supporting. A takeoff overrides
                // the choice when selection failed or picked a supporting leg, which lets a
                // grounded takeoff lift a planted foot.
                int leg = SelectTrajectoryLeg(live);
                if (takeoff != null && (leg < 0 || (live & (1 << leg)) != 0))
                    leg = takeoff.Value.leg;
                // progressGrounded marks the case where the supplied takeoff lifts a foot that is
                // currently supporting.
                bool progressGrounded = takeoff != null && leg == takeoff.Value.leg
                    && (live & (1 << leg)) != 0;
                // As a last resort the previously failed leg is retried, but only when the
                // recorded failure is a trajectory failure.
                if (leg < 0 && (BodyAdaptiveFailure?.StartsWith(
                    "trajectory", StringComparison.Ordinal) ?? false))
                    leg = trajectoryFailedLeg;
                if (leg < 0) return false;
                // Lifting a supporting foot needs either an explicit grounded-takeoff demand or a
                // grounded takeoff that has preparation available.
                if ((live & (1 << leg)) != 0 && !AdaptiveGroundedTakeoffDemand
                    && (!progressGrounded || !BodyProgressPreparationAvailable))
                    return false;
                handled = true;
                // The chosen foot's saved native pose is mapped to world space so it can be
                // compared with the foot recorded at the last failure.
                Vector3 failedFoot = map.MultiplyPoint3x4(
                    savedNativePose[Rig.legs[leg].foot].GetColumn(3));
                // cachedPosture is true when this leg failed before from nearly the same posture:
                // root within 2.5 cm and 4 degrees, foot within 2.5 cm, and any recorded obstacle
                // still enabled, active and within 2.5 cm and 4 degrees of where it was.
                bool cachedPosture = trajectoryFailedLeg == leg
                    && (transform.position - trajectoryFailedRoot).sqrMagnitude < 0.025f * 0.025f
                    && Quaternion.Angle(transform.rotation, trajectoryFailedRotation) < 4f
                    && (failedFoot - trajectoryFailedFoot).sqrMagnitude < 0.025f * 0.025f
                    && (trajectoryObstacle == null
                        ? true
                        : (trajectoryObstacle.enabled
                            && trajectoryObstacle.gameObject.activeInHierarchy
                            && (trajectoryObstacle.transform.position
                                    - trajectoryObstaclePoint).sqrMagnitude
                                < 0.025f * 0.025f
                            && Quaternion.Angle(trajectoryObstacle.transform.rotation,
                                trajectoryObstacleRotation) < 4f));
                // All four feet must also lie within 2.5 cm of the supports stored with the
                // failure. The loop stops at the first foot that has moved.
                for (int i = 0; cachedPosture && i < 4; i++) {
                    Vector3 world = map.MultiplyPoint3x4(
                        savedNativePose[Rig.legs[i].foot].GetColumn(3));
                    cachedPosture = (world - trajectoryFailedSupports[i]).sqrMagnitude
                        <= 0.025f * 0.025f;
                }
                // Repeating a cached failure is avoided by switching to another airborne leg. If
                // no such leg exists, the call is counted as a cache hit and returns the cached
                // failure tag. handled is left false when all feet are grounded so the caller can
                // still take other paths.
                if (!progressGrounded && cachedPosture && trajectoryFailedLeg == leg
                    && (trajectoryObstacle || trajectoryRetryUsed
                        || Time.timeAsDouble < trajectoryRetryAt)) {
                    int alternate = SelectTrajectoryLeg(live, leg);
                    if (alternate < 0) {
                        BodyTrajectoryCacheHits++;
                        handled = !allGrounded;
                        reason = "trajectory-cached:" + BodyTrajectoryFailure;
                        return false;
                    }
                    leg = alternate;
                    // The alternate leg has no cached posture of its own, so this flag must not
                    // carry over into trajectoryRetryUsed.
                    cachedPosture = false;
                }
                trajectoryInitialSupportMask = live;
                // Lifting a supporting leg leaves three required supports; moving an already
                // airborne leg needs two. Example: live 0b1011 and leg 2 (airborne) leaves legs 0,
                // 1 and 3, so 3 ≥ 2 passes. Leg 0 (grounded) leaves legs 1 and 3, so 2 < 3 fails.
                int minimumSupports = (live & (1 << leg)) != 0 ? 3 : 2;
                int remainingSupports = 0;
                for (int support = 0; support < 4; support++)
                    if (support != leg && (live & (1 << support)) != 0) remainingSupports++;
                if (remainingSupports < minimumSupports) {
                    // A rejected grounded takeoff leaves handled false so the caller can respond
                    // to the proposal another way.
                    handled = !progressGrounded;
                    reason = "trajectory-insufficient-live-supports";
                    BodyTrajectoryFailure = reason;
                    return false;
                }
                if (progressGrounded && BodyProgressPreparing) {
                    // No current least-motion proposal exists. A valid idle reserve is
                    // consumed as the task's one grounded anchor; otherwise the caller
                    // waits for an exact progress response rather than selecting a leg.
                    if (!BodyProgressPreparationAvailable) {
                        handled = false;
                        return false;
                    }
                    // Recording the task here consumes the idle reserve, so this task gets only
                    // one grounded anchor.
                    bodyProgressPreparedTask = bodyProgressTask;
                } else if (progressGrounded) {
                    // The supplied proposal is the one least-motion candidate for this
                    // root. Continue when still available; never replace it from a
                    // retry, obstacle, or hold cache and never search another edge.
                    if (!CanStartOrdinaryFootTransfer(leg)
                        || traversalDirection.sqrMagnitude < RearStandingInset) {
                        handled = false;
                        return false;
                    }
                    SpendOrdinaryFootTransfer(leg);
                } else {
                    // A gait cycle commonly discovers one non-advancing leg target after
                    // the preceding foot has just reached its. Re-arm once locally, and
                    // only once, after the body has visibly advanced; the exact-root cache
                    // still bounds target proposals and permits one bounded replacement.
                    if (trajectoryRegionAttempts == 0
                        || Vector3.Dot(transform.position - trajectoryRegionOrigin,
                            trajectoryRegionRoute) >= 0.25f) {
                        if (trajectoryRegionAttempts > 0)
                            BodyTrajectoryRegionRearms++;
                        trajectoryRegionOrigin = transform.position;
                        trajectoryRegionRoute = traversalDirection;
                        trajectoryRegionAttempts = 0;
                    }
                    // At most two non-takeoff attempts are allowed per region before the region is
                    // reported as exhausted.
                    if (trajectoryRegionAttempts >= 2) {
                        handled = !allGrounded;
                        reason = "trajectory-region-exhausted";
                        BodyTrajectoryFailure = reason;
                        return false;
                    }
                    trajectoryRegionAttempts++;
                    // Records whether this attempt reuses a cached failure posture. The cache gate
                    // above then refuses a further retry from that same posture.
                    trajectoryRetryUsed = cachedPosture;
                }
                // The takeoff is kept only for grounded progress transfers. A progress task id of
                // 0 means the targets will not come from a progress task.
                trajectoryTakeoff = progressGrounded ? takeoff : null;
                trajectoryProgressTask = progressGrounded ? bodyProgressTask : 0;
                trajectoryProgressGoal = bodyProgressGoal;
                // A failure to build targets for both variants is cached against this leg and
                // posture so the same attempt is not repeated immediately.
                if (!BeginBodyTrajectory(map, leg, live, out reason)) {
                    CacheBodyTrajectoryFailure(map, leg, reason);
                    return false;
                }
            }

            handled = true;
            if (!trajectoryReady) {
                // Planning is spread over calls: each call fits at most two edges, so the three
                // edges take at least two calls.
                for (int i = 0; i < 2 && !trajectoryReady; i++) {
                    if (PlanBodyTrajectoryEdge(map, out reason)) {
                        // All edges have passed once trajectoryPlanEdge reaches
                        // TrajectoryEdgeCount. An abort reports "executing" instead of counting a
                        // plan.
                        if (++trajectoryPlanEdge == TrajectoryEdgeCount) {
                            trajectoryReady = true;
                            if (BodyTrajectoryAbortActive) BodyTrajectoryAbortResult = "executing";
                            else BodyTrajectoryPlans++;
                        }
                        continue;
                    }
                    BodyTrajectoryRejects++;
                    // The first rejection switches to the alternate target variant and restarts
                    // planning from edge 0. The post-increment test allows this only once, and not
                    // at all if BeginBodyTrajectory already fell back to variant 1.
                    if (trajectoryVariant++ == 0 && BuildBodyTrajectoryTargets(map, out reason)) {
                        trajectoryPlanEdge = 0;
                        continue;
                    }
                    CacheBodyTrajectoryFailure(map, trajectoryLeg, reason);
                    return false;
                }
                // While planning is incomplete, the saved pose is published as a hold so the body
                // stays still between planning calls.
                if (!trajectoryReady) return PublishTrajectoryHold(map, out reason);
            }
            return StageBodyTrajectoryEdge(map, out reason);
        }

        /// <summary>
        /// Clears the ordinary transfer and correction budgets once the body has advanced
        /// RearStandingInset along the route recorded at the first spend. A zero normal mask means
        /// nothing has been spent, so there is nothing to clear.
        /// </summary>
        private void RefreshTrajectoryNormalBudget()
        {
            if (trajectoryNormalMask == 0 || Vector3.Dot(transform.position - trajectoryNormalOrigin,
                trajectoryNormalRoute) < RearStandingInset) return;
            trajectoryNormalMask = trajectoryCorrectionMask = 0;
            BodyTrajectoryNormalRearms++;
        }

        /// <summary>
        /// A leg may start an ordinary transfer when its normal bit is unspent or a passage
        /// follow-up is open for it. Outside clearance mode, one extra correction is allowed after
        /// a recent adaptive denial at the current root.
        /// </summary>
        private bool CanStartOrdinaryFootTransfer(int leg)
        {
            int bit = 1 << leg;
            return (trajectoryNormalMask & bit) == 0 || PassageFollowUpAvailable(leg)
                || (!clearanceMode && (trajectoryCorrectionMask & bit) == 0
                    && RecentAdaptiveFootDenial(leg, transform.position));
        }

        /// <summary>
        /// The first spend in a budget period records the origin and route that
        /// RefreshTrajectoryNormalBudget measures advance against. A second spend for the same leg
        /// also consumes its correction bit.
        /// </summary>
        private void SpendOrdinaryFootTransfer(int leg)
        {
            int bit = 1 << leg;
            if (trajectoryNormalMask == 0) {
                trajectoryNormalOrigin = transform.position;
                trajectoryNormalRoute = traversalDirection;
            }
            if ((trajectoryNormalMask & bit) != 0) trajectoryCorrectionMask |= bit;
            trajectoryNormalMask |= bit;
            // Any open passage follow-up for this leg is consumed so it can authorise only one
            // transfer.
            if (PassageFollowUpAvailable(leg)) passageFollowUpLeg = -1;
        }

        /// <summary>
        /// A follow-up stays valid only for its own leg, outside clearance mode, before
        /// passageFollowUpUntil, with the root within 8 mm of where it was granted, and while a
        /// recent denial exists.
        /// </summary>
        private bool PassageFollowUpAvailable(int leg)
        {
            return leg == passageFollowUpLeg && !clearanceMode
                && Time.timeAsDouble < passageFollowUpUntil
                && (transform.position - passageFollowUpRoot).sqrMagnitude < 0.008f * 0.008f
                && RecentAdaptiveFootDenial(leg, transform.position);
        }

        /// <summary>
        /// Returns an airborne leg in priority order: the adaptive release leg, then the last
        /// failed leg, then the lowest-numbered free leg, always skipping excluded. Example: live
        /// 0b1101 with neither leg set returns leg 1, and with excluded set to 1 it returns -1.
        /// </summary>
        private int SelectTrajectoryLeg(int liveSupports, int excluded = -1)
        {
            if (adaptiveReleaseLeg >= 0 && adaptiveReleaseLeg != excluded
                && (liveSupports & (1 << adaptiveReleaseLeg)) == 0)
                return adaptiveReleaseLeg;
            if (trajectoryFailedLeg >= 0 && trajectoryFailedLeg != excluded
                && (liveSupports & (1 << trajectoryFailedLeg)) == 0)
                return trajectoryFailedLeg;
            for (int leg = 0; leg < 4; leg++)
                if (leg != excluded && (liveSupports & (1 << leg)) == 0) return leg;
            // With no exclusion, the fallback may return a grounded leg (the release leg, or the
            // leg parsed from the adaptive failure). Callers test its support bit before using it.
            return excluded >= 0 ? -1 :
                (adaptiveReleaseLeg < 0
                    ? BodyStepFailureLeg(BodyAdaptiveFailure, out _)
                    : adaptiveReleaseLeg);
        }

        private int ReadTrajectorySupports(Matrix4x4 map)
        {
            int mask = 0;
            for (int leg = 0; leg < 4; ++leg) {
                // The foot bone is taken from the saved native pose and mapped to world space. Its
                // sole rotation comes from the leg's foot offset, so the ground probe uses the
                // whole-sole orientation.
                Matrix4x4 bone = map * savedNativePose[Rig.legs[leg].foot];
                Vector3 native = bone.GetColumn(3);
                Matrix4x4 sole = bone * Rig.legs[leg].footOffset;
                // A leg counts as supporting only when the probe hits ground within
                // SupportRetargetFloorTolerance vertically of the foot. Support points are written
                // only for legs that pass, so entries for other legs keep earlier values.
                if (Ground(leg, native, sole.rotation, out Vector3 actual,
                    out _) && Mathf.Abs(actual.y - native.y)
                    <= SupportRetargetFloorTolerance) {
                    trajectorySupportPoints[leg] = native;
                    mask |= 1 << leg;
                }
            }
            return mask;
        }

        private bool BeginBodyTrajectory(Matrix4x4 map, int leg, int liveSupports,
            out string reason)
        {
            // The buffers are reallocated only when the rig's binding count changes. Index 0 holds
            // the starting pose and indices 1 to 3 hold the pose fitted after each of the three
            // edges.
            if (trajectoryPositions == null
                || trajectoryPositions[0].Length != Rig.bindings.Length) {
                trajectoryPositions = new Vector3[4][];
                trajectoryRotations = new Quaternion[4][];
                trajectoryNative = new Matrix4x4[4][];
                for (int stage = 0; stage <= 3; stage++) {
                    trajectoryPositions[stage] = new Vector3[Rig.bindings.Length];
                    trajectoryRotations[stage] = new Quaternion[Rig.bindings.Length];
                    trajectoryNative[stage] = new Matrix4x4[authored.Length];
                }
                trajectoryAuthored = new Matrix4x4[authored.Length];
                trajectoryCoreSource = new Matrix4x4[authored.Length];
                trajectorySamplePositions = new Vector3[Rig.bindings.Length];
                trajectorySampleRotations = new Quaternion[Rig.bindings.Length];
            }
            // During an abort the origin from the interrupted trajectory is kept, so the abort
            // does not overwrite the state it returns to.
            if (!BodyTrajectoryAbortActive)
                RememberTrajectoryOrigin(map, leg, liveSupports);
            trajectoryLeg = leg;
            // The root, rotation and route captured here are what TryStageBodyTrajectory tests for
            // drift and what the generic targets follow.
            trajectoryRoot = transform.position;
            trajectoryRotation = transform.rotation;
            trajectoryRoute = traversalDirection;
            trajectoryVariant = trajectoryPlanEdge = trajectoryEdge = 0;
            trajectoryProgress = 0f;
            trajectoryReady = false;
            trajectoryPreparedForefoot = -1;
            // Forefoot preparation is allowed only for a fully supported, non-progress takeoff
            // with a negative rest z, outside aborts and clearance mode. It also needs the
            // forefeet in the passage, an unspent or distant (over 0.4) passage preparation, a
            // denied hinge with a recent denial, and a takeoff moving more than 0.08 along the
            // portal direction.
            trajectoryMayPrepareForefoot = liveSupports == 15 && trajectoryProgressTask == 0
                && trajectoryTakeoff != null
                && !BodyTrajectoryAbortActive && !clearanceMode
                && Rig.legs[leg].rest.z < 0f && ForefeetInPassage()
                && (!passagePreparationSpent || (portalPoint - passagePreparationCenter).sqrMagnitude
                    > 0.4f * 0.4f)
                && adaptiveDeniedHinge && RecentAdaptiveFootDenial(leg, trajectoryRoot)
                && Vector3.Dot(trajectoryTakeoff.Value.to - trajectoryTakeoff.Value.from,
                    portalDirection) > 0.08f;
            trajectoryInitialSupportMask = trajectorySupportMask = liveSupports;
            // The swinging leg's bit is removed so planning and staging pin only the remaining
            // supports.
            trajectorySupportMask &= ~(1 << leg);
            Array.Copy(savedPositions, trajectoryPositions[0], savedPositions.Length);
            Array.Copy(savedRotations, trajectoryRotations[0], savedRotations.Length);
            Array.Copy(savedNativePose, trajectoryNative[0], savedNativePose.Length);
            // The pose core starts from the native pose during an abort and from the authored
            // curve otherwise. PlanBodyTrajectoryEdge reloads it before every fit.
            Array.Copy(BodyTrajectoryAbortActive ? savedNativePose : authored,
                trajectoryCoreSource, authored.Length);
            // Variant 0 targets are tried first. If no landing exists, the alternate variant is
            // used, and that variant also shapes how SetTrajectoryTakeoffTargets and later
            // rejections behave.
            if (BuildBodyTrajectoryTargets(map, out reason)) return true;
            trajectoryVariant = 1;
            return BuildBodyTrajectoryTargets(map, out reason);
        }

        private bool BuildBodyTrajectoryTargets(Matrix4x4 map, out string reason)
        {
            int leg = trajectoryLeg;
            Matrix4x4 start = map * trajectoryNative[0][Rig.legs[leg].foot];
            Vector3 current = start.GetColumn(3);
            // The current sole orientation is taken from the stage-0 foot so that the targets
            // start from where planning starts.
            Quaternion currentSole = (start * Rig.legs[leg].footOffset).rotation;
            if (BodyTrajectoryAbortActive)
                return BuildTrajectoryAbortTargets(current, out reason);
            // planted is the sole's up axis in world space. Rotating it onto world up gives a
            // level sole with the same heading, which the generic and ground-probe paths land
            // with.
            Vector3 planted = currentSole * (Quaternion.Inverse(Rig.legs[leg].soleBasis)
                * Vector3.up);
            trajectorySole = Quaternion.FromToRotation(planted, Vector3.up) * currentSole;
            if (trajectoryProgressTask > 0 && trajectoryTakeoff != null) {
                BodySwing task = trajectoryTakeoff.Value;
                Vector3 landing = task.to;
                trajectorySole = task.toSole;
                // A preparation proposal is only root-sampled here: it must carry its
                // planner's receipt and the shoulder-relative grounded gate. The cache
                // or earlier feet can never synthesise a landing for a new root/source.
                if (!(trajectoryVariant == 0
                        ? bodyProgressPrimaryLanding
                        : TryProgressPreparationLanding(leg, task.from, task.fromSole,
                            trajectoryRoot, trajectoryProgressGoal, bodyProgressFootFrame,
                            trajectoryVariant, out landing, out trajectorySole))) {
                    reason = "progress-preparation-no-endpoint:" + trajectoryVariant;
                    return false;
                }
                SetTrajectoryTakeoffTargets(current, landing);
                reason = null;
                return true;
            }
            if (trajectoryTakeoff != null) {
                BodySwing task = trajectoryTakeoff.Value;
                trajectorySole = task.toSole;
                // The takeoff's landing must still exist under the whole sole within
                // SupportRetargetFloorTolerance of the proposed height, or the takeoff is
                // rejected.
                if (!Ground(leg, task.to, trajectorySole, out Vector3 landing, out _)
                    || Mathf.Abs(landing.y - task.to.y)
                        > SupportRetargetFloorTolerance) {
                    reason = "trajectory-takeoff-no-whole-sole-landing";
                    return false;
                }
                SetTrajectoryTakeoffTargets(current, landing);
                reason = null;
                return true;
            }
            // Without a hint obstacle, blocked points horizontally from the root toward the foot.
            // With one, it points horizontally away from the obstacle bounds, falling back to the
            // bounds centre when the foot lies inside them.
            Vector3 blocked = Vector3.ProjectOnPlane(current - trajectoryRoot, Vector3.up).normalized;
            if (trajectoryHintObstacle) {
                Bounds bounds = trajectoryHintObstacle.bounds;
                Vector3 normal = Vector3.ProjectOnPlane(current
                    - bounds.ClosestPoint(current), Vector3.up);
                if (normal.sqrMagnitude < 0.0001f)
                    normal = Vector3.ProjectOnPlane(current - bounds.center, Vector3.up);
                if (normal.sqrMagnitude > 0.0001f) blocked = normal.normalized;
            }
            // Variant 1 removes the blocked component from the route and renormalises it on the
            // horizontal plane, so the foot steps sideways along the obstacle.
            Vector3 route = trajectoryVariant == 0
                ? trajectoryRoute
                : Vector3.ProjectOnPlane(trajectoryRoute - blocked * Vector3.Dot(
                    trajectoryRoute, blocked), Vector3.up).normalized;
            // The foot first moves outward along blocked and then along the route, by
            // RearStandingInset each for variant 0 or 5.5 cm each for variant 1.
            Vector3 standing = current + blocked * (trajectoryVariant == 0 ? RearStandingInset : 0.055f);
            Vector3 target = standing + route * (trajectoryVariant == 0 ? RearStandingInset : 0.055f);
            // A landing more than 12 cm above or 55 cm below the current foot is rejected.
            if (!Ground(leg, target, trajectorySole, out Vector3 landing2, out _)
                || landing2.y - current.y > 0.12f || current.y - landing2.y > 0.55f) {
                reason = "trajectory-no-whole-sole-landing";
                return false;
            }
            // Both lifted waypoints share a clearance height above the higher of the current foot
            // and the landing. Example: current y 0 and landing y 0.02 with variant 0 give max(0,
            // 0.085), which is 0.085.
            float height = Mathf.Max(current.y, landing2.y + (trajectoryVariant == 0
                ? 0.065f : 0.045f));
            standing.y = target.y = height;
            trajectoryTargets[0] = standing;
            trajectoryTargets[1] = target;
            trajectoryTargets[2] = landing2;
            reason = null;
            return true;
        }

        private void SetTrajectoryTakeoffTargets(Vector3 start, Vector3 landing)
        {
            // Variant 0 lifts BodySwingLift above the higher endpoint, places the lift 15% along
            // the path and the second waypoint at the LandingPhaseSpeed fraction. Variant 1 rises
            // straight up, moves straight over the landing, then descends. Example for variant 1:
            // start (0,0,0) and landing (0.2,0.02,0) give waypoints (0,0.065,0) and (0.2,0.065,0).
            float height = Mathf.Max(start.y, landing.y) + (trajectoryVariant == 0
                ? BodySwingLift : 0.045f);
            Vector3 lifted = Vector3.Lerp(start, landing, trajectoryVariant == 0 ? .15f : 0f);
            Vector3 target = Vector3.Lerp(start, landing,
                trajectoryVariant == 0 ? LandingPhaseSpeed : 1f);
            lifted.y = target.y = height;
            trajectoryTargets[0] = lifted;
            trajectoryTargets[1] = target;
            trajectoryTargets[2] = landing;
        }

        /// <summary>
        /// Fits the pose for one edge, moving from stage trajectoryPlanEdge to the next stage, and
        /// checks the transition between the two. The final edge also verifies touchdown and, for a
        /// leg that started grounded, the onward native step. Everything it overwrites is restored
        /// in finally.
        /// </summary>
        private bool PlanBodyTrajectoryEdge(Matrix4x4 map, out string reason)
        {
            int edge = trajectoryPlanEdge;
            Array.Copy(authored, trajectoryAuthored, authored.Length);
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            LayerMask pursuit = guard.PursuitSupportMask;
            try {
                // The pursuit support mask is cleared during fitting and restored afterwards.
                guard.PursuitSupportMask = default;
                // The remaining supports are pinned from the stage-0 native pose, so every edge
                // fits against the same planted feet.
                PrepareTrajectoryFeet(map, trajectoryNative[0], trajectorySupportMask);
                Array.Copy(trajectoryCoreSource, authored, authored.Length);
                // The leg branches are re-seeded from the previous edge's committed pose so that
                // each edge fit continues from the last accepted one.
                SeedTrajectoryLegs(trajectoryNative[edge]);
                points[trajectoryLeg] = trajectoryTargets[edge];
                soles[trajectoryLeg] = trajectorySole;
                if (!FitPassagePose(out reason, exact: true, preferAuthoredPitch: true))
                    return false;
                // The fitted pose becomes the next stage, which the next edge seeds from and
                // staging interpolates toward.
                CaptureTrajectoryPose(trajectoryPositions[edge + 1],
                    trajectoryRotations[edge + 1]);
                Array.Copy(Rig.NativeWorld, trajectoryNative[edge + 1], authored.Length);
                if (!CheckTrajectoryTransition(
                    trajectoryPositions[edge], trajectoryRotations[edge],
                    trajectoryPositions[edge + 1], trajectoryRotations[edge + 1], out reason))
                    return false;
                // Edges 0 and 1 only need a valid transition. The extra checks below apply to the
                // last edge.
                if (edge < 2) return true;
                Matrix4x4 finalBone = TrajectoryLiveFoot(trajectoryLeg);
                Vector3 final = finalBone.GetColumn(3);
                Quaternion finalSole = (finalBone * Rig.legs[trajectoryLeg].footOffset).rotation;
                // The planned foot must rest on ground within 12 mm vertically.
                if (!Ground(trajectoryLeg, final, finalSole, out Vector3 resolved, out _)
                    || Mathf.Abs(resolved.y - final.y) > 0.012f) {
                    reason = "trajectory-planned-touchdown";
                    return false;
                }
                // The native step check runs only when the swinging leg was lifted from support.
                // It treats that leg as planted again at its planned landing.
                if (BodyTrajectoryAbortActive
                    || (trajectoryInitialSupportMask & (1 << trajectoryLeg)) == 0) return true;
                PrepareTrajectoryFeet(map, trajectoryNative[edge + 1],
                    trajectorySupportMask | (1 << trajectoryLeg));
                if (CheckTrajectoryNativeIncrement(out reason)) return true;
                int failed;
                // One native-anchored hinge failure is tolerated: the failing leg must be a later
                // index with positive rest z, and forefoot preparation must be allowed. That leg
                // is then recorded as the prepared forefoot instead of rejecting the plan.
                if (!trajectoryMayPrepareForefoot
                    || !(reason?.StartsWith("trajectory-native-anchored:"
                        + "authored-hinge-unreachable-", StringComparison.Ordinal) ?? false)
                    || (failed = BodyStepFailureLeg(reason, out _)) <= trajectoryLeg
                    || Rig.legs[failed].rest.z <= 0f) return false;
                // Refuse only when the later leg was checked while this leg was still
                // airborne. A planted predecessor is the intended relay, and one cached
                // authored curve cannot prove an independent later proposal.
                trajectoryPreparedForefoot = failed;
                reason = null;
                return true;
            }
            finally {
                guard.PursuitSupportMask = pursuit;
                // Restores the saved local pose, native world matrices and authored curve. The
                // physics sync lets later probes see the restored transforms rather than the trial
                // pose.
                ApplyTrajectoryLocal(savedPositions, savedRotations, savedPositions,
                    savedRotations, 0f);
                Array.Copy(savedNativePose, Rig.NativeWorld, savedNativePose.Length);
                Array.Copy(trajectoryAuthored, authored, authored.Length);
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Marks every node from node up to hip through parent links, including hip itself. A
        /// negative parent ends the walk.
        /// </summary>
        private void MarkTrajectoryLegBranch(int node, int hip)
        {
            while (node >= 0) {
                trajectoryLegNodes[node] = true;
                if (node == hip) break;
                node = Rig.nodes[node].parent;
            }
        }

        private void SeedTrajectoryLegs(Matrix4x4[] committed)
        {
            // Full-body hints contaminate arms and crossed telescopic jaws. Every
            // rejected attempt therefore returns to the gate-accepted curve before
            // seeding only the complete four-leg auxiliary branches (hip through foot,
            // ankle, and sole). Arbitrary chains through a replaced root-layout edge
            // are discovered between initial root locals and the committed pose.
            if (trajectoryLegNodes == null || trajectoryLegNodes.Length != Rig.nodes.Length) {
                trajectoryLegNodes = new bool[Rig.nodes.Length];
                // Each leg's upper, middle, lower, foot and ankle chains are marked up to the hip,
                // so only leg nodes are re-seeded.
                foreach (ObruchnikTerrainRig.Leg leg in Rig.legs) {
                    MarkTrajectoryLegBranch(leg.upper, leg.hip);
                    MarkTrajectoryLegBranch(leg.middle, leg.hip);
                    MarkTrajectoryLegBranch(leg.lower, leg.hip);
                    MarkTrajectoryLegBranch(leg.foot, leg.hip);
                    MarkTrajectoryLegBranch(leg.ankle, leg.hip);
                }
            }
            // Each marked node keeps its committed local transform relative to its parent but is
            // placed under the parent's authored transform. Nodes are visited in ascending index,
            // so a marked parent with a lower index is rewritten before its child reads it.
            for (int node = 0; node < trajectoryLegNodes.Length; node++) {
                if (!trajectoryLegNodes[node]) continue;
                int parent = Rig.nodes[node].parent;
                authored[node] = parent < 0 ? committed[node]
                    : authored[parent] * committed[parent].inverse * committed[node];
            }
        }

        private bool CheckTrajectoryNativeIncrement(out string reason)
        {
            // For a progress transfer the check defers to that task's path, and it fails if the
            // task changed since planning.
            if (trajectoryProgressTask > 0) {
                if (trajectoryProgressTask == bodyProgressTask)
                    return CheckBodyProgressPath(trajectoryProgressGoal, out reason);
                reason = "progress-task-changed";
                return false;
            }
            // A squared route no larger than RearStandingInset gives no direction to probe.
            if (trajectoryRoute.sqrMagnitude <= RearStandingInset) {
                reason = "trajectory-no-native-direction";
                return false;
            }
            int releaseLeg = adaptiveReleaseLeg;
            // The release leg is cleared only during the probe when that leg is already planted.
            // finally always restores it.
            if (releaseLeg >= 0 && planted[releaseLeg]) adaptiveReleaseLeg = -1;
            try {
                // Probes a step of 0.02 times the route from the current rotation, then the
                // supported fixed-command probe when adaptive support is enabled. Each failure is
                // prefixed with its stage.
                if (!BodyStepClear(trajectoryRoute * 0.02f, transform.rotation, out reason,
                    false)) {
                    reason = "trajectory-native-increment:" + reason;
                    return false;
                }
                // Telescopic spine/neck/head or crossed arms can reach a visually
                // admitted four-leg surface by collapsing. The bounded-cost and
                // local-activation gates are still required, but a collapsed supported
                // body cannot be the learned curve. A later probe may replace it only by
                // spending an unused authored alternative for the same leg.
                if (BodyAdaptiveSupportEnabled && !SupportedFixedCommandClear(
                    trajectoryRoute * 0.02f, transform.rotation, out reason, trajectoryProbe:
                    true, actualCommand: false)) {
                    reason = "trajectory-native-anchored:" + reason;
                    return false;
                }
                return true;
            }
            finally { adaptiveReleaseLeg = releaseLeg; }
        }

        private bool PublishTrajectoryHold(Matrix4x4 map, out string reason)
        {
            // The hold is valid only if pinning the initial supports reproduces exactly the
            // initial contact mask. Otherwise the failure is cached.
            PrepareTrajectoryFeet(map, savedNativePose, trajectoryInitialSupportMask);
            if (contacts != trajectoryInitialSupportMask) {
                reason = "trajectory-hold-support";
                CacheBodyTrajectoryFailure(map, trajectoryLeg, reason);
                return false;
            }
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            LayerMask pursuit = guard.PursuitSupportMask;
            try {
                guard.PursuitSupportMask = default;
                // The saved native pose is reposed with the current pins. The hold is accepted
                // only if moving from the saved pose to it passes the transition check.
                if (Rig.PoseAuthored(savedNativePose, points, soles, false, out reason,
                    false, true)) {
                    CaptureTrajectoryPose(trajectorySamplePositions,
                        trajectorySampleRotations);
                    if (CheckTrajectoryTransition(savedPositions, savedRotations,
                        trajectorySamplePositions, trajectorySampleRotations, out reason))
                        return true;
                }
                CacheBodyTrajectoryFailure(map, trajectoryLeg, reason);
                return false;
            }
            finally { guard.PursuitSupportMask = pursuit; }
        }

        private bool StageBodyTrajectoryEdge(Matrix4x4 map, out string reason)
        {
            int edge = trajectoryEdge;
            // Progress advances by deltaTime / 0.08, so each edge lasts 0.08 s. Example: progress
            // 0.8 with a 0.02 s step gives min(1, 1.05), which is 1.
            float progress = Mathf.Min(1f, trajectoryProgress
                + bodyFootDeltaTime / 0.08f);
            ApplyTrajectoryLocal(trajectoryPositions[edge], trajectoryRotations[edge],
                trajectoryPositions[edge + 1], trajectoryRotations[edge + 1], progress);
            CaptureTrajectoryPose(trajectorySamplePositions, trajectorySampleRotations);
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            LayerMask pursuit = guard.PursuitSupportMask;
            try {
                guard.PursuitSupportMask = default;
                // Each sample is checked against the saved pose rather than the previous sample,
                // so any rejected step is measured from the pose the body actually holds.
                if (!CheckTrajectoryTransition(savedPositions, savedRotations,
                    trajectorySamplePositions, trajectorySampleRotations, out reason)) {
                    BodyTrajectoryRejects++;
                    CacheBodyTrajectoryFailure(map, trajectoryLeg, reason);
                    return false;
                }
                CaptureAuthored();
                // The supports are re-pinned from the interpolated authored pose before the
                // landing is committed and the pose is published.
                PrepareTrajectoryFeet(map, authored, trajectorySupportMask);
                // Landing happens only when the final edge reaches full progress. The landing
                // commit runs before posing so the planted foot is pinned.
                trajectoryLanding = edge == 2 && progress >= 1f;
                if (trajectoryLanding && !CommitTrajectoryLanding(map, out reason))
                    return false;
                if (!Rig.PoseAuthored(authored, points, soles, false, out reason, false, true))
                    return false;
                // The publish must clear the terrain skin guard. Its last failure is appended to
                // the reason.
                if (!guard.Clear()) {
                    reason = "trajectory-publish:" + guard.LastFailure;
                    CacheBodyTrajectoryFailure(map, trajectoryLeg, reason);
                    return false;
                }
                if (BodyTrajectoryAbortActive && !TrajectoryAbortPublishedSupportsClear()) {
                    reason = "abort-published-support-mismatch";
                    CacheBodyTrajectoryFailure(map, trajectoryLeg, reason);
                    return false;
                }
                // After a normal landing, the onward native step is probed only to report whether
                // the step clears.
                if (trajectoryLanding && !BodyTrajectoryAbortActive)
                    trajectoryClearsStep = CheckTrajectoryNativeIncrement(out _);
                // Only the staged edge and progress are written here, with a full edge advancing
                // to the next edge at 0. trajectoryEdge and trajectoryProgress stay unchanged in
                // this method.
                stagedTrajectoryEdge = progress >= 1f ? edge + 1 : edge;
                stagedTrajectoryProgress = progress >= 1f ? 0f : progress;
                trajectoryExecuting = true;
                return true;
            }
            finally { guard.PursuitSupportMask = pursuit; }
        }

        private bool CommitTrajectoryLanding(Matrix4x4 map, out string reason)
        {
            int leg = trajectoryLeg;
            // The staged foot must find ground within 12 mm vertically before it is planted.
            if (!Ground(leg, points[leg], soles[leg], out Vector3 landing, out float height)
                || Mathf.Abs(landing.y - points[leg].y) > 0.012f) {
                reason = "trajectory-actual-touchdown";
                CacheBodyTrajectoryFailure(map, leg, reason);
                return false;
            }
            anchors[leg] = points[leg];
            anchorSoles[leg] = soles[leg];
            planted[leg] = true;
            contacts |= 1 << leg;
            // SupportHeight is a running mean over all ground contacts. Example: a mean of 0.1
            // over 3 contacts plus a height of 0.2 gives (0.3 + 0.2) / 4, which is 0.125.
            SupportHeight = (SupportHeight * GroundContacts + height) / (GroundContacts + 1);
            GroundContacts++;
            plantSerial[leg]++;
            // A staged release leg that is planted now, including the landing leg itself, is
            // cleared. It is reported as reacquired only when it differs from the leg that just
            // landed.
            if (stagedAdaptiveReleaseLeg >= 0 && planted[stagedAdaptiveReleaseLeg]) {
                if (stagedAdaptiveReleaseLeg != leg) trajectoryReacquiredRelease = stagedAdaptiveReleaseLeg;
                stagedAdaptiveReleaseLeg = -1;
            }
            reason = null;
            return true;
        }
    }
}
