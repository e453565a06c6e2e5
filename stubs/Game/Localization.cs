// Stand-in for the host game's Localization (global namespace): the words of the selected language; Localize replaces $tokens.
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    // Made on first use, set up for the selected language as the game does.
    public static Localization instance
    {
        get
        {
            if (m_instance == null) Initialize();
            return m_instance;
        }
    }

    // Translations by key (without the leading $).
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string m_language = "English";

    // The language the player chose; the game keeps it in its settings.
    public static string m_selectedLanguage = "English";

    public static void Initialize()
    {
        m_instance = new Localization();
        m_instance.SetupLanguage(m_selectedLanguage);
    }

    public string GetSelectedLanguage() => m_selectedLanguage;

    // Called when the game sets up a language. The game loads its own words here (the
    // stand-in has none, so the words added so far stay); then Jotunn adds the mods' words.
    public bool SetupLanguage(string language)
    {
        m_language = language;
        Jotunn.Managers.LocalizationManager.ApplyTranslations(this, language);
        return true;
    }

    public void AddWord(string key, string value)
    {
        m_translations[key] = value;
    }

    // Replaces every $token with its translation; a token without one stays as it is.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            int end = i + 1;
            if (c == '$')
            {
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            }
            if (c != '$' || end == i + 1)
            {
                result.Append(c);
                i++;
                continue;
            }
            string word = text.Substring(i + 1, end - i - 1);
            if (m_translations.TryGetValue(word, out string translated)) result.Append(translated);
            else result.Append(text, i, end - i);
            i = end;
        }
        return result.ToString();
    }
}
