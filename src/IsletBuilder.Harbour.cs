/*
 * Builds an islet's harbour: rocks along the shore and slope, a jetty with a moored karve, a small
 * house, a trader, a fire circle with benches, a seal, a gate, a statue and a beacon, plus plants,
 * and paints paved paths into the ground material's mask. Most positions are given in a local
 * frame whose origin and axes (hc, hs, hf) are set by Frame; H, HarbourFrame, GateSpot,
 * StatueSpot, House, Gable and FishersCorner all read those axes, so Frame must have run for the
 * same bearing first. HarbourJetty sets jettyLand, which PavedPath reads, so the jetty has to be
 * built before the paved path is worked out. Pieces are made through shared helpers that hang them
 * under parent or root and bump the built or missing counters.
 */
using System;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // Big rocks along the shore ring, and a few more halfway up the slope.
        private static void HarbourRocks()
        {
            // The eight bearings are offsets from cliffDeg and pair by index with the eight sizes,
            // so both arrays must keep the same length.
            float[] bearings = new float[] { 159f, 209f, 249f, 304f, 354f, 29f, 84f, 124f };
            float[] sizes = new float[] { 7f, 4.5f, 6f, 5f, 9f, 7.5f, 6f, 4f };
            for (int i = 0; i < bearings.Length; i++)
            {
                float dg = cliffDeg + bearings[i];
                // Each rock sits 2 m inside the shore radius at its bearing, and three times the
                // bearing serves as its yaw, so every rock is turned differently without any
                // randomness.
                OnGround(tier.BigRocks, Polar(dg, ShoreAt(dg) - 2f), dg * 3f, sizes[i], 0.4f);
            }
            float[] slope = new float[] { cliffDeg + 25f, cliffDeg - 35f, cliffDeg + 70f };
            for (int i = 0; i < slope.Length; i++)
            {
                // The radius is the midpoint between plateau edge and shore plus one metre; for
                // example, plateau 20 and shore 30 give 26. Sizes grow with i: 3.5, 4.5, 5.5.
                float r = (PlateauAt(slope[i]) + ShoreAt(slope[i])) * 0.5f + 1f;
                OnGround(tier.BigRocks, Polar(slope[i], r), slope[i] * 2f, 3.5f + i, 0.5f);
            }
        }

        // Local space in the harbour frame: lx along the shore, lz out from it.
        private static Vector2 H(float lx, float lz)
        {
            // Maps frame coordinates to islet coordinates: H(0, 0) is hc, and each unit of lx or
            // lz adds one hs or hf.
            return hc + hs * lx + hf * lz;
        }

        // The harbour frame's coordinates for a point and a direction given in the islet's.
        internal static void HarbourFrame(Vector2 local, Vector2 dir, out Vector2 h, out Vector2 hDir)
        {
            // Dot products with hs and hf undo H only because the two axes are perpendicular, and
            // they need unit length, which holds when Polar(j, 1) returns a unit vector. A
            // zero-length dir comes back as a zero hDir, because Unity's normalized does that for
            // tiny vectors.
            Vector2 v = local - hc;
            h = new Vector2(Vector2.Dot(v, hs), Vector2.Dot(v, hf));
            hDir = new Vector2(Vector2.Dot(dir, hs), Vector2.Dot(dir, hf)).normalized;
        }

        /// <summary>
        /// Sets the shared frame for the harbour at bearing j. Every later H call depends on it, so
        /// it has to run before PlaceHarbour and PavedPath for the same j.
        /// </summary>
        private static void Frame(float j)
        {
            hf = Polar(j, 1);                           // out from the shore
            // A quarter turn of hf, (x, y) to (-y, x); for example, hf = (1, 0) gives hs = (0, 1).
            hs = new Vector2(-hf.y, hf.x);              // along it
            // House reads the floor height at hc, so the house is centred on this point.
            hc = Polar(j + 180f, 2.5f);                 // just behind the landing
        }

        private static Vector2 GateSpot
        {
            get
            {
                // The gate stands 11.5 m along the negative shore axis and 13.4 m out;
                // PlaceHarbour turns it towards H(-3, 3) by the house front.
                return H(-11.5f, 13.4f);
            }
        }

        private static Vector2 StatueSpot
        {
            get
            {
                return H(4.2f, 11.5f);
            }
        }

        // Clears plants within `within` of `at` in this islet's own tree before something new goes there.
        private static void ClearPlants(Vector2 at, float within)
        {
            // Plants are found by substring on the lower-cased child name, so any name containing
            // one of these words counts.
            string[] plants = new string[] { "tree", "beech", "birch", "oak", "pine", "fir", "bush", "shrub", "pickable", "flower" };
            int n = 0;
            // The loop runs backwards because DestroyImmediate takes the child out of parent at
            // once, which would shift every later index in a forward loop.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                Transform c = parent.GetChild(i);
                // Distance is measured in the ground plane only (x and z), and squared lengths are
                // compared to avoid a square root.
                Vector2 d = new Vector2(c.localPosition.x - at.x, c.localPosition.z - at.y);
                if (d.sqrMagnitude > within * within)
                {
                    continue;
                }
                string nm = c.name.ToLowerInvariant();
                foreach (string p in plants)
                {
                    if (nm.Contains(p))
                    {
                        // The first word that matches destroys the object and breaks out, so
                        // nothing is counted twice.
                        UnityEngine.Object.DestroyImmediate(c.gameObject);
                        n++;
                        break;
                    }
                }
            }
            if (n > 0)
            {
                Plugin.Debug("Harbour: " + n + " plants cleared from " + at.ToString("F1"));
            }
        }

        // The harbour at shore bearing j: jetty, house, trader, fire and the dressing around them.
        private static void PlaceHarbour(float j)
        {
            // Turns the bearing into a yaw; HarbourJetty and BeaconTower use the same 90 - bearing
            // form. For example, j = 0 gives face = 90.
            float face = 90f - j;
            // Must come first: it sets jettyLand, which PavedPath reads later.
            HarbourJetty(j);
            House(face);

            Vector2 b = H(0.6f, 4.1f);
            PlaceNetworked("IoV_SeaTrader", new Vector3(b.x, Height(b.x, b.y), b.y), face);

            // The table is kept so OnTop can stack fish on it; OnTop returns early if no table was
            // made.
            GameObject table = OnGround(
                new string[] { "piece_table", "piece_table_oak" },
                H(-1.3f, 4.3f), face + 90f, 0f, 0.05f);
            // The two fish sit -0.3 m and +0.25 m along the table's own x axis, at different
            // turns.
            OnTop(table, new string[] { "Fish1" }, -0.3f, face + 30f);
            OnTop(table, new string[] { "Fish2", "Fish1" }, 0.25f, face - 60f);
            Prop(new string[] { "barrell_static", "barrell" }, H(-2.7f, 4.1f), 30f, 0.05f);
            Prop(new string[] { "CargoCrate", "dvergrprops_crate" }, H(2.5f, 4.4f), face + 10f, 0.05f);
            string[] lanterns = new string[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" };
            Prop(lanterns, H(-2.8f, 3.3f), 0f, 0.05f);
            Prop(lanterns, H(2.8f, 3.3f), 0f, 0.05f);

            // The fire pit and the cooking station share one spot, with the station given a
            // smaller lift.
            Vector2 fire = H(-5.8f, 5f);
            LitProp(new string[] { "fire_pit", "fire_pit_haldor" }, fire, 0f, 0.05f);
            Prop(new string[] { "piece_cookingstation" }, fire, face + 90f, 0.02f);  // Cook

            // Each bench is turned to face the fire.
            GameObject firstBench = Bench(fire, H(-7.6f, 4.8f));
            GameObject seat = Bench(fire, H(-5.6f, 6.9f));
            // The soul marker and the one BrimSouls object are made only if the first bench
            // exists. BrimSouls hangs under root, not parent.
            if (firstBench != null)
            {
                GameObject soul = new GameObject("IoV_Soul");
                soul.transform.SetParent(firstBench.transform, false);
                SoulSpot cook = soul.AddComponent<SoulSpot>();
                cook.kind = 0;
                cook.who = 2;
                cook.talks = true;
                GameObject brimSouls = new GameObject("IoV_BrimSouls");
                brimSouls.transform.SetParent(root.transform, false);
                brimSouls.AddComponent<BrimSouls>();
            }
            FishersCorner(H(5.8f, 4.6f));

            // The seal looks at the fire.
            Seal(H(-4.6f, 1.2f), fire);
            Vector2 gate = GateSpot;
            // gs points from the gate towards the front of the house. Atan2(x, y) measures the yaw
            // from +z towards +x, which matches the y rotation of Quaternion.Euler, and the gate
            // is sunk 0.05 m into the ground.
            Vector2 gs = H(-3f, 3f) - gate;
            Gate(new Vector3(gate.x, Height(gate.x, gate.y) - 0.05f, gate.y),
                Mathf.Atan2(gs.x, gs.y) * 57.29578f, false);
            // The wreck lies 38 degrees past the harbour bearing, 3.5 m inside the shore radius.
            float sunk = j + 38f;
            OnGround(new string[] { "shipwreck_karve_bottomboards" },
                Polar(sunk, ShoreAt(sunk) - 3.5f), sunk + 100f, 0f, 0.15f);
            // The statue's yaw points along -hs, one way down the shore.
            CaptainStatue(StatueSpot, Mathf.Atan2(-hs.x, -hs.y) * 57.29578f);
            BeaconTower(cliffDeg - 20f);
            // Two ruined walls and one toppled block behind the house.
            At("stone_wall_2x1_ruin", Ground3(H(-4.4f, -3.4f), -0.1f), new Vector3(0, face + 8f, 0), false);
            At("stone_wall_1x1_ruin", Ground3(H(4.6f, -3), -0.1f), new Vector3(0, face - 12f, 0), false);
            // Tilted 12 degrees about x and 80 degrees about z, this block lies on its side
            // instead of standing.
            At("stone_wall_1x1", Ground3(H(6f, -1), -0.15f), new Vector3(12, face + 40f, 80), false);

            // Two gull spawners 150 degrees apart, 3.5 m from the islet centre.
            for (int i = 0; i < 2; i++)
            {
                PlaceNetworked(new string[] { "IoV_Spawner_Gull" },
                    Polar(cliffDeg + 90f + i * 150f, 3.5f), 0f, 0.3f);
            }

            // Each of these three plants goes through Optional with 0.8, which decides whether it
            // is placed.
            Optional(0.8f, delegate()
            {
                OnGround(tier.Bushes, Polar(cliffDeg + 100, PlateauAt(cliffDeg + 100) + 1.5f), 120f, 0f, 0.15f,
                    false);
            });
            Optional(0.8f, delegate()
            {
                OnGround(tier.Bushes, Polar(cliffDeg + 135, PlateauAt(cliffDeg + 135) + 1f), 300f, 0f, 0.15f,
                    false);
            });
            Optional(0.8f, delegate()
            {
                OnGround(tier.Trees, Polar(cliffDeg - 55, PlateauAt(cliffDeg - 55) + 1f), 45f, 0f, 0.05f,
                                        false);
            });

            float[] dressing = new float[] { 85f, 150f, 175f, 260f, 290f, 315f };
            for (int i = 0; i < dressing.Length; i++)
            {
                float dg = cliffDeg + dressing[i];
                // The radius alternates by i % 2: even entries sit 1 m past the plateau edge, odd
                // ones 1.8 m.
                OnGround(tier.Bushes, Polar(dg, PlateauAt(dg) + 1f + (i % 2) * 0.8f), dg * 3f,
                    0f, 0.15f, false);
            }
            OnGround(tier.SmallTrees, Polar(cliffDeg + 200, PlateauAt(cliffDeg + 200) + 0.8f),
                30f, 0f, 0.05f, false);
            OnGround(tier.SmallTrees, Polar(cliffDeg + 275, PlateauAt(cliffDeg + 275) + 0.6f), 160f,
                0f, 0.05f, false);

            // Five dandelions around the house; their yaws step by 70 degrees: 0, 70, 140, 210,
            // 280.
            Vector2[] dandelions = new Vector2[] { H(-6.8f, -0.8f), H(6.8f, 1.2f), H(-3.4f, 7.6f),
                H(3.8f, 8f), H(-8f, 2) };
            for (int i = 0; i < dandelions.Length; i++)
            {
                PlaceNetworked("Pickable_Dandelion", Ground3(dandelions[i], 0f), i * 70f);
            }
            Peace();
        }

        // The paved stretches in pairs: from the house front to the jetty's foot, and along the front.
        private static Vector2[] PavedPath(float j)
        {
            // Pave reads this array in pairs: points 0 and 1 run from the house front to one metre
            // past jettyLand, and points 2 and 3 run across the front. jettyLand must already be
            // set by HarbourJetty.
            return new Vector2[] { H(0.4f, 3.2f), Polar(j, jettyLand + 1f), H(-3f, 3.6f), H(3f, 3.6f) };
        }

        // Paints the stretches into the ground material's cleared mask.
        private static void Pave(Material ground, Vector2[] stretches, float halfWidth)
        {
            // Without a material or its _ClearedMaskTex property, nothing is painted.
            if (ground == null || !ground.HasProperty("_ClearedMaskTex"))
            {
                return;
            }
            // The 256 x 256 mask covers a square 2 x maxRadius wide centred on the islet origin.
            // Pixels are sampled at their centres, so x = 0 maps to -0.498 of that width.
            Texture2D mask = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            mask.name = "IoV_HarbourPaintMask";
            mask.wrapMode = TextureWrapMode.Clamp;
            Color[] px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    Vector2 w = new Vector2((x + 0.5f) / 256f - 0.5f, (y + 0.5f) / 256f - 0.5f)
                        * (2f * maxRadius);
                    float d = float.MaxValue;
                    // Points are taken in pairs, so an odd last point is ignored. With fewer than
                    // two points d stays at MaxValue, and the whole mask is 0.
                    for (int i = 0; i + 1 < stretches.Length; i += 2)
                    {
                        d = Mathf.Min(d, Segment(w, stretches[i], stretches[i + 1]));
                    }
                    // A little noise in the half width so the edges are not ruler straight.
                    float hw = halfWidth + 0.25f * Mathf.PerlinNoise(w.x * 0.7f + 3f, w.y * 0.7f + 9f);
                    // v ramps from 0 at the noisy edge to 1 at 0.35 m inside it: d = hw gives 0,
                    // and d = hw - 0.35 or less gives 1. Only the blue channel carries it.
                    float v = Mathf.Clamp01((hw - d) / 0.35f);
                    px[y * 256 + x] = new Color(0f, 0f, v, 1f);
                }
            }
            mask.SetPixels(px);
            // Builds no mipmaps and, with the second argument true, drops the CPU copy of the
            // pixels once they are uploaded.
            mask.Apply(false, true);
            ground.SetTexture("_ClearedMaskTex", mask);
        }

        private static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // t is where p projects onto a to b, clamped to the segment. The Max guard makes a
            // zero-length segment measure to a. For example, a = (0, 0), b = (2, 0) and p = (3, 1)
            // give t = 1 and a distance of √2.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(0.0001f, ab.sqrMagnitude));
            return (p - (a + ab * t)).magnitude;
        }

        // A tame seal on a rug, looking at `lookAt`, with a fish in front of it.
        private static void Seal(Vector2 at, Vector2 lookAt)
        {
            GameObject prefab = Find(new string[] { "Seal" });
            if (prefab == null)
            {
                return;
            }
            GameObject seal = UnityEngine.Object.Instantiate<GameObject>(prefab, parent, false);
            seal.name = "IoV_HarbourSeal";
            Strip(seal);
            // Root motion is turned off so the animations can't carry the seal away from its rug.
            foreach (Animator anim in seal.GetComponentsInChildren<Animator>(true))
            {
                anim.applyRootMotion = false;
            }
            Vector2 toward = lookAt - at;
            seal.transform.localPosition = new Vector3(at.x, GroundMin(at.x, at.y, 0.6f) - 0.05f, at.y);
            float yaw = Mathf.Atan2(toward.x, toward.y) * 57.29578f;
            seal.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            Prop(new string[] { "rug_straw", "rug_deer" }, at, yaw, 0f);
            // The fish lies 1.5 m ahead of the seal. If lookAt equals at, the direction is zero
            // and the fish lands on the seal's spot.
            Vector2 food = at + toward.normalized * 1.5f;
            GameObject fish = Copy(new string[] { "Fish1" }, new Vector3(0f, yaw + 70f, 90f), 0f, true);
            if (fish != null)
            {
                fish.transform.localPosition = new Vector3(food.x, Height(food.x, food.y) + 0.08f, food.y);
            }
            seal.AddComponent<HarbourSeal>();
            built++;
        }

        // The ForceField prefab, stripped of its network parts and scaled to a 30 m dome over the plateau.
        private static void Dome()
        {
            // A missing prefab counts towards missing instead of built.
            GameObject prefab = PrefabManager.Instance.GetPrefab("ForceField");
            if (prefab == null)
            {
                missing++;
                return;
            }
            GameObject dome = UnityEngine.Object.Instantiate<GameObject>(prefab, root.transform, false);
            dome.name = "IoV_HarbourDome";
            // Removing every network sync and view leaves the dome a purely local object.
            foreach (ZSyncTransform sync in dome.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(sync);
            }
            foreach (ZNetView view in dome.GetComponentsInChildren<ZNetView>(true))
            {
                UnityEngine.Object.DestroyImmediate(view);
            }
            dome.transform.localPosition = Vector3.zero;
            dome.transform.localRotation = Quaternion.identity;
            // parent is switched to root.transform just for the LocalBounds call and then
            // restored, since the dome hangs under root, not parent.
            Transform kept = parent;
            parent = root.transform;
            Bounds bounds = LocalBounds(dome);
            parent = kept;
            // The dome is flattened to 0.75 in height, then scaled so its wider side spans 30 m;
            // for example, 10 m across gives a factor of 3. Bounds of 0.01 m or less leave the
            // scale alone.
            float across = Mathf.Max(bounds.size.x, bounds.size.z);
            if (across > 0.01f)
            {
                dome.transform.localScale = Vector3.Scale(dome.transform.localScale, new Vector3(1f, 0.75f, 1f)) * (30f / across);
            }
            dome.transform.localPosition = new Vector3(0f, PlateauHeight - 1.5f, 0f);
            // Lists every component type left on the dome, for the debug line.
            StringBuilder parts = new StringBuilder();
            foreach (Component c in dome.GetComponentsInChildren<Component>(true))
            {
                if (c != null && !(c is Transform))
                {
                    parts.Append(' ').Append(c.GetType().Name);
                }
            }
            Plugin.Debug("Harbour dome from ForceField, " + across.ToString("F1") + " m across before scaling:" + parts);
            built++;
        }

        // Sets one of `candidates` on top of `under`, `along` metres along its local x.
        private static void OnTop(GameObject under, string[] candidates, float along, float rotY)
        {
            if (under == null)
            {
                return;
            }
            Bounds below = SolidBounds(under);
            GameObject item = Copy(candidates, new Vector3(0f, rotY, 0f), 0f, true);
            if (item == null)
            {
                return;
            }
            // The spot is the support's bounds centre shifted along its rotated local x. The
            // item's base goes 0.01 m below the support's top, so the two touch.
            Vector3 spot = below.center + under.transform.localRotation * new Vector3(along, 0f, 0f);
            Move(item, LocalBounds(item), new Vector3(spot.x, below.max.y - 0.01f, spot.z), false);
        }

        private static Vector3 Ground3(Vector2 at, float lift)
        {
            return new Vector3(at.x, Height(at.x, at.y) + lift, at.y);
        }

        /// <summary>
        /// Copies one named piece and moves it by its solid bounds to height y, with alignTop
        /// passed on to Move. Returns null if the copy failed.
        /// </summary>
        private static GameObject Static(string name, Vector2 at, float y, float yaw, bool alignTop)
        {
            GameObject o = Copy(new string[] { name }, new Vector3(0, yaw, 0), 0f, true);
            if (o != null)
            {
                Move(o, SolidBounds(o), new Vector3(at.x, y, at.y), alignTop);
            }
            return o;
        }

        // A small house on a 4 m x 6 m stone floor: plank walls at the back and sides, posts and
        // beams across the open front, a thatched roof with its cap and gabled ends, and a dragon
        // carving over the door.
        private static void House(float face)
        {
            // The floor sits 0.12 m above the ground at hc. Six 2 x 2 tiles at lx ±1 and lz -2, 0,
            // 2 cover 4 m by 6 m.
            float floorY = Height(hc.x, hc.y) + 0.12f;
            for (int sxSign = -1; sxSign <= 1; sxSign += 2)
            {
                for (int lz = -2; lz <= 2; lz += 2)
                {
                    Vector2 p = H(sxSign, lz);
                    Static("stone_floor_2x2", p, floorY, face, true);
                }
            }
            float backYaw = face + 180f;
            float leftYaw = face - 90f;
            float rightYaw = face + 90f;
            // The back wall is two pieces at lz -3. The side walls stand at lx ±2, the left yaw on
            // +2 and the right yaw on -2.
            for (int sxSign = -1; sxSign <= 1; sxSign += 2)
            {
                Static("woodwall", H(sxSign, -3), floorY, backYaw, false);
            }
            for (int lz = -2; lz <= 2; lz += 2)
            {
                Static("woodwall", H(2f, lz), floorY, leftYaw, false);
                Static("woodwall", H(-2f, lz), floorY, rightYaw, false);
            }
            // Two posts at lx ±1.9 and two beams 2 m up mark the open front at lz 2.9.
            for (int sp = -1; sp <= 1; sp += 2)
            {
                Static("wood_pole2", H(sp * 1.9f, 2.9f), floorY, face, false);
            }
            for (int s = -1; s <= 1; s += 2)
            {
                Static("wood_beam", H(s, 2.9f), floorY + 2f, face, true);
            }
            float roofY = floorY + 2f;
            // Each roof half takes the yaw of the side it slopes down to: the piece at lx +1 uses
            // leftYaw, the same yaw as the wall at lx +2.
            float rotL = RoofYaw(Thatch, leftYaw);
            float rotR = RoofYaw(Thatch, rightYaw);
            for (int lz = -2; lz <= 2; lz += 2)
            {
                Static(Thatch, H(1f, lz), roofY - 0.05f, rotL, false);
                Static(Thatch, H(-1f, lz), roofY - 0.05f, rotR, false);
                // A cap sits at the ridge, lx 0, 2.35 m above the eaves, one for each roof row.
                Static(ThatchCap, H(0f, lz), roofY + 2f + 0.35f, face + 90f, true);
            }
            // The back gable (lz -3) and the front one (lz 3) face opposite ways, so their local x
            // is reversed; xSign makes up for that.
            Gable(-3f, backYaw, roofY, 1);
            Gable(3f, face, roofY, -1);
            Static("wood_dragon1", H(0f, 3.15f), roofY + 0.6f, face, false);
            Prop(new string[] { "rug_seal", "rug_deer" }, H(0f, -0.5f), face, 0f);
            Prop(new string[] { "barrell_static", "barrell" }, H(-1.3f, -2.3f), 10f, 0.05f);
            Prop(new string[] { "barrell_static", "barrell" }, H(-0.4f, -2.4f), 70f, 0.05f);
            Prop(new string[] { "CargoCrate", "dvergrprops_crate" }, H(1.2f, -2.2f), face, 0.05f);
            Prop(new string[] { "piece_bench01", "piece_logbench01" }, H(1.4f, 0.3f), leftYaw, 0.05f);
        }

        // A gabled end at `lz`: two wall-roof pieces, mirrored where needed so that each one's
        // tall edge meets the ridge.
        private static void Gable(float lz, float yaw, float bottom, int xSign)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab("wood_wall_roof_45");
            if (prefab == null)
            {
                return;
            }
            // Read once from the prefab; every copy is then mirrored as needed.
            int tall = TallSide(prefab);
            for (int s = -1; s <= 1; s += 2)
            {
                GameObject end = Copy(new string[] { "wood_wall_roof_45" }, new Vector3(0f, yaw, 0f), 0f, true);
                if (end == null)
                {
                    return;
                }
                // Each copy's tall edge has to point to -s, towards the ridge at lx 0. For
                // example, tall = 1 and xSign = 1: at s = -1 the test gives 1 = 1, so no mirror;
                // at s = 1 it gives 1 ≠ -1, so the piece is flipped by a negative x scale.
                if (tall * xSign != -s)
                {
                    end.transform.localScale = new Vector3(-1f, 1f, 1f);
                }
                Vector2 p = H(s * 1f, lz);
                Move(end, SolidBounds(end), new Vector3(p.x, bottom - 0.12f, p.y), false);
            }
        }

        // Which side in x the piece's tall edge is on, read from where its vertices crowd.
        private static int TallSide(GameObject prefab)
        {
            // Only the first MeshFilter found is read. A missing or unreadable mesh falls back to
            // +1.
            MeshFilter filter = prefab.GetComponentInChildren<MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
            {
                Plugin.Debug("Gable piece " + prefab.name + ": mesh not readable, tall edge taken as +x");
                return 1;
            }
            Vector3[] vertices = filter.sharedMesh.vertices;
            Vector3 sum = Vector3.zero;
            Vector3 min = Vector3.one * float.MaxValue;
            Vector3 max = Vector3.one * float.MinValue;
            foreach (Vector3 v in vertices)
            {
                // Vertices are brought into the prefab root's space, so child offsets and
                // rotations count.
                Vector3 p = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(v));
                sum += p;
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
            Vector3 mean = sum / Mathf.Max(1, vertices.Length);
            // The vertex mean is compared with the bounding box centre in x; for example, min -2,
            // max 2 and mean 0.3 give off = 0.3 and a result of +1. An off of exactly 0 also gives
            // +1. Max(1, ...) keeps an empty mesh from dividing by zero.
            float off = mean.x - (min.x + max.x) * 0.5f;
            Plugin.Debug("Gable piece " + prefab.name + ": size " + (max - min).ToString("F2") + ", vertex mean off centre by " + off.ToString("F2") + " in x");
            return off < 0f ? -1 : 1;
        }

        // The yaw that makes a roof piece slope down towards `face`, read from its first tilted collider.
        private static float RoofYaw(string name, float face)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            // Used when the prefab is missing or has no tilted, non-trigger collider.
            Vector3 downhill = new Vector3(0, 0, -1);
            if (prefab != null)
            {
                foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger)
                    {
                        continue;
                    }
                    // The collider's up axis in prefab space: its horizontal part points downhill
                    // on a sloped surface. The 0.1 threshold skips level colliders.
                    Vector3 u = prefab.transform.InverseTransformDirection(c.transform.up);
                    Vector2 down = new Vector2(u.x, u.z);
                    if (down.magnitude > 0.1f)
                    {
                        downhill = new Vector3(u.x, 0, u.z).normalized;
                        break;
                    }
                }
            }
            float lean = Mathf.Atan2(downhill.x, downhill.z) * Mathf.Rad2Deg;
            Plugin.Debug("Roof " + name + " slopes down towards " + downhill.ToString("F2"));
            // lean is the yaw of downhill, so subtracting it turns the piece until downhill points
            // at face; for example, downhill (1, 0, 0) gives lean 90, and face 0 gives -90.
            return face - lean;
        }

        // A bench at `at`, turned towards the fire.
        private static GameObject Bench(Vector2 fire, Vector2 at)
        {
            Vector2 toFire = fire - at;
            float yaw = Mathf.Atan2(toFire.x, toFire.y) * 57.29578f;
            return OnGround(new string[] { "piece_logbench01", "piece_bench01" }, at, yaw, 0f, 0.05f, true);
        }

        // Two drying racks of fish, with a barrel and crates beside them.
        private static void FishersCorner(Vector2 at)
        {
            // The racks run across hf, at -0.8 m and +0.8 m along it from at.
            float yaw = Mathf.Atan2(hf.x, hf.y) * 57.29578f;
            for (int r = 0; r < 2; r++)
            {
                Vector2 mid = at + hf * (r * 1.6f - 0.8f);
                Vector2 left = mid - hs * 1f;
                Vector2 right = mid + hs * 1f;
                // Both poles stand at PlateauHeight, not at the local ground height. The beam and
                // the fish take their height from Top on the left pole.
                float top = Top(At("wood_pole2", new Vector3(left.x, PlateauHeight, left.y), Vector3.zero, false), PlateauHeight + 1.9f);
                At("wood_pole2", new Vector3(right.x, PlateauHeight, right.y), Vector3.zero, false);
                At("wood_beam", new Vector3(mid.x, top - 0.25f, mid.y), new Vector3(0f, yaw, 0f), false);
                for (int k = -1; k <= 1; k++)
                {
                    // Three fish hang 0.6 m apart along hs, 0.75 m below the pole top and turned
                    // 90 degrees about x. The middle one prefers Fish2.
                    GameObject fish = Copy(new string[] { k == 0 ? "Fish2" : "Fish1", "Fish1" }, new Vector3(90f, yaw + k * 20f, 0f), 0f, true);
                    Vector2 hang = mid + hs * (k * 0.6f);
                    if (fish != null)
                    {
                        fish.transform.localPosition = new Vector3(hang.x, top - 0.75f, hang.y);
                    }
                }
            }
            Prop(new string[] { "barrell_static", "barrell" }, at + hs * 2f + hf * 1.2f, 20f, 0.05f);
            Prop(new string[] { "CargoCrate", "dvergrprops_crate" }, at + hs * 2.2f - hf * 0.6f, yaw, 0.05f);
            Prop(new string[] { "CargoCrate", "dvergrprops_crate" }, at - hs * 2f, yaw + 25f, 0.05f);
        }

        // A statue on a stone plinth, grouped so the pair sits on the ground together.
        private static void CaptainStatue(Vector2 at, float yaw)
        {
            // The plinth is set 0.25 m above GroundMin. If it fails, the statue stands at that
            // same height.
            float ground = GroundMin(at.x, at.y, 1.2f);
            GameObject plinth = Static("stone_floor_2x2", at, ground + 0.25f, yaw, true);
            float standOn = plinth != null ? SolidBounds(plinth).max.y : ground + 0.25f;
            GameObject statue = Copy(new string[] { "StatueThor", "StatueFreya", "StatueThor_broken_bottom" }, new Vector3(0f, yaw, 0f), 0f, true);
            if (statue != null)
            {
                Bounds bounds = LocalBounds(statue);
                float wide = Mathf.Max(bounds.size.x, bounds.size.z);
                // A statue whose wider side is over 1.8 m is scaled down to 1.8 m, and its bounds
                // are read again after scaling.
                if (wide > 1.8f)
                {
                    statue.transform.localScale = Vector3.one * (1.8f / wide);
                    bounds = LocalBounds(statue);
                }
                Move(statue, bounds, new Vector3(at.x, standOn - 0.02f, at.y), false);
                statue.AddComponent<NjordStatue>();
                // A fixed 1.2 x 2 x 1.2 box is added only when the statue has no collider. Its
                // centre is converted from parent space into the statue's own space.
                if (statue.GetComponentInChildren<Collider>() == null)
                {
                    BoxCollider box = statue.AddComponent<BoxCollider>();
                    Bounds now = LocalBounds(statue);
                    box.center = statue.transform.InverseTransformPoint(parent.TransformPoint(now.center));
                    box.size = new Vector3(1.2f, 2f, 1.2f);
                }
            }
            // The group's pivot is on the ground under at. SetParent with true keeps each part's
            // world position, so the reparenting moves nothing before SitOnGround acts on the
            // group.
            GameObject group = new GameObject("IoV_CaptainStatue");
            group.transform.SetParent(parent, false);
            group.transform.localPosition = new Vector3(at.x, Height(at.x, at.y), at.y);
            foreach (GameObject part in new GameObject[] { plinth, statue })
            {
                if (part != null)
                {
                    part.transform.SetParent(group.transform, true);
                }
            }
            group.AddComponent<SitOnGround>();
            OldPlinths(at);
        }

        private static void OldPlinths(Vector2 now)
        {
            // One marker, at cliffDeg + 30 degrees, 1.5 m inside the plateau radius.
            Vector2 old = Polar(cliffDeg + 30f, PlateauAt(cliffDeg + 30f) - 1.5f);
            Vector2[] spots = new Vector2[] { old };
            foreach (Vector2 spot in spots)
            {
                GameObject marker = new GameObject("IoV_OldPlinth");
                marker.transform.SetParent(parent, false);
                marker.transform.localPosition = new Vector3(spot.x, Height(spot.x, spot.y), spot.y);
                marker.AddComponent<OldPlinth>();
            }
        }

        // A floor tile, two stone pillars and a lit brazier on top, just inside the plateau's edge.
        private static void BeaconTower(float deg)
        {
            // Built 2.5 m past the plateau radius, starting 0.3 m below GroundMin. Each piece is
            // placed at the Top of the one below it: floor, pillar, pillar, brazier.
            Vector2 at = Polar(deg, PlateauAt(deg) + 2.5f);
            Vector3 rot = new Vector3(0f, 90f - deg, 0f);
            float foot = GroundMin(at.x, at.y, 1f) - 0.3f;
            float y = Top(At("stone_floor_2x2", new Vector3(at.x, foot, at.y), rot, false), foot + 1f);
            y = Top(At("stone_pillar", new Vector3(at.x, y, at.y), rot, false), y + 2f);
            y = Top(At("stone_pillar", new Vector3(at.x, y, at.y), rot, false), y + 2f);
            GameObject fire = LitAt(new string[] { "piece_brazierfloor01", "bonfire" }, new Vector3(at.x, y, at.y), 0f);
            if (fire != null)
            {
                Glow(fire.transform, 1.2f);
            }
        }

        // The jetty at bearing `deg`: a deck out over the water on poles, a lantern at its
        // foot and a karve moored alongside.
        private static void HarbourJetty(float deg)
        {
            float baseline = ShoreAt(deg);
            Vector2 dir = Polar(deg, 1f);
            Vector2 lat = new Vector2(-dir.y, dir.x);
            float heading = 90f - deg;
            // Where the deck lands: the first point inside the shore where the ground is high
            // enough, or two metres in if there is none.
            jettyLand = baseline - 2f;
            for (float a = baseline; a > baseline - 8f; a -= 0.25f)
            {
                Vector2 p = dir * a;
                if (Height(p.x, p.y) >= 0.85f)
                {
                    jettyLand = a;
                    break;
                }
            }
            float seaRun = baseline + 8f;
            // The deck, one floor piece every two metres out over the water.
            int spans = Mathf.CeilToInt((seaRun - jettyLand) / 2f);
            for (int i = 0; i < spans; i++)
            {
                Vector2 p = dir * (jettyLand + 1f + i * 2f);
                At(tier.JettyFloor, new Vector3(p.x, 1f, p.y), new Vector3(0f, heading, 0f), true);
            }
            // Poles on both sides, stacked down to the bottom.
            for (float a = jettyLand + 1.9f; a <= seaRun + 0.05f; a += 1.95f)
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    Vector2 p = dir * a + lat * (0.9f * s);
                    float ground = GroundMin(p.x, p.y, 0.2f);
                    // No poles where the ground is within 0.4 m of the deck.
                    if (1f - ground < 0.4f)
                    {
                        continue;
                    }
                    // count is at least 1 and stacks pieces 2 m apart with the top at y = 1. For
                    // example, ground -3 gives ceil(2.15) = 3 pieces at -3, -1 and 1. Any piece
                    // more than 0.25 m below the ground is skipped.
                    int count = Mathf.Max(1, Mathf.CeilToInt((1f - (ground - 0.3f)) / 2f));
                    for (int k = 0; k < count; k++)
                    {
                        float y = 1f - 2f * (count - 1 - k);
                        if (y < ground - 0.25f)
                        {
                            continue;
                        }
                        At(tier.JettyPole, new Vector3(p.x, y, p.y), new Vector3(0f, heading, 0f), true);
                    }
                }
            }
            // The lantern stands 0.8 m inland of where the deck lands and 1.5 m to the side.
            Prop(new string[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" },
                dir * (jettyLand - 0.8f) + lat * 1.5f, 0f, 0.05f);
            // The karve lies 4.5 m past the shore and 3 m to the side of the deck, with the same
            // heading.
            MooredKarve(dir * (baseline + 4.5f) + lat * 3f, heading);
        }
    }
}
