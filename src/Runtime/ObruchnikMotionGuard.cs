/*
 * Supports collision checks for the creature's moving parts against the world. NaturalSpawnBudget
 * gates spawns through leases. ObruchnikMotionFrame snapshots the creature's own convex parts, and
 * ObruchnikWorldFrame snapshots terrain and player colliders. ObruchnikMotionGuard sweeps parts
 * between two such frames to collect contacts. Snapshots are blended with a fraction, and a blend
 * returns null when the two sides do not hold the same colliders with the same shape signatures,
 * so callers must treat null as unusable. Check and CheckIndexed both forward to CheckCore.
 */
using System;
using System.Collections.Generic;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed class NaturalSpawnBudget
    {
        readonly HashSet<int> leases = new HashSet<int>();
        /// <summary>
        /// Requests that are neither diagnostic nor manual need at least 3 levels. An id that
        /// already holds a lease always succeeds. Otherwise a normal request succeeds only when no
        /// lease exists, while a diagnostic one may add more. For example, with id 5 leased,
        /// Acquire(6, 4) fails but Acquire(6, 4, true) succeeds.
        /// </summary>
        public bool Acquire(int id, int levels, bool diagnostic = false, bool manual = false)
        {
            if (levels < 3 && !diagnostic && !manual) return false;
            if (leases.Contains(id)) return true;
            if (!diagnostic && leases.Count > 0) return false;
            leases.Add(id);
            return true;
        }
        /// <summary>
        /// Releasing an id that holds no lease changes nothing.
        /// </summary>
        public void Release(int id) { leases.Remove(id); }
        public void Clear() { leases.Clear(); }
        public int Count { get { return leases.Count; } }
    }

    public sealed class ObruchnikMotionFrame
    {
        /// <summary>
        /// Pose and shape signature per part, keyed by collider; Add and Interpolate always fill
        /// both maps with the same keys.
        /// </summary>
        internal readonly Dictionary<UnityEngine.Collider, ObruchnikRigidPose> Poses =
            new Dictionary<UnityEngine.Collider, ObruchnikRigidPose>();
        internal readonly Dictionary<UnityEngine.Collider, int> Shapes =
            new Dictionary<UnityEngine.Collider, int>();
        /// <summary>
        /// Private, so frames come only from Capture or Interpolate.
        /// </summary>
        ObruchnikMotionFrame() { }
        /// <summary>
        /// Captures the skin, both optional self sets and the protected volume. A collider listed
        /// twice is stored once, and any unusable part throws, so no partial frame is returned.
        /// </summary>
        public static ObruchnikMotionFrame Capture(ObruchnikTerrainSkinGuard guard)
        {
            var frame = new ObruchnikMotionFrame();
            foreach (var c in guard.skin) Add(c, ref frame);
            if (guard.selfA != null) foreach (var c in guard.selfA) Add(c, ref frame);
            if (guard.selfB != null) foreach (var c in guard.selfB) Add(c, ref frame);
            Add(guard.protectedVolume, ref frame);
            return frame;
        }
        public ObruchnikRigidPose Pose(UnityEngine.Collider c) { return Poses[c]; }
        /// <summary>
        /// Returns null if a part is missing from the destination or its shape signature changed.
        /// Parts present only in the destination are ignored.
        /// </summary>
        internal static ObruchnikMotionFrame Interpolate(
            ObruchnikMotionFrame from, ObruchnikMotionFrame to, float fraction)
        {
            var frame = new ObruchnikMotionFrame();
            foreach (var pair in from.Poses)
            {
                var c = pair.Key;
                if (!to.Poses.TryGetValue(c, out var destination) ||
                    from.Shapes[c] != to.Shapes[c])
                    return null;
                frame.Poses.Add(c, ObruchnikRigidPose.Between(pair.Value, destination, fraction));
                frame.Shapes.Add(c, from.Shapes[c]);
            }
            return frame;
        }
        static void Add(UnityEngine.Collider c, ref ObruchnikMotionFrame frame)
        {
            // The type pattern also binds mc; anything other than an enabled, active, convex
            // MeshCollider with a mesh aborts the capture.
            if (!c || !c.enabled || !c.gameObject.activeInHierarchy ||
                !(c is MeshCollider mc) || !mc.convex || !mc.sharedMesh)
                throw new InvalidOperationException("Missing active convex participating shape");
            if (frame.Poses.ContainsKey(c)) return;
            var pose = ObruchnikRigidPose.Capture(c);
            if (!ObruchnikContactSweep.Valid(pose, false))
                throw new InvalidOperationException("Invalid participating pose");
            frame.Poses.Add(c, pose);
            frame.Shapes.Add(c, ObruchnikWorldFrame.Signature(c));
        }
    }
    public sealed partial class ObruchnikWorldFrame
    {
        internal readonly partial struct Entry
        {
            public readonly ObruchnikRigidPose Pose;
            public readonly Bounds Bounds;
            public readonly int Shape;
            public Entry(ObruchnikRigidPose pose, Bounds bounds, int shape)
            { Pose = pose; Bounds = bounds; Shape = shape; }
        }
        /// <summary>
        /// Stamped at construction with the render frame and the fixed time, so Current can tell
        /// whether the snapshot belongs to the present step.
        /// </summary>
        readonly int frame = Time.frameCount;
        readonly double fixedTime = Time.fixedTimeAsDouble;
        internal readonly Dictionary<UnityEngine.Collider, Entry> Entries =
            new Dictionary<UnityEngine.Collider, Entry>();
        internal ObruchnikWorldFrame() { }
        internal bool Current
        {
            get
            {
                return frame == Time.frameCount && fixedTime == Time.fixedTimeAsDouble;
            }
        }
        /// <summary>
        /// Only the destination snapshot must be current. Each entry gets the pose blended at the
        /// fraction, but its bounds cover the whole move from a to b whatever the fraction.
        /// </summary>
        internal static ObruchnikWorldFrame Interpolate(
            ObruchnikWorldFrame from, ObruchnikWorldFrame to, float fraction)
        {
            if (from == null || to == null || !to.Current ||
                float.IsNaN(fraction) || float.IsInfinity(fraction) ||
                fraction < 0f || fraction > 1f || from.Count != to.Count)
                return null;
            var frame = new ObruchnikWorldFrame();
            foreach (var pair in from.Entries)
            {
                var c = pair.Key;
                var a = pair.Value;
                // !c uses Unity's overloaded null test, so colliders destroyed since capture also
                // abort the blend.
                if (!c || !to.Entries.TryGetValue(c, out var b) || a.Shape != b.Shape)
                    return null;
                var bounds = ObruchnikMotionGuard.SweptBounds(a.Bounds, b.Bounds, a.Pose, b.Pose);
                frame.Entries.Add(c, new Entry(ObruchnikRigidPose.Between(a.Pose, b.Pose, fraction),
                    bounds, a.Shape));
            }
            return frame;
        }
        /// <summary>
        /// Hashes the collider type and the fields that define its geometry, mixing each with
        /// multiply-by-397 and xor inside unchecked to allow overflow. Mesh colliders contribute
        /// the mesh instance id, convexity and cooking options.
        /// </summary>
        internal static int Signature(UnityEngine.Collider c)
        {
            var hash = c.GetType().GetHashCode();
            void Mix(int n)
            {
                unchecked { hash = hash * 397 ^ n; }
            }
            if (c is BoxCollider b)
            {
                Mix(b.center.GetHashCode());
                Mix(b.size.GetHashCode());
            }
            else if (c is SphereCollider s)
            {
                Mix(s.center.GetHashCode());
                Mix(s.radius.GetHashCode());
            }
            else if (c is CapsuleCollider k)
            {
                Mix(k.center.GetHashCode());
                Mix(k.radius.GetHashCode());
                Mix(k.height.GetHashCode());
                Mix(k.direction);
            }
            else if (c is MeshCollider m)
            {
                Mix(m.sharedMesh ? m.sharedMesh.GetInstanceID() : 0);
                Mix(m.convex ? 1 : 0);
                Mix((int)m.cookingOptions);
            }
            return hash;
        }
        public int Count { get { return Entries.Count; } }
        /// <summary>
        /// Syncs transforms first so collider poses include pending transform changes. Keeps
        /// enabled non-trigger colliders that are not on the own body or under the guard, and only
        /// if they sit on a terrainMask layer or pass ObruchnikDamageBoundary.Player.
        /// </summary>
        public static ObruchnikWorldFrame Capture(ObruchnikTerrainSkinGuard guard, Rigidbody own)
        {
            UnityEngine.Physics.SyncTransforms();
            var frame = new ObruchnikWorldFrame();
            foreach (var c in UnityEngine.Object.FindObjectsByType<UnityEngine.Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody == own ||
                    c.transform.IsChildOf(guard.transform))
                    continue;
                // Bit n of the mask includes layer n; for example, layer 8 needs mask bit 256.
                if ((guard.terrainMask.value & (1 << c.gameObject.layer)) == 0 &&
                    !ObruchnikDamageBoundary.Player(c))
                    continue;
                frame.Entries.Add(c, new Entry(c));
            }
            return frame;
        }
    }
    /// <summary>
    /// One hit of a creature part against a player body, with the contact point and the sweep
    /// fraction the hit reported.
    /// </summary>
    public readonly struct ObruchnikMotionContact
    {
        public readonly MeshCollider Source;
        public readonly UnityEngine.Collider PlayerBody;
        public readonly Vector3 Point;
        public readonly float Fraction;
        internal ObruchnikMotionContact(MeshCollider source, UnityEngine.Collider body, ObruchnikSweepResult hit)
        { Source = source; PlayerBody = body; Point = hit.Point; Fraction = hit.Fraction; }
    }

    public sealed partial class ObruchnikMotionGuard : IDisposable
    {
        readonly ObruchnikTerrainSkinGuard guard;
        readonly LayerMask supportMask;
        internal const float FootFloorAllowance = 0.025f;
        readonly ObruchnikContactSweep sweep = new ObruchnikContactSweep();
        readonly List<ObruchnikMotionContact> contacts = new List<ObruchnikMotionContact>();
        readonly UnityEngine.Collider[] nearby = new UnityEngine.Collider[256];
        public IReadOnlyList<ObruchnikMotionContact> Contacts { get { return contacts; } }
        public int UnlocatedPlanningContacts { get; private set; }
        readonly Dictionary<UnityEngine.Collider, WorldMotion> liveWorld = new Dictionary<UnityEngine.Collider, WorldMotion>();
        readonly List<WorldMotion> moving = new List<WorldMotion>();
        readonly Dictionary<UnityEngine.Collider, Bounds> ownBounds = new Dictionary<UnityEngine.Collider, Bounds>();
        readonly HashSet<PlayerAvatar> unlocatedContacts = new HashSet<PlayerAvatar>();
        internal readonly struct WorldMotion
        {
            public readonly UnityEngine.Collider Collider;
            public readonly ObruchnikWorldFrame.Entry From;
            public readonly ObruchnikWorldFrame.Entry To;
            public readonly Bounds Bounds;
            public readonly bool Moving;
            public readonly PlayerAvatar Player;
        }
        public ObruchnikMotionGuard(ObruchnikTerrainSkinGuard guard, LayerMask supportMask = default)
        {
            if (!guard) throw new ArgumentNullException("guard");
            this.guard = guard;
            this.supportMask = supportMask;
        }
        internal void Warm(MeshCollider source)
        {
            sweep.Warm(source);
        }
        public string LastFailure { get; private set; }
        public int Queries { get; private set; }
        public int Pairs { get; private set; }
        /// <summary>
        /// Sets LastFailure and empties contacts together, then returns false, so a call site can
        /// write return Block(reason).
        /// </summary>
        bool Block(string reason)
        {
            LastFailure = reason;
            contacts.Clear();
            return false;
        }
        /// <summary>
        /// Transforms the eight corners of the mesh's local bounds and encloses them, giving a
        /// world box around the rotated, scaled mesh. For example, a unit cube turned 45 degrees
        /// about y gives a box about 1.41 wide in x and z.
        /// </summary>
        internal static Bounds PartBounds(MeshCollider c, ObruchnikRigidPose pose)
        {
            var b = c.sharedMesh.bounds;
            var matrix = Matrix4x4.TRS(pose.Position, pose.Rotation, pose.Scale);
            var bounds = new Bounds(matrix.MultiplyPoint3x4(b.center), Vector3.zero);
            for (var x = -1; x <= 1; x += 2)
            for (var y = -1; y <= 1; y += 2)
            for (var z = -1; z <= 1; z += 2)
                bounds.Encapsulate(matrix.MultiplyPoint3x4(b.center +
                    Vector3.Scale(b.extents, new Vector3(x, y, z))));
            return bounds;
        }
        /// <summary>
        /// Encloses both end boxes, then pads for rotation. The radius is the larger
        /// pivot-to-centre distance plus half-diagonal. Bounds.Expand grows the total size, so
        /// 4·r·sin(θ/2) adds the chord 2·r·sin(θ/2) on each side. For example, r = 1 with a
        /// 60-degree turn gives Expand(2), which moves every face out by 1.
        /// </summary>
        internal static Bounds SweptBounds(Bounds a, Bounds b, ObruchnikRigidPose from, ObruchnikRigidPose to)
        {
            var rotation = Mathf.Max(
                Vector3.Distance(a.center, from.Position) + a.extents.magnitude,
                Vector3.Distance(b.center, to.Position) + b.extents.magnitude);
            a.Encapsulate(b);
            a.Expand(4f * rotation *
                Mathf.Sin(Quaternion.Angle(from.Rotation, to.Rotation) * Mathf.Deg2Rad * 0.5f) +
                0.000004f);
            return a;
        }
        static Bounds PartSweep(MeshCollider c, ObruchnikRigidPose a, ObruchnikRigidPose b) { return SweptBounds(PartBounds(c, a), PartBounds(c, b), a, b); }
        /// <summary>
        /// Clamps the per-pair budget to between 1 and 512 of the remaining queries. Adds the
        /// sweep's query count to Queries and counts one pair per call.
        /// </summary>
        ObruchnikSweepResult Query(
            MeshCollider source, ObruchnikRigidPose a, ObruchnikRigidPose b,
            UnityEngine.Collider target, ObruchnikRigidPose c, ObruchnikRigidPose d,
            float tolerance, int remaining)
        {
            var r = sweep.Sweep(source, a, b, target, c, d,
                Mathf.Min(512, Mathf.Max(1, remaining)), 18, tolerance);
            Queries += r.Queries;
            Pairs++;
            return r;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||. A lowering body counts only in Lower while the carrier
        /// descends, and an arm active for the phase counts on its own.
        /// </summary>
        static bool DamageSource(MeshCollider c, CombatPhase phase, bool carrierDescending)
        {
            return phase == CombatPhase.Lower && carrierDescending &&
                       ObruchnikCombatPartDomain.LoweringBody(c.name) ||
                   ObruchnikCombatPartDomain.ActiveArm(c.name, phase);
        }
        /// <summary>
        /// Sweeps against two world snapshots and passes true as the final flag of CheckCore.
        /// </summary>
        public bool Check(
            ObruchnikMotionFrame from, ObruchnikMotionFrame to,
            ObruchnikWorldFrame worldFrom, ObruchnikWorldFrame worldTo,
            CombatPhase phase, int maximumQueries = 20000,
            Func<PlayerAvatar, bool> allowLowerContact = null)
        {
            return CheckCore(from, to, worldFrom, worldTo, phase, maximumQueries,
                allowLowerContact, null, true);
        }
        /// <summary>
        /// Uses the index's single frame as both world start and end, so the world is taken as
        /// still during the move. The final flag is false when automaticPlanning is set.
        /// </summary>
        internal bool CheckIndexed(
            ObruchnikMotionFrame from, ObruchnikMotionFrame to,
            ObruchnikStaticWorldIndex world, CombatPhase phase, int maximumQueries,
            Func<PlayerAvatar, bool> allowLowerContact, bool automaticPlanning = false)
        {
            return CheckCore(from, to, world.Frame, world.Frame, phase, maximumQueries,
                allowLowerContact, world, !automaticPlanning);
        }

        /// <summary>
        /// Disposes the sweep and empties every cached list, map and set.
        /// </summary>
        public void Dispose()
        {
            sweep.Dispose();
            contacts.Clear();
            liveWorld.Clear();
            moving.Clear();
            ownBounds.Clear();
            unlocatedContacts.Clear();
        }
    }
}
