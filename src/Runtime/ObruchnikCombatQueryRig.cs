/*
 * Builds a hidden copy of an actor's transform hierarchy, terrain rig and protective skin
 * colliders at the actor's current pose, and runs combat pose jobs on that copy. The constructor
 * snapshots the placement, the feet, the per-node native matrices and the bone locals.
 * `InvalidReason` and `PlacementFailure` compare the copy and the live actor against those
 * snapshots. Callers warm shapes with `WarmOne` until `Warm`, set a phase with `ConfigurePhase`,
 * then call `BeginPose` and step it with `AdvancePose` until it returns true. `PoseSucceeded` and
 * `LastPoseFailure` report the outcome. `RestoreEntry`, `ResetPresenter` and `CancelPose` abandon
 * a job in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

// One isolated copy of the authored robot mesh and terrain rig.
public sealed partial class ObruchnikCombatQueryRig : IDisposable {
	public readonly ObruchnikGameAdapter Actor;
	public readonly GameObject Root;
	public readonly ObruchnikTerrainRig Rig;
	public readonly ObruchnikTerrainSkinGuard Skin;
	public readonly Transform[] Bones;
	internal readonly ObruchnikMotionGuard Guard;
	/// <summary>
	/// Parallel arrays: `warmShapes[i]` is the trigger copy of `originalShapes[i]`, both filled
	/// from the Values and Keys of one dictionary, so they enumerate in the same order.
	/// </summary>
	private readonly MeshCollider[] warmShapes, originalShapes;
	private readonly int[] shapeIds;
	private readonly Vector3[] boneScales;
	/// <summary>
	/// Number of shapes warmed so far, and the index of the next one `WarmOne` handles.
	/// </summary>
	private int warm;
	private bool disposed;
	private readonly Vector3 anchor;
	private readonly Vector3 anchorScale;
	private readonly Quaternion heading;
	/// <summary>
	/// Maps each cloned transform back to the actor transform it was copied from; `Live` reads it.
	/// </summary>
	private readonly Dictionary<Transform, Transform> liveForQuery = [];
	/// <summary>
	/// World position and rotation of the actor's four feet when the copy was made; pose jobs and
	/// `PlacementFailure` use them.
	/// </summary>
	private readonly Vector3[] feet = new Vector3[4];
	private readonly Quaternion[] soles = new Quaternion[4];
	private readonly ObruchnikCombatProtectedVolume volume;
	private readonly Transform carrier;
	/// <summary>
	/// Carrier height above the anchor after the bank is sampled at time 0; `BeginPose` measures
	/// body drop against it.
	/// </summary>
	private readonly float high;
	private IEnumerator<bool> poseJob;
	private readonly ObruchnikCombatPoseBank poseBank;
	private ObruchnikCombatPoseRig presenter;
	private readonly bool blendEntry;
	private readonly Vector3[] entryPositions;
	private readonly Quaternion[] entryRotations;
	private readonly Matrix4x4[] entryNative;
	private readonly Matrix4x4[] entryLocal;
	private readonly Matrix4x4[] blendLocal;
	private readonly Vector3 entryVolumePosition, entryVolumeScale;
	internal int Generation { get; private set; }
	internal bool PoseSucceeded { get; private set; }
	private CombatPhase configuredPhase;
	private float phaseStart, phaseEnd;
	internal bool EntryStart => blendEntry && configuredPhase == CombatPhase.Prepare;
	internal bool EntryEnd => blendEntry && configuredPhase == CombatPhase.Rise;
	private readonly bool low;
	private readonly bool dropOnly;
	private readonly int[] entryBindings;
	private readonly Vector3[] entryScales;
	private readonly Quaternion entryVolumeRotation;
	private readonly float entryCarrierHeight;
	/// <summary>
	/// Front-arm skin transforms paired with their mesh vertices in local space, read once so floor
	/// checks avoid fetching the meshes again.
	/// </summary>
	private readonly (Transform, Vector3[])[] dropArmSurfaces;
	private readonly float dropFloorHeight;
	/// <summary>
	/// Cached drop target pose; it stays null until a drop fit succeeds, so a failed fit is retried
	/// on the next call.
	/// </summary>
	private Vector3[] dropPositions;
	private Quaternion[] dropRotations;
	private float dropClearance;
	public double ConstructionMilliseconds { get; }
	public string LastPoseFailure { get; private set; }
	public bool Warm => warm == warmShapes.Length;
	public int WarmedShapes => warm;
	public bool Valid => InvalidReason is null;
        public string InvalidReason
        {
            get
            {
                // Checks run in order and the first failure's tag is returned; null means the copy
                // still matches its snapshot.
                if (disposed || !Root) return "query-disposed";
                if (!Actor || !Actor.Initialized || Actor.Dead || !Actor.gameObject.activeInHierarchy || Actor.poses.State != PhysicalPoseState.Ready) return "actor-not-ready";
                if (!Root.transform.position.Equals(anchor)) return "query-anchor-position";
                var queryRotation = Root.transform.rotation;
                // `q` and `-q` are the same rotation, so the smaller of `|q-h|` and `|q+h|` is
                // compared with the tolerance.
                if (Mathf.Min(new Vector4(queryRotation.x - heading.x, queryRotation.y - heading.y, queryRotation.z - heading.z, queryRotation.w - heading.w).magnitude,
                        new Vector4(queryRotation.x + heading.x, queryRotation.y + heading.y, queryRotation.z + heading.z, queryRotation.w + heading.w).magnitude) > 0.000001f)
                    return "query-anchor-rotation";
                // A squared tolerance of 1e-12 equals a distance of 1e-6, and it is applied to the
                // live actor's world scale.
                if (!Root.transform.localScale.Equals(anchorScale) || (Actor.transform.lossyScale - anchorScale).sqrMagnitude > 0.000000000001f) return "query-anchor-scale";
                // Both the clone bone and its live counterpart must keep the scale recorded when
                // the copy was built.
                for (int i = 0; i < Bones.Length; i++)
                    if (!Bones[i] || !Live(Bones[i]) || (Bones[i].localScale - boneScales[i]).sqrMagnitude > 0.000000000001f || (Live(Bones[i]).localScale - boneScales[i]).sqrMagnitude > 0.000000000001f)
                        return "query-bone-scale:" + i;
                for (int i = 0; i < warmShapes.Length; i++)
                {
                    if (!warmShapes[i] || !originalShapes[i]) return "query-missing-shape:" + i;
                    if (!originalShapes[i].enabled || !originalShapes[i].gameObject.activeInHierarchy) return "source-inactive-shape:" + originalShapes[i].name;
                    // Any change to a source or copied collider that alters its signature
                    // invalidates the query; the tag shows the convex and cooking settings of
                    // both.
                    if (ObruchnikWorldFrame.Signature(originalShapes[i]) != shapeIds[i] || ObruchnikWorldFrame.Signature(warmShapes[i]) != shapeIds[i])
                        return "query-shape-signature:" + originalShapes[i].name + ":" + originalShapes[i].convex + "/" + warmShapes[i].convex + ":" + originalShapes[i].cookingOptions + "/" + warmShapes[i].cookingOptions;
                }
                return null;
            }
        }
	internal string PlacementFailure {
		get {
			if (!Valid) return InvalidReason;
			Vector3 offset = Actor.transform.position - anchor;
			offset.y = 0;
			// Only horizontal drift counts: an offset of (0.03, any, 0.04) has squared length
			// 0.0025, which is not above 0.05², so it passes.
			if (offset.sqrMagnitude > .05f * .05f) return "root-displacement:" + offset.magnitude;
			if (Quaternion.Angle(Actor.transform.rotation, heading) > 5) return "root-heading";
			for (int leg = 0; leg < 4; leg++) {
				float distance = Vector3.Distance(Actor.poses.walker.feet[leg].position, feet[leg]);
				// Each live foot must stay within 0.005 units of the position recorded at
				// construction.
				if (distance > .005f) return "sole-displacement:" + leg + ":" + distance;
			}
			return null;
		}
	}
	public bool PlacementMatches => PlacementFailure is null;
	/// <summary>
	/// Blend weights toward the authored low pose, tried in order; 1 uses the authored pose without
	/// blending.
	/// </summary>
	private static readonly float[] dropDepths = [1, .95f, .9f, .8f, .7f, .6f, .5f, .4f];

	public ObruchnikCombatQueryRig(ObruchnikGameAdapter actor, ObruchnikCombatPoseBank bank, bool blendEntry = false, bool low = false, bool dropOnly = false) {
		var construction = Stopwatch.StartNew();
		Actor = actor ? actor : throw new ArgumentNullException(nameof(actor));
		poseBank = bank ?? throw new ArgumentNullException(nameof(bank));
		this.blendEntry = blendEntry;
		this.low = low;
		this.dropOnly = dropOnly;
		// The root is hidden and not saved; it is destroyed on a constructor failure or in
		// `Dispose`.
		Root = new GameObject("Obruchnik private combat queries") { hideFlags = HideFlags.HideAndDontSave };
		try {
		Dictionary<Transform, Transform> map = [];
		// Recursively mirrors the hierarchy, recording both directions of the mapping. Each
		// child's active flag is copied after its subtree is built.
		void Clone(Transform source, Transform target) {
			map.Add(source, target);
			liveForQuery.Add(target, source);
			target.gameObject.layer = 2;
			target.localPosition = source.localPosition;
			target.localRotation = source.localRotation;
			target.localScale = source.localScale;
			foreach (Transform child in source) {
				Transform copy = new GameObject(child.name).transform;
				copy.SetParent(target, false);
				Clone(child, copy);
				copy.gameObject.SetActive(child.gameObject.activeSelf);
			}
		}
		Clone(actor.transform, Root.transform);
		Root.transform.SetPositionAndRotation(actor.transform.position, actor.transform.rotation);
		// Root has no parent, so the actor's lossy scale becomes its local scale and the world
		// scale matches.
		Root.transform.localScale = actor.transform.lossyScale;
		anchor = Root.transform.position;
		heading = Root.transform.rotation;
		anchorScale = Root.transform.localScale;
		// Limbs are static query data; keep Rigidbody away from Unity's active
		// enter/exit graph which otherwise emits once query objects are dropped.
		Rigidbody simulation = Root.AddComponent<Rigidbody>();
		simulation.isKinematic = true;
		simulation.useGravity = false;
		simulation.detectCollisions = false;
		var source = actor.poses.rig.source;
		Rig = Root.AddComponent<ObruchnikTerrainRig>();
		Rig.nodes = (ObruchnikTerrainRig.Node[])source.nodes.Clone();
		Rig.bindings = [.. source.bindings.Select(b => new ObruchnikTerrainRig.Binding { node = b.node, bone = map[b.bone], offset = b.offset })];
		Rig.legs = (ObruchnikTerrainRig.Leg[])source.legs.Clone();
		Rig.nativeToLocal = source.nativeToLocal;
		Rig.rootNode = source.rootNode;
		Rig.bodyNode = source.bodyNode;
		Rig.lengths = source.lengths;
		Rig.bodyLift = source.bodyLift;
		Rig.preferredKnee = (float[])source.preferredKnee.Clone();
		Rig.environmentMask = default;
		Rig.armHintMask = default;
		Rig.Rest();
		// Rewrites every cloned transform from its source, which undoes any transform changes made
		// by `Rest`. It also copies the actor's local placement onto Root, hence the re-anchoring
		// after it.
		foreach (var pair in map) {
			pair.Value.localPosition = pair.Key.localPosition;
			pair.Value.localRotation = pair.Key.localRotation;
			pair.Value.localScale = pair.Key.localScale;
		}
		Root.transform.SetPositionAndRotation(anchor, heading);
		Root.transform.localScale = anchorScale;
		// The rig starts from the live rig's current native matrices rather than from its rest
		// state.
		Array.Copy(source.NativeWorld, Rig.NativeWorld, source.NativeWorld.Length);

		Dictionary<MeshCollider, MeshCollider> meshes = [];
		// Memoized, so a collider listed in several guard arrays gets a single convex trigger
		// copy.
		MeshCollider Copy(MeshCollider original) {
			if (meshes.TryGetValue(original, out MeshCollider copy)) return copy;
			Transform target = map[original.transform];
			copy = target.gameObject.AddComponent<MeshCollider>();
			copy.convex = true;
			copy.cookingOptions = original.cookingOptions;
			copy.sharedMesh = original.sharedMesh;
			copy.isTrigger = true;
			copy.enabled = original.enabled;
			meshes.Add(original, copy);
			return copy;
		}
		var protectedSource = actor.poses.walker.guard;
		Skin = Root.AddComponent<ObruchnikTerrainSkinGuard>();
		Skin.skin = [.. protectedSource.skin.Select(Copy)];
		Skin.selfA = protectedSource.selfA?.Select(Copy).ToArray();
		Skin.selfB = protectedSource.selfB?.Select(Copy).ToArray();
		Skin.protectedVolume = Copy(protectedSource.protectedVolume);
		Skin.terrainMask = default;
		Skin.calculatedBounds = true;
		Skin.ignoredBody = actor.poses.body;
		Bones = bank.Bind(Root.transform);
		presenter = new(bank, Rig);
		volume = new(Skin.protectedVolume);
		// The carrier is the bone bound to the body node; `First` throws when no binding exists.
		carrier = Rig.bindings.First(b => b.node == Rig.bodyNode).bone;
		entryPositions = [.. Bones.Select(b => b.localPosition)];
		entryRotations = [.. Bones.Select(b => b.localRotation)];
		entryVolumePosition = Skin.protectedVolume.transform.localPosition;
		entryVolumeScale = Skin.protectedVolume.transform.localScale;
		entryNative = new Matrix4x4[Rig.nodes.Length];
		entryLocal = new Matrix4x4[Rig.nodes.Length];
		blendLocal = new Matrix4x4[Rig.nodes.Length];
		// Maps rig native space to world; its inverse takes bone world matrices into native space.
		Matrix4x4 native = Root.transform.localToWorldMatrix * Rig.nativeToLocal;
		Matrix4x4 inverse = native.inverse;
		entryBindings = new int[Rig.nodes.Length];
		for (int n = 0; n < Rig.nodes.Length; n++) {
			int node = n;
			// Holds the binding index for each node, or -1, so drop poses can rebuild native
			// matrices without searching again.
			int i = entryBindings[n] = Array.FindIndex(Rig.bindings, b => b.node == node);
			if (i >= 0) {
				var b = Rig.bindings[i];
				// For a bound node, the native matrix is the bone's world matrix with the binding
				// offset removed.
				entryNative[n] = inverse * b.bone.localToWorldMatrix * b.offset.inverse;
			} else {
				var node2 = Rig.nodes[n];
				Vector3 angle = node2.euler;
				// Euler angles are in radians. The product Z*Y*X applies the X turn first. An
				// unbound node chains onto its parent's matrix, which requires each parent index
				// to be lower than its child's.
				Quaternion rotation = Quaternion.AngleAxis(angle.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(angle.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(angle.x * Mathf.Rad2Deg, Vector3.right);
				Matrix4x4 local = Matrix4x4.TRS(node2.position, rotation, Vector3.one);
				entryNative[n] = node2.parent < 0 ? local : entryNative[node2.parent] * local;
			}
			// The parent-relative form that `BlendEntry` interpolates against and drop poses chain
			// from.
			entryLocal[n] = Rig.nodes[n].parent < 0 ? entryNative[n] : entryNative[Rig.nodes[n].parent].inverse * entryNative[n];
		}
		entryScales = [.. Bones.Select(b => b.localScale)];
		entryVolumeRotation = Skin.protectedVolume.transform.localRotation;
		// Recorded before `bank.Sample` moves the bones; drop clearance is measured from this
		// height.
		entryCarrierHeight = carrier.position.y;
		for (int leg = 0; leg < 4; leg++) {
			feet[leg] = actor.poses.walker.feet[leg].position;
			soles[leg] = actor.poses.walker.feet[leg].rotation;
		}
		if (dropOnly) {
			dropArmSurfaces = [.. Skin.skin.Where(part => part.name.Contains("_Arm_Front", System.StringComparison.Ordinal)).Select(part => (part.transform, part.sharedMesh.vertices))];
			dropFloorHeight = anchor.y;
			// The floor starts at the anchor height and rises to the highest near-flat ground
			// (normal y ≥ 0.8) found from 0.12 above to 0.23 below any foot.
			foreach (var sole in feet) if (Physics.Raycast(sole + Vector3.up * .12f, Vector3.down, out RaycastHit hit, .35f, actor.poses.walker.groundMask, QueryTriggerInteraction.Ignore) && hit.normal.y >= .8f) dropFloorHeight = Mathf.Max(dropFloorHeight, hit.point.y);
		}

		// The entry locals were captured above, before this sample, so they hold the actor's pose
		// rather than the bank's.
		bank.Sample(Bones, 0);
		high = carrier.position.y - anchor.y;
		// The support mask is passed to the guard only for entry blending.
		Guard = new(Skin, blendEntry ? actor.poses.supportMask : default); warmShapes = [.. meshes.Values];
		originalShapes = [.. meshes.Keys];
		shapeIds = [.. originalShapes.Select(ObruchnikWorldFrame.Signature)];
		boneScales = [.. Bones.Select(b => b.localScale)];
		} catch {
			Guard?.Dispose();
			Root.SetActive(false);
			UnityEngine.Object.Destroy(Root);
			throw;
		} finally {
			construction.Stop();
			ConstructionMilliseconds = construction.Elapsed.TotalMilliseconds;
		}
	}

	/// <summary>
	/// Throws for any transform that does not belong to this copy.
	/// </summary>
	internal Transform Live(Transform query) => liveForQuery[query];
	/// <summary>
	/// Warms one shape per call, so the work can be spread over several calls; it throws while the
	/// query is invalid.
	/// </summary>
	internal void WarmOne() {
		if (!Valid) throw new InvalidOperationException("Query rig unavailable");
		if (Warm) return;
		Guard.Warm(warmShapes[warm]);
		Skin.WarmFitting(warmShapes[warm]);
		warm++;
	}
	/// <summary>
	/// Any running job is cancelled and the generation is bumped, letting callers tell results from
	/// an earlier configuration apart.
	/// </summary>
	internal int ResetPresenter(bool retainState = false) {
		CancelPose();
		if (!retainState) presenter = new(poseBank, Rig);
		return ++Generation;
	}

	internal void ConfigurePhase(CombatPhase phase, float start, float end) {
		configuredPhase = phase; phaseStart = start; phaseEnd = end;
	}

	internal struct EntryResidual { internal float BonePosition, BoneRotation, BoneScale, Native, VolumePosition, VolumeRotation, VolumeScale;
		/// <summary>
		/// Every component must be within its tolerance: 1e-5 for bone and native positions, 1e-6
		/// for the rest.
		/// </summary>
		internal bool Matches => BonePosition <= 1e-05f && BoneRotation <= 1e-06f && BoneScale <= 1e-06f && Native <= 1e-05f && VolumePosition <= 1e-06f && VolumeRotation <= 1e-06f && VolumeScale <= 1e-06f;
	}
	private static float QuaternionResidual(Quaternion a, Quaternion b) => Mathf.Min(new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w).magnitude, new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w).magnitude);
	/// <summary>
	/// Compares the live actor, not the copy, against the entry snapshot. It returns false outside
	/// drop mode, when the query is invalid, when node counts differ, or on a non-finite
	/// difference.
	/// </summary>
	internal bool ReadLiveEntryResidual(out EntryResidual residual) {
		residual = default;
		if (!dropOnly || !Valid) return false;
		for (int i = 0; i < Bones.Length; i++) {
			Transform b = Live(Bones[i]);
			residual.BonePosition = Mathf.Max(residual.BonePosition, (b.localPosition - entryPositions[i]).magnitude);
			residual.BoneRotation = Mathf.Max(residual.BoneRotation, QuaternionResidual(b.localRotation, entryRotations[i]));
			residual.BoneScale = Mathf.Max(residual.BoneScale, (b.localScale - entryScales[i]).magnitude);
		}
		var native = Actor.poses.rig.source.NativeWorld;
		if (native is null || native.Length != entryNative.Length) return false;
		for (int i = 0; i < native.Length; i++)
			for (int e = 0; e < 16; e++) {
				float delta = Mathf.Abs(native[i][e] - entryNative[i][e]);
				if (float.IsNaN(delta) || float.IsInfinity(delta)) return false;
				residual.Native = Mathf.Max(residual.Native, delta);
			}
		var volume = Actor.poses.walker.guard.protectedVolume.transform;
		residual.VolumePosition = (volume.localPosition - entryVolumePosition).magnitude;
		residual.VolumeRotation = QuaternionResidual(volume.localRotation, entryVolumeRotation);
		residual.VolumeScale = (volume.localScale - entryVolumeScale).magnitude;
		return true;
	}
	internal void RestoreEntry() { CancelPose(); WriteEntry(); }

	/// <summary>
	/// Restores bone positions and rotations, the volume's position and scale, and the native
	/// matrices. `SyncTransforms` makes the moved colliders visible to physics queries at once.
	/// </summary>
	private void WriteEntry() {
		for (int i = 0; i < Bones.Length; i++) {
			Bones[i].localPosition = entryPositions[i];
			Bones[i].localRotation = entryRotations[i];
		}
		Skin.protectedVolume.transform.localPosition = entryVolumePosition;
		Skin.protectedVolume.transform.localScale = entryVolumeScale;
		Array.Copy(entryNative, Rig.NativeWorld, entryNative.Length);
		Physics.SyncTransforms();
	}

	private void MixEntry(Matrix4x4[] authored, float time) {
		// With a phase from 2 to 4 and time 3, blend is 0.5. In Prepare at time 4 it reaches 1 and
		// the authored pose is left as is; in Rise it is inverted, so time 4 gives 0, the full
		// entry pose.
		float blend = Mathf.Clamp01((time - phaseStart) / (phaseEnd - phaseStart));
		if (EntryEnd) blend = 1 - blend;
		if (blend >= 1) return;
		BlendEntry(authored, blend);
	}

	private void BlendEntry(Matrix4x4[] authored, float alpha) {
		// Each node is first converted to parent-relative form, then translation and rotation are
		// interpolated from the entry locals. The chain is rebuilt with unit scale, relying on
		// parents preceding children.
		for (int n = 0; n < authored.Length; n++) blendLocal[n] = Rig.nodes[n].parent < 0 ? authored[n] : authored[Rig.nodes[n].parent].inverse * authored[n];
		for (int n = 0; n < authored.Length; n++) {
			Matrix4x4 local = Matrix4x4.TRS(Vector3.Lerp(entryLocal[n].GetColumn(3), blendLocal[n].GetColumn(3), alpha), Quaternion.Slerp(entryLocal[n].rotation, blendLocal[n].rotation, alpha), Vector3.one);
			authored[n] = Rig.nodes[n].parent < 0 ? local : authored[Rig.nodes[n].parent] * local;
		}
	}
	internal Action SaveState() => presenter.SaveState();
	internal void BeginPose(float time) {
		poseJob?.Dispose(); PoseSucceeded = false; LastPoseFailure = null;
		poseJob = dropOnly ? PrepareDropPose(time) : presenter.PrepareIntrinsic(time, feet, soles, Skin, () => {
			// The volume shrinks as the carrier drops below its sampled height: a drop of 0.3
			// gives 1.4, clamped to [0.5, 1.7].
			volume.SetHeight(Mathf.Clamp(1.7f + carrier.position.y - anchor.y - high, .5f, 1.7f));
		}, (ok, reason) => { PoseSucceeded = ok; LastPoseFailure = reason; },
			EntryStart || EntryEnd ? m => MixEntry(m, time) : null);
	}
	private IEnumerator<bool> PrepareDropPose(float time) {
		// Phases other than Lower and Rise just hold the entry pose and succeed without yielding.
		if (configuredPhase is not CombatPhase.Lower and not CombatPhase.Rise) {
			WriteEntry();
			PoseSucceeded = true;
		} else {
		if (dropPositions is null) {
			bool fitted = false;
			float lowTime = ObruchnikCombatPoseBank.ClipTime(CombatPhase.Lower, CombatPoseVariant.Low, 1);
			Vector3[] positions = new Vector3[Bones.Length];
			Quaternion[] rotations = new Quaternion[Bones.Length];
			// Try depths in order and accept the first whose whole drop clears the floor.
			foreach (float depth in dropDepths) {
				// A fresh presenter is created for each depth so a failed attempt leaves no state
				// behind.
				presenter = new(poseBank, Rig);
				using (IEnumerator<bool> job = presenter.PrepareIntrinsic(lowTime, feet, soles, Skin, () => {
					volume.SetHeight(1.7f + carrier.position.y - entryCarrierHeight);
				}, (ok, reason) => { fitted = ok; LastPoseFailure = reason; },
					depth == 1 ? null : pose => BlendEntry(pose, depth)))
					while (job.MoveNext()) yield return true;
				if (fitted) {
					for (int i = 0; i < Bones.Length; i++) {
						positions[i] = Bones[i].localPosition;
						rotations[i] = Bones[i].localRotation;
					}
					// Nine evenly spaced samples (0, 1/8 … 1) of the path from entry to the fitted
					// pose are checked, stopping at the first one where an arm dips below the
					// floor.
					for (int sample = 0; sample <= 8 && fitted; sample++) {
						WriteDropBones(positions, rotations, sample / 8f);
						fitted = DropArmsAboveFloor();
						yield return true;
					}
					if (!fitted) LastPoseFailure = "drop-armed-limb-floor-clearance";
				}
				if (fitted) break;
				yield return true;
			}
			// `PoseSucceeded` stays false and `LastPoseFailure` keeps the last reason.
			if (!fitted) yield break;
			dropPositions = positions;
			dropRotations = rotations;
			// The last sample written used blend 1, so this clearance comes from the carrier at
			// the full fitted pose.
			dropClearance = Mathf.Clamp(1.7f + carrier.position.y - entryCarrierHeight, .5f, 1.7f);
		}
		// `InverseLerp` clamps to [0, 1]; Rise runs the same path backwards.
		float blend = Mathf.InverseLerp(phaseStart, phaseEnd, time);
		if (configuredPhase == CombatPhase.Rise) blend = 1 - blend;
		WriteDropBones(dropPositions, dropRotations, blend);
		Matrix4x4 native = (Root.transform.localToWorldMatrix * Rig.nativeToLocal).inverse;
		// Bound nodes take their native matrix from the moved bones. Unbound nodes chain their
		// entry-relative matrix onto the parent just computed.
		for (int i = 0; i < entryBindings.Length; i++) {
			int binding = entryBindings[i], parent = Rig.nodes[i].parent;
			if (binding >= 0) {
				var b = Rig.bindings[binding];
				Rig.NativeWorld[i] = native * b.bone.localToWorldMatrix * b.offset.inverse;
			} else Rig.NativeWorld[i] = parent < 0 ? entryLocal[i] : Rig.NativeWorld[parent] * entryLocal[i];
		}
		volume.SetHeight(Mathf.Lerp(1.7f, dropClearance, blend));
		Physics.SyncTransforms();
		PoseSucceeded = true;
		}
	}
	private void WriteDropBones(Vector3[] positions, Quaternion[] rotations, float blend) {
		for (int i = 0; i < Bones.Length; i++) Bones[i].SetLocalPositionAndRotation(Vector3.Lerp(entryPositions[i], positions[i], blend), Quaternion.Slerp(entryRotations[i], rotations[i], blend));
	}
	private bool DropArmsAboveFloor() {
		foreach (var (transform, vertices) in dropArmSurfaces) {
			// Row 1 of the local-to-world matrix gives a local point's world height. Any vertex
			// lower than 0.004 above the floor fails.
			Vector4 plane = transform.localToWorldMatrix.GetRow(1);
			foreach (Vector3 vertex in vertices) if (plane.x * vertex.x + plane.y * vertex.y + plane.z * vertex.z + plane.w < dropFloorHeight + .004f) return false;
		}
		return true;
	}
	/// <summary>
	/// Returns false while the job still has steps, and true once it finishes and has been
	/// disposed; it throws if no job was begun.
	/// </summary>
	internal bool AdvancePose() {
		if (poseJob is null) throw new InvalidOperationException("Missing pose job");
		if (poseJob.MoveNext()) return false;
		poseJob.Dispose(); poseJob = null; return true;
	}
	internal void CancelPose() { poseJob?.Dispose(); poseJob = null; }
	/// <summary>
	/// Safe to call repeatedly; only the first call cancels the job, disposes the guard and
	/// destroys the copy.
	/// </summary>
	public void Dispose() {
		if (disposed) return;
		disposed = true;
		CancelPose();
		Guard?.Dispose();
		if (Root) {
			Root.SetActive(false);
			UnityEngine.Object.Destroy(Root);
		}
	}
}
