/*
 * Drives a four-legged walker from the authored clips in `bank`, turning sampled clip poses into
 * rig poses through `bridge.poses`. `Awake` installs `Standing` as the walker's standing
 * initializer. `Standing` tries a passage stance, then a wide stance with rear feet inset, then a
 * plain wide stance, then a terrain stance, and stops at the first that succeeds.
 * `InitializeAuthored` sizes the per-node and per-binding buffers and resets every sub-planner,
 * and `PlanBodyFollowing` calls it lazily before first use. Each frame, `PlanBodyFollowing` either
 * hands control to pursuit planning or runs a narrow body-following walk whose clip time is paced
 * by the body's real ground speed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

[DefaultExecutionOrder(500)]
public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// Source of the pose system, rig, walker, guard, body rigidbody and combat state; `Awake`
    /// wires the standing callback only when both this and `bank` are assigned.
    /// </summary>
    public ObruchnikGameAdapter bridge;
    /// <summary>
    /// Clip bank; `walkStart` is sampled for standing poses and is the motion after initialization,
    /// and `walk` is used once body-following begins.
    /// </summary>
    public ObruchnikLocomotionBank bank;
    /// <summary>
    /// Current clip; `MotionName` reports "idle" while this is null.
    /// </summary>
    ObruchnikLocomotionBank.Motion motion;
    bool chase;
    bool moving;
    bool starting;
    bool freePursuit;
    bool bodyFollowing;
    /// <summary>
    /// Accumulated gait time in body-following mode, advanced by horizontal body speed and wrapped
    /// into `AuthoredTime` by the clip duration.
    /// </summary>
    float bodyGaitClock;
    Matrix4x4[] lastLocomotionNative;
    Matrix4x4[] narrowLocomotionNative;
    /// <summary>
    /// Cleared together with `narrowLocomotionNativeValid` by `InvalidateLocomotionSource`;
    /// `SuspendBodyFootSource` uses it to decide whether a full planner reset is needed.
    /// </summary>
    bool lastLocomotionNativeValid;
    bool narrowLocomotionNativeValid;
    bool usingNativeBodyGaitSource;
    Vector3 previousRoot;
    float distance, clock;
    float turnAngle;
    Quaternion turnStart;
    int[] bindingForNode;
    /// <summary>
    /// One matrix per rig node, filled by `CaptureAuthored` from the sampled clip;
    /// `TryWideStanding` allocates it lazily and `InitializeAuthored` replaces it.
    /// </summary>
    Matrix4x4[] authored;
    Matrix4x4[] inverseBindingOffsets;
    Matrix4x4[] savedNativePose;
    const int CorrectionTrialLimit = 32;
    int correctionTrials;
    Vector3[] savedPositions, transitionPositions;
    Quaternion[] savedRotations, transitionRotations;
    int contacts, transitionContacts;
    bool initialTerrainStanding;
    /// <summary>
    /// Metres added along `transform.forward` to each rear foot (`rest.z` &lt; 0) in the inset
    /// standing attempt; a rear foot at z = -0.4 is probed 0.1 m further forward.
    /// </summary>
    const float RearStandingInset = 0.1f;
    bool rearInsetStanding;
    const float AdaptiveReleaseTravel = .12f;
    Vector3 adaptiveReleaseOrigin, stagedAdaptiveReleaseOrigin;
    double adaptiveReleaseAt, stagedAdaptiveReleaseAt;
    bool adaptiveBodyFitted;
    int adaptiveReleaseSpent;
    int adaptiveContinuityFrames;
    JArray adaptiveContinuityAttempts;
    BodySwing? adaptiveProposedTakeoff;
    bool adaptiveTakeoffHandled;
    bool threeCompoundEligible;
    bool threeCompound;
    bool threeCompoundAttempted;
    bool threeCompoundPrepPlanned;
    bool threeCompoundPrepLanded;
    bool threeCompoundMacroPublished;
    bool threeCompoundPrepOnly;
    bool threeStationaryCandidate;
    int threeCompoundDirectLeg;
    int threePrepPlanEdge;
    int threePrepExitNode;
    int threePrepExitEdge;
    ThreePose threeCompoundInitial;
    ThreePose[] threePrep;
    ThreePose[] threePrepPublished;
    ThreePose threePrepExitMid;
    ThreePose threePrepExitEnd;
    Vector3 threePrepLanding;
    Vector3 threePrepOriginal;
    Vector3 threeMacroLanding, threeMacroRetractLocal;
    Quaternion threePrepSole;
    double adaptiveDeniedUntil;
    Vector3 adaptiveDeniedRoute;
    Vector3 adaptiveDeniedRoot;
    Collider adaptiveDeniedDoor;
    bool adaptiveDeniedHinge;
    Collider bodyFootObstacle;
    Vector3 bodyFootDeniedDelta;
    Vector3 bodyFootDeniedRoot;
    Vector3 bodyFootDeniedRoute;
    Quaternion bodyFootDeniedHeading;
    const float RetainedBodyLimit = .35f;
    Vector3 retainedBodyLast;
    float retainedBodyDistance;
    bool retainedBodyTimedOut;
    const float BodySwingDuration = .2f;
    const float BodySwingLift = .085f;
    const int BodyLandingCandidates = 7;
    BodySwing pendingBodySwing;
    bool bodyFeetSeeded;
    bool pendingBodySeed;
    bool bodyFootRequested;
    int bodyLandingOffset;
    int bodySwingFailures;
    float bodyFootDeltaTime;
    double nextBodyLandingSearch;
    UnityEngine.Vector3 nextBodyFootDelta;
    UnityEngine.Vector3 bodyFootStepDelta, bodyFootLead;
    UnityEngine.Quaternion nextBodyFootHeading, bodyFootHeading;
    bool nextBodyFootCommand;
    Matrix4x4[] bodyRepairSource;
    bool usingBodyRepairSource, pendingRepairStart, pendingRepairExit;
    bool bodyRepairActive, bodyRepairAttempted, bodyStageRejected;
    Vector3 bodyRepairAttemptRoot;
    Quaternion bodyRepairAttemptHeading;
    double bodyRepairUntil;
    const int TrajectoryEdgeCount = 3;
    int trajectoryVariant;
    int trajectoryPlanEdge;
    int trajectoryEdge;
    int stagedTrajectoryEdge;
    int trajectorySupportMask;
    int trajectoryInitialSupportMask;
    float trajectoryProgress, stagedTrajectoryProgress;
    bool trajectoryReady, trajectoryExecuting, trajectoryLanding, trajectoryClearsStep, trajectoryRetryUsed;
    Vector3 trajectoryRoot, trajectoryRoute, trajectoryFailedRoot, trajectoryFailedFoot, trajectoryObstaclePoint;
    Quaternion trajectoryRotation, trajectoryFailedRotation, trajectoryObstacleRotation;
    Collider trajectoryObstacle, trajectoryHintObstacle;
    double trajectoryRetryAt, trajectoryAdvanceUntil;
    Vector3 trajectoryAdvanceOrigin;
    int trajectoryRegionAttempts;
    Vector3 trajectoryRegionOrigin, trajectoryRegionRoute;
    int trajectoryNormalMask, trajectoryCorrectionMask;
    Vector3 trajectoryNormalOrigin, trajectoryNormalRoute;
    bool trajectoryMayPrepareForefoot;
    bool passagePreparationSpent;
    Vector3 passagePreparationCenter, passageFollowUpRoot;
    double passageFollowUpUntil;
    bool[] trajectoryLegNodes;
    Quaternion trajectorySole;
    BodySwing? trajectoryTakeoff;
    int trajectoryProgressTask;
    Vector3 trajectoryProgressGoal;
    Matrix4x4[][] trajectoryNative;
    Vector3[][] trajectoryPositions;
    Quaternion[][] trajectoryRotations;
    Matrix4x4[] trajectoryAuthored, trajectoryCoreSource;
    Vector3[] trajectorySamplePositions;
    Quaternion[] trajectorySampleRotations;
    bool landingAdvanceActive, landingAdvanceDenialPending;
    Vector3 landingAdvanceOrigin, landingAdvanceRoute, landingAdvanceCorner;
    Vector3 landingRoute, landingCorner;
    Vector3 landingAdvanceDenialRoot, landingAdvanceDenialCorner, landingAdvanceDenialRoute;
    Quaternion landingAdvanceDenialHeading;
    double landingAdvanceDenialAt;
    float landingAdvanceMeasured;
    int landingAdvanceDenialMask;
    Vector3[] landingAdvanceDenialLocals, landingAdvanceDenialScales;
    Quaternion[] landingAdvanceDenialRotations;
    float landingAdvanceCompletedMetres;
    const float MovingFootDuration = .08f;
    const float PassageRearStepDuration = .12f;
    bool threeMovingTask;
    bool movingRouteEligible;
    bool movingProof;
    bool movingPassageRearStep;
    float movingElapsed, movingStagedElapsed;
    ThreePose movingFirstCommandPose;
    Quaternion movingLandingSole;
    Vector3 movingRoute, movingStartRoot, movingStartFoot;
    Vector3 orphanEpisodeRoot;
    double orphanEpisodeUntil;
    int orphanEpisodeFeet;
    bool orphanEpisodeStarted;
    Vector3 bodyProgressGoal;
    int bodyProgressTask;
    int bodyProgressLeg;
    int bodyProgressPreparedTask;
    Quaternion bodyProgressFootFrame;
    bool bodyProgressPrimaryLanding;
    Matrix4x4[] progressNative, progressAuthored;
    Vector3[] progressStart, progressFrom, progressTo, progressScales;
    ObruchnikTerrainRig.ScratchState progressRigScratch;
    Quaternion[] progressStartRot, progressFromRot, progressToRot;
    bool adaptiveStanceAdopted;
    bool adaptiveAnchoredFitRejected;
    bool hasStanceAdoption;
    Vector3 lastStanceAdoptionRoot;
    Quaternion lastStanceAdoptionRotation;
    SlidePose slideProbe, slideOffer, slidePending, slideStageSource;
    int nextFixedSlideDenial;
    Vector3[] slideFitPositions;
    Quaternion[] slideFitRotations;
    bool slideFixedAnchorDenied, slideStaged, slideStagedBodyLed;
    Vector3 slideFailedRoot, slideFailedDelta;
    Quaternion slideFailedRotation, slideFailedHeading;
    int slideOfferToken, slideStagedMask;
    const float SupportRetargetLimit = .035f;
    const float SupportRetargetBudget = .08f;
    const float SupportRetargetFloorTolerance = .015f;
    BodySupportRetarget pendingSupportRetarget;
    Vector3 stagedSupportRetargetAnchor;
    float stagedSupportRetargetShift;
    Vector3[] supportRetargetEndPositions;
    Quaternion[] supportRetargetEndRotations;
    SurfaceGrip movingGrip;
    float movingGripTick;
    bool movingGripTouched;
    Vector3 gripBudgetOrigin;
    int gripBudgetMask;
    const int ThreeBodyNodes = 8;
    const int ThreeMainNodes = 13;
    ThreePhase threePhase, threeStagedPhase;
    int threeTask, threeMask, threeVariant, threePlanEdge;
    int threeExitNode, threeExitTarget, threeExitEdge;
    int threeEdge, threeQuarter, threeStagedEdge, threeStagedQuarter;
    int threeRejects;
    bool threePlanningExits, threeStaged, threeStagedTouchdown, threePublished;
    bool threeNoPoseCommit, threePresent, threeRecoveryPending, threeHandledFrame;
    int threeStagedSupportMask;
    int threeRejectedLineTask;
    int threeFitLimit;
    int threeLine;
    bool threeExitAttemptRejected;
    bool threeAbortReconciled, threeStagedAbortReconciled;
    bool threeAbortDirectExitTried;
    ThreeExitFailure? threeLandingFailure;
    bool threeLandingRetryUsed;
    int threeBodyNodes;
    bool threePrefixCandidate, threePrefixOffered, threePlanAccepted;
    double threeDeadline;
    Vector3 threeOrigin, threeGoal, threeRequestedGoal, threeRetractLocal;
    Vector3 threeLanding, threeOriginalFoot, threePhaseRoot;
    Quaternion threeHeading, threeSole, threePhaseHeading;
    ThreePose[] threeMain, threeExits;
    ThreePose threeLive, threeFrom, threeTo, threeTemp;
    ThreePose threeExitFrom, threeExitMid, threeExitEnd;
    ThreePose threeExecutionFrom, threeExecutionTo;
    ThreePose threeProbePose, threeAbortPose;
    Matrix4x4[] threeProbeAuthored;
    ObruchnikTerrainRig.ScratchState threeProbeRig, threePresentRig;
    Vector3 threeWitnessAway, threeFirstLiftOffset, threePassageFootOffset;
    int threeContactLeg;
    bool trajectoryPublished;
    bool trajectoryAbortPending, trajectoryAbortHandledFrame;
    double trajectoryAbortUntil;
    Vector3 trajectoryOriginalFoot, trajectoryAbortLanding;
    Quaternion trajectoryOriginalSole, trajectoryAbortLandingSole;
    bool trajectoryOriginalSupported;
    bool trajectoryAbortRescueActive;
    bool trajectoryAbortHadBlocker;
    Collider trajectoryAbortFirstBlocker;
    Quaternion trajectoryAbortFirstBlockerRotation;
    TrajectoryAbortRescue? trajectoryAbortRescue;
    Func<int, Matrix4x4, Matrix4x4, Matrix4x4, bool> stairHingeClearance;
    bool capsuleGait;
    int dropLandingAttempts;
    float capsuleTravelled, capsuleDeltaTime, capsuleCommand, capsuleStallTime, capsuleStairCrouch;
    Vector3 capsuleTravelDirection;
    bool clearanceMode;
    double clearanceSince;
    Vector3 clearanceSurveyPosition;
    Bounds stairReserveBounds;
    ObruchnikRigidPose stairReservePose;
    int hingeWorldCount;
    float hingeEnvelopeRadius;
    bool hingeWorldOverflow;
    MeshCollider lastHingeWorldPart;
    Collider lastHingeWorldObstacle;
    Vector3[] probePositions, probeFeet;
    Quaternion[] probeRotations, probeSoles;
    Matrix4x4[] probeNative;
    bool passageRearStepAttempted;
    Vector3 passageRearStepCenter;
    const float CycleStride = .52f;
    const float CycleStance = .65f;
    Matrix4x4[] strideCycleStand;
    Vector3 strideCycleOrigin, strideCycleAxis;
    bool strideCycleActive;
    float strideCycleLength;
    const float LandingPhaseSpeed = .85f;
    int settlingStrideFeet;
    float settlingStrideTravel, settlingStrideAdvance, lastCheckedStrideTravel;
    bool settlingRejectedStride;
    double strideCycleRetryAt;
    Vector3 terrainLanePoint, terrainLaneDirection;
    float terrainLaneUntil, terrainLaneWidth;
    bool terrainLaneKnown;
    float terrainSwingClock, terrainSwingAge, terrainRestClock;
    float terrainFromPitch, terrainTargetPitch;
    bool terrainPrepared, terrainRequested, terrainDescending;
    Vector3 terrainFrom, terrainTarget, terrainAirAvoid;
    Quaternion terrainFromSole, terrainTargetSole;
    float terrainApproach, terrainAirHeight, terrainAirDesired;
    const float RearSwingSeconds = .2f;
    PassageSupportPlan passageSupportPlan;
    IEnumerator<PassageSupportPlan?> passageSearch;
    Vector3 passageSearchRoot;
    Quaternion passageSearchHeading;
    double passageSearchTick;
    bool passageSearchForecast;
    string passageSearchFailure;
    PassageStep timedPassageStep;
    bool timedSecondStep, timedForefoot, timedSettlingLanding;
    Vector3 forefootOfferRoot;
    double forefootOfferAt;
    int timedRearAttempts;
    bool timedRearStarted, timedRearLanded, timedRearFirstLanded;
    Vector3 timedRearFirstLandingRoot;
    Vector3 timedRearFrame, timedRearRoot, timedRearExitRoot, timedRearAxis;
    Quaternion timedRearHeading;
    double timedRearAt, timedRearLastTick;
    float timedRearElapsed;
    Vector3 linkedRearProbeRoot;
    Collider linkedRearProbeObstacle;
    Vector3 rejectedLandingRoot, rejectedLandingFrame;
    float virtualDistance;
    float flatTime;
    float compactWeight;
    float portalDepth;
    float traversalSegmentLength;
    Vector3 traversalDirection;
    Vector3 portalPoint, portalDirection;
    bool keepNarrowAfterInterrupt;
    bool linkedPassageApproach;
    bool measuredJambApproach;
    const float JambApproachAllowance = .35f;
    const float PassageFootTrack = .42f;
    double nextArchSurvey;
    Matrix4x4[] compactOriginal;
    Vector3[][] passageVertices;
    float passageCoreCenter;
    Vector3 lateralExitFrame;
    float lateralExitOffset;
    MeshCollider[,] passageLegHulls;
    Matrix4x4[,] passageLegOffsets;
    Bounds[,] passageLegBounds;
    float[,] passageLegRadii;
    Vector3[][] passageFeet;
    /// <summary>
    /// Set from the requested speed in body-following mode (true above 0.01) and cleared by
    /// `InitializeAuthored`.
    /// </summary>
    public bool CanTranslate { get; private set; }
    public bool Turning { get; private set; }
    public Quaternion TurnRotation { get; private set; }
    public float SupportHeight { get; private set; }
    public int GroundContacts { get; private set; }
    public bool OnSteps { get; private set; }
    public int RejectedPoses { get; private set; }
    public string LastFailure { get; private set; }
    public event Action<string> PoseRejected;
    public int ArmAdjustments { get; private set; }
    public float MaxArmCorrection { get; private set; }
    public int PlantSerial(int leg) => plantSerial[leg];
    public float AuthoredTime { get; private set; }
    /// <summary>
    /// Falls back to "idle" when no motion has been selected.
    /// </summary>
    public string MotionName => motion?.name ?? "idle";
    public bool Initialized { get; private set; }
    internal bool FreePursuit => freePursuit;
    /// <summary>
    /// Answers whether a hull is the foot carrier of a currently planted leg, matching by name; it
    /// is false before initialization and during free pursuit.
    /// </summary>
    internal bool PlantedFoot(MeshCollider hull)
    {
        // The suffix test is ordinal, so a differently cased suffix never matches.
        if (!Initialized || freePursuit || !hull.name.EndsWith("_FootCarrier", StringComparison.Ordinal)) return false;
        for (int leg = 0; leg < 4; leg++)
            if (planted[leg] && hull.name.Contains("_Rib" + (leg + 1) + "_")) return true;
        return false;
    }
    /// <summary>
    /// Requires all three conditions at once, so a valid narrow source stops counting as soon as
    /// body-following ends or the gait leaves narrow mode.
    /// </summary>
    internal bool BodyFootNativeSourceValid =>
        narrowLocomotionNativeValid && BodyFollowing && NarrowMode;
    /// <summary>
    /// Clearing the validity flags also resets the stride cycle, so a cycle is not resumed from a
    /// native source that is no longer trusted.
    /// </summary>
    void InvalidateLocomotionSource()
    {
        lastLocomotionNativeValid = narrowLocomotionNativeValid = usingNativeBodyGaitSource = false;
        ResetStrideCycle();
    }
    internal bool BodyFollowing => bodyFollowing;
    /// <summary>
    /// Permits a shallow leg contact only during steady narrow body-following with a ready, unheld
    /// pose that is not under non-navigation combat control.
    /// </summary>
    internal bool AllowsShallowLegContact(Collider obstacle)
    {
        if (!BodyFollowing || !NarrowMode || TerrainMode || bridge.poses.State != PhysicalPoseState.Ready ||
            bridge.NativeHeld || bridge.NativeGrabberCount != 0) return false;
        if (bridge.combat != null && bridge.combat.MotionControl != CombatMotionControl.Navigation) return false;
        // The obstacle must also be a stable passage obstacle with no attached rigidbody whose top
        // is more than 0.12 m above the root: with the root at y = 1.0, an obstacle topping out at
        // 1.1 is refused and one at 1.15 is allowed.
        return StablePassageObstacle(obstacle) && obstacle.attachedRigidbody == null &&
            obstacle.bounds.max.y > transform.position.y + .12f;
    }
    /// <summary>
    /// Capsule gait, abort-rescue and three-support state are torn down on every call, while the
    /// source, planner and retained-feet resets below run only when there is something to drop.
    /// </summary>
    internal void SuspendBodyFootSource()
    {
        EndCapsuleGait();
        DiscardTrajectoryAbortRescue("physical-reset");
        ResetTrajectoryAbort();
        ResetBodyThreeSupport();
        // Returns early when neither the last native source is valid nor body-following is active,
        // leaving the foot planner untouched.
        if (!lastLocomotionNativeValid && !bodyFollowing) return;
        InvalidateLocomotionSource();
        ResetBodyFootPlanner();
        ResetRetainedBodyFeet();
        bodyFollowing = false;
    }
    /// <summary>
    /// Chooses per frame between pursuit planning and the narrow body-following walk, and in the
    /// latter advances clip time from the body's measured speed.
    /// </summary>
    internal void PlanBodyFollowing(float dt, float requestedSpeed)
    {
        EndCapsuleGait();
        var wide = WidePassageGait;
        // Starting movement needs more than 2 units of requested speed, but an already active
        // stride cycle keeps moving down to 0.05; a request of 1.0 counts as movement only while a
        // cycle runs.
        var hasMovement = requestedSpeed > 2f || (strideCycleActive && requestedSpeed > .05f);
        var linkedBody = linkedPassageApproach && BodyFollowing && wide;
        // On a linked passage approach in wide gait, the lower 0.05 threshold applies even without
        // an active cycle.
        if (linkedPassageApproach && wide && (strideCycleActive || requestedSpeed > .05f)) hasMovement = true;
        // For a linked body the cycle is chosen before branching, so `strideCycleActive` in the
        // test below reflects this frame's choice.
        if (linkedBody) SelectStrideCycle(hasMovement, -1, -1);
        // Pursuit is taken outside narrow mode, or in wide gait unless this is a linked body whose
        // cycle is inactive; for example, narrow and wide with a linked body and no cycle falls
        // through to body-following.
        if (!NarrowMode || (wide && (!linkedBody || strideCycleActive)))
        {
            // Drops any pending body-foot command so it cannot fire after the pursuit planner
            // takes over.
            nextBodyFootCommand = false;
            PlanPursuit(dt, requestedSpeed, hasMovement);
            // A non-linked gait picks its cycle after pursuit planning, using the same movement
            // decision.
            if (!linkedBody) SelectStrideCycle(hasMovement, -1, -1);
            return;
        }
        // Body-following does not use the stride cycle, so any running cycle is ended first.
        EndStrideCycle(false);
        if (!Initialized) InitializeAuthored();
        // On the first body-following frame the planner is reset and a transition blend starts;
        // the gait clock is seeded from the current `AuthoredTime` so the walk continues at the
        // same clip phase.
        if (!bodyFollowing)
        {
            ResetBodyFootPlanner();
            BeginTransition();
            bodyGaitClock = AuthoredTime;
            motion = bank.walk;
            bodyFollowing = true;
            Turning = starting = freePursuit = false;
            moving = true;
        }
        BeginBodyFootFrame(dt, requestedSpeed > .01f);
        Accumulate();
        blendClock += dt;
        // Only horizontal body speed paces the gait, so vertical motion on steps does not speed up
        // the legs.
        var bodyVelocity = Vector3.ProjectOnPlane(bridge.poses.body.velocity, Vector3.up).magnitude;
        if (requestedSpeed > .01f)
            bodyGaitClock += dt * bodyVelocity / Mathf.Max(.05f, motion.speed * StrideScale);
        // Wraps into one clip cycle: a clock of 1.5 on a 1.2 s clip gives 0.3.
        AuthoredTime = Mathf.Repeat(bodyGaitClock, motion.duration);
        CanTranslate = requestedSpeed > .01f;
    }
    ObruchnikTerrainRig Rig => bridge.poses.rig.source;
    /// <summary>
    /// `InitializeAuthored` installs the same callback again, so standing still works if it runs
    /// after references are assigned late.
    /// </summary>
    void Awake()
    {
        if (bridge != null && bank != null) bridge.poses.walker.InitializeStanding = Standing;
    }
    /// <summary>
    /// `initialTerrainStanding` is cleared first, so only an attempt made in this call can leave it
    /// set for `InitializeAuthored` to read.
    /// </summary>
    bool Standing()
    {
        initialTerrainStanding = false;
        if (NarrowMode && TryPassageStanding()) return true;
        // `rearInsetStanding` records whether the inset variant succeeded; if it fails, the plain
        // wide stance is tried with unmodified feet.
        rearInsetStanding = TryWideStanding(true);
        if (rearInsetStanding || TryWideStanding(false)) return true;
        return TryTerrainStanding();
    }
    /// <summary>
    /// Samples frame 0 of `walkStart` onto the object, drops each foot onto the ground and asks the
    /// rig to pose them. A failure at any step writes `LastFailure` and returns false, leaving
    /// `points` partly updated.
    /// </summary>
    bool TryWideStanding(bool inset)
    {
        if (authored == null) authored = new Matrix4x4[Rig.nodes.Length];
        bank.walkStart.clip.SampleAnimation(gameObject, 0);
        CaptureAuthored();
        Array.Clear(Rig.authoredArmBias, 0, 4);
        Array.Clear(Rig.authoredArmYawBias, 0, 4);
        // Maps rig-native coordinates to world space by first converting to local space, then
        // applying the object's transform.
        var localToWorld = transform.localToWorldMatrix * Rig.nativeToLocal;
        for (int leg = 0; leg < 4; leg++)
        {
            var low = Rig.legs[leg];
            // Column 3 of the foot matrix is its translation, giving the authored foot position in
            // world space.
            points[leg] = localToWorld.MultiplyPoint3x4(authored[low.foot].GetColumn(3));
            if (inset && low.rest.z < 0) points[leg] += transform.forward * RearStandingInset;
            // The sole orientation includes the leg's foot offset, so ground probing and posing
            // use the sole frame rather than the bare foot node.
            soles[leg] = (localToWorld * authored[low.foot] * low.footOffset).rotation;
            if (!FindGround(leg, points[leg], soles[leg], out var actual, out _))
            {
                LastFailure = "spawn-support-" + leg + " at " + points[leg];
                return false;
            }
            // The probed ground point replaces the authored foot position before posing.
            points[leg] = actual;
        }
        if (!Rig.PoseAuthored(authored, points, soles, true, out string failure, true, false))
        {
            LastFailure = failure;
            return false;
        }
        // A missing guard counts as clear; a guard that reports obstruction rejects the stance
        // with its own failure text.
        if (bridge.poses.walker.guard != null && !bridge.poses.walker.guard.Clear())
        {
            LastFailure = bridge.poses.walker.guard.LastFailure;
            return false;
        }
        return true;
    }
    /// <summary>
    /// Resets every planner and reallocates buffers before marking the controller initialized, so
    /// `Present` at the end runs against fresh state. `authored` and `savedNativePose` are sized
    /// per rig node, and the other buffers per binding.
    /// </summary>
    public void InitializeAuthored()
    {
        EndCapsuleGait();
        if (bridge.poses.walker.guard != null) bridge.poses.walker.guard.Locomotion = this;
        ResetBodyAdaptiveFeet();
        InvalidateLocomotionSource();
        bodyFollowing = false;
        ResetRetainedBodyFeet();
        ResetBodyOrphanEpisode();
        ResetBodyFootPlanner();
        authored = new Matrix4x4[Rig.nodes.Length];
        savedNativePose = new Matrix4x4[authored.Length];
        savedPositions = new Vector3[Rig.bindings.Length];
        savedRotations = new Quaternion[Rig.bindings.Length];
        transitionPositions = new Vector3[Rig.bindings.Length];
        transitionRotations = new Quaternion[Rig.bindings.Length];
        blendClock = 1f;
        bridge.poses.walker.InitializeStanding = Standing;
        previousRoot = transform.position;
        distance = clock = 0f;
        // A terrain stance chosen during standing, or an interrupted narrow passage, keeps
        // traversal state; any other start resets it.
        if (!initialTerrainStanding && !keepNarrowAfterInterrupt) ResetTraversal();
        // After an interrupt only virtual distance and flight data are cleared, and the flag is
        // consumed so it affects a single initialization.
        if (keepNarrowAfterInterrupt)
        {
            virtualDistance = 0f;
            Array.Clear(flight, 0, flight.Length);
        }
        keepNarrowAfterInterrupt = false;
        moving = starting = Turning = freePursuit = false;
        motion = bank.walkStart;
        AuthoredTime = 0f;
        CanTranslate = false;
        // A terrain stance keeps its plant flags; the flag is then cleared so the next
        // initialization clears `planted` unless standing sets it again.
        if (!initialTerrainStanding) Array.Clear(planted, 0, 4);
        initialTerrainStanding = false;
        Initialized = true;
        Present();
    }
}
