// Stand-in for the host game's ZoneSystem: 64 m zones, the world's global keys, the registered locations and where their
// instances lie; places the locations over the world (deterministic with the world seed) and, as the player comes near,
// makes each zone's terrain and spawns the location placed in it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using SoftReferenceableAssets;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode
    {
        Full,
        Client,
        Ghost,
    }

    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
        public Heightmap.BiomeArea m_biomeArea = Heightmap.BiomeArea.Everything;
        public int m_quantity;
        public bool m_prioritized;
        public bool m_centerFirst;
        public bool m_unique;
        public string m_group = "";
        public string m_groupMax = "";
        public float m_minDistanceFromSimilar;
        public bool m_iconAlways;
        public bool m_iconPlaced;
        public bool m_randomRotation = true;
        public bool m_slopeRotation;
        public bool m_snapToWater;
        public bool m_clearArea;
        public float m_minTerrainDelta;
        public float m_maxTerrainDelta = 2f;
        public float m_minAltitude = -1000f;
        public float m_maxAltitude = 1000f;
        public float m_minDistance;
        public float m_maxDistance;
        public float m_exteriorRadius = 10f;
        public float m_interiorRadius = 10f;
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = WorldGenerator.waterLevel;
    // Zones this many steps around the player's are kept made.
    public int m_activeArea = 1;
    public GameObject m_zonePrefab;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, GameObject> m_zones = new Dictionary<Vector2s, GameObject>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public bool m_locationsGenerated;

    public bool LocationsGenerated => m_locationsGenerated;

    public void Awake()
    {
        instance = this;
        if (m_zonePrefab == null)
        {
            // The template each zone's terrain is made from; kept inactive, like a prefab.
            m_zonePrefab = new GameObject("_Zone");
            m_zonePrefab.SetActive(false);
            Heightmap template = m_zonePrefab.AddComponent<Heightmap>();
            template.m_material = new Material(Shader.Find("Custom/Heightmap")) { name = "Terrain" };
        }
        SetupLocations();
    }


    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Where the host loads its list of locations: the game's own (placeholders, see VanillaPrefabs) join m_locations.
    public void SetupLocations()
    {
        foreach (ZoneLocation location in VanillaPrefabs.ZoneLocations)
            if (!m_locations.Contains(location)) m_locations.Add(location);
    }

    // On the server the locations are placed on the first update; then the zones around the player are made.
    public void Update()
    {
        if (ZNet.instance == null || !WorldGenerator.instance) return;
        if (!m_locationsGenerated)
        {
            if (!ZNet.instance.IsServer()) return;
            GenerateLocations();
        }
        Vector2s centre = GetZone(ZNet.instance.GetReferencePosition());
        for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
                CreateZone(new Vector2s(centre.x + dx, centre.y + dy));
    }

    // Makes a zone's terrain; the first time a zone is made, the location placed in it is spawned.
    public void CreateZone(Vector2s zone)
    {
        if (m_zones.ContainsKey(zone)) return;
        GameObject root = Instantiate(m_zonePrefab, GetZonePos(zone), Quaternion.identity);
        root.name = "_Zone " + zone;
        root.SetActive(true);
        m_zones[zone] = root;
        if (m_generatedZones.Contains(zone)) return;
        m_generatedZones.Add(zone);
        if (m_locationInstances.TryGetValue(zone, out LocationInstance location) && !location.m_placed)
            PlaceZoneLocation(zone, location);
    }

    private void PlaceZoneLocation(Vector2s zone, LocationInstance location)
    {
        int seed = WorldGenerator.instance.GetSeed() + zone.x * 4271 + zone.y * 9187;
        var random = new System.Random(seed);
        Quaternion rotation = location.m_location.m_randomRotation
            ? Quaternion.Euler(0f, (float)(random.NextDouble() * 360.0), 0f)
            : Quaternion.identity;
        SpawnLocation(location.m_location, seed, location.m_position, rotation, SpawnMode.Full, new List<GameObject>(), false);
        location.m_placed = true;
        m_locationInstances[zone] = location;
        // Of a unique location only the first copy made stays; the other candidate spots are dropped.
        if (location.m_location.m_unique)
        {
            var others = new List<Vector2s>();
            foreach (KeyValuePair<Vector2s, LocationInstance> pair in m_locationInstances)
                if (!pair.Value.m_placed && pair.Value.m_location == location.m_location) others.Add(pair.Key);
            foreach (Vector2s other in others) m_locationInstances.Remove(other);
        }
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);

    // Global keys are kept in lower case.
    public void SetGlobalKey(string name) => m_globalKeys.Add(name.ToLowerInvariant());

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());

    public void RemoveGlobalKey(string name) => m_globalKeys.Remove(name.ToLowerInvariant());

    public List<string> GetGlobalKeys() => new List<string>(m_globalKeys);

    public List<LocationInstance> GetLocationList() => new List<LocationInstance>(m_locationInstances.Values);

    // The terrain's height at a point: from the zone's heightmap where one is made, else from the world's own ground.
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        Heightmap heightmap = Heightmap.FindHeightmap(p);
        if (heightmap != null && heightmap.GetWorldHeight(p, out height)) return true;
        if (WorldGenerator.instance)
        {
            height = WorldGenerator.instance.GetHeight(p.x, p.z);
            return true;
        }
        height = 0f;
        return false;
    }

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    // The top of the ground or of a solid object over it, whichever is higher.
    public float GetSolidHeight(Vector3 p)
    {
        float height = GetGroundHeight(p);
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        if (Physics.Raycast(new Vector3(p.x, p.y + 2000f, p.z), Vector3.down, out RaycastHit hit, 4000f, mask, QueryTriggerInteraction.Ignore))
            height = Mathf.Max(height, hit.point.y);
        return height;
    }

    // Records a location's spot in its zone (one per zone); `generated` says it has been spawned already.
    public void RegisterLocation(ZoneLocation location, Vector3 pos, bool generated)
    {
        Vector2s zone = GetZone(pos);
        if (m_locationInstances.ContainsKey(zone)) return;
        m_locationInstances[zone] = new LocationInstance { m_location = location, m_position = pos, m_placed = generated };
    }

    // Whether an instance of the same location (or of the same group) lies within the radius.
    // Never inlined, so a Harmony patch on it holds at every call.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveLocationInRange(AssetID assetID, string group, Vector3 p, float radius, bool maxGroup)
    {
        foreach (LocationInstance instance in m_locationInstances.Values)
        {
            ZoneLocation location = instance.m_location;
            if (location == null) continue;
            string theirs = maxGroup ? location.m_groupMax : location.m_group;
            bool same = (location.m_prefab != null && location.m_prefab.m_assetID == assetID) ||
                        (!string.IsNullOrEmpty(group) && group == theirs);
            if (same && Vector3.Distance(instance.m_position, p) < radius) return true;
        }
        return false;
    }

    // Makes a location's objects at a spot; networked parts get their ZDOs as they wake. In ghost mode nothing is networked
    // and the made objects are handed back in spawnedGhostObjects.
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedGhostObjects, bool notUsed)
    {
        GameObject prefab = location.m_prefab != null ? location.m_prefab.Asset : null;
        if (prefab == null) return null;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);
        bool ghost = mode == SpawnMode.Ghost;
        if (ghost) ZNetView.m_forceDisableInit = true;
        GameObject go;
        try
        {
            // The copy is made inactive, its chance objects rolled (RandomSpawn), then woken.
            bool wasActive = prefab.activeSelf;
            if (!prefab.activeInHierarchy) prefab.SetActive(false);
            go = Instantiate(prefab, pos, rot);
            if (wasActive) prefab.SetActive(true);
            foreach (RandomSpawn chance in go.GetComponentsInChildren<RandomSpawn>(true)) chance.Randomize();
            go.SetActive(true);
        }
        finally
        {
            if (ghost) ZNetView.m_forceDisableInit = false;
            UnityEngine.Random.state = state;
        }
        if (ghost && spawnedGhostObjects != null) spawnedGhostObjects.Add(go);
        return go;
    }

    // Places every enabled location over the world: up to m_quantity spots each in zones between its minimum and maximum
    // distance from the centre, of its biome, biome area and altitude, and clear of similar ones (HaveLocationInRange).
    public void GenerateLocations()
    {
        WorldGenerator world = WorldGenerator.instance;
        if (!world) return;
        var ordered = new List<ZoneLocation>();
        foreach (ZoneLocation location in m_locations)
            if (location.m_prioritized) ordered.Add(location);
        foreach (ZoneLocation location in m_locations)
            if (!location.m_prioritized) ordered.Add(location);
        foreach (ZoneLocation location in ordered)
            if (location.m_enable && location.m_quantity > 0) GenerateLocation(world, location);
        m_locationsGenerated = true;
    }

    public void GenerateLocation(WorldGenerator world, ZoneLocation location)
    {
        int have = 0;
        foreach (LocationInstance instance in m_locationInstances.Values)
            if (instance.m_location != null && instance.m_location.m_prefabName == location.m_prefabName) have++;
        var random = new System.Random(world.GetSeed() ^ location.m_prefabName.GetStableHashCode());
        float minDistance = location.m_minDistance;
        float maxDistance = location.m_maxDistance > 0f ? Mathf.Min(location.m_maxDistance, WorldGenerator.worldSize) : WorldGenerator.worldSize;
        if (minDistance > maxDistance) return;
        int attempts = 2000 + location.m_quantity * 500;
        for (int attempt = 0; attempt < attempts && have < location.m_quantity; attempt++)
        {
            // A spot spread evenly over the ring's area.
            double r = System.Math.Sqrt(random.NextDouble() * (maxDistance * maxDistance - minDistance * minDistance) + minDistance * minDistance);
            double angle = random.NextDouble() * System.Math.PI * 2.0;
            Vector2s zone = GetZone(new Vector3((float)(r * System.Math.Cos(angle)), 0f, (float)(r * System.Math.Sin(angle))));
            if (m_locationInstances.ContainsKey(zone)) continue;
            float range = Mathf.Max(0f, c_ZoneSize / 2f - location.m_exteriorRadius);
            Vector3 p = GetZonePos(zone) + new Vector3((float)(random.NextDouble() * 2.0 - 1.0) * range, 0f, (float)(random.NextDouble() * 2.0 - 1.0) * range);
            float distance = new Vector2(p.x, p.z).magnitude;
            if (distance < minDistance || distance > maxDistance) continue;
            if ((world.GetBiome(p) & location.m_biome) == 0) continue;
            if ((GetBiomeArea(world, zone) & location.m_biomeArea) == 0) continue;
            float height = world.GetHeight(p.x, p.z);
            float altitude = height - m_waterLevel;
            if (altitude < location.m_minAltitude || altitude > location.m_maxAltitude) continue;
            float delta = TerrainDelta(world, p, location.m_exteriorRadius);
            if (delta < location.m_minTerrainDelta || delta > location.m_maxTerrainDelta) continue;
            AssetID id = location.m_prefab != null ? location.m_prefab.m_assetID : default;
            if (HaveLocationInRange(id, location.m_group, p, location.m_minDistanceFromSimilar, false)) continue;
            p.y = location.m_snapToWater ? m_waterLevel : height;
            RegisterLocation(location, p, false);
            have++;
        }
    }

    // A zone is a biome's median when its centre and four corners share one biome, else it lies on an edge.
    public static Heightmap.BiomeArea GetBiomeArea(WorldGenerator world, Vector2s zone)
    {
        Vector3 c = GetZonePos(zone);
        float h = c_ZoneSize / 2f;
        Heightmap.Biome biome = world.GetBiome(c);
        if (world.GetBiome(c.x - h, c.z - h) != biome || world.GetBiome(c.x + h, c.z - h) != biome ||
            world.GetBiome(c.x - h, c.z + h) != biome || world.GetBiome(c.x + h, c.z + h) != biome)
            return Heightmap.BiomeArea.Edge;
        return Heightmap.BiomeArea.Median;
    }

    // The spread of ground heights over a circle around the spot.
    public static float TerrainDelta(WorldGenerator world, Vector3 p, float radius)
    {
        float low = float.MaxValue, high = float.MinValue;
        for (int i = 0; i < 9; i++)
        {
            float x = p.x, z = p.z;
            if (i > 0)
            {
                float a = (i - 1) * Mathf.PI / 4f;
                x += Mathf.Cos(a) * radius;
                z += Mathf.Sin(a) * radius;
            }
            float height = world.GetHeight(x, z);
            low = Mathf.Min(low, height);
            high = Mathf.Max(high, height);
        }
        return high - low;
    }
}
