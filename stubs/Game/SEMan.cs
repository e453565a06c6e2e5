// Stand-in for the host game's SEMan (global namespace): the status effects active on one
// character. Effects are copies of ObjectDB's, run each frame and removed when their time is up.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

public class SEMan
{
    public static readonly int s_statusEffectWet = "Wet".GetStableHashCode();
    public static readonly int s_statusEffectCold = "Cold".GetStableHashCode();

    public Character m_character;
    public ZNetView m_nview;
    public List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
        m_nview = nview;
    }

    public List<StatusEffect> GetStatusEffects()
    {
        return m_statusEffects;
    }

    /// <summary>The effects the HUD shows: those with an icon that aren't hidden.</summary>
    public void GetHUDStatusEffects(List<StatusEffect> effects)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.m_icon != null && !(se is SE_Stats stats && stats.m_hidden))
            {
                effects.Add(se);
            }
        }
    }

    public bool HaveStatusEffect(int nameHash)
    {
        return GetStatusEffect(nameHash) != null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se.NameHash() == nameHash)
            {
                return se;
            }
        }
        return null;
    }

    /// <summary>Adds ObjectDB's effect of that name; one already on only has its time reset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (nameHash == 0)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(nameHash);
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect registered = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return registered != null ? AddStatusEffect(registered, resetTime, itemLevel, skillLevel, worldLevel) : null;
    }

    /// <summary>Adds a copy of the given effect; one of that name already on only has its time reset.</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, short worldLevel = 0)
    {
        if (statusEffect == null)
        {
            return null;
        }
        StatusEffect existing = GetStatusEffect(statusEffect.NameHash());
        if (existing != null)
        {
            if (resetTime)
            {
                existing.ResetTime();
            }
            return existing;
        }
        StatusEffect copy = statusEffect.Clone();
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        copy.Setup(m_character);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        return se != null && RemoveStatusEffect(se, quiet);
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se == null || !m_statusEffects.Remove(se))
        {
            return false;
        }
        se.Stop();
        return true;
    }

    public void RemoveAllStatusEffects(bool quiet = false)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            RemoveStatusEffect(se, quiet);
        }
    }

    /// <summary>Runs every effect for dt seconds and takes off those whose time is up.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone())
            {
                RemoveStatusEffect(se, false);
            }
        }
    }

    /// <summary>Lets effects soak or change a blow before it lands.</summary>
    public void OnDamaged(HitData hit, Character attacker)
    {
        foreach (StatusEffect se in new List<StatusEffect>(m_statusEffects))
        {
            se.OnDamaged(hit, attacker);
        }
    }

    /// <summary>The sum of the speed modifiers of the stat effects (e.g. -0.35 is 35 % slower).</summary>
    public float GetSpeedModifier(bool swimming)
    {
        float sum = 0f;
        foreach (StatusEffect se in m_statusEffects)
        {
            if (se is SE_Stats stats)
            {
                sum += swimming ? stats.m_swimSpeedModifier : stats.m_speedModifier;
            }
        }
        return sum;
    }

    public void ModifyAttack(Skills.SkillType skill, HitData hit)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            (se as SE_Stats)?.ModifyAttack(skill, hit);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects)
        {
            (se as SE_Stats)?.ModifySkillLevel(skill, ref level);
        }
    }
}
