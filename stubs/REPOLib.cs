// Stand-in for REPOLib, the library through which the plug-in registers its enemy. The host registers
// with Enemies.RegisterEnemy and raises the load event with BundleLoader.RaiseAllBundlesLoaded.
using System;
using System.Collections.Generic;

namespace REPOLib
{
    public static class BundleLoader
    {
        public static event Action OnAllBundlesLoaded;
        public static void RaiseAllBundlesLoaded() => OnAllBundlesLoaded?.Invoke();
    }
}
namespace REPOLib.Modules
{
    public static class Enemies
    {
        public static readonly List<EnemySetup> RegisteredEnemies = new();
        public static void RegisterEnemy(EnemySetup enemySetup) => RegisteredEnemies.Add(enemySetup);
    }
}
namespace REPOLib.Utility { public static class Utilities { } }
// The game's enemy registration: named, with the prefabs it spawns.
public class EnemySetup : UnityEngine.ScriptableObject { public List<PrefabRef> spawnObjects = new(); }
public class PrefabRef { public UnityEngine.GameObject Prefab; }
