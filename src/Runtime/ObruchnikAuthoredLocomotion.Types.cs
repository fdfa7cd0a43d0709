/*
 * Declares only nested data types for the locomotion component: two enums and four structs made of
 * plain fields, with no methods or logic of their own. Each struct is a value type, so assigning
 * one copies all its fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed partial class ObruchnikAuthoredLocomotion : MonoBehaviour
{

    /// <summary>
    /// Timeout has underlying value 0, so an unassigned field of this enum holds Timeout, not
    /// RootDrift.
    /// </summary>
    private enum AbortRescueHandoff
    {
        Timeout,
        RootDrift
    }

    internal struct BodySupportRetarget
    {
        /// <summary>
        /// A default-constructed value has valid set to false, so zero-initialized storage reads as
        /// not valid.
        /// </summary>
        internal bool valid;

        internal bool supportedSlide;

        internal int slideToken;

        internal int leg;

        internal int plant;

        internal Vector3 root;

        internal Vector3 delta;

        internal Vector3 anchor;

        internal Vector3 forecast;

        internal double acceptedAt;
    }

    private struct BodySwing
    {
        internal int leg;

        internal Vector3 from;

        internal Vector3 to;

        internal Quaternion fromSole;

        internal Quaternion toSole;

        /// <summary>
        /// In a default value, elapsed starts at zero and all three flags are false.
        /// </summary>
        internal float elapsed;

        internal bool clearsBlocker;

        internal bool restoresOrphan;

        internal bool adaptiveOutwardDescent;
    }

    private struct HingeWorldEntry
    {
        /// <summary>
        /// Copying an entry copies the Collider reference, not the collider object.
        /// </summary>
        internal Collider collider;

        internal Bounds bounds;

        internal Vector3 position;

        internal Quaternion rotation;

        internal bool floorSupport;
    }

    private struct SurfaceGrip
    {
        internal Collider surface;

        internal Vector3 point;

        internal Vector3 normal;

        internal Vector3 foot;

        internal Vector3 tip;

        internal Vector3 position;

        internal Vector3 scale;

        internal Quaternion sole;

        internal Quaternion rotation;

        internal float score;
    }

    private enum ThreePhase
    {
        /// <summary>
        /// None is value 0, so a default ThreePhase field starts as None.
        /// </summary>
        None,
        Planning,
        Prep,
        Retract,
        Advance,
        Land,
        AbortLand,
        Moving
    }
}
