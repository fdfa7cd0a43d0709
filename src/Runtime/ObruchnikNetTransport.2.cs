/*
 * Replicates one enemy body's combat presentation over Photon. The master client captures pose
 * frames in LateUpdate, broadcasts them at most every 0.08 s, and follows them with queued sound
 * and effect cues that carry a rising serial. Each other client repeatedly sends a hello with its
 * build identity and a fresh challenge nonce. The master answers with a welcome and a baseline
 * frame that echoes that nonce. Until both arrive, the client ignores ordinary frames and cues.
 * After that, it drives the body kinematically from interpolated frames and acknowledges warning
 * cues back to the master.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Obruchnik.Runtime {
/// <summary>Native Photon sole presentation source. Build identity prevents mixed replay.</summary>
[DefaultExecutionOrder(10000)]
public sealed class ObruchnikNetTransport : MonoBehaviourPunCallbacks {
    /// <summary>
    /// One process-wide counter, starting at the current UTC tick count and advanced atomically,
    /// supplies both presentation life ids and client challenge nonces, so no two values handed out
    /// in one process repeat.
    /// </summary>
    static long nextLife = DateTime.UtcNow.Ticks;
    /// <summary>
    /// Delegate obtained once from ObruchnikNativeFields for the EnemyParent "Despawn" member; it
    /// is used when this client takes over as master.
    /// </summary>
    static readonly Action<EnemyParent> despawn = ObruchnikNativeFields.Method<EnemyParent>("Despawn");
    /// <summary>
    /// previous and lastRemote are the two most recent accepted remote frames used for
    /// interpolation; lastSent is the master's latest captured frame, reused for the final inactive
    /// frame and passed to the cue queue.
    /// </summary>
    ObruchnikGameAdapter actor; PhotonView view; ObruchnikNetPose pose; ObruchnikNetFrame previous, lastSent, lastRemote;
    PhotonTransformView nativeRootSync; bool suspendedNativeRoot;
    public bool RecoveryPending { get; private set; }
    readonly ObruchnikPresentationQueue pending = new(); readonly ObruchnikWarningCueGate warningCue = new();
    /// <summary>
    /// baselines maps an actor number to the nonce from that peer's hello, echoed in its baseline
    /// frame; peers maps an actor number to whether its build identity matched.
    /// </summary>
    readonly Dictionary<int,long> baselines = new(); readonly Dictionary<int,bool> peers = new();
    readonly ObruchnikNetReceiver receiver = new(); readonly ObruchnikNetEventGate events = new();
    readonly ObruchnikWarningGate warning = new();
    /// <summary>
    /// life tags every frame and cue of the current presentation; challenge is the nonce this
    /// client expects back in the welcome and the baseline frame.
    /// </summary>
    long life, sequence, effectSequence, challenge;
    /// <summary>
    /// waitingBaseline starts true, so a client drops every non-baseline frame until a baseline
    /// carrying its current challenge arrives.
    /// </summary>
    int authority; bool compatible, bound, waitingBaseline = true, lastActive;
    /// <summary>
    /// Both are unscaled-time deadlines; setting one to 0 makes the next LateUpdate act at once.
    /// </summary>
    double sendAt, helloAt;
    public int SentFrames { get; private set; }
    public int ReceivedFrames { get; private set; }
    public int RejectedFrames { get; private set; }
    public long Life => life;
    public ObruchnikNetFrame Remote => receiver.Current;
    // Multiplayer session gate only.
    bool Networked => GameManager.Multiplayer() && PhotonNetwork.InRoom;
    bool Master => Networked && PhotonNetwork.IsMasterClient; int MasterActor => PhotonNetwork.MasterClient?.ActorNumber ?? 0;
    IEnumerable<Player> Others => PhotonNetwork.PlayerListOthers.Where(p => p != null && !p.IsInactive);
    /// <summary>
    /// Checks the sender against the current room roster rather than trusting the Player object, so
    /// departed or inactive actors are refused.
    /// </summary>
    bool Member(Player p) => Networked && p != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(p.ActorNumber, out Player current) && !current.IsInactive;
    /// <summary>
    /// A message counts only if the sender is the current master and this client has already
    /// adopted that actor as authority, so traffic sent during a master switch is dropped.
    /// </summary>
    bool FromMaster(PhotonMessageInfo info) => Networked && isActiveAndEnabled && !Master && info.Sender != null && info.Sender.ActorNumber == MasterActor && authority == MasterActor;
    // Gameplay waits for every protocol peer on the same build.
    public bool PeersReady => !GameManager.Multiplayer() || (Master && isActiveAndEnabled && ObruchnikNetIdentity.Ready && !RecoveryPending && Others.All(p => peers.TryGetValue(p.ActorNumber, out bool ok) && ok));
    public bool WarningReady => !GameManager.Multiplayer() || (Master && PeersReady && warning.Ready(PhotonNetwork.Time));
    public bool WarningExpired => Master && warning.Expired(PhotonNetwork.Time);

    /// <summary>
    /// Creates or reuses the transport on the enemy's PhotonView and binds it to the adapter. It
    /// throws if the view is missing or if a different adapter already owns the component. The RPC
    /// cache is refreshed so Photon finds the PunRPC methods of a newly added component.
    /// </summary>
    public static ObruchnikNetTransport Attach(ObruchnikGameAdapter actor) {
        _ = ObruchnikNetIdentity.Current;
        PhotonView view = actor.enemy.GetComponent<PhotonView>(); if (!view) throw new InvalidOperationException("Native enemy PhotonView missing");
        var transport = view.GetComponent<ObruchnikNetTransport>(); if (!transport) transport = view.gameObject.AddComponent<ObruchnikNetTransport>();
        if (transport.actor && transport.actor != actor) throw new InvalidOperationException("Duplicate native view presentation owner");
        transport.actor = actor; transport.view = view; transport.Bind(); view.RefreshRpcMonoBehaviourCache(); return transport;
    }
    public override void OnEnable() { base.OnEnable(); Bind(); if (actor && actor.Initialized) Presented(); }
    void Bind() {
        if (bound || !actor) return;
        // Method-group conversions build new delegate instances, but Unbind can still remove them
        // because delegates compare equal by target and method.
        Action<string,int> sound = Sound; Action<string,UnityEngine.Vector3> effect = Effect;
        actor.audio.Started += sound; actor.effects.Emitted += effect; bound = true;
    }
    void Unbind() {
        if (!bound) return;
        if (actor) { Action<string,int> sound = Sound; Action<string,UnityEngine.Vector3> effect = Effect;
            actor.audio.Started -= sound; actor.effects.Emitted -= effect; }
        bound = false;
    }
    // Pauses the native root transform writer while the replicated pose drives the body, and restores it otherwise.
    void OwnPassiveRoot(bool own) {
        if (!own) {
            if (suspendedNativeRoot && nativeRootSync) nativeRootSync.enabled = true;
            suspendedNativeRoot = false; return;
        }
        // The writer is disabled only when it was found enabled, so restoring never turns on a
        // PhotonTransformView that was already off.
        if (suspendedNativeRoot || !actor) return;
        nativeRootSync = actor.GetComponent<PhotonTransformView>();
        if (!nativeRootSync || !nativeRootSync.enabled) return;
        nativeRootSync.enabled = false; suspendedNativeRoot = true;
    }
    // Presentation follows enable rather than Start.
    public void Presented() {
        OwnPassiveRoot(false);
        Bind(); pending.Clear(); baselines.Clear();
        pose = new ObruchnikNetPose(actor.poses.rig.source, actor.poses.walker.guard.protectedVolume);
        RecoveryPending = false; lastActive = actor.isActiveAndEnabled;
        // A fresh life makes clients treat the next frame as a new presentation, which resets
        // their interpolation and event gate.
        if (Master) { life = Interlocked.Increment(ref nextLife); sequence = effectSequence = 0; warning.Cancel(); sendAt = 0; }
        else if (Networked) {
            if (authority != MasterActor) { authority = MasterActor; receiver.Reset(authority); }
            receiver.Suspend();
            // A newly presented body must install its own host baseline.
            previous = lastRemote = null; compatible = false; waitingBaseline = true; challenge = Interlocked.Increment(ref nextLife);
            // Local audio and reactions are switched off so that only the master's cues and frames
            // drive this body.
            actor.audio.Unbind(); actor.poses.reactions.enabled = false; helloAt = 0;
        }
    }
    public void Inactive() {
        OwnPassiveRoot(false);
        if (Master && isActiveAndEnabled && view && view.gameObject.activeInHierarchy && view.ViewID > 0 &&
            lastSent != null) {
            ObruchnikNetFrame finalFrame = lastSent;
            finalFrame.Sequence = ++sequence; finalFrame.Effects = effectSequence; finalFrame.Sent = PhotonNetwork.Time;
            // The final frame repeats the last pose with only flag bit 4 kept, phase Inactive and
            // a bumped transition; it is broadcast as a non-baseline frame with nonce 0.
            finalFrame.Flags &= 4; finalFrame.Phase = CombatPhase.Inactive; finalFrame.Transition++;
            view.RPC(nameof(ObruchnikFrameV1RPC), RpcTarget.Others, ObruchnikNetProtocol.Encode(finalFrame), false, 0L);
        }
        // Clears queued cues and baselines so nothing from this presentation is flushed after it
        // ends.
        pending.Clear(); baselines.Clear(); if (!Master) receiver.Suspend(); lastActive = false; warning.Cancel(); actor?.audio?.CancelAttack();
    }
    public void BeginWarning(CombatTransition transition) {
        if (!Master) return;
        if (life <= 0) life = Interlocked.Increment(ref nextLife);
        // The peers expected to acknowledge the warning are the active other players at this
        // moment.
        warning.Begin(life, transition.Stamp.Cycle, transition.Sequence, Others.Select(p => p.ActorNumber), PhotonNetwork.Time);
    }
    /// <summary>
    /// Setting sendAt to 0 forces a frame on the next LateUpdate after the roster or compatibility
    /// changes.
    /// </summary>
    void RosterChanged() { warning.Cancel(); actor?.combat?.NetworkChanged(); sendAt = 0; }

    /// <summary>
    /// Removing the entry makes a joining or rejoining actor prove its identity again before
    /// PeersReady can hold.
    /// </summary>
    public override void OnPlayerEnteredRoom(Player player) { if (Master) { peers.Remove(player.ActorNumber); RosterChanged(); } }
    public override void OnPlayerLeftRoom(Player player) { if (Master) { peers.Remove(player.ActorNumber); RosterChanged(); } }
    public override void OnMasterClientSwitched(Player player) {
        OwnPassiveRoot(false);
        // A null new master is handled like leaving the room.
        if (player == null) { OnLeftRoom(); return; }
        pending.Clear(); baselines.Clear();
        // A new challenge makes any welcome or baseline still in flight for the old nonce fail the
        // nonce check.
        authority = player.ActorNumber; receiver.Reset(authority); previous = lastRemote = null; waitingBaseline = true; challenge = Interlocked.Increment(ref nextLife);
        peers.Clear(); compatible = false; warning.Cancel();
        actor?.audio?.StopAll(); actor?.effects?.Clear(); if (!actor) return; actor.combat?.NetworkChanged();
        if (PhotonNetwork.IsMasterClient) {
            // The new master does not resume the previous master's state: despawn the body natively,
            // with the despawn timer as failsafe.
            RecoveryPending = true;
            EnemyParent parent = actor.enemy.GetComponentInParent<EnemyParent>(true);
            if (parent) {
                despawn(parent); parent.DespawnedTimerSet(2, true);
            }
        } else {
            // Never coast on an old private arc while the new host has not advertised authority.
            actor.poses.enabled = false; actor.poses.body.isKinematic = true; actor.poses.body.useGravity = false;
            // helloAt = 0 sends the hello to the new host on the next LateUpdate.
            helloAt = 0;
        }
    }
    public override void OnLeftRoom() {
        OwnPassiveRoot(false);
        // Resetting the receiver to authority 0 matches no real actor, so frames are refused until
        // a new authority is adopted.
        pending.Clear(); baselines.Clear(); receiver.Reset(0); previous = lastRemote = null; waitingBaseline = true;
        peers.Clear(); compatible = false; warning.Cancel(); actor?.audio?.StopAll(); actor?.effects?.Clear();
    }
    /// <summary>
    /// The DefaultExecutionOrder of 10000 makes this run after default-order scripts, so the master
    /// captures each frame after the body has been updated.
    /// </summary>
    void LateUpdate() {
        if (!actor || !actor.Initialized || !view || !Networked || view.ViewID <= 0) return;
        int currentAuthority = MasterActor;
        // Photon can fire this LateUpdate before OnMasterClientSwitched. Never let a response to a
        // master that has already lost/changed authority seed the replacement's peer compatibility.
        if (authority != currentAuthority) {
            authority = currentAuthority; receiver.Reset(currentAuthority); previous = lastRemote = null; waitingBaseline = true;
            challenge = Interlocked.Increment(ref nextLife); compatible = false; helloAt = 0;
        }
        if (Master) {
            // While a recovery despawn is pending, the master sends nothing.
            if (RecoveryPending) return;
            if (actor.isActiveAndEnabled && !lastActive) { Presented(); lastActive = true; }
            if (!actor.isActiveAndEnabled) { if (lastActive) Inactive(); return; }
            // Sending happens when cues or baselines are waiting or the 0.08 s interval has
            // elapsed, which is about 12.5 frames per second. The broadcast goes first, then each
            // still-active peer gets its own freshly captured baseline with its nonce. Cues are
            // flushed last, so pending.Take sees the newest lastSent.
            if (pending.Count > 0 || baselines.Count > 0 || Time.unscaledTimeAsDouble >= sendAt) {
                SendFrame();
                foreach (var baseline in baselines) {
                    if (PhotonNetwork.CurrentRoom.Players.TryGetValue(baseline.Key, out Player remote) && !remote.IsInactive) SendFrame(remote, true, baseline.Value);
                }
                baselines.Clear(); FlushPresentation(); sendAt = Time.unscaledTimeAsDouble + 0.08;
            }
        } else {
            if (!compatible || waitingBaseline) {
                // Hellos repeat every 2 s until both the welcome and the baseline have arrived,
                // which covers lost messages.
                if (Time.unscaledTimeAsDouble >= helloAt) { view.RPC(nameof(ObruchnikHelloV1RPC), RpcTarget.MasterClient, ObruchnikNetIdentity.Current, challenge); helloAt = Time.unscaledTimeAsDouble + 2; }
            }
            var frame = receiver.Current;
            if (!compatible || waitingBaseline || frame == null || !frame.Active || !actor.isActiveAndEnabled) return;
            // A frame older than 0.75 s of network time stops attack audio and clears effects, and
            // the body is left where it is.
            if (PhotonNetwork.Time - frame.Sent > 0.75) {
                // Stale frames decay locally.
                actor.audio.CancelAttack(); actor.effects.Clear();
                return;
            }
            if (pose == null) pose = new ObruchnikNetPose(actor.poses.rig.source, actor.poses.walker.guard.protectedVolume);
            actor.poses.enabled = false; actor.poses.reactions.enabled = false;
            // Photon/local physics are intentionally ignored; captured rig state is the local body.
            actor.poses.body.isKinematic = true; actor.poses.body.useGravity = false;
            ObruchnikNetFrame previousFrame = previous ?? frame;
            // The body is rendered 0.1 s behind network time. For example, with previous.Sent =
            // 10.00, frame.Sent = 10.08 and the time at 10.14, alpha = (10.14 − 0.1 − 10.00) /
            // 0.08 = 0.5. When the newer frame is not later, alpha is 1.
            float alpha = frame.Sent <= previousFrame.Sent ? 1 : (float)((PhotonNetwork.Time - 0.1 - previousFrame.Sent) / (frame.Sent - previousFrame.Sent));
            if (!pose.Apply(previousFrame, frame, alpha, actor.poses.body)) {
                OwnPassiveRoot(false);
                compatible = false; actor.audio.StopAll();
                // After a failed apply, the client drops compatibility and sends a hello whose
                // identity string the master compares against its own, so the master records the
                // peer as not matching.
                view.RPC(nameof(ObruchnikHelloV1RPC), RpcTarget.MasterClient, "invalid-local-shape", challenge);
                return;
            }
            // Frame flag bit 8 controls the trail, and a Physical value of 0 selects the movement
            // capsule.
            actor.poses.SetMovementCapsule(frame.Physical == 0);
            // The native transform writer is paused while the replicated pose drives the body.
            OwnPassiveRoot(true);
            actor.effects.Trail((frame.Flags & 8) != 0);
        }
    }
    ObruchnikNetFrame Capture() {
        // Native Rig.Awake/Start may run before the adapter's Awake.
        if (pose == null) pose = new ObruchnikNetPose(actor.poses.rig.source, actor.poses.walker.guard.protectedVolume);
        if (life <= 0) life = Interlocked.Increment(ref nextLife);
        // Each capture consumes a sequence number, so broadcasts and per-peer baselines in one
        // tick all carry distinct sequences.
        return pose.Capture(actor, view.ViewID, life, ++sequence, effectSequence, PhotonNetwork.Time);
    }
    void SendFrame(Player target = null, bool baseline = false, long nonce = 0) {
        if (!Master || !view || view.ViewID <= 0 || !actor || !actor.Initialized || RecoveryPending) return;
        ObruchnikNetFrame captured = Capture(); byte[] payload = ObruchnikNetProtocol.Encode(captured); lastSent = captured; SentFrames++;
        // A null target broadcasts to every other client; otherwise the frame goes only to that
        // player.
        if (target == null) view.RPC(nameof(ObruchnikFrameV1RPC), RpcTarget.Others, payload, baseline, nonce);
        else view.RPC(nameof(ObruchnikFrameV1RPC), target, payload, baseline, nonce);
    }
    [PunRPC]
    public void ObruchnikHelloV1RPC(string compatibility, long nonce, PhotonMessageInfo info) {
        // Hellos from the master itself or from non-members are ignored.
        if (!Master || !Member(info.Sender) || info.Sender.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) return;
        bool same = ObruchnikNetIdentity.Ready && compatibility == ObruchnikNetIdentity.Current;
        peers[info.Sender.ActorNumber] = same;
        // The welcome echoes the caller's nonce so the client can match it to its current
        // challenge, and a matching peer is queued for a baseline under that same nonce.
        view.RPC(nameof(ObruchnikWelcomeV1RPC), info.Sender, ObruchnikNetIdentity.Current, same, nonce);
        if (same) baselines[info.Sender.ActorNumber] = nonce;
        else { RosterChanged(); Debug.LogWarning("Obruchnik peer protocol/assets differ; automatic combat remains disabled."); }
    }
    [PunRPC]
    public void ObruchnikWelcomeV1RPC(string compatibility, bool accepted, long nonce, PhotonMessageInfo info) {
        if (!FromMaster(info) || nonce != challenge) return;
        // Compatibility needs the local identity to be ready, the host to have accepted, and both
        // identity strings to match.
        compatible = ObruchnikNetIdentity.Ready & accepted && compatibility == ObruchnikNetIdentity.Current;
        if (!compatible) { actor.audio.StopAll(); Debug.LogWarning("Obruchnik host protocol/assets differ; replicated combat presentation is disabled."); }
    }
    [PunRPC]
    public void ObruchnikFrameV1RPC(byte[] payload, bool baseline, long nonce, PhotonMessageInfo info) {
        // A frame is rejected and counted when it is not from the adopted master, when it arrives
        // before compatibility, when a non-baseline frame arrives while a baseline is awaited,
        // when a baseline carries a stale nonce, when decoding fails, or when the receiver refuses
        // it.
        if (!FromMaster(info) || !compatible || (waitingBaseline && !baseline) || (baseline && nonce != challenge) ||
            !ObruchnikNetProtocol.TryDecode(payload, out ObruchnikNetFrame frame) ||
            !receiver.Accept(frame, info.Sender.ActorNumber, MasterActor, view.ViewID, PhotonNetwork.Time)) { RejectedFrames++; return; }
        // A new life or any baseline restarts interpolation from this frame alone and resets the
        // event gate, audio and effects.
        if (lastRemote == null || lastRemote.Life != frame.Life || baseline) {
            previous = null; events.Baseline(frame); actor.audio.StopAll(); actor.effects.Clear();
        }
        else previous = lastRemote;
        lastRemote = frame;
        if (baseline) waitingBaseline = false;
        ReceivedFrames++;
        if (!frame.Active) { actor.audio.StopAll(); actor.effects.Clear(); return; }
        // SafeReturn, Suppressed and the default phase stop attack audio and the trail, but the
        // pose keeps updating.
        if (frame.Phase is CombatPhase.SafeReturn or CombatPhase.Suppressed || frame.Phase == default(CombatPhase)) {
            actor.audio.CancelAttack(); actor.effects.Trail(false);
        }
    }
    void Sound(string id, int variant) {
        if (!Master || RecoveryPending || !actor.isActiveAndEnabled || view.ViewID <= 0) return;
        ObruchnikCombatCycle cycle = actor.combat?.Cycle;
        // The cue records the current cycle, transition and whether it counts as a warning, so
        // clients can check it against the frame they hold.
        pending.Push(new ObruchnikPendingCue { Id = id, Lane = actor.audio.bank.Find(id)?.lane, Variant = variant, Life = life, Cycle = cycle?.Stamp.Cycle ?? 0, Transition = cycle?.TransitionSequence ?? 0, Warn = cycle != null && ObruchnikNetCuePolicy.IsWarning(id, cycle.Phase) });
    }
    void Effect(string kind, UnityEngine.Vector3 position) {
        if (!Master || RecoveryPending || !actor.isActiveAndEnabled || view.ViewID <= 0) return;
        pending.Push(new ObruchnikPendingCue { Id = kind, X = position.x, Y = position.y, Z = position.z, Effect = true, Life = life });
    }
    void FlushPresentation() {
        // Each flushed cue gets the next effectSequence serial, which the clients' event gate uses
        // for ordering.
        while (pending.Take(lastSent, out ObruchnikPendingCue cue)) {
            if (cue.Effect) view.RPC(nameof(ObruchnikEffectV1RPC), RpcTarget.Others, life, ++effectSequence, PhotonNetwork.Time, cue.Id, new Vector3(cue.X, cue.Y, cue.Z));
            else view.RPC(nameof(ObruchnikSoundV1RPC), RpcTarget.Others, life, ++effectSequence, PhotonNetwork.Time, cue.Id, cue.Variant, cue.Warn, cue.Cycle, cue.Transition);
        }
    }
    [PunRPC]
    public void ObruchnikSoundV1RPC(long life, long serial, double sent, string id, int variant, bool warn, long cycle, long transition, PhotonMessageInfo info) {
        if (!FromMaster(info) || !compatible || waitingBaseline || !actor.isActiveAndEnabled || id == null || id.Length > 64) return;
        var clip = actor.audio.bank.Find(id);
        // Cues on the warning and weapon lanes must match the current frame's cycle and
        // transition, and warning cues also need the Warn phase. The variant must index an
        // existing clip, and the event gate must accept the serial.
        if (clip == null || clip.clips == null || ((clip.lane == "warning" || clip.lane == "weapon") && (receiver.Current == null || receiver.Current.Cycle != cycle || receiver.Current.Transition != transition || (warn && receiver.Current.Phase != CombatPhase.Warn)) || variant < 0 || variant >= clip.clips.Length || !events.Accept(receiver.Current, life, serial, sent, PhotonNetwork.Time))) return;
        // A repeated warning is acknowledged again but is not replayed.
        if (warn && warningCue.Seen(life, cycle, transition)) { view.RPC(nameof(ObruchnikWarningAckV1RPC), RpcTarget.MasterClient, life, cycle, transition); return; }
        if (!actor.audio.PlayCue(id, "net-" + life + "-" + serial, variant, true)) return;
        if (warn) warningCue.First(life, cycle, transition);
        // The acknowledgement is sent only if the frame is still in that warning's phase, cycle
        // and transition.
        if (warn && ObruchnikNetCuePolicy.IsWarning(id, receiver.Current.Phase) && receiver.Current.Cycle == cycle && receiver.Current.Transition == transition) view.RPC(nameof(ObruchnikWarningAckV1RPC), RpcTarget.MasterClient, life, cycle, transition);
    }
    [PunRPC]
    public void ObruchnikEffectV1RPC(long life, long serial, double sent, string kind, UnityEngine.Vector3 position, PhotonMessageInfo info) {
        // The effect is dropped when a coordinate is not finite or the squared distance from the
        // origin exceeds 1e10, that is, a distance beyond 100,000 units.
        if (!FromMaster(info) || !compatible || waitingBaseline || !actor.isActiveAndEnabled || kind == null || kind.Length > 32 || !ObruchnikNetProtocol.Finite(position.x) || !ObruchnikNetProtocol.Finite(position.y) || !ObruchnikNetProtocol.Finite(position.z) || position.sqrMagnitude > 1.0e10f || !events.Accept(receiver.Current, life, serial, sent, PhotonNetwork.Time)) return;
        actor.effects.Contact(kind, position);
    }
    [PunRPC]
    public void ObruchnikWarningAckV1RPC(long life, long cycle, long transition, PhotonMessageInfo info) {
        // Only acknowledgements from peers whose identity matched are counted.
        if (!Master || !Member(info.Sender) || !peers.TryGetValue(info.Sender.ActorNumber, out bool versionMatch) || !versionMatch) return;
        warning.Acknowledge(info.Sender.ActorNumber, life, cycle, transition, PhotonNetwork.Time);
    }
    public override void OnDisable() {
        actor?.combat?.NetworkChanged();
        if (actor) Inactive();
        if (Networked && !Master && actor && actor.isActiveAndEnabled && view && view.gameObject.activeInHierarchy) {
            // Resume waiting explicitly, but do not accept another baseline until this object is enabled again.
            view.RPC(nameof(ObruchnikHelloV1RPC), RpcTarget.MasterClient, "paused-local-presentation", challenge);
            // Resetting the receiver and clearing compatibility forces a new welcome and baseline
            // before frames are applied again.
            receiver.Reset(MasterActor); compatible = false; waitingBaseline = true;
        }
        Unbind(); base.OnDisable();
    }
    void OnDestroy() { Unbind(); warning.Cancel(); if (view) view.RefreshRpcMonoBehaviourCache(); }
}
}
