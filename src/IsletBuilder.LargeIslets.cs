/*
 * Builds the large islets and registers them as Valheim locations through Jotunn's ZoneManager.
 * RegisterLargePrefabs adds the invisible persistent keeper prefabs and chests that SetKeeper
 * later places by name. RegisterLargeIslets then runs BuildLarge for each kind, once as a terrain
 * version and, for Design 1, also as a pool version. The helpers build through shared static
 * state: root, parent, tier, the radii, PlateauHeight, segments, cuts and the built and missing
 * counters. BuildLarge sets this state and restores the small-islet defaults afterwards, so small
 * islets built later are not affected.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Instantiates the Karve unparented from the zone system, furls it by hiding its sail
        /// object and every child whose name contains "sail" in any case, and silences its audio.
        /// Each part's position is zeroed before its bounds are measured, so Move works from bounds
        /// around the local origin.
        /// </summary>
        private static void MooredKarve(Vector2 at, float yaw)
        {
            var prefab = Find(new[] { "Karve" });
            // If no Karve prefab is found, nothing is placed and built is not counted.
            if (prefab == null) return;
            var boat = UnityEngine.Object.Instantiate(prefab, parent, false);
            boat.name = prefab.name;
            boat.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            boat.transform.localPosition = Vector3.zero;
            var ship = boat.GetComponent<Ship>();
            if (ship != null && ship.m_sailObject != null) ship.m_sailObject.SetActive(false);
            foreach (var t in boat.GetComponentsInChildren<Transform>(true))
            {
                if (t == boat.transform) continue;
                if (t.name.ToLowerInvariant().Contains("sail"))
                {
                    // the mast and yard stay: only the sailcloth parts are hidden
                    Plugin.Debug("Karve part furled: " + t.name);
                    t.gameObject.SetActive(false);
                }
            }
            foreach (var ps in boat.GetComponentsInChildren<ParticleSystem>(true))
            {
                // Particle systems that also carry a MeshFilter are kept; all the others are
                // hidden.
                if (ps.GetComponent<MeshFilter>() == null) ps.gameObject.SetActive(false);
            }
            foreach (var audio in boat.GetComponentsInChildren<AudioSource>(true)) audio.enabled = false;
            Strip(boat);
            built++;
            var bounds = LocalBounds(boat);
            Plugin.Debug("Karve mesh bounds " + bounds.size.ToString("F1") + " min y " + bounds.min.y.ToString("F2")
                + ", solid bounds min y " + SolidBounds(boat).min.y.ToString("F2"));
            // The target height of -1.4 is in the location's local space, with the islet's own x
            // and z from at.
            Move(boat, bounds, new Vector3(at.x, -1.4f, at.y), false);
        }

        /// <summary>
        /// Places a lit prop on the ground. GroundMin samples a radius of 0.4 times the larger
        /// horizontal extent, and the prop is then lowered by sink times its height. With bounds of
        /// 2 x 1.5 x 3 and a sink of 0.1, the radius is 1.2 and the target is 0.15 below that
        /// ground.
        /// </summary>
        private static GameObject LitProp(string[] candidates, Vector2 at, float rotY, float sink)
        {
            var prefab = Lit(candidates, rotY);
            if (prefab == null) return null;
            var bounds = LocalBounds(prefab);
            var y = GroundMin(at.x, at.y, 0.4f * Mathf.Max(bounds.size.x, bounds.size.z)) - sink * bounds.size.y;
            Move(prefab, bounds, new Vector3(at.x, y, at.y), false);
            return prefab;
        }

        /// <summary>
        /// Same as LitProp, but the caller gives the full position and the ground is not sampled.
        /// </summary>
        private static GameObject LitAt(string[] candidates, Vector3 pos, float rotY)
        {
            var prefab = Lit(candidates, rotY);
            if (prefab == null) return null;
            Move(prefab, LocalBounds(prefab), pos, false);
            return prefab;
        }

        /// <summary>
        /// Instantiates the candidate found under the current parent. It switches on both the
        /// normal and high enabled objects of every Fireplace, including inactive children, so the
        /// flames show without any fuel state, and it counts the part. It returns null when nothing
        /// matches.
        /// </summary>
        private static GameObject Lit(string[] candidates, float rotY)
        {
            var prefab = Find(candidates);
            if (prefab == null) return null;
            var lit = UnityEngine.Object.Instantiate(prefab, parent, false);
            lit.name = prefab.name;
            lit.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
            lit.transform.localPosition = Vector3.zero;
            foreach (var fire in lit.GetComponentsInChildren<Fireplace>(true))
            {
                foreach (var enabled in new[] { fire.m_enabledObject, fire.m_enabledObjectHigh })
                {
                    if (enabled != null) enabled.SetActive(true);
                }
            }
            Strip(lit);
            built++;
            return lit;
        }

        /// <summary>
        /// Adds a warm point light as a child at the given height. Its range of 30 and intensity of
        /// 2.5 are fixed.
        /// </summary>
        private static void Glow(Transform on, float height)
        {
            var glow = new GameObject("IoV_HarbourGlow");
            glow.transform.SetParent(on, false);
            glow.transform.localPosition = new Vector3(0f, height, 0f);
            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 30f;
            light.intensity = 2.5f;
            light.color = new Color(1f, 0.65f, 0.35f);
        }

        /// <summary>
        /// Lays a prop nearly on its side, with an 88-degree roll about z. If its larger horizontal
        /// extent is above maxSize, it is scaled down uniformly and measured again: a size of 8
        /// with a maxSize of 4 gives a scale of 0.5. The ground is sampled over a quarter of that
        /// extent, and the prop sinks 5% of its height.
        /// </summary>
        private static GameObject Lying(string[] candidates, Vector2 at, float rotY, float maxSize)
        {
            var prefab = Copy(candidates, new Vector3(0f, rotY, 88f), 0f, true);
            if (prefab == null) return null;
            var bounds = LocalBounds(prefab);
            var size = Mathf.Max(bounds.size.x, bounds.size.z);
            if (size > maxSize)
            {
                prefab.transform.localScale = Vector3.one * (maxSize / size);
                bounds = LocalBounds(prefab);
            }
            var y = GroundMin(at.x, at.y, 0.25f * Mathf.Max(bounds.size.x, bounds.size.z)) - 0.05f * bounds.size.y;
            Move(prefab, bounds, new Vector3(at.x, y, at.y), false);
            return prefab;
        }

        /// <summary>
        /// Adds a 40 m trigger sphere that marks the islet as a player base with no monsters. It
        /// hangs on root rather than parent, so it stays at the islet centre even while a Village
        /// design has swapped parent.
        /// </summary>
        private static void Peace()
        {
            var area = new GameObject("IoV_HarbourPeace");
            area.layer = LayerMask.NameToLayer("character_trigger");
            area.transform.SetParent(root.transform, false);
            area.transform.localPosition = new Vector3(0f, PlateauHeight, 0f);
            var sphere = area.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 40f;
            area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
        }

        /***** Hints *****/

        private static void PlaceHints()
        {
            // the cliff's own birds, scattered round its ring
            for (var i = 0; i < 3; i++)
                PlaceNetworked(new[] { "IoV_Spawner_Gull" }, Polar(cliffDeg + 60f + i * 120f, 3.5f), 0f, 0.3f);
            // The beacon comes after the gulls. Neither one depends on the other.
            PlaceBeacon();
        }

        /// <summary>
        /// Lights a beacon fire from the beacons list and adds NightFire to it. It stands 16
        /// degrees round from the cliff, 3.5 outside the crest measured at that bearing, and is
        /// lowered by 10% of its height below the sampled ground.
        /// </summary>
        private static void PlaceBeacon()
        {
            var prefab = Find(beacons);
            if (prefab == null) return;
            var fire = UnityEngine.Object.Instantiate(prefab, parent, false);
            fire.name = prefab.name;
            foreach (var fireplace in fire.GetComponentsInChildren<Fireplace>(true))
            {
                foreach (var enabled in new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectHigh })
                {
                    if (enabled != null) enabled.SetActive(true);
                }
            }
            Strip(fire);
            fire.AddComponent<NightFire>();
            built++;
            var angle = cliffDeg + 16f;
            var at = Polar(angle, PlateauAt(angle) + 3.5f);
            var bounds = LocalBounds(fire);
            var y = GroundMin(at.x, at.y, 0.4f * Mathf.Max(bounds.size.x, bounds.size.z)) - 0.1f * bounds.size.y;
            Move(fire, bounds, new Vector3(at.x, y, at.y), false);
        }

        /// <summary>
        /// Shorthand for building a Life entry from a prefab name, a cap and a Where.
        /// </summary>
        private static Life L(string prefab, int cap, Where @where)
            => new Life { Prefab = prefab, Cap = cap, Where = @where };

        /// <summary>
        /// Returns the first kind in LargeKinds order whose land or land-keeper name matches. Pool
        /// location and keeper names match only for Design 1, the only design that has them. It
        /// returns null for any other name.
        /// </summary>
        internal static LargeKind LargeKindOf(string prefabName)
        {
            foreach (var kind in LargeKinds)
                if (prefabName == kind.LandName || prefabName == kind.LandKeeperName
                    || (kind.Design == 1 && (prefabName == kind.LocationName || prefabName == kind.KeeperName))) return kind;
            return null;
        }

        /// <summary>
        /// Matches the tier's pool location name exactly, or any name that starts with it followed
        /// by "_Land".
        /// </summary>
        internal static bool IsLargeOf(string prefabName, IsletTier tier)
            => prefabName == LargePrefix + tier.Name || prefabName.StartsWith(LargePrefix + tier.Name + "_Land");

        private static int QuantityOf(LargeKind kind)
        {
            int kinds = 0;
            foreach (var other in LargeKinds) if (other.Tier == kind.Tier) kinds++;
            // The configured total is read each time, so every kind's quantity follows the same
            // current value.
            var total = Plugin.LargeIslets.Value;
            // Splits the configured total among this tier's kinds, and the remainder goes to the
            // lowest Design numbers. With a total of 7 and three kinds, each gets 2 and Design 1
            // gets 3. kinds is at least 1 because the kind itself is in LargeKinds, and a total
            // of zero or less never gets here.
            return total / kinds + ((kind.Design - 1) < total % kinds ? 1 : 0);
        }

        /// <summary>
        /// Keepers are placed by name through PlaceNetworked while islets are built, so their
        /// prefabs are registered here up-front. Only Design 1 gets a pool keeper and three chests
        /// numbered 0 to 2, matching the pool location that RegisterLargeIslets builds only for
        /// Design 1.
        /// </summary>
        internal static void RegisterLargePrefabs()
        {
            // the keepers: one empty persistent prefab per Large kind, registered up-front
            foreach (var kind in LargeKinds)
            {
                if (kind.Design == 1) AddKeeper(kind.KeeperName);
                AddKeeper(kind.LandKeeperName);
                if (kind.Design == 1)
                    for (int i = 0; i < 3; i++) IsletPrefabs.AddLargeChest(kind.Tier, kind.ChestName(i), i);
                // A Life prefab that cannot be found is only logged here, and the list itself is
                // not changed.
                foreach (var item in kind.Life)
                    if (PrefabManager.Instance.GetPrefab(item.Prefab) == null)
                        Plugin.Log.LogWarning("Large " + kind.Tier.Name + " islets: " + item.Prefab + " not found, left out.");
            }
        }

        /// <summary>
        /// Turns the empty prefab into an invisible, non-colliding marker. It removes the renderer,
        /// mesh and collider and marks the ZNetView persistent, so the keeper is saved with the
        /// world and can carry LargeIslet.
        /// </summary>
        private static void AddKeeper(string name)
        {
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
            prefab.GetComponent<ZNetView>().m_persistent = true;
            prefab.AddComponent<LargeIslet>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        internal static void RegisterLargeIslets()
        {
            // With a total of zero or less, no large islet is built at all. QuantityOf relies on
            // this so that it never sees such a total.
            if (Plugin.LargeIslets.Value <= 0) return;
            foreach (var kind in LargeKinds)
            {
                // The pool version is registered with a quantity of zero. Only the terrain version
                // receives its share of the configured total.
                if (kind.Design == 1) BuildLarge(kind, kind.LocationName, false, 0, false);
                BuildLarge(kind, kind.LandName, true, QuantityOf(kind), false);
            }
        }

        /// <summary>
        /// Records the keeper offset on the kind for the instance being built. It depends on onLand
        /// having been set by BuildLarge first.
        /// </summary>
        private static void SetKeeper(LargeKind kind, Vector3 at)
        {
            if (onLand) kind.LandKeeperOffset = at;
            else kind.KeeperOffset = at;
            PlaceNetworked(onLand ? kind.LandKeeperName : kind.KeeperName, at, 0f);
        }

        /// <summary>
        /// Puts the keeper 0.3 above the ground height at that point.
        /// </summary>
        private static void Keeper(LargeKind kind, Vector2 at)
            => SetKeeper(kind, new Vector3(at.x, Height(at.x, at.y) + 0.3f, at.y));

        /// <summary>
        /// Builds one instance under the large-islet flags. An exception is logged instead of
        /// thrown, so the remaining kinds still register. The finally block restores the
        /// small-islet plateau height, segment count, cuts and dungeon shift even after a failure.
        /// </summary>
        private static void BuildLarge(LargeKind kind, string name, bool terrain, int quantity, bool bare)
        {
            buildingLarge = true;
            onLand = terrain;  // the plateau ring and dungeon doors differ between pool and terrain instances
            try
            {
                try { LargeIsletOf(kind, name, terrain, quantity, bare); }
                catch (Exception ex) { Plugin.Log.LogError("Large " + kind.Tier.Name + " islet failed: " + ex); }
            }
            finally
            {
                PlateauHeight = 3f;
                segments = SmallSegments;
                buildingLarge = false;
                cuts.Clear();
                dungeonShift = 0f;
            }
        }

        /// <summary>
        /// SetVariant runs first, and the variant's radii are then scaled by kind.Scale. For
        /// example, a shore radius of 20 at Scale 2 becomes 40, and with stretches of 1.2 and 0.9
        /// maxRadius is 40 * 1.2 + 26 = 74. kind.Plateau and kind.Shore use the smaller stretch, so
        /// they stay inside the islet on its narrow axis.
        /// </summary>
        private static void LargeIsletOf(LargeKind kind, string name, bool terrain, int quantity, bool bare)
        {
            tier = kind.Tier;
            locationName = name;
            SetVariant(kind.Variant);
            plateauRadius *= kind.Scale;
            shoreRadius *= kind.Scale;
            maxRadius = shoreRadius * Mathf.Max(stretchX, stretchZ) + 26f;
            seed += 3000f;  // a different island every time it is placed
            PlateauHeight = kind.Height;
            segments = 180;
            kind.Plateau = plateauRadius * 0.88f * Mathf.Min(stretchX, stretchZ);
            kind.Shore = shoreRadius * 0.9f * Mathf.Min(stretchX, stretchZ);

            // Each instance gets a new container. The counters are reset here and reported by
            // Finish.
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            built = 0;
            missing = 0;
            var dungeon = kind.Dungeon != null ? FindLocation(kind.Dungeon) : null;
            if (kind.Dungeon != null && dungeon == null)
                Plugin.Log.LogWarning("Large " + tier.Name + " islet: no vanilla dungeon " + string.Join(", ", kind.Dungeon) + "; it has none.");
            // The terrain version uses the kind's own dungeon turn and point when they are set.
            // The pool version always puts the dungeon at the centre, facing away from the cliff.
            var turn = terrain && !float.IsNaN(kind.DungeonTurn) ? kind.DungeonTurn : cliffDeg + 180f;
            var dungeonPoint = terrain ? kind.DungeonAt : Vector2.zero;
            // A shaped dungeon reads its own cuts. An unshaped one that is off-centre gets a
            // single level cut just below the plateau, with a Level of 12 and a Smooth of 19. A
            // centred, unshaped dungeon adds no cut.
            if (dungeon != null && kind.Shaped) ReadCuts(dungeon, dungeonPoint, turn, locationName);
            else if (dungeon != null && dungeonPoint != Vector2.zero)
                cuts.Add(new TerrainCut { X = dungeonPoint.x, Z = dungeonPoint.y, Y = PlateauHeight - 0.05f, Level = 12f, Smooth = 19f });
            GameObject ground;
            if (terrain)
            {
                ground = new GameObject("IoV_BakedGround");
                ground.transform.SetParent(root.transform, false);
                // The baked ground covers maxRadius, and its shore measure is 1.1 times the
                // stretched shore radius.
                BakedGround.Bake(ground, maxRadius, shoreRadius * Mathf.Max(stretchX, stretchZ) * 1.1f, tier.Biome, Height);
            }
            else BuildGround();
            PlaceRocks();
            var interior = dungeon != null ? AddDungeon(dungeon, dungeonPoint, turn, locationName, kind.Shaped) : null;
            // A kind's Custom builder replaces the default layout, and bare skips both. On
            // terrain, BuildDraft is tried first and Inhabit runs only if it returns false. The
            // pool version always uses Inhabit.
            if (!bare && kind.Custom != null) kind.Custom(kind);
            else if (!bare)
            {
                if (!terrain || !BuildDraft(kind)) Inhabit(kind, interior);
            }
            // In the terrain version, a TerrainModifier is kept only where DraftGround accepts its
            // transform, and every TerrainOp is removed. Any removal is counted and logged.
            if (terrain)
            {
                var dropped = 0;
                foreach (var modifier in root.GetComponentsInChildren<TerrainModifier>(true))
                {
                    if (!DraftGround(modifier.transform))
                    {
                        UnityEngine.Object.DestroyImmediate(modifier.gameObject);
                        dropped++;
                    }
                }
                foreach (var op in root.GetComponentsInChildren<TerrainOp>(true))
                {
                    UnityEngine.Object.DestroyImmediate(op.gameObject);
                    dropped++;
                }
                if (dropped > 0) Plugin.Log.LogWarning(locationName + ": removed " + dropped + " terrain modifiers from the islet's parts");
            }
            Finish(kind, quantity, interior, bare);
        }

        /// <summary>
        /// Lays out the plateau. A village places its ring first, and the other layouts build a
        /// stronghold or a fortress. The ridge, keeper, extras, nature, two docks, wreck, gulls,
        /// beacon and outer guard then follow in the same way for every layout.
        /// </summary>
        private static void Inhabit(LargeKind kind, DungeonInterior interior)
        {
            Vector2 keeperAt;
            if (kind.Layout == Layout.Village)
            {
                var items = VillageOf(kind);
                float widest = 0f;
                foreach (var item in items) widest = Mathf.Max(widest, item.Size);
                var doorways = Mathf.Max(interior != null ? interior.Footprint : 4f, CutsReach());
                // The ring clears the dungeon doorways plus the widest item plus 2, and is clamped
                // between half the plateau and the plateau edge less the widest item and 1. With a
                // plateau of 30, widest 7 and doorways 10, the ring is 19, inside the range 15 to
                // 22. With doorways 16 it would be 25, so it is clamped to 22 and the warning is
                // logged.
                var ring = Mathf.Clamp(doorways + widest + 2f, kind.Plateau * 0.5f, kind.Plateau - widest - 1f);
                if (doorways + widest + 2f > kind.Plateau - widest - 1f)
                    Plugin.Log.LogWarning(locationName + ": the plateau is small for its dungeon; buildings stand close to it.");
                var degs = RingOf(ring, interior != null ? interior.DoorDeg : float.NaN, items);
                if (tier.DvergrOutpost) PlaceDvergrWard();
                // The keeper stands at the last item's bearing, 4.5 inside the ring.
                keeperAt = Polar(degs[degs.Length - 1], ring - 4.5f);
            }
            else
            {
                if (kind.Layout == Layout.FulingStronghold) FulingStronghold();
                else CharredFortress();
                // Outside villages, the keeper stands 200 degrees round from the cliff, 3 inside
                // the plateau edge.
                keeperAt = Polar(cliffDeg + 200f, kind.Plateau - 3f);
            }
            RidgeDesign();
            RidgeGuard();
            SetKeeper(kind, new Vector3(keeperAt.x, PlateauHeight, keeperAt.y));
            // Every extra item is placed at the same point, just outside the plateau 300 degrees
            // round from the cliff.
            if (kind.Extra != null) foreach (var item in kind.Extra) PlaceNetworked(new[] { item }, Polar(cliffDeg + 300f, kind.Plateau + 3f), cliffDeg, 0f);
            LargeNature(kind);
            PlaceDock(cliffDeg + 229f);
            PlaceDock(cliffDeg + 120f);
            PlaceWreck(cliffDeg + 194f);
            PlaceHints();
            PlaceOutsideGuard();
        }

        // A large islet's nature. The small islet's shrubs, trees and pickables come first, below
        // the crest and along the shore, which both grow with the islet. Its slope is kind.Scale
        // times as wide, so groves stand halfway down it as well, four for every step of scale:
        // a tree (every third a small one), a bush further down, and berries by every other
        // grove. The 80° facing the cliff stay bare. The animals are not placed here: the
        // keeper spawns kind.Life on the first visit.
        private static void LargeNature(LargeKind kind)
        {
            PlacePlants();
            PlacePickables();
            // At Scale 1.5 this gives 6 groves, 280 / 6 ≈ 46.7 degrees apart. The first grove is
            // at cliffDeg + 63.3, and all of them lie between cliffDeg + 40 and cliffDeg + 320.
            int groves = Mathf.RoundToInt(4f * kind.Scale);
            for (int i = 0; i < groves; i++)
            {
                float a = cliffDeg + 40f + (i + 0.5f) * 280f / groves;
                float crest = PlateauAt(a), shore = ShoreAt(a);
                var trees = i % 3 == 2 ? tier.SmallTrees : tier.Trees;
                // Going down from the crest, the tree stands 35% of the way to the shore, the
                // berries 50% and the bush 60%. The bush and berries sit 3 degrees to either side
                // of the tree.
                var tree = Polar(a, Mathf.Lerp(crest, shore, 0.35f));
                var bush = Polar(a + 3f, Mathf.Lerp(crest, shore, 0.6f));
                var berries = Polar(a - 3f, Mathf.Lerp(crest, shore, 0.5f));
                bool withBerries = i % 2 == 0;
                // Plants keep their scripts, as in PlacePlants.
                Optional(0.75f, () => OnGround(trees, tree, a * 5f, 0f, 0.05f, false));
                Optional(0.7f, () => OnGround(tier.Bushes, bush, a * 7f, 0f, 0.15f, false));
                if (withBerries) Optional(0.6f, () => PlaceNetworked(tier.Berries, berries, a, 0f));
            }
            Plugin.Debug(locationName + ": " + groves + " groves on the slope");
        }

        /// <summary>
        /// Adds the Location component and registers the islet as an ocean location. The no-build
        /// area is set only when the kind gives a radius above zero. With a MaxAltitude of -8, it
        /// is placed only where the seabed is at least 8 below sea level. Instances are kept 900
        /// apart within the IoV_Large group. A bare instance keeps its authored rotation, and only
        /// the Spirits location shows an icon.
        /// </summary>
        private static void Finish(LargeKind kind, int quantity, DungeonInterior interior, bool empty)
        {
            var location = root.AddComponent<Location>();
            location.m_applyRandomDamage = tier.Ruined;
            location.m_exteriorRadius = 60f;
            if (interior != null) interior.CopyTo(location);
            location.m_noBuild = false;
            if (kind.NoBuildRadius > 0f)
            {
                location.m_noBuild = true;
                location.m_noBuildRadiusOverride = kind.NoBuildRadius;
            }
            var config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.BiomeArea = Heightmap.BiomeArea.Median;
            config.Quantity = quantity;
            config.Priotized = true;
            config.SnapToWater = true;
            config.RandomRotation = !empty;
            config.ClearArea = false;
            config.ExteriorRadius = 60f;
            config.MinAltitude = -1000f;
            config.MaxAltitude = -8f;
            config.MinTerrainDelta = 0f;
            config.MaxTerrainDelta = 1000f;
            config.MinDistance = tier.MinDistance;
            config.MaxDistance = tier.MaxDistance;
            config.Group = "IoV_Large";
            config.MinDistanceFromSimilar = 900f;
            if (locationName == SpiritsName) config.IconPlaced = true;

            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo("Registered location " + locationName + " (quantity " + config.Quantity + ", " + built + " parts, " + missing + " prefabs not found)");
        }

        /// <summary>
        /// The order matters: RingOf places the items in this order starting from cliffDeg + 28,
        /// and Inhabit puts the keeper at the last item's bearing. Every style not listed here uses
        /// the StoneHall set.
        /// </summary>
        private static RingItem[] VillageOf(LargeKind kind)
        {
            switch (tier.Style)
            {
                case RuinStyle.StiltHut: return new[] { Item(StiltHut, 6f), Item(() => RuinedHouse(true), 5.5f), Item(Graveyard, 3.6f), Item(() => RuinedHouse(true), 5.5f), Item(Campfire, 3f), Item(WatchTower, 3.6f) };
                case RuinStyle.DvergrRuin: return new[] { Item(DvergrRuin, 7f), Item(NestSite, 5.5f), Item(DvergrOutpost, 6f), Item(MarbleSpire, 2.6f) };
                case RuinStyle.DvergrCamp: return new[] { Item(DvergrCamp, 7f), Item(DvergrDigSite, 6f), Item(MarbleSpire, 2.6f) };
                case RuinStyle.FrostKeep: return new[] { Item(FrostKeep, 6.5f), Item(() => RuinedHouse(false), 5.5f), Item(Graveyard, 3.6f), Item(Campfire, 3f), Item(WatchTower, 3.6f) };
                default: return new[] { Item(StoneHall, 7f), Item(() => RuinedHouse(false), 5.5f), Item(Well, 2.4f), Item(() => RuinedHouse(false), 5.5f), Item(Campfire, 3f), Item(WatchTower, 3.6f) };
            }
        }

        private static RingItem Item(Action design, float size) => new RingItem { Design = design, Size = size };

        // places a set around a ring, leaving a gap at the dungeon door; returns each item's bearing
        private static float[] RingOf(float ring, float doorDeg, params RingItem[] items)
        {
            var start = cliffDeg + 28f;
            var end = cliffDeg + 332f;
            var arcFrom = float.NaN;
            var arcTo = float.NaN;
            if (!float.IsNaN(doorDeg))
            {
                // Centres a 68-degree door gap on doorDeg, shifted into the range from start to
                // start plus 360. With cliffDeg 0 and the door at 100, the gap runs from 66 to
                // 134. With the door at 10 it would start at 336, past end, so it is moved back by
                // 360 and kept from start to 44.
                arcFrom = start + Mathf.Repeat(doorDeg - 34f - start, 360f);
                arcTo = arcFrom + 68f;
                if (arcFrom > end)
                {
                    arcFrom -= 360f;
                    arcTo -= 360f;
                    if (arcTo <= start) arcFrom = arcTo = float.NaN;   // the door's gap falls outside the span
                }
            }
            // The gap is cut off at start and end, so only the part inside the span is taken off
            // the usable arc.
            var arc = float.IsNaN(arcFrom) ? 0f : Mathf.Min(arcTo, end) - Mathf.Max(arcFrom, start);
            // The span is the usable arc length in metres. With a ring of 20 and a 68-degree gap
            // fully inside the 304-degree span, 236 degrees remain, which is about 82.4 m.
            var span = (end - start - arc) * Mathf.Deg2Rad * ring;
            var spanned = 0f;
            // Each item needs twice its size plus 3. For sizes of 7, 5.5, 2.4, 5.5, 3 and 3.6,
            // that is 72 m, leaving 10.4 m of spare, or about 1.73 m for each of the six items.
            foreach (var item in items) spanned += item.Size * 2f + 3f;
            var spare = Mathf.Max(0f, span - spanned) / items.Length;
            if (spanned > span) Plugin.Log.LogWarning(locationName + ": its buildings need " + spanned.ToString("0") + " m of a " + span.ToString("0") + " m ring; some stand close.");
            var spots = new float[items.Length];
            int i = 0;
            float deg = start;
            foreach (var item in items)
            {
                // This is a half-width in degrees. For the size-7 item above, (7 + (3 + 1.73) *
                // 0.5) / 20 rad ≈ 26.8 degrees.
                var width = (item.Size + (3f + spare) * 0.5f) / ring * Mathf.Rad2Deg;
                // If an item's full width would reach into the door gap, it skips past the gap and
                // starts at arcTo.
                if (!float.IsNaN(arcFrom) && deg + width * 2f > arcFrom && deg < arcTo) deg = arcTo;
                deg += width;
                spots[i] = deg;
                Village(deg, ring, item.Design);
                deg += width;
                i++;
            }
            return spots;
        }

        /// <summary>
        /// The design is built at the origin inside its own group. It runs with parent swapped to
        /// the group and terrain cuts ignored, and both are restored even if it throws. The
        /// finished group is then moved to the ring spot and turned by 90 minus the bearing, the
        /// same turn that BeaconTower gives its stack.
        /// </summary>
        private static void Village(float degrees, float radius, Action design)
        {
            var spot = Polar(degrees, radius);
            var group = new GameObject("IoV_Village");
            group.transform.SetParent(parent, false);
            var outer = parent;
            parent = group.transform;   // what the design parents its children to
            var reset = ignoreCuts;
            ignoreCuts = true;
            try { design(); }
            finally
            {
                ignoreCuts = reset;
                parent = outer;
            }
            group.transform.localPosition = new Vector3(spot.x, 0f, spot.y);
            group.transform.localRotation = Quaternion.Euler(0f, 90f - degrees, 0f);
        }

        /// <summary>
        /// Returns the style's main design without running it, with FrostKeep as the fallback.
        /// </summary>
        private static System.Action MainDesign()
        {
            switch (tier.Style)
            {
                case RuinStyle.StoneHall: return StoneHall;
                case RuinStyle.StiltHut: return StiltHut;
                case RuinStyle.FulingCamp: return FulingCamp;
                case RuinStyle.DvergrRuin: return DvergrRuin;
                case RuinStyle.GraustenFort: return GraustenFort;
                case RuinStyle.DvergrCamp: return DvergrCamp;
                default: return FrostKeep;
            }
        }

        /// <summary>
        /// Builds the one ridge piece that matches the tier's style, with FrozenGraves for any
        /// style not listed.
        /// </summary>
        private static void RidgeDesign()
        {
            switch (tier.Style)
            {
                case RuinStyle.StoneHall: StoneTower(); break;
                case RuinStyle.StiltHut: Graves(); break;
                case RuinStyle.FulingCamp: FulingLookout(); break;
                case RuinStyle.DvergrRuin: DvergrColumn(); break;
                case RuinStyle.GraustenFort: GraustenPillar(); break;
                case RuinStyle.DvergrCamp: DvergrWatch(); break;
                default: FrozenGraves(); break;
            }
        }

        // a beacon stacked on its base and pillars, facing away from the island's centre
        private static void BeaconTower(Vector2 at, int pillars)
        {
            // The bearing is measured from the islet centre, and every stage shares the same turn.
            var bearing = Mathf.Atan2(at.y, at.x) * Mathf.Rad2Deg;
            var rotation = new Vector3(0f, 90f - bearing, 0f);
            // The base is sampled over a 1.2 radius and sunk 0.3. Each later stage stands at the
            // height Top returns for the stage below it, which is given ground + 1 for the base
            // and top + 2 for each pillar.
            var ground = GroundMin(at.x, at.y, 1.2f) - 0.3f;
            var top = Top(At(tier.BeaconBase, new Vector3(at.x, ground, at.y), rotation, false), ground + 1f);
            for (var i = 0; i < pillars; i++)
                top = Top(At(tier.BeaconPillar, new Vector3(at.x, top, at.y), rotation, false), top + 2f);
            At(IsletBeacons.PrefabName(tier), new Vector3(at.x, top, at.y), rotation, false);
        }

        /// <summary>
        /// Each style gets a MainRuin with two designs and one Ridge piece. An unknown style places
        /// nothing.
        /// </summary>
        private static void PlaceRuins()
        {
            switch (tier.Style)
            {
                case RuinStyle.StoneHall:
                    MainRuin(StoneHall, FishingCamp);
                    Ridge(StoneTower); break;
                case RuinStyle.StiltHut:
                    MainRuin(StiltHut, SunkenShrine);
                    Ridge(Graves); break;
                case RuinStyle.FulingCamp:
                    MainRuin(FulingCamp, FulingRuin);
                    Ridge(FulingLookout); break;
                case RuinStyle.DvergrRuin:
                    MainRuin(DvergrRuin, DvergrOutpost);
                    Ridge(DvergrColumn); break;
                case RuinStyle.GraustenFort:
                    MainRuin(GraustenFort, AshlandsArches);
                    Ridge(GraustenPillar); break;
                case RuinStyle.DvergrCamp:
                    MainRuin(DvergrCamp, DvergrDigSite);
                    Ridge(DvergrWatch); break;
                case RuinStyle.FrostKeep:
                    MainRuin(FrostKeep, FrozenCamp);
                    Ridge(FrozenGraves); break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Drafts are read by number from 1 until ReadDraft returns null. Each draft is offered
        /// twice, turned by 0 and by 180 degrees, each with a weight of 1. With onlyDesign set,
        /// only that draft is offered, unturned. Because id and entries are declared inside the
        /// loop, each lambda keeps its own draft.
        /// </summary>
        private static void PlaceTemplates(int onlyDesign)
        {
            OldDesigns(out var ward, out var crypts, out var graves);
            var options = new List<System.Action>();
            var weights = new List<float>();
            for (var i = 1; ; i++)
            {
                var id = SmallDraftId(tier, i);
                var entries = ReadDraft(id);
                if (entries == null) break;
                if (onlyDesign > 0 && i != onlyDesign) continue;
                options.Add(Turned(() => BuildSmallDraft(id, entries), 0f));
                weights.Add(1f);
                if (onlyDesign > 0) break;
                options.Add(Turned(() => BuildSmallDraft(id, entries), 180f));
                weights.Add(1f);
            }
            // the hand-authored fallback set
            if (onlyDesign <= 0)
            {
                options.Add(Turned(WithWard(ward), 90f));
                weights.Add(0.75f);
                options.Add(Turned(WithWard(crypts), 270f));
                weights.Add(0.75f);
                if (tier.Nest != null)
                {
                    options.Add(new System.Action(NestSite));
                    weights.Add(1.2f);
                }
            }
            // This is reached when onlyDesign names a draft that does not exist, or when no
            // options were added at all. In either case the plain ward design is used.
            if (options.Count == 0)
            {
                Plugin.Log.LogWarning(locationName + ": no small designs for " + tier.Name + "; it keeps the old ruin");
                options.Add(WithWard(ward));
                weights.Add(1f);
            }
            OneOf(weights.ToArray(), options.ToArray());
            // The graves ridge is placed whichever option OneOf picks.
            Ridge(graves);
        }

        /// <summary>
        /// Runs the design and then, for Dvergr-outpost tiers, adds the ward after it.
        /// </summary>
        private static System.Action WithWard(System.Action design)
            => () => { design(); if (tier.DvergrOutpost) PlaceDvergrWard(); };
    }
}
