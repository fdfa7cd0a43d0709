/*
 * Builds a hidden copy of an actor's transform hierarchy, terrain rig and skin colliders so combat
 * poses can be solved and tested without moving the live character. The constructor clones the
 * transforms, copies the rig data, records entry matrices, foot targets and the carrier's rest
 * height, and destroys the copy if any step throws. Callers warm the copied colliders one per
 * WarmOne call, then start a pose with BeginPose and call AdvancePose until it returns true.
 * ResetPresenter, RestoreEntry and Dispose each cancel any pending pose job first, and during
 * entry phases MixEntry blends authored node matrices with the recorded entry pose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime
{
    // A private clone of the complete intrinsic rig. Every collision footprint
    // used by queries is copied; no collider instance is shared with presentation.
    public sealed class ObruchnikCombatQueryRig : IDisposable
    {
        public readonly ObruchnikGameAdapter Actor;
        public readonly GameObject Root;
        public readonly ObruchnikTerrainRig Rig;
        public readonly ObruchnikTerrainSkinGuard Skin;
        public readonly Transform[] Bones;
        internal readonly ObruchnikMotionGuard Guard;
        readonly MeshCollider[] warmShapes, originalShapes;
        readonly int[] shapeIds;
        readonly Vector3[] boneScales;
        readonly Vector3 anchor, anchorScale;
        readonly Quaternion heading;
        readonly ObruchnikCombatProtectedVolume volume;
        readonly Transform carrier;
        readonly float high;
        IEnumerator<bool> poseJob;
        internal int Generation { get; private set; }
        internal bool PoseSucceeded { get; private set; }
        public string LastPoseFailure { get; private set; }
        public double ConstructionMilliseconds { get; }

        int warm;
        bool disposed;

        public bool Warm => warm == warmShapes.Length;
        public int WarmedShapes => warm;
        public bool Valid => InvalidReason == null;

        /// <summary>
        /// True only while the live actor stays within 5 cm of the anchor horizontally (0.0025 is
        /// 0.05 squared), within 5 degrees of the recorded heading, and each of the four feet lies
        /// within 5 mm of its recorded position. Vertical drift of the actor is ignored because d.y
        /// is zeroed.
        /// </summary>
        public bool PlacementMatches
        {
            get
            {
                if (!Valid) return false;
                var d = Actor.transform.position - anchor; d.y = 0;
                if (d.sqrMagnitude > 0.0025000002f || Quaternion.Angle(Actor.transform.rotation, heading) > 5f) return false;
                for (int i = 0; i < 4; i++) if (Vector3.Distance(Actor.poses.walker.feet[i].position, feet[i]) > 0.005f) return false;
                return true;
            }
        }

        /// <summary>
        /// blendEntry enables entry blending and gives the motion guard the actor's support mask,
        /// and low chooses which guard phase counts as the entry end. Elapsed time is recorded
        /// whether construction succeeds or throws.
        /// </summary>
        public ObruchnikCombatQueryRig(ObruchnikGameAdapter actor, ObruchnikCombatPoseBank bank, bool blendEntry = false, bool low = false)
        {
            var watch = Stopwatch.StartNew();
            if (!actor) throw new ArgumentNullException(nameof(actor));
            Actor = actor;
            if (bank == null) throw new ArgumentNullException(nameof(bank));
            poseBank = bank;
            this.blendEntry = blendEntry;
            this.low = low;
            // HideAndDontSave keeps the copy out of the hierarchy view and out of saved scenes.
            Root = new GameObject("Obruchnik private combat queries") { hideFlags = HideFlags.HideAndDontSave };
            try
            {
                var map = new Dictionary<Transform, Transform>();
                // Records each pair in both directions: map (source to copy) rebinds bones and
                // colliders below, and liveForQuery (copy to source) serves Live.
                void Clone(Transform source, Transform destination)
                {
                    map.Add(source, destination); liveForQuery.Add(destination, source);
                    destination.gameObject.layer = 2; // standard raycast exclusion
                    destination.localPosition = source.localPosition; destination.localRotation = source.localRotation; destination.localScale = source.localScale;
                    foreach (Transform child in source)
                    {
                        var copy = new GameObject(child.name).transform; copy.SetParent(destination, false); Clone(child, copy);
                        // The child's active flag is applied only after its whole subtree has been
                        // cloned.
                        copy.gameObject.SetActive(child.gameObject.activeSelf);
                    }
                }
                Clone(actor.transform, Root.transform);
                // The root has no parent, so the actor's lossyScale becomes its local scale and
                // the copy matches the actor's world size.
                Root.transform.SetPositionAndRotation(actor.transform.position, actor.transform.rotation); Root.transform.localScale = actor.transform.lossyScale;
                anchor = Root.transform.position; heading = Root.transform.rotation; anchorScale = Root.transform.localScale;
                // A kinematic body with detectCollisions off groups the copied colliders under a
                // body that is not simulated and takes no part in collision detection.
                var body = Root.AddComponent<Rigidbody>(); body.isKinematic = true; body.useGravity = false; body.detectCollisions = false;

                var source = actor.poses.rig.source;
                Rig = Root.AddComponent<ObruchnikTerrainRig>();
                // The nodes, legs and preferredKnee arrays are cloned, and the other rig fields
                // are assigned as they stand.
                Rig.nodes = (ObruchnikTerrainRig.Node[])source.nodes.Clone();
                Rig.bindings = source.bindings.Select(b => new ObruchnikTerrainRig.Binding { node = b.node, bone = map[b.bone], offset = b.offset }).ToArray();
                Rig.legs = (ObruchnikTerrainRig.Leg[])source.legs.Clone(); Rig.nativeToLocal = source.nativeToLocal; Rig.rootNode = source.rootNode; Rig.bodyNode = source.bodyNode;
                Rig.lengths = source.lengths; Rig.bodyLift = source.bodyLift; Rig.preferredKnee = (float[])source.preferredKnee.Clone();
                // A zero mask matches no layer, so physics queries made with these masks find
                // nothing.
                Rig.environmentMask = Rig.armHintMask = 0;
                // Rest runs first. Every cloned transform is then reset to the source's local
                // values and the root to the recorded anchor, so the transforms match the live
                // pose while the native world matrices are copied from the live rig.
                Rig.Rest();
                foreach (var pair in map) { pair.Value.localPosition = pair.Key.localPosition; pair.Value.localRotation = pair.Key.localRotation; pair.Value.localScale = pair.Key.localScale; }
                Root.transform.SetPositionAndRotation(anchor, heading);
                Root.transform.localScale = anchorScale;
                Array.Copy(source.NativeWorld, Rig.NativeWorld, source.NativeWorld.Length);

                var meshes = new Dictionary<MeshCollider, MeshCollider>();
                // Memoised, so a collider listed in several guard arrays gets a single copy. Each
                // copy is a convex trigger on the matching cloned transform and shares the source
                // mesh.
                MeshCollider Copy(MeshCollider original)
                {
                    if (meshes.TryGetValue(original, out var found)) return found;
                    var copy = map[original.transform].gameObject.AddComponent<MeshCollider>();
                    copy.convex = true;
                    copy.cookingOptions = original.cookingOptions;
                    copy.sharedMesh = original.sharedMesh;
                    copy.isTrigger = true;
                    copy.enabled = original.enabled;
                    meshes.Add(original, copy);
                    return copy;
                }
                var sourceGuard = actor.poses.walker.guard;
                Skin = Root.AddComponent<ObruchnikTerrainSkinGuard>();
                Skin.skin = sourceGuard.skin.Select(Copy).ToArray();
                // A null selfA or selfB on the source stays null on the copy.
                Skin.selfA = sourceGuard.selfA?.Select(Copy).ToArray();
                Skin.selfB = sourceGuard.selfB?.Select(Copy).ToArray();
                Skin.protectedVolume = Copy(sourceGuard.protectedVolume);
                Skin.terrainMask = 0;
                Skin.calculatedBounds = true;
                Skin.ignoredBody = actor.poses.body;
                Bones = bank.Bind(Root.transform);
                presenter = new ObruchnikCombatPoseRig(bank, Rig);
                volume = new ObruchnikCombatProtectedVolume(Skin.protectedVolume);
                // First throws if no binding targets the body node, which sends construction down
                // the destroy-and-rethrow path.
                carrier = Rig.bindings.First(b => b.node == Rig.bodyNode).bone;
                entryPositions = Bones.Select(b => b.localPosition).ToArray();
                entryRotations = Bones.Select(b => b.localRotation).ToArray();
                entryVolumePosition = Skin.protectedVolume.transform.localPosition;
                entryVolumeScale = Skin.protectedVolume.transform.localScale;
                entryNative = new Matrix4x4[Rig.nodes.Length];
                entryLocal = new Matrix4x4[Rig.nodes.Length];
                blendLocal = new Matrix4x4[Rig.nodes.Length];
                // Maps world space into the rig's native space, the inverse of the root's world
                // matrix times nativeToLocal.
                var native = (Root.transform.localToWorldMatrix * Rig.nativeToLocal).inverse;
                // Bound nodes take their frame from the bone's world matrix with the binding
                // offset removed. Unbound nodes are rebuilt from rest position and Euler angles in
                // radians, composed Z·Y·X and chained to the parent, so a parent must come before
                // its children in the node array.
                for (int i = 0; i < Rig.nodes.Length; i++)
                {
                    int node = i, found = Array.FindIndex(Rig.bindings, b => b.node == node);
                    if (found >= 0)
                    {
                        var binding = Rig.bindings[found];
                        entryNative[i] = native * binding.bone.localToWorldMatrix * binding.offset.inverse;
                    }
                    else
                    {
                        var rest = Rig.nodes[i]; var euler = rest.euler;
                        var q = Quaternion.AngleAxis(euler.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(euler.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(euler.x * Mathf.Rad2Deg, Vector3.right);
                        var local = Matrix4x4.TRS(rest.position, q, Vector3.one);
                        entryNative[i] = rest.parent < 0 ? local : entryNative[rest.parent] * local;
                    }
                    // Stores each node relative to its parent; a root node keeps its native
                    // matrix.
                    entryLocal[i] = Rig.nodes[i].parent < 0 ? entryNative[i] : entryNative[Rig.nodes[i].parent].inverse * entryNative[i];
                }
                for (int i = 0; i < 4; i++) { feet[i] = actor.poses.walker.feet[i].position; soles[i] = actor.poses.walker.feet[i].rotation; }
                bank.Sample(Bones, 0.0f);
                // Carrier height above the anchor at bank time 0; BeginPose measures the protected
                // volume's height change from it.
                high = carrier.position.y - anchor.y;
                Guard = new ObruchnikMotionGuard(Skin, blendEntry ? actor.poses.supportMask : new LayerMask());
                // Keys and Values of one Dictionary enumerate in matching order, so warmShapes[i]
                // is the copy of originalShapes[i].
                warmShapes = meshes.Values.ToArray(); originalShapes = meshes.Keys.ToArray();
                shapeIds = originalShapes.Select(ObruchnikWorldFrame.Signature).ToArray();
                boneScales = Bones.Select(b => b.localScale).ToArray();
            }
            catch
            {
                Root.SetActive(false); UnityEngine.Object.Destroy(Root); throw;
            }
            finally
            {
                watch.Stop();
                ConstructionMilliseconds = watch.Elapsed.TotalMilliseconds;
            }
        }

        readonly Dictionary<Transform, Transform> liveForQuery = new Dictionary<Transform, Transform>();
        /// <summary>
        /// Throws for a transform not created by Clone; the root maps back to the actor's own
        /// transform.
        /// </summary>
        internal Transform Live(Transform query) { return liveForQuery[query]; }
        /// <summary>
        /// Warms one shape per call, in order, on both the guard and the skin, and does nothing
        /// once all shapes are warm.
        /// </summary>
        internal void WarmOne() { if (!Valid) throw new InvalidOperationException("Query rig unavailable"); if (Warm) return; Guard.Warm(warmShapes[warm]); Skin.WarmFitting(warmShapes[warm]); warm++; }
        readonly Vector3[] feet = new Vector3[4];
        readonly Quaternion[] soles = new Quaternion[4];
        readonly ObruchnikCombatPoseBank poseBank;
        ObruchnikCombatPoseRig presenter;
        readonly bool blendEntry;
        readonly Vector3[] entryPositions;
        readonly Quaternion[] entryRotations;
        readonly Matrix4x4[] entryNative, entryLocal;
        readonly Matrix4x4[] blendLocal;
        readonly Vector3 entryVolumePosition, entryVolumeScale;
        CombatPhase configuredPhase;
        float phaseStart, phaseEnd;
        internal bool EntryStart => blendEntry && configuredPhase == CombatPhase.Prepare;
        internal bool EntryEnd => blendEntry && configuredPhase == (low ? CombatPhase.EnterLowGuard : CombatPhase.EnterGuard);
        bool low;
        /// <summary>
        /// Generation increases on every call, including when retainState keeps the current
        /// presenter.
        /// </summary>
        internal int ResetPresenter(bool retainState = false) { CancelPose(); if (!retainState) presenter = new ObruchnikCombatPoseRig(poseBank, Rig); return ++Generation; }
        internal void ConfigurePhase(CombatPhase phase, float start, float end) { configuredPhase = phase; phaseStart = start; phaseEnd = end; }
        /// <summary>
        /// Returns bones, protected volume and native matrices to the values captured at
        /// construction. SyncTransforms pushes the moved transforms to physics so the next query
        /// sees them.
        /// </summary>
        internal void RestoreEntry()
        {
            CancelPose();
            for (int i = 0; i < Bones.Length; i++) { Bones[i].localPosition = entryPositions[i]; Bones[i].localRotation = entryRotations[i]; }
            Skin.protectedVolume.transform.localPosition = entryVolumePosition; Skin.protectedVolume.transform.localScale = entryVolumeScale;
            Array.Copy(entryNative, Rig.NativeWorld, entryNative.Length);
            Physics.SyncTransforms();
        }
        /// <summary>
        /// a is the progress through the configured phase, clamped to 0..1. With a phase from 2 to
        /// 4 and time 3.5, an entry start gives 0.75, leaning toward the authored pose, and an
        /// entry end gives 0.25, leaning toward the entry pose. At a ≥ 1 the authored matrices are
        /// left as they are.
        /// </summary>
        void MixEntry(Matrix4x4[] authored, float time)
        {
            var a = Mathf.Clamp01((time - phaseStart) / (phaseEnd - phaseStart));
            if (EntryEnd) a = 1f - a;
            if (a >= 1f) return;
            // All parent-relative matrices are taken before the next pass starts overwriting
            // parents that later children still need.
            for (int i = 0; i < authored.Length; i++)
                blendLocal[i] = Rig.nodes[i].parent < 0 ? authored[i] : authored[Rig.nodes[i].parent].inverse * authored[i];
            for (int i = 0; i < authored.Length; i++)
            {
                // Position is lerped and rotation slerped in parent space; scale is reset to one.
                var local = Matrix4x4.TRS(Vector3.Lerp(entryLocal[i].GetColumn(3), blendLocal[i].GetColumn(3), a), Quaternion.Slerp(entryLocal[i].rotation, blendLocal[i].rotation, a), Vector3.one);
                authored[i] = Rig.nodes[i].parent < 0 ? local : authored[Rig.nodes[i].parent] * local;
            }
        }
        internal Action SaveState() { return presenter.SaveState(); }
        /// <summary>
        /// Any earlier job is disposed and the result cleared before a new job is built. The height
        /// callback sets 1.7 plus the carrier's rise since construction, clamped to 0.5..1.7: a
        /// drop of 0.4 gives 1.3, and any rise caps at 1.7. The mixing callback is passed only
        /// during entry phases.
        /// </summary>
        internal void BeginPose(float time)
        {
            poseJob?.Dispose();
            PoseSucceeded = false;
            LastPoseFailure = null;
            poseJob = presenter.PrepareIntrinsic(time, feet, soles, Skin,
                () => volume.SetHeight(Mathf.Clamp(1.7f + carrier.position.y - anchor.y - high, .5f, 1.7f)),
                (ok, reason) => { PoseSucceeded = ok; LastPoseFailure = reason; },
                EntryStart || EntryEnd ? (Action<Matrix4x4[]>)(m => MixEntry(m, time)) : null);
        }
        /// <summary>
        /// Returns false while the job has steps left and true once it ends. The finished job is
        /// then released, so calling again without BeginPose throws.
        /// </summary>
        internal bool AdvancePose()
        {
            if (poseJob == null) throw new InvalidOperationException("Missing pose job");
            if (poseJob.MoveNext()) return false;
            poseJob.Dispose(); poseJob = null; return true;
        }
        internal void CancelPose() { poseJob?.Dispose(); poseJob = null; }

        /// <summary>
        /// Repeated calls return early. The root is deactivated before Destroy, which Unity defers
        /// to the end of the frame.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            CancelPose();
            Guard?.Dispose();
            if (Root) { Root.SetActive(false); UnityEngine.Object.Destroy(Root); }
        }
    }
}
