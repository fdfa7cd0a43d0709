using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Obruchnik.Runtime;

[DefaultExecutionOrder(-350)]
public sealed class ObruchnikAutomaticCombat : MonoBehaviour {
	internal const float DropSoleTolerance = 0.015f;
	public ObruchnikGameAdapter bridge;
	public ObruchnikNavigationAdapter navigation;
	public ObruchnikAuthoredLocomotion locomotion;
	private static readonly Func<PlayerAvatar, bool> dead = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("deadSet");
	private static readonly Func<PlayerAvatar, bool> disabled = ObruchnikNativeFields.Reader<PlayerAvatar, bool>("isDisabled");
	private bool enteredLowerForReturn;
	private bool unchangedReturnAwaitingSupport;
	private bool unarmedPlayerReturnObstruction;
	private ObruchnikCombatQueryRig query;
	private ObruchnikCombatPoseBank bank;
	private ObruchnikCombatPreparedPhase building;
	private ObruchnikCombatPoseTransaction transaction;
	private readonly Dictionary<CombatPhase, ObruchnikCombatPreparedPhase> prepared = new();
	private readonly List<Played> trail = new();
	private PlayerAvatar target;
	private Vector3 entryVolumePosition, entryVolumeScale;
	private bool capturedVolume;
	public ObruchnikCombatCycle Cycle { get; } = new();
	private long life;
	private int buildAt, frame, finishedDamage, finishedNominal, finishedTumbles;
	private CombatPhase playing;
	private bool braking, readyForPlayback, playbackStarted;
	private bool returnComplete, cancelCounted;
	private bool postLowerChecked, postLowPrepared;
	private double retryAt, brakeUntil, nextDiagnostic;
	private double nextReturnDiagnostic;
	private CombatPoseCommit? lastReturnDiagnosticResult;
	private string lastReturnDiagnosticFailure;
	private bool? lastReturnDiagnosticRebase;
	private CombatStamp lastReturnDiagnosticStamp;
	private double nextUnchangedReturnDiagnostic;
	private CombatStamp unchangedReturnDiagnosticStamp;
	private string unchangedReturnDiagnosticReason;
	private ObruchnikCombatQueryRig.EntryResidual unchangedReturnDiagnosticResidual;
	private static readonly CombatPhase[] lowPhases = { CombatPhase.Prepare, CombatPhase.Warn, CombatPhase.Lower, CombatPhase.Rise };

	// True while this unit owns the authored pose. Native walk, pursuit and attack stay off.
	public bool OwnsPose { get; private set; }
	internal CombatMotionControl MotionControl {
		get {
			// A standing or door strike reports gait control even though OwnsPose is also true.
			if (standingStrike != null)
				return Cycle.AllowHighMovement
					? CombatMotionControl.ArmsOverGait
					: CombatMotionControl.StopWithGait;
			if (OwnsPose)
				return CombatMotionControl.FullBody;
			return braking
				? CombatMotionControl.BrakeForDrop
				: CombatMotionControl.Navigation;
		}
	}
	// One combat-owned predicate prevents every next-point producer from restarting before impact.
	public bool WantsStop => MotionControl switch {
		CombatMotionControl.FullBody or
		CombatMotionControl.BrakeForDrop or CombatMotionControl.StopWithGait => true,
		_ => false
	};
	private bool UsesGait => standingStrike != null;
	// Normal drops retain the captured footing. Pounces record their measured release attitude.
	public Quaternion HoldRotation { get; private set; }
	public float SupportHeight { get; private set; }
	public int Attempts { get; private set; }
	public int Warnings { get; private set; }
	public int CompletedSeries { get; private set; }
	public int CancelledSeries { get; private set; }
	public int PoseCommits { get; private set; }
	// Accounts must include damage from cancelled attempts because policy may arrive later.
	public int DamageRequests => finishedDamage + (transaction?.DamageRequests ?? 0)
		+ (standingStrike?.Damage.DamageRequests ?? 0);
	public int RequestedDamage => finishedNominal + (transaction?.RequestedDamage ?? 0)
		+ (standingStrike?.Damage.RequestedDamage ?? 0);
	public int TumbleRequests => finishedTumbles + (transaction?.TumbleRequests ?? 0);
	// These planning counters commonly rise during pathfinding. They are never RPC/send budgets.
	public int PreflightContactsWithoutPoint { get; private set; }
	public string LastFailure { get; private set; }
	public string LastCancellationFailure { get; private set; }
	public double MaximumPreparationCallMilliseconds { get; private set; }
	internal Collider LastWorldObstacle { get; private set; }
	public Vector3 FrozenAim { get; private set; }
	public Vector3 FrozenOrigin { get; private set; }
	public bool DamageArmed => OwnsPose && Cycle.DamageArmed && readyForPlayback;

	/// <summary>
	/// Only the master client or singleplayer counts as ready. On other peers FixedUpdate cancels
	/// any owned attempt with an Obstruction reason.
	/// </summary>
	bool NativeReady => bridge && bridge.isActiveAndEnabled && bridge.Initialized
		&& !bridge.Dead && bridge.poses.State == Obruchnik.Technical.PhysicalPoseState.Ready
		&& navigation && navigation.isActiveAndEnabled && navigation.Initialized
		&& locomotion && locomotion.isActiveAndEnabled && locomotion.Initialized
		&& SemiFunc.IsMasterClientOrSingleplayer()
		&& GameDirector.instance && GameDirector.instance.currentState == GameDirector.gameState.Main;

	bool Alive(PlayerAvatar player) => player && !dead(player) && !disabled(player) && player.playerHealth;
	/// <summary>
	/// Always false in terrain mode, whatever the offset.
	/// </summary>
	private bool TargetUnderCanopy(PlayerAvatar player) {
		var offset = player.transform.position - transform.position;
		return !locomotion.TerrainMode && ObruchnikStandingReach.UnderCanopy(
			Vector3.ProjectOnPlane(offset, Vector3.up).sqrMagnitude, offset.y);
	}
	private void OnEnable() {
		bridge = GetComponent<ObruchnikGameAdapter>();
		navigation = GetComponent<ObruchnikNavigationAdapter>();
		locomotion = GetComponent<ObruchnikAuthoredLocomotion>();
		if (bridge)
			bridge.CancelCombat += NativeCancel;
		Cycle.Changed += Changed;
		// Each enable gets a new life number, which the cue keys include.
		Cycle.BeginLife(++life, Time.timeAsDouble);
		playing = CombatPhase.Inactive;
	}
	private void Changed(CombatTransition change) {
		if (change.Phase == CombatPhase.Lower)
			enteredLowerForReturn = true;
		// These flags belong to one attempt and are cleared whenever a cycle returns to its start.
		if (change.Phase is CombatPhase.Inactive or CombatPhase.Idle or CombatPhase.Prepare)
			unchangedReturnAwaitingSupport = unarmedPlayerReturnObstruction = false;
		if (ObruchnikDiagnostics.Enabled)
			ObruchnikDiagnostics.Event(bridge, "combat-phase", new Newtonsoft.Json.Linq.JObject {
				["phase"] = change.Phase.ToString(), ["life"] = change.Stamp.Life,
				["cycle"] = change.Stamp.Cycle, ["sequence"] = change.Sequence,
				["target"] = Cycle.Intent.Target, ["low"] = Cycle.Intent.Low,
				["moving"] = Cycle.Intent.MovingHigh,
				["cancellation"] = Cycle.LastCancellation.ToString()
			});
		if (change.Phase == CombatPhase.Warn) {
			bridge.network?.BeginWarning(change);
			Warnings++;
			// At least one warning remains visible after attack cueing. Peers follow the same edge.
			Cue(Cycle.Intent.Low ? "lower_warn" : "tension");
		}
		if (change.Phase == CombatPhase.ThrustLeft || change.Phase == CombatPhase.ThrustRight)
			Cue("thrust");
		if (change.Phase == CombatPhase.RetractLeft || change.Phase == CombatPhase.RetractRight)
			Cue("retract");
	}
	private void OnDisable() {
		unchangedReturnAwaitingSupport = unarmedPlayerReturnObstruction = false;
		// The handler is removed before the cancel, so the despawn transition raises no cue or
		// phase event here.
		Cycle.Changed -= Changed;
		if (bridge)
			bridge.CancelCombat -= NativeCancel;
		Cycle.Cancel(CombatCancel.Despawn, Time.timeAsDouble);
		Release();
	}
	/*
	Standing attacks choose feet independently, then present one four-leg sheet.
	Normal gait supplies the combat sheet's stale balancing while protection and footing still
	validate every committed pose before park or damage can use it.
	*/
	public void NetworkChanged() {
		// Roster or authority movement voids this claim but must not demote full targeting.
		if (OwnsPose || braking) Cancel(CombatCancel.Requested, "network-roster-or-authority-changed");
	}

	// The recovery layer owns footing while concealment remains in effect. Releasing the pose then
	// permits native pursuit to resume naturally.
	internal void InterruptForFooting() {
		if (OwnsPose || braking)
			Cancel(CombatCancel.Stun, "recovering-footing");
	}

	internal bool LowStrikeActive => standingStrike is { PlayerVariant: CombatPoseVariant.Low };

	void NativeCancel() {
		// Order of precedence: death, despawn, then held before freeze before stun; anything else
		// is a plain request.
		if (!bridge || bridge.Dead) Cancel(CombatCancel.Death, "native-death");
		else if (!bridge.isActiveAndEnabled || !bridge.gameObject.activeInHierarchy)
			Cancel(CombatCancel.Despawn, "native-disabled");
		else {
			var state = bridge.poses.State;
			var limited = state != Obruchnik.Technical.PhysicalPoseState.Ready || bridge.enemy.IsStunned();
			var retreating = bridge.NativeHeld || state == Obruchnik.Technical.PhysicalPoseState.Held;
			var frozen = bridge.enemy.FreezeTimer > 0f;
			var reason = retreating ? CombatCancel.Grab : frozen ? CombatCancel.Freeze
				: limited ? CombatCancel.Stun : CombatCancel.Requested;
			Cancel(reason, "native-" + reason);
		}
	}
	private void Cancel(CombatCancel reason, string failure) {
		// Recomputed on every cancel, so the flag holds only for an obstruction during Prepare or
		// Warn whose failure string came from the player-rejection results built by the execute
		// and hold paths below. Any later cancel clears it.
		bool droppedReturnObstruction = reason == CombatCancel.Obstruction
			&& Cycle.Phase is CombatPhase.Prepare or CombatPhase.Warn;
		unarmedPlayerReturnObstruction = droppedReturnObstruction && (
			failure?.StartsWith("execute:Rejected:player:", StringComparison.Ordinal) == true
			|| failure?.StartsWith("hold:player:", StringComparison.Ordinal) == true);
		// Gait strikes keep only the current yaw as the hold rotation.
		if (UsesGait) HoldRotation = Quaternion.Euler(0, transform.eulerAngles.y, 0);
		// The cycle is cancelled before its phase is read below.
		LastFailure = LastCancellationFailure = failure; Cycle.Cancel(reason, Time.timeAsDouble);
		// Any cancel blocks a new selection for 2 s.
		braking = false; retryAt = Time.timeAsDouble + 2;
		// Repeated cancels of one attempt count once. The begin paths reset cancelCounted.
		if (!cancelCounted && OwnsPose) { CancelledSeries++; cancelCounted = true;
			Diagnostic("cancelled combat: " + failure); }
		// After Cycle.Cancel an inactive or suppressed cycle has nothing to walk back, so the pose
		// is released at once.
		if (Cycle.Phase is CombatPhase.Inactive or CombatPhase.Suppressed) { Release(); return; }
		if (bridge && bridge.audio) bridge.audio.CancelAttack();
		/*
		Pre-club cancellations must release on the safe-return tick. Setup normally records no
		trail, so lowering cannot identify the hull box it reserved.
		*/
		if (trail.Count == 0) {
			// A body dismissed from a blocked drop has already fallen its real distance.
			bool dropped = OwnsPose && Cycle.Intent.DropOnly && reason == CombatCancel.Obstruction;
			Release();
			if (dropped && navigation && Alive(target))
				navigation.RetreatAfterDrop(target, Time.timeAsDouble);
		}
	}

	/// <summary>
	/// At most one log line per 3 s; messages in between are dropped.
	/// </summary>
	void Diagnostic(string reason) {
		double now = Time.timeAsDouble;
		if (now < nextDiagnostic) return;
		nextDiagnostic = now + 3;
		Debug.Log("Obruchnik " + reason);
	}
	private void Release(bool unchangedEntry = false) {
		bool wasOwned = OwnsPose;
		// Read before anything is cleared, because the transaction's damage count is folded away
		// and the transaction disposed below.
		bool dropReferenceReached = wasOwned && Cycle.Intent.DropOnly && Cycle.Phase == CombatPhase.Recover
			&& Cycle.LastCancellation == CombatCancel.Obstruction && (transaction?.DamageRequests ?? 0) > 0;
		// A connected return has run deliberately. The front path may be intentionally unchanged
		// while the shortened fall is still the player's intended territory.
		doorStrike = null;
			// Counters move into the finished totals before disposal, so DamageRequests,
			// RequestedDamage and TumbleRequests never decrease.
			if (transaction != null) {
				finishedTumbles += transaction.TumbleRequests;
				finishedDamage += transaction.DamageRequests; finishedNominal += transaction.RequestedDamage;
				transaction.Dispose();
				transaction = null;
			}
		if (standingStrike != null) { finishedDamage += standingStrike.Damage.DamageRequests;
			finishedNominal += standingStrike.Damage.RequestedDamage; standingStrike.Dispose(); standingStrike = null; }
		foreach (var plan in prepared.Values) plan.Dispose();
		prepared.Clear(); building = null;
		if (query != null) PreflightContactsWithoutPoint += query.Guard.UnlocatedPlanningContacts;
		query?.Dispose();
		query = null;
		trail.Clear();
		OwnsPose = braking = readyForPlayback = playbackStarted = false;
		returnComplete = true;
		// Entry oracles retain exact authored values; normal sheets still compare their own commits.
		if (!unchangedEntry && capturedVolume && bridge && bridge.poses && bridge.poses.walker.guard.protectedVolume) {
			var t = bridge.poses.walker.guard.protectedVolume.transform;
			t.localPosition = entryVolumePosition;
			t.localScale = entryVolumeScale;
		}
		capturedVolume = false;
		if (wasOwned && bridge && bridge.isActiveAndEnabled && bridge.poses && bridge.poses.reactions
			&& bridge.poses.State == Obruchnik.Technical.PhysicalPoseState.Ready && !bridge.Dead) {
			bridge.poses.reactions.WeaponState(true, false, Time.timeAsDouble);
		}
		// A released reel still owns real footing until it lands. Existing navigation also reserves
		// time and movement for the landing before pursuit resumes.
		if (dropReferenceReached && NativeReady && Alive(target))
			navigation.RetreatAfterDrop(target, Time.timeAsDouble);
	}
	/// <summary>
	/// The cue plays only when the bank has the id. Its key combines life, cycle and transition
	/// sequence.
	/// </summary>
	private void Cue(string id) {
		// Each lowering edge starts one clip on the local rig and native peer object. A stable cycle
		// slot lets a chained lower replace the earlier clip without advancing the global source
		// ring. Warn is intentionally not preferred here; the audible alert begins stealth and this
		// pose is the later visual wind-up.
		if (bridge.audio.bank && bridge.audio.bank.Find(id) != null)
			bridge.audio.PlayCue(id, "combat-" + life + "-" + Cycle.Stamp.Cycle + "-"
				+ Cycle.TransitionSequence, -1, true);
	}
	bool SelectTarget() {
		int id = navigation.Mind.Target;
		// There is no target unless the mind is chasing a positive id.
		if (id <= 0 || navigation.Mind.State != MindState.Chase) return false;
		foreach (var player in SemiFunc.PlayerGetList()) {
			if (!Alive(player) || !player.photonView || ObruchnikTargetIdentity.MindId(
				GameManager.Multiplayer(), player.photonView.ViewID) != id) continue;
			// While braking, a different chased player ends selection rather than replacing the
			// locked target.
			if (braking && player != target) return false;
			var offset = player.transform.position - transform.position;
			var planarOffset = Vector3.ProjectOnPlane(offset, Vector3.up);
			bool overCanopy = TargetUnderCanopy(player);
			bool lowContact = !overCanopy && navigation.LowCoverContact(
				player, player.transform.position);
			// A body under the high canopy cannot enter a crawl-gate promise as though it were
			// horizontally aligned. Only its elevated contact may select the low two-thrust sheet.
			if (!overCanopy && !lowContact && locomotion.NarrowMode && !locomotion.FurnitureFold
				&& !locomotion.CanStrikeAlongPassage(player.transform.position)) return false;
			float maximumAngle = locomotion.TerrainMode && navigation.HoldingAttackRange
				&& locomotion.HasRearCapsuleSupport ? ObruchnikStandingReach.StairBraceAimDegrees
				: lowContact ? 65 : 50;
			// Planar reach runs from 0.7 m to 3.2 m, compared squared. The facing cone is 72° when
			// holding range on supported terrain, 65° for low contact and 50° otherwise. A target
			// under the canopy skips both tests.
			if (!overCanopy && (planarOffset.sqrMagnitude < 0.7f * 0.7f || planarOffset.sqrMagnitude > 3.2f * 3.2f
				|| Vector3.Angle(transform.forward, planarOffset) > maximumAngle)) return false;
			// Standing strikes do not capture a brace. Terrain gait still needs one stable supported
			// frame; freezing that frame can suppress the adjacent leg touchdown and stop travel.
			if (locomotion.TerrainMode && (Mathf.Abs(offset.y) > 0.36f
				|| planarOffset.sqrMagnitude > 1.85f * 1.85f)) return false;
			// In multiplayer, combat starts only when peers are ready. The diagnostic names the
			// first missing requirement.
			if (GameManager.Multiplayer() && (!bridge.network || !bridge.network.PeersReady)) {
				Diagnostic(!bridge.network
					? "combat waiting for the native network view."
					: !ObruchnikNetIdentity.Ready
						? "combat blocked by a local package content mismatch."
						: "combat waiting for matching co-op peers.");
				return false; }
			/*
			Targeting and LOS must not change when the unrelated cosmetic pose repository is
			absent. Level-gated enemies also pursue from unexplored rooms. Witness the body
			approximately as ordinary client foes do, then reuse the capsule/head segment test.
			*/
			// Low cover keeps the conservative head/feet witness; do not loosen the high-clearance rule.
			if (!lowContact && !navigation.LineOfSight(SightPoint(player), player)) return false;
			target = player;
			return true;
		}
		return false;
	}

	static Vector3 SightPoint(PlayerAvatar player)
		=> player.PlayerVisionTarget ? player.PlayerVisionTarget.VisionTransform.position
			: player.transform.position + Vector3.up;

	private bool TryLoadPoseBank(double now) {
		// A failed load leaves bank null, so the next attempt loads it again.
		try { bank ??= ObruchnikCombatPoseBank.Packaged; return true; }
		catch (Exception e) { PreparationFailed(now, "pose-bank", e); return false; }
	}

	private void PreparationFailed(double now, string step, Exception error) {
		// A setup failure blocks a new selection for 2 s.
		braking = false; retryAt = now + 2; LastFailure = LastCancellationFailure = step + ": " + error.Message;
		Diagnostic("combat setup failed: " + LastFailure);
	}

	/// <summary>
	/// On failure both outputs are null and the attempt must not start.
	/// </summary>
	private bool TryPrepareDropQuery(double now, out Transform volume, out ObruchnikCombatQueryRig pendingQuery) {
		volume = null; pendingQuery = null;
		if (!TryLoadPoseBank(now)) return false;
		try {
			volume = bridge.poses.walker.guard.protectedVolume.transform;
			pendingQuery = new(bridge, bank, true, true, true);
			return true;
		} catch (Exception e) {
			PreparationFailed(now, "drop-query-rig", e);
			return false;
		}
	}

	private void Begin(double now) {
		if (!Alive(target) || locomotion.Turning || locomotion.TerrainMode) return;
		// The physical-rig combat sheet is not a delayed gait overlay. It may begin only after
		// the protected volume, rigidbody and actual foot planes agree that the body is planted.
		if (locomotion.CapsuleGait && locomotion.CapsuleFootInFlight
			|| locomotion.BodyFollowing && locomotion.NarrowMode
				&& (locomotion.BodyFootActiveLeg >= 0 || locomotion.BodyTrajectoryHolding)) {
			LastFailure = "waiting-stance:foot-transfer";
			return;
		}
		// Body-following furniture folds advance a supported path before final footing. Comparing
		// the final correction with the captured position turns that normal travel into failure.
		var velocity = bridge.poses.body.velocity;
		// Faster than 0.05 m/s in the plane: Begin returns without a failure, so braking continues
		// until its deadline.
		if (new Vector2(velocity.x, velocity.z).magnitude > 0.05f) return;
		// Legacy quadruped clearance is measured along hips and feet. Same-height rubble
		// is not four floor supports and must not suppress a capsule/static-pusher strike.
		int floorSupports = navigation.ProbeSoles(out float measuredHeight, DropSoleTolerance);
		// All four soles must lie within DropSoleTolerance. The measured height becomes
		// SupportHeight.
		if (floorSupports < 4) {
			LastFailure = "waiting-stance:floor-supports=" + floorSupports;
			return;
		}
		FrozenAim = target.transform.position; FrozenOrigin = transform.position;
		HoldRotation = transform.rotation;
		SupportHeight = measuredHeight;
		var intent = new CombatIntent(ObruchnikTargetIdentity.MindId(
			GameManager.Multiplayer(), target.photonView.ViewID), true, false,
			FrozenAim.x, FrozenAim.y, FrozenAim.z, transform.eulerAngles.y, true, false);
		if (!TryPrepareDropQuery(now, out var volume, out var pendingQuery)) return;
		// The rig exists only for this attempt. When the cycle refuses, it is disposed and never
		// stored in query.
		if (!Cycle.TryBegin(intent, now, true, true, true, true)) { pendingQuery.Dispose(); braking = false; return; }
		query = pendingQuery;
		OwnsPose = true; braking = false;
		cancelCounted = returnComplete = false; Attempts++; LastFailure = LastCancellationFailure = null;
		LastWorldObstacle = null; buildAt = 0; playing = CombatPhase.Inactive; frame = 0;
		postLowerChecked = postLowPrepared = enteredLowerForReturn = false;
		// Only the volume transform is borrowed by the isolated sheet. Normal walking and gait
		// attacks now solve their authored target-protection layer, so restore that runtime
		// parameter when the low-attack body releases.
		entryVolumePosition = volume.localPosition;
		entryVolumeScale = volume.localScale;
		capturedVolume = true;
		bridge.poses.reactions.WeaponState(false, true, now);
	}
	private void Update() {
		// The "is not Prepare and not LowReady" pattern is one test, so building runs only in
		// Prepare or LowReady and stops while playback is granted.
		if (!OwnsPose || readyForPlayback || Cycle.Phase is not CombatPhase.Prepare and not CombatPhase.LowReady || !NativeReady) return;
		// In LowReady, Rise is built only after the post-lowering commit has succeeded.
		if (Cycle.Phase == CombatPhase.LowReady && !postLowerChecked) return;
		try {
			if (building == null) {
				// buildAt indexes lowPhases and is reset to 0 by Begin.
				var phase = lowPhases[buildAt];
				building = new(query, Cycle, phase,
					ObruchnikCombatPoseBank.ClipTime(phase, CombatPoseVariant.Low, 0),
					ObruchnikCombatPoseBank.ClipTime(phase, CombatPoseVariant.Low, 1), true);
				// Dictionary.Add throws on a repeated phase. prepared is cleared only by Release,
				// which also clears building.
				prepared.Add(phase, building);
			}
			if (building.State == CombatPreparation.Preparing) building.Step(8, 64);
			else if (building.State is CombatPreparation.Prepared or CombatPreparation.Previewing) building.PreviewWorld(8, 64);
			MaximumPreparationCallMilliseconds = Math.Max(MaximumPreparationCallMilliseconds, building.MaximumCallMilliseconds);
			if (building.State == CombatPreparation.Rejected) {
				LastWorldObstacle = query.Guard.WorldObstacle;
				Cancel(CombatCancel.Obstruction, "prepare:" + building.Phase + ":" + building.LastFailure); return;
			}
			if (building.State != CombatPreparation.Checked) return;
			building = null; buildAt++;
			// Playback may start once Prepare, Warn and Lower are checked (buildAt 3). Rise is
			// built after Advance withdraws playback in LowReady, and reaching buildAt 4 grants
			// playback again.
			if (buildAt == 3 || buildAt == lowPhases.Length) readyForPlayback = true;
		} catch (Exception e) {
			// Cancel releases the attempt's rig and plans before the exception is rethrown.
			Cancel(CombatCancel.Requested, "preparation-exception:" + e.GetType().Name);
			// Prepare/return run from Unity, not PhotonNetwork.RunRPC's guarded native invocation.
			// Cancel owns the attempt's cleanup; keep the real exception in the headless run result.
			throw;
		}
	}
	CombatObservation Observe(bool complete) {
		var phase = Cycle.Phase;
		bool roomReturn = Cycle.Intent.DropOnly
			&& phase is CombatPhase.Lower or CombatPhase.LowReady or CombatPhase.Rise;
		return new() {
			Authority = true, Ready = NativeReady,
			// The retreat room is ordinary terrain. The captured player needs no continued aggro.
			// The player no longer needs focus. The low-only gauntlet owns the remaining rejection
			// and planned-contact authorities; both containment modes may cancel while connected.
			TargetAlive = roomReturn || phase == CombatPhase.Recover
				|| phase == CombatPhase.Cooldown || Alive(target), GeometryClear = true, PoseComplete = complete,
			FourSupports = navigation.GroundSupports == 4,
			Moving = !WantsStop && navigation.agent && !navigation.agent.isStopped
				&& new Vector2(bridge.poses.body.velocity.x, bridge.poses.body.velocity.z).magnitude > 0.05f,
			HorizontalError = OwnsPose && !UsesGait ? new Vector2(transform.position.x - FrozenOrigin.x, transform.position.z - FrozenOrigin.z).magnitude : 0,
			YawError = OwnsPose && !UsesGait ? Mathf.DeltaAngle(HoldRotation.eulerAngles.y, transform.eulerAngles.y) : 0
		};
	}
	/// Re-run the policy nearest the transition that introduced a new obstruction.
	private void TickObserved(double now, CombatObservation observation) {
		// Read before Tick, so only an attempt that was running and moved into SafeReturn or
		// Suppressed on this tick is cancelled, and only once.
		bool wasRunning = Cycle.Running;
		Cycle.Tick(now, observation);
		if (wasRunning && !cancelCounted
			&& Cycle.Phase is CombatPhase.SafeReturn or CombatPhase.Suppressed) {
			if (ObruchnikDiagnostics.Enabled && Cycle.LastCancellation == CombatCancel.Displaced)
				ObruchnikDiagnostics.Event(bridge, "combat-return-displaced", ReturnContext(observation));
			Cancel(Cycle.LastCancellation, "policy-" + Cycle.LastCancellation);
		}
	}
	private void FixedUpdate() {
		// A non-authoritative ownership flip is a safe-return obstruction, not an automatic park.
		if (!NativeReady) {
			if (OwnsPose || braking) Cancel(SemiFunc.IsMasterClientOrSingleplayer()
				? CombatCancel.Stun : CombatCancel.Obstruction, "native-not-ready"); return;
		}
		double now = Time.timeAsDouble;
		// While a standing or door strike runs, Advance is skipped because PresentGaitAttack
		// drives it. When the strike yields to a drop, Advance runs in the same step with retryAt
		// set to now.
		if (UsesGait && !YieldStandingToDrop(now)) return;
		Advance(now);
	}

	private void Advance(double now) {
		// Backup is already a safe lowering edge. Finish it before policy can park the rig.
		if (Cycle.Phase == CombatPhase.Suppressed) {
			Cycle.ResumeAfterInterruption(now, true);
			returnComplete = true;
		}
		if (Cycle.Phase == CombatPhase.Idle) {
			if (now < retryAt) return;
			if (navigation.BackingOffAfterDrop) return;
			// Selection changes progressively. Preserve the original lock while braking.
			if (!SelectTarget()) { braking = false; return; }
			// Low-ceiling contact is stronger than the standing reach heuristic. A ceiling below
			// the standing lift cannot be descended through without the pursuit capsule clipping,
			// so that body is low contact regardless of a coincidental pitch scan.
			if (!TargetUnderCanopy(target)) { braking = false; BeginStanding(now); return; }
			/*
			Speculative Narrow movement untilts the body. Locomotion phases issue no correction
			until the navmesh's following point decides that standing is the service stance.
			*/
			// Authored passage navigation is the single narrow-space authority. Furniture
			// flattening remains body-controlled, but only after a target is actually under the
			// table and ordinary floor-support movement has also stopped.
			if (locomotion.TerrainMode) { braking = false; return; }
			// Braking gets 0.8 s to settle. After that the attempt gives up and selection retries
			// 0.4 s later.
			if (braking && now >= brakeUntil) {
				Diagnostic("could not settle for combat: " + (LastFailure ?? "body still moving"));
				braking = false;
				retryAt = now + 0.4; return;
			}
			if (!braking) { braking = true; brakeUntil = now + 0.8; HoldRotation = transform.rotation; LastFailure = null; }
			Begin(now); return;
		}
		if (Cycle.Phase == CombatPhase.Cooldown) { Cycle.Tick(now, Observe(true));
			// After Cooldown returns to Idle, selection may retry after 0.1 s.
			if (Cycle.Phase == CombatPhase.Idle) retryAt = now + 0.1; return; }
		if (Cycle.Phase == CombatPhase.Inactive) return;
		// Standing damage ends cooldown this tick. Resume walking rather than also probing the
		// just-released low-volume transaction.
		if (Cycle.Phase == CombatPhase.SafeReturn) { Return(now); return; }
		// Spectators and inactive clients cannot reconstruct or end the attack. Service only
		// transitions owned by the current native authority cycle.
		if (!OwnsPose) { Cycle.Tick(now, Observe(true)); return; }
		if (Cycle.Phase == CombatPhase.Warn && bridge.network && bridge.network.WarningExpired) {
			Cancel(CombatCancel.Requested, "peer-warning-ack-timeout"); return; }
		if (Cycle.Phase == CombatPhase.Prepare && !playbackStarted
			&& Alive(target) && Vector3.Distance(target.transform.position, FrozenAim) > 1) {
			// During Prepare, a target more than 1 m from the locked aim cancels before playback
			// starts.
			Cancel(CombatCancel.TargetLost, "target-left-during-preparation"); return; }
		TickObserved(now, Observe(false));
		if (Cycle.Phase is CombatPhase.SafeReturn or CombatPhase.Suppressed) {
			if (Cycle.Phase == CombatPhase.Suppressed) Release(); return;
		}
		// Resume the same idempotent chain after a transient lowering rejection. The pose is held
		// while the rejected transition remains locally and remotely unchanged.
		if (Cycle.Phase == CombatPhase.LowReady && buildAt < lowPhases.Length) {
			readyForPlayback = false;
			if (!postLowerChecked) {
				var committed = transaction.TryCommit(Cycle.Phase, now, () => true);
				if (committed == CombatPoseCommit.Committed) postLowerChecked = true;
				else if (committed != CombatPoseCommit.AwaitingPhysicalStep)
					Cancel(CombatCancel.Obstruction, "post-lowering:" + transaction.LastFailure);
			}
			return;
		}
		if (Cycle.Intent.Low && Cycle.Phase == CombatPhase.LowReady && !postLowPrepared) {
			if (!transaction.TryRebaseAfterChange()) {
				Cancel(CombatCancel.Obstruction, "low-ready-resume:" + transaction.LastFailure);
				return;
			}
			postLowPrepared = true;
		}
		// Room and hole drops intentionally complete as a static reel. Their destinations are not
		// combat claims, so try up to three seconds to hit a real support before explicit safe
		// return. There is no vertical-only shortened fall.
		if (Cycle.Intent.DropOnly && Cycle.Phase == CombatPhase.LowReady) {
			// A drop gets 3 s in LowReady to regain four supports before it is cancelled.
			if (now - Cycle.PhaseStarted > 3 && navigation.GroundSupports < 4) {
				Cancel(CombatCancel.Obstruction, "drop-could-not-regain-support"); return;
			}
			var held = transaction.TryCommit(Cycle.Phase, now, () => true);
			if (held == CombatPoseCommit.AwaitingPhysicalStep) return;
			if (held != CombatPoseCommit.Committed) {
				Cancel(CombatCancel.Obstruction, "low-ready-hold:" + transaction.LastFailure);
				return;
			}
			TickObserved(now, Observe(true));
			return;
		}
		if (!readyForPlayback) {
			// Committed poses are a held sheet. Normal playback availability is useful prediction,
			// not permission to miss a discrete collider transition by one slow frame.
			Cycle.HoldPreparation(now);
			return;
		}
		if (!playbackStarted) {
			Cycle.HoldPreparation(now);
			transaction = new(bridge, Cycle);
			playbackStarted = true; playing = CombatPhase.Inactive;
		}
		if (playing != Cycle.Phase) { playing = Cycle.Phase; frame = 0; }
		var plan = prepared[playing];
		float time = ObruchnikCombatPoseBank.ClipTime(playing, CombatPoseVariant.Low, Cycle.Progress(now));
		int goal = frame;
		while (goal < plan.Segments && plan.TimeAt(goal + 1) <= time + 1e-6f) goal++;
		int first = frame;
		if (goal > frame) {
			// Apply every subsegment crossed since the last Update without waiting for the next render
			// frame. A static mover may otherwise jump a 0.02 s segment and thicken its collider sweep.
			var keys = new List<CombatPoseKey>(goal - frame);
			float source = plan.TimeAt(frame), target = plan.TimeAt(goal);
			for (int candidate = frame + 1; candidate <= goal; candidate++) {
				// The copy gives each staging lambda its own frame. A for-loop variable captured
				// directly would be shared by every lambda.
				int stagedFrame = candidate;
				// Each crossed key gets its share of the crossed interval, and the last is forced
				// to exactly 1. Example: keys at 0.06, 0.08 and 0.10 crossed from 0.04 give 0.33,
				// 0.67 and 1.
				keys.Add(new(candidate == goal ? 1f : (plan.TimeAt(candidate) - source) / (target - source),
					() => plan.StageCandidate(stagedFrame, false)));
			}
			/*
			Preserve the selected mechanical segments, but never replay more time than the crossed
			phase grants. Pending stand/descent changes the interval through an external collider
			sweep, so clock captured by a recheck belongs to that exact sweep.
			*/
			double logical = now, phaseEnd = Cycle.PhaseStarted + Cycle.Duration;
			// An overshoot of at most 1e-6 s past the phase end is clamped to the end, so rounding
			// alone never commits time beyond the phase.
			if (now > phaseEnd && now - phaseEnd <= 1e-6) logical = phaseEnd;
			var committed = transaction.TryCommitPath(playing, logical, keys);
			// Direct fast-capsule impacts remain too absolute for arbitrary compression; approach
			// those exact body cases one pose subsegment but preserve distant stand recovery.
			if (committed == CombatPoseCommit.NeedsSubdivision && keys.Count > 1
				&& transaction.LastFailure == "tumble-contact-requires-single-step") {
				// Only the first crossed key is retried. frame then advances by one, and the
				// remaining keys are crossed on later ticks.
				goal = frame + 1;
				int stagedFrame = goal;
				committed = transaction.TryCommit(playing, logical, () =>
					plan.StageCandidate(stagedFrame, false));
			}
			if (committed == CombatPoseCommit.AwaitingPhysicalStep) return;
			if (committed != CombatPoseCommit.Committed && committed != CombatPoseCommit.CommittedAwaitingTumble) {
				/*
				Clip events are validated against interpolated world boxes. A new tunnel seam,
				closed door or crate can make only future segments colliding while the current
				physical pose is already committed. Preserve knockback's reusable query and
				continue its deliberate drop; do not mistake this shape-local event for a target or
				needless tumble interruption. Remaining segments re-prove the new shape.
				*/
				if (transaction.LastFailure == "changed-world-shape"
					&& now - Cycle.PhaseStarted < Cycle.Duration + 1
					&& transaction.TryRebaseUnarmedWorld()) return;
				Cancel(CombatCancel.Obstruction, "execute:" + committed + ":"
					+ transaction.LastFailure + (plan.LastFailure == null ? "" : ":" + plan.LastFailure));
				return;
			}
			// Exactly one trail entry is added per committed key, and only after a commit. Return
			// walks these entries back newest first.
			for (int text = frame + 1; text <= goal; text++) trail.Add(new(plan, text));
			frame = goal; PoseCommits++;
		}
		// Hold during externally driven multiplayer warning with the current protected pose.
		if (goal == first && playing == CombatPhase.Warn && GameManager.Multiplayer()) {
			var committed = transaction.TryCommit(playing, now,
				() => plan.StageCandidate(frame, false));
			if (committed == CombatPoseCommit.AwaitingPhysicalStep) return;
			if (committed != CombatPoseCommit.Committed && committed != CombatPoseCommit.CommittedAwaitingTumble) {
				if (transaction.LastFailure == "changed-world-shape"
					&& now - Cycle.PhaseStarted < Cycle.Duration + 1
					&& transaction.TryRebaseUnarmedWorld()) return;
				Cancel(CombatCancel.Obstruction, "hold:" + transaction.LastFailure);
				return;
			}
		}
		// A phase completes when every segment is committed and, in Warn, when peers report the
		// warning ready.
		bool complete = frame == plan.Segments && (playing != CombatPhase.Warn || !bridge.network || bridge.network.WarningReady);
		var before = Cycle.Phase;
		TickObserved(now, Observe(complete));
		if (before == CombatPhase.Rise && Cycle.Phase == CombatPhase.Cooldown) {
			// Rise into Cooldown is the only successful end of a low series.
			CompletedSeries++; Release(); if (Alive(target)) navigation.RetreatAfterDrop(target, now);
		}
	}

	private void Return(double now) {
		// The victim was already committed by proven lowering. A disabled root cannot give a
		// value-identical pose the physical-commit API's needed transform transition.
		// Neither a cancelled committed drop nor a normal aborted truce ever restored its volume.
		// Return to a measured floor support, not only to lateral alignment.
		if (!OwnsPose && unchangedReturnAwaitingSupport) {
			// After an unchanged handoff the pose is no longer owned; only floor support is
			// measured until Recover.
			AdvanceUnchangedReturnSupport(now, navigation.ProbeSoles(
				out _, DropSoleTolerance));
			return;
		}
		if (!OwnsPose || returnComplete || trail.Count == 0) {
			var observation = Observe(true);
			// Position and yaw errors are zeroed so a return that no longer owns the pose is
			// judged on support and completion alone.
			observation.YawError = observation.HorizontalError = 0;
			// Without the pose, support is reported as present so policy can finish the return.
			if (!OwnsPose) observation.FourSupports = true;
			Cycle.Tick(now, observation);
			if (Cycle.Phase == CombatPhase.Recover) { returnComplete = true; if (OwnsPose) Release(); }
			return;
		}
		// Terrain motor arrival gives an exact grounded support frame. The pattern turns around
		// through it; replaying the authored Rise overlay first can spend the body's far vertical gate.
		// A legacy captured target may remain bit-stationary on purpose, but only while the
		// original entry proof and the current active-class floor scan remain true. Free the
		// player-owned solid volume and transfer directly to authored recovery. Do not replay
		// bridge frames, because their earlier poses can deliberately fail only because the
		// real unchanged state still intersects the entry solid. Lateral-only drops and changed
		// presentations retain the full safe-return proof below.
		if (TryReleaseUnchangedReturn(now)) return;
		transaction ??= new(bridge, Cycle);
		// The final normal entry trail entry stages Low, Tumble or terrain Approach. Its staged
		// collider is the protected volume used to walk back; the committed rigidbody pose may
		// still be Prepare/Standby.
		int candidate = trail.Count - 2;
		var candidatePlan = candidate >= 0 ? trail[candidate].Plan : prepared[CombatPhase.Prepare];
		int candidateFrame = candidate >= 0 ? trail[candidate].Frame : 0;
		var result = transaction.TryCommit(CombatPhase.SafeReturn, now,
			() => candidatePlan.StageCandidate(candidateFrame, true));
		// null means no rebase was attempted on this tick. false means a rebase was attempted and
		// failed; the trace records it that way.
		bool? rebased = null;
		string rebaseFailure = null;
		ObruchnikMotionGuard.SweepFailureTrace? committedSweep = null;
		if (result == CombatPoseCommit.Committed) {
			// A successful commit shortens the trail by one; an empty trail marks the return
			// complete.
			if (trail.Count > 0)
				trail.RemoveAt(trail.Count - 1);
			PoseCommits++;
			if (trail.Count == 0) returnComplete = true;
		}
		else {
			rebaseFailure = transaction.LastFailure;
			LastFailure = "return:" + result + ":" + rebaseFailure;
			if (ObruchnikDiagnostics.Enabled)
				committedSweep = transaction.LastSweepFailure;
			rebased = transaction.TryRebaseAfterChange();
		}
		var returning = Observe(returnComplete);
		TraceSafeReturn(
			now, candidate, candidateFrame, result,
			rebaseFailure, rebased, committedSweep, returning);
		returning.YawError = returning.HorizontalError = 0;
		Cycle.Tick(now, returning);
		if (Cycle.Phase == CombatPhase.Recover) Release();
	}

	internal int UnchangedReturnHandoffs { get; private set; }
	internal int UnchangedReturnSupportedRecovers { get; private set; }
	bool TryReleaseUnchangedReturn(double now) {
		bool unchangedCancellation = Cycle.LastCancellation == CombatCancel.Displaced
			// Ordinary static geometry may block a normal truce before any player climbs down. The
			// player-bound reserved volume is still the only authored state and remains unchanged.
			|| (Cycle.LastCancellation == CombatCancel.Obstruction
				&& unarmedPlayerReturnObstruction);
		// Unchanged return requires all of these: a drop intent that never entered Lower, a
		// displaced or player-obstructed cancellation, the phase duration elapsed, native
		// authority, no native hold or grabber, and no damage or tumble requested.
		if (!Cycle.Intent.DropOnly || enteredLowerForReturn || !unchangedCancellation
			|| now - Cycle.PhaseStarted < Cycle.Duration || !NativeReady || !OwnsPose
			|| bridge.NativeHeld || bridge.NativeGrabberCount > 0
			|| transaction == null || transaction.DamageRequests != 0
			|| transaction.TumbleRequests != 0) return false;
		// Only the unchanged pre-lower poses can safely exit through a captured target volume.
		// Lowering is the compact payload sweep the protected body entered. Do not replay it here
		// or collapse an intentional partial reversal; conservative return is required after that.
		foreach (var played in trail)
			if (played.Plan.Phase is not CombatPhase.Prepare and not CombatPhase.Warn)
				return false;
		/*
		Interruptions can occur while a rejected physical step waits for the engine. The logical
		trail may therefore be complete while a preview descendant remains staged under the player.
		Release only after the solver's exact normalized staging basis proves the reserved volume
		is back at entry; staged primitives then receive ordinary solid/trigger shape destruction.
		*/
		string entryFailure = null;
		ObruchnikCombatQueryRig.EntryResidual residual = default;
		int supports = -1;
		if (query == null || !query.ReadLiveEntryResidual(out residual)) entryFailure = "entry-unavailable";
		else if (!residual.Matches) entryFailure = "entry-changed";
		else {
			// Prove the entry's player-node margins and the current active-class floor contact.
			// No terrain foothold descent: once a support is absent, switch to measured
			// fallen-class safe return instead of transferring a speculative drop.
			supports = navigation.ProbeSoles(out _, DropSoleTolerance);
			// The compact lowering payload is player-only, but its capsule can enter the target's
			// current static geometry. That already-committed state is safe; only genuinely
			// closer static geometry may interrupt an otherwise unchanged return.
			var ownership = bridge.poses.walker.guard;
			var pursuitMask = ownership.terrainMask;
			var supportMask = ownership.TurningSupportMask;
			var hitCreaturesMask = ownership.PursuitSupportMask;
			// The guard's masks are swapped for this check only. finally restores them even if the
			// clearance query throws.
			try {
				// Keep the player solid: this is the unchanged target-margin proof, not a premature
				// physical commit. The sweep remains static-only and still excludes our authored body.
				ownership.terrainMask = bridge.poses.solidMask;
				ownership.TurningSupportMask = bridge.poses.supportMask;
				ownership.PursuitSupportMask = default;
				if (!ownership.StationaryOwnershipClear())
					entryFailure = ownership.LastFailure ?? "static-clearance";
			} finally {
				ownership.terrainMask = pursuitMask;
				ownership.TurningSupportMask = supportMask;
				ownership.PursuitSupportMask = hitCreaturesMask;
			}
		}
		var returnObservation = Observe(entryFailure == null);
		// An already-disabled spectator can reach cooldown's shorter balance window while its
		// target is still elsewhere. Preserve that real time check instead of clearing recovery.
		if (entryFailure != null) {
			TraceUnchangedReturn(now, entryFailure, residual, supports, returnObservation);
			return false;
		}
		// The flag is set before Release(true) and Release leaves it alone. Return therefore keeps
		// ticking support until the cycle reaches Recover.
		unchangedReturnAwaitingSupport = true; UnchangedReturnHandoffs++;
		TraceUnchangedReturn(
			now, supports == 4 ? "released-supported" : "released-awaiting-support",
			residual, supports, returnObservation, true);
		// true skips restoring the protected volume, which the entry residual has just shown to be
		// at its entry pose.
		Release(true);
		AdvanceUnchangedReturnSupport(now, supports);
		return true;
	}
	void AdvanceUnchangedReturnSupport(double now, int supports) {
		var observation = Observe(true); observation.FourSupports = supports == 4;
		Cycle.Tick(now, observation);
		if (Cycle.Phase != CombatPhase.Recover) return;
		unchangedReturnAwaitingSupport = false;
		UnchangedReturnSupportedRecovers++;
		if (ObruchnikDiagnostics.Enabled) {
			var context = ReturnContext(observation);
			context["supports"] = supports;
			ObruchnikDiagnostics.Event(bridge, "combat-unchanged-return-recovered", context);
		}
	}
	void TraceUnchangedReturn(double now, string reason,
		ObruchnikCombatQueryRig.EntryResidual residual, int supports, CombatObservation observation,
		bool performed = false) {
		if (!ObruchnikDiagnostics.Enabled || (!performed && now < nextUnchangedReturnDiagnostic))
			return;
		if (!performed && unchangedReturnDiagnosticStamp.Equals(Cycle.Stamp)
			&& unchangedReturnDiagnosticReason == reason && unchangedReturnDiagnosticResidual.Equals(residual))
			return;
		nextUnchangedReturnDiagnostic = now + 0.2;
		unchangedReturnDiagnosticStamp = Cycle.Stamp;
		unchangedReturnDiagnosticReason = reason;
		unchangedReturnDiagnosticResidual = residual;
		var context = ReturnContext(observation);
		context["reason"] = reason; context["performed"] = performed; context["supports"] = supports;
		context["cancellation"] = Cycle.LastCancellation.ToString();
		context["bonePosition"] = residual.BonePosition;
		context["boneRotationQuaternion"] = residual.BoneRotation;
		context["boneScale"] = residual.BoneScale; context["nativeMatrixMax"] = residual.Native;
		context["volumePosition"] = residual.VolumePosition;
		context["volumeRotationQuaternion"] = residual.VolumeRotation;
		context["volumeScale"] = residual.VolumeScale;
		ObruchnikDiagnostics.Event(bridge, "combat-unchanged-return", context);
	}

	Newtonsoft.Json.Linq.JObject ReturnContext(CombatObservation observation) => new() {
		// Consumers canonicalize finite decimal tokens before comparing; raw JToken equality is
		//IEEE bit identity. Do not add a trace-only epsilon or the safety comparison changes.
		["root"] = ReturnPoint(transform.position),
		["frozenOrigin"] = ReturnPoint(FrozenOrigin),
		["horizontalError"] = observation.HorizontalError,
		["yawError"] = observation.YawError,
		["moving"] = observation.Moving,
		["dispatch"] = navigation ? navigation.NavigationDispatch : null,
		["ownsPose"] = OwnsPose, ["trailCount"] = trail.Count,
		["cycle"] = Cycle.Stamp.Cycle
	};
	void TraceSafeReturn(
		double now, int next, int candidateFrame, CombatPoseCommit result, string failure,
		bool? rebased, ObruchnikMotionGuard.SweepFailureTrace? sweep, CombatObservation observation) {
		if (!ObruchnikDiagnostics.Enabled || now < nextReturnDiagnostic) return;
		if (lastReturnDiagnosticStamp.Equals(Cycle.Stamp)
			&& lastReturnDiagnosticResult == result
			&& lastReturnDiagnosticFailure == failure
			&& lastReturnDiagnosticRebase == rebased) return;
		nextReturnDiagnostic = now + 0.2;
		lastReturnDiagnosticStamp = Cycle.Stamp;
		lastReturnDiagnosticResult = result;
		lastReturnDiagnosticFailure = failure;
		lastReturnDiagnosticRebase = rebased;
		var context = ReturnContext(observation);
		context["trailIndex"] = next; context["candidateFrame"] = candidateFrame;
		context["result"] = result.ToString(); context["failure"] = failure;
		context["rebased"] = rebased;
		context["rebaseFailure"] = rebased == false ? transaction.LastFailure : null;
		context["commitSweep"] = ReturnSweep(sweep);
		context["rebaseSweep"] = rebased == false ? ReturnSweep(transaction.LastSweepFailure) : null;
		ObruchnikDiagnostics.Event(bridge, "combat-safe-return", context);
	}

	private static Newtonsoft.Json.Linq.JArray ReturnPoint(Vector3 value)
		=> new(value.x, value.y, value.z);
	private static Newtonsoft.Json.Linq.JObject ReturnPose(ObruchnikRigidPose value) => new() {
		["position"] = ReturnPoint(value.Position), ["scale"] = ReturnPoint(value.Scale),
		["rotation"] = new Newtonsoft.Json.Linq.JArray(value.Rotation.x, value.Rotation.y, value.Rotation.z, value.Rotation.w)
	};
	private static Newtonsoft.Json.Linq.JObject ReturnSweepResult(ObruchnikSweepResult result) => new() {
		["kind"] = result.Kind.ToString(), ["reason"] = result.UncertainReason,
		["queries"] = result.Queries, ["fraction"] = result.Fraction,
		["interval"] = new Newtonsoft.Json.Linq.JArray(result.IntervalFrom, result.IntervalTo),
		["depth"] = result.IntervalDepth
	};
	private static Newtonsoft.Json.Linq.JObject ReturnSweep(ObruchnikMotionGuard.SweepFailureTrace? trace) {
		if (trace is not { } value) return null;
		string path = null;
		if (value.Target)
			for (var transform = value.Target.transform; transform; transform = transform.parent)
				path = path == null ? transform.name : transform.name + "/" + path;
		var observation = new Newtonsoft.Json.Linq.JObject {
			["source"] = value.Source ? value.Source.name : null, ["targetPath"] = path,
			["targetType"] = value.Target ? value.Target.GetType().Name : null,
			["targetMoving"] = value.Moving,
			["targetBoundsMin"] = ReturnPoint(value.TargetBounds.min),
			["targetBoundsMax"] = ReturnPoint(value.TargetBounds.max),
			["sourceFrom"] = ReturnPose(value.SourceFrom), ["sourceTo"] = ReturnPose(value.SourceTo),
			["targetFrom"] = ReturnPose(value.TargetFrom), ["targetTo"] = ReturnPose(value.TargetTo),
			["relativeDeltaY"] = value.SourceTo.Position.y - value.SourceFrom.Position.y
				- (value.TargetTo.Position.y - value.TargetFrom.Position.y),
			["relativeAngle"] = Quaternion.Angle(
				Quaternion.Inverse(value.TargetFrom.Rotation) * value.SourceFrom.Rotation,
				Quaternion.Inverse(value.TargetTo.Rotation) * value.SourceTo.Rotation),
			["result"] = ReturnSweepResult(value.Result),
			["raised"] = value.Raised is { } raised ? ReturnSweepResult(raised) : null,
		};
		observation["floorSample"] = value.FloorSampled ? new Newtonsoft.Json.Linq.JObject {
			["overlap"] = value.FloorOverlap, ["separation"] = ReturnPoint(value.FloorSeparation),
			["depth"] = value.FloorDepth,
		} : null;
		return observation;
	}

	// Airborne door strikes run before grounded re-exposure and therefore own World-layer attacks.
	// Ordinary target selection remains blocked until this dedicated sheet commits, contacts, or refuses.
	private ObruchnikNavigationAdapter.DoorStrikeTarget doorStrike;
	private bool doorWarnPose;
	private bool doorHit;
	private Vector3 strikeHeading;
	internal bool DoorStrikeActive => doorStrike != null;
	internal bool TryBeginDoorStrike(
		ObruchnikNavigationAdapter.DoorStrikeTarget target, Vector3 aim, double now) {
		if (!NativeReady || OwnsPose || braking || Cycle.Phase != CombatPhase.Idle
			|| now < retryAt || !navigation.FloorBelowRoot()
			|| (GameManager.Multiplayer() && (!bridge.network || !bridge.network.PeersReady))
			|| !TryLoadPoseBank(now)) return false;
		var heading = Vector3.ProjectOnPlane(aim - transform.position, Vector3.up).normalized;
		// Normalizing a zero vector yields zero, so this rejects an aim directly above or below
		// the root, where no planar heading exists.
		if (heading.sqrMagnitude < 0.5f) return false;
		try {
			// The strike is built before the cycle begins and disposed if the cycle refuses, so no
			// arm overlay is left behind.
			standingStrike = new(this, bridge, bank, Cycle, CombatPoseVariant.HighPlayer);
		} catch (Exception error) {
			PreparationFailed(now, "door-strike-setup", error);
			return false;
		}
		if (!Cycle.TryBegin(new(target.Id, false, false, aim.x, aim.y, aim.z,
			transform.eulerAngles.y, false, true), now, true, true, false, true)) {
			standingStrike.Dispose();
			standingStrike = null;
			return false;
		}
		doorStrike = target;
		doorWarnPose = doorHit = false;
		FrozenAim = aim; FrozenOrigin = transform.position;
		HoldRotation = transform.rotation; strikeHeading = heading;
		OwnsPose = readyForPlayback = true;
		returnComplete = cancelCounted = false;
		bridge.poses.reactions.WeaponState(false, true, now);
		DoorStrikeEvent("door-strike-prepare");
		return true;
	}
	private void PresentDoorStrike(double now) {
		var phase = Cycle.Phase;
		if (GameManager.Multiplayer() && (!bridge.network || !bridge.network.PeersReady)) {
			Cancel(CombatCancel.Requested, "door-strike-peer-mismatch");
			return;
		}
		// Rotation must stay inside native pivot, leaf, player and frame/wall contact. It must not
		// traverse a solid that a transform command might alter during the heavier interval below.
		if (phase is CombatPhase.Prepare or CombatPhase.Warn or CombatPhase.ThrustLeft) {
			if (!navigation.DoorStrikeObstruction(
				doorStrike, out string lane, out Vector3 refreshed)) {
				CancelDoorStrike(now, lane);
				// CancelDoorStrike releases only for its four resume reasons. For any other reason
				// doorStrike stays set and presentation continues through the cycle's return
				// phases.
				if (doorStrike == null) return;
			} else {
				FrozenAim = refreshed;
				strikeHeading = Vector3.ProjectOnPlane(
					refreshed - transform.position, Vector3.up).normalized;
				if (phase == CombatPhase.Warn && bridge.network
					&& bridge.network.WarningExpired) {
					CancelDoorStrike(now, "peer-warning-ack-timeout");
				}
			}
		}
		// Read again because a cancel above may have moved the cycle.
		phase = Cycle.Phase;
		float progress = (float)Cycle.Progress(now);
		if (standingStrike.PresentDoor(phase, progress, strikeHeading,
			FrozenAim, doorStrike.Shape, out var contact)) {
			PoseCommits++;
			// The windup counts only once a Warn pose has committed at 45% progress or later. Door
			// contact is accepted only after that.
			if (phase == CombatPhase.Warn && progress >= 0.45f) doorWarnPose = true;
		}
		// Native attack then runs its full unchanged threat/richochet/attack path from this pose.
		if (contact.HasValue && doorWarnPose
			&& navigation.CommitDoorStrike(doorStrike, now)) {
			doorHit = true;
			DoorStrikeEvent("door-strike-contact", point: contact.Value.Item1,
				part: contact.Value.Item3);
			Cycle.FinishDoorContact(now);
			return;
		}
		/*
		The upward windup or a valid swing may lead to a player-contact Property. A missed thrust
		or a static contact before a valid observation is not such a hit: return while restoring
		full native control from the current physical pose. No broad cooldown is the correct
		domain answer for an open gap, a door direction/range reversal or an unopened obstruction.
		*/
		if (progress >= 1 && (phase == CombatPhase.Warn && !doorWarnPose
			|| phase == CombatPhase.ThrustLeft)) {
			CancelDoorStrike(now, phase == CombatPhase.Warn
				? "windup-obstructed" : "no-arm-contact");
			return;
		}
		Cycle.Tick(now, new CombatObservation {
			Authority = true, Ready = true, TargetAlive = true, GeometryClear = true,
			FourSupports = true,
			PoseComplete = phase != CombatPhase.Warn
				|| !bridge.network || bridge.network.WarningReady
		});
		if (phase != Cycle.Phase && Cycle.Phase == CombatPhase.Warn)
			DoorStrikeEvent("door-strike-warn");
		if (phase != Cycle.Phase && Cycle.Phase == CombatPhase.ThrustLeft) {
			DoorStrikeEvent("door-strike-thrust");
		}
		if (Cycle.Phase == CombatPhase.Cooldown) {
			navigation.ResumeAfterDoorStrike(doorStrike, doorHit, now);
			Release();
		}
	}
	private void CancelDoorStrike(double now, string reason) {
		Cycle.Cancel(CombatCancel.Obstruction, now);
		if (bridge.audio) bridge.audio.CancelAttack();
		DoorStrikeEvent("door-strike-cancel", reason);
		/*
		Only resume after no hostile relationship exists. Release resets the door's elapsed time;
		continuous net-hold and stun states return false until the ordinary mind can yield honestly.
		*/
		if (reason == "lane-clear" || reason == "released" || reason == "opening"
			|| reason == "leaf-unavailable") {
			navigation.ResumeAfterDoorStrike(doorStrike, false, now);
			Release();
		}
	}
	private void DoorStrikeEvent(
		string name, string reason = null, Vector3? point = null, string part = null) {
		if (!ObruchnikDiagnostics.Enabled) return;
		ObruchnikDiagnostics.Event(bridge, name, new() {
			["doorId"] = doorStrike.Id, ["held"] = doorStrike.WasHeld,
			["reason"] = reason,
			["angle"] = doorStrike.Joint ? doorStrike.Joint.angle : null,
			["aim"] = new Newtonsoft.Json.Linq.JArray(FrozenAim.x, FrozenAim.y, FrozenAim.z),
			["point"] = point is Vector3 p ? new Newtonsoft.Json.Linq.JArray(p.x, p.y, p.z) : null,
			["part"] = part
		});
	}

	// Standing attacks are one four-leg sheet, not a stale gait overlay. Gravity is the body-root
	// ground support; the isolated foot-capsule clearance oracle below owns diagonal strike and
	// arm/hull clearance using the current measured trot.
	private StandingStrike standingStrike;
	internal int StandingProtectedRejects { get; private set; }
	internal int StandingProtectedSweeps { get; private set; }
	internal long StandingProtectedQueries { get; private set; }
	internal string StandingProtectedLastPart { get; private set; }
	internal string StandingProtectedLastStage { get; private set; }
	internal string StandingProtectedLastReason { get; private set; }
	internal double StandingProtectedLastTime { get; private set; }
	internal CombatPhase StandingProtectedLastPhase { get; private set; }
	internal float? StandingProtectedLastDepth { get; private set; }
	internal string StandingArmObstacle { get; private set; }
	private void RejectStandingProtected(MeshCollider part, CombatPhase phase, string stage,
		string reason, float? depth) {
		StandingProtectedRejects++;
		StandingProtectedLastPart = part.name;
		StandingProtectedLastStage = stage;
		StandingProtectedLastReason = reason;
		StandingProtectedLastTime = Time.timeAsDouble;
		StandingProtectedLastPhase = phase;
		StandingProtectedLastDepth = depth;
	}

	private readonly struct Played {
		public readonly ObruchnikCombatPreparedPhase Plan; public readonly int Frame;
		public Played(ObruchnikCombatPreparedPhase plan, int frame) { Plan = plan; Frame = frame; }
	}

	private void BeginStanding(double now) {
		// Attacks may lead higher stairs on narrow crotches. Do not suppress one because an
		// already-high Lean target moves slightly or the current floor falls out of foot probing.
		if (!navigation.FloorBelowRoot() && navigation.GroundSupports == 0) return;
		// Crouching volume collision is a later reaction and may be absent from packaged content.
		// Keep public combat target selection independent of that optional aggregate.
		// Measure the player's crouch through the same capsule helper that reads its rigidbody.
		// The Movement field is cached by the native action binding and can survive an offered crouch.
		bool lowTarget = ObruchnikDamageBoundary.IsCrouching(target);
		FrozenAim = StandingAimPoint(target, ObruchnikDamageBoundary.StandingTargetBody(target));
		FrozenOrigin = transform.position;
		HoldRotation = transform.rotation;
		strikeHeading = Vector3.ProjectOnPlane(FrozenAim - FrozenOrigin, Vector3.up).normalized;
		int id = ObruchnikTargetIdentity.MindId(GameManager.Multiplayer(), target.photonView.ViewID);
		// Load before the native threat edge. A later content error is setup, not an attack.
		if (!TryLoadPoseBank(now)) return;
		if (!Cycle.TryBegin(new(id, false, true, FrozenAim.x, FrozenAim.y, FrozenAim.z,
			transform.eulerAngles.y, false, false), now, true, true, false, true)) return;
		// Set only after the cycle begins; a crouching target gets the low second thrust.
		Cycle.LowSecondThrust = lowTarget;
		try {
			// Opening standing authority freezes gait between complete slots, clears lasting
			// priority, and gives this sheet the same predictor wind-up start as native value 1.
			standingStrike = new(this, bridge, bank, Cycle, lowTarget
				? CombatPoseVariant.Low : CombatPoseVariant.HighPlayer);
		} catch (Exception error) {
			Cancel(CombatCancel.Requested, "standing-setup: " + error.Message);
			return;
		}
		bridge.poses.reactions.WeaponState(false, true, now);
		OwnsPose = readyForPlayback = true;
		returnComplete = cancelCounted = false;
		Attempts++;
		LastFailure = LastCancellationFailure = null;
		Diagnostic("started standing attack.");
	}

	static Vector3 StandingAimPoint(PlayerAvatar player, Collider body) {
		// Without a body collider the aim sits 72% of the way from the root toward the sight
		// point. That is 0.72 m up when no vision target exists.
		if (!body) return Vector3.Lerp(player.transform.position,
			SightPoint(player), 0.72f);
		return body.bounds.center;
	}

	// The second high thrust may lead a player crouching during the sheet. Do not collapse that
	// reviewed vertical payload to the value captured at wind-up.
	private void TrackStandingAim(Collider body) {
		// Tracking stops once the mind targets someone other than the locked intent.
		if (!Alive(target) || navigation.Mind.Target != Cycle.Intent.Target) return;
		var latest = StandingAimPoint(target, body);
		// Low tracking needs a walk-around contact, not LOS from its hurt-collider center: the
		// native body capsule ends well above a fallen player and can otherwise choke later strikes.
		if (!navigation.LineOfSight(latest, target)
			&& !navigation.LowCoverContact(target, target.transform.position)) return;
		var heading = Vector3.ProjectOnPlane(latest - transform.position, Vector3.up);
		// An extreme lateral step is a real target loss; ordinary torso lean is not.
		if (heading.sqrMagnitude < 0.01f
			|| Vector3.Angle(transform.forward, heading) > 65) return;
		FrozenAim = latest;
		// The heading turns at most 240° per second, which is 4.8° per 0.02 s step.
		strikeHeading = Vector3.RotateTowards(strikeHeading, heading.normalized,
			Time.fixedDeltaTime * 240 * Mathf.Deg2Rad, 0).normalized;
	}

	// Keep gait as the stale-sheet target. Opaque body visibility already controls rendering.
	internal void RestoreGaitAfterStrikeOverlay() => standingStrike?.RestoreGaitArms();

	private bool YieldStandingToDrop(double now) {
		// Yields only while high movement is allowed, no door strike runs and the chased, visible
		// target is under the canopy.
		if (!Cycle.AllowHighMovement || doorStrike != null || !Alive(target)
			|| navigation.Mind.State != MindState.Chase || !TargetUnderCanopy(target)
			|| !navigation.LineOfSight(SightPoint(target), target)
			|| !Cycle.YieldStandingToDrop(navigation.Mind.Target, now)) return false;
		bridge.audio?.CancelAttack();
		// A committed low strike owns this same player-bound gait and query disposal.
		Release();
		// This was an intentional cheap reselection, not an aborted truce.
		CancelledSeries++;
		LastFailure = LastCancellationFailure = "standing-target-under-canopy";
		// Preserve detached upright/balanced completion, then choose a proven drop immediately.
		retryAt = now;
		return true;
	}

	internal void PresentGaitAttack() {
		if (!UsesGait) return;
		if (!NativeReady) {
			standingStrike.Damage.ResetStandingStrike();
			return;
		}
		if (doorStrike != null) { PresentDoorStrike(Time.timeAsDouble); return; }
		double now = Time.timeAsDouble;
		if (GameManager.Multiplayer()
			&& (!bridge.network || !bridge.network.PeersReady)) {
			Cancel(CombatCancel.Requested, "standing-peer-mismatch");
			return;
		}
		// A peer may keep the local value one intermediate beyond a committed rigid pose. Never let
		// such an unrejected disagreement reach the play phase, whose collider must be exact.
		if (Cycle.Phase == CombatPhase.Warn
			&& bridge.network && bridge.network.WarningExpired) {
			Cancel(CombatCancel.Requested, "peer-warning-ack-timeout");
			return;
		}
		var phase = Cycle.Phase; var observation = Observe(false);
		// Two-thrust low sheets may face a real lower-state transition during windup. Opacity stays
		// controlled by the native body visibility; centralized player-prefer claims stay withheld.
		if (phase is CombatPhase.Prepare or CombatPhase.Warn
			&& Alive(target) && standingStrike.PlayerVariant == CombatPoseVariant.HighPlayer
			&& ObruchnikDamageBoundary.IsCrouching(target)) {
			standingStrike.EnterLowStrike();
			Cycle.LowSecondThrust = true;
		}
		TickObserved(now, observation);
		// Terminal cancellation may already have saved natural gait. Do not replay this sheet.
		if (!UsesGait) return;
		// If the first tick changed the phase, this call only resets the strike; presentation
		// resumes on the next call.
		if (phase != Cycle.Phase) { standingStrike.Damage.ResetStandingStrike(); return; }
		float progress = (float)Cycle.Progress(now);
		var body = ObruchnikDamageBoundary.StandingTargetBody(target);
		// Aim follows the target until 35% of a thrust and is then held through impact.
		if (phase is CombatPhase.Prepare or CombatPhase.Warn or CombatPhase.RetractLeft
			|| (phase is CombatPhase.ThrustLeft or CombatPhase.ThrustRight) && progress < 0.35f)
			TrackStandingAim(body);
		StandingArmObstacle = null;
		if (standingStrike.Present(
			phase, progress, strikeHeading, FrozenAim, body, out var active)) PoseCommits++;
		if (standingStrike.Damage.TryStandingStrike(active, target, body, strikeHeading, now))
			Debug.Log("Obruchnik standing strike requested 50 HP.");
		else if (Cycle.DamageArmed && progress >= 0.35f && !active) Diagnostic("standing strike blocked at the arm.");
		observation.PoseComplete = phase != CombatPhase.Warn || !bridge.network || bridge.network.WarningReady;
		TickObserved(now, observation);
		if (UsesGait && phase != Cycle.Phase) standingStrike.Damage.ResetStandingStrike();
		if (phase == CombatPhase.Recover && Cycle.Phase == CombatPhase.Cooldown) {
			CompletedSeries++; Release(); navigation.ResumeAfterStandingStrike();
		}
	}

	// One complete four-leg arm sheet.
	sealed class StandingStrike : IDisposable {
		private readonly ObruchnikGameAdapter actor; private readonly ObruchnikAutomaticCombat owner;
		private readonly ObruchnikCombatPoseBank bank; private readonly Transform[] bones;
		private CombatPoseVariant playerVariant;

		public CombatPoseVariant PlayerVariant => playerVariant;
		private readonly Collider[] nearby = new Collider[128];
		private readonly Arm left, right;
		private readonly ObruchnikContactSweep sweep;
		private readonly Func<Arm, bool> coverTransitionClear;
		public readonly ObruchnikDamageBoundary Damage;
		private bool hasDoorBase;

		public StandingStrike(ObruchnikAutomaticCombat owner, ObruchnikGameAdapter actor,
			ObruchnikCombatPoseBank bank, ObruchnikCombatCycle cycle,
			CombatPoseVariant playerVariant = CombatPoseVariant.HighPlayer) {
			this.owner = owner; this.actor = actor; this.bank = bank;
			bones = bank.Bind(actor.transform);
			this.playerVariant = playerVariant;
			var guard = actor.poses.walker.guard;
			// The content contains no Melee hooks. Real arm hulls supply physically positioned marker
			// payloads independent of any benign protected volume.
			left = new(bones, guard.skin, guard.protectedVolume, "_Arm_FrontLeft_", CombatPhase.ThrustLeft);
			right = new(bones, guard.skin, guard.protectedVolume, "_Arm_FrontRight_", CombatPhase.ThrustRight);
			/*
			High and production low sheets aim each arm separately. A planted low source is already
			in committed landmark form, so sampling it as a neutral would erase that authored pose.
			*/
			if (playerVariant != CombatPoseVariant.Low) {
				MeasureAim(left, CombatPhase.ThrustLeft);
				MeasureAim(right, CombatPhase.ThrustRight);
			}
			// The delegate is created once so cover planning allocates none per call.
			sweep = new(); coverTransitionClear = CoverTransitionClear;
			Damage = new(actor, cycle);
		}

		private void MeasureAim(Arm arm, CombatPhase phase) {
			// Measure this side's authored supervision inside the whole-standee local frame. The
			// marker is a physical arm-hull payload; production components do not define ownership.
			arm.Capture();
			try {
				// The pose is sampled at the end of the thrust clip. finally restores the captured
				// pose even if sampling throws.
				bank.Sample(bones, ObruchnikCombatPoseBank.ClipTime(phase, playerVariant, 1), arm.Indices);
				var marker = arm.Spike;
				var offset = marker.transform.TransformPoint(marker.sharedMesh.bounds.center)
					- actor.transform.position;
				arm.AuthoredYaw = Vector3.SignedAngle(actor.transform.forward,
					Vector3.ProjectOnPlane(offset, Vector3.up), Vector3.up);
				// Elevation is atan2 of rise over planar distance. Example: offset (0.3, 0.3, 0.4)
				// has planar 0.5 and gives about 31°.
				arm.AuthoredPitch = Elevation(actor.transform.position + offset - arm.Shoulder.position);
			} finally { arm.BlendToGait(1); }
		}

		/// Select the production low-player sheet and every terminal branch it introduces.
		public void EnterLowStrike() { playerVariant = CombatPoseVariant.Low; }

		static float Elevation(Vector3 offset)
			=> Mathf.Atan2(offset.y, new Vector2(offset.x, offset.z).magnitude) * Mathf.Rad2Deg;

		public bool Present(CombatPhase phase, float progress, Vector3 heading,
			Vector3 aim, Collider targetBody, out MeshCollider activeSpike) {
			float time = ObruchnikCombatPoseBank.ClipTime(phase, playerVariant, progress);
			float eased = Mathf.SmoothStep(0, 1, progress);
			// A clip is the whole body's budgeted authority. One-arm crossfades may cancel their
			// animated arm while sibling arms, stern, legs or root remain in a physically committed
			// pose. Keep the real display window intact and withhold only poses that fail hull
			// protection. No downstream local-pose event can therefore masquerade as network proof.
			// Keep a cancelled attempt's public decay on the same coordinate as the earlier prepare
			// windup. Interpolating the high wind-up outside its clip moves that arm before cancel.
			// The warm windup is a static second contact overlay; the command thrust owns
			// the actual vertical stroke. Holding either authored key also creates degenerate jerk.
			float windUp = phase == CombatPhase.Prepare ? eased
				: phase is CombatPhase.Warn or CombatPhase.ThrustLeft ? 1
				: phase == CombatPhase.RetractLeft ? 1 - eased : 0;
			// Right-arm weight: rises through RetractLeft, holds at 1 through ThrustRight and
			// RetractRight, and falls through Recover.
			float recoil = phase == CombatPhase.RetractLeft ? eased
				: phase is CombatPhase.ThrustRight or CombatPhase.RetractRight ? 1
				: phase == CombatPhase.Recover ? 1 - eased : 0;
			// Left aim weight: rises through Warn, holds at 1 in ThrustLeft, and falls through
			// RetractLeft.
			float makeReady = phase == CombatPhase.RetractLeft ? 1 - progress
				: phase == CombatPhase.ThrustLeft ? 1 : phase == CombatPhase.Warn ? progress : 0;
			// Right aim weight: rises through RetractLeft, holds at 1 in ThrustRight, and falls
			// through RetractRight.
			float releaseOut = phase == CombatPhase.RetractRight ? 1 - progress
				: phase == CombatPhase.ThrustRight ? 1 : phase == CombatPhase.RetractLeft ? progress : 0;
			if (playerVariant == CombatPoseVariant.Low) {
				// Steady crouch before/after the two thrusts; alternate only through the strokes so
				// no arm re-rises between deaths. Drive it from progress, not an unguarded snap.
				if (phase == CombatPhase.Prepare) makeReady = eased;
				else if (phase == CombatPhase.Warn) makeReady = 1f;
				// Low sheets ramp the right arm in RetractLeft linearly; its aim weight is then 1
				// whenever that arm has any weight.
				if (phase == CombatPhase.RetractLeft) recoil = progress;
				// Compacted source times are not authored eight-segment blend parameters.
				// Use the executor's binary command and let only measured clip displacement vary.
				releaseOut = recoil > 0 ? 1 : 0;
			}
			// Reaches 1 at 35% of the phase and holds after that. Example: progress 0.175 gives
			// 0.5.
			float strokeOut = Mathf.SmoothStep(0, 1, progress / 0.35f);
			// The decaying value misses but does not name a late reverse. Observe its first
			// half-cycle completion only, then the later authored recoil interval owns the arm.
			float windBack = phase == CombatPhase.ThrustLeft ? strokeOut - 1
				: phase == CombatPhase.Warn ? -eased : 0;
			// Right-arm windup input: falls from 1 over the first 35% of ThrustRight, and rises
			// through RetractLeft.
			float strokeReturn = phase == CombatPhase.ThrustRight ? 1 - strokeOut
				: phase == CombatPhase.RetractLeft ? eased : 0;
			// Ramps in ThrustLeft between 10% and 85% of progress, and decays through RetractLeft.
			float warmDecay = phase == CombatPhase.RetractLeft ? 1 - eased
				: phase == CombatPhase.ThrustLeft ? Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.10f, 0.85f, progress)) : 0;
			// Ramps in ThrustRight between 8% and 92% of progress, and falls back linearly through
			// RetractRight.
			float retractOut = phase == CombatPhase.RetractRight ? 1 - progress
				: phase == CombatPhase.ThrustRight ? Mathf.InverseLerp(0.08f, 0.92f, progress) : 0;
			// Use the live left/right WorldLayer colliders as supervisory bearing. Reevaluate this
			// continuously while windup rotates and while thrust recovery has freedom; the held
			// thrust frame keeps the spike aimed through impact.
			var supervisedAim = aim;
			// Low sheets aim 75% of the way from the locked aim toward the body point nearest a
			// spot one heading length back toward the attacker.
			if (playerVariant == CombatPoseVariant.Low && targetBody) {
				var strikePoint = targetBody.ClosestPoint(aim - heading);
				supervisedAim = Vector3.Lerp(aim, strikePoint, 0.75f);
			}
			bool leftPose = Present(left, phase, time, windUp, heading, supervisedAim,
				makeReady, windBack, warmDecay);
			/*
			Production low bodies begin planning as standing bodies and may enter the authored
			physical crouch. Do not carry the left cover into retract/thrust-right/release:
			its four authored windup waypoints can remain individually clear while the transpose
			passes through interior world geometry. Restore only those right-arm phases; this also
			leaves every left segment on the disposable reactive blend rather than falsely reporting
			budgeted physical proof while its authored motor is absent from the transaction.
			*/
			if (playerVariant == CombatPoseVariant.Low && owner.navigation.ActualSpeed < 0.05f
				&& phase is CombatPhase.Prepare or CombatPhase.Warn or CombatPhase.ThrustLeft) {
				right.Capture();
				// Standing/warning truce entries have no strike command. The right arm may lead
				// straight from its authored measured mount to the actual rigid Property reach while
				// stopped. That direct primitive payload is unloadable at ordinary bearing-sweep
				// velocity, so it never becomes an arbitrary-speed land-shortage entry authority.
				right.AimUnderCover(aim, heading, actor.transform.position, 0, 0, coverTransitionClear);
				right.BlendToGait(1);
			}
			// Body root/hull authority is already owned by the executor. This supplies the
			// isolated armor boxes for the retract/reset crossfade; missing arm-hull content still
			// falls back to the older arm hull payload inside the solver.
			bool rightPose = Present(right, phase, time, recoil, heading, aim,
				releaseOut, strokeReturn, retractOut);
			// A spike is reported only during its own arm's thrust and only when that arm's pose
			// was committed.
			activeSpike = phase == CombatPhase.ThrustLeft && leftPose ? left.Spike
				: phase == CombatPhase.ThrustRight && rightPose ? right.Spike : null;
			// Present a gait-normal full standee to native attack/OnCollision this frame.
			// The next FixedUpdate overwrites the presentation layer with the committed sheet.
			if (leftPose) left.PublishGaitOverlay(actor.poses.PlayerContactLayers);
			if (rightPose) right.PublishGaitOverlay(actor.poses.PlayerContactLayers);
			return leftPose || rightPose;
		}

		/// Present one left-arm door threat. Windup is optional; only a later committed thrust
		/// may report the spike's door contact.
		public bool PresentDoor(CombatPhase phase, float progress, Vector3 heading,
			Vector3 aim, Collider target, out (Vector3 point, float fraction, string part)? contact) {
			// The first door call captures the base pose. Later calls start from that base, so
			// poses do not build up from frame to frame.
			if (hasDoorBase) left.BlendToGait(1);
			else { left.Capture(); hasDoorBase = true; }
			float strokeOut = Mathf.SmoothStep(0, 1, progress);
			if (phase is CombatPhase.RetractLeft or CombatPhase.SafeReturn) {
				// Payload-only return: never disable the root or reblend unrelated controls. This
				// reverses the same swept thrust from the supported phase through exact Prepare.
				contact = null;
				// This returns to the currently valid gait presentation, not the overlay base from
				// a door that opened during later locomotion. It is then independently guarded.
				left.Capture();
				// The weight runs from 1 to 0 as progress completes, ending on the freshly
				// captured current pose.
				left.RestoreDoorPose(1 - strokeOut);
				Physics.SyncTransforms();
				bool clear = Clear(left, phase, null, out _);
				if (!clear) {
					left.BlendToGait(1);
					Physics.SyncTransforms();
				}
				left.RecordHullPoses();
				return clear;
			}
			// Thrust reaches full at 35% of the phase. The payload probe below starts at the same
			// point.
			float thrust = Mathf.SmoothStep(0, 1, progress / 0.35f);
			float windBack = phase == CombatPhase.ThrustLeft ? thrust - 1
				: phase == CombatPhase.Warn ? -strokeOut : 0;
			float fraction = phase == CombatPhase.Warn ? progress
				: phase == CombatPhase.ThrustLeft ? 1 : 0;
			float time = ObruchnikCombatPoseBank.ClipTime(phase, CombatPoseVariant.HighPlayer, progress);
			var payloadProbe = phase == CombatPhase.ThrustLeft && progress >= 0.35f ? target : null;
			// Prepare fades the door arm in with strokeOut; later phases apply it at full weight.
			return Present(left, phase, time, phase == CombatPhase.Prepare ? strokeOut : 1,
				heading, aim, fraction, windBack, 0, payloadProbe, door: true, out contact);
		}

		private bool Present(Arm arm, CombatPhase phase, float time, float weight,
			Vector3 heading, Vector3 aim, float aimWeight, float windUp, float lowExtension) {
			return Present(arm, phase, time, weight, heading, aim, aimWeight,
				windUp, lowExtension, null, false, out _);
		}
		private bool Present(Arm arm, CombatPhase phase, float time, float weight,
			Vector3 heading, Vector3 aim, float aimWeight, float windUp,
			float lowExtension, Collider contactTarget, bool door,
			out (Vector3 point, float fraction, string part)? contact) {
			contact = null;
			// A zero weight still records the hull poses, so the next sweep starts from the arm's
			// current pose.
			if (weight <= 0) { arm.RecordHullPoses(); return false; }
			arm.Capture();
			// Low cover aims from its authored shoulder without running the high clip's steering. It
			// then restores only this disposable arm slice to the committed body/volume gait
			// payload. Every cover candidate is swept before being exposed to that blend loop.
			// Door strikes use the same low wind-up and vertical forward thrust on HighPlayer so
			// the overlay leg height matches the spike while positions remain overlay-local.
			bool cover = !door && playerVariant == CombatPoseVariant.Low;
			// Cover aiming applies only to non-door low strikes. A failed or zero-weight cover aim
			// returns the arm fully to its captured pose.
			if (cover) {
				if (aimWeight <= 0 || !arm.AimUnderCover(aim, heading, actor.transform.position,
					weight * aimWeight, lowExtension, coverTransitionClear)) {
					arm.BlendToGait(1);
					Physics.SyncTransforms();
					arm.RecordHullPoses();
					return false;
				}
				arm.BlendToGait(1 - arm.CoverBlend);
			} else {
				// Commit the rigid overlay first, then aim the rigid spike over the shared axis. Its
				// exact geometry remains protection validation only.
				bank.Sample(bones, time, arm.Indices);
				var yaw = Vector3.SignedAngle(actor.transform.forward, heading, Vector3.up) - arm.AuthoredYaw;
				// Yaw correction is measured against the authored yaw from MeasureAim and limited
				// to ±50°.
				arm.Shoulder.rotation = Quaternion.AngleAxis(Mathf.Clamp(yaw, -50, 50), Vector3.up)
					* arm.Shoulder.rotation;
				if (aimWeight > 0 && heading.sqrMagnitude > 0.5f) {
					if (door) {
						// Door pitch correction is measured against the authored pitch, limited to
						// ±16° and scaled by the aim weight.
						float pitch = Mathf.Clamp(Elevation(aim - arm.Shoulder.position) - arm.AuthoredPitch, -16, 16);
						arm.Shoulder.rotation = Quaternion.AngleAxis(-pitch * aimWeight,
							Vector3.Cross(Vector3.up, heading)) * arm.Shoulder.rotation;
					} else arm.AimSpike(aim, aimWeight);
				}
				if (windUp != 0) {
					// Windup spins 18° per unit about up and lifts 22° about the body's right
					// axis. A negative value reverses the spin while the lift stays in the same
					// direction.
					var spin = Quaternion.AngleAxis(18 * windUp, Vector3.up);
					var lift = Quaternion.AngleAxis(-22 * Mathf.Abs(windUp), actor.transform.right);
					arm.Shoulder.rotation = lift * spin * arm.Shoulder.rotation;
				}
				arm.BlendToGait(1 - weight);
			}
			// Physics queries read collider poses only after transforms are synced, so every bone
			// change must be synced before Clear.
			Physics.SyncTransforms();
			bool clear = Clear(arm, phase, contactTarget, out contact);
			// Retain as much authored movement as static controls permit. Refine only overlaps
			// into a known target/player hull. The skinned overlay always remains fully clear of
			// the body and protected volume; its spike supplies the actual committed contact face.
			if (contact.HasValue && arm.LimitDoorPose(Mathf.Max(0,
				contact.Value.fraction - 0.02f))) {
				Physics.SyncTransforms();
				// The pose was pulled back to just short of first contact. Example: contact at
				// fraction 0.60 keeps 0.58 of the way from the saved door pose toward the contact
				// pose. Only a clear result is saved.
				if (Clear(arm, phase, null, out _)) {
					// Keep the canceled open path as the latest directional reference for current
					// leaf motion. Door-frozen preview motion never becomes a replacement reference.
					arm.SaveDoorPose();
					arm.RecordHullPoses();
					return true;
				}
			}
			// Any rejection, or a contact that could not be limited, drops the arm back to its
			// captured pose. A rejected cover plan restarts from the next candidate.
			if (!clear || contact.HasValue) {
				if (cover && phase is CombatPhase.Prepare or CombatPhase.Warn) arm.RejectCoverPlan();
				arm.BlendToGait(1);
				// A door strike tries its last saved door pose instead, and falls back to the
				// captured pose if that pose is no longer clear.
				if (door && arm.RestoreDoorPose(1)) {
					Physics.SyncTransforms();
					if (!Clear(arm, phase, null, out _)) arm.BlendToGait(1);
				}
				Physics.SyncTransforms();
			}
			else if (door) arm.SaveDoorPose();
			arm.RecordHullPoses();
			return clear;
		}

		/// <summary>
		/// Sweeps the planned cover transition from the pose captured at the segment start to the
		/// current pose.
		/// </summary>
		private bool CoverTransitionClear(Arm arm) => Clear(arm, CombatPhase.Warn, null, out _, arm.CoverPreviewFrom);
		private bool Clear(Arm arm, CombatPhase phase, Collider contactTarget,
			out (Vector3 point, float fraction, string part)? contact,
			ObruchnikRigidPose[] previewFrom = null) {
			contact = null;
			(Vector3 point, float fraction, string part)? expected = null;
			// Reserve the native payload before sampling a shared environment. This protects the
			// independent standee without exposing its target-side hull to empty-volume fast paths.
			var guard = actor.poses.walker.guard;
			for (int i = 0; i < arm.Parts.Length; i++) {
				var part = arm.Parts[i];
				var from = previewFrom == null ? arm.Previous[i] : previewFrom[i];
				var to = ObruchnikRigidPose.Capture(part);
				var bounds = ObruchnikMotionGuard.SweptBounds(
					ObruchnikMotionGuard.PartBounds(part, from),
					ObruchnikMotionGuard.PartBounds(part, to), from, to);
				// The 128-entry buffer is reused. A full result may have dropped colliders, so it
				// cannot prove the sweep clear.
				int count = Physics.OverlapBoxNonAlloc(bounds.center, bounds.extents,
					nearby, Quaternion.identity, (int)actor.poses.solidMask,
					QueryTriggerInteraction.Ignore);
				if (count == nearby.Length) return false; // ambiguous dense environment: keep prior pose
				for (int j = 0; j < count; j++) {
					var world = nearby[j];
					// Child platforms may inherit the native body rigidbody. Exclude both identities.
					if (world.attachedRigidbody == actor.poses.body ||
						world.transform.IsChildOf(actor.transform)) continue;
					// Inside a script-driven door leaf query an authored door contact, not the
					// full player or protected volume. Outside the leaf those collisions remain clear:
					// pounding originally orders static before creature work, and the native-like
					// ordering reaches the creature only while the gait ends inside its niche.
					if (owner.doorStrike == null && ObruchnikDamageBoundary.Player(world)) continue;
					var immutable = ObruchnikRigidPose.Capture(world);
					// The world collider is swept as stationary, with the same captured pose at
					// both ends.
					var result = sweep.Sweep(part, from, to, world,
						immutable, immutable, 256, 14, 0.003f);
					if (result.Kind == ObruchnikSweepKind.Clear) continue;
					// Any other contact in the same arm payload still interrupts the propulsion
					// transaction. Only the final proven spike result remains additionally useful.
					if (world != contactTarget || !ObruchnikCombatPartDomain.ActiveArm(
						part.name, phase) || result.Kind != ObruchnikSweepKind.Contact) {
						owner.StandingArmObstacle = world.name + " (" + world.transform.parent?.name
							+ ") " + (result.Kind == ObruchnikSweepKind.Contact ? "contact"
								: result.UncertainReason ?? "uncertain");
						return false;
					}
					// The earliest contact along the sweep wins across all parts.
					if (expected == null || result.Fraction < expected.Value.fraction)
						expected = (result.Point, result.Fraction, part.name);
				}
				// The native controller protects one body/volume pair. The standing sheet may carry
				// two structural hulls. Use the same arm versus world-volume basis that governed
				// every command up to its final pose; a transition may be capsule-valid and still
				// mathematically enter a cuboid protection volume.
				if ((bool)guard.protectedVolume) {
					var volume = guard.protectedVolume;
					float nativeTolerance
						= Obruchnik.Technical.ObruchnikTerrainSkinGuard.ProtectedTolerance(part);
					owner.StandingProtectedQueries++;
					// Endpoint penetration of the protected volume beyond the part's tolerance is
					// rejected before the more costly transition sweep.
					if (Physics.ComputePenetration(part, to.Position, to.Rotation,
						volume, volume.transform.position, volume.transform.rotation,
						out _, out float depth) && depth > nativeTolerance) {
						owner.RejectStandingProtected(part, phase, "endpoint", "penetration", depth);
						return false;
					}
					var volumePose = ObruchnikRigidPose.Capture(volume);
					owner.StandingProtectedSweeps++;
					// The volume is an authored cuboid. Preserve native reservation against its
					// actual world motion, not against the sheet's frozen physical rigidbody pose.
					var volumeFrom = previewFrom == null ? arm.PreviousReserved : volumePose;
					// Outside a cover preview the volume is swept from its pose recorded with the
					// arm's last hull poses. A preview treats the volume as still.
					var guarded = sweep.Sweep(part, from, to, volume,
						volumeFrom, volumePose, 256, 14,
						nativeTolerance);
					owner.StandingProtectedQueries += guarded.Queries;
					if (guarded.Kind != ObruchnikSweepKind.Clear) {
						owner.RejectStandingProtected(part, phase, "transition",
							guarded.Kind == ObruchnikSweepKind.Contact ? "contact"
							: guarded.UncertainReason ?? "uncertain", null);
						return false;
					}
				}
			}
			contact = expected;
			return true;
		}

		public void RestoreGaitArms() {
			// A committed overlay may have been interrupted between fixed physics steps. Start from
			// the same exact gait presentation instead of blending from an arbitrary intermediate.
			bool restorePose = actor && actor.poses
				&& actor.poses.State == Obruchnik.Technical.PhysicalPoseState.Ready && !actor.NativeHeld;
			// Bones are put back only while the physical pose is Active and not natively held.
			// Exclude layers are restored either way.
			left.RestoreGaitOverlay(restorePose);
			right.RestoreGaitOverlay(restorePose);
		}
		/// <summary>
		/// Arms are put back before the sweep and damage boundary are disposed.
		/// </summary>
		public void Dispose() { RestoreGaitArms(); sweep.Dispose(); Damage.Dispose(); }

		private sealed class Arm {
			private readonly Transform[] bones;
			private readonly Collider reserved;
			private readonly Vector3[] positions;
			private readonly Quaternion[] rotations;
			private readonly LayerMask[] contactExclusions;
			// Segmented lower-gate secondary plan. Candidate observation is independent of playback.
			private static readonly (int bend, int roll)[] coverAngles = {
				(45, 50), (30, 50), (45, 80), (15, 90), (10, 180), (50, 170), (45, -35), (45, -50),
				(60, 50), (75, 50), (30, 80), (30, -80), (15, 180), (45, 170), (50, -170),
				(30, 110), (45, -110), (60, 130) };
			// The right arm's cover family, tried before the shared angles.
			private static readonly (int bend, int roll)[] rightCoverBends = {
				(15, 90), (45, 80) };
			// Contact-plane lowerings offered to the right arm's cover family, in order.
			private static readonly float[] coverContactHeights = { 0f, 0.09f, 0.17f };
			private readonly bool rightArm;
			public int[] Indices { get; }
			public Transform Shoulder { get; }
			private readonly Transform pitch;
			private readonly Transform middle;
			private readonly Transform distal;
			public MeshCollider[] Parts { get; }
			public MeshCollider Spike { get; }
			public ObruchnikRigidPose[] Previous { get; }
			public ObruchnikRigidPose PreviousReserved { get; private set; }
			public float AuthoredYaw, AuthoredPitch;
			private Vector3[] doorPositions;
			private Quaternion[] doorRotations;
			private bool gaitOverlayApplied;
			private int overlayPlayerLayers = 0;

			// -- Low-cover plan state ----------------------------------------------
			// Aim must complete one ordered, swept candidate before playback receives a follower.
			// The candidate set is finite and exposed to declared properties instead of top tilt alone.
			private int coverInterval = 4, coverCandidate, coverBend, coverRoll, coverFoldSide,
				coverSegment;
			private bool coverPlanReady;
			private float coverBlend, coverContactLowering;
			public float CoverBlend => coverBlend;
			public ObruchnikRigidPose[] CoverPreviewFrom { get; private set; }
			// ------------------------------------------------------------------

			public Arm(Transform[] bones, MeshCollider[] skin, Collider reserved, string tag,
				CombatPhase thrust) {
				this.bones = bones; this.reserved = reserved; rightArm = thrust == CombatPhase.ThrustRight;
				// Single throws unless exactly one yaw, pitch, middle and distal bone and one main
				// spike match the tag. Construction then fails and the strike starters cancel or
				// refuse.
				Indices = Enumerable.Range(0, bones.Length).Where(
					i => bones[i].name.Contains(tag)).ToArray();
				var arm = Indices.Select(i => bones[i]).ToArray();
				Shoulder = arm.Single(bone => bone.name.EndsWith("_Yaw", StringComparison.Ordinal));
				pitch = arm.Single(bone => bone.name.EndsWith("_Pitch", StringComparison.Ordinal));
				middle = arm.Single(bone => bone.name.EndsWith("_Middle", StringComparison.Ordinal));
				distal = arm.Single(bone => bone.name.EndsWith("_Distal", StringComparison.Ordinal));
				Parts = skin.Where(part => part.name.Contains(tag)).ToArray();
				Spike = Parts.Single(part => ObruchnikCombatPartDomain.MainSpike(part.name, thrust));
				positions = new Vector3[Indices.Length];
				rotations = new Quaternion[Indices.Length];
				contactExclusions = new LayerMask[Parts.Length];
				Previous = new ObruchnikRigidPose[Parts.Length];
				RecordHullPoses();
			}

			/// <summary>
			/// Moves to the next candidate and restarts its segment walk at 0 with a 4-step
			/// interval.
			/// </summary>
			public void RejectCoverPlan() { coverPlanReady = false; coverBlend = 0; coverCandidate++; coverSegment = 0; coverInterval = 4; }
			public bool AimUnderCover(Vector3 target, Vector3 heading, Vector3 origin,
				float weight, float extension, Func<Arm, bool> transitionClear) {
				var lateralAxis = Vector3.Cross(Vector3.up, heading);
				// Sign of the shoulder's side relative to the heading. It mirrors roll and fold
				// side so both arms fold outward symmetrically.
				float mirror = Mathf.Sign(Vector3.Dot(pitch.position - origin, lateralAxis));
				// One stepped interpolation can carry mounting from neutral through the exact
				// and then to the committed cover target at its declared scalar shape value.
				bool SampleLowPath(int sample) {
					// Samples 0 to 16 blend from the captured pose to full lowering with cover 0.
					// Samples 16 to 32 then raise cover from 0 to 1. Example: sample 8 gives
					// lowering 0.5 and cover 0; sample 24 gives lowering 1 and cover 0.5.
					float lowering = Mathf.Min(1, sample / 16f);
					float cover = Mathf.Max(0, (sample - 16) / 16f);
					bool ok = PoseLowCover(target - Vector3.up * coverContactLowering,
						heading, mirror, cover);
					if (ok) BlendToGait(1 - lowering);
					return ok;
				}
				if (!coverPlanReady) {
					CoverPreviewFrom ??= new ObruchnikRigidPose[Parts.Length];
					// Candidate count: the right arm first tries 2 bends × 3 contact heights = 6
					// candidates. Both arms then try each of the 18 shared angles on both fold
					// sides, giving 36. The right arm has 42 candidates in all, the left 36.
					int arAngles = rightArm ? rightCoverBends.Length * coverContactHeights.Length : 0;
					// At most two interval tests run per call, which bounds the cost per fixed
					// step. Planning resumes from the saved candidate, segment and interval on the
					// next call.
					for (int repeat = 0;
						repeat < 2 && coverCandidate < arAngles + 2 * coverAngles.Length; repeat++) {
						// Right-family index: candidate % 2 picks the bend and candidate / 2 picks
						// the height. Candidates 0 and 1 test at 0 m lowering, 2 and 3 at 0.09 m,
						// 4 and 5 at 0.17 m.
						if (coverCandidate < arAngles) {
							(coverBend, coverRoll) = rightCoverBends[coverCandidate % rightCoverBends.Length];
							coverFoldSide = 1;
							coverContactLowering = coverContactHeights[coverCandidate / rightCoverBends.Length];
						} else {
							// Shared index: candidate / 2 picks the angle pair and the parity
							// picks the fold side, even for -1 and odd for +1. Contact lowering is
							// reset so it never leaks from the right family.
							int candidate = coverCandidate - arAngles;
							(coverBend, coverRoll) = coverAngles[candidate / 2];
							coverFoldSide = (candidate & 1) == 0 ? -1 : 1;
							coverContactLowering = 0; }
						// A plan walks segments 0 to 32 in steps of at most 4. A failed step is
						// halved to 2 and then 1 from the same start. A failure at step 1 rejects
						// the candidate and restarts at segment 0.
						int next = coverSegment + coverInterval;
						// The start pose is tested and captured as the preview origin, then reset.
						// The end pose is tested, then swept from that origin by transitionClear.
						// A candidate advances only when both poses and the sweep are clear.
						bool valid = SampleLowPath(coverSegment);
						if (valid)
							for (int i = 0; i < Parts.Length; i++)
								CoverPreviewFrom[i] = ObruchnikRigidPose.Capture(Parts[i]);
						BlendToGait(1);
						valid = valid && SampleLowPath(next) && transitionClear(this);
						BlendToGait(1); // keep forward descent disposable until the shortest tested plan is complete
						if (!valid) {
							// Bisect only after unmovable World contact to obtain the largest
							// reachable interval. The old transition becomes next's base.
							if (coverInterval > 1) coverInterval /= 2;
							else RejectCoverPlan();
						} else {
							coverSegment = next;
							// Steps never cross segment 16 or 32. Example: at segment 14 the next
							// interval is Min(4, 16 - 14) = 2, so the lowering-to-cover boundary
							// is always tested as its own pose.
							if (coverSegment < 32) {
								int phaseEnd = coverSegment < 16 ? 16 : 32;
								coverInterval = Math.Min(4, phaseEnd - coverSegment);
								continue;
							}
							coverPlanReady = true; break;
						}
					}
				}
				// When every candidate has been rejected the loop no longer runs and this stays
				// false until a new Arm is built.
				if (!coverPlanReady) return false;
				// A weight of 0 only advances planning. The caller uses this to plan the right arm
				// early without showing it.
				if (weight <= 0) return true;
				// Right arm's higher target shortens the release travel, so ease at half the
				// rate: the same angular speed as the left, armed with less momentum.
				coverBlend = Mathf.MoveTowards(coverBlend, weight,
					Time.fixedDeltaTime * (rightArm ? 3 : 8));
				// Evaluate repeatedly at the exact floating blend value, not the snapped segment key.
				return PoseLowCover(target - Vector3.up * coverContactLowering,
					heading, mirror, extension);
			}
			private bool PoseLowCover(Vector3 target, Vector3 heading, float mirror,
				float extension) {
				// The lower link turns away from the target line by the candidate bend, rolled
				// about that line from straight down by roll × mirror degrees.
				var upper = (target - pitch.position).normalized;
				var roll = Vector3.ProjectOnPlane(Vector3.down, upper).normalized;
				roll = Quaternion.AngleAxis(coverRoll * mirror, upper) * roll;
				float bend = coverBend * Mathf.Deg2Rad;
				var lower = upper * Mathf.Cos(bend) + roll * Mathf.Sin(bend);
				PointLink(pitch, middle.position - pitch.position, lower);
				// Retract the chosen contact point slightly behind the supervising anchor.
				target -= heading * (0.34f * (1 - extension));
				// The target was pulled back along the heading by 0.34 × (1 - extension).
				// Extension 0 gives 0.34 m, 0.5 gives 0.17 m, and 1 reaches the supervised point.
				var toTarget = target - middle.position;
				float d = toTarget.magnitude, upperLength = Vector3.Distance(middle.position, distal.position);
				var spikePoint = Spike.transform.TransformPoint(Spike.sharedMesh.bounds.center);
				float spikeLength = Vector3.Distance(distal.position, spikePoint);
				// Two-link reach test: the upper link and spike must form a triangle with the
				// distance to the target. A target at or beyond their summed length, or within
				// 0.001 of their difference, cannot be posed, so the candidate is refused.
				if (d >= upperLength + spikeLength || d <= Mathf.Abs(upperLength - spikeLength) + 0.001f)
					return false;
				var axis = toTarget / d;
				// Law of cosines gives how far along the middle-to-target axis the distal joint
				// sits. Example: upper 0.5, spike 0.4, distance 0.6 gives along = (0.25 - 0.16 +
				// 0.36) / 1.2 = 0.375, and a side offset of sqrt(0.25 - 0.1406) ≈ 0.331.
				float along = (upperLength * upperLength - spikeLength * spikeLength + d * d) / (2 * d);
				// Keep the folded wrist on the supervising actor's side of the end-to-end line.
				// Otherwise crossing that line can pass the hand through the player.
				var elbow = Vector3.Cross(Vector3.Cross(upper, roll), axis).normalized
					* (coverFoldSide * mirror);
				// The Max(0, ...) keeps the square root defined when rounding makes along slightly
				// exceed the upper length at the reach limits.
				var elbowPoint = middle.position + axis * along
					+ elbow * Mathf.Sqrt(Mathf.Max(0, upperLength * upperLength - along * along));
				PointLink(middle, distal.position - middle.position, elbowPoint - middle.position);
				PointLink(distal, Spike.transform.TransformPoint(Spike.sharedMesh.bounds.center) - distal.position,
					target - distal.position);
				return true;
			}
			/// <summary>
			/// Rotates the link in world space so its current direction maps onto the requested
			/// one.
			/// </summary>
			private static void PointLink(Transform link, Vector3 current, Vector3 direction)
				=> link.rotation = Quaternion.FromToRotation(current, direction) * link.rotation;
			public void AimSpike(Vector3 target, float weight) {
				// Orient the child geometry, not its bone origin, toward the locked target.
				var pivot = distal.position; var spikePoint = Spike.transform.TransformPoint(Spike.sharedMesh.bounds.center);
				// The correction turns the spike's mesh center, not the bone axis, toward the
				// target. It is limited to 32° × weight per call.
				var adjust = Quaternion.FromToRotation(spikePoint - pivot, target - pivot);
				distal.rotation = Quaternion.RotateTowards(Quaternion.identity, adjust, 32 * weight)
					* distal.rotation;
			}
			public void Capture() {
				for (int i = 0; i < Indices.Length; i++) {
					var bone = bones[Indices[i]];
					positions[i] = bone.localPosition; rotations[i] = bone.localRotation;
				}
			}
			/// <summary>
			/// Weight 1 returns the arm to the last Capture; 0 leaves it unchanged.
			/// </summary>
			public void BlendToGait(float weight) {
				for (int i = 0; i < Indices.Length; i++) {
					var bone = bones[Indices[i]];
					bone.SetLocalPositionAndRotation(
						Vector3.Lerp(bone.localPosition, positions[i], weight),
						Quaternion.Slerp(bone.localRotation, rotations[i], weight));
				}
			}
			// Keep only this arm's already-validated BodyPart/World/Trigger marker routing on top
			// of the command-reset native presentation pose. Player physics remains excluded. The
			// held command frame persists until its successful armed bearing completes or the
			// prior gait transaction reacquires the actor.
			public void PublishGaitOverlay(int playerLayers) {
				for (int i = 0; i < Parts.Length; i++) {
					contactExclusions[i] = Parts[i].excludeLayers;
					// The prior exclusions are kept per part so only this overlay's layers are
					// later removed.
					Parts[i].excludeLayers = contactExclusions[i].value | playerLayers;
				}
				overlayPlayerLayers = playerLayers; gaitOverlayApplied = true;
			}
			// Publish the selected command frame to the model and native contact context. The
			// caller supplies the body transaction's one predicted standee (see
			// Present and the transfer key below). a zero-command/perturb frame is
			// not a synthetic torso-spring observation; only the displayed pose remains while
			// physics remains saturation-projected until some liveness-backed authority recommits.
			public void RestoreGaitOverlay(bool restorePose) {
				if (!gaitOverlayApplied) return;
				if (restorePose) BlendToGait(1);
				// Ongoing mechanical OnCollision inputs appended to every entry since gait.
				// Every entry remains except the one this arm added; other armor is never dropped.
				for (int i = 0; i < Parts.Length; i++) {
					var part = Parts[i];
					// A part is restored only if its mask still equals what this arm set, so
					// changes made by others in the meantime survive.
					if (part && part.excludeLayers.value
						== (contactExclusions[i].value | overlayPlayerLayers))
						part.excludeLayers = contactExclusions[i];
				}
				gaitOverlayApplied = false;
			}
			public void SaveDoorPose() {
				doorPositions ??= new Vector3[Indices.Length];
				doorRotations ??= new Quaternion[Indices.Length];
				for (int i = 0; i < Indices.Length; i++) {
					var bone = bones[Indices[i]];
					doorPositions[i] = bone.localPosition; doorRotations[i] = bone.localRotation;
				}
			}
			/// <summary>
			/// Weight 0 gives the captured pose and 1 the saved door pose. It returns false before
			/// any door pose has been saved.
			/// </summary>
			public bool RestoreDoorPose(float weight) {
				if (doorPositions == null) return false;
				for (int i = 0; i < Indices.Length; i++)
					bones[Indices[i]].SetLocalPositionAndRotation(
						Vector3.Lerp(positions[i], doorPositions[i], weight),
						Quaternion.Slerp(rotations[i], doorRotations[i], weight));
				return true;
			}
			/// <summary>
			/// Fraction 0 gives the saved door pose and 1 keeps the current pose.
			/// </summary>
			public bool LimitDoorPose(float fraction) {
				if (doorPositions == null) return false;
				for (int i = 0; i < Indices.Length; i++) {
					var bone = bones[Indices[i]]; // from full to the overlapping final pose
					bone.SetLocalPositionAndRotation(
						Vector3.Lerp(doorPositions[i], bone.localPosition, fraction),
						Quaternion.Slerp(doorRotations[i], bone.localRotation, fraction));
				}
				return true;
			}
			/// <summary>
			/// These poses are the "from" side of the next sweep, so they must be recorded after
			/// every accepted or restored pose.
			/// </summary>
			public void RecordHullPoses() {
				for (int i = 0; i < Parts.Length; i++) Previous[i] = ObruchnikRigidPose.Capture(Parts[i]);
				if (reserved) PreviousReserved = ObruchnikRigidPose.Capture(reserved);
			}
		}
	}
}
