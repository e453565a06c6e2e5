using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    // A large islet keeps its garrison: on the first visit its guardian, guards, chest and animals
    // come out, and the animals that were killed come back once their respawn time is up.
    internal class LargeIslet : MonoBehaviour
    {
        /// <summary>
        /// Players must be within this distance of the islet for it to spawn or respawn anything;
        /// creatures are counted within the smaller CountRange of the centre.
        /// </summary>
        const float ActiveRange = 110f;
        const float CountRange = 90f;
        /// <summary>
        /// Four minutes between comebacks of one animal kind, compared in ZNet time ticks.
        /// </summary>
        const float RespawnSeconds = 240f;
        /// <summary>
        /// Stored on the islet's ZDO, so the first-visit spawn happens once per islet even after
        /// reloads or an owner change.
        /// </summary>
        const string FirstKey = "IoV_LargeFirst";
        ZNetView nview;
        IsletBuilder.LargeKind kind;
        // the keeper of a land pair sits at its own offset from the islet's centre
        bool land;

        void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Without a ZDO the islet cannot remember its first visit or respawn times, so it
            // stays idle.
            if (nview == null || nview.GetZDO() == null) return;
            string name = Utils.GetPrefabName(gameObject);
            kind = IsletBuilder.LargeKindOf(name);
            if (kind == null) return;
            land = name == kind.LandKeeperName;
            // The random first delay spreads the ticks of islets loaded together.
            InvokeRepeating("Tick", Random.Range(3f, 6f), 5f);
        }

        /// <summary>
        /// The keeper stands off the centre, so the centre is its position minus its rotated
        /// offset, raised by the islet's height.
        /// </summary>
        Vector3 Centre { get { return transform.position - transform.rotation * (land ? kind.LandKeeperOffset : kind.KeeperOffset) + Vector3.up * kind.Height; } }

        int Band
        {
            get
            {
                // The band splits the tier's distance range from the world centre into thirds:
                // with a scaled range of 3000 to 6000 and the islet at 5000, t is 0.67 and the
                // band is 2.
                float near = kind.Tier.MinDistance * WorldSize.Scale;
                float far = kind.Tier.MaxDistance * WorldSize.Scale;
                float d = new Vector2(transform.position.x, transform.position.z).magnitude;
                // A range of zero width always counts as the inner band, which also avoids a
                // division by zero.
                float t = far > near ? Mathf.Clamp01((d - near) / (far - near)) : 0f;
                return t < 1f / 3f ? 0 : t < 2f / 3f ? 1 : 2;
            }
        }

        // a level rolled by where the islet lies in its own range, and better for a guardian
        // than for a guard
        static int Level(int band, bool guardian)
        {
            float r = Random.value;
            // A guardian is never below level 2, and always level 3 in the outer band.
            if (guardian) return band == 0 ? 2 : band == 1 ? (r < 0.35f ? 3 : 2) : 3;
            // A guard in the outer band is level 3 one time in four, level 2 four times in ten,
            // otherwise level 1.
            return band == 0 ? 1 : band == 1 ? (r < 0.4f ? 2 : 1) : r < 0.25f ? 3 : r < 0.65f ? 2 : 1;
        }

        void Tick()
        {
            // Only the owner of the ZDO spawns, so peers never spawn the same creatures twice.
            if (kind == null || !nview.IsValid() || !nview.IsOwner() || ZNetScene.instance == null) return;
            if (!Player.IsPlayerInRange(transform.position, ActiveRange)) return;
            ZDO zdo = nview.GetZDO();
            if (!zdo.GetBool(FirstKey, false))
            {
                // The flag is set before the spawns, so a failing spawn never repeats the first
                // visit.
                zdo.Set(FirstKey, true);
                First();
            }
            foreach (IsletBuilder.Life life in kind.Life) Keep(life, zdo);
        }

        // the first visit: the guardian and the guards, the hidden chest, and the animals
        void First()
        {
            int band = Band;
            Vector3 p;

            string boss = null;
            // The first guardian whose prefab exists is taken, so later names only stand in for
            // missing ones.
            foreach (string b in kind.Guardian)
                if (boss == null && ZNetScene.instance.GetPrefab(b) != null) boss = b;
            if (boss != null && Point(IsletBuilder.Where.Plateau, out p)) Spawn(boss, p, Level(band, true));

            string[] guards = kind.Tier.Guards;
            // Peaceful islets get no guards; tiers of band 3 and above get two, the rest four.
            int count = kind.Peaceful ? 0 : (kind.Tier.Band >= 3 ? 2 : 4);
            for (int i = 0; i < count; i++)
                if (Point(IsletBuilder.Where.Plateau, out p)) Spawn(guards[i % guards.Length], p, Level(band, false));

            GameObject chest = ZNetScene.instance.GetPrefab(kind.ChestName(band));
            // The chest sits at a fixed offset turned with the islet, sunk 0.35 below the ground
            // so it stays hidden.
            Vector3 cp = transform.position + transform.rotation * new Vector3(1.8f, 0.2f, 1.2f);
            if (chest != null) Instantiate(chest, Ground(cp) - Vector3.up * 0.35f, transform.rotation);
            Plugin.Debug("Large " + kind.Tier.Name + " islet at " + transform.position.ToString("F0") + ": band " + band + ", guardian " + boss + " and guards out, chest " + (chest != null));

            foreach (IsletBuilder.Life life in kind.Life)
                for (int i = 0; i < life.Cap; i++)
                    if (Point(life.Where, out p)) Spawn(life.Prefab, p, Level(band, false));
        }

        /// The animals of the islet: killed ones come back after their respawn time, one per tick,
        /// until the number is held again.
        void Keep(IsletBuilder.Life life, ZDO zdo)
        {
            // Only living creatures of this prefab near the centre count; tamed or wandering ones
            // of the same kind count too.
            int count = 0;
            foreach (Character c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && Utils.GetPrefabName(c.gameObject) == life.Prefab && Vector3.Distance(c.transform.position, Centre) < CountRange)
                    count++;
            string key = "IoV_LargeLast_" + life.Prefab;
            long now = ZNet.instance.GetTime().Ticks;
            // While the number is full the clock keeps being reset, so a killed animal waits the
            // whole respawn time from the moment the count first drops.
            if (count >= life.Cap)
            {
                zdo.Set(key, now);
                return;
            }
            long last = zdo.GetLong(key, 0L);
            // A zero time means this kind was never timed, so it comes back at once.
            if (last != 0L && (now - last) < (long)(RespawnSeconds * System.TimeSpan.TicksPerSecond)) return;
            // The clock is only set after a point is found, so a failed search is tried again on
            // the next tick.
            if (!Point(life.Where, out Vector3 p)) return;
            zdo.Set(key, now);
            Spawn(life.Prefab, p, Level(Band, false));
            Plugin.Debug("Large " + kind.Tier.Name + " islet: a " + life.Prefab + " comes back (" + (count + 1) + "/" + life.Cap + ")");
        }

        static void Spawn(string prefabName, Vector3 at, int level)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return;
            GameObject go = Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            Character c = go.GetComponent<Character>();
            if (c != null && level > 1) c.SetLevel(level);
        }

        /// A point where the islet can put this creature: on its plateau, out by its slope, just
        /// off a beach, or in the water next to it.
        bool Point(IsletBuilder.Where where, out Vector3 p)
        {
            float w = ZoneSystem.instance.m_waterLevel;
            Vector3 c = Centre;
            // Twelve tries; if none fits, nothing is spawned this time.
            for (int i = 0; i < 12; i++)
            {
                float r;
                switch (where)
                {
                    // Slope radii lie between the plateau edge plus 2 and the shore minus 4, so
                    // the islet's plateau must be smaller than its shore by more than 6.
                    case IsletBuilder.Where.Slope: r = Random.Range(kind.Plateau + 2f, kind.Shore - 4f); break;
                    case IsletBuilder.Where.Shore: r = Random.Range(kind.Shore - 5f, kind.Shore); break;
                    case IsletBuilder.Where.Water: r = Random.Range(kind.Shore + 4f, kind.Shore + 12f); break;
                    default: r = Random.Range(4f, kind.Plateau * 0.85f); break;
                }
                float a = Random.Range(0f, 6.2831853f);
                Vector3 q = c + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                // Water creatures are put half a unit under the surface, with no ground check.
                if (where == IsletBuilder.Where.Water) q.y = w - 0.5f;
                else
                {
                    q = Ground(q);
                    // Spots at or under the water line do not count for land creatures.
                    if (q.y < w + 0.3f) continue;
                    if (where == IsletBuilder.Where.Air) q.y += 8f;
                }
                // No creature is put inside a player's base area.
                if (EffectArea.IsPointInsideArea(q, EffectArea.Type.PlayerBase, 0f) == null) { p = q; return true; }
            }
            p = Vector3.zero;
            return false;
        }

        /// The top of the islet's own ground or of the terrain at a spot, or a point under the
        /// water where there is neither.
        static Vector3 Ground(Vector3 q)
        {
            int mask = LayerMask.GetMask("static_solid", "terrain");
            // Rays start 60 above the water and reach 90 down, so ground lower than 30 under the
            // water is never found.
            Vector3 q2 = new Vector3(q.x, ZoneSystem.instance.m_waterLevel + 60f, q.z);
            bool hit = false;
            Vector3 top = Vector3.zero;
            foreach (RaycastHit h in Physics.RaycastAll(q2, Vector3.down, CountRange, mask, QueryTriggerInteraction.Ignore))
                if (h.collider != null && (h.collider.name == "IoV_Ground" || h.collider.GetComponentInParent<Heightmap>() != null) && (!hit || h.point.y > top.y))
                {
                    hit = true;
                    top = h.point;
                }
            if (hit) return top + Vector3.up * 0.3f;
            // Five under the water is low enough for the land checks in Point to reject it.
            return new Vector3(q.x, ZoneSystem.instance.m_waterLevel - 5f, q.z);
        }
    }

    // A static physics object standing on an islet's own ground checks for solids when it checks
    // its fall, so it rests on the islet. Each object is looked at once, as soon as anything was
    // found under it.
    [HarmonyPatch(typeof(StaticPhysics), "CheckFall")]
    internal static class IsletPhysics
    {
        static int mask;
        static readonly HashSet<int> seen = new HashSet<int>();

        static void Prefix(StaticPhysics __instance)
        {
            // Objects that already check solids, or were looked at once, are not cast again on
            // later fall checks.
            if (__instance.m_checkSolids || seen.Contains(__instance.GetInstanceID())) return;
            if (mask == 0) mask = LayerMask.GetMask("static_solid", "terrain");
            bool found = false;
            foreach (RaycastHit h in Physics.RaycastAll(__instance.transform.position + Vector3.up * 0.5f, Vector3.down, 40f, mask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null) continue;
                found = true;
                if (h.collider.name == "IoV_Ground")
                {
                    __instance.m_checkSolids = true;
                    break;
                }
            }
            // An object with nothing under it yet is looked at again, so ground that loads later
            // is still found.
            if (found) seen.Add(__instance.GetInstanceID());
        }
    }

    // Keeps the islets apart from each other, and the kinds that belong to one half of the world
    // in that half.
    [HarmonyPatch(typeof(ZoneSystem), "HaveLocationInRange")]
    internal static class IsletPlacement
    {
        const float Apart = 130f;
        const float ApartLarge = 230f;
        static ZoneSystem mappedFor;
        static readonly Dictionary<SoftReferenceableAssets.AssetID, IsletTier> sided = new Dictionary<SoftReferenceableAssets.AssetID, IsletTier>();

        static void Postfix(ZoneSystem __instance, SoftReferenceableAssets.AssetID assetID, string group, Vector3 p, bool maxGroup, ref bool __result)
        {
            // Only a placement the game still allows is looked at further; a rejection is never
            // turned into an allowance.
            if (__result || maxGroup || group == null || !group.StartsWith("IoV_")) return;
            // the Ashlands piece belongs to the south half of the world only
            if (group == "IoV_Story_Ashes" && p.z > 0f) { __result = true; return; }
            // the hidden story islets belong to the north half only
            if (Story.IsHidden(group) && p.z <= 0f) { __result = true; return; }
            // the graveyard belongs to the north half only
            if (group == "IoV_Story_Graveyard" && p.z <= 0f) { __result = true; return; }
            if (group == "IoV_Islets" || group == "IoV_Large")
            {
                // a tier that keeps to one half of the world keeps its islets there
                if (mappedFor != __instance) Map(__instance);
                IsletTier tier;
                // Only tiers kept to one half are in the table; other tiers pass.
                if (sided.TryGetValue(assetID, out tier) && !tier.Allows(p)) { __result = true; return; }
            }
            if (NearOurs(__instance, p, group == "IoV_Large")) __result = true;
        }

        // an islet keeps its distance from the islets already placed in the zones around it, and
        // a wider one when either of them is large
        static bool NearOurs(ZoneSystem zones, Vector3 p, bool large)
        {
            Vector2s zone = ZoneSystem.GetZone(p);
            // Nine by nine zones around the spot are searched, which must cover the wider 230
            // distance.
            for (int dx = -4; dx <= 4; dx++)
                for (int dz = -4; dz <= 4; dz++)
                    if (zones.m_locationInstances.TryGetValue(new Vector2s(zone.x + dx, zone.y + dz), out ZoneSystem.LocationInstance li) && li.m_location != null)
                    {
                        string n = li.m_location.m_prefabName;
                        if (n == null || !n.StartsWith("IoV_")) continue;
                        // If either islet is large the wider distance applies.
                        float apart = large || n.StartsWith("IoV_Large_") ? ApartLarge : Apart;
                        if (new Vector2(li.m_position.x - p.x, li.m_position.z - p.z).sqrMagnitude < apart * apart) return true;
                    }
            return false;
        }

        static void Map(ZoneSystem zones)
        {
            mappedFor = zones;
            sided.Clear();
            foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
            {
                if (location == null || location.m_prefabName == null) continue;
                // the small and large islets of each tier that keeps to one half of the world
                foreach (IsletTier tier in IsletTier.All)
                {
                    if (tier.Side == IsletSide.Anywhere) continue;
                    // Keyed by asset, since the placement call gives the asset and not the name.
                    if (location.m_prefabName.StartsWith(tier.LocationPrefix) || IsletBuilder.IsLargeOf(location.m_prefabName, tier)) sided[location.m_prefab.m_assetID] = tier;
                }
            }
            Plugin.Debug("Islet kinds that keep to one half of the world: " + sided.Count + " locations");
        }
    }
}
