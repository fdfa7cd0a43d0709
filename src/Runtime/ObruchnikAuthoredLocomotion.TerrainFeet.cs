/*
 * Drives a quadruped rig's feet across terrain and through narrow passages, one leg at a time.
 * TryTerrainStanding grounds all four feet from the walk-start pose. TerrainFeet then runs each
 * frame: it moves the swinging foot, picks the next leg to swing, and decides whether the body may
 * advance. RetryTerrainReach and RetryTerrainPose re-solve a failed pose by changing one leg's
 * upper-joint angle, rebuilding the pose from a saved copy each time. The passage methods handle
 * rear-leg steps past a blocking obstacle; they share the timedRear fields and end through
 * CancelTimedRearStep.
 */
using System;
using Obruchnik.Technical;
using UnityEngine;
namespace Obruchnik.Runtime {
    public sealed partial class ObruchnikAuthoredLocomotion:MonoBehaviour {
//=====================TERRAIN===============
        bool TryTerrainStanding() {
            // Surveys along the current facing. If the survey does not turn on terrain mode,
            // nothing below runs.
            ResetTraversal(); SurveyTraversal(transform.forward,0f);
            if(!TerrainMode)return false;
            TerrainLane(traversalDirection); compactWeight=1f;
            motion=bank.walkStart;
            // Samples the first frame of the walk-start clip so that CaptureAuthored and the
            // compact pose start from a known posture, not from whatever pose was left before.
            motion.clip.SampleAnimation(gameObject,0f); CaptureAuthored();
            for(int leg=0;leg<4;leg++)terrainUpperPitches[leg]=TerrainWorkingAngle(leg);
            ApplyCompactPose(false);
            // Maps rig-native hip positions to world space. Each hip placement below goes through
            // this matrix.
            Matrix4x4 currentToLocal=transform.localToWorldMatrix*Rig.nativeToLocal;
            Quaternion restHeading=Quaternion.LookRotation(traversalDirection);
            for(int leg=0;leg<4;leg++) {
                Vector3 origin=TerrainFootTarget(leg,currentToLocal.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3)));
                soles[leg]=restHeading*Rig.legs[leg].soleBasis;
                // A leg with no ground under it aborts the stand, and LastFailure names that leg.
                if(!FindGround(leg,origin,soles[leg],out points[leg],out _)) { LastFailure="compact-spawn-support-"+leg; return false; }
            }
            // SafeAuthored may give no reason, so the guard's own failure text is used instead.
            if(!SafeAuthored(true,out string compactReason)) { LastFailure=compactReason??bridge.poses.walker.guard.LastFailure; return false; }
            // Only after every leg has ground and the pose passes are the found points copied into
            // anchors. A failed stand leaves the old anchors as they were.
            for(int leg=0;leg<4;leg++) { anchors[leg]=points[leg];anchorSoles[leg]=soles[leg];planted[leg]=true; }
            // 0xF sets one contact bit for each of the four legs.
            contacts=0xF;terrainPrepared=true;initialTerrainStanding=true;LastFailure=null;return true;
        }
        public bool TerrainAdvanceReady{get;private set;}
        public bool TerrainStepInProgress=>terrainSwing>=0;
        /// <summary>
        /// A swing still running after three seconds of terrainSwingAge counts as timed out.
        /// </summary>
        public bool TerrainStepTimedOut=>terrainSwing>=0&&terrainSwingAge>3f;
        public int TerrainPoseAdjustments{get;private set;}
        public float MaxTerrainPoseCorrection{get;private set;}
        /// <summary>
        /// When climbing, a leg whose hip rest sits more than .45 to the side gets 55 degrees.
        /// Every other case gets 85.
        /// </summary>
        float TerrainWorkingAngle(int leg)=>terrainDescending?85:Mathf.Abs(Rig.legs[leg].hipRestUnity.x)>.45f?55:85;
        /// <summary>
        /// When descending, legs whose hip rest is behind the centre (z&lt;0) stand wider, at .9
        /// against .68.
        /// </summary>
        float TerrainStanceWidth(int leg)=>terrainDescending&&Rig.legs[leg].hipRestUnity.z<0f?.9f:.68f;
        Vector3 TerrainFootTarget(int leg,Vector3 hip) {
            // Keeps the hip's fore-aft rest offset, sets the side offset to the stance width on
            // the leg's own side, and sets the height to zero.
            Vector3 rest=Rig.legs[leg].hipRestUnity;rest.x=Mathf.Sign(Rig.legs[leg].rest.x)*TerrainStanceWidth(leg);rest.y=0f;
            // When climbing, the target sits on a fixed body-relative spot: the root plus the
            // rotated rest offset, plus .48 along the travel direction.
            if(!terrainDescending)return transform.position+Quaternion.LookRotation(traversalDirection)*rest+traversalDirection*.48f;
            Vector3 side=Vector3.Cross(Vector3.up,traversalDirection);Vector3 target=hip+traversalDirection*.48f;target.y=transform.position.y;
            Vector3 plane=terrainLaneKnown?terrainLanePoint:transform.position;
            // When descending, the target starts .48 ahead of the hip at root height, then slides
            // sideways until its side offset from the lane point matches the stance. For example,
            // at a side offset of .5 and a stance of .68, it moves .18 outward.
            return target+side*(rest.x-Vector3.Dot(target-plane,side));
        }
        float TerrainReachReserve=>terrainDescending?.04f:.12f;
        float terrainFlightDuration=>terrainDescending?.6f:.35f;
        /// <summary>
        /// Puts every leg back to 85 degrees with no correction, ends any swing, and clears the
        /// lane, preparation and advance-ready flags.
        /// </summary>
        void ResetTerrainSteps(){terrainSwing=-1;terrainSwingClock=terrainSwingAge=terrainRestClock=0;for(int leg=0;leg<4;leg++){terrainUpperPitches[leg]=85;terrainPitchCorrections[leg]=0;}terrainLaneUntil=0;terrainLaneKnown=terrainPrepared=TerrainAdvanceReady=false;}
        public float TerrainUpperAngle(int leg) {
            float angle=terrainUpperPitches[leg];
            // Only the leg that is swinging eases from its start pitch to its target pitch over
            // the flight duration. The others keep their stored pitch.
            if(terrainSwing==leg)angle=Mathf.Lerp(terrainFromPitch,terrainTargetPitch,Mathf.SmoothStep(0f,1f,terrainSwingClock/terrainFlightDuration));
            return angle+terrainPitchCorrections[leg];
        }
        void TerrainFeet() {
            // Every leg starts the frame in contact. Only the swinging leg has its bit cleared
            // further down.
            contacts=0xF;TerrainAdvanceReady=false;
            Matrix4x4 currentToLocal=transform.localToWorldMatrix*Rig.nativeToLocal;
            // Planted feet are pinned to their anchors, so body motion never drags them.
            for(int leg=0;leg<4;leg++)if(planted[leg]){points[leg]=anchors[leg];soles[leg]=anchorSoles[leg];}
            if(terrainSwing>=0) {
                float phase=Mathf.Clamp01(terrainSwingClock/terrainFlightDuration);int swing=terrainSwing;
                // While an air-avoid offset is larger than about 2 mm, the swing is held at phase
                // .99 and cannot land.
                if(phase>=1f&&terrainAirAvoid.sqrMagnitude>4e-6f){terrainSwingClock=terrainFlightDuration*.99f;phase=.99f;}
                // A step counts as a step-down only when the target is more than 8 cm below the
                // start.
                bool stepDown=terrainTarget.y<terrainFrom.y-.08f;
                if(stepDown) {
                    Vector3 hip=currentToLocal.MultiplyPoint3x4(authored[Rig.legs[swing].hip].GetColumn(3));
                    float reach=Rig.lengths.x+Rig.lengths.y+Rig.lengths.z-TerrainReachReserve;
                    // If the target is farther from the hip than the full leg length minus the
                    // reserve, the swing is held short of landing until the body moves closer.
                    if(Vector3.Distance(hip,terrainTarget)>reach){phase=Mathf.Min(phase,.99f);terrainSwingClock=Mathf.Min(terrainSwingClock,terrainFlightDuration*.99f);}
                }
                // Level and upward swings move horizontally in stages. They cover terrainApproach
                // by phase .2, hold there until .6, then finish by .85. At phase .7 the eased
                // fraction is smoothstep(.4)=.352 of the way from approach to 1. Step-downs ease
                // straight through instead.
                float travel=stepDown?Mathf.SmoothStep(0f,1f,phase):phase<.2f?terrainApproach*Mathf.SmoothStep(0f,1f,phase/.2f):phase<.6f?terrainApproach:Mathf.Lerp(terrainApproach,1f,Mathf.SmoothStep(0f,1f,(phase-.6f)/.25f));
                points[swing]=Vector3.Lerp(terrainFrom,terrainTarget,travel);
                // On step-downs, rear legs bow sideways by up to 4 cm at mid-swing, which is the
                // sine peak.
                if(stepDown&&Rig.legs[swing].hipRestUnity.z<0f)points[swing]-=Vector3.Cross(Vector3.up,traversalDirection)*Mathf.Sign(Rig.legs[swing].rest.x)*(.04f*Mathf.Sin(Mathf.PI*phase));
                points[swing]+=Vector3.ProjectOnPlane(terrainAirAvoid,Vector3.up);
                float apex=Mathf.Max(terrainFrom.y,terrainTarget.y)+(terrainDescending?SupportRetargetLimit:.075f);
                // The height rises 2.5 cm by phase .2 and climbs to the apex by .6. It stays there
                // until LandingPhaseSpeed, then drops to the target over .15 of the phase.
                points[swing].y=phase<.2f?Mathf.Lerp(terrainFrom.y,terrainFrom.y+.025f,Mathf.SmoothStep(0f,1f,phase/.2f)):phase<.6f?Mathf.Lerp(terrainFrom.y+.025f,apex,Mathf.SmoothStep(0f,1f,(phase-.2f)/.4f)):phase>LandingPhaseSpeed?Mathf.Lerp(apex,terrainTarget.y,Mathf.SmoothStep(0f,1f,(phase-LandingPhaseSpeed)/.15f)):apex;
                soles[swing]=Quaternion.Slerp(terrainFromSole,terrainTargetSole,Mathf.SmoothStep(0f,1f,phase));
                if(stepDown) {
                    float floor=terrainTarget.y;
                    // Casts down from .6 above the start height at each sole offset, and also 3 cm
                    // ahead and 3 cm behind. Only fairly level hits with normal.y > .75 count. The
                    // floor is raised so that no sole point sinks below a hit; 1 mm is added.
                    foreach(Vector3 offset in bridge.poses.walker.rig.legs[swing].soleOffsets)
                        for(int probe=-1;probe<=1;probe++) {
                            Vector3 sample=points[swing]+soles[swing]*offset+traversalDirection*(probe*.03f);
                            if(Physics.Raycast(new Vector3(sample.x,terrainFrom.y+.6f,sample.z),Vector3.down,out RaycastHit hit,2f,bridge.poses.walker.groundMask,QueryTriggerInteraction.Ignore)&&hit.normal.y>.75f)
                                floor=Mathf.Max(floor,hit.point.y-(soles[swing]*offset).y+.001f);
                        }
                    // terrainAirDesired stays .025 above the floor until the last phase step. The
                    // current height follows terrainAirHeight but never goes below the floor.
                    terrainAirDesired=Mathf.Max(terrainTarget.y,floor+(phase<.99f?.025f:0f));
                    points[swing].y=Mathf.Max(floor,terrainAirHeight);
                    // The landing waits while the air height is still more than 2 mm above the
                    // target.
                    if(phase>=1f&&terrainAirHeight>terrainTarget.y+.002f){terrainSwingClock=terrainFlightDuration*.99f;phase=.99f;}
                }
                points[swing].y+=terrainAirAvoid.y;
                if(phase<1f)contacts&=~(1<<swing);
                else{points[swing]=terrainTarget;terrainUpperPitches[swing]=terrainTargetPitch;terrainSwing=-1;terrainRestClock=0f;}
            }
            // A new swing is chosen only when no swing is running, a step is requested, the feet
            // have rested for more than .04 s, and the compact pose is fully blended in.
            if(terrainSwing<0&&terrainRequested&&terrainRestClock>.04f&&compactWeight>.99f) {
                int best=-1;float bestScore=0f;Vector3 bestTarget=Vector3.zero;Quaternion bestSole=Quaternion.identity;
                for(int leg=0;leg<4;leg++) {
                    Vector3 hip=currentToLocal.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3));
                    float advance=Vector3.Dot(points[leg]-hip,traversalDirection);
                    Vector3 target=TerrainFootTarget(leg,hip);
                    if(terrainDescending&&terrainPrepared) {
                        Vector3 side=Vector3.Cross(Vector3.up,traversalDirection);
                        // Once prepared, a descent steps .25 ahead of the current foot instead of
                        // a hip-relative spot, then fixes the side offset the same way
                        // TerrainFootTarget does.
                        target=points[leg]+traversalDirection*.25f;
                        Vector3 plane=terrainLaneKnown?terrainLanePoint:transform.position;
                        target+=side*(Mathf.Sign(Rig.legs[leg].rest.x)*TerrainStanceWidth(leg)-Vector3.Dot(target-plane,side));
                    }
                    Quaternion sole=Quaternion.LookRotation(traversalDirection)*Rig.legs[leg].soleBasis;
                    // Targets with no ground, or more than .55 above or below the current foot,
                    // are skipped.
                    if(!FindGround(leg,target,sole,out Vector3 ground,out _)||Mathf.Abs(ground.y-points[leg].y)>.55f)continue;
                    // On near-level ground, a probe further ahead looks for a step edge of more
                    // than 8 cm that is still within .3 of the foot. If one is found, the foot
                    // lands beyond it.
                    if(Mathf.Abs(ground.y-points[leg].y)<.05f&&FindGround(leg,target+traversalDirection*(terrainDescending?.25f:.2f),sole,out Vector3 further,out _)&&Mathf.Abs(further.y-ground.y)>.08f&&Mathf.Abs(further.y-points[leg].y)<=.3f)ground=further;
                    if(terrainDescending&&Mathf.Abs(ground.y-points[leg].y)<.05f)
                        for(float reachAhead=.35f;reachAhead<=.501f;reachAhead+=.15f)
                            if(FindGround(leg,target+traversalDirection*reachAhead,sole,out Vector3 lower,out _)&&lower.y<points[leg].y-.08f&&points[leg].y-lower.y<=.3f){ground=lower;break;}
                    float distance=Vector3.Distance(points[leg],ground);
                    // Once prepared, a foot already within 4 cm of its target is not moved.
                    if(terrainPrepared&&distance<.04f)continue;
                    bool dropping=terrainDescending&&ground.y<points[leg].y-.08f;
                    if(dropping) {
                        float lowest=ground.y,highest=ground.y;
                        for(int other=0;other<4;other++)if(other!=leg){lowest=Mathf.Min(lowest,points[other].y);highest=Mathf.Max(highest,points[other].y);}
                        // A drop is refused if the new foot height and the other three feet would
                        // span more than .26 in height.
                        if(highest-lowest>.26f)continue;
                    }
                    // Once prepared, feet trailing the hip score higher: with an advance of .1 the
                    // score is .26, and with an advance of .4 the leg is never picked. Before
                    // preparation, the score is simply how far off target the foot is.
                    float score=terrainPrepared?.36f-advance:distance-.06f;
                    // Dropping legs get a large bonus, bigger for front legs, so descents lead
                    // with the front.
                    if(dropping)score+=Rig.legs[leg].hipRestUnity.z>0f?1.5f:1f;
                    // bestScore starts at zero, so only a positive score can start a swing.
                    if(score>bestScore){bestScore=score;best=leg;bestTarget=ground;bestSole=sole;}
                }
                if(best>=0) {
                    terrainSwing=best;terrainAirAvoid=Vector3.zero;
                    terrainSwingClock=terrainSwingAge=0f;
                    terrainFrom=points[best];terrainAirHeight=terrainAirDesired=terrainFrom.y;
                    terrainFromSole=soles[best];terrainTarget=bestTarget;terrainTargetSole=bestSole;
                    terrainFromPitch=terrainUpperPitches[best];terrainTargetPitch=TerrainWorkingAngle(best);
                    float run=Vector3.ProjectOnPlane(bestTarget-terrainFrom,Vector3.up).magnitude;
                    // For a climb of more than 8 cm, the first stage covers only a small share of
                    // the run: a run of .2 gives .05, and the share is capped at .3. So the foot
                    // rises before it moves forward. Other swings cover .6 early.
                    terrainApproach=bestTarget.y>terrainFrom.y+.08f?Mathf.Min(.3f,.01f/Mathf.Max(.01f,run)):.6f;
                    contacts&=~(1<<best);TraversalFailure=null;
                }else if(!terrainPrepared)terrainPrepared=true;
            }
            if(!terrainPrepared||!terrainRequested)return;
            TerrainAdvanceReady=true;
            for(int leg=0;leg<4;leg++) {
                if((contacts&(1<<leg))==0)continue;
                Vector3 hip=currentToLocal.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3));
                // Each grounded foot must be at least this far ahead of its hip before the body
                // advances. When descending, rear legs are allowed -.5, so they may trail.
                float reserve=terrainDescending?Rig.legs[leg].hipRestUnity.z>0f?RearStandingInset:-.5f:.22f;
                if(Vector3.Dot(points[leg]-hip,traversalDirection)<reserve)TerrainAdvanceReady=false;
            }
            // A swing blocks advancing, except during a descent after its first .12 s.
            if(terrainSwing>=0&&(!terrainDescending||terrainSwingClock<.12f))TerrainAdvanceReady=false;
            if(!StepContactsClear())TerrainAdvanceReady=false;
        }
        bool RetryTerrainReach(out string reason) {
            const string unreachable="authored-hinge-unreachable-";
            // Up to four unreachable legs are fixed one after another. A failure whose reason is
            // not a parsable unreachable-leg text ends at once.
            for(int attempt=0;attempt<4;attempt++) {
                if(Rig.PoseAuthored(authored,points,soles,true,out reason,true,false))return true;
                if(reason==null||!reason.StartsWith(unreachable)||!int.TryParse(reason.Substring(unreachable.Length),out int leg))return false;
                Matrix4x4[] original=(Matrix4x4[])authored.Clone();
                float before=TerrainUpperAngle(leg);bool accepted=false;
                for(int trial=1;trial<=240&&correctionTrials>0;trial++) {
                    // Tries angles outward from the rounded current angle: +1, -1, +2, -2, and so
                    // on. Angles outside 25–145 are skipped and use no budget.
                    float angle=Mathf.Round(before)+(trial%2==1?1:-1)*((trial+1)/2);
                    if(angle<25f||angle>145f)continue;
                    correctionTrials--;TerrainHintTrial(original,leg,angle);
                    // A trial is accepted once the pose solves, or once the failure moves to
                    // something other than this leg's reach.
                    if(Rig.PoseAuthored(authored,points,soles,true,out string trialReason,true,false)||trialReason!=unreachable+leg){AcceptTerrainHint(leg,angle,before);accepted=true;break;}
                }
                // If no angle works, the saved pose is restored so the failed trials leave no
                // trace.
                if(!accepted){Array.Copy(original,authored,authored.Length);return false;}
            }
            return Rig.PoseAuthored(authored,points,soles,true,out reason,true,false);
        }
        bool RetryTerrainPose() {
            TraversalFailure=null;
            ObruchnikTerrainSkinGuard guard=bridge.poses.walker.guard;string poseReason;
            for(int leg=0;leg<4;leg++) {
                // Only legs whose rib checks fail are retried. The swinging leg gets twice the
                // trial count.
                if(guard.RibClear(leg)&&guard.RibPairClear(leg))continue;
                Matrix4x4[] original=(Matrix4x4[])authored.Clone();
                float before=TerrainUpperAngle(leg);bool accepted=false;
                for(int trial=1;trial<=(terrainSwing==leg?240:120)&&correctionTrials>0;trial++) {
                    // Legs with step contact search upward first. Otherwise the search first goes
                    // against the sign of the existing correction.
                    float bias=HasStepContact(leg)?1:terrainPitchCorrections[leg]>=0f?-1:1;
                    float angle=Mathf.Round(before)+(trial%2==1?bias:-bias)*((trial+1)/2);
                    if(angle<25f||angle>145f)continue;
                    correctionTrials--;TerrainHintTrial(original,leg,angle);
                    if(Rig.PoseAuthored(authored,points,soles,true,out poseReason,true,false)&&guard.RibClear(leg)&&guard.RibPairClear(leg)){AcceptTerrainHint(leg,angle,before);accepted=true;break;}
                }
                if(!accepted) {
                    Array.Copy(original,authored,authored.Length);
                    Rig.PoseAuthored(authored,points,soles,true,out poseReason,true,false);
                    // A failed pair check alone is tolerated. A leg whose own rib check stays
                    // failed after the restore aborts the retry.
                    if(!guard.RibClear(leg)){TraversalFailure="retry-leg-"+leg+" hint="+before+" / "+guard.LastFailure;TerrainAdvanceReady=false;return false;}
                }
            }
            for(int leg=0;leg<4;leg++) {
                // The second pass tries only ±1 and ±2 degrees on legs pressing more than .5 mm
                // into a step. It keeps an angle only if the depth falls by more than .1 mm.
                float depth=StepContactDepth(leg);
                if(depth<=.0005f)continue;
                Matrix4x4[] original=(Matrix4x4[])authored.Clone();
                float before=TerrainUpperAngle(leg);bool accepted=false;
                for(int trial=1;trial<=4&&correctionTrials>0;trial++) {
                    float angle=Mathf.Round(before)+(trial%2==1?1:-1)*((trial+1)/2);
                    if(angle<25f||angle>145f)continue;
                    correctionTrials--;TerrainHintTrial(original,leg,angle);
                    if(Rig.PoseAuthored(authored,points,soles,true,out poseReason,true,false)&&guard.RibClear(leg)&&StepContactDepth(leg)<depth-.0001f){AcceptTerrainHint(leg,angle,before);accepted=true;break;}
                }
                if(!accepted){Array.Copy(original,authored,authored.Length);Rig.PoseAuthored(authored,points,soles,true,out poseReason,true,false);}
            }
            if(!StepContactsClear())TerrainAdvanceReady=false;
            bool clear=guard.Clear();
            if(!clear)TraversalFailure="retry-final: "+guard.LastFailure;
            return clear;
        }
        void TerrainHintTrial(Matrix4x4[] original,int leg,float angle) {
            // Rebuilds every node's world matrix from the saved pose, keeping each local offset.
            // The parent must come before its child, since the parent's new matrix is used.
            for(int node=0;node<authored.Length;node++) {
                int parent=Rig.nodes[node].parent;
                Matrix4x4 local=parent<0?original[node]:original[parent].inverse*original[node];
                // The upper joint's local rotation is replaced outright by a turn about the up
                // axis; its local offset is kept.
                if(node==Rig.legs[leg].upper)local=Matrix4x4.TRS(local.GetColumn(3),Quaternion.AngleAxis(angle,Vector3.up),Vector3.one);
                authored[node]=parent<0?local:authored[parent]*local;
            }
        }
        void AcceptTerrainHint(int leg,float angle,float before) {
            // Adding the difference makes TerrainUpperAngle return the accepted angle for this leg
            // from now on.
            terrainPitchCorrections[leg]+=angle-before;
            TerrainPoseAdjustments++;
        }
        //==================PASSAGE=============
        internal double MaxPassagePlanningTickMilliseconds{get;private set;}
        /// <summary>
        /// The rear step counts as swinging while a search runs, while a settling landing runs, or
        /// while a started or linked rear step has not landed.
        /// </summary>
        internal bool TimedRearSwinging=>passageSearch!=null||timedSettlingLanding||(timedRearStarted||linkedPassageApproach&&timedRearLeg>=0)&&!timedRearLanded;
        internal bool TimedRearAdvancing=>timedRearStarted&&timedRearLanded;
        /// <summary>
        /// The distance still to go, measured along the step axis from the exit root, never goes
        /// below zero.
        /// </summary>
        internal float TimedRearAdvanceRemaining=>Mathf.Max(0f,TimedRearExitDistance-Vector3.Dot(transform.position-timedRearExitRoot,timedRearAxis));
        internal bool LinkedTimedRearAdvance=>linkedPassageApproach&&TimedRearExitDistance>RearStandingInset;
        float TimedRearExitDistance=>passageSupportPlan.advance;
        float TimedRearCarryLateral=>passageSupportPlan.lateral;

        void QueueTimedRearStep(Vector3 direction,string reason,Collider obstacle) {
            // Rear steps are queued only in narrow, non-clearance passages narrower than 2.4. The
            // obstacle must be a stable collider without a rigidbody. The move must point almost
            // along the portal direction, and the root must be past the portal point.
            if(timedForefoot||!strideCycleActive||!NarrowMode||clearanceMode||PassageWidth>=2.4f||!obstacle||obstacle.attachedRigidbody||!StablePassageObstacle(obstacle)||Vector3.Dot(direction,portalDirection)<.95f||Vector3.Dot(transform.position-portalPoint,portalDirection)<0f)return;
            // A portal point that has moved less than .4 counts as the same passage frame.
            Vector3 frameDelta=portalPoint-timedRearFrame;bool sameFrame=frameDelta.sqrMagnitude<.4f*.4f;
            bool advancedFromLanding=sameFrame&&timedRearAttempts==1&&timedRearFirstLanded&&Vector3.Dot(transform.position-timedRearFirstLandingRoot,portalDirection)>=.06f;
            // In the same frame, a second attempt is allowed only after the first rear step landed
            // and the root moved at least 6 cm further.
            if(sameFrame&&timedRearAttempts>0&&!advancedFromLanding)return;
            if(timedRearLeg>=0&&(!advancedFromLanding||!timedRearLanded))return;
            int leg=BodyStepFailureLeg(reason,out _);
            // Only a leg that is behind the centre (rest.z<0) and named by the failure reason can
            // take a timed step.
            if(leg<0||Rig.legs[leg].rest.z>=0f)return;
            for(int other=0;other<4;other++) {
                if(other!=leg&&!planted[other]) { RequestStrideTouchdown();return; }
                // After a landing, a front foot still within 4 cm ahead of the portal blocks the
                // retry.
                if(advancedFromLanding&&Rig.legs[other].rest.z>0f&&Vector3.Dot(anchors[other]-portalPoint,portalDirection)<.04f)return;
            }
            bool madeTimedProgress=advancedFromLanding&&TimedRearAdvanceRemaining<=SupportRetargetFloorTolerance;
            // The attempt count and landing flag reset only in a new frame. CancelTimedRearStep
            // does not clear them, which is what limits attempts to each frame.
            if(!sameFrame) { timedRearAttempts=0;timedRearFirstLanded=false; }
            CancelTimedRearStep();
            timedRearLeg=leg;timedRearFrame=portalPoint;timedRearAxis=portalDirection;timedRearAttempts++;
            // A search starts only for unlinked approaches with all four feet down, and only if
            // the last step has not already covered the exit distance.
            if(!linkedPassageApproach&&contacts==0xF&&!madeTimedProgress) {BeginPassageSearch(false);AdvancePassageSearch();}
        }
        void PlanLinkedRearBeforeContact(Vector3 direction,Quaternion heading) {
            if(linkedPassageApproach&&strideCycleActive&&timedRearLeg<0&&Vector3.Dot(direction,portalDirection)>=.97f&&Vector3.Dot(transform.position-portalPoint,portalDirection)>=.06f) {
                Vector3 frameDelta=portalPoint-timedRearFrame;
                // .16 is the .4 same-frame radius squared. A frame that already had an attempt is
                // not planned again.
                if(frameDelta.sqrMagnitude<.16000001f&&timedRearAttempts>0)return;
            }else return;
            for(int other=0;other<4;other++) {
                if(Rig.legs[other].rest.z>0f&&Vector3.Dot(anchors[other]-portalPoint,portalDirection)<.04f)return;
            }
            // Probes 12 cm ahead. A clear probe means no rear step is needed yet.
            if(BodyMomentumClear(direction*.12f,heading,out string probeFailure))return;
            Collider probeObstacle=bridge.poses.walker.guard.BlockingCollider;
            if(!probeObstacle||probeObstacle.attachedRigidbody||!StablePassageObstacle(probeObstacle))return;
            int leg=BodyStepFailureLeg(probeFailure,out _);
            if(leg<0||Rig.legs[leg].rest.z>=0f)return;
            if(contacts!=0xF) { RequestStrideTouchdown();return; }
            Vector3 probeRoot=transform.position;
            // The same obstacle seen again within 4 cm of the last probe root (.0016 is that
            // distance squared) is not planned again.
            if(probeObstacle==linkedRearProbeObstacle&&(probeRoot-linkedRearProbeRoot).sqrMagnitude<.0016f)return;
            linkedRearProbeRoot=probeRoot;linkedRearProbeObstacle=probeObstacle;
            timedRearLeg=leg;timedRearFrame=portalPoint;timedRearAxis=portalDirection;timedRearAttempts=1;timedRearFirstLanded=false;
            BeginPassageSearch(true);AdvancePassageSearch();
        }
        bool FinishRejectedStrideLanding() {
            if(!LinkedPassageApproach||timedRearLeg>=0||settlingStrideFeet==0||!StrideCycleResumedFromPlacement)return false;
            int landed=0xF&~contacts;
            // Continues only when exactly one leg is missing from contacts. x&(x-1) is nonzero
            // when more than one bit is set.
            if(landed==0||(landed&(landed-1))!=0)return false;
            int leg=0;while((landed&(1<<leg))==0)leg++;
            Vector3 landedRoot=transform.position;
            // The same leg in the same frame is refused again until the root has moved 12 cm
            // further.
            if(leg==rejectedLandingLeg&&(portalPoint-rejectedLandingFrame).sqrMagnitude<.4f*.4f&&Vector3.Dot(landedRoot-rejectedLandingRoot,portalDirection)<.12f)return false;
            rejectedLandingLeg=leg;rejectedLandingRoot=landedRoot;rejectedLandingFrame=portalPoint;
            ThreeBuffers();
            // The old frame and axis are kept so they can be restored if no landing is found.
            Vector3 oldFrame=timedRearFrame,oldAxis=timedRearAxis;
            timedRearFrame=portalPoint;timedRearAxis=portalDirection;
            timedRearRoot=landedRoot;timedRearHeading=transform.rotation;CapturePassageContacts();
            Vector3 support=threeSupports[leg];Quaternion invariantSole=threeSupportSoles[leg];
            float settleSide=Mathf.Sign(Rig.legs[leg].rest.x);
            Vector3 settleLateral=Vector3.Cross(Vector3.up,timedRearAxis)*settleSide;string failure=null;
            foreach((float advance,float lateral,float rotation) in settlingLandings) {
                Quaternion landingSole=Quaternion.AngleAxis(rotation*settleSide,Vector3.up)*invariantSole;
                // Each settling tuple shifts the support along the axis, moves it sideways toward
                // the body's centre line on the leg's side, and turns the sole on that side.
                Vector3 candidate=support+timedRearAxis*advance-settleLateral*lateral;
                if(!Ground(leg,candidate,landingSole,out candidate,out _))continue;
                Vector3 grounded=candidate;
                if(!KeepFootOutsideShelter(leg,timedRearAxis,landingSole,ref candidate))continue;
                // If keeping the foot outside the shelter moved it, the candidate is grounded
                // again at the new spot.
                if(candidate!=grounded&&!Ground(leg,candidate,landingSole,out candidate,out _))continue;
                var step=new PassageStep{leg=leg,from=support,to=candidate,sole=invariantSole,landingSole=landingSole,lift=SupportRetargetFloorTolerance};
                // Well past the portal, a landing that moves less than 5.5 cm is given a short .10
                // s duration.
                if(Vector3.Dot(landedRoot-portalPoint,portalDirection)>.24f&&Vector3.Distance(support,candidate)<.055f)step.duration=.10f;
                if(ProvePassagePlan(step,0,out failure,null).HasValue) {
                    // A frame that moved more than .4 counts as new, so earlier attempts are
                    // forgotten.
                    if((oldFrame-portalPoint).sqrMagnitude>.4f*.4f) { timedRearAttempts=0;timedRearFirstLanded=false; }
                    AcceptPassagePlan(new PassageSupportPlan(step,0,null,0,-1));
                    timedRearElapsed=0f;timedSettlingLanding=true;
                    StartTimedRearStep("settling-landing-start");
                    return true;
                }
            }
            TimedRearTrace("settling-landing-refused",failure);CancelTimedRearStep();
            timedRearFrame=oldFrame;timedRearAxis=oldAxis;return false;
        }
        void CancelTimedRearStep() {
            // Disposes the search and clears the plan and phase flags. The frame, axis and attempt
            // count stay as they were.
            timedRearLeg=-1;passageSearch?.Dispose();passageSearch=null;
            passageSupportPlan=default;timedRearStarted=timedRearLanded=timedSecondStep=timedForefoot=timedSettlingLanding=false;
        }
    }
}
