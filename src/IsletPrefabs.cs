using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

/*
 * The islets' spawners, chests and plant clones, registered with Jotunn from the vanilla prefabs
 * they are built from.
 *
 * A spawner is an empty prefab without mesh or collider, with a persistent view, and a
 * CreatureSpawner that runs its creature under vanilla's rules.
 */
internal static class IsletPrefabs
{
    internal const string GullSpawner = "IoV_Spawner_Gull";

    /// <summary>Scale applied to every chest stack from the tiers' loot tables.</summary>
    private const float LootScale = 1.6f;

    internal static void Register()
    {
        // A spawner for each creature that guards or raids an islet, and each tier's chests.
        var created = new HashSet<string>();
        // The created set gives each creature one spawner across all tiers; its levels come from
        // TierOf, not from the tier that named it first.
        foreach (var tier in IsletTier.All)
        {
            var creatures = new List<string>(tier.Guards);
            if (tier.Raiders != null)
            {
                creatures.AddRange(tier.Raiders);
            }

            foreach (var creature in creatures)
            {
                if (!created.Add(creature))
                {
                    continue;
                }

                // A raider that is in no tier's guards gets the first tier's level range.
                var levelTier = TierOf(creature);
                // No respawn time, spawns by night as well, wakes at 40 m.
                AddSpawner(creature, IsletTier.SpawnerName(creature), levelTier.MinLevel, levelTier.MaxLevel,
                    levelTier.LevelUpChance, 0f, true, 40f);
            }

            AddChest(tier);
        }

        // Gulls: level 1 only, back after 10 minutes, by day only, wake at 150 m.
        AddSpawner("Seagal", GullSpawner, 1, 1, 0f, 10f, false, 150f);

        // Every plant the tiers name, cloned once.
        var planted = new HashSet<string>();
        foreach (var plant in IsletTier.AllPlants())
        {
            if (planted.Add(plant))
            {
                AddPlant(plant, false);
            }
        }

        // The dvergr outpost pieces too, marked as owned.
        foreach (var outpost in DvergrOutposts.Pieces)
        {
            if (planted.Add(outpost))
            {
                AddPlant(outpost, owned: true);
            }
        }

        DvergrOutposts.Register();
    }

    internal static void AddSpawner(string creature, string name, int minLevel, int maxLevel,
        float levelUpChance, float respawnMinutes, bool atNight, float triggerDistance)
    {
        var creaturePrefab = PrefabManager.Instance.GetPrefab(creature);
        if (creaturePrefab == null)
        {
            Plugin.Log.LogWarning($"Creature prefab {creature} not found, {name} is left out.");
            return;
        }

        var prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
        // The empty prefab's mesh and collider are removed, so the spawner is neither seen nor
        // bumped into.
        Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
        Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
        Object.DestroyImmediate(prefab.GetComponent<Collider>());
        // Persistent, so the spawner is kept with the zone.
        prefab.GetComponent<ZNetView>().m_persistent = true;

        var spawner = prefab.AddComponent<CreatureSpawner>();
        spawner.m_creaturePrefab = creaturePrefab;
        spawner.m_minLevel = minLevel;
        spawner.m_maxLevel = maxLevel;
        spawner.m_levelupChance = levelUpChance;
        spawner.m_respawnTimeMinuts = respawnMinutes;
        spawner.m_triggerDistance = triggerDistance;
        spawner.m_spawnAtDay = true;
        spawner.m_spawnAtNight = atNight;
        // Spawns without needing a spawn area around it.
        spawner.m_requireSpawnArea = false;
        spawner.m_setPatrolSpawnPoint = true;   // the creature patrols around where it was spawned
        spawner.m_wakeUpAnimation = false;

        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        Plugin.Debug($"Created spawner {name}");
    }

    /// <summary>The first tier whose guards include the creature (its level range and level-up chance
    /// are used), else the first tier.</summary>
    private static IsletTier TierOf(string creature)
    {
        foreach (var tier in IsletTier.All)
        {
            if (System.Array.IndexOf(tier.Guards, creature) >= 0)
            {
                return tier;
            }
        }

        return IsletTier.All[0];
    }

    /// <summary>Both chests of a tier: the plain one and the hoard, which rolls once more and
    /// holds fuller stacks.</summary>
    private static void AddChest(IsletTier tier)
    {
        AddChest(tier, tier.ChestName, hoard: false);
        AddChest(tier, tier.HoardName, hoard: true);
    }

    /// <summary>One chest for one tier, cloned from the first vanilla container of the tier's list that is present.</summary>
    private static void AddChest(IsletTier tier, string name, bool hoard)
    {
        GameObject clone = null;
        foreach (var candidate in tier.ChestBases)
        {
            if (PrefabManager.Instance.GetPrefab(candidate) != null)
            {
                // The tier's list is an order of preference: the first one present is cloned.
                clone = PrefabManager.Instance.CreateClonedPrefab(name, candidate);
                Plugin.Debug($"Chest {name} cloned from {candidate}");
                break;
            }
        }

        // With none present, the chest is neither registered nor listed, so the loot multiplier
        // never sees it.
        if (clone == null)
        {
            Plugin.Log.LogWarning($"No vanilla chest found to clone, {tier.Name} islets will have no treasure.");
            return;
        }

        var container = clone.GetComponent<Container>();
        container.m_defaultItems = LootTable(tier, hoard);
        // Can be opened regardless of wards.
        container.m_checkGuardStone = false;

        var piece = clone.GetComponent<Piece>();
        if (piece != null)
        {
            piece.m_canBeRemoved = false;                // an island structure, not the player's to remove
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        chestNames.Add(name);                       // for the loot multiplier
    }

    // -------- Chest loot multiplier  ---------------------------------------------------------------

    /// <summary>The stacks of each chest as first seen, per table entry, so the multiplier is
    /// always applied to those and never on top of an earlier run.</summary>
    private static readonly Dictionary<string, Vector2Int[]> baseStacks = new Dictionary<string, Vector2Int[]>();
    private static readonly List<string> chestNames = new List<string>();
    internal static readonly List<Container> placedChests = new List<Container>();   // the copies in the islets' locations

    /// <summary>The islets' chests, their stacks times the configured loot multiplier.</summary>
    internal static void ApplyLootMultiplier()
    {
        // Without the config entry the factor is 1, which puts the first-seen stacks back.
        var factor = Plugin.LootMultiplier != null ? Plugin.LootMultiplier.Value : 1f;
        foreach (var name in chestNames)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            var container = prefab != null ? prefab.GetComponent<Container>() : null;
            if (container == null || container.m_defaultItems == null || container.m_defaultItems.m_drops == null)
            {
                continue;
            }

            var table = container.m_defaultItems;
            var drops = table.m_drops;

            // The snapshot is taken on the first run or when the entry count changes. Later runs
            // scale the snapshot, so two runs at 2 give twice, not four times.
            if (!baseStacks.TryGetValue(name, out var raw) || raw.Length != drops.Count)
            {
                raw = new Vector2Int[drops.Count];
                for (var i = 0; i < drops.Count; i++)
                {
                    raw[i] = new Vector2Int(drops[i].m_stackMin, drops[i].m_stackMax);
                }

                baseStacks[name] = raw;
            }

            for (var i = 0; i < drops.Count; i++)
            {
                var drop = drops[i];
                // The sea chart keeps its own stack.
                var chart = SeaChart.Prefab != null && drop.m_item == SeaChart.Prefab;
                // Example: a first-seen 3 to 5 at 1.5 becomes 4 to 8 (4.5 rounds to 4, 7.5 to 8).
                // The minimum never drops below 1 and the maximum never below the minimum.
                drop.m_stackMin = chart ? raw[i].x : Mathf.Max(1, Mathf.RoundToInt(raw[i].x * factor));
                drop.m_stackMax = chart ? raw[i].y : Mathf.Max(drop.m_stackMin, Mathf.RoundToInt(raw[i].y * factor));
                drops[i] = drop;
            }

            // The islets not yet reached hold their own copies, made when their locations were registered.
            foreach (var copy in placedChests)
            {
                if (copy != null && copy.name == name && copy.m_defaultItems.m_drops.Count == drops.Count)
                {
                    copy.m_defaultItems.m_drops = new List<DropTable.DropData>(drops);
                }
            }
        }

        if (!Mathf.Approximately(factor, 1f))
        {
            Plugin.Log.LogInfo($"Islet chests: their stacks times {factor:0.##} (ChestLootMultiplier)");
        }
    }

    /// <summary>A large islet's chest for one band: a hoard with more rolls and bigger stacks the
    /// farther out the band, and in band 2 its rarest entries weigh more.</summary>
    internal static void AddLargeChest(IsletTier tier, string name, int band)
    {
        AddChest(tier, name, hoard: true);

        var box = PrefabManager.Instance.GetPrefab(name);
        var container = box != null ? box.GetComponent<Container>() : null;
        if (container == null)
        {
            return;
        }

        var table = container.m_defaultItems;
        // On top of the hoard's extra roll: 0, 1 or 2 more by band.
        table.m_dropMin += band;
        table.m_dropMax += band;
        // Band 2 scales stacks by 1.3: 4 becomes 5.
        var stackScale = 1f + 0.15f * band;

        // The rarest entries: the lowest weight of the table.
        var prized = float.MaxValue;
        foreach (var drop in table.m_drops)
        {
            prized = Mathf.Min(prized, drop.m_weight);
        }

        for (var i = 0; i < table.m_drops.Count; i++)
        {
            var drop = table.m_drops[i];
            drop.m_stackMin = Mathf.Max(1, Mathf.RoundToInt(drop.m_stackMin * stackScale));
            drop.m_stackMax = Mathf.Max(drop.m_stackMin, Mathf.RoundToInt(drop.m_stackMax * stackScale));
            // Every entry tied at the lowest weight is raised. The sea chart's weight of 1 counts
            // here like any other entry.
            if (band == 2 && drop.m_weight <= prized + 0.01f)
            {
                drop.m_weight *= 1.5f;
            }

            table.m_drops[i] = drop;
        }

        container.m_defaultItems = table;
    }

    /// <summary>The chest's drop table from the tier's loot (one of each item, weighted per entry).</summary>
    private static DropTable LootTable(IsletTier tier, bool hoard)
    {
        // The hoard rolls once more; one of each means an item shows up at most once per chest.
        var drops = new DropTable
        {
            m_dropMin = tier.DropMin + (hoard ? 1 : 0),
            m_dropMax = tier.DropMax + (hoard ? 1 : 0),
            m_dropChance = 1f,
            m_oneOfEach = true,
            m_drops = new List<DropTable.DropData>(),
        };

        foreach (var loot in tier.Loot)
        {
            var item = PrefabManager.Instance.GetPrefab(loot.Item);
            if (item == null)
            {
                Plugin.Log.LogWarning($"Loot item {loot.Item} not found, skipped.");
                continue;
            }

            // The hoard's stacks are half again as large.
            var factor = (hoard ? 1.5f : 1f) * LootScale;
            drops.m_drops.Add(new DropTable.DropData
            {
                m_item = item,
                m_stackMin = Mathf.Max(1, Mathf.RoundToInt(loot.Min * factor)),
                m_stackMax = Mathf.Max(Mathf.Max(1, Mathf.RoundToInt(loot.Min * factor)),
                    Mathf.RoundToInt(loot.Max * factor)),
                m_weight = loot.Weight,
            });
        }

        // A sea chart in every chest, when there is one (up to two in a hoard).
        if (SeaChart.Prefab != null)
        {
            drops.m_drops.Add(new DropTable.DropData
            {
                m_item = SeaChart.Prefab,
                m_stackMin = 1,
                m_stackMax = hoard ? 2 : 1,
                m_weight = 1f,
            });
        }

        return drops;
    }

    /// <summary>The name given to every clone of a vanilla plant.</summary>
    internal static string PlantName(string vanilla)
    {
        return "IoV_" + vanilla;
    }

    private static void AddPlant(string name, bool owned)
    {
        // Plants missing from the game are skipped without a warning.
        if (PrefabManager.Instance.GetPrefab(name) == null)
        {
            return;
        }

        var clone = PrefabManager.Instance.CreateClonedPrefab(PlantName(name), name);

        // The clones stay where they are placed: no fall physics.
        foreach (var physics in clone.GetComponentsInChildren<StaticPhysics>(true))
        {
            Object.DestroyImmediate(physics);
        }

        // Their spawn areas may also spawn where there is no ground.
        foreach (var area in clone.GetComponentsInChildren<SpawnArea>(true))
        {
            area.m_onGroundOnly = false;
        }

        if (owned)
        {
            DvergrOutposts.MarkOwned(clone);
        }

        PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
    }
}
