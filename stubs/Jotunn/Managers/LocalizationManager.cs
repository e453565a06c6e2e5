// Stand-in for Jotunn's LocalizationManager (Jotunn.Managers): feeds the mod's translations into the game's Localization.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private static LocalizationManager instance;
        public static LocalizationManager Instance => instance ?? (instance = new LocalizationManager());

        /// <summary>Stand-in API: forgets everything added (between tests).</summary>
        public static void Reset()
        {
            instance = null;
        }

        private readonly CustomLocalization localization = new CustomLocalization();

        /// <summary>The mod's translations; words added to it go straight into the game's Localization.</summary>
        public CustomLocalization GetLocalization()
        {
            return localization;
        }

        /// <summary>Called by CustomLocalization when words were added for the language.</summary>
        public void Changed(CustomLocalization changed, string language)
        {
            Localization game = Localization.instance;
            if (game == null) return;
            string selected = game.GetSelectedLanguage();
            // English is the fallback: its words go in unless the selected language has its own.
            if (language == selected || language == "English")
            {
                ApplyTranslations(game, selected);
            }
        }

        /// <summary>Stand-in API, called by the game's Localization when it sets up a language: adds
        /// the English words, then those of the language over them.</summary>
        public static void ApplyTranslations(Localization game, string language)
        {
            CustomLocalization words = Instance.localization;
            Add(game, words, "English");
            if (language != "English") Add(game, words, language);
        }

        private static void Add(Localization game, CustomLocalization words, string language)
        {
            if (!words.Translations.TryGetValue(language, out Dictionary<string, string> table)) return;
            foreach (KeyValuePair<string, string> word in table)
            {
                game.AddWord(word.Key, word.Value);
            }
        }
    }
}
