/*
 * Connects a custom physical pose, locomotion and navigation system to the game's native enemy
 * components. It reads private native fields through delegates built by reflection and listens to
 * native health, stun, grab and impact events. It forwards those events to the pose, audio,
 * effects, navigation and combat components. Awake configures the native body once, OnEnable/Start
 * bind the listeners, and InitializePresentation starts either a full physical pose on the
 * authority or a passive rest pose on other clients. On the authority, FixedUpdate feeds the held,
 * stunned and frozen state into the poses each step, then runs stuck monitoring that either tries
 * a navigation escape or despawns the enemy.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obruchnik.Animations;
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using AudioType = AudioManager.AudioType;
namespace Obruchnik.Runtime;

/// <summary>
/// A negative execution order makes Unity run this component's callbacks before scripts left at the
/// default order 0.
/// </summary>
[DefaultExecutionOrder(-500)]
public sealed class ObruchnikGameAdapter : MonoBehaviour
{
    /// <summary>
    /// Copied into this instance's own GrabForce profile in Awake.
    /// </summary>
    public const float GrabForceRequired = 21;
    /// <summary>
    /// Used as the native stun mass multiplier and for the mass override while stunned; NativePlay
    /// also reuses its 1.5 value as the audio minimum distance.
    /// </summary>
    public const float StunMassMultiplier = 1.5f;
    /// <summary>
    /// The field readers are resolved by name once, when the class is first used, and are shared by
    /// every instance.
    /// </summary>
    private static readonly Func<EnemyHealth,bool> nativeDead = ObruchnikNativeFields.Reader<EnemyHealth,bool>("dead");
    private static readonly Func<EnemyHealth,int> currentHealth = ObruchnikNativeFields.Reader<EnemyHealth,int>("healthCurrent");
    private static readonly Func<EnemyHealth,Vector3> hurtDirection = ObruchnikNativeFields.Reader<EnemyHealth,Vector3>("hurtDirection");
    private static readonly Func<EnemyHealth,float> nonStunHurtTimer = ObruchnikNativeFields.Reader<EnemyHealth,float>("nonStunHurtTimer");
    private static readonly Func<PhysGrabObject,List<PhysGrabber>> playerGrabbers = ObruchnikNativeFields.Reader<PhysGrabObject,List<PhysGrabber>>("playerGrabbing");
    /// <summary>
    /// Binds HurtCollider.EnemyHurtRigidbody as an open instance delegate, so the first argument is
    /// the collider the call runs on.
    /// </summary>
    private static readonly Action<HurtCollider,EnemyRigidbody,PhysGrabObject> hitWithNativeCollider = AccessTools.MethodDelegate<Action<HurtCollider,EnemyRigidbody,PhysGrabObject>>(AccessTools.Method(typeof(HurtCollider), "EnemyHurtRigidbody", [typeof(EnemyRigidbody), typeof(PhysGrabObject)]));
    private static readonly Action<EnemyParent> despawn = ObruchnikNativeFields.Method<EnemyParent>("Despawn");
    /// <summary>
    /// Must stay declared above readHeld, because static initializers run in textual order and
    /// HeldReader reads this field.
    /// </summary>
    private static readonly FieldInfo heldField = typeof(EnemyRigidbody).GetField("grabbed",BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly Func<EnemyRigidbody,bool> readHeld = HeldReader();
    /// <summary>
    /// Emits a tiny IL method that loads the private field directly; skipVisibility lets it read a
    /// non-public member. A missing field throws here, which surfaces as a type initialization
    /// failure on first use of the class.
    /// </summary>
    private static Func<EnemyRigidbody,bool> HeldReader()
    {
        if(heldField==null)throw new MissingFieldException("EnemyRigidbody.grabbed");
        var method = new System.Reflection.Emit.DynamicMethod("Obruchnik.ReadHeld",typeof(bool),[typeof(EnemyRigidbody)],typeof(ObruchnikGameAdapter),true);
        var il = method.GetILGenerator();
        il.Emit(System.Reflection.Emit.OpCodes.Ldarg_0);
        il.Emit(System.Reflection.Emit.OpCodes.Ldfld, heldField);
        il.Emit(System.Reflection.Emit.OpCodes.Ret);
        return (Func<EnemyRigidbody,bool>)method.CreateDelegate(typeof(Func<EnemyRigidbody,bool>));
    }
    public Enemy enemy;
    public EnemyHealth health;
    public EnemyStateStunned stun;
    public EnemyRigidbody nativeBody;
    public PhysGrabObject grab;
    public RoomVolumeCheck rooms;
    public ObruchnikPhysicalState poses;
    public ObruchnikAudioPresenter audio;
    public ObruchnikContactEffects effects;
    /// <summary>
    /// Skinned renderers here get the spider leg presentation in Awake, and every renderer gets the
    /// red hurt overlay in LateUpdate.
    /// </summary>
    public Renderer[] hurtRenderers;
    /// <summary>
    /// When set, the native configuration, stuck checks and physics damage are skipped, and
    /// LocalAuthority is always true.
    /// </summary>
    public bool fixtureMode;
    public ObruchnikAutomaticCombat combat;
    public ObruchnikNetTransport network;
    private EnemyParent parent;
    private ObruchnikNavigationAdapter navigation;
    /// <summary>
    /// A per-instance copy, so changing its amount never touches the shared native asset; it is
    /// destroyed in OnDestroy.
    /// </summary>
    private GrabForce grabForceProfile;
    private PhysGrabObjectImpactDetector impactDetector;
    /// <summary>
    /// Raised when the held state changes and on stuns, freezes, death, any pose other than Ready,
    /// and disable.
    /// </summary>
    public event Action CancelCombat;
    private bool deathCompleted;
    /// <summary>
    /// Both constants are in seconds and are compared against Time.timeAsDouble.
    /// </summary>
    private const double StuckCheckInterval = 0.75;
    private const double StationaryTimeout = 8;
    private Vector3 stuckAnchor;
    private double stuckCheckAt;
    private double stationarySince;
    private double offNavSince;
    /// <summary>
    /// Time of the last successful recovery-player clear; recovery attempts wait 2 s after it, and
    /// the blocked-recovery timeout counts from it.
    /// </summary>
    private double lastRecoveryPlayer;
    private readonly ObruchnikRecoveryBudget routeRecoveryBudget = new();
    private bool trackingStuck;
    private bool wasDowned;
    private bool stuckDespawnRequested;
    private bool supportedRouteRepathIssued;
    private bool supportedRouteSuppressionLogged;
    /// <summary>
    /// Counts consecutive stuck checks that found the body embedded in level geometry; any clear
    /// check resets it to 0.
    /// </summary>
    private int embeddedSamples;
    /// <summary>
    /// End of the window in which a short freeze from a dive hit does not trigger a stun pose.
    /// </summary>
    private double diveHitStopUntil;
    private float diveHitStopDuration;
    private double diagnosticAt;
    /// <summary>
    /// Starts at negative infinity so the first contact always passes the 0.25 s throttle.
    /// </summary>
    internal double DiagnosticContactAt { get; private set; } = double.NegativeInfinity;
    internal UnityEngine.ContactPoint DiagnosticContact { get; private set; }
    internal int SupportedRouteHistorySuppressions { get; private set; }
    public bool SuppressingBumpFall { get; private set; }
    /// <summary>
    /// Holds the native stunFromFall value while the bump-fall guard has it switched off.
    /// </summary>
    private bool savedFallStun;
    public bool Initialized { get; private set; }
    public bool Dead { get; private set; }
    public bool StandingSupported { get; private set; }
    public string PresentationFailure { get; private set; }
    public int HurtEvents { get; private set; }
    public int DeathEvents { get; private set; }
    private MaterialPropertyBlock block;
    private bool bound;
    private bool previousHeld;
    private float hurt;
    /// <summary>
    /// One counter shared by all cues, so every cue id (hurt-1, contact-2, ...) is unique.
    /// </summary>
    private int sequence;
    private long confirmedKills;
    private bool LocalAuthority => fixtureMode || SemiFunc.IsMasterClientOrSingleplayer();
    /// <summary>
    /// False in fixture mode, before initialization, after death, on non-authority peers and while
    /// network recovery is pending.
    /// </summary>
    private bool ReceivesPhysicsDamage =>
        !fixtureMode && Initialized && !Dead && LocalAuthority &&
        (!network || !network.RecoveryPending);
    public bool DamageArmed => combat && combat.isActiveAndEnabled && combat.DamageArmed;
    public bool NativeHeld => readHeld(nativeBody);
    /// <summary>
    /// Returns 0 when there is no grab object or its grabber list is null.
    /// </summary>
    internal int NativeGrabberCount => grab
        ? playerGrabbers(grab)?.Count ?? 0
        : 0;
    private void Awake()
    {
        ObruchnikRuntimeData.Ensure(this);
        foreach(var renderer in hurtRenderers)if(renderer is SkinnedMeshRenderer skinned)ObruchnikSpiderLegPresentation.Attach(skinned);
        // Includes inactive parents, so the EnemyParent is found even while the hierarchy is
        // inactive.
        parent = GetComponentInParent<EnemyParent>(true);
        navigation = GetComponent<ObruchnikNavigationAdapter>();
        // Reparents the native follow target under the enemy while keeping its world pose.
        if(!fixtureMode&&nativeBody&&nativeBody.followTarget&&enemy)
            nativeBody.followTarget.SetParent(enemy.transform,true);
        block = new MaterialPropertyBlock();
        if(heldField==null)throw new MissingFieldException("Pinned EnemyRigidbody.grabbed missing");
        if(!fixtureMode)
        {
            nativeBody.gameObject.tag="Enemy";
            impactDetector=GetComponent<PhysGrabObjectImpactDetector>();
            // Instantiate copies the native profile before the required force is changed.
            grabForceProfile=Instantiate(nativeBody.grabForceNeeded);
            grabForceProfile.amount=GrabForceRequired;
            nativeBody.grabForceNeeded=grabForceProfile;
            nativeBody.stunMassOverrideMultiplier=StunMassMultiplier;
            // Only solid hulls become grabbable; each gets at most one PhysGrabObjectCollider.
            foreach(var hull in poses.hulls)
                if(hull && !hull.isTrigger)
                {
                    hull.gameObject.tag="Phys Grab Object";
                    if(!hull.TryGetComponent<PhysGrabObjectCollider>(out _))
                        hull.gameObject.AddComponent<PhysGrabObjectCollider>();
                }
            poses.ConfigureMovementCapsule();
            // Audio creates its sources and plays through the native AudioManager via these two
            // callbacks.
            audio.VoiceFactory = Voice;
            audio.NativePlay = NativePlay;
            // The body stays kinematic and without gravity until InitializePresentation decides
            // how it will move.
            poses.body.isKinematic=true;
            poses.body.useGravity=false;
        }
    }

    private void OnEnable()
    {
        Bind();
        // Clients whose enemy is already spawned start their passive presentation here; Start
        // covers the case where it was not yet initialized.
        if(!fixtureMode && !LocalAuthority && parent && ObruchnikDirectorAdapter.Spawned(parent))InitializePresentation();
    }
    private void Bind()
    {
        // The bound flag keeps listeners from being added twice, and binding waits until health,
        // body and stun are all assigned.
        if(bound || !health || !nativeBody || !stun)return;
        health.onHurt.AddListener(OnHurt);
        health.onDeathStart.AddListener(OnDeath);
        health.onDeath.AddListener(FinishDeath);
        stun.onStunnedStart.AddListener(OnNativeStun);
        nativeBody.onGrabbed?.AddListener(OnReadyTiltGrabbed);
        nativeBody.onImpactLight.AddListener(ImpactLight);
        nativeBody.onImpactMedium.AddListener(ImpactMedium);
        nativeBody.onImpactHeavy.AddListener(ImpactHeavy);
        if(impactDetector) impactDetector.onImpactHeavy.AddListener(ReceiveHeavyImpact);
        poses.Changed+=PoseChanged;
        poses.NavigationResume+=Resume;
        bound=true;
    }
    private void Unbind()
    {
        if(!bound)return;
        health.onHurt.RemoveListener(OnHurt);
        health.onDeathStart.RemoveListener(OnDeath);
        health.onDeath.RemoveListener(FinishDeath);
        stun.onStunnedStart.RemoveListener(OnNativeStun);
        nativeBody.onGrabbed?.RemoveListener(OnReadyTiltGrabbed);
        nativeBody.onImpactLight.RemoveListener(ImpactLight);
        nativeBody.onImpactMedium.RemoveListener(ImpactMedium);
        nativeBody.onImpactHeavy.RemoveListener(ImpactHeavy);
        if(impactDetector)impactDetector.onImpactHeavy.RemoveListener(ReceiveHeavyImpact);
        poses.Changed-=PoseChanged;poses.NavigationResume-=Resume;
        bound=false;
    }
    private void Start()
    {
        // Mirrors OnEnable for non-authority clients, but only when presentation has not already
        // run.
        if(!fixtureMode && !LocalAuthority && !Initialized && parent && ObruchnikDirectorAdapter.Spawned(parent))
            InitializePresentation();
    }
    public void InitializePresentation()
    {
        // Clears all stuck, recovery, hit-stop and death bookkeeping, so a respawned instance
        // starts fresh.
        trackingStuck = stuckDespawnRequested = false;
        stuckCheckAt = lastRecoveryPlayer = diveHitStopUntil = 0;
        routeRecoveryBudget.Reset();
        StandingSupported=false;
        PresentationFailure=null;
        deathCompleted=false;
        if(!fixtureMode && !network)network=ObruchnikNetTransport.Attach(this);
        // Non-authority clients only show a static rest pose: walker and pose updates are off, the
        // body is kinematic, and they count as initialized without any physical simulation.
        if(!fixtureMode && !SemiFunc.IsMasterClientOrSingleplayer())
        {
            poses.walker.enabled=false;
            poses.enabled=false;
            poses.body.isKinematic=true;
            poses.rig.source.Rest();
            poses.rig.Configure();
            poses.rig.Apply();
            Initialized=true;
            Dead=false;
            Bind();
            network.Presented();
            return;
        }
        poses.enabled=true;
        poses.SetMovementCapsule(false);
        poses.rig.source.Rest();
        poses.walker.driveFromAgent=false;
        poses.walker.enabled=false;
        Vector3 position=transform.position;
        Quaternion rotation=transform.rotation;
        var supported=true;
        // Only the yaw is passed on, so the walker starts upright even if the transform is pitched
        // or rolled.
        try{poses.walker.Initialize(position,Quaternion.Euler(0,transform.eulerAngles.y,0));}
        catch(InvalidOperationException exception)
        {
            supported=false;PresentationFailure=exception.Message;
            // Adds the authored locomotion's own failure text, if any, to the reported message.
            var authored = GetComponent<ObruchnikAuthoredLocomotion>();
            if(authored && !string.IsNullOrEmpty(authored.LastFailure))
                PresentationFailure += " / " + authored.LastFailure;
            // Restore the original placement and rest pose; the failure stays
            // reported instead of being hidden.
            transform.SetPositionAndRotation(position,rotation);
            poses.rig.source.Rest();
        }
        poses.rig.Configure();
        poses.nativePhysics=!fixtureMode;
        poses.Prepare();
        poses.rig.Apply();
        poses.CurrentPose=CapturePose;
        // On failure Initialized stays false, so Observe, FixedUpdate and damage handling ignore
        // this enemy, and the body stays kinematic.
        Initialized=supported;
        Dead=false;
        StandingSupported=supported;
        previousHeld=false;
        if(!supported)
        {
            poses.body.isKinematic=true;
            poses.body.useGravity=false;
            return;
        }
        poses.SetMovementCapsule(!fixtureMode);
        // Combat is added only on the first successful initialization; later calls reuse it.
        if(!fixtureMode && !combat) combat=gameObject.AddComponent<ObruchnikAutomaticCombat>();
        poses.reactions.enabled=true;
        Bind();
        poses.reactions.Controller.ReadyAfterInterrupt(Time.timeAsDouble);
        network?.Presented();
    }
    /// <summary>
    /// Runs only on the authority for a live, initialized enemy. A change in held state switches
    /// the held pose and interrupts combat and audio once per transition.
    /// </summary>
    public void Observe(bool stunned, bool held, bool frozen, float remaining)
    {
        if(!Initialized || Dead)return;
        if(!fixtureMode && !SemiFunc.IsMasterClientOrSingleplayer())return;
        if(held != previousHeld)
        {
            poses.SetHeld(held);
            previousHeld = held;
            CancelCombat?.Invoke();
            audio.Interrupt();
        }
        // A freeze counts as a dive hit-stop only inside the noted window and only while the
        // native freeze is no longer than the noted duration. A longer freeze still stuns.
        bool diveHitStop = Time.timeAsDouble < diveHitStopUntil &&
            enemy.FreezeTimer <= diveHitStopDuration;
        if((stunned || (frozen && !diveHitStop)) && !held)
            poses.Stun(Mathf.Max(0.1f,remaining),null);
        // Native stuns, grabs and freezes interrupt any running combat.
        if(stunned || held || frozen)CancelCombat?.Invoke();
    }
    /// <summary>
    /// Adds one fixed step so the window outlasts a freeze of exactly that length. With seconds
    /// 0.2, fixedDeltaTime 0.02 and time 10, the window ends at 10.22.
    /// </summary>
    internal void NoteDiveHitStop(float seconds)
    {
        diveHitStopDuration = seconds;
        diveHitStopUntil = Time.timeAsDouble + seconds + Time.fixedDeltaTime;
    }
    private void OnReadyTiltGrabbed()
    {
        if(poses)poses.ReleaseReadyTiltLock("native-grab-event");
    }
    private void FixedUpdate()
    {
        bool physical = Initialized && !Dead && !fixtureMode && LocalAuthority &&
            (!network || !network.RecoveryPending);
        var state = enemy ? enemy.CurrentState : (EnemyState)0;
        // These four native state values count as no locomotion for the ready tilt lock.
        bool stateLocomotion = state != (EnemyState)0 &&
            state != (EnemyState)1 && state != (EnemyState)11 &&
            state != (EnemyState)9;
        // The tilt lock counts as grabbed when either the native grabbed flag or any player
        // grabber is present.
        if(poses)poses.UpdateReadyTiltLock(physical, stateLocomotion,
            physical && ((nativeBody && NativeHeld) || (grab && playerGrabbers(grab)?.Count > 0)));
        if(Initialized && !fixtureMode && ObruchnikDiagnostics.Enabled &&
            Time.unscaledTimeAsDouble >= diagnosticAt)
        {
            diagnosticAt=Time.unscaledTimeAsDouble+.5;
            ObruchnikDiagnostics.Sample(this,navigation);
        }
        // Off the authority, or while uninitialized or recovering, stuck tracking restarts and the
        // bump-fall guard is released.
        if(!Initialized || fixtureMode || (network && network.RecoveryPending) ||
            !LocalAuthority)
        {
            trackingStuck=false;
            SetBumpFallGuard(false);
            return;
        }
        SetBumpFallGuard(!Dead && navigation &&
            navigation.PlayerBumpKeepsFooting);
        var physicalState=poses.State;
        // Keep the stun weight applied while stunned, fallen or recovering.
        if(!Dead && physicalState is>=PhysicalPoseState.StunEnter and<=PhysicalPoseState.GetUp)
            grab.OverrideMass(grab.massOriginal*StunMassMultiplier,.1f);
        bool held=readHeld(nativeBody);
        bool frozen=enemy.FreezeTimer>0;
        Observe(enemy.IsStunned(),held,frozen,stun.stunTimer);
        // The obstacle is consumed on each step, so it is handled at most once.
        var recoveryObstacle = poses.RecoveryObstacle;
        poses.RecoveryObstacle = null;
        if(!held && !frozen && recoveryObstacle)
            ClearRecoveryPlayer(recoveryObstacle);
        // Stuck monitoring runs after the pose and recovery updates above.
        if(CheckStuck(held, frozen))return;
        // Once stuck monitoring has requested a despawn, these per-step native adjustments are
        // skipped.
        nativeBody.WarpDisable(.2f);
        if(poses.State!=PhysicalPoseState.Ready)StopNativeFollow();
        if(poses.body.isKinematic)nativeBody.DeactivateCustomGravity(.1f);
    }
    /// <summary>
    /// Returns true once a despawn has been requested, and on every later call. It samples at most
    /// every 0.75 s. Holding, freezing, grabbers, death or a non-Main game state reset tracking.
    /// </summary>
    private bool CheckStuck(bool held, bool frozen)
    {
        if(stuckDespawnRequested)return true;
        if(Dead || held || frozen || poses.State==PhysicalPoseState.Held || playerGrabbers(grab)?.Count>0 || !parent || !EnemyDirector.instance || !ObruchnikDirectorAdapter.Spawned(parent) || !GameDirector.instance || GameDirector.instance.currentState!=GameDirector.gameState.Main)
        {trackingStuck=false;return false;}
        double now=Time.timeAsDouble;if(now<stuckCheckAt)return false;stuckCheckAt=now+StuckCheckInterval;
        // Waiting for a native stun to end is expected, not a stuck pose.
        // Restart motion monitoring after control returns.
        if(poses.WaitingForStunEnd)
        {
            trackingStuck=false;
            return false;
        }
        // A fall that has not landed after the settling window is unsupported;
        // try to escape it, otherwise despawn.
        if(poses.FallingFor(6))
        {
            if(navigation && navigation.TryEscapeStuck("unsupported-fall"))
            {
                trackingStuck=false;
                return false;
            }
            return DespawnStuck("unsupported fall");
        }
        // The route recovery budget observes the current tile on each sample; downed means any
        // pose other than Ready.
        Vector3 p=poses.body.position;AiPoint tile=new(p.x,p.y,p.z);routeRecoveryBudget.Observe(tile);bool downed=poses.State!=PhysicalPoseState.Ready;
        // A standing body ignores vertical motion. Movement counts if it passes 0.2 m when downed
        // or 0.5 m horizontally when standing. Example: standing, 0.3 m sideways and 1 m up gives
        // 0.09, below 0.25, so it is still stationary.
        Vector3 movement=p-stuckAnchor;if(!downed)movement.y=0;
        // Any real movement, or a switch between downed and standing, moves the anchor and
        // restarts every timer and counter.
        if(!trackingStuck || downed!=wasDowned || movement.sqrMagnitude>(downed?.04f:.25f))
        {
            supportedRouteRepathIssued=supportedRouteSuppressionLogged=false;
            trackingStuck=true;wasDowned=downed;stuckAnchor=p;stationarySince=now;embeddedSamples=0;offNavSince=double.NaN;return false;
        }
        // Nothing is judged until the body has been stationary for 2 s.
        double Stationary=now-stationarySince;if(Stationary<2)return false;
        embeddedSamples=poses.EmbeddedInLevel()?embeddedSamples+1:0;
        // Only a standing body can count as off the navigation mesh.
        bool offNav=!downed && navigation && navigation.MissingLocalNavMesh;
        if(navigation && now-lastRecoveryPlayer>=2)
        {
            // The body may be inside or straddling level geometry, stalled
            // while getting up, or off the navigation mesh: try to drive it out.
            if((embeddedSamples>=2 || poses.RecoveryStalled || offNav) &&
                (downed || routeRecoveryBudget.TryAttempt(tile)))
            {
                if(navigation.TryEscapeStuck(embeddedSamples>=2 ? "embedded" :
                    poses.RecoveryStalled ? "recovery-stalled" : "off-navmesh"))
                {trackingStuck=false;return false;}
                if(poses.RecoveryStalled && navigation.TryMoveFromRecoveryObstacle(now))
                {trackingStuck=false;return false;}
            }
        }
        // A standing body blocked for 3.25 s either keeps a checked supported stance or spends
        // budget on an escape.
        if(!downed && Stationary>=3.25 && navigation &&
            navigation.BlockedRoute && now-lastRecoveryPlayer>=2 &&
            navigation.CanAttemptFootingRecovery)
        {
            if(embeddedSamples==0 && !offNav &&
               navigation.HasCheckedSupportedRouteStance())
            {
                // Keep the supported stance and ask for the route once more;
                // after a longer stall walk back to the previous support.
                bool issuedRepath=!supportedRouteRepathIssued &&
                    navigation.RequestSupportedRouteRepath();
                supportedRouteRepathIssued|=issuedRepath;
                if(!supportedRouteSuppressionLogged)
                {
                    supportedRouteSuppressionLogged=true;
                    SupportedRouteHistorySuppressions++;
                    if(ObruchnikDiagnostics.Enabled)
                        ObruchnikDiagnostics.Recovery(this,"blocked-route",
                            "supported-stance-preserved",0,p,p);
                }
                if(issuedRepath && ObruchnikDiagnostics.Enabled)
                    ObruchnikDiagnostics.Recovery(this,"blocked-route",
                        "supported-native-repath",0,p,p);
                if(!issuedRepath && supportedRouteRepathIssued && Stationary>=6)
                    navigation.TryWalkToPreviousSupport(now);
            }
            else if(routeRecoveryBudget.TryAttempt(tile) &&
                navigation.TryEscapeStuck("blocked-route"))
            {trackingStuck=false;return false;}
        }
        // Three consecutive embedded samples, taken 0.75 s apart, despawn the enemy.
        if(embeddedSamples>=3)return DespawnStuck("embedded in level geometry");
        // The timeout counts from the later of the stationary start or the last recovery-player
        // clear. Example: stationary since 10 and cleared at 14 means despawn no earlier than 22.
        if(now-Math.Max(stationarySince,lastRecoveryPlayer)>=StationaryTimeout &&
            poses.RecoveryStalled)return DespawnStuck("blocked recovery");
        // Despawn only after navigation has been missing for the whole timeout.
        if(!offNav){offNavSince=double.NaN;return false;}
        // The NaN marker means the off-mesh timer starts on the first off-mesh sample; despawn
        // follows after 8 s in a row.
        if(double.IsNaN(offNavSince))offNavSince=now;return now-offNavSince>=StationaryTimeout && DespawnStuck("outside native navigation");
    }
    private bool DespawnStuck(string reason)
    {
        // A body whose native health already reports death is left to the death path, and false is
        // returned.
        if(nativeDead(health) || currentHealth(health) <= 0) return false;
        // Set before despawning, so CheckStuck returns true on later calls without despawning
        // again.
        stuckDespawnRequested=true;
        if(ObruchnikDiagnostics.Enabled)
            ObruchnikDiagnostics.Event(this,"stuck-despawn",new JObject
            {
                ["reason"]=reason,["embeddedSamples"]=embeddedSamples,
                ["physical"]=poses.State.ToString()
            });
        Debug.LogWarning("Obruchnik despawned after becoming stuck: "+reason);
        despawn(parent);
        return true;
    }
    private void StopNativeFollow()
    {
        nativeBody.DisableFollowPosition(.1f,1);
        nativeBody.DisableFollowRotation(.1f,1);
    }
    /// <summary>
    /// Idempotent. When the guard is enabled it saves the native fall-stun flag and clears it, and
    /// when released it restores the saved value. Without a native body only the property changes.
    /// </summary>
    private void SetBumpFallGuard(bool value)
    {
        if(value == SuppressingBumpFall)return;
        SuppressingBumpFall=value;
        if(!nativeBody)return;
        if(value)
        {
            savedFallStun=nativeBody.stunFromFall;
            nativeBody.stunFromFall=false;
        }
        else nativeBody.stunFromFall=savedFallStun;
    }
    private void OnNativeStun()
    {
        audio.Interrupt();
        // The stun lasts at least 0.1 s. Combat and audio are interrupted on every peer.
        if(Initialized && !Dead && LocalAuthority)
            poses.Stun(Mathf.Max(.1f,stun.stunTimer),null);
        CancelCombat?.Invoke();
    }
    private void OnHurt()
    {
        if(Dead)return;
        // The 0.25 s hurt flash and the count run on every peer, while cues and navigation damage
        // only run on the authority.
        HurtEvents++;hurt=.25f;if(!LocalAuthority)return;audio.PlayCue("hurt","hurt-"+(++sequence));
        effects?.Contact("hurt",transform.position+Vector3.up);
        if(!fixtureMode && Initialized && navigation)
            navigation.ObserveDamage(hurtDirection(health));
    }
    // Reports a confirmed kill of the given player to the reaction controller
    // while standing.
    internal void ConfirmPlayerKill(PlayerAvatar player)
    {
        if(fixtureMode || !ReceivesPhysicsDamage || !isActiveAndEnabled ||
            !poses.reactions.isActiveAndEnabled || poses.State != PhysicalPoseState.Ready)return;
        var reactions = poses.reactions.Controller;
        // The VictimLifeId joins the player's instance id with a running counter, so repeated
        // kills of one player give distinct ids such as id:1 and id:2.
        reactions.ConfirmKill(new KillConfirmation
        {
            Authoritative=true,
            ConfirmedDeath=true,
            KillerInstanceId=reactions.InstanceId,
            VictimLifeId=player.GetInstanceID()+":"+(++confirmedKills)
        },Time.timeAsDouble);
    }
    private void OnDeath()
    {
        // Idempotent through Dead. The death pose runs only on the authority, and the cue plays
        // only under LocalAuthority.
        if(Dead)return;
        Dead=true;DeathEvents++;CancelCombat?.Invoke();audio.Interrupt();
        if(Initialized){if(fixtureMode || SemiFunc.IsMasterClientOrSingleplayer())poses.Die();}
        if(LocalAuthority)audio.PlayCue("death","death-"+(++sequence));
    }
    private void FinishDeath()
    {
        // Calls OnDeath first so the death pose and cues happen even if onDeathStart never fired.
        OnDeath();
        // Despawn once, on the authority, after native health reports death.
        if(fixtureMode || !LocalAuthority || deathCompleted || !parent ||
            !ObruchnikDirectorAdapter.Spawned(parent) || !nativeDead(health) || currentHealth(health) > 0)return;
        deathCompleted=true;despawn(parent);
        Debug.Log("Obruchnik completed native death and despawn.");
    }
    /// <summary>
    /// All three native impact strengths play the same cue, each with its own id.
    /// </summary>
    private void ImpactLight(){Impact("hit_object");}
    private void ImpactMedium(){Impact("hit_object");}
    private void ImpactHeavy(){Impact("hit_object");}
    private void Impact(string cue){if(!Dead && LocalAuthority)audio.PlayCue(cue,"contact-"+(++sequence));}
    // Route the native detector's heavy impact through the native damage path.
    private void ReceiveHeavyImpact()
    {
        // A kinematic body does not take heavy-impact damage.
        if(!ReceivesPhysicsDamage || poses.body.isKinematic)return;
        var current = poses.State;
        // The range relies on the enum order from StunEnter to Land.
        if(current is >= PhysicalPoseState.StunEnter and <= PhysicalPoseState.Land &&
           !enemy.IsStunned())
        {
            // Extend the non-stun hurt timer for this one impact, then
            // restore it.
            float previous = nonStunHurtTimer(health);
            health.NonStunHurtOverride(Mathf.Max(previous, Time.fixedDeltaTime));
            try{nativeBody.HeavyImpact();}
            finally{if(health)health.NonStunHurtOverride(previous);}
            return;
        }
        nativeBody.HeavyImpact();
    }
    private void OnCollisionEnter(Collision collision)
    {
        if(ObruchnikDiagnostics.Enabled)RememberDiagnosticContact(collision);
        if(!ReceivesPhysicsDamage)return;
        // A tumbling player's active hurt collider with enemy logic is routed into native damage
        // and skips the recovery and bump checks.
        if(collision.rigidbody && collision.rigidbody.TryGetComponent(out PlayerTumble tumble))
        {
            var hurtCollider=tumble.hurtCollider;
            if(hurtCollider && hurtCollider.isActiveAndEnabled && hurtCollider.enemyLogic)
            {
                // Treat a tumbling player's hurt collider like a native hit.
                hitWithNativeCollider(hurtCollider,nativeBody,grab);
                return;
            }
        }
        ObserveRecoveryContact(collision);
        if(navigation)navigation.ObserveRunningBump(collision.collider);
    }

    private void OnCollisionStay(Collision collision)
    {
        if(ObruchnikDiagnostics.Enabled)RememberDiagnosticContact(collision);
        if(navigation && navigation.Initialized) navigation.ObserveCapsuleRouteContact(collision);
        ObserveRecoveryContact(collision);
    }

    /// <summary>
    /// Stores at most one contact every 0.25 s of unscaled time, looking at no more than 8 contact
    /// points.
    /// </summary>
    private void RememberDiagnosticContact(Collision collision)
    {
        if(!Initialized || fixtureMode)return;
        double now=Time.unscaledTimeAsDouble;
        if(now-DiagnosticContactAt<.25)return;
        int count=Mathf.Min(collision.contactCount,8);
        for(int index=0;index<count;index++)
        {
            var contact=collision.GetContact(index);
            // Ignore the expected floor normal; keep the actual obstacle or
            // upper-body hit that explains a failed movement/helping action.
            if(contact.normal.y>=.72f)continue;
            DiagnosticContact=contact;DiagnosticContactAt=now;return;
        }
    }

    /// <summary>
    /// Only on the authority, while the pose allows clearing, not held and not frozen.
    /// </summary>
    private void ObserveRecoveryContact(Collision collision)
    {
        if(!ReceivesPhysicsDamage || !poses.CanClearRecoveryPlayer ||
           NativeHeld || enemy.FreezeTimer>0)return;
        for(int index=0;index<collision.contactCount;index++)
        {
            // A normal y below -0.45 points more than about 27 degrees below horizontal; the first
            // such contact triggers a clear.
            if(collision.GetContact(index).normal.y<-.45f)
            {
                ClearRecoveryPlayer(collision.collider);
                return;
            }
        }
    }

    private void ClearRecoveryPlayer(Collider obstacle)
    {
        if(Dead || !poses.CanClearRecoveryPlayer || !navigation ||
            !navigation.ClearRecoveryPlayer(obstacle))return;
        // Only a successful clear is timestamped, which spaces later recovery attempts in
        // CheckStuck.
        lastRecoveryPlayer=Time.timeAsDouble;
    }
    private void PoseChanged(PhysicalPoseState state)
    {
        if(ObruchnikDiagnostics.Enabled)
            ObruchnikDiagnostics.Event(this,"physical-state",new JObject
            {["state"]=state.ToString(),["blockReason"]=poses.BlockReason});
        // Ready needs no action. Any other state drops the bump guard, cancels combat and turns
        // off the locomotion layer.
        if(state==PhysicalPoseState.Ready)return;
        SetBumpFallGuard(false);
        CancelCombat?.Invoke();
        // Stun, fall and held poses also stop the native body from following its target.
        if(!fixtureMode && LocalAuthority &&
            (state==PhysicalPoseState.StunEnter || state==PhysicalPoseState.Fall ||
             state==PhysicalPoseState.Held))
            StopNativeFollow();
        poses.animator.SetLayerWeight(1,0);
        if(state==PhysicalPoseState.StunEnter)audio.PlayCue("stun_enter","stun-"+(++sequence));
        if(state==PhysicalPoseState.Land){audio.PlayCue("land","land-"+(++sequence));
            effects?.Contact("land",transform.position);}
        if(state==PhysicalPoseState.Held || state==PhysicalPoseState.Fall)audio.Interrupt();
    }
    private void Resume(Vector3 actual)
    {if(nativeBody && nativeBody.followTarget)nativeBody.followTarget.SetPositionAndRotation(actual,transform.rotation);}

    // Captures the bound bones' current pose in native node space.
    private Matrix4x4[] CapturePose()
    {
        var rig=poses.rig.source;
        // Cloned, so the source NativeWorld array is not changed; unbound nodes keep their stored
        // values.
        var local=(Matrix4x4[])rig.NativeWorld.Clone();
        // Inverts actor-to-world times native-to-local, turning world matrices into native node
        // space. Each bone's binding offset is then removed.
        var toNative=(transform.localToWorldMatrix*rig.nativeToLocal).inverse;
        foreach(var binding in rig.bindings)local[binding.node]=toNative*binding.bone.localToWorldMatrix*binding.offset.inverse;
        return local;
    }
    /// <summary>
    /// Accepts only Idle, Walk or Chase on animator layer 1 while Ready. Update(0) applies the
    /// sampled frame at once, and PoseChanged resets the layer weight.
    /// </summary>
    public bool SampleLocomotion(string state,float normalized)
    {
        if(!Initialized || Dead || poses.State!=PhysicalPoseState.Ready)return false;
        if(state!="Idle" && state!="Walk" && state!="Chase")return false;
        poses.animator.SetLayerWeight(1,1);poses.animator.Play(state,1,normalized);poses.animator.Update(0);
        return true;
    }
    private void LateUpdate()
    {
        // The flash fades linearly over 0.25 s. After 0.1 s hurt is 0.15, so the overlay amount is
        // 0.6.
        hurt=Mathf.Max(0,hurt-Time.deltaTime);
        foreach(var renderer in hurtRenderers)
        {renderer.GetPropertyBlock(block);block.SetColor("_ColorOverlay",Color.red);block.SetFloat("_ColorOverlayAmount",hurt/.25f);renderer.SetPropertyBlock(block);}
    }
    /// <summary>
    /// Clones the native persistent audio object under this enemy for each lane, stopped and not
    /// playing on awake. Without it production audio fails loudly.
    /// </summary>
    private AudioSource Voice(string lane)
    {
        if(!AudioManager.instance || !AudioManager.instance.AudioPersistent)
            throw new InvalidOperationException("Native AudioManager is required for production sound");
        var native=Instantiate(AudioManager.instance.AudioPersistent,transform);
        native.name="Obruchnik.Sound."+lane;var source=native.GetComponent<AudioSource>();
        source.Stop();source.playOnAwake=false;return source;
    }
    /// <summary>
    /// One native Sound per lane, reused across cues.
    /// </summary>
    private readonly Dictionary<string,Sound> nativeSounds=[];
    /// <summary>
    /// Caches one-element clip arrays so each play allocates nothing.
    /// </summary>
    private readonly Dictionary<AudioClip,AudioClip[]> singleClips=[];
    // Play cues through the native Sound with fixed pitch and volume and a
    // single clip per variant.
    private void NativePlay(ObruchnikSound cue,int variant,AudioSource source,float gain)
    {
        // The Sound is created once per lane with no pitch or volume randomness and full 3D
        // blending.
        if(!nativeSounds.TryGetValue(cue.lane,out var sound))
        {
            sound=new Sound{Type=(AudioType)10,Pitch=1,PitchRandom=0,
                VolumeRandom=0,SpatialBlend=1,Doppler=0,FalloffMultiplier=1};
            nativeSounds.Add(cue.lane,sound);
        }
        // The variant indexes the cue's clips directly.
        var clip=cue.clips[variant];
        if(!singleClips.TryGetValue(clip,out var clips))
            singleClips.Add(clip,clips=[clip]);
        sound.Source=source;sound.Sounds=clips;sound.Volume=gain;
        // 1.5 m minimum distance; the cue sets the maximum audible distance.
        source.minDistance=StunMassMultiplier;source.maxDistance=cue.distance;
        // Loop is set after Play, on the same source.
        sound.Play(transform.position);source.loop=cue.loop;
    }
    private void OnDisable()
    {
        SetBumpFallGuard(false);
        poses.SetMovementCapsule(false);
        network?.Inactive();
        // Fixture mode keeps its initialized state across disable. Otherwise OnEnable/Start must
        // initialize again.
        if(!fixtureMode)Initialized=false;
        Unbind();CancelCombat?.Invoke();audio?.StopAll();effects?.Clear();
        // Clears the red overlay so a re-enabled enemy does not show a stale flash.
        if(block!=null && hurtRenderers!=null)
            foreach(var renderer in hurtRenderers)if(renderer)
            {renderer.GetPropertyBlock(block);block.SetFloat("_ColorOverlayAmount",0);renderer.SetPropertyBlock(block);}
    }
    private void OnDestroy()
    {
        // Unbind is a no-op if OnDisable already ran.
        Unbind();
        if(grabForceProfile)Destroy(grabForceProfile);
        // Only sources assigned to a native Sound are destroyed here.
        foreach(var sound in nativeSounds.Values)if(sound.Source)Destroy(sound.Source.gameObject);
        nativeSounds.Clear();
    }
}
