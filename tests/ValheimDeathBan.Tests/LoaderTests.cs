/*
 * Loads the plugin in this process and checks its load message, its config sections and one
 * default entry. It also checks that Harmony patches on three game methods are owned by the
 * plugin's GUID while the game runs.
 */
using System.IO;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace ValheimDeathBan.Tests
{
    public sealed class LoaderTests
    {
        [Fact]
        public void ChainloaderLoadsPluginThatWritesItsConfigAndPatchesUntilDestroyed()
        {
            MethodBase[] patched = { AccessTools.Method(typeof(ZNet), "IsAllowed"), AccessTools.Method(typeof(ZNet), "OnNewConnection"), AccessTools.Method(typeof(Player), "OnDeath") };
            using (InProcessGame game = new InProcessGame())
            {
                Assert.Contains("Valheim Death Ban 1.2.8 loaded. Server ZDO death monitoring; client reports provide reasons only.", game.Log);
                string config = File.ReadAllText(game.Plugin.Config.ConfigFilePath);
                foreach (string section in new[] { "General", "Diagnostics", "Discord", "Announcements", "Enforcer" }) Assert.Contains("[" + section + "]", config);
                Assert.Contains("## Seconds to wait after death before disconnecting the player.\n# Setting type: Single\n# Default value: 3\nKickDelaySeconds = 3", config);
                foreach (MethodBase method in patched) Assert.Contains(ValheimDeathBanPlugin.GUID, Harmony.GetPatchInfo(method).Owners);
            }
            // By now the using block has disposed the game, so each method must have no patch info
            // or no owners left.
            foreach (MethodBase method in patched) Assert.True(Harmony.GetPatchInfo(method) == null || Harmony.GetPatchInfo(method).Owners.Count == 0);
        }
    }
}
