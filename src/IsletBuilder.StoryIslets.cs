/*
 * Builds the story islets and Valhalla's floating rock as custom locations, and later plants
 * Valhalla into a running world. Each story builder calls BeginStory, which fills the shared
 * static fields (tier, name, seed, root, parent, counters) and lays ground and rocks. It then
 * places pieces under that root with At, Prop and PlaceNetworked, and finishes with EndStory,
 * which registers the root with a LocationConfig. Because every helper reads those shared fields,
 * the builders must run one at a time and in that order. On the server, ValhallaTick drives
 * PlaceValhalla, which finds a deep-sea spot through ValhallaSpot and either builds the rock at
 * once through BuildLocationNow or registers it for when its zone generates.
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
        private static void AshlandsArches()
        {
            // x and z take only the values -1 and 1, so the four floor tiles centre on (±1.5,
            // ±1.5) and meet at the origin; only the (1, 1) tile uses the broken variant.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    At(x == 1 && z == 1 ? "Ashlands_Ruins_Floor_3x3_broken1" : "Ashlands_Ruins_Floor_3x3", new Vector3(x * 1.5f, FloorTop, z * 1.5f), Vector3.zero, true);
                }
            }
            // The arches and pillars stand on PlateauHeight instead of FloorTop, so they frame the
            // tiled square from outside it, about 4 m out on three sides.
            At("Ashlands_Arch1", new Vector3(0, PlateauHeight, 4f), Vector3.zero, false);
            At("Ashlands_Arch2_Broken2", new Vector3(-4f, PlateauHeight, 0), new Vector3(0, 90f, 0), false);
            At("Ashlands_Ruins_twist_PillarBase", new Vector3(4f, PlateauHeight, 3f), Vector3.zero, false);
            At("Ashlands_Ruins_twist_PillarBaseSmall", new Vector3(4.2f, PlateauHeight, -2.5f), Vector3.zero, false);
            // The last argument is a sink amount that differs by prop, 0.2 for the stone pieces
            // and 0.02 for the pots.
            Prop(new[] { "Ashlands_Ruins_TopStone" }, new Vector2(-2.5f, -4.5f), 30f, 0.2f);
            Prop(new[] { "grausten_pile" }, new Vector2(5.5f, 0.5f), 0, 0.2f);
            Prop(new[] { "ashland_pot3_red" }, new Vector2(-2f, 2.4f), 0, 0.02f);
            Prop(new[] { "ashland_pot1_green" }, new Vector2(2.6f, -2.8f), 0, 0.02f);
            // Guards and chest use the same FloorTop the tiles were laid at, so they stand on the
            // floor rather than on the terrain below.
            CourtyardGuardsAndChest(FloorTop, new Vector3(-1f, FloorTop, 1.6f), 180f);
        }

        // a spot just past the cliff's edge, turned to face out from the island
        private static void RidgeSpot(float radius, out Vector2 centre, out Quaternion turn, out float bottom)
        {
            // The centre lies 3 m past the plateau edge along cliffDeg. A yaw of 90 − cliffDeg
            // turns local +z toward (cos cliffDeg, sin cliffDeg) in x–z, so for cliffDeg 30 the
            // turn is 60°. Bottom is the lowest ground within radius, lowered 0.3 m so a piece set
            // there has no gap under any side.
            centre = Polar(cliffDeg, PlateauAt(cliffDeg) + 3f);
            turn = Quaternion.Euler(0, 90f - cliffDeg, 0);
            bottom = GroundMin(centre.x, centre.y, radius) - 0.3f;
        }

        // places a piece at a position given relative to a turned centre
        private static GameObject Local(string name, Vector2 centre, Quaternion turn, float lx, float lz, float y, float rotY)
        {
            // The local offset is rotated by the turn before it is added to the centre, so the
            // same lx/lz layout follows the cliff around the island. With a 90° turn, lx 1 and lz
            // 0 give an offset of (0, 0, -1). The y value is absolute and is not rotated, and the
            // piece's yaw is the turn's yaw plus rotY.
            Vector3 offset = turn * new Vector3(lx, 0, lz);
            return At(name, new Vector3(centre.x + offset.x, y, centre.y + offset.z), new Vector3(0, turn.eulerAngles.y + rotY, 0), false);
        }

        // the height of a piece's top, or the fallback when the piece wasn't placed
        private static float Top(GameObject piece, float fallback)
        {
            // Callers stack pieces with this result, so a missing prefab still yields a height,
            // the caller's guess, and the pieces above it keep going.
            if (piece == null)
            {
                return fallback;
            }
            // Taking 0.05 m off the solid top makes the next stacked piece overlap slightly
            // instead of floating on a seam.
            return SolidBounds(piece).max.y - 0.05f;
        }

        private static void LyingBeams(string beam, string pole)
        {
            // edge is 3 m past the plateau rim, so the offsets 3.5, 3.2 and 4.5 below put the
            // three pieces 0.5, 0.2 and 1.5 m inside the rim, each within 9° of the cliff
            // direction.
            float edge = PlateauAt(cliffDeg) + 3f;
            Vector2 first = Polar(cliffDeg - 9f, edge - 3.5f);
            // Each piece is dropped 0.05 m below the terrain height at its own point, so it rests
            // in the ground.
            At(beam, new Vector3(first.x, Height(first.x, first.y) - 0.05f, first.y), new Vector3(0, 70f, 0), false);
            Vector2 second = Polar(cliffDeg + 8f, edge - 3.2f);
            // The 85° tilt about z lays the pole roughly on its side, while the beams keep small
            // or no x/z tilts.
            At(pole, new Vector3(second.x, Height(second.x, second.y) - 0.05f, second.y), new Vector3(0, 150f, 85f), false);
            Vector2 third = Polar(cliffDeg + 2f, edge - 4.5f);
            At(beam, new Vector3(third.x, Height(third.x, third.y) - 0.05f, third.y), new Vector3(4f, 10f, -3f), false);
        }

        private static void Prop(string[] candidates, Vector2 at, float rotY = 0f, float sink = 0f)
        {
            // The candidate list is passed whole to OnGround, together with the rotation and sink;
            // the remaining arguments are fixed here.
            OnGround(candidates, at, rotY, 0f, sink, true);
        }

        private static void PropAtMost(string name, Vector2 at, float rotY, float sink, float maxSize)
        {
            // Wraps a single prefab name in a one-element candidate list so both overloads share
            // one path.
            PropAtMost(new[] { name }, at, rotY, sink, maxSize);
        }

        // a prop scaled down so its footprint is no wider than maxSize
        private static void PropAtMost(string[] candidates, Vector2 at, float rotY, float sink, float maxSize)
        {
            // Copy creates the first candidate found; when none is, nothing is placed and the call
            // returns quietly.
            GameObject go = Copy(candidates, new Vector3(0, rotY, 0), 0f, true);
            if (go == null)
            {
                return;
            }
            Bounds bounds = LocalBounds(go);
            // Footprint is the larger of the x and z extents; height is not limited.
            float size = Mathf.Max(bounds.size.x, bounds.size.z);
            if (size > maxSize)
            {
                // The scale is uniform, so a 3 m wide prop with maxSize 1.5 becomes half size in
                // every axis and 1.5 m wide. Bounds are measured again afterwards because every
                // later step uses the scaled size.
                go.transform.localScale = Vector3.one * (maxSize / size);
                bounds = LocalBounds(go);
            }
            // Sink here is a fraction of the prop's height: a 2 m tall prop with sink 0.1 goes 0.2
            // m below the lowest ground within 0.4 of its footprint.
            float y = GroundMin(at.x, at.y, 0.4f * Mathf.Max(bounds.size.x, bounds.size.z)) - sink * bounds.size.y;
            Move(go, bounds, new Vector3(at.x, y, at.y), false);
        }

        internal static void RegisterStoryIslets()
        {
            // The nine builders run one after another, and each starts by resetting the shared
            // state through BeginStory, so none of them depends on what the one before it left.
            OldBrimHarbour(); KetillsIslet(); SigrunsIslet(); OrmrsIslet(); DvergrHold(); HafdisShore(); HiddenIslet(); FinalArena(); SunkenFleet();
        }

        private static void BeginStory(string name, IsletTier kind, int variant, float seedShift)
        {
            // These fields are set before BuildGround and PlaceRocks, which take no arguments and
            // so work from tier, variant and seed.
            tier = kind;
            locationName = name;
            SetVariant(variant);
            // The shift is added after SetVariant, so it offsets whatever seed that call leaves,
            // giving each story its own layout.
            seed += seedShift;
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            // The counters start at zero here and are reported by EndStory, so they count the
            // parts of one islet only.
            built = 0;
            missing = 0;
            BuildGround();
            PlaceRocks();
        }

        private static void EndStory(float minDistance, float maxDistance)
        {
            // The short overloads default to a ruined look and three candidate spots.
            EndStory(minDistance, maxDistance, true);
        }

        private static void EndStory(float minDistance, float maxDistance, bool ruined)
        {
            EndStory(minDistance, maxDistance, ruined, 3);
        }

        private static void EndStory(float minDistance, float maxDistance, bool ruined, int spots)
        {
            // built and missing are logged so prefabs missing from the game show up per islet.
            Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found");
            // Ocean biome, snapping to water and the negative altitude range keep these islets out
            // at sea. Unique with a quantity of spots, as the log line below states, lets the
            // world keep one of the candidates.
            LocationConfig cfg = new LocationConfig
            {
                Biome = Heightmap.Biome.Ocean,
                BiomeArea = Heightmap.BiomeArea.Median,
                Quantity = spots,
                Priotized = true,
                Unique = true,
                SnapToWater = true,
                RandomRotation = true,
                ClearArea = false,
                ExteriorRadius = 30f,
                MinAltitude = -1000, MaxAltitude = -6,
                MinTerrainDelta = 0f, MaxTerrainDelta = 1000f,
                MinDistance = minDistance,
                MaxDistance = maxDistance,
                Group = locationName,
                // at least this far from another of the same group
                MinDistanceFromSimilar = 600f
            };

            // The Location component carries the random-damage flag, so ruined decides whether
            // placed pieces come out worn.
            Location script = root.AddComponent<Location>();
            script.m_applyRandomDamage = ruined;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, cfg));
            Plugin.Log.LogInfo($"Registered location {locationName} ({spots} possible spots, one is kept)");
        }

        private static void OldBrimHarbour()
        {
            // Every story builder passes a tier from IsletTier.All, a fixed variant and a
            // different seed shift, which keeps their layouts apart.
            BeginStory("IoV_Story_OldHarbour", IsletTier.All[0], variant: 2, seedShift: 400f);
            StoneHall();
            StoneTower();
            RidgeGuard();
            // The beacon sits 28° round from the cliff and 2.5 m past the plateau edge, facing
            // outward with the same 90 − deg yaw used elsewhere.
            float beaconDeg = cliffDeg - 28f;
            Vector2 beaconAt = Polar(beaconDeg, PlateauAt(beaconDeg) + 2.5f);
            Vector3 beaconTurn = new Vector3(0, 90f - beaconDeg, 0);
            float beaconBottom = GroundMin(beaconAt.x, beaconAt.y, 1f) - 0.3f;
            // Base, pillar and beacon are stacked, each on the previous Top. If the base is
            // missing, the pillar starts 1 m above the bottom, and a missing pillar adds 2 m more.
            float beaconTop = Top(At(tier.BeaconBase, new Vector3(beaconAt.x, beaconBottom, beaconAt.y), beaconTurn, false), beaconBottom + 1);
            beaconTop = Top(At(tier.BeaconPillar, new Vector3(beaconAt.x, beaconTop, beaconAt.y), beaconTurn, false), beaconTop + 2);
            At(IsletBeacons.PrefabName(tier), new Vector3(beaconAt.x, beaconTop, beaconAt.y), beaconTurn, false);
            float glasirDeg = cliffDeg - 52f;
            PlaceNetworked(new[] { "IoV_StoryStone_Harbour" }, Polar(glasirDeg, PlateauAt(glasirDeg) + 1.2f), 90f - glasirDeg, 0f);
            // Dock and wreck angles are offsets from cliffDeg, so they follow the island's cliff
            // whatever its direction.
            PlaceDock(cliffDeg + 229f);
            PlaceWreck(cliffDeg + 194f);
            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();
            // The minimum distance is a fixed 800 m here, while the other story islets add an
            // offset to their tier's minimum.
            EndStory(800f, IsletTier.All[0].MaxDistance);
        }

        private static void KetillsIslet()
        {
            BeginStory("IoV_Story_Ketill", IsletTier.All[1], variant: 0, seedShift: 600f);
            float plateauY = PlateauHeight;
            // quietProps is set only around this block of props and weapons and is cleared again
            // before the networked pieces are placed.
            quietProps = true;
            Prop(new[] { "fire_pit" }, new Vector2(0.5f, -0.8f), 0, 0.05f);
            Prop(new[] { "barrell_static", "barrell" }, new Vector2(-2.8f, 1.6f), 70f, 0.05f);
            Prop(new[] { "CargoCrate", "dvergrprops_crate" }, new Vector2(2.6f, 2.4f), 25, 0.05f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(-1.6f, -2.6f), 40, 0.05f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(2.2f, -1.9f), 210, 0.05f);
            Prop(new[] { "bone_stack" }, new Vector2(-3.4f, -0.6f), 0, 0.1f);
            Lying(new[] { "SwordBronze", "SwordIron" }, new Vector2(-0.9f, -2.2f), 30f, 1.4f);
            Lying(new[] { "AxeBronze", "AxeIron" }, new Vector2(1.6f, -1.2f), 140, 1.2f);
            Lying(new[] { "SpearBronze", "SpearFlint" }, new Vector2(-2.4f, 0.4f), 80, 2f);
            quietProps = false;
            for (int i = 0; i < 3; i++)
            {
                // i = 0, 1, 2 gives cliffDeg − 40, cliffDeg and cliffDeg + 40, the same spread
                // StoryStones uses.
                float deg = cliffDeg - 40f + i * 40f;
                PlaceNetworked(new[] { $"IoV_StoryStone_Ketill{i + 1}" }, Polar(deg, PlateauAt(deg) - 0.8f), 90f - deg, 0f);
            }
            CourtyardGuardsAndChest(plateauY, new Vector3(-0.6f, plateauY, 3.4f), 180f);
            // The spawner is lifted 0.2 m above the plateau, like the guard spawner on Ormr's
            // islet.
            PlaceNetworked("IoV_Spawner_IoV_Ketill", new Vector3(0, plateauY + 0.2f, -1.6f), 0f);
            Graves();
            HrafnsStone();
            RidgeGuard();
            PlaceWreck(cliffDeg + 194f);
            PlaceDock(cliffDeg + 140f);
            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();
            // Ketill's islet must lie 400 m beyond its tier's minimum distance; most other stories
            // add 300 m.
            EndStory(IsletTier.All[1].MinDistance + 400f, IsletTier.All[1].MaxDistance);
        }

        private static void EchoAt(int which, Vector2 at, float deg)
        {
            GameObject go = new GameObject($"IoV_Echo{which}");
            // SetParent with false keeps the local values set next, so the echo is placed relative
            // to the islet root.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(at.x, Height(at.x, at.y), at.y);
            Vector2 dir = Polar(deg, 1f);
            // Polar(deg, 1) gives a flat direction, so LookRotation turns the echo's forward to
            // face along deg with no tilt.
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(dir.x, 0f, dir.y));
            // The index is stored on the EchoSpot component so each echo can be told apart.
            go.AddComponent<EchoSpot>().which = which;
            Plugin.Debug($"{locationName}: echo {which} at {at.ToString("F1")}, ground {Height(at.x, at.y):F1}");
        }

        /// <summary>
        /// The story stones along the back ridge, spaced 40 degrees apart around the cliff's direction.
        /// </summary>
        private static void StoryStones(string prefix, int count)
        {
            // Names are the prefix plus a 1-based index, so prefix "IoV_StoryStone_Sigrun" with
            // count 3 gives Sigrun1 to Sigrun3. They sit 0.8 m inside the plateau edge.
            for (int i = 0; i < count; i++)
            {
                float deg = cliffDeg - 40f + i * 40f;
                PlaceNetworked(new[] { $"{prefix}{i + 1}" }, Polar(deg, PlateauAt(deg) - 0.8f), 90f - deg, 0f);
            }
        }

        private static void SigrunsIslet()
        {
            BeginStory("IoV_Story_Sigrun", IsletTier.All[2], variant: 1, seedShift: 800f);
            FulingCamp();
            FulingLookout();
            RidgeGuard();
            StoryStones("IoV_StoryStone_Sigrun", 3);
            quietProps = true;
            // The two skeleton-and-weapon pairs sit at cliffDeg + 205 and, through the −150 and
            // −141 offsets, near cliffDeg + 55 and + 64, each weapon a few degrees from its body.
            float toward = cliffDeg + 205;
            Prop(new[] { "crypt_skeleton_laying" }, Polar(toward, PlateauAt(toward) - 1.2f), toward, 0.05f);
            Lying(new[] { "SwordIron", "SwordBronze" }, Polar(toward + 9, PlateauAt(toward + 9) - 0.6f), toward + 60, 1.4f);
            Prop(new[] { "crypt_skeleton_laying" }, Polar(toward - 150, PlateauAt(toward - 150) - 1.4f), toward + 100, 0.05f);
            Lying(new[] { "AxeIron", "AxeBronze" }, Polar(toward - 141, PlateauAt(toward - 141) - 0.7f), toward + 20, 1.2f);
            quietProps = false;
            // The fishing piece and the waters piece both sit at the island's centre on the
            // plateau.
            PlaceNetworked(IsletFishing.PrefabName(tier), new Vector3(0, PlateauHeight, 0), 0f);
            PlaceNetworked("IoV_Story_SigrunWaters", new Vector3(0, PlateauHeight, 0), 0f);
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
            BeginStory("IoV_Story_Ormr", IsletTier.All[3], variant: 3, seedShift: 1000f);
            DvergrRuin();
            // The chest and guard are placed on FloorTop, the height DvergrRuin's floor is laid
            // at, with the guard 0.2 m above it.
            PlaceNetworked("IoV_Story_OrmrChest", new Vector3(1.8f, FloorTop, -1.6f), 300f);
            PlaceNetworked("IoV_Spawner_OrmrGuard", new Vector3(2.4f, FloorTop + 0.2f, 0.2f), 0f);
            StoryStones("IoV_StoryStone_Ormr", 3);
            OrmrsLastStone();
            // quietProps again covers only the scattered remains and weapons.
            quietProps = true;
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(5.8f, 2.4f), 200, 0.05f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(-5.2f, 4.2f), 30, 0.05f);
            Lying(new[] { "SwordSilver", "SwordIron" }, new Vector2(-3.2f, -5.6f), 110, 1.4f);
            Lying(new[] { "MaceSilver", "MaceIron" }, new Vector2(3.6f, -5.4f), 20, 1.2f);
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
            BeginStory("IoV_Story_Dvergr", IsletTier.All[4], variant: 0, seedShift: 1200f);
            DvergrCamp();
            PlaceDvergrWard();
            // the rune piece sits on top of the crate
            float ground = PlateauHeight - 0.05f;
            GameObject crate = At("dvergrprops_crate", new Vector3(-0.6f, ground, -3.6f), new Vector3(0, 8f, 0), false);
            if (crate != null)
            {
                Bounds box = SolidBounds(crate);
                // The piece is centred on the crate's solid bounds and lifted 0.08 m above their
                // top.
                PlaceNetworked("IoV_Story_RunePiece", new Vector3(box.center.x, box.max.y + 0.08f, box.center.z), 40);
            }
            DvergrWatch();
            RidgeGuard();
            // echo 2 goes just inside where the ground drops below the water along this direction
            float echoDeg = cliffDeg + 214f, reach = PlateauAt(echoDeg);
            // Walks outward from the plateau edge in 0.5 m steps until the ground drops below -0.3
            // or 60 m have been covered. If no drop is found, reach ends about 60 m out and the echo
            // lands about 58.5 m past the edge.
            for (; reach < PlateauAt(echoDeg) + 60f && Height(Polar(echoDeg, reach).x, Polar(echoDeg, reach).y) > -0.3f; reach += 0.5f) {}
            // Stepping back 1.5 m from where the search stopped keeps the echo on land just short
            // of the drop.
            EchoAt(2, Polar(echoDeg, reach - 1.5f), echoDeg);
            PlaceWreck(cliffDeg + 60f);
            PlaceDock(cliffDeg + 229f);
            PlaceHints();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();
            // ruined is false here, so the Dvergr hold is not given random damage.
            EndStory(IsletTier.All[4].MinDistance + 300f, IsletTier.All[4].MaxDistance, ruined: false);
        }

        private static void HafdisShore()
        {
            BeginStory("IoV_Story_Ashes", IsletTier.All[5], variant: 2, seedShift: 1400f);
            GraustenFort();
            GraustenPillar();
            RidgeGuard();
            StoryStones("IoV_StoryStone_Hafdis", 3);
            float cacheDeg = cliffDeg + 200f;
            Vector2 cachePos = Polar(cacheDeg, PlateauAt(cacheDeg) - 1.6f);
            // The chest yaw is 270 − cacheDeg, 180° off the 90 − deg that the story stones use, so
            // it faces the other way along the same line.
            GameObject cache = OnGround(new[] { "TreasureChest_charredfortress", "TreasureChest_meadows" }, cachePos, 270 - cacheDeg, 0f, 0.05f, true);
            if (cache != null)
            {
                Bounds box = SolidBounds(cache);
                PlaceNetworked("IoV_Story_AshPiece", new Vector3(box.center.x, box.max.y + 0.08f, box.center.z), 30f);
            }
            else
            {
                // Without a chest, the piece rests 0.3 m above the terrain at the cache spot, so
                // it can still be found.
                PlaceNetworked("IoV_Story_AshPiece", new Vector3(cachePos.x, Height(cachePos.x, cachePos.y) + 0.3f, cachePos.y), 30f);
            }
            // Echo 1 shares the cache's position and direction.
            EchoAt(1, cachePos, cacheDeg);
            Prop(new[] { "grausten_pile" }, Polar(cacheDeg + 12f, PlateauAt(cacheDeg + 12f) - 1.2f), 40, 0.2f);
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
            BeginStory("IoV_Story_Hidden", IsletTier.All[6], variant: 3, seedShift: 1600f);
            // x and z run through −3, −1, 1 and 3, giving sixteen floor tiles centred 2 m apart.
            for (int x = -3; x <= 3; x += 2)
            {
                for (int z = -3; z <= 3; z += 2)
                {
                    At("MountainKit_int_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, true);
                }
            }
            // Walls start 0.05 m below the floor top so no gap shows at their base.
            float wallBottom = FloorTop - 0.05f;
            At("MountainKit_int_wall_4x4", new Vector3(-2f, wallBottom, 4.4f), Vector3.zero, false);
            At("MountainKit_int_wall_4x4", new Vector3(2f, wallBottom, 4.4f), Vector3.zero, false);
            Vector2[] pillars =
            {
                new Vector2(-5.4f, -3.2f), new Vector2(5.4f, -3.2f),
                new Vector2(-5.8f, 0.8f), new Vector2(5.8f, 0.8f),
                new Vector2(-4.6f, 4.4f), new Vector2(4.6f, 4.4f)
            };
            foreach (Vector2 at in pillars)
            {
                float bottom = PlateauHeight - 0.05f;
                // Two pillars are stacked at each spot. If the lower one is missing, the upper
                // starts 2 m above the plateau.
                float pillarTop = Top(At("stone_pillar", new Vector3(at.x, bottom, at.y), Vector3.zero, false), bottom + 2f);
                At("stone_pillar", new Vector3(at.x, pillarTop, at.y), Vector3.zero, false);
            }
            Prop(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, new Vector2(-4.6f, -5.2f), 0, 0.05f);
            Prop(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, new Vector2(4.6f, -5.2f), 0, 0.05f);
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, new Vector2(-3.2f, 3.4f), 0, 0.05f);
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, new Vector2(3.2f, 3.4f), 0, 0.05f);
            Ice(new Vector2(-6.4f, -1.4f), 140f, 2f);
            Ice(new Vector2(6.4f, -1.2f), 20f, 2.2f);
            Ice(new Vector2(-6f, 3f), 250f, 1.8f);
            Ice(new Vector2(6f, 3.2f), 310f, 1.8f);
            PlaceNetworked("IoV_Story_FinalStand", new Vector3(0, FloorTop, 0.2f), 0f);
            // The final stand and the toy both use FloorTop, so they sit on the tiled floor.
            GrimrsToy(new Vector2(-1.5f, 3.3f), 200f, FloorTop, new Vector3(0, FloorTop, -5f));
            float stoneDeg = cliffDeg + 180f;
            // Only one story stone here, straight opposite the cliff at cliffDeg + 180.
            PlaceNetworked(new[] { "IoV_StoryStone_Hidden" }, Polar(stoneDeg, PlateauAt(stoneDeg) - 0.8f), 90f - stoneDeg, 0f);
            FrozenGraves();
            PlaceWreck(cliffDeg + 60f);
            PlaceDock(cliffDeg + 140f);
            PlacePlants();
            PlacePickables();
            // A spot count of 0 gives Quantity 0, so the world does not roll this islet itself, as
            // with Valhalla's rock.
            EndStory(IsletTier.All[6].MinDistance + 600f, IsletTier.All[6].MaxDistance, true, 0);
        }

        /// <summary>
        /// The floating rock, once per world: built up at the sky floor's height with its layout,
        /// clouds and sky, registered as a location that is never rolled by the world itself.
        /// </summary>
        internal static void RegisterValhallaBase()
        {
            // The first Meadows tier becomes the shared tier for the pieces built below; if there
            // is none, tier keeps whatever value it held.
            foreach (IsletTier tier in IsletTier.All)
            {
                if (tier.Biome == Heightmap.Biome.Meadows)
                {
                    IsletBuilder.tier = tier;
                    break;
                }
            }
            locationName = ValhallaBase;
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            GameObject skyFloor = new GameObject(SkyFloorName);
            skyFloor.transform.SetParent(root.transform, false);
            skyFloor.transform.localPosition = new Vector3(0f, SkyHeight, 0f);
            // parent is the sky floor, not the root, so every piece built below is positioned
            // relative to SkyHeight.
            parent = skyFloor.transform;
            built = 0;
            missing = 0;
            // A fixed seed gives the rock the same shape in every world.
            seed = 911f;
            BuildFloatingRock(skyFloor.transform);
            UnderRocks();
            // keepSounds is cleared in finally, so an exception in the layout does not leave it
            // set for later builds.
            keepSounds = true;
            try
            {
                BuildValhallaLayout();
            }
            finally
            {
                keepSounds = false;
            }
            ValhallaClouds.Build(skyFloor.transform);
            ValhallaClouds.Motes(skyFloor.transform);
            skyFloor.AddComponent<ValhallaSky>();
            Location script = root.AddComponent<Location>();
            script.m_applyRandomDamage = false;
            script.m_noBuild = true;
            // Building is blocked, and the exterior radius is set, to 20 m past ValhallaEdge,
            // leaving room for the rock's ragged rim.
            script.m_noBuildRadiusOverride = ValhallaEdge + 20f;
            script.m_exteriorRadius = ValhallaEdge + 20f;
            LocationConfig cfg = new LocationConfig
            {
                Biome = Heightmap.Biome.Ocean,
                Quantity = 0,            // never rolled in the world; placed once by PlaceValhalla
                SnapToWater = true,
                ClearArea = false,
                RandomRotation = false,
                ExteriorRadius = ValhallaEdge + 20f,
                Group = ValhallaBase
            };
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, cfg));
            Plugin.Log.LogInfo($"Registered location {ValhallaBase} (Valhalla's bare rock, {SkyHeight} m up)");
        }

        /// <returns>Whether `IoVTest_Base_Valhalla` is already placed somewhere in this world.</returns>
        internal static bool FindValhalla(out Vector3 at)
        {
            at = Vector3.zero;
            if (ZoneSystem.instance == null)
            {
                return false;
            }
            // Matches by prefab name against every placed instance, so it finds Valhalla wherever
            // it was put, and returns the first match.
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

        /// <summary>
        /// Plants Valhalla once, on the server, in open deep sea: built right away when its zone
        /// is already generated, otherwise registered to be built when that zone is.
        /// </summary>
        /// <returns>Whether Valhalla's already placed by the time this returns.</returns>
        internal static bool PlaceValhalla()
        {
            if (FindValhalla(out _))
            {
                return true;
            }
            ZoneSystem system = ZoneSystem.instance;
            // Only the server places Valhalla; clients and early calls before the world generator
            // exists return false.
            if (system == null || WorldGenerator.instance == null || ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return false;
            }
            ZoneSystem.ZoneLocation location = null;
            foreach (ZoneSystem.ZoneLocation candidate in system.m_locations)
            {
                if (candidate != null && candidate.m_prefabName == ValhallaBase)
                {
                    location = candidate;
                    break;
                }
            }
            // registerValhalla and spawnValhalla are called through reflection, so their lookup
            // failing counts the same as the location not being registered.
            if (location == null || registerValhalla == null || spawnValhalla == null)
            {
                Plugin.Log.LogWarning("Valhalla isn't registered");
                return false;
            }
            // The search starts at 900 m from the origin and needs 152 m of deep water all round.
            if (!ValhallaSpot(out Vector3 spot, 152f, 900f))
            {
                Plugin.Log.LogWarning("Valhalla: no open, deep sea found for it");
                return false;
            }
            // The spot is set to water level because the location snaps to water.
            spot.y = system.m_waterLevel;
            HashSet<Vector2s> generated = generatedZonesV?.GetValue(system) as HashSet<Vector2s>;
            // If the zone is already generated it will not run location generation again, so the
            // rock must be built now; otherwise registering it lets the zone build it later.
            if (generated != null && generated.Contains(ZoneSystem.GetZone(spot)))
            {
                if (!BuildLocationNow(location, 1234, spot, Quaternion.identity))
                {
                    return false;
                }
            }
            else
            {
                // The false flag registers the location as not yet placed, so it is built when its
                // zone generates.
                registerValhalla.Invoke(system, new object[] { location, spot, false });
            }
            // The generated check is repeated only to choose the wording of the log line.
            Plugin.Log.LogInfo($"Valhalla placed at {spot:F0}{(generated != null && generated.Contains(ZoneSystem.GetZone(spot)) ? " (its zone already there: built now)" : " (built when its zone is)")}");
            return true;
        }

        /// <summary>
        /// Spawns one location into the world now, then registers it as placed so it isn't built twice.
        /// </summary>
        /// <returns>Whether the location was built; false leaves it for the caller to retry.</returns>
        internal static bool BuildLocationNow(ZoneSystem.ZoneLocation location, int seed, Vector3 at, Quaternion rotation)
        {
            ZoneSystem system = ZoneSystem.instance;
            if (system == null || registerValhalla == null || spawnValhalla == null)
            {
                return false;
            }
            try
            {
                // The exception's inner one is logged when present, since a method called through
                // reflection wraps what it throws.
                spawnValhalla.Invoke(system, new object[] { location, seed, at, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't build {location.m_prefabName} at {at:F0} now (left for later): {(e.InnerException ?? e).Message}");
                return false;
            }
            // The location is registered as placed only after the spawn succeeded, so a failed
            // attempt leaves nothing recorded and can be retried.
            registerValhalla.Invoke(system, new object[] { location, at, true });
            return true;
        }

        /// <summary>
        /// Drives PlaceValhalla at a low repeat rate on the server, once locations are generated
        /// and the world key that opens the way is set.
        /// </summary>
        internal static void ValhallaTick()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null || !ZoneSystem.instance.LocationsGenerated)
            {
                return;
            }
            // valhallaWait counts down by frame time. A normal pass resets it to 10 s, so checks
            // run about every 10 s.
            valhallaWait -= Time.deltaTime;
            if (valhallaWait > 0f)
            {
                return;
            }
            valhallaWait = 10f;
            if (!ZoneSystem.instance.GetGlobalKey("iovvalhallaopen") || FindValhalla(out _))
            {
                return;
            }
            if (!PlaceValhalla())
            {
                // After a failed placement the wait grows to 120 s, so a world with no open sea is
                // not searched every 10 s.
                valhallaWait = 120f;
            }
        }

        /// <summary>
        /// The first deep-sea spot found on rings around the world's origin that is clear of every
        /// placed location and has deep water all around it out to <paramref name="reach"/>.
        /// </summary>
        /// <returns><c>false</c> if no spot out past <paramref name="from"/> m fits one.</returns>
        private static bool ValhallaSpot(out Vector3 spot, float reach, float from)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            // Every placed location's position is collected once, before the search, and each
            // candidate is checked against this list.
            List<Vector3> taken = new List<Vector3>();
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                taken.Add(instance.m_position);
            }
            // Rings grow outward 64 m at a time from `from` until 10 km, and the first fitting
            // spot is returned, so Valhalla lands as near the origin as the sea allows.
            for (float radius = from; radius < 10000f; radius += 64f)
            {
                // The step count keeps samples about 64 m apart along each ring, with at
                // least 16 per ring. At 900 m and a 50 m step that is 113 samples.
                int steps = Mathf.Max(16, Mathf.RoundToInt(radius * 2f * Mathf.PI / 64f));
                for (int step = 0; step < steps; step++)
                {
                    // Samples start on the +x axis and go round the ring; at 964 m there are
                    // round(6057 / 64) = 95 of them.
                    float angle = step * Mathf.PI * 2f / steps;
                    Vector3 candidate = new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);
                    // The centre itself needs water at least 10 m deep in the Ocean biome.
                    if (!DeepSea(candidate, water, 10f))
                    {
                        continue;
                    }
                    bool clear = true;
                    foreach (Vector3 other in taken)
                    {
                        // Keeps 212 m (reach + 60) between the spot and every placed location,
                        // measured flat in x–z.
                        if (Utils.DistanceXZ(other, candidate) < (reach + 60f))
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (!clear)
                    {
                        continue;
                    }
                    bool all = true;
                    // Twelve points 30° apart on a circle of radius reach must each be Ocean and
                    // at least 4 m deep; the loop stops at the first that is not.
                    for (int k = 0; k < 12 && all; k++)
                    {
                        float a = k * Mathf.PI * 2f / 12;
                        all = DeepSea(candidate + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * reach, water, 4f);
                    }
                    if (all)
                    {
                        spot = candidate;
                        return true;
                    }
                }
            }
            spot = Vector3.zero;
            return false;
        }

        private static bool DeepSea(Vector3 p, float water, float depth)
        {
            WorldGenerator gen = WorldGenerator.instance;
            // Both the biome and the height come from the world generator, so this works before
            // any terrain is built.
            return gen.GetBiome(p) == Heightmap.Biome.Ocean && gen.GetHeight(p.x, p.z) < water - depth;
        }

        private static float VNoise(float x, float z)
        {
            // PerlinNoise's roughly 0–1 output is mapped to about −1 to 1, and the fixed offsets
            // keep this noise from sampling near the origin of the Perlin field.
            return Mathf.PerlinNoise(x + 911f, z + 637.7f) * 2f - 1f;
        }

        internal static float RockEdgeAt(float x, float z)
        {
            // Atan2 gives the direction in radians, which RockEdge samples on a circle.
            return RockEdge(Mathf.Atan2(z, x));
        }

        /// <summary>
        /// Where the rock meets the water along each direction: a near-circle with broad lobes and a finer ragged crown.
        /// </summary>
        private static float RockEdge(float angle)
        {
            // The noise is sampled at (cos, sin) points on circles of radius 1.4 and 3.5, so the
            // edge wraps round with no seam where the angle jumps from π to −π.
            float ca = Mathf.Cos(angle), sa = Mathf.Sin(angle);
            float wobble = 0.11f * VNoise(ca * 1.4f + 3f, sa * 1.4f + 3f)
                + 0.05f * VNoise(ca * 3.5f + 9f, sa * 3.5f + 9f);
            // The wobble stays within about ±0.16, so with a ValhallaEdge of 100 the rim lies
            // between about 84 and 116 m.
            return ValhallaEdge * (1f + wobble);
        }

        internal static float RockMeadow(float x, float z)
        {
            // Three octaves with weights 1.1, 0.45 and 0.08 give rolling ground with small
            // roughness, at most about ±1.63 m.
            float rise = 1.1f * VNoise(x * 0.018f + 5f, z * 0.018f + 5f)
                + 0.45f * VNoise(x * 0.05f + 15f, z * 0.05f + 15f)
                + 0.08f * VNoise(x * 0.4f + 25f, z * 0.4f + 25f);
            // The rise is scaled by 1 − ValhallaPads, so where ValhallaPads gives 1 the ground is
            // flat, and where it gives 0 the full rise applies.
            return rise * (1f - ValhallaPads(x, z));
        }
    }
}
