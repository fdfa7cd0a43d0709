/*
 * Walks the rig forward 1 cm per tick toward a tread 0.2 m above the floor, planning and
 * presenting the capsule gait each tick. It checks that foot 3 swings, plants once and lands on
 * the tread.
 */
using UnityEngine;
using Xunit;

namespace Obruchnik.Tests;

// A stair step planned and presented by the capsule gait, through the locomotion's own planning entry points.
public class StairGaitTests
{
    [Fact]
    public void CapsuleGaitSwingsAFrontFootUpOntoTheTread()
    {
        using var scene = new Scene();
        void Box(string name, Vector3 centre) { var box = scene.Add<BoxCollider>(name); box.gameObject.layer = 18; box.transform.position = centre; box.size = new Vector3(6, 1, 6); }
        Box("Floor", new Vector3(0, -.45f, -2.4f)); // top at 0.05, up to z 0.6
        Box("Tread", new Vector3(0, -.25f, 3.6f)); // top at 0.25 beyond it
        var rig = new Rig(scene); var loco = rig.Locomotion; var foot = rig.Walker.feet;
        loco.InitializeAuthored();
        int plants = -1;
        // The loop runs until foot 3's plant serial moves past the value recorded when the foot
        // was first seen swinging, or until 120 ticks (1.2 m) pass. plants stays -1 until that
        // swing.
        for (int tick = 0; tick < 120 && (plants < 0 || loco.PlantSerial(3) == plants); tick++)
        {
            Frames.Tick();
            rig.Root.transform.position += Vector3.forward * .01f;
            loco.SurveyTraversal(Vector3.forward, .02f);
            loco.PlanCapsuleGait(.02f, 1f, false, Vector3.forward);
            Assert.True(loco.Present(), $"tick {tick}: {loco.LastFailure}");
            Assert.True(loco.CapsuleGait && loco.TerrainMode, $"tick {tick}");
            if (plants < 0 && loco.CapsuleFootInFlight && foot[3].swing) plants = loco.PlantSerial(3);
        }
        Assert.True(plants >= 0, "the front foot never swung");
        Assert.Equal(plants + 1, loco.PlantSerial(3));
        Assert.False(foot[3].swing);
        // The foot landed past the floor's edge at z 0.6 and within 1 cm of the tread top.
        Assert.True(foot[3].position.z > .6f && Mathf.Abs(foot[3].position.y - .25f) < .01f, foot[3].position.ToString());
        Assert.True(loco.OnSteps);
    }
}
