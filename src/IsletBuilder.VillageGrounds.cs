using System;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using Jotunn.Extensions;
using Jotunn.Managers;


namespace IslandsOfValheim;

static partial class IsletBuilder
{
    // ---------------- The lighthouse ----------------

    // A stone tower that goes from rubble to whole over the stages, with a wooden
    // deck on it from the second stage, and at the last a roofed lantern room with
    // its keeper and a lit fire.
    static void Lighthouse(Vector2 at)
    {
        var basePos = new Vector3(at.x, Height(at.x, at.y) - 0.3f, at.y);
        var s = Size(Stone);

        // A squat square tower. At the lowest stage gaps break its outline; by the
        // end it is whole again.
        for (int st = 0; st < 3; st++)
        {
            parent = stageGroups[st];
            int wear = st == 0 ? 2 : (st == 1 ? 1 : 0);
            int rings = st == 0 ? 3 : 10;
            for (int row = 0; row < rings; row++)
            {
                float y = basePos.y + row * s.y;
                // At stage 0 the bottom row is always whole, row 1 drops about a quarter of its
                // stones and rows 2 and up drop about 60%. Later stages have gap 0.
                double gap = st == 0 && row == 1 ? 0.25 : st == 0 && row > 1 ? 0.6 : 0;
                // The stone centres sit half a stone in from each corner. With s.x = 1 that gives
                // -1.5, -0.5, 0.5 and 1.5 along a 4 m side, leaving the corners at ±2 to the
                // poles.
                for (float dx = -2f + s.x * 0.5f; dx < 2f; dx += s.x)
                {
                    // Four draws are taken for every slot even when gap is 0 and every draw
                    // passes, so later villageRandom results do not depend on the stage. Dropping
                    // a draw here would shift every placement that follows.
                    if (villageRandom.NextDouble() >= gap)
                    {
                        Wall(Stone, s, new Vector3(at.x + dx, y, at.y - 2f), 180f, wear, s.x, s.y);
                    }

                    if (villageRandom.NextDouble() >= gap)
                    {
                        Wall(Stone, s, new Vector3(at.x + dx, y, at.y + 2f), 0f, wear, s.x, s.y);
                    }

                    if (villageRandom.NextDouble() >= gap)
                    {
                        Wall(Stone, s, new Vector3(at.x - 2f, y, at.y + dx), -90f, wear, s.x, s.y);
                    }

                    if (villageRandom.NextDouble() >= gap)
                    {
                        Wall(Stone, s, new Vector3(at.x + 2f, y, at.y + dx), 90f, wear, s.x, s.y);
                    }
                }
            }

            foreach (float dx in new float[] { -2f, 2f })
            {
                foreach (float dz in new float[] { -2f, 2f })
                {
                    // The corner poles match the wall height, for example 3 rows of 1 m stones
                    // gives 3.2 at stage 0 and 10 later. The extra 0.2 shows above the broken top.
                    Pole(new Vector3(at.x + dx, basePos.y, at.y + dz), s.y * rings + (st == 0 ? 0.2f : 0f), wear);
                }
            }

            if (st == 0)
            {
                continue;
            }

            // The deck floor and the beams under it.
            float floorY = basePos.y + rings * s.y;
            float railY = floorY + 0.25f;
            float slabTop = railY;
            // The 2.01 bound absorbs float drift in the loop, so the grid is exactly -2, 0, 2 on
            // both axes, nine slabs.
            for (float px = -2f; px <= 2.01f; px += 2f)
            {
                for (float pz = -2f; pz <= 2.01f; pz += 2f)
                {
                    var f = new Vector3(at.x + px, railY, at.y + pz);
                    var slab = SpProp(new string[] { "wood_floor" }, f, 0f, true, wear, false, false, null);
                    if (slab != null)
                    {
                        // slabTop ends at the lowest slab underside, or at railY if no slab was
                        // placed. The under-deck beams are hung from it.
                        slabTop = Mathf.Min(slabTop, LocalBounds(slab).min.y);
                    }
                }
            }

            foreach (float along in new float[] { -2.9f, -1f, 1f, 2.9f })
            {
                Beam(new Vector3(at.x - 3f, slabTop, at.y + along), new Vector3(at.x + 3f, slabTop, at.y + along), wear, true);
                Beam(new Vector3(at.x + along, slabTop, at.y - 3f), new Vector3(at.x + along, slabTop, at.y + 3f), wear, true);
            }

            // Posts and stub walls around the deck.
            for (float dx = -3f; dx <= 3.01f; dx += 2f)
            {
                for (float dz = -3f; dz <= 3.01f; dz += 2f)
                {
                    // Only the outer ring of the -3, -1, 1, 3 grid gets a post, which makes 12
                    // posts.
                    if (Mathf.Abs(dx) > 2.99f || Mathf.Abs(dz) > 2.99f)
                    {
                        Pole(new Vector3(at.x + dx, railY, at.y + dz), 1.25f, wear);
                    }
                }
            }

            var wallS = Size(Planks);
            // wx takes -2, 0 and 2, so three 2 m panels cover each 6 m side.
            for (float wx = -2f; wx < 3f; wx += 2f)
            {
                Wall(Planks, wallS, new Vector3(at.x + wx, railY, at.y - 3f), 180f, wear, 2f, 1f);
                Wall(Planks, wallS, new Vector3(at.x + wx, railY, at.y + 3f), 0f, wear, 2f, 1f);
                Wall(Planks, wallS, new Vector3(at.x - 3f, railY, at.y + wx), -90f, wear, 2f, 1f);
                Wall(Planks, wallS, new Vector3(at.x + 3f, railY, at.y + wx), 90f, wear, 2f, 1f);
            }

            // The rail beams.
            var beamY = railY + 1.2f;
            Beam(new Vector3(at.x - 3f, beamY, at.y - 3f), new Vector3(at.x + 3f, beamY, at.y - 3f), wear);
            Beam(new Vector3(at.x - 3f, beamY, at.y + 3f), new Vector3(at.x + 3f, beamY, at.y + 3f), wear);
            Beam(new Vector3(at.x - 3f, beamY, at.y - 3f), new Vector3(at.x - 3f, beamY, at.y + 3f), wear);
            Beam(new Vector3(at.x + 3f, beamY, at.y - 3f), new Vector3(at.x + 3f, beamY, at.y + 3f), wear);

            if (st < 2)
            {
                continue;  // not the working lighthouse, just the ruin
            }

            // The lantern room on top.
            float galY = floorY + 3.25f;
            foreach (float dx in new float[] { -2f, 2f })
            {
                foreach (float dz in new float[] { -2f, 2f })
                {
                    // These poles start at railY and are 3 tall, so their tops meet galY (floorY +
                    // 0.25 + 3 = floorY + 3.25).
                    Pole(new Vector3(at.x + dx, railY, at.y + dz), 3f, 0);
                }
            }

            Beam(new Vector3(at.x - 2f, galY - 0.15f, at.y - 2f), new Vector3(at.x + 2f, galY - 0.15f, at.y - 2f), 0);
            Beam(new Vector3(at.x - 2f, galY - 0.15f, at.y + 2f), new Vector3(at.x + 2f, galY - 0.15f, at.y + 2f), 0);
            Beam(new Vector3(at.x - 2f, galY - 0.15f, at.y - 2f), new Vector3(at.x - 2f, galY - 0.15f, at.y + 2f), 0);
            Beam(new Vector3(at.x + 2f, galY - 0.15f, at.y - 2f), new Vector3(at.x + 2f, galY - 0.15f, at.y + 2f), 0);

            // The roof is built in a group of its own and then moved over the tower.
            var topParent = parent;
            var roofGo = new GameObject("IoV_SpiritLighthouseRoof");
            roofGo.transform.SetParent(topParent, false);
            // Roof pieces are built around the origin in x and z, with galY as an absolute height.
            // The group is then shifted to the tower while its y stays 0.
            parent = roofGo.transform;
            SpRoof(DarkRoof, DarkCap, galY, 2.15f, -2f, 2f);
            Gables(4f, 4f, galY, 0);
            roofGo.transform.localPosition = new Vector3(at.x, 0, at.y);
            // parent must be restored here, or the keeper, lamp and light would be parented under
            // the roof group.
            parent = topParent;

            // The keeper stands on the deck, at the edge facing away from the
            // island's centre.
            Talks(SoulAt(new Vector3(at.x, railY, at.y + Mathf.Sign(at.y) * 2.45f),
                new Vector3(0, 0, Mathf.Sign(at.y)), "", 0f),
                "$iov_brimsoul_keeper1", "$iov_brimsoul_keeper2", "$iov_brimsoul_keeper3");

            // The lamp, with a point light above it when it is placed.
            var lamp = SpProp(new string[] { "fire_pit_iron", "fire_pit" }, new Vector3(at.x, railY, at.y), 0f, false, -1, true);
            if (lamp != null)
            {
                var lamplight = new GameObject("IoV_LighthouseLight");
                // The light hangs under the current stage group, so it only exists with the
                // finished stage.
                lamplight.transform.SetParent(parent, false);
                lamplight.transform.localPosition = new Vector3(at.x, floorY + 2f, at.y);
                var light = lamplight.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.75f, 0.45f);
                light.range = 2.5f * 18f;
                light.intensity = 2.2f;
                light.shadows = LightShadows.None;
            }
        }
    }

    // ---------------- The Spirit Yard ----------------

    // Four posts mark the pen's corners; the yard itself is a component of its own.
    static void SpYard(Vector2 at)
    {
        for (int st = 1; st < 2; st++)
        {
            parent = stageGroups[st];
            for (int k = 0; k < 4; k++)
            {
                float a = k * 90f + 45f;
                var pos = new Vector3(at.x, 0f, at.y) + Quaternion.Euler(0, a, 0) * new Vector3(0, 0, 6f);
                pos.y = Height(pos.x, pos.z);
                SpProp(st == 2 ? new string[] { "piece_groundtorch_wood", "piece_groundtorch" } : new string[] { "wood_pole2", "wood_pole" },
                    pos, 0f, false, -1, st == 2);
            }
        }

        var o = new GameObject("IoV_SpiritYard");
        o.transform.SetParent(groupAll, false);
        o.transform.localPosition = SpiritYardAt;
        o.AddComponent<SpiritYard>();
    }

    // ---------------- The field: a cleared patch of ground behind the houses ----------------

    static void Field(Vector2 at)
    {
        // Tilled ground under the whole patch.
        parent = groupAll;
        // The cultivate paints overlap at 0.5 m spacing, 15 by 11 spots, so the ground between
        // plants is tilled too.
        for (float px = -3.5f; px <= 3.51f; px += 0.5f)
        {
            for (float pz = -2.5f; pz <= 2.51f; pz += 0.5f)
            {
                SpPaint(at.x + px, at.y + pz, 0.5f, TerrainModifier.PaintType.Cultivate);
            }
        }

        // The crops, one set of choices per row band, with a wild bush here and there.
        string[][] rows =
        {
            new string[] { "Pickable_Barley", "Pickable_Carrot"},
            new string[] { "Pickable_Flax", "Pickable_Turnip"},
            new string[] { "Pickable_Carrot"},
            new string[] { "Pickable_Turnip"},
        };
        // The crops sit on whole-metre offsets, giving 8 columns by 6 rows, 48 plantings.
        for (float px = -3.5f; px <= 3.51f; px++)
        {
            for (float pz = -2.5f; pz <= 2.51f; pz++)
            {
                var pos = new Vector3(at.x + px, Height(at.x + px, at.y + pz), at.y + pz);
                // rows is indexed by band modulo its length, so band must stay non-negative. C# %
                // keeps a negative sign, and a negative index throws.
                int band = Mathf.RoundToInt(pz + 2.5f);
                parent = stageGroups[2];  // every crop is Late-owned
                SpProp(rows[band % rows.Length], pos, (float)villageRandom.NextDouble() * 360f);
                if (villageRandom.NextDouble() < 0.25)
                {
                    parent = stageGroups[0];  // the wild bushes belong to Early
                    SpPlant("Bush01", pos.x, pos.y, pos.z, (float)villageRandom.NextDouble() * 360f, 0.1f);
                }
            }
        }

        // The loop can end with parent on stage 0, so the worker's stage is set again.
        parent = stageGroups[2];

        // One soul works the field with a hoe.
        Talks(SoulAt(new Vector3(at.x + 1.5f, Height(at.x + 1.5f, at.y - 0.5f), at.y - 0.5f), Vector3.left, "Hoe", 2.4f),
            "$iov_brimsoul_field1", "$iov_brimsoul_field2", "$iov_brimsoul_field3");
    }

    // ---------------- Beams ----------------

    // One tilted beam from one point to another, scaled to the span and laid along
    // it, its middle on the line between the two points.
    static void Rail(Vector3 from, Vector3 to, int wear)
    {
        var mid = (from + to) * 0.5f;
        var dir = to - from;
        // Spans under 0.1 m are skipped, since they would scale the model to nearly nothing.
        if (dir.magnitude < 0.1f)
        {
            return;
        }

        var go = SpProp(new string[] { "darkwood_beam", "wood_beam" }, mid, 0f, false, wear);
        if (go == null)
        {
            return;
        }

        var b = LocalBounds(go);
        // The longer horizontal side of the model is taken as its length axis.
        bool alongX = b.size.x >= b.size.z;
        var length = Mathf.Max(0.1f, alongX ? b.size.x : b.size.z);
        // For example, a 2 m model over a 6 m span gets scale 3 on that axis.
        go.transform.localScale = alongX ? new Vector3(dir.magnitude / length, 1f, 1f) : new Vector3(1f, 1f, dir.magnitude / length);
        // LookRotation aims +z along the span. A model that is long in x is turned a further -90°
        // so x lies along it.
        go.transform.localRotation = Quaternion.LookRotation(dir.normalized, Vector3.up) * (alongX ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
        go.transform.localPosition = Vector3.zero;
        var b2 = LocalBounds(go);
        Move(go, b2, new Vector3(mid.x, mid.y - b2.size.y * 0.5f, mid.z));
    }

    // A flat beam lying at a height, scaled to the span.
    // under = underside at the height instead of its middle.
    static void Beam(Vector3 from, Vector3 to, int wear, bool under = false)
    {
        var mid = (from + to) * 0.5f;
        var dir = to - from;
        // The height difference is dropped, so the beam is always level at the average height of
        // the two ends.
        dir.y = 0f;
        var go = SpProp(new string[] { "darkwood_beam", "wood_beam" }, mid, 0f, false, wear);
        if (go == null)
        {
            return;
        }

        var b = LocalBounds(go);
        bool alongX = b.size.x >= b.size.z;
        // From (-3, y, z) to (3, y, z) the yaw is 90°, then -90° for an x-long model, so it stays
        // axis-aligned.
        var yaw = Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg + (alongX ? -90f : 0f);
        var along = alongX ? b.size.x : b.size.z;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        var sc = Vector3.one;
        if (alongX)
        {
            sc.x = dir.magnitude / Mathf.Max(0.1f, along);
        }
        else
        {
            sc.z = dir.magnitude / Mathf.Max(0.1f, along);
        }

        go.transform.localScale = sc;
        go.transform.localPosition = Vector3.zero;
        var b2 = LocalBounds(go);
        Move(go, b2, new Vector3(mid.x, mid.y - b2.size.y * (under ? 1f : 0.5f), mid.z));
    }

    // ---------------- Memorial ----------------

    // A circle of standing stones on paved ground with a brazier in the middle, the
    // mourner and her brother beside it.
    static void Memorial(Vector2 at, Vector2 from)
    {
        var basePos = new Vector3(at.x, Height(at.x, at.y), at.y);
        parent = groupAll;

        SpPaint(at.x, at.y, 4.3f, TerrainModifier.PaintType.Paved);
        // The angle uses atan2(x, z), the same yaw convention as Quaternion.Euler rotating +z. A
        // stone at angle roadAngle would therefore point straight at from.
        float roadAngle = Mathf.Atan2(from.x - at.x, from.y - at.y) * Mathf.Rad2Deg;  // the road's side of the circle
        for (int n = 0; n < 7; n++)
        {
            float ang = roadAngle + (n + 0.5f) * (360f / 7f);  // half a step off, so no stone stands on the road's line
            var c = new Vector3(at.x, 0f, at.y) + Quaternion.Euler(0, ang, 0) * new Vector3(0, 0, 3.9f);
            c.y = Height(c.x, c.z) - 0.2f;
            // Each stone is stretched to one of three heights.
            SpPaint(c.x, c.z, 1.1f, TerrainModifier.PaintType.Paved);
            var stone = SpProp(new string[] { "stone_pillar", "stone_wall_1x1" }, c, ang, false);
            if (stone != null)
            {
                var bb = LocalBounds(stone);
                // Heights cycle 2.2, 2.6, 3.0 by n % 3, so stones 0 and 6 both come out 2.2. The
                // scale multiplies the current one by target height over measured height.
                stone.transform.localScale = Vector3.Scale(stone.transform.localScale,
                    new Vector3(1f, (2.2f + (n % 3) * 0.4f) / Mathf.Max(0.1f, bb.size.y), 1f));
                // Position is zeroed before measuring again so the bounds reflect only the new
                // scale.
                stone.transform.localPosition = Vector3.zero;
                Move(stone, LocalBounds(stone), c);
            }
        }

        for (int st = 0; st < 3; st++)
        {
            parent = stageGroups[st];
            SpProp(new string[] { "piece_brazierfloor02", "piece_brazierfloor01" }, new Vector3(at.x, basePos.y, at.y),
                0f, false, -1, st > 0, st == 0);
        }

        // The mourner stands on the far side of the hearth from the road, facing it.
        parent = stageGroups[2];
        // The seat is 2.3 from the centre on the side away from from. If from equals at,
        // normalized gives zero and the seat is the centre itself.
        var seat = at - (from - at).normalized * 2.3f;
        memorialMourner = SoulAt(new Vector3(seat.x, Height(seat.x, seat.y), seat.y),
            new Vector3(at.x - seat.x, 0, at.y - seat.y), "");
        Talks(memorialMourner, "$iov_brimsoul_mourner1", "$iov_brimsoul_mourner2", "$iov_brimsoul_mourner3");
        memorialMourner.gave = "$iov_brimsoul_mourner_gave";
        memorialMourner.kept = "$iov_brimsoul_mourner_kept";
        memorialMourner.replaces = 1;
        memorialMourner.home = 1;

        // Her brother stands beside her.
        var brotherOffset = new Vector2(-(at.y - seat.y), at.x - seat.x).normalized * 1.1f;
        // The brother stands 1.1 to the side, perpendicular to the line from seat to centre.
        var brotherSeat = seat + brotherOffset;
        var brother = SoulAt(new Vector3(brotherSeat.x, Height(brotherSeat.x, brotherSeat.y), brotherSeat.y),
            new Vector3(at.x - brotherSeat.x, 0, at.y - brotherSeat.y), "");
        Talks(brother, "$iov_brimsoul_brother_home");
        brother.onlyGiven = true;
        brother.index = 40;
        brother.home = 2;
        soulCount--;      // not part of the village's count
        if (keptMourner != null)
        {
            // The kept souls copy indices from the souls made above, so this must run after both
            // SoulAt calls.
            keptMourner.index = memorialMourner.index;
            keptMourner.onlyGiven = true;
            Talks(keptMourner, "$iov_brimsoul_mourner_table");
        }

        if (keptBrother != null)
        {
            keptBrother.index = brother.index;
            keptBrother.onlyGiven = true;
            Talks(keptBrother, "$iov_brimsoul_brother_table");
        }

        // Kept for HomeWay: where the circle is, and which way is sideways of the mourner.
        memorialAt = at;
        // This is the same sideways direction the brother was placed along.
        memorialAside = new Vector2(-(at.y - seat.y), at.x - seat.x).normalized;
    }

    // Points beside a lane, offset to its right by the given distance and widened at
    // the corners so the offset stays even along both legs.
    static List<Vector2> Beside(List<Vector2> lane, float by)
    {
        var result = new List<Vector2>();
        for (int k = 0; k < lane.Count; k++)
        {
            var inDir = k > 0 ? (lane[k] - lane[k - 1]).normalized : Vector2.zero;
            var outDir = k < lane.Count - 1 ? (lane[k + 1] - lane[k]).normalized : Vector2.zero;
            var sum = inDir + outDir;
            // For a U-turn the two directions cancel, so the heading falls back to the outgoing
            // leg. A single-point lane has no direction and its point is returned unshifted.
            var heading = sum.sqrMagnitude > 0.0001f ? sum.normalized : outDir != Vector2.zero ? outDir : inDir;
            // The side is the heading turned clockwise, which is the right-hand side.
            var side = new Vector2(heading.y, -heading.x);
            // Stretch is 1 over the cosine of half the turn, capped at 2. At a 90° corner the 0.9
            // offset becomes about 1.27, keeping 0.9 from both legs.
            float stretch = inDir != Vector2.zero && outDir != Vector2.zero
                ? 1f / Mathf.Max(0.5f, Vector2.Dot(side, new Vector2(inDir.y, -inDir.x)))
                : 1f;
            result.Add(lane[k] + side * by * stretch);
        }

        return result;
    }

    // The mourner's route home: her own seat, out of the circle toward the given
    // point, round the ring to the hall door, and just inside it.
    static void HomeWay(Vector2 via, Vector2 hallDoor)
    {
        // HomeWay needs Memorial to have run first, since it reads memorialMourner, memorialAt and
        // memorialAside.
        if (memorialMourner == null)
        {
            return;
        }

        var at = memorialAt;
        var gate = (via - at).normalized;
        var path = new List<Vector2>();
        path.Add(at + gate * 3.9f);            // out the circle's mouth
        path.Add(at + gate * 5.5f);
        path.Add(via);
        path.Add(via.normalized * 8.9f);       // out to the ring
        var route = path;
        var stands = new List<Vector2>();
        stands.Add(at + memorialAside * 2.2f); // her own seat, sideways of the circle
        stands.AddRange(Beside(route, 0.9f));

        // Around the ring to the door's side, in short arcs.
        float rim = Mathf.Atan2(via.y, via.x), door = Mathf.Atan2(hallDoor.y, hallDoor.x);
        // DeltaAngle gives the shorter signed turn, so the arc never goes the long way round the
        // ring.
        float turn = Mathf.DeltaAngle(rim * Mathf.Rad2Deg, door * Mathf.Rad2Deg) * Mathf.Deg2Rad;
        // For example, a 90° turn gives ceil(4.5) = 5 steps, with 4 arc points 18° apart.
        int steps = Mathf.Max(2, Mathf.CeilToInt(Mathf.Abs(turn) / (Mathf.PI / 9f)));  // ~20 degrees a leg
        // k runs from 1 to steps - 1 because both ends of the arc are already on the route.
        for (int k = 1; k < steps; k++)
        {
            float a = rim + turn * k / steps;
            // Arc points lie on the 8.9 ring itself and are not offset by Beside like the straight
            // legs.
            stands.Add(new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 8.9f);  // on the ring's edge
        }

        // In to the door.
        var through = new List<Vector2> { hallDoor.normalized * 8.9f, hallDoor };
        var final = Beside(through, 0.9f);
        stands.AddRange(final);
        stands.Add(hallDoor + hallDoor.normalized * 1.5f);  // just inside the sill

        memorialMourner.route = new Vector3[stands.Count];
        for (int k = 0; k < stands.Count; k++)
        {
            memorialMourner.route[k] = new Vector3(stands[k].x, Height(stands[k].x, stands[k].y), stands[k].y);
        }
    }

    // ---------------- Gardens: clearings and civilized plantings ----------------

    // Ground that later placements must keep clear of, recorded in advance so
    // positions can pick clear ground instead.
    static void Taken(Vector2 at, float radius)
    {
        // The circle is packed as x, z and radius in a Vector3. Free reads the radius back from z.
        takenCircles.Add(new Vector3(at.x, at.y, radius));
    }

    // The first spot that is clear by the given radius, else the last spot of the list.
    static Vector2 PickFree(float radius, params Vector2[] spots)
    {
        foreach (var spot in spots)
        {
            // The 0.5 slack can make the margin negative for radii under 0.5, letting spots
            // overlap taken ground slightly.
            if (Free(spot.x, spot.y, radius - 0.5f))
            {
                return spot;
            }
        }

        // If no spot is clear, the last one is used anyway. An empty list throws here.
        return spots[spots.Length - 1];
    }

    static bool Free(float x, float z, float margin)
    {
        foreach (var t in takenCircles)
        {
            // Because the test is strict, a point exactly on an edge counts as free.
            if ((x - t.x) * (x - t.x) + (z - t.y) * (z - t.y) < (t.z + margin) * (t.z + margin))
            {
                return false;
            }
        }

        foreach (var f in occupied)
        {
            var b = f;
            // Each occupied footprint is an oriented box. The point is rotated by -Yaw into the
            // box frame and tested against its half extents.
            var local = Quaternion.Euler(0, -b.Yaw, 0) * new Vector3(x - b.At.x, 0, z - b.At.y);
            if (Mathf.Abs(local.x) < b.Half.x + margin && Mathf.Abs(local.z) < b.Half.y + margin)
            {
                return false;
            }
        }

        foreach (var p in pathPoints)
        {
            if ((x - p.x) * (x - p.x) + (z - p.y) * (z - p.y) < (1.6f + margin) * (1.6f + margin))
            {
                return false;
            }
        }

        return true;
    }

    // The meadow: wild plants and stones scattered over the island's free ground,
    // in noise-driven patches with bare ground between them.
    static void SpMeadow(LargeKind kind)
    {
        parent = groupAll;
        var bushes = new[] { "Bush01", "Bush02_en", "shrub_2" };
        int n = 0;
        // Plants keep 6 m inside the shore.
        float reach = kind.Shore - 6f;
        for (float x = -reach; x <= reach; x += 4.5f)
        {
            for (float z = -reach; z <= reach; z += 4.5f)
            {
                // The noise displaces each 4.5 m grid point by up to ±2 m on each axis, breaking
                // up the grid.
                float px = x + 2f * (Mathf.PerlinNoise(x * 0.31f + 5f, z * 0.17f) - 0.5f) * 2f;
                float pz = z + 2f * (Mathf.PerlinNoise(z * 0.23f, x * 0.29f + 9f) - 0.5f) * 2f;
                if (px * px + pz * pz > reach * reach || Height(px, pz) < 0.8f || !Free(px, pz, 0.8f))
                {
                    continue;  // past the rim, too low, or on taken ground
                }

                // Noise from 0.25 to 0.75 maps onto patch values 0 to 1. Values outside that range
                // clamp to the end bands.
                float patch = Mathf.Clamp01((Mathf.PerlinNoise(px * 0.07f + 300f, pz * 0.07f + 77f) - 0.25f) / 0.5f);
                float jitter = Mathf.PerlinNoise(px * 0.9f + 11f, pz * 0.9f + 3f);
                if (jitter < 0.3f)
                {
                    continue;  // sparse, with patches of bare ground between the plants
                }

                string prefab;
                float radius = 0f;
                if (patch < 0.2f)                                    // bush patch, tall enough to hide in
                {
                    // jitter is at least 0.3 here, so the index starts at 3 before the modulo.
                    prefab = bushes[(int)(jitter * 10f) % bushes.Length];
                    radius = 0.1f;
                }
                else if (patch < 0.28f)                              // dwarf woodland
                {
                    prefab = jitter > 0.55f ? "Beech_small1" : "Beech_small2";
                    radius = 0.05f;
                }
                else if (patch < 0.36f)                              // brambles
                {
                    prefab = jitter > 0.6f ? "RaspberryBush" : "BlueberryBush";
                    radius = 0.05f;
                }
                else if (patch < 0.46f)                              // wild flax
                {
                    prefab = "Pickable_Flax_Wild";
                }
                else if (patch < 0.55f)                              // thistle
                {
                    prefab = "Pickable_Thistle";
                }
                else if (patch < 0.63f)                              // stones
                {
                    prefab = jitter > 0.6f ? "Rock_4" : "Rock_7_meadows";
                    radius = 0.15f;
                }
                else if (patch < 0.72f)                              // mushrooms
                {
                    prefab = "Pickable_Mushroom";
                }
                else                                                 // dandelions
                {
                    prefab = "Pickable_Dandelion";
                }

                // A missing prefab falls back to dandelion, which then also gets a clump.
                if (Find(new[] { prefab }) == null)
                {
                    prefab = "Pickable_Dandelion";
                }

                // Rotation comes from position, so SpMeadow itself draws nothing from
                // villageRandom.
                MeadowPlant(prefab, px, pz, Mathf.Repeat(px * 37f + pz * 11f, 360f), radius);
                n++;

                if (prefab == "Pickable_Dandelion")
                {
                    // dandelion patches, clumps of three
                    for (int k = 0; k < 3; k++)
                    {
                        float qx = px + 1.3f * Mathf.Cos(k * 2.1f + jitter * 6f);
                        float qz = pz + 1.3f * Mathf.Sin(k * 2.1f + jitter * 6f);
                        // Clump plants check only the free test, not the rim or height limits.
                        if (Free(qx, qz, 0.5f))
                        {
                            MeadowPlant(prefab, qx, qz, k * 97f, radius);
                            n++;
                        }
                    }
                }
            }
        }

        Plugin.Debug("Brim village: its meadow, " + n + " plants and stones");
    }
}
