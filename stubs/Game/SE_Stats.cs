// Stand-in for the host game's SE_Stats (global namespace): a status effect that changes the
// character's numbers: move and swim speed, stamina use, attack damage, a skill level.
public class SE_Stats : StatusEffect
{
    public float m_speedModifier;
    public float m_swimSpeedModifier;
    public float m_runStaminaDrainModifier;
    public float m_swimStaminaUseModifier;
    public Skills.SkillType m_modifyAttackSkill = Skills.SkillType.None;
    public float m_damageModifier = 1f;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public bool m_hidden;

    /// <summary>Scales a blow the character deals with a weapon of this skill.</summary>
    public void ModifyAttack(Skills.SkillType skill, HitData hit)
    {
        if (m_modifyAttackSkill == Skills.SkillType.None)
        {
            return;
        }
        if (m_modifyAttackSkill == Skills.SkillType.All || m_modifyAttackSkill == skill)
        {
            hit.m_damage.Modify(m_damageModifier);
        }
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel != Skills.SkillType.None && (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill))
        {
            level += m_skillLevelModifier;
        }
    }
}
