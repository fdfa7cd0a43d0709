/*
 * Runs one locomotion posing step as a transaction and backs it with bounded correction searches.
 * Present snapshots bones, native joints, arm biases and (outside terrain mode) foot anchor and
 * flight records, then builds a source pose from linked stride keys, the adopted native body
 * stance, or the sampled clip. It grounds each foot with raycasts and tries an ordered cascade of
 * posers. A rejected attempt restores every saved value and reports the failure, while an accepted
 * one commits the rig and publishes foot poses to the walker. SafeAuthored and the adaptive-feet
 * staging methods share a per-request correction budget, guard masks and ownership flags.
 */
using System;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion
{
    /// <summary>
    /// Returns true when the frame is skipped or the pose is accepted, and false when the rejection
    /// path runs; the capsule gait and timed rear-step paths return their own results.
    /// </summary>
    public bool Present()
    {
        // Outside fixture mode, only the master client or a single player poses; other clients
        // return true without touching the rig.
        if (!bridge.fixtureMode && !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return true;
        }
        if (!Initialized)
        {
            return true;
        }
        // Poses that are not ready, a dead body, or combat holding full-body control suspend the
        // body foot source and skip posing for this frame.
        if (bridge.poses.State != PhysicalPoseState.Ready || bridge.Dead || bridge.combat && bridge.combat.MotionControl == CombatMotionControl.FullBody)
        {
            SuspendBodyFootSource();
            return true;
        }
        if (capsuleGait)
        {
            return PresentCapsuleGait();
        }
        if (TryPresentTimedRearStep(out bool rearPresented))
        {
            return rearPresented;
        }
        Accumulate();
        // Motion distance drives the whole-body travel cycle.
        if (!bodyFollowing && moving && !starting && !Turning)
        {
            // Clip time is the travelled distance divided by speed, wrapped into the clip length.
            // For example, distance 3.0 at speed 1.5 gives 2.0, which wraps to 0.8 in a 1.2 s
            // clip. Max(0.01) keeps a zero speed from dividing by zero.
            AuthoredTime = Mathf.Repeat(MotionDistance / Mathf.Max(0.01f, motion.speed), motion.duration);
        }
        ObruchnikTerrainRig.Binding[] table = Rig.bindings;
        // Keep the last accepted bind-relative skeleton. A rejected frame samples the full authored
        // motion again, so restoring only the reported body joints leaks twist/root motion on the
        // next acceptance. Save and restore every native joint that Obruchnik is allowed to write.
        Matrix4x4[] nativeSnapshot = Rig.NativeWorld;
        // The copy length is taken from savedNativePose, so that buffer must not be longer than
        // NativeWorld; a null NativeWorld skips both the save and the later restore.
        if (nativeSnapshot != null) { Array.Copy(nativeSnapshot, savedNativePose, savedNativePose.Length); }
        // Arm pitch and yaw biases hold one entry per leg and are saved here because the
        // correction searches below overwrite them in place.
        Array.Copy(Rig.authoredArmBias, savedArmPitch, 4);
        Array.Copy(Rig.authoredArmYawBias, savedArmYaw, 4);
        // savedPositions and savedRotations must hold at least as many entries as the binding
        // table; the rejection path writes them back index for index.
        for (int i = 0; i < table.Length; i++)
        {
            savedPositions[i] = table[i].bone.localPosition;
            savedRotations[i] = table[i].bone.localRotation;
        }
        // Anchor and flight records are saved and restored only when terrain mode is off, so in
        // terrain mode a rejected frame keeps whatever those arrays were changed to.
        bool terrainAnchors = !TerrainMode;
        int savedContacts = contacts;
        int savedGrounded = GroundContacts;
        float savedSupport = SupportHeight;
        bool savedSteps = OnSteps;
        if (terrainAnchors)
        {
            Array.Copy(anchors, savedAnchors, 4);
            Array.Copy(anchorSoles, savedAnchorSoles, 4);
            Array.Copy(planted, savedPlanted, 4);
            Array.Copy(plantSerial, savedPlantSerial, 4);
            // Flight and landing records are part of the transaction, not just of the current
            // plant; a rejected frame restores them together with the planted flags.
            Array.Copy(flight, savedFlight, 4);
            Array.Copy(flightBegin, savedFlightBegin, 4);
            Array.Copy(flightFrom, savedFlightFrom, 4);
            Array.Copy(flightTarget, savedFlightTarget, 4);
            Array.Copy(flightRotation, savedFlightRotation, 4);
            Array.Copy(flightLanding, savedFlightLanding, 4);
        }
        // These three flags pick the frame's route: a wide gait or linked stride applies only
        // during free pursuit, and body-following feet apply only in narrow mode without a wide
        // gait.
        bool wideGait = WidePassageGait && freePursuit;
        bool linkedStrideFrame = strideCycleActive && freePursuit;
        bool narrowFeetWantBodyFrame = BodyFollowing && NarrowMode && !wideGait;
        if (narrowFeetWantBodyFrame)
        {
            SaveThreeFootMetadata();
        }
        // blend keeps the pre-ease weight so a rejection, or a repair source that owns the frame,
        // can put compactWeight back.
        float blend = compactWeight;
        if (narrowFeetWantBodyFrame)
        {
            // compactWeight eases toward 1 at three units per second of body-foot time. At a step
            // of 0.02 it gains 0.06 per frame, so it takes about 17 frames to climb from 0 to 1.
            compactWeight = Mathf.MoveTowards(compactWeight, 1f, bodyFootDeltaTime * 3f);
        }
        // The last committed native world is copied once, when body-following starts, and stays
        // the source until narrowLocomotionNativeValid is cleared elsewhere; the buffer is
        // reallocated only when its length differs.
        if (narrowFeetWantBodyFrame && !narrowLocomotionNativeValid && lastLocomotionNativeValid)
        {
            // The committed bind-relative world is the adopted stance for the body-following frames.
            if (narrowLocomotionNative == null || narrowLocomotionNative.Length != lastLocomotionNative.Length)
            {
                narrowLocomotionNative = new Matrix4x4[lastLocomotionNative.Length];
            }
            Array.Copy(lastLocomotionNative, narrowLocomotionNative, lastLocomotionNative.Length);
            narrowLocomotionNativeValid = true;
        }
        usingNativeBodyGaitSource = narrowFeetWantBodyFrame && narrowLocomotionNativeValid;
        // phase ramps from 0 to 1 over 0.24 units of blendClock with a smoothstep; at blendClock
        // 0.12 it is 0.5, and at 0.24 or more the clip is used without transition blending.
        float phase = Mathf.SmoothStep(0f, 1f, blendClock / 0.24f);
        if (linkedStrideFrame)
        {
            // The linked stride is authored as absolute controlled foot keys. Starting from the
            // walk/neutral clip would replay the continuity body under the same foot targets and
            // reintroduce the two-route split the cycle exists to remove.
            Array.Copy(StrideCycleResumedFromPlacement && NarrowMode ? savedNativePose : strideCycleStand, authored, authored.Length);
            ApplyCompactPose(true);
        }
        else if (usingNativeBodyGaitSource)
        {
            Array.Copy(narrowLocomotionNative, authored, authored.Length);
            ApplyCompactPose(true);
        }
        else
        {
            // The clip writes straight onto the bound bones, so during a transition each bone is
            // then blended from its recorded transition pose toward the sampled value by phase.
            motion.clip.SampleAnimation(gameObject, AuthoredTime);
            if (phase < 1f)
            {
                for (int i = 0; i < table.Length; i++)
                {
                    Transform bone = table[i].bone;
                    bone.localPosition = Vector3.Lerp(transitionPositions[i], bone.localPosition, phase);
                    bone.localRotation = Quaternion.Slerp(transitionRotations[i], bone.localRotation, phase);
                }
            }
            CaptureAuthored();
            ApplyCompactPose(wideGait);
        }
        OnSteps = false;
        float groundedLow = float.PositiveInfinity;
        float groundedHigh = float.NegativeInfinity;
        // changed marks foot targets that depart from the authored pose and is passed to the
        // posers as their correction flag; transition frames outside free pursuit always count as
        // changed.
        bool changed = phase < 1f && !freePursuit;
        // desiredMap carries rig native-space matrices into world space through this object's
        // transform, so authored foot matrices become world points and sole rotations.
        Matrix4x4 desiredMap = transform.localToWorldMatrix * Rig.nativeToLocal;
        for (int i = 0; i < 4; i++)
        {
            ObruchnikTerrainRig.Leg leg = Rig.legs[i];
            points[i] = desiredMap.MultiplyPoint3x4(authored[leg.foot].GetColumn(3));
            // Each sole is the foot's world matrix combined with the leg's foot offset, so it
            // follows the sole frame rather than the ankle joint.
            soles[i] = (desiredMap * authored[leg.foot] * leg.footOffset).rotation;
        }
        // When the body stands still outside compact mode, each rear leg (negative rest z) has its
        // target moved forward by RearStandingInset.
        if (rearInsetStanding && !CompactMode && !moving && !Turning && !freePursuit)
        {
            for (int i = 0; i < 4; i++)
            {
                if (Rig.legs[i].rest.z < 0f)
                {
                    points[i] += transform.forward * RearStandingInset;
                }
            }
            changed = true;
        }
        string fail = null;
        // The linked stride stages its own cycle, and body-following feet stage through
        // StageBodyFeet; any other route needs no staging and counts as staged.
        bool staged = linkedStrideFrame
            ? StageStrideCycle(out fail)
            : !narrowFeetWantBodyFrame || StageBodyFeet(desiredMap, out fail);
        // When a repair source owns the frame, this frame's eased compactWeight is dropped again.
        if (usingBodyRepairSource)
        {
            compactWeight = blend;
        }
        // Clip contact masks, ground probing and plant bookkeeping run only on the clip or native
        // route, never for body-following feet or the linked stride.
        if (!narrowFeetWantBodyFrame && !linkedStrideFrame)
        {
            int frame = motion.Frame(AuthoredTime);
            contacts = motion.contacts[frame];
            if (phase < 1f)
            {
                // During a transition, a foot is in contact only if both the new frame and the
                // transition mask say so; for example, 0b1011 masked with 0b0110 leaves only leg 1
                // in contact.
                contacts &= transitionContacts;
            }
            GroundContacts = 0;
            SupportHeight = 0f;
            // Clips whose name starts with "turn" (ordinal compare) skip both terrain and
            // traversal foot placement.
            if (TerrainMode && !motion.name.StartsWith("turn", StringComparison.Ordinal))
            {
                TerrainFeet();
                changed = true;
            }
            else if (NarrowMode && !wideGait && !motion.name.StartsWith("turn", StringComparison.Ordinal))
            {
                TraversalFeet(frame);
                changed = true;
            }
            for (int i = 0; i < 4; i++)
            {
                // Bit i of contacts marks leg i as a stance foot for this clip frame.
                if ((contacts & 1 << i) != 0)
                {
                    // An unplanted stance foot in a narrow passage, with the body within 22
                    // degrees of the portal direction, is aimed along the portal and pulled toward
                    // its narrow placement by compactWeight.
                    if (NarrowMode && !wideGait && !Turning && !planted[i]
                        && Vector3.Angle(transform.forward, portalDirection) < 22f)
                    {
                        soles[i] = Quaternion.LookRotation(portalDirection) * Rig.legs[i].soleBasis;
                        points[i] = Vector3.Lerp(points[i], NarrowPlacement(i, points[i], soles[i]), compactWeight);
                        changed = true;
                    }
                    // Outside free pursuit, a planted foot keeps the sole it was anchored with, so
                    // a plant does not twist while held.
                    if (planted[i] && !freePursuit)
                    {
                        if (Quaternion.Angle(soles[i], anchorSoles[i]) > 0.001f)
                        {
                            changed = true;
                        }
                        soles[i] = anchorSoles[i];
                    }
                    // A straight-leg stride adds slope only from the foot touching ground,
                    // never from the hip, and 3D placement keeps its orientation finite.
                    Quaternion slope = Quaternion.FromToRotation(
                        soles[i] * (Quaternion.Inverse(Rig.legs[i].soleBasis) * Vector3.up), Vector3.up) * soles[i];
                    if (Quaternion.Angle(slope, soles[i]) > (freePursuit ? 4f : 0.001f))
                    {
                        changed = true;
                    }
                    soles[i] = slope;
                    if (planted[i] && !freePursuit)
                    {
                        // A planted foot keeps its anchored x and z and takes only its height from
                        // the new target; a shift of more than about 2.2 mm (squared 0.000005)
                        // counts as a change.
                        Vector3 support = points[i];
                        support.x = anchors[i].x;
                        support.z = anchors[i].z;
                        if ((support - points[i]).sqrMagnitude > 0.000005f)
                        {
                            changed = true;
                        }
                        points[i] = support;
                    }
                    // Planted feet are checked with Ground and free feet are searched with
                    // FindGround; either one gives the locked point and support height used below.
                    if (planted[i]
                        ? Ground(i, points[i], soles[i], out Vector3 locked, out float lockedY)
                        : FindGround(i, points[i], soles[i], out locked, out lockedY))
                    {
                        // Passage lock may relax gait amplitude. It may not promote an unrelated ledge
                        // more than twenty centimeters from the body's height into a plant.
                        if (!freePursuit || Mathf.Abs(lockedY - transform.position.y) <= 0.2f)
                        {
                            // Free pursuit ignores lock shifts under 1.2 cm (squared 0.000144),
                            // while other routes flag any shift above 0.01 mm.
                            if ((locked - points[i]).sqrMagnitude > (freePursuit ? 0.000144f : 0.0000000001f))
                            {
                                changed = true;
                            }
                            points[i] = locked;
                            anchors[i] = locked;
                            anchorSoles[i] = soles[i];
                            if (!planted[i])
                            {
                                // plantSerial rises only on a fresh touchdown, so held contact
                                // across frames keeps the same serial; the stride step count later
                                // compares these serials.
                                plantSerial[i]++;
                            }
                            planted[i] = true;
                            GroundContacts++;
                            SupportHeight += lockedY;
                            groundedLow = Mathf.Min(groundedLow, lockedY);
                            groundedHigh = Mathf.Max(groundedHigh, lockedY);
                            continue;
                        }
                    }
                    // A stance foot that finds no ground, or whose ground lies more than 0.2 m
                    // from body height in free pursuit, is unplanted and adds nothing to the
                    // support average.
                    planted[i] = false;
                }
                else
                {
                    planted[i] = false;
                    // clearance is the swing foot's height above the body origin less 0.11 m, and
                    // it scales how much of a detected step the foot follows.
                    float clearance = points[i].y - transform.position.y - 0.11f;
                    Vector3 probeStart = points[i] + transform.forward * 0.15f;
                    // A probe 0.15 m ahead of the foot casts 1.5 m down from 0.5 m above it and
                    // accepts only surfaces with normal y above 0.75, which is flatter than about
                    // 41 degrees; compact mode skips it.
                    if (!CompactMode && Physics.Raycast(probeStart + Vector3.up * 0.5f, Vector3.down,
                            out RaycastHit step, 1.5f, bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore)
                        && step.normal.y > 0.75f)
                    {
                        float stepDelta = step.point.y - transform.position.y;
                        if (Mathf.Abs(stepDelta) > 0.04f)
                        {
                            OnSteps = true;
                        }
                        // Height changes between 1 cm and 36 cm move the swing foot by the step
                        // delta times a smoothstep of clearance over 6 cm. For example, clearance
                        // 0.03 and a step of 0.2 m lift the foot by 0.1 m.
                        if (Mathf.Abs(stepDelta) > 0.01f && Mathf.Abs(stepDelta) < 0.36f)
                        {
                            points[i].y += stepDelta * Mathf.SmoothStep(0f, 1f, clearance / 0.06f);
                            changed = true;
                        }
                    }
                    float swingRise = 0f;
                    // Each sole offset point is cast down from 0.5 m above, and the deepest point
                    // below ground plus 1 mm becomes the rise that lifts the whole swing foot out.
                    for (int p = 0; p < bridge.poses.walker.rig.legs[i].soleOffsets.Length; p++)
                    {
                        Vector3 sample = points[i] + soles[i] * bridge.poses.walker.rig.legs[i].soleOffsets[p];
                        if (Physics.Raycast(sample + Vector3.up * 0.5f, Vector3.down,
                                out RaycastHit swingHit, 1f, bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore)
                            && swingHit.normal.y > 0.75f)
                        {
                            swingRise = Mathf.Max(swingRise, swingHit.point.y + 0.001f - sample.y);
                        }
                    }
                    // Free pursuit ignores lifts up to 1.2 cm, while other routes apply any lift
                    // above 0.01 mm.
                    if (swingRise > (freePursuit ? 0.012f : 0.00001f))
                    {
                        points[i].y += swingRise;
                        changed = true;
                    }
                }
            }
            if (GroundContacts > 0)
            {
                // SupportHeight becomes the mean height of the grounded feet; for example, feet
                // locked at 0.1 and 0.3 give 0.2. Terrain descent then adds 0.08 m.
                SupportHeight /= GroundContacts;
            }
            if (TerrainMode && terrainDescending)
            {
                SupportHeight += 0.08f;
            }
            // A spread of more than 4 cm between the lowest and highest grounded foot also marks
            // the body as on steps.
            if (groundedHigh - groundedLow > 0.04f)
            {
                OnSteps = true;
            }
            if (GroundContacts > 0)
            {
                LimitSupportHeight();
            }
        }
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        if (freePursuit)
        {
            Rig.PreferAuthoredPitch = false;
        }
        // Posing is attempted only when staging succeeded. Linked strides fit the passage pose, an
        // adaptively fitted body frame is taken as is, free pursuit poses authored targets and
        // then needs the guard clear within 0.006, narrow or turning frames fit the passage pose,
        // and everything else goes through SafeAuthored.
        bool reached = staged
            && (linkedStrideFrame
                ? FitPassagePose(out fail, true, true)
                : (narrowFeetWantBodyFrame && adaptiveBodyFitted)
                    || (freePursuit
                        ? Rig.PoseAuthored(authored, points, soles, changed, out fail, true, true) && guard.Clear(0.006f)
                        : (NarrowMode || Turning)
                            ? FitPassagePose(out fail, false, true)
                            : SafeAuthored(changed, out fail)));
        // The next three fallbacks each run only after everything before them has failed, and each
        // relaxes a different constraint for its own case.
        if (!reached && Turning && NarrowMode && changed)
        {
            // Narrow turns relax authored pitch as geometry requires.
            Rig.PreferAuthoredPitch = false;
            reached = Rig.PoseAuthored(authored, points, soles, true, out fail, true, false) && guard.Clear();
        }
        if (!reached && freePursuit && !linkedStrideFrame && changed)
        {
            reached = Rig.PoseAuthored(authored, points, soles, false, out fail, true, true)
                && guard.Clear(0.006f);
        }
        if (!reached && TerrainMode && bridge.poses.MovementCapsule)
        {
            Rig.PreferAuthoredPitch = false;
            reached = Rig.PoseAuthored(authored, points, soles, true, out fail, true, true)
                && guard.Clear(0.006f);
        }
        // A body-following frame that was not adaptively fitted must also pass the support
        // transition check before it is accepted.
        if (reached && narrowFeetWantBodyFrame && !adaptiveBodyFitted)
        {
            reached = BodySupportTransitionClear(out fail);
        }
        if (reached && linkedStrideFrame && settlingStrideFeet != 0)
        {
            // Hold the previous world until the released feet have physical contact and their
            // committed body root also clears the current geometry; never ship a live overlap.
            reached = BodySupportTransitionClear(out fail, true);
        }
        // The failure text adds the motion name, clip time and all four foot targets to six
        // decimals, then every saved value is written back so the rig shows the last accepted
        // pose.
        if (!reached)
        {
            RejectedPoses++;
            LastFailure = (fail ?? bridge.poses.walker.guard.LastFailure)
                + " motion=" + MotionName + " t=" + AuthoredTime.ToString();
            for (int diagnosticFoot = 0; diagnosticFoot < 4; diagnosticFoot++)
            {
                LastFailure += " foot" + diagnosticFoot + "=" + points[diagnosticFoot].ToString("F6");
            }
            for (int i = 0; i < table.Length; i++)
            {
                table[i].bone.localPosition = savedPositions[i];
                table[i].bone.localRotation = savedRotations[i];
            }
            if (terrainAnchors)
            {
                Array.Copy(savedAnchors, anchors, 4);
                Array.Copy(savedAnchorSoles, anchorSoles, 4);
                Array.Copy(savedPlanted, planted, 4);
                Array.Copy(savedPlantSerial, plantSerial, 4);
                Array.Copy(savedFlight, flight, 4);
                Array.Copy(savedFlightBegin, flightBegin, 4);
                Array.Copy(savedFlightFrom, flightFrom, 4);
                Array.Copy(savedFlightTarget, flightTarget, 4);
                Array.Copy(savedFlightRotation, flightRotation, 4);
                Array.Copy(savedFlightLanding, flightLanding, 4);
            }
            contacts = savedContacts;
            GroundContacts = savedGrounded;
            SupportHeight = savedSupport;
            OnSteps = savedSteps;

            // A failed body transaction restores the rig to its pure selected gait. It
            // must not leave a committed half-adopted root/relief pose behind either:
            // those are deltas from a native frame that has just failed authoring.
            if (nativeSnapshot != null) { Array.Copy(savedNativePose, nativeSnapshot, savedNativePose.Length); }
            Array.Copy(savedArmPitch, Rig.authoredArmBias, 4);
            Array.Copy(savedArmYaw, Rig.authoredArmYawBias, 4);
            // Physics.SyncTransforms pushes the restored bone transforms into the physics scene so
            // later queries in this frame see the restored pose.
            Physics.SyncTransforms();
            if (narrowFeetWantBodyFrame)
            {
                compactWeight = blend;
                FinishBodyFeet(false);
            }
            // A refused linked stride is kept if its route can be held against the blocking
            // collider. Otherwise it tries to settle, then to finish its landing, and ends the
            // cycle only when both fail.
            if (linkedStrideFrame)
            {
                bool heldRoute = HoldStrideForLeaf(guard.BlockingCollider);
                ObruchnikDiagnostics.Event(bridge, "stride-cycle-refused", new JObject
                {
                    ["reason"] = fail, ["details"] = LastFailure,
                    ["hingeWorld"] = LastHingeWorldFailure,
                    ["width"] = PassageWidth, ["retained"] = heldRoute
                });
                if (heldRoute)
                {
                    FinishRejectedStrideLanding();
                }
                else if (!SettleRejectedStride(fail) && !FinishRejectedStrideLanding())
                {
                    EndStrideCycle(true);
                }
            }
            usingNativeBodyGaitSource = false;
            PoseRejected?.Invoke(LastFailure);
            return false;
        }
        if (TerrainMode)
        {
            // MaxTerrainPoseCorrection keeps the largest absolute pitch correction any leg has
            // needed across accepted terrain frames.
            for (int i = 0; i < 4; i++)
            {
                MaxTerrainPoseCorrection = Mathf.Max(MaxTerrainPoseCorrection,
                    Mathf.Abs(terrainPitchCorrections[i]));
            }
        }
        // Commit runs unless a body-following frame either adopted the actual stance or is a
        // three-support frame flagged for no pose commit.
        if (!narrowFeetWantBodyFrame || !adaptiveStanceAdopted && (!threePresent || !threeNoPoseCommit))
        {
            Rig.Commit();
        }
        // The accepted native world is kept as lastLocomotionNative, which the next body-following
        // entry adopts as its stance.
        Matrix4x4[] accepted = Rig.NativeWorld;
        if (lastLocomotionNative == null || lastLocomotionNative.Length != accepted.Length)
        {
            lastLocomotionNative = new Matrix4x4[accepted.Length];
        }
        Array.Copy(accepted, lastLocomotionNative, accepted.Length);
        lastLocomotionNativeValid = true;
        if (narrowFeetWantBodyFrame)
        {
            FinishBodyFeet(true);
        }
        CaptureStrideCycleStand();
        if (linkedStrideFrame)
        {
            lastCheckedStrideTravel = MeasuredStrideTravel();
            if (settlingStrideFeet != 0)
            {
                // settlingStrideAdvance grows by LandingPhaseSpeed each fixed step while released
                // feet are still settling.
                settlingStrideAdvance += LandingPhaseSpeed * Time.fixedDeltaTime;
                // 15 sets all four contact bits, so the event fires only on the frame contact
                // changes from partial to all four feet.
                if (savedContacts != 15 && contacts == 15 && ObruchnikDiagnostics.Enabled)
                {
                    ObruchnikDiagnostics.Event(bridge, "linked-stride-landed",
                        new JObject { ["supports"] = contacts });
                }
            }
            // Count flat touchdown events, not held-contact frames.
            for (int i = 0; i < 4; i++)
            {
                if (plantSerial[i] != savedPlantSerial[i])
                {
                    FlatStrideSteps++;
                }
            }
        }
        usingNativeBodyGaitSource = false;
        // A three-support frame with no pose commit returns before the walker's feet are
        // overwritten.
        if (narrowFeetWantBodyFrame && threeNoPoseCommit)
        {
            return true;
        }
        // Free pursuit publishes the solved foot from the rig's native world, while other routes
        // publish the requested targets; a foot is swinging whenever its contact bit is clear.
        for (int i = 0; i < 4; i++)
        {
            ObruchnikTerrainWalker.Foot foot = bridge.poses.walker.feet[i];
            if (freePursuit)
            {
                Matrix4x4 measured = desiredMap * Rig.NativeWorld[Rig.legs[i].foot];
                foot.position = measured.GetColumn(3);
                foot.rotation = (measured * Rig.legs[i].footOffset).rotation;
            }
            else
            {
                foot.position = points[i];
                foot.rotation = soles[i];
            }
            foot.swing = (contacts & 1 << i) == 0;
            bridge.poses.walker.feet[i] = foot;
        }
        return true;
    }

    /// <summary>
    /// Each call resets the correction budget and clears the guard's blocking collider. When the
    /// budget is used up, the failure reason is prefixed with "correction-budget:".
    /// </summary>
    private bool SafeAuthored(bool correction, out string reason)
    {
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        if (guard) { guard.BlockingCollider = null; }
        correctionTrials = CorrectionTrialLimit;
        if (SafeAuthoredCore(correction, out reason)) { return true; }
        if (TerrainMode && terrainSwing >= 0 && correctionTrials > 0
            && RetryTerrainAirFoot(correction, out reason))
        {
            return true;
        }
        if (correctionTrials == 0)
        {
            reason = "correction-budget: " + (reason ?? bridge.poses.walker.guard.LastFailure);
        }
        return false;
    }

    private bool SafeAuthoredCore(bool correction, out string reason)
    {
        // Authored pitch is preferred whenever the compact pose has any weight above 0.0001.
        Rig.PreferAuthoredPitch = CompactMode || compactWeight > 0.0001f;
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        bool authoredAccepted = Rig.PoseAuthored(authored, points, soles, correction, out reason, true)
            // Terrain Skin may prove an otherwise declared surface imperfect. Spend only the
            // extra same-request budget when that local proof fails.
            || (TerrainMode && RetryTerrainReach(out reason));
        if (!authoredAccepted)
        {
            return false;
        }
        // With no guard, the authored pose is accepted as soon as it poses; in terrain mode the
        // step contacts must also be clear.
        if (!guard || guard.Clear() && (!TerrainMode || StepContactsClear()))
        {
            return true;
        }
        if (TerrainMode && RetryTerrainPose()) { return true; }
        // Each leg that fails its own clearance or arm self-clearance is corrected on its own, in
        // order, and one leg that cannot be corrected fails the whole call.
        for (int i = 0; i < 4; i++)
        {
            // Terrain Skin is authoritative: clamp-clear is not enough. A limb can be
            // individually outside while the mesh still sees an aggressive hand quad.
            if (!guard.ClearLeg(i) || !guard.ArmSelfClear(i))
            {
                float original = Rig.authoredArmBias[i];
                float originalYaw = Rig.authoredArmYawBias[i];
                bool corrected = false;
                for (int step = 1; step <= 24 && correctionTrials > 0; step++)
                {
                    // Pitch offsets alternate outward from the original value: step 1 is +1, step
                    // 2 is -1, step 3 is +2 and step 24 is -12. Offsets that push the bias past 12
                    // are skipped without using the budget.
                    float bias = original + (step % 2 == 1 ? 1 : -1) * ((step + 1) / 2);
                    if (Mathf.Abs(bias) > 12f) { continue; }
                    correctionTrials--;
                    Rig.authoredArmBias[i] = bias;
                    if (Rig.PoseAuthored(authored, points, soles, correction, out reason, true)
                        && guard.ClearLeg(i) && guard.ArmSelfClear(i))
                    {
                        corrected = true;
                        ArmAdjustments++;
                        MaxArmCorrection = Mathf.Max(MaxArmCorrection, Mathf.Abs(bias));
                        break;
                    }
                }
                if (!corrected && TerrainMode)
                {
                    // Pitch goes back to its original value before the yaw sweep, so pitch and yaw
                    // are searched one axis at a time.
                    Rig.authoredArmBias[i] = original;
                    float yawStart = Rig.authoredArmYawBias[i];
                    // Active crouch-back and yawed turns can be outside on one axis
                    // while the apex needs the other. Use a small Manhattan sweep,
                    // never a Cartesian product or aggressive terrain shoulder.
                    for (int step = 1; step <= 30 && correctionTrials > 0; step++)
                    {
                        // The yaw sweep uses the same alternating pattern over 30 steps, up to 15
                        // either way, and counts only against the shared budget.
                        float bias = yawStart + (step % 2 == 1 ? 1 : -1) * ((step + 1) / 2);
                        if (Mathf.Abs(bias) > 15f) { continue; }
                        correctionTrials--;
                        Rig.authoredArmYawBias[i] = bias;
                        if (Rig.PoseAuthored(authored, points, soles, correction, out reason, true)
                            && guard.ClearLeg(i) && guard.ArmSelfClear(i))
                        {
                            corrected = true;
                            ArmAdjustments++;
                            break;
                        }
                    }
                    // A failed yaw sweep puts yaw back, so the corner search starts from the same
                    // pitch and yaw as the first sweep.
                    if (!corrected) { Rig.authoredArmYawBias[i] = yawStart; }
                }
                if (!corrected && TerrainMode)
                {
                    corrected = TerrainArmCorner(i, original, originalYaw, correction, out reason);
                }
                // Pitch is reset on failure, and in terrain mode the carriage retry gets one last
                // chance before the leg's failure ends the call.
                if (!corrected)
                {
                    Rig.authoredArmBias[i] = original;
                    // The original failing pose is never accepted, but the audited carriage
                    // remains the declared terrain target while its support assignment
                    // changes. This keeps turn context and gait continuity intact.
                    if (TerrainMode && RetryTerrainSelfPose(correction, out reason))
                    {
                        return true;
                    }
                    reason = reason ?? guard.LastFailure;
                    return false;
                }
            }
        }
        // Passing each leg's checks does not prove the whole pose clear, so the guard is asked
        // once more for the combined result.
        bool cleared = guard.Clear();
        // Even with every arm individually clear, the aggregate terrain result may still
        // need the declared bounded carriage search. Try it before rejecting the complete
        // four-limb trajectory, and keep any accepted carriage beyond this staged call.
        if (!cleared && TerrainMode) { cleared = RetryTerrainSelfPose(correction, out reason); }
        reason = cleared ? null : guard.LastFailure;
        if (cleared && TerrainMode) { TraversalFailure = null; }
        return cleared;
    }

    /// <summary>
    /// Searches pitch and yaw offsets together on square rings of growing radius in steps of 2,
    /// trying only cells on each ring's edge; ring 2, for example, holds the 8 cells around the
    /// centre. Absolute limits stay at 12 for pitch and 15 for yaw. When no cell clears, both
    /// biases are restored and the guard's failure is returned.
    /// </summary>
    private bool TerrainArmCorner(int arm, float pitch, float yaw, bool correction, out string reason)
    {
        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        for (int ring = 2; ring <= 16 && correctionTrials > 0; ring += 2)
        {
            for (int dp = -12; dp <= 12 && correctionTrials > 0; dp += 2)
            {
                for (int dy = -14; dy <= 14 && correctionTrials > 0; dy += 2)
                {
                    if (Mathf.Max(Mathf.Abs(dp), Mathf.Abs(dy)) != ring
                        || Mathf.Abs(pitch + dp) > 12f
                        || Mathf.Abs(yaw + dy) > 15f)
                    {
                        continue;
                    }
                    correctionTrials--;
                    Rig.authoredArmBias[arm] = pitch + dp;
                    Rig.authoredArmYawBias[arm] = yaw + dy;
                    if (Rig.PoseAuthored(authored, points, soles, correction, out reason, true)
                        && guard.ClearLeg(arm) && guard.ArmSelfClear(arm))
                    {
                        ArmAdjustments++;
                        // Only the pitch part of the accepted corner is tracked in
                        // MaxArmCorrection.
                        MaxArmCorrection = Mathf.Max(MaxArmCorrection, Mathf.Abs(pitch + dp));
                        return true;
                    }
                }
            }
        }
        Rig.authoredArmBias[arm] = pitch;
        Rig.authoredArmYawBias[arm] = yaw;
        reason = guard.LastFailure;
        return false;
    }

    private void LateUpdate()
    {
        // In fixture mode, LateUpdate drives Present itself once the component is initialized.
        if (Initialized && bridge.fixtureMode) { Present(); }
    }

    private void OnDisable()
    {
        // Clearing Initialized first makes any later Present call return early until setup runs
        // again.
        Initialized = false;
        EndCapsuleGait();
        InvalidateLocomotionSource();
        ResetBodyAdaptiveFeet();
        // A held trajectory must not survive a despawn and re-enter a later body after
        // its volume has changed. The physical planner is runtime state like the stance.
        ResetBodyFootPlanner();
    }

    /// <summary>
    /// Adaptive support applies outside fixture mode, only while the body foot native source is
    /// valid and no repair is active.
    /// </summary>
    internal bool BodyAdaptiveSupportEnabled => !bridge.fixtureMode && BodyFootNativeSourceValid && !bodyRepairActive;
    internal int BodyAdaptiveReleaseLeg => adaptiveReleaseLeg;
    internal int BodyAdaptiveReleases { get; private set; }
    internal int BodyAdaptiveAlternates { get; private set; }
    internal int BodyAdaptiveOutwardStarts { get; private set; }
    internal int BodyAdaptiveFitRejects { get; private set; }
    internal string BodyAdaptiveFailure { get; private set; }

    /// <summary>
    /// Reports the first owner that blocks a corridor pose, in a fixed priority order. Under
    /// adaptive support, the first unplanted leg is named and tagged tracked when it is the current
    /// release leg. Returns true only when no reason was set.
    /// </summary>
    internal bool BodyCorridorPoseReady(out string reason)
    {
        reason = null;
        if (BodyThreeSupportOwns) { reason = "three-support-owner"; }
        else if (BodyTrajectoryAbortActive) { reason = "trajectory-abort-owner"; }
        else if (BodyTrajectoryHolding) { reason = "trajectory-owner"; }
        else if (bodySwing.leg >= 0) { reason = "body-swing-owner"; }
        else if (bodyRepairActive || BodyFootRepairHolding) { reason = "repair-owner"; }
        else if (BodyFootBlockerHolding) { reason = "blocker-owner"; }
        else if (BodyAdaptiveSupportEnabled)
        {
            for (int i = 0; i < 4; i++)
            {
                if (!planted[i])
                {
                    reason = (i == adaptiveReleaseLeg
                        ? "adaptive-tracked-release:"
                        : "adaptive-untracked-release:") + i;
                    break;
                }
            }
        }
        return reason is null;
    }

    private void ResetBodyAdaptiveFeet()
    {
        ResetBodyFootTrajectory(true);
        ResetAdaptiveStanceAdoption();
        // The release legs use -1 to mean that no leg is selected, matching the index checks in
        // BodyCorridorPoseReady.
        adaptiveReleaseLeg = stagedAdaptiveReleaseLeg = -1;
        adaptiveBodyFitted = false;
        adaptiveReleaseSpent = adaptiveContinuityFrames = 0;
        adaptiveContinuityAttempts = null;
        adaptiveDeniedLeg = -1;
        adaptiveDeniedUntil = 0d;
        adaptiveDeniedDoor = null;
        adaptiveDeniedHinge = false;
    }

    /// <summary>
    /// Without an active trajectory abort this goes straight to the core. During an abort, a held
    /// or grabbed prop hands the abort off at once; otherwise the core runs with the guard's masks
    /// swapped.
    /// </summary>
    private bool StageBodyAdaptiveFeet(Matrix4x4 map, out string reason)
    {
        if (!BodyTrajectoryAbortActive)
        {
            return StageAdaptiveFeetCore(map, out reason);
        }

        // The flag is set before either abort branch, so the frame counts as having handled the
        // abort even when ownership is handed off.
        trajectoryAbortHandledFrame = true;
        if (bridge.NativeHeld || bridge.NativeGrabberCount > 0)
        {
            // A genuine prop owner outranks body surface as much as native carriage.
            // Release ownership instead of sweeping under a carried object.
            reason = "abort-physical-owner";
            HandoffTrajectoryAbort(reason);
            return false;
        }

        ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
        LayerMask outerMask = guard.terrainMask;
        LayerMask outerTurning = guard.TurningSupportMask;
        LayerMask outerPursuit = guard.PursuitSupportMask;
        // The finally block puts the guard's three masks back even if the core throws, so the swap
        // never leaks beyond this call.
        try
        {
            // The abort search runs against the solid and support masks only, and the
            // guard's own masks are restored afterwards.
            guard.terrainMask = bridge.poses.solidMask;
            guard.TurningSupportMask = bridge.poses.supportMask;
            guard.PursuitSupportMask = default;
            return StageAdaptiveFeetCore(map, out reason);
        }
        finally
        {
            guard.terrainMask = outerMask;
            guard.TurningSupportMask = outerTurning;
            guard.PursuitSupportMask = outerPursuit;
        }
    }

    /// <summary>
    /// Tries staging strategies in a fixed order and returns at the first one that accepts or
    /// claims the frame: actual-stance adoption, supported slide, abort rescue, passage rear step,
    /// surface grip, the trajectory model, two adaptive fits, a late trajectory chance for moving
    /// passages, and a fallback stance adoption. All of these run only when the current pose is
    /// clear.
    /// </summary>
    private bool StageAdaptiveFeetCore(Matrix4x4 map, out string reason)
    {
        // These per-call flags are cleared first because the strategies below set them and Present
        // reads adaptiveStanceAdopted when it decides whether to commit.
        adaptiveTakeoffHandled = adaptiveStanceAdopted = adaptiveAnchoredFitRejected = false;
        ObserveLandingAdvance();
        RefreshTrajectoryNormalBudget();
        if (AdaptiveCurrentPoseClear(out reason))
        {
            if (TryAdoptActualBodyStance(map, "released-foot-on-floor", true))
            {
                adaptiveBodyFitted = usingBodyRepairSource = true;
                BodyAdaptiveFailure = null;
                return true;
            }
            // A wide-passage relocation owner may slide the support plane through a
            // ground-only opening. No released foot is required.
            bool supportedStage = TryStageSupportedSlide(out bool supportedHandled, out reason);
            // A strategy that reports handled owns the result even when it refuses, so later
            // strategies are not tried for that frame.
            if (supportedHandled)
            {
                if (supportedStage)
                {
                    adaptiveBodyFitted = usingBodyRepairSource = true;
                    BodyAdaptiveFailure = null;
                    return true;
                }
                BodyAdaptiveFitRejects++;
                BodyAdaptiveFailure = reason;
                return false;
            }
            if (TryAdmitTrajectoryAbortRescue(map))
            {
                // An admitted rescue re-enters through StageBodyAdaptiveFeet, which applies the
                // abort masks whenever an abort is active.
                return StageBodyAdaptiveFeet(map, out reason);
            }
            bool stagedPassageRearStep = TryStagePassageRearStep(out bool passageRearStepHandled, out reason);
            if (passageRearStepHandled)
            {
                adaptiveBodyFitted = usingBodyRepairSource = stagedPassageRearStep;
                BodyAdaptiveFailure = stagedPassageRearStep ? null : reason;
                if (!stagedPassageRearStep) { BodyAdaptiveFitRejects++; }
                return stagedPassageRearStep;
            }
            bool staged = TryStageSurfaceGrip(out bool surfaceGripHandled, out reason);
            if (surfaceGripHandled)
            {
                adaptiveBodyFitted = usingBodyRepairSource = staged;
                BodyAdaptiveFailure = staged ? null : reason;
                if (!staged) { BodyAdaptiveFitRejects++; }
                return staged;
            }
            bool movingPassageProbe = MovingFootContextAvailable() && MovingPassageCommand;
            // A moving command must not pre-empt the three-support body. Keep the relocation
            // model for an actual support absence.
            if (!movingPassageProbe && TryHandleAdaptiveTrajectory(map,
                    out bool acceptedTrajectory, out reason))
            {
                return acceptedTrajectory;
            }
            // The trajectory legs are seeded from savedNativePose, the native snapshot Present
            // takes before staging.
            SeedTrajectoryLegs(savedNativePose);
            if (adaptiveContinuityFrames > 0 && ObruchnikDiagnostics.Enabled)
            {
                adaptiveContinuityAttempts = new JArray();
            }
            if (TryAdaptiveFit(map, false, out reason))
            {
                adaptiveBodyFitted = true;
                BodyAdaptiveFailure = null;
                return true;
            }
            // A moving three-support command stays owned by its exact cycle.
            if (threePresent)
            {
                BodyAdaptiveFitRejects++;
                BodyAdaptiveFailure = reason;
                return false;
            }
            // A take-off request is an active support-depth relief. Do not let its
            // authored body search consume the sideways alternate.
            if (!adaptiveTakeoffHandled) { BodyAdaptiveAlternates++; }
            if (!adaptiveTakeoffHandled && TryAdaptiveFit(map, true, out reason))
            {
                adaptiveBodyFitted = true;
                BodyAdaptiveFailure = null;
                return true;
            }
            // A moving passage command gets the trajectory model's chance only after
            // both adaptive fits have refused.
            if (movingPassageProbe && !adaptiveTakeoffHandled
                && TryHandleAdaptiveTrajectory(map, out bool acceptedAfterParked, out string parkedReason))
            {
                reason = parkedReason;
                return acceptedAfterParked;
            }
            // As a last resort the actual body stance is adopted under the last failure reason;
            // success clears the reason.
            if (TryAdoptActualBodyStance(map, reason, false))
            {
                adaptiveBodyFitted = usingBodyRepairSource = true;
                BodyAdaptiveFailure = null;
                reason = null;
                return true;
            }
        }
        // An active abort either expires and returns its stored result, or records the current
        // failure as its result; a holding trajectory caches the preflight failure for its leg
        // instead.
        if (BodyTrajectoryAbortActive)
        {
            if (ExpireTrajectoryAbort())
            {
                reason = BodyTrajectoryAbortResult;
            }
            else
            {
                BodyTrajectoryAbortResult = "abort-current:" + reason;
            }
        }
        else if (BodyTrajectoryHolding)
        {
            CacheBodyTrajectoryFailure(map, trajectoryLeg,
                "trajectory-preflight:" + reason);
        }
        BodyAdaptiveFitRejects++;
        // The guard's blocking collider is kept as a hint for the next trajectory attempt.
        trajectoryHintObstacle = bridge.poses.walker.guard.BlockingCollider;
        BodyAdaptiveFailure = reason;
        return false;
    }

    /// <summary>
    /// Returns whether the trajectory model claimed the frame; the out value says whether it
    /// accepted, and a refusal counts as a fit reject.
    /// </summary>
    private bool TryHandleAdaptiveTrajectory(Matrix4x4 map, out bool accepted, out string reason)
    {
        accepted = TryStageBodyTrajectory(map, out bool handled, out reason);
        if (!handled) { return false; }
        if (accepted) { adaptiveBodyFitted = usingBodyRepairSource = true; }
        else { BodyAdaptiveFitRejects++; }
        BodyAdaptiveFailure = accepted ? null : reason;
        return true;
    }
}
