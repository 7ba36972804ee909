/*
 * Builds a plain-text snapshot of the local player: the avatar's transform tree with component
 * names, the visuals animator's parameters, the equipped cosmetic indices and their attach
 * parents, and the full cosmetic and colour registry with unlock flags. Run collects everything in
 * one StringBuilder and writes the file only at the end, so a failure partway through leaves no
 * partial file. Walk prints the hierarchy recursively, and Path builds the slash-separated scene
 * paths used in each section header. Any exception is logged as a warning instead of being thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PetCompanion
{
    /// <summary>
    /// Walks the local PlayerAvatar hierarchy, the PlayerAvatarVisuals animator
    /// parameters, the equipped cosmetics and the cosmetic/colour asset registry,
    /// then writes everything to dump.txt in the given directory.
    /// </summary>
    internal static class Dump
    {
        /// <summary>
        /// When PlayerAvatar.instance is null, Run only posts a notice. Otherwise it creates the
        /// directory if it is missing and overwrites any existing dump.txt.
        /// </summary>
        internal static void Run(string dir)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                PlayerAvatar pa = PlayerAvatar.instance;
                if (pa == null)
                {
                    Plugin.Notify("Dump: no local player (enter a level or the truck first)");
                    return;
                }

                sb.AppendLine("== PlayerAvatar root: " + Path(pa.transform));
                // A limit of 7 prints the root at depth 0 plus seven nested levels. Children of
                // depth-7 nodes are left out.
                Walk(pa.transform, 0, 7, sb);

                PlayerAvatarVisuals pav = pa.playerAvatarVisuals;
                sb.AppendLine();
                sb.AppendLine("== PlayerAvatarVisuals: " + (pav != null ? Path(pav.transform) : "null"));
                if (pav != null)
                {
                    Animator anim = pav.GetComponent<Animator>();
                    sb.AppendLine("Animator controller: " + (anim != null && anim.runtimeAnimatorController != null
                        ? anim.runtimeAnimatorController.name : "null"));
                    if (anim != null)
                    {
                        foreach (AnimatorControllerParameter p in anim.parameters)
                        {
                            sb.AppendLine("  param " + p.name + " : " + p.type);
                        }
                        sb.AppendLine("  layers: " + anim.layerCount + ", root scale " + pav.transform.lossyScale);
                    }
                    sb.AppendLine("animBotRoot: " + (pav.animBotRoot != null ? Path(pav.animBotRoot.transform) : "null"));
                    sb.AppendLine("meshParent: " + (pav.meshParent != null ? Path(pav.meshParent.transform) : "null"));
                }

                PlayerCosmetics pc = pa.playerCosmetics;
                sb.AppendLine();
                sb.AppendLine("== PlayerCosmetics: " + (pc != null ? Path(pc.transform) : "null"));
                if (pc != null)
                {
                    sb.AppendLine("has PhotonView on same object: " + (pc.GetComponent<Photon.Pun.PhotonView>() != null));
                    // Indices are joined with commas, so an equipped list of 3 and 12 prints
                    // "3,12". An empty list prints nothing after the label.
                    sb.AppendLine("equipped raw: " + string.Join(",", pc.cosmeticEquippedRaw.Select(i => i.ToString()).ToArray()));
                    sb.AppendLine("colors equipped: " + string.Join(",", pc.colorsEquipped.Select(i => i.ToString()).ToArray()));
                    foreach (PlayerCosmetics.CosmeticParent cp in pc.cosmeticParents)
                    {
                        sb.AppendLine("  parent type=" + cp.cosmeticType + " -> " + (cp.parent != null ? Path(cp.parent) : "null"));
                    }
                    sb.AppendLine("playerMaterials: " + pc.playerMaterials.Count);
                }

                MetaManager mm = MetaManager.instance;
                if (mm != null)
                {
                    sb.AppendLine();
                    sb.AppendLine("== MetaManager: cosmeticAssets=" + mm.cosmeticAssets.Count
                        + " unlocked=" + mm.cosmeticUnlocks.Count + " colors=" + mm.colors.Count
                        + " saveReady=" + mm.saveReady);
                    // Unlock state is looked up by the asset's list position. Null entries are
                    // skipped, but i still advances, so every printed index matches its position
                    // in cosmeticAssets.
                    for (int i = 0; i < mm.cosmeticAssets.Count; i++)
                    {
                        CosmeticAsset asset = mm.cosmeticAssets[i];
                        if (asset != null)
                        {
                            sb.AppendLine("  [" + i + "] " + asset.name + " type=" + asset.type
                                + " rarity=" + asset.rarity + " unlocked=" + mm.cosmeticUnlocks.Contains(i));
                        }
                    }
                    for (int i = 0; i < mm.colors.Count; i++)
                    {
                        sb.AppendLine("  color[" + i + "] " + mm.colors[i].name + " " + mm.colors[i].color);
                    }
                }

                Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "dump.txt");
                File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                Plugin.Log.LogInfo("Dump written: " + path);
                // The on-screen message uses a fixed short label, while the log line above carries
                // the full combined path.
                Plugin.Notify("Dump written: PetCompanion/dump.txt");
            }
            catch (Exception e)
            {
                // This catch covers both the game-object reads and the file write. On failure,
                // nothing is written and the user gets no on-screen notice, only this log warning.
                Plugin.Log.LogWarning("Dump failed: " + e);
            }
        }

        /// <summary>
        /// Walk prints depth-first, parent before children, indenting two spaces per level, so a
        /// depth-2 node gets four spaces. It lists every component except Transform and skips null
        /// components. It marks inactivity from activeSelf, so a node under an inactive parent
        /// shows no flag unless it is itself disabled.
        /// </summary>
        private static void Walk(Transform t, int depth, int max, StringBuilder sb)
        {
            string comps = string.Join(", ", t.GetComponents<Component>()
                .Where(c => c != null && !(c is Transform)).Select(c => c.GetType().Name).ToArray());
            sb.AppendLine(new string(' ', depth * 2) + t.name + (t.gameObject.activeSelf ? "" : " (inactive)")
                + (comps.Length > 0 ? "  [" + comps + "]" : ""));
            if (depth >= max) return;
            foreach (Transform child in t)
            {
                Walk(child, depth + 1, max, sb);
            }
        }

        /// <summary>
        /// Path climbs parent links and prepends each name. For example, "Head" under "Body" under
        /// "Player" gives "Player/Body/Head".
        /// </summary>
        private static string Path(Transform t)
        {
            string s = t.name;
            while (t.parent != null)
            {
                t = t.parent;
                s = t.name + "/" + s;
            }
            return s;
        }
    }
}
