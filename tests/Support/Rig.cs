/*
 * Builds a four-legged test creature. Legs fills a terrain rig with native-space nodes, chains
 * each node's local transform onto its parent's, and places one bone per bound node through
 * nativeToLocal. The constructor creates an inactive root, runs Legs, then adds the remaining
 * components, each wired to the ones added before it. It ends by filling a locomotion bank with
 * motions from Walk.
 */
using System;
using System.Collections.Generic;
using Obruchnik.Runtime;
using Obruchnik.Technical;
using UnityEngine;

namespace Obruchnik.Tests;

// A four-legged terrain rig on an inactive creature root, wired to the walker, physical state, adapter (fixture mode)
// and authored locomotion, with a level walk for every loop of its bank. Feet rest at y 0, hips at 1.
public sealed class Rig
{
    public readonly GameObject Root; public readonly ObruchnikTerrainRig Terrain; public readonly ObruchnikTerrainWalker Walker;
    public readonly ObruchnikAuthoredLocomotion Locomotion;
    /// <summary>
    /// Hip positions in Unity space (y up). The sign of x marks the side, which Legs uses to mirror
    /// the left legs.
    /// </summary>
    internal static readonly Vector3[] Hips = { new(.45f, 1f, -.6f), new(-.45f, 1f, -.6f), new(-.45f, 1f, .6f), new(.45f, 1f, .6f) };
    /// <summary>
    /// Swaps into native space, where z is up, so (x, y, z) becomes (x, -z, y). For example, hip
    /// (.45, 1, -.6) becomes (.45, .6, 1).
    /// </summary>
    static Vector3 Native(Vector3 unity) => new(unity.x, -unity.z, unity.y);

    // Four legs of three links (hip, upper, middle, lower, foot, ankle with the link ends the solver writes to) in
    // rig order, padded with unbound nodes up to `nodes`; one bone under `parent` per leg node, at its
    // forward-kinematic rest pose, and each sole frame level at rest.
    internal static Transform[] Legs(Scene scene, ObruchnikTerrainRig rig, Transform parent, int padTo = 0)
    {
        // Rotating -90° about x maps (x, y, z) to (x, z, -y), which undoes Native: (.45, .6, 1)
        // returns to (.45, 1, -.6).
        rig.nativeToLocal = Matrix4x4.Rotate(Quaternion.Euler(-90, 0, 0));
        var nodes = new List<ObruchnikTerrainRig.Node> { new() { name = "Root", parent = -1 } };
        var legs = new ObruchnikTerrainRig.Leg[4]; float d = Mathf.Deg2Rad;
        for (int l = 0; l < 4; l++)
        {
            // The hip index is taken before adding, so hip+1 through hip+7 address this leg's
            // other seven nodes. Leg 0 starts at 1, after Root at 0.
            int hip = nodes.Count;
            // Hips with negative x are turned π about z so the left legs mirror the right ones.
            nodes.Add(new() { name = $"Leg{l}.Hip", parent = 0, position = Native(Hips[l]), euler = new Vector3(0, 0, Hips[l].x < 0 ? Mathf.PI : 0) });
            nodes.Add(new() { name = $"Leg{l}.Upper", parent = hip, euler = new Vector3(0, 30 * d, 0) });
            nodes.Add(new() { name = $"Leg{l}.UpperEnd", parent = hip + 1, position = new Vector3(rig.lengths.x, -.055f, 0) });
            nodes.Add(new() { name = $"Leg{l}.Middle", parent = hip + 2, euler = new Vector3(0, 30 * d, 0) });
            nodes.Add(new() { name = $"Leg{l}.MiddleEnd", parent = hip + 3, position = new Vector3(rig.lengths.y, .055f, 0) });
            nodes.Add(new() { name = $"Leg{l}.Lower", parent = hip + 4, euler = new Vector3(0, 120 * d, 0) });
            nodes.Add(new() { name = $"Leg{l}.Foot", parent = hip + 5, position = new Vector3(rig.lengths.z, 0, 0), euler = new Vector3(0, -180 * d, 0) });
            nodes.Add(new() { name = $"Leg{l}.Ankle", parent = hip + 6 });
            // The UpperEnd and MiddleEnd nodes (hip+2, hip+4) get no leg field. Rest places the
            // foot under the hip at ground height.
            legs[l] = new ObruchnikTerrainRig.Leg { hip = hip, upper = hip + 1, middle = hip + 3, lower = hip + 5, foot = hip + 6, ankle = hip + 7, armPitch = -1,
                hipLocal = Hips[l], hipRestUnity = Hips[l], rest = new Vector3(Hips[l].x, 0, Hips[l].z), boneScale = Vector3.one, soleBasis = Quaternion.identity,
                soleOffsets = new[] { new Vector3(-.04f, 0, -.04f), new Vector3(.04f, 0, -.04f), new Vector3(-.04f, 0, .04f), new Vector3(.04f, 0, .04f) } };
        }
        // Root plus 4 × 8 leg nodes gives 33. Padding nodes past this count get no bone or
        // binding.
        int bound = nodes.Count;
        while (nodes.Count < padTo) nodes.Add(new() { name = "Spine" + nodes.Count, parent = 0, position = new Vector3(0, 0, 1.2f) });
        rig.nodes = nodes.ToArray();
        var world = new Matrix4x4[bound]; var bindings = new ObruchnikTerrainRig.Binding[bound]; var bones = new Transform[bound];
        for (int n = 0; n < bound; n++)
        {
            var node = rig.nodes[n];
            // Node eulers are in radians and are applied in z, y, x order.
            var rotation = Quaternion.AngleAxis(node.euler.z * Mathf.Rad2Deg, Vector3.forward) * Quaternion.AngleAxis(node.euler.y * Mathf.Rad2Deg, Vector3.up) * Quaternion.AngleAxis(node.euler.x * Mathf.Rad2Deg, Vector3.right);
            var local = Matrix4x4.TRS(node.position, rotation, Vector3.one);
            // Every parent is added before its children, so world[parent] is already filled in.
            world[n] = node.parent < 0 ? local : world[node.parent] * local;
            // All bones hang directly under `parent`, so each gets the node's full world matrix
            // converted to local space, not a parent-relative one.
            var bone = bones[n] = scene.Make(node.name, parent).transform; var m = rig.nativeToLocal * world[n];
            bone.localPosition = m.GetColumn(3); bone.localRotation = m.rotation;
            bindings[n] = new ObruchnikTerrainRig.Binding { node = n, bone = bone, offset = Matrix4x4.identity };
        }
        // The foot's rest rotation multiplied by this offset gives identity, so the sole frame is
        // level at rest.
        for (int l = 0; l < 4; l++) legs[l].footOffset = Matrix4x4.Rotate(Quaternion.Inverse((rig.nativeToLocal * world[legs[l].foot]).rotation));
        rig.bindings = bindings; rig.legs = legs;
        return bones;
    }

    public Rig(Scene scene)
    {
        // Unity holds Awake and OnEnable on an inactive object until it is activated. This lets
        // every reference below be set first.
        Root = scene.Make("Obruchnik"); Root.SetActive(false);
        var rig = Terrain = Root.AddComponent<ObruchnikTerrainRig>();
        Legs(scene, rig, Root.transform);
        var physical = Root.AddComponent<ObruchnikPhysicalRig>(); physical.source = rig;
        var guard = Root.AddComponent<ObruchnikTerrainSkinGuard>(); guard.skin = new MeshCollider[0];
        Walker = Root.AddComponent<ObruchnikTerrainWalker>(); Walker.rig = rig; Walker.guard = guard;
        var poses = Root.AddComponent<ObruchnikPhysicalState>(); poses.rig = physical; poses.walker = Walker; poses.body = Root.AddComponent<Rigidbody>();
        var bridge = Root.AddComponent<ObruchnikGameAdapter>(); bridge.fixtureMode = true; bridge.poses = poses;
        // The `true` argument lets Activator use the bank's non-public constructor.
        var bank = (ObruchnikLocomotionBank)Activator.CreateInstance(typeof(ObruchnikLocomotionBank), true);
        // Every loop gets the same level walk, and there is one turn.
        bank.walk = Walk("walk"); bank.chase = Walk("chase"); bank.walkStart = Walk("walkStart"); bank.chaseStart = Walk("chaseStart"); bank.turns = new[] { Walk("turnLeft") };
        Locomotion = Root.AddComponent<ObruchnikAuthoredLocomotion>(); Locomotion.bridge = bridge; Locomotion.bank = bank;
    }

    // Half a metre per second over one second; the contact masks lift each foot in turn.
    internal static ObruchnikLocomotionBank.Motion Walk(string name)
    {
        var feet = new Vector3[20];
        // Five keys of four feet, indexed f * 4 + l. Each foot sits at its hip's z, with x widened
        // by 1.4 (for example, .45 becomes .63).
        for (int f = 0; f < 5; f++) for (int l = 0; l < 4; l++) feet[f * 4 + l] = new Vector3(Hips[l].x * 1.4f, 0, Hips[l].z);
        // Distances equal speed × time (.25 s gives .125 m), and cycleDistance equals speed ×
        // duration. Read as four-bit masks, 14, 11, 13 and 7 each clear a single bit: bits 0, 2, 1
        // and 3 in turn.
        return new() { name = name, clip = new AnimationClip(), duration = 1f, speed = .5f, cycleDistance = .5f, loop = true, times = new[] { 0f, .25f, .5f, .75f, 1f },
            distances = new[] { 0f, .125f, .25f, .375f, .5f }, yaws = new float[5], contacts = new[] { 14, 11, 13, 7, 14 }, feet = feet };
    }
}
