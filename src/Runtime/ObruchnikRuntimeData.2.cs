/*
 * Makes sure the enemy's prefab root carries usable rig and locomotion data, and restores it if
 * needed from a JSON file beside the assembly and the loaded "obruchnik-production" asset bundle,
 * throwing when either is missing or the restore leaves the root still not ready.
 */
using System;
using System.IO;
using System.Linq;
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.AI;

namespace Obruchnik.Runtime {
/// <summary>Loads only our prefab root.</summary>
public static class ObruchnikRuntimeData {
    /// <summary>
    /// Readiness needs an adapter with a rig source that has nodes, bindings and exactly four legs,
    /// plus a walk clip when authored locomotion is present.
    /// </summary>
    static bool Ready(GameObject root) { var actor = root.GetComponentInChildren<ObruchnikGameAdapter>(true); if (!actor || !actor.poses || !actor.poses.rig || !actor.poses.rig.source) return false; ObruchnikTerrainRig r = actor.poses.rig.source; var walk = actor.GetComponent<ObruchnikAuthoredLocomotion>(); return r.nodes != null && r.nodes.Length != 0 && r.bindings != null && r.bindings.Length != 0 && r.legs != null && r.legs.Length == 4 && (!walk || (walk.bank && walk.bank.walk != null && walk.bank.walk.clip)); }
    /// <summary>
    /// Restoring targets the enclosing EnemyParent, so an adapter outside one throws.
    /// </summary>
    public static void Ensure(ObruchnikGameAdapter bridge) { if (Ready(bridge.gameObject)) return; EnemyParent parent = bridge.GetComponentInParent<EnemyParent>(true); if (!parent) throw new InvalidOperationException("Obruchnik rig data missing outside its prefab root"); Initialize(parent.gameObject); }
    public static void Initialize(GameObject root, string path = null, AssetBundle bundle = null) { if (Ready(root)) return; if (path == null) path = Path.Combine(Path.GetDirectoryName(typeof(ObruchnikRuntimeData).Assembly.Location), "Obruchnik.data.json"); if (bundle == null) bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == "obruchnik-production"); if (!bundle || !File.Exists(path)) throw new InvalidOperationException("Obruchnik own rig/bank initialization data is missing"); ObruchnikRuntimeDataContext.Restore(path, bundle, root); if (!Ready(root)) throw new InvalidOperationException("Obruchnik own rig/bank data did not initialize"); }
}
}
