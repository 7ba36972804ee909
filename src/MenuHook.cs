/*
 * Harmony patches that add a pet outfit button to the main, lobby and pause menus, and hold a
 * cosmetics swap open while the customize page shows. Each page's Start postfix clones its
 * customize button. Clicking the clone, or calling OpenFromPetMenu, begins CosmeticsSwap and shows
 * the customize page, and destroying that page or quitting ends the swap. While the swap is
 * active, saving and synced or forced avatar updates are skipped.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PetCompanion
{
    // Put a button next to CUSTOMIZE on three menu pages.
    //   lobby and main menu: open the customize page on top
    //   pause menu: swap to the customize page
    // A clone of the source button, so the look, key hints, focus and
    // animations all match. No prefab is needed.
    [HarmonyPatch]
    internal static class MenuHook
    {
        /// <summary>
        /// True only when save data is loaded with its colour list present, a menu manager exists
        /// and no swap is already running. OpenFromPetMenu refuses to start otherwise.
        /// </summary>
        internal static bool Ready
        {
            get
            {
                var save = MetaManager.instance;
                return save != null && save.saveReady && save.colorsEquipped != null
                    && MenuManager.instance != null && !CosmeticsSwap.Active;
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(MenuPageMain), "Start")]
        static void MainStart(MenuPageMain __instance) =>
            Add(__instance.customizeButton, false);

        [HarmonyPostfix, HarmonyPatch(typeof(MenuPageLobby), "Start")]
        static void LobbyStart(MenuPageLobby __instance) =>
            Add(__instance.customizeButton, false);

        [HarmonyPostfix, HarmonyPatch(typeof(MenuPageEsc), "Start")]
        static void EscStart(MenuPageEsc __instance) =>
            Add(__instance.customizeButton, true);

        [HarmonyPrefix, HarmonyPatch(typeof(MenuPageCosmetics), "OnDestroy")]
        static void PageDestroy() => CosmeticsSwap.End();

        [HarmonyPrefix, HarmonyPatch(typeof(MenuPageCosmetics), "OnApplicationQuit")]
        static void PageQuit() => CosmeticsSwap.End();

        /// <summary>
        /// Returning false skips the game's method. With a swap active, only calls with both
        /// _synced and _forced false go through: (false, false) runs, while (true, false) is
        /// dropped.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MetaManager), "CosmeticPlayerUpdateLocal")]
        static bool NoAvatarUpdate(bool _synced, bool _forced) =>
            !CosmeticsSwap.Active || (!_synced && !_forced);

        /// <summary>
        /// While the swap is active the game's Save never runs, until CosmeticsSwap.End clears it.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(MetaManager), "Save")]
        static bool NoSave() => !CosmeticsSwap.Active;


        static void Add(MenuButton source, bool swapPage)
        {
            try
            {
                if (source == null || source.transform.parent == null) return;
                var clone = UnityEngine.Object.Instantiate(source, source.transform.parent);
                clone.gameObject.name = "PetCompanion Outfit Button";
                // Passing true also finds inactive children, so highlight markers copied from the
                // source are removed even when hidden.
                foreach (var marker in clone.GetComponentsInChildren<MenuElementCosmeticHighlight>(true))
                    UnityEngine.Object.Destroy(marker.gameObject);
                var click = clone.GetComponent<UnityEngine.UI.Button>();
                // RemoveAllListeners drops only listeners added from code. Listeners set up in the
                // inspector survive it, so each is switched off first and the clone never fires
                // the source's own action.
                for (int i = 0; i < click.onClick.GetPersistentEventCount(); i++)
                    click.onClick.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                click.onClick.RemoveAllListeners();
                click.onClick.AddListener(() => Open(swapPage));
                clone.customColors = false;
                Place(source, clone);
                Plugin.Log.LogInfo("Menu button added next to " + source.gameObject.name);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Menu button: " + ex); }
        }

        internal static bool OpenFromPetMenu()
        {
            if (!Ready) return false;
            var menu = MenuManager.instance;
            // If Begin returns false, nothing has been opened. Once it succeeds, any exception
            // below calls End so the swap does not stay active.
            if (!CosmeticsSwap.Begin()) return false;
            try
            {
                // With a page already showing, the customize page stacks on top of it. With none
                // showing, it is opened directly.
                if (menu.currentMenuPage != null) menu.PageOpenOnTop(MenuPageIndex.Cosmetics);
                else menu.PageOpen(MenuPageIndex.Cosmetics, false);
                return true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Open customize page: " + ex);
                CosmeticsSwap.End();
                return false;
            }
        }

        static void Open(bool swapPage)
        {
            var save = MetaManager.instance;
            // Checks less than Ready does. Whether a swap that is already running is refused rests
            // on Begin's return value.
            if (save == null || !save.saveReady || MenuManager.instance == null) return;
            if (!CosmeticsSwap.Begin()) return;
            if (swapPage)
                MenuManager.instance.PageSwap(MenuPageIndex.Cosmetics);
            else
                MenuManager.instance.PageOpenOnTop(MenuPageIndex.Cosmetics);
        }

        // Hang the pet button right beside CUSTOMIZE.
        static void Place(MenuButton source, MenuButton clone)
        {
            string name = clone.buttonTextString = Lang.U("ui_title").ToUpperInvariant();
            clone.buttonText.text = name;
            const float gap = 28f;
            // Offsets by the source's width plus the gap. For example, a source at x=100 with
            // width 200 puts the clone at x=328, at the same height.
            Vector3 beside = source.rectTransform.localPosition
                + new Vector3(source.rectTransform.sizeDelta.x + gap, 0f, 0f);
            clone.originalButtonPosition = beside;
            clone.ResizeToText();
            // Set after ResizeToText, so this computed spot is the last position written.
            clone.rectTransform.localPosition = beside;
        }
    }
}
