/*
 * Decides on the server whether a joining account may connect, by checking its Steam ID against
 * the account list of a separately loaded ValheimEnforcer plugin found through reflection. Config
 * entries bound in Initialize control the check, and Allow reads them on every join. A Harmony
 * prefix on ZNet.IsAllowed calls Allow, and a false result ends the join before the game's own
 * check runs. Any account that is refused, including one refused because the lookup failed, is
 * written to the log and appended to a rejection journal file.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace ValheimDeathBan
{
  internal static class EnforcerWhitelist
  {
    /// <summary>
    /// Stays null until Initialize runs, and Allow treats null as integration switched off.
    /// </summary>
    static ConfigEntry<bool> integration;
    static ConfigEntry<bool> whitelist;
    static ConfigEntry<bool> exemptAdmins;
    /// <summary>
    /// Ensures the "not loaded" warning is written only once while Enforcer stays absent, and is
    /// cleared once Enforcer is found so a later absence warns again.
    /// </summary>
    static bool warnedMissing;
    internal static void Initialize(ConfigFile config)
    {
      integration = config.Bind("Enforcer", "IntegrationEnabled", false,
        "Enable integration with the loaded ValheimEnforcer plugin. Required for the whitelist.");
      whitelist = config.Bind("Enforcer", "WhitelistEnabled", false,
        "Only allow Steam accounts already present in Enforcer\'s character database. " +
        "Requires IntegrationEnabled and a loaded Enforcer. An empty database denies all remote accounts.");
      exemptAdmins = config.Bind("Enforcer", "WhitelistExemptAdmins", true,
        "Exempt accounts in the native adminlist.txt from the Enforcer whitelist. " +
        "Does not bypass native bans or Enforcer's own checks.");
    }
    /// <summary>
    /// Returns null only when no loaded plugin's assembly is named ValheimEnforcer. If that
    /// assembly lacks the CharacterSaves type, it throws instead, so Allow rejects the join.
    /// </summary>
    static Type ResolveDatabase()
    {
      foreach (PluginInfo info in Chainloader.PluginInfos.Values)
      {
        // Plugins whose Instance is null have no assembly to inspect.
        if (info.Instance == null) continue;
        Assembly assembly = info.Instance.GetType().Assembly;
        if (!String.Equals(assembly.GetName().Name, "ValheimEnforcer", StringComparison.Ordinal))
          continue;
        Type type = assembly.GetType("ValheimEnforcer.modules.character.CharacterSaves");
        if (type == null)
          throw new MissingMemberException("Enforcer CharacterSaves API unavailable");
        return type;
      }
      return null;
    }
    /// <summary>
    /// Turns an ID into a bare 17-digit Steam number, or returns null. For example, "
    /// Steam_12345678901234567 " becomes "12345678901234567", while a 16-digit or non-numeric value
    /// gives null. The prefix is matched case-insensitively.
    /// </summary>
    static string SteamAccount(string value)
    {
      if (value == null) return null;
      value = value.Trim();
      if (value.StartsWith("Steam_", StringComparison.OrdinalIgnoreCase))
        value = value.Substring(6);
      if (value.Length != 17) return null;
      foreach (char ch in value)
        if (ch < '0' || ch > '9') return null;
      return value;
    }
    /// <summary>
    /// Returns true, meaning allow and defer to the game's own check, whenever the integration or
    /// whitelist is off or this is not a server. Otherwise it allows only exempt admins and Steam
    /// IDs present in Enforcer's account list.
    /// </summary>
    internal static bool Allow(string host, string name)
    {
      if (integration == null || !integration.Value || !whitelist.Value ||
          ZNet.instance == null || !ZNet.instance.IsServer())
        return true;
      try
      {
        // The admin exemption is checked first, so admins get in even when Enforcer is missing or
        // broken.
        if (exemptAdmins.Value && DeathBanUtil.IsAdmin(host))
          return true;
        Type database = ResolveDatabase();
        if (database == null)
        {
          if (!warnedMissing)
          {
            warnedMissing = true;
            ValheimDeathBanPlugin.Log.LogWarning(
              "Enforcer whitelist inactive: ValheimEnforcer is not loaded.");
          }
          // With Enforcer absent the whitelist cannot be applied, so joins are allowed.
          return true;
        }
        warnedMissing = false;
        // Matches only a static, parameterless Accounts method, public or not.
        MethodInfo accounts = database.GetMethod("Accounts",
          BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (accounts == null)
          throw new MissingMethodException("CharacterSaves.Accounts()");
        IEnumerable collection = accounts.Invoke(null, null) as IEnumerable;
        if (collection == null)
          throw new InvalidOperationException("Enforcer returned no account collection");
        string steam = SteamAccount(host);
        bool authorized = false;
        // Database entries are normalized the same way as the host. A null host never matches, so
        // an empty database or a non-Steam ID is denied.
        foreach (object item in collection)
          if (steam != null && String.Equals(steam, SteamAccount(item as string), StringComparison.Ordinal))
            authorized = true;
        if (authorized)
          return true;
        // The reason tells apart an ID that is not a valid Steam ID from a valid one that is
        // simply not listed.
        Journal(host, name, steam == null ? "unsupported or invalid Steam account" : "account absent from Enforcer database");
        return false;
      }
      catch (Exception ex)
      {
        ValheimDeathBanPlugin.Log.LogError(
          "Enforcer whitelist database check failed: " + ex);
        Journal(host, name, "Enforcer database unavailable; entry rejected");
        return false;
      }
    }
    /// <summary>
    /// Turns null into "unknown", replaces line breaks and tabs with spaces so each journal entry
    /// stays on one line, and cuts the result to 512 characters.
    /// </summary>
    static string Clean(string value)
    {
      value = (value ?? "unknown").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
      return value.Length <= 512 ? value : value.Substring(0, 512);
    }
    static void Journal(string host, string name, string reason)
    {
      string entry = String.Format("{0:yyyy-MM-dd HH:mm:ss zzz} | player={1} | id={2} | rejected={3}",
        DateTimeOffset.Now, Clean(name), Clean(host), reason);
      ValheimDeathBanPlugin.Log.LogWarning("Enforcer whitelist: " + entry);
      // A failure to write the journal is only logged, so the rejection still stands.
      try
      {
        string directory = Path.Combine(Paths.ConfigPath, "ValheimDeathBan");
        Directory.CreateDirectory(directory);
        File.AppendAllText(Path.Combine(directory, "whitelist_rejections.txt"),
          entry + Environment.NewLine, new UTF8Encoding(false));
      }
      catch (Exception ex)
      {
        ValheimDeathBanPlugin.Log.LogError(
          "Could not write whitelist rejection journal: " + ex);
      }
    }
  }
  /// <summary>
  /// The prefix takes the arguments by position as __0 (host) and __1 (name), matching the string,
  /// string overload.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), "IsAllowed", new Type[] { typeof(string), typeof(string) })]
  static class EnforcerWhitelistJoinPatch
  {
    // Runs ahead of other prefixes on IsAllowed.
    [HarmonyPriority(Priority.First)]
    static bool Prefix(string __0, string __1, ref bool __result)
    {
      if (EnforcerWhitelist.Allow(__0, __1))
        return true;
      // Returning false skips the original method and any later prefixes, so the false __result
      // becomes the answer.
      __result = false;
      return false;
    }
  }
}
