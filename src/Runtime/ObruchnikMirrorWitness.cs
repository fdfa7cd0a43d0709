/*
 * Immutable value types for rigid sweeps: a pose of position, rotation and world scale that can be
 * captured from a collider and interpolated, and a sweep outcome holding kind, fraction, point and
 * query count.
 */
using BepInEx.Logging;
using Obruchnik.Math;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime
{
    public readonly struct ObruchnikRigidPose
    {
        public readonly Vector3 Position, Scale; public readonly Quaternion Rotation;
        public ObruchnikRigidPose(Vector3 position, Quaternion rotation, Vector3 scale)
        { Position = position; Rotation = rotation; Scale = scale; }
        /// <summary>
        /// lossyScale gives the collider's world scale, not its local scale.
        /// </summary>
        public static ObruchnikRigidPose Capture(Collider c)
        { return new ObruchnikRigidPose(c.transform.position, c.transform.rotation, c.transform.lossyScale); }
        /// <summary>
        /// Vector3.Lerp and Quaternion.Slerp clamp t to 0..1, so t outside that range returns an
        /// endpoint.
        /// </summary>
        public static ObruchnikRigidPose Between(ObruchnikRigidPose a, ObruchnikRigidPose b, float t)
        {
            return new ObruchnikRigidPose(Vector3.Lerp(a.Position, b.Position, t),
                Quaternion.Slerp(a.Rotation, b.Rotation, t), Vector3.Lerp(a.Scale, b.Scale, t));
        }
    }

    public readonly struct ObruchnikSweepResult
    {
        public readonly ObruchnikSweepKind Kind; public readonly float Fraction; public readonly Vector3 Point; public readonly int Queries;
        internal ObruchnikSweepResult(ObruchnikSweepKind kind, float fraction, Vector3 point, int queries)
        { Kind = kind; Fraction = fraction; Point = point; Queries = queries; }
    }
}
