/*
 * Lays out the fixed scenery of islet interiors, one private method per layout, placing named
 * prefabs at hard-coded x/z offsets with At or around a ridge spot with Local. Heights are
 * chained: a placed piece is passed to Top, whose solid top becomes the base of the next piece
 * stacked on it, with a nominal height used when nothing was placed. Ridge layouts get their
 * centre, yaw and sunk base from RidgeSpot, and Local turns their offsets by that yaw. Loose props
 * go through Prop to OnGround. The layouts built around the origin end with
 * CourtyardGuardsAndChest at their floor height; the ridge layouts built on RidgeSpot do not.
 */
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Builds ruins, camps and shrines on islets.
    /// </summary>
    internal static partial class IsletBuilder
    {
        // ── plateau interiors ────────────────────────────────────────────

        /// <summary>The deep stone hall: courtyard gate, ridge tower, hidden antechamber.</summary>
        private static void StoneHall()
        {
            // 5x5 courtyard floor, open to the north
            for (int x = -3; x <= 3; x += 2)
            {
                // x and z each take -3, -1, 1 and 3, a 4x4 grid of 2 m tiles reaching from -4 to
                // 4; the skips below leave 12 of the 16 cells filled.
                for (int z = -3; z <= 3; z += 2)
                {
                    if (x == 3 && z == 3) continue;   // corner crumbled away
                    if (x == -3 && z == -1) continue; // tower stands here
                    if (x == 1 && z == -3) continue;  // antechamber floor stands here
                    // A fourth gap in the grid, on the east side opposite the tower cell.
                    if (x == 3 && z == -1) continue;
                    // adjust: true is passed for floor tiles, while the stacked walls and pillars
                    // below pass false so their Top can be read as placed.
                    At("stone_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, adjust: true);
                }
            }
            // Two loose tiles tilted on all three axes and set near PlateauHeight, well outside
            // the courtyard grid, as scattered rubble.
            At("stone_floor_2x2", new Vector3(6, PlateauHeight + .25f, 3.5f), new Vector3(8, 30, -6), adjust: true);
            At("stone_floor_2x2", new Vector3(-5.5f, PlateauHeight + .2f, -4.5f), new Vector3(-5, 70, 7), adjust: true);

            // Walls start 5 cm under the floor top so they meet the tiles without a visible seam.
            float fy = FloorTop - 0.05f;

            // north gate: two 4x2 walls with a lintel from a third
            float top = Top(At("stone_wall_4x2", new Vector3(-2, fy, 4), Vector3.zero, adjust: false), fy + 2f);
            // Both gate walls stand on fy. The fallback fy + 2 assumes a 2 m wall if At places
            // nothing, so the stacked pieces still get a plausible height.
            float lintelL = Top(At("stone_wall_4x2", new Vector3(2, fy, 4), Vector3.zero, adjust: false), fy + 2f);
            // A second wall goes on top of the left gate wall, so the left side is two storeys and
            // lintelC is the top of that second storey.
            float lintelC = Top(At("stone_wall_4x2", new Vector3(-2, top, 4), Vector3.zero, adjust: false), top + 2f);
            // The Stone piece caps the single-storey right wall at its measured top.
            At(Stone, new Vector3(1, lintelL, 4));
            // A 1x1 block crowns the two-storey left side near its outer end.
            At("stone_wall_1x1", new Vector3(-3.5f, lintelC, 4));

            // western wall, two storeys high
            float w1 = Top(At("stone_wall_4x2", new Vector3(-4, fy, 2), new Vector3(0, 90, 0), adjust: false), fy + 2f);
            // Turned 90° like the wall beneath, so it runs along z on top of the western wall.
            At(Stone, new Vector3(-4, w1, 3), new Vector3(0, 90, 0));
            // Ground-level pieces continue the western line southwards.
            At(Stone, new Vector3(-4, fy, -1), new Vector3(0, 90, 0));
            At("stone_wall_1x1", new Vector3(-4, fy, -3.5f), new Vector3(0, 90, 0));

            // stone pillars and the south arch
            float p1 = Top(At("stone_pillar", new Vector3(4, fy, 4), Vector3.zero, adjust: false), fy + 2f);
            // A second pillar on top of the first makes the north-east corner two pillars tall.
            At("stone_pillar", new Vector3(4, p1, 4));
            At("stone_pillar", new Vector3(4, fy, 0));
            // Rolled 90° about z and set at plateau height east of the courtyard, so this pillar
            // lies toppled on the ground.
            At("stone_pillar", new Vector3(5.6f, PlateauHeight - .1f, -1.5f), new Vector3(0, 25, 90));

            // Each south column is two pillars stacked, and every step feeds the previous top into
            // the next placement.
            float p2 = Top(At("stone_pillar", new Vector3(-1.5f, fy, -4), Vector3.zero, adjust: false), fy + 2f);
            p2 = Top(At("stone_pillar", new Vector3(-1.5f, p2, -4), Vector3.zero, adjust: false), p2 + 2f);
            float p3 = Top(At("stone_pillar", new Vector3(1.5f, fy, -4), Vector3.zero, adjust: false), fy + 2f);
            // If a placement fails, the 2 m fallbacks still give fy + 4 for that column.
            p3 = Top(At("stone_pillar", new Vector3(1.5f, p3, -4), Vector3.zero, adjust: false), p3 + 2f);
            // The arch rests on the lower of the two column tops, so it never hangs above the
            // shorter column. For example, tops of 4.30 and 4.25 place it at 4.25.
            At("stone_arch", new Vector3(0, Mathf.Min(p2, p3), -4), Vector3.zero, adjust: true);

            // Fallen 1x1 blocks lie tipped on the plateau beyond the courtyard walls.
            At("stone_wall_1x1", new Vector3(-6, PlateauHeight - 0.15f, 1), new Vector3(10, 35, 80), adjust: false);
            At("stone_wall_1x1", new Vector3(2.5f, PlateauHeight - 0.15f, 6.2f), new Vector3(-8, 60, 5));

            // Chest and guards are placed at floor level inside the gate, with 180 passed as the
            // courtyard argument.
            CourtyardGuardsAndChest(FloorTop, new Vector3(-2, FloorTop, 2.8f), courtyard: 180);
        }

        /// <summary>Ridge watchtower on the cliff overlooking the sea: three storeys.</summary>
        private static void StoneTower()
        {
            // The base height is the lowest ground within 2.8 m of the ridge centre, so every
            // ground-storey piece starts below the ridge's highest point.
            RidgeSpot(2.8f, out var centre, out var turn, out var bottom);
            // Each storey is raised onto the previous one, so a divergent local ground
            // does not sink the tower through its own floor.
            float f1 = Top(Local("stone_wall_4x2", centre, turn, 0, 1.5f, bottom, 0), bottom + 2f);
            // The three ground-storey walls form a U in local axes: a back wall at z 1.5 and two
            // side walls turned 90° at x ±1.5.
            float f2 = Top(Local("stone_wall_4x2", centre, turn, -1.5f, 0, bottom, 90), bottom + 2f);
            float f3 = Top(Local("stone_wall_4x2", centre, turn, 1.5f, 0, bottom, 90), bottom + 2f);

            // 1x1 blocks at the two front corners. The left block is stacked to two blocks, and
            // the right stays one.
            float r1 = Top(Local("stone_wall_1x1", centre, turn, -1.5f, -1.5f, bottom, 0), bottom + 1f);
            Local("stone_wall_1x1", centre, turn, -1.5f, -1.5f, r1, 0);
            Local("stone_wall_1x1", centre, turn, 1.5f, -1.5f, bottom, 0);

            // The second storey reads the measured tops f1 to f3, so each piece sits on the wall
            // directly below it.
            float f4 = Top(Local("stone_wall_4x2", centre, turn, 0, 1.5f, f1, 0), f1 + 2f);
            Local("stone_wall_4x2", centre, turn, -1.5f, 0, f2, 90);
            Local(Stone, centre, turn, 1.5f, 1.0f, f3, 90);
            // The only third-storey piece, a 1x1 on the back wall.
            Local("stone_wall_1x1", centre, turn, -0.5f, 1.5f, f4, 0);

            // Wooden debris lies beside the tower near the plateau edge.
            LyingBeams("wood_beam", "wood_pole2");
        }

        /// <summary>A stilt hut hanging over the water on wood pilings.</summary>
        private static void StiltHut()
        {
            // The whole hut rests on this single deck height, not on ground samples.
            float deck = PlateauHeight + 1.0f; // hut floor just above current water

            // floor over the water, with corner stilts driven to the bottom
            for (int x = -1; x <= 1; x += 2)
            {
                // x takes -1 and 1, and z takes -2, 0 and 2, giving six floor tiles in a 2x3
                // block.
                for (int z = -2; z <= 2; z += 2)
                {
                    At("wood_floor", new Vector3(x, deck, z), Vector3.zero, adjust: true);
                }
            }
            // Stilts stand on the long sides at x ±2, at four z positions from -3 to 3.
            for (int x = -2; x <= 2; x += 4)
            {
                for (int z = -3; z <= 3; z += 2)
                {
                    // The lowest ground within 0.2 m of the stilt is sampled and sunk half a
                    // metre.
                    float ground = GroundMin(x, z, .2f) - .5f;
                    // The stilt starts at the lower of the sunk ground and deck - 2. With deck 5,
                    // ground 1 gives min(0.5, 3) = 0.5, and ground 4.5 gives min(4.0, 3) = 3, so
                    // every stilt reaches at least 2 m below the floor.
                    At("wood_pole2", new Vector3(x, Mathf.Min(ground, deck - 2f), z));
                }
            }

            // Plank pieces line the deck edges. The 90° ones run along z on the long sides.
            At(Planks, new Vector3(-1, deck, 3));
            At(Planks, new Vector3(1, deck, 3));
            At(Planks, new Vector3(-2, deck, 1), new Vector3(0, 90, 0));
            At(Planks, new Vector3(-2, deck, -1), new Vector3(0, 90, 0));
            At(Planks, new Vector3(2, deck, 1), new Vector3(0, 90, 0));
            At(Planks, new Vector3(-1, deck, -3));
            At("wood_wall_half", new Vector3(2, deck, -2), new Vector3(0, 90, 0));
            // Both roof pieces, the standing one and the one fallen onto the plateau, are left out
            // while buildingLarge is true.
            if (!buildingLarge)
            {
                At("wood_roof", new Vector3(.5f, deck, -.5f), new Vector3(10, 20, 0));
                At("wood_roof", new Vector3(4, PlateauHeight - .1f, -1), new Vector3(15, 80, 20));
            }
            At("wood_beam", new Vector3(1f, deck, -2.5f), new Vector3(0, 30, 0));

            // The fences stand on the plateau itself, not the deck.
            At("wood_fence", new Vector3(-4.5f, PlateauHeight - 0.05f, -2f), new Vector3(0, 80, 0));
            At("wood_fence", new Vector3(-4f, PlateauHeight - 0.05f, -5f), new Vector3(0, 30, 8));

            // Each prop is set on the ground by OnGround with its own yaw and sink depth.
            Prop(new[] { "skull_pile" }, new Vector2(3.5f, SpiritsHeight), 40, .1f);
            Prop(new[] { "bone_stack" }, new Vector2(-4f, 3.5f), 110, .1f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(3f, -4.5f), 200, .05f);
            // The chest goes on the deck height near the north end.
            CourtyardGuardsAndChest(deck, new Vector3(-1, deck, 2.2f));
        }

        // ── rock interiors ───────────────────────────────────────────────

        /// <summary>Graveyard proper: not a ruin, not a camp.</summary>
        private static void Graves()
        {
            // Only the centre and yaw are needed. The base height is discarded because the props
            // settle through OnGround.
            RidgeSpot(2.5f, out var centre, out var turn, out _);
            // Each row is a local (x, z) plot offset in metres around the ridge centre.
            float[,] plots = { { -1.5f, 0 }, { 0, 0.3f }, { 1.5f, -0.2f }, { .7f, 1.6f } };
            for (var i = 0; i < plots.GetLength(0); i++)
            {
                // The offset is rotated by the ridge yaw, so the plot pattern turns with the cliff
                // direction.
                Vector3 o = turn * new Vector3(plots[i, 0], 0, plots[i, 1]);
                // Even plots pass marker01 first and odd plots pass marker02 first. Each grave
                // gets 7° more yaw than the last, so i = 3 is turned 21° from the ridge yaw.
                Prop(new[] { i % 2 == 0 ? "marker01" : "marker02", "marker01" }, new Vector2(centre.x + o.x, centre.y + o.z), turn.eulerAngles.y + i * 7, .15f);
            }
            // The skeleton lies across the plots, 90° off the ridge yaw.
            Prop(new[] { "crypt_skeleton_laying" }, centre, turn.eulerAngles.y + 90, .05f);
        }

        /// <summary>A fuling camp under thatch, banners, and bone stakes.</summary>
        private static void FulingCamp()
        {
            // bone stake fence ring
            for (var i = 0; i < 16; i++)
            {
                // 16 steps of 22.5° go once round the ring.
                var deg = i * 22.5f;
                // Three gaps open in the ring: i = 3 (67.5°), i = 10 (225°) and i = 12 (270°).
                // That leaves 13 stakes.
                if (deg == 270 || i == 3 || i == 10)
                {
                    // A skipped index leaves an opening in the fence.
                    continue;
                }
                // Stakes stand 6.5 m out and are sunk 0.2 m into the sampled ground height.
                Vector2 p = Polar(deg, 6.5f);
                // Yaw -(deg + 90) turns each stake with its angle round the ring. For example,
                // 22.5° gives -112.5°.
                At("goblin_fence", new Vector3(p.x, Height(p.x, p.y) - .2f, p.y), new Vector3(0, -(deg + 90), 0));
            }

            // thatch work-sheds
            float fy = PlateauHeight - .05f;
            // Both front walls are measured, and the roof goes on the lower top so it never floats
            // above either wall.
            float roofTop = Mathf.Min(
                Top(At("goblin_woodwall_2m", new Vector3(-1, fy, 3.5f), Vector3.zero, adjust: false), fy + 2),
                Top(At("goblin_woodwall_2m", new Vector3(1, fy, 3.5f), Vector3.zero, adjust: false), fy + 2));
            // The turned side pieces close the shed at x ±2.
            At("goblin_woodwall_2m_ribs", new Vector3(-2, fy, LargeScale), new Vector3(0, 90, 0));
            At("goblin_woodwall_2m", new Vector3(2, fy, LargeScale), new Vector3(0, 90, 0));
            At("goblin_pole", new Vector3(-2, fy, 3.5f));
            At("goblin_pole", new Vector3(2, fy, 3.5f));
            // The two 45° roof halves sit back to back, one turned 180°, 1 m apart in z, to form a
            // ridged roof.
            At("goblin_roof_45d", new Vector3(0, roofTop, 3f), Vector3.zero);
            At("goblin_roof_45d", new Vector3(0, roofTop, 2f), new Vector3(0, 180, 0));
            At("goblin_totempole", new Vector3(LargeScale, fy, -5.2f), new Vector3(0, 160, 0));
            At("goblin_banner", new Vector3(-2.5f, fy, -5.5f), new Vector3(0, 200, 0));

            // straw pallets, refuse tip, signal fire
            Prop(new[] { "goblin_strawpile" }, new Vector2(-3.5f, .5f), CragAx, .1f);
            Prop(new[] { "goblin_strawpile" }, new Vector2(3.8f, -.5f), 300, .1f);
            Prop(new[] { "goblin_trashpile" }, new Vector2(4f, 3.5f), 60, .1f);
            // The fire pit sits near the courtyard centre, sunk only 5 cm.
            Prop(new[] { "fire_pit" }, new Vector2(0f, -1f), 0, .05f);
            // The chest height is PlateauHeight, because this camp has no floor tiles.
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(-.8f, PlateauHeight, 2.4f));
        }

        /// <summary>A crag lookout: totem poles, banner, refuse.</summary>
        private static void FulingLookout()
        {
            // Each lookout piece is lifted 0.2 m above the sunk base.
            RidgeSpot(2f, out var centre, out var turn, out var bottom);
            Local("goblin_totempole", centre, turn, -1, 0, bottom + .2f, 0);
            Local("goblin_totempole", centre, turn, 1.2f, .4f, bottom + .2f, 40);
            Local("goblin_banner", centre, turn, 0, 1, bottom + .2f, 0);
            // The trash pile goes right on the ridge centre, with world yaw 0, not the ridge yaw.
            Prop(new[] { "goblin_trashpile" }, centre, 0, .1f);
        }

        /// <summary>Dark rock hall with blackmarble arches and carvings.</summary>
        private static void DvergrRuin()
        {
            // This is a 3x3 grid at -2, 0 and 2. With two cells skipped, seven black-marble tiles
            // remain.
            for (int x = -2; x <= 2; x += 2)
            {
                for (int z = -2; z <= 2; z += 2)
                {
                    if (x == 2 && z == 2) continue;   // collapsed corner
                    if (x == -2 && z == -2) continue; // solid block sits here
                    At("blackmarble_floor", new Vector3(x, FloorTop, z), Vector3.zero, adjust: true);
                }
            }

            // Columns stand 5 cm into the floor, like the walls elsewhere.
            float fy = FloorTop - 0.05f;
            // The default arch height is two 2 m column fallbacks above fy.
            const float height = 4f;
            // Each entry is a polar angle on a 4.2 m ring, and one column is placed per entry.
            float[] degs = { CragAx, 90, RockDepth, 210, 255, 285, 330 };
            // If no entry equals 255, the arch uses this default height.
            float p1 = fy + height;
            for (var i = 0; i < degs.Length; i++)
            {
                Vector2 p = Polar(degs[i], 4.2f);
                // The entry equal to RockDepth gets a column rolled onto its side at 1.4 times the
                // ring radius, 5.88 m out at plateau height. No upright column goes there.
                if (degs[i] == RockDepth)
                {
                    At("blackmarble_column_1", new Vector3(p.x * 1.4f, PlateauHeight - .1f, p.y * 1.4f), new Vector3(0, 20, 90));
                    continue;
                }
                float p2 = Top(At("blackmarble_column_1", new Vector3(p.x, fy, p.y), Vector3.zero, adjust: false), fy + 2f);
                // The entries 90, 255 and 285 get a second column on top, which makes them about 4
                // m tall.
                if (degs[i] is 90 or 255 or 285)
                {
                    p2 = Top(At("blackmarble_column_2", new Vector3(p.x, p2, p.y), Vector3.zero, adjust: false), p2 + 2f);
                }

                // The arch height comes from the 255 column. Its fallbacks also give fy + 4,
                // matching the default.
                if (degs[i] == 255)
                {
                    p1 = p2;
                }
            }
            // The 255 and 285 columns lie 15° either side of 270. The midpoint between them is
            // therefore 4.2 × cos 15° ≈ 4.06 m out along 270, and the arch spans the two columns
            // there.
            Vector2 l = Polar(270, 4.2f * Mathf.Cos(15 * Mathf.Deg2Rad));
            At("blackmarble_arch", new Vector3(l.x, p1, l.y), Vector3.zero, adjust: true);

            // Two wall blocks stand side by side, and a smaller block goes on the left one at its
            // measured top, falling back to 1 m.
            float w = Top(At("blackmarble_2x2x1", new Vector3(-1, fy, 3.6f), Vector3.zero, adjust: false), fy + 1f);
            At("blackmarble_2x2x1", new Vector3(1, fy, 3.6f));
            At("blackmarble_2x1x1", new Vector3(-1, w, 3.6f));
            // The head prop may be either candidate, placed tilted outside the hall.
            Prop(new[] { "blackmarble_head_big01", "blackmarble_head01" }, new Vector2(5.5f, -3f), 120, .25f);

            // living quarters: stores and black rock piled off the cliff
            Prop(new[] { "dvergrprops_crate" }, new Vector2(LargeScale, 2.2f), NoBuildRadius, .05f);
            // Stores and rubble are scattered on the ground through Prop.
            Prop(new[] { "dvergrprops_barrel" }, new Vector2(-2.8f, 1.5f), 0, .05f);
            Prop(new[] { "blackmarble_pile" }, new Vector2(-5, -2.5f), FleetReach, .2f);
            // The chest goes on the floor top near the north wall.
            CourtyardGuardsAndChest(FloorTop, new Vector3(.2f, FloorTop, 1.6f));
        }

        /// <summary>Just a column stump and its tip.</summary>
        private static void DvergrColumn()
        {
            // Base, column and tip stack on the ridge, each placed at the measured top of the
            // piece below. The fallbacks are 1 m for the base and 3 m for the column.
            RidgeSpot(1.5f, out var centre, out var turn, out var bottom);
            float p1 = Top(Local("blackmarble_base_1", centre, turn, 0, 0, bottom, 0), bottom + 1f);
            p1 = Top(Local("blackmarble_column_3", centre, turn, 0, 0, p1, 0), p1 + 3f);
            // The tip is last, on the column's top.
            Local("blackmarble_tip", centre, turn, 0, 0, p1, 0);
            // The pile offset (1.5, 1) is in world axes and is not turned by the ridge yaw, unlike
            // Local offsets.
            Prop(new[] { "blackmarble_pile" }, centre + new Vector2(1.5f, 1f), CragAx, .2f);
        }

        /// <summary>Sandstone broken beyond repair.</summary>
        private static void GraustenFort()
        {
            // open hall: two walls, a corner pillar and an arch survive
            At("Ashlands_Ruins_Floor_6x6_broken1", new Vector3(0, FloorTop, 0), Vector3.zero, adjust: true);
            // One 6x6 broken floor covers the hall. The walls, pillar and arch start 5 cm into it.
            float fy = FloorTop - .05f;
            At("Ashlands_Ruins_Wall_Broken3_4x6", new Vector3(-1, fy, 3.5f), Vector3.zero);
            At("Ashlands_Ruins_Wall_Window_4x6_broken2", new Vector3(-3.5f, fy, .5f), new Vector3(0, 90, 0));
            At("Ashlands_Pillar4", new Vector3(3.5f, fy, 3.5f), Vector3.zero);
            // The broken pillar tip lies on the ground beyond the standing pillar.
            Prop(new[] { "Ashlands_Pillar4_tip_broken1" }, new Vector2(5.5f, 2), FleetReach, .2f);
            At("Ashlands_Arch2_Broken1", new Vector3(.5f, fy, -3.5f), Vector3.zero);

            // tumbled blocks around the ruin
            At("Piece_grausten_wall_2x2", new Vector3(5, PlateauHeight - .15f, -1), new Vector3(0, 30, 85));
            // Wall pieces rolled 80–85° lie on their sides on the plateau as tumbled blocks.
            At("Piece_grausten_wall_1x2", new Vector3(-5.5f, PlateauHeight - .15f, -3.5f), new Vector3(80, 60, 0));
            Prop(new[] { "grausten_pile" }, new Vector2(SpiritsHeight, -4f), 0, .2f);
            // The pots sink only 2 cm, so they stay almost fully visible.
            Prop(new[] { "ashland_pot1_red" }, new Vector2(-2f, 2f), 0, .02f);
            Prop(new[] { "ashland_pot2_green" }, new Vector2(2.4f, 2.4f), 40, .02f);
            // The chest goes on the floor near the surviving north wall.
            CourtyardGuardsAndChest(FloorTop, new Vector3(-1.5f, FloorTop, 2.2f));
        }

        /// <summary>A broken pillar-and-lintel on a ridge: context pieces flat on the rock.</summary>
        private static void GraustenPillar()
        {
            RidgeSpot(2f, out var centre, out var turn, out var bottom);
            // Only the pillar base stands, at the ridge's sunk base height.
            Local("Ashlands_Fortress_Wall_Pillar_base", centre, turn, 0, 0, bottom, 0);
            // The top stone offset is turned by the ridge yaw, so it always falls to the same side
            // of the pillar relative to the cliff.
            Vector3 o = turn * new Vector3(2, 0, -1.5f);
            Prop(new[] { "Ashlands_Fortress_Wall_PillarTopStone", "Ashlands_Ruins_TopStone" }, new Vector2(centre.x + o.x, centre.y + o.z), 40, .2f);
            // Grausten beams lie beside it like the tower's wooden beams.
            LyingBeams("Piece_grausten_pillarbeam_small", "Piece_grausten_pillarbeam_medium");
        }

        // ── shared camp guts ─────────────────────────────────────────────

        /// <summary>
        /// Wood deck with a roofed hut, drying racks and camp stores.
        /// </summary>
        private static void FishingCamp()
        {
            // The deck sits only 5 cm above the plateau, not raised on stilts.
            float deck = PlateauHeight + 0.05f;
            for (int x = -1; x <= 1; x += 2)
            {
                // z takes 1 and 3, shifted by 0.5 to 1.5 and 3.5, giving a 2x2 deck north of the
                // origin.
                for (int z = 1; z <= 3; z += 2)
                {
                    At("wood_floor", new Vector3(x, deck, z + .5f), Vector3.zero, adjust: true);
                }
            }
            // The planks frame the deck edges at z 0.5 to 4.5 and x ±2.
            At(Planks, new Vector3(-1, deck, 4.5f));
            At(Planks, new Vector3(1, deck, 4.5f));
            At(Planks, new Vector3(-2, deck, 3.5f), new Vector3(0, 90, 0));
            At(Planks, new Vector3(-2, deck, 1.5f), new Vector3(0, 90, 0));
            At(Planks, new Vector3(2, deck, 3.5f), new Vector3(0, 90, 0));
            At(Planks, new Vector3(1, deck, .5f));
            // One tilted roof piece stands over the deck.
            At("wood_roof", new Vector3(.3f, deck, 2.2f), new Vector3(8, 15, 0));
            for (int i = 0; i < 2; i++)
            {
                // Each drying rack steps 1.2 m east and 1.5 m south of the last. At i = 1, px is
                // -3.3 and pz is -3.0, so its poles sit at z -4 and -2.
                var px = -4.5f + i * 1.2f;
                var pz = -1.5f - i * 1.5f;
                // Only the first pole is measured. Its top, or the 1.9 m fallback, sets the
                // crossbeam for both.
                float hi = Top(At("wood_pole2", new Vector3(px, PlateauHeight, pz - 1), Vector3.zero, adjust: false), PlateauHeight + 1.9f);
                At("wood_pole2", new Vector3(px, PlateauHeight, pz + 1), Vector3.zero, adjust: false);
                // The beam is turned 90° so it runs along z between the two poles, 25 cm below the
                // pole top.
                At("wood_beam", new Vector3(px, hi - .25f, pz), new Vector3(0, 90, 0), adjust: false);
            }
            Prop(new[] { "fire_pit" }, new Vector2(2.5f, -2f), 0, .05f);
            // Each barrel passes two candidate names to OnGround.
            Prop(new[] { "barrell_static", "barrell" }, new Vector2(3f, 1.5f), 20, .05f);
            Prop(new[] { "barrell_static", "barrell" }, new Vector2(3.6f, .6f), 80, .05f);
            Prop(new[] { "wood_stack" }, new Vector2(-3.2f, 3f), 90, .05f);
            // The chest goes on the deck at its north end.
            CourtyardGuardsAndChest(deck, new Vector3(.6f, deck, 3.6f));
        }

        /// <summary>Half-sunken crypt: gate, skeletons and bones.</summary>
        private static void SunkenShrine()
        {
            // The floor is a 3x3 grid of 2 m tiles. With one corner skipped, eight tiles remain.
            for (int x = -2; x <= 2; x += 2)
            {
                for (int z = -2; z <= 2; z += 2)
                {
                    if (x == 2 && z == -2) continue; // open outer corner
                    At("stone_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, adjust: true);
                }
            }
            // The walls go 5 cm into the floor. They enclose north, west and east, and the arch
            // opens south.
            float fy = FloorTop - .05f;
            At("SunkenKit_int_wall_2x4", new Vector3(-1, fy, 3.4f));
            At("SunkenKit_int_wall_2x4", new Vector3(1, fy, 3.4f));
            At("SunkenKit_int_wall_1x4", new Vector3(-3.4f, fy, 1.5f), new Vector3(0, 90, 0));
            At("SunkenKit_int_wall_1x2", new Vector3(3.4f, fy, 2f), new Vector3(0, 90, 0));
            At("SunkenKit_int_arch", new Vector3(0, fy, -3.4f));
            // The crypt gate prop stands just inside the north walls.
            Prop(new[] { "sunken_crypt_gate" }, new Vector2(0f, 2.7f), 0, .1f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector2(2f, -1f), 60, .05f);
            Prop(new[] { "bone_stack" }, new Vector2(-2.5f, -2.5f), DuelRadius, .1f);
            Prop(new[] { "skull_pile" }, new Vector2(SpiritsHeight, -3f), 140, .1f);
            // 90 is passed as the third argument, where StoneHall passes 180 by name.
            CourtyardGuardsAndChest(FloorTop, new Vector3(-2f, FloorTop, 1.2f), 90);
        }

        /// <summary>Fuling stone fort with an open sky courtyard, raised on the plateau.</summary>
        private static void FulingRuin()
        {
            // This fort has no floor tiles, so every piece starts 5 cm below the plateau surface.
            float fy = PlateauHeight - .05f;
            At("stone_wall_4x2", new Vector3(-2, fy, 4));
            At(Stone, new Vector3(1, fy, 4));
            // The west wall is measured so a Stone piece can sit on its top.
            float top = Top(At("stone_wall_4x2", new Vector3(-4, fy, 2), new Vector3(0, 90, 0), adjust: false), fy + 2f);
            At(Stone, new Vector3(-4, top, LargeScale), new Vector3(0, 90, 0));
            At("stone_pillar", new Vector3(3.5f, fy, 3.5f));
            At("goblin_woodwall_2m", new Vector3(3, fy, 4));
            At("goblin_pole", new Vector3(-4, fy, -2));
            At("goblin_banner", new Vector3(-1, fy, -5), new Vector3(0, 180, 0));
            // The stakes ring 6.2 m out. The 60° to 200° arc has no stakes, so that side stays
            // open.
            var degs = new[] { 200, 240, 300, 340, 20, 60 };
            foreach (var deg in degs)
            {
                Vector2 p = Polar(deg, 6.2f);
                // Each stake is sunk 0.1 m into sampled ground. Yaw 90 - deg gives, for 200°,
                // -110°.
                At("piece_sharpstakes", new Vector3(p.x, Height(p.x, p.y) - .1f, p.y), new Vector3(0, 90 - deg, 0));
            }
            Prop(new[] { "goblin_strawpile" }, new Vector2(-2.5f, 2.2f), DuelRadius, .1f);
            Prop(new[] { "goblin_strawpile" }, new Vector2(LargeScale, 1.8f), 200, .1f);
            Prop(new[] { "goblin_trashpile" }, new Vector2(4f, -2.5f), 0, .1f);
            Prop(new[] { "fire_pit" }, new Vector2(.5f, -1.5f), 0, .05f);
            Prop(new[] { "goblin_stepladder" }, new Vector2(-1f, 3.2f), 0, .05f);
            // The chest goes at PlateauHeight near the north wall, with no floor to stand on.
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(.5f, PlateauHeight, 3.1f));
        }

        /// <summary>Black rock quarters behind wooden walls and stakes, left in a hurry.</summary>
        private static void DvergrOutpost()
        {
            // Four black-marble tiles at ±1 form a 4x4 m floor.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    At("blackmarble_floor", new Vector3(x, FloorTop, z), Vector3.zero, adjust: true);
                }
            }
            float deck = FloorTop;
            // The wooden walls stand on the plateau, not on the floor tiles.
            At("dvergrprops_wood_wall", new Vector3(-1.2f, PlateauHeight - .05f, 3.2f));
            At("dvergrprops_wood_wall", new Vector3(1.4f, PlateauHeight - .05f, 3.2f));
            At("dvergrprops_wood_wall", new Vector3(-3.2f, PlateauHeight - .05f, .8f), new Vector3(0, 90, 0));
            // Stake walls stand at four angles on a 5.5 m ring, and the 20°–240° arc is left open.
            var degs = new[] { 240, 300, 340, 20 };
            foreach (var deg in degs)
            {
                Vector2 p = Polar(deg, 5.5f);
                // Yaw -(deg + 90) matches the fuling camp ring. For example, 240° gives -330°, the
                // same as 30°.
                At("dvergrprops_wood_stakewall", new Vector3(p.x, Height(p.x, p.y) - .1f, p.y), new Vector3(0, -(deg + 90), 0));
            }
            Prop(new[] { "dvergrprops_crate" }, new Vector2(2.6f, 2f), NoBuildRadius, .05f);
            Prop(new[] { "dvergrprops_crate_long" }, new Vector2(-2.4f, -2.6f), 80, .05f);
            Prop(new[] { "dvergrprops_barrel" }, new Vector2(-2.6f, 2.2f), 0, .05f);
            Prop(new[] { "dvergrprops_barrel" }, new Vector2(3.2f, -1.2f), 0, .05f);
            Prop(new[] { "dvergrprops_lantern_standing" }, new Vector2(2f, -3f), 0, .05f);
            Prop(new[] { "dvergrprops_table" }, new Vector2(.3f, -2.6f), DuelRadius, .05f);
            // The chest goes on the floor top near the north wall.
            CourtyardGuardsAndChest(deck, new Vector3(0f, deck, 2f));
        }

        /// <summary>Two stone arches and pillar bases over a ruined quad.</summary>
        private static void AshlandsArches()
        {
            // x and z take ±1, scaled by 1.5 to ±1.5, tiling four 3x3 slabs over a 6x6 m quad.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    // Only the north-east slab, at (1.5, 1.5), uses the broken variant.
                    At(x == 1 && z == 1 ? "Ashlands_Ruins_Floor_3x3_broken1" : "Ashlands_Ruins_Floor_3x3", new Vector3(x * 1.5f, FloorTop, z * 1.5f), Vector3.zero, adjust: true);
                }
            }
            // The arches and pillar bases start exactly at PlateauHeight, without the 5 cm sink
            // used elsewhere.
            At("Ashlands_Arch1", new Vector3(0, PlateauHeight, 4));
            At("Ashlands_Arch2_Broken2", new Vector3(-4, PlateauHeight, 0), new Vector3(0, 90, 0));
            At("Ashlands_Ruins_twist_PillarBase", new Vector3(4, PlateauHeight, 3), Vector3.zero);
            At("Ashlands_Ruins_twist_PillarBaseSmall", new Vector3(4.2f, PlateauHeight, -2.5f), Vector3.zero);
            Prop(new[] { "Ashlands_Ruins_TopStone" }, new Vector2(-2.5f, -4.5f), CragAx, .2f);
            Prop(new[] { "grausten_pile" }, new Vector2(5.5f, .5f), 0, .2f);
            Prop(new[] { "ashland_pot3_red" }, new Vector2(-2f, 2.4f), 0, .02f);
            Prop(new[] { "ashland_pot1_green" }, new Vector2(2.6f, -2.8f), 0, .02f);
            // The chest goes on the floor top inside the north arch.
            CourtyardGuardsAndChest(FloorTop, new Vector3(-1f, FloorTop, 1.6f));
        }

        // ── cliff-rock helpers ───────────────────────────────────────────

        /// <summary>Spot on the cliff ridge: centre, world rotation, and lowest ground within the radius.</summary>
        private static void RidgeSpot(float radius, out Vector2 centre, out Quaternion turn, out float bottom)
        {
            // The centre lies 3 m beyond the plateau radius at cliffDeg, as a 2D point whose y is
            // world z.
            centre = Polar(cliffDeg, PlateauAt(cliffDeg) + 3f);
            // A Unity yaw of 90 - cliffDeg turns local +z toward (cos cliffDeg, sin cliffDeg) in
            // the x–z plane. Local offsets rotated by it follow the cliff direction.
            turn = Quaternion.Euler(0, 90 - cliffDeg, 0);
            // The lowest ground within the radius, sunk 0.3 m, so pieces placed there do not show
            // a gap on the lowest side.
            bottom = GroundMin(centre.x, centre.y, radius) - .3f;
        }

        /// <summary>Piece at a local offset from the ridge spot (lx/lz in metres), turned with it.</summary>
        private static GameObject Local(string name, Vector2 centre, Quaternion turn, float lx, float lz, float y, float rotY)
        {
            // The offset is rotated by the ridge yaw and then added to the centre. The height y is
            // used as given, not sampled.
            Vector3 o = turn * new Vector3(lx, 0, lz);
            // The piece's yaw is the ridge yaw plus rotY. The placed object, which may be null, is
            // returned so Top can measure it.
            return At(name, new Vector3(centre.x + o.x, y, centre.y + o.z), new Vector3(0, turn.eulerAngles.y + rotY, 0));
        }

        /// <summary>Solid top of a placed piece, or <paramref name="fallback"/> if none was placed.</summary>
        private static float Top(GameObject piece, float fallback)
        {
            // The top is taken from SolidBounds and lowered 5 cm so the next piece overlaps
            // slightly. A null piece, when At placed nothing, yields the caller's nominal height.
            return piece != null ? SolidBounds(piece).max.y - .05f : fallback;
        }

        /// <summary>Two beams and a pole lying near the ridge, set onto the ground.</summary>
        private static void LyingBeams(string beam, string pole)
        {
            // The same radius as the RidgeSpot centre.
            float ext = PlateauAt(cliffDeg) + 3f;
            // Each piece lies 3.2–4.5 m inward of the ridge centre and a few degrees either side
            // of cliffDeg. The first lies at the plateau radius minus 0.5 m.
            Vector2 p = Polar(cliffDeg - 9, ext - 3.5f);
            At(beam, new Vector3(p.x, Height(p.x, p.y) - .05f, p.y), new Vector3(0, 70, 0));
            p = Polar(cliffDeg + 8, ext - 3.2f);
            // Rolled 85° about z, so the pole lies nearly flat on the sampled ground.
            At(pole, new Vector3(p.x, Height(p.x, p.y) - .05f, p.y), new Vector3(0, 150, 85));
            p = Polar(cliffDeg + 2, ext - 4.5f);
            At(beam, new Vector3(p.x, Height(p.x, p.y) - .05f, p.y), new Vector3(4, 10, -3));
        }

        /// <summary>Prop set onto the ground at <paramref name="at"/>, sunk by <paramref name="sink"/>.</summary>
        private static void Prop(string[] candidates, Vector2 at, float rotY, float sink)
        {
            // OnGround receives 0 as its fourth argument. Every layout's loose props pass through
            // here.
            OnGround(candidates, at, rotY, 0, sink);
        }
    }
}
