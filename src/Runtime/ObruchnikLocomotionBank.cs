/*
 * Holds authored locomotion as sampled tracks. Each Motion keeps parallel per-sample arrays
 * (times, distances, yaws, contacts, feet). Times and distances must be ascending for the binary
 * searches to work. A time or a travelled distance maps to a sample index or to an interpolated
 * value.
 */
using System;
using UnityEngine;

namespace Obruchnik.Runtime
{
    [CreateAssetMenu(menuName = "Obruchnik/Authored locomotion")]
    public sealed class ObruchnikLocomotionBank : ScriptableObject
    {
        [Serializable]
        public sealed class Motion
        {
            public string name;
            public AnimationClip clip;
            public float duration;
            public float speed;
            public float cycleDistance;
            public bool loop;
            public float[] times;
            public float[] distances;
            public float[] yaws;
            public int[] contacts;
            public Vector3[] feet;
            /// <summary>
            /// Returns the sample at or before the clamped time. On a miss BinarySearch returns the
            /// complement of the insertion point, so ~i - 1 is the preceding sample, floored at 0.
            /// </summary>
            public int Frame(float time)
            {
                var i = Array.BinarySearch(times, Mathf.Clamp(time, 0, duration));
                return i >= 0 ? i : Mathf.Max(0, ~i - 1);
            }
            public float TimeAtDistance(float distance)
            {
                var i = Array.BinarySearch(distances, distance);
                if (i >= 0) return times[i];
                i = ~i;
                if (i == 0) return times[0];
                if (i >= times.Length) return duration;
                // Linear blend between neighbouring samples. For example, distances 1 and 3 at
                // times 0.2 and 0.4 give time 0.3 for distance 2.
                return Mathf.Lerp(times[i - 1], times[i],
                    Mathf.InverseLerp(distances[i - 1], distances[i], distance));
            }
            public float Yaw(float time)
            {
                var i = Frame(time);
                return i + 1 >= times.Length ? yaws[i] :
                    Mathf.Lerp(yaws[i], yaws[i + 1], Mathf.InverseLerp(times[i], times[i + 1], time));
            }
        }
        public Motion walk;
        public Motion chase;
        public Motion walkStart;
        public Motion chaseStart;
        public Motion[] turns;
    }
}
