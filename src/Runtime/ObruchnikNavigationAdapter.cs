/*
 * Lets the body leave a blocked native NavMesh route, step along a short offset lane around an
 * obstacle, and then rejoin the route. A per-location budget of MaxDetourAttempts limits how many
 * detours can be tried. TryChargeDetourAttempt spends from the budget and records a baseline of
 * foot steps and sole positions. RecheckChangedDetourStance can grant one more attempt once that
 * stance has really changed, and ObserveRouteAdvanceAfterDetour refills the budget after the
 * native route moves forward. All of this state lives in shared fields, and corridorUntil above
 * zero marks an active corridor. TryAdvanceAlongBodyOffset arms a new offset segment only after
 * its lane, NavMesh reconnection and pose preview all pass, and EndBodyCorridor and
 * ResetBodyCorridor tear the state down.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Obruchnik.Technical;

namespace Obruchnik.Runtime {
    [DefaultExecutionOrder(-300)]
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour {
        const float BodyCorridorOffset = 0.48f;
        const float BodyCorridorSpeed = 0.65f;
        /// <summary>
        /// Cap on charged detour attempts per decision point. CanAttemptDetour lifts the cap once
        /// the root is more than RecoveryRange away horizontally from detourBudgetOrigin.
        /// </summary>
        const int MaxDetourAttempts = 4;
        Vector3 corridorRoot, corridorEnd, corridorCorner, corridorDirection, corridorRoute,
            corridorAdvanceOrigin, corridorRejoinOrigin, corridorRejoinDirection, progressDeniedRoot,
            progressCorner, progressDirection, progressGoal, progressBlockerPosition,
            progressFaceNormal, progressWitnessPosition;
        Quaternion corridorHeading;
        /// <summary>
        /// These are absolute times compared against the caller's "now". corridorUntil also serves
        /// as the active flag: zero means no corridor, as BodyCorridorActive reads it.
        /// </summary>
        double corridorUntil,corridorProbeAt,corridorHintUntil,corridorDenialUntil,
            progressDeniedAt,progressUntil,progressSearchUntil;
        /// <summary>
        /// corridorObstacle is written by HintBodyCorridor and ObserveBodyCorridorDenial. It is
        /// read by BodyObstacleTangent and by the side choice in TryAdvanceAlongBodyOffset.
        /// </summary>
        Collider corridorObstacle,progressBlocker,progressTransientBlocker;
        bool corridorPoseHeld,corridorAdvancing,corridorRejoining,corridorRejoinCommand,
            detourRouteAdvancePending,detourBacktrackUsed,progressSupportDenial,progressAdvancing,
            progressFollowUpUsed,progressHasTransient,progressThreeSupport;
        double detourBacktrackProbeAt;
        bool portalSideStepUsed;
        Vector3 portalSideStepCenter;
        Vector3 detourRouteAdvanceOrigin,detourRouteAdvanceDirection;
        bool detourRecheckedStance;
        /// <summary>
        /// Value of authored.BodyFootSteps when the first attempt of a budget was charged.
        /// RecheckChangedDetourStance compares against it to see whether a step has happened since.
        /// </summary>
        int detourInitialFootSteps;
        /// <summary>
        /// Allocated lazily on first use, then reused by every BodyLaneReconnects call so no new
        /// path object is made per probe.
        /// </summary>
        NavMeshPath corridorReconnectPath;
        Quaternion progressBlockerRotation,progressDeniedRotation,progressHeading;
        int progressTaskSerial,progressTask,progressAttempts,progressAdmissionOrdinal,
            progressLine,progressFitsAtAdmission;
        Vector3 progressBudgetRoot,progressBudgetRoute,progressTaskRoute,progressTransientPosition;
        Quaternion progressTransientRotation;
        string progressWitnessPart,progressLineFailure,progressProofType;
        float progressWitnessSample,progressWitnessDepth;
        Vector3 progressWitnessNormal,progressWitnessDelta;
        Quaternion progressWitnessHeading;
        double bodyYawDeferralUntil = 0;
        /// <summary>
        /// Used squared as a horizontal distance threshold: 2.25 × 2.25 = 5.0625.
        /// </summary>
        const float RecoveryRange = 2.25f;
        double bodyCoreTurnUntil = 0;
        Vector3 bodyCoreTurnFacing = Vector3.forward;
        int nextSupportedPose, supportedPoseCount;
        double recoveryMoveAt, passageRouteProbeAt;
        Vector3 passageRouteCorner, passageRouteEnd, bodyYawDeferralCorner;
        bool bodyYawDeferralFurniture;
        double capsuleRecoverySampleAt;
        Collider capsuleContact;
        double capsuleContactAt;
        Collider capsuleJambContact;
        Vector3 capsuleJambNormal;
        double capsuleJambAt;
        PlayerAvatar capsulePlayerContact;
        double capsulePlayerAt;
        bool acceptedGaitRoot;
        Vector3 gaitRoot;
        Quaternion gaitHeading;
        double gaitAcceptedAt,gaitRollbackLogAt;
        float supportSpringGravity,rollbackSupportDeltaAcceleration;
        Vector3 rollbackSupportRoot;

        public ObruchnikGameAdapter bridge; public ObruchnikAuthoredLocomotion authored;
        public NavMeshAgent agent; public EnemyNavMeshAgent nativeNavigation;
        public EnemyVision vision; public EnemyStateInvestigate investigate;
        public EnemyStateSpawn spawn; public EnemyStateDespawn despawn;
        public EnemyParent parent; public LayerMask visionMask;
        const float PursuitSpeed = 6.8f;

        public bool fixtureMode;
        PhysicsMaterial walkingContact;
        PhysicsMaterial[] originalContacts;
        float[] originalContactOffsets;
        bool contactsOverride;
        NavMeshPath probe;
        double turnProbeAt;
        Vector3 turnProbePosition, turnProbeDirection;
        Quaternion turnProbeHeading;
        bool turnProbeClear;
        string turnProbeReason;
        Vector3[] oldBonePositions;
        Quaternion[] oldBoneRotations;
        Vector3 lastBody, goal;
        Quaternion holdRotation;
        bool goalValid, bound;
        double pollAt, roamAt, spawnUntil;
        MindState previous; float driveSpeed; bool pendingPivot;
        Transform visionMount; Vector3 visionOffset;
        double settleUntil,retryPoseAt,retryPathAt,bumpFootingUntil;
        double grabProvokedUntil; PlayerAvatar grabProvoker;
        double doorPushAt,doorProbeAt,doorRouteRefreshAt;
        bool doorRouteDirty;
        Rigidbody lastPushedDoor;
        HingeJoint lastPushedHinge;
        PhysGrabObject lastPushedGrab;
        double doorBrakeUntil;
        Vector3 pendingDamageDirection;
        double pendingDamageUntil;
        bool retryFlatPose;
        Vector3 turnStepEnd;double turnStepUntil;
        double detourUntil,detourAttemptAt;Vector3 detourEnd;
        Vector3 detourOrigin,detourBudgetOrigin;int detourAttempts;
        double retreatUntil,inspectUntil,retreatProbeAt;Vector3 retreatEnd;
        PlayerAvatar retreatTarget;
        bool retreatLane,holdingAttackRange;
        int lowCoverTarget;float? terrainSupport;int manualCandidate;
        double doorContactReportAt;
        GameObject turnGhostParent, turnGhost;
        Transform[] turnGhostBones;
        Vector3 foldedStepOrigin;double foldedStepUntil;bool foldedStepUsed;
        float? stairLift;double stairProbeAt,directProbeAt;
        Vector3 directOrigin,directGoal;
        Quaternion directRotation;
        bool directClear;
        Module previousRoamRoom;LevelPoint previousRoamPoint;
        Vector3 searchOrigin,searchHeading;double searchProbeAt;
        /// <summary>
        /// Derived from the timer rather than stored as a flag, so zeroing corridorUntil is all it
        /// takes to deactivate the corridor.
        /// </summary>
        internal bool BodyCorridorActive { get { return corridorUntil > 0; } }
        internal int BodyCorridorChoices { get; private set; }
        internal int BodyCorridorRejects { get; private set; }
        internal int BodyCorridorCoarseRejects { get; private set; }
        internal int BodyCorridorPreviewRejects { get; private set; }
        internal string BodyCorridorLastCandidateReject { get; private set; }
        internal float BodyCorridorProgress { get; private set; }
        internal Vector3 BodyCorridorDirection { get { return corridorDirection; } }
        internal string BodyCorridorEndReason { get; private set; }
        internal int BodyCorridorDeferredFrames { get; private set; }
        internal int BodyCorridorLiveAdmissionChecks { get; private set; }
        internal string BodyCorridorLastDeferredReason { get; private set; }

        // Only detour advances consume this one budget. A standing body cannot
        // admit a further offset beyond MaxDetourAttempts until it has moved
        // away from the counted decision point.
        internal int BodyCorridorBudgetAttempts { get { return detourAttempts; } }
        /// <summary>
        /// Below the cap this always allows an attempt. At the cap it allows one only after the
        /// body has left the budget origin. Example with 4 attempts used: 2.0 m away gives 4.0,
        /// which is not above 5.0625, so the result is false; 2.5 m away gives 6.25, so the result
        /// is true.
        /// </summary>
        bool CanAttemptDetour(Vector3 root) {
            if (detourAttempts >= MaxDetourAttempts) {
                // A genuine advance away from the counted decision point must
                // not inherit the old local budget.
                return Vector3.ProjectOnPlane(root - detourBudgetOrigin,
                    Vector3.up).sqrMagnitude > RecoveryRange * RecoveryRange;
            }
            return true;
        }
        /// <summary>
        /// Gives the horizontal distance left to corridorEnd. While rejoining it returns a fixed
        /// small value instead, so any caller's arrival test is effectively already met.
        /// </summary>
        float BodyCorridorRemaining(Vector3 root) {
            if (corridorRejoining)
                // Rejoin is an exact NavMesh endpoint; the old floor-row
                // remainder no longer applies.
                return 0.08f;
            return Vector3.ProjectOnPlane(corridorEnd - root, Vector3.up).magnitude;
        }
        /// <summary>
        /// Runs in three steps. First it clears a stale budget if the body has moved beyond
        /// RecoveryRange from the last origin. Then it checks the cap, and only then does it
        /// charge. Returns false without charging when the cap still holds.
        /// </summary>
        bool TryChargeDetourAttempt(Vector3 root) {
            if (detourAttempts > 0 &&
                Vector3.ProjectOnPlane(root - detourBudgetOrigin,
                    Vector3.up).sqrMagnitude > RecoveryRange * RecoveryRange)
                detourAttempts = 0;
            if (!CanAttemptDetour(root)) return false;
            // Post-increment, so this branch runs only on the first charge of a fresh budget. That
            // charge fixes the origin and clears the stance and route-advance flags.
            if (detourAttempts++ == 0) {
                detourBudgetOrigin = root;
                detourRouteAdvancePending = false;
                detourRecheckedStance = false;
                // Bracket exactly this decision: remember the step count and
                // where each sole sat relative to the body.
                detourInitialFootSteps = authored ? authored.BodyFootSteps : 0;
                // Sole positions are stored in body-local space so a later comparison ignores body
                // movement. A missing sole bone is stored as the zero vector.
                for (int leg = 0; leg < 4; leg++)
                    detourInitialSoles[leg] = soleBones[leg]
                        ? transform.InverseTransformPoint(soleBones[leg].position)
                        : Vector3.zero;
            }
            return true;
        }
        bool RecheckChangedDetourStance(Vector3 root) {
            // Runs at most once per budget, and only after the authored gait has taken more steps
            // than at the baseline.
            if (detourRecheckedStance || authored.BodyFootSteps <= detourInitialFootSteps)
                return false;
            float changedCenter;
            // A declined footfall must witness four soles, not merely differ from one.
            if (ProbeSoles(out changedCenter, 0.015f) != 4)
                return false;
            for (int leg = 0; leg < 4; leg++) {
                Transform sole = soleBones[leg];
                if (!sole)
                    continue;
                Vector3 now = transform.InverseTransformPoint(sole.position);
                // A sole that moved less than 0.12 m relative to the body does not count as a
                // changed stance, so the loop moves on to the next leg.
                if ((now - detourInitialSoles[leg]).sqrMagnitude < 0.12f * 0.12f)
                    continue;
                // One bounded continuation proves the recovered contact.
                detourRecheckedStance = true;
                // Leaves exactly one attempt no matter how many were used. For example, 4 used
                // becomes 3, so the next charge reaches the cap again.
                detourAttempts = MaxDetourAttempts - 1;
                if (ObruchnikDiagnostics.Enabled)
                    ObruchnikDiagnostics.Event(bridge,
                        "body-corridor-stance-rechecked",
                        new JObject {
                            ["leg"] = leg,
                            ["root"] = new JArray(root.x, root.y, root.z),
                        });
                return true;
            }
            return false;
        }
        /// <summary>
        /// EndBodyCorridor runs while corridorUntil is still set, because it returns early when the
        /// corridor is inactive. The timers are zeroed only after it has recorded memory and
        /// traced.
        /// </summary>
        void ResetBodyCorridor() {
            EndBodyProgress("corridor-reset");
            progressAttempts=progressAdmissionOrdinal=0;progressRepositionedLeg=-1;
            progressFollowUpUsed=progressHasTransient=false;
            progressTransientBlocker=null;
            EndBodyCorridor("corridor-reset");
            corridorPoseHeld = false;
            detourRouteAdvancePending = false;detourBacktrackUsed=false;detourBacktrackProbeAt=0;
            portalSideStepUsed = false;
            // Zeroing the timers here also covers a corridor that was never active. It clears the
            // hint and denial windows that EndBodyCorridor's early return would skip.
            corridorUntil = corridorProbeAt = corridorHintUntil = corridorDenialUntil = 0;
            corridorObstacle = null; BodyCorridorProgress = 0f;
        }
        void HintBodyCorridor(Collider obstacle, double now) {
            corridorObstacle = obstacle;
            // A hint stays fresh for one second after the contact that produced it.
            corridorHintUntil = now + 1.0;
        }
        void ObserveBodyCorridorDenial(string reason, Collider obstacle, double now) {
            // Ordinary body movement may require several fixed-step polls. Keep
            // the reason fresh while blocked.
            if (!authored.BodyFollowing || string.IsNullOrEmpty(reason)) return;
            if (obstacle) corridorObstacle = obstacle;
            // Each blocked poll pushes the window 0.5 s ahead. A null obstacle keeps whatever
            // blocker was already remembered.
            corridorDenialUntil = now + 0.5;
        }
        void TraceBodyCorridor(string phase, string reason = null) {
            if (!ObruchnikDiagnostics.Enabled) return;
            Vector3 root = transform.position;
            bool advancing = corridorAdvancing;
            // The projection is measured from where the current offset advance began, if one is
            // running, otherwise from the corridor root. The "start" field below still reports
            // corridorRoot.
            Vector3 start = corridorAdvancing ? corridorAdvanceOrigin : corridorRoot;
            ObruchnikDiagnostics.Event(bridge, "body-corridor", new JObject {
                ["choice"] = BodyCorridorChoices,
                ["phase"] = phase,
                ["reason"] = reason,
                ["blocked"] = Blocked,
                ["blockReason"] = BlockReason,
                ["bodyStepStage"] = DiagnosticBodyStepStage,
                ["bodyStepFailure"] = DiagnosticBodyStepFailure,
                ["root"] = new JArray(root.x, root.y, root.z),
                ["start"] = new JArray(corridorRoot.x, corridorRoot.y, corridorRoot.z),
                [
                    "end"
                ] = new JArray(corridorEnd.x, corridorEnd.y, corridorEnd.z),
                ["projection"] = Vector3.Dot(root - start, corridorDirection),
                ["advancingAlongOffset"] = advancing,
                ["rejoining"] = corridorRejoining,
                [
                    "rejoinProjection"
                ] = corridorRejoinCommand ? Vector3.Dot(root - corridorRejoinOrigin, corridorRejoinDirection) : 0f,
            });
        }
        /// <summary>
        /// Traces only on a change between holding and resuming while a corridor is active, so
        /// repeated polls with the same state add no events.
        /// </summary>
        void ObserveBodyCorridorPoseHold(bool held) {
            if (!BodyCorridorActive || held == corridorPoseHeld) return;
            corridorPoseHeld = held;
            TraceBodyCorridor(held ? "hold" : "resume");
        }
        void EndBodyCorridor(string reason) {
            if (!BodyCorridorActive) return;
            // Any foot cycle owned by an accepted route ends before this
            // adapter forgets the route.
            if (authored.BodyMovingFootOwns)
                authored.RequestBodyThreeSupportAbort(reason);
            // Only a rejoin onto the native route arms the route-advance watch that
            // ObserveRouteAdvanceAfterDetour later uses to refill the budget.
            if (reason == "rejoin-native-route") {
                detourRouteAdvancePending = true;
                detourRouteAdvanceOrigin = bridge.poses.body.position;
                detourRouteAdvanceDirection = corridorRejoinDirection;
            }
            // Any "offset-" reason, or a rejoin ended for any other reason, is remembered as
            // abandoned by the body. A plain completion is remembered as not abandoned.
            bool bodyAbandoned = reason.StartsWith("offset-", StringComparison.Ordinal) ||
                (corridorRejoining && reason != "rejoin-native-route");
            detourMemory.Remember(Time.timeAsDouble, Point(corridorAdvancing ? corridorAdvanceOrigin : corridorRoot),
                Point(corridorEnd), bodyAbandoned);
            corridorUntil = 0;
            corridorDenialUntil = 0;
            BodyCorridorEndReason = reason;
            corridorPoseHeld = false;
            TraceBodyCorridor("end", reason);
            // These flags are cleared after the trace, so the "end" event still shows whether the
            // corridor was advancing or rejoining.
            corridorAdvancing = corridorRejoining = corridorRejoinCommand = false;
            // corridorObstacle deliberately remains: it is a real blocker witness.
        }

        void ObserveRouteAdvanceAfterDetour(Vector3 root,Vector3 route,double now) {
            // Bails out unless a rejoin armed the watch, no corridor or progress task is running,
            // the detour window has passed, the body is driving, and the route's dot product with
            // the rejoin direction is at least 0.5.
            if(!detourRouteAdvancePending||BodyCorridorActive||progressTask!=0||
                now<detourUntil||driveSpeed<=0.01f||
                Vector3.Dot(route,detourRouteAdvanceDirection)<0.5f)return;
            float completed=Vector3.Dot(Vector3.ProjectOnPlane(
                root-detourRouteAdvanceOrigin,Vector3.up),detourRouteAdvanceDirection);
            float center;
            // Requires at least 0.6 m of horizontal progress along the rejoin direction, a
            // NavMesh-bound agent, and ProbeSoles reporting three or more soles.
            if(completed<0.6f||!agent.isOnNavMesh||
                ProbeSoles(out center,0.015f)<3)return;
            detourRouteAdvancePending=false;detourBacktrackUsed=false;
            int usedAttempts=detourAttempts;
            // The relief budget is per local obstacle context. Rearm only once
            // the native route actually advances, with a still-real three-support
            // stance (or better); an immediate stepping oscillation cannot refill it.
            detourAttempts=0;
            if (ObruchnikDiagnostics.Enabled)
                ObruchnikDiagnostics.Event(bridge, "body-corridor-rearmed",
                    new JObject {
                        ["nativeForward"]=completed,
                        ["usedAttempts"]=usedAttempts,
                    });
        }

        void RecordBodyCorridorRejoinCommand(Vector3 root, Vector3 direction) {
            // Records the rejoin origin and direction once per rejoin phase. Later calls are
            // ignored until EndBodyCorridor clears corridorRejoinCommand.
            if (!BodyCorridorActive || !corridorRejoining || corridorRejoinCommand) return;
            corridorRejoinCommand = true;
            corridorRejoinOrigin = root;
            corridorRejoinDirection = direction;
            TraceBodyCorridor("rejoin-command");
        }

        bool BodyCorridorCornerStillReachable(Vector3 corner) {
            // A corner within 0.6 m of the stored one is treated as the same corner and accepted
            // without any NavMesh queries.
            if ((corner - corridorCorner).sqrMagnitude <= 0.6f * 0.6f) return true;
            // Otherwise the corridor end must snap onto the NavMesh within 0.15 m, and from there
            // reach the new corner. Only then does the stored corner move.
            if (!NavPoint(corridorEnd, out Vector3 from) ||
                (from - corridorEnd).sqrMagnitude > 0.15f * 0.15f ||
                !NavPoint(corner, out Vector3 target) ||
                !BodyLaneReconnects(from, target)) return false;
            corridorCorner = corner;
            return true;
        }

        bool BodyLaneReconnects(Vector3 from, Vector3 corner) {
            // A clear straight NavMesh raycast is enough. When the raycast hits an edge, a
            // complete computed path is required instead, and a partial or invalid path fails.
            if (!NavMesh.Raycast(from, corner, out _, Query)) return true;
            // Require a real complete path to the exact lane endpoint.
            if (corridorReconnectPath == null) corridorReconnectPath = new NavMeshPath();
            return NavMesh.CalculatePath(from, corner, Query, corridorReconnectPath) &&
                corridorReconnectPath.status == NavMeshPathStatus.PathComplete;
        }

        bool BodyLaneStaysCentered(Vector3 root, Vector3 end) {
            // Passes when no passage centering applies. Otherwise the lane end's sideways offset
            // from the passage center may not exceed max(0.07, current distance to center +
            // 0.002). For example, a body 0.1 m off center allows the end at most 0.102 m off.
            if (!authored.TryPassageCentering(root, out Vector3 toCenter)) return true;
            Vector3 right = Vector3.Cross(Vector3.up, authored.PassageAxis);
            float distance = toCenter.magnitude;
            return Mathf.Abs(Vector3.Dot(authored.PassageCenter - end, right)) <=
                Mathf.Max(0.07f, distance + 0.002f);
        }

        Vector3 BodyObstacleTangent(Vector3 root, Vector3 route) {
            return BodyObstacleTangent(root, route, corridorObstacle);
        }

        Vector3 BodyObstacleTangent(Vector3 root, Vector3 route, Collider obstacle) {
            // A dynamic (rigidbody-attached) piece is never a terrain obstacle.
            if (!authored.StablePassageObstacle(obstacle) ||
                obstacle.attachedRigidbody) return Vector3.zero;
            // Works on the collider's world bounds. The nearest point is taken at the bounds'
            // center height so that only the horizontal offset matters.
            Bounds bounds = obstacle.bounds;
            Vector3 nearest = bounds.ClosestPoint(
                new Vector3(root.x, bounds.center.y, root.z));
            Vector3 outward = Vector3.ProjectOnPlane(root - nearest, Vector3.up);
            // Within 0.1 m of the bounds, or inside them, the face direction is ambiguous, so no
            // tangent is given.
            if (outward.sqrMagnitude < 0.10f * 0.10f) return Vector3.zero;
            // Snaps the outward direction to the dominant world axis and strips that axis from the
            // route, which leaves motion along the face. Example: outward (0.5,0,0.1) picks x.
            // Route (-0.6,0,0.8) then gives tangent (0,0,1). Its dot with the route is 0.8, above
            // 0.55, and outward·route is -0.22, below -0.02, so the tangent is returned.
            Vector3 outwardAxis = Mathf.Abs(outward.x) > Mathf.Abs(outward.z)
                ? Vector3.right : Vector3.forward;
            Vector3 along = Vector3.ProjectOnPlane(route, outwardAxis);
            Vector3 tangent = along.normalized;
            return Vector3.Dot(tangent, route) > 0.55f &&
                Vector3.Dot(outward, route) < -0.02f ? tangent : Vector3.zero;
        }

        bool TryAdvanceAlongBodyOffset(Vector3 root, double now, out Vector3 direction) {
            direction = corridorRoute;
            // An advance is accepted only after the later route node still has
            // a continuous NavMesh reconnection from the capsule's new position.
            if (Vector3.Dot(corridorCorner - root, corridorRoute) < 0.25f)
                return false;
            if (!NavPoint(corridorCorner, out Vector3 remaining)) return false;
            // The lane and preview checks below can overwrite these diagnostic and guard fields.
            // The finally block restores them whether a candidate is armed or not.
            string reason = BlockReason; Collider blocker = DiagnosticCapsuleObstacle;
            var guard = bridge.poses.walker.guard;
            Collider guardBlocker = guard.BlockingCollider;
            try {
                // Deterministically scan the inward band between the capsule and
                // perpendicular face.
                Vector3 preferred = Vector3.Cross(Vector3.up, corridorRoute);
                // Chooses the sideways offset pointing away from the obstacle's bounds center, or
                // away from the corridor root when no obstacle is known.
                if (Vector3.Dot((corridorObstacle ? root - corridorObstacle.bounds.center : root - corridorRoot), preferred) < 0f)
                    preferred = -preferred;
                // There is no bypass behind or beside the lane end: only a concave
                // pocket currently jutting forward.
                bool noReverseBypass = Vector3.Dot(root - corridorRoot, corridorRoute) < 0f;
                // A front contact gives the obstacle tangent.
                Vector3 outwardTangent = noReverseBypass ?
                    Vector3.zero : BodyObstacleTangent(root, corridorRoute);
                // Bands are tried in order: -1 is the obstacle tangent, 0 the plain route, 1 the
                // route plus 0.75 sideways, and 2 the route plus 2 sideways. Being behind the
                // corridor root skips straight to band 1, and a missing tangent starts at band 0.
                int firstBand = noReverseBypass ? 1 :
                    outwardTangent.sqrMagnitude > 0.5f ? -1 : 0;
                for (int band = firstBand; band < 3; band++) {
                    direction = band < 0 ? outwardTangent :
                        (corridorRoute + preferred * (band == 2 ? 2f : band * 0.75f)).normalized;
                    // Straight and tangent candidates probe 0.54 m ahead. Bent candidates probe
                    // only 0.36 m.
                    float add = band <= 0 ? 0.54f : 0.36f;
                    if (!BodyLaneStaysCentered(root, root + direction * add)) continue;
                    if (!detourMemory.Allows(now, Point(root), Point(root + direction * add))) continue;
                    // A front bend can pass a NavMesh proof yet retain a
                    // centimetre-scale support lip above the wall contact.
                    // Synchronously reprove it before arming the step.
                    if (!TryLevelCapsuleLane(root, direction, add, out Vector3 end,
                        true, true, null)) continue;
                    // A candidate must pass every check in turn. Its end must snap to NavMesh
                    // within 0.15 m and reconnect to the remaining corner, and the tilted pose
                    // preview must also accept it.
                    bool verified = NavPoint(end, out Vector3 target) &&
                        (target - end).sqrMagnitude <= 0.15f * 0.15f &&
                        BodyLaneReconnects(target, remaining) &&
                        PreviewBodyCorridorStep(direction, WithActualBodyTilt(corridorHeading),
                            out string previewReason, 0.06f);
                    if (!verified) continue;
                    // The segment being replaced is remembered as not abandoned before corridorEnd
                    // is overwritten with the new offset end.
                    detourMemory.Remember(now, Point(corridorRoot), Point(corridorEnd), false);
                    corridorAdvanceOrigin = root;
                    corridorEnd = end;
                    corridorDirection = direction;
                    // Each accepted advance gets its own 1.5 s window and a fresh progress
                    // measure, started from the current root.
                    corridorUntil = now + 1.5;
                    corridorAdvancing = true;
                    BodyCorridorProgress = 0;corridorProgress.Begin(now,1.5);TraceBodyCorridor("offset-advance-start");
                    return true;
                }
                return false;
            } finally {
                BlockReason = reason;DiagnosticCapsuleObstacle = blocker;guard.BlockingCollider=guardBlocker;
            }
        }
    }
}
