/*
 * Sorts part names by ordinal match into those that count for a lowering contact and the arm parts
 * live in each thrust phase.
 */
namespace Obruchnik.Runtime;

using System;

public static class ObruchnikCombatPartDomain
{
    /// <summary>
    /// The body entry matches by prefix, the three face parts exactly; null gives false.
    /// </summary>
    public static bool LoweringBody(string name) => name != null && (
        name.StartsWith("TerrainSkin.B01_Body_LoweringFrame", StringComparison.Ordinal)
        || name == "TerrainSkin.B50_Face_Neck"
        || name == "TerrainSkin.B51_Face_Head"
        || name == "TerrainSkin.B52_Face_Jaw");

    /// <summary>
    /// Only the slider on the side of the current thrust counts; other phases give false.
    /// </summary>
    public static bool MainSpike(string name, CombatPhase phase) =>
        phase == CombatPhase.ThrustLeft
            && name == "TerrainSkin.B38_Arm_FrontLeft_Slider"
        || phase == CombatPhase.ThrustRight
            && name == "TerrainSkin.B39_Arm_FrontRight_Slider";

    /// <summary>
    /// Adds the pitch, middle and distal parts of that same side.
    /// </summary>
    public static bool ActiveArm(string name, CombatPhase phase) =>
        MainSpike(name, phase)
        || phase == CombatPhase.ThrustLeft
            && (name == "TerrainSkin.B22_Arm_FrontLeft_Pitch"
                || name == "TerrainSkin.B26_Arm_FrontLeft_Middle"
                || name == "TerrainSkin.B34_Arm_FrontLeft_Distal")
        || phase == CombatPhase.ThrustRight
            && (name == "TerrainSkin.B23_Arm_FrontRight_Pitch"
                || name == "TerrainSkin.B27_Arm_FrontRight_Middle"
                || name == "TerrainSkin.B35_Arm_FrontRight_Distal");
}
