/*
 * Registers the plugin with BepInEx and prepares the enemy prefab once REPOLib has loaded its
 * bundles. Awake binds the logging option and checks the net identity and pose bank. OnEnable
 * installs director hooks and subscribes to bundle loading, handling a registration that already
 * exists at once. The handler runs once: it requires a single registration with one spawn object,
 * adds a network transport beside the enemy PhotonView and sets the health.
 * EnemyFoundation.Configure separately fills spawn timing, health and damage fields on a parent,
 * enemy and health hierarchy.
 */
using System;
using BepInEx;
using HarmonyLib;
using Obruchnik.Runtime;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using REPOLib.Utility;
using UnityEngine;

namespace Obruchnik;
public static class EnemyFoundation
{
    public const int StartingHealth = 300;
    public static void Configure(EnemyParent parent, Enemy enemy, EnemyHealth health, Transform center, Transform presentation)
    {
        // Unity's bool conversion treats destroyed objects as missing too.
        if (!parent || !enemy || !health || !center || !presentation) throw new ArgumentException("All foundation references are required.");
        if (enemy.transform.parent != parent.transform || health.gameObject != enemy.gameObject) throw new ArgumentException("Expected Enemy child of EnemyParent, with EnemyHealth on Enemy.");
        parent.enemyName = "Обручник"; parent.EnableObject = enemy.gameObject; parent.difficulty = EnemyParent.Difficulty.Difficulty3;
        parent.SpawnedTimeMin = 20f; parent.SpawnedTimeMax = 40f; parent.DespawnedTimeMin = 240f; parent.DespawnedTimeMax = 300f;
        enemy.CenterTransform = center; enemy.KillLookAtTransform = center; health.meshParent = presentation; health.health = StartingHealth; health.deathFreezeTime = 0.1f;
        // Light and medium impacts deal nothing; from 300 health, 12 heavy impacts of 25 kill.
        health.impactHurt = true; health.impactLightDamage = health.impactMediumDamage = 0; health.impactHeavyDamage = 25; health.objectHurt = health.objectHurtStun = true;
        health.objectHurtMultiplier = 1f; health.spawnValuable = true; health.spawnValuableMax = 3;
        // Events are created only when null, so listeners already set on the prefab are kept.
        health.onHurt ??= new(); health.onDeathStart ??= new(); health.onDeath ??= new(); health.onObjectHurt ??= new();
    }
}
[BepInPlugin(Guid, Name, Version), BepInDependency("REPOLib", "4.5.1")]
public sealed class ObruchnikPlugin : BaseUnityPlugin
{
    public const string Guid = "branemex.obruchnik", Name = "Obruchnik", Version = "0.2.27";
    private bool observed; private BepInEx.Configuration.ConfigEntry<bool> extendedLogging;
    private void Awake()
    {
        extendedLogging = Config.Bind("Diagnostics", "ExtendedLogging", false, "Record map, rooms, navigation, support, collisions and combat in BepInEx/Obruchnik-Diagnostics.");
        // The discarded read makes Current evaluate before Ready is checked.
        _ = ObruchnikNetIdentity.Current;
        // Returning here skips the pose bank, but OnEnable still runs and installs the hooks.
        if (!ObruchnikNetIdentity.Ready) { Logger.LogError("Obruchnik 0.2.27: bundle, data or pose bank differs from the expected combat package."); return; }
        // A pose bank failure is logged and not rethrown, so the plugin keeps running.
        try { _ = ObruchnikCombatPoseBank.Packaged; Logger.LogInfo("Obruchnik 0.2.27: local combat package verified and pose bank loaded."); }
        catch (Exception e) { Logger.LogError("Obruchnik 0.2.27: could not load the combat pose bank. " + e.Message); }
    }
    /// <summary>
    /// The observed flag stops resubscribing after the first handling, though hooks are installed
    /// on every enable.
    /// </summary>
    private void OnEnable() { ObruchnikDirectorHooks.Install(); if (observed) return; BundleLoader.OnAllBundlesLoaded += OnBundlesLoaded; foreach (var registration in Enemies.RegisteredEnemies) if (registration && string.Equals(registration.name, Name, StringComparison.Ordinal)) { OnBundlesLoaded(); break; } }
    /// <summary>
    /// The option is read every frame, so toggling ExtendedLogging takes effect without a restart.
    /// </summary>
    private void Update() { ObruchnikDiagnostics.Tick(extendedLogging.Value, Logger); }
    private void OnDisable() { ObruchnikDiagnostics.Stop(); BundleLoader.OnAllBundlesLoaded -= OnBundlesLoaded; ObruchnikDirectorHooks.Uninstall(); }
    private void OnBundlesLoaded()
    {
        // Unsubscribing first and setting observed means the immediate path and the event path
        // together run this body once.
        BundleLoader.OnAllBundlesLoaded -= OnBundlesLoaded; if (observed) return; observed = true;
        var count = 0; EnemySetup setup = null;
        foreach (var registration in Enemies.RegisteredEnemies)
        {
            if (registration && string.Equals(registration.name, Name, StringComparison.Ordinal)) { count++; setup = registration; }
        }
        // On failure observed stays true, so there is no retry.
        if (count != 1 || !setup || setup.spawnObjects == null || setup.spawnObjects.Count != 1) { Logger.LogError($"Expected one {Name} registration and one spawn reference; found {count} registrations."); return; }
        var spawn = setup.spawnObjects[0].Prefab;
        var health = spawn ? spawn.GetComponentInChildren<EnemyHealth>(true) : null;
        if (!health) { Logger.LogError("Expected Obruchnik prefab to contain EnemyHealth."); return; }
        var enemy = spawn.GetComponentInChildren<Enemy>(true); var record = enemy ? enemy.GetComponent<PhotonView>() : null;
        // Unlike the checks above, a missing PhotonView throws out of the handler instead of
        // logging.
        if (!record) throw new InvalidOperationException("Obruchnik prefab has no enemy PhotonView");
        if (!record.GetComponent<ObruchnikNetTransport>()) record.gameObject.AddComponent<ObruchnikNetTransport>();
        // Health is set on the prefab, so instances spawned from it start at 300.
        health.health = EnemyFoundation.StartingHealth; Logger.LogInfo("Obruchnik content queued once by REPOLib. This does not verify spawn, health, physics or multiplayer.");
    }
}
