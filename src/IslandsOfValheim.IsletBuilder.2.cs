/*
 * Builds a brim village's pier, its lanes and its placed props and soul markers. Pier walks out
 * along a bearing to find the shoreline, sizes a ship from a probe copy, looks for water deep
 * enough for it, clears rocks in the way, then lays planks, posts, props, the ship and soul spots
 * once for each of three stage groups. Lane paints a lane and queues it; DressLanes later posts
 * and lights every queued lane, testing spots against the painted points and the taken circles and
 * footprints, so all lanes must be painted before it runs. SpProp is the common spawner: it puts
 * each copy under the shared parent field, which several methods swap and restore, and counts it
 * in built.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using prefab = Jotunn.Managers.PrefabManager;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Returns piece, a point 2 m inside the widened shoreline, and fills the three stage
        /// groups with the pier; u is the bearing's direction at radius 1.
        /// </summary>
        private static Vector2 Pier(float deg, Transform top)
        {
            var u = Polar(deg, 1f);
            // side is u turned a quarter turn: u = (0, 1) gives side = (-1, 0); every across
            // offset below is measured along it.
            var side = new Vector2(-u.y, u.x);
            // The terrain is not round, so a pier's depth is found where it is, not read off a horizon:
            // down its own line until the ground is well under water, and the shoreline is the last dry point.
            var yaw = Mathf.Atan2(u.x, u.y) * Mathf.Rad2Deg;
            var shore = PlateauAt(deg);
            // Samples every 0.5 m, up to 80 m past the plateau; shore keeps the last sample above
            // 0.9, and the walk stops at the first one below -2.5; with no dry sample shore stays
            // at the plateau.
            for (var d = PlateauAt(deg); d < PlateauAt(deg) + 80f; d += 0.5f)
            {
                var g = Height(u.x * d, u.y * d);
                if (g > 0.90000004f) shore = d;
                if (g < -2.5f) break;
            }
            // One metre past the last dry sample: dry at 30.5 gives shore 31.5 and piece 29.5 m
            // out.
            shore++;
            var piece = u * (shore - 2f);
            // the bounds are read off the loaded prefab, and the probe is taken away again
            var was = parent;
            parent = groupAll;
            // The probe goes under groupAll with parent swapped back at once; built-- undoes the
            // count SpProp made for it, and with no ship prefab the 20 x 5 m defaults stand.
            var probe = SpProp(ShipNames, Vector3.zero, 0f, false);
            parent = was;
            float shipLength = 20f, shipWidth = 5f;
            var broadside = false;
            if (probe != null)
            {
                var b = LocalBounds(probe);
                // A model longer along x than z is broadside, and the ship is later turned 90
                // degrees so its length runs along the pier.
                broadside = b.size.x > b.size.z;
                shipLength = Mathf.Max(b.size.x, b.size.z);
                shipWidth = Mathf.Min(b.size.x, b.size.z);
                Object.DestroyImmediate(probe);
                built--;
            }
            // shipSides is the hull's centre line off the pier axis: 1.1 + half the beam + 0.4, so
            // 4.0 m for a 5 m beam.
            var shipSides = 1.1f + shipWidth * 0.5f + 0.4f;
            // From here shipNear moves seaward in 0.5 m steps until Deep holds or shore +
            // RockDepth is reached, so a too-shallow sea still leaves it at that limit.
            var shipNear = shore + 4f;
            while (shipNear < shore + RockDepth && !Deep(u, side, shipNear, shipLength, shipSides, shipWidth)) shipNear += 0.5f;
            var shipAt = shipNear + shipLength * 0.5f;
            // The pier ends at least DuelRadius past the shore and at least 3 m short of the
            // ship's far end: shore 31.5, shipNear 35.5, length 20 asks for 52.5.
            var outer = Mathf.Max(shore + DuelRadius, shipNear + shipLength - 3f);
            // the landing is where the ground round the pier keeps open water
            var clear = -1f;
            // Landing search in 2 m steps from shore + 1: each try samples 5 distances (r-1 to
            // r+3) by 6 side offsets, and any sample above 0.8 rejects it; clear stays -1 when
            // none passes, which every later clear > 0 test relies on.
            for (var r = shore + 1f; r < shore + DuelRadius && clear < 0f; r += 2f)
            {
                var open = true;
                foreach (var dist in new[] { r - 1f, r, r + 1f, r + 2f, r + 3f })
                foreach (var side1 in new[] { -3f, -2f, -1f, 1f, 2f, 3f })
                {
                    var at = u * dist + side * side1;
                    if (Height(at.x, at.y) > 0.8f) open = false;
                }
                if (open) clear = r;
            }
            // Deep is run again here only for the log line.
            Plugin.Debug(
                $"Brim village: the pier from {shore:F1} to {outer:F1} m out, at {deg:F0} degrees; the ship {shipLength:F1} x {shipWidth:F1} m, from {shipNear:F1} m out (deep enough: {Deep(u, side, shipNear, shipLength, shipSides, shipWidth)}); the landing at {clear:F1} m");
            // rocks in the pier's way are taken off
            for (var i = top.childCount - 1; i >= 0; i--)
            {
                // The loop runs from the last child down, so destroying one does not shift the
                // indices still to visit; only names containing "rock", in any case, are tested.
                var child = top.GetChild(i);
                if (child.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var box = LocalBounds(child.gameObject);
                var xz = new Vector2(box.center.x, box.center.z);
                var r = Mathf.Max(box.extents.x, box.extents.z);
                var alongShore = Vector2.Dot(xz, u);
                var acrossShore = Vector2.Dot(xz, side);
                // A rock is kept unless its centre, widened by its larger horizontal extent r,
                // falls between 8 m inside the shore and 3 m past the pier's end, and between 4 m
                // on the far side and 1 m past the ship's outer side.
                if (alongShore < shore - 8f - r || alongShore > outer + 3f + r) continue;
                if (acrossShore < -4f - r || acrossShore > shipSides + shipWidth * 0.5f + 1f + r) continue;
                Plugin.Debug($"Brim village: {child.name} cleared off the pier's way");
                Object.DestroyImmediate(child.gameObject);
            }
            // One pass per stage group; dt maps group 0 to 2, group 1 to 1 and group 2 to 0, and
            // Wear reads 2 as broken, 1 as worn and 0 as new.
            for (var g = 0; g < 3; g++)
            {
                parent = stageGroups[g];
                var dt = g switch { 1 => 1, 0 => 2, _ => 0 };
                var d = 0;
                // A plank every 2 m from shore + 1 to outer; d counts planks for the every-other
                // post rule.
                for (float f = shore + 1f; f < outer; f += 2f, d++)
                {
                    // Group 0 may only lay its first three planks, each with a 0.6 chance; by
                    // short-circuit it draws from villageRandom only for those three, and groups 1
                    // and 2 lay every plank without drawing.
                    var floor = g > 0 || (d < 3 && (float)villageRandom.NextDouble() < 0.6f);
                    // inferno marks planks in groups 1 and 2 between half a metre before the
                    // landing and LargeScale past it.
                    var inferno = g > 0 && clear > 0 && f > clear - 0.5f && f < clear + LargeScale;
                    var at = u * f;
                    if (floor) SpProp(new[] {"wood_floor"}, new Vector3(at.x, 1.1f, at.y), yaw, true, dt);
                    // Posts stand on every even plank, 1.05 m to each side.
                    if (d % 2 == 0) // a post either side
                    foreach (var s in new[] {-1f, 1f})
                    {
                        var post = at + side * s * 1.05f;
                        var have = Height(post.x, post.y);
                        // Post top: over a missing plank in group 0 the lower of 1.1 and ground +
                        // 1.2, over the landing 1.05, else 1.7; the base is 0.3 under ground and
                        // the length top - ground + 0.3, so ground -1 and top 1.7 give base -1.3
                        // and length 3.0.
                        var top2 = g == 0 && !floor ? Mathf.Min(1.1f, have + 1.2f) : inferno ? 1.1f - 0.05f : 1.7f;
                        Pole(new Vector3(post.x, have - 0.3f, post.y), top2 - have + 0.3f, dt);
                    }
                }
                if (g == 0)
                {
                    // Only the most worn group gets the wreck, 40 degrees round from the pier, and
                    // a barrel 2 m inside the shore, SpiritsHeight to the side.
                    PlaceWreck(deg + 40f);
                    var fleet = u * (shore + 2f) + side * SpiritsHeight;
                    SpProp(new[] {"barrell"}, new Vector3(fleet.x, Height(fleet.x, fleet.y), fleet.y), FleetReach, false);
                }
                else if (clear > 0)
                {
                    // the landing's floor, either side of the way
                    foreach (var dist in new[] { clear, clear + 2f })
                    foreach (var s in new[] { -1f, 1f })
                    {
                        // Four tiles, 2 m either side of the way at clear and clear + 2; groups 1
                        // and 2 both lay them, each in its own wear.
                        var floor = u * dist + side * s * 2f;
                        SpProp(new[] {"wood_floor"}, new Vector3(floor.x, 1.1f, floor.y), yaw, true, dt);
                    }
                    // and a gate post at each corner of it
                    foreach (var dist in new[] { clear - 1f, clear + 3f })
                    foreach (var s in new[] { -1f, 1f })
                    {
                        // Four gate posts 2.9 m out at clear - 1 and clear + 3, each topped at 1.7
                        // like the full pier posts.
                        var gate = u * dist + side * s * 2.9f;
                        var have = Height(gate.x, gate.y);
                        Pole(new Vector3(gate.x, have - 0.3f, gate.y), 1.7f - have + 0.3f, dt);
                    }
                    // keg, chest and pot stand on the positive side of the landing; the pot spot
                    // takes the chest prefab, turned 90 degrees off the pier.
                    var keg = u * (clear - 0.3f) + side * 2.2f;
                    var chest = u * (clear + 0.8f) + side * 2.3f;
                    var pot = u * (clear + 2.2f) + side * 2.2f;
                    SpProp(new[] {"barrell"}, new Vector3(keg.x, 1.1f, keg.y), DuelRadius, false);
                    SpProp(new[] {"barrell"}, new Vector3(chest.x, 1.1f, chest.y), 50f, false);
                    SpProp(new[] {"piece_chest_wood"}, new Vector3(pot.x, 1.1f, pot.y), yaw + 90f, false);
                }
                if (g >= 2)
                {
                    // lit torches either side of the pier's end
                    var end = u * (outer - 1f);
                    // Only the last group gets the torches, the ship and the souls; the torches
                    // sit 0.8 m either side, 1 m short of the end.
                    foreach (var s in new[] { -1f, 1f })
                    {
                        var light = end + side * s * 0.8f;
                        SpProp(new[] { "piece_groundtorch_wood" }, new Vector3(light.x, 1.1f, light.y), 0f,
                            false, -1, true);
                    }
                    var moored = u * shipAt + side * shipSides;
                    // The ship starts at -1.3 with Becalmed passed as the callback SpProp runs
                    // before Strip and Move.
                    var ship = SpProp(ShipNames, new Vector3(moored.x, -1.3f, moored.y), yaw + (broadside ? 90f : 0f),
                        false, -1, false, false, Becalmed);
                    // the hull's lowest solid point is put at -0.9 under the sea
                    if (ship != null)
                    {
                        // lowest is read only for the log; the shift is -0.9 minus the hull's
                        // minimum, so a hull at -1.60 is raised 0.70.
                        var lowest = LocalBounds(ship).min.y;
                        var hull = SolidBounds(ship).min.y;
                        ship.transform.localPosition += Vector3.up * (-0.9f - hull);
                        Plugin.Debug($"Brim village: the ship's lowest mesh at {lowest:F2}, its hull at {hull:F2}; the hull put at -0.90");
                    }
                    // The greeter stands 2.6 m short of the pier's end, FloorRise toward the
                    // negative side, facing further that way; its two lines are keys.
                    var seaward = u * (outer - 2.6f) - side * FloorRise;
                    var greeter = SoulAt(new Vector3(seaward.x, 1.1f, seaward.y), new Vector3(-side.x, 0f, -side.y), "FishingRod");
                    greeter.talks = true; greeter.lines = new[] {"$iov_brimsoul_talk1", "$iov_brimsoul_talk4"};
                    // facing is the ship's middle, the same point as moored, so each home soul
                    // turns toward the ship.
                    var facing = u * shipAt + side * shipSides;
                    if (clear > 0)
                    {
                        // With a landing, a rod holder stands by the pot end and the home soul at
                        // clear, both on the negative side.
                        var firekeeper = u * (clear + 2.2f) - side * 2.4f;
                        SoulAt(new Vector3(firekeeper.x, 1.1f, firekeeper.y), new Vector3(-side.x, 0f, -side.y), "FishingRod");
                        var homekeeper = u * clear - side * 1.4f;
                        var home = SoulAt(new Vector3(homekeeper.x, 1.1f, homekeeper.y), new Vector3(facing.x - homekeeper.x, 0f, facing.y - homekeeper.y));
                        home.who = 2; home.talks = true;
                    }
                    else
                    {
                        // With no landing, the home soul stands 2 m inside the shore instead.
                        var village = u * (shore + 2f) - side * FloorRise;
                        var home = SoulAt(new Vector3(village.x, 1.1f, village.y), new Vector3(facing.x - village.x, 0f, facing.y - village.y));
                        home.who = 2; home.talks = true;
                    }
                }
            }
            // Circles go to Taken: radius 4 at piece, 3.2 every 3 m from shore - 3 to the end, and
            // SpiritsHeight at the landing's middle.
            Taken(piece, 4f);
            for (var s1 = shore - 3f; s1 < outer; s1 += 3f) Taken(u * s1, 3.2f);
            if (clear > 0) Taken(u * (clear + 1f), SpiritsHeight);

            // the ground along the pier is cleared, wider at the landing
            for (var along = shore - 1f; along < outer; along += 1.5f)
            {
                // Ground is cleared in 1.5 m steps from shore - 1 and stops at the first point
                // below -0.5, radius 3.4 within 1.5 m before to 3.5 m past clear, else 1.6.
                var p = u * along;
                if (Height(p.x, p.y) < -0.5f) break;
                SpPaint(p.x, p.y, clear > 0 && along > clear - 1.5f && along < clear + 3.5f ? 3.4f : 1.6f, TerrainModifier.PaintType.ClearVegetation);
            }
            return piece;
        }
        /// is the sea deep enough under the whole hull
        private static bool Deep(Vector2 u, Vector2 side, float near, float length, float off, float beam)
        {
            // Samples every metre from near to near + length inclusive, on the hull's inner edge,
            // centre line and outer edge; a 20 m hull makes 21 x 3 = 63 samples, and any above
            // -2.2 fails the test.
            for (var d = 0f; d <= length + 0.01f; d++)
                foreach (var s in new[] {off - beam * 0.5f, off, off + beam * 0.5f})
                {
                    var p = u * (near + d) + side * s;
                    if (Height(p.x, p.y) > -2.2f) return false;
                }
            return true;
        }

        /// a ship's sail, cloth, particles and sounds taken off it
        private static void Becalmed(GameObject ship)
        {
            // Hides the ship's sail object, every Cloth, each renderer whose name or any shared
            // material name contains "sail", and every particle system, inactive children
            // included; audio sources are destroyed, not hidden.
            var real = ship.GetComponent<Ship>();
            if (real != null && real.m_sailObject != null) real.m_sailObject.SetActive(false);
            foreach (var cloth in ship.GetComponentsInChildren<Cloth>(true)) cloth.gameObject.SetActive(false);
            foreach (var rend in ship.GetComponentsInChildren<Renderer>(true))
            {
                var sailname = rend.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;
                foreach (var shared in rend.sharedMaterials) if (shared != null && shared.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0) sailname = true;
                if (!sailname) continue;
                Plugin.Debug($"Brim village: the ship's {rend.name} taken down");
                rend.gameObject.SetActive(false);
            }
            foreach (var particle in ship.GetComponentsInChildren<ParticleSystem>(true)) particle.gameObject.SetActive(false);
            foreach (var s in ship.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(s);
        }

        /// what is shown on each slot of a cooking station: the first of the
        /// items, in turn, that has a model to show
        private static void MeatOn(GameObject station, string[] items, int k)
        {
            // Slot i tries items from (k + i) onward, wrapping round, and keeps the first that has
            // an attach_cook child, else an attach child; with 3 items and k = 1 slot 0 tries 1,
            // 2, 0 and slot 1 tries 2, 0, 1, and a slot with none gets nothing.
            var cooker = station.GetComponent<CookingStation>();
            if (cooker == null || cooker.m_slots == null) return;
            for (var i = 0; i < cooker.m_slots.Length; i++)
            {
                var slot = cooker.m_slots[i];
                if (slot == null) continue;
                for (var j = 0; j < items.Length; j++)
                {
                    var item = prefab.Instance.GetPrefab(items[(k + i + j) % items.Length]);
                    if (item == null) continue;
                    var at = item.transform.Find("attach_cook") ?? item.transform.Find("attach");
                    if (at == null) continue;
                    // The copy is set at the slot's own position and rotation and shown even if
                    // its source child was hidden.
                    var shown = Object.Instantiate(at.gameObject, slot, false);
                    shown.transform.localPosition = Vector3.zero;
                    shown.transform.localRotation = Quaternion.identity;
                    shown.SetActive(true);
                    break;
                }
            }
        }

        private static void Trees(LargeKind kind)
        {
            var trees = new[] { "Beech1", "Birch1", "Oak1" };
            // Thirty tries; each draws its two random numbers before any skip, so the
            // villageRandom sequence after this is the same however many trees stand.
            for (var i = 0; i < 30; i++)
            {
                var deg = (float)villageRandom.NextDouble() * Mathf.PI * 2f;
                // Distance runs from Plateau + 5 over a span of Shore - Plateau - 13, but at least
                // 2 m.
                var dist = kind.Plateau + 5f + (float)villageRandom.NextDouble() * Mathf.Max(2f, kind.Shore - kind.Plateau - 13f);
                var xz = new Vector2(Mathf.Sin(deg) * dist, Mathf.Cos(deg) * dist);
                if (Height(xz.x, xz.y) < 1.5f) continue;
                if (!Free(xz.x, xz.y, LargeScale)) continue;
                // Tree kinds cycle by try index, so a tree is not picked at random.
                OnGround(new[] { trees[i % trees.Length] }, xz, deg * Mathf.Rad2Deg, 0f, 0.05f, true);
            }
        }

        private static void Slopes(LargeKind kind)
        {
            // Twenty-two tries on the same two-draw pattern as Trees, from Plateau + 2 over at
            // least 2 m; the ground must stand at 1 or more with 2 m free.
            for (var i = 0; i < 22; i++)
            {
                var deg = (float)villageRandom.NextDouble() * Mathf.PI * 2f;
                var dist = kind.Plateau + 2f + (float)villageRandom.NextDouble() * Mathf.Max(2f, kind.Shore - kind.Plateau - 8f);
                var xz = new Vector2(Mathf.Sin(deg) * dist, Mathf.Cos(deg) * dist);
                if (Height(xz.x, xz.y) < 1f) continue;
                if (!Free(xz.x, xz.y, 2f)) continue;
                // Even tries set rocks of size 1.8 plus 0, 1 or 2 FloorRise by i % 3; odd tries
                // plant bushes, a raspberry bush when i % 4 is 1 (i = 1, 5, 9 and so on).
                if (i % 2 == 0) OnGround(new[] { "Rock_3", "rock1" }, xz, deg * 90f, 1.8f + (i % 3) * FloorRise, 0.35f, true);
                else SpPlant((i % 4 == 1) ? "RaspberryBush" : "Bush01", xz.x, Height(xz.x, xz.y), xz.y, deg * 90f, 0.1f);
            }
        }

        /// a lane painted along its points; its posts and lantern are put in later (DressLanes)
        private static void Lane(int k, bool stone, params Vector2[] points)
        {
            var p = new List<Vector2>(points);
            // Fewer than two points gives no lane.
            if (p.Count < 2) return;
            // A lane from the origin starts 8.5 m out along its first leg, and a first leg under
            // 9.5 m drops the lane entirely.
            if (p[0] == Vector2.zero)
            {
                var first = p[1] - p[0];
                if (first.magnitude < 9.5f) return;
                p[0] = first.normalized * 8.5f;
            }
            var width = stone ? 1.6f : 1.05f;
            var total = 0f;
            // total is taken after that move and lets DressLane keep posts back from the lane's
            // end.
            for (var i = 1; i < p.Count; i++) total += (p[i] - p[i - 1]).magnitude;
            for (var i = 1; i < p.Count; i++)
            {
                var from = p[i - 1];
                var to = p[i];
                var len = (to - from).magnitude;
                // Steps of 0.7 / max(1, len) place a paint roughly every 0.7 m; a 7 m leg gives t
                // steps of 0.1 and 11 points, with 1.001 so the end itself is painted. Each point
                // also goes to pathPoints for OffLanes.
                for (var t = 0f; t <= 1.001f; t += 0.7f / Mathf.Max(1f, len))
                {
                    var at = Vector2.Lerp(from, to, t);
                    SpPaint(at.x, at.y, width, stone ? TerrainModifier.PaintType.Paved : TerrainModifier.PaintType.Dirt);
                    pathPoints.Add(at);
                }
            }
            lanes.Add(new LaneDef { K = k, Stone = stone, Points = p, Width = width, Total = total });
        }

        private static void DressLanes()
        {
            // Dresses every queued lane and empties the queue, so a second call with none added
            // does nothing.
            foreach (var lane in lanes) DressLane(lane.K, lane.Stone, lane.Points, lane.Width, lane.Total);
            lanes.Clear();
        }

        private static void DressLane(int k, bool stone, List<Vector2> p, float width, float total)
        {
            var was = parent;
            // Only dirt lanes get posts and rails; stone lanes only get the lantern.
            if (!stone)
            {
                for (var g = 0; g < 3; g++)
                {
                    parent = stageGroups[g];
                    var dt = g switch { 1 => 1, 0 => 2, _ => 0 };
                    foreach (var s in new[] { -1f, 1f })
                    {
                        // done carries the lengths of earlier legs, so done + r is the distance
                        // along the whole lane and posts stop LargeScale short of its end.
                        var done = 0f;
                        for (var i = 1; i < p.Count; i++)
                        {
                            var from = p[i - 1];
                            var to = p[i];
                            var len = (to - from).magnitude;
                            var dir = (to - from) / Mathf.Max(0.01f, len);
                            var across = new Vector2(-dir.y, dir.x);
                            var last = Vector2.zero;
                            var lastUp = false;
                            // Posts every LargeScale from 1.5 m into the first leg (1.2 m into
                            // later legs) to 1.2 m before each leg's end, set width + FloorRise
                            // off the centre line.
                            for (var r = i == 1 ? 1.5f : 1.2f; r <= len - 1.2f; r += LargeScale)
                            {
                                var at = from + dir * r + across * s * (width + FloorRise);
                                var room = done + r < total - LargeScale && PostFree(at.x, at.y) && OffLanes(at.x, at.y, width + 0.35f);
                                // Group 0 keeps a roomy spot with a 0.35 chance, drawn only when
                                // room holds; groups 1 and 2 keep every roomy spot.
                                var up = room && (g > 0 || villageRandom.NextDouble() < 0.35);
                                if (up) Pole(new Vector3(at.x, Height(at.x, at.y) - 0.1f, at.y), 1.2f, dt);
                                // Rails join two posts in a row on one leg, 0.85 above ground, in
                                // groups 1 and 2 only; last and lastUp reset per leg, so no rail
                                // crosses a corner.
                                if (up && lastUp && g > 0)
                                    Rail(new Vector3(last.x, Height(last.x, last.y) + 0.85f, last.y), new Vector3(at.x, Height(at.x, at.y) + 0.85f, at.y), dt);
                                last = at;
                                lastUp = up;
                            }
                            done += len;
                        }
                    }
                }
            }
            // a lantern beside the lane's longest stretch
            var longest = 1;
            // Picks the longest leg, the first on ties since the test is strictly greater.
            for (var i = 2; i < p.Count; i++)
                if ((p[i] - p[i - 1]).sqrMagnitude > (p[longest] - p[longest - 1]).sqrMagnitude) longest = i;
            var a = p[longest - 1];
            var b = p[longest];
            // Only a leg of 6 m or more gets a lantern, in the last group, off the leg's middle on
            // the left of its direction; the lantern kind comes from k modulo the PathLights
            // count.
            if ((b - a).magnitude >= 6f)
            {
                parent = stageGroups[2];
                var dir = (b - a).normalized;
                var light = (a + b) * 0.5f + new Vector2(-dir.y, dir.x) * (width + (stone ? 1f : 1.3f));
                if (PostFree(light.x, light.y))
                    SpProp(PathLights[k % PathLights.Length], new Vector3(light.x, Height(light.x, light.y), light.y), 0f, false, -1, true);
            }
            // parent is restored whichever branch ran.
            parent = was;
        }

        private static bool OffLanes(float x, float z, float within)
        {
            // False when any painted lane point lies strictly within the distance; a point exactly
            // that far away counts as off the lanes.
            foreach (var pt in pathPoints)
                if ((x - pt.x) * (x - pt.x) + (z - pt.y) * (z - pt.y) < within * within) return false;
            return true;
        }

        private static bool PostFree(float x, float z)
        {
            // A taken circle holds its centre in x and y and its radius in z.
            foreach (var c in takenCircles)
                if ((x - c.x) * (x - c.x) + (z - c.y) * (z - c.y) < c.z * c.z) return false;
            foreach (var f in occupied)
            {
                // The point is turned by the footprint's negative yaw into its frame and tested
                // against the half sizes, so rotated rectangles are handled; points on an edge
                // count as free.
                var local = Quaternion.Euler(0f, -f.Yaw, 0f) * new Vector3(x - f.At.x, 0f, z - f.At.y);
                if (Mathf.Abs(local.x) < f.Half.x && Mathf.Abs(local.z) < f.Half.y) return false;
            }
            return true;
        }

        private static void SpPaint(float x, float z, float radius, TerrainModifier.PaintType paint)
        {
            // One modifier object per call, under groupAll at the ground height; levelling and
            // smoothing are off, so it only sets paint type and radius.
            var go = new GameObject("IoV_Paint");
            go.transform.SetParent(groupAll, false);
            go.transform.localPosition = new Vector3(x, Height(x, z), z);
            var mod = go.AddComponent<TerrainModifier>();
            mod.m_level = false;
            mod.m_smooth = false;
            mod.m_paintCleared = true;
            mod.m_paintHeightCheck = false;
            mod.m_paintType = paint;
            mod.m_paintRadius = radius;
            built++;
        }

        internal static void SpiritHomeToIslet()
        {
            // Clears first, so repeat calls rebuild rather than add; each local offset is turned
            // by the home's yaw and added to its position, and the yaws are summed.
            HomePieces.Clear();
            var turn = Quaternion.Euler(0f, homePose.Yaw, 0f);
            foreach (var piece in homeLocal)
                HomePieces.Add(new HomePiece
                {
                    Prefab = piece.Prefab,
                    At = homePose.At + turn * piece.At,
                    Yaw = homePose.Yaw + piece.Yaw,
                    AlongZ = piece.AlongZ
                });
        }

        private static void MeadowPlant(string name, float x, float z, float yaw, float sink)
        {
            // Names not in pickable are planted at once; the rest are queued in MeadowPickables
            // with the sink already taken off the height.
            if (!pickable.Contains(name))
            {
                SpPlant(name, x, Height(x, z), z, yaw, sink);
                return;
            }
            MeadowPickables.Add(new HomePiece
            {
                Prefab = new[] { name },
                At = new Vector3(x, Height(x, z) - sink, z),
                Yaw = yaw,
                Scale = 1f
            });
        }

        /// <summary>
        /// As set here, kind is 0 for a seat, 1 for a feast seat, 2 for a standing soul, 3 for one
        /// with an every period and 4 for a walker; index takes soulCount and then bumps it.
        /// </summary>
        private static SoulSpot SoulMark(Transform under, int kind)
        {
            var go = new GameObject("IoV_Soul");
            go.transform.SetParent(under, false);
            var spot = go.AddComponent<SoulSpot>();
            spot.kind = kind;
            spot.index = soulCount++;
            return spot;
        }

        private static SoulSpot SoulOn(GameObject seat, float along, bool feast, string holds = "")
        {
            // A null seat gives a null spot, unlike SoulAt, which always returns one.
            if (seat == null) return null;
            var spot = SoulMark(seat.transform, feast ? 1 : 0);
            spot.along = along;
            spot.holds = holds;
            return spot;
        }

        private static SoulSpot SoulAt(Vector3 at, Vector3 look, string holds = "", float every = 0f)
        {
            // The spot goes under the current parent; a flat look of near-zero length faces
            // forward instead.
            var spot = SoulMark(parent, every > 0f ? 3 : 2);
            spot.transform.localPosition = at;
            look.y = 0f;
            spot.transform.localRotation = Quaternion.LookRotation(look.sqrMagnitude > 0.001f ? look.normalized : Vector3.forward);
            spot.holds = holds;
            spot.every = every;
            return spot;
        }

        private static SoulSpot SoulWalk(float speed, float rest, bool loop, params Vector2[] route)
        {
            // Walkers always go under the last stage group, and each route point is dropped to the
            // ground's height there.
            var spot = SoulMark(stageGroups[2], 4);
            spot.route = new Vector3[route.Length];
            for (var i = 0; i < route.Length; i++)
                spot.route[i] = new Vector3(route[i].x, Height(route[i].x, route[i].y), route[i].y);
            spot.speed = speed;
            spot.rest = rest;
            spot.loop = loop;
            return spot;
        }

        private static float SeatZ(GameObject bench, float along)
        {
            // The seat axis comes from the piece_bench01 model (x if it is not found), turned by
            // the bench's rotation: a bench turned 90 degrees maps x to -z, so along 0.5 lowers z
            // by 0.5.
            var model = Find(new[] { "piece_bench01" });
            var axis = model != null ? SpiritHuman.SeatAxis(model) : Vector3.right;
            return bench.transform.localPosition.z + (bench.transform.localRotation * axis * along).z;
        }

        private static float SoulPick(int i, int salt)
        {
            // The product is taken in long and cut to its low 32 bits, then mixed by shifts and a
            // multiply; the low 10 bits give a fixed 0 to 1 value for the same i and salt, with 0
            // and 1 both possible.
            var h = (uint)(i * 2654435761L + salt * 40503L);
            h ^= h >> 15;
            h *= 2246822519u;
            h ^= h >> 13;
            return (h & 1023u) / 1023f;
        }

        private static GameObject SpPlant(string name, float x, float ground, float z, float yaw, float sink)
        {
            // The plant is lowered by sink and turned only about the vertical.
            return SkyPivot(name, new Vector3(x, ground - sink, z), Quaternion.Euler(0f, yaw, 0f), null);
        }

        private static GameObject SpProp(string[] names, Vector3 at, float yaw, bool byTop, int wear = -1, bool lit = false,
            bool cold = false, Action<GameObject> first = null)
        {
            var source = Find(names);
            // When none of the names resolves, missing is counted and null returned, so callers
            // must test the result.
            if (source == null)
            {
                missing++;
                Plugin.Debug("Brim village: none of " + string.Join(", ", names));
                return null;
            }
            var go = Object.Instantiate(source, parent, false);
            // Renamed to the source's name, so the copy's name lacks Unity's "(Clone)" suffix.
            go.name = source.name;
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            if (wear >= 0) Wear(go, wear);
            // lit takes precedence over cold when both are set.
            if (lit) LightFires(go);
            else if (cold) Cold(go);
            first?.Invoke(go);
            // Crafting stations' area markers and in-use objects are hidden on the copy.
            foreach (var station in go.GetComponentsInChildren<CraftingStation>(true))
                foreach (var shown in new[] { station.m_areaMarker, station.m_inUseObject })
                    if (shown != null) shown.SetActive(false);
            Strip(go);
            // The position is zeroed before bounds are measured, so Move places from bounds taken
            // at the parent's origin.
            go.transform.localPosition = Vector3.zero;
            Move(go, LocalBounds(go), at, byTop);
            built++;
            return go;
        }

        private static GameObject SpSeat(string[] names, Vector3 at, Vector3 look)
        {
            var facing = SeatFacing(Find(names));
            // A seat with no facing is only logged; it is still placed with the yaw YawFor gives.
            if (facing == Vector3.zero) Plugin.Debug($"Brim village: {names[0]} has no seat to face by");
            return SpProp(names, at, YawFor(facing, look), false);
        }

        private static GameObject SpAgainst(GameObject go, Vector3 outward, float plane)
        {
            if (go == null) return null;
            var box = LocalBounds(go);
            // reach is how far the bounds extend along outward: the centre's projection plus the
            // extents on the absolute axis, so centre x 0.2, extent 0.5 and outward +x give 0.7.
            var reach = Vector3.Dot(box.center, outward) +
                        Vector3.Dot(box.extents, new Vector3(Mathf.Abs(outward.x), Mathf.Abs(outward.y), Mathf.Abs(outward.z)));
            // Moves by |plane| - 0.03 - reach, so with reach 0.7 and plane 3 the piece moves 2.27.
            go.transform.localPosition += outward * (Mathf.Abs(plane) - 0.03f - reach);
            return go;
        }

        private static void Wear(GameObject go, int wear)
        {
            var wnt = go.GetComponent<WearNTear>();
            if (wnt == null) return;
            // Wear 2 falls back from broken to worn to new, 1 from worn to new, and any other
            // value shows new; with none of the three present, nothing changes.
            var state = wear == 2 ? wnt.m_broken ?? wnt.m_worn ?? wnt.m_new
                : wear == 1 ? wnt.m_worn ?? wnt.m_new
                : wnt.m_new;
            if (state == null) return;
            // All other states are hidden and the chosen one shown, so only one model stays
            // visible.
            foreach (var other in new[] { wnt.m_new, wnt.m_worn, wnt.m_broken })
                if (other != null && other != state) other.SetActive(false);
            state.SetActive(true);
        }
    }
}
