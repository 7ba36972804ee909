/*
 * Exchanges pet pose and speech between co-op clients over Photon raw events. Tick hooks the event
 * handler, logs a sync summary, and about twelve times a second sends an unreliable state event
 * for each pet with a local owner and a brain. Say sends one reliable speech event. OnEvent counts
 * events per sending actor in Peers, finds the pet whose owner's photon view belongs to that
 * actor, and applies the state or plays the speech on it.
 */
using System.Collections.Generic;
using System.Text;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PetCompanion;

// Pet state and speech between co-op clients, using Photon's raw event
// transport. Each client sends the state of the pets it owns at a fixed
// rate, and nothing at all when nobody else is in the room.
internal static class PetNet
{
    /// <summary>
    /// OnEvent ignores every code except these two, so sender and receiver must use the same
    /// values.
    /// </summary>
    private const byte StateCode = 183;
    private const byte SpeechCode = 184;
    /// <summary>
    /// 1/12 s, about 0.083 s between state sends.
    /// </summary>
    private const float Interval = 1f / 12f;

    private static bool _hooked;
    private static int _sentStates;
    private static int _sentSpeech;
    /// <summary>
    /// Starts at 0, so the first Tick that finds others in the room sends at once.
    /// </summary>
    private static float _sendAt;

    internal static bool Others => PhotonNetwork.InRoom
        && PhotonNetwork.CurrentRoom != null
        && PhotonNetwork.CurrentRoom.PlayerCount > 1;

    // Periodic sync summary in the log: what was sent, and what was heard
    // from each other player.
    private static float _reportAt = 25f;
    private static void Report()
    {
        if (Time.unscaledTime < _reportAt) return;
        // The first report waits for 25 s of unscaled time, and later ones come every 20 s. The
        // time moves on before the Others check, so a solo client also pushes its next report 20 s
        // out.
        _reportAt = Time.unscaledTime + 20f;
        if (!Others) return;
        var s = new StringBuilder("Pet sync: host mod=" + Plugin.HostHasMod
            + ", sent pose/speech=" + _sentStates + "/" + _sentSpeech);
        foreach (var p in PhotonNetwork.PlayerListOthers)
        {
            // A player counts as modded when their custom properties hold "pet.ver". A modded
            // player with no Peers entry is reported as "heard nothing".
            bool mod = p.CustomProperties != null && p.CustomProperties.ContainsKey("pet.ver");
            Peers.TryGetValue(p.ActorNumber, out var peer);
            s.Append("; ").Append(p.NickName).Append("#").Append(p.ActorNumber)
                .Append(mod ? " mod" : " no-mod");
            if (mod) s.Append(peer == null
                ? " heard nothing"
                : " pose " + peer.States + " speech " + peer.Speech
                  + " last " + (Time.unscaledTime - peer.LastAt).ToString("0.0") + "s ago, no pet found " + peer.Missed + "x");
        }
        Plugin.Log.LogInfo(s.ToString());
    }

    internal static void Hook()
    {
        // Tick calls this every frame until the networking client exists. _hooked is set last, so
        // the handler, CarryNet and PetTalk are each hooked once.
        if (_hooked || PhotonNetwork.NetworkingClient == null) return;
        PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        CarryNet.Hook();
        PetTalk.Hook();
        _hooked = true;
    }

    internal static void Tick()
    {
        Hook();
        Report();
        if (!Others) return;
        if (Time.unscaledTime < _sendAt) return;
        _sendAt = Time.unscaledTime + Interval;
        foreach (var p in Plugin.AllPets)
        {
            if (p == null || p.Owner == null || !p.Owner.isLocal || p.Brain == null) continue;
            var st = p.NetCapture();
            // OnEvent reads this layout back by index: actor, floats, flags, mood, speed.
            var data = new object[]
            {
                PhotonNetwork.LocalPlayer.ActorNumber, st.Floats, st.Flags, st.Mood, st.Speed
            };
            PhotonNetwork.RaiseEvent(StateCode, data,
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                SendOptions.SendUnreliable);
            _sentStates++;
        }
    }

    internal static void Say(PlayerAvatar owner, string text, string lang, PetVoice.Dyn? dyn = null)
    {
        if (owner == null || !owner.isLocal || !Others || string.IsNullOrWhiteSpace(text)) return;
        // A null lang goes out as "". A dyn adds three floats for six elements, and the receiver
        // uses them only when all three arrive as floats.
        object[] data = dyn == null
            ? new object[] { PhotonNetwork.LocalPlayer.ActorNumber, text, lang ?? "" }
            : new object[] { PhotonNetwork.LocalPlayer.ActorNumber, text, lang ?? "",
                dyn.Value.Volume, dyn.Value.Speed, dyn.Value.Pitch };
        PhotonNetwork.RaiseEvent(SpeechCode, data,
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
        _sentSpeech++;
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code != StateCode && e.Code != SpeechCode) return;
        try
        {
            // Payloads with fewer than three elements or without an int actor are dropped.
            // Counting happens before the pet lookup, so Report shows events heard even when no
            // pet matched (Missed).
            if (!(e.CustomData is object[] d) || d.Length < 3 || d[0] is not int actor) return;
            if (!Peers.TryGetValue(actor, out var peer))
                Peers[actor] = peer = new Peer();
            peer.LastAt = Time.unscaledTime;
            if (e.Code == SpeechCode) peer.Speech++;
            else peer.States++;
            var pet = Find(actor);
            if (pet == null) { peer.Missed++; return; }
            if (e.Code == SpeechCode)
            {
                PetVoice.Dyn? dyn = null;
                if (d.Length >= 6 && d[3] is float v && d[4] is float sp && d[5] is float pi)
                    dyn = new PetVoice.Dyn { Volume = v, Speed = sp, Pitch = pi };
                pet.SayRemote(d[1] as string, d[2] as string, dyn);
            }
            else
            {
                // Any state field of the wrong type or a short payload drops the event silently.
                if (d.Length < 5 || d[1] is not float[] fl || d[2] is not int fg
                    || d[3] is not int md || d[4] is not int sd) return;
                pet.NetApply(new PetState
                {
                    Floats = fl,
                    Flags = fg,
                    Mood = md,
                    Speed = sd
                });
            }
        }
        catch (System.Exception ex)
        {
            // Only the message is logged, and the event is dropped.
            Plugin.Log.LogWarning("Pet sync: " + ex.Message);
        }
    }

    private sealed class Peer
    {
        internal int States;
        internal int Speech;
        internal float LastAt;
        internal int Missed;
    }

    private static readonly Dictionary<int, Peer> Peers = new();

    private static PetFollower Find(int actor)
    {
        foreach (var p in Plugin.AllPets)
        {
            // Only pets of remote owners are candidates, and the first match wins.
            if (p == null || p.Owner == null || p.Owner.isLocal || p.Owner.photonView == null) continue;
            if (p.Owner.photonView.OwnerActorNr == actor) return p;
        }
        return null;
    }
}
