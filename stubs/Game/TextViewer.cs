// Stand-in for the host game's TextViewer (global namespace): the full-screen text (rune, raven, intro) shown and printed.
using UnityEngine;

/// <summary>
/// Stores the text and prints it to the console instead of showing it; m_autoHide is kept, but
/// nothing here ever hides the text by itself.
/// </summary>
public class TextViewer : MonoBehaviour
{
    public enum Style
    {
        Rune,
        Intro,
        Raven,
        Normal
    }

    public static TextViewer instance;

    // The raven's part of the screen.
    public GameObject m_ravenRoot;

    public bool m_visible;
    public bool m_autoHide;
    public Style m_style;
    public string m_topic;
    public string m_text;

    public void Awake()
    {
        instance = this;
        m_ravenRoot = new GameObject("RavenRoot");
        m_ravenRoot.AddComponent<RectTransform>();
        m_ravenRoot.transform.SetParent(transform, false);
        m_ravenRoot.SetActive(false);
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowText(Style style, string topic, string text, bool autoHide)
    {
        m_style = style;
        m_topic = Localization.instance.Localize(topic);
        m_text = Localization.instance.Localize(text);
        m_autoHide = autoHide;
        m_visible = true;
        m_ravenRoot.SetActive(style == Style.Raven);
        System.Console.Out.WriteLine("[" + style + "] " + m_topic + "\n" + m_text);
    }

    public void Hide()
    {
        m_visible = false;
        m_ravenRoot.SetActive(false);
    }

    public bool IsVisible() => m_visible;
}
