/*
 * Holds a rigid pose (world position, rotation and scale) that can be read from a collider's
 * transform and blended between two poses by a fraction t. Also defines an immutable sweep result
 * record with kind, fraction, point, query count and an optional reason-plus-interval block.
 */
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace Obruchnik.Runtime
{
    /// <summary>
    /// Where the sweep is: pose(t) blends position and scale linearly and rotation spherically.
    /// </summary>
    public readonly struct ObruchnikRigidPose
    {
        public readonly Vector3 Position;
        public readonly Vector3 Scale;
        public readonly Quaternion Rotation;

        public ObruchnikRigidPose(Vector3 position, Quaternion rotation, Vector3 scale)
        {
            Position = position;
            Rotation = rotation;
            Scale = scale;
        }

        public static ObruchnikRigidPose Capture(Collider c)
        {
            // Uses lossyScale, so any parent scaling is folded into the captured world scale.
            return new ObruchnikRigidPose(c.transform.position, c.transform.rotation, c.transform.lossyScale);
        }

        /// <summary>
        /// Unity's Lerp and Slerp clamp t to [0,1]; for example, t = 0.25 puts Position a quarter
        /// of the way from a to b.
        /// </summary>
        public static ObruchnikRigidPose Between(ObruchnikRigidPose a, ObruchnikRigidPose b, float t)
        {
            return new ObruchnikRigidPose(
                Vector3.Lerp(a.Position, b.Position, t),
                Quaternion.Slerp(a.Rotation, b.Rotation, t),
                Vector3.Lerp(a.Scale, b.Scale, t));
        }
    }

    public readonly struct ObruchnikSweepResult
    {
        public readonly ObruchnikSweepKind Kind;
        public readonly float Fraction;
        public readonly Vector3 Point;
        public readonly int Queries;
        public readonly string UncertainReason;
        public readonly float IntervalFrom;
        public readonly float IntervalTo;
        public readonly int IntervalDepth;
        /// <summary>
        /// This shorter form leaves UncertainReason null and the interval fields at 0f, 0f and
        /// depth 0.
        /// </summary>
        internal ObruchnikSweepResult(ObruchnikSweepKind kind, float fraction, Vector3 point, int queries)
            : this(kind, fraction, point, queries, null, 0f, 0f, 0)
        {
        }

        /// <summary>
        /// Only this constructor can fill in an uncertainty reason and its interval bounds and
        /// depth.
        /// </summary>
        internal ObruchnikSweepResult(
            ObruchnikSweepKind kind,
            float fraction,
            Vector3 point,
            int queries,
            string uncertainReason,
            float intervalFrom,
            float intervalTo,
            int intervalDepth)
        {
            Kind = kind;
            Fraction = fraction;
            Point = point;
            Queries = queries;
            UncertainReason = uncertainReason;
            IntervalFrom = intervalFrom;
            IntervalTo = intervalTo;
            IntervalDepth = intervalDepth;
        }
    }
}
