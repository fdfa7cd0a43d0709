/*
 * Decides on the host whether one of the walker's skin colliders really struck a player, and turns
 * an accepted strike into health damage and an optional tumble. TryApply checks a swept contact
 * handed in by its caller: authority, lifecycle, the combat cycle's stamp and phase, the time
 * window and scale. It then requires a clear world path before a sweep against the target confirms
 * the contact. TryStandingStrike builds its own contact by pairing this call's sample of a thrust
 * spike and target body with the previous call's sample and interpolating between them. Both paths
 * register the hit with the combat cycle before Apply sends the damage and updates the counters.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Obruchnik.Runtime {
    public sealed class ObruchnikDamageBoundary : IDisposable {
        /// <summary>
        /// Static readers obtained once from ObruchnikNativeFields for the named game fields; each
        /// takes the owning object and returns the field's current value.
        /// </summary>
        private static readonly Func<PlayerAvatar, bool> dead = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
        private static readonly Func<PlayerAvatar, bool> disabled = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isDisabled");
        private static readonly Func<PlayerAvatar, bool> crouching = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isCrouching");
        private static readonly Func<PlayerController, bool> localCrouching = ObruchnikNativeFields.Reader<PlayerController, bool>("Crouching");
        private static readonly Func<PlayerAvatar, Collider> standing = ObruchnikNativeFields.Reader<PlayerAvatar, Collider>("playerCollider");
        private static readonly Func<PlayerAvatar, PlayerAvatarCollision> avatarCollision =
            ObruchnikNativeFields.Reader<PlayerAvatar, PlayerAvatarCollision>("playerAvatarCollision");
        private static readonly Func<PlayerAvatar, PlayerTumble> tumble = ObruchnikNativeFields.Reader<PlayerAvatar, PlayerTumble>("tumble");
        private static readonly Func<PlayerTumble, bool> tumbling = ObruchnikNativeFields.Reader<PlayerTumble, bool>("isTumbling");
        private static readonly Func<PlayerTumble, PhysGrabObject> tumbleBody = ObruchnikNativeFields.Reader<PlayerTumble, PhysGrabObject>("physGrabObject");
        private static readonly Func<Enemy, float> teleported = ObruchnikNativeFields.Reader<Enemy, float>("TeleportedTimer");

        private readonly ObruchnikGameAdapter bridge;
        private readonly ObruchnikCombatCycle cycle;
        private readonly ObruchnikContactSweep sweep = new();
        /// <summary>
        /// Shared result buffer for overlap queries; WorldClear treats a completely filled buffer
        /// as a query that may have dropped colliders.
        /// </summary>
        private readonly Collider[] nearby = new Collider[256];
        /// <summary>
        /// Hit buffer handed to the standing-strike geometry for its obstruction checks.
        /// </summary>
        private readonly RaycastHit[] obstructionHits = new RaycastHit[32];
        private bool disposed;
        /// <summary>
        /// Sample stored by the previous TryStandingStrike call. The default value holds null
        /// colliders, so the next call's identity checks fail and that call only stores a fresh
        /// sample.
        /// </summary>
        private StandingSample previousStanding;

        /// <summary>
        /// Running totals, changed only in Apply; TumbleRequests counts only hits for which a
        /// tumble component was found.
        /// </summary>
        public int DamageRequests { get; private set; }
        public int RequestedDamage { get; private set; }
        public int TumbleRequests { get; private set; }
        /// <summary>
        /// Set only through Reject. TryApply clears it on entry, and TryStandingStrike never
        /// touches it.
        /// </summary>
        public string LastRejection { get; private set; }
        public Vector3 LastPoint { get; private set; }

        public ObruchnikDamageBoundary(ObruchnikGameAdapter bridge, ObruchnikCombatCycle cycle) {
            // Unity's object test, so a destroyed adapter is refused as well as a null reference.
            if (!bridge) {
                throw new ArgumentNullException(nameof(bridge));
            }

            this.bridge = bridge;
            this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
        }

        private static bool Finite(double n) {
            return !double.IsNaN(n) && !double.IsInfinity(n);
        }

        private static bool Point(Vector3 p) {
            // Needs all three components finite and the point more than 1e-5 from the world
            // origin; a contact reported at the zero vector counts as having no point.
            return Finite(p.x) && Finite(p.y) && Finite(p.z) && p.sqrMagnitude > 1e-10f;
        }

        private bool Reject(string reason) {
            LastRejection = reason;
            return false;
        }

        private static bool EnabledBody(Collider collider) {
            // Only enabled, non-trigger colliders on active objects count as bodies, so a trigger
            // never maps to a player.
            return collider && collider.enabled && !collider.isTrigger &&
                   collider.gameObject.activeInHierarchy;
        }

        private static bool SweepableBody(Collider collider) {
            // Limited to primitive colliders and convex mesh colliders that have a mesh assigned;
            // concave or meshless colliders are never picked as a body.
            return EnabledBody(collider) &&
                   (collider is CapsuleCollider || collider is BoxCollider || collider is SphereCollider ||
                    collider is MeshCollider mesh && mesh.convex && mesh.sharedMesh);
        }

        private static CapsuleCollider AvatarCapsule(PlayerAvatar player) {
            PlayerAvatarCollision collision = avatarCollision(player);
            return collision ? collision.Collider : null;
        }

        /// <summary>
        /// Picks the single collider that stands for the player's body. While tumbling, that is the
        /// sweepable tumble collider whose bounds centre lies nearest the tumble object's centre
        /// point, or the tumble transform when that object is absent. Otherwise it is the
        /// controller collider for the local player, then the collision capsule, then the avatar
        /// collider. Returns null for a missing, dead or disabled player, or when no candidate
        /// qualifies.
        /// </summary>
        internal static Collider StandingTargetBody(PlayerAvatar player) {
            if (!player || dead(player) || disabled(player)) {
                return null;
            }

            PlayerTumble tumble = ObruchnikDamageBoundary.tumble(player);
            if (tumble && tumbling(tumble)) {
                PhysGrabObject body = tumbleBody(tumble);
                Vector3 center = body ? body.centerPoint : tumble.transform.position;
                Collider best = null;
                float distance = float.PositiveInfinity;
                // Squared distances keep the ordering without a square root, and on a tie the
                // earlier collider stays. A tumbling player with no sweepable tumble collider gets
                // null here rather than falling back to the capsule.
                foreach (Collider collider in tumble.colliders ?? Array.Empty<Collider>()) {
                    if (!SweepableBody(collider)) {
                        continue;
                    }
                    float squared = (collider.bounds.center - center).sqrMagnitude;
                    if (squared < distance) {
                        best = collider;
                        distance = squared;
                    }
                }
                return best;
            }

            var local = PlayerController.instance;
            if (local && local.playerAvatarScript == player && SweepableBody(local.col)) {
                return local.col;
            }

            if (SweepableBody(AvatarCapsule(player))) {
                return AvatarCapsule(player);
            }

            Collider playerCollider = standing(player);
            return SweepableBody(playerCollider) ? playerCollider : null;
        }

        /// <summary>
        /// Maps a collider back to its owner. For each listed player in turn it checks the local
        /// controller collider, the avatar collider, the collision capsule and the tumble
        /// colliders, and returns the first player matching any of them.
        /// </summary>
        public static PlayerAvatar Player(Collider collider) {
            if (!EnabledBody(collider)) {
                return null;
            }

            foreach (PlayerAvatar player in SemiFunc.PlayerGetList()) {
                if (!player) {
                    continue;
                }

                PlayerController local = PlayerController.instance;
                if (local && local.playerAvatarScript == player && local.col == collider) {
                    return player;
                }
                if (standing(player) == collider || AvatarCapsule(player) == collider) {
                    return player;
                }

                PlayerTumble tumble = ObruchnikDamageBoundary.tumble(player);
                if (tumble && tumble.colliders != null && Array.IndexOf(tumble.colliders, collider) >= 0) {
                    return player;
                }
            }

            return null;
        }

        /// <summary>
        /// Hands out the tumble component only for a player who has health and is neither dead nor
        /// disabled.
        /// </summary>
        internal static PlayerTumble LiveTumble(PlayerAvatar player) {
            return player && player.playerHealth && !dead(player) && !disabled(player)
                ? tumble(player) : null;
        }

        internal static bool IsCrouching(PlayerAvatar player) {
            if (!player) {
                return false;
            }

            PlayerController local = PlayerController.instance;
            // The local player's crouch is read from its controller; every other player's is read
            // from the avatar flag.
            return local && local.playerAvatarScript == player ? localCrouching(local) : crouching(player);
        }

        /// <summary>
        /// The player's position is moved into the shelter's local space and divided by the mesh
        /// bounds' horizontal extents. dx²+dz² ≤ 0.49 keeps it within 0.7 of the half-extent
        /// ellipse; for example dx 0.5 and dz 0.4 give 0.41 and pass. The floor is the bounds'
        /// bottom at that spot, taken back to world space, and the player must be within 0.25 of it
        /// vertically.
        /// </summary>
        internal static bool CrouchedInShelter(MeshCollider shelter, PlayerAvatar player) {
            if (!shelter || !shelter.sharedMesh || !IsCrouching(player)) {
                return false;
            }
            Bounds bounds = shelter.sharedMesh.bounds;
            Vector3 position = shelter.transform.InverseTransformPoint(player.transform.position);
            float dx = (position.x - bounds.center.x) / bounds.extents.x;
            float dz = (position.z - bounds.center.z) / bounds.extents.z;
            float floor = shelter.transform.TransformPoint(new Vector3(position.x, bounds.min.y, position.z)).y;
            return dx * dx + dz * dz <= 0.49f && Mathf.Abs(player.transform.position.y - floor) < 0.25f;
        }

        /// <summary>
        /// A source qualifies only if it is one of the guard's skin colliders and fits the hit kind
        /// in the current phase. A lowering contact needs the Lower phase and a lowering body part.
        /// A thrust needs the phase's main spike. An arm hit needs an active arm that is not the
        /// main spike, and any other kind is refused.
        /// </summary>
        private bool Source(MeshCollider source, CombatHitPhase kind) {
            if (!source || Array.IndexOf(bridge.poses.walker.guard.skin, source) < 0) {
                return false;
            }
            if (kind == CombatHitPhase.LoweringContact) {
                return cycle.Phase == CombatPhase.Lower && ObruchnikCombatPartDomain.LoweringBody(source.name);
            }
            bool main = ObruchnikCombatPartDomain.MainSpike(source.name, cycle.Phase);
            return kind == CombatHitPhase.ThrustHit ? main
                : kind == CombatHitPhase.ArmHit && !main && ObruchnikCombatPartDomain.ActiveArm(source.name, cycle.Phase);
        }

        /// <summary>
        /// The query box spans the start and end positions and is grown on every side by the mesh's
        /// scaled bounding radius: the local centre offset plus the half-diagonal, times the
        /// largest scale axis. A centre 0.5 out with extents of length 1 at scale 2 gives radius 3,
        /// so the box grows 3 per side plus a tiny margin.
        /// </summary>
        private bool WorldClear(MeshCollider source, ObruchnikRigidPose from, ObruchnikRigidPose to) {
            Bounds local = source.sharedMesh.bounds;
            float radius = (local.center.magnitude + local.extents.magnitude) *
                           Mathf.Max(from.Scale.x, Mathf.Max(from.Scale.y, from.Scale.z));
            Bounds overlap = new(from.Position, Vector3.zero);
            overlap.Encapsulate(to.Position);
            overlap.Expand(2f * (radius + 1e-5f));
            int found = Physics.OverlapBoxNonAlloc(
                overlap.center, overlap.extents, nearby, Quaternion.identity,
                (int)bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped colliders, so the path cannot be shown to be clear.
            if (found == nearby.Length) {
                return Reject("world-query-full");
            }
            for (int index = 0; index < found; index++) {
                Collider target = nearby[index];
                // Skips the walker's own children and rigidbody and every player collider, so only
                // other geometry can block the path.
                if (!target || target.transform.IsChildOf(bridge.transform) ||
                    target.attachedRigidbody == bridge.poses.body || Player(target)) {
                    continue;
                }
                // Each obstacle's pose is captured once and used as both its start and end pose,
                // so it is swept as stationary. The first result that is not clear rejects with
                // the obstacle's name and the result kind.
                ObruchnikRigidPose pose = ObruchnikRigidPose.Capture(target);
                ObruchnikSweepResult result = sweep.Sweep(source, from, to, target, pose, pose, 512, 18, 0.0005f);
                if (result.Kind != ObruchnikSweepKind.Clear) {
                    return Reject("world-path:" + target.name + ":" + result.Kind);
                }
            }
            return true;
        }

        /// <summary>
        /// Checks one contact between a walker skin collider and a target collider over a time
        /// interval, registers it with the cycle and applies it. Each failure returns false with
        /// LastRejection naming the stage that failed. The hit stays default on every rejection
        /// before cycle.TryHit.
        /// </summary>
        public bool TryApply(CombatStamp stamp, CombatHitPhase kind, MeshCollider source,
            ObruchnikRigidPose from, ObruchnikRigidPose to, Collider target,
            ObruchnikRigidPose targetFrom, ObruchnikRigidPose targetTo,
            double intervalStart, double intervalEnd, bool authority, bool wholeMotionClear, out CombatHit hit) {
            hit = default;
            LastRejection = null;
            if (disposed || !authority || !SemiFunc.IsMasterClientOrSingleplayer()) {
                return Reject("authority-or-disposed");
            }
            if (!bridge || !bridge.gameObject.activeInHierarchy || !bridge.Initialized ||
                bridge.Dead || bridge.poses.State != Obruchnik.Technical.PhysicalPoseState.Ready ||
                !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main) {
                return Reject("lifecycle");
            }
            // The stamp must equal the cycle's current stamp, so a contact computed under any
            // other stamp is refused.
            if (!wholeMotionClear || !cycle.DamageArmed || !stamp.Equals(cycle.Stamp) ||
                !Source(source, kind)) {
                return Reject("motion-life-phase-source");
            }
            // The interval must be finite, ordered, at most 0.25 s long and inside the current
            // phase. It may also end no more than 1 ms after the current time. With a phase start
            // of 10 and a duration of 0.6, an interval from 10.4 to 10.7 fails because it ends
            // after 10.6.
            if (!Finite(intervalStart) || !Finite(intervalEnd) || intervalEnd < intervalStart ||
                intervalEnd - intervalStart > 0.25d ||
                intervalStart < cycle.PhaseStarted ||
                intervalEnd > cycle.PhaseStarted + cycle.Duration ||
                intervalEnd > Time.timeAsDouble + 0.001d) {
                return Reject("contact-window");
            }
            // The start scale must match the source's present world scale and must not change
            // across the motion, so the swept shape is the source at its current size.
            if ((from.Scale - source.transform.lossyScale).sqrMagnitude > 1e-10f ||
                (to.Scale - from.Scale).sqrMagnitude > 1e-12f) {
                return Reject("source-scale");
            }
            // A lowering contact needs the end position to be lower than the start by more than
            // 1e-6.
            if (kind == CombatHitPhase.LoweringContact && to.Position.y >= from.Position.y - 1e-6f) {
                return Reject("not-lowering");
            }
            PlayerAvatar player = Player(target);
            if (!player || !player.playerHealth || dead(player) || disabled(player)) {
                return Reject("player-body-or-life");
            }
            // Only a drop-only lowering spares a player crouched in the shelter; no other kind
            // looks at the shelter here.
            if (kind == CombatHitPhase.LoweringContact && cycle.Intent.DropOnly &&
                CrouchedInShelter(
                    bridge.poses.walker.guard.protectedVolume, player)) {
                return Reject("crouched-in-shelter");
            }
            // WorldClear has already recorded its own rejection reason, so this branch returns
            // without calling Reject.
            if (!WorldClear(source, from, to)) {
                return false;
            }

            // Unlike the world check, this sweep moves the target between its own start and end
            // poses. The contact point must then be closer than 2 units to the player's position.
            ObruchnikSweepResult contact = sweep.Sweep(source, from, to, target, targetFrom, targetTo, 4096, 18, 0f);
            if (contact.Kind != ObruchnikSweepKind.Contact || !Point(contact.Point) ||
                Vector3.Distance(contact.Point, player.transform.position) >= 2f) {
                return Reject("no-confirmed-player-contact");
            }
            int mind = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), player.photonView.ViewID);
            // Maps the sweep fraction into the interval: an interval from 2.0 to 2.1 with fraction
            // 0.3 gives 2.03.
            double eventTime = intervalStart + (intervalEnd - intervalStart) * contact.Fraction;
            // The cycle decides whether to register the hit at eventTime. Damage and counters
            // change only after it accepts.
            if (!cycle.TryHit(stamp, mind, kind, eventTime, true, out hit)) {
                return Reject("phase-budget-or-time");
            }
            Apply(player, contact.Point, hit, target);
            return true;
        }

        /// <summary>
        /// Snapshot taken by one standing-strike call. It holds the colliders involved, the body's
        /// shape signature, the stamp and transition count, the time, and the poses and positions
        /// that are later interpolated between two consecutive samples.
        /// </summary>
        private readonly struct StandingSample {
            internal readonly MeshCollider Spike;
            internal readonly MeshCollider Shelter;
            internal readonly Collider Body;
            internal readonly int Shape;
            internal readonly CombatStamp Stamp;
            internal readonly long Transition;
            internal readonly double Time;
            internal readonly ObruchnikRigidPose SpikePose;
            internal readonly ObruchnikRigidPose BodyPose;
            internal readonly ObruchnikRigidPose ShelterPose;
            internal readonly Vector3 Center;
            internal readonly Vector3 Root;

            internal StandingSample(MeshCollider spike, Collider body, MeshCollider shelter,
                CombatStamp stamp, long transition, double time, Vector3 root) {
                Spike = spike;
                Body = body;
                Shelter = shelter;
                Stamp = stamp;
                Transition = transition;
                Time = time;
                Root = root;
                Shape = ObruchnikWorldFrame.Signature(body);
                SpikePose = ObruchnikRigidPose.Capture(spike);
                BodyPose = ObruchnikRigidPose.Capture(body);
                // Without a shelter this pose stays default and is never read: pairing requires
                // the same shelter in both samples, and the shelter step runs only when one
                // exists.
                ShelterPose = shelter ? ObruchnikRigidPose.Capture(shelter) : default;
                Center = body.bounds.center;
            }
        }

        internal void ResetStandingStrike() {
            previousStanding = default;
        }

        /// <summary>
        /// Detects a thrust spike reaching a target that is standing still. A strike is evaluated
        /// only on the second of two back-to-back passing calls at most 1.5 fixed steps apart. Both
        /// calls must share the spike, body, body shape, shelter, stamp and transition count.
        /// Between them the walker root may move at most 0.55 units and the body centre at most
        /// 0.8.
        /// </summary>
        internal bool TryStandingStrike(MeshCollider spike, PlayerAvatar player, Collider body,
            Vector3 heading, double now) {
            StandingSample previous = previousStanding;
            // Clearing first means every early return below leaves no stored sample behind.
            ResetStandingStrike();
            if (disposed || !SemiFunc.IsMasterClientOrSingleplayer() || !bridge ||
                !bridge.Initialized ||
                bridge.Dead || bridge.poses.State != Obruchnik.Technical.PhysicalPoseState.Ready ||
                !GameDirector.instance || GameDirector.instance.currentState != GameDirector.gameState.Main ||
                cycle.Intent.Low || !cycle.DamageArmed || !spike || !spike.enabled ||
                !Source(spike, CombatHitPhase.ThrustHit) ||
                bridge.enemy.FreezeTimer > 0f || teleported(bridge.enemy) > 0f ||
                !player || !player.photonView || !player.playerHealth ||
                dead(player) || disabled(player) || Player(body) != player) {
                return false;
            }
            int mind = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), player.photonView.ViewID);
            // Only the cycle's chosen target is struck, and only if no thrust hit is recorded for
            // it under the current stamp.
            if (mind != cycle.Intent.Target ||
                cycle.HasHit(cycle.Stamp, mind, CombatHitPhase.ThrustHit)) {
                return false;
            }
            StandingSample current = new(
                spike, body, bridge.poses.walker.guard.protectedVolume, cycle.Stamp,
                cycle.TransitionSequence, now, bridge.transform.position);
            // The new sample is stored before the pairing checks, so even a refused pair seeds the
            // next call.
            previousStanding = current;
            double elapsed = current.Time - previous.Time;
            // TryActiveSlice takes the phase start, the duration and both sample times and
            // supplies activeStart and activeEnd; if it fails, there is no strike.
            if (!(spike == previous.Spike && body == previous.Body &&
                  current.Shape == previous.Shape &&
                  previous.Shelter == current.Shelter &&
                  current.Stamp.Equals(previous.Stamp) &&
                  current.Transition == previous.Transition && elapsed > 0d &&
                  elapsed <= Time.fixedDeltaTime * 1.5d &&
                  (current.Root - previous.Root).sqrMagnitude <= 0.55f * 0.55f &&
                  (current.Center - previous.Center).sqrMagnitude <= 0.8f * 0.8f &&
                  ObruchnikStandingReach.TryActiveSlice(
                      cycle.PhaseStarted, cycle.Duration, previous.Time, now,
                      out double activeStart, out double activeEnd))) {
                return false;
            }
            // Turns the slice into fractions of the sample interval. Samples at 1.00 and 1.02 with
            // a slice from 1.005 to 1.02 give from 0.25 and to 1.0, and every pose and root below
            // is interpolated at those fractions.
            float from = (float)((activeStart - previous.Time) / elapsed);
            float to = (float)((activeEnd - previous.Time) / elapsed);
            ObruchnikRigidPose spikeFrom = ObruchnikRigidPose.Between(previous.SpikePose, current.SpikePose, from);
            ObruchnikRigidPose spikeTo = ObruchnikRigidPose.Between(previous.SpikePose, current.SpikePose, to);
            ObruchnikRigidPose bodyFrom = ObruchnikRigidPose.Between(previous.BodyPose, current.BodyPose, from);
            ObruchnikRigidPose bodyTo = ObruchnikRigidPose.Between(previous.BodyPose, current.BodyPose, to);
            Vector3 rootFrom = Vector3.Lerp(previous.Root, current.Root, from);
            Vector3 rootTo = Vector3.Lerp(previous.Root, current.Root, to);
            // The obstacle filter leaves out the walker's rigidbody and children and this player's
            // colliders, so only other geometry or other players can block the strike.
            if (!ObruchnikStandingStrikeGeometry.TryContact(sweep, spike,
                    spikeFrom, spikeTo, body, bodyFrom, bodyTo, rootFrom, rootTo,
                    (int)bridge.poses.solidMask, nearby, obstructionHits,
                    obstacle => obstacle.attachedRigidbody != bridge.poses.body &&
                                !obstacle.transform.IsChildOf(bridge.transform) &&
                                Player(obstacle) != player,
                    out ObruchnikSweepResult contact) || !Point(contact.Point)) {
                return false;
            }
            // The contact fraction is relative to the slice, so it is mapped back to a fraction of
            // the sample interval before the body centre and root are interpolated.
            float when = Mathf.Lerp(from, to, contact.Fraction);
            Vector3 toTheFoot = Vector3.Lerp(previous.Center, current.Center, when) -
                                Vector3.Lerp(previous.Root, current.Root, when);
            Vector3 flatFoot = Vector3.ProjectOnPlane(toTheFoot, Vector3.up);
            // InFront receives the squared horizontal distance from the root to the body centre,
            // that offset's projection on the heading, and its height.
            if (!ObruchnikStandingReach.InFront(flatFoot.sqrMagnitude, Vector3.Dot(flatFoot, heading),
                    toTheFoot.y)) {
                return false;
            }
            // A body that sinks more than 1 mm into the shelter at the moment of contact is
            // spared.
            if (current.Shelter) {
                ObruchnikRigidPose shelterPose = ObruchnikRigidPose.Between(previous.ShelterPose, current.ShelterPose, when);
                ObruchnikRigidPose bodyPose = ObruchnikRigidPose.Between(previous.BodyPose, current.BodyPose, when);
                if (Physics.ComputePenetration(current.Shelter, shelterPose.Position, shelterPose.Rotation,
                        body, bodyPose.Position, bodyPose.Rotation, out _, out float depth) && depth > 0.001f) {
                    return false;
                }
            }
            // As in TryApply, the event time places the contact fraction inside the active slice
            // rather than the whole sample interval.
            double eventTime = activeStart + (activeEnd - activeStart) * contact.Fraction;
            if (!cycle.TryHit(current.Stamp, mind, CombatHitPhase.ThrustHit, eventTime, true, out CombatHit hit)) {
                return false;
            }
            Apply(player, contact.Point, hit);
            return true;
        }

        /// <summary>
        /// Damages the player, passing the enemy's index with the hit. If the hit carries tumble
        /// time and a tumble component exists, it forces a tumble of that length. Lowering contacts
        /// also start contact grace with the collider that was hit, and arm hits stun for the same
        /// time. Damage counters update even when no tumble is requested.
        /// </summary>
        private void Apply(PlayerAvatar player, Vector3 point, CombatHit hit, Collider actualContact = null) {
            player.playerHealth.HurtOther(hit.Damage, point, true, SemiFunc.EnemyGetIndex(bridge.enemy), false);
            if (hit.TumbleSeconds > 0f) {
                var tumble = ObruchnikDamageBoundary.tumble(player);
                if (tumble) {
                    tumble.TumbleRequest(true, false);
                    tumble.TumbleOverrideTime(hit.TumbleSeconds);
                    if (hit.Kind == CombatHitPhase.LoweringContact) {
                        ObruchnikPlayerContactGrace.Begin(bridge, actualContact, tumble);
                    }

                    if (hit.Kind == CombatHitPhase.ArmHit) {
                        tumble.TumbleStunTime(hit.TumbleSeconds);
                    }

                    TumbleRequests++;
                }
            }

            DamageRequests++;
            RequestedDamage += hit.Damage;
            LastPoint = point;
        }

        /// <summary>
        /// Later calls return at once. After disposal both strike methods return false, and the
        /// sweep has been released.
        /// </summary>
        public void Dispose() {
            if (disposed) {
                return;
            }

            disposed = true;
            ResetStandingStrike();
            sweep.Dispose();
        }
    }
}
