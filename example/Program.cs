// The start: does the loader's and the game's part, and no more. BepInEx puts the plug-in on a
// GameObject; the game registers the enemy through REPOLib, loads the bundles, and its director spawns
// and despawns the enemy while frames run. Everything the plug-in logs goes to the console.
using System;
using Obruchnik;
using Obruchnik.Runtime;
using Photon.Pun;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;

// The game's side: its director, run and level, and the prefab of the registered enemy
// (EnemyParent > Enemy with EnemyHealth and PhotonView, and the director adapter the mod's prefab carries).
new GameObject("EnemyDirector").AddComponent<EnemyDirector>();
new GameObject("RunManager").AddComponent<RunManager>().levelsCompleted = 3;
var prefab = new GameObject("Obruchnik");
var parent = prefab.AddComponent<EnemyParent>();
var enemyObject = new GameObject("Enemy");
enemyObject.transform.SetParent(prefab.transform, false);
var enemy = enemyObject.AddComponent<Enemy>();
enemyObject.AddComponent<EnemyHealth>();
enemyObject.AddComponent<PhotonView>();
prefab.AddComponent<ObruchnikDirectorAdapter>().parent = parent;

// The loader's side: the plug-in object wakes and is enabled, with ExtendedLogging switched on.
Console.WriteLine("== loader: plug-in created");
var plugin = new GameObject("BepInEx_Manager").AddComponent<ObruchnikPlugin>();
plugin.Config.Bind("Diagnostics", "ExtendedLogging", false).Value = true;

Console.WriteLine("== game: enemy registered, all bundles loaded");
var setup = new EnemySetup { name = "Obruchnik" };
setup.spawnObjects.Add(new PrefabRef { Prefab = prefab });
Enemies.RegisterEnemy(setup);
BundleLoader.RaiseAllBundlesLoaded();
var health = enemy.GetComponent<EnemyHealth>();
Console.WriteLine($"enemy health {health.health}, network transport {(enemy.GetComponent<ObruchnikNetTransport>() ? "added" : "missing")}");

Console.WriteLine("== director: spawn, frames, despawn");
var copy = new GameObject("Second").AddComponent<EnemyParent>();
copy.gameObject.AddComponent<ObruchnikDirectorAdapter>().parent = copy;
EnemyDirector.instance.enemiesSpawned.Add(parent);
parent.Spawn();
Console.WriteLine($"first spawned: {parent.Spawned}");
copy.Spawn();
Console.WriteLine($"second spawned while the first holds the budget: {copy.Spawned}");
Frames.Tick(60);
parent.Despawn();
copy.Spawn();
Console.WriteLine($"second spawned after the first despawned: {copy.Spawned}");
copy.Despawn();

Console.WriteLine("== loader: plug-in disabled");
plugin.enabled = false;
