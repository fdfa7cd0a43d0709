/*
 * Checks whether a four-legged rig's trial poses collide with the world around narrow passages,
 * and manages the stride settling that follows a rejected step. SurveyClearance leaves clearance
 * mode once a box over the body holds only the rig's own body or players. CaptureHingeWorld
 * snapshots nearby colliders into hingeWorldEntries, and HingeLinkWorldClear tests each leg link
 * against that snapshot with exact penetration. MotionPoseClear moves the transform to a trial
 * pose, installs a per-leg clearance callback on the rig, poses it, and restores or commits
 * everything in its finally block. The stride methods treat contacts as a four-bit foot mask in
 * which 15 means every foot is down, hold or settle a stride that failed, and resume the cycle
 * once all four feet touch.
 */
using Obruchnik.Technical;

namespace Obruchnik.Runtime;
public sealed partial class ObruchnikAuthoredLocomotion : UnityEngine.MonoBehaviour
{
	private void SurveyClearance()
	{
		// 0.09 is a squared distance, so the furniture walls are rebuilt only after the root has
		// moved more than 0.3 m from the last survey position.
		if ((transform.position - clearanceSurveyPosition).sqrMagnitude > 0.09f)
			RefreshFurnitureWalls();
		UpdateFurnitureFootFrame(transform.rotation);
		// The foot frame is still updated every call, but leaving clearance mode is not tried
		// until one second after clearanceSince.
		if (UnityEngine.Time.timeAsDouble - clearanceSince < 1d)
			return;
		// The box is centred 1.5 m above the root with a half height of 1.46, so it spans 0.04 m
		// to 2.96 m above the root and 1.75 m to each side.
		int n = UnityEngine.Physics.OverlapBoxNonAlloc(transform.position + UnityEngine.Vector3.up * 1.5f, new(1.75f, 1.46f, 1.75f), clearanceNearby, UnityEngine.Quaternion.identity, (int)bridge.poses.solidMask, UnityEngine.QueryTriggerInteraction.Ignore);
		// A full buffer may have dropped colliders, so an empty area cannot be proven and the mode
		// is kept.
		if (n == clearanceNearby.Length)
			return;
		for (int i = 0; i < n; i++)
		{
			UnityEngine.Collider c = clearanceNearby[i];
			// Any live collider other than the rig's own body and players keeps clearance mode on.
			if (c && c.attachedRigidbody != bridge.poses.body && !ObruchnikDamageBoundary.Player(c))
				return;
		}
		// Both flags drop together, and the planned foot swing is discarded so the next step is
		// planned under the normal mode.
		clearanceMode = NarrowMode = false;
		InvalidateBodyFootSwing("furniture-mode-change");
	}
	internal long HingeWorldQueries { get; private set; }
	internal int HingeWorldRejects { get; private set; }
	/// <summary>
	/// A buffer overflow is reported first; otherwise the last rejected part and obstacle are named
	/// while both objects still exist; otherwise the result is null.
	/// </summary>
	internal string LastHingeWorldFailure => hingeWorldOverflow ? "hinge-world-buffer-full" : lastHingeWorldPart && lastHingeWorldObstacle ? lastHingeWorldPart.name + " vs " + lastHingeWorldObstacle.name : null;
	private bool CaptureHingeWorld(UnityEngine.Matrix4x4[] source, int mask, bool includePlayers = false)
	{
		// Maps the rig's native space into world space, and the same product is used for the hips
		// below.
		UnityEngine.Matrix4x4 local = transform.localToWorldMatrix * Rig.nativeToLocal;
		// The largest axis scale is used so the envelope radius stays conservative under
		// non-uniform scaling.
		float scale = UnityEngine.Mathf.Max(local.MultiplyVector(UnityEngine.Vector3.right).magnitude, UnityEngine.Mathf.Max(local.MultiplyVector(UnityEngine.Vector3.up).magnitude, local.MultiplyVector(UnityEngine.Vector3.forward).magnitude));
		// The envelope radius is computed lazily and cached; it stays zero, and is recomputed on
		// every call, while no leg hull is bound.
		if (hingeEnvelopeRadius <= 0f)
		{
			// Each of side and cross is the hypotenuse of a rig length and 0.055; for example,
			// lengths.x = 0.3 gives side ≈ 0.305.
			float side = UnityEngine.Mathf.Sqrt(Rig.lengths.x * Rig.lengths.x + 0.055f * 0.055f), cross = UnityEngine.Mathf.Sqrt(Rig.lengths.y * Rig.lengths.y + 0.055f * 0.055f);
			for (int leg = 0; leg < 4; leg++)
				for (int link = 0; link < 3; link++)
					if (passageLegHulls[leg, link])
					{
						UnityEngine.Bounds b = passageLegBounds[leg, link];
						// The offset added to each corner distance is 0 for link 0, side for link
						// 1 and side + cross for link 2.
						float role = link == 0 ? 0f : link == 1 ? side : side + cross;
						for (int c = 0; c < 8; c++)
						{
							// Bits 0, 1 and 2 of c choose the sign on x, y and z, so the eight
							// values of c enumerate every box corner; for example, c = 5 gives (+,
							// −, +).
							UnityEngine.Vector3 corner = b.center + UnityEngine.Vector3.Scale(b.extents, new((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
							float distance = role + passageLegOffsets[leg, link].MultiplyPoint3x4(corner).magnitude;
							hingeEnvelopeRadius = UnityEngine.Mathf.Max(hingeEnvelopeRadius, distance);
						}
					}
		}
		// The cached radius is in native units, so it is scaled to world units before the 0.01
		// margin is added.
		float radius = hingeEnvelopeRadius * scale + 0.01f;
		UnityEngine.Vector3 extent = UnityEngine.Vector3.one * radius;
		// The query box starts as a cube of side 2 × radius around hip 0 and grows to cover the
		// same cube around each of the other three hips.
		UnityEngine.Bounds hull = new(local.MultiplyPoint3x4((UnityEngine.Vector3)source[Rig.legs[0].hip].GetColumn(3)), extent * 2f);
		for (int leg = 1; leg < 4; leg++)
		{
			UnityEngine.Vector3 hip = local.MultiplyPoint3x4((UnityEngine.Vector3)source[Rig.legs[leg].hip].GetColumn(3));
			hull.Encapsulate(hip - extent);
			hull.Encapsulate(hip + extent);
		}
		// Pushes transform changes made this frame, such as the trial pose set by MotionPoseClear,
		// into physics before the overlap query.
		UnityEngine.Physics.SyncTransforms();
		int found = UnityEngine.Physics.OverlapBoxNonAlloc(hull.center, hull.extents, hingeWorld, UnityEngine.Quaternion.identity, mask, UnityEngine.QueryTriggerInteraction.Ignore);
		hingeWorldCount = 0;
		// On overflow the entry count stays zero, so callers must check the return value:
		// HingeLinkWorldClear would otherwise see an empty world and pass.
		hingeWorldOverflow = found == hingeWorld.Length;
		if (hingeWorldOverflow)
			return false;
		ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
		// The stair data is captured only when players are included and the guard has a protected
		// volume.
		if (includePlayers && guard.protectedVolume)
		{
			System.Array.Clear(stairOverlaps, 0, stairOverlaps.Length);
			stairReservePose = ObruchnikRigidPose.Capture(guard.protectedVolume);
			stairReserveBounds = ObruchnikMotionGuard.PartBounds(guard.protectedVolume, stairReservePose);
		}
		UnityEngine.Rigidbody body = bridge.poses.body, ragdoll = guard.ignoredBody;
		// Players are skipped only in ordinary checks while the guard has a non-empty pursuit
		// support mask.
		bool pursuit = !includePlayers && guard.PursuitSupportMask.value != 0;
		int supportMask = guard.TurningSupportMask;
		// Static support-layer colliders whose top is at most 0.04 m above the root count as floor
		// support.
		float floor = transform.position.y + 0.04f;
		for (int leg = 0; leg < 4; leg++)
			for (int link = 0; link < 3; link++)
			{
				UnityEngine.MeshCollider part = passageLegHulls[leg, link];
				if (!part)
					continue;
				UnityEngine.Vector3 scale3 = part.transform.lossyScale;
				// Link centres are scaled by lossyScale but not rotated; the pose rotation is
				// applied later in HingeLinkWorldClear and HingeBounds.
				hingeLinkCenters[leg, link] = UnityEngine.Vector3.Scale(passageLegBounds[leg, link].center, scale3);
				if (includePlayers)
				{
					UnityEngine.Vector3 extentInWorld = UnityEngine.Vector3.Scale(passageLegBounds[leg, link].extents, scale3);
					hingeLinkExtents[leg, link] = new(UnityEngine.Mathf.Abs(extentInWorld.x), UnityEngine.Mathf.Abs(extentInWorld.y), UnityEngine.Mathf.Abs(extentInWorld.z));
					// The reach radius is the centre distance plus the extent half-diagonal plus
					// 0.005, which bounds the whole link box from the pose origin.
					hingeLinkRadius[leg, link] = hingeLinkCenters[leg, link].magnitude + extentInWorld.magnitude + 0.005f;
					stairProtectedTolerance[leg, link] = ObruchnikTerrainSkinGuard.ProtectedTolerance(part);
				}
				// Stored for every bound link, so the floor-contact allowance in
				// HingeLinkWorldClear is known on every call.
				hingeLinkFloorSupport[leg, link] = ObruchnikTerrainSkinGuard.FootOrAnkle(part);
			}
		for (int i = 0; i < found; i++)
		{
			UnityEngine.Collider candidate = hingeWorld[i];
			if (!candidate)
				continue;
			UnityEngine.Rigidbody otherBody = candidate.attachedRigidbody;
			// && binds tighter than ||, so each pair is tested on its own: the rig body, the
			// guard's ignored ragdoll, and players during pursuit.
			if (body && otherBody == body || ragdoll && otherBody == ragdoll || pursuit && ObruchnikDamageBoundary.Player(candidate))
				continue;
			UnityEngine.Bounds b = candidate.bounds;
			UnityEngine.Transform t = candidate.transform;
			hingeWorldEntries[hingeWorldCount++] = new()
			{
				collider = candidate,
				bounds = b,
				position = t.position,
				rotation = t.rotation,
				floorSupport = !otherBody && (supportMask & (1 << candidate.gameObject.layer)) != 0 && b.max.y <= floor
			};
		}
		return true;
	}
	private bool HingeLinkWorldClear(int leg, int link, UnityEngine.Matrix4x4 pose)
	{
		UnityEngine.MeshCollider hull = passageLegHulls[leg, link];
		if (!hull)
			return true;
		UnityEngine.Vector3 position = pose.GetColumn(3);
		UnityEngine.Quaternion rotation = pose.rotation;
		UnityEngine.Vector3 center = position + rotation * hingeLinkCenters[leg, link];
		// A zero-size bounds at the link centre, with stair false, selects the distance prefilter
		// instead of box intersection.
		return HingeLinkWorldClear(leg, link, hull, position, rotation, new(center, UnityEngine.Vector3.zero), false);
	}
	private UnityEngine.Bounds HingeBounds(int leg, int link, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
	{
		// Builds the axis-aligned box of a rotated box by adding the absolute rotation terms times
		// each extent; a 90° turn about y swaps the x and z extents.
		UnityEngine.Vector3 e = hingeLinkExtents[leg, link];
		var matrix = UnityEngine.Matrix4x4.Rotate(rotation);
		UnityEngine.Vector3 worldExtent = new(
			UnityEngine.Mathf.Abs(matrix.m00) * e.x + UnityEngine.Mathf.Abs(matrix.m01) * e.y + UnityEngine.Mathf.Abs(matrix.m02) * e.z,
			UnityEngine.Mathf.Abs(matrix.m10) * e.x + UnityEngine.Mathf.Abs(matrix.m11) * e.y + UnityEngine.Mathf.Abs(matrix.m12) * e.z,
			UnityEngine.Mathf.Abs(matrix.m20) * e.x + UnityEngine.Mathf.Abs(matrix.m21) * e.y + UnityEngine.Mathf.Abs(matrix.m22) * e.z);
		// The extents are padded by 0.005 and doubled, because Bounds takes a full size.
		return new(position + rotation * hingeLinkCenters[leg, link], 2f * (worldExtent + UnityEngine.Vector3.one * 0.005f));
	}
	private bool HingeLinkWorldClear(int leg, int link, UnityEngine.MeshCollider hull, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, UnityEngine.Bounds bounds, bool stair = true)
	{
		bool support = hingeLinkFloorSupport[leg, link];
		for (int i = 0; i < hingeWorldCount; i++)
		{
			HingeWorldEntry entry = hingeWorldEntries[i];
			// A cheap bounds test against each cached entry decides whether the exact
			// ComputePenetration test is worth running.
			if (stair ? entry.bounds.Intersects(bounds) : entry.bounds.SqrDistance(bounds.center) <= passageLegRadii[leg, link] + 0.001f)
			{
				// Counts exact penetration tests only, not entries skipped by the prefilter.
				HingeWorldQueries++;
				// Contact is tolerated at depth ≤ 0.0005, for a foot or ankle on floor support
				// pushed upward past LandingPhaseSpeed by at most 0.025, or when the guard allows
				// shallow leg contact; any other overlap rejects.
				if (UnityEngine.Physics.ComputePenetration(hull, position, rotation, entry.collider, entry.position, entry.rotation, out var direction, out float depth) && !(depth <= 0.0005f) && !(support && entry.floorSupport && direction.y > LandingPhaseSpeed && depth <= 0.025f) && !bridge.poses.walker.guard.AllowsShallowLegContact(hull, entry.collider, direction, depth))
				{
					// The first rejecting entry ends the scan and is kept for
					// LastHingeWorldFailure.
					HingeWorldRejects++;
					lastHingeWorldPart = hull;
					lastHingeWorldObstacle = entry.collider;
					return false;
				}
			}
		}
		return true;
	}
	internal bool LoadedWorldCarryClear(UnityEngine.Vector3 delta, UnityEngine.Quaternion heading, out string reason)
	{
		// Non-finite input fails before any guard state is changed.
		if (!ObruchnikPhysicsNumbers.Finite(delta) || !ObruchnikPhysicsNumbers.Finite(heading) || !ObruchnikPhysicsNumbers.Finite(transform.position) || !ObruchnikPhysicsNumbers.Finite(transform.rotation))
		{
			reason = "nonfinite-world-carry";
			return false;
		}
		ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
		// All three masks are saved here and restored in finally, even on an early return or an
		// exception.
		UnityEngine.LayerMask terrain = guard.terrainMask, support = guard.TurningSupportMask, pursuit = guard.PursuitSupportMask;
		try
		{
			guard.terrainMask = bridge.poses.MovementWorldMask;
			guard.TurningSupportMask = bridge.poses.supportMask;
			guard.PursuitSupportMask = freePursuit ? bridge.poses.supportMask : default;
			// The current pose must pass first, with tolerance 0.006 during free pursuit and
			// 0.0001 otherwise.
			if (!guard.Clear(freePursuit ? 0.006f : 0.0001f))
			{
				reason = "current:" + guard.LastFailure;
				return false;
			}
			return CarriedBodySkinClear(delta, heading, out reason);
		}
		finally
		{
			guard.terrainMask = terrain;
			guard.TurningSupportMask = support;
			guard.PursuitSupportMask = pursuit;
		}
	}
	internal bool PlantedLeg(UnityEngine.MeshCollider hull)
	{
		if (!Initialized || freePursuit)
			return false;
		for (int i = 0; i < 4; i++)
			if (planted[i] && hull.name.Contains("_Rib" + (i + 1) + "_"))
				return true;
		return false;
	}
	internal bool TranslationPoseClear(UnityEngine.Vector3 delta, out string reason) => MotionPoseClear(delta, transform.rotation, out reason);
	internal bool TurningPoseClear(UnityEngine.Quaternion heading, out string reason) => MotionPoseClear(UnityEngine.Vector3.zero, heading, out reason);
	/// <summary>
	/// The optional arguments let callers override one foot now or later, and commit the posed rig
	/// after a carried-body check.
	/// </summary>
	private bool MotionPoseClear(UnityEngine.Vector3 delta, UnityEngine.Quaternion heading, out string reason, int adjustedLeg = -1, UnityEngine.Vector3 adjustedFoot = default, bool commit = false, UnityEngine.Vector3 carryDelta = default, UnityEngine.Quaternion carryHeading = default, int futureLeg = -1, UnityEngine.Vector3 futureFoot = default, UnityEngine.Quaternion futureSole = default)
	{
		reason = null;
		// Outside narrow mode, during free pursuit, or before initialization every motion passes
		// unchecked.
		if (!Initialized || freePursuit || !NarrowMode)
			return true;
		Obruchnik.Technical.ObruchnikTerrainRig rig = Rig;
		Obruchnik.Technical.ObruchnikTerrainRig.Binding[] bodyParts = rig.bindings;
		ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
		// The probe buffers are allocated once, on first use, at the rig's sizes at that moment.
		if (probeNative == null)
		{
			probeNative = new UnityEngine.Matrix4x4[rig.NativeWorld.Length];
			probePositions = new UnityEngine.Vector3[bodyParts.Length];
			probeRotations = new UnityEngine.Quaternion[bodyParts.Length];
			probeFeet = new UnityEngine.Vector3[4];
			probeSoles = new UnityEngine.Quaternion[4];
		}
		UnityEngine.Vector3 currentPosition = transform.position;
		UnityEngine.Quaternion currentRotation = transform.rotation;
		// Rotates from the current heading to the target heading, and is applied to each moving
		// foot about the root.
		UnityEngine.Quaternion turn = heading * UnityEngine.Quaternion.Inverse(currentRotation);
		// NativeWorld and bone locals are snapshotted so finally can roll the rig back.
		System.Array.Copy(rig.NativeWorld, probeNative, probeNative.Length);
		for (int i = 0; i < bodyParts.Length; i++)
		{
			probePositions[i] = bodyParts[i].bone.localPosition;
			probeRotations[i] = bodyParts[i].bone.localRotation;
		}
		UnityEngine.Matrix4x4 local = transform.localToWorldMatrix * rig.nativeToLocal;
		for (int leg = 0; leg < 4; leg++)
		{
			if (leg == futureLeg)
			{
				probeFeet[leg] = futureFoot;
				probeSoles[leg] = futureSole;
				continue;
			}
			UnityEngine.Matrix4x4 pose = local * probeNative[rig.legs[leg].foot];
			UnityEngine.Vector3 probedFoot = leg == adjustedLeg ? adjustedFoot : (UnityEngine.Vector3)pose.GetColumn(3);
			bool supporting = planted[leg] && leg != adjustedLeg;
			// Supporting feet stay at their anchors, or at their current pose when the body is not
			// following; others move with the body. With no delta and a 90° turn, a foot 1 m ahead
			// of the root ends 1 m to its side.
			probeFeet[leg] = supporting ? BodyFollowing ? anchors[leg] : probedFoot : currentPosition + delta + turn * (probedFoot - currentPosition);
			UnityEngine.Quaternion legacySole = (pose * rig.legs[leg].footOffset).rotation;
			probeSoles[leg] = supporting ? BodyFollowing ? anchorSoles[leg] : legacySole : turn * legacySole;
		}
		UnityEngine.LayerMask terrain = guard.terrainMask, support = guard.TurningSupportMask;
		bool authoredPitch = rig.PreferAuthoredPitch;
		System.Func<int, UnityEngine.Matrix4x4, UnityEngine.Matrix4x4, UnityEngine.Matrix4x4, bool> previousClearance = rig.AuthoredLegClearance;
		if (passageLegHulls == null)
			BindPassageHulls(guard);
		bool poseAccepted = false;
		try
		{
			// The transform is moved only for the probe; finally restores it.
			transform.SetPositionAndRotation(currentPosition + delta, heading);
			rig.PreferAuthoredPitch = true;
			// The callback chains any existing clearance check, then rejects a leg if a link sinks
			// into the protected volume beyond its tolerance or hits the captured world.
			rig.AuthoredLegClearance = (leg, upper, middle, lower) =>
			{
				if (previousClearance != null && !previousClearance(leg, upper, middle, lower))
					return false;
				for (int link = 0; link < 3; link++)
				{
					UnityEngine.MeshCollider hull = passageLegHulls[leg, link];
					if (!hull)
						continue;
					UnityEngine.Matrix4x4 linkPose = (link == 0 ? upper : link == 1 ? middle : lower) * passageLegOffsets[leg, link];
					UnityEngine.Vector3 hullPosition = linkPose.GetColumn(3);
					UnityEngine.Quaternion hullRotation = linkPose.rotation;
					if (guard.protectedVolume && UnityEngine.Physics.ComputePenetration(hull, hullPosition, hullRotation, guard.protectedVolume, guard.protectedVolume.transform.position, guard.protectedVolume.transform.rotation, out _, out float depth)
						&& depth > ObruchnikTerrainSkinGuard.ProtectedTolerance(hull))
						return false;
					if (!HingeLinkWorldClear(leg, link, linkPose))
						return false;
				}
				return true;
			};
			guard.terrainMask = bridge.poses.solidMask;
			guard.TurningSupportMask = bridge.poses.supportMask;
			guard.BlockingCollider = null;
			// The world is captured around the hips of the snapshot pose, before PoseAuthored
			// changes the rig.
			if (!CaptureHingeWorld(probeNative, (int)guard.terrainMask))
			{
				reason = LastHingeWorldFailure;
				return false;
			}
			// PoseAuthored calls the clearance callback installed above for each leg.
			if (!rig.PoseAuthored(probeNative, probeFeet, probeSoles, true, out reason))
				return false;
			if (!guard.Clear())
			{
				reason = guard.LastFailure;
				return false;
			}
			// The carried body is checked only when the pose will be committed.
			if (commit && !CarriedBodySkinClear(carryDelta, carryHeading, out reason))
				return false;
			poseAccepted = true;
			return true;
		}
		finally
		{
			// Runs on every exit path; the posed rig is kept only when commit was asked and every
			// check passed, and SyncTransforms runs last so physics sees the restored transforms.
			transform.SetPositionAndRotation(currentPosition, currentRotation);
			if (commit && poseAccepted)
				rig.Commit();
			else
			{
				for (int i = 0; i < bodyParts.Length; i++)
					bodyParts[i].bone.SetLocalPositionAndRotation(probePositions[i], probeRotations[i]);
				System.Array.Copy(probeNative, rig.NativeWorld, probeNative.Length);
			}
			rig.PreferAuthoredPitch = authoredPitch;
			rig.AuthoredLegClearance = previousClearance;
			guard.terrainMask = terrain;
			guard.TurningSupportMask = support;
			UnityEngine.Physics.SyncTransforms();
		}
	}
	private bool TryStagePassageRearStep(out bool handled, out string reason)
	{
		handled = false;
		reason = null;
		if (clearanceMode || bodyStageRejected || adaptiveAnchoredFitRejected || !MovingFootContextAvailable())
			return false;
		UnityEngine.Vector3 bodyPosition = transform.position;
		// How far the portal point lies ahead of the body; it must be between RearStandingInset
		// and 0.9 m.
		float bodyDepth = UnityEngine.Vector3.Dot(portalPoint - bodyPosition, portalDirection);
		if (bodyDepth < RearStandingInset || bodyDepth > 0.9f || UnityEngine.Vector3.Dot(bodyFootStepDelta.normalized, portalDirection) < LandingPhaseSpeed || UnityEngine.Vector3.Dot(transform.forward, portalDirection) < 0.9f)
			return false;
		// 0.16000001 is about 0.4 squared, so a retry waits until the portal point is 0.4 m from
		// the last attempt.
		if (passageRearStepAttempted && (portalPoint - passageRearStepCenter).sqrMagnitude < 0.16000001f)
			return false;
		UnityEngine.Vector3 lateral = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, portalDirection);
		bool rearFoot = false;
		for (int i = 0; i < 4; i++)
		{
			if (!savedPlanted[i])
				return false;
			UnityEngine.Vector3 relative = savedAnchors[i] - portalPoint;
			// A leg with positive rest.z must be anchored more than 0.04 m past the portal and
			// within half the passage width to its side.
			if (Rig.legs[i].rest.z > 0f && UnityEngine.Vector3.Dot(relative, portalDirection) > 0.04f && UnityEngine.Mathf.Abs(UnityEngine.Vector3.Dot(relative, lateral)) < PassageWidth * 0.5f)
				rearFoot = true;
		}
		if (!rearFoot)
			return false;
		UnityEngine.Matrix4x4 local = transform.localToWorldMatrix * Rig.nativeToLocal;
		int leg = -1;
		// Starts at 0.24 and rises to each accepted rearDepth, so the leg whose hip is furthest
		// past its anchor is chosen.
		float requestedRetreat = 0.24f;
		UnityEngine.Vector3 destination = default;
		for (int i = 0; i < 4; i++)
		{
			Obruchnik.Technical.ObruchnikTerrainRig.Leg configured = Rig.legs[i];
			// Only legs with negative rest.z are tried, once per plant serial, and only if a foot
			// transfer may start.
			if (configured.rest.z >= 0f || movingAttemptSerial[i] == savedPlantSerial[i] || !CanStartOrdinaryFootTransfer(i))
				continue;
			UnityEngine.Vector3 anchor = savedAnchors[i];
			UnityEngine.Vector3 foot = local.MultiplyPoint3x4((UnityEngine.Vector3)savedNativePose[configured.hip].GetColumn(3));
			float rearDepth = UnityEngine.Vector3.Dot(foot - anchor, portalDirection);
			if (rearDepth <= requestedRetreat)
				continue;
			foot.y = anchor.y;
			// The target is the hip dropped to anchor height, width-limited, and at most 0.24 m
			// from the anchor; it must advance 0.09 m and stay 0.06 m short of the portal.
			UnityEngine.Vector3 rearDelta = UnityEngine.Vector3.ClampMagnitude(LimitPassageFootWidth(i, foot, savedAnchorSoles[i]) - anchor, 0.24f);
			UnityEngine.Vector3 rearDestination = anchor + rearDelta;
			if (UnityEngine.Vector3.Dot(rearDelta, portalDirection) < 0.09f || UnityEngine.Vector3.Dot(rearDestination - portalPoint, portalDirection) > -0.06f)
				continue;
			leg = i;
			destination = rearDestination;
			requestedRetreat = rearDepth;
		}
		if (leg < 0)
			return false;
		// The attempt is recorded before staging, so a failed takeoff also blocks a retry at this
		// portal.
		passageRearStepAttempted = true;
		passageRearStepCenter = portalPoint;
		return TryStageMovingFootTakeoff(new() { leg = leg, to = destination }, out handled, out reason, false, true);
	}
	internal bool StrideCycleResumedFromPlacement => strideCyclePlacementLeg >= 0;
	internal bool LimitPassageStrideSpeed => StrideCycleResumedFromPlacement && (linkedPassageApproach || timedRearAttempts > 1);
	internal bool BetweenPassageFrames => LinkedPassageApproach && UnityEngine.Vector3.Dot(portalPoint - transform.position, portalDirection) > 1.8f;
	internal bool StrideSettling => settlingStrideFeet != 0 && contacts != 15;
	private bool RequestStrideTouchdown()
	{
		if (!linkedPassageApproach && (!NarrowMode || clearanceMode || !StrideCycleResumedFromPlacement) || contacts == 15)
			return false;
		if (settlingStrideFeet == 0)
		{
			// Marks the feet not in contact; contacts 5 (0101) gives 10 (1010).
			settlingStrideFeet = 15 & ~contacts;
			settlingStrideTravel = MeasuredStrideTravel();
			settlingStrideAdvance = 0f;
			if (ObruchnikDiagnostics.Enabled)
				ObruchnikDiagnostics.Event(bridge, "linked-stride-settle", new Newtonsoft.Json.Linq.JObject { ["airborne"] = settlingStrideFeet });
		}
		return true;
	}
	private bool SettleRejectedStride(string reason)
	{
		int leg = BodyStepFailureLeg(reason, out bool foot);
		// Settles only during a linked approach with no settle under way, some foot lifted, and a
		// failure that names a foot.
		if (!linkedPassageApproach || settlingStrideFeet != 0 || contacts == 15 || leg < 0 || !foot)
			return false;
		if (!RequestStrideTouchdown()) return false;
		settlingStrideTravel = lastCheckedStrideTravel;
		settlingRejectedStride = true; settlingRejectedLeg = leg;
		return true;
	}
	private bool SettleBeforeRejectedStride(UnityEngine.Vector3 delta, UnityEngine.Quaternion heading, out UnityEngine.Collider leaf)
	{
		leaf = null;
		if (!NarrowMode || clearanceMode || !strideCycleActive || timedRearLeg >= 0 || settlingStrideFeet != 0 || contacts == 15)
			return false;
		float depth = UnityEngine.Vector3.Dot(transform.position - portalPoint, portalDirection);
		bool nearPassage = LinkedPassageApproach && depth >= 0f && depth <= portalDepth + 0.95f;
		bool resumedPlacement = StrideCycleResumedFromPlacement && MeasuredStrideTravel() <= 0.6f;
		if (!nearPassage && !resumedPlacement)
			return false;
		// The probe changes planting and contact state, so it is cloned here and restored in
		// finally.
		UnityEngine.Vector3[] oldAnchors = (UnityEngine.Vector3[])anchors.Clone();
		UnityEngine.Quaternion[] oldSoles = (UnityEngine.Quaternion[])anchorSoles.Clone(); bool[] oldPlanted = (bool[])planted.Clone(), oldRecordedPlanted = (bool[])savedPlanted.Clone(); int[] oldPlantSerial = (int[])plantSerial.Clone(); int oldContacts = contacts, oldTouches = GroundContacts; float oldSupport = SupportHeight;
		string failure = null; UnityEngine.Collider probedObstruction = null;
		UnityEngine.Vector3 root = transform.position;
		ObruchnikTerrainSkinGuard guard = bridge.poses.walker.guard;
		ThreeBuffers();
		try
		{
			if (ThreeProbe(() =>
			{
				usingBodyRepairSource = false;
				guard.PursuitSupportMask = bridge.poses.supportMask;
				// Probes four whole steps ahead: root + delta, then + 2 × delta, up to + 4 ×
				// delta, which is the horizon reported below.
				for (int step = 1; step <= 4; step++)
				{
					transform.SetPositionAndRotation(root + delta * step, heading);
					System.Array.Copy(planted, savedPlanted, 4);
					System.Array.Copy(Rig.NativeWorld, authored, authored.Length);
					ApplyCompactPose(true);
					if (!StageStrideCycle(out failure))
						return false;
					if (!FitPassagePose(out failure, true, true))
					{
						probedObstruction = guard.BlockingCollider;
						return false;
					}
				}
				return true;
			}))
				return false;
		}
		finally
		{
			System.Array.Copy(oldAnchors, anchors, 4); System.Array.Copy(oldSoles, anchorSoles, 4); System.Array.Copy(oldPlanted, planted, 4); System.Array.Copy(oldRecordedPlanted, savedPlanted, 4); System.Array.Copy(oldPlantSerial, plantSerial, 4); contacts = oldContacts; GroundContacts = oldTouches; SupportHeight = oldSupport;
		}
		// If no step found a blocker, a momentum check at twice delta may still name one.
		if (!probedObstruction && !BodyMomentumClear(delta * 2f, heading, out _))
			probedObstruction = guard.BlockingCollider;
		if (HoldStrideForLeaf(probedObstruction))
		{
			leaf = probedObstruction;
			return true;
		}
		if (!RequestStrideTouchdown())
			return false;
		settlingRejectedStride = true; settlingRejectedLeg = BodyStepFailureLeg(failure, out _);
		ObruchnikDiagnostics.Event(bridge, "linked-stride-preflight-hold", new Newtonsoft.Json.Linq.JObject { ["reason"] = failure, ["horizonMetres"] = 4f * delta.magnitude });
		return true;
	}
	private bool CompleteRejectedStrideSettlement()
	{
		if (!settlingRejectedStride || contacts != 15 || timedRearLeg >= 0)
			return false;
		// A timed rear attempt within 0.4 m of the current portal forbids another passage foot
		// here.
		bool legalPassageFoot = timedRearAttempts == 0 || (timedRearFrame - portalPoint).sqrMagnitude >= 0.16000001f;
		if (legalPassageFoot && settlingRejectedLeg >= 0 && Rig.legs[settlingRejectedLeg].rest.z < 0f)
		{
			PlanLinkedRearBeforeContact(portalDirection, transform.rotation);
			if (timedRearLeg >= 0)
				return true;
		}
		if (legalPassageFoot && settlingRejectedLeg >= 0 && Rig.legs[settlingRejectedLeg].rest.z > 0f && TryStartLinkedForefoot(settlingRejectedLeg, true))
			return true;
		ResumeSettledStride();
		return true;
	}
	internal void ResumeSettledStride()
	{
		if (settlingStrideFeet == 0 || contacts != 15 || timedRearLeg >= 0)
			return;
		int placement = settlingRejectedStride ? strideCyclePlacementLeg : -1;
		int rejectedLeg = settlingRejectedStride ? settlingRejectedLeg : -1;
		// With no placement leg left, the rejected leg is used as the placement.
		if (placement < 0 && rejectedLeg >= 0)
			placement = rejectedLeg;
		EndStrideCycle(false);
		// Resets the retry time to now before a fresh cycle is selected.
		strideCycleRetryAt = UnityEngine.Time.timeAsDouble;
		SelectStrideCycle(true, placement, rejectedLeg);
		if (rejectedLeg >= 0)
			ObruchnikDiagnostics.Event(bridge, "linked-stride-priority", new Newtonsoft.Json.Linq.JObject { ["leg"] = rejectedLeg, ["active"] = strideCycleActive, ["reason"] = StrideCycleEntryFailure });
	}
	internal int FlatStrideSteps { get; private set; }
	internal bool StrideCycleActive => strideCycleActive;
	internal bool HoldStrideForLeaf(UnityEngine.Collider obstacle)
	{
		// Holds only for a rigidbody with a HingeJoint under a map door that ObruchnikDoorPush
		// says can swing.
		return LinkedPassageApproach && strideCycleActive && obstacle && obstacle.attachedRigidbody is var body && body && body.TryGetComponent(out UnityEngine.HingeJoint joint)
			&& body.GetComponentInParent<DirtFinderMapDoor>() && ObruchnikDoorPush.CanSwing(body, joint);
	}
	/// <summary>
	/// Only masks 5 and 10 qualify, meaning bits 0 and 2 or bits 1 and 3 are exactly the feet in
	/// contact.
	/// </summary>
	internal bool HasCheckedStrideSupport(int contactMask) => strideCycleActive && NarrowMode && !clearanceMode && contacts == contactMask && (contactMask == 5 || contactMask == 10);
	internal int StrideCycleStarts { get; private set; }
	internal int StrideCycleRejectedPoses { get; private set; }
	internal string StrideCycleEntryFailure { get; private set; }
}
