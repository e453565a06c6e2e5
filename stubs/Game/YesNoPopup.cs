// Stand-in for the host game's YesNoPopup (global namespace): a yes/no question; answering calls the button's callback.
public class YesNoPopup : PopupBase
{
    public string m_header;
    public string m_text;
    public PopupButtonCallback m_yesCallback;
    public PopupButtonCallback m_noCallback;

    public YesNoPopup(string header, string text, PopupButtonCallback yesCallback, PopupButtonCallback noCallback, bool localizeText = true, bool localizeHeader = true)
    {
        m_header = localizeHeader ? Localization.instance.Localize(header) : header;
        m_text = localizeText ? Localization.instance.Localize(text) : text;
        m_yesCallback = yesCallback;
        m_noCallback = noCallback;
    }

    public void Yes() => m_yesCallback?.Invoke();

    public void No() => m_noCallback?.Invoke();
}
