/*
 * Ties one enemy to a shared static spawn budget. A spawn attempt calls TryReserve, which
 * registers the instance, hooks the child EnemyHealth death events, records once whether the enemy
 * was already placed after level generation (a manual request), and then asks the budget using the
 * instance ID and the completed-level count. Release hands the slot back. It is called on death
 * start, on death, on disable and on destroy, so one slot can be released more than once. Fixture
 * mode uses fixtureLevels instead of the run's count and never records a manual request.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed class ObruchnikDirectorAdapter : MonoBehaviour
{
    internal static readonly NaturalSpawnBudget Budget = new();
    internal static readonly HashSet<ObruchnikDirectorAdapter> Instances = new();
    private static readonly Func<RunManager, int> levels = ObruchnikNativeFields.Reader<RunManager, int>("levelsCompleted");
    private static readonly Func<EnemyParent, bool> setupDone = ObruchnikNativeFields.Reader<EnemyParent, bool>("SetupDone");
    private static readonly Func<EnemyParent, bool> firstPointUsed = ObruchnikNativeFields.Reader<EnemyParent, bool>("firstSpawnPointUsed");
    internal static readonly Func<EnemyParent, bool> Spawned = ObruchnikNativeFields.Reader<EnemyParent, bool>("Spawned");
    public bool diagnostic;
    public bool fixtureMode;
    public int fixtureLevels = 3;
    public EnemyParent parent;
    private EnemyHealth? health;
    /// <summary>
    /// Guards against adding the death listeners twice, since Bind runs from Awake, OnEnable and
    /// TryReserve.
    /// </summary>
    private bool bound;
    private bool initialRequestRead;
    public int Rejected { get; private set; }
    public bool ManualPending { get; private set; }
    public Vector3 ManualPosition { get; private set; }

    private void Bind()
    {
        // When no EnemyHealth child exists yet, bound stays false, so the next OnEnable or
        // TryReserve tries again.
        if (bound) return;
        health = GetComponentInChildren<EnemyHealth>(true);
        if (!health) return;
        health.onDeathStart.AddListener(Release);
        health.onDeath.AddListener(Release);
        bound = true;
    }

    private void Unbind()
    {
        if (!bound) return;
        if (health)
        {
            health.onDeathStart.RemoveListener(Release);
            health.onDeath.RemoveListener(Release);
        }
        bound = false;
    }

    private void Awake()
    {
        Instances.Add(this);
        Bind();
    }

    private void OnEnable() => Bind();

    private void Start() => ReadInitialRequest();

    private void OnDisable()
    {
        Unbind();
        Release();
    }

    internal void ReadInitialRequest()
    {
        // Runs at most once per instance. A missing parent leaves the flag unset, so a later call
        // can still read the request.
        if (initialRequestRead || fixtureMode || !parent) return;
        initialRequestRead = true;
        // Pending only when level generation has finished and the parent has completed setup and
        // already used its first spawn point. The position is captured at that moment.
        ManualPending = LevelGenerator.Instance && LevelGenerator.Instance.Generated
            && setupDone(parent) && firstPointUsed(parent);
        if (ManualPending) ManualPosition = parent.transform.position;
    }

    internal void CompleteManualRequest() => ManualPending = false;

    public bool TryReserve()
    {
        // Repeats the lifecycle registration so a reservation is complete even when made before
        // Awake or Start. The HashSet ignores duplicates and Bind is guarded.
        Instances.Add(this);
        Bind();
        ReadInitialRequest();
        var completedLevels = fixtureMode ? fixtureLevels : levels(RunManager.instance);
        if (Budget.Acquire(GetInstanceID(), completedLevels, diagnostic, ManualPending)) return true;
        Rejected++;
        // A rejected enemy waits at least 2 seconds before its despawn timer allows another try.
        // For example, 0.5 becomes 2 and 5 stays 5.
        if (parent) parent.DespawnedTimer = Mathf.Max(parent.DespawnedTimer, 2f);
        return false;
    }

    public void Release() => Budget.Release(GetInstanceID());

    private void OnDestroy()
    {
        Unbind();
        Release();
        Instances.Remove(this);
    }
}
