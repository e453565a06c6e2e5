/*
 * Places the mod's missing islets into a world that already exists, on the server, once per world.
 * Tick is called repeatedly and drives this through static flags that are reset whenever no
 * network instance exists. When location generation is done, it first repoints registered islets
 * that are not yet built, through LargeToLand. Once every system has stayed ready for ten seconds,
 * it starts the Run coroutine, unless the world's global key says the pass already ran. Run
 * indexes player-built objects and counts the mod's locations already present, then sorts free
 * open-sea zones into sailed and unsailed. For each short location it registers copies in unsailed
 * zones, or registers and spawns them at once in sailed ones, up to a cap, and finally sets the
 * key.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Worlds that already exist are given the mod's islets the way a new world gets
    /// them: a pass over the open-sea zones, placing whatever is missing, wherever
    /// there is room for it.  Zones nobody has sailed get the islet registered; once
    /// those run out, a limited number are built right away in sailed ocean, away
    /// from buildings and players.
    ///
    /// Done once per world.
    /// </summary>
    internal static class ExistingWorlds
    {
        /// <summary>
        /// Global key set at the end of Run. Tick skips the automatic pass when it is present;
        /// RunNow ignores it.
        /// </summary>
        internal const string DoneKey = "islandsofvalheim_existing_v2";

        /// <summary>
        /// Radius in metres around a sailed-ocean candidate within which any player-built object
        /// rejects it. AnyNear turns it into ceil(100/64) = 2 zones on each side, a 5×5 block of
        /// zones.
        /// </summary>
        private const float BuildingDistance = 100f;
        /// <summary>
        /// Compared as a squared XZ distance against the host's reference position and each peer's
        /// refPos.
        /// </summary>
        private const float PlayerDistance = 250f;
        /// <summary>
        /// Minimum XZ gap between any two of the mod's islets; large islets use 250 instead, in
        /// Suits.
        /// </summary>
        private const float IsletSpacing = 150f;
        /// <summary>
        /// Radius of the eight-point ring that Suits samples around a candidate to make sure open
        /// water surrounds it.
        /// </summary>
        private const float Ring = 35f;
        /// <summary>
        /// Cap on islets built immediately, counted across the whole pass and not per location.
        /// </summary>
        private const int MaxBuiltPerPass = 40;

        /// <summary>
        /// Private game members reached by reflection. If any comes back null, Run logs a warning
        /// and places nothing.
        /// </summary>
        private static readonly MethodInfo registerLocation = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static readonly MethodInfo spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        private static readonly FieldInfo generatedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");
        private static readonly FieldInfo objectsByID = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        /// <summary>
        /// Set once the automatic pass has been attempted in this session, so it is tried only once
        /// until the network instance goes away.
        /// </summary>
        private static bool started;
        private static bool converted;
        /// <summary>
        /// Time.time at which every readiness condition first held together, or -1 while any
        /// condition fails.
        /// </summary>
        private static float readySince = -1f;

        internal static void Tick()
        {
            // No network instance means no world is loaded, so the flags reset and the next world
            // starts fresh.
            if (ZNet.instance == null)
            {
                started = false;
                converted = false;
                readySince = -1f;
                return;
            }

            // Conversion does not depend on the PlaceInExistingWorlds setting; it runs once the
            // server has its locations.
            if (!converted && ZNet.instance.IsServer() && ZoneSystem.instance != null &&
                ZoneSystem.instance.LocationsGenerated)
            {
                converted = true;
                LargeToLand(ZoneSystem.instance);
            }

            if (started || !Plugin.PlaceInExistingWorlds.Value) return;

            ZoneSystem zones = ZoneSystem.instance;
            if (!ZNet.instance.IsServer() || zones == null || ZNetScene.instance == null ||
                ZDOMan.instance == null || WorldGenerator.instance == null || !zones.LocationsGenerated)
            {
                // Any failing condition restarts the wait, so the ten seconds must pass without a
                // break.
                readySince = -1f;
                return;
            }

            if (readySince < 0f) readySince = Time.time;
            // Example: ready first at Time.time 100, the pass starts on the first tick at or after
            // 110.
            if (Time.time - readySince < 10f) return;

            // Set before the key check, so a world that already had its pass is not checked again
            // every frame.
            started = true;

            if (zones.GetGlobalKey(DoneKey))
            {
                Plugin.Debug("Islets in existing worlds: this world already had its pass.");
                return;
            }

            // A null context means results go only to the log, not to a terminal.
            Plugin.Instance.StartCoroutine(Run(null));
        }

        /// <summary>
        /// Islets registered but not yet built are pointed at what replaces them: a small
        /// islet at its templated design, a large one at the least-used land of its tier.
        /// </summary>
        private static void LargeToLand(ZoneSystem zones)
        {
            // Lookup of registered locations by prefab name; if names repeat, the last one wins.
            Dictionary<string, ZoneSystem.ZoneLocation> byPrefab = new Dictionary<string, ZoneSystem.ZoneLocation>();
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
                if (location != null && location.m_prefabName != null)
                    byPrefab[location.m_prefabName] = location;

            // Counts every instance per prefab name, built or not. This is the usage that the
            // least-used choice below compares, and it grows as conversions happen.
            Dictionary<string, int> placed = new Dictionary<string, int>();
            foreach (ZoneSystem.LocationInstance instance in zones.m_locationInstances.Values)
                if (instance.m_location != null && instance.m_location.m_prefabName != null)
                    Add(placed, instance.m_location.m_prefabName);

            int converted = 0;
            int routed = 0;
            // The keys are copied because the loop writes instances back into the same dictionary
            // while walking it.
            foreach (Vector2s zone in new List<Vector2s>(zones.m_locationInstances.Keys))
            {
                ZoneSystem.LocationInstance instance = zones.m_locationInstances[zone];
                // Only instances not yet built are repointed; anything already in the world stays
                // as it is.
                if (instance.m_placed || instance.m_location == null) continue;

                string templated = IsletBuilder.TemplatedName(instance.m_location.m_prefabName);
                if (templated != null)
                {
                    // A design with no registered location leaves the instance unchanged.
                    if (!byPrefab.TryGetValue(templated, out ZoneSystem.ZoneLocation replacement)) continue;
                    instance.m_location = replacement;
                    // The changed instance is stored back under its zone so the dictionary holds
                    // the change.
                    zones.m_locationInstances[zone] = instance;
                    routed++;
                    continue;
                }

                IsletBuilder.LargeKind kind = IsletBuilder.LargeKindOf(instance.m_location.m_prefabName);
                // Only the large islet's own location name is converted; an instance already
                // pointing at a land location is left alone.
                if (kind == null || instance.m_location.m_prefabName != kind.LocationName) continue;

                ZoneSystem.ZoneLocation home = null;
                int least = int.MaxValue;
                foreach (IsletBuilder.LargeKind land in IsletBuilder.LargeKinds)
                {
                    if (land.Tier != kind.Tier) continue;
                    if (!byPrefab.TryGetValue(land.LandName, out ZoneSystem.ZoneLocation place)) continue;
                    placed.TryGetValue(land.LandName, out int count);
                    // Strict less-than, so on a tie the land listed first in LargeKinds keeps the
                    // choice. Example: counts A=2, B=0 give B; after B rises to 2, a tie, A wins.
                    if (count < least)
                    {
                        least = count;
                        home = place;
                    }
                }

                // No land of the same tier is registered, so the instance keeps its original
                // location.
                if (home == null) continue;
                instance.m_location = home;
                zones.m_locationInstances[zone] = instance;
                // The chosen land's count is raised at once, so the following large islets spread
                // across the tier.
                Add(placed, home.m_prefabName);
                converted++;
            }

            if (converted > 0)
                Plugin.Log.LogInfo("Large islets: " + converted +
                    " not yet built will be of the game's own terrain");
            if (routed > 0)
                Plugin.Log.LogInfo("Small islets: " + routed +
                    " not yet built will have the new designs");
        }

        /// <summary>
        /// The name an islet already in the world counts towards: its templated design,
        /// or the land a large islet stands for.
        /// </summary>
        private static string Kind(string prefabName)
        {
            string derived = IsletBuilder.TemplatedName(prefabName);
            if (derived != null) return derived;

            IsletBuilder.LargeKind large = IsletBuilder.LargeKindOf(prefabName);
            // Example: a large islet's location name maps to its land name; a templated name maps
            // to its design; any other name maps to itself.
            return large != null && prefabName == large.LocationName ? large.LandName : prefabName;
        }

        /// <summary>Runs the pass now, whatever the world's memory says; what the terminal asks for.</summary>
        internal static void RunNow(Terminal context)
        {
            // Does not check started or DoneKey, and the pass it starts still sets DoneKey when it
            // finishes.
            Plugin.Instance.StartCoroutine(ExistingWorlds.Run(context));
        }

        private static bool Ours(ZoneSystem.ZoneLocation location)
        {
            // Only enabled locations whose prefab name starts with "IoV_" are treated as the
            // mod's.
            return location != null && location.m_enable && location.m_prefabName != null &&
                location.m_prefabName.StartsWith("IoV_");
        }

        private static bool SideAllows(string prefabName, Vector3 p)
        {
            // The two story islets are fixed to opposite halves of the world by the sign of z.
            if (prefabName == "IoV_Story_Ashes") return p.z <= 0f;
            if (Story.IsHidden(prefabName) || prefabName == "IoV_Story_Graveyard") return p.z > 0f;

            // The first tier that matches by prefix or as its large islet decides; names matching
            // no tier are allowed anywhere.
            foreach (IsletTier tier in IsletTier.All)
                if (prefabName.StartsWith(tier.LocationPrefix) || IsletBuilder.IsLargeOf(prefabName, tier))
                    return tier.Allows(p);
            return true;
        }

        /// <summary>Whether objects of this prefab are something players build: a piece, a ship or a tombstone.</summary>
        private static bool Built(int prefabHash)
        {
            // Results are cached per prefab hash for the session. A hash with no prefab is cached
            // as not built.
            if (isBuilt.TryGetValue(prefabHash, out bool known)) return known;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabHash);
            known = prefab != null && (prefab.GetComponent<Piece>() != null || prefab.GetComponent<Ship>() != null ||
                prefab.GetComponent<TombStone>() != null);
            isBuilt[prefabHash] = known;
            return known;
        }

        private static readonly Dictionary<int, bool> isBuilt = new Dictionary<int, bool>();

        private static Dictionary<Vector2s, List<Vector3>> BuildIndex()
        {
            Dictionary<Vector2s, List<Vector3>> byZone = new Dictionary<Vector2s, List<Vector3>>();
            // If the object table cannot be read, the index is empty and no candidate is rejected
            // for buildings.
            IDictionary objects = objectsByID != null ? objectsByID.GetValue(ZDOMan.instance) as IDictionary : null;
            if (objects == null) return byZone;

            foreach (object o in objects.Values)
            {
                ZDO zdo = o as ZDO;
                if (zdo == null || !Built(zdo.GetPrefab())) continue;
                Vector3 p = zdo.GetPosition();
                Vector2s zone = ZoneSystem.GetZone(p);
                if (!byZone.TryGetValue(zone, out List<Vector3> list)) byZone[zone] = list = new List<Vector3>();
                list.Add(p);
            }
            return byZone;
        }

        private static bool AnyNear(Dictionary<Vector2s, List<Vector3>> index, Vector3 p, float radius)
        {
            Vector2s zone = ZoneSystem.GetZone(p);
            // Zones are 64 m wide, so the span of zones searched covers the radius. The test is on
            // XZ distance and includes the boundary.
            int span = Mathf.CeilToInt(radius / 64f);
            for (int dx = -span; dx <= span; dx++)
                for (int dy = -span; dy <= span; dy++)
                    if (index.TryGetValue(new Vector2s(zone.x + dx, zone.y + dy), out List<Vector3> list))
                        foreach (Vector3 q in list)
                            if (new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude <= radius * radius) return true;
            return false;
        }

        /// <summary>The host's reference position and every peer's refpos.</summary>
        private static bool PlayerNear(Vector3 p)
        {
            // Uses strict less-than, unlike AnyNear.
            List<Vector3> positions = new List<Vector3> { ZNet.instance.GetReferencePosition() };
            foreach (ZNetPeer peer in ZNet.instance.GetPeers()) positions.Add(peer.m_refPos);
            foreach (Vector3 q in positions)
                if (new Vector2(q.x - p.x, q.z - p.z).sqrMagnitude < PlayerDistance * PlayerDistance) return true;
            return false;
        }

        private static IEnumerator Run(Terminal context)
        {
            ZoneSystem zones = ZoneSystem.instance;
            // All three reflected members must exist, and the generated-zone set must be a HashSet
            // of Vector2s.
            if (!(generatedZones?.GetValue(zones) is HashSet<Vector2s> zonesGenerated) ||
                registerLocation == null || spawnLocation == null)
            {
                Plugin.Log.LogWarning("Islets in existing worlds: this version of the game isn't the one the mod " +
                    "knows; nothing placed.");
                yield break;
            }

            Plugin.Log.LogInfo("Islets in existing worlds: looking for missing islets...");

            Dictionary<Vector2s, List<Vector3>> buildings = BuildIndex();
            // Yields after each heavy step so the scan is spread over frames.
            yield return null;

            Dictionary<string, int> alreadyPlaced = new Dictionary<string, int>();
            List<Vector3> ours = new List<Vector3>();
            Dictionary<string, List<Vector3>> byGroup = new Dictionary<string, List<Vector3>>();
            foreach (ZoneSystem.LocationInstance existing in zones.GetLocationList())
            {
                if (!Ours(existing.m_location)) continue;
                // Counted under Kind, so an existing templated or large islet counts towards the
                // design or land location it maps to. These are the names that the missing-count
                // lookup reads.
                Add(alreadyPlaced, Kind(existing.m_location.m_prefabName));
                ours.Add(existing.m_position);
                AddTo(byGroup, existing.m_location.m_group, existing.m_position);
            }

            Spots spots = new Spots();
            // Example: a radius of 10000 gives 157 zones on each side, a grid of 315 by 315 zones.
            int span = Mathf.CeilToInt(WorldSize.Radius / 64f);
            float oceanBeyond = WorldSize.Radius - 200f;
            for (int x = -span; x <= span; x++)
            {
                for (int z = -span; z <= span; z++)
                {
                    Vector2s zone = new Vector2s(x, z);
                    Vector3 center = ZoneSystem.GetZonePos(zone);
                    // Zones whose centre lies within 200 m of the world edge are skipped.
                    if (center.magnitude > oceanBeyond) continue;
                    // A zone that already holds any location instance is never offered.
                    if (zones.m_locationInstances.ContainsKey(zone)) continue;
                    if (WorldGenerator.instance.GetBiome(center) != Heightmap.Biome.Ocean) continue;
                    (zonesGenerated.Contains(zone) ? spots.Explored : spots.Unexplored).Add(zone);
                }
                if (x % 16 == 0) yield return null;
            }
            Plugin.Debug("Islets in existing worlds: " + spots.Unexplored.Count + " open-sea zones nobody has sailed, " +
                spots.Explored.Count + " sailed");

            // Seeded from the world seed, so the same world in the same state gives the same
            // shuffles and offsets.
            System.Random random = new System.Random(WorldGenerator.instance.GetSeed() ^ 7802);
            int placedCount = 0;
            int builtCount = 0;
            int noRoom = 0;
            List<string> report = new List<string>();
            foreach (ZoneSystem.ZoneLocation location in new List<ZoneSystem.ZoneLocation>(zones.m_locations))
            {
                if (!Ours(location) || location.m_quantity <= 0) continue;

                alreadyPlaced.TryGetValue(location.m_prefabName, out int have);
                // A unique location needs one copy if none exists; otherwise missing = quantity −
                // have. Example: quantity 5, have 3 → 2 missing.
                int missing = location.m_unique ? (have > 0 ? 0 : 1) : location.m_quantity - have;
                if (missing <= 0) continue;

                int addedHere = 0;
                int builtHere = 0;
                // Shuffled once per location. The from indexes only move forward, so each zone is
                // tried at most once for this location.
                List<Vector2s> unexploredPool = Candidates(location, spots.Unexplored, random);
                List<Vector2s> exploredPool = null; // the sailed ocean, only if the open sea has run out
                int unexploredFrom = 0;
                int exploredFrom = 0;
                int done = 0;
                while (done < missing)
                {
                    bool found = Next(location, unexploredPool, ref unexploredFrom, ours, byGroup, null, random, out Vector3 spot);
                    bool inExplored = false;
                    // Sailed ocean is used only once the unsailed pool has failed, and only while
                    // fewer than 40 islets have been built in the whole pass.
                    if (!found && builtCount < MaxBuiltPerPass)
                    {
                        // Every ocean zone nobody has sailed has been used up: the islet is
                        // built right away in sailed ocean, away from buildings and players.
                        if (exploredPool == null) exploredPool = Candidates(location, spots.Explored, random);
                        found = Next(location, exploredPool, ref exploredFrom, ours, byGroup, buildings, random, out spot);
                        inExplored = found;
                    }
                    if (!found)
                    {
                        // Every copy still owed, including ones a later pool might have fitted, is
                        // counted as not fitting, and the location is left.
                        noRoom += missing - done;
                        break;
                    }

                    // The islet's anchor sits at water level, whatever the sampled height was.
                    spot.y = zones.m_waterLevel;
                    if (inExplored)
                    {
                        // Registered as already generated and then spawned in full right away,
                        // with one of 16 rotations 22.5° apart. A player is already in that zone's
                        // area, so the game will not generate it again.
                        registerLocation.Invoke(zones, new object[] { location, spot, true });
                        Quaternion rotation = Quaternion.Euler(0f, random.Next(16) * 22.5f, 0f);
                        spawnLocation.Invoke(zones, new object[]
                        {
                            location, random.Next(), spot, rotation, ZoneSystem.SpawnMode.Full,
                            new List<GameObject>(), false
                        });
                        builtCount++;
                        builtHere++;
                        Plugin.Debug("Islets in existing worlds: built " + location.m_prefabName + " at " +
                            spot.ToString("F0") + " in sailed ocean");
                        yield return null;
                    }
                    else
                    {
                        // Registered as not generated; the game builds it when the zone is first
                        // generated.
                        registerLocation.Invoke(zones, new object[] { location, spot, false });
                        placedCount++;
                    }

                    // Added straight away so later spots in this pass keep their spacing from it.
                    ours.Add(spot);
                    AddTo(byGroup, location.m_group, spot);
                    addedHere++;
                    done++;
                }

                if (addedHere > 0)
                    report.Add(location.m_prefabName + " " + addedHere + (builtHere > 0 ? " (" + builtHere + " built now)" : ""));
                yield return null;
            }

            // The key is set even when some islets didn't fit, so the automatic pass does not run
            // again for this world.
            zones.SetGlobalKey(DoneKey);
            string result = report.Count == 0 ? "the world already had every islet; nothing added." :
                "added " + (placedCount + builtCount) + " islets, " + builtCount + " built now in sailed ocean and " +
                placedCount + " where nobody has sailed yet: " + string.Join(", ", report.ToArray()) + ".";
            if (noRoom > 0) result += " " + noRoom + " didn't fit (no open sea left in their ring).";
            Plugin.Log.LogInfo("Islets in existing worlds: " + result);
            if (context != null) context.AddString("Islets in existing worlds: " + result);
        }

        private static void Add(Dictionary<string, int> map, string key)
        {
            map.TryGetValue(key, out int count);
            // A missing key starts at zero, so the first Add stores 1.
            map[key] = count + 1;
        }

        private static void AddTo(Dictionary<string, List<Vector3>> map, string key, Vector3 p)
        {
            // Locations without a group are not tracked for similar-distance checks.
            if (string.IsNullOrEmpty(key)) return;
            if (!map.TryGetValue(key, out List<Vector3> list)) map[key] = list = new List<Vector3>();
            list.Add(p);
        }

        /// <summary>
        /// Free open-sea zones, split by whether the game has generated them yet.
        /// </summary>
        private sealed class Spots
        {
            internal readonly List<Vector2s> Unexplored = new List<Vector2s>();
            internal readonly List<Vector2s> Explored = new List<Vector2s>();
        }

        /// <summary>
        /// The ocean zones where a copy of this location may go: within its distance band,
        /// on the side of the world it belongs to, in random order.
        /// </summary>
        private static List<Vector2s> Candidates(ZoneSystem.ZoneLocation location, List<Vector2s> zones, System.Random random)
        {
            List<Vector2s> pool = new List<Vector2s>();
            foreach (Vector2s zone in zones)
            {
                Vector3 center = ZoneSystem.GetZonePos(zone);
                float distance = new Vector2(center.x, center.z).magnitude;
                // The 32 m margin keeps zones whose centre is just outside the band, since Suits
                // later checks the exact spot. Points sampled within 16 m of the centre may still
                // fall inside the band.
                if (location.m_minDistance > 0f && distance < location.m_minDistance - 32f) continue;
                if (location.m_maxDistance > 0f && distance > location.m_maxDistance + 32f) continue;
                if (SideAllows(location.m_prefabName, center)) pool.Add(zone);
            }
            // Fisher–Yates shuffle: each position swaps with a random index at or below it.
            for (int i = pool.Count - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                Vector2s swap = pool[i];
                pool[i] = pool[j];
                pool[j] = swap;
            }
            return pool;
        }

        private static bool Next(ZoneSystem.ZoneLocation location, List<Vector2s> candidates, ref int from,
            List<Vector3> ours, Dictionary<string, List<Vector3>> byGroup, Dictionary<Vector2s, List<Vector3>> buildings,
            System.Random random, out Vector3 spot)
        {
            spot = Vector3.zero;
            while (from < candidates.Count)
            {
                // Rechecked on every step, because zones taken earlier in this pass have been
                // registered since the pool was built.
                if (!ZoneSystem.instance.m_locationInstances.ContainsKey(candidates[from]))
                {
                    Vector3 center = ZoneSystem.GetZonePos(candidates[from]);
                    // Three random points within ±16 m of the zone centre are tried before the
                    // zone is abandoned.
                    for (int j = 0; j < 3; j++)
                    {
                        Vector3 p = center + new Vector3((float)random.NextDouble() * 32f - 16f, 0f,
                            (float)random.NextDouble() * 32f - 16f);
                        if (!Suits(location, p, ours, byGroup)) continue;
                        // Never a built roof, never a place somebody is standing at right now.
                        if (buildings != null && (AnyNear(buildings, p, BuildingDistance) || PlayerNear(p))) continue;
                        spot = p;
                        // Advances past the zone used, so the next call starts at the following
                        // candidate.
                        from++;
                        return true;
                    }
                }
                from++;
            }
            return false;
        }

        private static bool Suits(ZoneSystem.ZoneLocation location, Vector3 p, List<Vector3> ours, Dictionary<string, List<Vector3>> byGroup)
        {
            WorldGenerator generator = WorldGenerator.instance;
            float seaLevel = ZoneSystem.instance.m_waterLevel;

            float distance = new Vector2(p.x, p.z).magnitude;
            // The exact distance band, without the margin used in Candidates.
            if (location.m_minDistance > 0f && distance < location.m_minDistance ||
                location.m_maxDistance > 0f && distance > location.m_maxDistance)
                return false;
            if (!SideAllows(location.m_prefabName, p)) return false;

            // The spot must be ocean at least 6 m below sea level; each ring point 35 m out must
            // be ocean at least 2 m below.
            if (generator.GetBiome(p) != Heightmap.Biome.Ocean || generator.GetHeight(p.x, p.z) > seaLevel - 6f)
                return false;

            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI / 4f;
                Vector3 q = p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * Ring;
                if (generator.GetBiome(q) != Heightmap.Biome.Ocean || generator.GetHeight(q.x, q.z) > seaLevel - 2f)
                    return false;
            }

            bool large = location.m_prefabName.StartsWith("IoV_Large_");
            // Spacing applies against every islet of the mod, whatever its kind; large islets need
            // 250 m.
            float minspacing = large ? 250f : IsletSpacing;

            foreach (Vector3 q in ours)
            {
                Vector3 apart = q - p; apart.y = 0f;
                if (apart.magnitude < minspacing) return false;
            }

            // Copies of the same group keep their distance from each other.
            if (!string.IsNullOrEmpty(location.m_group) && location.m_minDistanceFromSimilar > 0f &&
                byGroup.TryGetValue(location.m_group, out List<Vector3> similar))
                foreach (Vector3 q in similar)
                {
                    Vector3 apart = q - p; apart.y = 0f;
                    if (apart.magnitude < location.m_minDistanceFromSimilar) return false;
                }

            // No location of the world in this zone, and none in its eight neighbours
            // closer than its radius and a margin.
            Vector2s zone = ZoneSystem.GetZone(p);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    if (ZoneSystem.instance.m_locationInstances.TryGetValue(new Vector2s(zone.x + x, zone.y + y), out ZoneSystem.LocationInstance near) && near.m_location != null)
                    {
                        // Any location in the spot's own zone rules it out. A neighbour rules it
                        // out only when closer than its larger radius plus 40 m. Example: exterior
                        // 20, interior 10 → 60 m.
                        if (x == 0 && y == 0) return false;
                        float need = Mathf.Max(near.m_location.m_exteriorRadius, near.m_location.m_interiorRadius) + 40f;
                        Vector3 apart = near.m_position - p; apart.y = 0f;
                        if (apart.sqrMagnitude < need * need) return false;
                    }

            return true;
        }
    }
}
