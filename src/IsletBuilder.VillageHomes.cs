/*
 * Furnishes a village built on an islet: sconces, tables along walls with food, drink and benches,
 * yard work outside trade houses, beds and chests in homes, doorway lights, rubble, item stands
 * and banners on hall walls, spits over fires, and the central square. Most placements follow one
 * pattern: spawn a prefab with SpProp at a local point, measure it with LocalBounds, and turn it a
 * quarter round if its long side lies the wrong way. It is then zeroed and set back at its point
 * with Move, and finally nudged flush to a wall or onto the ground. The methods share static
 * state: `parent` is the transform new pieces go under, `root` is the space bounds are measured
 * in, `built` counts placed pieces, and `villageRandom` and `frames` are also shared. A method
 * that swaps `parent` restores it, or Square leaves it on a stage group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Works out once which way, on the flat, the wall sconce leans out from its wall, and
        /// caches the answer; a zero result means the lean couldn't be told.
        /// </summary>
        private static Vector3 SconceLean()
        {
            if (sconceMeasured) return sconceLean;
            // Marked as measured before any work, so a missing prefab or a failed probe isn't
            // tried again on later calls.
            sconceMeasured = true;
            GameObject g = Find(SconceNames);
            if (g == null)
            {
                Plugin.Log.LogWarning("Brim village: the game has no sconce (piece_walltorch); standing torches by the walls instead");
                return sconceLean;
            }
            // The probe goes under groupAll for the moment, and the caller's parent is put back at
            // once so its later pieces land in the right group.
            Transform old = parent;
            parent = groupAll;
            GameObject probe = SpProp(SconceNames, Vector3.zero, 0f, false, -1, true, false, null);
            parent = old;
            if (probe == null) return sconceLean;
            Bounds body = LocalBounds(probe);
            Vector3 flame = Vector3.zero, fromSnaps = Vector3.zero;
            Light light = probe.GetComponentInChildren<Light>(true);
            // The light's offset from the middle of the body, both in the root's space, points
            // from the wall out towards the flame.
            if (light != null)
                flame = root.transform.InverseTransformPoint(light.transform.position) - body.center;
            // Only the horizontal part matters; a flame above the middle says nothing about which
            // way the sconce leans.
            flame.y = 0f;
            // Fallback: the snap points sit where the sconce meets the wall, so the line from
            // their average to the body's middle also points out of the wall.
            List<Vector3> pegs = SnapPoints(g);
            if (pegs.Count > 0)
            {
                Vector3 sum = Vector3.zero;
                foreach (Vector3 p in pegs) sum += p;
                sum /= pegs.Count;
                // The snap average is in the prefab's own space, so it is taken through the probe
                // into world space and then into the root's space, matching `body`.
                fromSnaps = body.center - root.transform.InverseTransformPoint(probe.transform.TransformPoint(sum));
                fromSnaps.y = 0f;
            }
            UnityEngine.Object.DestroyImmediate(probe);
            // The probe was only for measuring, so it is removed and the built count stepped back
            // to leave it uncounted.
            built--;
            // The flame is preferred and the snaps come second; each must be longer than 5 cm to
            // count. A flame offset of (0.3, 0, 0) gives a lean of (1, 0, 0).
            sconceLean = flame.magnitude > 0.05f ? flame.normalized
                      : fromSnaps.magnitude > 0.05f ? fromSnaps.normalized : Vector3.zero;
            Plugin.Debug("Brim village: the sconce is " + body.size.ToString("F2") + "; out from its middle to its flame " + flame.ToString("F2")
                         + ", from its " + pegs.Count + " snap points to its middle " + fromSnaps.ToString("F2")
                         + "; leans out along " + sconceLean.ToString("F2"));
            if (sconceLean == Vector3.zero)
                Plugin.Log.LogWarning("Brim village: can't tell which way the sconce leans; standing torches by the walls instead");
            return sconceLean;
        }

        // A placed thing whose long side runs along z is turned a quarter round,
        // so it runs along x, and set back at `at`.
        private static void SpAlongX(GameObject go, Vector3 at)
        {
            if (go == null) return;
            Bounds body = LocalBounds(go);
            // Only a thing deeper along z than along x is turned; a square one is left as it is.
            if (body.size.z <= body.size.x) return;
            go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
            // Zeroing the position before Move lets the turned bounds be set afresh at `at`, not
            // offset by the old place.
            go.transform.localPosition = Vector3.zero;
            Move(go, LocalBounds(go), at, false);
        }

        // A run of things along a wall: `wall` the way the wall lies on x
        // (+1 or -1), `side` its distance from the middle.  The run starts at
        // `from` and goes towards -z; a thing that would reach past `to` is
        // taken away and the run stops.  Each table is laid and gets a bench.
        private static void Along(Thing[] things, float wall, float side,
                                  float from, float to)
        {
            float front = from;
            int j = 0;
            foreach (Thing thing in things)
            {
                // A first guess 1 m in from the wall and 1 m back from the front; the thing is
                // pushed to the wall and to `front` below.
                var at = new Vector3(wall * (side - 1f), 0f, front - 1f);
                GameObject go = SpProp(thing.Names, at,
                    thing.Table ? 0f : thing.Yaw, false, -1, false, false, null);
                if (go == null) continue;
                if (thing.Table) SpAlongZ(go, at);
                SpAgainst(go, new Vector3(wall, 0f, 0f), side - 0.15f);
                Bounds body = LocalBounds(go);
                // Slides the thing along z so its +z face sits exactly at `front`.
                go.transform.localPosition += new Vector3(0f, 0f, front - body.max.z);
                body = LocalBounds(go);
                // With `from` 4 and a 2.4 m table, its -z end is at 1.6; if `to` is 2, the table
                // is removed, uncounted, and no later thing in the list is tried.
                if (body.min.z < to)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                    built--;
                    return;
                }
                // The next thing starts 0.35 m past this one's -z end.
                front = body.min.z - 0.35f;
                if (thing.Table)
                {
                    // Each table on this wall gets its own k, starting at 7. The first long one (k
                    // 7, odd) gets rows of tankards, and the next (k 8) gets a feast.
                    SpLaid(go, j++ + 7);
                    // The bench stands on the room side of the table, the table's width plus 0.7 m
                    // in from the wall face, level with the table's middle along z.
                    SpSeat(new[] { "piece_bench01" },
                        new Vector3(wall * (side - 0.15f) - wall * (body.size.x + 0.7f), 0f, body.center.z),
                        new Vector3(wall, 0f, 0f));
                }
            }
        }

        // The yard work of a trade outside its house, set against an outer
        // wall: a wood stack at first, later what the trade needs.
        private static void Outside(Trade trade, int stage, float length, float width)
        {
            // The hall and the home have no yard, and no trade has one at stage 0.
            if (trade == Trade.Hall || trade == Trade.Home || stage == 0) return;
            // `off` is the outer face of a side wall, half the house's width plus 0.15 m out from
            // the middle.
            float off = width * 0.5f + 0.15f;
            // At stage 1 every trade with a yard gets a single wood stack by the +x wall.
            if (stage == 1)
            {
                Out(SpProp(new[] { "wood_stack" }, new Vector3(off + 1f, 0f, 1.0f), 0f,
                    false, -1, false, false, null), +1f, off);
                return;
            }
            // From stage 2 each named trade gets its own things; a trade not named here gets
            // nothing beyond stage 1.
            switch (trade)
            {
                case Trade.Smith:
                    Out(SpProp(new[] { "wood_stack" }, new Vector3(off + 1f, 0f, 1.5f), 0f, false, -1, false, false, null), +1f, off);
                    Out(SpProp(new[] { "wood_core_stack", "wood_stack" }, new Vector3(off + 1f, 0f, -1.4f), 0f, false, -1, false, false, null), +1f, off);
                    break;
                // The weaver's hives are the only yard things set by the -x wall.
                case Trade.Weaver:
                    Out(SpProp(new[] { "piece_beehive" }, new Vector3(-off - 1f, 0f, 1.5f), 90f, false, -1, false, false, null), -1f, off);
                    Out(SpProp(new[] { "piece_beehive" }, new Vector3(-off - 1f, 0f, -0.5f), 90f, false, -1, false, false, null), -1f, off);
                    break;
                case Trade.Fisher:
                    Out(SpProp(new[] { "barrell" }, new Vector3(off + 1f, 0f, -1.5f), 0f, false, -1, false, false, null), +1f, off);
                    Out(SpProp(new[] { "wood_stack" }, new Vector3(off + 1f, 0f, 1.2f), 90f, false, -1, false, false, null), +1f, off);
                    break;
                case Trade.Brewer:
                    // Three barrels, each yawed by its z times 40: -80, -32 and 16 degrees.
                    foreach (float z in new[] { -2.0f, -0.8f, 0.4f })
                        Out(SpProp(new[] { "barrell" }, new Vector3(off + 1f, 0f, z), z * 40f,
                            false, -1, false, false, null), +1f, off);
                    break;
            }
        }

        // Moves a placed thing to just outside the wall on `side`, then down
        // onto the ground beneath its house's frame.
        private static void Out(GameObject go, float side, float wall)
        {
            if (go == null) return;
            Bounds body = LocalBounds(go);
            // `edge` is the thing's near face towards the house: its min x on the +x side, and its
            // max x (negated) on the -x side.
            float edge = side > 0f ? body.min.x : -body.max.x;
            // Puts the near face 0.12 m beyond the wall. For side +1, wall 2.65 and min x 3.4, the
            // shift is 2.77 - 3.4 = -0.63.
            go.transform.localPosition += new Vector3(side * (wall + 0.12f - edge), 0f, 0f);
            // Grounds the thing by the pose of the frame that is the current parent; only the
            // first match is used, and with no match the thing stays at its height.
            foreach (FramePose fp in frames)
            {
                if (fp.Frame != parent)
                    continue;
                body = LocalBounds(go);
                // The thing's middle, turned by the frame's yaw and added to the frame's point,
                // gives the spot to test the ground at.
                Vector3 placed = fp.At + Quaternion.Euler(0f, fp.Yaw, 0f)
                                         * new Vector3(body.center.x, 0f, body.center.z);
                // The lowest ground within 0.4 of the thing's larger footprint side, less 5 cm, so
                // no corner is left hanging over a dip.
                float floor = GroundMin(placed.x, placed.z, 0.4f * Mathf.Max(body.size.x, body.size.z)) - 0.05f;
                // The lift brings the thing's bottom to that floor, measured from the frame's
                // height.
                float lift = floor - fp.At.y - body.min.y;
                go.transform.localPosition += Vector3.up * lift;
                Plugin.Debug("Brim village: " + go.name + " outside a house set on the ground, "
                             + lift.ToString("F2") + " m");
                return;
            }
        }

        // The home's pieces in the house's own space: a bed against each side
        // wall at the +z end, and two chests along the +x wall.
        private static void HomePlan(float length, float width)
        {
            // `reach` and `across` are the inner half-length and half-width, 0.15 m inside the
            // walls.
            float reach = length * 0.5f - 0.15f;
            float across = width * 0.5f - 0.15f;
            // Cleared first, so a second plan doesn't pile onto the first.
            homeLocal.Clear();
            var bed = HomeSize("bed");
            var chest = HomeSize("piece_chest");
            // The bed's short and long sides, whichever way the prefab happens to lie.
            float bedWidth = Mathf.Min(bed.x, bed.z), bedlong = Mathf.Max(bed.x, bed.z);
            // With width 6, length 8 and a 1.4 x 2.4 bed, the beds stand at x ±(2.85 - 0.7 - 0.05)
            // = ±2.1 and z 3.85 - 1.2 - 0.05 = 2.6, 5 cm off the walls.
            foreach (float s in new[] { -1f, +1f })
                homeLocal.Add(new HomePiece
                {
                    Prefab = new[] { "bed" },
                    At = new Vector3(s * (across - bedWidth * 0.5f - 0.05f), 0f,
                                     reach - bedlong * 0.5f - 0.05f),
                    AlongZ = true, Yaw = 180f,
                });
            // A chest with no measurable z depth is taken as 0.8 m deep; both chests stand 5 cm
            // off the +x wall, at z 0.6 and -1.2.
            float chestlong = chest.z > 0.05f ? chest.z : 0.8f;
            foreach (float z in new[] { 0.6f, -1.2f })
                homeLocal.Add(new HomePiece
                {
                    Prefab = new[] { "piece_chest", "piece_chest_wood" },
                    At = new Vector3(across - chestlong * 0.5f - 0.05f, 0f, z),
                    Yaw = -90f,
                });
        }

        /// <summary>
        /// The size of a named prefab, or 1.4 x 1 x 2.4 m when the game has no such prefab.
        /// </summary>
        private static Vector3 HomeSize(string name)
        {
            GameObject go = Find(new[] { name });
            return go != null ? SpiritsIslet.OwnSize(go) : new Vector3(1.4f, 1f, 2.4f);
        }

        /// <summary>
        /// Lights by the door at the -z end, 0.8 m beyond the front wall; nothing is placed when no
        /// light is given.
        /// </summary>
        private static void Doorway(float length, string[] light, bool lit)
        {
            if (light == null) return;
            bool wide = doorWide > 3f;
            // A door wider than 3 m gets a light on each side, and a narrower one gets a single
            // light on the side its middle leans to (-x when doorAt is 0 or less).
            foreach (float side in wide ? new[] { -1f, +1f } : new[] { doorAt <= 0f ? -1f : +1f })
                SpProp(light, new Vector3(doorAt + side * (doorWide * 0.5f + 0.7f), 0f,
                                          -length * 0.5f - 0.8f),
                    0f, false, -1, lit, !lit, null);
        }

        /// <summary>
        /// Scatters n random things within the house's floor, kept 1 m in from each side. They
        /// cycle rock, pile, bush by i mod 3, and each draw moves the shared villageRandom on.
        /// </summary>
        private static void Rubble(float length, float width, int n)
        {
            for (int i = 0; i < n; i++)
            {
                float x = (float)(villageRandom.NextDouble() - 0.5) * (width - 2f);
                float z = (float)(villageRandom.NextDouble() - 0.5) * (length - 2f);
                float yaw = (float)villageRandom.NextDouble() * 360f;
                switch (i % 3)
                {
                    case 0:
                        // Rocks are sunk 0.3 m and sized to 1.1 m on their longest side.
                        Sized(SpProp(new[] { "Rock_3", "rock1" }, new Vector3(x, -0.3f, z),
                                     yaw, false, -1, false, false, null), 1.1f, new Vector3(x, -0.3f, z));
                        break;
                    case 1:
                        SpProp(new[] { "wood_stack", "stone_pile" }, new Vector3(x, 0f, z),
                               yaw, false, 2, false, false, null);
                        break;
                    default:
                        // Bushes come at i = 2, 5, 8…, so they alternate: Bush01 at 2 and 8,
                        // Bush02_en at 5.
                        SpPlant(i % 2 == 0 ? "Bush01" : "Bush02_en", x, 0f, z, yaw, 0.1f);
                        break;
                }
            }
        }

        /// <summary>
        /// A wood stack near the -x wall at the +z end, and a stone pile near the +x wall at the
        /// middle.
        /// </summary>
        private static void Piles(float length, float width)
        {
            SpProp(new[] { "wood_stack" }, new Vector3(-width * 0.5f + 1.2f, 0f, length * 0.5f - 1.5f),
                   90f, false, -1, false, false, null);
            SpProp(new[] { "stone_pile" }, new Vector3(width * 0.5f - 1.3f, 0f, 0f),
                   0f, false, -1, false, false, null);
        }

        // Scales a placed game prefab so its longest side is 'size'.
        private static void Sized(GameObject go, float size, Vector3 at)
        {
            if (go == null) return;
            Bounds b = LocalBounds(go);
            float major = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
            // Bounds under 1 cm are left unscaled to avoid dividing by nearly zero; a 2.2 m rock
            // sized to 1.1 is halved.
            if (major > 0.01f) go.transform.localScale *= size / major;
            go.transform.localPosition = Vector3.zero;
            Move(go, LocalBounds(go), at, false);
        }

        // Lays a table: a long one, every other time, gets two rows of
        // tankards down its length; otherwise a long one gets a feast down its
        // middle, and tankards stand near its ends on either side (a short
        // table has them on one side only).
        private static void SpLaid(GameObject table, int k)
        {
            if (table == null) return;
            Bounds b = LocalBounds(table);
            // Things are set on the top of the solid bounds, while the footprint comes from the
            // full local bounds.
            Bounds solid = SolidBounds(table);
            float top = solid.max.y;
            bool longZ = b.size.z >= b.size.x;
            float along = Mathf.Max(b.size.x, b.size.z);
            float across = Mathf.Min(b.size.x, b.size.z);
            var mid = new Vector3(b.center.x, top, b.center.z);

            // Only tables at least 3 m long with an odd k get the rows, and they get nothing else.
            if (along >= 3f && k % 2 == 1)
            {
                int n = 0;
                // Tankards every 0.75 m, from 0.5 m in at one end to 0.3 m short of the other, at
                // ±0.3 of the width. A 3.6 m table gives x = -1.3, -0.55, 0.2, 0.95, so 8
                // tankards.
                for (float x = -along * 0.5f + 0.5f; x < along * 0.5f - 0.3f; x += 0.75f)
                    foreach (float side in new[] { -0.3f, +0.3f })
                    {
                        Vector3 at = mid + (longZ ? new Vector3(side * across, 0f, x)
                                                  : new Vector3(x, 0f, side * across));
                        // When (n + k) mod 5 is 2, the second tankard name is tried first, with
                        // the first as a fallback; yaws vary by k and n.
                        SpQuiet(SpProp(new[] { (n + k) % 5 == 2 ? TankardNames[1] : TankardNames[0], TankardNames[0] },
                                       at, k * 31f + n * 67f, false, -1, false, false, null));
                        n++;
                    }
                return;
            }
            // Long tables with an even k get a feast, falling back to the first feast name if the
            // game lacks the chosen one.
            if (along >= 3f)
            {
                string feast = FeastNames[k % FeastNames.Length];
                if (Find(new[] { feast }) == null) feast = FeastNames[0];
                // A feast whose long side runs across the table is turned a
                // quarter round.
                GameObject dish = SpProp(new[] { feast }, mid, 0f, false, -1, false, false, FullFeast);
                Bounds fb = dish != null ? LocalBounds(dish) : default(Bounds);
                if (dish != null && (fb.size.z >= fb.size.x) != longZ)
                {
                    dish.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * dish.transform.localRotation;
                    dish.transform.localPosition = Vector3.zero;
                    Move(dish, LocalBounds(dish), mid, false);
                }
                SpQuiet(dish);
            }
            // Tankards go at most 2.2 m from the middle and at most 0.45 m to the side. On a 2 x 1
            // table that gives 0.5 and 0.2.
            float away = Mathf.Min(2.2f, along * 0.5f - 0.5f);
            float back = Mathf.Min(0.45f, across * 0.5f - 0.3f);
            int n2 = 0;
            foreach (float x in new[] { -away, +away })
                foreach (float side in new[] { -back, +back })
                {
                    // On a short table every odd n2, which is the +back side, is skipped, so
                    // tankards stand at both ends on the -back side only.
                    if (along < 3f && n2 % 2 == 1) { n2++; continue; }
                    Vector3 at = mid + (longZ ? new Vector3(side, 0f, x) : new Vector3(x, 0f, side));
                    SpQuiet(SpProp(new[] { (n2 + k) % 4 == 3 ? TankardNames[1] : TankardNames[0], TankardNames[0] },
                                   at, k * 47f + n2 * 83f, false, -1, false, false, null));
                    n2++;
                }
        }

        // The hall's table: the feast down its middle, plates and then
        // tankards beyond each end of the feast where the table is long
        // enough, and tankards along both sides of the feast where the table
        // is wide enough.
        private static void SpFeastTable(GameObject table, int k)
        {
            if (table == null) return;
            Bounds b = LocalBounds(table);
            Bounds solid = SolidBounds(table);
            float top = solid.max.y;
            bool longZ = b.size.z >= b.size.x;
            float along = Mathf.Max(b.size.x, b.size.z);
            float across = Mathf.Min(b.size.x, b.size.z);
            var mid = new Vector3(b.center.x, top, b.center.z);

            string feast = FeastNames[k % FeastNames.Length];
            if (Find(new[] { feast }) == null) feast = FeastNames[0];
            GameObject dish = SpProp(new[] { feast }, mid, 0f, false, -1, false, false, FullFeast);
            // The feast's half-length and half-width, with these values kept when there is no
            // dish.
            float ex = 1.75f, ez = 0.5f;
            if (dish != null)
            {
                Bounds fb = LocalBounds(dish);
                if ((fb.size.z >= fb.size.x) != longZ)
                {
                    dish.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * dish.transform.localRotation;
                    dish.transform.localPosition = Vector3.zero;
                    Move(dish, LocalBounds(dish), mid, false);
                    fb = LocalBounds(dish);
                }
                // `ex` runs along the table and `ez` across it, read from the feast after it has
                // been turned to match.
                ex = longZ ? fb.extents.z : fb.extents.x;
                ez = longZ ? fb.extents.x : fb.extents.z;
                SpQuiet(dish);
            }
            // `ends` and `sides` are the usable half-length and half-width, 0.2 and 0.12 m inside
            // the edges.
            float ends = along * 0.5f - 0.2f;
            float sides = across * 0.5f - 0.12f;
            float platesStrip = Mathf.Min(0.35f, sides - 0.25f);
            float tankardsStrip = Mathf.Min(0.45f, sides - 0.1f);
            int n = 0;
            foreach (float end in new[] { -1f, +1f })
            {
                // Plates stand 0.4 m past the feast's end, with tankards 0.65 m beyond them. On a
                // 6 m table with ex 1.75, ends is 2.8: plates fit (2.4 < 2.8) but tankards don't
                // (2.9).
                float plateFront = ex + 0.4f, tankardRow = plateFront + 0.65f;
                if (plateFront + 0.25f < ends)
                    foreach (float aside in new[] { -platesStrip, +platesStrip })
                    {
                        // TableFood entries are name lists, picked in turn by k and n.
                        SpQuiet(SpProp(TableFood[(k * 3 + n) % TableFood.Length],
                                       OnBoard(mid, longZ, end * plateFront, aside),
                                       k * 53f + n * 71f, false, -1, false, false, null));
                        n++;
                    }
                if (tankardRow + 0.1f < ends)
                    foreach (float aside in new[] { -tankardsStrip, +tankardsStrip })
                    {
                        SpQuiet(SpProp(new[] { (n + k) % 4 == 3 ? TankardNames[1] : TankardNames[0], TankardNames[0] },
                                       OnBoard(mid, longZ, end * tankardRow, aside),
                                       k * 47f + n * 83f, false, -1, false, false, null));
                        n++;
                    }
            }
            // The gap between the feast's side and the table's edge; if it is over 0.2 m, tankards
            // go down its middle.
            float ringStrip = sides - ez;
            if (ringStrip > 0.2f)
                for (float a = -ex + 0.4f; a <= ex - 0.39f; a += 0.8f)
                    foreach (float aside in new[] { -1f, +1f })
                    {
                        SpQuiet(SpProp(new[] { TankardNames[0] },
                                       OnBoard(mid, longZ, a, aside * (ez + ringStrip * 0.5f)),
                                       k * 29f + n * 61f, false, -1, false, false, null));
                        n++;
                    }
            Plugin.Debug("Brim village: a hall table " + along.ToString("F1") + " x " + across.ToString("F1") + " m, its feast "
                         + (ex * 2f).ToString("F1") + " x " + (ez * 2f).ToString("F1") + " m, " + n + " dishes and drinks round it");
        }

        // A point `a` along the table and `c` across it, from its middle.
        private static Vector3 OnBoard(Vector3 middle, bool longZ, float a, float c)
        {
            return middle + (longZ ? new Vector3(c, 0f, a) : new Vector3(a, 0f, c));
        }

        // An item stand against a wall (`n` the way out to it, `inner` its
        // distance), `along` the wall and `y` up, showing the first of `names`
        // that has an attach point.
        private static GameObject SpOnStand(string[] names, Vector3 n, float inner, float y,
                                            float along)
        {
            Transform att = null;
            string have = null;
            // The first name whose prefab has a child called "attach" is shown; later names aren't
            // looked at.
            foreach (string name in names)
            {
                var p = PrefabManager.Instance.GetPrefab(name);
                var a = p != null ? p.transform.Find("attach") : null;
                if (a != null)
                {
                    att = a;
                    have = name;
                    break;
                }
            }
            if (att == null)
            {
                Plugin.Debug("Brim village: none of " + string.Join(", ", names) + " can be shown on a stand");
                return null;
            }
            // `wide` runs along the wall: along z for a wall facing x, otherwise along x.
            Vector3 wide = Mathf.Abs(n.x) > 0.5f ? Vector3.forward : Vector3.right;
            // Starts 6 cm short of the wall, then is pushed flush below.
            var at = n * (inner - 0.06f) + wide * along + Vector3.up * y;
            // Turned so its thin side faces the wall and its holder faces into
            // the room.
            Transform attach = null;
            GameObject go = SpProp(new[] { "itemstand" }, at, 0f, false, -1, false, false,
                stand => { var s = stand.GetComponent<ItemStand>(); if (s != null) attach = s.m_attachOther; });
            if (go == null) return null;
            // A stand deeper towards the wall than it is wide along it is turned a quarter round.
            float depth = Vector3.Dot(LocalBounds(go).size, Abs(n));
            if (depth > Vector3.Dot(LocalBounds(go).size, wide))
            {
                go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
                go.transform.localPosition = Vector3.zero;
                Move(go, LocalBounds(go), at, false);
            }
            if (attach != null)
            {
                Vector3 attachAt = root.transform.InverseTransformPoint(attach.position);
                Bounds bounds = LocalBounds(go);
                // A holder on the wall side of the middle (n points out to the wall) means the
                // stand faces the wall, so it is turned half round.
                if (Vector3.Dot(attachAt - bounds.center, n) > 0f)
                {
                    go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * go.transform.localRotation;
                    go.transform.localPosition = Vector3.zero;
                    Move(go, LocalBounds(go), at, false);
                }
            }
            Bounds b = LocalBounds(go);
            // The outer face is the middle's distance along n plus the extent along n; the stand
            // moves so that face sits at `inner`. For n = +x, inner 5, centre x 4.7 and extent
            // 0.1, the shift is 0.2.
            go.transform.localPosition += n * (inner - (Vector3.Dot(b.center, n) + Vector3.Dot(b.extents, Abs(n))));
            string wall = n.x > 0.5f ? "right" : n.x < -0.5f ? "left" : n.z > 0.5f ? "back" : "front";
            Transform holder = attach != null ? attach : go.transform;
            Transform attachObj = att.Find("attachobj");
            // A copy of the item's shown part, or of its whole attach child, goes under the holder
            // and keeps the attach child's local pose.
            GameObject shown = UnityEngine.Object.Instantiate(attachObj != null ? attachObj.gameObject : att.gameObject,
                                                              holder, false);
            // With no holder, the copy sits 0.15 m out along the stand's own z.
            shown.transform.localPosition = attach != null ? att.localPosition : new Vector3(0f, 0f, 0.15f);
            shown.transform.localRotation = att.localRotation;
            shown.transform.localScale = att.localScale;
            shown.SetActive(true);
            Strip(shown);
            SpQuiet(shown);
            shown.name = "IoV_OnStand:" + have;
            // The copy is made here rather than through SpProp, so it is counted by hand.
            built++;
            Plugin.Debug("Brim village: " + have + " on a stand by the hall's " + wall + " wall, "
                         + along.ToString("F1") + " m along");
            return shown;
        }

        /// <summary>
        /// Sizes along a direction are taken with its absolute value, so -x and +x walls measure
        /// alike.
        /// </summary>
        private static Vector3 Abs(Vector3 v)
        {
            return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
        }

        /// <summary>
        /// A banner hung on a wall with its top near `top`, falling back to piece_banner01 if
        /// `name` is missing.
        /// </summary>
        private static GameObject SpBannerOn(string name, Vector3 n, float inner, float top,
                                             float along)
        {
            Vector3 wide = Mathf.Abs(n.x) > 0.5f ? Vector3.forward : Vector3.right;
            var at = n * (inner - 0.1f) + wide * along + Vector3.up * top;
            GameObject go = SpProp(new[] { name, "piece_banner01" }, at, 0f, true, -1, false, false, null);
            if (go == null) return null;
            // Banners hang flat, so turned the way that brings it flat against the wall.
            Bounds before = LocalBounds(go);
            if (Vector3.Dot(before.size, Abs(n)) > Vector3.Dot(LocalBounds(go).size, wide))
            {
                go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
                go.transform.localPosition = Vector3.zero;
                Move(go, LocalBounds(go), at, true);
            }
            Bounds b = LocalBounds(go);
            // Pushed along n so its outer face meets `inner`, as with the item stand.
            go.transform.localPosition += n * (inner - (Vector3.Dot(b.center, n) + Vector3.Dot(b.extents, Abs(n))));
            return go;
        }

        // An open hearth, lit, laid along z.
        private static GameObject Hearth(Vector3 at)
        {
            GameObject h = SpProp(new[] { "hearth" }, at, 0f, false, -1, true, false, null);
            SpAlongZ(h, at);
            return h;
        }

        // A cooking station over a fire with meat on it (an iron one over a
        // hearth when the game has it), laid along z when asked, otherwise
        // along the fire's long side.
        private static void SpSpit(GameObject fire, int k, string[] items = null, bool alongZ = false)
        {
            if (fire == null) return;
            Bounds fb = LocalBounds(fire);
            // The station is set at the fire's foot, under its middle.
            var at = new Vector3(fb.center.x, fb.min.y, fb.center.z);
            // A fire named as a hearth takes the iron station if the game has it, else the plain
            // one.
            bool hearth = fire.name.StartsWith("hearth");
            GameObject station = SpProp(hearth ? new[] { "piece_cookingstation_iron", "piece_cookingstation" }
                                               : new[] { "piece_cookingstation" },
                at, 0f, false, -1, false, false,
                go =>
                {
                    if (items == null) Meat(go, k);
                    else MeatOn(go, items, k);
                });
            if (station == null) return;
            Bounds b = LocalBounds(station);
            // Asked for z, the station turns when it is wider on x. Otherwise it turns when its
            // long side differs from the fire's: a 2 x 1 fire with a 0.6 x 1.4 station is turned.
            bool across = alongZ
                ? b.size.x > b.size.z
                : b.size.x > b.size.z != fb.size.x > fb.size.z;
            if (across)
            {
                station.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * station.transform.localRotation;
                station.transform.localPosition = Vector3.zero;
                Move(station, LocalBounds(station), at, false);
            }
        }

        // Takes the colliders off a placed thing and stills its particles.
        private static void SpQuiet(GameObject go)
        {
            if (go == null) return;
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.DestroyImmediate(c);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var emission = ps.emission;
                // Turning off both emission and the renderer hides particles already in the air as
                // well as new ones.
                emission.enabled = false;
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null) r.enabled = false;
            }
        }

        // The village square: paved ground and a floor of stones, bushes round
        // it at the first stage, and at the last a bonfire ringed with benches
        // and villagers.  Returns the height of the stones.
        private static float Square()
        {
            // The paving and the stones go in the group shared by all stages.
            parent = groupAll;
            SpPaint(0f, 0f, 8f, TerrainModifier.PaintType.Paved);
            // The stones sit a little above the lowest ground under them.
            float top = GroundMin(0f, 0f, 3.5f) + 0.3f;
            // A 3 x 3 grid of 2 m tiles at -2, 0 and 2 makes a 6 m floor; the 2.01 bound keeps 2
            // despite float drift.
            for (float x = -2f; x <= 2.01f; x += 2f)
                for (float z = -2f; z <= 2.01f; z += 2f)
                {
                    SpProp(new[] { "stone_floor_2x2" }, new Vector3(x, top, z),
                           0f, true, -1, false, false, null);
                }
            // Each stage builds into its own group; stage 1 adds nothing here.
            for (int stage = 0; stage < 3; stage++)
            {
                parent = stageGroups[stage];
                if (stage == 0)
                for (int i = 0; i < 5; i++)
                {
                    // Five bushes 72 degrees apart, 6 m out, set on the ground's height.
                    float yaw = i * 72f + 20f;
                    Vector3 at = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 6f);
                    at.y = Height(at.x, at.z);
                    SpPlant(i % 2 == 0 ? "Bush01" : "Bush02_en", at.x, at.y, at.z, yaw, 0.1f);
                }
                if (stage >= 2)
                {
                    GameObject fire = SpProp(new[] { "bonfire", "fire_pit" },
                                             new Vector3(0f, top, 0f), 0f, false, -1, true, false, null);
                    if (fire != null)
                    {
                        // The fire is scaled up 1.4 times and then set back at its spot, since
                        // scaling moves its bounds.
                        fire.transform.localScale *= 1.4f;
                        fire.transform.localPosition = Vector3.zero;
                        Move(fire, LocalBounds(fire), new Vector3(0f, top, 0f), false);
                    }
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight benches 45 degrees apart, offset 22.5 degrees, 5.5 m from the
                        // middle, each given the negated direction of its own point.
                        float yaw = i * 45f + 22.5f;
                        Vector3 at = Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 5.5f);
                        at.y = Height(at.x, at.z);
                        GameObject bench = SpSeat(new[] { "piece_bench01" },
                                                  at, -at.normalized);
                        // Bench 0 gets a villager with lines to say, bench 3 one passed "Tankard",
                        // and bench 6 two, passed offsets of -0.55 and +0.55.
                        if (i == 0)
                            Talks(SoulOn(bench, 0f, false, ""),
                                  new[] { "$iov_brimsoul_talk5", "$iov_brimsoul_square1", "$iov_brimsoul_talk2" });
                        if (i == 3)
                            SoulOn(bench, 0f, false, "Tankard");
                        if (i == 6)
                        {
                            SoulOn(bench, -0.55f, false, "");
                            SoulOn(bench, +0.55f, false, "");
                        }
                    }
                }
            }
            return top;
        }
    }
}
