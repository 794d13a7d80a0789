/*
 * Checks death announcements end to end across separate game processes, then the formatter and the
 * HUD banner queue on their own. The end-to-end test runs a server whose host also plays, a
 * Russian client Bob and an English client Alice. It kills players with typed commands and reads
 * each process's output and the server's death journal.
 */
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace ValheimDeathBan.Tests
{
    public sealed class AnnouncementTests
    {
        /// <summary>
        /// Tail of a death banner's HUD line after the text's closing quote: the Valheim-Norsebold
        /// font, size 60 and red. MessageHud gives its label the AveriaSerifLibre-Bold font
        /// instead.
        /// </summary>
        const string Banner = "\" (font Valheim-Norsebold, size 60, colour RGBA(1.00, 0.12, 0.12, 1.00))";

        [Fact]
        public void DeathsReachTheJournalWithReasonsAndEveryChatAndBanner()
        {
            // BanOnDeath is off, so Bob stays connected, which the Exited check at the end relies
            // on.
            string server = Folders.NewRoot("[General]\nBanOnDeath = false");
            int port;
            using (GameProcess host = GameProcess.Server(server, "--player Host", out port))
            using (GameProcess bob = new GameProcess(Folders.NewRoot(), "client --connect 127.0.0.1:" + port + " --id 76561198000000001 --name Bob --language Russian"))
            using (GameProcess alice = new GameProcess(Folders.NewRoot(), "client --connect 127.0.0.1:" + port + " --id 76561198000000002 --name Alice"))
            {
                bob.WaitFor("Connected to the server");
                alice.WaitFor("Connected to the server");
                // A plain creature named $enemy_troll kills Bob. Each receiver words the creature
                // in its own language, Troll for Alice and Тролль for Bob, inside a Russian
                // sentence.
                bob.Type("die EnemyHit $enemy_troll");
                alice.WaitFor("[HUD] shown: \"Troll убивает Bob" + Banner);
                // Exactly one chat line, even though the journal shows the death arrived both as a
                // dead server ZDO and as Bob's client report.
                Assert.Equal(1, alice.Count("[Chat] Death Ban: Troll убивает Bob"));
                bob.WaitFor("[HUD] shown: \"Тролль убивает Bob" + Banner);
                Assert.Equal(1, bob.Count("[Chat] Death Ban: Тролль убивает Bob"));
                // The host dies with no attacker; its journal entry has the id local-host and is
                // exempt from a ban.
                host.Type("die Drowning");
                alice.WaitFor("[Chat] Death Ban: Host утонул");
                host.WaitFor("[Chat] Death Ban: Host утонул");
                string journal = Folders.Read(server, "BepInEx", "config", "ValheimDeathBan", "deaths.txt");
                Assert.Contains("| player=Bob | id=76561198000000001 | reason=атака существа [EnemyHit]; attacker=$enemy_troll | source=server ZDO; reason=client report | admin_exempt=False", journal);
                Assert.Contains("| player=Host | id=local-host | reason=утопление [Drowning] | source=local host (ban exempt) | admin_exempt=True", journal);
                Assert.False(bob.Exited);
            }
        }

        /// <summary>
        /// The flag picks only the language of the attacker's name. A plain name such as Troll
        /// matches its $enemy_troll key, and causes without a verb of their own, such as Smoke,
        /// fall back to усоп.
        /// </summary>
        [Theory]
        [InlineData("атака игрока [PlayerHit]; attacker=Alice", true, "Игрок Alice убил игрока Bob")]
        [InlineData("атака игрока [PlayerHit]", false, "Неизвестный игрок убил игрока Bob")]
        [InlineData("атака существа [EnemyHit]; attacker=$enemy_troll", true, "Тролль убивает Bob")]
        [InlineData("атака существа [EnemyHit]; attacker=$enemy_troll", false, "Troll убивает Bob")]
        [InlineData("атака существа [EnemyHit]; attacker=Troll", true, "Тролль убивает Bob")]
        [InlineData("атака существа [EnemyHit]; attacker=$enemy_dragon", true, "Неизвестное существо убивает Bob")]
        [InlineData("атака существа [EnemyHit]; attacker=$enemy_dragon", false, "Unknown creature убивает Bob")]
        [InlineData("атака существа [EnemyHit]", false, "Unknown creature убивает Bob")]
        [InlineData("горение [Burning]", true, "Bob сгорел")]
        [InlineData("пепельный огонь [CinderFire]", true, "Bob сгорел")]
        [InlineData("замерзание [Freezing]", true, "Bob замёрз")]
        [InlineData("отравление [Poisoned]", true, "Bob отравился")]
        [InlineData("падение [Fall]", true, "Bob разбился")]
        [InlineData("дерево [Tree]", true, "Дерево придавило Bob")]
        [InlineData("утопление [Drowning]", true, "Bob утонул")]
        [InlineData("дым [Smoke]", true, "Bob усоп")]
        [InlineData("неизвестна (клиент не передал данные)", false, "Bob усоп")]
        public void FormatNamesTheCauseAndTheAttacker(string reason, bool russian, string expected)
        {
            using (new InProcessGame())
                Assert.Equal(expected, DeathMessageFormatter.Format("Bob", reason, russian));
        }

        [Fact]
        public void FormatEscapesMarkup()
        {
            // Angle brackets become full-width look-alikes, so a player name cannot open rich-text
            // tags.
            Assert.Equal("＜b＞Bob＜/b＞ разбился", DeathMessageFormatter.Format("<b>Bob</b>", "падение [Fall]", true));
        }

        [Fact]
        public void BannersAreQueuedAndEachIsHiddenAfterItsTime()
        {
            using (InProcessGame game = new InProcessGame())
            using (DeathAnnouncementUi banner = new DeathAnnouncementUi(new ManualLogSource("test")))
            {
                // The HUD is made after the banner queue, so the queue must look the HUD up when
                // it ticks, not when it is built.
                new GameObject("Hud", typeof(Canvas), typeof(MessageHud));
                banner.Enqueue("first");
                banner.Enqueue("second");
                // The second tick finds first still shown, so second waits in the queue. Each 400
                // ms sleep lets the shown banner's time run out before the next tick.
                banner.Tick(0.3f, 60f);
                banner.Tick(0.3f, 60f);
                Thread.Sleep(400);
                banner.Tick(0.3f, 60f);
                Thread.Sleep(400);
                banner.Tick(0.3f, 60f);
                Assert.EndsWith("[HUD] shown: \"first" + Banner + "\n[HUD] hidden: \"first\"\n[HUD] shown: \"second" + Banner + "\n[HUD] hidden: \"second\"\n", game.Log);
            }
        }
    }
}
