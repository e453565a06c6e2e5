/*
 * Builds the floating sky island and the hall on top of it. BuildFloatingRock makes a single
 * two-part mesh: a meadow disc, whose height comes from RockMeadow and whose colour comes from
 * GoldenAt, and a tapering underside. It gives the mesh a collider and two materials, one per
 * submesh. UnderRocks hangs rock copies beneath it. PaintAt feeds ValhallaPaint, which fills the
 * mask texture for the meadow material. The mesh's 213.2 m UV span and the texture's span must
 * stay equal for painted paths to line up. BuildValhallaLayout then places the hall and other
 * sites in a fixed order; the height helpers here (SkyGround, ValhallaPads, LookoutZ) let those
 * sites sit on the same surface as the mesh.
 */
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim {
    internal static partial class IsletBuilder {
        private static void BuildFloatingRock(Transform sky) {
            // Each ring repeats its first vertex at the end, so the seam has separate UVs for
            // angle 0 and 2π.
            int ringVerts = RockSegments + 1;
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Color32> colours = new List<Color32>();
            List<int> topTriangles = new List<int>();
            List<int> sideTriangles = new List<int>();
            Color32 grass = Heightmap.GetBiomeColor(Heightmap.Biome.Meadows);
            Color32 golden = Heightmap.GetBiomeColor(Heightmap.Biome.Plains);
            // Must equal the span passed to ValhallaPaint. A coordinate of ±106.6 m maps to UV 0
            // or 1, and the clamped texture repeats its border pixels beyond that.
            float uvSpan = 213.2f;
            for (int ring = 0; ring <= TopRings; ring++) {
                // Ring 0 has radius 0, so its vertices all sit at the centre and form a fan with
                // ring 1.
                float along = ring / (float)TopRings;
                for (int seg = 0; seg < ringVerts; seg++) {
                    float angle = seg * Mathf.PI * 2f / RockSegments;
                    float radius = along * RockEdge(angle);
                    float x = Mathf.Cos(angle) * radius;
                    float z = Mathf.Sin(angle) * radius;
                    // The lip is 0 up to 90% of the radius and rises smoothly to 1 at the edge.
                    // For example, along 0.95 gives t 0.5, lip 0.5, and the surface drops 0.8 m.
                    // This rounds the rim down by 1.6 m. SkyGround repeats the same formula.
                    float lip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((along - 0.9f) / 0.1f));
                    vertices.Add(new Vector3(x, RockMeadow(x, z) - lip * 1.6f, z));
                    uvs.Add(new Vector2(x / uvSpan + 0.5f, z / uvSpan + 0.5f));
                    colours.Add(MeadowColour(x, z, grass, golden));
                }
            }
            // Side vertices start here. The side loop begins at ring 1 because the outer top ring
            // is reused as the first side row.
            int topCount = vertices.Count;
            for (int ring = 1; ring <= SideRings; ring++) {
                float depth = ring / (float)SideRings;
                for (int seg = 0; seg < ringVerts; seg++) {
                    float angle = seg * Mathf.PI * 2f / RockSegments;
                    float cos = Mathf.Cos(angle);
                    float sin = Mathf.Sin(angle);
                    float edge = RockEdge(angle);
                    float taper = Mathf.Pow(1f - depth, 0.75f);
                    float wobble = 1f + 0.16f * Noise(cos * 2.2f + depth * 3f + 51f, sin * 2.2f + depth * 3f + 51f) * Mathf.Clamp01(depth * 4f) + 0.07f * Noise(cos * 7f + depth * 9f + 71f, sin * 7f + depth * 9f + 71f);
                    // The last side ring collapses to radius 0, closing the bottom to a point. The
                    // taper exponent 0.75 keeps the upper sides full and narrows them faster near
                    // the tip.
                    float radius = ring == SideRings ? 0f : edge * 0.92f * taper * wobble;
                    // This is the same height as the outermost top ring (lip 1), so the first side
                    // band starts exactly at the meadow rim.
                    float rim = RockMeadow(cos * edge, sin * edge) - 1.6f;
                    // Depth grows slightly faster than linearly toward RockDepth. The noise term
                    // is scaled by depth, so it is zero at the rim and strongest at the tip.
                    float y = rim - 2f - Mathf.Pow(depth, 1.25f) * RockDepth + 6f * Noise(cos * 3f + depth * 5f + 91f, sin * 3f + depth * 5f + 91f) * depth;
                    vertices.Add(new Vector3(cos * radius, y, sin * radius));
                    // U is arc length (angle × radius) and V is height, both over 24 m, so the
                    // rock texture tiles at roughly even density around the sides.
                    uvs.Add(new Vector2(angle * edge / 24f, y / 24f));
                    colours.Add(new Color32(255, 255, 255, 255));
                }
            }
            // Each quad between two rings becomes two triangles, row+seg, row+seg+1, next+seg and
            // row+seg+1, next+seg+1, next+seg. Both loops use this winding, which decides which
            // way the recalculated normals face.
            for (int ring = 0; ring < TopRings; ring++) {
                int row = ring * ringVerts;
                int next = (ring + 1) * ringVerts;
                for (int seg = 0; seg < RockSegments; seg++) {
                    topTriangles.Add(row + seg);
                    topTriangles.Add(row + seg + 1);
                    topTriangles.Add(next + seg);
                    topTriangles.Add(row + seg + 1);
                    topTriangles.Add(next + seg + 1);
                    topTriangles.Add(next + seg);
                }
            }
            for (int ring = 0; ring < SideRings; ring++) {
                // The first side band joins the last top ring (index TopRings × ringVerts) to the
                // first side ring. Later bands join consecutive side rings.
                int upper = ring == 0 ? TopRings * ringVerts : topCount + (ring - 1) * ringVerts;
                int lower = topCount + ring * ringVerts;
                for (int seg = 0; seg < RockSegments; seg++) {
                    sideTriangles.Add(upper + seg);
                    sideTriangles.Add(upper + seg + 1);
                    sideTriangles.Add(lower + seg);
                    sideTriangles.Add(upper + seg + 1);
                    sideTriangles.Add(lower + seg + 1);
                    sideTriangles.Add(lower + seg);
                }
            }
            Mesh mesh = new Mesh();
            mesh.name = SkyGroundName;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colours);
            // Submesh 0 is the meadow and submesh 1 the underside. The material array below must
            // keep this order.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(topTriangles, 0);
            mesh.SetTriangles(sideTriangles, 1);
            // The outer top ring is shared by both submeshes, so its normals average the meadow
            // and the cliff.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            GameObject ground = new GameObject(SkyGroundName);
            ground.layer = LayerMask.NameToLayer("static_solid");
            // worldPositionStays is false, so the vertex coordinates are local to the sky
            // transform.
            ground.transform.SetParent(sky, false);
            ground.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = ground.AddComponent<MeshRenderer>();
            ground.AddComponent<MeshCollider>().sharedMesh = mesh;
            renderer.sharedMaterials = new Material[] { MeadowMaterial(), UndersideMaterial() };
            Plugin.Debug($"Valhalla: the rock has {vertices.Count} points; materials {renderer.sharedMaterials[0].name}, {renderer.sharedMaterials[1].name}");
        }

        private static void UnderRocks() {
            int placed = 0;
            // Each row holds count, radius as a fraction of RockEdge, base scale, and extra drop
            // below the rim surface, in that order.
            float[][] rings = new float[][] {
                new float[] { 46f, 0.95f, 10.5f, -1.1f },
                new float[] { 22f, 0.75f, 22f, 12f },
                new float[] { 12f, 0.5f, 32f, 30f },
                new float[] { 5f, 0.2f, 42f, 58f }
            };
            for (int ring = 0; ring < rings.Length; ring++) {
                int count = (int)rings[ring][0];
                for (int k = 0; k < count; k++) {
                    // Odd rows shift by half a slot so they interleave with the row above. For
                    // example, row 1 with 22 rocks puts k 0 at 8.18° plus up to about 9° of noise.
                    float degrees = (k + 0.5f * (ring % 2)) * 360f / count + 9f * Noise(k * 1.3f + ring * 7f, ring * 2.1f + 3f);
                    float angle = degrees * Mathf.Deg2Rad;
                    float radius = RockEdge(angle) * rings[ring][1] * (1f + 0.06f * Noise(k * 2.7f + 1f, ring * 3.3f + 2f));
                    float scale = rings[ring][2] * (1f + 0.25f * Noise(k * 1.9f + ring * 5f + 4f, 0.5f + ring));
                    float ground = RockMeadow(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius) - 1.6f;
                    // The 2 m extra sinks every rock below the rim height used for the side mesh.
                    // Row 0's negative drop of −1.1 raises those rocks 1.1 m, for a net 0.9 m
                    // below the rim.
                    float top = ground - rings[ring][3] - 2f;
                    string name = UnderRockNames[(k + ring) % UnderRockNames.Length];
                    // A pitch of about 180° turns each copy upside down. Yaw mixes angle and index
                    // so neighbouring copies face different ways.
                    Vector3 euler = new Vector3(180f + 12f * Noise(k * 3.1f, ring + 9f), degrees * 2.3f + k * 47f, 8f * Noise(ring + 4f, k * 2.3f));
                    GameObject rock = Copy(new string[] { name }, euler, scale, true);
                    // Prefabs that could not be copied are skipped and not counted in placed.
                    if (rock == null) {
                        continue;
                    }
                    Bounds bounds = LocalBounds(rock);
                    // top is measured in the rock mesh's frame, which has no SkyHeight in it, so
                    // the bounds are lowered by SkyHeight before Move uses them.
                    bounds.center -= new Vector3(0f, SkyHeight, 0f);
                    Move(rock, bounds, new Vector3(Mathf.Cos(angle) * radius, top, Mathf.Sin(angle) * radius), true);
                    placed++;
                }
            }
            Plugin.Debug($"Valhalla: {placed} rocks under the rock");
        }

        /// <summary>
        /// Copies the terrain material from the zone prefab's Heightmap. Without one, it returns
        /// the rock material, and both submeshes then share it.
        /// </summary>
        private static Material MeadowMaterial() {
            Heightmap template = ZoneSystem.instance != null && ZoneSystem.instance.m_zonePrefab != null
                ? ZoneSystem.instance.m_zonePrefab.GetComponentInChildren<Heightmap>(true)
                : null;
            if (template == null || template.m_material == null) {
                return UndersideMaterial();
            }
            Material material = new Material(template.m_material);
            material.name = "IoV_ValhallaMeadow";
            // 213.2 and 512 must match uvSpan in BuildFloatingRock, or the paint mask would be
            // misplaced on the meadow.
            material.SetTexture("_ClearedMaskTex", ValhallaPaint(213.2f, 512));
            material.SetFloat("_LodHideDistance", 10000f);
            return material;
        }

        private static Color32 MeadowColour(float x, float z, Color32 grass, Color32 golden) {
            // At most 85% of the way to the Plains colour, so the grass tint never disappears
            // fully.
            return Color32.Lerp(grass, golden, GoldenAt(x, z) * 0.85f);
        }

        private static Texture2D ValhallaPaint(float span, int size) {
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            texture.name = "IoV_ValhallaPaint";
            texture.wrapMode = TextureWrapMode.Clamp;
            Color[] pixels = new Color[size * size];
            for (int row = 0; row < size; row++) {
                for (int col = 0; col < size; col++) {
                    // Sampling at pixel centres gives texel 0 of 512 the coordinate (0.5/512 −
                    // 0.5) × 213.2 ≈ −106.4 m.
                    float x = ((col + 0.5f) / size - 0.5f) * span;
                    float z = ((row + 0.5f) / size - 0.5f) * span;
                    Vector2 paint = PaintAt(x, z);
                    // Red carries wear and blue carries paving. Green is left at 0.
                    pixels[row * size + col] = new Color(paint.x, 0f, paint.y, 1f);
                }
            }
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// Returns (worn, paved), each from 0 to 1. Shapes are signed distances (negative inside)
        /// passed through Soft: 1 inside, fading to 0 one metre outside. Overlaps take the maximum.
        /// </summary>
        internal static Vector2 PaintAt(float x, float z) {
            // The memorial path is sampled once into 41 points, at t = 0, 1/40, …, 1, and cached
            // for every later call.
            if (memorialPoints == null) {
                memorialPoints = new List<Vector2>();
                for (int i = 0; i <= 40; i++) {
                    memorialPoints.Add(MemorialAt(i / 40f));
                }
            }
            // Three paved boxes. The first is a 2.6 m half-width walk from ValhallaArrival.z − 1
            // to z 5. The second is a plaza around the arrival point. The third is the hall floor,
            // 10 × 20 half extents centred at z 22, which covers z 2 to 42.
            float paved = Mathf.Max(Soft(Box(x, z, 0f, (ValhallaArrival.z + 4f) * 0.5f, 2.6f, (4f - ValhallaArrival.z) * 0.5f + 1f)),
                Mathf.Max(Soft(Box(x, z, 0f, ValhallaArrival.z, 5.5f, 4.5f)), Soft(Box(x, z, 0f, 22f, 10f, 20f))));
            paved = Mathf.Max(paved, Soft(new Vector2(x, z - LookoutZ).magnitude - 6.5f));
            paved = Mathf.Max(paved, Soft(new Vector2(x - RingMasterAt.x, z - RingMasterAt.y).magnitude - 2.4f));
            float pathFrom = 40f;
            float pathTo = LookoutZ - 6.5f;
            // This strip links the hall's back (z 40) to the lookout circle. For example, LookoutZ
            // 60 gives z 40 to 53.5. When the lookout is within 6.5 m of z 40, no strip is drawn.
            if (pathTo > pathFrom) {
                paved = Mathf.Max(paved, Soft(Box(x, z, 0f, (pathFrom + pathTo) * 0.5f, 1.6f, (pathTo - pathFrom) * 0.5f)));
            }
            // Worn areas are weighted below 1, so they never reach full strength.
            float worn = Soft(new Vector2(x - DuelRing.x, z - DuelRing.y).magnitude - 9.5f) * 0.9f;
            worn = Mathf.Max(worn, Soft(new Vector2(x - Feast.x, z - Feast.y).magnitude - 9f) * 0.7f);
            Vector2 edge = HafdisEdge;
            worn = Mathf.Max(worn, Soft(new Vector2(x - edge.x, z - edge.y).magnitude - 3.5f) * 0.8f);
            float nearest = float.MaxValue;
            foreach (Vector2 point in memorialPoints) {
                nearest = Mathf.Min(nearest, (new Vector2(x, z) - point).sqrMagnitude);
            }
            // nearest is a squared distance, so it is square-rooted once here rather than once per
            // point. Wear reaches full strength within 1.4 m of the path.
            worn = Mathf.Max(worn, Soft(Mathf.Sqrt(nearest) - 1.4f) * 0.75f);
            return new Vector2(worn, paved);
        }

        internal static Vector2 HafdisEdge {
            get {
                // 120 degrees. The point sits 5 m inside the rock edge in that direction.
                float angle = 2.0943952f;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                return direction * (RockEdge(angle) - 5f);
            }
        }

        /// <summary>
        /// Uses the same radius fraction and lip as the top mesh vertices, so it matches the mesh
        /// at each vertex and approximates it between them. Max(1, …) keeps the divisor from being
        /// zero.
        /// </summary>
        internal static float SkyGround(float x, float z) {
            float distance = Mathf.Sqrt(x * x + z * z);
            float along = distance / Mathf.Max(1f, RockEdge(Mathf.Atan2(z, x)));
            float lip = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((along - 0.9f) / 0.1f));
            return RockMeadow(x, z) - lip * 1.6f;
        }

        internal static float GoldenAt(float x, float z) {
            // Two octaves of Perlin noise weighted 0.7 and 0.3, so the sum stays within 0 to 1.
            float noise = Mathf.PerlinNoise(x * 0.025f + 71f, z * 0.025f + 13f) * 0.7f + Mathf.PerlinNoise(x * 0.08f + 5f, z * 0.08f + 91f) * 0.3f;
            // SmoothStep clamps its input, so noise below 0.45 gives 0, noise above 0.70 gives 1,
            // and values between blend smoothly.
            return Mathf.SmoothStep(0f, 1f, (noise - 0.45f) / 0.25f);
        }

        private static float Soft(float distance) {
            return 1f - Mathf.SmoothStep(0f, 1f, distance);
        }

        /// <summary>
        /// Returns the larger of the two axis overshoots. This is negative inside the box and about
        /// the distance to the nearest side outside it, not the true corner distance.
        /// </summary>
        private static float Box(float x, float z, float cx, float cz, float hx, float hz) {
            float dx = Mathf.Abs(x - cx) - hx;
            float dz = Mathf.Abs(z - cz) - hz;
            return Mathf.Max(dx, dz);
        }

        private static Material UndersideMaterial() {
            // Returns the material of the first of these rock prefabs that has one. The prefab's
            // own shared material is returned without copying it. If none is found, a new material
            // using the Standard shader is built.
            foreach (string name in new string[] { "rock1_mountain", "rock4_coast", "Rock_7", "rock3_mountain", "Rock_3" }) {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                MeshRenderer renderer = prefab != null ? prefab.GetComponentInChildren<MeshRenderer>(true) : null;
                if (renderer != null && renderer.sharedMaterial != null) {
                    return renderer.sharedMaterial;
                }
            }
            return new Material(Shader.Find("Standard"));
        }

        internal static float LookoutZ {
            get {
                // Lookout centre on +z. It is capped at 60 and kept 14 m inside the edge. For
                // example, an edge at 70 gives 56.
                return Mathf.Min(60f, RockEdge(Mathf.PI * 0.5f) - 14f);
            }
        }

        internal static float ValhallaGateZ {
            get {
                // A negative z beyond the arrival point. It lies 6 m further out, unless that
                // would come within 7 m of the edge. For example, arrival z −30 and edge 50 give
                // −min(36, 43) = −36.
                return -Mathf.Min(-ValhallaArrival.z + 6f, RockEdge(-Mathf.PI * 0.5f) - 7f);
            }
        }

        /// <summary>
        /// Gives how strongly each point should be flattened, from 0 to 1: 1 inside any site,
        /// fading to 0 six metres outside. The largest value over all sites wins.
        /// </summary>
        internal static float ValhallaPads(float x, float z) {
            float pad = 0f;
            pad = Mathf.Max(pad, RectPad(x, z, 0f, 22f, 11f, 21f));
            pad = Mathf.Max(pad, RectPad(x, z, 0f, (ValhallaArrival.z + 4f) * 0.5f - 2f, 5f, (4f - ValhallaArrival.z) * 0.5f + 5f));
            pad = Mathf.Max(pad, CirclePad(x, z, DuelRing, 13f));
            pad = Mathf.Max(pad, CirclePad(x, z, Feast, 11f));
            pad = Mathf.Max(pad, CirclePad(x, z, Yard, 12f));
            pad = Mathf.Max(pad, CirclePad(x, z, Kitchen, 7.5f));
            pad = Mathf.Max(pad, CirclePad(x, z, Smithy, 8.5f));
            pad = Mathf.Max(pad, CirclePad(x, z, GlasirAt, 4f));
            pad = Mathf.Max(pad, CirclePad(x, z, new Vector2(0f, LookoutZ), 12f));
            return pad;
        }

        private static float CirclePad(float x, float z, Vector2 centre, float radius) {
            float outside = Mathf.Max(0f, new Vector2(x - centre.x, z - centre.y).magnitude - radius);
            return 1f - Mathf.SmoothStep(0f, 1f, outside / 6f);
        }

        /// <summary>
        /// Unlike Box, this uses the Euclidean distance from the rectangle, so the fade is rounded
        /// at the corners.
        /// </summary>
        private static float RectPad(float x, float z, float cx, float cz, float hx, float hz) {
            float dx = Mathf.Max(0f, Mathf.Abs(x - cx) - hx);
            float dz = Mathf.Max(0f, Mathf.Abs(z - cz) - hz);
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.Sqrt(dx * dx + dz * dz) / 6f);
        }

        /// <summary>
        /// built and missing are shared counters that the steps add to. meals is reset so table and
        /// hearth numbering starts at 0 on each build.
        /// </summary>
        private static void BuildValhallaLayout() {
            int before = built;
            meals = 0;
            Hall();
            Way();
            Ring();
            Lookout();
            BrimFeast();
            ValhallaKitchen();
            SmithyBuild();
            EinherjarYard();
            MemorialPath();
            Meadow();
            Glasir();
            Plugin.Debug($"Valhalla: layout of {built - before} pieces, {missing} not found");
            LogCatalogue();
            LogChecks();
            // Must run last, so it reaches the particle systems from every step above.
            FiresPauseUnseen();
        }

        private static void FiresPauseUnseen() {
            int changed = 0;
            foreach (ParticleSystem system in parent.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = system.main;
                // main is a struct, but setting its properties changes the particle system itself.
                if (main.cullingMode != ParticleSystemCullingMode.PauseAndCatchup) {
                    main.cullingMode = ParticleSystemCullingMode.PauseAndCatchup;
                    changed++;
                }
            }
            Plugin.Debug($"Valhalla: {changed} particle systems rest while unseen");
        }

        private static float G(float x, float z) => SkyGround(x, z);

        /// <summary>
        /// sink lowers the object below the ground by that many metres. Only yaw is applied.
        /// </summary>
        private static GameObject SkyPlant(string name, float x, float z, float yaw, float sink) => SkyPivot(name, new Vector3(x, G(x, z) - sink, z), Quaternion.Euler(0f, yaw, 0f), null);

        /// <summary>
        /// Tests whether a point is more than margin metres inside the rock edge in its own
        /// direction.
        /// </summary>
        private static bool OnRock(float x, float z, float margin) => new Vector2(x, z).magnitude < RockEdge(Mathf.Atan2(z, x)) - margin;

        private static void Hall() {
            float floorTop = 0f;
            float front = 4f;
            float back = 40f;
            // A grid of 4 × 9 tiles, with x −6 to 6 and z 6 to 38, 4 m apart.
            for (float x = -6f; x < 8f; x += 4f) {
                for (float z = 6f; z < 40f; z += 4f) {
                    GameObject tile = SkyProp("blackmarble_floor_large", new Vector3(x, 0f, z), Vector3.zero, false, null);
                    if (tile == null) {
                        continue;
                    }
                    float thickness = SkyBounds(tile).size.y;
                    // Tiles thicker than FloorRise are moved down by their extra thickness, so the
                    // floor does not rise above FloorRise.
                    if (thickness > FloorRise) {
                        Put(tile, new Vector3(x, FloorRise - thickness, z), false);
                    }
                    Bounds bounds = SkyBounds(tile);
                    // floorTop, front and back track the actual tile bounds. They start at 0, 4
                    // and 40, so Steps and Stair use at least those values.
                    floorTop = Mathf.Max(floorTop, bounds.max.y);
                    front = Mathf.Min(front, bounds.min.z);
                    back = Mathf.Max(back, bounds.max.z);
                }
            }
            int shield = 0;
            int banner = 0;
            // 40.01 allows for float error so that z 40 is still included: 10 pillar rows per
            // side.
            for (float z = 4f; z <= 40.01f; z += 4f) {
                foreach (float side in new float[] { -1f, 1f }) {
                    GameObject pillar = Pillar(new Vector3(side * 8f, floorTop, z), 6f);
                    if (pillar == null) {
                        continue;
                    }
                    Bounds bounds = SkyBounds(pillar);
                    Vector3 at = new Vector3(side * 8.6f, floorTop + 2.2f, z);
                    // Multiplying the counter by 5 and adding 3 spreads neighbouring shields
                    // across the name list.
                    PutAgainst(SkyItem(ShieldNames[(shield++ * 5 + 3) % ShieldNames.Length], at, new Vector3(side, 0f, 0f), Vector3.up, false, false),
                        at, new Vector3(-side, 0f, 0f), side > 0f ? bounds.max.x : bounds.min.x);
                    float inner = side > 0f ? bounds.min.x : bounds.max.x;
                    // The z 4 row gives bay −1 and z 40 is excluded, so bays 0 to 7 run from z 8
                    // to 36. Trophy index k is bay × 2 plus 1 on the +x wall, which gives 0 to 15.
                    int bay = Mathf.RoundToInt((z - 8f) / 4f);
                    if (bay >= 0 && z < 39.5f) {
                        Trophy(bay * 2 + (side > 0f ? 1 : 0), inner, side, floorTop + 2.1f, z);
                    }
                    if (z > 4.5f && z < 39.5f) {
                        Banner(banner++, inner, side, floorTop + 6f - 0.35f, z);
                    }
                }
            }
            float beamY = floorTop + 6f;
            float roofBase = beamY + 0.3f;
            float roofHalf = 8.15f;
            for (float z = 6f; z < 40f; z += 4f) {
                foreach (float side in new float[] { -1f, 1f }) {
                    Vector3 at = new Vector3(side * 8f, beamY, z);
                    GameObject beam = SkyProp("darkwood_beam4x4", at, Vector3.zero, false, null);
                    AlongZ(beam, at);
                    // Only +x beams update the roof values, and the last one placed wins. The
                    // defaults 0.3 m and 8.15 m apply if no beam spawns.
                    if (beam != null && side >= 0f) {
                        Bounds bounds = SkyBounds(beam);
                        roofBase = bounds.max.y;
                        roofHalf = bounds.max.x;
                    }
                }
            }
            Roof(roofBase, roofHalf, 4f, 40f, DarkRoof, DarkCap, 0f);
            foreach (float side in new float[] { -1f, 1f }) {
                for (float z = 12f; z <= 30f; z += 6f) {
                    Vector3 at = new Vector3(side * 4.4f, floorTop, z);
                    GameObject table = SkyProp("piece_table_oak", at, Vector3.zero, false, null);
                    AlongZ(table, at);
                    foreach (float offset in new float[] { -1.4f, 1.4f }) {
                        // Benches sit 1.4 m to either side of each table and face it.
                        SkySeat("piece_bench01", new Vector3(side * 4.4f + offset, floorTop, z), new Vector3(-Mathf.Sign(offset), 0f, 0f));
                    }
                    Laid(table, meals++);
                }
            }
            foreach (float z in new float[] { 13f, 21f, 29f }) {
                Spit(SkyProp("hearth", new Vector3(0f, floorTop, z), new Vector3(0f, 90f, 0f), false, null), floorTop, meals++);
            }
            foreach (float x in new float[] { -8f, 8f }) {
                for (float z = 6f; z <= 34f; z += 8f) {
                    // Uses the ceiling brazier hung from the beam when that prefab exists.
                    // Otherwise a floor brazier stands 1 m inward from the wall line.
                    if (PrefabManager.Instance.GetPrefab("piece_brazierceiling01") != null) {
                        SkyProp("piece_brazierceiling01", new Vector3(x, beamY, z), Vector3.zero, true, null);
                    } else {
                        SkyProp("piece_brazierfloor01", new Vector3(x - Mathf.Sign(x), floorTop, z), Vector3.zero, false, null);
                    }
                }
            }
            Steps(floorTop, front);
            // Back stair at the far end, going +z with width 15, from ground 0 up to the floor.
            Stair(0f, 0f, floorTop, back, 1f, 15f);
            // Block returns the dais top, so the throne and lamps sit on it whatever height the
            // block really has.
            float dais = Block(new Vector3(0f, floorTop, 37.8f), 6f, 0.6f, 4f);
            SkySeat("piece_throne01", new Vector3(0f, dais, 37.8f), Vector3.back);
            foreach (float x in new float[] { -2.3f, 2.3f }) {
                Lamp("CastleKit_groundtorch", "piece_brazierfloor02", new Vector3(x, dais, 37.4f));
            }
            Mead(floorTop);
        }

        /// <summary>
        /// k indexes Trophies. Each entry lists candidate prefabs, and the first one with an
        /// "attach" child is used. If none has one, nothing is placed.
        /// </summary>
        private static void Trophy(int k, float inner, float side, float y, float z) {
            if (k >= Trophies.Length) {
                return;
            }
            Transform head = null;
            string headName = "";
            foreach (string name in Trophies[k]) {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                head = prefab != null ? prefab.transform.Find("attach") : null;
                headName = name;
                if (head != null) {
                    break;
                }
            }
            if (head == null) {
                Plugin.Debug("Valhalla: no trophy of " + string.Join(", ", Trophies[k]));
                return;
            }
            Transform attach = null;
            Vector3 at = new Vector3(inner - side * 0.06f, y, z);
            // The callback records the ItemStand's attach point, if the spawned object has one.
            GameObject stand = SkyProp("itemstand", at, Vector3.zero, false, go => {
                ItemStand itemStand = go.GetComponent<ItemStand>();
                if (itemStand != null) {
                    attach = itemStand.m_attachOther;
                }
            });
            if (stand == null) {
                return;
            }
            // If the stand is wider along x than along z, it is turned 90° so it runs along the
            // wall.
            if (SkyBounds(stand).size.z < SkyBounds(stand).size.x) {
                stand.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * stand.transform.localRotation;
            }
            Put(stand, at, false);
            // If the attach point lies on the wall side of the stand's centre, the stand is turned
            // 180° and placed again so it faces the hall. For example, on the +x wall (side 1) an
            // attach x greater than the centre gives a negative product.
            if (attach != null && (parent.InverseTransformPoint(attach.position).x - SkyBounds(stand).center.x) * -side < 0f) {
                stand.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * stand.transform.localRotation;
                Put(stand, at, false);
            }
            Transform holder = attach != null ? attach : stand.transform;
            GameObject trophy = Object.Instantiate(head.gameObject, holder, false);
            // The head's local offset from its own prefab is kept. Without an attach point, it
            // sits 0.15 m forward on the stand.
            trophy.transform.localPosition = attach != null ? head.localPosition : new Vector3(0f, 0f, 0.15f);
            trophy.transform.localRotation = head.localRotation;
            trophy.transform.localScale = head.localScale;
            Strip(trophy);
            trophy.name = TrophyMark + headName;
            // The copied head is counted in built here.
            built++;
        }

        private static void Banner(int i, float inner, float side, float top, float z) {
            // % binds before +, so names run 1 to 7. For example, i 0, 1, 2, 3 give 1, 4, 7, 3.
            string name = "piece_banner0" + (1 + i * 3 % 7);
            Vector3 at = new Vector3(inner - side * 0.08f, top, z);
            GameObject banner = SkyProp(name, at, Vector3.zero, true, null);
            if (banner == null) {
                return;
            }
            // A banner wider along x than z is turned to lie along the wall, then placed again.
            if (SkyBounds(banner).size.x > SkyBounds(banner).size.z) {
                banner.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * banner.transform.localRotation;
                Put(banner, at, true);
            }
            Bounds bounds = SkyBounds(banner);
            float edge = side > 0f ? bounds.max.x : bounds.min.x;
            // Slides the banner along x so its wall-side edge touches the inner face of the
            // pillar.
            banner.transform.localPosition += new Vector3(inner - edge, 0f, 0f);
        }

        private static void Mead(float floorTop) {
            foreach (float side in new float[] { -1f, 1f }) {
                // A fermenter near each front wall, turned to face the centre, with two barrels
                // beside it if any barrel prefab exists.
                string vat = First("fermenter");
                if (vat != null) {
                    SkyProp(vat, new Vector3(side * 6.9f, floorTop, 6f), new Vector3(0f, side > 0f ? -90f : 90f, 0f), false, null);
                }
                string barrel = First("barrell", "piece_barrel", "piece_chest_barrel");
                if (barrel != null) {
                    SkyProp(barrel, new Vector3(side * 6.9f, floorTop, 4.55f), new Vector3(0f, side * 20f, 0f), false, null);
                    SkyProp(barrel, new Vector3(side * 5.95f, floorTop, 4.6f), new Vector3(0f, side * 75f, 0f), false, null);
                }
            }
        }

        /// <summary>
        /// Returns the first name that has a prefab. If none do, it logs the whole list and returns
        /// null, and callers skip the piece.
        /// </summary>
        private static string First(params string[] names) {
            foreach (string name in names) {
                if (PrefabManager.Instance.GetPrefab(name) != null) {
                    return name;
                }
            }
            Plugin.Debug("Valhalla: none of " + string.Join(", ", names));
            return null;
        }

        private static void Steps(float top, float front) {
            Stair(0f, 0f, top, front, -1f, 7f);
        }

        private static void Stair(float x, float from, float to, float edge, float way, float width) {
            float rise = to - from;
            if (rise < 0.15f) {
                return;
            }
            // At least 2 steps, each at most about 0.25 m high. Rises under 0.15 m get no steps at
            // all.
            int count = Mathf.Max(2, Mathf.CeilToInt(rise / 0.25f));
            for (int step = 1; step <= count; step++) {
                // Dividing by count + 1 leaves the highest step one increment below to. For
                // example, rise 0.6 gives count 3 and heights 0.15, 0.30 and 0.45.
                float height = rise * step / (count + 1f);
                // Step 1, the lowest, lies furthest from edge. Steps are 0.45 m deep and touch
                // each other, and the last one's centre is 0.225 m from edge. way gives the
                // direction away from edge.
                float z = edge + way * (0.45f * (count - step) + 0.225f);
                Block(new Vector3(x, from, z), width, height, 0.45f);
            }
            Plugin.Debug($"Valhalla: {count} steps from {from.ToString("F2")} up to {to.ToString("F2")} m at z {edge.ToString("F2")}");
        }

        /// <summary>
        /// Stretches one marble block to the given size, standing on at.y, and returns its actual
        /// top. If the prefab is missing, it returns the intended top.
        /// </summary>
        private static float Block(Vector3 at, float width, float height, float depth) {
            GameObject block = SkyProp("blackmarble_2x2x1", at, Vector3.zero, false, null);
            if (block == null) {
                return at.y + height;
            }
            Bounds bounds = SkyBounds(block);
            // The minimum sizes keep a flat or zero-size bound from causing a division by zero.
            block.transform.localScale = new Vector3(width / Mathf.Max(0.1f, bounds.size.x), height / Mathf.Max(0.05f, bounds.size.y), depth / Mathf.Max(0.1f, bounds.size.z));
            Put(block, at, false);
            return SkyBounds(block).max.y;
        }
    }
}
