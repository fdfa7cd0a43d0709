// Stand-in for the host game's player types (global namespace), as far as the plug-in calls them.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerVisionTarget PlayerVisionTarget;
    public RoomVolumeCheck RoomVolumeCheck;
    public bool deadSet, isDisabled, isCrouching;
    public Collider playerCollider;
    public PlayerAvatarCollision playerAvatarCollision;
    public PlayerTumble tumble;
    private void Awake() { if (!instance) instance = this; }
    // The death RPC marks the avatar dead; the enemy index names the killer (negative: none).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex, PhotonMessageInfo _info) => deadSet = true;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    // Hurt by another (an enemy): at zero health the avatar dies by that enemy's index.
    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByPlayer)
    {
        if (health <= 0) return;
        health -= damage;
        if (health <= 0 && TryGetComponent(out PlayerAvatar avatar)) avatar.PlayerDeathRPC(enemyIndex, new PhotonMessageInfo(PhotonNetwork.LocalPlayer));
    }
}

public class PlayerVisionTarget : MonoBehaviour { public Transform VisionTransform; }
public class PlayerAvatarCollision : MonoBehaviour { public CapsuleCollider Collider; }

public class PlayerTumble : MonoBehaviour
{
    public Collider[] colliders;
    public HurtCollider hurtCollider;
    public bool isTumbling;
    public PhysGrabObject physGrabObject;
    public float tumbleOverrideTimer, overrideEnemyHurtTimer;
    public void TumbleRequest(bool isTumbling, bool playerInput) => this.isTumbling = isTumbling;
    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = time;
    public void OverrideEnemyHurt(float time) => overrideEnemyHurtTimer = time;
    public void TumbleStunTime(float time) { }
    public void TumbleForce(Vector3 force) { if (physGrabObject && physGrabObject.TryGetComponent(out Rigidbody body)) body.AddForce(force, ForceMode.Impulse); }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public Collider col;
    public bool Crouching;
    private void Awake() => instance = this;
}
