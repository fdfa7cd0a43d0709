/*
 * Packs a networked actor's pose and combat state into a fixed-size binary frame and rebuilds it
 * on receivers. Capture reads the local rig into root, volume and parent-relative joint
 * transforms. Encode and TryDecode move that frame over the wire in one fixed layout. The receiver
 * wraps accepted frames in snapshots that own copied arrays, the timeline buffers them by sender
 * time, and Apply blends two of them back onto the rig. Valid runs at capture, encode, decode and
 * snapshot creation, so every stage enforces the same bounds.
 */
using System;
using System.IO;
using UnityEngine;
using Obruchnik.Technical;
namespace Obruchnik.Runtime;

public static class ObruchnikNetIdentity
{
    /// <summary>
    /// Lowercase hex SHA-256 digests the three content files must match for Ready to become true.
    /// They are compared with Hash's output, so they must stay lowercase and without separators.
    /// </summary>
    internal const string ExpectedBundleSha256 = "26184866fd19c962fa57a563496adfc8737c2aec85319bdd0dac68fd5af938ba";
    internal const string ExpectedDataSha256 = "9c6ed02ad2533dc4ad8d9fab11c81477ce0a869a759fc80e7a2272e5629f464a";
    internal const string ExpectedBankSha256 = "1d2d9957d57daa7d55d77de7a2dc058aa0c19b94aad470c904594c0cf59d7a9c";
    /// <summary>
    /// Caches the result of Current, so files are hashed at most once per process; the error
    /// strings are cached the same way.
    /// </summary>
    static string identity;
    /// <summary>
    /// Stays false until Current has been read, because only that getter sets it.
    /// </summary>
    public static bool Ready { get; private set; }
    static string Hash(string path)
    {
        using var algorithm = System.Security.Cryptography.SHA256.Create();
        using var file = File.OpenRead(path);
        // BitConverter gives uppercase bytes joined by dashes; removing the dashes and lowercasing
        // yields the 64-character form used by the expected constants.
        return BitConverter.ToString(algorithm.ComputeHash(file)).Replace("-", "").ToLowerInvariant();
    }
    public static string Current
    {
        get
        {
            if (identity != null) return identity;
            try
            {
                // Content files are looked up beside the loaded assembly, so if any of them is
                // missing the getter reaches the IOException branch.
                var executable = typeof(ObruchnikNetIdentity).Assembly.Location;
                var directory = Path.GetDirectoryName(executable);
                var bundle = Hash(Path.Combine(directory, "Obruchnik.repobundle"));
                var data = Hash(Path.Combine(directory, "Obruchnik.data.json"));
                var bank = Hash(Path.Combine(directory, "Obruchnik.combatposes"));
                // All three content digests must match. The assembly's own hash only goes into the
                // identity string and is checked against no constant.
                Ready = bundle == ExpectedBundleSha256 && data == ExpectedDataSha256 && bank == ExpectedBankSha256;
                // Mod version, settlement protocol and exact owned binaries.
                identity = ObruchnikNetProtocol.Compatibility + "|" + Hash(executable) + "|" + bundle + "|" + data + "|" + bank;
            }
            catch (IOException) { identity = "unavailable-own-content"; Ready = false; }
            catch (UnauthorizedAccessException) { identity = "unreadable-own-content"; Ready = false; }
            return identity;
        }
    }
}

/// <summary>Exact local settlement pose. Sent transforms are physical/native; shared native joints become Unity bone locals immediately.</summary>
public sealed class ObruchnikNetPose
{
    /// <summary>
    /// Shared by Capture and Apply: binding maps each node to its index in rig.bindings, or -1 for
    /// nodes computed from their static position and Euler angles; world is a reused per-node
    /// scratch buffer of native-space matrices.
    /// </summary>
    readonly ObruchnikTerrainRig rig;
    readonly MeshCollider volume;
    readonly int[] binding;
    readonly Matrix4x4[] world;
    /// <summary>
    /// Scales recorded at construction. Apply refuses to run once any of them changes, because
    /// frames carry no scale for the root or bones.
    /// </summary>
    readonly Vector3 rootScale;
    readonly Vector3 volumeScale;
    readonly Vector3[] scales;

    public ObruchnikNetPose(ObruchnikTerrainRig rig, MeshCollider volume)
    {
        this.rig = rig;
        this.volume = volume;
        // The node count must equal Nodes, or the fixed joint array layout would not line up with
        // the rig.
        if (!rig || !volume || rig.nodes.Length != ObruchnikNetProtocol.Nodes || rig.NativeWorld == null) throw new ArgumentException("Network rig not initialized");
        world = new Matrix4x4[rig.nodes.Length];
        binding = new int[world.Length];
        // Copying i into node gives each lambda its own index. FindIndex returns the first
        // matching binding, or -1 when there is none.
        for (var i = 0; i < binding.Length; i++) { var node = i; binding[i] = Array.FindIndex(rig.bindings, b => b.node == node); }
        rootScale = rig.transform.localScale;
        volumeScale = volume.transform.localScale;
        scales = new Vector3[rig.bindings.Length];
        for (var i = 0; i < scales.Length; i++) scales[i] = rig.bindings[i].bone.localScale;
    }
    /// <summary>
    /// Multiplies Z by Y by X rotations built from radians, so a vector is rotated about X first,
    /// then Y, then Z.
    /// </summary>
    static Quaternion Euler(Vector3 e) => Quaternion.AngleAxis(e.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(e.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(e.x * Mathf.Rad2Deg, Vector3.right);
    /// <summary>
    /// Seven floats per transform, position xyz then quaternion xyzw; Root and every joint use this
    /// stride.
    /// </summary>
    static void Write(float[] a, int i, Vector3 p, Quaternion q) { a[i] = p.x; a[i + 1] = p.y; a[i + 2] = p.z; a[i + 3] = q.x; a[i + 4] = q.y; a[i + 5] = q.z; a[i + 6] = q.w; }
    static Vector3 P(ReadOnlySpan<float> a, int i = 0) => new(a[i], a[i + 1], a[i + 2]);
    /// <summary>
    /// Normalizes on read because Valid only requires a squared length between 0.98 and 1.02.
    /// </summary>
    static Quaternion Q(ReadOnlySpan<float> a, int i = 0) => new Quaternion(a[i + 3], a[i + 4], a[i + 5], a[i + 6]).normalized;

    /// <summary>
    /// Builds a frame from the actor's current state and fails with an exception, never a partial
    /// frame, when the rig owner differs or the pose breaks the protocol bounds.
    /// </summary>
    public ObruchnikNetFrame Capture(ObruchnikGameAdapter actor, int view, long life, long sequence, long effects, double now)
    {
        if (actor.poses.rig.source != rig) throw new ArgumentException("Wrong network rig owner");
        var combat = actor.combat;
        var cycle = combat?.Cycle;
        // Missing combat or cycle data falls back to zeros and Inactive. The flag bits are 1
        // active, 2 combat owns the pose, 4 dead and 8 spike trail emitting; Valid rejects any
        // other bit.
        var f = new ObruchnikNetFrame { View = view, Life = life, Sequence = sequence, Effects = effects, Sent = now,
            Cycle = cycle?.Stamp.Cycle ?? 0, Transition = cycle?.TransitionSequence ?? 0, Target = cycle?.Intent.Target ?? 0,
            Phase = cycle?.Phase ?? CombatPhase.Inactive, Physical = (byte)actor.poses.State, Heading = cycle?.Intent.Heading ?? 0,
            Flags = (byte)((actor.isActiveAndEnabled ? 1 : 0) | (combat && combat.OwnsPose ? 2 : 0) | (actor.Dead ? 4 : 0) | (actor.effects && actor.effects.spikeTrail && actor.effects.spikeTrail.emitting ? 8 : 0)) };
        var aim = combat ? combat.FrozenAim : Vector3.zero; f.Aim[0] = aim.x; f.Aim[1] = aim.y; f.Aim[2] = aim.z;
        Write(f.Root, 0, actor.transform.position, actor.transform.rotation);
        Write(f.Volume, 0, volume.transform.localPosition, volume.transform.localRotation);
        // Volume holds local position and rotation in 0–6 and local scale in 7–9.
        var vs = volume.transform.localScale; f.Volume[7] = vs.x; f.Volume[8] = vs.y; f.Volume[9] = vs.z;
        // Maps world space into the rig's native space, so a bound bone's world matrix, with its
        // binding offset removed, becomes a native-space node matrix.
        var root = (rig.transform.localToWorldMatrix * rig.nativeToLocal).inverse;
        // Parents must come before their children in rig.nodes, because unbound nodes read
        // world[node.parent] from earlier in the same pass.
        for (var i = 0; i < world.Length; i++)
        {
            var index = binding[i]; var node = rig.nodes[i];
            if (index >= 0) { var b = rig.bindings[index]; world[i] = root * b.bone.localToWorldMatrix * b.offset.inverse; }
            else { var local = Matrix4x4.TRS(node.position, Euler(node.euler), Vector3.one); world[i] = node.parent < 0 ? local : world[node.parent] * local; }
        }
        // Converts to parent-relative locals and drops scale. For example, a parent at native
        // (0,1,0) with no rotation and a child at (0,1.5,0) sends the child as (0,0.5,0).
        for (var i = 0; i < world.Length; i++)
        {
            var parent = rig.nodes[i].parent;
            var local = parent < 0 ? world[i] : world[parent].inverse * world[i];
            Write(f.Joints, i * 7, local.GetColumn(3), local.rotation);
        }
        // A real pose can still fail here, for example when a joint offset exceeds 16 units, and
        // the frame is then never sent.
        if (!ObruchnikNetProtocol.Valid(f)) throw new InvalidOperationException("Actual own network pose exceeds contract");
        return f;
    }

    /// <summary>Applies exact-capacity immutable history. Unequal or still-settling poses remain intact.</summary>
    public bool Apply(ObruchnikNetSnapshot a, ObruchnikNetSnapshot b, float alpha, Rigidbody passiveBody = null)
    {
        // Every early false leaves the rig, volume and body untouched; a passive body must be
        // kinematic so physics does not fight the written pose.
        if (!ObruchnikNetProtocol.Finite(alpha) || !rig || !volume || (passiveBody != null && !passiveBody.isKinematic)) return false;
        // The 1e-12 squared tolerance allows about 1e-6 of drift in any scale axis.
        if (a == null || b == null || !b.Active || (rig.transform.localScale - rootScale).sqrMagnitude > 1e-12f) return false;
        for (var i = 0; i < scales.Length; i++) if (!rig.bindings[i].bone || (rig.bindings[i].bone.localScale - scales[i]).sqrMagnitude > 1e-12f) return false;
        // Only the volume's y scale is interpolated, so x and z in both snapshots must equal the
        // local values.
        if (!VolumeScaleMatches(a.Volume) || !VolumeScaleMatches(b.Volume)) return false;
        // Root and bone matrices are valid as immutable observations, while box history crosses death/recovery discontinuities.
        var alphaMotion = a.Life == b.Life && a.Physical == b.Physical ? Mathf.Clamp01(alpha) : 1f;
        var position = Vector3.Lerp(P(a.Root), P(b.Root), alphaMotion);
        var rotation = Quaternion.Slerp(Q(a.Root), Q(b.Root), alphaMotion);
        rig.transform.SetPositionAndRotation(position, rotation);
        if (passiveBody) { passiveBody.position = position; passiveBody.rotation = rotation; }
        for (var i = 0; i < world.Length; i++)
        {
            var o = i * 7;
            var local = Matrix4x4.TRS(Vector3.Lerp(P(a.Joints, o), P(b.Joints, o), alphaMotion), Quaternion.Slerp(Q(a.Joints, o), Q(b.Joints, o), alphaMotion), Vector3.one);
            var parent = rig.nodes[i].parent;
            // Rebuilds native world matrices parent-first, with the same node order rule as
            // Capture.
            world[i] = parent < 0 ? local : world[parent] * local;
        }
        var target = rig.transform.localToWorldMatrix * rig.nativeToLocal;
        // Restores each binding offset and maps native to world. Only position and rotation are
        // written, so the bones keep the local scale checked above.
        foreach (var b2 in rig.bindings) { var m = target * world[b2.node] * b2.offset; b2.bone.SetPositionAndRotation(m.GetColumn(3), m.rotation); }
        // Leaves rig.NativeWorld holding the pose just applied.
        Array.Copy(world, rig.NativeWorld, world.Length);
        volume.transform.localPosition = Vector3.Lerp(P(a.Volume), P(b.Volume), alphaMotion);
        volume.transform.localRotation = Quaternion.Slerp(Q(a.Volume), Q(b.Volume), alphaMotion);
        volume.transform.localScale = new Vector3(volumeScale.x, Mathf.Lerp(a.Volume[8], b.Volume[8], alphaMotion), volumeScale.z);
        // Pushes the transform changes to the physics engine so collider queries after this call
        // see the moved volume.
        Physics.SyncTransforms();
        return true;
    }
    bool VolumeScaleMatches(ReadOnlySpan<float> scale) => Mathf.Abs(scale[7] - volumeScale.x) <= 1e-6f && Mathf.Abs(scale[9] - volumeScale.z) <= 1e-6f;
}

public static class ObruchnikNetCuePolicy
{
    /// <summary>
    /// True only in the Warn phase and only for these two cue ids.
    /// </summary>
    public static bool IsWarning(string id, CombatPhase phase) => phase == CombatPhase.Warn && (id == "tension" || id == "lower_warn");
}

public sealed class ObruchnikNetFrame
{
    public int View, Target;
    public long Life, Sequence, Cycle, Transition, Effects;
    public double Sent;
    public CombatPhase Phase;
    public byte Physical, Flags;
    public float Heading;
    /// <summary>
    /// Array lengths are fixed, and CopyForReceive and Valid reject frames whose arrays have been
    /// swapped for other lengths.
    /// </summary>
    public float[] Aim = new float[3], Root = new float[7], Volume = new float[10];
    public float[] Joints = new float[ObruchnikNetProtocol.Nodes * 7];
    public bool Active => (Flags & 1) != 0;
    /// <summary>Immutable transport copy with independently owned arrays and exact local capacity.</summary>
    internal ObruchnikNetFrame CopyForReceive()
    {
        // MemberwiseClone copies value fields but shares the array references, so the next lines
        // clone each array to give the copy its own storage.
        var clone = (ObruchnikNetFrame)MemberwiseClone();
        // Returns null instead of copying when any array length differs from the protocol layout.
        if (clone.Aim?.Length != 3 || clone.Root?.Length != 7 || clone.Volume?.Length != 10 || clone.Joints?.Length != ObruchnikNetProtocol.Nodes * 7) return null;
        clone.Aim = (float[])clone.Aim.Clone(); clone.Root = (float[])clone.Root.Clone(); clone.Volume = (float[])clone.Volume.Clone(); clone.Joints = (float[])clone.Joints.Clone();
        return clone;
    }
}

/// <summary>Process-local immutable owner for received wire floats. No array can be replaced after validation.</summary>
public sealed class ObruchnikNetSnapshot
{
    readonly ObruchnikNetFrame frame;
    /// <summary>
    /// Private, so snapshots only come from Capture, which validates its own copy rather than the
    /// caller's frame.
    /// </summary>
    ObruchnikNetSnapshot(ObruchnikNetFrame owned) => frame = owned;
    internal static ObruchnikNetSnapshot Capture(ObruchnikNetFrame source)
    {
        var owned = source?.CopyForReceive();
        return ObruchnikNetProtocol.Valid(owned) ? new ObruchnikNetSnapshot(owned) : null;
    }
    public int View => frame.View;
    public int Target => frame.Target;
    public long Life => frame.Life;
    public long Sequence => frame.Sequence;
    public long Cycle => frame.Cycle;
    public long Transition => frame.Transition;
    public long Effects => frame.Effects;
    public double Sent => frame.Sent;
    public CombatPhase Phase => frame.Phase;
    public byte Physical => frame.Physical;
    public byte Flags => frame.Flags;
    public bool Active => frame.Active;
    public float Heading => frame.Heading;
    /// <summary>
    /// Read-only spans let consumers read the owned arrays without writing through them.
    /// </summary>
    public ReadOnlySpan<float> Aim => frame.Aim;
    public ReadOnlySpan<float> Root => frame.Root;
    public ReadOnlySpan<float> Volume => frame.Volume;
    public ReadOnlySpan<float> Joints => frame.Joints;
}

public static class ObruchnikNetProtocol
{
    /// <summary>
    /// Bytes is the exact encoded size: a 14-byte header, 4 view, 40 for five longs, 8 sent, 3
    /// single bytes, 4 target, 12 aim, 4 heading, 28 root, 40 volume, 2 node count and 2156 for
    /// 77×7 joint floats.
    /// </summary>
    public const int Nodes = 77, Bytes = 2315;
    /// <summary>Major protocol, settlement-runtime generation and spider model generation. Revisions also require identical content.</summary>
    public const string Compatibility = "0.2.17|pose1|bone-spider-v3";
    /// <summary>
    /// Header fields are written first and compared first on decode, so any mismatch rejects the
    /// frame before its body is read.
    /// </summary>
    const uint Magic = 0x314E524F; const ushort Version = 1; const ulong Model = 0x8FB562E55535E35C;
    public static bool Finite(double n) => !double.IsNaN(n) && !double.IsInfinity(n);
    static bool Values(float[] a, int n, float maximum)
    {
        if (a == null || a.Length != n) return false;
        foreach (var v in a) if (!Finite(v) || Math.Abs(v) > maximum) return false;
        return true;
    }
    /// <summary>
    /// Checks only the squared length of the quaternion. For example, (0,0,0,0.99) gives 0.9801 and
    /// passes, while (0,0,0,0.98) gives 0.9604 and fails.
    /// </summary>
    static bool Q(float[] a, int start) { double m = 0; for (var i = 0; i < 4; i++) m += (double)a[start + i] * a[start + i]; return m >= 0.98 && m <= 1.02; }
    public static bool Valid(ObruchnikNetFrame f)
    {
        // Life and Sequence must be positive while the other counters may be zero. Phase must be 0
        // to 14, Physical at most 9, and Heading within ±360.
        if (f == null || f.View < 0 || f.Target < 0 || f.Life <= 0 || f.Sequence <= 0 || f.Cycle < 0 || f.Transition < 0 || f.Effects < 0 || !Finite(f.Sent) || f.Sent < 0 || (int)f.Phase < 0 || (int)f.Phase > 14 || f.Physical > 9 || (f.Flags & ~15) != 0 || !Finite(f.Heading) || Math.Abs(f.Heading) > 360) return false;
        // Aim and root values are bounded by 100000, and volume and joint values by 16; all three
        // volume scale values must be positive.
        if (!Values(f.Aim, 3, 100000) || !Values(f.Root, 7, 100000) || !Q(f.Root, 3) || !Values(f.Volume, 10, 16) || !Q(f.Volume, 3) || f.Volume[7] <= 0 || f.Volume[8] <= 0 || f.Volume[9] <= 0 || !Values(f.Joints, Nodes * 7, 16)) return false;
        for (var i = 0; i < Nodes; i++) if (!Q(f.Joints, i * 7 + 3)) return false;
        return true;
    }
    public static byte[] Encode(ObruchnikNetFrame f)
    {
        if (!Valid(f)) throw new ArgumentException("Invalid own network frame");
        // BinaryWriter is always little-endian, and TryDecode reads the fields in exactly this
        // order, which is not their declaration order.
        using var m = new MemoryStream(Bytes); using var w = new BinaryWriter(m);
        w.Write(Magic); w.Write(Version); w.Write(Model); w.Write(f.View); w.Write(f.Life); w.Write(f.Sequence);
        w.Write(f.Cycle); w.Write(f.Transition); w.Write(f.Effects); w.Write(f.Sent); w.Write((byte)f.Phase);
        w.Write(f.Physical); w.Write(f.Flags); w.Write(f.Target);
        foreach (var v in f.Aim) w.Write(v); w.Write(f.Heading);
        foreach (var v in f.Root) w.Write(v); foreach (var v in f.Volume) w.Write(v);
        w.Write((ushort)Nodes); foreach (var v in f.Joints) w.Write(v);
        // Guards Bytes against drift whenever fields are added to or removed from the layout.
        if (m.Length != Bytes) throw new InvalidOperationException("Network frame layout changed");
        return m.ToArray();
    }
    public static bool TryDecode(byte[] bytes, out ObruchnikNetFrame frame)
    {
        frame = null;
        // Checking the length first means the reads below can only fail on a malformed header or
        // body, never on a short buffer.
        if (bytes == null || bytes.Length != Bytes) return false;
        try
        {
            using var m = new MemoryStream(bytes, false); using var r = new BinaryReader(m);
            if (r.ReadUInt32() != Magic || r.ReadUInt16() != Version || r.ReadUInt64() != Model) return false;
            // Object initializers evaluate in written order, so these reads follow the same wire
            // order as Encode.
            var f = new ObruchnikNetFrame { View = r.ReadInt32(), Life = r.ReadInt64(), Sequence = r.ReadInt64(), Cycle = r.ReadInt64(),
                Transition = r.ReadInt64(), Effects = r.ReadInt64(), Sent = r.ReadDouble(), Phase = (CombatPhase)r.ReadByte(), Physical = r.ReadByte(), Flags = r.ReadByte(), Target = r.ReadInt32() };
            for (var i = 0; i < 3; i++) f.Aim[i] = r.ReadSingle(); f.Heading = r.ReadSingle();
            for (var i = 0; i < 7; i++) f.Root[i] = r.ReadSingle(); for (var i = 0; i < 10; i++) f.Volume[i] = r.ReadSingle();
            if (r.ReadUInt16() != Nodes) return false;
            for (var i = 0; i < f.Joints.Length; i++) f.Joints[i] = r.ReadSingle();
            // Values are validated only after the whole buffer has been read, and the position
            // check confirms no byte was left unread.
            if (!Valid(f) || m.Position != Bytes) return false;
            frame = f; return true;
        }
        catch (EndOfStreamException) { return false; }
        catch (IOException) { return false; }
    }
}

/// <summary>Validates fresh actor life/sequence; returns immutable copies whose data no longer depends on the sender object.</summary>
public sealed class ObruchnikNetReceiver
{
    /// <summary>
    /// Set by Reset; Accept takes frames only when the sender, the master argument and this stored
    /// authority all agree.
    /// </summary>
    int authority;
    /// <summary>
    /// Latches within one life: once a frame shows the actor inactive or dead, later frames of that
    /// life cannot reverse it.
    /// </summary>
    bool inactive, dead;
    public ObruchnikNetSnapshot Current { get; private set; }
    public string Rejection { get; private set; }
    public void Reset(int master) { authority = master; inactive = dead = false; Current = null; Rejection = null; }
    /// <summary>
    /// Does nothing before the first accepted frame; after that, active frames of the current life
    /// are refused.
    /// </summary>
    public void Suspend() { if (Current != null) inactive = true; }
    bool Reject(string reason) { Rejection = reason; return false; }
    public bool Accept(ObruchnikNetFrame input, int sender, int master, int expectedView, double now)
    {
        if (master <= 0 || sender != master || authority != master) return Reject("authority");
        var f = ObruchnikNetSnapshot.Capture(input);
        // Sender time may be at most 0.25 s ahead of the receiver clock and at most 5 s behind it.
        if (f == null || f.View != expectedView || !ObruchnikNetProtocol.Finite(now) || f.Sent > now + 0.25 || now - f.Sent > 5) return Reject("payload-view-or-time");
        if (Current != null)
        {
            // Within one life, Sequence must strictly increase and the other counters and Sent
            // must not decrease. A higher Life skips these checks, and a lower Life is always
            // stale.
            if (f.Life < Current.Life || (f.Life == Current.Life && (f.Sequence <= Current.Sequence || f.Cycle < Current.Cycle || f.Transition < Current.Transition || f.Effects < Current.Effects || f.Sent < Current.Sent))) return Reject("stale-life-or-sequence");
            if (f.Life == Current.Life)
            {
                if (inactive && f.Active) return Reject("inactive-life");
                if (dead && (f.Flags & 4) == 0) return Reject("dead-life");
                // Current cycle cannot change without completion/reset of the same transition.
                if (f.Cycle == Current.Cycle && f.Transition == Current.Transition && f.Phase != Current.Phase) return Reject("phase-transition");
            }
        }
        // A new life clears both latches before the new frame's own flags set them again.
        if (Current == null || f.Life > Current.Life) { inactive = dead = false; }
        if (!f.Active) inactive = true;
        if ((f.Flags & 4) != 0) dead = true;
        Current = f; Rejection = null; return true;
    }
}

/// <summary>Sender-clock presentation history: local settlement rate, never receiver clock or network rate.</summary>
public sealed class ObruchnikPoseTimeline
{
    /// <summary>
    /// Ring buffer of eight snapshots; start is the oldest slot and count the number in use.
    /// </summary>
    readonly ObruchnikNetSnapshot[] frames = new ObruchnikNetSnapshot[8];
    int start, count;
    ObruchnikNetSnapshot At(int index) => frames[(start + index) % frames.Length];
    public void Clear() { Array.Clear(frames, 0, frames.Length); start = count = 0; }
    public void Push(ObruchnikNetSnapshot frame, bool baseline)
    {
        // Clears on a baseline, a change of life or physical state, or when the previous frame was
        // inactive, so Sample never blends across those breaks.
        if (baseline || (count > 0 && (At(count - 1).Life != frame.Life || At(count - 1).Physical != frame.Physical || !At(count - 1).Active))) Clear();
        // When full, the oldest snapshot is dropped to make room.
        if (count == frames.Length) { start = (start + 1) % frames.Length; count--; }
        frames[(start + count) % frames.Length] = frame; count++;
    }
    public void Sample(double target, out ObruchnikNetSnapshot a, out ObruchnikNetSnapshot b, out float blend)
    {
        if (count == 0) throw new InvalidOperationException("Empty pose timeline");
        var index = count - 1;
        while (index > 0 && At(index).Sent > target) index--;
        a = At(index); b = At(Math.Min(index + 1, count - 1));
        // Pause/hitch may stop receipt with delta zero; oldest/latest clamp instead of assuming periodicity.
        blend = b.Sent > a.Sent ? (float)Math.Clamp((target - a.Sent) / (b.Sent - a.Sent), 0, 1) : 0;
    }
}
