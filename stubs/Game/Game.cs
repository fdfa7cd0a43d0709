// Stand-in for the host game's enemy types (global namespace), as far as the plug-in calls them:
// plain fields, and methods that do the small obvious thing their names say. No AI is rebuilt.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public GameObject EnableObject;
    public Difficulty difficulty;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax, SpawnedTimer, DespawnedTimer;
    public bool SetupDone, Spawned;
    public bool firstSpawnPointUsed;
    public LevelPoint firstSpawnPoint;
    // Spawning shows the enemy and raises its spawn state's event; despawning hides it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        Spawned = true;
        if (EnableObject) EnableObject.SetActive(true);
        foreach (var state in GetComponentsInChildren<EnemyStateSpawn>()) state.OnSpawn.Invoke();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Despawn()
    {
        Spawned = false;
        if (EnableObject) EnableObject.SetActive(false);
    }
    public void DespawnedTimerSet(float time, bool min) => DespawnedTimer = min ? Mathf.Max(DespawnedTimer, time) : time;
}

public enum EnemyState { None, Spawn, Roaming, Chase, Investigate, StunnedInit, Despawn }
public enum EnemyType { VeryLight, Light, Medium, Heavy, VeryHeavy }

public class Enemy : MonoBehaviour
{
    public EnemyType Type = EnemyType.Medium;
    public EnemyState CurrentState;
    public EnemyRigidbody Rigidbody;
    public Transform CenterTransform, KillLookAtTransform;
    public float FreezeTimer;
    public float TeleportedTimer;
    public int TargetPlayerViewID;
    public PlayerAvatar TargetPlayerAvatar;
    public void Freeze(float time) => FreezeTimer = time;
    public bool IsStunned() => TryGetComponent(out EnemyStateStunned stunned) && stunned.stunTimer > 0;
    public void PlayerAdded(int photonID) { if (TryGetComponent(out EnemyVision vision)) vision.VisionTriggered[photonID] = false; }
    public void SetChaseTimer() { }
    private void Update() { if (FreezeTimer > 0) FreezeTimer -= Time.deltaTime; }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool dead;
    public Vector3 hurtDirection;
    public float nonStunHurtTimer;
    public float deathFreezeTime, objectHurtMultiplier;
    public Transform meshParent;
    public bool impactHurt, objectHurt, objectHurtStun, spawnValuable;
    public int impactLightDamage, impactMediumDamage, impactHeavyDamage, spawnValuableMax;
    public UnityEvent onHurt = new(), onDeathStart = new(), onDeath = new(), onObjectHurt = new();
    private void OnEnable() { healthCurrent = health; dead = false; }
    // Lowers the health, and at zero marks death and raises both death events.
    public void Hurt(int damage, Vector3 direction)
    {
        if (dead) return;
        healthCurrent -= damage; hurtDirection = direction; onHurt.Invoke();
        if (healthCurrent > 0) return;
        dead = true; onDeathStart.Invoke(); onDeath.Invoke();
    }
    public void NonStunHurtOverride(float time) => nonStunHurtTimer = time;
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Transform followTarget;
    public GrabForce grabForceNeeded;
    public float stunMassOverrideMultiplier = 1, customGravity;
    public bool stunFromFall = true, gravity = true;
    public UnityEvent onGrabbed = new(), onImpactLight = new(), onImpactMedium = new(), onImpactHeavy = new();
    private bool grabbed;
    public PlayerAvatar onGrabbedPlayerAvatar;
    private float followSpeed = 10, followPausedUntil;
    // Held while its PhysGrabObject has grabbers; the first grab raises onGrabbed.
    // Unless paused, its rigidbody's velocity changes so that it reaches the follow target within one fixed step.
    private void FixedUpdate()
    {
        var grabbers = TryGetComponent(out PhysGrabObject grab) ? grab.playerGrabbing : null;
        bool held = grabbers is { Count: > 0 };
        if (held && !grabbed) { onGrabbedPlayerAvatar = grabbers[0] ? grabbers[0].playerAvatar : null; onGrabbed.Invoke(); }
        grabbed = held;
        if (followTarget && Time.time >= followPausedUntil && TryGetComponent(out Rigidbody body) && !body.isKinematic)
            body.AddForce(SemiFunc.PhysFollowPosition(body.position, followTarget.position, body.velocity, followSpeed), ForceMode.VelocityChange);
    }
    // A heavy impact costs the enemy its heavy impact damage.
    public void HeavyImpact()
    {
        var health = enemy ? enemy.GetComponent<EnemyHealth>() : null;
        if (health && health.impactHurt) health.Hurt(health.impactHeavyDamage, Vector3.zero);
    }
    public void OverrideFollowPosition(float time, float speed, float lerp = -1) => followSpeed = speed;
    public void OverrideFollowRotation(float time, float speed) { }
    public void DisableFollowPosition(float time, float resetSpeed) => followPausedUntil = Time.time + time;
    public void DisableFollowRotation(float time, float resetSpeed) { }
    public void DeactivateCustomGravity(float time) { }
    public void WarpDisable(float time) { }
    public void Teleport() { }
}

public class EnemyNavMeshAgent : MonoBehaviour { public void OverrideAgent(float speed, float acceleration, float time) { } }

public class EnemyVision : MonoBehaviour
{
    public float VisionDistance = 10;
    public Transform VisionTransform;
    public Dictionary<int, bool> VisionTriggered = new();
    public UnityEvent onVisionTriggered = new();
}

public class EnemyStateStunned : MonoBehaviour
{
    public float stunTimer;
    public UnityEvent onStunnedStart = new();
    public void Set(float time) { stunTimer = time; onStunnedStart.Invoke(); }
    private void Update() { if (stunTimer > 0) stunTimer -= Time.deltaTime; }
}
public class EnemyStateSpawn : MonoBehaviour { public UnityEvent OnSpawn = new(); }
public class EnemyStateDespawn : MonoBehaviour
{
    public void Despawn() { var parent = GetComponentInParent<EnemyParent>(); if (parent) parent.Despawn(); }
}
public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new();
    public Vector3 onInvestigateTriggeredPosition;
    public Enemy Enemy;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new();
    private void Awake() => instance = this;
}

public class HurtCollider : MonoBehaviour
{
    public bool enemyLogic = true;
    public int enemyDamage;
    public EnemyType enemyStunType = EnemyType.Light;
    public float enemyStunTime = 2, enemyFreezeTime = .1f;
    // Transpiled by the plug-in: Enemy.Type is loaded once, right before ldarg.0 and
    // ldfld enemyStunType, and the later Enemy.Freeze call takes enemyFreezeTime, as in the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EnemyHurt(Enemy _enemy)
    {
        if (!_enemy) return false;
        if (enemyDamage > 0 && _enemy.TryGetComponent(out EnemyHealth health)) health.Hurt(enemyDamage, transform.forward);
        if (_enemy.Type <= enemyStunType)
        {
            if (_enemy.TryGetComponent(out EnemyStateStunned stunned)) stunned.Set(enemyStunTime);
        }
        else if (enemyFreezeTime > 0) _enemy.Freeze(enemyFreezeTime);
        return true;
    }
    private void EnemyHurtRigidbody(EnemyRigidbody _enemyRigidbody, PhysGrabObject _physGrabObject) => EnemyHurt(_enemyRigidbody.enemy);
}
