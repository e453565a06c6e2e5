/*
 * Builds Ægir's hall, an undersea location whose pieces sit on a floor object raised HallHeight
 * metres above the Jotunn location container. Later, it places one instance of that location under
 * Kolga's pool. RegisterAegirHall points the shared static build state (root, parent, counters,
 * floorHeight) at that floor, runs the seabed and hall builders in turn, then registers the
 * location with a quantity of zero, so world generation places none of it by itself. AegirTick,
 * polled on the server, does that one placement once the pool exists: it either builds at once or
 * queues the instance for when its zone generates. The seabed is a radial mesh whose heights come
 * from SeabedAt, which flattens a road to the hall pad and sinks past the rim. The remaining
 * helpers add fish, sea-view quads, lights and darkened materials under the same parent.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

internal static partial class IsletBuilder
{
    /// <summary>
    /// Prefab name shared by registration, the template lookup in AegirTick and FindAegirHall,
    /// which matches placed instances on it.
    /// </summary>
    internal const string AegirHallName = "IoV_AegirHall";
    /// <summary>
    /// Local height of the hall floor above the location root. Seabed heights and AegirArrival are
    /// measured from this floor, not from the root.
    /// </summary>
    internal const float HallHeight = 4000f;
    internal const string HallFloorName = "IoV_HallFloor";

    private const float HookLow = 2.7f;
    internal const float SeabedRim = 95f; // the seabed's outer edge
    private const float SeabedFlat = 62f;
    internal const float SurfaceUp = 48f;
    private const float HallPadX = 14f, HallPadZ = 14f;
    /// <summary>
    /// SeabedFar is the radius of the outermost seabed ring, where SeabedAt's drop reaches its full
    /// 40 m.
    /// </summary>
    internal const float SeabedFar = 175f, RingR = 11f, RingWalk = 13.3f;
    internal const int KolgaStone = 8;
    private const float NetA = 4.2f, NetB = 3.3f, NetGrid = 0.175f;
    private const int PalStrand = 0, PalWeed = 1, PalRope = 2, PalFloatDark = 3, PalFloatLit = 4;
    private const float BeatX = 12.8f;
    private const int RouteN = 125;
    private const float RouteHalf = 62f;
    private const float Bay = 2.24f;
    private const int Bays = 9;
    private const float StaveFront = 26f, NaveHalf = 5.6f, AisleOut = 10.08f, AisleHigh = 4.08f;
    private const int OpenFrom = 4, OpenTo = 5;
    private const float FishLong = 1.8f, DaisHalf = 3f, LeafWide = 1.7f, LeafHigh = 3.3f;
    private const float CragAx = 30f, CragAz = 54f, CragCz = -2f, CragRim = 19f;
    private const float ArenaReach = 64f, ArenaLand = 54f;
    internal const float ArenaTop = 21f;
    internal const string ArenaBase = "IoVTest_Base_Arena";
    private const string SummitDraftId = "Arena_Summit";
    internal const float SmallPlateau = 3f;
    private const float Bottom = -30f;
    private const int SmallSegments = 72;
    private const float RingStep = 1f;
    internal const int Variants = 4;
    internal const string Group = "IoV_Islets";
    private const float ReadableUpTo = 2f;
    internal const string HarbourName = "IoV_SeaHarbour";
    private const float PeaceRadius = 40f, NoBuildRadius = 15f;
    internal const string LargePrefix = "IoV_Large_";
    private const float LargeScale = 2.5f;
    private const int StorySpots = 3;
    internal const string ValhallaBase = "IoVTest_Base_Valhalla";
    internal const float SkyHeight = 2000f;
    internal const string SkyFloorName = "IoV_SkyFloor";
    internal const string SkyGroundName = "IoV_ValhallaGround";
    internal const float ValhallaEdge = 82f;
    private const float RockDepth = 150f;
    private const int RockSegments = 240, TopRings = 70, SideRings = 34;
    private const float HallHalfWidth = 8f, HallStart = 4f, HallEnd = 40f;
    private const float PillarHeight = 6f, FloorRise = 0.6f, DuelRadius = 10f;
    internal const string TrophyMark = "IoV_Trophy:";
    private const float GlasirCrown = 10.5f, GlasirTallest = 22f, GlasirStature = 1.2f;
    private const float RuneFace = -1f;
    private const float SmithyHalf = 5f, SmithyPostX = 4.4f, SmithyPostZ = 4f, SmithyPosts = 3.8f;
    internal const float SmithyHalfSize = 5f;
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

    internal static float LongFloor;

    private static Material kelpMaterial;
    private static Vector3 netCentre;
    private static Quaternion netTurn;
    private static Material netMaterial;
    private static Texture2D netPalette;
    private static float backThick;
    private static ParticleSystem steamFrom;
    private static bool steamLooked;
    private static bool arenaBare;
    private static float plateauRadius;
    private static float shoreRadius;
    private static float maxRadius;
    private static float seed;
    private static float stretchX;
    private static float stretchZ;
    private static float cliffDeg;
    private static IsletTier tier;
    private static string locationName;
    /// <summary>
    /// Location container for the current build. Builders add pieces under parent, which
    /// RegisterAegirHall sets to the raised floor rather than to this root.
    /// </summary>
    private static GameObject root;
    private static Transform parent;
    /// <summary>
    /// Both counters are reset before each build and reported in the log line once it finishes.
    /// </summary>
    private static int built;
    private static bool quietProps;
    private static int missing;
    private static Vector2 riseAt;
    private static float riseRadius;
    private static float riseTo;
    private static bool ignoreCuts;
    private static Func<float, float, float> heightOverride;
    private static Func<float, float> shoreOverride;
    private static bool keepSounds;
    private static bool smallWard;
    private static int vanillaCount;
    private static bool draftKeeper;
    private static int draftLeft;
    private static float dungeonShift;
    private static Vector2 hc;
    private static Vector2 hf;
    private static Vector2 hs;
    private static float jettyLand;
    private static bool buildingLarge;
    private static bool onLand;
    private static List<Vector2> memorialPoints;
    private static int meals;
    internal static Vector3 SpiritAltarAt;
    internal static Vector3 SpiritYardAt;
    private static Transform groupAll;
    private static System.Random villageRandom;
    private static FramePose homePose;
    private static float doorAt;
    private static int hallSeat;
    private static int hallSouls;
    private static bool sconceMeasured;
    private static Vector3 sconceLean;
    private static SoulSpot memorialMourner;
    private static Vector2 memorialAt;
    private static Vector2 memorialAside;
    private static int soulCount;
    private static SoulSpot keptMourner;
    private static SoulSpot keptBrother;
    private static Texture2D woodGrain;

    /// <summary>
    /// Spot 42 m toward negative z from the centre, lifted 0.3 m above the seabed there so it
    /// doesn't start inside the ground; in floor-local coordinates.
    /// </summary>
    internal static Vector3 AegirArrival => new Vector3(0f, SeabedAt(0f, -42f) + 0.3f, -42f);

    internal static void RegisterAegirHall()
    {
        locationName = AegirHallName;
        root = ZoneManager.Instance.CreateLocationContainer(AegirHallName);
        var floor = new GameObject(HallFloorName);
        floor.transform.SetParent(root.transform, false);
        // Everything built under this floor is offset by HallHeight, so seabed heights near zero
        // end up 4000 m above the root.
        floor.transform.localPosition = new Vector3(0f, HallHeight, 0f);
        parent = floor.transform;
        built = 0;
        missing = 0;
        // floorHeight is switched for the builders and set back to SkyHeight in the finally block,
        // so a throwing builder still leaves it at SkyHeight rather than HallHeight.
        floorHeight = HallHeight;
        try
        {
            Seabed();
            SeaAbout();
            SeabedThings();
            StaveHall();
            SeaLife();
        }
        finally
        {
            floorHeight = SkyHeight;
        }
        floor.AddComponent<AegirHallHere>();

        var location = root.AddComponent<Location>();
        location.m_applyRandomDamage = false;
        location.m_noBuild = false;
        location.m_exteriorRadius = 20f;

        var config = new LocationConfig
        {
            Biome = Heightmap.Biome.Ocean,
            Quantity = 0,
            SnapToWater = true,
            ClearArea = false,
            RandomRotation = false,
            ExteriorRadius = 20f,
            Group = AegirHallName
        };
        ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
        Plugin.Log.LogInfo($"Registered location {AegirHallName} (Ægir's hall, {HallHeight} m up: {built} pieces, {missing} not found)");
    }

    /// <summary>
    /// Makes a prop through SkyProp and turns it into a swimming creature. It returns null if the
    /// prop can't be made; otherwise it scales it, tidies colliders and animators, optionally
    /// repaints it, and hands every motion parameter to a HallSwimmer component.
    /// </summary>
    static GameObject Swimmer(string name, HafgufaLooks.Palette look, float scale, float rx, float rz,
        float y, float speed, float phase, float round, float bob, float sway, Vector2 centre,
        float clearance = 1.5f, float wiggle = 1.1f, float animSpeed = 1f, bool overFloor = false)
    {
        var fish = SkyProp(name, Vector3.zero, Vector3.zero, false, null);
        if (fish == null) return null;
        // Multiplies the prefab's own scale, so a prop already at 0.5 with scale 2 ends at 1 and
        // keeps its proportions.
        fish.transform.localScale *= scale;

        int layer = LayerMask.NameToLayer("character");
        // Trigger colliders are destroyed; solid ones are moved onto the character layer.
        foreach (var collider in fish.GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) UnityEngine.Object.DestroyImmediate(collider);
            else collider.gameObject.layer = layer;
        }
        // With root motion off, animation clips can't move the transform away from where it is
        // placed.
        foreach (var animator in fish.GetComponentsInChildren<Animator>(true))
            animator.applyRootMotion = false;

        if (look != null)
        {
            // Renamed to the look's name before repainting, so a failed repaint is logged under
            // that name and the fish is kept with its original colours.
            fish.name = look.who;
            try
            {
                HafgufaLooks.Repaint(fish, look);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Ægir's hall: {look.who}'s colours: {e.Message}");
            }
        }

        var swim = fish.AddComponent<HallSwimmer>();
        swim.rx = rx;
        swim.rz = rz;
        swim.y = y;
        swim.speed = speed;
        swim.phase = phase;
        swim.round = round;
        swim.bob = bob;
        swim.sway = sway;
        // The centre is a ground-plane point: its y component is used as z.
        swim.cx = centre.x;
        swim.cz = centre.y;
        swim.clearance = clearance;
        swim.wiggle = wiggle;
        swim.animSpeed = animSpeed;
        swim.overFloor = overFloor;
        return fish;
    }

    /// <summary>
    /// Places a collider-less quad showing a texture, with no shadows, under the current parent. If
    /// the Sprites/Default shader isn't found, the quad keeps its primitive's default material.
    /// </summary>
    static void Backdrop(Vector3 at, Vector3 euler, float width, float height, Texture2D texture)
    {
        var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        quad.name = "IoV_SeaBeyond";
        UnityEngine.Object.DestroyImmediate(quad.GetComponent<Collider>());
        quad.transform.SetParent(parent, false);
        quad.transform.localPosition = at;
        quad.transform.localRotation = Quaternion.Euler(euler);
        quad.transform.localScale = new Vector3(width, height, 1f);

        var renderer = quad.GetComponent<Renderer>();
        var shader = ValhallaClouds.Find("Sprites/Default");
        if (shader != null)
        {
            var material = new Material(shader);
            material.mainTexture = texture;
            // Queue 2600 draws it after opaque geometry (2000) and before the transparent queue
            // (3000).
            material.renderQueue = 2600;
            renderer.sharedMaterial = material;
        }
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }

    /// <summary>
    /// Adds a shadowless point light under the current parent and returns its object.
    /// </summary>
    static GameObject HallLight(Vector3 at, Color colour, float range, float intensity)
    {
        var go = new GameObject("IoV_HallLight");
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        var light = go.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = colour;
        light.range = range;
        light.intensity = intensity;
        light.shadows = LightShadows.None;
        return go;
    }

    /// <summary>
    /// Returns true with the first Ægir's hall instance whose horizontal distance from near is
    /// under 5 m. Otherwise it returns false with at left at zero, including when there is no zone
    /// system.
    /// </summary>
    internal static bool FindAegirHall(Vector3 near, out Vector3 at)
    {
        at = Vector3.zero;
        if (ZoneSystem.instance == null) return false;
        foreach (var instance in ZoneSystem.instance.GetLocationList())
        {
            if (instance.m_location != null && instance.m_location.m_prefabName == AegirHallName
                && Utils.DistanceXZ(instance.m_position, near) < 5f)
            {
                at = instance.m_position;
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Server-only poll that places the hall under Kolga's pool once. It waits until locations are
    /// generated, then checks every 10 s. After a missing registration it waits 600 s, and after a
    /// failed immediate build it waits 120 s.
    /// </summary>
    internal static void AegirTick()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null
            || !ZoneSystem.instance.LocationsGenerated)
            return;
        aegirWait -= Time.deltaTime;
        if (aegirWait > 0f) return;
        aegirWait = 10f;

        // Stops unless Kolga is done and the pool is found. An existing hall within 5 m of the
        // pool also stops it, which is what keeps later ticks from placing a second one.
        if (!Kolga.Done || !Kolga.PoolAt(out var pool) || FindAegirHall(pool, out _)) return;

        var zones = ZoneSystem.instance;
        ZoneSystem.ZoneLocation hall = null;
        foreach (var location in zones.m_locations)
        {
            if (location != null && location.m_prefabName == AegirHallName)
            {
                hall = location;
                break;
            }
        }
        // Needs both the registered template and the reflected registerValhalla method; without
        // either it warns and backs off for ten minutes.
        if (hall == null || registerValhalla == null)
        {
            Plugin.Log.LogWarning("Ægir's hall isn't registered");
            aegirWait = 600f;
            return;
        }

        // Height is the sea's water level, matching the location's SnapToWater setting.
        var at = new Vector3(pool.x, zones.m_waterLevel, pool.z);
        // generatedZonesV is read by reflection; if it is missing or not a set of zones, the zone
        // counts as not yet generated.
        var generated = generatedZonesV != null ? generatedZonesV.GetValue(zones) as HashSet<Vector2s> : null;
        bool now = generated != null && generated.Contains(ZoneSystem.GetZone(at));
        if (now)
        {
            // An already generated zone won't be generated again, so the hall is built at once
            // here instead of being queued.
            if (!BuildLocationNow(hall, 4242, at, Quaternion.identity))
            {
                aegirWait = 120f;
                return;
            }
        }
        else
        {
            // Queues the instance through the reflected method, so it is built when its zone is
            // generated.
            registerValhalla.Invoke(zones, new object[] { hall, at, false });
        }
        Plugin.Log.LogInfo("Rán's price: Ægir's hall placed under the whirlpool at " + at.ToString("F0")
            + (now ? " (built now)" : " (built when its zone is)"));
    }

    /// <summary>
    /// Swaps every material that has a _Color for a copy tinted by shade. Copies are cached in
    /// soaked under the material's instance id plus the shade, so each pair is copied once. A
    /// cached copy that has been destroyed compares as null and is rebuilt.
    /// </summary>
    static void Soaked(GameObject go, Color shade)
    {
        if (go == null) return;
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var material = materials[i];
                if (material == null || !material.HasProperty("_Color")) continue;
                string key = material.GetInstanceID() + ":" + shade;
                if (!soaked.TryGetValue(key, out var wet) || wet == null)
                {
                    wet = new Material(material) { name = material.name + " (soaked)" };
                    // Component-wise tint, alpha included: grey (0.8, 0.8, 0.8, 1) times shade
                    // (0.5, 0.6, 0.7, 1) gives (0.4, 0.48, 0.56, 1).
                    wet.color = material.color * shade;
                    soaked[key] = wet;
                }
                materials[i] = wet;
                changed = true;
            }
            // sharedMaterials returns a copy of the array, so the edits only take effect when it
            // is assigned back.
            if (changed) renderer.sharedMaterials = materials;
        }
    }

    /// <summary>
    /// Perlin noise taken at a fixed offset and stretched from its 0..1 range to roughly -1..1.
    /// </summary>
    static float SNoise(float x, float z) => Mathf.PerlinNoise(x + 4242f, z + 2587.62f) * 2f - 1f;

    /// <summary>
    /// Distance from (x, z) to the segment running from 2 m short of the exit to 14 m short of the
    /// hall site. t is clamped, so points beyond either end measure to that endpoint.
    /// </summary>
    static float FromPath(float x, float z)
    {
        var from = new Vector2(ExitAt.x, ExitAt.y - 2f);
        var to = new Vector2(HallSite.x, HallSite.y - 14f);
        var point = new Vector2(x, z);
        var along = to - from;
        float t = Mathf.Clamp01(Vector2.Dot(point - from, along) / along.sqrMagnitude);
        return (point - (from + along * t)).magnitude;
    }

    /// <summary>
    /// Square distance outside a 14 m half-size pad around the hall site. It is 0 on the edge and
    /// negative inside; for example, 20 m east of the site gives max(6, -14) = 6.
    /// </summary>
    static float FromPad(float x, float z) =>
        Mathf.Max(Mathf.Abs(x - HallSite.x) - 14f, Mathf.Abs(z - HallSite.y) - 14f);

    /// <summary>
    /// Floor-local seabed height. Small noise is flattened along the road and on the pad, ridges
    /// rise into an islet ring between 62 and 95 m out, and past 95 m everything blends toward -40
    /// m by 175 m.
    /// </summary>
    internal static float SeabedAt(float x, float z)
    {
        float rolling = 0.9f * SNoise(x * 0.025f + 3f, z * 0.025f + 7f)
            + 0.35f * SNoise(x * 0.08f + 11f, z * 0.08f + 2f)
            + 0.08f * SNoise(x * 0.5f, z * 0.5f);
        // Road weight is 1 within 2.5 m of the path or anywhere on the pad. It fades to 0 by 6.5 m
        // from the path or 5 m outside the pad, removing the rolling noise there.
        float road = Mathf.Max(1f - Mathf.SmoothStep(0f, 1f, (FromPath(x, z) - 2.5f) / 4f),
            1f - Mathf.SmoothStep(0f, 1f, FromPad(x, z) / 5f));
        float radius = Mathf.Sqrt(x * x + z * z);
        // Mathf.SmoothStep clamps its input, so islet is 0 inside 62 m and 1 from 95 m on, where
        // the ridge reaches 16 m times a factor between about 0.8 and 1.2.
        float islet = Mathf.SmoothStep(0f, 1f, (radius - 62f) / 33f);
        float rim = Mathf.SmoothStep(0f, 1f, (radius - 95f) / 80f);
        float ground = rolling * (1f - road) + islet * 16f
            * (0.8f + 0.4f * SNoise(x * 0.04f + 30f, z * 0.04f + 30f));
        // At 135 m, rim is 0.5, so the height is half the ground value minus 20 m; at 175 m, it is
        // exactly -40.
        return ground * (1f - rim) - rim * 40f;
    }

    /// <summary>
    /// Builds the seabed as 91 rings of 181 vertices each, joins neighbouring rings with two
    /// triangles per cell, and gives the mesh a collider on the static_solid layer.
    /// </summary>
    static void Seabed()
    {
        int bands = 90, columns = 181;
        var points = new List<Vector3>();
        var uvs = new List<Vector2>();
        var colours = new List<Color32>();
        var tris = new List<int>();
        Color32 sand = Heightmap.GetBiomeColor(Heightmap.Biome.Ocean);
        float across = 199.49998f; // the sea floor material's span, in metres
        for (int band = 0; band <= bands; band++)
        {
            // The first 72 bands space rings evenly out to 95 m; the last 18 stretch to 175 m. For
            // example, band 36 sits at 47.5 m and band 81 at 135 m.
            float dist = band <= 72 ? 95f * band / 72f : 95f + 80f * (band - 72) / 18f;
            for (int column = 0; column < columns; column++)
            {
                // Dividing by columns - 1 puts the last column at 2π, on top of the first, which
                // closes the ring seam. Band 0 collapses every column onto the centre.
                float angle = column * Mathf.PI * 2f / (columns - 1);
                float x = Mathf.Cos(angle) * dist, z = Mathf.Sin(angle) * dist;
                points.Add(new Vector3(x, SeabedAt(x, z), z));
                // Planar UVs centred on the origin, so the texture repeats once every 'across'
                // metres.
                uvs.Add(new Vector2(x / across + 0.5f, z / across + 0.5f));
                colours.Add(sand);
            }
        }
        for (int band = 0; band < bands; band++)
        {
            // inner and outer are the first vertex indices of this ring and the next; each cell
            // becomes two triangles.
            int inner = band * columns, outer = (band + 1) * columns;
            for (int column = 0; column < columns - 1; column++)
            {
                tris.Add(inner + column); tris.Add(inner + column + 1); tris.Add(outer + column);
                tris.Add(inner + column + 1); tris.Add(outer + column + 1); tris.Add(outer + column);
            }
        }
        var mesh = new Mesh { name = "IoV_Seabed", indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
        mesh.SetVertices(points);
        mesh.SetUVs(0, uvs);
        mesh.SetColors(colours);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();

        var ground = new GameObject("IoV_Seabed");
        ground.layer = LayerMask.NameToLayer("static_solid");
        ground.transform.SetParent(parent, false);
        ground.AddComponent<MeshFilter>().sharedMesh = mesh;
        ground.AddComponent<MeshRenderer>().sharedMaterial = SeabedMaterial(across);
        ground.AddComponent<MeshCollider>().sharedMesh = mesh;
        Plugin.Debug($"Ægir's hall: the sea floor has {points.Count} points");
    }
}
