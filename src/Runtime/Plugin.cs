/*
 * Restores saved field values from a JSON file onto objects found in an asset bundle or under a
 * root transform, resolving and caching references as it recurses into nested objects, arrays and
 * lists. A leg retarget captures rest geometry once at bind time. On each Apply it aims and
 * stretches three proxy bones per leg so they chain hip, joint midpoints and ankle, and a
 * MonoBehaviour reapplies it late every frame. The file also holds a frame-lived index of
 * walking-surface colliders, a relay that forwards collisions to navigation, and a mapping from
 * network view id to mind id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Obruchnik.Animations;
using Obruchnik.Technical;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace Obruchnik.Runtime;

internal sealed class ObruchnikRuntimeDataContext
{
    private readonly JObject data;
    private readonly AssetBundle bundle;
    private readonly GameObject root;
    /// <summary>
    /// Resolved objects by reference id, including null results from a failed load or lookup, so
    /// each path is walked at most once per Restore.
    /// </summary>
    private readonly Dictionary<string, UnityEngine.Object> cache = new();

    private ObruchnikRuntimeDataContext(string path, AssetBundle bundle, GameObject root)
    {
        data = JObject.Parse(File.ReadAllText(path));
        // Only schema version 1 is accepted, and a missing schemaVersion reads as null and is
        // rejected too.
        if ((int?)data["schemaVersion"] != 1) throw new InvalidDataException("Unsupported Obruchnik field-data schema");
        this.bundle = bundle;
        this.root = root;
    }
    public static void Restore(string path, AssetBundle bundle, GameObject root)
    {
        var context = new ObruchnikRuntimeDataContext(path, bundle, root);
        // Each entry gives a reference id, an expected full type name and a field map. The target
        // must match that type exactly and come from the same assembly as ObruchnikRuntimeData. A
        // mismatch aborts the restore, and entries processed before it stay applied.
        foreach (var owner in (JArray)context.data["objects"])
        {
            var target = context.Resolve((string)owner["id"]);
            if (target == null || target.GetType().FullName != (string)owner["type"] || target.GetType().Assembly != typeof(ObruchnikRuntimeData).Assembly)
                throw new InvalidDataException("Obruchnik owned data target differs: " + owner["type"]);
            context.Fields(target, owner["fields"]);
        }
    }
    private UnityEngine.Object Resolve(string id)
    {
        if (cache.TryGetValue(id, out var cached)) return cached;
        var metadata = data["refs"][id];
        // Ids absent from refs resolve to null and are not cached.
        if (metadata == null) return null;
        UnityEngine.Object value;
        if ((string)metadata["kind"] == "asset") value = bundle.LoadAsset((string)metadata["key"]);
        else
        {
            var transform = root.transform;
            // Each path step is a child index walked from the root, so path [2,0] is the first
            // child of the root's third child.
            foreach (var step in (JArray)metadata["path"]) transform = transform.GetChild((int)step);
            var type = (string)metadata["type"];
            // Unless a GameObject is wanted, ordinal picks among components whose full type name
            // matches exactly: ordinal 1 is the second match, and a too-large ordinal gives null.
            value = type == "UnityEngine.GameObject" ? transform.gameObject : transform.GetComponents<Component>().Where(c => c && c.GetType().FullName == type).ElementAtOrDefault((int)metadata["ordinal"]);
        }
        cache[id] = value;
        return value;
    }
    private void Fields(object target, JToken data)
    {
        foreach (var field in (JObject)data)
        {
            // Public and non-public instance fields are matched by name, and unknown names and
            // readonly fields are skipped silently.
            var info = target.GetType().GetField(field.Key, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (info == null || info.IsInitOnly) continue;
            // The current value is passed so an unresolvable reference can keep it, and any
            // failure is rethrown naming the owner type, the field and the field type.
            try { info.SetValue(target, Value(info.FieldType, field.Value, info.GetValue(target))); }
            catch (Exception exception) { throw new Exception("Obruchnik data field " + target.GetType().Name + "." + info.Name + " " + info.FieldType.FullName, exception); }
        }
    }
    private object Value(Type type, JToken token, object existing)
    {
        if (token.Type == JTokenType.Null) return null;
        if (typeof(UnityEngine.Object).IsAssignableFrom(type))
        {
            var file = (int?)token["m_FileID"] ?? 0;
            var path = (long?)token["m_PathID"] ?? 0;
            // A path id of 0 clears the reference, and a non-zero file id keeps the existing
            // value. Otherwise the path id text is the refs key, so {m_FileID:0,m_PathID:42}
            // resolves entry "42" and falls back to the existing value if that gives null.
            return path == 0 ? null : file != 0 ? existing : (object)Resolve(path.ToString()) ?? existing;
        }
        if (type.IsEnum) return Enum.ToObject(type, (int)token);
        if (type.IsPrimitive || type == typeof(string) || type == typeof(decimal)) return token.ToObject(type);
        if (type == typeof(LayerMask)) return (LayerMask)(int)token["m_Bits"];
        if (type == typeof(Matrix4x4))
        {
            var value = new Matrix4x4();
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++) value[row, column] = (float)token["e" + row + column];
            return value;
        }
        if (type.IsArray)
        {
            var source = (JArray)token;
            var element = type.GetElementType();
            var array = Array.CreateInstance(element, source.Count);
            // Elements get no existing value, so an unresolvable reference inside an array or list
            // becomes null.
            for (int i = 0; i < source.Count; i++) array.SetValue(Value(element, source[i], null), i);
            return array;
        }
        if (typeof(System.Collections.IList).IsAssignableFrom(type))
        {
            var list = (System.Collections.IList)Activator.CreateInstance(type);
            // The type needs a parameterless constructor, and its first generic argument is taken
            // as the element type.
            var element = type.GetGenericArguments()[0];
            foreach (var item in (JArray)token) list.Add(Value(element, item, null));
            return list;
        }
        // Any other type is built fresh and filled recursively from the token's properties, so the
        // existing value is discarded.
        var result = Activator.CreateInstance(type);
        Fields(result, token);
        return result;
    }
}

/// <summary>Adapt the four authoritative Esper TRACTOR legs to the Bone Spider's four longer legs without changing any simulation.</summary>
public sealed class ObruchnikSpiderLegRetarget
{
    public const string BodyBone = "B01_Body_LoweringFrame";
    private readonly Leg[] legs;
    public static string JointName(int rib, int joint) => $"V3.Leg.{rib}.{joint}";
    public static string HipName(int rib) => $"V3.Leg.{rib}.Hip";
    private ObruchnikSpiderLegRetarget(Leg[] legs) { this.legs = legs; }

    /// <summary>
    /// Returns null when the first joint bone is absent, leaving other skins untouched. Once it is
    /// present, a missing body or hip, or a missing or duplicated joint name, throws.
    /// </summary>
    public static ObruchnikSpiderLegRetarget Bind(SkinnedMeshRenderer skin)
    {
        var bones = skin.bones;
        var first = JointName(1, 0);
        if (!bones.Any(bone => bone && bone.name == first)) return null;
        var body = bones.Single(bone => bone && bone.name == BodyBone);
        var legs = Enumerable.Range(1, 4).Select(rib =>
        {
            var hip = body.Find(HipName(rib));
            if (!hip) throw new InvalidOperationException("Missing Bone Spider hip " + rib);
            var joints = Enumerable.Range(0, 4).Select(index =>
                bones.Single(bone => bone && bone.name == JointName(rib, index))).ToArray();
            return new Leg(hip, joints);
        }).ToArray();
        return new ObruchnikSpiderLegRetarget(legs);
    }

    public void Apply() { foreach (var leg in legs) leg.Apply(); }
    /// <summary>
    /// Worst gap per component over all legs. x measures the seams between link endpoints carried
    /// by each parent's current pose, and y measures them using the posed proxies.
    /// </summary>
    public Vector2 MeasureSeams()
    {
        var worst = Vector2.zero;
        foreach (var leg in legs) worst = Vector2.Max(worst, leg.MeasureSeams());
        return worst;
    }

    /// <summary>
    /// Swings the reference's forward onto direction, then LookRotation with the swung up vector
    /// removes roll drift, and direction must be non-zero.
    /// </summary>
    public static Quaternion Aim(Quaternion reference, Vector3 direction)
    {
        var axis = reference * Vector3.forward;
        var aligned = Quaternion.FromToRotation(axis, direction) * reference;
        return Quaternion.LookRotation(direction, aligned * Vector3.up);
    }

    private sealed class Leg
    {
        private readonly Transform hip, ankle;
        private readonly Link upper, middle, lower;
        public Leg(Transform hip, Transform[] joints)
        {
            this.hip = hip; ankle = joints[3];
            upper = new Link(joints[0], joints[1].position);
            middle = new Link(joints[1], joints[2].position);
            lower = new Link(joints[2], ankle.position);
        }
        public void Apply()
        {
            // Each inner joint sits halfway between the two adjoining links' rest endpoints, so
            // ends at (0,1,0) and (0,1.2,0) give a knee at (0,1.1,0) shared by both links.
            var knee = (upper.Far + middle.Near) * 0.5f;
            var tarsus = (middle.Far + lower.Near) * 0.5f;
            upper.Align(hip.position, knee);
            middle.Align(knee, tarsus);
            lower.Align(tarsus, ankle.position);
        }
        public Vector2 MeasureSeams() => new(
            Mathf.Max(Vector3.Distance(upper.Near, hip.position), Vector3.Distance(upper.Far, middle.Near),
                Vector3.Distance(middle.Far, lower.Near), Vector3.Distance(lower.Far, ankle.position)),
            Mathf.Max(Vector3.Distance(upper.Proxy.position, hip.position),
                Vector3.Distance(upper.PosedEnd, middle.Proxy.position), Vector3.Distance(middle.PosedEnd, lower.Proxy.position),
                Vector3.Distance(lower.PosedEnd, ankle.position)));
    }
    /// <summary>
    /// Wraps one proxy bone whose parent is the driving bone. Rest position, far end and rotation
    /// are stored in the parent's space, and the length along the proxy's forward axis is stored
    /// too.
    /// </summary>
    private sealed class Link
    {
        public readonly Transform Proxy;
        private readonly Transform driver;
        private readonly Vector3 near, far;
        private readonly Quaternion restRotation;
        private readonly float length;
        public Link(Transform proxy, Vector3 end)
        {
            Proxy = proxy; driver = proxy.parent; near = proxy.localPosition;
            far = driver.InverseTransformPoint(end); restRotation = proxy.localRotation;
            length = proxy.InverseTransformPoint(end).z;
        }
        public Vector3 Near => driver.TransformPoint(near); public Vector3 Far => driver.TransformPoint(far);
        public Vector3 PosedEnd => Proxy.TransformPoint(Vector3.forward * length);
        public void Align(Vector3 start, Vector3 end)
        {
            var localStart = driver.InverseTransformPoint(start);
            var localEnd = driver.InverseTransformPoint(end);
            var delta = localEnd - localStart;
            Proxy.localPosition = localStart;
            // Spans with a squared length at or below 1e-8 keep the rest rotation, since no
            // direction can be taken from them.
            Proxy.localRotation = delta.sqrMagnitude > 1e-8f ? Aim(restRotation, delta) : restRotation;
            // Z scale stretches the rest length to the new span with a floor of 0.0001, so rest
            // 0.5 spanning 0.6 gives 1.2.
            Proxy.localScale = new Vector3(1f, 1f, Mathf.Max(0.0001f, delta.magnitude / length));
        }
    }
}

/// <summary>Installs after the render atlas's material-preserving bind to move only the Bone Spider's leg presentation.</summary>
[DefaultExecutionOrder(1000)]
public sealed class ObruchnikSpiderLegPresentation : MonoBehaviour
{
    private ObruchnikSpiderLegRetarget retarget;
    public static void Attach(SkinnedMeshRenderer skin)
    {
        var retarget = ObruchnikSpiderLegRetarget.Bind(skin);
        if (retarget != null) skin.gameObject.AddComponent<ObruchnikSpiderLegPresentation>().retarget = retarget;
    }
    /// <summary>
    /// Execution order 1000 runs this after default-order scripts have posed the joints this frame.
    /// </summary>
    private void LateUpdate() => retarget?.Apply();
    /// <summary>
    /// Applies before measuring so the sample reflects the current pose.
    /// </summary>
    public Vector2 SampleSeams() { retarget.Apply(); return retarget.MeasureSeams(); }
}

/// <summary>Frame-lived walking-surface list.</summary>
internal sealed partial class ObruchnikStaticWorldIndex
{
    internal readonly ObruchnikWorldFrame Frame;
    private readonly Obruchnik.Technical.ObruchnikTerrainSkinGuard skin;
    private readonly Rigidbody own;
    private readonly Collider[] colliders;
    private readonly Bounds[] bounds;
    /// <summary>
    /// Each collider starts with identical previous and current values and swept bounds covering
    /// only its present pose.
    /// </summary>
    internal readonly Dictionary<Collider, ObruchnikMotionGuard.WorldMotion> World = new();
    private readonly Dictionary<Collider, int> layers = new();
    public ObruchnikStaticWorldIndex(Obruchnik.Technical.ObruchnikTerrainSkinGuard skin, Rigidbody own, ObruchnikWorldFrame frame) {
        this.skin = skin; this.own = own; Frame = frame; colliders = new Collider[frame.Entries.Count]; bounds = new Bounds[colliders.Length];
        int count = 0;
        foreach (var entry in frame.Entries) {
            var collider = entry.Key;
            var value = entry.Value;
            World.Add(collider, new ObruchnikMotionGuard.WorldMotion(collider, value, value, ObruchnikMotionGuard.SweptBounds(value.Bounds, value.Bounds, value.Pose, value.Pose)));
            layers.Add(collider, collider.gameObject.layer); colliders[count] = collider; bounds[count++] = value.Bounds;
        }
    }
    /// <summary>
    /// Walkable means enabled, solid, active, outside the own rigidbody and skin hierarchy, and
    /// either on a terrain-mask layer or a player collider.
    /// </summary>
    internal bool Relevant(Collider c) => c && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && c.attachedRigidbody != own && !c.transform.IsChildOf(skin.transform) && ((skin.terrainMask.value & 1 << c.gameObject.layer) != 0 || ObruchnikDamageBoundary.Player(c));
    internal bool PrepareRegion(Bounds region, out int mask) {
        mask = 0;
        // Ors together the layer bits, captured at construction, of colliders whose bounds meet
        // region, so layers 0 and 9 give 0x201. Returns false at the first collider that fails
        // Fresh, with mask left partial.
        for (int i = 0; i < colliders.Length; i++) if (bounds[i].Intersects(region)) { var c = colliders[i]; if (!Fresh(World[c])) return false; mask |= 1 << layers[c]; }
        return true;
    }
}

public sealed class ObruchnikStepContactRelay : MonoBehaviour
{
    public ObruchnikNavigationAdapter navigation;
    /// <summary>
    /// Both enter and stay contacts are forwarded, but only while the adapter exists and is active
    /// and enabled.
    /// </summary>
    private void OnCollisionEnter(Collision collision) { if (navigation && navigation.isActiveAndEnabled) navigation.ObserveTerrainCollision(collision); }
    private void OnCollisionStay(Collision collision) { if (navigation && navigation.isActiveAndEnabled) navigation.ObserveTerrainCollision(collision); }
}

/// <summary>Shared host/client local-player mind identity. MonoBehaviour types stay out of pure decision tests.</summary>
public static class ObruchnikTargetIdentity
{
    /// <summary>
    /// Singleplayer is always mind 1. In multiplayer (true, 1001) gives 1001, while a view id of 0
    /// or below gives 0.
    /// </summary>
    public static int MindId(bool multiplayer, int nativeViewId) => multiplayer ? nativeViewId > 0 ? nativeViewId : 0 : 1;
}
