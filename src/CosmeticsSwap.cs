/*
 * Puts the pet's stored outfit into the game's cosmetics manager while the pet customize page is
 * open, then captures the edits and puts the player's cosmetics back. Begin writes a backup file
 * before swapping and sets Active. End stores the edited outfit in OutfitStore and calls Restore.
 * RecoverIfNeeded uses a leftover backup file to undo a swap that never reached End. The backup
 * lives both in _backup and on disk until Restore clears both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PetCompanion
{
    internal static class CosmeticsSwap
    {
        private const string PetCacheFolder = "PetCosmeticsPresets";
        private static PlayerBackup _backup;

        internal static bool Active { get; private set; }
        private static string BackupPath { get { return System.IO.Path.Combine(OutfitStore.Dir, "player_cosmetics_backup.txt"); } }

        /// <summary>
        /// Copies each inner list and turns null into an empty list, so stored lists never alias
        /// the manager's lists.
        /// </summary>
        private static List<IntList> Wrap(List<List<int>> l)
        { return l.Select(x => new IntList { v = x != null ? x.ToList() : new List<int>() }).ToList(); }
        private static List<List<int>> Unwrap(List<IntList> l, int slots)
        {
            // Copies back and pads with empty lists up to the manager's current slot count. A
            // longer stored list is kept whole.
            List<List<int>> r = l.Select(x => x == null || x.v == null ? new List<int>() : x.v.ToList()).ToList();
            while (r.Count < slots) r.Add(new List<int>());
            return r;
        }

        internal static bool Begin()
        {
            MetaManager mm = MetaManager.instance;
            // Refuses when a swap is already live or the save is not loaded, returning false
            // before anything changes.
            if (Active || mm == null || !mm.saveReady || mm.colorsEquipped == null) return false;
            _backup = new PlayerBackup
            {
                equipped = mm.cosmeticEquipped.ToList(),
                colors = mm.colorsEquipped.ToList(),
                cosmeticPresets = Wrap(mm.cosmeticPresets),
                colorPresets = Wrap(mm.colorPresets),
                cacheFolder = mm.presetCacheFolder
            };
            // Write the backup before the first swap, so a crash at any later
            // moment leaves the player's cosmetics recoverable.
            try { File.WriteAllText(BackupPath, OutfitText.Write(_backup)); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write the cosmetics backup, not opening the pet page: " + e.Message); return false; }
            Outfit cur = OutfitStore.Current.Clone();
            cur.Normalize();
            mm.cosmeticEquipped = cur.cosmetics.ToList();
            mm.colorsEquipped = cur.colors.ToArray();
            // Slot counts come from the player's current lists, so the pet presets are padded to
            // the same number of slots.
            mm.cosmeticPresets = Unwrap(OutfitStore.File_.cosmeticPresets, mm.cosmeticPresets.Count);
            mm.colorPresets = Unwrap(OutfitStore.File_.colorPresets, mm.colorPresets.Count);
            mm.presetCacheFolder = PetCacheFolder;
            Active = true;
            Plugin.Log.LogInfo("Pet customize page: pet outfit swapped in");
            return true;
        }

        internal static void End()
        {
            if (!Active) return;
            // Cleared before the capture, so a failed capture still restores and a second End does
            // nothing.
            Active = false;
            MetaManager mm = MetaManager.instance;
            try
            {
                if (mm != null)
                {
                    // Capture through a copy, never hand the live lists to the store.
                    Outfit o = new Outfit { cosmetics = mm.cosmeticEquipped.ToList(), colors = mm.colorsEquipped.ToList() };
                    o.Normalize();
                    OutfitStore.File_.current = o;
                    OutfitStore.File_.cosmeticPresets = Wrap(mm.cosmeticPresets);
                    OutfitStore.File_.colorPresets = Wrap(mm.colorPresets);
                    OutfitStore.Changed();
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Pet outfit capture failed: " + e.Message); }
            // Runs whether or not the capture succeeded.
            Restore();
            Plugin.Log.LogInfo("Pet customize page: player cosmetics restored");
        }

        private static void Restore()
        {
            MetaManager mm = MetaManager.instance;
            // With no backup, nothing is restored and the backup file stays in place.
            if (_backup == null || mm == null) return;
            mm.cosmeticEquipped = _backup.equipped.ToList();
            mm.colorsEquipped = _backup.colors.ToArray();
            mm.cosmeticPresets = Unwrap(_backup.cosmeticPresets, mm.cosmeticPresets.Count);
            mm.colorPresets = Unwrap(_backup.colorPresets, mm.colorPresets.Count);
            mm.presetCacheFolder = _backup.cacheFolder;
            // Clearing _backup and deleting the file mark the swap as fully undone. Failures of
            // the delete and of the refresh are ignored.
            _backup = null;
            try { File.Delete(BackupPath); } catch { }
            try { mm.CosmeticPlayerUpdateLocal(false, true); } catch { }
        }

        /// <summary>
        /// If a backup survived, the game quit or crashed with the swap live:
        /// put the player's cosmetics back now.
        /// </summary>
        internal static void RecoverIfNeeded()
        {
            // Only a backup file with no live swap counts as interrupted, and the manager's save
            // must be loaded before it is overwritten.
            if (Active || !File.Exists(BackupPath)) return;
            MetaManager mm = MetaManager.instance;
            if (mm == null || !mm.saveReady || mm.colorsEquipped == null) return;
            try
            {
                _backup = OutfitText.ReadBackup(File.ReadAllText(BackupPath));
                if (_backup == null)
                {
                    // Set the unreadable file aside so it is not read again.
                    File.Move(BackupPath, BackupPath + ".unreadable");
                    Plugin.Log.LogWarning("Cosmetics backup was not readable, set aside as .unreadable");
                    return;
                }
                Restore();
                // Saved at once so the restored cosmetics persist.
                mm.Save();
                Plugin.Log.LogWarning("Recovered the player's cosmetics from an interrupted pet customize session");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Cosmetics recovery failed: " + e.Message); }
        }

    }
}
