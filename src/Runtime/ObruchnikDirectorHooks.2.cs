/*
 * Installs the mod's Harmony patches once under a fixed id and removes them again. A prefix on
 * EnemyParent.Spawn lets the adapter's budget veto a spawn, and a Despawn postfix frees the slot.
 * Grab postfixes hand the first grabber's avatar to the navigation adapter. An impact detector
 * postfix clears the not-valuable flag on game adapter objects that lack NotValuableObject.
 */
namespace Obruchnik.Runtime;

using System;
using HarmonyLib;
using UnityEngine;

public static class ObruchnikDirectorHooks {
	private static readonly Action<PhysGrabObjectImpactDetector, bool> notValuable =
		ObruchnikNativeFields.Writer<PhysGrabObjectImpactDetector, bool>(
			"isNotValuable");
	private static readonly Func<PhysGrabber, PlayerAvatar> grabAvatar =
		ObruchnikNativeFields.Reader<PhysGrabber, PlayerAvatar>("playerAvatar");
	public const string Id = "branemex.obruchnik.director";
	private static Harmony harmony;

	public static void Install() {
		// Repeat calls do nothing while the patches are installed.
		if (harmony != null) return;
		harmony = new Harmony(Id);
		ObruchnikDiveResistance.Install(harmony);
		harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "GrabStarted"),
			postfix: new HarmonyMethod(typeof(ObruchnikDirectorHooks),
				nameof(AfterGrabLinked)));
		harmony.Patch(AccessTools.Method(typeof(PhysGrabObject), "GrabPlayerAddRPC"),
			postfix: new HarmonyMethod(typeof(ObruchnikDirectorHooks),
				nameof(AfterGrabLinked)));
		harmony.Patch(AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.Spawn)),
			new HarmonyMethod(typeof(ObruchnikDirectorHooks),
				nameof(BeforeSpawn)));
		harmony.Patch(AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.Despawn)),
			postfix: new HarmonyMethod(typeof(ObruchnikDirectorHooks),
				nameof(AfterDespawn)));
		harmony.Patch(
			AccessTools.Method(typeof(PhysGrabObjectImpactDetector), "Start"),
			postfix: new HarmonyMethod(typeof(ObruchnikDirectorHooks),
				nameof(AfterImpactStart)));
	}

	/// <summary>
	/// A Harmony prefix that returns false skips the native Spawn; clients outside fixture mode and
	/// parents without an adapter always spawn natively.
	/// </summary>
	private static bool BeforeSpawn(EnemyParent __instance) {
		var adapter = __instance.GetComponent<ObruchnikDirectorAdapter>();
		if (adapter && (adapter.fixtureMode ||
			SemiFunc.IsMasterClientOrSingleplayer())) return adapter.TryReserve();
		return true;
	}

	private static void AfterDespawn(EnemyParent __instance) {
		var adapter = __instance.GetComponent<ObruchnikDirectorAdapter>();
		if (adapter) adapter.Release();
	}

	private static void AfterGrabLinked(PhysGrabObject __instance) {
		if (!__instance.CompareTag("Enemy") ||
			!SemiFunc.IsMasterClientOrSingleplayer() ||
			!__instance.TryGetComponent<ObruchnikNavigationAdapter>(out var adapter))
			return;
		var grabbers = __instance.playerGrabbing;
		// Only the first grabber is reported; a null list compares false and is skipped.
		if (grabbers?.Count > 0 && grabbers[0])
			adapter.ObserveGrabber(grabAvatar(grabbers[0]));
	}

	private static void AfterImpactStart(PhysGrabObjectImpactDetector __instance) {
		if (__instance.GetComponent<ObruchnikGameAdapter>() &&
			!__instance.GetComponent<NotValuableObject>())
			notValuable(__instance, false);
	}

	public static void Uninstall() {
		if (harmony == null) return;
		// Navigation is turned off and slots are released before unpatching, and the budget is
		// cleared last.
		foreach (var adapter in ObruchnikDirectorAdapter.Instances) {
			if (!adapter) continue;
			foreach (var navigation in
				adapter.GetComponentsInChildren<ObruchnikNavigationAdapter>(true))
				navigation.enabled = false;
			adapter.Release();
		}
		harmony.UnpatchSelf();
		harmony = null;
		ObruchnikDirectorAdapter.Budget.Clear();
	}
}
