/*
 * Tracks one foot's step: a stance observation arms it, Begin starts a flight sized to the
 * remaining travel, Advance adds progress until landing, and Reject drops it, while static helpers
 * give lift, the next contact frame and gating checks.
 */
using System;

namespace Obruchnik.Runtime;

internal struct ObruchnikCapsuleFootPhase
{
    const float SettlingSeconds = 0.18f;
    bool armed;
    float length;

    internal bool InFlight { get; private set; }
    internal bool CanBegin => armed && !InFlight;
    internal bool Rejected { get; private set; }
    internal float Progress { get; private set; }

    internal void ObserveStance(bool stance)
    {
        if (stance && !InFlight) { armed = true; Rejected = false; }
    }

    internal bool Begin(float remainingTravel)
    {
        if (!CanBegin) return false;
        armed = false;
        InFlight = true;
        // The 0.001 floor keeps the division in Advance finite when no travel remains.
        length = Math.Max(0.001f, remainingTravel);
        Progress = 0f;
        return true;
    }

    internal bool Advance(float travelled, float seconds, bool advancing,
        float settlingSeconds = SettlingSeconds)
    {
        if (!InFlight) return false;
        float step = Math.Max(0f, travelled) / length;
        // While not advancing, time alone still finishes the step: with 0.18 s settling, a 0.06 s
        // frame adds at least a third.
        if (!advancing) step = Math.Max(step, seconds / settlingSeconds);
        Progress = Math.Min(1f, Progress + step);
        // The 0.9999 threshold absorbs float rounding so a step summing to almost 1 still lands
        // and snaps to exactly 1.
        if (Progress < 0.9999f) return false;
        Progress = 1f;
        InFlight = false;
        return true;
    }

    internal void Reject() { InFlight = false; Rejected = true; }

    internal static float Lift(float progress)
    {
        // Parabola peaking at mid-step: progress 0.5 gives arc 1 and lift 0.13, while progress 0
        // and 1 give 0.
        float arc = 4f * progress * (1f - progress);
        return 0.13f * arc * arc;
    }

    internal static int LandingFrame(int[] contacts, int frame, int bit)
    {
        // Searches cyclically over the first Length-1 entries for the bit; the returned frame plus
        // step is not wrapped, and -1 means no entry has it.
        int count = contacts.Length - 1;
        for (int step = 1; step <= count; step++)
            if ((contacts[(frame + step) % count] & bit) != 0) return frame + step;
        return -1;
    }

    internal static bool Applies(bool terrain, bool narrow, bool folding, bool committedTransfer) =>
        !terrain && (!narrow || folding) && !committedTransfer;

    internal static bool CanAdvance(bool capsuleClear, bool floorAhead) =>
        capsuleClear && floorAhead;
}
