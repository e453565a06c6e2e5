using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

/*
 * Before a piece's fall check, the ground under it is looked at once: if an islet's own ground is
 * below it, the check is asked to count solids too, so the piece is held by the islet instead of
 * dropping to the terrain. A piece is only marked as looked at once something was hit.
 */

[HarmonyPatch(typeof(StaticPhysics), "CheckFall")]
internal static class IsletPhysics
{
    /// <summary>
    /// Instance IDs already looked at. Cleared whole past 50000, so those pieces are just looked at
    /// again.
    /// </summary>
    private static readonly HashSet<int> seen = new HashSet<int>();
    private static int mask;

    internal static void Reset()
    {
        seen.Clear();
    }

    private static void Prefix(StaticPhysics __instance)
    {
        if (__instance.m_checkSolids || seen.Contains(__instance.GetInstanceID()))
        {
            return;
        }

        if (seen.Count > 50000)
        {
            seen.Clear();
        }
        if (mask == 0)
        {
            mask = LayerMask.GetMask("static_solid", "terrain");
        }

        var any = false;
        // From 0.5 above the piece down 40, so ground up to 39.5 below it counts.
        foreach (var hit in Physics.RaycastAll(__instance.transform.position + Vector3.up * 0.5f, Vector3.down,
                     40f, mask, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null)
            {
                continue;
            }
            any = true;
            if (hit.collider.name == "IoV_Ground")
            {
                __instance.m_checkSolids = true;
                break;
            }
        }

        // When nothing was hit, the piece stays unmarked and its next check looks again.
        if (any)
        {
            seen.Add(__instance.GetInstanceID());
        }
    }
}
