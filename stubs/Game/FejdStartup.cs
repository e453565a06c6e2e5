// Stand-in for the host game's FejdStartup (global namespace): the start screen, which sets up its GUI on Awake.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public void Awake()
    {
        instance = this;
        SetupGui();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool m_guiReady;

    // Builds the start screen's texts in the selected language.
    public void SetupGui()
    {
        m_guiReady = Localization.instance != null;
    }
}
