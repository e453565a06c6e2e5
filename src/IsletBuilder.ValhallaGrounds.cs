using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        private static void Ring()
        {
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                Vector3 p = new Vector3(DuelRing.x + Mathf.Cos(a) * DuelRadius, 0f, DuelRing.y + Mathf.Sin(a) * DuelRadius);
                GameObject col = SkyProp("blackmarble_column_3", p, new Vector3(0f, -a * Mathf.Rad2Deg, 0f));
                if (col != null)
                    Lamp("piece_brazierfloor02", "MountainKit_brazier_blue", new Vector3(p.x, SkyBounds(col).max.y, p.z));
            }
            for (int i = 0; i < 5; i++)
            {
                // Odd multiples of PI/10 fall halfway between two column angles; i*4+1
                // gives 1, 5, 9, 13, 17, so a torch stands in every second gap, 1.5 m outside the
                // column circle.
                float a = (i * 4 + 1f) * Mathf.PI / 10f;   // between columns
                Lamp("piece_groundtorch_blue", "MountainKit_brazier",
                     new Vector3(DuelRing.x + Mathf.Cos(a) * (DuelRadius + 1.5f), 0f, DuelRing.y + Mathf.Sin(a) * (DuelRadius + 1.5f)));
            }
            // the master's own rock, a plinth with a brazier either side, a little toward the ring
            Vector2 plinth = RingMasterAt;
            Block(new Vector3(plinth.x, G(plinth.x, plinth.y), plinth.y), 2.6f, 0.45f, 2.6f);
            // toRing points from the plinth to the ring's centre, and across is it turned 90°. If
            // the plinth sits on the centre, normalized gives zero and both braziers land on the
            // plinth.
            Vector2 toRing = (DuelRing - plinth).normalized, across = new Vector2(-toRing.y, toRing.x);
            foreach (float side in new[] { -1f, 1f })
            {
                Vector2 xy = plinth + across * side * 2.1f + toRing * 0.3f;
                SkyProp("piece_brazierfloor01",
                        new Vector3(xy.x, G(xy.x, xy.y), xy.y), Vector3.zero);
            }
            // three shields facing the duelists
            for (int i = 0; i < 3; i++)
            {
                // (i*3+1) lands on the angles of columns 1, 4 and 7; the vector below points from
                // the column toward the ring's centre.
                float a = (i * 3 + 1f) * Mathf.PI * 2f / 10f;
                Vector3 outward = new Vector3(-Mathf.Cos(a), 0f, -Mathf.Sin(a));
                // just inside a column, facing the middle of the ring
                Vector3 p = new Vector3(DuelRing.x, 0f, DuelRing.y) - outward * 9.2f;
                // (i*2) % Length takes every second name and wraps when the list holds fewer than
                // six.
                SkyItem(ShieldNames[(i * 2) % ShieldNames.Length], p, (outward + Vector3.up * 0.26f).normalized, Vector3.up);
            }
        }

        // Glasir, the golden oak
        private static void Glasir()
        {
            GameObject tree = SkyPlant("Oak1", GlasirAt.x, GlasirAt.y, 35f, 0.1f);
            // Without the oak, nothing follows: no gold, no lights and no log.
            if (tree == null) return;

            // one scale so that both the crown's half-width and the height hold, the height stretched by the stature
            Bounds b = SkyBounds(tree);
            // Measured before scaling; the log reports these as the oak's own size.
            float crown = Mathf.Max(b.size.x, b.size.z) * 0.5f, tip = b.max.y;
            // The 0.1 floors keep a degenerate mesh from dividing by zero. The smaller ratio wins
            // so neither limit is passed: a crown ratio of 1.5 and a height ratio of 1.2 give 1.2.
            // The clamp then keeps it within 0.3 to 1.6.
            float grow = Mathf.Clamp(Mathf.Min(GlasirCrown / Mathf.Max(crown, 0.1f), GlasirTallest / Mathf.Max(tip * GlasirStature, 0.1f)), 0.3f, 1.6f);
            // The height becomes tip * grow * GlasirStature, the same product the height ratio was
            // taken against.
            tree.transform.localScale = Vector3.Scale(tree.transform.localScale, new Vector3(grow, grow * GlasirStature, grow));

            // the leaves gold, the bark and wood left as they are
            Recolor.Shift gold = Recolor.ToHue(0.115f, 0.9f, 1.7f);
            List<string> leaves = new List<string>(), wood = new List<string>();
            foreach (var r in tree.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer) continue;
                var ms = r.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    string n = ms[i].name.ToLowerInvariant();
                    // The test ignores case. Every other material counts as leaf and turns gold.
                    // The lists only feed the log, with one entry per name.
                    if (n.Contains("bark") || n.Contains("trunk") || n.Contains("wood"))
                    { if (!wood.Contains(ms[i].name)) wood.Add(ms[i].name); }
                    else
                    {
                        if (!leaves.Contains(ms[i].name)) leaves.Add(ms[i].name);
                        ms[i] = Recolor.Material(ms[i], gold);
                        if (ms[i] != null && ms[i].HasProperty("_EmissionColor"))
                        {
                            ms[i].EnableKeyword("_EMISSION");
                            ms[i].SetColor("_EmissionColor", new Color(1f, 0.7f, 0.2f) * 0.12f);
                        }
                    }
                }
                // sharedMaterials hands back a copy of the array, so the changed slots only take
                // effect once the array is assigned back.
                r.sharedMaterials = ms;
            }
            tree.AddComponent<ValhallaWork>().token = "iov_glasir";
            // two warm lights in the grown tree, measured on its new size
            Bounds now = SkyBounds(tree);
            float ground = G(GlasirAt.x, GlasirAt.y);
            GlasirLight(tree, Mathf.Lerp(ground, now.max.y, 0.42f), 15f, 1.4f);
            GlasirLight(tree, Mathf.Lerp(ground, now.max.y, 0.72f), 11f, 1.9f);
            Plugin.Debug("Valhalla: Glasir, an oak " + crown.ToString("F1") + " m round and " + tip.ToString("F1") + " m tall, grown x"
                + grow.ToString("F2") + " to " + (Mathf.Max(now.size.x, now.size.z) * 0.5f).ToString("F1") + " m round, "
                + now.max.y.ToString("F1") + " m tall; gold: " + (leaves.Count > 0 ? string.Join(", ", leaves.ToArray()) : "nothing")
                + "; left: " + (wood.Count > 0 ? string.Join(", ", wood.ToArray()) : "nothing"));
        }
        // a warm light in Glasir, without shadows
        private static void GlasirLight(GameObject tree, float y, float range, float intensity)
        {
            GameObject lampObject = new GameObject("IoV_GlasirGlow");
            // Parented beside the tree, not to it, so GlasirAt is read in the tree's own placement
            // space and the tree's uneven scale does not move the light.
            lampObject.transform.SetParent(tree.transform.parent, false);
            lampObject.transform.localPosition = new Vector3(GlasirAt.x, y, GlasirAt.y);
            Light lamp = lampObject.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.76f, 0.32f);
            lamp.range = range;
            lamp.intensity = intensity;
            lamp.shadows = LightShadows.None;
        }

        // the garth and what grows in it
        private static void Meadow()
        {
            // trees, the real ones, each only on the rock
            Vector2[] at =
            {
                new Vector2(-56f, 22f), new Vector2(-47f, 32f), new Vector2(-30f, 28f),
                new Vector2(-62f, 4f), new Vector2(-29f, 22f), new Vector2(-58f, -14f), new Vector2(-36f, -22f),
                new Vector2(26f, 46f),
                new Vector2(50f, 34f), new Vector2(-22f, 50f),
                new Vector2(70f, 8f)
            };
            string[] tree = { "Birch1_aut", "Birch2_aut", "Birch1_aut", "Oak1", "Birch2_aut" };
            for (int i = 0; i < at.Length; i++)
                if (OnRock(at[i].x, at[i].y, 12f))
                    SkyPlant(tree[i % tree.Length], at[i].x, at[i].y, i * 67f, 0.1f);
            Vector3[] yardAt =
            {
                new Vector3(Yard.x + 15f, 0f, Yard.y + 6f), new Vector3(Yard.x + 16f, 0f, Yard.y - 5f),
                new Vector3(Yard.x + 7f, 0f, Yard.y - 13f),
                new Vector3(Yard.x - 6f, 0f, Yard.y - 13.5f), new Vector3(Yard.x - 18.5f, 0f, Yard.y - 12.5f)
            };
            // yardTrees is indexed by i without wrapping, so it must hold at least as many names as
            // yardAt has points.
            string[] yardTrees = { "Oak1", "Beech1", "Birch1", "Beech_small1", "Beech_small2" };
            for (int i = 0; i < yardAt.Length; i++)
                if (OnRock(yardAt[i].x, yardAt[i].z, 10f) && !NearMemorial(yardAt[i].x, yardAt[i].z, 4f))
                    SkyPlant(yardTrees[i], yardAt[i].x, yardAt[i].z, i * 113f + 20f, 0.1f);
            // dandelions in a spiral round the yard
            for (int i = 0; i < 160; i++)
            {
                // 2.39996 rad is the golden angle, so successive points never line up into spokes.
                // r runs 12 to 60 m by i % 13; i = 14 gives 16 m plus noise.
                float a = i * 2.39996f, r = 12f + (i % 13) * 4f + 3f * Noise(i * 0.7f, 2f);
                float x = -36f + Mathf.Cos(a) * r * 0.9f, z = 2f + Mathf.Sin(a) * r;
                if (ValhallaPads(x, z) <= 0.2f && OnRock(x, z, 6f))
                    SkyPlant("Pickable_Dandelion", x, z, i * 41f, 0f);
            }
            // everywhere else: greenery by noise, what grows where a forest does, and stone where the noise is stone
            string[] shrubs = { "Bush01", "Bush02_en", "shrub_2" };
            // The sums of 6 stay exact in float, so 90 is reached: 31 × 31 cells.
            for (float x = -90f; x <= 90f; x += 6f)
            {
                for (float z = -90f; z <= 90f; z += 6f)
                {
                    float right = x + 3f * Noise(x * 0.31f, z * 0.17f), along = z + 3f * Noise(z * 0.23f, x * 0.29f);
                    if (!OnRock(right, along, 5f) || ValhallaPads(right, along) > 0.1f || NearMemorial(right, along, 3f) || NearHartRoute(right, along, 3.5f)) continue;
                    // thin is a slow field, about 20 m to a feature, that chooses what grows. The
                    // offsets keep its sample apart from fine's.
                    float thin = Mathf.PerlinNoise(right * 0.05f + 300f, along * 0.05f + 77f);
                    float fine = Mathf.PerlinNoise(right * 0.9f + 11f, along * 0.9f + 3f);   // the small-scale pattern over the field
                    if (fine < 0.35f) continue;                               // bare ground by the fine noise too
                    string prefab; float by = 0f;
                    // The bands of thin run: below 0.32 shrubs, then flax to 0.50, thistle to
                    // 0.58, rock to 0.65, mushroom to 0.72, then dandelions. fine is at least 0.35
                    // here, so the shrub index is never negative.
                    if (thin < 0.32f) { prefab = shrubs[(int)(fine * 10f) % shrubs.Length]; by = 0.1f; }   // shrubs
                    else if (thin < 0.50f) prefab = "Pickable_Flax_Wild";
                    else if (thin < 0.58f) prefab = "Pickable_Thistle";
                    else if (thin < 0.65f) { prefab = fine > 0.6f ? "Rock_4" : "Rock_7_meadows"; by = 0.15f; }
                    else if (thin < 0.72f) prefab = "Pickable_Mushroom";
                    else prefab = "Pickable_Dandelion";
                    // The yaw comes from the position, so a spot gets the same turn on every
                    // build, and Repeat keeps it within 0 to 360.
                    SkyPlant(prefab, right, along, Mathf.Repeat(right * 37f + along * 11f, 360f), by);
                    // flowers thicken: three more a pace or so away, for the flax and the dandelions
                    if (prefab == "Pickable_Flax_Wild" || prefab == "Pickable_Dandelion")
                        for (int k = 0; k < 3; k++)
                        {
                            // Three points 1.3 m out and about 120° apart, turned by fine so that
                            // clusters don't all point the same way.
                            float dx = right + 1.3f * Mathf.Cos(k * 2.1f + fine * 6f), dz = along + 1.3f * Mathf.Sin(k * 2.1f + fine * 6f);
                            if (ValhallaPads(dx, dz) <= 0.1f)
                                SkyPlant(prefab, dx, dz, k * 97f, by);
                        }
                }
            }
        }

        // nothing stands on the hart's route
        private static bool NearHartRoute(float x, float z, float within)
        {
            Vector2 p = new Vector2(x, z);
            for (int i = 0; i + 1 < HartRoute.Length; i++)
            {
                Vector2 a = HartRoute[i], d = HartRoute[i + 1] - a;
                // t is clamped so the nearest point stays on the segment, and the ends count as
                // points. Two equal consecutive points give 0/0 = NaN; the test below is then
                // false, so that segment never counts. A route of fewer than two points always
                // gives false.
                float t = Mathf.Clamp01(Vector2.Dot(p - a, d) / d.sqrMagnitude);
                if ((a + d * t - p).sqrMagnitude < within * within) return true;
            }
            return false;
        }

        // and nothing stands on the memorial walk
        private static bool NearMemorial(float x, float z, float within)
        {
            // The walk is sampled at 41 points, t = 0, 0.025 … 1. A spot counts only when it is
            // within reach of one of those samples.
            for (int i = 0; i <= 40; i++)
                if ((MemorialAt(i / 40f) - new Vector2(x, z)).sqrMagnitude < within * within) return true;
            return false;
        }

        internal static Vector2 MemorialAt(float t)
        {
            return Bezier(new Vector2(-6f, ValhallaArrival.z + 4f), new Vector2(-34f, -46f), new Vector2(Feast.x + 9f, Feast.y - 10f - 2f), t);
        }

        private static void Lookout()
        {
            float wz = LookoutZ;
            float[] tiers = { 14f, 11f, 8f, 5f };
            float[] top = new float[tiers.Length];
            float at = 0f;
            for (int i = 0; i < tiers.Length; i++)
            {
                // Each tier starts on the top of the one below, and Block's return is the new top.
                top[i] = Block(new Vector3(0f, at, wz), tiers[i], 0.6f, tiers[i]);
                float half = tiers[i] * 0.5f;
                Stair(0f, at, top[i], wz - half, -1, 3f);             // a broad stair up the front of each tier
                Stair(0f, at, top[i], wz + half, 1, 3f);
                StairAlongX(wz, at, top[i], -half, -1, 3f);           // with side stairs from its middle
                StairAlongX(wz, at, top[i], half, 1, 3f);
                at = top[i];
            }
            float floor = at;
            GameObject seat = SkySeat("piece_blackmarble_throne", new Vector3(0f, floor, wz), Vector3.forward);
            foreach (float x in new[] { -1.9f, 1.9f })
                foreach (float z in new[] { -1.9f, 1.9f })
                    SkyProp("piece_brazierfloor01", new Vector3(x, floor, wz + z), Vector3.zero);
            // This is only a warning; the braziers are placed regardless.
            if (seat == null) Plugin.Log.LogWarning("Valhalla: no high seat on Hlidskjalf");
            // a hall roof over the lowest tier on four 6 m posts
            float postTop = top[0] + 6f;
            foreach (float sx in new[] { -6.1f, 6.1f })
                foreach (float sz in new[] { -6.1f, 6.1f })
                    Pillar(new Vector3(sx, top[0], wz + sz), 6f);
            // the beams the roof bears on, along its length, over the posts
            float crossbeamTop = postTop + 0.3f, crossbeamWide = 6.25f;
            foreach (float along in new[] { -4f, 0f, 4f })
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 w = new Vector3(side * 6.1f, postTop, wz + along);
                    GameObject beam = SkyProp("darkwood_beam4x4", w, Vector3.zero);
                    AlongZ(beam, w);
                    // Each east beam overwrites these, so the last one placed (along = 4) decides.
                    // max.x serves as the roof's half-width because the lookout is centred on x =
                    // 0.
                    if (beam != null && side >= 0f) { Bounds bb = SkyBounds(beam); crossbeamTop = bb.max.y; crossbeamWide = bb.max.x; }      // measured on an east beam, for the roof's seat and width
                }
            float roofTop = Roof(crossbeamTop, crossbeamWide, wz - 6f, wz + 6f, DarkRoof, DarkCap, 0f);
            // With a NaN there is no ridge height to seat the ravens on, so they are skipped.
            if (float.IsNaN(roofTop)) return;
            foreach (float side in new[] { 1f, -1f })
                SkyPivot("darkwood_raven", new Vector3(0f, roofTop + 0.24f, wz + side * 5.8f), Quaternion.Euler(0f, side > 0f ? 0f : 180f, 0f));
        }

        private static void StairAlongX(float zMiddle, float from, float to, float edge, float way, float width)
        {
            float rise = to - from;
            if (rise < 0.15f) return;
            // There are at least two steps, each no more than 0.25 m. A rise of 0.6 gives n = 3
            // and step heights of 0.15, 0.3 and 0.45.
            int n = Mathf.Max(2, Mathf.CeilToInt(rise / 0.25f));
            for (int i = 1; i <= n; i++)
                Block(new Vector3(edge + way * (0.45f * (n - i) + 0.225f), from, zMiddle), 0.45f, rise * i / (n + 1f), width);
        }

        // the feast: six oak tables with benches, a fire pit, torches and a shelter
        private static void BrimFeast()
        {
            // Two rows at ±4.2, each with tables at z −6, 0 and 6. The 6.01 bound keeps the last
            // table if the sums round low.
            foreach (float x in new[] { Feast.x - 4.2f, Feast.x + 4.2f })
                for (float z = Feast.y - 6f; z <= Feast.y + 6.01f; z += 6f)
                {
                    Vector3 at = new Vector3(x, 0f, z);
                    GameObject table = SkyProp("piece_table_oak", at, Vector3.zero);
                    AlongZ(table, at);
                    // a bench either side, facing the table
                    foreach (float side in new[] { -1.4f, 1.4f })
                        SkySeat("piece_bench01", new Vector3(x + side, 0f, z), new Vector3(-Mathf.Sign(side), 0f, 0f));
                    // meals is shared with the kitchen table, so each laid table takes the next
                    // number.
                    Laid(table, meals++);
                }
            // a fire pit in the middle and a torch at each corner
            SkyProp("fire_pit_iron", new Vector3(Feast.x, 0f, Feast.y), Vector3.zero);
            foreach (float side in new[] { -9.5f, 9.5f })
                foreach (float zo in new[] { -11.5f, 11.5f })
                    SkyProp("piece_groundtorch_wood", new Vector3(Feast.x + side, 0f, Feast.y + zo), Vector3.zero);
            Shelter(Feast, G(Feast.x, Feast.y), 6.8f, new[] { -9f, 9f }, 4, 3.4f);
        }

        // the kitchen: a marble court with Eldhrímnir, the hearth and its spit, oven, tables and stores
        private static void ValhallaKitchen()
        {
            Vector3 kitchen = new Vector3(Kitchen.x, 0f, Kitchen.y);
            float top = 0f;
            // 5 × 5 tiles at 2 m steps; the .01 keeps the +4 row.
            for (float dx = -4f; dx <= 4.01f; dx += 2f) for (float dz = -4f; dz <= 4.01f; dz += 2f)
            {
                GameObject tile = SkyProp("blackmarble_tile_floor_2x2", kitchen + new Vector3(dx, 0f, dz), Vector3.zero);
                // With no tile placed, top stays 0.
                if (tile != null) top = Mathf.Max(top, SkyBounds(tile).max.y); // the tiles' own top decides the level the rest of the kitchen stands on
            }
            Vector3 fireAt = kitchen + new Vector3(0f, top, 0f);   // every part below is placed relative to the court's top
            // Falls back to the iron pit when fire_pit is not registered.
            GameObject fire = SkyProp(Jotunn.Managers.PrefabManager.Instance.GetPrefab("fire_pit") != null ? "fire_pit" : "fire_pit_iron", fireAt, Vector3.zero);
            GameObject cauldron = SkyProp("piece_cauldron", fireAt, Vector3.zero);
            if (fire != null && cauldron != null) Plugin.Debug("Valhalla: Eldhrímnir's fire " + SkyBounds(fire).size.ToString("F2") + " m, its top at " + SkyBounds(fire).max.y.ToString("F2") + "; the tripod's feet at " + SkyBounds(cauldron).min.y.ToString("F2"));
            if (cauldron != null) Plugin.Debug("Valhalla: Eldhrímnir " + SkyBounds(cauldron).size.ToString("F2") + " m over its fire");
            Vector3 stove = fireAt + new Vector3(0f, 0f, 3.4f);
            GameObject hearth = SkyProp("hearth", stove, Vector3.zero);
            // the cooking station's slots, where the boar goes
            var boardSlots = new List<Transform>();
            // The callback collects the station's non-null slots for the boar.
            GameObject board = SkyProp("piece_cookingstation_iron", stove, Vector3.zero, false,
                                       go => { var onBoard = go.GetComponent<CookingStation>();
                                               if (onBoard != null && onBoard.m_slots != null)
                                                   foreach (var slot in onBoard.m_slots) if (slot != null) boardSlots.Add(slot); });
            // When the hearth's and the station's longer sides run on different axes, the station
            // is turned 90° and set back on the stove point so the two line up.
            if (board != null && hearth != null && (SkyBounds(hearth).size.x > SkyBounds(hearth).size.z) != (SkyBounds(board).size.x > SkyBounds(board).size.z)) { board.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * board.transform.localRotation; Put(board, stove); }
            // the station's own fires are turned off, and the boar hung on the spit
            if (board != null) { foreach (var ps in board.GetComponentsInChildren<ParticleSystem>(true)) ps.gameObject.SetActive(false); RoastingBoar(board, boardSlots); }
            GameObject oven = SkyProp("piece_oven", fireAt + new Vector3(-3.9f, 0f, 2.2f), new Vector3(0f, 90f, 0f));
            if (oven != null)     // the oven's smoke thinned
                foreach (var ps in oven.GetComponentsInChildren<ParticleSystem>(true))
                    if (ps.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // The modules are handles on the particle system, so setting a multiplier
                        // through the local copy changes the oven's smoke without assigning
                        // anything back.
                        var em = ps.emission; em.rateOverTimeMultiplier *= 0.65f;
                        var m = ps.main; m.startSizeMultiplier *= 0.85f;
                        Plugin.Debug("Valhalla: the oven's " + ps.name + " thinned");
                    }
            SkyProp("piece_preptable", fireAt + new Vector3(-3.9f, 0f, -0.6f), new Vector3(0f, 90f, 0f));
            GameObject wood = SkyProp("wood_stack", fireAt + new Vector3(-3.6f, 0f, -3.9f), Vector3.zero);
            // Only the low x and z sides are checked, and the shift is never negative.
            if (wood != null) { Bounds sb = SkyBounds(wood); float sx = Mathf.Max(0f, kitchen.x - 4.8f - sb.min.x), sz = Mathf.Max(0f, kitchen.z - 4.8f - sb.min.z); if (sx > 0f || sz > 0f) wood.transform.localPosition += new Vector3(sx, 0f, sz); }   // put the whole stack back inside the court
            SkyProp("piece_chest_wood", fireAt + new Vector3(2.8f, 0f, 3.8f), new Vector3(0f, -90f, 0f));
            GameObject table = SkyProp("piece_table", fireAt + new Vector3(0f, 0f, -3.2f), Vector3.zero); Laid(table, meals++);
            SkyProp("barrell", fireAt + new Vector3(2.3f, 0f, -3.3f), Vector3.zero);
            SkyProp("barrell", fireAt + new Vector3(2.5f, 0f, -2.3f), new Vector3(0f, 40f, 0f));
            SkyProp("barrell", fireAt + new Vector3(3.3f, 0f, -2.9f), new Vector3(0f, 75f, 0f));
            Shelter(Kitchen, top, 4.6f, new[] { -5f, 5f }, 3, 3.6f);                         // a shelter over the court
        }

        // scale a placed piece and set it back in place
        private static void Grow(GameObject go, float by, Vector3 at)
        {
            // A null piece is ignored. The scale multiplies, so a second call compounds it.
            if (go == null) return;
            go.transform.localScale *= by;
            Put(go, at);
        }

        // the boar Sæhrímnir: a boar without life, colliders or animation, browned and hung on the spit, turning
        private static void RoastingBoar(GameObject spit, List<Transform> slots)
        {
            GameObject proto = Jotunn.Managers.PrefabManager.Instance.GetPrefab("Boar");
            if (proto == null) { Plugin.Debug("Valhalla: no boar for the spit"); return; }
            Bounds sb = SkyBounds(spit);
            Vector3 hasp;
            if (slots.Count > 0)
            {
                // the middle of the station's slots
                hasp = Vector3.zero;
                // hasp becomes a local position under parent, because spitting sits at its origin.
                // Both branches must give that space.
                foreach (var s in slots) hasp += root.transform.InverseTransformPoint(s.position);
                hasp /= slots.Count; hasp.y -= SkyHeight;
            }
            else hasp = new Vector3(sb.center.x, sb.min.y + sb.size.y * 0.7f, sb.center.z);
            GameObject spitting = new GameObject("IoV_Saehrimnir");
            spitting.transform.SetParent(parent, false);
            GameObject boar = UnityEngine.Object.Instantiate(proto, spitting.transform, false);
            boar.name = "Saehrimnir";
            Strip(boar);
            // DestroyImmediate, because the boar is measured within this same call.
            foreach (var a in boar.GetComponentsInChildren<Animator>(true)) UnityEngine.Object.DestroyImmediate(a);      // nothing drives a clip here now
            foreach (var c in boar.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
            // The boar's root stays active; only the effects on its children are switched off.
            foreach (var ps in boar.GetComponentsInChildren<ParticleSystem>(true)) if (ps.gameObject != boar) ps.gameObject.SetActive(false);
            foreach (var rr in boar.GetComponentsInChildren<Renderer>(true))
            {
                if (rr is ParticleSystemRenderer) continue;
                var ms = rr.sharedMaterials;
                for (int i = 0; i < ms.Length; i++)
                {
                    if (ms[i] == null) continue;
                    // A new material per slot, so the prototype's shared materials, and anything
                    // else drawn with them, keep their colours.
                    Material n = new Material(ms[i]); n.name = ms[i].name + " (roasted)";
                    if (n.HasProperty("_Color")) n.SetColor("_Color", Roasted);
                    if (n.HasProperty("_EmissionColor")) n.SetColor("_EmissionColor", Color.black);
                    ms[i] = n;
                }
                rr.sharedMaterials = ms;
            }
            Bounds bb = DrawnBounds(spitting.transform);   // drawn meshes only
            float along = Mathf.Max(sb.size.x, sb.size.z);
            // Taken before the turn, so bb.size.z is measured on the unturned boar. A 2 m station
            // and a 1.2 m boar give 2 × 0.85 / 1.2 ≈ 1.42.
            float grow = Mathf.Clamp(along * 0.85f / Mathf.Max(0.1f, bb.size.z), 0.6f, 1.6f);
            // Set from the prototype's scale rather than multiplied onto the copy's.
            boar.transform.localScale = proto.transform.localScale * grow;
            bool lengthwise = sb.size.x >= sb.size.z;                       // carcass lengthwise along the bar, on its side
            // It is rolled onto its side about z first, then yawed 90° when the bar runs along x.
            boar.transform.localRotation = Quaternion.Euler(0f, lengthwise ? 90f : 0f, 0f) * Quaternion.Euler(0f, 0f, 90f);
            Bounds db = DrawnBounds(spitting.transform);                    // measured again after the turn, to centre the carcass on the bar
            boar.transform.localPosition = hasp - db.center;
            var rotator = spitting.AddComponent<RoastOnSpit>(); rotator.bar = hasp;
            built++; Plugin.Debug("Valhalla: Sæhrímnir on the spit (" + slots.Count + " places for meat, the bar at " + hasp.ToString("F2") + "), " + db.size.ToString("F2")
                                  + " m, scale " + grow.ToString("F2"));
        }
    }
}
