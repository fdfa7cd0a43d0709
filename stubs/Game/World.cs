// Stand-in for the host game's directors, level, rooms, audio and helper functions (global
// namespace), as far as the plug-in calls them. Single player: this client has authority.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

public static class SemiFunc
{
    public static bool IsMasterClientOrSingleplayer() => !GameManager.Multiplayer() || PhotonNetwork.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    // Enemies are numbered by their parent's place in the director's spawned list.
    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance && enemy ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.GetComponentInParent<EnemyParent>()) : -1;
    public static Enemy EnemyGetFromIndex(int index)
    {
        var spawned = EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned : null;
        return spawned != null && index >= 0 && index < spawned.Count && spawned[index] ? spawned[index].GetComponentInChildren<Enemy>(true) : null;
    }
    // Places the enemy on a level point; without one it stays where it is.
    public static bool EnemySpawn(Enemy enemy)
    {
        var point = Object.FindObjectsOfType<LevelPoint>().FirstOrDefault();
        if (point) enemy.transform.position = point.transform.position;
        return true;
    }
    // Only the Default layer (0) obstructs vision here.
    public static LayerMask LayerMaskGetVisionObstruct() => 1;
    // The velocity change that moves a body to the target within one fixed step, capped at maxSpeed.
    public static Vector3 PhysFollowPosition(Vector3 currentPosition, Vector3 targetPosition, Vector3 currentVelocity, float maxSpeed)
        => Vector3.ClampMagnitude((targetPosition - currentPosition) / Time.fixedDeltaTime, maxSpeed) - currentVelocity;
    // The angular velocity change that turns a body to the target within one fixed step, capped at maxSpeed.
    public static Vector3 PhysFollowRotation(Transform transform, Quaternion targetRotation, Rigidbody rigidbody, float maxSpeed)
    {
        (targetRotation * Quaternion.Inverse(transform.rotation)).ToAngleAxis(out float angle, out Vector3 axis);
        if (angle > 180) angle -= 360;
        if (float.IsInfinity(axis.x) || float.IsNaN(axis.x)) return -rigidbody.angularVelocity;
        return Vector3.ClampMagnitude(axis * (angle * Mathf.Deg2Rad / Time.fixedDeltaTime), maxSpeed) - rigidbody.angularVelocity;
    }
}

public class GameManager : MonoBehaviour { public static bool Multiplayer() => false; }

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main }
    public static GameDirector instance;
    public gameState currentState;
    private void Awake() => instance = this;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;
    private void Awake() => instance = this;
}
public class Level : ScriptableObject { }

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    private void Awake() => Instance = this;
}
public class LevelPoint : MonoBehaviour { public RoomVolume Room; public bool Truck, ModuleConnect; }
public class RoomVolume : MonoBehaviour { public Module Module; public MapModule MapModule; public bool Truck; }
public class RoomVolumeCheck : MonoBehaviour { public List<RoomVolume> CurrentRooms = new(); }
public class Module : MonoBehaviour { }
public class MapModule : MonoBehaviour { }
public class DirtFinderMapDoor : MonoBehaviour { }
public class ShopKeycardDoor : MonoBehaviour
{
    public static ShopKeycardDoor instance;
    public PhysGrabObject hingedPhysGrabObject;
    private void Awake() => instance = this;
}

public class AudioManager : MonoBehaviour
{
    public enum AudioType { }
    public static AudioManager instance;
    public GameObject AudioPersistent;
    private void Awake() => instance = this;
}

public class Sound
{
    public AudioManager.AudioType Type;
    public AudioSource Source;
    public AudioClip[] Sounds;
    public float Volume = 1, VolumeRandom, Pitch = 1, PitchRandom, SpatialBlend, Doppler, FalloffMultiplier = 1;
    // Plays one of its clips on its source at the given position.
    public AudioSource Play(Vector3 position)
    {
        if (!Source || Sounds == null || Sounds.Length == 0) return null;
        Source.clip = Sounds[Random.Range(0, Sounds.Length)];
        Source.volume = Volume; Source.pitch = Pitch; Source.spatialBlend = SpatialBlend;
        Source.transform.position = position;
        Source.Play();
        return Source;
    }
}
