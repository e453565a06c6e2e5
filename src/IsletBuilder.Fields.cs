/*
 * Static data and shared state for the islet builder: prefab-name tables, fixed layout
 * coordinates, the catalogue of large islet kinds, reflection handles into ZoneSystem, and mutable
 * lists and dictionaries that other parts of the partial class can fill and read. Every member is
 * static, so each collection and counter has one copy for the whole process. Initializers run in
 * textual order within this file, which matters where one field is computed from another. Fields
 * without readonly can also be reassigned wholesale, not just mutated.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Eleven entries, six of them Coins and two Ruby. A uniform random index into this array
        /// therefore lands on Coins 6 times in 11.
        /// </summary>
        private static readonly string[] Riches =
            new[] { "Coins", "Coins", "Coins", "Ruby", "AmberPearl", "Coins",
                    "SilverNecklace", "Coins", "Amber", "Coins", "Ruby" };

        /// <summary>
        /// Mutable starting value of 12. Not readonly, so later code can change it.
        /// </summary>
        private static float aegirWait = 12f;

        /// <summary>
        /// Material lookup keyed by string. Dictionary.Add throws on a key already present, so
        /// filling code must check or use the indexer.
        /// </summary>
        private static readonly Dictionary<string, Material> soaked = new Dictionary<string, Material>();

        /// <summary>
        /// HallSite and ExitAt both sit on x = 0, 84 units apart along the second axis (36 to -48).
        /// </summary>
        private static readonly Vector2 HallSite = new Vector2(0, 36);
        private static readonly Vector2 ExitAt = new Vector2(0, -48);

        /// <summary>
        /// Four rock prefab names. These overlap with the bigRocks and UnderRockNames tables but
        /// are kept as a separate list.
        /// </summary>
        private static readonly string[] SeaRocks = { "rock4_coast", "Rock_7",
                                                      "rock1_mountain", "Rock_3" };

        private static List<Vector3> taken = new List<Vector3>();

        internal static readonly Vector2 RingAt = new Vector2(0, 4);
        /// <summary>
        /// Nine names, matching the nine numbers in DaughterAt.
        /// </summary>
        internal static readonly string[] DaughterNames =
            { "Himinglæva", "Dúfa", "Blóðughadda", "Hefring", "Uðr",
              "Hrönn", "Bylgja", "Dröfn", "Kólga" };

        /// <summary>
        /// Nine values, all between 0 and 360 and in no sorted order. Any code that reads this
        /// array and DaughterNames with a shared index depends on both keeping nine entries.
        /// </summary>
        private static readonly float[] DaughterAt = new float[] {
            342, 22, 67, 112, 158, 198, 234, 306, 270 };

        private static List<Bounds> netOver = new List<Bounds>();
        /// <summary>
        /// Alpha 0.88, so the colour is slightly see-through wherever the material honours alpha.
        /// </summary>
        internal static readonly Color NetStrand = new Color(0.17f, 0.16f, 0.11f, 0.88f);
        /// <summary>
        /// Three fixed 2D offsets.
        /// </summary>
        private static readonly Vector2[] NetFloats =
            { new Vector2(-3.6f, 2.8f), new Vector2(3.5f, 2.5f), new Vector2(0.7f, -3f) };

        /// <summary>
        /// drowned, drownedActs and drownedTalk are separate lists. Nothing here keeps their
        /// lengths equal, so any code reading them with one index must append to all three in step.
        /// </summary>
        private static List<Vector4> drowned = new List<Vector4>();
        private static List<string> drownedActs = new List<string>();
        private static List<string> drownedTalk = new List<string>();

        private static List<Vector3> wrecksAt = new List<Vector3>();

        private static List<Vector3> drownedBeats = new List<Vector3>();

        /// <summary>
        /// A green channel above 1 is kept as-is, since UnityEngine.Color does not clamp its
        /// components on construction. Grey does the same on green and blue.
        /// </summary>
        private static readonly Color Ash = new Color(1f, 1.05f, 1f);

        private static readonly Color Grey = new Color(0.95f, 1.02f, 1f);

        /// <summary>
        /// Starts at float.MaxValue, above every finite float, so any finite value is smaller on
        /// the first comparison.
        /// </summary>
        private static float backFace = float.MaxValue;
        private static readonly Color Gold = new Color(1f, 0.78f, 0.38f);
        /// <summary>
        /// Twenty item names. Every entry of HotFood below also appears here.
        /// </summary>
        private static readonly string[] SeaFood = { "FishCooked", "Fish1",
            "SerpentStew", "Fish6", "FishWraps", "Bread", "SerpentMeatCooked",
            "Fish2", "FishAndBread", "Fish8", "MeatPlatter", "Fish5", "Honey",
            "Fish3", "CookedEgg", "Fish9", "Salad", "Fish12", "QueensJam",
            "Fish4_cave" };
        private static readonly string[] HotFood = { "FishCooked", "SerpentStew",
            "FishWraps", "SerpentMeatCooked", "FishAndBread", "MeatPlatter",
            "CookedEgg" };
        private static readonly string[] RackMeat = { "RawMeat", "FishRaw" };

        /// <summary>
        /// Four hollows ordered by rising y (-46, -21, 6, 35), with the w component rising
        /// alongside (1.2, 3, 7.5, 13). The last two share their x and y with the second and third
        /// ArenaSpots.
        /// </summary>
        internal static readonly Vector4[] ArenaHollows = {
            new Vector4(0, -46, 7, 1.2f), new Vector4(0, -21, 12.5f, 3),
            new Vector4(-2, 6, 9.5f, 7.5f), new Vector4(0, 35, 14, 13) };
        /// <summary>
        /// Three spots paired by count with the three ArenaSpotsAbove values. Only (0, -13.5) does
        /// not coincide with a hollow centre.
        /// </summary>
        internal static readonly Vector2[] ArenaSpots =
            { new Vector2(0, -13.5f), new Vector2(-2, 6), new Vector2(0, 35) };
        internal static readonly float[] ArenaSpotsAbove = { 0.4f, 0.9f, 10f };

        /// <summary>
        /// Three point chains of 2, 4 and 4 points, with one width per chain in GorgeWidths. Each
        /// chain's z values climb between the w values of neighbouring ArenaHollows: chain 0 runs
        /// 1.4 to 3, chain 1 runs 3 to 7.5, and chain 2 runs 7.5 to 13. Editing a hollow's w breaks
        /// that match unless the chain ends are edited with it.
        /// </summary>
        private static readonly Vector3[][] Gorges = {
            new Vector3[] { new Vector3(0, -41, 1.4f), new Vector3(0, -32.5f, 3) },
            new Vector3[] { new Vector3(11, -17, 3), new Vector3(16, -10, 4.5f), new Vector3(14, -1, 6.5f), new Vector3(7, 3, 7.5f) },
            new Vector3[] { new Vector3(-11, 9, 7.5f), new Vector3(-16, 15, 9.5f), new Vector3(-15, 22, 12), new Vector3(-10, 27, 13) } };
        /// <summary>
        /// One entry per chain in Gorges. The counts must stay equal for index-paired reads.
        /// </summary>
        private static readonly float[] GorgeWidths = { 4.5f, 3.6f, 3.6f };

        private static List<GameObject> summitPillars =
            new List<GameObject>();

        /// <summary>
        /// Internal and not readonly, so other code can change the value. Starts at 3.
        /// </summary>
        internal static float PlateauHeight = 3f;
        /// <summary>
        /// NaN until assigned. Every &lt;, &gt; or == comparison with NaN is false, so an "is it
        /// set yet" check has to use float.IsNaN.
        /// </summary>
        private static float coveDeg = float.NaN;
        private static float hillDeg = float.NaN;
        /// <summary>
        /// Starts from the SmallSegments constant and is writable afterwards.
        /// </summary>
        private static int segments = SmallSegments;
        private static readonly string[] bigRocks = { "rock4_coast", "rock1_mountain",
            "Rock_7", "rock3_mountain", "Rock_3" };
        private static float riseFade = 3f;

        /// <summary>
        /// Matches one flat key/value pair: a quoted word key, a colon, exactly one space, then
        /// either a quoted string or a run of digits, '-', '.', 'e' and 'E'. Group 1 holds the key,
        /// group 2 the whole value, and group 3 the inner string text with escapes left unexpanded.
        /// For example, "scale": 3.2 gives group 1 scale, group 2 3.2 and an unsuccessful group 3.
        /// Values such as true, null, arrays or objects do not match.
        /// </summary>
        private static readonly Regex DraftField =
            new Regex("\"(\\w+)\": (\"((?:[^\"\\\\]|\\\\.)*)\"|[-0-9.eE]+)");

        /// <summary>
        /// Three small 2D offsets.
        /// </summary>
        private static readonly Vector2[] guardSpots =
            { new Vector2(1.2f, 0.4f), new Vector2(-1, -0.9f), new Vector2(0.1f, 1.3f) };

        /// <summary>
        /// HashSet.Add returns false for a material already present, which lets a caller process
        /// each material only once.
        /// </summary>
        private static HashSet<Material> fixedMaterials = new HashSet<Material>();
        private static List<TerrainCut> cuts = new List<TerrainCut>();

        /// <summary>
        /// Seven prefab names: six shards plus one rock.
        /// </summary>
        private static readonly string[] iceShards = { "IceShard_01", "IceShard_02",
            "IceShard_03", "IceShard_04", "IceShard_05", "IceShard_06", "ice_rock1" };
        private static readonly string[] beacons = { "bonfire", "piece_brazierfloor01", "fire_pit" };

        /// <summary>
        /// Twenty-one kinds, three per tier, listed in tier order 0, 1, 2, 5, 3, 4, 6 rather than
        /// by index. Within each tier, the first entry leaves Design unset and the others use
        /// Design 2 and 3. Every Peaceful entry has an empty Guardian array, and every other entry
        /// names at least one guardian. Each entry that sets Dungeon also sets DungeonAt, and
        /// Shaped is set only on the three Height 15–16, Scale 4 entries. IsletTier.All is indexed
        /// up to 6 during static initialization, so a shorter array would make the whole class fail
        /// to initialize.
        /// </summary>
        internal static readonly List<LargeKind> LargeKinds = new List<LargeKind>
        {
            new LargeKind { Tier = IsletTier.All[0], Variant = 0, Height = 5, Scale = 3.2f,
                Dungeon = new[] { "Crypt4", "Crypt3", "Crypt2" }, Layout = Layout.Village,
                Guardian = new[] { "Greydwarf_Elite" }, DungeonAt = new Vector2(7.3f, 10.8f),
                Life = new[] { L("Deer", 3, Where.Slope), L("Boar", 3, Where.Plateau), L("Neck", 2, Where.Shore) },
                Extra = new[] { "Beehive" } },
            new LargeKind { Tier = IsletTier.All[0], Design = 2, Variant = 1, Height = 4, Scale = 3,
                Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
                Life = new[] { L("Deer", 4, Where.Slope), L("Boar", 2, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[0], Design = 3, Variant = 2, Height = 3.5f, Scale = 3.1f,
                Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
                Life = new[] { L("Neck", 4, Where.Shore), L("Deer", 2, Where.Slope) } },
            new LargeKind { Tier = IsletTier.All[1], Variant = 2, Height = 4, Scale = 2.8f,
                Dungeon = new[] { "SunkenCrypt4", "SunkenCrypt3", "SunkenCrypt2", "SunkenCrypt1" },
                Layout = Layout.Village, Guardian = new[] { "Abomination" },
                DungeonAt = new Vector2(-11.3f, -4.1f),
                Life = new[] { L("Leech", 4, Where.Water), L("Crow", 3, Where.Air) } },
            new LargeKind { Tier = IsletTier.All[1], Design = 2, Variant = 3, Height = 3.5f, Scale = 2.6f,
                Layout = Layout.Village, Guardian = new[] { "Wraith" },
                Life = new[] { L("Leech", 5, Where.Water), L("Crow", 2, Where.Air) } },
            new LargeKind { Tier = IsletTier.All[1], Design = 3, Variant = 0, Height = 4.5f, Scale = 2.9f,
                Layout = Layout.Village, Guardian = new[] { "Draugr_Elite" },
                Life = new[] { L("Leech", 3, Where.Water), L("Crow", 4, Where.Air) } },
            new LargeKind { Tier = IsletTier.All[2], Variant = 0, Height = 5,
                Layout = Layout.FulingStronghold, Guardian = new[] { "GoblinBrute" },
                Life = new[] { L("Lox", 2, Where.Slope), L("Deathsquito", 2, Where.Air) } },
            new LargeKind { Tier = IsletTier.All[2], Design = 2, Variant = 1, Height = 4.5f, Scale = 3,
                Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
                Life = new[] { L("Lox", 3, Where.Slope) } },
            new LargeKind { Tier = IsletTier.All[2], Design = 3, Variant = 2, Height = 4, Scale = 2.9f,
                Layout = Layout.Village, Guardian = new[] { "GoblinShaman", "Goblin" },
                Life = new[] { L("Deathsquito", 2, Where.Air), L("BlobTar", 2, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[5], Variant = 0, Height = 6,
                Layout = Layout.CharredFortress,
                Guardian = new[] { "Morgen_NonSleeping", "Morgen", "Charred_Melee_Dyrnwyn" },
                Life = new[] { L("Asksvin", 3, Where.Plateau), L("Volture", 2, Where.Air) } },
            new LargeKind { Tier = IsletTier.All[5], Design = 2, Variant = 3, Height = 5.5f, Scale = 2.8f,
                Layout = Layout.Village, Guardian = new[] { "Morgen_NonSleeping", "Morgen" },
                Life = new[] { L("Asksvin", 2, Where.Plateau), L("Volture", 1, Where.Air) } },
            new LargeKind { Tier = IsletTier.All[5], Design = 3, Variant = 1, Height = 5, Scale = 3,
                Layout = Layout.Village, Guardian = new[] { "Charred_Mage", "Charred_Melee" },
                Life = new[] { L("Volture", 3, Where.Air), L("Asksvin", 2, Where.Slope) } },
            new LargeKind { Tier = IsletTier.All[3], Variant = 0, Height = 16, Scale = 4,
                Dungeon = new[] { "Mistlands_DvergrTownEntrance1", "Mistlands_DvergrTownEntrance2" },
                Shaped = true, Layout = Layout.Village, Guardian = new[] { "SeekerBrute" },
                DungeonAt = new Vector2(7, -4),
                Life = new[] { L("Hare", 3, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[3], Design = 2, Variant = 2, Height = 6, Scale = 3.2f,
                Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
                Life = new[] { L("Hare", 4, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[3], Design = 3, Variant = 1, Height = 7, Scale = 3,
                Layout = Layout.Village, Guardian = new[] { "Seeker" },
                Life = new[] { L("Hare", 2, Where.Plateau), L("Tick", 2, Where.Slope) } },
            new LargeKind { Tier = IsletTier.All[4], Variant = 0, Height = 16, Scale = 4,
                Dungeon = new[] { "Mistlands_DvergrTownEntrance1" },
                Shaped = true, Layout = Layout.Village, Guardian = new[] { "SeekerBrute" },
                DungeonAt = new Vector2(-7, 4),
                Life = new[] { L("Hare", 3, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[4], Design = 2, Variant = 2, Height = 5, Scale = 3.2f,
                Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
                Life = new[] { L("Hare", 3, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[4], Design = 3, Variant = 3, Height = 6, Scale = 3,
                Layout = Layout.Village, Guardian = new[] { "Seeker" },
                Life = new[] { L("Hare", 2, Where.Plateau) } },
            new LargeKind { Tier = IsletTier.All[6], Variant = 0, Height = 15, Scale = 4,
                Dungeon = new[] { "MorkBorg", "TheDarkestHole" },
                Shaped = true, Layout = Layout.Village, Guardian = new[] { "JotunWarrior", "Fenring" },
                DungeonAt = new Vector2(-6, -6),
                Life = new[] { L("Moose", 2, Where.Slope), L("Seal", 3, Where.Shore), L("Bjorn", 1, Where.Slope) } },
            new LargeKind { Tier = IsletTier.All[6], Design = 2, Variant = 2, Height = 5, Scale = 3.2f,
                Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
                Life = new[] { L("Seal", 4, Where.Shore), L("Moose", 2, Where.Slope) } },
            new LargeKind { Tier = IsletTier.All[6], Design = 3, Variant = 0, Height = 5, Scale = 3.4f,
                Layout = Layout.Village, Guardian = new[] { "Fenring_Cultist", "Fenring" },
                Life = new[] { L("Seal", 2, Where.Shore), L("Moose", 1, Where.Slope) } }
        };

        /// <summary>
        /// The three ZoneSystem members are resolved by string name through HarmonyLib's
        /// AccessTools when the class initializes. A name mismatch therefore shows up only when
        /// these fields are used, not at compile time.
        /// </summary>
        private static MethodInfo registerValhalla =
            AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static MethodInfo spawnValhalla =
            AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        private static FieldInfo generatedZonesV =
            AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        /// <summary>
        /// Mutable starting value of 15, kept separately from aegirWait.
        /// </summary>
        private static float valhallaWait = 15f;

        private static readonly string[] UnderRockNames =
            { "rock1_mountain", "rock3_mountain", "Rock_7", "rock4_coast" };

        /// <summary>
        /// The only 3D anchor among these site constants. The others are 2D points.
        /// </summary>
        internal static readonly Vector3 ValhallaArrival = new Vector3(0, 0, -64);
        private static readonly Vector2 DuelRing = new Vector2(40, 6);
        /// <summary>
        /// Computed from DuelRing as (40 + 11, 6 − 15.5) = (51, -9.5). This works only because
        /// DuelRing is declared earlier in this file. Static initializer order across separate
        /// partial files is not defined, so moving DuelRing to another part could make this read
        /// (0, 0).
        /// </summary>
        internal static readonly Vector2 RingMasterAt =
            new Vector2(DuelRing.x + 11f, DuelRing.y - 15.5f);
        private static readonly Vector2 Feast = new Vector2(-42, 8);
        private static readonly Vector2 Yard = new Vector2(40, -18.5f);
        internal static readonly Vector2 Kitchen = new Vector2(-20, 7);

        /// <summary>
        /// Eight shield names. FeastNames, CookedNames, TableFood and HallCatches also hold eight
        /// entries each.
        /// </summary>
        private static readonly string[] ShieldNames = { "ShieldBanded", "ShieldWood",
            "ShieldIronSquare", "ShieldSilver", "ShieldGold", "ShieldSerpentscale",
            "ShieldBlackmetal", "ShieldFlametal" };

        /// <summary>
        /// Sixteen groups of one or two trophy names each. Some names, such as TrophyWolf and
        /// TrophyLox, appear in more than one group.
        /// </summary>
        private static readonly string[][] Trophies = {
            new[] { "TrophyGreydwarfBrute" },
            new[] { "TrophyGoblinBrute" },
            new[] { "TrophyHatchling" },
            new[] { "TrophyCultist" },
            new[] { "TrophyUlv" },
            new[] { "TrophySeekerBrute", "TrophySeeker" },
            new[] { "TrophyBjorn", "TrophyDraugrElite" },
            new[] { "TrophyAsksvin", "TrophyWraith" },
            new[] { "TrophyDeer" },
            new[] { "TrophyBoar" },
            new[] { "TrophyWolf" },
            new[] { "TrophyFenring", "TrophyWolf" },
            new[] { "TrophyFrostTroll", "TrophyTroll" },
            new[] { "TrophyLox" },
            new[] { "TrophySerpent" },
            new[] { "TrophyAbomination", "TrophyLox" } };

        private static readonly string[] FeastNames = { "FeastMeadows", "FeastBlackforest",
            "FeastOceans", "FeastMountains", "FeastPlains", "FeastSwamps",
            "FeastMistlands", "FeastAshlands" };
        private static readonly string[] CookedNames = { "CookedMeat", "CookedDeerMeat",
            "CookedLoxMeat", "CookedWolfMeat", "CookedMooseMeat", "CookedBjornMeat",
            "CookedChickenMeat", "CookedHareMeat" };
        private static readonly string[] TankardNames = { "Tankard", "TankardAnniversary" };
        private static readonly string[] SpearNames = { "SpearBronze", "SpearElderbark",
            "SpearChitin", "SpearCarapace" };

        /// <summary>
        /// Caches a bool per string key. It starts empty and has no size limit.
        /// </summary>
        private static Dictionary<string, bool> readable = new Dictionary<string, bool>();

        internal static readonly Vector2 GlasirAt = new Vector2(18, -1);
        /// <summary>
        /// Three 2D points in a fixed order.
        /// </summary>
        internal static readonly Vector2[] HartRoute =
            { new Vector2(18, 36), new Vector2(21.5f, 26f), new Vector2(18.5f, 15f) };
        private static readonly Color Roasted = new Color(0.85f, 0.56f, 0.32f);

        private static Dictionary<string, GameObject> skySources = new Dictionary<string, GameObject>();

        /// <summary>
        /// Four keys here and four in RunesOut, equal in count.
        /// </summary>
        private static readonly string[] RunesIn =
            { "$iov_rune_in1", "$iov_rune_in2", "$iov_rune_in3", "$iov_rune_in4" };
        private static readonly string[] RunesOut =
            { "$iov_rune_out1", "$iov_rune_out2", "$iov_rune_out3", "$iov_rune_out4" };

        /// <summary>
        /// HashSet.Add returns false on a repeat, which gives callers a cheap way to detect an
        /// already-used name.
        /// </summary>
        private static HashSet<string> usedNames = new HashSet<string>();
        private static List<string> checks = new List<string>();
        /// <summary>
        /// Starts from SkyHeight and is writable afterwards.
        /// </summary>
        private static float floorHeight = SkyHeight;
        private static Dictionary<string, string> found = new Dictionary<string, string>();

        internal static readonly Vector2 Smithy = new Vector2(19f, -20.5f);
        internal static readonly Vector2 SmithAnvil = new Vector2(2.6f, 2.6f);
        internal static readonly Vector2 SmithBellows = new Vector2(-3, 3.7f);
        internal static readonly Vector2 GullinburstiAt = new Vector2(3.5f, 6.2f);

        /// <summary>
        /// Six wrecks with Deg rising from 15 to 330 and Stern alternating false/true. Out ranges
        /// from 22 to 58, and Pitch is negative in every entry.
        /// </summary>
        private static readonly Wreck[] Fleet = {
            new Wreck { Deg = 15, Out = 30, Yaw = 40, Pitch = -32, Roll = 12,
                        BowTop = 3.5f, MastLean = 22, Stern = false },
            new Wreck { Deg = 85, Out = 46, Yaw = 170, Pitch = -20, Roll = -18,
                        BowTop = 2.4f, MastLean = -15, Stern = true },
            new Wreck { Deg = 150, Out = 22, Yaw = 255, Pitch = -38, Roll = 6,
                        BowTop = 4.2f, MastLean = 28, Stern = false },
            new Wreck { Deg = 205, Out = 52, Yaw = 80, Pitch = -25, Roll = -25,
                        BowTop = 2.8f, MastLean = -20, Stern = true },
            new Wreck { Deg = 270, Out = 36, Yaw = 300, Pitch = -30, Roll = 15,
                        BowTop = 3.2f, MastLean = 18, Stern = false },
            new Wreck { Deg = 330, Out = 58, Yaw = 15, Pitch = -18, Roll = -10,
                        BowTop = 2, MastLean = -25, Stern = true } };

        /// <summary>
        /// A village kind built outside the LargeKinds list. Custom points at the BuildVillage
        /// method group, and Life is an empty array rather than null, so code that iterates it runs
        /// zero times. As with the Peaceful entries above, Guardian is empty.
        /// </summary>
        internal static readonly LargeKind SpiritsKind = new LargeKind
        {
            Tier = IsletTier.All[0], Variant = 1, Height = SpiritsHeight, Scale = 4.4f,
            Layout = Layout.Village, Peaceful = true, Guardian = new string[0],
            Life = new Life[0], Custom = BuildVillage
        };

        /// <summary>
        /// readonly fixes only the list reference. Items can still be added or removed, so contents
        /// persist for the whole process unless something clears them.
        /// </summary>
        internal static readonly List<HomePiece> HomePieces = new List<HomePiece>();
        internal static readonly List<HomePiece> DoorPieces = new List<HomePiece>();
        /// <summary>
        /// Three slots, all null until assigned.
        /// </summary>
        private static Transform[] stageGroups = new Transform[3];
        private static List<FramePose> frames = new List<FramePose>();
        /// <summary>
        /// Starts at 1, a neutral value when used as a multiplier.
        /// </summary>
        private static float planScale = 1f;
        private static Dictionary<string, Vector3> pieceSize = new Dictionary<string, Vector3>();
        internal static readonly List<Vector4> WorkSpots = new List<Vector4>();
        /// <summary>
        /// doorWide, doorHigh and wallsTop are writable defaults of 2, 2 and 3.
        /// </summary>
        private static float doorWide = 2f;
        private static float doorHigh = 2f;
        private static float wallsTop = 3f;
        private static readonly string[] SconceNames = { "piece_walltorch" };
        private static List<HomePiece> homeLocal = new List<HomePiece>();

        /// <summary>
        /// Two groups of four cooked-item names.
        /// </summary>
        private static readonly string[][] HallSpits = {
            new[] { "CookedMeat", "CookedLoxMeat", "CookedBjornMeat", "CookedDeerMeat" },
            new[] { "FishCooked", "CookedChickenMeat", "SerpentMeatCooked", "CookedHareMeat" } };

        /// <summary>
        /// Eight pairs of dish names. Several dishes appear in more than one pair.
        /// </summary>
        private static readonly string[][] TableFood = {
            new[] { "MeatPlatter", "SerpentStew" },
            new[] { "BlackSoup", "CarrotSoup" },
            new[] { "SerpentStew", "TurnipStew" },
            new[] { "CarrotSoup", "TurnipStew" },
            new[] { "Salad", "MeatPlatter" },
            new[] { "TurnipStew", "CarrotSoup" },
            new[] { "LoxPie", "MeatPlatter" },
            new[] { "MinceMeatSauce", "TurnipStew" } };

        /// <summary>
        /// Eight pairs, each a fish name followed by a trophy name.
        /// </summary>
        private static readonly string[][] HallCatches = {
            new[] { "Fish1", "TrophyNeck" },
            new[] { "Fish2", "TrophyNeck" },
            new[] { "Fish3", "TrophyDeer" },
            new[] { "Fish5", "TrophyBoar" },
            new[] { "Fish6", "TrophyNeck" },
            new[] { "Fish7", "TrophyDeer" },
            new[] { "Fish8", "TrophyBoar" },
            new[] { "Fish10", "TrophyNeck" } };

        /// <summary>
        /// Four groups of one or two shield names.
        /// </summary>
        private static readonly string[][] HallShields = {
            new[] { "ShieldWood" },
            new[] { "ShieldBanded", "ShieldWood" },
            new[] { "ShieldBronzeBuckler", "ShieldWood" },
            new[] { "ShieldWoodTower", "ShieldBanded" } };

        /// <summary>
        /// occupied, takenCircles and pathPoints are separate writable lists with no shared size
        /// rule.
        /// </summary>
        private static List<Footprint> occupied = new List<Footprint>();
        private static List<Vector3> takenCircles = new List<Vector3>();
        private static List<Vector2> pathPoints = new List<Vector2>();

        private static readonly string[] ShipNames = { "VikingShip", "Karve" };

        /// <summary>
        /// Three groups of light prefab names, and every group ends with piece_groundtorch_wood.
        /// </summary>
        private static readonly string[][] PathLights = {
            new[] { "piece_groundtorch_wood" },
            new[] { "CastleKit_groundtorch", "piece_groundtorch_wood" },
            new[] { "piece_groundtorch", "piece_groundtorch_wood" } };

        private static List<LaneDef> lanes = new List<LaneDef>();
        internal static readonly List<HomePiece> MeadowPickables = new List<HomePiece>();

        /// <summary>
        /// Default string comparison is ordinal and case-sensitive, so lookups must use this exact
        /// spelling.
        /// </summary>
        private static HashSet<string> pickable = new HashSet<string>
        {
            "RaspberryBush", "BlueberryBush", "Pickable_Flax_Wild",
            "Pickable_Thistle", "Pickable_Mushroom", "Pickable_Dandelion"
        };

        private static readonly Color WoodBrown = new Color(0.55f, 0.36f, 0.2f);
        /// <summary>
        /// White is the identity for colour multiplication, so tinting with it leaves a colour
        /// unchanged.
        /// </summary>
        private static readonly Color WoodTint = Color.white;
    }
}
