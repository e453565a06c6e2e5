// Stand-in for Jotunn's ItemConfig (Jotunn.Configs): what a new item changes on its prefab's shared data.
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        /// <summary>The display name (a $token); null keeps the base item's.</summary>
        public string Name { get; set; }
        /// <summary>The description (a $token); null keeps the base item's.</summary>
        public string Description { get; set; }
        /// <summary>Negative keeps the base item's weight.</summary>
        public float Weight { get; set; } = -1f;
        /// <summary>Zero or less keeps the base item's stack size.</summary>
        public int StackSize { get; set; } = -1;

        public void Apply(ItemDrop itemDrop)
        {
            ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Weight >= 0f) shared.m_weight = Weight;
            if (StackSize > 0) shared.m_maxStackSize = StackSize;
        }
    }
}
