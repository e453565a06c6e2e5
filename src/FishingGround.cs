/*
 * Refills a fishing ground with fish. Awake finds the ground's tier from its prefab name and
 * schedules Tick every 10 seconds and Hint every 15, each with a random first delay. Tick runs
 * only for the ZDO's owner while a player is in range. It samples water spots once, counts the
 * tagged fish within Radius, and spawns enough to make up the shortfall over the time stored under
 * LastFishKey. Each spawned fish carries GroundKey = tier index + 1, which lets Nearby and pickup
 * code tell it from wild fish. Hint runs on every client and shows only a local ripple.
 */
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    // A fishing ground off an isle's shore. Its owner puts fish back in the water around it while a
    // player is in range, and a ripple now and then shows where one swims.
    internal class FishingGround : MonoBehaviour
    {
        private ZNetView nview;
        /// <summary>
        /// Null until the first Tick with a player in range. An empty result is kept, so that
        /// ground never spawns fish.
        /// </summary>
        private List<Vector3> water;

        // The ripple shown over a fish, found once.
        private static GameObject ripple;

        /// <summary>
        /// Stays -1 when the prefab name matches no tier, which makes Tier null and turns Tick off.
        /// </summary>
        private int tierIndex = -1;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            if (nview == null || nview.GetZDO() == null)
            {
                // No repeating invokes are started, so a ground without a ZDO stays idle.
                return;
            }

            tierIndex = IsletFishing.TierIndex(Utils.GetPrefabName(gameObject));

            Plugin.Debug($"Fishing ground {(Tier != null ? Tier.Name : "?")} loaded at {transform.position:F0}");

            InvokeRepeating(nameof(Tick), Random.Range(2f, 6f), 10f);
            InvokeRepeating(nameof(Hint), Random.Range(8f, 15f), 15f);
        }

        private IsletTier Tier => tierIndex < 0 ? null : IsletTier.All[tierIndex];

        // Fish back, one for each RespawnSeconds of world time since the last were put back, up to the
        // ground's full stock.
        private void Tick()
        {
            if (Tier == null || nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            if (!Player.IsPlayerInRange(transform.position, IsletFishing.ActiveRange))
            {
                return;
            }

            if (water == null)
            {
                water = WaterSpots();
            }

            if (water.Count == 0 || Tier.Fishes.Count == 0)
            {
                return;
            }

            ZDO zdo = nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;

            // Counts tagged fish from any ground within Radius. With MaxFish 6 and 2 nearby,
            // missing is 4.
            int missing = IsletFishing.MaxFish - Nearby().Count;
            if (missing <= 0)
            {
                // A full ground resets its clock, so the time it spends full does not count toward
                // later refills.
                zdo.Set(IsletFishing.LastFishKey, now);
                return;
            }

            // A ground with no clock yet fills itself up at once.
            long last = zdo.GetLong(IsletFishing.LastFishKey, 0L);
            // World ticks are 100 ns, so seconds are scaled by 1e7. With RespawnSeconds 180 and
            // 400 s elapsed, due = 4e9 / 1.8e9 = 2.
            int due = last == 0L ? IsletFishing.MaxFish : (int)((now - last) / (long)(IsletFishing.RespawnSeconds * 1e7f));
            int back = Mathf.Min(missing, due);
            if (back <= 0)
            {
                // The clock is not reset here, so a partial interval keeps adding up until a fish
                // is due.
                return;
            }

            for (int i = 0; i < back; i++)
            {
                SpawnFish();
            }

            // Resets to now and drops the leftover: 400 s yields 2 fish, and the spare 40 s is
            // lost.
            zdo.Set(IsletFishing.LastFishKey, now);

            Plugin.Debug($"Fishing ground {Tier.Name} at {transform.position:F0}: {back} fish put back, {missing - back} still missing");
        }

        // A fish of a random level within the tier's range, low levels the likelier.
        private void SpawnFish()
        {
            string prefab = PickSpecies();
            GameObject prefab_go = prefab != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (prefab_go == null)
            {
                return;
            }

            Vector3 position = water[Random.Range(0, water.Count)];
            GameObject fish = Instantiate(prefab_go, position, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));

            int levels = Tier.FishMaxLevel - Tier.FishMinLevel + 1;
            // The product of two uniform rolls favours low values. With levels 1 to 3 and a
            // product of 0.5, (int)1.5 = 1 gives level 2. A product of exactly 1 would give 3, and
            // Min clamps it to 2 (level 3).
            int level = Tier.FishMinLevel + Mathf.Min(levels - 1, (int)(Random.value * Random.value * levels));
            ItemDrop drop = fish.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.SetQuality(level);
            }

            ZNetView nview = fish.GetComponent<ZNetView>();
            if (nview != null && nview.GetZDO() != null)
            {
                // The +1 keeps 0, the default for a missing key, meaning "not from a ground".
                nview.GetZDO().Set(IsletFishing.GroundKey, tierIndex + 1);
            }
        }

        // A species to put back, picked by the tier's weights.
        private string PickSpecies()
        {
            float total = 0f;
            foreach (FishKind kind in Tier.Fishes)
            {
                total += kind.Weight;
            }

            // With weights 3 and 1 and a roll of 3.5, subtracting gives 0.5 and then -0.5, so the
            // second kind is picked.
            float roll = Random.Range(0f, total);
            foreach (FishKind kind in Tier.Fishes)
            {
                roll -= kind.Weight;
                if (roll <= 0f)
                {
                    return kind.Prefab;
                }
            }

            // Reached only if float rounding leaves the roll above zero after every weight.
            return Tier.Fishes[0].Prefab;
        }

        private List<Fish> Nearby()
        {
            // The fish put back by any ground, within this ground's radius.
            List<Fish> near = new List<Fish>();
            // Scans every Fish in the scene on each call, whether from Tick or Hint.
            foreach (Fish fish in FindObjectsByType<Fish>(FindObjectsSortMode.None))
            {
                if (Utils.DistanceXZ(fish.transform.position, transform.position) > IsletFishing.Radius)
                {
                    continue;
                }
                ZNetView nview = fish.GetComponent<ZNetView>();
                if (nview != null && nview.IsValid() && nview.GetZDO().GetInt(IsletFishing.GroundKey, 0) > 0)
                {
                    near.Add(fish);
                }
            }
            return near;
        }

        // Spots in open water around the ground, between two and eight metres deep.
        private List<Vector3> WaterSpots()
        {
            List<Vector3> found = new List<Vector3>();
            float water_level = ZoneSystem.instance.m_waterLevel;
            // The ray hits the terrain and solid objects, and it passes through water.
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain");

            // 36 directions, 10° apart, each walked outward from 14 m to 50 m in 1.5 m steps, with
            // at most two spots taken per direction.
            for (int i = 0; i < 36; i++)
            {
                float angle = i * 10f * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                int taken = 0;
                for (float dist = 14f; dist < 50f && taken < 2; dist += 1.5f)
                {
                    Vector3 at = transform.position + dir * dist;
                    at.y = water_level + 30f;
                    if (!Physics.Raycast(at, Vector3.down, out RaycastHit hit, 120f, mask))
                    {
                        // Nothing under this point, so this direction is given up.
                        break;
                    }

                    float depth = water_level - hit.point.y;
                    if (depth < 2f)
                    {
                        // Too shallow here, so the walk keeps going outward.
                        continue;
                    }

                    if (depth > 8f)
                    {
                        // Deeper than 8 m ends this direction, so spots stay in the shelf near the
                        // shore.
                        break;
                    }

                    // Sets the fish 40% of the depth below the surface, at most 1.5 m: 3 m of
                    // depth gives 1.2 m, and 5 m gives 1.5 m.
                    found.Add(new Vector3(hit.point.x, water_level - Mathf.Min(1.5f, depth * 0.4f), hit.point.z));
                    taken++;
                    // Together with the loop's own 1.5 m step, two spots in one direction are at
                    // least 4.5 m apart.
                    dist += 3f;
                }
            }

            Plugin.Debug($"Fishing ground at {transform.position:F0}: {found.Count} spots in the water");
            return found;
        }

        // A ripple on the surface over one of the fish nearby, for a player in range.
        private void Hint()
        {
            Player player = Player.m_localPlayer;
            // Checks the local player, so every client that has this ground loaded can show its
            // own ripples.
            if (player == null || Utils.DistanceXZ(player.transform.position, transform.position) > IsletFishing.ActiveRange)
            {
                return;
            }

            if (ripple == null)
            {
                ripple = ZNetScene.instance.GetPrefab("vfx_water_surface_fish");
            }

            // A prefab with a ZNetView is skipped, so the ripple stays a local object that Destroy
            // removes after 6 seconds.
            if (ripple == null || ripple.GetComponent<ZNetView>() != null)
            {
                return;
            }

            List<Fish> near = Nearby();
            if (near.Count == 0)
            {
                return;
            }

            Vector3 at = near[Random.Range(0, near.Count)].transform.position;
            at.y = ZoneSystem.instance.m_waterLevel;
            Destroy(Instantiate(ripple, at, Quaternion.identity), 6f);
        }
    }
}
