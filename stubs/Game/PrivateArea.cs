// Stand-in for the host game's PrivateArea: a ward's protected circle. A ward of a creature faction
// (a dvergr ward) angers that faction's creatures in its circle when a player damages a piece in it.
using System.Collections.Generic;
using UnityEngine;

public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabledByDefault;
    public Character.Faction m_ownerFaction;

    [System.NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    public void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsEnabled()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool("enabled", m_enabledByDefault) : m_enabledByDefault;
    }

    public bool IsInside(Vector3 point, float radius)
    {
        return Utils.DistanceXZ(transform.position, point) < m_radius + radius;
    }

    // A piece in the circle of a ward was damaged by someone.
    public static void OnObjectDamaged(Vector3 point, Character attacker, bool destroyed)
    {
        if (!(attacker is Player)) return;
        foreach (PrivateArea area in m_allAreas.ToArray())
        {
            if (area == null || area.m_ownerFaction == Character.Faction.Players || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
            foreach (BaseAI ai in BaseAI.s_instances.ToArray())
            {
                Character owner = ai != null ? ai.GetComponent<Character>() : null;
                if (owner == null || owner.m_faction != area.m_ownerFaction || !ai.m_aggravatable) continue;
                if (Utils.DistanceXZ(ai.transform.position, area.transform.position) < area.m_radius)
                    ai.SetAggravated(true, destroyed ? BaseAI.AggravatedReason.Building : BaseAI.AggravatedReason.Damage);
            }
        }
    }
}
