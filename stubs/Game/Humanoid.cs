// Stand-in for the host game's Humanoid (global namespace): a character with an inventory,
// equipment slots (shown through VisEquipment), default items and weapon attacks.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public EffectList m_consumeItemEffects = new EffectList();
    public EffectList m_equipEffects = new EffectList();

    [System.NonSerialized] public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    [System.NonSerialized] public ItemDrop.ItemData m_rightItem;
    [System.NonSerialized] public ItemDrop.ItemData m_leftItem;
    [System.NonSerialized] public ItemDrop.ItemData m_chestItem;
    [System.NonSerialized] public ItemDrop.ItemData m_legItem;
    [System.NonSerialized] public ItemDrop.ItemData m_helmetItem;
    [System.NonSerialized] public ItemDrop.ItemData m_shoulderItem;
    [System.NonSerialized] public ItemDrop.ItemData m_utilityItem;
    public string m_hairItem = "";
    public string m_beardItem = "";
    public VisEquipment m_visEquipment;
    public ZSyncAnimation m_zanim;
    public CharacterAnimEvent m_animEvent;
    [System.NonSerialized] public Attack m_currentAttack;
    [System.NonSerialized] public Attack m_previousAttack;
    public float m_lastAttackTime = -1000f;
    public List<StatusEffect> m_equipmentStatusEffects = new List<StatusEffect>();

    public override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
    }

    /// <summary>A creature gets its default items once, when its owner first starts it.</summary>
    public override void Start()
    {
        base.Start();
        if (m_visEquipment == null)
        {
            m_visEquipment = GetComponent<VisEquipment>();
        }
        if (IsPlayer())
        {
            return;
        }
        bool owner = m_nview == null || !m_nview.IsValid() || m_nview.IsOwner();
        bool given = m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("defaultItemsGiven", false);
        if (owner && !given)
        {
            GiveDefaultItems();
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set("defaultItemsGiven", true);
            }
        }
    }

    public override void Update()
    {
        base.Update();
        if (m_currentAttack != null)
        {
            m_currentAttack.Update(Time.deltaTime);
            if (m_currentAttack != null && m_currentAttack.IsDone())
            {
                m_previousAttack = m_currentAttack;
                m_currentAttack = null;
            }
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    // ---- default items

    /// <summary>Puts the default items, and one of each random weapon/armour/shield list, in the
    /// inventory and equips what can be worn; then dresses hair and beard.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveDefaultItems()
    {
        if (m_defaultItems != null)
        {
            foreach (GameObject prefab in m_defaultItems)
            {
                GiveDefaultItem(prefab);
            }
        }
        foreach (GameObject[] list in new[] { m_randomWeapon, m_randomArmor, m_randomShield })
        {
            if (list != null && list.Length > 0)
            {
                GiveDefaultItem(list[Random.Range(0, list.Length)]);
            }
        }
        SetupVisEquipment();
    }

    public void GiveDefaultItem(GameObject prefab)
    {
        if (prefab == null || !m_inventory.AddItem(prefab, 1))
        {
            return;
        }
        List<ItemDrop.ItemData> items = m_inventory.GetAllItems();
        ItemDrop.ItemData added = items[items.Count - 1];
        if (added.IsEquipable())
        {
            EquipItem(added, false);
        }
    }

    // ---- equipment

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable())
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (m_rightItem != null && IsTwoHanded(m_rightItem))
                {
                    UnequipItem(m_rightItem, false);
                }
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        SetupVisEquipment();
        UpdateEquipmentStatusEffects();
        if (triggerEquipEffects)
        {
            m_equipEffects.Create(transform.position, Quaternion.identity);
        }
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        return type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
            || type == ItemDrop.ItemData.ItemType.Bow;
    }

    /// <summary>
    /// The triggerEquipEffects argument is ignored in this stub, so taking an item off never plays
    /// an effect, whereas the game's Humanoid plays equip effects on unequip when the flag is true.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        item.m_equipped = false;
        SetupVisEquipment();
        UpdateEquipmentStatusEffects();
    }

    public bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (m_rightItem == item || m_leftItem == item || m_chestItem == item || m_legItem == item
            || m_helmetItem == item || m_shoulderItem == item || m_utilityItem == item);
    }

    public List<ItemDrop.ItemData> GetEquipedItems()
    {
        List<ItemDrop.ItemData> worn = new List<ItemDrop.ItemData>();
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem })
        {
            if (item != null)
            {
                worn.Add(item);
            }
        }
        return worn;
    }

    /// <summary>Equip effects of worn items, plus a set's effect once enough of its parts are worn.</summary>
    public void UpdateEquipmentStatusEffects()
    {
        List<StatusEffect> wanted = new List<StatusEffect>();
        Dictionary<string, int> sets = new Dictionary<string, int>();
        foreach (ItemDrop.ItemData item in GetEquipedItems())
        {
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            if (shared.m_equipStatusEffect != null)
            {
                wanted.Add(shared.m_equipStatusEffect);
            }
            if (!string.IsNullOrEmpty(shared.m_setName))
            {
                sets.TryGetValue(shared.m_setName, out int worn);
                sets[shared.m_setName] = worn + 1;
                if (worn + 1 == shared.m_setSize && shared.m_setStatusEffect != null)
                {
                    wanted.Add(shared.m_setStatusEffect);
                }
            }
        }
        foreach (StatusEffect old in m_equipmentStatusEffects)
        {
            if (!wanted.Exists(se => se.NameHash() == old.NameHash()))
            {
                m_seman.RemoveStatusEffect(old.NameHash(), true);
            }
        }
        foreach (StatusEffect se in wanted)
        {
            if (!m_seman.HaveStatusEffect(se.NameHash()))
            {
                m_seman.AddStatusEffect(se, false, 0, 0f, 0);
            }
        }
        m_equipmentStatusEffects = wanted;
    }

    /// <summary>Shows what is worn: item prefab names hashed into the VisEquipment slots.</summary>
    public void SetupVisEquipment()
    {
        if (m_visEquipment == null)
        {
            return;
        }
        m_visEquipment.SetRightItem(PrefabHash(m_rightItem), m_rightItem != null ? m_rightItem.m_variant : 0);
        m_visEquipment.SetLeftItem(PrefabHash(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0, 0);
        m_visEquipment.SetChestItem(PrefabHash(m_chestItem));
        m_visEquipment.SetLegItem(PrefabHash(m_legItem));
        m_visEquipment.SetHelmetItem(PrefabHash(m_helmetItem));
        m_visEquipment.SetShoulderItem(PrefabHash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, 0);
        m_visEquipment.SetHairItem(string.IsNullOrEmpty(m_hairItem) ? 0 : m_hairItem.GetStableHashCode());
        m_visEquipment.SetBeardItem(string.IsNullOrEmpty(m_beardItem) ? 0 : m_beardItem.GetStableHashCode());
    }

    private static int PrefabHash(ItemDrop.ItemData item)
    {
        return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    // ---- attacks

    /// <summary>The item swung: the right hand's, else a weapon in the left.</summary>
    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon())
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon())
        {
            return m_leftItem;
        }
        return null;
    }

    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsDead() || IsStaggering())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        Attack template = weapon == null ? null : secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (template == null)
        {
            return false;
        }
        if (target != null)
        {
            SetLookDir(target.transform.position - transform.position);
        }
        Attack attack = template.Clone();
        float sinceLast = Time.time - m_lastAttackTime;
        if (!attack.Start(this, null, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, sinceLast, 0f))
        {
            return false;
        }
        m_currentAttack = attack;
        m_lastAttackTime = Time.time;
        return true;
    }

    public override bool InAttack()
    {
        return m_currentAttack != null;
    }

    // ---- using items

    /// <summary>Using an item from an inventory: wearable items are put on or taken off, others consumed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (inventory == null)
        {
            inventory = m_inventory;
        }
        if (item == null || !inventory.ContainsItem(item))
        {
            return;
        }
        if (item.IsEquipable())
        {
            if (IsItemEquiped(item))
            {
                UnequipItem(item);
            }
            else
            {
                EquipItem(item);
            }
            return;
        }
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable)
        {
            ConsumeItem(inventory, item);
        }
    }

    /// <summary>Takes one of the item and gives its consume effect.</summary>
    public virtual bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        if (item.m_shared.m_consumeStatusEffect != null)
        {
            m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect, true, 0, 0f, 0);
        }
        inventory.RemoveOneItem(item);
        m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        return true;
    }

    // ---- death

    /// <summary>The ragdoll is dressed as the body was.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnRagdollCreated(Ragdoll ragdoll)
    {
        ragdoll.m_level = m_level;
        VisEquipment worn = ragdoll.GetComponent<VisEquipment>();
        if (worn != null && m_visEquipment != null)
        {
            worn.CopyFrom(m_visEquipment);
        }
    }
}
