/*
 * Precomputes and validates the pose sequence one combat phase will move through, so the phase can
 * be replayed in steps the motion guard accepted. Build repeatedly asks the caller's stage
 * callback to pose the actor at a later time, checks that root, protected floor and scales stayed
 * put, limits each collider's turn per step, and sweeps the step through ObruchnikMotionGuard.
 * Failing steps are halved and passing ones grow back. Accepted poses and their times are kept for
 * TimeAt and StageCandidate. The plan is tied to the cycle's stamp at construction and stops
 * staging once that stamp, authority or lifecycle state changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Obruchnik.Technical;

namespace Obruchnik.Runtime
{
    public sealed class ObruchnikCombatPhasePlan
    {
        private readonly ObruchnikGameAdapter actor;
        private readonly ObruchnikCombatCycle cycle;
        /// <summary>
        /// Captured once; Ready compares it with the cycle, so a plan built for one attack refuses
        /// to stage after TryBegin or BeginLife changes the stamp.
        /// </summary>
        private readonly CombatStamp stamp;
        public CombatPhase Phase { get; private set; }
        public bool Complete { get; private set; }
        public string LastFailure { get; private set; }
        /// <summary>
        /// Number of steps between accepted frames, or zero when no plan is complete.
        /// </summary>
        public int Segments => Complete ? frames.Count - 1 : 0;
        public int Checks { get; private set; }
        public int Refinements { get; private set; }
        public int Queries { get; private set; }
        public double Milliseconds { get; private set; }
        public float StartTime { get; private set; }
        public float EndTime { get; private set; }
        /// <summary>
        /// Parallel lists: frames[i] is the pose at times[i], starting with the pose at StartTime.
        /// </summary>
        private readonly List<Pose> frames = new List<Pose>();
        private readonly List<float> times = new List<float>();

        public ObruchnikCombatPhasePlan(ObruchnikGameAdapter actor, ObruchnikCombatCycle cycle)
        {
            if (!actor) throw new ArgumentNullException(nameof(actor));
            this.actor = actor;
            this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
            stamp = cycle.Stamp;
        }

        /// <summary>
        /// Requires a live, initialised, active actor with a ready rig, master-client or
        /// single-player control, a cycle running or in SafeReturn on the same stamp, and the main
        /// game state; Build checks it again on every attempt.
        /// </summary>
        private bool Ready => actor && actor.Initialized && !actor.Dead && actor.gameObject.activeInHierarchy &&
            actor.poses.State == PoseController.RigState.Ready &&
            SemiFunc.IsMasterClientOrSingleplayer() &&
            (cycle.Running || cycle.Phase == CombatPhase.SafeReturn) &&
            stamp.Life > 0 && stamp.Cycle > 0 && stamp.Equals(cycle.Stamp) && GameDirector.instance &&
            GameDirector.instance.currentState == GameDirector.gameState.Main;

        /// <summary>
        /// Drops any partial plan so TimeAt and StageCandidate never see a half-built sequence.
        /// </summary>
        private bool Fail(string reason)
        {
            LastFailure = reason;
            frames.Clear();
            times.Clear();
            Complete = false;
            return false;
        }

        public float TimeAt(int frame)
        {
            if (!Complete) throw new InvalidOperationException("No complete phase plan");
            return times[frame];
        }

        /// <summary>
        /// Applies a stored pose without touching the actor's root transform, while the cycle is in
        /// the planned phase or SafeReturn.
        /// </summary>
        public bool StageCandidate(int frame)
        {
            if (!Complete || !Ready || ((cycle.Phase != Phase && cycle.Phase != CombatPhase.SafeReturn) ||
                frame < 0 || frame >= frames.Count))
                return false;
            frames[frame].Apply(actor, false);
            return true;
        }

        public bool Build(CombatPhase phase, float start, float end, Func<float, bool> stage,
            int maximumChecks = 512, int maximumQueries = 100000,
            Func<Action> saveStagingState = null, bool indexedWorld = true,
            IReadOnlyList<Transform> poseTransforms = null)
        {
            // Results reset first so a failed build never leaves an earlier plan in place. The
            // span may be at most about 2 s, budgets are capped at 2048 checks and 200000 queries,
            // and a moving high attack cannot be planned.
            Complete = false;
            LastFailure = null;
            Refinements = Queries = Checks = 0;
            Milliseconds = 0d;
            frames.Clear();
            times.Clear();
            StartTime = start;
            EndTime = end;
            Phase = phase;
            if (!Ready || cycle.Intent.MovingHigh || stage == null || float.IsNaN(start) || float.IsInfinity(start) ||
                float.IsNaN(end) || float.IsInfinity(end) || start < 0f || end <= start || end - start > 2.001f ||
                maximumChecks < 1 || maximumChecks > 2048 || maximumQueries < 1 || maximumQueries > 200000 ||
                phase < CombatPhase.Prepare || phase > CombatPhase.Rise)
                return Fail("invalid-plan-request");
            Transform[] owned = null;
            if (poseTransforms != null)
            {
                // An explicit list must stay inside the actor and cover every rig binding bone;
                // the root and the protected volume are always added to it.
                var set = new HashSet<Transform> { actor.transform, actor.poses.walker.guard.protectedVolume.transform };
                foreach (Transform transform in poseTransforms)
                {
                    if (!transform || transform != actor.transform && !transform.IsChildOf(actor.transform))
                        return Fail("invalid-owned-pose-transform");
                    set.Add(transform);
                }
                foreach (ObruchnikTerrainRig.Binding binding in actor.poses.rig.source.bindings)
                    if (!set.Contains(binding.bone)) return Fail("missing-owned-bone");
                owned = new Transform[set.Count];
                set.CopyTo(owned);
            }

            // original covers every child transform and restores the actor at the end; current and
            // later frames capture only the owned set when one is given.
            Pose original = new Pose(actor);
            Pose current = owned == null ? original : new Pose(actor, owned);
            // The first snapshot restores the caller's staging state at the end; endStaging always
            // holds the snapshot that matches the last accepted frame.
            Action restoreStaging = saveStagingState?.Invoke();
            Action endStaging = restoreStaging;
            Vector3 rootPosition = actor.transform.position;
            Quaternion rootRotation = actor.transform.rotation;
            ObruchnikTerrainSkinGuard guard = actor.poses.walker.guard;
            MeshCollider volume = guard.protectedVolume;
            // The lowest point of the protected mesh, at local x and z zero, is tracked in world
            // space and must not move while staging.
            Vector3 floorLocal = new Vector3(0f, volume.sharedMesh.bounds.min.y, 0f);
            Vector3 floorWorld = volume.transform.TransformPoint(floorLocal);
            Quaternion floorRotation = volume.transform.rotation;
            var clock = Stopwatch.StartNew();
            try
            {
                using (var checker = new ObruchnikMotionGuard(guard, default))
                {
                    ObruchnikWorldFrame staticFrame = ObruchnikWorldFrame.Capture(guard, actor.poses.body);
                    ObruchnikStaticWorldIndex structural = indexedWorld ?
                        new ObruchnikStaticWorldIndex(guard, actor.poses.body, staticFrame) : null;
                    ObruchnikMotionFrame previous = ObruchnikMotionFrame.Capture(guard);
                    frames.Add(current);
                    times.Add(start);
                    float time = start;
                    // Starts at one sixteenth of the span, so 0 to 0.5 gives 0.03125.
                    float delta = (end - start) / 16f;
                    while (time < end)
                    {
                        // Checks counts every attempt, refined retries included.
                        if (++Checks > maximumChecks || Queries >= maximumQueries) return Fail("phase-plan-budget");
                        if (!Ready) return Fail("phase-plan-life-authority-or-lifecycle");
                        float requested = Mathf.Min(end, time + delta);
                        if (requested <= time) return Fail("phase-plan-resolution");
                        // Each attempt starts from the last accepted pose and its staging state,
                        // so a rejected candidate leaves nothing behind for the next try.
                        current.Apply(actor, true);
                        endStaging?.Invoke();
                        if (!stage(requested)) return Fail("phase-pose-rejected");
                        // Staging may only animate: scale drift (apart from the protected volume's
                        // y), root motion beyond 1e-6 units or 0.001 degrees, or floor motion
                        // beyond 3e-5 units fails the build.
                        if (!original.ScalesUnchanged(volume.transform)) return Fail("phase-model-or-protected-width-scale-changed");
                        if ((actor.transform.position - rootPosition).sqrMagnitude > 0.000000000001f ||
                            Quaternion.Angle(actor.transform.rotation, rootRotation) > 0.001f)
                            return Fail("phase-moved-root");
                        if ((volume.transform.TransformPoint(floorLocal) - floorWorld).sqrMagnitude > 0.0000000009f ||
                            Quaternion.Angle(volume.transform.rotation, floorRotation) > 0.001f)
                            return Fail("phase-protected-floor-or-rotation-changed");
                        // Colliders must match the staged transforms before the frame is captured
                        // and swept.
                        Physics.SyncTransforms();
                        ObruchnikMotionFrame frame = ObruchnikMotionFrame.Capture(guard);
                        bool angle = true;
                        string angleCause = null;
                        // Any skin collider turning more than 3 degrees since the last accepted
                        // frame forces a smaller step.
                        foreach (MeshCollider collider in guard.skin)
                        {
                            float degrees = Quaternion.Angle(previous.Pose(collider).Rotation, frame.Pose(collider).Rotation);
                            if (degrees > 3f)
                            {
                                angle = false;
                                angleCause = collider.name + ":" + degrees + ":" + time + "->" + requested;
                                break;
                            }
                        }
                        bool clear = false;
                        if (angle)
                        {
                            // True only for players with no recorded lowering contact in this
                            // attack.
                            Func<PlayerAvatar, bool> noRepeat =
                                player => !cycle.HasHit(stamp, ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), player.photonView.ViewID),
                                    CombatHitPhase.LoweringContact);
                            // Each sweep gets at most 20000 queries, or whatever remains of the
                            // budget.
                            int budget = Math.Min(20000, maximumQueries - Queries);
                            clear = structural == null
                                ? checker.Check(previous, frame, staticFrame, staticFrame, phase, budget, noRepeat)
                                : checker.CheckIndexed(previous, frame, structural, phase, budget, noRepeat, false);
                            Queries += checker.Queries;
                        }
                        if (!angle || !clear)
                        {
                            // At the minimum step the failure is final and reports either the
                            // guard's reason or the collider that turned too far; otherwise the
                            // step halves, 0.03125 becoming 0.015625.
                            if (delta <= 0.00006510417f)
                                return Fail(angle ? checker.LastFailure + ":clip=" + time + "->" + requested : "phase-angular-resolution:" + angleCause);
                            delta *= 0.5f;
                            ++Refinements;
                            continue;
                        }
                        // After a pass the pose and staging state are saved and the step grows by
                        // half, capped at the initial step: 0.015625 becomes 0.0234375, then
                        // 0.03125 again.
                        time = requested;
                        current = new Pose(actor, owned);
                        endStaging = saveStagingState?.Invoke();
                        frames.Add(current);
                        times.Add(time);
                        previous = frame;
                        delta = Mathf.Min((end - start) / 16f, delta * 1.5f);
                    }
                    // The indexed static world must be unchanged after the whole pass, or the
                    // sweeps no longer describe it.
                    if (structural != null && !structural.Unchanged()) return Fail("changed-world-shape");
                    Complete = true;
                    return true;
                }
            }
            catch
            {
                // The partial plan is cleared and the exception propagates; the finally block
                // still restores the actor.
                Fail("phase-plan-exception");
                throw;
            }
            finally
            {
                // Whatever the outcome, the actor returns to its pose from before Build, root
                // included, and the caller's staging state is restored.
                original.Apply(actor, true);
                restoreStaging?.Invoke();
                clock.Stop();
                Milliseconds = clock.Elapsed.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Snapshot of local position, rotation and scale per transform plus a copy of the rig's
        /// native world matrices, so a pose can be rewritten exactly.
        /// </summary>
        private sealed class Pose
        {
            private readonly Transform[] transforms;
            private readonly Vector3[] positions;
            private readonly Vector3[] scales;
            private readonly Quaternion[] rotations;
            private readonly Matrix4x4[] native;

            public Pose(ObruchnikGameAdapter actor, Transform[] owned = null)
            {
                // Without an owned list it captures every child transform, inactive ones included.
                transforms = owned ?? actor.GetComponentsInChildren<Transform>(true);
                positions = new Vector3[transforms.Length];
                rotations = new Quaternion[transforms.Length];
                scales = new Vector3[transforms.Length];
                for (int i = 0; i < transforms.Length; ++i)
                {
                    positions[i] = transforms[i].localPosition;
                    rotations[i] = transforms[i].localRotation;
                    scales[i] = transforms[i].localScale;
                }
                native = (Matrix4x4[])actor.poses.rig.source.NativeWorld.Clone();
            }

            /// <summary>
            /// root false skips the actor's own transform, only differing components are written,
            /// and a destroyed transform throws; SyncTransforms lets physics see the pose at once.
            /// </summary>
            public void Apply(ObruchnikGameAdapter actor, bool root)
            {
                for (int i = 0; i < transforms.Length; ++i)
                {
                    Transform transform = transforms[i];
                    if (!transform) throw new InvalidOperationException("Planned transform destroyed");
                    if (!root && transform == actor.transform) continue;
                    if (!transform.localPosition.Equals(positions[i])) transform.localPosition = positions[i];
                    if (!transform.localRotation.Equals(rotations[i])) transform.localRotation = rotations[i];
                    if (!transform.localScale.Equals(scales[i])) transform.localScale = scales[i];
                }
                Array.Copy(native, actor.poses.rig.source.NativeWorld, native.Length);
                Physics.SyncTransforms();
            }

            /// <summary>
            /// Only the protected volume's y scale may change; any other drift beyond 1e-6, or a
            /// destroyed transform, returns false.
            /// </summary>
            public bool ScalesUnchanged(Transform protectedVolume)
            {
                for (int i = 0; i < transforms.Length; ++i)
                {
                    Transform transform = transforms[i];
                    if (!transform) return false;
                    Vector3 delta = transform.localScale - scales[i];
                    if (transform == protectedVolume)
                        delta.y = 0f;
                    if (delta.sqrMagnitude > 0.000000000001f) return false;
                }
                return true;
            }
        }
    }
}
