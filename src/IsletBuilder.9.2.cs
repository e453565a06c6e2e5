/*
 * Builds the story islets and the Valhalla floating rock, and registers each one as a Jotunn
 * custom location. Each story islet method runs in the same order. BeginStory sets the shared
 * static state (tier, locationName, seed, root, parent and the counters) and lays ground and
 * rocks. Placement helpers then add pieces under parent, and EndStory attaches a Location and
 * registers a LocationConfig for ocean spots. Valhalla is registered with Quantity 0, so world
 * generation never places it. Instead, ValhallaTick on the server periodically calls PlaceValhalla
 * once the "iovvalhallaopen" global key is set. PlaceValhalla searches outward for open deep sea
 * and registers the location there.
 */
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
        /// Single-name form: wraps the name in a one-element candidate list and defers to the array
        /// overload.
        /// </summary>
        private static void PropAtMost(string name, Vector2 at, float rotY, float sink, float maxSize)
        {
            PropAtMost(new[] { name }, at, rotY, sink, maxSize);
        }

        // A prop shrunk so that its footprint is no wider than maxSize
        private static void PropAtMost(string[] candidates, Vector2 at, float rotY, float sink, float maxSize)
        {
            GameObject prop = Copy(candidates, new Vector3(0f, rotY, 0f), 0f, true);
            // If no candidate could be copied, nothing is placed and the call returns silently.
            if (prop == null)
            {
                return;
            }

            Bounds bounds = LocalBounds(prop);
            // The footprint is the wider of the X and Z extents; the height is ignored when
            // deciding whether to shrink.
            float size = Mathf.Max(bounds.size.x, bounds.size.z);
            if (size > maxSize)
            {
                // The scale is uniform, so height shrinks with the footprint. For example, a
                // 6-wide prop with maxSize 2 gets scale 1/3, giving a footprint of 2. The scale is
                // set outright, not multiplied, so any earlier scale on the copy is replaced.
                prop.transform.localScale = Vector3.one * (maxSize / size);
                // Bounds are measured again because the ground sample and the sink below must use
                // the shrunk size.
                bounds = LocalBounds(prop);
            }

            // Ground is sampled over a radius of 40% of the footprint. sink is a fraction of the
            // prop's height: sink 0.05 on a 2-high prop lowers it by 0.1.
            float y = GroundMin(at.x, at.y, 0.4f * Mathf.Max(bounds.size.x, bounds.size.z)) - sink * bounds.size.y;
            Move(prop, bounds, new Vector3(at.x, y, at.y), false);
        }

        /// <summary>
        /// Each builder overwrites the shared static state (tier, root, parent, seed, counters), so
        /// these calls must run one after another, never interleaved.
        /// </summary>
        internal static void RegisterStoryIslets()
        {
            OldBrimHarbour();
            KetillsIslet();
            SigrunsIslet();
            OrmrsIslet();
            DvergrHold();
            HafdisShore();
            HiddenIslet();
            FinalArena();
            SunkenFleet();
        }

        /// <summary>
        /// seed is shifted after SetVariant, so the per-islet shift is added on top of whatever the
        /// variant sets. The built and missing counters are cleared so EndStory's debug line
        /// reports only this islet.
        /// </summary>
        private static void BeginStory(string name, IsletTier kind, int variant, float seedShift)
        {
            tier = kind;
            locationName = name;
            SetVariant(variant);
            seed += seedShift;
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            built = 0;
            missing = 0;
            // Ground and rocks go in before any story pieces, which are then placed on and around
            // them.
            BuildGround();
            PlaceRocks();
        }

        private static void EndStory(float minDistance, float maxDistance)
        {
            // Default: the location gets random ruin damage and three candidate spots.
            EndStory(minDistance, maxDistance, true);
        }

        private static void EndStory(float minDistance, float maxDistance, bool ruined)
        {
            EndStory(minDistance, maxDistance, ruined, 3);
        }

        private static void EndStory(float minDistance, float maxDistance, bool ruined, int spots)
        {
            Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found");

            LocationConfig config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.BiomeArea = Heightmap.BiomeArea.Median;
            // Quantity is the number of spots world generation may try; with Unique set, the log
            // line below reports that one is kept. A spots value of 0 leaves nothing for world
            // generation to place.
            config.Quantity = spots;
            config.Priotized = true;
            config.Unique = true;
            config.SnapToWater = true;
            config.RandomRotation = true;
            config.ClearArea = false;
            config.ExteriorRadius = CragAx;
            config.MinAltitude = -1000f;
            // With MinAltitude -1000 and MaxAltitude -6, only spots whose altitude is -6 or lower
            // qualify.
            config.MaxAltitude = -6f;
            config.MinTerrainDelta = 0f;
            config.MaxTerrainDelta = 1000f;
            config.MinDistance = minDistance;
            config.MaxDistance = maxDistance;
            config.Group = locationName;
            // Group is this islet's own name, and MinDistanceFromSimilar keeps its spots at least
            // 600 apart.
            config.MinDistanceFromSimilar = 600f;

            // The Location component must be on root before it is handed to AddCustomLocation;
            // ruined controls whether the game applies random damage to the pieces.
            root.AddComponent<Location>().m_applyRandomDamage = ruined;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo($"Registered location {locationName} (3 possible spots, one is kept)");
        }

        private static void OldBrimHarbour()
        {
            // The first tier, with variant 2 and a seed shift of 400.
            BeginStory("IoV_Story_OldHarbour", IsletTier.All[0], 2, 400f);

            StoneHall();
            StoneTower();
            RidgeGuard();

            // The beacon on its base and pillar, facing the sea
            float beaconDeg = cliffDeg - 28f;
            // The beacon sits 28 degrees before the cliff direction, 2.5 beyond the plateau edge
            // at that angle.
            Vector2 beaconAt = Polar(beaconDeg, PlateauAt(beaconDeg) + 2.5f);
            // Yaw 90 minus the polar angle turns the piece to face along that radius. For example,
            // beaconDeg 90 gives yaw 0.
            Vector3 facing = new Vector3(0f, 90f - beaconDeg, 0f);
            float ground = GroundMin(beaconAt.x, beaconAt.y, 1f) - 0.3f;
            // Base, pillar and beacon are stacked: each Top result becomes the y of the next
            // piece. The base starts 0.3 below the lowest ground sampled within 1 of the spot.
            float top = Top(At(tier.BeaconBase, new Vector3(beaconAt.x, ground, beaconAt.y), facing, false), ground + 1f);
            top = Top(At(tier.BeaconPillar, new Vector3(beaconAt.x, top, beaconAt.y), facing, false), top + 2f);
            At(IsletBeacons.PrefabName(tier), new Vector3(beaconAt.x, top, beaconAt.y), facing, false);

            float stoneDeg = cliffDeg - 52f;
            // The story stone stands 52 degrees before the cliff, 1.2 beyond the plateau edge,
            // facing outward like the beacon.
            PlaceNetworked(new[] { "IoV_StoryStone_Harbour" }, Polar(stoneDeg, PlateauAt(stoneDeg) + 1.2f), 90f - stoneDeg, 0f);

            PlaceDock(cliffDeg + 229f);
            PlaceWreck(cliffDeg + 194f);

            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            // This islet's minimum distance is a fixed 800, not derived from the tier's
            // MinDistance like the others.
            EndStory(800f, IsletTier.All[0].MaxDistance);
        }

        private static void KetillsIslet()
        {
            BeginStory("IoV_Story_Ketill", IsletTier.All[1], 0, 600f);

            float ground = PlateauHeight;

            // quietProps is set only around the scattered decor props and the lying weapons, and
            // cleared right after them.
            quietProps = true;

            Prop(new[] { "fire_pit" }, new Vector2(0.5f, -0.8f), 0f, 0.05f);
            Prop(new[] { "barrell_static", "barrell" }, new Vector2(-2.8f, 1.6f), 70f, 0.05f);
            Prop(new[] { "CargoCrate", "dvergrprops_crate" }, new Vector2(2.6f, 2.4f), 25f, 0.05f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(-1.6f, -2.6f), 40f, 0.05f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(2.2f, -1.9f), 210f, 0.05f);
            Prop(new[] { "bone_stack" }, new Vector2(-3.4f, -0.6f), 0f, 0.1f);
            // Each Lying call lists a preferred item first and a fallback second; the last number
            // differs per item (1.4 sword, 1.2 axe, 2 spear).
            Lying(new[] { "SwordBronze", "SwordIron" }, new Vector2(-0.9f, -2.2f), 30f, 1.4f);
            Lying(new[] { "AxeBronze", "AxeIron" }, new Vector2(1.6f, -1.2f), 140f, 1.2f);
            Lying(new[] { "SpearBronze", "SpearFlint" }, new Vector2(-2.4f, 0.4f), 80f, 2f);

            quietProps = false;

            // Three numbered stones at cliffDeg-40, cliffDeg and cliffDeg+40, each 0.8 inside the
            // plateau edge.
            for (int i = 0; i < 3; i++)
            {
                float stoneDeg = cliffDeg - 40f + i * 40f;
                PlaceNetworked(new[] { "IoV_StoryStone_Ketill" + (i + 1) }, Polar(stoneDeg, PlateauAt(stoneDeg) - 0.8f), 90f - stoneDeg, 0f);
            }

            CourtyardGuardsAndChest(ground, new Vector3(-0.6f, ground, 3.4f), 180f);
            // The spawner is raised 0.2 above the plateau height used for the courtyard.
            PlaceNetworked("IoV_Spawner_IoV_Ketill", new Vector3(0f, ground + 0.2f, -1.6f), 0f);

            Graves();
            HrafnsStone();
            RidgeGuard();
            PlaceWreck(cliffDeg + 194f);
            PlaceDock(cliffDeg + 140f);

            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            // The tier's MinDistance plus 400 pushes Ketill's islet further out than the plain
            // tier minimum.
            EndStory(IsletTier.All[1].MinDistance + 400f, IsletTier.All[1].MaxDistance);
        }

        // count numbered story stones along the cliff, 40 degrees apart
        private static void StoryStones(string prefix, int count)
        {
            for (int i = 0; i < count; i++)
            {
                float stoneDeg = cliffDeg - 40f + i * 40f;
                PlaceNetworked(new[] { prefix + (i + 1) }, Polar(stoneDeg, PlateauAt(stoneDeg) - 0.8f), 90f - stoneDeg, 0f);
            }
        }

        private static void SigrunsIslet()
        {
            BeginStory("IoV_Story_Sigrun", IsletTier.All[2], 1, 800f);

            FulingCamp();
            FulingLookout();
            RidgeGuard();

            StoryStones("IoV_StoryStone_Sigrun", 3);

            quietProps = true;

            // The remains are laid out around the angle eye, roughly opposite the cliff: one pair
            // near eye and one pair about 145 degrees away from it.
            float eye = cliffDeg + 205f;
            Prop(new[] { "crypt_skeleton_laying" }, Polar(eye, PlateauAt(eye) - 1.2f), eye, 0.05f);

            // The sword sits FloorRise inside the plateau edge, 9 degrees past the skeleton.
            Lying(new[] { "SwordIron", "SwordBronze" }, Polar(eye + 9f, PlateauAt(eye + 9f) - FloorRise), eye + 60f, 1.4f);
            Prop(new[] { "crypt_skeleton_laying" }, Polar(eye - 150f, PlateauAt(eye - 150f) - 1.4f), eye + 100f, 0.05f);
            Lying(new[] { "AxeIron", "AxeBronze" }, Polar(eye - 141f, PlateauAt(eye - 141f) - 0.7f), eye + 20f, 1.2f);

            quietProps = false;

            // Both networked pieces are centred on the plateau at its height; the fishing prefab
            // name is chosen by tier.
            PlaceNetworked(IsletFishing.PrefabName(tier), new Vector3(0f, PlateauHeight, 0f), 0f);
            PlaceNetworked("IoV_Story_SigrunWaters", new Vector3(0f, PlateauHeight, 0f), 0f);

            PlaceDock(cliffDeg + 229f);
            PlaceWreck(cliffDeg + 194f);

            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            EndStory(IsletTier.All[2].MinDistance + 300f, IsletTier.All[2].MaxDistance);
        }

        private static void OrmrsIslet()
        {
            BeginStory("IoV_Story_Ormr", IsletTier.All[3], 3, 1000f);

            DvergrRuin();

            // The chest and guard spawner are set on FloorTop, with the spawner 0.2 higher.
            PlaceNetworked("IoV_Story_OrmrChest", new Vector3(1.8f, FloorTop, -1.6f), 300f);

            PlaceNetworked("IoV_Spawner_OrmrGuard", new Vector3(2.4f, FloorTop + 0.2f, 0.2f), 0f);

            StoryStones("IoV_StoryStone_Ormr", 3);

            // The numbered stones come before OrmrsLastStone, so the last stone is placed after
            // the three along the cliff.
            OrmrsLastStone();

            quietProps = true;

            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(5.8f, 2.4f), 200f, 0.05f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(-5.2f, 4.2f), 30f, 0.05f);
            Lying(new[] { "SwordSilver", "SwordIron" }, new Vector2(-3.2f, -5.6f), 110f, 1.4f);
            Lying(new[] { "MaceSilver", "MaceIron" }, new Vector2(3.6f, -5.4f), 20f, 1.2f);

            quietProps = false;

            DvergrColumn();

            RidgeGuard();
            PlaceWreck(cliffDeg + 194f);
            PlaceDock(cliffDeg + 140f);

            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            EndStory(IsletTier.All[3].MinDistance + 300f, IsletTier.All[3].MaxDistance);
        }

        private static void DvergrHold()
        {
            BeginStory("IoV_Story_Dvergr", IsletTier.All[4], 0, 1200f);

            DvergrCamp();
            PlaceDvergrWard();

            // The rune piece rests on top of a crate
            float ground = PlateauHeight - 0.05f;
            // The crate is turned 8 degrees and set 0.05 below the plateau height.
            GameObject crate = At("dvergrprops_crate", new Vector3(-0.6f, ground, -3.6f), new Vector3(0f, 8f, 0f), false);
            if (crate != null)
            {
                // The rune piece goes at the centre of the crate's solid top, 0.08 above it. If
                // the crate prefab is missing, no rune piece is placed at all.
                Bounds b = SolidBounds(crate);
                PlaceNetworked("IoV_Story_RunePiece",
                    new Vector3(b.center.x, b.max.y + 0.08f, b.center.z), 40f);
            }

            DvergrWatch();

            RidgeGuard();
            PlaceWreck(cliffDeg + 60f);
            PlaceDock(cliffDeg + 229f);

            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            // ruined is false here, so this hold gets no random damage.
            EndStory(IsletTier.All[4].MinDistance + 300f, IsletTier.All[4].MaxDistance, false);
        }

        private static void HafdisShore()
        {
            BeginStory("IoV_Story_Ashes", IsletTier.All[5], 2, 1400f);

            GraustenFort();
            GraustenPillar();
            RidgeGuard();

            StoryStones("IoV_StoryStone_Hafdis", 3);

            // The ash piece lies on the chest, or on the ground where the chest would stand
            float d = cliffDeg + 200f;
            // The chest spot is 200 degrees from the cliff, 1.6 inside the plateau edge, and
            // turned with yaw 270 minus the angle.
            Vector2 at = Polar(d, PlateauAt(d) - 1.6f);
            GameObject chest = OnGround(new[] { "TreasureChest_charredfortress", "TreasureChest_meadows" },
                at, 270f - d, 0f, 0.05f, true);
            if (chest != null)
            {
                Bounds c = SolidBounds(chest);
                PlaceNetworked("IoV_Story_AshPiece",
                    new Vector3(c.center.x, c.max.y + 0.08f, c.center.z), 30f);
            }
            else
            {
                PlaceNetworked("IoV_Story_AshPiece", new Vector3(at.x, Height(at.x, at.y) + 0.3f, at.y), 30f);
            }

            Prop(new[] { "grausten_pile" }, Polar(d + 12f, PlateauAt(d + 12f) - 1.2f), 40f, 0.2f);

            PlaceWreck(cliffDeg + 194f);
            PlaceDock(cliffDeg + 229f);

            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            EndStory(IsletTier.All[5].MinDistance + 300f, IsletTier.All[5].MaxDistance);
        }

        private static void HiddenIslet()
        {
            BeginStory("IoV_Story_Hidden", IsletTier.All[6], 3, 1600f);

            // Floor tiles are centred at -3, -1, 1 and 3 on each axis, giving a 4 by 4 grid of 16
            // tiles two apart, all at FloorTop.
            for (int x = -3; x <= 3; x += 2)
            {
                for (int z = -3; z <= 3; z += 2)
                {
                    At("MountainKit_int_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, true);
                }
            }

            // The wall is lowered 0.05 below the floor top and set at z 4.4, behind the floor's
            // far edge.
            float wallY = FloorTop - 0.05f;
            At("MountainKit_int_wall_4x4", new Vector3(-2f, wallY, 4.4f), Vector3.zero, false);
            At("MountainKit_int_wall_4x4", new Vector3(2f, wallY, 4.4f), Vector3.zero, false);

            Vector2[] pillars = new[]
            {
                new Vector2(-5.4f, -3.2f), new Vector2(5.4f, -3.2f),
                new Vector2(-5.8f, 0.8f), new Vector2(5.8f, 0.8f),
                new Vector2(-4.6f, 4.4f), new Vector2(4.6f, 4.4f)
            };
            // Each of the six spots gets two stone pillars stacked: the second goes on the top Top
            // reports for the first.
            foreach (Vector2 p in pillars)
            {
                float ground = PlateauHeight - 0.05f;
                float top = Top(At("stone_pillar", new Vector3(p.x, ground, p.y), Vector3.zero, false), ground + 2f);
                At("stone_pillar", new Vector3(p.x, top, p.y), Vector3.zero, false);
            }

            Prop(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, new Vector2(-4.6f, -5.2f), 0f, 0.05f);
            Prop(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, new Vector2(4.6f, -5.2f), 0f, 0.05f);
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, new Vector2(-3.2f, 3.4f), 0f, 0.05f);
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, new Vector2(3.2f, 3.4f), 0f, 0.05f);

            Ice(new Vector2(-6.4f, -1.4f), 140f, 2f);
            Ice(new Vector2(6.4f, -1.2f), 20f, 2.2f);
            Ice(new Vector2(-6f, 3f), 250f, 1.8f);
            Ice(new Vector2(6f, 3.2f), 310f, 1.8f);

            // The final stand is centred on the floor. The toy's last argument is a point 5 in
            // front of it.
            PlaceNetworked("IoV_Story_FinalStand", new Vector3(0f, FloorTop, 0.2f), 0f);
            GrimrsToy(new Vector2(-1.5f, 3.3f), 200f, FloorTop, new Vector3(0f, FloorTop, -5f));

            float eye = cliffDeg + 180f;
            // The lone story stone faces outward from the point opposite the cliff, 0.8 inside the
            // plateau edge.
            PlaceNetworked(new[] { "IoV_StoryStone_Hidden" }, Polar(eye, PlateauAt(eye) - 0.8f), 90f - eye, 0f);

            FrozenGraves();
            PlaceWreck(cliffDeg + 60f);
            PlaceDock(cliffDeg + 140f);

            PlacePlants();
            PlacePickables();

            // Spots 0 means world generation places none of this islet. Unlike the others, it gets
            // no hints and no outside guard.
            EndStory(IsletTier.All[6].MinDistance + 600f, IsletTier.All[6].MaxDistance, true, 0);
        }

        internal static void RegisterValhallaBase()
        {
            // Takes the first Meadows tier. If none exists, tier keeps whatever the last builder
            // left in it.
            foreach (IsletTier kind in IsletTier.All)
            {
                if (kind.Biome == Heightmap.Biome.Meadows)
                {
                    tier = kind;
                    break;
                }
            }

            locationName = ValhallaBase;
            root = ZoneManager.Instance.CreateLocationContainer(ValhallaBase);

            // Everything is built under a child lifted SkyHeight above the location root, and
            // parent points at it so placement helpers build in the sky.
            GameObject sky = new GameObject(SkyFloorName);
            sky.transform.SetParent(root.transform, false);
            sky.transform.localPosition = new Vector3(0f, SkyHeight, 0f);
            parent = sky.transform;
            built = 0;
            missing = 0;
            // A fixed seed makes the layout's random choices the same every time.
            seed = 911f;

            BuildFloatingRock(sky.transform);
            UnderRocks();
            // keepSounds is on only while the layout is built, and the finally block clears it
            // even if building throws.
            keepSounds = true;
            try
            {
                BuildValhallaLayout();
            }
            finally
            {
                keepSounds = false;
            }
            // Clouds, motes and the sky component are added after the layout, under the same sky
            // child.
            ValhallaClouds.Build(sky.transform);
            ValhallaClouds.Motes(sky.transform);
            sky.AddComponent<ValhallaSky>();

            Location location = root.AddComponent<Location>();
            location.m_applyRandomDamage = false;
            location.m_noBuild = true;
            // The no-build radius and exterior radius are both 102, so building is blocked over
            // the whole rock.
            location.m_noBuildRadiusOverride = 102f;
            location.m_exteriorRadius = 102f;

            // Never placed by world generation; PlaceValhalla puts it in the sea later
            LocationConfig config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.Quantity = 0;
            config.SnapToWater = true;
            config.ClearArea = false;
            config.RandomRotation = false;
            config.ExteriorRadius = 102f;
            config.Group = ValhallaBase;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo($"Registered location {ValhallaBase} (Valhalla's bare rock, {SkyHeight} m up)");
        }

        /// <summary>
        /// Scans the world's placed location instances and returns the first one whose prefab is
        /// the Valhalla base. Returns false with a zero position if the zone system isn't up yet.
        /// </summary>
        internal static bool FindValhalla(out Vector3 at)
        {
            at = Vector3.zero;
            if (ZoneSystem.instance == null)
            {
                return false;
            }

            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                if (instance.m_location != null && instance.m_location.m_prefabName == ValhallaBase)
                {
                    at = instance.m_position;
                    return true;
                }
            }
            return false;
        }

        internal static bool PlaceValhalla()
        {
            Vector3 existing;
            // If Valhalla already stands in the world, nothing more is done, so calling this again
            // is harmless.
            if (FindValhalla(out existing))
            {
                return true;
            }

            ZoneSystem zones = ZoneSystem.instance;
            // Only the server places it, and only once the zone system, world generator and
            // network are all up.
            if (zones == null || WorldGenerator.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return false;
            }

            ZoneSystem.ZoneLocation location = null;
            foreach (ZoneSystem.ZoneLocation candidate in zones.m_locations)
            {
                if (candidate != null && candidate.m_prefabName == ValhallaBase)
                {
                    location = candidate;
                    break;
                }
            }

            // Needs both the registered zone location and the handles used below. A null here
            // means registration never happened or the handles weren't found.
            if (location == null || registerValhalla == null || spawnValhalla == null)
            {
                Plugin.Log.LogWarning("Valhalla isn't registered");
                return false;
            }

            Vector3 spot;
            // Searches from radius 900 outward for a spot whose surroundings are open to a reach
            // of 152.
            if (!ValhallaSpot(out spot, 152f, 900f))
            {
                Plugin.Log.LogWarning("Valhalla: no open, deep sea found for it");
                return false;
            }
            // Snaps the spot to sea level, so the rock's base sits at the water line and the sky
            // child lifts it up.
            spot.y = zones.m_waterLevel;

            HashSet<Vector2s> generated = generatedZonesV != null ? generatedZonesV.GetValue(zones) as HashSet<Vector2s> : null;
            // If the spot's zone was already generated, registering alone would never build it, so
            // it is spawned at once. Otherwise it is built when its zone is generated.
            bool zoneBuilt = generated != null && generated.Contains(ZoneSystem.GetZone(spot));
            registerValhalla.Invoke(zones, new object[] { location, spot, zoneBuilt });
            if (zoneBuilt)
            {
                spawnValhalla.Invoke(zones, new object[] { location, 1234, spot, Quaternion.identity, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
            }

            Plugin.Log.LogInfo("Valhalla placed at " + spot.ToString("F0") + (zoneBuilt ? " (its zone already there: built now)" : " (built when its zone is)"));
            return true;
        }

        internal static void ValhallaTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated)
            {
                return;
            }

            // Counts down by frame time, so the checks below run about every 10 seconds.
            valhallaWait -= Time.deltaTime;
            if (valhallaWait > 0f)
            {
                return;
            }
            valhallaWait = 10f;

            Vector3 at;
            // Does nothing until the global key is set, or once Valhalla exists.
            if (!ZoneSystem.instance.GetGlobalKey("iovvalhallaopen") || FindValhalla(out at))
            {
                return;
            }

            if (!PlaceValhalla())
            {
                // A failed placement waits 120 seconds before trying again instead of 10.
                valhallaWait = 120f;
            }
        }

        // Searches outward in rings for deep sea with nothing else near it and open water all around
        private static bool ValhallaSpot(out Vector3 spot, float reach, float from)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            List<Vector3> taken = new List<Vector3>();
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                taken.Add(instance.m_position);
            }

            // Rings step out by 64 from `from` to just under 10000, centred on the world origin.
            // Points on each ring are about 64 apart: at radius 900, 2π·900/64 ≈ 88.4, which
            // rounds to 88 steps. The minimum of 16 steps covers small rings.
            for (float radius = from; radius < 10000f; radius += 64f)
            {
                int steps = Mathf.Max(16, Mathf.RoundToInt(radius * 2f * Mathf.PI / 64f));
                for (int step = 0; step < steps; step++)
                {
                    float angle = step * Mathf.PI * 2f / steps;
                    Vector3 at = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    // A centre must be Ocean biome with generated terrain at least 10 below water.
                    if (!DeepSea(at, water, 10f))
                    {
                        continue;
                    }

                    bool clear = true;
                    foreach (Vector3 other in taken)
                    {
                        // The centre must lie at least reach + 60 (212 for the call above) from
                        // every existing location, measured on X and Z only.
                        if (Utils.DistanceXZ(other, at) < reach + 60f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear)
                    {
                        continue;
                    }

                    bool open = true;
                    for (int i = 0; i < 12 && open; i++)
                    {
                        float around = i * Mathf.PI * 2f / 12f;
                        // The 12 points at distance reach, every 30 degrees, must all be ocean at
                        // least 4 deep; the loop stops at the first that isn't.
                        open = DeepSea(at + new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around)) * reach, water, 4f);
                    }
                    if (open)
                    {
                        spot = at;
                        return true;
                    }
                }
            }

            spot = Vector3.zero;
            return false;
        }

        private static bool DeepSea(Vector3 p, float water, float depth)
        {
            WorldGenerator world = WorldGenerator.instance;
            // Tests the generator's terrain, not edited terrain: Ocean biome and a height more
            // than depth below the water level.
            return world.GetBiome(p) == Heightmap.Biome.Ocean && world.GetHeight(p.x, p.z) < water - depth;
        }

        private static float VNoise(float x, float z)
        {
            // Perlin noise in 0..1 is mapped to -1..1; the fixed offsets move the sample away from
            // the origin.
            return Mathf.PerlinNoise(x + 911f, z + 637.7f) * 2f - 1f;
        }

        internal static float RockEdgeAt(float x, float z)
        {
            // Converts a point to its polar angle, so the rim radius depends only on direction,
            // not distance.
            return RockEdge(Mathf.Atan2(z, x));
        }

        private static float RockEdge(float angle)
        {
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            // Sampling noise at points on the unit circle makes angle 0 and 2π give the same
            // radius, so the rim closes without a seam. The radius stays within about ±16% of
            // ValhallaEdge.
            return ValhallaEdge * (1f + 0.11f * VNoise(cos * 1.4f + 3f, sin * 1.4f + 3f)
                + 0.05f * VNoise(cos * 3.5f + 9f, sin * 3.5f + 9f));
        }

        internal static float RockMeadow(float x, float z)
        {
            float noise = 1.1f * VNoise(x * 0.018f + 5f, z * 0.018f + 5f)
                + 0.45f * VNoise(x * 0.05f + 15f, z * 0.05f + 15f)
                + 0.08f * VNoise(x * 0.4f + 25f, z * 0.4f + 25f);
            // Three octaves of height, scaled by 1 minus ValhallaPads: where the pads value is 1
            // the ground is flat at 0.
            return noise * (1f - ValhallaPads(x, z));
        }

        private static void BuildFloatingRock(Transform sky)
        {
            // One extra column repeats angle 2π, so the seam has its own vertices. Vertex index is
            // ring × cols + seg for both the top and the underside.
            const int cols = RockSegments + 1;
            List<Vector3> verts = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color32> colors = new List<Color32>();
            List<int> topTris = new List<int>();
            List<int> bottomTris = new List<int>();

            Color32 meadow = Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);
            Color32 plains = Heightmap.GetBiomeColor(Heightmap.Biome.Plains);
            float uvScale = 213.2f;

            // The top face: rings out to the rim, dipping a little at the edge
            for (int ring = 0; ring <= TopRings; ring++)
            {
                // t runs 0..1 from the centre to the rim. The rim dip uses t from 0.9 to
                // 1.
                float t = ring / (float)TopRings;
                for (int seg = 0; seg < cols; seg++)
                {
                    float angle = seg * Mathf.PI * 2f / RockSegments;
                    float r = t * RockEdge(angle);
                    float cx = Mathf.Cos(angle) * r;
                    float cz = Mathf.Sin(angle) * r;
                    // The dip is 0 up to t = 0.9 and eases to the full 1.6 at the rim. For
                    // example, t = 0.95 gives 0.5, smoothstepped to 0.5, a dip of 0.8.
                    float rim = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.9f) / 0.10f));
                    verts.Add(new Vector3(cx, RockMeadow(cx, cz) - rim * 1.6f, cz));
                    // Top UVs are planar from X and Z, one texture span across 213.2, centred on
                    // the rock.
                    uvs.Add(new Vector2(cx / uvScale + 0.5f, cz / uvScale + 0.5f));
                    colors.Add(MeadowColour(cx, cz, meadow, plains));
                }
            }

            // The underside: gathered in from the rim down to a point, with cracks in its sides
            int bottomStart = verts.Count;
            for (int ring = 1; ring <= SideRings; ring++)
            {
                float v = ring / (float)SideRings;
                for (int seg = 0; seg < cols; seg++)
                {
                    float angle = seg * Mathf.PI * 2f / RockSegments;
                    float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);

                    float edge = RockEdge(angle);
                    float gather = 0.92f;
                    // The radius shrinks as (1 - v)^0.75, reaching the point on the last ring,
                    // which is forced to radius 0.
                    float gone = Mathf.Pow(1f - v, 0.75f);
                    // The coarse crack noise is faded in over the first quarter of the depth, so
                    // the rim where it joins the top stays close to the top edge.
                    float crack = 1f + 0.16f * Noise(ca * 2.2f + v * 3f + 51f, sa * 2.2f + v * 3f + 51f) * Mathf.Clamp01(v * 4f)
                        + 0.07f * Noise(ca * 7f + v * 9f + 71f, sa * 7f + v * 9f + 71f);

                    float r = ring == SideRings ? 0f : edge * gather * gone * crack;
                    // Each side ring starts 2 below the rim's dipped height and sinks by
                    // v^DoorScale × RockDepth. Noise of up to ±6 × v roughens it deeper down.
                    float y = RockMeadow(Mathf.Cos(angle) * edge, Mathf.Sin(angle) * edge) - 1.6f
                        - 2f - Mathf.Pow(v, DoorScale) * RockDepth
                        + 6f * Noise(ca * 3f + v * 5f + 91f, sa * 3f + v * 5f + 91f) * v;

                    verts.Add(new Vector3(ca * r, y, sa * r));
                    // Side UVs wrap by arc length (angle × edge) and height, one tile per 24.
                    uvs.Add(new Vector2(angle * edge / 24f, y / 24f));
                    colors.Add(new Color32(255, 255, 255, 255));
                }
            }

            for (int ring = 0; ring < TopRings; ring++)
            {
                int a = ring * cols, b = (ring + 1) * cols;
                for (int seg = 0; seg < RockSegments; seg++)   // two triangles per cell
                {
                    // Each cell becomes two triangles between ring a and the next ring b, with the
                    // same winding on both the top and the underside.
                    topTris.Add(a + seg); topTris.Add(a + seg + 1); topTris.Add(b + seg);
                    topTris.Add(a + seg + 1); topTris.Add(b + seg + 1); topTris.Add(b + seg);
                }
            }

            // The first side ring joins the outermost top ring
            for (int ring = 0; ring < SideRings; ring++)
            {
                // Side ring 0 stitches to the top's outermost ring at TopRings × cols, closing the
                // gap between the two faces.
                int above = ring == 0 ? TopRings * cols : bottomStart + (ring - 1) * cols;
                int below = bottomStart + ring * cols;
                for (int seg = 0; seg < RockSegments; seg++)
                {
                    bottomTris.Add(above + seg); bottomTris.Add(above + seg + 1); bottomTris.Add(below + seg);
                    bottomTris.Add(above + seg + 1); bottomTris.Add(below + seg + 1); bottomTris.Add(below + seg);
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = SkyGroundName;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            // Two submeshes, top then underside, matching the two materials assigned below in the
            // same order.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(topTris, 0);
            mesh.SetTriangles(bottomTris, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            GameObject ground = new GameObject(SkyGroundName);
            ground.layer = LayerMask.NameToLayer("static_solid");
            ground.transform.SetParent(sky, false);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = ground.AddComponent<MeshRenderer>();
            // The collider uses the same mesh, so the underside and the cracks are solid too.
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            renderer.sharedMaterials = new[] { MeadowMaterial(), UndersideMaterial() };
            Plugin.Debug($"Valhalla: the rock has {verts.Count} points; materials {renderer.sharedMaterials[0].name}, {renderer.sharedMaterials[1].name}");
        }
    }
}
