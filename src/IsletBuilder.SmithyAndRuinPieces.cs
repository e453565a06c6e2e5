/*
 * Builds the set pieces of the islands out of the game's own piece prefabs: the smithy with its
 * forge, extensions, lanterns, steps and shelter, the relic shelf with its plaques, and the ruined
 * house, well, campfire, graveyard and goblin camp. Piece names are resolved by PieceNamed, which
 * tries the prefab name first and then scans the network scene's prefabs for a matching display
 * token. Sizes are rarely assumed: after a piece is spawned its measured bounds set the smithy
 * floor level, rescale stone blocks and steps to a wanted size, and place extensions and plaques.
 * The built and missing counters and the shared parent transform are touched as pieces are made.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace IslandsOfValheim
{
    /// <summary>
    /// Piece builders for the created islands. Props are placed from the ground height
    /// and their bounds, and the relics carry the same ValhallaWork plaques the Home reads.
    /// </summary>
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// The smithy: a stone floor around the hearth, the forge with its extensions,
        /// hooded lanterns under the eaves, steps down on every side and the shelter over it.
        /// </summary>
        private static void SmithyBuild()
        {
            // Smithy holds the ground spot as x and z in a Vector2. hearth keeps height 0 because
            // only its x and z are read below; the working height comes from floorTop.
            Vector3 hearth = new Vector3(Smithy.x, 0f, Smithy.y);
            // float.MinValue marks "no floor tile placed". Otherwise floorTop becomes the highest
            // tile top, so on uneven ground the floor level follows its highest tile.
            float floorTop = float.MinValue;
            string stone = PieceNamed("$piece_stonefloor2x2", "stone_floor_2x2");
            if (stone != null)
            {
                // Steps of 2 from -4 to 4 on both axes give a 5 by 5 grid of 25 tiles. The bound
                // 4.01 rather than 4 keeps the last column even if the float sum drifts slightly
                // above 4.
                for (float dx = -4f; dx <= 4.01f; dx += 2f)
                    for (float dz = -4f; dz <= 4.01f; dz += 2f)
                    {
                        GameObject tile = SkyProp(stone, hearth + new Vector3(dx, 0f, dz), Vector3.zero, false, null);
                        if (tile != null) floorTop = Mathf.Max(floorTop, SkyBounds(tile).max.y);
                    }
            }
            // Reached when the stone piece could not be resolved or no tile spawned; the bare
            // ground height at the smithy spot then serves as the floor.
            if (floorTop == float.MinValue) floorTop = G(Smithy.x, Smithy.y);
            Vector3 bench = new Vector3(hearth.x, floorTop, hearth.z);

            GameObject forge = null;
            // The callback turns on the station's fire object and hides its in-use object and area
            // marker, each step only when the station and that object exist.
            string forgeName = PieceNamed("$piece_forge", "forge");
            if (forgeName != null)
                forge = SkyProp(forgeName, bench + new Vector3(-3f, 0f, 2.2f), new Vector3(0f, 90f, 0f), false, delegate (GameObject go) {
                    CraftingStation station = go.GetComponent<CraftingStation>();
                    if (station != null && station.m_haveFireObject != null) station.m_haveFireObject.SetActive(true);
                    if (station != null && station.m_inUseObject != null) station.m_inUseObject.SetActive(false);
                    if (station != null && station.m_areaMarker != null) station.m_areaMarker.SetActive(false);
                });
            // The extension first goes to the SmithBellows offset; it is moved only when both it
            // and the forge exist.
            GameObject extension = Ext("$piece_forge_ext1", "forge_ext1", bench, SmithBellows, 90f);
            if (forge != null && extension != null)
            {
                Bounds main = SkyBounds(forge), extensionBounds = SkyBounds(extension);
                // Slides the extension to sit just behind the forge so their bounds never overlap:
                // same x as the forge centre, and its near face 0.05 past the forge's far z face.
                // If the forge's max.z is 3.0 and the extension's half-depth is 0.5, its centre goes
                // to z 3.55.
                Put(extension, new Vector3(main.center.x, floorTop, main.max.z + extensionBounds.extents.z + 0.05f), false);
            }
            // The remaining extensions sit at fixed offsets from the bench with their own yaw. A
            // piece that cannot be resolved makes Ext return null, so it is simply left out.
            Ext("$piece_forge_ext5", "forge_ext5", bench, new Vector2(-1.6f, -3.6f), 0f);
            Ext("$piece_forge_ext2", "forge_ext2", bench, new Vector2(-3.2f, -3f), 0f);
            Ext("$piece_forge_ext4", "forge_ext4", bench, SmithAnvil, 90f);
            Ext("$piece_forge_ext3", "forge_ext3", bench, new Vector2(3f, -3f), 0f);

            string hood = PieceNamed("$piece_hoodedlantern", "piece_hoodedlantern");
            // Eaves height is the floor top plus the post height, so the lanterns follow the floor
            // level found above.
            float eaves = floorTop + SmithyPosts;
            if (hood != null)
            {
                // The two side lanterns hang at the posts, Thin below the eaves, and face inward:
                // the one on the -x side looks along +x and the other along -x. The front and back
                // pair sit 4 out, 0.52 down, and likewise face the hearth.
                Hang(hood, new Vector3(hearth.x - SmithyPostX, eaves - Thin, hearth.z), Vector3.right);
                Hang(hood, new Vector3(hearth.x + SmithyPostX, eaves - Thin, hearth.z), Vector3.left);
                Hang(hood, new Vector3(hearth.x, eaves - 0.52f, hearth.z - 4f), Vector3.forward);
                Hang(hood, new Vector3(hearth.x, eaves - 0.52f, hearth.z + 4f), Vector3.back);
            }
            // Half-size 5 is the outer edge of the tile grid, whose centres reach ±4 with a
            // spacing of 2. A side gets steps only where the ground there lies far enough below
            // the floor.
            if (stone != null)
                foreach (Vector2 way in new[] { Vector2.right, Vector2.left, Vector2.up, Vector2.down })
                    StoneSteps(stone, Smithy, way, 5f, floorTop, 2.4f);
            Shelter(Smithy, floorTop, SmithyPostX, new[] { -4f, 4f }, 3, SmithyPosts);
            // The relic shelf is built only with the stone piece, since every pedestal and block
            // there uses it.
            if (stone != null) SmithWorks(stone);
        }

        /// <summary>
        /// The relic shelf north of the smithy: two stone pedestals carrying the hammer,
        /// the spear and the spinning gold ring, each with its plaque, and a block at
        /// the boar's spot.
        /// </summary>
        private static void SmithWorks(string stone)
        {
            // Two long pedestals, 3.4 wide, 0.4 high and 1.6 deep, stand 3.5 to either side, 6.2
            // north of the smithy; a foot of 0 stands them on the ground.
            foreach (float side in new[] { -1f, 1f })
                StoneBlock(stone, new Vector2(Smithy.x + side * 3.5f, Smithy.y + 6.2f), 3.4f, 0.4f, 1.6f, 0f);
            // The shelf top is the west pedestal's ground height plus its 0.4 height. The three
            // relic blocks at x offsets -4.6, -3.5 and -2.4 all lie within that pedestal's span of
            // -5.2 to -1.8.
            float shelf = G(Smithy.x - 3.5f, Smithy.y + 6.2f) + 0.4f;

            // A 0.6 cube on the shelf; StoneBlock returns shelf plus 0.6, which becomes the
            // hammer's height.
            float hammerTop = StoneBlock(stone, new Vector2(Smithy.x - 4.6f, Smithy.y + 6.2f), 0.6f, 0.6f, 0.6f, shelf);
            Vector3 hammerAt = new Vector3(Smithy.x - 4.6f, hammerTop, Smithy.y + 6.2f);
            GameObject hammer = SkyItem("SledgeIron", hammerAt, Vector3.back, Vector3.up, false, true);
            if (hammer != null)
            {
                Grow(hammer, 0.6f, hammerAt);
                Plaque(hammer, "iov_mjolnir");
            }

            float spearTop = StoneBlock(stone, new Vector2(Smithy.x - 3.5f, Smithy.y + 6.2f), 0.6f, 0.6f, 0.6f, shelf);
            // The spear is lowered 0.15 into its block.
            Vector3 spearAt = new Vector3(Smithy.x - 3.5f, spearTop - 0.15f, Smithy.y + 6.2f);
            // SpearWolfFang is used when that prefab exists, otherwise SpearElderbark.
            string spearName = PrefabManager.Instance.GetPrefab("SpearWolfFang") != null ? "SpearWolfFang" : "SpearElderbark";
            GameObject spear = SkyItem(spearName, spearAt, Vector3.back, Vector3.up, false, false);
            if (spear != null)
            {
                Grow(spear, 0.85f, spearAt);
                Plaque(spear, "iov_gungnir");
            }

            float ringTop = StoneBlock(stone, new Vector2(Smithy.x - 2.4f, Smithy.y + 6.2f), 0.6f, 0.6f, 0.6f, shelf);
            // The ring's centre is 0.42 above its block. With a ring radius of 0.2 and a tube
            // radius of 0.045 the ring reaches 0.245 from its centre, leaving about 0.175 of
            // clearance when it stands upright.
            GameObject ring = GoldRing(new Vector3(Smithy.x - 2.4f, ringTop + 0.42f, Smithy.y + 6.2f));
            // GoldRing returns null without a coin renderer, so the plaque is added only when the
            // ring exists.
            if (ring != null) Plaque(ring, "iov_draupnir");

            // The boar's spot gets only a block, 1.7 by 0.3 by 0.9, standing on the east
            // pedestal's top as computed from the ground at that pedestal's centre.
            StoneBlock(stone, new Vector2(Smithy.x + GullinburstiAt.x, Smithy.y + GullinburstiAt.y), 1.7f, 0.3f, 0.9f, G(Smithy.x + 3.5f, Smithy.y + 6.2f) + 0.4f);
        }

        /// <summary>
        /// A stone piece stretched to a block of the given size standing on <paramref name="foot"/>
        /// (the ground when zero); returns the block's top.
        /// </summary>
        private static float StoneBlock(string stone, Vector2 c, float sx, float sy, float sz, float foot)
        {
            // A foot of exactly 0 means "stand on the ground", so a block cannot be asked to stand
            // at height 0 itself.
            float bottom = foot != 0f ? foot : G(c.x, c.y);
            // The block is sunk 0.3 below its bottom, and the same 0.3 is added to its scaled
            // height below, so its height covers sy plus the buried part.
            Vector3 at = new Vector3(c.x, bottom - 0.3f, c.y);
            GameObject block = SkyProp(stone, at, Vector3.zero, false, null);
            // When the piece fails to spawn, the intended top is still returned, so blocks or
            // items placed on it keep their planned heights.
            if (block == null) return bottom + sy;
            Bounds measured = SkyBounds(block);
            // Each scale is wanted size over measured size, with measured sizes floored at 0.1
            // (0.05 vertically) to avoid dividing by zero. For example, sy 0.6 with a measured
            // height of 0.5 gives a y scale of 0.9 / 0.5 = 1.8.
            block.transform.localScale = new Vector3(
                sx / Mathf.Max(0.1f, measured.size.x),
                (sy + 0.3f) / Mathf.Max(0.05f, measured.size.y),
                sz / Mathf.Max(0.1f, measured.size.z));
            Put(block, at, false);
            return bottom + sy;
        }

        /// <summary>A spinning ring in the coins' material with a small warm light.</summary>
        private static GameObject GoldRing(Vector3 at)
        {
            // The ring borrows the material of the coin prefab's first mesh renderer, inactive
            // ones included. Without it nothing is built and null is returned.
            GameObject coins = PrefabManager.Instance.GetPrefab("Coins");
            Renderer coinRenderer = coins != null ? coins.GetComponentInChildren<MeshRenderer>(true) : null;
            if (coinRenderer == null) return null;

            GameObject ring = new GameObject("IoV_Draupnir");
            // Parented without keeping world position, so at is read in the parent's space.
            ring.transform.SetParent(parent, false);
            ring.transform.localPosition = at;
            // Ring radius 0.2, tube radius 0.045, 40 segments around and 14 across the tube.
            ring.AddComponent<MeshFilter>().sharedMesh = Torus(0.2f, 0.045f, 40, 14);
            MeshRenderer ringRenderer = ring.AddComponent<MeshRenderer>();
            ringRenderer.sharedMaterial = coinRenderer.sharedMaterial;
            ring.AddComponent<Spin>().degrees = 25f;

            GameObject glow = new GameObject("IoV_DraupnirGlow");
            glow.transform.SetParent(ring.transform, false);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.8f, 0.4f);
            light.range = 2.2f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;
            // The counter goes up once for the ring, not for its light child.
            built++;
            return ring;
        }

        /// <summary>A torus in the XY plane, <paramref name="around"/> by <paramref name="across"/> segments.</summary>
        private static Mesh Torus(float big, float small, int around, int across)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();

            // Both loops run to their count inclusive, so the last ring and the last side repeat
            // the first at angle 2π. The seam then has its own vertices with u or v equal to 1.
            // With 40 by 14 this gives 41 × 15 = 615 vertices.
            for (int ring = 0; ring <= around; ring++)
            {
                float ringAngle = ring * Mathf.PI * 2f / around;
                float cosRing = Mathf.Cos(ringAngle), sinRing = Mathf.Sin(ringAngle);
                Vector3 centre = new Vector3(cosRing, sinRing, 0f) * big;
                for (int side = 0; side <= across; side++)
                {
                    float sideAngle = side * Mathf.PI * 2f / across;
                    // The unit normal points from the ring's centre circle out through the tube,
                    // so the vertex is that centre plus the normal times the tube radius.
                    Vector3 normal = new Vector3(cosRing * Mathf.Cos(sideAngle), sinRing * Mathf.Cos(sideAngle), Mathf.Sin(sideAngle));
                    vertices.Add(centre + normal * small);
                    normals.Add(normal);
                    uvs.Add(new Vector2((float)ring / around, (float)side / across));
                }
            }

            // Each ring has across + 1 vertices, so adding the stride moves to the same side on
            // the next ring.
            int stride = across + 1;
            for (int ring = 0; ring < around; ring++)
                for (int side = 0; side < across; side++)
                {
                    int here = ring * stride + side;
                    int next = here + stride;
                    // Each quad between two rings and two sides becomes two triangles. 40 by 14
                    // quads give 1120 triangles.
                    triangles.AddRange(new[] { here, next, here + 1, here + 1, next, next + 1 });
                }

            Mesh mesh = new Mesh { name = "IoV_Ring" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            // Normals were set exactly from the torus shape, so only the bounds are recalculated.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>An interactable box over a relic that shows its ValhallaWork text.</summary>
        private static void Plaque(GameObject work, string token)
        {
            // The box sits at the relic's bounds centre and covers its size, but is at least 0.35
            // on each axis, so a thin relic still gets a box that can be hit.
            Bounds bounds = SkyBounds(work);
            GameObject plaque = new GameObject("IoV_Plaque");
            // The plaque is put on the game's "piece" layer; ValhallaWork reads the token to
            // choose its text.
            plaque.layer = LayerMask.NameToLayer("piece");
            plaque.transform.SetParent(parent, false);
            plaque.transform.localPosition = bounds.center;
            BoxCollider box = plaque.AddComponent<BoxCollider>();
            box.size = Vector3.Max(bounds.size, Vector3.one * 0.35f);
            plaque.AddComponent<ValhallaWork>().token = token;
        }

        /// <summary>A lantern turned so that its light points along <paramref name="look"/>.</summary>
        private static void Hang(string name, Vector3 at, Vector3 look)
        {
            // The lantern's light is found inside the prefab, and its forward direction is
            // expressed in the prefab's own space, so the yaw is independent of where the prefab
            // itself stands.
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            Light light = prefab != null ? prefab.GetComponentInChildren<Light>(true) : null;
            Vector3 facing = light != null ? prefab.transform.InverseTransformDirection(light.transform.forward) : Vector3.zero;
            // Only the horizontal part matters for a yaw. If that part is 0.2 long or less
            // (squared 0.04), for example a light pointing straight down, the yaw stays 0.
            facing.y = 0f;
            float yaw = facing.sqrMagnitude > 0.04f ? YawFor(facing.normalized, look) : 0f;
            SkyProp(name, at, new Vector3(0f, yaw, 0f), true, null);
        }

        /// <summary>Stone steps from a platform's edge down to the ground along <paramref name="way"/>.</summary>
        private static void StoneSteps(string stone, Vector2 c, Vector2 way, float half, float top, float width)
        {
            Vector2 edge = c + way * half;
            // Ground is sampled one unit beyond the platform's edge, where the lowest step ends.
            float ground = G(edge.x + way.x, edge.y + way.y);
            float drop = top - ground;
            // A drop under 0.15 gets no steps.
            if (drop < 0.15f) return;
            // Steps rise about 0.25 each, with at least 2. For a drop of 1.0, count is 4 and the
            // rises are 1 × step / 5: 0.2, 0.4, 0.6 and 0.8, so the top step stays 0.2 below the
            // platform.
            int count = Mathf.Max(2, Mathf.CeilToInt(drop / 0.25f));
            // Decides which axis gets the 0.45 tread depth and which gets the step's width.
            bool alongX = Mathf.Abs(way.x) > 0.5f;
            for (int step = 1; step <= count; step++)
            {
                float rise = drop * step / (count + 1f);
                // Steps are 0.45 deep, and the highest step lies closest to the edge. With count
                // 4, step 1 stands 1.575 out and step 4 stands 0.225 out.
                Vector2 spot = edge + way * (0.45f * (count - step) + 0.225f);
                // Every step starts from the single ground height sampled above, sunk 0.3 like a
                // StoneBlock.
                Vector3 at = new Vector3(spot.x, ground - 0.3f, spot.y);
                GameObject block = SkyProp(stone, at, Vector3.zero, false, null);
                // The first block that fails to spawn ends the whole flight.
                if (block == null) return;
                Bounds measured = SkyBounds(block);
                block.transform.localScale = new Vector3(
                    (alongX ? 0.45f : width) / Mathf.Max(0.1f, measured.size.x),
                    (rise + 0.3f) / Mathf.Max(0.05f, measured.size.y),
                    (alongX ? width : 0.45f) / Mathf.Max(0.1f, measured.size.z));
                Put(block, at, false);
            }
        }

        /// <summary>A station extension at an offset from the smithy floor.</summary>
        private static GameObject Ext(string token, string name, Vector3 f, Vector2 at, float yaw)
        {
            string piece = PieceNamed(token, name);
            if (piece == null) return null;
            // The offset's y is applied to z; the height is the floor's.
            return SkyProp(piece, f + new Vector3(at.x, 0f, at.y), new Vector3(0f, yaw, 0f), false, null);
        }

        /// <summary>The prefab name of a piece, by its name or else by its display token.</summary>
        private static string PieceNamed(string token, string name)
        {
            // The prefab name is tried first. Otherwise the first scene prefab whose Piece display
            // name equals the token wins. Null results when neither matches or no scene exists.
            if (PrefabManager.Instance.GetPrefab(name) != null) return name;
            if (ZNetScene.instance != null)
            {
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                {
                    Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
                    if (piece != null && piece.m_name == token)
                    {
                        Plugin.Debug("Valhalla: " + token + " is " + prefab.name);
                        return prefab.name;
                    }
                }
            }
            Plugin.Debug("Valhalla: no " + name + " (" + token + ")");
            return null;
        }

        /// <summary>The run and slope of a roof piece, read from its snap points.</summary>
        private static bool Slope(string name, out float run, out float slope)
        {
            // Defaults of run 2 and slope 0.5 stay when the snap points are too few or give no
            // usable difference. False is returned only when the prefab is missing.
            run = 2f;
            slope = 0.5f;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return false;
            List<Vector3> snaps = SnapPoints(prefab);
            if (snaps.Count < 4) return true;
            Vector3 low = Mid(snaps, true);
            Vector3 high = Mid(snaps, false);
            // Run is the horizontal distance between the two points Mid returns, and rise their
            // height difference. For points (0,0,0) and (0,1,2), run is 2 and slope 0.5.
            float across = new Vector2(high.x - low.x, high.z - low.z).magnitude;
            float rise = high.y - low.y;
            // Small differences would give a meaningless run or a steep slope, so the defaults are
            // kept unless the run exceeds 0.2 and the rise exceeds 0.1.
            if (across > 0.2f && rise > 0.1f)
            {
                run = across;
                slope = rise / across;
            }
            return true;
        }

        /// <summary>A piece stretched along its longest axis from <paramref name="a"/> to <paramref name="b"/>.</summary>
        private static GameObject Stick(string name, Vector3 a, Vector3 b, float thick)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                // Counted as missing only when the prefab is missing; a too-short span returns
                // null without counting.
                missing++;
                Plugin.Debug("Valhalla: no " + name);
                return null;
            }
            Bounds own = OwnBounds(prefab);
            // The longest axis of the prefab's own bounds is the one stretched; on ties x wins,
            // then y.
            int axis = own.size.x >= own.size.y && own.size.x >= own.size.z ? 0 : own.size.y >= own.size.z ? 1 : 2;
            Vector3 along = Vector3.zero;
            along[axis] = 1f;
            Vector3 span = b - a;
            float length = span.magnitude;
            if (length < 0.05f) return null;

            // The other two axes share one factor, thick over the larger of their sizes, so the
            // cross-section keeps its proportions and its widest side becomes thick. Own size
            // (0.2, 0.2, 2) with a length of 3 and thick 0.2 gives scale (1, 1, 1.5).
            float girth = 0f;
            for (int k = 0; k < 3; k++)
                if (k != axis) girth = Mathf.Max(girth, own.size[k]);
            Vector3 scale = Vector3.one;
            for (int k = 0; k < 3; k++)
                scale[k] = k == axis ? length / Mathf.Max(0.05f, own.size[k]) : thick / Mathf.Max(0.02f, girth);

            Quaternion turn = Quaternion.FromToRotation(along, span / length);
            GameObject stick = SkyPivot(name, Vector3.zero, turn, null);
            if (stick == null) return null;
            stick.transform.localScale = scale;
            // The rotated, scaled bounds centre is subtracted so that the centre, not the pivot,
            // lands midway between a and b.
            stick.transform.localPosition = (a + b) * 0.5f - turn * Vector3.Scale(own.center, scale);
            return stick;
        }

        /// <summary>A broken-down wooden house, raised on poles when <paramref name="stilts"/>.</summary>
        private static void RuinedHouse(bool stilts)
        {
            float floor = stilts ? PlateauHeight + 1f : PlateauHeight + 0.1f;
            // A 3 by 4 grid of floor pieces with two opposite corners left out gives 10 pieces.
            for (int x = -2; x <= 2; x += 2)
                for (int z = -3; z <= 3; z += 2)
                {
                    if (x == 2 && z == 3) continue;
                    if (x == -2 && z == -3) continue;
                    At("wood_floor", new Vector3(x, floor, z), Vector3.zero, true);
                }
            if (stilts)
            {
                // Six poles at x ±3 and z -4, 0 and 4. Each foot goes 0.5 below the lowest nearby
                // ground, or to floor minus 2 if that is lower.
                for (int x = -3; x <= 3; x += 6)
                    for (int z = -4; z <= 4; z += 4)
                    {
                        float foot = GroundMin(x, z, 0.2f) - 0.5f;
                        At("wood_pole2", new Vector3(x, Mathf.Min(foot, floor - 2f), z), Vector3.zero, false);
                    }
            }
            float sill = floor - 0.05f;
            float lintel = sill + 2f;
            // The lintel height is the lowest top of the three north wall planks, falling back to
            // sill plus 2. The half wall and beam above the doorway then sit on the shortest
            // plank.
            for (int x = -2; x <= 2; x += 2)
                lintel = Mathf.Min(lintel, Top(At(Planks, new Vector3(x, sill, 4f), Vector3.zero, false), sill + 2f));
            At("wood_wall_half", new Vector3(-2f, lintel, 4f), Vector3.zero, false);
            At(Planks, new Vector3(-3f, sill, 3f), new Vector3(0f, 90f, 0f), false);
            At(Planks, new Vector3(-3f, sill, -1f), new Vector3(0f, 90f, 0f), false);
            At(Planks, new Vector3(-3f, sill, -3f), new Vector3(0f, 90f, 0f), false);
            At(Planks, new Vector3(3f, sill, 1f), new Vector3(0f, 90f, 0f), false);
            At("wood_wall_half", new Vector3(3f, sill, -3f), new Vector3(0f, 90f, 0f), false);
            At(Planks, new Vector3(-2f, sill, -4f), Vector3.zero, false);
            At("wood_wall_half", new Vector3(2f, sill, -4f), Vector3.zero, false);
            At("wood_beam", new Vector3(0f, lintel, 3.6f), Vector3.zero, false);
            At("wood_beam", new Vector3(0.8f, floor, 0.6f), new Vector3(0f, 35f, 0f), false);
            At("wood_beam", new Vector3(-1.2f, floor, -1.4f), new Vector3(0f, 100f, 0f), false);
            // Boards and beams outside the house, one plank tipped by 84 degrees about z, lie near
            // the plateau surface as fallen debris.
            At(Planks, new Vector3(5.2f, PlateauHeight - 0.1f, 2.6f), new Vector3(0f, 80f, 84f), false);
            At("wood_beam", new Vector3(-4.6f, PlateauHeight - 0.05f, -2f), new Vector3(0f, 25f, 0f), false);
            // The barrel is placed only in the ground-level house.
            if (!stilts)
                Prop(new[] { "barrell_static", "barrell" }, new Vector2(-1.8f, 2.6f), 30f, 0.05f);
            Prop(new[] { "wood_stack" }, new Vector2(4.4f, -1.2f), 90f, 0.05f);
        }

        /// <summary>A stone well with two poles and a crossbeam, and a barrel beside it.</summary>
        private static void Well()
        {
            float ground = PlateauHeight - 0.05f;
            // Four stone walls, 0.75 from the centre with the east and west ones turned 90
            // degrees, close the square well shaft.
            At("stone_wall_1x1", new Vector3(0f, ground, 0.75f), Vector3.zero, false);
            At("stone_wall_1x1", new Vector3(0f, ground, -0.75f), Vector3.zero, false);
            At("stone_wall_1x1", new Vector3(0.75f, ground, 0f), new Vector3(0f, 90f, 0f), false);
            At("stone_wall_1x1", new Vector3(-0.75f, ground, 0f), new Vector3(0f, 90f, 0f), false);
            float west = Top(At("wood_pole2", new Vector3(-1.4f, ground, 0f), Vector3.zero, false), ground + 2f);
            float east = Top(At("wood_pole2", new Vector3(1.4f, ground, 0f), Vector3.zero, false), ground + 2f);
            // The crossbeam goes 0.2 below the lower of the two pole tops, with ground plus 2 used
            // for any pole that is missing.
            Across("wood_beam", new Vector3(0f, Mathf.Min(west, east) - 0.2f, 0f));
            Prop(new[] { "barrell_static", "barrell" }, new Vector2(1.6f, -1.4f), 0f, 0.05f);
        }

        /// <summary>A fire pit with log seats, a barrel and a wood stack.</summary>
        private static void Campfire()
        {
            Prop(new[] { "fire_pit" }, Vector2.zero, 0f, 0.05f);
            // Three beams as log seats around the pit, each turned differently.
            At("wood_beam", new Vector3(0f, PlateauHeight - 0.05f, 1.8f), new Vector3(0f, 90f, 0f), false);
            At("wood_beam", new Vector3(1.8f, PlateauHeight - 0.05f, -0.4f), new Vector3(0f, 10f, 0f), false);
            At("wood_beam", new Vector3(-1.7f, PlateauHeight - 0.05f, -0.6f), new Vector3(0f, 160f, 0f), false);
            Prop(new[] { "barrell_static", "barrell" }, new Vector2(-2.4f, 1.6f), 40f, 0.05f);
            Prop(new[] { "wood_stack" }, new Vector2(2.4f, 1.8f), 30f, 0.05f);
        }

        /// <summary>Two rows of grave markers, a laid-out skeleton and a fence on three sides.</summary>
        private static void Graveyard()
        {
            // Six markers in 2 rows of 3: x at -1.6, 0 and 1.6, z at -0.9 and 1.1. Marker01 goes
            // where row plus column is even and marker02 elsewhere, with marker01 listed second.
            // The yaw per column is -6, 3 and 12 degrees.
            for (int row = 0; row < 2; row++)
                for (int col = 0; col < 3; col++)
                    Prop(new[] { (col + row) % 2 == 0 ? "marker01" : "marker02", "marker01" },
                        new Vector2(-1.6f + col * 1.6f, -0.9f + row * 2f), col * 9f - 6f, 0.15f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(2.6f, -2.2f), 120f, 0.05f);
            float ground = PlateauHeight - 0.05f;
            // Fences on the north, west and east sides only; the east one is tilted 6 degrees
            // about z.
            At("wood_fence", new Vector3(0f, ground, 2.6f), Vector3.zero, false);
            At("wood_fence", new Vector3(-3.2f, ground, 0.2f), new Vector3(0f, 90f, 0f), false);
            At("wood_fence", new Vector3(3.2f, ground, 0.8f), new Vector3(0f, 90f, 6f), false);
        }

        /// <summary>
        /// A goblin camp: a palisade ring with a south gate between totems and banners,
        /// three huts, straw and trash piles, the spawners and the tier's chest.
        /// </summary>
        private static void FulingStronghold()
        {
            float ground = PlateauHeight - 0.05f;
            // Posts are 12 degrees apart on radius 13. The gap rule removes 264° and 276°, which
            // with the three skipped posts leaves 25 posts.
            for (int post = 0; post < 30; post++)
            {
                float angle = post * 12f;
                // Leaves a gap within 10 degrees of 270° for the gate, and skips posts 5,
                // 16 and 27 (60°, 192° and 324°).
                if (Mathf.Abs(Mathf.DeltaAngle(angle, 270f)) < 10f || post % 11 == 5) continue;
                Vector2 spot = Polar(angle, 13f);
                // Each post uses the ground height at its own spot, 0.2 lower, and is turned by
                // -(angle + 90) to follow the ring.
                At("goblin_fence", new Vector3(spot.x, Height(spot.x, spot.y) - 0.2f, spot.y), new Vector3(0f, -(angle + 90f), 0f), false);
            }
            // The totems stand at 258° and 282°, the angles of the two posts beside the gate gap,
            // 0.6 farther out.
            Vector2 leftTotem = Polar(258f, 13.6f);
            Vector2 rightTotem = Polar(282f, 13.6f);
            At("goblin_totempole", new Vector3(leftTotem.x, ground, leftTotem.y), new Vector3(0f, 180f, 0f), false);
            At("goblin_totempole", new Vector3(rightTotem.x, ground, rightTotem.y), new Vector3(0f, 180f, 0f), false);
            Vector2 gate = Polar(270f, 11.5f);
            // The banners flank the gate spot, 2.4 to either side in x, inside the ring at radius
            // 11.5.
            At("goblin_banner", new Vector3(gate.x - 2.4f, ground, gate.y), new Vector3(0f, 180f, 0f), false);
            At("goblin_banner", new Vector3(gate.x + 2.4f, ground, gate.y), new Vector3(0f, 180f, 0f), false);

            // The huts go at 40°, 150° and 210° on radius 8.5, clear of the gate at 270°.
            Village(40f, 8.5f, FulingHut);
            Village(150f, 8.5f, FulingHut);
            Village(210f, 8.5f, FulingHut);

            Prop(new[] { "fire_pit" }, Vector2.zero, 0f, 0.05f);
            At("goblin_totempole", new Vector3(0f, ground, 2.6f), Vector3.zero, false);
            Prop(new[] { "goblin_strawpile" }, new Vector2(-6f, -3f), 30f, 0.1f);
            Prop(new[] { "goblin_strawpile" }, new Vector2(5.5f, -4f), 200f, 0.1f);
            Prop(new[] { "goblin_trashpile" }, new Vector2(-9f, 4.5f), 60f, 0.1f);
            Prop(new[] { "goblin_trashpile" }, new Vector2(9.5f, -1f), 140f, 0.1f);

            float spawnHeight = PlateauHeight + 0.2f;
            // Five spawners are placed by networked names from IsletTier, and the chest comes from
            // the current tier.
            PlaceNetworked(IsletTier.SpawnerName("Goblin"), new Vector3(3f, spawnHeight, -2f), 0f);
            PlaceNetworked(IsletTier.SpawnerName("Goblin"), new Vector3(-3f, spawnHeight, -1f), 0f);
            PlaceNetworked(IsletTier.SpawnerName("GoblinArcher"), new Vector3(0f, spawnHeight, -8f), 0f);
            PlaceNetworked(IsletTier.SpawnerName("GoblinShaman"), new Vector3(-1.5f, spawnHeight, 3.5f), 0f);
            PlaceNetworked(IsletTier.SpawnerName("Goblin"), new Vector3(6f, spawnHeight, 6f), 0f);
            PlaceNetworked(tier.ChestName, new Vector3(1.4f, PlateauHeight, 4f), 180f);
        }

        /// <summary>A goblin hut: wood walls, poles, a pitched roof and a straw pile inside.</summary>
        private static void FulingHut()
        {
            float ground = PlateauHeight - 0.05f;
            // The eaves height is the lower top of the two front walls, with ground plus 2 used
            // for any wall that is missing, so the roof rests on the shorter wall.
            float eaves = Mathf.Min(
                Top(At("goblin_woodwall_2m", new Vector3(-1f, ground, 1f), Vector3.zero, false), ground + 2f),
                Top(At("goblin_woodwall_2m", new Vector3(1f, ground, 1f), Vector3.zero, false), ground + 2f));
            At("goblin_woodwall_2m_ribs", new Vector3(-2f, ground, 0f), new Vector3(0f, 90f, 0f), false);
            At("goblin_woodwall_2m", new Vector3(2f, ground, 0f), new Vector3(0f, 90f, 0f), false);
            At("goblin_pole", new Vector3(-2f, ground, 1f), Vector3.zero, false);
            At("goblin_pole", new Vector3(2f, ground, 1f), Vector3.zero, false);
            // Two 45-degree roof pieces, 0.5 to either side of the middle and turned 180 degrees
            // apart, meet to form the pitch.
            At("goblin_roof_45d", new Vector3(0f, eaves, 0.5f), Vector3.zero, false);
            At("goblin_roof_45d", new Vector3(0f, eaves, -0.5f), new Vector3(0f, 180f, 0f), false);
            Prop(new[] { "goblin_strawpile" }, new Vector2(0f, 0.2f), 0f, 0.1f);
        }
    }
}
