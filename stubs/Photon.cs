// Stand-in for Photon PUN, offline and single player: this client is the master client and in no room.
// An RPC meant for this client runs its [PunRPC] method on the view's own object; Others reach nobody.
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new();
        static int lastViewID;
        int viewID;
        public int ViewID { get => viewID; set { views.Remove(viewID); views[viewID = value] = this; } }
        // A view gets a fresh id unless it already holds one of its own (a copy's id is the original's).
        private void Awake() { if (viewID == 0 || Find(viewID) != this) ViewID = ++lastViewID; }
        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var view) && view ? view : null;
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target != RpcTarget.Others && target != RpcTarget.OthersBuffered) RunLocal(methodName, parameters);
        }
        public void RPC(string methodName, Player targetPlayer, params object[] parameters)
        {
            if (targetPlayer == PhotonNetwork.LocalPlayer) RunLocal(methodName, parameters);
        }
        public void RefreshRpcMonoBehaviourCache() { }
        // Calls the named [PunRPC] method on each behaviour of this object, adding the message info
        // as last argument where the method declares it.
        void RunLocal(string methodName, object[] parameters)
        {
            parameters ??= [];
            var info = new PhotonMessageInfo(PhotonNetwork.LocalPlayer);
            foreach (var behaviour in GetComponents<MonoBehaviour>())
                foreach (var method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                    var declared = method.GetParameters();
                    object[] arguments = declared.Length == parameters.Length + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo) ? [.. parameters, info] : parameters;
                    if (arguments.Length == declared.Length) method.Invoke(behaviour, arguments);
                }
        }
    }
    public class PhotonTransformView : MonoBehaviour { }
    public readonly struct PhotonMessageInfo
    {
        public readonly Player Sender;
        public PhotonMessageInfo(Player sender) => Sender = sender;
    }
    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnEnable() { }
        public virtual void OnDisable() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
    }
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }
    public static class PhotonNetwork
    {
        public static bool IsMasterClient => true;
        public static bool InRoom => false;
        public static Room CurrentRoom => null;
        public static Player LocalPlayer { get; } = new(1);
        public static Player MasterClient => LocalPlayer;
        public static Player[] PlayerListOthers => [];
        // Server time follows the engine's unscaled clock.
        public static double Time => UnityEngine.Time.unscaledTimeAsDouble;
        public static int GetPing() => 0;
    }
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }
}
namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public bool IsInactive { get; }
        public Player(int actorNumber) => ActorNumber = actorNumber;
    }
    public class Room { public Dictionary<int, Player> Players { get; } = new(); }
}
namespace ExitGames.Client.Photon { public class Hashtable : System.Collections.Generic.Dictionary<object, object> { } }
