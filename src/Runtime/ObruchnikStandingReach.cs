/*
 * Geometric tests for standing reach and the part of a phase in which contact counts.
 */
using System;

namespace Obruchnik.Runtime;

public static class ObruchnikStandingReach
{
    public const float ContactStart = .35f;
    public const float StandOff = 1.45f;
    internal const float StairBraceAimDegrees = 72f;

    /// <summary>
    /// Within 0.85 horizontally, with feet from -0.35 to 0.45.
    /// </summary>
    public static bool UnderCanopy(float distanceSquared, float feetHeight) =>
        distanceSquared < .7225f
            && feetHeight >= -.35f && feetHeight <= .45f;

    /// <summary>
    /// Between 0.7 and 3.35 away, in front, with forward at least about 0.74 of the distance.
    /// </summary>
    public static bool InFront(float distanceSquared, float forward, float height) =>
        distanceSquared >= .49f && distanceSquared <= 11.2225f
        && forward > 0 && forward * forward >= .55f * distanceSquared
        && height >= -.35f && height <= 2.3f;

    /// <summary>
    /// Contact opens 35% into the phase: for a phase from 0 to 1 with previous 0.2 and current 0.5,
    /// the slice runs 0.35 to 0.5.
    /// </summary>
    internal static bool TryActiveSlice(double phaseStart, double phaseDuration,
        double previous, double current, out double start, out double end)
    {
        start = Math.Max(previous, phaseStart + phaseDuration * ContactStart);
        end = Math.Min(current, phaseStart + phaseDuration);
        return previous >= phaseStart && current > previous && end > start;
    }
}
