// Stand-in for the networking library's main entry point (Photon.Pun.PhotonNetwork) and its small
// companions: RpcTarget, PunRPC, PhotonMessageInfo, MonoBehaviourPun, MonoBehaviourPunCallbacks.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    /// <summary>Who sent an RPC, handed to an RPC method whose last parameter has this type.</summary>
    public struct PhotonMessageInfo
    {
        public Player Sender;
        public PhotonView photonView;
        public double SentServerTime;

        public PhotonMessageInfo(Player sender, PhotonView view)
        {
            Sender = sender;
            photonView = view;
            SentServerTime = PhotonNetwork.Time;
        }
    }

    /// <summary>
    /// The room the local client is in. Single player is an offline room with the local player
    /// (actor 1, master); PhotonHost.Join puts the client in a relay room shared with others.
    /// </summary>
    public static class PhotonNetwork
    {
        private static readonly List<object> Targets = new List<object>();
        internal static Room Room;
        internal static Player Local = new Player(1, "Player");

        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();

        static PhotonNetwork()
        {
            EnterOffline();
        }

        /// <summary>Puts the local player (actor 1, master) alone in an offline room, keeping its nickname and properties.</summary>
        internal static void EnterOffline()
        {
            Local.ActorNumber = 1;
            Room = new Room("offline room", true) { MasterClientId = 1 };
            Room.Players[1] = Local;
        }

        public static bool OfflineMode
        {
            get { return Room != null && Room.IsOffline; }
            set
            {
                if (value)
                {
                    PhotonHost.Offline(NickName);
                }
                else if (OfflineMode)
                {
                    Room = null;
                }
            }
        }

        public static bool IsConnected => Room != null;
        public static bool InRoom => Room != null;
        public static Room CurrentRoom => Room;
        public static Player LocalPlayer => Local;
        public static bool IsMasterClient => Room != null && Room.MasterClientId == Local.ActorNumber;
        public static Player MasterClient => Room?.GetPlayer(Room.MasterClientId);
        public static Player[] PlayerList => Room != null ? Room.Sorted() : new Player[0];
        public static Player[] PlayerListOthers => PlayerList.Where(p => p != Local).ToArray();
        public static double Time => UnityEngine.Time.time;
        public static int ServerTimestamp => (int)(UnityEngine.Time.time * 1000f);

        public static string NickName
        {
            get { return Local.NickName; }
            set { Local.NickName = value; }
        }

        public static void AddCallbackTarget(object target)
        {
            if (target != null && !Targets.Contains(target))
            {
                Targets.Add(target);
            }
        }

        public static void RemoveCallbackTarget(object target)
        {
            Targets.Remove(target);
        }

        /// <summary>
        /// Sends an event to the chosen receivers: a receiver group, or TargetActors when set. The
        /// local client gets it at once when it is among them; the others through the relay.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (Room == null)
            {
                return false;
            }
            var o = raiseEventOptions ?? RaiseEventOptions.Default;
            byte[] content = Wire.Encode(eventContent);
            if (PhotonHost.Online)
            {
                var body = new byte[content.Length + 1];
                body[0] = eventCode;
                Buffer.BlockCopy(content, 0, body, 1, content.Length);
                PhotonHost.Send(PhotonHost.KindEvent, o.Receivers, o.TargetActors, body);
            }
            if (Includes(o.Receivers, o.TargetActors, Local.ActorNumber))
            {
                DeliverEvent(new EventData { Code = eventCode, CustomData = Wire.Decode(content), Sender = Local.ActorNumber });
            }
            return true;
        }

        internal static bool Includes(ReceiverGroup group, int[] targetActors, int actor)
        {
            if (targetActors != null)
            {
                return Array.IndexOf(targetActors, actor) >= 0;
            }
            return group == ReceiverGroup.All || group == ReceiverGroup.MasterClient && Room != null && Room.MasterClientId == actor;
        }

        internal static void DeliverEvent(EventData e)
        {
            Guard(() => NetworkingClient.Raise(e));
            foreach (var t in Callbacks<IOnEventCallback>())
            {
                Guard(() => t.OnEvent(e));
            }
        }

        internal static T[] Callbacks<T>()
        {
            return Targets.OfType<T>().ToArray();
        }

        /// <summary>Runs a receiver so that its failure is logged and does not stop the delivery of later messages.</summary>
        internal static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[net] receiver failed: " + ex);
            }
        }
    }

    /// <summary>A behaviour with quick access to the PhotonView on its GameObject.</summary>
    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView _view;

        public PhotonView photonView
        {
            get
            {
                if (_view == null)
                {
                    _view = GetComponent<PhotonView>();
                }
                return _view;
            }
        }
    }

    /// <summary>A behaviour that receives the room callbacks while enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks
    {
        public virtual void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
        }

        public virtual void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
        }

        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
