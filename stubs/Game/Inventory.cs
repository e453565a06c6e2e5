// Stand-in for the host game's Inventory (global namespace): a list of item stacks with a slot
// limit (width x height), stacking by the shared max stack size, matched by the shared name token.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    /// <summary>
    /// Stacks here are kept only in list order, with no slot position; in the game's Inventory each
    /// item holds a grid position that placement, the inventory GUI and saving rely on.
    /// </summary>
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = w;
        m_height = h;
    }

    public int GetEmptySlots()
    {
        return m_width * m_height - m_inventory.Count;
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }

    // ---- adding

    /// <summary>Room for this many of a prefab's item: free space in matching stacks plus empty slots.</summary>
    public bool CanAddItem(GameObject prefab, int amount = -1)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return false;
        }
        ItemDrop.ItemData data = drop.m_itemData;
        return FreeStackSpace(data.m_shared.m_name, data.m_quality, MaxStack(data)) >= (amount > 0 ? amount : data.m_stack);
    }

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        return FreeStackSpace(item.m_shared.m_name, item.m_quality, MaxStack(item)) >= (stack > 0 ? stack : item.m_stack);
    }

    private int FreeStackSpace(string name, int quality, int maxStack)
    {
        int space = GetEmptySlots() * maxStack;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name && item.m_quality == quality)
            {
                space += Mathf.Max(0, maxStack - item.m_stack);
            }
        }
        return space;
    }

    private static int MaxStack(ItemDrop.ItemData item)
    {
        return Mathf.Max(1, item.m_shared.m_maxStackSize);
    }

    /// <summary>Adds amount of a prefab's item, filling existing stacks first.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0 || !CanAddItem(prefab, amount))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        item.m_equipped = false;
        item.m_durability = item.GetMaxDurability();
        return AddItem(item);
    }

    /// <summary>Adds an item, merging it into stacks of the same name and quality where they have room.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item))
        {
            return false;
        }
        int maxStack = MaxStack(item);
        int left = item.m_stack;
        if (maxStack > 1)
        {
            foreach (ItemDrop.ItemData stack in m_inventory)
            {
                if (left <= 0)
                {
                    break;
                }
                if (stack.m_shared.m_name == item.m_shared.m_name && stack.m_quality == item.m_quality && stack.m_stack < maxStack)
                {
                    int moved = Mathf.Min(left, maxStack - stack.m_stack);
                    stack.m_stack += moved;
                    left -= moved;
                }
            }
        }
        bool first = true;
        while (left > 0)
        {
            ItemDrop.ItemData part = first ? item : item.Clone();
            first = false;
            part.m_stack = Mathf.Min(left, maxStack);
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        Changed();
        return true;
    }

    // ---- finding and counting

    public List<ItemDrop.ItemData> GetAllItems()
    {
        return m_inventory;
    }

    public void GetAllItems(ItemDrop.ItemData.ItemType type, List<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_itemType == type)
            {
                items.Add(item);
            }
        }
    }

    public List<ItemDrop.ItemData> GetEquippedItems()
    {
        List<ItemDrop.ItemData> equipped = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_equipped)
            {
                equipped.Add(item);
            }
        }
        return equipped;
    }

    public int NrOfItems()
    {
        return m_inventory.Count;
    }

    public bool ContainsItem(ItemDrop.ItemData item)
    {
        return m_inventory.Contains(item);
    }

    private static bool Matches(ItemDrop.ItemData item, string name, int quality)
    {
        return item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality);
    }

    /// <summary>
    /// The matchWorldLevel argument is ignored in this stub, so every stack of the name and quality
    /// is counted; the game's Inventory uses it to match items by world level.
    /// </summary>
    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (Matches(item, name, quality))
            {
                count += item.m_stack;
            }
        }
        return count;
    }

    /// <summary>The first stack with this name token (or prefab name when isPrefabName).</summary>
    public ItemDrop.ItemData GetItem(string name, int quality = -1, bool isPrefabName = false)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            bool named = isPrefabName
                ? item.m_dropPrefab != null && item.m_dropPrefab.name == name
                : item.m_shared.m_name == name;
            if (named && (quality < 0 || item.m_quality == quality))
            {
                return item;
            }
        }
        return null;
    }

    // ---- removing

    /// <summary>Takes amount items of this name, from the smallest stacks first.</summary>
    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        // The worldLevelBased argument is ignored in this stub, so any matching stack can be
        // taken; the game's Inventory uses it to pick stacks by world level.
        List<ItemDrop.ItemData> stacks = m_inventory.FindAll(item => Matches(item, name, itemQuality));
        stacks.Sort((a, b) => a.m_stack.CompareTo(b.m_stack));
        foreach (ItemDrop.ItemData stack in stacks)
        {
            if (amount <= 0)
            {
                break;
            }
            int taken = Mathf.Min(amount, stack.m_stack);
            stack.m_stack -= taken;
            amount -= taken;
            if (stack.m_stack <= 0)
            {
                m_inventory.Remove(stack);
            }
        }
        Changed();
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Remove(item))
        {
            return false;
        }
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item))
        {
            return false;
        }
        item.m_stack--;
        if (item.m_stack <= 0)
        {
            m_inventory.Remove(item);
        }
        Changed();
        return true;
    }

    public void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    // ---- saving

    public const int Version = 1;

    /// <summary>Writes every stack: prefab name, stack, durability, quality, variant, equipped, custom data.</summary>
    public void Save(ZPackage pkg)
    {
        // This stub writes its own layout with version 1. It has no grid position and no crafter
        // fields, which the game's inventory save includes, so the data it writes cannot be read
        // by the game's Inventory.Load.
        pkg.Write(Version);
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(BitConverter.SingleToInt32Bits(item.m_durability));
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_equipped);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    /// <summary>Reads what Save wrote; stacks whose prefab ObjectDB doesn't know are skipped.</summary>
    public void Load(ZPackage pkg)
    {
        int version = pkg.ReadInt();
        if (version != Version)
        {
            throw new InvalidOperationException("Unknown inventory version " + version);
        }
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            float durability = BitConverter.Int32BitsToSingle(pkg.ReadInt());
            int quality = pkg.ReadInt();
            int variant = pkg.ReadInt();
            bool equipped = pkg.ReadBool();
            Dictionary<string, string> customData = new Dictionary<string, string>();
            int pairs = pkg.ReadInt();
            for (int j = 0; j < pairs; j++)
            {
                string key = pkg.ReadString();
                customData[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                continue;
            }
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_durability = durability;
            item.m_quality = quality;
            item.m_variant = variant;
            item.m_equipped = equipped;
            item.m_customData = customData;
            m_inventory.Add(item);
        }
        Changed();
    }
}
