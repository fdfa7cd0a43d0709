/*
 * Admits and runs one swinging foot while the other three stay planted. TryStageMovingFootTakeoff
 * checks the proposal and resets the three-support state, then inside ThreeProbe restores the
 * saved pose and requires all four feet planted on one flat floor, matching their saved stance. It
 * then checks the landing reach and tries grip or moving-foot takeoff proofs in an order set by
 * its mode. Once admitted, StageMovingFoot advances and publishes the staged swing time,
 * MovingFootCommandClear vets body commands, AcceptMovingFootIncrement commits staged time, and
 * FinishMovingFootTouchdown with EndMovingFootOwner records outcomes.
 */
using System;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion
{
    private bool TryStageMovingFootTakeoff(BodySwing proposal, out bool handled, out string reason, bool gripOnly = false, bool passageRearStep = false)
    {
        handled = false; reason = null; var leg = proposal.leg; var throughPassage = MovingPassageCommand;
        // Proposals that clear a blocker, restore an orphan or use adaptive outward descent are
        // never taken here. Without gripOnly, a leg gets one attempt per plant serial, because the
        // serial stamped below must differ from plantSerial until the next touchdown.
        if (!MovingFootContextAvailable() || (!gripOnly && !throughPassage && (bodyStageRejected || adaptiveAnchoredFitRejected) || leg < 0 || leg > 3 || proposal.clearsBlocker || proposal.restoresOrphan || proposal.adaptiveOutwardDescent || (!gripOnly && (!CanStartOrdinaryFootTransfer(leg) || movingAttemptSerial[leg] == plantSerial[leg])))) return false;
        // Grip attempts mark the grip budget instead, and a passage rear step stamps its serial
        // only after admission succeeds.
        if (gripOnly) gripBudgetMask |= 1 << leg;
        else if (!passageRearStep) movingAttemptSerial[leg] = plantSerial[leg];
        BodyMovingFootOffers++; ClearSurfaceGrip();
        movingPassageRearStep = passageRearStep;
        ThreeBuffers(); ResetThreeCompound();
        if (movingFirstCommandPose == null || movingFirstCommandPose.native.Length != Rig.NativeWorld.Length || movingFirstCommandPose.position.Length != Rig.bindings.Length) movingFirstCommandPose = NewThreePose();
        // The mask keeps the three supporting legs: leg 2 gives 15 & ~4 = 11, which is bits 0, 1
        // and 3.
        threeLeg = leg; threeMask = 15 & ~(1 << leg); threeTask = 0; threeLine = -1;
        threeOrigin = transform.position; threeHeading = transform.rotation; threeRequestedGoal = threeGoal = threeOrigin; threePlanAccepted = false;
        threePublished = threeAbortReconciled = threeStagedAbortReconciled = false; threeRejects = 0;
        string failure = null;
        if (!ThreeProbe(() =>
        {
            ApplyTrajectoryLocal(savedPositions, savedRotations, savedPositions, savedRotations, 0f);
            Array.Copy(savedNativePose, Rig.NativeWorld, savedNativePose.Length);
            if (!ThreeClear(15, false, out failure)) return false;
            var anchor = transform.localToWorldMatrix * Rig.nativeToLocal;
            for (var index = 0; index < 4; index++)
            {
                var liveMap = TrajectoryLiveFoot(index);
                var liveFoot = (Vector3)liveMap.GetColumn(3);
                var liveSole = (liveMap * Rig.legs[index].footOffset).rotation;
                var stanceMap = anchor * savedNativePose[Rig.legs[index].foot];
                var stanceFoot = (Vector3)stanceMap.GetColumn(3);
                var stanceSole = (stanceMap * Rig.legs[index].footOffset).rotation;
                // Every leg, the moving one included, must have been planted and stand on a flat
                // sole. Each floor height goes into movingFloor for the later checks.
                if (!savedPlanted[index] || !SlideFlatSole(index, liveFoot, liveSole, float.NaN, out movingFloor[index]))
                {
                    failure = "moving-admission-support:" + index;
                    return false;
                }
                foreach (var offset in Rig.legs[index].soleOffsets)
                {
                    // Each sole point of the live foot must lie within 1 mm (1E-06 squared) of the
                    // same point on the saved stance.
                    var seedError = liveFoot + liveSole * offset - stanceFoot - stanceSole * offset;
                    if (seedError.sqrMagnitude > 1E-06f)
                    {
                        failure = "moving-admission-source:" + index;
                        return false;
                    }
                }
                threeSupports[index] = index == leg ? liveFoot : savedAnchors[index];
                threeSupportSoles[index] = index == leg ? liveSole : savedAnchorSoles[index];
                threeSerials[index] = savedPlantSerial[index];
            }
            var floor = movingFloor[0];
            var ceiling = movingFloor[0];
            for (var index = 1; index < 4; index++)
            {
                floor = Mathf.Min(floor, movingFloor[index]);
                ceiling = Mathf.Max(ceiling, movingFloor[index]);
            }
            // All four floors must agree within 2 mm, so heights of 0.100 and 0.103 are rejected
            // as a stepped floor.
            if (ceiling - floor > 0.002f)
            {
                failure = "moving-admission-stepped-floor";
                return false;
            }
            threeOriginalFoot = threeSupports[leg];
            threeSole = threeSupportSoles[leg];
            // Only plain passage steps turn the landing sole, by at most 20 degrees toward the
            // proposed sole; the other modes keep the current sole.
            movingLandingSole = throughPassage && !gripOnly && !passageRearStep ? Quaternion.RotateTowards(threeSole, proposal.toSole, 20f) : threeSole;
            // The horizontal reach from the original foot must lie between 25 mm and 0.349 m, and
            // the landing must stay flat at the same floor height.
            if (!Ground(leg, proposal.to, movingLandingSole, out threeLanding, out _) || Vector3.ProjectOnPlane(threeLanding - threeOriginalFoot,Vector3.up).magnitude > 0.349f || Vector3.ProjectOnPlane(threeLanding - threeOriginalFoot,Vector3.up).magnitude < 0.025f || !SlideFlatSole(leg, threeLanding, movingLandingSole, movingFloor[leg], out _))
            {
                failure = "moving-admission-landing";
                return false;
            }
            CaptureThree(threeLive);
            if (gripOnly)
            {
                var gripSucceeded = ProveGripTakeoff();
                if (!gripSucceeded) failure = BodySurfaceGripFailure;
                return gripSucceeded;
            }
            if (passageRearStep) return ProveMovingFootTakeoff(out failure);
            // A passage step first tries the proposed landing, then a point CycleStance of the way
            // along the path. After that it falls back to a grip with the unturned sole, and only
            // after a recent adaptive denial.
            if (throughPassage)
            {
                if (ProveMovingFootTakeoff(out failure, true)) return true;
                var stableLanding = threeLanding; var stableMidpoint = Vector3.Lerp(threeOriginalFoot, stableLanding, CycleStance);
                ApplyThree(threeLive, true); var halfReach = stableMidpoint - threeOriginalFoot;
                // 0.000625 is 0.025 squared, so the shorter step must still reach 25 mm.
                if (halfReach.sqrMagnitude > 0.000625f && Ground(leg, stableMidpoint, movingLandingSole, out var stableTerrainMidpoint, out _) && SlideFlatSole(leg, stableTerrainMidpoint, movingLandingSole, movingFloor[leg], out _))
                {
                    threeLanding = stableTerrainMidpoint;
                    if (ProveMovingFootTakeoff(out failure, true)) return true;
                }
                movingLandingSole = threeSole;
                return RecentAdaptiveFootDenial(leg, threeLive.root)
                    && Ground(leg, proposal.to, threeSole, out threeLanding, out _)
                    && SlideFlatSole(leg, threeLanding, threeSole, movingFloor[leg], out _)
                    && ProveGripTakeoff();
            }
            // With a recent denial, a grip is tried first, then the moving proof with no second
            // grip. Without a denial, the moving proof comes first and a grip follows if it fails.
            var repeatedGroundedDenial = RecentAdaptiveFootDenial(leg, threeLive.root);
            if (repeatedGroundedDenial && ProveGripTakeoff()) return true;
            if (ProveMovingFootTakeoff(out failure)) return true;
            return !repeatedGroundedDenial && ProveGripTakeoff();
        }))
        {
            BodyMovingFootAdmissionRejects++;
            BodyMovingFootFailure = failure;
            if (gripOnly) BodySurfaceGripFailure = failure;
            movingPassageRearStep = false;
            if (passageRearStep) ObruchnikDiagnostics.ThreeSupport(bridge, "passage-rear-step-rejected");
            threeLeg = -1; return false;
        }
        if (passageRearStep) movingAttemptSerial[leg] = plantSerial[leg];
        SpendOrdinaryFootTransfer(leg);
        movingElapsed = movingStagedElapsed = 0f; movingFirstAir = double.NaN;
        movingRoute = traversalDirection.normalized; movingStartRoot = transform.position; movingStartFoot = threeOriginalFoot;
        // The staging deadline is 0.2 s ahead. handled is set before staging, so a staging failure
        // still reports the proposal as handled.
        threeMovingTask = true; threePhase = ThreePhase.Moving; threeDeadline = Time.timeAsDouble + 0.2; threeEdge = threeQuarter = 0;
        BodyMovingFootFailure = null; handled = true;
        return StageBodyThreeSupport(out reason);
    }
    private bool MovingActualSupports(out string reason)
    {
        for (var index = 0; index < 4; index++)
        {
            if ((threeMask & (1 << index)) != 0)
            {
                var liveMap = TrajectoryLiveFoot(index);
                var foot = liveMap.GetColumn(3);
                var sole = (liveMap * Rig.legs[index].footOffset).rotation;
                // Each supporting leg must still find ground within the tolerance and lie flat at
                // the floor height recorded during admission.
                if (!Ground(index, foot, sole, out var landing, out _) || Mathf.Abs(landing.y - foot.y) > SupportRetargetFloorTolerance || !SlideFlatSole(index, foot, sole, movingFloor[index], out _))
                {
                    reason = "moving-actual-support-lost:" + index;
                    return false;
                }
            }
        }
        reason = null;
        return true;
    }
    private bool StageMovingFoot(out string reason)
    {
        string failure = null;
        // Negative frame time is ignored and the result is capped at the duration: with duration
        // 0.5, elapsed 0.45 and delta 0.1, the staged time is 0.5, which counts as touchdown.
        movingStagedElapsed = Mathf.Min(ActiveMovingFootDuration, movingElapsed + Mathf.Max(0f, bodyFootDeltaTime));
        if (!ThreeProbe(() => ThreeClear(threeMask, false, out failure) && MovingFeetFlat(threeMask, out failure) && MovingFootPose(threeLive, threeLive.root, threeLive.heading, movingStagedElapsed, threeTo, false, out failure)))
        {
            BodyMovingFootFailure = failure;
            RequestBodyThreeSupportAbort("moving-pose:" + failure);
            reason = failure; return false;
        }
        threeStaged = true; threeStagedPhase = ThreePhase.Moving; threeStagedEdge = threeEdge + 1; threeStagedQuarter = 0;
        threeStagedTouchdown = movingStagedElapsed >= ActiveMovingFootDuration;
        // At touchdown all four legs (mask 15) are published as supports; before it, only the
        // three in threeMask are.
        return PublishThree(threeTo, threeStagedTouchdown ? 15 : threeMask, out reason);
    }
    private bool MovingFootCommandFrom(ThreePose from, Vector3 delta, Quaternion heading, float next, out string reason)
    {
        // A command must be finite, may move the root at most 0.04 m, and may turn it at most 4
        // degrees from the captured heading.
        if (!ObruchnikPhysicsNumbers.Finite(delta) || !ObruchnikPhysicsNumbers.Finite(heading) || delta.magnitude > 0.04f || Quaternion.Angle(from.heading, heading) > 4f)
        {
            reason = "moving-command-envelope"; return false;
        }
        ApplyThree(from, true);
        if (!ThreeClear(threeMask, false, out reason) || !MovingFeetFlat(threeMask, out reason)) return false;
        return MovingFootPose(from, from.root + delta, heading, next, threeTo, true, out reason);
    }
    private bool MovingFootCommandClear(Vector3 delta, Quaternion heading, out string reason)
    {
        BodyMovingFootCommandProofs++; CaptureThree(threeFrom); string failure = null;
        // The next swing time is worked out as in StageMovingFoot but not stored, so vetting a
        // command leaves the staged time unchanged.
        var next = Mathf.Min(ActiveMovingFootDuration, movingElapsed + Mathf.Max(0f, bodyFootDeltaTime));
        var accepted = ThreeProbe(() => MovingFootCommandFrom(threeFrom, delta, heading, next, out failure));
        if (!accepted) { BodyMovingFootCommandRejects++; BodyMovingFootFailure = failure; }
        reason = failure; return accepted;
    }
    private void AcceptMovingFootIncrement()
    {
        if (movingGripTick > 0f)
        {
            // Grip contact is expected at twice the grip tick. Contact is recorded when the staged
            // time lands within 0.0001 of that point; release is recorded when a later increment
            // moves from at or before it to past it.
            var midpoint = 2f * movingGripTick;
            if (!movingGripTouched && Mathf.Abs(movingStagedElapsed - midpoint) < 0.0001f)
            {
                movingGripTouched = true; BodySurfaceGripContacts++; BodySurfaceGripSurface = movingGrip.surface.name;
                ObruchnikDiagnostics.ThreeSupport(bridge, "surface-grip-contact");
            }
            else if (movingGripTouched && movingElapsed <= midpoint + 0.0001f && movingStagedElapsed > midpoint + 0.0001f)
            {
            BodySurfaceGripReleases++; ObruchnikDiagnostics.ThreeSupport(bridge, "surface-grip-release");
            }
        }
        movingElapsed = movingStagedElapsed; BodyMovingFootAcceptedIncrements++;
        if (!threePublished)
        {
            // The first committed increment marks the foot as published and starts the air timer.
            threePublished = true; BodyMovingFootStarts++; movingFirstAir = Time.timeAsDouble;
            ObruchnikDiagnostics.ThreeSupport(bridge, movingPassageRearStep ? "passage-rear-step-start" : "moving-first-published");
        }
    }
    private void EndMovingFootOwner(string reason, bool landed)
    {
        if (!threeMovingTask) return;
        BodyMovingFootFailure = reason;
        if (!landed && threePublished) BodyMovingFootHandoffs++;
        if (landed && !double.IsNaN(movingFirstAir))
        {
            BodyMovingFootLastAirSeconds = Math.Max(0d, Time.timeAsDouble - movingFirstAir);
            BodyMovingFootAirSeconds += BodyMovingFootLastAirSeconds;
            var liveMap = TrajectoryLiveFoot(threeLeg);
            // Stride and body advance are measured along the route captured at takeoff, so
            // sideways motion is not counted.
            BodyMovingFootLastStride = Vector3.Dot((Vector3)liveMap.GetColumn(3) - movingStartFoot, movingRoute);
            BodyMovingFootLastObservedForward = Vector3.Dot(transform.position - movingStartRoot, movingRoute);
            BodyMovingFootForwardStride += BodyMovingFootLastStride;
            BodyMovingFootObservedForward += BodyMovingFootLastObservedForward;
        }
        threeMovingTask = false; movingPassageRearStep = false; ClearSurfaceGrip();
    }
    private void FinishMovingFootTouchdown(bool completed)
    {
        // Raising the plant serial lets the one-attempt-per-serial check in
        // TryStageMovingFootTakeoff admit this leg again.
        plantSerial[threeLeg]++; BodyFootSteps++; bodyLastPlant[threeLeg] = Time.timeAsDouble;
        supportRetargetSlide[threeLeg] = 0f; adaptiveReleaseSpent &= ~(1 << threeLeg);
        if (completed)
        {
            BodyMovingFootLandings++;
            if (movingGripTouched) BodySurfaceGripLandings++;
            // A completed landing counts as zero progress when the root advanced 0.01 m or less
            // along the route.
            if (Vector3.Dot(transform.position - movingStartRoot,movingRoute) <= 0.01f) BodyMovingFootZeroProgressLandings++;
        }
        else BodyMovingFootAbortLandings++;
        // Read before EndMovingFootOwner, which clears the rear-step flag.
        var rearStep = movingPassageRearStep;
        EndMovingFootOwner(completed ? null : BodyThreeSupportFailure, true);
        var passageOutcome = rearStep ? completed ? "passage-rear-step-landed" : "passage-rear-step-aborted" : completed ? "moving-landed" : "moving-aborted-supported";
        ObruchnikDiagnostics.ThreeSupport(bridge, passageOutcome);
        threePhase = ThreePhase.None; threeLeg = -1; threeStaged = threePublished = false;
    }
}
