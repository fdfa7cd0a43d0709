/*
 * Checks the pure rules behind damage: which named parts hurt in which combat phase, and the
 * geometric and timing tests a standing strike or low attack must pass. ObruchnikCombatPartDomain
 * decides from a part name and a phase. ObruchnikStandingReach decides from precomputed distances
 * and heights, and clips a pair of time samples to the active part of a thrust.
 */
using Obruchnik.Runtime;
using Xunit;

namespace Obruchnik.Tests;

// Which parts may hurt in which phase, and where and when a standing strike may land.
public class CombatRulesTests
{
    /// <summary>
    /// Bone names of the front left and front right sliders, used as the main spike of each side.
    /// </summary>
    const string LeftSpike = "TerrainSkin.B38_Arm_FrontLeft_Slider", RightSpike = "TerrainSkin.B39_Arm_FrontRight_Slider";

    [Fact]
    public void OnlyTheThrustingSidesArmAndTheLoweringBodyAreWeapons()
    {
        Assert.True(ObruchnikCombatPartDomain.MainSpike(LeftSpike, CombatPhase.ThrustLeft));
        Assert.True(ObruchnikCombatPartDomain.MainSpike(RightSpike, CombatPhase.ThrustRight));
        // A spike counts only during its own side's thrust, and not at all while the body lowers.
        Assert.False(ObruchnikCombatPartDomain.MainSpike(LeftSpike, CombatPhase.ThrustRight) || ObruchnikCombatPartDomain.MainSpike(RightSpike, CombatPhase.ThrustLeft));
        Assert.False(ObruchnikCombatPartDomain.MainSpike(LeftSpike, CombatPhase.Lower));
        Assert.True(ObruchnikCombatPartDomain.ActiveArm(LeftSpike, CombatPhase.ThrustLeft));
        // The arm test also accepts the middle and distal segments of the thrusting side, but
        // nothing on the other side or during a retract.
        Assert.True(ObruchnikCombatPartDomain.ActiveArm("TerrainSkin.B26_Arm_FrontLeft_Middle", CombatPhase.ThrustLeft));
        Assert.True(ObruchnikCombatPartDomain.ActiveArm("TerrainSkin.B35_Arm_FrontRight_Distal", CombatPhase.ThrustRight));
        Assert.False(ObruchnikCombatPartDomain.ActiveArm("TerrainSkin.B26_Arm_FrontLeft_Middle", CombatPhase.ThrustRight));
        Assert.False(ObruchnikCombatPartDomain.ActiveArm("TerrainSkin.B23_Arm_FrontRight_Pitch", CombatPhase.RetractRight));
        Assert.True(ObruchnikCombatPartDomain.LoweringBody("TerrainSkin.B01_Body_LoweringFrame.003"));
        Assert.True(ObruchnikCombatPartDomain.LoweringBody("TerrainSkin.B52_Face_Jaw"));
        // The lowering body includes the lowering frame with a suffix and the jaw, but not the
        // plain body part. A null name is simply false.
        Assert.False(ObruchnikCombatPartDomain.LoweringBody("TerrainSkin.B01_Body") || ObruchnikCombatPartDomain.LoweringBody(null));
    }

    [Fact]
    public void StandingStrikeReachesAheadInRangeAndTheLowAttackUnderTheCanopy()
    {
        // Distance squared, distance along the heading, height of the feet.
        Assert.True(ObruchnikStandingReach.InFront(4, 2, 0));
        // With a squared distance of 4, the distance is 2. A distance ahead of 1.53 is a ratio of
        // 0.765 and passes, while 1.41 is a ratio of 0.705 and fails, so the cone's edge lies
        // between these two ratios.
        Assert.True(ObruchnikStandingReach.InFront(4, 1.53f, 2.2f));
        Assert.False(ObruchnikStandingReach.InFront(4, -2, 0));
        Assert.False(ObruchnikStandingReach.InFront(4, 1.41f, 0));
        // 0.36 is 0.6 m, too close, and 12.25 is 3.5 m, too far, even straight ahead.
        Assert.False(ObruchnikStandingReach.InFront(.36f, .6f, 0) || ObruchnikStandingReach.InFront(12.25f, 3.5f, 0));
        // Feet 2.2 m up pass, while 2.4 m up or 0.4 m down fail.
        Assert.False(ObruchnikStandingReach.InFront(4, 2, 2.4f) || ObruchnikStandingReach.InFront(4, 2, -.4f));
        // Under the canopy, 0.64 is 0.8 m and passes, while 0.81, which is 0.9 m, fails, as does
        // any foot height off the floor tested here.
        Assert.True(ObruchnikStandingReach.UnderCanopy(.64f, 0));
        Assert.False(ObruchnikStandingReach.UnderCanopy(.81f, 0) || ObruchnikStandingReach.UnderCanopy(.64f, .5f) || ObruchnikStandingReach.UnderCanopy(.64f, -.4f));
    }

    /// <summary>
    /// With the phase starting at 10 and lasting 0.2, the active window runs from 10 + 0.35 × 0.2 =
    /// 10.07 up to the phase end at 10.2.
    /// </summary>
    [Fact]
    public void ThrustContactCountsFrom35PercentToTheEndOfThePhase()
    {
        (bool, double, double) Slice(double previous, double current)
        { var ok = ObruchnikStandingReach.TryActiveSlice(10, .2, previous, current, out var start, out var end); return (ok, System.Math.Round(start, 6), System.Math.Round(end, 6)); }
        // The samples 10 to 10.02 lie wholly before 10.07.
        Assert.False(Slice(10, 10.02).Item1);
        // The samples 10.06 to 10.08 are clipped at the front to 10.07.
        Assert.Equal((true, 10.07, 10.08), Slice(10.06, 10.08));
        Assert.Equal((true, 10.1, 10.12), Slice(10.1, 10.12));
        // The samples 10.19 to 10.21 are clipped at the back to the phase end.
        Assert.Equal((true, 10.19, 10.2), Slice(10.19, 10.21));
        // A sample pair that begins exactly at the end of the phase gets no slice.
        Assert.False(Slice(10.2, 10.22).Item1);
        // A sample pair that starts before the phase, or does not move forward, has no slice.
        Assert.False(Slice(9.99, 10.1).Item1);
        Assert.False(Slice(10.1, 10.1).Item1);
    }
}
