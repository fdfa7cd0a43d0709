/*
 * Steers a narrow-mode body around obstacles along short, checked lanes that leave the native
 * navmesh route and later rejoin it, and prepares body-progress line tasks after support denials.
 * TryBodyCorridor either keeps an active corridor going, by tracking progress, steering and ending
 * it on timeout, pose change or corner change, or starts one by trying a portal side step, then a
 * furniture lane, then a ring of fixed-angle offsets. Every candidate must pass a level capsule
 * lane, an endpoint-on-navmesh test, reconnection to the native corner and a two-step articulated
 * preview. The corridor fields written when a lane starts are the shared state read by the active
 * branch on later calls. OfferBodyProgress turns a denial reason into a witness leg and pose,
 * which TryNextBodyProgressLine uses to try at most two 0.12 m lines.
 */
using System;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Obruchnik.Technical;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>
        /// Bounded one-leg changes of command use the same body command as every other route.
        /// Its success is verified independently; rejection costs the detour budget.
        /// </summary>
        private bool TryBodyCorridor(Vector3 root, Vector3 corner, Vector3 route, double now,
            out Vector3 direction, out Quaternion heading)
        {
            // These defaults are what callers receive on every false return, and also from the
            // rejoin branch when it returns true: the native route at the current rotation.
            direction = route; heading = transform.rotation;
            if (BodyCorridorActive) {
                // Once an advance leg has begun, progress is measured from the advance origin
                // rather than from the corridor's first root.
                Vector3 corridorStart = corridorAdvancing ? corridorAdvanceOrigin : corridorRoot;
                // Max keeps progress from ever decreasing, so backward sway cannot undo it; only
                // forward motion along the corridor direction counts.
                BodyCorridorProgress = Mathf.Max(BodyCorridorProgress,
                    Vector3.Dot(root - corridorStart, corridorDirection));
                // Only the horizontal part is kept, so a height difference at the lane end does
                // not hold off arrival.
                Vector3 remaining = Vector3.ProjectOnPlane(corridorEnd - root, Vector3.up);
                // Each branch that ends the corridor falls through to the final false return, so
                // the caller falls back to the native route on that same call.
                if (!authored.NarrowMode) EndBodyCorridor("pose-mode-changed");
                else if (!BodyCorridorCornerStillReachable(corner)) EndBodyCorridor("native-corner-changed");
                else if (now >= corridorUntil)
                    EndBodyCorridor(corridorRejoining ? "rejoin-timeout" : "offset-no-progress");
                else if (corridorRejoining || (!authored.BodyMovingFootOwns &&
                                               remaining.magnitude < Mathf.Min(0.10f,
                                                   Vector3.Distance(corridorStart, corridorEnd) * .20f))) {
                    // Arrival means being within the smaller of 0.10 m and a fifth of the corridor
                    // length: a 0.4 m corridor arrives within 0.08 m, a 1 m corridor within 0.10
                    // m. When the moving foot owns body motion, only an ongoing rejoin reaches
                    // this branch.
                    if (!corridorRejoining) {
                        // A corridor that has already advanced is not advanced again. A successful
                        // advance keeps the corridor heading, adjusted to the body's actual tilt.
                        if (!corridorAdvancing && TryAdvanceAlongBodyOffset(root, now, out Vector3 advanceDirection)) {
                            direction = advanceDirection;
                            heading = WithActualBodyTilt(corridorHeading);
                            return true;
                        }
                        // The rejoin has 0.55 s; running past it ends the corridor through the
                        // timeout branch with "rejoin-timeout".
                        corridorRejoining = true; corridorUntil = now + 0.55;
                        TraceBodyCorridor("rejoin-start");
                    }
                    // The rejoin command is dropped once the native route no longer agrees with
                    // the rejoin direction, that is, when their dot product is at or below 0.80.
                    if (corridorRejoinCommand && Vector3.Dot(route, corridorRejoinDirection) <= 0.80f)
                        corridorRejoinCommand = false;
                    // The corridor ends only after the root has moved at least 35 mm along the
                    // rejoin direction, the agent is on the navmesh and at least three soles
                    // touch. Until then the rejoin keeps returning true with the native-route
                    // defaults.
                    if (corridorRejoinCommand &&
                        Vector3.Dot(root - corridorRejoinOrigin, corridorRejoinDirection) >= 0.035f &&
                        agent.isOnNavMesh && ProbeSoles(out _) >= 3)
                        EndBodyCorridor("rejoin-native-route");
                    else return true;
                }
                else if (corridorProgress.Expired(now, BodyCorridorProgress, corridorPoseHeld))
                    EndBodyCorridor("offset-no-progress");
                else {
                    // Foot-owned motion keeps the fixed corridor direction. Otherwise the body
                    // aims at the remaining vector, which corrects sideways drift on the way to
                    // the lane end.
                    direction = authored.BodyMovingFootOwns ? corridorDirection : remaining.normalized;
                    // Turning is limited to 90 degrees per second of fixed step; with a 0.02 s
                    // step that is 1.8 degrees per call.
                    heading = Quaternion.RotateTowards(transform.rotation,
                        WithActualBodyTilt(corridorHeading), Time.fixedDeltaTime * 90f);
                    return true;
                }
                return false;
            }

            // A new corridor is only considered in narrow mode while the body is following.
            if (!authored.NarrowMode || !authored.BodyFollowing) return false;
            // A pose that is not ready counts as a deferred frame and records which requirement
            // failed.
            if (!authored.BodyCorridorPoseReady(out string poseRequirement)) {
                BodyCorridorDeferredFrames++; BodyCorridorLastDeferredReason = poseRequirement; return false;
            }
            // Probing happens at most every 0.25 s. The timer moves forward before the checks
            // below, so a probe that fails also waits out the interval.
            if (now < corridorProbeAt) return false;
            corridorProbeAt = now + 0.25;
            // RecheckChangedDetourStance is evaluated only when CanAttemptDetour returns false.
            bool hasStanceDetour = CanAttemptDetour(root) || RecheckChangedDetourStance(root);
            // A portal flank needs an active denial window and passage centering. A side step must
            // not have been used yet, or the passage center must have moved more than 0.3 m (0.09
            // is that distance squared) since the last one.
            bool hasPortalFlank = now < corridorDenialUntil &&
                                  authored.TryPassageCentering(root, out Vector3 _) &&
                                  (!portalSideStepUsed ||
                                   (authored.PassageCenter - portalSideStepCenter).sqrMagnitude > 0.09f);
            if (!hasStanceDetour && !hasPortalFlank) return false;
            BodyCorridorLiveAdmissionChecks++;
            // Starting requires exactly four soles in contact; fewer counts as a deferred frame.
            if (ProbeSoles(out _) != 4) {
                BodyCorridorDeferredFrames++;
                BodyCorridorLastDeferredReason = "actual-whole-soles-below-four";
                return false;
            }
            // Warranted means a measured denial is still in its window. It unlocks the
            // obstacle-tangent, relaxed and steep candidates and skips the clear-lane shortcuts.
            bool warranted = now < corridorDenialUntil;
            bool foldProbe = authored.FurnitureFold && now < corridorHintUntil;
            // The probes below overwrite these diagnostics and the guard's blocker. The finally
            // block restores them on every return path, including early returns.
            string savedBlockReason = BlockReason;
            Collider savedDiagnosticObstacle = DiagnosticCapsuleObstacle;
            ObruchnikTerrainSkinGuard savedGuard = bridge.poses.walker.guard;
            Collider savedGuardBlocker = savedGuard.BlockingCollider;
            try {
                // The portal side step is tried first. When it fails, the stance detour is tried
                // only if one is available.
                if (hasPortalFlank && TryStartPortalSideStep(root, corner, route, heading, now, out direction))
                    return true;
                if (!hasStanceDetour) return false;

                if (!warranted && !foldProbe) {
                    // Without a denial or fold hint, a clear 0.75 skin lane (checked once the hint
                    // has expired) or a clear straight preview means no detour is needed. The lane
                    // check stores any obstacle it finds in corridorObstacle.
                    if (now >= corridorHintUntil && SkinLaneClear(route, .75f, out corridorObstacle)) return false;
                    if (PreviewBodyCorridorStep(route, heading, out string _, .06f)) return false;
                    // Otherwise the skin guard's current blocker becomes the obstacle used for the
                    // side tests below.
                    if (savedGuard.BlockingCollider) corridorObstacle = savedGuard.BlockingCollider;
                }

                // The corner is snapped to the navmesh once; every candidate must reconnect to
                // this point.
                if (!NavPoint(corner, out Vector3 nativeCorner)) return false;
                if (authored.FurnitureFold && (foldProbe || warranted) &&
                    TryStartFurnitureLane(root, route, corner, nativeCorner, heading, now, out direction))
                    return true;
                // With only a fold hint and no denial, a clear straight preview after the
                // furniture lane fails means no detour is needed.
                if (!warranted && foldProbe && PreviewBodyCorridorStep(route, heading, out string _, .06f)) return false;

                // The detour attempt is charged once, before the loop, so a loop in which every
                // candidate is rejected still uses up budget.
                if (!TryChargeDetourAttempt(root)) return false;
                // Cross(up, route) points to the route's right, and a positive angle about up
                // turns toward the right. When the obstacle center lies on the right, the sign
                // becomes -1, so the first offsets swing left, away from it.
                float preferredSign = 1f;
                if (corridorObstacle)
                    if (Vector3.Dot(corridorObstacle.bounds.center - root,
                                    Vector3.Cross(Vector3.up, route)) > 0f) preferredSign = -1f;
                // The obstacle tangent is computed only when warranted. A tangent with squared
                // length above 0.5 adds an extra first candidate at index -1.
                Vector3 obstacleSide = warranted ? BodyObstacleTangent(root, route) : Vector3.zero;
                // This is the body's own horizontal forward, used as the reference for the relaxed
                // and steep candidates instead of the route.
                Vector3 relaxedRight = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                float relaxedSign = corridorObstacle &&
                    Vector3.Dot(corridorObstacle.bounds.center - root,
                                Vector3.Cross(Vector3.up, relaxedRight)) > 0f ? -1f : 1f;
                // Candidate order: index -1 follows the obstacle tangent; 0 to 3 are ±45 and ±105
                // degrees off the route at BodyCorridorOffset, preferred side first; 4 and 5 are
                // ±90 degrees off the body forward at 0.24 m; 6 to 8 are 180, 135 and -135 degrees
                // at 0.12 m.
                for (int index = obstacleSide.sqrMagnitude > .5f ? -1 : 0; index < 9; index++) {
                    bool steep = index >= 6, relaxed = index >= 4;
                    // Steep and relaxed offsets are only tried after a measured denial.
                    if ((steep || relaxed) && !warranted) continue;
                    // Example with preferredSign -1: index 0 gives -45, index 1 gives -105, index
                    // 2 gives +45 and index 3 gives +105. The computed angle is not used for index
                    // -1.
                    float angle = steep ? (index == 6 ? 180f :
                                      index == 7 ? 135f : -135f) :
                        relaxed ? (index == 4 ? 90f : -90f) * relaxedSign :
                        (index % 2 == 0 ? 45f : 105f) * (index < 2 ? preferredSign : -preferredSign);
                    Vector3 reference = steep || relaxed ? relaxedRight : route;
                    Vector3 offset = index < 0 ? obstacleSide : Quaternion.AngleAxis(angle, Vector3.up) * reference;
                    float length = steep ? .12f : relaxed ? .24f : BodyCorridorOffset;
                    // Candidates that leave the measured opening, or that detour memory forbids,
                    // are skipped without touching the reject counters.
                    if (!BodyLaneStaysCentered(root, root + offset * length) ||
                        !detourMemory.Allows(now, Point(root), Point(root + offset * length))) continue;
                    // BlockReason is cleared so a refusal names only this candidate's own block.
                    BlockReason = null;
                    string lineRefusal = null;
                    bool previewRefusal = false;
                    // The lane end must lie within 0.15 m of the navmesh (0.0225 squared) and
                    // reconnect to the native corner. The preview must then clear both 0.06 m and
                    // 0.12 m steps.
                    if (!TryLevelCapsuleLane(root, offset, length,
                            out Vector3 laneEnd, true, true))
                        lineRefusal = "checked-lane:" + (BlockReason ?? "navmesh-or-floor");
                    else if (!NavPoint(laneEnd, out Vector3 reconnection) ||
                        (reconnection - laneEnd).sqrMagnitude > .0225f)
                        lineRefusal = "checked-end-off-navmesh";
                    else if (!BodyLaneReconnects(reconnection, nativeCorner))
                        lineRefusal = "checked-end-cannot-rejoin-corner";
                    else if (!PreviewBodyCorridorStep(offset, heading, out lineRefusal, .06f))
                        previewRefusal = true;
                    // Rejects are counted separately as preview rejects or coarse (lane, endpoint,
                    // reconnection) rejects, and the last reason is kept.
                    if (lineRefusal != null) {
                        BodyCorridorLastCandidateReject = lineRefusal;
                        BodyCorridorRejects++;
                        if (previewRefusal) BodyCorridorPreviewRejects++;
                        else BodyCorridorCoarseRejects++;
                        continue;
                    }
                    // Commits the lane: the corridor gets a 1.5 s deadline and a progress window
                    // of the same length, and progress starts again from zero.
                    corridorRoot = root; corridorEnd = laneEnd; corridorCorner = corner;
                    corridorDirection = offset; corridorHeading = heading;
                    corridorRoute = route; corridorUntil = now + 1.5;
                    corridorProgress.Begin(now, 1.5); BodyCorridorProgress = 0f;
                    BodyCorridorChoices++; BodyCorridorEndReason = null; corridorPoseHeld = false;
                    TraceBodyCorridor("begin");
                    direction = offset;
                    return true;
                }
                // This is reached when no candidate passed; the detour attempt has already been
                // charged.
                BodyCorridorEndReason = "no-checked-offset";
                return false;
            } finally {
                // Restores the values saved before probing, so temporary probe results do not leak
                // out of this method.
                BlockReason = savedBlockReason;
                DiagnosticCapsuleObstacle = savedDiagnosticObstacle;
                // A capsule probe may replace this field only to name its obstacle. Closing every
                // temporary body method must restore the skin's own latest committed gate source.
                savedGuard.BlockingCollider = savedGuardBlocker;
            }
        }

        /// <summary>
        /// Starts a 4 cm step sideways across the passage, only for a stable passage obstacle with
        /// no attached rigidbody and a corner that snaps to the navmesh. No detour attempt is
        /// charged on this path.
        /// </summary>
        private bool TryStartPortalSideStep(Vector3 root, Vector3 corner, Vector3 route,
            Quaternion heading, double now, out Vector3 direction)
        {
            direction = route;
            if (!authored.StablePassageObstacle(corridorObstacle) ||
                corridorObstacle.attachedRigidbody || !NavPoint(corner, out Vector3 nativeCorner)) return false;
            // The step is perpendicular to the passage axis and is flipped so it points away from
            // the obstacle's center.
            Vector3 step = Vector3.Cross(Vector3.up, authored.PassageAxis);
            step = Vector3.Dot(corridorObstacle.bounds.center - root, step) > 0f ? -step : step;
            // These checks are tighter than the ring's: the endpoint must be within 0.04 m of the
            // navmesh (0.0016 squared), and the preview uses 0.01 m and 0.02 m steps.
            if (!BodyLaneStaysCentered(root, root + step * .04f) ||
                !TryLevelCapsuleLane(root, step, .04f, out Vector3 laneEnd, true, true) ||
                !NavPoint(laneEnd, out Vector3 reconnection) ||
                (reconnection - laneEnd).sqrMagnitude > .0016f ||
                !BodyLaneReconnects(reconnection, nativeCorner) ||
                !PreviewBodyCorridorStep(step, heading, out string _, .01f)) return false;

            // The used flag and the stored center limit side steps to one per passage position,
            // until the center moves more than 0.3 m.
            portalSideStepUsed = true;
            portalSideStepCenter = authored.PassageCenter;
            // Because corridorAdvancing is set to true, arrival skips the advance attempt and goes
            // straight to rejoin. The deadline is 1 s.
            corridorAdvanceOrigin = corridorRoot = root; corridorEnd = laneEnd; corridorCorner = corner;
            corridorDirection = step; corridorRoute = route; corridorHeading = heading;
            corridorAdvancing = true; corridorUntil = now + 1.00;
            corridorProgress.Begin(now, 1.00); BodyCorridorProgress = 0f;
            BodyCorridorChoices++; BodyCorridorEndReason = null; corridorPoseHeld = false;
            TraceBodyCorridor("portal-side-step");
            direction = step;
            return true;
        }

        /// <summary>
        /// Lays a lane along the obstacle tangent, long enough to pass the obstacle's far edge with
        /// margin, and starts it as an advancing corridor.
        /// </summary>
        private bool TryStartFurnitureLane(Vector3 root, Vector3 route, Vector3 corner,
            Vector3 nativeCorner, Quaternion heading, double now, out Vector3 direction)
        {
            direction = route;
            Vector3 obstacleTangent = BodyObstacleTangent(root, route);
            // A tangent with squared length below 0.5 is treated as no usable direction.
            if (obstacleTangent.sqrMagnitude < .5f) return false;
            Bounds bounds = corridorObstacle.bounds;
            // Taking absolute components makes the dot product with the extents equal to the box's
            // half-width along the tangent.
            Vector3 extent = new Vector3(Mathf.Abs(obstacleTangent.x), 0f, Mathf.Abs(obstacleTangent.z));
            // Example: with the center 0.5 m along tangent (1,0,0) and an x extent of 0.4, the
            // length is 0.5 + 0.4 + 0.85 = 1.75 m.
            float length = Vector3.Dot(bounds.center - root, obstacleTangent) +
                Vector3.Dot(bounds.extents, extent) + .85f;
            // Only lengths from 0.72 m to 3 m that detour memory allows are tried.
            if (length < .72f || length > 3f ||
                !detourMemory.Allows(now, Point(root), Point(root + obstacleTangent * length))) return false;
            string laneRefusal = null;
            // Each check fills laneRefusal. The preview's out reason is null when both the 12 mm
            // and 24 mm steps are clear, so its return value is not needed.
            if (!TryLevelCapsuleLane(root, obstacleTangent, length,
                    out Vector3 laneEnd, true, true))
                laneRefusal = BlockReason ?? "floor-or-navmesh";
            else if (!NavPoint(laneEnd, out Vector3 reconnection) ||
                     (reconnection - laneEnd).sqrMagnitude > .0225f ||
                     !BodyLaneReconnects(reconnection, nativeCorner))
                laneRefusal = "endpoint-not-connected";
            else PreviewBodyCorridorStep(obstacleTangent, heading, out laneRefusal, .012f);
            // A refusal is logged with its obstacle, length, root and direction only when
            // diagnostics are enabled.
            if (laneRefusal != null) {
                if (ObruchnikDiagnostics.Enabled)
                    ObruchnikDiagnostics.Event(bridge, "body-furniture-lane-refused",
                        new JObject { ["obstacle"] = corridorObstacle.name,
                            ["reason"] = laneRefusal, ["length"] = length,
                            ["root"] = new JArray(root.x, root.y, root.z),
                            ["direction"] = new JArray(obstacleTangent.x, obstacleTangent.y, obstacleTangent.z) });
                return false;
            }
            // Budget is charged only after the lane has passed every check, unlike the ring, which
            // charges before testing.
            if (!TryChargeDetourAttempt(root)) return false;
            corridorAdvanceOrigin = corridorRoot = root; corridorEnd = laneEnd;
            corridorCorner = corner; corridorDirection = obstacleTangent; corridorRoute = route;
            corridorHeading = heading; corridorAdvancing = true;
            // The duration allows 0.16 m/s plus 2 s; a 1.75 m lane gets 2 + 10.9375, about 12.94
            // s.
            double duration = 2f + length / .16f;
            corridorUntil = now + duration;
            corridorProgress.Begin(now, duration);
            BodyCorridorProgress = 0f;
            BodyCorridorChoices++; BodyCorridorEndReason = null; corridorPoseHeld = false;
            TraceBodyCorridor("furniture-lane");
            direction = obstacleTangent;
            return true;
        }

        /// <summary>
        /// Tests two body displacements, one step and then twice that step (0.06 m and 0.12 m by
        /// default). The reason is prefixed with which test failed, and is null when both pass.
        /// </summary>
        private bool PreviewBodyCorridorStep(Vector3 direction, Quaternion heading, out string reason,
            float step = .06f)
        {
            if (!authored.BodyStepClear(direction * step, heading, out reason, false)) {
                reason = "first-articulated:" + reason;
                return false;
            }
            if (!authored.BodyStepClear(direction * (step * 2f), heading, out reason, false)) {
                reason = "second-articulated:" + reason;
                return false;
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Read-only views of the progress-line state, used for diagnostics.
        /// </summary>
        internal int BodyProgressLine => progressLine;
        internal int BodyProgressWitnessLeg => progressWitnessLeg;
        internal int BodyProgressProofLeg => progressProofLeg;
        internal string BodyProgressProofType => progressProofType;
        internal int BodyProgressSelectedMovingLeg => progressSelectedMovingLeg;
        internal Vector3 BodyProgressWitnessNormal => progressWitnessNormal;
        internal Vector3 BodyProgressWitnessPosition => progressWitnessPosition;
        internal Vector3 BodyProgressWitnessDelta => progressWitnessDelta;
        internal Quaternion BodyProgressWitnessHeading => progressWitnessHeading;
        internal string BodyProgressWitnessPart => progressWitnessPart;
        internal float BodyProgressWitnessSample => progressWitnessSample;
        internal float BodyProgressWitnessDepth => progressWitnessDepth;
        internal string BodyProgressLineFailure => progressLineFailure;
        internal int BodyProgressWitnessQueries { get; private set; }
        /// <summary>
        /// No task means inactive; otherwise advancing reports "advance" and anything else
        /// "prepare".
        /// </summary>
        internal string BodyProgressPhase =>
            progressTask == 0 ? "inactive" : progressAdvancing ? "advance" : "prepare";
        internal Vector3 BodyProgressGoal => progressGoal;
        internal Vector3 BodyProgressDirection => progressDirection;
        internal int BodyProgressAttempts => progressAttempts;
        internal int BodyProgressExpectedLeg => progressLeg;
        /// <summary>
        /// The remaining time is zero with no task and is clamped so it never goes negative after
        /// the deadline.
        /// </summary>
        internal double BodyProgressRemaining => progressTask == 0 ?
            0.0 : Math.Max(0.0, progressUntil - Time.timeAsDouble);
        internal int BodyProgressTasks { get; private set; }
        internal int BodyProgressArrivals { get; private set; }
        internal int BodyProgressRejects { get; private set; }
        internal int BodyProgressRefunds { get; private set; }
        internal int BodyProgressFailedTasks { get; private set; }
        internal float BodyProgressArrivalNativeProjection { get; private set; }
        internal string BodyProgressOutcome { get; private set; }
        internal float BodyProgressDistance { get; private set; }

        /// <summary>After a support denial, record the witness for the next body-shaped line test.</summary>
        private void OfferBodyProgress(Vector3 root, Vector3 corner, Vector3 delta,
            Quaternion heading, string stage, string reason, Collider obstacle)
        {
            // Offers are ignored while a task is running, for movement under 1 mm (1e-6 squared),
            // for player obstacles, and for empty reasons.
            if (progressTask != 0 || delta.sqrMagnitude <= 1e-6f ||
                ObruchnikDamageBoundary.Player(obstacle) || string.IsNullOrEmpty(reason)) return;
            int leg = -1;
            bool anchored = stage == "anchored";
            if (anchored) {
                // Protected-volume reasons, and slide transitions involving a protected volume or
                // a stable non-rigidbody passage obstacle, may name their leg through a rib tag.
                bool protectedVolume = reason.StartsWith("protected-volume:", System.StringComparison.Ordinal);
                bool transition = reason.StartsWith("supported-slide-transition-", System.StringComparison.Ordinal) &&
                    (reason.Contains(":protected-volume:",
                         System.StringComparison.Ordinal) ||
                     (authored.StablePassageObstacle(obstacle) && !obstacle.attachedRigidbody));
                // Maps a reason to a leg index from 0 to 3: "authored-hinge-unreachable-2" gives
                // leg 2, and a "_Rib3_" tag gives leg 2.
                for (int index = 0; index < 4; index++) {
                    if (reason != "authored-hinge-unreachable-" + index &&
                        (!(protectedVolume || transition) ||
                         !reason.Contains("_Rib" + (index + 1) + "_"))) continue;
                    leg = index;
                    break;
                }
            }
            else {
                // Apart from anchored, only the carry stage is accepted, and only against an
                // obstacle with no attached rigidbody.
                if (stage != "carry" || !obstacle || obstacle.attachedRigidbody) return;
                for (int index = 0; index < 4; index++)
                    if (reason.Contains("_Rib" + (index + 1) + "_")) { leg = index; break; }
            }
            if (leg < 0) return;
            // After two attempts, a new offer needs a permitted follow-up, or an admission whose
            // root has moved at least 0.3 m along the budget route.
            if (progressAttempts >= 2 && !CanFollowRepositionedSupport(leg) &&
                (progressAdmissionOrdinal <= 0 ||
                 Vector3.Dot(root - progressBudgetRoot, progressBudgetRoute) < .3f)) return;
            if (anchored) {
                // An anchored denial has no contact geometry, so both normals are zero and no
                // blocker is tracked.
                progressWitnessNormal = progressFaceNormal = Vector3.zero;
                progressWitnessPosition = root; progressWitnessDelta = delta;
                progressWitnessHeading = heading; progressWitnessPart = reason;
                progressWitnessSample = progressWitnessDepth = 0f;
                progressBlocker = null;
            }
            else {
                // A carry denial needs a side-facing penetration witness; the blocker's pose is
                // stored so later movement of it can be detected.
                if (!TryBodyProgressWitness(root, delta, heading, reason, obstacle)) return;
                progressBlocker = obstacle;
                progressBlockerPosition = obstacle.transform.position;
                progressBlockerRotation = obstacle.transform.rotation;
            }
            // Records the denial time, root, rotation and corner. The witness leg also becomes the
            // expected leg.
            progressSupportDenial = anchored;
            progressDeniedAt = Time.timeAsDouble; progressDeniedRoot = root;
            progressDeniedRotation = transform.rotation; progressCorner = corner;
            progressWitnessLeg = leg; progressLeg = leg;
        }

        /// <summary>
        /// Returns true when the recorded transient blocker is gone, disabled or inactive, has
        /// moved more than 0.2 m (0.04 squared), or has turned more than 15 degrees.
        /// </summary>
        private bool ProgressTransientCleared()
        {
            if (!progressHasTransient) return false;
            return !progressTransientBlocker || !progressTransientBlocker.enabled ||
                   !progressTransientBlocker.gameObject.activeInHierarchy ||
                   (progressTransientBlocker.transform.position - progressTransientPosition).sqrMagnitude > .04f ||
                   Quaternion.Angle(progressTransientBlocker.transform.rotation, progressTransientRotation) > 15f;
        }

        /// <summary>
        /// A follow-up is allowed only at exactly the second attempt and only once, for a leg other
        /// than the repositioned one, or after the transient blocker has cleared.
        /// </summary>
        private bool CanFollowRepositionedSupport(int leg)
        {
            return progressAttempts == 2 && !progressFollowUpUsed &&
                   ((progressRepositionedLeg >= 0 && leg >= 0 && leg != progressRepositionedLeg) ||
                    ProgressTransientCleared());
        }

        private bool TryBodyProgressWitness(Vector3 root, Vector3 delta, Quaternion heading,
            string reason, Collider obstacle)
        {
            // Non-finite inputs, or a disabled or inactive obstacle, give no witness.
            if (!ObruchnikPhysicsNumbers.Finite(root) || !ObruchnikPhysicsNumbers.Finite(delta) ||
                !ObruchnikPhysicsNumbers.Finite(heading) ||
                !obstacle.enabled || !obstacle.gameObject.activeInHierarchy) return false;
            var guard = bridge.poses.walker.guard;
            // The reason must start with "<skin collider name> vs ". The first enabled collider
            // that matches decides the result; other skin colliders are not tried after it.
            foreach (MeshCollider collider in guard.skin) {
                if (!collider || !collider.enabled ||
                    !reason.StartsWith(collider.name + " vs ", System.StringComparison.Ordinal)) continue;
                if (!ObruchnikPhysicsNumbers.Finite(collider.transform.position) ||
                    !ObruchnikPhysicsNumbers.Finite(collider.transform.rotation) ||
                    !ObruchnikPhysicsNumbers.Finite(transform.rotation)) return false;
                Quaternion start = transform.rotation;
                // Samples halfway and at the end of the move, turning the collider's offset from
                // the root by the matching fraction of the rotation toward the target heading.
                for (int sample = 1; sample <= 2; sample++) {
                    float t = sample * .5f;
                    Quaternion sampledTurn = Quaternion.Slerp(start, heading, t) *
                        Quaternion.Inverse(start);
                    Vector3 position = root + delta * t +
                        sampledTurn * (collider.transform.position - root);
                    BodyProgressWitnessQueries++;
                    // Non-overlaps and penetrations of 0.5 mm or less are skipped.
                    if (!Physics.ComputePenetration(collider, position,
                            sampledTurn * collider.transform.rotation, obstacle,
                            obstacle.transform.position, obstacle.transform.rotation,
                            out Vector3 normal, out float depth) || depth <= .0005f) continue;
                    if (!ObruchnikPhysicsNumbers.Finite(normal) || !ObruchnikPhysicsNumbers.Finite(depth)) return false;
                    Vector3 horizontal = Vector3.ProjectOnPlane(normal, Vector3.up);
                    // Only side-facing contacts count: the horizontal part of the unit normal must
                    // be at least 0.5 long and its vertical part at most 0.85, which excludes
                    // floor and ceiling contacts.
                    if (horizontal.sqrMagnitude < .25f || Mathf.Abs(normal.y) > .85f) continue;
                    progressWitnessNormal = normal;
                    // The horizontal face normal is later passed to three-support planning as the
                    // push-away direction.
                    progressFaceNormal = horizontal.normalized;
                    progressWitnessPosition = position; progressWitnessDelta = delta;
                    progressWitnessHeading = heading;
                    progressWitnessPart = collider.name; progressWitnessSample = t;
                    progressWitnessDepth = depth;
                    return true;
                }
                return false;
            }
            return false;
        }

        private void TraceBodyProgressLine(string stage, string failure)
        {
            // The failure is stored even when diagnostics are off, so BodyProgressLineFailure
            // always holds the latest line result.
            progressLineFailure = failure;
            if (!ObruchnikDiagnostics.Enabled) return;
            ObruchnikDiagnostics.Event(bridge, "body-progress-line", new JObject {
                ["task"] = progressTask, ["line"] = progressLine, ["stage"] = stage,
                ["failure"] = failure,
                ["witnessLeg"] = progressWitnessLeg, ["proofLeg"] = progressProofLeg,
                ["proofType"] = progressProofType, ["selectedMovingLeg"] = progressSelectedMovingLeg,
                ["root"] = new JArray(transform.position.x, transform.position.y, transform.position.z),
                ["goal"] = new JArray(progressGoal.x, progressGoal.y, progressGoal.z),
                ["normal"] = new JArray(progressWitnessNormal.x, progressWitnessNormal.y,
                    progressWitnessNormal.z),
                ["part"] = progressWitnessPart, ["witnessSample"] = progressWitnessSample,
                ["witnessDepth"] = progressWitnessDepth
            });
        }

        /// <summary>Try the two mirrored bounded body lines until one proves its endpoint.</summary>
        private bool TryNextBodyProgressLine(Vector3 root, double now)
        {
            // progressLine persists across calls, so a later call resumes at the first untried
            // line. At most two lines are ever tried.
            while (progressLine < 2) {
                // Each line starts from the witness leg; a moving leg chosen for the previous line
                // is discarded.
                progressLeg = progressWitnessLeg;
                progressProofLeg = -1; progressSelectedMovingLeg = -1; progressProofType = null;
                // All lines share one search deadline; running past it ends the search.
                if (now >= progressSearchUntil) {
                    TraceBodyProgressLine("budget", "line-search-timeout"); return false;
                }
                Vector3 normalized = progressLines[progressLine];
                // The provisional goal is 0.12 m along the line.
                progressGoal = root + normalized * .12f;
                string savedReason = BlockReason;
                Collider savedObstacle = DiagnosticCapsuleObstacle;
                // Coarse checks in order: a usable direction, staying in the opening, a level
                // capsule lane, an endpoint within 0.08 m of the navmesh (0.0064 squared), and
                // reconnection to the snapped corner. On success the goal becomes the lane end.
                string reason = null;
                try {
                    if (normalized.sqrMagnitude <= .5f) reason = "no-direction";
                    else if (!BodyLaneStaysCentered(root, progressGoal))
                        reason = "outside-measured-opening";
                    else if (!TryLevelCapsuleLane(root, normalized, .12f, out Vector3 end, true, true))
                        reason = BlockReason ?? "lane-floor-or-navmesh";
                    else if (!NavPoint(end, out Vector3 endPoint) ||
                             (endPoint - end).sqrMagnitude > .0064f)
                        reason = "endpoint-off-navmesh";
                    else if (!NavPoint(progressCorner, out Vector3 corner) ||
                             !BodyLaneReconnects(endPoint, corner))
                        reason = "no-complete-reconnection";
                    else progressGoal = end;
                } finally {
                    BlockReason = savedReason; DiagnosticCapsuleObstacle = savedObstacle;
                }
                // A coarse failure moves to the next line without consulting the authored proof.
                if (reason != null) {
                    TraceBodyProgressLine("coarse", reason); progressLine++; continue;
                }
                progressDirection = normalized;
                // The line is configured with the witness leg before trying to prove that the
                // current four-point stance can reach the goal.
                authored.ConfigureBodyProgressLine(progressTask, progressGoal, progressLeg, progressLine);
                progressAdvancing = authored.CheckBodyProgressPath(progressGoal, out string proofFailure);
                progressProofLeg = authored.BodyProgressProofFailureLeg;
                progressProofType = authored.BodyProgressProofFailureType;
                // If the current stance proves the path, the task advances with a 1.2 s deadline.
                if (progressAdvancing) {
                    progressThreeSupport = false;
                    progressUntil = now + 1.2;
                    BodyProgressOutcome = "current-stance-proved";
                    TraceBodyProgressLine("four-support-accepted", null);
                    return true;
                }
                // A future-fit or future-carry failure names the leg that must move. It replaces
                // the witness leg and the line is configured again with it.
                bool futurePlanted = progressProofType == "future-fit-hinge" ||
                    progressProofType == "future-fit-protected-leg" ||
                    progressProofType == "future-carry-leg";
                int plantedLeg = futurePlanted ? progressProofLeg : -1;
                if (plantedLeg is >= 0 and < 4) progressLeg = plantedLeg;
                progressSelectedMovingLeg = progressLeg;
                authored.ConfigureBodyProgressLine(progressTask, progressGoal, progressLeg, progressLine);
                TraceBodyProgressLine("four-support-rejected", proofFailure);
                // Fits are budgeted at 96 per admission: with 10 fits at admission and 40 now, 66
                // remain.
                int remainingFits = 96 - (authored.BodyThreeSupportFits - progressFitsAtAdmission);
                if (remainingFits <= 0) {
                    TraceBodyProgressLine("budget", "line-search-fit-budget");
                    return false;
                }
                progressThreeSupport = true;
                // A carry failure with an away direction pushes that leg away along it; otherwise
                // the witness face normal is used, which is zero for anchored denials.
                bool carryAway = progressProofType == "future-carry-leg" &&
                    authored.BodyProgressProofAway.sqrMagnitude > .5f;
                Vector3 watchdogGuidance = Vector3.zero;
                // Guidance pulls the moving sole back toward the passage center. An offset of 0.10
                // m is clamped to 0.075 m and negated.
                if (authored.TryPassageCentering(root, out _) && soleBones[progressLeg])
                {
                    Vector3 side = Vector3.Cross(Vector3.up, authored.PassageAxis);
                    float offset = Vector3.Dot(soleBones[progressLeg].position - authored.PassageCenter, side);
                    watchdogGuidance = -side * Mathf.Clamp(offset, -.075f, .075f);
                }
                // The search deadline and the remaining fit budget are passed on so three-support
                // planning stays inside the same limits.
                if (authored.BeginBodyThreeSupport(progressTask, progressGoal, progressLeg, out proofFailure, progressSearchUntil, remainingFits,
                    progressWitnessLeg, plantedLeg, carryAway ? progressProofLeg : progressWitnessLeg,
                    carryAway ? authored.BodyProgressProofAway : progressFaceNormal,
                    watchdogGuidance)) {
                    BodyProgressOutcome = "three-planning"; return true;
                }
                // A rejected three-support admission moves on to the next line.
                TraceBodyProgressLine("three-admission-rejected", proofFailure);
                progressLine++;
            }
            // Both lines failed or were skipped, so no task starts.
            return false;
        }
    }
}
