using Obruchnik.Technical;
using System;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    #region Channel 3 authoring

    /// <summary>
    /// Owns the later bounded recovery from an abandoned trajectory. Natural
    /// ABORT remains native-owned; a skin must not call this method.
    /// </summary>
    private void HandoffTrajectoryAbort(string reason)
    {
        // Every handoff is counted, and the accepted edge and progress are recorded before any
        // receipt is built, so the evidence matches the state the receipt captures.
        BodyTrajectoryAbortHandoffs++;
        RecordTrajectoryAbortProgress();
        // Root drift qualifies for a rescue only after the trajectory was published; unpublished
        // drift hands off like any other reason and arms nothing.
        bool rootDrift = reason == "trajectory-root-drift" && trajectoryPublished;
        // At most one receipt exists at a time, and only while no rescue is already running. It is
        // armed only for a timeout or a published root drift, after a blocker was remembered and
        // while a leg is still owned.
        if ((reason == "abort-timeout" || rootDrift) &&
            !trajectoryAbortRescueActive &&
            !trajectoryAbortRescue.HasValue &&
            trajectoryAbortHadBlocker &&
            trajectoryLeg >= 0) {
            // The receipt snapshots the blocker pose, the root position and the leg's plant
            // serial. It must be built before trajectoryLeg is cleared below, because it indexes
            // plantSerial with that leg; TryAdmitTrajectoryAbortRescue compares these values later
            // to detect staleness.
            trajectoryAbortRescue = new TrajectoryAbortRescue(
                trajectoryAbortFirstBlocker,
                BodyTrajectoryAbortFirstBlockerPosition,
                trajectoryAbortFirstBlockerRotation,
                transform.position,
                trajectoryLeg,
                plantSerial[trajectoryLeg],
                trajectoryAbortLanding,
                trajectoryAbortLandingSole,
                trajectoryOriginalFoot,
                trajectoryOriginalSole,
                trajectoryOriginalSupported,
                BodyTrajectoryAbortCause,
                rootDrift
                    ? AbortRescueHandoff.RootDrift
                    : AbortRescueHandoff.Timeout);
            // The settlement observer restarts here, so a root-drift admission measures stability
            // from the moment the receipt was armed.
            ResetTrajectoryRescueStability();
            BodyTrajectoryAbortRescueHandoff = rootDrift ? "root-drift" : "timeout";
            BodyTrajectoryAbortRescueStatus = "armed";
            if (rootDrift) BodyTrajectoryAbortRootDriftRescuesArmed++;
        }
        // The result is the handoff reason whether or not a rescue was armed.
        BodyTrajectoryAbortResult = reason;
        ObruchnikDiagnostics.TrajectoryAbort(bridge, "handed-off");
        trajectoryLeg = -1;
        trajectoryReady = trajectoryExecuting = false;
        ResetTrajectoryAbort();
    }

    /// <summary>
    /// Copies the accepted trajectory frontier into the compact evidence.
    /// Every abandonment and recovery path uses this same exact edge/progress
    /// receipt, so root travel can tolerate an instantaneous host-frame
    /// integration boundary while opposed footwork still proves continuity.
    /// </summary>
    private void RecordTrajectoryAbortProgress()
    {
        BodyTrajectoryAbortLastAcceptedEdge = trajectoryEdge;
        BodyTrajectoryAbortLastAcceptedProgress = trajectoryProgress;
    }

    /// <summary>
    /// Each call first forgets the previous blocker, so a reason without the adaptive-transition
    /// current-preflight prefix leaves none remembered. A null reason also returns early, because
    /// the null-conditional result is not true.
    /// </summary>
    private void RememberTrajectoryAbortBlocker(string reason)
    {
        trajectoryAbortFirstBlocker = null;
        trajectoryAbortHadBlocker = false;
        BodyTrajectoryAbortFirstBlockerPosition = default;
        if (reason?.StartsWith(
                "trajectory-preflight:adaptive-transition:current:",
                StringComparison.Ordinal) != true) return;
        Collider blocker = bridge.poses.walker.guard.BlockingCollider;
        // A blocker is kept only if it is attached to a rigidbody other than the walker's own
        // body, or has no rigidbody and is a player collider. Plain static geometry is never
        // remembered.
        if (!blocker ||
            (!blocker.attachedRigidbody &&
                !ObruchnikDamageBoundary.Player(blocker)) ||
            blocker.attachedRigidbody == bridge.poses.body) return;
        trajectoryAbortFirstBlocker = blocker;
        trajectoryAbortHadBlocker = true;
        // Position and rotation are both stored; admission waits until the blocker has moved or
        // turned away from this pose.
        BodyTrajectoryAbortFirstBlockerPosition = blocker.transform.position;
        trajectoryAbortFirstBlockerRotation = blocker.transform.rotation;
    }

    private void ResetTrajectoryRescueStability()
    {
        trajectoryRescueSettlement.Reset();
    }

    /// <summary>
    /// Status and diagnostics change only when a receipt existed. "consumed" is the success path
    /// and so emits no discard diagnostic. Settlement is reset in every case.
    /// </summary>
    private void DiscardTrajectoryAbortRescue(string reason = "physical-reset")
    {
        if (trajectoryAbortRescue.HasValue)
        {
            BodyTrajectoryAbortRescueStatus = reason;
            if (reason != "consumed") ObruchnikDiagnostics.TrajectoryAbort(bridge, "rescue-discarded");
        }
        trajectoryAbortRescue = null;
        ResetTrajectoryRescueStability();
    }

    private bool TrajectoryRescueRootSettled()
    {
        // Observe reports its verdict string, which becomes the visible rescue status whether or
        // not the root has settled.
        bool settled = trajectoryRescueSettlement.Observe(
            bridge.poses.body, out string result);
        BodyTrajectoryAbortRescueStatus = result;
        return settled;
    }

    /// <summary>
    /// Gates run in order. Loss of physical ownership or a stale receipt discards it. Another
    /// owner, an unsettled root, an unmoved blocker, a foot mismatch, missing support or an unclear
    /// guard only waits and keeps the receipt. Success turns the receipt into an active abort, and
    /// happens at most once per receipt.
    /// </summary>
    private bool TryAdmitTrajectoryAbortRescue(Matrix4x4 map)
    {
        if (!trajectoryAbortRescue.HasValue) return false;
        // Rescue requires the master client or single player, a non-kinematic body with a movement
        // capsule, nobody holding or grabbing the walker, and the default pose state; otherwise
        // the receipt is dropped.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !bridge.poses.body ||
            bridge.poses.body.isKinematic || !bridge.poses.MovementCapsule ||
            bridge.NativeHeld || bridge.NativeGrabberCount > 0 ||
            bridge.poses.State != default)
        {
            DiscardTrajectoryAbortRescue("physical-owner");
            return false;
        }
        // While any other channel owns the legs the receipt survives, but settlement restarts so
        // the root must settle again after that owner releases.
        if (BodyTrajectoryAbortActive || trajectoryLeg >= 0 ||
            bodySwing.leg >= 0 || BodyThreeSupportOwns || bodyRepairActive ||
            (bridge.combat && bridge.combat.MotionControl == CombatMotionControl.FullBody))
        {
            ResetTrajectoryRescueStability();
            BodyTrajectoryAbortRescueStatus = "waiting-owner";
            return false;
        }
        TrajectoryAbortRescue rescue = trajectoryAbortRescue.Value;
        // The receipt is stale once its leg was planted again (serial changed) or the root moved
        // more than 0.15 m; 0.0225 is 0.15 squared.
        if (plantSerial[rescue.leg] != rescue.plant ||
            (transform.position - rescue.root).sqrMagnitude > 0.0225f)
        {
            DiscardTrajectoryAbortRescue("receipt-stale"); return false;
        }
        // Only root-drift handoffs wait for settlement; timeout receipts skip it.
        if (rescue.handoff == AbortRescueHandoff.RootDrift &&
            !TrajectoryRescueRootSettled()) return false;
        Collider blocker = rescue.blocker;
        // The blocker counts as unchanged while it is enabled, active, within 2.5 cm (0.000625 is
        // about 0.025 squared) and within 4 degrees of its armed pose. A destroyed, disabled or
        // moved blocker lets admission continue.
        if (blocker && blocker.enabled && blocker.gameObject.activeInHierarchy &&
            (blocker.transform.position - rescue.blockerPosition).sqrMagnitude <=
                0.00062500004f &&
            Quaternion.Angle(blocker.transform.rotation,
                rescue.blockerRotation) <= 4f)
        {
            BodyTrajectoryAbortRescueStatus = "waiting-blocker-change";
            return false;
        }
        // Each foot's live pose must match the saved native pose mapped through map within 1 mm
        // (1e-6 is 0.001 squared), at the foot origin and at every sole offset.
        for (int leg = 0; leg < 4; leg++)
        {
            Matrix4x4 actual = TrajectoryLiveFoot(leg);
            Matrix4x4 authored = map * savedNativePose[Rig.legs[leg].foot];
            Vector3 livePosition = actual.GetColumn(3);
            Vector3 authoredPosition = authored.GetColumn(3);
            Quaternion liveRotation =
                (actual * Rig.legs[leg].footOffset).rotation;
            Quaternion authoredRotation =
                (authored * Rig.legs[leg].footOffset).rotation;
            if ((livePosition - authoredPosition).sqrMagnitude > 1.0000001e-06f)
            {
                BodyTrajectoryAbortRescueStatus = "source-mismatch"; return false;
            }
            var soleOffsets = Rig.legs[leg].soleOffsets;
            foreach (Vector3 soleOffset in soleOffsets)
            {
                if ((livePosition + liveRotation * soleOffset -
                        authoredPosition - authoredRotation * soleOffset)
                    .sqrMagnitude > 1.0000001e-06f)
                {
                    BodyTrajectoryAbortRescueStatus = "sole-source-mismatch";
                    return false;
                }
            }
            // A foot is supported when ground is found under it and the floor lies within
            // SupportRetargetFloorTolerance of the foot height.
            bool supported = Ground(leg, livePosition, liveRotation,
                out Vector3 floor, out _) &&
                Mathf.Abs(floor.y - livePosition.y) <=
                    SupportRetargetFloorTolerance;
            // The rescue leg must be in the air; if it already stands there is nothing to rescue.
            // Each of the other three must stand, otherwise the rescue waits.
            if (supported && leg == rescue.leg)
            {
                DiscardTrajectoryAbortRescue("already-supported"); return false;
            }
            if (!supported && leg != rescue.leg)
            {
                BodyTrajectoryAbortRescueStatus = "missing-three-soles";
                return false;
            }
        }
        // The guard's three masks are saved so the finally block can restore them after the
        // temporary clearance check.
        var guard = bridge.poses.walker.guard;
        LayerMask terrain = guard.terrainMask,
            turningSupport = guard.TurningSupportMask,
            pursuitSupport = guard.PursuitSupportMask;
        try
        {
            // The triple support owns the same four walker hulls before the
            // leg starts. Deliberately disable source contacts here: if the
            // authored foot is still where the swing left it, the current body
            // would otherwise reject its own prerequisite.
            guard.terrainMask = bridge.poses.solidMask;
            guard.TurningSupportMask = bridge.poses.supportMask;
            guard.PursuitSupportMask = default;
            // The finally block restores the original masks on both the early return and the pass,
            // so the guard never keeps the temporary rescue masks.
            if (!guard.Clear())
            {
                BodyTrajectoryAbortRescueStatus = "current-not-clear"; return false;
            }
        }
        finally
        {
            guard.terrainMask = terrain;
            guard.TurningSupportMask = turningSupport;
            guard.PursuitSupportMask = pursuitSupport;
        }
        // Root-drift receipts must reproduce a genuine settled gap; do not
        // pay that gap twice.
        BodyTrajectoryAbortRescueAdmissionStableSeconds =
            rescue.handoff == AbortRescueHandoff.RootDrift
                ? BodyTrajectoryAbortRescueStableSeconds : 0;
        // The receipt is discarded before its fields are applied; the values survive because
        // rescue is a local copy taken earlier.
        DiscardTrajectoryAbortRescue("consumed");
        trajectoryLeg = rescue.leg;
        trajectoryAbortLanding = rescue.landing;
        trajectoryAbortLandingSole = rescue.landingSole;
        trajectoryOriginalFoot = rescue.origin;
        trajectoryOriginalSole = rescue.originSole;
        trajectoryOriginalSupported = rescue.originSupported;
        // An admitted rescue gets a 0.4 s deadline, after which ExpireTrajectoryAbort hands off
        // again with "abort-timeout".
        trajectoryAbortUntil = Time.timeAsDouble + 0.4;
        trajectoryAbortPending = trajectoryAbortHandledFrame =
            trajectoryAbortRescueActive = true;
        // The mask keeps the three other legs, for example rescue leg 2 gives 0b1111 & ~0b0100 =
        // 0b1011.
        BodyTrajectoryAbortMask = 0b1111 & ~(1 << rescue.leg);
        // No target variant is chosen yet; BuildTrajectoryAbortTargets sets it from
        // trajectoryVariant.
        BodyTrajectoryAbortTarget = -1;
        BodyTrajectoryAbortCause = rescue.cause;
        BodyTrajectoryAbortReachedPlanning = false;
        BodyTrajectoryAbortResult = "rescue-pending";
        BodyTrajectoryAbortRescues++;
        ObruchnikDiagnostics.TrajectoryAbort(bridge, "rescue-admitted");
        return true;
    }

    /// <summary>
    /// A rolled-back bridge remains a safety or retreat authority. Once it
    /// releases ownership, its evidence cannot leave the other channel frozen
    /// forever.
    /// </summary>
    private bool ExpireTrajectoryAbort()
    {
        if (!BodyTrajectoryAbortActive ||
            Time.timeAsDouble < trajectoryAbortUntil) return false;
        HandoffTrajectoryAbort("abort-timeout"); return true;
    }

    private bool BeginTrajectoryAbort(Matrix4x4 map, out string reason)
    {
        // Pending is cleared first, so a failed begin does not retry on the next frame; every
        // failure below hands off instead.
        trajectoryAbortPending = false;
        int abandoned = trajectoryLeg;
        int supports = ReadTrajectorySupports(map);
        BodyTrajectoryAbortMask = supports;
        // Every leg must sit within 1 mm of its authored position, and each leg in the support
        // mask must also be grounded within tolerance. The first failing leg index is appended to
        // the reason.
        for (int leg = 0; leg < 4; leg++)
        {
            Matrix4x4 actual = TrajectoryLiveFoot(leg);
            Matrix4x4 authored = map * savedNativePose[Rig.legs[leg].foot];
            Vector3 livePosition = actual.GetColumn(3);
            Quaternion liveRotation = (actual * Rig.legs[leg].footOffset).rotation;
            if ((livePosition - (Vector3)authored.GetColumn(3)).sqrMagnitude >
                    1.0000001e-06f ||
                ((supports & (1 << leg)) != 0 &&
                    (!Ground(leg, livePosition, liveRotation, out Vector3 floor, out _) ||
                     Mathf.Abs(floor.y - livePosition.y) >
                        SupportRetargetFloorTolerance)))
            {
                // Phase one fixed an arbitrary three-leg triple positionally,
                // not the parent's physical contacts. Never translate or
                // float such a triple into a landing; let native locomotion
                // choose from reality, then supervise the separate handoff.
                reason = "abort-live-source-mismatch:" + leg;
                HandoffTrajectoryAbort(reason);
                return false;
            }
        }
        // All three legs other than the abandoned one must be supports, and the abandoned leg's
        // own bit is ignored. For example, abandoned leg 1 requires 0b1101: supports 0b1111 or
        // 0b1101 pass, while 0b1001 fails.
        if ((supports & ~(1 << abandoned)) != (0b1111 & ~(1 << abandoned)))
        {
            reason = "abort-missing-three-live-soles";
            HandoffTrajectoryAbort(reason);
            return false;
        }
        // Takeoff and progress-task state are cleared so the new body trajectory plans from the
        // abandoned leg and the current supports rather than the old swing.
        trajectoryTakeoff = null;
        trajectoryProgressTask = 0;
        if (BeginBodyTrajectory(map, abandoned, supports, out reason))
        {
            BodyTrajectoryAbortReachedPlanning = true;
            BodyTrajectoryAbortResult = "planning";
            ObruchnikDiagnostics.TrajectoryAbort(bridge, "planning");
            return true;
        }
        // A planning failure hands off with the planner's own reason.
        HandoffTrajectoryAbort(reason);
        return false;
    }

    /// <summary>
    /// A landing replaces the foot in place; it never invents a placement in
    /// the old velocity direction. A rejected replacement is supervised before
    /// it may surrender control.
    /// </summary>
    private bool BuildTrajectoryAbortTargets(
        Vector3 start, out string reason)
    {
        // Variant 0 returns the foot to the stored landing; any other variant returns it to its
        // original position, which is refused when that position was not known to be supported.
        // The grounded target must lie within 12 mm of the desired height.
        int leg = trajectoryLeg;
        BodyTrajectoryAbortTarget = trajectoryVariant;
        Vector3 desired = trajectoryVariant == 0
            ? trajectoryAbortLanding
            : trajectoryOriginalFoot;
        trajectorySole = trajectoryVariant == 0
            ? trajectoryAbortLandingSole
            : trajectoryOriginalSole;
        bool unknownOriginal = trajectoryVariant != 0 &&
            !trajectoryOriginalSupported;
        if (unknownOriginal ||
            !Ground(leg, desired, trajectorySole,
                out Vector3 target, out float targetGround) ||
            Mathf.Abs(target.y - desired.y) > 0.012f)
        {
            reason = "abort-known-landing-unavailable:" + trajectoryVariant;
            return false;
        }
        // The apex is the higher of the start and 2 cm above the target; for example, start 0.05
        // and target 0.10 give 0.12, while start 0.10 and target 0.05 give 0.10. The waypoints are
        // the midpoint raised to the apex, a point above the target at the apex, and the target.
        float apex = Mathf.Max(start.y, target.y + 0.02f);
        Vector3 lift = Vector3.Lerp(start, target, .5f);
        lift.y = apex;
        trajectoryTargets[0] = lift;
        trajectoryTargets[1] = new Vector3(target.x, apex, target.z);
        trajectoryTargets[2] = target;
        reason = null;
        return true;
    }

    /// <summary>
    /// The already accepted support triple must still own their current
    /// terrain legally while the replacement returns. Unlike the historical
    /// preview/native windows, this supervision lasts until physical impact or
    /// bounded O-rollback; it is attempt-scoped, never a lifetime grace.
    /// </summary>
    private bool TrajectoryAbortPublishedSupportsClear()
    {
        // Checks each published support leg, plus the moving leg while it is landing. Each must be
        // planted, within 1 mm of its authored point and grounded: within 12 mm for the moving
        // leg, or within SupportRetargetFloorTolerance for the supports. Any failure returns
        // false.
        for (int leg = 0; leg < 4; leg++)
        {
            if ((trajectorySupportMask & (1 << leg)) == 0 &&
                (!trajectoryLanding || leg != trajectoryLeg)) continue;
            if (!planted[leg]) return false;
            Matrix4x4 actual = TrajectoryLiveFoot(leg);
            Vector3 live = actual.GetColumn(3);
            var offset = actual * Rig.legs[leg].footOffset;
            Quaternion liveRotation = offset.rotation;
            Vector3 authored = leg == trajectoryLeg ? points[leg]
                : trajectorySupportPoints[leg];
            if ((live - authored).sqrMagnitude <= 1.0000001e-06f &&
                Ground(leg, live, liveRotation, out Vector3 floor, out _) &&
                Mathf.Abs(floor.y - live.y) <=
                    (leg == trajectoryLeg
                        ? 0.012f : SupportRetargetFloorTolerance))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    /// <summary>
    /// Impact completion leaves release physics native. Timeout is different:
    /// it supervises a bridge it owns, so the host must also release the final
    /// triple before handing off.
    /// </summary>
    private bool FinishTrajectoryAbortLanding()
    {
        // Does nothing unless an abort is active. Any pending receipt is dropped silently, because
        // a landed leg leaves nothing to rescue.
        if (!BodyTrajectoryAbortActive) return false;
        BodyTrajectoryAbortLandings++;
        RecordTrajectoryAbortProgress();
        trajectoryAbortRescue = null;
        BodyTrajectoryAbortResult = "landed";
        // The plant time is stamped while trajectoryLeg still names the landed leg; it is cleared
        // two lines later.
        bodyLastPlant[trajectoryLeg] = Time.timeAsDouble;
        ObruchnikDiagnostics.TrajectoryAbort(bridge, "landed");
        trajectoryLeg = -1;
        trajectoryReady = trajectoryExecuting = false;
        ResetTrajectoryAbort();
        return true;
    }
    #endregion

    internal bool CapsuleGait => capsuleGait;

    /// <summary>
    /// True while any of the per-leg capsule phases is mid-step.
    /// </summary>
    internal bool CapsuleFootInFlight =>
        Array.Exists(capsulePhases, phase => phase.InFlight);

    internal int CapsuleLandingProbes { get; private set; }

    internal int CapsuleFootRejects { get; private set; }

    /// <summary>
    /// Bits 0 and 1 of contacts, so at least one of legs 0 and 1 was planted in the last capsule
    /// pose.
    /// </summary>
    internal bool HasRearCapsuleSupport => (contacts & 3) != 0;

    /// <summary>
    /// Needs at least 1.48 m and room for the capsule diameter plus 0.12 m; for example, radius 0.5
    /// needs 1.12, so the 1.48 floor decides, while radius 0.8 needs 1.72.
    /// </summary>
    internal bool CapsulePassage =>
        NarrowMode && !FurnitureFold && PassageWidth >= 1.48f &&
        PassageWidth >= bridge.poses.MovementCapsule.radius * 2f + .12f;

    /// <summary>
    /// Narrow mode is passed on as narrow only when the passage is too tight for the capsule
    /// passage gait.
    /// </summary>
    internal bool CanUseCapsuleGait =>
        ObruchnikCapsuleFootPhase.Applies(TerrainMode,
            NarrowMode && !CapsulePassage, FurnitureFold,
            BodyTrajectoryHolding || BodyTrajectoryAbortActive);

    internal void PlanCapsuleGait(float dt, float command, bool fast,
        Vector3 direction = default, int dropSupports = -1)
    {
        // On entry the body foot source is suspended, the stride cycle ends and every foot is
        // unplanted, so PresentCapsuleGait grounds each foot anew from its live pose.
        if (!Initialized) InitializeAuthored();
        bool entering = !capsuleGait;
        if (entering)
        {
            SuspendBodyFootSource();
            EndStrideCycle(false);
            previousRoot = transform.position;
            Array.Clear(planted, 0, planted.Length);
            Turning = false;
        }
        float before = distance;
        Accumulate();
        capsuleTravelled = distance - before;
        // A terrain body that is commanded or nearly unsupported but moved less than 1 mm gains
        // 0.6 m/s of clip distance, so the clip and step phases keep cycling; dt 0.02 adds 0.012.
        if (TerrainMode && (command > .01f || GroundContacts < 2) &&
            capsuleTravelled < .001f)
        {
            distance += .6f * dt;
        }
        capsuleDeltaTime = dt;
        // A negative dropSupports means no drop brake and resets the attempt counter; a mask keeps
        // counting attempts across plans.
        if (dropSupports < 0) dropLandingAttempts = 0;
        dropSupportMask = dropSupports;
        // A terrain body with fewer than two contacts is driven at a command of at least 0.6.
        capsuleCommand = TerrainMode && GroundContacts < 2
            ? Mathf.Max(command, .6f) : command;
        // Stall time accumulates while travel stays under 1 mm; PresentCapsuleGait recaptures the
        // feet after 0.5 s.
        capsuleStallTime = capsuleTravelled >= .001f ? 0f : capsuleStallTime + dt;
        capsuleTravelDirection = direction;
        // With a command, running needs the fast flag and a command above 1.35 while already
        // chasing, or above 2.4 otherwise, so a command of 2.0 keeps a run going but does not
        // start one. Without a command, the chase state carries over except on entry.
        bool run = command > .01f
            ? fast && command > (chase && !entering ? 1.35f : 2.4f)
            : !entering && chase;
        if (entering || chase != run)
        {
            // After a loop change the distance is recomputed from AuthoredTime and the new speed,
            // so the clip continues from the same time.
            MatchLoop(run);
            distance = AuthoredTime * motion.speed;
        }
        blendClock += dt;
        AdvanceTraversal(dt, command);
        capsuleGait = true;
        freePursuit = Turning = false;
        CanTranslate = command > .01f;
        // Clip time wraps distance over the loop; for example, distance 5, speed 2 and duration
        // 1.2 give 2.5 mod 1.2 = 0.1.
        AuthoredTime = Mathf.Repeat(distance / motion.speed, motion.duration);
    }

    private void EndCapsuleGait()
    {
        // Ending clears all phases, so no foot stays in flight, and restores the no-drop mask of
        // -1.
        if (!capsuleGait) return;
        capsuleGait = false;
        capsuleStallTime = 0f;
        capsuleStairCrouch = 0f;
        dropSupportMask = -1;
        dropLandingAttempts = 0;
        Array.Clear(capsulePhases, 0, capsulePhases.Length);
    }

    /// <summary>
    /// Poses the capsule gait, once per plan. The movement capsule carries the body and the legs
    /// step beside it: a planted foot stays on its anchor, and a foot whose clip frame turns to
    /// swing starts a step (StartCapsuleStep) whose phase runs on the distance travelled, or on
    /// time while the body stands. While braking for a drop, each foot the sole probe left off the
    /// floor is set down (StartDropLanding). Like Present this is one transaction: a rejected pose
    /// restores bones, anchors, phases and contacts and returns false.
    /// </summary>
    private bool PresentCapsuleGait()
    {
        using var _ = capsuleFeetMarker.Auto();
        ObruchnikTerrainRig.Binding[] table = Rig.bindings;
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        // Read before the clip is sampled onto the bones: where the last accepted pose put each
        // foot. An unplanted foot starts its step, or is grounded, from there.
        for (int leg = 0; leg < 4; leg++) capsuleLiveFeet[leg] = TrajectoryLiveFoot(leg);
        // The native world snapshot is kept in savedNativePose and written back on rejection; the
        // rescue and abort checks also read savedNativePose as their authored reference.
        Matrix4x4[] nativeSnapshot = Rig.NativeWorld;
        if (nativeSnapshot != null) { Array.Copy(nativeSnapshot, savedNativePose, savedNativePose.Length); }
        for (int i = 0; i < table.Length; i++)
        {
            savedPositions[i] = table[i].bone.localPosition;
            savedRotations[i] = table[i].bone.localRotation;
        }
        Array.Copy(anchors, savedAnchors, 4);
        Array.Copy(anchorSoles, savedAnchorSoles, 4);
        Array.Copy(planted, savedPlanted, 4);
        Array.Copy(plantSerial, savedPlantSerial, 4);
        // The four phases are saved on the stack so a rejected pose can restore them without a
        // heap copy.
        Span<ObruchnikCapsuleFootPhase> savedPhases = stackalloc ObruchnikCapsuleFootPhase[4];
        capsulePhases.CopyTo(savedPhases);
        int savedContacts = contacts, savedGrounded = GroundContacts, savedAttempts = dropLandingAttempts;
        float savedSupport = SupportHeight, savedCrouch = capsuleStairCrouch;
        bool savedSteps = OnSteps;
        // The clip is sampled only after every restore value is saved, because sampling overwrites
        // the bones' local transforms.
        motion.clip.SampleAnimation(gameObject, AuthoredTime);
        // The same 0.24 s blend out of the transition pose as in Present.
        float blend = Mathf.SmoothStep(0f, 1f, blendClock / 0.24f);
        // The blend eases in over 0.24 s; at a blendClock of 0.12 the bones sit halfway between
        // the transition pose and the clip.
        if (blend < 1f)
        {
            for (int i = 0; i < table.Length; i++)
            {
                Transform bone = table[i].bone;
                bone.localPosition = Vector3.Lerp(transitionPositions[i], bone.localPosition, blend);
                bone.localRotation = Quaternion.Slerp(transitionRotations[i], bone.localRotation, blend);
            }
        }
        CaptureAuthored();
        ApplyCompactPose();
        if (TerrainMode)
        {
            // Treads are fitted through StairHingeClear, which reads the stairs around the hips and
            // the players' reserve from this capture.
            if (passageLegHulls == null) BindPassageHulls(guard);
            CaptureHingeWorld(authored, (int)guard.terrainMask, true);
        }
        // The clip frame selects each leg's stance bit from motion.contacts.
        int frame = motion.Frame(AuthoredTime);
        Matrix4x4 desiredMap = transform.localToWorldMatrix * Rig.nativeToLocal;
        // A terrain body stalled for half a second gathers its feet toward the root instead of
        // reaching on.
        bool recapture = TerrainMode && capsuleStallTime > .5f;
        // Advancing needs both a command and at least 1 mm of real travel; Advance uses it to
        // choose between running the phase on distance and running it on time.
        bool advancing = capsuleCommand > .01f && capsuleTravelled >= .001f;
        // Contacts, ground count and support height are rebuilt from scratch for every pose.
        contacts = GroundContacts = 0;
        SupportHeight = 0f;
        float low = float.PositiveInfinity, high = float.NegativeInfinity;
        for (int leg = 0; leg < 4; leg++)
        {
            ref ObruchnikCapsuleFootPhase phase = ref capsulePhases[leg];
            var rigLeg = Rig.legs[leg];
            Matrix4x4 live = capsuleLiveFeet[leg];
            bool stance = (motion.contacts[frame] & 1 << leg) != 0;
            phase.ObserveStance(stance);
            if (phase.InFlight)
            {
                // A finished step moves the anchor to its target and increments the plant serial,
                // which makes any rescue receipt for that leg stale.
                if (phase.Advance(capsuleTravelled, capsuleDeltaTime, advancing))
                {
                    anchors[leg] = capsuleTarget[leg];
                    anchorSoles[leg] = capsuleTargetSole[leg];
                    planted[leg] = true;
                    plantSerial[leg]++;
                }
            }
            else if (dropSupportMask >= 0 && (dropSupportMask & 1 << leg) == 0 && dropLandingAttempts < 8 &&
                !CapsuleSoleTouches(leg, live * rigLeg.footOffset))
            {
                // At most eight landings are tried per drop, so a foot over the edge does not
                // probe on every frame.
                dropLandingAttempts++;
                if (StartDropLanding(leg, live)) planted[leg] = false;
            }
            else if (!stance && phase.CanBegin && StartCapsuleStep(leg, frame, live, recapture))
            {
                planted[leg] = false;
            }
            if (!phase.InFlight && !planted[leg])
            {
                // A foot neither planted nor stepping (on entering the gait, or after a rejected
                // step) is grounded near where it is, within the height change a step may take.
                // Without ground it follows the clip until one of its steps lands.
                Quaternion sole = (live * rigLeg.footOffset).rotation;
                // The ground must lie within 0.6 m of the root height in terrain mode, or within
                // 0.12 m elsewhere; otherwise the foot takes the clip pose and is not counted as a
                // contact.
                if (!FindGround(leg, live.GetColumn(3), sole, out Vector3 floor, out float height) ||
                    Mathf.Abs(height - transform.position.y) > (TerrainMode ? .6f : .12f))
                {
                    Matrix4x4 clip = desiredMap * authored[rigLeg.foot];
                    points[leg] = clip.GetColumn(3);
                    soles[leg] = (clip * rigLeg.footOffset).rotation;
                    continue;
                }
                anchors[leg] = floor;
                anchorSoles[leg] = sole;
                planted[leg] = true;
                plantSerial[leg]++;
            }
            if (phase.InFlight)
            {
                float progress = phase.Progress;
                Vector3 from = capsuleFrom[leg], to = capsuleTarget[leg];
                if (TerrainMode && dropSupportMask < 0)
                {
                    // As in TraversalFeet: the foot crosses only between 20% and 80% of the
                    // phase, rising to the tread apex in the first quarter and settling in the
                    // last, so it clears the riser.
                    points[leg] = Vector3.Lerp(from, to, Mathf.SmoothStep(0f, 1f, (progress - .2f) / .6f));
                    points[leg].y = progress < .25f
                        ? Mathf.Lerp(from.y, capsuleTreadApex[leg], Mathf.SmoothStep(0f, 1f, progress / .25f))
                        : progress > .75f
                            ? Mathf.Lerp(capsuleTreadApex[leg], to.y, Mathf.SmoothStep(0f, 1f, (progress - .75f) / .25f))
                            : capsuleTreadApex[leg];
                }
                else
                {
                    // A drop landing only comes down; other steps take the phase's arc.
                    points[leg] = Vector3.Lerp(from, to, progress) +
                        Vector3.up * (dropSupportMask < 0 ? ObruchnikCapsuleFootPhase.Lift(progress) : 0f);
                }
                // The sole turns smoothly over the whole phase, independently of the horizontal
                // crossing window.
                soles[leg] = Quaternion.Slerp(capsuleFromSole[leg], capsuleTargetSole[leg],
                    Mathf.SmoothStep(0f, 1f, progress));
                continue;
            }
            // Only planted feet reach this point; they hold their anchor and contribute to
            // contacts and support height.
            points[leg] = anchors[leg];
            soles[leg] = anchorSoles[leg];
            contacts |= 1 << leg;
            GroundContacts++;
            // Ground's height: 0.111 below the foot target.
            float support = anchors[leg].y - .111f;
            SupportHeight += support;
            low = Mathf.Min(low, support);
            high = Mathf.Max(high, support);
        }
        // Planted feet more than 4 cm apart in height stand on steps, as in Present.
        OnSteps = high - low > .04f;
        // On steps in terrain mode the body crouches by the treads' spread, at most 8 cm and at
        // 0.25 m/s, so the hips stay low enough for the lower feet. LimitSupportHeight keeps it
        // above the lowest anchor.
        capsuleStairCrouch = Mathf.MoveTowards(capsuleStairCrouch,
            TerrainMode && OnSteps ? Mathf.Min(.08f, high - low) : 0f, capsuleDeltaTime * .25f);
        // Support height is the mean planted support minus the crouch; for example, supports 0.00
        // and 0.06 average 0.03 with a 0.06 spread, and at dt 0.02 the crouch approaches 0.06 by
        // 0.005 per pose.
        if (GroundContacts > 0)
        {
            SupportHeight = SupportHeight / GroundContacts - capsuleStairCrouch;
            LimitSupportHeight();
        }
        string fail;
        bool reached;
        // The rig's clearance and pitch settings are restored in finally, so a throw or a
        // non-terrain pass leaves them as they were.
        var previousClearance = Rig.AuthoredLegClearance;
        bool previousPitch = Rig.PreferAuthoredPitch;
        try
        {
            if (TerrainMode)
            {
                // On stairs the legs are solved against the captured treads with the authored
                // pitch preferred, as TryCapsuleTread fitted them.
                Rig.AuthoredLegClearance = stairHingeClearance ??
                    (stairHingeClearance = StairHingeClear);
                Rig.PreferAuthoredPitch = true;
            }
            // As Present poses a capsule body: feet corrected, a foot out of reach left on its
            // link, and 6 mm allowed to the skin.
            reached = Rig.PoseAuthored(authored, points, soles, true, out fail, true, true) && guard.Clear(0.006f);
        }
        finally
        {
            Rig.PreferAuthoredPitch = previousPitch;
            Rig.AuthoredLegClearance = previousClearance;
        }
        if (!reached)
        {
            // Rejection restores every saved value, including the drop attempt count, so attempts
            // spent during a rejected pose are undone.
            RejectedPoses++;
            LastFailure = (fail ?? guard.LastFailure) + " motion=" + MotionName + " t=" + AuthoredTime.ToString();
            for (int i = 0; i < table.Length; i++)
            {
                table[i].bone.localPosition = savedPositions[i];
                table[i].bone.localRotation = savedRotations[i];
            }
            Array.Copy(savedAnchors, anchors, 4);
            Array.Copy(savedAnchorSoles, anchorSoles, 4);
            Array.Copy(savedPlanted, planted, 4);
            Array.Copy(savedPlantSerial, plantSerial, 4);
            savedPhases.CopyTo(capsulePhases);
            contacts = savedContacts;
            GroundContacts = savedGrounded;
            SupportHeight = savedSupport;
            OnSteps = savedSteps;
            capsuleStairCrouch = savedCrouch;
            dropLandingAttempts = savedAttempts;
            if (nativeSnapshot != null) { Array.Copy(savedNativePose, nativeSnapshot, savedNativePose.Length); }
            // Later queries in this step see the rolled-back body.
            Physics.SyncTransforms();
            PoseRejected?.Invoke(LastFailure);
            return false;
        }
        // After commit, each walker foot takes the posed point and sole. A foot is marked swing
        // when it is not in contacts, which covers feet in flight and feet following the clip.
        Rig.Commit();
        for (int i = 0; i < 4; i++)
        {
            var walkerFoot = bridge.poses.walker.feet[i];
            walkerFoot.position = points[i];
            walkerFoot.rotation = soles[i];
            walkerFoot.swing = (contacts & 1 << i) == 0;
            bridge.poses.walker.feet[i] = walkerFoot;
        }
        return true;
    }

    private bool CapsuleSoleTouches(int leg, Matrix4x4 sole)
    {
        // Every sole offset is cast from 6 cm above down 12 cm and must hit a surface with normal
        // y of at least 0.8 within 12 mm of the sole point; one miss means the foot does not
        // touch. A leg with no sole offsets counts as touching.
        foreach (Vector3 soleOffset in Rig.legs[leg].soleOffsets)
        {
            Vector3 point = sole.MultiplyPoint3x4(soleOffset);
            if (!Physics.Raycast(point + Vector3.up * .06f, Vector3.down,
                    out RaycastHit hit, .12f, bridge.poses.walker.groundMask,
                    QueryTriggerInteraction.Ignore) ||
                hit.normal.y < .8f ||
                Mathf.Abs(hit.point.y - point.y) > .012f)
            {
                return false;
            }
        }
        return true;
    }

    private bool StartDropLanding(int leg, Matrix4x4 actual)
    {
        var rigLeg = Rig.legs[leg];
        Vector3 foot = actual.GetColumn(3);
        // The landing sole faces the body's horizontal forward rather than the foot's current
        // rotation.
        Quaternion sole = Quaternion.LookRotation(
            Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized) *
            rigLeg.soleBasis;
        CapsuleLandingProbes++;
        // The ground must lie within 0.12 m of the root height, and the phase must accept a 0.15 m
        // stride after stance is observed.
        if (!Ground(leg, foot, sole, out Vector3 target, out float height) ||
            Mathf.Abs(height - transform.position.y) > .12f) return false;
        ref ObruchnikCapsuleFootPhase phase = ref capsulePhases[leg];
        phase.ObserveStance(true);
        if (!phase.Begin(.15f)) return false;
        // The start is raised to at least the target height and no lift arc is added for drop
        // landings, so the foot only comes down or stays level; a foot below the target starts
        // with the target sole.
        capsuleFrom[leg] = new Vector3(foot.x, Mathf.Max(foot.y, target.y), foot.z);
        capsuleFromSole[leg] = foot.y < target.y
            ? sole : (actual * rigLeg.footOffset).rotation;
        capsuleTarget[leg] = target;
        capsuleTargetSole[leg] = sole;
        return true;
    }

    private bool StairHingeClear(int leg, Matrix4x4 upper, Matrix4x4 middle,
        Matrix4x4 lower)
    {
        // Checks the three links of a leg, starting with the link that failed last time; for
        // example, firstStairLink 2 tests links 2, 0, 1. The failing link is stored so the next
        // call tests it first.
        if (hingeWorldOverflow) return false;
        MeshCollider reserve = bridge.poses.walker.guard.protectedVolume;
        int first = firstStairLink[leg];
        for (int step = 0; step < 3; step++)
        {
            int link = (first + step) % 3;
            MeshCollider hull = passageLegHulls[leg, link];
            if (!hull) continue;
            Matrix4x4 segment = link == 0 ? upper : link == 1 ? middle : lower;
            Matrix4x4 pose = segment * passageLegOffsets[leg, link];
            Vector3 position = pose.GetColumn(3);
            Quaternion rotation = pose.rotation;
            Bounds bounds = HingeBounds(leg, link, position, rotation);
            // A link fails if its bounds meet the reserve and the reserve blocks it, or if the
            // world check fails.
            if ((reserve && bounds.Intersects(stairReserveBounds) &&
                    StairReserveBlocked(leg, link, hull, position, rotation, reserve)) ||
                !HingeLinkWorldClear(leg, link, hull, position, rotation, bounds, true))
            {
                firstStairLink[leg] = link;
                return false;
            }
        }
        return true;
    }

    private bool StairReserveBlocked(int leg, int link, MeshCollider hull,
        Vector3 position, Quaternion rotation, MeshCollider reserve)
    {
        // Two cached overlaps per link let a pose close to a known blocked pose fail without a
        // physics query.
        float radius = hingeLinkRadius[leg, link];
        if (stairOverlaps[leg, link, 0].StillBlocked(position, rotation, radius) ||
            stairOverlaps[leg, link, 1].StillBlocked(position, rotation, radius))
        {
            return true;
        }
        float tolerance = stairProtectedTolerance[leg, link];
        // Penetration at or under the link's tolerance is not a block.
        if (!Physics.ComputePenetration(hull, position, rotation, reserve,
                stairReservePose.Position, stairReservePose.Rotation,
                out _, out float depth) ||
            depth <= tolerance) return false;
        if (hull.convex && reserve.convex)
        {
            // For convex pairs, half the excess depth minus 2 mm is cached as the margin; depth
            // 0.02 with tolerance 0.01 gives 0.003. The two slots alternate, so the newest pose
            // replaces the older one.
            float margin = (depth - tolerance) * .5f - .002f;
            if (margin > 0f)
            {
                int slot = nextStairOverlap[leg, link];
                stairOverlaps[leg, link, slot] = new StairOverlap
                {
                    position = position,
                    rotation = rotation,
                    margin = margin
                };
                nextStairOverlap[leg, link] = 1 - slot;
            }
        }
        // The link is blocked whenever penetration exceeded tolerance, even when no overlap was
        // cached.
        return true;
    }

    private bool StartCapsuleStep(int leg, int frame, Matrix4x4 actual, bool recapture)
    {
        // A negative landing means the leg has no landing frame ahead in the contacts table, so no
        // step starts.
        int landing = ObruchnikCapsuleFootPhase.LandingFrame(
            motion.contacts, frame, 1 << leg);
        if (landing < 0) return false;
        int frames = motion.times.Length - 1;
        int landingFrame = landing % frames;
        // A landing index at or past frames belongs to the next loop, so a duration is added; for
        // example, landing time 0.2, duration 1.0 and AuthoredTime 0.9 leave 0.3 s, and at speed
        // 1.5 the stride is 0.45 m.
        float remaining = motion.times[landingFrame] +
            (landing >= frames ? motion.duration : 0f) - AuthoredTime;
        float stride = Mathf.Max(.001f, remaining * motion.speed);
        if (!capsulePhases[leg].Begin(stride)) return false;
        var rigLeg = Rig.legs[leg];
        // A planted foot steps from its anchor, any other foot from its live position.
        Vector3 from = planted[leg] ? anchors[leg] : (Vector3)actual.GetColumn(3);
        Vector3 heading = CapsulePassage
            ? PassageAxis
            : Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
        Quaternion sole = Quaternion.LookRotation(heading) * rigLeg.soleBasis;
        // The clip's landing-frame foot is placed in world space and pushed ahead along the travel
        // direction by the stride.
        Vector3 desired = transform.TransformPoint(
            motion.feet[landingFrame * 4 + leg]) + capsuleTravelDirection * stride;
        if (CapsulePassage)
        {
            desired = NarrowPlacement(leg, desired, sole);
        }
        else if (FurnitureFold)
        {
            desired = LimitPassageFootWidth(leg, desired, sole);
        }
        else if (TerrainMode)
        {
            // In terrain the target starts below the hip at root height: rear legs move 55% of the
            // way toward the root horizontally, and front legs move 0.24 m along travel.
            Vector3 travel = traversalDirection.sqrMagnitude > .5f
                ? traversalDirection : heading;
            sole = Quaternion.LookRotation(travel) * rigLeg.soleBasis;
            Matrix4x4 hip = transform.localToWorldMatrix * Rig.nativeToLocal *
                authored[rigLeg.hip];
            desired = hip.GetColumn(3);
            desired.y = transform.position.y;
            Vector3 inward = Vector3.ProjectOnPlane(
                transform.position - desired, Vector3.up);
            bool rear = rigLeg.hipRestUnity.z < 0f;
            desired += rear ? inward * .55f : travel * .24f;
            // Recapture steps from the current foot toward the root, by at most 0.12 m.
            if (recapture)
            {
                desired = Vector3.MoveTowards(
                    new Vector3(from.x, transform.position.y, from.z),
                    transform.position, .12f);
            }
            if (terrainLaneKnown)
            {
                // For example, with CycleStance 0.2 and an offset of 0.3, the target shifts by
                // -0.1 back onto the lane edge.
                Vector3 side = Vector3.Cross(Vector3.up, travel);
                float offset = Vector3.Dot(desired - terrainLanePoint, side);
                // The lateral offset from the lane is clamped to ±CycleStance.
                desired += side * (Mathf.Clamp(offset, -CycleStance, CycleStance) - offset);
            }
        }
        CapsuleLandingProbes++;
        Vector3 target;
        float height;
        // Terrain targets must fit a tread within 0.6 m of the root; other targets need ground
        // within 0.12 m.
        if (!(TerrainMode
                ? TryCapsuleTread(leg, desired, sole, out target, out height)
                : Ground(leg, desired, sole, out target, out height)) ||
            Mathf.Abs(height - transform.position.y) > (TerrainMode ? .6f : .12f))
        {
            capsulePhases[leg].Reject();
            CapsuleFootRejects++;
            return false;
        }
        capsuleFrom[leg] = from;
        capsuleFromSole[leg] = planted[leg]
            ? anchorSoles[leg] : (actual * rigLeg.footOffset).rotation;
        capsuleTarget[leg] = target;
        capsuleTargetSole[leg] = sole;
        if (TerrainMode)
        {
            // The apex is 9 cm above the higher of the ground under the start and the target;
            // without ground under the start, the target height is used. A recapture keeps it no
            // lower than the starting foot.
            Vector3 below = new Vector3(from.x, transform.position.y, from.z);
            float start = Ground(leg, below, sole, out Vector3 floor, out _)
                ? floor.y : target.y;
            capsuleTreadApex[leg] = Mathf.Max(start, target.y) + .09f;
            if (recapture)
            {
                capsuleTreadApex[leg] = Mathf.Max(capsuleTreadApex[leg], from.y);
            }
        }
        return true;
    }

    private bool TryCapsuleTread(int leg, Vector3 desired, Quaternion sole,
        out Vector3 target, out float height)
    {
        // Each footing offset is tried along traversalDirection; a candidate needs ground within
        // 0.6 m of the root and must be reachable. The first one that fits is returned, and the
        // search stops after three reachable candidates fail to fit.
        Matrix4x4 rootToWorld = transform.localToWorldMatrix * Rig.nativeToLocal;
        float rootHeight = transform.position.y;
        var previousClearance = Rig.AuthoredLegClearance;
        bool previousPitch = Rig.PreferAuthoredPitch;
        // The stair clearance is installed only for the duration of the search, and finally
        // restores the rig settings on every return.
        Rig.AuthoredLegClearance = stairHingeClearance ??
            (stairHingeClearance = StairHingeClear);
        Rig.PreferAuthoredPitch = true;
        try
        {
            int reachable = 0;
            foreach (float offset in footingOffsets)
            {
                if (!Ground(leg, desired + traversalDirection * offset, sole,
                        out target, out height) ||
                    Mathf.Abs(height - rootHeight) > .6f ||
                    !Rig.CanReachCapsuleTread(leg, authored, rootToWorld, target))
                {
                    continue;
                }
                if (Rig.FitsCapsuleTread(leg, authored, rootToWorld, target)) return true;
                if (++reachable == 3) break;
            }
        }
        finally
        {
            Rig.PreferAuthoredPitch = previousPitch;
            Rig.AuthoredLegClearance = previousClearance;
        }
        // On failure the outputs fall back to the desired point and zero height; callers act only
        // on the false result.
        target = desired;
        height = 0f;
        return false;
    }

    /// <summary>
    /// The compact travel speed is CycleStance in clearance mode and 0.35 otherwise.
    /// </summary>
    internal float CompactTravelSpeed => clearanceMode ? CycleStance : .35f;

    internal bool StablePassageObstacle(Collider obstacle)
    {
        // A stable obstacle is a solid collider that does not belong to the walker's body, is
        // static or kinematic, and is not a player.
        return obstacle && !obstacle.isTrigger &&
            obstacle.attachedRigidbody != bridge.poses.body &&
            (!obstacle.attachedRigidbody || obstacle.attachedRigidbody.isKinematic) &&
            !ObruchnikDamageBoundary.Player(obstacle);
    }

    internal bool FoldBesideObstacle(Collider obstacle)
    {
        // Folds only beside a stable obstacle whose top rises more than 4 cm above the root, and
        // only when initialized and not compact. The distance is re-derived from clip time, with
        // the speed floored at 0.01, or 1 without motion, so the stride continues.
        if (!Initialized || CompactMode || !StablePassageObstacle(obstacle) ||
            obstacle.bounds.max.y <= transform.position.y + .04f) return false;
        EnterFurnitureFold();
        virtualDistance = distance = AuthoredTime *
            Mathf.Max(.01f, motion?.speed ?? 1f) * StrideScale;
        Array.Clear(flight, 0, 4);
        return true;
    }

    private void EnterFurnitureFold()
    {
        // Both modes are set together, and the clearance timestamp is taken so the mode's age is
        // measured from now.
        clearanceMode = NarrowMode = true;
        clearanceSince = Time.timeAsDouble;
        UpdateFurnitureFootFrame(transform.rotation);
        portalDepth = 1f;
        PassageWidth = 1.75f;
        RefreshFurnitureWalls();
        // Any body foot swing planned before the mode change is invalidated.
        InvalidateBodyFootSwing("furniture-mode-change");
    }

    private void UpdateFurnitureFootFrame(Quaternion heading)
    {
        Vector3 forward = Vector3.ProjectOnPlane(heading * Vector3.forward, Vector3.up);
        // A nearly vertical heading has almost no horizontal part, so the previous direction is
        // kept.
        if (forward.sqrMagnitude > .001f) portalDirection = forward.normalized;
        portalPoint = transform.position;
    }

    private void RefreshFurnitureWalls()
    {
        clearanceSurveyPosition = transform.position;
        passageWalls.Clear();
        // The box spans from 0.04 to 2.96 m above the root and 2 m to each side; results beyond
        // the clearanceNearby buffer length are not seen.
        int count = Physics.OverlapBoxNonAlloc(
            transform.position + Vector3.up * 1.5f,
            new Vector3(2f, 1.46f, 2f), clearanceNearby, Quaternion.identity,
            bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider nearby = clearanceNearby[i];
            // Only stable obstacles rising more than 4 cm above the root become walls, each stored
            // with its bounds at survey time.
            if (StablePassageObstacle(nearby) &&
                nearby.bounds.max.y > transform.position.y + .04f)
            {
                passageWalls.Add((nearby, nearby.bounds));
            }
        }
    }
}
