/*
 * Runs ObruchnikPlugin, its director hooks and the spawn adapter in a test Scene. Results are read
 * from the scene log, from Harmony patch owners on EnemyParent and from components added to a
 * registered enemy prefab. Registration builds an enemy prefab and registers it with REPOLib's
 * Enemies. Tests that register clear Enemies.RegisteredEnemies before and after, because the count
 * of registrations is part of what the plug-in checks.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Obruchnik.Runtime;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// The plug-in as BepInEx starts it and the game drives it: start, registration, spawn rules, diagnostics.
public class PluginTests
{
    /// <summary>
    /// True only when the named EnemyParent method has a Harmony patch owned under the hooks' id.
    /// An unpatched method gives null info and reads as false.
    /// </summary>
    static bool Patched(string method) => Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyParent), method))?.Owners.Contains(ObruchnikDirectorHooks.Id) == true;

    // EnemyParent > Enemy with EnemyHealth and PhotonView, as the game's enemy prefabs are built.
    static EnemySetup Registration(Scene scene, string name = "Obruchnik")
    {
        var prefab = scene.Make("Prefab");
        prefab.AddComponent<EnemyParent>();
        var enemy = scene.Make("Enemy", prefab.transform);
        enemy.AddComponent<Enemy>(); enemy.AddComponent<EnemyHealth>(); enemy.AddComponent<PhotonView>();
        var setup = new EnemySetup { name = name };
        setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
        Enemies.RegisterEnemy(setup);
        return setup;
    }

    [Fact]
    public void StartChecksContentInstallsHooksAndJoinsTheBundleEvent()
    {
        // Clears the shared registry so that registrations from other tests are not counted here.
        Enemies.RegisteredEnemies.Clear();
        using var scene = new Scene();
        // Adding the component starts the plug-in, which writes the checks read below to the scene
        // log.
        var plugin = scene.Add<ObruchnikPlugin>("BepInEx");
        // The content check stays in force: without the shipped files the pose bank is not loaded.
        Assert.Contains("differs from the expected combat package", scene.Log);
        Assert.DoesNotContain("pose bank loaded", scene.Log);
        Assert.True(Patched(nameof(EnemyParent.Spawn)) && Patched(nameof(EnemyParent.Despawn)));
        var setup = Registration(scene);
        // Raising the bundle event after registration lets the plug-in log that REPOLib queued the
        // content once.
        BundleLoader.RaiseAllBundlesLoaded();
        Assert.Contains("content queued once by REPOLib", scene.Log);
        // Disabling the plug-in removes its Spawn patch.
        plugin.enabled = false;
        Assert.False(Patched(nameof(EnemyParent.Spawn)));
        Enemies.RegisteredEnemies.Clear();
    }

    [Fact]
    public void OneRegistrationGetsHealthAndTransportOtherCountsLogAnError()
    {
        Enemies.RegisteredEnemies.Clear();
        using var scene = new Scene();
        var setup = Registration(scene);
        Registration(scene, "Other");
        var plugin = scene.Add<ObruchnikPlugin>("BepInEx");
        var enemy = setup.spawnObjects[0].Prefab.GetComponentInChildren<Enemy>();
        // The registration made before the plug-in starts receives the starting health and one
        // network transport.
        Assert.Equal(EnemyFoundation.StartingHealth, enemy.GetComponent<EnemyHealth>().health);
        Assert.Single(enemy.GetComponents<ObruchnikNetTransport>());
        // Handled once: the later load event adds nothing.
        BundleLoader.RaiseAllBundlesLoaded();
        Assert.Single(enemy.GetComponents<ObruchnikNetTransport>());
        UnityEngine.Object.Destroy(plugin.gameObject);

        // With a second setup named Obruchnik, two registrations carry that name and "Other" is
        // not counted. A new plug-in then logs an error and adds no transport.
        var second = Registration(scene);
        scene.Add<ObruchnikPlugin>("BepInEx");
        Assert.Contains("Expected one Obruchnik registration and one spawn reference; found 2 registrations.", scene.Log);
        Assert.Null(second.spawnObjects[0].Prefab.GetComponentInChildren<ObruchnikNetTransport>());
        Enemies.RegisteredEnemies.Clear();
    }

    [Fact]
    public void SpawnBudgetAllowsOneCreatureAndReleasesOnDespawnAndUninstall()
    {
        using var scene = new Scene();
        // Three completed levels allow the natural spawns below.
        scene.Add<RunManager>("Run").levelsCompleted = 3;
        EnemyParent Parent(string name)
        {
            var parent = scene.Add<EnemyParent>(name);
            parent.gameObject.AddComponent<ObruchnikDirectorAdapter>().parent = parent;
            return parent;
        }
        ObruchnikDirectorHooks.Install();
        var first = Parent("First"); var second = Parent("Second");
        // Only the first spawn is allowed. The second is counted as rejected and left with a
        // despawn timer of at least 2.
        first.Spawn(); second.Spawn();
        Assert.True(first.Spawned);
        Assert.False(second.Spawned);
        Assert.Equal(1, second.GetComponent<ObruchnikDirectorAdapter>().Rejected);
        Assert.True(second.DespawnedTimer >= 2f);
        // Despawning the first frees the budget, so the second can spawn.
        first.Despawn(); second.Spawn();
        Assert.True(second.Spawned);
        ObruchnikDirectorHooks.Uninstall();
        // Uninstalling leaves the budget empty.
        Assert.Equal(0, ObruchnikDirectorAdapter.Budget.Count);

        // Natural spawns wait for three completed levels; a manual request after generation does not.
        RunManager.instance.levelsCompleted = 2;
        ObruchnikDirectorHooks.Install();
        var early = Parent("Early");
        early.Spawn();
        Assert.False(early.Spawned);
        scene.Add<LevelGenerator>("Level").Generated = true;
        var manual = Parent("Manual");
        // After generation, a parent marked set up and with its first spawn point used spawns
        // although only two levels are done.
        manual.SetupDone = manual.firstSpawnPointUsed = true;
        manual.Spawn();
        Assert.True(manual.Spawned);
        ObruchnikDirectorHooks.Uninstall();
    }

    [Fact]
    public void ExtendedLoggingWritesRecordsOnlyWhileOn()
    {
        var root = Path.Combine(Path.GetTempPath(), "obruchnik-" + Guid.NewGuid().ToString("N"));
        // Points the BepInEx root at a fresh temporary folder, so the diagnostics file lands where
        // the test can read and delete it.
        Environment.SetEnvironmentVariable("BEPINEX_ROOT", root);
        var folder = Path.Combine(root, "Obruchnik-Diagnostics");
        try
        {
            using var scene = new Scene();
            var plugin = scene.Add<ObruchnikPlugin>("BepInEx");
            Frames.Tick(3);
            // With logging off, three frames create no diagnostics folder.
            Assert.False(Directory.Exists(folder));
            plugin.Config.Bind("Diagnostics", "ExtendedLogging", false).Value = true;
            Frames.Tick(3);
            // Disabling the plug-in stops the diagnostics and logs that it stopped. The single
            // file has the session record first and a local-player record after it.
            plugin.enabled = false;
            var file = Assert.Single(Directory.GetFiles(folder, "*.jsonl"));
            var lines = File.ReadAllLines(file);
            Assert.Contains("\"event\":\"session\"", lines[0]);
            Assert.Contains(lines, line => line.Contains("\"event\":\"local-player\""));
            Assert.Contains("Extended diagnostics stopped", scene.Log);
        }
        finally
        {
            // Clears the variable and deletes the folder even when an assertion fails.
            Environment.SetEnvironmentVariable("BEPINEX_ROOT", null);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
