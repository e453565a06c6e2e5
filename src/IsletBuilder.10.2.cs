/*
 * Builds the sky rock's hall area, Valhalla: rings of rocks hung under the rock, a copied ground
 * material with a baked mask texture, height and levelling functions for the ground, and the hall
 * itself. BuildValhallaLayout runs the layout steps in a fixed order and reports the change in the
 * shared `built` counter and the `missing` count. Hall measures its floor tiles first, and those
 * measured top, front and back edges place the pillars, beams, roof, dais and stairs. The roof
 * works out its rows from the shingle prefab's snap points. PaintAt fills and caches
 * `memorialPoints` on its first call, and ValhallaPaint samples it over a square grid.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IslandsOfValheim
{
    /// <summary>
    /// Builds Valhalla on the rock: the rocks under it, the ground paint that clears and levels the camp's spots,
    /// and the hall with its pillars, shields, trophies, banners, roof, tables, hearths, steps and throne.
    /// </summary>
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Gate z is the nearer of two limits: 6m beyond the arrival point toward -z, or 7m inside
        /// the rim on that side. With arrival z -30 and a rim of 40 there: min(36, 33) = 33, so the
        /// gate sits at -33.
        /// </summary>
        internal static float ValhallaGateZ => -Mathf.Min(-ValhallaArrival.z + 6f, RockEdge(-Mathf.PI / 2f) - 7f);

        /// <summary>
        /// Lookout sits 14m inside the rim toward +z, capped at 60; a rim of 70 gives 56.
        /// </summary>
        internal static float LookoutZ => Mathf.Min(60f, RockEdge(Mathf.PI / 2f) - 14f);

        /// <summary>Rings of rocks under the rock, each ring further in and sunk deeper.</summary>
        private static void UnderRocks()
        {
            int made = 0;
            // Each row is one ring: rock count, fraction of the rim's reach, base size, and an
            // extra sink below the underside.
            float[][] rings = {
                new[] { 46f, 0.95f, 10.5f, -1.1f }, new[] { 22f, 0.75f, 22f, 12f }, new[] { 12f, 0.5f, 32f, CragAx }, new[] { 5f, 0.2f, 42f, 58f },
            };
            for (int ring = 0; ring < rings.Length; ring++)
            {
                int count = (int) rings[ring][0];
                for (int k = 0; k < count; k++)
                {
                    // Odd rings shift by half a step, so their rocks sit between those of the ring
                    // above. Noise adds a jitter of 9 degrees times its value. Ring 0 has 46
                    // rocks, about 7.83 degrees apart.
                    float a = (k + 0.5f * (ring % 2)) * 360f / count + 9f * Noise(k * 1.3f + ring * 7f, ring * 2.1f + 3f);
                    float rad = a * Mathf.Deg2Rad;
                    // Reach scales with the rim in this direction, so rocks follow inlets, with a
                    // ±6% noise wobble.
                    float reach = RockEdge(rad) * rings[ring][1] * (1f + 0.06f * Noise(k * 2.7f + 1f, ring * 3.3f + 2f));
                    float size  = rings[ring][2] * (1f + 0.25f * Noise(k * 1.9f + ring * 5f + 4f, 0.5f + ring));
                    // The 1.6 m drop matches the fall SkyGround takes at the rim, so this is the
                    // underside's level at that point.
                    float under = RockMeadow(Mathf.Cos(rad) * reach, Mathf.Sin(rad) * reach) - 1.6f;
                    float lean  = under - rings[ring][3] - 2f;
                    string name = UnderRockNames[(k + ring) % UnderRockNames.Length];
                    Vector3 at = new Vector3(180f + 12f * Noise(k * 3.1f, ring + 9f), a * 2.3f + k * 47f, 8f * Noise(ring + 4f, k * 2.3f));
                    GameObject small = Copy(new[] { name }, at, size, true);
                    // A prefab that can't be copied is skipped and not counted in `made`.
                    if (small == null) continue;
                    Bounds b = LocalBounds(small); b.center -= new Vector3(0f, SkyHeight, 0f);
                    Move(small, b, new Vector3(Mathf.Cos(rad) * reach, lean, Mathf.Sin(rad) * reach), true);
                    made++;
                }
            }
            Plugin.Debug($"Valhalla: {made} rocks under the rock");
        }

        /// <summary>
        /// The overworld's own ground material with a baked mask that clears and levels the camp's spots.
        /// </summary>
        private static Material MeadowMaterial()
        {
            // Takes the overworld's Heightmap material from the zone prefab. Without one, the
            // underside rock material is used instead, and no mask is applied.
            Heightmap ground = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true) : null;
            if (ground == null || ground.m_material == null) return UndersideMaterial();
            // A new Material copied from the ground's, so setting the mask and LOD values here
            // leaves the overworld's ground material untouched.
            Material meadow = new Material(ground.m_material);
            meadow.name = "IoV_ValhallaMeadow";
            // A 213.2 m square at 512 px gives about 0.42 m per pixel, centred on the rock's
            // origin.
            meadow.SetTexture("_ClearedMaskTex", ValhallaPaint(213.2f, 512));
            meadow.SetFloat("_LodHideDistance", 10000f);
            return meadow;
        }

        /// <summary>The meadow's colour at a point: grass blended toward gold by the golden noise.</summary>
        private static Color32 MeadowColour(float x, float z, Color32 grass, Color32 golden) => Color32.Lerp(grass, golden, GoldenAt(x, z) * 0.85f);

        /// <summary>
        /// Bakes PaintAt over a square of the given span into a mask texture: the first value in red, the second in blue.
        /// </summary>
        private static Texture2D ValhallaPaint(float span, int size)
        {
            Texture2D paint = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "IoV_ValhallaPaint" };
            paint.wrapMode = TextureWrapMode.Clamp;
            Color[] shades = new Color[size * size];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    // Pixel centres map onto -span/2 .. span/2. With 512 px over 213.2 m, column 0
                    // lands at about -106.39.
                    float x = ((col + 0.5f) / size - 0.5f) * span;
                    float z = ((row + 0.5f) / size - 0.5f) * span;
                    Vector2 wanted = PaintAt(x, z);
                    // Red takes PaintAt's x (the softer clearing) and blue takes its y (paths and
                    // platforms). Rows run with z, matching SetPixels' bottom-up order.
                    shades[row * size + col] = new Color(wanted.x, 0f, wanted.y, 1f);
                }
            }
            paint.SetPixels(shades);
            paint.Apply();
            return paint;
        }

        /// <summary>A point on the rim of the rock, a third of the way round, a little in from the edge.</summary>
        internal static Vector2 HafdisEdge
        {
            get
            {
                // 120 degrees round from +x. A rim of 60 at that angle gives (-27.5, 47.63) after
                // the 5m inset.
                float ang = 2f * Mathf.PI / 3f;
                Vector2 direction = new Vector2(Mathf.Cos(ang), Mathf.Sin(ang));
                return direction * (RockEdge(ang) - 5f); // round a rim of rock, inlets and all, not a circle clear of it
            }
        }

        /// <summary>What the map says is wanted at a point: the softer clearing first, the paths and platforms second.</summary>
        internal static Vector2 PaintAt(float x, float z)
        {
            // The memorial path is sampled once, at 41 points for t = 0, 1/40 … 1, and reused by
            // every later call.
            if (memorialPoints == null)
            {
                memorialPoints = new List<Vector2>();
                for (int i = 0; i <= 40; i++) memorialPoints.Add(MemorialAt((float) i / 40f));
            }
            // Box gives a signed distance that is negative inside, and Soft turns it into 1
            // inside, fading to 0 one metre out. The first box runs from 1m before the arrival
            // point to 1m past z 4: arrival z -30 gives centre -13 and half-depth 18, so it covers
            // -31..5 in z and ±2.6 in x.
            float wanted = Mathf.Max(Soft(Box(x, z,  0f, (ValhallaArrival.z + 4f) * 0.5f, 2.6f, (4f - ValhallaArrival.z) * 0.5f + 1f)),
                           Mathf.Max(Soft(Box(x, z,  0f, ValhallaArrival.z, 5.5f, SpiritsHeight)),
                           Soft(Box(x, z,  0f, 22f, DuelRadius, 20f))));
            wanted = Mathf.Max(wanted, Soft(Vector2.Distance(new Vector2(x, z), new Vector2(0, LookoutZ)) - 6.5f));
            wanted = Mathf.Max(wanted, Soft(Vector2.Distance(new Vector2(x, z), RingMasterAt) - 2.4f));
            // Wall is the lookout circle's near edge. The strip joins z 40 to it only when that
            // edge lies beyond 40: LookoutZ 56 gives a strip over z 40..49.5, ±1.6 in x.
            float wall = LookoutZ - 6.5f;
            if (wall > 40f) wanted = Mathf.Max(wanted, Soft(Box(x, z, 0f, (40f + wall) * 0.5f, 1.6f, (wall - 40f) * 0.5f)));
            // These are weighted below 1 (0.9, 0.7, 0.8, 0.75), so the softer clearing never
            // reaches full strength.
            float wanted2 = Soft(Vector2.Distance(new Vector2(x, z), DuelRing) - 9.5f) * 0.9f;
            wanted2 = Mathf.Max(wanted2, Soft(Vector2.Distance(new Vector2(x, z), Feast) - 9f) * 0.7f);
            wanted2 = Mathf.Max(wanted2, Soft(Vector2.Distance(new Vector2(x, z), HafdisEdge) - 3.5f) * 0.8f);
            float nearMemorial = float.MaxValue;
            // Keeps squared distances in the loop and takes a single square root afterwards.
            foreach (Vector2 point in memorialPoints) nearMemorial = Mathf.Min(nearMemorial, (new Vector2(x, z) - point).sqrMagnitude);
            wanted2 = Mathf.Max(wanted2, Soft(Mathf.Sqrt(nearMemorial) - 1.4f) * 0.75f);
            return new Vector2(wanted2, wanted);
        }

        /// <summary>The sky's ground: the rock's meadow, falling away over the last tenth of the way to its rim.</summary>
        internal static float SkyGround(float x, float z)
        {
            // Max(1, rim) keeps the ratio finite if the rim is zero or tiny.
            float forward = Mathf.Sqrt(x * x + z * z), rim = RockEdge(Mathf.Atan2(z, x));
            // The fall starts at 90% of the rim and is complete at the rim. At 57 m on a 60 m rim,
            // the ratio is 0.95, t is 0.5 and the ground drops 0.8 m.
            float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((forward / Mathf.Max(1f, rim) - 0.9f) / 0.1f));
            return RockMeadow(x, z) - t * 1.6f;
        }

        /// <summary>0-1: how golden the meadow is at a point, from two layers of noise.</summary>
        internal static float GoldenAt(float x, float z)
        {
            // Two Perlin octaves are weighted 0.7 and 0.3; the offsets keep them from lining up.
            float noise = Mathf.PerlinNoise(x * 0.025f + 71f, z * 0.025f + 13f) * 0.7f + Mathf.PerlinNoise(x * 0.08f + 5f, z * 0.08f + 91f) * 0.3f;
            // Noise of 0.45 or below gives 0, and 0.70 or above gives 1, because SmoothStep
            // clamps.
            return Mathf.SmoothStep(0f, 1f, (noise - 0.45f) / 0.25f);
        }

        /// <summary>
        /// Distance 0 or less gives 1, and 1 or more gives 0, with a smooth fall between.
        /// </summary>
        private static float Soft(float distance) => 1f - Mathf.SmoothStep(0f, 1f, distance);

        /// <summary>
        /// Taking the max of the two axis overshoots keeps square corners, unlike RectPad's rounded
        /// ones.
        /// </summary>
        private static float Box(float x, float z, float cx, float cz, float hx, float hz)
        {
            float ex = Mathf.Abs(x - cx) - hx;
            float ez = Mathf.Abs(z - cz) - hz;
            return Mathf.Max(ex, ez);
        }

        /// <summary>A rock's own material for the underside, or a plain Standard one if no rock is found.</summary>
        private static Material UndersideMaterial()
        {
            // Tries the names in order and returns the first renderer's shared material itself,
            // not a copy.
            foreach (string name in new[] { "rock1_mountain", "rock4_coast", "Rock_7", "rock3_mountain", "Rock_3" })
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                MeshRenderer renderer = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null) return renderer.sharedMaterial;
            }
            return new Material(Shader.Find("Standard"));
        }

        /// <summary>How much the ground is levelled at a point: 1 on the camp's pads, fading over 6m.</summary>
        internal static float ValhallaPads(float x, float z)
        {
            float wanted2 = 0f;
            wanted2 = Mathf.Max(wanted2, RectPad(x, z,  0f, 22f, DuelRadius + 1f, ArenaTop));
            // Spans x ±5 and z from 7m before the arrival point to z 7.
            wanted2 = Mathf.Max(wanted2, RectPad(x, z,  0f, (ValhallaArrival.z + 4f) * 0.5f - 2f, 5f, (4f - ValhallaArrival.z) * 0.5f + 5f));
            wanted2 = Mathf.Max(wanted2, CirclePad(x, z, DuelRing, 13f));
            wanted2 = Mathf.Max(wanted2, CirclePad(x, z, Feast, 11f));
            wanted2 = Mathf.Max(wanted2, CirclePad(x, z, Yard, 12f));
            wanted2 = Mathf.Max(wanted2, CirclePad(x, z, new Vector2(0f, LookoutZ), 12f));
            return wanted2;
        }

        private static float CirclePad(float x, float z, Vector2 centre, float radius)
        {
            float outside = Mathf.Max(0f, Vector2.Distance(new Vector2(x, z), centre) - radius);
            // Radius 12 at 15 m from centre: 3 m out is 0.5 of the 6 m fade, which gives 0.5.
            return 1f - Mathf.SmoothStep(0f, 1f, outside / 6.0f);
        }

        private static float RectPad(float x, float z, float cx, float cz, float hx, float hz)
        {
            float ex = Mathf.Max(0f, Mathf.Abs(x - cx) - hx);
            float ez = Mathf.Max(0f, Mathf.Abs(z - cz) - hz);
            // Euclidean distance past the rectangle rounds the fade round its corners.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Sqrt(ex * ex + ez * ez) / 6.0f);
        }

        /// <summary>Lays out all of Valhalla's kit, then logs how much was built and what was missing.</summary>
        private static void BuildValhallaLayout()
        {
            // Counts pieces by the change in the shared `built`. `meals` restarts at 0 so the
            // hall's tables and hearths are numbered from zero.
            int before = built;
            meals = 0;
            Hall();
            Way();
            Ring();
            Lookout();
            BrimFeast();
            EinherjarYard();
            MemorialPath();
            Meadow();
            Plugin.Debug($"Valhalla: layout of {built - before} pieces, {missing} not found");
            LogCatalogue();
            LogChecks();
        }

        private static float G(float x, float z) => SkyGround(x, z);

        private static GameObject SkyPlant(string name, float x, float z, float yaw, float sink)
            => SkyPivot(name, new Vector3(x, G(x, z) - sink, z), Quaternion.Euler(0f, yaw, 0f), null);

        /// <summary>
        /// Atan2 finds the rim in this point's direction, so inlets count and margin is measured
        /// inward from them.
        /// </summary>
        private static bool OnRock(float x, float z, float margin)
            => new Vector2(x, z).magnitude < RockEdge(Mathf.Atan2(z, x)) - margin;

        /// <summary>
        /// The hall: a Blackmarble floor, pillars with shields, trophies and banners, beams and a roof, the tables and
        /// benches, the hearths, the braziers, the steps at both ends, the throne on its dais and the mead.
        /// </summary>
        private static void Hall()
        {
            // Defaults are used if no floor tile is placed; otherwise they come from the measured
            // tiles.
            float floorTop = 0f, front = 4f, back = 40f;
            // Four columns (x -6, -2, 2, 6) by nine rows (z 6 … 38): 36 tiles.
            for (float x = -6f; x < 8f; x += 4f)
            {
                for (float z = 6f; z < 40f; z += 4f)
                {
                    GameObject tile = SkyProp("blackmarble_floor_large", new Vector3(x, 0f, z), Vector3.zero, false, null);
                    if (tile == null) continue;
                    float thick = SkyBounds(tile).size.y;
                    // A tile thicker than FloorRise is set lower by its thickness, so its top
                    // lines up with FloorRise.
                    if (thick > FloorRise) Put(tile, new Vector3(x, FloorRise - thick, z), false);
                    Bounds b = SkyBounds(tile);
                    floorTop = Mathf.Max(floorTop, b.max.y);
                    // The true front and back edges of the floor decide where the two stairs meet
                    // it.
                    front = Mathf.Min(front, b.min.z);
                    back = Mathf.Max(back, b.max.z);
                }
            }

            int shields = 0, banners = 0;
            // 40.01 lets the float step still reach z 40: ten pillars a side.
            for (float z = 4f; z <= 40.01f; z += 4f)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    GameObject pole = Pillar(new Vector3(side * 8f, floorTop, z), 6f);
                    if (pole == null) continue;
                    Bounds pb = SkyBounds(pole);
                    Vector3 at = new Vector3(side * 8.6f, floorTop + 2.2f, z);
                    // The (shields*5+3) index strides through the shield list rather than using it
                    // in order. PutAgainst fits each shield to the pillar's outer face.
                    PutAgainst(SkyItem(ShieldNames[(shields++ * 5 + 3) % ShieldNames.Length], at, new Vector3(side, 0f, 0f), Vector3.up, false, false),
                        at, new Vector3(-side, 0f, 0f), side > 0f ? pb.max.x : pb.min.x);
                    float inner = side > 0f ? pb.min.x : pb.max.x;
                    // z 4 gives bay -1 and no trophy. z 8 … 36 give bays 0 … 7, so trophy rows 0 …
                    // 15: even on the left, odd on the right.
                    int bay = Mathf.RoundToInt((z - 8f) / 4f);
                    if (bay >= 0 && z < 39.5f) Trophy(bay * 2 + (side > 0f ? 1 : 0), inner, side, floorTop + 2.1f, z);
                    if (z > SpiritsHeight && z < 39.5f) Banner(banners++, inner, side, floorTop + 6f - 0.35f, z);
                }
            }

            float beamY = floorTop + 6f;
            float beamTop = beamY + 0.3f, beamOuter = 8.15f;
            for (float z = 6f; z < 40f; z += 4f)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 at = new Vector3(side * 8f, beamY, z);
                    GameObject beam = SkyProp("darkwood_beam4x4", at, Vector3.zero, false, null);
                    AlongZ(beam, at);
                    // Only the right-hand beams are measured; their top and outer x feed the roof,
                    // with 6.3 and 8.15 used if none appear.
                    if (beam == null || side < 0f) continue;
                    Bounds b = SkyBounds(beam);
                    beamTop = b.max.y;
                    beamOuter = b.max.x;
                }
            }
            Roof(beamTop, beamOuter, 4f, 40f);

            foreach (float side in new[] { -1f, 1f })
            {
                for (float z = 12f; z <= CragAx; z += 6f)
                {
                    Vector3 at = new Vector3(side * 4.4f, floorTop, z);
                    GameObject table = SkyProp("piece_table_oak", at, Vector3.zero, false, null);
                    AlongZ(table, at);
                    foreach (float off in new[] { -1.4f, 1.4f })
                        SkySeat("piece_bench01", new Vector3(side * 4.4f + off, floorTop, z), new Vector3(-Mathf.Sign(off), 0f, 0f));
                    // `meals` gives each table, then each hearth, its own running number.
                    Laid(table, meals++);
                }
            }
            foreach (float z in new[] { 13f, ArenaTop, 29f })
                Spit(SkyProp("hearth", new Vector3(0f, floorTop, z), Vector3.zero, false, null), floorTop, meals++);

            foreach (float x in new[] { -8f, 8f })
            {
                for (float z = 6f; z <= 34f; z += 8f)
                {
                    // Four braziers a side (z 6, 14, 22, 30). When the ceiling brazier is unknown,
                    // a floor brazier stands 1m in from the pillar line.
                    if (PrefabManager.Instance.GetPrefab("piece_brazierceiling01") != null)
                        SkyProp("piece_brazierceiling01", new Vector3(x, beamY, z), Vector3.zero, true, null);
                    else
                        SkyProp("piece_brazierfloor01", new Vector3(x - Mathf.Sign(x), floorTop, z), Vector3.zero, false, null);
                }
            }

            Steps(floorTop, front);
            // Front steps climb toward -z at 7m wide; back steps climb toward +z at NoBuildRadius
            // wide.
            Stair(0f, 0f, floorTop, back, 1f, NoBuildRadius);
            // A 6×4 dais one FloorRise tall; the throne sits on its returned top, facing back down
            // the hall toward -z.
            float dais = Block(new Vector3(0f, floorTop, 37f), 6f, FloorRise, 4f);
            SkySeat("piece_throne01", new Vector3(0f, dais, 37f), Vector3.back);
            foreach (float x in new[] { -2.3f, 2.3f })
                Lamp("CastleKit_groundtorch", "piece_brazierfloor02", new Vector3(x, dais, 36.6f));
            Mead(floorTop);
        }

        /// <summary>An item stand against a pillar's inner face, holding the first trophy of its row that exists.</summary>
        private static void Trophy(int k, float inner, float side, float y, float z)
        {
            // A trophy index past the table's end places nothing.
            if (k >= Trophies.Length) return;
            Transform source = null;
            string name = "";
            // Takes the first candidate whose prefab has an "attach" child. `name` ends as that
            // candidate, since the loop breaks on it.
            foreach (string candidate in Trophies[k])
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(candidate);
                source = prefab != null ? prefab.transform.Find("attach") : null;
                name = candidate;
                if (source != null) break;
            }
            if (source == null)
            {
                Plugin.Debug("Valhalla: no trophy of " + string.Join(", ", Trophies[k]));
                return;
            }

            Transform attach = null;
            Vector3 at = new Vector3(inner - side * 0.06f, y, z);
            // The callback reads the stand's own attach point for the trophy.
            GameObject stand = SkyProp("itemstand", at, Vector3.zero, false, go =>
            {
                ItemStand itemStand = go.GetComponent<ItemStand>();
                if (itemStand != null) attach = itemStand.m_attachOther;
            });
            if (stand == null) return;
            // Turns the stand so its longer side runs along z, flat to the pillar.
            if (SkyBounds(stand).size.z < SkyBounds(stand).size.x)
                stand.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * stand.transform.localRotation;
            Put(stand, at, false);
            // If the attach point lies on the pillar side of the stand's centre, the stand is
            // turned 180 degrees and placed again. On the right (side 1), an attach x greater than
            // the centre x gives a negative product and the stand flips.
            if (attach != null && (parent.InverseTransformPoint(attach.position).x - SkyBounds(stand).center.x) * -side < 0f)
            {
                stand.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * stand.transform.localRotation;
                Put(stand, at, false);
            }

            // Without an attach point the trophy hangs from the stand itself, 0.15m forward.
            Transform holder = attach != null ? attach : stand.transform;
            GameObject trophy = Object.Instantiate(source.gameObject, holder, false);
            // Copying the "attach" child's local transform places the trophy as its own prefab
            // poses it.
            trophy.transform.localPosition = attach != null ? source.localPosition : new Vector3(0f, 0f, 0.15f);
            trophy.transform.localRotation = source.localRotation;
            trophy.transform.localScale = source.localScale;
            Strip(trophy);
            trophy.name = TrophyMark + name;
            built++;
        }

        /// <summary>A banner hung flat against a pillar's inner face, just under the beams.</summary>
        private static void Banner(int i, float inner, float side, float top, float z)
        {
            // `*` and `%` bind before `+`, so the suffix is 1 + (i*3 % 7), which runs 1 to 7. i =
            // 0, 1, 2, 3 give banners 01, 04, 07, 03.
            string name = "piece_banner0" + (1 + i * 3 % 7);
            Vector3 at = new Vector3(inner - side * 0.08f, top, z);
            GameObject banner = SkyProp(name, at, Vector3.zero, true, null);
            if (banner == null) return;
            // A banner wider in x than in z is turned so its flat face lies along the wall.
            if (SkyBounds(banner).size.x > SkyBounds(banner).size.z)
            {
                banner.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * banner.transform.localRotation;
                Put(banner, at, true);
            }
            Bounds b = SkyBounds(banner);
            float edge = side > 0f ? b.max.x : b.min.x;
            // Slides the banner until its pillar-side edge meets the pillar's inner face; this
            // replaces the 0.08m gap used while placing it.
            banner.transform.localPosition += new Vector3(inner - edge, 0f, 0f);
        }

        /// <summary>Fermenters by the throne and barrels by the door, one set each side.</summary>
        private static void Mead(float floorTop)
        {
            foreach (float side in new[] { -1f, 1f })
            {
                string fermenter = First("fermenter");
                if (fermenter != null)
                    SkyProp(fermenter, new Vector3(side * 5.3f, floorTop, 39f), new Vector3(0f, side > 0f ? -90f : 90f, 0f), false, null);
                string barrel = First("barrell", "piece_barrel", "piece_chest_barrel");
                if (barrel != null)
                {
                    // Two barrels a side by the door, at different yaws so they don't look copied.
                    SkyProp(barrel, new Vector3(side * 6.6f, floorTop, 5.6f), new Vector3(0f, side * 20f, 0f), false, null);
                    SkyProp(barrel, new Vector3(side * 6.7f, floorTop, 6.8f), new Vector3(0f, side * 75f, 0f), false, null);
                }
            }
        }

        /// <summary>The first of the names that is a known prefab, or null.</summary>
        private static string First(params string[] names)
        {
            foreach (string name in names)
                if (PrefabManager.Instance.GetPrefab(name) != null) return name;
            Plugin.Debug("Valhalla: none of " + string.Join(", ", names));
            return null;
        }

        private static void Steps(float top, float front) => Stair(0f, 0f, top, front, -1f, 7f);

        /// <summary>Blocks stepping up from one height to another, toward an edge from the given side.</summary>
        private static void Stair(float x, float from, float to, float edge, float way, float width)
        {
            float rise = to - from;
            // A rise under 0.15m gets no steps.
            if (rise < 0.15f) return;
            // At least two steps, each 0.25m high at most.
            int count = Mathf.Max(2, Mathf.CeilToInt(rise / 0.25f));
            for (int i = 1; i <= count; i++)
            {
                // Heights stop one step short of `to`: a 0.6m rise gives three steps, at 0.15, 0.3
                // and 0.45.
                float height = rise * i / (count + 1f);
                // The highest step sits against the edge and lower ones lie further out along
                // `way`. For three steps the offsets are 1.125, 0.675 and 0.225.
                float z = edge + way * (0.45f * (count - i) + 0.225f);
                Block(new Vector3(x, from, z), width, height, 0.45f);
            }
            Plugin.Debug($"Valhalla: {count} steps from {from:F2} up to {to:F2} m at z {edge:F2}");
        }

        /// <summary>A Blackmarble block scaled to the given size; returns its top.</summary>
        private static float Block(Vector3 at, float width, float height, float depth)
        {
            GameObject block = SkyProp("blackmarble_2x2x1", at, Vector3.zero, false, null);
            // If the block can't be placed, the requested top is still returned, so the throne's
            // height doesn't shift.
            if (block == null) return at.y + height;
            Bounds b = SkyBounds(block);
            // Each axis is scaled to the wanted size from the measured bounds; the minimums keep a
            // flat or empty bound from dividing by zero.
            block.transform.localScale = new Vector3(width / Mathf.Max(0.1f, b.size.x), height / Mathf.Max(0.05f, b.size.y), depth / Mathf.Max(0.1f, b.size.z));
            Put(block, at, false);
            return SkyBounds(block).max.y;
        }

        /// <summary>A darkwood pole scaled to the given height.</summary>
        private static GameObject Pillar(Vector3 foot, float height)
        {
            GameObject pole = SkyProp("darkwood_pole4", foot, Vector3.zero, false, null);
            if (pole == null) return null;
            Bounds b = SkyBounds(pole);
            // Uniform scaling, so the pole's thickness grows with its height.
            pole.transform.localScale *= height / Mathf.Max(0.1f, b.size.y);
            Put(pole, foot, false);
            return pole;
        }

        /// <summary>
        /// Shingles laid by their snap points from the beams' outer edges up to the ridge, then the ridge caps;
        /// returns the top of the caps, or NaN if none were set.
        /// </summary>
        private static float Roof(float beamTop, float beamOuter, float start = 4f, float end = 40f)
        {
            float ridgeTop = float.NaN;
            GameObject shingle = PrefabManager.Instance.GetPrefab(DarkRoof);
            GameObject cap = PrefabManager.Instance.GetPrefab(DarkCap);
            if (shingle == null) return ridgeTop;
            Vector3 downhill = Downhill(shingle);
            // If the shingle has no clear downhill, the yaws fall back to 90 and -90.
            float leftYaw = downhill != Vector3.zero ? YawFor(downhill, Vector3.left) : 90f;
            float rightYaw = downhill != Vector3.zero ? YawFor(downhill, Vector3.right) : -90f;
            List<Vector3> snaps = SnapPoints(shingle);
            // Fewer than four snap points can't describe a slope, so the roof is laid on a grid
            // instead and no ridge height is returned.
            if (snaps.Count < 4)
            {
                Plugin.Log.LogWarning($"Valhalla: the shingle has {snaps.Count} snap points; roof by the grid");
                RoofByGrid(beamTop + 0.3f, leftYaw, rightYaw, start, end, beamOuter);
                return ridgeTop;
            }

            int rows = 0;
            float slope = 1f, along = 2f, up = 2f, across = 2f;
            foreach (float side in new[] { -1f, 1f })
            {
                Quaternion turn = Quaternion.Euler(0f, side < 0f ? leftYaw : rightYaw, 0f);
                Edges(snaps, turn, out Vector3 lower, out Vector3 upper, out float width);
                Vector3 rise = upper - lower;
                across = Mathf.Abs(rise.x);
                up = rise.y;
                along = width;
                if (across < 0.2f || up < 0.2f || along < 0.2f)
                {
                    Plugin.Log.LogWarning("Valhalla: the shingle's snap points don't make a slope");
                    return ridgeTop;
                }
                slope = up / across;
                // Rows climb from the beam's outer edge toward the middle: beamOuter 8.15 with 2m
                // across gives four rows.
                rows = Mathf.Max(1, Mathf.RoundToInt(beamOuter / across));
                for (int row = 0; row < rows; row++)
                {
                    // With start 4, end 40 and 2m shingles, pieces sit at z 5, 7 … 39: 18 per row.
                    for (float z = start - 1f + along * 0.5f; z < end + 1f; z += along)
                    {
                        Vector3 at = new Vector3(side * beamOuter, beamTop, z) + new Vector3(-side * across, up, 0f) * row;
                        // Shifting by the turned lower snap row puts that row, not the pivot, on
                        // the beam edge or the row below.
                        SkyPivot(DarkRoof, at - turn * Mid(snaps, true), turn, null);
                    }
                }
            }
            Plugin.Debug($"Valhalla: roof by snap points: {rows} rows a side, each {across:F2} in and {up:F2} up, {along:F2} along; from the beams' top outer edge at {beamOuter:F2}, {beamTop:F2}");

            List<Vector3> capSnaps = cap != null ? SnapPoints(cap) : new List<Vector3>();
            if (capSnaps.Count < 2) return ridgeTop;
            Quaternion capTurn = Quaternion.Euler(0f, leftYaw, 0f);
            Vector3 capMid = Mid(capSnaps, true);
            float halfSpan = 0f;
            foreach (Vector3 snap in capSnaps)
                halfSpan = Mathf.Max(halfSpan, Mathf.Abs((capTurn * snap).x - (capTurn * capMid).x));
            // Places the caps at the roof's height where it meets their snap span. beamTop 6.3,
            // beamOuter 8.15, halfSpan 1 and slope 1 give a capY of 13.45.
            float capY = beamTop + (beamOuter - halfSpan) * slope;
            for (float z = start - 1f + along * 0.5f; z < end + 1f; z += along)
            {
                GameObject piece = SkyPivot(DarkCap, new Vector3(0f, capY, z) - capTurn * capMid, capTurn, null);
                if (piece != null)
                    ridgeTop = float.IsNaN(ridgeTop) ? SkyBounds(piece).max.y : Mathf.Max(ridgeTop, SkyBounds(piece).max.y);
            }
            return ridgeTop;
        }

        /// <summary>The turned snap points' lowest and highest rows, each averaged, and how wide the lowest row runs along z.</summary>
        private static void Edges(List<Vector3> snaps, Quaternion turn, out Vector3 lower, out Vector3 upper, out float width)
        {
            // The first pass finds the extremes; the second averages every point within 0.1m of
            // each, after turning.
            float low = float.MaxValue, high = float.MinValue;
            foreach (Vector3 snap in snaps)
            {
                float y = (turn * snap).y;
                low = Mathf.Min(low, y);
                high = Mathf.Max(high, y);
            }
            Vector3 lowSum = Vector3.zero, highSum = Vector3.zero;
            int lowCount = 0, highCount = 0;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (Vector3 snap in snaps)
            {
                Vector3 p = turn * snap;
                if (p.y < low + 0.1f)
                {
                    lowSum += p;
                    lowCount++;
                    minZ = Mathf.Min(minZ, p.z);
                    maxZ = Mathf.Max(maxZ, p.z);
                }
                if (p.y > high - 0.1f)
                {
                    highSum += p;
                    highCount++;
                }
            }
            lower = lowCount > 0 ? lowSum / lowCount : Vector3.zero;
            upper = highCount > 0 ? highSum / highCount : Vector3.zero;
            // With no snap points, width comes out hugely negative and both rows are zero.
            width = maxZ - minZ;
        }

        /// <summary>The average of the lowest (or highest) row of snap points.</summary>
        private static Vector3 Mid(List<Vector3> snaps, bool lowest)
        {
            // Unlike Edges, this works on the unturned snap points; an empty list returns zero.
            float level = lowest ? float.MaxValue : float.MinValue;
            foreach (Vector3 snap in snaps)
                level = lowest ? Mathf.Min(level, snap.y) : Mathf.Max(level, snap.y);
            Vector3 sum = Vector3.zero;
            int count = 0;
            foreach (Vector3 snap in snaps)
            {
                if (Mathf.Abs(snap.y - level) < 0.1f)
                {
                    sum += snap;
                    count++;
                }
            }
            return count > 0 ? sum / count : Vector3.zero;
        }
    }
}
