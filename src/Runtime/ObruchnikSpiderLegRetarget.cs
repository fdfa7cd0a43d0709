/*
 * Rebuilds four spider legs on a skinned mesh so each leg segment spans between its neighbours'
 * joint caps. Bind finds the body, hips and joints by name. Each Leg turns its first three joints
 * into Links that remember rest geometry in their parent's space, and Apply re-aims and stretches
 * every link from that geometry.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Obruchnik.Runtime;

public sealed class ObruchnikSpiderLegRetarget
{
    public const string BodyBone = "B01_Body_LoweringFrame";
    public static string JointName(int rib, int joint) => $"V3.Leg.{rib}.{joint}";
    public static string HipName(int rib) => $"V3.Leg.{rib}.Hip";

    private readonly Leg[] legs;
    private ObruchnikSpiderLegRetarget(Leg[] legs) => this.legs = legs;

    public static ObruchnikSpiderLegRetarget Bind(SkinnedMeshRenderer skin)
    {
        var bones = skin.bones;
        // A skin lacking leg 1's first joint yields null. Otherwise the body bone and every joint
        // must appear exactly once among the skin bones, or Single throws.
        if (!bones.Any(bone => bone && bone.name == JointName(1, 0))) return null;
        var body = bones.Single(bone => bone && bone.name == BodyBone);
        return new ObruchnikSpiderLegRetarget(Enumerable.Range(1, 4).Select(rib =>
        {
            // Each hip is looked up as a direct child of the body bone, not among the skin bones.
            var hip = body.Find(HipName(rib)) ?? throw new InvalidOperationException("Missing Bone Spider hip " + rib);
            var joints = Enumerable.Range(0, 4).Select(index =>
                bones.Single(bone => bone && bone.name == JointName(rib, index))).ToArray();
            return new Leg(hip, joints);
        }).ToArray());
    }

    public void Apply() { foreach (var leg in legs) leg.Apply(); }
    public Vector2 MeasureSeams()
    {
        var measured = Vector2.zero;
        foreach (var leg in legs) measured = Vector2.Max(measured, leg.MeasureSeams());
        return measured;
    }

    public static Quaternion Aim(Quaternion reference, Vector3 direction)
    {
        // Turns the reference by the smallest rotation that brings its forward onto the direction,
        // then uses that turned up vector, so the reference's roll is kept.
        var twist = Quaternion.FromToRotation(reference * Vector3.forward, direction) * reference;
        return Quaternion.LookRotation(direction, twist * Vector3.up);
    }

    private sealed class Leg
    {
        private readonly Transform hip, ankle;
        private readonly Link upper, middle, lower;

        public Leg(Transform hip, Transform[] joints)
        {
            this.hip = hip;
            ankle = joints[3];
            upper = new Link(joints[0], joints[1].position);
            middle = new Link(joints[1], joints[2].position);
            lower = new Link(joints[2], ankle.position);
        }

        public void Apply()
        {
            // Drive the original joint cap by the measured bind geometry.
            var kneeNear = (upper.Far + middle.Near) * .5f;
            var ankleNear = (middle.Far + lower.Near) * .5f;
            upper.Align(hip.position, kneeNear);
            middle.Align(kneeNear, ankleNear);
            lower.Align(ankleNear, ankle.position);
        }

        public Vector2 MeasureSeams()
        {
            // Bind gaps compare the remembered link ends with their neighbours. Posed gaps compare
            // the proxies' actual starts and stretched ends.
            var bind = Mathf.Max(Vector3.Distance(upper.Near, hip.position),
                Vector3.Distance(upper.Far, middle.Near),
                Vector3.Distance(middle.Far, lower.Near),
                Vector3.Distance(lower.Far, ankle.position));
            var posed = Mathf.Max(Vector3.Distance(upper.Proxy.position, hip.position),
                Vector3.Distance(upper.PosedEnd, middle.Proxy.position),
                Vector3.Distance(middle.PosedEnd, lower.Proxy.position),
                Vector3.Distance(lower.PosedEnd, ankle.position));
            return new Vector2(bind, posed);
        }
    }

    private sealed class Link
    {
        public readonly Transform Proxy;
        private readonly Transform driver;
        private readonly Vector3 near, far;
        private readonly Quaternion restRotation;
        private readonly float length;

        public Link(Transform proxy, Vector3 end)
        {
            Proxy = proxy;
            driver = proxy.parent;
            near = proxy.localPosition;
            // Both ends are kept in the parent's space, so Near and Far follow the parent as it
            // animates.
            far = driver.InverseTransformPoint(end);
            restRotation = proxy.localRotation;
            // Length is measured along the proxy's local z axis, and Align divides by it.
            length = proxy.InverseTransformPoint(end).z;
        }

        public Vector3 Near => driver.TransformPoint(near);
        public Vector3 Far => driver.TransformPoint(far);
        public Vector3 PosedEnd => Proxy.TransformPoint(Vector3.forward * length);

        public void Align(Vector3 start, Vector3 end)
        {
            var localStart = driver.InverseTransformPoint(start);
            var vector = driver.InverseTransformPoint(end) - localStart;
            Proxy.localPosition = localStart;
            // A span shorter than 1e-4 has no usable direction, so the rest rotation is kept.
            Proxy.localRotation = vector.sqrMagnitude > 1e-8f
                ? Aim(restRotation, vector)
                : restRotation;
            // Only z stretches. A rest length of 0.5 spanning 0.6 gives scale 1.2, and the scale
            // is floored at 0.0001.
            Proxy.localScale = new Vector3(1f, 1f, Mathf.Max(.0001f, vector.magnitude / length));
        }
    }
}
