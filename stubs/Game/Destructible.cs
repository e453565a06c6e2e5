// Stand-in for the host game's Destructible (global namespace): a breakable object (rock, log, knot) with health; at 0 it is removed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Destructible : MonoBehaviour
{
    // Full health; the current health is kept in the ZDO (or locally without one).
    public float m_health = 1f;
    public int m_minToolTier;
    public bool m_triggerPrivateArea;
    public GameObject m_spawnWhenDestroyed;
    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public float m_localHealth = -1f;
    [System.NonSerialized] public bool m_destroyed;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        return m_localHealth < 0f ? m_health : m_localHealth;
    }

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, health);
        else m_localHealth = health;
    }

    // A hit on it; it is handled by its owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    // Too weak a tool does nothing; otherwise the damage comes off the health.
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_destroyed) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_triggerPrivateArea) PrivateArea.OnObjectDamaged(transform.position, hit.GetAttacker(), false);
        float health = GetHealth() - damage;
        SetHealth(health);
        if (health <= 0f) Destroy(hit);
    }

    // Breaks it: what it turns into appears in its place, its drops fall, and it is removed.
    public void Destroy(HitData hit = null)
    {
        if (m_destroyed) return;
        m_destroyed = true;
        Vector3 position = transform.position;
        Quaternion rotation = transform.rotation;
        m_destroyedEffect.Create(position, rotation, transform);
        if (m_spawnWhenDestroyed != null) Object.Instantiate(m_spawnWhenDestroyed, position, rotation);
        DropOnDestroyed drop = GetComponent<DropOnDestroyed>();
        if (drop != null) drop.OnDestroyed();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }
}
