/*
 * Harmony hooks that pass two game events to the plugin singleton: a player's death, before the
 * game handles it, and each new network connection, after ZNet has set it up.
 */
using BepInEx;
using HarmonyLib;

namespace ValheimDeathBan
{
    [HarmonyPatch(typeof(Player), "OnDeath")]
    static class PlayerLocalDeathPatch
    {
        static void Prefix(Player __instance)
        {
            ValheimDeathBanPlugin.Instance?.ReportLocalDeath(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    static class DeathBanPeerConnectionPatch
    {
        static void Postfix(ZNetPeer peer)
        {
            ValheimDeathBanPlugin plugin = ValheimDeathBanPlugin.Instance;
            // Connections made before the plugin instance exists are skipped silently.
            if (plugin == null)
            {
                return;
            }
            plugin.EnsurePeerRpcs();
            plugin.RegisterPeerRpc(peer);
        }
    }
}
