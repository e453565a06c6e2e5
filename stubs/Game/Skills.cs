// Stand-in for the host game's Skills (global namespace): a player's skill levels, raised by use
// and lowered on death.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Jump,
        Sneak,
        Run,
        Swim,
        Fishing,
        Ride,
        All,
    }

    public class Skill
    {
        public SkillType m_type;
        public float m_level;
        public float m_accumulator;
    }

    public const float MaxLevel = 100f;

    public Player m_player;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    public Skill GetSkill(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill skill))
        {
            skill = new Skill { m_type = type };
            m_skillData[type] = skill;
        }
        return skill;
    }

    /// <summary>The level, with what status effects add to it.</summary>
    public float GetSkillLevel(SkillType type)
    {
        float level = m_skillData.TryGetValue(type, out Skill skill) ? skill.m_level : 0f;
        if (m_player != null && m_player.GetSEMan() != null)
        {
            m_player.GetSEMan().ModifySkillLevel(type, ref level);
        }
        return level;
    }

    /// <summary>Use of a skill: a level is gained each time the accumulated use reaches the next level's need.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None || skillType == SkillType.All)
        {
            return;
        }
        Skill skill = GetSkill(skillType);
        if (skill.m_level >= MaxLevel)
        {
            return;
        }
        skill.m_accumulator += factor;
        float need = Mathf.Pow(skill.m_level + 1f, 1.5f) * 0.5f + 0.5f;
        while (skill.m_accumulator >= need && skill.m_level < MaxLevel)
        {
            skill.m_accumulator -= need;
            skill.m_level += 1f;
            if (m_player != null)
            {
                m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, null, false);
            }
            need = Mathf.Pow(skill.m_level + 1f, 1.5f) * 0.5f + 0.5f;
        }
    }

    /// <summary>Every skill loses this share of its level (e.g. 0.05 takes 5 %).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            skill.m_level = Mathf.Max(0f, skill.m_level - skill.m_level * factor);
            skill.m_accumulator = 0f;
        }
    }
}
