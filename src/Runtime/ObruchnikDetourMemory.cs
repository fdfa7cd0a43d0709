/*
 * Keeps a ring of the last 32 detour attempts, each counted for 12 seconds. It refuses a new
 * detour that ends near a recent attempt's end, or that starts near a failed attempt's origin and
 * heads in much the same direction. Remember overwrites the oldest slot once the ring has wrapped.
 */
using System;
using UnityEngine;

namespace Obruchnik.Runtime {
    internal sealed class ObruchnikDetourMemory {
        private readonly Attempt[] attempts = new Attempt[32];
        private int next;

        internal void Reset() {
            Array.Clear(attempts, 0, attempts.Length);
            next = 0;
        }

        internal void Remember(double now, AiPoint origin, AiPoint end, bool failed) {
            attempts[next] = new Attempt {
                origin = origin,
                end = end,
                until = now + 12d,
                failed = failed
            };
            next = (next + 1) % attempts.Length;
        }

        internal bool Allows(double now, AiPoint origin, AiPoint end) {
            foreach (Attempt attempt in attempts) {
                // Cleared slots have an until of 0, so they are skipped for any time at or after
                // 0.
                if (now >= attempt.until) {
                    continue;
                }
                // Ends within 0.2 units horizontally of any live attempt are refused, whether it
                // failed or not.
                if (AiPoint.HorizontalSquared(end, attempt.end) < 0.04f) {
                    return false;
                }
                if (attempt.failed && AiPoint.HorizontalSquared(origin, attempt.origin) <= 0.16f) {
                    float nx = end.x - origin.x;
                    float nz = end.z - origin.z;
                    float ox = attempt.end.x - attempt.origin.x;
                    float oz = attempt.end.z - attempt.origin.z;
                    float dot = nx * ox + nz * oz;
                    // From origins within 0.4 units, refuses directions within about 30 degrees.
                    // dot > 0 and dot² > 0.75·|n|²·|o|² mean the cosine exceeds √0.75 ≈ 0.866.
                    if (dot > 0f && dot * dot > 0.75f * (nx * nx + nz * nz) * (ox * ox + oz * oz)) {
                        return false;
                    }
                }
            }
            return true;
        }

        private struct Attempt {
            internal AiPoint origin;
            internal AiPoint end;
            internal double until;
            internal bool failed;
        }
    }
}
