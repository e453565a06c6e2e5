// Stand-in for the host game's EffectList (global namespace): the effect prefabs an event spawns, instantiated where it happens.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData effect in m_effectPrefabs)
            if (effect != null && effect.m_enabled && effect.m_prefab != null) return true;
        return false;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return Create(basePos, baseRot, baseParent, scale, variant, ZDOID.None);
    }

    // Instantiates every enabled prefab (of the variant, when one is asked for) at the place;
    // attached ones become children of the parent.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID targetParentID)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            if (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant) continue;
            Transform parent = baseParent;
            Vector3 position = basePos;
            if (parent != null && !string.IsNullOrEmpty(effect.m_childTransform))
            {
                Transform child = parent.Find(effect.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    position = child.position;
                }
            }
            Quaternion rotation = effect.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, position, rotation);
            // m_inheritParentScale and m_follow are never read in this stub, and targetParentID is
            // ignored. The game's EffectList does use m_inheritParentScale to give the effect its
            // parent's scale. Here only m_scale changes the size, as the prefab's own scale times
            // the scale argument.
            if (effect.m_scale) go.transform.localScale = effect.m_prefab.transform.localScale * scale;
            if (effect.m_attach && parent != null)
            {
                go.transform.SetParent(parent, true);
                if (effect.m_inheritParentRotation) go.transform.localRotation = Quaternion.identity;
            }
            made.Add(go);
        }
        return made.ToArray();
    }
}
