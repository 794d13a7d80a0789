/*
 * Posts death notices to a Discord webhook on a background worker. Enqueue validates the webhook
 * URL, builds the JSON body and adds it to a bounded queue, starting a DrainAsync worker if none
 * is running. The worker sends one message at a time with a half-second pause and retries
 * rate-limited requests, while _gate guards all queue and worker state. Dispose cancels pending
 * work, and the HttpClient is disposed either there or by the running worker when it finishes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace ValheimDeathBan
{
    internal sealed class DiscordDeathNotifier : IDisposable
    {
        private readonly HttpClient _http;
        private readonly ManualLogSource _log;
        private readonly Queue<Message> _queue = new Queue<Message>();
        private readonly object _gate = new object();
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private bool _running, _disposed;
        internal DiscordDeathNotifier(ManualLogSource log)
        {
            _log = log;
            // Redirects are not followed, so a 3xx answer is logged as an undelivered
            // notification; each request is limited to ten seconds.
            _http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            _http.Timeout = TimeSpan.FromSeconds(10);
        }
        internal void Enqueue(string webhook, string player, string id, string reason, string status, DateTimeOffset time)
        {
            if (string.IsNullOrWhiteSpace(webhook)) return;
            // Accepts only absolute HTTPS on the default port, one of four Discord hosts, no user
            // info, and a path /api/webhooks/<digits>/<token> with an optional version segment and
            // trailing slash.
            Uri baseUrl; if (!Uri.TryCreate((webhook ?? "").Trim(), UriKind.Absolute, out baseUrl) || baseUrl.Scheme != "https" || !baseUrl.IsDefaultPort || (!(baseUrl.Host=="discord.com"||baseUrl.Host=="discordapp.com"||baseUrl.Host=="canary.discord.com"||baseUrl.Host=="ptb.discord.com") || (!Regex.IsMatch(baseUrl.AbsolutePath,@"^/api/(?:v\d+/)?webhooks/\d+/[A-Za-z0-9_-]+/?$") || !string.IsNullOrEmpty(baseUrl.UserInfo)))) { _log.LogWarning("Discord: invalid webhook URL. Use the HTTPS URL copied from Discord."); return; }
            // Ask Discord for success/failed status. Preserve any existing query parameters.
            UriBuilder b = new UriBuilder(baseUrl); string q = b.Query.TrimStart('?'); q = Regex.Replace(q, @"(^|&)wait=[^&]*", "").Trim('&'); b.Query = (q.Length==0?"":q+"&")+"wait=true"; Uri target = b.Uri;
            // Player, reason, ID and status are truncated and flattened to one line by Limit
            // before formatting; null becomes "unknown".
            string content = DeathMessageFormatter.Format(Limit(player, 256), Limit(reason, 512))+"\nID: "+Limit(id,128)+"\nВремя: "+time.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)+"\nСтатус: "+Limit(status,256);
            // Explicitly suppress @everyone/@here and role/user mentions.
            Message message = new Message { Url=target, Json="{\"content\":"+Quote(content)+",\"allowed_mentions\":{\"parse\":[]}}" };
            lock (_gate) {
                if (_disposed) return;
                // When 256 messages are waiting, the new one is dropped rather than an old one.
                if (_queue.Count >= 256) { _log.LogWarning("Discord: notification queue full; this notification was dropped."); return; }
                _queue.Enqueue(message);
                if (!_running) { _running = true; Task.Run(DrainAsync); }
            }
        }
        /// <summary>
        /// Runs until the queue is empty or the notifier is disposed. On exit the finally block
        /// clears _running under the lock, disposes the HttpClient if Dispose ran meanwhile, and
        /// starts a new worker if messages were enqueued after the exit check or left after an
        /// error.
        /// </summary>
        private async Task DrainAsync()
        {
            try
            {
                while (true)
                {
                    Message message; lock (_gate) { if (_disposed || _queue.Count == 0) return; message = _queue.Dequeue(); }
                    await SendAsync(message).ConfigureAwait(false);
                    // Steady sending helps stay below Discord's per-webhook limit.
                    await Task.Delay(500, _stop.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { _log.LogWarning("Discord: notification worker stopped unexpectedly."); }
            finally { lock (_gate) { _running = false; if (_disposed) _http.Dispose(); else if (_queue.Count>0) { _running = true; Task.Run(DrainAsync); } } }
        }
        /// <summary>
        /// HttpClient's timeout surfaces as OperationCanceledException; without a stop request it
        /// is logged as a timeout, while cancellation by Dispose stays silent.
        /// </summary>
        private async Task SendAsync(Message message)
        {
            try
            {
            for (int attempt = 0; attempt < 3; attempt++)
            {
                using (StringContent body = new StringContent(message.Json, Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await _http.PostAsync(message.Url, body, _stop.Token).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode) return;
                    // Only the first two 429 answers are retried; a third is logged as a failure,
                    // so at most three posts are made.
                    if ((int)response.StatusCode == 429 && attempt < 2)
                    {
                        // Trust Discord's current wait value, with a small safety margin.
                        string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        Match wait = Regex.Match(text, "\"retry_after\"\\s*:\\s*([0-9]+(?:\\.[0-9]+)?)");
                        // A missing or unparsable retry_after defaults to two seconds; example:
                        // 1.2 waits max(0.5, 1.2) + 0.25 = 1.45 s.
                        double seconds; if (!wait.Success || !double.TryParse(wait.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) seconds = 2;
                        if (seconds > 60) { _log.LogWarning("Discord: long rate limit; notification dropped."); return; }
                        await Task.Delay(TimeSpan.FromSeconds(Math.Max(.5, seconds) + .25), _stop.Token).ConfigureAwait(false);
                        continue;
                    }
                    _log.LogWarning("Discord: HTTP " + (int)response.StatusCode + "; notification not delivered."); return;
                }
            }
            }
            catch (OperationCanceledException) { if (!_stop.IsCancellationRequested) _log.LogWarning("Discord: request timed out; notification not delivered."); }
            catch (Exception) { if (!_stop.IsCancellationRequested) _log.LogWarning("Discord: network/TLS error; notification not delivered."); }
        }
        private static string Limit(string value, int length) { value=(value??"unknown").Replace('\r',' ').Replace('\n',' '); return value.Length<=length?value:value.Substring(0,length); }
        internal static string Quote(string value)
        {
            StringBuilder b=new StringBuilder("\""); foreach(char c in value){ if(c=='"'||c=='\\') b.Append('\\').Append(c); else if(c<' ' || char.IsSurrogate(c)) b.Append("\\u").Append(((int)c).ToString("x4")); else b.Append(c);} return b.Append('"').ToString();
        }
        /// <summary>
        /// A running worker disposes the HttpClient in its finally block; otherwise it is disposed
        /// here.
        /// </summary>
        public void Dispose() { lock (_gate) { if (_disposed) return; _disposed = true; _queue.Clear(); _stop.Cancel(); if (!_running) _http.Dispose(); } }
        private sealed class Message { internal Uri Url; internal string Json; }
    }
}
