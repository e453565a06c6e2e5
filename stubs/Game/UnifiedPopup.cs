// Stand-in for the host game's UnifiedPopup (global namespace): the popup stack, with PopupBase and PopupButtonCallback.
using System.Collections.Generic;
using UnityEngine;

public delegate void PopupButtonCallback();

public class PopupBase
{
}

// The popup stack: the top popup is the one shown.
public class UnifiedPopup : MonoBehaviour
{
    public static UnifiedPopup instance;

    public static List<PopupBase> m_popups = new List<PopupBase>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsAvailable() => instance != null;

    public static bool IsVisible() => m_popups.Count > 0;

    // The popup shown now, or null.
    public static PopupBase Current => m_popups.Count > 0 ? m_popups[m_popups.Count - 1] : null;

    public static void Push(PopupBase popup)
    {
        m_popups.Add(popup);
        if (popup is YesNoPopup question)
            System.Console.Out.WriteLine("[Popup] " + question.m_header + "\n" + question.m_text + " (yes/no)");
    }

    public static void Pop()
    {
        if (m_popups.Count > 0) m_popups.RemoveAt(m_popups.Count - 1);
    }
}
