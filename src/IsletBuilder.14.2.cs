/*
 * Builds a hilltop village from a fixed plan scaled to the plateau's size: a hall and five trade
 * buildings, lanes between them, walking routes, features and finally an altar at the centre.
 * Everything hangs under one always-active group or under one of three stage groups, of which only
 * stage 0 starts active, so each stage's version of a building can be shown on its own. Each
 * building is assembled under Frame transforms whose poses are queued in frames and applied only
 * at the end of BuildVillage. The static field parent is the current target for spawned pieces, so
 * methods switch it and restore it around their work. Building writes the shared doorAt, doorWide,
 * doorHigh and wallsTop fields before Walls reads them, and Size and DoorSize measure prefabs by
 * spawning a throwaway probe under groupAll.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        private static void BuildVillage(LargeKind kind)
        {
            // A fixed seed makes the ruin gaps chosen in Walls come out the same on every build,
            // as long as the calls draw from it in the same order.
            villageRandom = new System.Random(7341);
            // All shared collections and counters are emptied first, so a second build starts from
            // nothing instead of adding to the last one's pieces, footprints and lanes.
            frames.Clear();
            HomePieces.Clear();
            DoorPieces.Clear();
            MeadowPickables.Clear();
            pieceSize.Clear();
            occupied.Clear();
            takenCircles.Clear();
            pathPoints.Clear();
            soulCount = 0;

            // One group for what always stands, and one per stage.
            Transform content = parent;
            groupAll = SpGroup(content, "IoV_SpiritAll", true);
            // Stage groups 0 to 2 are created with only stage 0 active; SpiritStages then sits
            // beside them under content.
            for (int stage = 0; stage < 3; stage++)
            {
                stageGroups[stage] = SpGroup(content, SpiritStages.GroupName(stage), stage == 0);
            }
            GameObject counter = new GameObject("IoV_SpiritStages");
            counter.transform.SetParent(content, false);
            counter.AddComponent<SpiritStages>();

            float plateau = kind.Plateau;
            // Nothing may be built within 4 m beyond the plateau's edge.
            kind.NoBuildRadius = plateau + 4f;
            // Scales the plan to the plateau: 33 m gives 1.0, 20 m gives 0.61 clamped up to 0.8,
            // and 45 m gives 1.36 clamped down to 1.2.
            planScale = Mathf.Clamp(plateau / 33f, 0.8f, 1.2f);
            Plugin.Debug($"Brim village: plateau {plateau:F1} m, shore {kind.Shore:F1} m, plan scaled {planScale:F2}");

            // Sites pair index by index with styles below, so trades[0] is the smith and trades[4]
            // the house; the loops index styles by trades.Length, so styles must be at least as
            // long.
            Vector2 housePos = At(0f, 23f);
            Vector2[] trades = new[] {
                At(-19f, 9f),
                At(-19.5f, -9f),
                At(0f, -23f),
                At(19.5f, -9f),
                At(CragRim, 9f),
            };
            // Rows list the wall courses from the ground up; their heights add up to the wall top
            // in Building.
            Style home = new Style { Trade = Trade.Hall, Length = 22f, Width = 14f, Yaw = 0f,
                Rows = new[] { Stone, Planks, Planks }, Light = new[] { "MountainKit_brazier", "piece_brazierfloor02" } };
            Style[] styles = new[] {
                new Style { Trade = Trade.Smith, Length = 12f, Width = 8f, Yaw = -88f,
                    Rows = new[] { Stone, Stone, Planks }, Floor = "stone_floor_2x2", Light = new[] { "piece_groundtorch", "piece_groundtorch_wood" } },
                new Style { Trade = Trade.Weaver, Length = 10f, Width = 8f, Yaw = -93f,
                    Rows = new[] { Planks, Planks }, Shingle = Thatch, Cap = ThatchCap, Light = new[] { "piece_groundtorch_wood" } },
                new Style { Trade = Trade.Fisher, Length = 10f, Width = 6f, Yaw = 182f,
                    Rows = new[] { Planks, Planks }, Shingle = Thatch, Cap = ThatchCap, Light = new[] { "piece_groundtorch_blue", "piece_groundtorch_wood" } },
                new Style { Trade = Trade.Brewer, Length = 14f, Width = 8f, Yaw = 93f,
                    Rows = new[] { Stone, Planks, Planks }, Light = new[] { "CastleKit_groundtorch", "piece_groundtorch" } },
                new Style { Trade = Trade.Home, Length = 12f, Width = 8f, Yaw = 88f,
                    Rows = new[] { Stone, Planks, Planks }, Light = new[] { "piece_brazierfloor02", "piece_brazierfloor01" } },
            };
            Vector2 shrinePos = At(-21f, 23f);
            Vector2 wellPos = At(ArenaTop, 23f);
            Vector2 yardPos = At(17f, -22f);
            Vector2 standPos = At(-17f, -22f);

            // Each Building call also adds its footprint to occupied and a door entry to
            // DoorPieces.
            Building(housePos, home);
            for (int i = 0; i < trades.Length; i++)
            {
                Building(trades[i], styles[i]);
            }

            // Square's return value is kept as the height at which the altar is placed at the end.
            float dirt = Square();
            Lighthouse(shrinePos);
            SpiritYardAt = new Vector3(wellPos.x, Height(wellPos.x, wellPos.y), wellPos.y);
            SpYard(wellPos);
            Field(standPos);
            Memorial(yardPos, At(7.75f, -15.5f));

            // Circles reserved around the centre and three features; the stand gets a rectangular
            // footprint instead, half 5.5 by SpiritsHeight.
            Taken(Vector2.zero, 9f);
            Taken(shrinePos, 5f);
            Taken(wellPos, 7f);
            Taken(yardPos, 5f);
            occupied.Add(new Footprint { At = standPos, Yaw = 0f, Half = new Vector2(5.5f, SpiritsHeight) });

            // The pier side follows the cliff: if cliffDeg lies within FleetReach degrees of 270
            // either way the bow yaw is 90, otherwise 270; cliffDeg 260 gives a difference of 10.
            float bowYaw = Mathf.Abs(Mathf.DeltaAngle(270f, cliffDeg)) < FleetReach ? 90f : 270f;

            Vector2 westFront = At(-11.4f, 14.35f);
            Vector2 eastFront = At(11.4f, 14.35f);
            Vector2 westBack = At(-8.75f, -15.5f);
            Vector2 eastBack = At(7.75f, -15.5f);

            // Lane 0 leads to the hall's door and lanes 1 to 5 to the trade doors, all starting at
            // the centre.
            Lane(0, true, Vector2.zero, Door(housePos, home));
            for (int i = 0; i < trades.Length; i++)
            {
                Lane(i + 1, false, Vector2.zero, Door(trades[i], styles[i]));
            }
            // Lanes 6 to 9 run through a corner point and stop short of their feature along the
            // line from that corner, for example SpiritsHeight metres before the shrine.
            Lane(6, false, Vector2.zero, westFront,
                 shrinePos - (shrinePos - westFront).normalized * SpiritsHeight);
            Lane(7, false, Vector2.zero, eastFront,
                 wellPos - (wellPos - eastFront).normalized * 6.5f);
            Lane(8, false, Vector2.zero, westBack,
                 standPos - (standPos - westBack).normalized * 5f);
            Lane(9, false, Vector2.zero, eastBack,
                 yardPos - (yardPos - eastBack).normalized * SpiritsHeight);
            // Lane 10 runs from whichever corner faces the pier, through pierPlod, to the point
            // Pier returns; both choices test the same bowYaw > 180 condition.
            Vector2 boatPier = Pier(bowYaw, content);
            Vector2 pierPlod = bowYaw > 180f ? At(-6.5f, -31f) : At(-9.5f, 36f);
            List<Vector2> west = new List<Vector2> { bowYaw > 180f ? westBack : westFront, pierPlod, boatPier };
            Lane(10, false, west.ToArray());
            DressLanes();

            // The same point lane 0 ends at, since Door is a pure function of the position and
            // style.
            Vector2 spDoor = Door(housePos, home);
            Vector2 shore = bowYaw > 180f ? westBack : westFront;

            // Each walk starts 7.6 m from the centre in the direction of its first target, then
            // follows the same points as the matching lane.
            SoulWalk(0.9f, 5f, false, spDoor.normalized * 7.6f, spDoor);
            SoulWalk(1f, 6f, false, shore.normalized * 7.6f, shore, pierPlod, boatPier);
            SoulWalk(0.85f, 8f, false, eastBack.normalized * 7.6f, eastBack,
                     yardPos - (yardPos - eastBack).normalized * SpiritsHeight);
            SoulWalk(0.9f, 5f, false, westFront.normalized * 7.6f, westFront,
                     shrinePos - (shrinePos - westFront).normalized * SpiritsHeight);
            // Twelve points on a 7.2 m circle, 30 degrees apart; k = 3 gives (0, 7.2).
            Vector2[] ring = new Vector2[12];
            for (int k = 0; k < ring.Length; k++)
            {
                float angle = k * Mathf.PI * 2f / ring.Length;
                ring[k] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 7.2f;
            }
            SoulWalk(0.8f, 0f, true, ring);
            GameObject brimSouls = new GameObject("IoV_BrimSouls");
            brimSouls.transform.SetParent(content, false);
            brimSouls.AddComponent<BrimSouls>().village = true;
            // The next three calls run with parent set to groupAll; it is set back to content
            // before the altar.
            parent = groupAll;

            Trees(kind);
            Slopes(kind);
            SpMeadow(kind);

            // The frames take their poses only now, once everything has been laid out.
            foreach (FramePose frame in frames)
            {
                // Each pose is local to its group and turns only about the vertical axis.
                frame.Frame.localPosition = frame.At;
                frame.Frame.localRotation = Quaternion.Euler(0f, frame.Yaw, 0f);
            }

            SpiritHomeToIslet();

            // The altar stands at the plan's origin, at the height Square returned.
            parent = content;
            SpiritAltarAt = new Vector3(0f, dirt, 0f);
            PlaceNetworked("IoV_SpiritAltar", SpiritAltarAt, 0f);

            Plugin.Debug($"Brim village: {frames.Count} frames, {HomePieces.Count} pieces of the player's house, {DoorPieces.Count} doors, altar at {SpiritAltarAt.ToString("F1")}");
        }

        /// <summary>
        /// Scales both plan coordinates about the origin, so At(0, 23) at scale 1.2 lands at (0,
        /// 27.6).
        /// </summary>
        private static Vector2 At(float x, float z) => new Vector2(x * planScale, z * planScale);

        // The point just outside a building's doorway: its outward (-z) in world space.
        private static Vector2 Door(Vector2 at, Style style)
        {
            // Half the length plus 1.5 m along local -z, turned by the yaw: the hall (length 22,
            // yaw 0) gives housePos + (0, -12.5). It uses the front's centre line, not doorAt.
            Vector3 outward = Quaternion.Euler(0f, style.Yaw, 0f) * new Vector3(0f, 0f, -style.Length * 0.5f - 1.5f);
            return at + new Vector2(outward.x, outward.z);
        }

        // A group that can be shown or hidden on its own.
        private static Transform SpGroup(Transform under, string name, bool active)
        {
            // An inactive object hides everything parented under it, so toggling the group hides
            // or shows a whole stage.
            GameObject go = new GameObject(name);
            go.transform.SetParent(under, false);
            go.SetActive(active);
            return go.transform;
        }

        // A local frame whose pose is applied only after the whole village has been laid out.
        private static Transform Frame(Transform group, Vector3 at, float yaw)
        {
            // Until BuildVillage applies the queued pose, the frame sits at its group's origin, so
            // pieces are placed in building-local coordinates.
            GameObject go = new GameObject("IoV_SpiritFrame");
            go.transform.SetParent(group, false);
            frames.Add(new FramePose { Frame = go.transform, At = at, Yaw = yaw });
            return go.transform;
        }

        // A piece's size, rounded to half metres: width, height and thickness.
        private static Vector3 Size(string name)
        {
            // Results are cached per prefab name, so each prefab is measured once per build.
            Vector3 size;
            if (pieceSize.TryGetValue(name, out size))
            {
                return size;
            }
            // The probe is spawned under groupAll, and parent is restored so the caller's current
            // frame is unchanged.
            Transform saved = parent;
            parent = groupAll;
            GameObject probe = SpProp(new[] { name }, Vector3.zero, 0f, false, -1, false, false, null);
            parent = saved;
            // Fallback when the prefab can't be spawned: 2 by 2 m and 0.2 m thick.
            size = new Vector3(2f, 2f, 0.2f);
            if (probe != null)
            {
                Bounds bounds = LocalBounds(probe);
                // Width is the larger horizontal extent and height the vertical, each rounded to
                // the nearest half metre with a floor of 0.5; thickness is the smaller horizontal
                // extent, unrounded. Bounds of 2.03 by 1.02 by 0.18 give (2.0, 1.0, 0.18).
                size = new Vector3(
                    Mathf.Max(0.5f, Mathf.Round(Mathf.Max(bounds.size.x, bounds.size.z) * 2f) / 2f),
                    Mathf.Max(0.5f, Mathf.Round(bounds.size.y * 2f) / 2f),
                    Mathf.Min(bounds.size.x, bounds.size.z));
                UnityEngine.Object.DestroyImmediate(probe);
                built--;
            }
            pieceSize[name] = size;
            Plugin.Debug($"Brim village: {name} is {size.x} x {size.y} m, {size.z:F2} thick");
            return size;
        }

        /// <summary>
        /// Returns name if Find resolves it, otherwise the fallback, which is not checked in turn.
        /// </summary>
        private static string Have(string name, string otherwise) => Find(new[] { name }) != null ? name : otherwise;

        private static void Building(Vector2 at, Style style)
        {
            // Builds one building at a plan point: measures the ground, sets the shared door and
            // wall fields, lays the always-shown base, then one set of walls, roof and fittings
            // per stage, and queues its doors.
            float yaw = style.Yaw;
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float length = style.Length;
            float width = style.Width;

            // The floor sits on the highest ground under the footprint.
            float floor = float.MinValue;
            // Samples ground height on a 1 m grid in the building's turned frame, edges included
            // through the 0.01 slack; width 8 by length 12 gives 9 by 13 samples.
            for (float x = -width * 0.5f; x <= width * 0.5f + 0.01f; x++)
            {
                for (float z = -length * 0.5f; z <= length * 0.5f + 0.01f; z++)
                {
                    Vector3 offset = turn * new Vector3(x, 0f, z);
                    floor = Mathf.Max(floor, Height(at.x + offset.x, at.y + offset.z));
                }
            }
            // The floor is lifted 0.08 m above the highest sample, and the footprint reserves 1.5
            // m around the walls.
            floor += 0.08f;
            occupied.Add(new Footprint { At = at, Yaw = yaw, Half = new Vector2(width * 0.5f + 1.5f, length * 0.5f + 1.5f) });
            Vector3 pose = new Vector3(at.x, floor, at.y);

            string[] rows = new string[style.Rows.Length];
            float wallTop = 0f;
            for (int row = 0; row < rows.Length; row++)
            {
                // A missing course prefab falls back to Planks; three rows 1, 2 and 2 m high would
                // give a wall top of 5 m.
                rows[row] = Have(style.Rows[row], Planks);
                wallTop += Size(rows[row]).y;
            }
            // Stored in the shared field for use outside this method.
            wallsTop = wallTop;

            // Only the hall gets the gate, hung as a pair of leaves centred on the front, hence
            // twice the leaf width; others get one wood_door at DoorScale over the bottom-row
            // piece nearest the middle.
            GameObject gate = style.Trade == Trade.Hall ? SpiritsIslet.DarkGate() : null;
            Vector3 leaf = DoorSize(gate != null ? gate.name : "wood_door", gate != null ? 1f : DoorScale);
            doorAt = gate != null ? 0f : DoorX(width, Size(rows[0]).x);
            // 0.04 m of clearance on the doorway's width.
            doorWide = (gate != null ? leaf.x * 2f : leaf.x) + 0.04f;
            // The doorway stops at least 0.3 m under the wall top, so some wall always spans above
            // it.
            doorHigh = Mathf.Min(leaf.y + 0.03f, wallTop - 0.3f);
            Plugin.Debug($"Brim village: {style.Trade}'s door {(gate != null ? gate.name + " (a pair)" : "wood_door")}, a leaf {leaf.ToString("F2")}, the doorway {doorWide:F2} x {doorHigh:F2}");

            // Floor, corner poles, footing and the house's plan go into a frame under groupAll, so
            // they show in every stage.
            parent = Frame(groupAll, pose, yaw);
            Floor(length, width, style.Floor);
            Corners(length, width, wallTop);
            Footing(length, width, pose, turn);
            if (style.Trade == Trade.Home)
            {
                HomePlan(length, width);
            }

            // Each stage gets its own frame; Walls draws from villageRandom each time, so stage
            // order affects the gaps.
            for (int stage = 0; stage < 3; stage++)
            {
                parent = Frame(stageGroups[stage], pose, yaw);
                Walls(length, width, rows, stage);
                // The roof and gables appear at stage 2 for every building and already at stage 1
                // for the hall, with wear 1 on its stage-1 gables.
                if (stage == 2 || (stage == 1 && style.Trade == Trade.Hall))
                {
                    Gables(length, width, wallTop, stage == 2 ? 0 : 1);
                    SpRoof(Have(style.Shingle, DarkRoof), Have(style.Cap, DarkCap), wallTop, width * 0.5f + 0.15f, -length * 0.5f, length * 0.5f);
                }
                Inside(style.Trade, stage, length, width);
                Outside(style.Trade, stage, length, width);
                // Stage 0 is the ruin and gets no doorway fittings or light; stage 2 passes true
                // to Doorway.
                if (stage > 0)
                {
                    Doorway(length, style.Light, stage == 2);
                }
            }

            if (style.Trade == Trade.Home)
            {
                homePose = new FramePose { At = pose, Yaw = yaw };
            }

            if (gate != null)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    // Leaves sit half a leaf width either side of the centre, the left one turned
                    // 180 degrees so the pair faces opposite ways.
                    DoorPieces.Add(new HomePiece {
                        Prefab = new[] { gate.name },
                        At = pose + turn * new Vector3(side * leaf.x * 0.5f, 0f, -length * 0.5f),
                        Yaw = yaw + (side < 0f ? 180f : 0f),
                        Scale = 1f });
                }
                return;
            }
            // Only reached without a gate: one door centred on doorAt at the front wall.
            DoorPieces.Add(new HomePiece {
                Prefab = new[] { "wood_door" },
                At = pose + turn * new Vector3(doorAt, 0f, -length * 0.5f),
                Yaw = yaw,
                Scale = DoorScale });
        }

        private static Vector3 DoorSize(string name, float scale)
        {
            // Measures like Size but keeps exact bounds, scaled, and caches nothing.
            Transform saved = parent;
            parent = groupAll;
            GameObject probe = SpProp(new[] { name }, Vector3.zero, 0f, false, -1, false, false, null);
            parent = saved;
            // Fallback of 1.6 by 2.5 by 0.2 m, times scale.
            if (probe == null)
            {
                return new Vector3(1.6f, 2.5f, 0.2f) * scale;
            }
            Bounds bounds = LocalBounds(probe);
            UnityEngine.Object.DestroyImmediate(probe);
            built--;
            // Full bounds times scale: width, height and depth.
            return new Vector3(bounds.size.x, bounds.size.y, bounds.size.z) * scale;
        }

        private static void Floor(float length, float width, string kind)
        {
            string name = Have(kind, "wood_floor");
            // Tiles step by the tile's rounded width starting half a tile in from the edge; width
            // 8 with 2 m tiles gives centres -3, -1, 1 and 3.
            float step = Size(name).x;
            for (float x = -width * 0.5f + step * 0.5f; x < width * 0.5f; x += step)
            {
                for (float z = -length * 0.5f + step * 0.5f; z < length * 0.5f; z += step)
                {
                    SpProp(new[] { name }, new Vector3(x, 0f, z), 0f, true, 1, false, false, null);
                }
            }
        }

        private static void Corners(float length, float width, float height)
        {
            foreach (float x in new[] { -width * 0.5f, width * 0.5f })
            {
                foreach (float z in new[] { -length * 0.5f, length * 0.5f })
                {
                    // One pole per corner, reaching 0.3 m above the wall top.
                    Pole(new Vector3(x, 0f, z), height + 0.3f, 0);
                }
            }
        }

        // Stone courses under the walls wherever the ground falls away from the floor.
        private static void Footing(float length, float width, Vector3 pose, Quaternion turn)
        {
            // Spots run along all four walls at stone-width spacing; long-side spots sit exactly
            // at x = ±width/2, which is how side is recognised below.
            Vector3 stone = Size(Stone);
            List<Vector3> spots = new List<Vector3>();
            for (float z = -length * 0.5f + stone.x * 0.5f; z < length * 0.5f; z += stone.x)
            {
                spots.Add(new Vector3(-width * 0.5f, 0f, z));
                spots.Add(new Vector3(width * 0.5f, 0f, z));
            }
            for (float x = -width * 0.5f + stone.x * 0.5f; x < width * 0.5f; x += stone.x)
            {
                spots.Add(new Vector3(x, 0f, -length * 0.5f));
                spots.Add(new Vector3(x, 0f, length * 0.5f));
            }
            foreach (Vector3 spot in spots)
            {
                Vector3 world = pose + turn * spot;
                float drop = pose.y - Height(world.x, world.z);
                // Drops under 0.12 m are left bare.
                if (drop < 0.12f)
                {
                    continue;
                }
                bool side = Mathf.Abs(Mathf.Abs(spot.x) - width * 0.5f) < 0.01f;
                // Courses stack down from one stone below the floor until the drop is covered:
                // stone height 1 and drop 1.5 place courses at -1 and -2, and -3 fails the test.
                for (float y = -stone.y; y > -drop - stone.y; y -= stone.y)
                {
                    Wall(Stone, stone, new Vector3(spot.x, y, spot.z), Inward(spot.x, spot.z, side), 0, stone.x, stone.y);
                }
            }
        }

        private static GameObject Pole(Vector3 foot, float height, int wear)
        {
            // Tries the darkwood pole first, then the plain one.
            GameObject pole = SpProp(new[] { "darkwood_pole4", "wood_pole4" }, foot, 0f, false, wear, false, false, null);
            if (pole == null)
            {
                return null;
            }
            Bounds bounds = LocalBounds(pole);
            // Stretches only the height to the wanted length; Max(0.1) keeps a flat bounds from
            // dividing by zero.
            pole.transform.localScale = Vector3.Scale(pole.transform.localScale, new Vector3(1f, height / Mathf.Max(0.1f, bounds.size.y), 1f));
            pole.transform.localPosition = Vector3.zero;
            // Position is reset before Move so the new bounds are measured from the origin and
            // placed at foot.
            Move(pole, LocalBounds(pole), foot, false);
            return pole;
        }

        private static float Inward(float x, float z, bool side)
        {
            // Long sides face ±90 degrees by the sign of x; the ends face 180 at the front (z < 0)
            // and 0 at the back.
            if (side)
            {
                return x > 0f ? 90f : -90f;
            }
            return z < 0f ? 180f : 0f;
        }

        private static GameObject Wall(string name, Vector3 size, Vector3 at, float yaw, int wear, float w, float h)
        {
            GameObject wall = SpProp(new[] { name }, at, yaw, false, wear, false, false, null);
            if (wall == null)
            {
                return null;
            }
            // Pieces thicker than Thin by more than 0.04 m are squashed to Thin in depth.
            float depth = size.z > Thin + 0.04f ? Thin / size.z : 1f;
            // Pieces already the wanted size and thin enough are kept unscaled.
            if (Mathf.Abs(w - size.x) < 0.01f && Mathf.Abs(h - size.y) < 0.01f && depth >= 1f)
            {
                return wall;
            }
            wall.transform.localScale = new Vector3(w / size.x, h / size.y, depth);
            wall.transform.localPosition = Vector3.zero;
            Move(wall, LocalBounds(wall), at, false);
            return wall;
        }

        // The walls row by row; the first stage is a ruin with gaps, the front leaves the doorway open.
        private static void Walls(float length, float width, string[] rows, int stage)
        {
            // Wear 2 for the ruin, 1 for stage 1, 0 for the finished stage.
            int wear = stage == 0 ? 2 : stage == 1 ? 1 : 0;
            float y = 0f;
            float doorLeft = doorAt - doorWide * 0.5f;
            float doorRight = doorAt + doorWide * 0.5f;
            for (int row = 0; row < rows.Length; row++)
            {
                Vector3 size = Size(rows[row]);
                // Only stage 0 leaves gaps: 10% of bottom-row pieces, 30% of middle rows and 55%
                // of the top row; a single row counts as the bottom. Other stages still draw a
                // number per piece, though every piece is kept.
                double gaps = stage == 0 ? (row == 0 ? 0.1 : row == rows.Length - 1 ? 0.55 : 0.3) : 0d;

                foreach (float x in new[] { -width * 0.5f, width * 0.5f })
                {
                    for (float z = -length * 0.5f + size.x * 0.5f; z < length * 0.5f; z += size.x)
                    {
                        // A piece stays when the draw is at least the gap chance.
                        if (villageRandom.NextDouble() >= gaps)
                        {
                            Wall(rows[row], size, new Vector3(x, y, z), Inward(x, z, true), wear, size.x, size.y);
                        }
                    }
                }

                foreach (float z in new[] { -length * 0.5f, length * 0.5f })
                {
                    for (float x = -width * 0.5f + size.x * 0.5f; x < width * 0.5f; x += size.x)
                    {
                        float left = x - size.x * 0.5f;
                        float right = x + size.x * 0.5f;
                        // A front piece whose row starts below the doorway top and which overlaps
                        // the doorway sideways is cut instead of placed; these cuts draw no random
                        // number.
                        bool door = z < 0f && y < doorHigh - 0.05f && right > doorLeft + 0.01f && left < doorRight - 0.01f;
                        if (!door)
                        {
                            if (villageRandom.NextDouble() >= gaps)
                            {
                                Wall(rows[row], size, new Vector3(x, y, z), Inward(x, z, false), wear, size.x, size.y);
                            }
                        }
                        else
                        {
                            // The slivers left and right of the opening: a 2 m piece centred at 0
                            // with doorWide 1.64 leaves 0.18 m each side, centred at ±0.91.
                            if (doorLeft - left > 0.05f)
                            {
                                Wall(rows[row], size, new Vector3((left + doorLeft) * 0.5f, y, z), Inward(x, z, false), wear, doorLeft - left, size.y);
                            }
                            if (right - doorRight > 0.05f)
                            {
                                Wall(rows[row], size, new Vector3((doorRight + right) * 0.5f, y, z), Inward(x, z, false), wear, right - doorRight, size.y);
                            }
                            float top = y + size.y;
                            // A lintel fills the part of a cut piece above doorHigh: with doorHigh
                            // 2.4, a row from 0 to 2 gets none and a row from 2 to 4 gets one 1.6
                            // m high.
                            if (top > doorHigh + 0.05f)
                            {
                                float from = Mathf.Max(left, doorLeft);
                                float to = Mathf.Min(right, doorRight);
                                Wall(rows[row], size, new Vector3((from + to) * 0.5f, doorHigh, z), Inward(x, z, false), wear, to - from, top - doorHigh);
                            }
                        }
                    }
                }
                y += size.y;
            }
        }

        // The wall piece's centre nearest the middle of the front.
        private static float DoorX(float width, float piece)
        {
            // The first centre wins a tie because of the 0.01 margin: width 8 with 2 m pieces
            // gives -1, width 6 gives 0.
            float best = 0f;
            float nearest = float.MaxValue;
            for (float x = -width * 0.5f + piece * 0.5f; x < width * 0.5f; x += piece)
            {
                if (Mathf.Abs(x) < nearest - 0.01f)
                {
                    nearest = Mathf.Abs(x);
                    best = x;
                }
            }
            return best;
        }

        private static void Gables(float length, float width, float wallTop, int wear)
        {
            // Fills each end above the wall top with 0.5 m strips reaching 0.15 m past the walls.
            float half = width * 0.5f + 0.15f;
            float step = 0.5f;
            Vector3 plank = Size(Planks);
            foreach (float z in new[] { -length * 0.5f, length * 0.5f })
            {
                for (float x = -half + step * 0.5f; x < half; x += step)
                {
                    // Each strip's height is its outer edge's distance from the eave plus 0.1:
                    // width 8 gives half 4.15, so the outermost strip would be 0.1 and is skipped,
                    // and the next one gets 0.6.
                    float rise = half - (Mathf.Abs(x) + step * 0.5f) + 0.1f;
                    if (rise >= 0.15f)
                    {
                        Wall(Planks, plank, new Vector3(x, wallTop, z), Inward(x, z, false), wear, step, rise);
                    }
                }
            }
        }

        private static void SpRoof(string shingle, string capName, float beamTop, float beamOuter, float start, float end)
        {
            // No roof without the shingle prefab; the cap is optional.
            GameObject shinglePrefab = Find(new[] { shingle });
            GameObject capPrefab = Find(new[] { capName });
            if (shinglePrefab == null)
            {
                return;
            }
            // Side yaws come from the shingle's downhill direction, or 90 and -90 when none is
            // found.
            Vector3 downhill = Downhill(shinglePrefab);
            float leftYaw = downhill != Vector3.zero ? YawFor(downhill, Vector3.left) : 90f;
            float rightYaw = downhill != Vector3.zero ? YawFor(downhill, Vector3.right) : -90f;
            List<Vector3> snaps = SnapPoints(shinglePrefab);
            // At least four snap points are needed to measure a shingle's span.
            if (snaps.Count < 4)
            {
                Plugin.Log.LogWarning($"Brim village: {shingle} has {snaps.Count} snap points; no roof");
                return;
            }

            float slope = 1f;
            float step = 2f;
            float from = start;
            float to = end;
            foreach (float side in new[] { -1f, 1f })
            {
                Quaternion turn = Quaternion.Euler(0f, side < 0f ? leftYaw : rightYaw, 0f);
                Vector3 low, high;
                float run;
                // From Edges: across and rise give the slope, run gives the spacing along the
                // ridge.
                Edges(snaps, turn, out low, out high, out run);
                Vector3 span = high - low;
                float across = Mathf.Abs(span.x);
                float rise = span.y;
                // A side that is too small ends the whole roof here, not just that side.
                if (across < 0.2f || rise < 0.2f || run < 0.2f)
                {
                    return;
                }
                step = run;
                slope = rise / across;
                // Shingles are centred along the ridge and reach about a metre past each end:
                // start -6, end 6 and run 2 give 7 shingles at z -6 to 6.
                int count = Mathf.Max(1, Mathf.CeilToInt((end - start + 2f) / step - 0.01f));
                from = (start + end) * 0.5f - (count - 1) * step * 0.5f;
                to = from + (count - 0.5f) * step;
                // Courses fill the slope from the eave: beamOuter 4.15 and across 2 give 2, each
                // stepped inward by across and up by rise.
                int courses = Mathf.Max(1, Mathf.RoundToInt(beamOuter / across));
                for (int course = 0; course < courses; course++)
                {
                    for (float z = from; z < to; z += step)
                    {
                        Vector3 at = new Vector3(side * beamOuter, beamTop, z) + new Vector3(-side * across, rise, 0f) * course;
                        SkyPivot(shingle, at - turn * Mid(snaps, true), turn, null);
                    }
                }
            }

            // The cap needs at least two snap points.
            List<Vector3> capSnaps = capPrefab != null ? SnapPoints(capPrefab) : new List<Vector3>();
            if (capSnaps.Count < 2)
            {
                return;
            }
            Quaternion capTurn = Quaternion.Euler(0f, leftYaw, 0f);
            Vector3 capMid = Mid(capSnaps, true);
            float capHalf = 0f;
            foreach (Vector3 snap in capSnaps)
            {
                // capHalf is the cap's widest snap distance from its centre across the ridge.
                capHalf = Mathf.Max(capHalf, Mathf.Abs((capTurn * snap).x - (capTurn * capMid).x));
            }
            // The cap sits where the slope reaches capHalf from the middle, using the last side's
            // slope and spacing: beamTop 5, beamOuter 4.15, capHalf 0.5 and slope 1 give 8.65.
            float capY = beamTop + (beamOuter - capHalf) * slope;
            for (float z = from; z < to; z += step)
            {
                SkyPivot(capName, new Vector3(0f, capY, z) - capTurn * capMid, capTurn, null);
            }
        }

        /// <summary>
        /// Shorthands for a Thing with a yaw and prefab names, or marked as a table.
        /// </summary>
        private static Thing T(float yaw, params string[] names) => new Thing { Names = names, Yaw = yaw };

        private static Thing Table(params string[] names) => new Thing { Names = names, Table = true };
    }
}
