/*
 * Holds a fixed registry of islet tiers. Each tier is a data record giving its ring of distances
 * from the world centre, its biome, creatures, loot, beacon fuel and waves, fish, and the prefab
 * names used to build it. The static constructor fills All once, nearest ring first, and builds
 * each tier with an object initializer followed by chained helpers (Drop, Fuel, Wave, AddFish,
 * FishLevels), each of which edits the same instance and returns it. BindConfig gives every tier a
 * Count setting, BandAt maps a distance to a difficulty band by walking All in order, and
 * AllPlants gathers each plant prefab name once.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace IslandsOfValheim
{
  /// <summary>
  /// One kind of islet: where it stands, its creatures, loot and treasure chests, its ruin, its trees and
  /// bushes, its beacon and the fish caught there.
  /// </summary>
  class IsletTier
  {
    /// <summary>Which half of the world a tier's islets stand in.</summary>
    internal enum Half { Any, North, South }
    /// <summary>Which half of the world (split at z = 0, 0,0 at the centre) this tier's islets stand
    /// in.</summary>
    internal Half Side;
    /// <summary>
    /// North accepts only z &gt; 0, and South only z &lt;= 0. Any passes every point because
    /// neither test applies. A point at exactly z = 0 counts as south: North rejects it and South
    /// accepts it.
    /// </summary>
    internal bool Allows(Vector3 point) { return Side == Half.North ? point.z > 0f : Side != Half.South || point.z <= 0f; }
    /// <summary>A note appended to the tier's config description.</summary>
    internal string Note = "";

    /// <summary>
    /// Builds the location, chest and hoard names and the config key, so two tiers sharing a Name
    /// would produce clashing names.
    /// </summary>
    internal string Name;
    /// <summary>Difficulty band: 0 meadows, 1 swamp, 2 plains, 3 mistlands / dvergr, 4 ashlands / deep north.</summary>
    internal int Band;

    internal string LocationPrefix { get { return "IoV_Islet_" + Name; } }
    /// <summary>
    /// Variant is zero-based but the suffix is one-based, so Meadows variant 0 gives
    /// "IoV_Islet_Meadows1".
    /// </summary>
    internal string LocationName(int variant) { return LocationPrefix + (variant + 1); }
    internal string ChestName { get { return "IoV_TreasureChest_" + Name; } }
    internal string HoardName { get { return "IoV_TreasureHoard_" + Name; } }
    /// <summary>
    /// Keyed by creature rather than tier, so tiers that use the same creature get the same spawner
    /// name.
    /// </summary>
    internal static string SpawnerName(string creature) { return "IoV_Spawner_" + creature; }
    /// <summary>
    /// Defaults to true; in this file only the Dvergr tier sets it to false.
    /// </summary>
    internal bool Ruined = true;

    internal Heightmap.Biome Biome;
    /// <summary>How far out from the world centre this tier's band starts; the islets reach up to MaxDistance.</summary>
    internal float MinDistance;
    /// <summary>
    /// Compared against a distance scaled by WorldSize.Scale in BandAt, so the ring grows and
    /// shrinks with the world.
    /// </summary>
    internal float MaxDistance;
    /// <summary>The islets of this tier tried in a new world.
    /// Set to 0 to turn the tier off.</summary>
    internal int DefaultCount;
    internal float Seed;

    /// <summary>
    /// Set only on the Dvergr tier, which is also the only tier given Raiders; Raiders stays null
    /// on every other tier.
    /// </summary>
    internal bool DvergrOutpost;
    internal string[] Raiders;
    /// <summary>
    /// Every tier here lists five guards, with repeated names such as "Greydwarf" appearing several
    /// times in one list.
    /// </summary>
    internal string[] Guards;
    internal string[] ChestBases;
    internal int MinLevel = 1;
    internal int MaxLevel = 2;
    internal float LevelUpChance = 15f;
    internal List<Loot> Loot = new List<Loot>();
    /// <summary>
    /// Defaults to 2–3; only Dvergr widens this to 2–4.
    /// </summary>
    internal int DropMin = 2;
    internal int DropMax = 3;
    internal List<WaveGroup> BeaconWave = new List<WaveGroup>();
    /// <summary>Every plant, nest and rune stone prefab of all tiers, each named once.</summary>
    internal static IEnumerable<string> AllPlants()
    {
      // The set is shared across tiers, so a prefab named by several tiers (for example "Bush01")
      // is yielded once, at the first tier that lists it, in All order.
      var seen = new HashSet<string>();
      foreach (var tier in All)
      {
        // Every tier in All sets all five arrays, which this loop needs because it does not check
        // them for null.
        foreach (var list in new[] { tier.Trees, tier.SmallTrees, tier.Bushes, tier.Berries, tier.Mushrooms })
          foreach (var plant in list)
            if (seen.Add(plant)) yield return plant;
        // Nest and RuneStone can be null (Plains, Dvergr and DeepNorth have no Nest), so each is
        // checked before it is added to the set.
        if (tier.Nest != null && seen.Add(tier.Nest)) yield return tier.Nest;
        if (tier.RuneStone != null && seen.Add(tier.RuneStone)) yield return tier.RuneStone;
      }
      // These common pickables come last and only if no tier already named them. For example,
      // "Pickable_Stone" is already in DeepNorth's Mushrooms, so it is yielded there and skipped
      // here.
      foreach (var plant in new[] { "Pickable_Flint", "Pickable_Stone", "Pickable_Branch", "Pickable_Dandelion" })
        if (seen.Add(plant)) yield return plant;
    }

    /// <summary>
    /// Filled by AddFish in call order; each entry pairs a fish prefab with its weight.
    /// </summary>
    internal List<FishKind> Fishes = new List<FishKind>();
    /// <summary>
    /// Defaults to levels 1–2; Plains, Mistlands and Dvergr use 1–3, while Ashlands and DeepNorth
    /// use 2–4.
    /// </summary>
    internal int FishMinLevel = 1;
    internal int FishMaxLevel = 2;
    /// <summary>
    /// Each array is one complete way to fuel the beacon. Mistlands has two options (one BlackCore,
    /// or three SurtlingCore), while Meadows has one option needing both Wood 10 and Resin 5.
    /// </summary>
    internal List<Cost[]> BeaconFuel = new List<Cost[]>();
    internal IsletBuilder.RuinStyle Style;
    internal string Nest;
    internal string[] NestProps;
    internal int NestCount = 1;
    internal string JettyFloor = "wood_floor";
    internal string JettyPole = "wood_pole2";
    /// <summary>
    /// Static initializers run in textual order before the static constructor body, so KarveWreck
    /// is already set when the constructor creates tiers. Meadows and Swamp keep the karve wreck;
    /// the later tiers switch to LongshipWreck.
    /// </summary>
    internal string[] Wreck = KarveWreck;
    private static readonly string[] KarveWreck = { "shipwreck_karve_bow", "shipwreck_karve_stern", "shipwreck_karve_bottomboards" };
    private static readonly string[] LongshipWreck = { "shipwreck_vikingship_front", "shipwreck_vikingship_rear", "shipwreck_vikingship_mast1" };
    /// <summary>
    /// The initializer makes a new array for each instance; only DeepNorth replaces BigRocks and
    /// SmallRocks.
    /// </summary>
    internal string[] BigRocks = { "rock4_coast", "rock1_mountain", "Rock_7", "rock3_mountain", "Rock_3" };
    internal string[] SmallRocks = { "Rock_3", "rock4_coast", "rock1_mountain" };
    /// <summary>
    /// Null on every tier except DeepNorth.
    /// </summary>
    internal string[] ShoreIce;
    internal string[] Trees, SmallTrees, Bushes;
    internal string[] Berries, Mushrooms;
    /// <summary>
    /// Stone pieces by default. Mistlands and Dvergr swap all four for blackmarble, Ashlands swaps
    /// all but the brazier for grausten, and DeepNorth changes only the brazier.
    /// </summary>
    internal string BeaconBase = "stone_floor_2x2";
    internal string BeaconPillar = "stone_pillar";
    internal string BeaconRubble = "stone_wall_1x1";
    internal string BeaconBrazier = "piece_brazierfloor01";
    internal string RuneStone;

    /// <summary>
    /// Null until BindConfig runs; DefaultCount becomes its default value.
    /// </summary>
    internal ConfigEntry<int> Count;

    /// <summary>
    /// The order of the Add calls in the static constructor is the order BandAt walks. Tiers that
    /// share a ring (Mistlands and Dvergr, Ashlands and DeepNorth) have equal MaxDistance and Band,
    /// so the first of each pair always answers for both.
    /// </summary>
    internal static readonly List<IsletTier> All = new List<IsletTier>();

    /// <summary>Binds how many of each tier to try to place in a new world.</summary>
    internal static void BindConfig(ConfigFile config)
    {
      // Creates one key per tier, such as "MeadowsIslets", in section "1 - World generation",
      // limited to 0–200. The distances are cast to int, so Meadows reads "300-2200 m", and the
      // tier's Note is appended after that sentence.
      foreach (var tier in All)
        tier.Count = config.Bind("1 - World generation", tier.Name + "Islets", tier.DefaultCount,
        new ConfigDescription(
          "How many " + tier.Name + "-level islets the game tries to place, " + (int)tier.MinDistance + "-" +
          (int)tier.MaxDistance + " m from the world centre (in a vanilla-sized world; Expand World Size " +
          "moves the rings with its world radius)." + tier.Note +
          " 0 turns them off. Only used when a world's locations are generated (a new world, " +
          "or the genloc command). Needs a restart.",
          new AcceptableValueRange<int>(0, 200)));
    }

    /// <summary>The difficulty band whose ring reaches out that far (the bands are ordered nearest first).</summary>
    internal static int BandAt(float distance)
    {
      // The ring edges are scaled here, at lookup time, while the stored MinDistance and
      // MaxDistance stay at vanilla-size values.
      float scale = WorldSize.Scale;
      foreach (var tier in All)
        if (distance < tier.MaxDistance * scale) return tier.Band;
      // Any distance at or beyond the last tier's MaxDistance × scale still gets the last tier's
      // band, which is band 4 here.
      return All[All.Count - 1].Band;
    }

    /// <summary>
    /// Appends one loot entry and returns the same tier, so calls can chain after the object
    /// initializer.
    /// </summary>
    private IsletTier Drop(string item, int min, int max, float weight)
    {
      Loot.Add(new Loot { Item = item, Min = min, Max = max, Weight = weight });
      return this;
    }
    /// <summary>One way to fuel the beacon, as item and amount pairs.</summary>
    private IsletTier Fuel(params object[] itemsAndAmounts)
    {
      // Arguments alternate item name and amount. Integer division drops an odd trailing argument,
      // and any argument that is not a string or int in its slot throws InvalidCastException. For
      // example, ("Wood", 10, "Resin", 5) gives two Cost entries.
      var cost = new Cost[itemsAndAmounts.Length / 2];
      for (int i = 0; i < cost.Length; i++) cost[i] = new Cost { Item = (string)itemsAndAmounts[i * 2], Amount = (int)itemsAndAmounts[i * 2 + 1] };
      BeaconFuel.Add(cost);
      return this;
    }
    /// <summary>
    /// Like Drop, these add to the instance's own lists and return it for chaining.
    /// </summary>
    private IsletTier AddFish(string prefab, float weight) { Fishes.Add(new FishKind { Prefab = prefab, Weight = weight }); return this; }
    private IsletTier FishLevels(int min, int max) { FishMinLevel = min; FishMaxLevel = max; return this; }
    private IsletTier Wave(string creature, int count, bool fromSky)
    {
      BeaconWave.Add(new WaveGroup { Creature = creature, Count = count, FromSky = fromSky });
      return this;
    }

    /// <summary>
    /// Runs once, before IsletTier is first used. The object initializer runs before the chained
    /// calls, so Drop and the other helpers append to the lists created by the field initializers.
    /// </summary>
    static IsletTier()
    {
      // Nearest ring, 300–2200 m. It keeps the default karve wreck, stone beacon and loot range.
      All.Add(new IsletTier
      {
        Name = "Meadows",
        Band = 0,
        Biome = Heightmap.Biome.Meadows,
        MinDistance = 300f,
        MaxDistance = 2200f,
        DefaultCount = 20,
        Seed = 0f,
        Style = IsletBuilder.RuinStyle.StoneHall,
        Nest = "Spawner_GreydwarfNest",
        NestProps = new[] { "root07", "root08" },
        RuneStone = "RuneStone_Meadows",
        Guards = new[] { "Greydwarf", "Greydwarf", "Greydwarf_Shaman", "Greydwarf", "Greydwarf" },
        ChestBases = new[] { "TreasureChest_meadows" },
        Trees = new[] { "FirTree_small_dead", "FirTree_small", "Pinetree_01" },
        SmallTrees = new[] { "Beech_small1", "Beech_small2", "Bush01" },
        Bushes = new[] { "Bush01", "Bush02_en", "shrub_2" },
        Berries = new[] { "RaspberryBush" },
        Mushrooms = new[] { "Pickable_Mushroom" }
      }
        .Drop("Coins", 10, 25, 3f)
        .Drop("Amber", 1, 2, 2f).Drop("AmberPearl", 1, 1, 1.5f).Drop("Ruby", 1, 1, 0.8f)
        .Drop("ArrowFire", 5, 10, 1f).Drop("Resin", 3, 6, 1f).Drop("Feathers", 2, 4, 1f)
        .Fuel("Wood", 10, "Resin", 5).Wave("Neck", 4, false)
        .AddFish("Fish1", 3f).AddFish("Fish2", 1f).FishLevels(1, 2)
      );

      // Swamp uses two chest bases and two berry kinds, and its beacon fuel is one option of
      // SurtlingCore plus Coal.
      All.Add(new IsletTier
      {
        Name = "Swamp",
        Band = 1,
        Biome = Heightmap.Biome.Swamp,
        MinDistance = 2200f,
        MaxDistance = 4000f,
        DefaultCount = 25,
        Seed = 137f,
        Style = IsletBuilder.RuinStyle.StiltHut,
        Nest = "BonePileSpawner_swamp",
        NestProps = new[] { "bone_stack", "crypt_skeleton_laying" },
        RuneStone = "RuneStone_Swamps",
        Guards = new[] { "Draugr", "Draugr", "Draugr_Ranged", "Draugr", "Draugr_Elite" },
        MaxLevel = 2,
        LevelUpChance = 10f,
        ChestBases = new[] { "TreasureChest_swamp", "TreasureChest_meadows" },
        Trees = new[] { "SwampTree1", "SwampTree2", "FirTree_small_dead" },
        SmallTrees = new[] { "SwampTree2", "FirTree_small_dead" },
        Bushes = new[] { "Bush02_en", "shrub_2", "Bush01" },
        Berries = new[] { "BlueberryBush", "RaspberryBush" },
        Mushrooms = new[] { "Pickable_Mushroom" }
      }
        .Drop("Coins", 15, 35, 3f)
        .Drop("IronScrap", 2, 4, 2f).Drop("AmberPearl", 1, 2, 1.5f).Drop("Ruby", 1, 1, 1f)
        .Drop("Chain", 1, 1, 0.8f).Drop("ArrowIron", 5, 10, 1f).Drop("WitheredBone", 1, 1, 1f)
        .Fuel("SurtlingCore", 1, "Coal", 5)
        .Wave("Draugr", 3, false).Wave("Draugr_Ranged", 1, false)
        .AddFish("Fish6", 3f).AddFish("Fish5", 1.5f).AddFish("Fish2", 1f).FishLevels(1, 2)
      );

      // Plains sets neither Nest nor NestProps, so both stay null; AllPlants skips the null Nest.
      All.Add(new IsletTier
      {
        Name = "Plains",
        Band = 2,
        Biome = Heightmap.Biome.Plains,
        MinDistance = 4000f,
        MaxDistance = 5800f,
        DefaultCount = 25,
        Seed = 271f,
        Style = IsletBuilder.RuinStyle.FulingCamp,
        Wreck = LongshipWreck,
        RuneStone = "RuneStone_Plains",
        Guards = new[] { "Goblin", "Goblin", "GoblinShaman", "GoblinArcher", "Goblin" },
        LevelUpChance = 10f,
        ChestBases = new[] { "TreasureChest_plains_stone", "TreasureChest_heath", "TreasureChest_meadows" },
        Trees = new[] { "Birch1", "Birch2", "Birch1_aut", "FirTree_small_dead" },
        SmallTrees = new[] { "Birch2", "Birch1", "Bush01_heath" },
        Bushes = new[] { "Bush01_heath", "shrub_2", "Bush01" },
        Berries = new[] { "CloudberryBush", "RaspberryBush" },
        Mushrooms = new[] { "Pickable_Barley_Wild", "Pickable_Flax_Wild", "Pickable_Mushroom" }
      }
        .Drop("Coins", 25, 50, 3f)
        .Drop("BlackMetalScrap", 2, 4, 2f).Drop("SilverNecklace", 1, 1, 1.2f).Drop("Ruby", 1, 2, 1.2f)
        .Drop("AmberPearl", 1, 2, 1f).Drop("ArrowNeedle", 5, 10, 1f).Drop("ArrowObsidian", 5, 10, 1f)
        .Fuel("SurtlingCore", 2, "Coal", 10)
        .Wave("Deathsquito", 2, true).Wave("Goblin", 2, false)
        .AddFish("Fish7", 3f).AddFish("Fish3", 1.5f).AddFish("Fish5", 1f).FishLevels(1, 3)
      );

      // Uses four seeker eggs as nests, where most tiers with nests keep the single default.
      All.Add(new IsletTier
      {
        Name = "Mistlands",
        Band = 3,
        BeaconBase = "blackmarble_2x2x1",
        BeaconPillar = "blackmarble_column_1",
        BeaconRubble = "blackmarble_2x1x1",
        BeaconBrazier = "piece_brazierfloor02",
        Biome = Heightmap.Biome.Mistlands,
        MinDistance = 5800f,
        MaxDistance = 7500f,
        DefaultCount = 25,
        Seed = 409f,
        Style = IsletBuilder.RuinStyle.DvergrRuin,
        Wreck = LongshipWreck,
        Nest = "SeekerEgg",
        NestCount = 4,
        NestProps = new[] { "blackmarble_pile", "dvergrprops_crate" },
        RuneStone = "RuneStone_Mistlands",
        Guards = new[] { "Seeker", "Seeker", "SeekerBrute", "Seeker", "Seeker" },
        MaxLevel = 2,
        LevelUpChance = 10f,
        ChestBases = new[] { "TreasureChest_dvergrtower", "TreasureChest_meadows" },
        Trees = new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3", "FirTree_small_dead" },
        SmallTrees = new[] { "YggaShoot_small1", "YggaShoot2", "Bush01" },
        Bushes = new[] { "shrub_2", "Bush02_en", "Bush01" },
        Berries = new[] { "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap" },
        Mushrooms = new[] { "Pickable_Mushroom_Magecap", "Pickable_Mushroom" }
      }
        .Drop("Coins", 35, 70, 3f).Drop("Softtissue", 2, 4, 2f).Drop("BlackMarble", 2, 5, 1.5f)
        .Drop("BlackCore", 1, 1, 0.6f).Drop("SilverNecklace", 1, 1, 1f).Drop("Ruby", 1, 2, 1f)
        .Drop("ArrowCarapace", 5, 10, 1f)
        .Fuel("BlackCore", 1).Fuel("SurtlingCore", 3)
        .Wave("Tick", 2, true).Wave("Seeker", 2, false)
        .AddFish("Fish9", 3f).AddFish("Fish12", 1.5f).AddFish("Fish8", 1f).FishLevels(1, 3)
      );

      // Dvergr shares the Mistlands ring and band but uses a separate count and seed. It is the
      // one unruined outpost with Raiders, and it has the wider 2–4 drop range.
      All.Add(new IsletTier
      {
        Name = "Dvergr",
        Band = 3,
        BeaconBase = "blackmarble_2x2x1",
        BeaconPillar = "blackmarble_column_1",
        BeaconRubble = "blackmarble_2x1x1",
        BeaconBrazier = "piece_brazierfloor02",
        Biome = Heightmap.Biome.Mistlands,
        MinDistance = 5800f,
        MaxDistance = 7500f,
        DefaultCount = 8,
        Seed = 463f,
        Note = " Dvergr outposts share the Mistlands ring with the Mistlands islets.",
        Style = IsletBuilder.RuinStyle.DvergrCamp,
        Wreck = LongshipWreck,
        RuneStone = "RuneStone_Mistlands",
        Ruined = false,
        DvergrOutpost = true,
        Raiders = new[] { "Seeker", "Seeker", "SeekerBrute" },
        Guards = new[] { "Dverger", "DvergerMageFire", "DvergerMageSupport", "Dverger", "DvergerMageIce" },
        MaxLevel = 2,
        LevelUpChance = 10f,
        DropMin = 2,
        DropMax = 4,
        ChestBases = new[] { "TreasureChest_dvergrtower", "TreasureChest_meadows" },
        Trees = new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3", "FirTree_small_dead" },
        SmallTrees = new[] { "YggaShoot_small1", "YggaShoot2", "Bush01" },
        Bushes = new[] { "shrub_2", "Bush02_en", "Bush01" },
        Berries = new[] { "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap" },
        Mushrooms = new[] { "Pickable_Mushroom_Magecap", "Pickable_Mushroom" }
      }
        .Drop("Coins", 50, 90, 3f)
        .Drop("BlackCore", 1, 1, 1.2f).Drop("DvergrNeedle", 1, 1, 0.8f).Drop("Lantern", 1, 1, 0.5f)
        .Drop("Softtissue", 2, 4, 1.5f).Drop("Iron", 2, 4, 1.2f).Drop("Copper", 3, 6, 1f)
        .Drop("YggdrasilWood", 3, 6, 1f).Drop("Ruby", 1, 2, 1f)
        .Fuel("Lantern", 1).Fuel("BlackCore", 2)
        .Wave("Seeker", 3, false).Wave("SeekerBrute", 1, false)
        .AddFish("Fish9", 3f).AddFish("Fish12", 1.5f).AddFish("Fish8", 1f).FishLevels(1, 3)
      );

      // Side South keeps Ashlands islets at z <= 0 through Allows, and it uses ashwood for the
      // jetty in place of the wood defaults.
      All.Add(new IsletTier
      {
        Name = "Ashlands",
        Band = 4,
        BeaconBase = "Piece_grausten_floor_2x2",
        BeaconPillar = "Piece_grausten_pillarbase_medium",
        BeaconRubble = "Piece_grausten_wall_1x2",
        Side = Half.South,
        Biome = Heightmap.Biome.AshLands,
        MinDistance = 7500f,
        MaxDistance = 10000f,
        DefaultCount = 15,
        Seed = 557f,
        Note = " Only in the southern half of the world (the Deep North islets take the north).",
        Style = IsletBuilder.RuinStyle.GraustenFort,
        Wreck = LongshipWreck,
        Nest = "GraveStone_CharredTwitcherNest",
        NestCount = 2,
        NestProps = new[] { "grausten_pile", "ashland_pot2_red" },
        RuneStone = "RuneStone_Ashlands",
        JettyFloor = "ashwood_floor_2x2",
        JettyPole = "ashwood_pole_2m",
        Guards = new[] { "Charred_Melee", "Charred_Melee", "Charred_Mage", "Charred_Archer", "Charred_Melee" },
        MaxLevel = 2,
        LevelUpChance = 10f,
        ChestBases = new[] { "TreasureChest_charredfortress", "TreasureChest_meadows" },
        Trees = new[] { "AshlandsTree3", "AshlandsTree4", "AshlandsTree1", "FirTree_small_dead" },
        SmallTrees = new[] { "AshlandsTree5", "AshlandsTree6", "AshlandsBush1" },
        Bushes = new[] { "AshlandsBush1", "AshlandsBush2", "shrub_2" },
        Berries = new[] { "Pickable_SmokePuff", "Pickable_Fiddlehead" },
        Mushrooms = new[] { "Pickable_Fiddlehead", "Pickable_SmokePuff" }
      }
        .Drop("Coins", 50, 90, 3f)
        .Drop("FlametalOreNew", 1, 2, 1.5f).Drop("Grausten", 3, 6, 1.5f).Drop("MoltenCore", 1, 1, 0.6f)
        .Drop("GemstoneRed", 1, 1, 0.5f).Drop("GemstoneGreen", 1, 1, 0.5f).Drop("GemstoneBlue", 1, 1, 0.5f)
        .Drop("ArrowCharred", 5, 10, 1f).Drop("CharredBone", 2, 3, 1f)
        .Fuel("MoltenCore", 1).Fuel("SurtlingCore", 5)
        .Wave("Volture", 2, true).Wave("Charred_Melee", 2, false)
        .AddFish("Fish11", 3f).AddFish("Fish12", 1f).AddFish("Fish8", 1f).FishLevels(2, 4)
      );

      // Side North keeps these islets at z > 0, so the outer ring is split between this tier and
      // Ashlands. This tier also replaces the rocks and is the only one that adds shore ice.
      All.Add(new IsletTier
      {
        Name = "DeepNorth",
        Band = 4,
        BeaconBrazier = "piece_brazierfloor02",
        Side = Half.North,
        Biome = Heightmap.Biome.DeepNorth,
        MinDistance = 7500f,
        MaxDistance = 10000f,
        DefaultCount = 15,
        Seed = 613f,
        Note = " Only in the northern half of the world (the Ashlands islets take the south).",
        Style = IsletBuilder.RuinStyle.FrostKeep,
        Wreck = LongshipWreck,
        RuneStone = "RuneStone_DeepNorth",
        Guards = new[] { "Skeleton_DeepNorth", "Ulv", "Fenring_Cultist", "Ulv", "Fenring" },
        MaxLevel = 2,
        LevelUpChance = 15f,
        ChestBases = new[] { "TreasureChest_deepnorth_village", "TreasureChest_mountains", "TreasureChest_meadows" },
        BigRocks = new[] { "Rock_4_deepnorth", "rock4_coast" },
        SmallRocks = new[] { "Rock_3_deepnorth", "Rock_3" },
        ShoreIce = new[] { "ice_rock1", "ice1" },
        Trees = new[] { "Pinetree_Snow", "SnowFirTree_small", "FirTree_small_dead" },
        SmallTrees = new[] { "SnowFirTree_small", "Pinetree_Snow_dead", "FirTree_small_dead" },
        Bushes = new[] { "Bush01_deepnorth", "shrub_2", "Bush01" },
        Berries = new[] { "LingonberryBush", "BlueberryBush" },
        Mushrooms = new[] { "Pickable_Branch_Snow", "Pickable_Stone" }
      }
        .Drop("Coins", 60, 100, 3f)
        .Drop("Frostwood", 3, 6, 1.5f).Drop("Ice", 2, 4, 1.5f).Drop("FrostCore", 1, 1, 0.6f)
        .Drop("Crystal", 1, 2, 1f).Drop("Silver", 2, 3, 1f).Drop("FreezeGland", 1, 2, 1f)
        .Drop("SpiceDeepNorth", 1, 1, 0.8f).Drop("ArrowFrost", 5, 10, 1f)
        .Fuel("Frostwood", 10, "SurtlingCore", 2)
        .Wave("Ulv", 3, false).Wave("Fenring_Cultist", 1, false)
        .AddFish("Fish10", 3f).AddFish("Fish12", 1f).AddFish("Fish8", 1f).FishLevels(2, 4)
      );
    }
  }

  /// <summary>
  /// One possible loot entry: the item name, an amount range from Min to Max, and a weight.
  /// </summary>
  class Loot
  {
    internal string Item;
    internal int Min;
    internal int Max;
    internal float Weight;
  }

  /// <summary>
  /// One item and amount within a single beacon fuel option.
  /// </summary>
  class Cost
  {
    internal string Item;
    internal int Amount;
  }

  /// <summary>
  /// A fish prefab and its weight among the tier's fish.
  /// </summary>
  class FishKind
  {
    internal string Prefab;
    internal float Weight;
  }

  /// <summary>
  /// One group in a beacon wave: the creature, how many appear, and whether they come from the sky.
  /// </summary>
  class WaveGroup
  {
    internal string Creature;
    internal int Count;
    internal bool FromSky;
  }
}
