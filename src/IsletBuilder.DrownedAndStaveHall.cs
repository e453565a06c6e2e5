/*
 * Places the drowned figures around Ægir's hall, plans the loop walked by the one looking, and
 * builds the stave hall. AddDrowned appends each figure to four index-aligned lists and, for most
 * kinds, reserves a circle in taken. DrownedBy, DrownedNear, HallGuards and SeaDrownedHere all
 * place figures through it. SeaDrownedHere copies the lists into a SeaDrowned component and calls
 * SearchRoute, which marks blocked one-metre cells and links the wreck stops with RouteLeg: a
 * straight line where clear, else grid A* tightened by line-of-sight. StaveHall lays the floor,
 * then walls, posts, roofs, gables, dragons and lights, stacking walls with AshWall, which also
 * records the back wall's face for WallFace.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // a rounded blob of six rings by nine segments, coloured from the palette's third to fourth swatch and swaying with the given weight and phase
        private static void Float(List<Vector3> v, List<Vector2> uv, List<Vector2> sway, List<int> t, Vector3 at, float r, float w, float phase)
        {
            // Index of this blob's first vertex in the shared list, so the triangle indices below
            // point at the vertices added here rather than at earlier meshes.
            int first = v.Count;
            for (int ring = 0; ring <= 5; ring++)
            {
                // Polar angle runs from 0 at the top pole to PI at the bottom pole in five steps,
                // so ring 0 and ring 5 each collapse to a single point repeated nine times.
                float polar = Mathf.PI * ring / 5f;
                float up = Mathf.Cos(polar);
                float round = Mathf.Sin(polar);
                for (int seg = 0; seg <= 8; seg++)
                {
                    float around = Mathf.PI * 2f * seg / 8f;
                    // The vertical axis is squashed to 0.85 of the radius, so the blob is slightly
                    // flatter than a sphere; seg 8 repeats seg 0's position to close the seam.
                    v.Add(at + new Vector3(Mathf.Cos(around) * round, up * 0.85f, Mathf.Sin(around) * round) * r);
                    // up runs from 1 at the top to -1 at the bottom, mapped to 0..1, so the top
                    // takes swatch 4, the equator 3.5 and the bottom 3.
                    uv.Add(Pal(Mathf.Lerp(3f, 4f, up * 0.5f + 0.5f)));
                    sway.Add(new Vector2(w, phase));
                }
            }
            for (int ring = 0; ring < 5; ring++)
            {
                for (int seg = 0; seg < 8; seg++)
                {
                    // Each ring holds nine vertices, so the vertex directly below is nine further
                    // on; for ring 2, seg 3 this gives here = first + 21 and below = first + 30.
                    // Each quad becomes two triangles.
                    int here = first + ring * 9 + seg;
                    int below = here + 8 + 1;
                    t.Add(here);
                    t.Add(below);
                    t.Add(here + 1);
                    t.Add(here + 1);
                    t.Add(below);
                    t.Add(below + 1);
                }
            }
        }

        /// <summary>
        /// Turns a direction in the XZ plane into a yaw in degrees, with +z as 0 and +x as 90; for
        /// example (1, 0, 0) gives 90 and (0, 0, -1) gives 180.
        /// </summary>
        private static float Yaw(Vector3 dir)
        {
            return Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Packs position, yaw and kind into one Vector4; the act, talk and beat lists must stay
        /// the same length as drowned, because SeaDrownedHere copies all four as parallel arrays.
        /// </summary>
        private static void AddDrowned(float x, float z, float yaw, int kind, string act = "", string talk = "", Vector3 beat = default(Vector3))
        {
            drowned.Add(new Vector4(x, z, yaw, kind));
            // A null act or talk is stored as an empty string, so later readers of these lists
            // never meet a null entry.
            drownedActs.Add(act ?? "");
            drownedTalk.Add(talk ?? "");
            drownedBeats.Add(beat);
            // Kinds 2 and 4 reserve no footprint. Every other kind reserves a 0.8 m circle (x, z,
            // radius) that SearchRoute later widens by 0.7 m when marking blocked cells.
            if (kind != 2 && kind != 4)
            {
                taken.Add(new Vector3(x, z, 0.8f));
            }
        }

        // body and wreck carry x and z in x and y, and a radius in z
        private static void DrownedBy(Vector3 body, Vector3 wreck)
        {
            // The wreck is kept in the ground plane as (x, 0, z); SearchRoute turns each recorded
            // wreck into a stop on the looking figure's loop.
            wrecksAt.Add(new Vector3(wreck.x, 0f, wreck.y));
            Vector2 away = new Vector2(body.x - wreck.x, body.y - wreck.y);
            // A body less than 0.1 m from its wreck has no usable direction, so Vector2.left is
            // used in its place.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector2.left;
            Vector2 side = new Vector2(-away.y, away.x);
            // Only the first wreck recorded gets the "bones" and "gold" talk lines; later calls
            // place the same poses without talk.
            bool first = wrecksAt.Count == 1;
            // The kneeler sits to the body's left of the away direction, its distance being the
            // body's radius plus 1.1, and faces the body. For a body at (10, 0) with radius 1 and
            // a wreck at (0, 0): away is (1, 0), side is (0, 1), the kneeler stands at (10, 2.1)
            // with yaw 180.
            float kneelX = body.x + side.x * (body.z + 1.1f);
            float kneelZ = body.y + side.y * (body.z + 1.1f);
            if (FromPath(kneelX, kneelZ) > 3f)
            {
                AddDrowned(kneelX, kneelZ, Yaw(new Vector3(body.x - kneelX, 0f, body.y - kneelZ)), 3, "kneel", first ? "bones" : "");
            }
            // The sitter goes to the other side, at radius plus 2, and 1.6 further from the wreck,
            // then faces the wreck; with the same numbers it lands at (11.6, -3). Each figure is
            // skipped when within 3 m of the path.
            float sitX = body.x - side.x * (body.z + 2f) + away.x * 1.6f;
            float sitZ = body.y - side.y * (body.z + 2f) + away.y * 1.6f;
            if (FromPath(sitX, sitZ) > 3f)
            {
                AddDrowned(sitX, sitZ, Yaw(new Vector3(wreck.x - sitX, 0f, wreck.y - sitZ)), 3, "sit", first ? "gold" : "");
            }
        }

        private static void DrownedNear(Bounds b, string act)
        {
            // The figure stands on the side of the box that faces the world origin; a box centred
            // on the origin falls back to the -z side.
            Vector2 dir = new Vector2(-b.center.x, -b.center.z);
            dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector2.down;
            // Distance along dir from the centre to the box's edge in XZ: whichever axis reaches
            // its extent first wins, and a near-zero component counts as never reaching.
            float reach = Mathf.Min(
                Mathf.Abs(dir.x) > 0.01f ? b.extents.x / Mathf.Abs(dir.x) : float.MaxValue,
                Mathf.Abs(dir.y) > 0.01f ? b.extents.z / Mathf.Abs(dir.y) : float.MaxValue);
            // The figure is set 0.8 m past that edge. For a centre at (10, 0) with x extent 2, dir
            // is (-1, 0), reach is 2, and the figure lands at (7.2, 0).
            float x = b.center.x + dir.x * (reach + 0.8f);
            float z = b.center.z + dir.y * (reach + 0.8f);
            if (FromPath(x, z) < 3f || InRing(x, z))
            {
                return;
            }
            // The figure faces back toward the box. The sit act gets "wait" as talk and despair
            // gets "island"; any other act gets none.
            AddDrowned(x, z, Yaw(new Vector3(-dir.x, 0f, -dir.y)), 5, act, act == "sit" ? "wait" : act == "despair" ? "island" : "");
        }

        private static void HallGuards()
        {
            foreach (float side in new[] { -1f, 1f })
            {
                // Kind 7 carries a beat: x mirrors the figure's own x, y is 46.5, and z is 0 on
                // the left and 0.5 on the right.
                AddDrowned(side * BeatX, 24f, 0f, 7, "", "", new Vector3(side * BeatX, 46.5f, side < 0f ? 0f : 0.5f));
                AddDrowned(side * 2.75f, 24.6f, 180f, 6);
                float gate = -13f;
                // The last z sits 2.2 past the gate line at -13, giving -10.8; the other three are
                // 9 m apart.
                foreach (float z in new[] { -35.5f, -26.5f, -17.5f, gate + 2.2f })
                {
                    if (InRing(side * 2.9f, z))
                    {
                        continue;
                    }
                    // A guard is placed only when its spot lies outside the ring and more than
                    // 14.5 m from RingAt; left guards face +x and right guards face -x, both
                    // toward the centre line.
                    if (new Vector2(side * 2.9f - RingAt.x, z - RingAt.y).magnitude > 14.5f)
                    {
                        AddDrowned(side * 2.9f, z, side < 0f ? 90f : -90f, 6);
                    }
                }
            }
        }

        private static void SeaDrownedHere()
        {
            // Three kind-2 figures share RingAt's spot and differ only in yaw (0, 120, 240); being
            // kind 2, they reserve no footprint.
            for (int i = 0; i < 3; i++)
            {
                AddDrowned(RingAt.x, RingAt.y, i * 120f, 2);
            }
            // DaughterAt holds a yaw in degrees, turned into a direction with (sin, cos) so it
            // matches Yaw; the figure stands 7.7 m out from RingAt along it and faces outward.
            foreach (int child in new[] { 8, 2 })
            {
                float angle = DaughterAt[child] * Mathf.Deg2Rad;
                Vector2 dir = new Vector2(Mathf.Sin(angle), Mathf.Cos(angle));
                Vector2 at = RingAt + dir * 7.7f;
                AddDrowned(at.x, at.y, Yaw(new Vector3(dir.x, 0f, dir.y)), 3, child == 8 ? "kneel" : "bow", child == 8 ? "kolga" : "bloody");
            }
            // The kind-4 figure at the origin appears only when at least two wrecks exist, the
            // same count SearchRoute needs before it builds a loop.
            if (wrecksAt.Count >= 2)
            {
                AddDrowned(0f, 0f, 0f, 4);
            }
            // Every placement must happen before this point: the lists are copied with ToArray, so
            // figures added later never reach the component.
            GameObject host = new GameObject("IoV_SeaDrowned");
            host.transform.SetParent(parent, false);
            SeaDrowned sea = host.AddComponent<SeaDrowned>();
            sea.spots = drowned.ToArray();
            sea.acts = drownedActs.ToArray();
            sea.talks = drownedTalk.ToArray();
            sea.beats = drownedBeats.ToArray();
            // SearchRoute reads taken, so the footprints of the figures placed just above already
            // block cells on the route.
            sea.route = SearchRoute();
            Plugin.Debug("Ægir's hall: " + drowned.Count + " of the drowned; the one looking walks by " + sea.route.Length + " points");
        }

        // a loop from wreck to wreck over a grid of one-metre cells; a point with y 1 is a stop at a wreck
        private static Vector3[] SearchRoute()
        {
            List<Vector3> route = new List<Vector3>();
            // Fewer than two wrecks give no loop, and an empty route is returned.
            if (wrecksAt.Count < 2)
            {
                return route.ToArray();
            }
            // Cell (i, k) stands for world point (-62 + i, -62 + k); RouteCell performs the
            // reverse mapping.
            bool[,] blocked = new bool[RouteN, RouteN];
            List<Vector2> pillars = new List<Vector2>();
            // Pillar spots are rebuilt here from the same 9 m spacing and ±2.9 m offset, and spots
            // inside the ring are skipped, so the route keeps clear of them.
            for (float z = ExitAt.y + 8f; z < HallSite.y - 14f - 1f; z += 9f)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    if (!InRing(side * 2.9f, z))
                    {
                        pillars.Add(new Vector2(side * 2.9f, z));
                    }
                }
            }
            for (int i = 0; i < RouteN; i++)
            {
                for (int k = 0; k < RouteN; k++)
                {
                    float x = -62f + i;
                    float z = -62f + k;
                    // A cell is shut when it lies more than 59 m from the origin, within 1.5 m of
                    // the pad, within 1.4 m of a pillar, or within a taken circle's radius plus
                    // 0.7 m; each check runs only while the cell is still open.
                    bool shut = Mathf.Sqrt(x * x + z * z) > 59f || FromPad(x, z) < 1.5f;
                    for (int p = 0; p < pillars.Count && !shut; p++)
                    {
                        shut = (pillars[p] - new Vector2(x, z)).magnitude < 1.4f;
                    }
                    for (int p = 0; p < taken.Count && !shut; p++)
                    {
                        shut = new Vector2(x - taken[p].x, z - taken[p].y).magnitude < taken[p].z + 0.7f;
                    }
                    blocked[i, k] = shut;
                }
            }
            List<Vector2> stops = new List<Vector2>();
            foreach (Vector3 wreck in wrecksAt)
            {
                // Each stop lies 6 m from its wreck toward the origin, then moves to the nearest
                // open cell, so no leg starts or ends inside a blocked cell if it can be helped.
                Vector2 inward = new Vector2(-wreck.x, -wreck.z).normalized;
                stops.Add(Unblocked(new Vector2(wreck.x, wreck.z) + inward * 6f, blocked));
            }
            // Legs link each stop to the next, and the last stop links back to the first. A stop
            // is written with y = 1 and interior leg points with y = 0; a leg's final point is
            // left out because the next stop starts the following leg.
            for (int s = 0; s < stops.Count; s++)
            {
                List<Vector2> leg = RouteLeg(stops[s], stops[(s + 1) % stops.Count], blocked);
                route.Add(new Vector3(stops[s].x, 1f, stops[s].y));
                for (int p = 1; p < leg.Count - 1; p++)
                {
                    route.Add(new Vector3(leg[p].x, 0f, leg[p].y));
                }
            }
            return route.ToArray();
        }

        /// <summary>
        /// Rounds to the nearest cell: (-61.6, 0.4) maps to i = 0, k = 62. It returns false outside
        /// the grid, while i and k still hold the rounded values.
        /// </summary>
        private static bool RouteCell(Vector2 p, out int i, out int k)
        {
            i = Mathf.RoundToInt(p.x + 62f);
            k = Mathf.RoundToInt(p.y + 62f);
            return i >= 0 && k >= 0 && i < RouteN && k < RouteN;
        }

        private static bool RouteOpen(Vector2 p, bool[,] blocked)
        {
            int i, k;
            return RouteCell(p, out i, out k) && !blocked[i, k];
        }

        /// <summary>
        /// When p itself is blocked, circles of radius 1 to 11 m are probed, with 8 × radius evenly
        /// spaced points on each, starting from the +x direction. The first open probe wins, and p
        /// comes back unchanged if none is found.
        /// </summary>
        private static Vector2 Unblocked(Vector2 p, bool[,] blocked)
        {
            if (RouteOpen(p, blocked))
            {
                return p;
            }
            for (int ring = 1; ring < 12; ring++)
            {
                for (int step = 0; step < 8 * ring; step++)
                {
                    float angle = step * Mathf.PI * 2f / (8 * ring);
                    Vector2 probe = p + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * ring;
                    if (RouteOpen(probe, blocked))
                    {
                        return probe;
                    }
                }
            }
            return p;
        }

        /// <summary>
        /// Checks a segment by sampling a point every 0.3 m from a onward; any sample outside the
        /// grid or in a blocked cell fails the check.
        /// </summary>
        private static bool RouteClear(Vector2 a, Vector2 b, bool[,] blocked)
        {
            float length = (b - a).magnitude;
            for (float d = 0f; d <= length; d += 0.3f)
            {
                // The Max guards the division when a equals b, and then only a is tested.
                if (!RouteOpen(Vector2.Lerp(a, b, d / Mathf.Max(length, 0.01f)), blocked))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns a polyline from a to b: the two points alone when the line between them is
        /// clear, or when either end lies outside the grid or no path is found; otherwise a grid
        /// path with its corners cut.
        /// </summary>
        private static List<Vector2> RouteLeg(Vector2 a, Vector2 b, bool[,] blocked)
        {
            List<Vector2> straight = new List<Vector2> { a, b };
            if (RouteClear(a, b, blocked))
            {
                return straight;
            }
            int fromX, fromZ, toX, toZ;
            if (!RouteCell(a, out fromX, out fromZ) || !RouteCell(b, out toX, out toZ))
            {
                return straight;
            }
            float[,] cost = new float[RouteN, RouteN];
            int[,] cameFrom = new int[RouteN, RouteN];
            bool[,] closed = new bool[RouteN, RouteN];
            for (int i = 0; i < RouteN; i++)
            {
                for (int k = 0; k < RouteN; k++)
                {
                    cost[i, k] = float.MaxValue;
                    cameFrom[i, k] = -1;
                }
            }
            // Cells are encoded as x * RouteN + z. The open list is a plain list scanned in full
            // for the lowest cost plus straight-line distance to the goal, and a cell may appear
            // in it more than once.
            List<int> open = new List<int> { fromX * RouteN + fromZ };
            cost[fromX, fromZ] = 0f;
            bool found = false;
            while (open.Count > 0)
            {
                int best = 0;
                float bestScore = float.MaxValue;
                for (int n = 0; n < open.Count; n++)
                {
                    int nx = open[n] / RouteN;
                    int nz = open[n] % RouteN;
                    float score = cost[nx, nz] + new Vector2(nx - toX, nz - toZ).magnitude;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        best = n;
                    }
                }
                int cell = open[best];
                // The chosen entry is removed by moving the last entry into its slot, so the order
                // of the list is not kept.
                open[best] = open[open.Count - 1];
                open.RemoveAt(open.Count - 1);
                int cx = cell / RouteN;
                int cz = cell % RouteN;
                // A duplicate entry for a cell already expanded with a lower cost is dropped here.
                if (closed[cx, cz])
                {
                    continue;
                }
                closed[cx, cz] = true;
                if (cx == toX && cz == toZ)
                {
                    found = true;
                    break;
                }
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dz = -1; dz <= 1; dz++)
                    {
                        if (dx == 0 && dz == 0)
                        {
                            continue;
                        }
                        int nx = cx + dx;
                        int nz = cz + dz;
                        if (nx < 0 || nz < 0 || nx >= RouteN || nz >= RouteN || closed[nx, nz])
                        {
                            continue;
                        }
                        // The goal cell may be entered even when blocked, which matters because
                        // Unblocked can leave a stop on a shut cell.
                        if (blocked[nx, nz] && !(nx == toX && nz == toZ))
                        {
                            continue;
                        }
                        bool diagonal = dx != 0 && dz != 0;
                        // A diagonal step is refused when either cell beside it is blocked, so the
                        // path never cuts the corner of an obstacle.
                        if (diagonal && (blocked[cx + dx, cz] || blocked[cx, cz + dz]))
                        {
                            continue;
                        }
                        float stepCost = cost[cx, cz] + (diagonal ? 1.4142f : 1f);
                        if (stepCost >= cost[nx, nz])
                        {
                            continue;
                        }
                        cost[nx, nz] = stepCost;
                        cameFrom[nx, nz] = cell;
                        open.Add(nx * RouteN + nz);
                    }
                }
            }
            if (!found)
            {
                Plugin.Debug("Ægir's hall: no way round for the one looking, straight on");
                return straight;
            }
            // Walks cameFrom back from the goal, turning each index into world coordinates; the
            // start cell ends the walk, since its cameFrom is -1.
            List<Vector2> path = new List<Vector2>();
            int at = toX * RouteN + toZ;
            while (at >= 0)
            {
                path.Add(new Vector2(at / RouteN - 62f, at % RouteN - 62f));
                if (at == fromX * RouteN + fromZ)
                {
                    break;
                }
                at = cameFrom[at / RouteN, at % RouteN];
            }
            path.Reverse();
            // The end cells are swapped for the exact a and b, so the leg meets the stops
            // precisely and not at rounded cell centres.
            path[0] = a;
            path[path.Count - 1] = b;
            // String pulling: from each kept point, the farthest later point reachable in a clear
            // straight line is kept next. Neighbouring points are always accepted, so the loop
            // always advances.
            List<Vector2> pulled = new List<Vector2> { a };
            int from = 0;
            while (from < path.Count - 1)
            {
                int next = path.Count - 1;
                while (next > from + 1 && !RouteClear(path[from], path[next], blocked))
                {
                    next--;
                }
                pulled.Add(path[next]);
                from = next;
            }
            return pulled;
        }

        /// <summary>
        /// The z of the hall's back end wall; StaveHall builds the back wall, the roofs and the
        /// back lights against it.
        /// </summary>
        private static float StaveEnd
        {
            get { return 46.16f; }
        }

        private static void StaveHall()
        {
            // built counts placed pieces; the difference at the end gives the hall's piece count
            // for the log.
            int startCount = built;
            float top = 0f;
            for (int layer = 0; layer < 2; layer++)
            {
                // The second layer is sunk 0.15 below the first layer's highest top. If the first
                // layer tops out at 0.5, the second sits at 0.35, and top then becomes the floor
                // height.
                float y = layer != 0 ? top - 0.15f : top;
                for (int col = -2; col <= 2; col++)
                {
                    for (int row = 0; row < 5; row++)
                    {
                        // Five by five slabs 4.53 m apart span x from -9.06 to 9.06 and z from
                        // 26.27 to 44.39, each widened by 1.12 in x and z.
                        Vector3 at = new Vector3(col * 4.53f, y, 26.27f + row * 4.53f);
                        GameObject slab = SkyProp("Piece_grausten_floor_4x4", at, Vector3.zero, false, null);
                        if (slab == null)
                        {
                            continue;
                        }
                        slab.transform.localScale = Vector3.Scale(slab.transform.localScale, new Vector3(1.12f, 1f, 1.12f));
                        Put(slab, at, false);
                        Soaked(slab, Grey);
                        top = Mathf.Max(top, SkyBounds(slab).max.y);
                    }
                }
            }
            float floor = top;
            // floor is kept in LongFloor for other builders, and is the base height for every
            // wall, post, light and stair below.
            LongFloor = floor;

            for (int step = -1; step <= 1; step++)
            {
                Vector3 at = new Vector3(step * 2.4f, 0f, 22.85f);
                GameObject stair = SkyProp("piece_grausten_stonestair", at, new Vector3(0f, 180f, 0f), false, null);
                if (stair == null)
                {
                    continue;
                }
                Bounds raw = SkyBounds(stair);
                // Each stair is scaled to 2.592 m wide and exactly floor tall, so the top step
                // meets the slab surface whatever the prefab's own size.
                stair.transform.localScale = Vector3.Scale(stair.transform.localScale, new Vector3(2.5920002f / Mathf.Max(0.1f, raw.size.x), floor / Mathf.Max(0.1f, raw.size.y), 1f));
                Put(stair, at, false);
                Soaked(stair, Grey);
                if (step == 0)
                {
                    Plugin.Debug("Ægir's hall: the steps " + SkyBounds(stair).size.ToString("F2") + " at " + SkyBounds(stair).center.ToString("F1"));
                }
            }

            float end = StaveEnd;
            // backFace is reset before any wall is placed, so AshWall records only this hall's
            // back wall and WallFace reads its face.
            backFace = float.MaxValue;

            // the aisles' outer walls
            foreach (float side in new[] { -1f, 1f })
            {
                for (int bay = 0; bay < 9; bay++)
                {
                    for (int tier = 0; tier < 2; tier++)
                    {
                        AshWall("ashwood_wall_2x2", side * AisleOut, floor + tier * 2.04f, StaveFront + Bay * (bay + 0.5f), true, new Vector3(-side, 0f, 0f));
                    }
                }
            }

            // the nave's posts and the beams over the arcade
            foreach (float side in new[] { -1f, 1f })
            {
                for (int bay = 0; bay <= 9; bay++)
                {
                    float z = StaveFront + Bay * bay;
                    if (bay > 0 && bay < 9 && !Open(bay))
                    {
                        for (int tier = 0; tier < 2; tier++)
                        {
                            GameObject pole = SkyProp("ashwood_pole_2m", new Vector3(side * NaveHalf, floor + tier * 2.04f, z), Vector3.zero, false, null);
                            Soaked(pole, Ash);
                        }
                    }
                    if (bay == 9)
                    {
                        continue;
                    }
                    // Each beam is centred 1.12 m into its bay at the aisles' eave height. Its
                    // longer horizontal side is scaled to 2.3296 m before it is turned along z.
                    Vector3 beamAt = new Vector3(side * NaveHalf, floor + AisleHigh, z + 1.12f);
                    GameObject beam = SkyProp("ashwood_beam_2m", beamAt, Vector3.zero, true, null);
                    if (beam == null)
                    {
                        continue;
                    }
                    Bounds raw = SkyBounds(beam);
                    beam.transform.localScale = Vector3.Scale(beam.transform.localScale, new Vector3(2.3295999f / Mathf.Max(0.1f, Mathf.Max(raw.size.x, raw.size.z)), 1f, 1f));
                    AlongZ(beam, beamAt);
                    Put(beam, beamAt, true);
                    Soaked(beam, Ash);
                }
            }

            // the nave's upper walls above the aisles
            float naveTop = floor + AisleHigh;
            foreach (float side in new[] { -1f, 1f })
            {
                for (int bay = 0; bay < 9; bay++)
                {
                    float z = StaveFront + Bay * (bay + 0.5f);
                    float y = floor + AisleHigh;
                    Vector3 inside = new Vector3(-side, 0f, 0f);
                    // Each call returns the top of the piece it placed, so the four pieces stack
                    // one above another; the highest top on either side becomes naveTop.
                    y = AshWall("ashwood_wall_2x2", side * NaveHalf, y, z, true, inside);
                    y = AshWall("ashwood_wall_2x2", side * NaveHalf, y, z, true, inside);
                    y = AshWall("ashwood_halfwall_1x2", side * NaveHalf, y, z, true, inside);
                    y = AshWall("ashwood_decowall_tree", side * NaveHalf, y, z, true, inside);
                    naveTop = Mathf.Max(naveTop, y);
                }
            }

            // the end walls, with the doorway left open at the front
            foreach (float endZ in new[] { StaveFront, end })
            {
                // The front end wall faces +z into the hall and the back faces -z; only the back
                // counts toward backFace in AshWall.
                bool front = endZ == StaveFront;
                Vector3 inward = new Vector3(0f, 0f, front ? 1f : -1f);
                if (front)
                {
                    HallDoors(floor, endZ, inward);
                }
                for (int col = -2; col <= 2; col++)
                {
                    float x = col * Bay;
                    float y = floor;
                    while (y < naveTop - 0.05f)
                    {
                        // At the front, the three middle columns stay empty below the aisles'
                        // eaves, leaving the doorway; each skipped slot still advances y by 2.04.
                        bool doorway = front && Mathf.Abs(col) <= 1 && y < floor + AisleHigh - 0.2f;
                        if (doorway)
                        {
                            y += 2.04f;
                            continue;
                        }
                        // When a full piece would come within 0.2 of naveTop, the last piece is
                        // resized to end 0.02 above naveTop. With naveTop at floor + 9 and y at
                        // floor + 8.16, tall is 0.86. A zero tall keeps the natural height.
                        float tall = y + 2.04f > naveTop - 0.2f ? naveTop + 0.02f - y : 0f;
                        y = AshWall("ashwood_wall_2x2", x, y, endZ, false, inward, tall);
                    }
                }
                foreach (float side in new[] { -1f, 1f })
                {
                    for (int bay = 0; bay < 2; bay++)
                    {
                        for (int tier = 0; tier < 2; tier++)
                        {
                            // The aisle ends close the gap outside the nave with two pieces per
                            // side, centred half a bay and one and a half bays past NaveHalf, each
                            // two tiers high.
                            AshWall("ashwood_wall_2x2", side * (NaveHalf + Bay * (bay + 0.5f)), floor + tier * 2.04f, endZ, false, inward);
                        }
                    }
                }
            }

            float aisleEaves = floor + AisleHigh;
            foreach (float side in new[] { -1f, 1f })
            {
                LeanTo("piece_grausten_roof_45", side, 10.33f, aisleEaves, 4.68f, StaveFront, end);
            }
            float ridge = Roof(naveTop, 5.85f, StaveFront, end, "piece_grausten_roof_45", DarkCap, 0f);
            // When Roof reports no ridge height (NaN), the ridge is taken as naveTop plus
            // NaveHalf, so the dragons still get a height.
            if (float.IsNaN(ridge))
            {
                ridge = naveTop + NaveHalf;
            }
            foreach (float endZ in new[] { StaveFront, end })
            {
                // One gable covers the nave and one each aisle, offset ±7.84, at every end; the
                // aisle gables get side as their last argument.
                StaveGable(endZ, naveTop - 0.08f, NaveHalf, 0f, 0);
                foreach (float side in new[] { -1f, 1f })
                {
                    StaveGable(endZ, aisleEaves - 0.08f, 4.48f, side * 7.84f, (int)side);
                }
            }

            // a dragon head at each end of the ridge
            foreach (bool front in new[] { true, false })
            {
                GameObject dragon = SkyProp("wood_dragon1", new Vector3(0f, ridge, front ? 23f : end + 3f), new Vector3(0f, front ? 180f : 0f, 0f), false, null);
                if (dragon == null)
                {
                    continue;
                }
                // The dragon is scaled first so its measured depth fits the larger size. The front
                // dragon's back face then sits at z 25.8, and the back dragon's near face sits 0.2
                // past the end wall, both 1.4 below the ridge.
                dragon.transform.localScale = dragon.transform.localScale * 1.6f;
                float depth = SkyBounds(dragon).size.z;
                Put(dragon, new Vector3(0f, ridge - 1.4f, front ? 25.8f - depth * 0.5f : end + 0.2f + depth * 0.5f), false);
                Soaked(dragon, Ash);
                Plugin.Debug("Ægir's hall: a dragon " + SkyBounds(dragon).size.ToString("F1") + " at " + SkyBounds(dragon).center.ToString("F1"));
            }

            // Bays 1, 4 and 7 each get a high centre light and a lower light in each aisle.
            for (int bay = 1; bay < 9; bay += 3)
            {
                float z = StaveFront + Bay * (bay + 0.5f);
                HallLight(new Vector3(0f, floor + 6f, z), new Color(0.35f, 0.75f, 0.85f), 14f, 1.2f);
                foreach (float side in new[] { -1f, 1f })
                {
                    HallLight(new Vector3(side * 7.84f, floor + 2.5f, z), new Color(0.3f, 0.65f, 1f), 8f, 1.1f);
                }
            }
            // The low lights along x ±11.28 sit at z 29, 36 and 3 m short of the back wall; two
            // more light the steps at the front.
            foreach (float x in new[] { -11.28f, 11.28f })
            {
                foreach (float z in new[] { 29f, 36f, end - 3f })
                {
                    HallLight(new Vector3(x, floor + 0.6f, z), new Color(0.3f, 0.8f, 0.85f), 9f, 1.1f);
                }
            }
            foreach (float x in new[] { -3.5f, 3.5f })
            {
                HallLight(new Vector3(x, floor + 1f, 23.8f), new Color(0.3f, 0.8f, 0.85f), 10f, 1.2f);
            }

            StaveInside(floor, end);
            FrontDressed(floor);
            Plugin.Log.LogInfo("Ægir's hall: the stave hall, " + (built - startCount) + " pieces; plinth " + floor.ToString("F2")
                + ", aisles' eaves " + aisleEaves.ToString("F1") + ", nave's eaves " + naveTop.ToString("F1")
                + ", ridge " + ridge.ToString("F1") + "; z " + StaveFront + ".." + end.ToString("F1"));
        }

        private static float WallFace(float otherwise)
        {
            // Without a recorded back wall, backFace is still MaxValue and the caller's value is
            // returned; the negated comparison also sends NaN down this branch.
            if (!(backFace < float.MaxValue))
            {
                return otherwise;
            }
            // The returned z sits past the recorded face by 35% of the wall's thickness, kept
            // between 0.04 and 0.12; a face at 45.9 with thickness 0.2 gives 45.97.
            return backFace + Mathf.Clamp(backThick * 0.35f, 0.04f, 0.12f);
        }

        // places one wall piece with its foot at y, scaled to the bay (or the given width and height), and returns the height of its top
        private static float AshWall(string name, float x, float y, float z, bool alongZ, Vector3 inside, float tall = 0f, float width = 0f)
        {
            // The piece is set 0.05 below y and scaled 0.1 taller than its nominal height, so it
            // overlaps the pieces above and below it by 0.05 each.
            Vector3 at = new Vector3(x, y - 0.05f, z);
            GameObject wall = SkyProp(name, at, Vector3.zero, false, null);
            if (wall == null)
            {
                // When the prefab is missing, one nominal 2.04 m tier is still reported, so
                // stacking callers move on and their loops can end.
                return y + 2.04f;
            }
            Bounds raw = SkyBounds(wall);
            float across = Mathf.Max(raw.size.x, raw.size.z);
            float height = tall > 0f ? tall : raw.size.y;
            // The longer horizontal side becomes the given width, or 2.3968 m by default; the
            // height becomes tall when set, else the prefab's own height.
            wall.transform.localScale = Vector3.Scale(wall.transform.localScale, new Vector3((width > 0f ? width : 2.3968f) / Mathf.Max(0.1f, across), (height + 0.1f) / Mathf.Max(0.1f, raw.size.y), 1f));
            Put(wall, at, false);
            if (alongZ)
            {
                AlongZ(wall, at);
            }
            else
            {
                AlongX(wall, at);
            }
            FaceInside(wall, at, inside);
            Soaked(wall, Ash);
            // Only pieces facing -z beyond z 27 are counted, which are the back end wall's. The
            // smallest min z is kept together with that piece's thickness, for WallFace.
            if (inside.z < -0.5f && z > 27f)
            {
                Bounds placed = SkyBounds(wall);
                if (placed.min.z < backFace)
                {
                    backFace = placed.min.z;
                    backThick = placed.size.z;
                }
            }
            // Returns the nominal top, without the 0.05 overlap, so the next piece in a stack
            // begins where this one nominally ends.
            return y + height;
        }

        private static bool Open(int k)
        {
            return k >= 4 && k <= 5;
        }

        private static float OpenZ
        {
            get { return 36.08f; }
        }
    }
}
