/*
 * Builds the ruin designs for an islet from pieces placed around a shared parent transform, with
 * heights read from the shared state PlateauHeight and FloorTop. OldDesigns maps tier.Style to
 * three builders: two courtyard designs and a smaller ridge piece. MainRuin picks one rotated
 * variant of the courtyard designs, or the nest site when the tier has a nest. Ridge wraps the
 * ridge piece in a 0.75 optional roll. Stacked pieces are chained: each Top result becomes the
 * base height of the next course. Most courtyard builders end with CourtyardGuardsAndChest.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Each style yields a matched trio of builders through out parameters. Any tier.Style
        /// value not listed, not just one named style, falls to the frozen trio.
        /// </summary>
        private static void OldDesigns(out Action a, out Action b, out Action ridge)
        {
            switch (tier.Style)
            {
                case RuinStyle.StoneHall: a = StoneHall; b = FishingCamp; ridge = StoneTower; break;
                case RuinStyle.StiltHut: a = StiltHut; b = SunkenShrine; ridge = Graves; break;
                case RuinStyle.FulingCamp: a = FulingCamp; b = FulingRuin; ridge = FulingLookout; break;
                case RuinStyle.DvergrRuin: a = DvergrRuin; b = DvergrOutpost; ridge = DvergrColumn; break;
                case RuinStyle.GraustenFort: a = GraustenFort; b = AshlandsArches; ridge = GraustenPillar; break;
                case RuinStyle.DvergrCamp: a = DvergrCamp; b = DvergrDigSite; ridge = DvergrWatch; break;
                default: a = FrostKeep; b = FrozenCamp; ridge = FrozenGraves; break;
            }
        }

        /// <summary>
        /// With no nest there are four choices: design a at 0° or 180°, design b at 90° or 270°, so
        /// a and b each appear facing two opposite ways.
        /// </summary>
        private static void MainRuin(Action a, Action b)
        {
            if (tier.Nest == null)
            {
                OneOf(Turned(a, 0f), Turned(a, 180f),
                      Turned(b, 90f), Turned(b, 270f));
                return;
            }
            // The five weights sum to 1.0 (4 × 0.19 + 0.24); NestSite is the fifth action.
            OneOf(new float[] { 0.19f, 0.19f, 0.19f, 0.19f, 0.24f }, // the grown home is picked slightly more often
                  Turned(a, 0f), Turned(a, 180f), Turned(b, 90f), Turned(b, 270f), NestSite);
        }

        /// <summary>
        /// The yaw is assigned after the design has run, so the design lays out its pieces in
        /// unturned coordinates. It is an assignment, not an addition, so it replaces any earlier
        /// local rotation of parent.
        /// </summary>
        private static Action Turned(Action design, float yaw)
            => () => { design(); parent.localRotation = Quaternion.Euler(0f, yaw, 0f); };

        /// <summary>
        /// Places tier.Nest copies, a ring of four boulders, two nest props and the guards and
        /// chest, all on the plateau around the centre. It reads tier.NestProps[0] and [1], so that
        /// array needs at least two entries.
        /// </summary>
        private static void NestSite()
        {
            Vector2[] spots;
            // A count of 1 or 2 gets its own layout; any other value, including 0 or 3, gets the
            // four-spot layout.
            switch (tier.NestCount)
            {
                case 1: spots = new[] { Vector2.zero }; break;
                case 2: spots = new[] { new Vector2(-1.6f, 0.3f), new Vector2(1.7f, -0.4f) }; break;
                default: spots = new[]
                    { new Vector2(-1.4f, 1.2f), new Vector2(1.5f, 1f), new Vector2(-1.2f, -1.5f), new Vector2(1.3f, -1.3f) }; break;
            }
            // The nest yaws step by 77°: 0°, 77°, 154°, 231° for four nests.
            for (int i = 0; i < spots.Length; i++)
                PlaceNetworked(new[] { tier.Nest }, spots[i], i * 77f, 0f);
            float[] ringBearings = { 30f, 140f, 250f, 320f };
            // Boulders sit at radius 4.8, yawed at twice their bearing (60°, 280°, 500°, 640°).
            // The fourth argument alternates 2.0 and 2.8 through i % 2.
            for (int i = 0; i < ringBearings.Length; i++)
                OnGround(tier.BigRocks, Polar(ringBearings[i], 4.8f), ringBearings[i] * 2f, 2f + (i % 2) * 0.8f, 0.4f);
            PropAtMost(tier.NestProps[0], Polar(95f, 3.6f), 30f, 0.15f, 2.4f);
            PropAtMost(tier.NestProps[1], Polar(290f, 3.2f), 200f, 0.05f, 1.6f);
            // The chest goes at bearing 200°, radius 3.2, on the plateau at PlateauHeight.
            Vector2 chestSpot = Polar(200f, 3.2f);
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(chestSpot.x, PlateauHeight, chestSpot.y), 20f);
        }

        /// <summary>
        /// The guard is placed inside the same optional action, so it appears only when the ridge
        /// piece is built; both share one 0.75 roll.
        /// </summary>
        private static void Ridge(Action build) => Optional(0.75f, () => { build(); RidgeGuard(); });

        private static void StoneHall()
        {
            // The grid covers x and z in {-3, -1, 1, 3}, 16 cells. The four nested tests each drop
            // one cell: (3,3), (-3,-1), (1,-3) and (3,-1), leaving 12 floor tiles with gaps that
            // read as broken paving.
            for (int x = -3; x <= 3; x += 2)
                for (int z = -3; z <= 3; z += 2)
                    if (x != 3 || z != 3)
                        if (x != -3 || z != -1)
                            if (x != 1 || z != -3)
                                if (x != 3 || z != -1)
                                    At("stone_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, true);

            // A loose tile lies tilted on the plateau east of the hall, outside the floor grid.
            At("stone_floor_2x2", new Vector3(6, PlateauHeight + 0.25f, 3.5f), new Vector3(8f, 30f, -6f), true);
            // A tile flung whole up the ridge, edge set in the slope
            At("stone_floor_2x2", new Vector3(-5.5f, PlateauHeight + 0.2f, -4.5f), new Vector3(-5f, 70f, 7f), true);

            // Walls start 0.05 below the floor top so their bases sink slightly into the tiles.
            float h = FloorTop - 0.05f;
            // North wall at z = 4: two 4×2 panels side by side. Top gives the height where each
            // panel ends, and those heights seat the next course.
            float low = Top(At("stone_wall_4x2", new Vector3(-2, h, 4), Vector3.zero, false), h + 2f);
            float high = Top(At("stone_wall_4x2", new Vector3(2, h, 4), Vector3.zero, false), h + 2f);
            // Only the west panel gets a second course; its top, cap, holds the single eave stone.
            float cap = Top(At("stone_wall_4x2", new Vector3(-2, low, 4), Vector3.zero, false), low + 2f);
            At(Stone, new Vector3(1, high, 4), Vector3.zero, false); // doorway, one row tall
            At("stone_wall_1x1", new Vector3(-3.5f, cap, 4), Vector3.zero, false); // last stone to the eave

            // West wall runs along x = -4, turned 90°: one full panel with a stone above it, then
            // lone stones further south.
            float nw = Top(At("stone_wall_4x2", new Vector3(-4f, h, 2f), new Vector3(0f, 90f, 0f), false), h + 2f);
            At(Stone, new Vector3(-4f, nw, 3), new Vector3(0f, 90f, 0f), false);
            At(Stone, new Vector3(-4f, h, -1), new Vector3(0f, 90f, 0f), false);
            At("stone_wall_1x1", new Vector3(-4f, h, -3.5f), new Vector3(0f, 90f, 0f), false);

            // The north-east corner pillar is two drums tall; the one at (4, 0) stays one drum.
            float col = Top(At("stone_pillar", new Vector3(4, h, 4), Vector3.zero, false), h + 2f);
            At("stone_pillar", new Vector3(4, col, 4), Vector3.zero, false);
            At("stone_pillar", new Vector3(4, h, 0), Vector3.zero, false);
            At("stone_pillar", new Vector3(5.6f, PlateauHeight - 0.1f, -1.5f), new Vector3(0, 25, 90), false); // fallen drum

            // Each gate post is two drums. a and b are chained: the first Top result seats the
            // second drum, whose Top becomes the post height.
            float a = Top(At("stone_pillar", new Vector3(-1.5f, h, -4), Vector3.zero, false), h + 2f);
            a = Top(At("stone_pillar", new Vector3(-1.5f, a, -4), Vector3.zero, false), a + 2f);
            float b = Top(At("stone_pillar", new Vector3(1.5f, h, -4), Vector3.zero, false), h + 2f);
            b = Top(At("stone_pillar", new Vector3(1.5f, b, -4), Vector3.zero, false), b + 2f);
            // The arch sits at the lower of the two post tops, so it rests on the shorter post if
            // their heights differ.
            At("stone_arch", new Vector3(0, Mathf.Min(a, b), -4), Vector3.zero, true); // the rear gate

            // Two single stones lie tipped on the plateau beyond the hall's walls as scattered
            // debris.
            At("stone_wall_1x1", new Vector3(-6f, PlateauHeight - 0.15f, 1f), new Vector3(10, 35, 80), false);

            At("stone_wall_1x1", new Vector3(2.5f, PlateauHeight - 0.15f, 6.2f), new Vector3(-8, 60f, 5f), false);

            // The chest sits inside the north-west corner at floor height, yawed 180°.
            CourtyardGuardsAndChest(FloorTop, new Vector3(-2f, FloorTop, 2.8f), 180f);
        }

        /// <summary>
        /// RidgeSpot supplies an origin, a rotation and a base height. Local places each piece at
        /// an offset turned by rot, so the whole tower follows the ridge's orientation.
        /// </summary>
        private static void StoneTower()
        {
            RidgeSpot(2.8f, out Vector2 origin, out Quaternion rot, out float y);
            // First course: a panel on one side at (0, 1.5), panels on both flanks at x = ±1.5
            // turned 90°, and single stones at the two open corners.
            float s = Top(Local("stone_wall_4x2", origin, rot, 0, 1.5f, y, 0), y + 2f);
            float e = Top(Local("stone_wall_4x2", origin, rot, -1.5f, 0, y, 90), y + 2f);
            float w = Top(Local("stone_wall_4x2", origin, rot, 1.5f, 0, y, 90), y + 2f);
            float sc = Top(Local("stone_wall_1x1", origin, rot, -1.5f, -1.5f, y, 0), y + 1f);
            Local("stone_wall_1x1", origin, rot, -1.5f, -1.5f, sc, 0);
            Local("stone_wall_1x1", origin, rot, 1.5f, -1.5f, y, 0);
            // Second course: the back panel and one flank get another full panel; the other flank
            // gets only a stone at z = 1 above its first panel, leaving a doorway.
            float sKeep = Top(Local("stone_wall_4x2", origin, rot, 0, 1.5f, s, 0), s + 2f);
            Local("stone_wall_4x2", origin, rot, -1.5f, 0, e, 90);
            Local(Stone, origin, rot, 1.5f, 1, w, 90); // doorway
            Local("stone_wall_1x1", origin, rot, -0.5f, 1.5f, sKeep, 0);
            LyingBeams("wood_beam", "wood_pole2");
        }

        /// <summary>
        /// A deck one unit above the plateau on poles, with low plank sides, one half wall and, on
        /// small islets, two roof pieces.
        /// </summary>
        private static void StiltHut()
        {
            float deck = PlateauHeight + 1f;
            // Six floor tiles: x at ±1, z at -2, 0 and 2.
            for (int x = -1; x <= 1; x += 2)
                for (int z = -2; z <= 2; z += 2)
                    At("wood_floor", new Vector3(x, deck, z), Vector3.zero, true);
            // Eight poles at x = ±2, z = -3, -1, 1, 3. Each pole base is the lower of (GroundMin
            // result − 0.5) and (deck − 2). Example: if GroundMin gives PlateauHeight + 0.3, g is
            // PlateauHeight − 0.2, deck − 2 is PlateauHeight − 1, so the pole starts at
            // PlateauHeight − 1.
            for (int x = -2; x <= 2; x += 4)
                for (int z = -3; z <= 3; z += 2)
                {
                    float g = GroundMin(x, z, 0.2f) - 0.5f;
                    At("wood_pole2", new Vector3(x, Mathf.Min(g, deck - 2f), z), Vector3.zero, false);
                }
            At(Planks, new Vector3(-1, deck, 3), Vector3.zero, false);
            At(Planks, new Vector3(1, deck, 3), Vector3.zero, false);
            At(Planks, new Vector3(-2, deck, 1), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(-2, deck, -1), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(2, deck, 1), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(-1, deck, -3), Vector3.zero, false);
            At("wood_wall_half", new Vector3(2, deck, -2), new Vector3(0, 90, 0), false);
            // Both roof pieces, the one on the deck and the one leaned outside, are skipped when
            // buildingLarge is set.
            if (!buildingLarge)
            {
                At("wood_roof", new Vector3(0.5f, deck, -0.5f), new Vector3(10f, 20f, 0f), false);
                At("wood_roof", new Vector3(4, PlateauHeight - 0.1f, -1), new Vector3(15f, 80f, 20f), false); // leaned against the wall
            }
            At("wood_beam", new Vector3(1, deck, -2.5f), new Vector3(0f, 30f, 0f), false);
            At("wood_fence", new Vector3(-4.5f, PlateauHeight - 0.05f, -2f), new Vector3(0, 80, 0), false);
            At("wood_fence", new Vector3(-4, PlateauHeight - 0.05f, -5f), new Vector3(0, 30, 8), false); // knocked askew

            // Bone props spread around the hut; the last number passed to Prop is 0.1 or 0.05
            // here.
            Prop(new[] { "skull_pile" }, new Vector3(3.5f, 4.5f), 40f, 0.1f);
            Prop(new[] { "bone_stack" }, new Vector3(-4, 3.5f), 110f, 0.1f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector3(3f, -4.5f), 200f, 0.05f);
            CourtyardGuardsAndChest(deck, new Vector3(-1, deck, 2.2f), 180f);
        }

        /// <summary>
        /// Four grave markers and a skeleton around a ridge spot. Each plot offset is turned by rot
        /// before it is added to the origin.
        /// </summary>
        private static void Graves()
        {
            RidgeSpot(2.5f, out Vector2 origin, out Quaternion rot, out float y);
            float[,] plots = { { -1.5f, 0f }, { 0f, 0.3f }, { 1.5f, -0.2f }, { 0.7f, 1.6f } };
            for (int i = 0; i < plots.GetLength(0); i++)
            {
                // Polar-style positions are Vector2 with the second component standing for world
                // z, so off.z is added to origin.y.
                Vector3 off = rot * new Vector3(plots[i, 0], 0f, plots[i, 1]);
                // Even plots list only marker01; odd plots list marker02 and marker01. Each
                // marker's yaw adds i × 7° to the ridge yaw.
                Prop(new[] { i % 2 == 0 ? "marker01" : "marker02", "marker01" },
                     new Vector3(origin.x + off.x, origin.y + off.z), rot.eulerAngles.y + i * 7f, 0.15f);
            }
            Prop(new[] { "crypt_skeleton_laying" }, origin, rot.eulerAngles.y + 90f, 0.05f);
        }

        /// <summary>
        /// A ring-fenced Fuling hut: a palisade at radius 6.5, a small roofed hut on the north
        /// side, a totem, a banner and camp props.
        /// </summary>
        private static void FulingCamp()
        {
            // Palisade ring
            for (int i = 0; i < 16; i++)
            {
                // 16 slots of 22.5°. i = 3 (67.5°) and i = 10 (225°) are skipped by index, and
                // 270° is i = 12, exact in float, leaving 13 fences with three gaps.
                float th = i * 22.5f;
                if (th == 270f || i == 3 || i == 10) continue;
                Vector2 q = Polar(th, 6.5f);
                // Each fence follows the local terrain height, sunk 0.2, and is yawed -(bearing +
                // 90°).
                At("goblin_fence", new Vector3(q.x, Height(q.x, q.y) - 0.2f, q.y), new Vector3(0, -(th + 90f), 0), false);
            }
            float wy = PlateauHeight - 0.05f;
            // The roof height is the lower of the two back panels' tops, so both roof halves rest
            // on the shorter one.
            float wallTop = Mathf.Min(
                Top(At("goblin_woodwall_2m", new Vector3(-1, wy, 3.5f), Vector3.zero, false), wy + 2f),
                Top(At("goblin_woodwall_2m", new Vector3(1, wy, 3.5f), Vector3.zero, false), wy + 2f));
            At("goblin_woodwall_2m_ribs", new Vector3(-2, wy, 2.5f), new Vector3(0, 90, 0), false);
            At("goblin_woodwall_2m", new Vector3(2, wy, 2.5f), new Vector3(0, 90, 0), false);
            At("goblin_pole", new Vector3(-2, wy, 3.5f), Vector3.zero, false);
            At("goblin_pole", new Vector3(2, wy, 3.5f), Vector3.zero, false);
            // Two 45° roof pieces at z = 3 and z = 2, the second turned 180°, meet to form a
            // pitched roof.
            At("goblin_roof_45d", new Vector3(0, wallTop, 3), Vector3.zero, false);
            At("goblin_roof_45d", new Vector3(0, wallTop, 2), new Vector3(0, 180, 0), false);
            At("goblin_totempole", new Vector3(2.5f, wy, -5.2f), new Vector3(0f, 160f, 0f), false);
            At("goblin_banner", new Vector3(-2.5f, wy, -5.5f), new Vector3(0, 200, 0), false);
            Prop(new[] { "goblin_strawpile" }, new Vector3(-3.5f, 0.5f), 30f, 0.1f);
            Prop(new[] { "goblin_strawpile" }, new Vector3(3.8f, -0.5f), 300f, 0.1f);
            Prop(new[] { "goblin_trashpile" }, new Vector3(4, 3.5f), 60f, 0.1f);
            Prop(new[] { "fire_pit" }, new Vector3(0f, -1f), 0, 0.05f);
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(-0.8f, PlateauHeight, 2.4f), 180f);
        }

        /// <summary>
        /// Two totems and a banner at a ridge spot, raised 0.2 above its height, with one trash
        /// pile at the origin itself.
        /// </summary>
        private static void FulingLookout()
        {
            RidgeSpot(2f, out Vector2 origin, out Quaternion rot, out float y);
            Local("goblin_totempole", origin, rot, -1f, 0f, y + 0.2f, 0f);
            Local("goblin_totempole", origin, rot, 1.2f, 0.4f, y + 0.2f, 40f);
            Local("goblin_banner", origin, rot, 0f, 1f, y + 0.2f, 0f);
            Prop(new[] { "goblin_trashpile" }, origin, 0f, 0.1f);
        }

        /// <summary>
        /// A Dvergr floor ringed by marble columns of one or two drums, one fallen column, a
        /// keystone arch and a low back wall.
        /// </summary>
        private static void DvergrRuin()
        {
            // 3×3 tiles at x, z in {-2, 0, 2}, minus corners (2,2) and (-2,-2), giving 7 tiles.
            for (int x = -2; x <= 2; x += 2)
                for (int z = -2; z <= 2; z += 2)
                    if (x != 2 || z != 2)
                        if (x != -2 || z != -2)
                            At("blackmarble_floor", new Vector3(x, FloorTop, z), Vector3.zero, true);

            float h = FloorTop - 0.05f;
            // Entries are matched by exact float equality against the angles tested below.
            float[] columnBearings = { 30f, 90f, 150f, 210f, 255f, 285f, 330f };
            // archH starts at h + 4, but the 255° entry in the list always overwrites it with that
            // column's two-drum height.
            float archH = h + 4f;
            for (int i = 0; i < columnBearings.Length; i++)
            {
                Vector2 o = Polar(columnBearings[i], 4.2f);
                // Mathf.Lerp(1, 1.4, 1) is 1.4, so the fallen column lies at radius 4.2 × 1.4 =
                // 5.88, on the plateau, turned 90° about z.
                if (columnBearings[i] == 150f)
                {
                    At("blackmarble_column_1", new Vector3(o.x * Mathf.Lerp(1f, 1.4f, 1f), PlateauHeight - 0.1f, o.y * Mathf.Lerp(1f, 1.4f, 1f)),
                       new Vector3(0, 20f, 90f), false);
                    continue;
                }
                float top = Top(At("blackmarble_column_1", new Vector3(o.x, h, o.y), Vector3.zero, false), h + 2f);
                // Columns at 90°, 255° and 285° get a second drum on top of the first; the rest
                // stay one drum high.
                if (columnBearings[i] == 90f || columnBearings[i] == 255f || columnBearings[i] == 285f)
                    top = Top(At("blackmarble_column_2", new Vector3(o.x, top, o.y), Vector3.zero, false), top + 2f);
                if (columnBearings[i] == 255f) archH = top;
            }
            // The 255° and 285° columns lie 15° either side of 270°. The midpoint of the chord
            // between them is at 270°, at radius 4.2 × cos 15° ≈ 0.966 × 4.2.
            Vector2 keyStone = Polar(270f, 4.2f * Mathf.Cos(15f * Mathf.Deg2Rad));
            // The arch spans the two-drum columns at 255° and 285°, at the height of the 255°
            // column.
            At("blackmarble_arch", new Vector3(keyStone.x, archH, keyStone.y), Vector3.zero, true);

            // A low back wall at z = 3.6: two 2×2×1 blocks with a 2×1×1 block on the west one.
            float wallTop = Top(At("blackmarble_2x2x1", new Vector3(-1, h, 3.6f), Vector3.zero, false), h + 1f);
            At("blackmarble_2x2x1", new Vector3(1, h, 3.6f), Vector3.zero, false);
            At("blackmarble_2x1x1", new Vector3(-1, wallTop, 3.6f), Vector3.zero, false);

            Prop(new[] { "blackmarble_head_big01", "blackmarble_head01" }, new Vector3(5.5f, -3f), 120f, 0.25f);
            Prop(new[] { "dvergrprops_crate" }, new Vector3(2.5f, 2.2f), 15f, 0.05f);
            Prop(new[] { "dvergrprops_barrel" }, new Vector3(-2.8f, 1.5f));
            Prop(new[] { "blackmarble_pile" }, new Vector3(-5f, -2.5f), 70f, 0.2f);
            CourtyardGuardsAndChest(FloorTop, new Vector3(0.2f, FloorTop, 1.6f), 180f);
        }

        /// <summary>
        /// A base, a column and a tip stacked at one ridge spot; each Top result seats the next
        /// piece.
        /// </summary>
        private static void DvergrColumn()
        {
            RidgeSpot(1.5f, out Vector2 origin, out Quaternion rot, out float y);
            float dy = Top(Local("blackmarble_base_1", origin, rot, 0, 0, y, 0), y + 1f);
            dy = Top(Local("blackmarble_column_3", origin, rot, 0, 0, dy, 0), dy + 3f);
            Local("blackmarble_tip", origin, rot, 0, 0, dy, 0);
            Prop(new[] { "blackmarble_pile" }, origin + new Vector2(1.5f, 1f), 30f, 0.2f);
        }

        /// <summary>
        /// One broken 6×6 floor piece with broken wall, window wall, pillar and arch pieces on it;
        /// two wall fragments lie tilted on the plateau outside.
        /// </summary>
        private static void GraustenFort()
        {
            At("Ashlands_Ruins_Floor_6x6_broken1", new Vector3(0f, FloorTop, 0f), Vector3.zero, true);
            float wallH = FloorTop - 0.05f;
            At("Ashlands_Ruins_Wall_Broken3_4x6", new Vector3(-1, wallH, 3.5f), Vector3.zero, false);
            At("Ashlands_Ruins_Wall_Window_4x6_broken2", new Vector3(-3.5f, wallH, 0.5f), new Vector3(0, 90, 0), false);
            At("Ashlands_Pillar4", new Vector3(3.5f, wallH, 3.5f), Vector3.zero, false);
            Prop(new[] { "Ashlands_Pillar4_tip_broken1" }, new Vector3(5.5f, 2f), 70f, 0.2f);
            At("Ashlands_Arch2_Broken1", new Vector3(0.5f, wallH, -3.5f), Vector3.zero, false);
            At("Piece_grausten_wall_2x2", new Vector3(5f, PlateauHeight - 0.15f, -1f), new Vector3(0f, 30f, 85f), false);
            At("Piece_grausten_wall_1x2", new Vector3(-5.5f, PlateauHeight - 0.15f, -3.5f), new Vector3(80, 60, 0), false);

            Prop(new[] { "grausten_pile" }, new Vector3(4.5f, -4f), 0f, 0.2f);
            // Ashlands jars standing in the old stone
            Prop(new[] { "ashland_pot1_red" }, new Vector3(-2f, 2f), 0f, 0.02f);
            Prop(new[] { "ashland_pot2_green" }, new Vector3(2.4f, 2.4f), 40f, 0.02f);
            CourtyardGuardsAndChest(FloorTop, new Vector3(-1.5f, FloorTop, 2.2f), 180f);
        }

        /// <summary>
        /// The offset (2, -1.5) turns with rot. The top-stone prop yaw of 40° is a fixed value and
        /// does not add the ridge yaw.
        /// </summary>
        private static void GraustenPillar()
        {
            RidgeSpot(2f, out Vector2 origin, out Quaternion rot, out float y);
            Local("Ashlands_Fortress_Wall_Pillar_base", origin, rot, 0, 0, y, 0);
            Vector3 off = rot * new Vector3(2f, 0f, -1.5f);
            Prop(new[] { "Ashlands_Fortress_Wall_PillarTopStone", "Ashlands_Ruins_TopStone" },
                 new Vector3(origin.x + off.x, origin.y + off.z), 40f, 0.2f);
            LyingBeams("Piece_grausten_pillarbeam_small", "Piece_grausten_pillarbeam_medium");
        }

        /// <summary>
        /// A raised platform of four tiles just above the plateau, plank sides, a tilted roof, two
        /// drying racks west of it and camp props.
        /// </summary>
        private static void FishingCamp()
        {
            float h = PlateauHeight + 0.05f;
            for (int x = -1; x <= 1; x += 2)
                for (int z = 1; z <= 3; z += 2)
                    At("wood_floor", new Vector3(x, h, z + 0.5f), Vector3.zero, true);
            At(Planks, new Vector3(-1, h, 4.5f), Vector3.zero, false);
            At(Planks, new Vector3(1, h, 4.5f), Vector3.zero, false);
            At(Planks, new Vector3(-2, h, 3.5f), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(-2, h, 1.5f), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(2, h, 3.5f), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(1, h, 0.5f), Vector3.zero, false);
            At("wood_roof", new Vector3(0.3f, h, 2.2f), new Vector3(8f, 15f, 0f), false);
            // Drying rack
            for (int i = 0; i < 2; i++)
            {
                // Rack i = 0 stands at (-4.5, -1.5); rack i = 1 at (-3.3, -3.0). Each has poles
                // one unit either side in z.
                float x = -4.5f + i * 1.2f, z = -1.5f - i * 1.5f;
                float low = Top(At("wood_pole2", new Vector3(x, PlateauHeight, z - 1f), Vector3.zero, false), PlateauHeight + 1.9f);
                At("wood_pole2", new Vector3(x, PlateauHeight, z + 1f), Vector3.zero, false);
                // The beam lies 0.25 below the first pole's top, turned 90° to run along z between
                // the two poles.
                At("wood_beam", new Vector3(x, low - 0.25f, z), new Vector3(0, 90, 0), false);
            }
            Prop(new[] { "fire_pit" }, new Vector3(2.5f, -2f), 0f, 0.05f);
            Prop(new[] { "barrell_static", "barrell" }, new Vector3(3f, 1.5f), 20f);
            Prop(new[] { "barrell_static", "barrell" }, new Vector3(3.6f, 0.6f), 80f);
            Prop(new[] { "wood_stack" }, new Vector3(-3.2f, 3f), 90f);
            CourtyardGuardsAndChest(h, new Vector3(0.6f, h, 3.6f), 180f);
        }

        /// <summary>
        /// Eight stone tiles (3×3 minus corner (2,-2)) walled on three sides with Sunken-kit
        /// pieces, an arch at the south and crypt props. The chest faces 90°, not the 180° most
        /// designs use.
        /// </summary>
        private static void SunkenShrine()
        {
            for (int x = -2; x <= 2; x += 2)
                for (int z = -2; z <= 2; z += 2)
                    if (x != 2 || z != -2)
                        At("stone_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, true);
            float wallH = FloorTop - 0.05f;
            At("SunkenKit_int_wall_2x4", new Vector3(-1, wallH, 3.4f), Vector3.zero, false);
            At("SunkenKit_int_wall_2x4", new Vector3(1, wallH, 3.4f), Vector3.zero, false);
            At("SunkenKit_int_wall_1x4", new Vector3(-3.4f, wallH, 1.5f), new Vector3(0, 90, 0), false);
            At("SunkenKit_int_wall_1x2", new Vector3(3.4f, wallH, 2f), new Vector3(0, 90, 0), false);
            At("SunkenKit_int_arch", new Vector3(0, wallH, -3.4f), Vector3.zero, false);

            Prop(new[] { "sunken_crypt_gate" }, new Vector3(0, 2.7f), 0, 0.1f);
            Prop(new[] { "crypt_skeleton_laying" }, new Vector3(2, -1), 60f, 0.05f);
            Prop(new[] { "bone_stack" }, new Vector3(-2.5f, -2.5f), 10f, 0.1f);
            Prop(new[] { "skull_pile" }, new Vector3(4.5f, -3f), 140f, 0.1f);
            CourtyardGuardsAndChest(FloorTop, new Vector3(-2f, FloorTop, 1.2f), 90f);
        }

        /// <summary>
        /// A stone ruin taken over by Fulings: a stone wall with a gate, a goblin wall, a pole, a
        /// banner and a partial ring of sharpened stakes.
        /// </summary>
        private static void FulingRuin()
        {
            float h = PlateauHeight - 0.05f;
            At("stone_wall_4x2", new Vector3(-2, h, 4), Vector3.zero, false);
            At(Stone, new Vector3(1, h, 4), Vector3.zero, false); // gate
            float wt = Top(At("stone_wall_4x2", new Vector3(-4, h, 2f), new Vector3(0, 90, 0), false), h + 2f);
            At(Stone, new Vector3(-4, wt, 2.5f), new Vector3(0, 90, 0), false);
            At("stone_pillar", new Vector3(3.5f, h, 3.5f), Vector3.zero, false);
            At("goblin_woodwall_2m", new Vector3(3, h, 4), Vector3.zero, false);
            At("goblin_pole", new Vector3(-4, h, -2), Vector3.zero, false);
            At("goblin_banner", new Vector3(-1, h, -5), new Vector3(0, 180, 0), false);
            float[] outerBearings = { 200f, 240f, 300f, 340f, 20f, 60f };
            for (int i = 0; i < outerBearings.Length; i++)
            {
                // Polar's Vector2 converts to Vector3 with z = 0, so o.y still holds the planar
                // second coordinate used as world z.
                Vector3 o = Polar(outerBearings[i], 6.2f);
                // Stakes sit at radius 6.2 and follow the terrain. The bearings leave an open arc
                // from 60° to 200°, and each stake is yawed 90° − bearing.
                At("piece_sharpstakes", new Vector3(o.x, Height(o.x, o.y) - 0.1f, o.y), new Vector3(0, 90f - outerBearings[i], 0), false);
            }
            Prop(new[] { "goblin_strawpile" }, new Vector3(-2.5f, 2.2f), 10f, 0.1f);
            Prop(new[] { "goblin_strawpile" }, new Vector3(2.5f, 1.8f), 200f, 0.1f);
            Prop(new[] { "goblin_trashpile" }, new Vector3(4, -2.5f), 0, 0.1f);
            Prop(new[] { "fire_pit" }, new Vector3(0.5f, -1.5f), 0, 0.05f);
            Prop(new[] { "goblin_stepladder" }, new Vector3(-1, 3.2f));
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(0.5f, PlateauHeight, 3.1f), 180f);
        }

        /// <summary>
        /// Four marble tiles in a 2×2 grid, three wooden walls on the plateau, four stake walls on
        /// the west and south side, and Dvergr props.
        /// </summary>
        private static void DvergrOutpost()
        {
            for (int x = -1; x <= 1; x += 2)
                for (int z = -1; z <= 1; z += 2)
                    At("blackmarble_floor", new Vector3(x, FloorTop, z), Vector3.zero, true);
            float wallH = PlateauHeight - 0.05f;
            At("dvergrprops_wood_wall", new Vector3(-1.2f, wallH, 3.2f), Vector3.zero, false);
            At("dvergrprops_wood_wall", new Vector3(1.4f, wallH, 3.2f), Vector3.zero, false);
            At("dvergrprops_wood_wall", new Vector3(-3.2f, wallH, 0.8f), new Vector3(0, 90, 0), false);
            float[] outerBearings = { 240f, 300f, 340f, 20f };
            for (int i = 0; i < outerBearings.Length; i++)
            {
                Vector3 o = Polar(outerBearings[i], 5.5f);
                // Stake walls sit at radius 5.5 on the terrain, 0.1 down, yawed -(bearing + 90°),
                // the same rule as the Fuling palisade.
                At("dvergrprops_wood_stakewall", new Vector3(o.x, Height(o.x, o.y) - 0.1f, o.y), new Vector3(0, -(outerBearings[i] + 90f), 0), false);
            }

            Prop(new[] { "dvergrprops_crate" }, new Vector3(2.6f, 2f), 15f, 0.05f);
            Prop(new[] { "dvergrprops_crate_long" }, new Vector3(-2.4f, -2.6f), 80f, 0.05f);
            Prop(new[] { "dvergrprops_barrel" }, new Vector3(-2.6f, 2.2f));
            Prop(new[] { "dvergrprops_barrel" }, new Vector3(3.2f, -1.2f));
            Prop(new[] { "dvergrprops_lantern_standing" }, new Vector3(2, -3));
            Prop(new[] { "dvergrprops_table" }, new Vector3(0.3f, -2.6f), 10f);
            CourtyardGuardsAndChest(FloorTop, new Vector3(0, FloorTop, 2), 180f);
        }
    }
}
