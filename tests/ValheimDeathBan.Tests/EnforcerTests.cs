using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using Xunit;

namespace ValheimDeathBan.Tests
{
    public sealed class EnforcerTests
    {
        /// <summary>
        /// Turns on both the integration and the whitelist; tests append further settings after it.
        /// </summary>
        const string On = "[Enforcer]\nIntegrationEnabled = true\nWhitelistEnabled = true\n";

        static string Accounts()
        {
            return Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "ValheimEnforcer")).FullName, "accounts.txt");
        }

        [Theory]
        [InlineData("", true)]
        [InlineData("WhitelistExemptAdmins = false", false)]
        public void JoinIsAllowedOnlyForEnforcerAccountsAndExemptAdmins(string exempt, bool adminAllowed)
        {
            using (InProcessGame game = new InProcessGame(On + exempt, enforcer: true, admins: "76561198000000003"))
            {
                File.WriteAllText(Accounts(), "76561198000000001\n");
                // A Steam_ prefix is accepted for a listed account, while an id that is not a
                // Steam number is refused for its own reason.
                Assert.True(ZNet.instance.IsAllowed("Steam_76561198000000001", "Bob"));
                Assert.False(ZNet.instance.IsAllowed("76561198000000002", "Eve"));
                Assert.False(ZNet.instance.IsAllowed("abc", "Mallory"));
                Assert.Equal(adminAllowed, ZNet.instance.IsAllowed("76561198000000003", "Admin"));
                string journal = game.Journal("whitelist_rejections.txt");
                Assert.Contains("| player=Eve | id=76561198000000002 | rejected=account absent from Enforcer database\n", journal);
                Assert.Contains("| player=Mallory | id=abc | rejected=unsupported or invalid Steam account\n", journal);
                // Each journal entry ends in one line break, so this counts refusals: Eve and
                // Mallory, plus the admin when admins are not exempt.
                Assert.Equal(adminAllowed ? 2 : 3, Regex.Matches(journal, "\n").Count);
            }
        }

        [Theory]
        [InlineData("[Enforcer]\nIntegrationEnabled = false\nWhitelistEnabled = true", true, false, true, null)]
        [InlineData(On, false, false, true, "Enforcer whitelist inactive: ValheimEnforcer is not loaded.")]
        [InlineData(On, true, true, false, "Enforcer whitelist: ")]
        public void WhitelistLetsJoinsPassWhenOffOrMissingAndRefusesWhenTheDatabaseFails(string config, bool enforcer, bool databaseLost, bool allowed, string logged)
        {
            using (InProcessGame game = new InProcessGame(config, enforcer))
            {
                // The accounts file is a link to nowhere: the database call throws.
                if (databaseLost) File.CreateSymbolicLink(Accounts(), "/nowhere/accounts.txt");
                Assert.Equal(allowed, ZNet.instance.IsAllowed("76561198000000002", "Eve"));
                // Asked twice: a missing Enforcer is logged only once, while a failing database is
                // logged and refused on every join.
                Assert.Equal(allowed, ZNet.instance.IsAllowed("76561198000000002", "Eve"));
                if (logged != null) Assert.Equal(allowed ? 1 : 2, Regex.Matches(game.Log, Regex.Escape(logged)).Count);
                string journal = game.Journal("whitelist_rejections.txt");
                // When joins pass, nothing is journalled.
                if (allowed) Assert.Equal("", journal);
                else Assert.Contains("| player=Eve | id=76561198000000002 | rejected=Enforcer database unavailable; entry rejected\n", journal);
            }
        }
    }
}
