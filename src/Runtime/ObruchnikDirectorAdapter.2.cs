/*
 * Limits natural spawns through a shared static budget. Before its EnemyParent spawns, each
 * adapter acquires a slot keyed by its instance ID, and it releases that slot on death start,
 * death, disable, destroy or despawn. The completed level count comes from RunManager, or from
 * fixtureLevels in fixture mode. Instances lets uninstall release every adapter.
 */
namespace Obruchnik.Runtime;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public sealed class ObruchnikDirectorAdapter : MonoBehaviour {
	private static readonly Func<RunManager, int> levels =
		ObruchnikNativeFields.Reader<RunManager, int>("levelsCompleted");
	private static readonly Func<EnemyParent, bool> setupDone =
		ObruchnikNativeFields.Reader<EnemyParent, bool>("SetupDone");
	private static readonly Func<EnemyParent, bool> firstPointUsed =
		ObruchnikNativeFields.Reader<EnemyParent, bool>("firstSpawnPointUsed");
	internal static readonly Func<EnemyParent, bool> Spawned =
		ObruchnikNativeFields.Reader<EnemyParent, bool>("Spawned");
	internal static readonly NaturalSpawnBudget Budget = new();
	internal static readonly HashSet<ObruchnikDirectorAdapter> Instances = new();
	public bool diagnostic;
	public bool fixtureMode;
	public int fixtureLevels = 3;
	public EnemyParent parent;
	private EnemyHealth health;
	private bool bound;
	private bool initialRequestRead;

	public int Rejected { get; private set; }
	public bool ManualPending { get; private set; }
	public Vector3 ManualPosition { get; private set; }

	/// <summary>
	/// Idempotent; if no EnemyHealth is found it stays unbound, so a later OnEnable or TryReserve
	/// retries.
	/// </summary>
	private void Bind() {
		if (bound) return;
		health = GetComponentInChildren<EnemyHealth>(true);
		if (!health) return;
		health.onDeathStart.AddListener(Release);
		health.onDeath.AddListener(Release);
		bound = true;
	}

	private void Unbind() {
		if (!bound) return;
		if (health) {
			health.onDeathStart.RemoveListener(Release);
			health.onDeath.RemoveListener(Release);
		}
		bound = false;
	}

	private void Awake() {
		Instances.Add(this);
		Bind();
	}

	private void OnEnable() => Bind();

	// Must not read RunManager level progress here: Awake/OnEnable can restore a
	// saved *unspawned* enemy in the first frames of Level(1). The first spawn
	// request after Start is the earliest truthful main-round boundary.
	private void Start() {
		ReadInitialRequest();
	}

	/// <summary>
	/// Disabling gives the slot back as well as detaching the death listeners.
	/// </summary>
	private void OnDisable() {
		Unbind();
		Release();
	}

	internal void ReadInitialRequest() {
		// Runs once per adapter, but fixture mode or a missing parent leaves it unread so it can
		// run later.
		if (initialRequestRead || fixtureMode || !parent) return;
		initialRequestRead = true;
		// Marks a pending manual request only when the level is generated and the parent's setup
		// and first spawn point are both done, and keeps the parent's position.
		ManualPending = LevelGenerator.Instance &&
			LevelGenerator.Instance.Generated && setupDone(parent) &&
			firstPointUsed(parent);
		if (ManualPending) ManualPosition = parent.transform.position;
	}

	internal void CompleteManualRequest() => ManualPending = false;

	public bool TryReserve() {
		Instances.Add(this);
		Bind();
		ReadInitialRequest();
		var completed = fixtureMode ? fixtureLevels : levels(RunManager.instance);
		// A failed acquire counts a rejection and delays the next spawn attempt by at least 2 s.
		if (Budget.Acquire(GetInstanceID(), completed, diagnostic, ManualPending))
			return true;
		Rejected++;
		// Native despawn -> despawned -> level position -> spawn creates a tight
		// FixedUpdate loop while a director is skipped. Back off briefly.
		if (parent)
			parent.DespawnedTimer = Mathf.Max(parent.DespawnedTimer, 2F);
		return false;
	}

	public void Release() => Budget.Release(GetInstanceID());

	private void OnDestroy() {
		Unbind();
		Release();
		Instances.Remove(this);
	}
}
