/*
 * Static data and shared state for the islet builder: fixed coordinate tables for an arena area
 * and its connecting gorges, the catalogue of large islet kinds per tier, reflection handles into
 * ZoneSystem, and pools of prefab and item names for decorations. Because every collection is
 * static, anything added to the lists, sets and dictionaries stays there for the life of the
 * process until some code clears it. Static readonly fields in one file initialize in textual
 * order, which later fields here depend on.
 */
using Jotunn.Managers;
using Jotunn.Extensions;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using HarmonyLib;

namespace IslandsOfValheim {
  static partial class IsletBuilder {
    /// <summary>
    /// The entries are ordered by rising second component (-46, -21, 6, 35), and the fourth
    /// component rises with it (1.2, 3, 7.5, 13); those fourth values reappear as the third
    /// component at the ends of the Gorges runs.
    /// </summary>
    static readonly Vector4[] ArenaHollows = {
      new Vector4(0f, -46f, 7f, 1.2f), new Vector4(0f, -21f, 12.5f, 3f), new Vector4(-2f, 6f, 9.5f, 7.5f),
      new Vector4(0f, 35f, 14f, 13f) };

    /// <summary>
    /// The second and third spots repeat the first two components of the third and fourth hollows,
    /// so moving one of those hollows leaves its spot behind unless both tables are edited.
    /// </summary>
    static readonly Vector2[] ArenaSpots = { new Vector2(0f, -13.5f), new Vector2(-2f, 6f), new Vector2(0f, 35f) };

    /// <summary>
    /// Holds one entry per ArenaSpots entry (three each); the last comes from the DuelRadius
    /// constant rather than a literal.
    /// </summary>
    static readonly float[] ArenaSpotsAbove = { 0.4f, 0.9f, DuelRadius };

    /// <summary>
    /// Three runs of 2, 4 and 4 points. Their third components chain: the first run ends at 3,
    /// where the second starts, and the second ends at 7.5, where the third starts.
    /// </summary>
    static readonly Vector3[][] Gorges = {
      new[] { new Vector3(0f, -41f, 1.4f), new Vector3(0f, -32.5f, 3f) },
      new[] { new Vector3(11f, -17f, 3f), new Vector3(16f, -10f, SpiritsHeight), new Vector3(14f, -1f, 6.5f), new Vector3(7f, 3f, 7.5f) },
      new[] { new Vector3(-11f, 9f, 7.5f), new Vector3(-16f, NoBuildRadius, 9.5f), new Vector3(-15f, 22f, 12f), new Vector3(-10f, 27f, 13f) } };
    /// <summary>
    /// One width per Gorges run, so adding a run means adding a width here too.
    /// </summary>
    static readonly float[] GorgeWidths = { SpiritsHeight, 3.6f, 3.6f };

    /// <summary>
    /// Static list, so pillars recorded by one build remain listed until removed.
    /// </summary>
    static readonly List<GameObject> summitPillars = new List<GameObject>();

    /// <summary>
    /// coveDeg and hillDeg start as NaN. Every comparison with NaN is false and arithmetic with it
    /// yields NaN, so an unset value has to be detected with float.IsNaN.
    /// </summary>
    static float PlateauHeight = 3f, coveDeg = float.NaN, hillDeg = float.NaN;
    static Segment segments = SmallSegments;
    /// <summary>
    /// UnderRockNames is a subset of these five names; only Rock_3 is missing there.
    /// </summary>
    static readonly string[] bigRocks = { "rock4_coast", "rock1_mountain", "Rock_7", "rock3_mountain", "Rock_3" };
    static float riseFade = 3f;

    /// <summary>
    /// Matches "key": value pairs, where key is word characters followed by exactly one space after
    /// the colon. Group 2 holds the whole value and group 3 the inner text of a quoted string, with
    /// backslash escapes left raw. For example, "height": 4.5 gives group 1 height and group 2 4.5
    /// with group 3 unmatched. For "name": "a\"b", group 3 is a\"b. Literals such as true or null
    /// and nested objects are not matched.
    /// </summary>
    static readonly Regex DraftField =
        new Regex("\"(\\w+)\": (\"((?:[^\"\\\\]|\\\\.)*)\"|[-0-9.eE]+)");

    static readonly Vector2[] guardSpots = {
      new Vector2(1.2f, 0.4f), new Vector2(-1f, -0.9f), new Vector2(0.1f, 1.3f) };

    /// <summary>
    /// A HashSet, so each material is held once; Add returns false for one already present.
    /// </summary>
    static readonly HashSet<Material> fixedMaterials = new HashSet<Material>();

    /// <summary>
    /// Plain mutable holder of a 2D point and two floats; the cuts list accumulates these across a
    /// build.
    /// </summary>
    class TerrainCut { public Vector2 C; public float R; public float Y; }
    static readonly List<TerrainCut> cuts = new List<TerrainCut>();

    /// <summary>
    /// Seven names: six numbered shards plus one rock.
    /// </summary>
    static readonly string[] iceShards = { "IceShard_01", "IceShard_02", "IceShard_03",
      "IceShard_04", "IceShard_05", "IceShard_06", "ice_rock1" };

    /// <summary>
    /// Both stay null until assigned elsewhere, so readers must handle the null case.
    /// </summary>
    static Material hollowCloth, fireGlow;

    static readonly string[] beacons = { "bonfire", "piece_brazierfloor01", "fire_pit" };

    /// <summary>
    /// One large islet variant. Fields left out of an initializer take their defaults: Scale 1,
    /// Design 0, Shaped and Peaceful false, and DungeonAt, Dungeon, Extra and Custom null.
    /// </summary>
    class LargeKind {
      public IsletTier Tier;
      public int Design;
      public int Variant;
      public string[] Dungeon;
      public float Height;
      public float Scale = 1f;
      public Layout Layout;
      public bool Peaceful;
      public string[] Guardian;
      public Life[] Life;
      public string[] Extra;
      public Action<LargeKind> Custom;
      public bool Shaped;
      public Vector2? DungeonAt;
    }
    /// <summary>
    /// Twenty-one entries, three per tier, listed in tier order 0, 1, 2, 5, 3, 4, 6 rather than by
    /// index. Within a tier, Design is 0, 2 and 3, but Variant can repeat (tier 6 has two 0s), so
    /// Variant alone does not pick an entry. Every entry with a Dungeon also sets DungeonAt.
    /// Peaceful entries use empty Guardian arrays, not null. Building this list reads
    /// IsletTier.All[0] through [6] during type initialization, so IsletTier.All must already hold
    /// at least seven tiers or the type initializer throws.
    /// </summary>
    static readonly List<LargeKind> LargeKinds = new List<LargeKind> {
      new LargeKind { Tier = IsletTier.All[0], Variant = 0, Height = 5f, Scale = 3.2f, Dungeon = new[] { "Crypt4", "Crypt3", "Crypt2" },
        Layout = Layout.Village,
        Guardian = new[] { "Greydwarf_Elite" },
        DungeonAt = new Vector2(7.3f, 10.8f),
        Life = new[] { L("Deer", 3, Where.Slope), L("Boar", 3, Where.Plateau), L("Neck", 2, Where.Shore) },
        Extra = new[] { "Beehive" } },
      new LargeKind { Tier = IsletTier.All[0], Design = 2, Variant = 1, Height = 4f, Scale = 3f, Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
        Life = new[] { L("Deer", 4, Where.Slope), L("Boar", 2, Where.Plateau) } },
      new LargeKind { Tier = IsletTier.All[0], Design = 3, Variant = 2, Height = 3.5f, Scale = 3.1f, Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
        Life = new[] { L("Neck", 4, Where.Shore), L("Deer", 2, Where.Slope) } },

      new LargeKind { Tier = IsletTier.All[1], Variant = 2, Height = 4f, Scale = 2.8f, Dungeon = new[] { "SunkenCrypt4", "SunkenCrypt3", "SunkenCrypt2", "SunkenCrypt1" },
        Layout = Layout.Village, Guardian = new[] { "Abomination" }, DungeonAt = new Vector2(-11.3f, -4.1f),
        Life = new[] { L("Leech", 4, Where.Water), L("Crow", 3, Where.Air) } },
      new LargeKind { Tier = IsletTier.All[1], Design = 2, Variant = 3, Height = 3.5f, Scale = 2.6f, Layout = Layout.Village, Guardian = new[] { "Wraith" },
        Life = new[] { L("Leech", 5, Where.Water), L("Crow", 2, Where.Air) } },
      new LargeKind { Tier = IsletTier.All[1], Design = 3, Variant = 0, Height = SpiritsHeight, Scale = 2.9f, Layout = Layout.Village, Guardian = new[] { "Draugr_Elite" },
        Life = new[] { L("Leech", 3, Where.Water), L("Crow", 4, Where.Air) } },

      new LargeKind { Tier = IsletTier.All[2], Variant = 0, Height = 5f, Layout = Layout.FulingStronghold, Guardian = new[] { "GoblinBrute" },
        Life = new[] { L("Lox", 2, Where.Slope), L("Deathsquito", 2, Where.Air) } },
      new LargeKind { Tier = IsletTier.All[2], Design = 2, Variant = 1, Height = SpiritsHeight, Scale = 3f, Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
        Life = new[] { L("Lox", 3, Where.Slope) } },
      new LargeKind { Tier = IsletTier.All[2], Design = 3, Variant = 2, Height = 4f, Scale = 2.9f, Layout = Layout.Village, Guardian = new[] { "GoblinShaman", "Goblin" },
        Life = new[] { L("Deathsquito", 2, Where.Air), L("BlobTar", 2, Where.Plateau) } },

      new LargeKind { Tier = IsletTier.All[5], Variant = 0, Height = 6f, Layout = Layout.CharredFortress,
        Guardian = new[] { "Morgen_NonSleeping", "Morgen", "Charred_Melee_Dyrnwyn" },
        Life = new[] { L("Asksvin", 3, Where.Plateau), L("Volture", 2, Where.Air) } },
      new LargeKind { Tier = IsletTier.All[5], Design = 2, Variant = 3, Height = 5.5f, Scale = 2.8f, Layout = Layout.Village,
        Guardian = new[] { "Morgen_NonSleeping", "Morgen" },
        Life = new[] { L("Asksvin", 2, Where.Plateau), L("Volture", 1, Where.Air) } },
      new LargeKind { Tier = IsletTier.All[5], Design = 3, Variant = 1, Height = 5f, Scale = 3f, Layout = Layout.Village,
        Guardian = new[] { "Charred_Mage", "Charred_Melee" },
        Life = new[] { L("Volture", 3, Where.Air), L("Asksvin", 2, Where.Slope) } },

      new LargeKind { Tier = IsletTier.All[3], Variant = 0, Height = 16f, Scale = 4f, Dungeon = new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" },
        Shaped = true, Layout = Layout.Village, Guardian = new[] { "SeekerBrute" }, DungeonAt = new Vector2(7f, -4f),
        Life = new[] { L("Hare", 3, Where.Plateau) } },
      new LargeKind { Tier = IsletTier.All[3], Design = 2, Variant = 2, Height = 6f, Scale = 3.2f, Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
        Life = new[] { L("Hare", 4, Where.Plateau) } },
      new LargeKind { Tier = IsletTier.All[3], Design = 3, Variant = 1, Height = 7f, Scale = 3f, Layout = Layout.Village, Guardian = new[] { "Seeker" },
        Life = new[] { L("Hare", 2, Where.Plateau), L("Tick", 2, Where.Slope) } },

      new LargeKind { Tier = IsletTier.All[4], Variant = 0, Height = 16f, Scale = 4f, Dungeon = new[] { "Mistlands_DvergrTownEntrance1" },
        Shaped = true, Layout = Layout.Village, Guardian = new[] { "SeekerBrute" }, DungeonAt = new Vector2(-7f, 4f),
        Life = new[] { L("Hare", 3, Where.Plateau) } },
      new LargeKind { Tier = IsletTier.All[4], Design = 2, Variant = 2, Height = 5f, Scale = 3.2f, Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
        Life = new[] { L("Hare", 3, Where.Plateau) } },
      new LargeKind { Tier = IsletTier.All[4], Design = 3, Variant = 3, Height = 6f, Scale = 3f, Layout = Layout.Village, Guardian = new[] { "Seeker" },
        Life = new[] { L("Hare", 2, Where.Plateau) } },

      new LargeKind { Tier = IsletTier.All[6], Variant = 0, Height = NoBuildRadius, Scale = 4f, Dungeon = new[] { "MorkBorg", "TheDarkestHole" },
        Shaped = true, Layout = Layout.Village, Guardian = new[] { "JotunWarrior", "Fenring" }, DungeonAt = new Vector2(-6f, -6f),
        Life = new[] { L("Moose", 2, Where.Slope), L("Seal", 3, Where.Shore), L("Bjorn", 1, Where.Slope) } },
      new LargeKind { Tier = IsletTier.All[6], Design = 2, Variant = 2, Height = 5f, Scale = 3.2f, Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
        Life = new[] { L("Seal", 4, Where.Shore), L("Moose", 2, Where.Slope) } },
      new LargeKind { Tier = IsletTier.All[6], Design = 3, Variant = 0, Height = 5f, Scale = 3.4f, Layout = Layout.Village, Guardian = new[] { "Fenring_Cultist", "Fenring" },
        Life = new[] { L("Seal", 2, Where.Shore), L("Moose", 1, Where.Slope) } },
    };
    /// <summary>
    /// AccessTools returns null when the named member is not found, so all three handles should be
    /// checked before Invoke or GetValue.
    /// </summary>
    static MethodInfo registerValhalla = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");  // ZoneSystem.RegisterLocation
    static MethodInfo spawnValhalla = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");        // ZoneSystem.SpawnLocation
    static FieldInfo generatedZonesV = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");     // ZoneSystem.m_generatedZones
    static float valhallaWait = NoBuildRadius;

    /// <summary>
    /// Four names, each also present in bigRocks.
    /// </summary>
    static readonly string[] UnderRockNames = { "rock1_mountain", "rock3_mountain", "Rock_7", "rock4_coast" };
    static readonly Vector3 ValhallaArrival = new Vector3(0f, 0f, -64f);
    static readonly Vector2 DuelRing = new Vector2(40f, 6f);
    /// <summary>
    /// Derived from DuelRing, which is declared above and so already set: (40 + 11, 6 - 15.5) gives
    /// (51, -9.5).
    /// </summary>
    static readonly Vector2 RingMasterAt = new Vector2(DuelRing.x + 11f, DuelRing.y - 15.5f);
    static readonly Vector2 Feast = new Vector2(-42f, 8f);
    static readonly Vector2 Yard = new Vector2(40f, -18.5f);
    /// <summary>
    /// Eight names, the same count as FeastNames, CookedNames, TableFood and HallCatches.
    /// </summary>
    static readonly string[] ShieldNames = {
      "ShieldBanded", "ShieldWood", "ShieldIronSquare", "ShieldSilver",
      "ShieldGold", "ShieldSerpentscale", "ShieldBlackmetal", "ShieldFlametal" };
    /// <summary>
    /// Sixteen groups of one or two names. Some names appear in more than one group, such as
    /// TrophyWolf and TrophyLox.
    /// </summary>
    static readonly string[][] Trophies = {
      new[] { "TrophyGreydwarfBrute" }, new[] { "TrophyGoblinBrute" },
      new[] { "TrophyHatchling" }, new[] { "TrophyCultist" },
      new[] { "TrophyUlv" }, new[] { "TrophySeekerBrute", "TrophySeeker" },
      new[] { "TrophyBjorn", "TrophyDraugrElite" }, new[] { "TrophyAsksvin", "TrophyWraith" },
      new[] { "TrophyDeer" }, new[] { "TrophyBoar" },
      new[] { "TrophyWolf" }, new[] { "TrophyFenring", "TrophyWolf" },
      new[] { "TrophyFrostTroll", "TrophyTroll" }, new[] { "TrophyLox" },
      new[] { "TrophySerpent" }, new[] { "TrophyAbomination", "TrophyLox" } };
    static readonly string[] FeastNames = {
      "FeastMeadows", "FeastBlackforest", "FeastOceans", "FeastMountains",
      "FeastPlains", "FeastSwamps", "FeastMistlands", "FeastAshlands" };
    static readonly string[] CookedNames = {
      "CookedMeat", "CookedDeerMeat", "CookedLoxMeat", "CookedWolfMeat",
      "CookedMooseMeat", "CookedBjornMeat", "CookedChickenMeat", "CookedHareMeat" };
    static readonly string[] TankardNames = { "Tankard", "TankardAnniversary" };
    static readonly string[] SpearNames = { "SpearBronze", "SpearElderbark", "SpearChitin", "SpearCarapace" };

    static readonly Dictionary<string, bool> readable = new Dictionary<string, bool>();
    /// <summary>
    /// Three points, with the last y taken from the NoBuildRadius constant.
    /// </summary>
    static readonly Vector2[] HartRoute = { new Vector2(18f, 36f), new Vector2(21.5f, 26f), new Vector2(18.5f, NoBuildRadius) };
    static readonly Dictionary<string, GameObject> skySources = new Dictionary<string, GameObject>();
    /// <summary>
    /// Tokens starting with $ are localization keys that Valheim's Localization replaces with
    /// translated text. RunesIn and RunesOut have four each.
    /// </summary>
    static readonly string[] RunesIn = { "$iov_rune_in1", "$iov_rune_in2", "$iov_rune_in3", "$iov_rune_in4" };
    static readonly string[] RunesOut = { "$iov_rune_out1", "$iov_rune_out2", "$iov_rune_out3", "$iov_rune_out4" };
    /// <summary>
    /// Add returns false for a name already present, which gives a cheap duplicate check.
    /// </summary>
    static readonly HashSet<string> usedNames = new HashSet<string>();

    static readonly List<string> checks = new List<string>();
    class Wreck {
      public float Deg, Out, Yaw, Pitch, Roll, BowTop, MastLean;
      public bool Stern;
    }
    /// <summary>
    /// Six wrecks whose Stern flag alternates false, true starting with the first; angles and
    /// offsets are in degrees and world units as used by the placing code.
    /// </summary>
    static readonly Wreck[] Fleet = {
      new Wreck { Deg = NoBuildRadius, Out = CragAx, Yaw = 40f, Pitch = -32f, Roll = 12f, BowTop = 3.5f, MastLean = 22f, Stern = false },
      new Wreck { Deg = 85f, Out = 46f, Yaw = 170f, Pitch = -20f, Roll = -18f, BowTop = 2.4f, MastLean = -15f, Stern = true },
      new Wreck { Deg = RockDepth, Out = 22f, Yaw = 255f, Pitch = -38f, Roll = 6f, BowTop = 4.2f, MastLean = 28f, Stern = false },
      new Wreck { Deg = 205f, Out = 52f, Yaw = 80f, Pitch = -25f, Roll = -25f, BowTop = 2.8f, MastLean = -20f, Stern = true },
      new Wreck { Deg = 270f, Out = 36f, Yaw = 300f, Pitch = Bottom, Roll = NoBuildRadius, BowTop = 3.2f, MastLean = 18f, Stern = false },
      new Wreck { Deg = 330f, Out = 58f, Yaw = NoBuildRadius, Pitch = -18f, Roll = -10f, BowTop = 2f, MastLean = -25f, Stern = true }
    };

    /// <summary>
    /// Kept out of LargeKinds, so looping over that list never yields it. It is the only kind that
    /// sets Custom, pointing it at BuildVillage, and its Life is an empty array rather than null.
    /// </summary>
    static readonly LargeKind SpiritsKind = new LargeKind {
      Tier = IsletTier.All[0], Variant = 1, Height = SpiritsHeight, Scale = 4.4f, Layout = Layout.Village,
      Peaceful = true, Guardian = new string[0], Life = new Life[0], Custom = BuildVillage };

    static readonly List<HomePiece> HomePieces = new List<HomePiece>();
    static readonly List<HomePiece> DoorPieces = new List<HomePiece>();
    /// <summary>
    /// Three fixed slots that are null until filled.
    /// </summary>
    static readonly Transform[] stageGroups = new Transform[3];
    static readonly List<FramePose> frames = new List<FramePose>();
    static float planScale = 1f;
    static readonly Dictionary<string, Vector3> pieceSize = new Dictionary<string, Vector3>();
    /// <summary>
    /// Defaults of 2, 2 and 3 apply until code overwrites them.
    /// </summary>
    static float doorWide = 2f, doorHigh = 2f, wallsTop = 3f;
    static readonly string[] SconceNames = { "piece_walltorch" };
    static readonly List<HomePiece> homeLocal = new List<HomePiece>();
    /// <summary>
    /// Two rows of four cooked foods.
    /// </summary>
    static readonly string[][] HallSpits = {
      new[] { "CookedMeat", "CookedLoxMeat", "CookedBjornMeat", "CookedDeerMeat" },
      new[] { "FishCooked", "CookedChickenMeat", "SerpentMeatCooked", "CookedHareMeat" } };
    static readonly string[][] TableFood = {
      new[] { "MeatPlatter", "SerpentStew" }, new[] { "BlackSoup", "CarrotSoup" },
      new[] { "SerpentStew", "TurnipStew" }, new[] { "CarrotSoup", "TurnipStew" },
      new[] { "Salad", "MeatPlatter" }, new[] { "TurnipStew", "CarrotSoup" },
      new[] { "LoxPie", "MeatPlatter" }, new[] { "MinceMeatSauce", "TurnipStew" } };
    /// <summary>
    /// Each pair is a fish followed by a trophy name.
    /// </summary>
    static readonly string[][] HallCatches = {
      new[] { "Fish1", "TrophyNeck" }, new[] { "Fish2", "TrophyNeck" },
      new[] { "Fish3", "TrophyDeer" }, new[] { "Fish5", "TrophyBoar" },
      new[] { "Fish6", "TrophyNeck" }, new[] { "Fish7", "TrophyDeer" },
      new[] { "Fish8", "TrophyBoar" }, new[] { "Fish10", "TrophyNeck" } };
    /// <summary>
    /// Four groups; the later ones list a second shield after the first.
    /// </summary>
    static readonly string[][] HallShields = {
      new[] { "ShieldWood" }, new[] { "ShieldBanded", "ShieldWood" },
      new[] { "ShieldBronzeBuckler", "ShieldWood" }, new[] { "ShieldWoodTower", "ShieldBanded" } };
    static readonly List<Footprint> occupied = new List<Footprint>();
    static readonly List<Vector3> takenCircles = new List<Vector3>();
    static readonly List<Vector2> pathPoints = new List<Vector2>();
    static readonly string[] ShipNames = { "VikingShip", "Karve" };
    /// <summary>
    /// Every group ends with piece_groundtorch_wood, so that torch appears whichever group is
    /// chosen.
    /// </summary>
    static readonly string[][] PathLights = {
      new[] { "piece_groundtorch_wood" },
      new[] { "CastleKit_groundtorch", "piece_groundtorch_wood" },
      new[] { "piece_groundtorch", "piece_groundtorch_wood" } };
    static readonly List<LaneDef> lanes = new List<LaneDef>();
    static readonly List<HomePiece> MeadowPickables = new List<HomePiece>();
    /// <summary>
    /// Uses the default string comparer, so lookups are case-sensitive and a name must match
    /// exactly.
    /// </summary>
    static readonly HashSet<string> pickable = new HashSet<string> {
      "RaspberryBush", "BlueberryBush", "Pickable_Flax_Wild", "Pickable_Thistle",
      "Pickable_Mushroom", "Pickable_Dandelion" };
    /// <summary>
    /// Alpha defaults to 1 when only RGB is given.
    /// </summary>
    static readonly Color WoodBrown = new Color(0.55f, 0.36f, 0.2f);
    /// <summary>
    /// Color.white is (1, 1, 1, 1), so multiplying by it leaves a colour unchanged.
    /// </summary>
    static readonly Color WoodTint = Color.white;
  }
}
