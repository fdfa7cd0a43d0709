/*
 * Stores combat animation as sampled bone poses in a gzip file, validates them, and writes
 * interpolated poses onto a rig. ClipTime maps a combat phase, pose variant and progress to a time
 * in that clip. A transaction then stages poses along a path of keys and checks that no scale,
 * root or floor has moved. It splits large rotations into small steps and sweeps them through the
 * motion guard against a captured world. It then either commits and applies damage, or restores
 * every transform it snapshotted. The accepted motion frame, world frame, sample clock and tumble
 * wait are carried from one commit to the next.
 */
using BepInEx;using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Text;using UnityEngine;
namespace Obruchnik.Runtime{
/// <summary>
/// Values is frame-major with seven floats per bone per frame: a local position (x, y, z) and then
/// a rotation quaternion (x, y, z, w).
/// </summary>
public sealed class ObruchnikCombatPoseBank{
 /// <summary>
 /// Eight bytes, with the trailing zero included. Load compares them byte by byte.
 /// </summary>
 static readonly byte[]Magic=Encoding.ASCII.GetBytes("OBRCP01\0");
 public readonly string[]Paths;public readonly Vector3[]Scales;public readonly float[]Times;public readonly float[]Values;
 /// <summary>
 /// Validation requires at least two frames, so Duration always has a last time to read.
 /// </summary>
 public int Bones{get{return Paths.Length;}}public int Frames{get{return Times.Length;}}public float Duration{get{return Times[Frames-1];}}
 public ObruchnikCombatPoseBank(string[]paths,Vector3[]scales,float[]times,float[]values){Paths=paths;Scales=scales;Times=times;Values=values;Validate();}
 static bool Finite(float v){return !float.IsNaN(v)&&!float.IsInfinity(v);}
 void Validate(){
  // For example, 3 bones and 4 frames need exactly 84 values. The clip must start at time zero.
  if(Bones<1||Bones>512||Frames<2||Frames>100000||Scales.Length!=Bones||Values.Length!=Frames*Bones*7||Times[0]!=0)throw new InvalidDataException("Combat pose bank dimensions invalid");
  var seen=new HashSet<string>();
  // Paths must be unique and non-null, and no segment may be "." or "..". An empty path is allowed
  // and Bind maps it to the root. Each scale component must be finite and positive.
  for(int b=0;b<Bones;b++){if(Paths[b]==null||!seen.Add(Paths[b]))throw new InvalidDataException("Combat pose path duplicated");foreach(var part in Paths[b].Split('/')){if(part==".."||part==".")throw new InvalidDataException("Combat pose path invalid");}for(int i=0;i<3;i++)if(!Finite(Scales[b][i])||Scales[b][i]<=0)throw new InvalidDataException("Combat pose scale invalid");}
  // Times must be strictly increasing, which gives Sample's binary search a single bracketing
  // pair.
  for(int f=0;f<Frames;f++){if(!Finite(Times[f])||f>0&&Times[f]<=Times[f-1])throw new InvalidDataException("Combat pose time invalid");}
  foreach(var value in Values)if(!Finite(value))throw new InvalidDataException("Combat pose value invalid");
  // The squared length of each quaternion at offsets 3 to 6 must lie within 0.999 to 1.001.
  for(int i=0;i<Values.Length;i+=7){float n=0;for(int c=3;c<7;c++)n+=Values[i+c]*Values[i+c];if(n<.999f||n>1.001f)throw new InvalidDataException("Combat pose quaternion invalid");}
 }
 /// <summary>
 /// The bank writes only position and rotation, so each bound bone's current local scale must
 /// already match the stored one within 2e-5.
 /// </summary>
 public Transform[]Bind(Transform root){var bones=new Transform[Bones];for(int b=0;b<Bones;b++){bones[b]=Paths[b].Length==0?root:root.Find(Paths[b]);if(!bones[b])throw new InvalidDataException("Combat bone missing: "+Paths[b]);if((bones[b].localScale-Scales[b]).magnitude>2e-5f)throw new InvalidDataException("Combat bone scale differs: "+Paths[b]);}return bones;}
 /// <summary>
 /// Index example: frame 2, bone 1 with 4 bones gives (2*4+1)*7 = 63, and the rotation starts at
 /// 66.
 /// </summary>
 Vector3 P(int f,int b){int i=(f*Bones+b)*7;return new Vector3(Values[i],Values[i+1],Values[i+2]);}
 Quaternion Q(int f,int b){int i=(f*Bones+b)*7+3;return new Quaternion(Values[i],Values[i+1],Values[i+2],Values[i+3]);}
 public void Sample(Transform[]bones,float time){Sample(bones,time,null);}
 /// <summary>
 /// Time is clamped to the clip. An exact match gives that frame, and otherwise the complement of
 /// the insertion point minus one is the frame before. With times {0, 0.5, 1} and time 0.75, a=1,
 /// c=2 and t=0.5. At the last time, c equals a and t is 0. A selection writes only the listed bone
 /// indices.
 /// </summary>
 internal void Sample(Transform[]bones,float time,int[]selection){if(bones.Length!=Bones||!Finite(time))throw new ArgumentException("Combat pose sample invalid");time=Mathf.Clamp(time,0,Duration);int a=Array.BinarySearch(Times,time);if(a<0)a=Mathf.Max(0,~a-1);int c=Mathf.Min(Frames-1,a+1);float t=c==a?0:(time-Times[a])/(Times[c]-Times[a]);void Write(int i){bones[i].localPosition=Vector3.LerpUnclamped(P(a,i),P(c,i),t);bones[i].localRotation=Quaternion.SlerpUnclamped(Q(a,i),Q(c,i),t);}if(selection==null){for(int i=0;i<Bones;i++)Write(i);return;}foreach(var i in selection)Write(i);}
 /// <summary>
 /// Low and HighHeld pick their own windows, and any other variant uses the remaining one. Progress
 /// is clamped to 0..1 and lerped across the window. For example, ThrustLeft, HighHeld at 0.5 gives
 /// (4.76+4.94)/2 = 4.85. Only Low may lower. LowReady and Rise ignore the variant. Any phase not
 /// listed returns 0.
 /// </summary>
 public static float ClipTime(CombatPhase phase,CombatPoseVariant variant,double progress){bool low=variant==CombatPoseVariant.Low,held=variant==CombatPoseVariant.HighHeld;float a,b;switch(phase){case CombatPhase.Prepare:a=low?6.92f:held?3.41f:0;b=low?7.52f:held?4.01f:.5f;break;case CombatPhase.Warn:a=low?7.52f:held?4.01f:.5f;b=a+.75f;break;case CombatPhase.Lower:if(!low)throw new ArgumentException("Only low pose lowers");a=8.27f;b=10.27f;break;case CombatPhase.LowReady:a=10.27f;b=10.57f;break;case CombatPhase.ThrustLeft:a=low?10.57f:held?4.76f:1.25f;b=a+.18f;break;case CombatPhase.RetractLeft:a=low?10.75f:held?4.94f:1.43f;b=a+.4f;break;case CombatPhase.ThrustRight:a=low?11.15f:held?5.34f:1.83f;b=a+.18f;break;case CombatPhase.RetractRight:a=low?11.33f:held?5.52f:2.01f;b=a+.4f;break;case CombatPhase.Recover:a=low?11.73f:held?5.92f:2.41f;b=a+1;break;case CombatPhase.Rise:a=12.73f;b=14.73f;break;default:return 0;}return Mathf.Lerp(a,b,Mathf.Clamp01((float)progress));}
 /// <summary>
 /// The layout is the magic, the bone count and frame count, then per bone a length-prefixed UTF-8
 /// path and three scale floats, then all times, then all values.
 /// </summary>
 public void Save(string path){using(var f=File.Create(path))using(var z=new GZipStream(f,CompressionLevel.Optimal))using(var w=new BinaryWriter(z,Encoding.UTF8)){w.Write(Magic);w.Write(Bones);w.Write(Frames);for(int b=0;b<Bones;b++){w.Write(Paths[b]);w.Write(Scales[b].x);w.Write(Scales[b].y);w.Write(Scales[b].z);}foreach(var t in Times)w.Write(t);foreach(var v in Values)w.Write(v);}}
 /// <summary>
 /// Without a path, the file is read from beside the assembly. Counts are range-checked, and the
 /// product is checked as a long against 30,000,000 before any array is allocated. Leftover bytes
 /// are rejected, and the constructor validates the rest.
 /// </summary>
 public static ObruchnikCombatPoseBank Load(string path=null){if(path==null)path=System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(ObruchnikCombatPoseBank).Assembly.Location),"Obruchnik.combatposes");using(var f=File.OpenRead(path))using(var z=new GZipStream(f,CompressionMode.Decompress))using(var r=new BinaryReader(z,Encoding.UTF8)){foreach(var b in Magic)if(r.ReadByte()!=b)throw new InvalidDataException("Combat pose bank format invalid");int bones=r.ReadInt32();int frames=r.ReadInt32();if(bones<1||bones>512||frames<2||frames>100000||(long)bones*frames*7>30000000)throw new InvalidDataException("Combat pose bank dimensions invalid");var p=new string[bones];var s=new Vector3[bones];for(int b=0;b<bones;b++){p[b]=r.ReadString();s[b]=new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());}var t=new float[frames];for(int f2=0;f2<frames;f2++)t[f2]=r.ReadSingle();var v=new float[bones*frames*7];for(int i=0;i<v.Length;i++)v[i]=r.ReadSingle();if(r.Read()!=-1)throw new InvalidDataException("Combat pose bank trailing data");return new ObruchnikCombatPoseBank(p,s,t,v);}}
 static ObruchnikCombatPoseBank packaged;
 /// <summary>
 /// The bank shipped beside the assembly, loaded on first use and kept. A load that throws keeps
 /// nothing, so the next read tries the file again.
 /// </summary>
 public static ObruchnikCombatPoseBank Packaged{get{return packaged??=Load();}}
}
/// <summary>
/// Stage writes a pose and returns false to refuse it. Fraction is where that pose falls within the
/// commit interval, in (0, 1].
/// </summary>
public readonly struct CombatPoseKey{public readonly float Fraction;public readonly Func<bool> Stage;public CombatPoseKey(float fraction,Func<bool>stage){Fraction=fraction;Stage=stage;}}
/// <summary>
/// Owns pose writes for one attack stamp, and every failed attempt rolls the rig back to its
/// pre-attempt state.
/// </summary>
public sealed class ObruchnikCombatPoseTransaction:IDisposable{
 /// <summary>
 /// awaitFixed is -1 unless a tumble was requested; it then holds the physics time to wait past.
 /// sampleTime is the clock of the last commit or rebase.
 /// </summary>
 readonly ObruchnikGameAdapter bridge;readonly ObruchnikCombatCycle cycle;readonly CombatStamp stamp;readonly ObruchnikMotionGuard guard;readonly ObruchnikDamageBoundary damage;readonly Transform[]transforms;readonly Vector3[]positions;readonly Vector3[]scales;readonly Quaternion[]rotations;readonly Matrix4x4[]native;ObruchnikMotionFrame accepted;ObruchnikWorldFrame world;double sampleTime;bool disposed;double awaitFixed=-1;
 /// <summary>
 /// During Lower every contact counts as lowering. Otherwise the main spike's source makes a thrust
 /// hit and anything else an arm hit.
 /// </summary>
 static CombatHitPhase ContactKind(CombatPhase phase,ObruchnikMotionContact contact){if(phase==CombatPhase.Lower)return CombatHitPhase.LoweringContact;return ObruchnikCombatPartDomain.MainSpike(contact.Source.name,phase)?CombatHitPhase.ThrustHit:CombatHitPhase.ArmHit;}
 /// <summary>
 /// Thrust hits never tumble. Other contacts can only do so against a player with a photon view not
 /// yet hit with that kind in this stamp.
 /// </summary>
 bool MayTumble(CombatPhase phase,ObruchnikMotionContact contact){var kind=ContactKind(phase,contact);if(kind==CombatHitPhase.ThrustHit)return false;var player=ObruchnikDamageBoundary.Player(contact.PlayerBody);return player&&player.photonView&&!cycle.HasHit(stamp,ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(),player.photonView.ViewID),kind);}
 /// <summary>
 /// Snapshot arrays cover every child transform, inactive ones included. The baseline frames and
 /// clock are taken here, so the first commit measures motion from construction.
 /// </summary>
 public ObruchnikCombatPoseTransaction(ObruchnikGameAdapter bridge,ObruchnikCombatCycle cycle){if(!bridge)throw new ArgumentNullException("bridge");this.bridge=bridge;this.cycle=cycle??throw new ArgumentNullException("cycle");stamp=cycle.Stamp;if(stamp.Life<=0||stamp.Cycle<=0)throw new InvalidOperationException("A live attack is required before pose ownership");guard=new ObruchnikMotionGuard(bridge.poses.walker.guard,bridge.poses.supportMask);damage=new ObruchnikDamageBoundary(bridge,cycle);transforms=bridge.GetComponentsInChildren<Transform>(true);positions=new Vector3[transforms.Length];rotations=new Quaternion[transforms.Length];scales=new Vector3[transforms.Length];native=new Matrix4x4[bridge.poses.rig.source.NativeWorld.Length];accepted=ObruchnikMotionFrame.Capture(bridge.poses.walker.guard);world=ObruchnikWorldFrame.Capture(bridge.poses.walker.guard,bridge.poses.body);sampleTime=Time.timeAsDouble;}
 /// <summary>
 /// Ready requires the same stamp with the cycle still running or in SafeReturn, master or
 /// single-player authority, and the game in its main state.
 /// </summary>
 bool Ready{get{return!disposed&&bridge&&bridge.gameObject.activeInHierarchy&&bridge.Initialized&&!bridge.Dead&&bridge.poses.State==Technical.PhysicalPoseState.Ready&&SemiFunc.IsMasterClientOrSingleplayer()&&stamp.Equals(cycle.Stamp)&&(cycle.Running||cycle.Phase==CombatPhase.SafeReturn)&&GameDirector.instance&&GameDirector.instance.currentState==GameDirector.gameState.Main;}}
 void Save(){for(int i=0;i<transforms.Length;i++){positions[i]=transforms[i].localPosition;rotations[i]=transforms[i].localRotation;scales[i]=transforms[i].localScale;}Array.Copy(bridge.poses.rig.source.NativeWorld,native,native.Length);}
 public string LastFailure{get;private set;}public int Commits{get;private set;}public int Rollbacks{get;private set;}
 public int DamageRequests{get{return damage.DamageRequests;}}public int RequestedDamage{get{return damage.RequestedDamage;}}public int TumbleRequests{get{return damage.TumbleRequests;}}
 /// <summary>
 /// Destroyed transforms are skipped. Syncing makes physics queries see the restored pose again.
 /// </summary>
 void Restore(){for(int i=0;i<transforms.Length;i++)if(transforms[i]){transforms[i].localPosition=positions[i];transforms[i].localRotation=rotations[i];transforms[i].localScale=scales[i];}Array.Copy(native,bridge.poses.rig.source.NativeWorld,native.Length);Physics.SyncTransforms();Rollbacks++;}
 bool LowerAllowed(PlayerAvatar p){return!cycle.HasHit(stamp,ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(),p.photonView.ViewID),CombatHitPhase.LoweringContact);}
 /// <summary>
 /// Adopts the current pose and world as the baseline only if they pass a static SafeReturn check,
 /// where each frame is compared with itself. It also clears any tumble wait and restarts the
 /// clock.
 /// </summary>
 public bool TryRebaseAfterChange(){if(!Ready)return false;var skin=bridge.poses.walker.guard;var frame=ObruchnikMotionFrame.Capture(skin);var worldFrame=ObruchnikWorldFrame.Capture(skin,bridge.poses.body);if(!guard.Check(frame,frame,worldFrame,worldFrame,CombatPhase.SafeReturn,20000,null)){LastFailure=guard.LastFailure;return false;}accepted=frame;world=worldFrame;sampleTime=Time.timeAsDouble;awaitFixed=-1;return true;}
 /// <summary>
 /// After a changed-world-shape refusal while damage is not armed (outside an armed phase or past
 /// its window, as TryCommitPath judges it), keeps the committed pose and takes the current world
 /// as the new baseline, but only if that pose is clear in it under a static SafeReturn check.
 /// </summary>
 public bool TryRebaseUnarmedWorld(){if(!Ready||cycle.DamageArmed&&Time.timeAsDouble<=cycle.PhaseStarted+cycle.Duration)return false;var worldFrame=ObruchnikWorldFrame.Capture(bridge.poses.walker.guard,bridge.poses.body);if(!guard.Check(accepted,accepted,worldFrame,worldFrame,CombatPhase.SafeReturn,20000,null)){LastFailure=guard.LastFailure;return false;}world=worldFrame;return true;}
 /// <summary>The guard's trace of its last failed sweep, from a commit or a rebase.</summary>
 internal ObruchnikMotionGuard.SweepFailureTrace? LastSweepFailure{get{return guard.LastSweepFailure;}}
 /// <summary>
 /// One key at fraction 1 makes a single-step path.
 /// </summary>
 public CombatPoseCommit TryCommit(CombatPhase expectedPhase,double now,Func<bool>stagePose){return TryCommitPath(expectedPhase,now,new[]{new CombatPoseKey(1,stagePose)});}
 public CombatPoseCommit TryCommitPath(CombatPhase expectedPhase,double now,IReadOnlyList<CombatPoseKey>path){
  // now may not predate the last commit or run more than a millisecond ahead of Unity time.
  LastFailure=null;if(!Ready||expectedPhase!=cycle.Phase||path==null||path.Count<1||path.Count>128||double.IsNaN(now)||double.IsInfinity(now)||now<sampleTime||now>Time.timeAsDouble+.001){LastFailure="authority-life-phase-clock-or-path";return CombatPoseCommit.Rejected;}
  // Fractions must rise strictly within (0, 1], for example 0.25, 0.5, 1.
  float prev=0;foreach(var key in path){if(key.Stage==null||float.IsNaN(key.Fraction)||float.IsInfinity(key.Fraction)||key.Fraction<=prev||key.Fraction>1){LastFailure="invalid-path-fractions";return CombatPoseCommit.Rejected;}prev=key.Fraction;}
  if(prev!=1){LastFailure="incomplete-path-interval";return CombatPoseCommit.Rejected;}
  // After a tumble, commits wait until a fixed step has passed and then rebase on wherever physics
  // left the rig.
  if(awaitFixed>=0){if(Time.fixedTimeAsDouble<=awaitFixed){LastFailure="await-native-tumble-step";return CombatPoseCommit.AwaitingPhysicalStep;}if(!TryRebaseAfterChange())return CombatPoseCommit.Rejected;}
  // A gap of more than 250 ms since the last commit is refused rather than swept as one motion.
  if(now-sampleTime>.250){LastFailure="stale-motion-window";return CombatPoseCommit.Rejected;}
  // The snapshot comes before any Stage call. The root pose and the bottom of the protected mesh
  // bounds are recorded so staged poses can be checked against them.
  Save();var body=bridge.transform.position;var bodyRotation=bridge.transform.rotation;var skin=bridge.poses.walker.guard;var geometry=skin.protectedVolume;Vector3 floor=new Vector3(0,geometry.sharedMesh.bounds.min.y,0);var floorWorld=geometry.transform.TransformPoint(floor);var floorRotation=geometry.transform.rotation;var committed=false;
  try{
   var checked_=new List<CheckedSegment>(path.Count);var previous=accepted;var previousFraction=0f;
   // Any refusal restores the snapshot through Reject, so earlier keys' poses never persist.
   foreach(var key in path){if(!key.Stage()||!Ready||cycle.Phase!=expectedPhase)return Reject("pose-or-lifecycle-rejected");
    // Only the protected volume may change scale, and only on its y axis.
    for(int i=0;i<transforms.Length;i++){if(!transforms[i])return Reject("model-transform-destroyed");var delta=transforms[i].localScale-scales[i];if(transforms[i]==geometry.transform)delta.y=0;if(delta.sqrMagnitude>1e-12f)return Reject(transforms[i]==geometry.transform?"protected-width-scale-changed":"model-scale-changed");}
    if((bridge.transform.position-body).sqrMagnitude>1e-12f||Quaternion.Angle(bridge.transform.rotation,bodyRotation)>.001f)return Reject("pose-moved-physical-root");
    var floorMove=geometry.transform.TransformPoint(floor)-floorWorld;if(floorMove.sqrMagnitude>9e-10f||Quaternion.Angle(geometry.transform.rotation,floorRotation)>.001f)return Reject("pose-moved-protected-floor-or-rotation");
    // Worst is the largest collider rotation since the previous key. limbs excludes colliders
    // whose name contains "_Rib".
    Physics.SyncTransforms();var current=ObruchnikMotionFrame.Capture(skin);float worst=0,limbs=0;foreach(var collider in skin.skin){float angle=Quaternion.Angle(previous.Pose(collider).Rotation,current.Pose(collider).Rotation);worst=Mathf.Max(worst,angle);if(!collider.name.Contains("_Rib"))limbs=Mathf.Max(limbs,angle);}
    // For example, a 10° worst rotation gives 4 divisions of 2.5° each.
    int divisions=Mathf.Max(1,Mathf.CeilToInt(worst/3));
    // Subdividing here is allowed only when moving high, with limbs at 24° or less and at most 24
    // divisions. Otherwise the caller is asked to supply finer keys.
    if(divisions>1&&(!cycle.Intent.MovingHigh||limbs>24||divisions>24))return Reject(string.Format("segment-angle-needs-subdivision:pose={0:F1}:body-and-arms={1:F1}",worst,limbs),CombatPoseCommit.NeedsSubdivision);
    var stepPrevious=previous;var stepFraction=previousFraction;
    // Fractions are split between keys. For example, keys at 0.5 and 1 with two divisions give
    // segments 0.5–0.75 and 0.75–1. The whole path may hold at most 256 segments.
    for(int d=1;d<=divisions;d++){float p=(float)d/divisions;var frame=d==divisions?current:ObruchnikMotionFrame.Interpolate(previous,current,p);if(frame==null||checked_.Count>=256)return Reject("motion-subdivision-budget-or-shape");float fraction=d==divisions?key.Fraction:Mathf.Lerp(previousFraction,key.Fraction,p);checked_.Add(new CheckedSegment{From=stepPrevious,To=frame,Start=stepFraction,End=fraction});stepPrevious=frame;stepFraction=fraction;}
    previous=current;previousFraction=key.Fraction;
   }
   // An unarmed Lower or thrust is swept as SafeReturn.
   var finalWorld=ObruchnikWorldFrame.Capture(skin,bridge.poses.body);var previousWorld=world;CombatPhase damagePhase=cycle.Phase;bool armed=cycle.DamageArmed&&now<=cycle.PhaseStarted+cycle.Duration;CombatPhase motionPhase=armed?damagePhase:damagePhase==CombatPhase.Lower||damagePhase==CombatPhase.ThrustLeft||damagePhase==CombatPhase.ThrustRight?CombatPhase.SafeReturn:damagePhase;int queries=0;
   // Each segment's world end is interpolated from the committed world by its end fraction.
   // Segments starting before the phase began use SafeReturn. All sweeps share one budget of
   // 20,000 queries. Contacts are ordered with non-arm hits first and then by fraction.
   foreach(var segment in checked_){var end=segment.End==1?finalWorld:ObruchnikWorldFrame.Interpolate(world,finalWorld,segment.End);if(end==null)return Reject("changed-world-shape");segment.WorldFrom=previousWorld;segment.WorldTo=end;if(queries>=20000)return Reject("motion-query-budget");var phase=sampleTime+(now-sampleTime)*segment.Start<cycle.PhaseStarted?CombatPhase.SafeReturn:motionPhase;if(!guard.Check(segment.From,segment.To,previousWorld,end,phase,20000-queries,LowerAllowed))return Reject(guard.LastFailure);queries+=guard.Queries;segment.Contacts=guard.Contacts.OrderBy(c=>ContactKind(damagePhase,c)==CombatHitPhase.ArmHit).ThenBy(c=>c.Fraction).ToArray();previousWorld=end;}
   // A multi-key path that might tumble a player is sent back as a single step.
   if(path.Count>1&&checked_.Any(segment=>segment.Contacts.Any(contact=>MayTumble(damagePhase,contact))))return Reject("tumble-contact-requires-single-step",CombatPoseCommit.NeedsSubdivision);
   // Past this point the pose is kept. A later exception cancels the cycle instead of restoring.
   var oldClock=sampleTime;accepted=previous;world=finalWorld;sampleTime=now;Commits++;committed=true;var tumbles=damage.TumbleRequests;
   // Segment fractions map onto the span from the previous commit to now. Contacts starting before
   // the phase are skipped, and processing stops once a tumble is requested.
   foreach(var segment in checked_){foreach(var contact in segment.Contacts){if(!Ready||!armed)break;ObruchnikWorldFrame.Entry a,b;if(!segment.WorldFrom.Entries.TryGetValue(contact.PlayerBody,out a)||!segment.WorldTo.Entries.TryGetValue(contact.PlayerBody,out b))continue;double start=oldClock+(now-oldClock)*segment.Start;double end=oldClock+(now-oldClock)*segment.End;if(start<cycle.PhaseStarted||end<start)continue;CombatHit result;damage.TryApply(stamp,ContactKind(damagePhase,contact),contact.Source,segment.From.Pose(contact.Source),segment.To.Pose(contact.Source),contact.PlayerBody,a.Pose,b.Pose,start,end,true,true,out result);}if(damage.TumbleRequests!=tumbles)break;}
   // The next commit waits for a physics step past this time.
   if(damage.TumbleRequests!=tumbles){awaitFixed=Time.fixedTimeAsDouble;return CombatPoseCommit.CommittedAwaitingTumble;}
   return CombatPoseCommit.Committed;
  }catch{if(!committed)Restore();else{LastFailure="native-effect-error-after-commit";cycle.Cancel(CombatCancel.Requested,Time.timeAsDouble);}throw;}
 }
 /// <summary>
 /// A second call does nothing.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;guard.Dispose();damage.Dispose();}
 CombatPoseCommit Reject(string reason,CombatPoseCommit status=CombatPoseCommit.Rejected){LastFailure=reason;Restore();return status;}
 /// <summary>
 /// One swept step: the motion frames, their world frames, the span fractions, and the ordered
 /// contacts it found.
 /// </summary>
 sealed class CheckedSegment{public ObruchnikMotionFrame From,To;public ObruchnikWorldFrame WorldFrom,WorldTo;public float Start,End;public ObruchnikMotionContact[]Contacts;}
}}
