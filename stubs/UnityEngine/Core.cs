// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform, Behaviour,
// MonoBehaviour, ScriptableObject, Time, Debug, Application and the engine's frame loop (Frames.Tick).
// Destroy acts at once (the engine waits for the end of the frame); messages are found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        int id = ++lastId;
        internal bool destroyed;
        string ownName;
        public virtual string name { get => ownName; set => ownName = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && destroyed;
        public override int GetHashCode() => id;
        static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        internal static readonly List<Component> Live = [];
        /// <summary>
        /// Only components are searched, so asking for GameObject or ScriptableObject types gives
        /// an empty array, whereas Unity's FindObjectsOfType also finds loaded objects of those
        /// types.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => Live.Where(c => c.gameObject.activeInHierarchy).OfType<T>().ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => FindObjectsOfType<T>();

        public static void Destroy(Object obj) { if (obj is GameObject g) g.Kill(); else if (obj is Component c) c.Kill(); else if (obj is not null) obj.destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is not GameObject && original is not Component) { var copy = (T)original.MemberwiseClone(); copy.id = ++lastId; copy.name = original.name + "(Clone)"; return copy; }
            var source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = Clone(source, parent, map);
            clone.name = source.name + "(Clone)";
            // Only fields whose type is an Object are pointed at the copies; a reference held in
            // an array or list still leads to the original, while Unity remaps those as well.
            foreach (var pair in map) if (pair.Value is Component c and not Transform)
                for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object r && map.TryGetValue(r, out var m)) f.SetValue(c, m);
            foreach (var b in clone.GetComponentsInChildren<MonoBehaviour>(true)) GameObject.Attached(b);
            return (T)map[original];
        }
        static GameObject Clone(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(source.name) { layer = source.layer, tag = source.tag, hideFlags = source.hideFlags };
            g.activeSelf = source.activeSelf;
            Transform from = source.transform, to = g.transform;
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            if (parent) to.SetParent(parent, false);
            map[source] = g; map[from] = to;
            foreach (var c in source.components) if (c is not Transform)
            {
                // Copies every field, private and non-serialized ones included, while Unity's
                // Instantiate copies only serialized fields and does not carry the rest over.
                var copy = (Component)c.MemberwiseClone(); copy.id = ++lastId; copy.gameObject = g; copy.awoken = copy.started = false;
                g.components.Add(copy); Live.Add(copy); map[c] = copy;
            }
            foreach (var child in from.children) Clone(child.gameObject, to, map);
            return g;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = [];
        public Transform transform { get; }
        public bool activeSelf { get; internal set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";

        public GameObject(string name = "New Game Object") { this.name = name; transform = new Transform { gameObject = this }; components.Add(transform); Live.Add(transform); }
        public void SetActive(bool value) { if (value != activeSelf) Activity(this, () => activeSelf = value); }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true); c.gameObject = this; components.Add(c); Live.Add(c);
            if (c is MonoBehaviour b) Attached(b);
            return c;
        }
        internal static void Attached(MonoBehaviour b)
        {
            if (!b.gameObject.activeInHierarchy) return;
            b.awoken = true; b.Send("Awake");
            if (b.isActiveAndEnabled) b.Send("OnEnable");
        }
        // Runs a change of activity (SetActive, SetParent), then Awake/OnEnable/OnDisable for the behaviours it turned on or off.
        internal static void Activity(GameObject root, Action change)
        {
            var before = root.GetComponentsInChildren<MonoBehaviour>(true).Where(b => b.isActiveAndEnabled).ToHashSet();
            change();
            foreach (var b in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                bool now = b.isActiveAndEnabled;
                if (before.Contains(b) && !now) b.Send("OnDisable");
                else if (!before.Contains(b) && b.gameObject.activeInHierarchy) { if (!b.awoken) { b.awoken = true; b.Send("Awake"); } if (now) b.Send("OnEnable"); }
            }
        }
        internal void Kill()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components.ToArray()) if (c is not Transform) c.Kill();
            destroyed = transform.destroyed = true; Live.Remove(transform);
            transform.parent?.children.Remove(transform);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        IEnumerable<GameObject> Below(bool includeInactive) =>
            !includeInactive && !activeInHierarchy ? [] : transform.children.SelectMany(c => c.gameObject.Below(includeInactive)).Prepend(this);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Below(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var g = this; g is not null; g = g.transform.parent?.gameObject)
                if ((includeInactive || g.activeInHierarchy) && g.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        internal bool awoken, started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public bool CompareTag(string t) => gameObject.tag == t;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        internal void Kill()
        {
            if (destroyed || this is Transform) return;
            if (this is MonoBehaviour b) { if (b.isActiveAndEnabled) b.Send("OnDisable"); if (awoken) b.Send("OnDestroy"); }
            destroyed = true; gameObject.components.Remove(this); Live.Remove(this);
        }

        static readonly Dictionary<(Type, string), MethodInfo> messages = [];
        // Calls the most-derived parameterless method of that name; an exception is logged and the caller goes on.
        internal void Send(string message)
        {
            var type = GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, this); }
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> children = [];
        Transform parentTransform;
        internal Transform() { }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 position
        {
            get => parent is null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent is null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 lossyScale => parent is null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Matrix4x4 localToWorldMatrix => parent is null ? Matrix4x4.TRS(localPosition, localRotation, localScale) : parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, localRotation, localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation) { this.localPosition = localPosition; this.localRotation = localRotation; }

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public Transform GetChild(int index) => children[index];
        public System.Collections.IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform ancestor) => this == ancestor || parent is not null && parent.IsChildOf(ancestor);
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/')) if ((found = found.children.FirstOrDefault(c => c.name == part)) is null) return null;
            return found;
        }
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            GameObject.Activity(gameObject, () =>
            {
                parentTransform?.children.Remove(this);
                parentTransform = newParent;
                newParent?.children.Add(this);
                if (!worldPositionStays) return;
                rotation = r; position = p;
                localScale = parent is null ? s : Vector3.Scale(s, new Vector3(1 / parent.lossyScale.x, 1 / parent.lossyScale.y, 1 / parent.lossyScale.z));
            });
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (value == on) return;
                bool was = isActiveAndEnabled; on = value;
                if (this is not MonoBehaviour || !gameObject.activeInHierarchy) return;
                if (!awoken) { awoken = true; Send("Awake"); }
                if (was != isActiveAndEnabled) Send(value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => on && !destroyed && gameObject.activeInHierarchy;
    }
    public class MonoBehaviour : Behaviour { }
    public class ScriptableObject : Object { }

    // The frame loop: each tick is one fixed step. Start runs once, then FixedUpdate, Update and LateUpdate.
    public static class Frames
    {
        public static void Tick(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.Advance();
                var running = Object.Live.OfType<MonoBehaviour>().OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0).ToList();
                foreach (var b in running) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Send("Start"); }
                foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                    foreach (var b in running) if (b.started && b.isActiveAndEnabled) b.Send(message);
            }
        }
    }

    public static class Time
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        public static float fixedDeltaTime = .02f;
        public static double timeAsDouble { get; private set; }
        public static double fixedTimeAsDouble { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float time => (float)timeAsDouble;
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double realtimeSinceStartupAsDouble => clock.Elapsed.TotalSeconds;
        internal static void Advance()
        {
            // Every frame lasts exactly fixedDeltaTime for scaled and unscaled time alike, with no
            // time scale; Unity's deltaTime follows the real time between frames, scaled by
            // Time.timeScale.
            frameCount++; unscaledDeltaTime = deltaTime = fixedDeltaTime;
            unscaledTimeAsDouble += unscaledDeltaTime; timeAsDouble += deltaTime; fixedTimeAsDouble += deltaTime;
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogException(Exception exception, Object context = null) => Console.WriteLine("Exception: " + exception);
    }
    /// <summary>
    /// A fixed value that callers may assign; Unity's Application.version is read-only and gives
    /// the version set in the player settings.
    /// </summary>
    public static class Application { public static string version = "0.0.0"; }
    public enum HideFlags { None, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None }

    // Holds named objects in memory; a bundle counts as loaded from its creation until Unload.
    public class AssetBundle : Object
    {
        static readonly List<AssetBundle> loaded = [];
        public readonly Dictionary<string, Object> assets = [];
        public AssetBundle(string name) { this.name = name; loaded.Add(this); }
        public static AssetBundle[] GetAllLoadedAssetBundles() => loaded.ToArray();
        public T LoadAsset<T>(string name) where T : Object => assets.TryGetValue(name, out var asset) ? asset as T : null;
        /// <summary>
        /// The argument is ignored and no asset is destroyed; in Unity, true also destroys every
        /// object loaded from the bundle.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => loaded.Remove(this);
    }
    public class DefaultExecutionOrderAttribute : System.Attribute { public DefaultExecutionOrderAttribute(int order) { this.order = order; } public int order; }
    public class CreateAssetMenuAttribute : System.Attribute { public string fileName; public string menuName; }
    public class ContextMenuAttribute : System.Attribute { public ContextMenuAttribute(string name) { } }
    public class RangeAttribute : System.Attribute { public RangeAttribute(float min, float max) { } }
}
namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        readonly List<UnityAction> calls = [];
        public void AddListener(UnityAction call) => calls.Add(call);
        public void RemoveListener(UnityAction call) => calls.Remove(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }
}
namespace UnityEngine.Playables { public struct PlayableGraph { } }
namespace UnityEngine.SceneManagement { public static class SceneManager { } }
namespace Unity.Profiling
{
    public struct ProfilerMarker
    {
        public ProfilerMarker(string name) { }
        /// <summary>
        /// Returns a scope that records nothing, whereas in Unity the scope times a profiler sample
        /// until it is disposed.
        /// </summary>
        public AutoScope Auto() => default;
        public struct AutoScope : System.IDisposable { public void Dispose() { } }
    }
}
