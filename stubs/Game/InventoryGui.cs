// Stand-in for the host game's InventoryGui (global namespace): whether the inventory window is open, and on which container.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;

    public bool m_visible;

    // The container shown beside the player's inventory, if any.
    public Container m_currentContainer;

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    public void Show(Container container)
    {
        m_visible = true;
        m_currentContainer = container;
    }

    public void Hide()
    {
        m_visible = false;
        m_currentContainer = null;
    }
}
