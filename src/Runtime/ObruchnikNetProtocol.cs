/*
 * Captures a rig's skeleton pose into a fixed-size frame, packs it into a fixed-length binary
 * packet, and on the receiving side validates, orders and applies frames to a remote copy of the
 * rig. A sender calls Capture and then Encode. A receiver calls TryDecode, passes the frame
 * through ObruchnikNetReceiver.Accept, and blends two accepted frames with Apply. Valid is the
 * shared contract checked at capture, encode, decode, apply and acceptance, so a passing frame has
 * bounded values and near-unit quaternions. The gates and the presentation queue use the frames'
 * life, cycle and transition counters to decide which warnings and effect cues may play, and when.
 */
using System;
using System.IO;
using UnityEngine;

namespace Obruchnik.Runtime {
/// <summary>
/// Scratch buffers sized to the rig let Capture and Apply reuse them. The scales recorded at
/// construction are the reference Apply compares against before moving anything.
/// </summary>
public sealed class ObruchnikNetPose {
 private readonly Obruchnik.Technical.ObruchnikTerrainRig rig;
 private readonly MeshCollider volume;
 /// <summary>
 /// Maps each node index to the first rig binding that targets that node, or -1 when none targets
 /// it.
 /// </summary>
 private readonly int[] binding;
 private readonly Matrix4x4[] world;
 private readonly Vector3 rootScale;
 private readonly Vector3 volumeScale;
 private readonly Vector3[] scales;
 /// <summary>
 /// Requires exactly Nodes nodes, so the frame's Joints array (77 × 7 = 539 floats) lines up
 /// one-to-one with the rig's nodes.
 /// </summary>
 public ObruchnikNetPose(Obruchnik.Technical.ObruchnikTerrainRig rig,MeshCollider volume){
  this.rig=rig;
  this.volume=volume;
  if(!rig || !volume || rig.nodes.Length!=ObruchnikNetProtocol.Nodes || rig.NativeWorld==null)throw new ArgumentException("Network rig not initialized");
  world=new Matrix4x4[rig.nodes.Length];
  binding=new int[world.Length];
  for(int i=0;i<binding.Length;i++){
   int node=i;
   binding[i]=Array.FindIndex(rig.bindings,b=>b.node==node);
  }
  rootScale=rig.transform.localScale;
  volumeScale=volume.transform.localScale;
  scales=new Vector3[rig.bindings.Length];
  for(int i=0;i<scales.Length;i++)scales[i]=rig.bindings[i].bone.localScale;
 }
 /// <summary>
 /// Takes radians. The product Z·Y·X rotates about x first, then y, then z. For example, e = (0, 0,
 /// π/2) gives a 90° turn about forward.
 /// </summary>
 static Quaternion Euler(Vector3 e){return Quaternion.AngleAxis(e.z*Mathf.Rad2Deg,Vector3.forward)*Quaternion.AngleAxis(e.y*Mathf.Rad2Deg,Vector3.up)*Quaternion.AngleAxis(e.x*Mathf.Rad2Deg,Vector3.right);}
 /// <summary>
 /// Pose layout is position in slots i..i+2 and quaternion x, y, z, w in i+3..i+6. P and Q read the
 /// same layout, and Q normalizes because Valid lets the squared norm drift between 0.98 and 1.02.
 /// </summary>
 static void Write(float[] a,int i,Vector3 p,Quaternion q){a[i]=p.x;a[i+1]=p.y;a[i+2]=p.z;a[i+3]=q.x;a[i+4]=q.y;a[i+5]=q.z;a[i+6]=q.w;}
 static Vector3 P(float[] a,int i=0){return new Vector3(a[i],a[i+1],a[i+2]);}
 static Quaternion Q(float[] a,int i=0){return new Quaternion(a[i+3],a[i+4],a[i+5],a[i+6]).normalized;}
 public ObruchnikNetFrame Capture(ObruchnikGameAdapter actor,int view,long life,long sequence,long effects,double now){
  if(actor.poses.rig.source!=rig)throw new ArgumentException("Wrong network rig owner");
  var combat=actor.combat;var cycle=combat?.Cycle;
  // Flag bits are 1 active, 2 combat owns the pose, 4 dead, and 8 spike trail emitting. Valid
  // rejects any higher bit. Without a combat cycle, the counters default to 0 and the phase to
  // Inactive.
  var f=new ObruchnikNetFrame{View=view,Life=life,Sequence=sequence,Effects=effects,Sent=now,Cycle=cycle?.Stamp.Cycle??0,Transition=cycle?.TransitionSequence??0,Target=cycle?.Intent.Target??0,Phase=cycle?.Phase??CombatPhase.Inactive,Physical=(byte)actor.poses.State,Heading=cycle?.Intent.Heading??0,Flags=(byte)(((actor.isActiveAndEnabled?1:0)|(combat&&combat.OwnsPose?2:0)|(actor.Dead?4:0)|(actor.effects&&actor.effects.spikeTrail&&actor.effects.spikeTrail.emitting?8:0)))};
  var aim=combat?combat.FrozenAim:Vector3.zero;f.Aim[0]=aim.x;f.Aim[1]=aim.y;f.Aim[2]=aim.z;
  Write(f.Root,0,actor.transform.position,actor.transform.rotation);
  Write(f.Volume,0,volume.transform.localPosition,volume.transform.localRotation);
  // Slots 7–9 carry the volume's local scale. Apply takes only the y component from frames and
  // keeps x and z from construction.
  var vs=volume.transform.localScale;f.Volume[7]=vs.x;f.Volume[8]=vs.y;f.Volume[9]=vs.z;
  // Maps world space into the rig's native space, so a bound node gets its bone's world matrix
  // with the binding offset removed.
  var inverse=(rig.transform.localToWorldMatrix*rig.nativeToLocal).inverse;
  // An unbound node is composed onto world[n.parent], which is correct only when parents come
  // before their children in rig.nodes.
  for(int i=0;i<world.Length;i++){
   int b=binding[i];var n=rig.nodes[i];
   if(b>=0){var x=rig.bindings[b];world[i]=inverse*x.bone.localToWorldMatrix*x.offset.inverse;}
   else{var local=Matrix4x4.TRS(n.position,Euler(n.euler),Vector3.one);world[i]=n.parent<0?local:world[n.parent]*local;}
  }
  // The second pass turns native-space matrices into parent-relative ones. Only the translation
  // column and the rotation are stored; scale is dropped.
  for(int i=0;i<world.Length;i++){
   int p=rig.nodes[i].parent;var local=p<0?world[i]:world[p].inverse*world[i];
   Write(f.Joints,i*7,local.GetColumn(3),local.rotation);
  }
  // A bad pose is caught while sending. For example, a joint offset beyond 16 units makes Capture
  // throw instead of returning a frame.
  if(!ObruchnikNetProtocol.Valid(f))throw new InvalidOperationException("Actual own network pose exceeds contract");
  return f;
 }
 /// <summary>
 /// Returns false and changes nothing unless all of these hold: alpha is finite, both frames pass
 /// Valid, b is active, the passive body (if given) is kinematic, root and bone scales are
 /// unchanged, and both frames' volume x and z scales match construction.
 /// </summary>
 public bool Apply(ObruchnikNetFrame a,ObruchnikNetFrame b,float alpha,Rigidbody passiveBody=null){
  var finite=!float.IsNaN(alpha)&&!float.IsInfinity(alpha);
  var same=finite&&a!=null&&b!=null&&rig&&volume;
  if(passiveBody)same&=passiveBody.isKinematic;
  same&=same&&ObruchnikNetProtocol.Valid(a)&&ObruchnikNetProtocol.Valid(b)&&b.Active;
  same&=same&&(rig.transform.localScale-rootScale).sqrMagnitude<=1e-12f;
  for(int i=0;i<scales.Length;i++)same&=same&&rig.bindings[i].bone&&(rig.bindings[i].bone.localScale-scales[i]).sqrMagnitude<=1e-12f;
  foreach(var f in new[]{a,b})same&=same&&Mathf.Abs(f.Volume[7]-volumeScale.x)<=1e-6f&&Mathf.Abs(f.Volume[9]-volumeScale.z)<=1e-6f;
  if(!same)return false;
  // Blends only when both frames share a life and physical state, and otherwise snaps to b. For
  // example, alpha 1.3 within one life gives t = 1, and going from life 3 to life 4 also gives t =
  // 1.
  float t=a.Life==b.Life&&a.Physical==b.Physical?Mathf.Clamp01(alpha):1;
  var rp=Vector3.Lerp(P(a.Root),P(b.Root),t);var rotation=Quaternion.Slerp(Q(a.Root),Q(b.Root),t);
  rig.transform.SetPositionAndRotation(rp,rotation);
  if(passiveBody){passiveBody.position=rp;passiveBody.rotation=rotation;}
  // Rebuilds the native world matrices parent-first from the interpolated local joints, mirroring
  // Capture's second pass.
  for(int i=0;i<world.Length;i++){
   int o=i*7;var local=Matrix4x4.TRS(Vector3.Lerp(P(a.Joints,o),P(b.Joints,o),t),Quaternion.Slerp(Q(a.Joints,o),Q(b.Joints,o),t),Vector3.one);
   int p=rig.nodes[i].parent;world[i]=p<0?local:world[p]*local;
  }
  var root=rig.transform.localToWorldMatrix*rig.nativeToLocal;
  // Computes root · world · offset, which undoes Capture's inverse · bone · offset⁻¹, so a
  // capture-apply round trip restores each bone's placement.
  foreach(var x in rig.bindings){var m=root*world[x.node]*x.offset;x.bone.SetPositionAndRotation(m.GetColumn(3),m.rotation);}
  Array.Copy(world,rig.NativeWorld,world.Length);
  volume.transform.localPosition=Vector3.Lerp(P(a.Volume),P(b.Volume),t);
  volume.transform.localRotation=Quaternion.Slerp(Q(a.Volume),Q(b.Volume),t);
  volume.transform.localScale=new Vector3(volumeScale.x,Mathf.Lerp(a.Volume[8],b.Volume[8],t),volumeScale.z);
  // Pushes the transform changes to physics immediately, so collider queries made afterwards see
  // the applied pose.
  Physics.SyncTransforms();
  return true;
 }
}

public static class ObruchnikNetCuePolicy {
 /// <summary>
 /// Returns true only for the two listed ids, and only while the phase is Warn.
 /// </summary>
 public static bool IsWarning(string id,CombatPhase phase){
  return phase==CombatPhase.Warn&&(id=="tension"||id=="lower_warn");
 }
}

public sealed class ObruchnikNetFrame{
 public int View,Target;public long Life,Sequence,Cycle,Transition,Effects;public double Sent;
 public CombatPhase Phase;public byte Physical,Flags;public float Heading;
 public bool Active=>(Flags&1)!=0;
 public float[] Aim=new float[3],Root=new float[7],Volume=new float[10],Joints=new float[539];
}

/// <summary>Binary actual-pose protocol. Lower layers know nothing about Photon.</summary>
public static class ObruchnikNetProtocol {
 /// <summary>
 /// Bytes is the packed size: a 14-byte header, plus View 4, five longs 40, Sent 8, three bytes 3,
 /// Target 4, Aim 12, Heading 4, Root 28, Volume 40, node count 2, and Joints 2156, for a total of
 /// 2315.
 /// </summary>
 public const int Nodes=77,Bytes=2315;
 public const string Compatibility="0.2.10|pose1|bone-spider-v3";
 const uint Magic=0x314E524F;const ushort Version=1;const ulong Model=10355291655324951388UL;
 public static bool Finite(double n){return !double.IsNaN(n)&&!double.IsInfinity(n);}
 /// <summary>
 /// Requires exactly n elements, each one finite with an absolute value at most maximum.
 /// </summary>
 static bool Values(float[] a,int n,float maximum){
  if(a==null||a.Length!=n)return false;
  foreach(float x in a)if(!Finite(x)||Math.Abs(x)>maximum)return false;
  return true;
 }
 /// <summary>
 /// Sums the squares in double, so the accepted norm is roughly 0.99 to 1.01.
 /// </summary>
 static bool Q(float[] a,int start){
  double m=0;for(int i=0;i<4;i++)m+=(double)a[start+i]*a[start+i];
  return m>=0.98&&m<=1.02;
 }
 public static bool Valid(ObruchnikNetFrame f){
  // Life and Sequence must be at least 1, and the other counters at least 0. Phase must be 0–14,
  // Physical 0–9, and heading within ±360. Aim and Root must be within 1e5, Volume and Joints
  // within 16, and the volume scales must be positive.
  if(f==null||f.View<0||f.Target<0||f.Life<=0||f.Sequence<=0||f.Cycle<0||f.Transition<0||f.Effects<0||!Finite(f.Sent)||f.Sent<0||(int)f.Phase<0||(int)f.Phase>14||f.Physical>9||(f.Flags&~0x0F)!=0||!Finite(f.Heading)||Math.Abs(f.Heading)>360||!Values(f.Aim,3,100000)||!Values(f.Root,7,100000)||!Q(f.Root,3)||!Values(f.Volume,10,16)||!Q(f.Volume,3)||f.Volume[7]<=0||f.Volume[8]<=0||f.Volume[9]<=0||!Values(f.Joints,Nodes*7,16))return false;
  for(int i=0;i<Nodes;i++)if(!Q(f.Joints,i*7+3))return false;
  return true;
 }
 public static byte[] Encode(ObruchnikNetFrame f){
  if(!Valid(f))throw new ArgumentException("Invalid own network frame");
  using(var m=new MemoryStream(Bytes))using(var w=new BinaryWriter(m)){
   // Field order must match TryDecode exactly. Note that Target is written after the three byte
   // fields.
   w.Write(Magic);w.Write(Version);w.Write(Model);w.Write(f.View);w.Write(f.Life);w.Write(f.Sequence);w.Write(f.Cycle);w.Write(f.Transition);w.Write(f.Effects);w.Write(f.Sent);
   w.Write((byte)f.Phase);w.Write(f.Physical);w.Write(f.Flags);w.Write(f.Target);foreach(float x in f.Aim)w.Write(x);w.Write(f.Heading);foreach(float x in f.Root)w.Write(x);foreach(float x in f.Volume)w.Write(x);w.Write((ushort)Nodes);foreach(float x in f.Joints)w.Write(x);
   // Fails loudly if the written length ever differs from Bytes.
   if(m.Length!=Bytes)throw new InvalidOperationException("Network frame layout changed");
   return m.ToArray();
  }
 }
 public static bool TryDecode(byte[] bytes,out ObruchnikNetFrame frame){
  // Rejects any other length before reading anything.
  frame=null;if(bytes==null||bytes.Length!=Bytes)return false;
  try{using(var m=new MemoryStream(bytes,false))using(var r=new BinaryReader(m)){
   // Frames whose header, version or model constant differs are dropped.
   if(r.ReadUInt32()!=Magic||r.ReadUInt16()!=Version||r.ReadUInt64()!=Model)return false;
   var f=new ObruchnikNetFrame{View=r.ReadInt32(),Life=r.ReadInt64(),Sequence=r.ReadInt64(),Cycle=r.ReadInt64(),Transition=r.ReadInt64(),Effects=r.ReadInt64(),Sent=r.ReadDouble(),Phase=(CombatPhase)r.ReadByte(),Physical=r.ReadByte(),Flags=r.ReadByte(),Target=r.ReadInt32()};
   for(int i=0;i<3;i++)f.Aim[i]=r.ReadSingle();f.Heading=r.ReadSingle();for(int i=0;i<7;i++)f.Root[i]=r.ReadSingle();for(int i=0;i<10;i++)f.Volume[i]=r.ReadSingle();
   if(r.ReadUInt16()!=Nodes)return false;for(int i=0;i<f.Joints.Length;i++)f.Joints[i]=r.ReadSingle();
   // Decoded values face the same contract as captured ones, and the whole buffer must have been
   // consumed.
   if(!Valid(f)||m.Position!=Bytes)return false;frame=f;return true;
  }}catch(EndOfStreamException){return false;}catch(IOException){return false;}
 }
}

/// <summary>Receiver authority and stale-frame policy: last complete sequence per peer view.</summary>
public sealed class ObruchnikNetReceiver{
 /// <summary>
 /// The inactive and dead flags latch for the current life and block frames that would revive it.
 /// </summary>
 int authority;bool inactive,dead;public ObruchnikNetFrame Current{get;private set;}public string Rejection{get;private set;}
 public void Reset(int master){authority=master;inactive=dead=false;Current=null;Rejection=null;}
 /// <summary>
 /// After a suspend, a later active frame in the same life is rejected until the life increases.
 /// </summary>
 public void Suspend(){if(Current!=null)inactive=true;}
 bool Reject(string reason){Rejection=reason;return false;}
 public bool Accept(ObruchnikNetFrame frame,int sender,int master,int expectedView,double now){
  // The sender must be the given master, and that master must equal the one recorded by Reset. A
  // change of master needs a new Reset.
  if(master<=0||sender!=master||authority!=master)return Reject("authority");
  // Sent may be at most 0.25 s ahead of now and at most 5 s old. With now = 10, a Sent of 10.3 or
  // 4.9 is rejected and 5.5 is accepted.
  if(!ObruchnikNetProtocol.Valid(frame)||frame.View!=expectedView||!ObruchnikNetProtocol.Finite(now)||frame.Sent>now+.25||now-frame.Sent>5)return Reject("payload-view-or-time");
  if(Current!=null){
   // Within one life, Sequence must strictly increase and the other counters and Sent must not
   // decrease. A higher life starts fresh: if the current frame has life 2 and sequence 10, then
   // life 2 with sequence 10 is rejected and life 3 with sequence 1 is accepted.
   if(frame.Life<Current.Life||(frame.Life==Current.Life&&(frame.Sequence<=Current.Sequence||frame.Cycle<Current.Cycle||frame.Transition<Current.Transition||frame.Effects<Current.Effects||frame.Sent<Current.Sent)))return Reject("stale-life-or-sequence");
   if(frame.Life==Current.Life){
    if(inactive&&frame.Active)return Reject("inactive-life");
    if(dead&&(frame.Flags&4)==0)return Reject("dead-life");
    // A phase change is accepted only together with a change of cycle or transition.
    if(frame.Cycle==Current.Cycle&&frame.Transition==Current.Transition&&frame.Phase!=Current.Phase)return Reject("phase-transition");
   }
  }
  // A new life clears both latches before this frame's own flags set them again.
  if(Current==null||frame.Life>Current.Life)inactive=dead=false;
  if(!frame.Active)inactive=true;if((frame.Flags&4)!=0)dead=true;
  Current=frame;Rejection=null;return true;
 }
}

/// <summary>Every accepted peer acknowledges the accepted contact identity before presentation.</summary>
public sealed class ObruchnikWarningGate{
 const double AckTimeoutSeconds=4;long life,cycle,transition;double began;bool open;
 readonly System.Collections.Generic.Dictionary<int,double> peers=new System.Collections.Generic.Dictionary<int,double>();
 public void Begin(long life,long cycle,long transition,System.Collections.Generic.IEnumerable<int> actors,double now){
  if(life<=0||cycle<=0||transition<=0||!ObruchnikNetProtocol.Finite(now)||now<0)throw new ArgumentException("Invalid warning identity");
  // Ids at or below zero are skipped and duplicates collapse. NaN marks a peer that has not yet
  // acknowledged. An empty list makes Ready true 0.75 s after now.
  this.life=life;this.cycle=cycle;this.transition=transition;began=now;peers.Clear();foreach(int x in actors)if(x>0)peers[x]=double.NaN;open=true;
 }
 public void Cancel(){open=false;peers.Clear();}
 public bool Acknowledge(int actor,long life,long cycle,long transition,double now){
  // Each listed peer can acknowledge once, with a matching identity, within the window [began,
  // began + 4).
  double old;if(!open||this.life!=life||this.cycle!=cycle||this.transition!=transition||!peers.TryGetValue(actor,out old)||!double.IsNaN(old)||!ObruchnikNetProtocol.Finite(now)||now<began||now-began>=AckTimeoutSeconds)return false;
  peers[actor]=now;return true;
 }
 public bool Expired(double now){
  if(!open||!ObruchnikNetProtocol.Finite(now)||now-began<AckTimeoutSeconds)return false;
  // Expired only when at least one peer is still unacknowledged after 4 s.
  foreach(double x in peers.Values)if(double.IsNaN(x))return true;
  return false;
 }
 public bool Ready(double now){
  if(!open||!ObruchnikNetProtocol.Finite(now)||now<began)return false;
  double latest=began;
  foreach(double x in peers.Values){if(double.IsNaN(x))return false;latest=Math.Max(latest,x);}
  // Waits 0.75 s after the latest acknowledgement. For example, with began = 10 and acks at 10.5
  // and 11.2, Ready becomes true at now ≥ 11.95.
  return now-latest>=.75;
 }
}

/// <summary>Owner-disjoint effect events: remote Active life plus increasing owner sequence.</summary>
public sealed class ObruchnikNetEventGate{
 long life,sequence;
 /// <summary>
 /// Must be called before Accept. It fixes the life and the last effect sequence that later events
 /// must exceed.
 /// </summary>
 public void Baseline(ObruchnikNetFrame frame){life=frame.Life;sequence=frame.Effects;}
 public bool Accept(ObruchnikNetFrame current,long life,long sequence,double sent,double now){
  // The event must belong to the current active frame's life, be newer than the last accepted
  // event, and have been sent no more than 0.25 s ahead and no more than 2 s ago.
  if(current==null||!current.Active||current.Life!=life||this.life!=life||sequence<=this.sequence||!ObruchnikNetProtocol.Finite(sent)||!ObruchnikNetProtocol.Finite(now)||sent>now+.25||now-sent>2)return false;
  this.sequence=sequence;return true;
 }
}

public sealed class ObruchnikPendingCue{public string Id,Lane;public int Variant;public float X,Y,Z;public bool Effect,Warn;public long Life,Cycle,Transition;}
public sealed class ObruchnikPresentationQueue{
 readonly System.Collections.Generic.Queue<ObruchnikPendingCue> queue=new System.Collections.Generic.Queue<ObruchnikPendingCue>();
 public int Count=>queue.Count;
 public bool Push(ObruchnikPendingCue cue){
  // Effect cues also need a finite position, since they carry a location.
  if(cue==null||cue.Id==null||cue.Id.Length==0||cue.Id.Length>64||cue.Life<=0||(cue.Effect&&(!ObruchnikNetProtocol.Finite(cue.X)||!ObruchnikNetProtocol.Finite(cue.Y)||!ObruchnikNetProtocol.Finite(cue.Z))))return false;
  // When the queue is full at 64, a warning-lane or death cue clears everything and is enqueued;
  // any other cue is refused.
  if(queue.Count>=64){if(cue.Lane=="warning"||cue.Id=="death")queue.Clear();else return false;}
  queue.Enqueue(cue);return true;
 }
 public void Clear(){queue.Clear();}
 /// <summary>
 /// Dequeues until a cue fits the final frame, and every skipped cue is lost. An invalid frame
 /// returns false without consuming anything.
 /// </summary>
 public bool Take(ObruchnikNetFrame finalFrame,out ObruchnikPendingCue cue){
  cue=null;
  if(!ObruchnikNetProtocol.Valid(finalFrame))return false;
  while(queue.Count>0){
   var x=queue.Dequeue();
   // Cues from another life, or arriving while the frame is inactive, are dropped.
   if(finalFrame.Active&&x.Life==finalFrame.Life){
    // Effects are dropped when dead, and a step plays only when Physical is 0. For non-effect
    // cues, only death survives death, and warning or weapon cues need a matching cycle and
    // transition, plus the Warn phase when Warn is set.
    if(x.Effect){if((finalFrame.Flags&4)!=0||(x.Id=="step"&&finalFrame.Physical!=0))continue;}
    else if((finalFrame.Flags&4)!=0&&x.Id!="death"||(x.Lane=="warning"||x.Lane=="weapon")&&(x.Cycle!=finalFrame.Cycle||x.Transition!=finalFrame.Transition||x.Warn&&finalFrame.Phase!=CombatPhase.Warn))continue;
    cue=x;return true;
   }
  }
  return false;
 }
}

public sealed class ObruchnikWarningCueGate{
 long life,cycle,transition;
 public bool Seen(long life,long cycle,long transition){return this.life==life&&this.cycle==cycle&&this.transition==transition;}
 /// <summary>
 /// Only the last identity is remembered, so an earlier identity seen again after a different one
 /// counts as first once more.
 /// </summary>
 public bool First(long life,long cycle,long transition){
  if(life<=0||cycle<=0||transition<=0||Seen(life,cycle,transition))return false;
  this.life=life;this.cycle=cycle;this.transition=transition;return true;
 }
}
}
