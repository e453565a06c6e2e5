// Stand-in for the host game's TextsDialog (global namespace): the compendium, listing the local player's known texts.
using System.Collections.Generic;
using UnityEngine;

public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;

        public TextInfo(string topic, string text)
        {
            m_topic = topic;
            m_text = text;
        }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();
    public int m_selectionIndex;

    // The text open on the right-hand side.
    public TextInfo m_shownText;

    public bool m_visible;

    // Opens the dialog on the player's texts.
    public void Setup(Player player)
    {
        m_visible = true;
        FillTextList();
        if (m_texts.Count > 0) OnSelectText(m_texts[0]);
    }

    public void Hide()
    {
        m_visible = false;
    }

    public bool IsVisible() => m_visible;

    public void Update()
    {
        if (m_visible) UpdateGamepadInput();
    }

    // Rebuilds the list and keeps the selection inside it.
    public void FillTextList()
    {
        UpdateTextsList();
        if (m_selectionIndex >= m_texts.Count) m_selectionIndex = m_texts.Count - 1;
        if (m_selectionIndex < 0) m_selectionIndex = 0;
    }

    // The local player's known texts, localized, by topic.
    public void UpdateTextsList()
    {
        m_texts.Clear();
        Player player = Player.m_localPlayer;
        if (player == null) return;
        foreach (KeyValuePair<string, string> known in player.GetKnownTexts())
            m_texts.Add(new TextInfo(Localization.instance.Localize(known.Key.Replace("\u0016", "")),
                Localization.instance.Localize(known.Value.Replace("\u0016", ""))));
        m_texts.Sort((a, b) => string.CompareOrdinal(a.m_topic, b.m_topic));
    }

    public void OnSelectText(TextInfo text)
    {
        ShowText(text);
    }

    public void ShowText(TextInfo text)
    {
        m_shownText = text;
        int at = m_texts.IndexOf(text);
        if (at >= 0) m_selectionIndex = at;
        if (text != null) System.Console.Out.WriteLine("[Texts] " + text.m_topic + "\n" + text.m_text);
    }

    // Gamepad up and down move the selection.
    public void UpdateGamepadInput()
    {
        if (m_texts.Count == 0) return;
        int step = ZInput.GetButtonDown("JoyLStickDown") ? 1 : ZInput.GetButtonDown("JoyLStickUp") ? -1 : 0;
        if (step == 0) return;
        m_selectionIndex = Mathf.Clamp(m_selectionIndex + step, 0, m_texts.Count - 1);
        ShowText(m_texts[m_selectionIndex]);
    }
}
