using UnityEngine;

namespace Obruchnik.Runtime;

/// <summary>
/// The tick the passage planner counts in. A proof tick is one 0.02 s fixed step, in which the
/// carry moves the root 0.02 m along the passage (ProveRearCarryPrefix).
/// </summary>
internal static class LocomotionCadence
{
    internal const float Seconds = 0.02f;
    /// <summary>
    /// The root's carry per tick as the headroom sums count it. Two ticks of it are the slack each
    /// sum allows.
    /// </summary>
    internal const float Stride = 0.02f;

    /// <summary>
    /// Extra ticks an offered step must prove when one fixed step spans more than a tick: 0 at
    /// 0.02 s, 1 at 0.025 s (the largest step a timed rear step accepts).
    /// </summary>
    internal static int PredictiveExtra() =>
        Mathf.Max(0, Mathf.CeilToInt(Time.fixedDeltaTime / Seconds - 0.001f) - 1);
}

/// <summary>
/// The narrow-passage limits the passage support search works with.
/// </summary>
internal static class NarrowConditions
{
    /// <summary>
    /// The first and widest inset a passage foot is pulled in from its hip line; the searches then
    /// try smaller ones.
    /// </summary>
    internal const float SupportInset = 0.12f;
    /// <summary>
    /// Whether a chained plan must fit the headroom its proofs leave.
    /// </summary>
    internal const bool HeadroomFit = true;
    /// <summary>
    /// The share of the stride plan a shortfall may take. A headroom sum is negative while the
    /// proofs cover it, so zero refuses any shortfall.
    /// </summary>
    internal const float HeadroomFraction = 0f;
}
