/*
 * Tests ObruchnikMotionGuard's swept check of skin colliders between two captured motion frames,
 * against a captured world frame or a static world index. Skin builds a small creature: a
 * rigidbody root with the terrain-skin guard, one small convex cube as its skin part and a second
 * cube as its protected volume. Each test captures a start frame, moves the part, captures an end
 * frame and asks the guard to check. On refusal LastFailure names the kind of hit, the part and
 * the collider; on success Contacts lists the players touched.
 */
using Obruchnik.Runtime;
using Obruchnik.Technical;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// The swept-motion check every authored pose and attack commit rests on.
public class MotionGuardTests
{
    /// <summary>
    /// Builds a cube of half-size `half` from eight corners, indexed by the bits of x, y and z (x
    /// is the highest bit, so index 4 is the first with x = +1). The twelve triangles cover the six
    /// faces, and the bounds are recalculated afterwards.
    /// </summary>
    static Mesh Cube(float half)
    {
        var mesh = new Mesh(); var v = new Vector3[8]; int k = 0;
        for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) v[k++] = new Vector3(x, y, z) * half;
        mesh.vertices = v; mesh.triangles = new[] { 0,1,2, 1,3,2, 4,6,5, 5,6,7, 0,4,1, 1,4,5, 2,3,6, 3,7,6, 0,2,4, 2,6,4, 1,5,3, 3,5,7 };
        mesh.RecalculateBounds(); return mesh;
    }

    // A creature with one skin part at (0,1,0) and its protected volume far below.
    sealed class Skin
    {
        public readonly ObruchnikTerrainSkinGuard Guard; public readonly Rigidbody Body; public readonly MeshCollider Part;
        /// <summary>
        /// Left at default, the protected volume sits at (0,-5,0), far below the part; passing a
        /// point moves it there.
        /// </summary>
        public Skin(Scene scene, string part, Vector3 volume = default)
        {
            var root = scene.Make("Creature");
            Body = root.AddComponent<Rigidbody>(); Guard = root.AddComponent<ObruchnikTerrainSkinGuard>();
            Part = Convex(scene, root.transform, part, new Vector3(0, 1, 0));
            Guard.skin = new[] { Part };
            Guard.protectedVolume = Convex(scene, root.transform, "Protected", volume == default ? new Vector3(0, -5, 0) : volume);
        }
        static MeshCollider Convex(Scene scene, Transform root, string name, Vector3 at)
        {
            // With half-size 0.1, each collider is a 0.2 m convex cube placed at `at` under the
            // root.
            var c = scene.Add<MeshCollider>(name, root); c.sharedMesh = Cube(.1f); c.convex = true; c.transform.position = at; return c;
        }
        public ObruchnikWorldFrame World() => ObruchnikWorldFrame.Capture(Guard, Body);
        // Captures, moves the part to `to`, captures, and checks against the world as it stands.
        public bool Move(ObruchnikMotionGuard guard, Vector3 to, CombatPhase phase)
        {
            var from = ObruchnikMotionFrame.Capture(Guard); Part.transform.position = to; var end = ObruchnikMotionFrame.Capture(Guard);
            var world = World();
            // The same world frame is passed as both world arguments.
            return guard.Check(from, end, world, world, phase);
        }
    }

    static CapsuleCollider Player(Scene scene)
    {
        // The capsule at x -1 lies across the path of a part moved from x 0 to x -2 at the same
        // height.
        var body = scene.Add<CapsuleCollider>("Player"); body.transform.position = new Vector3(-1, 1, 0); body.radius = .3f; body.height = 1.8f;
        body.gameObject.AddComponent<PlayerAvatar>().playerCollider = body;
        return body;
    }

    [Fact]
    public void PartSweptIntoWallIsRefusedAndClearMotionPasses()
    {
        using var scene = new Scene();
        // The 0.2 m thick wall at x 1 spans the part's straight path from x 0 to x 2.
        var wall = scene.Add<BoxCollider>("Wall"); wall.gameObject.layer = 18; wall.transform.position = new Vector3(1, 1, 0); wall.size = new Vector3(.2f, 2, 2);
        var skin = new Skin(scene, "X");
        using var guard = new ObruchnikMotionGuard(skin.Guard);
        // The refusal carries no contacts, and both WorldObstacle and the last sweep failure name
        // the wall.
        Assert.False(skin.Move(guard, new Vector3(2, 1, 0), CombatPhase.SafeReturn));
        Assert.Equal("world:X vs Wall:Contact", guard.LastFailure);
        Assert.Empty(guard.Contacts);
        Assert.Same(wall, guard.WorldObstacle);
        Assert.Same(wall, guard.LastSweepFailure.Value.Target);

        skin.Part.transform.position = new Vector3(0, 1, 0);
        // Moving sideways to z 2 at x 0 never reaches the wall's x, so the motion passes and the
        // failure is cleared.
        Assert.True(skin.Move(guard, new Vector3(0, 1, 2), CombatPhase.SafeReturn));
        Assert.Null(guard.LastFailure);
        // A world frame from an earlier frame no longer describes the world.
        var frame = ObruchnikMotionFrame.Capture(skin.Guard); var world = skin.World();
        // Advances the frame, so the world captured before it is refused as stale, even for a
        // motion that does not move.
        Frames.Tick();
        Assert.False(guard.Check(frame, frame, world, world, CombatPhase.SafeReturn));
        Assert.Equal("stale-world-frame", guard.LastFailure);
    }

    [Fact]
    public void PlayerTouchedByArmedPartIsContactAndOtherwiseObstacle()
    {
        using var scene = new Scene();
        var player = Player(scene);
        var skin = new Skin(scene, "TerrainSkin.B38_Arm_FrontLeft_Slider");
        using var guard = new ObruchnikMotionGuard(skin.Guard);
        // In ThrustLeft the arm-named part sweeps through the player and passes, reporting exactly
        // one contact.
        Assert.True(skin.Move(guard, new Vector3(-2, 1, 0), CombatPhase.ThrustLeft));
        var contact = Assert.Single(guard.Contacts);
        Assert.Same(skin.Part, contact.Source);
        Assert.Same(player, contact.PlayerBody);
        Assert.True(float.IsFinite(contact.Point.x) && float.IsFinite(contact.Point.y) && float.IsFinite(contact.Point.z));
        // The contact's fraction lies above zero and no further than 1.
        Assert.InRange(contact.Fraction, float.Epsilon, 1f);

        skin.Part.transform.position = new Vector3(0, 1, 0);
        // The same sweep in SafeReturn is refused as a player hit and leaves no contacts.
        Assert.False(skin.Move(guard, new Vector3(-2, 1, 0), CombatPhase.SafeReturn));
        Assert.Equal("player:TerrainSkin.B38_Arm_FrontLeft_Slider vs Player:Contact", guard.LastFailure);
        Assert.Empty(guard.Contacts);
    }

    [Fact]
    public void IndexedWorldFindsTheSameContactAndRefusesOnceItMoved()
    {
        using var scene = new Scene();
        var player = Player(scene);
        var skin = new Skin(scene, "TerrainSkin.B38_Arm_FrontLeft_Slider");
        using var guard = new ObruchnikMotionGuard(skin.Guard);
        var from = ObruchnikMotionFrame.Capture(skin.Guard); skin.Part.transform.position = new Vector3(-2, 1, 0);
        var to = ObruchnikMotionFrame.Capture(skin.Guard);
        // The index is built from a world frame captured before the check.
        var index = new ObruchnikStaticWorldIndex(skin.Guard, skin.Body, skin.World());
        Assert.True(guard.CheckIndexed(from, to, index, CombatPhase.ThrustLeft, 20000, null));
        Assert.Same(player, Assert.Single(guard.Contacts).PlayerBody);

        // Moving the player by 1 cm is enough for the index to be refused as describing a changed
        // world.
        player.transform.position += new Vector3(.01f, 0, 0);
        Assert.False(guard.CheckIndexed(from, to, index, CombatPhase.ThrustLeft, 20000, null));
        Assert.Equal("changed-world-shape", guard.LastFailure);
        Assert.Empty(guard.Contacts);
    }

    [Fact]
    public void PartOverlappingTheProtectedVolumeIsRefused()
    {
        using var scene = new Scene();
        // The volume's centre is 0.05 m above the part, closer than the cubes' 0.2 m size, so they
        // overlap.
        var skin = new Skin(scene, "X", volume: new Vector3(0, 1.05f, 0));
        using var guard = new ObruchnikMotionGuard(skin.Guard);
        // After the 0.05 m move they still overlap, and the protected volume is named in the
        // refusal.
        Assert.False(skin.Move(guard, new Vector3(0, 1, .05f), CombatPhase.SafeReturn));
        Assert.Equal("protected-volume:X:Contact", guard.LastFailure);
    }
}
