/*
 * Plans, stages and lands a preparatory foot move that runs ahead of a three-support step, and
 * runs the clearance and foot-demand checks that gate the body's narrow-mode steps.
 * PlanThreePrepUnit is called repeatedly, planning one edge per call until the prep path and its
 * exit are fitted; EnterThreeCompoundPrep then stores the main step's landing,
 * StageThreeCompoundPrep publishes one quarter per call and checks the scene against the stored
 * receipts, and FinishThreeCompoundPrep either ends the task or restores the main step. The
 * clearance helpers set the shared terrain guard's masks for the duration of each check and
 * restore them in finally blocks. SetBodyFootPlan stores a one-frame demand that
 * BeginBodyFootFrame reads and then clears.
 */
using System;
using System.Reflection.Emit;
using Newtonsoft.Json;
using UnityEngine;
using Obruchnik.Technical;
namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Each true return with a null reason means one more unit was planned and the caller
        /// should call again; the three opening edges come first, then two exit edges per node
        /// until threePrepExitNode reaches ThreeMainNodes. A false return carries the failing
        /// check's reason.
        /// </summary>
        bool PlanThreePrepUnit(out string reason)
        {
            // This proposal is only for the scene/current-wall position and
            // is rehearsed again immediately at node @0.
            BodyThreeSupportProbeVariant = threeVariant;
            BodyThreeSupportPlanKind = "prep";
            // While an opening edge is pending, the reported edge is that edge and the exit target
            // is -1; after that it shows the exit node and the target becomes 0.
            BodyThreeSupportPlanEdge = threePrepPlanEdge < 3 ? threePrepPlanEdge : threePrepExitNode;
            BodyThreeSupportExitTarget = threePrepPlanEdge < 3 ? -1 : 0;
            BodyThreeSupportProbeStage = "candidate";
            BodyThreeSupportProbeSample = 0f;
            BodyThreeSupportProbeRoot = threeOrigin;
            BodyThreeSupportProbeFailure = null;
            threePrefixOffered = threeExitAttemptRejected = false; ThreePose pa;
            Vector3 pb;
            ThreePose pc;
            if (threePrepPlanEdge == 0)
            {
                // The current scene already moved the leg; the support
                // receipt is the original witness under that swing plant.
                ApplyThree(threePrep[0], true);
                // ask is the root's requested move flattened onto the ground plane. Variant 0
                // shifts the original foot by that move, while other variants ask NarrowPlacement
                // for a spot at the goal offset by the leg's rest distance along the heading.
                Vector3 ask = Vector3.ProjectOnPlane(threeRequestedGoal - threeOrigin, Vector3.up); Vector3 go = threeVariant == 0 ? threePrepOriginal + ask : NarrowPlacement(threeLeg, threeRequestedGoal + threeHeading * Rig.legs[threeLeg].rest, threePrepSole);
                // Stationary candidates override the target: an explicit passage offset wins,
                // otherwise the contact leg with a strong away vector (sqrMagnitude above .5)
                // takes 40% of the request plus an inset away from the witness.
                if (threeStationaryCandidate && threePassageFootOffset.sqrMagnitude > .0001f) go = threePrepOriginal + threePassageFootOffset;
                else if (threeStationaryCandidate && threeLeg == threeContactLeg && threeWitnessAway.sqrMagnitude > .5f) go = threePrepOriginal + ask * .4f + threeWitnessAway * RearStandingInset;
                // Cap the compositional support.
                go = threePrepOriginal + Vector3.ClampMagnitude(Vector3.ProjectOnPlane(go - threePrepOriginal, Vector3.up), .17f);
                // The landing must ground, stay within SupportRetargetFloorTolerance of the
                // original height and move at least 2.5 cm horizontally. The cap of .17 above
                // means a 0.3 m target offset is shortened to 0.17 m in the same direction.
                if (!Ground(threeLeg, go, threePrepSole, out threePrepLanding, out _) || Mathf.Abs(threePrepLanding.y - threePrepOriginal.y) > SupportRetargetFloorTolerance || Vector3.ProjectOnPlane(threePrepLanding - threePrepOriginal, Vector3.up).magnitude < .025f) { reason = "compound-prep-no-landing"; return false; }
            }
            if (threePrepPlanEdge < 3)
            {
                // The lift is an interpolation between receipt poses, so its
                // bounds must bracket those receipts.
                int ge = threePrepPlanEdge;
                // Edge 0 aims back over the original foot and edges 1 and 2 aim at the landing. A
                // stationary edge 0 is nudged at most 2.5 cm toward the landing.
                Vector3 gd = ge == 0 ? threePrepOriginal : threePrepLanding;
                if (threeStationaryCandidate && ge == 0) gd += Vector3.ClampMagnitude(threePrepLanding - threePrepOriginal, .025f);
                // Edges 0 and 1 are raised above the higher of the two contact heights, so the
                // foot lifts and travels. Edge 2 keeps the landing height and descends. The lift
                // is .045, or BodySwingLift for non-zero moving variants, or .025 when a passage
                // offset is used.
                if (ge < 2) { float mg = threeVariant == 0 || threeStationaryCandidate ? .045f : ObruchnikAuthoredLocomotion.BodySwingLift; if (threeStationaryCandidate && threePassageFootOffset.sqrMagnitude > .0001f) mg = .025f; gd.y = Mathf.Max(threePrepOriginal.y, threePrepLanding.y) + mg; }
                // Each edge fits threePrep[ge + 1] starting from threePrep[ge]. Only the last
                // edge, which touches down, also has to clear with all four legs (mask 15).
                if (!ThreeFit(threePrep[ge], threeOrigin, threeHeading, gd, threePrep[ge + 1], false, out reason) || ge == 2 && !ThreeClear(15, false, out reason)) return false;
                threePrepPlanEdge++;
                return true;
            }
            // The second half is planned on its own budget.
            // Do not reseed it from the opening macro poses.
            BodyThreeSupportPlanKind = "prep-exit";
            // Published receipts are indexed edge*4 + quarter, so node q is rebuilt from node q-1
            // as edge (q-1)/4, quarter (q-1)%4+1. For example, q = 5 gives edge 1, quarter 1, and
            // q = 12 gives edge 2, quarter 4, which is the touchdown and so must also clear.
            if (threePrepExitEdge == 0 && threePrepExitNode > 0) { int q = threePrepExitNode; if (!BuildThreePrepQuarter(threePrepPublished[q - 1], (q - 1) / 4, (q - 1) % 4 + 1, threePrepPublished[q], out reason) || q == 12 && !ThreeClear(15, false, out reason)) return false; }
            // The first exit edge of a node starts from that node's published receipt and fits
            // into threePrepExitMid. The second starts from that mid pose and fits into
            // threePrepExitEnd.
            pa = threePrepExitEdge == 0 ? threePrepPublished[threePrepExitNode] : threePrepExitMid;
            // The exit path aims at the original foot position.
            pb = threePrepOriginal;
            if (threePrepExitEdge == 0)
            {
                // The scene has already moved this hidden leg to the landing
                // being rehearsed.  Keep the descent above the live foot.
                ApplyThree(pa, true);
                pb.y = Mathf.Max(pb.y, TrajectoryLiveFoot(threeLeg).GetColumn(3).y);
            }
            pc = threePrepExitEdge == 0 ? threePrepExitMid : threePrepExitEnd;
            // Only the second exit edge of each node is clearance-tested with all legs.
            if (!ThreeFit(pa, threeOrigin, threeHeading, pb, pc, false, out reason) || threePrepExitEdge == 1 && !ThreeClear(15, false, out reason)) return false;
            // Two exit edges make up one node; the edge counter wraps and the node advances.
            if (++threePrepExitEdge == 2) { threePrepExitEdge = 0; threePrepExitNode++; }
            if (threePrepExitNode == ObruchnikAuthoredLocomotion.ThreeMainNodes)
            {
                // The final published receipt is applied so the prep leg's live foot and sole
                // rotation can be read back as its new support.
                ApplyThree(threePrepPublished[12], true); threeSupports[threeCompoundPrepLeg] = TrajectoryLiveFoot(threeCompoundPrepLeg).GetColumn(3); threeSupportSoles[threeCompoundPrepLeg] = (TrajectoryLiveFoot(threeCompoundPrepLeg) * Rig.legs[threeCompoundPrepLeg].footOffset).rotation; threeCompoundPrepPlanned = true;
                // In the stationary case the body goal is moved 3 cm horizontally toward the
                // requested goal and fitted with all four legs. threeMask is restored before the
                // result is checked, so a failed fit does not leave the mask at 15.
                if (threeStationaryCandidate)
                {
                    // Planned, but not committed to any scene command.  The
                    // request is scoped to the exact page that was planned.
                    Vector3 fo = Vector3.ProjectOnPlane(threeRequestedGoal - threeOrigin, Vector3.up).normalized * .03f; Vector3 candidateGoal = threeOrigin + fo; int saved = threeMask; threeMask = 15; bool comp = ThreeFit(threePrepPublished[12], candidateGoal, threeHeading, threeSupports[threeLeg], threeTo, true, out reason) && ThreeClear(15, false, out reason); threeMask = saved; if (!comp) return false; threeGoal = candidateGoal; threeCompoundPrepOnly = true;
                    ObruchnikDiagnostics.ThreeSupport(bridge, "stationary-step-proved");
                }
                else { CopyThree(threePrepPublished[12], threeMain[0]); ThreeSelectLeg(threeCompoundWitnessLeg); }
            }
            // The reason is cleared for every successful unit, including the ones that still leave
            // work for later calls.
            reason = null;
            return true;
        }
        /// <summary>
        /// Saves the main step's landing and retract values, then swaps in the compound support set
        /// for all four legs and the prep leg's landing. FinishThreeCompoundPrep restores the saved
        /// values.
        /// </summary>
        void EnterThreeCompoundPrep()
        {
            // The macro destination is restored when this separate suffix
            // lands.
            threeMacroLanding = threeLanding; threeMacroRetractLocal = threeRetractLocal;
            Array.Copy(threeCompoundSupports, threeSupports, 4); Array.Copy(threeCompoundSoles, threeSupportSoles, 4); ThreeSelectLeg(threeCompoundPrepLeg); threeLanding = threePrepLanding;
            BodyThreeSupportCompoundPlans++;
        }
        /// <summary>
        /// Returns at the first mismatch and names the failed check, with the bone, native-matrix
        /// or leg index where there is one. The tolerances are 1 mm for the root, feet and sole
        /// points (sqrMagnitude 1e-6), 0.1 mm for bone position and scale (1e-8), .01 degrees for
        /// rotations and 1e-4 per native matrix element.
        /// </summary>
        bool ThreeCompoundReceiptMatches(ThreePose expected, out string reason)
        {
            if ((transform.position - expected.root).sqrMagnitude > .000001f || Quaternion.Angle(transform.rotation, expected.heading) > .01f) { reason = "compound-receipt-root"; return false; }
            for (int i = 0; i < Rig.bindings.Length; i++) { Transform bone = Rig.bindings[i].bone; if ((bone.localPosition - expected.position[i]).sqrMagnitude > 1e-8f || Quaternion.Angle(bone.localRotation, expected.rotation[i]) > .01f || (bone.localScale - expected.scale[i]).sqrMagnitude > 1e-8f) { reason = "compound-receipt-bone:" + i; return false; } }
            // Both the live and the expected native matrices must be finite, so a receipt holding
            // NaN never matches.
            for (int i = 0; i < Rig.NativeWorld.Length; i++) for (int j = 0; j < 16; j++) if (!ObruchnikPhysicsNumbers.Finite(Rig.NativeWorld[i][j]) || !ObruchnikPhysicsNumbers.Finite(expected.native[i][j]) || Mathf.Abs(Rig.NativeWorld[i][j] - expected.native[i][j]) > .0001f) { reason = "compound-receipt-native:" + i; return false; }
            Matrix4x4 mapping = transform.localToWorldMatrix * Rig.nativeToLocal;
            for (int leg = 0; leg < 4; leg++)
            {
                // The expected foot is the receipt's native foot matrix taken through the rig's
                // native-to-local mapping into world space, so feet are compared where the scene
                // actually puts them.
                Matrix4x4 actual = TrajectoryLiveFoot(leg), expectedFoot = mapping * Rig.NativeWorld[Rig.legs[leg].foot];
                Vector3 af = actual.GetColumn(3), ef = expectedFoot.GetColumn(3);
                Quaternion ar = (actual * Rig.legs[leg].footOffset).rotation, er = (expectedFoot * Rig.legs[leg].footOffset).rotation;
                if ((af - ef).sqrMagnitude > .000001f) { reason = "compound-receipt-foot:" + leg; return false; }
                // Each sole point is compared after rotating it by the foot rotation, so an equal
                // foot position with a tilted sole still fails.
                foreach (Vector3 local in Rig.legs[leg].soleOffsets) if ((af + ar * local - ef - er * local).sqrMagnitude > .000001f) { reason = "compound-receipt-sole:" + leg; return false; }
            }
            reason = null;
            return true;
        }
        /// <summary>
        /// Quarter runs 1 to 4, giving t = quarter/4, so quarter 4 lands exactly on threePrep[edge
        /// + 1]. The result is captured into `to`, which overwrites the caller's pose, and is then
        /// checked as a transition from `actual`.
        /// </summary>
        bool BuildThreePrepQuarter(ThreePose actual, int edge, int quarter, ThreePose to, out string reason)
        {
            // The scene is the receipt's current state.  Rebuild its continuous
            // parameter before deriving the same authored interpolation used by
            // the per-quarter publication.
            ApplyThree(actual, true); ThreePose from = threePrep[edge], next = threePrep[edge + 1]; float t = quarter * .25f;
            // Bone position and scale are linearly interpolated and rotation is slerped between
            // the two authored receipts, before the rig re-poses the authored points.
            for (int i = 0; i < Rig.bindings.Length; i++) { Transform bone = Rig.bindings[i].bone; bone.SetLocalPositionAndRotation(Vector3.Lerp(from.position[i], next.position[i], t), Quaternion.Slerp(from.rotation[i], next.rotation[i], t)); bone.localScale = Vector3.Lerp(from.scale[i], next.scale[i], t); }
            CaptureAuthored(); if (!Rig.PoseAuthored(authored, points, soles, false, out reason, false, true)) return false;
            CaptureThree(to);
            return ThreeTransition(actual, to, out reason);
        }
        bool StageThreeCompoundPrep(out string reason)
        {
            // Before anything has been published, a mismatch fails the step before takeoff. After
            // publishing starts, the scene must match the receipt for the current edge and
            // quarter, and a mismatch aborts the three-support step.
            if (!threePublished && !ThreeCompoundReceiptMatches(threeCompoundInitial, out reason)) { FailThreeBeforeTakeoff(reason); return false; }
            if (threePublished && !ThreeCompoundReceiptMatches(threePrepPublished[threeEdge*4+threeQuarter], out reason)) { RequestBodyThreeSupportAbort(reason); return false; }
            // The anchor is intentionally not a second fitted destination.
            if ((transform.position - threeOrigin).sqrMagnitude > .000009f || Quaternion.Angle(transform.rotation, threeHeading) > .25f) { RequestBodyThreeSupportAbort("compound-prep-root-drift"); reason = BodyThreeSupportFailure; return false; }
            // The 3 mm (sqrMagnitude .000009) and .25 degree drift limits on the root are checked
            // before the next quarter is built.
            int q = threeQuarter + 1; string failure = null;
            // The quarter is built inside ThreeProbe, and its failure reason is taken from the
            // captured local because the lambda cannot assign the out parameter.
            if (!ThreeProbe(() => BuildThreePrepQuarter(threeLive, threeEdge, q, threeTo, out failure))) { RequestBodyThreeSupportAbort(failure); reason = failure; return false; }
            // Quarter 4 completes an edge, so staging wraps to quarter 0 of the next edge.
            // Finishing edge 2 counts as touchdown.
            threeStaged = true; threeStagedPhase = ObruchnikAuthoredLocomotion.ThreePhase.Prep; threeStagedQuarter = q == 4 ? 0 : q; threeStagedEdge = q == 4 ? threeEdge + 1 : threeEdge; threeStagedTouchdown = q == 4 && threeEdge == 2;
            // A touchdown publishes with all four legs (mask 15).
            if (!PublishThree(threeTo, threeStagedTouchdown ? 15 : threeMask, out reason)) return false;
            // threeEdge*4+q points at the receipt just published even when q is 4, since
            // (edge*4)+4 equals the next edge's quarter-0 slot.
            if (!ThreeCompoundReceiptMatches(threePrepPublished[threeEdge*4+q], out reason)) return false;
            return true;
        }
        void FinishThreeCompoundPrep()
        {
            // Only now schedule the ordinary suffix; its touchdown increments
            // the watermark itself.
            int leg = threeCompoundPrepLeg;
            // A new plant serial marks the prep leg as replanted, and the counters record one more
            // foot step and one more prep landing.
            plantSerial[leg]++; threeSerials[leg] = plantSerial[leg]; BodyFootSteps++; BodyThreeSupportPrepLandings++;
            // Records the plant time, clears the retarget slide and removes this leg's bit from
            // the adaptive release mask.
            bodyLastPlant[leg] = Time.timeAsDouble; supportRetargetSlide[leg] = 0f; adaptiveReleaseSpent &= ~(1 << leg);
            // The leg's support becomes its current anchor and anchor sole.
            threeSupports[leg] = anchors[leg]; threeSupportSoles[leg] = anchorSoles[leg]; threeCompoundPrepLanded = true;
            ObruchnikDiagnostics.ThreeSupport(bridge, "compound-prep-landed");
            if (threeCompoundPrepOnly) {
                // A prep-only task ends here. A stationary candidate records the scheduled task as
                // accepted, otherwise it is recorded as a preparation failure. The phase is
                // cleared with no selected leg.
                int scheduled = threeTask; if (threeStationaryCandidate) BodyProgressAcceptedTask = BodyProgressStationaryStepTask = scheduled; else RecordBodyProgressPreparationFailure(scheduled, "stationary-support-repositioned"); threePhase = ObruchnikAuthoredLocomotion.ThreePhase.None; threeLeg = -1; threeStaged = threeStagedTouchdown = false; return;
            }
            // Otherwise the witness leg and the saved main landing and retract return, and the
            // retract phase starts from edge and quarter 0 with a .4 s deadline.
            ThreeSelectLeg(threeCompoundWitnessLeg); threeLanding = threeMacroLanding; threeRetractLocal = threeMacroRetractLocal; threePhase = ObruchnikAuthoredLocomotion.ThreePhase.Retract; threeQuarter = threeEdge = 0; threeDeadline = Time.timeAsDouble + .4d; threeStaged = false; threeStagedTouchdown = false;
            ObruchnikDiagnostics.ThreeSupport(bridge, "compound-suffix-ready");
        }
        internal string LastBodyStepStage { get; private set; }
        /// <summary>
        /// Outside narrow body-following mode this returns true with stage "inactive". Otherwise
        /// the checks run in order and LastBodyStepStage is left on the stage that failed, or
        /// "clear" on success.
        /// </summary>
        internal bool BodyStepClear(Vector3 delta, Quaternion heading, out string reason, bool actualCommand = false)
        {
            reason = null; LastBodyStepStage = "inactive"; if (!BodyFollowing || !NarrowMode) return true;
            // The guard's masks are swapped for the solid and support masks, and the finally block
            // restores them even on early returns.
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard; LayerMask forcing = guard.terrainMask, oldSupport = guard.TurningSupportMask;
            try
            {
                guard.terrainMask = bridge.poses.solidMask; guard.TurningSupportMask = bridge.poses.supportMask;
                LastBodyStepStage = "current"; if (!guard.Clear()) { reason = guard.LastFailure; return false; }
                LastBodyStepStage = "carry"; if (!CarriedBodySkinClear(delta, heading, out reason)) return false;
                if (BodyThreeSupportOwns) { LastBodyStepStage = "three-support"; if (!ThreeSupportCommandClear(delta, heading, out reason)) return false; }
                else if (BodyAdaptiveSupportEnabled)
                {
                    LastBodyStepStage = "adaptive-support"; if (!AdaptiveBodySupportsClear(delta, heading, out reason)) return false;
                    // In adaptive mode the anchored check runs only when no trajectory or repair
                    // hold is active and the command moves at least 1 mm or turns at least .05
                    // degrees.
                    if (!BodyTrajectoryHolding && !BodyFootRepairHolding && (delta.sqrMagnitude >= 1e-6f || Quaternion.Angle(transform.rotation, heading) >= .05f)) { LastBodyStepStage = "anchored"; if (!SupportedFixedCommandClear(delta, heading, out reason, false, actualCommand)) return false; }
                }
                else { LastBodyStepStage = "anchored"; if (!MotionPoseClear(delta, heading, out reason, -1, default, false, default, default, -1, default, default)) return false; }
                LastBodyStepStage = "clear"; return true;
            }
            finally { guard.terrainMask = forcing; guard.TurningSupportMask = oldSupport; }
        }
        /// <summary>
        /// This is -1 when no leg is blocked.
        /// </summary>
        internal int BodyFootBlockerLeg { get { return bodyFootBlocker; } }
        internal int BodyFootBlockerLandings { get; private set; }
        /// <summary>
        /// Holds while a swing is active and it clears a blocker, restores an orphan, or a blocker
        /// is still recorded.
        /// </summary>
        internal bool BodyFootBlockerHolding { get { return bodySwing.leg >= 0 && (bodySwing.clearsBlocker || bodySwing.restoresOrphan || bodyFootBlocker >= 0); } }
        internal void UpdateBodyFootBlocker(Vector3 route)
        {
            // The blocker is dropped on leaving narrow mode, after the root moves more than 0.3 m
            // (sqrMagnitude .09), or when the route turns more than 35 degrees.
            if (bodyFootBlocker < 0) return;
            // A new body pose or materially different route is a new
            // terrain question; the old serial remains unplantable.
            if (!NarrowMode || (transform.position - bodyFootDeniedRoot).sqrMagnitude > .09f || Vector3.Angle(bodyFootDeniedRoute, route) > 35f) ClearBodyFootBlocker();
        }
        internal void ObserveBodyFootDenial(Vector3 delta, Quaternion heading, Vector3 route, string reason, Collider obstacle)
        {
            // Denials are ignored outside narrow body following, while a repair or blocker hold is
            // active, or for a command under 1 mm that turns less than .5 degrees.
            if (!BodyFollowing || !NarrowMode || BodyFootRepairHolding || BodyFootBlockerHolding || (delta.sqrMagnitude < 1e-6f && Quaternion.Angle(transform.rotation, heading) < .5f)) return;
            bool hinge; int leg = BodyStepFailureLeg(reason, out hinge);
            // In adaptive mode only a hinge limit, a protected volume, a door, or a stable passage
            // obstacle without a rigidbody is recorded. That record lasts .12 s, and the
            // non-adaptive blocker is left untouched.
            if (BodyAdaptiveSupportEnabled) { if (leg < 0) return; bool volume = reason?.Contains("protected-volume:", StringComparison.Ordinal) ?? false; bool door = obstacle && obstacle.attachedRigidbody && obstacle.GetComponentInParent<DirtFinderMapDoor>(); if (hinge || volume || door || (StablePassageObstacle(obstacle) && !obstacle.attachedRigidbody)) { adaptiveDeniedLeg = leg; adaptiveDeniedRoot = transform.position; adaptiveDeniedRoute = route; adaptiveDeniedUntil = Time.timeAsDouble + .12d; adaptiveDeniedDoor = door ? obstacle : null; adaptiveDeniedHinge = hinge; } return; }
            // A hinge limit is legs-solver evidence, not a blocking
            // collider.
            if (hinge) obstacle = null;
            // A denial for the leg already blocked keeps the first record.
            if (leg < 0 || bodyFootBlocker == leg) return;
            // Resetting nextBodyLandingSearch to 0 makes the next landing search eligible at once.
            bodyFootBlocker = leg; bodyFootObstacle = obstacle; bodyFootDeniedRoot = transform.position; bodyFootDeniedRoute = route; bodyFootDeniedDelta = delta; bodyFootDeniedHeading = heading; nextBodyLandingSearch = 0;
        }
        /// <summary>
        /// Legs are scanned from 0 to 3 and the first match wins. The hinge token uses the 0-based
        /// leg index and the bone token is 1-based, so "_Rib2_" maps to leg 1. hinge is true only
        /// when the hinge token matched.
        /// </summary>
        static int BodyStepFailureLeg(string reason, out bool hinge)
        {
            hinge = false; if (reason == null) return -1;
            for (int i = 0; i < 4; i++) { hinge = reason.Contains("authored-hinge-unreachable-" + i, StringComparison.Ordinal); if (hinge || reason.Contains("_Rib" + (i + 1) + "_")) return i; }
            return -1;
        }
        /// <summary>
        /// The swing is invalidated before the blocker fields are cleared, while
        /// bodySwing.clearsBlocker is still readable.
        /// </summary>
        internal void ClearBodyFootBlocker()
        {
            // Never plant a delayed landing authored around an obstacle the
            // new direction no longer has to clear.
            if (bodySwing.leg >= 0 && bodySwing.clearsBlocker) InvalidateBodyFootSwing("blocked-command-changed");
            bodyFootBlocker = -1; bodyFootObstacle = null;
        }
        internal bool BodyMomentumClear(Vector3 delta, Quaternion heading, out string reason)
        {
            // Runs only the carried-skin check, under the same mask swap as BodyStepClear, and
            // passes until the component is initialized.
            reason = null; if (!Initialized) return true;
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard; LayerMask forcing = guard.terrainMask, oldSupport = guard.TurningSupportMask;
            try { guard.terrainMask = bridge.poses.solidMask; guard.TurningSupportMask = bridge.poses.supportMask; return CarriedBodySkinClear(delta, heading, out reason); }
            finally { guard.terrainMask = forcing; guard.TurningSupportMask = oldSupport; }
        }
        bool CarriedBodySkinClear(Vector3 delta, Quaternion heading, out string reason)
        {
            // Use the pose being carried, checked at its midpoint and end.
            Vector3 position = transform.position; Quaternion rotation = transform.rotation; reason = null;
            // Any non-finite input rejects the step before the transform is moved.
            if (!ObruchnikPhysicsNumbers.Finite(delta) || !ObruchnikPhysicsNumbers.Finite(heading) || !ObruchnikPhysicsNumbers.Finite(position) || !ObruchnikPhysicsNumbers.Finite(rotation)) { reason = "nonfinite-carried-step"; return false; }
            // A move under 0.1 mm (sqrMagnitude 1e-8) with less than .05 degrees of turn is
            // accepted without moving the body.
            if (delta.sqrMagnitude < 1e-8f && Quaternion.Angle(rotation, heading) < .05f) return true;
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            // The body is moved to the half-way pose (u = .5) and then the end pose (u = 1). The
            // guard tolerance is .006 in free pursuit and .0001 otherwise.
            try { for (int i = 1; i <= 2; i++) { float u = i * .5f; transform.SetPositionAndRotation(position + delta * u, Quaternion.Slerp(rotation, heading, u)); if (!guard.Clear(freePursuit ? .006f : .0001f)) { reason = guard.LastFailure; return false; } } return true; }
            finally { transform.SetPositionAndRotation(position, rotation); Physics.SyncTransforms(); }
        }
        internal int RetainedBodyTimeouts { get; private set; }
        internal bool ReconcileRetainedBodyFeet(Vector3 delta, Quaternion heading, bool poseRejected, out string reason)
        {
            // If the pose was not rejected, or the mode is off, the retained-pose tracking is
            // reset and the call succeeds.
            reason = null; if (!BodyFollowing || !NarrowMode || !poseRejected) { ResetRetainedBodyFeet(); return true; }
            // Adaptive mode keeps a rejected pose only after a full "clear" step check, with no
            // three-support, trajectory, swing or release active, all four feet planted, and a
            // command of at most 4 cm (sqrMagnitude .0016) and 2 degrees.
            if (BodyAdaptiveSupportEnabled) { if (LastBodyStepStage != "clear" || BodyThreeSupportOwns || BodyTrajectoryHolding || BodyTrajectoryAbortActive || bodySwing.leg >= 0 || adaptiveReleaseLeg >= 0 || !planted[0] || !planted[1] || !planted[2] || !planted[3] || delta.sqrMagnitude > .0016f || Quaternion.Angle(transform.rotation, heading) > 2f) { reason = "adaptive-pose-not-accepted"; return false; } }
            double now = Time.timeAsDouble; Vector3 root = transform.position;
            // A NaN start time marks a new retained episode. Later calls add the horizontal root
            // travel since the previous call.
            if (double.IsNaN(retainedBodySince)) { retainedBodySince = now; retainedBodyLast = root; retainedBodyDistance = 0f; }
            else { retainedBodyDistance += Vector3.ProjectOnPlane(root - retainedBodyLast, Vector3.up).magnitude; retainedBodyLast = root; }
            // A rejected visual delta must not preserve this position forever.
            if (now - retainedBodySince <= RetainedBodyLimit && retainedBodyDistance <= RetainedBodyLimit) return true;
            // The timeout counter rises once per episode, and ResetRetainedBodyFeet re-arms it.
            if (!retainedBodyTimedOut) { RetainedBodyTimeouts++; retainedBodyTimedOut = true; }
            reason = "visual-retained-pose-timeout";
            return false;
        }
        void ResetRetainedBodyFeet() { retainedBodyTimedOut = false; retainedBodySince = double.NaN; retainedBodyDistance = 0f; }
        internal Vector3 BodyFootNextDemandDelta { get { return bodyFootStepDelta; } }
        internal Vector3 BodyFootLandingLead { get { return bodyFootLead; } }
        internal bool BodyFootDemandFromCommand { get; private set; }
        internal bool BodyFootRepairActive { get { return bodyRepairActive; } }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a trajectory hold counts only when three-support
        /// does not own the body.
        /// </summary>
        internal bool BodyFootRepairHolding { get { return bodyRepairActive || BodyThreeSupportHolding || !BodyThreeSupportOwns && BodyTrajectoryHolding; } }
        internal int BodyFootRepairAttempts { get; private set; }
        internal int BodyFootRepairsStarted { get; private set; }
        internal int BodyFootRepairsCompleted { get; private set; }
        internal int BodyFootRepairsBlocked { get; private set; }
        /// <summary>
        /// The stored demand is consumed by the next BeginBodyFootFrame, which clears it.
        /// </summary>
        internal void SetBodyFootPlan(Vector3 delta, Quaternion heading)
        {
            // For a reviewed command this is the demand for the next frame,
            // not a stale copy of the step already committed.
            nextBodyFootDelta = delta; nextBodyFootHeading = heading;
            nextBodyFootCommand = true;
        }
        void BeginBodyFootFrame(float dt, bool requested)
        {
            bodyFootDeltaTime = dt; bodyFootRequested = requested;
            Vector3 velocity = Vector3.ProjectOnPlane(bridge.poses.body.velocity, Vector3.up);
            BodyFootDemandFromCommand = nextBodyFootCommand;
            // With no reviewed command visible, keep the observed-motion
            // prediction.
            bodyFootStepDelta = nextBodyFootCommand ? nextBodyFootDelta : velocity * dt;
            // The lead projects the demand .2 s ahead and caps it at .24 m. For example, a .02 m
            // delta over a .02 s frame is 1 m/s, giving a .2 m lead. The .001 floor on dt avoids
            // division by zero.
            bodyFootLead = Vector3.ClampMagnitude(nextBodyFootCommand ? nextBodyFootDelta * (.2f / Mathf.Max(.001f, dt)) : velocity * .2f, .24f);
            bodyFootHeading = nextBodyFootCommand ? nextBodyFootHeading : transform.rotation;
            if (clearanceMode) UpdateFurnitureFootFrame(bodyFootHeading);
            // Stale demand does not carry into the next frame.
            nextBodyFootCommand = false;
        }
        internal int BodyFootSteps { get; private set; }
        internal int BodyFootPlannerRejects { get; private set; }
        internal int BodyFootActiveLeg { get { return bodySwing.leg; } }
        internal int BodyFootSwingCancels { get; private set; }
        internal string LastBodyFootSwingCancel { get; private set; }
        internal string LastBodyFootFailure { get; private set; }
        void InvalidateBodyFootSwing(string reason = "portal-or-terrain-change")
        {
            // A cancel is counted only when a swing was active, and an active repair is counted as
            // blocked.
            if (bodySwing.leg >= 0) { BodyFootSwingCancels++; LastBodyFootSwingCancel = reason; }
            if (bodyRepairActive) { bodyRepairActive = false; BodyFootRepairsBlocked++; }
            // Clearing the failure count and the landing-search time lets the next swing be
            // planned at once.
            bodySwing.leg = -1; bodySwingFailures = 0; nextBodyLandingSearch = 0;
        }
        void ResetBodyFootPlanner()
        {
            // The swing is invalidated here with a reset reason first, so the call to
            // ClearBodyFootBlocker that follows finds no active swing and does not log a
            // "blocked-command-changed" cancel.
            ResetBodySupportRetarget(); ResetBodyFootTrajectory();
            if (bodySwing.leg >= 0) InvalidateBodyFootSwing("locomotion-reset");
            ClearBodyFootBlocker(); bodyFeetSeeded = bodyRepairActive = bodyRepairAttempted = bodyStageRejected = false;
            // Resets the landing offset, failure count, search time and last failed leg along with
            // the swing.
            bodySwing.leg = -1; bodyLandingOffset = bodySwingFailures = 0; nextBodyLandingSearch = 0; lastFailedBodyLeg = -1;
        }
    }
}
