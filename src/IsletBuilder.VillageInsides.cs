/*
 * Furnishes the inside of one village building, chosen by its trade and a stage number. It places
 * props, seats, wall pieces and spirits through the builder's shared Sp helpers. Positions use a
 * frame centered on the building, with x across the width, z along the length and the door end
 * toward negative z. Stage 0 lays rubble, stage 1 lays a hearth or piles, and any other stage lays
 * either the full hall feast or the trade lodge's furniture. P and Sconce turn a spot given
 * against the half-sizes into a piece pushed flush to one or more walls, and Warmth adds a heat
 * trigger over home beds. The hall pass shares state with the rest of the builder: it resets
 * hallSeat and hallSouls, lowers soulCount for kept seats and fills keptMourner and keptBrother.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// length is the full extent along z and width the full extent along x; every position
        /// below is relative to the building's center.
        /// </summary>
        private static void Inside(Trade trade, int stage, float length, float width)
        {
            // Both hall counters restart on every call. hallSeat ends as the number of feast seats
            // visited, and hallSouls as the number of ordinary hall spirits actually placed; other
            // trades leave both at zero.
            hallSeat = hallSouls = 0;
            // side is half the length, used for z, and back is half the width, used for x. P and
            // Sconce receive them in the order back, side, which those helpers read as their own
            // side and back.
            float side = length * 0.5f, back = width * 0.5f;

            // Stage 0 scatters six rubble heaps in the hall or three elsewhere, and gives the hall
            // a hearth prop 7 in from the door end, the spot where stage 1 builds its hearth.
            if (stage == 0)
            {
                Rubble(length, width, trade == Trade.Hall ? 6 : 3);
                if (trade == Trade.Hall)
                {
                    SpProp(new[] { "hearth" }, new Vector3(0f, 0f, -side + 7f), 0f, false, -1, false, true);
                }
                return;
            }

            // The village: feast tables down both sides and a high seat.
            if (trade == Trade.Hall)
            {
                // Stage 1 in the hall is only the hearth and its spit, with no HallSpits entry.
                if (stage == 1)
                {
                    SpSpit(Hearth(new Vector3(0f, 0f, -side + 7f)), 0, null, true);
                    return;
                }

                // seat numbers the fire and table spots in order: the two braziers take HallSpits
                // 0 and 1, and the four tables then take 2 to 5 in SpFeastTable.
                int seat = 0;

                // A brazier at either end of the feast.
                foreach (float along in new[] { -side + 7f, side - 9f })
                {
                    SpSpit(Hearth(new Vector3(0f, 0f, along)), 0, HallSpits[seat], true);
                    seat++;
                }

                // Two tables a side, each with benches at both ends and
                // a spirit on every seat.
                foreach (float bank in new[] { -1f, 1f })
                    foreach (float along in new[] { -side + 6.3f, -side + 13.1f })
                    {
                        // track sets each table 2.6 in from the half-width on its bank; a width of
                        // 8 puts the tables at x = -1.4 and 1.4.
                        float track = bank * (back - 2.6f);
                        GameObject board = SpProp(
                            new[] { "piece_table_oak", "piece_table" },
                            new Vector3(track, 0f, along));
                        SpAlongZ(board, new Vector3(track, 0f, along));
                        SpFeastTable(board, seat++);
                        // Each table gets four benches, one at each x end (±1.15) at each of two z
                        // spots (±1.6). Each bench is turned by -Sign(end) so that it faces back
                        // toward the table.
                        foreach (float end in new[] { -1.15f, 1.15f })
                        foreach (float seatDist in new[] { -1.6f, 1.6f })
                        {
                            GameObject pew = SpSeat(
                                new[] { "piece_bench01" },
                                new Vector3(track + end, 0f, along + seatDist),
                                new Vector3(-Mathf.Sign(end), 0f, 0f));
                            // The mourner and his brother keep their own
                            // seats at the first table.
                            bool kept = bank < 0f && along < 0f && seatDist < 0f;
                            // Each bench holds two seats, at ±0.55 from its middle, so four tables
                            // give 32 visits to hallSeat.
                            foreach (float toEdge in new[] { -0.55f, 0.55f })
                            {
                                hallSeat++;
                                // On a kept bench, only the seat whose SeatZ is lower than its
                                // opposite edge goes to a kept spirit. The other seat falls
                                // through to an ordinary spirit.
                                if (kept && pew != null && SeatZ(pew, toEdge) < SeatZ(pew, -toEdge))
                                {
                                    SoulSpot mourner = SoulOn(pew, toEdge, true, "Tankard");
                                    if (mourner != null)
                                    {
                                        // home is 3 for the bench at end -1.15 and 4 for the bench
                                        // at end +1.15. The same end chooses keptMourner or
                                        // keptBrother, and each one placed takes one off
                                        // soulCount.
                                        mourner.home = end < 0f ? 3 : 4;
                                        if (end < 0f) keptMourner = mourner; else keptBrother = mourner;
                                        soulCount--;
                                    }
                                    // continue skips the ordinary spirit, so a kept seat stays
                                    // empty when SoulOn returns null.
                                    continue;
                                }
                                // hallSouls counts only spirits that were placed, so the tankard
                                // goes to the second, fifth, eighth and later placed spirits
                                // (hallSouls 1, 4, 7 before the increment).
                                SoulSpot spirit = SoulOn(pew, toEdge, true,
                                    hallSouls % 3 == 1 ? "Tankard" : "");
                                // The first spirit at the feast talks.
                                if (spirit != null && hallSouls++ == 0)
                                {
                                    Talks(spirit, "$iov_brimsoul_talk3", "$iov_brimsoul_hall1", "$iov_brimsoul_talk6");
                                }
                            }
                        }
                    }

                // A stone floor under the high seat.
                float high = side - 2f;
                // The 2.01 bound lets the third step at x = 2 pass despite float error. The three
                // tiles sit 0.35 up, level with the throne and its torches.
                for (float fx = -2f; fx <= 2.01f; fx += 2f)
                {
                    SpProp(new[] { "stone_floor_2x2" }, new Vector3(fx, 0.35f, high), 0f, true);
                }
                // The throne, or a chair when the throne is missing, faces Vector3.back, down the
                // hall toward the door end.
                GameObject seatPiece = SpSeat(
                    new[] { "piece_throne01", "piece_chair02" },
                    new Vector3(0f, 0.35f, high),
                    Vector3.back);
                // The high-seat spirit is marked with who = 1 and set to talk; nothing is set when
                // SoulOn returns null.
                SoulSpot chief = SoulOn(seatPiece, 0f, false, "");
                if (chief != null)
                {
                    chief.who = 1;
                    chief.talks = true;
                }

                // Braziers either side of the high seat.
                foreach (float sideX in new[] { -2.4f, 2.4f })
                {
                    SpProp(
                        new[] { "piece_groundtorch", "piece_groundtorch_wood" },
                        new Vector3(sideX, 0.35f, high),
                        0f,
                        false,
                        -1,
                        true);
                }

                // Sconces along the long walls.
                foreach (char wall in new[] { 'L', 'R' })
                foreach (float along in new[] { -side + 3f, -side + 9.7f, side - 4.5f })
                {
                    // Six sconces are placed, at three spots on each long wall, 2.2 up.
                    Sconce(wall, along, 2.2f, back, side);
                }

                // Trophies and shields along the long walls.
                float framing = back - 0.15f;
                // beast counts the eight stands, four along each long wall. It wraps with a
                // modulo, so a HallCatches or HallShields array shorter than eight repeats.
                int beast = 0;
                foreach (float along in new[] { -side + 4.6f, -side + 8f, -side + 11.4f, -side + 14.8f })
                foreach (float bank in new[] { -1f, 1f })
                {
                    SpOnStand(HallCatches[beast % HallCatches.Length], new Vector3(bank, 0f, 0f), framing, 2.1f, along);
                    // Shields hang 3.5 up, or lower when wallsTop - 1.4 is less; for example,
                    // wallsTop 4 gives 2.6.
                    SpOnStand(HallShields[beast % HallShields.Length], new Vector3(bank, 0f, 0f), framing,
                        Mathf.Min(3.5f, wallsTop - 1.4f), along);
                    beast++;
                }
                // Rods and fish on the rest of the walls, and the serpent
                // head over the high seat with banners sized to it.
                SpOnStand(new[] { "FishingRod" }, Vector3.left, framing, 2.1f, -side + 1.4f);
                SpOnStand(new[] { "SpearChitin", "FishingRod" }, Vector3.right, framing, 2.1f, -side + 1.4f);
                SpOnStand(new[] { "Fish12", "Fish11", "Fish4_cave" }, Vector3.left, framing, 2.1f, side - 2.8f);
                SpOnStand(new[] { "Fish9", "Fish12" }, Vector3.right, framing, 2.1f, side - 2.8f);
                // The serpent head goes on the far wall, 0.15 inside side, centered at x 0 and
                // raised 0.3 above wallsTop.
                GameObject head = SpOnStand(new[] { "TrophySerpent" }, Vector3.forward, side - 0.15f, wallsTop + 0.3f, 0f);
                // With no head, default Bounds has zero size, so both size tests below fail and
                // the fallback values apply.
                Bounds box = head != null ? LocalBounds(head) : default(Bounds);
                // reach is the head's half-width when it is wider than 0.5, else 1.6. A head 4
                // wide gives reach 2 and banners at x ±3.6; the fallback gives ±3.2.
                float reach = box.size.x > 0.5f ? box.extents.x : 1.6f;
                // topY is the head's local top when it is taller than 0.5, else wallsTop + 2.3.
                float topY = box.size.y > 0.5f ? box.max.y : wallsTop + 2.3f;
                foreach (float bank in new[] { -1f, 1f })
                {
                    SpBannerOn("piece_banner02", Vector3.forward, side - 0.15f, topY, bank * (reach + 1.6f));
                }
                Plugin.Debug("Brim village: the serpent's head over the high seat reaches " + reach.ToString("F1")
                    + " m either side, up to " + topY.ToString("F1") + " m");

                // Rugs before the high seat and at the door.
                SpProp(new[] { "rug_fur", "rug_wolf", "rug_deer" }, new Vector3(0f, 0.02f, high - 2.8f));
                SpProp(new[] { "rug_wolf", "rug_fur" }, new Vector3(0f, 0.02f, -side + 3f), 90f);
                return;
            }

            // At stage 1, trade buildings heap piles while a home gets nothing.
            if (stage == 1)
            {
                if (trade != Trade.Home)
                {
                    Piles(length, width);
                }
                return;
            }

            // The trade lodges.
            const string bed = "bed";
            // rest lists "bed" first, and the home case matches that same constant when it adds
            // warmth.
            string[] rest = { bed, "piece_bed02" }, chest = { "piece_chest_wood" }, table = { "piece_table" },
                bench = { "piece_bench01" }, keg = { "barrell" }, torch = { "piece_groundtorch_wood", "piece_groundtorch" };
            // Each case places pieces with P against the half-sizes and names the walls to push
            // them to; 'R','B', for example, sets a chest into the back right corner.
            switch (trade)
            {
                case Trade.Smith:
                    P(new[] { "forge" }, -1.6f, side - 1f, 180f, ' ', back, side, 'B');
                    GameObject grate = P(new[] { "forge_ext1", "forge_ext2" },
                        -back + 0.6f, side - 3.5f, 90f, ' ', back, side, 'L');
                    if (grate != null)
                    {
                        Bounds near = LocalBounds(grate);
                        // The smith stands 0.6 past the grate's far x edge, level with its middle,
                        // facing left toward it and holding a hammer.
                        SoulSpot smith = SoulAt(new Vector3(near.max.x + 0.6f, 0f, near.center.z), Vector3.left, "Hammer", 1.4f);
                        smith.chest = "ArmorLeatherChest";
                        Talks(smith, "$iov_brimsoul_smith1", "$iov_brimsoul_smith2", "$iov_brimsoul_smith3");
                    }
                    P(new[] { "piece_workbench" }, back - 1f, 1f, -90f, 'z', back, side, 'R');
                    P(chest, back - 0.5f, side - 0.6f, -90f, ' ', back, side, 'R', 'B');
                    // The bed is laid along z against the right wall, 2.4 from the door end.
                    P(rest, back - 1f, -side + 2.4f, 0f, 'z', back, side, 'R');
                    SpProp(torch, new Vector3(-back + 0.6f, 0f, -side + 0.8f), 0f, false, -1, true);
                    Sconce('B', 1.3f, 1.6f, back, side);
                    Sconce('L', -1.5f, 1.6f, back, side);
                    SpProp(new[] { "rug_wolf", "rug_fur" }, new Vector3(0.5f, 0.02f, -0.8f));
                    break;
                case Trade.Weaver:
                    P(rest, -back + 1.6f, side - 1f, 90f, 'x', back, side, 'L', 'B');
                    P(chest, back - 0.5f, side - 0.6f, -90f, ' ', back, side, 'R', 'B');
                    // The weaver stands at the wheel's inner side.
                    GameObject loom = P(new[] { "piece_spinningwheel" }, back - 1f, 0.5f, -90f, ' ', back, side, 'R');
                    if (loom != null)
                    {
                        Bounds wheel = LocalBounds(loom);
                        // The weaver stands 0.5 on the room side of the wheel's lower x edge,
                        // facing right toward it, with no item.
                        SoulSpot weaver = SoulAt(new Vector3(wheel.min.x - 0.5f, 0f, wheel.center.z), Vector3.right, "", 0f);
                        weaver.index = 101;
                        Talks(weaver, "$iov_brimsoul_weaver1", "$iov_brimsoul_weaver2", "$iov_brimsoul_weaver3");
                    }
                    P(chest, -back + 0.5f, 0f, 90f, ' ', back, side, 'L');
                    GameObject laid = P(table, back - 1.6f, -side + 0.8f, 0f, 'x', back, side, 'F');
                    // SpLaid receives the table exactly as P returned it, which may be null. The
                    // cases use numbers 11 to 14.
                    SpLaid(laid, 11);
                    if (laid != null)
                    {
                        // The bench goes 0.55 past the table's far z edge and faces back toward
                        // it; the bounds are read after P's wall push.
                        SpSeat(bench, new Vector3(LocalBounds(laid).center.x, 0f, LocalBounds(laid).max.z + 0.55f), Vector3.back);
                    }
                    SpProp(torch, new Vector3(-back + 0.6f, 0f, -side + 0.8f), 0f, false, -1, true);
                    Sconce('B', 1f, 1.6f, back, side);
                    Sconce('R', -2.2f, 1.6f, back, side);
                    SpProp(new[] { "rug_fur", "rug_deer" }, new Vector3(-0.5f, 0.02f, 1f), 90f);
                    break;
                case Trade.Fisher:
                    P(rest, 0f, side - 1f, 90f, 'x', back, side, 'B');
                    // A bench with a seated spirit beside the table.
                    GameObject fishTable = P(table, -back + 1f, 0.3f, 0f, 'z', back, side, 'L');
                    SpLaid(fishTable, 12);
                    if (fishTable != null)
                    {
                        // The bench sits 0.55 past the table's max x and faces left toward it; its
                        // spirit holds nothing and has no lines.
                        SoulOn(SpSeat(bench, new Vector3(LocalBounds(fishTable).max.x + 0.55f, 0f, LocalBounds(fishTable).center.z), Vector3.left), 0f, true, "");
                    }
                    P(chest, back - 0.5f, 1.2f, -90f, ' ', back, side, 'R');
                    P(keg, back - 0.5f, -side + 0.6f, 0f, ' ', back, side, 'R', 'F');
                    // The second keg stands behind the first, turned 40 and pushed only to the
                    // right wall.
                    P(keg, back - 0.5f, -side + 1.6f, 40f, ' ', back, side, 'R');
                    SpProp(torch, new Vector3(-back + 0.5f, 0f, -side + 0.8f), 0f, false, -1, true);
                    Sconce('L', -2.5f, 1.6f, back, side);
                    Sconce('R', -1.2f, 1.6f, back, side);
                    SpProp(new[] { "rug_deer", "rug_fur" }, new Vector3(0.3f, 0.02f, -1.2f));
                    break;
                case Trade.Brewer:
                    P(new[] { "fermenter" }, -back + 1.2f, side - 1f, 180f, ' ', back, side, 'B', 'L');
                    P(new[] { "fermenter" }, 0.6f, side - 1f, 180f, ' ', back, side, 'B');
                    // Kegs stacked in the front corner.
                    P(keg, -back + 0.5f, -side + 0.6f, 0f, ' ', back, side, 'L', 'F');
                    P(keg, -back + 0.5f, -side + 1.6f, 30f, ' ', back, side, 'L');
                    P(keg, -back + 1.4f, -side + 0.6f, 70f, ' ', back, side, 'F');
                    GameObject mead = P(table, -back + 1f, 1.2f, 0f, 'z', back, side, 'L');
                    SpLaid(mead, 13);
                    if (mead != null)
                    {
                        // The brewer is seated on the bench by the mead table with a tankard and
                        // gets three lines.
                        SoulSpot brewer = SoulOn(SpSeat(bench, new Vector3(LocalBounds(mead).max.x + 0.55f, 0f, LocalBounds(mead).center.z), Vector3.left), 0f, true, "Tankard");
                        Talks(brewer, "$iov_brimsoul_brewer1", "$iov_brimsoul_brewer2", "$iov_brimsoul_brewer3");
                    }
                    P(rest, back - 1f, 2f, 0f, 'z', back, side, 'R');
                    P(chest, back - 0.5f, -1.2f, -90f, ' ', back, side, 'R');
                    SpProp(torch, new Vector3(back - 0.6f, 0f, -side + 0.8f), 0f, false, -1, true);
                    Sconce('L', -2f, 1.6f, back, side);
                    Sconce('R', -3.5f, 1.6f, back, side);
                    SpProp(new[] { "rug_fur", "rug_wolf" }, new Vector3(1f, 0.02f, -3f));
                    break;
                default:
                    // default serves Home and any trade not named above.
                    GameObject homeTable = P(table, -back + 1f, -1.8f, 0f, 'z', back, side, 'L');
                    SpLaid(homeTable, 14);
                    if (homeTable != null)
                    {
                        SpSeat(bench, new Vector3(LocalBounds(homeTable).max.x + 0.55f, 0f, LocalBounds(homeTable).center.z), Vector3.left);
                    }
                    // Sconces either side of the door.
                    foreach (float hand in new[] { -1f, 1f })
                    {
                        // Sconces flank the door at doorAt ± (doorWide / 2 + 0.7); a door 2 wide
                        // at 0 gives x = -1.7 and 1.7, each 0.7 clear of a jamb.
                        Sconce('F', doorAt + hand * (doorWide * 0.5f + 0.7f), 1.6f, back, side);
                    }
                    Sconce('B', 0f, 1.6f, back, side);
                    // homeLocal is filled elsewhere; each piece whose first prefab name is "bed"
                    // gets a heat area 0.6 above it, with radius 2.2.
                    foreach (HomePiece piece in homeLocal)
                    {
                        if (piece.Prefab[0] == bed)
                        {
                            Warmth(piece.At + Vector3.up * 0.6f, 2.2f);
                        }
                    }
                    SpProp(new[] { "rug_deer", "rug_fur" }, new Vector3(0.6f, 0.02f, 1f));
                    break;
            }
        }

        // Places a piece, optionally lays it along an axis, then pushes
        // it against each of the given walls.
        private static GameObject P(string[] names, float x, float z, float yaw,
            char lie, float side, float back, params char[] walls)
        {
            Vector3 pos = new Vector3(x, 0f, z);
            GameObject piece = SpProp(names, pos, yaw);
            // A missing prefab returns null before any laying or pushing, so callers test the
            // result.
            if (piece == null) return null;
            // lie 'z' or 'x' realigns the piece at its original spot; any other char, such as ' ',
            // keeps the given yaw.
            if (lie == 'z') SpAlongZ(piece, pos);
            else if (lie == 'x') SpAlongX(piece, pos);
            // Walls are applied in the order given, so two walls set a corner. 'L'/'R' use side
            // and 'B'/'F' use back, each 0.15 in; any other char is ignored.
            foreach (char wall in walls)
            {
                if (wall == 'L') SpAgainst(piece, Vector3.left, side - 0.15f);
                else if (wall == 'R') SpAgainst(piece, Vector3.right, side - 0.15f);
                else if (wall == 'B') SpAgainst(piece, Vector3.forward, back - 0.15f);
                else if (wall == 'F') SpAgainst(piece, Vector3.back, back - 0.15f);
            }
            return piece;
        }

        /// <summary>
        /// Called like P, with half the width as side and half the length as back. The piece sits
        /// 0.6 in from the wall plane, which is 0.15 inside the half-size.
        /// </summary>
        private static GameObject Sconce(char wall, float along, float y,
            float side, float back)
        {
            // horizontal marks the x walls L and R, whose plane lies at side - 0.15; B and F use
            // back - 0.15.
            bool horizontal = wall == 'L' || wall == 'R';
            // toward points from the chosen wall into the room.
            Vector3 toward = wall == 'L' ? Vector3.right
                : wall == 'R' ? Vector3.left
                : wall == 'B' ? Vector3.back : Vector3.forward;
            float wallZ = horizontal ? side - 0.15f : back - 0.15f;
            // at lies 0.6 inside the wall plane and is shifted along the wall; for wall 'L' with
            // side 3, wallZ is 2.85 and at is (-2.25, 0, along).
            Vector3 at = -toward * (wallZ - 0.6f)
                + (horizontal ? new Vector3(0f, 0f, along) : new Vector3(along, 0f, 0f));
            // Without a wall sconce, a standing torch by the wall.
            Vector3 lean = SconceLean();
            // A zero lean sends the standing-torch path, which keeps the torch on the floor and
            // pushes it to 0.1 short of the wall plane.
            if (lean == Vector3.zero)
            {
                return SpAgainst(SpProp(new[] { "piece_groundtorch_wood" }, at, 0f, false, -1, true), -toward, wallZ - 0.1f);
            }
            // Only the wall sconce is raised to y, yawed by YawFor from lean and the inward
            // direction, and pushed to the wall plane itself.
            at.y = y;
            return SpAgainst(SpProp(SconceNames, at, YawFor(lean, toward), false, -1, true), -toward, wallZ);
        }

        // A warm area around a spot, as a fire gives.
        private static void Warmth(Vector3 at, float radius)
        {
            GameObject warmth = new GameObject("IoV_SpiritWarmth");
            // Passing false to SetParent makes at a position local to parent.
            warmth.transform.SetParent(parent, false);
            warmth.transform.localPosition = at;
            warmth.layer = LayerMask.NameToLayer("character_trigger");
            SphereCollider sphere = warmth.AddComponent<SphereCollider>();
            // The sphere is a trigger on the character_trigger layer, so it marks an area and
            // blocks no movement.
            sphere.isTrigger = true;
            sphere.radius = radius;
            warmth.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        }
    }
}
