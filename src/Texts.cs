/*
 * At start, LoadOwn adds the mod's translations to Jotunn's localization, from JSON resources
 * built into the assembly and from language folders beside the plugin. After the game sets up a
 * language, or sets up its start screen, flat JSON override files from a config folder are read
 * for the current language. Each pair is added to the game's Localization through its private
 * AddWord method. A small hand-written parser reads those override files. Get and Amount localize
 * a key and fill in numbered placeholders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;

namespace IslandsOfValheim
{
    // The mod's texts: the built-in translations, translation folders beside the plugin,
    // and per-language overrides from the config folder laid over the game's own.
    internal static class Texts
    {
        private const string Embedded = "IoV.Translations.";
        /// <summary>
        /// AddWord is private, so it is fetched once by reflection and invoked for each override
        /// word.
        /// </summary>
        private static readonly MethodInfo addWord = AccessTools.Method(typeof(Localization), "AddWord");
        /// <summary>
        /// The language overrides were last applied for, used only to avoid logging the count again
        /// for the same language.
        /// </summary>
        private static string appliedLanguage;

        internal static string OverrideFolder => Path.Combine(Path.Combine(Paths.ConfigPath, "IslandsOfValheim"), "Translations");

        internal static void LoadOwn()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            Assembly assembly = typeof(Texts).Assembly;
            int builtIn = 0;
            int loose = 0;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                if (!name.StartsWith(Embedded) || !name.EndsWith(".json"))
                {
                    continue;
                }
                // The language is the text between the prefix and ".json":
                // "IoV.Translations.English.json" gives "English".
                string language = name.Substring(Embedded.Length, name.Length - Embedded.Length - ".json".Length);
                using (Stream stream = assembly.GetManifestResourceStream(name))
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    localization.AddJsonFile(language, reader.ReadToEnd());
                }
                builtIn++;
            }

            // Beside the plugin: one folder per language, any number of files in each.
            string folder = Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location), "Translations");
            if (Directory.Exists(folder))
            {
                foreach (string languageFolder in Directory.GetDirectories(folder))
                {
                    foreach (string file in Directory.GetFiles(languageFolder, "*.json"))
                    {
                        // The folder's name is the language, and every JSON file inside is added
                        // to that one language.
                        localization.AddJsonFile(Path.GetFileName(languageFolder), File.ReadAllText(file, Encoding.UTF8));
                        loose++;
                    }
                }
            }
            // The warning appears only when neither source gave a single file.
            if (builtIn == 0 && loose == 0)
            {
                Plugin.Log.LogWarning("No translations found; the mod's texts will show as keys.");
            }
            Plugin.Debug("Loaded " + builtIn + " built-in and " + loose + " translation files");
        }

        // A text by its key, with {0}, {1}... filled in (each localized too).
        internal static string Get(string key, params string[] args)
        {
            Localization localization = Localization.instance;
            // The key is given without its "$"; Get adds it.
            string text = localization.Localize("$" + key);
            for (int i = 0; i < args.Length; i++)
            {
                // Each argument is localized before it goes in, and every occurrence of its
                // placeholder is replaced. Placeholders with no matching argument stay as written.
                text = text.Replace("{" + i + "}", localization.Localize(args[i]));
            }
            return text;
        }

        internal static string Amount(int amount, string itemToken)
        {
            // The count fills {0} and the item token {1}.
            return Get("iov_amount", amount.ToString(), itemToken);
        }

        private static void ApplyOverrides(Localization localization, string language)
        {
            if (localization == null || string.IsNullOrEmpty(language))
            {
                return;
            }
            string folder = Path.Combine(OverrideFolder, language);
            if (!Directory.Exists(folder))
            {
                return;
            }
            int count = 0;
            foreach (string file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    // Each file is parsed whole before any word is added, so a file that fails to
                    // parse adds nothing and the rest still load. A leading "$" on a key is
                    // dropped.
                    foreach (KeyValuePair<string, string> word in ParseFlatJson(File.ReadAllText(file, Encoding.UTF8)))
                    {
                        addWord.Invoke(localization, new object[] { word.Key.TrimStart('$'), word.Value });
                        count++;
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Could not read the translation file " + file + ": " + e.Message);
                }
            }
            // Both patches below can apply the same language, so the count is logged only when the
            // language changes.
            if (appliedLanguage != language)
            {
                Plugin.Log.LogInfo("Applied " + count + " translated texts from " + folder);
            }
            appliedLanguage = language;
        }

        // A flat JSON object of strings to strings; anything else is a FormatException.
        internal static Dictionary<string, string> ParseFlatJson(string json)
        {
            Dictionary<string, string> words = new Dictionary<string, string>();
            int i = 0;
            Skip(json, ref i);
            Expect(json, ref i, '{');
            Skip(json, ref i);
            // An empty object, "{}" with any whitespace, gives an empty dictionary.
            if (i < json.Length && json[i] == '}')
            {
                return words;
            }
            while (true)
            {
                Skip(json, ref i);
                string key = ReadString(json, ref i);
                Skip(json, ref i);
                Expect(json, ref i, ':');
                Skip(json, ref i);
                // A key that appears twice keeps its last value.
                words[key] = ReadString(json, ref i);
                Skip(json, ref i);
                // Without a comma the pairs end, and the closing brace must follow. A trailing
                // comma, as in {"a":"b",}, makes ReadString meet '}' and throw.
                if (i >= json.Length || json[i] != ',')
                {
                    break;
                }
                i++;
            }
            Expect(json, ref i, '}');
            return words;
        }

        private static void Skip(string s, ref int i)
        {
            // A byte-order mark is skipped like whitespace, so files saved with one still parse.
            while (i < s.Length && (char.IsWhiteSpace(s[i]) || s[i] == '\uFEFF'))
            {
                i++;
            }
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (i >= s.Length || s[i] != c)
            {
                throw new FormatException("expected '" + c + "' at position " + i);
            }
            i++;
        }

        /// <summary>
        /// A string ends at the first quote not preceded by a backslash; a backslash always takes
        /// the next character with it, so \" stays inside the string.
        /// </summary>
        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            StringBuilder text = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                char c = s[i++];
                if (c != '\\')
                {
                    text.Append(c);
                    continue;
                }
                // A backslash at the very end stops reading, and the closing-quote check then
                // throws.
                if (i >= s.Length)
                {
                    break;
                }
                char escaped = s[i++];
                switch (escaped)
                {
                    case 'n':
                        text.Append('\n');
                        break;
                    case 't':
                        text.Append('\t');
                        break;
                    case 'r':
                        text.Append('\r');
                        break;
                    case 'u':
                        text.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    default:
                        // Other escapes, such as \" , \\ and \/, add the escaped character itself.
                        text.Append(escaped);
                        break;
                }
            }
            Expect(s, ref i, '"');
            return text.ToString();
        }

        /// <summary>
        /// Runs after the game sets up a language; Priority.Last puts it after other postfixes on
        /// the same method.
        /// </summary>
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        private static class SetupLanguagePatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Localization __instance, string language)
            {
                ApplyOverrides(__instance, language);
            }
        }

        /// <summary>
        /// When the start screen's GUI is set up, the overrides are applied again for the selected
        /// language.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "SetupGui")]
        private static class SetupGuiPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix()
            {
                if (Localization.instance != null)
                {
                    ApplyOverrides(Localization.instance, Localization.instance.GetSelectedLanguage());
                }
            }
        }
    }
}
