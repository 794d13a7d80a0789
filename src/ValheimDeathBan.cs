/*
 * Gates remote joins on a dedicated server and writes native account bans. A Harmony prefix on
 * ZNet.IsAllowed asks EnforcerWhitelist.Allow, which finds the ValheimEnforcer plugin among
 * BepInEx's loaded plugins, reads its registered accounts through reflection, and then either
 * defers to the native check or refuses the join and journals it. NativeAccountBan.Apply rebuilds
 * the ban list from its file and has the list's own Save write a staged copy. It verifies that
 * copy, swaps it in with a backup, and restores the list's in-memory fields whatever the outcome.
 * A failed cloud rollback marks the path so later Apply calls refuse for the rest of the process,
 * and Kick disconnects connected peers whose host matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimDeathBan
{
    // Optional, reflection-only bridge. No Enforcer DLL is referenced.
    // Empty account set denies remote joins.
    internal static class EnforcerWhitelist
    {
        private static ConfigEntry<bool> integration;
        private static ConfigEntry<bool> whitelist;
        private static ConfigEntry<bool> exemptAdmins;
        /// <summary>
        /// Set once the missing-Enforcer warning is logged, so it is not repeated on every join;
        /// Allow clears it when Enforcer is found again, so a later disappearance warns again.
        /// </summary>
        private static bool warnedMissing;

        /// <summary>
        /// Must run before Allow; until then integration is null and Allow lets every join through
        /// to the native check.
        /// </summary>
        internal static void Initialize(ConfigFile config)
        {
            integration = config.Bind("Enforcer", "IntegrationEnabled", false,
                "Enable integration with the loaded ValheimEnforcer plugin. Required for the whitelist.");
            whitelist = config.Bind("Enforcer", "WhitelistEnabled", false,
                "Only allow Steam accounts already present in Enforcer's character database. Requires IntegrationEnabled and a loaded Enforcer. An empty database denies all remote accounts.");
            exemptAdmins = config.Bind("Enforcer", "WhitelistExemptAdmins", true,
                "Exempt accounts in the native adminlist.txt from the Enforcer whitelist. Does not bypass native bans or Enforcer's own checks.");
        }

        /// <summary>
        /// Returns null when no loaded plugin's assembly is named ValheimEnforcer, which makes
        /// Allow fail open. If that assembly lacks CharacterSaves it throws instead, which Allow
        /// turns into a rejected join.
        /// </summary>
        private static Type ResolveDatabase()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (info.Instance == null) continue;
                Assembly assembly = info.Instance.GetType().Assembly;
                if (!string.Equals(assembly.GetName().Name, "ValheimEnforcer", StringComparison.Ordinal)) continue;
                Type database = assembly.GetType("ValheimEnforcer.modules.character.CharacterSaves");
                if (database == null) throw new MissingMemberException("Enforcer CharacterSaves API unavailable");
                return database;
            }
            return null;
        }

        /// <summary>
        /// Returns a bare 17-digit ID or null. "Steam_" followed by 17 digits (prefix matched
        /// case-insensitively, after trimming) yields those digits, while any other length or a
        /// non-digit character yields null.
        /// </summary>
        private static string SteamAccount(string value)
        {
            if (value == null) return null;
            value = value.Trim();
            if (value.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase)) value = value.Substring(6);
            if (value.Length != 17) return null;
            foreach (char character in value) if (character < '0' || character > '9') return null;
            return value;
        }

        /// <summary>
        /// Returning true only defers to the game's own IsAllowed. The whitelist applies only when
        /// both settings are on and this instance is the server.
        /// </summary>
        internal static bool Allow(string host, string name)
        {
            if (integration == null || !integration.Value || !whitelist.Value || ZNet.instance == null || !ZNet.instance.IsServer()) return true;
            try
            {
                // The admin exemption is checked before the Enforcer lookup, so exempt admins
                // still join when the database call throws.
                if (exemptAdmins.Value && DeathBanUtil.IsAdmin(host)) return true;
                Type database = ResolveDatabase();
                if (database == null)
                {
                    if (!warnedMissing) { warnedMissing = true; ValheimDeathBanPlugin.Log.LogWarning("Enforcer whitelist inactive: ValheimEnforcer is not loaded."); }
                    return true;
                }
                warnedMissing = false;
                // Accounts must be a static parameterless method returning an enumerable. Items
                // that are not strings become null in SteamAccount and never match.
                MethodInfo accounts = database.GetMethod("Accounts", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
                if (accounts == null) throw new MissingMethodException("CharacterSaves.Accounts()");
                IEnumerable registered = accounts.Invoke(null, null) as IEnumerable;
                if (registered == null) throw new InvalidOperationException("Enforcer returned no account collection");
                string account = SteamAccount(host);
                bool found = false;
                // When the host is not a valid Steam ID, account is null and nothing can match, so
                // the join is refused even when the database is empty; the journal reason tells
                // the two cases apart.
                foreach (object item in registered)
                    if (account != null && string.Equals(account, SteamAccount(item as string), StringComparison.Ordinal)) found = true;
                if (found) return true;
                Journal(host, name, account == null ? "unsupported or invalid Steam account" : "account absent from Enforcer database");
                return false;
            }
            catch (Exception ex)
            {
                ValheimDeathBanPlugin.Log.LogError("Enforcer whitelist database check failed: " + ex);
                Journal(host, name, "Enforcer database unavailable; entry rejected");
                return false;
            }
        }

        /// <summary>
        /// Replaces line breaks and tabs so each rejection stays on one journal line, turns null
        /// into "unknown", and caps the text at 512 characters.
        /// </summary>
        private static string Clean(string value)
        {
            value = (value ?? "unknown").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            return value.Length <= 512 ? value : value.Substring(0, 512);
        }
        /// <summary>
        /// The entry always reaches the BepInEx log. A failed file append is only logged and does
        /// not change the rejection that Allow already decided.
        /// </summary>
        private static void Journal(string host, string name, string reason)
        {
            string entry = string.Format("{0:yyyy-MM-dd HH:mm:ss zzz} | player={1} | id={2} | rejected={3}", DateTimeOffset.Now, Clean(name), Clean(host), reason);
            ValheimDeathBanPlugin.Log.LogWarning("Enforcer whitelist: " + entry);
            try
            {
                string directory = Path.Combine(Paths.ConfigPath, "ValheimDeathBan");
                Directory.CreateDirectory(directory);
                File.AppendAllText(Path.Combine(directory, "whitelist_rejections.txt"), entry + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex) { ValheimDeathBanPlugin.Log.LogError("Could not write whitelist rejection journal: " + ex); }
        }
    }

    /// <summary>
    /// The first string parameter is passed to Allow as the host ID and the second as the player
    /// name.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "IsAllowed", new Type[] { typeof(string), typeof(string) })]
    internal static class EnforcerWhitelistJoinPatch
    {
        // Returning false skips the original method and forces the result to false; returning true
        // leaves the decision to the native check.
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(string __0, string __1, ref bool __result)
        {
            if (EnforcerWhitelist.Allow(__0, __1)) return true;
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Derives from IOException, so callers that catch IOException also catch the recovery case.
    /// </summary>
    internal sealed class BanRecoveryRequiredException : IOException
    {
        internal BanRecoveryRequiredException(string message, Exception inner = null) : base(message, inner) { }
    }

    // Stages the native ban list to a temporary file, verifies it, and commits it
    // with a .deathban-backup copy. On failure the in-memory list is restored and
    // the error is thrown.
    internal static class NativeAccountBan
    {
        /// <summary>
        /// Members are resolved once by reflection and are null if the game lacks them. Apply
        /// checks all of them except KickPeerMethod, which only Kick checks.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly FieldInfo BanListField = typeof(ZNet).GetField("m_bannedList", Flags);
        private static readonly FieldInfo LocationField = typeof(SyncedList).GetField("m_fileLocation", Flags);
        private static readonly FieldInfo EntriesField = typeof(SyncedList).GetField("m_list", Flags);
        private static readonly FieldInfo CommentsField = typeof(SyncedList).GetField("m_comments", Flags);
        private static readonly FieldInfo DateField = typeof(SyncedList).GetField("m_lastLoadDate", Flags);
        private static readonly MethodInfo SaveMethod = typeof(SyncedList).GetMethod("Save", Flags, null, Type.EmptyTypes, null);
        /// <summary>
        /// Ban-file paths whose cloud rollback failed; entries are never removed, so Apply keeps
        /// refusing those paths until the process restarts.
        /// </summary>
        private static readonly HashSet<string> RecoveryRequired = new HashSet<string>(StringComparer.Ordinal);
        private static readonly MethodInfo KickPeerMethod = typeof(ZNet).GetMethod("InternalKick", Flags, null, new[] { typeof(ZNetPeer) }, null);

        internal static void Apply(string host)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) throw new InvalidOperationException("Account bans require the server.");
            // Each entry occupies one line of the file, so blank IDs and IDs containing line
            // breaks are refused.
            if (string.IsNullOrWhiteSpace(host) || host.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                throw new ArgumentException("Invalid account ID.", "host");
            if (BanListField == null || LocationField == null || EntriesField == null || CommentsField == null ||
                DateField == null || SaveMethod == null) throw new MissingMemberException("Native ban list persistence API unavailable.");
            SyncedList list = BanListField.GetValue(znet) as SyncedList;
            if (list == null) throw new InvalidOperationException("Native ban list unavailable.");
            FileHelpers.FileLocation original = (FileHelpers.FileLocation)LocationField.GetValue(list);
            if (RecoveryRequired.Contains(original.m_path)) throw new BanRecoveryRequiredException("Ban-list storage requires recovery from .deathban-backup and a restart.");
            // The list is rebuilt from the file rather than from memory. Blank lines are dropped,
            // lines starting with "//" are kept as comments, and everything else is an entry.
            string before = Read(original);
            List<string> entries = new List<string>();
            List<string> comments = new List<string>();
            using (StringReader lines = new StringReader(before))
                for (string line; (line = lines.ReadLine()) != null;)
                    if (line.Length > 0)
                        (line.StartsWith("//", StringComparison.Ordinal) ? comments : entries).Add(line);
            // An ID that is already banned causes no write, but memory is still reloaded from the
            // file.
            if (entries.Contains(host)) { EntriesField.SetValue(list, entries); CommentsField.SetValue(list, comments); return; }
            entries.Add(host);
            object originalEntries = EntriesField.GetValue(list);
            object originalComments = CommentsField.GetValue(list);
            object originalDate = DateField.GetValue(list);
            // The GUID makes each staging file name unique, so leftovers or overlapping calls do
            // not collide.
            FileHelpers.FileLocation temporary = new FileHelpers.FileLocation(original.m_fileSource, original.m_path + ".deathban-new-" + Guid.NewGuid().ToString("N"));
            FileHelpers.FileLocation backup = new FileHelpers.FileLocation(original.m_fileSource, original.m_path + ".deathban-backup");
            bool committed = false;
            try
            {
                // Save writes to m_fileLocation, so pointing it at the temporary location lets the
                // game's own serializer stage the file without touching the real one.
                LocationField.SetValue(list, temporary);
                EntriesField.SetValue(list, entries);
                CommentsField.SetValue(list, comments);
                SaveMethod.Invoke(list, null);
                string after = Read(temporary);
                List<string> expectedText = new List<string>(comments);
                expectedText.AddRange(entries);
                // Expects comments first, then entries, each ending in a newline, after CRLF is
                // normalized. For example, comments ["// x"] and entries ["a","b"] must read "//
                // x\na\nb\n".
                if (after.Replace("\r\n", "\n") != string.Join("\n", expectedText) + "\n") throw new IOException("Staged ban list could not be verified.");
                // Detects a change to the real file made between the first read and the commit.
                if (Read(original) != before) throw new IOException("Ban list changed during save; retry required.");
                if (original.m_fileSource == FileHelpers.FileSource.Local)
                {
                    // File.Replace moves the staged file over the original and keeps the previous
                    // original as the backup.
                    File.Replace(temporary.m_path, original.m_path, backup.m_path);
                    committed = true;
                }
                else
                {
                    // Cloud storage gets no replace call here, so the backup is written and
                    // verified before the original is overwritten.
                    CopyCloud(original, backup);
                    if (Read(backup) != before) throw new IOException("Cloud backup could not be verified.");
                    try
                    {
                        CopyCloud(temporary, original);
                        if (Read(original) != after) throw new IOException("Cloud ban list could not be verified.");
                        committed = true;
                    }
                    catch (Exception uncertain)
                    {
                        try
                        {
                            CopyCloud(backup, original);
                            if (Read(original) != before) throw new IOException("Cloud rollback could not be verified.");
                        }
                        catch (Exception rollback) { RecoveryRequired.Add(original.m_path); throw new BanRecoveryRequiredException("Cloud rollback failed; recover .deathban-backup and restart. Further death-ban writes are stopped.", new AggregateException(uncertain, rollback)); }
                        throw;
                    }
                }
            }
            finally
            {
                // Location and load date are always restored. Memory gets the new lists only after
                // a commit and otherwise gets back the exact previous objects. Errors from
                // deleting the staging file are ignored, and after a local Replace that file no
                // longer exists.
                LocationField.SetValue(list, original);
                DateField.SetValue(list, originalDate);
                EntriesField.SetValue(list, committed ? entries : originalEntries);
                CommentsField.SetValue(list, committed ? comments : originalComments);
                try { FileHelpers.Delete(temporary.m_path, temporary.m_fileSource); } catch { }
            }
        }

        /// <summary>
        /// Reads the whole file as text through the game's FileReader, for either local or cloud
        /// storage.
        /// </summary>
        private static string Read(FileHelpers.FileLocation location)
        {
            using (FileReader reader = new FileReader(location.m_path, location.m_fileSource, FileHelpers.FileHelperType.Stream))
                return reader.m_stream.ReadToEnd();
        }

        /// <summary>
        /// Finds FileHelpers.Copy by its shape (five parameters, the second a FileSource) and
        /// passes the SameFileEnding enum value by name. A false return becomes an IOException, and
        /// no matching overload becomes a MissingMethodException.
        /// </summary>
        private static void CopyCloud(FileHelpers.FileLocation source, FileHelpers.FileLocation destination)
        {
            foreach (MethodInfo method in typeof(FileHelpers).GetMethods(BindingFlags.Public | BindingFlags.Static))
            {
                ParameterInfo[] p = method.GetParameters();
                if (method.Name != "Copy" || p.Length != 5 || p[1].ParameterType != typeof(FileHelpers.FileSource)) continue;
                object strategy = Enum.Parse(p[3].ParameterType, "SameFileEnding");
                if (!(bool)method.Invoke(null, new object[] { source.m_path, source.m_fileSource, destination.m_path, strategy, destination.m_fileSource })) throw new IOException("Cloud ban-list copy failed.");
                return;
            }
            throw new MissingMethodException("FileHelpers.Copy");
        }

        /// <summary>
        /// Does nothing off the server. It iterates over a copy of the peer list so kicking does
        /// not run against a changing collection, and it matches hosts by ordinal comparison, so
        /// the ID must match GetPeerHost's form exactly.
        /// </summary>
        internal static void Kick(string host)
        {
            ZNet znet = ZNet.instance;
            if (znet == null || !znet.IsServer()) return;
            if (KickPeerMethod == null) throw new MissingMethodException("ZNet.InternalKick(ZNetPeer)");
            foreach (ZNetPeer peer in znet.GetPeers().ToArray())
                if (string.Equals(DeathBanUtil.GetPeerHost(peer), host, StringComparison.Ordinal))
                    KickPeerMethod.Invoke(znet, new object[] { peer });
        }
    }
}
