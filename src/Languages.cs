/*
 * Picks the table of interface texts for the current language and writes a template for
 * translators. On the first call to Current it fills one map of tables from the English and
 * Turkish tables the caller passes, then the built-in packs, then the .txt files of the language
 * folder. A file for a language that already has a table overrides only the keys it lists. Each
 * later call works out the wanted language from the config or the game's selection, and returns
 * the cached table until that name changes. Upper and WriteTemplate depend on state that Current
 * sets, so Current must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace GardeRio
{
    // Every text of the interface can be written in another language. English and Turkish are always there, the built-in
    // packs come next, and further tables are read from config/GardeRio/lang/<Language>.txt. A language that is not found
    // falls back to English.
    internal static class Languages
    {
        /// <summary>
        /// Keys ignore case, so a file named german.txt and a setting of GERMAN reach the same
        /// table.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consulted only when the wanted name has no table of its own; the table of the related
        /// language is used instead.
        /// </summary>
        private static readonly Dictionary<string, string> Relatives = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            {"Portuguese_European", "Portuguese_Brazilian"}
        };
        /// <summary>
        /// The name of the table really in use, with the casing stored in Tables, and English
        /// whenever the fallback is taken.
        /// </summary>
        internal static string Name { get; private set; } = "English";
        private static string _game = "English";
        /// <summary>
        /// Starting at -1 makes the first GameLanguage call ask the game at once, since
        /// realtimeSinceStartup is never below zero.
        /// </summary>
        private static float _nextAsk = -1f;
        private static bool _ready;
        /// <summary>
        /// The wanted name that _chosen was resolved for, kept even when that name fell back to
        /// English, so the lookup is not repeated.
        /// </summary>
        private static string _chosenFor;
        private static Dictionary<string, string> _chosen;
        private static bool _templateWritten;

        private static string Folder
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "GardeRio", "lang"); }
        }

        // English is used when there is no table for the wanted language or a relative of it.
        internal static Dictionary<string, string> Current(Dictionary<string, string> turkish, Dictionary<string, string> english)
        {
            if (!_ready)
            {
                // Set before loading, so the tables are filled only once; packs come after English
                // and Turkish and files last, so a file can add to or override any of them.
                _ready = true;
                Tables["English"] = english;
                Tables["Turkish"] = turkish;
                foreach (KeyValuePair<string, string> pack in LangPacks.All)
                    Tables[pack.Key] = Parse(pack.Value.Split('\n'));
                LoadFiles();
            }
            string wanted = Wanted();
            // The table is looked up only when the language changes, never per text.
            if (wanted == _chosenFor && _chosen != null)
                return _chosen;
            _chosenFor = wanted;
            string relative;
            // TryGetValue leaves _chosen null on a miss before the relative is tried; for example
            // Portuguese_European with no table tries Portuguese_Brazilian, and if neither exists
            // English is used.
            if (!Tables.TryGetValue(wanted, out _chosen) && !(Relatives.TryGetValue(wanted, out relative) && Tables.TryGetValue(relative, out _chosen)))
            {
                _chosen = english;
                Name = "English";
            }
            else
            {
                // Relatives[wanted] cannot throw here, because reaching this branch without a
                // table for wanted means the relative lookup succeeded.
                string found = Tables.ContainsKey(wanted) ? wanted : Relatives[wanted];
                Name = Tables.Keys.FirstOrDefault(key => string.Equals(key, found, StringComparison.OrdinalIgnoreCase)) ?? found;
            }
            return _chosen;
        }

        private static string Wanted()
        {
            // A null setting counts as empty. Empty or auto follows the game, tr and en are short
            // forms, and anything else, such as German, is taken as a language name as typed.
            string value = (Plugin.CfgLanguage.Value ?? "").Trim();
            if (value.Length == 0 || value.Equals("auto", StringComparison.OrdinalIgnoreCase))
                return GameLanguage();
            if (value.Equals("tr", StringComparison.OrdinalIgnoreCase))
                return "Turkish";
            if (value.Equals("en", StringComparison.OrdinalIgnoreCase))
                return "English";
            return value;
        }

        // The game's selected language, asked at most every two seconds: the game may not have picked it yet while the mod
        // is being set up.
        private static string GameLanguage()
        {
            // Real time is used, so the two-second spacing is not changed by the game's time
            // scale.
            float now = Time.realtimeSinceStartup;
            if (now < _nextAsk)
                return _game;
            _nextAsk = now + 2f;
            try
            {
                if (Localization.instance != null)
                {
                    string name = Localization.instance.GetSelectedLanguage();
                    // An empty answer keeps the last known name, which starts as English.
                    if (!string.IsNullOrEmpty(name))
                        _game = name;
                }
            }
            catch { }
            return _game;
        }

        private static Dictionary<string, string> Parse(IEnumerable<string> lines)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (string line in lines)
            {
                // The byte-order mark is trimmed as well, so the first line of a file saved with
                // one still parses.
                string text = line.Trim('\r', ' ', '\t', '\uFEFF');
                if (text.Length == 0 || text[0] == '#')
                    continue;
                // eq <= 0 drops lines with no = and lines that start with =. Only the first =
                // splits, so 'Hello=Hi = there' gives key Hello and value 'Hi = there'.
                int eq = text.IndexOf('=');
                if (eq <= 0)
                    continue;
                string key = text.Substring(0, eq).Trim();
                string value = text.Substring(eq + 1).Trim();
                // A line such as 'Key=' with nothing after the sign adds no empty text. A repeated
                // key keeps its last value.
                if (key.Length > 0 && value.Length > 0)
                    result[key] = value;
            }
            return result;
        }

        private static void LoadFiles()
        {
            try
            {
                if (!Directory.Exists(Folder))
                    return;
                // Only .txt files directly in the folder are read, and each file's name without
                // extension is its language name.
                foreach (string file in Directory.GetFiles(Folder, "*.txt"))
                {
                    string name = Path.GetFileNameWithoutExtension(file);
                    // Names starting with _ are skipped, which keeps the _template.txt written by
                    // WriteTemplate out of the tables.
                    if (string.IsNullOrEmpty(name) || name[0] == '_')
                        continue;
                    Dictionary<string, string> table = Parse(File.ReadAllLines(file, Encoding.UTF8));
                    if (table.Count == 0)
                        continue;
                    Dictionary<string, string> existing;
                    if (Tables.TryGetValue(name, out existing))
                    {
                        // Overrides are laid over a copy, so texts the file leaves out stay and
                        // the earlier dictionary, for English the caller's own, is not changed.
                        Dictionary<string, string> merged = new Dictionary<string, string>(existing);
                        foreach (KeyValuePair<string, string> pair in table)
                            merged[pair.Key] = pair.Value;
                        Tables[name] = merged;
                    }
                    else
                        Tables[name] = table;
                    Plugin.Log.LogInfo("Language file '" + Path.GetFileName(file) + "': " + table.Count + " texts for " + name + ".");
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so files after the one that failed are not loaded;
                // tables already loaded stay.
                Plugin.Log.LogWarning("Could not read the language files: " + ex.Message);
            }
        }

        // Written once into the language folder, so a translator has a list of every English text to replace.
        internal static void WriteTemplate()
        {
            if (_templateWritten)
                return;
            // Set before the work, so an attempt that returns early or fails is not repeated in
            // this process; called before Current, it finds no English table and never writes.
            _templateWritten = true;
            try
            {
                Dictionary<string, string> english;
                if (!Tables.TryGetValue("English", out english))
                    return;
                string path = Path.Combine(Folder, "_template.txt");
                const string head = "# " + Plugin.DisplayName + " " + Plugin.Version + " - every text of the interface, in English.";
                // The header carries the mod's version, so a template from the same version is
                // left alone and one from another version is rewritten.
                if (File.Exists(path) && File.ReadLines(path, Encoding.UTF8).FirstOrDefault() == head)
                    return;
                StringBuilder text = new StringBuilder();
                text.Append(head).Append('\n');
                text.Append("# To add a language, copy this file, name the copy after the game's name for that language\n");
                text.Append("# (German.txt, Polish.txt, Chinese.txt, Portuguese_Brazilian.txt ...) and translate the part after\n");
                text.Append("# each = sign. Keep {0}, {1} and {2} as they are: names and numbers are put there. A text you leave\n");
                text.Append("# out is shown in English. Built in already: English, Turkish, " + string.Join(", ", LangPacks.All.Keys) + ".\n");
                text.Append("# Files whose name starts with _ are not read. Restart the game after changing a file.\n\n");
                foreach (KeyValuePair<string, string> pair in english)
                    text.Append(pair.Key).Append('=').Append(pair.Value).Append('\n');
                Directory.CreateDirectory(Folder);
                // UTF8Encoding(false) writes no byte-order mark.
                File.WriteAllText(path, text.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write the language template: " + ex.Message);
            }
        }

        // Upper case that knows Turkish: the invariant ToUpper gives a dotless I for i.
        internal static string Upper(string text)
        {
            // Null becomes an empty string and an empty string is returned as it is.
            if (string.IsNullOrEmpty(text))
                return text ?? "";
            try
            {
                // With Turkish chosen, 'i' becomes the dotted capital 'İ'. If the tr-TR culture
                // cannot be created, the invariant rule below is used.
                if (string.Equals(Name, "Turkish", StringComparison.OrdinalIgnoreCase))
                    return text.ToUpper(new System.Globalization.CultureInfo("tr-TR"));
            }
            catch { }
            return text.ToUpperInvariant();
        }
    }
}
