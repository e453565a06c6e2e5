// Stand-in for the host game's CharacterDrop (global namespace): what a creature drops when it dies.
using System;
using System.Collections.Generic;
using UnityEngine;

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public Vector3 m_spawnOffset = Vector3.zero;
    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;

    /// <summary>Rolls each drop and returns the prefabs with their amounts.</summary>
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        List<KeyValuePair<GameObject, int>> list = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? Mathf.Max(1, character.GetLevel()) : 1;
        foreach (Drop drop in m_drops)
        {
            if (drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance)
            {
                continue;
            }
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (drop.m_levelMultiplier)
            {
                amount *= level;
            }
            if (amount > 0)
            {
                list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
            }
        }
        return list;
    }

    /// <summary>The creature died: its drops are placed where it stood.</summary>
    public void OnDeath()
    {
        if (!m_dropsEnabled)
        {
            return;
        }
        // All of the drops are made at this one point in this stub, while the host game scatters
        // dropped items around the body.
        Vector3 at = transform.position + m_spawnOffset + Vector3.up * 0.5f;
        foreach (KeyValuePair<GameObject, int> drop in GenerateDropList())
        {
            int left = drop.Value;
            while (left > 0)
            {
                GameObject go = Instantiate(drop.Key, at, Quaternion.identity);
                ItemDrop made = go.GetComponent<ItemDrop>();
                if (made == null)
                {
                    left--;
                    continue;
                }
                int stack = Mathf.Min(left, Mathf.Max(1, made.m_itemData.m_shared.m_maxStackSize));
                made.SetStack(stack);
                left -= stack;
            }
        }
    }
}
