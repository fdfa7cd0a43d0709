/*
 * Drives a four-legged rig through a fixed-phase stride cycle and the retries and measurements
 * around it. CaptureStrideCycleStand records a still, four-contact pose, and SelectStrideCycle
 * needs that record before it can check the live feet against the cycle and commit origin, axis,
 * length and per-leg phases. Each later step, StageStrideCycle turns distance travelled along that
 * axis into grounded foot targets, pushing them outward past a shelter collider when needed. Other
 * members retry rejected terrain poses out of the shared correctionTrials budget, measure a walled
 * lane by raycasts to steer toward its centre, keep short-lived step contacts and look for a
 * passage standing pose.
 */
using System;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Obruchnik.Runtime
{
public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// Overwrites the reference stand only while the rig stands still on all four contacts in the
    /// rear-inset stance, so an earlier capture survives any step that fails the gate. Per leg it
    /// keeps the foot translation and the sole rotation in rig-local space, which SelectStrideCycle
    /// later rotates onto the travel axis.
    /// </summary>
    private void CaptureStrideCycleStand()
    {
        if (!rearInsetStanding || CompactMode || moving || Turning || freePursuit || GroundContacts != 4) return;
        // The buffer is reallocated only when it is missing or the bone count has changed, so
        // repeated captures reuse it.
        if (strideCycleStand == null || strideCycleStand.Length != Rig.NativeWorld.Length) strideCycleStand = new Matrix4x4[Rig.NativeWorld.Length];
        Array.Copy(Rig.NativeWorld, strideCycleStand, strideCycleStand.Length);
        for (int leg = 0; leg < 4; leg++)
        {
            Technical.ObruchnikTerrainRig.Leg support = Rig.legs[leg];
            Matrix4x4 foot = Rig.nativeToLocal * strideCycleStand[support.foot];
            strideCycleHome[leg] = foot.GetColumn(3);
            strideCycleSoles[leg] = (foot * support.footOffset).rotation;
        }
    }

    /// <summary>
    /// Returns the leg's start phase as a fraction of the cycle. With no placement leg it gives a
    /// diagonal gait: right front (x&gt;0, z&gt;0) 0, left front 0.5, right rear 0.5+0.07=0.57,
    /// left rear 0+0.07=0.07, so rear legs lag their diagonal partner slightly.
    /// </summary>
    private float CycleLegOffset(int leg, int placementLeg)
    {
        Vector3 rest = Rig.legs[leg].rest;
        // With a placement leg, rear legs on its side start at 0 and opposite rear legs at 0.5,
        // while front legs sit a quarter cycle later (0.25 same side, 0.75 opposite). A leg with
        // rest.x of 0 is never counted as on the same side.
        if (placementLeg >= 0)
        {
            bool sameSide = rest.x * Rig.legs[placementLeg].rest.x > 0f;
            if (rest.z > 0f) return sameSide ? 0.25f : 0.75f;
            return sameSide ? 0f : 0.50f;
        }
        return ((rest.x * rest.z > 0f) ? 0f : 0.50f) + ((rest.z < 0f) ? 0.07f : 0f);
    }

    // One stationary extended reach and one return under constant speed. On passage softs the
    // extension is kept short, and a single leg may take a walk-reposition step into it (see the
    // caller): two short steps instead of one long step, so neither faults the contract.
    private void SelectStrideCycle(bool requested, int checkedPlacementLeg = -1, int priorityLeg = -1)
    {
        // In narrow mode the cycle runs along the portal direction instead of the traversal
        // direction.
        Vector3 forward = NarrowMode ? portalDirection : traversalDirection;
        // Entry needs a captured stand, no terrain or clearance mode, the retry delay to have
        // passed, the body facing within about 14 degrees of the travel axis (cos 0.97), and any
        // combat controller to leave the legs to navigation.
        bool eligible = requested && strideCycleStand != null && !TerrainMode && !clearanceMode
            && Time.timeAsDouble >= strideCycleRetryAt
            && Vector3.Dot(transform.forward, forward) > 0.97f
            && (!bridge.combat || bridge.combat.MotionControl == CombatMotionControl.Navigation
                || bridge.combat.MotionControl == CombatMotionControl.ArmsOverGait);
        // An active cycle is left untouched while it stays eligible and its axis is within about
        // 10 degrees (cos 0.985) of the current direction. Otherwise it is ended as not rejected.
        // Eligibility was computed before that, so a new cycle can start in the same call despite
        // the retry delay EndStrideCycle sets.
        if (strideCycleActive)
        {
            if (eligible && Vector3.Dot(forward, strideCycleAxis) > 0.985f) return;
            EndStrideCycle(false);
        }
        // StrideCycleEntryFailure and StrideCycleEntryLeg report why entry stopped: "eligibility",
        // "support" or "correction" with the offending leg, or null and -1 on success.
        if (!eligible)
        {
            StrideCycleEntryFailure = "eligibility";
            StrideCycleEntryLeg = -1;
            return;
        }
        bool compact = NarrowMode && PassageWidth < 2.4f;
        Quaternion facing = Quaternion.LookRotation(forward);
        // A checked placement fixes the stance fraction at 0.78. In compact passages the stride
        // shrinks to 0.54 m with a placement leg and 0.44 m without.
        float stance = checkedPlacementLeg >= 0 ? 0.78f : CycleStance;
        float stride = compact
            ? (checkedPlacementLeg >= 0 ? 0.54f : 0.44f)
            : CycleStride;
        // Shifts every leg so the priority leg starts at stance minus 0.001, the last instant
        // before its swing. With stance 0.78 its phase becomes 0.779 whatever its own offset, and
        // the other legs move by the same delay, wrapped into [0,1).
        float phaseDelay = checkedPlacementLeg >= 0 && priorityLeg >= 0 ? stance - 0.001f
            - CycleLegOffset(priorityLeg, checkedPlacementLeg) : 0f;
        Vector3 origin = transform.position;
        for (int leg = 0; leg < 4; leg++)
        {
            Matrix4x4 trackFoot = TrajectoryLiveFoot(leg);
            Vector3 point = trackFoot.GetColumn(3);
            Quaternion sole = (trackFoot * Rig.legs[leg].footOffset).rotation;
            Vector3 home = strideCycleHome[leg];
            // A 0.36 m sole held 0.1 m from going is not a walk reposition. On passage narrow spacing
            // must be read independently for the fixed placement leg and the returning leg; one shared
            // limit made deliberate short spacing become enough crossover to exhaust recovery.
            if (compact) home.x = Mathf.Clamp(home.x, -0.22f, 0.22f);
            strideCycleTrackHome[leg] = home;
            strideCyclePhase[leg] = Mathf.Repeat(CycleLegOffset(leg, checkedPlacementLeg) + phaseDelay, 1f);
            // Maps phase to a point along the axis: phase 0 sits stride*stance/2 ahead of home and
            // phase = stance the same distance behind. With stride 0.44 and stance 0.78, that is
            // +0.172 m and -0.172 m.
            Vector3 expected = origin + facing * home + forward * (stride * (stance * 0.5f - strideCyclePhase[leg]));
            // Each live foot must be groundable and lie within 0.012 m of the ground height, or
            // within the floor tolerance in compact passages. Otherwise the whole entry is refused
            // and no state is committed.
            if (!Ground(leg, point, sole, out Vector3 ground, out float height)
                || Mathf.Abs(ground.y - point.y) > (compact ? SupportRetargetFloorTolerance : 0.012f))
            {
                StrideCycleEntryFailure = "support";
                StrideCycleEntryLeg = leg;
                return;
            }
            Vector3 correction = Vector3.ProjectOnPlane(point - expected, Vector3.up);
            // The horizontal gap between the live foot and its cycle position is bounded only when
            // no placement leg is given: 0.24 m normally, 0.36 m in compact passages.
            float entryLimit = compact ? (checkedPlacementLeg >= 0 ? 0.70f : 0.36f) : 0.24f;
            if (checkedPlacementLeg < 0 && correction.sqrMagnitude > entryLimit * entryLimit)
            {
                StrideCycleEntryFailure = "correction";
                StrideCycleEntryLeg = leg;
                return;
            }
            // This horizontal offset is stored and faded out by StageStrideCycle during the first
            // cycle, so feet start where they are instead of jumping onto the cycle.
            strideCycleStartCorrection[leg] = Vector3.ProjectOnPlane(point - expected, Vector3.up);
            strideCycleEntrySoles[leg] = sole;
        }
        // Commit happens only after all four legs pass. The origin and axis fixed here are what
        // MeasuredStrideTravel measures against.
        StrideCycleEntryFailure = null;
        StrideCycleEntryLeg = -1;
        strideCyclePlacementLeg = checkedPlacementLeg;
        strideCycleOrigin = origin;
        strideCycleAxis = forward;
        strideCycleLength = stride;
        lastCheckedStrideTravel = 0f;
        strideCycleActive = true;
        StrideCycleStarts++;
    }

    /// <summary>
    /// Does nothing when no cycle is active. Ending holds off a restart for 0.25 s and starts a
    /// pose transition, and a rejected end is also counted.
    /// </summary>
    private void EndStrideCycle(bool rejected = false)
    {
        if (!strideCycleActive) return;
        if (rejected) StrideCycleRejectedPoses++;
        strideCycleActive = false;
        settlingStrideFeet = 0;
        settlingRejectedStride = false;
        strideCyclePlacementLeg = -1;
        strideCycleRetryAt = Time.timeAsDouble + 0.25;
        BeginTransition();
    }

    /// <summary>
    /// Unlike EndStrideCycle, this also drops the captured stand and the retry delay, so
    /// CaptureStrideCycleStand must succeed again before any cycle can be selected.
    /// </summary>
    private void ResetStrideCycle()
    {
        CancelTimedRearStep();
        timedRearAttempts = 0;
        timedRearFirstLanded = false;
        strideCycleActive = false;
        settlingStrideFeet = 0;
        settlingRejectedStride = false;
        strideCyclePlacementLeg = -1;
        strideCycleStand = null;
        strideCycleRetryAt = 0d;
    }

    /// <summary>
    /// Returns true with the point unchanged when there is no shelter or the foot hull is already
    /// clear. Returns false when no foot hull can be found or even 0.09 m outward is blocked.
    /// Otherwise it moves the point outward by the smallest clear distance found.
    /// </summary>
    private bool KeepFootOutsideShelter(int leg, Vector3 axis, Quaternion sole, ref Vector3 point)
    {
        Technical.ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        MeshCollider shelter = guard.protectedVolume;
        if (!shelter) return true;
        Technical.ObruchnikTerrainRig.Leg support = Rig.legs[leg];
        // The foot hull is found once per leg as the skin collider parented to the foot's binding
        // bone. It is cached with its offset from the foot bone frame.
        if (!strideFootHulls[leg])
        {
            Technical.ObruchnikTerrainRig.Binding binding = Rig.bindings[bindingForNode[support.foot]];
            foreach (MeshCollider part in guard.skin)
            {
                if (part.transform.parent != binding.bone) continue;
                strideFootHulls[leg] = part;
                strideFootOffsets[leg] = binding.offset * binding.bone.worldToLocalMatrix * part.transform.localToWorldMatrix;
                break;
            }
            if (!strideFootHulls[leg]) return false;
        }
        MeshCollider part2 = strideFootHulls[leg];
        // Builds the hull's world pose for the candidate foot: the foot placement at point and
        // sole, back through the foot offset to the bone, then on to the hull.
        Matrix4x4 pose = Matrix4x4.TRS(point, sole, support.boneScale) * support.footOffset.inverse * strideFootOffsets[leg];
        Vector3 origin = pose.GetColumn(3);
        // The foot must clear the shelter outward. Inward is structurally unavailable for the rear
        // feet (the shelter spans the body), so an inward-only correction reported contact here
        // while the foot stayed put; the rejected stride then tried to return and twisted space
        // apart. Outward only, and the foot carries that distance.
        Vector3 outward = Vector3.Cross(Vector3.up, axis) * Mathf.Sign(support.rest.x);
        // A candidate shift counts as clear when there is no penetration, or when the depth is
        // within the guard's per-hull tolerance.
        bool Clear(float metres)
        {
            if (!Physics.ComputePenetration(part2, origin + outward * metres, pose.rotation,
                shelter, shelter.transform.position, shelter.transform.rotation,
                out Vector3 _, out float depth)) return true;
            return depth <= Technical.ObruchnikTerrainSkinGuard.ProtectedTolerance(part2);
        }
        if (Clear(0f)) return true;
        // Bisection between 0 (blocked) and 0.09 m (clear): seven halvings leave a bracket of
        // 0.09/128 ≈ 0.0007 m. high always stays a clear distance, and that 0.0007 m is added as
        // margin.
        float low = 0f, high = 0.09f;
        if (!Clear(high)) return false;
        for (int i = 0; i < 7; i++)
        {
            float middle = (low + high) * 0.5f;
            if (Clear(middle)) high = middle; else low = middle;
        }
        point += outward * (high + 0.0007f);
        return true;
    }

    /// <summary>
    /// Clamped at zero, so drifting back behind the cycle origin never runs phases backwards.
    /// </summary>
    private float MeasuredStrideTravel()
    {
        return Mathf.Max(0f, Vector3.Dot(transform.position - strideCycleOrigin, strideCycleAxis));
    }

    /// <summary>
    /// Writes points, soles, planted, anchors and the contact summary for all four legs from travel
    /// along the cycle axis. On the first leg that cannot be grounded or moved clear of the
    /// shelter, it returns false with a reason; legs before it have already been written.
    /// </summary>
    private bool StageStrideCycle(out string reason)
    {
        reason = null;
        Quaternion moving = Quaternion.LookRotation(strideCycleAxis);
        // A settling foot keeps its own travelled distance: the trunk keeps advancing under it.
        float traveled = settlingStrideFeet != 0 ? settlingStrideTravel : MeasuredStrideTravel();
        // A cycle resumed from a fixed placement compresses the remaining stance of that leg-pair
        // too; otherwise the lane hands back only the contact's share and strides a quarter late.
        float stance = StrideCycleResumedFromPlacement ? 0.78f : CycleStance;
        contacts = 0;
        GroundContacts = 0;
        SupportHeight = 0f;
        for (int leg = 0; leg < 4; leg++)
        {
            float oldPhase = strideCyclePhase[leg];
            float phaseTravel = traveled;
            bool settled = false;
            // A settling foot gets extra travel toward the end of its swing. arrival is the
            // distance left before its phase wraps: with length 0.5 and total phase 1.9, that is
            // (1-0.9)*0.5 = 0.05 m. Travel is capped there, and once the candidate reaches it the
            // foot is forced to phase 0 and lands.
            if ((settlingStrideFeet & (1 << leg)) != 0)
            {
                float arrival = (1f - Mathf.Repeat(traveled / strideCycleLength + oldPhase, 1f)) * strideCycleLength;
                float candidate = settlingStrideAdvance + LandingPhaseSpeed * Time.fixedDeltaTime;
                phaseTravel += Mathf.Min(candidate, arrival);
                settled = candidate >= arrival;
            }
            float totalPhase = phaseTravel / strideCycleLength + oldPhase;
            float phase = settled ? 0f : Mathf.Repeat(totalPhase, 1f);
            // swing is 0 throughout stance and rises 0 to 1 across the airborne part. reposition
            // eases that with SmoothStep, and lift is a parabola peaking at 1 mid-swing.
            float swing = Mathf.InverseLerp(stance, 1f, phase);
            float reposition = Mathf.SmoothStep(0f, 1f, swing);
            float lift = 4f * swing * (1f - swing);
            // Rear pairs never pass each other: keep the remaining contact spacing from the
            // checked placement. At the phase seam the target reaches the home inset, so no
            // forward walk-reposition step is needed before taking the reset stride.
            if (StrideCycleResumedFromPlacement && !linkedPassageApproach && Rig.legs[leg].rest.z < 0f
                && totalPhase < 1f && leg != strideCyclePlacementLeg)
                reposition = swing < 0.2f ? swing * swing / 0.32000002f
                    : swing > 0.8f ? 1f - (1f - swing) * (1f - swing) / 0.32000002f
                    : (swing - RearStandingInset) / 0.8f;
            // During stance reposition is 0 and phaseTravel - length*phase stays constant, so the
            // foot holds still in world space. Over the swing reposition adds one stride length,
            // which matches the jump when phase wraps to 0.
            Vector3 expected = strideCycleOrigin + moving * strideCycleTrackHome[leg]
                + strideCycleAxis * (phaseTravel + strideCycleLength * (stance * 0.5f - phase + reposition));
            // The entry correction only applies before the first wrap, and it fades out as the
            // first swing progresses.
            if (totalPhase < 1f && !settled) expected += strideCycleStartCorrection[leg] * (1f - reposition);
            // The rear drives hold the reset inset; the walk-reposition step is for the fork-bound
            // legs only (doctrine), and two confined swings would fault the crossover contract.
            Vector3 rest = Rig.legs[leg].rest;
            // lift² peaks at 1 mid-swing, so those rear legs move at most 0.025 m outward on their
            // own side.
            if (StrideCycleResumedFromPlacement && leg != strideCyclePlacementLeg && rest.z < 0f)
                expected += moving * Vector3.right * (Mathf.Sign(rest.x) * 0.025f * lift * lift);
            Quaternion sole = moving * strideCycleSoles[leg];
            // During the first cycle the sole turns from its entry orientation to the cycle sole
            // as the leg repositions.
            soles[leg] = totalPhase < 1f && !settled ? Quaternion.Slerp(strideCycleEntrySoles[leg], sole, reposition) : sole;
            bool airborne = phase >= stance;
            // In fixed placement, a foot that stays planted stays exactly on its anchor. A
            // swinging foot starts from its real anchor: the gap between the anchor and the
            // reconstructed swing start fades to zero as reposition reaches 1.
            bool fixedPlacement = NarrowMode && (linkedPassageApproach || StrideCycleResumedFromPlacement);
            bool heldPlacement = fixedPlacement && !airborne && savedPlanted[leg];
            if (heldPlacement)
            {
                expected = anchors[leg];
                soles[leg] = anchorSoles[leg];
            }
            else if (fixedPlacement && airborne)
            {
                Vector3 start = expected - strideCycleAxis * (strideCycleLength * reposition);
                if (totalPhase < 1f) start += strideCycleStartCorrection[leg] * reposition;
                Vector3 offset = Vector3.ProjectOnPlane(anchors[leg] - start, Vector3.up);
                expected += offset * (1f - reposition);
            }
            if (!Ground(leg, expected, soles[leg], out Vector3 p, out float h))
            { reason = "stride-cycle-ground:" + leg; return false; }
            // Foot height above ground is 0.095*lift², so 0.095 m mid-swing and none in stance.
            Vector3 air = p + Vector3.up * (0.095f * lift * lift);
            // Only non-held fixed-placement feet are pushed out of the shelter. A shift over 1 mm
            // (squared 1e-6) is grounded again at the new spot, and the lift is applied again.
            if (fixedPlacement && !heldPlacement)
            {
                Vector3 unshifted = air;
                if (!KeepFootOutsideShelter(leg, strideCycleAxis, soles[leg], ref air))
                { reason = "stride-shelter:" + leg; return false; }
                if ((air - unshifted).sqrMagnitude > 1e-6f)
                {
                    if (!Ground(leg, air, soles[leg], out Vector3 pulled, out h))
                    { reason = "stride-shelter-ground:" + leg; return false; }
                    air = pulled + Vector3.up * (0.095f * lift * lift);
                }
            }
            points[leg] = air;
            // plantSerial increases only when a leg goes from unplanted to planted. The anchor
            // follows the planted foot every step, so held placements read the latest planted
            // position.
            planted[leg] = phase < stance;
            if (planted[leg])
            {
                if (!savedPlanted[leg]) plantSerial[leg]++;
                anchors[leg] = points[leg];
                anchorSoles[leg] = soles[leg];
                contacts |= 1 << leg;
                GroundContacts++;
                SupportHeight += h;
            }
        }
        // Averages support height over planted legs. With no contacts the divisor is 1, so
        // SupportHeight stays 0.
        SupportHeight /= Mathf.Max(1, GroundContacts);
        return true;
    }

    /// <summary>
    /// Nudges the swinging foot by 1, 2, then 3 cm along sideways, forward and up, each in both
    /// signs: up to 18 candidates, each costing one trial. The accumulated avoidance is kept within
    /// 0.12 m. Pose, pitch and bend arrays are restored before each try so trials do not stack. On
    /// success the delta joins terrainAirAvoid.
    /// </summary>
    private bool RetryTerrainAirFoot(bool correction, out string reason)
    {
        int leg = terrainSwing;
        Vector3 original = points[leg];
        // Snapshot pose AND coupling: safety only, so the steering the floor cost is restored
        // whenever no safe pose is found (side by side with the other baselines).
        Matrix4x4[] savedPose = (Matrix4x4[])authored.Clone();
        float[] savedPitch = (float[])terrainPitchCorrections.Clone();
        float[] savedBend = (float[])Rig.authoredArmBias.Clone();
        float[] savedYawBend = (float[])Rig.authoredArmYawBias.Clone();
        Vector3 sideways = Vector3.Cross(Vector3.up, traversalDirection);
        // reason starts as the guard's last failure and is overwritten by every trial
        // SafeAuthoredCore runs.
        reason = bridge.poses.walker.guard.LastFailure;
        for (int d = 1; d <= 3 && correctionTrials > 0; d++)
        for (int axis = 0; axis < 3 && correctionTrials > 0; axis++)
        for (int sign = -1; sign <= 1 && correctionTrials > 0; sign += 2)
        {
            Vector3 basis = axis == 0 ? sideways : axis == 1 ? traversalDirection : Vector3.up;
            Vector3 delta = basis * (d * 0.01f * sign);
            Vector3 candidate = terrainAirAvoid + delta;
            // Candidates skipped for size use no trial from the budget.
            if (candidate.magnitude > 0.12f) continue;
            correctionTrials--;
            Array.Copy(savedPose, authored, savedPose.Length);
            Array.Copy(savedPitch, terrainPitchCorrections, 4);
            Array.Copy(savedBend, Rig.authoredArmBias, 4);
            Array.Copy(savedYawBend, Rig.authoredArmYawBias, 4);
            points[leg] = original + delta;
            if (SafeAuthoredCore(correction, out reason))
            {
                terrainAirAvoid += delta;
                TraversalFailure = null;
                return true;
            }
        }
        // When every nudge fails, the foot and all snapshots are restored, and the original
        // targets are posed again so the rig matches them.
        points[leg] = original;
        Array.Copy(savedPose, authored, savedPose.Length);
        Array.Copy(savedPitch, terrainPitchCorrections, 4);
        Array.Copy(savedBend, Rig.authoredArmBias, 4);
        Array.Copy(savedYawBend, Rig.authoredArmYawBias, 4);
        Rig.PoseAuthored(authored, points, soles, correction, out string _, true);
        return false;
    }

    /// <summary>
    /// Keeps only the latest contact per leg, valid for 0.25 s of game time.
    /// </summary>
    public void ObserveStepContact(int leg, Collider own, Collider other, Vector3 normal)
    {
        stepContactOwn[leg] = own;
        stepContactOther[leg] = other;
        stepContactNormal[leg] = normal;
        stepContactUntil[leg] = Time.time + 0.25f;
    }

    /// <summary>
    /// Both colliders must still exist, as well as the window still being open.
    /// </summary>
    private bool HasStepContact(int leg) => Time.time <= stepContactUntil[leg] && stepContactOwn[leg] && stepContactOther[leg];

    /// <summary>
    /// Depth is measured with the leg's own collider shifted 0.018 m against the recorded normal.
    /// It is 0 when the contact expired, a collider is gone, or the shapes do not overlap.
    /// </summary>
    private float StepContactDepth(int leg)
    {
        Collider own = stepContactOwn[leg];
        Collider other = stepContactOther[leg];
        if (Time.time > stepContactUntil[leg] || !own || !other) return 0f;
        if (!Physics.ComputePenetration(
            own, own.transform.position - stepContactNormal[leg] * 0.018f, own.transform.rotation,
            other, other.transform.position, other.transform.rotation, out _, out float depth)) return 0f;
        return depth;
    }

    /// <summary>
    /// 0.0005 m of depth still counts as clear.
    /// </summary>
    private bool StepContactClear(int leg) => StepContactDepth(leg) <= 0.0005f;

    /// <summary>
    /// Passes only when every leg's recorded contact is clear.
    /// </summary>
    private bool StepContactsClear()
    {
        for (int leg = 0; leg < 4; leg++) if (!StepContactClear(leg)) return false;
        return true;
    }

    /// <summary>
    /// Returns the measured lane direction whenever a lane has ever been measured; the expiry time
    /// is not checked here.
    /// </summary>
    internal Vector3 StairFacing(Vector3 movement)
    {
        if (!terrainLaneKnown) return movement;
        return terrainLaneDirection;
    }

    // Keep a stair's own span centred over its feet. This is lateral placement inside the measured
    // edges, not a lane selection: too little side lead and the wheels land on the thin edge, while
    // too much pushes the body off the edge. The inset scales with the real distance to the leaves.
    internal Vector3 StairApproach(Vector3 movement, Vector3 target, float clearance)
    {
        // Movement whose component along the lane is under 0.4 is returned unchanged, as it is
        // when the lane leaves no room beyond the rear inset. bodyHalf example: width 2.0 and
        // clearance 0.3 give 1.0-0.3-0.07 = 0.63 m, capped at 0.43.
        if (!terrainLaneKnown || Vector3.Dot(movement, terrainLaneDirection) < 0.4f) return movement;
        Vector3 lateral = Vector3.Cross(Vector3.up, terrainLaneDirection);
        float bodyHalf = terrainLaneWidth * 0.5f - clearance - 0.07f;
        if (bodyHalf <= RearStandingInset) return movement;
        // Bound the correction by the room the body really has: on a passage-narrow stair half the
        // span is a work light, the same kind of leaf that disqualified the width, and the old 0.43
        // ceiling pointed the body into it. Only lateral room is traded for correct footing here;
        // the ceiling itself is untouched on every stair with room to spare.
        float inset = -Mathf.Clamp(Vector3.Dot(target - terrainLanePoint, lateral) * 1.8f, -1f, 1f)
            * Mathf.Min(bodyHalf, 0.43f);
        float currentOffset = Vector3.Dot(terrainLanePoint - transform.position, lateral) + inset;
        // The steering gain is 3 per metre of remaining offset, capped at 0.7 sideways against a
        // unit lane direction.
        return (terrainLaneDirection + lateral * Mathf.Clamp(currentOffset * 3f, -0.7f, 0.7f)).normalized;
    }

    /// <summary>
    /// Samples 0 to 1.2 m ahead in 0.2 m steps (1.21 keeps 1.2 despite float drift), 1.6 m above
    /// the floor. At each sample it looks for a wall facing back within about 26 degrees, trying
    /// right then left, then an opposite wall within about 11 degrees. The first pair between 1.6
    /// and 2.7 m apart sets the lane for 1.5 s.
    /// </summary>
    private Vector3 TerrainLane(Vector3 direction)
    {
        bool knownReentry = terrainLaneKnown && Vector3.Dot(direction, terrainLaneDirection) > 0.8f;
        Vector3 axis = knownReentry ? terrainLaneDirection : traversalDirection;
        Vector3 sideways = Vector3.Cross(Vector3.up, axis);
        int mask = (int)bridge.poses.solidMask;
        for (float ahead = 0f; ahead <= 1.21f; ahead += 0.2f)
        {
            Vector3 origin = transform.position + axis * ahead;
            if (!Floor(origin, out float floorY)) continue;
            origin.y = floorY + 1.6f;
            if (!Physics.Raycast(origin, sideways, out RaycastHit first, 1.6f, mask, QueryTriggerInteraction.Ignore)
                || Vector3.Dot(first.normal, -sideways) < 0.9f)
                if (!Physics.Raycast(origin, -sideways, out first, 1.6f, mask, QueryTriggerInteraction.Ignore)
                    || Vector3.Dot(first.normal, sideways) < 0.9f) continue;
            // The second ray starts back off the first wall by the distance the first ray covered
            // along its normal, then casts across toward the opposite wall.
            if (!Physics.Raycast(first.point + first.normal * Mathf.Abs(Vector3.Dot(first.point - origin, first.normal)),
                first.normal, out RaycastHit second, 1.6f, mask, QueryTriggerInteraction.Ignore)
                || Vector3.Dot(second.normal, -first.normal) < 0.98f) continue;
            float width = Vector3.Distance(first.point, second.point);
            if (width < 1.6f || width > 2.7f) continue;
            terrainLanePoint = (first.point + second.point) / 2f;
            // For opposing walls the normal difference runs across the lane, so crossing it with
            // up gives the along-lane direction, flipped to agree with the scan axis.
            terrainLaneDirection = Vector3.Cross((second.normal - first.normal).normalized, Vector3.up).normalized;
            if (Vector3.Dot(terrainLaneDirection, axis) < 0f) terrainLaneDirection = -terrainLaneDirection;
            terrainLaneUntil = Time.time + 1.5f;
            terrainLaneKnown = true;
            terrainLaneWidth = PassageWidth = width;
            break;
        }
        // Without a fresh lane or a re-entry along the known one, the input direction is returned.
        // Otherwise traversalDirection is overwritten with the lane direction.
        if (Time.time > terrainLaneUntil && !knownReentry) return direction;
        traversalDirection = terrainLaneDirection;
        sideways = Vector3.Cross(Vector3.up, traversalDirection);
        Collider chassisCollider = bridge.poses.MovementCapsule;
        // The chassis's lateral centre comes from the movement capsule's bounds, or from hull
        // vertices when there is no capsule.
        float chassisCenter = chassisCollider ? Vector3.Dot(chassisCollider.bounds.center - transform.position, sideways) : default;
        if (!chassisCollider) { MeasureProfile(sideways); chassisCenter = TerrainChassisCenter(sideways); }
        float lateral = Vector3.Dot(terrainLanePoint - sideways * chassisCenter - transform.position, sideways);
        // A gain of 10 per metre clamped to ±1: a body 0.05 m off the lane centre steers with half
        // a unit sideways.
        Vector3 correction = traversalDirection + sideways * Mathf.Clamp(lateral * 10f, -1f, 1f);
        return correction.normalized;
    }

    /// <summary>
    /// Returns the midpoint of the lateral span of every non-rib hull vertex. passageVertices must
    /// be indexed like hulls. If no vertex is visited, the two infinities sum to NaN.
    /// </summary>
    private float TerrainChassisCenter(Vector3 right)
    {
        float low = float.PositiveInfinity, high = float.NegativeInfinity;
        MeshCollider[] hulls = bridge.poses.hulls;
        for (int i = 0; i < hulls.Length; i++)
        {
            if (hulls[i].name.Contains("_Rib")) continue;
            Matrix4x4 trs = hulls[i].transform.localToWorldMatrix;
            foreach (Vector3 v in passageVertices[i])
            {
                float along = Vector3.Dot(trs.MultiplyPoint3x4(v) - transform.position, right);
                low = Mathf.Min(low, along);
                high = Mathf.Max(high, along);
            }
        }
        return (low + high) / 2f;
    }

    /// <summary>
    /// The full pose is redone first. Then each leg failing its rib self-check searches upper-leg
    /// angles, and a leftover rib conflict goes to the pair search. TraversalFailure is cleared
    /// only when the guard ends clear.
    /// </summary>
    private bool RetryTerrainSelfPose(bool correction, out string reason)
    {
        Technical.ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        // Same gate ladder as the walls: exact angles first, the smallest rounded pair after.
        Rig.PoseAuthored(authored, points, soles, correction, out string _, true);
        for (int leg = 0; leg < 4; leg++) if (!guard.RibSelfClear(leg))
        {
            Matrix4x4[] original = (Matrix4x4[])authored.Clone();
            float exact = TerrainUpperAngle(leg);
            bool found = false;
            for (int step = 1; step <= 120 && correctionTrials > 0; step++)
            {
                // Alternates around the rounded exact angle: step 1 gives +1, step 2 gives -1,
                // step 3 gives +2, out to ±60 over 120 steps. Angles outside 25 to 145 degrees are
                // skipped without costing a trial.
                float angle = Mathf.Round(exact) + ((step % 2 == 1 ? 1 : -1) * ((step + 1) / 2));
                if (angle < 25f || angle > 145f) continue;
                correctionTrials--;
                TerrainHintTrial(original, leg, angle);
                if (Rig.PoseAuthored(authored, points, soles, correction, out string _, true)
                    && guard.RibClear(leg) && guard.RibSelfClear(leg))
                {
                    AcceptTerrainHint(leg, angle, exact);
                    found = true;
                    break;
                }
            }
            // When no angle works, that leg's pose is restored and posed again before the next leg
            // is checked.
            if (!found)
            {
                Array.Copy(original, authored, authored.Length);
                Rig.PoseAuthored(authored, points, soles, correction, out string _, true);
            }
        }
        bool clear = guard.Clear();
        if (!clear && guard.RibConflict(out int ownerLeg, out int blockingLeg))
            clear = RetryTerrainPair(ownerLeg, blockingLeg, correction);
        reason = clear ? null : guard.LastFailure;
        if (clear) TraversalFailure = null;
        return clear;
    }

    /// <summary>
    /// Tries both legs at their working angles first. It then searches square rings of radius 5 to
    /// 20 degrees on a 5-degree grid around the rounded exact angles, so nearer pairs come first;
    /// the radius-5 ring has 8 pairs. Each tried pair costs a trial inside TerrainPairTrial.
    /// </summary>
    private bool RetryTerrainPair(int leg, int blocker, bool correction)
    {
        Matrix4x4[] original = (Matrix4x4[])authored.Clone();
        float legExact = TerrainUpperAngle(leg);
        float blockerExact = TerrainUpperAngle(blocker);
        float legWorking = TerrainWorkingAngle(leg);
        float blockerWorking = TerrainWorkingAngle(blocker);
        if (TerrainPairTrial(original, leg, blocker, legWorking, blockerWorking, correction))
        {
            AcceptTerrainHint(leg, legWorking, legExact);
            AcceptTerrainHint(blocker, blockerWorking, blockerExact);
            return true;
        }
        for (int radius = 5; radius <= 20 && correctionTrials > 0; radius += 5)
        for (int a = -20; a <= 20 && correctionTrials > 0; a += 5)
        for (int b = -20; b <= 20 && correctionTrials > 0; b += 5)
        {
            if (Mathf.Max(Mathf.Abs(a), Mathf.Abs(b)) != radius) continue;
            float qa = Mathf.Round(legExact) + a;
            float qb = Mathf.Round(blockerExact) + b;
            if (qa < 25f || qa > 145f || qb < 25f || qb > 145f) continue;
            if (TerrainPairTrial(original, leg, blocker, qa, qb, correction))
            {
                AcceptTerrainHint(leg, qa, legExact);
                AcceptTerrainHint(blocker, qb, blockerExact);
                return true;
            }
        }
        Array.Copy(original, authored, authored.Length);
        Rig.PoseAuthored(authored, points, soles, correction, out string _, true);
        return false;
    }

    /// <summary>
    /// Returns false without trying once the shared budget is zero. The blocker's hint is applied
    /// to a copy of the pose after the leg's hint, so the two edits stack. Success needs both legs
    /// rib-clear and self-clear and the whole guard clear.
    /// </summary>
    private bool TerrainPairTrial(Matrix4x4[] original, int leg, int blocker,
        float qa, float qb, bool correction)
    {
        if (correctionTrials == 0) return false;
        correctionTrials--;
        TerrainHintTrial(original, leg, qa);
        Matrix4x4[] edited = (Matrix4x4[])authored.Clone();
        TerrainHintTrial(edited, blocker, qb);
        Technical.ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        return Rig.PoseAuthored(authored, points, soles, correction, out string _, true)
            && guard.RibClear(leg) && guard.RibClear(blocker)
            && guard.RibSelfClear(leg) && guard.RibSelfClear(blocker) && guard.Clear();
    }

    /// <summary>
    /// Swaps the guard to the solid and support masks for the attempt; the finally block always
    /// puts them back. The current pose is tried first, then six compact walk-start layouts.
    /// Motion, weight, authored pose, points and soles are restored unless a layout is accepted.
    /// </summary>
    private bool TryPassageStanding()
    {
        ObruchnikLocomotionBank.Motion savedMotion = motion;
        float savedWeight = compactWeight;
        Matrix4x4[] savedAuthored = authored == null ? null : (Matrix4x4[])authored.Clone();
        Vector3[] savedPoints = (Vector3[])points.Clone();
        Quaternion[] savedSoles = (Quaternion[])soles.Clone();
        Technical.ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        LayerMask savedTerrainMask = guard.terrainMask;
        LayerMask savedTurningMask = guard.TurningSupportMask;
        guard.terrainMask = bridge.poses.solidMask;
        guard.TurningSupportMask = bridge.poses.supportMask;
        bool accepted = false;
        try
        {
            CaptureAuthored();
            Matrix4x4 native = transform.localToWorldMatrix * Rig.nativeToLocal;
            bool usable = true;
            for (int leg = 0; leg < 4; leg++)
            {
                Matrix4x4 foot = native * authored[Rig.legs[leg].foot];
                Vector3 original = foot.GetColumn(3);
                soles[leg] = (foot * Rig.legs[leg].footOffset).rotation;
                // Levels each sole by turning its basis up-vector onto world up, keeping its
                // heading.
                soles[leg] = Quaternion.FromToRotation(soles[leg] * (Quaternion.Inverse(Rig.legs[leg].soleBasis) * Vector3.up), Vector3.up) * soles[leg];
                // A foot whose ground lies more than 0.3 m from its posed height makes the current
                // pose unusable.
                if (!FindGround(leg, original, soles[leg], out points[leg], out _)
                    || Mathf.Abs(points[leg].y - original.y) > 0.3f) { usable = false; break; }
            }
            if (usable && FitPassagePose(out string _, false, true))
            {
                for (int leg = 0; leg < 4; leg++) { anchors[leg] = points[leg]; anchorSoles[leg] = soles[leg]; planted[leg] = true; }
                contacts = 0b1111; GroundContacts = 4;
                initialTerrainStanding = true;
                LastFailure = null; accepted = true;
                return true;
            }
            // The fallback samples the walk-start clip at time 0 at full compact weight, then
            // applies the compact pose before placing the feet.
            motion = bank.walkStart; compactWeight = 1f;
            bank.walkStart.clip.SampleAnimation(gameObject, 0f);
            CaptureAuthored();
            ApplyCompactPose(false);
            Quaternion facing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            for (int attempt = 0; attempt < 6; attempt++)
            {
                bool feetFound = true;
                // Attempts cycle the track through 0.60, 0.50 and PassageFootTrack, first at span
                // 1.05 m and then at 1.20 m, so attempt 3 is 0.60 by 1.20.
                float track = attempt % 3 == 0 ? 0.60f : attempt % 3 == 1 ? 0.50f : PassageFootTrack;
                float span = attempt < 3 ? 1.05f : 1.20f;
                for (int leg = 0; leg < 4; leg++)
                {
                    Vector3 rest = Rig.legs[leg].rest;
                    // Each foot goes to its side and end of a track-by-span rectangle in yaw-only
                    // facing, before NarrowPlacement adjusts it.
                    Vector3 expected = transform.position + facing * new Vector3(Mathf.Sign(rest.x) * track, 0f, Mathf.Sign(rest.z) * span);
                    soles[leg] = facing * Rig.legs[leg].soleBasis;
                    expected = NarrowPlacement(leg, expected, soles[leg]);
                    if (!FindGround(leg, expected, soles[leg], out points[leg], out _))
                    { feetFound = false; break; }
                }
                if (!feetFound || !FitPassagePose(out string _, false, true))
                {
                    // Only the latest failed attempt's reason is kept.
                    LastFailure = guard.LastFailure ?? "compact-standing-support";
                    continue;
                }
                for (int leg = 0; leg < 4; leg++)
                {
                    anchors[leg] = points[leg]; anchorSoles[leg] = soles[leg]; planted[leg] = true;
                }
                contacts = 0b1111;
                GroundContacts = 4;
                initialTerrainStanding = true;
                LastFailure = null;
                accepted = true;
                return true;
            }
            // All six layouts failed. The finally block puts back the saved state, while the
            // failure reason set above stays.
            return false;
        }
        finally
        {
            guard.terrainMask = savedTerrainMask;
            guard.TurningSupportMask = savedTurningMask;
            // accepted is set only just before a success return, so the finally block keeps the
            // new pose then and restores the saved one on every other exit, exceptions included.
            if (!accepted)
            {
                motion = savedMotion; compactWeight = savedWeight;
                authored = savedAuthored; points = savedPoints; soles = savedSoles;
            }
        }
    }
}
}
