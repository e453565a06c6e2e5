// Stand-in for the host game's WearNTear (global namespace): a building piece's health; damage wears it down and breaks it at 0.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WearNTear : MonoBehaviour
{
    public static List<WearNTear> s_allInstances = new List<WearNTear>();

    // Full health; the current health is kept in the ZDO (or locally without one).
    public float m_health = 100f;
    public int m_minToolTier;
    public float m_support = 1f;
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_triggerPrivateArea = true;

    // Looks for full, worn and broken health.
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;

    public EffectList m_destroyedEffect = new EffectList();
    public EffectList m_hitEffect = new EffectList();

    [System.NonSerialized] public ZNetView m_nview;
    [System.NonSerialized] public Piece m_piece;
    [System.NonSerialized] public float m_localHealth = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null)
        {
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
            m_nview.Register("RPC_Remove", sender => Destroy(null, false));
            m_nview.Register("RPC_Repair", sender => Repair());
        }
        s_allInstances.Add(this);
        UpdateVisual();
    }

    public void OnDestroy()
    {
        s_allInstances.Remove(this);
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

    public float GetHealthPercentage() => m_health > 0f ? Mathf.Clamp01(GetHealth() / m_health) : 0f;

    // A hit on the piece; it is handled by the piece's owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
        else RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || GetHealth() <= 0f) return;
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (hit.m_toolTier < m_minToolTier) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_hitEffect.Create(hit.m_point, Quaternion.identity, transform);
        if (m_triggerPrivateArea) PrivateArea.OnObjectDamaged(transform.position, hit.GetAttacker(), false);
        ApplyDamage(damage, hit);
    }

    // Takes the damage off the health; at 0 the piece breaks. Returns whether it was damaged.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f) return false;
        health -= damage;
        SetHealth(health);
        if (health <= 0f) Destroy(hitData);
        else UpdateVisual();
        return true;
    }

    // Back to full health if it was worn. Returns whether anything was repaired.
    public bool Repair()
    {
        if (GetHealth() >= m_health) return false;
        SetHealth(m_health);
        UpdateVisual();
        return true;
    }

    public void Remove()
    {
        Destroy(null, false);
    }

    // Breaks the piece: its effect plays, its drops fall unless blocked, and the object is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (this == null || gameObject == null) return;
        m_destroyedEffect.Create(transform.position, transform.rotation, transform);
        if (!blockDrop)
        {
            DropOnDestroyed drop = GetComponent<DropOnDestroyed>();
            if (drop != null) drop.OnDestroyed();
        }
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Object.Destroy(gameObject);
    }

    public void UpdateVisual()
    {
        float share = GetHealthPercentage();
        if (m_new != null) m_new.SetActive(share > 0.75f);
        if (m_worn != null) m_worn.SetActive(share > 0.25f && share <= 0.75f);
        if (m_broken != null) m_broken.SetActive(share <= 0.25f);
    }
}
