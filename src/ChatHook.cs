/*
 * Forwards each chat line the local player sends, trimmed, to the current pet AI when chat is
 * enabled in the config.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PetCompanion
{
    // Passes the local player's own chat lines on to the pet's AI.
    [HarmonyPatch]
    internal static class ChatHook
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSend")]
        private static void Sent(PlayerAvatar __instance, string _message, string localeCode)
        {
            // Skips blank lines, lines starting with "/", and any message sent with a locale code.
            if (__instance == null || !__instance.isLocal || string.IsNullOrWhiteSpace(_message) ||
                _message.StartsWith("/") || !string.IsNullOrEmpty(localeCode) || !TuneConfig.Chat.Value)
            {
                return;
            }
            PetAi.Current?.Chat(_message.Trim());
        }
    }
}
