/*
 * Indexes a captured world frame of colliders. The constructor copies each entry into parallel
 * collider and bounds arrays, records its layer at capture time, and gives it a stationary motion
 * record. PrepareRegion then checks that every indexed collider touching a region is still fresh
 * and builds a layer mask from those colliders.
 */
using System.Collections.Generic;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Runtime;

internal sealed partial class ObruchnikStaticWorldIndex
{
    internal readonly ObruchnikWorldFrame Frame;
    private readonly ObruchnikTerrainSkinGuard skin;
    private readonly Rigidbody own;
    private readonly Collider[] colliders;
    private readonly Bounds[] bounds;
    internal readonly Dictionary<Collider, ObruchnikMotionGuard.WorldMotion> World = new();
    private readonly Dictionary<Collider, int> layers = new();

    public ObruchnikStaticWorldIndex(ObruchnikTerrainSkinGuard skin, Rigidbody own, ObruchnikWorldFrame frame)
    {
        this.skin = skin;
        this.own = own;
        Frame = frame;
        colliders = new Collider[frame.Entries.Count];
        bounds = new Bounds[colliders.Length];
        var writes = 0;
        foreach (var pair in frame.Entries)
        {
            var collider = pair.Key;
            var entry = pair.Value;
            World.Add(collider, new ObruchnikMotionGuard.WorldMotion(collider, entry, entry,
                ObruchnikMotionGuard.SweptBounds(entry.Bounds, entry.Bounds, entry.Pose, entry.Pose)));
            layers.Add(collider, collider.gameObject.layer);
            colliders[writes] = collider;
            bounds[writes++] = entry.Bounds;
        }
    }

    /// <summary>
    /// A relevant collider is enabled, solid and active, and belongs neither to the own rigidbody
    /// nor to the skin's hierarchy. It must also be on a terrain-mask layer or count as a player.
    /// </summary>
    internal bool Relevant(Collider c) => c && c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy
                                          && c.attachedRigidbody != own
                                          && !c.transform.IsChildOf(skin.transform)
                                          && ((skin.terrainMask.value & (1 << c.gameObject.layer)) != 0
                                              || ObruchnikDamageBoundary.Player(c));

    internal bool PrepareRegion(Bounds region, out int mask)
    {
        mask = 0;
        // The check uses captured bounds and layers. For layers 0 and 8 the mask is 1|256 = 257,
        // and a region that intersects nothing returns true with a mask of 0.
        for (var i = 0; i < colliders.Length; i++) if (bounds[i].Intersects(region))
        {
            var collider = colliders[i];
            if (!Fresh(World[collider])) return false;
            mask |= 1 << layers[collider];
        }
        return true;
    }

    /// <summary>
    /// An indexed collider is fresh while it is still relevant and keeps the shape signature and
    /// exactly the pose it was captured with.
    /// </summary>
    internal bool Fresh(ObruchnikMotionGuard.WorldMotion motion)
    {
        var collider = motion.Collider;
        if (!Relevant(collider) || ObruchnikWorldFrame.Signature(collider) != motion.From.Shape) return false;
        var pose = ObruchnikRigidPose.Capture(collider);
        // Equals compares components exactly, unlike Unity's tolerant ==, so any movement at all
        // makes the entry stale.
        return pose.Position.Equals(motion.From.Pose.Position) && pose.Rotation.Equals(motion.From.Pose.Rotation)
            && pose.Scale.Equals(motion.From.Pose.Scale);
    }
}
