/*
 * Checks what happens when a player dies: the journal entry, the native ban, the kick, and the
 * refused rejoin. The full path runs through separate server and client processes. The other cases
 * run in-process by setting the dead flag on the server's ZDO, or by calling the ban directly.
 * They also cover admin and disabled settings, a second death while a ban is pending, a list that
 * is already banned, a cloud list, and a ban that first fails and is then retried.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace ValheimDeathBan.Tests
{
    public sealed class ServerDeathTests
    {
        const string Bob = "76561198000000001";

        [Fact]
        public void ClientDeathIsJournalledBannedAndKickedAndTheRejoinIsRefused()
        {
            // Server and client get separate roots, so the journal and ban list checked below can
            // only have been written by the server.
            string server = Folders.NewRoot(), client = Folders.NewRoot();
            int port;
            using (GameProcess game = GameProcess.Server(server, "", out port))
            {
                using (GameProcess bob = new GameProcess(client, "client --connect 127.0.0.1:" + port + " --id " + Bob + " --name Bob"))
                {
                    bob.WaitFor("Connected to the server as Bob.");
                    bob.Type("die Fall");
                    game.WaitFor("Death-ban applied and saved: player='Bob', id='" + Bob + "'.");
                    bob.WaitFor("Disconnected: You were kicked from the server.");
                }
                // The line has three leading fields without spaces, then the player, ID and
                // reason, where the death type appears in brackets. The source field shows the
                // death came from the server ZDO and only the reason came from the client.
                Assert.Matches(@"^\S+ \S+ \S+ \| player=Bob \| id=" + Bob + @" \| reason=падение \[Fall\] \| source=server ZDO; reason=client report \| admin_exempt=False\n$", Folders.Read(server, "BepInEx", "config", "ValheimDeathBan", "deaths.txt"));
                Assert.Equal("// List banned players ID  ONE per line\n" + Bob + "\n", Folders.Read(server, "save", "bannedlist.txt"));
                // The backup keeps the list exactly as it was before the ban was added.
                Assert.Equal("// List banned players ID  ONE per line\n", Folders.Read(server, "save", "bannedlist.txt.deathban-backup"));
                using (GameProcess again = new GameProcess(client, "client --connect 127.0.0.1:" + port + " --id " + Bob + " --name Bob"))
                    again.WaitFor("Disconnected: Join refused: you are banned from this server.");
            }
        }

        /// <summary>
        /// An admin with the default config is journalled once with admin_exempt=True. With
        /// BanOnDeath off, the death is journalled as not exempt. With Enabled off, nothing is
        /// journalled. KickDelaySeconds=0 is appended to each config, and the single remaining peer
        /// shows nobody was kicked.
        /// </summary>
        [Theory]
        [InlineData("", true, 1)]
        [InlineData("[General]\nBanOnDeath = false", false, 1)]
        [InlineData("[General]\nEnabled = false", false, 0)]
        public void DeathOfAnAdminOrWithBansOffIsNotBanned(string config, bool admin, int journalled)
        {
            using (InProcessGame game = new InProcessGame(config + "\n[General]\nKickDelaySeconds = 0", admins: admin ? Bob : null))
            {
                ZDOID character = game.Join(Bob, "Bob");
                // Setting the dead flag directly on the server's ZDO simulates a death with no
                // client report.
                ZDOMan.instance.GetZDO(character).Set(ZDOVars.s_dead, true);
                game.Run(1.5f);
                Assert.Equal(journalled, Regex.Matches(game.Journal("deaths.txt"), "id=" + Bob + @" \| reason=.* \| admin_exempt=" + admin + "\n").Count);
                Assert.DoesNotContain(Bob, File.ReadAllText(Path.Combine(game.Root, "save", "bannedlist.txt")));
                Assert.Single(ZNet.instance.GetPeers());
            }
        }

        [Fact]
        public void DeathWhileTheAccountsBanIsPendingIsJournalledWithoutASecondBan()
        {
            using (InProcessGame game = new InProcessGame())
            {
                // second has the same user ID and the next ID, so it is a new character for the
                // same account.
                ZDOID first = game.Join(Bob, "Bob"), second = new ZDOID(first.UserID, 2);
                ZDOMan.instance.GetZDO(first).Set(ZDOVars.s_dead, true);
                game.Until(() => game.Log.Contains("character=" + first));
                ZDOMan.instance.CreateZDO(second).Set(ZDOVars.s_dead, true);
                // Pointing the peer at the new ZDO makes the server treat it as the player's
                // current character.
                ZNet.instance.GetPeers().Single().m_characterID = second;
                game.Until(() => game.Log.Contains("Death-ban applied"));
                game.Run(0.5f);
                // Both deaths are journalled, but only one ban is logged.
                Assert.Equal(2, Regex.Matches(game.Journal("deaths.txt"), "id=" + Bob + " ").Count);
                Assert.Single(Regex.Matches(game.Log, "Death-ban applied"));
            }
        }

        [Fact]
        public void AccountAlreadyBannedCausesNoWrite()
        {
            using (InProcessGame game = new InProcessGame())
            {
                string list = Path.Combine(game.Root, "save", "bannedlist.txt");
                File.WriteAllText(list, "// bans\n" + Bob + "\n");
                // The timestamp proves the file was not rewritten, and the single match below
                // proves no backup file was created.
                DateTime written = File.GetLastWriteTimeUtc(list);
                NativeAccountBan.Apply(Bob);
                Assert.Equal(written, File.GetLastWriteTimeUtc(list));
                Assert.Equal(new[] { list }, Directory.GetFiles(Path.GetDirectoryName(list), "bannedlist*"));
            }
        }

        [Fact]
        public void CloudBanListIsBackedUpThenCopied()
        {
            using (InProcessGame game = new InProcessGame())
            {
                // The ZNet list is swapped for one sourced from the cloud folder, so the backup
                // and the updated copy must both land there.
                BanList.SetValue(ZNet.instance, new SyncedList(new FileHelpers.FileLocation(FileHelpers.FileSource.Cloud, "bannedlist.txt"), "cloud bans"));
                NativeAccountBan.Apply(Bob);
                Assert.Equal("// cloud bans\n" + Bob + "\n", Folders.Read(game.Root, "cloud", "bannedlist.txt"));
                Assert.Equal("// cloud bans\n", Folders.Read(game.Root, "cloud", "bannedlist.txt.deathban-backup"));
                Assert.Equal(2, Directory.GetFiles(Path.Combine(game.Root, "cloud")).Length);
                Assert.False(ZNet.instance.IsAllowed(Bob, "Bob"));
            }
        }

        [Fact]
        public void FailedBanIsReportedAndRetried()
        {
            using (InProcessGame game = new InProcessGame())
            {
                object list = BanList.GetValue(ZNet.instance);
                BanList.SetValue(ZNet.instance, null);
                // The coroutine is stepped by hand. The list is put back as soon as the first
                // failure is logged, so the next attempt succeeds and no second failure appears.
                IEnumerator death = game.Plugin.ProcessDeath(new ZDOID(1L, 1U), "Bob", Bob, false, true, false);
                while (death.MoveNext()) if (game.Log.Contains("attempt 1/5")) BanList.SetValue(ZNet.instance, list);
                Assert.Contains("[Error  :Valheim Death Ban] Failed to death-ban 'Bob' (" + Bob + "), attempt 1/5: System.InvalidOperationException: Native ban list unavailable.", game.Log);
                Assert.DoesNotContain("attempt 2/5", game.Log);
                Assert.Contains("Death-ban applied and saved: player='Bob', id='" + Bob + "'.", game.Log);
                Assert.Contains(Bob, Folders.Read(game.Root, "save", "bannedlist.txt"));
            }
        }

        /// <summary>
        /// A reflection handle to ZNet's private ban list, used to swap it out or set it to null.
        /// </summary>
        static readonly FieldInfo BanList = typeof(ZNet).GetField("m_bannedList", BindingFlags.Instance | BindingFlags.NonPublic);
    }
}
