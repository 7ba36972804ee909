using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;
using Player = Photon.Realtime.Player;

namespace PetCompanion.Example
{
    // The game's part of the co-op sync: each other player in the room gets a non-local avatar owned by
    // their actor number, moved, hurt and killed by what their host sends ("pos" each frame it moves,
    // "hp" on change). The plug-in syncs its pets itself (events 183-186, player properties).
    public partial class Host
    {
        private readonly Dictionary<int, PlayerAvatar> _remote = new Dictionary<int, PlayerAvatar>();
        private string _sentPos, _sentHp;
        private bool _netOn;

        private void AddNetCommands()
        {
            // join HOST:PORT — leaves single player and enters the relay's room.
            _commands["join"] = a =>
            {
                string[] hp = a[0].Split(':');
                foreach (int actor in _remote.Keys.ToList()) RemoveAvatar(actor);
                if (!PhotonHost.Join(hp[0], int.Parse(hp[1], CultureInfo.InvariantCulture), PhotonNetwork.NickName))
                    return "join failed";
                // The local player's view takes its new actor number, as the game respawns it on joining.
                Player.photonView.ViewID = PhotonNetwork.LocalPlayer.ActorNumber * 1000 + 1;
                EnterRoom();
                Step(FrameTime);
                return "joined " + PhotonNetwork.CurrentRoom;
            };
            _commands["players"] = a => PlayersText();
        }

        /// <summary>
        /// In a room: puts the local player on its own spawn spot (by actor number, 3 m apart, so players and
        /// their pets don't stand in each other), creates the avatars of the players already there and
        /// follows joins and leaves from now on.
        /// </summary>
        private void EnterRoom()
        {
            if (PhotonHost.Online) Player.transform.position = new Vector3(3f * (PhotonNetwork.LocalPlayer.ActorNumber - 1), 0f, 0f);
            if (!_netOn)
            {
                _netOn = true;
                PhotonHost.PlayerJoined += OnPlayerJoined;
                PhotonHost.PlayerLeft += OnPlayerLeft;
                PhotonHost.HostMessage += OnHostMessage;
            }
            foreach (Player p in PhotonNetwork.PlayerListOthers) OnPlayerJoined(p);
        }

        private void StopNet()
        {
            if (!_netOn) return;
            _netOn = false;
            PhotonHost.PlayerJoined -= OnPlayerJoined;
            PhotonHost.PlayerLeft -= OnPlayerLeft;
            PhotonHost.HostMessage -= OnHostMessage;
            if (PhotonHost.Online) PhotonHost.Offline(PhotonNetwork.NickName);
        }

        private void OnPlayerJoined(Player p)
        {
            if (Player == null || _remote.TryGetValue(p.ActorNumber, out PlayerAvatar had) && had != null) return;
            _remote[p.ActorNumber] = GameHost.CreatePlayer(p.NickName, false, Vector3.zero, p.ActorNumber);
            _sentPos = _sentHp = null;   // the newcomer hears where the local player and the loose objects are
            _sentObj.Clear();
        }

        private void OnPlayerLeft(Player p) => RemoveAvatar(p.ActorNumber);

        private void RemoveAvatar(int actor)
        {
            if (!_remote.TryGetValue(actor, out PlayerAvatar a)) return;
            _remote.Remove(actor);
            if (a == null) return;
            if (a.playerDeathHead != null) Object.Destroy(a.playerDeathHead.gameObject);
            Object.Destroy(a.gameObject);
        }

        // Sends the local avatar's position and health when they changed.
        private void NetFrame()
        {
            if (!PhotonHost.Online || Player == null) return;
            Transform t = Player.transform;
            string pos = string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###} {3:0.#}",
                t.position.x, t.position.y, t.position.z, t.eulerAngles.y);
            if (pos != _sentPos) PhotonHost.SendHost("pos", _sentPos = pos);
            string hp = Player.playerHealth.health + " " + Player.playerHealth.maxHealth + " " + (Player.deadSet ? 1 : 0);
            if (hp != _sentHp) PhotonHost.SendHost("hp", _sentHp = hp);
            if (!PhotonNetwork.IsMasterClient) return;
            // The master moves the scene's loose objects; the others see them where the master has them.
            foreach (PhysGrabObject o in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
            {
                if (o.photonView == null || o.photonView.OwnerActorNr != 0) continue;
                Vector3 p = o.transform.position;
                int id = o.photonView.ViewID;
                if (_sentObj.TryGetValue(id, out Vector3 was) && (was - p).sqrMagnitude < 0.0001f) continue;
                _sentObj[id] = p;
                PhotonHost.SendHost("obj", string.Format(CultureInfo.InvariantCulture, "{0:0.###} {1:0.###} {2:0.###} {3}", p.x, p.y, p.z, id));
            }
        }

        private readonly Dictionary<int, Vector3> _sentObj = new Dictionary<int, Vector3>();

        private void OnHostMessage(int sender, string kind, string payload)
        {
            float[] v = payload.Split(' ').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            if (kind == "obj")
            {
                PhysGrabObject o = PhotonView.Find((int)v[3])?.GetComponent<PhysGrabObject>();
                if (o == null || o.rb == null || o.grabbed) return;
                o.rb.position = o.transform.position = new Vector3(v[0], v[1], v[2]);
                o.rb.linearVelocity = Vector3.zero;
                return;
            }
            if (!_remote.TryGetValue(sender, out PlayerAvatar a) || a == null) return;
            if (kind == "pos")
            {
                a.transform.SetPositionAndRotation(new Vector3(v[0], v[1], v[2]), Quaternion.Euler(0f, v[3], 0f));
            }
            else if (kind == "hp")
            {
                bool dead = v[2] != 0f;
                if (dead && !a.deadSet) a.PlayerDeath(-1);
                else if (!dead && a.deadSet) a.Revive();
                a.playerHealth.maxHealth = (int)v[1];
                a.playerHealth.health = (int)v[0];
            }
        }

        /// <summary>The room's players with their pet properties.</summary>
        private string PlayersText()
        {
            var sb = new StringBuilder();
            sb.AppendLine(PhotonNetwork.CurrentRoom + (PhotonHost.Online ? "" : " (offline)"));
            foreach (Player p in PhotonNetwork.PlayerList)
            {
                sb.Append(p).Append(p.IsLocal ? " local" : "").Append(p.IsMasterClient ? " master" : "");
                foreach (KeyValuePair<object, object> kv in p.CustomProperties.OrderBy(e => e.Key.ToString()))
                {
                    object val = kv.Value is IEnumerable e && !(kv.Value is string)
                        ? "[" + string.Join(",", e.Cast<object>()) + "]" : kv.Value;
                    sb.Append(' ').Append(kv.Key).Append('=').Append(val);
                }
                if (!p.IsLocal && _remote.TryGetValue(p.ActorNumber, out PlayerAvatar a) && a != null)
                    sb.Append(" avatar ").Append(Fmt(a.transform.position)).Append(" hp ").Append(a.playerHealth.health)
                        .Append(a.deadSet ? " dead" : "");
                sb.AppendLine();
            }
            return sb.ToString().TrimEnd('\n', '\r');
        }
    }
}
