/*
 * Times out a detour at a hard deadline, 1.5 s after Begin by default. It also times out when the
 * pose is not held and progress has not risen 0.035 in more than 0.4 s. Releasing a held pose
 * restarts that stall clock from the current progress.
 */
namespace Obruchnik.Runtime {
    internal sealed class ObruchnikDetourProgress {
        private double deadline;
        private double progressAt;
        private float anchor;
        private bool held;

        internal void Begin(double now, double maximumSeconds = 1.5d) {
            deadline = now + maximumSeconds;
            progressAt = now;
            anchor = 0f;
            held = false;
        }

        internal bool Expired(double now, float progress, bool poseHeld) {
            if (held && !poseHeld) {
                progressAt = now;
                anchor = progress;
            }
            held = poseHeld;
            if (progress - anchor >= 0.035f) {
                progressAt = now;
                anchor = progress;
            }
            return now >= deadline ||
                   !held && now - progressAt > 0.4d;
        }
    }
}
