/*
 * Moves a four-legged rig through narrow passages and over rough terrain. Each step it advances
 * traversal timers and distances, folds the authored pose into a compact stance, and plans
 * swing-foot arcs from each leg's contact bits in the current motion. Swing targets are checked
 * against ground, then held inside the passage width and along-passage spacing using sole points
 * taken from the rig's foot hulls. FitPassagePose briefly installs a leg-clearance callback on the
 * rig and tries an exact or safe authored pose; in narrow passages it then replants the leg named
 * in the failure reason. LimitSupportHeight caps body height by each leg's reach and, on terrain,
 * floors it below the lowest anchor.
 */
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// Updates timers and blends each frame; virtualDistance lets compact stepping run ahead of the
    /// real travelled distance by at most one cycle.
    /// </summary>
    private void AdvanceTraversal(float dt, float command)
    {
        terrainAirAvoid = Vector3.MoveTowards(terrainAirAvoid, Vector3.zero, dt * RearStandingInset);
        terrainRequested = command > 0.01f;
        terrainSwingClock += dt;
        terrainRestClock += dt;
        if (terrainSwing >= 0) terrainSwingAge += dt;
        // Air height falls toward its goal five times faster than it rises (2.5 versus 0.5 per
        // second), and only while a swing is active.
        if (terrainSwing >= 0) terrainAirHeight = Mathf.MoveTowards(terrainAirHeight, terrainAirDesired,
            dt * (terrainAirDesired < terrainAirHeight ? 2.5f : 0.5f));
        // The descending swing leg sheds its pitch correction at 6 per second; every other leg
        // decays at 1.5.
        for (int leg = 0; leg < 4; leg++)
            terrainPitchCorrections[leg] = Mathf.MoveTowards(terrainPitchCorrections[leg], 0f, dt * (terrainDescending && terrainSwing == leg ? 6f : 1.5f));
        // At 3 per second, a full switch into or out of compact mode takes about a third of a
        // second.
        compactWeight = Mathf.MoveTowards(compactWeight, CompactMode ? 1f : 0f, dt * 3f);
        // Narrow passages take the cycle length from the motion scaled by StrideScale, with a 0.12
        // floor; a missing motion yields 0, so the floor applies.
        float cycleTravel = NarrowMode ? Mathf.Max(0.12f, (motion?.cycleDistance ?? 0f) * StrideScale) : 0.28f;
        if (CompactMode && moving && CanTranslate && !Turning && command > 0.01f)
        {
            // Compact passages keep stepping beside a fixed body.
            float stride = NarrowMode ? CompactTravelSpeed : CycleStance;
            // Clamped between distance and distance plus cycleTravel: distance 1, virtualDistance
            // 1.2, command 0.5, stride 0.3 and dt 0.1 give 1.23, below the 1.28 cap.
            virtualDistance = Mathf.Max(distance,
                Mathf.Min(virtualDistance + Mathf.Min(command, stride) * dt,
                    distance + cycleTravel));
        }
        else virtualDistance = distance;
    }
    /// <summary>
    /// Blends arm joints toward fixed compact rotations, and support uppers toward a set angle, by
    /// compactWeight, rewriting authored in place.
    /// </summary>
    private void ApplyCompactPose(bool armsOnly = false)
    {
        if (compactWeight < 0.0001f) return;
        // The untouched copy supplies every local transform, because authored is overwritten node
        // by node during the loop.
        if (compactOriginal == null || compactOriginal.Length != authored.Length) compactOriginal = new Matrix4x4[authored.Length];
        System.Array.Copy(authored, compactOriginal, authored.Length);
        for (int i = 0; i < authored.Length; i++)
        {
            int parent = Rig.nodes[i].parent;
            // Locals come from the copy, so a rotation blended into an ancestor does not leak into
            // this node's local.
            Matrix4x4 local = parent < 0 ? compactOriginal[i] : compactOriginal[parent].inverse * compactOriginal[i];
            string name = Rig.nodes[i].name;
            if (name.StartsWith("Arm."))
            {
                // Compact arms take a fixed resting curl while keeping each arm's root pivot.
                Quaternion compact = local.rotation; bool changed = true;
                if (name.EndsWith(".Pitch")) compact = Quaternion.AngleAxis(TerrainMode && terrainDescending ? 100f : 90f, Vector3.up);
                else if (name.EndsWith(".Middle")) compact = Quaternion.AngleAxis(-175f, Vector3.up);
                else if (name.EndsWith(".Distal")) compact = Quaternion.AngleAxis(175f, Vector3.up);
                else if (name.EndsWith(".Yaw"))
                {
                    float yaw = Rig.nodes[i].euler.z * Mathf.Rad2Deg;
                    if (TerrainMode)
                    {
                        // Traversal direction expressed in the parent's native frame.
                        Vector3 passage = authored[parent].inverse.MultiplyVector(Rig.nativeToLocal.inverse.MultiplyVector(
                            transform.InverseTransformDirection(traversalDirection)));
                        // Angle of the passage direction in the parent's XY plane, measured from
                        // its +Y axis: a passage along +Y gives 0 and one along +X gives -90.
                        yaw = Mathf.Atan2(-passage.x, passage.y) * Mathf.Rad2Deg;
                    }
                    compact = Quaternion.AngleAxis(yaw, Vector3.forward);
                }
                else changed = false;
                // Only rotation is blended; the translation column is kept and scale becomes one.
                if (changed) local = Matrix4x4.TRS(local.GetColumn(3), Quaternion.Slerp(local.rotation, compact, compactWeight), Vector3.one);
            }
            // Arm-only repair must preserve every foot target.
            if (!armsOnly && CompactMode && !motion.name.StartsWith("turn") && name.EndsWith(".SupportUpper"))
            {
                // Finds the leg that owns this node; when none matches, leg stays 4 and a fixed 85
                // degrees replaces TerrainUpperAngle.
                int leg = 0; while (leg < 4 && Rig.legs[leg].upper != i) leg++;
                float upper = NarrowMode ? 65f : (leg == 4 ? 85f : TerrainUpperAngle(leg));
                local = Matrix4x4.TRS(local.GetColumn(3),
                    Quaternion.Slerp(local.rotation, Quaternion.AngleAxis(upper, Vector3.up), compactWeight), Vector3.one);
            }
            // Uses the already rewritten parent, so parents must come before their children in
            // Rig.nodes for compact changes to carry down the chain.
            authored[i] = parent < 0 ? local : authored[parent] * local;
        }
    }
    /// <summary>
    /// Returns the 0 to 1 progress of the authored time through this leg's current run of frames
    /// without contact.
    /// </summary>
    private float FlightPhase(int leg, int frame)
    {
        int bit = 1 << leg; int count = motion.times.Length - 1;
        // A flight run may span the motion wrap; measure the whole run on both sides of it.
        int begin = frame; while (begin > 0 && (motion.contacts[begin - 1] & bit) == 0) begin--;
        int end = frame; while (end < count && (motion.contacts[end + 1] & bit) == 0) end++;
        // last is the first contact frame after the run, clamped to the final sample.
        float first = motion.times[begin]; float last = motion.times[Mathf.Min(count, end + 1)];
        float time = AuthoredTime;
        if (motion.loop && begin == 0 && (motion.contacts[count] & bit) == 0)
        {
            // With samples every 0.1 over a 1 second loop and contact only on frames 3 to 7, frame
            // 1 finds begin 0 and end 2; the tail run starts at frame 8, so first becomes -0.2,
            // last is 0.3, and time 0.1 gives 0.6.
            int support = count; while (support > 0 && (motion.contacts[support - 1] & bit) == 0) support--;
            first = motion.times[support] - motion.duration;
        }
        if (motion.loop && end == count && (motion.contacts[0] & bit) == 0)
        {
            int support = 0; while (support < count && (motion.contacts[support] & bit) == 0) support++;
            // From the tail side, frame 9 gets last 1.3 from the first contact at 0.3, so time 0.9
            // gives 0.2.
            last = motion.duration + motion.times[support];
        }
        // InverseLerp clamps, so times outside the measured run read as 0 or 1.
        return Mathf.InverseLerp(first, last, time);
    }
    /// <summary>
    /// Plans or advances each leg's swing from the contact mask and writes the result into points
    /// and soles.
    /// </summary>
    private void TraversalFeet(int frame)
    {
        for (int leg = 0; leg < 4; leg++)
        {
            // Bit n of contacts marks leg n as supporting.
            bool support = (contacts & (1 << leg)) != 0;
            if (support)
            {
                // A swing ends the moment its authored contact returns.
                if (flight[leg])
                {
                    // Snaps to the planned landing so the support begins exactly where the swing
                    // aimed.
                    points[leg] = flightTarget[leg];
                    soles[leg] = flightLanding[leg];
                }
                flight[leg] = false;
                continue;
            }
            float phase = FlightPhase(leg, frame);
            // Setup runs once per swing, on its first airborne frame.
            if (!flight[leg])
            {
                int node = Rig.legs[leg].foot; var foot = Rig.bindings[bindingForNode[node]];
                Matrix4x4 footWorld = BodyFollowing
                    ? transform.localToWorldMatrix * Rig.nativeToLocal * savedNativePose[Rig.legs[leg].foot]
                    : foot.bone.localToWorldMatrix * foot.offset.inverse;
                // An interrupted support keeps its anchor; otherwise the authored foot lifts from that sample.
                flightFrom[leg] = planted[leg] ? anchors[leg] : footWorld.GetColumn(3);
                // flightBegin records the phase at liftoff, so a swing that starts late still
                // spans traveled 0 to 1.
                flightRotation[leg] = (footWorld * Rig.legs[leg].footOffset).rotation; flightBegin[leg] = phase;
                float width = NarrowMode ? PassageWidth * 0.5f - 0.13f : 0.6f;
                // Only the sign of rest x is kept; its size becomes the smaller of 0.6 and width,
                // so a passage width of 1.2 gives 0.47.
                var rest = Rig.legs[leg].rest; rest.x = Mathf.Sign(rest.x) * Mathf.Min(0.6f, width);
                if (!NarrowMode) rest.z = Rig.legs[leg].hipRestUnity.z;
                rest.y = 0f;
                var heading = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up));
                flightLanding[leg] = Quaternion.LookRotation(NarrowMode ? portalDirection : traversalDirection) * Rig.legs[leg].soleBasis;
                float landing = NarrowMode ? 0.04f : 0.25f;
                // Leads the landing along traversal by 0.04 in narrow passages or 0.25 otherwise,
                // plus 0.14 s of horizontal body velocity when bodyFollowing is set.
                Vector3 speculative = transform.position + heading * rest + traversalDirection * landing;
                if (bodyFollowing) speculative += Vector3.ProjectOnPlane(bridge.poses.body.velocity, Vector3.up) * 0.14f;
                if (NarrowMode) speculative = NarrowPlacement(leg, speculative, flightLanding[leg]);
                // A missing ground hit, or a height change above 0.55, records the failing leg and
                // makes the foot step in place.
                if (!FindGround(leg, speculative, flightLanding[leg], out flightTarget[leg], out _)
                    || Mathf.Abs(flightTarget[leg].y - flightFrom[leg].y) > 0.55f)
                {
                    TraversalFailure = "no-safe-step-" + leg;
                    flightTarget[leg] = flightFrom[leg];
                }
                flight[leg] = true;
            }
            float traveled = Mathf.InverseLerp(flightBegin[leg], 1f, phase);
            // Horizontal travel holds for the first 20% of the swing, eases over the middle 60%
            // and is complete by 80%; SmoothStep clamps its input.
            float plant = Mathf.SmoothStep(0f, 1f, (traveled - 0.2f) / 0.6f);
            points[leg] = Vector3.Lerp(flightFrom[leg], flightTarget[leg], plant);
            // The arc clears the higher of its two ends by 0.16.
            float arcHeight = Mathf.Max(flightFrom[leg].y, flightTarget[leg].y) + 0.16f;
            // Rise during the first quarter of the swing, hold, and settle during the last quarter.
            points[leg].y = traveled < 0.25f
                ? Mathf.Lerp(flightFrom[leg].y, arcHeight, Mathf.SmoothStep(0f, 1f, traveled / 0.25f))
                : traveled > 0.75f
                    ? Mathf.Lerp(arcHeight, flightTarget[leg].y, Mathf.SmoothStep(0f, 1f, (traveled - 0.75f) / 0.25f))
                    : arcHeight;
            soles[leg] = Quaternion.Slerp(flightRotation[leg], flightLanding[leg],
                Mathf.SmoothStep(0f, 1f, traveled));
            // Applied every frame so the arc never leaves the passage limits.
            if (NarrowMode) points[leg] = NarrowPlacement(leg, points[leg], soles[leg]);
        }
    }
    /// <summary>
    /// Limits the foot's width, then pushes it along the passage until its depth toward its own end
    /// reaches the rest depth, capped at 1.05.
    /// </summary>
    private Vector3 NarrowPlacement(int leg, Vector3 desired, Quaternion sole)
    {
        desired = LimitPassageFootWidth(leg, desired, sole);
        // Widthwise spacing is limited above; keep the leg's relative depth along the passage.
        float signed = Rig.legs[leg].rest.z; float side = Mathf.Sign(signed);
        float depth = Vector3.Dot(desired - transform.position, portalDirection) * side;
        // A rest z of 0.8 with depth 0.5 gives reach 0.3 and moves the foot 0.3 further out; depth
        // 0.9 gives 0 and leaves it. Feet are only pushed outward, never pulled in.
        float reach = Mathf.Max(0f, Mathf.Min(Mathf.Abs(signed), 1.05f) - depth);
        return desired + portalDirection * (reach * side);
    }
    // Keep each foot's sole inside the passage width and on its own side of the centre track.
    private Vector3 LimitPassageFootWidth(int leg, Vector3 desired, Quaternion sole)
    {
        // Hulls are bound lazily because passageFeet supplies the sole points read below.
        if (passageLegHulls == null) BindPassageHulls(bridge.poses.walker.guard);
        // Horizontal axis across the passage; lateral is the signed offset from the portal point
        // along it.
        var normal = Vector3.Cross(Vector3.up, portalDirection);
        float lateral = Vector3.Dot(desired - portalPoint, normal);
        float inner = PassageWidth * 0.5f - 0.04f;
        // Starting both at 0 keeps the sole origin itself inside the limits.
        float lowest = 0f, highest = 0f;
        foreach (var point in passageFeet[leg])
        {
            float distance = Vector3.Dot(sole * point, normal);
            lowest = Mathf.Min(lowest, distance);
            highest = Mathf.Max(highest, distance);
        }
        // Bounds for the sole origin that keep every sole point within inner of the centre; inner
        // 0.46 with extents -0.05 to 0.08 gives -0.41 to 0.38.
        float minimum = -inner - lowest, maximum = inner - highest;
        float track = Mathf.Sign(Rig.legs[leg].rest.x) * PassageFootTrack;
        track = Mathf.Clamp(track, minimum, maximum);
        // The clamped track becomes a one-sided bound: a leg with negative rest x may not go above
        // it and any other leg may not go below it, which keeps opposite feet apart.
        if (Rig.legs[leg].rest.x < 0f) maximum = track;
        else minimum = track;
        lateral = Mathf.Clamp(lateral, minimum, maximum);
        // Moves the foot only across the passage; its height and along-passage position stay
        // unchanged.
        return desired + normal * (lateral - Vector3.Dot(desired - portalPoint, normal));
    }
    /// <summary>
    /// Caches, for each leg, the skin hulls parented to the upper, middle and lower bones with
    /// their offsets, bounds and squared radii, and replaces the sole points with the foot hull's
    /// vertices.
    /// </summary>
    private void BindPassageHulls(ObruchnikTerrainSkinGuard guard)
    {
        passageLegHulls = new MeshCollider[4, 3]; passageLegOffsets = new Matrix4x4[4, 3];
        passageLegBounds = new Bounds[4, 3]; passageLegRadii = new float[4, 3]; passageFeet = new Vector3[4][];
        for (int leg = 0; leg < 4; leg++)
        {
            var chain = Rig.legs[leg];
            int[] nodes = { chain.upper, chain.middle, chain.lower, chain.foot };
            passageFeet[leg] = chain.soleOffsets;
            // Only the first hull found under each bone is kept; a bone without one leaves a null
            // entry that the clearance callback skips.
            for (int node = 0; node < nodes.Length; node++) foreach (var hull in guard.skin)
            {
                var binding = Rig.bindings[bindingForNode[nodes[node]]];
                if (hull.transform.parent != binding.bone) continue;
                // Hull pose relative to the binding's frame, so multiplying by a posed node matrix
                // places the hull.
                var offset = binding.offset * binding.bone.worldToLocalMatrix * hull.transform.localToWorldMatrix;
                if (node == 3)
                {
                    // The foot hull's vertices, moved into sole space, replace the sole offsets.
                    var prediction = Matrix4x4.Scale(chain.boneScale) * chain.footOffset.inverse * offset;
                    // Mesh.vertices returns a copy, so transforming it leaves the shared mesh
                    // untouched.
                    var probe = hull.sharedMesh.vertices;
                    for (int v = 0; v < probe.Length; v++) probe[v] = prediction.MultiplyPoint3x4(probe[v]);
                    passageFeet[leg] = probe;
                    break;
                }
                passageLegHulls[leg, node] = hull; passageLegOffsets[leg, node] = offset;
                var bounds = hull.sharedMesh.bounds; passageLegBounds[leg, node] = bounds;
                // Squared length of the scaled half-extents.
                passageLegRadii[leg, node] = Vector3.Scale(bounds.extents, hull.transform.lossyScale).sqrMagnitude; break;
            }
        }
    }
    /// <summary>
    /// Poses the rig to points and soles under passage clearance checks, returning false with a
    /// reason when no acceptable pose is found.
    /// </summary>
    private bool FitPassagePose(out string reason, bool exact = false, bool preferAuthoredPitch = true)
    {
        // Per-leg reject counters restart for each fit.
        System.Array.Clear(passageProtectedRejects, 0, 4);
        System.Array.Clear(passageWorldRejects, 0, 4);
        System.Array.Clear(passagePreviousRejects, 0, 4);
        var guard = bridge.poses.walker.guard;
        if (passageLegHulls == null) BindPassageHulls(guard);
        if (!CaptureHingeWorld(authored, (int)guard.terrainMask, false)) { reason = LastHingeWorldFailure; return false; }
        var reserve = guard.protectedVolume;
        int innerRejects = 0, wideRejects = 0;
        var previous = Rig.AuthoredLegClearance;
        // Chains onto any existing clearance test; a leg segment fails on penetration of the
        // protected volume deeper than its tolerance or on hitting the world, and each rejection
        // is counted.
        Rig.AuthoredLegClearance = (leg, upper, middle, lower) =>
        {
            if (previous != null && !previous(leg, upper, middle, lower)) { passagePreviousRejects[leg]++; return false; }
            for (int node = 0; node < 3; node++)
            {
                var hull = passageLegHulls[leg, node];
                if (!hull) continue;
                var matrix = node == 0 ? upper : node == 1 ? middle : lower;
                var offset = matrix * passageLegOffsets[leg, node];
                var center = (Vector3)offset.GetColumn(3); var rotation = offset.rotation;
                // Only an actual interpenetration violates the body's private reserve.
                if (reserve)
                {
                    Vector3 direction; float distance;
                    if (Physics.ComputePenetration(hull, center, rotation, reserve,
                            reserve.transform.position, reserve.transform.rotation, out direction, out distance)
                        && distance > ObruchnikTerrainSkinGuard.ProtectedTolerance(hull))
                    { innerRejects++; passageProtectedRejects[leg]++; return false; }
                }
                if (!HingeLinkWorldClear(leg, node, offset)) { wideRejects++; passageWorldRejects[leg]++; return false; }
            }
            return true;
        };
        // The finally block restores the previous clearance callback so it never outlives this
        // call.
        try
        {
            // An exact request, or a repair or native gait source, poses once with the requested
            // pitch preference instead of searching.
            bool sourceAlreadySafe = usingBodyRepairSource || usingNativeBodyGaitSource;
            if (exact || sourceAlreadySafe)
            {
                var previousPreference = Rig.PreferAuthoredPitch;
                try
                {
                    // The previous preference is restored in finally, even on early return or
                    // exception.
                    Rig.PreferAuthoredPitch = preferAuthoredPitch;
                    if (!Rig.PoseAuthored(authored, points, soles, true, out reason, !sourceAlreadySafe, false)) return false;
                    if (guard.Clear()) return true;
                    reason = guard.LastFailure; return false;
                }
                finally { Rig.PreferAuthoredPitch = previousPreference; }
            }
            if (SafeAuthored(true, out reason)) return true;
            // Only narrow passages without body following try a replant, and only after
            // SafeAuthored fails.
            if (NarrowMode && !BodyFollowing && TryPassageReplant(guard, reason, out reason)) return true;
            // Counts include rejections from replant attempts, because the closure shares the
            // counters.
            reason += " (clearance: " + innerRejects + " inner, " + wideRejects + " world)";
            return false;
        }
        finally { Rig.AuthoredLegClearance = previous; }
    }
    /// <summary>
    /// Moves the foot named in a failure through the passageReplants offsets until one poses
    /// cleanly, then commits it to the anchor or flight target.
    /// </summary>
    private bool TryPassageReplant(ObruchnikTerrainSkinGuard guard, string failure, out string reason)
    {
        reason = failure; if (failure == null) return false;
        int leg = -1;
        if (failure.StartsWith("authored-hinge-unreachable-", System.StringComparison.Ordinal))
        {
            // The leg index follows the 27-character prefix; if parsing fails the method gives up.
            if (!int.TryParse(failure.Substring(27), out leg)) return false;
        }
        else if (failure.StartsWith("protected-volume:", System.StringComparison.Ordinal)
            || guard.BlockingCollider && (!guard.BlockingCollider.attachedRigidbody || guard.BlockingCollider.attachedRigidbody.isKinematic))
        {
            // Otherwise the first _Rib1_ to _Rib4_ token in the failure maps to legs 0 to 3.
            for (int i = 0; i < 4; i++) if (failure.Contains("_Rib" + (i + 1) + "_")) { leg = i; break; }
        }
        // A parsed index outside 0 to 3 also gives up.
        if (leg < 0 || leg > 3) return false;
        var oldPoint = points[leg]; var oldSole = soles[leg];
        var outward = Vector3.Cross(Vector3.up, portalDirection) * Mathf.Sign(Rig.legs[leg].rest.x);
        for (int i = 0; i < passageReplants.Length; i++)
        {
            var delta = passageReplants[i];
            // Each delta is x along the passage, y outward from the centre, and z a yaw in degrees
            // applied to the sole.
            var sole = Quaternion.AngleAxis(delta.z, Vector3.up) * oldSole;
            var candidate = LimitPassageFootWidth(leg, oldPoint + portalDirection * delta.x + outward * delta.y, sole);
            // A planted foot must land on actual ground before its pose is judged.
            if (planted[leg] && !Ground(leg, candidate, sole, out candidate, out _)) continue;
            points[leg] = candidate; soles[leg] = sole;
            // On success a planted foot's anchor moves to the candidate, while a swinging foot's
            // landing shifts by the same horizontal move and is limited to the passage again.
            if (Rig.PoseAuthored(authored, points, soles, true, out string refusal, true, false) && guard.Clear())
            {
                // Commit only the body that actually fits.
                if (planted[leg]) { anchors[leg] = candidate; anchorSoles[leg] = sole; }
                else if (flight[leg])
                    flightTarget[leg] = LimitPassageFootWidth(leg, flightTarget[leg] +
                        Vector3.ProjectOnPlane(candidate - oldPoint, Vector3.up), flightLanding[leg]);
                reason = null; return true;
            }
        }
        // When every delta fails, the point and sole are restored and reason keeps the original
        // failure.
        points[leg] = oldPoint; soles[leg] = oldSole; return false;
    }
    private void LimitSupportHeight()
    {
        // Limit the body height so every hip can still reach its foot target with the leg's full length.
        var model = transform.localToWorldMatrix * Rig.nativeToLocal;
        // Reach reserve: TerrainReachReserve on terrain, otherwise 0.045 in narrow passages or
        // 0.07.
        float maxLocalReach = Rig.lengths.x + Rig.lengths.y + Rig.lengths.z -
            (TerrainMode ? TerrainReachReserve : NarrowMode ? 0.045f : 0.07f);
        for (int leg = 0; leg < 4; leg++)
        {
            Vector3 hip = model.MultiplyPoint3x4(authored[Rig.legs[leg].hip].GetColumn(3));
            // A swing leg stepping down more than 0.08, whose air goal is within 0.03 of its
            // target, measures reach to that target so the body lowers before the foot lands.
            Vector3 target = TerrainMode && terrainSwing == leg && terrainTarget.y < terrainFrom.y - 0.08f
                && terrainAirDesired <= terrainTarget.y + 0.03f
                ? terrainTarget : points[leg];
            Vector3 offset = hip - target;
            // Squared vertical reach left after the horizontal offset; zero or less means this leg
            // sets no cap.
            float radius = maxLocalReach * maxLocalReach - offset.x * offset.x - offset.z * offset.z;
            if (radius > 0f)
            {
                // With reach 1.0 and horizontal offset 0.6 the vertical allowance is 0.8; target y
                // 0 and a hip 0.5 above the transform cap SupportHeight at 0.3.
                SupportHeight = Mathf.Min(SupportHeight, target.y +
                    Mathf.Sqrt(radius) - (hip.y - transform.position.y));
                if (TerrainMode && !planted[leg])
                {
                    // Raises a free foot so it stays within reach below its hip.
                    points[leg].y = Mathf.Max(points[leg].y, hip.y - Mathf.Sqrt(radius));
                }
            }
        }
        if (TerrainMode)
        {
            float cleared = float.PositiveInfinity;
            // The floor sits 0.111 below the lowest anchor.
            for (int leg = 0; leg < 4; leg++)
                cleared = Mathf.Min(cleared, anchors[leg].y - 0.111f);
            // Never hoist the whole body above a descending foot's target.
            if (terrainSwing >= 0 && terrainTarget.y < terrainFrom.y - 0.08f)
                cleared = Mathf.Min(cleared, terrainTarget.y - 0.111f);
            // Applied after the reach caps, so on terrain this floor overrides them.
            SupportHeight = Mathf.Max(cleared, SupportHeight);
        }
    }
}
