/*
 * Builds the story arena as a Jotunn custom location: a rocky crag in the ocean, with hollows and
 * gorges cut into it, rooms assembled from parts of vanilla locations, and a summit read from a
 * draft. ArenaHeight defines the terrain. FinalArenaOf sets the shared static build state (tier,
 * root, parent, counters) and installs ArenaHeight and ArenaShore as the height and shore
 * overrides before it calls ArenaParts, then clears both afterwards. ArenaParts bakes the ground,
 * paves the hollows and gorges, and calls ArenaRooms, which calls SummitDraft. StaticPart and
 * SummitEntry add pieces under the shared parent and count placed and missing pieces in built and
 * missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IslandsOfValheim;

internal static partial class IsletBuilder
{
    /// <summary>
    /// Half-axes of the crag's ellipse in x (30) and z (54), the z offset of its centre, and the
    /// base height of its flat top.
    /// </summary>
    private const float CragAx = 30f, CragAz = 54f, CragCz = -2f, CragRim = 19f;
    /// <summary>
    /// ArenaReach is the radius used for the ground bake, the outward shore search and the
    /// location's exterior radius. ArenaLand is also passed to the ground bake.
    /// </summary>
    private const float ArenaReach = 64f, ArenaLand = 54f;
    internal const float ArenaTop = 21f;
    internal const string ArenaBase = "IoVTest_Base_Arena";
    private const string SummitDraftId = "Arena_Summit";
    internal const float SmallPlateau = 3f;
    /// <summary>
    /// Lowest sea-floor height; CragHeight clamps far terrain to this value.
    /// </summary>
    private const float Bottom = -30f;
    private const int SmallSegments = 72;
    private const float RingStep = 1f;

    internal const int Variants = 4;
    internal const string Group = "IoV_Islets";
    internal const string HarbourName = "IoV_SeaHarbour";
    private const float PeaceRadius = 40f;
    private const float NoBuildRadius = 15f;

    internal const string LargePrefix = "IoV_Large_";
    private const float LargeScale = 2.5f, FloorRise = 0.6f, DuelRadius = 10f;
    private const int StorySpots = 3;

    internal const string ValhallaBase = "IoVTest_Base_Valhalla";
    internal const float SkyHeight = 2000f;
    internal const string SkyFloorName = "IoV_SkyFloor", SkyGroundName = "IoV_ValhallaGround";
    internal const float ValhallaEdge = 82f;
    private const float RockDepth = 150f;
    private const int RockSegments = 240;
    private const int TopRings = 70, SideRings = 34;
    private const float HallHalfWidth = 8f;
    private const float HallStart = 4f, HallEnd = 40f;
    private const float PillarHeight = 6f;
    internal const string TrophyMark = "IoV_Trophy:";
    private const float RuneFace = -1f;
    private const float FleetReach = 70f;
    internal const string SpiritsName = "IoV_Story_Spirits";
    internal const float SpiritsHeight = 4.5f;
    internal const float SpiritYardRadius = 6f;
    private const string Planks = "woodwall";
    private const string Stone = "stone_wall_2x1";
    private const string DarkRoof = "darkwood_roof_45";
    private const string DarkCap = "darkwood_roof_top_45";
    private const string Thatch = "wood_roof_45";
    private const string ThatchCap = "wood_roof_top_45";
    private const float DoorScale = 1.25f;
    private const float Thin = 0.26f;

    /// <summary>
    /// ArenaHeight reads each entry as x and y for the plan position, z for the radius and w for
    /// the floor height. ArenaParts paves only index 1 onward, CragHeight blends the north end
    /// toward the floor of index 3, and ArenaRooms builds the gate at index 1 and the top room at
    /// index 2.
    /// </summary>
    internal static readonly UnityEngine.Vector4[] ArenaHollows;
    internal static readonly UnityEngine.Vector2[] ArenaSpots;
    internal static readonly float[] ArenaSpotsAbove;
    /// <summary>
    /// Each gorge is a polyline: x and y give the plan position and z gives the floor height at
    /// that point. GorgeWidths holds one full width per gorge.
    /// </summary>
    private static readonly Vector3[][] Gorges;
    private static readonly float[] GorgeWidths;

    /// <summary>
    /// Checked by ArenaParts and ArenaRooms to leave out the gates, the stand, GrimrsToy and the
    /// summit draft. FinalArenaOf's bare parameter does not set it.
    /// </summary>
    private static bool arenaBare;
    /// <summary>
    /// Filled by SummitEntry with the StonePillar parts of the summit draft, so that SummitDraft
    /// can top them with fires; it is emptied before and after that pass.
    /// </summary>
    private static readonly List<GameObject> summitPillars = new();
    internal static float PlateauHeight;
    private static float plateauRadius, shoreRadius, maxRadius, seed;
    private static float stretchX = 1f, stretchZ = 1f;
    private static float cliffDeg, coveDeg, hillDeg;
    private static int segments;

    private static readonly string[] bigRocks =
    [
        "goblin_wood_log_2", "goblin_wood_log_3", "goblin_wood_log_6_40",
        "goblin_wood_log_9_40", "goblin_wood_log_11", "goblin_wood_log_16",
        "goblin_wood_log_17",
        "MountainKit_Rock_pile_gravel_sm",
        "MountainKit_Rock_cluster_dirty",
        "MountainKit_Rock_cluster_med",
        "GC_SmallCave_deep_north_007",
        "NaturalKit_StoneWall_medSnow_4m",
        "iv_Waterfall_256_tall",
        "DH_FS_StreamA3_2", "DH_FS_StreamA3_4",
        "DH_FS_StreamA3_6", "DH_FS_StreamA3_8", "dh_fs_streama2_7",
        "dh_fs_streama2_4", "dh_fs_streama2_2", "dh_fs_streama1_5",
        "dh_fs_streama1_2", "dh_fs_streama3_5", "dh_fs_streama3_7",
        "Ashlands_Rock_CliffFracture3",
        "MM_GC_Hill_Cave_hid_stones_Big", "MM_GC_Hill_Cave_hid_stones_Med",
        "dungeon_mausoleum_01",
    ];

    private static IsletTier tier;
    private static string locationName;
    private static GameObject root;
    private static Transform parent;
    /// <summary>
    /// Running counts for the location being built, reset by FinalArenaOf and reported in its debug
    /// line.
    /// </summary>
    private static int built;
    private static bool quietProps;
    private static int missing;
    private static Vector2 riseAt;
    private static float riseRadius;
    private static float riseFade;
    private static float riseTo;
    private static bool ignoreCuts;
    /// <summary>
    /// When these are set, terrain queries use them; here they are set only while ArenaParts runs.
    /// </summary>
    private static Func<float, float, float> heightOverride;
    private static Func<float, float> shoreOverride;
    private static bool keepSounds;
    private static readonly Regex DraftField;
    private static bool smallWard;
    private static readonly Vector2[] guardSpots;
    private static int vanillaCount;
    private static readonly HashSet<Material> fixedMaterials;
    private static bool draftKeeper;
    private static int draftLeft;
    private static readonly List<TerrainCut> cuts;
    private static float dungeonShift;
    private static readonly string[] iceShards;
    private static Vector2 hc;
    private static Vector2 hf;
    private static Vector2 hs;
    private static float jettyLand;
    private static readonly string[] beacons;
    private static bool buildingLarge;
    internal static readonly List<LargeKind> LargeKinds;
    private static bool onLand;
    private static readonly MethodInfo registerValhalla;
    private static readonly MethodInfo spawnValhalla;
    private static readonly FieldInfo generatedZonesV;
    private static float valhallaWait;
    private static readonly string[] UnderRockNames;
    private static List<Vector2> memorialPoints;
    internal static readonly Vector3 ValhallaArrival;
    private static readonly Vector2 DuelRing;
    internal static readonly Vector2 RingMasterAt;
    private static readonly Vector2 Feast;
    private static readonly Vector2 Yard;
    private static readonly string[] ShieldNames;
    private static readonly string[][] Trophies;
    private static int meals;
    private static readonly string[] FeastNames;
    private static readonly string[] CookedNames;
    private static readonly string[] TankardNames;
    private static readonly string[] SpearNames;
    private static readonly Dictionary<string, bool> readable;
    internal static readonly Vector2[] HartRoute;
    private static readonly Dictionary<string, GameObject> skySources;
    private static readonly string[] RunesIn;
    private static readonly string[] RunesOut;
    private static readonly HashSet<string> usedNames;
    private static readonly List<string> checks;
    private static readonly Wreck[] Fleet;
    internal static readonly LargeKind SpiritsKind;
    internal static Vector3 SpiritAltarAt;
    internal static readonly List<HomePiece> HomePieces;
    internal static readonly List<HomePiece> DoorPieces;
    internal static Vector3 SpiritYardAt;
    private static Transform groupAll;
    private static readonly Transform[] stageGroups;
    private static readonly List<FramePose> frames;
    private static System.Random villageRandom;
    private static float planScale;
    private static readonly Dictionary<string, Vector3> pieceSize;
    private static FramePose homePose;
    private static float doorAt;
    private static float doorWide;
    private static float doorHigh;
    private static float wallsTop;
    private static int hallSeat;
    private static int hallSouls;
    private static readonly string[] SconceNames;
    private static bool sconceMeasured;
    private static Vector3 sconceLean;
    private static readonly List<HomePiece> homeLocal;
    private static readonly string[][] HallSpits;
    private static readonly string[][] TableFood;
    private static readonly string[][] HallCatches;
    private static readonly string[][] HallShields;
    private static readonly List<Footprint> occupied;
    private static readonly List<Vector3> takenCircles;
    private static readonly List<Vector2> pathPoints;
    private static readonly string[] ShipNames;
    private static readonly string[][] PathLights;
    private static readonly List<LaneDef> lanes;
    internal static readonly List<HomePiece> MeadowPickables;
    private static readonly HashSet<string> pickable;
    private static int soulCount;
    private static readonly Color WoodBrown;
    private static readonly Color WoodTint;
    private static Texture2D woodGrain;

    /// <summary>
    /// Shifted Perlin noise, remapped from its 0..1 range to about -1..1 so that it can raise or
    /// lower a height. Different shift values decorrelate the layers that use the same scale.
    /// </summary>
    private static float CragNoise(float x, float z, float scale, float shift)
    {
        return (Mathf.PerlinNoise(x * scale + shift, z * scale + shift * 0.7f) - 0.5f) * 2f;
    }

    /// <summary>
    /// Returns the crag's bare height before any hollows or gorges are cut. The reach is 0 at the
    /// ellipse centre and 1 at its rim, and the profile is a flat top, then a smooth cliff down to
    /// -1.5, then a sloping sea floor.
    /// </summary>
    private static float CragHeight(float x, float z)
    {
        float u = x / CragAx;
        float v = (z - CragCz) / CragAz;
        float angle = Mathf.Atan2(v, u);
        // The angular sine terms wobble the rim by up to about ten percent, so the outline is not
        // a perfect ellipse.
        float reach = Mathf.Sqrt(u * u + v * v) * (1f + 0.06f * Mathf.Sin(angle * 3f + 1.3f) + 0.04f * Mathf.Sin(angle * 7f + 0.4f));
        float top = CragRim + 2.5f * CragNoise(x, z, 0.09f, 31f);
        // From z = 27 to z = 35 the top blends toward half a metre above the floor of hollow 3.
        // For example, at z = 31 it is halfway between the noisy rim height and that floor.
        top = Mathf.Lerp(top, ArenaHollows[3].w + 0.5f + 0.6f * CragNoise(x, z, 0.25f, 77f), Mathf.Clamp01((z - 27f) / 8f));
        // The inner 82 percent of the ellipse is the flat top.
        if (reach <= 0.82f)
            return top;
        if (reach <= 1f)
        {
            // Smoothstep from the top down to -1.5 over reach 0.82..1. The sin(pi t) factor adds
            // noise only in the middle of the cliff, so both ends stay continuous. At reach 0.91,
            // t = 0.5 and the height is halfway plus the full noise bump.
            float t = (reach - 0.82f) / 0.18f;
            return Mathf.Lerp(top, -1.5f, t * t * (3f - 2f * t)) + 1.5f * CragNoise(x, z, 0.3f, 13f) * Mathf.Sin(Mathf.PI * t);
        }
        // Distance past the rim, scaled by the x half-axis. The first 6 units slope gently at 0.8
        // per unit. Beyond that the slope is 4 per unit, down to the Bottom clamp.
        float beyond = (reach - 1f) * CragAx;
        if (beyond <= 6f)
            return -1.5f - beyond * 0.8f;
        return Mathf.Max(Bottom, -6f - (beyond - 6f) * 4f);
    }

    /// <summary>
    /// The crag height, lowered wherever a hollow or gorge surface lies below it; cuts never raise
    /// the ground. Each cut is a floor surrounded by a rising slope, and the lowest of all the cuts
    /// wins.
    /// </summary>
    internal static float ArenaHeight(float x, float z)
    {
        float height = CragHeight(x, z);
        float cut = float.MaxValue;
        for (int i = 0; i < ArenaHollows.Length; i++)
        {
            Vector4 hollow = ArenaHollows[i];
            float distance = Mathf.Sqrt((x - hollow.x) * (x - hollow.x) + (z - hollow.y) * (z - hollow.y));
            // The hollow radius varies by up to 8 percent with noise, so the hollow rims are
            // irregular.
            float radius = hollow.z * (1f + 0.08f * CragNoise(x, z, 0.3f, 5f + i * 17f));
            // Inside the radius the cut is the hollow floor; outside, it climbs 3.5 per unit. For
            // a floor of 10 and radius 8, a point 12 away gives 10 + 4 × 3.5 = 24, which is above
            // a rim of about 19, so that point keeps its crag height.
            cut = Mathf.Min(cut, hollow.w + Mathf.Max(0f, distance - radius) * 3.5f);
        }
        for (int g = 0; g < Gorges.Length; g++)
        {
            Vector3[] gorge = Gorges[g];
            float nearest = float.MaxValue;
            float floor = 0f;
            for (int s = 0; s + 1 < gorge.Length; s++)
            {
                float distance = SegmentDistance(x, z, gorge[s], gorge[s + 1], out float t);
                if (distance < nearest)
                {
                    nearest = distance;
                    floor = Mathf.Lerp(gorge[s].z, gorge[s + 1].z, t);
                }
            }
            // The gorge floor height is interpolated at the nearest point of the nearest segment,
            // so a gorge can slope along its length. Outside half its width the walls rise 4 per
            // unit.
            cut = Mathf.Min(cut, floor + Mathf.Max(0f, nearest - GorgeWidths[g] * 0.5f) * 4f);
        }
        // The cut's own small noise keeps the carved floors from being perfectly flat.
        if (cut < height)
            height = cut + 0.2f * CragNoise(x, z, 0.8f, 3f);
        return height;
    }

    /// <summary>
    /// Distance in plan from (x, z) to the segment a–b, where a.y and b.y hold the z coordinates. t
    /// returns where along the segment the closest point lies, from 0 to 1.
    /// </summary>
    private static float SegmentDistance(float x, float z, Vector3 a, Vector3 b, out float t)
    {
        float dx = b.x - a.x;
        float dz = b.y - a.y;
        float lengthSq = dx * dx + dz * dz;
        // A zero-length segment gives t = 0, so the distance is measured to a.
        t = lengthSq > 0f ? Mathf.Clamp01(((x - a.x) * dx + (z - a.y) * dz) / lengthSq) : 0f;
        float ox = a.x + dx * t - x;
        float oz = a.y + dz * t - z;
        return Mathf.Sqrt(ox * ox + oz * oz);
    }

    /// <summary>
    /// Shore radius in a given direction: it steps outward in quarter-metre steps from 4 until the
    /// arena height drops below 0, and returns ArenaReach if the ground never goes under water.
    /// </summary>
    private static float ArenaShore(float degrees)
    {
        Vector2 direction = Polar(degrees, 1f);
        for (float r = 4f; r < ArenaReach; r += 0.25f)
        {
            if (ArenaHeight(direction.x * r, direction.y * r) < 0f)
                return r;
        }
        return ArenaReach;
    }

    /// <summary>
    /// Builds and registers the full arena, with its story pieces and the quantity of possible
    /// spots.
    /// </summary>
    private static void FinalArena()
    {
        FinalArenaOf("IoV_Story_Arena", false);
    }

    /// <summary>
    /// Sets the shared build state, builds the arena parts with the arena's terrain overrides, and
    /// registers the result. An exception in ArenaParts is logged, and the location is still
    /// registered with whatever was built before it.
    /// </summary>
    private static void FinalArenaOf(string name, bool bare)
    {
        tier = IsletTier.All[6];
        locationName = name;
        SetVariant(0);
        root = ZoneManager.Instance.CreateLocationContainer(locationName);
        parent = root.transform;
        built = 0;
        missing = 0;
        // The overrides must be in place before any part asks for ground height. Clearing them in
        // finally keeps later builders from inheriting the arena terrain, even after a failure.
        heightOverride = ArenaHeight;
        shoreOverride = ArenaShore;
        try
        {
            ArenaParts();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("The final arena failed: " + ex);
        }
        finally
        {
            heightOverride = null;
            shoreOverride = null;
        }
        Plugin.Debug(locationName + " built: " + built + " parts, " + missing + " prefabs not found");

        // The location is placed in deep ocean, at least 8 below sea level, snapped to water, with
        // room for StorySpots candidates that are kept at least 600 apart. A bare build asks for
        // quantity 0 and is neither prioritized nor unique.
        var config = new LocationConfig
        {
            Biome = Heightmap.Biome.Ocean,
            BiomeArea = Heightmap.BiomeArea.Median,
            Quantity = bare ? 0 : StorySpots,
            Priotized = !bare,
            Unique = !bare,
            SnapToWater = true,
            RandomRotation = true,
            ClearArea = false,
            ExteriorRadius = ArenaReach,
            MinAltitude = -1000f,
            MaxAltitude = -8f,
            MinTerrainDelta = 0f,
            MaxTerrainDelta = 1000f,
            MinDistance = tier.MinDistance + 600f,
            MaxDistance = tier.MaxDistance,
            Group = locationName,
            MinDistanceFromSimilar = 600f,
        };
        // The component's exterior radius matches the config's ExteriorRadius of ArenaReach.
        Location location = root.AddComponent<Location>();
        location.m_applyRandomDamage = false;
        location.m_exteriorRadius = ArenaReach;
        ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
        // The bare parameter changes only the config and this log line.
        if (bare)
        {
            Plugin.Log.LogInfo("Registered test location " + locationName + " (the arena without its summit, for its draft)");
            return;
        }
        Plugin.Log.LogInfo("Registered location " + locationName + " (" + StorySpots + " possible spots, one is kept)");
    }

    /// <summary>
    /// Bakes the ground mesh from ArenaHeight, paves the hollows and gorges, builds the rooms, and
    /// then adds trees and the story pieces.
    /// </summary>
    private static void ArenaParts()
    {
        var ground = new GameObject("IoV_BakedGround");
        ground.transform.SetParent(root.transform, false);
        BakedGround.Bake(ground, ArenaReach, ArenaLand, tier.Biome, ArenaHeight);

        // Index 0 is skipped. Each of the other hollows gets a centre patch of 0.55 radius and a
        // ring of six patches at 60 degree steps, 0.62 radius out, each 0.45 of the radius in
        // size.
        for (int i = 1; i < ArenaHollows.Length; i++)
        {
            Vector4 hollow = ArenaHollows[i];
            Paved(hollow.x, hollow.y, hollow.z * 0.55f);
            for (int k = 0; k < 6; k++)
            {
                Vector2 at = new Vector2(hollow.x, hollow.y) + Polar(k * 60f + 15f, hollow.z * 0.62f);
                Paved(at.x, at.y, hollow.z * 0.45f);
            }
        }

        for (int g = 0; g < Gorges.Length; g++)
        {
            for (int s = 0; s + 1 < Gorges[g].Length; s++)
            {
                Vector3 from = Gorges[g][s];
                Vector3 to = Gorges[g][s + 1];
                float length = Vector2.Distance(new Vector2(from.x, from.y), new Vector2(to.x, to.y));
                // One patch every 2.5 units along each gorge segment, each 0.75 of the gorge
                // width. A zero-length segment gets one patch at its start.
                for (float step = 0f; step <= length; step += 2.5f)
                {
                    float t = length > 0f ? step / length : 0f;
                    Paved(Mathf.Lerp(from.x, to.x, t), Mathf.Lerp(from.y, to.y, t), GorgeWidths[g] * 0.75f);
                }
            }
        }

        // Caches the cloned location prefabs that StaticPart uses, keyed by location name. The
        // finally block destroys them, even when ArenaRooms throws.
        var sources = new Dictionary<string, GameObject>();
        try
        {
            ArenaRooms(sources);
        }
        finally
        {
            foreach (GameObject source in sources.Values)
            {
                if (source != null)
                    Object.DestroyImmediate(source);
            }
        }

        Vector2[] trees =
        {
            new Vector2(-18f, 0f), new Vector2(20f, 8f), new Vector2(-20f, 10f),
            new Vector2(20f, 20f), new Vector2(-16f, 32f),
        };
        // Trees are planted only where the ground is at least 12 high, which keeps them on the
        // upper crag. Even indices use tier.Trees and odd indices use SmallTrees.
        for (int r = 0; r < trees.Length; r++)
        {
            if (ArenaHeight(trees[r].x, trees[r].y) < 12f)
                continue;
            // Copying the loop index gives each lambda its own value, rather than the one shared
            // loop variable.
            int k = r;
            Optional(0.85f, () => OnGround(k % 2 == 0 ? tier.Trees : tier.SmallTrees, trees[k], k * 71f, 0f, 0.05f, false));
        }

        // A bare arena stops here, without the gorge gates or the arena stand.
        if (arenaBare)
            return;
        GorgeGate(Gorges[1][1], Gorges[1][2], 0.5f, "iovstory_grimr_down");
        GorgeGate(Gorges[2][1], Gorges[2][2], 0.5f, "iovstory_ormr_down");
        PlaceNetworked("IoV_Story_ArenaStand", Vector3.zero, 0f);
    }

    /// <summary>
    /// Places the dock, the entrance braziers, the gate room at hollow 1 and the top room at hollow
    /// 2, taking parts of vanilla locations through StaticPart, and then builds the summit draft.
    /// </summary>
    private static void ArenaRooms(Dictionary<string, GameObject> sources)
    {
        PlaceDock(266f);
        PlaceNetworked(new[] { "IoV_StoryStone_Hidden" }, new Vector2(3.2f, -43f), 0f, 0f);
        Brazier(new Vector2(-3f, -40.5f));
        Brazier(new Vector2(3f, -40.5f));

        Vector4 gateHollow = ArenaHollows[1];
        Vector2 gateCenter = new Vector2(gateHollow.x, gateHollow.y);
        StaticPart(sources, "MorkBorg", "exterior/Morkhalla_jotun_gate", new Vector2(0f, -7.6f), 0f, DoorScale, false, -0.4f);
        Brazier(new Vector2(-2.8f, -12f));
        Brazier(new Vector2(2.8f, -12f));
        // Four rocks ring the gate hollow. The angles below 180 sit at 11.4 and the others at
        // 10.5.
        foreach (float angle in new[] { 55f, 125f, 240f, 300f })
        {
            OnGround(new[] { "Rock_7_deepnorth", "Rock_4_deepnorth" }, gateCenter + Polar(angle, angle < 180f ? 11.4f : 10.5f), angle * 2f + 30f, 5f, 0.1f);
        }
        StaticPart(sources, "DN_gammeltrollFrac01", "TrollFrost_Frac_legs", new Vector2(19f, -28f), 0f, 1f, true, 4.8f);
        StaticPart(sources, "DN_gammeltrollFrac02", "TrollFrost_Frac_arm", new Vector2(-19f, -16f), 90f, 1f, true, 4.6f);
        if (!arenaBare)
        {
            // The toy's second point is at the gate hollow's centre, moved one unit in z, at
            // ground height.
            GrimrsToy(new Vector2(0.8f, -10.8f), 160f, Height(0.8f, -10.8f),
                new Vector3(gateCenter.x, Height(gateCenter.x, gateCenter.y + 1f), gateCenter.y + 1f));
        }

        Vector4 topHollow = ArenaHollows[2];
        Vector2 topCenter = new Vector2(topHollow.x, topHollow.y);
        StaticPart(sources, "FaderLocation", "center", topCenter, 0f, 0.88f, true, 0.45f);
        StaticPart(sources, "GDKing", "offeraltar_gdking", topCenter + new Vector2(0f, 5.6f), 180f, 1.2f, false, 0.3f);
        foreach (float angle in new[] { 45f, 135f, 225f, 315f })
            Brazier(topCenter + Polar(angle, 7.8f));
        // The flag is raised only for these three skeleton props and lowered right after.
        quietProps = true;
        foreach (float angle in new[] { 90f, 200f, 270f })
        {
            Prop(new[] { angle == 200f ? "FrozenSkeleton_Pose2" : "FrozenSkeleton_Pose1" }, topCenter + Polar(angle, 7.6f), 270f - angle, 0.05f);
        }
        quietProps = false;

        if (!arenaBare)
            SummitDraft();
    }

    /// <summary>
    /// Builds the summit from its draft entries, then puts a brazier on top of each stone pillar
    /// that has no giant sword beside it. If the draft is absent, the summit stays bare.
    /// </summary>
    private static void SummitDraft()
    {
        List<DraftEntry> entries = ReadDraft(SummitDraftId);
        if (entries == null)
        {
            Plugin.Log.LogWarning(locationName + ": no draft " + SummitDraftId + "; the summit is bare");
            return;
        }
        draftLeft = 0;
        summitPillars.Clear();
        BuildEntries(entries, SummitEntry);

        foreach (GameObject pillar in summitPillars)
        {
            Bounds bounds = LocalBounds(pillar);
            bool hasSword = false;
            // A pillar counts as holding a sword when any giant_sword entry lies within 3 units of
            // the centre of the pillar's bounds in plan.
            foreach (DraftEntry entry in entries)
            {
                if (entry.Prefab.StartsWith("giant_sword") &&
                    Vector2.Distance(new Vector2(entry.X, entry.Z), new Vector2(bounds.center.x, bounds.center.z)) < 3f)
                    hasSword = true;
            }
            if (hasSword)
                continue;
            GameObject fire = Copy(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, Vector3.zero, 0f, true);
            // If no brazier prefab can be copied, the loop stops, and no further pillars are
            // tried.
            if (fire == null)
                break;
            // Sets the brazier 5 cm below the pillar's highest point, centred over the pillar's
            // bounds.
            Move(fire, LocalBounds(fire), new Vector3(bounds.center.x, bounds.max.y - 0.05f, bounds.center.z), false);
            Plugin.Log.LogInfo(locationName + ": fire on the pillar at " + bounds.center.x.ToString("F1") + ", " +
                               bounds.center.z.ToString("F1") + ", " +
                               (bounds.max.y - Height(bounds.center.x, bounds.center.z)).ToString("F1") + " m up");
            built++;
        }
        // Cleared so that the pillar references do not outlive this build.
        summitPillars.Clear();
        Plugin.Debug(locationName + ": summit draft, " + entries.Count + " lines, " + draftLeft + " left out");
    }

    /// <summary>
    /// Handles one summit draft entry by its kind. Kinds that aren't handled here are counted as
    /// left out, and any unknown kind falls through and is copied as a plain prefab.
    /// </summary>
    private static void SummitEntry(DraftEntry e, Dictionary<string, GameObject> sources)
    {
        Vector2 at = new Vector2(e.X, e.Z);
        switch (e.Kind)
        {
            case "marker":
                // The KEEPER marker sets no piece. Its position replaces ArenaSpots[2].
                if (e.Prefab == "KEEPER")
                {
                    ArenaSpots[2] = at;
                    return;
                }
                draftLeft++;
                Plugin.Log.LogWarning(locationName + ": the summit's draft has a mark " + e.Prefab + ", left out");
                return;
            case "paint":
                Paint(e);
                return;
            case "vanilla":
            {
                GameObject piece = Vanilla(new[] { e.Prefab }, at, e.Yaw, e.Above);
                if (piece != null)
                {
                    LightFires(piece);
                    Strip(piece);
                }
                return;
            }
            case "locpart":
            {
                GameObject part = DraftPartObject(e, sources);
                if (part == null)
                {
                    draftLeft++;
                    return;
                }
                LightFires(part);
                Strip(part);
                if (e.Prefab == "StonePillar")
                    summitPillars.Add(part);
                return;
            }
            case "creature":
            case "level":
                draftLeft++;
                return;
        }

        // For the fallthrough case, the copy keeps the source's name. Its height is the ground
        // height at the entry plus the entry's Above offset. The scale is set only when it differs
        // from one.
        GameObject source = PlantOrSelf(e.Prefab);
        if (source == null)
        {
            missing++;
            Plugin.Log.LogWarning(locationName + ": the summit's draft has " + e.Prefab + ", which doesn't exist");
            return;
        }
        GameObject copy = Object.Instantiate(source, parent, false);
        copy.name = source.name;
        LightFires(copy);
        Strip(copy);
        copy.transform.localPosition = new Vector3(e.X, Height(e.X, e.Z) + e.Above, e.Z);
        copy.transform.localRotation = e.Rot;
        if (e.Scale != Vector3.one)
            copy.transform.localScale = e.Scale;
        built++;
    }

    /// <summary>
    /// Places a copy of the child at path inside a vanilla location. It clones the location once
    /// per name, caches the prefab in sources, rotates and scales the child as it sat in that
    /// prefab, then moves its bounds to the ground at the given point plus y. byTop is passed to
    /// Move. It returns null and counts a miss when either the location or the path is missing.
    /// </summary>
    private static GameObject StaticPart(Dictionary<string, GameObject> sources, string location, string path, Vector2 at, float yaw, float scale, bool byTop, float y)
    {
        if (!sources.TryGetValue(location, out GameObject source))
        {
            source = null;
            if (FindLocation(new[] { location }) != null)
            {
                // Each clone gets a unique name from vanillaCount. After its prefab is taken, the
                // clone's registration is removed.
                CustomLocation clone = ZoneManager.Instance.CreateClonedLocation(locationName + "_Part" + vanillaCount++, location);
                if (clone != null && clone.Prefab != null)
                {
                    source = clone.Prefab;
                    ZoneManager.Instance.DestroyCustomLocation(clone.Name);
                }
            }
            // A failed lookup is cached as null, so later calls for the same location do not clone
            // it again.
            sources[location] = source;
        }

        Transform found = source != null ? source.transform.Find(path) : null;
        if (found == null)
        {
            missing++;
            Plugin.Log.LogWarning(locationName + ": no " + location + "/" + path);
            return null;
        }

        GameObject part = Object.Instantiate(found.gameObject, parent, false);
        part.name = found.name;
        Strip(part);
        // Undoes the location root's rotation to get the child's rotation relative to its
        // location, then applies the requested yaw.
        part.transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * (Quaternion.Inverse(source.transform.rotation) * found.rotation);
        part.transform.localPosition = Vector3.zero;
        // lossyScale carries the scaling of the child's parents in the prefab, so the part keeps
        // its size from the location before it is multiplied by scale.
        part.transform.localScale = found.lossyScale * scale;
        Move(part, LocalBounds(part), new Vector3(at.x, Height(at.x, at.y) + y, at.y), byTop);
        Bounds span = LocalBounds(part);
        built++;
        Plugin.Log.LogInfo(locationName + ": " + location + "/" + path + " placed at " + at.ToString("F1") +
                           ", spans x " + span.min.x.ToString("F1") + ".." + span.max.x.ToString("F1") +
                           " z " + span.min.z.ToString("F1") + ".." + span.max.z.ToString("F1") +
                           " y " + span.min.y.ToString("F1") + ".." + span.max.y.ToString("F1") +
                           " (ground " + Height(at.x, at.y).ToString("F1") + ")");
        return part;
    }
}
