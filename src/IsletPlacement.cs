using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

/*
 * The story's start keeps to one half of the map, the hidden story locations and the graveyard to
 * the other. Tiers that are sided keep to their own half as well.
 *
 * Every location of this mod also keeps a distance from the others; the large islets keep a wider one.
 */

/// <summary>
/// Keeps islets and story locations from being placed on top of one another (one rule for both:
/// distance between anything Islands of Valheim places), and keeps sided ones on their own half.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.HaveLocationInRange))]
internal static class IsletPlacement
{
    private const float Apart = 130f;
    private const float ApartLarge = 230f;            // used whenever a large islet is involved

    private static ZoneSystem mappedFor;
    /// <summary>
    /// Asset ID to sided tier, built again whenever a different ZoneSystem asks.
    /// </summary>
    private static readonly Dictionary<SoftReferenceableAssets.AssetID, IsletTier> sided = new Dictionary<SoftReferenceableAssets.AssetID, IsletTier>();

    /// <summary>
    /// This only turns "free" into "occupied", never frees a spot; max-group calls and groups
    /// outside IoV_ are left alone.
    /// </summary>
    private static void Postfix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, string group,
        Vector3 p, bool maxGroup, ref bool __result)
    {
        if (__result || maxGroup || group == null || !group.StartsWith("IoV_"))
        {
            return;
        }

        // The story's start only on the half where z is not above zero.
        if (group == "IoV_Story_Ashes" && p.z > 0f)
        {
            __result = true;
            return;
        }

        // Hidden story locations and the graveyard share the half where z is above zero; the
        // story's start keeps to the other.
        if (Story.IsHidden(group) && p.z <= 0f)
        {
            __result = true;
            return;
        }

        // The graveyard only on the half where z is above zero.
        if (group == "IoV_Story_Graveyard" && p.z <= 0f)
        {
            __result = true;
            return;
        }

        if (group == "IoV_Islets" || group == "IoV_Large")
        {
            if (mappedFor != __instance)
            {
                Map(__instance);
            }

            // A sided tier keeps to its own half of the map: the wrong side counts as occupied.
            if (sided.TryGetValue(assetID, out var tier) && !tier.Allows(p))
            {
                __result = true;
                return;
            }
        }

        // Every IoV group, story ones included, keeps its distance from every IoV location.
        if (NearOurs(__instance, p, group == "IoV_Large"))
        {
            __result = true;
        }
    }

    /// <summary>True if one of our locations is within the apart-distance of p.</summary>
    private static bool NearOurs(ZoneSystem zones, Vector3 p, bool large)
    {
        var zone = ZoneSystem.GetZone(p);
        // Four zones either side: at 64 m a zone, 230 m is under 3.6 zones, so anything within
        // ApartLarge lies at most four zones away.
        for (var dx = -4; dx <= 4; dx++)
        {
            for (var dz = -4; dz <= 4; dz++)
            {
                var z = new Vector2s(zone.x + dx, zone.y + dz);
                if (!zones.m_locationInstances.TryGetValue(z, out var instance) || instance.m_location == null)
                {
                    continue;
                }

                var prefabName = instance.m_location.m_prefabName;
                if (prefabName == null || !prefabName.StartsWith("IoV_"))
                {
                    continue;
                }

                // The wider distance applies when either the asking location or the one found is
                // large.
                var apart = large || prefabName.StartsWith("IoV_Large_") ? ApartLarge : Apart;
                var d = new Vector2(instance.m_position.x - p.x, instance.m_position.z - p.z);
                // Squared distances: for a large islet, 230² = 52900.
                if (d.sqrMagnitude < apart * apart)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>Which location on the map is which kind, and which of them are sided.</summary>
    private static void Map(ZoneSystem zones)
    {
        mappedFor = zones;
        sided.Clear();

        foreach (var location in zones.m_locations)
        {
            if (location == null || location.m_prefabName == null)
            {
                continue;
            }

            foreach (var tier in IsletTier.All)
            {
                // Tiers of either side are not recorded, so their locations never count as being
                // on the wrong half.
                if (tier.Side == IsletTier.Half.Any)
                {
                    continue;
                }

                // A location matching several sided tiers keeps the last of them in IsletTier.All
                // order.
                if (location.m_prefabName.StartsWith(tier.LocationPrefix)
                    || IsletBuilder.IsLargeOf(location.m_prefabName, tier))
                {
                    sided[location.m_prefab.m_assetID] = tier;
                }
            }
        }

        Plugin.Debug($"Islet kinds that keep to one half of the world: {sided.Count} locations");
    }
}
