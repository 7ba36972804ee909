// Stand-in for the networking service's room server: one room on 127.0.0.1 that gives each client
// an actor number, keeps the player list, their custom properties and the master client (the lowest
// actor number present), and passes events, RPCs and host messages on to the chosen receivers with
// the sender's actor number. Frames: 4-byte little-endian length + payload (type byte first).
//   dotnet run --project stubs/relay -- PORT [--exit-after SECONDS]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

internal static class Relay
{
    // Client -> relay.
    private const byte MsgHello = 1, MsgSend = 2, MsgProps = 3;
    // Relay -> client.
    private const byte MsgWelcome = 10, MsgJoined = 11, MsgLeft = 12, MsgMaster = 13, MsgDeliver = 14, MsgPropsOf = 15, MsgReady = 16;
    // Receiver groups in a MsgSend.
    private const byte Others = 0, All = 1, MasterClient = 2;
    private const string RoomName = "relay room";

    private sealed class Client
    {
        public int Actor;
        public string Nick;
        public NetworkStream Stream;
        public readonly List<byte[]> Props = new List<byte[]>();   // property changes in order, replayed to newcomers
    }

    private static readonly object Gate = new object();
    private static readonly List<Client> Room = new List<Client>();
    private static int _nextActor = 1;
    private static int _master;

    private static int Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: relay PORT [--exit-after SECONDS]");
            return 2;
        }
        int at = Array.IndexOf(args, "--exit-after");
        if (at >= 0 && at + 1 < args.Length && double.TryParse(args[at + 1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double seconds))
        {
            new Timer(_ => { Log("exit after " + seconds + " s"); Environment.Exit(0); }, null, TimeSpan.FromSeconds(seconds), Timeout.InfiniteTimeSpan);
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Log("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
        while (true)
        {
            TcpClient tcp = listener.AcceptTcpClient();
            tcp.NoDelay = true;
            tcp.SendTimeout = 5000;
            new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
    }

    private static void Log(string line)
    {
        Console.WriteLine("[relay] " + line);
        Console.Out.Flush();
    }

    private static void Serve(TcpClient tcp)
    {
        var c = new Client { Stream = tcp.GetStream() };
        try
        {
            byte[] frame;
            while ((frame = Frames.Read(c.Stream)) != null)
            {
                var r = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
                lock (Gate)
                {
                    if (frame[0] == MsgHello && c.Actor == 0)
                    {
                        Enter(c, r.ReadString());
                    }
                    else if (frame[0] == MsgSend && c.Actor != 0)
                    {
                        Forward(c, r);
                    }
                    else if (frame[0] == MsgProps && c.Actor != 0)
                    {
                        byte[] blob = r.ReadBytes(r.ReadInt32());
                        c.Props.Add(blob);
                        foreach (Client o in Room.Where(o => o != c))
                        {
                            Send(o, MsgPropsOf, w => { w.Write(c.Actor); w.Write(blob.Length); w.Write(blob); });
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is ObjectDisposedException)
        {
        }
        lock (Gate)
        {
            if (Room.Remove(c))
            {
                Log("actor " + c.Actor + " (" + c.Nick + ") left");
                foreach (Client o in Room)
                {
                    Send(o, MsgLeft, w => w.Write(c.Actor));
                }
                UpdateMaster();
            }
        }
        tcp.Close();
    }

    private static void Enter(Client c, string nick)
    {
        c.Actor = _nextActor++;
        c.Nick = nick;
        Log("actor " + c.Actor + " (" + nick + ") joined");
        Send(c, MsgWelcome, w => { w.Write(c.Actor); w.Write(RoomName); });
        foreach (Client o in Room)
        {
            Send(c, MsgJoined, w => { w.Write(o.Actor); w.Write(o.Nick); });
            foreach (byte[] blob in o.Props)
            {
                Send(c, MsgPropsOf, w => { w.Write(o.Actor); w.Write(blob.Length); w.Write(blob); });
            }
            Send(o, MsgJoined, w => { w.Write(c.Actor); w.Write(c.Nick); });
        }
        Room.Add(c);
        UpdateMaster();
        Send(c, MsgMaster, w => w.Write(_master));
        Send(c, MsgReady, w => { });
    }

    /// <summary>The master is the lowest actor number present; everyone hears when it changes.</summary>
    private static void UpdateMaster()
    {
        int m = Room.Count > 0 ? Room.Min(o => o.Actor) : 0;
        if (m == _master)
        {
            return;
        }
        _master = m;
        Log("master is actor " + m);
        foreach (Client o in Room)
        {
            Send(o, MsgMaster, w => w.Write(m));
        }
    }

    /// <summary>A MsgSend: kind, receiver group, target actors (-1 = none), body; never back to the sender.</summary>
    private static void Forward(Client from, BinaryReader r)
    {
        byte kind = r.ReadByte();
        byte group = r.ReadByte();
        int n = r.ReadInt32();
        int[] targets = n < 0 ? null : Enumerable.Range(0, n).Select(_ => r.ReadInt32()).ToArray();
        byte[] body = r.ReadBytes(r.ReadInt32());
        foreach (Client o in Room)
        {
            bool wanted = targets != null ? targets.Contains(o.Actor)
                : group == Others || group == All || group == MasterClient && o.Actor == _master;
            if (o != from && wanted)
            {
                Send(o, MsgDeliver, w => { w.Write(from.Actor); w.Write(kind); w.Write(body.Length); w.Write(body); });
            }
        }
    }

    private static void Send(Client to, byte type, Action<BinaryWriter> fill)
    {
        byte[] frame = Frames.Build(type, fill);
        try
        {
            to.Stream.Write(frame, 0, frame.Length);
        }
        catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
        {
            to.Stream.Close();   // its reader ends and removes it from the room
        }
    }
}
