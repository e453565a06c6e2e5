/*
 * Makes dvergr outposts defend themselves. Register clones the game's dvergr guardstone into a
 * ward of the dvergr faction. MarkOwned flags every wearable and destructible part of an outpost
 * so that damage to it triggers nearby wards. A Harmony postfix on Container.Interact aggravates
 * creatures around an outpost chest or hoard when the local player opens it. If the vanilla
 * guardstone or its PrivateArea is missing, no ward is made and outposts raise no alarm from
 * wards.
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    // A dvergr outpost on an islet: its own ward of the dvergr faction, and opening the
    // outpost's chest or hoard alarms whoever is around.
    internal static class DvergrOutposts
    {
        /// <summary>
        /// Name that Register gives the cloned ward prefab.
        /// </summary>
        internal const string Ward = "IoV_DvergrWard";

        private const float WardRadius = 30f;
        /// <summary>
        /// Creatures up to 40 units from an opened chest are aggravated, which reaches 10 units
        /// past the ward's own 30.
        /// </summary>
        private const float AlarmRadius = 40f;

        internal static readonly string[] Pieces =
        {
            "dvergrprops_wood_wall", "dvergrprops_wood_stakewall", "dvergrprops_wood_pole", "dvergrprops_wood_beam",
            "dvergrprops_table", "dvergrprops_chair", "dvergrprops_stool", "dvergrprops_bed",
            "dvergrprops_barrel", "dvergrprops_crate", "dvergrprops_crate_long", "dvergrprops_lantern_standing",
            "blackmarble_floor", "blackmarble_2x2x1", "blackmarble_2x1x1",
            "Pickable_DvergrStein", "Pickable_DvergrLantern", "Pickable_BlackCoreStand"
        };

        internal static void Register()
        {
            // Vanilla's dvergr ward, cloned with a radius, faction and default state of our own.
            GameObject vanilla = PrefabManager.Instance.GetPrefab("dverger_guardstone");
            // Checked before cloning, so CreateClonedPrefab never copies a missing source and the
            // PrivateArea fetched below is never null.
            if (vanilla == null || vanilla.GetComponent<PrivateArea>() == null)
            {
                Plugin.Log.LogWarning("The vanilla dvergr ward wasn't found: dvergr outposts won't mind being raided.");
                return;
            }
            GameObject ward = PrefabManager.Instance.CreateClonedPrefab(Ward, "dverger_guardstone");
            PrivateArea area = ward.GetComponent<PrivateArea>();
            // Logs the vanilla values before they are overwritten.
            Plugin.Debug("Dvergr ward: vanilla radius " + area.m_radius + ", faction " + area.m_ownerFaction +
                ", on by default " + area.m_enabledByDefault);
            area.m_radius = WardRadius;
            area.m_ownerFaction = Character.Faction.Dverger;
            // The clone starts switched on, so a freshly placed ward protects the outpost without
            // being activated first.
            area.m_enabledByDefault = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(ward, false));
        }

        // Damage to an outpost's pieces triggers the ward around it.
        internal static void MarkOwned(GameObject go)
        {
            // The true argument includes inactive children, so parts that are disabled at this
            // moment are flagged too.
            foreach (WearNTear wear in go.GetComponentsInChildren<WearNTear>(true))
            {
                wear.m_triggerPrivateArea = true;
            }
            foreach (Destructible destructible in go.GetComponentsInChildren<Destructible>(true))
            {
                destructible.m_triggerPrivateArea = true;
            }
        }

        /// <summary>
        /// Compares the prefab name against the chest and hoard names of tiers flagged as dvergr
        /// outposts only, so a container of a non-outpost tier is matched only if an outpost tier
        /// shares its name.
        /// </summary>
        private static bool IsOutpostChest(Container container)
        {
            string name = Utils.GetPrefabName(container.gameObject);
            foreach (IsletTier tier in IsletTier.All)
            {
                if (!tier.DvergrOutpost) { continue; }
                if (name == tier.ChestName || name == tier.HoardName) { return true; }
            }
            return false;
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
        private static class ChestPatch
        {
            // Only the outposts' own chests and hoards.
            private static void Postfix(Container __instance, Humanoid character, bool hold, bool __result)
            {
                // Hold presses, failed opens (__result false), other characters and ordinary
                // containers return here, so only a successful open by the local player raises the
                // alarm.
                if (hold || !__result || character != Player.m_localPlayer || !IsOutpostChest(__instance)) { return; }

                BaseAI.AggravateAllInArea(__instance.transform.position, AlarmRadius, BaseAI.AggravatedReason.Theif);
                Plugin.Debug("Dvergr chest opened: the outpost is alarmed");
            }
        }
    }
}
