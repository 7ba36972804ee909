// Stand-in for the networking library's connection to its room service: the host-facing switch
// between the offline room and a room shared through stubs/relay (TCP on 127.0.0.1), and the
// delivery of what arrives from the relay on the main thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    /// <summary>
    /// Driven by the host: Offline (the default) or Join a relay room, then Pump every frame.
    /// Frames are a 4-byte little-endian length and a payload starting with a message type byte.
    /// </summary>
    public static class PhotonHost
    {
        // Client -> relay.
        internal const byte MsgHello = 1, MsgSend = 2, MsgProps = 3;
        // Relay -> client.
        internal const byte MsgWelcome = 10, MsgJoined = 11, MsgLeft = 12, MsgMaster = 13, MsgDeliver = 14, MsgPropsOf = 15, MsgReady = 16;
        // What a MsgSend/MsgDeliver body holds.
        internal const byte KindEvent = 0, KindRpc = 1, KindHost = 2;

        private static TcpClient _tcp;
        private static NetworkStream _stream;
        private static readonly object WriteLock = new object();
        private static readonly ConcurrentQueue<byte[]> Inbox = new ConcurrentQueue<byte[]>();
        private static readonly byte[] Closed = new byte[0];

        /// <summary>A player other than the local one entered the room (also for those already there on Join).</summary>
        public static event Action<Player> PlayerJoined;
        /// <summary>A player other than the local one left the room (or the connection was lost).</summary>
        public static event Action<Player> PlayerLeft;
        /// <summary>Custom properties of a player changed (local: at once; remote: on Pump); the table holds the changes.</summary>
        public static event Action<Player, Hashtable> PropertiesChanged;
        /// <summary>A host message from another client: sender actor number, kind, payload.</summary>
        public static event Action<int, string, string> HostMessage;

        /// <summary>True while connected to a relay room.</summary>
        public static bool Online => _stream != null;

        /// <summary>Leaves any relay room and puts the local player alone in the offline room (actor 1, master).</summary>
        public static void Offline(string nickName)
        {
            Disconnect();
            PhotonNetwork.Local.NickName = nickName;
            PhotonNetwork.EnterOffline();
        }

        /// <summary>
        /// Connects to the relay, enters its room and takes the actor number it gives (the first
        /// to join is master). Players already there arrive through PlayerJoined before this
        /// returns; the local player's properties are sent to them. False (still offline) on failure.
        /// </summary>
        public static bool Join(string host, int port, string nickName)
        {
            Offline(nickName);
            try
            {
                _tcp = new TcpClient { NoDelay = true };
                if (!_tcp.ConnectAsync(host, port).Wait(5000))
                {
                    throw new IOException("no answer from " + host + ":" + port);
                }
                _stream = _tcp.GetStream();
                _stream.ReadTimeout = 5000;
                Write(MsgHello, w => w.Write(nickName ?? ""));
                byte[] frame;
                do
                {
                    frame = Frames.Read(_stream) ?? throw new IOException("relay closed the connection");
                    Handle(frame);
                }
                while (frame[0] != MsgReady);
                _stream.ReadTimeout = Timeout.Infinite;
                var reader = new Thread(() => ReadLoop(_stream)) { IsBackground = true, Name = "relay reader" };
                reader.Start();
                if (PhotonNetwork.Local.CustomProperties.Count > 0)
                {
                    byte[] blob = Wire.Encode(PhotonNetwork.Local.CustomProperties);
                    Write(MsgProps, w => { w.Write(blob.Length); w.Write(blob); });
                }
                foreach (var cb in PhotonNetwork.Callbacks<MonoBehaviourPunCallbacks>())
                {
                    PhotonNetwork.Guard(cb.OnJoinedRoom);
                }
                Debug.Log("[net] joined " + PhotonNetwork.CurrentRoom + " as " + PhotonNetwork.Local);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[net] join " + host + ":" + port + " failed: " + ex.GetBaseException().Message);
                DropRoom();
                return false;
            }
        }

        /// <summary>Delivers what arrived from the relay since the last call; call once a frame on the main thread.</summary>
        public static void Pump()
        {
            while (Inbox.TryDequeue(out byte[] frame))
            {
                if (frame == Closed)
                {
                    Debug.LogWarning("[net] connection to the relay lost");
                    DropRoom();
                    return;
                }
                Handle(frame);
            }
        }

        /// <summary>Sends a host game-sync message (e.g. the local avatar's position) to the other clients; nothing offline.</summary>
        public static void SendHost(string kind, string payload)
        {
            if (!Online)
            {
                return;
            }
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(kind ?? "");
                w.Write(payload ?? "");
                w.Flush();
                Send(KindHost, ReceiverGroup.Others, null, ms.ToArray());
            }
        }

        internal static void Send(byte kind, ReceiverGroup group, int[] targets, byte[] body)
        {
            Write(MsgSend, w =>
            {
                w.Write(kind);
                w.Write((byte)group);
                w.Write(targets != null ? targets.Length : -1);
                foreach (int t in targets ?? new int[0])
                {
                    w.Write(t);
                }
                w.Write(body.Length);
                w.Write(body);
            });
        }

        internal static byte[] RpcBody(int viewId, string method, byte[] args)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(viewId);
                w.Write(method);
                w.Write(args);
                w.Flush();
                return ms.ToArray();
            }
        }

        internal static void PublishProperties(Player player, Hashtable changes, byte[] blob)
        {
            if (Online)
            {
                Write(MsgProps, w => { w.Write(blob.Length); w.Write(blob); });
            }
            PropertiesUpdated(player, changes);
        }

        private static void PropertiesUpdated(Player player, Hashtable changes)
        {
            PhotonNetwork.Guard(() => PropertiesChanged?.Invoke(player, changes));
            foreach (var cb in PhotonNetwork.Callbacks<IInRoomCallbacks>())
            {
                PhotonNetwork.Guard(() => cb.OnPlayerPropertiesUpdate(player, changes));
            }
        }

        private static void Handle(byte[] frame)
        {
            var r = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
            Room room = PhotonNetwork.Room;
            Player local = PhotonNetwork.Local;
            switch (frame[0])
            {
                case MsgWelcome:
                {
                    int actor = r.ReadInt32();
                    string name = r.ReadString();
                    foreach (PhotonView v in PhotonView.All.Where(v => v != null && v.OwnerActorNr == local.ActorNumber))
                    {
                        v.OwnerActorNr = actor;   // the local player's views follow its new actor number
                    }
                    local.ActorNumber = actor;
                    PhotonNetwork.Room = new Room(name, false);
                    PhotonNetwork.Room.Players[actor] = local;
                    break;
                }
                case MsgJoined:
                {
                    int actor = r.ReadInt32();
                    string nick = r.ReadString();
                    if (actor == local.ActorNumber || room.Players.ContainsKey(actor))
                    {
                        break;
                    }
                    var p = new Player(actor, nick);
                    room.Players[actor] = p;
                    Debug.Log("[net] player joined: " + p);
                    PhotonNetwork.Guard(() => PlayerJoined?.Invoke(p));
                    foreach (var cb in PhotonNetwork.Callbacks<IInRoomCallbacks>())
                    {
                        PhotonNetwork.Guard(() => cb.OnPlayerEnteredRoom(p));
                    }
                    break;
                }
                case MsgLeft:
                {
                    Player p = room.GetPlayer(r.ReadInt32());
                    if (p != null && p != local)
                    {
                        Remove(room, p);
                    }
                    break;
                }
                case MsgMaster:
                {
                    int actor = r.ReadInt32();
                    if (room.MasterClientId == actor)
                    {
                        break;
                    }
                    room.MasterClientId = actor;
                    Player m = room.GetPlayer(actor);
                    Debug.Log("[net] master client: " + m);
                    foreach (var cb in PhotonNetwork.Callbacks<IInRoomCallbacks>())
                    {
                        PhotonNetwork.Guard(() => cb.OnMasterClientSwitched(m));
                    }
                    break;
                }
                case MsgPropsOf:
                {
                    Player p = room.GetPlayer(r.ReadInt32());
                    var changes = (Hashtable)Wire.Decode(r.ReadBytes(r.ReadInt32()));
                    if (p != null && p != local)
                    {
                        p.Merge(changes);
                        PropertiesUpdated(p, changes);
                    }
                    break;
                }
                case MsgDeliver:
                    Deliver(r.ReadInt32(), r.ReadByte(), r.ReadBytes(r.ReadInt32()));
                    break;
            }
        }

        private static void Deliver(int sender, byte kind, byte[] body)
        {
            var r = new BinaryReader(new MemoryStream(body));
            switch (kind)
            {
                case KindEvent:
                    PhotonNetwork.DeliverEvent(new EventData { Code = body[0], CustomData = Wire.Decode(body, 1, body.Length - 1), Sender = sender });
                    break;
                case KindRpc:
                {
                    int viewId = r.ReadInt32();
                    string method = r.ReadString();
                    var args = (object[])Wire.Read(r);
                    PhotonView v = PhotonView.Find(viewId);
                    if (v == null)
                    {
                        Debug.LogWarning("[net] RPC " + method + " for missing view " + viewId);
                        break;
                    }
                    v.InvokeRpc(method, args, PhotonNetwork.Room.GetPlayer(sender));
                    break;
                }
                case KindHost:
                {
                    string k = r.ReadString();
                    string payload = r.ReadString();
                    PhotonNetwork.Guard(() => HostMessage?.Invoke(sender, k, payload));
                    break;
                }
            }
        }

        private static void Remove(Room room, Player p)
        {
            room.Players.Remove(p.ActorNumber);
            Debug.Log("[net] player left: " + p);
            PhotonNetwork.Guard(() => PlayerLeft?.Invoke(p));
            foreach (var cb in PhotonNetwork.Callbacks<IInRoomCallbacks>())
            {
                PhotonNetwork.Guard(() => cb.OnPlayerLeftRoom(p));
            }
        }

        /// <summary>After a lost or failed connection: the others leave and the local player is back offline.</summary>
        private static void DropRoom()
        {
            Disconnect();
            Room room = PhotonNetwork.Room;
            foreach (Player p in room.Players.Values.Where(p => p != PhotonNetwork.Local).ToArray())
            {
                Remove(room, p);
            }
            int old = PhotonNetwork.Local.ActorNumber;
            foreach (PhotonView v in PhotonView.All.Where(v => v != null && v.OwnerActorNr == old))
            {
                v.OwnerActorNr = 1;
            }
            PhotonNetwork.EnterOffline();
        }

        private static void Disconnect()
        {
            lock (WriteLock)
            {
                _stream = null;
                _tcp?.Close();
                _tcp = null;
            }
            while (Inbox.TryDequeue(out _))
            {
            }
        }

        private static void Write(byte type, Action<BinaryWriter> fill)
        {
            byte[] frame = Frames.Build(type, fill);
            lock (WriteLock)
            {
                try
                {
                    _stream?.Write(frame, 0, frame.Length);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Inbox.Enqueue(Closed);
                }
            }
        }

        private static void ReadLoop(NetworkStream stream)
        {
            try
            {
                byte[] frame;
                while ((frame = Frames.Read(stream)) != null && ReferenceEquals(stream, _stream))
                {
                    Inbox.Enqueue(frame);
                }
            }
            catch (Exception)
            {
            }
            if (ReferenceEquals(stream, _stream))
            {
                Inbox.Enqueue(Closed);
            }
        }
    }
}
