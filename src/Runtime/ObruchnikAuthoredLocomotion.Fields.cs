/*
 * Holds the state of the ObruchnikAuthoredLocomotion component. Nearly every array has four
 * entries, one per leg, and many live arrays (anchors, planted, plantSerial, flight and its
 * from/target/rotation/landing arrays) have a saved twin of the same shape and element type.
 * Integer leg fields start at -1, outside the 0..3 leg range, and several timestamps start at NaN
 * or -1. Static tables give fixed candidate offsets for swings and replants. Nested types are
 * mostly snapshots (slide and three-support poses, blocker records, abort rescues), plus a
 * settlement tracker that decides when a rigidbody has stayed still across consecutive fixed
 * steps.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using Unity.Profiling;
using UnityEngine;
using Obruchnik.Technical;
#pragma warning disable CS0618

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion: MonoBehaviour
    {
        /// <summary>
        /// Unlike most arrays here, points, anchors, soles and planted are not readonly, so the
        /// array references themselves can be replaced; each starts with one slot per leg.
        /// </summary>
        private Vector3[] points = new Vector3[4], anchors = new Vector3[4];
        private Quaternion[] soles = new Quaternion[4];
        private bool[] planted = new bool[4];
        /// <summary>
        /// These saved arrays match their live counterparts one to one in length and element type,
        /// so a per-leg copy needs no resizing.
        /// </summary>
        private readonly Vector3[] savedAnchors = new Vector3[4];
        private readonly Quaternion[] savedAnchorSoles = new Quaternion[4];
        private readonly bool[] savedPlanted = new bool[4];
        private readonly int[] savedPlantSerial = new int[4], plantSerial = new int[4];
        private readonly bool[] savedFlight = new bool[4];
        private readonly float[] savedFlightBegin = new float[4];
        private readonly Vector3[] savedFlightFrom = new Vector3[4], savedFlightTarget = new Vector3[4];
        private readonly Quaternion[] savedFlightRotation = new Quaternion[4], savedFlightLanding = new Quaternion[4];
        private readonly Vector3[] loopFeet = new Vector3[4];
        private readonly float[] savedArmPitch = new float[4], savedArmYaw = new float[4];
        /// <summary>
        /// blendClock starts at 1 rather than 0.
        /// </summary>
        private float blendClock = 1f;
        private int adaptiveReleaseLeg = -1;
        private int stagedAdaptiveReleaseLeg = -1;
        private int threeCompoundPrepLeg = -1, threeCompoundWitnessLeg = -1;
        private readonly Vector3[] threeCompoundSupports = new Vector3[4];
        private readonly Quaternion[] threeCompoundSoles = new Quaternion[4];
        private int bodyFootBlocker = -1;
        private int adaptiveDeniedLeg = -1;
        /// <summary>
        /// A NaN timestamp fails every &lt;, &gt; and == comparison, including against itself, so
        /// any time test on it is false until a real time is assigned.
        /// </summary>
        private double retainedBodySince = double.NaN;

        /// <summary>
        /// The swing record starts with leg -1, a value that indexes none of the four-leg arrays.
        /// </summary>
        private BodySwing bodySwing = new() { leg = -1 };
        private readonly double[] bodyLastPlant = new double[4];
        private readonly Vector3[] landingProbePoints = new Vector3[4];
        private readonly float[] bodyLegPriorities = new float[4];
        private readonly int[] bodyLandingOrder = new int[4];
        private int lastFailedBodyLeg = -1;
        internal int LastBodyFootCandidateLeg { get; private set; } = -1;
        internal int LastBodyFootCandidate { get; private set; } = -1;
        private int trajectoryLeg = -1, trajectoryFailedLeg = -1,
            trajectoryReacquiredRelease = -1, trajectoryPreparedForefoot = -1,
            passageFollowUpLeg = -1;
        private readonly Vector3[] trajectoryTargets = new Vector3[3], trajectorySupportPoints = new Vector3[4],
            trajectoryFailedSupports = new Vector3[4];
        private double landingAdvanceSuppressedAt = double.NaN;
        private readonly Vector3[] landingAdvanceDenialAnchors = new Vector3[4];
        private readonly int[] landingAdvanceDenialSerials = new int[4];
        private readonly Quaternion[] landingAdvanceDenialSoles = new Quaternion[4];
        private double movingFirstAir = double.NaN;
        private readonly float[] movingFloor = new float[4];
        /// <summary>
        /// These serials start at int.MinValue rather than 0, so they differ from the
        /// zero-initialised plantSerial entries before any assignment.
        /// </summary>
        private readonly int[] movingAttemptSerial = [int.MinValue, int.MinValue, int.MinValue, int.MinValue];
        internal int BodyMovingFootLastFirstCommandFailedLeg { get; private set; } = -1;
        /// <summary>
        /// Thirteen offsets in order of growing size, 0 first, then each step of 0.025 up to 0.15
        /// with the positive value before the negative one.
        /// </summary>
        private static readonly float[] footingOffsets = [0, .025f, -.025f, .05f, -.05f,
            .075f, -.075f, .1f, -.1f, .125f, -.125f, .15f, -.15f];
        internal int BodyProgressPreparationVariant { get; private set; } = -1;
        internal int BodyProgressProofFailureLeg { get; private set; } = -1;
        private readonly Vector3[] progressPoints = new Vector3[4];
        private readonly Quaternion[] progressSoles = new Quaternion[4];
        /// <summary>
        /// Three denial slots that start null; they share their index with the three
        /// fixedSlideClass counter arrays below.
        /// </summary>
        private readonly FixedSlideDenial[] fixedSlideDenials = new FixedSlideDenial[3];
        /// <summary>
        /// Mutable snapshot of a slide pose: root transform, per-leg points, anchors, soles and
        /// plant serials, contact counts and optional bone buffers.
        /// </summary>
        private sealed class SlidePose
        {
            internal Vector3 root, delta;
            internal Quaternion rotation, heading;
            internal readonly Vector3[] points = new Vector3[4], anchors = new Vector3[4], liveFeet = new Vector3[4];
            internal readonly Quaternion[] soles = new Quaternion[4], anchorSoles = new Quaternion[4];
            internal readonly int[] plants = new int[4];
            internal int mask, token, contacts, groundContacts;
            internal readonly float[] floor = new float[4];
            internal float supportHeight;
            internal double acceptedAt;
            internal bool bodyLed;
            /// <summary>
            /// These bone and matrix arrays are not allocated here, so they stay null until
            /// assigned elsewhere.
            /// </summary>
            internal Vector3[] positions, scales;
            internal Quaternion[] rotations;
            internal Matrix4x4[] native, authored;
            internal ObruchnikTerrainRig.ScratchState rig;
        }
        /// <summary>
        /// Record of a slide pose that was refused, with its reason, an expiry time in until, and
        /// the anchors and bone pose it was refused for.
        /// </summary>
        private sealed class FixedSlideDenial
        {
            internal Vector3 root, delta;
            internal Quaternion rotation, heading;
            internal int mask; internal bool fitFailed; internal string reason;
            internal double until;
            internal readonly Vector3[] anchors = new Vector3[4];
            internal readonly Quaternion[] anchorSoles = new Quaternion[4];
            internal readonly int[] plants = new int[4];
            internal readonly Vector3[] positions, scales; internal readonly Quaternion[] rotations;
            /// <summary>
            /// Bone buffers are sized by count at construction and, being readonly, cannot be
            /// resized afterwards.
            /// </summary>
            internal FixedSlideDenial(int count) { positions = new Vector3[count]; scales = new Vector3[count]; rotations = new Quaternion[count]; }
        }
        /// <summary>
        /// Hit, miss and fit tallies, one entry per denial slot.
        /// </summary>
        private readonly int[] fixedSlideClassHits = new int[3];
        private readonly int[] fixedSlideClassMisses = new int[3];
        private readonly int[] fixedSlideClassFits = new int[3];
        private readonly Vector3[] slideTargets = new Vector3[4];
        private readonly Quaternion[] slideTargetSoles = new Quaternion[4];
        private readonly float[] slideStagedTravel = new float[4];
        private readonly float[] slideObservedTravel = new float[4];
        internal double BodyLastActualFitAt { get; private set; } = -1;
        internal int BodyLastActualFitLeg { get; private set; } = -1;
        private readonly float[] supportRetargetSlide = new float[4];
        private int stagedSupportRetargetLeg = -1;
        private readonly SurfaceGrip[] surfaceGripCandidates = new SurfaceGrip[3];
        /// <summary>
        /// A sixteen-entry hit buffer alongside three grip candidates.
        /// </summary>
        private readonly RaycastHit[] surfaceGripHits = new RaycastHit[16];
        private int threeLeg = -1;
        private readonly RecoveryRootSettlement threeLandingSettlement = new();
        private readonly Vector3[] threeSupports = new Vector3[4];
        private readonly Quaternion[] threeSupportSoles = new Quaternion[4];
        private readonly int[] threeSerials = new int[4];
        internal int BodyThreeSupportPrefixFailureEdge { get; private set; } = -1;
        private readonly Vector3[] threeProbePoints = new Vector3[4];
        private readonly Quaternion[] threeProbeSoles = new Quaternion[4];
        private readonly Vector3[] threePresentPoints = new Vector3[4];
        private readonly Quaternion[] threePresentSoles = new Quaternion[4];
        private readonly RecoveryRootSettlement trajectoryRescueSettlement = new();
        /// <summary>
        /// Copy of a bone pose plus root and heading; bones sizes the position, scale and rotation
        /// arrays, while nodes sizes native separately, so the two counts may differ.
        /// </summary>
        private sealed class ThreePose
        {
            internal readonly Vector3[] position, scale;
            internal readonly Quaternion[] rotation;
            internal readonly Matrix4x4[] native;
            internal Vector3 root;
            internal Quaternion heading;
            internal ThreePose(int bones, int nodes) { position = new Vector3[bones]; scale = new Vector3[bones]; rotation = new Quaternion[bones]; native = new Matrix4x4[nodes]; }
        }
        internal int BodyTrajectoryAbortTarget { get; private set; } = -1;
        internal int BodyTrajectoryAbortLastAcceptedEdge { get; private set; } = -1;

        /// <summary>
        /// Immutable record of why a three-leg exit failed, with the pose of the blocking collider
        /// at the moment it was recorded.
        /// </summary>
        private readonly struct ThreeExitFailure(string reason, Collider collider)
        {
            internal readonly string reason = reason;
            /// <summary>
            /// A missing or destroyed collider tests false under Unity's object bool conversion, so
            /// the stored pose falls back to default instead of dereferencing it.
            /// </summary>
            private readonly Vector3 position = !collider ? default : collider.transform.position;
            private readonly Quaternion rotation = !collider ? default : collider.transform.rotation;
            internal readonly Collider collider = collider;
            /// <summary>
            /// True only while the collider still exists, is enabled and active, has a rigidbody or
            /// passes the Player check, has moved at most 0.025 m (0.000625 is that distance
            /// squared) and has turned at most 4 degrees since recording.
            /// </summary>
            internal bool DynamicBlockerUnchanged => collider && collider.enabled &&
                collider.gameObject.activeInHierarchy && (collider.attachedRigidbody ||
                    ObruchnikDamageBoundary.Player(collider)) &&
                (collider.transform.position - position).sqrMagnitude <= 0.00062500004f &&
                Quaternion.Angle(collider.transform.rotation, rotation) <= 4f;
        }
        /// <summary>
        /// Tracks how long a rigidbody has stayed within a small position and angle band across
        /// consecutive fixed steps.
        /// </summary>
        private sealed class RecoveryRootSettlement
        {
            private Vector3 root;
            private Quaternion rotation;
            private double stableAt = -1, observedAt = -1;
            /// <summary>
            /// Zero before any stable run starts; otherwise the span from the run's first sample to
            /// its latest, never negative.
            /// </summary>
            internal double StableSeconds => stableAt < 0 ? 0 :
                Math.Max(0, observedAt - stableAt);
            internal void Reset() { stableAt = observedAt = -1; }
            // Fail closed on any changed physical tick.  Only an observed run of
            // fixed-step samples may arm, and the scheduled settle call itself
            // cannot be counted a second time against the minimum time.
            internal bool Observe(Rigidbody body, out string status)
            {
                // Samples the body and the fixed-step clock once, so every test below works on one
                // consistent reading.
                var position = body.position;
                var orientation = body.rotation;
                var velocity = body.velocity;
                var spin = body.angularVelocity;
                var observed = Time.fixedTimeAsDouble;
                // A non-finite value, or a linear or angular speed above 0.05 (0.0025 is that
                // value squared), discards the run entirely and reports waiting.
                if (!ObruchnikPhysicsNumbers.Finite(position) || !ObruchnikPhysicsNumbers.Finite(orientation) ||
                    !ObruchnikPhysicsNumbers.Finite(velocity) || !ObruchnikPhysicsNumbers.Finite(spin) ||
                    velocity.sqrMagnitude > 0.0025000002f || spin.sqrMagnitude > 0.0025000002f) { Reset(); status = "waiting-low-velocity"; return false; }
                status = "settling";
                // A second call within the same fixed tick adds no time.
                if (observed == observedAt) return false;
                // The run restarts if it never began, the clock went backwards, more than 1.5
                // fixed steps were skipped, or the body moved more than 1 mm or 0.25 degrees from
                // the pose taken when the run started, so slow drift also restarts it.
                if (stableAt < 0 || observed < observedAt ||
                    observed - observedAt > Math.Max(.001, Time.fixedDeltaTime * 1.5) ||
                    (position - root).sqrMagnitude > 1.0000001e-06f ||
                    Quaternion.Angle(orientation, rotation) > .25f) { stableAt = observed; root = position; rotation = orientation; }
                observedAt = observed;
                // With 0.02 s steps, samples at 1.00, 1.02, 1.04 and 1.06 give 0.06 s and settle
                // on the fourth call; the limit sits just under 0.06 so rounding in the double
                // subtraction cannot push that run one step further.
                if (StableSeconds < 0.059999) return false;
                status = "settled";
                return true;
            }
        }
        /// <summary>
        /// Immutable snapshot of an aborted trajectory: the blocker and its pose, the root, the leg
        /// and its plant serial, landing and origin placements, the cause and the handoff.
        /// </summary>
        private readonly struct TrajectoryAbortRescue(
            Collider blocker, Vector3 blockerPosition, Quaternion blockerRotation,
            Vector3 root, int leg, int plant, Vector3 landing, Quaternion landingSole,
            Vector3 origin, Quaternion originSole, bool originSupported, string cause,
            AbortRescueHandoff handoff)
        {
            internal readonly Collider blocker = blocker;
            internal readonly Vector3 blockerPosition = blockerPosition;
            internal readonly Quaternion blockerRotation = blockerRotation;
            internal readonly Vector3 root = root;
            internal readonly int leg = leg, plant = plant;
            internal readonly Vector3 landing = landing;
            internal readonly Quaternion landingSole = landingSole;
            internal readonly Vector3 origin = origin;
            internal readonly Quaternion originSole = originSole;
            internal readonly bool originSupported = originSupported;
            internal readonly string cause = cause;
            internal readonly AbortRescueHandoff handoff = handoff;
        }

        private readonly ObruchnikCapsuleFootPhase[] capsulePhases = new ObruchnikCapsuleFootPhase[4];
        private readonly Matrix4x4[] capsuleLiveFeet = new Matrix4x4[4];
        private readonly Vector3[] capsuleFrom = new Vector3[4], capsuleTarget = new Vector3[4];
        private readonly float[] capsuleTreadApex = new float[4];
        private readonly int[] firstStairLink = new int[4];
        /// <summary>
        /// A recorded pose of a foot link together with a margin for comparing later poses against
        /// it.
        /// </summary>
        private struct StairOverlap
        {
            public Vector3 position;
            public Quaternion rotation;
            public float margin;
            public bool StillBlocked(Vector3 p, Quaternion q, float radius)
            {
                // A default entry has margin 0, so it never reports blocking.
                if (margin <= 0) return false;
                // q and -q are the same rotation, so the stored rotation is flipped into q's
                // hemisphere before the component difference is taken.
                float dot = Quaternion.Dot(q, rotation) < 0 ? -1 : 1,
                    x = q.x - dot * rotation.x, y = q.y - dot * rotation.y,
                    z = q.z - dot * rotation.z, w = q.w - dot * rotation.w;
                // The quaternion chord length d for a turn of angle a equals 2 sin(a/4), and
                // 2·radius·d bounds how far a point within radius of the origin moves; for example
                // a 0.02 shift plus 2·0.1·0.1 makes 0.04, still blocked under a 0.05 margin.
                return (p - position).magnitude + 2f * radius * Mathf.Sqrt(x * x + y * y + z * z + w * w) < margin;
            }
        }
        /// <summary>
        /// Two overlap slots per leg and per link; nextStairOverlap has the same leg and link
        /// dimensions.
        /// </summary>
        private readonly StairOverlap[,,] stairOverlaps = new StairOverlap[4, 3, 2];
        private readonly int[,] nextStairOverlap = new int[4, 3];
        private readonly Quaternion[] capsuleFromSole = new Quaternion[4], capsuleTargetSole = new Quaternion[4];
        private int dropSupportMask = -1;
        /// <summary>
        /// Fixed-capacity collider buffers; hingeWorldEntries is as long as hingeWorld, so one
        /// index can address both.
        /// </summary>
        private readonly Collider[] clearanceNearby = new Collider[64], hingeWorld = new Collider[512];
        private readonly HingeWorldEntry[] hingeWorldEntries = new HingeWorldEntry[512];
        private readonly Vector3[,] hingeLinkCenters = new Vector3[4, 3], hingeLinkExtents = new Vector3[4, 3];
        private readonly float[,] hingeLinkRadius = new float[4, 3], stairProtectedTolerance = new float[4, 3];
        private readonly bool[,] hingeLinkFloorSupport = new bool[4, 3];
        private static readonly ProfilerMarker capsuleFeetMarker = new("Obruchnik.CapsuleFeet");
        private readonly Vector3[] strideCycleHome = new Vector3[4], strideCycleTrackHome = new Vector3[4],
            strideCycleStartCorrection = new Vector3[4];
        private readonly Quaternion[] strideCycleSoles = new Quaternion[4], strideCycleEntrySoles = new Quaternion[4];
        private int strideCyclePlacementLeg = -1;
        private readonly float[] strideCyclePhase = new float[4];
        private int settlingRejectedLeg = -1;
        internal int StrideCycleEntryLeg { get; private set; } = -1;
        private readonly MeshCollider[] strideFootHulls = new MeshCollider[4];
        private readonly Matrix4x4[] strideFootOffsets = new Matrix4x4[4];
        private readonly Collider[] stepContactOwn = new Collider[4], stepContactOther = new Collider[4];
        private readonly Vector3[] stepContactNormal = new Vector3[4];
        private readonly float[] stepContactUntil = new float[4];
        private int terrainSwing = -1;
        private readonly float[] terrainUpperPitches = new float[4], terrainPitchCorrections = new float[4];
        private int timedRearLeg = -1;
        private int rejectedLandingLeg = -1;
        /// <summary>
        /// Four rear swing candidates as forward, lateral and FromZ offsets; the second-rear table
        /// has six.
        /// </summary>
        private static readonly (float Forward, float Lateral, float FromZ)[] rearSwingOptions =
            [(.32f, 0, .12f), (.32f, .04f, .12f), (.44f, 0, .12f), (.56f, 0, .06f)];
        private static readonly (float Forward, float Lateral, float FromZ)[] secondRearSwingOptions =
            [(.32f, .08f, .12f), (.26f, .08f, .12f), (.32f, .04f, .12f), (.26f, .04f, .12f),
                (.44f, 0, .12f), (.44f, -.04f, .12f)];
        /// <summary>
        /// The fourth field, From, is either 0 or 12 in these entries.
        /// </summary>
        private static readonly (float Forward, float Lateral, float FromZ, float From)[] linkedRearSwingOptions =
            [(.14f, .08f, .12f, 0), (.08f, .08f, .06f, 12), (.14f, .08f, .06f, 12)];
        private static readonly (float forward, float lateral, float lift)[] forefootTargets =
            [(.14f, .08f, .12f), (.2f, -.04f, .12f), (-.2f, 0, .06f)];
        /// <summary>
        /// Five landings, the first with no offset; the third field holds 0 or 12.
        /// </summary>
        private static readonly (float Forward, float Lateral, float Lift)[] settlingLandings =
        [(0, 0, 0), (.04f, .04f, 0), (.08f, .04f, 12), (0, .04f, 12), (-.04f, .04f, 0)];
        /// <summary>
        /// Ten paired rear candidates with the same four-field layout as the linked table.
        /// </summary>
        private static readonly (float Forward, float Lateral, float FromZ, float From)[] pairedRearTargets =
            [(.26f, 0, .06f, 0), (.20f, .08f, .06f, 12), (.20f, .04f, .12f, 12), (.26f, .04f, .12f, 12),
                (.08f, .04f, .06f, 12), (.14f, .08f, .12f, 0), (.20f, .04f, .08f, 0),
                (.14f, -.06f, .06f, 0), (.26f, -.06f, .12f, 0), (.32f, .08f, .12f, 0)];
        /// <summary>
        /// Sixteen replant offsets in pairs that differ only in the sign of x; from the ninth on,
        /// each x pair also comes with both signs of z.
        /// </summary>
        private static readonly Vector3[] passageReplants =
        [
            new(.035f, .045f, 0), new(-.035f, .045f, 0), new(.07f, .045f, 0), new(-.07f, .045f, 0),
            new(.14f, .06f, 0), new(-.14f, .06f, 0), new(.21f, .08f, 0), new(-.21f, .08f, 0),
            new(.07f, .15f, 20), new(.07f, .15f, -20), new(-.07f, .15f, 20), new(-.07f, .15f, -20),
            new(.14f, .2f, 40), new(.14f, .2f, -40), new(-.14f, .2f, 40), new(-.14f, .2f, -40),
        ];
        private readonly System.Collections.Generic.List<(Collider Collider, Bounds Space)> passageWalls = [];
        private readonly Quaternion[] anchorSoles = new Quaternion[4];
        private readonly bool[] flight = new bool[4];
        private readonly float[] flightBegin = new float[4];
        private readonly Vector3[] flightFrom = new Vector3[4], flightTarget = new Vector3[4];
        private readonly Quaternion[] flightRotation = new Quaternion[4], flightLanding = new Quaternion[4];
        private readonly System.Collections.Generic.List<(Vector3 Point, Vector3 Normal, float Radius, float Profile)> alignedArchFaces = new();
        private readonly RaycastHit[] passageProfileHits = new RaycastHit[12];
        private readonly int[] passageProtectedRejects = new int[4], passageWorldRejects = new int[4],
            passagePreviousRejects = new int[4];
        private struct PassageStep
        {
            internal int leg;
            internal Vector3 from, to;
            internal Quaternion sole, landingSole;
            internal float lift, duration;
            /// <summary>
            /// A step with zero or negative duration takes RearSwingSeconds instead.
            /// </summary>
            internal readonly float Seconds => duration > 0 ? duration : RearSwingSeconds;
        }
        /// <summary>
        /// A first step and an advance, optionally followed by a second step; lateral defaults to 0
        /// and limitingLeg to -1.
        /// </summary>
        private readonly struct PassageSupportPlan(PassageStep first, float advance,
            PassageStep? second = null, float lateral = 0f, int limitingLeg = -1)
        {
            internal readonly PassageStep first = first;
            internal readonly PassageStep? second = second;
            internal readonly float advance = advance,
                lateral = lateral;
            internal readonly int limitingLeg = limitingLeg;
        }
        /// <summary>
        /// Outcome of a passage trial: whether it landed, a tick count, a failure text and the
        /// landing pose.
        /// </summary>
        private sealed class PassageProof
        {
            internal bool landed;
            internal int ticks;
            internal string failure;
            internal ThreePose landing;
        }
    }
}
