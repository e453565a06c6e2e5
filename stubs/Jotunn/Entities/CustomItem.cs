// Stand-in for Jotunn's CustomItem (Jotunn.Entities): an item prefab (made from a base item or given) and its ItemDrop.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>Null when the base item was not found.</summary>
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public bool FixReference { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
            FixReference = fixReference;
        }

        /// <summary>Clones the game's (or an added) prefab basePrefabName as name and applies the config to it.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName);
            if (ItemPrefab == null)
            {
                return;
            }
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Main.Log.LogWarning("CustomItem " + name + ": base prefab " + basePrefabName + " has no ItemDrop.");
                return;
            }
            itemConfig?.Apply(ItemDrop);
        }

        public bool IsValid()
        {
            return ItemPrefab != null && ItemDrop != null;
        }

        public override string ToString()
        {
            return ItemPrefab != null ? ItemPrefab.name : "(no prefab)";
        }
    }
}
