// Stand-in for the host game's Location: the root of a spawned location; finds the location around a point and tells whether building is barred there.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    public static List<Location> s_allLocations = new List<Location>();

    public float m_exteriorRadius = 20f;
    public bool m_noBuild = true;
    public float m_noBuildRadiusOverride;
    public bool m_applyRandomDamage;
    public bool m_hasInterior;
    public float m_interiorRadius = 20f;
    public string m_interiorEnvironment = "";
    public Transform m_interiorTransform;
    public bool m_useCustomInteriorTransform;
    public GameObject m_interiorPrefab;
    public DungeonGenerator m_generator;

    public void Awake() => s_allLocations.Add(this);

    public void OnDestroy() => s_allLocations.Remove(this);

    // The location whose area holds the point (with checkDungeons, also one whose interior does).
    public static Location GetLocation(Vector3 point, bool checkDungeons = true)
    {
        foreach (Location location in s_allLocations)
        {
            if (location == null) continue;
            if (Utils.DistanceXZ(location.transform.position, point) < location.m_exteriorRadius) return location;
            if (checkDungeons && location.m_hasInterior && location.m_interiorTransform != null &&
                Vector3.Distance(location.m_interiorTransform.position, point) < location.m_interiorRadius)
                return location;
        }
        return null;
    }

    // Never inlined, so a Harmony patch on it holds at every call.

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach (Location location in s_allLocations)
        {
            if (location == null || !location.m_noBuild) continue;
            float radius = location.m_noBuildRadiusOverride > 0f ? location.m_noBuildRadiusOverride : location.m_exteriorRadius;
            if (Utils.DistanceXZ(location.transform.position, point) < radius) return true;
        }
        return false;
    }
}
