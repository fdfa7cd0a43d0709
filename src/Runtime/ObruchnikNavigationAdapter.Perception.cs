/*
 * Handles the perception and placement side of the navigation adapter: it places the enemy at
 * spawn, keeps the vision transform aimed, turns vision, noise, damage and grab events into mind
 * inputs, builds one observation per player, and answers navmesh and physics queries for sight,
 * low cover, cover approach and movement corridors. Most event handlers return early without
 * Authority, and several zero pollAt so the next poll is not delayed. ObserveDamage stores a
 * direction and deadline that InvestigateDamage consumes later. Every non-alloc physics query
 * shares the hits buffer, and in most of them a buffer filled to capacity is treated as blocked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.AI;
using Random = UnityEngine.Random;
#pragma warning disable UDP0002
namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter
    {
        /// <summary>
        /// True only when this component is active and initialized, an authored component exists,
        /// and that component reports BodyThreeSupportOwns.
        /// </summary>
        private bool LocomotionHoldsFace() => isActiveAndEnabled && Initialized && authored && authored.BodyThreeSupportOwns;
        /// <summary>
        /// Tries manual placement when the director has a pending request and native placement
        /// otherwise. On rejection it counts the failure and stores the reason, and an already
        /// spawned parent is despawned with a 2–3 s timer. On success it clears the manual request,
        /// initializes navigation and plays the spawn cue.
        /// </summary>
        private void Spawn()
        {
            if (fixtureMode || !Authority) return;
            var director = parent.GetComponent<ObruchnikDirectorAdapter>();
            // A missing director counts as no manual request, so placement falls back to the
            // native path.
            bool manual = director && director.ManualPending;
            bool accepted = manual ? TryManualPlacement(director.ManualPosition) : TryNativePlacement();
            if (!accepted)
            {
                RejectedSpawns++;
                // With no PresentationFailure from the bridge, a generic reason is stored.
                LastSpawnRejection = bridge.PresentationFailure ?? "no supported native spawn point";
                // Only the first rejection logs a warning; later rejections just raise the
                // counter.
                if (RejectedSpawns == 1) Debug.LogWarning($"Obruchnik rejected spawn: {LastSpawnRejection}");
                if (ObruchnikDirectorAdapter.Spawned(parent))
                {
                    nativeDespawn(parent);
                    parent.DespawnedTimerSet(Random.Range(2f, 3f), true);
                }
                return;
            }
            if (manual)
            {
                director.CompleteManualRequest();
                Debug.Log("Obruchnik manual spawn accepted on checked support.");
            }
            InitializeNavigation();
            // The cue key joins the instance id and frame count, so each spawn of each instance
            // gets its own key.
            bridge.audio.PlayCue("spawn", $"spawn-{GetInstanceID()}-{Time.frameCount}", -1, true);
        }
        /// <summary>
        /// Clears the follow target's local pose and asks the native spawner for a point, returning
        /// false if it finds none. It then moves the visual there, applies any facing, teleports
        /// the native body and rebuilds the presentation. A point the spawner accepts can still
        /// fail here when StandingSupported is false.
        /// </summary>
        private bool TryNativePlacement(Quaternion? facing = null)
        {
            var visual = bridge.nativeBody.followTarget;
            visual.localPosition = Vector3.zero; visual.localRotation = Quaternion.identity;
            if (!SemiFunc.EnemySpawn(bridge.enemy)) return false;
            visual.position = bridge.enemy.transform.position;
            if (facing != null) visual.rotation = facing.Value;
            bridge.nativeBody.Teleport();
            bridge.InitializePresentation();
            return bridge.StandingSupported;
        }
        /// <summary>
        /// Candidates are level points within 12 m of the request (144 = 12²) that have a navmesh
        /// point and lie at least 2.5 m from every live player (6.25 = 2.5²). They are sorted
        /// nearest-first and capped at 12. The scan starts at manualCandidate and wraps, so with 5
        /// candidates and manualCandidate 3 the order is 3, 4, 0, 1, 2.
        /// </summary>
        private bool TryManualPlacement(Vector3 requested)
        {
            var players = SemiFunc.PlayerGetList();
            var nearest = PlayerAvatar.instance;
            var candidates = UnityEngine.Object.FindObjectsOfType<LevelPoint>().Where(point =>
            {
                Vector3 at = point.transform.position;
                // Missing, disabled or dead players do not count toward the 2.5 m spacing rule.
                return (at - requested).sqrMagnitude <= 144f && NavPoint(at, out _) && players.All(player => !player || disabled(player) || dead(player) || ((player.transform.position - at).sqrMagnitude >= 6.25f));
            }).OrderBy(point => (point.transform.position - requested).sqrMagnitude).Take(12).ToArray();
            for (int index = 0; index < candidates.Length; index++)
            {
                int pick = (manualCandidate + index) % candidates.Length;
                var point = candidates[pick];
                firstPoint(parent, point); firstPointUsed(parent, false);
                // Faces PlayerAvatar.instance when it exists, otherwise the requested position.
                Vector3 toward = nearest ? nearest.transform.position : requested;
                Vector3 horizontal = Vector3.ProjectOnPlane(toward - point.transform.position, Vector3.up);
                // Facing is set only when the horizontal offset exceeds 0.1 m (0.01 = 0.1²), so
                // LookRotation never gets a near-zero vector.
                Quaternion? facing = horizontal.sqrMagnitude > .01f ? Quaternion.LookRotation(horizontal) : null;
                if (TryNativePlacement(facing)) { manualCandidate = 0; return true; }
                // If the parent is not spawned after a failed attempt, the scan stops and the next
                // start index is saved, so pick 4 of 5 stores 0. While the parent is still
                // spawned, the loop moves on to the next candidate.
                if (!ObruchnikDirectorAdapter.Spawned(parent)) { manualCandidate = (pick + 1) % candidates.Length; return false; }
            }
            // Also reached when no level point qualifies, because the loop never runs.
            return false;
        }
        /// <summary>
        /// Places the vision transform at the mount offset, with only yaw taken from the authored
        /// sight direction or transform.forward. When the flattened direction is near zero
        /// (sqrMagnitude ≤ 0.001), the previous pose is kept.
        /// </summary>
        private void UpdateVisionAnchor()
        {
            if (!visionMount) return;
            var direction = authored ? authored.SightDirection : transform.forward;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (direction.sqrMagnitude > .001f)
                vision.VisionTransform.SetPositionAndRotation(visionMount.TransformPoint(visionOffset), Quaternion.LookRotation(direction));
        }
        /// <summary>
        /// LateUpdate runs after every Update, so the anchor follows poses that were set earlier in
        /// the frame.
        /// </summary>
        private void LateUpdate()
        {
            if (fixtureMode || !Authority || !bridge.Initialized) return;
            UpdateVisionAnchor();
        }
        /// <summary>
        /// Counts the event and zeroes pollAt, the same reset used by grab detection and Resume.
        /// </summary>
        private void Vision()
        {
            if (!Authority) return;
            VisionEvents++; pollAt = 0;
        }
        /// <summary>
        /// Records the noise point, passes it to the mind, and plays the investigate reaction only
        /// when the mind is now in Investigate.
        /// </summary>
        private void Noise()
        {
            if (!Initialized || !Authority) return;
            NoiseEvents++; LastNoise = noisePoint(investigate);
            Mind.Noise(Time.timeAsDouble, Point(LastNoise));
            if (Mind.State == MindState.Investigate) bridge.poses.reactions.InvestigateNoise(Time.timeAsDouble);
        }
        /// <summary>
        /// Accepted only when the mind can investigate or is suspended. The flattened hit direction
        /// is reversed and kept for 8 s until InvestigateDamage uses it.
        /// </summary>
        internal void ObserveDamage(Vector3 direction)
        {
            if (!Initialized || !Authority || (!Mind.CanInvestigate && Mind.State != MindState.Suspended)) return;
            direction = Vector3.ProjectOnPlane(direction, Vector3.up);
            float valid = direction.sqrMagnitude;
            // The negated comparison also rejects NaN, since NaN > x is false; infinite lengths
            // are rejected as well.
            if (!(valid > .0001f) || float.IsInfinity(valid)) return;
            pendingDamageDirection = -direction.normalized;
            pendingDamageUntil = Time.timeAsDouble + 8;
        }
        /// <summary>
        /// Runs at most once per stored damage event, because the deadline is cleared before any
        /// other check. It aims 5 m along the stored direction from the navmesh point under root. A
        /// navmesh edge met sooner pulls the target back 0.15 m, so an edge at 2 m gives 1.85 m. An
        /// edge at 0.3 m gives 0.15 m, which is under the required 0.35 m, and the event is
        /// dropped.
        /// </summary>
        private void InvestigateDamage(Vector3 root, double now)
        {
            if (now >= pendingDamageUntil) return;
            pendingDamageUntil = 0;
            if (!Mind.CanInvestigate || !NavPoint(root, out Vector3 start)) return;
            var target = start + pendingDamageDirection * 5;
            if (NavMesh.Raycast(start, target, out var edge, Query)) target = edge.position - pendingDamageDirection * .15f;
            if (Vector3.Dot(target - start, pendingDamageDirection) < .35f || !CanReach(target)) return;
            Mind.Noise(now, Point(target));
            bridge.poses.reactions.InvestigateNoise(now);
        }
        private void Grabbed() => ObserveGrabber(grabbingPlayer(bridge.nativeBody));
        /// <summary>
        /// Ignores grabs while dead, held, stunned, frozen or not in the Ready pose, and ignores
        /// invalid players. Each call extends a 0.3 s provocation window. The log line and the
        /// pollAt reset happen only for a new grabber or after the window has lapsed, so a grab
        /// that keeps refreshing logs once.
        /// </summary>
        internal void ObserveGrabber(PlayerAvatar player)
        {
            if (fixtureMode || !Initialized || !bridge.Initialized || !Authority || bridge.Dead || bridge.NativeHeld || bridge.poses.State != PhysicalPoseState.Ready || bridge.enemy.IsStunned() || bridge.enemy.FreezeTimer > 0) return;
            if (!player || !player.photonView || disabled(player) || dead(player)) return;
            double now = Time.timeAsDouble;
            if (grabProvoker != player || now >= grabProvokedUntil) { pollAt = 0; Debug.Log("Obruchnik noticed a player grabbing it."); }
            grabProvoker = player; grabProvokedUntil = now + .3;
        }
        /// <summary>
        /// Clears detour, corridor, retry and settle state after a physical interrupt. It takes the
        /// body's actual position as lastBody and keeps only the current yaw as holdRotation. It
        /// then re-snaps the agent and resets the walker's tracking.
        /// </summary>
        private void Resume(Vector3 actual)
        {
            CancelDetour();
            directProbeAt = 0;
            EndBodyCorridor("physical-resume");
            detourRouteAdvancePending = false;
            if (authored) authored.ResetAfterInterrupt();
            lastBody = actual; driveSpeed = 0;
            holdRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            goalValid = retryFlatPose = false;
            settleUntil = retryPoseAt = retryPathAt = detourUntil = turnStepUntil = 0;
            // These two are set to NaN while the timers above are zeroed; any comparison with NaN
            // is false.
            pollAt = 0; supportLostAt = poseRejectedAt = double.NaN;
            SyncAgent();
            bridge.poses.walker.ResetPhysicalTracking();
            if (fixtureMode) bridge.poses.body.isKinematic = false;
        }
        /// <summary>
        /// Throws outside fixture mode; in fixture mode the given samples replace the observation
        /// array.
        /// </summary>
        public void SetFixtureObservations(AiObservation[] samples) { if (!fixtureMode) throw new InvalidOperationException("Normalized fixture observations are test-only"); observations = samples; }
        public bool LineOfSight(Vector3 position, PlayerAvatar target = null) => ClearSightRay(vision.VisionTransform.position, position, target);
        // Query-full and every meaningful body or geometry hit fail closed.
        private bool ClearSightRay(Vector3 origin, Vector3 position, PlayerAvatar target)
        {
            Vector3 delta = position - origin;
            float distance = delta.magnitude;
            // A target past the vision distance, with a 0.1 mm tolerance, is never visible.
            if (distance > vision.VisionDistance + .0001f) return false;
            // Under 1 mm counts as visible, which also avoids dividing by a near-zero distance on
            // the next line.
            if (distance < .001f) return true;
            int count = Physics.RaycastNonAlloc(origin, delta / distance, hits, distance, (int)visionMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            for (int index = 0; index < count; index++)
            {
                Collider collider = hits[index].collider;
                // Hits on the enemy's own rigidbody never block sight.
                if (collider.attachedRigidbody == bridge.poses.body) continue;
                // With no target, any other hit blocks; with a target, only colliders belonging to
                // that same player are passed through.
                if (!target || ObruchnikDamageBoundary.Player(collider) != target) return false;
            }
            return true;
        }
        /// <summary>
        /// Detects a crouching player within 2.5 m horizontally whose body base is within 0.32 m of
        /// this root height. A ray cast up 1.2 m from 0.25 m above that base must meet a
        /// downward-facing surface (normal.y ≤ −0.65) that is neither this body nor a player.
        /// Contact also needs clear sight from 0.48 m above the root to the player's body center or
        /// nearest point.
        /// </summary>
        internal bool LowCoverContact(PlayerAvatar player, Vector3 feet)
        {
            if (Vector3.ProjectOnPlane(feet - transform.position, Vector3.up).sqrMagnitude > 6.25f || !ObruchnikDamageBoundary.IsCrouching(player)) return false;
            Collider body = ObruchnikDamageBoundary.StandingTargetBody(player);
            if (!body) return false;
            Bounds bounds = body.bounds;
            Vector3 expected = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
            if (Mathf.Abs(expected.y - transform.position.y) > .32f) return false;
            int count = Physics.RaycastNonAlloc(expected + Vector3.up * .25f, Vector3.up, hits, 1.2f, (int)bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            bool overhead = false;
            for (int index = 0; index < count; index++)
            {
                var hit = hits[index];
                if (hit.normal.y <= -.65f && hit.collider.attachedRigidbody != bridge.poses.body && !ObruchnikDamageBoundary.Player(hit.collider)) { overhead = true; break; }
            }
            if (!overhead) return false;
            Vector3 chest = transform.position + Vector3.up * .48f;
            Vector3 closest = body.ClosestPoint(chest);
            return ClearSightRay(chest, bounds.center, player) || ClearSightRay(chest, closest, player);
        }
        // Pick a point inside the ledge only when nav, floor and arm reach permit; otherwise keep the edge.
        private Vector3 CoverApproach(Vector3 root, Vector3 target, Vector3 edge)
        {
            Vector3 result = edge;
            // Horizontal unit direction from the edge toward the target; it is zero when the
            // target is straight above or below the edge.
            Vector3 inward = Vector3.ProjectOnPlane(target - edge, Vector3.up).normalized;
            if (inward.sqrMagnitude < .5f) return edge;
            Vector3 side = Vector3.Cross(Vector3.up, inward);
            Vector3 targetChest = target + Vector3.up * .4f;
            float cameraOverhang = Vector3.Dot(target - edge, inward);
            // Inset grows with overhang: 0.85 m or less gives 0.37 m, 1.45 m or more gives 0.77 m,
            // and 1.15 m gives 0.57 m.
            float inset = Mathf.Lerp(.37f, .77f, Mathf.InverseLerp(.85f, 1.45f, cameraOverhang));
            float best = float.PositiveInfinity;
            // Five lanes 0.3 m apart, from −0.6 m to +0.6 m sideways.
            for (int lane = -2; lane <= 2; lane++)
            {
                Vector3 raw = edge - inward * inset + side * lane * .3f;
                // The candidate must snap within 8 cm of the raw point (0.0064 = 0.08²) and have
                // an unobstructed navmesh straight line from the agent's next position.
                if (!NavPoint(raw, out Vector3 candidate) || (raw - candidate).sqrMagnitude > .0064f || NavMesh.Raycast(agent.nextPosition, candidate, out _, Query)) continue;
                if (!TryPursuitFloor(candidate, out float floor)) continue;
                // Pelvis sits 1.85 m above the pursuit floor and 0.63 m inward, and each arm
                // offset from coverArmSides is tried from there.
                Vector3 pelvis = candidate + Vector3.up * (1.85f + floor - candidate.y) + inward * .63f;
                bool roomy = false;
                foreach (float arm in coverArmSides)
                {
                    Vector3 shoulder = pelvis + side * arm, paw = shoulder - Vector3.up * .67f;
                    // An arm fits when both the drop from shoulder to paw (0.67 m) and the reach
                    // from paw to the target's chest are clear.
                    if (CoverArmClear(shoulder, paw) && CoverArmClear(paw, targetChest)) { roomy = true; break; }
                }
                if (!roomy) continue;
                // Among fitting lanes the one nearest root wins; if none fit, the edge is
                // returned.
                float distance = (root - candidate).sqrMagnitude;
                if (distance < best) { best = distance; result = candidate; }
            }
            return result;
        }
        /// <summary>
        /// Sweeps a 0.09 m sphere; a full buffer or any collider other than this body counts as
        /// blocked.
        /// </summary>
        private bool CoverArmClear(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            int count = Physics.SphereCastNonAlloc(from, .09f, delta.normalized, hits, delta.magnitude, bridge.poses.MovementWorldMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return false;
            for (int index = 0; index < count; index++)
                if (hits[index].collider && hits[index].collider.attachedRigidbody != bridge.poses.body) return false;
            return true;
        }
        /// <summary>
        /// Terrain mode widens the sample radius from 0.7 m to 1.2 m and the vertical tolerance
        /// from 0.6 m to 1.1 m. For example, a query at y 2.0 that snaps to y 1.5 is accepted off
        /// terrain, since 0.5 &lt; 0.6. On failure the input point is returned with false.
        /// </summary>
        private bool NavPoint(Vector3 p, out Vector3 point)
        {
            bool terrain = authored && authored.TerrainMode;
            float radius = terrain ? 1.2f : .7f;
            if (NavMesh.SamplePosition(p, out var h, radius, Query) && Mathf.Abs(h.position.y - p.y) < (terrain ? 1.1f : .6f)) { point = h.position; return true; }
            point = p; return false;
        }
        /// <summary>
        /// True when an active, initialized agent exists but the physical body's position has no
        /// navmesh point under NavPoint.
        /// </summary>
        public bool MissingLocalNavMesh => Initialized && isActiveAndEnabled && agent && !NavPoint(bridge.poses.body.position, out _);
        public bool CanReach(Vector3 p)
        {
            ReachabilityChecks++;
            // Both ends must snap to the navmesh and the path must be complete; a partial path
            // counts as unreachable. The probe path object is reused.
            return NavPoint(transform.position, out Vector3 self) && NavPoint(p, out Vector3 goal) && NavMesh.CalculatePath(self, goal, Query, probe) && probe.status == NavMeshPathStatus.PathComplete;
        }
        private void ObservePlayers()
        {
            // Rebuilt each call: the low-cover target is cleared and an expired grab provoker is
            // dropped.
            lowCoverTarget = 0;
            if (Time.timeAsDouble >= grabProvokedUntil) grabProvoker = null;
            var players = SemiFunc.PlayerGetList();
            // The arrays are reallocated only when the player count changes; otherwise entries are
            // overwritten in place, and avatars shares its index with observations.
            if (observations.Length != players.Count) { observations = new AiObservation[players.Count]; avatars = new PlayerAvatar[players.Count]; }
            for (int index = 0; index < players.Count; index++)
            {
                PlayerAvatar p = players[index]; avatars[index] = p; bool alive = p && !disabled(p) && !dead(p);
                int native = alive && p.photonView ? p.photonView.ViewID : 0;
                // Dead, missing or viewless players get id 0.
                int mind = alive ? ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), native) : 0;
                Vector3 position = alive ? p.transform.position : Vector3.zero;
                // Live players not yet present in the vision trigger table are registered with the
                // enemy.
                if (mind != 0 && !vision.VisionTriggered.ContainsKey(native)) bridge.enemy.PlayerAdded(native);
                bool nativeTrigger = alive && vision.VisionTriggered.TryGetValue(native, out bool triggered) && triggered;
                // Sight is tested only for players the native vision already triggered on, or for
                // players DirectlyAhead.
                bool candidateRange = alive && (nativeTrigger || DirectlyAhead(position));
                bool native3 = candidateRange && LineOfSight(p.PlayerVisionTarget ? p.PlayerVisionTarget.VisionTransform.position : position + Vector3.up, p);
                // Low cover is checked for sight candidates, for the current mind target, and for
                // every player while searching.
                bool low = alive && (candidateRange || mind == Mind.Target || Mind.State == MindState.Search) && LowCoverContact(p, position);
                // Low cover can only add a second contact corridor.
                native3 |= low;
                bool provoked = alive && p == grabProvoker;
                AiRouteStatus route = AiRouteStatus.NotChecked;
                // Low-cover contact counts as reachable without a path query; lowCoverTarget is
                // set only for the current target outside fixture mode.
                if (low) { route = AiRouteStatus.Reachable; if (!fixtureMode && mind == Mind.Target) lowCoverTarget = mind; }
                else if (native3 || provoked) route = ObservedRoute(mind, position);
                else observedRoutes.Remove(mind);
                observations[index] = new AiObservation { id = mind, position = Point(position), alive = alive, visible = native3, grabProvoked = provoked, route = route };
            }
        }
        /// <summary>
        /// True within 8 m (64 = 8²) and within 45° of the flattened vision forward, since dot² ≥
        /// 0.5·|d|² means cos² ≥ 0.5. For example, delta (3,0,3) with forward +z gives 9 ≥ 9, which
        /// sits exactly on the boundary and passes. A vertical vision forward flattens to zero, and
        /// the check fails.
        /// </summary>
        private bool DirectlyAhead(Vector3 position)
        {
            Vector3 delta = position - transform.position;
            if (delta.sqrMagnitude > 64f) return false;
            delta.y = 0;
            Vector3 forward = Vector3.ProjectOnPlane(vision.VisionTransform.forward, Vector3.up).normalized;
            float dot = Vector3.Dot(delta, forward);
            return dot > 0 && dot * dot >= .5f * delta.sqrMagnitude;
        }
        /// <summary>
        /// Snaps the agent to the navmesh point near this transform. A disabled or off-mesh agent
        /// is disabled, moved and re-enabled so it is placed again. Outside fixture mode the native
        /// enemy transform follows the same ground point.
        /// </summary>
        private void SyncAgent()
        {
            if (!agent || !Authority || !NavPoint(transform.position, out Vector3 ground)) return;
            if (!agent.enabled || !agent.isOnNavMesh)
            {
                agent.enabled = false; agent.transform.position = ground;
                agent.enabled = true;
            }
            if (!agent.isOnNavMesh) return;
            agent.nextPosition = ground;
            if (!fixtureMode) bridge.enemy.transform.position = ground;
        }
        /// <summary>
        /// Ends the corridor, zeroes drive speed and pins the follow target to the current
        /// position. It uses holdRotation in the Ready pose and the transform rotation otherwise.
        /// </summary>
        private void Stop()
        {
            EndBodyCorridor("navigation-stop");
            driveSpeed = 0;
            turnStepUntil = 0;
            if (bridge && bridge.nativeBody && bridge.nativeBody.followTarget)
                bridge.nativeBody.followTarget.SetPositionAndRotation(transform.position, Initialized && bridge.poses.State == PhysicalPoseState.Ready ? holdRotation : transform.rotation);
            // Stopping and resetting the path require an agent that is on the navmesh, so they are
            // guarded.
            if (agent && agent.enabled && agent.isOnNavMesh) { agent.isStopped = true; if (agent.hasPath) agent.ResetPath(); }
            goalValid = false;
        }
        public bool CorridorClear(Vector3 direction, float distance) => CorridorClear(direction, distance, out _);
        // Uses the movement capsule when present; otherwise sweeps each hull box, skipping the own body and walkable floors.
        private bool CorridorClear(Vector3 direction, float distance, out Collider obstruction)
        {
            if (bridge.poses.MovementCapsule) return CapsuleCorridorClear(direction, distance, out obstruction);
            obstruction = null;
            bool? floor = null;
            // Chase state counts as serpent; mustFaceTarget covers the FaceTarget and
            // FaceMovementWindup combat motions.
            bool serpent = Mind.State == MindState.Chase, mustFaceTarget = bridge.combat && bridge.combat.MotionControl is CombatMotionControl.FaceTarget or CombatMotionControl.FaceMovementWindup;
            foreach (MeshCollider hull in bridge.poses.hulls)
            {
                // Rib hulls are left out in compact mode or while chasing, and front arm hulls
                // while the combat code must face the target.
                if (authored && (authored.CompactMode || serpent) && hull.name.Contains("_Rib")) continue;
                if (mustFaceTarget && hull.name.Contains("_Arm_Front")) continue;
                var bounds = hull.bounds;
                // Shrinks each box by 6 mm so surfaces that only touch are not reported as hits.
                var extents = bounds.extents - Vector3.one * .006f;
                // The minimal-convex mesh can be zero-thickness; keep a small positive extent for a valid query.
                extents = Vector3.Max(extents, Vector3.one * .002f);
                int count = Physics.BoxCastNonAlloc(bounds.center, extents, direction, hits, Quaternion.identity, distance, bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
                // A full buffer blocks the move and records why.
                if (count == hits.Length) { BlockReason = "sweep-query-full"; return false; }
                for (int interval = 0; interval < count; interval++)
                {
                    Collider other = hits[interval].collider;
                    // Skips this body and floor-like hits with normal.y above 0.7.
                    if (!other || other.attachedRigidbody == bridge.poses.body || hits[interval].normal.y > .7f) continue;
                    // While running for a bump, a tumbling player is ignored only if there is
                    // floor under the root; that floor check runs lazily, at most once per call,
                    // through ??=.
                    if (RunningForBump && other.CompareTag("Player") && ObruchnikDamageBoundary.LiveTumble(ObruchnikDamageBoundary.Player(other)) && (floor ??= FloorBelowRoot())) continue;
                    // In compact mode, and in chase outside fixture mode, a sweep hit blocks only
                    // if the hull really penetrates by more than 0.5 mm at one third, two thirds
                    // or the full distance.
                    if (authored && (authored.CompactMode || (!fixtureMode && serpent)))
                    {
                        bool real = false;
                        for (int step = 1; step <= 3; step++)
                            if (Physics.ComputePenetration(hull, hull.transform.position + direction * (distance * step / 3), hull.transform.rotation, other, other.transform.position, other.transform.rotation, out _, out float penetration) && penetration > .0005f) { real = true; break; }
                        if (!real) continue;
                    }
                    obstruction = other;
                    BlockReason = $"corridor:{other.name} ({other.transform.parent?.name}) / {hull.name}";
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Sweeps the movement capsule, radius reduced by 12 mm and optionally lifted, and keeps
        /// the nearest qualifying hit, since the non-alloc results are not sorted. It skips this
        /// body, walkable normals (y &gt; 0.72), pushable items, and starting overlaps that the
        /// advance does not deepen. With no blocker it returns true when bodyOnly is set, and
        /// otherwise defers to SkinLaneClear.
        /// </summary>
        private bool CapsuleCorridorClear(Vector3 direction, float distance, out Collider obstruction, Vector3 lift = default, bool bodyOnly = false, PlayerAvatar separatingFrom = null, bool requireSeparation = false)
        {
            DiagnosticCapsuleObstacle = null;
            obstruction = null;
            bridge.poses.MovementCapsuleShape(out Vector3 first, out Vector3 second, out float radius);
            int count = Physics.CapsuleCastNonAlloc(first + lift, second + lift, radius - .012f, direction, hits, distance, bridge.poses.MovementWorldMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) { BlockReason = "capsule-sweep-query-full"; return false; }
            float shortest = float.PositiveInfinity;
            for (int index = 0; index < count; index++)
            {
                var hit = hits[index]; var other = hit.collider;
                if (!other || other.attachedRigidbody == bridge.poses.body || hit.normal.y > .72f || hit.distance >= shortest) continue;
                if (AllowsPhysicalItemPush(other)) continue;
                // Exact separation is demanded only when requireSeparation is set and the hit
                // collider belongs to separatingFrom.
                bool separationPair = separatingFrom && ObruchnikDamageBoundary.Player(other) == separatingFrom && requireSeparation;
                if (hit.distance <= .001f && ReducesCapsuleOverlap(other, direction, distance, lift, separationPair)) continue;
                shortest = hit.distance; obstruction = other;
            }
            if (!obstruction) return bodyOnly || SkinLaneClear(direction, distance, out obstruction);
            DiagnosticCapsuleObstacle = obstruction;
            BlockReason = $"capsule-corridor:{obstruction.name} ({obstruction.transform.parent?.name})";
            return false;
        }
        // Light loose items may be pushed; held, kinematic, position-frozen and joined bodies are not.
        private bool AllowsPhysicalItemPush(Collider other)
        {
            Rigidbody body = other.attachedRigidbody;
            // Bodies heavier than this body, tagged Enemy, frozen on any position axis, carrying a
            // Joint, or belonging to a player are refused.
            if (!body || body.isKinematic || body.mass > bridge.poses.body.mass || body.CompareTag("Enemy") || (body.constraints & (RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ)) != 0 || body.GetComponent<Joint>() || ObruchnikDamageBoundary.Player(other)) return false;
            var grabbed = body.GetComponent<PhysGrabObject>();
            // Only a PhysGrabObject that no player is grabbing may be pushed; a null grab list
            // counts as nobody.
            return grabbed && (grabbed.playerGrabbing?.Count ?? 0) == 0;
        }
        // A pair already intersecting movement space may separate exactly, but must
        // not become deeper during the bounded advance.
        private bool ReducesCapsuleOverlap(Collider other, Vector3 direction, float distance, Vector3 lift, bool requireSeparation)
        {
            var capsule = bridge.poses.MovementCapsule;
            var support = capsule.transform.position + lift; var support2 = capsule.transform.rotation;
            var obstruction = other.transform.position; var obstruction2 = other.transform.rotation;
            // Without any starting penetration this returns false, so the caller keeps the hit as
            // a blocker.
            if (!Physics.ComputePenetration(capsule, support, support2, other, obstruction, obstruction2, out _, out float start)) return false;
            float worst = start; bool separated = false;
            // Samples every 6 cm of travel, so 0.25 m gives 5 samples and zero travel gives 1.
            int samples = Mathf.Max(1, Mathf.CeilToInt(distance / .06f));
            for (int index = 1; index <= samples; index++)
            {
                if (!Physics.ComputePenetration(capsule, support + direction * (distance * index / samples), support2, other, obstruction, obstruction2, out _, out float overlap)) { separated = true; worst = 0; continue; }
                // Once separated, any later overlap fails, as does growth of more than 0.5 mm over
                // the previous or starting depth.
                if (separated || overlap > worst + .0005f || overlap > start + .0005f) return false;
                worst = overlap;
            }
            // With requireSeparation the pair must come fully apart; otherwise shrinking by more
            // than 0.5 mm overall is enough.
            return separated || (!requireSeparation && worst < start - .0005f);
        }
        /// <summary>
        /// Returns the nearest solid collider along the ray, skipping this body and its child
        /// transforms; a full buffer returns null.
        /// </summary>
        private Collider FirstObstacle(Vector3 origin, Vector3 direction, float distance)
        {
            int count = Physics.RaycastNonAlloc(origin, direction, hits, distance, bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
            if (count == hits.Length) return null;
            Collider found = null;
            for (int index = 0; index < count; index++)
            {
                var hit = hits[index]; var other = hit.collider;
                // The distance limit shrinks to each accepted hit, so only closer hits can replace
                // the one already found.
                if (!other || other.attachedRigidbody == bridge.poses.body || other.transform.IsChildOf(transform) || hit.distance >= distance) continue;
                found = other; distance = hit.distance;
            }
            return found;
        }
    }
}
