// Stand-in for Jotunn's ItemManager (Jotunn.Managers): items and status effects added to ObjectDB (items also to ZNetScene).
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager instance;
        public static ItemManager Instance => instance ?? (instance = new ItemManager());

        /// <summary>Stand-in API: forgets everything added (between tests).</summary>
        public static void Reset()
        {
            instance = null;
        }

        /// <summary>Added items by name.</summary>
        public Dictionary<string, CustomItem> Items { get; } = new Dictionary<string, CustomItem>();
        /// <summary>Added status effects by name.</summary>
        public Dictionary<string, CustomStatusEffect> StatusEffects { get; } = new Dictionary<string, CustomStatusEffect>();

        /// <summary>Keeps the item, adds its prefab to the PrefabManager (so ZNetScene and GetPrefab have it)
        /// and to ObjectDB's items (now if it is up, otherwise when it is). False when invalid or the name is taken.</summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || !customItem.IsValid())
            {
                Main.Log.LogWarning("ItemManager: not adding an invalid item " + customItem);
                return false;
            }
            string name = customItem.ItemPrefab.name;
            if (Items.ContainsKey(name))
            {
                Main.Log.LogWarning("ItemManager: an item named " + name + " was already added.");
                return false;
            }
            Items.Add(name, customItem);
            customItem.ItemDrop.m_itemData.m_dropPrefab = customItem.ItemPrefab;
            if (!PrefabManager.Instance.Prefabs.ContainsKey(name))
            {
                PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, customItem.FixReference));
            }
            RegisterItem(customItem);
            return true;
        }

        /// <summary>Keeps the effect and adds it to ObjectDB's status effects (now or when ObjectDB is up).</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || !customStatusEffect.IsValid())
            {
                Main.Log.LogWarning("ItemManager: not adding an invalid status effect " + customStatusEffect);
                return false;
            }
            string name = customStatusEffect.StatusEffect.name;
            if (StatusEffects.ContainsKey(name))
            {
                Main.Log.LogWarning("ItemManager: a status effect named " + name + " was already added.");
                return false;
            }
            StatusEffects.Add(name, customStatusEffect);
            RegisterStatusEffect(customStatusEffect);
            return true;
        }

        /// <summary>Puts every added item and status effect that ObjectDB lacks into it.</summary>
        public void RegisterAll()
        {
            foreach (CustomItem item in Items.Values) RegisterItem(item);
            foreach (CustomStatusEffect effect in StatusEffects.Values) RegisterStatusEffect(effect);
        }

        private static void RegisterItem(CustomItem item)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || item.ItemPrefab == null || db.m_items.Contains(item.ItemPrefab)) return;
            int hash = item.ItemPrefab.name.GetStableHashCode();
            if (db.GetItemPrefab(hash) != null)
            {
                Main.Log.LogWarning("ItemManager: ObjectDB already has an item named " + item.ItemPrefab.name + ", keeping that one.");
                return;
            }
            db.m_items.Add(item.ItemPrefab);
            db.UpdateRegisters();
        }

        private static void RegisterStatusEffect(CustomStatusEffect effect)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || effect.StatusEffect == null || db.m_StatusEffects.Contains(effect.StatusEffect)) return;
            if (db.GetStatusEffect(effect.StatusEffect.NameHash()) != null)
            {
                Main.Log.LogWarning("ItemManager: ObjectDB already has a status effect named " + effect.StatusEffect.name + ", keeping that one.");
                return;
            }
            db.m_StatusEffects.Add(effect.StatusEffect);
        }
    }
}
