/*
 * Builds the ground and props of an islet location and registers it with Jotunn's ZoneManager as
 * an ocean location. RegisterSmall sets shared static state (tier, locationName, root, parent, the
 * built and missing counters) and calls SetVariant for the shape fields, then runs the builders in
 * a fixed order. Height is the one analytic surface: NaturalHeight combines the oval shore, the
 * noisy plateau rim, the cliff mask and an optional hill, and Height then applies an optional rise
 * and any cuts. BuildGround samples Height into a polar mesh, and the prop helpers seat prefabs on
 * the same function. Props go through Find, Copy, LocalBounds and Move, and OnGround and At decide
 * the seating height with GroundMin.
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
        /// Shows every fireplace under go as burning, including inactive ones: the low, half and
        /// empty objects are switched off, and then the enabled and enabled-high objects are
        /// switched on.
        /// </summary>
        private static void LightFires(GameObject go)
        {
            foreach (Fireplace fireplace in go.GetComponentsInChildren<Fireplace>(true))
            {
                GameObject[] lit = { fireplace.m_enabledObjectLow, fireplace.m_halfObject, fireplace.m_emptyObject };
                for (int i = 0; i < lit.Length; i++)
                {
                    GameObject light = lit[i];
                    // An object that is also used as the enabled or enabled-high object is skipped
                    // here. Because activation comes after this loop, such a shared object ends up
                    // active either way.
                    if (light != null && light != fireplace.m_enabledObject && light != fireplace.m_enabledObjectHigh)
                        light.SetActive(false);
                }
                foreach (GameObject alight in new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectHigh })
                    if (alight != null) alight.SetActive(true);
            }
        }

        private static void Brazier(Vector2 at)
        {
            // Two candidate prefab names are passed to Prop, with the blue brazier listed first.
            Prop(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, at, 0f, 0.05f);
        }

        private static void Paved(float x, float z, float radius)
        {
            // The object carries no mesh. It only holds a paint-only TerrainModifier at ground
            // height. RegisterSmall later destroys these components in small locations, so the
            // paving remains only in big locations.
            var stone = new GameObject("IoV_Paint");
            stone.transform.SetParent(parent, false);
            stone.transform.localPosition = new Vector3(x, Height(x, z), z);
            var paint = stone.AddComponent<TerrainModifier>();
            paint.m_level = false;
            paint.m_smooth = false;
            paint.m_paintCleared = true;
            paint.m_paintHeightCheck = false;
            paint.m_paintType = TerrainModifier.PaintType.Paved;
            paint.m_paintRadius = radius;
        }

        // a column of stacked stone pillar blocks, standing a little into the ground
        private static void StonePillar(Vector2 at, int blocks)
        {
            // Starts 0.3 m below the lowest ground within 0.5 m, so the bottom block stands sunk
            // into slopes.
            float y = GroundMin(at.x, at.y, 0.5f) - 0.3f;
            for (int i = 0; i < blocks; i++)
            {
                GameObject block = Copy(new[] { "stone_pillar" }, Vector3.zero, 0f, true);
                // A missing prefab ends the column at the blocks already placed.
                if (block == null) return;
                Bounds b = LocalBounds(block);
                // With alignTop false, Move puts the bottom of the block's bounds at y.
                Move(block, b, new Vector3(at.x, y, at.y), false);
                y += b.size.y - 0.05f;   // each block overlaps the one below a little
            }
        }

        /// <summary>
        /// The x and y components of a and b are read as ground-plane x and z. t picks the mouth
        /// between them, for example 0.5 for the midpoint.
        /// </summary>
        private static void GorgeGate(Vector3 a, Vector3 b, float t, string key)
        {
            var mouth = new Vector2(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t));
            var along = new Vector2(b.x - a.x, b.y - a.y).normalized;
            // across is along turned a quarter turn in the ground plane, so the three flakes below
            // spread sideways across the gorge.
            var across = new Vector2(along.y, -along.x);
            // Yaw is measured from +z toward +x, so the wall's local z axis points along the
            // gorge. For example, along (0,1) gives 0° and along (1,0) gives 90°.
            float angle = Mathf.Atan2(along.x, along.y) * Mathf.Rad2Deg;

            var gate = new GameObject("IoV_IceGate");
            gate.transform.SetParent(parent, false);

            var thawed = new GameObject("Ice");
            thawed.transform.SetParent(gate.transform, false);

            var wall = new GameObject("IoV_IceWall");
            wall.transform.SetParent(thawed.transform, false);
            wall.layer = LayerMask.NameToLayer("static_solid");
            float atMouth = Height(mouth.x, mouth.y);
            // The box is centred 1.6 m up and is 3.4 m tall, so it reaches from 0.1 m below the
            // ground at the mouth to 3.3 m above it. It is 6 m wide across the gorge and 1.6 m
            // thick along it.
            wall.transform.localPosition = new Vector3(mouth.x, atMouth + 1.6f, mouth.y);
            wall.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
            var wallBox = wall.AddComponent<BoxCollider>();
            wallBox.size = new Vector3(6f, 3.4f, 1.6f);
            // The component sits on the gate root and gets the key and the wall's position local
            // to the gate's parent.
            var vanishesAfterThaw = gate.AddComponent<FinalArenaGate>();
            vanishesAfterThaw.key = key;
            vanishesAfterThaw.middle = wall.transform.localPosition;

            // ice flakes around the foot of the wall, parented under the ice so they go with it
            var parented = parent;
            // Copy instantiates under the static parent, so swapping it puts the flakes under the
            // Ice object. It must be restored afterwards, or every later prop would also be built
            // inside the gate.
            parent = thawed.transform;
            for (int i = -1; i <= 1; i++)
                OnGround(tier.ShoreIce, mouth + across * (i * 1.6f) + along * (i == 0 ? 0.3f : 0f), angle + 60f + i * 50f, 3f, 0.2f);
            parent = parented;
        }

        private static void PlaceBeaconTower()
        {
            Optional(0.33f, delegate ()
            {
                float at = cliffDeg - 28f;               // just beyond the plateau rim
                // The tower's radius is the plateau rim at that bearing plus LargeScale.
                float seenFrom = PlateauAt(at) + LargeScale;
                Vector2 faced = Polar(at, seenFrom);
                // Polar measures bearings from +x toward +z, while Unity yaw runs from +z toward
                // +x. Yaw 90 - at therefore faces outward along the bearing: at = 0 points along
                // +x.
                var towardShore = new Vector3(0f, 90f - at, 0f);

                // The column starts 0.3 m below the lowest of nine ground samples within 1 m.
                float foot = GroundMin(faced.x, faced.y, 1f) - 0.3f;
                // The base, the pillar and then the beacon prefab are stacked. Each goes at the
                // height Top returns for the piece below, with foot+1 and columnTop+2 passed as
                // Top's second argument.
                float columnTop = Top(At(tier.BeaconBase, new Vector3(faced.x, foot, faced.y), towardShore), foot + 1f);
                columnTop = Top(At(tier.BeaconPillar, new Vector3(faced.x, columnTop, faced.y), towardShore), columnTop + 2f);
                At(IsletBeacons.PrefabName(tier), new Vector3(faced.x, columnTop, faced.y), towardShore);

                // Two rubble pieces lie on either side of the tower's bearing (+8° and -9°), one
                // further out and one further in, each sunk slightly into the local ground.
                Vector2 here = Polar(at + 8f, seenFrom + DuelRadius * 0.22f);
                At(tier.BeaconRubble, new Vector3(here.x, Height(here.x, here.y) - 0.15f, here.y),
                    new Vector3(DuelRadius, at * 2f, 80f));

                Vector2 there = Polar(at - 9f, seenFrom - DuelRadius * 0.16f);
                At(tier.BeaconRubble, new Vector3(there.x, Height(there.x, there.y) - 0.1f, there.y),
                    new Vector3(0f, at, 0f));
            });
        }

        /// <summary>
        /// 0.25 m above the nominal plateau height.
        /// </summary>
        private static float FloorTop { get { return PlateauHeight + 0.25f; } }

        private static void SetVariant(int variant)
        {
            // Each variant offsets the noise seed by 53, so the same tier gets a different
            // coastline per variant.
            seed = tier.Seed + variant * 53f;
            float size = 1f;
            stretchX = stretchZ = 1f;
            // NaN turns the cove and hill off: Shore skips the cove and Hump returns 0 while they
            // are NaN.
            coveDeg = hillDeg = float.NaN;
            switch (variant)
            {
                case 0:
                    cliffDeg = 206f;
                    break;
                case 1:
                    // slightly larger, and oval
                    size = 1.1f;
                    stretchX = 1.3f; stretchZ = 0.82f; cliffDeg = 20f;
                    break;
                case 2:
                    // slightly larger, with a cove bitten into the shore
                    size = 1.05f; cliffDeg = 300f; coveDeg = cliffDeg + 140f;
                    break;
                default:
                    // slightly smaller, lengthways the other way, and one low hill
                    size = 0.95f;
                    stretchX = 0.85f; stretchZ = 1.2f; cliffDeg = 110f; hillDeg = cliffDeg + 170f;
                    break;
            }
            // Worked for variant 1: plateau 10.45, shore 22, maxRadius 22 × 1.3 + 26 = 54.6, which
            // BuildGround rounds to 55 one-metre rings. Variant 0 gives maxRadius 46.
            plateauRadius = 9.5f * size;
            shoreRadius = 20f * size;
            maxRadius = shoreRadius * Mathf.Max(stretchX, stretchZ) + 26f;
        }

        internal static void Register(IsletTier islet, int variant)
        {
            // Design 0 builds everything. With a variant of 0–3 the location is a big one, whose
            // quantity RegisterSmall sets to 0.
            RegisterSmall(islet, variant, islet.LocationName(variant), 0);
        }

        // one test location per small design that has a draft; their quantity is 0
        internal static void RegisterSmallTests()
        {
            foreach (IsletTier islet in IsletTier.All)
            {
                // Designs are counted up from 1 until ReadDraft returns null for the next draft
                // id. Designs 1–4 use small variants 4–7, and design 5 wraps back to variant 4.
                for (int design = 1; ReadDraft(SmallDraftId(islet, design)) != null; design++)
                    RegisterSmall(islet, 4 + (design - 1) % 4, SmallTestName(islet, design), design);
            }
        }

        internal static string SmallTestName(IsletTier islet, int design)
        {
            return "IoVTest_Small_" + islet.Name + "_" + design;
        }

        private static string SmallDraftId(IsletTier islet, int design)
        {
            return "Small_" + islet.Name + "_" + design;
        }

        // the small variant's name for a big location with this prefab name;
        // null when the prefab is none of the islets'
        internal static string TemplatedName(string prefabName)
        {
            // Example: the name of big location b (0–3) of a tier maps to that tier's name for b +
            // 4.
            if (prefabName == "IoV_Story_Hidden") return "IoV_Story_Arena";
            foreach (IsletTier tier in IsletTier.All)
                for (int b = 0; b < 4; b++)
                    if (prefabName == tier.LocationName(b)) return tier.LocationName(b + 4);
            return null;
        }

        // onlyDesign: >0 builds only that design's props (tests); 0 builds everything
        private static void RegisterSmall(IsletTier islet, int variant, string name, int onlyDesign)
        {
            tier = islet;
            locationName = name;
            // Variant 6, for example, is small and has the shape of variant 2.
            bool small = variant >= 4;          // the shared small part, no big location extras
            SetVariant(variant % 4);

            // All builders below read these statics. The counters are zeroed here because Find and
            // Copy increment them across calls.
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            built = 0;
            missing = 0;

            // The ground comes first. Its material is kept only for the summary log line.
            Material stone = BuildGround();
            PlaceRocks();
            if (small) PlaceTemplates(onlyDesign);
            else
            {
                PlaceRuins();
                if (tier.DvergrOutpost) PlaceDvergrWard();
            }
            if (tier.Raiders != null) PlaceRaiders();
            PlaceHints();
            PlaceBeaconTower();
            PlaceFishingGround();
            // Each OneOf gets three weights summing to 1 and three actions. The last action places
            // nothing. Dock and wreck bearings are offsets from the cliff bearing.
            OneOf(new[] { 0.35f, 0.35f, 0.30f },
                () => PlaceDock(cliffDeg + 229f),
                () => PlaceDock(cliffDeg + 140f),
                () => { });                                        // no dock
            OneOf(new[] { 0.35f, 0.30f, 0.35f },
                () => PlaceWreck(cliffDeg + 194f),
                () => PlaceWreck(cliffDeg + 60f),
                () => { });                                      // no wreck
            PlaceHoard();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();
            if (small)
            {
                // a small location keeps no terrain modifiers or terrain ops
                int removed = 0;
                // Whole TerrainOp objects are destroyed, but only the TerrainModifier component is
                // removed, so objects such as the ones Paved creates remain as empty transforms.
                foreach (TerrainModifier modifier in root.GetComponentsInChildren<TerrainModifier>(true))
                    if (modifier != null) { UnityEngine.Object.DestroyImmediate(modifier); removed++; }
                foreach (TerrainOp op in root.GetComponentsInChildren<TerrainOp>(true))
                    if (op != null) { UnityEngine.Object.DestroyImmediate(op.gameObject); removed++; }
                if (removed > 0) Plugin.Debug(locationName + ": removed " + removed + " terrain modifiers");
            }
            Plugin.Debug(locationName + " built: " + built + " parts, " + missing + " prefabs not found. Ground material: " + Describe(stone));

            var config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.BiomeArea = Heightmap.BiomeArea.Median;
            // The tier's count is split across the four small variants. With Count 10, each gets
            // 10 / 4 = 2, and variants 0 and 1 get one more for the remainder of 2, which totals
            // 10. Test designs and big locations get 0.
            config.Quantity = small ? (onlyDesign > 0 ? 0 : tier.Count.Value / 4 + (variant % 4 < tier.Count.Value % 4 ? 1 : 0)) : 0;     // only the small parts are scattered
            config.Priotized = true;
            config.SnapToWater = true;
            // Test locations keep a fixed orientation.
            config.RandomRotation = onlyDesign <= 0;
            config.ClearArea = false;
            // The exterior radius is CragAx, a named constant, independent of the variant's
            // maxRadius.
            config.ExteriorRadius = CragAx;
            config.MinAltitude = -1000f; config.MaxAltitude = -6f;
            config.MinTerrainDelta = 0f; config.MaxTerrainDelta = 1000f;
            config.MinDistance = tier.MinDistance;
            config.MaxDistance = tier.MaxDistance;
            config.Group = Group;
            config.MinDistanceFromSimilar = 300f;

            var location = root.AddComponent<Location>();
            location.m_applyRandomDamage = tier.Ruined;      // only for the ruined variant

            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo("Registered location " + locationName + " (quantity " + config.Quantity + ")");
        }

        #region Land

        private static float Noise(float x, float z)
        {
            // Maps Perlin's roughly 0–1 output to about -1–1. The seed shifts x and z by different
            // amounts (seed and 0.7 × seed) so the two axes are not sampled along the diagonal.
            return Mathf.PerlinNoise(x + seed, z + seed * 0.7f) * 2f - 1f;
        }

        private static float Shore(float angle)
        {
            // an oval shore, bitten in at the cove, and kept at least 3 m beyond the plateau
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            // This is the polar radius of an ellipse with semi-axes stretchX and stretchZ: 1.3 at
            // angle 0 and 0.82 at 90° for variant 1.
            float round = 1f / Mathf.Sqrt(cos * cos / (stretchX * stretchX) + sin * sin / (stretchZ * stretchZ));
            float cove = 1f;
            if (!float.IsNaN(coveDeg))
            {
                float facing = Mathf.Max(0f, Mathf.Cos(angle - coveDeg * Mathf.Deg2Rad));
                // The cove trims at most 30% of the radius, exactly at coveDeg. The DuelRadius
                // exponent narrows the bite, and it fades to nothing at 90° or more from the cove.
                cove = 1f - 0.3f * Mathf.Pow(facing, DuelRadius);
            }
            // The two noise octaves vary the radius by up to ±16% and ±8%. They are sampled on a
            // circle of (cos, sin), so the coastline closes without a seam at 0 and 2π.
            float radius = shoreRadius * round * cove
                * (1f + 0.16f * Noise(cos * 1.3f + 5f, sin * 1.3f + 5f)
                       + 0.08f * Noise(cos * 3f + 11f, sin * 3f + 11f));
            // Keeps at least a 3 m outskirt, which also keeps sh - pr positive for the division in
            // NaturalHeight.
            return Mathf.Max(radius, Plateau(angle) + 3f);
        }

        // how far the plateau itself reaches, with a little noise along the rim
        private static float Plateau(float angle)
        {
            // Up to ±12% rim noise, also sampled on a circle so the rim closes. ArenaTop only
            // serves as a sampling offset here.
            return plateauRadius * (1f + 0.12f * Noise(Mathf.Cos(angle) * 2f + ArenaTop, Mathf.Sin(angle) * 2f + ArenaTop));
        }

        // a cosine mask toward the cliff's bearing; the cube sharpens it
        private static float Cliff(float angle)
        {
            // Example: 60° off the cliff bearing gives 0.5³ = 0.125, and 90° or more gives 0.
            float facing = Mathf.Max(0f, Mathf.Cos(angle - cliffDeg * Mathf.Deg2Rad));
            return facing * facing * facing;
        }

        internal static float Height(float x, float z)
        {
            // An override replaces the whole surface, including the rise and the cuts.
            if (heightOverride != null) return heightOverride(x, z);

            float natural = NaturalHeight(x, z);
            if (riseRadius > 0f)
            {
                var raised = new Vector2(x, z);
                // SmoothStep clamps its input, so far is 1 inside riseRadius and 0 beyond
                // riseRadius + riseFade. With radius 5 and fade 2, at distance 6 the input is 0.5,
                // so far is 0.5.
                float far = 1f - Mathf.SmoothStep(0f, 1f, (Vector2.Distance(raised, riseAt) - riseRadius) / riseFade);
                // The rise only lifts ground, never lowers it.
                if (far > 0f && riseTo > natural)
                    natural = Mathf.Lerp(natural, riseTo, far);
            }
            return cuts.Count > 0 && !ignoreCuts ? ApplyCuts(x, z, natural) : natural;
        }

        private static float NaturalHeight(float x, float z)
        {
            float r = Mathf.Sqrt(x * x + z * z);
            // The angle matches Polar's convention, measured from +x toward +z in radians.
            float angle = Mathf.Atan2(z, x);
            float sh = Shore(angle);
            float pr = Plateau(angle);

            float wide = Noise(x * 0.5f + 1f, z * 0.5f + 2f);
            // The flat zone keeps at most ±0.1 m of variation.
            if (r <= pr) return PlateauHeight + wide * 0.1f; // the walking surface stays nearly flat

            float shape = Noise(x * 0.09f + 3f, z * 0.09f + 7f) +
                          0.5f * Noise(x * 0.2f + 13f, z * 0.2f + 17f) +
                          0.25f * Noise(x * 0.45f + 31f, z * 0.45f + 37f);
            float fine = Noise(x * 0.9f + 41f, z * 0.9f + 43f) * 0.18f;

            if (r <= sh)
            {
                // the whole outskirt distance is the slope: it begins where the
                // plateau edge is, so no stretch of it is left flat
                float t = (r - pr) / (sh - pr);             // 0 plateau edge, 1 rock shore
                float cliff = Cliff(angle);
                // Example at t = 0.5: away from the cliff cu = 0.5 and e = 0.5, so the height is
                // half the plateau. On the cliff side cu = 0.125 and e ≈ 0.043, so the ground
                // stays near the plateau and drops late and steeply.
                float cu = Mathf.Lerp(t, t * t * t, cliff); // concentrate the drop on the cliff side
                float e = cu * cu * (3f - 2f * cu);         // ease both ends: no ledge at the rim, no hard corner into the sea
                // Peaks at t = 0.5 at 2.4 m on the cliff bearing, and is zero at the rim and at
                // the shore.
                float band = cliff * 2.4f * 4f * t * (1f - t);  // a raised lip over the drop, near the rim
                // Reaches full strength at t = 0.25. The shape and hump terms are also scaled by
                // sin(πt), so they vanish at both ends.
                float atShore = Mathf.Clamp01(t * 4f);     // no ridging right at the rim
                return PlateauHeight * (1f - e) + band + Hump(x, z, pr, sh) * Mathf.Sin(Mathf.PI * t)
                    + (shape * 1.6f * Mathf.Sin(Mathf.PI * t) + wide * 0.35f + fine) * atShore;
            }

            // Over the first 7 m beyond the shore the seabed drops 0.7 m per metre, reaching -4.9
            // m while the shape noise fades out. Beyond that it falls 4 m per metre from the same
            // -4.9 m, so the two pieces meet, and it stops at Bottom.
            float out_ = r - sh;
            if (out_ <= 7f)
                return -out_ * 0.7f + shape * 0.8f * (1f - out_ / 7f) + fine;
            return Mathf.Max(Bottom, -4.9f - (out_ - 7f) * 4f);
        }

        // one smooth man-height mound between the rim and the shore, gentle on both flanks
        private static float Hump(float x, float z, float plateau, float shore)
        {
            if (float.IsNaN(hillDeg)) return 0f;
            // The crest sits halfway between rim and shore at hillDeg.
            Vector2 crest = Polar(hillDeg, (plateau + shore) * 0.5f);
            float squared = (x - crest.x) * (x - crest.x) + (z - crest.y) * (z - crest.y);
            // A Gaussian 3.2 m tall. 24.5 equals 2 × 3.5², so at 3.5 m from the crest the height
            // is 3.2 × e^-0.5 ≈ 1.94 m.
            return 3.2f * Mathf.Exp(-squared / 24.5f);
        }

        #endregion

        #region Terrain

        private static Vector3 Normal(float x, float z)
        {
            float dx = Height(x + 0.35f, z) - Height(x - 0.35f, z);
            float dz = Height(x, z + 0.35f) - Height(x, z - 0.35f);
            // Central differences over a 0.7 m span, so 0.7 as the y component gives the surface
            // normal of that slope before normalising.
            return new Vector3(-dx, 0.7f, -dz).normalized;
        }

        private static Material BuildGround()
        {
            // One ring per metre out to maxRadius.
            int rings = Mathf.RoundToInt(maxRadius / 1f);
            // The extra column repeats the first bearing, at 2π. Its noise uses seg = k %
            // segments, so its vertices match column 0 and the u coordinate can run from 0 to 1
            // without wrapping.
            int columns = segments + 1;

            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var indices = new List<int>();
            for (int k = 0; k < columns; k++)
            {
                // Ring 0 is the centre repeated for every column. The first ring of triangles is a
                // fan, and half of its triangles are degenerate.
                vertices.Add(new Vector3(0, Height(0, 0), 0));
                normals.Add(Vector3.up);
                uvs.Add(new Vector2(k / (float)segments, 0f));
            }
            for (int j = 1; j <= rings; j++)
            {
                for (int k = 0; k < columns; k++)
                {
                    int seg = k % segments;
                    // no wobble while terrain cuts are in use
                    float wobble = cuts.Count > 0 ? 0f : 0.3f;
                    float angle = (k + wobble * Noise(j * 1.7f + 0.5f, seg * 1.3f + 0.5f)) * Mathf.PI * 2f / segments;
                    float radius = (j + wobble * Noise(seg * 2.1f + 7.5f, j * 0.9f + 3.5f)) * 1f;
                    float x = Mathf.Cos(angle) * radius;
                    float z = Mathf.Sin(angle) * radius;
                    float y = Height(x, z);
                    vertices.Add(new Vector3(x, y, z));
                    normals.Add(Normal(x, z));
                    // The first UV set spans the mesh's full diameter from 0 to 1. The
                    // terrain-material branch returns with these UVs, and the rock fallback
                    // replaces them.
                    uvs.Add(new Vector2(x / (2f * maxRadius) + 0.5f, z / (2f * maxRadius) + 0.5f));
                }
            }

            Color32 vegetation = Heightmap.GetBiomeColor(tier.Biome);
            var colors = new List<Color32>(vertices.Count);
            for (int i = 0; i < vertices.Count; i++) colors.Add(vegetation);

            for (int j = 0; j < rings; j++)
            {
                int row0 = j * columns, row1 = (j + 1) * columns;
                for (int k = 0; k < segments; k++)
                {
                    // Each quad between ring j and ring j+1 is split into two triangles.
                    indices.Add(row0 + k);
                    indices.Add(row0 + k + 1);
                    indices.Add(row1 + k);
                    indices.Add(row0 + k + 1);
                    indices.Add(row1 + k + 1);
                    indices.Add(row1 + k);
                }
            }

            var ground = new Mesh();
            ground.name = "IoV_IsletGround";
            ground.SetVertices(vertices);
            ground.SetNormals(normals);
            ground.SetUVs(0, uvs);
            ground.SetColors(colors);
            ground.SetTriangles(indices, 0);
            ground.RecalculateTangents();
            ground.RecalculateBounds();

            var go = new GameObject("IoV_Ground");
            go.layer = LayerMask.NameToLayer("static_solid");
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = ground;
            var mr = go.AddComponent<MeshRenderer>();
            go.AddComponent<MeshCollider>().sharedMesh = ground;

            Material material = null;
            // The terrain material is read from the zone prefab's Heightmap when ZoneSystem
            // exists.
            Heightmap heightmap = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            if (heightmap != null && heightmap.m_material != null && Plugin.GroundStyle.Value == "Terrain")
            {
                material = new Material(heightmap.m_material);
                material.name = "IoV_IsletTerrain";
                var mask = new Texture2D(2, 2);
                mask.name = "IoV_IsletPaintMask";
                mask.wrapMode = TextureWrapMode.Clamp;
                // A 2×2 texture of one colour. Its alpha is 0 for AshLands and Mistlands and 1
                // otherwise.
                var open = new Color(0, 0, 0, tier.Biome == Heightmap.Biome.AshLands || tier.Biome == Heightmap.Biome.Mistlands ? 0f : 1f);
                mask.SetPixels(new[] { open, open, open, open });
                mask.Apply();
                material.SetTexture("_ClearedMaskTex", mask);
                material.SetFloat("_LodHideDistance", 10000f);
                LogProperties(material);
                mr.sharedMaterial = material;
                Plugin.Debug("Ground uses the terrain material " + heightmap.m_material.name);
                return material;
            }

            if (Plugin.GroundStyle.Value == "Terrain")
                Plugin.Log.LogWarning("Terrain material not found, the islet ground falls back to a rock material.");
            // Uses the material of the first bigRocks prefab that has a MeshRenderer with a
            // material. If none has one, no material is assigned.
            foreach (string candidate in bigRocks)
            {
                GameObject rock = PrefabManager.Instance.GetPrefab(candidate);
                if (rock == null) continue;
                if (rock.GetComponentInChildren<MeshRenderer>(true) is MeshRenderer mr0
                    && mr0.sharedMaterial != null)
                {
                    material = mr0.sharedMaterial;
                    Plugin.Debug("Ground material taken from " + candidate);
                    break;
                }
            }
            if (material != null) mr.sharedMaterial = material;

            {
                // planar UVs in 8 m tiles, shifted along the normal so slopes are covered too
                for (int i = 0; i < vertices.Count; i++)
                {
                    // the shift is clamped so sheer faces get no stretching
                    float depth = Mathf.Clamp(vertices[i].y, -6f, PlateauHeight + 3f);
                    uvs[i] = new Vector2(vertices[i].x + normals[i].x * depth,
                                         vertices[i].z + normals[i].z * depth) / 8f;
                }
                ground.SetUVs(0, uvs);
                return material;
            }
        }

        private static float GroundMin(float x, float z, float radius)
        {
            // Samples the centre and eight points 45° apart on the circle of the given radius, so
            // it takes the minimum of nine heights, not of the full disc.
            float lowest = Height(x, z);
            for (int k = 0; k < 8; k++)
            {
                float a = k * Mathf.PI / 4f;
                lowest = Mathf.Min(lowest, Height(x + Mathf.Cos(a) * radius, z + Mathf.Sin(a) * radius));
            }
            return lowest;
        }

        #endregion

        #region Props

        private static Vector2 Polar(float degrees, float radius)
        {
            // Degrees run from +x toward +z, the same convention as NaturalHeight's angle.
            float a = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(a) * radius, Mathf.Sin(a) * radius);
        }

        private static float ShoreAt(float degrees)
        {
            // An override replaces the analytic shore and receives the bearing in degrees.
            return shoreOverride != null ? shoreOverride(degrees) : Shore(degrees * Mathf.Deg2Rad);
        }

        private static float PlateauAt(float degrees)
        {
            return Plateau(degrees * Mathf.Deg2Rad);
        }

        private static GameObject Find(string[] candidates)
        {
            foreach (string name in candidates)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                if (prefab != null) return prefab;
            }
            // A failed list counts once toward missing, however many names it held.
            missing++;
            Plugin.Debug("None of these prefabs exist: " + string.Join(", ", candidates));
            return null;
        }

        // seats the object on the lowest ground around its own footprint
        // and returns it, or null when none of the candidates exists
        private static GameObject OnGround(string[] candidates, Vector2 at, float rotY, float size, float sink)
        {
            return OnGround(candidates, at, rotY, size, sink, true);
        }

        private static GameObject OnGround(string[] candidates, Vector2 at, float rotY, float size, float sink, bool strip)
        {
            // Strips components by default.
            GameObject go = Copy(candidates, new Vector3(0, rotY, 0), size, strip);
            if (go == null) return null;
            Bounds b = LocalBounds(go);
            // the lowest ground around the footprint, not under the centre alone,
            // so no downhill side is left standing clear of the surface
            float foundation = 0.4f * Mathf.Max(b.size.x, b.size.z);
            // sink is a fraction of the prop's own height, so 0.2 on a 2 m prop sinks it 0.4 m.
            float y = GroundMin(at.x, at.y, foundation) - sink * b.size.y;
            Move(go, b, new Vector3(at.x, y, at.y), false);
            return go;
        }

        // seat a prefab at a point. alignTop puts the bounds top onto it; otherwise the
        // bottom goes onto it, sunk a little when it would sit just at ground level
        private static GameObject At(string name, Vector3 pos, Vector3 euler, bool alignTop = false)
        {
            GameObject go = Copy(new[] { name }, euler, 0f, false);
            if (go == null) return null;
            // Uses SolidBounds, where OnGround uses LocalBounds.
            var b = SolidBounds(go);
            if (!alignTop)
            {
                float lowest = GroundMin(pos.x, pos.z, 0.35f * Mathf.Max(b.size.x, b.size.z));
                // Only a point within the band from 0.1 m below the lowest ground to FloorRise
                // above it is moved, to 0.3 m below the ground. Points higher up, such as a
                // stacked column, stay where they are.
                if (pos.y > lowest - 0.1f && pos.y < lowest + FloorRise) pos.y = lowest - 0.3f;
            }
            Move(go, b, pos, alignTop);
            return go;
        }

        private static GameObject Copy(string[] candidates, Vector3 euler, float size, bool strip)
        {
            GameObject prefab = Find(candidates);
            if (prefab == null) return null;
            if (!strip)
                prefab = PlantOrSelf(prefab.name);
            // Instantiated under the static parent, which GorgeGate swaps temporarily.
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = prefab.name;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localPosition = Vector3.zero;
            if (strip)
            {
                // Checked before Strip, which removes MonoBehaviours.
                bool answersTheButton = go.GetComponent<ItemDrop>() != null;
                Strip(go);
                foreach (ParticleSystem particles in go.GetComponentsInChildren<ParticleSystem>(true))
                    if (answersTheButton || quietProps)
                    {
                        Plugin.Debug("  " + go.name + ": particles " + particles.name + " turned off");
                        // A child system can simply be deactivated. Deactivating the root would
                        // hide the whole prop, so a system on the root is silenced instead.
                        if (particles.gameObject != go) particles.gameObject.SetActive(false);
                        else
                        {
                            var main = particles.main;
                            main.playOnAwake = false;
                            var emission = particles.emission;
                            emission.enabled = false;
                            var shown = particles.GetComponent<ParticleSystemRenderer>();
                            if (shown != null) shown.enabled = false;
                        }
                    }
            }
            if (size > 0f)
            {
                // size is the wanted larger horizontal span. Measured at scale 1, a span of 2 with
                // size 3 gives a scale of 1.5. Near-zero spans, such as meshless props, are left
                // unscaled.
                Bounds local = LocalBounds(go);
                float span = Mathf.Max(local.size.x, local.size.z);
                if (span > 0.01f)
                    go.transform.localScale = Vector3.one * (size / span);
            }
            built++;
            return go;
        }

        private static void Move(GameObject go, Bounds b, Vector3 pos, bool alignTop)
        {
            // The object sits at localPosition zero when its bounds are measured, so subtracting
            // the bounds offset puts the bottom, or the top with alignTop, at pos.y, centred over
            // pos.x and pos.z.
            float y = alignTop ? pos.y - b.max.y : pos.y - b.min.y;
            go.transform.localPosition = new Vector3(pos.x - b.center.x, y, pos.z - b.center.z);
            Plugin.Debug("  " + go.name + " size " + b.size.ToString("F1") + " at " + pos.ToString("F1"));
        }

        // repeated passes: a component's DestroyImmediate can reveal the
        // callbacks of another one that was not destroyed yet
        private static void Strip(GameObject go)
        {
            // At most four passes. A pass that removes nothing ends the loop early.
            for (int i = 0; i < 4; i++)
            {
                MonoBehaviour[] scripts = go.GetComponentsInChildren<MonoBehaviour>(true);
                int removed = 0;
                // Components are destroyed from the last to the first.
                for (int j = scripts.Length - 1; j >= 0; j--)
                {
                    if (scripts[j] is LightLod) continue;            // static light culling only
                    if (keepSounds && scripts[j] is ZSFX) continue;  // ambient sounds
                    UnityEngine.Object.DestroyImmediate(scripts[j]);
                    removed++;
                }
                if (removed == 0) break;
            }
            // Rigidbodies are removed after the scripts.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
        }

        // bounds in the location root's own space, from the corners of every active mesh
        private static Bounds LocalBounds(GameObject go)
        {
            // With no active mesh the result stays an empty Bounds at the origin, so Copy skips
            // scaling and Move shifts by nothing.
            bool set = false;
            Bounds b = new Bounds();
            foreach (MeshFilter mf in go.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                // inactive meshes are spares and not part of the visible model
                if (!ActiveBelow(mf.transform, go.transform)) continue;
                Bounds local = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick the sign on each axis, covering all eight
                    // corners.
                    Vector3 sign = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    Vector3 corner = local.center + Vector3.Scale(local.extents, sign);
                    // Corners are transformed mesh space → world → root space, so rotation and
                    // scale on the way are included.
                    Vector3 v = root.transform.InverseTransformPoint(mf.transform.TransformPoint(corner));
                    if (!set) { b = new Bounds(v, Vector3.zero); set = true; }
                    else b.Encapsulate(v);
                }
            }
            return b;
        }
        #endregion
    }
}
