/*
 * Registers as a BepInEx plugin and, once per plugin lifetime, finds this enemy's REPOLib
 * registration after the bundles load and sets the prefab's health. OnEnable installs the director
 * hooks and waits for the bundle event, or handles the registration at once if it already exists;
 * OnDisable undoes both.
 */
using BepInEx;
using Obruchnik.Runtime;
using REPOLib;
namespace Obruchnik;
[BepInPlugin(Guid,Name,Version)][BepInDependency("REPOLib","4.3.0")]
public sealed class ObruchnikPlugin:BaseUnityPlugin
{
    public const string Guid="branemex.obruchnik",Name="Obruchnik",Version="0.2.10";
    bool observed;
    void Awake(){Logger.LogInfo("Obruchnik 0.2.10: production development candidate for R.E.P.O. 0.5.0 / REPOLib 4.3.0; combat and multiplayer validation in progress.");}
    void OnEnable()
    {
        ObruchnikDirectorHooks.Install();
        // After the first handling, later enables only reinstall the hooks.
        if(observed)return;
        BundleLoader.OnAllBundlesLoaded+=OnBundlesLoaded;
        // Covers a registration that already exists when the plugin is enabled, without waiting
        // for the bundle event.
        foreach(var e in REPOLib.Modules.Enemies.RegisteredEnemies)if(e&&string.Equals(e.name,Name,System.StringComparison.Ordinal)){OnBundlesLoaded();return;}
    }
    void OnDisable(){BundleLoader.OnAllBundlesLoaded-=OnBundlesLoaded;ObruchnikDirectorHooks.Uninstall();}
    void OnBundlesLoaded()
    {
        // Unsubscribing first and setting the observed flag keep this body to one run, whether it
        // is reached from the event or from OnEnable.
        BundleLoader.OnAllBundlesLoaded-=OnBundlesLoaded;if(observed)return;observed=true;int count=0;EnemySetup setup=null;
        foreach(var e in REPOLib.Modules.Enemies.RegisteredEnemies)if(e&&string.Equals(e.name,Name,System.StringComparison.Ordinal)){count++;setup=e;}
        // Zero or duplicate registrations, or a spawn list that does not hold exactly one entry,
        // are logged and nothing is changed.
        if(count!=1||!setup||setup.spawnObjects==null||setup.spawnObjects.Count!=1){Logger.LogError($"Expected one {Name} registration and one spawn reference; found {count} registrations.");return;}
        var prefab=setup.spawnObjects[0].Prefab;var health=prefab?prefab.GetComponentInChildren<EnemyHealth>(true):null;if(!health){Logger.LogError("Expected Obruchnik prefab to contain EnemyHealth.");return;}
        health.health=300;Logger.LogInfo("Obruchnik content queued once by REPOLib. This does not verify spawn, health, physics or multiplayer.");
    }
}
