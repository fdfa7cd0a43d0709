// Stand-in for UnityEngine's rendering, audio and animation components: they hold the values the
// plug-in sets and reads; nothing is drawn or played.
// Animation clips hold the Transform curves their content gives them and write those when sampled.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Dictionary<string, object> properties = [];
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.values = new(this.properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => this.properties = new(properties.values);
    }
    public class SkinnedMeshRenderer : Renderer { public Transform[] bones { get; set; } = []; }
    public class TrailRenderer : Renderer { public bool emitting { get; set; } = true; public void Clear() { } }
    public class ParticleSystem : Component
    {
        public void Emit(int count) { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
    }
    public enum ParticleSystemStopBehavior { StopEmitting, StopEmittingAndClear }
    public class Mesh : Object
    {
        Vector3[] points = [];
        int[] indices = [];
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        /// <summary>
        /// Always true here, unlike Unity, where a mesh imported without read/write access reports
        /// false.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => points.Length;
        public Vector3[] vertices { get => (Vector3[])points.Clone(); set => points = (Vector3[])value.Clone(); }
        public int[] triangles { get => (int[])indices.Clone(); set => indices = (int[])value.Clone(); }
        public void RecalculateBounds()
        {
            if (points.Length == 0) { bounds = default; return; }
            var b = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) b.Encapsulate(p);
            bounds = b;
        }
    }
    public class MaterialPropertyBlock
    {
        internal Dictionary<string, object> values = [];
        public void SetFloat(string name, float value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
    }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1;
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public int priority { get; set; } = 128;
        public AudioRolloffMode rolloffMode { get; set; }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }
        public void Play() { }
        public void Stop() { }
    }
    public class AudioClip : Object { }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }
    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool applyRootMotion { get; set; }
        public void Rebind() { }
        public void Update(float deltaTime) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void SetLayerWeight(int layerIndex, float weight) { }
        /// <summary>
        /// Always gives a length of 0, unlike Unity, which reports the current state's length.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => default;
    }
    public struct AnimatorStateInfo { public float length; }
    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { }
    // Sampling writes each curve's value at that time onto the transform at its path below the object.
    public class AnimationClip : Object
    {
        readonly List<(string path, string property, AnimationCurve curve)> curves = [];
        /// <summary>
        /// The type argument is ignored, and sampling writes only localPosition and localRotation
        /// components, unlike Unity, which animates any bound property.
        /// </summary>
        public void SetCurve(string relativePath, System.Type type, string propertyName, AnimationCurve curve) => curves.Add((relativePath, propertyName, curve));
        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var (path, property, curve) in curves)
            {
                var t = path.Length == 0 ? go.transform : go.transform.Find(path);
                if (!t) continue;
                float v = curve.Evaluate(time); Vector3 p = t.localPosition; Quaternion q = t.localRotation;
                switch (property)
                {
                    case "localPosition.x": p.x = v; break; case "localPosition.y": p.y = v; break; case "localPosition.z": p.z = v; break;
                    case "localRotation.x": q.x = v; break; case "localRotation.y": q.y = v; break; case "localRotation.z": q.z = v; break; case "localRotation.w": q.w = v; break;
                }
                t.localPosition = p; t.localRotation = q;
            }
        }
    }
}
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum IndexFormat { UInt16, UInt32 }
}
