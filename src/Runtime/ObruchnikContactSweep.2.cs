/*
 * Decides whether a convex mesh collider moving between two poses touches a target collider moving
 * between its own two poses. It returns a contact parameter and point, no contact, or an uncertain
 * result. Sweep validates input and builds or reuses a per-mesh Shape: a centred clone with
 * private convex trigger colliders under a hidden root. Search then splits the unit parameter
 * range, discarding slices by cheap bounds, then separating axes, then an inflated penetration
 * test, before the exact test runs or the slice is halved. The query counter, budget and depth
 * limit are reset by each public call, while the shape and axis caches persist until Dispose.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obruchnik.Runtime;

/// <summary>A certified screw motion, with ordinary overlap and pinhole contacts separated.</summary>
public sealed partial class ObruchnikContactSweep : IDisposable {
    /// <summary>
    /// Per-mesh data built once by Get. Vertices are the source vertices shifted so Center, the
    /// centroid of four spread-out vertices, is the origin. Radius bounds each vertex's distance
    /// from that centroid, and Inradius is the centroid's smallest distance to a face of that
    /// tetrahedron. Query, Envelope and Target share the centred mesh but are separate colliders,
    /// so each can hold its own scale.
    /// </summary>
    private sealed class Shape {
        public Mesh Mesh;                 // private valid clone of its source topology
        public Vector3[] Vertices;
        public MeshCollider Native;       // native direction oracle for this convex object
        public MeshCollider Query;        // nonnegotiated finite query proxy
        public MeshCollider Envelope;     // enlarged overlap enclosure for large scales
        public MeshCollider Target;       // reused scaled angular target
        public Vector3 Center;
        public float Radius;
        public float Inradius;
    }

    /// <summary>
    /// Pairs the caller's target collider with its Shape when Sweep finds a convex mesh with
    /// positive scales; Convex stays null for primitives and all other colliders.
    /// </summary>
    private readonly struct TargetShape {
        public readonly Collider Original; public readonly Shape Convex;
        public TargetShape(Collider original, Shape convex) { Original = original; Convex = convex; }
        /// <summary>
        /// Yields the collider and position for physics queries at a pose. Without a Shape this is
        /// the original collider at the pose position; with one it is the private Target collider,
        /// rescaled and placed at the pose's centroid, because its mesh is centred on Center rather
        /// than on the source pivot.
        /// </summary>
        public Collider At(ObruchnikRigidPose pose, out Vector3 position) {
            position = pose.Position;
            if (Convex == null) return Original;
            QueryScale(Convex.Target, pose.Scale);
            position = Center(Convex, pose);
            return Convex.Target;
        }
    }

    /// <summary>
    /// A slice [Lo, Hi] of the unit sweep parameter; Depth counts halvings from the full range and
    /// is compared with depthLimit.
    /// </summary>
    private struct Interval {
        public float Lo;
        public float Hi;
        public int Depth;
        public Interval(float lo, float hi, int depth) { Lo = lo; Hi = hi; Depth = depth; }
    }

    /// <summary>
    /// Skips the write and the global sync when the scale already matches exactly, since
    /// SyncTransforms pushes every pending transform change to the physics scene.
    /// </summary>
    private static void QueryScale(MeshCollider collider, Vector3 scale) {
        if (collider.transform.localScale.Equals(scale)) return;
        collider.transform.localScale = scale;
        Physics.SyncTransforms(); // required after changing the scale of a MeshCollider
    }

    private readonly GameObject root;
    private readonly Dictionary<Mesh, Shape> shapes = new Dictionary<Mesh, Shape>();
    private readonly HashSet<Mesh> planarMeshes = new HashSet<Mesh>();
    // Exact direction pruning replaces repeated complete shape projections.
    private readonly Dictionary<(Mesh, Collider), Vector3> separatingAxes =
        new Dictionary<(Mesh, Collider), Vector3>();
    private bool disposed;
    /// <summary>
    /// queries counts physics calls since the last public call reset it, budget caps that count,
    /// and depthLimit caps Interval.Depth; Result reports queries back to the caller.
    /// </summary>
    private int queries, budget, depthLimit;

    public ObruchnikContactSweep() {
        // Every private collider is parented under this hidden root, so destroying it in Dispose
        // removes them all.
        root = new GameObject("Obruchnik.contact-queries");
        root.hideFlags = HideFlags.HideAndDontSave;
        // The reusable finite query fixture is query-only and cannot enter stage,
        // simulation, network, or render collision.  Projection movement happens in
        // this private space, leaving the source object's authored transform intact.
        root.transform.position = new Vector3(0, -100000, 0);
    }

    public int CachedShapes => shapes.Count;

    private static bool Finite(float v) => !float.IsNaN(v) && !float.IsInfinity(v);

    /// <summary>
    /// Requires finite components, a rotation whose squared length is within 1e-3 of one, and a
    /// strictly positive scale. With signedScale, used for targets, a nonzero scale is enough, and
    /// a mirrored target then falls back to its original collider.
    /// </summary>
    internal static bool Valid(ObruchnikRigidPose p,
                               bool signedScale = false) =>
        Finite(p.Position.x) && Finite(p.Position.y) && Finite(p.Position.z)
        && Finite(p.Scale.x) && Finite(p.Scale.y) && Finite(p.Scale.z)
        && (signedScale
            ? Mathf.Abs(p.Scale.x) > 0 && Mathf.Abs(p.Scale.y) > 0 && Mathf.Abs(p.Scale.z) > 0
            : p.Scale.x > 0 && p.Scale.y > 0 && p.Scale.z > 0)
        && Finite(p.Rotation.x) && Finite(p.Rotation.y) && Finite(p.Rotation.z) && Finite(p.Rotation.w)
        && Mathf.Abs(Quaternion.Dot(p.Rotation, p.Rotation) - 1f) < 1e-3f;

    private static bool Positive(Vector3 scale) =>
        scale.x > 0f && scale.y > 0f && scale.z > 0f;

    /// <summary>
    /// Squared distance under 1e-12, so the components agree to roughly 1e-6.
    /// </summary>
    private static bool SameScale(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-12f;

    /// <summary>
    /// A degenerate triangle, whose cross product is near zero, yields distance 0 instead of a
    /// distance to an undefined plane.
    /// </summary>
    private static float PlaneDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 p) {
        var normal = Vector3.Cross(b - a, c - a);
        return normal.sqrMagnitude < 1e-18f ? 0f : Mathf.Abs(Vector3.Dot(p - a, normal.normalized));
    }

    /// <summary>
    /// A later collider sharing a cached mesh reuses the Native collider and cooking options of the
    /// first collider seen with it. Unreadable meshes, meshes with fewer than four vertices, and
    /// flat meshes yield null; flat meshes are remembered so the vertex scans are not repeated.
    /// </summary>
    private Shape Get(MeshCollider source) {
        var mesh = source.sharedMesh;
        if (!mesh) return null;
        if (shapes.TryGetValue(mesh, out var shape)) return shape;
        if (!mesh.isReadable || mesh.vertexCount < 4 || planarMeshes.Contains(mesh))
            return null; // valid trimesh support without a volumetric certificate
        var src = mesh.vertices;
        Vector3 a = src[0], b = a;
        // b is the vertex farthest from the first vertex a, c maximises the triangle area with a
        // and b, and d lies farthest from that triangle's plane, with d's distance left in ab.
        float ab = 0; foreach (var v in src) if ((v - a).sqrMagnitude > ab) { ab = (v - a).sqrMagnitude; b = v; }
        Vector3 c = a; ab = 0; foreach (var v in src) { float area = Vector3.Cross(v - a, b - a).sqrMagnitude; if (area > ab) { ab = area; c = v; } }
        Vector3 d = a; ab = 0; foreach (var v in src) { float distance = PlaneDistance(a, b, c, v); if (distance > ab) { ab = distance; d = v; } }
        // Zero height means every vertex lies on one plane, or a, b and c are collinear, so no
        // tetrahedron and no inscribed ball exist.
        if (ab == 0f) { planarMeshes.Add(mesh); return null; }
        // A valid query centre must be materially positioned so both Minkowski
        // enclosures contain it before the first rejection.
        var center = (a + b + c + d) * .25f; float radius = 0f;
        // Vertices are stored relative to the tetrahedron centroid, and Radius becomes the largest
        // such distance.
        var cloned = new Vector3[src.Length];
        for (int i = 0; i < src.Length; i++) { cloned[i] = src[i] - center; radius = Mathf.Max(radius, cloned[i].magnitude); }
        // A ball of this radius around the centroid fits inside the tetrahedron and therefore
        // inside the convex hull; Search relies on this when it inflates the envelope.
        float inradius = Mathf.Min(Mathf.Min(PlaneDistance(a, b, c, center), PlaneDistance(a, b, d, center)),
                                   Mathf.Min(PlaneDistance(a, c, d, center), PlaneDistance(b, c, d, center)));
        var exact = new Mesh { name = "Obruchnik.contact.convex" };
        // The clone keeps the source triangles and index format, so only positions change and the
        // indices stay valid.
        exact.indexFormat = mesh.indexFormat; exact.vertices = cloned; exact.triangles = mesh.triangles; exact.RecalculateBounds();
        shape = new Shape {
            Mesh = exact, Vertices = cloned, Center = center, Radius = radius,
            Inradius = inradius, Native = source, Query = C("exact"),
            Envelope = C("enclosure"), Target = C("target"),
        };
        shapes.Add(mesh, shape); return shape;

        // Creates a convex trigger over the centred clone on layer 2 under the hidden root,
        // copying the source's cooking options, and syncs transforms so physics queries can see
        // it.
        MeshCollider C(string name) {
            var o = new GameObject(name) { layer = 2 };
            o.transform.SetParent(root.transform, false);
            var c = o.AddComponent<MeshCollider>();
            c.convex = true; c.cookingOptions = source.cookingOptions; c.sharedMesh = exact; c.isTrigger = true;
            Physics.SyncTransforms();
            return c;
        }
    }

    /// <summary>
    /// The local centroid is scaled, rotated and offset by the pose position.
    /// </summary>
    private static Vector3 Center(Shape s, ObruchnikRigidPose p) =>
        p.Position + p.Rotation * Vector3.Scale(s.Center, p.Scale);
    /// <summary>
    /// Bounds each vertex's world distance from the centroid using the largest scale axis.
    /// </summary>
    private static float Radius(Shape s, ObruchnikRigidPose p) =>
        s.Radius * Mathf.Max(p.Scale.x, Mathf.Max(p.Scale.y, p.Scale.z));
    /// <summary>
    /// Half the translation plus 2r·sin(θ/4), the chord swept at radius r by half the total
    /// rotation angle θ. Example: 2 units of translation and 90 degrees with radius 1 give 1 +
    /// 2·sin 22.5° ≈ 1.77.
    /// </summary>
    private static float Travel(float radius, ObruchnikRigidPose a, ObruchnikRigidPose b) =>
        Vector3.Distance(a.Position, b.Position) * .5f + 2f * radius * Mathf.Sin(Quaternion.Angle(a.Rotation, b.Rotation) * Mathf.Deg2Rad * .25f);
    /// <summary>
    /// Bounds any vertex's unscaled distance from the source pivot rather than from the centroid,
    /// which is the lever arm for rotation about the pose position.
    /// </summary>
    private static float LocalRadius(Shape s) => s.Radius + s.Center.magnitude;
    private static float MaximumScale(ObruchnikRigidPose a, ObruchnikRigidPose b) =>
        Mathf.Max(Mathf.Max(a.Scale.x, Mathf.Max(a.Scale.y, a.Scale.z)),
                  Mathf.Max(b.Scale.x, Mathf.Max(b.Scale.y, b.Scale.z)));
    /// <summary>
    /// Half the change in scale times the pivot radius, the scaling counterpart of Travel.
    /// </summary>
    private static float ScaleTravel(Shape s, ObruchnikRigidPose a, ObruchnikRigidPose b) =>
        LocalRadius(s) * Vector3.Distance(a.Scale, b.Scale) * .5f;
    /// <summary>
    /// Because dot(R·S·v, axis) equals dot(v, S·R⁻¹·axis), the axis is moved once into the scaled
    /// local frame and each centred vertex costs one dot product. The centroid's world projection
    /// is added back, and maximum chooses the top rather than the bottom extent.
    /// </summary>
    private static float Support(Shape shape, ObruchnikRigidPose pose, Vector3 axis, bool maximum) {
        var a = Vector3.Scale(Quaternion.Inverse(pose.Rotation) * axis, pose.Scale);
        float value = maximum ? float.NegativeInfinity : float.PositiveInfinity;
        foreach (var v in shape.Vertices) {
            float x = Vector3.Dot(v, a);
            value = maximum ? Mathf.Max(value, x) : Mathf.Min(value, x);
        }
        return value + Vector3.Dot(Center(shape, pose), axis);
    }
    /// <summary>
    /// Seeks a world axis where the target's minimum exceeds the source's maximum by more than
    /// motion + 2e-6 − tolerance. It tries the cached axis for this mesh and target, then the
    /// centroid-to-target direction, the six world axes, and finally, for convex or primitive
    /// targets, directions from alternating closest-point projections. A found axis is cached, so a
    /// lasting clearance is confirmed on the first test.
    /// </summary>
    private bool Separated(Shape shape, TargetShape target, ObruchnikRigidPose a, ObruchnikRigidPose b,
                           float motion, float tolerance) {
        var key = (shape.Mesh, target.Original);
        bool Axis(Vector3 axis) {
            // A near-zero direction cannot be normalised and is rejected instead of tested.
            if (axis.sqrMagnitude < 1e-14f) return false;
            axis.Normalize();
            // `motion` is a one-sided envelope of both object displacements along
            // the tested axis, including both sides of the radial slack.
            if (TargetMinimum(target, b, axis) - Support(shape, a, axis, true)
                <= motion + 2e-6f - tolerance) return false;
            // Replaces any earlier axis for this pair, so the cache holds the latest separating
            // direction.
            separatingAxes[key] = axis; return true;
        }
        if (separatingAxes.TryGetValue(key, out var cached) && Axis(cached)) return true;
        var center = Center(shape, a);
        if (Axis(b.Position - center)) return true;
        if (Axis(Vector3.up) || Axis(Vector3.down) || Axis(Vector3.left)
            || Axis(Vector3.right) || Axis(Vector3.forward) || Axis(Vector3.back)) return true;
        // Non-convex meshes and other collider kinds get no projection loop, so only the axis
        // tests above can separate them.
        if (target.Convex == null && !(target.Original is BoxCollider)
            && !(target.Original is SphereCollider) && !(target.Original is CapsuleCollider)) return false;
        // The Query collider takes the source scale so ClosestPoint sees the posed hull.
        QueryScale(shape.Query, a.Scale);
        Vector3 targetPosition; var targetCollider = target.At(b, out targetPosition);
        var origin = center;
        // Each pass costs two queries and stops before the budget would be exceeded. It projects
        // onto the target and back onto the source, testing the gap between the two points, for at
        // most eight passes or until the source point stops moving.
        for (int i = 0; i < 8 && queries + 2 <= budget; i++) {
            queries += 2;
            var nearest = Physics.ClosestPoint(origin, targetCollider, targetPosition, b.Rotation);
            var sample = Physics.ClosestPoint(nearest, shape.Query, center, a.Rotation);
            if (Axis(nearest - sample)) return true;
            if ((origin - sample).sqrMagnitude < 1e-14f) break;
            origin = sample;
        }
        return false;
    }
    /// <summary>
    /// Bounds the target's reach from its transform position by the world-bounds centre offset plus
    /// the half-diagonal.
    /// </summary>
    private static float TargetRadius(Collider target) {
        var b = target.bounds; return Vector3.Distance(target.transform.position, b.center) + b.extents.magnitude;
    }

    /// <summary>
    /// Counts one query and reports whether collider a at p and q overlaps the target at its pose,
    /// along with the penetration depth.
    /// </summary>
    private bool Penetrates(Collider a, Vector3 p, Quaternion q, TargetShape target, ObruchnikRigidPose pose, out float depth) {
        var collider = target.At(pose, out var tp);
        queries++; return Physics.ComputePenetration(a, p, q, collider, tp,
            pose.Rotation, out _, out depth);
    }
    private ObruchnikSweepResult Result(ObruchnikSweepKind kind, float t = 0, Vector3 point = default) =>
        new ObruchnikSweepResult(kind, t, point, queries);

    /// <summary>
    /// Each world half-extent is the sum of the absolute components of the three transformed
    /// half-axes. Example: half-size (1,0,0) rotated 45° about y gives x and z half-extents of
    /// about 0.71. Bounds takes a full size, hence the doubling.
    /// </summary>
    private static Bounds AtBounds(Bounds bounds, Vector3 position, Quaternion rotation, Vector3 scale) {
        var matrix = Matrix4x4.TRS(position, rotation, scale);
        var center = matrix.MultiplyPoint3x4(bounds.center);
        var e = bounds.extents;
        var x = matrix.MultiplyVector(new Vector3(e.x, 0, 0));
        var y = matrix.MultiplyVector(new Vector3(0, e.y, 0));
        var z = matrix.MultiplyVector(new Vector3(0, 0, e.z));
        var extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x),
                                  Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y),
                                  Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
        return new Bounds(center, extents * 2);
    }

    /// <summary>
    /// Other targets reuse the current world box, taken relative to the transform position, rotated
    /// by the change from the current rotation to the pose's, and placed at the pose position.
    /// Scale stays one because Sweep requires those targets to keep their current scale.
    /// </summary>
    private Bounds TargetBounds(TargetShape target, ObruchnikRigidPose pose) {
        if (target.Convex != null)
            return AtBounds(target.Convex.Mesh.bounds, Center(target.Convex, pose),
                            pose.Rotation, pose.Scale);
        var original = target.Original.bounds;
        var pivotDelta = pose.Rotation * Quaternion.Inverse(target.Original.transform.rotation);
        return AtBounds(new Bounds(original.center - target.Original.transform.position, original.size),
                        pose.Position, pivotDelta, Vector3.one);
    }

    /// <summary>
    /// Bisects breadth-first, so the Queue tries every coarse slice before finer ones. Each slice
    /// is judged at its midpoint with slack covering motion to either end. It returns the first
    /// contact found, Uncertain when the budget runs out or a slice reaches depthLimit, and None
    /// when all slices are discarded.
    /// </summary>
    private ObruchnikSweepResult Search(Shape s, TargetShape target, ObruchnikRigidPose a0, ObruchnikRigidPose a1,
                                        ObruchnikRigidPose b0, ObruchnikRigidPose b1, float targetRadius, float tolerance) {
        var stack = new Queue<Interval>();
        stack.Enqueue(new Interval(0, 1, 0));
        var depthExhausted = false;
        while (stack.Count > 0) {
            if (queries >= budget) return Result(ObruchnikSweepKind.Uncertain);
            var iv = stack.Dequeue(); var lo = iv.Lo; var hi = iv.Hi; var mid = (lo + hi) * .5f;
            var al = ObruchnikRigidPose.Between(a0, a1, lo); var ah = ObruchnikRigidPose.Between(a0, a1, hi); var am = ObruchnikRigidPose.Between(a0, a1, mid);
            var bl = ObruchnikRigidPose.Between(b0, b1, lo); var bh = ObruchnikRigidPose.Between(b0, b1, hi); var bm = ObruchnikRigidPose.Between(b0, b1, mid);
            // The convex samples move on their local hull.  Preserve that rotation-
            // along-a-radius bound for the target too, while deliberately retaining
            // pivot tracking for possibly non-convex non-uniform targets.
            var selfTravel = Travel(LocalRadius(s) * MaximumScale(al, ah), al, ah) + ScaleTravel(s, al, ah);
            var otherTravel = Travel(targetRadius, bl, bh)
                + (target.Convex != null ? ScaleTravel(target.Convex, bl, bh) : 0f);
            float touch = selfTravel + otherTravel;
            // Exact transformed world bounds are finite unions of AABBs over the
            // parameterization interval.  No reference direction enters the test.
            float selfSlack = 2f * (selfTravel + 2e-6f), otherSlack = 2f * (otherTravel + 2e-6f);
            // Bounds.Expand grows the full size, so the doubled slack widens each half-extent by
            // the travel plus 2e-6.
            var myBounds = AtBounds(s.Mesh.bounds, Center(s, am), am.Rotation, am.Scale);
            myBounds.Expand(selfSlack);
            var theirBounds = TargetBounds(target, bm);
            theirBounds.Expand(otherSlack);

            // Disjoint widened boxes rule out contact in this slice without any physics query.
            if (!myBounds.Intersects(theirBounds)) continue;
            // With travel below 1e-8 the slice is treated as static, so only its midpoint is
            // tested and it is never split.
            if (touch < 1e-8f) {
                if (Exact(s, am, target, bm, tolerance, out var pt))
                    return Result(ObruchnikSweepKind.Contact, mid, pt);
                continue;
            }
            // Clearance is a sufficient Lipschitz discard.  Platformer verticality
            // and stable overlaps therefore pay only this predicate, not GJK.
            if (Separated(s, target, am, bm, touch, tolerance)) continue;
            if (queries >= budget) return Result(ObruchnikSweepKind.Uncertain);
            // One private cooked support with a certified inscribed shell covers a
            // scaled hull.  Its private face projection is the exact triangle oracle
            // for adjacent, passing, or pinhole contacts.
            var querySlack = s.Inradius * Mathf.Min(am.Scale.x, Mathf.Min(am.Scale.y, am.Scale.z));
            // By convexity, scaling about the centroid until the inscribed ball grows by touch +
            // 2e-6 yields a hull containing the original hull grown by that much everywhere.
            // Example: inscribed radius 0.5 and touch 0.1 give scale ≈ 1.2; a vanishing ball gives
            // infinity and skips the envelope.
            float scale = querySlack > 1e-8f ? 1 + (touch + 2e-6f) / querySlack : float.PositiveInfinity;
            // The envelope is used only while its radius stays under 1000; otherwise the slice
            // goes straight to the exact test.
            if (scale * Radius(s, am) < 1000f) {
                QueryScale(s.Envelope, am.Scale * scale);
                // No overlap, or a depth within tolerance, for this enlarged hull rules out
                // contact anywhere in the slice.
                if (!Penetrates(s.Envelope, Center(s, am), am.Rotation, target, bm, out var at)
                    || at <= tolerance) continue;
            }
            // On a failed midpoint test, the ends of the full range are checked once at depth 0.
            // The slice is then halved, or marked exhausted at depthLimit so the final answer
            // becomes Uncertain.
            if (!Exact(s, am, target, bm, tolerance, out var contact)) {
                if (iv.Depth == 0) {
                    if (Exact(s, al, target, bl, tolerance, out contact)) return Result(ObruchnikSweepKind.Contact, lo, contact);
                    if (Exact(s, ah, target, bh, tolerance, out contact)) return Result(ObruchnikSweepKind.Contact, hi, contact);
                }
                if (iv.Depth >= depthLimit) depthExhausted = true;
                else {
                    stack.Enqueue(new Interval(lo, mid, iv.Depth + 1));
                    stack.Enqueue(new Interval(mid, hi, iv.Depth + 1));
                }
                continue;
            }
            // A contact whose point is NaN gets one more exact test at the slice end, and that
            // point is reported instead if it is a number.
            if (float.IsNaN(contact.x) && queries < budget && Exact(s, ah, target, bh, tolerance, out var end) && !float.IsNaN(end.x))
                return Result(ObruchnikSweepKind.Contact, hi, end);
            return Result(ObruchnikSweepKind.Contact, mid, contact);
        }
        return Result(depthExhausted ? ObruchnikSweepKind.Uncertain : ObruchnikSweepKind.None);
    }

    /// <summary>
    /// Alternates closest-point projections between the posed source and the target, two queries
    /// per round for up to 32 rounds within budget. It succeeds once the points lie within 2e-5 of
    /// each other, leaving shared as NaN otherwise.
    /// </summary>
    private bool Converge(Vector3 seed, out Vector3 shared, MeshCollider projection, Vector3 projectionOrigin,
                          ObruchnikRigidPose pose, Collider collider, Vector3 targetPosition,
                          ObruchnikRigidPose targetPose) {
        shared = new Vector3(float.NaN, float.NaN, float.NaN);
        for (int i = 0; i < 32 && queries + 2 <= budget; i++) {
            queries += 2;
            var onSelf = Physics.ClosestPoint(seed, projection, projectionOrigin, pose.Rotation);
            var onTarget = Physics.ClosestPoint(onSelf, collider, targetPosition, targetPose.Rotation);
            if ((onSelf - onTarget).sqrMagnitude < 4e-10f) { shared = onTarget; return true; }
            seed = onTarget;
        }
        return false;
    }

    /// <summary>
    /// Builds and caches the mesh's Shape ahead of any sweep.
    /// </summary>
    internal void Warm(MeshCollider source) {
        if (disposed || !root) throw new ObjectDisposedException(nameof(ObruchnikContactSweep));
        Get(source);
    }

    /// <summary>Conservative full-object clearance in the exact sweep's detached coordinate frame.</summary>
    public bool HasClearance(MeshCollider source, ObruchnikRigidPose at,
                             MeshCollider target, ObruchnikRigidPose targetAt, float margin) {
        if (disposed || !root) throw new ObjectDisposedException(nameof(ObruchnikContactSweep));
        // Each clearance call gets a fresh 64-query budget, spent only by the projection loop in
        // Separated.
        queries = 0; budget = 64;
        if (!source || !source.convex || !source.sharedMesh || !target || !target.convex
            || !target.sharedMesh || !Valid(at) || !Valid(targetAt) || !Finite(margin) || margin < 0f)
            return false;
        var shape = Get(source);
        var convex = Get(target);
        // Both objects are treated as static, and clearance means an axis with a gap greater than
        // margin + 2e-6.
        return shape != null && convex != null
            && Separated(shape, new TargetShape(target, convex), at, targetAt, margin, 0f);
    }

    public ObruchnikSweepResult Sweep(MeshCollider source, ObruchnikRigidPose from, ObruchnikRigidPose to,
                                      Collider target, ObruchnikRigidPose targetFrom, ObruchnikRigidPose targetTo,
                                      int maximumQueries = 4096, int maximumDepth = 18,
                                      float penetrationTolerance = 0f) {
        if (disposed || !root) throw new ObjectDisposedException(nameof(ObruchnikContactSweep));
        // The query budget is clamped to 1..65536 and the depth to 0..24.
        queries = 0; budget = Mathf.Clamp(maximumQueries, 1, 1 << 16); depthLimit = Mathf.Clamp(maximumDepth, 0, 24);
        if (!source || !source.convex || !source.sharedMesh || !target || !target.enabled
            || !target.gameObject.activeInHierarchy || !Valid(from) || !Valid(to)
            || !Valid(targetFrom, true) || !Valid(targetTo, true)
            || !Finite(penetrationTolerance) || penetrationTolerance < 0f)
            return Result(ObruchnikSweepKind.Uncertain);
        var shape = Get(source);
        if (shape == null) return Result(ObruchnikSweepKind.Uncertain);
        // Only a convex mesh target with positive scales at both ends gets its own Shape; a
        // mirrored or other target is queried as the original collider.
        var convex = target is MeshCollider rawMesh && rawMesh.convex && Positive(targetFrom.Scale)
                     && Positive(targetTo.Scale) ? Get(rawMesh) : null;
        var queryTarget = new TargetShape(target, convex);
        // Without a Shape the target is queried through its own transform, so its scale must be
        // constant and equal to its current world scale.
        if (queryTarget.Convex == null
            && (!SameScale(targetFrom.Scale, targetTo.Scale) || !SameScale(targetFrom.Scale, target.transform.lossyScale)))
            return Result(ObruchnikSweepKind.Uncertain);
        float targetRadius = queryTarget.Convex != null ? LocalRadius(queryTarget.Convex)
            * MaximumScale(targetFrom, targetTo) : TargetRadius(target);
        // Shapes whose reach is 1000 units or more are answered with Uncertain.
        if (LocalRadius(shape) * MaximumScale(from, to) >= 1000f
            || (queryTarget.Convex != null && targetRadius >= 1000f))
            return Result(ObruchnikSweepKind.Uncertain);
        return Search(shape, queryTarget, from, to, targetFrom, targetTo, targetRadius, penetrationTolerance);
    }

    /// <summary>
    /// Destroys each generated clone mesh and the hidden root with its child colliders, leaving
    /// source meshes untouched, and clears all caches; later calls throw ObjectDisposedException.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        // Primitive source geometry is immutable; only generated convex cooking data owns a Mesh.
        foreach (var shape in shapes.Values) UnityEngine.Object.Destroy(shape.Mesh);
        shapes.Clear();
        planarMeshes.Clear();
        separatingAxes.Clear();
        UnityEngine.Object.Destroy(root);
    }
}
