/*
 * On the host, decides whether a moving enemy part really touched a player in the current combat
 * phase, then hurts the player and may make them tumble. TryApply runs cheap gates before any
 * physics: WorldClear sweeps the part against nearby solids, then a sweep against the target must
 * report a contact. TryStandingStrike instead tests closest points between arm parts and the
 * player, checked by ClearLine raycasts. Both paths need cycle.TryHit to accept the hit before
 * Apply runs, and after Dispose both return false.
 */
namespace Obruchnik.Runtime;

using System;
using UnityEngine;

/// <summary>Applies one confirmed current-motion section intersection.</summary>
public sealed class ObruchnikDamageBoundary : IDisposable {
	/// <summary>
	/// Field readers looked up by name give the avatar's life state, its standing collider and its
	/// tumble body.
	/// </summary>
	private static readonly Func<PlayerAvatar, bool> dead =
		ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
	private static readonly Func<PlayerAvatar, bool> disabled =
		ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isDisabled");
	private static readonly Func<PlayerAvatar, Collider> standing =
		ObruchnikNativeFields.Reader<PlayerAvatar, Collider>("playerCollider");
	private static readonly Func<PlayerAvatar, PlayerTumble> tumble =
		ObruchnikNativeFields.Reader<PlayerAvatar, PlayerTumble>("tumble");

	private readonly ObruchnikGameAdapter bridge;
	private readonly ObruchnikCombatCycle cycle;
	private readonly ObruchnikContactSweep sweep = new();
	/// <summary>
	/// Reused buffers; a query that fills every slot counts as a rejection, since colliders past
	/// the end would go unchecked.
	/// </summary>
	private readonly Collider[] nearby = new Collider[256];
	private readonly RaycastHit[] obstructionHits = new RaycastHit[32];
	private bool disposed;

	public int Applied { get; private set; }
	public int RequestedDamage { get; private set; }
	public int TumbleRequests { get; private set; }
	public string LastRejection { get; private set; }
	public Vector3 LastPoint { get; private set; }

	public ObruchnikDamageBoundary(
		ObruchnikGameAdapter bridge,
		ObruchnikCombatCycle cycle) {
		// The Unity bool test also rejects a destroyed adapter.
		if (!bridge) throw new ArgumentNullException(nameof(bridge));
		this.bridge = bridge;
		this.cycle = cycle ?? throw new ArgumentNullException(nameof(cycle));
	}

	private static bool Finite(double value) =>
		!double.IsNaN(value) && !double.IsInfinity(value);

	/// <summary>
	/// A point must be finite and farther than 1E-5 from the world origin; a zero vector counts as
	/// no point.
	/// </summary>
	private static bool Point(Vector3 value) =>
		Finite(value.x) && Finite(value.y) && Finite(value.z) &&
			value.sqrMagnitude > 1E-10F;

	private bool Reject(string reason) {
		LastRejection = reason;
		return false;
	}

	/// <summary>
	/// Disabled, trigger or inactive colliders never match; for each avatar it checks the local
	/// controller collider, then the standing collider, then the tumble colliders.
	/// </summary>
	public static PlayerAvatar Player(Collider collider) {
		if (!collider || !collider.enabled || collider.isTrigger ||
			!collider.gameObject.activeInHierarchy)
			return null;
		foreach (var avatar in SemiFunc.PlayerGetList()) {
			if (!avatar) continue;
			var controller = PlayerController.instance;
			if (controller && controller.playerAvatarScript == avatar &&
				controller.col == collider) return avatar;
			if (standing(avatar) == collider) return avatar;
			var body = tumble(avatar);
			if (body && body.colliders != null &&
				Array.IndexOf(body.colliders, collider) >= 0) return avatar;
		}
		return null;
	}

	internal static PlayerTumble LiveTumble(PlayerAvatar player) =>
		player && player.playerHealth && !dead(player) && !disabled(player) ?
		tumble(player) : null;

	/// <summary>
	/// Beyond being one of the guard skin colliders, LowerHit needs the Lower phase and a lowering
	/// part, ThrustHit needs the main spike, and ArmHit needs an active arm that is not the spike;
	/// any other kind fails.
	/// </summary>
	private bool Source(MeshCollider source, CombatHitPhase kind) {
		if (!source || Array.IndexOf(bridge.poses.walker.guard.skin, source) < 0)
			return false;
		if (kind == CombatHitPhase.LowerHit)
			return cycle.Phase == CombatPhase.Lower &&
				ObruchnikCombatPartDomain.LoweringBody(source.name);
		var spike = ObruchnikCombatPartDomain.MainSpike(source.name, cycle.Phase);
		if (kind == CombatHitPhase.ThrustHit) return spike;
		return kind == CombatHitPhase.ArmHit && !spike &&
			ObruchnikCombatPartDomain.ActiveArm(source.name, cycle.Phase);
	}

	private bool WorldClear(
		MeshCollider source,
		ObruchnikRigidPose from,
		ObruchnikRigidPose to) {
		var bounds = source.sharedMesh.bounds;
		// Upper bound on a mesh point's distance from its origin; center length 0.5, extents
		// length 1 and scale 2 give 3, and Expand(2*3) widens each side by 3.
		var local = bounds.center.magnitude + bounds.extents.magnitude;
		var scale = Mathf.Max(from.Scale.x, Mathf.Max(from.Scale.y, from.Scale.z));
		var envelope = new Bounds(from.Position, Vector3.zero);
		envelope.Encapsulate(to.Position);
		envelope.Expand(2F * (local * scale + 1E-5F));
		var count = Physics.OverlapBoxNonAlloc(envelope.center, envelope.extents,
			nearby, Quaternion.identity, bridge.poses.solidMask,
			QueryTriggerInteraction.Ignore);
		if (count == nearby.Length) return Reject("world-query-full");
		for (int index = 0; index < count; index++) {
			var other = nearby[index];
			if (!other || other.transform.IsChildOf(bridge.transform) ||
				other.attachedRigidbody == bridge.poses.body || Player(other)) continue;
			// Other solids are held still at their captured pose, and any sweep result other than
			// None blocks the path.
			var target = ObruchnikRigidPose.Capture(other);
			var result = sweep.Sweep(source, from, to, other, target, target, 512,
				18, 0.0005F);
			if (result.Kind != ObruchnikSweepKind.None)
				return Reject("world-path:" + other.name + ":" + result.Kind);
		}
		return true;
	}

	/// <summary>
	/// On any rejection hit stays default and LastRejection names the gate that failed.
	/// </summary>
	public bool TryApply(
		CombatStamp stamp,
		CombatHitPhase kind,
		MeshCollider source,
		ObruchnikRigidPose from,
		ObruchnikRigidPose to,
		Collider target,
		ObruchnikRigidPose targetFrom,
		ObruchnikRigidPose targetTo,
		double intervalStart,
		double intervalEnd,
		bool authority,
		bool wholeMotionClear,
		out CombatHit hit) {
		hit = default;
		LastRejection = null;
		if (disposed || !authority || !SemiFunc.IsMasterClientOrSingleplayer())
			return Reject("authority-or-disposed");
		if (!bridge || !bridge.gameObject.activeInHierarchy || !bridge.Initialized ||
			bridge.Dead || bridge.poses.State != MotionState.Ready ||
			!GameDirector.instance ||
			GameDirector.instance.currentState != GameDirector.gameState.Main)
			return Reject("lifecycle");
		if (!wholeMotionClear || !cycle.DamageArmed || !stamp.Equals(cycle.Stamp) ||
			!Source(source, kind)) return Reject("motion-life-phase-source");
		// The window must be at most 0.25 s long, lie inside the phase span, and end no more than
		// 1 ms past the current time.
		if (!Finite(intervalStart) || !Finite(intervalEnd) ||
			intervalEnd < intervalStart || intervalEnd - intervalStart > .25 ||
			intervalStart < cycle.PhaseStarted ||
			intervalEnd > cycle.PhaseStarted + cycle.Duration ||
			intervalEnd > Time.timeAsDouble + 1E-3)
			return Reject("contact-window");
		// A scale that matches the live one and stays constant keeps WorldClear's radius valid.
		if ((from.Scale - source.transform.lossyScale).sqrMagnitude > 1E-10F ||
			(to.Scale - from.Scale).sqrMagnitude > 1E-12F)
			return Reject("source-scale");
		// The part must move down by more than 1E-6 over the interval.
		if (kind == CombatHitPhase.LowerHit && to.Position.y >= from.Position.y - 1E-6F)
			return Reject("not-lowering");
		var player = Player(target);
		if (!player || !player.playerHealth || dead(player) || disabled(player))
			return Reject("player-body-or-life");
		if (!WorldClear(source, from, to)) return false;
		var result = sweep.Sweep(source, from, to, target, targetFrom, targetTo,
			4096, 18, 0F);
		// Only a reported Contact within 2 units of the player's transform counts.
		if (result.Kind != ObruchnikSweepKind.Contact || !Point(result.Point) ||
			Vector3.Distance(result.Point, player.transform.position) >= 2F)
			return Reject("no-confirmed-player-contact");
		var id = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(),
			player.photonView.ViewID);
		// A window from 10.0 to 10.2 with fraction 0.25 gives a contact time of 10.05.
		var confirmed = intervalStart +
			(intervalEnd - intervalStart) * result.Fraction;
		if (!cycle.TryHit(stamp, id, kind, confirmed, true, out hit))
			return Reject("phase-budget-or-time");
		Apply(player, result.Point, hit);
		return true;
	}

	/// <summary>
	/// Sweep-free strike: only the cycle's intended target, at most one ThrustHit per stamp, trying
	/// each of that player's colliders in turn; it never sets LastRejection.
	/// </summary>
	internal bool TryStandingStrike(
		MeshCollider[] arm,
		PlayerAvatar player,
		Vector3 heading,
		double now) {
		if (disposed || !SemiFunc.IsMasterClientOrSingleplayer() || !bridge ||
			!bridge.Initialized || bridge.Dead ||
			bridge.poses.State != MotionState.Ready ||
			!GameDirector.instance ||
			GameDirector.instance.currentState != GameDirector.gameState.Main ||
			cycle.Intent.Low || !cycle.DamageArmed || !LiveTumble(player) ||
			!player.photonView) return false;
		var id = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(),
			player.photonView.ViewID);
		bool TryBody(Collider collider) {
			if (!collider || Player(collider) != player) return false;
			var position = bridge.transform.position;
			var direction = collider.bounds.center - position;
			var horizontal = Vector3.ProjectOnPlane(direction, Vector3.up);
			// The front test uses horizontal squared distance, reach along heading and height
			// offset.
			if (!ObruchnikStandingReach.InFront(
				horizontal.sqrMagnitude, Vector3.Dot(horizontal, heading),
				direction.y)) return false;
			// A player more than 1 mm inside the protected volume is not struck.
			var guard = bridge.poses.walker.guard.protectedVolume;
			if (guard && Physics.ComputePenetration(guard, guard.transform.position,
				guard.transform.rotation, collider, collider.transform.position,
				collider.transform.rotation, out var guardLocation, out var guardDepth) &&
				guardDepth > .001F)
				return false;
			foreach (var part in arm) {
				if (!part || !part.enabled ||
					!ObruchnikCombatPartDomain.ActiveArm(part.name, cycle.Phase) ||
					(!part.name.EndsWith("_Distal", StringComparison.Ordinal) &&
					!ObruchnikCombatPartDomain.MainSpike(part.name, cycle.Phase)))
					continue;
				// Closest points are bounced: the player point nearest the part center, the part
				// surface nearest that, then the player point nearest the surface.
				var point = collider.ClosestPoint(part.bounds.center);
				var surface = part.ClosestPoint(point);
				point = collider.ClosestPoint(surface);
				if (!Point(point) ||
					Vector3.Distance(point, player.transform.position) >= 2F)
					continue;
				var location = point - surface;
				if (location.sqrMagnitude > .55F * .55F) continue;
				// The sight origin rises by the point's height, clamped to 0.65..1.6; a point 2.3
				// above gives 1.6.
				var origin = position + Vector3.up *
					Mathf.Clamp(point.y - position.y, .65F, 1.6F);
				if (!ClearLine(origin, point, player) || !ClearLine(surface, point, player))
					continue;
				// A refusal ends the whole strike rather than trying the next part.
				if (!cycle.TryHit(cycle.Stamp, id, CombatHitPhase.ThrustHit, now, true,
					out var hit)) return false;
				Apply(player, point, hit);
				return true;
			}
			return false;
		}
		if (id != cycle.Intent.Target || cycle.HasHit(cycle.Stamp, id,
			CombatHitPhase.ThrustHit)) return false;
		var controller = PlayerController.instance;
		if (controller && controller.playerAvatarScript == player &&
			TryBody(controller.col)) return true;
		if (TryBody(standing(player))) return true;
		// tumble is non-null here because LiveTumble already passed.
		foreach (var collider in tumble(player).colliders ?? Array.Empty<Collider>())
			if (TryBody(collider)) return true;
		return false;
	}

	/// <summary>
	/// A line under 1 mm is clear and a full buffer is blocked; any hit other than the adapter's
	/// own body, its children or the target player blocks, including other players.
	/// </summary>
	private bool ClearLine(Vector3 from, Vector3 to, PlayerAvatar target) {
		var direction = to - from;
		var length = direction.magnitude;
		if (length < 1E-3F) return true;
		var count = Physics.RaycastNonAlloc(from, direction / length,
			obstructionHits, length, bridge.poses.solidMask,
			QueryTriggerInteraction.Ignore);
		if (count == obstructionHits.Length) return false;
		for (int index = 0; index < count; index++) {
			var collider = obstructionHits[index].collider;
			if (collider.attachedRigidbody != bridge.poses.body &&
				!collider.transform.IsChildOf(bridge.transform) &&
				Player(collider) != target) return false;
		}
		return true;
	}

	/// <summary>
	/// A tumble is forced only for a positive time on an existing tumble body; arm hits also stun
	/// for that long.
	/// </summary>
	private void Apply(PlayerAvatar player, Vector3 point, CombatHit hit) {
		player.playerHealth.HurtOther(hit.Damage, point, true,
			SemiFunc.EnemyGetIndex(bridge.enemy), false);
		if (hit.TumbleSeconds > 0F) {
			var body = tumble(player);
			if (body) {
				body.TumbleRequest(true, false);
				body.TumbleOverrideTime(hit.TumbleSeconds);
				if (hit.Kind == CombatHitPhase.ArmHit)
					body.TumbleStunTime(hit.TumbleSeconds);
				TumbleRequests++;
			}
		}
		Applied++;
		RequestedDamage += hit.Damage;
		LastPoint = point;
	}

	public void Dispose() {
		if (disposed) return;
		disposed = true;
		sweep.Dispose();
	}
}
