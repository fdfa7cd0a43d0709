/*
 * Handles physical obstacles for the authoritative navigator: it probes for and pushes, nudges or
 * breaks doors, checks whether a turn or heading change would collide, shoves tumbled players out
 * of the way, and records steep rib contacts with terrain. ProbeDoorAhead casts ahead and decides
 * whether the hit blocks the passage, then hands it to TryPushDoor. TryPushDoor either nudges a
 * loose leaf, asks combat to begin a door strike, or applies a hinge push and reports the swing to
 * doorProgress and ObserveDoorOpening, which may invalidate the route. The door timers doorPushAt,
 * doorProbeAt and doorBrakeUntil, the lastPushed* fields and the turn-probe cache are state shared
 * across physics steps. FixedUpdate drives TickNavigation between the combat overlay restore and
 * the gait attack presentation.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using REPOLib.Modules;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>
        /// Returns true when a loose leaf was nudged, a door strike began, or a hinge push was
        /// applied. It returns false on every rejection, including cooldown, the wrong layer, a
        /// leaf that is not first on the ray, or a leaf that is already near its opening target.
        /// </summary>
        bool TryPushDoor(Collider obstruction, Vector3 approach, bool firstOnRoute = false, bool blocksPassage = false, bool favorOpening = false)
        {
            double now = Time.timeAsDouble;
            // Fixture mode, a non-authoritative client, a missing collider, or a door strike
            // already in progress all end the attempt before any state changes.
            if (fixtureMode || !Authority || !obstruction || (bridge.combat && bridge.combat.DoorStrikeActive)) return false;
            var leaf = obstruction.attachedRigidbody;
            // This diagnostic fires only for opening-biased probes and is throttled to one event
            // every 0.25 s through doorContactReportAt.
            if (ObruchnikDiagnostics.Enabled && favorOpening && (leaf || obstruction.transform.parent?.name.Contains("Door") == true) && now >= doorContactReportAt)
            {
                doorContactReportAt = now + 0.25;
                var contactHinge = leaf ? leaf.GetComponent<HingeJoint>() : null;
                ObruchnikDiagnostics.Event(bridge, "door-gait-obstruction", new JObject
                {
                    ["obstruction"] = obstruction.name,
                    ["parent"] = obstruction.transform.parent?.name,
                    ["leaf"] = leaf ? leaf.name : null,
                    ["layer"] = leaf ? LayerMask.LayerToName(leaf.gameObject.layer) : null,
                    ["nativeDoor"] = obstruction.GetComponentInParent<DirtFinderMapDoor>() != null,
                    ["kinematic"] = leaf && leaf.isKinematic,
                    ["canSwing"] = ObruchnikDoorPush.CanSwing(leaf, contactHinge),
                    ["distance"] = Vector3.Distance(bridge.poses.body.position + Vector3.up * 1.1f, obstruction.bounds.center),
                    ["angle"] = contactHinge ? (float?)contactHinge.angle : null,
                    ["cooldown"] = now < doorPushAt
                });
            }
            // A passage-blocking leaf met during Chase or Search may bypass the push cooldown if
            // doorProgress says a break can be requested for that leaf. Otherwise the cooldown
            // rejects the attempt.
            bool cooling = now < doorPushAt;
            bool breakRequest = blocksPassage && (Mind.State == MindState.Chase || Mind.State == MindState.Search) && leaf && doorProgress.CanRequestBreak(leaf.GetInstanceID(), now);
            if (cooling && !breakRequest) return false;
            // An unhinged, non-kinematic leaf on the PhysGrabObject layer is treated as loose
            // debris and nudged rather than swung. This happens only for the first hit on the
            // route when opening is favored.
            if (favorOpening && firstOnRoute && leaf && !leaf.isKinematic && leaf.gameObject.layer == LayerMask.NameToLayer("PhysGrabObject") && !leaf.GetComponent<HingeJoint>())
                return TryNudgeLoosePassageDoor(obstruction, leaf, approach, now);
            // Past this point only non-kinematic bodies on the PhysGrabObjectHinge layer qualify.
            if (!leaf || leaf.isKinematic || leaf.gameObject.layer != LayerMask.NameToLayer("PhysGrabObjectHinge")) return false;
            // A 0.25 s cooldown is reserved before the stricter checks, so a leaf that keeps
            // failing them is not re-examined every step. During a break request the existing
            // deadline is left unchanged.
            if (!cooling) doorPushAt = now + 0.25;
            // The leaf must sit under a DirtFinderMapDoor, carry hinge, joint and grab components,
            // be alive and swingable, and must not be the shop keycard door's hinged object.
            if (!leaf.GetComponentInParent<DirtFinderMapDoor>() || !leaf.TryGetComponent(out PhysGrabHinge hinge) || !leaf.TryGetComponent(out HingeJoint joint) || !leaf.TryGetComponent(out PhysGrabObject grab) || grab.dead || doorDead(hinge) || !ObruchnikDoorPush.CanSwing(leaf, joint) || (ShopKeycardDoor.instance && ShopKeycardDoor.instance.hingedPhysGrabObject == grab)) return false;
            Vector3 contact = obstruction.bounds.center;
            Vector3 root = bridge.poses.body.position + Vector3.up * 1.1f;
            Vector3 toContact = contact - root;
            float distance = toContact.magnitude;
            // Contacts over 2 m from the point 1.1 m above the body are out of reach. Contacts
            // under 1 cm are rejected so the division in the direction below stays finite.
            if (distance > 2f || distance < .01f) return false;
            if (!firstOnRoute)
            {
                // Callers other than the probe must show that this leaf is the first obstacle on
                // the ray to its centre. The 5 cm margin lets the cast reach the leaf's own
                // surface.
                var first = FirstObstacle(root, toContact / distance, distance + .05f);
                if (!first || first.attachedRigidbody != leaf) return false;
            }
            int id = leaf.GetInstanceID();
            // While the brake window runs, an unheld leaf that was just pushed and is within 12°
            // of its opening target is left to swing. For example, with a 90° target the push
            // stops at 78°. A blocked passage overrides this.
            if (leaf == lastPushedDoor && now < doorBrakeUntil && !(grab.playerGrabbing?.Count > 0) && !blocksPassage && Mathf.Abs(joint.angle) >= ObruchnikDoorPush.OpeningTarget(joint) - 12f)
                return false;
            var op = new DoorStrikeTarget(obstruction, leaf, hinge, joint, grab, approach);
            // The strike starts only if combat is active, DoorStrikeObstruction confirms that the
            // leaf still closes the lane, and combat accepts the strike.
            if (breakRequest && bridge.combat && bridge.combat.isActiveAndEnabled && DoorStrikeObstruction(op, out _, out Vector3 strikePoint) && bridge.combat.TryBeginDoorStrike(op, strikePoint, now)) return true;
            // A break request that could not start a strike does not fall through to a push while
            // the cooldown is still running.
            if (cooling) return false;
            // The opening bias is dropped while a player holds the leaf. TryApply reports whether
            // a push was applied, and a false result leaves no progress or brake state behind.
            bool waiting = ObruchnikDoorPush.TryApply(leaf, joint, contact, approach, doorClosed(hinge), favorOpening && !(grab.playerGrabbing?.Count > 0));
            if (!waiting) return false;
            // The attempt is registered first, then the current angle is observed, so doorProgress
            // measures swing from this push onward.
            doorProgress.BeginAttempt(id, joint.angle, now);
            ObserveDoorOpening(id, joint.angle, now);
            // Switching to a different leaf clears the old brake window. A new 2.5 s window opens
            // only for an unheld leaf still under 70°.
            if (leaf != lastPushedDoor) doorBrakeUntil = 0.0;
            if (waiting && !(grab.playerGrabbing?.Count > 0) && Mathf.Abs(joint.angle) < 70f) doorBrakeUntil = now + 2.5;
            lastPushedGrab = grab;
            lastPushedDoor = leaf;
            lastPushedHinge = joint;
            bool working = doorProgress.Working(id, now);
            // A push that doorProgress sees working is repeated after 0.45 s. A stalled one waits
            // 1.25 s.
            doorPushAt = now + (working ? .45 : 1.25);
            if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.DoorPush(bridge, obstruction, grab.playerGrabbing?.Count > 0, false);
            return true;
        }

        /// <summary>
        /// Whether the struck leaf still closes the lane along its approach, and the point to strike:
        /// the leaf's point nearest the strike origin 1.1 m above the body. When it does not, the
        /// reason says why: "leaf-unavailable" once the leaf can no longer swing or break,
        /// "released" once the player who held it at the start has let go, "opening" within 12° of
        /// its opening target, "lane-clear" when the movement capsule swept 2 m along the approach
        /// meets nothing, and "lane-obstructed" when it meets another body first.
        /// </summary>
        internal bool DoorStrikeObstruction(DoorStrikeTarget target, out string reason, out Vector3 point)
        {
            reason = null;
            point = default;
            if (!target.Shape || !target.Leaf || !target.Hinge || !target.Joint || !target.Grab || target.Grab.dead || doorDead(target.Hinge) || !ObruchnikDoorPush.CanSwing(target.Leaf, target.Joint))
            { reason = "leaf-unavailable"; return false; }
            if (target.WasHeld && !(target.Grab.playerGrabbing?.Count > 0)) { reason = "released"; return false; }
            if (Mathf.Abs(target.Joint.angle) >= ObruchnikDoorPush.OpeningTarget(target.Joint) - 12f) { reason = "opening"; return false; }
            // A missing movement capsule is also reported as "lane-clear", because nothing can be
            // swept.
            if (!bridge.poses.MovementCapsule || CapsuleCorridorClear(target.Approach, 2f, out var blocker, Vector3.zero, true) || !blocker) { reason = "lane-clear"; return false; }
            if (blocker.attachedRigidbody != target.Leaf) { reason = "lane-obstructed"; return false; }
            // The strike point is computed only after every check passes. On failure it stays
            // default.
            point = target.Shape.ClosestPoint(bridge.poses.body.position + Vector3.up * 1.1f);
            return true;
        }

        /// <summary>
        /// Pushes an unhinged door leaf with a single impulse at its point nearest the body. It
        /// returns false without side effects when the leaf is held, too far away, or already
        /// moving away.
        /// </summary>
        bool TryNudgeLoosePassageDoor(Collider obstruction, Rigidbody leaf, Vector3 approach, double now)
        {
            if (!leaf.GetComponentInParent<DirtFinderMapDoor>() || !leaf.TryGetComponent(out PhysGrabObject grab) || grab.dead || grab.playerGrabbing?.Count > 0 || (ShopKeycardDoor.instance && ShopKeycardDoor.instance.hingedPhysGrabObject == grab)) return false;
            Vector3 root = bridge.poses.body.position + Vector3.up * 1.1f;
            Vector3 attach = obstruction.ClosestPoint(root);
            Vector3 outward = Vector3.ProjectOnPlane(approach, Vector3.up).normalized;
            Vector3 passage = authored.PassageAxis;
            // When the flattened approach points broadly along the passage axis (dot above 0.25),
            // the impulse follows the passage axis, so debris is cleared down the corridor rather
            // than sideways.
            if (Vector3.Dot(outward, passage) > .25f) outward = passage;
            // A vertical approach normalizes to zero and fails the 0.9 length test. A leaf already
            // moving outward faster than 0.8 m/s needs no further nudge.
            if ((attach - root).sqrMagnitude > 2.15f * 2.15f || outward.sqrMagnitude < .9f || Vector3.Dot(leaf.velocity, outward) > .8f) return false;
            // The leaf counts as fallen when its up axis is tilted more than about 69.5° from
            // vertical (|dot| under 0.35). A fallen leaf gets an upward component added so it
            // lifts off the floor.
            bool fallen = Mathf.Abs(Vector3.Dot(leaf.transform.up, Vector3.up)) < .35f;
            Vector3 impulse = fallen ? (outward + Vector3.up * .45f).normalized : outward;
            // The impulse scales with mass and is clamped to 2–8. A 3 kg leaf gets 4.5, and a 10
            // kg leaf is capped at 8.
            leaf.AddForceAtPosition(impulse * Mathf.Clamp(leaf.mass * 1.5f, 2f, 8f), attach, ForceMode.Impulse);
            doorPushAt = now + .4;
            if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Event(bridge, "door-debris-nudge", new JObject { ["leaf"] = leaf.name, ["distance"] = Vector3.Distance(root, attach), ["fallen"] = fallen });
            return true;
        }

        /// <summary>
        /// Marks the route dirty whenever doorProgress reports an opening change. A replan is
        /// forced at most every 0.5 s, and only while the agent is enabled, on the navmesh and not
        /// computing a path.
        /// </summary>
        void ObserveDoorOpening(int id, float angle, double now)
        {
            if (doorProgress.Observe(id, angle, now)) doorRouteDirty = true;
            if (!doorRouteDirty || now < doorRouteRefreshAt || !agent.enabled || !agent.isOnNavMesh || agent.pathPending) return;
            doorRouteDirty = false;
            // A complete existing path is kept. The dirty flag is cleared without replanning or
            // advancing the refresh timer.
            if (agent.hasPath && agent.pathStatus == NavMeshPathStatus.PathComplete) return;
            doorRouteRefreshAt = now + .5;
            // Clearing goalValid forces the navigator to rebuild its goal and path.
            goalValid = false;
        }

        /// <summary>
        /// Casts 1.1 m above the given root along the flattened direction and passes whatever it
        /// hits to TryPushDoor as the first obstacle on the route. A null hit is rejected there.
        /// </summary>
        void ProbeDoorAhead(Vector3 root, Vector3 direction, float distance = 1.6f, bool checkPassage = false, bool favorOpening = false, bool bodyOnly = false)
        {
            double now = Time.timeAsDouble;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            // A retry is allowed while the last pushed leaf may be broken. It shortens the probe
            // interval from 0.25 s to 0.06 s and ignores the push cooldown.
            bool passageRetry = checkPassage && lastPushedDoor && doorProgress.CanRequestBreak(lastPushedDoor.GetInstanceID(), now);
            if (fixtureMode || now < doorProbeAt || (now < doorPushAt && !passageRetry) || direction.sqrMagnitude < .5f) return;
            doorProbeAt = now + (passageRetry ? .06 : .25);
            var obstacle = FirstObstacle(root + Vector3.up * 1.1f, direction, distance);
            // The passage counts as blocked only during Chase or Search, and only when the capsule
            // sweep's blocker belongs to the same rigidbody as the ray hit.
            bool blocksPassage = checkPassage && (Mind.State == MindState.Chase || Mind.State == MindState.Search) && obstacle && bridge.poses.MovementCapsule && !CapsuleCorridorClear(direction, distance, out var blocker, Vector3.zero, bodyOnly) && blocker && blocker.attachedRigidbody == obstacle.attachedRigidbody;
            TryPushDoor(obstacle, direction, true, blocksPassage, favorOpening);
        }

        /// <summary>
        /// Recursively rebuilds the transform hierarchy with bare GameObjects that keep local pose
        /// and scale. It records each source-to-copy pair in map so callers can find the clone of
        /// any bone.
        /// </summary>
        static Transform CopyTransforms(Transform source, Transform parent, Dictionary<Transform, Transform> map)
        {
            var copy = new GameObject(source.name).transform;
            copy.SetParent(parent, false);
            copy.localPosition = source.localPosition;
            copy.localRotation = source.localRotation;
            copy.localScale = source.localScale;
            map.Add(source, copy);
            foreach (Transform child in source) CopyTransforms(child, copy, map);
            return copy;
        }

        /// <summary>
        /// Lazily builds a hidden, unsaved clone of this hierarchy with an animator bound to the
        /// real avatar and controller. TurnClear can then sample turn clips on it without moving
        /// the real body.
        /// </summary>
        void TurnGhost()
        {
            if (turnGhost) return;
            turnGhostParent = new GameObject("Obruchnik turn clearance query") { hideFlags = HideFlags.HideAndDontSave };
            var map = new Dictionary<Transform, Transform>();
            turnGhost = CopyTransforms(transform, turnGhostParent.transform, map).gameObject;
            var animator = turnGhost.AddComponent<Animator>();
            animator.runtimeAnimatorController = bridge.poses.animator.runtimeAnimatorController;
            animator.avatar = bridge.poses.animator.avatar;
            animator.applyRootMotion = false;
            animator.Rebind();
            // The animator stays disabled. The pose changes only through explicit SampleAnimation
            // calls.
            animator.enabled = false;
            turnGhostBones = new Transform[bridge.poses.walker.guard.skin.Length];
            // turnGhostBones is index-aligned with the guard skin array, so hull i is posed by the
            // cloned bone i.
            for (int i = 0; i < turnGhostBones.Length; i++) turnGhostBones[i] = map[bridge.poses.walker.guard.skin[i].transform];
        }

        /// <summary>
        /// Simulates the turn clip that best matches the requested direction on the ghost and tests
        /// every guard hull against solid geometry at each sample. On a block it sets BlockReason.
        /// </summary>
        bool TurnClear(Vector3 direction)
        {
            double now = Time.timeAsDouble;
            if (now < turnProbeAt)
            {
                var deltaPosition = transform.position - turnProbePosition;
                // The previous answer is reused for 0.25 s while the body has moved less than 2 cm
                // (squared 0.0004) and both heading and direction changed by under 1°.
                if (deltaPosition.sqrMagnitude < .0004f && Quaternion.Angle(transform.rotation, turnProbeHeading) < 1f && Vector3.Angle(direction, turnProbeDirection) < 1f)
                {
                    if (!turnProbeClear) BlockReason = turnProbeReason;
                    return turnProbeClear;
                }
            }
            ++TurnChecks;
            turnProbeAt = now + .25;
            turnProbePosition = transform.position;
            turnProbeHeading = transform.rotation;
            turnProbeDirection = direction;
            turnProbeClear = true;
            turnProbeReason = null;
            // SyncTransforms makes colliders match transforms moved this step before the overlap
            // queries run.
            Physics.SyncTransforms();
            TurnGhost();
            // The requested turn is clamped to ±90°. A clip qualifies only if its final yaw has
            // the same sign, and Mathf.Sign(0) counts as positive. For a 50° request with clips of
            // 45°, 90° and −90°, the 45° clip wins with a score of 5.
            float signed = Mathf.Clamp(Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), direction, Vector3.up), -90f, 90f);
            var best = float.PositiveInfinity;
            ObruchnikLocomotionBank.Motion motion = null;
            foreach (var clip in authored.bank.turns)
            {
                float yaw = clip.yaws[^1];
                if (Mathf.Sign(yaw) != Mathf.Sign(signed)) continue;
                float score = Mathf.Abs(yaw - signed);
                if (score < best) { best = score; motion = clip; }
            }
            if (motion == null) { BlockReason = "turn-clip-missing"; return false; }
            Vector3 origin = transform.position;
            turnGhost.transform.SetPositionAndRotation(origin, transform.rotation);
            turnGhost.transform.localScale = transform.lossyScale;
            // The step is the shorter of the physics step and 1/60 s. A 1 s clip at a 0.02 s fixed
            // step gives 60 intervals and 61 sampled poses.
            int samples = Mathf.CeilToInt(motion.duration / Mathf.Min(Time.fixedDeltaTime, 1f / 60f));
            var hulls = bridge.poses.walker.guard.skin;
            Vector3[] previous = new Vector3[hulls.Length];
            TurnQueryMotion = 0f;
            for (int step = 0; step <= samples; ++step)
            {
                float time = motion.duration * step / samples;
                motion.clip.SampleAnimation(turnGhost, time);
                // The clip's yaw is rescaled to the requested angle. The 45° clip used for a 50°
                // request rotates by 50/45 of its own yaw at each time.
                Quaternion swing = Quaternion.Euler(0f, motion.Yaw(time) * signed / motion.yaws[^1], 0f);
                for (int i = 0; i < hulls.Length; ++i)
                {
                    var hull = hulls[i];
                    var bone = turnGhostBones[i];
                    // TurnQueryMotion records the largest displacement of any bone from its first
                    // sample, so a clip that never moves the ghost can be detected afterwards.
                    if (step == 0) previous[i] = bone.position; else TurnQueryMotion = Mathf.Max(TurnQueryMotion, Vector3.Distance(previous[i], bone.position));
                    var bounds = hull.sharedMesh.bounds;
                    Vector3 center = origin + swing * (bone.TransformPoint(bounds.center) - origin);
                    var s = bone.lossyScale; s = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z));
                    // A bounding sphere around the scaled mesh bounds gathers candidates cheaply
                    // before the exact penetration test.
                    float radius = Vector3.Scale(bounds.extents, s).magnitude;
                    int overlaps = Physics.OverlapSphereNonAlloc(center, radius + .003f, turnNearby, (int)bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
                    // A full result buffer may have dropped colliders, so it is treated as blocked
                    // rather than assumed clear.
                    if (overlaps == turnNearby.Length) { turnProbeClear = false; turnProbeReason = "turn-query-full"; break; }
                    Vector3 position = origin + swing * (bone.position - origin);
                    Quaternion rotation = swing * bone.rotation;
                    for (int n = 0; n < overlaps; ++n)
                    {
                        var obstacle = turnNearby[n];
                        if (obstacle.attachedRigidbody == bridge.poses.body || obstacle.transform.IsChildOf(transform)) continue;
                        if (Physics.ComputePenetration(hull, position, rotation, obstacle, obstacle.transform.position, obstacle.transform.rotation, out Vector3 separationDirection, out float separationDistance) && separationDistance > .0005f)
                        {
                            // Foot and lower-support hulls may press by less than 2.5 cm into a
                            // surface that pushes them upward and whose top is within 4 cm of the
                            // root height, which is ordinary standing contact.
                            if ((hull.name.Contains("FootCarrier") || hull.name.Contains("SupportLower")) &&
                                separationDirection.y > .8f && obstacle.bounds.max.y <= origin.y + .04f && separationDistance < .025f) continue;
                            turnProbeClear = false;
                            turnProbeReason = $"turn-clearance:{hull.name} vs {obstacle.name} parent={obstacle.transform.parent?.name} depth={separationDistance}";
                            break;
                        }
                    }
                    if (!turnProbeClear) break;
                }
                if (!turnProbeClear) break;
            }
            // A clear result from a pose that moved less than 1 mm is not trusted, because the
            // sampled animation evidently did not apply.
            if (turnProbeClear && TurnQueryMotion < .001f) { turnProbeClear = false; turnProbeReason = "turn-query-pose-not-sampled"; }
            if (!turnProbeClear) BlockReason = turnProbeReason;
            return turnProbeClear;
        }

        /// <summary>
        /// Checks whether rotating the current hull poses about the root to the given heading would
        /// make any hull penetrate solid geometry. Narrow mode delegates to the authored pose
        /// check.
        /// </summary>
        bool MovingTurnClear(Quaternion heading, out string reason)
        {
            reason = null;
            if (authored && authored.NarrowMode) return authored.TurningPoseClear(heading, out reason);
            // Only the yaw difference from the current heading is applied. Under 0.1° there is
            // nothing to test.
            var rotation = heading * Quaternion.Inverse(Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
            if (Quaternion.Angle(Quaternion.identity, rotation) < .1f) return true;
            var rootPosition = transform.position;
            bool fixedAttack = bridge.combat && (bridge.combat.MotionControl == CombatMotionControl.StrikeFixedPose ||
                                                 bridge.combat.MotionControl == CombatMotionControl.AfterAttackDelay);
            foreach (var part in bridge.poses.hulls)
            {
                // The approved attack silhouette is allowed to clear its own
                // authored strike. Every other moving part, including the rest
                // of that arm, is still checked against the world.
                if (fixedAttack && part.name.Contains("_Arm_Front")) continue;
                var bounds = part.bounds;
                // Each hull's world bounds, rotated about the root, select candidates. The 3 mm
                // padding catches surfaces just touching.
                int overlaps = Physics.OverlapBoxNonAlloc(rootPosition + rotation * (bounds.center - rootPosition),
                    bounds.extents + Vector3.one * .003f, turnNearby, rotation,
                    (int)bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
                if (overlaps == turnNearby.Length) { reason = "query-full"; return false; }
                Vector3 position = rootPosition + rotation * (part.transform.position - rootPosition);
                Quaternion meshRotation = rotation * part.transform.rotation;
                for (int n = 0; n < overlaps; ++n)
                {
                    var obstacle = turnNearby[n];
                    if (obstacle.attachedRigidbody == bridge.poses.body) continue;
                    if (Physics.ComputePenetration(part, position, meshRotation, obstacle,
                        obstacle.transform.position, obstacle.transform.rotation, out Vector3 separationDirection, out float separationDistance) &&
                        separationDistance > .0005f)
                    {
                        // Foot or ankle hulls may rest up to 2.5 cm into a static support-layer
                        // surface whose normal is near vertical (y above 0.85) and whose top is
                        // within 4 cm of the root.
                        if (Technical.ObruchnikTerrainSkinGuard.FootOrAnkle(part) && !obstacle.attachedRigidbody &&
                            ((bridge.poses.supportMask.value & 1 << obstacle.gameObject.layer) != 0) && separationDirection.y > .85f &&
                            obstacle.bounds.max.y <= rootPosition.y + .04f && separationDistance <= .025f) continue;
                        reason = part.name + " / " + obstacle.name;
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Called after a standing strike. It re-plants the feet only in regular gait, clears
        /// settle, retry and turn-step timers, and forces a fresh goal.
        /// </summary>
        internal void ResumeAfterStandingStrike()
        {
            if (authored && !authored.NarrowMode && !authored.CapsuleGait) authored.RefreshPlantedFeet();
            retryFlatPose = false;
            settleUntil = retryPoseAt = retryPathAt = 0.0;
            poseRejectedAt = double.NaN;
            turnStepUntil = 0.0;
            goalValid = false;
        }

        void FixedUpdate()
        {
            // Only the authority simulates navigation, and nothing runs while a network recovery
            // is pending.
            if (!Initialized || !bridge.Initialized || !Authority || (bridge.network && bridge.network.RecoveryPending)) return;
            // The strike overlay is removed before TickNavigation and the gait attack is presented
            // after it, so navigation works on the plain gait pose and the attack is layered on
            // the result.
            if (bridge.combat) bridge.combat.RestoreGaitAfterStrikeOverlay();
            TickNavigation(Time.fixedDeltaTime);
            if (bridge.combat && bridge.combat.isActiveAndEnabled) bridge.combat.PresentGaitAttack();
        }

        /// <summary>
        /// True when ground lies within 30 cm below the body (the ray starts 10 cm up and runs 40
        /// cm) and is flatter than roughly 41°.
        /// </summary>
        internal bool FloorBelowRoot() =>
            Physics.Raycast(bridge.poses.body.position + Vector3.up * .1f, Vector3.down, out var ground, .4f, (int)bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore) && ground.normal.y > .75f;

        /// <summary>
        /// While running, a live tumble-capable player touched in front of the body, never behind
        /// it, is shoved sideways. This requires floor under the root.
        /// </summary>
        public void ObserveRunningBump(Collider other)
        {
            if (!Initialized || !isActiveAndEnabled || !Authority || !RunningForBump) return;
            var player = ObruchnikDamageBoundary.Player(other);
            var tumble = ObruchnikDamageBoundary.LiveTumble(player);
            if (!tumble || !FloorBelowRoot()) return;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 offset = Vector3.ProjectOnPlane(player.transform.position - transform.position, Vector3.up);
            if (forward.sqrMagnitude < .5f || Vector3.Dot(forward, offset) < 0f) return;
            ShovePlayer(player, tumble, forward, offset);
        }

        void ClearTumbledPlayer(Collider obstacle)
        {
            // Only during Chase, and only for a player already tumbling whose tumble colliders
            // include the one blocking the path.
            if (fixtureMode || Mind.State != MindState.Chase || !obstacle || !FloorBelowRoot()) return;
            var player = ObruchnikDamageBoundary.Player(obstacle);
            var tumble = ObruchnikDamageBoundary.LiveTumble(player);
            if (!tumble || !tumbling(tumble) || Array.IndexOf(tumble.colliders ?? Array.Empty<Collider>(), obstacle) < 0) return;
            var hurtCollider = tumble.hurtCollider;
            // A tumble hurt collider that is active with enemy logic is left alone.
            if (hurtCollider && hurtCollider.isActiveAndEnabled && hurtCollider.enemyLogic) return;
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            if (forward.sqrMagnitude < .5f) return;
            Vector3 offset = Vector3.ProjectOnPlane(obstacle.bounds.center - transform.position, Vector3.up);
            ShovePlayer(player, tumble, forward, offset);
        }

        /// <summary>
        /// Sends the player toward the side of the body's heading they already stand on. The force
        /// is 6 sideways, 2 forward and 1.5 up. A successful tumble grants 0.25 s of bump footing.
        /// </summary>
        void ShovePlayer(PlayerAvatar player, PlayerTumble tumble, Vector3 forward, Vector3 offset)
        {
            Vector3 side = Vector3.Cross(Vector3.up, forward);
            if (Vector3.Dot(side, offset) < 0f) side = -side;
            if (TryTumblePlayer(player, tumble, side * 6f + forward * 2f + Vector3.up * 1.5f)) bumpFootingUntil = Time.timeAsDouble + .25;
        }

        /// <summary>
        /// Pushes the player straight away from the body, defaulting to world right when they are
        /// within 10 cm of its centre. It returns true for any live tumble, even when the
        /// per-player cooldown skipped the push.
        /// </summary>
        internal bool ClearRecoveryPlayer(Collider obstacle)
        {
            var player = ObruchnikDamageBoundary.Player(obstacle);
            var tumble = ObruchnikDamageBoundary.LiveTumble(player);
            if (!tumble) return false;
            Vector3 exit = Vector3.ProjectOnPlane(obstacle.bounds.center - transform.position, Vector3.up);
            if (exit.sqrMagnitude < .01f) exit = Vector3.right;
            TryTumblePlayer(player, tumble, exit.normalized * 6f + Vector3.up * 1.5f);
            return true;
        }

        /// <summary>
        /// Applies one forced tumble per player per 0.65 s. The cooldown is written before the
        /// tumble is requested.
        /// </summary>
        bool TryTumblePlayer(PlayerAvatar player, PlayerTumble tumble, Vector3 force)
        {
            double now = Time.timeAsDouble;
            if (kickCooldown.TryGetValue(player, out double next) && now < next) return false;
            kickCooldown[player] = now + 0.65;
            // Contact grace is started only for a player who was standing, not already tumbling,
            // while a movement capsule exists. It covers the standing body overlapped at that
            // moment.
            bool capsule = !tumbling(tumble) && bridge.poses.MovementCapsule;
            var overlapped = capsule ? ObruchnikDamageBoundary.StandingTargetBody(player) : null;
            // Enemy-hurt suppression and the tumble hold are each raised to at least 0.45 s and
            // never shortened.
            tumble.OverrideEnemyHurt(Mathf.Max(enemyHurtDisabled(tumble), .45f));
            tumble.TumbleRequest(true, false);
            if (capsule) ObruchnikPlayerContactGrace.Begin(bridge, overlapped, tumble);
            tumble.TumbleOverrideTime(Mathf.Max(tumbleHold(tumble), .45f));
            tumble.TumbleForce(force);
            return true;
        }

        /// <summary>
        /// Counts every collision message, but processes contacts only in terrain mode with a ready
        /// pose on the authority.
        /// </summary>
        public void ObserveTerrainCollision(Collision collision)
        {
            ++StepContactMessages;
            if (!Initialized || !Authority || !authored || !authored.TerrainMode || bridge.poses.State != PhysicalPoseState.Ready) return;
            int count = collision.GetContacts(stepContacts);
            for (int i = 0; i < count; ++i)
            {
                var contact = stepContacts[i];
                var body = contact.thisCollider;
                var terrain = contact.otherCollider;
                var normal = contact.normal;
                // Contacts are reoriented so that body is this creature's collider and the normal
                // is flipped to match.
                if (body.attachedRigidbody != bridge.poses.body) { body = contact.otherCollider; terrain = contact.thisCollider; normal = -normal; }
                // Only steep contacts (normal y at most 0.8, about 37° or more from up) on support
                // parts against static or kinematic terrain are recorded. Names _Rib1_ through
                // _Rib4_ map to rib indices 0 through 3.
                if (normal.y <= .8f && body.name.Contains("_Support"))
                {
                    bool staticTerrain = !terrain.attachedRigidbody || terrain.attachedRigidbody.isKinematic;
                    for (int rib = 0; staticTerrain && rib < 4; ++rib)
                        if (body.name.Contains($"_Rib{rib + 1}_"))
                        {
                            authored.ObserveStepContact(rib, body, terrain, normal);
                            ++StepContactConstraints;
                            break;
                        }
                }
            }
        }
    }
}
