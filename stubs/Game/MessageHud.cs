// Stand-in for the host game's MessageHud (global namespace): shows (records and prints) the centre and top-left messages.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    // A fade of a text queued for the next frame.
    public class CrossFadeText
    {
        public TMP_Text text;
        public float alpha;
        public float time;
    }

    public static MessageHud instance;

    public TMP_Text m_messageCenterText;
    public TMP_Text m_biomeFoundText;
    public float m_messageCenterFadeTime = 4f;
    public List<CrossFadeText> _crossFadeTextBuffer = new List<CrossFadeText>();

    // Every message shown, localized, with its kind ("Center", "TopLeft", "Biome").
    public List<KeyValuePair<string, string>> m_shown = new List<KeyValuePair<string, string>>();

    public void Awake()
    {
        instance = this;
        m_messageCenterText = NewText("CenterText");
        m_biomeFoundText = NewText("BiomeFoundText");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private TMP_Text NewText(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<TextMeshProUGUI>();
    }

    public void Update()
    {
        // Fades queued this frame start now; the text then fades on its own.
        foreach (CrossFadeText fade in _crossFadeTextBuffer)
            if (fade.text != null) fade.text.CrossFadeAlpha(fade.alpha, fade.time, false);
        _crossFadeTextBuffer.Clear();
    }

    /// <summary>
    /// In this stub a top-left message is only recorded and printed, and icon and priority are
    /// ignored; the game's HUD shows such messages in a queue with their icons.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool priority = false, bool localize = true)
    {
        if (localize && Localization.instance != null) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center && m_messageCenterText != null)
        {
            m_messageCenterText.text = text;
            m_messageCenterText.CrossFadeAlpha(1f, 0f, true);
            _crossFadeTextBuffer.Add(new CrossFadeText { text = m_messageCenterText, alpha = 0f, time = m_messageCenterFadeTime });
        }
        Record(type.ToString(), text);
    }

    /// <summary>
    /// playStinger is ignored here, whereas the game plays a short music cue when it is set.
    /// </summary>
    public void ShowBiomeFoundMsg(string text, bool playStinger)
    {
        if (Localization.instance != null) text = Localization.instance.Localize(text);
        if (m_biomeFoundText != null) m_biomeFoundText.text = text;
        Record("Biome", text);
    }

    private void Record(string kind, string text)
    {
        m_shown.Add(new KeyValuePair<string, string>(kind, text));
        System.Console.Out.WriteLine("[" + kind + "] " + text);
    }
}
