/*
 * Replicates one enemy's combat presentation over Photon, with the master client as the only
 * authority. Each frame the master captures a pose frame and broadcasts it, and queued sound and
 * effect cues follow it as separate RPCs with their own serials. A client first sends a hello
 * carrying its compatibility identity and a fresh challenge. The master answers with a welcome and
 * then a baseline frame that echoes that challenge. Only after both arrive does the client drive
 * the enemy body from an interpolated pose timeline and play replicated cues. Master switches,
 * leaving the room, disabling and re-presenting all reset this handshake state.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Obruchnik.Content;
namespace Obruchnik.Runtime;

/// <summary>
/// An execution order of 10000 makes LateUpdate run after components with a lower order, so the
/// frame is captured or applied after their updates.
/// </summary>
[DefaultExecutionOrder(10000)]
public sealed class ObruchnikNetTransport : MonoBehaviourPunCallbacks {
  /// <summary>
  /// Shared counter seeded from UTC ticks; both life and challenge values come from it through
  /// Interlocked.Increment, so no two instances in a process draw the same value.
  /// </summary>
  static long nextLife = DateTime.UtcNow.Ticks;
  static readonly Action<EnemyParent> despawn = ObruchnikNativeFields.Method<EnemyParent>("Despawn");
  /// <summary>
  /// baselines maps an actor number to the challenge nonce its baseline frame must carry, and peers
  /// maps an actor number to its handshake result.
  /// </summary>
  readonly ObruchnikPresentationQueue pending=new(); readonly ObruchnikWarningCueGate warningCue=new(); readonly Dictionary<int,long> baselines=new(); readonly Dictionary<int,bool> peers=new();
  readonly ObruchnikNetReceiver receiver=new(); readonly ObruchnikNetEventGate events=new(); readonly ObruchnikWarningGate warning=new();
  readonly ObruchnikPoseTimeline timeline=new(); readonly ObruchnikClientTiming timing=new();
  ObruchnikGameAdapter actor; PhotonView view; ObruchnikNetPose pose; ObruchnikNetFrame lastSent; ObruchnikNetSnapshot lastRemote; bool waitingBaseline=true;
  PhotonTransformView nativeRootSync; bool suspendedNativeRoot;
  /// <summary>
  /// authority is the actor number frames are currently accepted from; challenge is this client's
  /// current handshake nonce.
  /// </summary>
  bool masterFrameSeen; long life, sequence, effectSequence, challenge; int authority; bool compatible; bool bound,lastActive; double sendAt,helloAt;
  public bool RecoveryPending { get; private set; }
  public int SentFrames { get; private set; }
  public int ReceivedFrames { get; private set; }
  public int RejectedFrames { get; private set; }
  public long Life => life;
  /// <summary>The newest accepted authoritative combat snapshot.</summary>
  public ObruchnikNetSnapshot Remote => receiver.Current;
  bool Networked => GameManager.Multiplayer()&&PhotonNetwork.InRoom;
  bool Master => Networked&&PhotonNetwork.IsMasterClient;
  int MasterActor => PhotonNetwork.MasterClient?.ActorNumber ?? 0;
  IEnumerable<Player> Others => PhotonNetwork.PlayerListOthers.Where(p=>p!=null&&!p.IsInactive);
  /// <summary>
  /// Checks the room's own player table, not just the sender object, so players that have left or
  /// gone inactive are refused.
  /// </summary>
  bool Member(Player p)=>Networked&&p!=null&&PhotonNetwork.CurrentRoom.Players.TryGetValue(p.ActorNumber,out var current)&&!current.IsInactive;
  /// <summary>
  /// Accepts only a non-master receiver whose tracked authority matches the sender, so frames from
  /// a previous master are dropped.
  /// </summary>
  bool FromMaster(PhotonMessageInfo info)=>Networked&&isActiveAndEnabled&&!Master&&info.Sender!=null&&info.Sender.ActorNumber==MasterActor&&authority==MasterActor;
  /// <summary>
  /// With no other players, All returns true, so a lone master is ready once identity is ready and
  /// no recovery is pending.
  /// </summary>
  public bool PeersReady=>!GameManager.Multiplayer()||(Master&&isActiveAndEnabled&&ObruchnikNetIdentity.Ready&&!RecoveryPending&&Others.All(p=>peers.TryGetValue(p.ActorNumber,out var ok)&&ok));
  public bool WarningReady=>!GameManager.Multiplayer()||(Master&&PeersReady&&warning.Ready(PhotonNetwork.Time));
  public bool WarningExpired=>Master&&warning.Expired(PhotonNetwork.Time);
  /// <summary>
  /// Requires the enemy's PhotonView and reuses an existing transport on it; binding a second
  /// adapter to the same view throws. The RPC cache refresh lets PUN find this component's RPC
  /// methods.
  /// </summary>
  public static ObruchnikNetTransport Attach(ObruchnikGameAdapter actor){_=ObruchnikNetIdentity.Current;var view=actor.enemy.GetComponent<PhotonView>(); if(!view)throw new InvalidOperationException("Native enemy PhotonView missing"); var p=view.GetComponent<ObruchnikNetTransport>(); if(!p)p=view.gameObject.AddComponent<ObruchnikNetTransport>(); if(p.actor&&p.actor!=actor)throw new InvalidOperationException("Duplicate native view presentation owner"); p.actor=actor;p.view=view;p.Bind();view.RefreshRpcMonoBehaviourCache();return p;}
 public override void OnEnable(){base.OnEnable();Bind(); if(actor&&actor.Initialized)Presented();}
 void Bind(){if(bound||!actor)return;actor.audio.Started+=Sound;actor.effects.Emitted+=Effect;bound=true;}
 void Unbind(){if(!bound)return;if(actor){actor.audio.Started-=Sound;actor.effects.Emitted-=Effect;}bound=false;}
 /// <summary>
 /// Disables the native transform sync while this transport drives the body; on release it
 /// re-enables it only if this code was the one that disabled it.
 /// </summary>
 void OwnPassiveRoot(bool own){if(!own){if(suspendedNativeRoot&&nativeRootSync)nativeRootSync.enabled=true;suspendedNativeRoot=false;return;}if(suspendedNativeRoot||!actor)return;nativeRootSync=actor.GetComponent<PhotonTransformView>();if(!nativeRootSync||!nativeRootSync.enabled)return;nativeRootSync.enabled=false;suspendedNativeRoot=true;}
 void EndClientWindow()=>timing.Finish(view?view.ViewID:0,lastRemote);
 /// <summary>
 /// The master starts a new life and restarts both sequences. A client adopts the current master if
 /// needed, suspends the receiver and re-arms the handshake with a new challenge.
 /// </summary>
 public void Presented(){EndClientWindow();OwnPassiveRoot(false);Bind();pending.Clear();baselines.Clear();pose=new(actor.poses.rig.source,actor.poses.walker.guard.protectedVolume);RecoveryPending=false;lastActive=actor.isActiveAndEnabled; if(Master){life=Interlocked.Increment(ref nextLife);sequence=effectSequence=0;warning.Cancel();sendAt=0;} else if(Networked){if(authority!=MasterActor){authority=MasterActor;receiver.Reset(authority);}receiver.Suspend();masterFrameSeen=false;timeline.Clear();lastRemote=null;compatible=false;waitingBaseline=true;challenge=Interlocked.Increment(ref nextLife);actor.audio.Unbind();actor.poses.reactions.enabled=false;helloAt=0;}}
 /// <summary>
 /// The master re-sends its last frame as Inactive, keeping only flag bit 4 and bumping the
 /// transition counter, so clients stop presenting without waiting for staleness.
 /// </summary>
 public void Inactive(){EndClientWindow();OwnPassiveRoot(false);if(Master&&isActiveAndEnabled&&view&&view.gameObject.activeInHierarchy&&view.ViewID>0&&lastSent!=null){var frame=lastSent; frame.Sequence=++sequence; lastSent.Effects=effectSequence; lastSent.Sent=PhotonNetwork.Time;lastSent.Flags&=4;lastSent.Phase=CombatPhase.Inactive;lastSent.Transition++;view.RPC(nameof(ObruchnikFrameV1RPC),RpcTarget.Others,ObruchnikNetProtocol.Encode(lastSent),false,0L);}pending.Clear();baselines.Clear();if(!Master)receiver.Suspend();lastActive=false;warning.Cancel();actor?.audio?.CancelAttack();}
 /// <summary>
 /// Records the warning window against every active peer at the current network time, and creates a
 /// life first if none exists yet.
 /// </summary>
 public void BeginWarning(CombatTransition transition){if(!Master)return;if(life<=0)life=Interlocked.Increment(ref nextLife);warning.Begin(life,transition.Stamp.Cycle,transition.Sequence,Others.Select(p=>p.ActorNumber),PhotonNetwork.Time);}
 /// <summary>
 /// Forces an immediate send on the next LateUpdate by zeroing sendAt.
 /// </summary>
 void RosterChanged(){warning.Cancel();actor?.combat?.NetworkChanged();sendAt=0;}
 public override void OnPlayerEnteredRoom(Player player){if(!Master)return;peers.Remove(player.ActorNumber);RosterChanged(); }
 public override void OnPlayerLeftRoom(Player player){if(!Master)return;peers.Remove(player.ActorNumber);RosterChanged(); }
 public override void OnMasterClientSwitched(Player player){EndClientWindow();OwnPassiveRoot(false);if(player==null){OnLeftRoom();return;}
  // A local new master sets RecoveryPending, which halts sending, and despawns the enemy with a
  // two-second timer. Other clients freeze the body as kinematic and reset the hello timer so they
  // can re-handshake.
  pending.Clear();baselines.Clear(); authority=player.ActorNumber;receiver.Reset(authority);masterFrameSeen=false;timeline.Clear();lastRemote=null;waitingBaseline=true;challenge=Interlocked.Increment(ref nextLife);peers.Clear();compatible=false;warning.Cancel();actor?.audio?.StopAll();actor?.effects?.Clear(); if(!actor)return; actor.combat?.NetworkChanged(); if(PhotonNetwork.IsMasterClient){RecoveryPending=true;var parent=actor.enemy.GetComponentInParent<EnemyParent>(true); if(parent){despawn(parent);parent.DespawnedTimerSet(2f,true);}} else { actor.poses.enabled=false; actor.poses.body.isKinematic=true;actor.poses.body.useGravity=false;helloAt=0; }}
 public override void OnLeftRoom(){EndClientWindow();OwnPassiveRoot(false);pending.Clear();baselines.Clear();receiver.Reset(0);masterFrameSeen=false;timeline.Clear();lastRemote=null;waitingBaseline=true;peers.Clear();compatible=false;warning.Cancel();actor?.audio?.StopAll();actor?.effects?.Clear();}
 /// <summary>
 /// Polls the master every frame, so a missed switch callback still resets the receiver and
 /// handshake.
 /// </summary>
 void LateUpdate(){if(!actor||!actor.Initialized||!view||!Networked||view.ViewID<=0)return;var master=MasterActor;if(authority!=master){authority=master;receiver.Reset(master);masterFrameSeen=false;timeline.Clear();lastRemote=null;waitingBaseline=true;challenge=Interlocked.Increment(ref nextLife);compatible=false;helloAt=0;}
  if(Master) {
   if(RecoveryPending)return; if(actor.isActiveAndEnabled&&!lastActive){Presented();lastActive=true;} if(!actor.isActiveAndEnabled){if(lastActive)Inactive();return;}
   // Sends when cues or baselines are queued, or when 0.08 s has passed, which is about 12.5
   // frames a second. Targeted baselines follow the broadcast so each one carries the requesting
   // client's nonce. Flushing afterwards lets cues be gated on the newest lastSent.
   if(pending.Count>0||baselines.Count>0||Time.unscaledTimeAsDouble>=sendAt){SendFrame();foreach(var id in baselines){if(PhotonNetwork.CurrentRoom.Players.TryGetValue(id.Key,out var player)&&!player.IsInactive)SendFrame(player,true,id.Value);}baselines.Clear();FlushPresentation();sendAt=Time.unscaledTimeAsDouble+0.08;}
   return;
  }
  if(!actor.isActiveAndEnabled)return;
  // The timing window is ticked even while presentation stays passive.
  timing.Tick(view.ViewID,lastRemote,compatible,waitingBaseline);
  /* Master may initialize later or its first frame may be lost. Keep presentation passive, but do not deadlock. */
  if(masterFrameSeen&&(!compatible||waitingBaseline)&&Time.unscaledTimeAsDouble>=helloAt){view.RPC(nameof(ObruchnikHelloV1RPC),RpcTarget.MasterClient,ObruchnikNetIdentity.Current,challenge);helloAt=Time.unscaledTimeAsDouble+2;}
  var snapshot=receiver.Current;
  if(!compatible||waitingBaseline||snapshot==null||!snapshot.Active||!actor.isActiveAndEnabled)return;
  // A snapshot older than 0.75 s of network time counts as stale; attack audio and effects stop
  // until fresher frames arrive.
  if(PhotonNetwork.Time-snapshot.Sent>0.75){timing.Stale();actor.audio.CancelAttack();actor.effects.Clear();return;}
  if(pose==null)pose=new(actor.poses.rig.source,actor.poses.walker.guard.protectedVolume);
  actor.poses.enabled=false;
  // Renders 0.1 s in the past. At network time 100.00 the target is 99.90, and the timeline picks
  // the two frames around it plus a blend factor.
  actor.poses.reactions.enabled=false;actor.poses.body.isKinematic=true;actor.poses.body.useGravity=false; double target=PhotonNetwork.Time-0.1;
  timeline.Sample(target,out var a,out var b,out var t);var sw=Stopwatch.GetTimestamp();
  var applied=pose.Apply(a,b,t,actor.poses.body);
  timing.Applied(sw,applied,target>snapshot.Sent,actor.poses.body.position);
  // A pose that cannot be applied makes the client send a non-matching compatibility string. The
  // master then marks this peer not ready, which holds back the warning gate.
  if(!applied){OwnPassiveRoot(false);compatible=false;actor.audio.StopAll();view.RPC(nameof(ObruchnikHelloV1RPC),RpcTarget.MasterClient,"invalid-local-shape",challenge);return;}
  actor.poses.SetMovementCapsule(snapshot.Physical==NativePhysicalMode.Movement);OwnPassiveRoot(true);actor.effects.Trail((snapshot.Flags&8)!=0);
 }
 /// <summary>
 /// Also creates a life when none exists, so the first capture after attach still has one.
 /// </summary>
 ObruchnikNetFrame Capture() {if(pose==null)pose=new(actor.poses.rig.source,actor.poses.walker.guard.protectedVolume);if(life<=0)life=Interlocked.Increment(ref nextLife);return pose.Capture(actor,view.ViewID,life,++sequence,effectSequence,PhotonNetwork.Time);}
 /// <summary>
 /// A broadcast passes false and 0 for baseline and nonce; only targeted sends carry them.
 /// </summary>
 void SendFrame(Player target=null,bool baseline=false,long nonce=0){if(!Master||!view||view.ViewID<=0||!actor||!actor.Initialized||RecoveryPending)return;var f=Capture();
  var bytes=ObruchnikNetProtocol.Encode(f);lastSent=f;SentFrames++;
  if(target==null)view.RPC(nameof(ObruchnikFrameV1RPC),RpcTarget.Others,bytes,false,0L);else view.RPC(nameof(ObruchnikFrameV1RPC),target,bytes,baseline,nonce);
 }
 /// <summary>
 /// The master rejects hellos from itself and from non-members. A matching identity schedules a
 /// baseline for that peer using its nonce. A mismatch cancels the warning and forces a resend
 /// through RosterChanged.
 /// </summary>
 [PunRPC] public void ObruchnikHelloV1RPC(string compatibility,long nonce,PhotonMessageInfo info){if(!actor||!actor.Initialized||!view||!Master||!Member(info.Sender)||info.Sender.ActorNumber==PhotonNetwork.LocalPlayer.ActorNumber)return;bool ok=ObruchnikNetIdentity.Ready&&compatibility==ObruchnikNetIdentity.Current;peers[info.Sender.ActorNumber]=ok;view.RPC(nameof(ObruchnikWelcomeV1RPC),info.Sender,ObruchnikNetIdentity.Current,ok,nonce);if(ok)baselines[info.Sender.ActorNumber]=nonce;else {RosterChanged();UnityEngine.Debug.LogWarning("Obruchnik peer protocol/assets differ; automatic combat remains disabled.");}}
 /// <summary>
 /// The nonce must equal the current challenge, so welcomes answering an older hello are ignored.
 /// </summary>
 [PunRPC] public void ObruchnikWelcomeV1RPC(string compatibility,bool accepted,long nonce,PhotonMessageInfo info){if(!FromMaster(info)||nonce!=challenge)return; compatible=ObruchnikNetIdentity.Ready&accepted&&compatibility==ObruchnikNetIdentity.Current;if(!compatible){actor.audio.StopAll();UnityEngine.Debug.LogWarning("Obruchnik host protocol/assets differ; replicated combat presentation is disabled.");}}
 [PunRPC] public void ObruchnikFrameV1RPC(byte[] payload,bool baseline,long nonce,PhotonMessageInfo info){if(!FromMaster(info)){RejectedFrames++;return;}masterFrameSeen=true;var start=Stopwatch.GetTimestamp();string reason=null;bool transition;ObruchnikNetFrame incoming=default;
  // Until the handshake completes, only baseline frames pass, and a baseline must carry the
  // current challenge. Decoding and receiver checks come after these cheaper tests.
  if(!compatible||(waitingBaseline&&!baseline))reason="awaiting-handshake"; else if(baseline&&nonce!=challenge)reason="old-baseline"; else if(!ObruchnikNetProtocol.TryDecode(payload,out incoming))reason="decode"; else if(!receiver.Accept(incoming,info.Sender.ActorNumber,MasterActor,view.ViewID,PhotonNetwork.Time))reason=receiver.Rejection;
  timing.Packet(start,reason,reason==null?receiver.Current:null,baseline);
  // A new life or any baseline resets the event gate and clears running audio and effects, so cues
  // from before cannot carry over. The first baseline ends waitingBaseline.
  if(reason!=null){RejectedFrames++;return;}var s=receiver.Current;if(lastRemote==null||lastRemote.Life!=s.Life||baseline){events.Baseline(s);actor.audio.StopAll();actor.effects.Clear();}timeline.Push(s,baseline);transition=lastRemote!=null&&lastRemote.Cycle!=s.Cycle;lastRemote=s;if(baseline)waitingBaseline=false;ReceivedFrames++;if(!s.Active){actor.audio.StopAll();actor.effects.Clear();return;}
  // A cycle change, or an Idle or Inactive phase, cancels attack audio and the trail.
  if(transition||s.Phase==CombatPhase.Inactive||s.Phase==CombatPhase.Idle){actor.audio.CancelAttack();actor.effects.Trail(false);}
 }
 /// <summary>
 /// Each cue is stamped with life, cycle and transition so clients can drop it if the combat state
 /// has moved on.
 /// </summary>
 void Sound(string id,int variant){if(!Master||RecoveryPending||!actor.isActiveAndEnabled||view.ViewID<=0)return;var cycle=actor.combat?.Cycle;pending.Push(new(){Id=id,Lane=actor.audio.bank.Find(id)?.lane,Variant=variant,Life=life,Cycle=cycle?.Stamp.Cycle??0,Transition=cycle?.TransitionSequence??0,Warn=cycle!=null&&ObruchnikNetCuePolicy.IsWarning(id,cycle.Phase)});}
 void Effect(string kind,Vector3 position){if(!Master||RecoveryPending||!actor.isActiveAndEnabled||view.ViewID<=0)return;pending.Push(new(){Id=kind,X=position.x,Y=position.y,Z=position.z,Effect=true,Life=life});}
 /// <summary>
 /// Each sent cue takes the next effectSequence value, so serials grow in send order across both
 /// sounds and effects.
 /// </summary>
 void FlushPresentation(){while(pending.Take(lastSent,out var item)){if(item.Effect)view.RPC(nameof(ObruchnikEffectV1RPC),RpcTarget.Others,life,++effectSequence,PhotonNetwork.Time,item.Id,new Vector3(item.X,item.Y,item.Z));else view.RPC(nameof(ObruchnikSoundV1RPC),RpcTarget.Others,life,++effectSequence,PhotonNetwork.Time,item.Id,item.Variant,item.Warn,item.Cycle,item.Transition);}}
 /// <summary>
 /// Cues in the warning or weapon lane must match the current snapshot's cycle and transition, and
 /// warn cues also need the Warn phase. Any cue must have a variant inside its clip range and pass
 /// the event gate.
 /// </summary>
 [PunRPC] public void ObruchnikSoundV1RPC(long life,long serial,double sent,string id,int variant,bool warn,long cycle,long transition,PhotonMessageInfo info){if(!FromMaster(info)||!compatible||waitingBaseline||!actor.isActiveAndEnabled||id==null||id.Length>64)return;var cue=actor.audio.bank.Find(id);bool combat=cue!=null&&(cue.lane=="warning"||cue.lane=="weapon");if(cue==null||cue.clips==null||(combat&&(receiver.Current==null||receiver.Current.Cycle!=cycle||receiver.Current.Transition!=transition||warn&&receiver.Current.Phase!=CombatPhase.Warn))||variant<0||variant>=cue.clips.Length||!events.Accept(receiver.Current,life,serial,sent,PhotonNetwork.Time))return;
  // A warning already played for this life, cycle and transition is only acknowledged again, not
  // replayed. A first play is acknowledged only while the snapshot still matches.
  if(warn&&warningCue.Seen(life,cycle,transition)){view.RPC(nameof(ObruchnikWarningAckV1RPC),RpcTarget.MasterClient,life,cycle,transition);return;}if(!actor.audio.PlayCue(id,"net-"+life+"-"+serial,variant,true))return;if(warn)warningCue.First(life,cycle,transition);if(warn&&ObruchnikNetCuePolicy.IsWarning(id,receiver.Current.Phase)&&receiver.Current.Cycle==cycle&&receiver.Current.Transition==transition)view.RPC(nameof(ObruchnikWarningAckV1RPC),RpcTarget.MasterClient,life,cycle,transition);}
 /// <summary>
 /// Rejects names longer than 32 characters, non-finite coordinates, and positions farther than
 /// 100000 units from the origin, since the squared limit is 1e10.
 /// </summary>
 [PunRPC] public void ObruchnikEffectV1RPC(long life,long serial,double sent,string kind,Vector3 position,PhotonMessageInfo info){if(!FromMaster(info)||!compatible||waitingBaseline||!actor.isActiveAndEnabled||kind==null||kind.Length>32||!ObruchnikNetProtocol.Finite(position.x)||!ObruchnikNetProtocol.Finite(position.y)||!ObruchnikNetProtocol.Finite(position.z)||position.sqrMagnitude>1e10f||!events.Accept(receiver.Current,life,serial,sent,PhotonNetwork.Time))return;actor.effects.Contact(kind,position);}
 /// <summary>
 /// Only peers whose handshake succeeded count toward the warning acknowledgement.
 /// </summary>
 [PunRPC] public void ObruchnikWarningAckV1RPC(long life,long cycle,long transition,PhotonMessageInfo info){if(!Master||!Member(info.Sender)||!peers.TryGetValue(info.Sender.ActorNumber,out var ok)||!ok)return; warning.Acknowledge(info.Sender.ActorNumber,life,cycle,transition,PhotonNetwork.Time);}
 /// <summary>
 /// A compatible client tells the master it paused by sending a non-matching identity, which marks
 /// it not ready there. It then resets its receiver and waits for a fresh baseline.
 /// </summary>
 public override void OnDisable(){actor?.combat?.NetworkChanged();if(actor)Inactive(); if(Networked&&!Master&&actor&&actor.isActiveAndEnabled&&view&&view.gameObject.activeInHierarchy){if(compatible)view.RPC(nameof(ObruchnikHelloV1RPC),RpcTarget.MasterClient,"paused-local-presentation",challenge);receiver.Reset(MasterActor);compatible=false;waitingBaseline=true;} Unbind();base.OnDisable();}
 /// <summary>
 /// Refreshing the RPC cache makes the view drop this component's RPC methods.
 /// </summary>
 void OnDestroy(){Unbind();warning.Cancel();if(view)view.RefreshRpcMonoBehaviourCache();}
}
