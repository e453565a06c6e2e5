// Stand-in for the host game's HoverText (global namespace): a fixed text shown when the player looks at the object.
using UnityEngine;

public class HoverText : MonoBehaviour, Hoverable
{
    public string m_text = "";

    public string GetHoverText() => Localization.instance.Localize(m_text);

    public string GetHoverName() => Localization.instance.Localize(m_text);
}
