// Stand-in for the host game's StoreGui (global namespace): the trade window; buying takes coins and gives the item, selling the reverse.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Keeps the trade state in fields, with no window behind it: Show stores the trader and fills
/// m_itemList from Trader.GetAvailableItems. It then writes the wares to the console rather than
/// drawing them. BuyItem and SellItem move coins and goods through the local player's inventory.
/// IsVisible reads only m_visible.
/// </summary>
public class StoreGui : MonoBehaviour
{
    public static StoreGui instance;

    public Trader m_trader;
    public Button m_buyButton;
    public Button m_sellButton;
    public ItemDrop m_coinPrefab;
    public List<Trader.TradeItem> m_itemList = new List<Trader.TradeItem>();
    public Trader.TradeItem m_selectedItem;
    public bool m_visible;

    public void Awake()
    {
        instance = this;
        // The buttons are bare Button components on new child objects, and nothing here connects
        // them to BuyItem or SellItem.
        m_buyButton = NewButton("BuyButton");
        m_sellButton = NewButton("SellButton");
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private Button NewButton(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        return go.AddComponent<Button>();
    }

    public static bool IsVisible() => instance != null && instance.m_visible;

    // Opens the store on the trader's wares.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show(Trader trader)
    {
        m_trader = trader;
        m_visible = true;
        FillList();
        var names = new List<string>();
        foreach (Trader.TradeItem item in m_itemList)
            names.Add(Localization.instance.Localize(item.m_prefab.m_itemData.m_shared.m_name) + " x" + item.m_stack + " (" + item.m_price + ")");
        System.Console.Out.WriteLine("[Store] " + Localization.instance.Localize(trader.m_name) + ": " + string.Join(", ", names));
    }

    public void Hide()
    {
        m_visible = false;
        m_trader = null;
        m_selectedItem = null;
    }

    public void FillList()
    {
        m_itemList = m_trader != null ? m_trader.GetAvailableItems() : new List<Trader.TradeItem>();
        if (m_selectedItem != null && !m_itemList.Contains(m_selectedItem)) m_selectedItem = null;
        if (m_selectedItem == null && m_itemList.Count > 0) m_selectedItem = m_itemList[0];
    }

    public void SelectItem(Trader.TradeItem item)
    {
        m_selectedItem = item;
    }

    public ItemDrop GetCoinPrefab()
    {
        if (m_coinPrefab == null && ObjectDB.instance != null)
        {
            GameObject coins = ObjectDB.instance.GetItemPrefab("Coins");
            if (coins != null) m_coinPrefab = coins.GetComponent<ItemDrop>();
        }
        return m_coinPrefab;
    }

    public int GetPlayerCoins()
    {
        ItemDrop coins = GetCoinPrefab();
        Player player = Player.m_localPlayer;
        if (coins == null || player == null) return 0;
        return player.GetInventory().CountItems(coins.m_itemData.m_shared.m_name);
    }

    // Buys the selected ware: its price in coins leaves the player's inventory and the ware goes in.
    public bool BuyItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop coins = GetCoinPrefab();
        Trader.TradeItem item = m_selectedItem;
        if (item == null || player == null || coins == null || item.m_prefab == null) return false;
        if (GetPlayerCoins() < item.m_price) return false;
        Inventory inventory = player.GetInventory();
        if (!inventory.CanAddItem(item.m_prefab.gameObject, item.m_stack)) return false;
        inventory.RemoveItem(coins.m_itemData.m_shared.m_name, item.m_price);
        inventory.AddItem(item.m_prefab.gameObject, item.m_stack);
        item.m_buyPlayerEffects.Create(player.transform.position, Quaternion.identity);
        m_trader.OnBought(item);
        return true;
    }

    // The first item in the player's inventory that the trader buys, or null.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetSellableItem()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (item.m_shared.m_value > 0) return item;
        return null;
    }

    // Sells the sellable item for its value in coins.
    public bool SellItem()
    {
        Player player = Player.m_localPlayer;
        ItemDrop.ItemData item = GetSellableItem();
        ItemDrop coins = GetCoinPrefab();
        if (player == null || item == null || coins == null) return false;
        int price = item.m_shared.m_value * item.m_stack;
        Inventory inventory = player.GetInventory();
        inventory.RemoveItem(item);
        inventory.AddItem(coins.gameObject, price);
        if (m_trader != null) m_trader.OnSold();
        return true;
    }
}
