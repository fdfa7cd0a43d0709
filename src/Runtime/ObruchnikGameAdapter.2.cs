/*
 * Connects a custom enemy's physical pose, audio and effects components to the host game's native
 * enemy components. It reads private native fields through cached delegates and listens to native
 * hurt, death, stun and impact events. It turns those events into pose changes, audio cues, a red
 * hurt tint and CancelCombat signals. Awake configures native grab and collider settings once, and
 * InitializePresentation places the walker and rig and sets Initialized, which gates most later
 * work. On the authority, FixedUpdate mirrors native stun, hold and freeze into the pose system
 * each physics step and watches for stuck states that end in a native despawn.
 */
using Obruchnik.Authoring;
using Obruchnik.Core;
using Obruchnik.Technical;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;

namespace Obruchnik.Runtime
{
    /// <summary>
    /// An execution order of -500 makes this component's Unity callbacks run before those of
    /// components with the default order 0.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    public sealed class ObruchnikGameAdapter : MonoBehaviour
    {
        /// <summary>
        /// These cached readers for private EnemyHealth fields let DespawnStuck and FinishDeath
        /// confirm the native death state instead of trusting the local Dead flag.
        /// </summary>
        static readonly Func<EnemyHealth, bool> nativeDead =
            ObruchnikNativeFields.Reader<EnemyHealth, bool>("dead");
        static readonly Func<EnemyHealth, int> currentHealth =
            ObruchnikNativeFields.Reader<EnemyHealth, int>("healthCurrent");
        static readonly Func<EnemyHealth, float> nonStunHurtTimer =
            ObruchnikNativeFields.Reader<EnemyHealth, float>("nonStunHurtTimer");
        static readonly Func<PhysGrabObject, List<PhysGrabber>> playerGrabbers =
            ObruchnikNativeFields.Reader<PhysGrabObject, List<PhysGrabber>>("playerGrabbing");
        /// <summary>
        /// This is bound through Harmony AccessTools to the native
        /// HurtCollider.EnemyHurtRigidbody(EnemyRigidbody, PhysGrabObject) method. OnCollisionEnter
        /// calls it so that a tumbling player's hurt collider damages this enemy the way native
        /// code does.
        /// </summary>
        static readonly Action<HurtCollider, EnemyRigidbody, PhysGrabObject> hitWithNativeCollider =
            HarmonyLib.AccessTools.MethodDelegate<Action<HurtCollider, EnemyRigidbody, PhysGrabObject>>(
                HarmonyLib.AccessTools.Method(
                    typeof(HurtCollider),
                    "EnemyHurtRigidbody",
                    new[] { typeof(EnemyRigidbody), typeof(PhysGrabObject) }));
        static readonly Action<EnemyParent> despawn =
            ObruchnikNativeFields.Method<EnemyParent>("Despawn");
        static readonly FieldInfo heldField = typeof(EnemyRigidbody)
            .GetField("grabbed", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Static initializers run in textual order, so heldField is assigned before HeldReader
        /// runs. If HeldReader throws, the exception surfaces as a TypeInitializationException on
        /// first use of the class.
        /// </summary>
        static readonly Func<EnemyRigidbody, bool> readHeld = HeldReader();

        static Func<EnemyRigidbody, bool> HeldReader()
        {
            if (heldField == null)
            {
                throw new MissingFieldException("EnemyRigidbody.grabbed");
            }

            // The dynamic method is owned by this class and skips visibility checks, so its IL can
            // load the non-public field directly without a reflection call per read.
            var method = new DynamicMethod(
                "Obruchnik.ReadHeld",
                typeof(bool),
                new[] { typeof(EnemyRigidbody) },
                typeof(ObruchnikGameAdapter),
                true);
            var generator = method.GetILGenerator();
            // The IL pushes the EnemyRigidbody argument, loads its grabbed field and returns it.
            // There is no null check, so a null body throws NullReferenceException when the
            // delegate is called.
            generator.Emit(OpCodes.Ldarg_0);
            generator.Emit(OpCodes.Ldfld, heldField);
            generator.Emit(OpCodes.Ret);
            return (Func<EnemyRigidbody, bool>)method.CreateDelegate(
                typeof(Func<EnemyRigidbody, bool>));
        }

        /// <summary>
        /// Awake writes 21 into a per-instance copy of the native grab-force asset. The 1.5
        /// multiplier sets the native stun mass override and scales grab mass during stun-to-fall
        /// poses.
        /// </summary>
        public const float GrabForceRequired = 21f;
        public const float StunMassMultiplier = 1.5f;

        /// <summary>
        /// Awake uses nativeBody, poses, audio and hurtRenderers without null checks outside
        /// fixture mode, so these must be assigned before it runs.
        /// </summary>
        public Enemy enemy;
        public EnemyHealth health;
        public EnemyStateStunned stun;
        public EnemyRigidbody nativeBody;
        public PhysGrabObject grab;
        public RoomVolumeCheck rooms;
        public ObruchnikPhysicalState poses;
        public ObruchnikAudioPresenter audio;
        public ObruchnikContactEffects effects;
        public Renderer[] hurtRenderers;
        /// <summary>
        /// With fixtureMode on, Awake skips native setup, and damage, stuck checks and despawns are
        /// disabled. LocalAuthority is always true in this mode.
        /// </summary>
        public bool fixtureMode;
        public ObruchnikAutomaticCombat combat;
        public ObruchnikNetTransport network;
        /// <summary>
        /// Raised on hold changes, on stun, hold or freeze, on non-idle pose changes, on native
        /// stun, on death and on disable.
        /// </summary>
        public event Action CancelCombat;

        public bool Initialized { get; private set; }
        public bool Dead { get; private set; }
        public bool StandingSupported { get; private set; }
        public string PresentationFailure { get; private set; }
        public int HurtEvents { get; private set; }
        public int DeathEvents { get; private set; }
        public bool SuppressingBumpFall { get; private set; }
        // Host authority governs authoritative physics/AI.
        bool LocalAuthority => fixtureMode || SemiFunc.IsMasterClientOrSingleplayer();
        /// <summary>
        /// This is true only outside fixture mode while initialized, alive and authoritative. A
        /// missing network component counts as no recovery pending.
        /// </summary>
        bool ReceivesPhysicsDamage => !fixtureMode && Initialized && !Dead && LocalAuthority &&
                                      (!network || !network.RecoveryPending);
        public bool DamageArmed => combat && combat.isActiveAndEnabled && combat.DamageArmed;
        public bool NativeHeld => readHeld(nativeBody);
        EnemyParent parent;
        ObruchnikNavigationAdapter navigation;
        GrabForce grabForceProfile;
        PhysGrabObjectImpactDetector impactDetector;
        bool deathCompleted;
        /// <summary>
        /// Stuck sampling runs at most every 0.75 s. Blocked-recovery and off-navmesh despawns need
        /// 8 s.
        /// </summary>
        const double StuckCheckInterval = 0.75;
        const double StationaryTimeout = 8;
        /// <summary>
        /// stuckAnchor and stationarySince mark where and when the current stationary stretch
        /// began. offNavSince is NaN while the navmesh is not reported missing.
        /// </summary>
        Vector3 stuckAnchor;
        double stuckCheckAt;
        double stationarySince;
        double offNavSince;
        double lastRecoveryPlayer;
        /// <summary>
        /// diveHitStopUntil and diveHitStopDuration form the window in which a freeze counts as a
        /// dive hit stop rather than a stun.
        /// </summary>
        double diveHitStopUntil;
        float diveHitStopDuration;
        int embeddedSamples;
        bool trackingStuck;
        bool wasDowned;
        bool stuckDespawnRequested;
        /// <summary>
        /// This holds the native stunFromFall value while the bump-fall guard forces it off.
        /// </summary>
        bool savedFallStun;
        MaterialPropertyBlock block;
        bool bound;
        bool previousHeld;
        /// <summary>
        /// hurt counts down from 0.25 s and drives the red overlay strength. sequence makes each
        /// cue id unique.
        /// </summary>
        float hurt;
        int sequence;

        void Awake()
        {
            ObruchnikRuntimeData.Ensure(this);
            // hurtRenderers is iterated without a null check. Each skinned renderer in it also
            // gets the leg presentation attached.
            foreach (var renderer in hurtRenderers)
            {
                if (renderer is SkinnedMeshRenderer skinned)
                    ObruchnikSpiderLegPresentation.Attach(skinned);
            }
            parent = GetComponentInParent<EnemyParent>(true);
            navigation = GetComponent<ObruchnikNavigationAdapter>();
            // The follow target is reparented under the enemy with its world pose kept.
            if (!fixtureMode && nativeBody && nativeBody.followTarget && enemy)
                nativeBody.followTarget.SetParent(enemy.transform, true);
            block = new MaterialPropertyBlock();
            if (heldField == null)
                throw new MissingFieldException("Pinned EnemyRigidbody.grabbed missing");
            if (!fixtureMode)
            {
                nativeBody.gameObject.tag = "Enemy";
                impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
                // The asset is copied so that setting amount to 21 changes only this enemy and not
                // the shared asset. OnDestroy destroys the copy.
                grabForceProfile = Instantiate(nativeBody.grabForceNeeded);
                grabForceProfile.amount = GrabForceRequired;
                nativeBody.grabForceNeeded = grabForceProfile;
                nativeBody.stunMassOverrideMultiplier = StunMassMultiplier;
                // Each solid hull becomes grabbable: it is tagged and given a
                // PhysGrabObjectCollider if it has none. Trigger hulls and null entries are
                // skipped.
                foreach (var hull in poses.hulls)
                {
                    if (!hull || hull.isTrigger) continue;
                    hull.gameObject.tag = "Phys Grab Object";
                    if (!hull.TryGetComponent(out PhysGrabObjectCollider _))
                        hull.gameObject.AddComponent<PhysGrabObjectCollider>();
                }
                poses.ConfigureMovementCapsule();
                audio.VoiceFactory = Voice;
                audio.NativePlay = NativePlay;
                // The body stays kinematic without gravity until InitializePresentation decides
                // how it moves.
                poses.body.isKinematic = true;
                poses.body.useGravity = false;
            }
        }

        void OnEnable()
        {
            // Listeners are bound first. A non-authority client whose parent is already spawned
            // presents at once, and Start repeats this check if that client is still
            // uninitialized.
            Bind();
            if (!fixtureMode && !LocalAuthority && parent &&
                ObruchnikDirectorAdapter.Spawned(parent))
                InitializePresentation();
        }

        void Bind()
        {
            // Bind is idempotent through bound and needs health, nativeBody and stun. poses is not
            // checked.
            if (bound || !health || !nativeBody || !stun) return;
            health.onHurt.AddListener(OnHurt);
            health.onDeathStart.AddListener(OnDeath);
            health.onDeath.AddListener(FinishDeath);
            stun.onStunnedStart.AddListener(OnNativeStun);
            nativeBody.onImpactLight.AddListener(ImpactLight);
            nativeBody.onImpactMedium.AddListener(ImpactMedium);
            nativeBody.onImpactHeavy.AddListener(ImpactHeavy);
            // impactDetector is only looked up in Awake outside fixture mode, so the heavy-impact
            // listener exists only there.
            if (impactDetector) impactDetector.onImpactHeavy.AddListener(ReceiveHeavyImpact);
            poses.Changed += PoseChanged;
            poses.NavigationResume += Resume;
            bound = true;
        }

        void Unbind()
        {
            // Unbind mirrors Bind exactly, so disable and enable cycles never register a listener
            // twice.
            if (!bound) return;
            health.onHurt.RemoveListener(OnHurt);
            health.onDeathStart.RemoveListener(OnDeath);
            health.onDeath.RemoveListener(FinishDeath);
            stun.onStunnedStart.RemoveListener(OnNativeStun);
            nativeBody.onImpactLight.RemoveListener(ImpactLight);
            nativeBody.onImpactMedium.RemoveListener(ImpactMedium);
            nativeBody.onImpactHeavy.RemoveListener(ImpactHeavy);
            if (impactDetector) impactDetector.onImpactHeavy.RemoveListener(ReceiveHeavyImpact);
            poses.Changed -= PoseChanged;
            poses.NavigationResume -= Resume;
            bound = false;
        }

        void Start()
        {
            if (!fixtureMode && !LocalAuthority && !Initialized && parent &&
                ObruchnikDirectorAdapter.Spawned(parent))
                InitializePresentation();
        }

        public void InitializePresentation()
        {
            // Stuck, recovery, dive and death bookkeeping is reset on every presentation, so a
            // reused instance starts clean.
            trackingStuck = false;
            stuckDespawnRequested = false;
            stuckCheckAt = 0;
            lastRecoveryPlayer = 0;
            diveHitStopUntil = 0;
            StandingSupported = false;
            PresentationFailure = null;
            deathCompleted = false;
            if (!fixtureMode && !network) network = ObruchnikNetTransport.Attach(this);
            // Non-host path: the walker and pose system are disabled and the rig is shown at rest.
            // It is marked Initialized without placement, and FixedUpdate still returns early for
            // it because it lacks authority.
            if (!fixtureMode && !SemiFunc.IsMasterClientOrSingleplayer())
            {
                poses.walker.enabled = false;
                poses.enabled = false;
                poses.body.isKinematic = true;
                poses.rig.source.Rest();
                poses.rig.Configure();
                poses.rig.Apply();
                Initialized = true;
                Dead = false;
                Bind();
                network.Presented();
                return;
            }
            poses.enabled = true;
            poses.SetMovementCapsule(false);
            poses.rig.source.Rest();
            poses.walker.driveFromAgent = false;
            poses.walker.enabled = false;
            var start = transform.position;
            var rotation = transform.rotation;
            var placed = true;
            try
            {
                // The walker is placed at the current position with only the yaw kept. An
                // InvalidOperationException means placement failed.
                poses.walker.Initialize(
                    start,
                    Quaternion.Euler(0, transform.eulerAngles.y, 0));
            }
            catch (InvalidOperationException error)
            {
                // On failure the message is recorded and the authored locomotion's last failure is
                // appended, for example "A / B". The transform is restored in case placement moved
                // it, and the rig returns to rest.
                placed = false;
                PresentationFailure = error.Message;
                var authored = GetComponent<ObruchnikAuthoredLocomotion>();
                if (authored && !string.IsNullOrEmpty(authored.LastFailure))
                    PresentationFailure += " / " + authored.LastFailure;
                transform.SetPositionAndRotation(start, rotation);
                poses.rig.source.Rest();
            }
            poses.rig.Configure();
            poses.nativePhysics = !fixtureMode;
            poses.Prepare();
            poses.rig.Apply();
            // The pose system pulls its current pose through CapturePose.
            poses.CurrentPose = CapturePose;
            // Initialized and StandingSupported follow placement. On failure the body stays
            // kinematic, and the method returns before the movement capsule is enabled and combat
            // is added.
            Initialized = placed;
            Dead = false;
            StandingSupported = placed;
            previousHeld = false;
            if (!placed)
            {
                poses.body.isKinematic = true;
                poses.body.useGravity = false;
                return;
            }
            poses.SetMovementCapsule(!fixtureMode);
            // Combat is added only once, on the first successful host presentation.
            if (!fixtureMode && !combat) combat = gameObject.AddComponent<ObruchnikAutomaticCombat>();
            Bind();
            poses.reactions.Controller.ReadyAfterInterrupt(Time.timeAsDouble);
            network?.Presented();
        }

        public void Observe(bool stunned, bool held, bool frozen, float remaining)
        {
            // Only the host, single player or fixture mode drives pose reactions, and only while
            // initialized and alive.
            if (!Initialized || Dead || (!fixtureMode && !SemiFunc.IsMasterClientOrSingleplayer()))
                return;
            // A hold change is detected on the edge. The pose is updated, combat is cancelled and
            // voices are interrupted once for each change.
            if (held != previousHeld)
            {
                poses.SetHeld(held);
                previousHeld = held;
                CancelCombat?.Invoke();
                audio.Interrupt();
            }
            // A freeze from a dive hit does not stun. For example, NoteDiveHitStop(0.3) at t=10
            // with a fixed step of 0.02 gives a window until 10.32, so a freeze timer of 0.3 is
            // ignored but 0.5 stuns.
            var diveHitStop = Time.timeAsDouble < diveHitStopUntil &&
                              enemy.FreezeTimer <= diveHitStopDuration;
            // This reads as stunned or (frozen and not a dive hit stop), and never while held. The
            // stun lasts at least 0.1 s.
            if ((stunned || frozen && !diveHitStop) && !held)
                poses.Stun(Mathf.Max(.1f, remaining));
            if (stunned || held || frozen) CancelCombat?.Invoke();
        }

        internal void NoteDiveHitStop(float seconds)
        {
            diveHitStopDuration = seconds;
            // The extra fixed step keeps the window open through one more physics step.
            diveHitStopUntil = Time.timeAsDouble + seconds + Time.fixedDeltaTime;
        }

        void FixedUpdate()
        {
            // Without authority, or while recovery is pending, stuck tracking is dropped and
            // native fall stun is restored.
            if (!Initialized || fixtureMode ||
                (network && network.RecoveryPending) || !LocalAuthority)
            {
                trackingStuck = false;
                SetBumpFallGuard(false);
                return;
            }
            SetBumpFallGuard(!Dead && navigation && navigation.PlayerBumpKeepsFooting);
            var state = poses.State;
            // This relies on the enum order from StunEnter to Fall. Mass is overridden to 1.5
            // times the original for 0.1 s and renewed each step, so a mass of 4 becomes 6.
            if (!Dead && state >= PhysicalPoseState.StunEnter &&
                state <= PhysicalPoseState.Fall)
            {
                var may = grab.massOriginal * StunMassMultiplier;
                grab.OverrideMass(may, .1f);
            }
            var held = readHeld(nativeBody); var frozen = enemy.FreezeTimer > 0;
            Observe(enemy.IsStunned(), held, frozen, stun.stunTimer);
            // The recovery obstacle is consumed every step so that it is handled at most once.
            var obstacle = poses.RecoveryObstacle; poses.RecoveryObstacle = null;
            if (!held && !frozen && obstacle) ClearRecoveryPlayer(obstacle);
            // After a despawn request the native follow, warp and gravity adjustments are skipped.
            if (CheckStuck(held, frozen)) return;
            // Each step renews short native overrides. Warp is disabled, follow is disabled
            // outside Idle, and custom gravity is off while kinematic.
            nativeBody.WarpDisable(.2f);
            if (poses.State != PhysicalPoseState.Idle) StopNativeFollow();
            if (poses.body.isKinematic) nativeBody.DeactivateCustomGravity(.1f);
        }

        bool CheckStuck(bool held, bool frozen)
        {
            // Once a despawn is requested this stays true until InitializePresentation resets it.
            if (stuckDespawnRequested) return true;
            // Only a live, ungrabbed, unfrozen, spawned enemy during main gameplay is tracked.
            // Anything else drops tracking.
            bool eligible = !Dead && !held && !frozen &&
                            poses.State != PhysicalPoseState.Held &&
                           !(playerGrabbers(grab)?.Count > 0) &&
                           parent && EnemyDirector.instance &&
                           ObruchnikDirectorAdapter.Spawned(parent) && GameDirector.instance &&
                           GameDirector.instance.currentState == GameDirector.gameState.Main;
            if (!eligible) { trackingStuck = false; return false; }
            var now = Time.timeAsDouble;
            if (now < stuckCheckAt) return false;
            stuckCheckAt = now + StuckCheckInterval;
            if (poses.WaitingForStunEnd) { trackingStuck = false; return false; }
            // After 6 s of falling, an escape is tried first and the enemy despawns only if that
            // fails.
            if (poses.FallingFor(6f))
            {
                if (navigation && navigation.TryEscapeStuck()) { trackingStuck = false; return false; }
                return DespawnStuck("unsupported fall");
            }
            Vector3 point = poses.body.position;
            bool downed = poses.State != PhysicalPoseState.Idle;
            // The anchor resets on first sample, when the downed state flips, or after moving more
            // than 0.2 m (0.04 squared). A 0.15 m drift gives 0.0225 and keeps the current
            // stretch.
            if (!trackingStuck || downed != wasDowned || (point - stuckAnchor).sqrMagnitude > .04f)
            {
                trackingStuck = true; wasDowned = downed;
                stuckAnchor = point; stationarySince = now;
                embeddedSamples = 0; offNavSince = double.NaN; return false;
            }
            // No action is taken until the enemy has been stationary for 2 s.
            if (now - stationarySince < 2) return false;
            // This counts consecutive embedded samples, and any clear sample resets it to 0.
            embeddedSamples = poses.EmbeddedInLevel() ? embeddedSamples + 1 : 0;
            bool missingNav = !downed && navigation && navigation.MissingLocalNavMesh;
            bool blockedChase = !downed && navigation &&
                                navigation.Mind.State == MindState.Chase && navigation.Blocked;
            // Escape attempts wait 2 s after the last cleared recovery player.
            if (navigation && now - lastRecoveryPlayer >= 2)
            {
                bool recovery = embeddedSamples >= 2 || poses.RecoveryStalled ||
                                missingNav || blockedChase;
                if (recovery && navigation.TryEscapeStuck()) { trackingStuck = false; return false; }
            }
            // Three consecutive embedded samples despawn the enemy once an escape is not taken.
            if (embeddedSamples >= 3) return DespawnStuck("embedded in level geometry");
            // The blocked-recovery timeout counts from whichever is later: the start of the
            // stationary stretch or the last recovery-player clear.
            if (now - Math.Max(stationarySince, lastRecoveryPlayer) >= StationaryTimeout &&
                poses.RecoveryStalled) return DespawnStuck("blocked recovery");
            // A missing navmesh must persist for 8 s, and it restarts each time the navmesh is
            // seen again.
            if (!missingNav) { offNavSince = double.NaN; return false; }
            if (double.IsNaN(offNavSince)) offNavSince = now;
            return now - offNavSince >= StationaryTimeout &&
                   DespawnStuck("outside native navigation");
        }

        bool DespawnStuck(string reason)
        {
            // A natively dead or zero-health enemy is left to the death path instead of the stuck
            // despawn.
            if (nativeDead(health) || currentHealth(health) <= 0) return false;
            stuckDespawnRequested = true;
            Debug.LogWarning($"Obruchnik despawned after becoming stuck: {reason}");
            despawn(parent);
            return true;
        }

        void StopNativeFollow()
        {
            nativeBody.DisableFollowPosition(.1f, 1);
            nativeBody.DisableFollowRotation(.1f, 1);
        }

        void SetBumpFallGuard(bool value)
        {
            // The guard acts only on edges. It saves stunFromFall when it turns on and restores it
            // when it turns off, and the flag updates even without a body.
            if (value == SuppressingBumpFall) return;
            SuppressingBumpFall = value;
            if (!nativeBody) return;
            if (value) { savedFallStun = nativeBody.stunFromFall; nativeBody.stunFromFall = false; }
            else nativeBody.stunFromFall = savedFallStun;
        }

        void OnNativeStun()
        {
            audio.Interrupt();
            // Only an initialized, live authority turns a native stun into a pose stun of at least
            // 0.1 s.
            if (Initialized && !Dead && LocalAuthority)
                poses.Stun(Mathf.Max(.1f, stun.stunTimer));
            CancelCombat?.Invoke();
        }

        void OnHurt()
        {
            if (Dead) return;
            // The hurt counter and tint run on every client, but sound and the contact effect play
            // only on the authority.
            HurtEvents++;
            hurt = .25f;
            if (LocalAuthority)
            {
                audio.PlayCue("hurt", $"hurt-{++sequence}");
                effects?.Contact("hurt", transform.position + Vector3.up);
            }
        }

        void OnDeath()
        {
            // Dead makes this idempotent, because FinishDeath calls it again.
            if (Dead) return;
            Dead = true;
            DeathEvents++;
            CancelCombat?.Invoke();
            audio.Interrupt();
            if (Initialized && (fixtureMode || SemiFunc.IsMasterClientOrSingleplayer()))
                poses.Die();
            if (LocalAuthority) audio.PlayCue("death", $"death-{++sequence}");
        }

        void FinishDeath()
        {
            OnDeath();
            // The despawn happens once, on the authority, only for a spawned parent whose native
            // state confirms death with health at or below 0.
            if (fixtureMode || !LocalAuthority || deathCompleted || !parent ||
                !ObruchnikDirectorAdapter.Spawned(parent) ||
                !nativeDead(health) || currentHealth(health) > 0)
                return;
            deathCompleted = true;
            despawn(parent);
            Debug.Log("Obruchnik completed native death and despawn.");
        }

        /// <summary>
        /// All three native impact strengths play the same cue.
        /// </summary>
        void ImpactLight() => Impact("hit_object");
        void ImpactMedium() => Impact("hit_object");
        void ImpactHeavy() => Impact("hit_object");
        void Impact(string cue)
        {
            if (!Dead && LocalAuthority) audio.PlayCue(cue, $"contact-{++sequence}");
        }

        void ReceiveHeavyImpact()
        {
            if (!ReceivesPhysicsDamage || poses.body.isKinematic) return;
            var state = poses.State;
            // Outside the Held to Land range, or while natively stunned, the heavy impact runs
            // unchanged.
            if (state < PhysicalPoseState.Held || state > PhysicalPoseState.Land || enemy.IsStunned())
            { nativeBody.HeavyImpact(); return; }
            // Inside that range the non-stun hurt timer is forced to at least one fixed step for
            // the call. The finally block restores it even if HeavyImpact throws, and health is
            // rechecked because it may be destroyed.
            var previous = nonStunHurtTimer(health);
            health.NonStunHurtOverride(Mathf.Max(previous, Time.fixedDeltaTime));
            try { nativeBody.HeavyImpact(); }
            finally { if (health) health.NonStunHurtOverride(previous); }
        }

        void OnCollisionEnter(Collision collision)
        {
            if (!ReceivesPhysicsDamage) return;
            // A tumbling player with an active enemy-hurting collider damages this enemy through
            // the native method, and recovery and bump handling are skipped for that contact.
            if (collision.rigidbody && collision.rigidbody.TryGetComponent(out PlayerTumble tumble)
                && tumble.hurtCollider && tumble.hurtCollider.isActiveAndEnabled && tumble.hurtCollider.enemyLogic)
            { hitWithNativeCollider(tumble.hurtCollider, nativeBody, grab); return; }
            ObserveRecoveryContact(collision);
            if (navigation) navigation.ObserveRunningBump(collision.collider);
        }

        void OnCollisionStay(Collision collision) => ObserveRecoveryContact(collision);

        void ObserveRecoveryContact(Collision collision)
        {
            // Contact is ignored unless the pose allows clearing a recovery player and the enemy
            // is neither held nor frozen.
            if (!ReceivesPhysicsDamage || !poses.CanClearRecoveryPlayer || NativeHeld ||
                enemy.FreezeTimer > 0) return;
            for (int index = 0; index < collision.contactCount; index++)
            {
                // Only a contact whose normal y is below -0.45 counts, and the first one ends the
                // scan.
                if (collision.GetContact(index).normal.y >= -.45f) continue;
                ClearRecoveryPlayer(collision.collider);
                return;
            }
        }

        void ClearRecoveryPlayer(Collider obstacle)
        {
            if (Dead || !poses.CanClearRecoveryPlayer || !navigation ||
                !navigation.ClearRecoveryPlayer(obstacle)) return;
            // This stamp spaces later escape attempts by 2 s and restarts the blocked-recovery
            // timeout.
            lastRecoveryPlayer = Time.timeAsDouble;
        }

        void PoseChanged(PhysicalPoseState state)
        {
            // Idle changes are ignored. Every other state drops the bump guard and cancels combat.
            if (state == PhysicalPoseState.Idle) return;
            SetBumpFallGuard(false);
            CancelCombat?.Invoke();
            if (!fixtureMode && LocalAuthority &&
                (state == PhysicalPoseState.StunEnter ||
                 state == PhysicalPoseState.Fall || state == PhysicalPoseState.Held))
                StopNativeFollow();
            // Zeroing layer 1 stops any locomotion sampled by SampleLocomotion from blending into
            // physical poses.
            poses.animator.SetLayerWeight(1, 0);
            if (state == PhysicalPoseState.StunEnter)
                audio.PlayCue("stun_enter", $"stun-{++sequence}");
            if (state == PhysicalPoseState.Land)
            {
                audio.PlayCue("land", $"land-{++sequence}");
                effects?.Contact("land", transform.position);
            }
            if (state == PhysicalPoseState.Held || state == PhysicalPoseState.Fall) audio.Interrupt();
        }

        /// <summary>
        /// Moving the follow target to the actual position keeps native follow from pulling the
        /// body back after navigation resumes.
        /// </summary>
        void Resume(Vector3 actual)
        {
            if (nativeBody && nativeBody.followTarget)
                nativeBody.followTarget.SetPositionAndRotation(actual, transform.rotation);
        }

        Matrix4x4[] CapturePose()
        {
            // Clones the native world matrices so the source array stays untouched. Bound nodes
            // are overwritten with bone matrices expressed in native space:
            // inverse(object-to-world times nativeToLocal), times bone-to-world, times the inverse
            // binding offset.
            var rig = poses.rig.source;
            var pose = (Matrix4x4[])rig.NativeWorld.Clone();
            var basis = (transform.localToWorldMatrix * rig.nativeToLocal).inverse;
            foreach (var binding in rig.bindings)
                pose[binding.node] = basis * binding.bone.localToWorldMatrix * binding.offset.inverse;
            return pose;
        }


        public bool SampleLocomotion(string state, float normalized)
        {
            // Sampling works only in the Idle pose and only for the three named states. Update(0)
            // evaluates the layer immediately without advancing time.
            if (!Initialized || Dead || poses.State != PhysicalPoseState.Idle) return false;
            if (state != "Idle" && state != "Walk" && state != "Chase") return false;
            poses.animator.SetLayerWeight(1, 1);
            poses.animator.Play(state, 1, normalized);
            poses.animator.Update(0);
            return true;
        }

        void LateUpdate()
        {
            // For example, 0.1 s after a hurt, hurt is 0.15 and the overlay amount is 0.6.
            hurt = Mathf.Max(0, hurt - Time.deltaTime);
            foreach (var renderer in hurtRenderers)
            {
                renderer.GetPropertyBlock(block);
                block.SetColor("_ColorOverlay", Color.red);
                block.SetFloat("_ColorOverlayAmount", hurt / .25f);
                renderer.SetPropertyBlock(block);
            }
        }

        AudioSource Voice(string lane)
        {
            // Each lane gets its own AudioSource cloned from the native persistent audio object
            // and parented here. It is stopped and set not to play on awake.
            if (!AudioManager.instance || !AudioManager.instance.AudioPersistent)
                throw new InvalidOperationException("Native AudioManager is required for production sound");
            var voice = Instantiate(AudioManager.instance.AudioPersistent, transform);
            voice.name = $"Obruchnik.Sound.{lane}";
            var source = voice.GetComponent<AudioSource>();
            source.Stop();
            source.playOnAwake = false;
            return source;
        }

        /// <summary>
        /// Sound objects are cached per lane, and one-clip playlist arrays are cached per clip so
        /// the arrays are reused.
        /// </summary>
        readonly Dictionary<string, Sound> nativeSounds = new Dictionary<string, Sound>();
        readonly Dictionary<AudioClip, AudioClip[]> singleClips
            = new Dictionary<AudioClip, AudioClip[]>();

        void NativePlay(ObruchnikSound cue, int variant, AudioSource source, float gain)
        {
            if (!nativeSounds.TryGetValue(cue.lane, out var sound))
            {
                sound = new Sound
                {
                    Type = AudioManager.AudioType.AudioLowPriority,
                    Pitch = 1, PitchRandom = 0, VolumeRandom = 0,
                    SpatialBlend = 1, Doppler = 0, FalloffMultiplier = 1
                };
                nativeSounds.Add(cue.lane, sound);
            }
            // variant indexes cue.clips directly, so it must be within range.
            var selected = cue.clips[variant];
            if (!singleClips.TryGetValue(selected, out var playlist))
            {
                playlist = new[] { selected };
                singleClips.Add(selected, playlist);
            }
            sound.Source = source; sound.Sounds = playlist; sound.Volume = gain;
            source.minDistance = StunMassMultiplier;
            source.maxDistance = cue.distance;
            sound.Play(transform.position, 1, 1, 1, 1);
            // The loop flag is set on the source after Play is called.
            source.loop = cue.loop;
        }

        void OnDisable()
        {
            // Disable undoes native overrides, tells the network the enemy is inactive, stops
            // audio and effects, and clears the tint. Fixture mode keeps Initialized.
            SetBumpFallGuard(false);
            poses.SetMovementCapsule(false);
            network?.Inactive();
            if (!fixtureMode) Initialized = false;
            Unbind(); CancelCombat?.Invoke(); audio?.StopAll();
            effects?.Clear();
            if (block != null && hurtRenderers != null)
                foreach (var renderer in hurtRenderers)
                    if (renderer)
                    {
                        renderer.GetPropertyBlock(block);
                        block.SetFloat("_ColorOverlayAmount", 0);
                        renderer.SetPropertyBlock(block);
                    }
        }
        void OnDestroy()
        {
            Unbind();
            // The instance's grab-force copy and the voice objects created by Voice and cached in
            // nativeSounds are destroyed.
            if (grabForceProfile) Destroy(grabForceProfile);
            foreach (var sound in nativeSounds.Values)
                if (sound.Source) Destroy(sound.Source.gameObject);
            nativeSounds.Clear();
        }
    }
}
