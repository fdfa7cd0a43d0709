/*
 * Detects narrow passages such as door frames and gaps between walls, and sloped ground, along the
 * walker's route, then switches locomotion between normal, terrain and narrow-passage modes.
 * SurveyTraversal runs the decision on each step. It samples floor heights for terrain, then
 * either probes for a passage through FindPassage and FindArchAhead or checks whether the walker
 * has left the current one. A detected passage is stored by EnterMeasuredPassage in shared fields
 * (portalPoint, portalDirection, PassageWidth, portalDepth, passageWalls). PassageDirection,
 * FacingDirection and TryPassageCentering read those fields to keep the body on the passage axis,
 * and MeasureProfile supplies the body and core widths used to judge clearance.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;
using Obruchnik.Technical;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{
    /// <summary>
    /// True when the goal lies more than 0.4 m past the root along the portal axis and its sideways
    /// offset is under max(1.15, 0.3 × depth). Example: a depth of 5 allows 1.5 m of offset, and a
    /// depth of 2 allows 1.15 m.
    /// </summary>
    private bool GoalFollowsPassage(Vector3 goal)
    {
        var toGoal = goal - transform.position;
        var depth = Vector3.Dot(toGoal, portalDirection);
        return depth > 0.4f &&
               Mathf.Abs(Vector3.Dot(toGoal, Vector3.Cross(Vector3.up, portalDirection))) <
               Mathf.Max(1.15f, depth * 0.3f);
    }

    /// <summary>
    /// Needs a stride stand, a movement capsule, a passage at least 1.48 m wide, and 0.12 m more
    /// than the capsule diameter. A capsule radius of 0.7 therefore needs a passage of 1.52 m.
    /// </summary>
    private bool FitsCompactCycle => strideCycleStand != null &&
                                     bridge.poses.MovementCapsule &&
                                     PassageWidth >= 1.48f &&
                                     PassageWidth >= bridge.poses.MovementCapsule.radius * 2f + 0.12f;

    /// <summary>
    /// Heading counts as aligned when its dot product with the axis is above 0.9, which is within
    /// about 26 degrees. While the stride cycle runs, any forward heading is enough if linked.
    /// Every body-trajectory, foot-repair and three-support state blocks this gait.
    /// </summary>
    internal bool WidePassageGait =>
        NarrowMode && !clearanceMode &&
        (PassageWidth >= 2.4f || FitsCompactCycle) &&
        (Vector3.Dot(traversalDirection, portalDirection) > 0.9f ||
         strideCycleActive && (linkedPassageApproach || Vector3.Dot(traversalDirection, portalDirection) > 0f) ||
         FinishingWidePassage) &&
        !BodyTrajectoryAbortActive && !BodyFootRepairHolding && trajectoryLeg < 0 &&
        !BodyThreeSupportOwns;

    /// <summary>
    /// The correction is purely sideways along the portal's right axis. It moves the capsule
    /// centre, or the root when there is no capsule, onto the portal centre line. It is filled in
    /// even when the method returns false. Centering is reported only from 1.75 m before the portal
    /// plane to 1.4 m beyond its depth.
    /// </summary>
    internal bool TryPassageCentering(Vector3 root, out Vector3 correction)
    {
        var right = Vector3.Cross(Vector3.up, portalDirection);
        var capsule = bridge.poses.MovementCapsule;
        correction = right * Vector3.Dot(portalPoint - (capsule ? capsule.bounds.center : root), right);
        var depth = Vector3.Dot(root - portalPoint, portalDirection);
        return NarrowMode && !clearanceMode && depth >= -1.75f && depth <= portalDepth + 1.4f;
    }

    /// <summary>
    /// Narrow mode takes precedence over terrain mode, so a narrow passage on a slope still uses
    /// 0.18.
    /// </summary>
    private float StrideScale => NarrowMode ? 0.18f : TerrainMode ? 0.4f : 1f;

    /// <summary>
    /// Dividing by the stride scale stretches progress. For example, 0.36 m walked in narrow mode
    /// becomes 2.0 units of motion distance.
    /// </summary>
    private float MotionDistance => (CompactMode ? virtualDistance : distance) / StrideScale;

    public Vector3 FacingDirection(Vector3 direction)
    {
        if (NarrowMode && !clearanceMode)
            return portalDirection;
        if (!TerrainMode)
            return direction;
        // A negative yaw about Unity's up axis turns the heading 10 degrees to the left while
        // descending.
        return terrainDescending ? Quaternion.Euler(0f, -10f, 0f) * traversalDirection : traversalDirection;
    }

    internal Vector3 SightDirection => NarrowMode && !clearanceMode ? portalDirection : transform.forward;

    /// <summary>
    /// Inside a passage the result steers the root so that the body, rather than the root itself,
    /// stays centred between the jambs.
    /// </summary>
    public Vector3 PassageDirection(Vector3 direction)
    {
        if (TerrainMode)
            return TerrainLane(direction);
        if (!NarrowMode || clearanceMode)
            return direction;

        var right = Vector3.Cross(Vector3.up, portalDirection);
        // Refreshes passageCoreCenter, which is used as the body offset when the body is not
        // following.
        MeasureProfile(right);
        var capsule = bridge.poses.MovementCapsule;
        // The offset is the body's sideways shift from the root. Subtracting it from portalPoint
        // gives the line the root must track for the body to be centred.
        var offset = BodyFollowing && capsule
            ? Vector3.Dot(capsule.bounds.center - transform.position, right)
            : passageCoreCenter;
        var ahead = Vector3.Dot(portalPoint - transform.position, portalDirection);
        var lane = portalPoint - right * offset;
        // Within 0.4 m of the linked exit frame (0.16 is the squared distance) and once past the
        // portal plane, the lane moves by the stored exit offset.
        if (LinkedPassageApproach && (lateralExitFrame - portalPoint).sqrMagnitude < 0.16f && ahead < 0f)
            lane += right * lateralExitOffset;

        var lateral = Vector3.Dot(lane - transform.position, right);
        // Before reaching the stance distance from the portal, an error over 0.18 m gives a pure
        // sidestep, so the body lines up before it enters.
        if (ahead > CycleStance && Mathf.Abs(lateral) > 0.18f)
            return right * Mathf.Sign(lateral);
        // Proportional blend with gain 5. A lateral error of 0.1 gives a mix of 0.5, about 27
        // degrees off the axis. Errors of 0.2 m or more saturate at 45 degrees.
        return (portalDirection + right * Mathf.Clamp(lateral * 5f, -1f, 1f)).normalized;
    }

    /// <summary>
    /// Hull vertices are copied once, on the first call, and reused afterwards. Every vertex is
    /// moved to world space and projected onto the right axis relative to the root.
    /// </summary>
    private void MeasureProfile(Vector3 right)
    {
        var hulls = bridge.poses.hulls;
        if (passageVertices == null)
        {
            passageVertices = new Vector3[hulls.Length][];
            for (var i = 0; i < hulls.Length; i++)
                passageVertices[i] = hulls[i].sharedMesh.vertices;
        }

        var bodyMin = float.PositiveInfinity;
        var bodyMax = float.NegativeInfinity;
        var coreMin = float.PositiveInfinity;
        var coreMax = float.NegativeInfinity;
        var origin = transform.position;
        for (var i = 0; i < hulls.Length; i++)
        {
            var hull = hulls[i];
            var toWorld = hull.transform.localToWorldMatrix;
            // Hulls named with "_Rib" count toward the full body width but not toward the core. If
            // every hull is a rib, the core width becomes negative infinity and the centre becomes
            // NaN.
            var core = !hull.name.Contains("_Rib");
            foreach (var vertex in passageVertices[i])
            {
                var lateral = Vector3.Dot(toWorld.MultiplyPoint3x4(vertex) - origin, right);
                bodyMin = Mathf.Min(bodyMin, lateral);
                bodyMax = Mathf.Max(bodyMax, lateral);
                if (core)
                {
                    coreMin = Mathf.Min(coreMin, lateral);
                    coreMax = Mathf.Max(coreMax, lateral);
                }
            }
        }

        PassageBodyWidth = bodyMax - bodyMin;
        PassageBodyCenter = (bodyMin + bodyMax) / 2f;
        PassageCoreWidth = coreMax - coreMin;
        passageCoreCenter = (coreMax + coreMin) / 2f;
    }

    public bool PassageTooSmall
    {
        get
        {
            // Reports false unless the compact pose is fully blended (weight above 0.99), the
            // walker is not turning, and it faces within 2 degrees of the portal axis.
            if (!NarrowMode || Turning || compactWeight <= 0.99f ||
                Vector3.Angle(transform.forward, portalDirection) >= 2f)
                return false;
            var capsule = bridge.poses.MovementCapsule;
            // Example: a capsule radius of 0.7 needs at least 1.44 m of width. Without a capsule,
            // the measured core width is used instead.
            return PassageWidth < (capsule ? capsule.radius * 2f : PassageCoreWidth) + 0.04f;
        }
    }

    /// <summary>
    /// Portal fields such as portalPoint are left as they are, but they are ignored once NarrowMode
    /// is false. nextArchSurvey set to zero lets the next arch probe run at once.
    /// </summary>
    private void ResetTraversal()
    {
        lateralExitOffset = 0f;
        measuredJambApproach = false;
        TerrainMode = NarrowMode = clearanceMode = linkedPassageApproach = false;
        passageRearStepAttempted = false;
        nextArchSurvey = 0d;
        virtualDistance = flatTime = compactWeight = 0f;
        Array.Clear(flight, 0, 4);
        ResetTerrainSteps();
        TraversalFailure = null;
    }

    /// <summary>
    /// The ray starts 0.7 m above the point and is 1.5 m long, so it finds ground from 0.7 m above
    /// to 0.8 m below. Surfaces steeper than about 37 degrees (normal.y ≤ 0.8) are rejected. A miss
    /// returns a height of 0.
    /// </summary>
    private bool Floor(Vector3 point, out float height)
    {
        if (Physics.Raycast(point + Vector3.up * 0.7f, Vector3.down, out var hit, 1.5f,
                bridge.poses.walker.groundMask, QueryTriggerInteraction.Ignore) && hit.normal.y > 0.8f)
        {
            height = hit.point.y;
            return true;
        }

        height = 0f;
        return false;
    }

    public void SurveyTraversal(Vector3 direction, float dt)
    {
        // With no next segment, only the current step is surveyed, and the goal is taken as one
        // step ahead.
        SurveyTraversal(direction, dt, default, transform.position + direction);
    }

    internal void SurveyTraversal(Vector3 direction, float dt, Vector3 nextSegment, Vector3 goal,
        float? routeRise = default)
    {
        // The whole survey, including mode changes, is frozen while any of these body-control
        // states is active.
        if (BodyThreeSupportOwns || trajectoryPublished || BodyTrajectoryAbortActive)
            return;

        var segment = Vector3.ProjectOnPlane(direction, Vector3.up);
        traversalSegmentLength = segment.magnitude;
        traversalDirection = segment.normalized;

        var sloped = false;
        // A caller-supplied route rise replaces floor sampling. A rise of more than 0.08 m counts
        // as a slope, and its sign sets the descent flag.
        if (routeRise.HasValue)
        {
            sloped = Mathf.Abs(routeRise.Value) > 0.08f;
            if (sloped)
                terrainDescending = routeRise.Value < 0f;
        }
        else if (Floor(transform.position, out var floor))
        {
            // Seven samples, at 0.4 m to 2.8 m ahead. The first one that differs from the floor
            // under the root by more than 0.08 m marks the slope. If the root has no floor,
            // nothing counts as sloped.
            for (var ahead = 0.4f; ahead <= 2.8f; ahead += 0.4f)
            {
                if (Floor(transform.position + traversalDirection * ahead, out var next) &&
                    Mathf.Abs(next - floor) > 0.08f)
                {
                    sloped = true;
                    terrainDescending = next < floor;
                    break;
                }
            }
        }

        // Hysteresis: terrain mode persists until 1.5 s of flat ground have passed and all four
        // feet rest level.
        flatTime = sloped ? 0f : flatTime + dt;
        var terrain = sloped || TerrainMode && (flatTime < 1.5f || !WideStanceFlat());
        var wasCompactCycle = CompactMode && !WidePassageGait;
        var wasTerrain = TerrainMode;
        var motionTime = AuthoredTime * Mathf.Max(0.01f, motion?.speed ?? 1f);
        // A terrain swing in progress (terrainSwing not negative) keeps terrain mode on until it
        // ends.
        if (wasTerrain && terrainSwing >= 0)
            terrain = true;

        TerrainMode = terrain;
        if (wasTerrain != TerrainMode)
        {
            ResetTerrainSteps();
            if (!TerrainMode)
                BeginTransition();
        }

        if (TerrainMode)
        {
            // Terrain overrides both passage modes, and any foot swing planned for the portal is
            // dropped.
            if (NarrowMode)
                InvalidateBodyFootSwing("portal-or-terrain-change");
            NarrowMode = clearanceMode = false;
        }
        else if (clearanceMode)
        {
            // Order matters: the current segment is checked, then the continuation from its end
            // along the next segment, then the throttled arch probe. Only when all of them fail
            // does the clearance survey run.
            if (!FindPassage(transform.position, segment) &&
                !FindPassage(transform.position + segment, nextSegment, true) &&
                !FindArchAhead(segment, nextSegment))
                SurveyClearance();
        }
        else if (NarrowMode)
        {
            var depth = Vector3.Dot(transform.position - portalPoint, portalDirection);
            // The exit requires both the root past the portal depth and the rearmost hull clear of
            // it. An aligned arch found within 4 m re-enters a linked passage instead of leaving.
            if (depth > portalDepth && PastPassage())
            {
                if (!GoalFollowsPassage(goal) || !FindArchOnRoute(transform.position, portalDirection * 4f, true))
                {
                    NarrowMode = false;
                    linkedPassageApproach = false;
                    passageRearStepAttempted = false;
                    InvalidateBodyFootSwing("portal-or-terrain-change");
                }
            }
            else if (!(capsuleGait && CapsulePassage && depth >= -0.7f &&
                       Vector3.Dot(traversalDirection, portalDirection) > 0.25f) &&
                     !CommittedPassage(goal) && traversalSegmentLength > 0.01f &&
                     !RouteCrossesPortal(transform.position, portalPoint, portalDirection, PassageWidth,
                         traversalDirection, traversalSegmentLength + (measuredJambApproach ? JambApproachAllowance : 0f),
                         portalDepth) &&
                     !RouteCrossesPortal(transform.position + segment, portalPoint, portalDirection, PassageWidth,
                         nextSegment.normalized, nextSegment.magnitude) &&
                     !(linkedPassageApproach &&
                       Vector3.Dot(traversalDirection, portalDirection) > 0.35f &&
                       Vector3.Dot(goal - portalPoint, portalDirection) > 0f &&
                       Mathf.Abs(Vector3.Dot(transform.position - portalPoint,
                           Vector3.Cross(Vector3.up, portalDirection))) < PassageWidth * 0.35f))
            {
                EnterFurnitureFold();
            }
        }
        else if (!FindPassage(transform.position, segment) &&
                 !FindPassage(transform.position + segment, nextSegment, true) &&
                 !FindArchAhead(segment, nextSegment) &&
                 !bridge.fixtureMode && bridge.poses.MovementCapsule &&
                 traversalSegmentLength > 0.5f && traversalSegmentLength < 2.5f &&
                 FindPassage(transform.position, segment + traversalDirection * 0.35f, false, true))
        {
            measuredJambApproach = true;
        }

        // When the compact cycle starts or stops, the distance is re-seeded so that MotionDistance
        // equals motionTime. This keeps the pose phase continuous across the scale change.
        if (!capsuleGait && wasCompactCycle != (CompactMode && !WidePassageGait))
        {
            distance = virtualDistance = motionTime * StrideScale;
            Array.Clear(flight, 0, 4);
        }
    }

    /// <summary>
    /// Intersects a route ray with the portal plane. The route is a unit vector at every call site,
    /// so travel is in metres. Routes within about 11.5 degrees of parallel to the plane
    /// (|routeDepth| &lt; 0.2) never count.
    /// </summary>
    private static bool RouteCrossesPortal(Vector3 origin, Vector3 center, Vector3 axis, float width, Vector3 route,
        float length, float activeDepth = -1f)
    {
        var toCenter = center - origin;
        var centerDepth = Vector3.Dot(toCenter, axis);
        var routeDepth = Vector3.Dot(route, axis);
        if (Mathf.Abs(routeDepth) < 0.2f)
            return false;

        // Example: with the plane 2 m ahead on a straight route, travel is 2. A length of 1.5
        // fails, because 2 > 1.7.
        var travel = centerDepth / routeDepth;
        if (travel > length + 0.2f)
            return false;
        // A crossing behind the origin is accepted only when activeDepth is given, the root is
        // already past the plane but no deeper than activeDepth plus the stance distance, and the
        // route points forward. Sideways miss is then measured at the origin.
        if (travel < -0.2f)
        {
            if (activeDepth < 0f || centerDepth > 0f || -centerDepth > activeDepth + CycleStance || routeDepth <= 0f)
                return false;
            travel = 0f;
        }

        var right = Vector3.Cross(Vector3.up, axis);
        // The miss must be within 35% of the width, for example 0.525 m for a 1.5 m passage.
        return Mathf.Abs(Vector3.Dot(route * travel - toCenter, right)) <= width * 0.35f;
    }

    private bool StillAtPassage()
    {
        var offset = transform.position - portalPoint;
        var depth = Vector3.Dot(offset, portalDirection);
        var right = Vector3.Cross(Vector3.up, portalDirection);
        return depth >= -1.4f && depth <= portalDepth + 1.4f &&
               Mathf.Abs(Vector3.Dot(offset, right)) < PassageWidth * 0.5f;
    }

    /// <summary>
    /// Using the absolute axis components gives each axis-aligned hull box's half-length along the
    /// portal axis. The result is the depth of the rearmost hull point.
    /// </summary>
    private float PassageTail()
    {
        var axis = new Vector3(Mathf.Abs(portalDirection.x), 0f, Mathf.Abs(portalDirection.z));
        var tail = float.PositiveInfinity;
        foreach (var hull in bridge.poses.hulls)
        {
            var bounds = hull.bounds;
            tail = Mathf.Min(tail,
                Vector3.Dot(bounds.center - portalPoint, portalDirection) - Vector3.Dot(bounds.extents, axis));
        }

        return tail;
    }

    private bool PastPassage()
    {
        return PassageTail() >= portalDepth + 0.12f;
    }

    internal bool TryGetLinkedPassageExit(out Vector3 exit)
    {
        exit = default;
        var capsuleFollow = capsuleGait && CapsulePassage;
        if (!LinkedPassageApproach && !FinishingMeasuredJambApproach && !capsuleFollow ||
            clearanceMode ||
            !strideCycleActive && !capsuleFollow ||
            Vector3.Dot(transform.position - portalPoint, portalDirection) < 0f)
            return false;

        // Aims for the body tail to clear the portal depth by 0.12 m, with 0.08 m more. A tail 0.5
        // m short of the depth puts the exit 0.7 m ahead. The result is clamped to 0.4–1.8 m.
        var remaining = portalDepth + 0.12f - PassageTail();
        if (remaining <= 0f)
            return false;

        exit = transform.position + portalDirection * Mathf.Clamp(remaining + 0.08f, 0.4f, 1.8f);
        return true;
    }

    private bool WideStanceFlat()
    {
        if (!Floor(transform.position, out var floor))
            return false;

        // Leg rest offsets are rotated by the flattened facing. Each of the four feet must find
        // ground within 0.04 m of the floor under the root.
        var facing = Quaternion.LookRotation(Vector3.ProjectOnPlane(transform.forward, Vector3.up));
        for (var leg = 0; leg < 4; leg++)
        {
            var rest = transform.position + facing * Rig.legs[leg].rest;
            var basis = facing * Rig.legs[leg].soleBasis;
            if (!FindGround(leg, rest, basis, out _, out var height) || Mathf.Abs(height - floor) > 0.04f)
                return false;
        }

        return true;
    }

    private static bool NativeWizardArch(Transform part)
    {
        // Walks up the parent chain, so any child of a matching object counts.
        for (var current = part; current; current = current.parent)
        {
            if (current.name.StartsWith("Wall Door Wizard", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    private bool FindArchAhead(Vector3 segment, Vector3 nextSegment)
    {
        // Probing is throttled to one attempt every 0.2 s through nextArchSurvey, and it needs a
        // movement capsule outside fixture mode.
        if (bridge.fixtureMode || !bridge.poses.MovementCapsule || Time.timeAsDouble < nextArchSurvey)
            return false;

        nextArchSurvey = Time.timeAsDouble + 0.2;
        var origin = transform.position;
        return FindArchOnRoute(origin, segment) || FindArchOnRoute(origin + segment, nextSegment);
    }

    private static bool NativeDoorFrame(Transform part)
    {
        for (var current = part; current; current = current.parent)
        {
            if (current.name == "Door 01 Frame" ||
                current.name.StartsWith("Wall Door Wizard", StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    internal bool IsPassageJamb(Collider part)
    {
        return NarrowMode && !clearanceMode && NativeDoorFrame(part.transform);
    }

    /// <summary>
    /// A thin horizontal slab 1.2 m above the root, 4.4 m wide and one reach long, gathers
    /// colliders along the route. Aligned-exit mode looks farther (4 m) and accepts only
    /// near-parallel frames (dot ≥ 0.99).
    /// </summary>
    private bool FindArchOnRoute(Vector3 origin, Vector3 route, bool alignedExit = false)
    {
        var length = route.magnitude;
        if (length < 0.01f)
            return false;

        var along = route / length;
        var height = transform.position.y + 1.2f;
        var reach = Mathf.Min(alignedExit ? 4f : 3.2f, length + 0.2f);
        var boxCenter = origin + along * (reach * 0.5f);
        boxCenter.y = height;
        var count = Physics.OverlapBoxNonAlloc(boxCenter, new Vector3(2.2f, 0.08f, reach * 0.5f), clearanceNearby,
            Quaternion.LookRotation(along), bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
        // A full result buffer may have dropped colliders, so the probe gives up rather than act
        // on a partial set.
        if (count == clearanceNearby.Length)
            return false;
        if (alignedExit)
            alignedArchFaces.Clear();

        for (var i = 0; i < count; i++)
        {
            var part = clearanceNearby[i];
            if (!(part is BoxCollider) || !part || part.attachedRigidbody)
                continue;

            var bounds = part.bounds;
            // Only static, post-like door-frame boxes pass: at least 1.4 m tall, spanning the slab
            // height, and no more than 0.4 m across in x and z.
            if (bounds.min.y >= height || bounds.max.y <= height || bounds.size.y < 1.4f ||
                bounds.size.x > 0.4f || bounds.size.z > 0.4f || !NativeDoorFrame(part.transform))
                continue;

            var axis = Vector3.ProjectOnPlane(part.transform.forward, Vector3.up).normalized;
            var alignment = Vector3.Dot(along, axis);
            if (Mathf.Abs(alignment) < (alignedExit ? 0.99f : 0.25f))
                continue;
            if (alignment < 0f)
                axis = -axis;

            // Dividing by the alignment turns perpendicular depth into distance along the route. A
            // frame 1 m deep at alignment 0.5 is 2 m of travel away.
            var travel = Vector3.Dot(bounds.center - origin, axis) / Mathf.Abs(alignment);
            if (travel < -0.1f || travel > reach)
                continue;
            // Frames closer than 0.6 m are skipped, so the exit probe does not pick up the frame
            // just passed.
            if (alignedExit && travel < 0.6f)
                continue;

            var probe = origin + along * travel;
            probe.y = height;
            var side = Vector3.Cross(Vector3.up, axis);
            if (!ArchJamb(probe, side, out var nearJamb) || !ArchJamb(probe, -side, out var farJamb))
                continue;

            var width = Vector3.Dot(nearJamb.point - farJamb.point, side);
            var center = (nearJamb.point + farJamb.point) * 0.5f;
            center.y = transform.position.y;
            // The opening must be 1.3–3.05 m between jambs. For an aligned exit, its centre must
            // also lie within 0.25 m of the route line.
            if (width < 1.3f || width > 3.05f)
                continue;
            if (alignedExit && Mathf.Abs(Vector3.Dot(center - origin, side)) > 0.25f)
                continue;
            if (!Floor(center, out var floor) || Mathf.Abs(floor - center.y) > 0.08f ||
                !RouteCrossesPortal(origin, center, axis, width, along, length))
                continue;

            if (!alignedExit)
            {
                // Enters the first qualifying frame in overlap order, which is not necessarily the
                // nearest.
                EnterMeasuredPassage(center, axis, width);
                return true;
            }

            alignedArchFaces.Add((center, axis, width, travel));
        }

        if (!alignedExit || alignedArchFaces.Count == 0)
            return false;

        // The nearest face, by travel, anchors a group. Faces up to 0.24 m beyond it that are
        // parallel (dot ≥ 0.995) and within 0.12 m sideways are treated as the same frame's front
        // and back.
        var nearest = alignedArchFaces[0];
        foreach (var face in alignedArchFaces)
        {
            if (face.Item4 < nearest.Item4)
                nearest = face;
        }

        var farthest = nearest;
        var narrowest = nearest.Item3;
        var lateral = Vector3.Cross(Vector3.up, nearest.Item2);
        foreach (var face in alignedArchFaces)
        {
            if (face.Item4 - nearest.Item4 > 0.24f || Vector3.Dot(face.Item2, nearest.Item2) < 0.995f ||
                Mathf.Abs(Vector3.Dot(face.Item1 - nearest.Item1, lateral)) > 0.12f)
                continue;
            if (face.Item4 > farthest.Item4)
                farthest = face;
            narrowest = Mathf.Min(narrowest, face.Item3);
        }

        // The portal plane sits midway between the grouped faces, and the narrowest face sets the
        // width.
        var plane = (nearest.Item1 + farthest.Item1) * 0.5f;
        if (ObruchnikDiagnostics.Enabled)
        {
            ObruchnikDiagnostics.Event(bridge, "linked-native-frame", new JObject
            {
                ["plane"] = new JArray(plane.x, plane.y, plane.z),
                ["axis"] = new JArray(nearest.Item2.x, nearest.Item2.y, nearest.Item2.z),
                ["width"] = narrowest,
                ["faceSeparationMetres"] = farthest.Item4 - nearest.Item4
            });
        }

        EnterMeasuredPassage(plane, nearest.Item2, narrowest, true);
        return true;
    }

    /// <summary>
    /// Casts 3.05 m sideways and keeps the nearest static door-frame hit whose normal faces back
    /// along the ray (dot ≥ 0.95, about 18 degrees). A full buffer is treated as no jamb.
    /// </summary>
    private bool ArchJamb(Vector3 origin, Vector3 side, out RaycastHit found)
    {
        found = default;
        var count = Physics.RaycastNonAlloc(origin, side, passageProfileHits, 3.05f, bridge.poses.solidMask,
            QueryTriggerInteraction.Ignore);
        if (count == passageProfileHits.Length)
            return false;

        for (var i = 0; i < count; i++)
        {
            var hit = passageProfileHits[i];
            if (hit.rigidbody)
                continue;
            if (found.collider && hit.distance >= found.distance)
                continue;
            if (Vector3.Dot(hit.normal, -side) < 0.95f || !NativeDoorFrame(hit.transform))
                continue;
            found = hit;
        }

        return found.collider;
    }

    private bool PassageProfileRay(Vector3 at, Vector3 direction, float distance, int mask, out RaycastHit hit)
    {
        // A static first hit is returned as it is. A moving body blocks the ray unless the body is
        // following and the hit belongs to a DirtFinderMapDoor.
        if (!Physics.Raycast(at, direction, out hit, distance, mask, QueryTriggerInteraction.Ignore))
            return false;
        if (!hit.rigidbody)
            return true;
        if (!BodyFollowing || !hit.collider.GetComponentInParent<DirtFinderMapDoor>())
            return false;

        // Re-casts for all hits and keeps the nearest static one, so the ray sees through that
        // door to the wall behind it.
        var count = Physics.RaycastNonAlloc(at, direction, passageProfileHits, distance, mask,
            QueryTriggerInteraction.Ignore);
        if (count == passageProfileHits.Length)
            return false;

        var nearest = float.PositiveInfinity;
        for (var i = 0; i < count; i++)
        {
            var candidate = passageProfileHits[i];
            if (candidate.rigidbody || candidate.distance >= nearest)
                continue;
            hit = candidate;
            nearest = candidate.distance;
        }

        return !float.IsPositiveInfinity(nearest);
    }

    /// <summary>
    /// Marches along the route, probing 1.2 m up. It starts at 0.05 m for continuations, 0.15 m in
    /// clearance mode, or 1 m otherwise, and ends at min(3.2, length + 0.2). A 0.5 m route with a 1
    /// m start never probes.
    /// </summary>
    private bool FindPassage(Vector3 origin, Vector3 route, bool continuation = false, bool nativeJamb = false)
    {
        var length = route.magnitude;
        if (length < 0.01f)
            return false;

        var along = route / length;
        var right = Vector3.Cross(Vector3.up, along);
        int mask = bridge.poses.solidMask;
        var start = continuation ? 0.05f : clearanceMode ? 0.15f : 1f;
        var step = continuation || BodyFollowing ? RearStandingInset : 0.2f;
        for (var travel = start; travel <= Mathf.Min(3.2f, length + 0.2f); travel += step)
        {
            var probe = origin + along * travel + Vector3.up * 1.2f;
            if (!PassageProfileRay(probe, right, 2.2f, mask, out var first))
                continue;
            // The first wall must be vertical (|normal.y| ≤ 0.05), unless it is part of a wizard
            // arch.
            if (Mathf.Abs(first.normal.y) > 0.05f && !NativeWizardArch(first.transform))
                continue;

            // The inward wall direction replaces the route's right axis. It must lie within about
            // 63 degrees of that axis. Both sides are then cast 1.8 m, and their normals must
            // oppose the casts.
            var across = -Vector3.ProjectOnPlane(first.normal, Vector3.up).normalized;
            if (Vector3.Dot(across, right) < 0.45f ||
                !PassageProfileRay(probe, across, 1.8f, mask, out var near) ||
                !PassageProfileRay(probe, -across, 1.8f, mask, out var far) ||
                Vector3.Dot(near.normal, -across) < 0.95f ||
                Vector3.Dot(far.normal, across) < 0.95f)
                continue;

            // Width is measured along the averaged wall-normal direction, so a probe crossing at
            // an angle is not overstated.
            var width = Mathf.Abs(Vector3.Dot(near.point - far.point, (far.normal - near.normal).normalized));
            var wizardArch = BodyFollowing && width <= 3.05f &&
                             NativeWizardArch(near.transform) && NativeWizardArch(far.transform);
            // Accepts 1.3–1.75 m, or up to 3.05 m for a wizard arch while the body is following.
            if (width < 1.3f || width > 1.75f && !wizardArch)
                continue;

            var center = (near.point + far.point) / 2f;
            center.y = transform.position.y;
            if (!Floor(center, out var floor) || Mathf.Abs(floor - transform.position.y) > 0.08f)
                continue;

            // The portal axis is perpendicular to the walls and flipped to point along the route.
            // A native-jamb search also demands alignment within about 18 degrees and door frames
            // on both sides.
            var axis = Vector3.Cross((far.normal - near.normal).normalized, Vector3.up).normalized;
            if (Vector3.Dot(axis, along) < 0f)
                axis = -axis;
            if (nativeJamb && (Vector3.Dot(axis, along) < 0.95f ||
                               !NativeDoorFrame(near.transform) || !NativeDoorFrame(far.transform)))
                continue;
            if (!RouteCrossesPortal(origin, center, axis, width, along, length))
                continue;

            EnterMeasuredPassage(center, axis, width);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The depth must be measured before the wall box, because the box is sized from portalDepth.
    /// </summary>
    private void EnterMeasuredPassage(Vector3 center, Vector3 axis, float width, bool linked = false)
    {
        linkedPassageApproach = linked;
        lateralExitOffset = 0f;
        measuredJambApproach = false;
        portalPoint = center;
        portalDirection = axis;
        PassageWidth = width;
        MeasurePassageDepth();

        // The box spans the width plus 0.3 m on each side, 2.92 m tall centred 1.5 m up, and
        // extends 0.9 m beyond each end of the passage.
        var walls = Physics.OverlapBox(
            portalPoint + portalDirection * (portalDepth * 0.5f) + Vector3.up * 1.5f,
            new Vector3(width * 0.5f + 0.3f, 1.46f, portalDepth * 0.5f + 0.9f),
            Quaternion.LookRotation(portalDirection), bridge.poses.solidMask, QueryTriggerInteraction.Ignore);
        passageWalls.Clear();
        foreach (var wall in walls)
        {
            var bounds = wall.bounds;
            // Only static colliders that rise more than 0.04 m above the portal floor are kept as
            // passage walls.
            if (!wall.attachedRigidbody && bounds.max.y > portalPoint.y + 0.04f)
                passageWalls.Add((wall, bounds));
        }

        NarrowMode = true;
        clearanceMode = false;
        InvalidateBodyFootSwing("portal-or-terrain-change");
    }

    /// <summary>
    /// Steps 0.15 m deeper until a slice lacks inward-facing static walls on both sides within 1.25
    /// m, or the walls are more than 0.16 m wider than the portal. Example: good slices at 0.15 and
    /// 0.30 with a failure at 0.45 give 0.48. An immediate failure leaves 0.35, and the largest
    /// result is about 2.73.
    /// </summary>
    private void MeasurePassageDepth()
    {
        var right = Vector3.Cross(Vector3.up, portalDirection);
        int mask = bridge.poses.solidMask;
        portalDepth = 0.35f;
        for (var depth = 0.15f; depth <= 2.6f; depth += 0.15f)
        {
            var probe = portalPoint + portalDirection * depth + Vector3.up * 1.2f;
            if (!Physics.Raycast(probe, right, out var rightHit, 1.25f, mask, QueryTriggerInteraction.Ignore) ||
                !Physics.Raycast(probe, -right, out var leftHit, 1.25f, mask, QueryTriggerInteraction.Ignore) ||
                Vector3.Dot(rightHit.normal, -right) < 0.9f ||
                Vector3.Dot(leftHit.normal, right) < 0.9f ||
                rightHit.rigidbody || leftHit.rigidbody ||
                rightHit.distance + leftHit.distance > PassageWidth + 0.16f)
                break;
            portalDepth = depth + 0.18f;
        }
    }
}
