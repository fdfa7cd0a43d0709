/*
 * Proves and applies small supported slides, in which the body root moves a short distance while
 * planted feet are retargeted, and a single-leg support retarget used when adaptive support is
 * off. A slide goes through four stages. TryBodySupportedSlide proves it with
 * CheckSupportedSlidePose and stores a token-stamped offer, and ScheduleSupportedSlide turns the
 * matching offer into slidePending. TryStageSupportedSlide then checks that the body really moved
 * along the commanded route and publishes the fitted feet, and FinishBodySupportedSlide either
 * charges the travel to each leg's budget or restores the captured rig. SupportedFixedCommandClear
 * runs the same proof for a fixed-anchor command, and a fit or first-transition failure there
 * records the exact pose that a later non-body-led offer must match.
 */
using Obruchnik.Technical;
using System;
using UnityEngine;
using static Obruchnik.Runtime.ObruchnikPhysicsNumbers;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// Diagnostics from the last fit run for an actual command: the failure reason (null on
    /// success), the failing hinge leg's passage reject counters (0 when no such leg is known), and
    /// the root and delta that were tested.
    /// </summary>
    internal string BodyLastActualFitFailure { get; private set; }
    internal int BodyLastActualFitProtectedRejects { get; private set; }
    internal int BodyLastActualFitWorldRejects { get; private set; }
    internal int BodyLastActualFitPreviousRejects { get; private set; }
    internal Vector3 BodyLastActualFitRoot { get; private set; }
    internal Vector3 BodyLastActualFitDelta { get; private set; }

    /// <summary>
    /// Proves that the body can move by delta and turn to heading while keeping support. With slide
    /// true the held feet are carried with the body; otherwise held feet stay on their anchors and
    /// only free feet follow. It returns false with a reason, and sets fitFailed only when
    /// FitPassagePose rejects the targets. The pose and guard state are restored in finally on
    /// every path, and bodyLed stops after the collision sweep without fitting.
    /// </summary>
    bool CheckSupportedSlidePose(Vector3 delta, Quaternion heading, bool slide, out bool fitFailed,
        out string reason, bool actualCommand = false, bool bodyLed = false)
    {
        fitFailed = false;
        reason = null;
        // Non-finite inputs would poison every pose computation below.
        if (!Finite(delta) || !Finite(heading) || !Finite(transform.position) || !Finite(transform.rotation))
        {
            reason = "supported-slide-nonfinite";
            return false;
        }
        // initial aliases slideProbe, so floor heights written into initial.floor below stay
        // readable through slideProbe after return; TryBodySupportedSlide copies them from there.
        slideProbe = CaptureSlidePose(slideProbe);
        SlidePose initial = slideProbe;
        int mask = initial.mask;
        // A slide needs at least three held feet, a fixed-anchor move at least two.
        if (SlideSupportCount(mask) < (slide ? 3 : 2))
        {
            reason = "supported-slide-support-count";
            return false;
        }
        // The guard's masks and blocker and the body-repair flag are saved here and put back in
        // finally, whatever path returns.
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        LayerMask previousTerrain = guard.terrainMask;
        LayerMask previousTurn = guard.TurningSupportMask;
        LayerMask previousPursuit = guard.PursuitSupportMask;
        Collider previousBlocker = guard.BlockingCollider;
        bool previousBodyRepair = usingBodyRepairSource;
        double started = Time.realtimeSinceStartupAsDouble;
        try
        {
            guard.terrainMask = bridge.poses.solidMask;
            guard.TurningSupportMask = bridge.poses.supportMask;
            guard.PursuitSupportMask = default;
            usingBodyRepairSource = true;
            // Rotation from the captured body rotation to the target heading, applied around
            // initial.root to carry each foot rigidly.
            Quaternion relative = heading * Quaternion.Inverse(initial.rotation);
            Matrix4x4 reference = transform.localToWorldMatrix * Rig.nativeToLocal;
            for (int leg = 0; leg < 4; leg++)
            {
                // Each corner of the live sole must lie within 1 mm (squared 1e-6) of the same
                // corner on the captured native pose; otherwise the native pose no longer
                // describes the feet and the proof is refused.
                Matrix4x4 live = TrajectoryLiveFoot(leg);
                Vector3 livePosition = live.GetColumn(3);
                Quaternion liveSole = (live * Rig.legs[leg].footOffset).rotation;
                Matrix4x4 native = reference * initial.native[Rig.legs[leg].foot];
                foreach (Vector3 offset in Rig.legs[leg].soleOffsets)
                {
                    Vector3 error = livePosition + liveSole * offset - (Vector3)native.GetColumn(3);
                    Vector3 residual = error - (native * Rig.legs[leg].footOffset).rotation * offset;
                    if (!Finite(residual) || residual.sqrMagnitude > 1.0000001e-6f)
                    {
                        reason = $"supported-slide-native-source:{leg}";
                        return false;
                    }
                }
                // For a slide, a held foot must still sit on its anchor within 1 mm and rest flat;
                // SlideFlatSole writes that foot's floor height into initial.floor.
                bool held = (mask & (1 << leg)) != 0;
                if (slide && held && (livePosition - initial.anchors[leg]).sqrMagnitude > 1.0000001e-6f)
                {
                    reason = $"supported-slide-untracked-anchor:{leg}";
                    return false;
                }
                if (slide && held && !SlideFlatSole(leg, livePosition, liveSole,
                        float.NaN, out initial.floor[leg]))
                {
                    reason = $"supported-slide-flat-current:{leg}";
                    return false;
                }
                // Held feet of a fixed move keep their anchor and anchor sole; every other foot is
                // carried with the body. For example, a foot 0.3 m ahead of the root with a 10°
                // turn lands 0.3 m ahead along the new heading, then shifted by delta.
                slideTargets[leg] = held && !slide
                    ? initial.anchors[leg]
                    : initial.root + delta + relative * (livePosition - initial.root);
                slideTargetSoles[leg] = held && !slide
                    ? initial.anchorSoles[leg]
                    : relative * liveSole;
                // Each carried held foot must stay within the height tolerance, the per-step limit
                // and the leg's remaining budget.
                if (slide && held && !SlideTravelAllowed(leg, initial.liveFeet[leg], slideTargets[leg], out reason))
                    return false;
            }
            // Held feet must stand on floors within 2 mm of one another; floors at 0.100 and 0.103
            // fail.
            if (slide)
            {
                float floorMin = float.PositiveInfinity, floorMax = float.NegativeInfinity;
                for (int leg = 0; leg < 4; leg++)
                    if ((mask & (1 << leg)) != 0)
                    {
                        floorMin = Mathf.Min(floorMin, initial.floor[leg]);
                        floorMax = Mathf.Max(floorMax, initial.floor[leg]);
                    }
                if (floorMax - floorMin > .002f)
                {
                    reason = "supported-slide-different-floor-levels";
                    return false;
                }
            }
            // Collision sweep at the start pose, then at half and full delta with the rotation
            // slerped to match; each failure is prefixed with the stage that failed.
            if (!SlidePoseClear(mask, slide, initial.floor, false, out reason))
            {
                reason = $"supported-slide-current:{reason}";
                return false;
            }
            for (int index = 1; index <= 2; index++)
            {
                transform.SetPositionAndRotation(
                    initial.root + delta * (index * .5f),
                    Quaternion.Slerp(initial.rotation, heading, index * .5f));
                if (!SlidePoseClear(mask, slide, initial.floor, false, out reason))
                {
                    reason = $"supported-slide-carry:{reason}";
                    return false;
                }
            }
            // A body-led proof ends here; the finally block still restores the pose.
            if (bodyLed) return true;
            // The captured native pose, targets and soles become the input that FitPassagePose
            // reads.
            Array.Copy(initial.native, authored, authored.Length);
            Array.Copy(slideTargets, points, 4);
            Array.Copy(slideTargetSoles, soles, 4);
            if (actualCommand) BodySupportedSlideActualProofFits++;
            bool fit = FitPassagePose(out reason, true, true);
            if (actualCommand)
            {
                BodyLastActualFitAt = Time.timeAsDouble;
                BodyLastActualFitRoot = initial.root;
                BodyLastActualFitDelta = delta;
                BodyLastActualFitFailure = fit ? null : reason;
                // Only a hinge-unreachable failure names a leg, via
                // Rig.LastAuthoredHingeFailureLeg; a leg in 0..3 selects that leg's reject
                // counters, otherwise they read 0.
                int failedLeg = !fit && reason != null
                    && reason.StartsWith("authored-hinge-unreachable-", StringComparison.Ordinal)
                    ? Rig.LastAuthoredHingeFailureLeg : -1;
                BodyLastActualFitLeg = failedLeg;
                BodyLastActualFitProtectedRejects = failedLeg is >= 0 and < 4
                    ? passageProtectedRejects[failedLeg] : 0;
                BodyLastActualFitWorldRejects = failedLeg is >= 0 and < 4
                    ? passageWorldRejects[failedLeg] : 0;
                BodyLastActualFitPreviousRejects = failedLeg is >= 0 and < 4
                    ? passagePreviousRejects[failedLeg] : 0;
            }
            if (!fit)
            {
                fitFailed = true;
                return false;
            }
            // After a successful slide fit, each held foot's horizontal travel is summed from its
            // start to its target and from the target to where the fit placed it. The sum must fit
            // both the step limit and the leg's remaining budget.
            if (!SlideFittedTransition(initial, mask, slide, initial.floor, out reason)) return false;
            if (slide)
            {
                for (int leg = 0; leg < 4; leg++)
                {
                    if ((mask & (1 << leg)) == 0) continue;
                    Matrix4x4 live = TrajectoryLiveFoot(leg);
                    Vector3 acceptedFit = live.GetColumn(3);
                    float travel = Vector3.ProjectOnPlane(
                        slideTargets[leg] - initial.liveFeet[leg], Vector3.up).magnitude
                        + Vector3.ProjectOnPlane(acceptedFit - slideTargets[leg], Vector3.up).magnitude;
                    if (!SlideDistanceAllowed(leg, travel, out reason)) return false;
                }
            }
            return true;
        }
        finally
        {
            // SyncTransforms makes physics see the restored transforms before the next query; the
            // slowest proof time in milliseconds is kept.
            RestoreSlidePose(initial);
            usingBodyRepairSource = previousBodyRepair;
            guard.terrainMask = previousTerrain;
            guard.TurningSupportMask = previousTurn;
            guard.PursuitSupportMask = previousPursuit;
            guard.BlockingCollider = previousBlocker;
            Physics.SyncTransforms();
            BodySupportedSlideMaxProofMilliseconds = Math.Max(
                BodySupportedSlideMaxProofMilliseconds,
                (Time.realtimeSinceStartupAsDouble - started) * 1000d);
        }
    }

    /// <summary>
    /// Vertical change over SupportRetargetFloorTolerance fails outright; the horizontal distance
    /// is then judged by SlideDistanceAllowed.
    /// </summary>
    bool SlideTravelAllowed(int leg, Vector3 from, Vector3 to, out string reason)
    {
        float travel = Vector3.ProjectOnPlane(to - from, Vector3.up).magnitude;
        if (Mathf.Abs(to.y - from.y) > SupportRetargetFloorTolerance)
        {
            reason = $"supported-slide-height-limit:{leg}";
            return false;
        }
        return SlideDistanceAllowed(leg, travel, out reason);
    }

    /// <summary>
    /// Rejects a non-finite or over-limit single step, then rejects when the leg's accumulated
    /// supportRetargetSlide plus this step exceeds SupportRetargetBudget. For example, with 0.02
    /// already used and a budget of 0.05, at most 0.03 more passes.
    /// </summary>
    bool SlideDistanceAllowed(int leg, float travel, out string reason)
    {
        if (!Finite(travel) || travel > SupportRetargetLimit)
        {
            reason = $"supported-slide-step-limit:{leg}";
            return false;
        }
        if (supportRetargetSlide[leg] + travel > SupportRetargetBudget)
        {
            reason = $"supported-slide-budget:{leg}";
            return false;
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Counts offers refused by the distance pre-check in SupportedSlideTravelPossible.
    /// </summary>
    internal int BodySupportedSlideCheapBudgetRejects { get; private set; }

    /// <summary>
    /// Cheap pre-check before the full proof: projects each planted foot's live position through
    /// the same rigid carry and tests only its horizontal distance, without moving the transform or
    /// querying physics.
    /// </summary>
    bool SupportedSlideTravelPossible(Vector3 delta, Quaternion heading, out string reason)
    {
        Vector3 root = transform.position;
        Quaternion rotation = transform.rotation;
        if (!Finite(delta) || !Finite(heading) || !Finite(root) || !Finite(rotation))
        {
            reason = "supported-slide-nonfinite";
            return false;
        }
        Quaternion relative = heading * Quaternion.Inverse(rotation);
        for (int leg = 0; leg < 4; leg++)
        {
            if (!planted[leg]) continue;
            Vector3 actual = TrajectoryLiveFoot(leg).GetColumn(3);
            Vector3 projected = root + delta + relative * (actual - root);
            if (!Finite(actual) || !Finite(projected))
            {
                reason = "supported-slide-nonfinite";
                return false;
            }
            if (!SlideDistanceAllowed(leg, Vector3.ProjectOnPlane(projected - actual, Vector3.up).magnitude,
                    out reason))
            {
                BodySupportedSlideCheapBudgetRejects++;
                return false;
            }
        }
        reason = null;
        return true;
    }

    /// <summary>
    /// Offers a body-led slide only for a very small move (at most 1 cm and 0.3°) while all four
    /// feet are planted and each has used no more than 0.02 of its slide budget.
    /// </summary>
    internal bool TryBodyLedSupportedStep(Vector3 delta, Quaternion heading,
        out BodySupportRetarget proposal)
    {
        proposal = default;
        if (delta.sqrMagnitude > .0001f || Quaternion.Angle(transform.rotation, heading) > .3f)
            return false;
        for (int leg = 0; leg < 4; leg++)
            if (!planted[leg] || supportRetargetSlide[leg] > .02f) return false;
        return TryBodySupportedSlide(delta, heading, out proposal, bodyLed: true);
    }

    /// <summary>
    /// A slide is offered only when the owner is available, nothing is pending, and the move is
    /// between 1 mm and 3.5 cm long with at most 1 mm of vertical change.
    /// </summary>
    bool TryBodySupportedSlide(Vector3 delta, Quaternion heading, out BodySupportRetarget proposal,
        bool bodyLed = false)
    {
        proposal = default;
        if (!SupportedSlideOwnerAvailable || slidePending != null
            || delta.sqrMagnitude < 1.0000001e-6f || delta.sqrMagnitude > .001225f
            || Mathf.Abs(delta.y) > .001f) return false;
        // A non-body-led slide must follow a fixed-anchor denial from SupportedFixedCommandClear
        // in the same pose: root within 0.1 mm, delta within 0.1 mm, and rotation and heading
        // within 0.01°.
        if (!bodyLed)
        {
            if (!slideFixedAnchorDenied || LastBodyStepStage != "anchored") return false;
            Vector3 rootDelta = transform.position - slideFailedRoot;
            if (rootDelta.sqrMagnitude > 1e-8f
                || Quaternion.Angle(transform.rotation, slideFailedRotation) > .01f)
                return false;
            Vector3 deltaDelta = delta - slideFailedDelta;
            if (deltaDelta.sqrMagnitude > 1e-8f
                || Quaternion.Angle(heading, slideFailedHeading) > .01f)
                return false;
        }
        // The heading must be reachable by a pure yaw of the current rotation, within
        // RearStandingInset degrees, so pitch or roll changes are refused.
        if (Quaternion.Angle(Quaternion.AngleAxis(
                Mathf.DeltaAngle(transform.eulerAngles.y, heading.eulerAngles.y), Vector3.up)
                * transform.rotation, heading) > RearStandingInset)
            return false;
        BodySupportedSlideOffers++;
        if (BodySupportedSlideFixedFailure?.StartsWith(
                "supported-slide-transition-1:", StringComparison.Ordinal) == true)
            BodySupportedSlideTransitionOffers++;
        // The cheap distance check runs first, so most over-budget moves skip the expensive pose
        // proof.
        if (!SupportedSlideTravelPossible(delta, heading, out string reason)
            || !CheckSupportedSlidePose(delta, heading, true,
                out bool fitFailed, out reason, bodyLed: bodyLed))
        {
            BodySupportedSlideFailure = reason;
            return false;
        }
        // The offer is captured after the proof restored the pose, so it records the pre-move
        // state. The token lets ScheduleSupportedSlide match the proposal to this offer, and the
        // floor heights come from the proof's slideProbe.
        slideOffer = CaptureSlidePose(slideOffer);
        slideOffer.delta = delta;
        slideOffer.heading = heading;
        slideOffer.token = ++slideOfferToken;
        slideOffer.bodyLed = bodyLed;
        for (int leg = 0; leg < 4; leg++) slideOffer.floor[leg] = slideProbe.floor[leg];
        proposal = new BodySupportRetarget { valid = true, supportedSlide = true,
            slideToken = slideOffer.token };
        BodySupportedSlideFailure = null;
        return true;
    }

    /// <summary>
    /// Promotes the offer to pending only when the proposal's token matches the latest offer and no
    /// slide is pending; a stale proposal is ignored silently.
    /// </summary>
    void ScheduleSupportedSlide(BodySupportRetarget proposal, double now)
    {
        if (slideOffer == null || proposal.slideToken != slideOffer.token
            || slidePending != null) return;
        slideOffer.acceptedAt = now;
        slidePending = slideOffer;
        BodySupportedSlideCommands++;
    }

    void DiscardSupportedSlide(string reason)
    {
        BodySupportedSlideDiscarded++;
        BodySupportedSlideFailure = reason;
    }

    /// <summary>
    /// Zeroes the until time of each cached denial.
    /// </summary>
    void ClearFixedSlideDenials()
    {
        foreach (FixedSlideDenial denial in fixedSlideDenials)
            if (denial != null) denial.until = 0;
    }

    /// <summary>
    /// Runs the fixed-anchor proof (slide false), optionally answering from a cached denial. Only
    /// an actual command that is not a trajectory probe counts as real. Class 2 is a move of at
    /// most 1 mm, class 0 a turn over 0.05°, and class 1 any other translation; the class indexes
    /// the hit, miss and fit counters. When the slide owner is unavailable, cached denials are
    /// cleared first.
    /// </summary>
    bool SupportedFixedCommandClear(Vector3 delta, Quaternion heading, out string reason,
        bool trajectoryProbe = false, bool actualCommand = false)
    {
        slideFixedAnchorDenied = false;
        BodySupportedSlideFixedProofs++;
        if (trajectoryProbe) BodySupportedSlideTrajectoryProofs++;
        bool realTrajectory = actualCommand && !trajectoryProbe;
        bool slideReady = realTrajectory && SupportedSlideOwnerAvailable;
        if (realTrajectory && !slideReady) ClearFixedSlideDenials();
        bool fitFailed;
        bool clear;
        int denialClass = !realTrajectory ? -1 : delta.sqrMagnitude <= 1e-6f ? 2
            : Quaternion.Angle(transform.rotation, heading) > .05f ? 0 : 1;
        if (slideReady && TryReadFixedSlideDenial(delta, heading, out fitFailed, out reason))
        {
            fixedSlideClassHits[denialClass]++;
            clear = false;
        }
        else
        {
            if (slideReady) fixedSlideClassMisses[denialClass]++;
            // The number of FitPassagePose runs this proof made is taken as the counter's
            // difference.
            int beforeFits = BodySupportedSlideActualProofFits;
            clear = CheckSupportedSlidePose(delta, heading, false,
                out fitFailed, out reason, realTrajectory);
            if (realTrajectory)
                fixedSlideClassFits[denialClass] +=
                    BodySupportedSlideActualProofFits - beforeFits;
            // Only fit failures and transition failures are remembered as denials.
            if (slideReady && !clear && (fitFailed || reason?.StartsWith(
                    "supported-slide-transition-", StringComparison.Ordinal) == true))
                RememberFixedSlideDenial(delta, heading, fitFailed, reason);
        }
        BodySupportedSlideFixedFailure = clear ? null : reason;
        if (!clear) BodySupportedSlideFixedRejects++;
        // A fit failure or first-transition failure marks the anchored command as denied. It
        // records the exact root, rotation, delta and heading that TryBodySupportedSlide requires
        // before offering a non-body-led slide.
        slideFixedAnchorDenied = fitFailed
            || reason?.StartsWith("supported-slide-transition-1:",
                StringComparison.Ordinal) == true;
        if (slideFixedAnchorDenied)
        {
            slideFailedRoot = transform.position;
            slideFailedRotation = transform.rotation;
            slideFailedDelta = delta;
            slideFailedHeading = heading;
        }
        return clear;
    }

    /// <summary>
    /// Drops any pending slide as reset and clears cached denials and per-frame flags.
    /// </summary>
    void ResetBodySupportedSlide()
    {
        ClearFixedSlideDenials();
        if (slidePending != null) DiscardSupportedSlide("supported-slide-reset");
        slidePending = null;
        slideStaged = false;
        slideFixedAnchorDenied = false;
    }

    /// <summary>
    /// Per-frame reset; a pending slide accepted more than 0.07 s ago is discarded as expired.
    /// </summary>
    void BeginSupportedSlideFrame()
    {
        slideStaged = false;
        slideFixedAnchorDenied = false;
        if (slidePending != null && Time.timeAsDouble - slidePending.acceptedAt > .07)
        {
            DiscardSupportedSlide("supported-slide-expired");
            slidePending = null;
        }
    }

    /// <summary>
    /// Consumes the pending slide once: it is cleared before any check, so a failure here never
    /// retries it. handled stays false when nothing was pending, the owner changed, or the body
    /// moved under 1 mm horizontally.
    /// </summary>
    bool TryStageSupportedSlide(out bool handled, out string reason)
    {
        handled = false;
        reason = null;
        slideStaged = false;
        SlidePose pending = slidePending;
        if (pending == null) return false;
        slidePending = null;
        if (!SupportedSlideOwnerAvailable)
        {
            DiscardSupportedSlide("supported-slide-owner-changed");
            return false;
        }
        if (!Finite(transform.position) || !Finite(transform.rotation))
        {
            handled = true;
            reason = "supported-slide-nonfinite-actual";
            DiscardSupportedSlide(reason);
            return false;
        }
        Vector3 actualDelta = Vector3.ProjectOnPlane(
            transform.position - pending.root, Vector3.up);
        if (actualDelta.sqrMagnitude < 1.0000001e-6f)
        {
            DiscardSupportedSlide("supported-slide-no-actual-movement");
            return false;
        }
        handled = true;
        // The actual horizontal movement must follow the commanded delta: at least 1 mm forward,
        // no more than 5 mm past its length, within 3 mm sideways, and turned no more than 0.25°
        // beyond the commanded turn. For a 20 mm command, 22 mm along and 2 mm sideways passes,
        // while 26 mm along fails.
        float along = Vector3.Dot(actualDelta, pending.delta.normalized);
        if (Time.timeAsDouble - pending.acceptedAt > .07 || along < .001f
            || along > pending.delta.magnitude + .005f
            || (actualDelta - pending.delta.normalized * along).sqrMagnitude > 9e-6f
            || Quaternion.Angle(transform.rotation, pending.rotation)
            > Quaternion.Angle(pending.heading, pending.rotation) + .25f)
        {
            reason = "supported-slide-actual-route-changed";
            DiscardSupportedSlide(reason);
            return false;
        }
        // Every bound bone's local transform must still match what the offer captured, within 0.1
        // mm and 0.01°, so the fit below starts from the pose that was proven.
        for (int index = 0; index < Rig.bindings.Length; index++)
        {
            Transform bone = Rig.bindings[index].bone;
            if (!Finite(bone.localPosition) || !Finite(bone.localRotation) || !Finite(bone.localScale)
                || (bone.localPosition - pending.positions[index]).sqrMagnitude > 1e-8f
                || Quaternion.Angle(bone.localRotation, pending.rotations[index]) > .01f
                || (bone.localScale - pending.scales[index]).sqrMagnitude > 1e-8f)
            {
                reason = "supported-slide-local-source-changed";
                DiscardSupportedSlide(reason);
                return false;
            }
        }
        // The current, already-moved pose is captured as source; it is restored only if staging
        // does not complete.
        slideStageSource = CaptureSlidePose(slideStageSource);
        SlidePose source = slideStageSource;
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        LayerMask previousTerrain = guard.terrainMask;
        LayerMask previousTurn = guard.TurningSupportMask;
        LayerMask previousPursuit = guard.PursuitSupportMask;
        Collider previousBlocker = guard.BlockingCollider;
        bool previousBodyRepair = usingBodyRepairSource;
        bool completed = false;
        try
        {
            guard.terrainMask = bridge.poses.solidMask;
            guard.TurningSupportMask = bridge.poses.supportMask;
            guard.PursuitSupportMask = default;
            usingBodyRepairSource = true;
            Matrix4x4 reference = transform.localToWorldMatrix * Rig.nativeToLocal;
            for (int leg = 0; leg < 4; leg++)
            {
                bool held = (pending.mask & (1 << leg)) != 0;
                // For each leg, the plant serial must be unchanged, the planted state must match
                // the mask, and the anchor must not have moved over 1 mm.
                if (plantSerial[leg] != pending.plants[leg] || planted[leg] != held
                    || (anchors[leg] - pending.anchors[leg]).sqrMagnitude > 1.0000001e-6f)
                {
                    reason = $"supported-slide-stance-changed:{leg}";
                    return false;
                }
                Matrix4x4 live = TrajectoryLiveFoot(leg);
                Vector3 livePosition = live.GetColumn(3);
                Quaternion liveSole = (live * Rig.legs[leg].footOffset).rotation;
                Matrix4x4 native = reference * savedNativePose[Rig.legs[leg].foot];
                foreach (Vector3 offset in Rig.legs[leg].soleOffsets)
                {
                    Vector3 error = livePosition + liveSole * offset - (Vector3)native.GetColumn(3);
                    Vector3 residual = error - (native * Rig.legs[leg].footOffset)
                        .rotation * offset;
                    if (!Finite(residual) || residual.sqrMagnitude > 1.0000001e-6f)
                    {
                        reason = $"supported-slide-actual-native-source:{leg}";
                        return false;
                    }
                }
                if (held && !SlideTravelAllowed(leg, pending.liveFeet[leg], livePosition, out reason))
                    return false;
                // Feet are targeted where they are now, after the body moved; a held foot's
                // horizontal drift from the offer's live position is its observed travel.
                slideTargets[leg] = livePosition;
                slideTargetSoles[leg] = liveSole;
                slideObservedTravel[leg] = held
                    ? Vector3.ProjectOnPlane(livePosition - pending.liveFeet[leg], Vector3.up).magnitude
                    : 0f;
                slideStagedTravel[leg] = 0f;
            }
            // Re-sweeps collisions from the offer's root to the actual root at the start, middle
            // and end.
            for (int index = 0; index <= 2; index++)
            {
                transform.SetPositionAndRotation(
                    Vector3.Lerp(pending.root, source.root, index * .5f),
                    Quaternion.Slerp(pending.rotation, source.rotation, index * .5f));
                if (!SlidePoseClear(pending.mask, true, pending.floor, false, out reason))
                {
                    reason = $"supported-slide-actual-carry:{reason}";
                    return false;
                }
            }
            // Observed travel is charged to each held leg's budget here, before the fit; no later
            // path in this method takes it back.
            for (int leg = 0; leg < 4; leg++)
                if ((pending.mask & (1 << leg)) != 0)
                {
                    supportRetargetSlide[leg] += slideObservedTravel[leg];
                    BodySupportedSlideObservedMetres += slideObservedTravel[leg];
                }
            BodySupportedSlideObservedCommands++;
            Array.Copy(savedNativePose, authored, authored.Length);
            Array.Copy(slideTargets, points, 4);
            Array.Copy(slideTargetSoles, soles, 4);
            // Body-led slides skip the fit and transition check and keep the live feet.
            if (!pending.bodyLed
                && (!FitPassagePose(out reason, true, true)
                || !SlideFittedTransition(source, pending.mask, true,
                    pending.floor, out reason)))
                return false;
            // Held feet become the published contacts. Each fitted foot position becomes its new
            // anchor, and SupportHeight averages the grounded heights. The movement the fit added
            // must keep observed plus fitted travel within SupportRetargetLimit.
            contacts = pending.mask;
            GroundContacts = 0;
            SupportHeight = 0;
            for (int leg = 0; leg < 4; leg++)
            {
                if ((pending.mask & (1 << leg)) == 0) continue;
                Matrix4x4 live = TrajectoryLiveFoot(leg);
                points[leg] = live.GetColumn(3);
                soles[leg] = (live * Rig.legs[leg].footOffset).rotation;
                slideStagedTravel[leg] = Vector3.ProjectOnPlane(
                    points[leg] - slideTargets[leg], Vector3.up).magnitude;
                if (slideObservedTravel[leg] + slideStagedTravel[leg] > SupportRetargetLimit)
                {
                    reason = $"supported-slide-actual-step-limit:{leg}";
                    return false;
                }
                if (!SlideTravelAllowed(leg, slideTargets[leg], points[leg], out reason))
                    return false;
                if (!Ground(leg, points[leg], soles[leg], out _, out float height))
                {
                    reason = $"supported-slide-publish-floor:{leg}";
                    return false;
                }
                anchors[leg] = points[leg];
                anchorSoles[leg] = soles[leg];
                GroundContacts++;
                SupportHeight += height;
            }
            SupportHeight /= GroundContacts;
            // Copies the current body swing and adaptive-release state into their pending and
            // staged fields.
            pendingBodySwing = bodySwing;
            pendingBodySeed = false;
            stagedAdaptiveReleaseLeg = adaptiveReleaseLeg;
            stagedAdaptiveReleaseOrigin = adaptiveReleaseOrigin;
            stagedAdaptiveReleaseAt = adaptiveReleaseAt;
            // On success the moved pose, the body-repair flag and the new anchors are left in
            // place for FinishBodySupportedSlide to accept or roll back.
            slideStaged = true;
            slideStagedBodyLed = pending.bodyLed;
            slideStagedMask = pending.mask;
            BodySupportedSlideMask = pending.mask;
            adaptiveBodyFitted = true;
            completed = true;
            reason = null;
            return true;
        }
        finally
        {
            // Only an incomplete stage restores the source pose and body-repair flag and discards
            // with the failure reason; the guard masks are restored either way.
            if (!completed)
            {
                RestoreSlidePose(source);
                usingBodyRepairSource = previousBodyRepair;
                DiscardSupportedSlide(reason);
            }
            guard.terrainMask = previousTerrain;
            guard.TurningSupportMask = previousTurn;
            guard.PursuitSupportMask = previousPursuit;
            guard.BlockingCollider = previousBlocker;
            Physics.SyncTransforms();
        }
    }

    /// <summary>
    /// Settles a staged slide. Rejection restores the rig from the stage source's scratch and bone
    /// scales, then discards. Acceptance charges the fitted travel to each held leg and adds
    /// observed plus fitted travel to the totals.
    /// </summary>
    void FinishBodySupportedSlide(bool accepted)
    {
        if (!slideStaged) return;
        slideStaged = false;
        if (!accepted)
        {
            Rig.RestoreScratch(slideStageSource.rig);
            for (int index = 0; index < Rig.bindings.Length; index++)
                Rig.bindings[index].bone.localScale = slideStageSource.scales[index];
            DiscardSupportedSlide("supported-slide-pose-rejected");
            return;
        }
        for (int leg = 0; leg < 4; leg++)
            if ((slideStagedMask & (1 << leg)) != 0)
            {
                supportRetargetSlide[leg] += slideStagedTravel[leg];
                BodySupportedSlideFitMetres += slideStagedTravel[leg];
                BodySupportedSlideMetres += slideObservedTravel[leg] + slideStagedTravel[leg];
            }
        BodySupportedSlideApplied++;
        if (slideStagedBodyLed) BodySupportedSlideBodyLedApplied++;
        BodySupportedSlideFailure = null;
    }

    /// <summary>
    /// Counters and last failure for the single-leg support retarget path.
    /// </summary>
    internal int BodySupportRetargetAttempts { get; private set; }
    internal int BodySupportRetargetCommands { get; private set; }
    internal int BodySupportRetargetApplied { get; private set; }
    internal int BodySupportRetargetDiscarded { get; private set; }
    internal float BodySupportRetargetAppliedMetres { get; private set; }
    /// <summary>
    /// Reads -1 when no retarget is pending.
    /// </summary>
    internal int BodySupportRetargetPendingLeg =>
        pendingSupportRetarget.valid ? pendingSupportRetarget.leg : -1;
    internal string BodySupportRetargetFailure { get; private set; }

    /// <summary>
    /// With adaptive support enabled this becomes a supported slide; otherwise it proposes moving
    /// only the failing leg's anchor. The leg is parsed from the failure text by BodyStepFailureLeg
    /// and must be planted. The move must be 1 mm to 3.5 cm while the body is following in narrow
    /// mode and anchored, and not holding for foot repair or a blocker.
    /// </summary>
    internal bool TryBodySupportRetarget(Vector3 delta, Quaternion heading,
        string failure, out BodySupportRetarget proposal)
    {
        if (BodyAdaptiveSupportEnabled)
            return TryBodySupportedSlide(delta, heading, out proposal);
        proposal = default;
        if (!BodyFollowing || !NarrowMode || LastBodyStepStage != "anchored"
            || BodyFootRepairHolding || BodyFootBlockerHolding
            || pendingSupportRetarget.valid || delta.sqrMagnitude < 1.0000001e-6f
            || delta.sqrMagnitude > .001225f)
            return false;
        int leg = BodyStepFailureLeg(failure, out bool bareHinge);
        if (leg < 0 || !planted[leg]) return false;
        BodySupportRetargetAttempts++;
        Vector3 root = transform.position;
        Quaternion rotation = transform.rotation;
        Quaternion relative = heading * Quaternion.Inverse(rotation);
        // The leg's native foot is carried rigidly by delta and the relative turn around the root
        // to forecast where that foot lands.
        Matrix4x4 native = transform.localToWorldMatrix * Rig.nativeToLocal
            * Rig.NativeWorld[Rig.legs[leg].foot];
        Vector3 naturalFoot = native.GetColumn(3);
        Vector3 forecast = root + delta + relative * (naturalFoot - root);
        Quaternion desiredSole = relative * (native * Rig.legs[leg].footOffset).rotation;
        Vector3 previousAnchor = anchors[leg];
        if (!BodySupportShiftAllowed(leg, previousAnchor, forecast)) return false;
        // The forecast must ground the whole sole, and the found floor must lie within
        // SupportRetargetFloorTolerance of the forecast height.
        if (!Ground(leg, forecast, desiredSole, out Vector3 floor, out _)
            || Mathf.Abs(floor.y - forecast.y) > SupportRetargetFloorTolerance)
        {
            BodySupportRetargetFailure = "forecast-whole-sole";
            return false;
        }
        // The whole move is then cleared with this leg swapped to the forecast position and sole.
        if (!MotionPoseClear(delta, heading, out string movementFailure,
                -1, default, false, default, default, leg, forecast, desiredSole))
        {
            BodySupportRetargetFailure = "forecast-anchored:" + movementFailure;
            return false;
        }
        // The proposal carries the plant serial, root and previous anchor alongside the forecast.
        proposal = new BodySupportRetarget
        {
            valid = true, leg = leg, plant = plantSerial[leg], root = root,
            delta = delta, anchor = previousAnchor, forecast = forecast
        };
        BodySupportRetargetFailure = null;
        return true;
    }
}
