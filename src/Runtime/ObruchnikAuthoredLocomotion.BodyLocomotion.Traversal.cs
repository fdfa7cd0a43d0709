/*
 * Holds progress-task state for body traversal, where a positive task means preparing and a
 * negative one means advancing. It also proposes a preparation landing toward the goal, recording
 * its target and any failure for the current task.
 */
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion
{
    internal int BodyProgressAcceptedTask { get; private set; }
    internal int BodyProgressStationaryStepTask { get; private set; }
    internal int BodyProgressFailedTask { get; private set; }
    internal string BodyProgressPreparationFailure { get; private set; }
    internal Vector3 BodyProgressPreparationTarget { get; private set; }
    internal int BodyProgressLine { get; private set; }
    internal double BodyProgressMaxProofMilliseconds { get; private set; }
    internal string BodyProgressProofFailureType { get; private set; }
    internal Vector3 BodyProgressProofAway { get; private set; }
    internal bool BodyProgressPreparing=>bodyProgressTask > 0;
    internal bool BodyProgressAdvancing=>bodyProgressTask < 0;
    internal static float BodyProgressArrivalDistance(Vector3 origin,Vector3 goal)
    {
        // Horizontal distance less 5 mm, capped at RearStandingInset: a goal 0.2 m away gives
        // 0.195 unless the inset is smaller.
        return Mathf.Min(RearStandingInset, Vector3.ProjectOnPlane(goal - origin, Vector3.up).magnitude - 0.005f);
    }
    private bool BodyProgressPreparationAvailable => BodyProgressPreparing && bodyProgressPreparedTask != bodyProgressTask;
    internal void ConfigureBodyProgress(int task, Vector3 goal, int leg) { bodyProgressTask=task; bodyProgressGoal=goal; bodyProgressLeg=leg; }
    internal void ConfigureBodyProgressLine(int task,Vector3 goal,int leg,int line)
    {
        ConfigureBodyProgress(task,goal,leg); BodyProgressLine=line;
        // Reconfiguring the task that last failed clears its recorded failure so it can be tried
        // again.
        if(BodyProgressFailedTask==task)
        {
            BodyProgressFailedTask=0; BodyProgressPreparationFailure=null;
        }
    }
    private bool TryProgressPreparationLanding(int leg,Vector3 start,Quaternion startSole,Vector3 root,Vector3 goal,Quaternion frame,int variant,out Vector3 landing,out Quaternion sole)
    {
        var anatomy=Rig.legs[leg];
        var stanceNormal=startSole*(Quaternion.Inverse(anatomy.soleBasis)*Vector3.up);
        // Variant 0 levels the current sole and moves the foot by the root-to-goal offset, clamped
        // to 0.349 m. Other variants use the frame's sole and a narrowed rest placement at the
        // goal, clamped to 0.17 m.
        sole=variant==0?Quaternion.FromToRotation(stanceNormal,Vector3.up)*startSole:frame*anatomy.soleBasis;
        var desired=variant==0?start+Vector3.ProjectOnPlane(goal-root,Vector3.up):NarrowPlacement(leg,goal+frame*anatomy.rest,sole);
        desired=start+Vector3.ClampMagnitude(Vector3.ProjectOnPlane(desired-start,Vector3.up),variant==0?.349f:.17f);
        // The landing may rise at most 0.14 m and drop at most 0.55 m, and it must move at least
        // 25 mm.
        var succeeded=Ground(leg,desired,sole,out landing,out _)&&landing.y-start.y<=.14f&&start.y-landing.y<=.55f&&(landing-start).sqrMagnitude>=.025f*.025f;
        BodyProgressPreparationVariant=variant; BodyProgressPreparationTarget=succeeded?landing:desired;
        return succeeded;
    }
    private void RecordBodyProgressPreparationFailure(int task,string reason)
    { if(task>0&&task==bodyProgressTask) { BodyProgressFailedTask=task; BodyProgressPreparationFailure=reason; } }
}
