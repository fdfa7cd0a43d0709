/*
 * Moves a planted foot's anchor to where the body's actual motion carried it, finds and paths a
 * foot onto nearby grip surfaces, and saves, restores and samples whole-rig poses for the
 * three-support planner. A retarget proposal goes through ScheduleBodySupportRetarget (pending),
 * StageBodySupportRetarget (re-checked against the real root and foot, anchor written),
 * BodySupportTransitionClear (interpolated guard samples) and FinishBodySupportRetarget (charged
 * to the per-leg slide budget or discarded), and ResetBodySupportRetarget clears whatever is in
 * flight. FindSurfaceGrips ranks candidates into a shared buffer, and MovingGripTarget,
 * SurfaceGripCurrent and GripContactAtFoot follow and check the chosen grip. ThreeProbe runs trial
 * work and restores rig, guard and foot state afterwards, while ThreeTransition and ThreeClear
 * test interpolated poses.
 */
using System;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Invalid proposals are dropped silently, and supported-slide proposals are handed off
        /// without being counted here. Otherwise the proposal is stamped with now, which
        /// StageBodySupportRetarget compares against Time.timeAsDouble, so callers must pass a time
        /// on that clock. A newer proposal overwrites one still pending without counting the older
        /// one as discarded.
        /// </summary>
        internal void ScheduleBodySupportRetarget(BodySupportRetarget proposal, double now)
        {
            if (!proposal.valid) return;
            if (proposal.supportedSlide)
            {
                ScheduleSupportedSlide(proposal, now);
                return;
            }
            proposal.acceptedAt = now;
            pendingSupportRetarget = proposal;
            BodySupportRetargetCommands++;
        }

        /// <summary>
        /// Measures only the horizontal move from anchor to target. Shifts under 1 mm are refused
        /// as no-ops, and so are shifts over SupportRetargetLimit. A leg's running total may also
        /// not pass SupportRetargetBudget: with 0.05 already slid and a budget of 0.08, a 0.04
        /// shift fails with "support-swing-budget". On failure the reason is left in
        /// BodySupportRetargetFailure for the caller to pass on.
        /// </summary>
        private bool BodySupportShiftAllowed(int leg, Vector3 anchor, Vector3 target)
        {
            float shift = Vector3.ProjectOnPlane(target - anchor, Vector3.up).magnitude;
            if (shift < 0.001f || shift > SupportRetargetLimit)
            {
                BodySupportRetargetFailure = "support-shift-limit"; return false;
            }
            if (supportRetargetSlide[leg] + shift > SupportRetargetBudget)
            {
                BodySupportRetargetFailure = "support-swing-budget"; return false;
            }
            return true;
        }
        /// <summary>
        /// Consumes the pending proposal once, clearing it before any check, so a rejected proposal
        /// is never retried. The staged leg is reset first so FinishBodySupportRetarget sees -1
        /// whenever nothing was staged.
        /// </summary>
        private void StageBodySupportRetarget(Matrix4x4 map)
        {
            stagedSupportRetargetLeg = -1;
            if (!pendingSupportRetarget.valid) return;
            var p = pendingSupportRetarget;
            pendingSupportRetarget = default;
            int leg = p.leg;
            // Horizontal root motion since the proposal was made. It must point along the proposed
            // delta for the proposal still to apply.
            var actual = Vector3.ProjectOnPlane(transform.position - p.root, Vector3.up);
            // Rejects proposals more than 0.07 s old, proposals where the root has not moved along
            // the proposed direction, and proposals where the leg was lifted or replanted (plant
            // serial changed) or its anchor moved more than 1 mm (1E-06 is 0.001 squared).
            if ((Time.timeAsDouble - p.acceptedAt > 0.07)
              || Vector3.Dot(actual, p.delta.normalized) < 0.001f
              || !planted[leg] || plantSerial[leg] != p.plant
              || (anchors[leg] - p.anchor).sqrMagnitude > 1E-06f)
            {
                DiscardBodySupportRetarget("actual-root-or-stance-changed"); return;
            }
            // The actual foot placement comes from the saved native pose mapped to world by the
            // caller's matrix. The foot offset supplies the sole rotation used for grounding.
            var savedWorld = map * savedNativePose[Rig.legs[leg].foot];
            var target = (Vector3)savedWorld.GetColumn(3);
            var rot = (savedWorld * Rig.legs[leg].footOffset).rotation;
            // The actual foot must lie within 0.015 m of the forecast position (0.000225 is 0.015
            // squared).
            if ((target - p.forecast).sqrMagnitude > 0.000225f)
            {
                DiscardBodySupportRetarget("actual-foot-missed-forecast"); return;
            }
            if (!BodySupportShiftAllowed(leg, p.anchor, target))
            {
                DiscardBodySupportRetarget(BodySupportRetargetFailure); return;
            }
            // The sole must find ground, and that ground must be within
            // SupportRetargetFloorTolerance of the foot height, so the retargeted foot sits on the
            // floor rather than above or below it.
            if (!Ground(leg, target, rot, out var terrain, out _)
              || Mathf.Abs(terrain.y - target.y) > SupportRetargetFloorTolerance)
            {
                DiscardBodySupportRetarget("actual-whole-sole"); return;
            }
            // The anchor is written here, before the pose is judged. FinishBodySupportRetarget
            // later compares it with stagedSupportRetargetAnchor to detect any other write in
            // between. The staged shift is the same horizontal distance the limit check measured.
            anchors[leg] = target; anchorSoles[leg] = rot;
            stagedSupportRetargetLeg = leg;
            stagedSupportRetargetAnchor = target;
            stagedSupportRetargetShift = Vector3.ProjectOnPlane(target - p.anchor, Vector3.up).magnitude;
        }

        /// <summary>
        /// Checks that moving from the saved bone pose to the pose currently held on the bones
        /// passes guard.Clear(), sampling at weights 0, 0.5 and 1; adaptive fits skip 0. With
        /// nothing staged and no adaptive fit there is nothing to check. Afterwards the bones
        /// always end at the held pose, whether the check passes, fails or throws.
        /// </summary>
        private bool BodySupportTransitionClear(out string reason, bool adaptiveFit = false)
        {
            reason = null;
            if (stagedSupportRetargetLeg < 0 && !adaptiveFit) return true;
            var bindings = Rig.bindings;
            // End buffers are reallocated only when the binding count changes, so a stable rig
            // allocates nothing per call.
            if (supportRetargetEndPositions == null || supportRetargetEndPositions.Length != bindings.Length)
            {
                supportRetargetEndPositions = new Vector3[bindings.Length];
                supportRetargetEndRotations = new Quaternion[bindings.Length];
            }
            for (int i = 0; i < bindings.Length; i++) // capture the held metric end
            {
                supportRetargetEndPositions[i] = bindings[i].bone.localPosition;
                supportRetargetEndRotations[i] = bindings[i].bone.localRotation;
            }
            // The pursuit support mask is cleared so the samples are judged without it, and the
            // finally block restores it.
            var guard = bridge.poses.walker.guard;
            var savedSupport = guard.PursuitSupportMask;
            try
            {
                guard.PursuitSupportMask = default;
                for (int sample = adaptiveFit ? 1 : 0; sample <= 2; sample++)
                {
                    float w = sample * 0.5f;
                    for (int i = 0; i < bindings.Length; i++)
                        bindings[i].bone.SetLocalPositionAndRotation(
                            Vector3.Lerp(savedPositions[i], supportRetargetEndPositions[i], w),
                            Quaternion.Slerp(savedRotations[i], supportRetargetEndRotations[i], w));
                    if (guard.Clear()) continue;
                    // The reason names the first failing sample and appends the guard's text, for
                    // example "support-retarget-transition:mid:" followed by LastFailure.
                    string which = sample == 0 ? "current" : sample == 1 ? "mid" : "end";
                    reason = (adaptiveFit ? "adaptive-transition:" : "support-retarget-transition:") + which + ":" + guard.LastFailure;
                    return false;
                }
                return true;
            }
            finally
            {
                // Writing the end pose back undoes the last interpolated sample. SyncTransforms
                // pushes the restored bones to physics so later queries in the same frame see
                // them.
                guard.PursuitSupportMask = savedSupport;
                for (int i = 0; i < bindings.Length; i++)
                    bindings[i].bone.SetLocalPositionAndRotation(supportRetargetEndPositions[i], supportRetargetEndRotations[i]);
                Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Settles the supported slide first, then the staged retarget. The retarget counts only if
        /// the pose was accepted, the leg is still planted and its anchor is within 1 mm of the
        /// staged one. Its shift is then added to the leg's running slide, which
        /// BodySupportShiftAllowed weighs against the budget.
        /// </summary>
        private void FinishBodySupportRetarget(bool accepted)
        {
            FinishBodySupportedSlide(accepted);
            int leg = stagedSupportRetargetLeg;
            stagedSupportRetargetLeg = -1;
            if (leg < 0) return;
            if (!accepted || !planted[leg]
              || (anchors[leg] - stagedSupportRetargetAnchor).sqrMagnitude > 1E-06f)
            {
                // An accepted pose that lost the stance reports "actual-support-released", and a
                // rejected pose reports "actual-pose-rejected".
                DiscardBodySupportRetarget(accepted ? "actual-support-released" : "actual-pose-rejected");
                return;
            }
            supportRetargetSlide[leg] += stagedSupportRetargetShift;
            BodySupportRetargetAppliedMetres += stagedSupportRetargetShift;
            BodySupportRetargetApplied++;
            // Clearing the failure marks the latest retarget as successful.
            BodySupportRetargetFailure = null;
        }

        private void DiscardBodySupportRetarget(string reason)
        {
            BodySupportRetargetDiscarded++; BodySupportRetargetFailure = reason;
        }

        /// <summary>
        /// Only a still-valid pending proposal counts as discarded; a staged leg is cleared without
        /// being counted. preserveSupportedSlide leaves the supported slide state intact.
        /// </summary>
        private void ResetBodySupportRetarget(bool preserveSupportedSlide=false)
        {
            if(!preserveSupportedSlide)ResetBodySupportedSlide();
            if (pendingSupportRetarget.valid) DiscardBodySupportRetarget("planner-reset");
            pendingSupportRetarget = default;
            stagedSupportRetargetLeg = -1;
        }

        /// <summary>
        /// Surface-grip diagnostic counters and last-result strings, writable only from this class.
        /// </summary>
        internal int BodySurfaceGripOffers { get; private set; }
        internal int BodySurfaceGripProofs { get; private set; }
        internal int BodySurfaceGripContacts { get; private set; }
        internal int BodySurfaceGripReleases { get; private set; }
        internal int BodySurfaceGripLandings { get; private set; }
        internal string BodySurfaceGripFailure { get; private set; }
        internal string BodySurfaceGripSurface { get; private set; }
        /// <summary>
        /// Drops the current grip target together with its timing and touch flag.
        /// </summary>
        private void ClearSurfaceGrip()
        {
            movingGrip = default; movingGripTick = 0; movingGripTouched = false;
        }
        /// <summary>
        /// A grip surface must pass StablePassageObstacle, have no attached rigidbody, and have no
        /// PhysGrabObject, PhysGrabHinge or Enemy in its parent chain.
        /// </summary>
        private bool GripSurface(Collider surface) =>
            StablePassageObstacle(surface) && !surface.attachedRigidbody
            && !surface.GetComponentInParent<PhysGrabObject>()
            && !surface.GetComponentInParent<PhysGrabHinge>()
            && !surface.GetComponentInParent<Enemy>();
        /// <summary>
        /// Picks one leg to swing as a grip step while the body moves and hands it to
        /// TryStageMovingFootTakeoff in grip-only mode. A false return with handled still false
        /// means no grip step was attempted. It needs a route-eligible move with a nonzero
        /// foot-step delta and all four legs planted in the saved state.
        /// </summary>
        private bool TryStageSurfaceGrip(out bool handled, out string reason)
        {
            handled = false; reason = null;
            if (!movingRouteEligible || bodyFootStepDelta.sqrMagnitude <= 1E-06f) return false;
            for (int i = 0; i < 4; i++) if (!savedPlanted[i]) return false; // no cascade
            var root = transform.position;
            var axis = Vector3.ProjectOnPlane(traversalDirection, Vector3.up).normalized;
            // The per-leg grip budget restarts when it is empty or when the root has advanced more
            // than 0.2 m along the travel axis from where the budget began. Until then, legs whose
            // bit is set are skipped.
            if (gripBudgetMask == 0 || Vector3.Dot(root - gripBudgetOrigin, axis) > 0.2f)
            { gripBudgetOrigin = root; gripBudgetMask = 0; }
            // Legs with a recent adaptive-foot denial get +2 added to their value. A plain leg
            // qualifies only if its anchor is at least 0.25 m ahead of the root along the axis,
            // and the largest value wins. For example, a plain leg at 0.3 scores 0.3, while a
            // denied leg at -0.1 scores 1.9 and is chosen.
            int leg = -1; float lag = float.NegativeInfinity;
            for (int i = 0; i < 4; i++)
            {
                if ((gripBudgetMask & (1 << i)) != 0) continue;
                bool denied = RecentAdaptiveFootDenial(i, root);
                float value = Vector3.Dot(savedAnchors[i] - root, axis);
                if (!denied && value < 0.25f) continue;
                float ordered = value + (denied ? 2 : 0);
                if (ordered <= lag) continue;
                leg = i; lag = ordered;
            }
            if (leg < 0) return false;
            var rotation = savedAnchorSoles[leg];
            // The landing is 0.24 m further along the axis than the saved anchor and keeps the
            // saved sole rotation. Outside clearance mode, LimitPassageFootWidth first narrows it.
            var landing = savedAnchors[leg] + axis * 0.24f;
            if (!clearanceMode) landing = LimitPassageFootWidth(leg, landing, rotation);
            return TryStageMovingFootTakeoff(
                new BodySwing { leg = leg, to = landing }, out handled, out reason,
                gripOnly: true);
        }
        /// <summary>
        /// Searches around the midpoint of the three-support leg's original foot and landing for
        /// surface points the foot could press against. It fills surfaceGripCandidates in ascending
        /// score and returns how many slots are filled. The probe origin is offset by the sole
        /// centre rotated by threeSole and raised 0.15 m.
        /// </summary>
        private int FindSurfaceGrips()
        {
            int count = 0;
            var axis = Vector3.ProjectOnPlane(traversalDirection, Vector3.up).normalized;
            var side = Vector3.Cross(Vector3.up, axis);
            var originalCentre = Vector3.Lerp(threeOriginalFoot, threeLanding, 0.5f);
            var soleCentre = Vector3.zero;
            var soles = Rig.legs[threeLeg].soleOffsets;
            // soleCentre is the mean of the leg's sole offsets in foot-local space.
            foreach (var point in soles) soleCentre += point;
            soleCentre /= soles.Length;
            // Passage hulls are bound on first use. local holds the leg's foot hull points, which
            // are later rotated by the candidate sole.
            if (passageFeet == null) BindPassageHulls(bridge.poses.walker.guard);
            var local = passageFeet[threeLeg];
            var poseCentre = originalCentre + threeSole * soleCentre;
            var origin = poseCentre + Vector3.up * 0.15f;
            // Three lanes sit 0.22 m apart along the travel axis (behind, at and ahead of the
            // centre). Each lane casts ten rays up to 0.68 m: eight horizontal at 45° steps
            // starting along the axis, then straight up and straight down.
            for (int lane = 0; lane < 3; lane++)
            {
                var centre = origin + axis * ((lane - 1) * 0.22f);
                for (int sample = 0; sample < 10; sample++)
                {
                    Vector3 ray;
                    if (sample < 8)
                    {
                        float angle = sample * Mathf.PI * 0.25f;
                        ray = axis * Mathf.Cos(angle) + side * Mathf.Sin(angle);
                    }
                    else ray = sample == 8 ? Vector3.up : Vector3.down;
                    int hits = Physics.RaycastNonAlloc(
                        centre, ray, surfaceGripHits, 0.68f, (int)bridge.poses.solidMask,
                        QueryTriggerInteraction.Ignore);
                    // A full buffer may have dropped hits, possibly the nearest one, so the ray is
                    // skipped rather than trusting a partial set.
                    if (hits == surfaceGripHits.Length) continue; // complete-set guard
                    var hit = new RaycastHit();
                    // Keeps the nearest hit that passes the filters. A closer hit that fails them
                    // does not hide a farther one that passes, because distance is compared only
                    // with the hit already kept.
                    for (int j = 0; j < hits; j++)
                    {
                        var candidate = surfaceGripHits[j];
                        if (hit.collider && candidate.distance >= hit.distance) continue;
                        if (!GripSurface(candidate.collider)) continue;
                        if (candidate.normal.y > 0.75f && candidate.point.y < threeLanding.y + 0.02f)
                            continue; // walkable support below the landing
                        hit = candidate;
                    }
                    if (!hit.collider) continue;
                    // The sole's up follows the hit normal and its forward follows the current
                    // sole forward flattened onto the surface. If that flattened vector is too
                    // short (squared length under 0.04, that is, length under 0.2), the sole's
                    // right crossed with the normal is used instead.
                    Vector3 alignment = Vector3.ProjectOnPlane(
                        threeSole * Vector3.forward, hit.normal);
                    if (alignment.sqrMagnitude < 0.02f * 2)
                        alignment = Vector3.Cross(threeSole * Vector3.right, hit.normal);
                    // The sole turns at most 45 degrees from threeSole toward the surface-aligned
                    // rotation.
                    var sole = Quaternion.RotateTowards(
                        threeSole, Quaternion.LookRotation(alignment, hit.normal), 45);
                    // The hull point lowest along the normal in sole space becomes the tip that
                    // will touch the surface.
                    var localNormal = Quaternion.Inverse(sole) * hit.normal;
                    var tip = Vector3.zero;
                    float low = float.PositiveInfinity;
                    foreach (var point in local)
                    {
                        float lowness = Vector3.Dot(localNormal, point);
                        if (lowness >= low) continue;
                        low = lowness; tip = point;
                    }
                    // Places the foot so its tip lands on the hit point, backed off 4 mm along the
                    // normal. Feet more than 0.06 m behind the original foot along the axis are
                    // dropped.
                    var foot = hit.point - sole * tip + hit.normal * 0.004f;
                    if (Vector3.Dot(foot - threeOriginalFoot, axis) < -0.06f)
                        continue;
                    var displacement = foot - originalCentre;
                    // Only feet within 0.6 m of the path midpoint are kept (0.36 is 0.6 squared).
                    // The score is the squared distance to a point 0.16 m above that midpoint, so
                    // lower is better and contacts near that raised point score best.
                    if (displacement.sqrMagnitude <= 0.36f)
                    {
                        displacement = foot - originalCentre - Vector3.up * 0.16f;
                        float score = displacement.sqrMagnitude;
                        // When the buffer is full, a candidate no better than the current worst is
                        // skipped.
                        if (count == surfaceGripCandidates.Length && score >= surfaceGripCandidates[count - 1].score)
                            continue;
                        // A hit on the same collider within 0.08 m of a kept point counts as a
                        // duplicate (0.0064 is 0.08 squared). The point already kept stays even if
                        // the new one scores better.
                        bool duplicate = false;
                        for (int i = 0; i < count; i++)
                        {
                            var existing = surfaceGripCandidates[i];
                            if (existing.surface != hit.collider) continue;
                            displacement = existing.point - hit.point;
                            if (displacement.sqrMagnitude >= 0.0064f) continue;
                            duplicate = true; break;
                        }
                        if (duplicate) continue;
                        // This is an insertion sort. It starts at the first free slot, or at the
                        // last slot when full so the worst entry is overwritten, and shifts worse
                        // entries down. With four slots holding 0.1, 0.2, 0.3 and 0.4, a new 0.15
                        // lands in slot 1, giving 0.1, 0.15, 0.2, 0.3.
                        int slot = Mathf.Min(count, surfaceGripCandidates.Length - 1);
                        for (; slot > 0 && score < surfaceGripCandidates[slot - 1].score; slot--)
                            surfaceGripCandidates[slot] = surfaceGripCandidates[slot - 1];
                        // The surface transform's position, rotation and lossy scale are recorded
                        // so SurfaceGripCurrent can tell whether the surface has moved since.
                        var target = hit.collider.transform;
                        surfaceGripCandidates[slot] = new SurfaceGrip
                        {
                            surface = hit.collider, point = hit.point, normal = hit.normal,
                            foot = foot, tip = tip, sole = sole, score = score,
                            position = target.position, rotation = target.rotation,
                            scale = target.lossyScale
                        };
                        count = Mathf.Min(count + 1, surfaceGripCandidates.Length);
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// The chosen grip stays valid while its collider exists, is enabled and active, and has no
        /// rigidbody. Its transform must also be within 1 mm in position, RearStandingInset degrees
        /// in rotation and 0.0001 in scale (1E-08 squared) of the recorded values.
        /// </summary>
        private bool SurfaceGripCurrent()
        {
            var collider = movingGrip.surface;
            if (!collider || !collider.enabled || !collider.gameObject.activeInHierarchy
                || collider.attachedRigidbody) return false;
            var transform = collider.transform;
            return (transform.position - movingGrip.position).sqrMagnitude <= 1E-06f
                   && Quaternion.Angle(transform.rotation, movingGrip.rotation)
                      <= RearStandingInset
                   && (transform.lossyScale - movingGrip.scale).sqrMagnitude <= 1E-08f;
        }
        /// <summary>
        /// Confirms the three-support leg's live foot touches the grip. A ray starts at the foot's
        /// tip, lifted SupportRetargetFloorTolerance along the grip normal, and casts back along
        /// the normal against only the grip collider for 0.025 m. The hit normal must be within
        /// about 18 degrees of the recorded one (cosine above 0.95).
        /// </summary>
        private bool GripContactAtFoot()
        {
            var matrix = TrajectoryLiveFoot(threeLeg);
            var rotation = (matrix * Rig.legs[threeLeg].footOffset).rotation;
            var origin = (Vector3)matrix.GetColumn(3) + rotation * movingGrip.tip
                         + movingGrip.normal * SupportRetargetFloorTolerance;
            return movingGrip.surface.Raycast(
                       new Ray(origin, -movingGrip.normal), out var hit,
                       0.025f)
                   && Vector3.Dot(hit.normal, movingGrip.normal)
                      > 0.95f;
        }
        /// <summary>
        /// Follows a four-segment path over phase = elapsed / movingGripTick. Phase 0 to 1 lifts
        /// from the original foot to a start point, 1 to 2 reaches the grip foot, 2 to 3 backs off
        /// to a terminal point, and beyond 3 descends to the landing. Because Lerp clamps its
        /// weight, the foot rests at the landing from phase 4 on and at the original foot for
        /// negative elapsed.
        /// </summary>
        private Vector3 MovingGripTarget(float elapsed, out Quaternion sole)
        {
            float phase = elapsed / movingGripTick;
            // The start point is 45% of the way to the grip, lifted 0.06 m along the grip normal
            // and 0.06 m up. The terminal point is 40% of the way from the grip toward the
            // landing, 0.09 m along the normal and 0.04 m up.
            var started = Vector3.Lerp(threeOriginalFoot, movingGrip.foot,
                0.45f)
                          + movingGrip.normal * 0.06f
                          + Vector3.up * 0.06f;
            var terminal = Vector3.Lerp(movingGrip.foot, threeLanding, 0.4f)
                           + movingGrip.normal * 0.09f
                           + Vector3.up * 0.04f;
            // The sole blends toward the grip rotation with weight 1 - 0.7|phase - 2|, clamped.
            // That gives 1 at phase 2, 0.3 at phases 1 and 3, and 0 before about 0.57 or after
            // about 3.43.
            sole = Quaternion.Slerp(
                threeSole, movingGrip.sole,
                Mathf.Clamp01(1f - Mathf.Abs(phase - 2f)
                              * 0.7f));
            if (phase <= 1f)
                return Vector3.Lerp(threeOriginalFoot, started, phase);
            if (phase <= 2f)
                return Vector3.Lerp(
                    started, movingGrip.foot,
                    phase - 1f);
            if (phase <= 3f)
                return Vector3.Lerp(
                    movingGrip.foot, terminal,
                    phase - 2f);
            return Vector3.Lerp(terminal, threeLanding,
                phase - 3f);
        }

        /// <summary>
        /// Read-only diagnostics of the three-support state, mostly forwarding private fields.
        /// </summary>
        internal bool BodyThreeSupportOwns => threePhase != ThreePhase.None;
        internal bool BodyThreeSupportAdvancing => threePhase == ThreePhase.Advance;
        /// <summary>
        /// Holding means a recovery is pending, or the planner owns the body in a phase other than
        /// Advance or Moving.
        /// </summary>
        internal bool BodyThreeSupportHolding => threeRecoveryPending || (BodyThreeSupportOwns && !BodyThreeSupportAdvancing && threePhase != ThreePhase.Moving);
        internal string BodyThreeSupportPhase => threePhase.ToString();
        internal int BodyThreeSupportLeg => threeLeg;
        internal int BodyThreeSupportMask => threeMask;
        internal int BodyThreeSupportAcceptedMask { get; private set; }
        internal bool BodyThreeSupportHandledFrame => threeHandledFrame;
        internal int BodyThreeSupportVariant => threeVariant;
        internal int BodyThreeSupportTask => threeTask;
        internal int BodyThreeSupportEdge => threeEdge;
        internal int BodyThreeSupportLine => threeLine;
        internal int BodyThreeSupportProbeVariant { get; private set; }
        internal int BodyThreeSupportPlanEdge { get; private set; }
        internal int BodyThreeSupportExitTarget { get; private set; }
        internal string BodyThreeSupportPlanKind { get; private set; }
        internal string BodyThreeSupportProbeStage { get; private set; }
        internal float BodyThreeSupportProbeSample { get; private set; }
        internal Vector3 BodyThreeSupportProbeRoot { get; private set; }
        internal string BodyThreeSupportProbeFailure { get; private set; }
        internal Vector3 BodyThreeSupportGoal => threeGoal;
        internal Vector3 BodyThreeSupportRequestedGoal => threeRequestedGoal;
        /// <summary>
        /// The requested length ignores height; it is the horizontal distance from origin to
        /// requested goal.
        /// </summary>
        internal float BodyThreeSupportRequestedLength =>
            Vector3.ProjectOnPlane(threeRequestedGoal - threeOrigin, Vector3.up).magnitude;
        internal float BodyThreeSupportProvedLength { get; private set; }
        internal bool BodyThreeSupportPlanAccepted => threePlanAccepted;
        internal bool BodyThreeSupportPrefixCandidate => threePrefixCandidate;
        internal int BodyThreeSupportPrefixPlans { get; private set; }
        internal string BodyThreeSupportPrefixFailure { get; private set; }
        internal string BodyThreeSupportPrefixFailureStage { get; private set; }
        internal float BodyThreeSupportPrefixFailureSample { get; private set; }
        internal Vector3 BodyThreeSupportPrefixFailureRoot { get; private set; }
        internal Vector3 BodyThreeSupportOrigin => threeOrigin;
        /// <summary>
        /// Seconds left until threeDeadline, never negative, and zero when the planner does not own
        /// the body.
        /// </summary>
        internal double BodyThreeSupportRemaining => BodyThreeSupportOwns
            ? Math.Max(0, threeDeadline - Time.timeAsDouble) : 0;
        internal int BodyThreeSupportPlans { get; private set; }
        internal int BodyThreeSupportLandings { get; private set; }
        internal int BodyThreeSupportAborts { get; private set; }
        internal int BodyThreeSupportAbortReconciliations { get; private set; }
        internal bool BodyThreeSupportAbortSupportsReconciled => threeAbortReconciled;
        internal int BodyThreeSupportFailures { get; private set; }
        internal int BodyThreeSupportFits { get; private set; }
        internal int BodyThreeSupportSamples { get; private set; }
        internal string BodyThreeSupportFailure { get; private set; }
        /// <summary>
        /// Horizontal root displacement from the origin, projected on the direction to the goal;
        /// zero when not owning.
        /// </summary>
        internal float BodyThreeSupportDistance => BodyThreeSupportOwns
            ? Vector3.Dot(Vector3.ProjectOnPlane(transform.position - threeOrigin, Vector3.up), (threeGoal - threeOrigin).normalized) : 0;
        internal double BodyThreeSupportMaxWorkMilliseconds { get; private set; }
        /// <summary>
        /// Snapshots the current four foot points and soles into the present-foot arrays.
        /// </summary>
        private void SaveThreeFootMetadata()
        {
            Array.Copy(points, threePresentPoints, 4);
            Array.Copy(soles, threePresentSoles, 4);
        }
        private ThreePose NewThreePose() => new ThreePose(Rig.bindings.Length, Rig.NativeWorld.Length);
        /// <summary>
        /// Buffers are reused while the rig's native and binding counts still match. Otherwise
        /// every pose slot is rebuilt, including ThreeMainNodes main poses and 18 exit poses, and
        /// the probe authored buffer is resized to authored.
        /// </summary>
        private void ThreeBuffers()
        {
            if (threeMain != null && threeMain[0].native.Length == Rig.NativeWorld.Length
              && threeMain[0].position.Length == Rig.bindings.Length) return;
            threeMain = new ThreePose[ThreeMainNodes];
            for (int i = 0; i < threeMain.Length; i++) threeMain[i] = NewThreePose();
            threeExits = new ThreePose[18];
            for (int i = 0; i < threeExits.Length; i++) threeExits[i] = NewThreePose();
            threeLive = NewThreePose(); threeFrom = NewThreePose(); threeTo = NewThreePose();
            threeTemp = NewThreePose(); threeExitFrom = NewThreePose();
            threeExitMid = NewThreePose(); threeExitEnd = NewThreePose();
            threeExecutionFrom = NewThreePose(); threeExecutionTo = NewThreePose();
            threeProbePose = NewThreePose(); threeAbortPose = NewThreePose();
            threeProbeAuthored = new Matrix4x4[authored.Length];
        }
        /// <summary>
        /// Records the root position and heading, the native world matrices, and every bone's local
        /// position, rotation and scale.
        /// </summary>
        private void CaptureThree(ThreePose pose)
        {
            pose.root = transform.position; pose.heading = transform.rotation;
            Array.Copy(Rig.NativeWorld, pose.native, pose.native.Length);
            for (int i = 0; i < Rig.bindings.Length; i++)
            {
                var bone = Rig.bindings[i].bone;
                pose.position[i] = bone.localPosition;
                pose.rotation[i] = bone.localRotation;
                pose.scale[i] = bone.localScale;
            }
        }
        private static void CopyThree(ThreePose from, ThreePose to)
        {
            to.root = from.root; to.heading = from.heading;
            Array.Copy(from.native, to.native, from.native.Length);
            Array.Copy(from.position, to.position, from.position.Length);
            Array.Copy(from.rotation, to.rotation, from.rotation.Length);
            Array.Copy(from.scale, to.scale, from.scale.Length);
        }
        /// <summary>
        /// Reverses CaptureThree. The root moves only when root is true, while bones and native
        /// world matrices are always written.
        /// </summary>
        private void ApplyThree(ThreePose pose, bool root = false)
        {
            if (root) transform.SetPositionAndRotation(pose.root, pose.heading);
            for (int i = 0; i < Rig.bindings.Length; i++)
            {
                var bone = Rig.bindings[i].bone;
                bone.SetLocalPositionAndRotation(pose.position[i], pose.rotation[i]);
                bone.localScale = pose.scale[i];
            }
            Array.Copy(pose.native, Rig.NativeWorld, pose.native.Length);
        }
        /// <summary>
        /// Runs work as a trial. It snapshots the pose, rig scratch, authored matrices, foot points
        /// and soles, guard masks, blocking collider and repair-source flag. Work then runs with
        /// repair sourcing on, the solid mask as terrain, the support mask for turning and no
        /// pursuit support. The finally block restores every snapshot even if work throws, so only
        /// the result and state outside that list survive. The slowest run's wall-clock
        /// milliseconds go into BodyThreeSupportMaxWorkMilliseconds.
        /// </summary>
        private bool ThreeProbe(Func<bool> work)
        {
            CaptureThree(threeProbePose);
            threeProbeRig = Rig.CaptureScratch(threeProbeRig);
            Array.Copy(authored, threeProbeAuthored, authored.Length);
            Array.Copy(points, threeProbePoints, 4);
            Array.Copy(soles, threeProbeSoles, 4);
            var guard = bridge.poses.walker.guard;
            var mask = guard.terrainMask;
            var support = guard.TurningSupportMask;
            var pursuit = guard.PursuitSupportMask;
            var blocking = guard.BlockingCollider;
            var flags = usingBodyRepairSource;
            double start = Time.realtimeSinceStartupAsDouble;
            try
            {
                usingBodyRepairSource = true;
                guard.terrainMask = bridge.poses.solidMask;
                guard.TurningSupportMask = bridge.poses.supportMask;
                guard.PursuitSupportMask = default;
                return work();
            }
            finally
            {
                ApplyThree(threeProbePose, true);
                Rig.RestoreScratch(threeProbeRig);
                Array.Copy(threeProbeAuthored, authored, authored.Length);
                Array.Copy(threeProbePoints, points, 4);
                Array.Copy(threeProbeSoles, soles, 4);
                usingBodyRepairSource = flags;
                guard.terrainMask = mask; guard.TurningSupportMask = support;
                guard.PursuitSupportMask = pursuit; guard.BlockingCollider = blocking;
                // SyncTransforms makes the restored root and bones visible to physics before later
                // queries.
                Physics.SyncTransforms();
                BodyThreeSupportMaxWorkMilliseconds = Math.Max(
                    BodyThreeSupportMaxWorkMilliseconds, (Time.realtimeSinceStartupAsDouble - start) * 1000.0);
            }
        }
        /// <summary>
        /// Validates the pose now on the rig: a finite root and bones, a passing
        /// guard.ClearSupportPose, and every leg in mask grounded within
        /// SupportRetargetFloorTolerance. With exactAnchors, legs also in anchorMask (all four by
        /// default) must sit within 1 mm of threeSupports. Each call counts as one sample, and
        /// reason names the first failing check, for example "three-support:2".
        /// </summary>
        private bool ThreeClear(int mask, bool exactAnchors, out string reason,
                                int anchorMask = (1 << 4) - 1)
        {
            BodyThreeSupportSamples++;
            if (!ObruchnikPhysicsNumbers.Finite(transform.position)
              || !ObruchnikPhysicsNumbers.Finite(transform.rotation))
            { reason = "three-nonfinite-root"; return false; }
            foreach (var binding in Rig.bindings)
            {
                var bone = binding.bone;
                if (!ObruchnikPhysicsNumbers.Finite(bone.position)
                  || !ObruchnikPhysicsNumbers.Finite(bone.rotation)
                  || !ObruchnikPhysicsNumbers.Finite(bone.lossyScale))
                { reason = "three-nonfinite-bone"; return false; }
            }
            var guard = bridge.poses.walker.guard;
            if (!guard.ClearSupportPose())
            { reason = "three-skin:" + guard.LastFailure; return false; }
            for (int leg = 0; leg < 4; leg++)
            {
                if ((mask & (1 << leg)) == 0) continue;
                var foot = TrajectoryLiveFoot(leg);
                var position = (Vector3)foot.GetColumn(3);
                var rotation = (foot * Rig.legs[leg].footOffset).rotation;
                if (Ground(leg, position, rotation, out var terrain, out _)
                    && Mathf.Abs(terrain.y - position.y) <= SupportRetargetFloorTolerance
                    && (!exactAnchors || (anchorMask & (1 << leg)) == 0
                        || (position - threeSupports[leg]).sqrMagnitude <= 1E-06f)) continue;
                reason = "three-support:" + leg; return false;
            }
            // Poses for a moving task or moving proof must also pass MovingFeetFlat for the masked
            // feet.
            if (threeMovingTask || movingProof)
                if (!MovingFeetFlat(mask, out reason)) return false;
            reason = null; return true;
        }
        /// <summary>
        /// Walks from one pose to another in eight equal steps, taking nine samples, or eight when
        /// the start was already checked. Only bone locals are interpolated; the root does not
        /// move. Each sample must pass ThreeClear with threeMask. The final sample can swap in
        /// finalSupportMask and also demands exact anchors for legs in threeMask.
        /// </summary>
        private bool ThreeTransition(ThreePose from, ThreePose to, out string reason,
                                     bool startChecked = false, int finalSupportMask = 0)
        {
            for (int sample = startChecked ? 1 : 0; sample <= 8; sample++)
            {
                float w = sample / 8f;
                // Probe stage, weight and root are published before each check so a failure shows
                // where it happened.
                BodyThreeSupportProbeStage = "pose";
                BodyThreeSupportProbeSample = w;
                BodyThreeSupportProbeRoot = transform.position;
                for (int i = 0; i < Rig.bindings.Length; i++)
                {
                    var bone = Rig.bindings[i].bone;
                    bone.SetLocalPositionAndRotation(
                        Vector3.Lerp(from.position[i], to.position[i], w),
                        Quaternion.Slerp(from.rotation[i], to.rotation[i], w));
                    bone.localScale = Vector3.Lerp(from.scale[i], to.scale[i], w);
                }
                int sampleMask = sample == 8 && finalSupportMask != 0 ? finalSupportMask : threeMask;
                // On failure the bones stay at the failing sample and NativeWorld is left
                // unchanged.
                if (!ThreeClear(sampleMask, sample == 8, out reason, threeMask)) return false;
            }
            // Only a fully clear transition copies the target native matrices into the rig.
            Array.Copy(to.native, Rig.NativeWorld, to.native.Length);
            reason = null; return true;
        }
    }
}
