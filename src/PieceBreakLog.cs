using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

// Debug log of pieces that break in our own locations (by their "IoV_" prefix), to find weak
// supports
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
static class PieceBreakLog
{
  static void Prefix(WearNTear __instance, HitData hitData, float ___m_support)
  {
    // Runs before the piece is removed, while its position and location can still be read.
    if(!Plugin.DebugLog.Value || !__instance) return;

    var at = __instance.transform.position;
    var location = Location.GetLocation(at, false);
    // Only pieces inside locations named with IoV_ are logged.
    if(!location || !location.gameObject.name.StartsWith("IoV_")) return;

    // Relative to their location
    var level = location.transform.InverseTransformPoint(at);
    Plugin.Debug("Islet piece broke: " + Utils.GetPrefabName(__instance.gameObject) +
      " at " + level.ToString("F1") + " in " + location.gameObject.name +
      ", support " + ___m_support.ToString("F0") +
      (hitData == null ? " (no hit: fell apart or was removed)" : " (hit)"));
  }
}
