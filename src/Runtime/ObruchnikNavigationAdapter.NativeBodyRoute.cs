/*
 * Drives the body one frame along the native NavMesh route, then records collision contacts for
 * the capsule gait. DriveNativeBodyRoute first picks a heading from the route, the agent's desired
 * velocity, a linked passage line, or whichever of body progress, detour or body corridor holds
 * ownership. It then sets a speed and turn and checks them against the capsule, door, support and
 * momentum gates. It passes the result to the authored locomotion, which can refuse the step, and
 * then walks a fixed ladder of smaller fallbacks. If a block remains, it stops the agent and motor
 * and may offer the refused step to landing-advance and body-progress handling; otherwise it
 * places the native follow target one step ahead. Blocked, BlockReason, driveSpeed, holdRotation
 * and the yaw-deferral and core-turn fields carry over between calls, and
 * ObserveCapsuleRouteContact stamps the contact it stores with the fixed-step time.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using REPOLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikNavigationAdapter : MonoBehaviour
    {
        /// <summary>
        /// Route is the offset from root to the next native corner, so nativeGoal is root + route;
        /// destination is the final goal, used for distance, height and pursuit checks. Every exit
        /// path either poses the body or hands off to the door strike, and every blocked exit stops
        /// the motor.
        /// </summary>
        void DriveNativeBodyRoute(
            Vector3 root,
            Vector3 destination,
            Vector3 route,
            bool fast,
            bool directPursuit,
            float dt,
            double now)
        {
            // Diagnostics and block state are reset at the start of each call, so they only ever
            // describe this frame's outcome.
            DiagnosticBodyStepStage = "not-attempted";
            DiagnosticBodyStepFailure = null;
            DiagnosticYawDeferred = DiagnosticCombinedPlayerDenial = false;
            DiagnosticTurnOnlyFailure = DiagnosticTranslationOnlyFailure = null;
            Blocked = false;
            BlockReason = null;
            // Horizontal distance only; height differences are handled separately in the pursuit
            // check.
            float distance = Vector3.ProjectOnPlane(destination - root, Vector3.up).magnitude;

            // A route shorter than about 3 cm (0.001 squared) or a goal within 0.35 m ends
            // following: ownership ends, the agent stops and following is planned at zero speed.
            if (route.sqrMagnitude < 0.001f || distance < 0.35f)
            {
                // A partial path that still has the goal more than 0.35 m away probes 1.6 m toward
                // it for a door before stopping.
                if (agent.pathStatus == NavMeshPathStatus.PathPartial && distance >= 0.35f) ProbeDoorAhead(root, destination - root, 1.6f, true);
                EndBodyCorridor("native-route-ended");
                EndBodyProgress("native-route-ended");
                bodyYawDeferralUntil = 0;
                agent.isStopped = true;
                driveSpeed = 0f;
                authored.PlanBodyFollowing(dt, 0f);
                StopMotor();
                Pose(dt);
                return;
            }

            // The goal is taken before normalizing, because from the next line on route is a unit
            // direction.
            Vector3 nativeGoal = root + route;
            route.Normalize();
            ObserveRouteAdvanceAfterDetour(root, route, now);
            // The agent's desired velocity is used only when it is above 0.2 m/s (0.04 squared)
            // and within about 53 degrees of the route (dot above 0.6); otherwise the raw route
            // direction is used.
            Vector3 nativeHeading = Vector3.ProjectOnPlane(agent.desiredVelocity, Vector3.up);
            Vector3 body = nativeHeading.sqrMagnitude > 0.04f && Vector3.Dot(nativeHeading.normalized, route) > 0.6f
                ? nativeHeading.normalized : route;
            // Probe length grows with the square of speed, with a floor of 0.5 m: at 3 m/s it is
            // 9/24 + 0.2 = 0.575 m, and at 2 m/s it is 0.367, which becomes 0.5.
            float probeLength = Mathf.Max(0.5f, ActualSpeed * ActualSpeed / 24f + 0.2f);
            // Outside compact mode, a leaf that blocks the skin lane for at least 1 m triggers a
            // fold beside it, plus a corridor hint, but only when no approach jamb could be
            // measured.
            if (!authored.CompactMode && !SkinLaneClear(body, Mathf.Max(1f, probeLength), out Collider holdingLeaf))
            {
                if (!authored.TryMeasureApproachJamb(body, nativeGoal - root, holdingLeaf) && authored.FoldBesideObstacle(holdingLeaf))
                    HintBodyCorridor(holdingLeaf, now);
            }
            bool widePassageGait = authored.WidePassageGait;
            // Narrow mode without the wide passage gait is pinned to 1.3; otherwise the pursuit or
            // walk speed is used.
            float speed = authored.NarrowMode && !widePassageGait ? 1.3f : fast ? PursuitSpeed : walkSpeed;
            // Wide-gait caps: the base is 1.5, or 1.58 while finishing a measured jamb approach,
            // or 2.2 between passage frames. Passages narrower than 2.4 use that base when stride
            // speed is limited and 2.8 otherwise; wider ones use 3.2. A 2.0 m passage, limited,
            // between frames, gives 2.2.
            if (widePassageGait)
            {
                float start = authored.FinishingMeasuredJambApproach ? 1.58f : 1.5f;
                if (authored.BetweenPassageFrames) start = 2.2f;
                float limit = authored.PassageWidth < 2.4f
                    ? authored.LimitPassageStrideSpeed ? start : 2.8f : 3.2f;
                speed = Mathf.Min(speed, limit);
            }
            float nativeSpeed = speed;
            // Direct pursuit slows near a visible target on roughly the same level (within 0.35 m
            // height, within 2.15 m) as long as no detour window is active.
            if (directPursuit && !authored.NarrowMode && now >= detourUntil
                && Mind.TargetVisible && Mathf.Abs(destination.y - root.y) < 0.35f && distance < 2.15f)
            {
                // Speed ramps down to zero at the standing reach: it is 3.5 times the distance
                // beyond StandOff, clamped at 0. The attack range is held from 1.55 m inward.
                nativeSpeed = Mathf.Min(nativeSpeed, Mathf.Max(0f, (distance - ObruchnikStandingReach.StandOff) * 3.5f));
                holdingAttackRange = distance <= 1.5500001f;
            }

            // A linked frame line is used when the passage direction is within about 20 degrees of
            // the axis (dot above 0.94), and a point 0.12 m ahead lies within 0.08 m of the
            // NavMesh (0.0064 squared) with a NavMesh raycast to it unobstructed. It then replaces
            // the heading and ends progress and corridor ownership.
            bool fitsLinkedFrameLine = false;
            if (authored.FollowsLinkedPassage(destination) && !authored.FurnitureFold)
            {
                Vector3 passageLine = authored.PassageDirection(body);
                Vector3 linePoint = root + passageLine * 0.12f;
                fitsLinkedFrameLine = Vector3.Dot(passageLine, authored.PassageAxis) > 0.94f
                    && NavPoint(linePoint, out Vector3 lineNav)
                    && (linePoint - lineNav).sqrMagnitude < 0.0064f
                    && !NavMesh.Raycast(agent.nextPosition, lineNav, out _, Query);
                if (fitsLinkedFrameLine)
                {
                    body = passageLine;
                    EndBodyProgress("linked-frame-line");
                    EndBodyCorridor("linked-frame-line");
                }
            }
            Vector3 progressDirection = Vector3.zero;
            Quaternion progressRotation = Quaternion.identity;
            // Ownership is exclusive and checked in order: body progress first, then detour (only
            // without progress and while no moving foot owns), then the corridor (only without
            // either). The linked frame line suppresses all three.
            bool progressHeld = !fitsLinkedFrameLine && SelectBodyProgress(
                root, nativeGoal, route, now, out progressDirection, out progressRotation);
            // The first frame of held progress is the one where it is held but not yet advancing;
            // later in the method that frame holds still instead of moving.
            bool beginProgress = progressHeld && !progressAdvancing;
            Vector3 detourDirection = Vector3.zero;
            bool detourActive = !fitsLinkedFrameLine && !authored.BodyMovingFootOwns && !progressHeld
                && TryFollowDetour(root, now, out detourDirection, authored.NarrowMode);
            if (detourActive) body = detourDirection;
            Vector3 straightOwnerDirection = Vector3.zero;
            Quaternion straightOwnerRotation = Quaternion.identity;
            bool straightOwnerHeld = !fitsLinkedFrameLine && !progressHeld && !detourActive
                && TryBodyCorridor(root, nativeGoal, route, now, out straightOwnerDirection, out straightOwnerRotation);
            bool straightOwnerRejoining = straightOwnerHeld && corridorRejoining;
            if (straightOwnerHeld) body = straightOwnerDirection;
            if (progressHeld) body = progressDirection;
            // Precedence here is: frame line, OR the whole && chain. Folding needs narrow mode, no
            // owner, no furniture fold, and either a route within about 75 degrees of the passage
            // axis (dot above 0.25) or an active wide-gait stride cycle.
            bool folding = fitsLinkedFrameLine || !progressHeld && !straightOwnerHeld && !detourActive
                && authored.NarrowMode && !authored.FurnitureFold
                && (Vector3.Dot(route, authored.PassageAxis) > 0.25f
                    || widePassageGait && authored.StrideCycleActive);
            // Folding without the frame line repeats the 0.12 m NavMesh test on the passage
            // direction; if that test fails, folding is dropped and the heading stays as it was.
            if (folding && !fitsLinkedFrameLine)
            {
                Vector3 turnDirection = authored.PassageDirection(body);
                Vector3 turnPoint = root + turnDirection * 0.12f;
                if (NavPoint(turnPoint, out Vector3 turnNav) && (turnPoint - turnNav).sqrMagnitude < 0.0064f
                    && !NavMesh.Raycast(agent.nextPosition, turnNav, out _, Query)) body = turnDirection;
                else folding = false;
            }
            // The fold is narrow only when the heading is within about 16 degrees of the axis (dot
            // above 0.96) and the current facing is already within 6 degrees of it.
            bool foldNarrow = folding && Vector3.Dot(body, authored.PassageAxis) > 0.96f
                && Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), authored.PassageAxis) < 6f;
            // Fast travel in a narrow fold outside the wide gait is set to 1.8 instead of the
            // pursuit speed.
            if (fast && foldNarrow && !widePassageGait) nativeSpeed = 1.8f;

            bool doorMustYield = false;
            MindState yieldGait = Mind.State;
            bool doorYieldGait = yieldGait == MindState.Chase || yieldGait == MindState.Search;
            // Only Chase and Search yield to doors. The body must yield when the last pushed door
            // is still in its brake window, lies more than 0.3 m ahead along the heading, is still
            // opened less than its approach angle, and is reported as working for that door's
            // instance id.
            if (foldNarrow && doorYieldGait)
            {
                ProbeDoorAhead(root, body, 2f, true, true);
                doorMustYield = lastPushedDoor && lastPushedHinge && now < doorBrakeUntil
                    && Vector3.Dot(lastPushedDoor.position - root, body) > 0.3f
                    && Mathf.Abs(lastPushedHinge.angle) < ObruchnikDoorPush.ApproachAngle(lastPushedHinge)
                    && doorProgress.Working(lastPushedDoor.GetInstanceID(), now);
            }
            // Capsule clearance never probes past the goal, the progress goal, or the corridor
            // end, so obstacles beyond the current target don't block it.
            float clearance = Mathf.Min(probeLength, distance);
            if (progressHeld) clearance = Mathf.Min(clearance, Vector3.Distance(root, progressGoal));
            if (straightOwnerHeld) clearance = Mathf.Min(clearance,
                BodyCorridorRemaining(root));
            bool clear = CapsuleCorridorClear(body, clearance, out Collider blocker);
            // A blocked capsule tries a door push first. Progress or corridor ownership then ends;
            // otherwise a pursuit detour, once its attempt time has come, can take over the
            // heading and count as clear.
            if (!clear)
            {
                TryPushDoor(blocker, route, false);
                if (progressHeld) EndBodyProgress("offset-capsule-blocked");
                else if (straightOwnerHeld) EndBodyCorridor("offset-capsule-blocked");
                else if (!fitsLinkedFrameLine && !authored.BodyMovingFootOwns && now >= detourAttemptAt
                    && TryPursuitDetour(root, route, blocker, now, out detourDirection, authored.NarrowMode))
                {
                    body = detourDirection;
                    detourActive = clear = true;
                    folding = false;
                }
            }

            // An active door strike takes over before any agent or follow overrides are written
            // this frame.
            if (bridge.combat && bridge.combat.DoorStrikeActive)
            {
                HoldDoorStrikeSupport();
                return;
            }
            // Any owner cancels the attack-range hold. Corridor and progress run at
            // BodyCorridorSpeed, while a detour uses the base speed, without the pursuit ramp or
            // the 1.8 narrow-fold pin.
            if (detourActive || straightOwnerHeld || progressHeld)
            {
                holdingAttackRange = false;
                nativeSpeed = straightOwnerHeld || progressHeld ? BodyCorridorSpeed : speed;
            }

            authored.UpdateBodyFootBlocker(body);
            agent.speed = nativeSpeed;
            // The same speed is written to the agent, the native navigation and the native body
            // follow, so they don't drift apart.
            nativeNavigation.OverrideAgent(nativeSpeed, 16f, 0.2f);
            bridge.nativeBody.OverrideFollowPosition(0.2f, nativeSpeed, 30f);
            bridge.nativeBody.OverrideFollowRotation(0.2f, 15f);
            // While folding, the body faces the passage axis rather than its travel direction.
            Vector3 faceDirection = folding ? authored.PassageAxis : body;
            // A core-turn facing set by the furniture lowering recovery below is kept for its 0.22
            // s window, but only while it stays within about 57 degrees of the route (dot above
            // 0.55).
            if (now < bodyCoreTurnUntil && authored.FurnitureFold && !straightOwnerHeld && !detourActive && !progressHeld
                && Vector3.Dot(bodyCoreTurnFacing, route) > 0.55f)
            {
                faceDirection = bodyCoreTurnFacing;
            }
            // Progress and non-rejoining corridor supply full rotations; otherwise the yaw alone
            // turns toward the facing at 120 degrees per second, with pitch and roll dropped.
            Quaternion desired = progressHeld ? progressRotation
                : straightOwnerHeld && !straightOwnerRejoining ? straightOwnerRotation
                    : Quaternion.RotateTowards(Quaternion.Euler(0f, transform.eulerAngles.y, 0f),
                        Quaternion.LookRotation(faceDirection), dt * 120f);
            // In narrow mode the actual body tilt is put back onto yaw-only rotations, so the step
            // check does not see a tilt change.
            if (authored.NarrowMode && (!straightOwnerHeld || straightOwnerRejoining) && !progressHeld)
                desired = WithActualBodyTilt(desired);
            bool yawDeferralEligible = authored.Initialized && authored.BodyFollowing && authored.NarrowMode && !straightOwnerHeld && !detourActive && !progressHeld;
            // A yaw deferral lapses when eligibility is lost, time runs out, the furniture-fold
            // state differs from when it started, or the native goal moves more than 0.6 m (0.36
            // squared) from the recorded corner.
            if (bodyYawDeferralUntil > 0
                && (!yawDeferralEligible || now >= bodyYawDeferralUntil
                    || bodyYawDeferralFurniture != authored.FurnitureFold
                    || (nativeGoal - bodyYawDeferralCorner).sqrMagnitude > 0.36f))
                bodyYawDeferralUntil = 0;
            // During the deferral the current rotation is kept, so translation-only progress is
            // not undone by an immediate turn.
            if (bodyYawDeferralUntil > 0)
            {
                desired = transform.rotation;
                DiagnosticYawDeferred = true;
            }
            // Narrow mode skips the moving turn check. A refused turn falls back to the current
            // yaw with tilt removed, not to the full current rotation.
            bool turnCleared = authored.NarrowMode || MovingTurnClear(desired, out string failedStage);
            if (!turnCleared)
            {
                desired = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            }

            // Throttle is 1 up to 45 degrees of heading error and 0 at 95 degrees, easing in
            // between: at 70 degrees InverseLerp gives 0.5 and SmoothStep gives 0.5. Progress and
            // non-rejoining corridor always get full throttle.
            float currentHeading = Vector3.Angle(Vector3.ProjectOnPlane(transform.forward, Vector3.up), faceDirection);
            float throttle = progressHeld
                || straightOwnerHeld && !straightOwnerRejoining ? 1f : Mathf.SmoothStep(1f, 0f, Mathf.InverseLerp(45f, 95f, currentHeading));
            float desiredSpeed = clear ? nativeSpeed * throttle : 0f;
            // Braking (24) is faster than speeding up (16): from rest at dt 0.02 the step speed
            // reaches 0.32 m/s.
            float acceleration = desiredSpeed < driveSpeed ? 24f : 16f;
            float stepSpeed = Mathf.MoveTowards(driveSpeed, desiredSpeed, dt * acceleration);

            // Yielding to a door clears horizontal velocity and spin but keeps vertical velocity,
            // so gravity still acts.
            if (doorMustYield)
            {
                desiredSpeed = stepSpeed = 0f;
                desired = transform.rotation;
                Rigidbody doorBody = bridge.poses.body;
                doorBody.velocity = new Vector3(0f, doorBody.velocity.y, 0f);
                doorBody.angularVelocity = Vector3.zero;
            }
            // Step speed is capped so one frame cannot overshoot the progress goal or corridor
            // end: a goal 0.05 m away at dt 0.02 caps it at 2.5 m/s. The 0.001 floor avoids
            // division by zero.
            if (progressHeld) stepSpeed = Mathf.Min(stepSpeed,
                Vector3.Distance(root, progressGoal) / Mathf.Max(0.001f, dt));
            if (straightOwnerHeld && !straightOwnerRejoining) stepSpeed = Mathf.Min(stepSpeed,
                BodyCorridorRemaining(root) / Mathf.Max(0.001f, dt));
            // Three-support advancing moves at most 1.5 cm per frame, whatever dt is.
            if (authored.BodyThreeSupportAdvancing) stepSpeed = Mathf.Min(stepSpeed, 0.015f / Mathf.Max(0.001f, dt));
            if (authored.BodyFootRepairHolding || authored.BodyFootBlockerHolding)
            {
                desiredSpeed = stepSpeed = 0f;
                desired = transform.rotation;
            }

            // A moving foot is admitted only on a clear capsule with no progress or detour, and
            // with a corridor only when it is a straight lane owner: advancing, not rejoining, and
            // heading within about 37 degrees of forward.
            authored.SetLandingAdvanceRoute(route, nativeGoal);
            bool straightLaneOwner = straightOwnerHeld && !straightOwnerRejoining
                && corridorAdvancing && Vector3.Dot(body, base.transform.forward) > 0.8f;
            authored.SetMovingFootAdmission(clear && !progressHeld && !detourActive
                && (!straightOwnerHeld || straightLaneOwner));
            authored.SetBodyFootPlan(body * stepSpeed * dt, desired);
            authored.PlanBodyFollowing(dt, nativeSpeed);

            // Pose runs before the door-yield exit, so a yielding frame still poses.
            Pose(dt);
            if (doorMustYield)
            {
                holdRotation = transform.rotation;
                driveSpeed = 0f;
                agent.isStopped = true;
                StopMotor();
                return;
            }

            // If the passage support plan gates the step, a blocker is pushed along the passage
            // axis and all motion stops; vertical velocity is kept.
            bool supportAdvancing = !Blocked && foldNarrow && clear && stepSpeed > 0.01f;
            if (authored.UpdatePassageSupportPlan(
                body * stepSpeed * dt,
                desired,
                stepSpeed,
                supportAdvancing,
                out Collider passageBlocker))
            {
                if (passageBlocker) TryPushDoor(passageBlocker, authored.PassageAxis, true, true, true);
                holdRotation = transform.rotation;
                driveSpeed = 0f;
                agent.isStopped = true;
                Rigidbody gateBody = bridge.poses.body;
                gateBody.velocity = new Vector3(0f, gateBody.velocity.y, 0f);
                gateBody.angularVelocity = Vector3.zero;
                StopMotor();
                return;
            }
            // Timed rear advancing replaces the heading and speed with the carry command and keeps
            // the rotation. A near-zero carry falls back to the axis at zero speed.
            if (authored.TimedRearAdvancing)
            {
                Vector3 carry = authored.PassageCarryCommand(stepSpeed, dt);
                desired = transform.rotation;
                body = carry.sqrMagnitude > 1e-8f ? carry.normalized : authored.PassageAxis;
                stepSpeed = carry.magnitude / Mathf.Max(0.001f, dt);
            }
            bool footBlockerHeld = authored.BodyFootBlockerHolding || authored.BodyFootRepairHolding;
            if (straightOwnerHeld) ObserveBodyCorridorPoseHold(footBlockerHeld);
            // Foot-blocker holds, and the first frame of body progress on a clear capsule, freeze
            // both translation and rotation this frame.
            if (footBlockerHeld || beginProgress && clear)
            {
                desiredSpeed = stepSpeed = 0f;
                desired = transform.rotation;
                holdRotation = desired;
                Rigidbody holdBody = bridge.poses.body;
                holdBody.velocity = new Vector3(0f, holdBody.velocity.y, 0f);
                holdBody.angularVelocity = Vector3.zero;
            }
            // Snapshot of Blocked taken before the step checks; the retarget and several fallbacks
            // below only run when it is false.
            bool wasBlocked = Blocked;
            bool translationFallback = false;
            bool turnFallback = false;
            Vector3 bodyApprovedTranslation = Vector3.zero;
            Quaternion bodyApprovedRotation = transform.rotation;
            string bodyFallbackRejectedStage = null;
            string bodyFallbackRejectedFailure = null;
            Collider bodyFallbackRejectedCollider = null;
            bool capsuleRouteContactSeen = false;
            ObruchnikAuthoredLocomotion.BodySupportRetarget bodySupportRetarget = default;
            // Retained feet are reconciled in place first, with zero motion, before any step is
            // tried.
            if (!wasBlocked) authored.ReconcileRetainedBodyFeet(Vector3.zero, transform.rotation, false, out _);
            if (authored.BodyFollowing)
            {
                Vector3 command = body * stepSpeed * dt;
                string failure = null;
                bool bodyLedStep = false;
                // A body-led step is tried only when the body is nearly still (under 0.45 m/s) and
                // already within 0.8 degrees of the desired rotation. Neither progress nor a
                // moving foot may own the step.
                if (clear && !progressHeld && !authored.BodyMovingFootOwns && stepSpeed > 0.01f
                    && ActualSpeed < 0.45f
                    && Quaternion.Angle(transform.rotation, desired) < 0.8f)
                {
                    // The command is clamped to 1 cm at the current rotation; on success the speed
                    // is derived from it, so at dt 0.02 a full 1 cm is 0.5 m/s.
                    Vector3 depositedCommand = Vector3.ClampMagnitude(command, 0.01f);
                    Quaternion settledRotation = transform.rotation;
                    bodyLedStep = authored.TryBodyLedSupportedStep(
                        depositedCommand, settledRotation, out bodySupportRetarget);
                    if (bodyLedStep)
                    {
                        command = depositedCommand;
                        stepSpeed = depositedCommand.magnitude / dt;
                        desired = settledRotation;
                        if (wasBlocked) authored.ObserveBodyFootDenial(
                            command, desired, body, authored.LastFailure,
                            bridge.poses.walker.guard.BlockingCollider);
                    }
                }
                // A body-led step was already accepted by its own check, so the ordinary step
                // check runs only without one.
                bool bodyStepClear = bodyLedStep
                    || authored.BodyStepClear(command, desired, out failure);
                DiagnosticBodyStepStage = bodyLedStep ? "body-led" : authored.LastBodyStepStage;
                DiagnosticBodyStepFailure = bodyStepClear ? null : failure;
                // The Combined* values hold the stage, collider and rotation that get reported if
                // every fallback fails; they switch to the translation-only attempt once that
                // attempt has been tried.
                if (!bodyStepClear)
                {
                    Collider combinedCollider = bridge.poses.walker.guard.BlockingCollider;
                    Quaternion combinedRotation = desired;
                    string combinedStage = DiagnosticBodyStepStage;
                    DiagnosticCombinedPlayerDenial = ObruchnikDamageBoundary.Player(combinedCollider);
                    // A support retarget is tried first, and only when the capsule is clear and
                    // the body was not already blocked.
                    if (clear && !wasBlocked && authored.TryBodySupportRetarget(
                        command, desired, failure, out bodySupportRetarget))
                    {
                        bodyStepClear = true;
                    }
                    else if (!bodyStepClear && DiagnosticBodyStepStage != "current"
                        && command.sqrMagnitude > 0.000001f)
                    {
                        // The later fallbacks need a stage other than "current" and a command over
                        // 1 mm. Translation-only keeps the current rotation and gives up the turn.
                        Quaternion currentRotation = transform.rotation;
                        if (clear && Quaternion.Angle(currentRotation, desired) > 0.05f)
                        {
                            if (authored.BodyStepClear(command, currentRotation, out string translationFailure))
                            {
                                desired = currentRotation;
                                bodyStepClear = translationFallback = true;
                            }
                            else
                            {
                                // After a failed translation-only attempt, its stage, collider and
                                // rotation become the ones reported, and one more retarget is
                                // tried at the current rotation.
                                DiagnosticTranslationOnlyFailure = authored.LastBodyStepStage + ":" + translationFailure;
                                failure = translationFailure;
                                combinedStage = authored.LastBodyStepStage;
                                combinedCollider = bridge.poses.walker.guard.BlockingCollider;
                                combinedRotation = currentRotation;
                                if (!wasBlocked && authored.TryBodySupportRetarget(
                                    command, currentRotation, translationFailure, out bodySupportRetarget))
                                {
                                    desired = currentRotation;
                                    bodyStepClear = translationFallback = true;
                                }
                            }
                        }
                        // A half stride at the desired rotation is tried for three-support or
                        // carry refusals, while progress is advancing on three supports or a
                        // moving foot swings. Commands must exceed 4 mm (0.000016 squared).
                        bool turnOnlySupportStride = !bodyStepClear && clear && !wasBlocked
                            && (progressHeld && authored.BodyThreeSupportAdvancing
                                || authored.BodyMovingFootSwinging);
                        if (turnOnlySupportStride && (combinedStage == "three-support" || combinedStage == "carry")
                            && command.sqrMagnitude > 0.000016f)
                        {
                            Vector3 halfStride = command * 0.5f;
                            if (authored.BodyStepClear(halfStride, desired, out _))
                            {
                                command = halfStride;
                                stepSpeed *= 0.5f;
                                bodyStepClear = true;
                                BodyRecoveryStrideFallbacks++;
                            }
                        }
                        // In narrow mode without progress or three-support ownership, an anchored
                        // or carry refusal tries a half stride at the current rotation.
                        bool stationaryNarrowShortening = !bodyStepClear && clear && !wasBlocked
                            && !progressHeld && !authored.BodyThreeSupportOwns
                            && authored.NarrowMode;
                        if (stationaryNarrowShortening
                            && (combinedStage == "anchored" || combinedStage == "carry")
                            && command.sqrMagnitude > 0.000016f)
                        {
                            Vector3 halfStride = command * 0.5f;
                            if (authored.BodyStepClear(halfStride, currentRotation, out _))
                            {
                                command = halfStride;
                                stepSpeed *= 0.5f;
                                desired = currentRotation;
                                bodyStepClear = translationFallback = true;
                            }
                        }
                        // As a last small correction, an anchored refusal in unowned narrow travel
                        // tries a half stride with a slight yaw, left first and then right. Each
                        // candidate must stay within 12 degrees of the facing.
                        if (!bodyStepClear && clear && !wasBlocked && !progressHeld && !straightOwnerHeld
                            && !foldNarrow && !authored.BodyThreeSupportOwns && authored.NarrowMode
                            && combinedStage == "anchored" && command.sqrMagnitude > 0.000016f)
                        {
                            // The yaw nudge is 90 degrees per second, capped at 1.5 degrees: at dt
                            // 0.01 it is 0.9 degrees.
                            float turnStep = Mathf.Min(1.5f, dt * 90f);
                            for (int turnSign = -1; turnSign <= 1; turnSign += 2)
                            {
                                Quaternion candidate =
                                    Quaternion.AngleAxis(turnSign * turnStep, Vector3.up) * currentRotation;
                                if (Vector3.Angle(candidate * Vector3.forward, faceDirection) > 12f) continue;
                                if (!authored.BodyStepClear(command * 0.5f, candidate, out _)) continue;
                                command *= 0.5f;
                                stepSpeed *= 0.5f;
                                desired = candidate;
                                bodyStepClear = translationFallback = true;
                                break;
                            }
                        }
                        // Under a furniture fold, a carry refusal whose failure mentions
                        // LoweringFrame turns in place toward the obstacle tangent instead of
                        // translating.
                        bool furnitureLoweringRecovery = !bodyStepClear && clear && !wasBlocked
                            && !progressHeld && !straightOwnerHeld && !authored.BodyThreeSupportOwns
                            && authored.FurnitureFold
                            && combinedStage == "carry" && failure?.Contains("LoweringFrame") == true;
                        if (furnitureLoweringRecovery)
                        {
                            // A tangent with squared length at or below 0.5 is not used, and
                            // nothing turns.
                            Vector3 tangent = BodyObstacleTangent(root, route, combinedCollider);
                            if (tangent.sqrMagnitude > 0.5f)
                            {
                                Quaternion tangentRotation = WithActualBodyTilt(Quaternion.LookRotation(tangent));
                                Quaternion recoveryRotation = Quaternion.RotateTowards(
                                    currentRotation, tangentRotation, dt * 120f);
                                if (Quaternion.Angle(currentRotation, recoveryRotation) > 0.05f
                                    && authored.BodyStepClear(Vector3.zero, recoveryRotation, out _))
                                {
                                    desiredSpeed = stepSpeed = 0f;
                                    command = Vector3.zero;
                                    desired = recoveryRotation;
                                    bodyStepClear = turnFallback = true;
                                    bodyCoreTurnFacing = tangent;
                                    // The tangent facing is kept for 0.22 s and read back by the
                                    // facing choice near the top of the method.
                                    bodyCoreTurnUntil = now + 0.22;
                                }
                            }
                        }
                        // Final fallback: the turn alone, with no translation. Its failure is only
                        // kept for diagnostics.
                        if (!bodyStepClear && Quaternion.Angle(currentRotation, desired) > 0.05f)
                        {
                            if (authored.BodyStepClear(Vector3.zero, desired, out string turnFailure))
                            {
                                desiredSpeed = stepSpeed = 0f;
                                command = Vector3.zero;
                                bodyStepClear = turnFallback = true;
                            }
                            else
                            {
                                DiagnosticTurnOnlyFailure = authored.LastBodyStepStage + ":" + turnFailure;
                            }
                        }
                    }
                    // When every fallback fails on a clear capsule, the refused step is stored for
                    // the landing and progress offers made at the blocked exit. Unless under a
                    // furniture fold, the blocking collider also gets a door push.
                    if (clear && !bodyStepClear)
                    {
                        bodyApprovedTranslation = command;
                        bodyApprovedRotation = combinedRotation;
                        bodyFallbackRejectedStage = combinedStage;
                        bodyFallbackRejectedFailure = failure;
                        bodyFallbackRejectedCollider = combinedCollider;
                        if (!authored.FurnitureFold) TryPushDoor(combinedCollider, route, true, true, true);
                        authored.ObserveBodyFootDenial(
                            command, combinedRotation, body, failure, combinedCollider);
                        if (command.sqrMagnitude > 0.000001f
                            || Quaternion.Angle(transform.rotation, combinedRotation) > 0.5f)
                        {
                            ObserveBodyCorridorDenial(failure, combinedCollider, now);
                        }
                    }
                }
                // Approved non-body-led steps still have to reconcile the retained feet, and that
                // reconcile can turn the result back into a refusal.
                if (bodyStepClear && !bodyLedStep)
                    bodyStepClear = authored.ReconcileRetainedBodyFeet(command, desired, wasBlocked, out failure);
                if (bodyStepClear)
                {
                    Blocked = false;
                    BlockReason = null;
                }
                else
                {
                    // The gait root is restored only when neither three-support nor a trajectory
                    // abort owns or has handled this frame.
                    if (wasBlocked && !authored.BodyThreeSupportOwns && !authored.BodyThreeSupportHandledFrame
                        && !authored.BodyTrajectoryAbortActive && !authored.BodyTrajectoryAbortHandledFrame)
                    {
                        RestoreRejectedGaitRoot();
                    }
                    desiredSpeed = 0f;
                    Blocked = true;
                    BlockReason = "body-step:" + failure;
                }
            }
            else if (wasBlocked) desiredSpeed = 0f;

            // Momentum is checked twice: once for the commanded step (zero when blocked), and once
            // for where the current rigidbody motion would carry the body in dt.
            Vector3 momentum = Vector3.ProjectOnPlane(bridge.poses.body.velocity, Vector3.up);
            bool momentumClear = authored.BodyMomentumClear(
                body * (Blocked ? 0f : stepSpeed) * dt, desired, out string momentumFailure);
            Collider commandBlocker = bridge.poses.walker.guard.BlockingCollider;
            // A command-momentum refusal, on a body not yet blocked, becomes the stored offer with
            // stage "carry".
            if (clear && !momentumClear)
            {
                if (!Blocked)
                {
                    bodyApprovedTranslation = body * stepSpeed * dt;
                    bodyApprovedRotation = desired;
                    bodyFallbackRejectedStage = "carry";
                    bodyFallbackRejectedFailure = momentumFailure;
                    bodyFallbackRejectedCollider = commandBlocker;
                }
                authored.ObserveBodyFootDenial(
                    body * (Blocked ? 0f : stepSpeed) * dt, desired, body, momentumFailure, commandBlocker);
                // Corridor denial is reported here only when no corridor is held and there is real
                // motion (over 0.01) or a turn of more than 0.5 degrees.
                if (!straightOwnerHeld && (stepSpeed > 0.01f || Quaternion.Angle(transform.rotation, desired) > 0.5f))
                {
                    ObserveBodyCorridorDenial(momentumFailure, commandBlocker, now);
                }
            }
            // The inertial rotation is predicted from angular velocity over dt: 1 rad/s at dt 0.02
            // gives about 1.15 degrees about the spin axis.
            Rigidbody momentumBody = bridge.poses.body;
            Vector3 angularVelocity = momentumBody.angularVelocity;
            Quaternion turnMomentum = angularVelocity.sqrMagnitude > 0.000001f
                ? Quaternion.AngleAxis(angularVelocity.magnitude * Mathf.Rad2Deg * dt, angularVelocity.normalized) * transform.rotation
                : transform.rotation;
            bool rotationalMomentumClear = authored.BodyMomentumClear(
                momentum * dt, turnMomentum, out string rotationalMomentumFailure);
            // Either momentum refusal feeds passage obstruction, folding and a door push, then
            // blocks. The inertia case also zeroes horizontal velocity and spin.
            if (!momentumClear || !rotationalMomentumClear)
            {
                if (!rotationalMomentumClear)
                {
                    capsuleRouteContactSeen = true;
                    commandBlocker = bridge.poses.walker.guard.BlockingCollider;
                    momentumFailure = rotationalMomentumFailure;
                    momentumBody.velocity = new Vector3(0f, momentumBody.velocity.y, 0f);
                    momentumBody.angularVelocity = Vector3.zero;
                    // Narrow body following holds the full current rotation; otherwise only the
                    // yaw is held.
                    holdRotation = authored.BodyFollowing && authored.NarrowMode ? transform.rotation
                        : Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                }
                authored.ObservePassageSupportObstruction(
                    body, momentumFailure, commandBlocker, foldNarrow);
                authored.FoldBesideObstacle(commandBlocker);
                bool overrideDoorApproach = authored.BodyFollowing && !authored.FurnitureFold
                    || authored.HoldStrideForLeaf(commandBlocker);
                TryPushDoor(commandBlocker, route, overrideDoorApproach, true, overrideDoorApproach);
                Blocked = true;
                BlockReason = (rotationalMomentumClear ? "carried-skin:command:"
                    : "carried-skin:inertia:") + momentumFailure;
                desiredSpeed = stepSpeed = 0f;
            }

            // Blocked exit: a moving-foot three-support is aborted, and the motor is braked and
            // stopped.
            if (Blocked)
            {
                if (authored.BodyMovingFootOwns)
                {
                    authored.RequestBodyThreeSupportAbort("moving-command-refused:" + BlockReason);
                }
                // Refused progress ends it, except on its first frame, which holds still by
                // design; the refusal is logged when diagnostics are on.
                if (progressHeld && !beginProgress)
                {
                    if (ObruchnikDiagnostics.Enabled) ObruchnikDiagnostics.Event(bridge, "body-progress-command-refused", new JObject
                    {
                        ["task"] = progressTask,
                        ["stage"] = bodyFallbackRejectedStage,
                        ["failure"] = BlockReason
                    });
                    EndBodyProgress("actual-step-refused");
                }
                else if (!fitsLinkedFrameLine && !authored.BodyMovingFootOwns && !progressHeld
                    && !wasBlocked && (!straightOwnerHeld || straightOwnerRejoining) && !detourActive
                    && !turnFallback && !capsuleRouteContactSeen
                    && clear)
                {
                    // The stored refused step is offered only on a fresh, capsule-clear block with
                    // no owner, fallback turn or inertial contact in play.
                    authored.OfferLandingAdvanceDenial(
                        bodyApprovedTranslation, bodyApprovedRotation, bodyFallbackRejectedStage,
                        bodyFallbackRejectedCollider);
                    OfferBodyProgress(root, nativeGoal,
                        bodyApprovedTranslation, bodyApprovedRotation, bodyFallbackRejectedStage,
                        bodyFallbackRejectedFailure, bodyFallbackRejectedCollider);
                }
                // A foot-blocker hold on an already-blocked, clear frame with no step failure
                // keeps the corridor, instead of ending it as blocked.
                bool playerBlockerFrame = footBlockerHeld && clear && wasBlocked
                    && DiagnosticBodyStepFailure == null && !capsuleRouteContactSeen;
                if (straightOwnerHeld && !playerBlockerFrame)
                {
                    EndBodyCorridor(corridorRejoining
                        ? "rejoin-step-refused" : "offset-physical-step-blocked");
                    if (corridorRejoining) ObserveBodyCorridorDenial(
                        BlockReason, bodyFallbackRejectedCollider, now);
                }
                BrakeThreeSupportMotor();
                agent.isStopped = true;
                driveSpeed = 0f;
                StopMotor();
                return;
            }

            // Do not chase open path samples if an edge/door prevents that turn.
            if (!clear || (!beginProgress && !authored.BodyFootRepairHolding
                    && !authored.BodyFootBlockerHolding && !turnFallback
                && desiredSpeed <= 0f && nativeSpeed > 0.01f && (!turnCleared || currentHeading < 95f)))
            {
                // Also blocked when the capsule is clear and no hold or turn fallback explains
                // standing still, yet native speed is wanted and either the turn was refused or
                // the heading is under 95 degrees. ??= keeps any earlier reason.
                Blocked = true;
                BlockReason ??= clear ? "body-turn-clearance" : "body-corridor";
            }
            // The follow target is placed one frame of travel ahead, with the final rotation.
            if (!Blocked) authored.ResumeSettledStride();
            driveSpeed = stepSpeed;
            agent.isStopped = Blocked;
            holdRotation = desired;
            bridge.nativeBody.followTarget.SetPositionAndRotation(
                root + body * driveSpeed * dt, desired);
            if (Blocked)
            {
                if (authored.BodyMovingFootOwns)
                {
                    authored.RequestBodyThreeSupportAbort("moving-final-command-refused:" + BlockReason);
                }
                BrakeThreeSupportMotor();
                driveSpeed = 0f;
                StopMotor();
            }
            else if (turnFallback)
            {
                BodyTurnFallbacks++;
            }
            else
            {
                // A retarget is scheduled only on unblocked, non-turn frames; when none was found
                // it is the default value.
                authored.ScheduleBodySupportRetarget(bodySupportRetarget, now);
            }
            // A rejoin command is recorded only for a real forward step, over 0.01 m/s.
            if (straightOwnerRejoining && !Blocked && clear && !turnFallback && driveSpeed > 0.01f)
                RecordBodyCorridorRejoinCommand(root, body);
            // Translation fallbacks are counted with their commanded distance.
            if (!Blocked && translationFallback)
            {
                BodyTranslationFallbacks++;
                BodyTranslationFallbackCommandDistance += driveSpeed * dt;
                // The first one in eligible narrow following starts a 0.2 s yaw deferral, anchored
                // to the current corner and fold state.
                if (yawDeferralEligible && bodyYawDeferralUntil == 0)
                {
                    bodyYawDeferralUntil = now + 0.2;
                    bodyYawDeferralCorner = nativeGoal;
                    bodyYawDeferralFurniture = authored.FurnitureFold;
                }
            }
        }

        /// <summary>
        /// Only in capsule gait and at or below 0.35 m/s are contacts recorded, each stamped with
        /// fixed-step time. Checks run in order: player layers, then map doors, then passage jambs;
        /// the first match returns.
        /// </summary>
        internal void ObserveCapsuleRouteContact(Collision collision)
        {
            if (!authored || !authored.CapsuleGait || ActualSpeed > 0.35f) return;
            Collider contact = collision.collider;
            // Bit test of the contact's layer against the player contact mask; the stored value is
            // the result of the player check on that collider.
            if ((bridge.poses.PlayerContactLayers & 1 << contact.gameObject.layer) != 0)
            {
                capsulePlayerContact = ObruchnikDamageBoundary.Player(contact);
                capsulePlayerAt = Time.fixedTimeAsDouble;
                return;
            }
            if (!contact) return;
            // A map door anywhere in the collider's parents is stored as the capsule contact.
            bool mapDoor = contact.GetComponentInParent<DirtFinderMapDoor>();
            if (mapDoor)
            {
                capsuleContact = contact;
                capsuleContactAt = Time.fixedTimeAsDouble;
                return;
            }
            if (!authored.IsPassageJamb(contact)) return;
            // Only a roughly horizontal contact normal against a passage jamb is recorded.
            for (int i = 0; i < collision.contactCount; i++)
            {
                Vector3 normal = collision.GetContact(i).normal;
                if (Mathf.Abs(normal.y) > 0.25f) continue;
                capsuleJambContact = contact;
                capsuleJambNormal = normal;
                capsuleJambAt = Time.fixedTimeAsDouble;
                return;
            }
        }
    }
}
