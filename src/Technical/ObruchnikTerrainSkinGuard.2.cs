/*
 * Checks whether a jointed body's mesh colliders are clear of terrain, a protected volume, a
 * height ceiling and each other. Terrain, volume and height tests run per skin part through
 * PartClear, which gathers nearby colliders with a box overlap and then measures exact
 * penetration. Self tests walk selfA and selfB as parallel pair arrays, culling each pair by
 * bounds before measuring. ClearLeg, RibClear, Clear and the rib self checks call
 * Physics.SyncTransforms first, while SelfClear, RibPairClear and ArmSelfClear do not. Failures
 * leave a reason in LastFailure, Queries counts exact tests across calls, and MaxPenetration keeps
 * the deepest terrain hit and is never reset.
 */
using System;
using Obruchnik.Runtime;
using UnityEngine;

namespace Obruchnik.Technical;

public sealed class ObruchnikTerrainSkinGuard : MonoBehaviour
{
    /// <summary>
    /// Layer 18 only by default; a mask of zero disables the terrain query entirely.
    /// </summary>
    public LayerMask terrainMask = 1 << 18;
    public MeshCollider[] skin;
    public MeshCollider protectedVolume;
    /// <summary>
    /// selfA[i] is paired with selfB[i], so selfB must be at least as long as selfA; a null selfA
    /// makes every self check pass.
    /// </summary>
    public MeshCollider[] selfA;
    public MeshCollider[] selfB;
    /// <summary>
    /// A non-zero value turns on the rib and arm exemptions in PartClear; the mask also selects
    /// which layers count as resting support for ribs.
    /// </summary>
    internal LayerMask PursuitSupportMask;
    internal LayerMask TurningSupportMask;
    /// <summary>
    /// Shared buffer of 64; a query that fills it is treated as a failure, since further hits may
    /// have been dropped.
    /// </summary>
    private readonly Collider[] nearby = new Collider[64];
    [NonSerialized] public bool calculatedBounds;
    /// <summary>
    /// Colliders on this body are skipped in terrain checks, like colliders on the part's own
    /// rigidbody.
    /// </summary>
    [NonSerialized] public Rigidbody ignoredBody;
    /// <summary>
    /// Created on first use by WarmFitting or RibSelfClearance and disposed in OnDestroy.
    /// </summary>
    private ObruchnikContactSweep fittingClearance;
    public long Queries { get; private set; }
    public float MaxPenetration { get; private set; }
    public string LastFailure { get; private set; }
    internal Collider BlockingCollider { get; set; }
    /// <summary>
    /// With calculatedBounds set, bounds come from ObruchnikMotionGuard.PartBounds on a freshly
    /// captured pose instead of the collider's own bounds.
    /// </summary>
    private Bounds BoundsOf(MeshCollider c) =>
        calculatedBounds
            ? ObruchnikMotionGuard.PartBounds(c, ObruchnikRigidPose.Capture(c))
            : c.bounds;
    internal void WarmFitting(MeshCollider source)
    {
        fittingClearance ??= new ObruchnikContactSweep();
        fittingClearance.Warm(source);
    }
    private void OnDestroy() => fittingClearance?.Dispose();

    /// <summary>
    /// Index order matches ribTags, so leg i uses armTags[i] and ribTags[i] together in ClearLeg.
    /// </summary>
    private static readonly string[] armTags = ["_Arm_RearRight_", "_Arm_RearLeft_", "_Arm_FrontLeft_", "_Arm_FrontRight_"];
    private static readonly string[] ribTags = ["_Rib1_", "_Rib2_", "_Rib3_", "_Rib4_"];
    /// <summary>
    /// Out-of-range legs get a built tag: leg 4 gives "_Rib5_", and -1 casts to a huge uint and
    /// gives "_Rib0_".
    /// </summary>
    private static string RibTag(int leg) => (uint)leg < ribTags.Length ? ribTags[leg] : "_Rib" + (leg + 1) + "_";

    /// <summary>
    /// Upper rib supports may sink 0.055 into the protected volume; every other part is allowed
    /// almost none.
    /// </summary>
    internal static float ProtectedTolerance(MeshCollider part)
    {
        return part.name.Contains("_Rib") && part.name.EndsWith("_SupportUpper", StringComparison.Ordinal)
            ? 0.055f
            : 0.00003f;
    }
    internal static bool FootOrAnkle(MeshCollider part) =>
        part.name.EndsWith("_FootCarrier", StringComparison.Ordinal) ||
        part.name.EndsWith("_SupportLower", StringComparison.Ordinal);

    private bool PartClear(MeshCollider c)
    {
        Bounds b = BoundsOf(c);
        // Box is the part's world bounds padded by 0.003 on each axis.
        int n = terrainMask.value == 0 ? 0
            : Physics.OverlapBoxNonAlloc(b.center, b.extents + Vector3.one * 0.003f, nearby,
                  Quaternion.identity, terrainMask, QueryTriggerInteraction.Ignore);
        if (n == nearby.Length) { LastFailure = "query-buffer-full"; return false; }

        // Marks arm and rib parts, which get the exemptions below only when PursuitSupportMask is
        // set.
        bool rib = PursuitSupportMask.value != 0 &&
            (c.name.Contains("_Arm_") || c.name.Contains("_Rib"));
        for (int i = 0; i < n; i++)
        {
            Collider t = nearby[i];
            if (c.attachedRigidbody && t.attachedRigidbody == c.attachedRigidbody) continue;
            if (ignoredBody && t.attachedRigidbody == ignoredBody) continue;
            Queries++;
            // Contacts of 0.0005 or less are ignored; the first deeper one that no exemption
            // covers fails the part.
            if (Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                                           t, t.transform.position, t.transform.rotation,
                                           out Vector3 dir, out float depth) && depth > 0.0005f)
            {
                // Rib and arm parts may overlap the player.
                if (rib && ObruchnikDamageBoundary.Player(t)) continue;
                // A rib may rest on static pursuit support when pushed out mostly upward (dir.y
                // above 0.85) and sunk at most 0.025.
                if (rib && c.name.Contains("_Rib") && !t.attachedRigidbody &&
                    (PursuitSupportMask.value & (1 << t.gameObject.layer)) != 0 &&
                    dir.y > 0.85f && depth <= 0.025f)
                    continue;
                // Feet and ankles may rest the same way on static turning support whose top is no
                // more than 0.04 above this transform's origin.
                if ((TurningSupportMask.value & (1 << t.gameObject.layer)) != 0 &&
                    FootOrAnkle(c) && !t.attachedRigidbody && dir.y > 0.85f && depth <= 0.025f &&
                    t.bounds.max.y <= transform.position.y + 0.04f)
                    continue;
                MaxPenetration = Mathf.Max(MaxPenetration, depth);
                BlockingCollider = t;
                // Reason names both colliders, the blocker's parent and the depth, for diagnosis.
                LastFailure = $"{c.name} vs {t.name} parent={t.transform.parent?.name} depth={depth:G9}";
                return false;
            }
        }
        float bodyDepth;
        // Counted even when no protected volume is assigned.
        Queries++;
        if (protectedVolume && Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                protectedVolume, protectedVolume.transform.position, protectedVolume.transform.rotation,
                out _, out bodyDepth) && bodyDepth > ProtectedTolerance(c))
        {
            LastFailure = $"protected-volume:{c.name} depth={bodyDepth:F3}";
            return false;
        }
        // Ceiling: the part's bounds may reach at most 2.95002 above this transform's origin.
        if (b.max.y - transform.position.y > 2.95002f)
        { LastFailure = "height:" + c.name; return false; }
        return true;
    }

    /// <summary>
    /// i must be 0 to 3, since both tag arrays are indexed directly; the first failing part stops
    /// the scan.
    /// </summary>
    public bool ClearLeg(int i)
    {
        Physics.SyncTransforms();
        LastFailure = null;
        BlockingCollider = null;
        string rib = ribTags[i], arm = armTags[i];
        foreach (MeshCollider c in skin)
        {
            string n = c.name;
            if ((n.Contains(rib) || n.Contains(arm)) && !PartClear(c)) return false;
        }
        return true;
    }

    /// <summary>
    /// Unlike ClearLeg, any index is accepted through RibTag, and arm parts are not tested.
    /// </summary>
    public bool RibClear(int i)
    {
        Physics.SyncTransforms();
        LastFailure = null;
        BlockingCollider = null;
        string rib = RibTag(i);
        foreach (MeshCollider c in skin)
            if (c.name.Contains(rib) && !PartClear(c)) return false;
        return true;
    }

    public bool RibSelfClear(int leg) => RibSelfClear(leg, 0.0001f);

    /// <summary>
    /// Does not clear LastFailure first, so a stale reason may remain after a pass.
    /// </summary>
    public bool RibSelfClear(int leg, float tolerance)
    {
        Physics.SyncTransforms();
        if (selfA == null) return true;
        string rib = RibTag(leg);
        for (int i = 0; i < selfA.Length; i++)
        {
            MeshCollider a = selfA[i], b = selfB[i];
            if (!(a.name.Contains(rib) || b.name.Contains(rib))) continue;
            Bounds ba = BoundsOf(a);
            if (!ba.Intersects(BoundsOf(b))) continue;
            Queries++;
            if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
                                           b, b.transform.position, b.transform.rotation,
                                           out _, out float d) && d > tolerance)
            { LastFailure = $"self:{a.name} / {b.name}"; return false; }
        }
        return true;
    }

    /// <summary>
    /// A negative leg checks every pair with a rib on either side; margin is the minimum gap
    /// required between the two parts.
    /// </summary>
    public bool RibSelfClearance(int leg, float margin)
    {
        Physics.SyncTransforms();
        if (selfA == null) return true;
        string rib = leg >= 0 ? RibTag(leg) : null;
        for (int i = 0; i < selfA.Length; i++)
        {
            MeshCollider a = selfA[i], b = selfB[i];
            bool touches = leg >= 0 ? a.name.Contains(rib) || b.name.Contains(rib)
                                    : a.name.Contains("_Rib") || b.name.Contains("_Rib");
            if (!touches) continue;
            Bounds ba = BoundsOf(a);
            // Expand grows the size, so 2 * margin widens each side by margin, keeping pairs
            // within margin of each other for the sweep.
            ba.Expand(2f * margin);
            if (!ba.Intersects(BoundsOf(b))) continue;
            fittingClearance ??= new ObruchnikContactSweep();
            Queries++;
            if (!fittingClearance.HasClearance(a, ObruchnikRigidPose.Capture(a), b,
                    ObruchnikRigidPose.Capture(b), margin))
            {
                LastFailure = $"rib-clearance:{a.name} / {b.name}";
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reports the first pair of different ribs overlapping by more than 0.0001; it neither counts
    /// Queries nor sets LastFailure, and both outputs stay -1 on a miss.
    /// </summary>
    public bool RibConflict(out int first, out int second)
    {
        Physics.SyncTransforms();
        first = second = -1;
        if (selfA == null) return false;
        for (int i = 0; i < selfA.Length; i++)
        {
            MeshCollider a = selfA[i], b = selfB[i];
            int ia = RibIndex(a.name), ib = RibIndex(b.name);
            if (ia < 0 || ib < 0 || ia == ib) continue;
            Bounds ba = BoundsOf(a);
            if (!ba.Intersects(BoundsOf(b))) continue;
            if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
                                           b, b.transform.position, b.transform.rotation,
                                           out _, out float d) && d > 0.0001f)
            { first = ia; second = ib; return true; }
        }
        return false;
    }

    /// <summary>
    /// Returns the first matching tag index in array order, or -1 when the name holds none of the
    /// four tags.
    /// </summary>
    private static int RibIndex(string name)
    {
        for (int r = 0; r < ribTags.Length; r++) if (name.Contains(ribTags[r])) return r;
        return -1;
    }

    /// <summary>
    /// Only pairs where both parts are ribs and one belongs to this leg; transforms are not synced
    /// here.
    /// </summary>
    public bool RibPairClear(int leg)
    {
        if (selfA == null) return true;
        string rib = RibTag(leg);
        for (int i = 0; i < selfA.Length; i++)
        {
            MeshCollider a = selfA[i], b = selfB[i];
            if (!a.name.Contains("_Rib") || !b.name.Contains("_Rib")) continue;
            if (!(a.name.Contains(rib) || b.name.Contains(rib))) continue;
            Bounds ba = BoundsOf(a);
            if (!ba.Intersects(BoundsOf(b))) continue;
            Queries++;
            if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
                                           b, b.transform.position, b.transform.rotation,
                                           out _, out float d) && d > 0.0001f)
            { LastFailure = $"self:{a.name} / {b.name}"; return false; }
        }
        return true;
    }

    public bool SelfClear() => SelfClear(0.0001f);

    /// <summary>
    /// The looser ribTolerance applies when either part of a pair is a rib; all other pairs allow
    /// 0.0001.
    /// </summary>
    public bool SelfClear(float ribTolerance)
    {
        if (selfA == null) return true;
        for (int i = 0; i < selfA.Length; i++)
        {
            MeshCollider a = selfA[i], b = selfB[i];
            Bounds ba = BoundsOf(a);
            if (!ba.Intersects(BoundsOf(b))) continue;
            Queries++;
            if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
                                           b, b.transform.position, b.transform.rotation,
                                           out _, out float d) &&
                d > ((a.name.Contains("_Rib") || b.name.Contains("_Rib")) ? ribTolerance : 0.0001f))
            { LastFailure = $"self:{a.name} / {b.name}"; return false; }
        }
        return true;
    }

    /// <summary>
    /// arm must be 0 to 3; pairs are chosen by the arm tag alone.
    /// </summary>
    public bool ArmSelfClear(int arm)
    {
        if (selfA == null) return true;
        string tag = armTags[arm];
        for (int i = 0; i < selfA.Length; i++)
        {
            MeshCollider a = selfA[i], b = selfB[i];
            if (!(a.name.Contains(tag) || b.name.Contains(tag))) continue;
            Bounds ba = BoundsOf(a);
            if (!ba.Intersects(BoundsOf(b))) continue;
            Queries++;
            if (Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
                                           b, b.transform.position, b.transform.rotation,
                                           out _, out float d) && d > 0.0001f)
            { LastFailure = $"self:{a.name} / {b.name}"; return false; }
        }
        return true;
    }

    public bool Clear() => Clear(0.0001f);

    /// <summary>
    /// Terrain, volume and height checks on every skin part run before the self checks, and the
    /// first failure ends the call.
    /// </summary>
    public bool Clear(float ribTolerance)
    {
        Physics.SyncTransforms();
        LastFailure = null;
        BlockingCollider = null;
        foreach (MeshCollider c in skin) if (!PartClear(c)) return false;
        return SelfClear(ribTolerance);
    }
}
