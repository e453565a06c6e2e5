// Stand-in for the host game's SE_Shield (global namespace): soaks up damage until its absorb
// budget is spent, then ends.
public class SE_Shield : StatusEffect
{
    public float m_absorbDamage = 100f;
    public float m_absorbDamagePerSkillLevel;
    public float m_absorbDamageWorldLevel;
    public int m_ttlPerItemLevel;
    public EffectList m_breakEffects = new EffectList();
    public float m_damage;

    public override void OnDamaged(HitData hit, Character attacker)
    {
        float total = hit.GetTotalDamage();
        if (total <= 0f)
        {
            return;
        }
        // Only the fixed m_absorbDamage counts here; the game's shield adds the skill- and
        // world-level amounts.
        float left = m_absorbDamage - m_damage;
        float absorbed = total < left ? total : left;
        m_damage += absorbed;
        hit.ApplyModifier(absorbed >= total ? 0f : (total - absorbed) / total);
        if (m_damage >= m_absorbDamage && m_character != null)
        {
            m_breakEffects.Create(m_character.transform.position, m_character.transform.rotation, m_character.transform);
            m_time = m_ttl > 0f ? m_ttl : m_time;
        }
    }

    public override bool IsDone()
    {
        return m_damage >= m_absorbDamage || base.IsDone();
    }
}
