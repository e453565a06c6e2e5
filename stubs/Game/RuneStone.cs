// Stand-in for the host game's RuneStone (global namespace): a stone whose text is read, shown and kept among the reader's known texts.
using System.Collections.Generic;
using UnityEngine;

public class RuneStone : MonoBehaviour, Hoverable, Interactable
{
    public class RandomRuneText
    {
        public string m_topic = "";
        public string m_label = "";
        public string m_text = "";
    }

    public string m_name = "Rune stone";
    public string m_topic = "";
    public string m_label = "";
    public string m_text = "";
    public string m_locationName = "";
    public List<RandomRuneText> m_randomTexts = new List<RandomRuneText>();

    // Reads it: the text shows and the player keeps it.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        string topic = m_topic, label = m_label, text = m_text;
        if (m_randomTexts != null && m_randomTexts.Count > 0)
        {
            RandomRuneText pick = m_randomTexts[Random.Range(0, m_randomTexts.Count)];
            topic = pick.m_topic;
            label = pick.m_label;
            text = pick.m_text;
        }
        if (character is Player player) player.AddKnownText(label, text);
        if (TextViewer.instance != null) TextViewer.instance.ShowText(TextViewer.Style.Rune, topic, text, true);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_rune_read");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
