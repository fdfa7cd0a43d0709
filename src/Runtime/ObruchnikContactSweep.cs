/*
 * Decides whether a convex mesh collider moving between two poses touches another collider that is
 * moving over the same time, and whether two posed convex mesh colliders are apart by more than a
 * margin. Each source mesh is cached as a recentered convex proxy that owns three hidden trigger
 * colliders, and these are rescaled in place before queries. Sweep checks its input, then chooses
 * either a proxy or the live collider as the target and passes both to Search. Search halves the
 * time range breadth-first, drops intervals using bounds, separating axes and an inflated
 * envelope, and confirms contact with Exact penetration tests. Every physics query counts against
 * a budget kept in instance fields, which each public call resets.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Obruchnik.Runtime {
public sealed partial class ObruchnikContactSweep : System.IDisposable {
    /// <summary>
    /// Hidden parent of every proxy collider. Dispose destroys it, and every public method refuses
    /// to run once it is gone.
    /// </summary>
    readonly GameObject root;
    bool disposed;
    /// <summary>
    /// Physics queries spent during the current public call. Sweep and HasClearance reset it to
    /// zero, and every result reports it.
    /// </summary>
    int queries;
    /// <summary>
    /// Query allowance for the current call: 64 for HasClearance, or the clamped maximumQueries for
    /// Sweep.
    /// </summary>
    int budget;
    /// <summary>
    /// Deepest bisection level Search splits to. An interval at this depth that cannot be ruled out
    /// makes the result uncertain.
    /// </summary>
    int depthLimit;
    /// <summary>
    /// Resizes a shared proxy collider only when its scale differs, then syncs transforms so the
    /// next physics query sees the new size. The early return avoids a sync when a scale is reused.
    /// </summary>
    static void QueryScale(MeshCollider collider, Vector3 scale) {
        if (collider.transform.localScale.Equals(scale)) return;
        collider.transform.localScale = scale;
        Physics.SyncTransforms();
    }
    public int CachedShapes { get { return shapes.Count; } }
    /// <summary>
    /// Proxies are keyed by the shared mesh, so colliders sharing a mesh share one proxy. The first
    /// collider seen supplies Native and the cooking options.
    /// </summary>
    readonly Dictionary<Mesh, Shape> shapes = new Dictionary<Mesh, Shape>();
    /// <summary>
    /// Meshes found to be flat, remembered so the hull search is not repeated for them.
    /// </summary>
    readonly HashSet<Mesh> planarMeshes = new HashSet<Mesh>();
    /// <summary>
    /// Last axis that separated a proxy mesh from a target. It is tried first on the next test of
    /// the same pair, where one success saves the closest-point queries.
    /// </summary>
    readonly Dictionary<(Mesh shape, Collider target), Vector3> separatingAxes = new Dictionary<(Mesh, Collider), Vector3>();

    public ObruchnikContactSweep() {
        root = new GameObject("Obruchnik.contact-queries");
        // These flags keep the root and its children out of saved scenes and the hierarchy, and
        // out of reach of scene unloads, so only Dispose removes them.
        root.hideFlags = HideFlags.HideAndDontSave;
        root.transform.position = new Vector3(0f, -100000f, 0f);
    }

    /// <summary>
    /// True for every value except NaN and the two infinities.
    /// </summary>
    static bool Finite(float v) { return !(float.IsNaN(v) || float.IsInfinity(v)); }
    /// <summary>
    /// A pose passes with finite position, scale and rotation, and a rotation whose squared length
    /// is within 1e-3 of one. Scale components must be above zero, or only non-zero when
    /// signedScale allows mirrored targets.
    /// </summary>
    internal static bool Valid(ObruchnikRigidPose p, bool signedScale = false) {
        return Finite(p.Position.x) && Finite(p.Position.y) && Finite(p.Position.z) &&
               Finite(p.Scale.x) && Finite(p.Scale.y) && Finite(p.Scale.z) &&
               (signedScale ? Mathf.Abs(p.Scale.x) > 0f && Mathf.Abs(p.Scale.y) > 0f && Mathf.Abs(p.Scale.z) > 0f
                            : p.Scale.x > 0f && p.Scale.y > 0f && p.Scale.z > 0f) &&
               Finite(p.Rotation.x) && Finite(p.Rotation.y) && Finite(p.Rotation.z) && Finite(p.Rotation.w) &&
               Mathf.Abs(Quaternion.Dot(p.Rotation, p.Rotation) - 1f) < 1e-3f;
    }
    /// <summary>
    /// Repeats only the scale part of Valid, so Sweep can report invalid-scale when the scale is at
    /// fault and invalid-pose otherwise.
    /// </summary>
    static bool ValidDiagnosticScale(Vector3 scale, bool signed) {
        return Finite(scale.x) && Finite(scale.y) && Finite(scale.z) && (signed
                ? scale.x != 0f && scale.y != 0f && scale.z != 0f
                : Positive(scale));
    }
    static bool Positive(Vector3 scale) { return scale.x > 0f && scale.y > 0f && scale.z > 0f; }
    /// <summary>
    /// Scales count as equal when they differ by less than 1e-6 in length.
    /// </summary>
    static bool SameScale(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-12f; }

    /// <summary>
    /// Collinear a, b and c give a near-zero normal and a distance of 0, which Get reads as flat.
    /// </summary>
    static float PlaneDistance(Vector3 a, Vector3 b, Vector3 c, Vector3 p) {
        var n = Vector3.Cross(b - a, c - a);
        return n.sqrMagnitude < 1e-18f ? 0f : Mathf.Abs(Vector3.Dot(p - a, n.normalized));
    }
    /// <summary>
    /// Returns null for a missing, unreadable, under-four-vertex or flat mesh. Only flat meshes are
    /// remembered, so an unreadable mesh is checked again on later calls.
    /// </summary>
    Shape Get(MeshCollider source) {
        var mesh = source.sharedMesh;
        if (!mesh) return null;
        if (shapes.TryGetValue(mesh, out var cached)) return cached;
        if (!mesh.isReadable || mesh.vertexCount < 4 || planarMeshes.Contains(mesh)) return null;
        var v = mesh.vertices;
        // Four spread-out vertices form a tetrahedron inside the hull: a is the first vertex, b
        // the farthest from a, c the farthest from line ab, and e the farthest from plane abc.
        var a = v[0];
        var b = a;
        var d = 0f;
        foreach (var x in v) {
            var m = (x - a).sqrMagnitude;
            if (m > d) { d = m; b = x; }
        }
        var c = a;
        d = 0f;
        foreach (var x in v) {
            var m = Vector3.Cross(x - a, b - a).sqrMagnitude;
            if (m > d) { d = m; c = x; }
        }
        var e = a;
        d = 0f;
        foreach (var x in v) {
            var m = PlaneDistance(a, b, c, x);
            if (m > d) { d = m; e = x; }
        }
        // If no vertex leaves plane abc, the mesh has no volume and cannot serve as a convex
        // proxy.
        if (d == 0f) { planarMeshes.Add(mesh); return null; }
        // The centroid of the tetrahedron lies inside it, and so inside the hull. The proxy is
        // recentered on it, and Radius is the farthest vertex from it.
        var center = (a + b + c + e) * .25f;
        var radius = 0f;
        var vertices = new Vector3[v.Length];
        for (var i = 0; i < v.Length; i++) {
            vertices[i] = v[i] - center;
            radius = Mathf.Max(radius, vertices[i].magnitude);
        }
        // A ball of radius Inradius about the centroid lies inside the tetrahedron and hence
        // inside the hull. Example: a at the origin and b, c, e on the unit axes give centre
        // (.25,.25,.25). Three faces lie .25 away and the slanted face .75/√3 ≈ .144 away, so
        // Inradius is .144.
        var inradius = Mathf.Min(Mathf.Min(PlaneDistance(a, b, c, center), PlaneDistance(a, b, e, center)),
                                 Mathf.Min(PlaneDistance(a, c, e, center), PlaneDistance(b, c, e, center)));
        // The cooked mesh keeps the source triangles but uses recentered vertices. Placed at
        // Center(shape, pose), it covers the same space as the source does at that pose.
        var cooked = new Mesh { name = "Obruchnik.contact.convex" };
        // Copying the index format before assigning triangles lets meshes with more than 65535
        // vertices keep their indices.
        cooked.indexFormat = mesh.indexFormat;
        cooked.vertices = vertices;
        cooked.triangles = mesh.triangles;
        cooked.RecalculateBounds();
        GameObject shapeRoot = root;
        // Separate query, envelope and target colliders let one proxy play all three roles in a
        // call without one rescale disturbing another.
        var shared = new Shape {
            Mesh = cooked, Vertices = vertices, Center = center, Radius = radius, Inradius = inradius,
            Native = source,
            Query = MakeCollider("exact"),
            Envelope = MakeCollider("enclosure"),
            Target = MakeCollider("target")
        };
        shapes.Add(mesh, shared);
        return shared;

        // Creates a convex trigger collider for the cooked mesh under the root, on layer 2, using
        // the source's cooking options.
        MeshCollider MakeCollider(string name) {
            var owner = new GameObject(name);
            owner.layer = 2;
            owner.transform.SetParent(shapeRoot.transform, false);
            var result = owner.AddComponent<MeshCollider>();
            result.convex = true;
            result.cookingOptions = source.cookingOptions;
            result.sharedMesh = cooked;
            result.isTrigger = true;
            Physics.SyncTransforms();
            return result;
        }
    }
    /// <summary>
    /// World position of the proxy's local origin. Placing the recentered mesh here gives p +
    /// R·S·(v - c) + R·S·c = p + R·S·v for each source vertex v.
    /// </summary>
    static Vector3 Center(Shape s, ObruchnikRigidPose p) { return p.Position + p.Rotation * Vector3.Scale(s.Center, p.Scale); }
    /// <summary>
    /// Proxy extent from its centre at this pose, using the largest scale component.
    /// </summary>
    static float Radius(Shape s, ObruchnikRigidPose p) { return s.Radius * Mathf.Max(p.Scale.x, Mathf.Max(p.Scale.y, p.Scale.z)); }
    /// <summary>
    /// Half the position change plus the chord 2r·sin(θ/4) that a point at radius r traces turning
    /// through half the angle θ between the rotations. Example: r = 1, positions 2 apart and a 180°
    /// turn give 1 + 2·sin 45° ≈ 2.414.
    /// </summary>
    static float Travel(float radius, ObruchnikRigidPose a, ObruchnikRigidPose b) {
        return Vector3.Distance(a.Position, b.Position) * .5f + 2f * radius *
               Mathf.Sin(Quaternion.Angle(a.Rotation, b.Rotation) * Mathf.Deg2Rad * .25f);
    }
    /// <summary>
    /// Reach measured from the pose position, where rotation pivots, rather than from the centroid.
    /// </summary>
    static float LocalRadius(Shape s) { return s.Radius + s.Center.magnitude; }
    static float MaximumScale(ObruchnikRigidPose a, ObruchnikRigidPose b) {
        return Mathf.Max(Mathf.Max(a.Scale.x, Mathf.Max(a.Scale.y, a.Scale.z)),
                         Mathf.Max(b.Scale.x, Mathf.Max(b.Scale.y, b.Scale.z)));
    }
    /// <summary>
    /// Scale change moves each local point within LocalRadius by at most half the scale difference
    /// times that reach.
    /// </summary>
    static float ScaleTravel(Shape s, ObruchnikRigidPose a, ObruchnikRigidPose b) {
        return LocalRadius(s) * Vector3.Distance(a.Scale, b.Scale) * .5f;
    }
    /// <summary>
    /// The axis is brought into local space with the inverse rotation and multiplied by the scale,
    /// since v·(S·R⁻¹·axis) equals (R·S·v)·axis. The centre's projection is added back because
    /// vertices are stored relative to it.
    /// </summary>
    static float Support(Shape shape, ObruchnikRigidPose pose, Vector3 axis, bool maximum) {
        var local = Vector3.Scale(Quaternion.Inverse(pose.Rotation) * axis, pose.Scale);
        var s = maximum ? float.NegativeInfinity : float.PositiveInfinity;
        foreach (var v in shape.Vertices) {
            var k = Vector3.Dot(v, local);
            s = maximum ? Mathf.Max(s, k) : Mathf.Min(s, k);
        }
        return s + Vector3.Dot(Center(shape, pose), axis);
    }
    /// <summary>
    /// Looks for an axis on which the target lies beyond the shape at pose a by more than motion +
    /// 2e-6 - tolerance, so no movement within motion can close that gap. A found axis is cached
    /// and the method returns true. False only means no axis was found.
    /// </summary>
    bool Separated(Shape shape, TargetShape target, ObruchnikRigidPose a, ObruchnikRigidPose b,
                   float motion, float tolerance) {
        var key = (shape.Mesh, target.Original);
        bool Axis(Vector3 axis) {
            // Near-zero directions, such as closest points that coincide, are refused instead of
            // normalized.
            if (axis.sqrMagnitude < 1e-14f) return false;
            axis.Normalize();
            if (TargetMinimum(target, b, axis) -
                Support(shape, a, axis, true) <= motion + 2e-06f - tolerance) return false;
            separatingAxes[key] = axis;
            return true;
        }
        // Cheap candidates come first: the cached axis, then the direction from the shape centre
        // to the target position, then the six world axes.
        if (separatingAxes.TryGetValue(key, out var candidate) && Axis(candidate)) return true;
        var center = Center(shape, a);
        if (Axis(b.Position - center) ||
            Axis(Vector3.up) || Axis(Vector3.down) || Axis(Vector3.left) || Axis(Vector3.right) ||
            Axis(Vector3.forward) || Axis(Vector3.back)) return true;
        // Beyond those, axes come only from closest-point queries, which are used only for proxy,
        // box, sphere and capsule targets.
        if (target.Convex == null && !(target.Original is BoxCollider) && !(target.Original is SphereCollider) &&
            !(target.Original is CapsuleCollider)) return false;
        // The query collider must match pose a's scale before it is posed at the centre.
        QueryScale(shape.Query, a.Scale);
        // For a capsule, the candidate is the vector from the shape's nearest point to the
        // segment's nearest point.
        if (target.Original is CapsuleCollider capsule && Positive(b.Scale)) {
            if (!ClosestToCapsuleAxis(capsule, b, shape.Query, center, a.Rotation,
                                      out var target0, out var value)) return false;
            return Axis(value - target0);
        } else {
            // Otherwise closest points alternate between target and shape, starting at the shape
            // centre. This runs for up to 8 rounds of 2 queries while the budget lasts, and each
            // gap is tried as an axis.
            var collider = target.At(b, out var position);
            var probe = center;
            for (var i = 0; i < 8 && queries + 2 <= budget; i++) {
                queries += 2;
                var targetPoint = Physics.ClosestPoint(probe, collider, position, b.Rotation);
                var queryPoint = Physics.ClosestPoint(targetPoint, shape.Query, center, a.Rotation);
                if (Axis(targetPoint - queryPoint)) return true;
                // Once the shape point stops moving, further rounds would give the same axis.
                if ((probe - queryPoint).sqrMagnitude < 1e-14f) break;
                probe = queryPoint;
            }
        }
        return false;
    }
    /// <summary>
    /// Target reach from its transform position: the offset to the centre of its world bounds plus
    /// the half-diagonal of those bounds.
    /// </summary>
    static float TargetRadius(Collider target) {
        var bounds = target.bounds;
        return Vector3.Distance(target.transform.position, bounds.center) + bounds.extents.magnitude;
    }
    /// <summary>
    /// The lowest projection of the target at the pose on a unit axis. A proxied hull uses its
    /// vertices; boxes, spheres and capsules are exact, scaled as the engine scales them. Any other
    /// collider uses its posed bounds, which enclose it, so a gap found against them still holds.
    /// Example: a unit box at x = 3 turned 45° about y gives 3 - 0.707 on the x axis.
    /// </summary>
    float TargetMinimum(TargetShape target, ObruchnikRigidPose pose, Vector3 axis) {
        // A proxy target projects the same way as the source shape, taking the minimum.
        if (target.Convex != null) return Support(target.Convex, pose, axis, false);
        // Absolute scale gives mirrored targets the same extents, while the signed scale still
        // places the centre.
        var scale = new Vector3(Mathf.Abs(pose.Scale.x), Mathf.Abs(pose.Scale.y), Mathf.Abs(pose.Scale.z));
        if (target.Original is BoxCollider box) {
            // The centre's projection is reduced by each half-size times how far that box edge
            // leans onto the axis.
            var half = Vector3.Scale(box.size, scale) * .5f;
            return Vector3.Dot(pose.Position + pose.Rotation * Vector3.Scale(box.center, pose.Scale), axis) -
                   Mathf.Abs(Vector3.Dot(pose.Rotation * Vector3.right, axis)) * half.x -
                   Mathf.Abs(Vector3.Dot(pose.Rotation * Vector3.up, axis)) * half.y -
                   Mathf.Abs(Vector3.Dot(pose.Rotation * Vector3.forward, axis)) * half.z;
        }
        if (target.Original is SphereCollider sphere)
            return Vector3.Dot(pose.Position + pose.Rotation * Vector3.Scale(sphere.center, pose.Scale), axis) -
                   sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z));
        if (target.Original is CapsuleCollider capsule) {
            CapsuleAxis(capsule, pose, out var from, out var to, out var radius);
            return Mathf.Min(Vector3.Dot(from, axis), Vector3.Dot(to, axis)) - radius;
        }
        // The lowest projection of the bounds is its centre's projection less the extents weighted
        // by the sizes of the axis components.
        var bounds = TargetBounds(target, pose);
        return Vector3.Dot(bounds.center, axis) -
               Vector3.Dot(bounds.extents, new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z)));
    }
    /// <summary>
    /// The ends of the capsule's inner segment and its radius at the pose. The radius scales by
    /// the larger cross scale and the height by the axis scale; the segment is the height less
    /// both caps, and never negative, so a height of 2 and radius .5 give ends .5 from the centre.
    /// </summary>
    static void CapsuleAxis(CapsuleCollider capsule, ObruchnikRigidPose pose, out Vector3 from, out Vector3 to,
                            out float radius) {
        var scale = new Vector3(Mathf.Abs(pose.Scale.x), Mathf.Abs(pose.Scale.y), Mathf.Abs(pose.Scale.z));
        var d = capsule.direction;
        // (d + 1) % 3 and (d + 2) % 3 are the two components across the axis; for d = 1 they are x
        // and z.
        radius = capsule.radius * Mathf.Max(scale[(d + 1) % 3], scale[(d + 2) % 3]);
        var half = pose.Rotation * (d == 0 ? Vector3.right : d == 1 ? Vector3.up : Vector3.forward) *
                   Mathf.Max(0f, capsule.height * scale[d] * .5f - radius);
        // The centre carries the signed scale, as the centres of the box and sphere targets do.
        var center = pose.Position + pose.Rotation * Vector3.Scale(capsule.center, pose.Scale);
        from = center - half;
        to = center + half;
    }
    /// <summary>
    /// The projection fraction is clamped to 0..1, and a zero-length segment returns from.
    /// </summary>
    static Vector3 OnSegment(Vector3 from, Vector3 to, Vector3 point) {
        var along = to - from;
        var length = along.sqrMagnitude;
        return length < 1e-18f ? from : from + along * Mathf.Clamp01(Vector3.Dot(point - from, along) / length);
    }
    /// <summary>
    /// Alternates between the query shape, placed at position and rotation, and the capsule's inner
    /// segment at the pose, starting from the segment point nearest position. onShape is the
    /// shape's point nearest the segment and onAxis the segment's point nearest onShape, so
    /// onAxis - onShape points from the shape towards the capsule, and onShape lies inside the
    /// capsule once the two touch. Each round costs one query; at most 16 rounds run, ending once
    /// the segment point stops moving. False when the budget leaves no query.
    /// </summary>
    bool ClosestToCapsuleAxis(CapsuleCollider capsule, ObruchnikRigidPose pose, Collider query, Vector3 position,
                              Quaternion rotation, out Vector3 onShape, out Vector3 onAxis) {
        // Only the segment is needed, because onShape is compared with the segment itself.
        CapsuleAxis(capsule, pose, out var from, out var to, out _);
        onShape = position;
        onAxis = OnSegment(from, to, position);
        // With no budget left, the outputs stay at position and the segment point nearest it.
        if (queries >= budget) return false;
        for (var i = 0; i < 16 && queries < budget; i++) {
            queries++;
            onShape = Physics.ClosestPoint(onAxis, query, position, rotation);
            var next = OnSegment(from, to, onShape);
            var moved = (next - onAxis).sqrMagnitude;
            onAxis = next;
            if (moved < 1e-14f) break;
        }
        return true;
    }
    /// <summary>
    /// Poses the target through At, counts one query and returns the overlap flag together with the
    /// depth from ComputePenetration.
    /// </summary>
    bool Penetrates(Collider a, Vector3 p, Quaternion q, TargetShape target,
                    ObruchnikRigidPose pose, out float depth) {
        var b = target.At(pose, out var position);
        queries++;
        return Physics.ComputePenetration(a, p, q, b, position, pose.Rotation, out _, out depth);
    }
    /// <summary>
    /// False means no overlap deeper than tolerance. True means contact, and point then holds a
    /// point both shapes share when one is recovered, or NaN in every component otherwise.
    /// </summary>
    bool Exact(Shape s, ObruchnikRigidPose a, TargetShape target, ObruchnikRigidPose b,
               float tolerance, out Vector3 point) {
        point = default;
        QueryScale(s.Query, a.Scale);
        var center = Center(s, a);
        if (!Penetrates(s.Query, center, a.Rotation, target, b, out var depth) ||
            depth <= tolerance) return false;
        // NaN marks a contact without a recovered point; Search checks x for it.
        point = new Vector3(float.NaN, float.NaN, float.NaN);
        var collider = target.At(b, out var targetPosition);
        // Point recovery runs only for box, sphere, capsule and convex mesh targets. Any other
        // contact is returned without a point.
        if (!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider) &&
            !(collider is MeshCollider meshTarget && meshTarget.convex)) return true;

        var projection = s.Query;
        var origin = center;
        // When the source collider's own scale matches the pose, it is posed at a.Position and
        // must also penetrate, and it then replaces the proxy for recovery. If it does not
        // penetrate, or the budget is spent, the contact stands with no point.
        if (s.Native && SameScale(s.Native.transform.lossyScale, a.Scale)) {
            if (queries >= budget) return true;
            queries++;
            if (!Physics.ComputePenetration(s.Native, a.Position, a.Rotation, collider, targetPosition,
                                            b.Rotation, out _, out var nativeDepth) || nativeDepth <= tolerance)
                return true;
            projection = s.Native;
            origin = a.Position;
        }

        // The shape's point nearest the segment is kept when the capsule's own closest point to it
        // lies within 2e-5 (4e-10 squared). That places it on or inside the capsule.
        if (collider is CapsuleCollider targetCapsule && Positive(b.Scale)) {
            if (ClosestToCapsuleAxis(targetCapsule, b, projection, origin, a.Rotation,
                                     out var sharedPoint, out var capsuleDistance) && queries < budget) {
                queries++;
                var recovered = Physics.ClosestPoint(sharedPoint, collider, targetPosition, b.Rotation);
                capsuleDistance = sharedPoint - recovered;
                if (capsuleDistance.sqrMagnitude < 4e-10f) point = sharedPoint;
            }
            return true;
        }
        // A sphere seeds the search from its posed centre, and any other target from the centre of
        // its posed bounds.
        if (collider is SphereCollider sphere) {
            if (Iterate(b.Position + b.Rotation * Vector3.Scale(sphere.center, b.Scale), out point)) return true;
        } else if (Iterate(TargetBounds(target, b).center, out point)) return true;
        point = new Vector3(float.NaN, float.NaN, float.NaN);
        // Fallback: up to 128 more rounds starting from the shape centre, target first, ending
        // when the two closest points agree within 2e-5.
        var seed = center;
        for (var i = 0; i < 128 && queries + 2 <= budget; i++) {
            queries += 2;
            var targetPoint = Physics.ClosestPoint(seed, collider, targetPosition, b.Rotation);
            var queryPoint = Physics.ClosestPoint(targetPoint, projection, origin, a.Rotation);
            var distance = queryPoint - targetPoint;
            if (distance.sqrMagnitude < 4e-10f) { point = targetPoint; return true; }
            seed = queryPoint;
        }
        // Contact is reported even when no shared point was found.
        return true;

        // Runs at most 32 rounds of two queries: the shape's point nearest start, then the
        // target's point nearest that. A gap under 2e-5 means the shape point lies on or inside
        // the target.
        bool Iterate(Vector3 start, out Vector3 shared) {
            shared = new Vector3(float.NaN, float.NaN, float.NaN);
            for (var i = 0; i < 32 && queries + 2 <= budget; i++) {
                queries += 2;
                var query = Physics.ClosestPoint(start, projection, origin, a.Rotation);
                var nearest = Physics.ClosestPoint(query, collider, targetPosition, b.Rotation);
                var gap = query - nearest;
                if (gap.sqrMagnitude < 4e-10f) {
                    shared = nearest;
                    return true;
                }
                start = nearest;
            }
            return false;
        }
    }
    ObruchnikSweepResult Result(ObruchnikSweepKind kind, float t = 0f, Vector3 point = default) {
        return new ObruchnikSweepResult(kind, t, point, queries);
    }
    /// <summary>
    /// Besides the reason, the optional interval records the time range and depth left unresolved.
    /// </summary>
    ObruchnikSweepResult Uncertain(string reason, Interval interval = default) {
        return new ObruchnikSweepResult(ObruchnikSweepKind.Uncertain, 0f, default, queries,
                                        reason, interval.Lo, interval.Hi, interval.Depth);
    }
    /// <summary>
    /// The centre is transformed as a point, and each world extent is the sum of the absolute
    /// components of the three transformed half-axes. Example: extents of .5 turned 45° about y
    /// give x and z extents of about .707.
    /// </summary>
    static Bounds AtBounds(Bounds bounds, Vector3 position, Quaternion rotation, Vector3 scale) {
        var matrix = Matrix4x4.TRS(position, rotation, scale);
        var center = matrix.MultiplyPoint3x4(bounds.center);
        var e = bounds.extents;
        var ex = matrix.MultiplyVector(new Vector3(e.x, 0f, 0f));
        var ey = matrix.MultiplyVector(new Vector3(0f, e.y, 0f));
        var ez = matrix.MultiplyVector(new Vector3(0f, 0f, e.z));
        var extents = new Vector3(Mathf.Abs(ex.x) + Mathf.Abs(ey.x) + Mathf.Abs(ez.x),
                                  Mathf.Abs(ex.y) + Mathf.Abs(ey.y) + Mathf.Abs(ez.y),
                                  Mathf.Abs(ex.z) + Mathf.Abs(ey.z) + Mathf.Abs(ez.z));
        return new Bounds(center, extents * 2f);
    }
    /// <summary>
    /// A proxy uses its cooked bounds posed at its centre. A live collider's world bounds are
    /// turned from its current rotation to the pose rotation and moved to the pose position at unit
    /// scale, since Sweep requires its scale to match its current one.
    /// </summary>
    Bounds TargetBounds(TargetShape target, ObruchnikRigidPose pose) {
        if (target.Convex != null)
            return AtBounds(target.Convex.Mesh.bounds, Center(target.Convex, pose),
                            pose.Rotation, pose.Scale);
        var bounds = target.Original.bounds;
        var q = pose.Rotation * Quaternion.Inverse(target.Original.transform.rotation);
        return AtBounds(new Bounds(bounds.center - target.Original.transform.position, bounds.size),
                        pose.Position, q, Vector3.one);
    }
    /// <summary>
    /// Judges each interval at its middle poses, where motion bounds how far either body can move
    /// from there to the interval's ends. An interval is dropped when the grown bounds miss, a
    /// separating axis beats motion, or the grown envelope does not penetrate. A surviving interval
    /// is tested exactly and otherwise split, and the first contact found ends the search.
    /// </summary>
    ObruchnikSweepResult Search(Shape s, TargetShape target, ObruchnikRigidPose a0, ObruchnikRigidPose a1,
                                ObruchnikRigidPose b0, ObruchnikRigidPose b1,
                                float targetRadius, float tolerance) {
        // Breadth-first order handles every interval of one depth before the next, left before
        // right.
        var queue = new Queue<Interval>();
        queue.Enqueue(new Interval(0f, 1f, 0));
        var uncertain = false;
        var first = new Interval();
        while (queue.Count > 0) {
            // When the budget runs out, the interval at the head of the queue is reported.
            if (queries >= budget) return Uncertain("budget", queue.Peek());
            var next = queue.Dequeue();
            var lo = next.Lo;
            var hi = next.Hi;
            var mid = (lo + hi) * .5f;
            var qa0 = ObruchnikRigidPose.Between(a0, a1, lo);
            var qa1 = ObruchnikRigidPose.Between(a0, a1, hi);
            var qam = ObruchnikRigidPose.Between(a0, a1, mid);
            var qb0 = ObruchnikRigidPose.Between(b0, b1, lo);
            var qb1 = ObruchnikRigidPose.Between(b0, b1, hi);
            var qbm = ObruchnikRigidPose.Between(b0, b1, mid);
            // Source motion is the travel of its reach at the larger scale plus travel from scale
            // change. Target scale travel applies only to a proxy, because a live target's scale
            // is fixed.
            var qr = Travel(LocalRadius(s) * MaximumScale(qa0, qa1), qa0, qa1) +
                     ScaleTravel(s, qa0, qa1);
            var tr = Travel(targetRadius, qb0, qb1) +
                     (target.Convex != null ? ScaleTravel(target.Convex, qb0, qb1) : 0f);
            var motion = qr + tr;
            // Bounds.Expand grows the size, so the factor of 2 widens each side by the motion plus
            // 2e-6.
            var swept = AtBounds(s.Mesh.bounds, Center(s, qam), qam.Rotation, qam.Scale);
            swept.Expand(2f * (qr + 2e-06f));
            var targetBounds = TargetBounds(target, qbm);
            targetBounds.Expand(2f * (tr + 2e-06f));
            if (!swept.Intersects(targetBounds)) continue;
            // Bodies that barely move across the interval need only one exact test.
            if (motion < 1e-8f) {
                if (Exact(s, qam, target, qbm, tolerance, out var point))
                    return Result(ObruchnikSweepKind.Contact, mid, point);
                continue;
            }
            if (Separated(s, target, qam, qbm, motion, tolerance)) continue;
            if (queries >= budget) return Uncertain("budget", next);
            // Scaling the proxy by factor about its centre pushes every face out by at least
            // Inradius·minScale·(factor - 1), which equals motion + 2e-6. The envelope therefore
            // covers all the shape reaches within the interval. Example: inradius .5, unit scale
            // and motion .1 give factor 1.200004.
            var scale = s.Inradius * Mathf.Min(qam.Scale.x, Mathf.Min(qam.Scale.y, qam.Scale.z));
            var factor = scale > 1e-8f ? 1f + (motion + 2e-06f) / scale
                                       : float.PositiveInfinity;
            // The envelope is skipped when it would reach 1000 units or more, or when the factor
            // is infinite, and the interval goes straight to the exact tests.
            if (factor * Radius(s, qam) < 1000f) {
                QueryScale(s.Envelope, qam.Scale * factor);
                if (!Penetrates(s.Envelope, Center(s, qam), qam.Rotation, target, qbm, out var envelopeDepth) ||
                    envelopeDepth <= tolerance)
                    continue;
            }
            if (Exact(s, qam, target, qbm, tolerance, out var p)) {
                // A contact at mid without a point is retried at the interval's end, and that end
                // is returned with its time if it yields a point.
                if (float.IsNaN(p.x) && queries < budget &&
                    Exact(s, qa1, target, qb1, tolerance, out var refined) && !float.IsNaN(refined.x))
                    return Result(ObruchnikSweepKind.Contact, hi, refined);
                return Result(ObruchnikSweepKind.Contact, mid, p);
            }
            // Only the whole range has its two end times tested directly.
            if (next.Depth == 0) {
                if (Exact(s, qa0, target, qb0, tolerance, out p))
                    return Result(ObruchnikSweepKind.Contact, lo, p);
                if (Exact(s, qa1, target, qb1, tolerance, out p))
                    return Result(ObruchnikSweepKind.Contact, hi, p);
            }
            // At the depth limit an unresolved interval is not split. The first such interval is
            // kept for the report while the search continues looking for a definite contact.
            if (next.Depth >= depthLimit) {
                if (!uncertain) first = next;
                uncertain = true;
            }
            else {
                queue.Enqueue(new Interval(lo, mid, next.Depth + 1));
                queue.Enqueue(new Interval(mid, hi, next.Depth + 1));
            }
        }
        // Clear only when every interval was dropped.
        return uncertain ? Uncertain("depth", first)
                         : Result(ObruchnikSweepKind.Clear, 0f, default);
    }
    /// <summary>
    /// Builds the proxy in advance so the first sweep skips the hull search and collider setup.
    /// </summary>
    internal void Warm(MeshCollider source) {
        if (disposed || !root) throw new System.ObjectDisposedException(nameof(ObruchnikContactSweep));
        Get(source);
    }
    /// <summary>
    /// True only when an axis shows the target more than margin + 2e-6 beyond the source, within 64
    /// queries. Bad input, a missing proxy or no axis found all give false, so false never proves
    /// contact.
    /// </summary>
    public bool HasClearance(MeshCollider source, ObruchnikRigidPose at,
                             MeshCollider target, ObruchnikRigidPose targetAt, float margin) {
        if (disposed || !root) throw new System.ObjectDisposedException(nameof(ObruchnikContactSweep));
        queries = 0;
        budget = 64;
        if (!source || !source.convex || !source.sharedMesh || !target || !target.convex || !target.sharedMesh ||
            !Valid(at) || !Valid(targetAt) || !Finite(margin) || margin < 0f) return false;
        var shape = Get(source);
        var targetShape = Get(target);
        return shape != null && targetShape != null &&
               Separated(shape, new TargetShape(target, targetShape), at, targetAt, margin, 0f);
    }
    public ObruchnikSweepResult Sweep(MeshCollider source, ObruchnikRigidPose from, ObruchnikRigidPose to,
                                      Collider target, ObruchnikRigidPose targetFrom, ObruchnikRigidPose targetTo,
                                      int maximumQueries = 4096, int maximumDepth = 18,
                                      float penetrationTolerance = 0f) {
        if (disposed || !root) throw new System.ObjectDisposedException(nameof(ObruchnikContactSweep));
        queries = 0;
        // Depth 24 allows intervals as narrow as 2⁻²⁴ of the sweep.
        budget = Mathf.Clamp(maximumQueries, 1, 65536);
        depthLimit = Mathf.Clamp(maximumDepth, 0, 24);
        if (!source || !source.convex || !source.sharedMesh) return Uncertain("invalid-source");
        // A disabled or inactive target is refused.
        if (!target || !target.enabled || !target.gameObject.activeInHierarchy) return Uncertain("invalid-target");
        // Source poses need positive scale, while target poses may be mirrored.
        if (!Valid(from) || !Valid(to) || !Valid(targetFrom, true) || !Valid(targetTo, true)) {
            var diagnostic = ValidDiagnosticScale(from.Scale, false) && ValidDiagnosticScale(to.Scale, false) &&
                ValidDiagnosticScale(targetFrom.Scale, true) && ValidDiagnosticScale(targetTo.Scale, true);
            return Uncertain(diagnostic ? "invalid-pose" : "invalid-scale");
        }
        if (!Finite(penetrationTolerance) || penetrationTolerance < 0f) return Uncertain("invalid-tolerance");
        var shape = Get(source);
        if (shape == null) return Uncertain("source-proxy");
        var mesh = target as MeshCollider;
        // Only a convex mesh target with positive scale at both ends gets a proxy; any other
        // collider is queried where it stands in the scene.
        var targetShape = mesh && mesh.convex && Positive(targetFrom.Scale) && Positive(targetTo.Scale)
            ? Get(mesh) : null;
        var compound = new TargetShape(target, targetShape);
        // A live collider is never rescaled, so its scale must be the same at both ends and equal
        // its current world scale.
        if (compound.Convex == null && (!SameScale(targetFrom.Scale, targetTo.Scale) ||
                                        !SameScale(targetFrom.Scale, target.transform.lossyScale)))
            return Uncertain("target-scale-change");
        var targetRadius = compound.Convex != null ? LocalRadius(compound.Convex) * MaximumScale(targetFrom, targetTo)
                                                   : TargetRadius(target);
        // Reaches of 1000 units or more are refused, which keeps the envelope sizes within the
        // same limit.
        if (LocalRadius(shape) * MaximumScale(from, to) >= 1000f ||
            compound.Convex != null && targetRadius >= 1000f) return Uncertain("shape-radius");
        return Search(shape, compound, from, to, targetFrom, targetTo, targetRadius, penetrationTolerance);
    }
    /// <summary>
    /// Repeated calls do nothing. Destroying the root removes every proxy collider with it, and the
    /// cooked meshes are destroyed separately.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        disposed = true;
        foreach (var shape in shapes.Values) Object.Destroy(shape.Mesh);
        shapes.Clear();
        planarMeshes.Clear();
        separatingAxes.Clear();
        Object.Destroy(root);
    }
    /// <summary>
    /// Cached proxy: the cooked recentered mesh and its vertices, the centroid in source mesh
    /// space, Radius and Inradius about that centroid, the first source collider, and three trigger
    /// colliders that are rescaled per query.
    /// </summary>
    sealed class Shape {
        public Mesh Mesh;
        public Vector3[] Vertices;
        public Vector3 Center;
        public float Radius;
        public float Inradius;
        public MeshCollider Native;
        public MeshCollider Query;
        public MeshCollider Envelope;
        public MeshCollider Target;
    }
    /// <summary>
    /// Convex is null when the live collider is queried directly.
    /// </summary>
    readonly struct TargetShape {
        public readonly Collider Original;
        public readonly Shape Convex;
        public TargetShape(Collider original, Shape convex) { Original = original; Convex = convex; }
        /// <summary>
        /// Gives the collider to query at pose and where to place it: a proxy is rescaled and
        /// placed at its centre, and a live collider is placed at the pose position.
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
    /// A slice of the sweep from Lo to Hi, split Depth times, so its width is 2^-Depth; depth 18
    /// gives 1/262144.
    /// </summary>
    struct Interval { public float Lo, Hi; public int Depth; public Interval(float lo, float hi, int depth) { Lo = lo; Hi = hi; Depth = depth; } }
}
}
