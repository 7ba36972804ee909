using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// The player list's per-player choices, stored in the BepInEx config and keyed
    /// by the player's user id (or nickname when there is none).
    /// hide = omit their pet, mute = their pet doesn't talk, text = hide their speech text.
    /// </summary>
    internal static class PetPrefs
    {
        /// <summary>
        /// Bit flags that combine. For example, Hide and Mute together store 3.
        /// </summary>
        internal const int Hide = 1;
        internal const int Mute = 2;
        internal const int Text = 4; // hide the speech text of their pet

        private static readonly Dictionary<string, int> Flags = new Dictionary<string, int>();
        private static ConfigEntry<string> _store;

        internal static void Init(ConfigFile cfg)
        {
            _store = cfg.Bind("Players", "Choices", "",
                "Choices made in the player list (hide pet, mute voice, hide speech text). Saved by the menu; no need to edit.");
            // Stored as "key=flags;" pairs. Empty keys, zero flags and unparsable parts are
            // dropped, including the empty part after the trailing ';'.
            foreach (var part in (_store.Value ?? "").Split(';'))
            {
                int eq = part.LastIndexOf('=');
                int f;
                if (eq > 0 && int.TryParse(part.Substring(eq + 1), out f) && f != 0)
                    Flags[part.Substring(0, eq)] = f; // key = userid-or-nick
            }
        }

        /// <summary>
        /// Keeps the separators out of keys so the saved string parses back the same way.
        /// </summary>
        private static string Clean(string s) => (s ?? "").Replace(';', '_').Replace('=', '_');

        internal static string KeyOf(Photon.Realtime.Player p)
            => p == null ? "" : Clean(!string.IsNullOrEmpty(p.UserId) ? p.UserId : p.NickName);

        internal static string KeyOf(PlayerAvatar a)
        {
            try
            {
                // Any failure yields "", which Has and Set treat as no player.
                return a != null && a.photonView != null ? KeyOf(a.photonView.Owner) : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        internal static bool Has(string key, int flag)
        {
            int f;
            return !string.IsNullOrEmpty(key) && Flags.TryGetValue(key, out f) && (f & flag) != 0;
        }

        internal static void Set(string key, int flag, bool on)
        {
            if (string.IsNullOrEmpty(key)) return;
            int f;
            Flags.TryGetValue(key, out f);
            f = on ? (f | flag) : (f & ~flag);
            // Entries with no flags left are removed, so the store holds only active choices.
            if (f == 0) Flags.Remove(key);
            else Flags[key] = f;

            var sb = new StringBuilder();
            // The whole map is rewritten on every change.
            foreach (var kv in Flags) sb.Append(kv.Key).Append('=').Append(kv.Value).Append(';');
            // Before Init there is no store, and the change lives only in memory.
            if (_store != null) _store.Value = sb.ToString(); // ConfigEntry.Value saves the file
        }
    }
}
