using System;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikWorldFrame
{
    internal readonly partial struct Entry
    {
        /// <summary>The collider's pose, world bounds and shape signature as it stands now.</summary>
        public Entry(Collider c) : this(ObruchnikRigidPose.Capture(c), c.bounds, Signature(c)) { }
    }
}

public sealed partial class ObruchnikMotionGuard
{
    /// <summary>
    /// Sweeps every skin part from its pose in `from` to its pose in `to` against the world entries
    /// moving from `worldFrom` to `worldTo`, against the protected volume, and each self pair against
    /// its partner. The first refusal names its pair and ends with the sweep kind, for example
    /// "world:Leg vs Wall:Contact" or ":Uncertain". A player met by a part that deals damage in this
    /// phase is not an obstacle but a contact. With `locatedContacts` such a contact needs a point;
    /// otherwise a contact without one is counted once per player in UnlocatedPlanningContacts.
    /// </summary>
    bool CheckCore(ObruchnikMotionFrame from, ObruchnikMotionFrame to, ObruchnikWorldFrame worldFrom,
        ObruchnikWorldFrame worldTo, CombatPhase phase, int maximumQueries,
        Func<PlayerAvatar, bool> allowLowerContact, ObruchnikStaticWorldIndex world, bool locatedContacts)
    {
        LastFailure = null; LastSweepFailure = null; WorldObstacle = null; Queries = Pairs = 0;
        contacts.Clear(); liveWorld.Clear(); moving.Clear(); ownBounds.Clear();
        // The sweep holds one shape per part over the whole motion.
        foreach (var pair in from.Shapes)
            if (!to.Shapes.TryGetValue(pair.Key, out var shape) || shape != pair.Value) return Block("changed-own-shape");
        int mask = 0;
        if (world == null)
        {
            // Standing colliders are found by an overlap query at their live poses, which match the
            // captured ones only within the frame and step the end frame was captured in.
            if (!worldTo.Current) return Block("stale-world-frame");
            if (worldFrom.Count != worldTo.Count) return Block("changed-world-shape");
            foreach (var pair in worldFrom.Entries)
            {
                var collider = pair.Key;
                if (!collider || !worldTo.Entries.TryGetValue(collider, out var end) || end.Shape != pair.Value.Shape) return Block("changed-world-shape");
                var motion = new WorldMotion(collider, pair.Value, end, SweptBounds(pair.Value.Bounds, end.Bounds, pair.Value.Pose, end.Pose));
                liveWorld.Add(collider, motion);
                // A moving collider is met through its swept bounds, since a query at its live
                // pose would miss the rest of its path.
                if (motion.Moving) moving.Add(motion); else mask |= 1 << collider.gameObject.layer;
            }
        }
        var entries = world != null ? world.World : liveWorld;
        Bounds Own(MeshCollider c)
        {
            if (!ownBounds.TryGetValue(c, out var bounds)) ownBounds.Add(c, bounds = PartSweep(c, from.Pose(c), to.Pose(c)));
            return bounds;
        }
        // The carrier descends when a lowering part moves down by more than 1e-6, the same margin
        // the damage boundary asks of a lower hit.
        bool descending = false;
        foreach (var c in guard.skin)
            descending |= ObruchnikCombatPartDomain.LoweringBody(c.name) && to.Pose(c).Position.y < from.Pose(c).Position.y - 1e-6f;

        bool Against(MeshCollider c, ObruchnikRigidPose a, ObruchnikRigidPose b, WorldMotion m)
        {
            var player = m.Player;
            // A lowering contact also needs the caller's leave for that player; without a callback
            // none is allowed.
            bool damage = player && DamageSource(c, phase, descending)
                && (phase != CombatPhase.Lower || allowLowerContact != null && allowLowerContact(player));
            if (Queries >= maximumQueries) return Block("motion-query-budget");
            // Damage contacts count from first touch; other pairs may touch by 0.0005.
            var result = Query(c, a, b, m.Collider, m.From.Pose, m.To.Pose, damage ? 0f : .0005f, maximumQueries - Queries);
            if (result.Kind == ObruchnikSweepKind.Clear) return true;
            bool unlocated = result.Kind == ObruchnikSweepKind.Contact && float.IsNaN(result.Point.x);
            if (damage && result.Kind == ObruchnikSweepKind.Contact && !(unlocated && locatedContacts))
            {
                if (unlocated && unlocatedContacts.Add(player)) UnlocatedPlanningContacts++;
                contacts.Add(new ObruchnikMotionContact(c, m.Collider, result));
                return true;
            }
            var trace = new SweepFailureTrace { Source = c, Target = m.Collider, SourceFrom = a, SourceTo = b,
                TargetFrom = m.From.Pose, TargetTo = m.To.Pose, TargetBounds = m.Bounds, Result = result, Moving = m.Moving };
            // A foot or ankle may rest on standing support floor: the pair passes when the part
            // raised by FootFloorAllowance sweeps clear and, where it met the floor, any overlap
            // pushes it up (normal.y above 0.85) by no more than that allowance.
            if (!player && !m.Moving && !m.Collider.attachedRigidbody && (supportMask.value & 1 << m.Collider.gameObject.layer) != 0
                && ObruchnikTerrainSkinGuard.FootOrAnkle(c))
            {
                var lift = Vector3.up * FootFloorAllowance;
                var raised = Query(c, new ObruchnikRigidPose(a.Position + lift, a.Rotation, a.Scale), new ObruchnikRigidPose(b.Position + lift, b.Rotation, b.Scale),
                    m.Collider, m.From.Pose, m.To.Pose, .0005f, maximumQueries - Queries);
                trace.Raised = raised;
                if (raised.Kind == ObruchnikSweepKind.Clear)
                {
                    var at = ObruchnikRigidPose.Between(a, b, result.Kind == ObruchnikSweepKind.Contact ? result.Fraction : result.IntervalFrom);
                    trace.FloorSampled = true;
                    trace.FloorOverlap = Physics.ComputePenetration(c, at.Position, at.Rotation, m.Collider, m.From.Pose.Position, m.From.Pose.Rotation,
                        out trace.FloorSeparation, out trace.FloorDepth);
                    if (!trace.FloorOverlap || trace.FloorSeparation.y > .85f && trace.FloorDepth <= FootFloorAllowance) return true;
                }
            }
            LastSweepFailure = trace; WorldObstacle = m.Collider;
            // A contact without a point, where one is needed, is as uncertain as an unfinished sweep.
            return Block((player ? "player:" : "world:") + c.name + " vs " + m.Collider.name + ":"
                + (unlocated ? ObruchnikSweepKind.Uncertain : result.Kind));
        }

        var volume = guard.protectedVolume;
        foreach (var c in guard.skin)
        {
            var a = from.Pose(c); var b = to.Pose(c); var bounds = Own(c);
            // An indexed region refuses as soon as one indexed collider in it no longer stands as
            // it was captured.
            if (world != null && !world.PrepareRegion(bounds, out mask)) return Block("changed-world-shape");
            int found = mask == 0 ? 0 : Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, nearby, Quaternion.identity, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so it proves nothing clear.
            if (found == nearby.Length) return Block("world-query-full");
            for (int i = 0; i < found; i++)
                if (entries.TryGetValue(nearby[i], out var motion) && !motion.Moving && !Against(c, a, b, motion)) return false;
            foreach (var mover in moving)
                if (mover.Bounds.Intersects(bounds) && !Against(c, a, b, mover)) return false;
            if (!Own(volume).Intersects(bounds)) continue;
            if (Queries >= maximumQueries) return Block("motion-query-budget");
            var guarded = Query(c, a, b, volume, from.Pose(volume), to.Pose(volume), ObruchnikTerrainSkinGuard.ProtectedTolerance(c), maximumQueries - Queries);
            if (guarded.Kind != ObruchnikSweepKind.Clear) return Block("protected-volume:" + c.name + ":" + guarded.Kind);
        }
        // selfA[i] and selfB[i] form one pair, both moving over the same interval.
        if (guard.selfA != null)
            for (int i = 0; i < guard.selfA.Length; i++)
            {
                var p = guard.selfA[i]; var q = guard.selfB[i];
                if (!Own(p).Intersects(Own(q))) continue;
                if (Queries >= maximumQueries) return Block("motion-query-budget");
                var self = Query(p, from.Pose(p), to.Pose(p), q, from.Pose(q), to.Pose(q), .0001f, maximumQueries - Queries);
                if (self.Kind != ObruchnikSweepKind.Clear) return Block("self:" + p.name + " / " + q.name + ":" + self.Kind);
            }
        return true;
    }
}
