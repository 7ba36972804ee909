// Stand-in for the networking library's room model (Photon.Realtime): players, the room, event
// options and the client object whose EventReceived the plug-in hooks.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace Photon.Realtime
{
    /// <summary>A player in the current room.</summary>
    public class Player
    {
        public int ActorNumber { get; internal set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public bool IsLocal
        {
            get { return this == PhotonNetwork.LocalPlayer; }
        }

        public bool IsMasterClient
        {
            get { return PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber; }
        }

        internal Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        /// <summary>
        /// Merges the given properties into this player's (a null value removes the key). Only the
        /// local player's properties can be set; they apply at once and go to the other clients.
        /// </summary>
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            if (propertiesToSet == null || !IsLocal)
            {
                return false;
            }
            byte[] blob = Wire.Encode(propertiesToSet);   // refuses content that cannot be sent, before any change
            Merge(propertiesToSet);
            PhotonHost.PublishProperties(this, propertiesToSet, blob);
            return true;
        }

        internal void Merge(Hashtable changes)
        {
            foreach (var kv in changes)
            {
                if (kv.Value == null)
                {
                    CustomProperties.Remove(kv.Key);
                }
                else
                {
                    CustomProperties[kv.Key] = kv.Value;
                }
            }
        }

        public override string ToString()
        {
            return "#" + ActorNumber + " '" + NickName + "'";
        }
    }

    /// <summary>The room the local player is in (an offline room in single player).</summary>
    public class Room
    {
        public string Name { get; internal set; }
        public bool IsOffline { get; internal set; }
        public int MasterClientId { get; internal set; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();

        public int PlayerCount
        {
            get { return Players.Count; }
        }

        internal Room(string name, bool offline)
        {
            Name = name;
            IsOffline = offline;
        }

        public Player GetPlayer(int id)
        {
            return Players.TryGetValue(id, out Player p) ? p : null;
        }

        internal Player[] Sorted()
        {
            return Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        }

        public override string ToString()
        {
            return "Room '" + Name + "' (" + PlayerCount + " players, master #" + MasterClientId + ")";
        }
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2
    }

    /// <summary>Who receives a raised event: a receiver group, or the listed actors when TargetActors is set.</summary>
    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    /// <summary>Receives raised events; register with PhotonNetwork.AddCallbackTarget.</summary>
    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    /// <summary>Room callbacks; register with PhotonNetwork.AddCallbackTarget.</summary>
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    /// <summary>The client object; the plug-in hooks its EventReceived.</summary>
    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public string NickName
        {
            get { return PhotonNetwork.NickName; }
        }

        internal void Raise(EventData e)
        {
            EventReceived?.Invoke(e);
        }
    }
}
