/*
 * Picks an unplanted foot that has lost its ground and plans a vertical swing to set it back down.
 * SelectBodyOrphan groups attempts into an episode that opens on the first selection and lasts one
 * second. The episode is reset when the root drifts more than 0.35 m from where it began, and it
 * lets each foot be tried once, three at most. TryStartBodyOrphanSwing then levels the sole and
 * probes the takeoff, midway and landing poses, leaving the plan in pendingBodySwing flagged as
 * restoring an orphan.
 */
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion
{
    internal int BodyOrphanAttempts { get; private set; }
    internal int BodyOrphanLandings { get; private set; }
    internal int BodyOrphanIdleFeet { get; private set; }
    internal int BodyOrphanActiveLeg => bodySwing.restoresOrphan ? bodySwing.leg : -1;
    internal string BodyOrphanLastFailure { get; private set; }
    private int SelectBodyOrphan(Matrix4x4 map)
    {
        BodyOrphanIdleFeet = 0;
        if (bodyFootBlocker < 0) return -1;
        var root = transform.position;
        // Moving the root more than 0.35 m from the episode's start (compared as a squared length)
        // clears the tried feet, so a foot can be tried again at the new spot.
        if (orphanEpisodeStarted && (root - orphanEpisodeRoot).sqrMagnitude > 0.35f * 0.35f) ResetBodyOrphanEpisode();
        var selected = -1; var lowest = float.NegativeInfinity;
        for (var candidate = 0; candidate < 4; candidate++)
        {
            if (planted[candidate]) continue;
            var stochastic = map * savedNativePose[Rig.legs[candidate].foot];
            var foot = stochastic.GetColumn(3);
            var sole = (stochastic * Rig.legs[candidate].footOffset).rotation;
            // A foot is idle when no ground is found or the ground height differs from the foot by
            // at least the tolerance. Among idle feet not yet tried this episode, the comparison
            // keeps the one with the largest y.
            if (!Ground(candidate, foot, sole, out var landing, out _) || Mathf.Abs(landing.y - foot.y) >= SupportRetargetFloorTolerance) { BodyOrphanIdleFeet++; if ((orphanEpisodeFeet & (1 << candidate)) == 0 && foot.y > lowest) { selected = candidate; lowest = foot.y; } }
        }
        if (selected < 0) return -1;
        if (!orphanEpisodeStarted)
        {
            orphanEpisodeStarted = true; orphanEpisodeRoot = root;
            orphanEpisodeUntil = Time.timeAsDouble + 1d;
        }
        // Rejects once fewer than 0.2 s remain in the window or three feet were tried: an episode
        // started at t = 10 has until = 11, so a call at t = 10.85 fails because 11.05 > 11.
        if (Time.timeAsDouble + 0.2f > orphanEpisodeUntil || CountBodyOrphanAttempts() >= 3) return -1;
        orphanEpisodeFeet |= 1 << selected; BodyOrphanAttempts++;
        return selected;
    }
    private int CountBodyOrphanAttempts()
    {
        var count = 0;
        for (var index = 0; index < 4; index++) if ((orphanEpisodeFeet & (1 << index)) != 0) count++;
        return count;
    }
    private bool TryStartBodyOrphanSwing(Matrix4x4 map, int leg, out bool solveFailure)
    {
        solveFailure = false;
        var stochastic = map * savedNativePose[Rig.legs[leg].foot];
        var foot = stochastic.GetColumn(3);
        var stanceSole = (stochastic * Rig.legs[leg].footOffset).rotation;
        // Turns the stance sole so that its up axis, taken through soleBasis, points straight up.
        var landingSole = Quaternion.FromToRotation(stanceSole * (Quaternion.Inverse(Rig.legs[leg].soleBasis) * Vector3.up), Vector3.up) * stanceSole;
        LastBodyFootCandidateLeg = leg; LastBodyFootCandidate = 0;
        // The ground must lie below the foot by more than the tolerance and by at most 0.55 m.
        // This path leaves solveFailure false, unlike the probe failures below.
        if (!Ground(leg, foot, landingSole, out var landing, out _) || foot.y - landing.y <= SupportRetargetFloorTolerance || foot.y - landing.y > 0.55f) { BodyOrphanLastFailure = "orphan-vertical-ground"; return false; }
        var fromSole = transform.rotation;
        if (!ProbeBodyLanding(leg, foot, stanceSole, Vector3.zero, fromSole, out var liftFailure, false)) { solveFailure = true; BodyOrphanLastFailure = "orphan-takeoff:" + liftFailure; return false; }
        if (!ProbeBodyLanding(leg, Vector3.Lerp(foot, landing, .5f), Quaternion.Slerp(stanceSole, landingSole, .5f), Vector3.zero, fromSole, out var descentFailure, false)) { solveFailure = true; BodyOrphanLastFailure = "orphan-descent:" + descentFailure; return false; }
        if (!ProbeBodyLanding(leg, landing, landingSole, Vector3.zero, fromSole, out var contactFailure, false)) { solveFailure = true; BodyOrphanLastFailure = "orphan-landing:" + contactFailure; return false; }
        pendingBodySwing = new BodySwing { leg = leg, from = foot, to = landing, fromSole = stanceSole, toSole = landingSole, restoresOrphan = true }; BodyOrphanLastFailure = null; return true;
    }

    private void ResetBodyOrphanEpisode()
    {
        orphanEpisodeStarted = false; orphanEpisodeFeet = 0; BodyOrphanIdleFeet = 0;
    }
}
