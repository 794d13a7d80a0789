/*
 * Runs server-side permadeath for the game: the server polls every connected player's character
 * ZDO for a dead flag, records a confirmed death in a journal file, announces it to all clients
 * and optionally bans and kicks the account. Clients only send the server a text cause of death,
 * which is held briefly in _reports and attached when the server itself confirms the death. Update
 * drives everything once per frame: config file reload, per-peer RPC registration, banner ticking
 * and the rate-limited scan. Each confirmed death starts a ProcessDeath coroutine, and
 * _pendingBans makes sure only one coroutine bans a given account at a time.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimDeathBan
{
    /// <summary>
    /// Unity component that owns all plugin state; every shared collection is touched only from
    /// Update, RPC handlers and coroutines, which run on the main thread.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public sealed class ValheimDeathBanPlugin : BaseUnityPlugin
    {
        public const string GUID = "com.obdeza.ValheimDeathBan";
        public const string NAME = "Valheim Death Ban";
        public const string VERSION = "1.2.8";

        internal static ManualLogSource Log;
        internal static ValheimDeathBanPlugin Instance;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> BanOnDeath;
        internal static ConfigEntry<float> KickDelaySeconds;
        internal static ConfigEntry<bool> BanAdmins;
        ConfigEntry<float> _scanIntervalSeconds;

        Harmony _harmony;
        ConfigEntry<bool> _discordEnabled;
        ConfigEntry<string> _webhookUrl;
        DiscordDeathNotifier _discord;
        ConfigEntry<bool> _announceChat;
        ConfigEntry<bool> _announceBanner;
        ConfigEntry<float> _bannerSeconds;
        ConfigEntry<float> _bannerFontSize;
        DeathAnnouncementUi _announcementUi;
        /// <summary>
        /// Two announcement RPC names carry the same death in two languages; each receiver handles
        /// just the one matching its own name setting. These strings must match on sender and
        /// receiver.
        /// </summary>
        const string AnnouncementRpc = "obdeza_DeathBan_Announcement_ru_direct_v3";
        const string EnglishAnnouncementRpc = "obdeza_DeathBan_Announcement_en_direct_v3";
        /// <summary>
        /// Server only. Formats the message in both languages and shows the one that matches the
        /// server's own setting locally. It then invokes both RPCs on every ready peer, leaving the
        /// choice to the receiver. The chat and banner flags come from the server's config and
        /// travel with each call, so the clients' own settings do not decide. Failures are logged
        /// by exception type only, so a broken peer cannot block the journal or the ban.
        /// </summary>
        void AnnounceDeath(string playerName, string reason)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            string russian = DeathMessageFormatter.Format(Clean(playerName), Clean(reason), true);
            string english = DeathMessageFormatter.Format(Clean(playerName), Clean(reason), false);
            try
            {
                if (_announceChat.Value || _announceBanner.Value)
                {
                    DisplayAnnouncement(DeathMessageFormatter.UsesRussianNames() ? russian : english, _announceChat.Value, _announceBanner.Value);
                    foreach (ZNetPeer peer in ZNet.instance.GetPeers()) if (peer.IsReady() && peer.m_rpc != null)
                    {
                        peer.m_rpc.Invoke(AnnouncementRpc, russian, _announceChat.Value, _announceBanner.Value);
                        peer.m_rpc.Invoke(EnglishAnnouncementRpc, english, _announceChat.Value, _announceBanner.Value);
                    }
                }
            }
            catch (Exception e) { Log.LogWarning("Death announcement failed: " + e.GetType().Name); }
        }
        /// <summary>
        /// Announcement handler on clients; anything not arriving over the server connection is
        /// dropped, so peers cannot trigger banners.
        /// </summary>
        void ReceiveAnnouncement(ZRpc rpc, string text, bool chat, bool banner)
        {
            if (!DeathBanUtil.IsServerConnection(rpc)) return;
            DisplayAnnouncement(text, chat, banner);
        }
        /// <summary>
        /// Shared by the local server display and the RPC receiver. Null input becomes "unknown"
        /// via Clean before anything is shown.
        /// </summary>
        void DisplayAnnouncement(string text, bool chat, bool banner)
        {
            // Angle brackets are swapped for fullwidth look-alikes so the text cannot open
            // rich-text tags in chat or the banner. For example, "<b>" becomes "＜b＞".
            text = Clean(text).Replace('<', '＜').Replace('>', '＞');
            if (chat && Chat.instance != null) try
            {
                // The chat line is added through reflection on the four-argument AddString
                // overload; if that overload is absent, the thrown exception is caught below and
                // only chat output is skipped.
                MethodInfo add = typeof(Terminal).GetMethod("AddString", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(Talker.Type), typeof(bool) }, null);
                if (add == null) throw new MissingMethodException("Terminal.AddString");
                add.Invoke(Chat.instance, new object[] { "Death Ban", text, Talker.Type.Shout, false });
                // Resetting the hide timer to zero makes the chat window show the new line; the
                // null-conditional skips this if the field does not exist.
                typeof(Chat).GetField("m_hideTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(Chat.instance, 0f);
            }
            catch (Exception e) { Log.LogWarning("Death chat display failed: " + e.GetType().Name); }
            if (banner)
            {
                // The banner UI is created lazily on first use and disposed whenever the network
                // session changes.
                if (_announcementUi == null) _announcementUi = new DeathAnnouncementUi(Log);
                _announcementUi.Enqueue(text);
            }
        }

        /// <summary>
        /// Client-to-server RPC carrying (character ZDOID, reason text).
        /// </summary>
        const string ReasonRpc = "obdeza_DeathBan_Reason_direct_v2";
        /// <summary>
        /// Connections that already have this plugin's handlers registered, so registration is not
        /// repeated every second.
        /// </summary>
        readonly HashSet<ZRpc> _registeredPeers = new HashSet<ZRpc>();
        /// <summary>
        /// Client-reported reasons keyed by character, kept at most 15 seconds and capped at 1024
        /// entries.
        /// </summary>
        readonly Dictionary<ZDOID, ReasonReport> _reports = new Dictionary<ZDOID, ReasonReport>();
        /// <summary>
        /// Account hosts with a ban coroutine in progress; the coroutine that successfully adds a
        /// host is the only one that removes it.
        /// </summary>
        readonly HashSet<string> _pendingBans = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Characters currently seen on the server, keyed by character ZDOID; entries are dropped
        /// after 30 seconds without a sighting.
        /// </summary>
        readonly Dictionary<ZDOID, CharacterWatch> _characters = new Dictionary<ZDOID, CharacterWatch>();
        ZNet _registeredNet;
        float _nextRpcCheck;
        float _nextScan;
        float _nextErrorLog;
        ConfigEntry<bool> _diagnosticsEnabled;
        ConfigEntry<float> _diagnosticsIntervalMinutes;
        float _nextDiagnostics;
        long _diagnosticScans;
        long _diagnosticFailures;
        long _scanTotalTicks;
        long _scanMaxTicks;
        long _scanLastTicks;
        long _peerTotalTicks;
        long _peerMaxTicks;
        long _peerLastTicks;
        long _lookupTotalTicks;
        long _lookupMaxTicks;
        long _lookupLastTicks;
        long _totalPeers;
        long _totalZdoLookups;
        long _totalDeadReads;
        int _lastPeers;
        int _lastZdoLookups;
        int _lastDeadReads;
        int _lastMissingZdos;

        /// <summary>
        /// Queues a Discord message only on the server with the feature enabled. Any exception is
        /// swallowed with a warning, so journal writing and banning continue regardless.
        /// </summary>
        void NotifyDeath(string playerName, string host, string reason, string status, DateTimeOffset diedAt)
        {
            try
            {
                if (_discordEnabled.Value && _discord != null && ZNet.instance != null && ZNet.instance.IsServer())
                    _discord.Enqueue(_webhookUrl.Value, playerName, host, reason, status, diedAt);
            }
            catch (Exception) { Log.LogWarning("Discord notification could not be queued. Ban and journal are unaffected."); }
        }
        /// <summary>
        /// Starts a new reporting window. Totals and maxima are zeroed, and the next log is due
        /// after the configured minutes, e.g. 15 minutes means 900 seconds from now.
        /// </summary>
        void ResetDiagnostics(float now)
        {
            _nextDiagnostics = now + _diagnosticsIntervalMinutes.Value * 60f;
            _diagnosticScans = _diagnosticFailures = 0L;
            _scanTotalTicks = _scanMaxTicks = _scanLastTicks = 0L;
            _peerTotalTicks = _peerMaxTicks = _peerLastTicks = 0L;
            _lookupTotalTicks = _lookupMaxTicks = _lookupLastTicks = 0L;
            _totalPeers = _totalZdoLookups = _totalDeadReads = 0L;
        }
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. With a frequency of 10,000,000 ticks per
        /// second, 25,000 ticks gives 2.5 ms.
        /// </summary>
        static double Milliseconds(long ticks) { return ticks * (1000.0 / Stopwatch.Frequency); }
        /// <summary>
        /// Called after each scan with its elapsed ticks. The peer-loop and lookup timings for that
        /// scan were already stored in the _...LastTicks fields by ScanCharacters. Every scan is
        /// folded into totals and maxima, and a summary is logged once the window has expired.
        /// </summary>
        void RecordScanDiagnostics(float now, long ticks, bool failed)
        {
            _diagnosticScans++;
            if (failed) _diagnosticFailures++;
            _scanLastTicks = ticks; _scanTotalTicks += ticks; if (ticks > _scanMaxTicks) _scanMaxTicks = ticks;
            _peerTotalTicks += _peerLastTicks; if (_peerLastTicks > _peerMaxTicks) _peerMaxTicks = _peerLastTicks;
            _lookupTotalTicks += _lookupLastTicks; if (_lookupLastTicks > _lookupMaxTicks) _lookupMaxTicks = _lookupLastTicks;
            _totalPeers += _lastPeers; _totalZdoLookups += _lastZdoLookups; _totalDeadReads += _lastDeadReads;
            // _diagnosticScans was incremented above, so it is at least 1 when the averages below
            // divide by it.
            if (now < _nextDiagnostics) return;
            Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Death scan diagnostics ({19:F2} min): scans={0}, failed={1}; peers last/avg={2}/{3:F1}, tracked={4}; full scan ms last/avg/max={5:F4}/{6:F4}/{7:F4}; peer loop ms last/avg/max={8:F4}/{9:F4}/{10:F4}; ZDO lookup + dead flag ms last/avg/max={11:F4}/{12:F4}/{13:F4}; ZDO lookups last/total={14}/{15}, dead flag reads last/total={16}/{17}, missing ZDO last={18}.",
                _diagnosticScans, _diagnosticFailures, _lastPeers, _totalPeers / (double)_diagnosticScans, _characters.Count,
                Milliseconds(_scanLastTicks), Milliseconds(_scanTotalTicks) / _diagnosticScans, Milliseconds(_scanMaxTicks),
                Milliseconds(_peerLastTicks), Milliseconds(_peerTotalTicks) / _diagnosticScans, Milliseconds(_peerMaxTicks),
                Milliseconds(_lookupLastTicks), Milliseconds(_lookupTotalTicks) / _diagnosticScans, Milliseconds(_lookupMaxTicks),
                _lastZdoLookups, _totalZdoLookups, _lastDeadReads, _totalDeadReads, _lastMissingZdos, _diagnosticsIntervalMinutes.Value));
            ResetDiagnostics(now);
        }
        float _nextConfigCheck;
        float _configStableAt;
        DateTime _configCandidateWrite;
        long _configCandidateLength = -1;
        bool _configPending;
        /// <summary>
        /// Polls the config file at most once per second and reloads it only after the write time
        /// and length have stayed the same between two checks. For example, an edit seen at t=10
        /// sets the candidate; the check at t=11 finds it unchanged and past the 0.5 s settle time,
        /// so it reloads. Any exception, such as a locked file, pushes both the next check and the
        /// settle time 10 seconds ahead.
        /// </summary>
        void CheckConfigChanges()
        {
            float now = Time.realtimeSinceStartup;
            if (now < _nextConfigCheck) return;
            _nextConfigCheck = now + 1f;
            try
            {
                FileInfo file = new FileInfo(Config.ConfigFilePath);
                if (!file.Exists) return;
                // A changed timestamp or size restarts the settle period instead of reloading, so
                // a file that is still being written is not read half-finished.
                if (file.LastWriteTimeUtc != _configCandidateWrite || file.Length != _configCandidateLength)
                {
                    _configCandidateWrite = file.LastWriteTimeUtc;
                    _configCandidateLength = file.Length;
                    _configStableAt = now + 0.5f;
                    _configPending = true;
                    return;
                }
                // Nothing pending, or the file changed too recently: wait for a later check.
                if (!_configPending || now < _configStableAt) return;
                bool allow = Config.SaveOnConfigSet;
                // Saving on set is turned off during Reload so values applied from the file are
                // not written back. The previous setting is restored even if Reload throws.
                try { Config.SaveOnConfigSet = false; Config.Reload(); }
                finally { Config.SaveOnConfigSet = allow; }
                _configPending = false;
                Log.LogInfo("Configuration reloaded after file change.");
            }
            catch (Exception e) { _configStableAt = now + 10f; _nextConfigCheck = now + 10f; Log.LogWarning("Configuration reload/check failed; will retry: " + e.GetType().Name); }
        }
        /// <summary>
        /// Records the file's current state as already seen, so the writes made while binding
        /// entries at startup do not count as an external edit.
        /// </summary>
        void RememberConfigFile()
        {
            try { FileInfo file = new FileInfo(Config.ConfigFilePath); if (file.Exists) { _configCandidateWrite = file.LastWriteTimeUtc; _configCandidateLength = file.Length; } }
            catch { }
        }

        /// <summary>
        /// Config reload, RPC registration and banner ticking run every frame on clients and the
        /// server. The death scan runs only on an enabled server, and no more often than the scan
        /// interval.
        /// </summary>
        void Update()
        {
            CheckConfigChanges();
            DeathMessageFormatter.InitializeRussianNames();
            EnsurePeerRpcs();
            _announcementUi?.Tick(Mathf.Clamp(_bannerSeconds.Value, 1f, 60f), _bannerFontSize.Value);
            // Everything below needs a server with a ZDO manager and the plugin enabled.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null || !Enabled.Value) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextScan) return;
            // The next scan time is set before scanning, so a scan that throws still waits a full
            // interval before the next attempt.
            _nextScan = now + DeathBanUtil.ScanInterval(_scanIntervalSeconds.Value);
            // Per-scan counters are zeroed here and filled in by ScanCharacters, then read by
            // RecordScanDiagnostics.
            _lastPeers = _lastZdoLookups = _lastDeadReads = _lastMissingZdos = 0; _peerLastTicks = _lookupLastTicks = 0;
            bool diagnostics = _diagnosticsEnabled.Value;
            long started = diagnostics ? Stopwatch.GetTimestamp() : 0;
            bool failed = false;
            try { ScanCharacters(now); }
            catch (Exception e)
            {
                failed = true;
                // Errors are logged at most once every 10 seconds, so a scan that fails every
                // interval does not flood the log.
                if (now >= _nextErrorLog) { _nextErrorLog = now + 10f; Log.LogError("Server death scan failed: " + e); }
            }
            finally
            {
                if (diagnostics) { long elapsed = Stopwatch.GetTimestamp() - started; RecordScanDiagnostics(now, elapsed, failed); }
            }
        }

        /// <summary>
        /// Works in two passes. The first records every peer that has a character and an account
        /// host. The second drops watches not seen for 30 seconds and reads the dead flag from each
        /// remaining character's ZDO. A death is registered only once per watch, and a ProcessDeath
        /// coroutine is started for it. Reason reports older than 15 seconds are pruned at the end.
        /// </summary>
        void ScanCharacters(float now)
        {
            bool trace = _diagnosticsEnabled.Value;
            long peerStarted = trace ? Stopwatch.GetTimestamp() : 0;
            try
            {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                _lastPeers++;
                // Peers without a spawned character, or with no resolvable host, are not tracked.
                if (peer.m_characterID == ZDOID.None) continue;
                string host = DeathBanUtil.GetPeerHost(peer);
                if (string.IsNullOrWhiteSpace(host)) continue;
                CharacterWatch watch;
                if (!_characters.TryGetValue(peer.m_characterID, out watch))
                {
                    // The name, host and sender UID are fixed when a character is first seen and
                    // are not updated later.
                    watch = new CharacterWatch { Sender = peer.m_uid, PlayerName = DeathBanUtil.GetPeerName(peer), Host = host };
                    _characters.Add(peer.m_characterID, watch);
                }
                // LastSeen advances only when the peer's host matches the one stored for that
                // character; otherwise the watch ages out after 30 seconds.
                if (watch.Host == host) watch.LastSeen = now;
            }
            }
            finally { if (trace) _peerLastTicks = Stopwatch.GetTimestamp() - peerStarted; }

            List<ZDOID> remove = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, CharacterWatch> item in _characters)
            {
                CharacterWatch watch = item.Value;
                // Watches unseen for over 30 seconds are collected and removed after the loop,
                // because removing from a dictionary while enumerating it throws.
                if (now - watch.LastSeen > 30f) { remove.Add(item.Key); continue; }
                // DeathRegistered keeps one dead character from starting more than one
                // ProcessDeath.
                if (watch.DeathRegistered) continue;

                // Use the ZDO itself as the primary indicator of death.
                bool dead = false; long read = trace ? Stopwatch.GetTimestamp() : 0;
                try
                {
                    // A missing ZDO is counted but not treated as death.
                    _lastZdoLookups++;
                    ZDO zdo = ZDOMan.instance.GetZDO(item.Key);
                    if (zdo == null) {
                        _lastMissingZdos++;
                    }
                    else { _lastDeadReads++; dead = zdo.GetBool(DeathBanUtil.DeadKey); }
                }
                finally { if (trace) _lookupLastTicks += Stopwatch.GetTimestamp() - read; }
                if (dead)
                {
                    // Admin exemption, BanOnDeath and pending-ban ownership are captured at the
                    // moment of death and handed to the coroutine.
                    bool exempt = !BanAdmins.Value && DeathBanUtil.IsAdmin(watch.Host);
                    bool banOnDeath = BanOnDeath.Value;
                    watch.DeathRegistered = true;
                    // HashSet.Add returns false when the host is already present. So banPending is
                    // true only when another death of the same account already owns the ban. In
                    // that case this coroutine only journals and announces.
                    bool banPending = !exempt && banOnDeath && !_pendingBans.Add(watch.Host);
                    Log.LogInfo(string.Format("Server death confirmed: player='{0}', id='{1}', character={2}, admin_exempt={3}.", Clean(watch.PlayerName), Clean(watch.Host), item.Key, exempt));
                    StartCoroutine(ProcessDeath(item.Key, watch.PlayerName, watch.Host, exempt, banOnDeath, banPending));
                }
            }
            // Deferred removals for the stale watches collected above.
            foreach (ZDOID id in remove) _characters.Remove(id);

            // Reports whose death was never confirmed by the server expire after 15 seconds, using
            // the same deferred removal.
            List<ZDOID> staleReports = new List<ZDOID>();
            foreach (KeyValuePair<ZDOID, ReasonReport> pair in _reports)
                if (now - pair.Value.ReceivedAt > 15f) staleReports.Add(pair.Key);
            foreach (ZDOID id in staleReports) _reports.Remove(id);
        }

        /// <summary>
        /// When the ZNet instance changes, i.e. a new session starts or the old one ends, all
        /// per-session state is discarded: coroutines, handlers, banner, watches, pending bans and
        /// reports. Afterwards, once per second, handlers are registered on any new peer
        /// connection. Connections that have gone are forgotten from the set without being
        /// unregistered.
        /// </summary>
        internal void EnsurePeerRpcs()
        {
            ZNet net = ZNet.instance;
            if (!ReferenceEquals(net, _registeredNet))
            {
                // Clearing _pendingBans right after stopping the coroutines removes any ownership
                // they held.
                StopAllCoroutines();
                UnregisterPeerRpcs();
                _announcementUi?.Dispose(); _announcementUi = null;
                _characters.Clear();
                _pendingBans.Clear();
                _reports.Clear();
                // Zero makes both the scan and the registration check run on the first frame of
                // the new session.
                _nextScan = _nextRpcCheck = 0f;
                ResetDiagnostics(Time.realtimeSinceStartup);
                _registeredNet = net;
            }
            if (net == null || Time.realtimeSinceStartup < _nextRpcCheck) return;
            _nextRpcCheck = Time.realtimeSinceStartup + 1f;
            HashSet<ZRpc> active = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in net.GetPeers())
                if (peer.m_rpc != null)
                {
                    active.Add(peer.m_rpc);
                    RegisterPeerRpc(peer);
                }
            _registeredPeers.RemoveWhere(rpc => !active.Contains(rpc));
        }

        /// <summary>
        /// Registers the reason handler and both announcement handlers once per connection. Each
        /// language lambda checks the local setting at receive time, so only one of the two
        /// incoming messages is shown.
        /// </summary>
        internal void RegisterPeerRpc(ZNetPeer peer)
        {
            if (peer?.m_rpc == null || _registeredPeers.Contains(peer.m_rpc)) return;
            peer.m_rpc.Register<ZDOID, string>(ReasonRpc, ReceiveReason);
            peer.m_rpc.Register<string, bool, bool>(AnnouncementRpc, (rpc, text, chat, banner) => { if (DeathMessageFormatter.UsesRussianNames()) ReceiveAnnouncement(rpc, text, chat, banner); });
            peer.m_rpc.Register<string, bool, bool>(EnglishAnnouncementRpc, (rpc, text, chat, banner) => { if (!DeathMessageFormatter.UsesRussianNames()) ReceiveAnnouncement(rpc, text, chat, banner); });
            _registeredPeers.Add(peer.m_rpc);
        }

        /// <summary>
        /// Removes this plugin's handlers from every connection it registered and forgets them all.
        /// </summary>
        void UnregisterPeerRpcs()
        {
            foreach (ZRpc rpc in _registeredPeers) { rpc.Unregister(ReasonRpc); rpc.Unregister(AnnouncementRpc); rpc.Unregister(EnglishAnnouncementRpc); }
            _registeredPeers.Clear();
        }

        /// <summary>
        /// Server handler for a client's death reason. It accepts a report only from a ready peer
        /// whose host and UID match the tracked watch, for a watch still open and seen within 30
        /// seconds. If the character is not yet tracked, the report must name the peer's current
        /// character. The first report per character wins, and at most 1024 are held. The reason
        /// alone never triggers a ban; it waits for ProcessDeath.
        /// </summary>
        void ReceiveReason(ZRpc rpc, ZDOID characterId, string reason)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || !Enabled.Value) return;
            try
            {
                ZNetPeer peer = DeathBanUtil.FindPeer(rpc);
                if (peer == null || !peer.IsReady() || characterId == ZDOID.None) return;
                string host = DeathBanUtil.GetPeerHost(peer);
                if (string.IsNullOrWhiteSpace(host)) return;
                CharacterWatch watch;
                if (_characters.TryGetValue(characterId, out watch))
                {
                    if (watch.Host != host || watch.Sender != peer.m_uid || watch.ReasonClosed || Time.realtimeSinceStartup - watch.LastSeen > 30f) return;
                }
                else if (peer.m_characterID != characterId) return;
                if (_reports.ContainsKey(characterId) || _reports.Count >= 1024) return;
                _reports[characterId] = new ReasonReport { Host = host, Reason = Clean(reason), ReceivedAt = Time.realtimeSinceStartup };
                Log.LogInfo("Death reason received: character=" + characterId + "; awaiting server ZDO confirmation.");
            }
            catch (Exception e) { Log.LogError("Death report processing failed: " + e); }
        }

        /// <summary>
        /// Called for the local player's death. On a server, meaning a host playing in their own
        /// world, it journals, announces and notifies immediately and never bans. On a client it
        /// sends the cause of death to the server. Any exception becomes a warning.
        /// </summary>
        internal void ReportLocalDeath(Player player)
        {
            if (ZNet.instance == null || player == null || player != Player.m_localPlayer) return;
            try
            {
                // The local host uses the fixed id "local-host" and is always marked exempt.
                if (ZNet.instance.IsServer())
                {
                    if (Enabled.Value)
                    {
                        string reason = DeathBanUtil.DescribeLastHit(player);
                        WriteDeath(player.GetPlayerName(), "local-host", reason, "local host (ban exempt)", true);
                        AnnounceDeath(player.GetPlayerName(), reason);
                        NotifyDeath(player.GetPlayerName(), "local-host", reason, "Хозяин локального мира — освобождён от бана", DateTimeOffset.Now);
                    }
                    return;
                }
                Log.LogInfo("Client death detected: " + Clean(player.GetPlayerName()));
                EnsurePeerRpcs();
                // Handlers are ensured first, then the reason is sent only if the server RPC
                // passes the server-connection check.
                ZRpc rpc = ZNet.instance.GetServerRPC();
                if (!DeathBanUtil.IsServerConnection(rpc)) { Log.LogWarning("Death report not sent: server connection unavailable."); return; }
                rpc.Invoke(ReasonRpc, player.GetZDOID(), DeathBanUtil.DescribeLastHit(player));
                Log.LogInfo("Death report sent on the server connection.");
            }
            catch (Exception e) { Log.LogWarning("Could not report death reason: " + e.Message); }
        }

        /// <summary>
        /// Coroutine for one confirmed death. It waits up to one second so the client's reason can
        /// arrive, then writes the journal and announcement. It stops without banning if the death
        /// is exempt, the plugin or BanOnDeath is off, or another coroutine already owns the ban.
        /// Otherwise it waits out the rest of the kick delay and tries the ban up to five times
        /// with doubling waits, then kicks. Every exit after the session check reports a status to
        /// Discord. Leaving the ZNet session, or losing server status, ends it silently.
        /// </summary>
        internal IEnumerator ProcessDeath(ZDOID characterId, string playerName, string host, bool exempt, bool banOnDeath, bool banPending)
        {
            ZNet deathNet = ZNet.instance;
            try
            {
            float start = Time.realtimeSinceStartup;
            DateTimeOffset diedAt = DateTimeOffset.Now;
            float delay = DeathBanUtil.KickDelay(KickDelaySeconds.Value);
            // The first wait is capped at one second. With a 3 s delay it waits 1 s here and about
            // 2 s more after the journal. With a 0 s delay, the code before the next yield runs
            // inside StartCoroutine itself.
            float first = Math.Min(1f, delay);
            if (first > 0f) yield return new WaitForSecondsRealtime(first);
            // Server death announcements must not depend on the optional ban or
            // Discord, so the journal and announcement are written before any
            // ban checks.

            if (!ReferenceEquals(ZNet.instance, deathNet) || deathNet == null || !deathNet.IsServer()) yield break;
            // Defaults used when no valid client reason arrived: an "unknown reason" text and a
            // source tag saying the reason was unavailable.
            string reason = "неизвестна (клиент не передал данные)"; string source = "server ZDO; reason=unavailable";
            ReasonReport report;
            // The report is used only if it came from the same host and within 15 seconds; it is
            // removed either way.
            if (_reports.TryGetValue(characterId, out report) && report.Host == host && Time.realtimeSinceStartup - report.ReceivedAt <= 15f)
            {
                reason = report.Reason;
                source = "server ZDO; reason=client report";
            }
            _reports.Remove(characterId);
            CharacterWatch watch;
            // Closing the watch makes ReceiveReason reject any later reason for this character.
            if (_characters.TryGetValue(characterId, out watch)) watch.ReasonClosed = true;
            WriteDeath(playerName, host, reason, source, exempt);
            AnnounceDeath(playerName, reason);
            // Each early exit below still sends Discord a status explaining why no ban was
            // applied.
            if (exempt) { NotifyDeath(playerName, host, reason, "Администратор — освобождён от бана", diedAt); yield break; }
            if (!Enabled.Value) { NotifyDeath(playerName, host, reason, "Бан не применён: мод отключён", diedAt); yield break; }
            if (!banOnDeath || !BanOnDeath.Value) { NotifyDeath(playerName, host, reason, "Бан не применён: BanOnDeath отключён", diedAt); yield break; }
            if (banPending) { NotifyDeath(playerName, host, reason, "Бан уже применяется после прошлой смерти", diedAt); yield break; }

            // The remaining delay subtracts the time already waited and spent journaling, so the
            // total from death to ban is about the configured delay.
            float remaining = delay - (Time.realtimeSinceStartup - start);
            if (remaining > 0f) yield return new WaitForSecondsRealtime(remaining);

            // Each attempt rechecks the session, the enable switches and admin status, since
            // config or the admin list may change during the waits.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                if (!ReferenceEquals(ZNet.instance, deathNet) || deathNet == null || !deathNet.IsServer()) yield break;
                if (!Enabled.Value) { NotifyDeath(playerName, host, reason, "Бан не применён: мод отключён", diedAt); yield break; }
                if (!BanOnDeath.Value) { NotifyDeath(playerName, host, reason, "Бан не применён: BanOnDeath отключён", diedAt); yield break; }
                bool applied = false;
                try
                {
                    if (!BanAdmins.Value && DeathBanUtil.IsAdmin(host)) { NotifyDeath(playerName, host, reason, "Администратор — освобождён от бана", diedAt); yield break; }
                    NativeAccountBan.Apply(host);
                    applied = true;
                }
                catch (Exception e) { Log.LogError(string.Format("Failed to death-ban '{0}' ({1}), attempt {2}/5: {3}", Clean(playerName), Clean(host), attempt + 1, e)); }
                if (!applied)
                {
                    if (attempt < 4)
                    {
                        // Retry waits double: 2, 4, 8 and 16 seconds after attempts 1 to 4. The
                        // fifth failure reports an error status instead.
                        yield return new WaitForSecondsRealtime(2f * (1 << attempt));
                        continue;
                    }
                    NotifyDeath(playerName, host, reason, "Ошибка применения бана после 5 попыток — проверьте лог сервера", diedAt);
                    yield break;
                }
                NotifyDeath(playerName, host, reason, "Забанен", diedAt);
                // The kick runs only after the ban succeeded and Discord was notified; a failed
                // kick is logged as a warning and leaves the ban in place.
                try { NativeAccountBan.Kick(host); }
                catch (Exception e) { Log.LogWarning("Death-ban applied, but fallback kick failed: " + e.GetType().Name); }
                Log.LogWarning("Death-ban applied and saved: player='" + Clean(playerName) + "', id='" + Clean(host) + "'.");
                yield break;
            }
            }
            finally
            {
                // Only the coroutine that added the host to _pendingBans removes it, so a
                // duplicate death cannot release another coroutine's claim.
                if (!exempt && banOnDeath && !banPending) _pendingBans.Remove(host);
            }
        }

        /// <summary>
        /// Normalizes text for logs, journal and display. Null becomes "unknown", CR/LF/tab become
        /// spaces and the length is capped at 512 characters. A 600-character reason keeps its
        /// first 512.
        /// </summary>
        static string Clean(string text)
        {
            if (text == null) return "unknown";
            text = text.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return text.Length <= 512 ? text : text.Substring(0, 512);
        }
        /// <summary>
        /// Appends one pipe-separated line to deaths.txt under the config folder, creating the
        /// folder if needed. The file is written as UTF-8 without a byte-order mark. The same line
        /// is also logged, and write errors are logged instead of thrown.
        /// </summary>
        static void WriteDeath(string name, string host, string reason, string source, bool exempt)
        {
            try
            {
                string dir = Path.Combine(Paths.ConfigPath, "ValheimDeathBan"); Directory.CreateDirectory(dir);
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss zzz} | player={1} | id={2} | reason={3} | source={4} | admin_exempt={5}", DateTimeOffset.Now, Clean(name), Clean(host), Clean(reason), source, exempt);
                File.AppendAllText(Path.Combine(dir, "deaths.txt"), line + Environment.NewLine, new UTF8Encoding(false));
                Log.LogInfo(line);
            }
            catch (Exception e) { Log.LogError("Failed to write death journal: " + e); }
        }

        /// <summary>
        /// Binds every config entry and subscribes the change handlers before taking the initial
        /// file snapshot and applying Harmony patches.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;
            EnforcerWhitelist.Initialize(Config);
            Enabled = Config.Bind("General", "Enabled", true, "Enable server death processing, the death journal and announcements. BanOnDeath controls account bans.");
            BanOnDeath = Config.Bind("General", "BanOnDeath", true, "Ban and disconnect accounts after confirmed deaths. If false, keep the journal, announcements and Discord notifications without banning or kicking. Server setting; existing bans are not removed.");
            KickDelaySeconds = Config.Bind("General", "KickDelaySeconds", 3f, "Seconds to wait after death before disconnecting the player.");
            BanAdmins = Config.Bind("General", "BanAdmins", false, "If false, players present in adminlist.txt are exempt from death bans.");
            // BepInEx clamps values outside 0.05–1 s for this entry.
            _scanIntervalSeconds = Config.Bind("General", "ScanIntervalSeconds", 0.25f, new ConfigDescription("Seconds between server player/death scans. Range: 0.05-1 second to sample before normal respawn removes the dead ZDO. Older larger values are clamped.", new AcceptableValueRange<float>(0.05f, 1f)));
            // A new interval takes effect immediately because the next scan time is zeroed.
            _scanIntervalSeconds.SettingChanged += OnScanIntervalChanged;
            _diagnosticsEnabled = Config.Bind("Diagnostics", "Enabled", true, "Enable server death-scan timing and periodic diagnostic logs.");
            _diagnosticsIntervalMinutes = Config.Bind("Diagnostics", "LogIntervalMinutes", 15f, new ConfigDescription("Minutes between server scan diagnostic logs. Range: 0.1-1440 minutes.", new AcceptableValueRange<float>(0.1f, 1440f)));
            _diagnosticsEnabled.SettingChanged += OnDiagnosticsChanged;
            _diagnosticsIntervalMinutes.SettingChanged += OnDiagnosticsChanged;
            // Starts the first diagnostics window at load time.
            ResetDiagnostics(Time.realtimeSinceStartup);
            _discordEnabled = Config.Bind("Discord", "Enabled", false, "Send death notifications to Discord from the server. Sends names and account IDs.");
            _webhookUrl = Config.Bind("Discord", "WebhookUrl", "", "Discord webhook URL. Server-only secret; never synced to clients. Empty disables sending.");
            _discord = new DiscordDeathNotifier(Log);
            _announceChat = Config.Bind("Announcements", "Chat", true, "Announce all confirmed deaths in shout-style chat (/s). Clients need Death Ban 1.2.7 or newer.");
            _announceBanner = Config.Bind("Announcements", "Banner", true, "Broadcast a large red Norse death banner. Clients need Death Ban 1.2.7 or newer.");
            _bannerSeconds = Config.Bind("Announcements", "BannerSeconds", 8f, "Client banner duration in seconds, clamped to 1-60. Multiple deaths are queued.");
            _bannerFontSize = Config.Bind("Announcements", "BannerFontSize", 60f, new ConfigDescription("Client banner font size. Long messages may shrink to half this size to fit. Range: 16-120. Default: 60.", new AcceptableValueRange<float>(16f, 120f)));
            RememberConfigFile();
            _harmony = new Harmony(GUID); _harmony.PatchAll();
            Log.LogInfo($"Valheim Death Ban {VERSION} loaded. Server ZDO death monitoring; client reports provide reasons only.");
        }
        void OnDiagnosticsChanged(object sender, EventArgs args) { ResetDiagnostics(Time.realtimeSinceStartup); }
        /// <summary>
        /// Zeroing _nextScan makes the next Update scan right away with the new interval.
        /// </summary>
        void OnScanIntervalChanged(object sender, EventArgs args) { _nextScan = 0f; }
        /// <summary>
        /// Unsubscribes config events, disposes the banner and Discord sender, removes RPC handlers
        /// and undoes the Harmony patches.
        /// </summary>
        void OnDestroy()
        {
            if (_scanIntervalSeconds != null) _scanIntervalSeconds.SettingChanged -= OnScanIntervalChanged;
            if (_diagnosticsEnabled != null) _diagnosticsEnabled.SettingChanged -= OnDiagnosticsChanged;
            if (_diagnosticsIntervalMinutes != null) _diagnosticsIntervalMinutes.SettingChanged -= OnDiagnosticsChanged;
            _announcementUi?.Dispose();
            _discord?.Dispose(); UnregisterPeerRpcs(); Instance = null; _harmony?.UnpatchSelf();
        }

        /// <summary>
        /// Server-side tracking for one character ZDOID. Sender and Host are fixed at first
        /// sighting and checked against incoming reasons. DeathRegistered stops a second
        /// ProcessDeath, and ReasonClosed stops later reasons once the death has been journaled.
        /// </summary>
        sealed class CharacterWatch
        {
            internal long Sender;
            internal string PlayerName;
            internal string Host;
            internal float LastSeen;
            internal bool DeathRegistered;
            internal bool ReasonClosed;
        }

        /// <summary>
        /// A client-reported reason awaiting server confirmation, with the sender's host and the
        /// receive time used for the 15-second expiry.
        /// </summary>
        sealed class ReasonReport
        {
            internal string Host;
            internal string Reason;
            internal float ReceivedAt;
        }
    }
}
