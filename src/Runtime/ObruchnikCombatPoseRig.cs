/*
 * Builds and checks animated combat poses for a four-legged terrain rig. ObruchnikCombatPoseRig
 * samples an animation bank into the rig's bones and turns them into authored node matrices. It
 * then asks the rig to pose those against given feet and soles, nudging each leg's upper pitch
 * bias in 0.5 steps when clearance tests fail. ObruchnikCombatPreparedPhase drives a query rig in
 * time-budgeted slices: Step walks from start to end with an adaptive stride, storing a Pose
 * snapshot at each accepted time, then PreviewWorld replays consecutive snapshots against the
 * world and may send the phase back to Preparing. StageCandidate only acts once PreviewWorld has
 * reached Checked, and PreviewWorld only runs after Step reaches Prepared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Obruchnik.Runtime {
	public sealed class ObruchnikCombatPoseRig {
		private readonly ObruchnikCombatPoseBank bank;
		private readonly Obruchnik.Technical.ObruchnikTerrainRig rig;
		private readonly Transform[] bones;
		/// <summary>
		/// Per-node matrices in rig-native space, rebuilt by each Present; indices follow
		/// rig.nodes.
		/// </summary>
		private readonly Matrix4x4[] authored;
		/// <summary>
		/// Maps a node index to its index in rig.bindings, or -1 when FindIndex finds none; unbound
		/// nodes are built from their own euler and parent instead.
		/// </summary>
		private readonly int[] bindingForNode;
		/// <summary>
		/// Per-leg upper pitch offset copied into the rig on each Present; the search loops change
		/// it and SaveState snapshots it.
		/// </summary>
		private readonly float[] pitchBias = new float[4];
		/// <summary>
		/// Lowest world height of each foot's sole points, refreshed in Present and read by
		/// AboveSole.
		/// </summary>
		private readonly float[] soleFloors = new float[4];
		/// <summary>
		/// Time of the last PrepareIntrinsic call, used to size the decay step of pitchBias.
		/// </summary>
		private float previousTime;
		/// <summary>
		/// Cached points per leg and per segment (upper, middle, lower) in node space, built once
		/// by CaptureLegSurfaces.
		/// </summary>
		private Vector3[][][] legSurface;
		/// <summary>
		/// Largest absolute pitch bias any search has accepted; it only grows, except when a
		/// SaveState restorer rolls it back.
		/// </summary>
		public float MaximumLegPitchAdjustment { get; private set; }
		/// <summary>
		/// Runs once; later calls return at once, even with another guard. For each leg segment it
		/// gathers every vertex of the skin colliders whose owning bone is that segment's bound
		/// bone, so that an authored node matrix can place them directly.
		/// </summary>
		private void CaptureLegSurfaces(Obruchnik.Technical.ObruchnikTerrainSkinGuard guard) {
			if (legSurface != null)
				return;
			legSurface = new Vector3[4][][];
			for (int leg = 0; leg < 4; leg++) {
				int[] nodes = { rig.legs[leg].upper, rig.legs[leg].middle, rig.legs[leg].lower };
				legSurface[leg] = new Vector3[3][];
				for (int i = 0; i < 3; i++) {
					var binding = rig.bindings[bindingForNode[nodes[i]]];
					var points = new List<Vector3>();
					foreach (var collider in guard.skin) {
						if (Owner(collider.transform) != binding.bone)
							continue;
						// Collider local to world, world to bone local, then the binding offset
						// gives points in the node's own frame.
						var local = binding.offset * binding.bone.worldToLocalMatrix * collider.transform.localToWorldMatrix;
						foreach (var vertex in collider.sharedMesh.vertices)
							points.Add(local.MultiplyPoint3x4(vertex));
                    }
                    legSurface[leg][i] = points.ToArray();
                }
            }
        }
		/// <summary>
		/// Walks up from the shape, itself included, and returns the first transform that is a
		/// bound bone, so a collider nested under a bone's child still counts for that bone; null
		/// when no ancestor is bound.
		/// </summary>
		private Transform Owner(Transform shape) {
			for (; shape; shape = shape.parent)
				foreach (var binding in rig.bindings)
					if (binding.bone == shape)
						return shape;
			return null;
		}
		/// <summary>
		/// Clearance test handed to the rig: false as soon as any cached vertex of the leg, under
		/// the candidate segment matrices, sits less than 0.002 above that leg's sole floor. With a
		/// floor of 0.1, a vertex at y 0.101 fails and one at 0.103 passes.
		/// </summary>
		private bool AboveSole(int leg, Matrix4x4 upper, Matrix4x4 middle, Matrix4x4 lower) {
			for (int i = 0; i < 3; i++) {
				var matrix = i == 0 ? upper : i == 1 ? middle : lower;
				foreach (var vertex in legSurface[leg][i])
					if (matrix.MultiplyPoint3x4(vertex).y < soleFloors[leg] + 0.002f)
						return false;
			}
			return true;
        }
        /// <summary>
        /// Returns a closure that puts back the pitch bias, previous time and maximum adjustment as
        /// they are now; the array is cloned so later changes to pitchBias don't reach the
        /// snapshot.
        /// </summary>
        public System.Action SaveState() {
			var pitch = (float[])pitchBias.Clone(); var time = previousTime; var maximum = MaximumLegPitchAdjustment;
			return () => { Array.Copy(pitch, pitchBias, pitch.Length); previousTime = time; MaximumLegPitchAdjustment = maximum; };
		}
		public ObruchnikCombatPoseRig(ObruchnikCombatPoseBank bank, Obruchnik.Technical.ObruchnikTerrainRig rig) {
			// bank.Bind yields the bone transforms that Sample later writes into.
			this.bank = bank; this.rig = rig; bones = bank.Bind(rig.transform);
			authored = new Matrix4x4[rig.nodes.Length]; bindingForNode = new int[rig.nodes.Length];
			// Copies i into node so each lambda captures its own value.
			for (int i = 0; i < bindingForNode.Length; i++) { int node = i; bindingForNode[i] = Array.FindIndex(rig.bindings, b => b.node == node); }
		}
		/// <summary>
		/// Samples the bank at time, rebuilds authored, lets the caller edit it, then calls
		/// PoseAuthored with the current pitch bias and, once leg surfaces exist, the AboveSole
		/// test. The rig settings it changes are put back in finally, so a throw from PoseAuthored
		/// leaves no bias or predicate behind.
		/// </summary>
		public bool Present(float time, Vector3[] feet, Quaternion[] soles, out string reason, Action<Matrix4x4[]> adjustAuthored = null) {
			bank.Sample(bones, time);
			// Maps world space into the rig's native frame, the space the authored matrices use.
			var inverse = (rig.transform.localToWorldMatrix * rig.nativeToLocal).inverse;
			for (int i = 0; i < authored.Length; i++) {
				int binding = bindingForNode[i];
				if (binding >= 0) {
					var item = rig.bindings[binding];
					// Bone world matrix taken into native space, with the binding offset removed
					// to get the node's own frame.
					authored[i] = inverse * item.bone.localToWorldMatrix * item.offset.inverse;
				}
				else {
					var node = rig.nodes[i];
					// Degrees per radian; node euler angles are stored in radians.
					var deg = 57.29578f;
					var euler = node.euler;
					// Applied to a vector, the X turn happens first, then Y, then Z.
					var rotation = Quaternion.AngleAxis(euler.z * deg, Vector3.forward) * Quaternion.AngleAxis(euler.y * deg, Vector3.up) * Quaternion.AngleAxis(euler.x * deg, Vector3.right);
					var local = Matrix4x4.TRS(node.position, rotation, Vector3.one);
					// Needs a parent index lower than the child so its matrix is already filled in
					// this pass; roots use their local matrix as is.
					authored[i] = node.parent < 0 ? local : authored[node.parent] * local;
				}
			}
			if (adjustAuthored != null)
				adjustAuthored(authored);
			// rig.authoredUpperPitchOffset must hold at least four entries.
			Array.Copy(pitchBias, rig.authoredUpperPitchOffset, 4);
			rig.PreferAuthoredPitch = true;
			// Keeps the caller's refinement and clearance settings to restore after posing.
			var refine = rig.RefineAuthoredPitch;
			rig.RefineAuthoredPitch = true;
			var clearance = rig.AuthoredLegClearance;
			if (legSurface != null) {
				for (int leg = 0; leg < 4; leg++) {
					// The floor starts at the foot point and drops to the lowest rotated sole
					// offset; foot y 0.3 with an offset reaching 0.05 lower gives 0.25.
					soleFloors[leg] = feet[leg].y;
					foreach (var offset in rig.legs[leg].soleOffsets)
						soleFloors[leg] = Mathf.Min(soleFloors[leg], (feet[leg] + soles[leg] * offset).y);
				}
				// Only set once CaptureLegSurfaces has run, since AboveSole reads legSurface.
				rig.AuthoredLegClearance = AboveSole;
			}
			try {
				return rig.PoseAuthored(authored, feet, soles, true, out reason, true, false);
			}
			finally {
				rig.AuthoredLegClearance = clearance;
				rig.RefineAuthoredPitch = refine;
				Array.Clear(rig.authoredUpperPitchOffset, 0, 4);
			}
        }
        /// <summary>
        /// Synchronous form with no query hook.
        /// </summary>
        public bool PresentIntrinsic(float time, Vector3[] feet, Quaternion[] soles, Obruchnik.Technical.ObruchnikTerrainSkinGuard guard, out string reason) =>
			PresentIntrinsic(time, feet, soles, guard, out reason, null);
		/// <summary>
		/// Drains PrepareIntrinsic in one go; result and failure come from the completion callback,
		/// which each normal exit of the iterator calls before ending.
		/// </summary>
		public bool PresentIntrinsic(float time, Vector3[] feet, Quaternion[] soles, Obruchnik.Technical.ObruchnikTerrainSkinGuard guard, out string reason, Action prepareQueries) {
			var result = false;
			string failure = null;
			var steps = PrepareIntrinsic(time, feet, soles, guard, prepareQueries,
				(ok, note) => { result = ok; failure = note; });
			while (steps.MoveNext()) { }
			reason = failure;
			return result;
		}
        /// <summary>
        /// Iterator form: yields true after poses so a caller can spread the pitch search over
        /// frames, and reports the outcome only through completed. The guard's terrain mask is
        /// zeroed for the whole run and restored in finally, also when the iterator is disposed
        /// early.
        /// </summary>
        internal System.Collections.Generic.IEnumerator<bool> PrepareIntrinsic(float time, Vector3[] feet, Quaternion[] soles, Obruchnik.Technical.ObruchnikTerrainSkinGuard guard,
                                                                                Action prepareQueries, Action<bool, string> completed, Action<Matrix4x4[]> adjustAuthored = null) {
            string reason = null; CaptureLegSurfaces(guard);
            // Time going backwards gives 0 and long gaps are capped at 0.05, so one call moves a
            // bias by at most 2.25.
            float delta = Mathf.Clamp(time - previousTime, 0f, 0.05f); previousTime = time;
            // Outside the 8.27 to 14.73 window each leg's bias decays toward zero at 45 per unit
            // of time; inside it the bias is kept.
            if (time < 8.27f || time > 14.73f) for (int leg = 0; leg < 4; leg++) pitchBias[leg] = Mathf.MoveTowards(pitchBias[leg], 0f, delta * 45f);
            var mask = guard.terrainMask; guard.terrainMask = 0;
            try {
                // A failed first pose leaves nothing to adjust, so the run ends with that reason.
                if (!Present(time, feet, soles, out reason, adjustAuthored)) { completed(false, reason); yield break; }
                // prepareQueries runs before the first yield so later checks see the new pose.
                prepareQueries?.Invoke(); yield return true;
                // When guard.Clear(0f) and the rib self-check with -1 both pass, it completes at
                // once without changing any bias.
                if (guard.Clear(0f) && guard.RibSelfClearance(-1, 0.001f)) { completed(true, null); yield break; }
                for (int leg = 0; leg < 4; leg++) if (!guard.RibSelfClearance(leg, 0.001f)) {
                    var original = pitchBias[leg];
                    bool found = false;
                    for (int trial = 1; trial <= 24; trial++) {
                        // Candidates fan out around the original in 0.5 steps, alternating sides:
                        // +0.5, -0.5, +1, -1, up to -6 on trial 24. With original 2, trial 17
                        // gives 6.5 and is skipped, so only values within ±6 are posed.
                        float candidate = original + (trial % 2 == 1 ? 1f : -1f) * ((trial + 1) / 2) * 0.5f;
                        if (Mathf.Abs(candidate) > 6f) continue;
                        pitchBias[leg] = candidate;
                        // A candidate must pose, pass the leg's rib self-check and clear the leg
                        // itself.
                        bool fit = Present(time, feet, soles, out reason, adjustAuthored) && guard.RibSelfClearance(leg, 0.001f) && guard.ClearLeg(leg);
                        yield return true;
                        // The yield comes before this test, so every posed trial costs one slice.
                        if (!fit) continue;
                        found = true; MaximumLegPitchAdjustment = Mathf.Max(MaximumLegPitchAdjustment, Mathf.Abs(candidate)); break;
                    }
                    if (!found) {
                        // On failure the original bias is posed again so the rig is left as before
                        // the search, and the guard's last failure becomes the reason.
                        pitchBias[leg] = original; Present(time, feet, soles, out reason, adjustAuthored);
                        reason = guard.LastFailure; completed(false, reason); yield break;
                    }
                }
                // Legs are fixed one at a time, so a final pass with guard.Clear(0f) and
                // RibSelfClearance(-1) checks them together.
                bool valid = guard.Clear(0f) && guard.RibSelfClearance(-1, 0.001f);
                reason = valid ? null : guard.LastFailure; completed(valid, reason);
            } finally { guard.terrainMask = mask; }
        }
        /// <summary>
        /// Same search as PrepareIntrinsic but synchronous, with the terrain mask left on for the
        /// rib tests; only a candidate's whole-body Clear runs with the mask zeroed, restored in
        /// finally.
        /// </summary>
        public bool ClearWorldLegs(float time, Vector3[] feet, Quaternion[] soles, Obruchnik.Technical.ObruchnikTerrainSkinGuard guard, out string reason) {
			reason = null;
			// Returns without posing anything when the current pose already clears.
			if (guard.Clear()) return true;
			for (int leg = 0; leg < 4; leg++)
				if (!guard.RibClear(leg)) {
					var original = pitchBias[leg];
					bool found = false;
					for (int trial = 1; trial <= 24; trial++) {
						float candidate = original + (trial % 2 == 1 ? 1f : -1f) * ((trial + 1) / 2) * 0.5f;
						if (Mathf.Abs(candidate) > 6f) continue;
						pitchBias[leg] = candidate;
						// Skips candidates that fail to pose or still fail the rib clear or rib
						// self-clear test for this leg.
						if (!Present(time, feet, soles, out reason) || !guard.RibClear(leg) || !guard.RibSelfClear(leg)) continue;
						var mask = guard.terrainMask; guard.terrainMask = 0;
						bool clear;
						try { clear = guard.Clear(); }
						finally { guard.terrainMask = mask; }
						if (!clear) continue;
						found = true; MaximumLegPitchAdjustment = Mathf.Max(MaximumLegPitchAdjustment, Mathf.Abs(candidate)); break;
					}
					// Puts back the original bias and pose before reporting the failure.
					if (!found) { pitchBias[leg] = original; Present(time, feet, soles, out reason); reason = guard.LastFailure; return false; }
				}
			bool valid = guard.Clear();
			reason = valid ? null : guard.LastFailure; return valid;
        }
	}
	/// <summary>
	/// Keeps a mesh collider's starting local scale and position so its height can be rescaled many
	/// times from the same base.
	/// </summary>
	public sealed class ObruchnikCombatProtectedVolume {
		private readonly MeshCollider collider;
		private readonly Vector3 scale, position, localBottom;
		public ObruchnikCombatProtectedVolume(MeshCollider collider) {
			this.collider = collider; scale = collider.transform.localScale; position = collider.transform.localPosition;
			// Bottom centre of the mesh bounds in mesh space, used as the fixed anchor.
			localBottom = new Vector3(0f, collider.sharedMesh.bounds.min.y, 0f);
        }
		/// <summary>
		/// Clamps height to 0.5..1.7, resets to the stored transform, scales local y by height /
		/// 1.7, then shifts the transform so the anchor lands back at its old world point. Height
		/// 0.85 halves the y scale while the bottom stays put.
		/// </summary>
		public void SetHeight(float height) {
			height = Mathf.Clamp(height, 0.5f, 1.7f);
			var t = collider.transform;
			t.localScale = scale;
			t.localPosition = position;
			var bottom = t.TransformPoint(localBottom);
			var value = scale; value.y *= height / 1.7f;
			t.localScale = value;
			t.position += bottom - t.TransformPoint(localBottom);
		}
		public void Restore() { collider.transform.localScale = scale; collider.transform.localPosition = position; }
	}
	/// <summary>
	/// Stepwise preparation and world preview of one combat phase between start and end, acting on
	/// the query rig only while its lease matches the query generation.
	/// </summary>
	public sealed class ObruchnikCombatPreparedPhase : IDisposable {
		private readonly ObruchnikCombatQueryRig query;
		private readonly ObruchnikCombatCycle cycle;
		/// <summary>
		/// Cycle stamp at construction; Ready fails once the cycle's stamp differs.
		/// </summary>
		private readonly CombatStamp stamp;
		/// <summary>
		/// Generation returned by ResetPresenter; stays 0 when construction fails validation.
		/// </summary>
		private readonly int lease;
		private readonly bool automaticPath;
		/// <summary>
		/// Identities of players met during preview, reported only once Checked.
		/// </summary>
		private readonly HashSet<int> targets = new HashSet<int>();
		/// <summary>
		/// One snapshot per accepted time, with times holding the matching clip time; segments are
		/// consecutive pairs.
		/// </summary>
		private readonly List<Pose> poses = new List<Pose>();
		private readonly List<float> times = new List<float>();
		private readonly float start, end;
		/// <summary>
		/// at is the last accepted time, step the current stride and candidate the time being
		/// posed.
		/// </summary>
		private float at, step, candidate;
		/// <summary>
		/// Index of the first segment not yet previewed.
		/// </summary>
		private int previewAt;
		/// <summary>
		/// posePending marks a BeginPose still advancing across calls; initialPending marks that
		/// the pose in flight is the first one at start.
		/// </summary>
		private bool disposed, posePending, initialPending;
		public bool SawTarget(int id) => State == CombatPreparation.Checked && targets.Contains(id);
		public CombatPreparation State { get; private set; }
		public CombatPhase Phase { get; }
		public string LastFailure { get; private set; }
		public int PreviewRefinements { get; private set; }
		public int PreviewCoveredSegments => State == CombatPreparation.Checked ? poses.Count - 1 : previewAt;
		public int Checks { get; private set; }
		public int Queries { get; private set; }
		public int PreviewChecks { get; private set; }
		public int Calls { get; private set; }
		public double MaximumCallMilliseconds { get; private set; }
		public double TotalMilliseconds { get; private set; }
		public int Segments => State == CombatPreparation.Prepared || State == CombatPreparation.Previewing || State == CombatPreparation.Checked ? poses.Count - 1 : 0;
		public ObruchnikCombatPreparedPhase(ObruchnikCombatQueryRig query, ObruchnikCombatCycle cycle, CombatPhase phase, float start, float end, bool automaticPath = false) {
			this.automaticPath = automaticPath;
			this.query = query ?? throw new ArgumentNullException(nameof(query));
			this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
			stamp = cycle.Stamp;
			// The default stride is a sixteenth of the span; 0 to 1.6 gives 0.1.
			Phase = phase; this.start = at = start; this.end = end; step = (end - start) / 16f;
			// Rejects bad requests, spans over about two seconds and out-of-range phases; the
			// phase enum is compared as numbers, up to three past RetractRight.
			if (!Ready || cycle.Intent.MovingHigh || !Finite(start) || !Finite(end) || start < 0f || end <= start || end - start > 2.001f ||
				phase < CombatPhase.Prepare || phase > CombatPhase.RetractRight + 3) { Fail("invalid-preparation-request:" + query.InvalidReason); return; }
			// Taking the lease makes this phase the query's owner; a later ResetPresenter changes
			// Generation and OwnsQuery turns false.
			lease = query.ResetPresenter(automaticPath); query.ConfigurePhase(phase, start, end);
        }
        private static bool Finite(float n) => !float.IsNaN(n) && !float.IsInfinity(n);
		/// <summary>
		/// Checked at the start of each Step and PreviewWorld, so a change in authority, cycle,
		/// stamp or game state rejects the phase.
		/// </summary>
		private bool Ready => !disposed && query.Valid && SemiFunc.IsMasterClientOrSingleplayer() && stamp.Life > 0 && stamp.Cycle > 0 && stamp.Equals(cycle.Stamp) &&
			(cycle.Running || cycle.Phase == CombatPhase.SafeReturn) && GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;
		private bool OwnsQuery => lease == query.Generation;
		/// <summary>
		/// Any failure clears all gathered data and ends in Rejected; the pending pose is cancelled
		/// only if this phase still owns the query.
		/// </summary>
		private void Fail(string reason) { if (OwnsQuery) query.CancelPose(); posePending = false; LastFailure = reason; poses.Clear(); times.Clear(); targets.Clear(); State = CombatPreparation.Rejected; }
		/// <summary>
		/// Throws unless at least one segment exists; frame itself is not range-checked here.
		/// </summary>
		public float TimeAt(int frame) { if (Segments < 1) throw new InvalidOperationException("No complete prepared path"); return times[frame]; }
		/// <summary>
		/// Copies a checked frame onto the live rig. It needs matching placement, waived in
		/// SafeReturn when safeReturn is set, and a cycle in this phase or SafeReturn; otherwise it
		/// returns false with nothing applied.
		/// </summary>
		public bool StageCandidate(int frame, bool safeReturn = false) {
			if (State != CombatPreparation.Checked || !Ready || (!query.PlacementMatches && !(safeReturn && cycle.Phase == CombatPhase.SafeReturn)) ||
				(cycle.Phase != Phase && cycle.Phase != CombatPhase.SafeReturn) || frame < 0 || frame >= poses.Count) return false;
			poses[frame].Apply(query, true); return true;
		}
		/// <summary>
		/// One time slice of preparation: warms the query, records the entry pose, then advances
		/// the adaptive time walk, each accepted candidate adding a snapshot. Reaching end moves to
		/// Prepared. Exceptions reject the phase and rethrow; timing stats update in finally.
		/// </summary>
		public CombatPreparation Step(double milliseconds = 3, int maximumChecks = 8) {
			var clock = Stopwatch.StartNew(); Calls++;
			try {
				if (State == CombatPreparation.Rejected || State == CombatPreparation.Disposed) return State;
				if (!Ready) { Fail("preparation-life-geometry-authority-or-lifecycle:" + query.InvalidReason); return State; }
				if (State == CombatPreparation.Checked) return State;
				if (!OwnsQuery) { Fail("query-preparation-owner-changed"); return State; }
				if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds <= 0 || milliseconds > 20 ||
					maximumChecks < 1 || maximumChecks > 64) { Fail("invalid-slice-budget"); return State; }
				// Warm-up uses the whole slice and returns without posing, even if it finishes
				// early.
				if (!query.Warm) {
					for (int i = 0; i < maximumChecks; i++) {
						query.WarmOne();
						if (query.Warm || clock.Elapsed.TotalMilliseconds >= milliseconds) break;
                    }
					return State;
				}
				if (State != CombatPreparation.Preparing) return State;
				// When the query starts from an entry pose, that pose is stored as the start frame
				// and the slice ends.
				if (poses.Count == 0 && query.EntryStart) { query.RestoreEntry(); poses.Add(new Pose(query)); times.Add(start); return State; }
				var from = new ObruchnikWorldFrame();
				for (int guard = 0; guard < maximumChecks; guard++) {
					if (!posePending) {
						initialPending = poses.Count == 0;
						// Before each new candidate the last snapshot is put back on the query rig
						// so posing starts from it; total work is capped at 2048 checks and 200000
						// queries.
						if (!initialPending) { if (++Checks > 2048 || Queries >= 200000) { Fail("preparation-work-budget"); break; } poses[poses.Count - 1].Apply(query, false); }
						// The candidate stops at end, so the last step may be shorter.
						candidate = initialPending ? start : Mathf.Min(end, at + step);
						// If at + step rounds to at, the walk can't advance and fails.
						if (!initialPending && candidate <= at) { Fail("preparation-resolution"); break; }
						// With an entry end pose, the final candidate restores that pose instead
						// of solving it.
						if (query.EntryEnd && candidate >= end) { query.RestoreEntry(); posePending = false; }
						else { query.BeginPose(candidate); posePending = true; }
                    }
					var entryEnd = query.EntryEnd && candidate >= end;
					// Until AdvancePose reports the pose in flight finished, the loop keeps
					// spending iterations and slices on it.
					if (entryEnd || query.AdvancePose()) {
						posePending = false;
						if (!entryEnd && !query.PoseSucceeded) { Fail("prepared-pose-rejected:" + query.LastPoseFailure + ":clip=" + candidate); break; }
						if (initialPending) { poses.Add(new Pose(query)); times.Add(start); }
						else {
							var motion = poses[poses.Count - 1].Motion;
							var goal = ObruchnikMotionFrame.Capture(query.Skin);
							// Largest rotation allowed per shape between snapshots: 2 degrees on
							// automatic paths, but 3 otherwise and for the first segment after an
							// entry start.
							var angularLimit = automaticPath && (!query.EntryStart || poses.Count != 1) ? 2f : 3f;
							MeshCollider rejectedShape = null;
							bool angular = true;
							foreach (var shape in query.Skin.skin) {
								var angle = Quaternion.Angle(motion.Pose(shape).Rotation, goal.Pose(shape).Rotation);
								if (angle <= angularLimit) continue;
								rejectedShape = shape; angular = false; break;
							}
							// Sweeps from the last snapshot to the new pose with a
							// default-constructed world frame; world contacts are checked later in
							// PreviewWorld.
							bool accepted = angular && query.Guard.Check(motion, goal, from, from, Phase, 20000, _ => true);
							Queries += angular ? query.Guard.Queries : 0;
							if (!accepted) {
								// Once the stride is at or below 1/15360, the phase fails, naming
								// either the guard failure or the shape and angle that broke the
								// limit.
								if (step <= 1f / 256f / 60f) { Fail((angular ? query.Guard.LastFailure : "prepared-angular-resolution:" + rejectedShape.name + ":" + Quaternion.Angle(motion.Pose(rejectedShape).Rotation, goal.Pose(rejectedShape).Rotation)) + ":clip=" + at + "->" + candidate); break; }
								// A rejected step halves and retries from the same at on the next
								// iteration.
								step *= 0.5f;
							}
							else {
								at = candidate; poses.Add(new Pose(query)); times.Add(at);
								// Success grows the stride by half, capped at the default: 0.1
								// halves to 0.05, then grows to 0.075, then 0.1125 capped to 0.1.
								step = Mathf.Min((end - start) / 16f, step * 1.5f);
								if (at >= end) { State = CombatPreparation.Prepared; break; }
							}
						}
                	}
					if (clock.Elapsed.TotalMilliseconds >= milliseconds) break;
				}
				return State;
			} catch { Fail("preparation-exception"); throw; }
			finally {
				clock.Stop(); MaximumCallMilliseconds = Math.Max(MaximumCallMilliseconds, clock.Elapsed.TotalMilliseconds); TotalMilliseconds += clock.Elapsed.TotalMilliseconds;
            }
        }
        /// <summary>
        /// Replays each stored segment against the world with the actor's terrain mask and gathers
        /// player contacts. An uncertain result on a segment longer than the minimum stride cuts
        /// the path after it and returns to Preparing with half that segment as stride, at most 64
        /// times; other failures reject. Passing the last segment moves to Checked.
        /// </summary>
        public CombatPreparation PreviewWorld(double milliseconds = 3, int maximumChecks = 8) {
			var clock = Stopwatch.StartNew(); Calls++;
			var mask = query.Skin.terrainMask;
			try {
				if (State != CombatPreparation.Prepared && State != CombatPreparation.Previewing) return State;
				if (!Ready || !OwnsQuery) { Fail("preview-life-geometry-authority-or-owner"); return State; }
				if (double.IsNaN(milliseconds) || double.IsInfinity(milliseconds) || milliseconds <= 0 || milliseconds > 20 || maximumChecks < 1 || maximumChecks > 64) { Fail("invalid-preview-budget"); return State; }
				State = CombatPreparation.Previewing; query.Skin.terrainMask = query.Actor.poses.walker.guard.terrainMask;
				var from = ObruchnikWorldFrame.Capture(query.Skin, query.Actor.poses.body);
				// Static world index built once per call from the captured world frame.
				var staticFrame = new ObruchnikStaticWorldIndex(query.Skin, query.Actor.poses.body, from);
				for (int guard = 0; guard < maximumChecks; guard++) {
					if (Queries >= 200000 || PreviewChecks >= 4096) { Fail("preview-work-budget"); break; }
					// The next snapshot is applied so the query rig stands at the segment's goal.
					poses[previewAt + 1].Apply(query, false);
					var motion = poses[previewAt].Motion; var goal = poses[previewAt + 1].Motion;
					PreviewChecks++;
					// Players already hit with lowering contact in this cycle are left out of the
					// check.
					var accepted = query.Guard.CheckIndexed(motion, goal, staticFrame, automaticPath && Phase == CombatPhase.RetractLeft ? CombatPhase.RetractLeft
						: automaticPath && Phase == CombatPhase.RetractRight ? CombatPhase.RetractRight : Phase, 20000, player => !cycle.HasHit(stamp, ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), player.photonView.ViewID), CombatHitPhase.LoweringContact), automaticPath);
					Queries += query.Guard.Queries;
					if (!accepted) {
						var failure = query.Guard.LastFailure; var segment = times[previewAt + 1] - times[previewAt];
						if (failure != null && failure.EndsWith(":Uncertain", StringComparison.Ordinal) && segment > 1f / 256f / 60f && PreviewRefinements < 64) {
							at = times[previewAt]; step = segment * .5f; poses.RemoveRange(previewAt + 1, poses.Count - previewAt - 1); times.RemoveRange(previewAt + 1, times.Count - previewAt - 1);
							poses[previewAt].Apply(query, false); PreviewRefinements++; State = CombatPreparation.Preparing; break;
						}
						Fail(failure); break;
					}
					// Contacts come from the accepted check; each player's identity is recorded
					// for SawTarget.
					foreach (var contact in query.Guard.Contacts) {
						var player = ObruchnikDamageBoundary.Player(contact.PlayerBody);
						if (player) targets.Add(ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), player.photonView.ViewID));
					}
					previewAt++;
					if (previewAt == poses.Count - 1) { State = CombatPreparation.Checked; break; }
					if (clock.Elapsed.TotalMilliseconds >= milliseconds) break;
				}
				return State;
			} catch { Fail("preview-exception"); throw; }
			finally {
				query.Skin.terrainMask = mask; clock.Stop(); MaximumCallMilliseconds = Math.Max(MaximumCallMilliseconds, clock.Elapsed.TotalMilliseconds); TotalMilliseconds += clock.Elapsed.TotalMilliseconds;
			}
		}
		/// <summary>
		/// Repeat calls do nothing; the pending pose is cancelled only while this phase still holds
		/// the lease.
		/// </summary>
		public void Dispose() {
			if (disposed) return; disposed = true; if (OwnsQuery) query.CancelPose(); poses.Clear(); times.Clear(); State = CombatPreparation.Disposed;
        }
        /// <summary>
        /// Snapshot of one prepared frame: local transforms of the query bones plus the protected
        /// volume, their live counterparts, the rig's native world matrices, the motion frame and
        /// the owner's SaveState restorer.
        /// </summary>
        private sealed class Pose {
			private readonly Transform[] query;
			private readonly Transform[] live;
			private readonly Vector3[] p;
			private readonly Vector3[] s;
			private readonly Quaternion[] q;
			private readonly Matrix4x4[] native;
			public readonly ObruchnikMotionFrame Motion;
			public readonly Action State;
			public Pose(ObruchnikCombatQueryRig owner) {
				query = new Transform[owner.Bones.Length + 1];
				Array.Copy(owner.Bones, query, owner.Bones.Length);
				query[query.Length - 1] = owner.Skin.protectedVolume.transform;
				live = new Transform[query.Length]; p = new Vector3[query.Length]; s = new Vector3[query.Length]; q = new Quaternion[query.Length];
				for (int i = 0; i < query.Length; i++) { live[i] = owner.Live(query[i]); p[i] = query[i].localPosition; q[i] = query[i].localRotation; s[i] = query[i].localScale; }
				native = (Matrix4x4[])owner.Rig.NativeWorld.Clone(); Motion = ObruchnikMotionFrame.Capture(owner.Skin); State = owner.SaveState();
            }
            /// <summary>
            /// Writes the stored transforms onto either the live or the query transforms and copies
            /// the native matrices into the matching rig. Only the query path runs the saved
            /// restorer. SyncTransforms makes physics queries see the new transforms at once.
            /// </summary>
            public void Apply(ObruchnikCombatQueryRig owner, bool toLive) {
				var targets = toLive ? live : query;
				for (int i = 0; i < targets.Length; i++) {
					if (!targets[i]) throw new InvalidOperationException("Prepared transform destroyed");
					targets[i].localPosition = p[i]; targets[i].localRotation = q[i]; targets[i].localScale = s[i];
				}
				var rig = toLive ? owner.Actor.poses.rig.source : owner.Rig;
				Array.Copy(native, rig.NativeWorld, native.Length);
				if (!toLive) State();
				Physics.SyncTransforms();
			}
		}
	}
}
