/*
 * Drives a four-legged body from authored clips each tick: Plan or PlanPursuit turns the command
 * and direction into a clip and a time, and Present samples that clip, places the feet on ground
 * found by raycasts, solves the rig through Rig.PoseAuthored and checks it with the walker's skin
 * guard. SurveyTraversal and AdvanceTraversal switch between an open gait, a terrain step gait
 * with one foot swinging at a time, and a narrow passage gait; the last two replace the clip's
 * foot targets and fold the pose. When a candidate collides, bounded searches over arm biases,
 * upper joint angles and swing offsets share one trial budget per SafeAuthored call, and the
 * narrow gait can also replant a foot. A candidate that still fails is rolled back to the saved
 * bones, feet and biases, and PoseRejected is raised. Plan and PlanPursuit run InitializeAuthored
 * while Initialized is false, and Present does nothing until then.
 */
using System;
using System.Collections.Generic;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime
{
    // Inverse kinematics need not consume the authored pelvis arc. The foot
    // clips are used for continuous visual match-points; a stable travel frame
    // owns position so an externally commanded pursuit cannot stall on one.
    [DefaultExecutionOrder(500)]
    public sealed class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        /// <summary>
        /// bridge supplies the rig, walker, skin guard, hulls, body and layer masks through
        /// bridge.poses; bank supplies every clip, and Awake hooks standing only when both are
        /// assigned.
        /// </summary>
        public ObruchnikGameAdapter bridge;
        public ObruchnikLocomotionBank bank;
        /// <summary>
        /// CanTranslate tells the caller whether the owner may move this tick. It is false while
        /// turning, stopping or in the stationary lead-in of a start clip, and true once a start
        /// clip reaches its first moving sample or a loop runs. In pursuit it is true whenever the
        /// command exceeds 0.01.
        /// </summary>
        public bool CanTranslate { get; private set; }
        public bool Turning { get; private set; }
        /// <summary>
        /// TurnRotation is the yaw the caller should steer toward. Outside a turn, Plan sets it to
        /// the current level heading. During a turn it advances from turnStart in proportion to the
        /// turn clip's accumulated yaw.
        /// </summary>
        public Quaternion TurnRotation { get; private set; }
        /// <summary>
        /// SupportHeight is the mean, over legs grounded in the last accepted Present, of the
        /// height Ground reports (0.111 below the foot target), then capped by LimitSupportHeight;
        /// a rejected frame restores the previous value.
        /// </summary>
        public float SupportHeight { get; private set; }
        public int GroundContacts { get; private set; }
        public bool OnSteps { get; private set; }
        /// <summary>
        /// RejectedPoses counts Present calls whose candidate failed. LastFailure then carries the
        /// solver or guard reason plus motion, time and foot positions, and the same text is raised
        /// through PoseRejected.
        /// </summary>
        public int RejectedPoses { get; private set; }
        public string LastFailure { get; private set; }
        public event Action<string> PoseRejected;
        /// <summary>
        /// ArmAdjustments counts arm bias candidates accepted by SafeAuthoredCore and
        /// TerrainArmCorner; MaxArmCorrection keeps the largest absolute pitch bias among them.
        /// </summary>
        public int ArmAdjustments { get; private set; }
        public float MaxArmCorrection { get; private set; }
        /// <summary>
        /// Returns how many times a leg has gone from unplanted to planted in Present, so comparing
        /// values reveals a fresh footfall; a rejected frame outside terrain mode restores the
        /// prior count.
        /// </summary>
        public int PlantSerial(int leg) { return plantSerial[leg]; }
        public float AuthoredTime { get; private set; }
        public string MotionName { get { return motion?.name ?? "idle"; } }
        public bool Initialized { get; private set; }
        internal bool FreePursuit { get { return freePursuit; } }
        ObruchnikTerrainRig Rig { get { return bridge.poses.rig.source; } }
        readonly int[] plantSerial = new int[4];

        ObruchnikLocomotionBank.Motion motion;
        /// <summary>
        /// chase selects chase over walk clips, moving marks a start or loop in progress, starting
        /// marks the start clip, and freePursuit marks that PlanPursuit rather than Plan is in
        /// control.
        /// </summary>
        bool chase, moving, starting, freePursuit;
        Vector3 previousRoot;
        /// <summary>
        /// distance is horizontal travel gathered by Accumulate, or set so MotionDistance lands on
        /// a matched clip frame; clock times start clips and turns from zero; turnAngle is the
        /// clamped yaw the current turn covers.
        /// </summary>
        float distance, clock, turnAngle;
        Quaternion turnStart;
        /// <summary>
        /// bindingForNode maps each rig node to its binding index, or -1 for a node without a bone.
        /// authored holds every node's matrix in the rig's native space for the current candidate.
        /// savedNativePose is the rollback copy of Rig.NativeWorld.
        /// </summary>
        int[] bindingForNode;
        Matrix4x4[] authored;
        Matrix4x4[] inverseBindingOffsets;
        Matrix4x4[] savedNativePose;

        // A self-collision guard evaluates many equivalent joint candidates.
        // Keep that search inside the rendered frame budget; unresolved work
        // leaves the last safe pose in place and is retried on a later frame.
        const int CorrectionTrialLimit = 32;
        /// <summary>
        /// correctionTrials is how many candidate poses the current SafeAuthored call may still
        /// try; every search decrements it per candidate and stops at zero.
        /// </summary>
        int correctionTrials;

        /// <summary>
        /// points and soles are the per-leg world foot targets handed to the solver this frame.
        /// anchors and anchorSoles hold where a planted foot is pinned. The saved arrays snapshot
        /// bones for rollback, and the transition arrays hold the blend source captured by
        /// BeginTransition.
        /// </summary>
        Vector3[] points = new Vector3[4], anchors = new Vector3[4], savedPositions, transitionPositions;
        Quaternion[] soles = new Quaternion[4], savedRotations, transitionRotations;
        /// <summary>
        /// planted marks a leg whose anchor is valid; a planted contact leg keeps its anchor XZ and
        /// sole and only re-tests ground in place.
        /// </summary>
        bool[] planted = new bool[4];
        readonly Quaternion[] anchorSoles = new Quaternion[4];
        readonly Vector3[] savedAnchors = new Vector3[4];
        readonly Quaternion[] savedAnchorSoles = new Quaternion[4];
        readonly bool[] savedPlanted = new bool[4];
        readonly int[] savedPlantSerial = new int[4];
        /// <summary>
        /// loopFeet is scratch space for MatchLoop's current foot positions in the transform's
        /// local space.
        /// </summary>
        readonly Vector3[] loopFeet = new Vector3[4];
        readonly float[] savedArmPitch = new float[4], savedArmYaw = new float[4];
        /// <summary>
        /// blendClock starts at 1 so no transition blend runs before the first BeginTransition;
        /// Present blends over 0.24 s of it.
        /// </summary>
        float blendClock = 1f;
        /// <summary>
        /// contacts is a leg bitmask with bit 1 &lt;&lt; leg set when that leg bears weight, so 15
        /// means all four; transitionContacts is the mask captured when a blend starts.
        /// </summary>
        int contacts, transitionContacts;
        /// <summary>
        /// Set by a successful TryTerrainStanding; it tells InitializeAuthored to keep the terrain
        /// traversal state and planted feet that stance produced.
        /// </summary>
        bool initialTerrainStanding;

        /// <summary>
        /// The terrain lane is a centre point and heading measured between two side walls by
        /// TerrainLane; it stays valid until terrainLaneUntil, or while terrainLaneKnown matches
        /// the requested heading.
        /// </summary>
        Vector3 terrainLanePoint, terrainLaneDirection;
        float terrainLaneUntil;
        bool terrainLaneKnown;
        /// <summary>
        /// terrainSwingClock times the current terrain swing, terrainSwingAge how long a swing has
        /// lasted for the timeout check, and terrainRestClock the time since the last landing.
        /// </summary>
        float terrainSwingClock, terrainSwingAge, terrainRestClock;
        float terrainFromPitch, terrainTargetPitch;
        bool terrainPrepared, terrainRequested, terrainDescending;
        /// <summary>
        /// terrainFrom and terrainTarget bound the swinging foot's path. terrainAirAvoid is an
        /// extra offset found by RetryTerrainAirFoot; it is added to the swing and decayed toward
        /// zero by AdvanceTraversal.
        /// </summary>
        Vector3 terrainFrom, terrainTarget, terrainAirAvoid;
        Quaternion terrainFromSole, terrainTargetSole;
        /// <summary>
        /// terrainApproach is the fraction of horizontal travel done before the lift on a
        /// non-descending swing; terrainAirHeight chases terrainAirDesired during a descending
        /// swing at the rates set in AdvanceTraversal.
        /// </summary>
        float terrainApproach, terrainAirHeight, terrainAirDesired;
        /// <summary>
        /// virtualDistance is the distance the compact gaits animate by, allowed to lead real
        /// travel a little. flatTime counts seconds without a height change ahead. compactWeight
        /// blends 0..1 toward the compact pose. portalDepth is the measured passage length past
        /// portalPoint.
        /// </summary>
        float virtualDistance, flatTime, compactWeight, portalDepth;
        Vector3 traversalDirection, portalPoint, portalDirection;
        /// <summary>
        /// Lets InitializeAuthored skip ResetTraversal when an interruption happened while the body
        /// was still inside the passage.
        /// </summary>
        bool keepNarrowAfterInterrupt;
        Matrix4x4[] compactOriginal;

        /// <summary>
        /// One narrow-gait swing per leg for TraversalFeet: whether it is active, the phase it
        /// began at, and its start and landing points and rotations.
        /// </summary>
        readonly bool[] flight = new bool[4];
        readonly float[] flightBegin = new float[4];
        readonly Vector3[] flightFrom = new Vector3[4], flightTarget = new Vector3[4];
        readonly Quaternion[] flightRotation = new Quaternion[4], flightLanding = new Quaternion[4];

        /// <summary>
        /// The distances along the probe heading that FindGround tries in order: 0, then
        /// alternately ahead and behind in 2.5 cm steps out to 15 cm, so the nearest flat patch
        /// wins.
        /// </summary>
        static readonly float[] footingOffsets =
            { 0f, 0.025f, -0.025f, 0.05f, -0.05f, 0.075f, -0.075f, 0.1f, -0.1f, 0.125f, -0.125f, 0.15f, -0.15f };
        /// <summary>
        /// Tried in order by TryPassageReplant. x moves the foot along the portal heading, y moves
        /// it outward on that leg's side, and z yaws the sole in degrees. Small pure shifts come
        /// before larger and yawed ones.
        /// </summary>
        static readonly Vector3[] passageReplants =
        {
            new Vector3(0.035f, 0.045f, 0f), new Vector3(-0.035f, 0.045f, 0f),
            new Vector3(0.07f, 0.045f, 0f), new Vector3(-0.07f, 0.045f, 0f),
            new Vector3(0.14f, 0.06f, 0f), new Vector3(-0.14f, 0.06f, 0f),
            new Vector3(0.21f, 0.08f, 0f), new Vector3(-0.21f, 0.08f, 0f),
            new Vector3(0.07f, 0.15f, 20f), new Vector3(0.07f, 0.15f, -20f),
            new Vector3(-0.07f, 0.15f, 20f), new Vector3(-0.07f, 0.15f, -20f),
            new Vector3(0.14f, 0.2f, 40f), new Vector3(0.14f, 0.2f, -40f),
            new Vector3(-0.14f, 0.2f, 40f), new Vector3(-0.14f, 0.2f, -40f)
        };

        /// <summary>
        /// The last collider pair and contact normal reported for each leg by ObserveStepContact,
        /// with the time each record expires.
        /// </summary>
        readonly Collider[] stepContactOwn = new Collider[4], stepContactOther = new Collider[4];
        readonly Vector3[] stepContactNormal = new Vector3[4];
        readonly float[] stepContactUntil = new float[4];

        /// <summary>
        /// Hooks Standing as the walker's standing initializer when both bridge and bank are
        /// assigned; InitializeAuthored assigns it again.
        /// </summary>
        void Awake()
        {
            if (bridge && bank) bridge.poses.walker.InitializeStanding = Standing;
        }

        /// <summary>
        /// Records the latest contact between a leg collider and another collider. The record
        /// counts for 0.25 s, after which HasStepContact and StepContactDepth ignore it.
        /// </summary>
        public void ObserveStepContact(int leg, Collider own, Collider other, Vector3 normal)
        {
            stepContactOwn[leg] = own;
            stepContactOther[leg] = other;
            stepContactNormal[leg] = normal;
            stepContactUntil[leg] = Time.time + 0.25f;
        }

        bool HasStepContact(int leg)
        {
            // True only while the record is fresh and both colliders still exist.
            return Time.time <= stepContactUntil[leg] && stepContactOwn[leg] && stepContactOther[leg];
        }

        /// <summary>
        /// Re-tests the recorded pair with the leg collider moved 0.018 m opposite the stored
        /// normal at its current rotation, and returns the depth Physics.ComputePenetration
        /// reports. It returns 0 when the record is stale, a collider is gone, or the two do not
        /// overlap.
        /// </summary>
        float StepContactDepth(int leg)
        {
            Collider own = stepContactOwn[leg], other = stepContactOther[leg];
            if (Time.time > stepContactUntil[leg] || !own || !other) return 0;
            Vector3 normal; float depth;
            Vector3 probe = own.transform.position - stepContactNormal[leg] * 0.018f;
            return Physics.ComputePenetration(own, probe, own.transform.rotation,
                    other, other.transform.position, other.transform.rotation, out normal, out depth)
                ? depth : 0;
        }

        /// <summary>
        /// A leg counts as clear at up to 0.5 mm of penetration, so mere touching does not block.
        /// </summary>
        bool StepContactClear(int leg)
        {
            return StepContactDepth(leg) <= 0.0005f;
        }

        /// <summary>
        /// Returns false as soon as any of the four legs is still pressed into its recorded
        /// contact.
        /// </summary>
        bool StepContactsClear()
        {
            for (int leg = 0; leg < 4; leg++) if (!StepContactClear(leg)) return false;
            return true;
        }

        // Probe perpendicular enclosure ahead of the body and centre the
        // traversal frame between any measured side walls.
        Vector3 TerrainLane(Vector3 direction)
        {
            // The stored lane is reused only when the requested direction lies within about 37
            // degrees of it (dot above 0.8); otherwise probing follows the current traversal
            // heading.
            bool lane = terrainLaneKnown &&
                Vector3.Dot(direction, terrainLaneDirection) > 0.8f;
            Vector3 travel = lane ? terrainLaneDirection : traversalDirection;
            Vector3 sideways = Vector3.Cross(Vector3.up, travel);
            int mask = (int)bridge.poses.solidMask;
            // Samples run from 0 to 1.2 m ahead in 0.2 m steps, each 1.6 m above the floor found
            // there; the 1.21 bound keeps the last sample despite float accumulation. The first
            // sample with a valid pair of walls wins.
            for (float along = 0; along <= 1.21f; along += 0.2f)
            {
                Vector3 probe = base.transform.position + travel * along;
                if (!Floor(probe, out float floor)) continue;
                probe.y = floor + 1.6f;
                // A first wall must face back toward the probe within about 26 degrees. The
                // +sideways ray is tried first, then the opposite one, and leftHit keeps whichever
                // ray ran last.
                if (!(Physics.Raycast(probe, sideways, out RaycastHit leftHit, 1.6f,
                    mask, QueryTriggerInteraction.Ignore) &&
                    Vector3.Dot(leftHit.normal, -sideways) >= 0.9f) &&
                    !(Physics.Raycast(probe, -sideways, out leftHit, 1.6f,
                    mask, QueryTriggerInteraction.Ignore) &&
                    Vector3.Dot(leftHit.normal, sideways) >= 0.9f)) continue;
                // opposite is the point on the first wall's normal line at the probe's distance
                // from that wall. A ray from there along the normal must find a second wall facing
                // back within about 11 degrees.
                Vector3 opposite = leftHit.point + leftHit.normal * Mathf.Abs(
                    Vector3.Dot(leftHit.point - probe, leftHit.normal));
                if (!Physics.Raycast(opposite, leftHit.normal, out RaycastHit rightHit,
                    1.6f, mask, QueryTriggerInteraction.Ignore) ||
                    Vector3.Dot(rightHit.normal, -leftHit.normal) < 0.98f) continue;
                float span = Vector3.Distance(leftHit.point, rightHit.point);
                // Only a span of 1.6 to 2.7 m between the two hits counts as a lane.
                if (span < 1.6f || span > 2.7f) continue;
                terrainLanePoint = (leftHit.point + rightHit.point) * 0.5f;
                // The lane heading is perpendicular to the difference of the two wall normals and
                // is flipped if needed to point along the travel heading. It stays valid for 1.5
                // s.
                terrainLaneDirection = Vector3.Cross((rightHit.normal - leftHit.normal)
                    .normalized, Vector3.up).normalized;
                if (Vector3.Dot(terrainLaneDirection, travel) < 0f)
                    terrainLaneDirection = -terrainLaneDirection;
                terrainLaneUntil = Time.time + 1.5f;
                terrainLaneKnown = true;
                // PassageWidth is shared with the narrow passage code, so a measured terrain lane
                // overwrites it.
                PassageWidth = span;
                break;
            }
            // While a lane is fresh or still matched, the result steers toward its centre: the
            // lateral error of the chassis centre, times 10 and clamped to ±1, is added sideways.
            // An offset of 0.05 m adds 0.5 before normalising; 0.1 m or more saturates.
            if (Time.time <= terrainLaneUntil || lane)
            {
                traversalDirection = terrainLaneDirection;
                sideways = Vector3.Cross(Vector3.up, traversalDirection);
                MeasureProfile(sideways);
                // MeasureProfile runs first because TerrainChassisCenter reads the vertex cache it
                // fills. The chassis centre is subtracted so the body hulls, not the transform
                // origin, are centred in the lane.
                float lateral = Vector3.Dot(
                    terrainLanePoint - sideways * TerrainChassisCenter(sideways) - base.transform.position,
                    sideways);
                Vector3 centered = traversalDirection + sideways *
                    Mathf.Clamp(lateral * 10f, -1f, 1f);
                return centered.normalized;
            }
            // Without a lane, the requested direction is returned unchanged.
            return direction;
        }

        // The chassis corridor is measured across the body hulls only; rib
        // hulls are excluded.
        float TerrainChassisCenter(Vector3 right)
        {
            // Returns the midpoint of the non-rib hull vertices projected on the given axis,
            // relative to the transform. The hull index is looked up so each collider reads its
            // own cached vertex array.
            float left = float.PositiveInfinity, rightMost = float.NegativeInfinity;
            foreach (MeshCollider hull in bridge.poses.hulls)
            {
                if (hull.name.Contains("_Rib")) continue;
                Matrix4x4 local = hull.transform.localToWorldMatrix;
                foreach (Vector3 v in passageVertices[Array.IndexOf(bridge.poses.hulls, hull)])
                {
                    float scalar = Vector3.Dot(local.MultiplyPoint3x4(v) - base.transform.position, right);
                    left = Mathf.Min(left, scalar);
                    rightMost = Mathf.Max(rightMost, scalar);
                }
            }
            return (left + rightMost) * 0.5f;
        }

        /// <summary>
        /// Static colliders around the found passage, with their bounds for the cheap distance test
        /// before each penetration query in FitPassagePose.
        /// </summary>
        readonly List<(Collider wall, Bounds bounds)> passageWalls = new List<(Collider, Bounds)>();
        UnityEngine.Vector3[][] passageVertices;
        float passageCoreCenter;
        /// <summary>
        /// Per leg and limb: the skin hull, its offset from the node frame, its mesh bounds and its
        /// squared scaled extent. passageFeet holds each sole's footprint vertices in sole space.
        /// </summary>
        MeshCollider[,] passageLegHulls;
        Matrix4x4[,] passageLegOffsets;
        Bounds[,] passageLegBounds;
        float[,] passageLegRadii;
        UnityEngine.Vector3[][] passageFeet;

        /// <summary>
        /// Tries the open wide stance first and falls back to the compact terrain stance. The flag
        /// is cleared first, so only a successful terrain stance leaves it set.
        /// </summary>
        bool Standing()
        {
            initialTerrainStanding = false;
            if (TryWideStanding()) return true;
            return TryTerrainStanding();
        }

        /// <summary>
        /// Poses the rig at the first frame of the walk start clip with arm biases cleared, grounds
        /// each authored foot through FindGround, then solves and checks the skin guard. Any
        /// failure fills LastFailure and returns false.
        /// </summary>
        bool TryWideStanding()
        {
            if (authored == null) authored = new UnityEngine.Matrix4x4[Rig.nodes.Length];
            bank.walkStart.clip.SampleAnimation(gameObject, 0);
            CaptureAuthored();
            System.Array.Clear(Rig.authoredArmBias, 0, 4);
            System.Array.Clear(Rig.authoredArmYawBias, 0, 4);
            // toWorld maps native rig space to world: the rig's native-to-local matrix followed by
            // the transform.
            Matrix4x4 toWorld = transform.localToWorldMatrix * Rig.nativeToLocal;
            for (int leg = 0; leg < 4; leg++)
            {
                var l = Rig.legs[leg];
                points[leg] = toWorld.MultiplyPoint3x4(authored[l.foot].GetColumn(3));
                Matrix4x4 sole = toWorld * authored[l.foot] * l.footOffset;
                soles[leg] = sole.rotation;
                // FindGround writes the grounded position back into points; on failure it returns
                // the probe point, which the message reports.
                if (!FindGround(leg, points[leg], soles[leg], out points[leg], out _))
                {
                    LastFailure = "spawn-support-" + leg + " at " + points[leg];
                    return false;
                }
            }
            if (!Rig.PoseAuthored(authored, points, soles, true, out string reason, true, false))
            {
                LastFailure = reason;
                return false;
            }
            if (bridge.poses.walker.guard && !bridge.poses.walker.guard.Clear())
            {
                LastFailure = bridge.poses.walker.guard.LastFailure;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Allocates the per-node and per-binding buffers for the current rig, rewinds clocks and
        /// distance to an idle walk start pose at time 0, and presents once. Plan and PlanPursuit
        /// call it while Initialized is false.
        /// </summary>
        public void InitializeAuthored()
        {
            authored = new UnityEngine.Matrix4x4[Rig.nodes.Length];
            savedNativePose = new UnityEngine.Matrix4x4[authored.Length];
            savedPositions = new UnityEngine.Vector3[Rig.bindings.Length];
            savedRotations = new UnityEngine.Quaternion[Rig.bindings.Length];
            transitionPositions = new UnityEngine.Vector3[Rig.bindings.Length];
            transitionRotations = new UnityEngine.Quaternion[Rig.bindings.Length];
            blendClock = 1;
            // Stand the body on authored geometry here, once, so the pawn the
            // player sees is already standing on a fresh spawn.
            bridge.poses.walker.InitializeStanding = Standing;
            previousRoot = transform.position;
            distance = clock = 0;
            // Traversal state survives only after a terrain stance has just set it up, or when the
            // body is still at a narrow passage; in the second case only virtual distance and
            // narrow flights are cleared.
            if (!initialTerrainStanding && !keepNarrowAfterInterrupt) ResetTraversal();
            if (keepNarrowAfterInterrupt) { virtualDistance = 0; Array.Clear(flight, 0, flight.Length); }
            keepNarrowAfterInterrupt = false;
            Turning = freePursuit = starting = moving = false;
            motion = bank.walkStart;
            AuthoredTime = 0;
            CanTranslate = false;
            // Keep the last safe contact after a terrain interruption until a
            // new sample can blend.
            if (!initialTerrainStanding) for (int leg = 0; leg < 4; leg++) planted[leg] = false;
            initialTerrainStanding = false;
            Initialized = true;
            // Present runs at once so the first visible frame already carries the idle pose.
            Present();
        }

        /// <summary>
        /// Builds authored from the current bones. The node-to-binding map and the inverse binding
        /// offsets are built on first use; a node with several matching bindings takes the first.
        /// </summary>
        void CaptureAuthored()
        {
            if (bindingForNode == null)
            {
                var bindings = Rig.bindings;
                bindingForNode = new int[Rig.nodes.Length];
                inverseBindingOffsets = new Matrix4x4[bindings.Length];
                for (int b = 0; b < bindings.Length; b++)
                    inverseBindingOffsets[b] = bindings[b].offset.inverse;
                for (int node = 0; node < bindingForNode.Length; node++)
                {
                    int n = node;
                    bindingForNode[node] = System.Array.FindIndex(bindings, b => b.node == n);
                }
            }
            // local converts world to native rig space. A bound node's matrix is its bone matrix
            // in that space with the binding offset removed.
            Matrix4x4 local = (base.transform.localToWorldMatrix * Rig.nativeToLocal).inverse;
            for (int node = 0; node < Rig.nodes.Length; node++)
            {
                int b = bindingForNode[node];
                if (b >= 0)
                {
                    var bind = Rig.bindings[b];
                    authored[node] = local * bind.bone.localToWorldMatrix * inverseBindingOffsets[b];
                    continue;
                }
                // An unbound node is composed from its stored local position and Euler angles,
                // read as radians and applied in Z, Y, X order, on top of its parent. This needs
                // every parent to come before its children in Rig.nodes.
                var n = Rig.nodes[node];
                Vector3 e = n.euler;
                Quaternion r = Quaternion.AngleAxis(e.z * Mathf.Rad2Deg, Vector3.forward) *
                    Quaternion.AngleAxis(e.y * Mathf.Rad2Deg, Vector3.up) *
                    Quaternion.AngleAxis(e.x * Mathf.Rad2Deg, Vector3.right);
                Matrix4x4 authoredLocal = Matrix4x4.TRS(n.position, r, Vector3.one);
                authored[node] = n.parent < 0 ? authoredLocal : authored[n.parent] * authoredLocal;
            }
        }

        /// <summary>
        /// Adds the horizontal distance the transform moved since the last call. Vertical motion
        /// never counts, so climbing a step does not advance the gait.
        /// </summary>
        void Accumulate()
        {
            Vector3 now = base.transform.position;
            // Turning input can move the owner while the turn clip represents
            // a rotation in place; do not count that as travelled distance.
            if (!Turning) distance += new Vector2(now.x - previousRoot.x, now.z - previousRoot.z).magnitude;
            previousRoot = now;
        }

        /// <summary>
        /// Snapshots bone local transforms and the current contact mask as the source of a 0.24 s
        /// blend and restarts the blend clock. During the blend, Present keeps only legs in contact
        /// in both the old and new pose.
        /// </summary>
        void BeginTransition()
        {
            for (int b = 0; b < Rig.bindings.Length; b++) {
                transitionPositions[b] = Rig.bindings[b].bone.localPosition;
                transitionRotations[b] = Rig.bindings[b].bone.localRotation;
            }
            transitionContacts = contacts;
            blendClock = 0;
        }

        /// <summary>
        /// Switches to the walk or chase loop and jumps to the sample whose recorded feet best
        /// match the current feet. A candidate costs 100 when it shares no contact leg with the
        /// current mask, plus squared foot distances, doubled for legs now in contact.
        /// </summary>
        void MatchLoop(bool nextChase)
        {
            BeginTransition();
            chase = nextChase;
            motion = chase ? bank.chase : bank.walk;
            moving = true; starting = false;
            float best = float.PositiveInfinity; int frame = 0;
            for (int leg = 0; leg < loopFeet.Length; leg++)
                loopFeet[leg] = transform.InverseTransformPoint(Rig.bindings[bindingForNode[Rig.legs[leg].foot]].bone.position);
            // Candidates are indexed like motion.feet, four entries per sample, so sample k
            // compares against feet[k * 4 + leg].
            for (int candidate = 0; candidate < motion.times.Length; candidate++)
            {
                float error = (motion.contacts[candidate] & contacts) == 0 ? 100 : 0;
                for (int leg = 0; leg < loopFeet.Length; leg++)
                    error += (loopFeet[leg] - motion.feet[candidate * 4 + leg]).sqrMagnitude *
                        ((contacts & (1 << leg)) != 0 ? 2 : 1);
                if (error < best) { best = error; frame = candidate; }
            }
            // Distance is set so MotionDistance maps back to the chosen time: with time 0.5 s,
            // speed 1.2 and StrideScale 1, distance becomes 0.6, and 0.6 / 1.2 = 0.5 s.
            distance = motion.times[frame] * motion.speed * StrideScale;
            virtualDistance = distance;
            AuthoredTime = motion.times[frame];
        }

        /// <summary>
        /// Planner for pursuit, where an outside controller owns facing. The first call after Plan
        /// matches the chase loop to the current feet and unplants them, so Present re-grounds
        /// every foot.
        /// </summary>
        internal void PlanPursuit(float dt, float command)
        {
            if (!Initialized) InitializeAuthored();
            Accumulate();
            AdvanceTraversal(dt, command);
            blendClock += dt;
            if (!freePursuit)
            {
                // The combat compass owns facing. A steady walk matches the
                // command path rather than inventing another turn.
                Turning = false;
                MatchLoop(true);
                System.Array.Clear(planted, 0, planted.Length);
                freePursuit = true;
            }
            // Translation is allowed for any command above 0.01; pursuit has no turn or start
            // phase.
            CanTranslate = command > 0.01f;
            // Pursuit time follows the chase loop alone, read from the motion distance as the
            // other paths read it, so the matched frame holds at any stride scale.
            AuthoredTime = Mathf.Repeat(MotionDistance / bank.chase.speed, bank.chase.duration);
        }

        /// <summary>
        /// Adds 6 cm of travel so the next Present samples a later chase frame rather than retrying
        /// the rejected one.
        /// </summary>
        internal void SkipRejectedPursuitSample() { distance += 0.06f; }
        /// <summary>
        /// Drops all plants so the next Present searches fresh footing for every contact leg.
        /// </summary>
        internal void RefreshPlantedFeet() { System.Array.Clear(planted, 0, planted.Length); }

        /// <summary>
        /// Main planner for commanded movement, run before Present. Leaving pursuit unplants the
        /// feet. Then travel and traversal advance, arm biases decay, and exactly one branch
        /// applies: finish a turn, coast with the clip held, start a turn, go idle, or run a start
        /// or loop clip.
        /// </summary>
        public void Plan(float dt, float command, Vector3 direction, bool steerWhileMoving = false)
        {
            if (!Initialized) InitializeAuthored();
            if (freePursuit) { freePursuit = false; System.Array.Clear(planted, 0, planted.Length); }
            Accumulate(); AdvanceTraversal(dt, command);
            clock += dt;
            blendClock += dt;
            TurnRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
            for (int leg = 0; leg < 4; leg++)
            {
                // Arm pitch bias decays toward zero at 8 units per second and yaw bias at 2, so
                // search corrections fade once they are no longer needed.
                Rig.authoredArmBias[leg] = Mathf.MoveTowards(Rig.authoredArmBias[leg], 0, dt * 8);
                Rig.authoredArmYawBias[leg] = Mathf.MoveTowards(Rig.authoredArmYawBias[leg], 0, dt * 2);
            }

            // A turn plays to its end. Progress is the clip's yaw at the current time over its
            // final yaw: with a clip ending at 90 and 45 reached, half of turnAngle is applied.
            // The turn ends only once the clip has finished and the transform is within 1 degree
            // of TurnRotation.
            if (Turning)
            {
                AuthoredTime = Mathf.Min(clock, motion.duration);
                float rotation = motion.Yaw(AuthoredTime) / motion.yaws[motion.yaws.Length - 1];
                TurnRotation = turnStart * Quaternion.Euler(0, turnAngle * rotation, 0);
                CanTranslate = false;
                if (clock >= motion.duration && Quaternion.Angle(transform.rotation, TurnRotation) < 1)
                {
                    Turning = moving = false; distance = 0;
                }
                return;
            }

            // angle is the signed yaw from the level forward axis to the requested direction.
            float angle = Vector3.SignedAngle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), direction, Vector3.up);
            // Let an unfinished start or turn finish. A new opposite command
            // during an in-place turn would invert its angle and can make the
            // finite clip wobble without ever completing across the target.
            Vector3 v = bridge.poses.body.velocity;
            // speed is the rigidbody's horizontal speed, used to let the body coast to rest before
            // it turns or idles.
            float speed = new Vector2(v.x, v.z).magnitude;
            // Terrain steps can need a large attitude relative to the compass:
            // lateral offset while closing a step or an edge you must face to
            // use. Keep those decisions in authored traversal; open maps still
            // answer false mouse-orbits by stopping to turn.
            float turnAllowance = steerWhileMoving ? 30 : TerrainMode ? 20 : 6;
            // Moving faster than 0.05 while stopping, or while misaligned beyond the allowance (30
            // degrees when steering while moving, 20 in terrain mode, 6 otherwise), holds
            // translation; a running loop keeps taking its time from distance.
            if ((command < 0.01f || Mathf.Abs(angle) > turnAllowance) &&
                speed > 0.05f) {
                CanTranslate = false;
                if (moving && !starting) AuthoredTime = Mathf.Repeat(MotionDistance / motion.speed, motion.duration);
                return;
            }
            // At rest, a command with a misaligned direction begins an in-place turn.
            if (command > 0.01f && Mathf.Abs(angle) > turnAllowance) { TurnStart(angle); return; }
            // No command at rest blends to the walk start clip at time 0, which serves as the idle
            // pose.
            if (command < 0.01f)
            {
                if (moving || motion != bank.walkStart) BeginTransition();
                moving = starting = false; CanTranslate = false; motion = bank.walkStart; AuthoredTime = 0;
                return;
            }

            // Commands above 2 select the chase clips. A change of speed class mid-loop jumps to
            // the matching frame of the other loop; MatchLoop sets moving and chase, so the start
            // branch below is skipped.
            bool needChase = command > 2;
            if (moving && chase != needChase) MatchLoop(needChase);
            // From rest, the start clip for the speed class begins with clocks and distances at
            // zero.
            if (!moving || chase != needChase)
            {
                BeginTransition();
                chase = needChase;
                motion = chase ? bank.chaseStart : bank.walkStart;
                moving = starting = true;
                clock = distance = virtualDistance = 0;
            }
            if (starting)
            {
                // zero is the first sample with non-zero travel. Translation waits until clock
                // reaches the time of the sample before it, so the owner stays put during the
                // stationary lead-in: with distances 0, 0, 0.02 it waits for times[1]. Time then
                // follows distance, never earlier than that gate, and the start clip hands over to
                // the loop once MotionDistance reaches its cycle distance.
                int zero = 0;
                while (zero < motion.distances.Length && motion.distances[zero] < 1e-6f) zero++;
                CanTranslate = clock >= motion.times[Mathf.Max(0, zero - 1)];
                AuthoredTime = CanTranslate
                    ? Mathf.Max(motion.times[Mathf.Max(0, zero - 1)], motion.TimeAtDistance(MotionDistance))
                    : clock;
                if (MotionDistance >= motion.cycleDistance - 1e-4f) {
                    starting = false; motion = chase ? bank.chase : bank.walk;
                }
            }
            // Loops map distance to time and wrap at the clip duration; the 0.01 floor on speed
            // avoids a division by zero.
            if (!starting)
            {
                CanTranslate = true;
                AuthoredTime = Mathf.Repeat(MotionDistance / Mathf.Max(0.01f, motion.speed), motion.duration);
            }
        }

        // Flatten from the last standing contacts rather than the source
        // authored base point.
        public void RebaseFlatStance()
        {
            // Resets to the idle walk start and re-anchors each foot at its current bone pose. A
            // foot counts as planted only if Ground succeeds within 4 cm of where it is now, and
            // only those legs enter transitionContacts, so the blend grounds no other leg.
            BeginTransition(); motion = bank.walkStart;
            Turning = starting = moving = CanTranslate = false;
            clock = virtualDistance = distance = AuthoredTime = 0;
            previousRoot = transform.position;
            transitionContacts = 0;
            for (int leg = 0; leg < 4; leg++) {
                var hinge = Rig.legs[leg];
                var one = Rig.bindings[bindingForNode[hinge.foot]];
                // world is the foot node's world matrix: the bone matrix with the binding offset
                // removed.
                Matrix4x4 world = one.bone.localToWorldMatrix * one.offset.inverse;
                anchorSoles[leg] = (world * hinge.footOffset).rotation;
                Vector3 location = world.GetColumn(3);
                planted[leg] = Ground(leg, location, anchorSoles[leg], out anchors[leg], out _)
                    && Mathf.Abs(anchors[leg].y - location.y) < 0.04f;
                if (planted[leg]) transitionContacts |= 1 << leg;
            }
        }

        /// <summary>
        /// Starts an in-place turn from the current level heading. Among bank.turns it picks the
        /// clip whose final yaw has the same sign and lies closest to the clamped angle; turns[0]
        /// stays when no clip matches the sign. For 50 degrees with clips ending at 45 and 90, the
        /// 45 clip wins with error 5 against 40.
        /// </summary>
        void TurnStart(float angle)
        {
            BeginTransition(); moving = starting = false; Turning = true;
            // The compass can only ever request one authored 90° turn.
            turnAngle = Mathf.Clamp(angle, -90, 90);
            turnStart = Quaternion.Euler(0, transform.eulerAngles.y, 0); clock = 0; distance = 0;
            motion = bank.turns[0];
            float best = float.PositiveInfinity;
            foreach (var turn in bank.turns) {
                float delta = turn.yaws[turn.yaws.Length - 1];
                if (Mathf.Sign(delta) != Mathf.Sign(turnAngle)) continue;
                float error = Mathf.Abs(delta - turnAngle);
                if (error < best) { best = error; motion = turn; }
            }
            AuthoredTime = 0; CanTranslate = false; TurnRotation = turnStart;
        }

        /// <summary>
        /// Marks the component for reinitialisation on the next Plan; narrow mode is kept only
        /// while the body is still within the measured passage bounds.
        /// </summary>
        public void ResetAfterInterrupt()
        {
            keepNarrowAfterInterrupt = NarrowMode && StillAtPassage();
            Initialized = false;
        }

        /// <summary>
        /// Tests whether a foot at p with sole rotation q can stand flat. Each sole offset, and in
        /// terrain mode also ±3 cm along the traversal heading, casts down from 0.55 m above (1 m
        /// in compact modes) over 1.5 m (2 m); every ray must hit ground with normal y of at least
        /// 0.75. The target is raised to the highest hit plus 1 mm, and only a spread under 5 mm
        /// succeeds.
        /// </summary>
        bool Ground(int leg, Vector3 p, Quaternion q, out Vector3 target, out float height)
        {
            ObruchnikTerrainWalker gait = bridge.poses.walker;
            float low = float.PositiveInfinity, high = float.NegativeInfinity;
            foreach (Vector3 local in gait.rig.legs[leg].soleOffsets)
                for (int side = TerrainMode ? -1 : 0; side <= (TerrainMode ? 1 : 0); side++)
                {
                    Vector3 ray = p + q * local + traversalDirection * (side * 0.03f);
                    if (!Physics.Raycast(ray + Vector3.up * (CompactMode ? 1 : 0.55f), Vector3.down,
                        out RaycastHit hit, CompactMode ? 2 : 1.5f, gait.groundMask, QueryTriggerInteraction.Ignore) ||
                        hit.normal.y < 0.75f) { target = p; height = 0; return false; }
                    low = Mathf.Min(low, hit.point.y - ray.y);
                    high = Mathf.Max(high, hit.point.y - ray.y);
                }
            // Hits at -0.010 and -0.012 give a 2 mm spread and lower the target by 9 mm. height is
            // reported 0.111 below the target, and a spread of 5 mm or more returns false but
            // still fills target.
            target = p + Vector3.up * (high + 0.001f); height = target.y - 0.111f;
            return high - low < 0.005f;
        }

        /// <summary>
        /// Searches for flat footing near p. It first tries footingOffsets along the traversal
        /// heading in compact modes when not turning, otherwise along the transform's forward axis.
        /// In terrain mode it then scans ±0.5 cm steps out to ±15 cm. The first position Ground
        /// accepts is returned.
        /// </summary>
        bool FindGround(int leg, Vector3 p, Quaternion q, out Vector3 target, out float height)
        {
            Vector3 ahead = CompactMode && !Turning ? traversalDirection : transform.forward;
            foreach (float offset in footingOffsets)
                if (Ground(leg, p + ahead * offset, q, out target, out height)) return true;
            if (TerrainMode)
                for (int step = 1; step <= 30; step++)
                    for (int side = -1; side <= 1; side += 2)
                        if (Ground(leg, p + ahead * (0.005f * step * side), q, out target, out height)) return true;
            target = p; height = 0;
            return false;
        }

        /// <summary>
        /// Samples the current motion, derives foot targets, solves and checks the pose, then
        /// commits it or rolls everything back. It returns true without work on a remote client
        /// outside fixture mode, before initialisation, while the poses state is not default, when
        /// dead, or when combat owns the pose without the gait; it returns false only for a
        /// rejected candidate.
        /// </summary>
        public bool Present()
        {
            if (!bridge.fixtureMode && !SemiFunc.IsMasterClientOrSingleplayer()) return true;
            if (!Initialized || bridge.poses.State != default || bridge.Dead ||
                (bridge.combat && bridge.combat.OwnsPose && !bridge.combat.UsesGait)) return true;
            Accumulate();
            // Loop time is re-derived after Accumulate so it reflects this frame's travel.
            if (moving && !starting && !Turning)
                AuthoredTime = Mathf.Repeat(MotionDistance / Mathf.Max(0.01f, motion.speed), motion.duration);
            var bindings = Rig.bindings;
            // Skin self-collision compares the complete body skeleton. Keep
            // every node's last committed transform so a rejected candidate
            // can be rolled back.
            var native = Rig.NativeWorld;
            if (native != null) System.Array.Copy(native, savedNativePose, savedNativePose.Length);
            // Lateral compensation is a clearance optimization, not part of
            // authored locomotion. Preserve the last pitch while testing an
            // interpolation candidate; otherwise any failed sample leaves a
            // small stale correction behind.
            System.Array.Copy(Rig.authoredArmBias, savedArmPitch, 4);
            System.Array.Copy(Rig.authoredArmYawBias, savedArmYaw, 4);
            for (int b = 0; b < bindings.Length; b++) {
                savedPositions[b] = bindings[b].bone.localPosition;
                savedRotations[b] = bindings[b].bone.localRotation;
            }
            // Outside terrain mode the foot plant state is saved for rollback; terrain mode skips
            // this snapshot.
            bool terrainPriorFeet = !TerrainMode;
            int priorContacts = contacts, priorGround = GroundContacts;
            float priorSupport = SupportHeight;
            bool priorSteps = OnSteps;
            if (terrainPriorFeet) {
                Array.Copy(anchors, savedAnchors, 4);
                Array.Copy(anchorSoles, savedAnchorSoles, 4);
                Array.Copy(planted, savedPlanted, 4);
                Array.Copy(plantSerial, savedPlantSerial, 4);
            }
            // The clip writes the bones. During a transition each bone is then blended from the
            // snapshot: blendClock 0.12 s gives SmoothStep 0.5.
            motion.clip.SampleAnimation(gameObject, AuthoredTime);
            float blend = Mathf.SmoothStep(0, 1, blendClock / 0.24f);
            if (blend < 1) for (int b = 0; b < bindings.Length; b++) {
                Transform bone = bindings[b].bone;
                bone.localPosition = Vector3.Lerp(transitionPositions[b], bone.localPosition, blend);
                bone.localRotation = Quaternion.Slerp(transitionRotations[b], bone.localRotation, blend);
            }
            // authored is captured after blending, and ApplyCompactPose then folds arms and
            // support joints by compactWeight.
            CaptureAuthored();
            ApplyCompactPose();

            // The contact mask comes from the sampled frame; while blending, it keeps only legs in
            // contact in both poses.
            int frame = motion.Frame(AuthoredTime);
            contacts = motion.contacts[frame];
            if (blend < 1) contacts &= transitionContacts;
            GroundContacts = 0; SupportHeight = 0; OnSteps = false;
            float minimumGround = float.PositiveInfinity, maximumGround = float.NegativeInfinity;
            // changed records whether any target departs from the authored one and is passed as
            // the solver's correction argument; an active blend counts outside pursuit.
            bool changed = blend < 1 && !freePursuit;
            Matrix4x4 world = transform.localToWorldMatrix * Rig.nativeToLocal;
            // Default targets are the authored feet mapped to world.
            for (int leg = 0; leg < 4; leg++) {
                var hinge = Rig.legs[leg];
                points[leg] = world.MultiplyPoint3x4(authored[hinge.foot].GetColumn(3));
                soles[leg] = (world * authored[hinge.foot] * hinge.footOffset).rotation;
            }
            // Terrain and narrow gaits replace the clip's foot targets, except during turn clips.
            if (TerrainMode && !motion.name.StartsWith("turn")) {
                TerrainFeet();
                changed = true;
            }
            else if (NarrowMode && !motion.name.StartsWith("turn")) { TraversalFeet(frame); changed = true; }
            for (int leg = 0; leg < 4; leg++) {
                if ((contacts & (1 << leg)) != 0) {
                    // In narrow mode, an unplanted contact foot, with the body within 22 degrees
                    // of the portal heading, is turned to the portal and pulled toward its narrow
                    // placement by compactWeight.
                    if (NarrowMode && !Turning && !planted[leg] &&
                        Vector3.Angle(transform.forward, portalDirection) < 22) {
                        soles[leg] = Quaternion.LookRotation(portalDirection) * Rig.legs[leg].soleBasis;
                        points[leg] = Vector3.Lerp(points[leg], NarrowPlacement(leg, points[leg], soles[leg]), compactWeight);
                        changed = true;
                    }
                    // Outside pursuit, a planted foot keeps its anchored sole rotation.
                    if (planted[leg] && !freePursuit) {
                        if (Quaternion.Angle(soles[leg], anchorSoles[leg]) > 1e-3f) changed = true;
                        soles[leg] = anchorSoles[leg];
                    }
                    // level rotates the sole so its basis-up axis points straight up, removing
                    // tilt while keeping heading; pursuit flags a change only above 4 degrees.
                    Quaternion level = Quaternion.FromToRotation(
                        soles[leg] * (Quaternion.Inverse(Rig.legs[leg].soleBasis) * Vector3.up), Vector3.up) * soles[leg];
                    if (Quaternion.Angle(level, soles[leg]) > (freePursuit ? 4 : 1e-3f)) changed = true;
                    soles[leg] = level;
                    // A planted foot keeps its anchor's XZ and takes Y from the clip before
                    // re-grounding.
                    if (planted[leg] && !freePursuit) {
                        Vector3 fixedXZ = points[leg];
                        fixedXZ.x = anchors[leg].x; fixedXZ.z = anchors[leg].z;
                        if ((fixedXZ - points[leg]).sqrMagnitude > 5e-6f) changed = true;
                        points[leg] = fixedXZ;
                    }
                    // Planted feet re-test their exact spot with Ground; others search nearby with
                    // FindGround. In pursuit, footing more than 0.20 m from the body's height is
                    // refused and the leg unplants.
                    if (planted[leg] ?
                            Ground(leg, points[leg], soles[leg], out Vector3 footing, out float height) :
                            FindGround(leg, points[leg], soles[leg], out footing, out height)) {
                        if (!freePursuit || Mathf.Abs(height - transform.position.y) <= 0.20f) {
                            // In pursuit, a shift under 1.2 cm (0.000144 squared) does not mark a
                            // correction.
                            if ((footing - points[leg]).sqrMagnitude > (freePursuit ? 0.000144f : 1e-10f)) changed = true;
                            points[leg] = footing;
                            anchors[leg] = footing;
                            anchorSoles[leg] = soles[leg];
                            // A newly planted leg increments its serial; GroundContacts,
                            // SupportHeight and the height range gather every grounded leg.
                            if (!planted[leg]) plantSerial[leg]++;
                            planted[leg] = true;
                            GroundContacts++; SupportHeight += height;
                            minimumGround = Mathf.Min(minimumGround, height);
                            maximumGround = Mathf.Max(maximumGround, height);
                            continue;
                        }
                    }
                    planted[leg] = false;
                    continue;
                }
                // Legs not in contact are unplanted and only ever lifted, never grounded.
                planted[leg] = false;
                // phaseDrift is the foot's height above the body plus 0.11. SmoothStep over 6 cm
                // scales how much of the level difference ahead is applied, so a foot 3 cm above
                // that line takes half.
                float phaseDrift = points[leg].y - transform.position.y - 0.11f;
                Vector3 aheadPoint = points[leg] + transform.forward * 0.15f;
                // Outside compact modes, ground 15 cm ahead of a swinging foot sets OnSteps when
                // it differs from the body height by over 4 cm, and shifts the foot when the
                // difference is between 1 and 36 cm.
                if (!CompactMode && Physics.Raycast(
                    aheadPoint + Vector3.up * 0.5f,
                    Vector3.down, out RaycastHit stepHit, 1.5f, bridge.poses.walker.groundMask,
                    QueryTriggerInteraction.Ignore) && stepHit.normal.y > 0.75f) {
                    float levelHeight = stepHit.point.y - transform.position.y;
                    if (Mathf.Abs(levelHeight) > 0.04f) OnSteps = true;
                    if (Mathf.Abs(levelHeight) > 0.01f && Mathf.Abs(levelHeight) < 0.36f) {
                        points[leg].y += levelHeight * Mathf.SmoothStep(0, 1, phaseDrift / 0.06f);
                        changed = true;
                    }
                }
                // warmth is the largest amount any sole offset sits below the ground plus 1 mm;
                // the foot is raised by it when it exceeds 1.2 cm in pursuit, or any measurable
                // amount otherwise.
                float warmth = 0;
                foreach (Vector3 local in bridge.poses.walker.rig.legs[leg].soleOffsets) {
                    Vector3 heel = points[leg] + soles[leg] * local;
                    if (Physics.Raycast(heel + Vector3.up * 0.5f, Vector3.down,
                        out RaycastHit down, 1, bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore) &&
                        down.normal.y > 0.75f)
                        warmth = Mathf.Max(warmth, down.point.y + 0.001f - heel.y);
                }
                if (warmth > (freePursuit ? 0.012f : 1e-5f)) { points[leg].y += warmth; changed = true; }
            }
            // SupportHeight becomes the mean grounded height, raised 8 cm on a terrain descent. A
            // grounded spread above 4 cm also sets OnSteps, and LimitSupportHeight then applies
            // reach limits.
            if (GroundContacts > 0) SupportHeight /= GroundContacts;
            if (TerrainMode && terrainDescending) SupportHeight += 0.08f;
            if (maximumGround - minimumGround > 0.04f) OnSteps = true;
            if (GroundContacts > 0) LimitSupportHeight();
            var guard = bridge.poses.walker.guard;
            string reason = null;
            // Solving follows the mode: pursuit calls the solver directly and checks the guard
            // with 0.006, narrow mode without a movement capsule uses FitPassagePose, and
            // everything else goes through SafeAuthored with its correction search.
            if (freePursuit) Rig.PreferAuthoredPitch = false;
            bool ok = freePursuit
                ? (Rig.PoseAuthored(authored, points, soles, changed, out reason, true, true) && guard.Clear(0.006f)) :
                NarrowMode && !bridge.poses.MovementCapsule ? FitPassagePose(out reason) :
                SafeAuthored(changed, out reason);
            // Keep the low profile for an intentional posture turn; if that
            // fails, let ordinary hip compensation restore clearance.
            if (!ok && Turning && NarrowMode && changed) {
                Rig.PreferAuthoredPitch = false;
                ok = Rig.PoseAuthored(authored, points, soles, true, out reason, true, false) &&
                    guard.Clear();
            }
            // Pursuit retries once with the correction argument false.
            if (!ok && freePursuit && changed)
                ok = Rig.PoseAuthored(authored, points, soles, false, out reason, true, true) && guard.Clear(0.006f);
            // A rejected candidate is rolled back in full: bones, plant state outside terrain
            // mode, contacts, support, the native pose and arm biases. Physics.SyncTransforms
            // makes colliders follow the restored bones before any further query, then
            // PoseRejected reports the reason.
            if (!ok) {
                RejectedPoses++;
                LastFailure = (reason ?? bridge.poses.walker.guard.LastFailure) +
                    " motion=" + MotionName + " t=" + AuthoredTime;
                for (int floorfoot = 0; floorfoot < 4; floorfoot++)
                    LastFailure += " foot" + floorfoot + "=" + points[floorfoot].ToString("F6");
                for (int b = 0; b < bindings.Length; b++) {
                    bindings[b].bone.localPosition = savedPositions[b];
                    bindings[b].bone.localRotation = savedRotations[b];
                }
                if (terrainPriorFeet) {
                    Array.Copy(savedAnchors, anchors, 4);
                    Array.Copy(savedAnchorSoles, anchorSoles, 4);
                    Array.Copy(savedPlanted, planted, 4);
                    Array.Copy(savedPlantSerial, plantSerial, 4);
                }
                contacts = priorContacts; GroundContacts = priorGround;
                SupportHeight = priorSupport; OnSteps = priorSteps;
                if (native != null) Array.Copy(savedNativePose, native, savedNativePose.Length);
                Array.Copy(savedArmPitch, Rig.authoredArmBias, 4);
                Array.Copy(savedArmYaw, Rig.authoredArmYawBias, 4);
                Physics.SyncTransforms();
                PoseRejected?.Invoke(LastFailure);
                return false;
            }
            // MaxTerrainPoseCorrection keeps the largest accepted terrain pitch correction seen.
            if (TerrainMode)
                for (int leg = 0; leg < 4; leg++)
                    MaxTerrainPoseCorrection = Mathf.Max(MaxTerrainPoseCorrection,
                        Mathf.Abs(terrainPitchCorrections[leg]));
            // After Commit the walker's feet are updated: pursuit reports the solved foot, other
            // modes report the targets, and swing follows the contact mask.
            Rig.Commit();
            for (int leg = 0; leg < 4; leg++) {
                var foot = bridge.poses.walker.feet[leg];
                if (freePursuit) {
                    Matrix4x4 physical = world * Rig.NativeWorld[Rig.legs[leg].foot];
                    foot.position = physical.GetColumn(3);
                    foot.rotation = (physical * Rig.legs[leg].footOffset).rotation;
                } else {
                    foot.position = points[leg];
                    foot.rotation = soles[leg];
                }
                foot.swing = (contacts & (1 << leg)) == 0;
                bridge.poses.walker.feet[leg] = foot;
            }
            return true;
        }

        /// <summary>
        /// Gives one budget of 32 candidate poses to SafeAuthoredCore and, during a terrain swing,
        /// to RetryTerrainAirFoot, which calls SafeAuthoredCore again per candidate. When the
        /// budget runs out, the reason is prefixed with correction-budget.
        /// </summary>
        bool SafeAuthored(bool correction, out string reason)
        {
            ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
            if (guard) guard.BlockingCollider = null;
            correctionTrials = CorrectionTrialLimit;
            if (SafeAuthoredCore(correction, out reason)) return true;
            if (TerrainMode && terrainSwing >= 0 && correctionTrials > 0 &&
                RetryTerrainAirFoot(correction, out reason)) return true;
            if (correctionTrials == 0)
                reason = "correction-budget: " + (reason ?? bridge.poses.walker.guard.LastFailure);
            return false;
        }

        /// <summary>
        /// Solves the pose and, if the guard still reports contact, searches corrections in a fixed
        /// order: terrain pitch retries, then for each colliding leg an arm pitch bias, in terrain
        /// mode an arm yaw bias and the corner box, and finally terrain self-pose retries. The
        /// first leg that cannot be corrected ends the search with false.
        /// </summary>
        bool SafeAuthoredCore(bool correction, out string reason)
        {
            ObruchnikTerrainWalker gait = bridge.poses.walker;
            // PreferAuthoredPitch is set while any compact blend is active.
            Rig.PreferAuthoredPitch = CompactMode || compactWeight > 0.0001f;
            // In terrain mode an unreachable hinge is retried by RetryTerrainReach before giving
            // up.
            if (!Rig.PoseAuthored(authored, points, soles, correction, out reason, true, false))
                if (!TerrainMode || !RetryTerrainReach(out reason)) return false;
            if (!gait.guard || (gait.guard.Clear() && (!TerrainMode || StepContactsClear()))) return true;
            // Same-rib pitch and hip yaw are searched independently before
            // spending the larger pair search.
            if (TerrainMode && RetryTerrainPose()) return true;
            for (int leg = 0; leg < 4; leg++)
            {
                if (gait.guard.ClearLeg(leg) && gait.guard.ArmSelfClear(leg)) continue;
                float original = Rig.authoredArmBias[leg];
                float originalYaw = Rig.authoredArmYawBias[leg];
                bool corrected = false;
                for (int offset = 1; offset <= 24 && correctionTrials > 0; offset++)
                {
                    // Candidates alternate around the original: offsets 1, 2, 3, 4 give +1, -1,
                    // +2, -2, so from 3 the order is 4, 2, 5, 1. Biases beyond ±12 are skipped
                    // without spending a trial.
                    float candidate = original + ((offset % 2 == 1) ? 1 : -1) * ((offset + 1) / 2);
                    if (Mathf.Abs(candidate) > 12) continue;
                    correctionTrials--;
                    Rig.authoredArmBias[leg] = candidate;
                if (Rig.PoseAuthored(authored, points, soles, correction, out reason, true, false) &&
                        gait.guard.ClearLeg(leg) && gait.guard.ArmSelfClear(leg)) {
                        corrected = true; ArmAdjustments++;
                        MaxArmCorrection = Mathf.Max(MaxArmCorrection, Mathf.Abs(candidate));
                        break;
                    }
                }
                // Terrain mode next restores the pitch and searches yaw the same way, within ±15.
                if (!corrected && TerrainMode)
                {
                    Rig.authoredArmBias[leg] = original;
                    for (int offset = 1; offset <= 30 && correctionTrials > 0; offset++)
                    {
                        float candidate = originalYaw + ((offset % 2 == 1) ? 1 : -1) * ((offset + 1) / 2);
                        if (Mathf.Abs(candidate) > 15) continue;
                        correctionTrials--;
                        Rig.authoredArmYawBias[leg] = candidate;
                        if (Rig.PoseAuthored(authored, points, soles, correction, out reason, true, false) &&
                            gait.guard.ClearLeg(leg) && gait.guard.ArmSelfClear(leg)) {
                            corrected = true; ArmAdjustments++;
                            break;
                        }
                    }
                    if (!corrected) Rig.authoredArmYawBias[leg] = originalYaw;
                }
                // If both single-axis searches fail, the corner box tries pitch and yaw together.
                if (!corrected && TerrainMode)
                    corrected = TerrainArmCorner(leg, original, originalYaw, correction, out reason);
                // An uncorrectable leg restores its pitch and, in terrain mode, gets one self-pose
                // retry before the whole search fails.
                if (!corrected)
                {
                    Rig.authoredArmBias[leg] = original;
                    if (TerrainMode && RetryTerrainSelfPose(correction, out reason)) return true;
                    reason ??= gait.guard.LastFailure;
                    return false;
                }
            }
            // Once every leg is handled, the full guard must pass; a terrain success clears
            // TraversalFailure.
            bool ok = gait.guard.Clear();
            if (!ok && TerrainMode) ok = RetryTerrainSelfPose(correction, out reason);
            reason = ok ? null : gait.guard.LastFailure;
            if (ok && TerrainMode) TraversalFailure = null;
            return ok;
        }

        // Search a bounded two-joint correction box. A first-success search can
        // end where the bent shoulder still clips the matching pelvis segment.
        bool TerrainArmCorner(int arm, float pitch, float yaw, bool correction, out string reason)
        {
            // Searches pitch and yaw offsets in even steps, ring by ring by their larger
            // magnitude, so nearer combinations come first: ring 2 covers the eight pairs with
            // components in -2, 0, 2. Totals beyond ±12 pitch or ±15 yaw are skipped, and only
            // tried candidates spend budget. On failure both biases are restored.
            var guard = bridge.poses.walker.guard;
            for (int ring = 2; ring <= 16 && correctionTrials > 0; ring += 2)
                for (int pitchDelta = -12; pitchDelta <= 12 && correctionTrials > 0; pitchDelta += 2)
                    for (int yawDelta = -14; yawDelta <= 14 && correctionTrials > 0; yawDelta += 2)
                    {
                        if (Mathf.Max(Mathf.Abs(pitchDelta), Mathf.Abs(yawDelta)) != ring) continue;
                        if (Mathf.Abs(pitch + pitchDelta) > 12 || Mathf.Abs(yaw + yawDelta) > 15) continue;
                        correctionTrials--;
                        Rig.authoredArmBias[arm] = pitch + pitchDelta;
                        Rig.authoredArmYawBias[arm] = yaw + yawDelta;
                        if (!Rig.PoseAuthored(authored, points, soles, correction, out reason, true, false) ||
                            !guard.ClearLeg(arm) || !guard.ArmSelfClear(arm))
                            continue;
                        ArmAdjustments++;
                        MaxArmCorrection = Mathf.Max(MaxArmCorrection, Mathf.Abs(pitch + pitchDelta));
                        return true;
                    }
            Rig.authoredArmBias[arm] = pitch;
            Rig.authoredArmYawBias[arm] = yaw;
            reason = bridge.poses.walker.guard.LastFailure;
            return false;
        }

        void LateUpdate()
        {
            // In fixture mode, present after every gameplay script uses its
            // default order, so the recorded pose is the fitted frame.
            if (Initialized && bridge.fixtureMode) Present();
        }

        /// <summary>
        /// Clearing Initialized makes the next Plan or PlanPursuit run InitializeAuthored, and
        /// Present does nothing until then.
        /// </summary>
        void OnDisable() { Initialized = false; }

        // Keep the committed target, then search a small correction in a
        // deterministic order: side-to-side, forward, then vertical.
        bool RetryTerrainAirFoot(bool correction, out string reason)
        {
            // Nudges the swinging foot by 1 to 3 cm along the side, forward and up axes, both
            // signs, nearest first, keeping the accumulated air offset within 12 cm. Each
            // candidate restores the snapshot of authored, pitch corrections and arm biases before
            // running SafeAuthoredCore; a success adds the nudge to terrainAirAvoid, which
            // TerrainFeet keeps applying while it decays.
            int leg = terrainSwing;
            Vector3 original = points[leg];
            var pose = (UnityEngine.Matrix4x4[])authored.Clone();
            var pitches = (float[])terrainPitchCorrections.Clone();
            var armPitch = (float[])Rig.authoredArmBias.Clone();
            var armYaw = (float[])Rig.authoredArmYawBias.Clone();
            Vector3 side = Vector3.Cross(Vector3.up, traversalDirection);
            reason = bridge.poses.walker.guard.LastFailure;
            for (int ring = 1; ring <= 3 && correctionTrials > 0; ring++)
                for (int axis = 0; axis < 3 && correctionTrials > 0; axis++)
                    for (int sign = -1; sign <= 1 && correctionTrials > 0; sign += 2)
                    {
                        Vector3 delta = (axis == 0 ? side : axis == 1 ? traversalDirection : Vector3.up) * (ring * 0.01f * sign);
                        Vector3 candidate = terrainAirAvoid + delta;
                        if (candidate.magnitude > 0.12f) continue;
                        correctionTrials--;
                        Array.Copy(pose, authored, pose.Length);
                        Array.Copy(pitches, terrainPitchCorrections, 4);
                        Array.Copy(armPitch, Rig.authoredArmBias, 4);
                        Array.Copy(armYaw, Rig.authoredArmYawBias, 4);
                        points[leg] = original + delta;
                        if (SafeAuthoredCore(correction, out reason))
                        {
                            terrainAirAvoid += delta;
                            TraversalFailure = null;
                            return true;
                        }
                    }
            // On failure the foot and snapshots are restored and the pose re-solved, so the solver
            // and guard reflect the restored pose.
            points[leg] = original;
            Array.Copy(pose, authored, pose.Length);
            Array.Copy(pitches, terrainPitchCorrections, 4);
            Array.Copy(armPitch, Rig.authoredArmBias, 4);
            Array.Copy(armYaw, Rig.authoredArmYawBias, 4);
            Rig.PoseAuthored(authored, points, soles, correction, out _, true, false);
            return false;
        }

        // Retry each self-colliding rib in bounded, deterministic steps. The
        // pair search is reserved for cases where two ribs conflict.
        bool RetryTerrainSelfPose(bool correction, out string reason)
        {
            // Re-solves first so the guard reports the current pose. Then, for each leg whose rib
            // self-collides, it sweeps that leg's upper angle around the rounded current value,
            // within 25 to 145 degrees and the trial budget. A remaining two-rib conflict goes to
            // RetryTerrainPair.
            var gait = bridge.poses.walker;
            var guard = gait.guard;
            Rig.PoseAuthored(authored, points, soles, correction, out _, true, false);
            for (int rib = 0; rib < 4; rib++)
            {
                if (guard.RibSelfClear(rib)) continue;
                var pose = (UnityEngine.Matrix4x4[])authored.Clone();
                float original = TerrainUpperAngle(rib);
                bool corrected = false;
                for (int offset = 1; offset <= 120 && correctionTrials > 0; offset++)
                {
                    // From 84.6 the candidates are 86, 84, 87, 83 and so on; a failed sweep
                    // restores the snapshot and re-solves.
                    float candidate = Mathf.Round(original) + ((offset % 2 == 1) ? 1 : -1) * ((offset + 1) / 2);
                    if (candidate < 25 || candidate > 145) continue;
                    correctionTrials--;
                    TerrainHintTrial(pose, rib, candidate);
                    if (Rig.PoseAuthored(authored, points, soles, correction, out _, true, false) &&
                        guard.RibClear(rib) && guard.RibSelfClear(rib))
                    {
                        AcceptTerrainHint(rib, candidate, original);
                        corrected = true;
                        break;
                    }
                }
                if (!corrected)
                {
                    Array.Copy(pose, authored, authored.Length);
                    Rig.PoseAuthored(authored, points, soles, correction, out _, true, false);
                }
            }
            bool ok = guard.Clear();
            if (!ok && guard.RibConflict(out int a, out int b)) ok = RetryTerrainPair(a, b, correction);
            reason = ok ? null : guard.LastFailure;
            if (ok) TraversalFailure = null;
            return ok;
        }

        // Retry the upper pitch for both conflicting ribs together, first at
        // their working angles, then in bounded 5-degree joint steps; never
        // accept a partial pair pose.
        bool RetryTerrainPair(int a, int b, bool correction)
        {
            // Tries both ribs at their working angles first, then rings of 5-degree steps out to
            // 20 around their rounded angles, both within 25 to 145 degrees. Only a trial where
            // both ribs and the whole guard pass is accepted, so neither rib keeps a half-applied
            // angle.
            var original = (UnityEngine.Matrix4x4[])authored.Clone();
            float oa = TerrainUpperAngle(a), ob = TerrainUpperAngle(b);
            float qa = TerrainWorkingAngle(a), qb = TerrainWorkingAngle(b);
            if (TerrainPairTrial(original, a, b, qa, qb, correction))
            {
                AcceptTerrainHint(a, qa, oa); AcceptTerrainHint(b, qb, ob); return true;
            }
            for (int r = 5; r <= 20 && correctionTrials > 0; r += 5)
                for (int da = -20; da <= 20 && correctionTrials > 0; da += 5)
                    for (int db = -20; db <= 20 && correctionTrials > 0; db += 5)
                    {
                        if (Mathf.Max(Mathf.Abs(da), Mathf.Abs(db)) != r) continue;
                        qa = Mathf.Round(oa) + da; qb = Mathf.Round(ob) + db;
                        if (qa < 25 || qa > 145 || qb < 25 || qb > 145) continue;
                        if (TerrainPairTrial(original, a, b, qa, qb, correction))
                        {
                            AcceptTerrainHint(a, qa, oa); AcceptTerrainHint(b, qb, ob); return true;
                        }
                    }
            Array.Copy(original, authored, authored.Length);
            Rig.PoseAuthored(authored, points, soles, correction, out _, true, false);
            return false;
        }

        /// <summary>
        /// Applies a's angle from the snapshot, then b's on top of that result, so authored carries
        /// both changes; each pair spends one trial.
        /// </summary>
        bool TerrainPairTrial(UnityEngine.Matrix4x4[] original, int a, int b,
            float qa, float qb, bool correction)
        {
            if (correctionTrials == 0) return false;
            correctionTrials--;
            TerrainHintTrial(original, a, qa);
            UnityEngine.Matrix4x4[] pose = (UnityEngine.Matrix4x4[])authored.Clone();
            TerrainHintTrial(pose, b, qb);
            var guard = bridge.poses.walker.guard;
            return Rig.PoseAuthored(authored, points, soles, correction, out _, true, false) &&
                guard.RibClear(a) && guard.RibClear(b) &&
                guard.RibSelfClear(a) && guard.RibSelfClear(b) && guard.Clear();
        }
        /// <summary>
        /// Compact stance for spawning on steps. SurveyTraversal runs from a reset state with dt 0,
        /// so terrain mode here needs a height change ahead. The compact pose is applied at full
        /// weight with working angles, each foot is grounded at its terrain target facing the
        /// traversal heading, and SafeAuthored must pass; success plants all four feet and marks
        /// terrain prepared.
        /// </summary>
        bool TryTerrainStanding()
        {
            ResetTraversal();
            SurveyTraversal(transform.forward, 0);
            if (!TerrainMode) return false;
            TerrainLane(traversalDirection);
            compactWeight = 1;
            motion = bank.walkStart;
            bank.walkStart.clip.SampleAnimation(gameObject, 0);
            CaptureAuthored();
            for (int i = 0; i < 4; i++) {
                terrainUpperPitches[i] = TerrainWorkingAngle(i);
            }
            ApplyCompactPose();
            Matrix4x4 world = transform.localToWorldMatrix * Rig.nativeToLocal;
            Quaternion facing = Quaternion.LookRotation(traversalDirection);
            for (int leg = 0; leg < 4; leg++)
            {
                Vector3 hip = world.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3));
                Vector3 target = TerrainFootTarget(leg, hip);
                soles[leg] = facing * Rig.legs[leg].soleBasis;
                if (!FindGround(leg, target, soles[leg], out points[leg], out _))
                {
                    LastFailure = "compact-spawn-support-" + leg; return false;
                }
            }
            if (!SafeAuthored(true, out string reason))
            {
                LastFailure = reason ?? bridge.poses.walker.guard.LastFailure; return false;
            }
            for (int leg = 0; leg < 4; leg++) { anchors[leg] = points[leg]; anchorSoles[leg] = soles[leg]; planted[leg] = true; }
            // contacts 15 marks all four legs in contact.
            contacts = 15;
            terrainPrepared = true;
            initialTerrainStanding = true;
            LastFailure = null;
            return true;
        }

        /// <summary>
        /// Recomputed by each TerrainFeet call; tells the caller whether the body may move forward.
        /// </summary>
        public bool TerrainAdvanceReady { get; private set; }
        public bool TerrainStepInProgress { get { return terrainSwing >= 0; } }
        /// <summary>
        /// A swing counts as timed out after 3 s.
        /// </summary>
        public bool TerrainStepTimedOut { get { return terrainSwing >= 0 && terrainSwingAge > 3; } }
        public int TerrainPoseAdjustments { get; private set; }
        public float MaxTerrainPoseCorrection { get; private set; }
        /// <summary>
        /// The leg currently swinging in the terrain gait, or -1 when all four stand.
        /// </summary>
        int terrainSwing = -1;
        /// <summary>
        /// Per-leg resting upper angles in degrees; terrainPitchCorrections add the offsets the
        /// retry searches accept and decay in AdvanceTraversal.
        /// </summary>
        readonly float[] terrainUpperPitches = new float[4];
        readonly float[] terrainPitchCorrections = new float[4];

        /// <summary>
        /// Working upper angle: 85 degrees on a descent; otherwise 55 for legs whose hipRestUnity.x
        /// magnitude exceeds 0.45, and 85 for the rest.
        /// </summary>
        float TerrainWorkingAngle(int leg)
        { return terrainDescending ? 85
            : Mathf.Abs(Rig.legs[leg].hipRestUnity.x) > 0.45f ?
                55f : 85; }
        /// <summary>
        /// Lateral stance width: 0.9 m for legs with negative hipRestUnity.z on a descent, 0.68 m
        /// otherwise.
        /// </summary>
        float TerrainStanceWidth(int leg)
        {
            return terrainDescending && Rig.legs[leg].hipRestUnity.z < 0 ? 0.9f : 0.68f;
        }

        /// <summary>
        /// Off a descent, the target is the rest offset with its width replaced by the signed
        /// stance width, laid flat, turned to the traversal heading and placed 0.48 m ahead of the
        /// body. On a descent it is 0.48 m ahead of the hip at body height, shifted sideways to sit
        /// the signed width from the lane centre, or the body without a lane: 0.1 m right of centre
        /// with width +0.68 moves 0.58 m right.
        /// </summary>
        Vector3 TerrainFootTarget(int leg, Vector3 hip)
        {
            Vector3 rest = Rig.legs[leg].hipRestUnity;
            rest.x = Mathf.Sign(Rig.legs[leg].rest.x) * TerrainStanceWidth(leg);
            rest.y = 0;
            if (!terrainDescending)
                return transform.position + Quaternion.LookRotation(traversalDirection) *
                    rest + traversalDirection * 0.48f;
            // A slope keeps all four feet on the same measured lateral lane.
            Vector3 side = Vector3.Cross(Vector3.up, traversalDirection);
            Vector3 target = hip + traversalDirection * 0.48f;
            target.y = transform.position.y;
            Vector3 origin = terrainLaneKnown ? terrainLanePoint : transform.position;
            return target + side * (rest.x - Vector3.Dot(target - origin, side));
        }
        // Leave enough physical reach for the measured floor/swing height while
        // still allowing a normally elevated authored rest pose.
        float TerrainReachReserve { get { return terrainDescending ? 0.04f : 0.12f; } }
        /// <summary>
        /// Swing duration: 0.6 s on a descent, 0.35 s otherwise.
        /// </summary>
        float terrainFlightDuration { get { return terrainDescending ? 0.6f : 0.35f; } }
        /// <summary>
        /// Clears any swing, restores 85-degree upper angles with no corrections, forgets the lane,
        /// and requires terrain preparation again.
        /// </summary>
        void ResetTerrainSteps()
        {
            terrainSwing = -1;
            terrainSwingClock = terrainSwingAge = terrainRestClock = 0;
            for (int leg = 0; leg < 4; leg++) terrainUpperPitches[leg] = 85;
            for (int leg = 0; leg < 4; leg++) terrainPitchCorrections[leg] = 0;
            terrainLaneUntil = 0; terrainLaneKnown = false;
            terrainPrepared = TerrainAdvanceReady = false;
        }

        /// <summary>
        /// During its swing, a leg's angle moves from terrainFromPitch to terrainTargetPitch by
        /// SmoothStep over the flight, so 85 to 55 gives 70 halfway through. The accepted
        /// correction is added in both cases.
        /// </summary>
        public float TerrainUpperAngle(int leg)
        {
            float angle = terrainUpperPitches[leg];
            if (terrainSwing == leg) {
                angle = Mathf.Lerp(terrainFromPitch, terrainTargetPitch,
                    Mathf.SmoothStep(0, 1, terrainSwingClock / terrainFlightDuration));
            }
            return angle + terrainPitchCorrections[leg];
        }

        /// <summary>
        /// Terrain step gait: every leg bears weight except one swinging at a time. Planted feet
        /// are pinned to their anchors, the active swing advances, a new swing may be chosen, and
        /// TerrainAdvanceReady is worked out last.
        /// </summary>
        void TerrainFeet()
        {
            contacts = 15;
            TerrainAdvanceReady = false;
            Matrix4x4 world = transform.localToWorldMatrix * Rig.nativeToLocal;
            for (int leg = 0; leg < 4; leg++)
                if (planted[leg]) {
                    points[leg] = anchors[leg];
                    soles[leg] = anchorSoles[leg];
                }
            if (terrainSwing >= 0)
            {
                float phase = Mathf.Clamp01(terrainSwingClock / terrainFlightDuration);
                int leg = terrainSwing;
                // A swing whose air offset still exceeds 2 mm is held at 99%, so it never lands
                // displaced.
                if (phase >= 1 && terrainAirAvoid.sqrMagnitude > 4e-6f) {
                    terrainSwingClock = terrainFlightDuration * 0.99f;
                    phase = 0.99f;
                }
                // A down-step whose target lies beyond the hip's reach, less the reserve, is also
                // held at 99%.
                if (terrainTarget.y < terrainFrom.y - 0.08f)
                {
                    Vector3 hip = world.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3));
                    float reach = Rig.lengths.x + Rig.lengths.y + Rig.lengths.z - TerrainReachReserve;
                    if (Vector3.Distance(hip, terrainTarget) > reach)
                    {
                        phase = Mathf.Min(phase, 0.99f);
                        terrainSwingClock = Mathf.Min(terrainSwingClock, terrainFlightDuration * 0.99f);
                    }
                }
                bool descending = terrainTarget.y < terrainFrom.y - 0.08f;
                // Horizontal progress: a descent follows SmoothStep over the flight; otherwise the
                // foot reaches terrainApproach of the way in the first 20%, holds until 60%, and
                // completes by 85%.
                float stageCurve = descending
                    ? Mathf.SmoothStep(0, 1, phase)
                    : phase < 0.2f ? terrainApproach * Mathf.SmoothStep(0, 1, phase / 0.2f)
                        : phase < 0.6f ? terrainApproach
                            : Mathf.Lerp(terrainApproach, 1,
                                Mathf.SmoothStep(0, 1, (phase - 0.6f) / 0.25f));
                points[leg] = Vector3.Lerp(terrainFrom, terrainTarget, stageCurve);
                // On a descent, legs with negative hipRestUnity.z swing up to 4 cm toward the
                // centreline at mid flight.
                if (descending && Rig.legs[leg].hipRestUnity.z < 0)
                    points[leg] -= Vector3.Cross(Vector3.up, traversalDirection) *
                        Mathf.Sign(Rig.legs[leg].rest.x) * (0.04f * Mathf.Sin(Mathf.PI * phase));
                points[leg] += Vector3.ProjectOnPlane(terrainAirAvoid, Vector3.up);
                // Vertical profile: rise 2.5 cm by 20%, climb to takeoff by 60%, hold, then
                // descend onto the target from 85%. Takeoff is the higher end plus 7.5 cm, or 3.5
                // cm on a descent, so a step from 0 to 0.2 peaks at 0.275.
                float takeoff = Mathf.Max(terrainFrom.y, terrainTarget.y) + (terrainDescending ? 0.035f : 0.075f);
                points[leg].y = phase < 0.2f
                    ? Mathf.Lerp(terrainFrom.y, terrainFrom.y + 0.025f, Mathf.SmoothStep(0, 1, phase / 0.2f))
                    : phase < 0.6f
                        ? Mathf.Lerp(terrainFrom.y + 0.025f, takeoff, Mathf.SmoothStep(0, 1, (phase - 0.2f) / 0.4f))
                        : phase > 0.85f
                            ? Mathf.Lerp(takeoff, terrainTarget.y, Mathf.SmoothStep(0, 1, (phase - 0.85f) / 0.15f))
                            : takeoff;
                soles[leg] = Quaternion.Slerp(terrainFromSole, terrainTargetSole, Mathf.SmoothStep(0, 1, phase));
                if (descending)
                {
                    // Reserve that rise from the current support, not only
                    // from the committed target.
                    float support = terrainTarget.y;
                    // On a descent, swing height is rebuilt from the highest ground under every
                    // sole offset, probed from 0.6 m above the start height. The desired air
                    // height stays 2.5 cm above it until landing, and the foot follows
                    // terrainAirHeight, which AdvanceTraversal moves toward it.
                    foreach (Vector3 offset in bridge.poses.walker.rig.legs[leg].soleOffsets)
                        for (int side = -1; side <= 1; side++) {
                            Vector3 sole = points[leg] + soles[leg] * offset + traversalDirection * (side * 0.03f);
                            Vector3 top = new Vector3(sole.x, terrainFrom.y + 0.6f, sole.z);
                            if (Physics.Raycast(top, Vector3.down, out RaycastHit hit, 2, bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore) &&
                                hit.normal.y > 0.75f)
                                support = Mathf.Max(support, hit.point.y - (soles[leg] * offset).y + 0.001f);
                        }
                    terrainAirDesired = Mathf.Max(terrainTarget.y, support + (phase < 0.99f ? 0.025f : 0));
                    points[leg].y = Mathf.Max(support, terrainAirHeight);
                    // Landing waits at 99% while the air height is still more than 2 mm above the
                    // target.
                    if (phase >= 1 && terrainAirHeight > terrainTarget.y + 0.002f)
                    {
                        terrainSwingClock = terrainFlightDuration * 0.99f;
                        phase = 0.99f;
                    }
                }
                points[leg].y += terrainAirAvoid.y;
                // While swinging, the leg's contact bit is cleared; on completion the foot snaps
                // to the target, adopts the target angle, and the rest clock restarts.
                if (phase < 1) contacts &= ~(1 << leg);
                else { points[leg] = terrainTarget; terrainUpperPitches[leg] = terrainTargetPitch; terrainSwing = -1; terrainRestClock = 0; }
            }
            // A new swing needs no active swing, a movement command, 40 ms since the last landing,
            // and the compact pose fully blended.
            if (terrainSwing < 0 && terrainRequested && terrainRestClock > 0.04f && compactWeight > 0.99f)
            {
                int leg = -1; float best = 0;
                Vector3 targetPoint = Vector3.zero; Quaternion landingSole = Quaternion.identity;
                for (int i = 0; i < 4; i++) {
                    Vector3 hip = world.MultiplyPoint3x4(authored[Rig.legs[i].hip].GetColumn(3));
                    // clearance is how far the foot is ahead of its hip along the travel heading.
                    float clearance = Vector3.Dot(points[i] - hip, traversalDirection);
                    Vector3 hinge = TerrainFootTarget(i, hip);
                    // Once prepared on a descent, each leg aims 25 cm ahead of its own foot,
                    // placed on its stance width lane.
                    if (terrainDescending && terrainPrepared) {
                        Vector3 side = Vector3.Cross(Vector3.up, traversalDirection);
                        // Step ahead from this leg's own foot and keep it on
                        // the measured width lane.
                        hinge = points[i] + traversalDirection * 0.25f;
                        Vector3 anchor = terrainLaneKnown ? terrainLanePoint : transform.position;
                        hinge += side * (Mathf.Sign(Rig.legs[i].rest.x) *
                            TerrainStanceWidth(i) - Vector3.Dot(hinge - anchor, side));
                    }
                    Quaternion sole = Quaternion.LookRotation(traversalDirection) * Rig.legs[i].soleBasis;
                    // A target without flat ground, or more than 55 cm above or below the foot, is
                    // skipped.
                    if (!FindGround(i, hinge, sole, out Vector3 target, out _) ||
                        Mathf.Abs(target.y - points[i].y) > 0.55f) continue;
                    // A near-level target is replaced by ground 20 cm further on (25 cm on a
                    // descent) when that lies more than 8 cm from the target level but within 30
                    // cm of the foot's height.
                    if (Mathf.Abs(target.y - points[i].y) < 0.05f &&
                        FindGround(i, hinge + traversalDirection * (terrainDescending ? 0.25f : 0.2f),
                            sole, out Vector3 longer, out _) &&
                        Mathf.Abs(longer.y - target.y) > 0.08f &&
                        Mathf.Abs(longer.y - points[i].y) <= 0.3f)
                        target = longer;
                    // A lower slope foot may require a wider proven stride,
                    // but a flat front support should not spend its turn on
                    // the far-forward floor that happens to be lower.
                    if (terrainDescending && Mathf.Abs(target.y - points[i].y) < 0.05f) {
                        // On a descent, a near-level target also checks 35 and 50 cm ahead for
                        // ground 8 to 30 cm lower.
                        for (float reach = 0.35f; reach <= 0.501f; reach += 0.15f) {
                            if (!FindGround(i, hinge + traversalDirection * reach, sole,
                                    out Vector3 lower, out _) ||
                                !(lower.y < points[i].y - 0.08f) ||
                                points[i].y - lower.y > 0.3f) continue;
                            target = lower; break;
                        }
                    }
                    float pitchNeed = Vector3.Distance(points[i], target);
                    // Once prepared, a leg needing less than 4 cm of movement does not step.
                    if (terrainPrepared && pitchNeed < 0.04f) continue;
                    // A down-step is skipped when the target and the other three feet would span
                    // more than 26 cm of height.
                    if (terrainDescending && target.y < points[i].y - 0.08f) {
                        float lowSupport = target.y, highSupport = target.y;
                        for (int support = 0; support < 4; support++) {
                            if (support == i) continue;
                            lowSupport = Mathf.Min(lowSupport, points[support].y);
                            highSupport = Mathf.Max(highSupport, points[support].y);
                        }
                        if (highSupport - lowSupport > 0.26f) continue;
                    }
                    // Once prepared, the leg least ahead of its hip wins (0.36 minus clearance);
                    // before that, the leg farthest from its target, less 6 cm. Down-steps add 1.5
                    // or 1. Clearances 0.30 and 0.10 score 0.06 and 0.26, so the second leg
                    // swings; a score of 0 or less never does.
                    float score = terrainPrepared ? 0.36f - clearance : pitchNeed - 0.06f;
                    if (terrainDescending && target.y < points[i].y - 0.08f)
                        score += Rig.legs[i].hipRestUnity.z > 0 ? 1.5f : 1f;
                    if (score <= best) continue;
                    best = score; leg = i; targetPoint = target; landingSole = sole;
                }
                // The chosen leg starts from its current foot, sole and angle, with no air offset.
                if (leg >= 0)
                {
                    terrainSwing = leg; terrainAirAvoid = Vector3.zero;
                    terrainSwingAge = terrainSwingClock = 0;
                    terrainFrom = points[leg]; terrainAirDesired = terrainAirHeight = terrainFrom.y;
                    terrainFromSole = soles[leg];
                    terrainTarget = targetPoint; terrainTargetSole = landingSole;
                    terrainFromPitch = terrainUpperPitches[leg];
                    terrainTargetPitch = TerrainWorkingAngle(leg);
                    float advance = Vector3.ProjectOnPlane(targetPoint - terrainFrom,
                        Vector3.up).magnitude;
                    // When climbing more than 8 cm, the foot moves only min(0.3, 0.01 / advance)
                    // of the way before lifting, about 0.04 for a 25 cm step; otherwise 0.6.
                    terrainApproach = targetPoint.y > terrainFrom.y + 0.08f
                        ? Mathf.Min(0.3f, 0.01f / Mathf.Max(0.01f, advance)) : 0.6f;
                    contacts &= ~(1 << leg);
                    TraversalFailure = null;
                }
                else if (!terrainPrepared) terrainPrepared = true;
            }
            // Advance needs terrain prepared and a command. Each contact foot must then be far
            // enough ahead of its hip: 0.22 m off a descent; on a descent 0.1 m for positive
            // hipRestUnity.z, and for other legs no more than 0.5 m behind.
            if (!terrainPrepared || !terrainRequested) return;
            TerrainAdvanceReady = true;
            for (int leg = 0; leg < 4; leg++)
                if ((contacts & (1 << leg)) != 0) {
                    Vector3 hip = world.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3));
                    float required = terrainDescending
                        ? Rig.legs[leg].hipRestUnity.z > 0 ? 0.1f : -0.5f
                        : 0.22f;
                    if (Vector3.Dot(points[leg] - hip, traversalDirection) < required)
                        TerrainAdvanceReady = false;
                }
            // A swing blocks advance except on a descent after its first 0.12 s; any pressed step
            // contact blocks it too.
            if (terrainSwing >= 0 && (!terrainDescending || terrainSwingClock < 0.12f))
                TerrainAdvanceReady = false;
            if (!StepContactsClear()) TerrainAdvanceReady = false;
        }

        /// <summary>
        /// Up to four times, reads the leg index from an authored-hinge-unreachable reason and
        /// sweeps that leg's upper angle around its rounded value within 25 to 145 degrees. A
        /// candidate is accepted once the pose solves or fails for another reason, which the next
        /// attempt can handle; any other reason ends the retry.
        /// </summary>
        bool RetryTerrainReach(out string reason)
        {
            for (int attempt = 0; attempt < 4; attempt++) {
                if (Rig.PoseAuthored(authored, points, soles, true, out reason, true, false))
                    return true;
                if (reason == null ||
                    !reason.StartsWith("authored-hinge-unreachable-", StringComparison.Ordinal) ||
                    !int.TryParse(reason.Substring("authored-hinge-unreachable-".Length), out int leg))
                    return false;
                float original = TerrainUpperAngle(leg);
                var pose = (UnityEngine.Matrix4x4[])authored.Clone();
                bool corrected = false;
                for (int offset = 1; offset <= 240 && correctionTrials > 0; offset++)
                {
                    float candidate = Mathf.Round(original) + ((offset % 2 == 1) ? 1 : -1) * ((offset + 1) / 2);
                    if (candidate < 25 || candidate > 145) continue;
                    correctionTrials--;
                    TerrainHintTrial(pose, leg, candidate);
                    if (Rig.PoseAuthored(authored, points, soles, true, out string failure, true, false) ||
                        failure != "authored-hinge-unreachable-" + leg)
                    {
                        AcceptTerrainHint(leg, candidate, original);
                        corrected = true;
                        break;
                    }
                }
                if (!corrected) { Array.Copy(pose, authored, authored.Length); return false; }
            }
            return Rig.PoseAuthored(authored, points, soles, true, out reason, true, false);
        }

        /// <summary>
        /// Two passes. First, each leg whose rib hits the world or its pair sweeps its upper angle:
        /// up to 240 candidates for the swinging leg and 120 otherwise, starting with larger angles
        /// when a step contact is recorded and otherwise against its current correction. A rib
        /// still touching the world fails the retry and blocks advance.
        /// </summary>
        bool RetryTerrainPose()
        {
            TraversalFailure = null;
            var gait = bridge.poses.walker;
            var guard = gait.guard;
            for (int rib = 0; rib < 4; rib++)
                if (!guard.RibClear(rib) || !guard.RibPairClear(rib)) {
                    var pose = (UnityEngine.Matrix4x4[])authored.Clone();
                    float original = TerrainUpperAngle(rib);
                    bool corrected = false;
                    int limit = terrainSwing == rib ? 240 : 120;
                    for (int offset = 1; offset <= limit && correctionTrials > 0; offset++)
                    {
                        float sign = HasStepContact(rib) ? 1 :
                            terrainPitchCorrections[rib] >= 0 ? -1 : 1;
                        float candidate = Mathf.Round(original) +
                            ((offset % 2 == 1) ? sign : -sign) * ((offset + 1) / 2);
                        if (candidate < 25 || candidate > 145) continue;
                        correctionTrials--;
                        TerrainHintTrial(pose, rib, candidate);
                        if (Rig.PoseAuthored(authored, points, soles, true, out _, true, false) &&
                            guard.RibClear(rib) && guard.RibPairClear(rib))
                        {
                            AcceptTerrainHint(rib, candidate, original);
                            corrected = true;
                            break;
                        }
                    }
                    if (!corrected) {
                        Array.Copy(pose, authored, authored.Length);
                        // Restore the last known pose so stale candidate
                        // evidence cannot be accepted later.
                        Rig.PoseAuthored(authored, points, soles, true, out _, true, false);
                        if (!guard.RibClear(rib)) {
                            TraversalFailure = "retry-leg-" + rib +
                                " hint=" + original + " / " + guard.LastFailure;
                            TerrainAdvanceReady = false;
                            return false;
                        }
                    }
                }
            // Second pass: each leg pressed into a step contact by over 0.5 mm tries up to ±2
            // degrees and accepts a candidate that cuts the depth by more than 0.1 mm with its rib
            // clear.
            for (int leg = 0; leg < 4; leg++) {
                float depth = StepContactDepth(leg);
                if (depth <= 0.0005f) continue;
                var pose = (UnityEngine.Matrix4x4[])authored.Clone();
                float original = TerrainUpperAngle(leg);
                bool corrected = false;
                for (int offset = 1; offset <= 4 && correctionTrials > 0; offset++)
                {
                    float candidate = Mathf.Round(original) +
                        ((offset % 2 == 1) ? 1 : -1) * ((offset + 1) / 2);
                    if (candidate < 25 || candidate > 145) continue;
                    correctionTrials--;
                    TerrainHintTrial(pose, leg, candidate);
                    if (Rig.PoseAuthored(authored, points, soles, true, out _, true, false) &&
                        guard.RibClear(leg) && StepContactDepth(leg) < depth - 0.0001f)
                    {
                        AcceptTerrainHint(leg, candidate, original);
                        corrected = true;
                        break;
                    }
                }
                if (!corrected) {
                    Array.Copy(pose, authored, authored.Length);
                    Rig.PoseAuthored(authored, points, soles, true, out _, true, false);
                }
            }
            // A still-pressed contact blocks advance, and the result is the full guard check.
            if (!StepContactsClear()) TerrainAdvanceReady = false;
            bool ok = guard.Clear();
            if (!ok) TraversalFailure = "retry-final: " + guard.LastFailure;
            return ok;
        }

        /// <summary>
        /// Rebuilds authored from a snapshot by recomposing each node's parent-relative matrix.
        /// Only the leg's upper node gets a new rotation of angle degrees about Y, keeping its
        /// translation. Parents must come first in node order.
        /// </summary>
        void TerrainHintTrial(UnityEngine.Matrix4x4[] original, int leg, float angle)
        {
            for (int node = 0; node < authored.Length; node++) {
                int parent = Rig.nodes[node].parent;
                Matrix4x4 relative = parent < 0 ? original[node] : original[parent].inverse * original[node];
                if (node == Rig.legs[leg].upper)
                    relative = Matrix4x4.TRS(relative.GetColumn(3), Quaternion.AngleAxis(angle, Vector3.up), Vector3.one);
                authored[node] = parent < 0 ? relative : authored[parent] * relative;
            }
        }

        /// <summary>
        /// The correction grows by the change from the previous angle, so TerrainUpperAngle returns
        /// the accepted value until decay: accepting 88 from 85 adds 3.
        /// </summary>
        void AcceptTerrainHint(int leg, float angle, float before)
        {
            terrainPitchCorrections[leg] += angle - before; TerrainPoseAdjustments++;
        }

        public bool TerrainMode { get; private set; }
        public bool NarrowMode { get; private set; }
        public bool CompactMode { get { return TerrainMode || NarrowMode; } }
        public string TraversalFailure { get; private set; }
        public float PassageWidth { get; private set; }
        public float PassageBodyWidth { get; private set; }
        public float PassageBodyCenter { get; private set; }
        public float PassageCoreWidth { get; private set; }
        /// <summary>
        /// StrideScale shrinks clip distance per metre: narrow 0.18, terrain 0.4, open 1.
        /// MotionDistance divides by it, so in narrow mode 1 m of virtual travel plays about 5.56 m
        /// of clip.
        /// </summary>
        float StrideScale { get { return NarrowMode ? 0.18f : TerrainMode ? 0.4f : 1; } }
        float MotionDistance { get { return (CompactMode ? virtualDistance : distance) / StrideScale; } }
        /// <summary>
        /// The heading the caller should face: the portal in narrow mode, the traversal heading in
        /// terrain mode (turned -10 degrees on a descent), otherwise the request.
        /// </summary>
        public Vector3 FacingDirection(Vector3 direction)
        { return NarrowMode ? portalDirection : TerrainMode ? terrainDescending ? Quaternion.Euler(0, -10, 0) * traversalDirection :
                traversalDirection : direction; }
        internal Vector3 SightDirection{get{return NarrowMode?portalDirection:transform.forward;}}

        // Inside an enclosed lane, sight can prove only that a gap is ahead.
        // Hold the measured wall heading and keep the hips centred until the
        // mouth becomes visible; never turn into a side wall to hunt for it.
        public Vector3 PassageDirection(Vector3 direction)
        {
            // Terrain mode steers by the lane. In narrow mode, more than 0.65 m before the mouth
            // with over 0.18 m of lateral error, it steps straight sideways; otherwise it follows
            // the portal heading plus five times the lateral error, clamped, so 0.1 m off adds
            // 0.5. Error is measured to the transform with a movement capsule, else to the core
            // hull centre.
            if (TerrainMode) return TerrainLane(direction);
            if (!NarrowMode) return direction;
            Vector3 side = Vector3.Cross(Vector3.up, portalDirection);
            MeasureProfile(side);
            float forward = Vector3.Dot(portalPoint - transform.position, portalDirection);
            float lateral = Vector3.Dot((bridge.poses.MovementCapsule ? portalPoint :
                portalPoint - side * passageCoreCenter) - transform.position, side);
            if (forward > 0.65f && Mathf.Abs(lateral) > 0.18f) return side * Mathf.Sign(lateral);
            return (portalDirection + side * Mathf.Clamp(lateral * 5, -1, 1)).normalized;
        }

        // Measure the body hulls across the given axis: the whole body, and the
        // core without rib hulls.
        void MeasureProfile(Vector3 right)
        {
            // Caches every hull's mesh vertices on first use, then projects all of them onto the
            // axis relative to the transform, giving the full body width and centre and the width
            // and centre of the non-rib core.
            MeshCollider[] hulls = bridge.poses.hulls;
            if (passageVertices == null)
            {
                passageVertices = new Vector3[hulls.Length][];
                for (int h = 0; h < hulls.Length; h++) passageVertices[h] = hulls[h].sharedMesh.vertices;
            }
            float bodyMin = float.PositiveInfinity, bodyMax = float.NegativeInfinity;
            float coreMin = float.PositiveInfinity, coreMax = float.NegativeInfinity;
            Vector3 origin = transform.position;
            for (int h = 0; h < hulls.Length; h++)
            {
                MeshCollider hull = hulls[h];
                Matrix4x4 local = hull.transform.localToWorldMatrix;
                bool core = !hull.name.Contains("_Rib");
                foreach (Vector3 v in passageVertices[h])
                {
                    float scalar = Vector3.Dot(local.MultiplyPoint3x4(v) - origin, right);
                    bodyMin = Mathf.Min(bodyMin, scalar);
                    bodyMax = Mathf.Max(bodyMax, scalar);
                    if (core)
                    {
                        coreMin = Mathf.Min(coreMin, scalar);
                        coreMax = Mathf.Max(coreMax, scalar);
                    }
                }
            }
            PassageBodyWidth = bodyMax - bodyMin;
            PassageBodyCenter = (bodyMin + bodyMax) * 0.5f;
            PassageCoreWidth = coreMax - coreMin;
            passageCoreCenter = (coreMax + coreMin) * 0.5f;
        }

        public bool PassageTooSmall
        {
            get
            {
                // Judged only in narrow mode, not turning, fully compact and within 2 degrees of
                // the portal heading: too small when the passage is under the capsule diameter, or
                // else the core width, plus 4 cm.
                if (NarrowMode && !Turning && compactWeight > 0.99f &&
                    Vector3.Angle(transform.forward, portalDirection) < 2)
                    return PassageWidth < (bridge.poses.MovementCapsule
                        ? bridge.poses.MovementCapsule.radius * 2 : PassageCoreWidth) + 0.04f;
                return false;
            }
        }

        /// <summary>
        /// Leaves both compact modes, zeroes virtual distance, flat time and compact weight, and
        /// clears flights and terrain steps.
        /// </summary>
        void ResetTraversal()
        {
            TerrainMode = NarrowMode = false;
            virtualDistance = flatTime = compactWeight = 0;
            Array.Clear(flight, 0, 4);
            ResetTerrainSteps();
            TraversalFailure = null;
        }

        bool FitPassagePose(out string reason)
        {
            // Wraps the rig's leg clearance test while SafeAuthored runs. On top of the existing
            // test, each upper, middle and lower hull is rejected if it penetrates the protected
            // volume beyond its tolerance, or overlaps by over 0.5 mm a cached wall whose bounds
            // come within the limb's radius. The finally block restores the original test even on
            // an exception; a failure reports how many candidates each check rejected.
            ObruchnikTerrainWalker gait = bridge.poses.walker; var guard = gait.guard;
            if (passageLegHulls == null) BindPassageHulls(guard);
            MeshCollider corridorReserve = guard.protectedVolume;
            var innerWall = Rig.AuthoredLegClearance;
            int reservedRejects = 0, jambRejects = 0;
            Rig.AuthoredLegClearance = (leg, upper, middle, lower) =>
            {
                if (innerWall != null && !innerWall(leg, upper, middle, lower)) return false;
                for (int limb = 0; limb < 3; limb++)
                {
                    MeshCollider hull = passageLegHulls[leg, limb];
                    if (!hull || !corridorReserve) continue;
                    Matrix4x4 source = limb == 0 ? upper : limb == 1 ? middle : lower;
                    source *= passageLegOffsets[leg, limb];
                    Vector3 shapePoint = source.GetColumn(3);
                    Quaternion shapeRotation = source.rotation;
                    if (Physics.ComputePenetration(hull, shapePoint, shapeRotation,
                        corridorReserve, corridorReserve.transform.position,
                        corridorReserve.transform.rotation,
                        out _, out float reserved) &&
                        reserved > ObruchnikTerrainSkinGuard.ProtectedTolerance(hull))
                    { reservedRejects++; return false; }
                    // wallSeed is the limb's mesh-bounds centre in world space; both sides of the
                    // bounds test are squared distances.
                    Vector3 wallSeed = shapePoint +
                        shapeRotation * Vector3.Scale(passageLegBounds[leg, limb].center,
                            hull.transform.lossyScale);
                    foreach ((Collider wall, Bounds bounds) in passageWalls)
                        if (wall && bounds.SqrDistance(wallSeed) <=
                            passageLegRadii[leg, limb] + 0.001f &&
                            Physics.ComputePenetration(hull, shapePoint,
                            shapeRotation, wall, wall.transform.position,
                            wall.transform.rotation, out _, out float overlap) &&
                            overlap > 0.0005f)
                        { jambRejects++; return false; }
                }
                return true;
            };
            try
            {
                // A failed pose gets one replant search before the passage fit fails.
                if (SafeAuthored(true, out reason)) return true;
                if (TryPassageReplant(guard, reason, out reason)) return true;
                reason = reason + " (clearance: " + reservedRejects +
                    " inner, " + jambRejects + " jamb)";
                return false;
            }
            finally { Rig.AuthoredLegClearance = innerWall; }
        }

        /// <summary>
        /// Picks the leg to move from an unreachable-hinge reason, or from a _Rib name in the
        /// reason when the blocking collider is static, then tries passageReplants in order, each
        /// held within the passage width. A planted leg must also find flat ground. On success a
        /// planted foot moves its anchor and a swinging one shifts its landing by the same
        /// horizontal offset; otherwise the foot is restored.
        /// </summary>
        bool TryPassageReplant(ObruchnikTerrainSkinGuard guard, string failure, out string reason)
        {
            reason = failure;
            if (failure == null) return false;
            int leg = -1;
            if (failure.StartsWith("authored-hinge-unreachable-", StringComparison.Ordinal))
            {
                if (!int.TryParse(failure.Substring("authored-hinge-unreachable-".Length), out leg))
                    return false;
            }
            else if (guard.BlockingCollider && !guard.BlockingCollider.attachedRigidbody)
                for (int i = 0; i < 4; i++)
                    if (failure.Contains("_Rib" + (i + 1) + "_")) { leg = i; break; }
            // The unsigned compare rejects both -1 and indices of 4 or more.
            if ((uint)leg >= 4) return false;
            Vector3 original = points[leg]; Quaternion soleOriginal = soles[leg];
            // sideStep points outward on the leg's side, since Cross(up, heading) is the
            // right-hand side and rest.x carries the sign.
            Vector3 sideStep = Vector3.Cross(Vector3.up, portalDirection) * Mathf.Sign(Rig.legs[leg].rest.x);
            for (int k = 0; k < passageReplants.Length; k++)
            {
                Vector3 step = passageReplants[k];
                Quaternion sole = Quaternion.AngleAxis(step.z, Vector3.up) * soleOriginal;
                Vector3 candidateTarget = LimitPassageFootWidth(leg,
                    original + portalDirection * step.x + sideStep * step.y, sole);
                if (planted[leg] && !Ground(leg, candidateTarget, sole, out candidateTarget, out _)) continue;
                points[leg] = candidateTarget; soles[leg] = sole;
                if (Rig.PoseAuthored(authored, points, soles, true, out string candidateReason, true, false) &&
                    guard.Clear())
                {
                    if (planted[leg]) { anchors[leg] = candidateTarget; anchorSoles[leg] = sole; }
                    else if (flight[leg]) flightTarget[leg] = LimitPassageFootWidth(leg,
                        flightTarget[leg] + Vector3.ProjectOnPlane(candidateTarget - original, Vector3.up), flightLanding[leg]);
                    reason = null; return true;
                }
            }
            points[leg] = original; soles[leg] = soleOriginal; return false;
        }

        /// <summary>
        /// One ray from 0.7 m above, down 1.5 m; ground counts only with normal y above 0.8.
        /// </summary>
        bool Floor(Vector3 point, out float height)
        {
            ObruchnikTerrainWalker gait = bridge.poses.walker;
            if (Physics.Raycast(point + Vector3.up * 0.7f, Vector3.down, out RaycastHit hit,
                1.5f, gait.groundMask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.8f)
                { height = hit.point.y; return true; }
            height = 0;
            return false;
        }

        // Re-evaluate the classifier every frame; only the route and contact
        // map change when the ground ahead changes.
        public void SurveyTraversal(Vector3 direction, float dt)
        {
            // Classifies the ground ahead. Floor samples every 0.4 m out to 2.8 m that differ from
            // the floor underfoot by over 8 cm mean steps, a descent when lower. Terrain mode
            // holds while steps are seen, then until 1.5 s of flat ground and a flat wide stance,
            // and always while a foot swings. Narrow mode ends once past the passage, or more than
            // 0.65 m before the mouth with a heading dot under 0.4; otherwise a passage is
            // searched for.
            traversalDirection = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            bool stairs = false;
            if (Floor(transform.position, out float floor))
                for (float along = 0.4f; along <= 2.8f; along += 0.4f)
                    if (Floor(transform.position + traversalDirection * along, out float ahead) &&
                        Mathf.Abs(ahead - floor) > 0.08f) {
                        stairs = true; terrainDescending = ahead < floor; break;
                    }
            flatTime = stairs ? 0 : flatTime + dt;
            bool flat = stairs || (TerrainMode && (flatTime < 1.5f || !WideStanceFlat()));
            bool wasCompact = CompactMode; bool wasTerrain = TerrainMode;
            float priorDistance = AuthoredTime * Mathf.Max(0.01f, motion?.speed ?? 1);
            // Keep the terrain gait while a foot is still in its swing.
            if (wasTerrain && terrainSwing >= 0) flat = true;
            TerrainMode = flat;
            // Entering or leaving terrain mode resets the step state, and leaving it blends from
            // the current pose.
            if (wasTerrain != TerrainMode) { ResetTerrainSteps(); if (!TerrainMode) BeginTransition(); }
            if (TerrainMode) NarrowMode = false;
            else if (NarrowMode) {
                float along = Vector3.Dot(transform.position - portalPoint, portalDirection);
                float heading = Vector3.Dot(traversalDirection, portalDirection);
                if (along > portalDepth && PastPassage() || along < -0.65f && heading < 0.4f) NarrowMode = false;
            }
            else FindPassage(traversalDirection);
            // At AuthoredTime 0.5 and speed 1.2, prior distance 0.6 becomes 0.24 on entering
            // terrain mode, and 0.24 / 0.4 gives back 0.6, the same clip time.
            if (wasCompact != CompactMode) {
                // Only a gait profile changes: keep the body's actual path
                // progress so the switch is continuous.
                distance = virtualDistance = priorDistance * StrideScale;
                Array.Clear(flight, 0, 4);
                if (NarrowMode) Array.Clear(planted, 0, 4);
            }
        }

        /// <summary>
        /// True while the body is between 1.4 m before the mouth and 1.4 m past its depth, and
        /// laterally inside half the passage width.
        /// </summary>
        bool StillAtPassage()
        {
            Vector3 delta = transform.position - portalPoint;
            float along = Vector3.Dot(delta, portalDirection);
            Vector3 side = Vector3.Cross(Vector3.up, portalDirection);
            return along >= -1.4f && along <= portalDepth + 1.4f &&
                Mathf.Abs(Vector3.Dot(delta, side)) < PassageWidth * 0.5f;
        }

        bool PastPassage()
        {
            // True only when every hull's rearmost extent along the portal heading lies more than
            // 12 cm past the passage depth; normal holds the absolute heading components, which
            // project a box's half extents onto that heading.
            Vector3 normal = new Vector3(Mathf.Abs(portalDirection.x), 0, Mathf.Abs(portalDirection.z));
            foreach (MeshCollider hull in bridge.poses.hulls)
            {
                Bounds bounds = hull.bounds;
                float forward = Vector3.Dot(bounds.center - portalPoint, portalDirection);
                if (forward - Vector3.Dot(bounds.extents, normal) < portalDepth + 0.12f) return false;
            }
            return true;
        }

        bool WideStanceFlat()
        {
            // The body counts as flat when a floor exists underfoot and each leg, set at its rest
            // offset under the level heading, finds flat footing whose reported height is within 4
            // cm of that floor.
            if (!Floor(transform.position, out float primary)) return false;
            Quaternion facing = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up));
            for (int leg = 0; leg < 4; leg++)
            {
                Vector3 hip = transform.position + facing * Rig.legs[leg].rest;
                var sole = facing * Rig.legs[leg].soleBasis;
                if (!FindGround(leg, hip, sole, out Vector3 contact, out float height) ||
                    Mathf.Abs(height - primary) > 0.04f) return false;
            }
            return true;
        }

        void FindPassage(Vector3 direction)
        {
            // Probes 1 to 3.2 m ahead at 1.2 m height for two walls facing each other within about
            // 26 degrees. Width, measured across the wall normals, must be 1.3 to 1.75 m, and the
            // floor at the mouth within 8 cm of body height. The first match sets the portal
            // point, heading, width and depth and collects the walls.
            if (direction.sqrMagnitude < 0.1f) return;
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            int mask = bridge.poses.solidMask;
            for (float ahead = 1; ahead <= 3.2f; ahead += 0.2f) {
                Vector3 probe = transform.position + direction * ahead + Vector3.up * 1.2f;
                if (Physics.Raycast(probe, side, out RaycastHit right, 1.5f, mask, QueryTriggerInteraction.Ignore) &&
                    Physics.Raycast(probe, -side, out RaycastHit left, 1.5f, mask, QueryTriggerInteraction.Ignore) &&
                    Vector3.Dot(right.normal, -side) >= 0.9f && Vector3.Dot(left.normal, side) >= 0.9f) {
                    float width = Mathf.Abs(Vector3.Dot(right.point - left.point, (left.normal - right.normal).normalized));
                    if (width < 1.3f || width > 1.75f) continue;
                    Vector3 middle = (right.point + left.point) * 0.5f;
                    middle.y = transform.position.y;
                    if (Floor(middle, out float floor) &&
                        Mathf.Abs(floor - transform.position.y) <= 0.08f) {
                        portalPoint = middle;
                        portalDirection = Vector3.Cross((left.normal - right.normal).normalized, Vector3.up).normalized;
                        if (Vector3.Dot(portalDirection, direction) < 0) portalDirection = -portalDirection;
                        PassageWidth = width;
                        MeasurePassageDepth();
                        // The wall box spans half the width plus 0.3 m sideways, 1.46 m above and
                        // below a point 1.5 m up, and half the depth plus 0.9 m along the heading.
                        Collider[] walls = Physics.OverlapBox(portalPoint + portalDirection * (portalDepth * 0.5f) + Vector3.up * 1.5f,
                            new Vector3(width * 0.5f + 0.3f, 1.46f, portalDepth * 0.5f + 0.9f),
                            Quaternion.LookRotation(portalDirection), mask, QueryTriggerInteraction.Ignore);
                        passageWalls.Clear();
                        // Only static walls that rise above the floor count.
                        foreach (Collider wall in walls) {
                            Bounds bounds = wall.bounds;
                            if (!wall.attachedRigidbody && bounds.max.y > portalPoint.y + 0.04f)
                                passageWalls.Add((wall, bounds));
                        }
                        NarrowMode = true;
                        return;
                    }
                }
            }
        }

        // Reach through the enclosed mouth, not merely to the inner chord or the
        // distant map geometry.
        void MeasurePassageDepth()
        {
            // Depth defaults to 0.35 m. Every 0.15 m out to 2.6 m, a slice with both walls within
            // the measured width plus 16 cm extends it to that slice plus 0.18 m; the farthest
            // such slice wins, even past a gap.
            Vector3 side = Vector3.Cross(Vector3.up, portalDirection);
            int mask = bridge.poses.solidMask;
            portalDepth = 0.35f;
            for (float ahead = 0.15f; ahead <= 2.6f; ahead += 0.15f) {
                Vector3 probe = portalPoint + portalDirection * ahead + Vector3.up * 1.2f;
                if (Physics.Raycast(probe, side, out RaycastHit right, 1.25f, mask, QueryTriggerInteraction.Ignore) &&
                    Physics.Raycast(probe, -side, out RaycastHit left, 1.25f, mask, QueryTriggerInteraction.Ignore) &&
                    Vector3.Dot(right.normal, -side) >= 0.9f && Vector3.Dot(left.normal, side) >= 0.9f &&
                    !(right.distance + left.distance > PassageWidth + 0.16f)) portalDepth = ahead + 0.18f;
            }
        }

        void AdvanceTraversal(float dt, float command)
        {
            // Advances the traversal clocks each tick. The air offset decays at 0.1 m/s; a swing's
            // air height falls at 2.5 m/s or rises at 0.5 m/s toward its goal; pitch corrections
            // decay 1.5 degrees per second, or 6 for the swinging leg on a descent; compactWeight
            // moves 3 per second.
            terrainAirAvoid = Vector3.MoveTowards(terrainAirAvoid, Vector3.zero, dt * 0.1f);
            terrainRequested = command > 0.01f; terrainSwingClock += dt; terrainRestClock += dt;
            if (terrainSwing >= 0) terrainSwingAge += dt;
            if (terrainSwing >= 0)
                terrainAirHeight = Mathf.MoveTowards(terrainAirHeight, terrainAirDesired,
                    dt * (terrainAirDesired < terrainAirHeight ? 2.5f : 0.5f));
            for (int leg = 0; leg < 4; leg++)
                terrainPitchCorrections[leg] = Mathf.MoveTowards(terrainPitchCorrections[leg], 0,
                    dt * (terrainDescending && terrainSwing == leg ? 6f : 1.5f));
            compactWeight = Mathf.MoveTowards(compactWeight, CompactMode ? 1 : 0, dt * 3);
            // While a compact gait moves, virtualDistance may run ahead of real travel at the
            // command rate, capped at 0.35 per second narrow or 0.65 otherwise, and no more than
            // 0.12 or 0.28 m ahead: narrow at command 1 over 0.02 s adds 0.007 m. Otherwise it
            // equals distance.
            if (CompactMode && moving && CanTranslate && !Turning && command > 0.01f)
                virtualDistance = Mathf.Max(distance, Mathf.Min(virtualDistance +
                    Mathf.Min(command, NarrowMode ? 0.35f : 0.65f) * dt,
                    distance + (NarrowMode ? 0.12f : 0.28f)));
            else virtualDistance = distance;
        }

        void ApplyCompactPose()
        {
            // Blends authored's arm joints toward a fixed folded pose by compactWeight,
            // recomposing parent-relative matrices from a snapshot in node order. Pitch goes to 90
            // degrees (100 on a terrain descent), middle to -175, distal to 175, and yaw to its
            // stored angle or, in terrain mode, the traversal heading. Support upper joints go to
            // 65 degrees in narrow mode or the terrain angle.
            if (compactWeight < 0.0001f) return;
            if (compactOriginal == null || compactOriginal.Length != authored.Length)
                compactOriginal = new Matrix4x4[authored.Length];
            Array.Copy(authored, compactOriginal, authored.Length);
            for (int node = 0; node < authored.Length; node++)
            {
                int parent = Rig.nodes[node].parent;
                Matrix4x4 relative = parent < 0 ? compactOriginal[node] :
                    compactOriginal[parent].inverse * compactOriginal[node];
                string name = Rig.nodes[node].name;
                if (name.StartsWith("Arm."))
                {
                    Quaternion value = relative.rotation; bool arm = true;
                    if (name.EndsWith(".Pitch"))
                    {
                        value = Quaternion.AngleAxis(TerrainMode && terrainDescending ? 100 : 90, Vector3.up);
                    }
                    else if (name.EndsWith(".Middle"))
                    {
                        value = Quaternion.AngleAxis(-175f, Vector3.up);
                    }
                    else if (name.EndsWith(".Distal"))
                    {
                        value = Quaternion.AngleAxis(175f, Vector3.up);
                    }
                    else if (name.EndsWith(".Yaw"))
                    {
                        float yaw = Rig.nodes[node].euler.z * Mathf.Rad2Deg;
                        if (TerrainMode)
                        {
                            // Project the traversal heading into that hip-yaw
                            // node's actual parent.
                            Matrix4x4 localToYaw = authored[parent].inverse;
                            // The heading is taken into the yaw node's parent frame, where its
                            // angle is atan2(-x, y).
                            Vector3 side = localToYaw.MultiplyVector(Rig.nativeToLocal.inverse.MultiplyVector(
                                base.transform.InverseTransformDirection(traversalDirection)));
                            yaw = Mathf.Atan2(-side.x, side.y) * Mathf.Rad2Deg;
                        }
                        value = Quaternion.AngleAxis(yaw, Vector3.forward);
                    }
                    else arm = false;
                    if (arm) relative = Matrix4x4.TRS(relative.GetColumn(3),
                        Quaternion.Slerp(relative.rotation, value, compactWeight), Vector3.one);
                }
                if (CompactMode && !motion.name.StartsWith("turn") && name.EndsWith(".SupportUpper"))
                {
                    // leg reaches 4 when no leg uses this node, which then takes 85 degrees.
                    int leg = 0; while (leg < 4 && Rig.legs[leg].upper != node) leg++;
                    float support = NarrowMode ? 65 : (leg == 4 ? 85 : TerrainUpperAngle(leg));
                    relative = Matrix4x4.TRS(relative.GetColumn(3),
                        Quaternion.Slerp(relative.rotation,
                            Quaternion.AngleAxis(support, Vector3.up), compactWeight), Vector3.one);
                }
                authored[node] = parent < 0 ? relative : authored[parent] * relative;
            }
        }
        float FlightPhase(int leg, int frame)
        {
            // Finds the run of swing samples that holds frame: take is the time of its first
            // sample and land the time of the next contact sample; in a loop, a swing wrapping
            // past the end is measured across it. Swing samples from 0.1 s to 0.25 s with contact
            // at 0.3 s give 0.5 at time 0.2.
            int bit = 1 << leg, end = motion.times.Length - 1;
            int previous = frame; while (previous > 0 && (motion.contacts[previous - 1] & bit) == 0) previous--;
            int next = frame; while (next < end && (motion.contacts[next + 1] & bit) == 0) next++;
            float take = motion.times[previous], land = motion.times[Mathf.Min(end, next + 1)], t = AuthoredTime;
            if (motion.loop && previous == 0 && (motion.contacts[end] & bit) == 0)
                { int lastContact = end; while (lastContact > 0 && (motion.contacts[lastContact - 1] & bit) == 0) lastContact--; take = motion.times[lastContact] - motion.duration; }
            if (motion.loop && next == end && (motion.contacts[0] & bit) == 0)
                { int firstContact = 0; while (firstContact < end && (motion.contacts[firstContact] & bit) == 0) firstContact++; land = motion.duration + motion.times[firstContact]; }
            return Mathf.InverseLerp(take, land, t);
        }

        void TraversalFeet(int frame)
        {
            // Narrow-mode swing paths. A contact leg lands on its flight target. A new swing
            // starts from its anchor or current bone, aims at its rest offset with the width
            // capped by the passage, 4 cm ahead in narrow mode or 25 cm otherwise, and stays in
            // place when no flat ground within 55 cm of height is found.
            for (int leg = 0; leg < 4; leg++)
            {
                if ((contacts & (1 << leg)) != 0) { if (flight[leg]) { points[leg] = flightTarget[leg]; soles[leg] = flightLanding[leg]; } flight[leg] = false; continue; }
                float phase = FlightPhase(leg, frame);
                if (!flight[leg])
                {
                    var bind = Rig.bindings[bindingForNode[Rig.legs[leg].foot]];
                    Matrix4x4 world = bind.bone.localToWorldMatrix * bind.offset.inverse;
                    flightFrom[leg] = planted[leg] ? anchors[leg] : (Vector3)world.GetColumn(3);
                    flightRotation[leg] = (world * Rig.legs[leg].footOffset).rotation;
                    flightBegin[leg] = phase;
                    float lateral = NarrowMode ? PassageWidth * 0.5f - 0.13f : 0.6f;
                    Vector3 local = Rig.legs[leg].rest; local.x = Mathf.Sign(local.x) * Mathf.Min(0.6f, lateral);
                    if (!NarrowMode) local.z = Rig.legs[leg].hipRestUnity.z;
                    local.y = 0;
                    // Measure from the level heading so body pitch does not
                    // shift the footprint.
                    Quaternion level = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up));
                    flightLanding[leg] = Quaternion.LookRotation(NarrowMode ? portalDirection : traversalDirection) * Rig.legs[leg].soleBasis;
                    Vector3 probe = transform.position + level * local + traversalDirection * (NarrowMode ? 0.04f : 0.25f);
                    if (NarrowMode) probe = NarrowPlacement(leg, probe, flightLanding[leg]);
                    if (!FindGround(leg, probe, flightLanding[leg],
                            out flightTarget[leg], out _) ||
                        Mathf.Abs(flightTarget[leg].y - flightFrom[leg].y) > 0.55f)
                    {
                        // Without a safe landing, the foot stays where it
                        // took off.
                        TraversalFailure = "no-safe-step-" + leg;
                        flightTarget[leg] = flightFrom[leg];
                    }
                    flight[leg] = true;
                }
                // Phase is rescaled from where the swing began. The foot moves horizontally
                // between 20% and 80%, rises to 16 cm above the higher end in the first quarter
                // and descends in the last, and narrow mode clamps it to the passage width
                // throughout.
                phase = Mathf.InverseLerp(flightBegin[leg], 1, phase);
                float horizontal = Mathf.SmoothStep(0, 1, (phase - 0.2f) / 0.6f);
                points[leg] = Vector3.Lerp(flightFrom[leg], flightTarget[leg], horizontal);
                float takeoff = Mathf.Max(flightFrom[leg].y, flightTarget[leg].y) + 0.16f;
                points[leg].y = phase < 0.25f ? Mathf.Lerp(flightFrom[leg].y, takeoff,
                    Mathf.SmoothStep(0, 1, phase / 0.25f)) : phase > 0.75f ? Mathf.Lerp(takeoff,
                    flightTarget[leg].y, Mathf.SmoothStep(0, 1, (phase - 0.75f) / 0.25f)) : takeoff;
                soles[leg] = Quaternion.Slerp(flightRotation[leg], flightLanding[leg], Mathf.SmoothStep(0, 1, phase));
                if (NarrowMode) points[leg] = LimitPassageFootWidth(leg, points[leg], soles[leg]);
            }
        }

        /// <summary>
        /// After the width limit, the foot is pushed along the portal heading until it leads the
        /// body in its rest-z direction by min(|rest.z|, 1.05); it is never pulled back. With
        /// rest.z 0.8 and a lead of 0.5 it moves 0.3 m forward.
        /// </summary>
        Vector3 NarrowPlacement(int leg, Vector3 desired, Quaternion sole)
        {
            desired = LimitPassageFootWidth(leg, desired, sole);
            float resting = Rig.legs[leg].rest.z, sign = Mathf.Sign(resting);
            float lead = Vector3.Dot(desired - transform.position, portalDirection) * sign;
            return desired + portalDirection * (Mathf.Max(0, Mathf.Min(Mathf.Abs(resting), 1.05f) - lead) * sign);
        }

        Vector3 LimitPassageFootWidth(int leg, Vector3 desired, Quaternion sole)
        {
            // Keep the actual sole footprint inside the measured passage width.
            if (passageLegHulls == null)
                BindPassageHulls(bridge.poses.walker.guard);
            // Clamps the lateral offset from the portal centre so the whole sole footprint stays
            // within half the width minus 4 cm, and keeps each foot on its own side past ±0.42.
            // With width 1.5 and a footprint of ±0.05, a right-side foot is held between 0.42 and
            // 0.66.
            Vector3 side = Vector3.Cross(Vector3.up, portalDirection);
            float lateral = Vector3.Dot(desired - portalPoint, side);
            float limit = PassageWidth * 0.5f - 0.04f, minimum = 0, maximum = 0;
            foreach (Vector3 local in passageFeet[leg])
            {
                float value = Vector3.Dot(sole * local, side);
                minimum = Mathf.Min(minimum, value); maximum = Mathf.Max(maximum, value);
            }
            float below = -limit - minimum, above = limit - maximum;
            float preferred = Mathf.Clamp(Mathf.Sign(Rig.legs[leg].rest.x) * 0.42f, below, above);
            if (Rig.legs[leg].rest.x < 0) above = preferred; else below = preferred;
            return desired + side * (Mathf.Clamp(lateral, below, above) - lateral);
        }

        // Bind the skin hulls of each leg segment and the sole footprint used
        // by the narrow-passage search.
        void BindPassageHulls(ObruchnikTerrainSkinGuard guard)
        {
            // For each leg's upper, middle and lower nodes, the first skin hull parented to the
            // bone is stored with its offset from the node frame, its mesh bounds and its squared
            // scaled extent. For the foot, the hull's vertices are moved into sole space as the
            // footprint; without a foot hull, the leg's soleOffsets remain.
            passageLegHulls = new MeshCollider[4, 3];
            passageLegOffsets = new Matrix4x4[4, 3];
            passageLegBounds = new Bounds[4, 3];
            passageLegRadii = new float[4, 3];
            passageFeet = new Vector3[4][];
            for (int leg = 0; leg < 4; leg++)
            {
                var hinge = Rig.legs[leg];
                int[] nodes = { hinge.upper, hinge.middle, hinge.lower, hinge.foot };
                passageFeet[leg] = hinge.soleOffsets;
                for (int limb = 0; limb < nodes.Length; limb++)
                {
                    var bind = Rig.bindings[bindingForNode[nodes[limb]]];
                    foreach (MeshCollider hull in guard.skin)
                        if (hull.transform.parent == bind.bone) {
                            Matrix4x4 relative = bind.offset * bind.bone.worldToLocalMatrix *
                                hull.transform.localToWorldMatrix;
                            if (limb == 3) {
                                Matrix4x4 toSole = Matrix4x4.Scale(hinge.boneScale) *
                                    hinge.footOffset.inverse * relative;
                                Vector3[] vertices = hull.sharedMesh.vertices;
                                for (int i = 0; i < vertices.Length; i++)
                                    vertices[i] = toSole.MultiplyPoint3x4(vertices[i]);
                                passageFeet[leg] = vertices;
                                break;
                            }
                            passageLegHulls[leg, limb] = hull;
                            passageLegOffsets[leg, limb] = relative;
                            Bounds bounds = hull.sharedMesh.bounds;
                            passageLegBounds[leg, limb] = bounds;
                            passageLegRadii[leg, limb] =
                                Vector3.Scale(bounds.extents, hull.transform.lossyScale).sqrMagnitude;
                            break;
                        }
                }
            }
        }

        void LimitSupportHeight()
        {
            // Caps SupportHeight so each hip can still reach its foot: with reach as the summed
            // leg lengths less a reserve, the hip may sit at most sqrt(reach² − horizontal²) above
            // the foot, so reach 0.5 with 0.3 horizontal allows 0.4 m. A terrain down-step aimed
            // low enough is measured at its target.
            Matrix4x4 world = transform.localToWorldMatrix * Rig.nativeToLocal;
            float reach = Rig.lengths.x + Rig.lengths.y + Rig.lengths.z -
                (TerrainMode ? TerrainReachReserve : NarrowMode ? 0.045f : 0.07f);
            for (int leg = 0; leg < 4; leg++)
            {
                var chain = Rig.legs[leg];
                Vector3 neural = world.MultiplyPoint3x4(authored[chain.hip].GetColumn(3));
                Vector3 grounded = TerrainMode && terrainSwing == leg &&
                    terrainTarget.y < terrainFrom.y - 0.08f &&
                    terrainAirDesired <= terrainTarget.y + 0.03f
                    ? terrainTarget : points[leg];
                Vector3 local = neural - grounded;
                float vertical = reach * reach - local.x * local.x - local.z * local.z;
                if (vertical > 0)
                {
                    SupportHeight = Mathf.Min(SupportHeight, grounded.y +
                        Mathf.Sqrt(vertical) - (neural.y - transform.position.y));
                    // Lift only an unplanted foot far enough for the IK
                    // target to be inside authored reach.
                    if (TerrainMode && !planted[leg])
                        points[leg].y = Mathf.Max(points[leg].y, neural.y - Mathf.Sqrt(vertical));
                }
            }

            // The body stays at least at the lowest committed foot height.
            if (!TerrainMode) return;
            // minimumSupport is the lowest anchor less 0.111, or a lower down-step target less the
            // same amount.
            float minimumSupport = float.PositiveInfinity;
            for (int leg = 0; leg < 4; leg++) minimumSupport = Mathf.Min(minimumSupport, anchors[leg].y - 0.111f);
            if (terrainSwing >= 0 && terrainTarget.y < terrainFrom.y - 0.08f) minimumSupport = Mathf.Min(minimumSupport, terrainTarget.y - 0.111f);
            SupportHeight = Mathf.Max(minimumSupport, SupportHeight);
        }
    }
}
