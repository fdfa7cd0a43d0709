// Stand-in for the host game's grab and impact types (global namespace), as far as the plug-in calls them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public bool dead;
    public float massOriginal = 1;
    public Vector3 centerPoint;
    // Both grab paths add the grabber to playerGrabbing once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStarted(PhysGrabber player) { if (player && !playerGrabbing.Contains(player)) playerGrabbing.Add(player); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        var view = PhotonView.Find(photonViewID);
        if (view && view.TryGetComponent(out PhysGrabber player) && !playerGrabbing.Contains(player)) playerGrabbing.Add(player);
    }
    public void OverrideMass(float value, float time) { }
}

public class PhysGrabber : MonoBehaviour { public PlayerAvatar playerAvatar; }
public class PhysGrabObjectCollider : MonoBehaviour { }
public class NotValuableObject : MonoBehaviour { }

public class PhysGrabHinge : MonoBehaviour
{
    public bool closed = true, dead;
    public void DestroyHinge() => dead = true;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isNotValuable;
    public UnityEvent onImpactHeavy = new();
    // Every object here carries no valuable, so it starts as "not valuable".
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => isNotValuable = true;
}

public class GrabForce : ScriptableObject { public float amount; }
