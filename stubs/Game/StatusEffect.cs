// Stand-in for the host game's StatusEffect (global namespace): a timed effect on a character,
// kept by its SEMan. Registered ones live in ObjectDB; a character gets its own copy.
using System;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    [Flags]
    public enum StatusAttribute
    {
        None = 0,
        SailingPower = 1,
        TailWind = 2,
    }

    public string m_name = "";
    public string m_category = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    public StatusAttribute m_attributes;
    public EffectList m_startEffects = new EffectList();
    public EffectList m_stopEffects = new EffectList();
    /// <summary>Lifetime in seconds; 0 lasts until removed.</summary>
    public float m_ttl;
    public float m_time;
    public Character m_character;
    public GameObject[] m_startEffectInstances;

    public int NameHash()
    {
        return name.GetStableHashCode();
    }

    public virtual StatusEffect Clone()
    {
        StatusEffect copy = Instantiate(this);
        copy.name = name;
        return copy;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
        if (m_startEffects != null && character != null)
        {
            m_startEffectInstances = m_startEffects.Create(character.transform.position, character.transform.rotation, character.transform);
        }
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone()
    {
        return m_ttl > 0f && m_time >= m_ttl;
    }

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
        if (m_startEffectInstances != null)
        {
            foreach (GameObject go in m_startEffectInstances)
            {
                if (go != null)
                {
                    Destroy(go);
                }
            }
            m_startEffectInstances = null;
        }
        if (m_stopEffects != null && m_character != null)
        {
            m_stopEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
        }
    }

    /// <summary>A blow reaching the character; effects that soak damage change the hit here.</summary>
    public virtual void OnDamaged(HitData hit, Character attacker)
    {
    }

    public virtual string GetTooltipString()
    {
        return m_tooltip;
    }
}
