/*
 * Chooses which authored motion clip the rig plays and at what clip time, and converts it into
 * rig-root-space node matrices. Plan and PlanPursuit are the per-tick entry points. Each first
 * hands control back from the body-following and narrow-trajectory modes, initializes lazily,
 * accumulates horizontal root travel, then picks a state: idle, start clip, walk/chase loop or
 * turn. While the rig is moving, clip time is driven by travelled distance rather than elapsed
 * time. Every state change calls BeginTransition, which snapshots the current bone poses and
 * contacts and resets blendClock so a blend can start from them. Ground and FindGround raycast
 * sole points to decide whether a foot can plant flat.
 */
using System;
using UnityEngine;

namespace Obruchnik.Runtime {
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour {
        /// <summary>
        /// Fills authored[n] with each node's matrix in rig-root space. A bound node takes its
        /// bone's world matrix, brought into rig-root space by the inverse of
        /// transform.localToWorldMatrix * Rig.nativeToLocal, with the binding offset removed. An
        /// unbound node composes its own authored position and rotation onto its parent's result,
        /// so it relies on each parent appearing earlier in Rig.nodes than its children.
        /// </summary>
        void CaptureAuthored() {
            // The node-to-binding lookup and the inverse offsets are built on the first call only
            // and are never rebuilt afterwards.
            if (bindingForNode == null) {
                var bindings = Rig.bindings;
                bindingForNode = new int[Rig.nodes.Length];
                inverseBindingOffsets = new Matrix4x4[bindings.Length];
                for (var b = 0; b < bindings.Length; b++) inverseBindingOffsets[b] = bindings[b].offset.inverse;
                for (var n = 0; n < bindingForNode.Length; n++) {
                    var node = n;
                    // The loop index is copied so the lambda captures a fixed value; FindIndex
                    // stores the first binding for that node, or -1 when there is none.
                    bindingForNode[n] = Array.FindIndex(bindings, b => b.node == node);
                }
            }
            var rootToRigRoot = (transform.localToWorldMatrix * Rig.nativeToLocal).inverse;
            for (var n = 0; n < Rig.nodes.Length; n++) {
                var binding = bindingForNode[n];
                Matrix4x4 rigRootToNode;
                if (binding >= 0) {
                    var item = Rig.bindings[binding];
                    authored[n] = rootToRigRoot * item.bone.localToWorldMatrix * inverseBindingOffsets[binding];
                } else {
                    var node = Rig.nodes[n];
                    var euler = node.euler;
                    // Euler angles are in radians; the product applies the X rotation first, then
                    // Y, then Z.
                    var rotation = Quaternion.AngleAxis(euler.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(euler.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(euler.x * Mathf.Rad2Deg, Vector3.right);
                    rigRootToNode = Matrix4x4.TRS(node.position, rotation, Vector3.one);
                    authored[n] = node.parent < 0 ? rigRootToNode : authored[node.parent] * rigRootToNode;
                }
            }
        }

        /// <summary>
        /// Adds only the XZ distance moved since the last call, so vertical motion such as on
        /// stairs does not advance the clip. During a turn nothing is added, but previousRoot is
        /// still updated so the next call does not count the turn's drift.
        /// </summary>
        void Accumulate() {
            var rootPosition = transform.position;
            if (!Turning) distance += new Vector2(rootPosition.x - previousRoot.x, rootPosition.z - previousRoot.z).magnitude;
            previousRoot = rootPosition;
        }

        /// <summary>
        /// Snapshots per-binding local poses and the contact bitmask (one bit per leg) as the blend
        /// source, then restarts the blend clock.
        /// </summary>
        void BeginTransition() {
            for (var i = 0; i < Rig.bindings.Length; i++) {
                transitionPositions[i] = Rig.bindings[i].bone.localPosition;
                transitionRotations[i] = Rig.bindings[i].bone.localRotation;
            }
            transitionContacts = contacts;
            blendClock = 0f;
        }

        /// <summary>
        /// Switches to the walk or chase loop and jumps to the frame whose foot layout best matches
        /// the current feet. It then sets the distance that maps back to that frame's time at the
        /// clip speed scaled by StrideScale.
        /// </summary>
        void MatchLoop(bool nextChase) {
            BeginTransition();
            chase = nextChase;
            motion = chase ? bank.chase : bank.walk;
            moving = true;
            starting = false;
            var best = float.PositiveInfinity;
            var bestIndex = 0;
            for (var i = 0; i < loopFeet.Length; i++) {
                var binding = Rig.bindings[bindingForNode[Rig.legs[i].foot]];
                // Feet are taken in root-local space so they are comparable with motion.feet,
                // which stores four feet per frame.
                loopFeet[i] = transform.InverseTransformPoint(binding.bone.position);
            }
            for (var i = 0; i < motion.times.Length; i++) {
                // A frame sharing no planted foot with the current contacts is penalised by 100,
                // e.g. frame contacts 0b0011 against current 0b0100. Squared foot errors are then
                // added, counted twice for currently planted legs.
                var score = (motion.contacts[i] & contacts) == 0 ? 100f : 0f;
                for (var leg = 0; leg < loopFeet.Length; leg++) score += (loopFeet[leg] - motion.feet[i * 4 + leg]).sqrMagnitude * ((contacts & 1 << leg) != 0 ? 2f : 1f);
                if (score < best) {
                    best = score;
                    bestIndex = i;
                }
            }
            distance = motion.times[bestIndex] * motion.speed * StrideScale;
            virtualDistance = distance;
            AuthoredTime = motion.times[bestIndex];
        }

        /// <summary>
        /// Free-pursuit planning always plays a looping clip, walk or chase depending on fast, and
        /// never turns. The loop is re-matched and planted flags cleared on entry and whenever the
        /// requested speed class changes.
        /// </summary>
        internal void PlanPursuit(float dt, float command, bool fast = true) {
            EndCapsuleGait();
            // When narrow mode is active and the abort request returns true, this tick goes to
            // body following with a zero command.
            if (NarrowMode && RequestTrajectoryAbort("trajectory-wide-handoff")) {
                PlanBodyFollowing(dt, 0f);
                return;
            }
            if (BodyThreeSupportOwns) {
                RequestBodyThreeSupportAbort("three-wide-handoff");
                // The abort is only requested; if three-support still owns the body, planning is
                // deferred to body following.
                if (BodyThreeSupportOwns) {
                    PlanBodyFollowing(dt, 0f);
                    return;
                }
            }
            // Leaving body following clears its foot trajectory and retained feet once, before
            // normal planning resumes.
            if (bodyFollowing) {
                ResetBodyFootTrajectory(false);
                ResetRetainedBodyFeet();
                narrowLocomotionNativeValid = false;
            }
            bodyFollowing = false;
            if (!Initialized) InitializeAuthored();
            Accumulate();
            AdvanceTraversal(dt, command);
            blendClock += dt;
            if (!freePursuit || chase != fast) {
                Turning = false;
                MatchLoop(fast);
                Array.Clear(planted, 0, planted.Length);
                freePursuit = true;
            }
            CanTranslate = command > 0.01f;
            // Repeat wraps the distance-derived time into the clip, so the loop cycles endlessly.
            AuthoredTime = Mathf.Repeat(MotionDistance / motion.speed, motion.duration);
        }

        /// <summary>
        /// Pushes the travelled distance forward by a fixed 0.06 so the next sample lands further
        /// along the clip.
        /// </summary>
        internal void SkipRejectedPursuitSample() => distance += 0.06f;

        internal void ReconcileRejectedRoot(Vector3 root, Vector3 rejectedShift) {
            // Removes the horizontal length of the rejected shift, floored at zero, and re-anchors
            // previousRoot so Accumulate does not count that shift.
            distance = Mathf.Max(0f, distance - new Vector2(rejectedShift.x, rejectedShift.z).magnitude);
            previousRoot = root;
        }

        internal void RefreshPlantedFeet() => Array.Clear(planted, 0, planted.Length);

        /// <summary>
        /// Cancels any turn and steers straight along the current forward; steerWhileMoving raises
        /// the turn threshold to 30 degrees.
        /// </summary>
        internal void PlanCapsuleStairs(float dt, float command) {
            if (Turning) {
                Turning = moving = false;
                BeginTransition();
            }
            Plan(dt, command, transform.forward, true);
        }

        /// <summary>
        /// Runs the walk state machine in a fixed order: handoffs, lazy initialization, leaving
        /// pursuit, accumulating travel, advancing traversal, clocks, then state. Arm biases decay
        /// toward zero at 8 per second and arm yaw biases at 2 per second.
        /// </summary>
        public void Plan(float dt, float command, Vector3 direction, bool steerWhileMoving = false) {
            EndCapsuleGait();
            EndStrideCycle(false);
            if (NarrowMode && RequestTrajectoryAbort("trajectory-gait-handoff")) {
                PlanBodyFollowing(dt, 0f);
                return;
            }
            if (BodyThreeSupportOwns) {
                RequestBodyThreeSupportAbort("three-gait-handoff");
                if (BodyThreeSupportOwns) {
                    PlanBodyFollowing(dt, 0f);
                    return;
                }
            }
            if (bodyFollowing) {
                ResetBodyFootTrajectory(false);
                ResetRetainedBodyFeet();
                narrowLocomotionNativeValid = false;
            }
            bodyFollowing = false;
            if (!Initialized) InitializeAuthored();
            if (freePursuit) {
                freePursuit = false;
                Array.Clear(planted, 0, planted.Length);
            }
            Accumulate();
            AdvanceTraversal(dt, command);
            clock += dt;
            blendClock += dt;
            TurnRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            for (var i = 0; i < 4; i++) {
                Rig.authoredArmBias[i] = Mathf.MoveTowards(Rig.authoredArmBias[i], 0f, dt * 8f);
                Rig.authoredArmYawBias[i] = Mathf.MoveTowards(Rig.authoredArmYawBias[i], 0f, dt * 2f);
            }
            // Turn clips play on the clock, clamped to the duration. The authored yaw as a
            // fraction of the clip's final yaw scales turnAngle; e.g. with turnAngle 60, final yaw
            // 90 and current yaw 45, the target is 30 degrees past turnStart. A turn ends only
            // once the clip has finished and the body is within 1 degree of the target.
            if (Turning) {
                AuthoredTime = Mathf.Min(clock, motion.duration);
                var yaw = motion.Yaw(AuthoredTime) / motion.yaws[motion.yaws.Length - 1];
                TurnRotation = turnStart * Quaternion.Euler(0, turnAngle * yaw, 0);
                CanTranslate = false;
                if (clock >= motion.duration && Quaternion.Angle(transform.rotation, TurnRotation) < 1f) {
                    Turning = false;
                    moving = false;
                    distance = 0f;
                }
                return;
            }
            var signedAngle = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), direction, Vector3.up);
            var horizontalVelocity = bridge.poses.body.velocity;
            var speed = new Vector2(horizontalVelocity.x, horizontalVelocity.z).magnitude;
            // A turn is triggered beyond 30 degrees in stair mode, 20 in terrain mode, or 6
            // otherwise.
            var turnThreshold = steerWhileMoving ? 30f : TerrainMode ? 20f : 6f;
            if (command < 0.01f || Mathf.Abs(signedAngle) > turnThreshold) {
                // While stopping or needing a turn with the body still moving above 0.05,
                // translation is blocked. Loop time keeps following distance, but a start clip or
                // idle keeps its current time.
                if (speed > 0.05f) {
                    CanTranslate = false;
                    if (!moving || starting) return;
                    AuthoredTime = Mathf.Repeat(MotionDistance / motion.speed, motion.duration);
                    return;
                }
            }
            // The turn starts only after the body has slowed, since the branch above returns first
            // while it is still moving.
            if (command > 0.01f && Mathf.Abs(signedAngle) > turnThreshold) {
                TurnStart(signedAngle);
                return;
            }
            if (command < 0.01f) {
                CanTranslate = false;
                // A transition is started only if the rig is moving or a different clip is
                // playing, so repeated idle ticks do not restart the blend.
                if (moving || !ReferenceEquals(motion, bank.walkStart)) BeginTransition();
                moving = starting = false;
                motion = bank.walkStart;
                AuthoredTime = 0f;
                return;
            }
            var nextChase = command > 2f;
            // A gait change mid-motion jumps straight into the other loop. MatchLoop sets chase
            // and moving and clears starting, so the start-clip branch below is skipped.
            if (moving && chase != nextChase) MatchLoop(nextChase);
            if (!moving || chase != nextChase) {
                BeginTransition();
                chase = nextChase;
                motion = chase ? bank.chaseStart : bank.walkStart;
                moving = starting = true;
                clock = distance = virtualDistance = 0f;
            }
            // The start clip holds the root still until the frame just before its first nonzero
            // distance. For example, with distances 0, 0, 0.02 the hold lasts until times[1], and
            // clip time then follows distance but never falls below that time. Once MotionDistance
            // reaches cycleDistance, the start clip hands over to the loop.
            if (starting) {
                var firstMovingFrame = 0;
                while (firstMovingFrame < motion.distances.Length && motion.distances[firstMovingFrame] < 0.000001f) firstMovingFrame++;
                var settledTime = motion.times[Mathf.Max(0, firstMovingFrame - 1)];
                CanTranslate = clock >= settledTime;
                AuthoredTime = CanTranslate ? Mathf.Max(settledTime, motion.TimeAtDistance(MotionDistance)) : clock;
                if (MotionDistance >= motion.cycleDistance - 0.0001f) {
                    starting = false;
                    motion = chase ? bank.chase : bank.walk;
                }
            }
            if (!starting) {
                CanTranslate = true;
                // The 0.01 floor keeps a zero-speed clip from dividing by zero.
                AuthoredTime = Mathf.Repeat(MotionDistance / Mathf.Max(0.01f, motion.speed), motion.duration);
            }
        }

        /// <summary>
        /// Resets to idle at time zero and re-anchors the root. It then re-probes each of the four
        /// feet: a foot counts as planted when Ground finds flat ground within 0.04 of its height,
        /// and its contact bit is set.
        /// </summary>
        public void RebaseFlatStance() {
            EndCapsuleGait();
            EndStrideCycle(false);
            BeginTransition();
            motion = bank.walkStart;
            moving = starting = Turning = CanTranslate = false;
            clock = virtualDistance = distance = AuthoredTime = 0f;
            previousRoot = transform.position;
            transitionContacts = 0;
            for (var i = 0; i < 4; i++) {
                var leg = Rig.legs[i];
                var binding = Rig.bindings[bindingForNode[leg.foot]];
                // Removes the binding offset from the bone's world matrix, matching
                // CaptureAuthored but staying in world space.
                var pose = binding.bone.localToWorldMatrix * binding.offset.inverse;
                anchorSoles[i] = (pose * leg.footOffset).rotation;
                var position = (Vector3)pose.GetColumn(3);
                planted[i] = Ground(i, position, anchorSoles[i], out anchors[i], out _) && Mathf.Abs(anchors[i].y - position.y) < 0.04f;
                if (planted[i]) transitionContacts |= 1 << i;
            }
        }

        /// <summary>
        /// Clamps the angle to ±90 degrees and picks the turn clip whose final yaw has the same
        /// sign and the closest value. For example, 70 degrees chooses a 90-degree clip over a
        /// 45-degree one. If no clip matches the sign, turns[0] is kept.
        /// </summary>
        void TurnStart(float angle) {
            BeginTransition();
            moving = starting = false;
            Turning = true;
            turnAngle = Mathf.Clamp(angle, -90f, 90f);
            turnStart = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            clock = distance = 0f;
            motion = bank.turns[0];
            var best = float.PositiveInfinity;
            foreach (var turn in bank.turns) {
                var maximum = turn.yaws[turn.yaws.Length - 1];
                if (Mathf.Sign(maximum) != Mathf.Sign(turnAngle)) continue;
                var delta = Mathf.Abs(maximum - turnAngle);
                if (delta < best) {
                    best = delta;
                    motion = turn;
                }
            }
            AuthoredTime = 0f;
            CanTranslate = false;
            TurnRotation = turnStart;
        }

        /// <summary>
        /// Clears the trajectory, three-support and body-foot state. It keeps narrow mode only if
        /// the rig is still at the passage. Clearing Initialized makes the next plan call run
        /// InitializeAuthored again.
        /// </summary>
        public void ResetAfterInterrupt() {
            DiscardTrajectoryAbortRescue("physical-reset");
            ResetTrajectoryAbort();
            ResetBodyThreeSupport();
            InvalidateLocomotionSource();
            ResetRetainedBodyFeet();
            ResetBodyFootPlanner();
            keepNarrowAfterInterrupt = NarrowMode && StillAtPassage();
            Initialized = false;
        }

        /// <summary>
        /// Casts down at each sole offset, and in terrain mode also ±0.03 along traversalDirection.
        /// It fails on any miss, on a normal with y below 0.75, or in narrow mode on a hit more
        /// than 0.12 from root height. The target rises to the highest hit plus 0.001. It succeeds
        /// only when the hits differ by less than 0.005; hits at 0.010 and 0.013 differ by 0.003,
        /// which counts as flat.
        /// </summary>
        bool Ground(int leg, Vector3 position, Quaternion rotation, out Vector3 target, out float height) {
            var walker = bridge.poses.walker;
            var lowest = float.PositiveInfinity;
            var highest = float.NegativeInfinity;
            foreach (var soleOffset in walker.rig.legs[leg].soleOffsets) {
                for (var side = TerrainMode ? -1 : 0; side <= (TerrainMode ? 1 : 0); side++) {
                    var probe = position + rotation * soleOffset + traversalDirection * (side * 0.03f);
                    // In compact mode the ray starts 1 above the probe and reaches 2, otherwise
                    // 0.55 and 1.5.
                    if (!Physics.Raycast(probe + Vector3.up * (CompactMode ? 1f : 0.55f), Vector3.down, out var hit, CompactMode ? 2f : 1.5f, walker.groundMask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.75f || NarrowMode && Mathf.Abs(hit.point.y - transform.position.y) > 0.12f) {
                        target = position;
                        height = 0f;
                        return false;
                    }
                    lowest = Mathf.Min(lowest, hit.point.y - probe.y);
                    highest = Mathf.Max(highest, hit.point.y - probe.y);
                }
            }
            target = position + Vector3.up * (highest + 0.001f);
            height = target.y - 0.111f;
            return highest - lowest < 0.005f;
        }

        /// <summary>
        /// Tries each footing offset along the travel direction first. In terrain mode it then
        /// searches outward in 0.005 steps, behind before ahead, up to 0.15 either way, returning
        /// the first flat spot.
        /// </summary>
        bool FindGround(int leg, Vector3 position, Quaternion rotation, out Vector3 target, out float height) {
            var direction = CompactMode && !Turning ? traversalDirection : transform.forward;
            foreach (var offset in footingOffsets) {
                if (Ground(leg, position + direction * offset, rotation, out target, out height)) return true;
            }
            if (TerrainMode) {
                for (var step = 1; step <= 30; step++) {
                    for (var sign = -1; sign <= 1; sign += 2) {
                        if (Ground(leg, position + direction * (step * 0.005f * sign), rotation, out target, out height)) return true;
                    }
                }
            }
            target = position;
            height = 0f;
            return false;
        }
    }
}
