// Stand-in for the host game's ItemDrop (global namespace): an item lying in the world, with its
// ItemData (stack, quality, durability) and the SharedData that all items of a kind share.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Bow,
            Shield,
            Helmet,
            Chest,
            Ammo,
            Legs,
            Hands,
            Trophy,
            TwoHandedWeapon,
            Torch,
            Misc,
            Shoulder,
            Utility,
            Tool,
            Fish,
            TwoHandedWeaponLeft,
        }

        [Serializable]
        public class SharedData
        {
            public enum AnimationState
            {
                Unarmed,
                OneHanded,
                TwoHanded,
                Bow,
                Shield,
                Torch,
            }

            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public ItemType m_itemType = ItemType.Misc;
            public AnimationState m_animationState;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public bool m_questItem;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public Material m_armorMaterial;

            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;

            public float m_armor;
            public float m_armorPerLevel;
            public float m_movementModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_attackForce = 30f;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public EffectList m_hitEffect = new EffectList();
            public EffectList m_blockEffect = new EffectList();

            public StatusEffect m_consumeStatusEffect;
            public StatusEffect m_equipStatusEffect;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;

            public float m_aiAttackRange = 2f;
            public float m_aiAttackRangeMin;
            public float m_aiAttackInterval = 2f;
            public bool m_aiPrioritized;
        }

        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();

        /// <summary>A copy with its own stack and custom data; the shared data stays shared.</summary>
        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            if (icons == null || icons.Length == 0)
            {
                return null;
            }
            return icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public bool IsWeapon()
        {
            ItemType type = m_shared.m_itemType;
            return type == ItemType.OneHandedWeapon || type == ItemType.Bow || type == ItemType.TwoHandedWeapon
                || type == ItemType.TwoHandedWeaponLeft || type == ItemType.Torch || type == ItemType.Tool;
        }

        public bool IsEquipable()
        {
            // Ammo is not equipable in this stub and falls to the default case, whereas the game's
            // ItemData counts ammo as equipable and Humanoid wears it in an ammo slot.
            switch (m_shared.m_itemType)
            {
                case ItemType.OneHandedWeapon:
                case ItemType.Bow:
                case ItemType.Shield:
                case ItemType.Helmet:
                case ItemType.Chest:
                case ItemType.Legs:
                case ItemType.Hands:
                case ItemType.TwoHandedWeapon:
                case ItemType.TwoHandedWeaponLeft:
                case ItemType.Torch:
                case ItemType.Shoulder:
                case ItemType.Utility:
                case ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public HitData.DamageTypes GetDamage()
        {
            HitData.DamageTypes damage = m_shared.m_damages;
            for (int i = 1; i < m_quality; i++)
            {
                damage.Add(m_shared.m_damagesPerLevel);
            }
            return damage;
        }

        public string GetTooltip()
        {
            return GetTooltip(this, m_quality, false, 0f, 0, true);
        }

        /// <summary>The text the inventory shows for an item: description, then its numbers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool showAll)
        {
            // In this stub the crafting, worldLevel and showAll arguments are ignored, and only a
            // short list of stats is written. The game's tooltip uses those arguments and lists
            // many more values, such as block and parry figures.
            SharedData shared = item.m_shared;
            StringBuilder text = new StringBuilder();
            text.Append(shared.m_description);
            text.Append("\n");
            if (shared.m_maxStackSize > 1)
            {
                int stack = stackOverride > 0 ? stackOverride : item.m_stack;
                text.AppendFormat("\n$item_stack: <color=orange>{0}/{1}</color>", stack, shared.m_maxStackSize);
            }
            text.AppendFormat("\n$item_weight: <color=orange>{0:0.0}</color>", shared.m_weight);
            if (shared.m_maxQuality > 1)
            {
                text.AppendFormat("\n$item_quality: <color=orange>{0}</color>", qualityLevel);
            }
            if (shared.m_useDurability)
            {
                text.AppendFormat("\n$item_durability: <color=orange>{0:0}/{1:0}</color>", item.m_durability, item.GetMaxDurability());
            }
            if (shared.m_food > 0f || shared.m_foodStamina > 0f)
            {
                text.AppendFormat("\n$item_food_health: <color=orange>{0:0}</color>", shared.m_food);
                text.AppendFormat("\n$item_food_stamina: <color=orange>{0:0}</color>", shared.m_foodStamina);
                text.AppendFormat("\n$item_food_duration: <color=orange>{0:0}s</color>", shared.m_foodBurnTime);
            }
            float damage = item.GetDamage().GetTotalDamage();
            if (damage > 0f)
            {
                text.AppendFormat("\n$inventory_damage: <color=orange>{0:0}</color>", damage);
            }
            if (item.IsWeapon() || shared.m_itemType == ItemType.Shield)
            {
                text.AppendFormat("\n$item_knockback: <color=orange>{0:0}</color>", shared.m_attackForce);
            }
            float armor = item.GetArmor();
            if (armor > 0f)
            {
                text.AppendFormat("\n$item_armor: <color=orange>{0:0}</color>", armor);
            }
            if (shared.m_movementModifier != 0f)
            {
                text.AppendFormat("\n$item_movement_modifier: <color=orange>{0:+0;-0}%</color>", shared.m_movementModifier * 100f);
            }
            if (shared.m_setStatusEffect != null && shared.m_setSize > 0)
            {
                text.AppendFormat("\n\n$item_seteffect (<color=orange>{0}</color> $item_parts):<color=orange>{1}</color>",
                    shared.m_setSize, shared.m_setStatusEffect.GetTooltipString());
            }
            return text.ToString();
        }
    }

    public static List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;
    public bool m_autoDestroy = true;
    [System.NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each drop gets its own stack; the shared data stays the kind's.
        m_itemData = m_itemData != null ? m_itemData.Clone() : new ItemData();
        // The item's kind is the ObjectDB prefab, not this copy (copying points the reference at the copy).
        GameObject kind = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (kind != null) m_itemData.m_dropPrefab = kind;
        s_instances.Add(this);
    }

    public void OnDestroy()
    {
        s_instances.Remove(this);
    }

    public void SetStack(int stack)
    {
        // This stub only sets the field; the game's ItemDrop also saves the new stack to its
        // network object, so other clients and reloads see it.
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
    }

    public void SetQuality(int quality)
    {
        // The quality is set only on the local copy here, without the network save that the game's
        // ItemDrop performs.
        m_itemData.m_quality = Mathf.Max(1, quality);
    }

    /// <summary>Puts the item into the character's inventory and takes the drop out of the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pickup(Humanoid character)
    {
        if (character == null || this == null)
        {
            return;
        }
        Inventory inventory = character.GetInventory();
        if (!inventory.CanAddItem(m_itemData))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_noroom", 0, null, false);
            return;
        }
        ItemData taken = m_itemData.Clone();
        taken.m_equipped = false;
        if (taken.m_dropPrefab == null && ObjectDB.instance != null)
        {
            taken.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        }
        inventory.AddItem(taken);
        character.Message(MessageHud.MessageType.TopLeft, "$msg_added " + m_itemData.m_shared.m_name, m_itemData.m_stack, m_itemData.GetIcon(), false);
        if (m_nview != null && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
        else
        {
            Destroy(gameObject);
        }
    }
}
