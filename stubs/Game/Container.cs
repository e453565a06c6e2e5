// Stand-in for the host game's Container (global namespace): a chest with an inventory, filled from its default items on first use.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// A chest whose inventory is loaded from and saved to its ZDO, and filled from its drop table the
/// first time it is opened; in this stub Interact ignores m_checkGuardStone, unlike the game, which
/// does not open a guarded chest for a player without ward access.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public bool m_checkGuardStone;
    public DropTable m_defaultItems = new DropTable();

    [System.NonSerialized] public Inventory m_inventory;
    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public bool m_addedDefaultItems;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        // What the chest holds is kept in its ZDO ("addedDefaultItems", "items").
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO zdo = m_nview.GetZDO();
            m_addedDefaultItems = zdo.GetBool("addedDefaultItems", false);
            byte[] items = zdo.GetByteArray("items", null);
            if (items != null) m_inventory.Load(new ZPackage(items));
        }
        m_inventory.m_onChanged = Save;
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set("items", pkg.GetArray());
    }

    public Inventory GetInventory()
    {
        if (m_inventory == null) m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        return m_inventory;
    }

    // Opens the chest for the player; the default items are put in the first time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (!m_addedDefaultItems) AddDefaultItems();
        if (character == Player.m_localPlayer && InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public void AddDefaultItems()
    {
        m_addedDefaultItems = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set("addedDefaultItems", true);
        Inventory inventory = GetInventory();
        foreach (GameObject item in m_defaultItems.GetDropList()) inventory.AddItem(item, 1);
    }

    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    public string GetHoverName() => Localization.instance.Localize(m_name);
}
