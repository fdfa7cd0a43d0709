using Obruchnik.Technical;
using Photon.Pun;
using System;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Returns false with a "progress-..." reason at the first failing check and may fill
        /// BodyProgressProofFailureType, Leg and Away to classify the failure. Every value the
        /// proof moves is put back in the finally block. Only the diagnostics, the guard's failure
        /// text and the proof-time maximum reflect the run afterwards.
        /// </summary>
        internal bool CheckBodyProgressPath(Vector3 goal, out string reason)
        {
            reason = null;
            // Diagnostics are cleared first so nothing from an earlier proof survives; Leg -1 and
            // Away zero mean no classified failure.
            BodyProgressProofFailureLeg = -1;
            BodyProgressProofFailureType = null;
            BodyProgressProofAway = Vector3.zero;
            Vector3 startPosition = transform.position;
            Quaternion startRotation = transform.rotation;
            // Only horizontal travel is proven: a goal 2 m ahead and 0.5 m up gives a delta of 2 m
            // along the floor.
            Vector3 delta = Vector3.ProjectOnPlane(goal - startPosition, Vector3.up);
            // A move under 1 cm (squared 0.0001) is refused as empty before any state is changed,
            // so nothing needs restoring.
            if (delta.sqrMagnitude < 0.0001f)
            {
                reason = "progress-empty";
                return false;
            }

            // Scratch buffers are reallocated only when the rig's native or binding counts change,
            // so repeated proofs reuse them.
            if (progressNative == null
                || progressNative.Length != Rig.NativeWorld.Length
                || progressStart.Length != Rig.bindings.Length)
            {
                progressNative = new Matrix4x4[Rig.NativeWorld.Length];
                progressAuthored = new Matrix4x4[authored.Length];
                progressStart = new Vector3[Rig.bindings.Length];
                progressStartRot = new Quaternion[Rig.bindings.Length];
                progressScales = new Vector3[Rig.bindings.Length];
                progressFrom = new Vector3[Rig.bindings.Length];
                progressFromRot = new Quaternion[Rig.bindings.Length];
                progressTo = new Vector3[Rig.bindings.Length];
                progressToRot = new Quaternion[Rig.bindings.Length];
            }

            // The guard's masks and blocking collider are saved because the proof swaps them; the
            // finally block writes them back.
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            LayerMask savedTerrainMask = guard.terrainMask;
            LayerMask savedTurning = guard.TurningSupportMask;
            LayerMask savedPursuit = guard.PursuitSupportMask;
            Collider savedBlockingCollider = guard.BlockingCollider;
            // Snapshot of everything the proof can overwrite: bone local pose, bone scales, rig
            // scratch, native and authored matrices, and the four target points and soles.
            CaptureTrajectoryPose(progressStart, progressStartRot);
            for (int i = 0; i < Rig.bindings.Length; i++)
                progressScales[i] = Rig.bindings[i].bone.localScale;
            progressRigScratch = Rig.CaptureScratch(progressRigScratch);
            Array.Copy(Rig.NativeWorld, progressNative, progressNative.Length);
            Array.Copy(authored, progressAuthored, authored.Length);
            Array.Copy(points, progressPoints, 4);
            Array.Copy(soles, progressSoles, 4);
            bool savedRepair = usingBodyRepairSource;
            // Wall-clock start, so the proof duration is measured even when the proof ends early.
            double proofStarted = Time.realtimeSinceStartupAsDouble;
            try
            {
                // For the duration of the proof, the guard tests against the pose's solid and
                // support masks, pursuit support is off and the body repair source is enabled.
                guard.terrainMask = bridge.poses.solidMask;
                guard.TurningSupportMask = bridge.poses.supportMask;
                guard.PursuitSupportMask = default;
                usingBodyRepairSource = true;
                // The untouched current pose must already clear the guard; otherwise a later
                // failure could not be attributed to the move.
                if (!guard.Clear())
                {
                    reason = "progress-current:" + guard.LastFailure;
                    return false;
                }

                // The planner has already ranked the goal. Prove a bounded competent candidate by a complete
                // actual-pose transaction before ordinary trunk logic arms. These calls never issue movement or
                // inspect a hypothetical point sequence.
                for (int i = 0; i < 4; i++)
                {
                    // Each foot's position and sole orientation are read from the posed rig, not
                    // from stored targets.
                    Matrix4x4 foot = TrajectoryLiveFoot(i);
                    points[i] = foot.GetColumn(3);
                    soles[i] = (foot * Rig.legs[i].footOffset).rotation;
                    Vector3 range = points[i] - anchors[i];
                    // A foot qualifies only if it is planted, within 1.5 cm of its anchor (squared
                    // 0.000225) and with its whole sole on level ground. The first leg that fails
                    // names the reason.
                    if (!planted[i] || range.sqrMagnitude > 0.000225f
                        || !ProgressWholeSole(i, points[i], soles[i]))
                    {
                        reason = "progress-support:" + i;
                        return false;
                    }
                    // Once verified, targets are pinned to the anchors, so the fit and the final
                    // anchor check keep the feet on their existing plants.
                    points[i] = anchors[i];
                    soles[i] = anchorSoles[i];
                }

                // The move is split into three equal carries, each sampled at its middle and its
                // end: with delta 0.9 m, the body sits at 0.15, 0.3, 0.45, 0.6, 0.75 and 0.9 m
                // along the goal direction.
                Vector3 bodyStep = delta / 3f;
                for (int carry = 0; carry < 3; carry++)
                {
                    for (int held = 1; held <= 2; held++)
                    {
                        // Rotation stays at the start heading; only the root position changes.
                        transform.SetPositionAndRotation(
                            startPosition + bodyStep * (carry + (held * 0.5f)),
                            startRotation);
                        if (!guard.Clear())
                        {
                            // The blocker is read at once so it belongs to the failure just
                            // reported.
                            Collider actualBlocker = guard.BlockingCollider;
                            int holdSupport = BodyStepFailureLeg(guard.LastFailure, out _);
                            // Classification needs a leg index from the failure text and a stable
                            // obstacle with no attached rigidbody; any other collision keeps only
                            // the reason string.
                            if (holdSupport >= 0 && StablePassageObstacle(actualBlocker)
                                && !actualBlocker.attachedRigidbody)
                            {
                                BodyProgressProofFailureType = "future-carry-leg";
                                BodyProgressProofFailureLeg = holdSupport;

                                // Pair the measured attached mesh with the actual non-source authored blocker. Options can
                                // name a visual ally instead; only physical geometry belongs in the resolver.
                                foreach (MeshCollider own in guard.skin)
                                {
                                    // The guard's failure text begins with the skin mesh name
                                    // followed by " vs ", so only the mesh named there is used.
                                    if (own == null || !guard.LastFailure.StartsWith(own.name + " vs ",
                                        StringComparison.Ordinal))
                                        continue;
                                    // ComputePenetration gives the direction that separates the
                                    // skin mesh from the blocker. It is kept, flattened and
                                    // normalized, only when its vertical part is below
                                    // LandingPhaseSpeed; otherwise Away stays zero.
                                    if (Physics.ComputePenetration(own, own.transform.position,
                                        own.transform.rotation, actualBlocker, actualBlocker.transform.position,
                                        actualBlocker.transform.rotation, out Vector3 away, out _)
                                        && Mathf.Abs(away.y) < LandingPhaseSpeed)
                                        BodyProgressProofAway = Vector3.ProjectOnPlane(away, Vector3.up).normalized;
                                    // The loop stops at the first mesh whose name matches, whether
                                    // or not a penetration was found.
                                    break;
                                }
                            }
                            reason = "progress-carry-" + carry + "/" + held + ":" + guard.LastFailure;
                            return false;
                        }
                        // Without refitting, every live sole must still rest on level support; the
                        // failing leg index is reported, or -1.
                        if (!ProgressPoseSoles(false, out int heldLeg))
                        {
                            reason = "progress-carry-support-" + carry + "/" + held + ":" + heldLeg;
                            return false;
                        }
                    }

                    // The carried pose becomes the interpolation start, and copying the native
                    // matrices into authored makes the fit start from the current native pose.
                    CaptureTrajectoryPose(progressFrom, progressFromRot);
                    Array.Copy(Rig.NativeWorld, authored, authored.Length);
                    // The fit's reason string is classified below into a failure type and leg for
                    // the caller.
                    if (!FitPassagePose(out reason, true, true))
                    {
                        BodyProgressProofFailureType = "future-fit-other";
                        // This is the default type; a reason of exactly
                        // "authored-hinge-unreachable-N", with N from 0 to 3, narrows it to a
                        // hinge failure on leg N.
                        for (int leg = 0; leg < 4; leg++)
                        {
                            if (string.Equals(reason,
                                "authored-hinge-unreachable-" + leg,
                                StringComparison.Ordinal))
                            {
                                BodyProgressProofFailureType = "future-fit-hinge";
                                BodyProgressProofFailureLeg = leg;
                                break;
                            }
                        }
                        // A protected-volume reason becomes "future-fit-protected-leg" only when
                        // BodyStepFailureLeg extracts a leg; otherwise Leg becomes -1 and the type
                        // stays "future-fit-other".
                        if (reason != null
                            && reason.StartsWith("protected-volume:", StringComparison.Ordinal))
                        {
                            BodyProgressProofFailureLeg = BodyStepFailureLeg(reason, out _);
                            if (BodyProgressProofFailureLeg >= 0)
                            {
                                BodyProgressProofFailureType = "future-fit-protected-leg";
                            }
                        }
                        // The carry index prefixes the fit's own reason, as in
                        // "progress-fit-1:authored-hinge-unreachable-2".
                        reason = "progress-fit-" + carry + ":" + reason;
                        return false;
                    }
                    // The fitted result is the interpolation end for this carry.
                    CaptureTrajectoryPose(progressTo, progressToRot);

                    // The carry gate itself becomes intent during these three authored frames. Its fitted
                    // start, middle, and valid target need post-applicator whole geometry rather than inferred
                    // contacts from a hypothetical schedule.
                    for (int held = 0; held <= 2; held++)
                    {
                        // Weights 0, 0.5 and 1 sample the carried start, the midpoint and the
                        // fitted pose.
                        ApplyTrajectoryLocal(progressFrom, progressFromRot, progressTo, progressToRot,
                            held * 0.5f);
                        if (!guard.Clear())
                        {
                            reason = "progress-pose-" + carry + "/" + held + ":" + guard.LastFailure;
                            return false;
                        }
                        // Test the solver's attempted authored pose, not the already moved live feet. The first rejected
                        // foot identifies which native extremity needs the phase bridge grasp.
                        if (!ProgressPoseSoles(held == 2, out int failedLeg))
                        {
                            reason = "progress-fitted-support-" + carry + "/" + held + ":" + failedLeg;
                            return false;
                        }
                    }
                }
                // This point is reached only after all three carries pass: six body samples and
                // nine fitted samples.
                return true;
            }
            finally
            {
                // Runs on every exit from the try block, including early returns, so a failed
                // proof cannot leave the rig displaced.
                transform.SetPositionAndRotation(startPosition, startRotation);
                Array.Copy(progressPoints, points, 4);
                Array.Copy(progressSoles, soles, 4);
                Rig.RestoreScratch(progressRigScratch);
                // Interpolating the start pose with itself at weight 0 reapplies the saved bone
                // local transforms after the rig scratch.
                ApplyTrajectoryLocal(progressStart, progressStartRot, progressStart, progressStartRot, 0f);
                for (int i = 0; i < Rig.bindings.Length; i++)
                    Rig.bindings[i].bone.localScale = progressScales[i];
                Array.Copy(progressNative, Rig.NativeWorld, progressNative.Length);
                Array.Copy(progressAuthored, authored, authored.Length);
                usingBodyRepairSource = savedRepair;
                guard.terrainMask = savedTerrainMask;
                guard.TurningSupportMask = savedTurning;
                guard.PursuitSupportMask = savedPursuit;
                guard.BlockingCollider = savedBlockingCollider;
                // Pushes the restored transforms to the physics scene so the next query does not
                // see the last proof sample.
                Physics.SyncTransforms();
                // Keeps the longest proof seen, in milliseconds; the value only grows.
                BodyProgressMaxProofMilliseconds = Math.Max(BodyProgressMaxProofMilliseconds,
                    (Time.realtimeSinceStartupAsDouble - proofStarted) * 1000.0);
            }
        }
        // Checked immediately after an actual rigid soft-parent move and authored fit, using the solver's attempted pose.
        // Rejections roll back through the browser's span/direction path. Accepted exploratory poses re-ground unchanged.
        private bool ProgressPoseSoles(bool checkAnchors, out int failingLeg)
        {
            // Legs are checked from 0 to 3 and the first failure wins. With checkAnchors set, a
            // foot must also lie within 1 mm (squared about 1e-6) of its target point, which
            // during the progress proof is the anchor.
            for (int i = 0; i < 4; i++)
            {
                Matrix4x4 foot = TrajectoryLiveFoot(i);
                Vector3 point = foot.GetColumn(3);
                Quaternion sole = (foot * Rig.legs[i].footOffset).rotation;
                if (!ProgressWholeSole(i, point, sole) || (checkAnchors && (point - points[i]).sqrMagnitude > 1.0000001e-6f))
                {
                    failingLeg = i;
                    return false;
                }
            }

            // -1 signals that no leg failed.
            failingLeg = -1;
            return true;
        }

        /// <summary>
        /// A sole counts as supported only when Ground finds it and the level it reports lies
        /// within SupportRetargetFloorTolerance of the foot's height. With a tolerance of 2 cm, for
        /// example, a foot 3 cm above that level fails.
        /// </summary>
        private bool ProgressWholeSole(int leg, Vector3 point, Quaternion sole)
        {
            // Body-only passage follows the actual level floor; elevated uneven or overhang probes remain blocked.
            return Ground(leg, point, sole, out Vector3 level, out _)
                && Mathf.Abs(level.y - point.y) <= SupportRetargetFloorTolerance;
        }
        /// <summary>
        /// Stance adoption diagnostics: the count of accepted adoptions, the last outcome or
        /// refusal reason, and the largest anchor and native-binding drifts measured.
        /// </summary>
        internal int BodyStanceAdoptions { get; private set; }
        internal string BodyStanceAdoptionReason { get; private set; }
        internal float BodyStanceAnchorDrift { get; private set; }
        internal float BodyStanceNativeBindingDrift { get; private set; }
        /// <summary>
        /// Clears the adoption flags, including hasStanceAdoption, so the next adoption is not
        /// refused as same-root; the running adoption count is kept.
        /// </summary>
        private void ResetAdaptiveStanceAdoption()
        {
            adaptiveStanceAdopted = adaptiveAnchoredFitRejected = hasStanceAdoption = false;
            BodyStanceAdoptionReason = null;
            BodyStanceAnchorDrift = BodyStanceNativeBindingDrift = 0f;
        }

        // Four materially compliant anchored paths have long resolved within the authored retargeting tolerance. The
        // bounded exception adopts that already rigid actual stance only after measurement proves the fit was correct but
        // the relaxed sole registration is too far above its actual support plane. No calls, filters, or narrow phase.
        private bool TryAdoptActualBodyStance(Matrix4x4 map, string fitFailure,
            bool reclaimRelease = false)
        {
            // There are two modes. A reclaim needs an active adaptive release leg and no
            // trajectory abort; the normal mode needs a rejected anchored fit, no handled takeoff
            // and no release leg. In both modes, an active swing, trajectory hold, body repair,
            // native hold or grab, or full-body combat control refuses.
            if ((reclaimRelease ? adaptiveReleaseLeg < 0 || BodyTrajectoryAbortActive
                : !adaptiveAnchoredFitRejected || adaptiveTakeoffHandled
                || adaptiveReleaseLeg >= 0) || bodySwing.leg >= 0 || BodyTrajectoryHolding
                || bodyRepairActive || bridge.NativeHeld || bridge.NativeGrabberCount > 0
                || (bridge.combat && bridge.combat.MotionControl == CombatMotionControl.FullBody))
            {
                return false;
            }
            // Outside a reclaim, a repeat adoption is refused while the root is within 15 cm
            // (squared 0.0225) and 12 degrees of the last accepted one: a 10 cm shift with 5
            // degrees of turn returns "same-root-stance".
            if (!reclaimRelease && hasStanceAdoption)
            {
                Vector3 rootDelta = transform.position - lastStanceAdoptionRoot;
                if (rootDelta.sqrMagnitude < 0.0225f
                    && Quaternion.Angle(transform.rotation, lastStanceAdoptionRotation) < 12f)
                {
                    BodyStanceAdoptionReason = "same-root-stance";
                    return false;
                }
            }

            // The anchored fit disposed its failed attempt. Reinstate the exact pre-fit authored/native state before
            // measuring, then restore the already rigid live hierarchy afterward. This is only a reversible query.
            ApplyTrajectoryLocal(savedPositions, savedRotations, savedPositions, savedRotations, 0f);
            Array.Copy(savedNativePose, Rig.NativeWorld, savedNativePose.Length);
            // Makes the reinstated bones visible to the guard's physics query.
            Physics.SyncTransforms();
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            LayerMask savedTerrainMask = guard.terrainMask;
            LayerMask savedTurning = guard.TurningSupportMask;
            LayerMask savedPursuit = guard.PursuitSupportMask;
            try
            {
                // This is the same mask swap as the progress proof; the finally block restores the
                // masks even when the current pose fails.
                guard.terrainMask = bridge.poses.solidMask;
                guard.TurningSupportMask = bridge.poses.supportMask;
                guard.PursuitSupportMask = default;
                if (!guard.Clear())
                {
                    BodyStanceAdoptionReason = "current:" + guard.LastFailure;
                    return false;
                }
            }
            finally
            {
                guard.terrainMask = savedTerrainMask;
                guard.TurningSupportMask = savedTurning;
                guard.PursuitSupportMask = savedPursuit;
            }

            // The four support heights are summed here and averaged only after all legs pass.
            float lowest = 0f;
            bool anyDrift = false;
            BodyStanceAnchorDrift = BodyStanceNativeBindingDrift = 0f;
            for (int i = 0; i < 4; i++)
            {
                ObruchnikTerrainRig.Leg leg = Rig.legs[i];
                Matrix4x4 live = TrajectoryLiveFoot(i);
                // map carries the saved native foot matrix into the space of the live foot; the
                // two must agree for the adoption to be a pure measurement.
                Matrix4x4 saved = map * savedNativePose[leg.foot];
                Vector3 livePoint = live.GetColumn(3);
                Vector3 savedPoint = saved.GetColumn(3);
                Quaternion liveSole = (live * leg.footOffset).rotation;
                Quaternion savedSole = (saved * leg.footOffset).rotation;
                // Drift is the largest distance between the live and mapped feet, including every
                // sole vertex rotated by its sole, so a rotation mismatch is caught even when the
                // foot centres agree.
                BodyStanceNativeBindingDrift = Mathf.Max(BodyStanceNativeBindingDrift,
                    Vector3.Distance(livePoint, savedPoint));
                foreach (Vector3 offset in leg.soleOffsets)
                    BodyStanceNativeBindingDrift = Mathf.Max(BodyStanceNativeBindingDrift,
                        Vector3.Distance(livePoint + liveSole * offset,
                        savedPoint + savedSole * offset));
                // More than 1 mm of drift means the live hierarchy does not match the saved native
                // pose, and the stance is refused.
                if (BodyStanceNativeBindingDrift > 0.001f)
                {
                    BodyStanceAdoptionReason = "native-binding-mismatch:" + i;
                    return false;
                }
                // Only previously planted legs add anchor drift; an unplanted leg counts as drift
                // by itself, because adopting it plants a new foot.
                if (savedPlanted[i])
                    BodyStanceAnchorDrift = Mathf.Max(BodyStanceAnchorDrift, Vector3.Distance(livePoint, savedAnchors[i]));
                else
                    anyDrift = true;
                // Every leg, planted before or not, must rest on level support within the floor
                // tolerance.
                if (!Ground(i, livePoint, liveSole, out Vector3 level, out float height)
                    || Mathf.Abs(level.y - livePoint.y) > SupportRetargetFloorTolerance)
                {
                    BodyStanceAdoptionReason = "missing-live-support:" + i;
                    return false;
                }
                // points and soles receive the live measurements leg by leg.
                points[i] = livePoint;
                soles[i] = liveSole;
                lowest += height;
            }
            // Outside a reclaim, a stance whose legs were all planted and stayed within the floor
            // tolerance of their anchors offers nothing new to adopt.
            if (!reclaimRelease && !anyDrift && BodyStanceAnchorDrift <= SupportRetargetFloorTolerance)
            {
                BodyStanceAdoptionReason = "no-material-anchor-drift";
                return false;
            }

            // Publish a stance for the actual hierarchy now. A bounded later dry swing may lift the grounded root;
            // never re-ground or hide this exactly fitted stance to impose level reference stature.
            Array.Copy(points, anchors, 4);
            // Anchors and anchor soles now equal the live measurements.
            Array.Copy(soles, anchorSoles, 4);
            for (int i = 0; i < 4; i++)
            {
                planted[i] = true;
                // A leg that was unplanted gets its saved plant serial plus one, marking a new
                // plant; planted legs keep their serials.
                plantSerial[i] = savedPlantSerial[i] + (savedPlanted[i] ? 0 : 1);
            }
            // Preserve the exact staged swing (including AtFeet=-1) unless a bounded reclaim explicitly
            // owns an immutable release. The success loop is responsible for applying it before publishing.
            pendingBodySwing = bodySwing;
            pendingBodySeed = false;
            // A reclaim stages no release leg (-1); otherwise the current release leg, origin and
            // time are staged unchanged.
            stagedAdaptiveReleaseLeg = reclaimRelease ? -1 : adaptiveReleaseLeg;
            stagedAdaptiveReleaseOrigin = adaptiveReleaseOrigin;
            stagedAdaptiveReleaseAt = adaptiveReleaseAt;
            contacts = 15;
            GroundContacts = 4;
            // SupportHeight is the mean of the four Ground heights: 0.10, 0.10, 0.12 and 0.10 sum
            // to 0.42 and give 0.105.
            SupportHeight = lowest * 0.25f;
            // On success the reason records the fit failure that led to the adoption rather than a
            // refusal.
            BodyStanceAdoptionReason = fitFailure;
            adaptiveStanceAdopted = true;
            return true;
        }

        /// <summary>
        /// Commits only when the caller accepted the step and TryAdoptActualBodyStance set
        /// adaptiveStanceAdopted; the recorded root and rotation feed the same-root check.
        /// </summary>
        private void FinishAdaptiveStanceAdoption(bool accepted)
        {
            if (!accepted || !adaptiveStanceAdopted)
                return;
            hasStanceAdoption = true;
            lastStanceAdoptionRoot = transform.position;
            lastStanceAdoptionRotation = transform.rotation;
            BodyStanceAdoptions++;
        }

        /// <summary>
        /// Supported-slide diagnostics. The per-class accessors index fixedSlideClassHits, Misses
        /// and Fits directly, so the index must lie inside those arrays.
        /// </summary>
        internal int BodySupportedSlideUnexpiredReplacements { get; private set; }
        internal int BodySupportedSlideClassHits(int index) => fixedSlideClassHits[index];
        internal int BodySupportedSlideClassMisses(int index) => fixedSlideClassMisses[index];
        internal int BodySupportedSlideClassFits(int index) => fixedSlideClassFits[index];
        internal int BodySupportedSlideActualCacheHits { get; private set; }
        internal int BodySupportedSlideActualProofFits { get; private set; }
        internal int BodySupportedSlideFixedProofs { get; private set; }
        internal int BodySupportedSlideFixedRejects { get; private set; }
        internal int BodySupportedSlideTrajectoryProofs { get; private set; }
        internal int BodySupportedSlideSamples { get; private set; }
        internal double BodySupportedSlideMaxProofMilliseconds { get; private set; }
        internal int BodySupportedSlideOffers { get; private set; }
        internal int BodySupportedSlideTransitionOffers { get; private set; }
        internal int BodySupportedSlideCommands { get; private set; }
        internal int BodySupportedSlideApplied { get; private set; }
        internal int BodySupportedSlideBodyLedApplied { get; private set; }
        internal int BodySupportedSlideObservedCommands { get; private set; }
        internal int BodySupportedSlideDiscarded { get; private set; }
        internal int BodySupportedSlideMask { get; private set; }
        internal float BodySupportedSlideMetres { get; private set; }
        internal float BodySupportedSlideObservedMetres { get; private set; }
        internal float BodySupportedSlideFitMetres { get; private set; }
        internal string BodySupportedSlideFailure { get; private set; }
        internal string BodySupportedSlideFixedFailure { get; private set; }
        internal bool BodySupportedSlidePending => slidePending != null;
        internal float BodySupportedSlideTravel(int leg)
        {
            // Leg indices outside 0 to 3 read as zero travel instead of indexing
            // supportRetargetSlide.
            return leg < 0 || leg >= 4 ? 0f : supportRetargetSlide[leg];
        }

        /// <summary>
        /// A supported slide may own the body only in narrow adaptive body-following outside
        /// terrain mode, with poses Ready. It also requires no three-support owner, trajectory hold
        /// or abort, swing, repair, native hold or grab, and combat either absent or navigating
        /// without owning the pose.
        /// </summary>
        private bool SupportedSlideOwnerAvailable => BodyFollowing
            && NarrowMode && BodyAdaptiveSupportEnabled && !TerrainMode && !BodyThreeSupportOwns
            && !BodyTrajectoryHolding && !BodyTrajectoryAbortActive
            && bodySwing.leg < 0 && !bodyRepairActive && bridge.poses.State == PhysicalPoseState.Ready
            && !bridge.NativeHeld && bridge.NativeGrabberCount == 0
            && (!bridge.combat || !bridge.combat.OwnsPose
                && bridge.combat.MotionControl == CombatMotionControl.Navigation);

        /// <summary>
        /// Reuses the given snapshot when its bone and native counts match the rig and otherwise
        /// allocates a new one. Callers must keep the returned instance, since it may not be the
        /// one passed in.
        /// </summary>
        private SlidePose CaptureSlidePose(SlidePose pose)
        {
            int bones = Rig.bindings.Length;
            if (pose == null || pose.positions.Length != bones
                || pose.native.Length != Rig.NativeWorld.Length)
            {
                pose = new SlidePose
                {
                    positions = new Vector3[bones],
                    rotations = new Quaternion[bones],
                    scales = new Vector3[bones],
                    native = new Matrix4x4[Rig.NativeWorld.Length],
                    authored = new Matrix4x4[authored.Length]
                };
            }
            // Root, contact counters, bone locals, native and authored matrices, foot targets,
            // anchors, plant serials and rig scratch together make the snapshot restorable by
            // RestoreSlidePose.
            pose.root = transform.position;
            pose.rotation = transform.rotation;
            pose.contacts = contacts;
            pose.groundContacts = GroundContacts;
            pose.supportHeight = SupportHeight;
            for (int i = 0; i < bones; i++)
            {
                Transform bone = Rig.bindings[i].bone;
                pose.positions[i] = bone.localPosition;
                pose.rotations[i] = bone.localRotation;
                pose.scales[i] = bone.localScale;
            }
            Array.Copy(Rig.NativeWorld, pose.native, pose.native.Length);
            Array.Copy(authored, pose.authored, authored.Length);
            Array.Copy(points, pose.points, 4);
            Array.Copy(soles, pose.soles, 4);
            Array.Copy(anchors, pose.anchors, 4);
            Array.Copy(anchorSoles, pose.anchorSoles, 4);
            Array.Copy(plantSerial, pose.plants, 4);
            // Planted legs are packed as bits, leg n at bit n: with legs 0 and 2 planted the mask
            // is 5. liveFeet is recorded alongside but never read back by RestoreSlidePose.
            pose.mask = 0;
            for (int leg = 0; leg < 4; leg++)
            {
                if (planted[leg])
                    pose.mask |= 1 << leg;
                pose.liveFeet[leg] = TrajectoryLiveFoot(leg).GetColumn(3);
            }
            pose.rig = Rig.CaptureScratch(pose.rig);
            return pose;
        }

        private void RestoreSlidePose(SlidePose pose)
        {
            // The root is set first and the bone locals after it; the mask bits below rebuild the
            // planted flags.
            transform.SetPositionAndRotation(pose.root, pose.rotation);
            Rig.RestoreScratch(pose.rig);
            for (int i = 0; i < Rig.bindings.Length; i++)
            {
                Transform bone = Rig.bindings[i].bone;
                bone.SetLocalPositionAndRotation(pose.positions[i], pose.rotations[i]);
                bone.localScale = pose.scales[i];
            }
            Array.Copy(pose.native, Rig.NativeWorld, pose.native.Length);
            Array.Copy(pose.authored, authored, authored.Length);
            Array.Copy(pose.points, points, 4);
            Array.Copy(pose.soles, soles, 4);
            Array.Copy(pose.anchors, anchors, 4);
            Array.Copy(pose.anchorSoles, anchorSoles, 4);
            Array.Copy(pose.plants, plantSerial, 4);
            for (int leg = 0; leg < 4; leg++)
                planted[leg] = (pose.mask & (1 << leg)) != 0;
            contacts = pose.contacts;
            GroundContacts = pose.groundContacts;
            SupportHeight = pose.supportHeight;
        }

        /// <summary>
        /// Counts the set bits among the four leg bits and ignores higher bits, so mask 13 (binary
        /// 1101) gives 3.
        /// </summary>
        private static int SlideSupportCount(int mask)
        {
            int count = 0;
            for (int leg = 0; leg < 4; leg++)
                if ((mask & (1 << leg)) != 0)
                    count++;
            return count;
        }

        /// <summary>
        /// Tests whether a sole sits on one static, horizontal surface at the expected height.
        /// height is the midpoint of the lowest and highest hits, or 0 on rejection.
        /// </summary>
        private bool SlideFlatSole(int leg, Vector3 point, Quaternion sole, float expected,
            out float height)
        {
            // Non-finite inputs fail at once, before any raycast.
            if (!ObruchnikPhysicsNumbers.Finite(point) || !ObruchnikPhysicsNumbers.Finite(sole))
            {
                height = 0f;
                return false;
            }
            float lowest = float.PositiveInfinity;
            float highest = float.NegativeInfinity;
            foreach (Vector3 vertex in Rig.legs[leg].soleOffsets)
            {
                Vector3 vertexPoint = point + sole * vertex;
                // Each sole vertex casts down from 8 cm above over 16 cm, so only surfaces within
                // 8 cm either side are seen. A hit rejects the sole if it is on a rigidbody,
                // tilted past a normal y of 0.999 (about 2.6 degrees), or farther than the floor
                // tolerance from the vertex.
                if (!Physics.Raycast(vertexPoint + Vector3.up * 0.08f, Vector3.down, out RaycastHit hit, 0.16f,
                    bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore) || hit.rigidbody
                    || hit.normal.y < 0.999f
                    || Mathf.Abs(hit.point.y - vertexPoint.y)
                        > SupportRetargetFloorTolerance)
                {
                    height = 0f;
                    return false;
                }
                lowest = Mathf.Min(lowest, hit.point.y);
                highest = Mathf.Max(highest, hit.point.y);
            }
            // Flat means all hits lie within 2 mm of each other and, unless expected is NaN, the
            // midpoint lies within 2 mm of expected. Hits at 0.100 and 0.101 give 0.1005, which
            // passes for 0.102 but not for 0.103.
            height = (lowest + highest) * 0.5f;
            return highest - lowest <= 0.002f
                && (float.IsNaN(expected) || Mathf.Abs(height - expected) <= 0.002f);
        }

        /// <summary>
        /// Checks the current posed rig: every bone must be finite, the guard must clear, and each
        /// leg in mask must rest on level support. flat adds SlideFlatSole against floor[leg], and
        /// exact demands each foot within 1 mm of slideTargets[leg]. floor is read only when flat
        /// is true.
        /// </summary>
        private bool SlidePoseClear(int mask, bool flat, float[] floor, bool exact, out string reason)
        {
            // Counts every sample attempted, whether it passes or fails.
            BodySupportedSlideSamples++;
            foreach (ObruchnikTerrainRig.Binding bind in Rig.bindings)
            {
                Transform bone = bind.bone;
                if (!ObruchnikPhysicsNumbers.Finite(bone.position)
                    || !ObruchnikPhysicsNumbers.Finite(bone.rotation)
                    || !ObruchnikPhysicsNumbers.Finite(bone.lossyScale))
                {
                    reason = "supported-slide-nonfinite-bone";
                    return false;
                }
            }
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            if (!guard.Clear())
            {
                reason = guard.LastFailure;
                return false;
            }
            for (int leg = 0; leg < 4; leg++)
            {
                // Legs whose bit is not in mask are skipped entirely.
                if ((mask & (1 << leg)) == 0)
                    continue;
                Matrix4x4 foot = TrajectoryLiveFoot(leg);
                Vector3 point = foot.GetColumn(3);
                Quaternion sole = (foot * Rig.legs[leg].footOffset).rotation;
                if (!Ground(leg, point, sole, out Vector3 level, out float height)
                    || Mathf.Abs(level.y - point.y) > SupportRetargetFloorTolerance
                    || (flat && !SlideFlatSole(leg, point, sole, floor[leg], out height))
                    || (exact && (point - slideTargets[leg]).sqrMagnitude > 1.0000001e-6f))
                {
                    reason = "supported-slide-sole:" + leg;
                    return false;
                }
            }
            reason = null;
            return true;
        }

        // Bound both the actual attempted interpolation (two exact actual states between the two extents)
        // and every sampled compositor pose. A rigidly shifted boundary valid elsewhere in the interval is
        // therefore refused rather than skipped for lack of a mid-interval full fit.
        private bool SlideFittedTransition(SlidePose from, int mask, bool flat, float[] floor,
            out string reason)
        {
            // The buffers are resized only when the bone count changes.
            if (slideFitPositions == null || slideFitPositions.Length != Rig.bindings.Length)
            {
                slideFitPositions = new Vector3[Rig.bindings.Length];
                slideFitRotations = new Quaternion[Rig.bindings.Length];
            }
            // The current pose is taken as the fitted target and captured before interpolation
            // overwrites it.
            CaptureTrajectoryPose(slideFitPositions, slideFitRotations);
            // Samples at weights 0, 0.5 and 1 from the from pose to the captured target, and only
            // the last sample requires feet on their exact slide targets. The rig is left at the
            // last sample applied.
            for (int i = 0; i <= 2; i++)
            {
                ApplyTrajectoryLocal(from.positions, from.rotations, slideFitPositions, slideFitRotations,
                    i * 0.5f);
                if (!SlidePoseClear(mask, flat, floor, i == 2, out reason))
                {
                    reason = "supported-slide-transition-" + i + ":" + reason;
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Looks for an unexpired denial recorded for the same request and state; on a hit it
        /// returns true with the stored fitFailed and reason. Any non-finite input misses.
        /// </summary>
        private bool TryReadFixedSlideDenial(Vector3 delta, Quaternion heading,
            out bool fitFailed, out string reason)
        {
            fitFailed = false;
            reason = null;
            if (!ObruchnikPhysicsNumbers.Finite(delta) || !ObruchnikPhysicsNumbers.Finite(heading)
                || !ObruchnikPhysicsNumbers.Finite(transform.position)
                || !ObruchnikPhysicsNumbers.Finite(transform.rotation))
                return false;
            // Expiry is checked on Time.timeAsDouble, the same clock RememberFixedSlideDenial
            // stamps.
            double now = Time.timeAsDouble;
            for (int i = 0; i < fixedSlideDenials.Length; i++)
            {
                FixedSlideDenial denial = fixedSlideDenials[i];
                // Null slots, expired slots and slots built for a different bone count are
                // skipped.
                if (denial == null || now >= denial.until || denial.positions.Length != Rig.bindings.Length)
                    continue;
                // The root must match within 0.1 mm (squared 1e-8) and the delta within 0.05 mm
                // (squared 2.5e-9); root rotation and heading must match within 0.02 degrees.
                if ((transform.position - denial.root).sqrMagnitude > 1e-8f
                    || (delta - denial.delta).sqrMagnitude > 2.5e-9f
                    || Quaternion.Angle(transform.rotation, denial.rotation) > 0.02f
                    || Quaternion.Angle(heading, denial.heading) > 0.02f)
                    continue;
                bool same = true;
                for (int leg = 0; leg < 4; leg++)
                {
                    // Planted flags must equal the stored mask bits, plant serials must match
                    // exactly, and anchors must agree to 0.1 mm and 0.02 degrees, so any replant
                    // invalidates the entry.
                    if (planted[leg] != ((denial.mask & (1 << leg)) != 0) || plantSerial[leg] != denial.plants[leg]
                        || ((anchors[leg] - denial.anchors[leg]).sqrMagnitude > 1e-8f
                            || Quaternion.Angle(anchorSoles[leg], denial.anchorSoles[leg]) > 0.02f))
                    {
                        same = false;
                        break;
                    }
                }
                if (!same)
                    continue;
                for (int bone = 0; bone < Rig.bindings.Length; bone++)
                {
                    // Inside this loop the local named transform is the bone, not the component's
                    // transform used above.
                    Transform transform = Rig.bindings[bone].bone;
                    // Bone locals must match within 0.1 mm, 0.05 degrees and a scale difference of
                    // 1e-5 (squared 1e-10).
                    if ((transform.localPosition - denial.positions[bone]).sqrMagnitude > 1e-8f
                        || Quaternion.Angle(transform.localRotation, denial.rotations[bone]) > 0.05f
                        || (transform.localScale - denial.scales[bone]).sqrMagnitude > 1e-10f)
                    {
                        same = false;
                        break;
                    }
                }
                if (same)
                {
                    fitFailed = denial.fitFailed;
                    reason = denial.reason;
                    BodySupportedSlideActualCacheHits++;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores a denial in a ring buffer, overwriting the next slot in turn. The state comes
        /// from slideProbe, which must already hold the snapshot of the pose the denial describes;
        /// delta and heading describe the request.
        /// </summary>
        private void RememberFixedSlideDenial(Vector3 delta, Quaternion heading,
            bool fitFailed, string reason)
        {
            int index = nextFixedSlideDenial;
            // The index wraps, so with n slots the (n+1)th denial replaces the first.
            nextFixedSlideDenial = (nextFixedSlideDenial + 1) % fixedSlideDenials.Length;
            SlidePose actual = slideProbe;
            FixedSlideDenial denial = fixedSlideDenials[index];
            // Overwriting an entry that had not yet expired is counted in
            // BodySupportedSlideUnexpiredReplacements.
            if (denial != null && Time.timeAsDouble < denial.until)
                BodySupportedSlideUnexpiredReplacements++;
            // A slot is reallocated only when it is missing or sized for a different bone count;
            // otherwise its arrays are overwritten in place.
            if (denial == null || denial.positions.Length != actual.positions.Length)
                denial = fixedSlideDenials[index] = new FixedSlideDenial(actual.positions.Length);
            Array.Copy(actual.positions, denial.positions, denial.positions.Length);
            Array.Copy(actual.rotations, denial.rotations, denial.rotations.Length);
            Array.Copy(actual.scales, denial.scales, denial.scales.Length);
            Array.Copy(actual.anchors, denial.anchors, 4);
            Array.Copy(actual.anchorSoles, denial.anchorSoles, 4);
            Array.Copy(actual.plants, denial.plants, 4);
            denial.root = actual.root;
            denial.rotation = actual.rotation;
            denial.delta = delta;
            denial.heading = heading;
            denial.mask = actual.mask;
            denial.fitFailed = fitFailed;
            denial.reason = reason;
            // The denial is honoured for 0.12 s of game time, which is scaled by Time.timeScale.
            denial.until = Time.timeAsDouble + 0.12;
        }
    }
}
