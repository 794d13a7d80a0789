// Stand-in for the game's characters (Character, Player, HitData), its chat (Terminal, Chat, Talker),
// its HUD (MessageHud) and its localization (Localization, loaded from localization.csv).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    internal HitData m_lastHit;
}

public sealed class Player : Character
{
    public static Player m_localPlayer;
    internal string m_playerName = "";
    internal ZDOID m_zdoid = ZDOID.None;
    public string GetPlayerName() { return m_playerName; }
    public ZDOID GetZDOID() { return m_zdoid; }

    // The character's ZDO is marked dead; a client's server learns it at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnDeath()
    {
        // Only the ZDO flag, the server call and a log line happen here; the game's Player.OnDeath
        // does more, such as leaving a tombstone that holds the inventory.
        ZDOMan.instance.GetZDO(m_zdoid)?.Set(ZDOVars.s_dead, true);
        ZNet.instance?.GetServerRPC()?.Invoke("Dead", m_zdoid);
        Console.WriteLine("[Game] " + m_playerName + " died.");
    }

    // A new character, so a new ZDOID.
    internal void Respawn()
    {
        ZDOMan.instance.DestroyZDO(m_zdoid);
        m_zdoid = new ZDOID(m_zdoid.UserID, m_zdoid.ID + 1);
        ZDOMan.instance.CreateZDO(m_zdoid);
        ZNet.instance?.GetServerRPC()?.Invoke("Character", m_zdoid);
        Console.WriteLine("[Game] " + m_playerName + " respawned.");
    }
}

public sealed class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, AshlandsLava, Incinerator, DrawBridge }
    public HitType m_hitType;
    internal Character m_attacker;
    /// <summary>
    /// The attacker is kept as a direct reference here; the game's HitData keeps the attacker's
    /// ZDOID and finds the character from it when asked.
    /// </summary>
    public Character GetAttacker() { return m_attacker; }
}

public static class Talker
{
    public enum Type { Shout }
}

public class Terminal : MonoBehaviour
{
    public void AddString(string user, string text, Talker.Type type, bool timestamp) { Console.WriteLine("[Chat] " + user + ": " + text); }
}

public sealed class Chat : Terminal
{
    public static Chat instance;
    float m_hideTimer = 10f;
    void Awake() { instance = this; }
}

public sealed class MessageHud : MonoBehaviour
{
    public static MessageHud instance;
    TextMeshProUGUI m_messageCenterText;
    void Awake()
    {
        instance = this;
        GameObject center = new GameObject("CenterMessage", typeof(RectTransform), typeof(CanvasRenderer));
        center.SetActive(false);
        center.transform.parent = transform;
        m_messageCenterText = center.AddComponent<TextMeshProUGUI>();
        m_messageCenterText.font = new TMP_FontAsset { name = "AveriaSerifLibre-Bold" };
        new TMP_FontAsset { name = "Valheim-Norsebold" };
    }
}

public sealed class LocalizationSettings
{
    public List<TextAsset> Localizations { get; } = new List<TextAsset>();
}

public sealed class Localization
{
    public static Localization m_instance;
    static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    Dictionary<string, string> m_translations = new Dictionary<string, string>();
    string m_language;

    internal Localization(string language, string csvPath)
    {
        m_language = language;
        if (m_localizationSettings.Localizations.Count == 0) m_localizationSettings.Localizations.Add(new TextAsset(File.ReadAllText(csvPath)));
        foreach (TextAsset file in m_localizationSettings.Localizations) LoadCSV(file, language);
        m_instance = this;
    }

    public string GetSelectedLanguage() { return m_language; }

    // Rows of key,language...; the first row names the languages. Touches nothing but m_translations.
    public bool LoadCSV(TextAsset file, string language)
    {
        string[] rows = file.text.Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        int column = Array.IndexOf(rows[0].Split(','), language);
        if (column < 1) return false;
        foreach (string row in rows)
        {
            string[] cells = row.Split(',');
            if (row != rows[0] && cells.Length > column) m_translations[cells[0]] = cells[column];
        }
        return true;
    }
}
