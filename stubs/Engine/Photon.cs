// Stand-in for Photon PUN 2 and Photon Realtime: offline mode and an in-process cloud whose only peer is this client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public bool IsMasterClient => Pun.PhotonNetwork.CurrentRoom != null && Pun.PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
    }

    public class Room
    {
        internal readonly List<Player> players = new List<Player>();
        public string Name { get; internal set; }
        public int MasterClientId { get; internal set; }
        public byte PlayerCount => (byte)players.Count;
        public byte MaxPlayers { get; set; } = 4;
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public Dictionary<int, Player> Players => players.ToDictionary(p => p.ActorNumber);
    }

    public class TrafficStats
    {
        public int TotalPacketBytes { get; internal set; }
        public int TotalPacketCount { get; internal set; }
    }

    /// <summary>The connection: counts what the client sends; with one peer every command is answered at once.</summary>
    public class LoadBalancingPeer
    {
        private bool stats;
        public int QueuedOutgoingCommands => 0;
        public int RoundTripTime { get; internal set; } = 30;
        public int RoundTripTimeVariance { get; internal set; } = 2;
        public int ResentReliableCommands { get; internal set; }
        public TrafficStats TrafficStatsOutgoing { get; private set; }
        public TrafficStats TrafficStatsIncoming { get; private set; }
        public bool TrafficStatsEnabled
        {
            get => stats;
            set
            {
                stats = value;
                if (value && TrafficStatsOutgoing == null)
                {
                    TrafficStatsOutgoing = new TrafficStats();
                    TrafficStatsIncoming = new TrafficStats();
                }
            }
        }
        internal void Sent(int bytes)
        {
            if (!stats)
                return;
            TrafficStatsOutgoing.TotalPacketBytes += bytes;
            TrafficStatsOutgoing.TotalPacketCount++;
            TrafficStatsIncoming.TotalPacketBytes += 12;
            TrafficStatsIncoming.TotalPacketCount++;
        }
    }

    public class LoadBalancingClient
    {
        public LoadBalancingPeer LoadBalancingPeer { get; } = new LoadBalancingPeer();
        public string CloudRegion { get; internal set; }
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public class PhotonMessageInfo
    {
        public Realtime.Player Sender;
        public PhotonView photonView;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviourPun { }

    public class PhotonView : MonoBehaviour
    {
        private static int nextViewId = 1000;
        public int ViewID { get; set; }
        /// <summary>
        /// Every view reports the local player as owner and controller, whereas PUN takes the owner
        /// from the actor that created the view or took it over.
        /// </summary>
        public Realtime.Player Owner => PhotonNetwork.LocalPlayer;
        public int OwnerActorNr => Owner.ActorNumber;
        public int ControllerActorNr => Owner.ActorNumber;
        /// <summary>False for a view another client owns.</summary>
        public bool IsMine { get; set; } = true;
        private void Awake()
        {
            ViewID = ++nextViewId;
            PhotonNetwork.views[ViewID] = this;
        }

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.RPC(this, methodName, target, false, parameters);
    }

    /// <summary>Offline, or connected to the stand-in cloud: regions with their pings, rooms that hold only this client.</summary>
    public static class PhotonNetwork
    {
        internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        private static readonly Dictionary<string, int> regionPings = new Dictionary<string, int> { { "eu", 38 }, { "us", 95 }, { "asia", 210 }, { "sa", 180 } };
        private static bool offline;
        private static int nextRoom;

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static Realtime.Player LocalPlayer { get; } = new Realtime.Player { ActorNumber = 1, NickName = "Player" };
        public static Room CurrentRoom { get; private set; }
        public static bool IsConnected { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static string CloudRegion => NetworkingClient.CloudRegion;
        public static int SendRate { get; set; } = 30;
        public static int SerializationRate { get; set; } = 10;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static Realtime.Player[] PlayerList => CurrentRoom?.players.ToArray() ?? new Realtime.Player[0];
        /// <summary>Raised after the client joined or left a room (the game's callbacks listen here).</summary>
        public static event Action<bool> RoomChanged;

        public static bool OfflineMode
        {
            get => offline;
            set
            {
                if (offline == value)
                    return;
                if (InRoom)
                    LeaveRoom();
                offline = value;
                IsConnected = value;
            }
        }

        public static bool ConnectToRegion(string region)
        {
            if (!regionPings.ContainsKey(region))
                return false;
            NetworkingClient.CloudRegion = region;
            NetworkingClient.LoadBalancingPeer.RoundTripTime = regionPings[region];
            IsConnected = true;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ConnectToBestCloudServer() => ConnectToRegion(regionPings.OrderBy(r => r.Value).First().Key);
        /// <summary>
        /// Connecting completes at once and synchronously here, whereas PUN only starts an
        /// asynchronous connection and reports the outcome through callbacks.
        /// </summary>
        public static bool ConnectUsingSettings() => ConnectToBestCloudServer();
        public static void Disconnect()
        {
            if (InRoom)
                LeaveRoom();
            IsConnected = offline;
            NetworkingClient.CloudRegion = null;
        }
        public static int GetPing() => offline ? 0 : NetworkingClient.LoadBalancingPeer.RoundTripTime;

        /// <summary>
        /// This always creates a fresh room. PUN instead fails with OnJoinRandomFailed when no open
        /// room is available.
        /// </summary>
        public static bool JoinRandomRoom() => CreateRoom(null);
        public static bool JoinOrCreateRoom(string name) => CreateRoom(name);
        public static bool CreateRoom(string name)
        {
            if (!IsConnected || InRoom)
                return false;
            CurrentRoom = new Room { Name = name ?? (offline ? "offline room" : "room-" + ++nextRoom), MasterClientId = LocalPlayer.ActorNumber };
            CurrentRoom.players.Add(LocalPlayer);
            RoomChanged?.Invoke(true);
            return true;
        }
        public static bool LeaveRoom()
        {
            if (!InRoom)
                return false;
            CurrentRoom = null;
            RoomChanged?.Invoke(false);
            return true;
        }

        public static PhotonView GetPhotonView(int viewID) => views.TryGetValue(viewID, out var v) && v != null ? v : null;

        /// <summary>
        /// The group and data arguments are ignored, and nothing checks whether the client is in a
        /// room, unlike PUN.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject prefab = PrefabPool.Get(prefabName);
            return prefab == null ? null : UnityEngine.Object.Instantiate(prefab, position, rotation);
        }

        /// <summary>Only the owner (or the master client) may remove a networked object; anyone else gets PUN's error.</summary>
        public static void Destroy(GameObject go)
        {
            PhotonView view = go.GetComponent<PhotonView>();
            if (view != null && !view.IsMine && !IsMasterClient)
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + view);
            else
                UnityEngine.Object.Destroy(go);
        }

        // The target runs every [PunRPC] method of that name on the view's object; each call also travels the wire when online.
        internal static void RPC(PhotonView view, string methodName, RpcTarget target, bool encrypt, params object[] parameters) =>
            RPC(view, methodName, target, null, encrypt, parameters);

        internal static void RPC(PhotonView view, string methodName, RpcTarget target, Realtime.Player player, bool encrypt, params object[] parameters)
        {
            if (!offline && InRoom)
                NetworkingClient.LoadBalancingPeer.Sent(24 + methodName.Length + 8 * (parameters?.Length ?? 0));
            // Every other target runs the method locally at once, including the ViaServer ones
            // that PUN only runs after the server echoes them back.
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered)
                return;
            foreach (MonoBehaviour mb in view.GetComponents<MonoBehaviour>())
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (m.Name == methodName && m.IsDefined(typeof(PunRPC)))
                    {
                        object[] args = parameters ?? new object[0];
                        if (m.GetParameters().Length == args.Length + 1)
                            args = args.Concat(new object[] { new PhotonMessageInfo { Sender = LocalPlayer, photonView = view } }).ToArray();
                        m.Invoke(mb, args);
                    }
        }
    }

    /// <summary>Prefabs by name, as PUN's default pool finds them in Resources.</summary>
    public static class PrefabPool
    {
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        public static void Add(string name, GameObject prefab) => prefabs[name] = prefab;
        public static GameObject Get(string name) => prefabs.TryGetValue(name, out var p) ? p : null;
    }
}
