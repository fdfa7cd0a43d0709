/*
 * Exercises ObruchnikCombatPoseBank from end to end: construction from flat arrays (which
 * validates), a Save and Load round trip, Bind against a transform tree, Sample between frames,
 * and the static Packaged loader. Bank returns a valid one-bone, two-frame bank, and each refusal
 * case overrides one of its arguments. Gzip and Gunzip let a test alter the decompressed payload
 * while the gzip wrapping stays valid. The packaged test rewrites the real file beside the
 * assembly and deletes it in finally.
 */
using System;
using System.IO;
using System.IO.Compression;
using Obruchnik.Runtime;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// Job 13: the combat pose bank validates, saves, loads and samples; the packaged bank is read once.
public class PoseBankTests
{
    // One bone (the root) over two frames: from the origin to (0,1,0), turning 90° about y.
    static readonly Quaternion Turned = Quaternion.Euler(0, 90, 0);
    /// <summary>
    /// Values hold seven floats per bone per frame, position xyz then rotation xyzw. The default 14
    /// floats are therefore 2 frames by 1 bone: the origin with identity, then (0,1,0) with Turned.
    /// The empty path binds to the root itself.
    /// </summary>
    static ObruchnikCombatPoseBank Bank(string[] paths = null, float[] times = null, float[] values = null, Vector3? scale = null)
        => new(paths ?? new[] { "" }, new[] { scale ?? Vector3.one }, times ?? new[] { 0f, 1f },
            values ?? new[] { 0, 0, 0, 0, 0, 0, 1f, 0, 1, 0, Turned.x, Turned.y, Turned.z, Turned.w });
    /// <summary>
    /// Where Packaged reads from: Obruchnik.combatposes in the directory of the assembly that holds
    /// the bank type.
    /// </summary>
    static string Packaged => Path.Combine(Path.GetDirectoryName(typeof(ObruchnikCombatPoseBank).Assembly.Location), "Obruchnik.combatposes");

    static void Gzip(string path, byte[] bytes)
    {
        // The using declarations dispose the GZipStream before the file, so the gzip trailer is
        // written before the file closes.
        using var file = File.Create(path); using var zip = new GZipStream(file, CompressionLevel.Optimal); zip.Write(bytes);
    }
    static byte[] Gunzip(string path)
    {
        using var file = File.OpenRead(path); using var zip = new GZipStream(file, CompressionMode.Decompress); using var copy = new MemoryStream();
        zip.CopyTo(copy); return copy.ToArray();
    }

    [Fact]
    public void SavedBankLoadsAndSamplesBetweenFrames()
    {
        using var scene = new Scene();
        var path = Path.GetTempFileName();
        try
        {
            Bank().Save(path);
            var bank = ObruchnikCombatPoseBank.Load(path);
            var root = scene.Make("Root").transform;
            var bones = bank.Bind(root);
            Assert.Same(root, bones[0]);
            // Sampling at .25 between times 0 and 1 gives a quarter of each step: y 0.25, and a
            // quarter of the 90° turn, which is 22.5°.
            bank.Sample(bones, .25f);
            Assert.True((root.localPosition - new Vector3(0, .25f, 0)).magnitude < 1e-5f, root.localPosition.ToString());
            Assert.True(Quaternion.Angle(root.localRotation, Quaternion.Euler(0, 22.5f, 0)) < .01f);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void BrokenFilesAreRefused()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
            Assert.Throws<InvalidDataException>(() => ObruchnikCombatPoseBank.Load(path));
            Bank().Save(path); var bytes = Gunzip(path);
            // Flipping one bit of the first decompressed byte and recompressing leaves a readable
            // gzip stream, so this refusal comes from the bank's check of its content.
            bytes[0] ^= 1; Gzip(path, bytes);
            Assert.Throws<InvalidDataException>(() => ObruchnikCombatPoseBank.Load(path));
            // Restoring the bit and appending one byte shows that trailing bytes are refused too.
            bytes[0] ^= 1; Array.Resize(ref bytes, bytes.Length + 1); Gzip(path, bytes);
            Assert.Throws<InvalidDataException>(() => ObruchnikCombatPoseBank.Load(path));
            // A missing file gives FileNotFoundException, not InvalidDataException. The
            // File.Delete in finally does not throw on the absent file.
            File.Delete(path);
            Assert.Throws<FileNotFoundException>(() => ObruchnikCombatPoseBank.Load(path));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void InvalidDataIsRefusedOnConstruction()
    {
        // Matching a word of the message pins which check refused each case, not only that one
        // did.
        static void Refused(string why, Func<object> make) => Assert.Contains(why, Assert.Throws<InvalidDataException>(make).Message);
        // A single frame is refused even though its seven values fit one bone by one frame; the
        // next case refuses a first time of .1.
        Refused("dimensions", () => Bank(times: new[] { 0f }, values: new float[] { 0, 0, 0, 0, 0, 0, 1 }));
        Refused("dimensions", () => Bank(times: new[] { .1f, 1f }));
        Refused("time", () => Bank(times: new[] { 0f, 0f }));
        Refused("path invalid", () => Bank(paths: new[] { "Body/../Bone" }));
        // 28 values fit 2 frames by 2 bones, so only the duplicated path is wrong here.
        Refused("duplicated", () => new ObruchnikCombatPoseBank(new[] { "A", "A" }, new[] { Vector3.one, Vector3.one }, new[] { 0f, 1f }, new float[28]));
        Refused("scale", () => Bank(scale: new Vector3(1, 0, 1)));
        Refused("value", () => Bank(values: new[] { 0, 0, 0, 0, 0, 0, 1f, float.NaN, 1, 0, 0, 0, 0, 1 }));
        Refused("quaternion", () => Bank(values: new[] { 0, 0, 0, 0, 0, 0, 1f, 0, 1, 0, 0, 0, 0, 2 }));
    }

    // Other tests read Packaged only behind the plug-in's content check, which never passes here.
    [Fact]
    public void PackagedBankIsLoadedOnceAndFailuresAreNotKept()
    {
        var path = Packaged;
        try
        {
            File.Delete(path);
            // A failed load is not kept: with no file, then a broken file, then a valid one,
            // Packaged throws, throws again, then loads.
            Assert.Throws<FileNotFoundException>(() => ObruchnikCombatPoseBank.Packaged);
            File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4 });
            Assert.Throws<InvalidDataException>(() => ObruchnikCombatPoseBank.Packaged);
            Bank().Save(path);
            var bank = ObruchnikCombatPoseBank.Packaged;
            Assert.Equal(1, bank.Bones);
            File.Delete(path);
            // The file is gone, yet the same instance comes back, so a successful load is kept for
            // every later read.
            Assert.Same(bank, ObruchnikCombatPoseBank.Packaged);
        }
        finally { File.Delete(path); }
    }
}
