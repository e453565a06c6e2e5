/*
 * Builds several islet features: a lighthouse raised in three stages, a spirit yard, a crop field,
 * a stone memorial and a scattered meadow, together with the beam helpers and the free-space tests
 * they rely on. Every builder sets the shared static parent to a stage group or to groupAll before
 * placing anything, since each new piece is hung under whatever parent holds at that moment.
 * Random choices draw from the shared villageRandom, while the meadow draws only on Perlin noise
 * of its coordinates. Taken, PickFree and Free read the same takenCircles, occupied footprints and
 * pathPoints.
 */
using System;
using BepInEx;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // A square tower of stone storeys. The first stage is a low stump with
        // gaps in its upper courses, the later stages stand whole with a deck on
        // top, and the last one adds the roof, a keeper and the fire.
        private static void Lighthouse(Vector2 at)
        {
            float baseY = Height(at.x, at.y) - 0.3f;
            Vector3 stone = Size(Stone);
            // Each stage group gets a complete tower of its own: stage 0 a three-storey stump at
            // wear 2, stage 1 ten storeys with the deck at wear 1, and stage 2 ten storeys at wear
            // 0 with the lantern room added.
            for (int stage = 0; stage < 3; stage++)
            {
                parent = stageGroups[stage];
                int wear = stage == 0 ? 2 : stage == 1 ? 1 : 0;
                int storeys = stage == 0 ? 3 : 10;
                for (int s = 0; s < storeys; s++)
                {
                    float y = baseY + s * stone.y;
                    // The chance of leaving a stone out rises with height on the stump only (0,
                    // 0.25, then 0.6). Every other stage uses 0, so its walls are whole, though
                    // each stone still draws one random number.
                    double gap = stage != 0 ? 0d : s == 0 ? 0d : s == 1 ? 0.25 : 0.6;
                    // Stones are centred along each 4-wide side. If a stone is 1 wide, that gives
                    // -1.5, -0.5, 0.5 and 1.5, which fills -2 to 2.
                    for (float along = -2f + stone.x * 0.5f; along < 2f; along += stone.x)
                    {
                        if (villageRandom.NextDouble() >= gap) Wall(Stone, stone, new Vector3(at.x + along, y, at.y - 2f), 180f, wear, stone.x, stone.y);
                        if (villageRandom.NextDouble() >= gap) Wall(Stone, stone, new Vector3(at.x + along, y, at.y + 2f), 0f, wear, stone.x, stone.y);
                        if (villageRandom.NextDouble() >= gap) Wall(Stone, stone, new Vector3(at.x - 2f, y, at.y + along), -90f, wear, stone.x, stone.y);
                        if (villageRandom.NextDouble() >= gap) Wall(Stone, stone, new Vector3(at.x + 2f, y, at.y + along), 90f, wear, stone.x, stone.y);
                    }
                }

                // Corner poles run from the base up the full height of the storeys. On the stump
                // they reach 0.2 above it.
                foreach (float cx in new[] { -2f, 2f })
                    foreach (float cz in new[] { -2f, 2f })
                        Pole(new Vector3(at.x + cx, baseY, at.y + cz), storeys * stone.y + (stage == 0 ? 0.2f : 0f), wear);

                if (stage == 0) continue;

                // The deck over the top storey, its joists under it, a railing round.
                float top = baseY + 10f * stone.y;
                // The floors are set at -2, 0 and 2 in both directions, nine pieces in all, and
                // the 2.01 bound keeps the last step despite float drift. under tracks the lowest
                // floor bottom and stays at the deck if no floor is placed.
                float deck = top + 0.25f;
                float under = deck;
                for (float fx = -2f; fx <= 2.01f; fx += 2f)
                    for (float fz = -2f; fz <= 2.01f; fz += 2f)
                    {
                        GameObject floor = SpProp(new[] { "wood_floor" }, new Vector3(at.x + fx, deck, at.y + fz), 0f, true, wear, false, false, null);
                        if (floor != null) under = Mathf.Min(under, LocalBounds(floor).min.y);
                    }
                foreach (float off in new[] { -2.9f, -1f, 1f, 2.9f })
                {
                    // With under set to true, each joist is lowered by its whole height rather
                    // than half of it, so it hangs below the floor pieces.
                    Beam(new Vector3(at.x - 3f, under, at.y + off), new Vector3(at.x + 3f, under, at.y + off), wear, true);
                    Beam(new Vector3(at.x + off, under, at.y - 3f), new Vector3(at.x + off, under, at.y + 3f), wear, true);
                }
                // The loop covers -3, -1, 1 and 3 on each axis and keeps only points on the
                // border, which makes 12 railing posts around the 6 by 6 deck.
                for (float px = -3f; px <= 3.01f; px += 2f)
                    for (float pz = -3f; pz <= 3.01f; pz += 2f)
                        if (Mathf.Abs(px) > 2.99f || Mathf.Abs(pz) > 2.99f)
                            Pole(new Vector3(at.x + px, deck, at.y + pz), 1.25f, wear);

                Vector3 planks = Size(Planks);
                // Plank panels at -2, 0 and 2 fill each side of the railing, each scaled to 2 wide
                // and 1 high.
                for (float along = -2f; along < 3f; along += 2f)
                {
                    Wall(Planks, planks, new Vector3(at.x + along, deck, at.y - 3f), 180f, wear, 2f, 1f);
                    Wall(Planks, planks, new Vector3(at.x + along, deck, at.y + 3f), 0f, wear, 2f, 1f);
                    Wall(Planks, planks, new Vector3(at.x - 3f, deck, at.y + along), -90f, wear, 2f, 1f);
                    Wall(Planks, planks, new Vector3(at.x + 3f, deck, at.y + along), 90f, wear, 2f, 1f);
                }
                float rail = deck + 1.2f;
                Beam(new Vector3(at.x - 3f, rail, at.y - 3f), new Vector3(at.x + 3f, rail, at.y - 3f), wear, false);
                Beam(new Vector3(at.x - 3f, rail, at.y + 3f), new Vector3(at.x + 3f, rail, at.y + 3f), wear, false);
                Beam(new Vector3(at.x - 3f, rail, at.y - 3f), new Vector3(at.x - 3f, rail, at.y + 3f), wear, false);
                Beam(new Vector3(at.x + 3f, rail, at.y - 3f), new Vector3(at.x + 3f, rail, at.y + 3f), wear, false);

                if (stage < 2) continue;

                // The lantern room, its roof under its own node, the keeper and the fire.
                float roofY = top + 3.25f;
                foreach (float cx in new[] { -2f, 2f })
                    foreach (float cz in new[] { -2f, 2f })
                        Pole(new Vector3(at.x + cx, deck, at.y + cz), 3f, 0);
                Beam(new Vector3(at.x - 2f, roofY - 0.15f, at.y - 2f), new Vector3(at.x + 2f, roofY - 0.15f, at.y - 2f), 0, false);
                Beam(new Vector3(at.x - 2f, roofY - 0.15f, at.y + 2f), new Vector3(at.x + 2f, roofY - 0.15f, at.y + 2f), 0, false);
                Beam(new Vector3(at.x - 2f, roofY - 0.15f, at.y - 2f), new Vector3(at.x - 2f, roofY - 0.15f, at.y + 2f), 0, false);
                Beam(new Vector3(at.x + 2f, roofY - 0.15f, at.y - 2f), new Vector3(at.x + 2f, roofY - 0.15f, at.y + 2f), 0, false);

                // The roof pieces are built around the origin, with -2 to 2 and no offset from at.
                // The node is then moved to at so that the roof lands over the tower. parent is
                // restored afterwards so the keeper and the fire go back into the stage group.
                Transform saved = parent;
                GameObject roof = new GameObject("IoV_SpiritLighthouseRoof");
                roof.transform.SetParent(saved, false);
                parent = roof.transform;
                SpRoof(DarkRoof, DarkCap, roofY, 2.15f, -2f, 2f);
                Gables(4f, 4f, roofY, 0);
                roof.transform.localPosition = new Vector3(at.x, 0f, at.y);
                parent = saved;

                // Mathf.Sign returns 1 at zero. The keeper stands 2.45 from the centre on the side
                // facing away from z = 0 and looks outward. For example, at.y = -10 puts him at z
                // = -12.45 facing -z.
                SoulAt(new Vector3(at.x, deck, at.y + Mathf.Sign(at.y) * 2.45f), new Vector3(0f, 0f, Mathf.Sign(at.y)), "", 0f);
                GameObject fire = SpProp(new[] { "fire_pit_iron", "fire_pit" }, new Vector3(at.x, deck, at.y), 0f, false, -1, true, false, null);
                // The light is only added when a fire pit was actually placed. It hangs under the
                // stage group rather than under the fire, 1.75 above the deck.
                if (fire != null)
                {
                    GameObject glow = new GameObject("IoV_LighthouseLight");
                    glow.transform.SetParent(parent, false);
                    glow.transform.localPosition = new Vector3(at.x, top + 2f, at.y);
                    Light light = glow.AddComponent<Light>();
                    light.type = LightType.Point;
                    light.color = new Color(1f, 0.75f, 0.45f);
                    light.range = 45f;
                    light.intensity = 2.2f;
                    light.shadows = LightShadows.None;
                }
            }
        }

        // Four markers round the yard, then the yard itself under the islet node.
        private static void SpYard(Vector2 at)
        {
            for (int stage = 1; stage < 2; stage++)
            {
                parent = stageGroups[stage];
                for (int i = 0; i < 4; i++)
                {
                    // The markers go on the diagonals at 45, 135, 225 and 315 degrees, 6 from the
                    // centre, each at ground height.
                    float yaw = i * 90f + 45f;
                    Vector3 spot = new Vector3(at.x, 0f, at.y) + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 6f);
                    spot.y = Height(spot.x, spot.z);
                    SpProp(stage == 2 ? new[] { "piece_groundtorch_wood", "piece_groundtorch" } : new[] { "wood_pole2", "wood_pole" }, spot, 0f, false, -1, stage == 2, false, null);
                }
            }
            // The yard node sits under groupAll at SpiritYardAt, not at the at passed in.
            GameObject yard = new GameObject("IoV_SpiritYard");
            yard.transform.SetParent(groupAll, false);
            yard.transform.localPosition = SpiritYardAt;
            yard.AddComponent<SpiritYard>();
        }

        // Tilled ground, rows of crops, the odd bush between them, and a farmer with his hoe.
        private static void Field(Vector2 at)
        {
            parent = groupAll;
            // The cultivated paint covers 15 by 11 points in half-unit steps, spanning 7 by 5.
            for (float x = -3.5f; x <= 3.51f; x += 0.5f)
                for (float z = -2.5f; z <= 2.51f; z += 0.5f)
                    SpPaint(at.x + x, at.y + z, 0.5f, TerrainModifier.PaintType.Cultivate);

            string[][] rows =
            {
                new[] { "Pickable_Barley", "Pickable_Carrot" },
                new[] { "Pickable_Flax", "Pickable_Turnip" },
                new[] { "Pickable_Carrot" },
                new[] { "Pickable_Turnip" },
            };
            // Crops go on whole-unit steps, 8 columns by 6 rows, 48 spots in all. row is 0 to 5,
            // so rows[row % 4] cycles through the sets 0, 1, 2, 3, 0, 1.
            for (float x = -3.5f; x <= 3.51f; x++)
                for (float z = -2.5f; z <= 2.51f; z++)
                {
                    Vector3 spot = new Vector3(at.x + x, Height(at.x + x, at.y + z), at.y + z);
                    int row = Mathf.RoundToInt(z + 2.5f);
                    // parent is set again at every spot because a bush may have switched it to
                    // stage 0. villageRandom is shared, so adding or removing a draw here shifts
                    // every later random value.
                    parent = stageGroups[2];
                    SpProp(rows[row % rows.Length], spot, (float)villageRandom.NextDouble() * 360f, false, -1, false, false, null);
                    if (villageRandom.NextDouble() < 0.25)
                    {
                        parent = stageGroups[0];
                        SpPlant("Bush01", spot.x, spot.y, spot.z, (float)villageRandom.NextDouble() * 360f, 0.1f);
                    }
                }
            parent = stageGroups[2];
            SoulAt(new Vector3(at.x + 1.5f, Height(at.x + 1.5f, at.y - 0.5f), at.y - 0.5f), Vector3.left, "Hoe", 2.4f);
        }

        // A beam from one point to another, sloped along the way.
        private static void Rail(Vector3 from, Vector3 to, int wear)
        {
            // Spans under 0.1 are skipped, which also keeps normalized and the scale away from
            // zero.
            Vector3 span = to - from;
            Vector3 mid = (from + to) * 0.5f;
            if (span.magnitude < 0.1f) return;
            GameObject beam = SpProp(new[] { "darkwood_beam", "wood_beam" }, mid, 0f, false, wear, false, false, null);
            if (beam == null) return;
            Bounds raw = LocalBounds(beam);
            // The beam model's long axis is taken from whichever of its X or Z bounds is larger.
            // That axis is then scaled to the span: a span of 6 with a model 2 long gives a scale
            // of 3.
            bool alongX = raw.size.x >= raw.size.z;
            float length = Mathf.Max(0.1f, alongX ? raw.size.x : raw.size.z);
            beam.transform.localScale = alongX ? new Vector3(span.magnitude / length, 1f, 1f) : new Vector3(1f, 1f, span.magnitude / length);
            // LookRotation points local Z along the span, slope included. For a model that is long
            // in X, the extra -90 degree yaw first turns X onto Z.
            beam.transform.localRotation = Quaternion.LookRotation(span.normalized, Vector3.up) * (alongX ? Quaternion.Euler(0f, -90f, 0f) : Quaternion.identity);
            beam.transform.localPosition = Vector3.zero;
            // Position is zeroed and the bounds are measured again after scaling and rotating.
            // Move then gets the midpoint lowered by half the measured height.
            Bounds placed = LocalBounds(beam);
            Move(beam, placed, new Vector3(mid.x, mid.y - placed.size.y * 0.5f, mid.z), false);
        }

        // A level beam between two points, centred on their height or hung just under it.
        private static void Beam(Vector3 from, Vector3 to, int wear, bool under = false)
        {
            Vector3 mid = (from + to) * 0.5f;
            Vector3 span = to - from;
            // Zeroing y keeps this beam level, so only a yaw is computed.
            span.y = 0f;
            GameObject beam = SpProp(new[] { "darkwood_beam", "wood_beam" }, mid, 0f, false, wear, false, false, null);
            if (beam == null) return;
            Bounds raw = LocalBounds(beam);
            bool alongX = raw.size.x >= raw.size.z;
            // Atan2(x, z) measures yaw from +Z. For a span of (6, 0, 0) it gives 90 degrees, and
            // the -90 for an X-long model brings that to 0, which leaves the model's X along world
            // X.
            float yaw = Mathf.Atan2(span.x, span.z) * Mathf.Rad2Deg + (alongX ? -90f : 0f);
            float length = alongX ? raw.size.x : raw.size.z;
            beam.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 scale = Vector3.one;
            if (alongX) scale.x = span.magnitude / Mathf.Max(0.1f, length);
            else scale.z = span.magnitude / Mathf.Max(0.1f, length);
            beam.transform.localScale = scale;
            beam.transform.localPosition = Vector3.zero;
            Bounds placed = LocalBounds(beam);
            // With under false the beam is lowered by half its height. With under true it is
            // lowered by its whole height.
            Move(beam, placed, new Vector3(mid.x, mid.y - placed.size.y * (under ? 1f : 0.5f), mid.z), false);
        }

        // A paved ring of seven standing stones of three heights, a brazier in the
        // middle, a mourner on the near side.
        private static void Memorial(Vector2 at, Vector2 from)
        {
            float ground = Height(at.x, at.y);
            parent = groupAll;
            SpPaint(at.x, at.y, 4.3f, TerrainModifier.PaintType.Paved);
            // facing is the yaw from the centre toward from.
            float facing = Mathf.Atan2(from.x - at.x, from.y - at.y) * Mathf.Rad2Deg;
            for (int i = 0; i < 7; i++)
            {
                // The half-step offset puts the stones at facing plus 25.7, 77.1 and so on up to
                // 334.3 degrees. The direction of from therefore falls midway between two stones.
                float yaw = facing + (i + 0.5f) * (360f / 7f);
                Vector3 spot = new Vector3(at.x, 0f, at.y) + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 3.9f);
                spot.y = Height(spot.x, spot.z) - 0.2f;
                SpPaint(spot.x, spot.z, 1.1f, TerrainModifier.PaintType.Paved);
                GameObject pillar = SpProp(new[] { "stone_pillar", "stone_wall_1x1" }, spot, yaw, false, -1, false, false, null);
                if (pillar == null) continue;
                Bounds raw = LocalBounds(pillar);
                // Stone heights cycle through 2.2, 2.6 and 3.0 by scaling Y against the measured
                // model height, which is clamped to 0.1 so a flat model cannot divide by zero.
                pillar.transform.localScale = Vector3.Scale(pillar.transform.localScale, new Vector3(1f, (2.2f + i % 3 * 0.4f) / Mathf.Max(0.1f, raw.size.y), 1f));
                pillar.transform.localPosition = Vector3.zero;
                Move(pillar, LocalBounds(pillar), spot, false);
            }
            for (int stage = 0; stage < 3; stage++)
            {
                parent = stageGroups[stage];
                // One brazier is placed per stage group, with different flags for stage 0 and for
                // the later stages.
                SpProp(new[] { "piece_brazierfloor02", "piece_brazierfloor01" }, new Vector3(at.x, ground, at.y), 0f, false, -1, stage > 0, stage == 0, null);
            }
            parent = stageGroups[2];
            // The mourner stands 2.3 from the centre on the side away from from, facing the
            // centre. For example, at (0, 0) and from (10, 0) put him at (-2.3, 0) facing +x.
            Vector2 mourner = at - (from - at).normalized * 2.3f;
            SoulAt(new Vector3(mourner.x, Height(mourner.x, mourner.y), mourner.y), new Vector3(at.x - mourner.x, 0f, at.y - mourner.y), "", 0f);
        }

        /// <summary>
        /// Records a circle as (x, z, radius), packed into a Vector3 that Free reads with y as z.
        /// </summary>
        private static void Taken(Vector2 at, float radius)
        {
            takenCircles.Add(new Vector3(at.x, at.y, radius));
        }

        // The first spot with room, or the last one when none has.
        private static Vector2 PickFree(float radius, params Vector2[] spots)
        {
            // Spots are tested in the order given, with a margin of radius - 0.5. At least one
            // spot is needed, because with none the index is -1 and throws.
            foreach (Vector2 spot in spots)
                if (Free(spot.x, spot.y, radius - 0.5f)) return spot;
            return spots[spots.Length - 1];
        }

        // Clear of the taken circles, the building footprints and the paths.
        private static bool Free(float x, float z, float margin)
        {
            foreach (Vector3 circle in takenCircles)
                if ((x - circle.x) * (x - circle.x) + (z - circle.y) * (z - circle.y) < (circle.z + margin) * (circle.z + margin)) return false;
            foreach (Footprint print in occupied)
            {
                // The point is rotated by -Yaw into the footprint's own frame, so the rectangle
                // test works on a box that is turned.
                Vector3 local = Quaternion.Euler(0f, -print.Yaw, 0f) * new Vector3(x - print.At.x, 0f, z - print.At.y);
                if (Mathf.Abs(local.x) < print.Half.x + margin && Mathf.Abs(local.z) < print.Half.y + margin) return false;
            }
            foreach (Vector2 point in pathPoints)
                if ((x - point.x) * (x - point.x) + (z - point.y) * (z - point.y) < (1.6f + margin) * (1.6f + margin)) return false;
            return true;
        }

        // Scattered over the meadow, pickables and bushes and the odd rock, each
        // patch decided by its own coordinates, so the wood breaks up instead of
        // turning into an orchard.
        private static void SpMeadow(LargeKind kind)
        {
            parent = groupAll;
            string[] bushes = { "Bush01", "Bush02_en", "shrub_2" };
            int placed = 0;
            // The grid steps by SpiritsHeight in both axes across a square of half-width Shore -
            // 6.
            float reach = kind.Shore - 6f;
            for (float x = -reach; x <= reach; x += SpiritsHeight)
                for (float z = -reach; z <= reach; z += SpiritsHeight)
                {
                    // Noise shifts each grid point by up to 2 in each direction, which breaks up
                    // the rows.
                    float px = x + 2f * (UnityEngine.Mathf.PerlinNoise(x * 0.31f + 5f, z * 0.17f) - 0.5f) * 2f;
                    float pz = z + 2f * (UnityEngine.Mathf.PerlinNoise(z * 0.23f, x * 0.29f + 9f) - 0.5f) * 2f;
                    // Points are dropped if they fall outside the disc of radius reach, sit on
                    // ground below 0.8, or lie within 0.8 of anything taken.
                    if (px * px + pz * pz > reach * reach || Height(px, pz) < 0.8f || !Free(px, pz, 0.8f)) continue;

                    // mood stretches noise 0.25 to 0.75 onto 0 to 1, clamped at both ends. Its low
                    // 0.07 frequency makes broad areas that share one kind of plant.
                    float mood = UnityEngine.Mathf.Clamp01((UnityEngine.Mathf.PerlinNoise(px * 0.07f + 300f, pz * 0.07f + 77f) - 0.25f) / 0.5f);
                    float pick = UnityEngine.Mathf.PerlinNoise(px * 0.9f + 11f, pz * 0.9f + 3f);
                    // Roughly a third of the points, those with pick under 0.3, are left bare.
                    if (pick < 0.30f) continue;

                    string ore;
                    float stage = 0f;
                    if (mood < 0.2f) { ore = bushes[(int)(pick * 10f) % bushes.Length]; stage = 0.1f; }
                    else if (mood < 0.28f) { ore = pick > 0.55f ? "Beech_small1" : "Beech_small2"; stage = 0.05f; }
                    else if (mood < 0.36f) { ore = pick > 0.6f ? "RaspberryBush" : "BlueberryBush"; stage = 0.05f; }
                    else if (mood < 0.46f) ore = "Pickable_Flax_Wild";
                    else if (mood < 0.55f) ore = "Pickable_Thistle";
                    else if (mood < 0.63f) { ore = pick > 0.6f ? "Rock_4" : "Rock_7_meadows"; stage = 0.15f; }
                    else if (mood < 0.72f) ore = "Pickable_Mushroom";
                    else ore = "Pickable_Dandelion";
                    // Any name that Find cannot resolve falls back to the dandelion.
                    if (Find(new[] { ore }) == null) ore = "Pickable_Dandelion";

                    // The rotation comes from the coordinates, so the same spot always gets the
                    // same turn. For px = 2 and pz = 3 it is 74 + 33 = 107 degrees.
                    MeadowPlant(ore, px, pz, UnityEngine.Mathf.Repeat(px * 37f + pz * 11f, 360f), stage);
                    placed++;

                    if (ore == "Pickable_Dandelion")
                    {
                        // A patch is more than one flower, three more in a ring about
                        // the centre, each decided by its own corner of the noise.
                        for (int i = 0; i < 3; i++)
                        {
                            // The three extra flowers sit 1.3 from the centre at about 2.1 radians
                            // apart, with a start angle set by pick. They are only checked with
                            // Free at a margin of 0.5, not against the disc or the height.
                            float ox = px + 1.3f * UnityEngine.Mathf.Cos(i * 2.1f + pick * 6f), oz = pz + 1.3f * UnityEngine.Mathf.Sin(i * 2.1f + pick * 6f);
                            if (!Free(ox, oz, 0.5f)) continue;
                            MeadowPlant(ore, ox, oz, i * 97f, stage);
                            placed++;
                        }
                    }
                }
            // The count includes the extra dandelions.
            Plugin.Debug("Brim village: its meadow, " + placed + " plants and stones");
        }
    }
}
