/*
 * Forwards collision enter and stay events to the navigation adapter, but only while it is
 * assigned, active and enabled.
 */
using UnityEngine;

namespace Obruchnik.Runtime;

public sealed class ObruchnikStepContactRelay : MonoBehaviour
{
    public ObruchnikNavigationAdapter navigation;

    private void OnCollisionEnter(Collision collision)
    {
        if (navigation && navigation.isActiveAndEnabled)
            navigation.ObserveTerrainCollision(collision);
    }
    private void OnCollisionStay(Collision collision)
    {
        if (navigation && navigation.isActiveAndEnabled)
            navigation.ObserveTerrainCollision(collision);
    }
}
