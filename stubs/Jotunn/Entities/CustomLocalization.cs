// Stand-in for Jotunn's CustomLocalization (Jotunn.Entities): a mod's translations, per language.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>Words by language, then by key (without the leading $).</summary>
        public Dictionary<string, Dictionary<string, string>> Translations { get; } =
            new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds the words of a JSON object of "key": "text" pairs for the language.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            Dictionary<string, string> words;
            try
            {
                words = ParseJson(fileContent);
            }
            catch (FormatException e)
            {
                Main.Log.LogError("Translations for " + language + " could not be read: " + e.Message);
                return;
            }
            AddTranslation(language, words);
        }

        public void AddTranslation(string language, Dictionary<string, string> words)
        {
            if (!Translations.TryGetValue(language, out Dictionary<string, string> have))
            {
                have = new Dictionary<string, string>();
                Translations[language] = have;
            }
            foreach (KeyValuePair<string, string> word in words)
            {
                have[word.Key.TrimStart('$')] = word.Value;
            }
            LocalizationManager.Instance.Changed(this, language);
        }

        /// <summary>A flat JSON object whose values are strings (numbers and true/false are taken as their text).</summary>
        public static Dictionary<string, string> ParseJson(string json)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            int i = 0;
            Skip(json, ref i);
            Expect(json, ref i, '{');
            Skip(json, ref i);
            if (Peek(json, i) == '}')
            {
                return result;
            }
            while (true)
            {
                Skip(json, ref i);
                string key = ReadString(json, ref i);
                Skip(json, ref i);
                Expect(json, ref i, ':');
                Skip(json, ref i);
                string value = Peek(json, i) == '"' ? ReadString(json, ref i) : ReadBare(json, ref i);
                if (value != null) result[key] = value;
                Skip(json, ref i);
                char c = Peek(json, i);
                i++;
                if (c == '}') return result;
                if (c != ',') throw new FormatException("',' or '}' expected at " + (i - 1));
            }
        }

        private static char Peek(string s, int i)
        {
            if (i >= s.Length) throw new FormatException("unexpected end");
            return s[i];
        }

        private static void Skip(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        private static void Expect(string s, ref int i, char c)
        {
            if (Peek(s, i) != c) throw new FormatException("'" + c + "' expected at " + i);
            i++;
        }

        private static string ReadBare(string s, ref int i)
        {
            int start = i;
            while (i < s.Length && s[i] != ',' && s[i] != '}' && !char.IsWhiteSpace(s[i])) i++;
            string text = s.Substring(start, i - start);
            if (text.Length == 0) throw new FormatException("value expected at " + start);
            return text == "null" ? null : text;
        }

        private static string ReadString(string s, ref int i)
        {
            Expect(s, ref i, '"');
            StringBuilder sb = new StringBuilder();
            while (true)
            {
                char c = Peek(s, i++);
                if (c == '"') return sb.ToString();
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                char e = Peek(s, i++);
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("bad \\u escape at " + i);
                        sb.Append((char)int.Parse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        i += 4;
                        break;
                    default: sb.Append(e); break;
                }
            }
        }
    }
}
