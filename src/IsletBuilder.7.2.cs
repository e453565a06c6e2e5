/*
 * Builds and registers the large islet locations, and picks the ruin designs of small islets,
 * through static builder state such as tier, root, parent, onLand, cuts and PlateauHeight.
 * RegisterLargeIslets calls BuildLarge for the kinds in LargeKinds. BuildLarge sets the shared
 * flags, calls LargeIsletOf, and resets that state afterwards even when the build throws.
 * LargeIsletOf lays the ground, rocks and dungeon, fills the plateau through a custom hook, a
 * saved draft or Inhabit, and hands the container to Finish, which registers it with Jotunn's
 * ZoneManager. For small islets, PlaceTemplates and PlaceRuins choose a weighted, turned design,
 * and Ridge may add a ridge piece.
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
        /// Lays one of the candidates on its side (88 degrees about Z, turned rotY about Y) at a
        /// plateau point, shrinking it so its larger horizontal extent is at most maxSize.
        /// </summary>
        private static void Lying(string[] candidates, Vector2 at, float rotY,
            float maxSize)
        {
            // A null result means no candidate could be copied, so nothing is placed.
            GameObject obj = Copy(candidates, new Vector3(0f, rotY, 88f), 0f, true);
            if (obj == null) return;
            Bounds bounds = LocalBounds(obj);
            float size = Mathf.Max(bounds.size.x, bounds.size.z);
            // Example: a copy 6 m across with maxSize 3 gets scale 0.5, and the bounds are
            // measured again so the ground sampling and the Move below use the shrunk size.
            if (size > maxSize)
            {
                obj.transform.localScale = Vector3.one * (maxSize / size);
                bounds = LocalBounds(obj);
            }
            // The ground is sampled over a quarter of the footprint, and the object is sunk by 5%
            // of its height so a curved side does not float above uneven ground.
            float y = GroundMin(at.x, at.y,
                0.25f * Mathf.Max(bounds.size.x, bounds.size.z)) - 0.05f * bounds.size.y;
            Move(obj, bounds, new Vector3(at.x, y, at.y), false);
        }

        /// <summary>
        /// Adds a 40 m trigger sphere at plateau height under root whose EffectArea marks the
        /// harbour as a player base with no monsters. The character_trigger layer is set on the
        /// object before the collider is added.
        /// </summary>
        private static void Peace()
        {
            GameObject area = new GameObject("IoV_HarbourPeace");
            area.layer = LayerMask.NameToLayer("character_trigger");
            area.transform.SetParent(root.transform, false);
            area.transform.localPosition = new Vector3(0f, PlateauHeight, 0f);
            SphereCollider sphere = area.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = 40f;
            area.AddComponent<EffectArea>().m_type =
                EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters;
        }

        /// <summary>
        /// Three gull spawners sit 3.5 m from the centre, 120 degrees apart, starting 60 degrees
        /// past the cliff; the beacon fire is placed after them.
        /// </summary>
        private static void PlaceHints()
        {
            for (int i = 0; i < 3; i++)
                PlaceNetworked(new[] { "IoV_Spawner_Gull" },
                    Polar(cliffDeg + 60f + i * 120f, 3.5f), 0f, 0.3f);
            PlaceBeacon();
        }

        private static void PlaceBeacon()
        {
            // When Find returns no prefab from beacons, neither the fire nor its built count is
            // added.
            GameObject prefab = Find(beacons);
            if (prefab == null) return;
            GameObject fire = UnityEngine.Object.Instantiate(prefab, parent, false);
            fire.name = prefab.name;
            // Both the normal and the high-quality enabled objects of every Fireplace, inactive
            // ones included, are switched on so the flame shows on the placed copy whatever the
            // graphics setting.
            foreach (Fireplace fireplace in fire.GetComponentsInChildren<Fireplace>(true))
                foreach (GameObject high in new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectHigh })
                    if (high != null) high.SetActive(true);
            Strip(fire);
            fire.AddComponent<NightFire>();
            // Counted in built, which Finish reports in its log line.
            built++;
            // The fire stands 16 degrees past the cliff azimuth, 3.5 m beyond the distance
            // PlateauAt returns for that azimuth. Ground is sampled over 40% of its footprint and
            // the fire is sunk by 10% of its height.
            float az = cliffDeg + 16f;
            Vector2 at = Polar(az, PlateauAt(az) + 3.5f);
            Bounds l = LocalBounds(fire);
            float y = GroundMin(at.x, at.y, 0.4f * Mathf.Max(l.size.x, l.size.z)) - 0.1f * l.size.y;
            Move(fire, l, new Vector3(at.x, y, at.y), false);
        }

        /// <summary>
        /// Short factory for the Life entries of a kind: the prefab to spawn, its cap and where it
        /// lives.
        /// </summary>
        private static Life L(string prefab, int cap, Where where)
        {
            return new Life { Prefab = prefab, Cap = cap, Where = where };
        }

        /// <summary>
        /// Finds the kind a prefab name belongs to. The land and land keeper names match for any
        /// kind; the location and keeper names count only for Design 1, the only design given that
        /// extra location in RegisterLargeIslets. The first match in LargeKinds wins, and null is
        /// returned when none match.
        /// </summary>
        internal static LargeKind LargeKindOf(string prefabName)
        {
            foreach (LargeKind kind in LargeKinds)
                if (prefabName == kind.LandName || prefabName == kind.LandKeeperName
                    || (kind.Design == 1 && (prefabName == kind.LocationName
                        || prefabName == kind.KeeperName)))
                    return kind;
            return null;
        }

        /// <summary>
        /// Whether a prefab is one of this tier's large islets: a plain name
        /// check.
        /// </summary>
        internal static bool IsLargeOf(string prefabName, IsletTier tier)
        {
            // Example: for a tier named X this accepts LargePrefix + "X" exactly and any name
            // beginning with LargePrefix + "X_Land", so the land variants of every design of that
            // tier match.
            return prefabName == LargePrefix + tier.Name
                || prefabName.StartsWith(LargePrefix + tier.Name + "_Land");
        }

        /// <summary>
        /// Splits the configured number of large islets across the kinds that share this kind's
        /// tier (compared by reference), giving the remainder to the lowest designs.
        /// </summary>
        private static int QuantityOf(LargeKind kind)
        {
            int kinds = 0;
            foreach (LargeKind other in LargeKinds)
                if ((object)other.Tier == (object)kind.Tier)
                    kinds++;
            int total = Plugin.LargeIslets.Value;
            // Example: a total of 5 over 2 kinds gives 5 / 2 = 2 each with remainder 1; Design 1
            // has 0 < 1 and gets 3, Design 2 has 1 < 1 false and gets 2. The remainder split
            // assumes designs are numbered from 1. The kind passed comes from LargeKinds, so kinds
            // is at least one.
            return total / kinds + (kind.Design - 1 < total % kinds ? 1 : 0);
        }

        /// <summary>
        /// Registers the networked keeper prefabs and, for Design 1, its three large chests; each
        /// kind's Life prefabs are also looked up, with only a warning logged for those
        /// PrefabManager does not have.
        /// </summary>
        internal static void RegisterLargePrefabs()
        {
            foreach (LargeKind kind in LargeKinds)
            {
                // Only Design 1 gets the location keeper and chests, matching the extra location
                // variant RegisterLargeIslets builds only for that design.
                if (kind.Design == 1)
                    AddKeeper(kind.KeeperName);
                AddKeeper(kind.LandKeeperName);
                if (kind.Design == 1)
                    for (int i = 0; i < 3; i++)
                        IsletPrefabs.AddLargeChest(kind.Tier, kind.ChestName(i), i);
                foreach (Life life in kind.Life)
                    if (PrefabManager.Instance.GetPrefab(life.Prefab) == null)
                        Plugin.Log.LogWarning("Large " + kind.Tier.Name + " islets: "
                            + life.Prefab + " not found, left out.");
            }
        }

        /// <summary>
        /// Makes an invisible, non-colliding keeper prefab: the mesh renderer, mesh filter and
        /// collider of the empty prefab are destroyed, and its ZNetView is set persistent so the
        /// keeper's network object is kept with the world. The LargeIslet component carries the
        /// keeper's behaviour.
        /// </summary>
        private static void AddKeeper(string name)
        {
            GameObject keeper = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            UnityEngine.Object.DestroyImmediate(keeper.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(keeper.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(keeper.GetComponent<Collider>());
            // GetComponent<ZNetView> is dereferenced directly, so this relies on
            // CreateEmptyPrefab(name, true) having given the prefab a ZNetView.
            keeper.GetComponent<ZNetView>().m_persistent = true;
            keeper.AddComponent<LargeIslet>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(keeper, false));
        }

        /// <summary>
        /// A LargeIslets setting of zero or less registers no large locations. Design 1 also gets a
        /// non-terrain location variant registered with quantity 0; every kind gets its terrain
        /// (land) variant with the quantity from QuantityOf.
        /// </summary>
        internal static void RegisterLargeIslets()
        {
            if (Plugin.LargeIslets.Value <= 0) return;
            foreach (LargeKind kind in LargeKinds)
            {
                if (kind.Design == 1)
                    BuildLarge(kind, kind.LocationName, false, 0, false);
                BuildLarge(kind, kind.LandName, true, QuantityOf(kind), false);
            }
        }

        /// <summary>
        /// Records where the keeper sits, in the land or non-land offset according to the variant
        /// being built, and places the networked keeper there.
        /// </summary>
        private static void SetKeeper(LargeKind kind, Vector3 at)
        {
            if (onLand)
                kind.LandKeeperOffset = at;
            else
                kind.KeeperOffset = at;
            PlaceNetworked(onLand ? kind.LandKeeperName : kind.KeeperName, at, 0f);
        }

        private static void Keeper(LargeKind kind, Vector2 at)
        {
            // Puts the keeper 0.3 m above the built surface height at that point.
            SetKeeper(kind, new Vector3(at.x, Height(at.x, at.y) + 0.3f, at.y));
        }

        /// <summary>
        /// Wraps one large build: an exception is logged instead of thrown, so the remaining kinds
        /// still register.
        /// </summary>
        private static void BuildLarge(LargeKind kind, string name, bool terrain,
            int quantity, bool bare)
        {
            // These flags are read by the shared placement helpers while the large islet is built.
            buildingLarge = true;
            onLand = terrain;
            try
            {
                LargeIsletOf(kind, name, terrain, quantity, bare);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Large " + kind.Tier.Name + " islet failed: " + e);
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

        private static void LargeIsletOf(LargeKind kind, string name, bool terrain,
            int quantity, bool bare)
        {
            // Starts from the kind's variant and scales its radii. maxRadius adds a 26 m margin
            // past the shore along the longer stretch axis.
            tier = kind.Tier;
            locationName = name;
            SetVariant(kind.Variant);
            plateauRadius *= kind.Scale;
            shoreRadius *= kind.Scale;
            maxRadius = shoreRadius * Mathf.Max(stretchX, stretchZ) + 26f;
            // Offsets the noise seed by 3000 from whatever value it holds at this point.
            seed += 3000f;
            PlateauHeight = kind.Height;
            segments = 180;
            // Plateau and Shore are kept as conservative circles inside the stretched outline: the
            // smaller stretch with a 0.88 or 0.9 margin. Example: plateauRadius 20 and stretches
            // 1.2 and 0.8 give 20 × 0.88 × 0.8 = 14.08 m.
            kind.Plateau = plateauRadius * 0.88f * Mathf.Min(stretchX, stretchZ);
            kind.Shore = shoreRadius * 0.9f * Mathf.Min(stretchX, stretchZ);
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            // Counters for the registration log in Finish, reset per location.
            built = 0;
            missing = 0;

            // kind.Dungeon lists candidate vanilla location names; without a match the islet is
            // built with no dungeon and a warning.
            string dungeon = kind.Dungeon != null ? FindLocation(kind.Dungeon) : null;
            if (kind.Dungeon != null && dungeon == null)
                Plugin.Log.LogWarning("Large " + tier.Name + " islet: no vanilla dungeon "
                    + string.Join(", ", kind.Dungeon) + "; it has none.");
            // Only the terrain variant uses the kind's own dungeon turn and position; otherwise
            // the dungeon faces away from the cliff (cliffDeg + 180) at the centre.
            float turn = terrain && !float.IsNaN(kind.DungeonTurn) ? kind.DungeonTurn : cliffDeg + 180f;
            Vector2 dungeonAt = terrain ? kind.DungeonAt : Vector2.zero;
            // A shaped dungeon reads its terrain cuts from the vanilla location; otherwise an
            // off-centre dungeon gets one flat cut 5 cm under the plateau, levelled over 12 m with
            // CragRim smoothing. A centred unshaped dungeon adds no cut.
            if (dungeon != null && kind.Shaped)
                ReadCuts(dungeon, dungeonAt, turn, locationName);
            else if (dungeon != null && dungeonAt != Vector2.zero)
                cuts.Add(new TerrainCut
                {
                    X = dungeonAt.x, Z = dungeonAt.y, Y = PlateauHeight - 0.05f,
                    Level = 12f, Smooth = CragRim
                });

            // The terrain variant bakes its ground from the Height function into a child object,
            // over maxRadius, with the shore extent widened by 10%; the other variant builds its
            // ground from parts with BuildGround.
            if (terrain)
            {
                GameObject ground = new GameObject("IoV_BakedGround");
                ground.transform.SetParent(root.transform, false);
                BakedGround.Bake(ground, maxRadius,
                    shoreRadius * Mathf.Max(stretchX, stretchZ) * 1.1f, tier.Biome,
                    new Func<float, float, float>(Height));
            }
            else
            {
                BuildGround();
            }
            PlaceRocks();
            // The interior returned here feeds the village ring in Inhabit and the Location in
            // Finish.
            DungeonInterior interior = dungeon != null
                ? AddDungeon(dungeon, dungeonAt, turn, locationName, kind.Shaped) : null;
            // A bare build gets no content. A kind's Custom hook replaces everything; otherwise
            // the terrain variant tries its saved draft and falls back to Inhabit when BuildDraft
            // returns false. Because of the ||, BuildDraft is never called for the non-terrain
            // variant.
            if (!bare && kind.Custom != null)
                kind.Custom(kind);
            else if (!bare && (!terrain || !BuildDraft(kind)))
                Inhabit(kind, interior);

            // On the terrain variant, terrain modifiers and ops carried by the placed parts are
            // destroyed, except modifiers DraftGround accepts. The component arrays are fetched
            // before the loops, so destroying objects inside them does not disturb the iteration.
            if (terrain)
            {
                int removed = 0;
                foreach (TerrainModifier modifier in root.GetComponentsInChildren<TerrainModifier>(true))
                {
                    if (DraftGround(modifier.transform)) continue;
                    UnityEngine.Object.DestroyImmediate(modifier.gameObject);
                    removed++;
                }
                foreach (TerrainOp op in root.GetComponentsInChildren<TerrainOp>(true))
                {
                    UnityEngine.Object.DestroyImmediate(op.gameObject);
                    removed++;
                }
                if (removed > 0)
                    Plugin.Log.LogWarning(locationName + ": removed " + removed
                        + " terrain modifiers from the islet's parts");
            }
            Finish(kind, quantity, interior, bare);
        }

        /// <summary>
        /// Fills the plateau: a ring village around the dungeon or a single fortress layout, then
        /// the ridge, keeper, extras, nature, two docks, a wreck, the hints and the outside guard.
        /// </summary>
        private static void Inhabit(LargeKind kind, DungeonInterior interior)
        {
            Vector2 spot;
            if (kind.Layout == Layout.Village)
            {
                RingItem[] village = VillageOf(kind);
                float largest = 0f;
                foreach (RingItem item in village)
                    largest = Mathf.Max(largest, item.Size);
                // The ring must clear the dungeon footprint (4 m if there is none) and the reach
                // of the terrain cuts, whichever is larger.
                float inner = Mathf.Max(interior != null ? interior.Footprint : 4f, CutsReach());
                // Example: inner 10, largest 7 and plateau 30 give 10 + 7 + 2 = 19, inside the
                // range 15 to 22, so the ring is 19 m. When the clearance exceeds plateau −
                // largest − 1 the clamp holds the ring at that upper bound and the warning below
                // is logged.
                float ring = Mathf.Clamp(inner + largest + 2f, kind.Plateau * 0.5f,
                    kind.Plateau - largest - 1f);
                if (inner + largest + 2f > kind.Plateau - largest - 1f)
                    Plugin.Log.LogWarning(locationName
                        + ": the plateau is small for its dungeon; buildings stand close to it.");
                // Without an interior the door azimuth is NaN, so RingOf leaves no door gap.
                float[] degs = RingOf(ring, interior != null ? interior.DoorDeg : float.NaN, village);
                if (tier.DvergrOutpost)
                    PlaceDvergrWard();
                // The keeper goes at the azimuth of the last building in the village,
                // SpiritsHeight nearer the centre than the ring.
                spot = Polar(degs[degs.Length - 1], ring - SpiritsHeight);
            }
            else
            {
                if (kind.Layout == Layout.FulingStronghold)
                    FulingStronghold();
                else
                    CharredFortress();
                // For the fortress layouts the keeper sits 200 degrees past the cliff, 3 m inside
                // the plateau circle.
                spot = Polar(cliffDeg + 200f, kind.Plateau - 3f);
            }
            RidgeDesign();
            RidgeGuard();
            SetKeeper(kind, new Vector3(spot.x, PlateauHeight, spot.y));
            if (kind.Extra != null)
                foreach (string extra in kind.Extra)
                    PlaceNetworked(new[] { extra }, Polar(cliffDeg + 300f, kind.Plateau + 3f),
                        cliffDeg, 0f);
            LargeNature(kind);
            PlaceDock(cliffDeg + 229f);
            PlaceDock(cliffDeg + 120f);
            PlaceWreck(cliffDeg + 194f);
            PlaceHints();
            PlaceOutsideGuard();
        }

        /// <summary>
        /// Turns the root container into a registered location. An empty (bare) build gets no
        /// random rotation.
        /// </summary>
        private static void Finish(LargeKind kind, int quantity, DungeonInterior interior,
            bool empty)
        {
            Location location = root.AddComponent<Location>();
            location.m_applyRandomDamage = tier.Ruined;
            location.m_exteriorRadius = 60f;
            // The dungeon interior's settings are copied onto the Location before the no-build
            // radius is set.
            if (interior != null)
                interior.CopyTo(location);
            location.m_noBuild = false;
            // Building is blocked only when the kind sets a positive no-build radius, which then
            // overrides the location's own radius.
            if (kind.NoBuildRadius > 0f)
            {
                location.m_noBuild = true;
                location.m_noBuildRadiusOverride = kind.NoBuildRadius;
            }
            // Large islets are placed in ocean only where the ground is at least 8 m below water
            // level, snapped to the water, within the tier's distance band, and at least 900 m
            // from another location of the IoV_Large group.
            LocationConfig config = new LocationConfig
            {
                Biome = Heightmap.Biome.Ocean,
                BiomeArea = Heightmap.BiomeArea.Median,
                Quantity = quantity,
                Priotized = true,
                SnapToWater = true,
                RandomRotation = !empty,
                ClearArea = false,
                ExteriorRadius = 60f,
                MinAltitude = -1000f,
                MaxAltitude = -8f,
                MinTerrainDelta = 0f,
                MaxTerrainDelta = 1000f,
                MinDistance = tier.MinDistance,
                MaxDistance = tier.MaxDistance,
                Group = "IoV_Large",
                MinDistanceFromSimilar = 900f
            };
            // Only the location named SpiritsName gets IconPlaced.
            if (locationName == SpiritsName)
                config.IconPlaced = true;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo("Registered location " + locationName + " (quantity "
                + config.Quantity + ", " + built + " parts, " + missing + " prefabs not found)");
        }

        /// <summary>
        /// The buildings of the village ring per ruin style. Sizes act as half-widths in RingOf,
        /// and the order is the order around the ring, so the last item decides where Inhabit puts
        /// the keeper.
        /// </summary>
        private static RingItem[] VillageOf(LargeKind kind)
        {
            switch (tier.Style)
            {
                case RuinStyle.StiltHut:
                    return new[]
                    {
                        Item(StiltHut, 6f), Item(() => RuinedHouse(true), 5.5f),
                        Item(Graveyard, 3.6f), Item(() => RuinedHouse(true), 5.5f),
                        Item(Campfire, 3f), Item(WatchTower, 3.6f)
                    };
                case RuinStyle.DvergrRuin:
                    return new[]
                    {
                        Item(DvergrRuin, 7f), Item(NestSite, 5.5f),
                        Item(DvergrOutpost, 6f), Item(MarbleSpire, 2.6f)
                    };
                case RuinStyle.DvergrCamp:
                    return new[]
                    {
                        Item(DvergrCamp, 7f), Item(DvergrDigSite, 6f), Item(MarbleSpire, 2.6f)
                    };
                case RuinStyle.FrostKeep:
                    return new[]
                    {
                        Item(FrostKeep, 6.5f), Item(() => RuinedHouse(false), 5.5f),
                        Item(Graveyard, 3.6f), Item(Campfire, 3f), Item(WatchTower, 3.6f)
                    };
                default:
                    return new[]
                    {
                        Item(StoneHall, 7f), Item(() => RuinedHouse(false), 5.5f),
                        Item(Well, 2.4f), Item(() => RuinedHouse(false), 5.5f),
                        Item(Campfire, 3f), Item(WatchTower, 3.6f)
                    };
            }
        }

        /// <summary>
        /// Pairs a build action with the half-width RingOf reserves for it.
        /// </summary>
        private static RingItem Item(Action design, float size)
        {
            return new RingItem { Design = design, Size = size };
        }

        /// <summary>
        /// Sets the buildings around a ring on the plateau, leaving the cliff
        /// side and the dungeon's door free; returns each building's azimuth.
        /// </summary>
        private static float[] RingOf(float ring, float doorDeg, params RingItem[] items)
        {
            // The ring spans cliffDeg + 28 to cliffDeg + 332, leaving 56 degrees free around the
            // cliff.
            float start = cliffDeg + 28f;
            float end = cliffDeg + 332f;
            float gapFrom = float.NaN;
            float gapTo = float.NaN;
            if (!float.IsNaN(doorDeg))
            {
                // Maps the door's gap start into the window that begins at the ring's start, so
                // the comparison with end is not disturbed by wrapping past 360. Example: cliffDeg
                // 0, door at 10 gives 28 + Repeat(-52, 360) = 336, which lies past end (332), so
                // the gap is moved back by 360 and kept only if it still reaches past start.
                gapFrom = start + Mathf.Repeat(doorDeg - 34f - start, 360f);
                // The door gap is 68 degrees, centred on the door.
                gapTo = gapFrom + 68f;
                if (gapFrom > end)
                {
                    gapFrom -= 360f;
                    gapTo -= 360f;
                    if (gapTo <= start)
                        gapFrom = gapTo = float.NaN;
                }
            }
            // The gap is clipped to start and end, so a gap that runs past the cliff side only
            // removes the part inside the ring's arc.
            float gap = float.IsNaN(gapFrom) ? 0f : Mathf.Min(gapTo, end) - Mathf.Max(gapFrom, start);
            // Arc length in metres of the usable ring; each item needs twice its size plus 3 m,
            // and any slack is shared equally as spare.
            float length = (end - start - gap) * Mathf.Deg2Rad * ring;
            float needed = 0f;
            foreach (RingItem item in items)
                needed += item.Size * 2f + 3f;
            float spare = Mathf.Max(0f, length - needed) / items.Length;
            if (needed > length)
                Plugin.Log.LogWarning(locationName + ": its buildings need " + needed.ToString("0")
                    + " m of a " + length.ToString("0") + " m ring; some stand close.");
            float[] degs = new float[items.Length];
            float deg = start;
            for (int i = 0; i < items.Length; i++)
            {
                // Half the angular width an item takes. Example: ring 20 m, size 6 and no spare
                // give (6 + 1.5) / 20 = 0.375 rad, about 21.5 degrees.
                float half = (items[i].Size + (3f + spare) * 0.5f) / ring * Mathf.Rad2Deg;
                // An item that would overlap the door gap skips to its far edge; items are not
                // checked against end, so an overfull ring runs past the cliff side, as the
                // warning above reports.
                if (!float.IsNaN(gapFrom) && deg + half * 2f > gapFrom && deg < gapTo)
                    deg = gapTo;
                deg += half;
                degs[i] = deg;
                Village(deg, ring, items[i].Design);
                deg += half;
            }
            return degs;
        }

        /// <summary>
        /// Builds one design into its own container with terrain cuts ignored, then moves the
        /// container to the ring point. parent and ignoreCuts are restored in finally, so a failing
        /// design does not leave later placement writing into the container.
        /// </summary>
        private static void Village(float deg, float r, Action design)
        {
            Vector2 at = Polar(deg, r);
            GameObject house = new GameObject("IoV_Village");
            house.transform.SetParent(parent, false);
            Transform outer = parent;
            parent = house.transform;
            bool ignored = ignoreCuts;
            ignoreCuts = true;
            try
            {
                design();
            }
            finally
            {
                ignoreCuts = ignored;
                parent = outer;
            }
            // The design is built around the container's origin, so it is moved only afterwards.
            house.transform.localPosition = new Vector3(at.x, 0f, at.y);
            // Yaw 90 − deg turns local +Z to (cos deg, sin deg) in X and Z, the same azimuth
            // convention as Atan2(at.y, at.x) in BeaconTower. This replaces any rotation Turned
            // set on the container during the design.
            house.transform.localRotation = Quaternion.Euler(0f, 90f - deg, 0f);
        }

        /// <summary>
        /// Maps the tier's style to its main ruin; any style not listed falls to FrostKeep.
        /// </summary>
        private static Action MainDesign()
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
        /// The ridge piece per style, with FrozenGraves for any style not listed; unlike Ridge it
        /// is always built and carries no guard.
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

        /// <summary>
        /// Stacks a beacon tower at a point: a base sunk 0.3 m below the lowest ground within 1.2
        /// m, the given number of pillars, then the tier's beacon prefab. Each Top result becomes
        /// the height of the next piece, and every piece shares the same yaw derived from the
        /// point's azimuth.
        /// </summary>
        private static void BeaconTower(Vector2 at, int pillars)
        {
            float deg = Mathf.Atan2(at.y, at.x) * Mathf.Rad2Deg;
            Vector3 rot = new Vector3(0f, 90f - deg, 0f);
            float y = GroundMin(at.x, at.y, 1.2f) - 0.3f;
            float top = Top(At(tier.BeaconBase, new Vector3(at.x, y, at.y), rot, false), y + 1f);
            for (int i = 0; i < pillars; i++)
                top = Top(At(tier.BeaconPillar, new Vector3(at.x, top, at.y), rot, false), top + 2f);
            At(IsletBeacons.PrefabName(tier), new Vector3(at.x, top, at.y), rot, false);
        }

        /// <summary>
        /// The older small-islet path: a weighted main ruin and an optional ridge per style, with
        /// nothing placed for an unknown style.
        /// </summary>
        private static void PlaceRuins()
        {
            switch (tier.Style)
            {
                default: break;
                case RuinStyle.StoneHall:
                    MainRuin(StoneHall, FishingCamp);
                    Ridge(StoneTower);
                    break;
                case RuinStyle.StiltHut:
                    MainRuin(StiltHut, SunkenShrine);
                    Ridge(Graves);
                    break;
                case RuinStyle.FulingCamp:
                    MainRuin(FulingCamp, FulingRuin);
                    Ridge(FulingLookout);
                    break;
                case RuinStyle.DvergrRuin:
                    MainRuin(DvergrRuin, DvergrOutpost);
                    Ridge(DvergrColumn);
                    break;
                case RuinStyle.GraustenFort:
                    MainRuin(GraustenFort, AshlandsArches);
                    Ridge(GraustenPillar);
                    break;
                case RuinStyle.DvergrCamp:
                    MainRuin(DvergrCamp, DvergrDigSite);
                    Ridge(DvergrWatch);
                    break;
                case RuinStyle.FrostKeep:
                    MainRuin(FrostKeep, FrozenCamp);
                    Ridge(FrozenGraves);
                    break;
            }
        }

        /// <summary>
        /// Picks the small islet's main design from the saved drafts of its
        /// tier, the two old ruins and the nest site, then the ridge.
        /// </summary>
        private static void PlaceTemplates(int onlyDesign)
        {
            Action a, b, ridge;
            OldDesigns(out a, out b, out ridge);
            List<Action> designs = new List<Action>();
            List<float> weights = new List<float>();
            int design = 1;
            // Drafts are numbered from 1 and read until ReadDraft returns null, so a gap in the
            // numbering ends the list.
            while (true)
            {
                string id = SmallDraftId(tier, design);
                List<DraftEntry> draft = ReadDraft(id);
                if (draft == null) break;
                if (onlyDesign <= 0 || design == onlyDesign)
                {
                    // id and draft are declared inside the loop body, so each lambda keeps its own
                    // draft. With onlyDesign set, only that draft is added, once at 0 degrees, and
                    // the search stops.
                    designs.Add(Turned(() => BuildSmallDraft(id, draft), 0f));
                    weights.Add(1f);
                    if (onlyDesign > 0) break;
                    designs.Add(Turned(() => BuildSmallDraft(id, draft), 180f));
                    weights.Add(1f);
                }
                design++;
            }
            if (onlyDesign <= 0)
            {
                // The old ruins and the nest site join only the open choice. Example with two
                // drafts and a nest: weights 4 × 1 + 2 × 0.75 + 1.2 = 6.7, so each turned draft
                // has weight 1 against that total.
                designs.Add(Turned(WithWard(a), 90f));
                weights.Add(0.75f);
                designs.Add(Turned(WithWard(b), 270f));
                weights.Add(0.75f);
                if (tier.Nest != null)
                {
                    designs.Add(NestSite);
                    weights.Add(1.2f);
                }
            }
            // Reached when onlyDesign names a draft that does not exist, since no old design is
            // added in that case.
            if (designs.Count == 0)
            {
                Plugin.Log.LogWarning(locationName + ": no small designs for " + tier.Name
                    + "; it keeps the old ruin");
                designs.Add(WithWard(a));
                weights.Add(1f);
            }
            OneOf(weights.ToArray(), designs.ToArray());
            Ridge(ridge);
        }

        /// <summary>
        /// Runs a design and then, on tiers with a Dvergr outpost, places the Dvergr ward.
        /// </summary>
        private static Action WithWard(Action design)
        {
            return () =>
            {
                design();
                if (tier.DvergrOutpost)
                    PlaceDvergrWard();
            };
        }

        /// <summary>
        /// The old fixed designs of this tier's style: two ruins and one for
        /// the ridge.
        /// </summary>
        private static void OldDesigns(out System.Action a, out System.Action b,
            out System.Action ridge)
        {
            switch (tier.Style)
            {
                case RuinStyle.StoneHall: a = StoneHall; b = FishingCamp; ridge = StoneTower; break;
                case RuinStyle.StiltHut: a = StiltHut; b = SunkenShrine; ridge = Graves; break;
                case RuinStyle.FulingCamp: a = FulingCamp; b = FulingRuin; ridge = FulingLookout; break;
                case RuinStyle.DvergrRuin: a = DvergrRuin; b = DvergrOutpost; ridge = DvergrColumn; break;
                case RuinStyle.GraustenFort: a = GraustenFort; b = AshlandsArches; ridge = GraustenPillar; break;
                case RuinStyle.DvergrCamp: a = DvergrCamp; b = DvergrDigSite; ridge = DvergrWatch; break;
                default: a = FrostKeep; b = FrozenCamp; ridge = FrozenGraves; break;
            }
        }

        /// <summary>
        /// With no nest the four turned ruins are equally likely; with a nest each has 0.19 and the
        /// nest site 0.24, summing to 1.
        /// </summary>
        private static void MainRuin(System.Action a, System.Action b)
        {
            if (tier.Nest == null)
            {
                OneOf(Turned(a, 0f), Turned(a, 180f), Turned(b, 90f), Turned(b, 270f));
                return;
            }
            OneOf(new[] { 0.19f, 0.19f, 0.19f, 0.19f, 0.24f },
                Turned(a, 0f), Turned(a, 180f), Turned(b, 90f), Turned(b, 270f),
                new System.Action(NestSite));
        }

        /// <summary>A ruin turned about its own centre.</summary>
        private static System.Action Turned(System.Action design, float yaw)
        {
            // The yaw is set on the current parent after the design is built, so every piece
            // placed under it turns together, replacing any rotation parent had.
            return () =>
            {
                design();
                parent.localRotation = Quaternion.Euler(0f, yaw, 0f);
            };
        }

        private static void NestSite()
        {
            // A NestCount of 1 or 2 uses those layouts; any other value gets the four-nest layout.
            int rolled = tier.NestCount;
            Vector2[] nests;
            switch (rolled)
            {
                case 1:
                    nests = new[] { Vector2.zero };
                    break;
                case 2:
                    nests = new[] { new Vector2(-1.6f, 0.3f), new Vector2(1.7f, -0.4f) };
                    break;
                default:
                    nests = new[] { new Vector2(-1.4f, 1.2f), new Vector2(1.5f, 1f),
                        new Vector2(-1.2f, -1.5f), new Vector2(1.3f, -1.3f) };
                    break;
            }
            for (int i = 0; i < nests.Length; i++)
                PlaceNetworked(new[] { tier.Nest }, nests[i], i * 77f, 0f);
            float[] azimuths = { CragAx, 140f, 250f, 320f };
            // Four big rocks ring the nests at 4.8 m, their yaw twice their azimuth and their size
            // alternating between 2 and 2.8.
            for (int i = 0; i < azimuths.Length; i++)
                OnGround(tier.BigRocks, Polar(azimuths[i], 4.8f), azimuths[i] * 2f,
                    2f + (i % 2) * 0.8f, 0.4f);
            // NestProps is indexed at 0 and 1, so it needs at least two entries.
            PropAtMost(tier.NestProps[0], Polar(CragAx + 65f, 3.6f), CragAx, 0.15f, 2.4f);
            PropAtMost(tier.NestProps[1], Polar(200f + 90f, 3.2f), 200f, 0.05f, 1.6f);
            // Guards and the chest go behind the nests at azimuth 200 degrees, 3.2 m out.
            Vector2 behind = Polar(200f, 3.2f);
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(behind.x, PlateauHeight,
                behind.y), 20f);
        }

        private static void Ridge(System.Action build)
        {
            // The ridge piece and its guard come together on 75% of the rolls, or not at all.
            Optional(0.75f, () =>
            {
                build();
                RidgeGuard();
            });
        }
    }
}
