/*
 * Restores rig and locomotion-bank field data onto a prefab instance from a JSON file and a loaded
 * asset bundle. Ready decides whether the rig under a root is complete. Ensure and Initialize run
 * Restore only when it is not, and Initialize fails if the rig is still incomplete afterwards. The
 * context resolves each JSON object entry to a GameObject, component or bundle asset, checks its
 * type, and writes its serialized fields by reflection, recursing into arrays, lists and nested
 * objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Obruchnik.Runtime;

public static class ObruchnikRuntimeData
{
    /// <summary>
    /// Complete means the adapter, found even on inactive children, has a rig source with nodes,
    /// bindings and exactly four legs. If an authored locomotion component is present, its bank
    /// must also have a walk entry with a clip.
    /// </summary>
    private static bool Ready(GameObject root)
    {
        var projection = root.GetComponentInChildren<ObruchnikGameAdapter>(true);
        if (!projection || !projection.poses || !projection.poses.rig || !projection.poses.rig.source) return false;
        var rig = projection.poses.rig.source;
        var locomotion = projection.GetComponent<ObruchnikAuthoredLocomotion>();
        return rig.nodes != null && rig.nodes.Length > 0
                                 && rig.bindings != null && rig.bindings.Length > 0
                                 && rig.legs != null && rig.legs.Length == 4
                                 && (!locomotion || locomotion.bank && locomotion.bank.walk != null && locomotion.bank.walk.clip);
    }

    public static void Ensure(ObruchnikGameAdapter bridge)
    {
        if (Ready(bridge.gameObject)) return;
        // Reference paths are walked from the EnemyParent's object, so an adapter without one
        // cannot be initialized.
        var enemy = bridge.GetComponentInParent<EnemyParent>(true);
        if (!enemy) throw new InvalidOperationException("Obruchnik rig data missing outside its prefab root");
        Initialize(enemy.gameObject);
    }

    public static void Initialize(GameObject root, string path = null, AssetBundle bundle = null)
    {
        if (Ready(root)) return;
        // By default the data file sits beside this assembly, and the bundle is the already-loaded
        // one with the expected name.
        path ??= Path.Combine(Path.GetDirectoryName(typeof(ObruchnikRuntimeData).Assembly.Location), "Obruchnik.data.json");
        if (bundle == null)
            bundle = AssetBundle.GetAllLoadedAssetBundles().FirstOrDefault(b => b.name == "obruchnik-production");
        if (!bundle || !File.Exists(path)) throw new InvalidOperationException("Obruchnik own rig/bank initialization data is missing");
        ObruchnikRuntimeDataContext.Restore(path, bundle, root);
        if (!Ready(root)) throw new InvalidOperationException("Obruchnik own rig/bank data did not initialize");
    }
}

internal sealed class ObruchnikRuntimeDataContext
{
    private readonly JObject data;
    private readonly AssetBundle bundle;
    private readonly GameObject root;
    private readonly Dictionary<string, UnityEngine.Object> cache = new();

    private ObruchnikRuntimeDataContext(string path, AssetBundle bundle, GameObject root)
    {
        data = JObject.Parse(File.ReadAllText(path));
        // Only schema version 1 is accepted; a missing version also fails.
        if ((int?)data["schemaVersion"] != 1) throw new InvalidDataException("Unsupported Obruchnik field-data schema");
        this.bundle = bundle;
        this.root = root;
    }

    public static void Restore(string path, AssetBundle bundle, GameObject root)
    {
        var context = new ObruchnikRuntimeDataContext(path, bundle, root);
        foreach (var item in (JArray)context.data["objects"])
        {
            var target = context.Resolve((string)item["id"]);
            // Each target must exist, have exactly the recorded full type name and come from this
            // assembly, or the restore throws before writing fields.
            if (!target || target.GetType().FullName != (string)item["type"] || target.GetType().Assembly != typeof(ObruchnikRuntimeData).Assembly)
                throw new InvalidDataException("Obruchnik owned data target differs: " + item["type"]);
            context.Fields(target, item["fields"]);
        }
    }

    private UnityEngine.Object Resolve(string id)
    {
        // Cached results include null from an unmatched component, but an id absent from refs is
        // not cached.
        if (cache.TryGetValue(id, out var existing)) return existing;
        JToken reference = data["refs"][id];
        if (reference == null) return null;
        UnityEngine.Object resolved;
        if ((string)reference["kind"] == "asset")
            resolved = bundle.LoadAsset<UnityEngine.Object>((string)reference["key"]);
        else
        {
            Transform transform = root.transform;
            // Non-asset references walk child indices down from root. Path [2,0] with ordinal 1
            // takes the second component of the matching type on the first child of root's third
            // child.
            foreach (var index in (JArray)reference["path"]) transform = transform.GetChild((int)index);
            string type = (string)reference["type"];
            resolved = type == "UnityEngine.GameObject"
                ? transform.gameObject
                : transform.GetComponents<Component>().Where(c => c && c.GetType().FullName == type)
                    .ElementAtOrDefault((int)reference["ordinal"]);
        }

        cache[id] = resolved;
        return resolved;
    }

    private void Fields(object target, JToken data)
    {
        foreach (var serialized in (JObject)data)
        {
            var field = target.GetType().GetField(serialized.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Unknown names and readonly fields are skipped. Any conversion error is rethrown
            // naming the type, the field and the field's type.
            if (field == null || field.IsInitOnly) continue;
            try { field.SetValue(target, Value(field.FieldType, serialized.Value, field.GetValue(target))); }
            catch (Exception e) { throw new Exception($"Obruchnik data field {target.GetType().Name}.{field.Name} {field.FieldType.FullName}", e); }
        }
    }

    private object Value(Type type, JToken token, object existing)
    {
        if (token.Type == JTokenType.Null) return null;
        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
        {
            // A zero path id means no reference. A nonzero file id points outside this data, so
            // the current value is kept. Otherwise the path id is looked up as a refs key, falling
            // back to the current value.
            var file = (int)(token["m_FileID"] ?? 0);
            long reference = (long)(token["m_PathID"] ?? 0L);
            if (reference == 0) return null;
            if (file != 0) return existing;
            return Resolve(reference.ToString()) ?? existing;
        }
        if (type.IsEnum) return Enum.ToObject(type, (int)token);
        if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)) return token.ToObject(type);
        if (type == typeof(LayerMask)) return (LayerMask)(int)token["m_Bits"];
        if (type == typeof(Matrix4x4))
        {
            var matrix = new Matrix4x4();
            // Entries are read from keys e00 through e33, with the row digit first.
            for (var row = 0; row < 4; row++) for (var column = 0; column < 4; column++)
                matrix[row, column] = (float)token["e" + row + column];
            return matrix;
        }
        if (type.IsArray)
        {
            var array = (JArray)token;
            var element = type.GetElementType();
            var values = Array.CreateInstance(element, array.Count);
            // Elements get no existing value, so an object reference inside an array or list that
            // fails to resolve becomes null.
            for (var i = 0; i < array.Count; i++) values.SetValue(Value(element, array[i], null), i);
            return values;
        }
        if (typeof(IList).IsAssignableFrom(type))
        {
            var list = (IList)Activator.CreateInstance(type);
            var element = type.GetGenericArguments()[0];
            foreach (var item in (JArray)token) list.Add(Value(element, item, null));
            return list;
        }
        // Any other type is rebuilt as a fresh instance filled from the token's fields, discarding
        // the current value.
        var value = Activator.CreateInstance(type);
        Fields(value, token);
        return value;
    }
}
