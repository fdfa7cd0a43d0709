using Obruchnik.Technical;

namespace Obruchnik.Content;

/// <summary>
/// Physical pose states as the network frame carries them, one byte each.
/// </summary>
public static class NativePhysicalMode
{
    // The movement capsule is active only while the pose is Ready.
    public const byte Movement = (byte)PhysicalPoseState.Ready;
}
