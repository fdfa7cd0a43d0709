/*
 * Stages, checks and commits the body's four authored foot placements each frame. StageBodyFeet
 * either hands the frame to the three-support or adaptive paths, or pins planted feet to their
 * anchors, picks or continues one swinging leg, and recounts ground contacts. Candidate steps are
 * tested by ProbeBodyLanding, which moves the body and feet for a passage fit and then puts them
 * back. When no step passes, a bounded repair restarts from the saved native pose. FinishBodyFeet
 * then commits or rolls back the staged swing, repair state and counters, depending on whether the
 * frame's pose was accepted.
 */
namespace Obruchnik.Runtime;

using System;
using Obruchnik.Technical;
using UnityEngine;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

public sealed partial class ObruchnikAuthoredLocomotion
{
    /// <summary>
    /// True while three-support owns the feet, or while narrow-mode following has a trajectory leg.
    /// </summary>
    internal bool BodyTrajectoryHolding => BodyThreeSupportOwns || (BodyFollowing && NarrowMode && trajectoryLeg >= 0);
    internal int BodyTrajectoryLeg => trajectoryLeg;
    /// <summary>
    /// Gives -1 when no trajectory leg is set; otherwise the executing edge once the trajectory is
    /// ready, or the planned edge before that.
    /// </summary>
    internal int BodyTrajectoryEdge => trajectoryLeg >= 0
        ? trajectoryReady ? trajectoryEdge : trajectoryPlanEdge
        : -1;
    internal int BodyTrajectoryInitialSupports => trajectoryInitialSupportMask;
    internal int BodyTrajectoryRegionAttempts => trajectoryRegionAttempts;
    internal int BodyTrajectoryNormalMask => trajectoryNormalMask;
    /// <summary>
    /// These diagnostics can be read inside the assembly but only set from within this class.
    /// </summary>
    internal int BodyTrajectoryNormalRearms { get; private set; }
    internal int BodyTrajectoryRegionRearms { get; private set; }
    internal int BodyTrajectoryPlans { get; private set; }
    internal int BodyTrajectoryEdges { get; private set; }
    internal int BodyTrajectoryRejects { get; private set; }
    internal int BodyTrajectoryCacheHits { get; private set; }
    internal int BodyTrajectoryLandings { get; private set; }
    internal int BodyTrajectoryClearedSteps { get; private set; }
    internal string BodyTrajectoryFailure { get; private set; }
    /// <summary>
    /// A physical reset clears everything at once. A non-physical reset first gives a pending
    /// three-support or trajectory abort the chance to keep ownership, and returns early while it
    /// does.
    /// </summary>
    private void ResetBodyFootTrajectory(bool physical = false)
    {
        if (physical) DiscardTrajectoryAbortRescue("physical-reset");
        if (BodyThreeSupportOwns)
        {
            if (physical) ResetBodyThreeSupport();
            else
            {
                RequestBodyThreeSupportAbort("three-trajectory-reset");
                // The abort request may leave three-support in charge for now; in that case the
                // trajectory state has to stay as it is.
                if (BodyThreeSupportOwns) return;
            }
        }
        // A non-physical boundary (such as the existing narrow-limit seam) can
        // still require one active support foot to complete its short delivery.
        // The skin stays bound; only new authored motion is suppressed.
        if (!physical && RequestTrajectoryAbort("trajectory-mode-reset")) return;
        // Only reached when nothing still owns the feet, so the per-step trajectory state can be
        // dropped.
        ResetTrajectoryAbort();
        trajectoryLeg = -1; trajectoryAdvanceUntil = 0; ResetLandingAdvance(); trajectoryTakeoff = null;
        trajectoryReady = trajectoryExecuting = false;
        // Planning memory (leg nodes, retry use, region and mask counts, obstacle references) is
        // cleared only on a physical reset, so it carries across mode boundaries.
        if (physical)
        {
            trajectoryLegNodes = null; trajectoryFailedLeg = -1; trajectoryRetryUsed = false;
            trajectoryRegionAttempts = 0; trajectoryNormalMask = trajectoryCorrectionMask = 0;
            passagePreparationSpent = false; passageFollowUpLeg = -1; trajectoryObstacle = trajectoryHintObstacle = null;
        }
    }
    /// <summary>
    /// Returns false with a reason when the staged foot layout cannot be used this frame. On
    /// success, points and soles hold every foot's pose for the frame, and contacts, GroundContacts
    /// and SupportHeight describe the grounded feet.
    /// </summary>
    private bool StageBodyFeet(Matrix4x4 map, out string reason)
    {
        BeginSupportedSlideFrame();
        // Per-frame flags are cleared before any early return, so the path that handles the frame
        // starts from a clean state.
        threeHandledFrame = false; trajectoryAbortHandledFrame = false; threeNoPoseCommit = false;
        adaptiveStanceAdopted = false; pendingRepairStart = pendingRepairExit = usingBodyRepairSource = false;
        adaptiveBodyFitted = false;
        if (BodyThreeSupportOwns) return StageBodyThreeSupport(out reason);
        // A pending three-support recovery is used up once. It marks the stage as rejected, which
        // can later allow a repair attempt, and routes this frame through the adaptive feet.
        if (threeRecoveryPending)
        {
            threeRecoveryPending = false; bodyStageRejected = true;
            ResetBodySupportRetarget(true); ClearBodyFootBlocker();
            return StageBodyAdaptiveFeet(map, out reason);
        }
        if (BodyAdaptiveSupportEnabled)
        {
            ResetBodySupportRetarget(true); ClearBodyFootBlocker();
            return StageBodyAdaptiveFeet(map, out reason);
        }
        // bodyRepairUntil is set by FinishBodyFeet to 0.85 s after a repair starts, so a repair
        // that has not exited by then fails the frame.
        if (bodyRepairActive && Time.timeAsDouble >= bodyRepairUntil)
        {
            bodyRepairActive = false; InvalidateBodyFootSwing("repair-timeout"); BodyFootRepairsBlocked++;
            reason = LastBodyFootFailure = "repair:authored-reacquire-timeout";
            return false;
        }
        // The swing committed on the previous frame is the starting point; FinishBodyFeet copies
        // the staged swing back into bodySwing.
        pendingBodySwing = bodySwing;
        StageBodySupportRetarget(map);
        // Seeding happens once, until an accepted frame sets bodyFeetSeeded. contacts and
        // GroundContacts are rebuilt from zero below.
        pendingBodySeed = !bodyFeetSeeded; contacts = GroundContacts = 0; SupportHeight = 0;
        for (int leg = 0; leg < 4; leg++)
        {
            // Each foot's world pose comes from the map applied to the saved native pose. Column 3
            // is its translation, and the sole rotation includes the rig's foot offset.
            var world = map * savedNativePose[Rig.legs[leg].foot];
            points[leg] = world.GetColumn(3); soles[leg] = (world * Rig.legs[leg].footOffset).rotation;
            if (pendingBodySeed)
            {
                // When seeding, a foot counts as planted only if the ground probe lands within
                // SupportRetargetFloorTolerance of its height.
                planted[leg] = Ground(leg, points[leg], soles[leg], out var check, out _)
                    && Mathf.Abs(check.y - points[leg].y) < SupportRetargetFloorTolerance;
                anchors[leg] = points[leg]; anchorSoles[leg] = soles[leg];
            }
            // Planted feet ignore the native motion and stay locked to their anchors.
            if (planted[leg]) { points[leg] = anchors[leg]; soles[leg] = anchorSoles[leg]; }
        }
        // During a repair, the pose may exit repair once no swing is in flight and the passage fit
        // passes; otherwise the frame keeps using the frozen repair source.
        if (bodyRepairActive)
        {
            if (pendingBodySwing.leg < 0 && FitPassagePose(out reason, true, true))
                pendingRepairExit = true;
            else UseBodyRepairSource();
        }
        else if (stagedSupportRetargetLeg < 0 && pendingBodySwing.leg < 0 && Time.timeAsDouble >= nextBodyLandingSearch)
        {
            int orphan = SelectBodyOrphan(map);
            if (orphan >= 0)
            {
                // When an orphan step fails, the next search waits 0.04 s. A repair is tried only
                // if the step was admissible and a repair is allowed from here.
                if (!TryStartBodyOrphanSwing(map, orphan, out bool admissible))
                {
                    BodyFootPlannerRejects++; nextBodyLandingSearch = Time.timeAsDouble + 0.04;
                    if (admissible && CanAttemptBodyRepair() && !TryStageBodyRepair(map, out reason, orphan))
                        return false;
                }
            }
            else
            {
                // The two branches give opposite senses: TryStartBodyBlockerSwing returns true
                // when a swing started, while TryStartBodySwing returns true only after every
                // candidate was rejected. Both are mapped to failed.
                bool failed = bodyFootBlocker >= 0 ? !TryStartBodyBlockerSwing(map) : TryStartBodySwing(map);
                // A repair is considered only when no swing started and either the search failed
                // or the previous stage was rejected.
                if (pendingBodySwing.leg < 0 && (failed || bodyStageRejected) && CanAttemptBodyRepair()
                    && !TryStageBodyRepair(map, out reason)) return false;
            }
        }
        if (pendingBodySwing.leg >= 0)
        {
            int leg = pendingBodySwing.leg; planted[leg] = false;
            float previousElapsed = pendingBodySwing.elapsed;
            // A swing always lasts 0.2 s of bodyFootDeltaTime. For example, with 0.05 s frames,
            // elapsed goes 0.05, 0.10, 0.15, 0.20, and lands on the fourth frame.
            pendingBodySwing.elapsed = Mathf.Min(0.2f, previousElapsed + bodyFootDeltaTime);
            // The fit is checked at the midpoint of this frame's interval. With elapsed 0.05 to
            // 0.10, it samples at 0.075, so the arc between frame samples is also tested.
            SetBodySwingSample((previousElapsed + pendingBodySwing.elapsed) * 0.5f);
            if (!FitPassagePose(out reason, true, true))
            {
                LastBodyFootFailure = "swing:" + reason;
                if (pendingBodySwing.restoresOrphan) BodyOrphanLastFailure = LastBodyFootFailure;
                return false;
            }
            // After the midpoint check, the foot is put at the frame's end sample, which is what
            // gets published.
            SetBodySwingSample(pendingBodySwing.elapsed);
            // A completed swing has to pass a strict 0.012 touchdown tolerance, which is tighter
            // than the support tolerance, before it can be anchored.
            if (pendingBodySwing.elapsed >= 0.2f)
            {
                // The finish pass has repositioned its foot sphere by here, so
                // verify strict contact at the actual authored landing. Probing
                // the planning source uses its pre-fit position and can pass
                // while the touchdown than slides above the surface.
                if (!Ground(leg, points[leg], soles[leg], out var check, out _)
                    || Mathf.Abs(check.y - points[leg].y) > 0.012f)
                {
                    reason = "body-foot-landing-" + leg;
                    LastBodyFootFailure = reason;
                    if (pendingBodySwing.restoresOrphan) BodyOrphanLastFailure = reason;
                    return false;
                }
                // A transition blocker must be clear at the complete
                // whole-foot placement. Rejecting the planned XZ does not
                // quietly relocate the request to a nearby authored contact.
                if (pendingBodySwing.clearsBlocker
                    && !ProbeBodyLanding(leg, points[leg], soles[leg], Vector3.zero,
                        transform.rotation, out reason, true))
                {
                    LastBodyFootFailure = "blocked-touchdown:" + reason; return false;
                }
                // Touchdown plants the foot, moves its anchor to the landing, and bumps
                // plantSerial so others can see that a new plant happened.
                anchors[leg] = points[leg]; anchorSoles[leg] = soles[leg]; planted[leg] = true;
                plantSerial[leg]++;
                pendingBodySwing.leg = -1;
            }
        }
        // Every planted foot is re-probed each frame. A foot whose ground moved away is unplanted
        // rather than failing the frame.
        for (int leg = 0; leg < 4; leg++) if (planted[leg])
            {
                if (!Ground(leg, points[leg], soles[leg], out var check, out var height)
                    || Mathf.Abs(check.y - points[leg].y) > SupportRetargetFloorTolerance)
                { planted[leg] = false; continue; }
                // contacts is a bitmask by leg index. For example, legs 0 and 2 grounded give
                // 0b0101 = 5 and GroundContacts = 2.
                contacts |= 1 << leg; GroundContacts++; SupportHeight += height;
            }
        // SupportHeight becomes the mean probe height of the grounded feet. It stays 0 when none
        // are grounded, so there is no divide by zero.
        if (GroundContacts > 0) SupportHeight /= GroundContacts;
        reason = null; return true;
    }
    /// <summary>
    /// Progress is normalized over the 0.2 s swing and eased with SmoothStep for both position and
    /// sole rotation. For example, elapsed 0.1 gives normalized 0.5, eased 0.5, and the full
    /// BodySwingLift.
    /// </summary>
    private void SetBodySwingSample(float elapsed)
    {
        float normalized = Mathf.Clamp01(elapsed / 0.2f);
        float eased = Mathf.SmoothStep(0f, 1f, normalized);
        int leg = pendingBodySwing.leg;
        // The lift follows sin(normalized·π): zero at both ends and highest mid-swing. Orphan
        // restores and adaptive outward descents travel with no lift.
        points[leg] = Vector3.Lerp(pendingBodySwing.from, pendingBodySwing.to, eased)
            + Vector3.up * (pendingBodySwing.restoresOrphan || pendingBodySwing.adaptiveOutwardDescent
                ? 0f : BodySwingLift * Mathf.Sin(normalized * Mathf.PI));
        soles[leg] = Quaternion.Slerp(pendingBodySwing.fromSole, pendingBodySwing.toSole, eased);
    }
    /// <summary>
    /// Plans a step that moves the blocked foot off its obstacle. Returns true and stages a
    /// clearsBlocker swing that keeps the same sole at both ends, or returns false after a
    /// rejection and a 0.08 s cooldown.
    /// </summary>
    private bool TryStartBodyBlockerSwing(Matrix4x4 map)
    {
        int leg = bodyFootBlocker;
        var world = map * savedNativePose[Rig.legs[leg].foot];
        Vector3 from = world.GetColumn(3); var sole = (world * Rig.legs[leg].footOffset).rotation;
        Vector3 body = transform.position;
        Vector3 toBody = Vector3.ProjectOnPlane(body - from, Vector3.up).normalized;
        // Without an obstacle collider, away falls back to the direction toward the body.
        Vector3 away = toBody;
        if (bodyFootObstacle)
        {
            Bounds bounds = bodyFootObstacle.bounds;
            Vector3 outward = Vector3.ProjectOnPlane(from - bounds.ClosestPoint(from), Vector3.up);
            // A foot inside the bounds has ClosestPoint equal to itself, so the outward direction
            // comes from the bounds center instead.
            if (outward.sqrMagnitude < 0.0001f)
                outward = Vector3.ProjectOnPlane(from - bounds.center, Vector3.up);
            if (outward.sqrMagnitude > 0.0001f) away = outward.normalized;
        }
        Vector3 tangent = Vector3.Cross(Vector3.up, bodyFootDeniedRoute).normalized;
        // The tangent is at right angles to the denied route, and is flipped so it never points
        // back toward the obstacle side.
        if (Vector3.Dot(tangent, away) < 0f) tangent = -tangent;
        LastBodyFootCandidateLeg = leg;
        // The current foot placement must itself pass the probe; if takeoff fails, no landing is
        // tried.
        if (!ProbeBodyLanding(leg, from, sole, Vector3.zero, transform.rotation, out string rejection, false))
        {
            BodyFootPlannerRejects++; LastBodyFootFailure = "blocked-takeoff:" + rejection;
            bodyLandingOffset = (bodyLandingOffset + 1) % BodyLandingCandidates;
            nextBodyLandingSearch = Time.timeAsDouble + 0.08;
            return false;
        }
        string fallback = "blocked-no-grounded-candidate";
        // Attempted branches are not successes; the planner will not budge the
        // platform or pretend a specific edge was reached. The most specific
        // nonzero rejection is retained after every valid candidate fails.
        int bestRank = 0;
        // Candidates are visited starting from the rotating bodyLandingOffset, so each retry
        // begins at a different direction. Any index from 6 up uses the forward denied-route step.
        for (int offset = 0; offset < BodyLandingCandidates; offset++)
        {
            int choice = (offset + bodyLandingOffset) % BodyLandingCandidates;
            LastBodyFootCandidate = choice;
            Vector3 delta = choice switch
            {
                0 => away * 0.18f,
                1 => away * 0.32f,
                2 => toBody * 0.18f,
                3 => toBody * 0.32f,
                4 => tangent * 0.26f,
                5 => -bodyFootDeniedRoute * 0.22f,
                _ => bodyFootDeniedRoute * 0.28f,
            };
            var newHorizontal = Vector3.ProjectOnPlane(LimitPassageFootWidth(leg, from + delta, sole) - from, Vector3.up);
            // The horizontal move is capped at 0.349 before grounding, just under the 0.35 travel
            // limit checked after the probe.
            Vector3 target = from + Vector3.ClampMagnitude(newHorizontal, 0.349f);
            if (!Ground(leg, target, sole, out Vector3 landing, out _)) continue;
            var travel = Vector3.ProjectOnPlane(landing - from, Vector3.up);
            // This rejects landings that move under 0.025, travel more than 0.35 horizontally,
            // rise more than 0.14 or drop more than 0.55.
            if (Vector3.Distance(from, landing) < 0.025f
                || travel.sqrMagnitude > 0.35f * 0.35f
                || landing.y - from.y > 0.14f || from.y - landing.y > 0.55f)
            { if (bestRank < 1) { bestRank = 1; fallback = "blocked-travel-limit"; } continue; }
            // The apex is checked at the horizontal midpoint, raised by BodySwingLift, to match
            // the peak of SetBodySwingSample's arc.
            Vector3 apex = Vector3.Lerp(from, landing, 0.5f) + Vector3.up * BodySwingLift;
            if (!ProbeBodyLanding(leg, apex, sole, Vector3.zero, transform.rotation, out rejection, false))
            { if (bestRank < 2) { bestRank = 2; fallback = "blocked-air:" + rejection; } continue; }
            // Rank 3 is the latest stage, so it always overwrites the earlier, less specific
            // reasons.
            if (!ProbeBodyLanding(leg, landing, sole, Vector3.zero, transform.rotation, out rejection, true))
            { bestRank = 3; fallback = "blocked-endstep:" + rejection; continue; }
            pendingBodySwing = new()
            {
                leg = leg, from = from, to = landing, fromSole = sole, toSole = sole, clearsBlocker = true,
            };
            LastBodyFootFailure = null;
            return true;
        }
        BodyFootPlannerRejects++; LastBodyFootFailure = fallback;
        bodyLandingOffset = (bodyLandingOffset + 1) % BodyLandingCandidates;
        nextBodyLandingSearch = Time.timeAsDouble + 0.08;
        return false;
    }
    /// <summary>
    /// Ranks the legs that need to step and tries landing candidates for them. Returns false when a
    /// swing was staged or no leg needs to step, and true only when candidates existed and all were
    /// rejected.
    /// </summary>
    private bool TryStartBodySwing(Matrix4x4 map, bool repair = false)
    {
        // Landing targets face along portalDirection, while yawDelta measures how far the body
        // must still turn to reach bodyFootHeading.
        var heading = Quaternion.LookRotation(portalDirection);
        Vector3 body = transform.position, lead = bodyFootLead;
        var yawDelta = Quaternion.AngleAxis(Vector3.SignedAngle(
            Vector3.ProjectOnPlane(transform.forward, Vector3.up),
            Vector3.ProjectOnPlane(bodyFootHeading * Vector3.forward, Vector3.up), Vector3.up),
            Vector3.up);
        // Any heading error above 0.5° counts as yawing, which lets even comfortable planted legs
        // be considered.
        bool yawing = Mathf.Abs(Vector3.SignedAngle(
            Vector3.ProjectOnPlane(transform.forward, Vector3.up),
            Vector3.ProjectOnPlane(bodyFootHeading * Vector3.forward, Vector3.up), Vector3.up)) > 0.5f;
        Array.Clear(bodyLegPriorities, 0, 4);
        for (int leg = 0; leg < 4; leg++)
        {
            var rest = Rig.legs[leg].rest;
            // landingSpace is how far, horizontally, the foot is from its narrow rest placement
            // under the lead position.
            float landingSpace = Vector3.ProjectOnPlane(NarrowPlacement(leg, body + lead + heading * rest,
                heading * Rig.legs[leg].soleBasis) - points[leg], Vector3.up).magnitude;
            var hip = map.MultiplyPoint3x4(savedNativePose[Rig.legs[leg].hip].GetColumn(3));
            float reach = Rig.lengths.x + Rig.lengths.y + Rig.lengths.z;
            var yawLanding = body + lead + yawDelta * (hip - body);
            // yawOverstretch is how far the foot would be beyond the leg's full reach, plus
            // RearStandingInset, once the body has yawed and moved by lead.
            float yawOverstretch = Mathf.Max(0f, Vector3.Distance(yawLanding, points[leg]) - reach
                + RearStandingInset);
            if (!repair && !yawing && planted[leg] && landingSpace < 0.16f && yawOverstretch <= 0) continue;
            if (!repair && !yawing && !bodyFootRequested && planted[leg] && yawOverstretch <= 0) continue;
            float sinceFrozenPlant = bodyFeetSeeded ? Mathf.Min(
                0.75f, (float)(Time.timeAsDouble - bodyLastPlant[leg])) : 0f;
            // For example, an unplanted leg with landingSpace 0.2, no overstretch and 0.5 s since
            // its last plant scores 0.01+0.2+0.06+0.35 = 0.62. Overstretch is weighted twelve
            // times.
            float priority = 0.01f + yawOverstretch * 12f + landingSpace + sinceFrozenPlant * 0.12f
                + (planted[leg] ? 0f : 0.35f);
            // The leg that failed last time is scaled by CycleStance, which changes its place in
            // the ranking.
            if (leg == lastFailedBodyLeg) priority *= CycleStance;
            bodyLegPriorities[leg] = priority;
        }
        int candidateCount = 0;
        // This is a selection sort into bodyLandingOrder, highest first; ties go to the lower leg
        // index. Legs left at zero are never selected.
        while (candidateCount < 4)
        {
            int selected = -1; float best = 0;
            for (int l = 0; l < 4; l++) if (bodyLegPriorities[l] > best) { selected = l; best = bodyLegPriorities[l]; }
            if (selected < 0) break;
            bodyLandingOrder[candidateCount++] = selected; bodyLegPriorities[selected] = 0;
        }
        if (candidateCount == 0) return false;
        for (int offset = 0; offset < BodyLandingCandidates; offset++)
        {
            int leg = bodyLandingOrder[offset % candidateCount];
            // Legs take turns as offset rises, and the direction choice moves on once per full
            // round. In repair, each leg's first try is choice 6, which keeps the foot in place;
            // later tries use choices 0–5.
            int choice = repair && offset < candidateCount
                ? 6 : (offset / candidateCount + bodyLandingOffset) % (repair ? 6 : BodyLandingCandidates);
            LastBodyFootCandidateLeg = leg; LastBodyFootCandidate = choice;
            if (TryBodyLanding(map, leg, choice, heading, lead, repair)) return false;
        }
        BodyFootPlannerRejects++; nextBodyLandingSearch = Time.timeAsDouble + 0.04;
        // On total failure the top-ranked leg becomes lastFailedBodyLeg, and the direction offset
        // rotates for the next search.
        lastFailedBodyLeg = bodyLandingOrder[0]; bodyLandingOffset = (bodyLandingOffset + 1) % BodyLandingCandidates; return true;
    }
    private bool TryBodyLanding(Matrix4x4 map, int leg, int choice, Quaternion heading,
        Vector3 lead, bool repair)
    {
        var world = map * savedNativePose[Rig.legs[leg].foot];
        Vector3 from = world.GetColumn(3);
        var startSole = (world * Rig.legs[leg].footOffset).rotation;
        // A repair choice 6 keeps the takeoff sole; every other choice faces the foot along the
        // portal heading.
        var landingSole = repair && choice == 6 ? startSole : heading * Rig.legs[leg].soleBasis;
        // Choices 1–4 shift the foot along portalDirection by +0.09, -0.09, +0.18 and -0.18;
        // choice 5 moves it 0.075 inward and 6 moves it 0.075 outward.
        var roll = portalDirection * 0.09f * ((choice + 1) / 2) * (choice % 2 == 1 ? 1 : -1);
        var inward = Vector3.Cross(Vector3.up, portalDirection);
        var offset = choice == 0 ? Vector3.zero : choice <= 4 ? roll
            : inward * (choice == 5 ? 0.075f : -0.075f);
        var body = transform.rotation;
        if (!ProbeBodyLanding(leg, from, startSole, Vector3.zero, body, out string rejection))
        {
            LastBodyFootFailure = "takeoff:" + rejection;
            return false;
        }
        // The full render translation and roll rank first. One immediate fallback
        // from the planned lead to the current body pose keeps a low pipe entry usable,
        // while outdoor travel still cannot stall behind one rejected candidate.
        if (TryBodyLandingAt(leg, from, startSole, landingSole, heading, offset, lead,
            bodyFootHeading, repair, choice)) return true;
        // With no lead and a heading difference below RearStandingInset, the fallback would repeat
        // the same test, so it is skipped.
        if (lead.sqrMagnitude < 0.000001f
            && Quaternion.Angle(body, bodyFootHeading) < RearStandingInset) return false;
        return TryBodyLandingAt(leg, from, startSole, landingSole, heading, offset,
            Vector3.zero, body, repair, choice);
    }
    private bool TryBodyLandingAt(int leg, Vector3 start, Quaternion startSole,
        Quaternion landingSole, Quaternion heading, Vector3 offset, Vector3 lead,
        Quaternion landingHeading, bool repair, int choice)
    {
        Vector3 reach = NarrowPlacement(leg, transform.position + lead + heading * Rig.legs[leg].rest,
            landingSole);
        Vector3 landing = LimitPassageFootWidth(leg, reach + offset, landingSole);
        Vector3 delta = Vector3.ProjectOnPlane(landing - start, Vector3.up);
        // The horizontal move is capped at 0.35 before grounding. A repair choice 6 lands at the
        // start position.
        landing = start + (repair && choice == 6 ? Vector3.zero : Vector3.ClampMagnitude(delta, 0.35f));
        if (!Ground(leg, landing, landingSole, out Vector3 checkedLanding, out _))
        {
            LastBodyFootFailure = "landing:whole-sole"; return false;
        }
        float heightDelta = checkedLanding.y - start.y;
        var travel = Vector3.ProjectOnPlane(checkedLanding - start, Vector3.up);
        // After grounding, the landing may rise at most 0.14, drop at most 0.55 and travel at most
        // 0.52 horizontally (0.2704 = 0.52²).
        if (heightDelta > 0.14f || heightDelta < -0.55f
            || travel.sqrMagnitude > 0.2704f)
        {
            LastBodyFootFailure = "landing:travel-limit"; return false;
        }
        Vector3 apex = Vector3.Lerp(start, checkedLanding, 0.5f) + Vector3.up * BodySwingLift;
        var bodyRotation = transform.rotation;
        // Mid-air, the body is tested at half the lead and halfway between its current and landing
        // rotation.
        if (!ProbeBodyLanding(leg, apex, Quaternion.Slerp(startSole, landingSole, 0.5f),
            lead * 0.5f, Quaternion.Slerp(bodyRotation, landingHeading, 0.5f), out string rejection))
        {
            LastBodyFootFailure = "air:" + rejection; return false;
        }
        if (!ProbeBodyLanding(leg, checkedLanding, landingSole, lead, landingHeading, out rejection))
        {
            LastBodyFootFailure = "landing:" + rejection; return false;
        }
        pendingBodySwing = new()
        {
            leg = leg, from = start, to = checkedLanding, fromSole = startSole, toSole = landingSole,
        };
        LastBodyFootFailure = null;
        return true;
    }
    /// <summary>
    /// Moves the body and feet into a candidate pose, runs the passage fit, and always restores
    /// them in finally, so a failed or thrown probe leaves no trace. Returns true when the fit
    /// passes, and in blocker mode only when the denied body command is also clear.
    /// </summary>
    private bool ProbeBodyLanding(int leg, Vector3 foot, Quaternion sole, Vector3 delta,
        Quaternion heading, out string reason, bool clearsBlocker = false)
    {
        var oldPosition = transform.position; var oldRotation = transform.rotation;
        var rotation = heading * Quaternion.Inverse(oldRotation);
        var oldPoint = soles[leg]; var oldAnchor = anchors[leg];
        var oldAnchorSole = anchorSoles[leg]; bool oldPlanted = planted[leg];
        // Before the foot is moved, all four points are backed up in landingProbePoints; the
        // finally block restores from that copy.
        Array.Copy(points, landingProbePoints, 4); points[leg] = foot; soles[leg] = sole;
        // Unplanted feet move rigidly with the body's translation and yaw change; planted feet
        // stay in place.
        for (int other = 0; other < 4; other++)
            if (other != leg && !planted[other])
                points[other] = oldPosition + delta + rotation * (points[other] - oldPosition);
        try
        {
            transform.SetPositionAndRotation(oldPosition + delta, heading);
            if (!FitPassagePose(out reason, true, true))
            {
                if (clearsBlocker) reason = "touchdown-fit:" + reason;
                return false;
            }
            if (!clearsBlocker) return true;
            // FitPassage renders points[leg] even while planted[leg] excludes
            // it from support solving. A transition blocker must be validated
            // at that same candidate foot placement, not at the raw probe point;
            // otherwise an inboard render can rotate a clear sole onto a corner.
            planted[leg] = true; anchors[leg] = foot; anchorSoles[leg] = sole;
            var candidateRotation = transform.rotation;
            // rawCandidate keeps the fitted rotation but turns its yaw to match
            // bodyFootDeniedHeading.
            var rawCandidate = Quaternion.AngleAxis(Mathf.DeltaAngle(candidateRotation.eulerAngles.y,
                bodyFootDeniedHeading.eulerAngles.y), Vector3.up) * candidateRotation;
            // bodyFootDeniedDelta is the player done-frame's XZ-only body motion,
            // so command it from the candidate's own frame rather than copying
            // its current height. That keeps terrain drop observable too.
            if (!BodyStepClear(bodyFootDeniedDelta, rawCandidate, out reason, false))
            {
                reason = "denied-command:" + reason; return false;
            }
            return true;
        }
        finally
        {
            transform.SetPositionAndRotation(oldPosition, oldRotation);
            Array.Copy(landingProbePoints, points, 4); soles[leg] = oldPoint; planted[leg] = oldPlanted;
            anchors[leg] = oldAnchor; anchorSoles[leg] = oldAnchorSole;
            // The transform is restored directly, so physics is resynced so that later queries see
            // the original pose.
            Physics.SyncTransforms();
        }
    }
    /// <summary>
    /// From here on, the frame's authored pose comes from the frozen repair snapshot.
    /// </summary>
    private void UseBodyRepairSource()
    {
        Array.Copy(bodyRepairSource, authored, authored.Length);
        usingBodyRepairSource = true;
    }
    /// <summary>
    /// Only one repair is allowed per spot. Another is allowed once the body has moved more than
    /// 0.35 or turned more than 25° since the last attempt.
    /// </summary>
    private bool CanAttemptBodyRepair()
        => !bodyRepairAttempted || (transform.position - bodyRepairAttemptRoot).sqrMagnitude > 0.35f * 0.35f
            || Quaternion.Angle(transform.rotation, bodyRepairAttemptHeading) > 25f;
    /// <summary>
    /// Resets the rig to its saved native pose and plans one step from the body's current pose.
    /// Returns true with pendingRepairStart set, or false with a repair: reason.
    /// </summary>
    private bool TryStageBodyRepair(Matrix4x4 map, out string reason, int orphan = -1)
    {
        bodyRepairAttempted = true; BodyFootRepairAttempts++;
        bodyRepairAttemptRoot = transform.position; bodyRepairAttemptHeading = transform.rotation;
        var legs = Rig.bindings;
        // The bones go back to their saved local pose, and NativeWorld is made to match, before
        // the skin guard is cleared.
        for (int index = 0; index < legs.Length; index++)
            legs[index].bone.SetLocalPositionAndRotation(savedPositions[index], savedRotations[index]);
        Array.Copy(savedNativePose, Rig.NativeWorld, savedNativePose.Length);
        var skinGuard = bridge.poses.walker.guard;
        if (!skinGuard.Clear())
        {
            BodyFootRepairsBlocked++;
            reason = LastBodyFootFailure = "repair:published-skin:" + skinGuard.LastFailure;
            return false;
        }
        // All feet are seeded again from the native pose in the same way as the first seed, so the
        // repair begins from measured contacts.
        for (int leg = 0; leg < 4; leg++)
        {
            var world = map * savedNativePose[Rig.legs[leg].foot];
            points[leg] = world.GetColumn(3); soles[leg] = (world * Rig.legs[leg].footOffset).rotation;
            planted[leg] = Ground(leg, points[leg], soles[leg], out var check, out _)
                && Mathf.Abs(check.y - points[leg].y) < SupportRetargetFloorTolerance;
            anchors[leg] = points[leg]; anchorSoles[leg] = soles[leg];
        }
        // The snapshot buffer is only reallocated when it is missing or a different length from
        // the native pose.
        if (bodyRepairSource == null || bodyRepairSource.Length != savedNativePose.Length)
            bodyRepairSource = new Matrix4x4[savedNativePose.Length];
        Array.Copy(savedNativePose, bodyRepairSource, savedNativePose.Length);
        UseBodyRepairSource(); var oldLead = bodyFootLead; var oldHeading = bodyFootHeading;
        try
        {
            // Lead and target heading are zeroed to the current pose for planning only; finally
            // puts the caller's values back even if planning throws.
            bodyFootLead = Vector3.zero; bodyFootHeading = transform.rotation;
            if (orphan >= 0) TryStartBodyOrphanSwing(map, orphan, out _);
            else if (bodyFootBlocker >= 0) TryStartBodyBlockerSwing(map);
            else TryStartBodySwing(map, true);
        }
        finally { bodyFootLead = oldLead; bodyFootHeading = oldHeading; }
        // Success is judged by whether a swing was staged, because the planners' return values
        // differ in meaning.
        if (pendingBodySwing.leg < 0)
        {
            BodyFootRepairsBlocked++;
            reason = LastBodyFootFailure = "repair:no-checked-step:" + (orphan >= 0 ? BodyOrphanLastFailure : LastBodyFootFailure);
            return false;
        }
        pendingRepairStart = true; reason = null;
        return true;
    }
    /// <summary>
    /// Takes the verdict on the staged pose. With three-support present, only that path finishes.
    /// Otherwise adaptive, trajectory and retarget finish in that order, then repair, swing and
    /// landing state are committed or rolled back.
    /// </summary>
    private void FinishBodyFeet(bool accepted)
    {
        if (threePresent) { FinishBodyThreeSupport(accepted); usingBodyRepairSource = false; bodyStageRejected = !accepted; return; }
        FinishBodyAdaptiveFeet(accepted);
        FinishBodyFootTrajectory(accepted);
        FinishBodySupportRetarget(accepted);
        usingBodyRepairSource = false; bodyStageRejected = !accepted;
        if (!accepted)
        {
            if (pendingRepairStart) BodyFootRepairsBlocked++;
            BodyFootPlannerRejects++;
            bodyLandingOffset = (bodyLandingOffset + 1) % BodyLandingCandidates;
            // Tens to hundreds of cancels/sec means the presented boundary is
            // impossible at this body pose. Rejected samples remain throttled;
            // once the same transition has failed repeatedly, drop the stale
            // edge and let the bounded repair/limit path issue a new request.
            if (bodySwing.leg >= 0 && ++bodySwingFailures >= 2)
            {
                lastFailedBodyLeg = bodySwing.leg;
                InvalidateBodyFootSwing("swing-guard-rejected");
            }
            return;
        }
        bodySwingFailures = 0;
        if (pendingRepairStart) { bodyRepairActive = true; bodyRepairUntil = Time.timeAsDouble + 0.85; BodyFootRepairsStarted++; }
        else if (pendingRepairExit) { bodyRepairActive = false; BodyFootRepairsCompleted++; }
        if (pendingBodySeed)
        {
            for (int index = 0; index < 4; index++) bodyLastPlant[index] = Time.timeAsDouble;
            bodyFeetSeeded = true;
        }
        // A committed swing with a leg, while the staged swing has none, means the touchdown
        // branch of StageBodyFeet landed it this frame.
        bool budgetedBlocker = bodySwing.leg >= 0 && pendingBodySwing.leg < 0
            && bodySwing.clearsBlocker;
        if (bodySwing.leg >= 0 && pendingBodySwing.leg < 0)
        {
            bodyLastPlant[bodySwing.leg] = Time.timeAsDouble; BodyFootSteps++;
            // During an ordinary repair the landed leg keeps its retarget slide; orphan restores
            // always reset it.
            if (!bodyRepairActive || bodySwing.restoresOrphan)
                supportRetargetSlide[bodySwing.leg] = 0f;
            if (bodySwing.restoresOrphan) { BodyOrphanLandings++; BodyOrphanLastFailure = null; }
            // The contact counter for a transition-blocker swing.
            if (budgetedBlocker) BodyFootBlockerLandings++;
        }
        // Once a new swing is staged, the last failed leg no longer lowers any leg's priority.
        if (pendingBodySwing.leg >= 0) lastFailedBodyLeg = -1;
        bodySwing = pendingBodySwing;
        // The blocker is cleared only after its swing landed on an accepted frame.
        if (budgetedBlocker) ClearBodyFootBlocker();
    }
}
