/*
 * Remembers up to eight positions where a relocation was tried, and refuses another try within 3
 * units horizontally of any of them until the actor is 12 units away horizontally.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Obruchnik.Runtime;

// Regional relocation regions are legal route costs, regardless of outcome. Only actual
// horizontal displacement releases their memory; vertical settling cannot reopen the region.
internal sealed class ObruchnikRecoveryBudget
{
    private const float RegionRadius = 3f;
    private const float DepartureDistance = 12f;

    private readonly AiPoint[] attemptedRegions = new AiPoint[8];
    private int count;

    internal void Reset() => count = 0;

    internal void Observe(AiPoint actualPosition)
    {
        if (!Finite(actualPosition)) return;
        var retained = 0;
        // Kept regions are compacted to the front in their original order. A region 12 or more
        // units away is forgotten: (10,0,7) against the origin gives 149 ≥ 144.
        for (var i = 0; i < count; i++)
        {
            var region = attemptedRegions[i];
            if (HorizontalDistanceSquared(actualPosition, region) < DepartureDistance * DepartureDistance)
                attemptedRegions[retained++] = region;
        }
        count = retained;
    }

    internal bool TryAttempt(AiPoint blockedPosition)
    {
        // A full table refuses every attempt until Observe frees a slot.
        if (!Finite(blockedPosition) || count == attemptedRegions.Length) return false;
        for (var i = 0; i < count; i++)
            if (HorizontalDistanceSquared(blockedPosition, attemptedRegions[i]) <= RegionRadius * RegionRadius) return false;
        attemptedRegions[count++] = blockedPosition;
        return true;
    }

    private static bool Finite(AiPoint point)
        => float.IsFinite(point.x) && float.IsFinite(point.y) && float.IsFinite(point.z);
    private static float HorizontalDistanceSquared(AiPoint a, AiPoint b)
    {
        var dx = a.x - b.x;
        var dz = a.z - b.z;
        return dx * dx + dz * dz;
    }
}
