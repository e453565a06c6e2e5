/*
 * Dresses the inside and front of a hall built by IsletBuilder. The pieces are a sized floor slab
 * with a stair and a seat on a dais, treasure heaps with lights, a kitchen and a working fermenter
 * with barrels, four feast tables with benches and dishes, banners, rugs, an AegirScene keeper and
 * a trophy wall. The floor is sized first because its top becomes daisBase, which sets the stair's
 * height and the height of the seat and dais treasure. Steam copies a particle system found once
 * and cached in steamLooked and steamFrom. Living and Filled switch on or tag the parts under a
 * placed prop. Steam and StaveInside share the built counter, which the closing log reads.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Jotunn.Extensions;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // ---------------------------------------------------------------- #
        // The room within: the floor, the dais, the kitchen, the feast.
        // ---------------------------------------------------------------- #
        private static void StaveInside(float p, float zEnd)
        {
            // from holds the built count on entry, so the closing log can report how many pieces
            // this method added as built - from.
            int from = built;
            // fz sits a quarter unit inside zEnd, and the floor, the seat, the seat light and
            // AegirScene's seat and wall depths are all measured from it.
            float fz = zEnd - .25f;

            // --- the nave's floor: the single grausten floor piece,
            // --- scaled to 6 x 0.65 x 3.5.
            Vector3 fv = new Vector3(0f, p - .2f, fz - 1.75f);
            // The floor's centre is 1.75 in from fz, half the 3.5 depth it is scaled to, so the
            // slab runs back to fz.
            GameObject floor = SkyProp("Piece_grausten_floor_4x4", fv, Vector3.zero);
            float daisBase = p;   // the dais' course rises from the floor's skirt
            if (floor != null)
            {
                Bounds fb = SkyBounds(floor);
                // Each axis multiplies the current scale by the target over the measured size, so
                // the bounds come out at 6 x .65 x 3.5; a piece measured 4 wide gets an x factor
                // of 1.5.
                floor.transform.localScale = Vector3.Scale(floor.transform.localScale,
                    new Vector3(6f / fb.size.x, .65f / fb.size.y, 3.5f / fb.size.z));
                // Put runs again after the rescale, with the piece at its final size.
                Put(floor, fv);
                Soaked(floor, Grey);
                // The bounds are read after Put, so daisBase is the top of the placed, rescaled
                // slab; with no floor, daisBase stays at p.
                Bounds pd = SkyBounds(floor);
                daisBase = pd.max.y;   // the dais' course rises from the floor's own skirt
            }

            // --- the stone stair up to the dais, 2.6 wide and 1.1 deep.
            float daisZ = zEnd - 3.5f;
            // The stair starts .02 below p and sits .55 in front of daisZ, which is half its 1.1
            // depth.
            Vector3 sv = new Vector3(0f, p - .02f, daisZ - .55f);
            GameObject stair = SkyProp("piece_grausten_stonestair", sv, new Vector3(0f, 180f, 0f));
            if (stair != null)
            {
                Bounds sb = SkyBounds(stair);
                stair.transform.localScale = Vector3.Scale(stair.transform.localScale,
                    new Vector3(2.6f / sb.size.x, (daisBase - p + .02f) / sb.size.y, 1.1f / sb.size.z));
                Put(stair, sv);
                Soaked(stair, Grey);
            }

            // --- the seat at the hall's end.
            GameObject seat = SkySeat(First("piece_throne02", "piece_bone_throne") ?? "piece_throne02",
                new Vector3(0f, daisBase, fz - 1.1f), Vector3.back);
            // The seat gets the HallThrone component only when SkySeat returned an object.
            Soaked(seat, Grey);
            if (seat != null) seat.AddComponent<HallThrone>();

            // --- the treasure heaps on and before the dais, each with its light
            int n = 0;
            // There are four heaps: two on the dais beside the seat at daisBase and two on the
            // floor beside the stair at p; the gold stacks turn 20, 90, 160 and 230 degrees.
            foreach (Vector3 offset in new[]
            {
                new Vector3(-2.1f, daisBase, fz - 1.0f), new Vector3( 2.1f, daisBase, fz - 1.0f),
                new Vector3(-3.6f, p,        daisZ + .3f), new Vector3( 3.6f, p,        daisZ + .3f),
            })
            {
                Vector3 at = offset;
                SkyProp("bar_gold_stack", at, new Vector3(0f, 20 + n * 70f, 0f));
                for (int i = 0; i < 7; i++)
                {
                    // Each of the 28 pieces has its own index n*7+i, so consecutive pieces turn by
                    // about 137.5 degrees (2.39996 radians) and never form straight rays.
                    float ang = (n * 7 + i) * 2.39996f;       // golden angle
                    // The radius grows with the square root of the step, from about .87 at i 0 to
                    // about 1.18 at i 6, and z is squashed by .6 into an oval.
                    float rr = .75f + .45f * Mathf.Sqrt((i + .5f) / 7f);
                    Vector3 spot = OnDaisOrFloor(at + new Vector3(Mathf.Cos(ang) * rr, 0,
                                                          Mathf.Sin(ang) * rr * 0.6f),
                                                 p, daisBase, daisZ, zEnd);
                    // The Riches index runs on across the heaps as (n*7+i) mod its length, so the
                    // list is walked in order and wraps if it is shorter than 28.
                    SkyProp(Riches[(n * 7 + i) % Riches.Length], spot, new Vector3(0, i * 47, 0));
                }
                // Each heap's light hangs 1.3 above it and .4 toward the front.
                HallLight(at + new Vector3(0, 1.3f, -.4f), Gold, 6f, 1.5f);
                n++;
            }

            // A stronger light over the seat.
            HallLight(new Vector3(0, daisBase + 2.6f, fz - 2.2f), Gold, 7f, .9f);

            // --- Ægir's kitchen on the larboard side, the fermenter across
            // --- from it on the starboard side.
            float gateX = 7.84f;
            // The kitchen stands at -gateX and the fermenter .35 beyond +gateX, both at OpenZ, so
            // they face each other across the hall.
            Vector3 hearth = new Vector3(-gateX, p, OpenZ);
            AegirKitchen(hearth);
            string ferName = First("fermenter");
            GameObject fer = null;
            // With no fermenter prefab, fer stays null; the smoke edits are skipped and Living
            // returns at once.
            if (ferName != null)
                fer = SkyProp(ferName,
                    new Vector3(gateX + .35f, p, OpenZ), new Vector3(0f, -90f, 0f), false, go =>
                {
                    // The callback shows the working state: ready object off, fermenting object
                    // and top on, each checked for null first.
                    Fermenter fe = go.GetComponent<Fermenter>();
                    // Working, not done: the ready object off, the fermenting
                    // object and the top on.
                    if (fe == null) return;
                    if (fe.m_readyObject != null)       fe.m_readyObject.SetActive(false);
                    if (fe.m_fermentingObject != null)  fe.m_fermentingObject.SetActive(true);
                    if (fe.m_topObject != null)         fe.m_topObject.SetActive(true);
                    Plugin.Debug("Ægir's hall: the fermenter working (" +
                        (fe.m_fermentingObject != null ? fe.m_fermentingObject.name : "none") + ")");
                });
            if (fer != null)
            {
                // Its smoke scaled down.
                foreach (ParticleSystem em in fer.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Only systems whose lowercase name contains "smok" are reduced, but every
                    // system is logged with its active state.
                    if (em.name.ToLowerInvariant().Contains("smok"))
                    {
                        // main and emission are Unity module handles, so setting values on these
                        // locals writes through to the particle system.
                        var m = em.main;
                        m.startSizeMultiplier *= .6f;
                        // Max particles are halved but held at 4 or more: 20 becomes 10, and 6
                        // gives 3, which is raised to 4.
                        m.maxParticles = Mathf.Max(4, m.maxParticles / 2);
                        var ee = em.emission;
                        ee.rateOverTimeMultiplier *= .5f;
                    }
                    Plugin.Debug("Ægir's hall: the fermenter's " + em.name + (em.gameObject.activeInHierarchy ? " on" : " off"));
                }
            }
            // Living runs after the smoke edits and gives the fermenter's active particle systems
            // and lights a HallLife each.
            Living(fer);

            // Barrels to either side of the fermenter, one stacked on the
            // other, and a low one with a tankard on it.
            string barrelName = First(new[] { "piece_chest_barrel", "barrell" });
            if (barrelName != null)
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    // s of -1 and 1 put the barrel groups 1.5 either side of OpenZ, with yaws
                    // mirrored by s.
                    float bz = OpenZ + s * 1.5f;
                    GameObject barrel = SkyProp(barrelName, new Vector3(gateX + 1.05f, p, bz),
                        new Vector3(0, 20 * s, 0));
                    if (barrel != null)
                    {
                        Bounds bb = SkyBounds(barrel);   // on the barrel, sitting
                        // The second barrel stands at the first one's bounds top, stacking it, and
                        // is turned 75*s.
                        SkyProp(barrelName, new Vector3(gateX + 1.05f, bb.max.y, bz), new Vector3(0, 75 * s, 0));
                    }
                    // The low barrel stands just inside gateX and .15 further out along z, and a
                    // tankard sits on its bounds top.
                    GameObject low = SkyProp(barrelName, new Vector3(gateX - .05f, p, bz + s * .15f),
                        new Vector3(0, -40 * s, 0));
                    if (low != null)
                    {
                        Bounds lb = SkyBounds(low);
                        SkyProp("Tankard", new Vector3(gateX - .05f, lb.max.y, bz + s * .15f),
                            new Vector3(0, 90 + 30 * s, 0));
                    }
                }
            }

            // --- seating on the hall's deck: two tables on either side, the
            // --- middle row left open, with a bench pair on each long side.
            string runedTable = First("piece_table_runed", "piece_table");
            string runedBench = First("piece_bench_runed", "piece_logbench01");
            // The dishes this game has, served down each table in turn.
            List<string> seaFood = new List<string>();
            // Only SeaFood names the prefab manager can find are served, so a missing dish is
            // dropped from the menu.
            foreach (string f in SeaFood)
                if (Jotunn.Managers.PrefabManager.Instance.GetPrefab(f) != null) seaFood.Add(f);
            Plugin.Debug("Ægir's hall: on the tables " + string.Join(", ", seaFood.ToArray()));
            // seaFood_i runs across all tables and is never reset, so the menu carries on from one
            // table to the next.
            int seaFood_i = 0;
            // Rows 0 and 2 only, on both sides, give four tables at x ±7.84 and z 29.2 and 42.4.
            foreach (float s in new[] { -1f, 1f })
            for (int row = 0; row < 3; row++)
            {
                if (row == 1) continue;   // the middle row is open
                float tz = 29.2f + row * 6.6f;
                Vector3 pos = new Vector3(s * gateX, p, tz);
                // Without a table prefab the spot gets nothing, not even its rug.
                if (runedTable == null) continue;
                // Under the table, a rug.
                Rug("rug_wolf", new Vector3(pos.x, p, tz), 0f);
                GameObject go = SkyProp(runedTable, pos, Vector3.zero);
                // If the table fails, that spot's benches, dishes and tankards are skipped.
                if (go == null) continue;
                AlongZ(go, pos);
                Soaked(go, Ash);
                Bounds tb = SkyBounds(go);
                // Dishes and tankards stand on the top of SkySolid's bounds, while bench and
                // tankard spacing uses half the SkyBounds width.
                float top = SkySolid(go).max.y;
                float tableHalf = tb.size.x * .5f;
                // Two benches on each long side.
                foreach (float side in new[] { -1f, 1f })
                foreach (float along in new[] { -1.07f, 1.07f })
                {
                    // With no bench prefab the break leaves only the inner loop, and the outer
                    // loop meets it again for the other side.
                    if (runedBench == null) break;
                    GameObject b = SkySeat(runedBench,
                        new Vector3(pos.x + side * (tableHalf + .55f), p, tz + along), -Vector3.right * side);
                    Soaked(b, Ash);
                    if (b != null) b.AddComponent<FeastBench>();
                }
                // A course of dishes down the line.
                for (int dish = 0; dish < 6; dish++)
                {
                    // Along the long dimension (the model's Z), with the
                    // positions alternating across.
                    float along = -1.6f + dish * .64f;
                    // Six dishes span -1.6 to 1.6 along z in .64 steps, zig-zagging .16 either
                    // side of the centre line.
                    float across = (dish % 2 == 0 ? -1f : 1f) * .16f;
                    Vector3 dp = new Vector3(pos.x + across, top, tz + along);
                    // With an empty menu no dish is placed, yet seaFood_i still advances; the yaw
                    // turns 180 on odd counts plus -12, 0 or 12 by dish % 3.
                    GameObject d = seaFood.Count > 0
                        ? SkyProp(seaFood[seaFood_i % seaFood.Count], dp,
                            new Vector3(0f, (seaFood_i % 2) * 180f + (dish % 3 - 1) * 12f))
                        : null;
                    if (d != null)
                    {
                        // Long dishes aligned with the table.
                        {
                            Bounds db = SkyBounds(d);
                            // Any dish wider than .45 in x or z is turned to run along the table.
                            if (Mathf.Max(db.size.x, db.size.z) > .45f) AlongZ(d, dp);
                        }
                        // Steam, at size .3 from the top centre of the bounds, is added only when
                        // the placed object's name is listed in HotFood.
                        if (Array.IndexOf(HotFood, d.name) >= 0)
                        {
                            Bounds db = SkyBounds(d);
                            Steam(new Vector3(db.center.x, db.max.y, db.center.z), .3f);
                        }
                    }
                    // The six tankards that follow take their yaw from this counter and stand .22
                    // inside each long edge, staggered .35 along z by side.
                    seaFood_i++;
                }
                // Tankards down both sides of the table.
                foreach (float along in new[] { -1.4f, 0f, 1.4f })
                foreach (float across in new[] { -1f, 1f })
                    SkyProp("Tankard", new Vector3(pos.x + across * (tableHalf - .22f),
                            top, tz + along + across * .35f), new Vector3(0, seaFood_i * 31 + along * 40, 0));
            }

            // --- the aisles: a banner at each bay that is not open.
            int banner = 0;
            // Banners hang in bays 1 to 8 on each side, skipping open bays, at x ±5.28 and .45
            // below AisleHigh.
            foreach (float s in new[] { -1f, 1f })
            for (int bay = 1; bay < 9; bay++)
            {
                if (Open(bay)) continue;
                float tz = StaveFront + Bay * bay;
                // The count is reset at bay 1 of each side, left starting at 0 (piece_banner06)
                // and right at 1 (piece_banner07), so the sides mirror each other.
                if (bay == 1) banner = s < 0 ? 0 : 1;
                Vector3 hv = new Vector3(s * 5.28f, p + AisleHigh - .45f, tz);
                // If First finds neither name, piece_banner02 is still passed to SkyProp.
                GameObject g = SkyProp(First(banner % 2 == 0 ? "piece_banner06" : "piece_banner07", "piece_banner02") ?? "piece_banner02",
                    hv, Vector3.zero, true);
                // banner advances before the null check, so a failed banner does not shift the
                // alternation of the rest.
                banner++;
                if (g == null) continue;
                AlongZ(g, hv);
                // The banner is scaled to .6 x .8 x .6 and then placed again with Put.
                g.transform.localScale = Vector3.Scale(g.transform.localScale, new Vector3(.6f, .8f, .6f));
                Put(g, hv, true);
            }

            // --- the hall's keeper ------------------------------------------ #
            GameObject goRoot = new GameObject("IoV_AegirScene");
            // With worldPositionStays false the root keeps its local identity and sits at the
            // parent's origin.
            goRoot.transform.SetParent(parent, false);
            AegirScene sc = goRoot.AddComponent<AegirScene>();
            // The scene keeper gets the plinth height, a hook six in from zEnd, the pot at the
            // kitchen hearth, the seat depth fz - 1.1 and the rear wall depth.
            sc.plinth = p;
            sc.hookZ = zEnd - 6f;
            sc.hookLow = HookLow;
            sc.potZ = hearth.z;
            sc.potX = hearth.x;
            sc.seatZ = fz - 1.1f;
            sc.wallZ = WallFace(fz);        // what a thing hung on the rear wall is driven in from
            Plugin.Debug("Ægir's hall: the back wall's face within at z " + backFace.ToString("F2") + ", " +
                backThick.ToString("F2") + " thick; things hung on it at " + WallFace(fz).ToString("F2"));
            // Rugs down the middle.
            for (int rug = 0; rug < 6; rug++)
                Rug("rug_seal", new Vector3(0f, p, 28.2f + rug * 2.4f),
                    rug % 2 == 0 ? 0f : 180f);
            // Rugs on either side of the middle.
            foreach (float s in new[] { -1f, 1f })
            foreach (float wz in new[] { 29.6f, 34.8f, 40f })
                Rug("rug_wolf", new Vector3(s * 3.3f, p, wz), s < 0 ? 0f : 180f);
            // The trophy wall uses the same WallFace(fz) depth that was given to the keeper as
            // wallZ.
            TrophyWall(p, WallFace(fz));
            // The count includes every increment of built since entry, Steam's among them.
            Plugin.Log.LogInfo("Ægir's hall: within, " + (built - from) + " pieces; the dais' top " +
                daisBase.ToString("F2") + ", the seat at z " + (fz - 1.1f).ToString("F1"));
        }

        // ---------------------------------------------------------------- #
        // The hall's front: banners either side, a torch to either side,
        // and three banners over the opening.
        // ---------------------------------------------------------------- #
        private static void FrontDressed(float p)
        {
            // All front banners hang at z 25.78, and the torches stand a little further out at z
            // 25.
            float fz = 25.78f;
            foreach (float s in new[] { -1f, 1f })
            {
                // A banner either side inside of the posts, another outside them.
                Banner(s < 0 ? "piece_banner07" : "piece_banner06",
                    new Vector3(s * 5.3f, p + AisleHigh - .25f, fz), 1f);
                // The inner and outer banner names swap by side, so each side has one of each,
                // mirrored.
                Banner(s < 0 ? "piece_banner06" : "piece_banner07",
                    new Vector3(s * 7.5f, p + AisleHigh - .25f, fz), 1f);
                // A torch to either side; blue fire where the game has it.
                string tc = First("piece_groundtorch_blue", "piece_groundtorch") ?? "piece_groundtorch";
                // The blue torch is used when First finds it; otherwise piece_groundtorch, whose
                // name is passed even if First returns null.
                SkyProp(tc, new Vector3(s * 4.3f, p, 25f), Vector3.zero);
            }
            // Three banners over the opening, the middle one higher and longer.
            float c = p + AisleHigh + 5.3f;
            // The three banners hang 5.3 above AisleHigh; the middle one is .4 higher and 1.25
            // tall against 1.1.
            Banner("piece_banner02", new Vector3(-2.2f, c, fz), 1.1f);
            Banner("piece_banner07", new Vector3(0f, c + .4f, fz), 1.25f);
            Banner("piece_banner02", new Vector3(2.2f, c, fz), 1.1f);
        }

        private static void Banner(string name, Vector3 top, float tall)
        {
            // Any name First cannot find falls back to piece_banner02.
            GameObject g = SkyProp(First(name, "piece_banner02") ?? "piece_banner02", top, Vector3.zero,
                true);
            if (g == null) return;
            AlongX(g, top);
            // Only y is scaled by tall, and Put runs again at the same top point.
            g.transform.localScale = Vector3.Scale(g.transform.localScale, new Vector3(1, tall, 1));
            Put(g, top, true);
        }

        // A rug just above the floor, falling back to the deer rug.
        private static void Rug(string name, Vector3 at, float yaw)
        {
            // The name falls back to rug_deer; if First finds neither, no rug is laid.
            string have = First(name, "rug_deer");
            if (have == null) return;
            // The rug is lifted .01 above the given height so it sits on the floor surface rather
            // than in it.
            Vector3 pp = new Vector3(at.x, at.y + .01f, at.z);
            AlongZ(SkyProp(have, pp, new Vector3(0, yaw, 0)), pp);
        }

        // ---------------------------------------------------------------- #
        // STEAM. The game's own steam (or a fire pit's smoke), copied
        // without its children, restyled as white wisps rising from a dish.
        // ---------------------------------------------------------------- #
        private static void Steam(Vector3 at, float size)
        {
            // steamLooked is set before the search, so it runs once; if nothing qualifies, every
            // later call returns without searching again.
            if (!steamLooked)
            {
                steamLooked = true;
                // The sources are tried in order: a system qualifies if its name contains "steam",
                // or "smok" for fire_pit only, and the first match is kept.
                foreach (string from in new[] { "piece_cookingstation", "piece_cauldron", "fire_pit" })
                {
                    GameObject src = Jotunn.Managers.PrefabManager.Instance.GetPrefab(from);
                    if (src == null) continue;
                    List<string> names = new List<string>();
                    foreach (ParticleSystem em in src.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        names.Add(em.name);
                        string nm = em.name.ToLowerInvariant();
                        if (steamFrom == null && (nm.Contains("steam") || (from == "fire_pit" && nm.Contains("smok"))))
                            steamFrom = em;
                    }
                    Plugin.Debug("Ægir's hall: the particles of " + from + ": " + string.Join(", ", names.ToArray()));
                    if (steamFrom != null)
                    {
                        Plugin.Debug("Ægir's hall: steam from " + from + "'s " + steamFrom.name);
                        break;
                    }
                }
            }
            if (steamFrom == null) return;
            GameObject g = UnityEngine.Object.Instantiate(steamFrom.gameObject, parent, false);
            g.name = "IoV_Steam";
            // The loop runs backwards because DestroyImmediate removes each child at once, which
            // would shift the indices of a forward loop.
            for (int i = g.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(g.transform.GetChild(i).gameObject);
            Strip(g);
            g.AddComponent<HallLife>();
            g.SetActive(true);
            g.transform.localPosition = at;
            g.transform.localRotation = Quaternion.identity;
            g.transform.localScale = Vector3.one;
            ParticleSystem ps = g.GetComponent<ParticleSystem>();
            // If the copied root carries no ParticleSystem, the copy is destroyed and nothing
            // counts toward built.
            if (ps == null) { UnityEngine.Object.Destroy(g); return; }
            var mn = ps.main;
            mn.playOnAwake = true;
            mn.loop = true;
            // World simulation leaves emitted particles where they were born instead of moving
            // with the emitter.
            mn.simulationSpace = ParticleSystemSimulationSpace.World;
            mn.scalingMode = ParticleSystemScalingMode.Hierarchy;
            // At size .3, as the tables use it, lifetime is 2.02 to 2.74, start size .33 to .54,
            // speed .21 to .39 and alpha .19.
            mn.startLifetime = new ParticleSystem.MinMaxCurve(1.6f + size * 1.4f, 2.2f + size * 1.8f);
            mn.startSize = new ParticleSystem.MinMaxCurve(.18f + size * .5f, .3f + size * .8f);
            mn.startSpeed = new ParticleSystem.MinMaxCurve(.15f + size * .2f, .3f + size * .3f);
            mn.startColor = new Color(.92f, .97f, 1f, .16f + size * .1f);
            // The slight negative gravity lets the wisps drift upward.
            mn.gravityModifier = -.02f;
            // Sizes of 1 or more get 40 particles at 7 per second; smaller ones get 12 at 2.2.
            mn.maxParticles = size >= 1f ? 40 : 12;
            var ee = ps.emission;
            ee.enabled = true;
            ee.rateOverTime = size >= 1f ? 7f : 2.2f;
            var sh = ps.shape;
            // The shape is edited only if the source had it enabled; the -90 x rotation turns its
            // +z emission to point up.
            if (sh.enabled)
            {
                sh.radius = .05f + size * .35f;
                sh.rotation = new Vector3(-90, 0, 0);
                sh.angle = 8f;
            }
            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient gr = new Gradient();
            // Alpha fades in by 20% of the lifetime, falls to .5 by 60% and out by the end, so the
            // wisps neither pop in nor out.
            gr.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0, 0), new GradientAlphaKey(1, .2f), new GradientAlphaKey(.5f, .6f), new GradientAlphaKey(0, 1) });
            col.color = new ParticleSystem.MinMaxGradient(gr);
            built++;
        }

        // False if any object from the part up to the top is inactive.
        private static bool OnBelow(Transform part, Transform top)
        {
            // The walk climbs from part, returning false at the first inactive object and true on
            // reaching top after checking top itself; if top is never met, it returns true at the
            // root.
            for (Transform t = part; t != null; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
                if (t == top) return true;
            }
            return true;
        }

        // ---------------------------------------------------------------- #
        // LIFE. A prop's active particle systems and lights below it get a
        // HallLife each.
        // ---------------------------------------------------------------- #
        private static void Living(GameObject go)
        {
            if (go == null) return;
            int n = 0;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                // The root is skipped, and inactive components collected with includeInactive are
                // dropped unless their whole path up to go is active.
                if (ps.gameObject == go || !OnBelow(ps.transform, go.transform)) continue;
                // A part that already has a HallLife is skipped, so calling this twice adds no
                // duplicates.
                if (ps.GetComponent<HallLife>() != null) continue;
                ps.gameObject.AddComponent<HallLife>();
                n++;
            }
            // And whatever of it has a light.
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                if (l.gameObject == go || !OnBelow(l.transform, go.transform)) continue;
                if (l.GetComponent<HallLife>() != null) continue;
                l.gameObject.AddComponent<HallLife>();
                n++;
            }
            Plugin.Debug("Ægir's hall: " + go.name + "'s " + n + " living parts");
        }

        // ---------------------------------------------------------------- #
        // FILLED. A station's fire part switched on, and every child whose
        // name reads as a filling (liquid, soup, water, stew, brew...) too.
        // ---------------------------------------------------------------- #
        private static void Filled(GameObject go)
        {
            CraftingStation cs = go.GetComponent<CraftingStation>();
            // The fire part is switched on only when a CraftingStation with one is present.
            if (cs != null && cs.m_haveFireObject != null) cs.m_haveFireObject.SetActive(true);
            List<string> done = new List<string>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true))
            {
                if (t == go.transform) continue;
                string n = t.name.ToLowerInvariant();
                // Matching is by lowercase substring, so "fill" also catches names such as
                // "filled"; matched children are only switched on, never off.
                bool fill = n.Contains("liquid") || n.Contains("soup") || n.Contains("content")
                         || n.Contains("fill") || n.Contains("water") || n.Contains("stew") || n.Contains("brew");
                if (fill) t.gameObject.SetActive(true);
                // Every child is logged, with " (off)" after those that are still inactive
                // themselves.
                done.Add(t.name + (t.gameObject.activeSelf ? "" : " (off)"));
            }
            Plugin.Debug("Ægir's hall: " + go.name + " filled (" +
                (cs != null && cs.m_haveFireObject != null ? cs.m_haveFireObject.name : "no fire part") +
                "); its parts: " + string.Join(", ", done.ToArray()));
        }
    }
}
