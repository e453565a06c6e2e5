/*
 * Furnishes the inside of one islet house in stages, with one call per stage. Stage 0 scatters
 * rubble, and stage 1 adds the hall's spit or, for other houses, piles. Any later stage either
 * fully furnishes the Home hall or runs one layout per trade. Placement goes through the small
 * helpers at the end: P positions a prop, turns it and pushes it against walls; Sconce puts a
 * light on a wall; Warmth adds a heat area. Positions are local to the house, with x across the
 * width and z along the length, so the south end is at -length/2 and the north end at +length/2.
 */
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// The inside of the islet's houses, furnished stage by stage.
    /// </summary>
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Every call resets the shared hall counters first, and which branch runs depends on the
        /// stage. Stages 0 and 1 return early, while any other stage value, negative ones included,
        /// falls through to the full furnishing.
        /// </summary>
        private static void Inside(Trade trade, int stage, float length, float width)
        {
            // Resetting here means the counters are zero after any non-Home house or early stage,
            // and only the Home hall's full stage raises them again.
            hallSeat = hallSouls = 0;
            // Half the length and width, so walls sit at ±hw in x and ±hl in z. For example, a
            // length of 30 puts the south wall at z = -15 and this hearth at -8.
            float hl = length * 0.5f, hw = width * 0.5f;
            switch (stage)
            {
                // rubble on the bare floor, and the hall's first hearth against the south end
                case 0:
                    // The hall gets six rubble pieces and every other house three.
                    Rubble(length, width, trade == Trade.Home ? 6 : 3);
                    if (trade == Trade.Home)
                        SpProp(new[] { "hearth" }, new Vector3(0f, 0f, -hl + 7f), 0f, false, -1, false, true);
                    return;
                // the hall's spit over that hearth
                case 1 when trade == Trade.Home:
                    // Uses the same z as the stage-0 hearth, so the spit sits over it.
                    SpSpit(Hearth(new Vector3(0f, 0f, -hl + 7f)), 0, null, true);
                    return;
                case 1:
                    Piles(length, width);
                    return;
            }

            // Only stages other than 0 and 1 reach this point. The Home hall returns at the end of
            // this block, so trade layouts below never run for it.
            if (trade == Trade.Home)
            {
                // two hearths down the middle, each with its own spit
                int feast = 0;
                // The two hearth spits take HallSpits[0] and HallSpits[1], which leaves feast at 2
                // for the tables.
                foreach (float hz in new[] { -hl + 7f, hl - 9f })
                {
                    SpSpit(Hearth(new Vector3(0f, 0f, hz)), 0, HallSpits[feast], true);
                    feast++;
                }
                // two feast tables on each flank, benched on both sides, the spirits on the seats
                foreach (float side in new[] { -1f, 1f })
                foreach (float tz in new[] { -hl + 6.3f, -hl + 13.1f })
                {
                    // Each table sits 2.6 in from its flank wall, mirrored by side.
                    float tx = side * (hw - 2.6f);
                    GameObject table = SpProp(new[] { "piece_table_oak", "piece_table" },
                        new Vector3(tx, 0f, tz), 0f, false, -1, false, false);
                    SpAlongZ(table, new Vector3(tx, 0f, tz));
                    // The four tables take feast indices 2 to 5, continuing after the two spits.
                    SpFeastTable(table, feast++);
                    foreach (float dx in new[] { -1.15f, 1.15f })
                    foreach (float dz in new[] { -1.6f, 1.6f })
                    {
                        // Four benches per table, one on each side and at each end in z, all
                        // facing the table by pointing against the sign of their x offset.
                        GameObject bench = SpSeat(new[] { "piece_bench01" },
                            new Vector3(tx + dx, 0f, tz + dz), new Vector3(-Mathf.Sign(dx), 0f, 0f));
                        // on the west flank's near benches the southern seat stays free
                        bool corner = side < 0f && tz < 0f && dz < 0f;
                        // Each bench holds two seat spots at ±0.55, so four tables give 32 spots
                        // in all. On the west table's southern benches, marked as corner when tz
                        // is negative, the seat with the lower z is skipped.
                        foreach (float along in new[] { -0.55f, 0.55f })
                        {
                            // Counted before the skip, so hallSeat includes seats left free and
                            // seats where no soul could be placed.
                            hallSeat++;
                            if (corner && bench != null && SeatZ(bench, along) < SeatZ(bench, -along))
                                continue;
                            // hallSouls counts only souls actually placed, so the ones placed when
                            // it reads 1, 4, 7 and so on hold a tankard.
                            SoulSpot soul = SoulOn(bench, along, true, hallSouls % 3 == 1 ? "Tankard" : "");
                            // The first placed soul, checked before the increment, is the talker
                            // with its own lines.
                            if (soul != null && hallSouls++ == 0)
                            {
                                soul.talks = true;
                                soul.lines = new[] { "$iov_brimsoul_talk3", "$iov_brimsoul_talk6" };
                            }
                        }
                    }
                }
                // stone plates under the high seat, raised 0.35
                float seatZ = hl - 2f;
                // Runs for x = -2, 0 and 2, giving three plates. The 0.01 margin keeps float drift
                // from dropping the last one.
                for (float fx = -2f; fx <= 2f + 0.01f; fx += 2f)
                    SpProp(new[] { "stone_floor_2x2" }, new Vector3(fx, 0.35f, seatZ), 0f, true, -1,
                        false, false);
                // the high seat on the plates: the throne, the chair as the fallback
                GameObject high = SpSeat(new[] { "piece_throne01", "piece_chair02" },
                    new Vector3(0f, 0.35f, seatZ), Vector3.back);
                // The high-seat soul is marked with who = 1 and talks. It is skipped if neither
                // seat could be placed.
                SoulSpot valda = SoulOn(high, 0f, false, "");
                if (valda != null) { valda.who = 1; valda.talks = true; }
                // torches in stands either side of the high seat
                foreach (float tx in new[] { -2.4f, 2.4f })
                    SpProp(new[] { "piece_groundtorch", "piece_groundtorch_wood" },
                        new Vector3(tx, 0.35f, seatZ), 0f, false, -1, true, false);
                // sconces along both flank walls
                foreach (char side in new[] { 'L', 'R' })
                    foreach (float bz in new[] { -hl + 3f, -hl + 9.7f, hl - SpiritsHeight })
                        Sconce(side, bz, 2.2f, hw, hl);
                // catches and shields on the flank walls, gear and fish on the gable ends
                float w = hw - 0.15f;
                // One counter runs over both flank loops, so eight stands cycle through
                // HallCatches and HallShields by modulo whatever their lengths are.
                int hcFish = 0;
                foreach (float bz in new[] { -hl + 4.6f, -hl + 8f, -hl + 11.4f, -hl + 14.8f })
                foreach (float side in new[] { -1f, 1f })
                {
                    SpOnStand(HallCatches[hcFish % HallCatches.Length],
                        new Vector3(side, 0f, 0f), w, 2.1f, bz);
                    // Shields hang 1.4 below wallsTop but never above 3.5. For example, wallsTop
                    // 4.5 gives 3.1 and wallsTop 6 gives 3.5.
                    SpOnStand(HallShields[hcFish % HallShields.Length],
                        new Vector3(side, 0f, 0f), w, Mathf.Min(3.5f, wallsTop - 1.4f), bz);
                    hcFish++;
                }
                // These use the same left and right directions and distance w as the flank stands,
                // but sit near the south end (-hl + 1.4) and north end (hl - 2.8).
                SpOnStand(new[] { "FishingRod" }, Vector3.left, w, 2.1f, -hl + 1.4f);
                SpOnStand(new[] { "SpearChitin", "FishingRod" }, Vector3.right, w, 2.1f, -hl + 1.4f);
                SpOnStand(new[] { "Fish12", "Fish11", "Fish4_cave" }, Vector3.left, w, 2.1f, hl - 2.8f);
                SpOnStand(new[] { "Fish9", "Fish12" }, Vector3.right, w, 2.1f, hl - 2.8f);
                // the serpent's head over the high seat, a banner either side of it
                GameObject skull = SpOnStand(new[] { "TrophySerpent" },
                    Vector3.forward, hl - 0.15f, wallsTop + 0.3f, 0f);
                // With no skull, an empty Bounds has zero size, so both checks below fall back.
                Bounds mount = skull != null ? LocalBounds(skull) : new Bounds();
                // Half the mount's width if it is wider than 0.5, else 1.6. The banners go 1.6
                // beyond that, so an extent of 1.2 puts them at ±2.8 and the fallback puts them at
                // ±3.2.
                float across = mount.size.x > 0.5f ? mount.extents.x : 1.6f;
                // The mount's top edge if it is taller than 0.5, else 2.3 above wallsTop.
                float up = mount.size.y > 0.5f ? mount.max.y : wallsTop + 2.3f;
                foreach (float side in new[] { -1f, 1f })
                    SpBannerOn("piece_banner02", Vector3.forward, hl - 0.15f, up, side * (across + 1.6f));
                // Reports the measured or fallback spread so the banner spacing can be checked in
                // the log.
                Plugin.Debug("Brim village: the serpent's head over the high seat reaches " +
                    $"{across:F1} m either side, up to {up:F1} m");
                // a rug before the high seat and one by the south end
                SpProp(new[] { "rug_fur", "rug_wolf", "rug_deer" },
                    new Vector3(0f, 0.02f, seatZ - 2.8f), 0f, false, -1, false, false);
                SpProp(new[] { "rug_wolf", "rug_fur" },
                    new Vector3(0f, 0.02f, -hl + 3f), 90f, false, -1, false, false);
                return;
            }

            // Candidate lists tried in order, with later names used where earlier ones can't be
            // placed.
            string[] bedKit = { "bed", "piece_bed02" };
            string[] chestKit = { "piece_chest_wood" };
            string[] tableKit = { "piece_table" };
            string[] benchKit = { "piece_bench01" };
            string[] barrelKit = { "barrell" };
            string[] torchKit = { "piece_groundtorch_wood", "piece_groundtorch" };
            // Every trade case returns on its own. Any trade without a case, other than Home, gets
            // the default layout.
            switch (trade)
            {
                case Trade.Smith:
                {
                    // forge against the north wall, its extension on the west wall with the smith beside it
                    P(new[] { "forge" }, -1.6f, hl - 1f, 180f, ' ', hw, hl, 'B');
                    // FloorRise is used as a small offset here and in several positions below. The
                    // extension goes on the west wall near the forge.
                    GameObject ext = P(new[] { "forge_ext1", "forge_ext2" }, -hw + FloorRise, hl - 3.5f, 90f,
                        ' ', hw, hl, 'L');
                    if (ext != null)
                    {
                        Bounds eb = LocalBounds(ext);
                        // The smith stands FloorRise east of the extension's east edge, at its
                        // centre in z, facing west toward it.
                        SoulAt(new Vector3(eb.max.x + FloorRise, 0f, eb.center.z),
                            Vector3.left, "Hammer", 1.4f).chest = "ArmorLeatherChest";
                    }
                    P(new[] { "piece_workbench" }, hw - 1f, 1f, -90f, 'z', hw, hl, 'R');
                    // Two wall letters push the chest into the north-east corner.
                    P(chestKit, hw - 0.5f, hl - FloorRise, -90f, ' ', hw, hl, 'R', 'B');
                    P(bedKit, hw - 1f, -hl + 2.4f, 0f, 'z', hw, hl, 'R');
                    SpProp(torchKit, new Vector3(-hw + FloorRise, 0f, -hl + 0.8f), 0f, false, -1, true, false);
                    Sconce('B', 1.3f, 1.6f, hw, hl);
                    Sconce('L', -1.5f, 1.6f, hw, hl);
                    SpProp(new[] { "rug_wolf", "rug_fur" }, new Vector3(0.5f, 0.02f, -0.8f),
                        0f, false, -1, false, false);
                    return;
                }
                case Trade.Weaver:
                {
                    // The 'x' lie and the L and B walls put the bed in the north-west corner.
                    P(bedKit, -hw + 1.6f, hl - 1f, 90f, 'x', hw, hl, 'L', 'B');
                    P(chestKit, hw - 0.5f, hl - FloorRise, -90f, ' ', hw, hl, 'R', 'B');
                    // the spinning wheel on the east wall, the weaver at its west side
                    GameObject wheel = P(new[] { "piece_spinningwheel" }, hw - 1f, 0.5f, -90f, ' ', hw, hl, 'R');
                    if (wheel != null)
                    {
                        Bounds b = LocalBounds(wheel);
                        // The weaver stands 0.5 west of the wheel's west edge and faces east
                        // toward it.
                        SoulAt(new Vector3(b.min.x - 0.5f, 0f, b.center.z),
                            Vector3.right, "", 0f).index = 101;
                    }
                    P(chestKit, -hw + 0.5f, 0f, 90f, ' ', hw, hl, 'L');
                    // the table by the south wall, a bench on its north side
                    GameObject table = P(tableKit, hw - 1.6f, -hl + 0.8f, 0f, 'x', hw, hl, 'F');
                    // Each trade passes its own number to SpLaid, which is skipped here if the
                    // table is absent only if SpLaid checks for null itself.
                    SpLaid(table, 11);
                    if (table != null)
                    {
                        Bounds tb = LocalBounds(table);
                        // The bench sits 0.55 north of the table's north edge, facing south toward
                        // it.
                        SpSeat(benchKit, new Vector3(tb.center.x, 0f, tb.max.z + 0.55f), Vector3.back);
                    }
                    SpProp(torchKit, new Vector3(-hw + FloorRise, 0f, -hl + 0.8f), 0f, false, -1, true, false);
                    Sconce('B', 1f, 1.6f, hw, hl);
                    Sconce('R', -2.2f, 1.6f, hw, hl);
                    SpProp(new[] { "rug_fur", "rug_deer" }, new Vector3(-0.5f, 0.02f, 1f), 90f, false,
                        -1, false, false);
                    return;
                }
                case Trade.Fisher:
                {
                    P(bedKit, 0f, hl - 1f, 90f, 'x', hw, hl, 'B');
                    // the table on the west wall, the fisher on the bench east of it
                    GameObject table = P(tableKit, -hw + 1f, 0.3f, 0f, 'z', hw, hl, 'L');
                    SpLaid(table, 12);
                    if (table != null)
                    {
                        Bounds tb = LocalBounds(table);
                        // The bench goes 0.55 east of the table's east edge, facing west. The soul
                        // is seated on it only when the table was placed.
                        SoulOn(SpSeat(benchKit, new Vector3(tb.max.x + 0.55f, 0f, tb.center.z), Vector3.left),
                            0f, true, "");
                    }
                    P(chestKit, hw - 0.5f, 1.2f, -90f, ' ', hw, hl, 'R');
                    // This barrel is pushed into the south-east corner, and the next one stands
                    // beside it at an angle.
                    P(barrelKit, hw - 0.5f, -hl + FloorRise, 0f, ' ', hw, hl, 'R', 'F');
                    P(barrelKit, hw - 0.5f, -hl + 1.6f, 40f, ' ', hw, hl, 'R');
                    SpProp(torchKit, new Vector3(-hw + 0.5f, 0f, -hl + 0.8f), 0f, false, -1, true, false);
                    Sconce('L', -2.5f, 1.6f, hw, hl);
                    Sconce('R', -1.2f, 1.6f, hw, hl);
                    SpProp(new[] { "rug_deer", "rug_fur" }, new Vector3(0.3f, 0.02f, -1.2f), 0f, false,
                        -1, false, false);
                    return;
                }
                case Trade.Brewer:
                {
                    // two fermenters against the north wall, barrels in the south-west corner
                    P(new[] { "fermenter" }, -hw + 1.2f, hl - 1f, 180f, ' ', hw, hl, 'B', 'L');
                    P(new[] { "fermenter" }, FloorRise, hl - 1f, 180f, ' ', hw, hl, 'B');
                    P(barrelKit, -hw + 0.5f, -hl + FloorRise, 0f, ' ', hw, hl, 'L', 'F');
                    P(barrelKit, -hw + 0.5f, -hl + 1.6f, 30f, ' ', hw, hl, 'L');
                    P(barrelKit, -hw + 1.4f, -hl + FloorRise, 70f, ' ', hw, hl, 'F');
                    // the table on the west wall, the brewer with a tankard on the bench east of it
                    GameObject table = P(tableKit, -hw + 1f, 1.2f, 0f, 'z', hw, hl, 'L');
                    SpLaid(table, 13);
                    if (table != null)
                    {
                        Bounds tb = LocalBounds(table);
                        // Same bench placement as the fisher, but this soul holds a tankard.
                        SoulOn(SpSeat(benchKit, new Vector3(tb.max.x + 0.55f, 0f, tb.center.z), Vector3.left),
                            0f, true, "Tankard");
                    }
                    P(bedKit, hw - 1f, 2f, 0f, 'z', hw, hl, 'R');
                    P(chestKit, hw - 0.5f, -1.2f, -90f, ' ', hw, hl, 'R');
                    SpProp(torchKit, new Vector3(hw - FloorRise, 0f, -hl + 0.8f), 0f, false, -1, true, false);
                    Sconce('L', -2f, 1.6f, hw, hl);
                    Sconce('R', -3.5f, 1.6f, hw, hl);
                    SpProp(new[] { "rug_fur", "rug_wolf" }, new Vector3(1f, 0.02f, -3f), 0f, false,
                        -1, false, false);
                    return;
                }
                // Covers every other trade. After the table, bench and lights, it adds a warmth
                // sphere of radius 2.2, raised by FloorRise, at each entry in homeLocal whose
                // first candidate name is "bed". Entries whose first candidate is any other name
                // get none.
                default:
                {
                    GameObject table = P(tableKit, -hw + 1f, -1.8f, 0f, 'z', hw, hl, 'L');
                    SpLaid(table, 14);
                    if (table != null)
                    {
                        Bounds tb = LocalBounds(table);
                        SpSeat(benchKit, new Vector3(tb.max.x + 0.55f, 0f, tb.center.z), Vector3.left);
                    }
                    // a sconce either side of the door, one on the north wall
                    foreach (float side in new[] { -1f, 1f })
                        Sconce('F', doorAt + side * (doorWide * 0.5f + 0.7f), 1.6f, hw, hl);
                    // The two lights before this one flank the door on the south wall, doorWide/2
                    // + 0.7 either side of doorAt. For example, a 2-wide door gives ±1.7.
                    Sconce('B', 0f, 1.6f, hw, hl);
                    // warmth around every bed of the house
                    foreach (HomePiece piece in homeLocal)
                        if (piece.Prefab[0] == "bed")
                            Warmth(piece.At + Vector3.up * FloorRise, 2.2f);
                    SpProp(new[] { "rug_deer", "rug_fur" }, new Vector3(FloorRise, 0.02f, 1f), 0f, false,
                        -1, false, false);
                    return;
                }
            }
        }

        // one placed prop: 'z' or 'x' lays it along that axis, and each wall letter
        // (L, R, B, F) pushes it against that wall
        private static GameObject P(string[] names, float x, float z, float yaw, char lie, float side, float back,
            params char[] walls)
        {
            // Props are placed at floor height, and only their x and z come from the caller.
            Vector3 at = new Vector3(x, 0f, z);
            GameObject placed = SpProp(names, at, yaw, false, -1, false, false);
            // When nothing could be placed, no turning or wall pushing is tried.
            if (placed == null)
                return null;
            // Any other lie character, such as ' ', leaves the prop as placed.
            if (lie == 'z')
                SpAlongZ(placed, at);
            else if (lie == 'x')
                SpAlongX(placed, at);
            // Walls are applied in order, so two letters push the prop into a corner.
            foreach (char wall in walls)
            {
                switch (wall)
                {
                    // Flank walls use the half width less 0.15, and the end walls below use the
                    // half length less 0.15.
                    case 'L':
                        SpAgainst(placed, Vector3.left, side - 0.15f);
                        break;
                    case 'R':
                        SpAgainst(placed, Vector3.right, side - 0.15f);
                        break;
                    // 'B' pushes toward +z (north) and 'F' toward -z (south).
                    case 'B':
                        SpAgainst(placed, Vector3.forward, back - 0.15f);
                        break;
                    case 'F':
                        SpAgainst(placed, Vector3.back, back - 0.15f);
                        break;
                }
            }
            return placed;
        }

        // a wall light on the given wall; where no sconce can lean, a ground torch instead
        private static GameObject Sconce(char wall, float along, float y, float side, float back)
        {
            // 'L' and 'R' are flank walls where along runs in z. Any other letter is treated as an
            // end wall, where along runs in x.
            bool flank = wall == 'L' || wall == 'R';
            // Points from the wall into the room. Any letter other than R, L or B gets forward,
            // which is the south wall.
            Vector3 inward;
            switch (wall)
            {
                case 'R':
                    inward = Vector3.left;
                    break;
                case 'L':
                    inward = Vector3.right;
                    break;
                case 'B':
                    inward = Vector3.back;
                    break;
                default:
                    inward = Vector3.forward;
                    break;
            }
            // The wall's distance from the centre, less 0.15. For example, a half width of 3 gives
            // 2.85.
            float reach = flank ? side - 0.15f : back - 0.15f;
            // Starts FloorRise short of the wall on the floor. The push below then moves it
            // against the wall.
            Vector3 at = -inward * (reach - FloorRise) +
                (flank ? new Vector3(0f, 0f, along) : new Vector3(along, 0f, 0f));
            Vector3 lean = SconceLean();
            // When SconceLean gives no direction, a ground torch goes on the floor 0.1 short of
            // the wall and the height y is not used.
            if (lean == Vector3.zero)
                return SpAgainst(SpProp(new[] { "piece_groundtorch_wood" }, at, 0f, false, -1, true, false),
                    -inward, reach - 0.1f);
            // Only the wall sconce is lifted to the requested height.
            at.y = y;
            // It is turned from the lean and the inward direction, then pushed flush to the wall.
            return SpAgainst(SpProp(SconceNames, at, YawFor(lean, inward), false, -1, true, false),
                -inward, reach);
        }

        // a heat area that the spirits and the player feel as warmth
        private static void Warmth(Vector3 at, float radius)
        {
            // Each call makes a new object, so repeated calls at one spot stack heat areas.
            GameObject warm = new GameObject("IoV_SpiritWarmth");
            // Parented without keeping world position, so at is local to the house.
            warm.transform.SetParent(parent, false);
            warm.transform.localPosition = at;
            // A layer on which trigger colliders are picked up by characters.
            warm.layer = LayerMask.NameToLayer("character_trigger");
            SphereCollider sphere = warm.AddComponent<SphereCollider>();
            sphere.isTrigger = true;
            sphere.radius = radius;
            // The game's heat effect area, felt while inside the trigger sphere.
            warm.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        }
    }
}
