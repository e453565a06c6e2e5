/*
 * Sets up dvergr outposts: it clones the vanilla dvergr ward into a ward with a fixed radius, the
 * Dverger owner faction and on by default, and it flags an outpost's pieces so that damaging them
 * sets off a ward. A Harmony postfix on Container.Interact then aggravates all AI nearby when the
 * local player opens a chest whose prefab name matches an outpost tier's chest or hoard. Register
 * needs the vanilla ward prefab to be loaded, and it registers nothing if that prefab or its
 * PrivateArea is missing.
 */
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    // Dvergr outposts on the isles: a ward cloned from the vanilla dvergr one, pieces that only the
    // outpost's owners may take apart, and chests that alarm the outpost when opened.
    internal static class DvergrOutposts
    {
        /// <summary>
        /// Name of the cloned prefab, passed to CreateClonedPrefab.
        /// </summary>
        internal const string Ward = "IoV_DvergrWard";

        // The ward's radius around the outpost.
        private const float WardRadius = 30f;

        // Open an outpost chest, and everything within this range is alarmed.
        private const float AlarmRadius = 40f;

        // The pieces an outpost is built of.
        internal static readonly string[] Pieces = new[]
        {
            "dvergrprops_wood_wall", "dvergrprops_wood_stakewall", "dvergrprops_wood_pole",
            "dvergrprops_wood_beam", "dvergrprops_table", "dvergrprops_chair", "dvergrprops_stool",
            "dvergrprops_bed", "dvergrprops_barrel", "dvergrprops_crate", "dvergrprops_crate_long",
            "dvergrprops_lantern_standing",
            "blackmarble_floor", "blackmarble_2x2x1", "blackmarble_2x1x1",
            "Pickable_DvergrStein", "Pickable_DvergrLantern", "Pickable_BlackCoreStand"
        };

        internal static void Register()
        {
            GameObject original = Jotunn.Managers.PrefabManager.Instance.GetPrefab("dverger_guardstone");
            if (original == null || original.GetComponent<PrivateArea>() == null)
            {
                Plugin.Log.LogWarning("The vanilla dvergr ward wasn't found: dvergr outposts won't mind being raided.");
                return;
            }

            GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateClonedPrefab(Ward, "dverger_guardstone");
            PrivateArea area = prefab.GetComponent<PrivateArea>();
            // Logged before the next lines overwrite these values, so the vanilla settings stay
            // visible.
            Plugin.Debug($"Dvergr ward: vanilla radius {area.m_radius}, faction {area.m_ownerFaction}, on by default {area.m_enabledByDefault}");
            area.m_radius = WardRadius;
            area.m_ownerFaction = Character.Faction.Dverger;
            area.m_enabledByDefault = true;

            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
        }

        // Makes every piece and destructible of an outpost trigger the ward when damaged.
        internal static void MarkOwned(GameObject go)
        {
            // Passing true also reaches inactive children, so pieces that are switched off are
            // flagged as well.
            foreach (WearNTear w in go.GetComponentsInChildren<WearNTear>(true))
            {
                w.m_triggerPrivateArea = true;
            }

            foreach (Destructible d in go.GetComponentsInChildren<Destructible>(true))
            {
                d.m_triggerPrivateArea = true;
            }
        }

        private static bool IsOutpostChest(Container container)
        {
            // GetPrefabName strips the instance suffix, so the name can be compared with the
            // tier's prefab names.
            string name = Utils.GetPrefabName(container.gameObject);
            foreach (IsletTier tier in IsletTier.All)
            {
                if (tier.DvergrOutpost && (name == tier.ChestName || name == tier.HoardName))
                {
                    return true;
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class ChestPatch
        {
            private static void Postfix(Container __instance, Humanoid character, bool hold, bool __result)
            {
                // Only a plain press that succeeded counts, and only on the machine of the local
                // player who pressed, so the alarm is raised once rather than by every client.
                if (hold || !__result || character != Player.m_localPlayer || !IsOutpostChest(__instance))
                {
                    return;
                }

                BaseAI.AggravateAllInArea(__instance.transform.position, AlarmRadius, BaseAI.AggravatedReason.Theif);
                Plugin.Debug("Dvergr chest opened: the outpost is alarmed");
            }
        }
    }
}
