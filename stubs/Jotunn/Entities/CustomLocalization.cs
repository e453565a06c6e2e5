// Stand-in for Jotunn's CustomLocalization (Jotunn.Entities): a mod's translations, per language.
using System;
using System.Collections.Generic;
using System.Text.Json;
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
            catch (Exception e) when (e is JsonException || e is InvalidOperationException)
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
            using (JsonDocument document = JsonDocument.Parse(json))
            {
                foreach (JsonProperty word in document.RootElement.EnumerateObject())
                {
                    if (word.Value.ValueKind == JsonValueKind.Null) continue;
                    result[word.Name] = word.Value.ValueKind == JsonValueKind.String ? word.Value.GetString() : word.Value.GetRawText();
                }
            }
            return result;
        }
    }
}
