// Stand-in for the host game's EffectArea: an area (its collider's shape) with kinds such as heat or player base; finds the live area holding a point.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
        Teleport = 16,
        NoMonsters = 32,
        WarmCozyArea = 64,
        PrivateProperty = 128,
    }

    public static List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public Collider m_collider;

    public void Awake()
    {
        m_collider = GetComponent<Collider>();
        s_allAreas.Add(this);
    }

    public void OnDestroy() => s_allAreas.Remove(this);

    // The first live area of the given kind whose shape lies within the radius of the point.
    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || (area.m_type & type) == 0 || area.m_collider == null || !area.isActiveAndEnabled) continue;
            if (Vector3.Distance(area.m_collider.ClosestPoint(p), p) <= radius) return area;
        }
        return null;
    }
}
