// Stand-in for the host game's VisEquipment (global namespace): what a humanoid visibly wears.
// Items are set by prefab-name hash; the worn slots that others read are kept in the ZDO.
using System;
using UnityEngine;

/// <summary>
/// Stores what a humanoid wears in fields, and each setter returns whether its value changed; only
/// the model index and the chest and leg items also go to the ZDO.
/// </summary>
public class VisEquipment : MonoBehaviour
{
    [Serializable]
    public class PlayerModel
    {
        public Mesh m_mesh;
        public Material m_baseMaterial;
    }

    public PlayerModel[] m_models = new PlayerModel[0];
    public SkinnedMeshRenderer m_bodyModel;
    public Character m_playerComponent;
    public bool m_isPlayer;
    public bool m_randomModelIndex;
    public bool m_disableHairShadows;

    [System.NonSerialized] public ZNetView m_nview;
    public int m_modelIndex;
    public Vector3 m_skinColor = Vector3.one;
    public Vector3 m_hairColor = Vector3.one;
    public int m_rightItem;
    public int m_rightItemVariant;
    public int m_leftItem;
    public int m_leftItemVariant;
    public int m_chestItem;
    public int m_legItem;
    public int m_helmetItem;
    public int m_shoulderItem;
    public int m_shoulderItemVariant;
    public int m_hairItem;
    public int m_beardItem;
    public GameObject m_hairItemInstance;
    public GameObject m_beardItemInstance;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_playerComponent == null)
        {
            m_playerComponent = GetComponent<Character>();
        }
    }

    private ZDO Zdo()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    }

    public void SetModel(int index)
    {
        m_modelIndex = index;
        Zdo()?.Set(ZDOVars.s_modelIndex, index);
    }

    public void SetSkinColor(Vector3 color)
    {
        m_skinColor = color;
    }

    public void SetHairColor(Vector3 color)
    {
        m_hairColor = color;
    }

    /// <summary>
    /// The game's VisEquipment also writes the right, left, helmet and shoulder items and both
    /// colours to the ZDO; this stub keeps them in fields only.
    /// </summary>
    public bool SetRightItem(int hash, int variant)
    {
        bool changed = m_rightItem != hash || m_rightItemVariant != variant;
        m_rightItem = hash;
        m_rightItemVariant = variant;
        return changed;
    }

    public bool SetLeftItem(int hash, int variant, int itemLevel)
    {
        bool changed = m_leftItem != hash || m_leftItemVariant != variant;
        m_leftItem = hash;
        m_leftItemVariant = variant;
        return changed;
    }

    public bool SetChestItem(int hash)
    {
        bool changed = m_chestItem != hash;
        m_chestItem = hash;
        Zdo()?.Set(ZDOVars.s_chestItem, hash);
        return changed;
    }

    public bool SetLegItem(int hash)
    {
        bool changed = m_legItem != hash;
        m_legItem = hash;
        Zdo()?.Set(ZDOVars.s_legItem, hash);
        return changed;
    }

    public bool SetHelmetItem(int hash)
    {
        bool changed = m_helmetItem != hash;
        m_helmetItem = hash;
        return changed;
    }

    public bool SetShoulderItem(int hash, int variant, int itemLevel)
    {
        bool changed = m_shoulderItem != hash || m_shoulderItemVariant != variant;
        m_shoulderItem = hash;
        m_shoulderItemVariant = variant;
        return changed;
    }

    /// <summary>Wears the hair with this prefab-name hash: a child object stands for it.</summary>
    public bool SetHairItem(int hash)
    {
        if (m_hairItem == hash)
        {
            return false;
        }
        m_hairItem = hash;
        m_hairItemInstance = Attach(m_hairItemInstance, hash, "hair");
        return true;
    }

    public bool SetBeardItem(int hash)
    {
        if (m_beardItem == hash)
        {
            return false;
        }
        m_beardItem = hash;
        m_beardItemInstance = Attach(m_beardItemInstance, hash, "beard");
        return true;
    }

    /// <summary>
    /// Builds an empty child named after the prefab, where the game instantiates the item's visible
    /// attachment.
    /// </summary>
    private GameObject Attach(GameObject old, int hash, string slot)
    {
        if (old != null)
        {
            Destroy(old);
        }
        if (hash == 0)
        {
            return null;
        }
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        GameObject worn = new GameObject(prefab != null ? prefab.name : slot);
        worn.transform.SetParent(transform, false);
        return worn;
    }

    /// <summary>Wears the same as another (a ragdoll dressed as its body was).</summary>
    public void CopyFrom(VisEquipment other)
    {
        SetModel(other.m_modelIndex);
        SetSkinColor(other.m_skinColor);
        SetHairColor(other.m_hairColor);
        SetRightItem(other.m_rightItem, other.m_rightItemVariant);
        SetLeftItem(other.m_leftItem, other.m_leftItemVariant, 0);
        SetChestItem(other.m_chestItem);
        SetLegItem(other.m_legItem);
        SetHelmetItem(other.m_helmetItem);
        SetShoulderItem(other.m_shoulderItem, other.m_shoulderItemVariant, 0);
        SetHairItem(other.m_hairItem);
        SetBeardItem(other.m_beardItem);
    }
}
