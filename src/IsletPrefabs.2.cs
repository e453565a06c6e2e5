/*
 * Registers the prefabs the islets rely on: one creature spawner per distinct guard or raider
 * creature, a gull spawner, a chest and a hoard per tier, and "IoV_"-prefixed clones of the tiers'
 * plants and the outpost pieces. Register walks IsletTier.All once, taking each spawner's levels
 * from the first tier that lists the creature as a guard. Chests clone the first chest base that
 * exists and get a loot table built from the tier's loot, with more drops and bigger stacks in a
 * hoard. Missing vanilla prefabs are logged or skipped, not fatal. DvergrOutposts.Register runs
 * only after the outpost pieces are cloned.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static class IsletPrefabs
    {
        internal const string GullSpawner = "IoV_Spawner_Gull";

        const float LootScale = 1.3f;

        internal static void Register()
        {
            HashSet<string> added = new HashSet<string>();

            foreach (IsletTier t in IsletTier.All)
            {
                List<string> creatures = new List<string>(t.Guards);
                if (t.Raiders != null) creatures.AddRange(t.Raiders);
                foreach (string creature in creatures)
                {
                    // Add returns false for a creature already handled, so a creature shared by
                    // tiers, or listed as both guard and raider, gets a single spawner.
                    if (!added.Add(creature)) continue;
                    // A raider that is no tier's guard takes the levels of the first tier.
                    IsletTier c = TierOf(creature);
                    AddSpawner(creature, IsletTier.SpawnerName(creature), c.MinLevel, c.MaxLevel, c.LevelUpChance, 0f, true, 40f);
                }
                AddChest(t);
            }

            // Gulls stay at level 1, respawn after ten minutes, come out by day only and trigger
            // from 150 away.
            AddSpawner("Seagal", GullSpawner, 1, 1, 0f, 10f, false, 150f);

            // every plant the tiers use is cloned once into a prefab of its own, without static physics
            HashSet<string> cloned = new HashSet<string>();
            foreach (string vanilla in IsletTier.AllPlants())
            {
                if (!cloned.Add(vanilla)) continue;
                AddPlant(vanilla, false);
            }
            // the pieces of the outposts are cloned the same way and marked as owned
            foreach (string vanilla in DvergrOutposts.Pieces)
            {
                if (!cloned.Add(vanilla)) continue;
                AddPlant(vanilla, true);
            }
            DvergrOutposts.Register();
        }

        internal static void AddSpawner(string creature, string name, int minLevel, int maxLevel, float levelUpChance, float respawnMinutes, bool atNight, float triggerDistance)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(creature);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("Creature prefab " + creature + " not found, " + name + " is left out.");
                return;
            }

            GameObject spawner = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            // Renderer, mesh and collider are removed so the spawner is an invisible, non-solid
            // point.
            UnityEngine.Object.DestroyImmediate(spawner.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(spawner.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(spawner.GetComponent<Collider>());
            // Persistent so the spawner's ZDO is saved with the world.
            spawner.GetComponent<ZNetView>().m_persistent = true;

            CreatureSpawner cs = spawner.AddComponent<CreatureSpawner>();
            cs.m_creaturePrefab = prefab;
            cs.m_minLevel = minLevel;
            cs.m_maxLevel = maxLevel;
            cs.m_levelupChance = levelUpChance;
            cs.m_respawnTimeMinuts = respawnMinutes;
            cs.m_triggerDistance = triggerDistance;
            cs.m_spawnAtDay = true;
            cs.m_spawnAtNight = atNight;
            cs.m_requireSpawnArea = false;
            cs.m_setPatrolSpawnPoint = true;
            cs.m_wakeUpAnimation = false;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(spawner, false));
            Plugin.Debug("Created spawner " + name);
        }

        static IsletTier TierOf(string creature)
        {
            foreach (IsletTier t in IsletTier.All)
                if (Array.IndexOf(t.Guards, creature) >= 0) return t;
            // Fallback for creatures found in no tier's guards.
            return IsletTier.All[0];
        }

        static void AddChest(IsletTier tier)
        {
            AddChest(tier, tier.ChestName, false);
            AddChest(tier, tier.HoardName, true);
        }

        static void AddChest(IsletTier tier, string name, bool hoard)
        {
            GameObject chest = null;
            // The list is tried in order, and the first base that exists wins.
            foreach (string b in tier.ChestBases)
            {
                if (PrefabManager.Instance.GetPrefab(b) == null) continue;
                chest = PrefabManager.Instance.CreateClonedPrefab(name, b);
                Plugin.Debug("Chest " + name + " cloned from " + b);
                break;
            }
            if (chest == null)
            {
                Plugin.Log.LogWarning("No vanilla chest found to clone, " + tier.Name + " islets will have no treasure.");
                return;
            }

            Container cont = chest.GetComponent<Container>();
            cont.m_defaultItems = LootTable(tier, hoard);
            // Opening the chest is not checked against ward areas.
            cont.m_checkGuardStone = false;

            Piece piece = chest.GetComponent<Piece>();
            // Players cannot deconstruct the chest.
            if (piece != null) piece.m_canBeRemoved = false;

            PrefabManager.Instance.AddPrefab(new CustomPrefab(chest, false));
        }

        /// The treasure of a large islet: a hoard with more drops and bigger stacks the further out its band lies, and the rarest items weighted
        /// up in the outermost band.
        internal static void AddLargeChest(IsletTier tier, string name, int band)
        {
            AddChest(tier, name, true);
            // The chest just registered is fetched back and its table raised in place; with no
            // base to clone there is no prefab and nothing is changed.
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            Container cont = prefab != null ? prefab.GetComponent<Container>() : null;
            if (cont == null) return;
            DropTable loot = cont.m_defaultItems;
            // Example: band 2 turns a hoard of 3 to 5 drops into 5 to 7.
            loot.m_dropMin += band;
            loot.m_dropMax += band;
            // Band 0, 1 and 2 scale stacks by 1, 1.15 and 1.3.
            float scale = 1f + 0.15f * band;
            // Despite the name this finds the lowest weight, that is the rarest items.
            float top = float.MaxValue;
            foreach (DropTable.DropData drop in loot.m_drops) top = Mathf.Min(top, drop.m_weight);
            for (int i = 0; i < loot.m_drops.Count; i++)
            {
                DropTable.DropData d = loot.m_drops[i];
                // Example: stackMin 3 at band 2 gives 3.9, rounded to 4.
                d.m_stackMin = Mathf.Max(1, Mathf.RoundToInt(d.m_stackMin * scale));
                d.m_stackMax = Mathf.Max(d.m_stackMin, Mathf.RoundToInt(d.m_stackMax * scale));
                // Only in the outermost band, and for every entry within 0.01 of the lowest
                // weight, the sea chart included when it ties.
                if (band == 2 && d.m_weight <= top + 0.01f) d.m_weight *= 1.5f;
                // The entry is read out as a copy, so it has to be written back.
                loot.m_drops[i] = d;
            }
            cont.m_defaultItems = loot;
        }

        static DropTable LootTable(IsletTier tier, bool hoard)
        {
            DropTable table = new DropTable();
            // A hoard gives one drop more at each end of the range.
            table.m_dropMin = tier.DropMin + (hoard ? 1 : 0);
            table.m_dropMax = tier.DropMax + (hoard ? 1 : 0);
            table.m_dropChance = 1f;
            // No item is picked twice, so a table yields at most as many drops as it has entries.
            table.m_oneOfEach = true;
            table.m_drops = new List<DropTable.DropData>();

            foreach (Loot l in tier.Loot)
            {
                GameObject item = PrefabManager.Instance.GetPrefab(l.Item);
                if (item == null)
                {
                    Plugin.Log.LogWarning("Loot item " + l.Item + " not found, skipped.");
                    continue;
                }
                DropTable.DropData d = new DropTable.DropData();
                d.m_item = item;
                // Example: Min 2 and Max 5 in a hoard scale by 1.95 to 3.9 and 9.75, giving stacks
                // of 4 to 10.
                float scale = (hoard ? 1.5f : 1f) * LootScale;
                d.m_stackMin = Mathf.Max(1, Mathf.RoundToInt(l.Min * scale));
                // Rounding can never leave the maximum below the minimum.
                d.m_stackMax = Mathf.Max(d.m_stackMin, Mathf.RoundToInt(l.Max * scale));
                d.m_weight = l.Weight;
                table.m_drops.Add(d);
            }

            // a sea chart goes in with the rest, up to two in a hoard
            if (SeaChart.Prefab != null)
            {
                DropTable.DropData d = new DropTable.DropData();
                d.m_item = SeaChart.Prefab;
                d.m_stackMin = 1;
                d.m_stackMax = hoard ? 2 : 1;
                d.m_weight = 1f;
                table.m_drops.Add(d);
            }

            return table;
        }

        /// <summary>
        /// Other code finds a clone through this name from its vanilla name.
        /// </summary>
        internal static string PlantName(string vanilla) { return "IoV_" + vanilla; }

        /// A clone of a vanilla plant or outpost piece: without static physics, with its spawn areas not bound to the ground, and marked as
        /// owned when it is an outpost piece.
        static void AddPlant(string vanilla, bool owned)
        {
            // A missing vanilla prefab is skipped without a warning.
            if (PrefabManager.Instance.GetPrefab(vanilla) == null) return;
            GameObject plant = PrefabManager.Instance.CreateClonedPrefab(PlantName(vanilla), vanilla);
            // Inactive children are searched too, so no StaticPhysics remains anywhere in the
            // clone.
            foreach (StaticPhysics sp in plant.GetComponentsInChildren<StaticPhysics>(true)) UnityEngine.Object.DestroyImmediate(sp);
            // Spawn areas on the clone may spawn off the ground.
            foreach (SpawnArea sa in plant.GetComponentsInChildren<SpawnArea>(true)) sa.m_onGroundOnly = false;
            if (owned) DvergrOutposts.MarkOwned(plant);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(plant, false));
        }
    }
}
