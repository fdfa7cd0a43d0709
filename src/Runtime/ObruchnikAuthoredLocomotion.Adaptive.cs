/*
 * Plans an adaptive foot step on top of a mapped saved pose and decides whether the result is
 * accepted. TryAdaptiveFit calls BuildAdaptiveFeet, which rebuilds the working anchors from saved
 * arrays and keeps planted feet pinned. It also stages a release leg and may propose a swing,
 * chosen by SelectAdaptiveSwing and shaped by TryStartAdaptiveSwing. A proposed takeoff goes to
 * takeoff or trajectory staging; otherwise the pose is fitted and checked for a clear support
 * transition. Staged release values stay in separate fields, and FinishBodyAdaptiveFeet commits
 * them only on an accepted adaptive fit, while optional JSON records collect continuity
 * diagnostics.
 */
using System;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion
{
    /// <summary>
    /// Returns true only when a staging path took the step and succeeded, or when the fitted pose
    /// passes the support-transition check; reason holds the failure text of whichever step ran
    /// last.
    /// </summary>
    private bool TryAdaptiveFit(Matrix4x4 map, bool shortStep, out string reason)
    {
        // Cleared first because BuildAdaptiveFeet sets it only when it starts a new adaptive
        // swing, so a stale value would re-stage an earlier proposal.
        adaptiveProposedTakeoff = null;
        bool built = BuildAdaptiveFeet(map, shortStep, out reason);
        // The proposal is staged as a takeoff when a move or turn is requested, when progress
        // preparation is available, or when the proposed foot is not on the floor; a grounded foot
        // with no demand goes on to the ordinary fit.
        if (built && adaptiveProposedTakeoff is BodySwing takeoff &&
            (AdaptiveGroundedTakeoffDemand || BodyProgressPreparationAvailable ||
             !AdaptiveProposalStartsGrounded(takeoff)) &&
            !SuppressElectiveLandingAdvance(takeoff))
        {
            // adaptiveTakeoffHandled reports whether the moving-foot path took ownership of the
            // step, separately from whether staging succeeded.
            bool takeoffStaged = TryStageMovingFootTakeoff(takeoff,
                out adaptiveTakeoffHandled, out reason, false, false);
            // A grounded commit sends the proposal through the ordinary fit instead of trajectory
            // staging; it needs the moving route, no clearance mode, no progress preparation, a
            // start foot on the floor and no recent denial for this leg at this root.
            bool groundedCommit = !adaptiveTakeoffHandled && movingRouteEligible &&
                !clearanceMode && !BodyProgressPreparationAvailable &&
                !RecentAdaptiveFootDenial(takeoff.leg, transform.position) &&
                AdaptiveProposalStartsGrounded(takeoff);
            // Body trajectory staging is the fallback, given the same proposal; its result
            // replaces takeoffStaged.
            if (!adaptiveTakeoffHandled && !groundedCommit)
                takeoffStaged = TryStageBodyTrajectory(map, out adaptiveTakeoffHandled,
                    out reason, adaptiveProposedTakeoff);
            // Once a staging path owns the step, no continuity attempt is recorded, and the
            // repair-source flag follows whether staging succeeded.
            if (adaptiveTakeoffHandled)
            {
                adaptiveContinuityAttempts = null;
                usingBodyRepairSource = takeoffStaged;
                return takeoffStaged;
            }
        }
        // Skipped when the feet could not be built, which leaves posed false and keeps the build
        // failure in reason.
        bool posed = built && FitPassagePose(out reason, exact: true,
            preferAuthoredPitch: true);
        // Per-leg diagnostics are read only while continuity attempts are being collected.
        var attempts = adaptiveContinuityAttempts == null
            ? null
            : ReadAdaptiveContinuityLegs(map, built, posed);
        // This can be true only when posing succeeded.
        bool transitionClear = posed && BodySupportTransitionClear(out reason,
            adaptiveFit: true);
        // Marks that feet were built but the anchored fit failed the transition check.
        if (built && !transitionClear)
            adaptiveAnchoredFitRejected = true;
        // Appends one record per call while collecting, including the short-step flag and the
        // failure text.
        adaptiveContinuityAttempts?.Add(new JObject
        {
            ["short"] = shortStep,
            ["built"] = built,
            ["fit"] = posed,
            ["transition"] = transitionClear,
            ["failure"] = reason,
            ["legs"] = attempts
        });
        return transitionClear;
    }

    /// <summary>
    /// Builds four per-leg records: the saved foot position, the built target and the fitted foot,
    /// plus upper-leg pitch before the fit, as authored with the rig's per-leg offset, and after
    /// the fit. Target and fitted entries are null when that stage did not happen.
    /// </summary>
    private JArray ReadAdaptiveContinuityLegs(Matrix4x4 map, bool built, bool fit)
    {
        var legs = new JArray();
        for (int leg = 0; leg < 4; leg++)
        {
            Obruchnik.Technical.ObruchnikTerrainRig.Leg rig = Rig.legs[leg];
            legs.Add(new JObject
            {
                ["leg"] = leg,
                ["beforeFoot"] = AdaptiveContinuityPoint(
                    map.MultiplyPoint3x4((Vector3)savedNativePose[rig.foot].GetColumn(3))),
                ["targetFoot"] = built ? AdaptiveContinuityPoint(points[leg]) : null,
                ["fittedFoot"] = fit
                    ? AdaptiveContinuityPoint(map.MultiplyPoint3x4(
                          (Vector3)Rig.NativeWorld[rig.foot].GetColumn(3)))
                    : null,
                ["beforeQ1"] = AdaptiveContinuityPitch(savedNativePose, rig.hip,
                    rig.upper),
                ["preferredQ1"] = AdaptiveContinuityPitch(authored, rig.hip,
                    rig.upper) + Rig.authoredUpperPitchOffset[leg],
                ["fittedQ1"] = fit
                    ? AdaptiveContinuityPitch(Rig.NativeWorld, rig.hip, rig.upper)
                    : null
            });
        }
        return legs;
    }

    /// <summary>
    /// Stores a point as a three-number JSON array [x, y, z].
    /// </summary>
    private static JArray AdaptiveContinuityPoint(Vector3 point) =>
        new(point.x, point.y, point.z);

    /// <summary>
    /// Expresses the upper bone's local x axis in the hip's frame and returns atan2(-z, x) in
    /// degrees. A direction of (1,0,0) gives 0, and (0,0,-1) gives 90.
    /// </summary>
    private static float AdaptiveContinuityPitch(Matrix4x4[] source, int hip,
        int upper)
    {
        Vector3 direction = (source[hip].inverse * source[upper])
            .MultiplyVector(Vector3.right);
        return Mathf.Atan2(-direction.z, direction.x) * Mathf.Rad2Deg;
    }

    /// <summary>
    /// Runs the guard check with the pursuit support mask cleared, so pursuit supports are ignored.
    /// The finally block restores the previous mask even if Clear throws.
    /// </summary>
    private bool AdaptiveCurrentPoseClear(out string reason)
    {
        var guard = bridge.poses.walker.guard;
        var previousMask = guard.PursuitSupportMask;
        try
        {
            guard.PursuitSupportMask = default;
            if (guard.Clear()) { reason = null; return true; }
            reason = "adaptive-transition:current:" + guard.LastFailure;
            return false;
        }
        finally { guard.PursuitSupportMask = previousMask; }
    }

    /// <summary>
    /// Rebuilds the working foot state from saved copies, so each call starts from the same
    /// baseline. It then advances the pending swing and recounts ground contacts. It fails only
    /// when a chosen adaptive swing cannot start on a full step, or when a finishing swing lands
    /// off the floor.
    /// </summary>
    private bool BuildAdaptiveFeet(Matrix4x4 map, bool shortStep, out string reason)
    {
        // The four working arrays, one slot per leg, are overwritten from their saved copies.
        Array.Copy(savedAnchors, anchors, 4);
        Array.Copy(savedAnchorSoles, anchorSoles, 4);
        Array.Copy(savedPlanted, planted, 4);
        Array.Copy(savedPlantSerial, plantSerial, 4);
        // The pending swing starts as a copy of the committed one; pendingBodySeed is set while
        // the feet have never been seeded.
        pendingBodySwing = bodySwing;
        pendingBodySeed = !bodyFeetSeeded;
        // Release state is only staged here, and FinishBodyAdaptiveFeet commits it on acceptance.
        stagedAdaptiveReleaseLeg = adaptiveReleaseLeg;
        stagedAdaptiveReleaseOrigin = adaptiveReleaseOrigin;
        stagedAdaptiveReleaseAt = adaptiveReleaseAt;

        int constrained = 0;
        for (int leg = 0; leg < 4; leg++)
        {
            // Each foot's default target is its saved native pose carried through map; the sole
            // orientation includes the leg's foot offset.
            Matrix4x4 foot = map * savedNativePose[Rig.legs[leg].foot];
            points[leg] = foot.GetColumn(3);
            soles[leg] = (foot * Rig.legs[leg].footOffset).rotation;
            // When seeding, a foot counts as planted only when the ground found under it lies
            // within SupportRetargetFloorTolerance of its height, and it is then anchored where it
            // stands.
            if (pendingBodySeed)
            {
                planted[leg] = Ground(leg, points[leg], soles[leg], out Vector3 realized, out _)
                    && Mathf.Abs(realized.y - points[leg].y) < SupportRetargetFloorTolerance;
                if (planted[leg])
                {
                    anchors[leg] = points[leg];
                    anchorSoles[leg] = soles[leg];
                }
            }
            // A planted foot keeps its anchor only while the ground under that anchor stays within
            // tolerance; otherwise it is unplanted and keeps the mapped target. Kept anchors
            // override the mapped point and are counted as constrained.
            if (planted[leg])
            {
                if (!Ground(leg, anchors[leg], anchorSoles[leg], out Vector3 retained, out _) ||
                    Mathf.Abs(retained.y - anchors[leg].y) > SupportRetargetFloorTolerance)
                    planted[leg] = false;
                else
                {
                    points[leg] = anchors[leg];
                    soles[leg] = anchorSoles[leg];
                    constrained++;
                }
            }
        }
        // With no release staged, the first unplanted leg that is not swinging and whose bit in
        // adaptiveReleaseSpent is clear becomes the staged release, stamped with its current point
        // and time.
        if (stagedAdaptiveReleaseLeg < 0)
            for (int leg = 0; leg < 4; leg++)
                if (!planted[leg] && leg != pendingBodySwing.leg &&
                    (adaptiveReleaseSpent & (1 << leg)) == 0)
                {
                    stagedAdaptiveReleaseLeg = leg;
                    stagedAdaptiveReleaseOrigin = points[leg];
                    stagedAdaptiveReleaseAt = Time.timeAsDouble;
                    break;
                }

        Vector3 root = transform.position;
        Quaternion frame = Quaternion.LookRotation(portalDirection);
        Vector3 lead = shortStep ? bodyFootLead * 0.5f : bodyFootLead;
        // A new adaptive swing is considered only when no swing is pending and body progress is
        // not advancing.
        if (pendingBodySwing.leg < 0 && !BodyProgressAdvancing)
        {
            int adaptive = SelectAdaptiveSwing(map, root, frame, constrained);
            bool stagedAdaptive = adaptive >= 0 &&
                TryStartAdaptiveSwing(map, adaptive, root, frame, lead, shortStep);
            // If a leg was chosen but could not start, a full step fails with the failure text
            // TryStartAdaptiveSwing left, while a short step carries on without a swing.
            if (adaptive >= 0 && !stagedAdaptive && !shortStep)
            {
                reason = BodyAdaptiveFailure;
                return false;
            }
            // A started swing becomes the takeoff proposal, and the pending swing is reset to the
            // committed one so the proposal does not advance in this call.
            if (stagedAdaptive)
            {
                adaptiveProposedTakeoff = pendingBodySwing;
                pendingBodySwing = bodySwing;
            }
        }
        if (pendingBodySwing.leg >= 0)
        {
            int leg = pendingBodySwing.leg;
            // Swing time advances by bodyFootDeltaTime, at half rate on a short step, and is
            // capped at 0.2. With a delta of 0.05 on a short step, elapsed 0.19 becomes min(0.2,
            // 0.215) = 0.2, so the foot lands this call.
            pendingBodySwing.elapsed = Mathf.Min(0.2f,
                pendingBodySwing.elapsed +
                bodyFootDeltaTime * (shortStep ? 0.5f : 1));
            SetBodySwingSample(pendingBodySwing.elapsed);
            // Landing requires ground within .012 of the swung point. On success the foot is
            // anchored, its plant serial is bumped, a matching staged release is cleared and the
            // swing ends.
            if (pendingBodySwing.elapsed >= 0.2f)
            {
                if (!Ground(leg, points[leg], soles[leg], out Vector3 landing, out _) ||
                    Mathf.Abs(landing.y - points[leg].y) > .012f)
                {
                    reason = "adaptive-landing-floor:" + leg;
                    return false;
                }
                anchors[leg] = points[leg];
                anchorSoles[leg] = soles[leg];
                planted[leg] = true;
                ++plantSerial[leg];
                if (stagedAdaptiveReleaseLeg == leg)
                    stagedAdaptiveReleaseLeg = -1;
                pendingBodySwing.leg = -1;
            }
        }
        // Contacts, their count and the mean support height are rebuilt from planted feet that
        // still find ground; with no contacts the height stays 0.
        contacts = GroundContacts = 0;
        SupportHeight = 0;
        for (int leg = 0; leg < 4; leg++)
        {
            if (!planted[leg] ||
                !Ground(leg, points[leg], soles[leg], out _, out float height))
                continue;
            contacts |= 1 << leg;
            GroundContacts++;
            SupportHeight += height;
        }
        if (GroundContacts > 0) SupportHeight /= GroundContacts;
        reason = null;
        return true;
    }

    /// <summary>
    /// True when a body step is requested and it either moves more than about 1 mm (squared length
    /// above 1e-6) or turns the heading by more than half a degree.
    /// </summary>
    private bool AdaptiveGroundedTakeoffDemand =>
        bodyFootRequested && (bodyFootStepDelta.sqrMagnitude > 1e-6f ||
            Quaternion.Angle(transform.rotation, bodyFootHeading) > .5f);

    /// <summary>
    /// A swing starts grounded when the ground under its start point lies within the retarget
    /// tolerance of that point's height.
    /// </summary>
    private bool AdaptiveProposalStartsGrounded(BodySwing swing) =>
        Ground(swing.leg, swing.from, swing.fromSole, out Vector3 from,
            out _) && Mathf.Abs(from.y - swing.from.y) <= SupportRetargetFloorTolerance;

    /// <summary>
    /// Returns the leg to swing, or -1 for none. A staged release leg wins outright. During
    /// progress preparation only the progress leg may be chosen, and only when all four feet are
    /// supported.
    /// </summary>
    private int SelectAdaptiveSwing(Matrix4x4 map, Vector3 root, Quaternion frame,
        int supports)
    {
        if (stagedAdaptiveReleaseLeg >= 0) return stagedAdaptiveReleaseLeg;
        if (BodyProgressPreparing)
            return BodyProgressPreparationAvailable && bodyProgressLeg >= 0 &&
                supports == 4 ? bodyProgressLeg : -1;
        int best = -1;
        float bestScore = 0;
        bool grounded = AdaptiveGroundedTakeoffDemand;
        Quaternion frameCorrection = bodyFootHeading *
            Quaternion.Inverse(transform.rotation);
        float reach = Rig.lengths.x + Rig.lengths.y + Rig.lengths.z;
        for (int leg = 0; leg < 4; leg++)
        {
            // Planted legs are skipped when two or fewer feet are supported, when there is no
            // grounded takeoff demand, or when ordinary transfer cannot start for that leg.
            if (planted[leg] &&
                (supports <= 2 || !grounded || !CanStartOrdinaryFootTransfer(leg)))
                continue;
            // The hip is carried into the predicted pose by the step delta and heading correction.
            // Reach violation is how far the foot lies beyond the summed leg lengths minus a .15
            // margin, clamped at zero.
            Vector3 hip = map.MultiplyPoint3x4(
                savedNativePose[Rig.legs[leg].hip].GetColumn(3));
            Vector3 projectedHip = root + bodyFootStepDelta +
                frameCorrection * (hip - root);
            float reachViolation = Mathf.Max(0,
                Vector3.Distance(projectedHip, points[leg]) - reach + .15f);
            Vector3 reference = root + bodyFootStepDelta + frame * Rig.legs[leg].rest;
            // Lateral error is the horizontal distance from the narrowed rest placement to the
            // current foot point.
            float lateral = Vector3.ProjectOnPlane(NarrowPlacement(leg, reference,
                frame * Rig.legs[leg].soleBasis) - points[leg], Vector3.up).magnitude;
            bool denied = RecentAdaptiveFootDenial(leg, root);
            // A planted, undenied foot with under .14 lateral error and no reach violation does
            // not need to move.
            if (planted[leg] && !denied && lateral < .14f && reachViolation <= 0)
                continue;
            // The score adds 1 for an unplanted foot, eight times the reach violation, the lateral
            // error, up to .075 for time since last plant, and 2 when denied. A planted foot with
            // .2 lateral error planted 1 s ago scores .2 + .5 × .15 = .275.
            float score = (planted[leg] ? 0 : 1) + reachViolation * 8 + lateral +
                Mathf.Min(.5f, (float)(Time.timeAsDouble - bodyLastPlant[leg]))*.15f;
            if (denied) score += 2;
            // Only a score strictly above the best wins, so a zero score is never chosen and ties
            // keep the lower leg index.
            if (score <= bestScore) continue;
            best = leg; bestScore = score;
        }
        return best;
    }

    /// <summary>
    /// A denial applies to the same leg before it expires, with the root within .08 of the denied
    /// root (.0064 squared) and the step direction within about 41 degrees of the denied route
    /// (cosine above .75). A zero step delta normalizes to zero and never matches.
    /// </summary>
    private bool RecentAdaptiveFootDenial(int leg, Vector3 root) =>
        leg == adaptiveDeniedLeg && Time.timeAsDouble < adaptiveDeniedUntil &&
        (root - adaptiveDeniedRoot).sqrMagnitude < .0064f &&
        Vector3.Dot(bodyFootStepDelta.normalized, adaptiveDeniedRoute) > .75f;

    /// <summary>
    /// Builds pendingBodySwing for the chosen leg from its mapped saved foot. Returns false with
    /// BodyAdaptiveFailure set when no acceptable landing is found.
    /// </summary>
    private bool TryStartAdaptiveSwing(Matrix4x4 map, int leg, Vector3 root,
        Quaternion frame, Vector3 lead, bool shortStep)
    {
        Matrix4x4 foot = map * savedNativePose[Rig.legs[leg].foot];
        Vector3 from = foot.GetColumn(3);
        Quaternion fromSole = (foot * Rig.legs[leg].footOffset).rotation;
        // During preparation the progress leg uses the preparation landing. The swing is built and
        // true is returned whatever TryProgressPreparationLanding returns, and that result is kept
        // in bodyProgressPrimaryLanding.
        if (BodyProgressPreparationAvailable && leg == bodyProgressLeg)
        {
            bodyProgressFootFrame = frame;
            bodyProgressPrimaryLanding = TryProgressPreparationLanding(leg, from, fromSole,
                root, bodyProgressGoal, bodyProgressFootFrame, 0,
                out Vector3 transferred, out Quaternion transferredSole);
            pendingBodySwing = new BodySwing
            {
                leg = leg, from = from, to = transferred, fromSole = fromSole,
                toSole = transferredSole
            };
            return true;
        }
        Quaternion landingSole = frame * Rig.legs[leg].soleBasis;
        Vector3 ordinary = root + lead + frame * Rig.legs[leg].rest;
        bool denied = !clearanceMode && RecentAdaptiveFootDenial(leg, root);
        // For a denied leg with the door flag, the target's sideways offset from the portal is
        // replaced by the foot's current offset, moved at most .18 toward the passage track on the
        // leg's side. A current offset of 0 toward a track of .25 gives .18.
        if (denied && adaptiveDeniedDoor)
        {
            Vector3 lateral = Vector3.Cross(Vector3.up, portalDirection);
            float actual = Vector3.Dot(from - portalPoint, lateral);
            float wanted = Mathf.Sign(Rig.legs[leg].rest.x) * PassageFootTrack;
            float bounded = Mathf.MoveTowards(actual, wanted, 0.18f);
            ordinary += lateral * (bounded - Vector3.Dot(ordinary - portalPoint, lateral));
        }
        bool conservativeHinge = denied && adaptiveDeniedHinge;
        Vector3 hip = map.MultiplyPoint3x4(
            savedNativePose[Rig.legs[leg].hip].GetColumn(3));
        // The hip is flattened to the target height, so the forward check below measures
        // horizontal separation.
        hip.y = ordinary.y;
        // Aft anchored descent needs a planted rear foot, a root no more than .1 behind the portal
        // plane, and a step within about 37 degrees of the portal direction (cosine above .8). The
        // hip must be more than .55 ahead of the foot, with every front foot planted in the
        // passage; the target then sits .25 behind the hip.
        bool aftAnchoredDescent = !clearanceMode &&
            planted[leg] && Rig.legs[leg].rest.z < 0 &&
            Vector3.Dot(root - portalPoint, portalDirection) >= -.1f &&
            Vector3.Dot(bodyFootStepDelta.normalized, portalDirection) > .8f &&
            Vector3.Dot(hip - from, portalDirection) > .55f &&
            ForefeetInPassage();
        if (aftAnchoredDescent) ordinary = hip - portalDirection * .25f;
        else if (conservativeHinge) ordinary = Vector3.Lerp(ordinary, hip, .25f);
        // The conservative and aft cases only limit the passage width, while the normal case uses
        // narrowed placement.
        Vector3 reference = conservativeHinge || aftAnchoredDescent
            ? LimitPassageFootWidth(leg, ordinary, landingSole)
            : NarrowPlacement(leg, ordinary, landingSole);
        // Horizontal travel from the start point is clamped to .17 on a short step and .349
        // otherwise.
        Vector3 to = from + Vector3.ClampMagnitude(
            Vector3.ProjectOnPlane(reference - from, Vector3.up),
            shortStep ? .17f : .349f);
        bool outwardDescent = false;
        // On a short step for the staged release leg, a foot more than .05 to one side of the
        // root, over ground more than .04 lower, steps .14 further out on that side. Its sole is
        // levelled so the sole's up axis points up.
        if (shortStep && leg == stagedAdaptiveReleaseLeg)
        {
            Quaternion selectedSole = Quaternion.FromToRotation(
                fromSole * (Quaternion.Inverse(Rig.legs[leg].soleBasis) * Vector3.up),
                Vector3.up) * fromSole;
            Vector3 side = Vector3.Cross(Vector3.up, portalDirection);
            float offset = Vector3.Dot(from - root, side);
            if (Mathf.Abs(offset) > .05f && Ground(
                    leg, from, selectedSole, out Vector3 below, out _) &&
                from.y - below.y > .04f)
            {
                to = from + side * (Mathf.Sign(offset) * .14f);
                landingSole = selectedSole;
                outwardDescent = true;
            }
        }
        LastBodyFootCandidateLeg = leg;
        // The candidate kind is recorded before validation: 2 is outward descent, 1 is a short
        // step and 0 is a full step.
        LastBodyFootCandidate = outwardDescent ? 2 : shortStep ? 1 : 0;
        // The landing must find ground, must not rise above the start on an outward descent, may
        // rise at most .14 and drop at most .55, and must move at least .025.
        if (!Ground(leg, to, landingSole, out Vector3 landing, out _) ||
            (outwardDescent && landing.y > from.y) ||
            landing.y - from.y > .14f || from.y - landing.y > .55f ||
            (landing - from).sqrMagnitude < .025f * .025f)
        {
            BodyAdaptiveFailure = "adaptive-candidate-ground:" + leg;
            return false;
        }
        // The swing targets the ground point that was found, not the unprojected target.
        pendingBodySwing = new BodySwing
        {
            leg = leg, from = from, to = landing, fromSole = fromSole,
            toSole = landingSole, adaptiveOutwardDescent = outwardDescent
        };
        return true;
    }

    /// <summary>
    /// True when every front leg (positive rest z) is planted, with its anchor more than .04 past
    /// the portal plane and within half the passage width of the portal point sideways.
    /// </summary>
    private bool ForefeetInPassage()
    {
        Vector3 lateral = Vector3.Cross(Vector3.up, portalDirection);
        for (int leg = 0; leg < 4; leg++)
        {
            if (Rig.legs[leg].rest.z <= 0) continue;
            Vector3 offset = anchors[leg] - portalPoint;
            if (!planted[leg] || Vector3.Dot(offset, portalDirection) <= .04f ||
                Mathf.Abs(Vector3.Dot(offset, lateral)) >= PassageWidth * .5f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks whether moving the body by delta and turning it to heading keeps at least two feet,
    /// not counting the release leg, on ground within tolerance at their carried positions.
    /// </summary>
    private bool AdaptiveBodySupportsClear(Vector3 delta, Quaternion heading,
        out string reason)
    {
        reason = null;
        Vector3 root = transform.position;
        Quaternion frameCorrection = heading *
            Quaternion.Inverse(transform.rotation);
        // A move under about 1 mm with a turn under .05 degrees needs no check.
        if (delta.sqrMagnitude < 1e-6f &&
            Quaternion.Angle(heading, transform.rotation) < .05f)
            return true;
        Matrix4x4 nativeToWorld = transform.localToWorldMatrix *
            Rig.nativeToLocal;
        int supported = 0;
        for (int leg = 0; leg < 4; leg++)
        {
            // An unplanted leg is allowed only as the release leg or the committed swinging leg,
            // and the swinging leg is skipped.
            if (!planted[leg] && leg != adaptiveReleaseLeg)
            {
                if (leg != bodySwing.leg)
                {
                    reason = "adaptive-untracked-release:" + leg;
                    return false;
                }
                continue;
            }
            // Foot positions come from the current fitted native pose in world space and move with
            // the body by the same delta and heading correction.
            Matrix4x4 foot = nativeToWorld * Rig.NativeWorld[Rig.legs[leg].foot];
            Vector3 released = foot.GetColumn(3);
            Vector3 probe = root + delta +
                frameCorrection * (released - root);
            // The release leg never counts as support. It fails the move once more than 0.3 s has
            // passed since release, or once its carried horizontal travel from the release origin
            // exceeds AdaptiveReleaseTravel.
            if (leg == adaptiveReleaseLeg)
            {
                if (Time.timeAsDouble - adaptiveReleaseAt > 0.3 ||
                    Vector3.ProjectOnPlane(probe - adaptiveReleaseOrigin, Vector3.up)
                        .sqrMagnitude > AdaptiveReleaseTravel * AdaptiveReleaseTravel)
                {
                    reason = "adaptive-release-budget:" + leg;
                    return false;
                }
                continue;
            }
            Quaternion sole = frameCorrection *
                (foot * Rig.legs[leg].footOffset).rotation;
            if (Ground(leg, probe, sole, out Vector3 point, out _) &&
                Mathf.Abs(point.y - probe.y) <= SupportRetargetFloorTolerance)
                supported++;
        }
        if (supported >= 2) return true;
        reason = "adaptive-whole-sole-support:" + supported;
        return false;
    }

    /// <summary>
    /// Ends an adaptive frame by emitting and clearing any pending continuity diagnostics. An
    /// accepted adaptive fit then commits the release state BuildAdaptiveFeet staged, while a
    /// rejected one is counted along with its failure.
    /// </summary>
    private void FinishBodyAdaptiveFeet(bool accepted)
    {
        FinishAdaptiveStanceAdoption(accepted);
        if (adaptiveContinuityAttempts != null)
        {
            // The ordinal rises as adaptiveContinuityFrames falls, so a frame count of 3 reports
            // ordinal 1.
            ObruchnikDiagnostics.Event(bridge, "adaptive-post-trajectory",
                new JObject
                {
                    ["ordinaryFitOrdinal"] = 4 - adaptiveContinuityFrames,
                    ["landing"] = BodyTrajectoryLandings,
                    ["accepted"] = accepted,
                    ["scope"] = "First three ordinary fits after landing; " +
                       "current-preflight and trajectory-owned frames are not included",
                    ["attempts"] = adaptiveContinuityAttempts
                });
            --adaptiveContinuityFrames;
            adaptiveContinuityAttempts = null;
        }
        // Nothing is committed unless this frame made an adaptive body fit.
        if (!adaptiveBodyFitted) return;
        if (!accepted) { ++BodyAdaptiveFitRejects;
            BodyAdaptiveFailure = LastFailure; return; }
        // A leg whose plant serial changed has landed again, so its spent-release bit is cleared
        // and it may be released once more.
        for (int leg = 0; leg < 4; leg++)
            if (plantSerial[leg] != savedPlantSerial[leg])
                adaptiveReleaseSpent &= ~(1 << leg);
        // Counts an outward-descent swing that starts while no committed swing exists.
        if (bodySwing.leg < 0 && pendingBodySwing.leg >= 0 &&
            pendingBodySwing.adaptiveOutwardDescent)
            ++BodyAdaptiveOutwardStarts;
        // A staged release is counted only when it differs from the committed one, and the staged
        // values then replace the committed release.
        if (stagedAdaptiveReleaseLeg >= 0 &&
            stagedAdaptiveReleaseLeg != adaptiveReleaseLeg)
            ++BodyAdaptiveReleases;
        adaptiveReleaseLeg = stagedAdaptiveReleaseLeg;
        adaptiveReleaseOrigin = stagedAdaptiveReleaseOrigin;
        adaptiveReleaseAt = stagedAdaptiveReleaseAt;
    }
}
