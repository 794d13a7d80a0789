/*
 * Adds an account ID to the game's native ban list and checks that it reaches the list's file on
 * disk, using reflection to get at private ZNet and SyncedList members. Kick disconnects every
 * connected peer whose host matches an ID. Both methods work only on a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace ValheimDeathBan
{
  internal static class NativeAccountBan
  {
    /// <summary>
    /// These members are looked up once, and each is null if the game lacks it. Apply and Kick
    /// check for null before use.
    /// </summary>
    const BindingFlags InstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    static readonly FieldInfo BanListField = typeof(ZNet).GetField("m_bannedList", InstanceFlags);
    static readonly FieldInfo LocationField = typeof(SyncedList).GetField("m_fileLocation", InstanceFlags);
    static readonly MethodInfo SaveMethod = typeof(SyncedList).GetMethod("Save", InstanceFlags, null, Type.EmptyTypes, null);
    static readonly MethodInfo KickPeerMethod = typeof(ZNet).GetMethod("InternalKick", InstanceFlags, null, new[] { typeof(ZNetPeer) }, null);
    /// <summary>
    /// Throws instead of returning quietly when the ban cannot be made or confirmed, so callers
    /// know the ban failed.
    /// </summary>
    internal static void Apply(string host)
    {
      ZNet znet = ZNet.instance;
      if (znet == null || !znet.IsServer())
        throw new InvalidOperationException("Account bans require the server.");
      // CR and LF are refused because the ban file stores one ID per line.
      if (String.IsNullOrWhiteSpace(host) || host.IndexOfAny(new[] { '\r', '\n' }) >= 0)
        throw new ArgumentException("Invalid account ID.", "host");
      if (BanListField == null || LocationField == null || SaveMethod == null)
        throw new MissingMemberException("Native ban list persistence API unavailable.");
      SyncedList bans = BanListField.GetValue(znet) as SyncedList;
      if (bans == null)
        throw new InvalidOperationException("Native ban list unavailable.");
      bans.Add(host);
      // Snapshots the whole in-memory list, so the disk check confirms every existing entry and
      // not just the new one.
      string[] expected = bans.GetList().ToArray();
      if (Array.IndexOf(expected, host) < 0)
        throw new IOException("Account ID disappeared from the native ban list.");
      // Skips Save when the file already holds every expected entry.
      if (IsPersisted(bans, expected)) return;
      SaveMethod.Invoke(bans, null);
      if (!IsPersisted(bans, expected))
        throw new IOException("Native ban list could not be verified in storage.");
    }
    /// <summary>
    /// Returns true only if every expected ID appears as an exact line in the file. Empty lines and
    /// lines starting with "//" are ignored, and extra lines in the file don't matter.
    /// </summary>
    static bool IsPersisted(SyncedList list, string[] expected)
    {
      FileHelpers.FileLocation location = (FileHelpers.FileLocation)LocationField.GetValue(list);
      HashSet<string> persisted = new HashSet<string>(StringComparer.Ordinal);
      using (FileReader reader = new FileReader(location.m_path, location.m_fileSource, FileHelpers.FileHelperType.Vanilla))
      {
        string line;
        while ((line = reader.m_stream.ReadLine()) != null)
          if (line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal))
            persisted.Add(line);
      }
      foreach (string value in expected)
        if (!persisted.Contains(value))
          return false;
      return true;
    }
    internal static void Kick(string host)
    {
      ZNet znet = ZNet.instance;
      if (znet == null || !znet.IsServer()) return;
      if (KickPeerMethod == null)
        throw new MissingMethodException("ZNet.InternalKick(ZNetPeer)");
      // Loops over a copy of the peer list, since kicking may change the live list. Every peer
      // with a matching host is kicked, not just the first.
      foreach (ZNetPeer peer in znet.GetPeers().ToArray())
        if (String.Equals(DeathBanUtil.GetPeerHost(peer), host, StringComparison.Ordinal))
          KickPeerMethod.Invoke(znet, new object[] { peer });
    }
  }
}
