/*
 * Supports pushing hinged doors. ObruchnikDoorProgress keeps, per door id, the largest counted
 * opening angle, a progress deadline and whether a break was requested. Progress counts only when
 * the absolute angle grows by at least 3 degrees, which moves the deadline 1.5 seconds ahead. Once
 * the deadline passes without progress, one break request is allowed. ObruchnikDoorPush picks a
 * target opening angle from the hinge limits, checks that a leaf can swing about a near-vertical
 * axis, pushes it with a tangential impulse, and brakes it as it nears the target.
 */
using System;
using UnityEngine;

namespace Obruchnik.Runtime;

internal sealed class ObruchnikDoorProgress
{
    private const float OpeningStep = 3f;
    private const double ProgressWindow = 1.5;
    private readonly System.Collections.Generic.Dictionary<int, (float Angle, double ProgressAt, bool Requested)> attempts = new();

    internal void Reset() => attempts.Clear();

    internal void BeginAttempt(int id, float angle, double now)
    {
        // Only the first call per id counts, so repeated calls do not push the deadline back. A
        // non-finite start angle is stored as 0.
        if (!attempts.ContainsKey(id))
            attempts.Add(id, (float.IsNaN(angle) || float.IsInfinity(angle) ? 0f : Math.Abs(angle), now + ProgressWindow, false));
    }

    internal bool Working(int id, double now) => attempts.TryGetValue(id, out var value) && now < value.ProgressAt;

    internal bool Observe(int id, float angle, double now)
    {
        if (float.IsNaN(angle) || float.IsInfinity(angle)) return false;
        var opened = Math.Abs(angle);
        // Starting at 10 degrees, 12.5 returns false and 13 returns true, and 13 becomes the new
        // baseline.
        if (!attempts.TryGetValue(id, out var value) || opened < value.Angle + OpeningStep) return false;
        attempts[id] = (opened, now + ProgressWindow, value.Requested);
        return true;
    }

    internal bool CanRequestBreak(int id, double now) => attempts.TryGetValue(id, out var value) && now >= value.ProgressAt && !value.Requested;

    internal void RetryOpening(int id, double now)
    {
        // After a break has been requested, retrying is a no-op.
        if (!attempts.TryGetValue(id, out var value) || value.Requested) return;
        attempts[id] = (value.Angle, now + ProgressWindow, false);
    }

    internal bool TryRequestBreak(int id, double now)
    {
        if (!CanRequestBreak(id, now)) return false;
        var value = attempts[id];
        // The deadline is kept and only the flag changes, so CanRequestBreak is false from now on.
        attempts[id] = (value.Angle, value.ProgressAt, true);
        return true;
    }
}

internal static class ObruchnikDoorPush
{
    internal static float OpeningTarget(HingeJoint joint)
    {
        if (!joint.useLimits) return 92f;
        var limits = joint.limits;
        // Uses the limit on the side the door currently leans toward, or the wider side when it is
        // exactly at 0.
        var side = joint.angle < 0f ? -limits.min : joint.angle > 0f ? limits.max : Mathf.Max(-limits.min, limits.max);
        // For limits of -90 to 160 and an angle of 20, side is 160 and the target is min(155, 145)
        // = 145. For a max of 90, it is min(85, 92) = 85.
        return Mathf.Max(0f, Mathf.Min(side - 5f, side >= 150f ? 145f : 92f));
    }

    internal static float ApproachAngle(HingeJoint joint)
    {
        var target = OpeningTarget(joint);
        // A target of 145 gives 95, and a target of 85 gives 81.
        return target >= 140f ? 95f : target - 4f;
    }

    internal static bool CanSwing(Rigidbody leaf, HingeJoint joint)
    {
        if (!leaf || !joint || leaf.isKinematic || (leaf.constraints & RigidbodyConstraints.FreezeRotationY) != 0) return false;
        // The world hinge axis must be within about 32 degrees of vertical.
        if (Mathf.Abs(joint.transform.TransformDirection(joint.axis).normalized.y) < .85f) return false;
        return !joint.useLimits || joint.limits.max - joint.limits.min >= 5f;
    }

    internal static bool TryApply(Rigidbody leaf, HingeJoint joint, Vector3 point, Vector3 approach, bool closed,
        bool favorOpening = false)
    {
        if (!CanSwing(leaf, joint)) return false;
        var axis = joint.transform.TransformDirection(joint.axis).normalized;
        var radius = Vector3.ProjectOnPlane(point - joint.transform.TransformPoint(joint.anchor), axis);
        // The push point must be at least 0.2 units from the hinge axis.
        if (radius.sqrMagnitude < .04f) return false;
        var tangent = Vector3.Cross(axis, radius).normalized;
        var alignment = Vector3.Dot(tangent, approach);
        // Opening mode keeps swinging an unlatched door that is already more than 10 degrees open
        // toward its open side, whatever the approach direction.
        var opening = favorOpening && !closed && Mathf.Abs(joint.angle) > 10f;
        if (!opening && Mathf.Abs(alignment) < .2f) return false;
        var direction = opening ? Mathf.Sign(joint.angle) : Mathf.Sign(alignment);
        if (joint.useLimits)
        {
            var limits = joint.limits;
            var angle = joint.angle;
            bool AtLimit(float side) => side > 0f ? angle >= limits.max - 2f : angle <= limits.min + 2f;
            if (AtLimit(direction))
            {
                // Only a closed door may reverse direction at a limit, and only when the other
                // side is free.
                if (!closed || AtLimit(-direction)) return false;
                direction = -direction;
            }
        }
        // Skips the push if the leaf already turns that way faster than 0.8 rad/s.
        if (Vector3.Dot(leaf.angularVelocity, axis) * direction > .8f) return false;
        // For mass 4 the impulse is 6, or 10 for a closed, wide-opening door pushed in opening
        // mode.
        var softCloseForce = favorOpening && closed && OpeningTarget(joint) >= 140f
            ? Mathf.Clamp(leaf.mass * 2.5f, 2f, 14f)
            : Mathf.Clamp(leaf.mass * 1.5f, 2f, 8f);
        leaf.AddForceAtPosition(tangent * direction * softCloseForce, point, ForceMode.Impulse);
        return true;
    }

    internal static void BrakeOpening(Rigidbody leaf, HingeJoint joint, float dt)
    {
        if (!CanSwing(leaf, joint) || dt <= 0f) return;
        var angle = joint.angle;
        if (float.IsNaN(angle)) return;
        var target = OpeningTarget(joint);
        // With a target of 145, braking acts only between 98 and 168 degrees.
        if (Mathf.Abs(angle) < Mathf.Max(15f, target - 47f) || Mathf.Abs(angle) > target + 23f) return;
        var axis = joint.transform.TransformDirection(joint.axis).normalized;
        var side = Mathf.Sign(angle);
        var opening = side * Vector3.Dot(leaf.angularVelocity, axis);
        // The allowed speed is the remaining degrees × 4, in rad/s. For example, 135 degrees
        // toward 145 allows about 0.70 rad/s, and past the target it allows 0.
        var allowed = Mathf.Max(0f, (target - Mathf.Abs(angle)) * .017453292f * 4f);
        if (opening <= allowed) return;
        // Removes the excess speed within one step, capped at 20 rad/s² as acceleration.
        var torque = Mathf.Min(20f, (opening - allowed) / dt);
        leaf.AddTorque(axis * -side * torque, ForceMode.Acceleration);
    }
}
