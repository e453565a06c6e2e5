// Stand-in for the host game's Attack (global namespace): one swing of a weapon. Start begins it,
// OnAttackTrigger lands it (a melee sweep in front of the attacker), Update runs it in between.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public int m_attackChainLevels;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackOffset;
    public float m_attackRayWidth;
    public float m_attackAngle = 90f;
    /// <summary>Seconds from the start of the swing to the hit, and to its end.</summary>
    public float m_triggerTime = 0.3f;
    public float m_duration = 0.8f;
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_hitTerrainEffect = new EffectList();

    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_time;
    public bool m_triggered;
    public bool m_done;

    public Attack Clone()
    {
        return (Attack)MemberwiseClone();
    }

    /// <summary>Begins the swing; false when it can't start (no attacker or weapon).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        // Here only a missing or dead attacker or a missing weapon stops the swing, and
        // previousAttack is ignored. The game's Attack.Start also refuses when stamina or
        // ammunition is lacking, and it uses the previous attack for chaining.
        if (character == null || weapon == null || character.IsDead())
        {
            return false;
        }
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_triggered = false;
        m_done = false;
        if (zanim != null && !string.IsNullOrEmpty(m_attackAnimation))
        {
            zanim.SetTrigger(m_attackAnimation);
        }
        m_startEffect?.Create(character.transform.position, character.transform.rotation, character.transform);
        return true;
    }

    public void Update(float dt)
    {
        if (m_done)
        {
            return;
        }
        m_time += dt;
        if (!m_triggered && m_time >= m_triggerTime)
        {
            m_triggered = true;
            OnAttackTrigger();
        }
        if (m_time >= m_duration)
        {
            m_done = true;
        }
    }

    public bool IsDone()
    {
        return m_done;
    }

    public void Stop()
    {
        m_done = true;
    }

    /// <summary>The moment the blow lands: every enemy within reach in front of the attacker is hit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        // This is always a melee sweep judged by flat distance and angle. The game's
        // OnAttackTrigger branches on the attack type and can fire projectiles or area attacks
        // instead.
        if (m_character == null || m_weapon == null)
        {
            return;
        }
        Transform from = m_character.transform;
        Vector3 origin = from.position + Vector3.up * m_attackHeight + from.forward * m_attackOffset;
        m_triggerEffect?.Create(origin, from.rotation, from);
        float reach = m_attackRange + m_attackRayWidth;
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (target == null || target == m_character || target.IsDead() || !BaseAI.IsEnemy(m_character, target))
            {
                continue;
            }
            Vector3 to = target.transform.position - from.position;
            to.y = 0f;
            if (to.magnitude > reach + 0.5f)
            {
                continue;
            }
            if (to.sqrMagnitude > 0.01f && Vector3.Angle(from.forward, to) > m_attackAngle / 2f)
            {
                continue;
            }
            HitData hit = new HitData();
            hit.m_damage = m_weapon.GetDamage();
            hit.m_point = target.transform.position + Vector3.up * (target.GetHeight() / 2f);
            hit.m_dir = to.sqrMagnitude > 0.01f ? to.normalized : from.forward;
            hit.m_pushForce = m_weapon.m_shared.m_attackForce;
            hit.m_dodgeable = true;
            hit.SetAttacker(m_character);
            m_character.GetSEMan().ModifyAttack(Skills.SkillType.None, hit);
            m_hitEffect?.Create(hit.m_point, Quaternion.identity);
            target.Damage(hit);
        }
    }
}
