/*
 * Decides the creature's high-level intent on each tick from observations. It picks or keeps a
 * chase target, falls back to searching or investigating a noise, and times those out to idle. It
 * also watches progress toward the destination so it can request replans or give up by leaving.
 * Callers feed Noise and Roam between ticks, then read State, Destination and Replan after Tick.
 * Replan is cleared at the start of every Tick, so it is true only for the tick that set it. Reset
 * seeds the clocks and positions the other methods compare against.
 */
using System;
using System.Collections.Generic;

namespace Obruchnik.Runtime
{
    public struct AiPoint
    {
        public float x, y, z;
        public AiPoint(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        /// <summary>
        /// Squared distance spares a square root, since callers compare only against squared
        /// thresholds.
        /// </summary>
        public static float DistanceSquared(AiPoint a, AiPoint b)
        {
            var dx = a.x - b.x;
            var dy = a.y - b.y;
            var dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public sealed class ObruchnikMind
    {
        public MindState State { get; private set; }
        public int Target { get; private set; }
        public AiPoint Destination { get; private set; }
        public bool HasDestination { get; private set; }
        public bool Replan { get; private set; }
        public int Replans { get; private set; }
        /// <summary>
        /// lastSeen is when the target was last seen, and expires ends Search and Investigate.
        /// progressAt and progressPosition mark the time and place where movement was last
        /// recorded.
        /// </summary>
        double lastSeen, expires, progressAt;
        AiPoint progressPosition;
        /// <summary>
        /// Holds the times of recent replans; entries older than 10 seconds are dropped. With three
        /// still queued, the next stall turns the mind to Leave instead of replanning.
        /// </summary>
        readonly Queue<double> retries = new Queue<double>();
        /// <summary>
        /// Rejects NaN and infinite coordinates, so such a position never becomes a destination.
        /// </summary>
        static bool Valid(AiPoint p)
        {
            return !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) &&
                   !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
        }
        public void Reset(double now, AiPoint position)
        {
            State = MindState.Idle; Target = 0; Destination = position;
            HasDestination = Replan = false; Replans = 0;
            lastSeen = now; expires = 0; progressAt = now;
            progressPosition = position;
            retries.Clear();
        }
        /// <summary>
        /// Ignored while dead, suspended, leaving, chasing or searching. Otherwise a new noise
        /// replaces the destination and restarts the 8-second timer, even in the middle of an
        /// investigation.
        /// </summary>
        public void Noise(double now, AiPoint position)
        {
            if (!Valid(position) || State == MindState.Dead || State == MindState.Suspended ||
                State == MindState.Leave || State == MindState.Chase || State == MindState.Search)
                return;
            State = MindState.Investigate; Target = 0; Destination = position;
            HasDestination = true; expires = now + 8d;
            progressAt = now;
        }
        /// <summary>
        /// Takes effect only from Idle.
        /// </summary>
        public void Roam(AiPoint point)
        {
            if (State != MindState.Idle || !Valid(point)) return;
            State = MindState.Roam; Destination = point; HasDestination = true;
        }
        /// <summary>
        /// Leave sticks: Tick returns early in Leave, so only Reset, death or suspension moves the
        /// mind out of it.
        /// </summary>
        public void Leave()
        {
            if (State == MindState.Dead) return;
            State = MindState.Leave; Target = 0; HasDestination = false;
        }
        /// <summary>
        /// Restarts stall timing and forgets earlier replans, so stalls from before the recovery
        /// cannot push the mind toward Leave.
        /// </summary>
        internal void RecoveredFooting(double now, AiPoint position)
        {
            progressAt = now;
            progressPosition = position;
            retries.Clear();
        }
        void Search(double now, AiPoint position)
        {
            State = MindState.Search; Target = 0;
            expires = now + 8d; progressAt = now;
            progressPosition = position;
        }
        /// <summary>
        /// The order of steps matters. Authority, death and suspension come first, so they override
        /// every other state. Then a grab claims the target, the current target is refreshed or
        /// lost, and a nearest visible player is chosen if none is held. Timeouts and progress
        /// checks run last.
        /// </summary>
        public void Tick(double now, AiPoint position, AiObservation[] observations,
            bool authority, bool suspended, bool dead, bool plannedStep = false)
        {
            Replan = false;
            if (!authority) return;
            if (dead || State == MindState.Dead) { State = MindState.Dead; Target = 0; HasDestination = false; return; }
            if (suspended) { State = MindState.Suspended; Target = 0; HasDestination = false; return; }
            if (State == MindState.Leave) return;
            if (State == MindState.Suspended) { State = MindState.Idle; progressAt = now; progressPosition = position; }
            if (!Valid(position)) { Target = 0; HasDestination = false; State = MindState.Idle; return; }
            // Only the first valid grab-provoked hit counts. If it is already the target, progress
            // tracking and retries are left untouched.
            foreach (var hit in observations)
                if (hit.grabProvoked && hit.id > 0 && hit.alive && hit.reachable && Valid(hit.position))
                {
                    if (Target != hit.id)
                    {
                        Target = hit.id; State = MindState.Chase;
                        progressAt = now; progressPosition = position; retries.Clear();
                    }
                    break;
                }
            var found = false; AiObservation target = default;
            foreach (var hit in observations)
                if (hit.id == Target && Target != 0) { target = hit; found = true; break; }
            // A target missing from the list, dead or unreachable drops to Search, which clears
            // Target, so the next branch skips it.
            if (Target != 0 && (!found || !target.alive || !target.reachable)) Search(now, position);
            if (Target != 0 && (target.visible || target.grabProvoked) && Valid(target.position))
            {
                lastSeen = now; Destination = target.position; HasDestination = true;
            }
            else if (Target != 0 && now - lastSeen >= 3.999999)
                Search(now, position);
            // This also runs right after a Search in the same tick, so another visible player can
            // be chased at once.
            if (Target == 0)
            {
                var candidate = 0;
                var nearest = float.PositiveInfinity;
                var point = default(AiPoint);
                foreach (var hit in observations)
                    if (hit.id > 0 && hit.alive && hit.visible && hit.reachable && Valid(hit.position))
                    {
                        var distance = AiPoint.DistanceSquared(position, hit.position);
                        // Ties within 1e-6 go to the lower id, so the pick does not depend on
                        // observation order. For example, ids 7 and 3 both at squared distance 4
                        // pick 3.
                        if (distance < nearest - 1e-6f ||
                            (Math.Abs(distance - nearest) < 1e-6f && (candidate == 0 || hit.id < candidate)))
                        {
                            nearest = distance; candidate = hit.id; point = hit.position;
                        }
                    }
                if (candidate != 0)
                {
                    State = MindState.Chase; Target = candidate; Destination = point;
                    lastSeen = now; HasDestination = true;
                    progressAt = now; progressPosition = position;
                }
            }
            // Only Search and Investigate expire here; Chase and Roam have no timer.
            if ((State == MindState.Search || State == MindState.Investigate) && now >= expires - 1e-6)
            { State = MindState.Idle; HasDestination = false; }
            if (!HasDestination) return;
            // A planned step counts as progress, so stall detection pauses while it runs.
            if (plannedStep) { progressAt = now; progressPosition = position; return; }
            // 0.122499995 is about 0.35 squared. Inside it the destination counts as reached; Roam
            // ends there, but Chase and Investigate keep their destination.
            if (AiPoint.DistanceSquared(position, Destination) < 0.122499995f)
            {
                progressAt = now; progressPosition = position;
                if (State == MindState.Roam) { State = MindState.Idle; HasDestination = false; }
                return;
            }
            // Moving about 0.1 units (0.01 squared) since the last mark resets the stall clock.
            if (AiPoint.DistanceSquared(position, progressPosition) >= 0.010000001f)
            {
                progressAt = now;
                progressPosition = position;
                return;
            }
            // After about 2 seconds with no such movement, old retries expire and the clock
            // restarts. Then either Replan is flagged or, with three replans already in the last
            // 10 seconds, the mind leaves.
            if (now - progressAt < 1.999999) return;
            while (retries.Count > 0 && now - retries.Peek() >= 10d)
                retries.Dequeue();
            progressAt = now;
            progressPosition = position;
            if (retries.Count >= 3)
            {
                State = MindState.Leave;
                Target = 0;
                HasDestination = false;
                return;
            }
            retries.Enqueue(now);
            Replans++;
            Replan = true;
        }
    }
}
