/*
 * Maps single-player to id 1, and multiplayer to a positive view id or else 0.
 */
namespace Obruchnik.Runtime;

public static class ObruchnikTargetIdentity
{
    public static int MindId(bool multiplayer, int nativeViewId)
    {
        if (!multiplayer) return 1;
        return nativeViewId > 0 ? nativeViewId : 0;
    }
}
