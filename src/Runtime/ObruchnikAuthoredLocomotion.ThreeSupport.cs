/*
 * Plans and runs a change onto three supports for one leg, with the three planted feet held fixed.
 * Admission checks that nothing else owns the body and that all four feet are planted where they
 * are tracked. It then records the origin, heading, base pose and support data, and enters
 * planning. After that, PlanThreeUnit does one fit per call: a lift, a retract, body-carry nodes
 * toward the goal and a landing, then exit fits for each node. ThreeFit moves the transform to
 * each sample, re-fits the passage pose and checks clearance. Aborts, failures before takeoff and
 * recovery handoffs clear the shared phase and leg; ThreeActualSourceCurrent compares the live rig
 * against the recorded base.
 */
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Playables;
using Logger=BepInEx.Logging.Logger;

namespace Obruchnik.Runtime;
public sealed partial class ObruchnikAuthoredLocomotion:MonoBehaviour{
/// <summary>
/// Cleared on every successful admission.
/// </summary>
internal Collider BodyThreeSupportTransientBlocker{get;private set;}
internal int BodyThreeSupportTransientTask{get;private set;}
//Begin an owned three-plus-fourth support change before any body lift.
internal bool BeginBodyThreeSupport(int task,Vector3 goal,int leg,out string reason,double planningUntil=double.NaN,int remainingFits=96,int witnessLeg=-1,int limiterLeg=-1,int contactLeg=-1,Vector3 witnessAway=default(Vector3),Vector3 passageFootOffset=default(Vector3))
{
    reason=null;
    // Rejects non-finite input before any three-support state is written, so a failed call leaves
    // nothing to reset.
    if(!ObruchnikPhysicsNumbers.Finite(goal)||!ObruchnikPhysicsNumbers.Finite(transform.position)||!ObruchnikPhysicsNumbers.Finite(transform.rotation))
    {
        reason="three-nonfinite-admission";
        return false;
    }
    // The leg must be 0 to 3, and no other body owner may be active. Because && binds tighter than
    // ||, the combat check applies only when a combat component is present.
    if(BodyThreeSupportOwns||!BodyFollowing||!NarrowMode||!BodyAdaptiveSupportEnabled||TerrainMode||bodySwing.leg>=0||trajectoryLeg>=0||bodyRepairActive||adaptiveReleaseLeg>=0||bridge.combat&&bridge.combat.MotionControl!=CombatMotionControl.Navigation||bridge.NativeHeld||bridge.NativeGrabberCount>0||leg<0||leg>3)
    {
        reason="three-owner-unavailable";
        return false;
    }
    ThreeBuffers();
    // The mask holds the three supporting legs; for leg 2 it is 15&~4=11, which selects legs 0, 1
    // and 3.
    threeTask=task;threeLeg=leg;threeMask=15&~(1<<leg);threeRejectedLineTask=0;
    threeLine=BodyProgressLine;
    // The fit budget is an absolute value of the running fit counter. With 40 fits already done
    // and the default 96 remaining, the limit is 136; a negative remainingFits adds nothing.
    threeFitLimit=BodyThreeSupportFits+Math.Max(0,remainingFits);
    threeOrigin=transform.position;threeHeading=transform.rotation;threeRequestedGoal=goal;ResetThreePrefixCandidate();threePlanAccepted=false;BodyThreeSupportProvedLength=0;
    // threeMain[0] becomes the base pose. Later fits start from it, and source checks compare the
    // rig against it.
    CaptureThree(threeMain[0]);
    string failure=null;
    // The lambda reports its rejection through the captured failure variable, which becomes the
    // returned reason.
    if(!ThreeProbe(()=>{
        if(!ThreeClear(15,false,out failure))return false;
        Matrix4x4 local=transform.localToWorldMatrix*Rig.nativeToLocal;
        for(int i=0;i<4;i++)
        {
            Matrix4x4 target=TrajectoryLiveFoot(i);
            Vector3 foot=target.GetColumn(3);
            Quaternion solePose=(target*Rig.legs[i].footOffset).rotation;
            Matrix4x4 live=local*Rig.NativeWorld[Rig.legs[i].foot];
            Vector3 native=live.GetColumn(3);
            Quaternion nativeSole=(live*Rig.legs[i].footOffset).rotation;
            // Each foot must be planted and within 0.015 m of its anchor, since 0.000225 is 0.015
            // squared.
            if(!planted[i]||(foot-anchors[i]).sqrMagnitude>.000225f){failure="three-untracked-support:"+i;return false;}
            // Every sole point of the trajectory foot must match the live native foot within 1 mm
            // (1e-6 is 0.001 squared).
            foreach(var sole in Rig.legs[i].soleOffsets)if((foot+solePose*sole-native-nativeSole*sole).sqrMagnitude>1e-6f){failure="three-native-live:"+i;return false;}
            // The plant serials recorded here are later compared by ThreeActualSourceCurrent to
            // detect a re-plant.
            threeSupports[i]=foot;threeSupportSoles[i]=solePose;threeSerials[i]=plantSerial[i];
        }
        // threeLeg was set above, so it is cleared again to leave no half-admitted owner.
        return true;})){reason=failure;threeLeg=-1;return false;}
    InitializeThreeCompound(leg,witnessLeg,limiterLeg);BodyThreeSupportTransientBlocker=null;BodyThreeSupportTransientTask=0;
    threeWitnessAway=witnessAway;
    threeContactLeg=contactLeg;
    threePassageFootOffset=passageFootOffset;
    threeOriginalFoot=threeSupports[leg];threeSole=threeSupportSoles[leg];
    threeVariant=0;
    threePlanEdge=threeExitNode=threeExitTarget=threeExitEdge=0;
    threePlanningExits=threePublished=threeAbortReconciled=threeStagedAbortReconciled=false;threeRejects=0;
    threePhase=ThreePhase.Planning;
    // Planning gets at most two seconds, or less if planningUntil is earlier; at time 10 with
    // planningUntil 11 the deadline is 11.
    threeDeadline=double.IsNaN(planningUntil)?Time.timeAsDouble+2:Math.Min(Time.timeAsDouble+2,planningUntil);
    BodyThreeSupportFailure=null;BodyThreeSupportAcceptedMask=15;ObruchnikDiagnostics.ThreeSupport(bridge,"admitted");
    return true;
}
//Three-only candidate planner: bounded lift and retract, then a flat landing.
bool ThreeCandidate(out string reason)
{
    // Restores the base pose so the hip position is read from the admitted rig, not from a
    // previous probe.
    ApplyThree(threeMain[0],true);
    Matrix4x4 local=transform.localToWorldMatrix*Rig.nativeToLocal;
    // Horizontal vector from the original foot to the swing leg's hip.
    Vector3 anatomyLocked=Vector3.ProjectOnPlane(local.MultiplyPoint3x4(threeMain[0].native[Rig.legs[threeLeg].hip].GetColumn(3))-threeOriginalFoot,Vector3.up);
    float lift=threeVariant==0?.045f:BodySwingLift;
    // Retracts 45% of the way toward the hip, capped at 0.08 m. A 0.1 m offset gives 0.045 m, and
    // a 0.3 m offset gives 0.135 m, capped to 0.08 m.
    Vector3 retract=Vector3.ClampMagnitude(anatomyLocked*.45f,.08f);threeFirstLiftOffset=Vector3.zero;
    // Only the second variant, for the contact leg with a roughly unit witnessAway vector, pushes
    // the foot away from the witness during lift and retract.
    if(threeVariant==1&&threeLeg==threeContactLeg&&threeWitnessAway.sqrMagnitude>.5f)
    {
        threeFirstLiftOffset=threeWitnessAway*.025f;
        retract=Vector3.ClampMagnitude(Vector3.ProjectOnPlane(retract,threeWitnessAway)+threeWitnessAway*.06f,.08f);
    }
    Vector3 airFoot=threeOriginalFoot+retract+Vector3.up*lift;
    // Stored in body-local space so ThreeAirTarget can place the air foot relative to any
    // hypothetical root.
    threeRetractLocal=transform.InverseTransformPoint(airFoot);
    return ThreeLandingCandidate(out reason);
}
bool ThreeLandingCandidate(out string reason)
{
    // Variant 0 moves the foot by the horizontal root displacement; variant 1 asks NarrowPlacement
    // for a spot at the goal.
    Vector3 landing=threeVariant==0
        ?threeOriginalFoot+Vector3.ProjectOnPlane(threeGoal-threeOrigin,Vector3.up)
        :NarrowPlacement(threeLeg,threeGoal+threeHeading*Rig.legs[threeLeg].rest,threeSole);
    // Variant 1 limits horizontal foot travel to 0.17 m from the original foot.
    if(threeVariant==1)landing=threeOriginalFoot+Vector3.ClampMagnitude(Vector3.ProjectOnPlane(landing-threeOriginalFoot,Vector3.up),.17f);
    // The landing must be grounded and must lie within SupportRetargetFloorTolerance of the
    // original foot height.
    if(!Ground(threeLeg,landing,threeSole,out threeLanding,out float normal)||Mathf.Abs(threeLanding.y-threeOriginalFoot.y)>SupportRetargetFloorTolerance){reason="three-no-flat-landing";return false;}
    reason=null;return true;
 }
void ResetThreePrefixCandidate()
{
    // Undoes any shortened goal and node count left by TryThreePrefix.
    threeGoal=threeRequestedGoal;
    threeBodyNodes=ThreeBodyNodes;
    threePrefixCandidate=threePrefixOffered=false;
    BodyThreeSupportPrefixFailure=null;BodyThreeSupportPrefixFailureEdge=-1;
    BodyThreeSupportPrefixFailureStage=null;BodyThreeSupportPrefixFailureSample=0;BodyThreeSupportPrefixFailureRoot=default;
}
/// <summary>
/// Falls back to a shorter plan that ends at the last body node already fitted, and reuses that
/// node's root as the goal.
/// </summary>
bool TryThreePrefix(ThreePose last,string failure,out string reason)
{
    reason=failure;
    // Edges 0 and 1 are lift and retract, so edge minus 2 is the count of finished body nodes.
    int completed=threePlanEdge-2;
    // Allowed once per plan, only with at least four finished nodes out of a full node count, and
    // only when the root has moved at least about 0.06 m horizontally.
    if(completed<4||completed>=ThreeBodyNodes||threeBodyNodes!=ThreeBodyNodes||threePrefixCandidate||Vector3.ProjectOnPlane(last.root-threeOrigin,Vector3.up).magnitude<.059999f)return false;
    threePrefixCandidate=threePrefixOffered=true;
    BodyThreeSupportPrefixFailure=failure;BodyThreeSupportPrefixFailureEdge=threePlanEdge;
    BodyThreeSupportPrefixFailureStage=BodyThreeSupportProbeStage;BodyThreeSupportPrefixFailureSample=BodyThreeSupportProbeSample;
    BodyThreeSupportPrefixFailureRoot=BodyThreeSupportProbeRoot;
    // With a failure at edge 8, completed is 6. The next call sees edge 8 equal to 2+6 and plans
    // the landing from there.
    threeGoal=last.root;threeBodyNodes=completed;
    ApplyThree(threeMain[0],true);return ThreeLandingCandidate(out reason);
}
/// <summary>
/// Applies lossyScale and the given rotation by hand, so the target follows the root being probed,
/// not the live transform.
/// </summary>
Vector3 ThreeAirTarget(Vector3 root,Quaternion rotation){return root+rotation*Vector3.Scale(transform.lossyScale,threeRetractLocal);}
Vector3 ThreeExitTarget(int target){return target==0?threeOriginalFoot:threeLanding;}
/// <summary>
/// Returning true means progress was made or a rejection was handled; returning false means
/// planning failed with reason set.
/// </summary>
bool PlanThreeUnit(out string reason)
{
    BodyThreeSupportProbeVariant=threeVariant;
    BodyThreeSupportPlanEdge=threePlanningExits?threeExitNode:threePlanEdge;
    BodyThreeSupportExitTarget=threePlanningExits?threeExitTarget:-1;
    BodyThreeSupportPlanKind=threePlanningExits?"exit":"main";
    BodyThreeSupportProbeStage="candidate";BodyThreeSupportProbeSample=0;
    BodyThreeSupportProbeRoot=transform.position;BodyThreeSupportProbeFailure=null;
    threeExitAttemptRejected=threePrefixOffered=false;
    // The lift, retract and landing candidate is computed only when the first edge is planned.
    if(threePlanEdge==0&&!ThreeCandidate(out reason))return false;
    if(!threePlanningExits)
    {
        int edge=threePlanEdge;var from=threeMain[edge];Vector3 root,foot;
        // Edge 0 lifts in place and edge 1 retracts. Body edges step the root from the origin
        // toward the requested goal in eighths, so edge 2 is at 1/8 of the way. The last two edges
        // move to the goal and land.
        if(edge==0){root=threeOrigin;foot=threeOriginalFoot+threeFirstLiftOffset+Vector3.up*(threeVariant==0?.045f:BodySwingLift);}
        else if(edge==1){root=threeOrigin;foot=ThreeAirTarget(root,threeHeading);}
        else if(edge<2+threeBodyNodes){root=Vector3.Lerp(threeOrigin,threeRequestedGoal,(edge-1)/8f);foot=ThreeAirTarget(root,threeHeading);}
        else
        {
            root=threeGoal;
            foot=threeLanding;
            // On the first landing edge the foot stays at least at air height, so it does not
            // descend while the body settles.
            if(edge==2+threeBodyNodes)foot.y=Mathf.Max(ThreeAirTarget(root,threeHeading).y,foot.y);
        }
        // Body edges are checked along the carry path, and a failed main edge may turn into a
        // prefix plan.
        if(!ThreeFit(from,root,threeHeading,foot,threeMain[edge+1],edge>=2&&edge<2+threeBodyNodes,out reason))return TryThreePrefix(from,reason,out reason);
        // After the final landing, clearance is checked again with all four legs.
        if(edge==3+threeBodyNodes&&!ThreeClear(15,false,out reason))return false;
        // After 4+threeBodyNodes edges the main plan is complete, and exit planning starts at node
        // 0, edge 0, target 0.
        if(++threePlanEdge==4+threeBodyNodes){threePlanningExits=true;threeExitNode=threeExitEdge=threeExitTarget=0;}
        return true;
    }
    // Each body node, from threeMain[2] on, gets a two-edge exit toward a target, stored as
    // threeExits[2n] and threeExits[2n+1].
    var intent=threeMain[2+threeExitNode];
    Vector3 target=ThreeExitTarget(threeExitTarget);
    // Verify in applied coordinates; the landed sole may sit above the exit target.
    if(threeExitEdge==0)
    {
        ApplyThree(intent,true);
        Vector3 landedSole=((transform.localToWorldMatrix*Rig.nativeToLocal)*intent.native[Rig.legs[threeLeg].foot]).GetColumn(3);
        // The target is raised to the landed sole height so the exit fit never pushes the foot
        // below where it sits.
        target.y=Mathf.Max(target.y,landedSole.y);
    }
    var expectedPrevious=threeExitEdge==0?intent:threeExits[threeExitNode*2];var expectedNext=threeExits[threeExitNode*2+threeExitEdge];
    if(!ThreeFit(expectedPrevious,intent.root,intent.heading,target,expectedNext,false,out reason)||(threeExitEdge==1&&!ThreeClear(15,false,out reason)))
    {
        // If the exit to the original foot fails, the rejection is recorded and the unit retries
        // toward the landing. Returning true with a null reason marks this as handled.
        if(threeExitTarget==0){BodyThreeSupportProbeFailure=reason;threeExitAttemptRejected=true;threeExitTarget=1;threeExitEdge=0;reason=null;return true;}
        return false;
    }
    // After both edges the next node starts again with target 0.
    if(++threeExitEdge==2){threeExitNode++;threeExitTarget=threeExitEdge=0;}
    return true;
}
internal void RequestBodyThreeSupportAbort(string reason)
{
    // Ignored when this code is not the owner or an abort landing is already under way.
    if(!BodyThreeSupportOwns||threePhase==ThreePhase.AbortLand)return;
    BodyThreeSupportFailure=reason;
    if(threeMovingTask)BodyMovingFootAbortRequests++;
    // A compound plan whose preparation landed but whose macro was never published hands off to
    // recovery instead of landing.
    if(threeCompound&&threeCompoundPrepLanded&&!threeCompoundMacroPublished){HandoffThreeRecovery("compound-suffix-cancelled:"+reason);return;}
    // With nothing published the foot never left, so this is a release and not an abort landing.
    if(!threePublished){FailThreeBeforeTakeoff(reason);return;}
    ResetThreeLandingRetry();
    threeAbortReconciled=threeStagedAbortReconciled=threeAbortDirectExitTried=false;
    // The abort landing gets 0.4 s, and the edge and quarter are reset so the landing starts
    // fresh.
    threePhase=ThreePhase.AbortLand;threeDeadline=Time.timeAsDouble+.4;threeEdge=-1;threeQuarter=0;
    BodyThreeSupportAborts++;ObruchnikDiagnostics.ThreeSupport(bridge,"abort-request");
}
//Releasing an untaken three-support reservation is not touchdown failure.
void FailThreeBeforeTakeoff(string reason,bool retryLine=false)
{
    BodyThreeSupportFailures++;BodyThreeSupportFailure=reason;
    if(!threeMovingTask)RecordBodyProgressPreparationFailure(threeTask,reason);
    if(threeMovingTask)EndMovingFootOwner(reason,false);
    // Recording the task allows CanRetryBodyProgressLine to accept a retry of the same task.
    threeRejectedLineTask=retryLine?threeTask:0;
    ObruchnikDiagnostics.ThreeSupport(bridge,"rejected-before-takeoff");
    threePhase=ThreePhase.None;threeLeg=-1;
}
void ResetBodyThreeSupport(){ResetMovingFootOwner();ResetThreeCompound();ResetThreeLandingRetry();threePhase=ThreePhase.None;threeLeg=-1;threeStaged=threePublished=threeRecoveryPending=false;threeAbortReconciled=threeStagedAbortReconciled=false;threeRejectedLineTask=0;}
void ResetThreeLandingRetry(){threeLandingFailure=null;threeLandingRetryUsed=false;threeLandingSettlement.Reset();}
void TraceThreeLandingRetry(string phase)
{
    if(!ObruchnikDiagnostics.Enabled)return;
    var f=threeLandingFailure.Value;
    ObruchnikDiagnostics.Event(bridge,"moving-foot-recovery",new JObject{["phase"]=phase,["leg"]=threeLeg,["firstFailure"]=f.reason,["firstCollider"]=(bool)f.collider?f.collider.name:null,["remaining"]=BodyThreeSupportRemaining,["stableSeconds"]=threeLandingSettlement.StableSeconds});
}
//A line retry is legally possible only before acceptance.
internal bool CanRetryBodyProgressLine(int task){return threeRejectedLineTask==task&&!BodyThreeSupportOwns&&!threePublished&&ThreeActualSourceCurrent();}
void HandoffThreeRecovery(string reason)
{
    BodyThreeSupportFailure=reason;BodyThreeSupportFailures++;
    if(!threeMovingTask)RecordBodyProgressPreparationFailure(threeTask,reason);
    if(threeLandingFailure.HasValue)TraceThreeLandingRetry("released");
    ResetThreeLandingRetry();
    if(threeMovingTask)EndMovingFootOwner(reason,false);
    // Marks recovery as pending and rejects the current body stage, so progress task 0 cannot
    // continue the plan.
    ObruchnikDiagnostics.ThreeSupport(bridge,"handoff-measured-orphan");threeRecoveryPending=true;bodyStageRejected=true;bodyProgressTask=0;threePhase=ThreePhase.None;threeLeg=-1;threeStaged=false;
}
internal JObject BodyThreeLastSourceMismatch{get;private set;}
/// <summary>
/// Always returns false so callers can return it directly; details are stored only when diagnostics
/// are enabled.
/// </summary>
bool ThreeSourceMismatch(string kind,int index=-1,ThreePose initial=null)
{
    if(ObruchnikDiagnostics.Enabled)
    {
        var line=new JObject{["gameTime"]=Time.timeAsDouble,["task"]=threeTask,["phase"]=threePhase.ToString(),["kind"]=kind,["index"]=index,["rootDistance"]=Vector3.Distance(transform.position,threeOrigin),["rootAngle"]=Quaternion.Angle(transform.rotation,threeHeading),["scope"]="Last exact source-comparison rejection. Diagnostics only; original thresholds and result unchanged. Values captured before rejection restoration."};
        if(kind=="plant-serial"){line["expectedSerial"]=threeSerials[index];line["actualSerial"]=plantSerial[index];}
        if(initial!=null)
        {
            // When a pose is passed, index is a bone-binding index, not a leg.
            var bone=Rig.bindings[index].bone;var localPosition=bone.localPosition;var localRotation=bone.localRotation;var localScale=bone.localScale;var expectedRotation=initial.rotation[index];
            line["bone"]=bone.name;
            line["positionDistance"]=Vector3.Distance(localPosition,initial.position[index]);
            line["rotationAngle"]=Quaternion.Angle(localRotation,expectedRotation);
            line["scaleDistance"]=Vector3.Distance(localScale,initial.scale[index]);
            line["expectedPosition"]=new JArray(initial.position[index].x,initial.position[index].y,initial.position[index].z);
            line["actualPosition"]=new JArray(localPosition.x,localPosition.y,localPosition.z);
            line["expectedRotation"]=new JArray(expectedRotation.x,expectedRotation.y,expectedRotation.z,expectedRotation.w);
            line["actualRotation"]=new JArray(localRotation.x,localRotation.y,localRotation.z,localRotation.w);
            line["expectedScale"]=new JArray(initial.scale[index].x,initial.scale[index].y,initial.scale[index].z);
            line["actualScale"]=new JArray(localScale.x,localScale.y,localScale.z);
        }
        BodyThreeLastSourceMismatch=line;
    }
    return false;
}
bool ThreeActualSourceCurrent()
{
    // Tolerances: root within 3 mm (9e-6 is 0.003 squared) and heading within 0.25 degrees.
    if((transform.position-threeOrigin).sqrMagnitude>9e-6f)return ThreeSourceMismatch("root-position");
    if(Quaternion.Angle(transform.rotation,threeHeading)>.25f)return ThreeSourceMismatch("root-rotation");
    for(int i=0;i<4;i++)if(plantSerial[i]!=threeSerials[i])return ThreeSourceMismatch("plant-serial",i);
    // A compound plan compares against its own initial pose instead of the main base pose.
    var expected=threeCompoundInitial??threeMain[0];
    for(int i=0;i<Rig.bindings.Length;i++)
    {
        var bone=Rig.bindings[i].bone;
        // Bone position and scale must match within 0.1 mm (1e-8 is 0.0001 squared), and rotation
        // within 0.01 degrees.
        if((bone.localPosition-expected.position[i]).sqrMagnitude>1e-8f)return ThreeSourceMismatch("bone-position",i,expected);
        if(Quaternion.Angle(bone.localRotation,expected.rotation[i])>.01f)return ThreeSourceMismatch("bone-rotation",i,expected);
        if((bone.localScale-expected.scale[i]).sqrMagnitude>1e-8f)return ThreeSourceMismatch("bone-scale",i,expected);
    }
    return true;
}
bool ThreeFit(ThreePose from,Vector3 root,Quaternion heading,Vector3 foot,ThreePose to,bool carry,out string reason,Quaternion? swingSole=null,int finalSupportMask=0)
{
    if(!ObruchnikPhysicsNumbers.Finite(root)||!ObruchnikPhysicsNumbers.Finite(heading)||!ObruchnikPhysicsNumbers.Finite(foot)){reason="three-nonfinite-target";return false;}
    // Each fit starts from the from pose, so the result does not depend on what an earlier probe
    // left on the rig.
    ApplyThree(from,true);
    if(carry)for(int i=1;i<=2;i++)
    {
        // Samples the carry path at its midpoint and end, checking clearance for the three
        // supporting legs at each.
        transform.SetPositionAndRotation(Vector3.Lerp(from.root,root,i*.5f),Quaternion.Slerp(from.heading,heading,i*.5f));
        BodyThreeSupportProbeStage="carry";BodyThreeSupportProbeSample=i*.5f;BodyThreeSupportProbeRoot=transform.position;
        if(!ThreeClear(threeMask,false,out reason,15))
        {
            reason="three-carry:"+reason;
            return false;
        }
    }
    transform.SetPositionAndRotation(root,heading);
    BodyThreeSupportProbeStage="fit";BodyThreeSupportProbeSample=1;BodyThreeSupportProbeRoot=root;
    // threeTemp keeps the pre-fit pose at the target root for the transition check.
    CaptureThree(threeTemp);
    // The fit is seeded with the from pose's native matrices.
    Array.Copy(from.native,authored,authored.Length);
    for(int i=0;i<4;i++){points[i]=threeSupports[i];soles[i]=threeSupportSoles[i];}
    // The three supports stay fixed, and only the swing leg gets the new foot target and sole.
    points[threeLeg]=foot;soles[threeLeg]=swingSole??threeSole;
    BodyThreeSupportFits++;

    if(!FitPassagePose(out reason,exact:true,preferAuthoredPitch:true)){reason="three-fit:"+reason;return false;}
    CaptureThree(to);
    if(!ThreeTransition(threeTemp,to,out reason,carry,finalSupportMask))
    {
        // A second fit without the preferred authored pitch is tried only in narrow mode for a moving
        // step, and only when the failure names the middle or lower support.
        if(clearanceMode||!NarrowMode||!movingProof&&!threeMovingTask||reason==null||!reason.Contains("_SupportMiddle")&&!reason.Contains("_SupportLower"))return false;
        ApplyThree(threeTemp,true);
        if(!FitPassagePose(out reason,exact:true,preferAuthoredPitch:false))return false;
        CaptureThree(to);
        if(!ThreeTransition(threeTemp,to,out reason,carry,finalSupportMask))return false;
    }
    // The fitted swing foot must land within about 1 mm of the requested target.
    var live=TrajectoryLiveFoot(threeLeg);if(((Vector3)live.GetColumn(3)-foot).sqrMagnitude>1.0000001e-6f){reason="three-foot-target";return false;}
    return true;
}
}
