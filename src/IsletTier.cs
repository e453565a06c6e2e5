/*
 * Holds a fixed table of islet kinds, one for each distance ring around the world centre, with the
 * biome, ruin style, guards, loot, beacon fuel and waves, fish and plant prefabs for each. The
 * static constructor fills All in order of increasing ring distance, and BandAt depends on that
 * order. Each entry is built with an object initializer and then a chain of private helpers that
 * each return the same instance. BindConfig must run before any tier's Count is read, because
 * Count stays null until then. Allows limits a tier to one half of the world by the sign of z, and
 * AllPlants lists every prefab name the tiers use, with no repeats.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>One kind of islet: its ring in the world, its ruins, guards, loot, beacon and plants.</summary>
    internal class IsletTier
    {
        /// <summary>
        /// Selects a half of the world by the sign of a point's z coordinate. Allows reads it, and
        /// Any places no limit.
        /// </summary>
        internal enum Half
        {
            Any = 0,
            North = 1,
            South = 2
        }

        internal string Name;
        /// <summary>
        /// Ring index returned by BandAt. Two tiers can share a band: Mistlands and Dvergr both use
        /// 3, and Ashlands and DeepNorth both use 4.
        /// </summary>
        internal int Band;
        /// <summary>
        /// Left at Any unless set, because Any is the enum's zero value. Only Ashlands and
        /// DeepNorth set it.
        /// </summary>
        internal Half Side;
        internal Heightmap.Biome Biome;
        /// <summary>
        /// Ring edges in metres for a vanilla-sized world. BandAt multiplies MaxDistance by
        /// WorldSize.Scale, while BindConfig prints both values unscaled as whole numbers.
        /// </summary>
        internal float MinDistance;
        internal float MaxDistance;
        /// <summary>
        /// Default for the Count config entry, which accepts 0 to 200.
        /// </summary>
        internal int DefaultCount;
        internal float Seed;
        /// <summary>
        /// Set only on the Dvergr tier, which also has Ruined false and is the only tier that sets
        /// Raiders.
        /// </summary>
        internal bool DvergrOutpost;
        /// <summary>
        /// Null on every tier except Dvergr, so a reader must handle null.
        /// </summary>
        internal string[] Raiders;
        internal string[] Guards;
        internal string[] ChestBases;
        internal IsletBuilder.RuinStyle Style;
        /// <summary>
        /// Null for Plains, Dvergr and DeepNorth, which also leave NestProps null. AllPlants skips
        /// a null nest.
        /// </summary>
        internal string Nest;
        internal string[] NestProps;
        internal string RuneStone;
        /// <summary>
        /// Set only for DeepNorth and null elsewhere.
        /// </summary>
        internal string[] ShoreIce;

        /// <summary>
        /// Static arrays shared by reference. Every tier that keeps the default or assigns
        /// LongshipWreck holds the same instance, so changing an element changes it for all of
        /// those tiers.
        /// </summary>
        private static readonly string[] KarveWreck = { "shipwreck_karve_bow", "shipwreck_karve_stern", "shipwreck_karve_bottomboards" };
        private static readonly string[] LongshipWreck = { "shipwreck_vikingship_front", "shipwreck_vikingship_rear", "shipwreck_vikingship_mast1" };

        /// <summary>
        /// AllPlants loops over these five lists without a null check, so each tier must set all
        /// five or enumeration throws a NullReferenceException.
        /// </summary>
        internal string[] Trees;
        internal string[] SmallTrees;
        internal string[] Bushes;
        internal string[] Berries;
        internal string[] Mushrooms;
        /// <summary>
        /// Null until BindConfig runs, and then holds the user's islet count for this tier.
        /// </summary>
        internal ConfigEntry<int> Count;

        /// <summary>
        /// Appended directly after the fixed sentence in the config description, so a non-empty
        /// note must start with a space. The tiers that set it do this.
        /// </summary>
        internal string Note = "";
        internal bool Ruined = true;
        internal int MinLevel = 1;
        internal int MaxLevel = 2;
        internal float LevelUpChance = 15f;
        internal int DropMin = 3;
        internal int DropMax = 4;
        /// <summary>
        /// Filled by Drop during the static constructor. Each entry gives an item, an amount range
        /// and a relative weight.
        /// </summary>
        internal List<Loot> Loot = new List<Loot>();
        internal int NestCount = 1;
        internal string JettyFloor = "wood_floor";
        internal string JettyPole = "wood_pole2";
        internal string[] Wreck = KarveWreck;
        /// <summary>
        /// These initializers create a new array for each instance, unlike Wreck. DeepNorth
        /// replaces both rock lists.
        /// </summary>
        internal string[] BigRocks = { "rock4_coast", "rock1_mountain", "Rock_7", "rock3_mountain", "Rock_3" };
        internal string[] SmallRocks = { "Rock_3", "rock4_coast", "rock1_mountain" };
        internal string BeaconBase = "stone_floor_2x2";
        internal string BeaconPillar = "stone_pillar";
        internal string BeaconRubble = "stone_wall_1x1";
        internal string BeaconBrazier = "piece_brazierfloor01";
        /// <summary>
        /// Each Cost array is one complete way to fuel the beacon. Several arrays are separate
        /// alternatives: Mistlands adds one for BlackCore and one for SurtlingCore.
        /// </summary>
        internal List<Cost[]> BeaconFuel = new List<Cost[]>();
        /// <summary>
        /// Creature groups added by Wave. FromSky marks groups that arrive from the air.
        /// </summary>
        internal List<WaveGroup> BeaconWave = new List<WaveGroup>();
        internal List<FishKind> Fishes = new List<FishKind>();
        internal int FishMinLevel = 1;
        internal int FishMaxLevel = 2;

        /// <summary>
        /// Order matters. BandAt returns the first tier whose scaled MaxDistance exceeds the
        /// distance, so tiers must be added by increasing ring.
        /// </summary>
        internal static readonly List<IsletTier> All = new List<IsletTier>();

        /// <summary>
        /// The variant is zero-based. For example, Name "Swamp" with variant 0 gives
        /// "IoV_Islet_Swamp1".
        /// </summary>
        internal string LocationName(int variant) => LocationPrefix + (variant + 1);

        internal string LocationPrefix => "IoV_Islet_" + Name;

        internal string ChestName => "IoV_TreasureChest_" + Name;

        internal string HoardName => "IoV_TreasureHoard_" + Name;

        /// <summary>
        /// Depends only on the creature, not the tier. For example, "Draugr" gives
        /// "IoV_Spawner_Draugr".
        /// </summary>
        internal static string SpawnerName(string creature) => "IoV_Spawner_" + creature;

        /// <summary>
        /// Returns this, so calls can be chained straight after the object initializer inside
        /// All.Add.
        /// </summary>
        private IsletTier Drop(string item, int min, int max, float weight)
        {
            Loot.Add(new Loot { Item = item, Min = min, Max = max, Weight = weight });
            return this;
        }

        /// <summary>One way to fuel the beacon: item and amount pairs.</summary>
        private IsletTier Fuel(params object[] itemsAndAmounts)
        {
            // Reads the arguments as string and int pairs. Integer division drops an unpaired
            // trailing element, so four arguments give two costs.
            Cost[] costs = new Cost[itemsAndAmounts.Length / 2];
            for (int i = 0; i < costs.Length; i++)
            {
                // Unboxes by position, so the order must be string then int. A float or any other
                // type in an amount slot throws an InvalidCastException. For example, ("Wood", 10,
                // "Resin", 5) gives Wood x10 and Resin x5 as one alternative.
                costs[i] = new Cost { Item = (string)itemsAndAmounts[i * 2], Amount = (int)itemsAndAmounts[i * 2 + 1] };
            }
            BeaconFuel.Add(costs);
            return this;
        }

        private IsletTier AddFish(string prefab, float weight)
        {
            Fishes.Add(new FishKind { Prefab = prefab, Weight = weight });
            return this;
        }

        /// <summary>
        /// Replaces the default range of 1 to 2. Ashlands and DeepNorth use 2 to 4.
        /// </summary>
        private IsletTier FishLevels(int min, int max)
        {
            FishMinLevel = min;
            FishMaxLevel = max;
            return this;
        }

        /// <summary>
        /// Each call adds one group, so a tier's wave is the sum of its calls. For example, Swamp
        /// gets three Draugr plus one Draugr_Ranged, all from the ground.
        /// </summary>
        private IsletTier Wave(string creature, int count, bool fromSky)
        {
            BeaconWave.Add(new WaveGroup { Creature = creature, Count = count, FromSky = fromSky });
            return this;
        }

        /// <summary>
        /// Runs once, before IsletTier is first used. The order of the All.Add calls sets the order
        /// BandAt searches and the order AllPlants first yields names.
        /// </summary>
        static IsletTier()
        {
            // The innermost ring, band 0. It keeps all default beacon and jetty pieces, level
            // settings and rocks.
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
                .Drop("Coins", 10, 25, 3f).Drop("Amber", 1, 2, 2f).Drop("AmberPearl", 1, 1, 1.5f).Drop("Ruby", 1, 1, 0.8f)
                .Drop("ArrowFire", 5, 10, 1f).Drop("Resin", 3, 6, 1f).Drop("Feathers", 2, 4, 1f).Drop("Honey", 2, 3, 1f)
                .Drop("LeatherScraps", 3, 6, 1f).Drop("ArrowFlint", 8, 15, 1f).Drop("MeadHealthMinor", 1, 2, 0.8f)
                .Fuel("Wood", 10, "Resin", 5)
                .Wave("Neck", 4, false)
                .AddFish("Fish1", 3f).AddFish("Fish2", 1f).FishLevels(1, 2));

            // Sets MaxLevel to 2, which equals the default. Only LevelUpChance actually differs
            // here.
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
                .Drop("Coins", 15, 35, 3f).Drop("IronScrap", 2, 4, 2f).Drop("AmberPearl", 1, 2, 1.5f).Drop("Ruby", 1, 1, 1f)
                .Drop("Chain", 1, 1, 0.8f).Drop("ArrowIron", 5, 10, 1f).Drop("WitheredBone", 1, 1, 1f).Drop("MeadPoisonResist", 1, 2, 0.8f)
                .Drop("Guck", 2, 3, 1f).Drop("Bloodbag", 2, 3, 1f).Drop("TurnipSeeds", 3, 6, 1f)
                .Fuel("SurtlingCore", 1, "Coal", 5)
                .Wave("Draugr", 3, false).Wave("Draugr_Ranged", 1, false)
                .AddFish("Fish6", 3f).AddFish("Fish5", 1.5f).AddFish("Fish2", 1f).FishLevels(1, 2));

            // No Nest or NestProps is set, so this tier has no nest, and AllPlants skips it for
            // this tier.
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
                .Drop("Coins", 25, 50, 3f).Drop("BlackMetalScrap", 2, 4, 2f).Drop("SilverNecklace", 1, 1, 1.2f).Drop("Ruby", 1, 2, 1.2f)
                .Drop("AmberPearl", 1, 2, 1f).Drop("ArrowNeedle", 5, 10, 1f).Drop("ArrowObsidian", 5, 10, 1f).Drop("Barley", 5, 10, 1f)
                .Drop("Flax", 5, 10, 1f).Drop("Tar", 2, 3, 1f).Drop("MeadFrostResist", 1, 2, 0.8f)
                .Fuel("SurtlingCore", 2, "Coal", 10)
                .Wave("Deathsquito", 2, true).Wave("Goblin", 2, false)
                .AddFish("Fish7", 3f).AddFish("Fish3", 1.5f).AddFish("Fish5", 1f).FishLevels(1, 3));

            // Replaces all four beacon pieces with black marble and places four nests instead of
            // one.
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
                .Drop("Coins", 35, 70, 3f).Drop("Softtissue", 2, 4, 2f).Drop("BlackMarble", 2, 5, 1.5f).Drop("BlackCore", 1, 1, 0.6f)
                .Drop("SilverNecklace", 1, 1, 1f).Drop("Ruby", 1, 2, 1f).Drop("ArrowCarapace", 5, 10, 1f).Drop("RoyalJelly", 2, 3, 1f)
                .Drop("Carapace", 2, 3, 1f).Drop("GiantBloodSack", 1, 2, 1f).Drop("MeadEitrMinor", 1, 2, 0.8f)
                .Fuel("BlackCore", 1)
                .Fuel("SurtlingCore", 3)
                .Wave("Tick", 2, true).Wave("Seeker", 2, false)
                .AddFish("Fish9", 3f).AddFish("Fish12", 1.5f).AddFish("Fish8", 1f).FishLevels(1, 3));

            // Same band, ring and biome as Mistlands but with its own Seed and a smaller default
            // count. BandAt never returns it for a distance, because Mistlands comes first with
            // the same MaxDistance, but the band number is the same.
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
                    DropMin = 3,
                    DropMax = 5,
                    ChestBases = new[] { "TreasureChest_dvergrtower", "TreasureChest_meadows" },
                    Trees = new[] { "YggaShoot1", "YggaShoot2", "YggaShoot3", "FirTree_small_dead" },
                    SmallTrees = new[] { "YggaShoot_small1", "YggaShoot2", "Bush01" },
                    Bushes = new[] { "shrub_2", "Bush02_en", "Bush01" },
                    Berries = new[] { "Pickable_Mushroom_JotunPuffs", "Pickable_Mushroom_Magecap" },
                    Mushrooms = new[] { "Pickable_Mushroom_Magecap", "Pickable_Mushroom" }
                }
                .Drop("Coins", 50, 90, 3f).Drop("BlackCore", 1, 1, 1.2f).Drop("DvergrNeedle", 1, 1, 0.8f).Drop("Lantern", 1, 1, 0.5f)
                .Drop("Softtissue", 2, 4, 1.5f).Drop("Iron", 2, 4, 1.2f).Drop("Copper", 3, 6, 1f).Drop("YggdrasilWood", 3, 6, 1f)
                .Drop("Ruby", 1, 2, 1f).Drop("BlackMetal", 2, 3, 1f).Drop("Eitr", 2, 3, 1f).Drop("Wisp", 1, 2, 0.8f)
                .Fuel("Lantern", 1)
                .Fuel("BlackCore", 2)
                .Wave("Seeker", 3, false).Wave("SeekerBrute", 1, false)
                .AddFish("Fish9", 3f).AddFish("Fish12", 1.5f).AddFish("Fish8", 1f).FishLevels(1, 3));

            // Changes the beacon base, pillar and rubble but keeps the default brazier. The jetty
            // uses ash wood pieces.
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
                .Drop("Coins", 50, 90, 3f).Drop("FlametalOreNew", 1, 2, 1.5f).Drop("Grausten", 3, 6, 1.5f).Drop("MoltenCore", 1, 1, 0.6f)
                .Drop("GemstoneRed", 1, 1, 0.5f).Drop("GemstoneGreen", 1, 1, 0.5f).Drop("GemstoneBlue", 1, 1, 0.5f).Drop("ArrowCharred", 5, 10, 1f)
                .Drop("CharredBone", 2, 3, 1f).Drop("SulfurStone", 3, 5, 1f).Drop("Blackwood", 3, 6, 1f).Drop("AskHide", 1, 2, 1f)
                .Drop("MeadHealthMedium", 1, 2, 0.8f)
                .Fuel("MoltenCore", 1)
                .Fuel("SurtlingCore", 5)
                .Wave("Volture", 2, true).Wave("Charred_Melee", 2, false)
                .AddFish("Fish11", 3f).AddFish("Fish12", 1f).AddFish("Fish8", 1f).FishLevels(2, 4));

            // Keeps the default beacon stone pieces and changes only the brazier. It is the only
            // tier with ShoreIce and its own rock lists.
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
                .Drop("Coins", 60, 100, 3f).Drop("Frostwood", 3, 6, 1.5f).Drop("Ice", 2, 4, 1.5f).Drop("FrostCore", 1, 1, 0.6f)
                .Drop("Crystal", 1, 2, 1f).Drop("Silver", 2, 3, 1f).Drop("FreezeGland", 1, 2, 1f).Drop("SpiceDeepNorth", 1, 1, 0.8f)
                .Drop("ArrowFrost", 5, 10, 1f).Drop("WolfPelt", 2, 2, 1f).Drop("Obsidian", 3, 5, 1f).Drop("MeadFrostResist", 1, 2, 0.8f)
                .Fuel("Frostwood", 10, "SurtlingCore", 2)
                .Wave("Ulv", 3, false).Wave("Fenring_Cultist", 1, false)
                .AddFish("Fish10", 3f).AddFish("Fish12", 1f).AddFish("Fish8", 1f).FishLevels(2, 4));
        }

        /// <summary>Whether this tier may sit at the point, given its half of the world.</summary>
        internal bool Allows(Vector3 point)
        {
            // North needs z strictly above zero, South needs z at or below zero, and Any accepts
            // every point. So z = 0 counts as south, and the two halves never both accept a point.
            if (Side == Half.North)
            {
                return point.z > 0f;
            }
            return Side != Half.South || point.z <= 0f;
        }

        internal static void BindConfig(ConfigFile config)
        {
            // Each tier gets the key Name + "Islets", for example "MeadowsIslets", in one shared
            // section. Count is assigned here and nowhere else in this class.
            foreach (IsletTier tier in All)
            {
                // For Swamp, the description reads "How many Swamp-level islets the game tries to
                // place, 2200-4000 m from the world centre..." followed by the empty note.
                tier.Count = config.Bind("1 - World generation", tier.Name + "Islets", tier.DefaultCount,
                    new ConfigDescription(
                        "How many " + tier.Name + "-level islets the game tries to place, " + (int)tier.MinDistance + "-" + (int)tier.MaxDistance +
                        " m from the world centre (in a vanilla-sized world; Expand World Size moves the rings with its world radius)." + tier.Note +
                        " 0 turns them off. Only used when a world's locations are generated (a new world, or the genloc command). Needs a restart.",
                        new AcceptableValueRange<int>(0, 200)));
            }
        }

        /// <summary>The band of the first ring whose outer edge lies beyond the distance; the last band past all rings.</summary>
        internal static int BandAt(float distance)
        {
            // Only MaxDistance is checked, so anything below the Meadows inner edge still maps to
            // band 0. With scale 1 and distance 3000, Meadows (2200) fails and Swamp (4000)
            // matches, so the result is band 1.
            float scale = WorldSize.Scale;
            foreach (IsletTier tier in All)
            {
                if (distance < tier.MaxDistance * scale)
                {
                    return tier.Band;
                }
            }
            // Distances at or beyond the last ring, 10000 times the scale, take the last tier's
            // band, which is 4 for DeepNorth. This call throws if All is empty.
            return All[All.Count - 1].Band;
        }

        /// <summary>Every plant, nest and rune stone the islets use, once each, plus the common pickables.</summary>
        internal static IEnumerable<string> AllPlants()
        {
            // An iterator, so nothing runs until it is enumerated, and each enumeration starts
            // with a new set. The set removes repeats across tiers and against the common
            // pickables.
            HashSet<string> seen = new HashSet<string>();
            foreach (IsletTier tier in All)
            {
                // Plant lists are checked before the nest and rune stone. For example,
                // "Pickable_Mushroom" is yielded once, for Meadows, and skipped for every later
                // tier.
                foreach (string[] list in new[] { tier.Trees, tier.SmallTrees, tier.Bushes, tier.Berries, tier.Mushrooms })
                {
                    foreach (string plant in list)
                    {
                        if (seen.Add(plant))
                        {
                            yield return plant;
                        }
                    }
                }
                // Rune stones can repeat between tiers. "RuneStone_Mistlands" is yielded for
                // Mistlands and skipped for Dvergr.
                if (tier.Nest != null && seen.Add(tier.Nest))
                {
                    yield return tier.Nest;
                }
                if (tier.RuneStone != null && seen.Add(tier.RuneStone))
                {
                    yield return tier.RuneStone;
                }
            }
            // These are added after all tier names, and duplicates are still filtered.
            // "Pickable_Stone" already appears in DeepNorth's Mushrooms, so only the other three
            // can be new here.
            foreach (string pickable in new[] { "Pickable_Flint", "Pickable_Stone", "Pickable_Branch", "Pickable_Dandelion" })
            {
                if (seen.Add(pickable))
                {
                    yield return pickable;
                }
            }
        }
    }

    /// <summary>
    /// One weighted loot entry. Weight is relative to the other entries in the same tier's list,
    /// and Min and Max bound the stack size.
    /// </summary>
    internal class Loot
    {
        internal string Item;
        internal int Min;
        internal int Max;
        internal float Weight;
    }

    /// <summary>
    /// One item and amount in a beacon fuel alternative.
    /// </summary>
    internal class Cost
    {
        internal string Item;
        internal int Amount;
    }

    /// <summary>
    /// One fish prefab and its relative weight within a tier's Fishes list.
    /// </summary>
    internal class FishKind
    {
        internal string Prefab;
        internal float Weight;
    }

    /// <summary>
    /// One group of a beacon wave: the creature prefab, how many, and whether it arrives from the
    /// sky.
    /// </summary>
    internal class WaveGroup
    {
        internal string Creature;
        internal int Count;
        internal bool FromSky;
    }
}
