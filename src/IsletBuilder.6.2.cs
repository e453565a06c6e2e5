using System;
using System.Text;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // The harbour settlement: jetty and moored karve, the hall, the trader, a feast table with
        // a cookfire and benches, the fishers' corner, a seal, the gate, a wreck, a toppled statue,
        // a beacon tower, ruined walls, gulls and plants.
        private static void PlaceHarbour(float j)
        {
            // Faces away from the cliff so the door opens towards the water and the shore.
            float yaw = 90f - j;

            HarbourJetty(j);
            House(yaw);

            Vector2 auð = H(FloorRise, 4.1f);
            PlaceNetworked("IoV_SeaTrader", new Vector3(auð.x, Height(auð.x, auð.y), auð.y), yaw);

            // A table with fish laid on it, a barrel and a crate beside it.
            GameObject smoke = OnGround(new[] { "piece_table", "piece_table_oak" }, H(-1.3f, 4.3f),
                yaw + 90f, 0f, 0.05f);
            OnTop(smoke, new[] { "Fish1" }, -0.3f, yaw + CragAx);
            OnTop(smoke, new[] { "Fish2", "Fish1" }, 0.25f, yaw - 60f);
            Prop(new[] { "barrell_static", "barrell" }, H(-2.7f, 4.1f), CragAx, 0.05f);
            Prop(new[] { "CargoCrate", "dvergrprops_crate" }, H(2.5f, 4.4f), yaw + 10f, 0.05f);

            // Lanterns flanking the table, a lit fire and cookpot beside it.
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, H(-2.8f, 3.3f), 0f, 0.05f);
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, H(2.8f, 3.3f), 0f, 0.05f);
            Vector2 cook = H(-5.8f, 5f);
            LitProp(new[] { "fire_pit", "fire_pit_haldor" }, cook, 0f, 0.05f);
            Prop(new[] { "piece_cookingstation" }, cook, yaw + 90f, 0.02f);
            GameObject table = Bench(cook, H(-7.6f, 4.8f));
            Bench(cook, H(-5.6f, 6.9f));

            // The chat spot and its companion object are only made when the first bench exists.
            if (table != null)
            {
                // The chat soul sits on the first bench.
                var soul = new GameObject("IoV_Soul");
                soul.transform.SetParent(table.transform, false);
                var spot = soul.AddComponent<SoulSpot>();
                spot.kind = Role.Soul;
                spot.who = Settlement.Harbour;
                spot.talks = true;
                var brimSouls = new GameObject("IoV_BrimSouls"); brimSouls.transform.SetParent(root.transform, false);
                brimSouls.AddComponent<BrimSouls>();
            }

            FishersCorner(H(5.8f, 4.6f));

            Seal(H(-4.6f, 1.2f), cook);

            // The gate, turned towards the floor.
            Vector2 gate = GateSpot;
            // The gate is turned towards a point on the floor, with yaw measured from +z.
            Vector2 toGate = H(-3f, 3f) - gate;
            Gate(new Vector3(gate.x, Height(gate.x, gate.y) - 0.05f,
                    gate.y), Mathf.Atan2(toGate.x, toGate.y) * Mathf.Rad2Deg, false);

            // The bottom boards of a wrecked karve on the shore beside the jetty.
            float beached = j + 38f;
            OnGround(new[] { "shipwreck_karve_bottomboards" },
                Polar(beached, ShoreAt(beached) - 3.5f), beached + 100f, 0f, 0.15f);

            // The toppled statue up on the cliff, facing out.
            CaptainStatue(Polar(cliffDeg + CragAx, PlateauAt(cliffDeg + CragAx) - 1.5f),
                90f - (cliffDeg + CragAx) + 180f);

            // The beacon tower further along the cliff.
            BeaconTower(cliffDeg - 20f);

            // Ruined wall pieces behind the hall.
            At("stone_wall_2x1_ruin", Ground3(H(-4.4f, -3.4f), -0.1f), new Vector3(0f, yaw + 8f, 0f), false);
            At("stone_wall_1x1_ruin", Ground3(H(4.6f, -3f), -0.1f), new Vector3(0f, yaw - 12f, 0f), false);
            // A toppled wall fragment at the outer corner.
            At("stone_wall_1x1", Ground3(H(6, -1), -0.15f), new Vector3(12, yaw + 40f, 80), false);

            // A few sea birds.
            for (int i = 0; i < 2; i++)
                PlaceNetworked(new[] { "IoV_Spawner_Gull" }, Polar(cliffDeg + 90f + i * RockDepth, 3.5f), 0f, 0.3f);

            Optional(0.8f, () => OnGround(tier.Bushes, Polar(cliffDeg + 100f, PlateauAt(cliffDeg + 100f) + 1.5f), 120f, 0f, 0.15f, false));
            Optional(0.8f, () => OnGround(tier.Bushes, Polar(cliffDeg + 135f, PlateauAt(cliffDeg + 135f) + 1f), 300f, 0f, 0.15f, false));

            Optional(0.8f, () => OnGround(tier.Trees, Polar(cliffDeg - 55f, PlateauAt(cliffDeg - 55f) + 1f), 45f, 0f, 0.05f, false));

            // Shrubs and small trees round the cliff foot.
            float[] around = { 85f, 150f, 175f, 260f, 290f, 315f };
            for (int i = 0; i < around.Length; i++)
            {
                float deg = cliffDeg + around[i];
                // Odd entries sit 0.8 m further out, so the shrubs do not form a single ring.
                OnGround(tier.Bushes, Polar(deg, PlateauAt(deg) + 1f + (i % 2) * 0.8f), deg * 3, 0f, 0.15f, false);
            }
            OnGround(tier.SmallTrees, Polar(cliffDeg + 200f, PlateauAt(cliffDeg + 200f) + 0.8f), CragAx, 0f, 0.05f, false);
            OnGround(tier.SmallTrees, Polar(cliffDeg + 275f, PlateauAt(cliffDeg + 275f) + FloorRise), 160f, 0f, 0.05f, false);

            // Dandelions round the floor.
            var dandelions = new Vector2[] { H(-6.8f, -0.8f), H(6.8f, 1.2f), H(-3.4f, 7.6f), H(3.8f, 8f), H(-8f, 2f) };
            for (int i = 0; i < dandelions.Length; i++)
                PlaceNetworked("Pickable_Dandelion", Ground3(dandelions[i], 0f), i * 70f);

            Peace();
        }

        // The paved path, as pairs of end points: from the floor to the jetty head, and along
        // the floor's edge.
        private static Vector2[] PavedPath(float j)
        {
            return new[]
            {
                H(0.4f, 3.2f), Polar(j, jettyLand + 1f),
                H(-3f, 3.6f), H(3f, 3.6f),
            };
        }

        // Paints the path stretches into the ground material's cleared mask.
        private static void Pave(Material ground, Vector2[] stretches, float halfWidth)
        {
            // Leaves the ground untouched when the material has no cleared-mask slot, so the path
            // is simply not painted.
            if (ground == null || !ground.HasProperty("_ClearedMaskTex")) return;
            var mask = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            mask.name = "IoV_HarbourPaintMask";
            mask.wrapMode = TextureWrapMode.Clamp;
            var px = new Color[256 * 256];
            for (int y = 0; y < 256; y++)
            {
                for (int x = 0; x < 256; x++)
                {
                    // Maps each pixel centre onto the islet's plane, spanning -maxRadius to
                    // +maxRadius on both axes. Pixel 0 lands at (0.5/256 - 0.5) * 2 * maxRadius,
                    // about -0.996 * maxRadius, and pixel 255 at the mirror value. The mask
                    // therefore has to cover the same square the ground material samples.
                    Vector2 p = new Vector2(((x + 0.5f) / 256f - 0.5f) * 2f * maxRadius,
                                            ((y + 0.5f) / 256f - 0.5f) * 2f * maxRadius);
                    float d = float.MaxValue;
                    // Points are read in pairs, each pair being one stretch. A trailing odd point
                    // is ignored. With fewer than two points, d stays at float.MaxValue and the
                    // whole mask comes out uncleared.
                    for (int k = 0; k + 1 < stretches.Length; k += 2)
                        d = Mathf.Min(d, Segment(p, stretches[k], stretches[k + 1]));
                    // A noisy edge along the line.
                    float line = halfWidth + 0.25f * Mathf.PerlinNoise(p.x * 0.7f + 3f, p.y * 0.7f + 9f);
                    // Fades from fully cleared to none over 0.35 m outside the noisy edge. With
                    // halfWidth 1 and noise 0.5, the edge is at 1.125 m: a pixel 0.9 m from the
                    // line gets 0.64, and one at 1.2 m gets 0.
                    float cleared = Mathf.Clamp01((line - d) / 0.35f);
                    // Only the blue channel carries the cleared amount; red and green stay zero.
                    px[y * 256 + x] = new Color(0f, 0f, cleared, 1f);
                }
            }
            mask.SetPixels(px);
            // Builds no mipmaps and drops the CPU copy of the pixels, so the mask cannot be read
            // back or repainted after this.
            mask.Apply(false, true);
            ground.SetTexture("_ClearedMaskTex", mask);
        }

        private static float Segment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            // Projects p onto the line through a and b and clamps it to the segment, so the
            // distance is to the nearest point on the stretch, not the infinite line. The 1e-4
            // floor keeps a zero-length stretch from dividing by zero; it then measures from a.
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-4f, ab.sqrMagnitude));
            return ((p - (a + ab * t))).magnitude;
        }

        // A seal lying on a rug, facing 'lookAt', with a fish in front of her.
        private static void Seal(Vector2 at, Vector2 lookAt)
        {
            var prefab = Find(new[] { "Seal" });
            if (prefab == null) return;
            var seal = UnityEngine.Object.Instantiate(prefab, parent, false);
            seal.name = "IoV_HarbourSeal";
            Strip(seal);
            // Root motion is switched off so the animation cannot walk the seal off her spot.
            foreach (var animator in seal.GetComponentsInChildren<Animator>(true)) animator.applyRootMotion = false;
            Vector2 toFace = lookAt - at, dir = toFace.normalized;
            // Set by the lowest ground near her, so no part of her floats above a slope.
            seal.transform.localPosition = new Vector3(at.x, GroundMin(at.x, at.y, FloorRise) - 0.05f, at.y);
            // Atan2(x, y) gives a yaw measured from +z, the same convention used for the gate and
            // the benches.
            float face = Mathf.Atan2(toFace.x, toFace.y) * Mathf.Rad2Deg;
            seal.transform.localRotation = Quaternion.Euler(0f, face, 0f);

            // A straw rug under the seal, turned with her.
            Prop(new[] { "rug_straw", "rug_deer" }, at, face, 0f);

            // The fish lies 1.5 m ahead of the seal along her facing.
            var fed = new Vector2(at.x + dir.x * 1.5f, at.y + dir.y * 1.5f);
            var fish = Copy(new[] { "Fish1" }, new Vector3(0f, face + 70f, 90f), 0f, true);
            if (fish != null)
                fish.transform.localPosition = new Vector3(fed.x, Height(fed.x, fed.y) + 0.08f, fed.y);
            seal.AddComponent<HarbourSeal>();
            built++;
        }

        // The harbour under a dome made from the ForceField prefab, scaled to the islet.
        private static void Dome()
        {
            var prefab = PrefabManager.Instance.GetPrefab("ForceField");
            if (prefab == null) { missing++; return; }

            var dome = UnityEngine.Object.Instantiate(prefab, root.transform, false);
            dome.name = "IoV_HarbourDome";
            // Network sync parts are removed so the shell stays put in the islet's frame.
            foreach (var sync in dome.GetComponentsInChildren<ZSyncTransform>(true))
                UnityEngine.Object.DestroyImmediate(sync);                 // the shell rides the islet, not the network
            foreach (var view in dome.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(view);
            dome.transform.localPosition = Vector3.zero;
            dome.transform.localRotation = Quaternion.identity;
            // LocalBounds is measured against 'parent', so it is pointed at the root for the dome
            // and restored right after.
            var saved = parent; parent = root.transform;
            Bounds before = LocalBounds(dome); parent = saved;

            float spread = Mathf.Max(before.size.x, before.size.z);
            // Squashes the dome to 0.75 of its height and scales it so its wider footprint spans
            // CragAx. A size under 0.01 is left unscaled so nothing is divided by roughly zero.
            if (spread > 0.01f)
                dome.transform.localScale = Vector3.Scale(dome.transform.localScale, new Vector3(1, 0.75f, 1))
                    * (CragAx / spread);
            dome.transform.localPosition = new Vector3(0f, PlateauHeight - 1.5f, 0f);

            var sb = new StringBuilder();
            foreach (var c in dome.GetComponentsInChildren<Component>(true))
                if (c != null && !(c is Transform)) sb.Append(' ').Append(c.GetType().Name);
            Plugin.Debug("Harbour dome from ForceField, " + spread.ToString("F1") + " m across before scaling:" + sb);
            built++;
        }

        // Places the first found of 'candidates' on top of 'under', 'along' metres along its x axis.
        private static void OnTop(GameObject under, string[] candidates, float along, float rotY)
        {
            if (under == null) return;
            Bounds host = SolidBounds(under);
            var part = Copy(candidates, new Vector3(0f, rotY, 0f), 0f, true);
            if (part == null) return;
            // The along offset is turned with the host, so it runs along the table's own x axis.
            // The part is set 1 cm below the top so no gap shows.
            Vector3 centre = host.center + under.transform.localRotation * new Vector3(along, 0f, 0f);
            Move(part, LocalBounds(part), new Vector3(centre.x, host.max.y - 0.01f, centre.z), false);
        }

        // A ground position in the islet's own frame, 'lift' above the terrain.
        private static Vector3 Ground3(Vector2 at, float lift)
        {
            return new Vector3(at.x, Height(at.x, at.y) + lift, at.y);
        }

        // One building piece at 'at', height 'y', turned by 'yaw'.
        private static GameObject Static(string name, Vector2 at, float y, float yaw, bool alignTop)
        {
            var part = Copy(new[] { name }, new Vector3(0f, yaw, 0f), 0f, true);
            if (part == null) return null;
            Move(part, SolidBounds(part), new Vector3(at.x, y, at.y), alignTop);
            return part;
        }

        private static void House(float face)
        {
            float floor = Height(hc.x, hc.y) + 0.12f;

            // Stone floors, two across and three deep.
            for (int side = -1; side <= 1; side += 2)
                for (int step = -2; step <= 2; step += 2)
                    Static("stone_floor_2x2", H(side, step), floor, face, true);

            // Back, then both side walls.
            int x;
            for (x = -1; x <= 1; x += 2) Static(Planks, H(x, -3), floor, face + 180f, false);
            for (x = -2; x <= 2; x += 2)
            {
                Static(Planks, H(2, x), floor, face - 90f, false);
                Static(Planks, H(-2, x), floor, face + 90f, false);
            }

            // Two poles at the front and the beams above them.
            for (int pole = -1; pole <= 1; pole += 2)
                Static("wood_pole2", H(pole * 1.9f, 2.9f), floor, face, false);
            // The beams sit at floor + 2, which is where the roof eaves start below.
            for (int beam = -1; beam <= 1; beam += 2) Static("wood_beam", H(beam, 2.9f), floor + 2f, face, true);

            // The roof, its ridge and both gables.
            float eaveY = floor + 2f;
            float yawL = RoofYaw(Thatch, face - 90f), yawR = RoofYaw(Thatch, face + 90f);
            for (int step = -2; step <= 2; step += 2)
            {
                Static(Thatch, H(1, step), eaveY - 0.05f, yawL, false);
                Static(Thatch, H(-1, step), eaveY - 0.05f, yawR, false);
                // The ridge caps sit 2.35 above the eaves, at the top of the sloped thatch.
                Static(ThatchCap, H(0, step), eaveY + 2f + 0.35f, face + 90f, true);
            }
            Gable(-3f, face + 180f, eaveY, 1);
            Gable(3f, face, eaveY, -1);

            // Dragon crest over the door.
            Static("wood_dragon1", H(0f, 3.15f), eaveY + FloorRise, face, false);

            // Inside: a rug, barrels, a crate and a bench.
            Prop(new[] { "rug_seal", "rug_deer" }, H(0, -0.5f), face, 0f);
            Prop(new[] { "barrell_static", "barrell" }, H(-1.3f, -2.3f), DuelRadius, 0.05f);
            Prop(new[] { "barrell_static", "barrell" }, H(-0.4f, -2.4f), FleetReach, 0.05f);
            Prop(new[] { "CargoCrate", "dvergrprops_crate" }, H(1.2f, -2.2f), face, 0.05f);
            Prop(new[] { "piece_bench01", "piece_logbench01" }, H(1.4f, 0.3f), face - 90f, 0.05f);
        }

        // One roof end gable at 'lz', made of two pieces, each mirrored where needed so the
        // tall side meets the ridge. 'xSign' gives the side expected to be tall.
        private static void Gable(float lz, float yaw, float bottom, int xSign)
        {
            var prefab = PrefabManager.Instance.GetPrefab("wood_wall_roof_45");
            if (prefab == null) return;
            // Read once from the prefab and shared by both pieces, so both gables rely on the same
            // mesh reading.
            int side = TallSide(prefab);
            for (int step = -1; step <= 1; step += 2)
            {
                var piece = Copy(new[] { "wood_wall_roof_45" }, new Vector3(0f, yaw, 0f), 0f, true);
                if (piece == null) return;
                // Mirrors the piece whenever its tall side would not face the ridge. With side 1
                // and xSign 1, the step -1 piece is left as is (1 == 1), while the step 1 piece is
                // flipped in x.
                if (side * xSign != -step)
                    piece.transform.localScale = new Vector3(-1f, 1f, 1f);   // mirrored in x
                var at = H(step * 1f, lz);
                Move(piece, SolidBounds(piece), new Vector3(at.x, bottom - 0.12f, at.y), false);
            }
        }

        // Which side a roof end piece is tall on, by whether the mean of its vertices lies
        // towards +x or -x of its centre. An unreadable mesh counts as +x.
        private static int TallSide(GameObject prefab)
        {
            var filter = prefab.GetComponentInChildren<MeshFilter>(true);
            if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
            {
                Plugin.Debug("Gable piece " + prefab.name + ": mesh not readable, tall edge taken as +x");
                return 1;
            }
            var verts = filter.sharedMesh.vertices;
            Vector3 sum = Vector3.zero; var min = Vector3.one * float.MaxValue; var max = Vector3.one * float.MinValue;
            foreach (var v in verts)
            {
                // Vertices are brought into the prefab root's frame so a child mesh's own offset
                // or rotation does not skew the side.
                Vector3 local = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(v));
                sum += local; min = Vector3.Min(min, local); max = Vector3.Max(max, local);
            }
            // The Max guards an empty vertex array; the mean is then zero.
            Vector3 mean = sum / Mathf.Max(1, verts.Length);
            float offCentre = mean.x - (min.x + max.x) * 0.5f;
            Plugin.Debug("Gable piece " + prefab.name + ": size " + (max - min).ToString("F2") + ", vertex mean off centre by " + offCentre.ToString("F2") + " in x");
            // An exact zero offset counts as +x, the same as an unreadable mesh.
            return offCentre < 0f ? -1 : 1;
        }

        // The yaw that turns a roof prefab so it slopes down towards 'face', read from the
        // first sloped solid collider.
        private static float RoofYaw(string name, float face)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            Vector3 down = new Vector3(0f, 0f, -1f);
            if (prefab != null)
                foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (c.isTrigger) continue;
                    // The collider's up direction, seen in the prefab's frame; its horizontal part
                    // points down the slope.
                    Vector3 n = prefab.transform.InverseTransformDirection(c.transform.up);
                    if (new Vector2(n.x, n.z).magnitude <= 0.1f) continue;   // flat, no slope to read
                    down = new Vector3(n.x, 0f, n.z).normalized;
                    break;
                }
            // With no sloped collider, the default (0, 0, -1) gives d = 180, so the roof is turned
            // by face - 180.
            float d = Mathf.Atan2(down.x, down.z) * Mathf.Rad2Deg;
            Plugin.Debug("Roof " + name + " slopes down towards " + down.ToString("F2"));
            return face - d;
        }

        // A bench at 'at', facing 'fire'.
        private static GameObject Bench(Vector2 fire, Vector2 at)
        {
            var away = fire - at;
            // Turned towards the fire, so whoever sits on it looks at the cookfire.
            float face = Mathf.Atan2(away.x, away.y) * Mathf.Rad2Deg;
            return OnGround(new[] { "piece_logbench01", "piece_bench01" }, at, face, 0f, 0.05f, true);
        }

        // Two drying racks of poles and a beam with fish hanging from them, a barrel and two crates beside.
        private static void FishersCorner(Vector2 at)
        {
            float face = Mathf.Atan2(hf.x, hf.y) * Mathf.Rad2Deg;
            for (int rack = 0; rack < 2; rack++)
            {
                // The two racks sit 0.8 m either side of 'at' along hf, and each is 2 m long
                // across hs.
                var spot = at + hf * (rack * 1.6f - 0.8f);
                Vector2 endA = spot - hs * 1f, endB = spot + hs * 1f;
                // The beam height comes from the first pole's top, or PlateauHeight + 1.9 when
                // that pole is missing.
                float beam = Top(At("wood_pole2", new Vector3(endA.x, PlateauHeight, endA.y), Vector3.zero, false), PlateauHeight + 1.9f);
                At("wood_pole2", new Vector3(endB.x, PlateauHeight, endB.y), Vector3.zero, false);
                At("wood_beam", new Vector3(spot.x, beam - 0.25f, spot.y), new Vector3(0f, face, 0f), false);
                for (int line = -1; line <= 1; line++)
                {
                    var fish = Copy(new[] { line == 0 ? "Fish2" : "Fish1", "Fish1" },
                                    new Vector3(90f, face + line * 20f, 0f), 0f, true);
                    var laid = spot + hs * (line * 0.6f);
                    if (fish != null) fish.transform.localPosition = new Vector3(laid.x, beam - 0.75f, laid.y);
                }
            }
            Prop(new[] { "barrell_static", "barrell" }, at + hs * 2f + hf * 1.2f, 20f, 0.05f);
            Prop(new[] { "CargoCrate", "dvergrprops_crate" }, at + hs * 2.2f - hf * 0.6f, face, 0.05f);
            Prop(new[] { "CargoCrate", "dvergrprops_crate" }, at - hs * 2f, face + 25f, 0.05f);
        }

        // A broken statue: a stone base slab, the lower part on it, the top lying beside.
        private static void CaptainStatue(Vector2 at, float yaw)
        {
            float ground = GroundMin(at.x, at.y, 1.2f);
            var slab = At("stone_floor_2x2", new Vector3(at.x, ground + 0.35f, at.y),
                          new Vector3(0f, yaw, 0f), true);
            // Falls back to the slab's intended top height when the slab is missing, so the torso
            // still sits at a sensible height.
            float sit = slab != null ? SolidBounds(slab).max.y : ground + 0.35f;
            var torso = Copy(new[] { "StatueThor_broken_bottom", "StatueFreya_broken_left",
                                     "StatueEvil" }, new Vector3(0f, yaw, 0f), 0f, true);
            if (torso != null)
            {
                var lb = LocalBounds(torso);
                float span = Mathf.Max(lb.size.x, lb.size.z);
                // A statue wider than 1.8 m is shrunk to exactly 1.8 m across, and its bounds are
                // re-read before it is placed.
                if (span > 1.8f) { torso.transform.localScale = Vector3.one * (1.8f / span); lb = LocalBounds(torso); }
                Move(torso, lb, new Vector3(at.x, sit - 0.02f, at.y), false);
            }
            // The top lies to the side of the base.
            Vector2 seaward = Polar(90f - yaw, 1f);
            // (seaward.y, -seaward.x) is seaward turned by 90 degrees, so the top lies 2.3 m to
            // the side rather than towards the sea.
            Lying(new[] { "StatueThor_broken_top", "StatueFreya_broken_right" },
                  at + new Vector2(seaward.y, -seaward.x) * 2.3f, yaw + FleetReach, 1.8f);
        }

        // A beacon tower: a stone floor, two pillars and a lit brazier on top with a glow.
        private static void BeaconTower(float deg)
        {
            Vector2 at = Polar(deg, PlateauAt(deg) + LargeScale);
            var pose = new Vector3(0f, 90f - deg, 0f);
            float ground = GroundMin(at.x, at.y, 1f) - 0.3f, y;
            // Each piece stacks on the top of the one below it. Top's second value is the height
            // used when a piece is missing: 1 m for the floor and 2 m for each pillar.
            y = Top(At("stone_floor_2x2", new Vector3(at.x, ground, at.y), pose, false), ground + 1f);
            y = Top(At("stone_pillar", new Vector3(at.x, y, at.y), pose, false), y + 2f);
            y = Top(At("stone_pillar", new Vector3(at.x, y, at.y), pose, false), y + 2f);
            var brazier = LitAt(new[] { "piece_brazierfloor01", "bonfire" },
                                new Vector3(at.x, y, at.y), 0f);
            if (brazier != null) Glow(brazier.transform, 1.2f);
        }

        private static void HarbourJetty(float deg)
        {
            float shore = ShoreAt(deg);
            Vector2 seaward = Polar(deg, 1f), along = new Vector2(-seaward.y, seaward.x);
            float heading = 90f - deg;
            // Where the land along the heading first rises above the water, searching inland from the shore.
            jettyLand = shore - 2f;
            for (float t = shore; t > shore - 8f; t -= 0.25f)
            {
                Vector2 at = seaward * t;
                if (Height(at.x, at.y) >= 0.85f) { jettyLand = t; break; }
            }
            float end = shore + 8f;
            // Two-metre floor pieces run from the land end to 8 m past the shore. With jettyLand =
            // shore - 3, that is 11 m and so 6 pieces.
            int floors = Mathf.CeilToInt((end - jettyLand) / 2f);
            for (int i = 0; i < floors; i++)
            {
                Vector2 deck = seaward * (jettyLand + 1f + i * 2f);
                At(tier.JettyFloor, new Vector3(deck.x, 1f, deck.y),
                   new Vector3(0f, heading, 0f), true);
            }
            for (float t = jettyLand + 1.9f; t <= end + 0.05f; t += 1.95f)
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector2 at = seaward * t + along * (0.9f * side);
                    float ground = GroundMin(at.x, at.y, 0.2f);
                    // Skips poles where the ground is within 0.4 of the deck height of 1, since
                    // the deck rests on land there.
                    if (1f - ground < 0.4f) continue;
                    // The number of 2 m poles stacked to reach down to the ground. With ground at
                    // -2, (1 - (-2.3)) / 2 = 1.65 rounds up to 2 poles, topped at -1 and 1.
                    int stack = Mathf.Max(1, Mathf.CeilToInt((1f - (ground - 0.3f)) / 2f));
                    for (int k = 0; k < stack; k++)
                    {
                        float y = 1f - 2f * (stack - 1 - k);
                        // A pole whose top would sit more than 0.25 below the ground is left out.
                        if (y < ground - 0.25f) continue;
                        At(tier.JettyPole, new Vector3(at.x, y, at.y),
                           new Vector3(0f, heading, 0f), true);
                    }
                }
            // A lantern at the jetty's land end.
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" },
                 seaward * (jettyLand - 0.8f) + along * 1.5f, 0f, 0.05f);
            MooredKarve(seaward * (shore + SpiritsHeight) + along * 3f, heading);
        }

        // A karve moored beside the jetty, sails hidden, particles and sounds switched off.
        private static void MooredKarve(Vector2 at, float yaw)
        {
            var prefab = Find(new[] { "Karve" });
            if (prefab == null) return;
            var ship = UnityEngine.Object.Instantiate(prefab, parent, false);
            ship.name = prefab.name;
            ship.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            ship.transform.localPosition = Vector3.zero;
            var controller = ship.GetComponent<Ship>();
            if (controller != null && controller.m_sailObject != null) controller.m_sailObject.SetActive(false);
            // Furled before it is measured.
            foreach (Transform child in ship.GetComponentsInChildren<Transform>(true))
                if (child != ship.transform && child.name.ToLowerInvariant().Contains("sail"))
                {
                    Plugin.Debug("Karve part furled: " + child.name);
                    child.gameObject.SetActive(false);
                }
            foreach (var emitter in ship.GetComponentsInChildren<ParticleSystem>(true))
                if (emitter.GetComponent<MeshFilter>() == null) emitter.gameObject.SetActive(false);
            foreach (var audio in ship.GetComponentsInChildren<AudioSource>(true)) audio.enabled = false;
            Strip(ship);
            built++;
            var prefabBounds = LocalBounds(ship);
            var hull = SolidBounds(ship);
            Plugin.Debug("Karve mesh bounds " + prefabBounds.size.ToString("F1") + " min y "
                + prefabBounds.min.y.ToString("F2") + ", solid bounds min y " + hull.min.y.ToString("F2"));
            // Placed by its full mesh bounds, bottom at -1.4, so the hull sits down in the water.
            Move(ship, prefabBounds, new Vector3(at.x, -1.4f, at.y), false);
        }

        // A single lit prop standing on the ground, sunk by 'sink' of its height.
        private static GameObject LitProp(string[] candidates, Vector2 at, float rotY, float sink)
        {
            var ship = Lit(candidates, rotY);
            if (ship == null) return null;
            var lb = LocalBounds(ship);
            // Sits on the lowest ground within 0.4 of its width and sinks by a share of its
            // height. A 1 m tall fire pit with sink 0.05 goes 5 cm down.
            float y = GroundMin(at.x, at.y, 0.4f * Mathf.Max(lb.size.x, lb.size.z)) - sink * lb.size.y;
            Move(ship, lb, new Vector3(at.x, y, at.y), false);
            return ship;
        }

        // The same, placed at a given position.
        private static GameObject LitAt(string[] candidates, Vector3 pos, float rotY)
        {
            var piece = Lit(candidates, rotY);
            if (piece == null) return null;
            Move(piece, LocalBounds(piece), pos, false);
            return piece;
        }

        // A copy of the first found of 'candidates' with its fireplace flames switched on.
        private static GameObject Lit(string[] candidates, float rotY)
        {
            var prefab = Find(candidates);
            if (prefab == null) return null;
            var ship = UnityEngine.Object.Instantiate(prefab, parent, false);
            ship.name = prefab.name;
            ship.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
            ship.transform.localPosition = Vector3.zero;
            // Both flame objects are switched on, so the fire shows lit at either quality setting.
            foreach (var fire in ship.GetComponentsInChildren<Fireplace>(true))
                foreach (var flame in new[] { fire.m_enabledObject, fire.m_enabledObjectHigh })
                    if (flame != null) flame.SetActive(true);
            Strip(ship);
            built++;
            return ship;
        }

        // A warm point light 'height' above the given transform.
        private static void Glow(Transform on, float height)
        {
            var glow = new GameObject("IoV_HarbourGlow");
            glow.transform.SetParent(on, false);
            glow.transform.localPosition = new Vector3(0f, height, 0f);

            var light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = CragAx;
            light.intensity = LargeScale;
            light.color = new Color(1f, 0.65f, 0.35f);
        }
    }
}
