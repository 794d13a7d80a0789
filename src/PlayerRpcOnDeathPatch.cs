/*
 * Turns a death reported by a client into a death-ban job on the server. After Player.RPC_OnDeath
 * runs, it checks that the plugin is enabled, resolves the sending peer and account, and confirms
 * that the dead character is that peer's own. It then starts ProcessDeath as a coroutine, with
 * PendingDeaths keeping one job per sender.
 */
using HarmonyLib;

namespace ValheimDeathBan
{
    [HarmonyPatch(typeof(Player), "RPC_OnDeath")]
    internal static class PlayerRpcOnDeathPatch
    {
        private static void Postfix(Player __instance, long sender)
        {
            if (!ValheimDeathBanPlugin.Enabled.Value || ZNet.instance == null || !ZNet.instance.IsServer())
                return;
            // The server's own local player is skipped, so only deaths sent by remote peers are
            // handled.
            if (__instance != null && __instance == Player.m_localPlayer)
                return;

            ZNetPeer peer = DeathBanUtil.FindPeer(sender);
            if (peer == null)
            {
                ValheimDeathBanPlugin.Log.LogWarning("Death received, but peer for sender UID " + sender + " was not found.");
                return;
            }

            string account = DeathBanUtil.GetPeerHost(peer);
            string name = __instance ? __instance.GetPlayerName() : "unknown";
            // Matching ZDOIDs stops a client from reporting a death for someone else's character.
            if (__instance == null || __instance.GetZDOID() != peer.m_characterID)
            {
                ValheimDeathBanPlugin.Log.LogWarning("Ignored death RPC for a character not belonging to its sender.");
                return;
            }

            if (string.IsNullOrWhiteSpace(account))
            {
                ValheimDeathBanPlugin.Log.LogError("Could not resolve account ID for death.");
                return;
            }

            // Exempt admins still go through ProcessDeath, just flagged, rather than returning
            // here.
            bool exempt = !ValheimDeathBanPlugin.BanAdmins.Value && DeathBanUtil.IsAdmin(account);
            // When Add returns false, this sender is already recorded, so no second coroutine
            // starts.
            if (!ValheimDeathBanPlugin.Instance.PendingDeaths.Add(sender))
                return;
            if (exempt)
                ValheimDeathBanPlugin.Log.LogInfo("Admin '" + name + "' (" + account + ") is exempt from death-ban.");
            ValheimDeathBanPlugin.Instance.StartCoroutine(
                ValheimDeathBanPlugin.Instance.ProcessDeath(sender, name, account, exempt));
        }
    }
}
