// Stand-in for the host game's RandomObject (global namespace): keeps one of its objects, picked by weight, and hides the others.
using System.Collections.Generic;
using UnityEngine;

public class RandomObject : MonoBehaviour
{
    public class ObjectEntry
    {
        public GameObject m_object;
        public float m_weight = 1f;
    }

    public List<ObjectEntry> m_objects = new List<ObjectEntry>();

    public void Awake()
    {
        if (m_objects == null || m_objects.Count == 0) return;
        float total = 0f;
        foreach (ObjectEntry entry in m_objects) total += Mathf.Max(0f, entry.m_weight);
        float roll = Random.Range(0f, total);
        ObjectEntry kept = m_objects[m_objects.Count - 1];
        foreach (ObjectEntry entry in m_objects)
        {
            roll -= Mathf.Max(0f, entry.m_weight);
            if (roll < 0f)
            {
                kept = entry;
                break;
            }
        }
        foreach (ObjectEntry entry in m_objects)
            if (entry.m_object != null) entry.m_object.SetActive(entry == kept);
    }
}
