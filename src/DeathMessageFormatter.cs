/*
 * Turns a death reason into a one-line death sentence and resolves creature names through the
 * game's own localization files. Format takes a cause tag from square brackets in the reason, and
 * for player or enemy hits also reads the text after "; attacker=". Creature names come from two
 * static tables that LoadRussianTables fills by parsing the game's localization CSVs into
 * throwaway Localization instances through reflection; until that succeeds, lookups fall back to
 * unknown-creature labels and loading is retried at most every ten seconds. Every returned
 * sentence passes through Safe.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using System.Reflection;

namespace ValheimDeathBan
{
    internal static class DeathMessageFormatter
    {
        /// <summary>
        /// Names maps creature keys and English names to Russian names; EnglishNames maps keys,
        /// English names and Russian names to English names. Both ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase), EnglishNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static bool _loaded;
        private static float _nextLoad;
        private static bool _warned;
        internal static void InitializeRussianNames()
        {
            // After a failed attempt, calls within the next ten seconds return at once; after a
            // success no further loading runs.
            if (_loaded || UnityEngine.Time.realtimeSinceStartup < _nextLoad) return;
            _nextLoad = UnityEngine.Time.realtimeSinceStartup + 10f;
            LoadRussianTables();
        }
        internal static bool UsesRussianNames()
        {
            try
            {
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    // The first assembly that defines Localization decides the answer; if its
                    // instance is null the result is false.
                    Type t = asm.GetType("Localization"); if (t == null) continue;
                    object inst = t.GetField("m_instance", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null);
                    MethodInfo mi = t.GetMethod("GetSelectedLanguage", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
                    return inst != null && string.Equals(mi?.Invoke(inst, null) as string, "Russian", StringComparison.OrdinalIgnoreCase);
                }
            } catch { }
            return false;
        }
        internal static string Format(string player, string reason) { return Format(player, reason, UsesRussianNames()); }
        internal static string Format(string player, string reason, bool russian)
        {
            reason = reason ?? "";
            // Example: reason "x [Fall] y" gives l=2, r=7 and cause "Fall"; a reason without a
            // bracket pair gives an empty cause and the default sentence.
            int l = reason.IndexOf('['), r = reason.IndexOf(']');
            string cause = l >= 0 && r > l ? reason.Substring(l + 1, r - l - 1) : "";
            if (cause == "PlayerHit")
            {
                int a = reason.IndexOf("; attacker=", StringComparison.Ordinal);
                // 11 is the length of "; attacker=", so everything after it up to the end of the
                // reason becomes the attacker name.
                string attacker = a >= 0 ? reason.Substring(a + 11).Trim() : "";
                return Safe(string.IsNullOrWhiteSpace(attacker) ? "Неизвестный игрок убил игрока " + player : "Игрок " + attacker + " убил игрока " + player);
            }
            // The creature name leads the sentence; without an attacker marker an unknown-creature
            // label in the chosen language is used instead.
            if (cause == "EnemyHit") { int a = reason.IndexOf("; attacker=", StringComparison.Ordinal); return Safe((a >= 0 ? CreatureName(reason.Substring(a + 11).Trim(), russian) : (russian ? "Неизвестное существо" : "Unknown creature")) + " убивает " + player); }
            switch (cause)
            {
                case "Burning": case "CinderFire": return Safe(player + " сгорел");
                case "Freezing": return Safe(player + " замёрз");
                case "Poisoned": return Safe(player + " отравился");
                case "Fall": return Safe(player + " разбился");
                case "Tree": return Safe("Дерево придавило " + player);
                case "Drowning": return Safe(player + " утонул");
                default: return Safe(player + " усоп");
            }
        }
        private static string CreatureName(string value, bool russian)
        {
            InitializeRussianNames();
            string name;
            if ((russian ? Names : EnglishNames).TryGetValue(value.TrimStart('$'), out name)) return name;
            // Unresolved values are rejected when they look wrong for the language: for English,
            // raw keys (leading '$' or 'enemy_') and Cyrillic text; for Russian, anything without
            // Cyrillic. Example: with russian=false "Troll" is returned as is, while with
            // russian=true it becomes the unknown label.
            if (!russian ? (value.StartsWith("$", StringComparison.Ordinal) || value.StartsWith("enemy_", StringComparison.OrdinalIgnoreCase)) || HasCyrillic(value) : !HasCyrillic(value)) return russian ? "Неизвестное существо" : "Unknown creature";
            return value;
        }
        private static bool HasCyrillic(string value)
        {
            // U+0400 to U+04FF is the basic Cyrillic block.
            foreach (char ch in value) if (ch >= '\u0400' && ch <= '\u04FF') return true;
            return false;
        }
        private static void LoadRussianTables()
        {
            if (_loaded) return;
            try
            {
                Type t = null;
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies()) { t = asm.GetType("Localization"); if (t != null) break; }
                if (t == null) return;
                FieldInfo instance = t.GetField("m_instance", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static);
                if (instance != null && instance.GetValue(null) == null) return;
                object settings = t.GetField("m_localizationSettings", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Static)?.GetValue(null);
                if (settings == null) return;
                System.Collections.IEnumerable files = settings.GetType().GetProperty("Localizations", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)?.GetValue(settings, null) as System.Collections.IEnumerable;
                if (files == null) throw new MissingMemberException("LocalizationSettings.Localizations");
                MethodInfo load = t.GetMethod("LoadCSV", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance, null, new[] { typeof(UnityEngine.TextAsset), typeof(string) }, null);
                FieldInfo dict = t.GetField("m_translations", BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
                if (load == null || dict == null) throw new MissingMemberException("Localization.LoadCSV/m_translations");
                // Parse the game files into a separate instance so the running client's table is left untouched.
                object probe = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
                // LoadCSV fills m_translations, which an uninitialized object leaves empty, so it
                // gets a fresh dictionary first.
                dict.SetValue(probe, new Dictionary<string,string>());
                int loaded = 0;
                foreach (object file in files)
                {
                    UnityEngine.TextAsset asset = file as UnityEngine.TextAsset;
                    // Only assets for which LoadCSV reports success are counted; a count of zero
                    // throws so the attempt is retried later.
                    if (asset != null && (bool)load.Invoke(probe, new object[] { asset, "Russian" })) loaded++;
                }
                if (loaded == 0) throw new InvalidOperationException("No Russian localization files available");
                Dictionary<string,string> imported = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
                // Every dictionary-valued instance field is scanned, not only m_translations, so
                // any table LoadCSV writes is seen.
                foreach (FieldInfo field in t.GetFields(BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance)) {
                    System.Collections.IDictionary table = field.GetValue(probe) as System.Collections.IDictionary;
                    if (table == null) continue;
                    foreach (System.Collections.DictionaryEntry entry in table) {
                        string key = entry.Key as string, value = entry.Value as string;
                        if (key == null || string.IsNullOrWhiteSpace(value)) continue;
                        key = key.TrimStart('$');
                        // Only creature keys whose values contain Cyrillic are kept, which skips
                        // entries that are not Russian text.
                        if (!key.StartsWith("enemy_", StringComparison.OrdinalIgnoreCase) || !HasCyrillic(value)) continue;
                        imported[key] = value;
                    }
                }
                if (imported.Count == 0) throw new InvalidOperationException("Russian creature translation table is not ready");
                // Names is only written after the Russian import found entries, so a failed
                // attempt leaves it unchanged.
                foreach (KeyValuePair<string,string> e in imported) Names[e.Key] = e.Value;
                object englishProbe = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t);
                dict.SetValue(englishProbe, new Dictionary<string,string>());
                foreach (object file in files) { UnityEngine.TextAsset asset = file as UnityEngine.TextAsset; if (asset != null) load.Invoke(englishProbe, new object[] { asset, "English" }); }
                System.Collections.IDictionary englishTable = dict.GetValue(englishProbe) as System.Collections.IDictionary;
                int importedEnglish = 0;
                foreach (System.Collections.DictionaryEntry entry in englishTable) {
                    string key = entry.Key as string, value = entry.Value as string;
                    if (key == null || string.IsNullOrWhiteSpace(value)) continue;
                    key = key.TrimStart('$');
                    if (!key.StartsWith("enemy_", StringComparison.OrdinalIgnoreCase)) continue;
                    // Example: key enemy_a with English A and Russian Б adds
                    // EnglishNames[enemy_a]=A, EnglishNames[A]=A, EnglishNames[Б]=A and
                    // Names[A]=Б, so English names resolve in both languages.
                    EnglishNames[key] = value; EnglishNames[value] = value;
                    string ru;
                    if (Names.TryGetValue(key, out ru)) { Names[value] = ru; EnglishNames[ru] = value; }
                    importedEnglish++;
                }
                if (importedEnglish == 0) throw new InvalidOperationException("English creature translation table is not ready");
                // Set only after both tables imported at least one entry; any earlier throw leaves
                // it false so InitializeRussianNames retries.
                _loaded = true;
                ValheimDeathBanPlugin.Log.LogInfo("Loaded " + imported.Count + " Russian and " + importedEnglish + " English creature names from game localization.");
            }
            catch (Exception ex)
            {
                // Warns once; later failures stay silent while retries continue.
                if (!_warned) { _warned=true; ValheimDeathBanPlugin.Log.LogWarning("Russian creature names not loaded yet; using unknown-creature labels and retrying: "+ex.GetType().Name); }
            }
        }
        /// <summary>
        /// Splits CSV text into rows of cells: commas and line breaks separate only outside quotes,
        /// a doubled quote inside quotes is a literal quote, and CRLF counts as one break. Example:
        /// a,"b""c" followed by a newline yields one row [a, b"c]. A trailing line break adds no
        /// empty row, but a blank line in the middle yields a row with one empty cell.
        /// </summary>
        internal static List<List<string>> ParseCsv(string csv)
        {
            List<List<string>> rows = new List<List<string>>(); List<string> row = new List<string>(); var sb = new System.Text.StringBuilder(); bool quoted = false;
            for (int i = 0; i < csv.Length; i++)
            {
                char ch = csv[i];
                if (ch == '"') { if (quoted && i + 1 < csv.Length && csv[i+1] == '"') { sb.Append('"'); i++; } else quoted = !quoted; continue; }
                if (!quoted && (ch == ',' || ch == '\n' || ch == '\r'))
                {
                    row.Add(sb.ToString()); sb.Length = 0;
                    if (ch == ',') continue;
                    rows.Add(row); row = new List<string>(); if (ch == '\r' && i + 1 < csv.Length && csv[i+1] == '\n') i++; continue;
                }
                sb.Append(ch);
            }
            if (sb.Length > 0 || row.Count > 0) { row.Add(sb.ToString()); rows.Add(row); }
            return rows;
        }
        /// <summary>
        /// Flattens line breaks to spaces and swaps angle brackets for fullwidth forms, so names
        /// cannot add lines or form markup tags.
        /// </summary>
        private static string Safe(string text) { return text.Replace('\r',' ').Replace('\n',' ').Replace('<','＜').Replace('>','＞'); }
    }
}
