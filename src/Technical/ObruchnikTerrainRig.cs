/*
 * Poses a four-legged rig by keeping a node hierarchy of local matrices, running forward
 * kinematics into a native-space world array and copying the results onto bound bone Transforms.
 * Pose builds a lifted, pitched body from rest data and then searches knee positions for each leg
 * against terrain, body-volume and inter-leg clearance. PoseAuthored starts from caller-supplied
 * native matrices and, when asked, re-solves each leg as a planar hinge chain that stays close to
 * the authored knees. Both write trial knee positions that Commit promotes to the continuity state
 * read by the next solve. Legs are solved in index order because each leg's clearance is tested
 * against the trial knees of lower-numbered legs. CaptureScratch and RestoreScratch snapshot and
 * restore that mutable state so a speculative solve can be undone.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Obruchnik.Technical
{
    /// <summary>
    /// Every per-leg array is sized 4 and every leg loop runs 0..3, so legs must hold exactly four
    /// entries in matching order.
    /// </summary>
    public sealed class ObruchnikTerrainRig : MonoBehaviour
    {
        /// <summary>
        /// Lengths of the upper, middle and lower leg links, in that order. Pose adds a ±0.055 Y
        /// kink to the first two, so its search uses the offset magnitudes: about 0.6817 and 0.7311
        /// with these defaults.
        /// </summary>
        public Vector3 lengths = new(0.6795f, 0.729f, 0.6795f);
        /// <summary>
        /// Added to the per-call bob as a straight vertical lift of the body in Pose.
        /// </summary>
        public float bodyLift = 0.22f;
        /// <summary>
        /// FK walks this array in order and reads the parent's world matrix from the same pass, so
        /// each parent index must be lower than its child's index, or negative for a root.
        /// </summary>
        public Node[] nodes;
        /// <summary>
        /// Each entry copies one node's world matrix, post-multiplied by its offset, onto a bone in
        /// Apply.
        /// </summary>
        public Binding[] bindings;
        public Leg[] legs;
        /// <summary>
        /// Maps native node space into this component's local space; it is pre-multiplied by
        /// transform.localToWorldMatrix whenever native matrices are pushed to world space.
        /// </summary>
        public Matrix4x4 nativeToLocal;
        /// <summary>
        /// A value of 1 selects only layer 0 for the terrain capsule and downward ray tests.
        /// </summary>
        public LayerMask environmentMask = 1;
        /// <summary>
        /// When this mask is zero, the thin capsule check against arm hints in SegmentSafe is
        /// skipped.
        /// </summary>
        public LayerMask armHintMask;
        /// <summary>
        /// Pose reads this node's rest world matrix as the base that the body lift and pitch are
        /// applied to.
        /// </summary>
        public int rootNode;
        /// <summary>
        /// Pose rewrites only this node's local matrix so that its world matrix equals the lifted,
        /// pitched root; it must have a parent.
        /// </summary>
        public int bodyNode;
        /// <summary>
        /// Degrees per leg, written as the Y euler of that leg's armPitch node while its rest X and
        /// Z are kept.
        /// </summary>
        public float[] preferredKnee = { 90f, 90f, 90f, 90f };
        private readonly Matrix4x4[] footWorld = new Matrix4x4[4];
        private readonly Matrix4x4[] ankleWorld = new Matrix4x4[4];
        /// <summary>
        /// Committed knee positions in this transform's local space, so they follow the body
        /// between frames; Commit fills them from the trial arrays.
        /// </summary>
        private readonly Vector3[] previousKnee1 = new Vector3[4];
        private readonly Vector3[] previousKnee2 = new Vector3[4];
        /// <summary>
        /// Knees from the latest solve, in transform-local space. SelfFree reads them for earlier
        /// legs, and Commit or RetainCapsuleLegs move them to and from the committed arrays.
        /// </summary>
        private readonly Vector3[] trialKnee1 = new Vector3[4];
        private readonly Vector3[] trialKnee2 = new Vector3[4];
        /// <summary>
        /// True once Commit has run for a leg. Rest, and Buffers when it reallocates, clear it so
        /// stale knees are not used as continuity.
        /// </summary>
        private readonly bool[] haveKnees = new bool[4];
        /// <summary>
        /// Radians in the same atan2(-z, x) convention as the preferred pitch; SolveAuthoredHinges
        /// retries it when its sweep finds nothing.
        /// </summary>
        private readonly float[] committedUpperPitch = new float[4];
        /// <summary>
        /// World-space origins of the authored middle and lower nodes, used as targets by
        /// SolveJoints (under authored hints) and by the hinge score.
        /// </summary>
        private readonly Vector3[] authoredKnee1 = new Vector3[4];
        private readonly Vector3[] authoredKnee2 = new Vector3[4];

        /// <summary>
        /// Degrees about the armPitch node's local Y, post-multiplied in PoseAuthored when arm bias
        /// is applied.
        /// </summary>
        public float[] authoredArmBias = new float[4];
        [NonSerialized]
        public float[] authoredArmYawBias = new float[4];
        [NonSerialized]
        public float[] authoredUpperPitchOffset = new float[4];
        /// <summary>
        /// World hip positions for the current pose; SelfFree uses them as the first point of
        /// earlier legs' chains.
        /// </summary>
        private readonly Vector3[] currentHips = new Vector3[4];
        /// <summary>
        /// Native-space node matrices sized to nodes by Buffers; NativeWorld hands out this same
        /// array.
        /// </summary>
        private Matrix4x4[] world;
        private Matrix4x4[] local;
        private Vector3[] angles;
        /// <summary>
        /// Outside RestoreScratch, this is set only while PoseAuthored corrects feet. It switches
        /// SolveJoints continuity to the authored knees and disables the body-width limits in
        /// PointSafe and SegmentSafe.
        /// </summary>
        private bool useAuthoredHints;
        /// <summary>
        /// Reason for the last SegmentSafe rejection; it is never cleared, so a diagnostic can show
        /// a reason from an earlier call.
        /// </summary>
        private string lastSegmentReason;
        /// <summary>
        /// Holds the caller's feet array by reference; SelfFree reads earlier legs' foot targets
        /// from it.
        /// </summary>
        private Vector3[] currentFeet;
        /// <summary>
        /// Combined with tangentChoices into a 5×7 grid of 35 knee directions in SolveJoints.
        /// </summary>
        private static readonly float[] radialChoices = { 0.08f, 0.3f, 0.6f, 1f, 1.4f };
        private static readonly float[] tangentChoices = { 0f, 0.4f, -0.4f, 0.8f, -0.8f, 1.2f, -1.2f };
        /// <summary>
        /// Per-leg counts of hinge solves rescued by the committed pitch or by the analytic span
        /// intervals.
        /// </summary>
        internal int[] AuthoredPriorPitchWins { get; } = new int[4];
        internal int[] AuthoredAnalyticPitchWins { get; } = new int[4];
        /// <summary>
        /// -1 until RecordAuthoredHingeFailure stores a leg index.
        /// </summary>
        internal int LastAuthoredHingeFailureLeg { get; private set; } = -1;

        [NonSerialized]
        public Func<int, Matrix4x4, Matrix4x4, Matrix4x4, bool> AuthoredLegClearance;
        /// <summary>
        /// Largest distance between a lower link's tip and its foot target over the legs of the
        /// last pose, in native units.
        /// </summary>
        public float MaxReachError { get; private set; }
        public Matrix4x4[] NativeWorld => world;

        /// <summary>
        /// Copies every piece of mutable solver state into state, reusing the passed instance when
        /// its node count matches and allocating a new one otherwise. Buffers runs first so world
        /// exists to copy.
        /// </summary>
        internal ScratchState CaptureScratch(ScratchState state = null)
        {
            Buffers();

            if (state == null || state.world.Length != world.Length)
            {
                state = new ScratchState(world.Length);
            }

            Array.Copy(world, state.world, world.Length);
            Array.Copy(local, state.local, local.Length);
            Array.Copy(angles, state.angles, angles.Length);
            Array.Copy(footWorld, state.foot, 4);
            Array.Copy(ankleWorld, state.ankle, 4);
            Array.Copy(previousKnee1, state.vectors[0], 4);
            Array.Copy(previousKnee2, state.vectors[1], 4);
            Array.Copy(trialKnee1, state.vectors[2], 4);
            Array.Copy(trialKnee2, state.vectors[3], 4);
            Array.Copy(authoredKnee1, state.vectors[4], 4);
            Array.Copy(authoredKnee2, state.vectors[5], 4);
            Array.Copy(currentHips, state.vectors[6], 4);
            Array.Copy(committedUpperPitch, state.floats[0], 4);
            Array.Copy(authoredArmBias, state.floats[1], 4);
            Array.Copy(authoredArmYawBias, state.floats[2], 4);
            Array.Copy(authoredUpperPitchOffset, state.floats[3], 4);
            Array.Copy(haveKnees, state.knees, 4);
            // Only the reference is stored, so later edits to the caller's feet array show up in
            // the snapshot.
            state.feetReference = currentFeet;
            state.hints = useAuthoredHints;
            state.prefer = PreferAuthoredPitch;
            state.refine = RefineAuthoredPitch;
            state.reach = MaxReachError;
            state.clearance = AuthoredLegClearance;
            return state;
        }

        /// <summary>
        /// Copies a snapshot back without calling FK or Apply, so bones keep their current
        /// placement until the next pose. The snapshot's arrays must be at least as long as the
        /// current buffers, or Array.Copy throws.
        /// </summary>
        internal void RestoreScratch(ScratchState state)
        {
            Array.Copy(state.world, world, world.Length);
            Array.Copy(state.local, local, local.Length);
            Array.Copy(state.angles, angles, angles.Length);
            Array.Copy(state.foot, footWorld, 4);
            Array.Copy(state.ankle, ankleWorld, 4);
            Array.Copy(state.vectors[0], previousKnee1, 4);
            Array.Copy(state.vectors[1], previousKnee2, 4);
            Array.Copy(state.vectors[2], trialKnee1, 4);
            Array.Copy(state.vectors[3], trialKnee2, 4);
            Array.Copy(state.vectors[4], authoredKnee1, 4);
            Array.Copy(state.vectors[5], authoredKnee2, 4);
            Array.Copy(state.vectors[6], currentHips, 4);
            Array.Copy(state.floats[0], committedUpperPitch, 4);
            Array.Copy(state.floats[1], authoredArmBias, 4);
            Array.Copy(state.floats[2], authoredArmYawBias, 4);
            Array.Copy(state.floats[3], authoredUpperPitchOffset, 4);
            Array.Copy(state.knees, haveKnees, 4);
            currentFeet = state.feetReference;
            useAuthoredHints = state.hints;
            PreferAuthoredPitch = state.prefer;
            RefineAuthoredPitch = state.refine;
            MaxReachError = state.reach;
            AuthoredLegClearance = state.clearance;
        }

        /// <summary>
        /// Snapshot layout: vectors holds previous, trial and authored knees (1 then 2) and hips at
        /// indices 0 to 6; floats holds committed pitch, arm bias, yaw bias and upper pitch offset
        /// at indices 0 to 3.
        /// </summary>
        internal sealed class ScratchState
        {
            internal Matrix4x4[] world, local;
            internal Vector3[] angles;
            internal readonly Matrix4x4[] foot = new Matrix4x4[4];
            internal readonly Matrix4x4[] ankle = new Matrix4x4[4];
            internal readonly Vector3[][] vectors = new Vector3[7][];
            internal readonly float[][] floats = new float[4][];
            internal readonly bool[] knees = new bool[4];
            internal Vector3[] feetReference;
            internal bool hints, prefer, refine;
            internal float reach;
            internal Func<int, Matrix4x4, Matrix4x4, Matrix4x4, bool> clearance;

            internal ScratchState(int count)
            {
                world = new Matrix4x4[count];
                local = new Matrix4x4[count];
                angles = new Vector3[count];
                for (var i = 0; i < vectors.Length; i++)
                {
                    vectors[i] = new Vector3[4];
                }

                for (var i = 0; i < floats.Length; i++)
                {
                    floats[i] = new float[4];
                }
            }
        }
        /// <summary>
        /// Position and euler are in the parent's frame, and euler is in radians because Euler
        /// converts with Rad2Deg.
        /// </summary>
        [Serializable]
        public struct Node
        {
            public string name;
            public int parent;
            public Vector3 position;
            public Vector3 euler;
        }
        [Serializable]
        public struct Binding
        {
            public int node;
            public Transform bone;
            public Matrix4x4 offset;
        }
        [Serializable]
        public struct Leg
        {
            public int hip, upper, middle, lower, foot, ankle, armPitch;
            public Vector3 hipLocal, hipRestUnity, rest, boneScale;
            public Quaternion soleBasis;
            public Matrix4x4 footOffset;
            public Vector3[] soleOffsets;
        }
        /// <summary>
        /// Takes radians and builds Z·Y·X, so a vector is rotated about X first, then Y, then Z.
        /// </summary>
        private static Quaternion Euler(Vector3 r) => Quaternion.AngleAxis(r.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(r.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(r.x * Mathf.Rad2Deg, Vector3.right);
        /// <summary>
        /// Reallocates only when the node count changes; reallocation also clears haveKnees,
        /// because knees from a differently sized rig cannot serve as continuity.
        /// </summary>
        private void Buffers()
        {
            if (world != null && world.Length == nodes.Length) return;
            world = new Matrix4x4[nodes.Length]; local = new Matrix4x4[nodes.Length]; angles = new Vector3[nodes.Length];
            Array.Clear(haveKnees, 0, haveKnees.Length);
        }
        /// <summary>
        /// world = world[parent] × local, relying on parents preceding children in nodes.
        /// </summary>
        private void FK() { for (var i = 0; i < nodes.Length; i++) world[i] = nodes[i].parent < 0 ? local[i] : world[nodes[i].parent] * local[i]; }
        /// <summary>
        /// Rebuilds every local matrix from rest data, drops continuity and pushes the rest pose to
        /// the bones.
        /// </summary>
        public void Rest()
        {
            Buffers();
            Array.Clear(haveKnees, 0, haveKnees.Length);
            for (var i = 0; i < nodes.Length; i++) { angles[i] = nodes[i].euler; local[i] = Matrix4x4.TRS(nodes[i].position, Euler(angles[i]), Vector3.one); }
            FK(); Apply();
        }
        private void Apply()
        {
            // Composes native → component local → world once; each bone then gets to × world[node]
            // × offset.
            var to = transform.localToWorldMatrix * nativeToLocal;
            foreach (var b in bindings)
            {
                var m = to * world[b.node] * b.offset;
                // Only position and rotation are written, so any scale in the composed matrix
                // never reaches the bone.
                b.bone.SetPositionAndRotation(m.GetColumn(3), m.rotation);
            }
        }

        internal string LastAuthoredHingeFailure { get; private set; }
        internal int LastAuthoredHingeSpanSamples { get; private set; }
        internal int LastAuthoredHingeClearanceRejects { get; private set; }
        internal Vector2 LastAuthoredHingeTarget { get; private set; }
        internal float LastAuthoredHingePreferredDegrees { get; private set; }
        /// <summary>
        /// Stores the last failure for inspection; the preferred pitch is kept in degrees, while
        /// reach and z stay in the hip plane's units.
        /// </summary>
        private void RecordAuthoredHingeFailure(int leg, string failure, float reach, float z, float preferred, int spanSamples, int clearanceRejects)
        {
            LastAuthoredHingeFailureLeg = leg;
            LastAuthoredHingeFailure = failure;
            LastAuthoredHingeTarget = new Vector2(reach, z);
            LastAuthoredHingePreferredDegrees = preferred * Mathf.Rad2Deg;
            LastAuthoredHingeSpanSamples = spanSamples;
            LastAuthoredHingeClearanceRejects = clearanceRejects;
        }
        /// <summary>
        /// Upper pitch is confined to 20°–150°, in radians; Score and the refinement bounds both
        /// clamp to this range.
        /// </summary>
        private const float PitchMinimum = 20f * Mathf.Deg2Rad, PitchMaximum = 150f * Mathf.Deg2Rad;

        /// <summary>
        /// Adds a 20·Δ² pitch penalty to the hinge score, drops the built-in point, self and
        /// segment checks there, and allows the sweep to stop early.
        /// </summary>
        public bool PreferAuthoredPitch { get; set; }
        /// <summary>
        /// Takes effect only together with PreferAuthoredPitch: a golden-section search within ±1°
        /// of the winning pitch.
        /// </summary>
        public bool RefineAuthoredPitch { get; set; }

        /// <summary>
        /// Counts of candidates passing each successive filter in the last SolveJoints call, plus
        /// the last segment rejection reason.
        /// </summary>
        public string SolverDiagnostic { get; private set; }

        /// <summary>
        /// Shortest distance between segments pq and ab. It solves for the closest parameters on
        /// the infinite lines, clamps s, derives t, and if t leaves [0,1] clamps t and recomputes
        /// s. Near-parallel lines take s = 0. Example: p=(0,0,0), q=(1,0,0), a=(0,1,0), b=(1,1,0)
        /// gives den = 0, s = 0, t = 0 and distance 1.
        /// </summary>
        private static float SegmentDistance(Vector3 p, Vector3 q, Vector3 a, Vector3 b)
        {
            var u = q - p; var v = b - a; var w = p - a;
            float A = Vector3.Dot(u, u), B = Vector3.Dot(u, v), C = Vector3.Dot(v, v), D = Vector3.Dot(u, w), E = Vector3.Dot(v, w), den = A * C - B * B;
            var sc = den > 1e-12f ? Mathf.Clamp01((B * E - C * D) / den) : 0f;
            var tc = C > 1e-12f ? (B * sc + E) / C : 0f;
            if (tc < 0) { tc = 0; sc = A > 1e-12f ? Mathf.Clamp01(-D / A) : 0; }
            else if (tc > 1) { tc = 1; sc = A > 1e-12f ? Mathf.Clamp01((B - D) / A) : 0; }
            return Vector3.Distance(p + u * sc, a + v * tc);
        }

        // Clearance includes segment radii: a grazing surface is rejected rather than solved through.
        private bool SelfFree(int i, Vector3 h, Vector3 a, Vector3 b, Vector3 f)
        {
            // The leg's own hip–knee1 and knee2–foot links, which do not touch, must stay 0.18
            // apart. Each of its links is then tested against every link of each lower-numbered
            // leg, with 0.07 for lower links and 0.105 otherwise plus 0.005. Example: two upper
            // links need 0.215.
            if (SegmentDistance(h, a, b, f) < 0.18f) return false;
            var current = new[] { h, a, b, f };
            for (var other = 0; other < i; other++)
            {
                var q = new[] { currentHips[other], transform.TransformPoint(trialKnee1[other]), transform.TransformPoint(trialKnee2[other]), currentFeet[other] };
                for (var seg = 0; seg < 3; seg++)
                    for (var oseg = 0; oseg < 3; oseg++)
                    {
                        var radius = (seg == 2 ? 0.07f : 0.105f) + (oseg == 2 ? 0.07f : 0.105f) + 0.005f;
                        if (SegmentDistance(current[seg], current[seg + 1], q[oseg], q[oseg + 1]) < radius) return false;
                    }
            }
            return true;
        }
        /// <summary>
        /// Rejects a point in transform-local space if it lies below height 1.77 within 0.575 of
        /// the vertical axis, if it sits more than 1 to either side (unless authored hints are on),
        /// or if environment geometry lies within 0.075 directly beneath it.
        /// </summary>
        private bool PointSafe(Vector3 p)
        {
            var local = transform.InverseTransformPoint(p);
            var radial = new Vector2(local.x, local.z).magnitude;
            if (local.y < 1.77f && radial < 0.575f) return false;
            if (!useAuthoredHints && Mathf.Abs(local.x) > 1f) return false;
            return !Physics.Raycast(p, Vector3.down, 0.075f, environmentMask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// Each rejection records its reason. Tests run in order: a terrain capsule, a 0.03 capsule
        /// against arm hints, a 1.06 half-width limit when hints are off, and a body-cylinder
        /// volume.
        /// </summary>
        private bool SegmentSafe(Vector3 a, Vector3 b, float radius)
        {
            if (Physics.CheckCapsule(a, b, radius, environmentMask, QueryTriggerInteraction.Ignore)) { lastSegmentReason = "terrain"; return false; }
            if (armHintMask.value != 0 && Physics.CheckCapsule(a, b, 0.03f, armHintMask, QueryTriggerInteraction.Ignore)) { lastSegmentReason = "arms"; return false; }
            var la = transform.InverseTransformPoint(a); var lb = transform.InverseTransformPoint(b);
            if (!useAuthoredHints && Mathf.Max(Mathf.Abs(la.x), Mathf.Abs(lb.x)) + radius > 1.06f) { lastSegmentReason = "width"; return false; }

            // Ternary search for the point of the segment closest to the body cylinder.
            var low = 0f; var high = 1f;
            // Squared distance to the convex cylinder is convex along the segment, so ternary
            // search converges. 22 rounds shrink the interval to about (2/3)^22 ≈ 1.3e-4 of the
            // segment.
            for (var i = 0; i < 22; i++)
            {
                var m1 = (2f * low + high) / 3f; var m2 = (low + 2f * high) / 3f;
                if (CylinderDistance2(Vector3.Lerp(la, lb, m1)) < CylinderDistance2(Vector3.Lerp(la, lb, m2))) high = m2; else low = m1;
            }

            // The endpoints are included so the minimum is not missed when it lies at an end of
            // the segment.
            var best2 = Mathf.Min(CylinderDistance2(la), CylinderDistance2(lb), CylinderDistance2(Vector3.Lerp(la, lb, (low + high) * 0.5f)));
            // The check is done on squared distances to avoid a square root, with a 0.002 margin
            // over the radius.
            var required = radius + 0.002f;
            if (best2 < required * required) { lastSegmentReason = "volume"; return false; }
            return true;
        }
        /// <summary>
        /// Squared distance from a local point to a solid cylinder of radius 0.5 about the Y axis,
        /// spanning y 0 to 1.7; points inside give 0. Example: (0.8, 2.0, 0) gives 0.3² + 0.3² =
        /// 0.18.
        /// </summary>
        private static float CylinderDistance2(Vector3 p)
        {
            var rr = Mathf.Max(0f, new Vector2(p.x, p.z).magnitude - 0.5f);
            var vv = Mathf.Max(0f, -p.y, p.y - 1.7f);
            return rr * rr + vv * vv;
        }
        /// <summary>
        /// Must follow a successful pose, since it reads world. It promotes all four trial knees
        /// and measures each upper link's pitch in its hip frame with the same atan2(-z, x) used
        /// for the hinge preferred pitch, so the retained pitch is directly comparable.
        /// </summary>
        public void Commit()
        {
            for (var i = 0; i < 4; i++) { previousKnee1[i] = trialKnee1[i]; previousKnee2[i] = trialKnee2[i]; var leg = legs[i]; var dir = (world[leg.hip].inverse * world[leg.upper]).MultiplyVector(Vector3.right); committedUpperPitch[i] = Mathf.Atan2(-dir.z, dir.x); haveKnees[i] = true; }
        }
        /// <summary>
        /// Finds world positions for both knees of leg i. Knee1 lies on a sphere of radius A around
        /// the hip, and knee2 on the circle where spheres of radius B about knee1 and C about the
        /// foot meet. The pair nearest the continuity knees that passes every filter wins, and the
        /// result is false when none passes.
        /// </summary>
        private bool SolveJoints(int i, Vector3 hip, Vector3 foot, float A, float B, float C, out Vector3 knee1, out Vector3 knee2)
        {
            knee2 = knee1 = Vector3.zero;
            var best = float.PositiveInfinity;
            int radialCandidates = 0, reachCandidates = 0, sectorCandidates = 0, selfCandidates = 0, pointCandidates = 0, segmentCandidates = 0;

            // Horizontal outward direction from the body centre through the hip; the grid
            // directions lean along it and along its horizontal tangent.
            var bodyNormal = hip - transform.position;
            bodyNormal.y = 0f;
            bodyNormal.Normalize();
            var tangent = Vector3.Cross(Vector3.up, bodyNormal);
            // outward is the hip's side along transform.right and frontBack the sign of the rest
            // Z, so the sector tests keep each knee on its own leg's quadrant.
            var outward = Mathf.Sign(Vector3.Dot(hip - transform.position, transform.right));
            var frontBack = Mathf.Sign(legs[i].rest.z);
            // Continuity targets come from the authored knees under hints, else from the committed
            // knees, else from a guess: knee1 a full link below the hip nudged 0.06 outward, knee2
            // at 65% from hip to foot pushed 0.25 outward.
            var continuityKnee1 = useAuthoredHints ? authoredKnee1[i] : haveKnees[i] ? transform.TransformPoint(previousKnee1[i]) : hip + Vector3.down * A + bodyNormal * 0.06f;
            var continuityKnee2 = useAuthoredHints ? authoredKnee2[i] : haveKnees[i] ? transform.TransformPoint(previousKnee2[i]) : Vector3.Lerp(hip, foot, 0.65f) + bodyNormal * 0.25f;
            // Choice -2 aims knee1 straight at the foot and -1 at the continuity knee; 0..34 index
            // the grid as radial = choice / 7, tangent = choice % 7. Example: choice 10 gives down
            // + 0.3·normal + 0.8·tangent.
            for (var choice = -2; choice < radialChoices.Length * tangentChoices.Length; choice++)
            {
                Vector3 direction;
                if (choice == -2) { var toMount = foot - hip; direction = toMount.normalized; }
                else if (choice == -1) { var toMount = continuityKnee1 - hip; direction = toMount.normalized; }
                else
                {
                    var toDirections = Vector3.down + bodyNormal * radialChoices[choice / tangentChoices.Length] + tangent * tangentChoices[choice % tangentChoices.Length];
                    direction = toDirections.normalized;
                }
                var k1 = hip + direction * A;
                if (!PointSafe(k1)) continue;
                if (Vector3.Dot(k1 - transform.position, transform.right) * outward < 0.16f) continue; // Never half-turn the outboard limb inward
                // Knee1 must also sit at least 0.14 beyond the body centre toward its own end
                // along transform.forward.
                if (Vector3.Dot(k1 - transform.position, transform.forward) * frontBack < 0.14f) continue;
                radialCandidates++;
                // The foot must lie strictly inside knee1's B+C reach and outside |B−C|, with 3 mm
                // of slack, so the circle exists and is not a single point.
                var d = foot - k1; var dist = d.magnitude; if (dist >= B + C - 0.003f || dist <= Mathf.Abs(B - C) + 0.003f) continue;
                reachCandidates++;
                // Standard sphere intersection: a is the distance from knee1 to the circle plane
                // and r the circle radius. Example: B=0.73, C=0.68, dist=1.0 gives a≈0.535 and
                // r≈0.496.
                var u = d / dist; var a = (B * B - C * C + dist * dist) / (2 * dist); var r = Mathf.Sqrt(Mathf.Max(0, B * B - a * a));
                // Angle zero on the circle points toward the continuity knee2; when that knee lies
                // on the axis, a fallback normal built from the right axis is used.
                var center = k1 + u * a; var normal = Vector3.ProjectOnPlane(continuityKnee2 - center, u).normalized; if (normal.sqrMagnitude < .1f) normal = Vector3.Cross(u, Vector3.right).normalized; var binormal = Vector3.Cross(u, normal);
                // delta visits 0, +6, −6, +12, −12 … up to ±180 degrees (61 samples), so angles
                // nearest the continuity knee are tried first.
                for (int sweep = 0, delta = 0; sweep <= 60; sweep++, delta = (sweep % 2 == 1 ? 1 : -1) * ((sweep + 1) / 2) * 6)
                {
                    var angle = delta * Mathf.Deg2Rad;
                    var k2 = center + r * (normal * Mathf.Cos(angle) + binormal * Mathf.Sin(angle));
                    // Knee1 drift counts double against knee2 drift.
                    var radialError = (k1 - continuityKnee1).sqrMagnitude * 2f + (k2 - continuityKnee2).sqrMagnitude;
                    // Only strictly better candidates can win, so the costly safety tests are
                    // skipped for anything not better.
                    if (radialError >= best) continue;
                    if (Vector3.Dot(k2 - transform.position, transform.right) * outward < 0.16f) continue;
                    if (Vector3.Dot(k2 - transform.position, transform.forward) * frontBack < 0.14f) continue;
                    sectorCandidates++;
                    // The two non-adjacent links of this leg must stay 0.18 apart.
                    if (SegmentDistance(hip, k1, k2, foot) < 0.18f) continue;
                    selfCandidates++;
                    if (!PointSafe(k2)) continue;
                    pointCandidates++;
                    // Upper and middle links are tested as 0.105 capsules and the lower link as
                    // 0.07.
                    if (!SegmentSafe(hip, k1, 0.105f) || !SegmentSafe(k1, k2, 0.105f) || !SegmentSafe(k2, foot, 0.07f)) continue;
                    segmentCandidates++;
                    best = radialError;
                    knee1 = k1;
                    knee2 = k2;
                }
            }
            // The counts add up over every candidate of this call, so each one shows how many
            // survived that stage.
            SolverDiagnostic = "p=" + radialCandidates + ",reach=" + reachCandidates + ",sector=" + sectorCandidates + ",self=" + selfCandidates + ",point=" + pointCandidates + ",segment=" + segmentCandidates + ",last=" + lastSegmentReason;
            return !float.IsPositiveInfinity(best);
        }
        /// <summary>
        /// Builds a frame whose +X maps to direction and whose +Y follows normal projected off that
        /// direction, then pre-rotates by −θ about Z so the kinked offset, not the X axis, lies
        /// along direction. Example: offset (0.6795, −0.055, 0) has θ≈−4.63°, so the frame is
        /// turned +4.63°.
        /// </summary>
        private static Quaternion LinkRotation(Vector3 offset, Vector3 direction, Vector3 normal)
        {
            var y = direction.normalized; var planar = Vector3.ProjectOnPlane(normal, y).normalized; if (planar.sqrMagnitude < .1f) planar = Vector3.Cross(y, Vector3.forward).normalized;
            var z = Vector3.Cross(y, planar); var basis = Quaternion.LookRotation(z, planar);
            var theta = Mathf.Atan2(offset.y, offset.x);
            return basis * Quaternion.AngleAxis(-theta * Mathf.Rad2Deg, Vector3.forward);
        }

        private static Quaternion AuthoredLinkRotation(Matrix4x4 pose, Vector3 offset, Vector3 direction)
        {
            var source = pose.MultiplyVector(offset).normalized;
            var target = direction.normalized;
            var dot = (double)source.x * target.x + (double)source.y * target.y + (double)source.z * target.z;
            if (dot < -1.0 + 1e-6)
            {
                return Quaternion.FromToRotation(source, target) * pose.rotation;
            }

            var cross = Vector3.Cross(source, target);
            var calculatedW = 1.0 + dot;
            var norm = System.Math.Sqrt((double)cross.x * cross.x + (double)cross.y * cross.y + (double)cross.z * cross.z + calculatedW * calculatedW);
            return new Quaternion((float)(cross.x / norm), (float)(cross.y / norm), (float)(cross.z / norm), (float)(calculatedW / norm)) * pose.rotation;
        }
        /// <summary>
        /// Rebuilds every node from rest, moves the body, then solves legs 0..3 in order. It
        /// returns false at the first leg with no safe knees; that leg's and later legs' locals
        /// stay at rest, and the bones keep the body-only pose applied mid-method.
        /// </summary>
        public bool Pose(Vector3[] feet, Quaternion[] soles, float pitchDegrees, float bob, out string reason)
        {
            Buffers();
            for (var i = 0; i < nodes.Length; i++) { angles[i] = nodes[i].euler; local[i] = Matrix4x4.TRS(nodes[i].position, Euler(angles[i]), Vector3.one); }
            FK();
            // Component-space body motion: pitch by −pitchDegrees about the X axis through height
            // 1.84, then lift by bodyLift + bob.
            var body = Matrix4x4.Translate(Vector3.up * (bodyLift + bob)) * Matrix4x4.Translate(Vector3.up * 1.84f) * Matrix4x4.Rotate(Quaternion.Euler(-pitchDegrees, 0f, 0f)) * Matrix4x4.Translate(Vector3.down * 1.84f);
            // Conjugating by nativeToLocal expresses the body motion in native space, applied on
            // top of the root's rest world matrix.
            var newNative = nativeToLocal.inverse * body * nativeToLocal * world[rootNode];
            // Solves the body node's local so its world matrix becomes newNative; this reads the
            // parent's world, so bodyNode must not be a root.
            local[bodyNode] = world[nodes[bodyNode].parent].inverse * newNative;
            for (var i = 0; i < 4; i++)
            {
                var armPitch = legs[i].armPitch;
                if (armPitch >= 0) local[armPitch] = Matrix4x4.TRS(nodes[armPitch].position, Euler(new Vector3(nodes[armPitch].euler.x, preferredKnee[i] * Mathf.Deg2Rad, nodes[armPitch].euler.z)), Vector3.one);
            }
            // FK and Apply here make world reflect the moved body before leg locals are solved
            // relative to their parents.
            FK(); Apply();
            // global maps native to world; from maps world back to native for the solved knees and
            // feet.
            var global = transform.localToWorldMatrix * nativeToLocal; var from = global.inverse;
            MaxReachError = 0;
            currentFeet = feet;
            // All hips are placed up front, since SelfFree reads currentHips for earlier legs.
            for (int j = 0; j < 4; j++) currentHips[j] = global.MultiplyPoint3x4(newNative.MultiplyPoint3x4(legs[j].hipLocal));

            for (var k = 0; k < 4; k++)
            {
                var leg = legs[k];
                var hip = newNative.MultiplyPoint3x4(leg.hipLocal);
                var worldHip = global.MultiplyPoint3x4(hip);
                var upperOffset = new Vector3(lengths.x, -0.055f, 0f);
                var middleOffset = new Vector3(lengths.y, 0.055f, 0f);
                var lowerOffset = new Vector3(lengths.z, 0f, 0f);
                if (!SolveJoints(k, worldHip, feet[k], upperOffset.magnitude, middleOffset.magnitude, lowerOffset.magnitude, out var kw1, out var kw2)) { reason = "no-safe-knees-" + k + ":" + SolverDiagnostic; return false; }

                var k1 = from.MultiplyPoint3x4(kw1);
                var k2 = from.MultiplyPoint3x4(kw2);
                var nativeFoot = from.MultiplyPoint3x4(feet[k]);
                // Plane normal of the knee2 bend; if the links are collinear it is zero and
                // LinkRotation falls back to its own axis.
                var normal = Vector3.Cross(k2 - k1, nativeFoot - k2).normalized;
                var upper = Matrix4x4.TRS(hip, LinkRotation(upperOffset, k1 - hip, normal), Vector3.one);
                var middle = Matrix4x4.TRS(k1, LinkRotation(middleOffset, k2 - k1, normal), Vector3.one);
                var lower = Matrix4x4.TRS(k2, LinkRotation(lowerOffset, nativeFoot - k2, normal), Vector3.one);
                // Middle and lower are expressed relative to the tip frame of the previous link
                // (link × Translate(offset)) instead of world[], so no FK is needed between links.
                local[leg.upper] = world[nodes[leg.upper].parent].inverse * upper;
                local[leg.middle] = (upper * Matrix4x4.Translate(upperOffset)).inverse * middle;
                local[leg.lower] = (middle * Matrix4x4.Translate(middleOffset)).inverse * lower;

                // The foot is placed in world from its target and sole rotation with boneScale,
                // then footOffset is removed and the result converted to native.
                var footMatrix = from * Matrix4x4.TRS(feet[k], soles[k], leg.boneScale) * leg.footOffset.inverse;
                local[leg.foot] = world[nodes[leg.foot].parent].inverse * footMatrix;
                local[leg.ankle] = Matrix4x4.identity;
                if (leg.armPitch >= 0)
                {
                    local[leg.armPitch] = Matrix4x4.TRS(nodes[leg.armPitch].position, Euler(new Vector3(nodes[leg.armPitch].euler.x, preferredKnee[k] * Mathf.Deg2Rad, nodes[leg.armPitch].euler.z)), Vector3.one);
                }
                MaxReachError = Mathf.Max(MaxReachError, Vector3.Distance(lower.MultiplyPoint3x4(lowerOffset), nativeFoot));
                // Trial knees are stored in transform-local space; later legs' SelfFree and Commit
                // read them.
                trialKnee1[k] = transform.InverseTransformPoint(kw1);
                trialKnee2[k] = transform.InverseTransformPoint(kw2);
            }
            FK(); Apply(); reason = null; return true;
        }
        /// <summary>
        /// Copies authored native matrices into world and derives each local from them, so authored
        /// must hold at least as many matrices as nodes. With correctFeet off, it only applies
        /// biases and optionally reconnects feet; otherwise it re-solves every leg's hinges toward
        /// its foot target.
        /// </summary>
        public bool PoseAuthored(Matrix4x4[] authored, Vector3[] feet, Quaternion[] soles, bool correctFeet, out string reason, bool applyArmBias = true, bool allowUnreachableFeet = false)
        {
            Buffers();

            System.Array.Copy(authored, world, world.Length);
            for (var i = 0; i < nodes.Length; i++)
            {
                local[i] = nodes[i].parent < 0 ? world[i] : world[nodes[i].parent].inverse * world[i];
            }

            if (applyArmBias)
            {
                for (var i = 0; i < 4; i++)
                {
                    if (legs[i].armPitch >= 0)
                    {
                        // Both biases are post-multiplied, so they turn about the node's own axes
                        // after its authored rotation; the parent lookup requires armPitch to have
                        // a parent.
                        local[legs[i].armPitch] *= Matrix4x4.Rotate(Quaternion.AngleAxis(authoredArmBias[i], Vector3.up));
                        var yawParent = nodes[legs[i].armPitch].parent;
                        local[yawParent] *= Matrix4x4.Rotate(Quaternion.AngleAxis(authoredArmYawBias[i], Vector3.forward));
                    }
                }
            }

            var global = transform.localToWorldMatrix * nativeToLocal;
            var from = global.inverse;
            currentFeet = feet;
            MaxReachError = 0;
            for (var i = 0; i < 4; i++)
            {
                var leg = legs[i];
                // The authored middle and lower node origins are the knee1 and knee2 targets in
                // world space.
                currentHips[i] = global.MultiplyPoint3x4(authored[leg.hip].GetColumn(3));
                authoredKnee1[i] = global.MultiplyPoint3x4(authored[leg.middle].GetColumn(3));
                authoredKnee2[i] = global.MultiplyPoint3x4(authored[leg.lower].GetColumn(3));
                // Seeding trial knees with the authored ones gives skipped legs valid positions
                // for SelfFree and Commit.
                if (allowUnreachableFeet)
                {
                    trialKnee1[i] = transform.InverseTransformPoint(authoredKnee1[i]);
                    trialKnee2[i] = transform.InverseTransformPoint(authoredKnee2[i]);
                }
            }

            if (!correctFeet)
            {
                ApplyAuthoredPose(allowUnreachableFeet);
                reason = null;
                return true;
            }

            // The try/finally resets the flag on both the early failure return and any exception.
            useAuthoredHints = true;
            try
            {
                for (var i = 0; i < 4; i++)
                {
                    var leg = legs[i];
                    var lengthsV = new Vector3(lengths.x, -0.055f, 0f);
                    var lengthsW = new Vector3(lengths.y, 0.055f, 0f);
                    var lengthsZ = new Vector3(lengths.z, 0f, 0f);
                    var authoredFoot = from.MultiplyPoint3x4(feet[i]);
                    // An unreachable leg either fails the whole call or, when unreachable feet are
                    // allowed, keeps its authored locals and biases.
                    if (!SolveAuthoredHinges(i, authored, authoredFoot, global, out var hipMatrix, out var upper, out var middle, out var lower))
                    {
                        if (allowUnreachableFeet)
                        {
                            continue;
                        }

                        reason = "authored-hinge-unreachable-" + i;
                        return false;
                    }

                    // FK must run after the hip changes so the upper node's parent world reflects
                    // the new hip before upper's local is derived.
                    local[leg.hip] = world[nodes[leg.hip].parent].inverse * hipMatrix;
                    FK();
                    local[leg.upper] = world[nodes[leg.upper].parent].inverse * upper;
                    local[leg.middle] = (upper * Matrix4x4.Translate(lengthsV)).inverse * middle;
                    local[leg.lower] = (middle * Matrix4x4.Translate(lengthsW)).inverse * lower;
                    var footMatrix = from * Matrix4x4.TRS(feet[i], soles[i], leg.boneScale) * leg.footOffset.inverse;
                    local[leg.foot] = world[nodes[leg.foot].parent].inverse * footMatrix;

                    // Expresses the lower link's up axis in the foot frame; roll about Z turns the
                    // foot's up onto it. Example: relative (−1, 0, 0) gives a 90° roll.
                    var relative = footMatrix.inverse.MultiplyVector(lower.MultiplyVector(Vector3.up));
                    var roll = Mathf.Atan2(-relative.x, relative.y) * Mathf.Rad2Deg;
                    local[leg.ankle] = Matrix4x4.Rotate(Quaternion.AngleAxis(roll, Vector3.forward));

                    // The solved knees are the origins of the middle and lower link matrices,
                    // converted to transform-local space.
                    trialKnee1[i] = transform.InverseTransformPoint(global.MultiplyPoint3x4(middle.GetColumn(3)));
                    trialKnee2[i] = transform.InverseTransformPoint(global.MultiplyPoint3x4(lower.GetColumn(3)));
                    MaxReachError = Mathf.Max(MaxReachError, Vector3.Distance(lower.MultiplyPoint3x4(lengthsZ), authoredFoot));
                }
            }
            finally
            {
                // Solver-only switch; never leak into other solves.
                useAuthoredHints = false;
            }

            // Feet are reconnected only when unreachable feet were allowed, so a skipped leg's
            // foot is still snapped to its lower tip.
            ApplyAuthoredPose(allowUnreachableFeet);
            reason = null;
            return true;
        }

        // A rejected authored/locomotion candidate means "keep the previous solution", not "empty a limb".
        internal void RetainCapsuleLegs(Matrix4x4[] previous, int mask)
        {
            // Rebuilds one node's local from the previous world matrices, so the leg reproduces
            // its earlier world pose under the current parents.
            void RestoreJoint(int node)
            {
                var parent = nodes[node].parent;
                local[node] = parent < 0 ? previous[node] : previous[parent].inverse * previous[node];
            }

            for (var i = 0; i < 4; i++)
            {
                // Bit i of mask selects leg i; example: mask 5 (binary 0101) restores legs 0 and
                // 2.
                if ((mask & (1 << i)) == 0)
                {
                    continue;
                }

                var leg = legs[i];
                RestoreJoint(leg.hip);
                RestoreJoint(leg.upper);
                RestoreJoint(leg.middle);
                RestoreJoint(leg.lower);
                RestoreJoint(leg.foot);
                RestoreJoint(leg.ankle);
                // Trial knees revert to the committed ones so a later Commit does not adopt the
                // rejected solve.
                trialKnee1[i] = previousKnee1[i];
                trialKnee2[i] = previousKnee2[i];
            }

            // Refresh the retained world/feet chain without re-solving.
            ApplyAuthoredPose(true);
        }
        // When feet are reconnected, only the foot bone is translated (never rotated) onto the end of its lower segment.
        private void ApplyAuthoredPose(bool reconnectFeet)
        {
            // Runs FK so world matches the locals before reading lower tips. The foot is moved
            // only when its origin is more than 1e-4 (squared 1e-8) from the tip, and FK runs a
            // second time only if a foot moved.
            FK();
            var changed = false;
            if (reconnectFeet)
            {
                foreach (var leg in legs)
                {
                    var joint = world[leg.lower].MultiplyPoint3x4(new Vector3(lengths.z, 0f, 0f));
                    var footMatrix = world[leg.foot];
                    var foot = footMatrix.GetColumn(3);
                    if ((joint - (Vector3)foot).sqrMagnitude >= 1e-8f)
                    {
                        footMatrix.SetColumn(3, new Vector4(joint.x, joint.y, joint.z, 1f));
                        var parent = nodes[leg.foot].parent;
                        local[leg.foot] = parent < 0 ? footMatrix : world[parent].inverse * footMatrix;
                        changed = true;
                    }
                }
            }

            if (changed)
            {
                FK();
            }

            Apply();
        }

        /// <summary>
        /// Solves leg i as a planar chain. The hip's parent frame is moved to the hip's rest
        /// position, and the hip turns about Z toward the target so the target sits at (reach, d.z)
        /// in the hip plane. The upper pitch is then swept from the preferred angle, falling back
        /// to the committed pitch and then to analytic intervals. Example: target (0.5, 0.5, −1)
        /// gives a 45° hip turn and reach ≈ 0.707.
        /// </summary>
        private bool SolveAuthoredHinges(int i, Matrix4x4[] authored, Vector3 end, Matrix4x4 fromNative, out Matrix4x4 hip, out Matrix4x4 upper, out Matrix4x4 middle, out Matrix4x4 lower, bool feasibilityOnly = false)
        {
            var leg = legs[i];
            var port = authored[nodes[leg.hip].parent] * Matrix4x4.Translate(nodes[leg.hip].position);
            var d = port.inverse.MultiplyPoint3x4(end);
            var reach = new Vector2(d.x, d.y).magnitude;
            hip = port * Matrix4x4.Rotate(Quaternion.AngleAxis(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, Vector3.forward));
            middle = lower = upper = Matrix4x4.identity;
            var hipFrame = hip;
            var upperDirection = (authored[leg.hip].inverse * authored[leg.upper]).MultiplyVector(Vector3.right);
            // The preferred pitch reads the authored upper direction in the authored hip frame
            // with atan2(-z, x), plus the per-leg offset.
            var preferred = Mathf.Atan2(-upperDirection.z, upperDirection.x) + (authoredUpperPitchOffset[i] * Mathf.Deg2Rad);
            float best = float.PositiveInfinity; var bestAngle = 0f;
            // 181 sweep steps give offsets 0, +1°, −1°, … +90°, −90°.
            const int spans = 180; const float fine = Mathf.Deg2Rad;
            float A = lengths.x, B = lengths.y, C = lengths.z;

            var spanSamples = 0;
            var clearanceRejects = 0;
            var maximumUpper = A + B + C;
            // Targets beyond the fully stretched A+B+C fail at once as "distance".
            if (reach * reach + d.z * d.z > maximumUpper * maximumUpper)
            {
                RecordAuthoredHingeFailure(i, "distance", reach, d.z, preferred, spanSamples, clearanceRejects); return false;
            }

            // Scores a candidate pitch as the weighted squared distance of its knees to the
            // authored knees, plus the optional pitch penalty. Pitches outside range, beyond B+C
            // from the upper tip, NaN, not below the ceiling or failing clearance score infinity.
            float Score(
                float q1,
                float ceiling,
                out Matrix4x4 upperMatrix,
                out Matrix4x4 middleMatrix,
                out Matrix4x4 lowerMatrix)
            {
                upperMatrix = middleMatrix = lowerMatrix = Matrix4x4.identity;
                if (q1 is < PitchMinimum or > PitchMaximum)
                {
                    return float.PositiveInfinity;
                }

                // The upper tip lies at (A cos q1, −A sin q1) in the (reach, z) plane; the error
                // vector runs from that tip to the target.
                var believedA = A * Math.Cos(q1);
                var believedB = -A * Math.Sin(q1);
                var circularErrorAlongLinks = reach - believedA;
                var circularErrorRadial = d.z - believedB;
                var circularErrorLength = Math.Sqrt(circularErrorAlongLinks * circularErrorAlongLinks + circularErrorRadial * circularErrorRadial);

                if (circularErrorLength >= B + C - 0.003 || circularErrorLength <= Math.Abs(B - C) + 0.003)
                {
                    return float.PositiveInfinity;
                }
                // Counts pitches that pass the reach test, letting the failure record tell "span"
                // from "clearance".
                spanSamples++;

                // 2D circle intersection: h along the tip-to-target direction and half
                // perpendicular to it, taking the side rotated +90°. Example: B=0.729, C=0.6795,
                // length 1.0 gives h≈0.535 and half≈0.495.
                var circularH = (B * B - C * C + circularErrorLength * circularErrorLength) / (2.0 * circularErrorLength);
                var circularHalf = Math.Sqrt(Math.Max(0.0, B * B - circularH * circularH));
                var kneeX = believedA + (circularH * circularErrorAlongLinks - circularHalf * circularErrorRadial) / circularErrorLength;
                var kneeY = believedB + (circularH * circularErrorRadial + circularHalf * circularErrorAlongLinks) / circularErrorLength;
                // Middle and lower pitches use the same atan2(−dz, dx) convention as q1, so each
                // is applied as a rotation about the hip frame's Y axis.
                var middlePitch = (float)Math.Atan2(believedB - kneeY, kneeX - believedA);
                var lowerPitch = (float)Math.Atan2(kneeY - d.z, reach - kneeX);

                upperMatrix = hipFrame * Matrix4x4.Rotate(Quaternion.AngleAxis(q1 * Mathf.Rad2Deg, Vector3.up));
                var upperEnd = upperMatrix.MultiplyPoint3x4(new Vector3(A, -0.055f, 0f));
                var middleFrame = hipFrame * Matrix4x4.Rotate(Quaternion.AngleAxis(middlePitch * Mathf.Rad2Deg, Vector3.up));
                middleMatrix = Matrix4x4.TRS(upperEnd, middleFrame.rotation, Vector3.one);
                var middleEnd = middleMatrix.MultiplyPoint3x4(new Vector3(B, 0.055f, 0f));
                var lowerFrame = hipFrame * Matrix4x4.Rotate(Quaternion.AngleAxis(lowerPitch * Mathf.Rad2Deg, Vector3.up));
                lowerMatrix = Matrix4x4.TRS(middleEnd, lowerFrame.rotation, Vector3.one);
                var hipWorld = fromNative.MultiplyPoint3x4(hipFrame.GetColumn(3));
                var middleWorld = fromNative.MultiplyPoint3x4(middleMatrix.GetColumn(3));
                var lowerWorld = fromNative.MultiplyPoint3x4(lowerMatrix.GetColumn(3));
                var current = fromNative.MultiplyPoint3x4(end);
                // 20 per squared radian: a pitch 0.1 rad off adds 0.2, while knee drift counts
                // double for knee1.
                var preservePitch = PreferAuthoredPitch ? 20f * (q1 - preferred) * (q1 - preferred) : 0f;
                var score = (middleWorld - authoredKnee1[i]).sqrMagnitude * 2f + (lowerWorld - authoredKnee2[i]).sqrMagnitude + preservePitch;
                // The ceiling test runs before the clearance callback so candidates that cannot
                // win skip the costly checks.
                if (float.IsNaN(score) || score >= ceiling) return float.PositiveInfinity;

                if (AuthoredLegClearance != null &&
                    !AuthoredLegClearance(i, fromNative * upperMatrix, fromNative * middleMatrix, fromNative * lowerMatrix))
                {
                    clearanceRejects++;
                    return float.PositiveInfinity;
                }

                // The built-in point, self and segment checks apply only when the pitch preference
                // is off.
                if (!PreferAuthoredPitch && (!PointSafe(middleWorld) || !PointSafe(lowerWorld) || !SelfFree(i, hipWorld, middleWorld, lowerWorld, current) || !SegmentSafe(hipWorld, middleWorld, 0.105f) || !SegmentSafe(middleWorld, lowerWorld, 0.105f) || !SegmentSafe(lowerWorld, current, 0.07f)))
                {
                    clearanceRejects++;
                    return float.PositiveInfinity;
                }

                return score;
            }

            // With no ceiling, only range, reach, NaN and clearance decide feasibility.
            bool Feasible(float angle) => !float.IsPositiveInfinity(Score(angle, float.PositiveInfinity, out _, out _, out _));

            for (var iteration = 0; iteration <= spans; iteration++)
            {
                // The absolute offset of this step, slightly reduced, serves as a bound for the
                // whole rest of the sweep. Example: with best 0.05, the 3° step gives 20·0.0524² ≈
                // 0.055 and stops the sweep.
                var postcollisionAngle = Mathf.Max(0f, (iteration + 1) / 2 * Mathf.Deg2Rad - 1e-6f);
                // Pitch enters the score quadratically, so once that term alone is worse than the best candidate the sweep stops.
                if (PreferAuthoredPitch && iteration > 0 && 20f * postcollisionAngle * postcollisionAngle >= best)
                {
                    break;
                }
                var extreme = preferred + (iteration == 0 ? 0f : (iteration % 2 == 1 ? 1 : -1) * ((iteration + 1) / 2) * Mathf.Deg2Rad);
                var candidate = Score(extreme, best, out var candidateUpper, out var candidateMiddle, out var candidateLower);
                if (candidate >= best)
                {
                    continue;
                }

                best = candidate;
                bestAngle = extreme;
                upper = candidateUpper;
                middle = candidateMiddle;
                lower = candidateLower;
                // Feasibility mode returns on the first scoring pitch in sweep order, not on the
                // best one.
                if (feasibilityOnly)
                {
                    return true;
                }
            }

            // Tried only when the sweep found nothing and the leg has a committed pitch; that
            // pitch may lie outside the ±90° sweep.
            if (float.IsPositiveInfinity(best) && haveKnees[i])
            {
                var retainedPitch = committedUpperPitch[i];
                var retainedScore = Score(retainedPitch, best, out var ru, out var rm, out var rl);
                if (!float.IsPositiveInfinity(retainedScore))
                {
                    best = retainedScore;
                    bestAngle = retainedPitch;
                    upper = ru;
                    middle = rm;
                    lower = rl;
                    AuthoredPriorPitchWins[i]++;
                }
            }

            if (float.IsPositiveInfinity(best))
            {
                // Room for six intervals: three 2π shifts times two cosine branches.
                Span<double> spanTrims = stackalloc double[12];
                var trimCount = AuthoredSpanIntervals(reach, d.z, A, B, C, spanTrims);
                for (var i2 = 0; i2 < trimCount; i2++)
                {
                    var trimLow = spanTrims[i2 * 2];
                    var trimHigh = spanTrims[i2 * 2 + 1];
                    const int trimSamples = 3;
                    for (var sample = 1; sample <= trimSamples; sample++)
                    {
                        // Samples each interval at its quarter, half and three-quarter points.
                        var trimmedAngle = (float)(trimLow + (trimHigh - trimLow) * sample / (trimSamples + 1));
                        var candidate = Score(trimmedAngle, best, out var candidateUpper, out var candidateMiddle, out var candidateLower);
                        if (candidate >= best)
                        {
                            continue;
                        }

                        best = candidate;
                        bestAngle = trimmedAngle;
                        upper = candidateUpper;
                        middle = candidateMiddle;
                        lower = candidateLower;
                    }
                }

                if (!float.IsPositiveInfinity(best))
                {
                    AuthoredAnalyticPitchWins[i]++;
                }
            }

            if (float.IsPositiveInfinity(best))
            {
                // "span" means no pitch reached the target. "clearance" means some reached it but
                // at least one was rejected by clearance, and "score" covers the rest.
                var spanFailure = spanSamples == 0;
                var clearanceFailure = !spanFailure && clearanceRejects > 0;
                RecordAuthoredHingeFailure(i, spanFailure ? "span" : clearanceFailure ? "clearance" : "score", reach, d.z, preferred, spanSamples, clearanceRejects);
                return false;
            }

            if (RefineAuthoredPitch && PreferAuthoredPitch)
            {
                // Refinement is confined to ±1° around the winner, clipped to the pitch range.
                var pitchLow = Mathf.Max(PitchMinimum, bestAngle - fine);
                var pitchHigh = Mathf.Min(PitchMaximum, bestAngle + fine);

                // Clearance safety is authoritative even when the residual preference decreases.
                if (AuthoredLegClearance != null)
                {
                    // An infeasible edge is pulled inward by 22 bisection steps toward the
                    // feasible winner, shrinking the gap to about 2^−22 of its width.
                    if (!Feasible(pitchLow))
                    {
                        var unsafeLow = pitchLow;
                        var safeHigh = bestAngle;
                        for (var i2 = 0; i2 < 22; i2++)
                        {
                            var probe = (unsafeLow + safeHigh) * 0.5f;
                            if (Feasible(probe)) safeHigh = probe;
                            else unsafeLow = probe;
                        }

                        pitchLow = safeHigh;
                    }

                    if (!Feasible(pitchHigh))
                    {
                        var unsafeHigh = pitchHigh;
                        var safeLow = bestAngle;
                        for (var i2 = 0; i2 < 22; i2++)
                        {
                            var probe = (unsafeHigh + safeLow) * 0.5f;
                            if (Feasible(probe)) safeLow = probe;
                            else unsafeHigh = probe;
                        }

                        pitchHigh = safeLow;
                    }
                }

                var upperResult = upper;
                var middleResult = middle;
                var lowerResult = lower;

                // Scores with no ceiling but keeps a result only when it beats the best so far, so
                // refinement never returns anything worse than the sweep result.
                float Track(float q1)
                {
                    var tracked = Score(q1, float.PositiveInfinity, out var trackedUpper, out var trackedMiddle, out var trackedLower);
                    if (tracked < best)
                    {
                        best = tracked;
                        upperResult = trackedUpper;
                        middleResult = trackedMiddle;
                        lowerResult = trackedLower;
                    }

                    return tracked;
                }

                // Golden-section search with ratio ≈ 0.618; 20 rounds shrink the window to about
                // 6.6e-5 of its width, so 2° narrows to roughly 1.3e-4°.
                var ratio = (Mathf.Sqrt(5f) - 1f) * 0.5f;
                var c1 = pitchHigh - (pitchHigh - pitchLow) * ratio;
                var d1 = pitchLow + (pitchHigh - pitchLow) * ratio;
                var fc = Track(c1);
                var fd = Track(d1);
                for (var i2 = 0; i2 < 20; i2++)
                {
                    if (fc <= fd)
                    {
                        pitchHigh = d1;
                        d1 = c1;
                        fd = fc;
                        c1 = pitchHigh - (pitchHigh - pitchLow) * ratio;
                        fc = Track(c1);
                    }
                    else
                    {
                        pitchLow = c1;
                        c1 = d1;
                        fc = fd;
                        d1 = pitchLow + (pitchHigh - pitchLow) * ratio;
                        fd = Track(d1);
                    }
                }

                upper = upperResult;
                middle = middleResult;
                lower = lowerResult;
            }

            return true;
        }

        /// <summary>
        /// Cheap reachability test in world space: the point must lie within A+B+C of the hip port,
        /// and at least one analytic pitch interval must exist. No clearance is checked.
        /// </summary>
        internal bool CanReachCapsuleTread(int leg, Matrix4x4[] authored, Matrix4x4 fromNative, Vector3 worldPoint)
        {
            var hip = legs[leg].hip;
            var port = fromNative * authored[nodes[hip].parent] * Matrix4x4.Translate(nodes[hip].position);
            var local = port.inverse.MultiplyPoint3x4(worldPoint);
            if (local.sqrMagnitude >= Mathf.Pow(lengths.x + lengths.y + lengths.z, 2))
            {
                return false;
            }
            Span<double> intervals = stackalloc double[12];
            return AuthoredSpanIntervals(new Vector2(local.x, local.y).magnitude, local.z, lengths.x, lengths.y, lengths.z, intervals) > 0;
        }

        /// <summary>
        /// Overwrites this leg's authored knee targets as a side effect, then runs the hinge solve
        /// in feasibility mode, so it also updates the failure record and win counters.
        /// </summary>
        internal bool FitsCapsuleTread(int leg, Matrix4x4[] authored, Matrix4x4 fromNative, Vector3 worldPoint)
        {
            var loco = legs[leg];
            authoredKnee1[leg] = fromNative.MultiplyPoint3x4(authored[loco.middle].GetColumn(3));
            authoredKnee2[leg] = fromNative.MultiplyPoint3x4(authored[loco.lower].GetColumn(3));
            return SolveAuthoredHinges(leg, authored, fromNative.inverse.MultiplyPoint3x4(worldPoint), fromNative, out _, out _, out _, out _, true);
        }
        /// <summary>
        /// The upper tip at pitch q lies at distance² L − 2AD·cos(q + dir) from the target, with L
        /// = D² + A². Keeping that distance between |b−c| and b+c (3 mm slack) bounds cos(q + dir).
        /// The resulting angle ranges are shifted by 2πk and clipped to 20°–150° in radians,
        /// matching the pitch limits. Returns the number of pairs written.
        /// </summary>
        private static int AuthoredSpanIntervals(double reach, double z, double a, double b, double c, Span<double> intervals)
        {
            var distanceSquared = reach * reach + z * z;
            var baseMagnitude = 2.0 * a * Math.Sqrt(distanceSquared);
            // A target at the hip or a zero upper length yields no intervals.
            if (baseMagnitude <= 1e-12)
            {
                return 0;
            }

            var lateralSquared = distanceSquared + a * a;
            var low = b + c - 0.003;
            var high = Math.Abs(b - c) + 0.003;
            // Here low is the outer limit b+c and high the inner limit |b−c|; if they cross, no
            // span is valid.
            if (low <= high)
            {
                return 0;
            }

            var arcHigh = (lateralSquared - low * low) / baseMagnitude;
            var arcLow = (lateralSquared - high * high) / baseMagnitude;
            // No interval exists when the required cosine band lies outside [−1, 1] or is empty.
            if (arcHigh >= 1.0 || arcLow <= -1.0 || arcHigh >= arcLow)
            {
                return 0;
            }

            var xLow = Math.Acos(Math.Min(1.0, arcLow));
            var xHigh = Math.Acos(Math.Max(-1.0, arcHigh));
            var dir = Math.Atan2(z, reach);

            var count = 0;
            for (var k = -1; k <= 1; k++)
            {
                var shift = k * 2 * Math.PI - dir;
                for (var branch = -1; branch <= 1; branch += 2)
                {
                    // When arcLow ≥ 1 the two branches merge into one interval symmetric about the
                    // shift, so the positive branch is skipped.
                    if (branch > 0 && xLow == 0.0)
                    {
                        continue;
                    }

                    var low2 = Math.Max(0.3490658503988659, shift + (branch < 0 ? -xHigh : xLow));
                    var high2 = Math.Min(2.6179938779914944, shift + (branch < 0 && xLow > 0.0 ? -xLow : xHigh));
                    if (low2 >= high2)
                    {
                        continue;
                    }

                    intervals[count * 2] = low2;
                    intervals[count * 2 + 1] = high2;
                    count++;
                }
            }

            return count;
        }
    }
}
