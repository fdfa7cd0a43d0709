/*
 * Decides whether a spike sweep truly strikes a body. The spike must reach the body, the root must
 * have a clear line to the contact, and no other blocking collider may lie in the spike's path up
 * to the contact.
 */
using UnityEngine;
using Object = UnityEngine.Object;

namespace Obruchnik.Runtime;

internal static class ObruchnikStandingStrikeGeometry
{
    internal static bool TryContact(ObruchnikContactSweep sweep,
        MeshCollider spike, ObruchnikRigidPose spikeFrom, ObruchnikRigidPose spikeTo,
        Collider body, ObruchnikRigidPose bodyFrom, ObruchnikRigidPose bodyTo,
        Vector3 rootFrom, Vector3 rootTo, int mask, Collider[] nearby, RaycastHit[] rays,
        System.Func<Collider, bool> blocks, out ObruchnikSweepResult contact)
    {
        contact = sweep.Sweep(spike, spikeFrom, spikeTo, body, bodyFrom, bodyTo, 4096, 18, 0f);
        if (contact.Kind != ObruchnikSweepKind.Contact || !Finite(contact.Point)) return false;

        var spikeAtContact = ObruchnikRigidPose.Between(spikeFrom, spikeTo, contact.Fraction);
        var rootAtContact = Vector3.Lerp(rootFrom, rootTo, contact.Fraction);
        // The line starts above the interpolated root by the contact's height over it, clamped to
        // 0.65–1.6, so a contact 2 units up starts the line at 1.6.
        if (!ClearLine(rootAtContact + Vector3.up * Mathf.Clamp(contact.Point.y - rootAtContact.y, .65f, 1.6f),
                contact.Point, mask, rays, blocks)) return false;

        var local = spike.sharedMesh.bounds;
        var from = Vector3.Max(spikeFrom.Scale, spikeAtContact.Scale);
        var max = Mathf.Max(from.x, Mathf.Max(from.y, from.z));
        // This conservative radius is the centre distance plus the half-diagonal of the bounds,
        // times the largest scale component either pose uses.
        var radius = (local.center.magnitude + local.extents.magnitude) * max;
        var region = new Bounds(spikeFrom.Position, Vector3.zero);
        region.Encapsulate(spikeAtContact.Position);
        // Expand grows the size, so each side widens by the radius, covering the spike's whole
        // travel to contact.
        region.Expand(2f * (radius + 1e-5f));
        var overlapping = Physics.OverlapBoxNonAlloc(region.center, region.extents, nearby, Quaternion.identity,
            mask, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped colliders, so the check fails; ClearLine handles its ray
        // buffer the same way.
        if (overlapping == nearby.Length) return false;
        for (var i = 0; i < overlapping; i++)
        {
            var other = nearby[i];
            if (!other || !blocks(other)) continue;
            var pose = ObruchnikRigidPose.Capture(other);
            // Blockers are held at their current pose, and any result other than Clear rejects the
            // strike.
            if (sweep.Sweep(spike, spikeFrom, spikeAtContact, other, pose, pose,
                    512, 18, 5e-4f).Kind != ObruchnikSweepKind.Clear) return false;
        }
        return true;
    }

    private static bool ClearLine(Vector3 from, Vector3 to, int mask, RaycastHit[] hits,
        System.Func<Collider, bool> blocks)
    {
        var delta = to - from;
        var distance = delta.magnitude;
        if (distance < .001f) return true;
        var count = Physics.RaycastNonAlloc(from, delta / distance, hits, distance, mask,
            QueryTriggerInteraction.Ignore);
        if (count == hits.Length) return false;
        for (var i = 0; i < count; i++)
            if (hits[i].collider && blocks(hits[i].collider)) return false;
        return true;
    }

    private static bool Finite(Vector3 point) => !float.IsNaN(point.x) && !float.IsInfinity(point.x)
        && !float.IsNaN(point.y) && !float.IsInfinity(point.y)
        && !float.IsNaN(point.z) && !float.IsInfinity(point.z);
}
