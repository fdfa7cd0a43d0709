/*
 * Drives a four-legged body over ground found by downward raycasts, placing each foot only where
 * its whole sole lies flat. Initialize places the body and feet and must run first. Each tick,
 * Advance (called by FixedUpdate when following a NavMeshAgent) or FollowPhysical (when something
 * else moves the transform) advances a gait phase. FeetStep then starts and animates swings, and
 * SafePose poses the rig, searching knee angles if the skin guard reports contact. Feet, knee
 * preferences and phase are snapshotted first and restored on failure, which sets Blocked and
 * BlockReason.
 */
using System;
using UnityEngine;
using UnityEngine.AI;

namespace Obruchnik.Technical;

/// <summary>
/// Order -100 runs this FixedUpdate before components left at the default order 0.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class ObruchnikTerrainWalker : MonoBehaviour
{
    /// <summary>
    /// Landing tries these forward shifts in order: none, then alternating steps of 2.5 cm out to
    /// 15 cm either way, so the nearest flat spot wins.
    /// </summary>
    private static readonly float[] searchOffsets =
    {
        0f,0.025f,-0.025f,0.05f,-0.05f,0.075f,-0.075f,
        0.1f,-0.1f,0.125f,-0.125f,0.15f,-0.15f
    };
    /// <summary>
    /// Spans within one gait cycle; they sum to 3.0, the period Cycle divides phase by.
    /// </summary>
    private static readonly float[] cycleSpans = {0.91f,1.12f,0.97f};
    /// <summary>
    /// Per-leg phase offsets for walking; running uses 0 and 0.5 by leg parity instead.
    /// </summary>
    private static readonly float[] walkOffsets = {0f,0.5f,0.25f,0.75f};
    /// <summary>
    /// While swing is set, the foot moves from start to target over duration, peaking at apex;
    /// cycle records the gait cycle whose swing it began, and -1 means none, so the next cycle may
    /// step.
    /// </summary>
    [Serializable] public struct Foot
    {
        public Vector3 position,start,target;
        public Quaternion rotation,startRotation,targetRotation;
        public bool swing;
        public float elapsed,duration,apex;
        public int cycle;
    }
    public ObruchnikTerrainRig rig;
    public ObruchnikTerrainSkinGuard guard;
    public NavMeshAgent agent;
    public LayerMask groundMask = (1<<18);
    /// <summary>
    /// A requestedSpeed above 2 selects the run gait and raises the on-steps speed cap from 0.9 to
    /// 1.8.
    /// </summary>
    public float requestedSpeed = 1.2f, stanceHalfLength = 0.35f, maxBodyPitch = 20f;
    public bool driveFromAgent;
    public bool physicalRoot;
    public Foot[] feet = new Foot[4];
    /// <summary>
    /// saved and savedKnee hold the pre-step snapshot that failed steps roll back to; points and
    /// soles are reused as inputs to rig.Pose.
    /// </summary>
    private readonly Foot[] saved = new Foot[4];
    private readonly Vector3[] points = new Vector3[4];
    private readonly Quaternion[] soles = new Quaternion[4];
    private readonly float[] savedKnee = new float[4];
    /// <summary>
    /// phase is the gait position in Cycle units, pitch the smoothed body pitch in degrees, and
    /// speed the horizontal speed in metres per second.
    /// </summary>
    private float phase,pitch,speed;
    public int KneeAdjustments {get;private set;}
    public bool Blocked {get;private set;}
    public string BlockReason {get;private set;}
    public bool OnSteps {get;private set;}
    public float ActualSpeed {get;private set;}
    public float HorizontalTravel {get;private set;}
    public int Landings {get;private set;}
    public int RejectedPoses {get;private set;}
    public float MaximumReachError {get;private set;}
    /// <summary>
    /// True once blocked and stopped for over a second; stoppedSeconds only grows in Advance, and
    /// Retry clears it.
    /// </summary>
    public bool NeedsReplan=>Blocked&&stoppedSeconds>1f;
    private bool initialized;
    private float stoppedSeconds;

    /// <summary>
    /// Clamped quintic smoothstep 10x³−15x⁴+6x⁵: 0→0, 0.5→0.5, 1→1, with zero slope at both ends so
    /// swings start and stop smoothly.
    /// </summary>
    static float Q(float x){x=Mathf.Clamp01(x);return x*x*x*(10+x*(-15+6*x));}
    /// <summary>
    /// Casts from 0.65 m above p down 2.15 m, so ground from 0.65 m above to 1.5 m below p is
    /// found; a surface whose normal y is 0.9 or less (steeper than about 26°) counts as no ground.
    /// </summary>
    bool Height(Vector3 p,out float y)
    {
        if(Physics.Raycast(p+Vector3.up*0.65f,Vector3.down,out RaycastHit h,2.15f,groundMask,QueryTriggerInteraction.Ignore)&&h.normal.y>.9f){y=h.point.y;return true;}
        y=0;return false;
    }
    /// <summary>
    /// True, meaning stepped or uneven, when p has no ground, or when any sample every 0.3 m out to
    /// about 2.4 m ahead or behind lacks ground or differs from p's height by over 8 cm.
    /// </summary>
    bool TerrainNear(Vector3 p,Vector3 direction)
    {
        if(!Height(p,out float center))return true;
        for(float d=.3f;d<=2.4f;d+=.3f)
            if(!Height(p+direction*d,out float ahead)||!Height(p-direction*d,out float behind)||Mathf.Abs(ahead-center)>.08f||Mathf.Abs(behind-center)>.08f)return true;
        return false;
    }
    /// <summary>
    /// Each sole offset is rotated and raycast; contact is ground height minus that offset's
    /// height, so contacts agreeing within 1 mm mean the sole lies flat. Example: offsets at local
    /// y 0 over ground at 1.2 give contacts of 1.2 and a target y of 1.2. Fails if no shift fits.
    /// </summary>
    bool Landing(int i,Vector3 desired,Quaternion rotation,out Vector3 target)
    {
        Vector3 forward=transform.forward;
        foreach(float lead in searchOffsets)
        {
            Vector3 sole=desired+forward*lead;float min=10000,max=-10000;bool ok=true;
            foreach(Vector3 local in rig.legs[i].soleOffsets)
            {
                Vector3 p=rotation*local;
                if(!Height(sole+p,out float y)){ok=false;break;}
                float contact=y-p.y;min=Mathf.Min(min,contact);max=Mathf.Max(max,contact);
            }
            if(ok&&max-min<.001f){target=new Vector3(sole.x,(min+max)/2,sole.z);return true;}
        }
        target=default;return false;
    }
    /// <summary>
    /// Local stance spot: 0.82 m to the side for legs 0 and 1, which ApplyPose treats as the front
    /// pair, 0.62 m for legs 2 and 3, keeping each rest pose's signs; height is zeroed for Landing
    /// to resolve.
    /// </summary>
    Vector3 Nominal(int i,bool steps)
    {
        Vector3 p=rig.legs[i].rest;
        p.x=Mathf.Sign(p.x)*(i<2?.82f:.62f);
        p.z=Mathf.Sign(p.z)*stanceHalfLength;
        p.y=0;
        return p;
    }
    public void Initialize(Vector3 position,Quaternion heading)
    {
        transform.SetPositionAndRotation(position,heading);
        // With an authored standing delegate, feet are copied from their bound foot bones,
        // skipping terrain search, SafePose and rig.Commit; a false result throws.
        if(InitializeStanding!=null)
        {
            if(!InitializeStanding())throw new InvalidOperationException("Authored standing pose invalid");
            for(int i=0;i<4;i++)
            {
                var binding=Array.Find(rig.bindings,b=>b.node==rig.legs[i].foot);
                feet[i]=new Foot{position=binding.bone.position,rotation=binding.bone.rotation,cycle=-1};
            }
            phase=pitch=speed=0;physicalSettling=false;initialized=true;Blocked=false;BlockReason=null;return;
        }
        // Terrain path: reset the rig and counters, then find a flat whole-sole landing for each
        // foot, throwing if any leg has none.
        rig.Rest();physicalSettling=false;phase=pitch=speed=0;HorizontalTravel=0;RejectedPoses=Landings=0;Blocked=false;BlockReason=null;stoppedSeconds=0;
        OnSteps=TerrainNear(position,heading*Vector3.forward);
        for(int i=0;i<4;i++)
        {
            Quaternion basis=heading*rig.legs[i].soleBasis;
            Vector3 desired=position+heading*Nominal(i,OnSteps);
            if(!Landing(i,desired,basis,out Vector3 target))throw new InvalidOperationException("Spawn lacks whole-sole support: "+i);
            feet[i]=new Foot{position=target,rotation=basis,cycle=-1};
        }
        // Root height is the lowest foot minus 0.11 m, the same offset ApplyPose uses.
        float min=float.PositiveInfinity;foreach(Foot f in feet)min=Mathf.Min(min,f.position.y-.11f);
        transform.position=new Vector3(position.x,min,position.z);
        initialized=true;
        // 110 sits inside the 50 to 130 band SafePose searches.
        for(int i=0;i<4;i++)rig.preferredKnee[i]=110;
        string reason;
        // dt 0 makes ApplyPose snap height and pitch without smoothing.
        if(!SafePose(0,out reason))throw new InvalidOperationException("Initial terrain pose invalid: "+reason+" "+guard?.LastFailure);
        rig.Commit();
    }
    /// <summary>
    /// Splits phase into cycles of 3 and finds the span within; q is the fraction through it and id
    /// counts spans overall. Example: p 4.5 gives cycle 1 and local 1.5, which passes the 0.91 span
    /// to leave 0.59 in span 1, so size 1.12, q about 0.53, id 4.
    /// </summary>
    void Cycle(float p,out int id,out float q,out float size)
    {
        int cycle=Mathf.FloorToInt(p/3f);float local=p-cycle*3;int span=0;
        for(;span<2&&local>=cycleSpans[span];local-=cycleSpans[span],span++){}
        size=cycleSpans[span];q=local/size;id=cycle*3+span;
    }
    bool FeetStep(Vector3 next,Vector3 direction,float dt,bool startNew,out string reason)
    {
        bool run=requestedSpeed>2;
        // lift scales stride and swing time: 0.3 on steps, 0.5 for a physically driven run, else
        // 0.8. sixty is the q a foot must pass before lifting.
        float lift=OnSteps?.3f:physicalRoot&&run?.5f:.8f,sixty=run?.52f:.65f;
        for(int i=0;i<4;i++)
        {
            Foot f=feet[i];
            // Running pairs legs by parity half a cycle apart; walking staggers all four.
            float off=run?(i%2==0?0:.5f):walkOffsets[i];
            Cycle(phase+off,out int cycle,out float q,out float span);
            // Counts feet started earlier in this loop too, so a gait step only starts while fewer
            // than two feet are airborne.
            int swinging=0;foreach(Foot other in feet)if(other.swing)swinging++;
            // A new step needs a planted foot, steps allowed, no heading settle, q past sixty, and
            // a later cycle than its last step.
            if(!f.swing&&startNew&&!physicalSettling&&swinging<2&&q>=sixty&&cycle>f.cycle)
            {
                f.start=f.position;f.startRotation=f.rotation;
                Quaternion heading=Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized);
                f.targetRotation=(physicalRoot?heading:transform.rotation)*rig.legs[i].soleBasis;
                // Planned speed is at least the current speed, else 80% of requestedSpeed, capped
                // on steps at 1.8 running or 0.9 walking.
                float target=Mathf.Max(speed,.8f*Mathf.Min(requestedSpeed,OnSteps?(run?1.8f:.9f):requestedSpeed));
                // Swing covers the span after sixty. Example walking on flat ground at
                // requestedSpeed 1.2 from rest, span 1.12: target 0.96, duration
                // 0.35×0.8×1.12/0.96 ≈ 0.33 s.
                float duration=(1-sixty)*lift*span/Mathf.Max(target,.5f);
                // A physical root previews speed rising at 4 m/s² during the swing, capped at
                // requestedSpeed.
                float preview=physicalRoot?Mathf.Min(requestedSpeed,speed+4f*duration):speed;
                // Lead is travel during the swing plus half the stance span; below 3 cm/s it is
                // zero, so feet re-plant in place.
                float forwardDistance=speed>.03f?duration*preview+sixty*lift*span/2:0;
                Vector3 nominal=next+transform.rotation*Nominal(i,OnSteps)+direction*forwardDistance;
                // The whole step fails if a foot has no flat landing or would change height by
                // over 0.65 m.
                if(!Landing(i,nominal,f.targetRotation,out f.target)){reason="missing-whole-sole-support-"+i;return false;}
                if(Mathf.Abs(f.target.y-f.position.y)>.65f){reason="step-height-out-of-range-"+i;return false;}
                // Apex clears the higher end by 6 cm on flat ground with a physical root, else 15
                // cm.
                f.swing=true;f.elapsed=0;f.duration=duration;f.cycle=cycle;f.apex=Mathf.Max(f.position.y,f.target.y)+(physicalRoot&&!OnSteps?.06f:.15f);
            }
            if(f.swing)
            {
                f.elapsed+=dt;
                float x=Mathf.Clamp01(f.elapsed/f.duration);
                // Horizontal motion runs only from 20% to 80% of the swing, while the foot rises
                // over the first 28% and lowers over the last 28%, so it lifts before moving and
                // lands after.
                float horizontal=Q((x-.2f)/.6f);
                f.position=Vector3.Lerp(f.start,f.target,horizontal);
                f.position.y=x<.28f?Mathf.Lerp(f.start.y,f.apex,Q(x/.28f)):x>.72f?Mathf.Lerp(f.apex,f.target.y,Q((x-.72f)/.28f)):f.apex;
                f.rotation=Quaternion.Slerp(f.startRotation,f.targetRotation,Q(x));
                if(x>=1){f.swing=false;f.position=f.target;f.rotation=f.targetRotation;Landings++;}
            }
            feet[i]=f;
        }
        reason=null;return true;
    }
    /// <summary>
    /// Body height eases toward the lowest foot minus 0.11 m, capped so every hip stays within 2.05
    /// m of its foot; pitch eases toward the rear-to-front foot slope.
    /// </summary>
    bool ApplyPose(float dt,out string reason)
    {
        // swing adds 0.25 per airborne foot, so 0 to 1; it lifts the hips by up to 7 mm.
        float ground=float.PositiveInfinity,swing=0;
        for(int i=0;i<4;i++)
        {
            points[i]=feet[i].position;soles[i]=feet[i].rotation;ground=Mathf.Min(ground,points[i].y-.11f);if(feet[i].swing)swing+=.25f;
        }
        Vector3 before=transform.position;
        // Height eases with a 45 ms time constant; dt 0.02 closes about 36% of the gap.
        float y=dt==0?ground:Mathf.Lerp(before.y,ground,1-Mathf.Exp(-dt/.045f));
        float rear=Mathf.Min(feet[2].position.y,feet[3].position.y),front=Mathf.Min(feet[0].position.y,feet[1].position.y);
        Vector3 rearC=(feet[2].position+feet[3].position)/2,frontC=(feet[0].position+feet[1].position)/2;
        // Lower rear foot height above lower front foot, over their forward separation of at least
        // 0.4 m. Example: 0.2 m over 0.7 m gives about 16°, clamped to ±maxBodyPitch.
        float targetPitch=Mathf.Clamp(Mathf.Atan2(rear-front,Mathf.Max(.4f,Vector3.Dot(rearC-frontC,transform.forward)))*Mathf.Rad2Deg,-maxBodyPitch,maxBodyPitch);
        pitch=dt==0?targetPitch:Mathf.Lerp(pitch,targetPitch,1-Mathf.Exp(-dt/.04f));
        for(int i=0;i<4;i++)
        {
            // Hip rest position pitched about the point 1.84 m up, then lifted by bodyLift and the
            // swing offset.
            Vector3 hip=Quaternion.Euler(-pitch,0,0)*(rig.legs[i].hipRestUnity-Vector3.up*1.84f)
                +Vector3.up*(1.84f+rig.bodyLift+.007f*swing);
            Vector3 d=before+transform.rotation*hip-points[i];
            // A foot within 2.05 m horizontally caps root height so its hip stays at most 2.05 m
            // away; farther feet add no cap.
            float encloses=2.05f*2.05f-d.x*d.x-d.z*d.z;
            if(encloses>0)y=Mathf.Min(y,points[i].y+Mathf.Sqrt(encloses)-hip.y);
        }
        // With a physical root the transform belongs to its driver, so only the legs are posed.
        if(!physicalRoot)transform.position=new Vector3(before.x,y,before.z);
        bool solved=rig.Pose(points,soles,pitch,.007f*swing,out reason);
        // Running maximum, never lowered within this class.
        MaximumReachError=Mathf.Max(MaximumReachError,rig.MaxReachError);
        return solved;
    }
    /// <summary>
    /// If the guard reports contact, each leg's preferred knee is tried outward from its current
    /// value: +1, −1, +2, −2, up to ±80, skipping values outside 50 to 130. From 110 that tries
    /// 111, 109, 112, then only lower values past 130. A fitting value is kept; failure restores
    /// that leg's value and returns the guard's LastFailure, leaving earlier legs changed, so
    /// callers restore savedKnee.
    /// </summary>
    bool SafePose(float dt,out string reason)
    {
        if(!ApplyPose(dt,out reason))return false;
        if(!guard||guard.Clear())return true;
        // 0.00175 per airborne foot equals ApplyPose's 0.007 × 0.25, so repair poses use the same
        // hip lift.
        float swing=0;foreach(Foot f in feet)if(f.swing)swing+=.00175f;
        for(int leg=0;leg<4;leg++)
        {
            if(guard.ClearLeg(leg))continue;
            float center=rig.preferredKnee[leg];bool repaired=false;
            for(int k=1;k<=160;k++)
            {
                float candidate=center+((k%2==1)?1:-1)*((k+1)/2);
                if(candidate<50||candidate>130)continue;
                rig.preferredKnee[leg]=candidate;
                if(rig.Pose(points,soles,pitch,swing,out _)&&guard.ClearLeg(leg)){repaired=true;KneeAdjustments++;break;}
            }
            if(!repaired){rig.preferredKnee[leg]=center;reason=guard.LastFailure;return false;}
        }
        // The second pass handles arm self-contact, and a candidate must also keep that leg clear.
        for(int leg=0;leg<4;leg++)
        {
            if(guard.ArmSelfClear(leg))continue;
            float center=rig.preferredKnee[leg];bool repaired=false;
            for(int k=1;k<=160;k++)
            {
                float candidate=center+((k%2==1)?1:-1)*((k+1)/2);
                if(candidate<50||candidate>130)continue;
                rig.preferredKnee[leg]=candidate;
                if(rig.Pose(points,soles,pitch,swing,out _)&&guard.ClearLeg(leg)&&guard.ArmSelfClear(leg)){repaired=true;KneeAdjustments++;break;}
            }
            if(!repaired){rig.preferredKnee[leg]=center;reason=guard.LastFailure;return false;}
        }
        bool ok=guard.Clear();reason=ok?null:guard.LastFailure;return ok;
    }
    /// <summary>
    /// Sets the baseline FollowPhysical measures from, so its next call sees no movement.
    /// </summary>
    public void ResetPhysicalTracking()
    {
        physicalPrevious=transform.position;physicalHeading=transform.rotation;havePhysicalPrevious=true;
    }
    /// <summary>
    /// Allowed only with all feet planted; phase and cycle markers restart so the new gait can step
    /// at once.
    /// </summary>
    public void ChangePhysicalMode(float value)
    {
        if(!AllPlanted)throw new InvalidOperationException("Plant feet before changing gait");
        requestedSpeed=value;phase=0;
        for(int i=0;i<feet.Length;i++){var f=feet[i];f.cycle=-1;feet[i]=f;}
    }
    /// <summary>
    /// Call repeatedly until true. Each call starts at most one 0.15 s corrective swing for the
    /// first foot off its nominal spot by 2 cm or 1° and returns false; FeetStep must run to finish
    /// it. Once all feet match, settling ends and phase, cycles and tracking reset.
    /// </summary>
    public bool PreparePhysicalHeading()
    {
        physicalSettling=true;
        if(!AllPlanted)return false;
        Quaternion heading=Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward,Vector3.up).normalized);
        for(int i=0;i<4;i++)
        {
            Quaternion target=heading*rig.legs[i].soleBasis;
            if(!Landing(i,transform.position+heading*Nominal(i,OnSteps),target,out Vector3 pivot))
            {
                Blocked=true;BlockReason="pivot-lacks-whole-sole-support";return false;
            }
            if(Vector3.Distance(feet[i].position,pivot)>=.02f||Quaternion.Angle(feet[i].rotation,target)>=1)
            {
                Foot f=feet[i];f.start=f.position;f.startRotation=f.rotation;f.target=pivot;f.targetRotation=target;
                f.swing=true;f.elapsed=0;f.duration=.15f;f.apex=Mathf.Max(f.position.y,pivot.y)+.06f;feet[i]=f;
                return false;
            }
        }
        physicalSettling=false;
        phase=0;for(int i=0;i<4;i++){var f=feet[i];f.cycle=-1;feet[i]=f;}
        ResetPhysicalTracking();
        return true;
    }
    /// <summary>
    /// Set while PreparePhysicalHeading realigns feet; FeetStep starts no gait steps during it.
    /// </summary>
    bool physicalSettling;
    /// <summary>
    /// When set, Initialize uses it instead of the terrain search and throws if it returns false.
    /// </summary>
    public Func<bool> InitializeStanding;
    Vector3 physicalPrevious;Quaternion physicalHeading;bool havePhysicalPrevious;
    /// <summary>
    /// Measures horizontal distance and yaw change since the previous call, then steps and poses
    /// the feet. Example: 0.016 m in dt 0.02 on flat walking ground gives speed 0.8 m/s and adds
    /// 0.02 to phase. Yaw is compared per call, in degrees.
    /// </summary>
    public bool FollowPhysical(float dt,out string reason)
    {
        if(!initialized){reason="not-initialized";return false;}
        if(!havePhysicalPrevious)ResetPhysicalTracking();
        Vector3 position=transform.position;
        float measuredSpeed=new Vector2(position.x-physicalPrevious.x,position.z-physicalPrevious.z).magnitude;
        Vector3 previousForward=physicalHeading*Vector3.forward,currentForward=transform.forward;
        float yawRate=Mathf.Abs(Mathf.Atan2(Vector3.Cross(previousForward,currentForward).y,Vector3.Dot(previousForward,currentForward))*Mathf.Rad2Deg);
        physicalPrevious=position;physicalHeading=transform.rotation;
        // On failure only feet, knee preferences and phase return to this snapshot.
        Array.Copy(feet,saved,4);Array.Copy(rig.preferredKnee,savedKnee,4);
        float savedPhase=phase;
        speed=measuredSpeed/Mathf.Max(.001f,dt);ActualSpeed=speed;HorizontalTravel+=measuredSpeed;
        OnSteps=TerrainNear(position,transform.forward);
        phase+=measuredSpeed/(OnSteps?.3f:requestedSpeed>2?.5f:.8f)+(yawRate>.003f?.9f*dt:0);
        if(FeetStep(position,transform.forward,dt,speed>.03f||yawRate>.003f,out reason)&&SafePose(dt,out reason))
        {
            rig.Commit();Blocked=false;BlockReason=null;
            PoseCommitted?.Invoke();
            return true;
        }
        Array.Copy(saved,feet,4);Array.Copy(savedKnee,rig.preferredKnee,4);phase=savedPhase;
        Blocked=true;BlockReason=reason;
        return false;
    }
    public event Action PoseCommitted;
    public bool AllPlanted {get{foreach(Foot f in feet)if(f.swing)return false;return true;}}
    /// <summary>
    /// Ready only on level ground, unblocked, with all feet down and speed under 5 mm/s.
    /// </summary>
    public bool CombatHandOffReady=>!OnSteps&&!Blocked&&AllPlanted&&speed<.005f;
    public bool TryStartAttack(bool low)=>false;
    /// <summary>
    /// On failure it rolls back, stops, and retries in place without new steps; the rig is
    /// committed either way, and the result reports the first attempt.
    /// </summary>
    public bool Advance(float command,Vector3 direction,float dt)
    {
        if(!initialized)throw new InvalidOperationException("Initialize before movement");
        direction.y=0;
        if(direction.sqrMagnitude>.00001f)direction.Normalize();else direction=transform.forward;
        Array.Copy(feet,saved,4);Array.Copy(rig.preferredKnee,savedKnee,4);
        Vector3 beforePosition=transform.position;Quaternion beforeRotation=transform.rotation;
        float beforePhase=phase,beforePitch=pitch;int beforeLandings=Landings;
        // Stepped terrain along either the facing or the travel direction selects the on-steps
        // limits.
        OnSteps=TerrainNear(beforePosition,transform.forward)||TerrainNear(beforePosition,direction);
        float limit=OnSteps?(requestedSpeed>2?1.8f:.9f):requestedSpeed;
        // Speed ramps at 8 m/s² toward the command, or to zero while blocked. Example: from rest
        // with command 1.2 and dt 0.02, speed becomes 0.16.
        speed=Mathf.MoveTowards(speed,Blocked?0:Mathf.Min(command,limit),dt*8);
        Vector3 next=beforePosition+direction*(speed*dt);
        // Pivoting needs near-zero command and speed and a heading error over 1°; on steps it is
        // refused and blocks.
        bool pivotInPlace=command<.005f&&speed<.03f&&Vector3.Angle(transform.forward,direction)>1f;
        if(pivotInPlace&&OnSteps){Blocked=true;BlockReason="turn-requires-level-landing";pivotInPlace=false;}
        // Turn rate is 180°/s while moving and 5°/s when pivoting.
        if(speed>.01f||pivotInPlace)transform.rotation=Quaternion.RotateTowards(transform.rotation,Quaternion.LookRotation(direction),dt*(pivotInPlace?5:180));
        transform.position=next;
        // Pivoting advances phase as if walking at 0.9 m/s, so feet still cycle.
        phase+=(pivotInPlace?.9f:speed)*dt/(OnSteps?.3f:.8f);
        bool ok=FeetStep(next,direction,dt,!Blocked&&(speed>.03f||pivotInPlace),out string reason)&&SafePose(dt,out reason);
        if(!ok)
        {
            RejectedPoses++;Blocked=true;BlockReason=reason;
            Array.Copy(saved,feet,4);Array.Copy(savedKnee,rig.preferredKnee,4);phase=beforePhase;pitch=beforePitch;Landings=beforeLandings;speed=0;
            transform.SetPositionAndRotation(beforePosition,beforeRotation);
            if(!FeetStep(beforePosition,direction,dt,false,out reason)||!SafePose(dt,out reason))
            {
                // Last resort: restore the snapshot and pose it through the rig without the guard,
                // ignoring the result.
                Array.Copy(saved,feet,4);pitch=beforePitch;Landings=beforeLandings;transform.SetPositionAndRotation(beforePosition,beforeRotation);
                float swing=0;for(int i=0;i<4;i++){points[i]=feet[i].position;soles[i]=feet[i].rotation;if(feet[i].swing)swing+=.25f;}
                rig.Pose(points,soles,pitch,.007f*swing,out reason);
            }
        }
        // Commits even after failure, so the rig shows the rolled-back pose.
        rig.Commit();
        Vector3 movement=transform.position-beforePosition;
        ActualSpeed=new Vector2(movement.x,movement.z).magnitude/dt;
        HorizontalTravel+=new Vector2(movement.x,movement.z).magnitude;
        // Accumulates while the root stays still, feeding NeedsReplan.
        stoppedSeconds=ActualSpeed<.001f?stoppedSeconds+dt:0;
        PoseCommitted?.Invoke();
        return ok;
    }
    public void Retry(){Blocked=false;BlockReason=null;stoppedSeconds=0;}
    /// <summary>
    /// Feeds the agent's desired velocity, capped at requestedSpeed, into Advance, then writes the
    /// walker's horizontal position back to the agent, keeping the agent's height, and matches
    /// agent speed to the current limit.
    /// </summary>
    void FixedUpdate()
    {
        if(!driveFromAgent||!initialized||agent==null||!agent.isOnNavMesh)return;
        Vector3 d=agent.desiredVelocity;
        Advance(Mathf.Min(d.magnitude,requestedSpeed),d,Time.fixedDeltaTime);
        Vector3 p=transform.position;
        agent.nextPosition=new Vector3(p.x,agent.nextPosition.y,p.z);
        agent.speed=OnSteps?(requestedSpeed>2?1.8f:.9f):requestedSpeed;
    }
}
