/*
 * Plans and plays single-foot steps that let a four-legged body cross a narrow passage while the
 * other three feet stay planted. A search snapshots the feet, proposes a target for one foot (with
 * an optional chained second rear step), and accepts it only if ThreeProbe-wrapped checks show
 * that the swing and a stretch of body carry stay clear. AdvancePassageSearch runs that search as
 * a lazy enumerator, a slice per fixed tick. TryPresentTimedRearStep then plays the accepted plan
 * one fixed step at a time, hands off to the chained step on landing, and returns control to the
 * stride cycle once the body has advanced far enough. The shared timedRear*, threeSupports and
 * passageSupportPlan fields carry state between these stages, so the search has to be started
 * before it is advanced.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// Starts a forefoot step in a linked passage by trying each forefoot target until one
        /// lands and proves. It returns false without side effects when a rear step is already
        /// queued, when not all four contact bits are set, or when the body is less than 0.22 m
        /// past the portal plane. Unless the call is planned, it also needs at least two rear
        /// attempts, and their frame must lie within 0.4 m of the portal (0.16 is 0.4 squared).
        /// </summary>
        private bool TryStartLinkedForefoot(int requestedLeg = -1, bool planned = false)
        {
            if (timedRearLeg >= 0 || contacts != 15 || !LinkedPassageApproach || clearanceMode ||
                !strideCycleActive || (!planned && (timedRearAttempts < 2 ||
                (timedRearFrame - portalPoint).sqrMagnitude >= 0.16f)) || Vector3.Dot(
                transform.position - portalPoint, portalDirection) < 0.22f) return false;
            // A refused offer is not retried for 0.45 s unless the root has moved at least 0.08 m
            // (0.0064 = 0.08²).
            var root = transform.position; var now = Time.timeAsDouble;
            if (now < forefootOfferAt && (root - forefootOfferRoot).sqrMagnitude < 0.0064f) return false;
            forefootOfferAt = now + 0.45; forefootOfferRoot = root;
            // Root, heading and the contact snapshot are taken before the loop because the target
            // search and the proof both read them.
            ThreeBuffers(); timedRearRoot = root; timedRearHeading = transform.rotation;
            // The frame and axis are switched to this portal for the search; the saved values are
            // put back if no target works.
            var previousFrame = timedRearFrame; var previousAxis = timedRearAxis;
            timedRearFrame = portalPoint; timedRearAxis = portalDirection; CapturePassageContacts();
            for (var leg = 0; leg < 4; leg++)
            {
                // Only legs with a positive rest z are tried here, so the rear legs are skipped.
                var native = Rig.legs[leg]; if (native.rest.z <= 0f) continue;
                // Only the requested foreleg moves; its partner stays put.
                if (requestedLeg >= 0 && requestedLeg != leg) continue;
                // outward points toward the leg's own side (sign of rest.x), so subtracting
                // support.lateral moves the target toward the centre line.
                var outward = Vector3.Cross(Vector3.up, timedRearAxis) * Mathf.Sign(native.rest.x);
                var hip = threeSupports[leg]; var hipSole = threeSupportSoles[leg];
                foreach (var support in forefootTargets)
                {
                    var candidate = hip + timedRearAxis * support.forward - outward * support.lateral;
                    // Targets less than 0.08 m past the portal plane are dropped so the forefoot
                    // lands clearly inside the passage.
                    if (Vector3.Dot(candidate - portalPoint, portalDirection) < 0.08f)
                        continue;
                    if (!Ground(leg, candidate, hipSole, out var landing, out _)) continue;
                    var step = new PassageStep { leg = leg, from = hip, to = landing, sole = hipSole,
                        landingSole = hipSole, lift = support.lift };
                    // The step has to hold for at least 6 of 18 carry ticks; a failed swing gives
                    // null, which GetValueOrDefault turns into 0 and so rejects.
                    var first = ProvePassagePlan(step, 18, out _);
                    if (first.GetValueOrDefault() < 6) continue;
                    // A portal more than 0.4 m from the previous frame counts as a new passage, so
                    // the rear-attempt count and first-landing flag start over.
                    if ((previousFrame - portalPoint).sqrMagnitude > 0.16f)
                    { timedRearAttempts = 0; timedRearFirstLanded = false; }
                    // The plan's duration comes from the proven ticks: 18 accepted ticks give (18
                    // − 1) × 0.02 = 0.34.
                    AcceptPassagePlan(new PassageSupportPlan(step,
                        (first.Value - 1) * 0.02f, null, 0f, -1));
                    timedRearElapsed = 0; timedForefoot = true; StartTimedRearStep("forefoot-start");
                    return true;
                }
            }
            // Reached only when no foreleg and target pair proved.
            CancelTimedRearStep(); timedRearFrame = previousFrame; timedRearAxis = previousAxis;
            return false;
        }

        /// <summary>
        /// Resetting timedRearLastTick to negative infinity keeps the first call of
        /// TryPresentTimedRearStep on this fixed tick from being skipped as a repeat.
        /// </summary>
        private void StartTimedRearStep(string stage)
        {
            timedRearAt = Time.fixedTimeAsDouble; timedRearLastTick = double.NegativeInfinity;
            timedRearStarted = true; TimedRearTrace(stage);
        }

        /// <summary>
        /// Queues the next rear leg after a linked rear step has moved the body on. Any foreleg
        /// anchored less than 0.04 m past the portal blocks the queue. Among the rear legs (rest z
        /// below zero), the one whose hip is furthest ahead of its anchor along the axis wins, and
        /// only if that lead is over 0.30 m. For example, leads of 0.28 and 0.41 pick the second
        /// leg.
        /// </summary>
        private bool QueueNextLinkedRear()
        {
            var native = transform.localToWorldMatrix * Rig.nativeToLocal;
            var leg = -1; var behind = 0.30f;
            for (var index = 0; index < 4; index++)
            {
                if (Rig.legs[index].rest.z >= 0f)
                {
                    if (Vector3.Dot(anchors[index] - portalPoint, portalDirection) < 0.04f) return false;
                    continue;
                }
                var trailing = Vector3.Dot(native.MultiplyPoint3x4(
                    Rig.NativeWorld[Rig.legs[index].hip].GetColumn(3)) - anchors[index], timedRearAxis);
                if (trailing > behind) { leg = index; behind = trailing; }
            }
            if (leg < 0) return false;
            // Any step in progress is cancelled before the new leg is set, and the attempt count
            // goes up so later stages can tell a first rear placement from a repeat.
            CancelTimedRearStep(); timedRearLeg = leg; timedRearAttempts++;
            return true;
        }

        /// <summary>
        /// Snapshots each live foot position and sole rotation into threeSupports and
        /// threeSupportSoles, the supports every target search and proof reads from.
        /// </summary>
        private void CapturePassageContacts()
        {
            for (var index = 0; index < 4; index++)
            {
                var pose = TrajectoryLiveFoot(index);
                threeSupports[index] = pose.GetColumn(3);
                threeSupportSoles[index] = (pose * Rig.legs[index].footOffset).rotation;
            }
        }

        /// <summary>
        /// Gives the foot position along a swing. The horizontal motion eases in and out with
        /// smoothstep. Height is lift × (4p(1 − p))², which is zero at both ends with a flat
        /// take-off and peaks at lift when p = 0.5. At p = 0.25 the arc is 0.75, so the height is
        /// 0.5625 × lift.
        /// </summary>
        private Vector3 TimedRearFoot(PassageStep step, float elapsed)
        {
            var phase = Mathf.Clamp01(elapsed / step.Seconds);
            var slide = phase * phase * (3 - 2 * phase);
            var arc = 4 * phase * (1 - phase);
            return Vector3.Lerp(step.from, step.to, slide) + Vector3.up * (step.lift * arc * arc);
        }

        /// <summary>
        /// Turns the sole with the same smoothstep as the foot's travel, so rotation and position
        /// finish together.
        /// </summary>
        private Quaternion TimedRearSoleAt(PassageStep step, float elapsed)
        {
            var phase = Mathf.Clamp01(elapsed / step.Seconds);
            return Quaternion.Slerp(step.sole, step.landingSole, phase * phase * (3 - 2 * phase));
        }

        /// <summary>
        /// Samples foot and sole at a time in the swing. The shelter correction from
        /// KeepFootOutsideShelter, which may move foot by ref, is only asked for mid-swing in a
        /// linked approach. Outside a linked approach, and at or after the end of the swing, the
        /// sample passes unchanged.
        /// </summary>
        private bool TimedRearSample(PassageStep step, float elapsed, out Vector3 foot,
            out Quaternion sole, out string reason)
        {
            foot = TimedRearFoot(step, elapsed); sole = TimedRearSoleAt(step, elapsed);
            reason = null;
            if (!linkedPassageApproach || elapsed >= step.Seconds ||
                KeepFootOutsideShelter(step.leg, timedRearAxis, sole, ref foot)) return true;
            reason = "rear-swing-shelter"; return false;
        }

        /// <summary>
        /// Writes a diagnostics event for the timed rear step; exitMetres stays 0 until the step
        /// has landed, because timedRearExitRoot is only set on landing.
        /// </summary>
        private void TimedRearTrace(string stage, string reason = null)
        {
            ObruchnikDiagnostics.Event(bridge, "timed-rear-step", new JObject
            {
                ["stage"] = stage, ["leg"] = timedRearLeg, ["reason"] = reason,
                ["placement"] = timedRearAttempts,
                ["plannedExitMetres"] = TimedRearExitDistance,
                ["lateralMetres"] = TimedRearCarryLateral,
                ["limitLeg"] = passageSupportPlan.limitingLeg,
                ["phaseSeconds"] = timedRearElapsed,
                ["liftMetres"] = timedPassageStep.lift,
                ["swingMetres"] = Vector3.Dot(timedPassageStep.to - timedPassageStep.from, timedRearAxis),
                ["exitMetres"] = timedRearLanded
                    ? Vector3.Dot(transform.position - timedRearExitRoot, timedRearAxis) : 0f,
            });
        }

        /// <summary>
        /// Prepares a search that AdvancePassageSearch will step through. Root and heading go into
        /// both the timed-rear and search fields, so the search can later tell whether the body
        /// moved. The search tick is set to negative infinity so the first advance runs. More than
        /// one prior attempt selects the second-step variants.
        /// </summary>
        private void BeginPassageSearch(bool forecast)
        {
            ThreeBuffers();
            timedRearRoot = passageSearchRoot = transform.position;
            timedRearHeading = passageSearchHeading = transform.rotation;
            CapturePassageContacts(); timedRearElapsed = 0;
            passageSearchTick = double.NegativeInfinity;
            passageSearchForecast = forecast;
            passageSearchFailure = null;
            passageSearch = SearchPassageSupport(timedRearLeg, timedRearAttempts > 1).GetEnumerator();
        }

        /// <summary>
        /// Steps the search at most once per fixed tick. It stops when the body has drifted more
        /// than 0.018 m or turned 1° or more since the search began. The enumerator is drained
        /// until the first non-null plan, which is accepted and started, so the order of yields is
        /// the order of preference. Null entries are pause points: after 14 ms of real time the
        /// call returns true and resumes on a later tick.
        /// </summary>
        private bool AdvancePassageSearch()
        {
            var fixedTick = Time.fixedTimeAsDouble;
            if (passageSearchTick == fixedTick) return true;
            passageSearchTick = fixedTick;
            var stable = (transform.position - passageSearchRoot).sqrMagnitude <= 0.018f * 0.018f &&
                Quaternion.Angle(transform.rotation, passageSearchHeading) < 1f;
            var started = Time.realtimeSinceStartupAsDouble;
            try
            {
                while (stable && passageSearch.MoveNext())
                {
                    var plan = passageSearch.Current;
                    if (plan == null)
                    {
                        if (Time.realtimeSinceStartupAsDouble - started >= 0.014) return true;
                        continue;
                    }
                    passageSearch.Dispose();
                    passageSearch = null;
                    AcceptPassagePlan(plan.Value);
                    StartTimedRearStep(passageSearchForecast ? "forecast-start" : "start");
                    return true;
                }
            }
            finally
            {
                // Runs on every exit path, so the largest planning cost per tick is recorded even
                // when a plan is accepted mid-loop.
                MaxPassagePlanningTickMilliseconds = Math.Max(
                    MaxPassagePlanningTickMilliseconds,
                    (Time.realtimeSinceStartupAsDouble - started) * 1000);
            }
            // Reached when the enumerator ran out or the body was not stable; in the unstable case
            // the search never ran, so the reason is search-root-moved.
            TimedRearTrace(passageSearchForecast ? "forecast-refused" : "refused",
                stable ? passageSearchFailure : "search-root-moved");
            // A refused forecast clears the attempt count.
            if (passageSearchForecast) timedRearAttempts = 0;
            CancelTimedRearStep();
            return false;
        }

        /// <summary>
        /// Orders the strategies for a rear step. Outside a linked approach, only the standalone
        /// search runs, and only when the leg trails by at least 0.30 m. In a linked approach, a
        /// first attempt with the root less than 0.32 m past the portal first tries the
        /// single-inset paired search. Next comes a single linked step if the leg trails by at
        /// least 0.12 m, then the full paired search, each earlier strategy ending the sequence at
        /// its first plan.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> SearchPassageSupport(int leg, bool second)
        {
            var trailing = PassageTrailing(leg);
            if (!linkedPassageApproach)
            {
                if (trailing < 0.30f) { passageSearchFailure = "rear-not-trailing"; yield break; }
                foreach (var plan in SearchStandaloneSupport(leg, trailing, second))
                    yield return plan;
                yield break;
            }
            var firstPass = !second && Vector3.Dot(timedRearRoot - portalPoint, timedRearAxis) < 0.32f;
            if (firstPass)
                foreach (var paired in SearchLinkedSupportPair(leg, true))
                { yield return paired; if (paired != null) yield break; }
            if (trailing >= 0.12f)
                foreach (var single in SearchSingleLinkedSupport(leg, trailing, second))
                { yield return single; if (single != null) yield break; }
            foreach (var paired in SearchLinkedSupportPair(leg)) yield return paired;
        }

        /// <summary>
        /// How far the leg's hip is ahead of its captured support along the passage axis: the
        /// native hip position goes through nativeToLocal and then the transform into world space.
        /// A hip 0.35 m ahead of its foot gives 0.35, and a foot ahead of its hip gives a negative
        /// value.
        /// </summary>
        private float PassageTrailing(int leg)
        {
            return Vector3.Dot((transform.localToWorldMatrix * Rig.nativeToLocal)
                .MultiplyPoint3x4(Rig.NativeWorld[Rig.legs[leg].hip].GetColumn(3)) - threeSupports[leg],
                timedRearAxis);
        }

        /// <summary>
        /// Searches a standalone rear step over reach, inset, lift (shape.Item1), yaw and retreat.
        /// Every reach is capped at trailing + 0.02 m; with the 0.30 m trailing the caller
        /// requires, the reaches are 0.22, 0.16 and 0.12.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> SearchStandaloneSupport(int leg, float trailing,
            bool second)
        {
            var quarterStride = Mathf.Min(0.22f, trailing + 0.02f);
            foreach (var reach in new[] { quarterStride, Mathf.Min(0.16f, trailing + 0.02f),
                Mathf.Min(0.12f, trailing + 0.02f) })
                foreach (var inset in new[] { NarrowConditions.SupportInset, 0.10f, 0.08f, 0.06f,
                    0.04f })
                    foreach (var shape in new[] { (0.075f, 0.040f), (0.115f, 0.060f),
                        (0.070f, 0.020f), (0.100f, 0.030f) })
                        foreach (var yaw in new[] { -12f, -6f, 0f, 6f, 12f })
                            foreach (var retreat in new[] { 0.028f, 0.020f, 0f })
                            {
                                // Each candidate must first find ground, then prove over 18 carry
                                // ticks; the latest failure reason is kept for the refused trace.
                                if (!TryPassageTarget(leg, reach, inset, shape.Item1, yaw,
                                    out var unproven)) continue;
                                var first = ProvePassagePlan(unproven, 18, out var failure);
                                if (first == null)
                                {
                                    passageSearchFailure = failure; continue;
                                }
                                // Ticks left for the chained step: 18 − first + 1, so 18 proven
                                // ticks leave 1 and 10 leave 9.
                                var remaining = 18 - first.Value + 1;
                                var remainingSeconds = remaining * LocomotionCadence.Seconds;
                                PassageStep? nextFoot = null;
                                // On a second attempt a chained rear step must also find footing
                                // and prove within the remaining ticks.
                                if (second)
                                {
                                    if (!TryChainedPassageStep(unproven, reach, inset, shape.Item1, out var next,
                                        out failure))
                                    { passageSearchFailure = failure; continue; }
                                    string secondFailure;
                                    var extra = ProvePassagePlan(next, remaining, out secondFailure);
                                    if (extra == null)
                                    {
                                        passageSearchFailure = secondFailure;
                                        continue;
                                    }
                                    var rearward = Vector3.Dot(threeSupports[leg] - unproven.from,
                                        timedRearAxis);
                                    // The headroom demand is the larger of 0.06 m and three
                                    // quarters of the trailing, plus rearward, less two strides;
                                    // the chained step's proven ticks times the stride must cover
                                    // it when HeadroomFit is on.
                                    var required = Mathf.Max(0.06f, trailing * 0.75f) + rearward -
                                        2f * LocomotionCadence.Stride;
                                    if (NarrowConditions.HeadroomFit &&
                                        extra.Value * LocomotionCadence.Stride < required)
                                    {
                                        passageSearchFailure = "headroom";
                                        continue;
                                    }
                                    nextFoot = next;
                                }
                                // Retreats are offered to forecasts only.
                                if (!passageSearchForecast && retreat > 0f) continue;
                                // The last argument −1 marks the plan as having no limiting leg.
                                yield return new PassageSupportPlan(unproven, remainingSeconds, nextFoot,
                                    retreat, -1);
                            }
        }

        /// <summary>
        /// Searches a single linked rear step whose reach is fixed at trailing + 0.02 m, varying
        /// inset, lift (shape.Item1), yaw and proof length (24, then 22 carry ticks).
        /// </summary>
        private IEnumerable<PassageSupportPlan?> SearchSingleLinkedSupport(int leg, float trailing,
            bool second)
        {
            foreach (var inset in new[] { NarrowConditions.SupportInset,
                0.06f, 0.075f, 0.055f, 0.045f, 0.035f })
                foreach (var shape in new[] { (0.092f, 0.044f), (0.09f, 0.05f), (0.09f, 0.06f),
                    (0.09f, 0.07f), (0.09f, 0.08f), (0.09f, 0.09f), (0.09f, 0.055f),
                    (0.09f, 0.065f), (0.09f, 0.075f), (0.07f, 0.045f), (0.07f, 0.055f),
                    (0.07f, 0.065f), (0.07f, 0.075f), (0.04f, 0.045f), (0.04f, 0.055f),
                    (0.04f, 0.065f), (0.04f, 0.075f) })
                    foreach (var yaw in new[] { -6f, 0f, 6f })
                        foreach (var retreat in new[] { 0f })
                            foreach (var proof in new[] { 24, 22 })
                            {
                                if (!TryLinkedPassageTarget(leg, trailing, inset, shape.Item1, yaw,
                                    out var unproven)) continue;
                                var first = ProvePassagePlan(unproven, proof, out var failure);
                                if (first == null) { passageSearchFailure = failure; continue; }
                                if (second)
                                {
                                    // A chained step is proven over 20 − 8 = 12 ticks, and a first
                                    // step that needed more than 22 − 12 = 10 ticks is refused; 11
                                    // is rejected and 10 passes.
                                    const int remaining = 20 - 8;
                                    if (remaining < 1 || first.Value > 22 - remaining)
                                    { passageSearchFailure = "distance-exceeds-headroom"; continue; }
                                    if (!TryChainedPassageStep(unproven, requireTrailing: true,
                                        shape.Item1, out var next, out failure)) { passageSearchFailure = failure; continue; }
                                    string secondFailure;
                                    var extra = ProvePassagePlan(next, remaining, out secondFailure);
                                    if (extra == null)
                                    { passageSearchFailure = secondFailure; continue; }
                                    // Headroom demand for the pair is the negated sum of both
                                    // proven tick counts less two strides, measured against 1.5
                                    // cadence periods and HeadroomFraction with a 1e-6 tolerance.
                                    var required = -(first.Value + extra.Value -
                                        2f * LocomotionCadence.Stride);
                                    const float stridePlan = 1.5f * LocomotionCadence.Seconds;
                                    if (NarrowConditions.HeadroomFit && required / stridePlan > NarrowConditions.HeadroomFraction + 1e-6f)
                                    { passageSearchFailure = "headroom"; continue; }
                                    // A paired plan carries 4 cadence periods of time, while the
                                    // single plan below carries 20.
                                    yield return new PassageSupportPlan(unproven,
                                        4 * LocomotionCadence.Seconds, next, retreat, -1);
                                    continue;
                                }
                                yield return new PassageSupportPlan(unproven,
                                    20 * LocomotionCadence.Seconds, null, retreat, -1);
                            }
        }

        /// <summary>
        /// Stores the plan and clears timedSecondStep, so that the chained step, if any, starts
        /// once on the first landing.
        /// </summary>
        private void AcceptPassagePlan(PassageSupportPlan plan)
        {
            passageSupportPlan = plan; timedSecondStep = false;
            ActivatePassageStep(plan.first);
        }

        private void ActivatePassageStep(PassageStep step)
        {
            timedPassageStep = step; timedRearLeg = step.leg;
            UsePassageSupportMask(step);
        }

        private void UsePassageSupportMask(PassageStep step)
        {
            // The support mask is all four bits less the swinging leg: leg 2 gives 15 & ~4 = 11
            // (binary 1011).
            threeLeg = step.leg; threeMask = 15 & ~(1 << step.leg);
        }

        /// <summary>
        /// Builds a step from the captured support: reach along the axis, inset toward the centre
        /// line, and sole yaw mirrored by side so that a positive yaw turns left and right feet
        /// symmetrically. It fails when Ground finds no landing. from always starts at the captured
        /// support.
        /// </summary>
        private bool TryPassageTarget(int leg, float reach, float inset, float lift, float yaw, out PassageStep step)
        {
            step = default;
            var hip = threeSupports[leg]; var side = Mathf.Sign(Rig.legs[leg].rest.x);
            var outward = Vector3.Cross(Vector3.up, timedRearAxis) * side;
            var hipSole = threeSupportSoles[leg];
            var plantedSole = Quaternion.AngleAxis(yaw * side, Vector3.up) * hipSole;
            if (!Ground(leg, hip + timedRearAxis * reach - outward * inset, plantedSole, out var landing,
                out _)) return false;
            step = new PassageStep { leg = leg, from = hip, to = landing, sole = hipSole,
                landingSole = plantedSole, lift = lift };
            return true;
        }

        /// <summary>
        /// Target for a paired rear swing: needs at least 0.12 m of trailing and caps the shape's
        /// reach at trailing + 0.02 m, for example 0.09 m with 0.30 m of trailing, or 0.16 m with
        /// 0.14 m.
        /// </summary>
        private bool LinkedRearSwingTarget(int leg, (float reach, float inset, float lift, float yaw) shape,
            out PassageStep plan)
        {
            var trailing = PassageTrailing(leg);
            if (trailing < 0.12f) { plan = default; return false; }
            return TryPassageTarget(leg, Mathf.Min(shape.reach, trailing + 0.02f), shape.inset,
                shape.lift, shape.yaw, out plan);
        }

        private bool TryLinkedPassageTarget(int leg, float trailing, float inset, float lift, float yaw,
            out PassageStep step)
        {
            // The caller has measured the trailing. The foot is brought to just ahead of its hip:
            // the reach is that trailing plus 0.02 m, the cap every passage reach keeps.
            return TryPassageTarget(leg, trailing + 0.02f, inset, lift, yaw, out step);
        }

        /// <summary>
        /// A chained step moves the rear leg the first step leaves (rest z below zero) once the
        /// first has landed; -1 means no such leg.
        /// </summary>
        private int ChainedPassageLeg(PassageStep first)
        {
            // Picks the lowest-indexed leg with negative rest z that is not the first step's leg.
            for (var leg = 0; leg < 4; leg++)
                if (leg != first.leg && Rig.legs[leg].rest.z < 0f) return leg;
            return -1;
        }

        private bool TryChainedPassageStep(PassageStep first, float reach, float inset, float lift,
            out PassageStep next, out string failure)
        {
            // The failure starts as chained-no-rear-leg so the early return reports it.
            next = default; failure = "chained-no-rear-leg";
            var leg = ChainedPassageLeg(first);
            if (leg < 0) return false;
            // The same reach, inset and lift as the first step, under the same cap: the chained
            // leg's own trailing plus 0.02 m.
            failure = TryPassageTarget(leg, Mathf.Min(reach, PassageTrailing(leg) + 0.02f), inset, lift,
                0f, out next) ? null : "chained-no-footing";
            return failure == null;
        }

        private bool TryChainedPassageStep(PassageStep first, bool requireTrailing, float lift,
            out PassageStep next, out string failure)
        {
            next = default; failure = "chained-no-rear-leg";
            var leg = ChainedPassageLeg(first);
            if (leg < 0) return false;
            // A negative trailing is clamped to 0 below, so the reach never drops under 0.02 m.
            var trailing = PassageTrailing(leg);
            // Trailing less than the 0.12 m a linked rear swing needs leaves nothing to swing into.
            if (requireTrailing && trailing < 0.12f) { failure = "chained-rear-not-trailing"; return false; }
            // The first step's inset, measured from its hip line toward the centre, is mirrored
            // onto the chained leg's side.
            var inset = Vector3.Dot(first.from - first.to,
                Vector3.Cross(Vector3.up, timedRearAxis) * Mathf.Sign(Rig.legs[first.leg].rest.x));
            failure = TryLinkedPassageTarget(leg, Mathf.Max(0f, trailing), inset, lift, 0f, out next)
                ? null : "chained-no-footing";
            return failure == null;
        }

        /// <summary>
        /// Pairs a rear step with the offered one; leg -1 takes the rear leg the offered step leaves.
        /// The paired rear targets are tried in order, each through prove, which returns null for
        /// an accepted step and the failure otherwise. While prove runs the offered foot stands on
        /// its landing, as it will when the rear step starts; finally puts the support back.
        /// </summary>
        private bool TryChainedPassageStep(PassageStep offered, int leg, Func<PassageStep, string> prove,
            out (float trailing, PassageStep plan) rear, out string failure)
        {
            // The failure string is moved forward before each check so that an early return names
            // the check that stopped it.
            rear = default; failure = "chained-no-rear-leg";
            if (leg < 0) leg = ChainedPassageLeg(offered);
            if (leg < 0 || leg == offered.leg) return false;
            var trailing = PassageTrailing(leg);
            failure = "chained-rear-not-trailing";
            if (trailing < 0.12f) return false;
            failure = "chained-no-footing";
            // The offered foot's support is swapped to its landing for the proofs, and the finally
            // block restores it even if prove throws.
            var hip = threeSupports[offered.leg]; var hipSole = threeSupportSoles[offered.leg];
            threeSupports[offered.leg] = offered.to; threeSupportSoles[offered.leg] = offered.landingSole;
            try
            {
                foreach (var shape in pairedRearTargets)
                {
                    if (!LinkedRearSwingTarget(leg, shape, out var step)) continue;
                    failure = prove(step);
                    if (failure == null) { rear = (trailing, step); return true; }
                }
                return false;
            }
            finally { threeSupports[offered.leg] = hip; threeSupportSoles[offered.leg] = hipSole; }
        }

        /// <summary>
        /// Insets for the offered foot, the 0.06 m of the first combination first.
        /// </summary>
        private static float[] LinkedSupportInsets() => [0.06f, 0.075f, 0.045f, 0.09f, 0.035f];

        /// <summary>
        /// Lifts and yaws for the offered foot, the ones the paired rear targets use.
        /// </summary>
        private static (float lift, float yaw)[] LinkedSupportShapes() =>
            [(0.06f, 0f), (0.06f, 12f), (0.12f, 12f), (0.12f, 0f), (0.08f, 0f)];

        /// <summary>
        /// Lateral retreats for a paired plan, in the order tried. As in the standalone search they
        /// are offered to forecasts only, and only as far as the rear leg trails and the headroom
        /// left allows (the budget is negative while the proofs cover the plan). A straight carry
        /// always ends the list.
        /// </summary>
        private IEnumerable<float> LinkedSupportRetreats(float trailing, float budget)
        {
            // Only forecasts get non-zero retreats, and each retreat must be at most both the
            // trailing and the negated budget: a budget of −0.025 admits 0.020 but not 0.028. A
            // zero retreat is yielded last in every case.
            if (passageSearchForecast)
                foreach (var retreat in new[] { 0.028f, 0.020f })
                    if (retreat <= trailing && retreat <= -budget) yield return retreat;
            yield return 0f;
        }

        /// <summary>
        /// Searches an offered forefoot step at a fixed reach of 0.09 m, paired with a rear step.
        /// The offered step is proven over 24 + PredictiveExtra ticks, and its count of accepted
        /// ticks (second) decides how much of the 20-tick budget the rear step has left. With
        /// firstCombinationOnly, only the 0.06 m inset is tried.
        /// </summary>
        private IEnumerable<PassageSupportPlan?> SearchLinkedSupportPair(int offeredLeg,
            bool firstCombinationOnly = false)
        {
            const int proof = 24;
            foreach (var inset in firstCombinationOnly ? new[] { 0.06f } : LinkedSupportInsets())
            foreach (var shape in LinkedSupportShapes())
            {
                if (!TryPassageTarget(offeredLeg, 0.09f, inset, shape.lift, shape.yaw, out var offered)) continue;
                var second = ProvePassagePlan(offered, proof + LocomotionCadence.PredictiveExtra(), out var firstFailure);
                if (second == null)
                {
                    passageSearchFailure = firstFailure; continue;
                }
                // The rear step is proven over 20 − second ticks; when second reaches 20 there are
                // no carry ticks, so only the swing itself must pass.
                if (!TryChainedPassageStep(offered, -1, new Func<PassageStep, string>(step =>
                {
                    string failure;
                    if (ProvePassagePlan(step, 20 - second.Value, out failure) != null)
                        return null;
                    return failure;
                }), out var rear, out var rearFailure)) { passageSearchFailure = rearFailure; continue; }
                const float stridePlanSeconds = 22 * LocomotionCadence.Seconds;
                // The budget folds in the offered lift scaled by 4/3 and the combined carry of
                // second + 20 ticks; it is tested against HeadroomFraction per 22 cadence periods
                // and then limits the retreats.
                var required = -(offered.lift * 4f / 3f +
                    (second.Value + 20) * LocomotionCadence.Seconds * LocomotionCadence.Stride);
                if (NarrowConditions.HeadroomFit && required / stridePlanSeconds > NarrowConditions.HeadroomFraction + 1e-6f)
                { passageSearchFailure = "headroom"; continue; }
                var budget = required;
                // One plan is yielded for each allowed retreat in order; the search driver takes
                // only the first it reaches.
                foreach (var retreat in LinkedSupportRetreats(rear.trailing, budget))
                    yield return new PassageSupportPlan(offered, second.Value * LocomotionCadence.Seconds,
                        rear.plan, retreat, offeredLeg);
            }
        }

        /// <summary>
        /// Runs check inside ThreeProbe with the step's support mask. A planted step's foot is
        /// moved to its landing for the check and put back in finally, so the snapshot is the same
        /// afterward.
        /// </summary>
        private bool CheckPassageSample(PassageStep step, PassageStep? plantedStep, Func<bool> check) => ThreeProbe(() =>
        {
            UsePassageSupportMask(step);
            if (!plantedStep.HasValue) return check();
            var changed = plantedStep.Value;
            var hip = threeSupports[changed.leg]; var hipSole = threeSupportSoles[changed.leg];
            threeSupports[changed.leg] = changed.to;
            threeSupportSoles[changed.leg] = changed.landingSole;
            try { return check(); }
            finally { threeSupports[changed.leg] = hip; threeSupportSoles[changed.leg] = hipSole; }
        });


        /// <summary>
        /// Proves a swing tick by tick at the fixed timestep. It checks clearance first for the
        /// three supporting legs, then fits the body to each sample, with each fitted pose seeding
        /// the next, and ends with a full four-foot clearance check. A 0.3 s step at 0.02 s per
        /// tick takes 15 ticks, the last clamped to the step's end.
        /// </summary>
        private bool ProveRearSwing(PassageStep step, out string failure)
        {
            UsePassageSupportMask(step);
            if (!ThreeClear(threeMask, true, out failure, 15)) return false;
            CaptureThree(threeLive);
            var ticks = Mathf.CeilToInt(step.Seconds / Time.fixedDeltaTime);
            for (var tick = 1; tick <= ticks; tick++)
            {
                var elapsed = Mathf.Min(step.Seconds, tick * Time.fixedDeltaTime);
                if (!TimedRearSample(step, elapsed, out var foot, out var sole, out failure) ||
                    !ThreeFit(threeLive, timedRearRoot, timedRearHeading, foot, threeTo, false,
                    out failure, sole, 0)) return false;
                CopyThree(threeTo, threeLive);
            }
            return ThreeClear(15, false, out failure, 15);
        }

        /// <summary>
        /// Queues a rear step for the obstruction first; only when no rear leg was queued and the
        /// approach is aligned is a forefoot offered.
        /// </summary>
        internal void ObservePassageSupportObstruction(Vector3 direction, string reason, Collider obstacle,
            bool aligned)
        {
            QueueTimedRearStep(direction, reason, obstacle);
            if (aligned && timedRearLeg < 0) TryStartLinkedForefoot();
        }

        internal bool UpdatePassageSupportPlan(Vector3 delta, Quaternion heading, float speed, bool inspect,
            out Collider leaf)
        {
            leaf = null;
            // Planning the linked rear step before contact needs a wide-passage gait and a speed
            // above 0.05.
            if (inspect && WidePassageGait && speed > 0.05f)
                PlanLinkedRearBeforeContact(delta.normalized, heading);
            var settling = inspect && SettleBeforeRejectedStride(delta, heading, out leaf);
            // The non-short-circuit | makes CompleteRejectedStrideSettlement run on every call,
            // whatever settling is.
            return CompleteRejectedStrideSettlement() | settling || TimedRearSwinging || StrideSettling;
        }

        /// <summary>
        /// Caps carry speed during a passage: 1.5 while a linked timed rear advance runs, 1.35
        /// after more than one attempt, otherwise 1. At speed 2, dt 0.02 and the 1.35 cap, the move
        /// is 0.027 m. In a linked approach it is also capped by the advance remaining.
        /// </summary>
        internal Vector3 PassageCarryCommand(float speed, float dt)
        {
            var limit = LinkedTimedRearAdvance ? 1.5f : timedRearAttempts > 1 ? 1.35f : 1f;
            var rate = Mathf.Min(speed, limit);
            if (!LinkedPassageApproach) return portalDirection * (rate * dt);
            return LinkedRearCarryCommand(Mathf.Min(rate * dt, TimedRearAdvanceRemaining));
        }

        /// <summary>
        /// Adds the planned lateral shift, eased in by smoothstep over the first 0.18 m past the
        /// exit root and corrected by at most 8 mm per call. With a 0.04 m lateral, 0.09 m
        /// advanced, no forward step and no offset, the wanted shift is 0.02, so 0.008 is applied.
        /// </summary>
        private Vector3 LinkedRearCarryCommand(float forward)
        {
            var carry = timedRearAxis * forward;
            if (TimedRearCarryLateral == 0f) return carry;
            var advanced = Vector3.Dot(transform.position - timedRearExitRoot, timedRearAxis);
            var side = Vector3.Cross(Vector3.up, timedRearAxis);
            var offset = Vector3.Dot(transform.position - timedRearExitRoot, side);
            var wanted = TimedRearCarryLateral * Mathf.SmoothStep(0f, 1f, (advanced + forward) / 0.18f);
            return carry + side * Mathf.Clamp(wanted - offset, -0.008f, 0.008f);
        }

        /// <summary>
        /// Simulates the body carried 0.02 m per tick from timedRearRoot with the stepped foot held
        /// at its landing, using the same lateral easing as LinkedRearCarryCommand. It returns how
        /// many ticks passed before the first fit or clearance failure: a failure at tick 7 gives
        /// 6, and a clean run gives carryTicks.
        /// </summary>
        private int ProveRearCarryPrefix(PassageStep step, int carryTicks, out string failure,
            float lateral = 0)
        {
            failure = null;
            for (var tick = 1; tick <= carryTicks; tick++)
            {
                var travel = 0.02f * tick;
                var root = timedRearRoot + timedRearAxis * travel +
                    Vector3.Cross(Vector3.up, timedRearAxis) * (lateral * Mathf.SmoothStep(0f, 1f, travel / 0.18f));
                if (!ThreeFit(threeLive, root, timedRearHeading, step.to, threeTo, true, out failure,
                    step.landingSole, 0) || !ThreeClear(15, false, out failure, 15))
                    return tick - 1;
                CopyThree(threeTo, threeLive);
            }
            return carryTicks;
        }

        /// <summary>
        /// Proves a step inside ThreeProbe: the swing first, then the carry prefix. A failed swing
        /// makes the lambda return false and the result null; otherwise the result is the count of
        /// carry ticks, possibly zero, and reason may still hold the carry failure. When landing is
        /// given, it receives the pose captured right after the swing.
        /// </summary>
        private int? ProvePassagePlan(PassageStep step, int carryTicks, out string reason,
            ThreePose landing = null)
        {
            string failure = null;
            var accepted = 0;
            var restored = ThreeProbe(() =>
            {
                if (!ProveRearSwing(step, out failure))
                    return false;
                if (landing != null)
                    CaptureThree(landing);
                accepted = ProveRearCarryPrefix(step, carryTicks, out failure, 0);
                return true;
            });
            reason = failure;
            return restored ? (int?)accepted : null;
        }

        /// <summary>
        /// Plays the accepted timed step one fixed tick at a time. It returns false when no step is
        /// running or the step was cancelled. It returns true when the tick was handled, with
        /// accepted set to false if this tick's pose failed and the step was dropped.
        /// </summary>
        private bool TryPresentTimedRearStep(out bool accepted)
        {
            accepted = true;
            if (timedRearLeg < 0) return false;
            // Any of these conditions, a fixed timestep over 0.025 s, or a portal more than 0.4 m
            // from the step's frame cancels the step outright.
            if (!NarrowMode || clearanceMode || !freePursuit || Turning || BodyThreeSupportOwns || bridge.NativeHeld ||
                bridge.NativeGrabberCount > 0 || Time.fixedDeltaTime > 0.025f ||
                (portalPoint - timedRearFrame).sqrMagnitude > 0.16f)
            { CancelTimedRearStep(); return false; }
            if (!timedRearStarted)
            {
                // Start only from full four-foot support; otherwise ask for a touchdown first.
                if (passageSearch == null && contacts != 15)
                { RequestStrideTouchdown(); return false; }
                // The search is begun once and then advanced on later ticks until it starts a step
                // or refuses.
                if (passageSearch == null) BeginPassageSearch(forecast: false);
                if (!AdvancePassageSearch()) return false;
                // Still searching within the time slice: this tick is handled, but no pose is
                // applied yet.
                if (!timedRearStarted) return true;
            }
            var tick = Time.fixedTimeAsDouble;
            // A second call within the same fixed tick does nothing, so a step never moves twice
            // per physics frame.
            if (tick == timedRearLastTick) return true;
            timedRearLastTick = tick;
            // Exit progress only means anything after landing: during the swing the body sits
            // on the planted foot and the subtraction would credit startup noise as motion.
            var advance = timedRearLanded
                ? Vector3.Dot(transform.position - timedRearExitRoot, timedRearAxis) : 0;
            // Envelope: the step is interrupted 0.75 s after its start, or sooner if the root
            // moves more than 0.025 m before landing.
            if ((tick - timedRearAt > 0.75 || !timedRearLanded &&
                (transform.position - timedRearRoot).sqrMagnitude > 0.025f * 0.025f))
            { TimedRearTrace("interrupted", "root-or-time-envelope"); CancelTimedRearStep(); return false; }
            // Time advances one fixed step and is clamped to the step's length; reaching it marks
            // the landing tick, which also needs the four-foot clearance check.
            var next = Mathf.Min(timedPassageStep.Seconds, timedRearElapsed + Time.fixedDeltaTime);
            var landing = next >= timedPassageStep.Seconds;
            string failure = null;
            var root = transform.position; var heading = transform.rotation;
            if (!ThreeProbe(() =>
            {
                CaptureThree(threeLive);
                // Every fixed frame is still gated by either the intentional swing or its landing.
                return TimedRearSample(timedPassageStep, next, out var foot, out var sole, out failure) &&
                    ThreeFit(threeLive, root, heading, foot, threeTo, false, out failure, sole, 0) && (!landing ||
                    ThreeClear(15, false, out failure, 15));
            }))
            { TimedRearTrace("interrupted", failure); CancelTimedRearStep(); accepted = false; return true; }
            // Only a pose that fitted is applied and committed, and the contact mask becomes all
            // four feet on landing or the three-leg mask during the swing.
            ApplyThree(threeTo, false); Rig.Commit();
            var newlyLanded = landing && !timedRearLanded;
            timedRearElapsed = next; contacts = landing ? 15 : threeMask;
            GroundContacts = landing ? 4 : 3;
            // Every foot's point, sole, planted flag and walker pose are refreshed from the live
            // rig; anchors are updated only for planted feet.
            for (var index = 0; index < 4; index++)
            {
                var pose = TrajectoryLiveFoot(index);
                points[index] = pose.GetColumn(3);
                soles[index] = (pose * Rig.legs[index].footOffset).rotation;
                planted[index] = (contacts & (1 << index)) != 0;
                if (planted[index]) { anchors[index] = points[index]; anchorSoles[index] = soles[index]; }
                var foot = bridge.poses.walker.feet[index];
                foot.position = points[index]; foot.rotation = soles[index]; foot.swing = !planted[index];
                bridge.poses.walker.feet[index] = foot;
            }
            // The landing tick records the exit root that later advance is measured from, counts
            // the footstep and bumps the leg's plant serial.
            if (newlyLanded)
            {
                timedRearLanded = true; timedRearExitRoot = root; BodyFootSteps++;
                if (timedRearAttempts == 1 && !timedForefoot)
                { timedRearFirstLanded = true; timedRearFirstLandingRoot = root; }
                plantSerial[timedRearLeg]++;
                TimedRearTrace("landed");
                // A chained step starts once, right after the first lands. The supports are
                // reseeded from the current feet so it plans from where they now stand.
                if (!timedSecondStep &&
                    passageSupportPlan.second is { } chained)
                {
                    timedSecondStep = true;
                    for (var index = 0; index < 4; index++)
                    {
                        threeSupports[index] = points[index]; threeSupportSoles[index] = soles[index];
                    }
                    ActivatePassageStep(chained);
                    timedRearRoot = root; timedRearHeading = heading; timedRearElapsed = 0;
                    timedRearLanded = false; timedRearAttempts = 2; StartTimedRearStep("paired-start");
                    // StartTimedRearStep cleared the last tick, so it is set again to keep the
                    // chained step from also advancing on this fixed tick.
                    timedRearLastTick = tick;
                }
            }
            else if (timedRearLanded && advance >= TimedRearExitDistance - 0.002f)
            {
                TimedRearTrace("advanced");
                // A forefoot step that carried the body at least 0.08 m starts a fresh attempt
                // sequence.
                if (timedForefoot && advance >= 0.08f)
                { timedRearAttempts = 0; timedRearFirstLanded = false; }
                var passedLeg = timedRearLeg;
                var limitingLeg = passageSupportPlan.limitingLeg;
                // With a lateral carry, the resulting side offset from the portal is stored,
                // clamped to ±0.12 m.
                if (LinkedPassageApproach && TimedRearCarryLateral != 0f)
                { lateralExitFrame = portalPoint; var side = Vector3.Cross(Vector3.up, portalDirection);
                    lateralExitOffset = Mathf.Clamp(Vector3.Dot(root - portalPoint, side), -0.12f, 0.12f); }
                // After a first rear step in a linked approach, another rear leg may be queued and
                // the stride cycle left untouched.
                if (!timedForefoot && !timedSettlingLanding && linkedPassageApproach &&
                    timedRearAttempts == 1 && QueueNextLinkedRear()) return true;
                // Otherwise the timed step ends and the stride cycle is selected again, passing
                // the leg that moved and the plan's limiting leg.
                CancelTimedRearStep(); EndStrideCycle(false);
                strideCycleRetryAt = Time.timeAsDouble;
                SelectStrideCycle(true, passedLeg, limitingLeg);
                if (passedLeg >= 0) ObruchnikDiagnostics.Event(bridge, "timed-rear-handoff", new JObject
                {
                    ["active"] = StrideCycleActive,
                    ["reason"] = StrideCycleEntryFailure, ["leg"] = StrideCycleEntryLeg,
                });
            }
            LastFailure = null;
            return true;
        }

        public bool TerrainMode { get; private set; }

        public bool NarrowMode { get; private set; }

        public bool CompactMode => TerrainMode || NarrowMode;

        public string TraversalFailure { get; private set; }

        internal bool FinishingMeasuredJambApproach =>
            measuredJambApproach && NarrowMode && !LinkedPassageApproach;

        /// <summary>
        /// Accepts an obstruction as a jamb only when it is a native door frame, a stable passage
        /// obstacle, and a passage is found toward a point 0.35 m further along the direction.
        /// </summary>
        internal bool TryMeasureApproachJamb(Vector3 direction, Vector3 route, Collider obstruction)
        {
            if (!obstruction || !NativeDoorFrame(obstruction.transform) ||
                !StablePassageObstacle(obstruction)) return false;
            if (!FindPassage(transform.position, route + direction * 0.35f, false, true)) return false;
            measuredJambApproach = true;
            return true;
        }

        public float PassageWidth { get; private set; }

        public float PassageBodyWidth { get; private set; }

        public float PassageBodyCenter { get; private set; }

        public float PassageCoreWidth { get; private set; }

        internal bool LinkedPassageApproach => NarrowMode && linkedPassageApproach;

        internal Vector3 PassageCenter => portalPoint;

        internal Vector3 PassageAxis => portalDirection;

        /// <summary>
        /// Allows a strike only at a target ahead of the body, at most 1.1 m past the passage
        /// depth, and at least 0.17 m inside each side wall. The body must be no more than 1.1 m
        /// short of the portal plane, or up to 1.75 m short when the reach is at most 1.15 m. A 0.9
        /// m passage leaves ±0.28 m of lateral room.
        /// </summary>
        internal bool CanStrikeAlongPassage(Vector3 target)
        {
            if (!CapsulePassage) return false;
            var self = Vector3.Dot(transform.position - portalPoint, portalDirection);
            var along = Vector3.Dot(target - portalPoint, portalDirection);
            var side = Vector3.Cross(Vector3.up, portalDirection);
            var reach = along - self;
            return (self >= -1.1f || self >= -1.75f && reach <= 1.15f) && reach > 0f &&
                along <= portalDepth + 1.1f &&
                Mathf.Abs(Vector3.Dot(target - portalPoint, side)) <= PassageWidth * 0.5f - 0.17f;
        }

        internal bool FurnitureFold => clearanceMode;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so this reads as stride cycle active, or capsule gait
        /// in a capsule passage. Either must also be in narrow mode, outside clearance mode, past
        /// the portal plane, and heading no more than slightly against the passage.
        /// </summary>
        private bool FinishingWidePassage =>
            (strideCycleActive || capsuleGait && CapsulePassage) && NarrowMode && !clearanceMode &&
            Vector3.Dot(transform.position - portalPoint, portalDirection) >= 0f &&
            Vector3.Dot(traversalDirection, portalDirection) > -0.25f;

        /// <summary>
        /// The goal check only applies in a linked approach; a wide passage being finished counts
        /// as committed whatever the goal.
        /// </summary>
        private bool CommittedPassage(Vector3 goal) =>
            FinishingWidePassage || linkedPassageApproach && GoalFollowsPassage(goal);

        internal bool FollowsLinkedPassage(Vector3 goal) =>
            LinkedPassageApproach && GoalFollowsPassage(goal);
    }
}
