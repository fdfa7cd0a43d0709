/*
 * Poses a four-legged rig over terrain by solving each leg's knee positions and writing the
 * results onto bound Unity bones. Node rest data builds local matrices, FK composes them into
 * world matrices in array order, and Apply maps each bound node through nativeToLocal and the
 * object transform onto its bone. Pose solves knees by searching candidate directions and hinge
 * angles under collision and self-clearance checks, while PoseAuthored starts from supplied world
 * matrices and refits the leg hinges toward target feet. Knee results are kept as trial values in
 * object space; Commit turns them into the priors that later Pose calls stay close to.
 */
using System;
using UnityEngine;

namespace Obruchnik.Technical;

public sealed class ObruchnikTerrainRig : MonoBehaviour
{
    [Serializable]
    public struct Node
    {
        public string name;
        /// <summary>
        /// Index of the parent node, or negative for a root. FK reads world[parent] as already
        /// computed, so each parent must come before its child in the array.
        /// </summary>
        public int parent;
        public Vector3 position;
        /// <summary>
        /// Rest rotation in radians, applied through Euler as X, then Y, then Z.
        /// </summary>
        public Vector3 euler;
    }

    [Serializable]
    public struct Binding
    {
        public int node;
        public Transform bone;
        /// <summary>
        /// Post-multiplied onto the node's world matrix before the result reaches the bone; only
        /// position and rotation are taken from it, not scale.
        /// </summary>
        public Matrix4x4 offset;
    }

    [Serializable]
    public struct Leg
    {
        /// <summary>
        /// Indices into nodes; armPitch may be negative to mark a leg without that joint.
        /// </summary>
        public int hip;
        public int upper;
        public int middle;
        public int lower;
        public int foot;
        public int ankle;
        public int armPitch;
        /// <summary>
        /// Hip position in node space before the body transform; Pose carries it through the lifted
        /// and pitched body matrix.
        /// </summary>
        public Vector3 hipLocal;
        public Vector3 hipRestUnity;
        /// <summary>
        /// Only the sign of z is read here: it picks which end of the body, front or back, knee
        /// candidates must lie on.
        /// </summary>
        public Vector3 rest;
        public Vector3 boneScale;
        public Quaternion soleBasis;
        /// <summary>
        /// The foot bone pose is the target TRS times the inverse of this offset.
        /// </summary>
        public Matrix4x4 footOffset;
        public Vector3[] soleOffsets;
    }

    public Node[] nodes;
    public Binding[] bindings;
    public Leg[] legs;
    /// <summary>
    /// Maps node space into this object's local space; with localToWorldMatrix it forms the
    /// renderer matrix used to place bones and to convert solved world points back.
    /// </summary>
    public Matrix4x4 nativeToLocal;
    /// <summary>
    /// Upper, middle and lower link lengths; the first two also carry a ±0.055 sideways offset in
    /// the solvers.
    /// </summary>
    public Vector3 lengths = new(0.679500f, 0.729f, 0.679500f);
    public float bodyLift = 0.22f;
    public LayerMask environmentMask = 1; // Default
    /// <summary>
    /// Zero disables the thin capsule test against arm geometry in SegmentSafe.
    /// </summary>
    public LayerMask armHintMask = 0;
    public int rootNode;
    public int bodyNode;
    /// <summary>
    /// Largest distance, over the legs solved in the last pose call, between a leg's chain end and
    /// its target foot.
    /// </summary>
    public float MaxReachError { get; private set; }
    /// <summary>
    /// Returns the internal array itself, so it reflects later poses.
    /// </summary>
    public Matrix4x4[] NativeWorld => world;
    /// <summary>
    /// Degrees written as the Y euler of each armPitch joint, replacing its rest value.
    /// </summary>
    public float[] preferredKnee = { 90, 90, 90, 90 };
    Matrix4x4[] world, local;
    Vector3[] angles;
    readonly Matrix4x4[] footWorld = new Matrix4x4[4];
    readonly Matrix4x4[] ankleWorld = new Matrix4x4[4];
    /// <summary>
    /// Knee positions promoted by Commit, kept in this object's local space so they move with the
    /// rig.
    /// </summary>
    readonly Vector3[] previousKnee1 = new Vector3[4];
    readonly Vector3[] previousKnee2 = new Vector3[4];
    /// <summary>
    /// Knees from the latest solve in object-local space; SelfFree reads them for earlier legs of
    /// the same pose.
    /// </summary>
    readonly Vector3[] trialKnee1 = new Vector3[4];
    readonly Vector3[] trialKnee2 = new Vector3[4];
    readonly bool[] haveKnees = new bool[4];
    /// <summary>
    /// World-space middle and lower joint positions of the authored pose, used as priors and
    /// scoring targets.
    /// </summary>
    readonly Vector3[] authoredKnee1 = new Vector3[4];
    readonly Vector3[] authoredKnee2 = new Vector3[4];
    /// <summary>
    /// Set only inside PoseAuthored's solve; it switches priors to the authored knees and lifts the
    /// width limits in PointSafe and SegmentSafe.
    /// </summary>
    bool useAuthoredHints;
    /// <summary>
    /// Degrees about Y added to each armPitch local by PoseAuthored.
    /// </summary>
    public float[] authoredArmBias = new float[4];
    /// <summary>
    /// Degrees about Z added to the local of the armPitch joint's parent.
    /// </summary>
    [NonSerialized] public float[] authoredArmYawBias = new float[4];
    /// <summary>
    /// Degrees added to the authored upper pitch before the hinge search centres on it.
    /// </summary>
    [NonSerialized] public float[] authoredUpperPitchOffset = new float[4];
    /// <summary>
    /// Receives the leg index and the world matrices of the upper, middle and lower links;
    /// returning false discards that hinge candidate.
    /// </summary>
    [NonSerialized] public Func<int, Matrix4x4, Matrix4x4, Matrix4x4, bool> AuthoredLegClearance;
    string lastSegmentReason;
    /// <summary>
    /// World foot targets of the pose in progress; holds the caller's array reference.
    /// </summary>
    Vector3[] currentFeet;
    readonly Vector3[] currentHips = new Vector3[4];

    /// <summary>
    /// Angles are radians; the product applies X first, then Y, then Z.
    /// </summary>
    static Quaternion Euler(Vector3 r) => Quaternion.AngleAxis(r.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(r.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(r.x * Mathf.Rad2Deg, Vector3.right);
    /// <summary>
    /// Reallocates the three per-node arrays only when the node count changes, so existing poses
    /// survive repeated calls.
    /// </summary>
    void Buffers()
    {
        if (world != null && world.Length == nodes.Length) return;
        world = new Matrix4x4[nodes.Length]; local = new Matrix4x4[nodes.Length]; angles = new Vector3[nodes.Length];
    }
    void FK() { for (int i = 0; i < nodes.Length; i++) world[i] = nodes[i].parent < 0 ? local[i] : world[nodes[i].parent] * local[i]; }
    public void Rest()
    {
        // Clearing haveKnees makes the next Pose fall back to default knee priors instead of
        // committed ones.
        Buffers(); Array.Clear(haveKnees, 0, 4);
        for (int i = 0; i < nodes.Length; i++) { angles[i] = nodes[i].euler; local[i] = Matrix4x4.TRS(nodes[i].position, Euler(angles[i]), Vector3.one); }
        FK(); Apply();
    }
    void Apply()
    {
        // Node space to world space: nativeToLocal first, then this object's transform.
        Matrix4x4 renderer = transform.localToWorldMatrix * nativeToLocal;
        foreach (Binding b in bindings)
        {
            Matrix4x4 m = renderer * world[b.node] * b.offset;
            b.bone.SetPositionAndRotation((Vector3)m.GetColumn(3), m.rotation);
        }
    }

    public bool PreferAuthoredPitch { get; set; }
    public bool RefineAuthoredPitch { get; set; }
    public string SolverDiagnostic { get; private set; }
    /// <summary>
    /// Shortest distance between segments pq and ab: solve the unclamped closest parameters, clamp
    /// s, derive t, and if t leaves [0,1] clamp it and recompute s. The 1e-12 guards handle
    /// parallel or zero-length segments by falling back to a parameter of zero.
    /// </summary>
    static float SegmentDistance(Vector3 p, Vector3 q, Vector3 a, Vector3 b)
    {
        Vector3 u = q - p, v = b - a, w = p - a;
        float A = Vector3.Dot(u, u), B = Vector3.Dot(u, v), C = Vector3.Dot(v, v), D = Vector3.Dot(u, w), E = Vector3.Dot(v, w), den = A * C - B * B;
        float s = den > 1e-12f ? Mathf.Clamp01((B * E - C * D) / den) : 0f, t = C > 1e-12f ? (B * s + E) / C : 0f;
        if (t < 0) { t = 0; s = A > 1e-12f ? Mathf.Clamp01(-D / A) : 0; } else if (t > 1) { t = 1; s = A > 1e-12f ? Mathf.Clamp01((B - D) / A) : 0; }
        return Vector3.Distance(p + u * s, a + v * t);
    }
    /// <summary>
    /// Rejects a leg whose upper and lower links pass within 0.18 of each other, or whose links
    /// come near those of any lower-indexed leg. Each link counts as a capsule of radius 0.105, or
    /// 0.07 for the last link, so two upper links need 0.105 + 0.105 + 0.005 = 0.215 clearance.
    /// </summary>
    bool SelfFree(int i, Vector3 h, Vector3 a, Vector3 b, Vector3 f)
    {
        if (SegmentDistance(h, a, b, f) < 0.18f) return false;
        Vector3[] candidate = { h, a, b, f };
        for (int j = 0; j < i; j++)
        {
            // Earlier legs use their trial knees from this same pose, so legs are checked in index
            // order and the last leg is tested against all the others.
            Vector3[] other = { currentHips[j], transform.TransformPoint(trialKnee1[j]), transform.TransformPoint(trialKnee2[j]), currentFeet[j] };
            for (int s = 0; s < 3; s++) for (int t = 0; t < 3; t++)
                    if (SegmentDistance(candidate[s], candidate[s + 1], other[t], other[t + 1]) < (s == 2 ? .07f : .105f) + (t == 2 ? .07f : .105f) + .005f) return false;
        }
        return true;
    }
    /// <summary>
    /// In object-local space it rejects points inside a column of radius 0.575 below height 1.77,
    /// points more than 1 to either side when not using authored hints, and points with environment
    /// within 0.075 directly below.
    /// </summary>
    bool PointSafe(Vector3 p)
    {
        Vector3 l = transform.InverseTransformPoint(p); float lateral = new Vector2(l.x, l.z).magnitude;
        if (l.y < 1.77f && lateral < .575f) return false;
        if (!useAuthoredHints && Mathf.Abs(l.x) > 1f) return false;
        return !Physics.Raycast(p, Vector3.down, .075f, environmentMask, QueryTriggerInteraction.Ignore);
    }
    /// <summary>
    /// Tests a link capsule against terrain, optional arm hints, width and the body cylinder,
    /// recording which test failed in lastSegmentReason for the diagnostic.
    /// </summary>
    bool SegmentSafe(Vector3 a, Vector3 b, float radius)
    {
        if (Physics.CheckCapsule(a, b, radius, environmentMask, QueryTriggerInteraction.Ignore)) { lastSegmentReason = "terrain"; return false; }
        if (armHintMask.value != 0 && Physics.CheckCapsule(a, b, .03f, armHintMask, QueryTriggerInteraction.Ignore)) { lastSegmentReason = "arms"; return false; }
        Vector3 local0 = transform.InverseTransformPoint(a), local1 = transform.InverseTransformPoint(b);
        if (!useAuthoredHints && Mathf.Max(Mathf.Abs(local0.x), Mathf.Abs(local1.x)) + radius > 1.06f) { lastSegmentReason = "width"; return false; }
        // Distance to a vertical cylinder is convex along the segment.
        float left = 0f, right = 1f;
        // Ternary search for the point of the segment nearest the cylinder; 22 steps shrink the
        // interval to (2/3)^22, about 1.3e-4 of its length.
        for (int i = 0; i < 22; i++)
        {
            float first = (left * 2f + right) / 3f, second = (left + right * 2f) / 3f;
            if (CylinderDistance2(Vector3.Lerp(local0, local1, first)) < CylinderDistance2(Vector3.Lerp(local0, local1, second))) right = second; else left = first;
        }
        // Both endpoints are tested as well as the search midpoint; a squared distance under
        // (radius + 0.002)² means the capsule touches the body.
        if (Mathf.Min(CylinderDistance2(local0), CylinderDistance2(local1), CylinderDistance2(Vector3.Lerp(local0, local1, (left + right) / 2f))) < (radius + .002f) * (radius + .002f))
        { lastSegmentReason = "volume"; return false; }
        return true;
    }
    /// <summary>
    /// Squared distance from a local point to a solid cylinder of radius 0.5 spanning heights 0 to
    /// 1.7, zero inside it. For (0.8, 2, 0): radial 0.3, vertical 0.3, result 0.18.
    /// </summary>
    static float CylinderDistance2(Vector3 p)
    {
        float radial = Mathf.Max(0f, new Vector2(p.x, p.z).magnitude - .5f), vertical = Mathf.Max(0f, -p.y, p.y - 1.7f);
        return radial * radial + vertical * vertical;
    }
    /// <summary>
    /// Promotes the trial knees of all four legs to priors; call it after a pose is accepted, since
    /// Pose and PoseAuthored only write trial values.
    /// </summary>
    public void Commit() { for (int i = 0; i < 4; i++) { previousKnee1[i] = trialKnee1[i]; previousKnee2[i] = trialKnee2[i]; haveKnees[i] = true; } }

    /// <summary>
    /// Outward and sideways weights for the fan of knee directions, 5 × 7 = 35 in all.
    /// </summary>
    static readonly float[] radialChoices = { .08f, .30f, .60f, 1.00f, 1.40f };
    static readonly float[] tangentChoices = { 0f, .4f, -.4f, .8f, -.8f, 1.2f, -1.2f };
    /// <summary>
    /// Searches 37 upper-link directions: straight at the foot, toward the prior knee, then the
    /// fan. Each knee1 must pass PointSafe and lie at least 0.16 to its own side and 0.14 toward
    /// its own end of the body; knee2 then comes from intersecting spheres of radius B around knee1
    /// and C around the foot. The passing pose closest to the priors wins.
    /// </summary>
    bool SolveJoints(int i, Vector3 hip, Vector3 foot, float A, float B, float C, out Vector3 knee1, out Vector3 knee2)
    {
        knee2 = knee1 = Vector3.zero; float bestScore = float.PositiveInfinity;
        int torsoPassed = 0, reachPassed = 0, sectorPassed = 0, selfPassed = 0, pointPassed = 0, segmentPassed = 0;

        Vector3 outward = hip - transform.position; outward.y = 0; outward.Normalize();
        Vector3 lateralAxis = Vector3.Cross(Vector3.up, outward);
        float lateralSign = Mathf.Sign(Vector3.Dot(hip - transform.position, transform.right));
        float forwardSign = Mathf.Sign(legs[i].rest.z);
        // Priors come from authored hints, then committed knees, then a guess straight below the
        // hip pushed 0.06 outward.
        Vector3 prior1 = useAuthoredHints ? authoredKnee1[i] : haveKnees[i] ? transform.TransformPoint(previousKnee1[i]) : hip + Vector3.down * A + outward * .06f;
        Vector3 prior2 = useAuthoredHints ? authoredKnee2[i] : haveKnees[i] ? transform.TransformPoint(previousKnee2[i]) : Vector3.Lerp(hip, foot, .65f) + outward * .25f;

        for (int order = -2; order < radialChoices.Length * tangentChoices.Length; order++)
        {
            // For order 0 to 34, order / 7 picks the radial weight and order % 7 the tangent one;
            // order 9 gives radial 0.30 and tangent -0.4.
            Vector3 direction = order == -2 ? (foot - hip).normalized : order == -1 ? (prior1 - hip).normalized : (Vector3.down + outward * radialChoices[order / tangentChoices.Length] + lateralAxis * tangentChoices[order % tangentChoices.Length]).normalized;
            Vector3 k1 = hip + direction * A; if (!PointSafe(k1)) continue;
            if (Vector3.Dot(k1 - transform.position, transform.right) * lateralSign < .16f) continue;
            if (Vector3.Dot(k1 - transform.position, transform.forward) * forwardSign < .14f) continue;
            torsoPassed++;
            Vector3 chord = foot - k1; float d = chord.magnitude;
            // The 0.003 margins reject chords that are fully stretched or folded, where the circle
            // of knee2 positions collapses.
            if (d >= B + C - .003f || d <= Mathf.Abs(B - C) + .003f) continue; reachPassed++;
            Vector3 u = chord / d;
            // a is the distance from knee1 to the circle centre along the chord and h the circle
            // radius; with B = C = 0.7 and d = 1, a = 0.5 and h ≈ 0.49.
            float a = (B * B - C * C + d * d) / (2 * d), h = Mathf.Sqrt(Mathf.Max(0, B * B - a * a));
            Vector3 c = k1 + u * a;
            // Angle zero of the sweep faces the prior knee2, so the first samples are the ones
            // nearest the prior.
            Vector3 pole = Vector3.ProjectOnPlane(prior2 - c, u).normalized;
            if (pole.sqrMagnitude < .1f) pole = Vector3.Cross(u, Vector3.right).normalized;
            Vector3 w = Vector3.Cross(u, pole);
            for (int p = 0; p <= 60; p++)
            {
                // Sweep order 0, +6°, -6°, +12°, and so on, ending at ±180°: 61 samples around the
                // circle.
                float angle = p == 0 ? 0 : ((p % 2 == 1 ? 1 : -1) * ((p + 1) / 2) * 6) * Mathf.Deg2Rad;
                Vector3 k2 = c + h * (pole * Mathf.Cos(angle) + w * Mathf.Sin(angle));
                // Knee1 distance counts double; a candidate that cannot beat the best is skipped
                // before any physics query.
                float proximity2 = (k1 - prior1).sqrMagnitude * 2f + (k2 - prior2).sqrMagnitude;
                if (proximity2 >= bestScore) continue;
                if (Vector3.Dot(k2 - transform.position, transform.right) * lateralSign < .16f) continue;
                if (Vector3.Dot(k2 - transform.position, transform.forward) * forwardSign < .14f) continue;
                sectorPassed++;
                if (SegmentDistance(hip, k1, k2, foot) < .18f) continue; selfPassed++;
                if (!PointSafe(k2)) continue; pointPassed++;
                if (SegmentSafe(hip, k1, .105f) && SegmentSafe(k1, k2, .105f) && SegmentSafe(k2, foot, .07f)) {
                    segmentPassed++; bestScore = proximity2; knee1 = k1; knee2 = k2; }
            }
        }
        // Counts how many candidates survived each stage, plus the last failing segment test, for
        // failure reports.
        SolverDiagnostic = "p=" + torsoPassed + ",reach=" + reachPassed + ",sector=" + sectorPassed + ",self=" + selfPassed + ",point=" + pointPassed + ",segment=" + segmentPassed + ",last=" + lastSegmentReason;
        return !float.IsPositiveInfinity(bestScore);
    }
    /// <summary>
    /// Builds a rotation whose local X runs along direction and whose local Y follows normal
    /// projected off the link. The inner Z rotation by -atan2(offset.y, offset.x) first turns the
    /// offset onto +X, so the offset vector itself ends up along direction.
    /// </summary>
    static Quaternion LinkRotation(Vector3 offset, Vector3 direction, Vector3 normal)
    {
        Vector3 z = direction.normalized;
        Vector3 y = Vector3.ProjectOnPlane(normal, z).normalized;
        if (y.sqrMagnitude < .1f) y = Vector3.Cross(z, Vector3.forward).normalized;
        return Quaternion.LookRotation(Vector3.Cross(z, y), y) * Quaternion.AngleAxis(-Mathf.Atan2(offset.y, offset.x) * Mathf.Rad2Deg, Vector3.forward);
    }

    /// <summary>
    /// Shortest-arc rotation from the posed offset to direction, built in double from the
    /// half-angle form (a × b, 1 + a·b) normalised, then applied after pose's rotation.
    /// Near-opposite vectors fall back to FromToRotation, where that form degenerates.
    /// </summary>
    static Quaternion AuthoredLinkRotation(Matrix4x4 pose, Vector3 offset, Vector3 direction)
    {
        Vector3 a = pose.MultiplyVector(offset).normalized, b = direction.normalized;
        double dot = (double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z;
        if (dot < -0.999999) return Quaternion.FromToRotation(a, b) * pose.rotation;
        Vector3 axis = Vector3.Cross(a, b);
        double denominator = 1d + dot, magnitude = Math.Sqrt((double)axis.x * axis.x + (double)axis.y * axis.y + (double)axis.z * axis.z + denominator * denominator);
        return new Quaternion((float)(axis.x / magnitude), (float)(axis.y / magnitude), (float)(axis.z / magnitude), (float)(denominator / magnitude)) * pose.rotation;
    }
    /// <summary>
    /// Rebuilds the rest pose, moves the body, then solves each leg's knees in index order. On
    /// success the caller still needs Commit for the knees to become priors; on failure it returns
    /// false with a reason naming the leg and the solver counters.
    /// </summary>
    public bool Pose(Vector3[] feet, Quaternion[] soles, float pitchDegrees, float bob, out string reason)
    {
        Buffers();
        // Unlike Rest, haveKnees is kept, so committed knees still guide the solver.
        for (int i = 0; i < nodes.Length; i++) { angles[i] = nodes[i].euler; local[i] = Matrix4x4.TRS(nodes[i].position, Euler(angles[i]), Vector3.one); }
        FK();
        // Global body pivot: lift first, rotate at a fixed joint height, then
        // move the pivot back.
        Matrix4x4 native = Matrix4x4.Translate(Vector3.up * (bodyLift + bob)) * Matrix4x4.Translate(Vector3.up * 1.84f) * Matrix4x4.Rotate(Quaternion.Euler(-pitchDegrees, 0, 0)) * Matrix4x4.Translate(Vector3.down * 1.84f);
        // The body motion is defined in object-local space, so it is conjugated by nativeToLocal
        // into node space before being applied to the root's world matrix.
        Matrix4x4 w = nativeToLocal.inverse * native * nativeToLocal * world[rootNode];
        // Sets the body node's local so that its world equals w; the body node needs a parent.
        local[bodyNode] = world[nodes[bodyNode].parent].inverse * w;
        for (int i = 0; i < 4; i++) if (legs[i].armPitch >= 0) { Vector3 e = nodes[legs[i].armPitch].euler; e.y = preferredKnee[i] * Mathf.Deg2Rad; local[legs[i].armPitch] = Matrix4x4.TRS(nodes[legs[i].armPitch].position, Euler(e), Vector3.one); }
        FK();
        // Bones receive the moved body before any leg is solved; a later leg failure leaves them
        // there.
        Apply();
        Matrix4x4 renderer = transform.localToWorldMatrix * nativeToLocal; Matrix4x4 inv = renderer.inverse;
        MaxReachError = 0;
        currentFeet = feet;
        // All hips are filled first, since SelfFree reads the hips of other legs.
        for (int i = 0; i < 4; i++) currentHips[i] = renderer.MultiplyPoint3x4(w.MultiplyPoint3x4(legs[i].hipLocal));
        for (int i = 0; i < 4; i++)
        {
            Leg L = legs[i]; Vector3 hip = w.MultiplyPoint3x4(L.hipLocal), hipWorld = renderer.MultiplyPoint3x4(hip);
            // The ±0.055 sideways offsets make the effective lengths slightly longer; with the
            // default lengths the upper link becomes sqrt(0.6795² + 0.055²) ≈ 0.6817.
            Vector3 l1 = new Vector3(lengths.x, -.055f, 0), l2 = new Vector3(lengths.y, .055f, 0), l3 = new Vector3(lengths.z, 0, 0);
            if (!SolveJoints(i, hipWorld, feet[i], l1.magnitude, l2.magnitude, l3.magnitude, out Vector3 k1, out Vector3 k2)) { reason = "no-safe-knees-" + i + ":" + SolverDiagnostic; return false; }
            Vector3 A = inv.MultiplyPoint3x4(k1), B = inv.MultiplyPoint3x4(k2), W = inv.MultiplyPoint3x4(feet[i]);
            // Normal of the plane of the lower two links, shared by all three links so the chain
            // keeps one roll.
            Vector3 n = Vector3.Cross(B - A, W - B).normalized;
            Matrix4x4 m1 = Matrix4x4.TRS(hip, LinkRotation(l1, A - hip, n), Vector3.one);
            Matrix4x4 m2 = Matrix4x4.TRS(A, LinkRotation(l2, B - A, n), Vector3.one);
            Matrix4x4 m3 = Matrix4x4.TRS(B, LinkRotation(l3, W - B, n), Vector3.one);
            // Middle and lower locals are expressed against the frame at the far end of the
            // previous link.
            local[L.upper] = world[nodes[L.upper].parent].inverse * m1; local[L.middle] = (m1 * Matrix4x4.Translate(l1)).inverse * m2; local[L.lower] = (m2 * Matrix4x4.Translate(l2)).inverse * m3;
            // The foot pose comes straight from the target position and sole rotation, independent
            // of the chain; the ankle is reset to identity.
            Matrix4x4 fw = inv * Matrix4x4.TRS(feet[i], soles[i], L.boneScale) * L.footOffset.inverse;
            local[L.foot] = world[nodes[L.foot].parent].inverse * fw; local[L.ankle] = Matrix4x4.identity;
            // Preserve the measured/native arm hinge, changing elbow angle only.
            if (L.armPitch >= 0) { Vector3 e = nodes[L.armPitch].euler; e.y = preferredKnee[i] * Mathf.Deg2Rad; local[L.armPitch] = Matrix4x4.TRS(nodes[L.armPitch].position, Euler(e), Vector3.one); }
            MaxReachError = Mathf.Max(MaxReachError, Vector3.Distance(m3.MultiplyPoint3x4(l3), W));
            // Stored before the next leg is solved so SelfFree can test against this one.
            trialKnee1[i] = transform.InverseTransformPoint(k1); trialKnee2[i] = transform.InverseTransformPoint(k2);
        }
        FK(); Apply();
        reason = null;
        return true;
    }

    /// <summary>
    /// Takes world matrices for every node, optionally biases arm joints, and, when correctFeet is
    /// set, refits each leg's hip yaw and planar hinges to reach the feet. With
    /// allowUnreachableFeet a leg that cannot be fitted keeps its authored pose instead of failing
    /// the call.
    /// </summary>
    public bool PoseAuthored(Matrix4x4[] authored, Vector3[] feet, Quaternion[] soles, bool correctFeet, out string reason, bool applyArmBias = true, bool allowUnreachableFeet = false)
    {
        // authored must hold at least one matrix per node.
        Buffers(); Array.Copy(authored, world, world.Length);
        for (int i = 0; i < nodes.Length; i++) local[i] = nodes[i].parent < 0 ? world[i] : world[nodes[i].parent].inverse * world[i];
        if (applyArmBias)
            for (int i = 0; i < 4; i++) if (legs[i].armPitch >= 0)
                {
                    // Biases go on locals only; world keeps the unbiased authored matrices until
                    // the next FK.
                    local[legs[i].armPitch] *= Matrix4x4.Rotate(Quaternion.AngleAxis(authoredArmBias[i], Vector3.up));
                    int parent = nodes[legs[i].armPitch].parent;
                    local[parent] *= Matrix4x4.Rotate(Quaternion.AngleAxis(authoredArmYawBias[i], Vector3.forward));
                }
        Matrix4x4 renderer = transform.localToWorldMatrix * nativeToLocal, inv = renderer.inverse;
        currentFeet = feet; MaxReachError = 0;
        // Authored middle and lower joint positions become the world-space knee hints; with
        // allowUnreachableFeet they also seed trial knees so skipped legs still take part in
        // SelfFree.
        for (int i = 0; i < 4; i++) { Leg L = legs[i]; currentHips[i] = renderer.MultiplyPoint3x4(authored[L.hip].GetColumn(3)); authoredKnee1[i] = renderer.MultiplyPoint3x4(authored[L.middle].GetColumn(3)); authoredKnee2[i] = renderer.MultiplyPoint3x4(authored[L.lower].GetColumn(3)); if (allowUnreachableFeet) { trialKnee1[i] = transform.InverseTransformPoint(authoredKnee1[i]); trialKnee2[i] = transform.InverseTransformPoint(authoredKnee2[i]); } }
        if (!correctFeet) { FK(); Apply(); reason = null; return true; }
        // The finally block restores the flag on every exit, including the early failure return.
        useAuthoredHints = true;
        try
        {
            for (int i = 0; i < 4; i++)
            {
                Leg L = legs[i];
                Vector3 l1 = new Vector3(lengths.x, -.055f, 0), l2 = new Vector3(lengths.y, .055f, 0), l3 = new Vector3(lengths.z, 0, 0);
                Vector3 targetLocal = inv.MultiplyPoint3x4(feet[i]);
                if (!SolveAuthoredHinges(i, authored, targetLocal, renderer, out Matrix4x4 hip, out Matrix4x4 upper, out Matrix4x4 middle, out Matrix4x4 lower))
                {
                    if (allowUnreachableFeet) continue; reason = "authored-hinge-unreachable-" + i; return false;
                }
                local[L.hip] = world[nodes[L.hip].parent].inverse * hip;
                // FK here refreshes the hip's world matrix, which the upper local below is taken
                // against.
                FK();
                local[L.upper] = world[nodes[L.upper].parent].inverse * upper;
                local[L.middle] = (upper * Matrix4x4.Translate(l1)).inverse * middle;
                local[L.lower] = (middle * Matrix4x4.Translate(l2)).inverse * lower;
                Matrix4x4 footWorld = inv * Matrix4x4.TRS(feet[i], soles[i], L.boneScale) * L.footOffset.inverse;
                local[L.foot] = world[nodes[L.foot].parent].inverse * footWorld;
                // Roll the ankle so that the shank's up axis stays aligned in the foot frame.
                Vector3 ankleUp = footWorld.inverse.MultiplyVector(lower.MultiplyVector(Vector3.up));
                // Roll about Z that turns the ankle's local Y onto the shank's up in the foot
                // frame; ankleUp (0.5, 0.866, 0) gives -30°. The Z component of ankleUp is
                // ignored.
                float ankleRoll = Mathf.Atan2(-ankleUp.x, ankleUp.y) * Mathf.Rad2Deg;
                local[L.ankle] = Matrix4x4.Rotate(Quaternion.AngleAxis(ankleRoll, Vector3.forward));
                trialKnee1[i] = transform.InverseTransformPoint(renderer.MultiplyPoint3x4(middle.GetColumn(3)));
                trialKnee2[i] = transform.InverseTransformPoint(renderer.MultiplyPoint3x4(lower.GetColumn(3)));
                MaxReachError = Mathf.Max(MaxReachError, Vector3.Distance(lower.MultiplyPoint3x4(l3), targetLocal));
            }
        }
        finally { useAuthoredHints = false; }
        FK(); Apply(); reason = null; return true;
    }

    /// <summary>
    /// Fits one leg as a yaw at the hip followed by a planar three-link chain. The hip turns about
    /// Z to face the target, leaving it at (reach, 0, d.z) in the hip frame; the upper pitch is
    /// swept around the authored pitch and the other two joints come from a circle intersection.
    /// Returns false when the target is beyond A + B + C or no pitch passes.
    /// </summary>
    bool SolveAuthoredHinges(int i, Matrix4x4[] authored, Vector3 end, Matrix4x4 fromNative, out Matrix4x4 hip, out Matrix4x4 upper, out Matrix4x4 middle, out Matrix4x4 lower)
    {
        Leg L = legs[i];
        // Hip frame at the joint position, without the hip's authored rotation.
        Matrix4x4 parent = authored[nodes[L.hip].parent] * Matrix4x4.Translate(nodes[L.hip].position), hipFrame = parent.inverse;
        Vector3 d = hipFrame.MultiplyPoint3x4(end);
        float A = lengths.x, reach = new Vector2(d.x, d.y).magnitude, C = lengths.z;
        hip = parent * Matrix4x4.Rotate(Quaternion.AngleAxis(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, Vector3.forward));
        lower = upper = middle = Matrix4x4.identity;
        Matrix4x4 hipFrame2 = hip;
        Matrix4x4 native = authored[L.hip].inverse * authored[L.upper];
        Vector3 forward = native.MultiplyVector(Vector3.right);
        // Authored upper pitch: the angle of the upper's X axis in the hip's XZ plane, plus the
        // per-leg offset.
        float preferred = Mathf.Atan2(-forward.z, forward.x) + authoredUpperPitchOffset[i] * Mathf.Deg2Rad, best = float.PositiveInfinity, bestAngle = 0f;
        float B = lengths.y;
        float maxChord = A + B + C;
        if (reach * reach + d.z * d.z > maxChord * maxChord) return false;
        // Tries preferred, +1°, -1°, +2°, and so on out to ±90°.
        for (int order = 0; order <= 180; order++)
        {
            float clinical = Mathf.Max(0f, (order + 1) / 2 * Mathf.Deg2Rad - .000001f);
            // With the pitch penalty on, every later candidate scores at least 20·δ², so once that
            // reaches best the search stops; for best 0.05 it stops at 3°, where 20·0.0524² ≈
            // 0.055. The 1e-6 keeps the bound slightly under the true penalty.
            if (PreferAuthoredPitch && order > 0 && 20f * clinical * clinical >= best) break;
            float q1 = preferred + (order == 0 ? 0 : ((order % 2 == 1 ? 1 : -1) * ((order + 1) / 2) * Mathf.Deg2Rad));
            float candidate = EvaluateHinge(q1, best, out Matrix4x4 u, out Matrix4x4 m, out Matrix4x4 l);
            if (candidate < best)
            {
                best = candidate; bestAngle = q1;
                upper = u; middle = m; lower = l;
            }
        }

        // Refines within ±1° of the best sweep angle, kept inside the 20° to 150° limit.
        if (RefineAuthoredPitch && PreferAuthoredPitch && !float.IsPositiveInfinity(best))
        {
            float low = Mathf.Max(20f * Mathf.Deg2Rad, bestAngle - 1f * Mathf.Deg2Rad);
            float high = Mathf.Min(150f * Mathf.Deg2Rad, bestAngle + 1f * Mathf.Deg2Rad);
            if (AuthoredLegClearance != null)
            {
                // If an end is blocked by clearance, bisect between it and bestAngle; rejected
                // converges on the clear angle nearest the blocked end, within about 2.4e-7° after
                // 22 halvings.
                if (!HingeClear(low))
                {
                    float accepted = low, rejected = bestAngle;
                    for (int step = 0; step < 22; step++)
                    {
                        float probe = (accepted + rejected) * .5f;
                        if (HingeClear(probe)) rejected = probe; else accepted = probe;
                    }
                    low = rejected;
                }
                if (!HingeClear(high))
                {
                    float accepted = high, rejected = bestAngle;
                    for (int step = 0; step < 22; step++)
                    {
                        float probe = (accepted + rejected) * .5f;
                        if (HingeClear(probe)) rejected = probe; else accepted = probe;
                    }
                    high = rejected;
                }
            }
            // Golden-section search: each of the 20 steps keeps 0.618 of the bracket and reuses
            // one probe, narrowing up to 2° to about 1.3e-4°.
            float left = high - (high - low) * .618034f, right = low + (high - low) * .618034f;
            Matrix4x4 u1 = upper, m1 = middle, l1 = lower;
            float fl = RefineProbe(left);
            float fr = RefineProbe(right);
            for (int i1 = 0; i1 < 20; i1++)
            {
                if (fl <= fr) { high = right; right = left; fr = fl; left = high - (high - low) * .618034f; fl = RefineProbe(left); }
                else { low = left; left = right; fl = fr; right = low + (high - low) * .618034f; fr = RefineProbe(right); }
            }
            // u1, m1 and l1 start as the sweep's best, so the result changes only if a probe
            // improved on it.
            upper = u1; middle = m1; lower = l1;

            float RefineProbe(float angle)
            {
                // Probes use no ceiling, because the search needs real scores to compare.
                float score = EvaluateHinge(angle, float.PositiveInfinity, out Matrix4x4 u, out Matrix4x4 m, out Matrix4x4 l);
                if (score < best) { best = score; u1 = u; m1 = m; l1 = l; }
                return score;
            }
        }
        return !float.IsPositiveInfinity(best);

        // With no ceiling this passes when the angle is in range, reachable, not NaN and accepted
        // by the clearance callback.
        bool HingeClear(float angle) => !float.IsPositiveInfinity(EvaluateHinge(angle, float.PositiveInfinity, out _, out _, out _));

        // Scores one upper pitch q1 or returns infinity: q1 must lie in 20° to 150°, the middle
        // and lower joints come from intersecting circles of radius B and C in the XZ plane, and
        // each link is a rotation about Y. The score is twice the squared knee hint error plus the
        // squared ankle hint error, plus the pitch penalty when enabled.
        float EvaluateHinge(float q1, float ceiling, out Matrix4x4 u, out Matrix4x4 m, out Matrix4x4 l)
        {
            l = m = u = Matrix4x4.identity;
            if (q1 < 20f * Mathf.Deg2Rad || q1 > 150f * Mathf.Deg2Rad) return float.PositiveInfinity;
            // Rotation about Y by q1 sends X to (cos q1, 0, -sin q1), hence the negated z.
            double kx = A * Math.Cos(q1), kz = -A * Math.Sin(q1), dx = reach - kx, dz = d.z - kz;
            double dist = Math.Sqrt(dx * dx + dz * dz); if (dist >= B + C - .003 || dist <= Math.Abs(B - C) + .003) return float.PositiveInfinity;
            double a = (B * B - C * C + dist * dist) / (2 * dist), h = Math.Sqrt(Math.Max(0, B * B - a * a));
            // Picks one of the two circle intersections, offset by h to a fixed side of the
            // knee-to-target chord.
            double pkx = kx + (a * dx - h * dz) / dist, pkz = kz + (a * dz + h * dx) / dist;
            float r1 = (float)Math.Atan2(kz - pkz, pkx - kx), r2 = (float)Math.Atan2(pkz - d.z, reach - pkx);
            u = hipFrame2 * Matrix4x4.Rotate(Quaternion.AngleAxis(q1 * Mathf.Rad2Deg, Vector3.up));
            Vector3 kt = u.MultiplyPoint3x4(new Vector3(A, -.055f, 0));
            m = hipFrame2 * Matrix4x4.Rotate(Quaternion.AngleAxis(r1 * Mathf.Rad2Deg, Vector3.up)); m = Matrix4x4.TRS(kt, m.rotation, Vector3.one);
            Vector3 an = m.MultiplyPoint3x4(new Vector3(B, .055f, 0));
            l = hipFrame2 * Matrix4x4.Rotate(Quaternion.AngleAxis(r2 * Mathf.Rad2Deg, Vector3.up)); l = Matrix4x4.TRS(an, l.rotation, Vector3.one);
            Vector3 hipWorld = fromNative.MultiplyPoint3x4(hipFrame2.GetColumn(3)), kneeWorld = fromNative.MultiplyPoint3x4(m.GetColumn(3));
            Vector3 ankleWorld = fromNative.MultiplyPoint3x4(l.GetColumn(3)), endWorld = fromNative.MultiplyPoint3x4(end);
            float score = (kneeWorld - authoredKnee1[i]).sqrMagnitude * 2f + (ankleWorld - authoredKnee2[i]).sqrMagnitude + (PreferAuthoredPitch ? 20f * (q1 - preferred) * (q1 - preferred) : 0f);
            // Scores at or above the ceiling are dropped before the costlier clearance and physics
            // tests.
            if (float.IsNaN(score) || score >= ceiling) return float.PositiveInfinity;
            if (AuthoredLegClearance != null && !AuthoredLegClearance(i, fromNative * u, fromNative * m, fromNative * l)) return float.PositiveInfinity;
            // The physics and self-clearance tests run only when the pitch penalty is off.
            if (!PreferAuthoredPitch)
            {
                if (!PointSafe(kneeWorld) || !PointSafe(ankleWorld) || !SelfFree(i, hipWorld, kneeWorld, ankleWorld, endWorld) || !SegmentSafe(hipWorld, kneeWorld, .105f) || !SegmentSafe(kneeWorld, ankleWorld, .105f) || !SegmentSafe(ankleWorld, endWorld, .07f)) return float.PositiveInfinity;
            }
            return score;
        }
    }
}
