/*
 * Drives a face reaction overlay for an enemy rig. Game signals go into
 * ObruchnikReactionController, which picks the active FaceReaction, times it and raises text cues.
 * ObruchnikOrganicReactionPlayer samples the matching clip in each LateUpdate, keeps non-face
 * bones at their prior pose and relays the controller's cues through its own Cue event. Sample
 * calls Tick first, so a reaction that has just ended yields no clip and clears the overlay in the
 * same frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Obruchnik.Animations;
/// <summary>
/// Forwards non-empty cue strings, such as those from animation events calling OnAnimationCue, to
/// Cue subscribers; null or empty cues are dropped.
/// </summary>
public sealed class ObruchnikOrganicCueReceiver:MonoBehaviour
{ public event Action<string>Cue; public void OnAnimationCue(string cue){if(!string.IsNullOrEmpty(cue))Cue?.Invoke(cue);} }
/// <summary>
/// The high execution order makes this LateUpdate run after scripts with default order, so the
/// overlay is written last among them.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class ObruchnikOrganicReactionPlayer:MonoBehaviour
{
    public GameObject animationRoot;public Transform[] rigTransforms,faceTransforms;public AnimationClip idle,notice,investigate,targetlost,warn,killlaugh;public AnimationClip[] killlaughVariants;public bool preserveFacePositions;
    /// <summary>
    /// Reading Controller before Initialize creates a controller with a fallback id, after which
    /// Initialize throws, so a custom id must be set before the first signal or LateUpdate.
    /// </summary>
    ObruchnikReactionController controller;public ObruchnikReactionController Controller{get{if(controller==null)Initialize("technical:"+GetInstanceID());return controller;}}
    Vector3[] baseFacePosition,positions,scales;Quaternion[] baseFaceRotation,rotations;bool[] faceMask;bool overlayActive;
    public event Action<string>Cue;
    public void Initialize(string instanceId){if(controller!=null)throw new InvalidOperationException("Initialize once, before signals");controller=new ObruchnikReactionController(instanceId);controller.Cue+=s=>Cue?.Invoke(s);}
    /// <summary>
    /// KillLaugh uses the variant clip at LaughVariant (0 to 2) only when exactly three variants
    /// are assigned and that slot is set; otherwise it uses the single killlaugh clip.
    /// </summary>
    AnimationClip Clip(FaceReaction r)=>r switch{FaceReaction.Idle=>idle,FaceReaction.Notice=>notice,FaceReaction.Investigate=>investigate,FaceReaction.TargetLost=>targetlost,FaceReaction.Warn=>warn,FaceReaction.KillLaugh=>killlaughVariants!=null&&killlaughVariants.Length==3&&killlaughVariants[Controller.LaughVariant]?killlaughVariants[Controller.LaughVariant]:killlaugh,_=>null};
    /// <summary>
    /// Buffers are rebuilt only when the rig size changes; faceMask marks rig bones that also
    /// appear in faceTransforms, the only bones allowed to keep the clip's rotation and scale.
    /// </summary>
    void Buffers(){if(positions!=null&&positions.Length==rigTransforms.Length)return;positions=new Vector3[rigTransforms.Length];rotations=new Quaternion[rigTransforms.Length];scales=new Vector3[rigTransforms.Length];faceMask=new bool[rigTransforms.Length];for(int i=0;i<rigTransforms.Length;i++)faceMask[i]=Array.IndexOf(faceTransforms,rigTransforms[i])>=0;baseFacePosition=new Vector3[faceTransforms.Length];baseFaceRotation=new Quaternion[faceTransforms.Length];}
    public void Sample(double now)
    {
        Controller.Tick(now);var clip=Clip(Controller.Active);if(!clip){ClearOverlay();return;}Buffers();
        // The face base pose is captured once when the overlay starts, so ClearOverlay can return
        // to it.
        if(!overlayActive){for(int i=0;i<faceTransforms.Length;i++){baseFacePosition[i]=faceTransforms[i].localPosition;baseFaceRotation[i]=faceTransforms[i].localRotation;}overlayActive=true;}
        for(int i=0;i<rigTransforms.Length;i++){positions[i]=rigTransforms[i].localPosition;rotations[i]=rigTransforms[i].localRotation;scales[i]=rigTransforms[i].localScale;}
        // Elapsed clamps the sample time to the range 0 to Duration; for example, Investigate
        // started at 10.0 and sampled at 10.5 plays at 0.5.
        clip.SampleAnimation(animationRoot,(float)Controller.Elapsed(now));
        // Non-face bones get their whole pre-sample pose back, while face bones keep the clip's
        // rotation and scale, and also its position unless preserveFacePositions is set.
        for(int i=0;i<rigTransforms.Length;i++){if(!faceMask[i]||preserveFacePositions)rigTransforms[i].localPosition=positions[i]; if(!faceMask[i]){rigTransforms[i].localRotation=rotations[i];rigTransforms[i].localScale=scales[i];}}
    }
    /// <summary>
    /// Face positions are left alone when preserveFacePositions is set, since Sample never let the
    /// clip move them.
    /// </summary>
    void ClearOverlay(){if(!overlayActive)return;for(int i=0;i<faceTransforms.Length;i++){if(!preserveFacePositions)faceTransforms[i].localPosition=baseFacePosition[i];faceTransforms[i].localRotation=baseFaceRotation[i];}overlayActive=false;}
    void LateUpdate()=>Sample(Time.timeAsDouble);
    /// <summary>
    /// Only an existing controller is interrupted, so disabling never creates one; Despawn leaves
    /// it suppressed.
    /// </summary>
    void OnDisable(){if(controller!=null)controller.Interrupt(ReactionInterrupt.Despawn);ClearOverlay();}
    public void Notice(double now)=>Controller.React(FaceReaction.Notice,now);
    public void InvestigateNoise(double now)=>Controller.React(FaceReaction.Investigate,now);
    public void TargetLost(double now)=>Controller.React(FaceReaction.TargetLost,now);
    public bool ConfirmKill(KillConfirmation value,double now)=>Controller.ConfirmKill(value,now);
    public void WeaponState(bool safe,bool priority,double now)=>Controller.SetCombat(safe,priority,now);
    public void Warning(double now)=>Controller.Warning(now);
    public void Interrupt(ReactionInterrupt reason){Controller.Interrupt(reason);ClearOverlay();}
    [ContextMenu("Technical/Notice")]void PreviewNotice()=>Notice(Time.timeAsDouble);[ContextMenu("Technical/Noise")]void PreviewNoise()=>InvestigateNoise(Time.timeAsDouble);[ContextMenu("Technical/Target lost")]void PreviewLost()=>TargetLost(Time.timeAsDouble);
}
public sealed class ObruchnikReactionController
{
    /// <summary>
    /// seenLives holds every accepted victim life id, so each life can trigger at most one laugh;
    /// laughPoints are the default pulse times measured from the start of the laugh.
    /// </summary>
    readonly string instanceId;readonly HashSet<string>seenLives=new();static readonly double[]laughPoints={.18,.49,.86,1.25};
    /// <summary>
    /// Needs exactly three non-empty arrays, one per laugh variant, each strictly increasing and
    /// lying strictly between 0 and 1.8, the KillLaugh length. The arrays are cloned, and passing
    /// null restores the defaults for laughs started later.
    /// </summary>
    double[][]configuredLaughPoints;double[]activeLaughPoints=laughPoints;public void ConfigureLaughMarkers(double[][]markers){if(markers==null){configuredLaughPoints=null;return;} if(markers.Length!=3)throw new ArgumentException("Three laugh marker arrays required");var points=new double[3][];for(int v=0;v<3;v++){if(markers[v]==null||markers[v].Length==0)throw new ArgumentException("Empty laugh markers");points[v]=(double[])markers[v].Clone();for(int i=0;i<points[v].Length;i++){if(double.IsNaN(points[v][i])||points[v][i]<=0||points[v][i]>=1.8||(i>0&&points[v][i]<=points[v][i-1]))throw new ArgumentException("Markers must increase within1.8s");}}configuredLaughPoints=points;}
    /// <summary>
    /// weaponSafe starts as true, so reactions are allowed until SetCombat, Warning or Interrupt
    /// says otherwise.
    /// </summary>
    string pendingLife;bool weaponSafe=true,combatPriority,suppressed;double started;int pulse;
    public FaceReaction Active{get;private set;}public string InstanceId=>instanceId;public double Duration{get;private set;}public int LaughVariant{get;private set;}
    public event Action<string>Cue;public event Action<FaceReaction>Changed;
    public ObruchnikReactionController(string id){if(string.IsNullOrEmpty(id))throw new ArgumentException("Instance id required");instanceId=id;}
    static double Length(FaceReaction r)=>r switch{FaceReaction.Idle=>2.4,FaceReaction.Notice=>.6,FaceReaction.Investigate=>2,FaceReaction.TargetLost=>1.2,FaceReaction.Warn=>.75,FaceReaction.KillLaugh=>1.8,_=>0};
    void Stop(){if(Active==FaceReaction.None)return;Cue?.Invoke("ReactionAudioStop");Active=FaceReaction.None;Duration=0;Changed?.Invoke(Active);}
    /// <summary>
    /// Stop runs first, so a replaced reaction raises ReactionAudioStop before the new reaction's
    /// Changed event and cues.
    /// </summary>
    void Start(FaceReaction r,double now){Stop();Active=r;Duration=Length(r);started=now;pulse=0;if(r==FaceReaction.KillLaugh)activeLaughPoints=configuredLaughPoints==null?laughPoints:configuredLaughPoints[LaughVariant];Changed?.Invoke(r);if(r==FaceReaction.Notice)Cue?.Invoke("Notice");if(r==FaceReaction.KillLaugh)Cue?.Invoke("KillLaugh:"+LaughVariant);}
    public double Elapsed(double now)=>Math.Max(0,Math.Min(Duration,now-started));
    /// <summary>
    /// Refuses None, as well as KillLaugh and Warn, which start only through ConfirmKill and
    /// Warning. Reactions are also refused while suppressed, in combat, with an unsafe weapon or
    /// during a laugh, and Idle starts only when nothing is active.
    /// </summary>
    public bool React(FaceReaction r,double now){if(r==FaceReaction.None||r==FaceReaction.KillLaugh||r==FaceReaction.Warn||suppressed||combatPriority||!weaponSafe||Active==FaceReaction.KillLaugh||(r==FaceReaction.Idle&&Active!=FaceReaction.None))return false;Start(r,now);return true;}
    public bool ConfirmKill(KillConfirmation kill,double now)
    {
        // A kill counts only if it is authoritative, a confirmed death, not disconnected, credited
        // to this instance's id and carrying a life id.
        if(suppressed||!kill.Authoritative||!kill.ConfirmedDeath||kill.Disconnected||kill.KillerInstanceId!=instanceId||string.IsNullOrEmpty(kill.VictimLifeId))return false;
        // Duplicate lives are refused. An accepted kill returns true even when its laugh must wait
        // for combat to end, and only the first waiting life is kept.
        if(!seenLives.Add(kill.VictimLifeId))return false;if(pendingLife==null)pendingLife=kill.VictimLifeId;TryPending(now);return true;
    }
    /// <summary>
    /// The variant is a fixed hash of the life id modulo 3, so the same id always picks the same
    /// variant.
    /// </summary>
    void TryPending(double now){if(pendingLife==null||!weaponSafe||combatPriority||suppressed)return;unchecked{uint hash=2166136261;foreach(char ch in pendingLife){hash^=ch;hash*=16777619;}LaughVariant=(int)(hash%3);}pendingLife=null;Start(FaceReaction.KillLaugh,now);}
    /// <summary>
    /// Entering combat priority stops any reaction except a running Warn; leaving it retries a
    /// waiting laugh, which still needs a safe weapon.
    /// </summary>
    public void SetCombat(bool safe,bool warningOrAttack,double now){weaponSafe=safe;combatPriority=warningOrAttack;if(combatPriority&&Active!=FaceReaction.Warn)Stop();if(!combatPriority)TryPending(now);}
    public void Warning(double now){pendingLife=null;combatPriority=true;weaponSafe=false;if(!suppressed)Start(FaceReaction.Warn,now);}
    /// <summary>
    /// With ReactionInterrupt.None the controller only stops and enters combat state; any other
    /// reason also suppresses kills and reactions until ReadyAfterInterrupt.
    /// </summary>
    public void Interrupt(ReactionInterrupt reason){pendingLife=null;Stop();combatPriority=true;weaponSafe=false;if(reason!=ReactionInterrupt.None)suppressed=true;}
    public void ReadyAfterInterrupt(double now){suppressed=false;SetCombat(true,false,now);}
    /// <summary>
    /// Several pulses can fire in one tick after a long frame: with the default markers, a first
    /// tick 0.5 after the start cues both LaughPulse:0 and LaughPulse:1.
    /// </summary>
    public void Tick(double now){if(Active==FaceReaction.KillLaugh)while(pulse<activeLaughPoints.Length&&now-started>=activeLaughPoints[pulse]){Cue?.Invoke("LaughPulse:"+pulse);pulse++;} if(Active!=FaceReaction.None&&now-started>=Duration)Stop();}
}
