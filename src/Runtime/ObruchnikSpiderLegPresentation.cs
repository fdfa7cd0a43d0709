/*
 * Attaches a leg retarget to a skinned mesh and reapplies it every LateUpdate. A skin without the
 * expected leg bones gets no component.
 */
using UnityEngine;

namespace Obruchnik.Runtime;

// Runs after Animator/legacy animation evaluation at the mesh source.
[DefaultExecutionOrder(1000)]
public sealed class ObruchnikSpiderLegPresentation : MonoBehaviour
{
    private ObruchnikSpiderLegRetarget retarget;

    public static void Attach(SkinnedMeshRenderer skin)
    {
        var retarget = ObruchnikSpiderLegRetarget.Bind(skin);
        if (retarget != null) skin.gameObject.AddComponent<ObruchnikSpiderLegPresentation>().retarget = retarget;
    }
    private void LateUpdate() => retarget?.Apply();

    /// <summary>
    /// Reapplies first, so the seams reflect the current pose.
    /// </summary>
    public Vector2 SampleSeams()
    {
        retarget.Apply();
        return retarget.MeasureSeams();
    }
}
