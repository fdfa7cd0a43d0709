using System.Collections.Generic;
using Obruchnik.Authoring;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
    {
        private IEnumerable<PassageSupportPlan?> CheckPassageCarry(PassageStep step,ThreePose landing,int ticks,float lateral,PassageProof proof,PassageStep? plantedStep)
        {
            if(ticks==0)
                yield break;
            var pose=NewThreePose();
            CopyThree(landing,pose);
            var sideways=Vector3.Cross(Vector3.up,timedRearAxis);
            for(var tick=1;tick<=ticks;tick++)
            {
                var time=0.02f*tick;
                // The sideways offset eases in over 0.18 s and then holds at the full lateral
                // amount.
                var absoluteRoot=timedRearRoot+timedRearAxis*time+sideways*(lateral*Mathf.SmoothStep(0f,1f,time/0.18f));
                var root=absoluteRoot;
                var sampled=CheckPassageSample(step,plantedStep,()=>AdvanceSpiderToRoot(pose,root,0.035f));
                yield return null;
                if(!sampled)
                    yield break;
                // ticks keeps the last tick that passed. It stays 0 if the first tick fails.
                proof.ticks=tick;
            }
        }

        private IEnumerable<PassageSupportPlan?> CheckPassageStep(PassageStep step,int carryTicks,PassageProof proof,ThreePose start,PassageStep? plantedStep)
        {
            var pose=NewThreePose();
            if(!CheckPassageSample(step,plantedStep,()=>PlantTimedStep(start,pose)))
                yield break;
            var ticks=Mathf.CeilToInt(step.Seconds/Time.fixedDeltaTime);
            for(var tick=1;tick<=ticks;tick++)
            {
                // The last tick is clamped to Seconds. For example, 0.05 s at 0.02 gives 3 ticks,
                // and the last one ends at 0.05.
                var elapsed=Mathf.Min(step.Seconds,tick*Time.fixedDeltaTime);
                var sampled=CheckPassageSample(step,plantedStep,()=>AdvanceTimedPlayerContact(pose,timedRearRoot+timedRearAxis*elapsed));
                // Each tick yields once so the search can be spread over frames. A failed sample
                // still costs its frame before the search stops.
                yield return null;
                if(!sampled)
                    yield break;
            }
            proof.landed=true;
            if(proof.landing is not null)CopyThree(pose,proof.landing);
            foreach(var planned in CheckPassageCarry(step,pose,carryTicks,0f,proof,plantedStep))
                yield return planned;
        }

        private IEnumerable<PassageSupportPlan?> FindSupportPlanner(int offeredLeg,bool firstCombinationOnly)
        {
            if(contacts!=15)
                yield break;
            var trailing=-1;
            for(var leg=0;leg<4;leg++)
                if(leg!=offeredLeg&&Rig.legs[leg].rest.z<0f)trailing=leg;
            if(trailing<0)
                yield break;
            var firstPose=NewThreePose();
            var behind=Vector3.Dot(timedRearRoot-portalPoint,timedRearAxis)<0.32f;
            // When behind, the swap leaves offeredLeg with the lower PassageTrailing value, so
            // that leg steps first in order 0.
            if(behind&&PassageTrailing(trailing)<PassageTrailing(offeredLeg))(offeredLeg,trailing)=(trailing,offeredLeg);
            var orders=firstCombinationOnly?1:2;
            var targets=firstCombinationOnly?1:pairedRearTargets.Length;
            for(var order=0;order<orders;order++)
            {
                var firstLeg=order!=0?trailing:offeredLeg;
                var secondLeg=order!=0?offeredLeg:trailing;
                for(var index=0;index<targets;index++)
                {
                    // When behind, the first five targets are tried in the order 4, 0, 1, 2, 3, so
                    // target 4 comes first.
                    var primary=behind&&index<=4?(index==0?4:index-1):index;
                    if(!LinkedRearSwingTarget(firstLeg,pairedRearTargets[primary],out var first))
                        continue;
                    // firstPose is shared. Each first step that lands overwrites it, and the
                    // second step then starts from it.
                    var firstProof=new PassageProof{landing=firstPose};
                    IEnumerable<PassageSupportPlan?> firstPlan=CheckPassageStep(first,0,firstProof,null,null);
                    foreach(var planned in firstPlan)
                        yield return planned;
                    if(!firstProof.landed)
                    {passageSearchFailure=firstProof.failure;continue;}
                    for(var secondary=0;secondary<targets;secondary++)
                    {
                        var secondTarget=pairedRearTargets[firstCombinationOnly?1:secondary];
                        var second=default(PassageStep);
                        if(!ThreeProbe(()=>
                        {
                            second.SetLeg(secondLeg,Rig.legs[secondLeg].rest.x,-ThreeClamp,Rig.legs[secondLeg].rest.y,Rig.legs[secondLeg].rest.z,secondTarget.Item1,secondTarget.Item2,secondTarget.Item3,secondTarget.Item4,0.18f);
                            return AdvanceSpider(firstPose,second,false);
                        }))
                        {
                            yield return null;
                            continue;
                        }
                        var secondProof=new PassageProof();
                        IEnumerable<PassageSupportPlan?> secondPlan=CheckPassageStep(second,22,secondProof,firstPose,first);
                        foreach(var planned in secondPlan)
                            yield return planned;
                        // With a single combination, the full 22 carry ticks must hold. Otherwise
                        // 12 are enough.
                        if(secondProof.ticks>=(firstCombinationOnly?22:12))
                        {
                            // The second step may last one tick less than it stayed supported, at
                            // 0.02 s per carry tick: 22 ticks give 0.42 s.
                            yield return new PassageSupportPlan(first,(secondProof.ticks-1)*0.02f,second,default(float),-1);
                            yield break;
                        }
                        passageSearchFailure=secondProof.failure;
                    }
                }
            }
        }
    }
}
