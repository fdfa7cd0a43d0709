/*
 * Builds, checks and commits single-foot steps for a four-legged rig whose per-leg arrays (points,
 * soles, planted, anchors) are indexed 0 to 3 and whose masks use bit n for leg n. Support feet
 * are found from a mapped pose, and each candidate transition is tested by writing interpolated
 * local poses onto the bones and probing the guard and the ground. Failures are recorded with a
 * retry time, and accepted steps update counters and release state. After a landing, a short
 * advance window is closed by forward progress, by a route change, or by a denial that is
 * confirmed on a later fixed step. Moving-foot takeoffs are proven frame by frame through pose
 * fits before the caller commits them.
 */
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using System;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// Grip swings last four grip ticks (a 0.02 s tick gives 0.08 s); otherwise the passage
    /// rear-step duration applies when that mode is set, else MovingFootDuration.
    /// </summary>
    float ActiveMovingFootDuration => movingGripTick > 0f ? movingGripTick * 4f : movingPassageRearStep ? PassageRearStepDuration : MovingFootDuration;
    /// <summary>
    /// A leg counts as planted only if its bit is set in supportMask, Ground succeeds, and the
    /// ground lies within SupportRetargetFloorTolerance of the foot height. SupportHeight becomes
    /// the mean probe height of the planted legs.
    /// </summary>
    void PrepareTrajectoryFeet(Matrix4x4 map, Matrix4x4[] source, int supportMask)
    {
        pendingBodySwing = bodySwing;
        pendingBodySeed = false;
        stagedAdaptiveReleaseLeg = adaptiveReleaseLeg;
        stagedAdaptiveReleaseOrigin = adaptiveReleaseOrigin;
        stagedAdaptiveReleaseAt = adaptiveReleaseAt;
        // Counters are zeroed here because the loop only adds to them.
        contacts = 0;
        GroundContacts = 0;
        SupportHeight = 0f;
        for (int leg = 0; leg < 4; leg++)
        {
            Matrix4x4 foot = map * source[Rig.legs[leg].foot];
            points[leg] = foot.GetColumn(3);
            // The sole rotation comes from the foot matrix composed with the leg's footOffset, not
            // from the bare foot bone.
            soles[leg] = (foot * Rig.legs[leg].footOffset).rotation;
            planted[leg] = false;
            if ((supportMask & (1 << leg)) != 0 && Ground(leg, points[leg], soles[leg], out var ground, out float height) && Mathf.Abs(ground.y - points[leg].y) <= SupportRetargetFloorTolerance)
            {
                planted[leg] = true;
                anchors[leg] = points[leg];
                anchorSoles[leg] = soles[leg];
                contacts |= 1 << leg;
                GroundContacts++;
                SupportHeight += height;
            }
        }
        // Dividing only when a leg planted avoids a division by zero, so SupportHeight stays 0
        // with no contacts; heights 0.1 and 0.3 on two legs give 0.2.
        if (GroundContacts > 0) SupportHeight /= GroundContacts;
    }
    /// <summary>
    /// Samples the blend at t = 0, 0.5 and 1. Each support leg must stay near its recorded support
    /// point and stay grounded. The bones keep the last pose applied, and nothing here restores
    /// them. A failure reason names the sample and the leg, for example "trajectory-support-1:2".
    /// </summary>
    bool CheckTrajectoryTransition(Vector3[] from, Quaternion[] fromRot, Vector3[] to, Quaternion[] toRot, out string reason)
    {
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        for (int step = 0; step <= 2; step++)
        {
            ApplyTrajectoryLocal(from, fromRot, to, toRot, step * .5f);
            if (!guard.Clear()) { reason = "trajectory-edge-" + step + ":" + guard.LastFailure; return false; }
            for (int leg = 0; leg < 4; leg++)
            {
                if ((trajectorySupportMask & (1 << leg)) == 0) continue;
                Matrix4x4 foot = TrajectoryLiveFoot(leg);
                Vector3 position = foot.GetColumn(3);
                Quaternion rotation = (foot * Rig.legs[leg].footOffset).rotation;
                // During an abort, drift must stay within 1 mm. The ground gap check below keeps
                // the normal floor tolerance either way.
                float tolerance = BodyTrajectoryAbortActive ? .001f : SupportRetargetFloorTolerance;
                if ((position - trajectorySupportPoints[leg]).sqrMagnitude > tolerance * tolerance
                    || !Ground(leg, position, rotation, out var ground, out _)
                    || Mathf.Abs(ground.y - position.y) > SupportRetargetFloorTolerance)
                {
                    reason = "trajectory-support-" + step + ":" + leg;
                    return false;
                }
            }
        }
        reason = null;
        return true;
    }
    /// <summary>
    /// The foot node is resolved to its binding, and the offset inverse turns the bone's world
    /// matrix back into the foot node's frame.
    /// </summary>
    Matrix4x4 TrajectoryLiveFoot(int leg)
    {
        ObruchnikTerrainRig.Binding binding = Rig.bindings[bindingForNode[Rig.legs[leg].foot]];
        return binding.bone.localToWorldMatrix * binding.offset.inverse;
    }
    /// <summary>
    /// Both arrays must be at least as long as Rig.bindings, and their indices line up with the
    /// bindings.
    /// </summary>
    void CaptureTrajectoryPose(Vector3[] positions, Quaternion[] rotations)
    {
        ObruchnikTerrainRig.Binding[] bindings = Rig.bindings;
        for (int i = 0; i < bindings.Length; i++)
        {
            positions[i] = bindings[i].bone.localPosition;
            rotations[i] = bindings[i].bone.localRotation;
        }
    }
    /// <summary>
    /// Positions are lerped and rotations are slerped, so t = 0 reproduces from and t = 1
    /// reproduces to.
    /// </summary>
    void ApplyTrajectoryLocal(Vector3[] from, Quaternion[] fromRot, Vector3[] to, Quaternion[] toRot, float t)
    {
        ObruchnikTerrainRig.Binding[] bindings = Rig.bindings;
        for (int i = 0; i < bindings.Length; i++)
            bindings[i].bone.SetLocalPositionAndRotation(Vector3.Lerp(from[i], to[i], t), Quaternion.Slerp(fromRot[i], toRot[i], t));
    }
    /// <summary>
    /// An abort handoff, or an abort request that succeeds, ends the method before any failure
    /// state is written. With a pending takeoff the failure is recorded but no geometry is
    /// captured. Otherwise the failed foot, the supports and the obstacle are stored, and a retry
    /// is allowed 0.4 s later.
    /// </summary>
    void CacheBodyTrajectoryFailure(Matrix4x4 map, int leg, string reason)
    {
        if (BodyTrajectoryAbortActive) { HandoffTrajectoryAbort(reason); return; }
        if (RequestTrajectoryAbort(reason)) return;
        if (trajectoryEdge == 0 && trajectoryProgress <= 0f) RecordBodyProgressPreparationFailure(trajectoryProgressTask, reason);
        BodyTrajectoryFailure = reason;
        trajectoryLeg = -1;
        trajectoryReady = false;
        if (trajectoryTakeoff.HasValue) return;
        trajectoryFailedLeg = leg;
        trajectoryFailedRoot = transform.position;
        trajectoryFailedRotation = transform.rotation;
        // The translation column of the saved native pose is mapped through map to get world
        // positions.
        trajectoryFailedFoot = map.MultiplyPoint3x4(savedNativePose[Rig.legs[leg].foot].GetColumn(3));
        for (int i = 0; i < 4; i++)
            trajectoryFailedSupports[i] = map.MultiplyPoint3x4(savedNativePose[Rig.legs[i].foot].GetColumn(3));
        // The guard's blocking collider is used first, with the hint obstacle as a fallback. The
        // pose is stored only if one of them exists.
        trajectoryObstacle = bridge.poses.walker.guard.BlockingCollider;
        if (!trajectoryObstacle) trajectoryObstacle = trajectoryHintObstacle;
        if (trajectoryObstacle)
        {
            trajectoryObstaclePoint = trajectoryObstacle.transform.position;
            trajectoryObstacleRotation = trajectoryObstacle.transform.rotation;
        }
        trajectoryRetryAt = Time.timeAsDouble + .4;
    }
    /// <summary>
    /// Staged edge and progress are committed only for an accepted step with a valid leg. A
    /// non-landing step only sets trajectoryPublished when the foot has left the ground by more
    /// than 12 mm. A landing clears the published flag, updates passage follow-up, clearance,
    /// release masks and plant time, and then frees the trajectory leg.
    /// </summary>
    void FinishBodyFootTrajectory(bool accepted)
    {
        if (!trajectoryExecuting) return;
        // Execution is ended before the accepted check, so a rejected step also stops executing.
        trajectoryExecuting = false;
        if (!accepted || trajectoryLeg < 0) return;
        // The edge count rises only when the edge actually changes outside an abort.
        if (!BodyTrajectoryAbortActive && stagedTrajectoryEdge != trajectoryEdge) BodyTrajectoryEdges++;
        trajectoryEdge = stagedTrajectoryEdge;
        trajectoryProgress = stagedTrajectoryProgress;
        if (!trajectoryLanding)
        {
            if (!BodyTrajectoryAbortActive && trajectoryLeg >= 0
                && (!Ground(trajectoryLeg, points[trajectoryLeg], soles[trajectoryLeg], out var surface, out _)
                    || Mathf.Abs(surface.y - points[trajectoryLeg].y) > .012f))
                trajectoryPublished = true;
            return;
        }
        if (BodyTrajectoryAbortActive) supportRetargetSlide[trajectoryLeg] = 0f;
        if (FinishTrajectoryAbortLanding()) return;
        trajectoryPublished = false;
        BodyTrajectoryLandings++;
        if (trajectoryPreparedForefoot >= 0)
        {
            passagePreparationSpent = true;
            passagePreparationCenter = portalPoint;
            if (!trajectoryClearsStep)
            {
                // When the step did not clear, the prepared forefoot is queued as a follow-up for
                // 0.35 s from the current root.
                passageFollowUpLeg = trajectoryPreparedForefoot;
                passageFollowUpRoot = transform.position;
                passageFollowUpUntil = Time.timeAsDouble + .35;
                if (ObruchnikDiagnostics.Enabled)
                    ObruchnikDiagnostics.Event(bridge, "passage-preparation-landed", new JObject { ["rear"] = trajectoryLeg, ["followUp"] = passageFollowUpLeg });
            }
        }
        if (ObruchnikDiagnostics.Enabled)
            adaptiveContinuityFrames = 3;
        if (trajectoryClearsStep)
        {
            BodyTrajectoryClearedSteps++;
            if (trajectoryProgressTask > 0) BodyProgressAcceptedTask = trajectoryProgressTask;
            trajectoryAdvanceUntil = Time.timeAsDouble + .12;
            trajectoryAdvanceOrigin = transform.position;
            if (trajectoryTakeoff.HasValue) BeginLandingAdvance();
        }
        BodyFootSteps++;
        // The landed leg's spent-release bit is cleared, and a reacquired release leg, if any, is
        // marked spent instead.
        adaptiveReleaseSpent &= ~(1 << trajectoryLeg);
        if (trajectoryReacquiredRelease >= 0) adaptiveReleaseSpent |= 1 << trajectoryReacquiredRelease;
        bodyLastPlant[trajectoryLeg] = Time.timeAsDouble;
        supportRetargetSlide[trajectoryLeg] = 0f;
        trajectoryLeg = -1;
        // The failed leg survives a landing that ends a takeoff, and the takeoff is then cleared.
        if (!trajectoryTakeoff.HasValue) trajectoryFailedLeg = -1;
        trajectoryTakeoff = null;
        trajectoryReady = false;
        BodyTrajectoryFailure = null;
    }
    internal int BodyLandingAdvanceLandings { get; private set; }
    internal int BodyLandingAdvanceElectiveSuppressed { get; private set; }
    internal int BodyLandingAdvanceReleasedByProgress { get; private set; }
    internal int BodyLandingAdvanceReleasedByActualDenial { get; private set; }
    internal int BodyLandingAdvanceReleasedByRouteChange { get; private set; }
    /// <summary>
    /// The total keeps the distance of finished windows and adds the measure of the open window.
    /// </summary>
    internal float BodyLandingAdvanceForwardMetres => landingAdvanceCompletedMetres + landingAdvanceMeasured;
    internal void SetLandingAdvanceRoute(Vector3 route, Vector3 corner)
    {
        landingRoute = route;
        landingCorner = corner;
    }
    /// <summary>
    /// ResetLandingAdvance first folds any measured distance into the total. A route with squared
    /// length under 0.5 leaves the window closed.
    /// </summary>
    void BeginLandingAdvance()
    {
        ResetLandingAdvance();
        if (landingRoute.sqrMagnitude < .5f) return;
        landingAdvanceActive = true;
        landingAdvanceOrigin = transform.position;
        landingAdvanceRoute = landingRoute;
        landingAdvanceCorner = landingCorner;
        BodyLandingAdvanceLandings++;
    }
    /// <summary>
    /// Folding measured distance into the completed total means reopening or closing a window never
    /// loses reported metres.
    /// </summary>
    void ResetLandingAdvance()
    {
        landingAdvanceCompletedMetres += landingAdvanceMeasured;
        landingAdvanceMeasured = 0f;
        landingAdvanceActive = landingAdvanceDenialPending = false;
    }
    /// <summary>
    /// A denial is stored only while a window is open and the motion is non-trivial (more than 1 mm
    /// or 0.5°). The stage must be carry, anchored or adaptive-support, and
    /// ObruchnikDamageBoundary.Player must return false for the obstacle. It stores a snapshot of
    /// root, heading, route, corner, every bone's local transform, and the per-leg planted state,
    /// anchors, soles and serials.
    /// </summary>
    internal void OfferLandingAdvanceDenial(Vector3 delta, Quaternion heading, string stage, Collider obstacle)
    {
        if (!landingAdvanceActive || (delta.sqrMagnitude <= 1e-6f && Quaternion.Angle(transform.rotation, heading) <= .5f) || (stage != "carry" && stage != "anchored" && stage != "adaptive-support") || ObruchnikDamageBoundary.Player(obstacle)) return;
        landingAdvanceDenialPending = true;
        landingAdvanceDenialAt = Time.fixedTimeAsDouble;
        landingAdvanceDenialRoot = transform.position;
        landingAdvanceDenialHeading = transform.rotation;
        landingAdvanceDenialCorner = landingCorner;
        landingAdvanceDenialRoute = landingRoute;
        // Snapshot arrays are reallocated only when the binding count changes.
        if (landingAdvanceDenialLocals == null || landingAdvanceDenialLocals.Length != Rig.bindings.Length)
        {
            landingAdvanceDenialLocals = new Vector3[Rig.bindings.Length];
            landingAdvanceDenialRotations = new Quaternion[Rig.bindings.Length];
            landingAdvanceDenialScales = new Vector3[Rig.bindings.Length];
        }
        CaptureTrajectoryPose(landingAdvanceDenialLocals, landingAdvanceDenialRotations);
        for (int i = 0; i < Rig.bindings.Length; i++) landingAdvanceDenialScales[i] = Rig.bindings[i].bone.localScale;
        landingAdvanceDenialMask = 0;
        for (int leg = 0; leg < 4; leg++) if (planted[leg]) landingAdvanceDenialMask |= 1 << leg;
        Array.Copy(anchors, landingAdvanceDenialAnchors, 4);
        Array.Copy(anchorSoles, landingAdvanceDenialSoles, 4);
        Array.Copy(plantSerial, landingAdvanceDenialSerials, 4);
    }
    /// <summary>
    /// Confirms a denial only on a strictly later fixed time, within 0.06 s. Root drift must be
    /// under 1 cm (1e-4 squared), heading change under 0.5°, corner shift within 0.6 m, and the
    /// route dot product at least LandingPhaseSpeed. Every leg's serial, plant state, anchor (1 mm)
    /// and sole must match, and every bone's local pose as well. Any difference means the body did
    /// move.
    /// </summary>
    bool LandingAdvanceDenialCurrent()
    {
        double age = Time.fixedTimeAsDouble - landingAdvanceDenialAt;
        if (age <= 0d || age > .06d || (transform.position - landingAdvanceDenialRoot).sqrMagnitude > 1e-4f
            || Quaternion.Angle(transform.rotation, landingAdvanceDenialHeading) > .5f
            || (landingCorner - landingAdvanceDenialCorner).sqrMagnitude > .36f
            || Vector3.Dot(landingRoute, landingAdvanceDenialRoute) < LandingPhaseSpeed) return false;
        for (int leg = 0; leg < 4; leg++)
        {
            if (plantSerial[leg] != landingAdvanceDenialSerials[leg] || planted[leg] != ((landingAdvanceDenialMask & (1 << leg)) != 0) ||
                (anchors[leg] - landingAdvanceDenialAnchors[leg]).sqrMagnitude > 1.0000001e-6f || Quaternion.Angle(anchorSoles[leg], landingAdvanceDenialSoles[leg]) > .05f) return false;
        }
        for (int i = 0; i < Rig.bindings.Length; i++)
        {
            Transform bone = Rig.bindings[i].bone;
            if ((bone.localPosition - landingAdvanceDenialLocals[i]).sqrMagnitude > 1e-8f || Quaternion.Angle(bone.localRotation, landingAdvanceDenialRotations[i]) > .05f ||
                (bone.localScale - landingAdvanceDenialScales[i]).sqrMagnitude > 1e-10f) return false;
        }
        return true;
    }
    /// <summary>
    /// Runs per step while a window is open. A combat stop cancels it. Measured progress is the
    /// running maximum of displacement projected on the route, so 0.04 m forward then 0.01 m back
    /// keeps 0.04, and reaching 0.06 releases the window.
    /// </summary>
    void ObserveLandingAdvance()
    {
        if (!landingAdvanceActive) return;
        if (bridge.combat && bridge.combat.WantsStop) { ResetLandingAdvance(); return; }
        landingAdvanceMeasured = Mathf.Max(landingAdvanceMeasured,
            Vector3.Dot(transform.position - landingAdvanceOrigin, landingAdvanceRoute));
        if (landingAdvanceMeasured >= .06f) { BodyLandingAdvanceReleasedByProgress++; ResetLandingAdvance(); return; }
        if ((landingCorner - landingAdvanceCorner).sqrMagnitude > .36f
            || Vector3.Dot(landingRoute, landingAdvanceRoute) < LandingPhaseSpeed)
        { BodyLandingAdvanceReleasedByRouteChange++; ResetLandingAdvance(); return; }
        // A pending denial is judged only on a later fixed step. It is consumed whether or not it
        // is confirmed.
        if (!landingAdvanceDenialPending || Time.fixedTimeAsDouble <= landingAdvanceDenialAt) return;
        bool observed = LandingAdvanceDenialCurrent();
        landingAdvanceDenialPending = false;
        if (observed) { BodyLandingAdvanceReleasedByActualDenial++; ResetLandingAdvance(); }
    }
    /// <summary>
    /// Suppression applies only while a window is open, no blocker holds, and the proposal starts
    /// grounded. The counter rises at most once per fixed time.
    /// </summary>
    bool SuppressElectiveLandingAdvance(BodySwing swing)
    {
        if (!landingAdvanceActive || BodyProgressPreparing || bodyStageRejected || adaptiveAnchoredFitRejected
            || (bridge.combat && bridge.combat.WantsStop) || !AdaptiveProposalStartsGrounded(swing)) return false;
        if (landingAdvanceSuppressedAt != Time.fixedTimeAsDouble)
        {
            landingAdvanceSuppressedAt = Time.fixedTimeAsDouble;
            BodyLandingAdvanceElectiveSuppressed++;
        }
        return true;
    }
    internal bool BodyMovingFootOwns => threeMovingTask && BodyThreeSupportOwns;
    internal bool BodyMovingFootSwinging => threeMovingTask && threePhase == ThreePhase.Moving;
    internal float BodyMovingFootElapsed => movingElapsed;
    internal int BodyMovingFootOffers { get; private set; }
    internal int BodyMovingFootAdmissionRejects { get; private set; }
    internal int BodyMovingFootFirstCommandRejects { get; private set; }
    internal string BodyMovingFootLastFirstCommandFailure { get; private set; }
    internal int BodyMovingFootStarts { get; private set; }
    internal int BodyMovingFootLandings { get; private set; }
    internal int BodyMovingFootAbortLandings { get; private set; }
    internal int BodyMovingFootAbortRequests { get; private set; }
    internal int BodyMovingFootHandoffs { get; private set; }
    internal int BodyMovingFootZeroProgressLandings { get; private set; }
    internal int BodyMovingFootAcceptedIncrements { get; private set; }
    internal int BodyMovingFootCommandProofs { get; private set; }
    internal int BodyMovingFootCommandRejects { get; private set; }
    internal double BodyMovingFootAirSeconds { get; private set; }
    internal double BodyMovingFootLastAirSeconds { get; private set; }
    internal float BodyMovingFootForwardStride { get; private set; }
    internal float BodyMovingFootObservedForward { get; private set; }
    internal float BodyMovingFootLastStride { get; private set; }
    internal float BodyMovingFootLastObservedForward { get; private set; }
    internal string BodyMovingFootFailure { get; private set; }
    internal void SetMovingFootAdmission(bool eligible)
    {
        movingRouteEligible = eligible;
    }
    /// <summary>
    /// An active task is ended with a handoff reason before the flags are cleared. NaN marks the
    /// first air time as unset.
    /// </summary>
    void ResetMovingFootOwner()
    {
        if (threeMovingTask) EndMovingFootOwner("physical-or-source-handoff", false);
        threeMovingTask = false;
        movingElapsed = movingStagedElapsed = 0f;
        movingFirstAir = double.NaN;
        movingPassageRearStep = false;
        ClearSurfaceGrip();
        gripBudgetMask = 0;
    }
    /// <summary>
    /// Each leg in mask must pass SlideFlatSole against its movingFloor entry. The first failure
    /// names that leg.
    /// </summary>
    bool MovingFeetFlat(int mask, out string reason)
    {
        for (int leg = 0; leg < 4; leg++) if ((mask & (1 << leg)) != 0)
        {
            Matrix4x4 foot = TrajectoryLiveFoot(leg);
            Vector3 position = foot.GetColumn(3);
            Quaternion rotation = (foot * Rig.legs[leg].footOffset).rotation;
            if (!SlideFlatSole(leg, position, rotation, movingFloor[leg], out _))
            { reason = "moving-flat-support:" + leg; return false; }
        }
        reason = null;
        return true;
    }
    /// <summary>
    /// t is elapsed over duration, clamped to 0..1. A passage rear step eases horizontally with
    /// smoothstep and lifts by 4t(1−t) squared, so t = 0.25 gives 0.5625 of BodySwingLift and t =
    /// 0.5 gives the full lift. Other steps move linearly under a sine arc.
    /// </summary>
    Vector3 MovingFootTarget(float elapsed)
    {
        float t = Mathf.Clamp01(elapsed / ActiveMovingFootDuration);
        if (movingPassageRearStep)
        {
            float phase = t * t * (3f - 2f * t);
            float impulse = 4f * t * (1f - t);
            return Vector3.Lerp(threeOriginalFoot, threeLanding, phase) + Vector3.up * (BodySwingLift * impulse * impulse);
        }
        return Vector3.Lerp(threeOriginalFoot, threeLanding, t) + Vector3.up * (BodySwingLift * Mathf.Sin(t * Mathf.PI));
    }
    bool MovingFootExit(ThreePose from, out string reason)
    {
        if (!ThreeBuildExit(from, -1, out reason, false)) return false;
        // Mask 15 covers all four legs.
        return MovingFeetFlat(15, out reason);
    }
    /// <summary>
    /// movingProof stays set only during the proof and is reset in finally, even on early returns.
    /// The grip surface must remain current through two ticks, and at exactly two ticks the foot
    /// must touch the grip. At the end of the swing all legs must be clear and flat, and then the
    /// exit pose must build.
    /// </summary>
    bool MovingFootPose(ThreePose from, Vector3 root, Quaternion heading, float elapsed,
        ThreePose to, bool carry, out string reason)
    {
        movingProof = true;
        try
        {
            float t = Mathf.Clamp01(elapsed / ActiveMovingFootDuration);
            Quaternion sole = Quaternion.Slerp(threeSole, movingLandingSole, Mathf.SmoothStep(0f, 1f, t));
            bool landingFrame = movingGripTick > 0f && Mathf.Abs(elapsed - 2f * movingGripTick) < .0001f;
            if (movingGripTick > 0f && elapsed <= 2f * movingGripTick + .0001f && !SurfaceGripCurrent())
            { reason = "moving-grip-surface-changed"; return false; }
            Vector3 target = movingGripTick > 0f ? MovingGripTarget(elapsed, out sole) : MovingFootTarget(elapsed);
            if (!ThreeFit(from, root, heading, target, to, carry, out reason, sole)) return false;
            if (landingFrame && !GripContactAtFoot()) { reason = "moving-grip-no-contact"; return false; }
            if (!MovingFeetFlat(threeMask, out reason)) return false;
            if (elapsed >= ActiveMovingFootDuration && (!ThreeClear(15, false, out reason, 15)
                || !MovingFeetFlat(15, out reason))) return false;
            return MovingFootExit(to, out reason);
        }
        finally { movingProof = false; }
    }
    /// <summary>
    /// Fits the first frame from the live pose, then commands the next frame, so a 0.02 s delta
    /// proves 0.02 and 0.04. With throughTouchdown it keeps stepping to the full duration, and each
    /// frame retries at half the step delta with the pose's own heading.
    /// </summary>
    bool ProveMovingFootTakeoff(out string reason, bool throughTouchdown = false)
    {
        float first = Mathf.Min(ActiveMovingFootDuration, bodyFootDeltaTime);
        if (!MovingFootPose(threeLive, threeLive.root, threeLive.heading, first,
            movingFirstCommandPose, false, out reason)) return false;
        float elapsed = Mathf.Min(ActiveMovingFootDuration, first + bodyFootDeltaTime);
        if (!MovingFootCommandFrom(movingFirstCommandPose, bodyFootStepDelta, bodyFootHeading, elapsed, out reason))
        {
            BodyMovingFootFirstCommandRejects++; BodyMovingFootLastFirstCommandFailure = reason;
            BodyMovingFootLastFirstCommandFailedLeg = BodyStepFailureLeg(reason, out _);
            return false;
        }
        if (!throughTouchdown) return true;
        while (elapsed < ActiveMovingFootDuration)
        {
            CopyThree(threeTo, movingFirstCommandPose);
            elapsed = Mathf.Min(ActiveMovingFootDuration, elapsed + bodyFootDeltaTime);
            if (!MovingFootCommandFrom(movingFirstCommandPose, bodyFootStepDelta, bodyFootHeading, elapsed, out reason)
                && !MovingFootCommandFrom(movingFirstCommandPose, bodyFootStepDelta * .5f, movingFirstCommandPose.heading, elapsed, out reason)) return false;
        }
        return true;
    }
    /// <summary>
    /// Tries each surface grip with the grip tick set to the frame delta. An approach frame is
    /// followed by command frames 2 to 4, which makes four ticks in total. The first candidate to
    /// pass is kept, the candidate array is cleared, and the grip is cleared when none passes.
    /// </summary>
    bool ProveGripTakeoff()
    {
        ApplyThree(threeLive, true);
        BodySurfaceGripOffers++;
        int count = FindSurfaceGrips();
        if (count == 0) BodySurfaceGripFailure = "no-surface";
        bool proven = false;
        for (int index = 0; index < count; index++)
        {
            movingGrip = surfaceGripCandidates[index];
            movingGripTick = bodyFootDeltaTime;
            BodySurfaceGripProofs++;
            if (!MovingFootPose(threeLive, threeLive.root, threeLive.heading, movingGripTick,
                movingFirstCommandPose, false, out string reason)) { BodySurfaceGripFailure = "approach:" + reason; continue; }
            proven = true;
            for (int frame = 2; frame <= 4; frame++)
            {
                if (!MovingFootCommandFrom(movingFirstCommandPose, bodyFootStepDelta, bodyFootHeading,
                    frame * movingGripTick, out reason)) { BodySurfaceGripFailure = frame + ":" + reason; proven = false; break; }
                CopyThree(threeTo, movingFirstCommandPose);
            }
            if (proven) break;
        }
        Array.Clear(surfaceGripCandidates, 0, count);
        if (proven) BodySurfaceGripFailure = null;
        else ClearSurfaceGrip();
        return proven;
    }
    /// <summary>
    /// Delta time must lie in (0, 0.025]. When combat exists, its motion control must be Navigation
    /// or ArmsOverGait. Traversal direction's squared length must reach RearStandingInset.
    /// </summary>
    bool MovingFootContextAvailable()
    {
        bool eligible = movingRouteEligible && BodyFootDemandFromCommand
            && bodyFootRequested && bodyFootStepDelta.sqrMagnitude > 1e-6f
            && bodyFootDeltaTime > 0f && bodyFootDeltaTime <= .025f
            && BodyFollowing && NarrowMode && BodyAdaptiveSupportEnabled
            && !TerrainMode && !BodyThreeSupportOwns && !BodyTrajectoryAbortActive && trajectoryLeg < 0 && bodySwing.leg < 0 && !bodyRepairActive && bodyProgressTask == 0 && adaptiveReleaseLeg < 0
            && SemiFunc.IsMasterClientOrSingleplayer() && !bridge.poses.body.isKinematic
            && bridge.poses.MovementCapsule && bridge.poses.State == PhysicalPoseState.Ready
            && !bridge.NativeHeld && bridge.NativeGrabberCount == 0;
        if (eligible && bridge.combat)
        {
            var control = bridge.combat.MotionControl;
            eligible = control == CombatMotionControl.Navigation || control == CombatMotionControl.ArmsOverGait;
        }
        return eligible && traversalDirection.sqrMagnitude >= RearStandingInset;
    }
    /// <summary>
    /// Requires passage centering at the current root and a step direction whose dot product with
    /// portalDirection exceeds LandingPhaseSpeed.
    /// </summary>
    bool MovingPassageCommand => !clearanceMode && TryPassageCentering(transform.position, out _)
        && Vector3.Dot(bodyFootStepDelta.normalized, portalDirection) > LandingPhaseSpeed;
}
