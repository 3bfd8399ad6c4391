// Stand-in for Photon PUN and Realtime (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one local client in one room, properties applied at once, RPCs run locally. No network.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    /// <summary>Photon's table answers null for a missing key.</summary>
    public sealed class Hashtable : Dictionary<object, object>
    {
        public new object this[object key] { get => TryGetValue(key, out var value) ? value : null; set => base[key] = value; }
    }
}

namespace Photon.Realtime
{
    public sealed class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            // OnPlayerPropertiesUpdate fires before this returns, and a null value is stored as it
            // is rather than removing the key as PUN does.
            PhotonNetwork.Callbacks(c => c.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }
        public override string ToString() => $"#{ActorNumber} '{NickName}'";
    }

    public class Room
    {
        internal readonly SortedDictionary<int, Player> players = new SortedDictionary<int, Player>();
        internal int masterActor;
        public string Name { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();
        public Room(string name) => Name = name;
        public Player GetPlayer(int id) => players.TryGetValue(id, out var player) ? player : null;
        public bool SetCustomProperties(Hashtable propertiesToSet)
        {
            foreach (var pair in propertiesToSet) CustomProperties[pair.Key] = pair.Value;
            PhotonNetwork.Callbacks(c => c.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }
    }
}

namespace Photon.Pun
{
    using Player = Photon.Realtime.Player;
    using Room = Photon.Realtime.Room;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, AllViaServer }
    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }
    public struct PhotonMessageInfo { public Player Sender; }

    public static class PhotonNetwork
    {
        internal static readonly List<MonoBehaviourPunCallbacks> targets = new List<MonoBehaviourPunCallbacks>();
        public static Player LocalPlayer { get; private set; } = new Player(1, "Host", true);
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.masterActor);
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static Player[] PlayerList => CurrentRoom?.players.Values.ToArray() ?? Array.Empty<Player>();
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }

        /// <summary>The local client creates the room and joins it as its master.</summary>
        public static void CreateRoom(string roomName)
        {
            CurrentRoom = new Room(roomName) { masterActor = LocalPlayer.ActorNumber };
            CurrentRoom.players.Add(LocalPlayer.ActorNumber, LocalPlayer);
            // OnJoinedRoom runs before CreateRoom returns and OnCreatedRoom is never sent, whereas
            // in PUN creating a room is an asynchronous round trip to the server.
            Callbacks(c => c.OnJoinedRoom());
        }
        /// <summary>Another player joins; it carries properties only and runs no code here.</summary>
        public static Player AddRemotePlayer(string nickName, Hashtable properties)
        {
            var player = new Player(CurrentRoom.players.Keys.Max() + 1, nickName, false);
            foreach (var pair in properties) player.CustomProperties[pair.Key] = pair.Value;
            CurrentRoom.players.Add(player.ActorNumber, player);
            Callbacks(c => c.OnPlayerEnteredRoom(player));
            return player;
        }
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            CurrentRoom.masterActor = masterClientPlayer.ActorNumber;
            Callbacks(c => c.OnMasterClientSwitched(masterClientPlayer));
            return true;
        }
        internal static void Callbacks(Action<MonoBehaviourPunCallbacks> call)
        {
            foreach (var target in targets.ToArray())
            {
                try { call(target); } catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public Player Owner { get; set; }
        public bool IsMine => Owner == null || Owner.IsLocal;
        /// <summary>
        /// Empty: Run below looks methods up by reflection on every call rather than through a
        /// cache.
        /// </summary>
        public void RefreshRpcMonoBehaviourCache() { }
        /// <summary>
        /// The target is ignored, so Others and MasterClient also run the method on this client,
        /// where PUN never runs an Others call on the sender.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters) => Run(methodName, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) { if (targetPlayer.IsLocal) Run(methodName, parameters); }
        private void Run(string methodName, object[] parameters)
        {
            foreach (var behaviour in gameObject.GetComponents<MonoBehaviour>())
                for (var type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
                    foreach (var method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                 .Where(m => m.Name == methodName && m.IsDefined(typeof(PunRPC))))
                    {
                        var arguments = method.GetParameters().Length == parameters.Length + 1
                            ? parameters.Append(new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer }).ToArray() : parameters;
                        method.Invoke(behaviour, arguments);
                    }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun
    {
        public virtual void OnEnable() => PhotonNetwork.targets.Add(this);
        public virtual void OnDisable() => PhotonNetwork.targets.Remove(this);
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
