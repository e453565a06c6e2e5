// Stand-in for the host game's ObjectDB: the item prefabs (by name hash) and the status effects.
using System.Collections.Generic;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    public void Awake()
    {
        instance = this;
        // The game's own items and status effects (placeholders, see VanillaPrefabs).
        var have = new HashSet<GameObject>(m_items);
        foreach (GameObject item in VanillaPrefabs.Items)
            if (have.Add(item)) m_items.Add(item);
        var known = new HashSet<StatusEffect>(m_StatusEffects);
        foreach (StatusEffect effect in VanillaPrefabs.Effects)
            if (known.Add(effect)) m_StatusEffects.Add(effect);
        UpdateRegisters();
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Rebuilds the name-hash table from m_items.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // Items added to m_items since the table was built are taken in first.
        if (!m_itemByHash.TryGetValue(hash, out GameObject item) && m_itemByHash.Count != m_items.Count)
        {
            UpdateRegisters();
            m_itemByHash.TryGetValue(hash, out item);
        }
        return item;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect effect in m_StatusEffects)
            if (effect != null && effect.NameHash() == nameHash) return effect;
        return null;
    }
}
