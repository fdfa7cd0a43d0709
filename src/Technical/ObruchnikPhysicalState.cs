/*
 * Drives a creature's physical pose state machine. From Ready it can be knocked into stun, held,
 * fall, land and stunned states, and it then tries to stand back up through a get-up sequence that
 * rotates, unfolds and lifts the body while checking that its collision hulls or movement capsule
 * do not sink into level geometry. Stun, SetHeld, Die and ReplantAfterEscape are the outside entry
 * points. Tick, called from FixedUpdate, advances the timers and picks transitions, and every
 * transition through Set replays the matching animator clip, reapplies the rig and toggles the
 * movement capsule. Prepare builds the vertex and bounds caches that FitHeight and EmbeddedInLevel
 * read, so it must run before them. While Ready with native physics, a tilt lock freezes X and Z
 * rotation and records what it changed so it can undo it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Obruchnik.Animations;


namespace Obruchnik.Technical;

/// <summary>
/// Runs this component's FixedUpdate after scripts with the default order 0.
/// </summary>
[DefaultExecutionOrder(100)]
public sealed class ObruchnikPhysicalState : MonoBehaviour {
	/// <summary>
	/// Layers that count as ground: used by Contact, by the Height raycast and to decide whether a
	/// blocked get-up may try lifting.
	/// </summary>
	public LayerMask supportMask = 1 << 18;
	/// <summary>
	/// Layers tested for penetration by Clear, TryLiftClearance and EmbeddedInLevel; the movement
	/// capsule tests this mask minus the player layers.
	/// </summary>
	public LayerMask solidMask = (1 << 18) | (1 << 24);
	/// <summary>
	/// Only applied by Tick, as an acceleration, when nativePhysics is false and the body is
	/// dynamic.
	/// </summary>
	public float gravity = 30f;
	/// <summary>
	/// When true, Unity gravity moves the body and on reaching Ready the body stays dynamic with
	/// the walker off; when false the body becomes kinematic and the walker drives it.
	/// </summary>
	public bool nativePhysics = true;
	public ObruchnikPhysicalRig rig;
	public ObruchnikTerrainWalker walker;
	public Rigidbody body;
	public Animator animator;
	public PhysicalPoseState State { get; private set; }
	public bool DamageEnabled => false;
	public bool MovementEnabled => State == PhysicalPoseState.Ready;
	public bool RecoverBlocked { get; private set; }
	public bool WaitingForStunEnd => stunRemaining > 0f;
	/// <summary>
	/// &amp;&amp; binds tighter than ||, so this is true in any Stunned state, or in GetUp only
	/// while blocked.
	/// </summary>
	public bool RecoveryStalled => State == PhysicalPoseState.Stunned || State == PhysicalPoseState.GetUp && RecoverBlocked;
	/// <summary>
	/// True during GetUp, or while Stunned once the stun timer has run out.
	/// </summary>
	internal bool CanClearRecoveryPlayer => State == PhysicalPoseState.GetUp || State == PhysicalPoseState.Stunned && !WaitingForStunEnd;
	internal Collider RecoveryObstacle { get; set; }
	internal Collider StandingRecoveryObstacle { get; private set; }
	/// <summary>
	/// clock is reset by every Set, so this measures time since entering Fall.
	/// </summary>
	public bool FallingFor(float seconds) => State == PhysicalPoseState.Fall && clock >= seconds;
	public string BlockReason { get; private set; }
	public int RecoveryCount { get; private set; }
	public MeshCollider[] hulls;
	public ObruchnikOrganicReactionPlayer reactions;
	/// <summary>
	/// Optional supplier of the current bone matrices, used when Stun is given no pose and by Die.
	/// </summary>
	public Func<Matrix4x4[]> CurrentPose;
	public string LastContact;
	/// <summary>
	/// Length of the StunEnter state; Set scales the animator rate so the whole clip fits into it.
	/// </summary>
	const float StunEntrySeconds = 0.10f;
	const float RecoveryRetrySeconds = 0.2f;
	/// <summary>
	/// Penetration depth, in metres, that clearance checks still accept.
	/// </summary>
	const float ClearanceTolerance = 0.006f;
	/// <summary>
	/// TryLiftClearance tests 25 upward offsets of 0.01 to 0.25 m; LiftStep is also reused as a
	/// 0.01-degree angle threshold.
	/// </summary>
	const float LiftStep = 0.01f;
	const int LiftSteps = 25;
	/// <summary>
	/// Seconds without get-up progress before PauseRecovery switches to refolding.
	/// </summary>
	const float RecoveryStallSeconds = 1.5f;
	/// <summary>
	/// Seconds since the last Set; also the base for recoveryRetryAt.
	/// </summary>
	float clock;
	float stunRemaining;
	/// <summary>
	/// How long the body has been supported and nearly still; Stunned needs more than 0.25 s of it
	/// before recovery starts.
	/// </summary>
	float quiet;
	float recoveryRetryAt;
	float stunEntryRate;
	/// <summary>
	/// Starts at 10 so a fresh state does not count as recent ground contact.
	/// </summary>
	float contactAge = 10f;
	bool held;
	bool groundContact;
	Quaternion recoveryRotation;
	Quaternion recoveryHeading;
	/// <summary>
	/// Get-up clip progress from 0 to 1; fold is derived from it.
	/// </summary>
	float extension;
	/// <summary>
	/// Ground height found by BeginRecovery; FitHeight casts all its rays from this level.
	/// </summary>
	float supportLevel;
	float recoveryProgressAt;
	bool recoveryRefolding;
	/// <summary>
	/// Heading offsets in degrees, tried one per BeginRecovery call and wrapping back to 0 after
	/// 180.
	/// </summary>
	readonly int[] recoveryHeadingOffsets = new[] { 0, -45, 45, -90, 90, 180 };
	int recoveryHeadingAttempt;
	/// <summary>
	/// Per hull, the mesh vertices with exact duplicates removed, in hull-local space.
	/// </summary>
	Vector3[][] vertices;
	Bounds[] hullBounds;
	Collider clearanceObstacle;
	CapsuleCollider movementCapsule;
	(LayerMask layers, int priority)[] skinLayers;
	int playerLayers;
	/// <summary>
	/// Query buffers; a query that fills one is treated as overflow and the check fails.
	/// </summary>
	readonly Collider[] nearby = new Collider[64];
	readonly Collider[] liftNearby = new Collider[128];
	readonly ContactPoint[] contacts = new ContactPoint[32];
	public event Action<PhysicalPoseState> Changed;
	public event Action<Vector3> NavigationResume;
	public float MaxObservedPenetration { get; private set; }
	public int LastBlockLayer { get; private set; }
	internal CapsuleCollider MovementCapsule => movementCapsule && movementCapsule.enabled ? movementCapsule : null;
	internal int MovementWorldMask => solidMask.value & ~playerLayers;
	internal int PlayerContactLayers => playerLayers;
	/// <summary>
	/// Creates the movement capsule once as a disabled child of the body, copying the first hull's
	/// layer and material, so hulls must not be empty. With radius 0.6, height 2.35 and centre
	/// 1.195 the capsule's bottom sits 0.02 above the root. It also snapshots every hull's layer
	/// settings for SetMovementCapsule.
	/// </summary>
	internal void ConfigureMovementCapsule() {
		if (movementCapsule) return;
		playerLayers = LayerMask.GetMask("Player", "PlayerRagdoll");
		var capsuleObject = new GameObject("Obruchnik movement capsule");
		capsuleObject.transform.SetParent(body.transform, false);
		capsuleObject.layer = hulls[0].gameObject.layer;
		capsuleObject.tag = "Phys Grab Object";
		movementCapsule = capsuleObject.AddComponent<CapsuleCollider>();
		movementCapsule.radius = 0.6f;
		movementCapsule.height = 2.35f;
		movementCapsule.center = Vector3.up * 1.195f;
		movementCapsule.sharedMaterial = hulls[0].sharedMaterial;
		movementCapsule.contactOffset = 0.001f;
		// Maximum priority so this collider's excludeLayers win when its layer overrides conflict
		// with another collider's.
		movementCapsule.layerOverridePriority = int.MaxValue;
		movementCapsule.excludeLayers = playerLayers;
		movementCapsule.enabled = false;
		capsuleObject.AddComponent<PhysGrabObjectCollider>();
		skinLayers = new (LayerMask, int)[hulls.Length];
		for (var i = 0; i < hulls.Length; i++) skinLayers[i] = (hulls[i].excludeLayers, hulls[i].layerOverridePriority);
	}
	/// <summary>
	/// When the capsule is already in the requested state, or does not exist, it only releases the
	/// tilt lock if inactive. Enabling it makes rib and arm hulls ignore world layers, leaving the
	/// capsule to handle world collision, and makes the jaw hull ignore players. Disabling it
	/// restores each hull's snapshot.
	/// </summary>
	internal void SetMovementCapsule(bool active) {
		if (!movementCapsule || movementCapsule.enabled == active) {
			if (!active || !movementCapsule) ReleaseReadyTiltLock("movement-capsule-inactive");
			return;
		}
		for (var i = 0; i < hulls.Length; i++) {
			var limb = hulls[i].name.Contains("_Rib") || hulls[i].name.Contains("_Arm_");
			var jaw = hulls[i].name == "TerrainSkin.B52_Face_Jaw";
			var layers = skinLayers[i].layers.value;
			if (active && limb) layers |= MovementWorldMask;
			if (active && jaw) layers |= playerLayers;
			hulls[i].excludeLayers = layers;
			hulls[i].layerOverridePriority = active && (limb || jaw) ? int.MaxValue : skinLayers[i].priority;
		}
		movementCapsule.enabled = active;
		// The tilt lock is only armed here; UpdateReadyTiltLock applies it later.
		if (active) BeginReadyTiltActivation();
		else ReleaseReadyTiltLock("movement-capsule-disabled");
	}
	/// <summary>
	/// Gives the world-space segment and radius of the enabled capsule; MovementCapsule must be
	/// non-null. At unit scale radius is 0.6 and half is 1.175 − 0.6 = 0.575, so the ends lie 0.575
	/// either side of the centre along the capsule's up.
	/// </summary>
	internal void MovementCapsuleShape(out Vector3 start,out Vector3 end,out float radius) {
		var capsule = MovementCapsule;
		var capsuleTransform = capsule.transform;
		var scale = capsuleTransform.lossyScale;
		var center = capsuleTransform.TransformPoint(capsule.center);
		radius = capsule.radius * Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
		var half = Mathf.Max(0f,(capsule.height * 0.5f) * Mathf.Abs(scale.y) - radius);
		start = center - capsuleTransform.up * half;
		end = center + capsuleTransform.up * half;
	}
	/// <summary>
	/// Same shape as MovementCapsuleShape but placed at an arbitrary root with world up, ignoring
	/// the capsule's rotation and whether it is enabled; returns false with zero radius when no
	/// capsule exists.
	/// </summary>
	internal bool UprightCapsuleAt(Vector3 root,out Vector3 start,out Vector3 end,out float radius) {
		start = end = root;
		radius = 0f;
		if (!movementCapsule) return false;
		var scale = movementCapsule.transform.lossyScale;
		radius = movementCapsule.radius * Mathf.Max(Mathf.Abs(scale.x),Mathf.Abs(scale.z));
		var half = Mathf.Max(0f, movementCapsule.height * 0.5f * Mathf.Abs(scale.y) - radius);
		var center = root + Vector3.up * (movementCapsule.center.y * scale.y);
		start = center - Vector3.up * half;
		end = center + Vector3.up * half;
		return true;
	}
	/// <summary>
	/// Must run before Tick, FitHeight or EmbeddedInLevel. Resets every timer and flag to Ready.
	/// </summary>
	public void Prepare() {
		vertices = new Vector3[hulls.Length][];
		hullBounds = new Bounds[hulls.Length];
		for (var h = 0; h < hulls.Length; h++) {
			// The HashSet keeps only exactly equal vertices once, so fewer points are transformed
			// and ray-tested in FitHeight.
			var set = new HashSet<Vector3>(hulls[h].sharedMesh.vertices);
			vertices[h] = new Vector3[set.Count];
			set.CopyTo(vertices[h]);
		}
		var p = transform.position;
		var r = transform.rotation;
		// With the animator disabled it only advances through the explicit Update calls in Set,
		// Recover and Tick.
		animator.enabled = false;
		animator.Rebind();
		animator.Update(0);
		// The saved position and rotation are written back after the animator reset and copied
		// onto the body.
		transform.SetPositionAndRotation(p, r);
		body.position = p;
		body.rotation = r;
		body.isKinematic = !nativePhysics;
		body.useGravity = nativePhysics;
		held = groundContact = false;
		clock = stunRemaining = quiet = recoveryRetryAt = 0;
		recoveryHeadingAttempt = 0;
		contactAge = 10f;
		MaxObservedPenetration = 0f;
		RecoverBlocked = false;
		BlockReason = null;
		State = PhysicalPoseState.Ready;
		RecoveryObstacle = null;
	}
	/// <summary>
	/// Ready and Stunned use their own clip names; every other state plays a clip named after the
	/// enum value.
	/// </summary>
	string Clip(PhysicalPoseState s) => s switch {
		PhysicalPoseState.Ready => "Ready",
		PhysicalPoseState.Stunned => "StunLoop",
		_ => s.ToString()
	};
	/// <summary>
	/// Every state change goes through here: timers and obstacle reset, the clip restarts at frame
	/// 0 and is evaluated at once so rig.Apply sees the new pose.
	/// </summary>
	void Set(PhysicalPoseState value) {
		State = value;
		clock = recoveryRetryAt = 0;
		RecoveryObstacle = null;
		animator.Play(Clip(value),0,0);
		animator.Update(0);
		// For a 0.5 s clip the rate is 0.5 / 0.1 = 5, so Tick plays it at five times speed and it
		// ends as StunEnter does.
		if (value == PhysicalPoseState.StunEnter) stunEntryRate = animator.GetCurrentAnimatorStateInfo(0).length / StunEntrySeconds;
		rig.Apply();
		// The capsule is on only in Ready; every other state collides through the hulls.
		SetMovementCapsule(value == PhysicalPoseState.Ready);
		Changed?.Invoke(value);
	}
	/// <summary>
	/// Stops the walker and, if it is on a NavMesh, the agent, then tells the reaction player why.
	/// </summary>
	void Cancel(ReactionInterrupt reason) {
		walker.driveFromAgent = false;
		walker.enabled = false;
		if (walker.agent && walker.agent.enabled && walker.agent.isOnNavMesh) walker.agent.isStopped = true;
		reactions?.Interrupt(reason);
	}
	/// <summary>
	/// The stun timer only grows: with 2 s left, Stun(0.5) keeps 2. A new stun only starts from
	/// Ready, GetUp or StunExit; in other states the call just extends the timer.
	/// </summary>
	public void Stun(float seconds, Matrix4x4[] currentPose = null) {
		stunRemaining = Mathf.Max(stunRemaining, seconds);
		if (State != PhysicalPoseState.Ready && State != PhysicalPoseState.GetUp && State != PhysicalPoseState.StunExit) return;
		Cancel(ReactionInterrupt.Stun);
		if (State == PhysicalPoseState.Ready) {
			// Pose source falls back from the argument to CurrentPose to the rig source's native
			// pose.
			rig.Capture(currentPose ?? CurrentPose?.Invoke() ?? rig.source.NativeWorld);
			rig.recovering = false;
			rig.fold = 0;
		} else if (State == PhysicalPoseState.GetUp || State == PhysicalPoseState.StunExit) {
			// From the get-up states the rig's current world pose is captured, so the collapse
			// starts where standing up left off.
			rig.Capture(rig.World);
			rig.recovering = false;
			rig.fold = 0;
		}
		recoveryHeadingAttempt = 0;
		quiet = 0;
		body.isKinematic = false;
		body.useGravity = nativePhysics;
		RecoverBlocked = false;
		Set(held ? PhysicalPoseState.Held : PhysicalPoseState.StunEnter);
	}
	public void SetHeld(bool value) {
		// Grabbed mid-recovery: held is cleared so Stun enters StunEnter, then set again, so after
		// 0.1 s Tick moves on to Held.
		if (value && (State == PhysicalPoseState.GetUp || State == PhysicalPoseState.StunExit)) {
			held = false;
			Stun(0.3f);
			held = true;
			Cancel(ReactionInterrupt.Grab);
			return;
		}
		held = value;
		if (value) {
			// From Ready, held is already true, so Stun goes straight to Held and the branch below
			// only reapplies the rig.
			if (State == PhysicalPoseState.Ready) Stun(0.3f);
			Cancel(ReactionInterrupt.Grab);
			body.isKinematic = false;
			body.useGravity = nativePhysics;
			rig.fold = 1;
			if (State != PhysicalPoseState.Held) Set(PhysicalPoseState.Held);
			else rig.Apply();
		} else {
			// Releasing always falls, whatever the state; contact data is cleared so Fall must
			// find fresh ground before Land.
			Cancel(ReactionInterrupt.Grab);
			body.isKinematic = false;
			body.useGravity = nativePhysics;
			rig.fold = 1;
			recoveryHeadingAttempt = 0;
			groundContact = false;
			contactAge = 10;
			quiet = 0;
			Set(PhysicalPoseState.Fall);
		}
	}
	public bool TryAttack() {
		return false;
	}
	/// <summary>
	/// Puts the body straight into Ready without the get-up sequence, clearing every recovery flag
	/// and stopping its motion.
	/// </summary>
	internal void ReplantAfterEscape() {
		held = groundContact = false;
		clock = stunRemaining = quiet = recoveryRetryAt = 0;
		contactAge = 10f;
		recoveryHeadingAttempt = 0;
		RecoverBlocked = false;
		BlockReason = null;
		RecoveryObstacle = null;
		rig.fold = 0;
		rig.recovering = false;
		rig.headNod = 0;
		body.isKinematic = false;
		body.useGravity = nativePhysics;
		body.velocity = Vector3.zero;
		body.angularVelocity = Vector3.zero;
		body.WakeUp();
		// State is set directly, so no clip is played; the capsule and Changed are handled by
		// hand.
		if (State != PhysicalPoseState.Ready) {
			RecoveryCount++;
			State = PhysicalPoseState.Ready;
			SetMovementCapsule(true);
			Changed?.Invoke(State);
		} else if (MovementCapsule) BeginReadyTiltActivation();
		NavigationResume?.Invoke(body.position);
		reactions?.Controller.ReadyAfterInterrupt(Time.timeAsDouble);
	}
	/// <summary>
	/// Runs once; later calls return early. State is set directly, so no clip plays and Tick stops.
	/// </summary>
	public void Die() {
		if (State == PhysicalPoseState.Dead) return;
		Cancel(ReactionInterrupt.Death);
		rig.Capture(CurrentPose?.Invoke() ?? rig.World ?? rig.source.NativeWorld);
		rig.recovering = false;
		rig.fold = 1;
		rig.Apply();
		held = false;
		body.isKinematic = false;
		// Tick stops for Dead, so the built-in gravity carries the corpse.
		body.useGravity = true;
		SetMovementCapsule(false);
		State = PhysicalPoseState.Dead;
		Changed?.Invoke(State);
	}
	const float SupportRayStart = 0.65f;
	void OnCollisionStay(Collision c) => Contact(c);
	void OnCollisionEnter(Collision c) => Contact(c);
	/// <summary>
	/// Only collisions on support layers count; the first contact whose normal has y above 0.45,
	/// about 63 degrees from vertical, marks ground and stamps contactAge.
	/// </summary>
	void Contact(Collision c) {
		if ((supportMask.value & (1 << c.gameObject.layer)) == 0) return;
		var n = c.GetContacts(contacts);
		for (var i = 0; i < n; i++) if (contacts[i].normal.y > 0.45f) {
			groundContact = true;
			contactAge = 0;
			LastContact = c.gameObject.name;
			return;
		}
	}
	/// <summary>
	/// The ray starts 0.65 above p and reaches 2.15, so it covers p.y + 0.65 down to p.y − 1.5;
	/// only surfaces with normal y above 0.8, under about 37 degrees of slope, give a height.
	/// </summary>
	bool Height(Vector3 p, out float y) {
		if (Physics.Raycast(p + Vector3.up * SupportRayStart, Vector3.down, out var hit, 2.15f, supportMask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.8f) { y = hit.point.y; return true; }
		y = 0; return false;
	}
	/// <summary>
	/// True when nothing in solidMask penetrates deeper than tolerance; on failure it fills
	/// clearanceObstacle, LastBlockLayer and BlockReason. With observeAccepted, even accepted
	/// depths raise MaxObservedPenetration.
	/// </summary>
	public bool Clear(float tolerance = ClearanceTolerance, bool observeAccepted = false) {
		LastBlockLayer = -1;
		clearanceObstacle = null;
		// Syncs transforms so poses just set through transform and rig.Apply are seen by the
		// queries.
		Physics.SyncTransforms();
		if (MovementCapsule) return CapsuleClear(tolerance,false,observeAccepted);
		for (var h = 0; h < hulls.Length; h++) {
			var hull = hulls[h];
			var b = hull.bounds;
			// Axis-aligned hull bounds padded by 2 mm find candidates; ComputePenetration then
			// gives the exact depth.
			var count = Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.002f, nearby, Quaternion.identity, solidMask, QueryTriggerInteraction.Ignore);
			if (count == nearby.Length) { BlockReason = "query-overflow"; return false; }
			for (var i = 0; i < count; i++) {
				if (nearby[i].attachedRigidbody == body) continue;
				if (Physics.ComputePenetration(hull, hull.transform.position, hull.transform.rotation, nearby[i], nearby[i].transform.position, nearby[i].transform.rotation, out var _, out var depth)) {
					if (observeAccepted) MaxObservedPenetration = Mathf.Max(MaxObservedPenetration, depth);
					if (depth > tolerance) { clearanceObstacle = nearby[i]; LastBlockLayer = nearby[i].gameObject.layer; BlockReason = hull.name + " vs " + nearby[i].name + " depth=" + depth; return false; }
				}
			}
		}
		return true;
	}
	/// <summary>
	/// Only colliders without a rigidbody that are not under this transform count, and depth must
	/// reach minimumDepth. Hull bounds are stored in hullBounds, so it needs the arrays from
	/// Prepare.
	/// </summary>
	public bool EmbeddedInLevel(float minimumDepth = ClearanceTolerance) {
		if (MovementCapsule) return !CapsuleClear(minimumDepth,true,false);
		var bounds = new Bounds(transform.position, Vector3.zero);
		for (var h = 0; h < hulls.Length; h++) {
			var hull = hulls[h];
			if (!hull || !hull.enabled) continue;
			hullBounds[h] = hull.bounds;
			bounds.Encapsulate(hullBounds[h]);
		}
		// One box around the union of all enabled hull bounds gathers candidates; each is then
		// checked only against hulls whose bounds intersect it.
		var count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents, liftNearby, Quaternion.identity, solidMask, QueryTriggerInteraction.Ignore);
		for (var i = 0; i < count; i++) {
			var colliderA = liftNearby[i];
			if (!colliderA || colliderA.attachedRigidbody || colliderA.transform.IsChildOf(transform)) continue;
			var otherBounds = colliderA.bounds;
			for (var h = 0; h < hulls.Length; h++) {
				var hull = hulls[h];
				if (!hull || !hull.enabled || !hullBounds[h].Intersects(otherBounds)) continue;
				if (Physics.ComputePenetration(hull, hull.transform.position, hull.transform.rotation, colliderA, colliderA.transform.position, colliderA.transform.rotation, out var _, out var depth) && depth >= minimumDepth) return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Capsule form of Clear; staticOnly skips any collider with a rigidbody, as EmbeddedInLevel
	/// needs.
	/// </summary>
	bool CapsuleClear(float tolerance,bool staticOnly,bool observeAccepted) {
		var capsule = MovementCapsule;
		MovementCapsuleShape(out var start,out var end,out var radius);
		var count = Physics.OverlapCapsuleNonAlloc(start,end,radius,nearby,MovementWorldMask,QueryTriggerInteraction.Ignore);
		if (count == nearby.Length) {BlockReason = "capsule-query-overflow";return false;}
		for (var i=0;i<count;i++) {
			var other = nearby[i];
			if (other.attachedRigidbody == body || staticOnly && other.attachedRigidbody) continue;
			if (Physics.ComputePenetration(capsule,capsule.transform.position,capsule.transform.rotation,other,other.transform.position,other.transform.rotation,out var _,out var depth)) {
				if (observeAccepted) MaxObservedPenetration = Mathf.Max(MaxObservedPenetration,depth);
				if (depth > tolerance) {clearanceObstacle = other;LastBlockLayer = other.gameObject.layer;BlockReason = "movement capsule vs "+other.name+" depth="+depth;return false;}
			}
		}
		return true;
	}
	/// <summary>
	/// Each bit k of valid stands for a lift of (k + 1) × 0.01 m; every hull clears the bits where
	/// it would still penetrate, and the smallest surviving lift is returned. If lifts 0.01 to 0.03
	/// collide, bits 0 to 2 go and 0.04 is returned.
	/// </summary>
	bool TryLiftClearance(out float lift) {
		lift = 0f;
		var valid = (uint)((1 << LiftSteps) - 1);
		var up = Vector3.up * 0.125f;
		foreach (var hull in hulls) {
			var b = hull.bounds;
			// Centre raised by 0.125 and extents by 0.125 keep the box bottom in place and raise
			// its top by 0.25, covering every tested lift.
			var count = Physics.OverlapBoxNonAlloc(b.center + up, b.extents + up + Vector3.one * 0.002f, liftNearby, Quaternion.identity, solidMask, QueryTriggerInteraction.Ignore);
			if (count == liftNearby.Length) { BlockReason = "lift-query-overflow"; return false; }
			var hp = hull.transform.position;
			var hr = hull.transform.rotation;
			for (var i = 0; i < count && valid != 0; i++) {
				var other = liftNearby[i];
				if (other.attachedRigidbody == body) continue;
				var op = other.transform.position;
				var or = other.transform.rotation;
				for (var step = 0; step < LiftSteps; step++) {
					var bit = 1u << step;
					if ((valid & bit) == 0) continue;
					var point = hp + Vector3.up * ((step + 1) * LiftStep);
					if (Physics.ComputePenetration(hull, point, hr, other, op, or, out var _, out var depth) && depth > ClearanceTolerance) valid &= ~bit;
				}
			}
			// Once every candidate lift is blocked, later hulls cannot help.
			if (valid == 0) return false;
		}
		for (var step = 0; step < LiftSteps; step++) if (((int)valid & (1 << step)) != 0) { lift = (step + 1) * LiftStep; return true; }
		return false;
	}
	/// <summary>
	/// Returns the root height at which every hull vertex sits at least 4 mm above the support
	/// straight below it, or negative infinity if no vertex has support. A vertex 0.3 below the
	/// root over ground at 1.0 asks for 1.0 + 0.3 + 0.004 = 1.304.
	/// </summary>
	float FitHeight() {
		var answer = float.NegativeInfinity;
		var bodyY = transform.position.y;
		var probe = supportLevel + SupportRayStart;
		for (var h = 0; h < hulls.Length; h++) {
			var matrix = hulls[h].transform.localToWorldMatrix;
			var points = vertices[h];
			for (var i = 0; i < points.Length; i++) {
				var point = matrix.MultiplyPoint3x4(points[i]);
				var height = point.y - bodyY;
				// A hit can be no higher than the ray start, probe, so if even that bound cannot
				// beat the current answer the raycast is skipped.
				if (probe - height + 0.0041f <= answer) continue;
				if (!Height(new Vector3(point.x, supportLevel, point.z), out var support)) continue;
				answer = Mathf.Max(answer, support - height + 0.004f);
			}
		}
		return answer;
	}
	/// <summary>
	/// Tries one standing pose: the walker places it on the ground under the root at the next
	/// candidate heading, and the native pose is captured and checked with Clear. The transform is
	/// always put back and the rig refolded; only a clear pose makes the body kinematic and enters
	/// GetUp.
	/// </summary>
	bool BeginRecovery() {
		RecoveryObstacle = null;
		if (!Height(transform.position, out var support)) { BlockReason = "no recovery support beneath body"; return false; }
		var original = transform.position;
		var originalRotation = transform.rotation;
		if (recoveryHeadingAttempt == 0) {
			var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
			// Flattened forward, or world forward when the body faces almost straight up or down.
			recoveryHeading = Quaternion.LookRotation(forward.sqrMagnitude < .1f ? Vector3.forward : forward.normalized);
		}
		var candidateHeading = recoveryHeading * Quaternion.Euler(0, recoveryHeadingOffsets[recoveryHeadingAttempt], 0);
		// The index advances before the test, so a failed call leaves the next offset for the
		// retry.
		recoveryHeadingAttempt = (recoveryHeadingAttempt + 1) % recoveryHeadingOffsets.Length;
		var accepted = false;
		walker.guard.BlockingCollider = null;
		try {
			walker.Initialize(new Vector3(original.x, support, original.z), candidateHeading);
			supportLevel = support;
			recoveryRotation = candidateHeading;
			rig.Capture(rig.source.NativeWorld, true);
			accepted = Clear(ClearanceTolerance);
			RecoveryObstacle = clearanceObstacle;
		} catch (Exception exception) {
			// Any exception from the walker counts as a block, with its message as the reason.
			BlockReason = exception.Message;
			RecoveryObstacle = walker.guard.BlockingCollider;
		}
		StandingRecoveryObstacle = accepted ? null : RecoveryObstacle;
		transform.SetPositionAndRotation(original, originalRotation);
		rig.fold = 1; rig.recovering = true; rig.Apply(); Physics.SyncTransforms();
		if (!accepted) {
			RecoverBlocked = true;
			return false;
		}
		body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; body.isKinematic = true;
		extension = 0; recoveryProgressAt = 0; recoveryRefolding = false; RecoverBlocked = false; BlockReason = null;
		Set(PhysicalPoseState.GetUp);
		return true;
	}
	/// <summary>
	/// Marks the get-up blocked and retries 0.2 s later; after 1.5 s with no progress it switches
	/// to refolding. StandingRecoveryObstacle keeps its last value when obstacle is null.
	/// </summary>
	void PauseRecovery(Collider obstacle) {
		RecoveryObstacle = obstacle;
		if (obstacle) StandingRecoveryObstacle = obstacle;
		RecoverBlocked = true;
		if (clock - recoveryProgressAt >= RecoveryStallSeconds) recoveryRefolding = true;
		recoveryRetryAt = clock + RecoveryRetrySeconds;
	}
	/// <summary>
	/// Folds back at 2 per second, 0.5 s from 0 to 1, reverting any step that penetrates. Once
	/// fully folded it makes the body dynamic and returns to Stunned, which must settle again
	/// before the next BeginRecovery.
	/// </summary>
	void RefoldRecovery(float dt) {
		var before = rig.fold;
		if (before < 1f) {
			rig.fold = Mathf.MoveTowards(before, 1f, dt * 2f);
			rig.Apply();
			if (!Clear(ClearanceTolerance)) {
				rig.fold = before; rig.Apply(); Physics.SyncTransforms();
				PauseRecovery(clearanceObstacle);
				return;
			}
		}
		RecoverBlocked = false; RecoveryObstacle = null;
		if (rig.fold < 1f) return;
		body.isKinematic = false; quiet = 0;
		Set(PhysicalPoseState.Stunned);
	}
	/// <summary>
	/// One get-up step: turn toward the chosen heading at 150 degrees per second, unfold only once
	/// within 1 degree of it, fit the root height to the ground and accept the step only if it
	/// clears.
	/// </summary>
	void Recover(float dt) {
		if (recoveryRefolding) { RefoldRecovery(dt); return; }
		var originalPosition = transform.position;
		var originalRotation = transform.rotation;
		var originalFold = rig.fold;
		var targetRotation = Quaternion.RotateTowards(originalRotation, recoveryRotation, dt * 150f);
		var nextExtension = extension;
		// Extension grows by dt / 0.85, so a full stand takes 0.85 s once aligned.
		if (Quaternion.Angle(targetRotation, recoveryRotation) < 1f) nextExtension = Mathf.Min(1f, extension + dt / .85f);
		// Fold is 1 minus smoothstep of extension: 0.5 gives 0.5, 0.25 gives 1 − 0.15625 =
		// 0.84375.
		animator.Play("GetUp", 0, nextExtension); animator.Update(0); rig.fold = 1f - nextExtension * nextExtension * (3f - 2f * nextExtension);
		transform.rotation = targetRotation; rig.Apply();
		var target = FitHeight();
		// No support under any vertex: restore the pose and fall.
		if (float.IsNegativeInfinity(target)) {
			transform.SetPositionAndRotation(originalPosition,originalRotation);
			rig.fold=originalFold;rig.Apply();Set(PhysicalPoseState.Fall);body.isKinematic=false;return;
		}
		transform.position = new Vector3(originalPosition.x,target,originalPosition.z);rig.Apply();
		// Only a block by a support layer may be solved by lifting, adding the smallest clear lift
		// to the target.
		if (!Clear(ClearanceTolerance) && LastBlockLayer >= 0 && (supportMask.value & (1 << LastBlockLayer)) != 0 && TryLiftClearance(out var liftOffset)) target += liftOffset;
		// Actual rise is limited to 2.5 m/s toward the target.
		var position = new Vector3(originalPosition.x,Mathf.MoveTowards(originalPosition.y,target,dt*2.5f),originalPosition.z);
		transform.position = position; rig.Apply();
		// Still below target or penetrating: rotation and fold go back, and only an upward gain
		// that clears at 8 mm is kept as progress; otherwise everything reverts and the get-up
		// pauses.
		if (target > position.y + .001f || !Clear(ClearanceTolerance)) {
			var obstacle = clearanceObstacle;
			transform.SetPositionAndRotation(new Vector3(originalPosition.x, Mathf.Max(originalPosition.y, position.y), originalPosition.z), originalRotation);
			rig.fold = originalFold; rig.Apply(); var valid = position.y > originalPosition.y + .001f;
			if (!Clear(0.008f)) { obstacle = clearanceObstacle; transform.SetPositionAndRotation(originalPosition, originalRotation); rig.Apply(); valid = false; }
			if (valid) { recoveryProgressAt = clock; RecoverBlocked = false; RecoveryObstacle = obstacle; }
			else PauseRecovery(obstacle);
			return;
		}
		// Any change in extension, rotation or height counts as progress and holds off refolding.
		if (nextExtension > extension || Quaternion.Angle(originalRotation, targetRotation) > LiftStep || Mathf.Abs(position.y - originalPosition.y) > .001f) recoveryProgressAt = clock;
		extension = nextExtension; RecoverBlocked = false; RecoveryObstacle = null;
		// Fully extended and within 12 mm of the target: the walker places the standing pose, and
		// if it clears the rig takes the native pose unfolded and enters StunExit.
		if (nextExtension >= 1f && Mathf.Abs(position.y - target) < .012f) {
			walker.guard.BlockingCollider = null;
			try {
				walker.Initialize(position, recoveryRotation);
				if (Clear(ClearanceTolerance)) {
					rig.Capture(rig.source.NativeWorld,true);rig.fold=0;rig.Apply();BlockReason=null;Set(PhysicalPoseState.StunExit);return;
				}
				RecoveryObstacle = clearanceObstacle;
			} catch (InvalidOperationException exception) {
				BlockReason = exception.Message;RecoveryObstacle = walker.guard.BlockingCollider;
			}
			transform.SetPositionAndRotation(position,targetRotation);rig.Apply();PauseRecovery(RecoveryObstacle);
		}
	}
	void FixedUpdate() => Tick(Time.fixedDeltaTime);
	/// <summary>
	/// Public so it can also be stepped by hand; it does nothing in Ready, Disabled or Dead. GetUp
	/// is handled only by Recover, which waits for the retry time.
	/// </summary>
	public void Tick(float dt) {
		if (State is PhysicalPoseState.Ready or PhysicalPoseState.Disabled or PhysicalPoseState.Dead) return;
		clock += dt; stunRemaining = Mathf.Max(0, stunRemaining - dt); contactAge += dt;
		if (State == PhysicalPoseState.GetUp) {
			if (clock >= recoveryRetryAt) Recover(dt);
			return;
		}
		// The small epsilon lets accumulated steps such as 5 × 0.02 end StunEnter even if they sum
		// just under 0.1.
		if (State == PhysicalPoseState.StunEnter && clock + 0.000001f >= StunEntrySeconds) Set(held ? PhysicalPoseState.Held : PhysicalPoseState.Stunned);
		else {
			var beforeFold = rig.fold; var beforeNod = rig.headNod;
			animator.Update(State == PhysicalPoseState.StunEnter ? dt * stunEntryRate : dt);
			// Rig is reapplied only when the animator step changed fold or head nod.
			if (rig.fold != beforeFold || rig.headNod != beforeNod) rig.Apply();
		}
		if (!nativePhysics && !body.isKinematic) body.AddForce(Vector3.down * gravity, ForceMode.Acceleration);
		// Supported means a ground contact in the last 0.08 s, or a ground contact flag while the
		// body sleeps.
		var support = contactAge < 0.08f || groundContact && body.IsSleeping();
		// Still means speed under 0.35 m/s and angular speed under 0.8 rad/s.
		quiet = support && body.velocity.sqrMagnitude < .1225f && body.angularVelocity.sqrMagnitude < .64f ? quiet + dt : 0;
		// While held no other transition runs; StunEnter finishes first.
		if (held) { if (State != PhysicalPoseState.StunEnter && State != PhysicalPoseState.Held) Set(PhysicalPoseState.Held); return; }
		// Fall lands on support, Land becomes Stunned after 0.22 s, Stunned starts recovery once
		// stun is over and the body has been quiet for 0.25 s, and StunExit returns to Ready after
		// 0.16 s.
		if (State == PhysicalPoseState.Fall && support) Set(PhysicalPoseState.Land);
		else if (State == PhysicalPoseState.Land && clock > .22f) Set(PhysicalPoseState.Stunned);
		else if (State == PhysicalPoseState.Stunned && stunRemaining <= 0 && quiet > 0.25f && clock >= recoveryRetryAt && !BeginRecovery()) { RecoverBlocked = true; recoveryRetryAt = clock + RecoveryRetrySeconds; }
		else if (State == PhysicalPoseState.StunExit && clock > .16f) { rig.fold = 0; walker.enabled = !nativePhysics; body.isKinematic = !nativePhysics; RecoveryCount++; Set(PhysicalPoseState.Ready); NavigationResume?.Invoke(transform.position); reactions?.Controller.ReadyAfterInterrupt(Time.timeAsDouble); }
	}
	/// <summary>
	/// Capsule off always; from any state but Ready the body is cancelled and marked Disabled so
	/// Tick stops.
	/// </summary>
	void OnDisable() {
		SetMovementCapsule(false);
		if (State == PhysicalPoseState.Ready) return;
		Cancel(ReactionInterrupt.Despawn);
		body.useGravity = !nativePhysics && !body.isKinematic;
		State = PhysicalPoseState.Disabled;
	}
	const RigidbodyConstraints ReadyTiltAxes = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
	/// <summary>
	/// Largest tilt from vertical, in degrees, at which the lock may engage.
	/// </summary>
	const float ReadyTiltAngle = 0.5f;
	/// <summary>
	/// Only the freeze bits this code added, so constraints set by others are left alone on
	/// release.
	/// </summary>
	RigidbodyConstraints ownedReadyTiltBits;
	bool readyTiltPending;
	bool readyTiltOriginalAutomatic;
	double readyTiltUntil;
	double readyTiltRetryAt;
	float readyTiltMass;
	Vector3 readyTiltOriginalTensor;
	Vector3 readyTiltAppliedTensor;
	Quaternion readyTiltOriginalRotation;
	internal bool ReadyTiltLockActive => (int)ownedReadyTiltBits != 0;
	internal bool ReadyTiltLockPending => readyTiltPending;
	internal RigidbodyConstraints ReadyTiltOwnedBits => ownedReadyTiltBits;
	internal int ReadyTiltActivations {get;private set;}
	internal int ReadyTiltReleases {get;private set;}
	internal string ReadyTiltLastReason {get;private set;}
	/// <summary>
	/// Arms the lock only for a dynamic, native-physics, Ready body on the master client or in
	/// single player.
	/// </summary>
	void BeginReadyTiltActivation() {
		if (ReadyTiltLockActive || !nativePhysics || !body || body.isKinematic || State != PhysicalPoseState.Ready || !SemiFunc.IsMasterClientOrSingleplayer()) return;
		readyTiltPending = true;
		readyTiltUntil = 0;
		readyTiltRetryAt = 0;
		ReadyTiltLastReason = "waiting-for-checked-ready-pose";
	}
	/// <summary>
	/// Called repeatedly: releases the lock when its conditions end, checks that an active lock is
	/// still intact, and while pending retries every 0.1 s within a 1 s window.
	/// </summary>
	internal void UpdateReadyTiltLock(bool authority,bool nativeReady,bool grabbed) {
		if (!ReadyTiltLockActive && !readyTiltPending) return;
		if (!authority || !nativePhysics || !body || body.isKinematic || State != PhysicalPoseState.Ready || !MovementCapsule || grabbed) {
			ReleaseReadyTiltLock(grabbed ? "native-grab" : "not-dynamic-ready-authority");
			return;
		}
		if (!nativeReady) {
			if (ReadyTiltLockActive) ReleaseReadyTiltLock("native-state-inactive");
			else readyTiltUntil = 0;
			return;
		}
		if (ReadyTiltLockActive) {
			// A mass change, or constraints or inertia that no longer match what was set, means
			// someone else changed the body, so the lock lets go.
			if (!Mathf.Approximately(body.mass,readyTiltMass)) ReleaseReadyTiltLock("native-mass-changed");
			else if (((int)body.constraints & (int)ReadyTiltAxes) != (int)ownedReadyTiltBits || !OwnsReadyTiltInertia()) ReleaseReadyTiltLock("external-angular-state");
			return;
		}
		var now = Time.timeAsDouble;
		// The window starts at the first call with nativeReady, and restarts if nativeReady drops
		// before engaging.
		if (readyTiltUntil == 0) {
			readyTiltUntil = now + 1;
			readyTiltRetryAt = now + 0.1;
		}
		if (now >= readyTiltUntil) {
			readyTiltPending = false;
			ReadyTiltLastReason = "ready-window-expired:" + ReadyTiltLastReason;
			return;
		}
		if (now < readyTiltRetryAt) return;
		readyTiltRetryAt = now + 0.1;
		// Any existing rotation freeze cancels the lock entirely rather than merging with it.
		if (((int)body.constraints & (int)(RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationY | RigidbodyConstraints.FreezeRotationZ)) != 0) {
			ReleaseReadyTiltLock("existing-angular-constraint");
			return;
		}
		if (Vector3.Angle(body.rotation * Vector3.up,Vector3.up) > ReadyTiltAngle) {
			ReadyTiltLastReason = "ready-body-tilted";
			return;
		}
		var guard = walker ? walker.guard : null;
		if (!guard) {
			ReleaseReadyTiltLock("missing-ready-skin-guard");
			return;
		}
		var terrain = guard.terrainMask;
		var turning = guard.TurningSupportMask;
		var pursuit = guard.PursuitSupportMask;
		var blocking = guard.BlockingCollider;
		// The guard is briefly pointed at this component's masks, and every field,
		// BlockingCollider included, is restored even if Clear throws.
		try {
			guard.terrainMask = solidMask;
			guard.TurningSupportMask = supportMask;
			guard.PursuitSupportMask = default;
			if (!guard.Clear()) {
				ReadyTiltLastReason = "ready-skin:" + guard.LastFailure;
				return;
			}
		} finally {
			guard.terrainMask = terrain;
			guard.TurningSupportMask = turning;
			guard.PursuitSupportMask = pursuit;
			guard.BlockingCollider = blocking;
		}
		var tensor = body.inertiaTensor;
		var rotation = body.inertiaTensorRotation;
		// Locked axes then rotate about the world axes, so the diagonal inertia is set with
		// identity rotation.
		var applied = ReadyTiltDiagonal(tensor,rotation);
		if (!PositiveFinite(applied.x) || !PositiveFinite(applied.y) || !PositiveFinite(applied.z) || !PositiveFinite(body.mass)) {
			ReleaseReadyTiltLock("invalid-ready-inertia");
			return;
		}
		readyTiltOriginalAutomatic = body.automaticInertiaTensor;
		readyTiltOriginalTensor = tensor;
		readyTiltOriginalRotation = rotation;
		readyTiltAppliedTensor = applied;
		readyTiltMass = body.mass;
		body.inertiaTensorRotation = Quaternion.identity;
		body.inertiaTensor = applied;
		ownedReadyTiltBits = ReadyTiltAxes & ~body.constraints;
		body.constraints |= ownedReadyTiltBits;
		readyTiltPending = false;
		ReadyTiltActivations++;
		ReadyTiltLastReason = "ready-lock-active";
	}
	/// <summary>
	/// Clears pending in any case; when locked it removes only the owned freeze bits and restores
	/// inertia only if it is still the value set here.
	/// </summary>
	internal void ReleaseReadyTiltLock(string reason) {
		if (!ReadyTiltLockActive && !readyTiltPending) return;
		readyTiltPending = false;
		ReadyTiltLastReason = reason;
		if (!ReadyTiltLockActive) return;
		if (body) {
			var ownsInertia = OwnsReadyTiltInertia();
			body.constraints &= ~ownedReadyTiltBits;
			if (ownsInertia) {
				if (readyTiltOriginalAutomatic) { body.ResetInertiaTensor();body.automaticInertiaTensor = true; }
				else { body.inertiaTensor = readyTiltOriginalTensor;body.inertiaTensorRotation = readyTiltOriginalRotation;body.automaticInertiaTensor = false; }
			}
		}
		ownedReadyTiltBits = 0;
		ReadyTiltReleases++;
	}
	/// <summary>
	/// False when Unity computes inertia automatically, the rotation is not identity or any moment
	/// differs from the applied one.
	/// </summary>
	bool OwnsReadyTiltInertia() {
		if (body.automaticInertiaTensor) return false;
		var tensor = body.inertiaTensor;
		var rotation = body.inertiaTensorRotation;
		if (Quaternion.Angle(rotation,Quaternion.identity) >= LiftStep) return false;
		return ReadyTiltMomentMatches(tensor.x,readyTiltAppliedTensor.x,RigidbodyConstraints.FreezeRotationX) &&
		       ReadyTiltMomentMatches(tensor.y,readyTiltAppliedTensor.y,0) &&
		       ReadyTiltMomentMatches(tensor.z,readyTiltAppliedTensor.z,RigidbodyConstraints.FreezeRotationZ);
	}
	/// <summary>
	/// A zero moment is accepted on an axis the lock froze; otherwise the tolerance is 0.1% with a
	/// floor of 0.001, so 2 allows ±0.002.
	/// </summary>
	bool ReadyTiltMomentMatches(float actual,float expected,RigidbodyConstraints axis) => actual == 0 && (ownedReadyTiltBits & axis) != 0 || Mathf.Abs(actual - expected) <= Mathf.Max(0.001f,expected * 0.001f);
	/// <summary>
	/// NaN fails value &gt; 0, so it is rejected too.
	/// </summary>
	static bool PositiveFinite(float value) => value > 0 && !float.IsInfinity(value);
	/// <summary>
	/// Diagonal of R·diag(tensor)·Rᵀ, dropping the off-diagonal terms; identity rotation returns
	/// the tensor unchanged, and 90 degrees about Y swaps the X and Z moments.
	/// </summary>
	static Vector3 ReadyTiltDiagonal(Vector3 tensor,Quaternion rotation) {
		var x = rotation * Vector3.right;
		var y = rotation * Vector3.up;
		var z = rotation * Vector3.forward;
		return new Vector3(tensor.x*x.x*x.x + tensor.y*y.x*y.x + tensor.z*z.x*z.x,tensor.x*x.y*x.y + tensor.y*y.y*y.y + tensor.z*z.y*z.y,tensor.x*x.z*x.z + tensor.y*y.z*y.z + tensor.z*z.z*z.z);
	}
}
