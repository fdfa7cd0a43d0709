/*
 * Holds the support, probing and route-clearance helpers that the enemy navigation adapter uses
 * each physics step, along with the scratch buffers and timers they share. MaintainSupport picks a
 * floor height from terrain, a pursuit floor or the caller's value. It then either pushes the body
 * up with a spring acceleration or times how long support has been missing before releasing the
 * hold. ProbeSoles, DirectPursuitClear, PursuitFloorCorridor and SkinLaneClear test footing and
 * straight-line travel, and ChooseRoamPoint and ExploreLastSeenExits feed level points to Mind.
 * PrepareContacts must run once before SetContacts has any effect, and OnDisable and OnDestroy
 * restore the original hull contacts.
 */
using System;
using HarmonyLib;
using Newtonsoft.Json;
using Obruchnik.Technical;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>
        /// Captures one door for a strike: its collider, hinge and grab parts, a horizontal unit
        /// approach direction, the leaf's instance id, and whether any player was grabbing it when
        /// this object was built; WasHeld is the only field that can change later.
        /// </summary>
        internal sealed class DoorStrikeTarget
        {
            internal readonly Collider Shape;
            internal readonly Rigidbody Leaf;
            internal readonly PhysGrabHinge Hinge;
            internal readonly HingeJoint Joint;
            internal readonly PhysGrabObject Grab;
            internal readonly Vector3 Approach;
            internal readonly int Id;
            internal bool WasHeld;

            internal DoorStrikeTarget(Collider shape, Rigidbody leaf, PhysGrabHinge hinge, HingeJoint joint,
                PhysGrabObject grab, Vector3 approach)
            {
                Shape = shape;
                Leaf = leaf;
                Hinge = hinge;
                Joint = joint;
                Grab = grab;
                // The approach is flattened onto the ground plane before normalizing, so (3, 4, 0)
                // becomes (1, 0, 0); a purely vertical approach normalizes to the zero vector.
                Approach = Vector3.ProjectOnPlane(approach, Vector3.up).normalized;
                Id = leaf.GetInstanceID();
                var players = grab.playerGrabbing;
                // A null grab list counts the same as an empty one: not held.
                WasHeld = players != null && players.Count > 0;
            }
        }
        public ObruchnikMind Mind { get; } = new();
        public bool FixtureTransport = true;
        /// <summary>
        /// Shared box-cast buffer for SkinLaneClear; a cast that fills all 256 slots is treated as
        /// a blocked lane, not as a clear one.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[256];
        private readonly Collider[] turnNearby = new Collider[256];
        private readonly Vector3[] detourInitialSoles = new Vector3[4];
        private readonly ObruchnikDetourProgress corridorProgress = new();
        private int progressLeg = -1;
        private int progressRepositionedLeg = -1;
        private readonly Vector3[] progressLines = new Vector3[2];
        private int progressWitnessLeg = -1, progressProofLeg = -1, progressSelectedMovingLeg = -1;
        private readonly Vector3[] passageRouteCorners = new Vector3[16];
        /// <summary>
        /// Snapshot of the body's position and rotation plus one position and rotation per bone,
        /// with both bone arrays sized once by the constructor.
        /// </summary>
        private sealed class SupportedPose
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public readonly Vector3[] Bones;
            public readonly Quaternion[] Rotations;

            public SupportedPose(int count)
            {
                Bones = new Vector3[count];
                Rotations = new Quaternion[count];
            }
        }
        private readonly SupportedPose[] supportedPoses = new SupportedPose[4];
        private double supportSpringAt = double.NaN;
        private double rollbackSupportAt = double.NaN;
        private double rollbackSupportConsumedAt = double.NaN;
        private AiObservation[] observations = Array.Empty<AiObservation>();
        private PlayerAvatar[] avatars = Array.Empty<PlayerAvatar>();
        private readonly ContactPoint[] stepContacts = new ContactPoint[64];
        /// <summary>
        /// Indexed by leg 0 to 3 together with soleInverseOffsets; a null bone makes
        /// ProbeSoleContacts skip that leg entirely.
        /// </summary>
        private readonly Transform[] soleBones = new Transform[4];
        private readonly Matrix4x4[] soleInverseOffsets = new Matrix4x4[4];
        /// <summary>
        /// NaN means the body currently has support; MaintainSupport stamps the first unsupported
        /// time here and clears it back to NaN once support returns.
        /// </summary>
        private double supportLostAt = double.NaN;
        private double poseRejectedAt = double.NaN;
        private readonly ObruchnikDoorProgress doorProgress = new();
        private readonly Dictionary<PlayerAvatar, double> kickCooldown = new();
        private readonly ObruchnikDetourMemory detourMemory = new();
        private int stairBypassSide = 1;
        /// <summary>
        /// Instance ids of level points already handed to Mind as search exits; cleared on entering
        /// Search, and probing stops once it holds three.
        /// </summary>
        private readonly HashSet<int> searchedPoints = new();
        /// <summary>
        /// Per-id route cache of start, destination, expiry time and status, reused by
        /// ObservedRoute for 0.3 s while both ends stay within 0.5 m.
        /// </summary>
        private readonly Dictionary<int, (Vector3 Start, Vector3 Destination, double Until, AiRouteStatus Status)> observedRoutes = new();
        public float walkSpeed = 1.2f;
        public float chaseSpeed = 5f;
        public float turnSpeed = 30f;
        /// <summary>
        /// Holds the body at a support height with an upward acceleration, or, when fewer than
        /// minimum soles touch and no pursuit floor is found, measures how long support has been
        /// gone and releases the hold once the body is judged to be falling.
        /// </summary>
        private void MaintainSupport(float support, int minimum)
        {
            var rigidbody = bridge.poses.body;
            bool pursuing = !fixtureMode && Mind.State == MindState.Chase;
            float pursuitFloor = 0f;
            // && binds tighter than ||, so a terrain support short-circuits TryPursuitFloor;
            // otherwise a pursuit floor is sought only with the movement capsule on, or while
            // chasing with too few grounded soles or with authored free pursuit.
            bool hasPursuitFloor =
                terrainSupport.HasValue ||
                (bridge.poses.MovementCapsule ||
                 pursuing && (GroundSupports < minimum || authored && authored.FreePursuit)) &&
                TryPursuitFloor(rigidbody.position, out pursuitFloor);
            // Terrain support wins over the pursuit floor whenever both exist.
            if (hasPursuitFloor) support = terrainSupport ?? pursuitFloor;
            if (GroundSupports < minimum && !hasPursuitFloor)
            {
                double lostAt = Time.timeAsDouble;
                // Bump suppression restamps the loss time every step, so the unsupported time
                // never builds up and the hold is kept.
                if (bridge.SuppressingBumpFall || PlayerBumpKeepsFooting)
                {
                    supportLostAt = lostAt;
                    return;
                }
                if (double.IsNaN(supportLostAt)) supportLostAt = lostAt;
                double empty = lostAt - supportLostAt;
                // Single-bone physics must never be the walking controller:
                // pursuit stays capsule-supported even on stairs. The
                // articulated legs are visual/contact outputs.
                float fallSpeed = rigidbody.velocity.y;
                // While chasing, a fall needs downward speed past 0.25 and either 0.22 s
                // unsupported, or at least 2 m/s down after 0.1 s; otherwise 0.12 s, or 0.8 m/s
                // after about 0.04 s. Example: not chasing, vy = -1, 0.05 s unsupported counts as
                // falling.
                bool falling = pursuing
                    ? fallSpeed < -0.25f
                        && (empty > 0.22 || fallSpeed <= -2f && empty >= 0.1)
                    : fallSpeed < -0.25f
                    && (empty > 0.12 || fallSpeed <= -0.8f && empty >= 0.039999);
                if (falling)
                {
                    if (!fixtureMode)
                        Debug.Log("Obruchnik lost its floor support.");
                    if (!fixtureMode && ObruchnikDiagnostics.Enabled)
                        ObruchnikDiagnostics.FloorLost(this, empty, support, minimum);
                    bridge.poses.SetHeld(false);
                }
                // No spring force is added on any unsupported path, whether or not a fall was
                // detected.
                return;
            }
            supportLostAt = double.NaN;
            // Gravity to cancel: 30 in fixture mode; otherwise the downward world gravity plus
            // customGravity/mass when the native body's gravity is on, and 0 without Unity
            // gravity. Example: -9.81 world, custom 20, mass 4 gives 14.81.
            float gravity = fixtureMode ? 30 :
                rigidbody.useGravity
                    ? Mathf.Max(0, -Physics.gravity.y) +
                      (bridge.nativeBody.gravity
                          ? bridge.nativeBody.customGravity / rigidbody.mass
                          : 0)
                    : 0;
            // The acceleration, fixed time and gravity are stored together so other code can see
            // the values of the last spring step.
            SupportAcceleration = SupportSpringAcceleration(gravity, support, rigidbody);
            supportSpringAt = Time.fixedTimeAsDouble;
            supportSpringGravity = gravity;
            rigidbody.AddForce(Vector3.up * SupportAcceleration, ForceMode.Acceleration);
        }
        private static readonly ProfilerMarker capsuleRouteMarker = new("Obruchnik.CapsuleRoute");
        private static readonly float[] DropRetreatAngles = { 0f, -35f, 35f, -70f, 70f };
        /// <summary>
        /// Counts grounded legs and reports body height, discarding the per-leg contact mask.
        /// </summary>
        internal int ProbeSoles(out float bodyHeight, float tolerance = 0.04f)
        { int mask; return ProbeSoleContacts(out bodyHeight, tolerance, out mask); }
        /// <summary>
        /// A leg counts only if every sole point of that leg finds a ground hit. The hit must have
        /// a normal y of at least 0.8 and lie within tolerance vertically. bodyHeight is the body y
        /// plus the mean, over touching legs, of each leg's largest hit-minus-sole gap; two legs at
        /// +0.02 and -0.01 add 0.005.
        /// </summary>
        private int ProbeSoleContacts(out float bodyHeight, float tolerance, out int contactMask)
        {
            var walker = bridge.poses.rig.source;
            int contacts = 0; contactMask = 0; float sum = 0f;
            for (int leg = 0; leg < soleBones.Length; leg++)
            {
                var bone = soleBones[leg]; if (!bone) continue;
                // Carries the foot's authored offset through the live sole bone so the sole
                // offsets land where the animated foot actually is.
                var footToBody = bone.localToWorldMatrix * soleInverseOffsets[leg] * walker.legs[leg].footOffset;
                bool touched = true; float deepest = float.NegativeInfinity;
                foreach (var local in walker.legs[leg].soleOffsets)
                {
                    var point = footToBody.MultiplyPoint3x4(local);
                    // Cast direction is ground-relative: bound footholds live below the body.
                    if (!Physics.Raycast(point + Vector3.up * 0.08f, Vector3.down, out var hit, 0.16f,
                        (int)bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore)
                        || hit.normal.y < 0.8f || Mathf.Abs(hit.point.y - point.y) > tolerance)
                    { touched = false; break; }
                    deepest = Mathf.Max(deepest, hit.point.y - point.y);
                }
                if (!touched) continue;
                // Bit n of contactMask is set when leg n touched.
                contacts++; sum += deepest; contactMask |= 1 << leg;
            }
            bodyHeight = bridge.poses.body.position.y + (contacts > 0 ? sum / contacts : 0f);
            return contacts;
        }
        private void CombatSupport()
        {
            GroundSupports = ProbeSoles(out float bodyHeight, 0.04f);
            // With all four soles down the combat support height is used; otherwise the measured
            // height is held, needing just one grounded sole.
            MaintainSupport(GroundSupports == 4 ? bridge.combat.SupportHeight : bodyHeight, 1);
        }
        /// <summary>
        /// Runs its body once, recording each hull's original material and contact offset and
        /// building a frictionless, bounceless material; SetContacts does nothing until this has
        /// run.
        /// </summary>
        private void PrepareContacts()
        {
            if (originalContacts != null) return;
            var hulls = bridge.poses.hulls;
            originalContacts = new PhysicsMaterial[hulls.Length];
            originalContactOffsets = new float[hulls.Length];
            for (int i = 0; i < hulls.Length; i++)
            {
                originalContacts[i] = hulls[i].sharedMaterial;
                originalContactOffsets[i] = hulls[i].contactOffset;
            }
            walkingContact = new PhysicsMaterial("Obruchnik grounded locomotion")
            {
                dynamicFriction = 0,
                staticFriction = 0,
                frictionCombine = PhysicsMaterialCombine.Minimum,
                bounciness = 0,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };
        }
        /// <summary>
        /// Swaps every hull between the walking material with a 1 mm contact offset and its
        /// recorded originals; repeat calls in the same state return early. Indices assume the hull
        /// array still matches the one recorded by PrepareContacts.
        /// </summary>
        private void SetContacts(bool walking)
        {
            if (originalContacts == null || contactsOverride == walking) return;
            contactsOverride = walking;
            for (int i = 0; i < originalContacts.Length; i++)
            {
                bridge.poses.hulls[i].sharedMaterial = walking ? walkingContact : originalContacts[i];
                // Direct route probing is against world triangles. Bound
                // hulls therefore may not use friming shells or a fictitious
                // nose. The skinned walker itself owns articulated clearance;
                // ordinary collider contacts are limited to touching the mesh.
                bridge.poses.hulls[i].contactOffset = walking ? 0.001f : originalContactOffsets[i];
            }
        }
        private void OnDestroy()
        {
            // Hull materials are restored first so no hull is left pointing at the material
            // destroyed next.
            SetContacts(false);
            if (walkingContact) Destroy(walkingContact);
            if (turnGhostParent) Destroy(turnGhostParent);
        }
        private void OnDisable()
        {
            // Restores contacts, unbinds and stops before resetting Mind to the current position.
            SetContacts(false);
            Unbind();
            Stop();
            grabProvoker = null;
            grabProvokedUntil = 0;
            if (Initialized)
                Mind.Reset(Time.timeAsDouble, Point(transform.position));
            // Fixture mode keeps Initialized set, so fixtures are not reinitialized on the next
            // enable.
            if (!fixtureMode)
                Initialized = false;
        }
        /// <summary>
        /// Each accessor below binds one named field or method of a game type through
        /// ObruchnikNativeFields, built once when the class is first initialized.
        /// </summary>
        private static readonly System.Func<EnemyRigidbody, PlayerAvatar> grabbingPlayer =
            ObruchnikNativeFields.Reader<EnemyRigidbody, PlayerAvatar>("onGrabbedPlayerAvatar");
        private static readonly System.Func<PlayerTumble, bool> tumbling =
            ObruchnikNativeFields.Reader<PlayerTumble, bool>("isTumbling");
        private static readonly System.Func<EnemyStateInvestigate, Vector3> noisePoint =
            ObruchnikNativeFields.Reader<EnemyStateInvestigate, Vector3>("onInvestigateTriggeredPosition");
        private static readonly System.Action<EnemyParent> nativeDespawn =
            ObruchnikNativeFields.Method<EnemyParent>("Despawn");
        private static readonly System.Action<EnemyParent, LevelPoint> firstPoint =
            ObruchnikNativeFields.Writer<EnemyParent, LevelPoint>("firstSpawnPoint");
        private static readonly System.Action<EnemyParent, bool> firstPointUsed =
            ObruchnikNativeFields.Writer<EnemyParent, bool>("firstSpawnPointUsed");
        private static readonly System.Func<PlayerAvatar, bool> disabled =
            ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isDisabled");
        private static readonly System.Func<PlayerAvatar, bool> dead =
            ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
        private static readonly System.Func<PlayerTumble, float> tumbleHold =
            ObruchnikNativeFields.Reader<PlayerTumble, float>("tumbleOverrideTimer");
        private static readonly System.Func<PlayerTumble, float> enemyHurtDisabled =
            ObruchnikNativeFields.Reader<PlayerTumble, float>("overrideEnemyHurtTimer");
        private static readonly System.Func<PhysGrabHinge, bool> doorClosed =
            ObruchnikNativeFields.Reader<PhysGrabHinge, bool>("closed");
        private static readonly System.Func<PhysGrabHinge, bool> doorDead =
            ObruchnikNativeFields.Reader<PhysGrabHinge, bool>("dead");
        private static readonly System.Action<Enemy, int> targetId =
            ObruchnikNativeFields.Writer<Enemy, int>("TargetPlayerViewID");
        private static readonly System.Action<Enemy, PlayerAvatar> targetAvatar =
            ObruchnikNativeFields.Writer<Enemy, PlayerAvatar>("TargetPlayerAvatar");
        private static readonly System.Action<EnemyStateInvestigate, Enemy> investigateEnemy =
            ObruchnikNativeFields.Writer<EnemyStateInvestigate, Enemy>("Enemy");
        private static readonly float[] coverArmSides = { -0.3f, 0.3f };
        /// <summary>
        /// Reuses the last straight-pursuit answer for 0.25 s while the root has moved at most 0.35
        /// m, the goal at most 0.4 m (the squared limits) and the facing at most 12 degrees.
        /// Otherwise it requires a horizontal distance in (0.05, 12], a height gap under 0.25, a
        /// clear corridor and continuous floor.
        /// </summary>
        private bool DirectPursuitClear(double now, Vector3 root, Vector3 destination)
        {
            if (now < directProbeAt &&
                (root - directOrigin).sqrMagnitude <= 0.1225f &&
                (destination - directGoal).sqrMagnitude <= 0.16f &&
                Quaternion.Angle(transform.rotation, directRotation) <= 12f)
                return directClear;
            directProbeAt = now + 0.25;
            directOrigin = root;
            directGoal = destination;
            directRotation = transform.rotation;
            var horizontal = Vector3.ProjectOnPlane(destination - root, Vector3.up);
            float distance = horizontal.magnitude;
            directClear = distance > 0.05f && distance <= 12f && Mathf.Abs(destination.y - root.y) < 0.25f
                && CorridorClear(horizontal / distance, distance, out _)
                && PursuitFloorCorridor(root, horizontal / distance, distance);
            return directClear;
        }
        /// <summary>
        /// Walks i+1 evenly spaced points from root to the end, i = ceil(distance/0.4) but at least
        /// 1; a distance of 2 gives samples at 0, 0.4 and so on up to 2.0. Each centre floor must
        /// be within 0.22 of root.y, with floors 0.45 to either side within 0.18 of it.
        /// </summary>
        private bool PursuitFloorCorridor(Vector3 root, Vector3 direction, float distance,
            bool requireSideNavMesh = true)
        {
            const float casing = 0.45f, spacing = 0.4f, height = 0.22f;
            var side = Vector3.Cross(Vector3.up, direction) * casing;
            for (int i = Mathf.Max(1, Mathf.CeilToInt(distance / spacing)), step = 0; step <= i; step++)
            {
                var axis = root + direction * (distance * step / i);
                if (!TryPursuitFloor(axis, out float floor) ||
                    Mathf.Abs(floor - root.y) > height ||
                    !PursuitSideFloor(axis - side, floor, requireSideNavMesh) ||
                    !PursuitSideFloor(axis + side, floor, requireSideNavMesh)) return false;
            }
            return true;
        }
        /// <summary>
        /// With navmesh required, the side floor comes from TryPursuitFloor; otherwise a null
        /// result from InspectPursuitFloorSurface counts as a surface found, and its hit point is
        /// compared.
        /// </summary>
        private bool PursuitSideFloor(Vector3 point, float height, bool requireNavMesh)
        {
            if (requireNavMesh)
                return TryPursuitFloor(point, out float sideFloor) &&
                    Mathf.Abs(sideFloor - height) <= 0.18f;
            return InspectPursuitFloorSurface(point, out var surface) == null &&
                Mathf.Abs(surface.point.y - height) <= 0.18f;
        }
        /// <summary>
        /// Ranks non-truck path points so that, since false sorts first, points beyond 3 m, outside
        /// the current modules and other than the last roam point come first. Ties go to the lowest
        /// distance plus offset from the module origin, +4 for module connectors and +12 for the
        /// last roam room. The first reachable nav point becomes the roam goal.
        /// </summary>
        private void ChooseRoamPoint(Vector3 position)
        {
            var level = LevelGenerator.Instance;
            if (!level || level.LevelPathPoints == null) return;
            var currentRooms = bridge.rooms ? bridge.rooms.CurrentRooms : null;
            var currentModules = currentRooms?.Where(room => room && room.Module)
                .Select(room => room.Module).ToArray();

            var candidates = level.LevelPathPoints
                .Where(point => point && point.Room && point.Room.Module &&
                    !point.Truck && !point.Room.Truck)
                .Select(point => new { Point = point, Room = point.Room.Module,
                    Position = point.transform.position })
                .OrderBy(candidate => (candidate.Position - position).sqrMagnitude < 9f)
                .ThenBy(candidate => currentModules != null && currentModules.Contains(candidate.Room))
                .ThenBy(candidate => candidate.Point == previousRoamPoint);
            foreach (var candidate in candidates.ThenBy(candidate =>
                Vector3.Distance(candidate.Position, position) +
                Vector3.ProjectOnPlane(candidate.Position - candidate.Room.transform.position, Vector3.up).magnitude +
                (candidate.Point.ModuleConnect ? 4 : 0) +
                (candidate.Room == previousRoamRoom ? 12 : 0)))
            {
                if (!NavPoint(candidate.Position, out var destination) || !CanReach(destination)) continue;
                // Remembers the module the enemy stands in now, not the chosen point's module, as
                // the room to penalize next time.
                previousRoamRoom = currentModules?.FirstOrDefault();
                previousRoamPoint = candidate.Point;
                Mind.Roam(Point(destination));
                return;
            }
        }
        /// <summary>
        /// Box-casts each hull's world-aligned bounds, grown by 2 mm, along the direction. Every
        /// hit is then sampled at 4 cm intervals for real penetration, and the authored pose must
        /// also accept a short translation. Any failure sets BlockReason and may report the
        /// blocking collider.
        /// </summary>
        private bool SkinLaneClear(Vector3 direction, float distance, out Collider obstacle)
        {
            obstacle = null;
            if (distance <= 0f) return true;
            foreach (var hull in bridge.poses.hulls)
            {
                // Planted feet, and planted legs in narrow mode, are left out because they are not
                // meant to travel with the body.
                if (authored && (authored.PlantedFoot(hull) || authored.NarrowMode && authored.PlantedLeg(hull)))
                    continue;
                // In compact mode a rib only reserves two physics steps of travel, at least 2.5
                // cm; at speed 1 and a 0.02 s step that is 0.04 m, capped by distance.
                float laneDistance = authored && authored.CompactMode && hull.name.Contains("_Rib")
                    // A compact rib may not reserve space for a whole frame: the
                    // resting pelvis would then wedge itself under the lintel.
                    ? Mathf.Min(distance,
                        Mathf.Max(0.025f, ActualSpeed * Time.fixedDeltaTime * 2f))
                    : distance;
                var bounds = hull.bounds;
                int found = Physics.BoxCastNonAlloc(bounds.center,
                    bounds.extents + Vector3.one * 0.002f, direction, hits, Quaternion.identity,
                    laneDistance, bridge.poses.MovementWorldMask, QueryTriggerInteraction.Ignore);
                if (found == hits.Length)
                {
                    BlockReason = "skin-route-query-full";
                    // A capped contact report is not merely incomplete: sorting
                    // cannot prove a clear route when the overflow may contain
                    // the deepest penetration. Refuse the pose and let timeout/
                    // cooldown choose another route instead of unphysical travel.
                    return false;
                }
                for (int index = 0; index < found; index++)
                {
                    var collider = hits[index].collider;
                    // Hits on the enemy's own body and on players never block.
                    if (!collider || collider.attachedRigidbody == bridge.poses.body ||
                        ObruchnikDamageBoundary.Player(collider)) continue;
                    // Penetration at the current pose, used below to recognise a hull that is
                    // already overlapping and is moving out of it.
                    float initial = 0f;
                    Physics.ComputePenetration(hull,
                        hull.transform.position, hull.transform.rotation,
                        collider, collider.transform.position, collider.transform.rotation,
                        out _, out initial);
                    // One sample per 4 cm of lane; a 0.1 m lane gives 3 samples.
                    int steps = Mathf.Max(1, Mathf.CeilToInt(laneDistance / 0.04f));
                    for (int step = 1; step <= steps; step++)
                    {
                        var sampledPosition = hull.transform.position + direction * (laneDistance * step / steps);
                        if (!Physics.ComputePenetration(hull, sampledPosition, hull.transform.rotation,
                            collider, collider.transform.position, collider.transform.rotation,
                            out var normal, out float penetration) || penetration <= 0.001f)
                            continue;
                        // A rolling hull can clear a true terrace by a few
                        // millimetres.
                        if (!collider.attachedRigidbody && (bridge.poses.supportMask.value &
                            (1 << collider.gameObject.layer)) != 0 && normal.y > 0.85f &&
                            collider.bounds.max.y <= transform.position.y + 0.04f &&
                            penetration <= 0.025f && ObruchnikTerrainSkinGuard.FootOrAnkle(hull))
                            continue;
                        if (bridge.poses.walker.guard.AllowsShallowLegContact(hull, collider, normal, penetration))
                            continue;
                        // A sample shallower than the starting overlap is forgiven unless it is
                        // the last one, so the final position must still clear.
                        bool deepeningOnFinalStep = initial > 0f &&
                            penetration < initial - 0.001f && step < steps;
                        if (deepeningOnFinalStep) continue;
                        obstacle = collider;
                        BlockReason = $"skin-route:{hull.name} / {collider.name}";
                        return false;
                    }
                }
            }
            // The articulated check tests only two physics steps of travel, at least 1.4 cm,
            // rather than the full lane.
            float authoredDistance = Mathf.Min(distance,
                Mathf.Max(0.014f, ActualSpeed * Time.fixedDeltaTime * 2f));
            if (authored && !authored.TranslationPoseClear(direction * authoredDistance, out string rejected))
            {
                obstacle = bridge.poses.walker.guard.BlockingCollider;
                BlockReason = "articulated-route:" + rejected;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns a cached reachability result when the same id was checked within 0.3 s from and
        /// to nearly the same spots (under 0.5 m); otherwise it calls CanReach and stores the new
        /// result.
        /// </summary>
        private AiRouteStatus ObservedRoute(int id, Vector3 target)
        {
            var start = transform.position;
            double now = Time.timeAsDouble;
            if (observedRoutes.TryGetValue(id, out var entry) && now < entry.Until &&
                (start - entry.Start).sqrMagnitude < 0.25f &&
                (target - entry.Destination).sqrMagnitude < 0.25f)
                return entry.Status;
            var status = CanReach(target) ? AiRouteStatus.Reachable : AiRouteStatus.Unreachable;
            observedRoutes[id] = (start, target, now + 0.3, status);
            return status;
        }
        /// <summary>
        /// While in Search, replaces the destination with nearby unexplored level points, at most
        /// three per search and no more often than every 0.5 s.
        /// </summary>
        private void ExploreLastSeenExits(Vector3 position, double now)
        {
            if (fixtureMode || Mind.State != MindState.Search) return;
            // On entering Search, the old destination becomes the search origin, and the heading
            // points from the enemy toward it, falling back to its forward when the two nearly
            // coincide.
            if (previous != MindState.Search)
            {
                searchOrigin = Vector(Mind.Destination);
                searchHeading = Vector3.ProjectOnPlane(searchOrigin - position, Vector3.up).normalized;
                if (searchHeading.sqrMagnitude < .5f)
                    searchHeading = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                searchedPoints.Clear();
                searchProbeAt = now;
            }
            var destination = Vector(Mind.Destination);
            // Probing waits until the current destination is within 0.6 m, unless Mind asks for a
            // replan.
            if (now < searchProbeAt || !Mind.HasDestination || searchedPoints.Count >= 3 ||
                (!Mind.Replan && (position - destination).sqrMagnitude > .36f)) return;
            searchProbeAt = now + .5;
            var currentModules = bridge.rooms != null && bridge.rooms.CurrentRooms != null
                ? bridge.rooms.CurrentRooms.Where(x => x && x.Module).Select(x => x.Module).ToArray()
                : Array.Empty<Module>();
            // Candidates lie within 7 m of the origin, at least RecoveryRange (as a squared
            // distance) from the enemy and over 0.6 m from the current goal. They are scored by
            // distance, minus 3 when aligned with the heading and minus 4 when in another module,
            // and only the best six are tried.
            foreach (var point in UnityEngine.Object.FindObjectsOfType<LevelPoint>()
                .Where(x => !x.Truck && !searchedPoints.Contains(x.GetInstanceID()) &&
                    (x.transform.position - searchOrigin).sqrMagnitude <= 49f &&
                    (x.transform.position - position).sqrMagnitude >= RecoveryRange &&
                    (x.transform.position - destination).sqrMagnitude > .36f)
                .OrderBy(x => Vector3.Distance(x.transform.position, searchOrigin) -
                    3 * Vector3.Dot(Vector3.ProjectOnPlane(x.transform.position - searchOrigin, Vector3.up).normalized, searchHeading) -
                    (x.Room && x.Room.Module && !currentModules.Contains(x.Room.Module) ? 4 : 0)).Take(6))
            {
                if (!CanReach(point.transform.position)) continue;
                searchedPoints.Add(point.GetInstanceID());
                Mind.SearchExit(Point(point.transform.position));
                // A new exit invalidates the current goal so it is planned again.
                goalValid = false;
                return;
            }
        }
    }
}
