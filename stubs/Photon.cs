// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one client's view of the
// network. Offline (the default) is OfflineMode, in a room, master; a room can also be joined as its master or
// as a client led by another actor. RPC runs [PunRPC] methods on this client for targets that include it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ExitGames.Client.Photon
{
    public sealed class Hashtable : Dictionary<object, object> { }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public bool IsMasterClient => Pun.PhotonNetwork.CurrentRoom?.MasterClientId == ActorNumber;
    }

    public sealed class Room
    {
        public string Name { get; set; }
        public int MasterClientId { get; set; }
        public ExitGames.Client.Photon.Hashtable CustomProperties { get; } = new ExitGames.Client.Photon.Hashtable();
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Room(string name) { Name = name; }

        /// <summary>Merges the given keys into the room's properties.</summary>
        public bool SetCustomProperties(ExitGames.Client.Photon.Hashtable propertiesToSet)
        {
            // Keys merge into the local copy at once and the call always returns true; in PUN an
            // online room sends them to the server and the local properties change only when the
            // server's update comes back.
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            return true;
        }
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, AllViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Realtime.Player Sender;
        public PhotonMessageInfo(Realtime.Player sender) { Sender = sender; }
    }

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; private set; } = true;
        public static bool InRoom { get; private set; } = true;
        public static Realtime.Room CurrentRoom { get; } = new Realtime.Room("offline room") { MasterClientId = 1 };
        public static Realtime.Player LocalPlayer { get; private set; } = Join(1);
        public static bool IsMasterClient => LocalPlayer.IsMasterClient;

        private static Realtime.Player Join(int actor)
        {
            var player = new Realtime.Player(actor, "Actor" + actor);
            CurrentRoom.Players[actor] = player;
            return player;
        }

        /// <summary>
        /// "offline", "master" (an online room, this client its master) or "client" (led by actor 1). The room
        /// holds actors 1..actors and keeps its properties.
        /// </summary>
        public static void SetMode(string mode, int actors)
        {
            OfflineMode = mode == "offline";
            InRoom = true;
            CurrentRoom.Name = OfflineMode ? "offline room" : "online room";
            CurrentRoom.MasterClientId = 1;
            CurrentRoom.Players.Clear();
            for (int actor = 1; actor <= Math.Max(actors, 2); actor++) Join(actor);
            LocalPlayer = CurrentRoom.Players[mode == "client" ? 2 : 1];
        }

        /// <summary>The actor leaves the room.</summary>
        public static void Leave(int actor) => CurrentRoom.Players.Remove(actor);
    }

    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        public int OwnerActorNr = 1;
        public int ControllerActorNr => OwnerActorNr;
        public Realtime.Player Owner => PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out var owner) ? owner : null;
        public bool IsMine => PhotonNetwork.OfflineMode || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;

        public void RefreshRpcMonoBehaviourCache() { }

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // Nothing reaches other clients: Others only skips this client, and AllViaServer runs
            // here at once like All, whereas PUN runs it locally only once the server relays it
            // back.
            bool here = target != RpcTarget.Others;
            if (!PhotonNetwork.OfflineMode)
                Console.WriteLine("[Photon] RPC " + methodName + "(" + string.Join(", ", parameters.Select(Show)) + ") to " + target + (here ? "" : " (not run on this client)"));
            if (!here) return;
            foreach (UnityEngine.MonoBehaviour behaviour in GetComponents())
                foreach (MethodInfo method in behaviour.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (method.Name != methodName || !method.IsDefined(typeof(PunRPC))) continue;
                    ParameterInfo[] declared = method.GetParameters();
                    object[] args = declared.Length > 0 && declared[declared.Length - 1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(new PhotonMessageInfo(PhotonNetwork.LocalPlayer)).ToArray()
                        : parameters;
                    method.Invoke(behaviour, args);
                }
        }

        private UnityEngine.MonoBehaviour[] GetComponents() => gameObject.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true)
            .Where(b => b.gameObject == gameObject).ToArray();

        private static string Show(object value) => value is int[] ids ? "[" + string.Join(",", ids) + "]" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }
}
