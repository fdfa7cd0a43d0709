/*
 * Runs a foot step with the body held on the other three feet, one frame at a time.
 * StageBodyThreeSupport moves through the phases Planning, Moving, AbortLand, Advance, Prep,
 * Retract and Land. Each frame it either publishes a candidate pose or holds the live pose, and it
 * records the next phase, edge and quarter in the threeStaged* fields. FinishBodyThreeSupport then
 * commits those fields when the presented pose is accepted, or rolls the rig back when it is
 * rejected, so the two calls must come in that order each frame. Support masks use bit i for leg
 * i, so 15 means all four feet are planted.
 */
using System;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// Returns true when a pose was either published or held for presentation this frame. Returns
    /// false with a reason when three-support must stop, fail or hand off. On true, the staged
    /// fields describe what FinishBodyThreeSupport should advance to.
    /// </summary>
    private bool StageBodyThreeSupport(out string reason)
    {
        threePresent = true;
        threeHandledFrame = true;
        // Clearing the staged flags first means a frame that bails out early leaves nothing for
        // FinishBodyThreeSupport to advance.
        threeStaged = threeStagedTouchdown = threeNoPoseCommit = threeStagedAbortReconciled = false;
        // This snapshot is what HoldThreeLivePose and a rejected presentation restore the rig to.
        threePresentRig = Rig.CaptureScratch(threePresentRig);
        ApplyTrajectoryLocal(savedPositions, savedRotations, savedPositions, savedRotations, 0f);
        // Reapplies the saved local and native poses so that the capture below starts from the
        // saved pose, not from anything written earlier this frame.
        Array.Copy(savedNativePose, Rig.NativeWorld, savedNativePose.Length);
        // Bails out when the body is held or grabbed, or when the physical poses are not Ready;
        // the three-support state is reset rather than aborted.
        if (bridge.NativeHeld || bridge.NativeGrabberCount > 0 || bridge.poses.State != PhysicalPoseState.Ready)
        {
            ResetBodyThreeSupport(); reason = "three-physical-owner"; return false;
        }
        CaptureThree(threeLive);
        if (threeMovingTask)
        {
            // A moving task needs master-client or singleplayer authority, a non-kinematic body
            // and a movement capsule.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || bridge.poses.body.isKinematic || !bridge.poses.MovementCapsule)
            {
                ResetBodyThreeSupport(); reason = "moving-physical-authority-handoff"; return false;
            }
            // Losing actual supports mid-task hands off to recovery instead of resetting.
            if (!MovingActualSupports(out reason)) { HandoffThreeRecovery(reason); return false; }
        }
        // Any combat control other than Navigation requests an abort. A moving task also tolerates
        // ArmsOverGait. The request does not return here; the ownership check below ends the
        // frame.
        if (bridge.combat && bridge.combat.MotionControl != CombatMotionControl.Navigation &&
            (!threeMovingTask || bridge.combat.MotionControl != CombatMotionControl.ArmsOverGait))
            RequestBodyThreeSupportAbort("three-combat-handoff");
        // FinishBodyThreeSupport sets the deadline on each phase change: 1.2 s for Advance and 0.4
        // s otherwise. What a timeout does depends on the phase.
        if (Time.timeAsDouble >= threeDeadline)
        {
            if (threePhase == ThreePhase.Planning) FailThreeBeforeTakeoff("three-planning-timeout", false);
            else if (threePhase == ThreePhase.AbortLand) HandoffThreeRecovery("three-abort-timeout");
            else RequestBodyThreeSupportAbort("three-phase-timeout");
        }
        // Catches every abort, failure or handoff requested above that ended ownership.
        if (!BodyThreeSupportOwns) { reason = BodyThreeSupportFailure; return false; }
        string failure = null;
        if (threePhase == ThreePhase.Moving)
        {
            return StageMovingFoot(out reason);
        }
        if (threePhase == ThreePhase.Planning)
        {
            if (!ThreeActualSourceCurrent())
            {
                FailThreeBeforeTakeoff("three-planning-source-changed", false); reason = BodyThreeSupportFailure; return false;
            }
            // Planning requires all four current feet (mask 15) to be clear before any fit is
            // attempted.
            if (!ThreeProbe(() => ThreeClear(15, false, out failure))) { FailThreeBeforeTakeoff(failure, false); reason = failure; return false; }
            bool complete = ThreePlanningComplete;
            // Once the fit budget is spent without a complete plan, the code prefers staging prep
            // without a suffix. Failing that, the task fails before takeoff.
            if (!complete && BodyThreeSupportFits >= threeFitLimit)
            {
                BodyThreeSupportFailure = "three-fit-budget";
                if (StageThreePrepWithoutSuffix())
                    return HoldThreeLivePose(15, out reason);
                FailThreeBeforeTakeoff(BodyThreeSupportFailure, false); reason = BodyThreeSupportFailure; return false;
            }
            UnityEngine.Collider trialBlocker = null;
            // A failed work unit keeps the guard's blocking collider only when the failure text
            // ends with the guard's own last failure, so unrelated failures record no blocker.
            bool viable = complete || ThreeProbe(() =>
            {
                if (PlanThreeWorkUnit(out failure)) return true;
                ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
                if (!string.IsNullOrEmpty(guard.LastFailure) && (failure?.EndsWith(guard.LastFailure, StringComparison.Ordinal) ?? false))
                    trialBlocker = guard.BlockingCollider;
                return false;
            });
            if (threePrefixOffered) ObruchnikDiagnostics.ThreeSupport(bridge, "prefix-candidate");
            if (threeExitAttemptRejected) ObruchnikDiagnostics.ThreeSupport(bridge, "exit-target-rejected");
            if (!viable)
            {
                BodyThreeSupportFailure = failure; BodyThreeSupportProbeFailure = failure;
                ObruchnikDiagnostics.ThreeSupport(bridge, "candidate-rejected");
                // A blocker is remembered as transient with its task only when it is a player or a
                // non-kinematic rigidbody.
                if (!StageThreePrepWithoutSuffix() && !RetryThreeCandidate(failure))
                {
                    if (trialBlocker && (ObruchnikDamageBoundary.Player(trialBlocker) || trialBlocker.attachedRigidbody && !trialBlocker.attachedRigidbody.isKinematic))
                    { BodyThreeSupportTransientBlocker = trialBlocker; BodyThreeSupportTransientTask = threeTask; }
                    FailThreeBeforeTakeoff(failure); reason = failure; return false;
                }
            }
            else if (ThreePlanningComplete)
            {
                // A plan that completes stages Prep for compound steps and Advance otherwise,
                // starting at edge 0, quarter 0.
                threeStagedPhase = threeCompound ? ThreePhase.Prep : ThreePhase.Advance; threeStagedQuarter = threeStagedEdge = 0; threeStaged = true;
                // The plan counter only grows when planning finished during this frame's work
                // unit, not when it was already complete.
                if (!complete) BodyThreeSupportPlans++;
            }
            // Planning never moves the feet; it holds the live pose with all four supports.
            return HoldThreeLivePose(15, out reason);
        }
        if (threePhase == ThreePhase.AbortLand && !threeAbortReconciled)
        {
            Matrix4x4 foot = TrajectoryLiveFoot(threeLeg); Vector3 heldFoot = foot.GetColumn(3);
            // An unreconciled abort first tries to fit the abort pose with the swing foot kept
            // where it is now. Success stages the reconciliation flag for FinishBodyThreeSupport
            // to commit.
            if (ThreeProbe(() => ThreeFit(threeLive, threeLive.root, threeLive.heading, heldFoot, threeAbortPose, false, out failure)))
            {
                threeStaged = true; threeStagedAbortReconciled = true; threeStagedPhase = ThreePhase.AbortLand; threeStagedEdge = -1; threeStagedQuarter = 0;
                return PublishThree(threeAbortPose, threeMask, out reason);
            }
            // The direct exit is tried once only. It needs at least eight fixed steps left (0.16 s
            // at 0.02 s steps) and the current mask clear.
            if (threeAbortDirectExitTried || BodyThreeSupportRemaining < 8f * Time.fixedDeltaTime ||
                !ThreeProbe(() => ThreeClear(threeMask, true, out _))) { reason = failure; return false; }
            // Holds the pose until the landing settlement observes the body as settled.
            if (!threeLandingSettlement.Observe(bridge.poses.body, out string directExitCause)) return HoldThreeLivePose(threeMask, out reason);
            // Marked before building so that a failed build is not retried.
            threeAbortDirectExitTried = true;
            if (!ThreeProbe(() => ThreeBuildRecoveryExit(threeLive, out failure))) { reason = failure; return false; }
            // No return here: the proved exit runs through the shared edge execution below,
            // because PrepareThreeExitExecution has set threeEdge to 0.
            PrepareThreeExitExecution(); threeStagedAbortReconciled = true;
            ObruchnikDiagnostics.ThreeSupport(bridge, "abort-direct-exit-proved");
        }
        if (threePhase == ThreePhase.Advance)
        {
            // Advance tolerates at most 1° of heading change and 0.15 m of horizontal drift from
            // the step origin.
            if (Quaternion.Angle(transform.rotation, threeHeading) > 1f ||
                Vector3.ProjectOnPlane(transform.position - threeOrigin, Vector3.up).magnitude > .15f)
            { RequestBodyThreeSupportAbort("three-root-drift"); reason = BodyThreeSupportFailure; return false; }
            if (!ThreeProbe(() => ThreeFit(threeLive, threeLive.root, threeLive.heading,
                ThreeAirTarget(threeLive.root, threeLive.heading), threeTo, false, out failure))) { RequestBodyThreeSupportAbort(failure); reason = failure; return false; }
            // Near the goal (within floor tolerance) with enough progress, Land is staged at edge
            // -1, so the next frame builds the landing exit.
            if (Vector3.ProjectOnPlane(threeGoal - transform.position, Vector3.up).magnitude <= SupportRetargetFloorTolerance &&
                BodyThreeSupportDistance >= BodyProgressArrivalDistance(threeOrigin, threeGoal))
            {
                threeStagedPhase = ThreePhase.Land; threeStagedEdge = -1; threeStagedQuarter = 0; threeStaged = true;
            }
            return PublishThree(threeTo, threeMask, out reason);
        }
        if (threePhase == ThreePhase.Prep)
            return StageThreeCompoundPrep(out reason);
        if (threePhase == ThreePhase.Retract)
        {
            // A compound retract checks the receipt of its first main pose until the macro has
            // been published.
            if (threeCompound && threeCompoundPrepLanded && !threeCompoundMacroPublished &&
                !ThreeCompoundReceiptMatches(threeMain[0], out reason)) { RequestBodyThreeSupportAbort(reason); return false; }
            // A squared distance of 9e-6 is 3 mm, so the retract root may move at most 3 mm and
            // turn at most 0.25°.
            if ((transform.position - threeOrigin).sqrMagnitude > 9e-6f ||
                Quaternion.Angle(transform.rotation, threeHeading) > .25f)
            { RequestBodyThreeSupportAbort("three-retract-root-drift"); reason = BodyThreeSupportFailure; return false; }
            // Retract interpolates between main key poses threeEdge and threeEdge + 1.
            CopyThree(threeMain[threeEdge], threeExecutionFrom); CopyThree(threeMain[threeEdge + 1], threeExecutionTo);
        }
        else if (threeEdge < 0)
        {
            // The only case counted as a moving abort is an AbortLand of a moving task that has
            // already published.
            bool movingAbort = threePhase == ThreePhase.AbortLand && threeMovingTask && threePublished;
            bool recovering = movingAbort && threeLandingFailure.HasValue;
            if (recovering)
            {
                // Recovery allows a single retry, and only with eight or more fixed steps left.
                if (threeLandingRetryUsed || BodyThreeSupportRemaining < 8f * Time.fixedDeltaTime)
                { reason = threeLandingRetryUsed ? "three-recovery-root-changed" : "three-recovery-deadline"; HandoffThreeRecovery(reason); return false; }
                // Waits while the body is unsettled or the same dynamic blocker is still in the
                // way.
                if (!threeLandingSettlement.Observe(bridge.poses.body, out _) || threeLandingFailure.Value.DynamicBlockerUnchanged)
                    return HoldThreeLivePose(threeMask, out reason);
                threeLandingRetryUsed = true; TraceThreeLandingRetry("retry");
            }
            // Land passes selected 1, so only exit attempt 1 is tried. AbortLand passes -1, so
            // attempts 0 then 1 are tried. A moving abort records its first failure for a later
            // retry.
            if (!ThreeProbe(() => recovering ? ThreeBuildRecoveryExit(threeLive, out failure) : ThreeBuildExit(threeLive, threePhase == ThreePhase.Land ? 1 : -1, out failure, movingAbort)))
            {
                // A moving abort that has just recorded a failure holds the pose if at least 0.06
                // s plus nine fixed steps remain; at 0.02 s steps that is 0.24 s.
                if (movingAbort && !recovering && threeLandingFailure.HasValue &&
                    BodyThreeSupportRemaining >= .06 + 9f * Time.fixedDeltaTime)
                {
                    TraceThreeLandingRetry("handoff"); return HoldThreeLivePose(threeMask, out reason);
                }
                if (threePhase == ThreePhase.Land) RequestBodyThreeSupportAbort(failure); else HandoffThreeRecovery(failure);
                reason = failure; return false;
            }
            PrepareThreeExitExecution();
        }
        // Exit edges compare against the root and heading stored by PrepareThreeExitExecution.
        // Drift beyond 3 mm or 0.25° resets the edge to -1, so the exit is rebuilt from the new
        // root next frame.
        if (threePhase != ThreePhase.Retract && ((transform.position - threePhaseRoot).sqrMagnitude > 9e-6f ||
            Quaternion.Angle(transform.rotation, threePhaseHeading) > .25f))
        { threeEdge = -1; reason = "three-landing-root-drift"; return false; }
        // Each edge runs in four quarters. Quarter 1 blends 0.25 of the way from the start pose,
        // and quarter 4 reaches the end pose.
        int quarter = threeQuarter + 1;
        if (!ThreeProbe(() =>
        {
            // The live pose is applied first, then every bone is overridden with the blend. The
            // result is captured into threeTo and checked as a transition from the live pose.
            ApplyThree(threeLive, true);
            for (int i = 0; i < Rig.bindings.Length; i++)
                Rig.bindings[i].bone.SetLocalPositionAndRotation(
                    Vector3.Lerp(threeExecutionFrom.position[i], threeExecutionTo.position[i], quarter * .25f),
                    Quaternion.Slerp(threeExecutionFrom.rotation[i], threeExecutionTo.rotation[i], quarter * .25f));
            CaptureAuthored(); Array.Copy(authored, Rig.NativeWorld, authored.Length); CaptureThree(threeTo);
            return ThreeTransition(threeLive, threeTo, out failure);
        })) { RequestBodyThreeSupportAbort(failure); reason = failure; return false; }
        // Finishing quarter 4 moves to the next edge at quarter 0. For example, edge 0 at quarter
        // 3 stages edge 1, quarter 0.
        threeStaged = true; threeStagedPhase = threePhase; threeStagedQuarter = quarter == 4 ? 0 : quarter; threeStagedEdge = quarter == 4 ? threeEdge + 1 : threeEdge;
        // Ending edge 1 completes the two-edge motion: a retract hands over to Advance, and every
        // other phase touches down.
        if (quarter == 4 && threeEdge == 1)
        {
            if (threePhase == ThreePhase.Retract) threeStagedPhase = ThreePhase.Advance;
            else threeStagedTouchdown = true;
        }
        // A touchdown publishes all four feet as supports.
        return PublishThree(threeTo, threeStagedTouchdown ? 15 : threeMask, out reason);
    }
    /// <summary>
    /// Starts an exit at edge 0 with the From to Mid segment. FinishBodyThreeSupport switches to
    /// Mid to End when edge 1, quarter 0 is accepted. The root and heading recorded here are the
    /// reference for the drift check.
    /// </summary>
    private void PrepareThreeExitExecution()
    {
        CopyThree(threeExitFrom, threeExecutionFrom); CopyThree(threeExitMid, threeExecutionTo);
        threePhaseRoot = threeLive.root; threePhaseHeading = threeLive.heading; threeEdge = threeQuarter = 0;
    }
    /// <summary>
    /// Re-presents what is already on screen: the live pose, the snapshot rig, and the saved points
    /// and soles. threeNoPoseCommit marks that no new pose is committed.
    /// </summary>
    private bool HoldThreeLivePose(int supportMask, out string reason)
    {
        threeNoPoseCommit = true; ApplyThree(threeLive, false); Rig.RestoreScratch(threePresentRig);
        Array.Copy(threePresentPoints, points, 4); Array.Copy(threePresentSoles, soles, 4); adaptiveBodyFitted = usingBodyRepairSource = true; threeStagedSupportMask = supportMask; reason = null; return true;
    }

    /// <summary>Selects the first release/landing attempt that builds.</summary>
    private bool ThreeBuildExit(ThreePose from, int selected, out string reason, bool captureFailure = false)
    {
        CopyThree(from, threeExitFrom); ThreeExitFailure? firstFailure = null;
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        for (int attempt = selected < 0 ? 0 : selected; attempt <= 1; attempt++)
        {
            if (captureFailure) guard.BlockingCollider = null;
            if (ThreeBuildExitTo(from, ThreeExitTarget(attempt), out reason,
                attempt == 1 && (threeMovingTask || movingProof) ? (Quaternion?)movingLandingSole : null)) return true;
            if (captureFailure && !firstFailure.HasValue)
                firstFailure = new ThreeExitFailure(reason, guard.BlockingCollider);
        }
        if (captureFailure) threeLandingFailure = firstFailure;
        reason = "three-no-actual-exit"; return false;
    }
    /// <summary>
    /// Builds the exit as two fits, then checks all four feet. The mid pose lifts the foot to the
    /// higher of the landing height and the current foot height; for example, a foot at y 0.3 over
    /// a landing at 0.1 moves over the landing at 0.3, then drops.
    /// </summary>
    private bool ThreeBuildExitTo(ThreePose from, Vector3 landing, out string reason, Quaternion? landingSole = default)
    {
        ApplyThree(from, true);
        Vector3 lift = landing; lift.y = Mathf.Max(landing.y, TrajectoryLiveFoot(threeLeg).GetColumn(3).y);
        return ThreeFit(from, from.root, from.heading, lift, threeExitMid, false, out reason, landingSole) &&
            ThreeFit(threeExitMid, from.root, from.heading, landing, threeExitEnd, false, out reason, landingSole) && ThreeClear(15, false, out reason);
    }
    /// <summary>Captures one immutable exit for the presented pose; it is never rebuilt during execution.</summary>
    private bool ThreeBuildRecoveryExit(ThreePose from, out string reason)
    {
        ApplyThree(from, true);
        if (!ThreeClear(threeMask, true, out reason)) return false;
        Matrix4x4 foot = TrajectoryLiveFoot(threeLeg);
        Vector3 rawLift = foot.GetColumn(3); CopyThree(from, threeExitFrom);
        if (Ground(threeLeg, rawLift, threeSole, out Vector3 direct, out _) && direct.y <= rawLift.y + SupportRetargetFloorTolerance &&
            (direct - rawLift).sqrMagnitude <= .17f * .17f &&
            ThreeBuildExitTo(from, direct, out reason)) return true;
        return ThreeBuildExit(from, -1, out reason);
    }
    /// <summary>
    /// Applies the pose and derives world foot points and soles through the transform and the
    /// native-to-local map. After the rig accepts that pose, the clearance checks run with the
    /// guard's masks swapped. The finally block restores those masks even on an early return.
    /// </summary>
    private bool PublishThree(ThreePose pose, int supportMask, out string reason)
    {
        ApplyThree(pose, false); Array.Copy(pose.native, authored, authored.Length);
        Matrix4x4 map = transform.localToWorldMatrix * Rig.nativeToLocal;
        for (int i = 0; i < 4; i++)
        { Matrix4x4 world = map * pose.native[Rig.legs[i].foot]; points[i] = world.GetColumn(3); soles[i] = (world * Rig.legs[i].footOffset).rotation; }
        usingBodyRepairSource = true;
        if (!Rig.PoseAuthored(authored, points, soles, false, out reason, applyArmBias: true)) return false;
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        LayerMask savedTerrain = guard.terrainMask, savedTurning = guard.TurningSupportMask, savedPursuit = guard.PursuitSupportMask;
        try
        {
            guard.terrainMask = bridge.poses.solidMask; guard.TurningSupportMask = bridge.poses.supportMask; guard.PursuitSupportMask = default;
            // Checks the swing mask. A full mask of 15 also gets the stricter all-feet check.
            if (!ThreeClear(threeMask, true, out reason) || (supportMask == 15 && !ThreeClear(15, false, out reason))) return false;
        }
        finally
        {
            guard.terrainMask = savedTerrain; guard.TurningSupportMask = savedTurning; guard.PursuitSupportMask = savedPursuit;
        }
        contacts = supportMask; GroundContacts = 0; SupportHeight = 0f;
        // Every planted leg must ground. The swing leg anchors at its published point, and the
        // other legs keep their stored three-support anchors.
        for (int i = 0; i < 4; i++)
        {
            planted[i] = (supportMask & 1 << i) != 0;
            if (!planted[i]) continue;
            if (!Ground(i, points[i], soles[i], out _, out float height)) { reason = "three-publish-ground"; return false; }
            anchors[i] = i == threeLeg ? points[i] : threeSupports[i];
            anchorSoles[i] = i == threeLeg ? soles[i] : threeSupportSoles[i];
            GroundContacts++; SupportHeight += height;
        }
        // With a mask of 0 there are no contacts, and Max keeps the average from dividing by zero.
        SupportHeight /= Mathf.Max(1, GroundContacts);
        threeStagedSupportMask = supportMask;
        pendingBodySwing = bodySwing; pendingBodySeed = false; adaptiveBodyFitted = true; reason = null; return true;
    }
    /// <summary>
    /// Commits the staged state on acceptance. On rejection it restores the snapshot rig, points,
    /// soles and bone scales. A moving task whose first publish is rejected fails before takeoff.
    /// Otherwise, outside Planning, two rejections without an accepted pose in between request an
    /// abort.
    /// </summary>
    private void FinishBodyThreeSupport(bool accepted)
    {
        threePresent = false;
        if (!accepted)
        {
            if (threePresentRig != null) Rig.RestoreScratch(threePresentRig); Array.Copy(threePresentPoints, points, 4); Array.Copy(threePresentSoles, soles, 4);
            for (int i = 0; i < Rig.bindings.Length; i++) Rig.bindings[i].bone.localScale = threeLive.scale[i];
            if (threeMovingTask && !threePublished)
            { FailThreeBeforeTakeoff("moving-first-publish-rejected", false); threeStaged = false; return; }
            if (BodyThreeSupportOwns && threePhase != ThreePhase.Planning && ++threeRejects >= 2)
                RequestBodyThreeSupportAbort("three-present-rejected");
            threeStaged = false; return;
        }
        threeRejects = 0; BodyThreeSupportAcceptedMask = threeStagedSupportMask;
        // Accepted frames that staged nothing, such as hold-only frames, stop here after recording
        // the support mask.
        if (!threeStaged) return;
        ThreePhase acceptedPhase = threePhase; if (acceptedPhase == ThreePhase.Moving) AcceptMovingFootIncrement();
        threePhase = threeStagedPhase; threeEdge = threeStagedEdge; threeQuarter = threeStagedQuarter;
        // Planning accepted into Retract or Prep marks the plan accepted and stores the horizontal
        // origin-to-goal length as the proved length.
        if (acceptedPhase == ThreePhase.Planning && (threePhase == ThreePhase.Retract || threePhase == ThreePhase.Prep))
        {
            if (threePhase == ThreePhase.Prep) EnterThreeCompoundPrep();
            threePlanAccepted = true; BodyThreeSupportProvedLength = Vector3.ProjectOnPlane(threeGoal - threeOrigin, Vector3.up).magnitude;
            if (threePrefixCandidate) BodyThreeSupportPrefixPlans++;
        }
        if (threeStagedAbortReconciled) { threeAbortReconciled = true; BodyThreeSupportAbortReconciliations++; ObruchnikDiagnostics.ThreeSupport(bridge, "abort-supports-reconciled"); }
        if (acceptedPhase == ThreePhase.Retract) { threePublished = true; if (threeCompound) threeCompoundMacroPublished = true; }
        if (acceptedPhase == ThreePhase.Prep) threePublished = true;
        if (acceptedPhase != threePhase) threeDeadline = Time.timeAsDouble + (threePhase == ThreePhase.Advance ? 1.2 : .4);
        if (acceptedPhase != threePhase) ObruchnikDiagnostics.ThreeSupport(bridge, "phase-accepted");
        // On reaching edge 1 of an exit-built motion, the execution segment switches to exit Mid
        // to End.
        if (acceptedPhase != ThreePhase.Retract && acceptedPhase != ThreePhase.Prep && threeEdge == 1 && threeQuarter == 0)
        { CopyThree(threeExitMid, threeExecutionFrom); CopyThree(threeExitEnd, threeExecutionTo); }
        // The code below runs only on touchdown. Prep and moving tasks have their own finishing
        // paths; a normal step bumps the plant counters and clears the leg's adaptive-release bit
        // before returning to None.
        if (!threeStagedTouchdown) return;
        if (acceptedPhase == ThreePhase.Prep) { FinishThreeCompoundPrep(); return; }
        if (threeMovingTask)
        {
            if (threeLandingRetryUsed) TraceThreeLandingRetry("landed");
            ResetThreeLandingRetry();
            FinishMovingFootTouchdown(acceptedPhase == ThreePhase.Moving); return;
        }
        plantSerial[threeLeg]++; BodyFootSteps++; BodyThreeSupportLandings++; bodyLastPlant[threeLeg] = Time.timeAsDouble; supportRetargetSlide[threeLeg] = 0f; adaptiveReleaseSpent &= ~(1 << threeLeg);
        // Land counts as accepted progress. Any other touchdown, such as an abort landing, records
        // a preparation failure.
        if (acceptedPhase == ThreePhase.Land) BodyProgressAcceptedTask = threeTask; else RecordBodyProgressPreparationFailure(threeTask, BodyThreeSupportFailure ?? "three-aborted-supported");
        ObruchnikDiagnostics.ThreeSupport(bridge, acceptedPhase == ThreePhase.Land ? "landed" : "aborted-supported");
        threePhase = ThreePhase.None; threeLeg = -1; threeStaged = false;
    }
    /// <summary>
    /// Checks whether a root command can be allowed during three-support. When not advancing, the
    /// root must stay still: squared delta within 1e-8 and heading within 0.05°. When advancing,
    /// each command may move at most 0.0151 m, stay between the origin and the goal with 1 mm
    /// slack, stay within floor tolerance of the axis sideways, and keep heading within 1°.
    /// </summary>
    private bool ThreeSupportCommandClear(Vector3 delta, Quaternion heading, out string reason)
    {
        reason = null; if (threePhase == ThreePhase.Moving) return MovingFootCommandClear(delta, heading, out reason);
        if (!BodyThreeSupportAdvancing)
        { if (delta.sqrMagnitude > 1e-8f || Quaternion.Angle(transform.rotation, heading) > .05f) { reason = "three-owner-hold"; return false; } return true; }
        Vector3 axis = (threeGoal - threeOrigin).normalized; Vector3 future = transform.position + delta;
        float along = Vector3.Dot(Vector3.ProjectOnPlane(future - threeOrigin, Vector3.up), axis);
        if (delta.magnitude > .0151f || along < -.001f ||
            along > Vector3.Distance(threeGoal, threeOrigin) + .001f ||
            Vector3.ProjectOnPlane(future - threeOrigin - axis * along, Vector3.up).magnitude > SupportRetargetFloorTolerance ||
            Quaternion.Angle(heading, threeHeading) > 1f) { reason = "three-command-outside-plan"; return false; }
        CaptureThree(threeFrom); string failure = null;
        // The future root must also keep the supports clear, fit the swing foot's air target, and
        // still allow some exit from the resulting pose.
        bool ok = ThreeProbe(() => ThreeClear(threeMask, false, out failure) &&
            ThreeFit(threeFrom, future, heading, ThreeAirTarget(future, heading), threeTo, true, out failure) &&
            ThreeBuildExit(threeTo, -1, out failure));
        reason = failure; return ok;
    }

    /// <summary>
    /// A trajectory abort stays active while trajectoryAbortUntil is positive; ResetTrajectoryAbort
    /// sets it back to 0.
    /// </summary>
    internal bool BodyTrajectoryAbortActive => trajectoryAbortUntil > 0d;
    internal bool BodyTrajectoryAbortHandledFrame => trajectoryAbortHandledFrame;
    internal int BodyTrajectoryAbortRequests { get; private set; }
    internal int BodyTrajectoryAbortLandings { get; private set; }
    internal int BodyTrajectoryAbortHandoffs { get; private set; }
    internal int BodyTrajectoryAbortMask { get; private set; }
    internal string BodyTrajectoryAbortCause { get; private set; }
    internal string BodyTrajectoryAbortResult { get; private set; }
    internal float BodyTrajectoryAbortLastAcceptedProgress { get; private set; }
    internal bool BodyTrajectoryAbortReachedPlanning { get; private set; }
    internal Vector3 BodyTrajectoryAbortFirstBlockerPosition { get; private set; }
    internal bool BodyTrajectoryAbortRescuePending => trajectoryAbortRescue.HasValue;
    internal int BodyTrajectoryAbortRescues { get; private set; }
    internal int BodyTrajectoryAbortRootDriftRescuesArmed { get; private set; }
    internal string BodyTrajectoryAbortRescueStatus { get; private set; }
    internal string BodyTrajectoryAbortRescueHandoff { get; private set; }
    internal double BodyTrajectoryAbortRescueAdmissionStableSeconds { get; private set; }
    internal int BodyTrajectoryAbortRescueLeg => trajectoryAbortRescue.HasValue ? trajectoryAbortRescue.GetValueOrDefault().leg : -1;
    internal Vector3 BodyTrajectoryAbortRescueRoot => trajectoryAbortRescue.HasValue ? trajectoryAbortRescue.GetValueOrDefault().root : default;
    internal double BodyTrajectoryAbortRescueStableSeconds => trajectoryRescueSettlement.StableSeconds;

    /// <summary>
    /// Records the swing foot's saved world point and sole, and whether it was in the support mask.
    /// The trajectory is marked unpublished until it is shown.
    /// </summary>
    private void RememberTrajectoryOrigin(Matrix4x4 map, int leg, int supportMask)
    {
        Matrix4x4 foot = map * savedNativePose[Rig.legs[leg].foot];
        trajectoryOriginalFoot = foot.GetColumn(3); trajectoryOriginalSole = (foot * Rig.legs[leg].footOffset).rotation;
        trajectoryOriginalSupported = (supportMask & 1 << leg) != 0; trajectoryPublished = false;
    }
    /// <summary>
    /// Repeated requests while an abort is active return true without changing anything. A request
    /// is refused unless a trajectory with a leg is published and the body is neither held nor
    /// grabbed. The abort lands at the third trajectory target within a 0.4 s window.
    /// </summary>
    private bool RequestTrajectoryAbort(string reason)
    {
        if (BodyTrajectoryAbortActive) return true;
        if (!trajectoryPublished || trajectoryLeg < 0 || bridge.NativeHeld || bridge.NativeGrabberCount > 0) return false;
        trajectoryAbortLanding = trajectoryTargets[2]; trajectoryAbortLandingSole = trajectorySole;
        trajectoryAbortUntil = Time.timeAsDouble + .4;
        trajectoryAbortPending = trajectoryAbortHandledFrame = true;
        BodyTrajectoryAbortRequests++; BodyTrajectoryAbortMask = 0; BodyTrajectoryAbortTarget = -1; BodyTrajectoryAbortCause = reason;
        RecordTrajectoryAbortProgress(); RememberTrajectoryAbortBlocker(reason);
        BodyTrajectoryAbortReachedPlanning = false; BodyTrajectoryAbortResult = "pending";
        ObruchnikDiagnostics.TrajectoryAbort(bridge, "requested");
        return true;
    }
    /// <summary>
    /// Clears the abort window, the pending and rescue flags, and the remembered blocker; the
    /// counters are left intact.
    /// </summary>
    private void ResetTrajectoryAbort()
    {
        trajectoryAbortUntil = 0d;
        trajectoryPublished = trajectoryAbortPending = trajectoryAbortRescueActive = false;
        trajectoryAbortFirstBlocker = null; trajectoryAbortHadBlocker = false;
    }
}
