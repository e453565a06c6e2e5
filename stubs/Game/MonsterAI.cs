// Stand-in for the host game's MonsterAI (global namespace): a fighting creature's mind. It keeps
// a target, walks to it and swings its weapon when in reach; otherwise follows, patrols or idles.
using System.Collections.Generic;
using UnityEngine;

public class MonsterAI : BaseAI
{
    /// <summary>
    /// The alert range, flee, circling, despawn, consume-item and sleep settings are not read
    /// anywhere in this stub, while the game's MonsterAI acts on them.
    /// </summary>
    public float m_alertRange = 9999f;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public float m_fleeUnreachableSinceAttacking = 30f;
    public float m_fleeUnreachableSinceHurt = 20f;
    public bool m_fleeIfNotAlerted;
    public float m_fleeIfLowHealth;
    public float m_fleeTimeSinceHurt = 20f;
    public bool m_fleeInLava = true;
    public bool m_circulateWhileCharging;
    public float m_circleTargetInterval;
    public float m_circleTargetDuration = 5f;
    public float m_circleTargetDistance = 10f;
    public bool m_enableHuntPlayer;
    public bool m_attackPlayerObjects = true;
    public float m_maxChaseDistance;
    public float m_minAttackInterval;
    public bool m_despawnInDay;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public EffectList m_sleepEffects = new EffectList();
    public EffectList m_wakeupEffects = new EffectList();

    [System.NonSerialized] public Character m_targetCreature;
    [System.NonSerialized] public Vector3 m_lastKnownTargetPos;
    public GameObject m_follow;
    [System.NonSerialized] public float m_lastAttackTime = -1000f;

    public override Character GetTargetCreature()
    {
        return m_targetCreature;
    }

    public void SetFollowTarget(GameObject go)
    {
        m_follow = go;
    }

    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && IsEnemy(m_character, attacker))
        {
            m_targetCreature = attacker;
            m_lastKnownTargetPos = attacker.transform.position;
        }
    }

    public void Update()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            return;
        }
        UpdateTarget();
        if (m_targetCreature != null)
        {
            Chase(m_targetCreature);
        }
        else if (m_follow != null)
        {
            MoveTowards(m_follow.transform.position, 3f);
        }
        else if (m_patrol)
        {
            MoveTowards(m_patrolPoint, 1f);
        }
        else
        {
            m_character.SetMoveDir(Vector3.zero);
        }
    }

    /// <summary>Drops a dead or lost target; an alerted or hunting mind takes the nearest enemy in view.</summary>
    public void UpdateTarget()
    {
        if (m_targetCreature != null)
        {
            if (m_targetCreature.IsDead() || (m_maxChaseDistance > 0f
                && Vector3.Distance(m_targetCreature.transform.position, transform.position) > m_maxChaseDistance))
            {
                m_targetCreature = null;
            }
            else
            {
                m_lastKnownTargetPos = m_targetCreature.transform.position;
                return;
            }
        }
        if (!m_alerted && !m_huntPlayer && !m_enableHuntPlayer && !m_aggravated)
        {
            return;
        }
        float best = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other.IsDead() || !IsEnemy(m_character, other))
            {
                continue;
            }
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (distance < best)
            {
                best = distance;
                m_targetCreature = other;
            }
        }
    }

    private void Chase(Character target)
    {
        Humanoid body = m_character as Humanoid;
        ItemDrop.ItemData weapon = body != null ? body.GetCurrentWeapon() : null;
        float range = weapon != null ? weapon.m_shared.m_aiAttackRange : 2f;
        Vector3 to = target.transform.position - transform.position;
        to.y = 0f;
        m_character.SetLookDir(to);
        // Steering here is a straight line toward the target with no pathfinding, while the game's
        // MonsterAI routes around obstacles along a navigation path.
        if (to.magnitude > range)
        {
            m_character.SetMoveDir(to.normalized);
            return;
        }
        m_character.SetMoveDir(Vector3.zero);
        float interval = Mathf.Max(m_minAttackInterval, weapon != null ? weapon.m_shared.m_aiAttackInterval : 2f);
        if (body != null && Time.time - m_lastAttackTime >= interval && body.StartAttack(target, false))
        {
            m_lastAttackTime = Time.time;
        }
    }

    private void MoveTowards(Vector3 point, float stopAt)
    {
        Vector3 to = point - transform.position;
        to.y = 0f;
        m_character.SetMoveDir(to.magnitude > stopAt ? to.normalized : Vector3.zero);
    }
}
