/*
 * Checks the Discord death notifier with its HttpClient swapped, through reflection, for a fake
 * webhook, so nothing leaves the machine. One test follows a ban from the plugin's death
 * processing to a single JSON post. The others feed the notifier directly: a bad URL must be
 * refused, HTTP 429 retried and other failures dropped with a warning. Posts happen off the test
 * thread, so the tests poll for them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using Xunit;

namespace ValheimDeathBan.Tests
{
    public sealed class DiscordTests
    {
        // Answers each request with the next status, and keeps what was posted.
        sealed class Webhook : HttpMessageHandler
        {
            /// <summary>
            /// Statuses to answer with, in order; once the queue is empty, every request gets 200
            /// OK.
            /// </summary>
            readonly Queue<HttpStatusCode> _answers;
            internal readonly List<string> Posts = new List<string>();
            internal Webhook(params HttpStatusCode[] answers) { _answers = new Queue<HttpStatusCode>(answers); }
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
            {
                string post = request.Method + " " + request.RequestUri + " " + await request.Content.ReadAsStringAsync(cancel);
                HttpStatusCode status;
                // Locked because the notifier posts from another thread while the test reads
                // Count.
                lock (Posts) { Posts.Add(post); status = _answers.Count > 0 ? _answers.Dequeue() : HttpStatusCode.OK; }
                // A 429 carries a retry_after of 0.1 seconds, which keeps the retry tests short.
                return new HttpResponseMessage(status) { Content = new StringContent(status == (HttpStatusCode)429 ? "{\"retry_after\": 0.1}" : "{}") };
            }
            internal int Count { get { lock (Posts) return Posts.Count; } }
        }

        static readonly FieldInfo Http = typeof(DiscordDeathNotifier).GetField("_http", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Polls every 20 ms for up to five seconds. A timeout raises nothing here; the assertions
        /// after it fail instead.
        /// </summary>
        static void Within(Func<bool> done)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < 5) Thread.Sleep(20);
        }

        [Fact]
        public void BanOfADeathIsPostedToTheWebhookAndWaitedFor()
        {
            using (InProcessGame game = new InProcessGame("[Discord]\nEnabled = true\nWebhookUrl = https://discord.com/api/webhooks/123/abc"))
            {
                Webhook webhook = new Webhook();
                // The plugin's own notifier is reached through its private _discord field, so the
                // post uses the configured webhook URL.
                Http.SetValue(typeof(ValheimDeathBanPlugin).GetField("_discord", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(game.Plugin), new HttpClient(webhook));
                InProcessGame.Drain(game.Plugin.ProcessDeath(new ZDOID(1L, 1U), "Bob", "76561198000000001", false, true, false));
                Within(() => webhook.Count > 0);
                Assert.Matches(@"^POST https://discord.com/api/webhooks/123/abc\?wait=true \{""content"":""Bob усоп\\u000aID: 76561198000000001\\u000aВремя: \d{4}-\d\d-\d\d \d\d:\d\d:\d\d [+-]\d\d:\d\d\\u000aСтатус: Забанен"",""allowed_mentions"":\{""parse"":\[\]\}\}$", Assert.Single(webhook.Posts));
            }
        }

        /// <summary>
        /// Refused forms: plain HTTP, another host, a non-numeric webhook id, and a user name
        /// before the host.
        /// </summary>
        [Theory]
        [InlineData("http://discord.com/api/webhooks/123/abc")]
        [InlineData("https://example.com/api/webhooks/123/abc")]
        [InlineData("https://discord.com/api/webhooks/abc/123")]
        [InlineData("https://user@discord.com/api/webhooks/123/abc")]
        public void InvalidWebhookUrlIsRefused(string url)
        {
            using (InProcessGame game = new InProcessGame())
            using (DiscordDeathNotifier notifier = new DiscordDeathNotifier(new ManualLogSource("test")))
            {
                Webhook webhook = new Webhook();
                Http.SetValue(notifier, new HttpClient(webhook));
                notifier.Enqueue(url, "Bob", "76561198000000001", "падение [Fall]", "Забанен", DateTimeOffset.Now);
                // Gives the worker time to post, so a count of 0 means the URL was refused and not
                // merely slow.
                Thread.Sleep(200);
                Assert.Equal(0, webhook.Count);
                Assert.Contains("Discord: invalid webhook URL. Use the HTTPS URL copied from Discord.", game.Log);
            }
        }

        /// <summary>
        /// One 429 then 200 delivers on the second try without a warning. Three 429 answers mean
        /// three attempts, then a drop. A 500 is not retried.
        /// </summary>
        [Theory]
        [InlineData(new[] { 429, 200 }, 2, null)]
        [InlineData(new[] { 429, 429, 429 }, 3, "Discord: HTTP 429; notification not delivered.")]
        [InlineData(new[] { 500 }, 1, "Discord: HTTP 500; notification not delivered.")]
        public void RateLimitIsRetriedAndAFailureDropped(int[] answers, int posts, string warning)
        {
            using (InProcessGame game = new InProcessGame())
            using (DiscordDeathNotifier notifier = new DiscordDeathNotifier(new ManualLogSource("test")))
            {
                Webhook webhook = new Webhook(Array.ConvertAll(answers, a => (HttpStatusCode)a));
                Http.SetValue(notifier, new HttpClient(webhook));
                notifier.Enqueue("https://discord.com/api/webhooks/123/abc", "Bob", "76561198000000001", "падение [Fall]", "Забанен", DateTimeOffset.Now);
                Within(() => webhook.Count >= answers.Length);
                // A further 300 ms catches any attempt beyond the expected ones.
                Thread.Sleep(300);
                Assert.Equal(posts, webhook.Count);
                if (warning == null) Assert.DoesNotContain("Discord:", game.Log);
                else Assert.Contains(warning, game.Log);
            }
        }
    }
}
