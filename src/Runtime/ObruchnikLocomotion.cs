/*
 * Supplies the movement side of a creature controller. An authored motion bank is sampled by time
 * and by distance travelled. A tick-driven state machine picks chase targets, searches,
 * investigates and detects stalls, and a lease budget limits natural spawns. Pose snapshots are
 * taken at one physical instant so that a planned motion can be checked against the world between
 * two instants; motion and world frames interpolate only when both ends hold the same shapes, and
 * ObruchnikMotionGuard consumes such pairs through Check or CheckIndexed. Reflection helpers build
 * IL delegates over game fields and methods, throwing at once when one is absent or typed
 * differently.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Obruchnik.Runtime
{
    internal static class ObruchnikPhysicsNumbers
    {
        internal static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        internal static bool Finite(Vector3 value) => Finite(value.x) && Finite(value.y) && Finite(value.z);
        /// <summary>
        /// Beyond finite components, the squared length must exceed 1e-8, so a zero or near-zero
        /// quaternion counts as invalid.
        /// </summary>
        internal static bool Finite(Quaternion value) => Finite(value.x) && Finite(value.y) && Finite(value.z) && Finite(value.w) && Quaternion.Dot(value, value) > 1e-8f;
    }
    /// <summary>
    /// Execution order 1000 runs this FixedUpdate after scripts with lower order values, so the
    /// support reaction is applied late in each fixed step.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class ObruchnikLateSupportReaction : MonoBehaviour
    {
        internal ObruchnikNavigationAdapter navigation;
        void FixedUpdate()
        {
            // Unity's implicit bool is false for a destroyed adapter, so an adapter that is
            // destroyed or disabled is skipped.
            if (navigation && navigation.isActiveAndEnabled) navigation.ApplyLateSupportReaction();
        }
    }
    [CreateAssetMenu(menuName = "Obruchnik/Authored locomotion")]
    public sealed class ObruchnikLocomotionBank : ScriptableObject
    {
        [Serializable]
        public sealed class Motion
        {
            public string name; public AnimationClip clip; public float duration, speed, cycleDistance;
            public bool loop; public float[] times, distances, yaws; public int[] contacts; public Vector3[] feet;
            /// <summary>
            /// Returns the index of the last sample at or before the clamped time; times must be
            /// ascending. With times {0, 0.5, 1} and time 0.7, BinarySearch returns ~2, so the
            /// frame is 1. Max(0, …) covers a time below times[0].
            /// </summary>
            public int Frame(float time)
            {
                var exact = Array.BinarySearch(times, Mathf.Clamp(time, 0f, duration));
                return exact >= 0 ? exact : Mathf.Max(0, ~exact - 1);
            }
            /// <summary>
            /// Inverts the distance curve by linear interpolation; distances must be ascending and
            /// parallel to times. With distances {0, 1, 2}, times {0, 0.5, 1} and distance 1.5,
            /// upper is 2 and the result is 0.75. A distance before the first sample gives
            /// times[0], and one past the last gives duration.
            /// </summary>
            public float TimeAtDistance(float distance)
            {
                var exact = Array.BinarySearch(distances, distance);
                if (exact >= 0) return times[exact];
                var upper = ~exact;
                if (upper == 0) return times[0];
                if (upper >= times.Length) return duration;
                return Mathf.Lerp(times[upper - 1], times[upper], Mathf.InverseLerp(distances[upper - 1], distances[upper], distance));
            }
            /// <summary>
            /// Mathf.InverseLerp clamps to 0..1, so a time between samples blends the two
            /// neighbouring yaws, and the final frame returns its own yaw unblended.
            /// </summary>
            public float Yaw(float time)
            {
                var frame = Frame(time);
                return frame + 1 >= times.Length ? yaws[frame] : Mathf.Lerp(yaws[frame], yaws[frame + 1], Mathf.InverseLerp(times[frame], times[frame + 1], time));
            }
        }
        public Motion walk, chase, walkStart, chaseStart;
        public Motion[] turns;
    }
    public struct AiPoint
    {
        public float x, y, z;
        public AiPoint(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Squared distances avoid a square root; callers compare them against squared thresholds
        /// such as 0.35f * 0.35f.
        /// </summary>
        public static float DistanceSquared(AiPoint a, AiPoint b)
        {
            var dx = a.x - b.x; var dy = a.y - b.y; var dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }
        /// <summary>
        /// Ignores y, so height changes such as steps or slopes do not count as horizontal
        /// progress.
        /// </summary>
        public static float HorizontalSquared(AiPoint a, AiPoint b)
        {
            var dx = a.x - b.x; var dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
    }
    /// <summary>
    /// The caller feeds it time, position and observations each tick. It exposes the chosen state,
    /// target and destination, plus one-tick flags: Replan asks for a new path, and TargetVisible
    /// reports line of sight to the target.
    /// </summary>
    public sealed class ObruchnikMind
    {
        /// <summary>
        /// Seconds without counted progress before a stall triggers a replan.
        /// </summary>
        const double StallInterval = 4.0;
        public MindState State { get; private set; }
        public int Target { get; private set; }
        public AiPoint Destination { get; private set; }
        public bool HasDestination { get; private set; }
        public bool TargetVisible { get; private set; }
        public bool Replan { get; private set; }
        public int Replans { get; private set; }
        /// <summary>
        /// Noise only interrupts these calm states; it cannot override Chase, Search, Leave,
        /// Suspended or Dead.
        /// </summary>
        internal bool CanInvestigate => State == MindState.Idle || State == MindState.Roam || State == MindState.Investigate;

        /// <summary>
        /// A NaN progressCandidateAt means no movement is currently waiting to be confirmed as
        /// progress.
        /// </summary>
        double lastSeen, expires, progressAt, progressCandidateAt = double.NaN;
        AiPoint progressPosition, searchProgressPosition;
        int stalledRetries;

        void ResetProgress(double now, AiPoint position) { progressAt = now; progressPosition = position; progressCandidateAt = double.NaN; }
        static bool Valid(AiPoint p) => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        public void Reset(double now, AiPoint position)
        {
            State = MindState.Idle; Target = 0; Destination = position; Replan = TargetVisible = HasDestination = false; Replans = 0;
            lastSeen = now; expires = 0; ResetProgress(now, position); stalledRetries = 0;
        }
        /// <summary>
        /// Sets an eight-second investigation window and restarts the stall timer. The progress
        /// position is left as it was.
        /// </summary>
        public void Noise(double now, AiPoint position)
        {
            if (!CanInvestigate || !Valid(position)) return;
            State = MindState.Investigate; Target = 0; Destination = position; HasDestination = true; expires = now + 8; progressAt = now;
        }
        public void Roam(AiPoint point)
        {
            if (State != MindState.Idle || !Valid(point)) return;
            State = MindState.Roam; Destination = point; HasDestination = true;
        }
        /// <summary>
        /// Leave holds until Dead: Tick returns early while in Leave, so nothing else changes the
        /// state.
        /// </summary>
        public void Leave()
        {
            if (State == MindState.Dead) return;
            State = MindState.Leave; Target = 0; HasDestination = false;
        }
        /// <summary>
        /// Moves the progress baseline to where footing was regained but keeps progressAt, so
        /// distance covered while recovering does not reset the stall timer.
        /// </summary>
        internal void RecoveredFooting(double now, AiPoint position)
        {
            progressPosition = position;
            progressCandidateAt = double.NaN;
        }
        internal void SearchExit(AiPoint point)
        {
            if (State != MindState.Search || !Valid(point)) return;
            Destination = point; HasDestination = true;
        }
        /// <summary>
        /// Clears the target but keeps Destination and HasDestination, so the search heads to the
        /// last known point for up to eight seconds unless movement extends the window.
        /// </summary>
        void Search(double now, AiPoint position)
        {
            State = MindState.Search; Target = 0; expires = now + 8; ResetProgress(now, position); searchProgressPosition = position;
        }

        /// <summary>
        /// Runs one decision step. Suspension, death and leaving are handled first, then
        /// grab-provoked targets, then target loss, then acquisition of the nearest visible target.
        /// Search and investigate expiry follow, then arrival, then progress and stall tracking.
        /// </summary>
        public void Tick(double now, AiPoint position, AiObservation[] observations, bool authority, bool suspended, bool dead,
            bool plannedStep = false, bool progressSupported = true)
        {
            // Both flags describe only this tick and are cleared first, so every early return
            // leaves them false.
            Replan = false; TargetVisible = false;
            if (!authority) return;
            // Dead is sticky: once set, later ticks keep it regardless of the dead argument.
            if (dead || State == MindState.Dead) { State = MindState.Dead; Target = 0; HasDestination = false; return; }
            if (suspended) { State = MindState.Suspended; Target = 0; HasDestination = false; return; }
            if (State == MindState.Leave) return;
            // Resuming from suspension starts from Idle with a fresh progress baseline and no
            // stall history.
            if (State == MindState.Suspended) { State = MindState.Idle; ResetProgress(now, position); stalledRetries = 0; }

            if (!Valid(position)) { Target = 0; HasDestination = false; State = MindState.Idle; return; }
            // A grab-provoked observer takes priority over distance: the first one in array order
            // wins. Progress is reset only when the target actually changes.
            foreach (var o in observations) if (o.grabProvoked && o.id > 0 && o.alive && o.route == AiRouteStatus.Reachable && Valid(o.position))
            {
                if (Target != o.id) { Target = o.id; State = MindState.Chase; ResetProgress(now, position); }
                break;
            }
            AiObservation current = default(AiObservation); bool found = false;
            foreach (var o in observations) if (o.id == Target && Target != 0) { current = o; found = true; break; }
            // A target that is missing from this tick's observations or is no longer alive drops
            // the mind into Search, which zeroes Target.
            if (Target != 0 && (!found || !current.alive)) Search(now, position);
            if (Target != 0 && current.route == AiRouteStatus.Reachable && (current.visible || current.grabProvoked) && Valid(current.position))
            { lastSeen = now; Destination = current.position; HasDestination = true; }
            else if (Target != 0 && (now - lastSeen >= 3.999999 || (HasDestination && AiPoint.DistanceSquared(position, Destination) < 0.35f * 0.35f))) Search(now, position);

            // Acquisition picks the nearest visible, reachable, living observation. Distances
            // within 1e-6 count as equal and the lower id wins, so ids 7 and 3 at the same
            // distance pick 3.
            if (Target == 0)
            {
                AiObservation candidate = default(AiObservation); bool seen = false;
                foreach (var o in observations) if (o.id > 0 && o.alive && o.visible && o.route == AiRouteStatus.Reachable && Valid(o.position))
                {
                    if (!seen) { candidate = o; seen = true; continue; }
                    var dc = AiPoint.DistanceSquared(position, o.position);
                    var dp = AiPoint.DistanceSquared(position, candidate.position);
                    if (dc < dp - 1e-6f || (Math.Abs(dc - dp) < 1e-6f && o.id < candidate.id)) candidate = o;
                }
                if (seen) { State = MindState.Chase; Target = candidate.id; Destination = candidate.position; lastSeen = now; HasDestination = true; ResetProgress(now, position); }
            }
            foreach (var o in observations) if (o.id == Target && Target != 0 && o.alive && o.visible) TargetVisible = true;
            // While searching, each 0.1 of horizontal movement from the last search point pushes
            // the expiry eight seconds forward, so a search that keeps moving does not time out.
            if (State == MindState.Search && HasDestination && progressSupported && AiPoint.HorizontalSquared(position, searchProgressPosition) >= 0.1f * 0.1f)
            { searchProgressPosition = position; expires = now + 8; }
            if ((State == MindState.Search || State == MindState.Investigate) && now >= expires - 1e-6) { State = MindState.Idle; HasDestination = false; }
            if (!HasDestination) return;
            // During a planned step the baseline is refreshed every tick, so stall time never
            // accrues.
            if (plannedStep) { ResetProgress(now, position); return; }
            // Arrival within 0.35 clears the stall count. A roam ends in Idle, while other states
            // keep their destination.
            if (AiPoint.DistanceSquared(position, Destination) < 0.35f * 0.35f)
            {
                ResetProgress(now, position); stalledRetries = 0; if (State == MindState.Roam) { State = MindState.Idle; HasDestination = false; } return;
            }
            // Movement counts only if it stays at least 0.5 horizontally from the baseline for 0.4
            // s. For example, 0.6 away at t = 10 sets the candidate; still away at t = 10.4, the
            // baseline resets. Falling back inside 0.5 clears the candidate.
            if (progressSupported && AiPoint.HorizontalSquared(position, progressPosition) >= 0.5f * 0.5f)
            {
                if (double.IsNaN(progressCandidateAt)) progressCandidateAt = now;
                if (now - progressCandidateAt >= 0.4 - 1e-6) { ResetProgress(now, position); stalledRetries = 0; return; }
            }
            else progressCandidateAt = double.NaN;
            if (now - progressAt < StallInterval - 1e-6) return;
            ResetProgress(now, position);
            // Stalls at 4, 8 and 12 seconds each request a replan; a fourth stall at 16 seconds
            // gives up and returns to Idle.
            if (stalledRetries >= 3) { State = MindState.Idle; Target = 0; HasDestination = false; stalledRetries = 0; return; }
            stalledRetries++; Replans++; Replan = true;
        }
    }
    public sealed class NaturalSpawnBudget
    {
        readonly HashSet<int> leases = new HashSet<int>();
        /// <summary>
        /// A normal request needs at least three levels and an empty budget. Manual requests skip
        /// the level rule but still need the budget empty, while diagnostic requests skip both. An
        /// id that already holds a lease always succeeds again.
        /// </summary>
        public bool Acquire(int id, int levels, bool diagnostic = false, bool manual = false)
        {
            if (levels < 3 && !diagnostic && !manual) return false;
            if (leases.Contains(id)) return true;
            if (!diagnostic && leases.Count > 0) return false;
            leases.Add(id);
            return true;
        }
        public void Release(int id) => leases.Remove(id);
        public void Clear() => leases.Clear();
        public int Count => leases.Count;
    }
    /// <summary>One physical instant: all participating shape poses are captured together.</summary>
    public sealed class ObruchnikMotionFrame
    {
        internal readonly Dictionary<Collider, ObruchnikRigidPose> Poses = new Dictionary<Collider, ObruchnikRigidPose>();
        internal readonly Dictionary<Collider, int> Shapes = new Dictionary<Collider, int>();
        ObruchnikMotionFrame() { }
        /// <summary>
        /// Throws on any participant that is not an enabled, active, convex mesh collider with a
        /// mesh, or whose pose is invalid. A collider listed twice is captured once. Shape
        /// signatures are stored beside poses for Interpolate.
        /// </summary>
        public static ObruchnikMotionFrame Capture(Technical.ObruchnikTerrainSkinGuard guard)
        {
            var frame = new ObruchnikMotionFrame();
            void Add(Collider c)
            {
                if (!c || !c.enabled || !c.gameObject.activeInHierarchy || !(c is MeshCollider mesh) || !mesh.convex || !mesh.sharedMesh) throw new InvalidOperationException("Missing active convex participating shape");
                if (frame.Poses.ContainsKey(c)) return;
                var pose = ObruchnikRigidPose.Capture(c);
                if (!ObruchnikContactSweep.Valid(pose, false)) throw new InvalidOperationException("Invalid participating pose");
                frame.Poses.Add(c, pose);
                frame.Shapes.Add(c, ObruchnikWorldFrame.Signature(c));
            }
            foreach (var c in guard.skin) Add(c);
            if (guard.selfA != null) foreach (var c in guard.selfA) Add(c);
            if (guard.selfB != null) foreach (var c in guard.selfB) Add(c);
            Add(guard.protectedVolume);
            return frame;
        }
        public ObruchnikRigidPose Pose(Collider c) => Poses[c];
        /// <summary>
        /// Returns null when a collider is absent from the later frame or its shape signature
        /// changed. Colliders present only in the later frame are left out of the result.
        /// </summary>
        internal static ObruchnikMotionFrame Interpolate(ObruchnikMotionFrame from, ObruchnikMotionFrame to, float fraction)
        {
            var frame = new ObruchnikMotionFrame();
            foreach (var pair in from.Poses)
            {
                var collider = pair.Key;
                if (!to.Poses.TryGetValue(collider, out var to_pose) || from.Shapes[collider] != to.Shapes[collider]) return null;
                frame.Poses.Add(collider, ObruchnikRigidPose.Between(pair.Value, to_pose, fraction));
                frame.Shapes.Add(collider, from.Shapes[collider]);
            }
            return frame;
        }
    }
    /// <summary>Immutable world obstacle state for one physical instant.</summary>
    public sealed partial class ObruchnikWorldFrame
    {
        /// <summary>
        /// Stamped at construction so Current can tell whether the frame still describes this
        /// rendered frame and fixed step.
        /// </summary>
        readonly int frame = Time.frameCount;
        readonly double fixedTime = Time.fixedTimeAsDouble;
        internal readonly Dictionary<Collider, Entry> Entries = new Dictionary<Collider, Entry>();
        internal ObruchnikWorldFrame() { }
        internal bool Current => frame == Time.frameCount && fixedTime == Time.fixedTimeAsDouble;
        internal static ObruchnikWorldFrame Interpolate(ObruchnikWorldFrame from, ObruchnikWorldFrame to, float fraction)
        {
            // Rejects a later frame from an older step, a fraction outside 0..1 or not finite, and
            // frames with different collider counts.
            if (from == null || to == null || !to.Current || float.IsNaN(fraction) || float.IsInfinity(fraction) || fraction < 0f || fraction > 1f || from.Count != to.Count) return null;
            var frame = new ObruchnikWorldFrame();
            foreach (var pair in from.Entries)
            {
                var collider = pair.Key;
                var old = pair.Value;
                if (!collider || !to.Entries.TryGetValue(collider, out var current) || old.Shape != current.Shape) return null;
                // Each entry gets an interpolated pose but keeps the bounds swept across the whole
                // interval, so broad-phase tests cover the full motion.
                var bounds = ObruchnikMotionGuard.SweptBounds(old.Bounds, current.Bounds, old.Pose, current.Pose);
                frame.Entries.Add(collider, new Entry(ObruchnikRigidPose.Between(old.Pose, current.Pose, fraction), bounds, old.Shape));
            }
            return frame;
        }
        /// <summary>
        /// Hashes the collider type and its shape parameters with multiply-by-397 and xor mixing.
        /// Only box, sphere, capsule and mesh colliders add parameters; other types hash by type
        /// alone. A mesh swap changes the instance id and therefore the signature.
        /// </summary>
        internal static int Signature(Collider c)
        {
            unchecked
            {
                int h = c.GetType().GetHashCode();
                void Mix(int n) => h = (h * 397) ^ n;
                if (c is BoxCollider box) { Mix(box.center.GetHashCode()); Mix(box.size.GetHashCode()); }
                else if (c is SphereCollider sphere) { Mix(sphere.center.GetHashCode()); Mix(sphere.radius.GetHashCode()); }
                else if (c is CapsuleCollider capsule) { Mix(capsule.center.GetHashCode()); Mix(capsule.radius.GetHashCode()); Mix(capsule.height.GetHashCode()); Mix(capsule.direction); }
                else if (c is MeshCollider mesh) { Mix(mesh.sharedMesh ? mesh.sharedMesh.GetInstanceID() : 0); Mix(mesh.convex ? 1 : 0); Mix((int)mesh.cookingOptions); }
                return h;
            }
        }

        public int Count => Entries.Count;
        public static ObruchnikWorldFrame Capture(Technical.ObruchnikTerrainSkinGuard guard, Rigidbody own)
        {
            // SyncTransforms pushes pending transform changes to physics before poses are read.
            Physics.SyncTransforms(); var frame = new ObruchnikWorldFrame();
            foreach (var c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                // Skips disabled colliders, triggers, the creature's own rigidbody and anything
                // parented under the guard, so the creature never counts as its own obstacle.
                if (!c.enabled || c.isTrigger || c.attachedRigidbody == own || c.transform.IsChildOf(guard.transform)) continue;
                if ((guard.terrainMask.value & (1 << c.gameObject.layer)) != 0 || ObruchnikDamageBoundary.Player(c))
                    frame.Entries.Add(c, new Entry(c));
            }
            return frame;
        }
        internal readonly partial struct Entry
        {
            public readonly ObruchnikRigidPose Pose;
            public readonly Bounds Bounds;
            public readonly int Shape;
            public Entry(ObruchnikRigidPose pose, Bounds bounds, int shape) { Pose = pose; Bounds = bounds; Shape = shape; }
        }
    }
    public readonly struct ObruchnikMotionContact
    {
        public readonly MeshCollider Source;
        public readonly Collider PlayerBody;
        public readonly Vector3 Point;
        public readonly float Fraction;
        internal ObruchnikMotionContact(MeshCollider source, Collider body, ObruchnikSweepResult hit)
        { Source = source; PlayerBody = body; Point = hit.Point; Fraction = hit.Fraction; }
    }
    /// <summary>Validates a planned authored motion.</summary>
    public sealed partial class ObruchnikMotionGuard : IDisposable
    {
        readonly Technical.ObruchnikTerrainSkinGuard guard;
        readonly LayerMask supportMask;
        readonly ObruchnikContactSweep sweep = new ObruchnikContactSweep();
        readonly List<ObruchnikMotionContact> contacts = new List<ObruchnikMotionContact>();
        readonly Collider[] nearby = new Collider[256];
        internal const float FootFloorAllowance = 0.025f;
        internal SweepFailureTrace? LastSweepFailure { get; private set; }
        internal void ResetSweepFailureTrace() => LastSweepFailure = null;
        readonly Dictionary<Collider, WorldMotion> liveWorld = new Dictionary<Collider, WorldMotion>();
        readonly List<WorldMotion> moving = new List<WorldMotion>();
        readonly Dictionary<Collider, Bounds> ownBounds = new Dictionary<Collider, Bounds>();
        readonly HashSet<PlayerAvatar> unlocatedContacts = new HashSet<PlayerAvatar>();
        public IReadOnlyList<ObruchnikMotionContact> Contacts => contacts;
        public int UnlocatedPlanningContacts { get; private set; }
        public string LastFailure { get; private set; }
        public int Queries { get; private set; }
        public int Pairs { get; private set; }
        internal Collider WorldObstacle { get; private set; }
        public ObruchnikMotionGuard(Technical.ObruchnikTerrainSkinGuard guard, LayerMask supportMask = default)
        {
            if (!guard) throw new ArgumentNullException(nameof(guard));
            this.guard = guard; this.supportMask = supportMask;
        }
        internal void Warm(MeshCollider source) => sweep.Warm(source);
        /// <summary>
        /// Stores the reason and discards partial contacts so a failed check reports no contacts;
        /// callers can return its false directly.
        /// </summary>
        bool Block(string reason) { LastFailure = reason; contacts.Clear(); return false; }
        /// <summary>
        /// Transforms all eight corners of the local mesh box by the pose, giving a world
        /// axis-aligned box around the rotated, scaled part.
        /// </summary>
        internal static Bounds PartBounds(MeshCollider c, ObruchnikRigidPose pose)
        {
            var local = c.sharedMesh.bounds; var m = Matrix4x4.TRS(pose.Position, pose.Rotation, pose.Scale);
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int x=-1;x<=1;x+=2) for (int y=-1;y<=1;y+=2) for (int z=-1;z<=1;z+=2) b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3(x,y,z))));
            return b;
        }
        /// <summary>
        /// Unions both boxes, then grows them to cover rotation between the poses. A point at
        /// radius r turning by angle θ moves 2r·sin(θ/2), and Expand adds half the amount to each
        /// side, hence the factor 4. r is bounded by box centre to pivot plus half the diagonal.
        /// With r = 1 and 90°, each side grows by about 1.41.
        /// </summary>
        internal static Bounds SweptBounds(Bounds a, Bounds b, ObruchnikRigidPose from, ObruchnikRigidPose to)
        {
            float cornerMotion = Mathf.Max(Vector3.Distance(a.center, from.Position) + a.extents.magnitude,
                Vector3.Distance(b.center, to.Position) + b.extents.magnitude);
            var out_ = a; out_.Encapsulate(b);
            out_.Expand(4f * cornerMotion * Mathf.Sin(Quaternion.Angle(from.Rotation, to.Rotation) * Mathf.Deg2Rad * .5f) + .000004f);
            return out_;
        }
        static Bounds PartSweep(MeshCollider c, ObruchnikRigidPose a, ObruchnikRigidPose b) => SweptBounds(PartBounds(c, a), PartBounds(c, b), a, b);
        ObruchnikSweepResult Query(MeshCollider source, ObruchnikRigidPose a, ObruchnikRigidPose b, Collider target,
            ObruchnikRigidPose targetAsset, ObruchnikRigidPose targetCurrent, float tolerance, int remaining)
        {
            // The per-pair query budget is whatever remains, clamped to 1..512. Queries
            // accumulates the sweep's query count, while Pairs counts calls.
            var r = sweep.Sweep(source, a, b, target, targetAsset, targetCurrent, Mathf.Min(512, Mathf.Max(1, remaining)), 18, tolerance);
            Queries += r.Queries; Pairs++; return r;
        }
        /// <summary>
        /// &amp;&amp; binds tighter than ||, so an active arm is a damage source in any phase, and
        /// the lowering body counts only during Lower while the carrier descends.
        /// </summary>
        static bool DamageSource(MeshCollider c, CombatPhase phase, bool carrierDescending)
            => phase == CombatPhase.Lower && carrierDescending && ObruchnikCombatPartDomain.LoweringBody(c.name)
            || ObruchnikCombatPartDomain.ActiveArm(c.name, phase);
        public bool Check(ObruchnikMotionFrame from, ObruchnikMotionFrame to, ObruchnikWorldFrame worldFrom,
            ObruchnikWorldFrame worldTo, CombatPhase phase, int maximumQueries = 20000,
            Func<PlayerAvatar, bool> allowLowerContact = null)
            => CheckCore(from, to, worldFrom, worldTo, phase, maximumQueries, allowLowerContact, null, true);

        /// <summary>
        /// Uses one static world frame as both ends, so world obstacles are treated as still.
        /// Automatic planning passes false as the final flag, whereas Check always passes true.
        /// </summary>
        internal bool CheckIndexed(ObruchnikMotionFrame from, ObruchnikMotionFrame to,
            ObruchnikStaticWorldIndex world, CombatPhase phase, int maximumQueries,
            Func<PlayerAvatar, bool> allowLowerContact, bool automaticPlanning = false)
            => CheckCore(from, to, world.Frame, world.Frame, phase, maximumQueries,
                allowLowerContact, world, !automaticPlanning);

        public void Dispose()
        {
            sweep.Dispose();
            contacts.Clear();
            liveWorld.Clear();
            moving.Clear();
            ownBounds.Clear();
            unlocatedContacts.Clear();
        }

        internal struct SweepFailureTrace
        {
            internal Collider Source, Target;
            internal ObruchnikRigidPose SourceFrom, SourceTo, TargetFrom, TargetTo;
            internal Bounds TargetBounds;
            internal ObruchnikSweepResult Result;
            internal ObruchnikSweepResult? Raised;
            internal bool Moving, FloorSampled, FloorOverlap;
            internal Vector3 FloorSeparation;
            internal float FloorDepth;
        }

        internal readonly struct WorldMotion
        {
            public readonly Collider Collider;
            public readonly ObruchnikWorldFrame.Entry From, To;
            public readonly Bounds Bounds;
            public readonly bool Moving;
            public readonly PlayerAvatar Player;
            /// <summary>
            /// Moving means the two poses differ at all. The player is looked up once, here.
            /// </summary>
            public WorldMotion(Collider collider, ObruchnikWorldFrame.Entry from, ObruchnikWorldFrame.Entry to, Bounds bounds)
            {
                Collider = collider; From = from; To = to; Bounds = bounds; Player = ObruchnikDamageBoundary.Player(collider);
                // Equals compares components exactly, unlike Unity's approximate ==, so any
                // difference at all marks the obstacle as moving.
                Moving = !from.Pose.Position.Equals(to.Pose.Position) || !from.Pose.Rotation.Equals(to.Pose.Rotation) || !from.Pose.Scale.Equals(to.Pose.Scale);
            }
        }
    }

    // Fail fast if the installed game lacks one assumed native field.
    public static class ObruchnikNativeFields
    {
        /// <summary>
        /// Finds an instance field of any visibility and requires its declared type to match V
        /// exactly; otherwise it throws MissingFieldException.
        /// </summary>
        static System.Reflection.FieldInfo Field<T, V>(string name)
        {
            var f = typeof(T).GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (f == null || f.FieldType != typeof(V)) throw new System.MissingFieldException(typeof(T).FullName, name);
            return f;
        }
        public static Func<T, V> Reader<T, V>(string name)
        {
            var f = Field<T, V>(name);
            // The final argument skips visibility checks, letting the emitted IL read private
            // fields; the body is load argument, load field, return.
            var m = new System.Reflection.Emit.DynamicMethod("Obruchnik.Read." + name, typeof(V), new[] { typeof(T) }, typeof(ObruchnikNativeFields), true);
            var g = m.GetILGenerator(); g.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); g.Emit(System.Reflection.Emit.OpCodes.Ldfld, f); g.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Func<T, V>)m.CreateDelegate(typeof(Func<T, V>));
        }
        public static Action<T, V> Writer<T, V>(string name)
        {
            var f = Field<T, V>(name);
            // Emits load target, load value, store field, return, giving a setter for fields of
            // any visibility.
            var m = new System.Reflection.Emit.DynamicMethod("Obruchnik.Write." + name, typeof(void), new[] { typeof(T), typeof(V) }, typeof(ObruchnikNativeFields), true);
            var g = m.GetILGenerator(); g.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); g.Emit(System.Reflection.Emit.OpCodes.Ldarg_1); g.Emit(System.Reflection.Emit.OpCodes.Stfld, f); g.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Action<T, V>)m.CreateDelegate(typeof(Action<T, V>));
        }
        /// <summary>Invoke a parameterless void method through a verified dynamic delegate.</summary>
        public static Action<T> Method<T>(string name)
        {
            // Only a parameterless method returning void is accepted. The emitted Call opcode
            // invokes this exact method without virtual dispatch.
            var mi = typeof(T).GetMethod(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (mi == null || mi.ReturnType != typeof(void)) throw new System.MissingMethodException(typeof(T).FullName, name);
            var m = new System.Reflection.Emit.DynamicMethod("Obruchnik.Call." + name, typeof(void), new[] { typeof(T) }, typeof(ObruchnikNativeFields), true);
            var g = m.GetILGenerator(); g.Emit(System.Reflection.Emit.OpCodes.Ldarg_0); g.Emit(System.Reflection.Emit.OpCodes.Call, mi); g.Emit(System.Reflection.Emit.OpCodes.Ret);
            return (Action<T>)m.CreateDelegate(typeof(Action<T>));
        }
    }
}
