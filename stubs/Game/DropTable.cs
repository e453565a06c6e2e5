// Stand-in for the host game's DropTable (global namespace): weighted drops with stack ranges, a drop chance and one-of-each.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // A drop count between m_dropMin and m_dropMax, then that many weighted picks.
    public List<GameObject> GetDropList()
    {
        return GetDropList(UnityEngine.Random.Range(m_dropMin, m_dropMax + 1));
    }

    // One entry per item unit: a pick of 3 wood gives three Wood entries.
    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        foreach (DropData drop in Pick(amount))
        {
            int stack = Stack(drop);
            for (int i = 0; i < stack; i++) result.Add(drop.m_item);
        }
        return result;
    }

    private static int Stack(DropData drop)
    {
        return UnityEngine.Random.Range(drop.m_stackMin, Mathf.Max(drop.m_stackMin, drop.m_stackMax) + 1);
    }

    // The chance decides whether anything drops; then each pick is weighted, and with
    // one-of-each a picked entry is not picked again.
    private List<DropData> Pick(int amount)
    {
        var picked = new List<DropData>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return picked;
        var left = new List<DropData>();
        foreach (DropData drop in m_drops)
            if (drop.m_item != null) left.Add(drop);
        for (int n = 0; n < amount && left.Count > 0; n++)
        {
            float total = 0f;
            foreach (DropData drop in left) total += Mathf.Max(0f, drop.m_weight);
            int at = left.Count - 1;
            if (total > 0f)
            {
                float roll = UnityEngine.Random.Range(0f, total);
                for (int i = 0; i < left.Count; i++)
                {
                    roll -= Mathf.Max(0f, left[i].m_weight);
                    if (roll < 0f) { at = i; break; }
                }
            }
            else
            {
                at = UnityEngine.Random.Range(0, left.Count);
            }
            picked.Add(left[at]);
            if (m_oneOfEach) left.RemoveAt(at);
        }
        return picked;
    }
}
