using System;
using System.Text.RegularExpressions;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /////////////////////////////////////////////////// The Brim

        /// <summary>
        ///     Lays out the Brim village under parent: the altar hall, the five homes, the lighthouse, the yard, the
        ///     field and the memorial, the lanes between them, the walkers, the planting and the altar itself.
        /// </summary>
        private static void BuildVillage(LargeKind kind) {
            // The same layout every time.
            villageRandom = new System.Random(7341);
            // All of this is static state shared with the helpers below. Clearing it here lets a
            // second build start empty instead of stacking on the last village's frames, pieces
            // and taken ground.
            frames.Clear();
            HomePieces.Clear();
            DoorPieces.Clear();
            MeadowPickables.Clear();
            pieceSize.Clear();
            occupied.Clear();
            takenCircles.Clear();
            pathPoints.Clear();
            soulCount = 0;
            memorialMourner = null;
            keptBrother = null;
            keptMourner = null;

            Transform village = parent;
            // The ground and planting go in one group, and every stage of the story gets its own group, only the
            // first of them active.
            groupAll = SpGroup(village, "IoV_SpiritAll", true);
            for (int s = 0; s < 3; s++) {
                // Only stage 0's group starts active.
                stageGroups[s] = SpGroup(village, SpiritStages.GroupName(s), s == 0);
            }
            GameObject stages = new GameObject("IoV_SpiritStages");
            stages.transform.SetParent(village, false);
            stages.AddComponent<SpiritStages>();

            float plateau = kind.Plateau;
            // A plateau of 33 m keeps building clear out to 37 m.
            kind.NoBuildRadius = plateau + 4f;
            // The plan is in metres about the altar, scaled with the plateau.
            planScale = Mathf.Clamp(plateau / 33f, 0.8f, 1.2f);
            Plugin.Debug(
                $"Brim village: plateau {plateau:F1} m, shore {kind.Shore:F1} m, plan scaled {planScale:F2}");
            Vector2 altarAt = At(0f, 23f);
            Vector2[] homeSites = {
                At(-19f, 9f),
                At(-19.5f, -9f),
                At(0f, -23f),
                At(19.5f, -9f),
                At(19f, 9f)
            };
            Style altarHouse = new Style {
                Trade = Trade.Hall, Length = 22f, Width = 14f, Yaw = 0f,
                Rows = new[] { Stone, Planks, Planks },
                Light = new[] { "MountainKit_brazier", "piece_brazierfloor02" }
            };
            Style[] homeTrades = {
                new Style {
                    Trade = Trade.Smith, Length = 12f, Width = 8f, Yaw = -88f,
                    Rows = new[] { Stone, Stone, Planks },
                    Floor = "stone_floor_2x2",
                    Light = new[] { "piece_groundtorch", "piece_groundtorch_wood" }
                },
                new Style {
                    Trade = Trade.Weaver, Length = 10f, Width = 8f, Yaw = -93f,
                    Rows = new[] { Planks, Planks },
                    Shingle = Thatch, Cap = ThatchCap,
                    Light = new[] { "piece_groundtorch_wood" }
                },
                new Style {
                    Trade = Trade.Fisher, Length = 10f, Width = 6f, Yaw = 182f,
                    Rows = new[] { Planks, Planks },
                    Shingle = Thatch, Cap = ThatchCap,
                    Light = new[] { "piece_groundtorch_blue", "piece_groundtorch_wood" }
                },
                new Style {
                    Trade = Trade.Brewer, Length = 14f, Width = 8f, Yaw = 93f,
                    Rows = new[] { Stone, Planks, Planks },
                    Light = new[] { "CastleKit_groundtorch", "piece_groundtorch" }
                },
                // The player's own home.
                new Style {
                    Trade = Trade.Home, Length = 12f, Width = 8f, Yaw = 88f,
                    Rows = new[] { Stone, Planks, Planks },
                    Light = new[] { "piece_brazierfloor02", "piece_brazierfloor01" }
                }
            };

            Vector2 lighthouseAt = At(-21f, 23f);
            Vector2 yardAt = At(21f, 23f);
            Vector2 memorialAt = At(17f, -22f);
            Vector2 fieldAt = At(-17f, -22f);
            Building(altarAt, altarHouse);
            // homeSites and homeTrades are paired by index, so both arrays must keep the same
            // length and order. The last pair is the player's home.
            for (int i = 0; i < homeSites.Length; i++) {
                Building(homeSites[i], homeTrades[i]);
            }

            // WorkSpots is cleared here rather than at the top. The altar hall gets two spots and
            // each home one, in homeSites order.
            WorkSpots.Clear();
            Work(altarAt, altarHouse, -1.8f);
            Work(altarAt, altarHouse, 1.8f);
            for (int i = 0; i < homeSites.Length; i++) {
                Work(homeSites[i], homeTrades[i], 0.9f);
            }

            float squareTop = Square();
            Lighthouse(lighthouseAt);
            SpiritYardAt = new Vector3(yardAt.x, Height(yardAt.x, yardAt.y), yardAt.y);
            SpYard(yardAt);
            Field(fieldAt);
            Memorial(memorialAt, At(7.75f, -15.5f));

            // The plateau's centre, the lighthouse, the yard, the memorial and the field, so the outskirt plants keep
            // their distance.
            Taken(Vector2.zero, 9f);
            Taken(lighthouseAt, 5f);
            Taken(yardAt, 7f);
            Taken(memorialAt, 5f);
            // The field takes a rectangle instead of a circle.
            occupied.Add(new Footprint { At = fieldAt, Yaw = 0f, Half = new Vector2(5.5f, 4.5f) });

            // The way from the pier in, turned away from the cliff.
            float arrivalDeg = Mathf.Abs(Mathf.DeltaAngle(270f, cliffDeg)) < 70f ? 90f : 270f;
            Vector2 hanaBed = At(-11.4f, 14.35f);
            Vector2 arvidBed = At(11.4f, 14.35f);
            Vector2 sorrelHouse = At(-8.75f, -15.5f);
            Vector2 arnvaldarBed = At(7.75f, -15.5f);
            // Lanes 0 to 10 start at the centre. Those to the lighthouse, yard, field and memorial
            // stop short by a set distance along the approach, so they end at the edge instead of
            // inside.
            Lane(0, true, Vector2.zero, Door(altarAt, altarHouse));
            for (int i = 0; i < homeSites.Length; i++) {
                Lane(i + 1, false, Vector2.zero, Door(homeSites[i], homeTrades[i]));
            }
            Lane(6, false, Vector2.zero, hanaBed, lighthouseAt - (lighthouseAt - hanaBed).normalized * 4.5f);
            Lane(7, false, Vector2.zero, arvidBed, yardAt - (yardAt - arvidBed).normalized * 6.5f);
            Lane(8, false, Vector2.zero, sorrelHouse, fieldAt - (fieldAt - sorrelHouse).normalized * 5f);
            Lane(9, false, Vector2.zero, arnvaldarBed,
                memorialAt - (memorialAt - arnvaldarBed).normalized * 4.5f);
            // The player's own house gets a path like every other, from its doorway to the altar.
            HomeWay(arnvaldarBed, Door(altarAt, altarHouse));

            Vector2 pier = Pier(arrivalDeg, village);
            // Same choice as the pier lane and the ushers below. The pier's top and its feeder
            // house follow the side the way comes in from.
            Vector2 pierTop = arrivalDeg > 180f ? At(-6.5f, -31f) : At(-9.5f, 36f);
            Lane(10, false, arrivalDeg > 180f ? sorrelHouse : hanaBed, pierTop, pier);

            DressLanes();
            Vector2 gate = Door(altarAt, altarHouse);
            Vector2 ushers = arrivalDeg > 180f ? sorrelHouse : hanaBed;
            // Each walk starts 7.6 m out from the centre toward its goal, just inside the 9 m
            // circle kept clear around the middle.
            SoulWalk(0.9f, 5f, false, gate.normalized * 7.6f, gate);
            SoulWalk(1f, 6f, false, ushers.normalized * 7.6f, ushers, pierTop, pier);
            SoulWalk(0.85f, 8f, false, arnvaldarBed.normalized * 7.6f, arnvaldarBed,
                memorialAt - (memorialAt - arnvaldarBed).normalized * 4.5f);
            SoulWalk(0.9f, 5f, false, hanaBed.normalized * 7.6f, hanaBed,
                lighthouseAt - (lighthouseAt - hanaBed).normalized * 4.5f);

            // Twelve points 30° apart on a 7.2 m circle form a closed loop, also inside the 9 m
            // clear circle.
            Vector2[] ring = new Vector2[12];
            for (int i = 0; i < ring.Length; i++) {
                float around = i * Mathf.PI * 2f / ring.Length;
                ring[i] = new Vector2(Mathf.Cos(around), Mathf.Sin(around)) * 7.2f;
            }
            SoulWalk(0.8f, 0f, true, ring);

            GameObject brim = new GameObject("IoV_BrimSouls");
            brim.transform.SetParent(village, false);
            brim.AddComponent<BrimSouls>().village = true;

            // The trees, the slopes and the meadow go into the group every stage shares.
            parent = groupAll;
            Trees(kind);
            Slopes(kind);
            SpMeadow(kind);
            // Every frame, shared or per stage, is posed only now, after all its pieces were
            // placed relative to it.
            foreach (FramePose pose in frames) {
                pose.Frame.localPosition = pose.At;
                pose.Frame.localRotation = Quaternion.Euler(0f, pose.Yaw, 0f);
            }
            SpiritHomeToIslet();
            parent = village;

            // The altar stands at the plan's centre on the top of the square.
            SpiritAltarAt = new Vector3(0f, squareTop, 0f);
            PlaceNetworked("IoV_SpiritAltar", SpiritAltarAt, 0f);
            Plugin.Debug(
                $"Brim village: {frames.Count} frames, {HomePieces.Count} pieces of the player's house, {DoorPieces.Count} doors, altar at {SpiritAltarAt:F1}");
        }

        /// <returns>
        ///     The plan point at the village's scale.
        /// </returns>
        private static Vector2 At(float x, float z) {
            return new Vector2(x * planScale, z * planScale);
        }

        /// <summary>
        ///     Where a working soul waits: out in front of the house's door, set aside along its front.
        /// </summary>
        private static void Work(Vector2 at, Style style, float aside) {
            Vector2 outside = Door(at, style);
            Vector2 inward = (at - outside).normalized;
            Vector3 alongFront = Quaternion.Euler(0f, style.Yaw, 0f) * Vector3.right;
            // Each entry holds the spot in x,y and, in z,w, the unit direction from the doorsill
            // toward the house's centre.
            Vector2 spot = outside + inward * 0.6f + new Vector2(alongFront.x, alongFront.z) * aside;
            WorkSpots.Add(new Vector4(spot.x, spot.y, inward.x, inward.y));
        }

        /// <returns>
        ///     The house's doorsill in the plan, given its centre and its yaw, a step out past the front wall.
        /// </returns>
        private static Vector2 Door(Vector2 at, Style style) {
            // The front wall is at local -z. The sill is 1.5 m beyond it, so a 12 m long house has
            // it 7.5 m from the centre, turned by the yaw.
            Vector3 sill = Quaternion.Euler(0f, style.Yaw, 0f)
                             * new Vector3(0f, 0f, -style.Length * 0.5f - 1.5f);
            return at + new Vector2(sill.x, sill.z);
        }

        /// <returns>A new group under the given transform, active or not.</returns>
        private static Transform SpGroup(Transform under, string name, bool active) {
            GameObject group = new GameObject(name);
            group.transform.SetParent(under, false);
            // A group made inactive here keeps everything placed under it hidden.
            group.SetActive(active);
            return group.transform;
        }

        /// <returns>A new frame in the group, posed once the village is laid out.</returns>
        private static Transform Frame(Transform group, Vector3 at, float yaw) {
            GameObject frame = new GameObject("IoV_SpiritFrame");
            frame.transform.SetParent(group, false);
            frames.Add(new FramePose { Frame = frame.transform, At = at, Yaw = yaw });
            return frame.transform;
        }

        /// <returns>
        ///     A piece's width and height, rounded to half metres, and its thickness, measured once on a probe copy.
        /// </returns>
        private static Vector3 Size(string name) {
            Vector3 size;
            if (pieceSize.TryGetValue(name, out size)) {
                return size;
            }

            // The probe goes into the shared group and the caller's parent is put back. Size is
            // called from inside Building, where parent is a house frame.
            Transform keep = parent;
            parent = groupAll;
            GameObject probe = SpProp(new[] { name }, Vector3.zero, 0f, false, -1, false, false, null);
            parent = keep;
            // Used when the probe could not be made.
            size = new Vector3(2f, 2f, 0.2f);
            if (probe != null) {
                Bounds bounds = LocalBounds(probe);
                // Width and height are rounded to the nearest half metre, at least 0.5, and
                // thickness is left unrounded. A 3.9 m wide piece counts as 4.0. A 0.2 m height
                // rounds to 0 and so becomes 0.5.
                size = new Vector3(
                    Mathf.Max(0.5f, Mathf.Round(Mathf.Max(bounds.size.x, bounds.size.z) * 2f) / 2f),
                    Mathf.Max(0.5f, Mathf.Round(bounds.size.y * 2f) / 2f),
                    Mathf.Min(bounds.size.x, bounds.size.z));
                UnityEngine.Object.DestroyImmediate(probe);
                // Steps the count back so the throwaway probe is not reported among the parts
                // built.
                built--;
            }

            // The fallback size is cached too, so a piece the game lacks is probed only once.
            pieceSize[name] = size;
            Plugin.Debug($"Brim village: {name} is {size.x} x {size.y} m, {size.z.ToString("F2")} thick");
            return size;
        }

        /// <returns>The piece's name if the game has it, otherwise the stand-in.</returns>
        private static string Have(string name, string otherwise) {
            return Find(new[] { name }) != null ? name : otherwise;
        }

        /// <summary>
        ///     Raises a house at the highest ground under its footprint: the floor, the corners and the footing in the
        ///     shared group, then the walls, the roof, the inside and the outside once per stage, and the door pieces.
        /// </summary>
        private static void Building(Vector2 at, Style style) {
            float yaw = style.Yaw;
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            float length = style.Length;
            float width = style.Width;
            float level = float.MinValue;
            // Samples the ground every metre across the footprint, edges included, and the +0.01
            // keeps float drift from dropping the last row. A width of 8 gives nine columns from
            // -4 to 4. The floor then sits 0.08 m over the highest sample, so no corner sinks into
            // a slope.
            for (float x = -width * 0.5f; x <= width * 0.5f + 0.01f; x++) {
                for (float z = -length * 0.5f; z <= length * 0.5f + 0.01f; z++) {
                    Vector3 under = turn * new Vector3(x, 0f, z);
                    level = Mathf.Max(level, Height(at.x + under.x, at.y + under.z));
                }
            }
            level += 0.08f;
            // The footprint is padded 1.5 m on every side.
            occupied.Add(new Footprint {
                At = at, Yaw = yaw, Half = new Vector2(width * 0.5f + 1.5f, length * 0.5f + 1.5f)
            });
            Vector3 centre = new Vector3(at.x, level, at.y);

            string[] rows = new string[style.Rows.Length];
            float height = 0f;
            for (int i = 0; i < rows.Length; i++) {
                // A row piece the game lacks is built in Planks, and the wall height is the sum of
                // the row heights.
                rows[i] = Have(style.Rows[i], Planks);
                height += Size(rows[i]).y;
            }
            // These statics are set before the stage loop below, which lays the walls, roofs and
            // doorways.
            wallsTop = height;

            // The hall takes the dark gate as a pair of leaves; every other house a wooden door.
            GameObject gate = style.Trade == Trade.Hall ? SpiritsIslet.DarkGate() : null;
            Vector3 leaf = DoorSize(gate != null ? gate.name : "wood_door", gate != null ? 1f : DoorScale);
            // The gate pair is centred on the front wall, and a single door is offset by DoorX.
            doorAt = gate != null ? 0f : DoorX(width, Size(rows[0]).x);
            // A pair of leaves needs twice a leaf's width, and 0.04 m is added for clearance.
            // doorHigh stays 0.3 m under the wall top so the doorway never cuts through the roof
            // line.
            doorWide = (gate != null ? leaf.x * 2f : leaf.x) + 0.04f;
            doorHigh = Mathf.Min(leaf.y + 0.03f, height - 0.3f);
            Plugin.Debug(
                $"Brim village: {style.Trade}'s door {(gate != null ? gate.name + " (a pair)" : "wood_door")}, a leaf {leaf.ToString("F2")}, the doorway {doorWide.ToString("F2")} x {doorHigh.ToString("F2")}");

            parent = Frame(groupAll, centre, yaw);
            Floor(length, width, style.Floor);
            Corners(length, width, height);
            Footing(length, width, centre, turn);
            if (style.Trade == Trade.Home) {
                HomePlan(length, width);
            }

            for (int stage = 0; stage < 3; stage++) {
                parent = Frame(stageGroups[stage], centre, yaw);
                Walls(length, width, rows, stage);
                // && binds before ||. Stage 2 always gets gables and a roof with variant 0, stage
                // 1 only for the hall with variant 1, and stage 0 never.
                if (stage == 2 || stage == 1 && style.Trade == Trade.Hall) {
                    Gables(length, width, height, stage == 2 ? 0 : 1);
                    SpRoof(Have(style.Shingle, DarkRoof), Have(style.Cap, DarkCap), height, width * 0.5f + 0.15f,
                        -length * 0.5f, length * 0.5f);
                }
                Inside(style.Trade, stage, length, width);
                Outside(style.Trade, stage, length, width);
                if (stage > 0) {
                    Doorway(length, style.Light, stage == 2);
                }
            }

            if (style.Trade == Trade.Home) {
                homePose = new FramePose { At = centre, Yaw = yaw };
            }

            // One leaf on each side of the centre. The left one is turned 180° so the two mirror
            // each other. The early return keeps the hall from also getting a wooden door.
            if (gate != null) {
                foreach (float side in new[] { -1f, 1f }) {
                    DoorPieces.Add(new HomePiece {
                        Prefab = new[] { gate.name },
                        At = centre + turn * new Vector3(side * leaf.x * 0.5f, 0f, -length * 0.5f),
                        Yaw = yaw + (side < 0f ? 180f : 0f),
                        Scale = 1f
                    });
                }
                return;
            }

            DoorPieces.Add(new HomePiece {
                Prefab = new[] { "wood_door" },
                At = centre + turn * new Vector3(doorAt, 0f, -length * 0.5f),
                Yaw = yaw,
                Scale = DoorScale
            });
        }

        /// <returns>A door leaf's size, measured on a probe copy, at the given scale.</returns>
        private static Vector3 DoorSize(string name, float scale) {
            Transform keep = parent;
            parent = groupAll;
            GameObject probe = SpProp(new[] { name }, Vector3.zero, 0f, false, -1, false, false, null);
            parent = keep;
            if (probe == null) {
                // Used when the leaf could not be probed, scaled like a measured one.
                return new Vector3(1.6f, 2.5f, 0.2f) * scale;
            }

            Bounds bounds = LocalBounds(probe);
            UnityEngine.Object.DestroyImmediate(probe);
            built--;
            return new Vector3(bounds.size.x, bounds.size.y, bounds.size.z) * scale;
        }

        /// <summary>Tiles the house's floor with the given floor piece, or wood where the game lacks it.</summary>
        private static void Floor(float length, float width, string kind) {
            // A tile the game lacks falls back to wood_floor.
            string tile = Have(kind, "wood_floor");
            float step = Size(tile).x;
            // Tiles start half a step in from the edge. When the tile size does not divide the
            // floor, the last row may reach past the wall.
            for (float x = -width * 0.5f + step * 0.5f; x < width * 0.5f; x += step) {
                for (float z = -length * 0.5f + step * 0.5f; z < length * 0.5f; z += step) {
                    SpProp(new[] { tile }, new Vector3(x, 0f, z), 0f, true, 1, false, false, null);
                }
            }
        }

        /// <summary>A pole at each of the house's four corners, a little over the walls.</summary>
        private static void Corners(float length, float width, float height) {
            foreach (float x in new[] { -width * 0.5f, width * 0.5f }) {
                foreach (float z in new[] { -length * 0.5f, length * 0.5f }) {
                    // Each pole stands 0.3 m over the wall top.
                    Pole(new Vector3(x, 0f, z), height + 0.3f, 0);
                }
            }
        }

        /// <summary>
        ///     The charred fortress: a ring of ruined walls, four corner pillars, the grausten fort, two spawners and
        ///     a few piles and pots.
        /// </summary>
        private static void CharredFortress() {
            float ground = PlateauHeight - 0.05f;

            // The curtain: five walls on each of four sides, a broken one and a window one alternating, the middle
            // of the first side left open.
            string[] wall = { "Ashlands_Ruins_Wall_Broken3_4x6", "Ashlands_Ruins_Wall_Window_4x6_broken2" };
            // Four sides of five walls, 4 m apart at -8 to 8 and 10 m out. With the middle gap
            // that makes 19 pieces.
            for (int sideIndex = 0; sideIndex < 4; sideIndex++) {
                float side = sideIndex * 90f;
                for (int leg = -2;
                     leg <= 2;
                     leg++) {
                    if (sideIndex == 0 && leg == 0) {
                        continue;
                    }

                    Vector3 spot = Quaternion.Euler(0f, side, 0f)
                                    * new Vector3(leg * 4f, 0f, -10f);
                    // Now and then a fallen wall, pushed a little out past the line.
                    if ((((sideIndex * 5) + leg) + 10) % 7 == 3) {
                        At("Piece_grausten_wall_2x2", new Vector3(spot.x * 1.12f, PlateauHeight - 0.15f,
                            spot.z * 1.12f), new Vector3(0f, side + 20f, 85f));
                    } else {
                        // The +4 keeps the index non-negative. With sideIndex + leg as low as -2, a
                        // negative operand would give a negative remainder in C# and fail the
                        // lookup.
                        At(wall[(sideIndex + leg + 4) % 2], new Vector3(spot.x, ground, spot.z),
                            new Vector3(0f, side, 0f));
                    }
                }
            }

            // Four corner pillars: a base everywhere, a shaft on three of them, and a top on the last.
            for (int a = -1; a <= 1; a += 2) {
                for (int b = -1; b <= 1; b += 2) {
                    float x = a * 10.5f;
                    float z = b * 10.5f;
                    float top = Top(At("Ashlands_Fortress_Wall_Pillar_base", new Vector3(x, ground, z),
                        Vector3.zero), ground + 2f);
                    if (a > 0 || b > 0) {
                        top = Top(At("Ashlands_Fortress_Wall_Pillar", new Vector3(x, top, z), Vector3.zero),
                            top + 4f);
                    }

                    if (a > 0 && b > 0) {
                        At("Ashlands_Fortress_Wall_PillarTop", new Vector3(x, top, z), Vector3.zero);
                    }
                }
            }

            GraustenFort();

            // The garrison, and a few piles and pots left about.
            float unitRise = PlateauHeight + 0.2f;
            PlaceNetworked(IsletTier.SpawnerName("Charred_Melee"),
                new Vector3(-2.5f, unitRise, -8f), 0f);
            PlaceNetworked(IsletTier.SpawnerName("Charred_Archer"),
                new Vector3(8f, unitRise, 8f), 0f);
            Prop(new[] { "grausten_pile" }, new Vector2(-7f, -6f), 0f, 0.2f);
            Prop(new[] { "grausten_pile" }, new Vector2(7.5f, 5f), 80f, 0.2f);
            Prop(new[] { "ashland_pot1_red" }, new Vector2(6f, -7f), 0f, 0.02f);
            Prop(new[] { "ashland_pot2_green" }, new Vector2(-6.5f, 7f), 30f, 0.02f);
            Prop(new[] { "ashland_pot3_red" }, new Vector2(7f, -6.2f), 60f, 0.02f);
        }

        /// <summary>
        ///     The black marble spire: a base, two columns and a tip, each set on the top of the one below.
        /// </summary>
        private static void MarbleSpire() {
            float ground = PlateauHeight - 0.05f;
            // Each course is lifted the exact height of what stands under it, so the spire never floats.
            float top = Top(At("blackmarble_base_1", new Vector3(0f, ground, 0f), Vector3.zero),
                ground + 1f);
            top = Top(At("blackmarble_column_3", new Vector3(0f, top, 0f), Vector3.zero), top + 3f);
            top = Top(At("blackmarble_column_3", new Vector3(0f, top, 0f), Vector3.zero), top + 3f);
            At("blackmarble_tip", new Vector3(0f, top, 0f), Vector3.zero);
            Prop(new[] { "blackmarble_pile" }, new Vector2(1.6f, -1.2f), 30f, 0.2f);
            Prop(new[] { "blackmarble_head01", "blackmarble_pile" },
                new Vector2(-1.8f, 1f), 140f, 0.2f);
        }

        /// <summary>
        ///     The ruined watchtower: a stone room three courses high, broken at the top, with rubble about it.
        /// </summary>
        private static void WatchTower() {
            float ground = PlateauHeight - 0.05f;
            // First storey: the north wall and the two side walls, the south side left open.
            float wall = Top(At("stone_wall_4x2", new Vector3(0f, ground, 2f), Vector3.zero), ground + 2f);
            float west = Top(
                At("stone_wall_4x2", new Vector3(-2f, ground, 0f), new Vector3(0f, 90f, 0f)), ground + 2f);
            float east = Top(
                At("stone_wall_4x2", new Vector3(2f, ground, 0f), new Vector3(0f, 90f, 0f)), ground + 2f);
            // Two stones on the south side, and a third laid on one of them.
            float inner = Top(At("stone_wall_1x1", new Vector3(-1.5f, ground, -2f)), ground + 1f);
            At("stone_wall_1x1", new Vector3(1.5f, ground, -2f));
            At("stone_wall_1x1", new Vector3(-1.5f, inner, -2f));
            // Second storey on what it stands.
            wall = Top(At("stone_wall_4x2", new Vector3(0f, wall, 2f)), wall + 2f);
            west = Top(At("stone_wall_4x2", new Vector3(-2f, west, 0f), new Vector3(0f, 90f, 0f)),
                west + 2f);
            east = Top(At("stone_wall_4x2", new Vector3(2f, east, 0f), new Vector3(0f, 90f, 0f)),
                east + 2f);
            // The broken third: the north wall whole, the side walls only a half course.
            wall = Top(At("stone_wall_4x2", new Vector3(0f, wall, 2f)), wall + 2f);
            west = Top(At(Stone, new Vector3(-2f, west, 1f), new Vector3(0f, 90f, 0f)), west + 1f);
            At(Stone, new Vector3(2f, east, 1f), new Vector3(0f, 90f, 0f));
            float arch = Top(At(Stone, new Vector3(-1f, wall, 2f)), wall + 1f);
            At("stone_pillar", new Vector3(-1.6f, arch, 2f));
            // Fallen stones on the ground about the tower.
            At("stone_wall_1x1", new Vector3(3.4f, PlateauHeight - 0.15f, -1.6f),
                new Vector3(12f, 40f, 80f));
            At(Stone, new Vector3(-3.6f, PlateauHeight - 0.15f, -2.4f), new Vector3(80f, 70f, 0f));
            Prop(new[] { "stone_wall_1x1" }, new Vector2(0.6f, -3.6f), 30f, 0.2f);
        }

        /////////////////////////////////////////////// The sunken fleet

        /// <summary>
        ///     Builds the sunken fleet and registers it as a unique location offshore.
        /// </summary>
        private static void SunkenFleet() {
            tier = IsletTier.All[6];
            locationName = "IoV_Story_Graveyard";
            SetVariant(0);

            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            // Reset so the log reports only this location's parts.
            built = 0;
            missing = 0;

            try {
                FleetParts();
            } catch (Exception e) {
                // A part missing from the game must not stop the location from being registered anyway.
                Plugin.Log.LogError("The sunken fleet failed: " + e);
            }

            Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found");

            // Three spots are offered for the one site called for, and ZoneManager provides exactly one of them.
            LocationConfig config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.BiomeArea = Heightmap.BiomeArea.Median;
            config.Quantity = 3;
            config.Priotized = true;
            config.Unique = true;
            config.SnapToWater = true;
            config.RandomRotation = true;
            config.ClearArea = false;
            config.ExteriorRadius = FleetReach;
            // Under water, at least twenty metres down.
            config.MinAltitude = -1000f;
            config.MaxAltitude = -20f;
            config.MinTerrainDelta = 0f;
            config.MaxTerrainDelta = 1000f;
            // A few hundred metres further out than the tier's nearest, and no further than its farthest.
            config.MinDistance = tier.MinDistance + 300f;
            config.MaxDistance = tier.MaxDistance;
            config.Group = locationName;
            // Other sites of the same group must be at least 600 m away.
            config.MinDistanceFromSimilar = 600f;
            Location location = root.AddComponent<Location>();
            location.m_applyRandomDamage = false;
            // Matches the config's exterior radius.
            location.m_exteriorRadius = FleetReach;

            CustomLocation custom = new CustomLocation(root, false, config);
            ZoneManager.Instance.AddCustomLocation(custom);
            Plugin.Log.LogInfo($"Registered location {locationName} ({config.Quantity} possible spots, one is kept)");
        }

        /// <summary>
        ///     Places the fleet: for every wreck its bow, its mast, and, where it has one, its stern, then the
        ///     memorial stand.
        /// </summary>
        private static void FleetParts() {
            foreach (Wreck ship in Fleet) {
                Vector2 bow = Polar(ship.Deg, ship.Out);
                // A unit step along the ship's length, at the heading 90 - Yaw.
                Vector2 ahead = Polar(90f - ship.Yaw, 1f);
                Sunk(new[] { "shipwreck_vikingship_front", "shipwreck_karve_bow" }, bow,
                    new Vector3(ship.Pitch, ship.Yaw, ship.Roll), ship.BowTop);
                // The mast lies behind the bow and off to one side.
                Vector2 mast = bow - ahead * 4f + new Vector2(ahead.y, -ahead.x) * 1.5f;
                SunkFoot(new[] { "shipwreck_vikingship_mast1" }, mast,
                    new Vector3(ship.MastLean, ship.Yaw + 70f, ship.MastLean * 0.4f), -2.5f, 1.6f);
                if (ship.Stern) {
                    // The stern piece lies 11 m back along the same line.
                    Sunk(new[] { "shipwreck_vikingship_rear", "shipwreck_karve_stern" }, bow - ahead * 11f,
                        new Vector3(-ship.Pitch * 0.6f, ship.Yaw, -ship.Roll), 1.6f);
                }
            }

            PlaceNetworked("IoV_Story_GraveyardStand", Vector3.zero, 0f);
        }

        /// <summary>
        ///     Places a wreck piece by its foot: the first of its names that the game has, at a plan point, with its
        ///     own euler and scale, its foot at the given height.
        /// </summary>
        private static void SunkFoot(string[] names, Vector2 at, Vector3 euler, float foot, float scale) {
            GameObject piece = Copy(names, euler, 0f, true);
            if (piece == null) {
                return;
            }

            // A scale of exactly 1 leaves the prefab's scale as it is.
            if (scale != 1f) {
                piece.transform.localScale = piece.transform.localScale * scale;
            }

            Bounds bounds = LocalBounds(piece);
            // false places by the foot. Sunk passes true to place by the top.
            Move(piece, bounds, new Vector3(at.x, foot, at.y), false);
            Plugin.Debug(
                $"{locationName}: {piece.name} at {at:F0}, {bounds.size:F1} m, its top " +
                $"{foot + bounds.size.y:F1} m over the water");
        }

        /// <summary>
        ///     Places a wreck piece: the first of its names that the game has, at a plan point, with its own euler,
        ///     its effects and sounds muted, and its top at the given height.
        /// </summary>
        private static void Sunk(string[] names, Vector2 at, Vector3 euler, float top, float scale = 1f) {
            GameObject piece = Copy(names, euler, 0f, true);
            if (piece == null) {
                return;
            }

            // Child effects are switched off, but never the piece's own object, which would hide
            // the whole wreck.
            foreach (ParticleSystem particle in piece.GetComponentsInChildren<ParticleSystem>(true)) {
                if (particle.gameObject != piece) {
                    particle.gameObject.SetActive(false);
                }
            }

            // Includes audio on inactive children, so nothing starts playing when they are enabled
            // later.
            foreach (AudioSource audio in piece.GetComponentsInChildren<AudioSource>(true)) {
                audio.enabled = false;
            }

            if (scale != 1f) {
                piece.transform.localScale = piece.transform.localScale * scale;
            }

            Bounds bounds = LocalBounds(piece);
            Move(piece, bounds, new Vector3(at.x, top, at.y), true);
            Plugin.Debug(
                $"{locationName}: {piece.name} at {at:F0}, {bounds.size:F1} m, {bounds.size.y - top:F1} m under the water");
        }

        /////////////////////////////////////////// The Isle of Spirits

        /// <summary>Registers the Isle of Spirits as a location the mod always fills once.</summary>
        internal static void RegisterSpiritsIslet() {
            BuildLarge(SpiritsKind, SpiritsName, true, 0, false);
        }
    }
}
