using Obruchnik.Runtime;
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// The exact sweep under every motion check: separation against turned boxes and capsules, and the contact point.
public class ContactSweepTests
{
    static MeshCollider Cube(Scene scene)
    {
        var mesh = new Mesh(); var v = new Vector3[8]; int k = 0;
        for (int x = -1; x <= 1; x += 2) for (int y = -1; y <= 1; y += 2) for (int z = -1; z <= 1; z += 2) v[k++] = new Vector3(x, y, z) * .5f;
        mesh.vertices = v; mesh.triangles = new[] { 0,1,2, 1,3,2, 4,6,5, 5,6,7, 0,4,1, 1,4,5, 2,3,6, 3,7,6, 0,2,4, 2,6,4, 1,5,3, 3,5,7 };
        mesh.RecalculateBounds();
        var cube = scene.Add<MeshCollider>("Cube"); cube.sharedMesh = mesh; cube.convex = true; return cube;
    }
    static ObruchnikRigidPose At(Vector3 position) => new(position, Quaternion.identity, Vector3.one);
    static ObruchnikSweepResult Sweep(MeshCollider source, Vector3 to, Collider target)
    {
        using var sweep = new ObruchnikContactSweep();
        var pose = ObruchnikRigidPose.Capture(target);
        return sweep.Sweep(source, At(Vector3.zero), At(to), target, pose, pose);
    }
    static T Target<T>(Scene scene, Vector3 at, float yaw) where T : Collider
    {
        var target = scene.Add<T>("Target"); target.transform.position = at; target.transform.rotation = Quaternion.Euler(0, yaw, 0); return target;
    }

    [Fact]
    public void TurnedTargetsWhoseBoundsOverlapAreSeparatedExactly()
    {
        using var scene = new Scene();
        var cube = Cube(scene);
        // The box's world bounds reach into the motion; its true face along the diagonal does not: one axis proves it, no query.
        var box = Target<BoxCollider>(scene, new Vector3(1.1f, 0, 1.1f), 45);
        var a = Sweep(cube, new Vector3(0, .1f, 0), box);
        Assert.Equal(ObruchnikSweepKind.Clear, a.Kind);
        Assert.Equal(0, a.Queries);
        box.enabled = false;
        // A long lying capsule turned past the cube's corner: separated along its axis after closest-point rounds.
        var capsule = Target<CapsuleCollider>(scene, new Vector3(1.808f, 0, -.313f), 45);
        capsule.direction = 0; capsule.radius = .2f; capsule.height = 4;
        var b = Sweep(cube, new Vector3(0, .1f, 0), capsule);
        Assert.Equal(ObruchnikSweepKind.Clear, b.Kind);
        Assert.True(b.Queries > 0);
    }

    [Fact]
    public void CapsuleOverlappingTheCubeIsContactAtTheSharedPoint()
    {
        using var scene = new Scene();
        var cube = Cube(scene);
        var capsule = Target<CapsuleCollider>(scene, new Vector3(.6f, 0, 0), 0); capsule.radius = .2f; capsule.height = 1;
        var c = Sweep(cube, Vector3.zero, capsule);
        Assert.Equal(ObruchnikSweepKind.Contact, c.Kind);
        Assert.Equal(.5f, c.Fraction);
        Assert.True((c.Point - new Vector3(.5f, 0, 0)).magnitude < 1e-4f, c.Point.ToString());
    }
}
