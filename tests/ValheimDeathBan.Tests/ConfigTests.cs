/*
 * Checks that the running plugin follows its configuration. An edit of the file on disk is
 * reloaded without a restart, and a short diagnostics interval makes the death scan log its
 * counts.
 */
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace ValheimDeathBan.Tests
{
    public sealed class ConfigTests
    {
        [Fact]
        public void EditedFileIsReloadedIntoTheRunningPlugin()
        {
            using (InProcessGame game = new InProcessGame())
            {
                // Runs frames first so the plugin has written its config file, which the next
                // lines read and rewrite.
                game.Run(0.2f);
                string path = game.Plugin.Config.ConfigFilePath;
                File.WriteAllText(path, File.ReadAllText(path).Replace("BanOnDeath = true", "BanOnDeath = false").Replace("ScanIntervalSeconds = 0.25", "ScanIntervalSeconds = 5"));
                game.Until(() => game.Log.Contains("Configuration reloaded after file change."), 5f);
                Assert.False(ValheimDeathBanPlugin.BanOnDeath.Value);
                ConfigEntry<float> scan = (ConfigEntry<float>)typeof(ValheimDeathBanPlugin).GetField("_scanIntervalSeconds", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Plugin);
                // A scan interval of 5 is read back as 1: the reloaded value is capped rather than
                // taken as written.
                Assert.Equal(1f, scan.Value);
            }
        }

        [Fact]
        public void DiagnosticsCountThePeersAndTheirCharacters()
        {
            using (InProcessGame game = new InProcessGame("[Diagnostics]\nLogIntervalMinutes = 0.1"))
            {
                game.Join("76561198000000001", "Bob");
                game.Join("76561198000000002", "Alice");
                // 0.1 minutes is six seconds, inside the ten-second wait. Each scan does one ZDO
                // lookup and one dead-flag read per peer, so with Bob and Alice each last count is
                // 2.
                game.Until(() => game.Log.Contains("Death scan diagnostics (0.10 min)"), 10f);
                Assert.Matches(@"Death scan diagnostics \(0\.10 min\): scans=\d+, failed=0; peers last/avg=2/[\d.]+, tracked=2; .*; ZDO lookups last/total=2/\d+, dead flag reads last/total=2/\d+, missing ZDO last=0\.", game.Log);
            }
        }
    }
}
