// Stand-in for the host game's Aoe (global namespace): an area that hurts the characters within
// its radius, once or every hit interval, while it lasts.
using System.Collections.Generic;
using UnityEngine;

public class Aoe : MonoBehaviour, IProjectile
{
    public HitData.DamageTypes m_damage;
    public HitData.DamageTypes m_damagePerLevel;
    public float m_attackForce;
    public float m_radius = 4f;
    public float m_activationDelay;
    public float m_hitInterval = 1f;
    public float m_ttl = 4f;
    public bool m_hitAfterTtl;
    public bool m_hitOwner;
    public bool m_hitFriendly = true;
    public bool m_useTriggers;
    public bool m_triggerEnterOnly;
    public bool m_useAttackSettings = true;
    public Collider m_useCollider;
    public string m_statusEffect = "";
    public EffectList m_hitEffects = new EffectList();

    [System.NonSerialized] public Character m_owner;
    [System.NonSerialized] public HitData m_hitData;
    [System.NonSerialized] public float m_age;
    [System.NonSerialized] public float m_hitTimer;
    [System.NonSerialized] public bool m_hitOnce;
    public List<Character> m_hitList = new List<Character>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_hitData = hitData;
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_age += dt;
        if (m_age >= m_activationDelay && (m_age < m_ttl || m_ttl <= 0f))
        {
            if (m_hitInterval <= 0f)
            {
                if (!m_hitOnce)
                {
                    m_hitOnce = true;
                    CheckHits();
                }
            }
            else
            {
                m_hitTimer -= dt;
                if (m_hitTimer <= 0f)
                {
                    m_hitTimer = m_hitInterval;
                    m_hitList.Clear();
                    CheckHits();
                }
            }
        }
        if (m_ttl > 0f && m_age >= m_ttl)
        {
            if (m_hitAfterTtl)
            {
                CheckHits();
            }
            Destroy(gameObject);
        }
    }

    /// <summary>Hits every character within the radius not yet hit this round.</summary>
    public void CheckHits()
    {
        Vector3 center = transform.position;
        // Only characters are hit, chosen by straight distance from the centre. The game's Aoe
        // gathers colliders with a physics overlap, so it can also hit destructible objects such
        // as buildings and trees, which this stub never touches.
        foreach (Character target in Character.GetAllCharacters().ToArray())
        {
            if (target == null || target.IsDead() || m_hitList.Contains(target))
            {
                continue;
            }
            if (Vector3.Distance(target.transform.position, center) > m_radius)
            {
                continue;
            }
            if (target == m_owner && !m_hitOwner)
            {
                continue;
            }
            if (m_owner != null && target != m_owner && !m_hitFriendly && !BaseAI.IsEnemy(m_owner, target))
            {
                continue;
            }
            m_hitList.Add(target);
            HitData hit = new HitData();
            hit.m_damage = m_damage;
            int level = m_owner != null ? m_owner.GetLevel() : 1;
            for (int i = 1; i < level; i++)
            {
                hit.m_damage.Add(m_damagePerLevel);
            }
            if (m_useAttackSettings && m_hitData != null)
            {
                hit.m_damage.Add(m_hitData.m_damage);
            }
            hit.m_point = target.transform.position;
            Vector3 dir = target.transform.position - center;
            dir.y = 0f;
            hit.m_dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward;
            hit.m_pushForce = m_attackForce;
            hit.m_statusEffectHash = string.IsNullOrEmpty(m_statusEffect) ? 0 : m_statusEffect.GetStableHashCode();
            hit.SetAttacker(m_owner);
            m_hitEffects.Create(hit.m_point, Quaternion.identity);
            target.Damage(hit);
        }
    }
}
