/*
 * Drives one enemy's face reactions as a small state machine, using timestamps supplied by the
 * caller. React starts non-combat reactions only when no combat priority, suppression, unsafe
 * weapon or running kill laugh blocks them. ConfirmKill queues the first unseen victim life, and
 * TryPending turns it into a kill laugh once the weapon is safe and nothing blocks it. Tick must
 * be called with advancing time to emit laugh pulse cues and to end reactions whose length has
 * passed. Changed reports each start and stop, and Cue carries audio and pulse cue strings.
 */
using System;
using System.Collections.Generic;

namespace Obruchnik.Animations;
public sealed class ObruchnikReactionController
{
    private readonly string instanceId; public event Action<string> Cue; public event Action<FaceReaction> Changed;
    /// <summary>
    /// Victim life ids already accepted; a repeat report for the same life is rejected even after
    /// its laugh has finished.
    /// </summary>
    private readonly HashSet<string> seenLives = new();
    /// <summary>
    /// Default pulse offsets in seconds from the laugh start, all below the 1.8s kill laugh length.
    /// </summary>
    private static readonly double[] laughPoints = { 0.18, 0.49, 0.86, 1.25 };
    private string pendingLife; private bool combatPriority, suppressed, weaponSafe=true; private double started; private int pulse;
    private double[][] configuredLaughPoints; private double[] activeLaughPoints=laughPoints;
    /// <summary>
    /// Null reverts to the defaults. Each of the three arrays is cloned and must strictly increase
    /// within (0, 1.8), so {0.2, 0.2} is rejected. Validation finishes before assignment, so a
    /// failing call keeps the previous markers.
    /// </summary>
    public void ConfigureLaughMarkers(double[][] markers){ if (markers == null) { configuredLaughPoints=null; return; } if (markers.Length!=3) throw new ArgumentException("Three laugh marker arrays required"); var copy=new double[3][]; for(int v=0;v<3;v++){ if(markers[v] == null || markers[v].Length==0) throw new ArgumentException("Empty laugh markers"); copy[v]=(double[])markers[v].Clone(); for(int i=0;i<copy[v].Length;i++) if (double.IsNaN(copy[v][i]) || copy[v][i]<=0 || copy[v][i]>=1.8 || (i>0 && copy[v][i]<=copy[v][i-1])) throw new ArgumentException("Markers must increase within1.8s"); } configuredLaughPoints=copy; }
    public FaceReaction Active { get; private set; } public double Duration { get; private set; } public int LaughVariant { get; private set; } public string InstanceId => instanceId;
    public ObruchnikReactionController(string id) { if (string.IsNullOrEmpty(id)) throw new ArgumentException("Instance id required"); instanceId = id; }
    /// <summary>
    /// Lengths in seconds; any other value, None included, gets 0, so Tick stops it on its first
    /// call.
    /// </summary>
    private static double Length(FaceReaction r)=>r==FaceReaction.Idle?2.4:r==FaceReaction.Notice?.6:r==FaceReaction.Investigate?2:r==FaceReaction.TargetLost?1.2:r==FaceReaction.Warn?.75:r==FaceReaction.KillLaugh?1.8:0;
    /// <summary>
    /// Does nothing when nothing is active, so ReactionAudioStop and Changed(None) fire only for a
    /// reaction that was actually running.
    /// </summary>
    private void Stop() { if (Active == FaceReaction.None) return; Cue?.Invoke("ReactionAudioStop"); Active = FaceReaction.None; Duration = 0; Changed?.Invoke(Active); }
    /// <summary>
    /// Stopping first means listeners see Changed(None) before the new reaction. LaughVariant must
    /// already be set for a kill laugh, since it picks the marker array.
    /// </summary>
    private void Start(FaceReaction r,double now) { Stop(); Active = r; Duration = Length(r); started = now; pulse = 0; if (r==FaceReaction.KillLaugh) activeLaughPoints=configuredLaughPoints==null?laughPoints:configuredLaughPoints[LaughVariant]; Changed?.Invoke(r); if (r==FaceReaction.Notice) Cue?.Invoke("Notice"); if (r==FaceReaction.KillLaugh) Cue?.Invoke("KillLaugh:"+LaughVariant); }
    /// <summary>
    /// Clamped to [0, Duration]: started 10, Duration 0.6, now 12 gives 0.6.
    /// </summary>
    public double Elapsed(double now)=>Math.Max(0,Math.Min(Duration,now-started));
    /// <summary>
    /// Warn and KillLaugh come only through Warning and ConfirmKill. Idle starts only from None,
    /// while other reactions replace whatever is active except a kill laugh.
    /// </summary>
    public bool React(FaceReaction r,double now){ if (r==FaceReaction.None || r==FaceReaction.KillLaugh || r==FaceReaction.Warn || suppressed || combatPriority || !weaponSafe || Active==FaceReaction.KillLaugh || (r==FaceReaction.Idle && Active!=FaceReaction.None)) return false; Start(r,now); return true; }
    /// <summary>
    /// Returns true once accepted, even if the laugh waits. Only one life can be pending, so a
    /// second kill during a blocked wait is marked seen but gets no laugh.
    /// </summary>
    public bool ConfirmKill(KillConfirmation kill,double now) { if(suppressed || !kill.Authoritative || !kill.ConfirmedDeath || kill.Disconnected || kill.KillerInstanceId!=instanceId || string.IsNullOrEmpty(kill.VictimLifeId))return false; if(!seenLives.Add(kill.VictimLifeId))return false; if(pendingLife==null)pendingLife=kill.VictimLifeId; TryPending(now); return true; }
    /// <summary>
    /// FNV-1a hash of the life id, so the same id always gives the same variant in 0..2.
    /// </summary>
    private void TryPending(double now) { if (pendingLife==null || !weaponSafe || combatPriority || suppressed) return; uint h=2166136261; foreach(var c in pendingLife){h^=c;h*=16777619;} LaughVariant=(int)(h%3); pendingLife=null; Start(FaceReaction.KillLaugh,now); }
    /// <summary>
    /// Entering priority stops anything but a running Warn; leaving it retries a pending laugh,
    /// which still needs safe to be true.
    /// </summary>
    public void SetCombat(bool safe,bool warningOrAttack,double now) { weaponSafe=safe; combatPriority=warningOrAttack; if(combatPriority && Active!=FaceReaction.Warn)Stop(); if(!combatPriority)TryPending(now); }
    /// <summary>
    /// Drops any pending laugh; Warn replaces even a kill laugh and keeps blocking reactions until
    /// SetCombat clears priority.
    /// </summary>
    public void Warning(double now) { pendingLife=null; combatPriority=true; weaponSafe=false; if(!suppressed)Start(FaceReaction.Warn,now); }
    /// <summary>
    /// Any reason other than None sets suppressed, which only ReadyAfterInterrupt clears.
    /// </summary>
    public void Interrupt(ReactionInterrupt reason) { pendingLife=null; Stop(); combatPriority=true; weaponSafe=false; if(reason!=ReactionInterrupt.None)suppressed=true; }
    public void ReadyAfterInterrupt(double now) { suppressed=false; SetCombat(true,false,now); }
    /// <summary>
    /// A late tick catches up on every passed pulse: with pulse 0 at 0.9s, default markers emit
    /// pulses 0, 1 and 2 in one call.
    /// </summary>
    public void Tick(double now) { if(Active==FaceReaction.KillLaugh) while(pulse<activeLaughPoints.Length && now-started>=activeLaughPoints[pulse]){ Cue?.Invoke("LaughPulse:"+pulse); pulse++; } if(Active!=FaceReaction.None && now-started>=Duration)Stop(); }
}
