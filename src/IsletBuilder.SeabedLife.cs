/*
 * Builds the seabed scenery of the hall: procedural kelp meshes, tilted wrecks with spilled
 * riches, scattered props, fish and serpents set swimming, a ring of stones with runes and
 * pickings in front, and a sagging net. The methods share static state from the partial class:
 * `taken` collects (x, z, radius) entries, `built` counts finished pieces, and the kelp and net
 * materials are made once and reused. The net is built in a fixed order. RansNet sets `netCentre`,
 * `netTurn` and `netOver` before NetAt, NetBody and NetUnder read them. It places the objects the
 * net covers, relaxes a height grid over their bounds, then writes strand and float quads into one
 * mesh, doubled for both faces.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using static IslandsOfValheim.Plugin;

namespace IslandsOfValheim
{
    // Ægir's hall: the kelp, the wrecks, the fish and serpents, the stones at the ring, and
    // Rán's net.
    internal static partial class IsletBuilder
    {
        // A bed of kelp: one mesh of ribbons, swaying, with a collider round the stems.
        private static void KelpBed(float x, float z, int blades, int seedIndex)
        {
            // Five parallel vertex lists and one index list; every vertex appends exactly once to
            // each of v, n, uv, uv1 and col, so the lists stay the same length as the Mesh setters
            // need.
            var v = new List<Vector3>(); var n = new List<Vector3>();
            var uv = new List<Vector2>(); var uv1 = new List<Vector2>();
            var col = new List<Color>();
            var tris = new List<int>();
            for (int b = 0; b < blades; b++)
            {
                // Spread over the bed on a spiral, so no two stand together.
                float ang = b * 2.39996f + seedIndex;
                // The radius grows with the square root of (b + 0.5) / blades, which spreads
                // blades evenly over the bed's area; with 8 blades, blade 0 sits at 0.3 + 0.45 ×
                // 0.25 ≈ 0.41 and blade 7 at about 0.74.
                float rad = 0.3f + 0.45f * Mathf.Sqrt((b + 0.5f) / blades);
                var at = new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                // The height runs from 3 to about 9, and the half-width on the next line from 0.22
                // to about 0.36, each varied per blade and per bed by Perlin noise.
                float height = 3f + 6f * Mathf.PerlinNoise(seedIndex * 0.37f + b * 0.71f, 3.3f);
                float half = 0.22f + 0.14f * Mathf.PerlinNoise(b * 1.3f, seedIndex * 0.5f);
                float winding = b * 63f + seedIndex * 17f;   // a kelp spirals as it grows
                // `grow` stays the same along a whole blade and goes into the second UV channel's
                // y, so each blade carries its own value there while x carries height along the
                // blade.
                float grow = b * 1.7f + seedIndex * 0.9f;
                // Two leaves, facing both ways, so a ribbon shows from either side.
                for (int leaf = 0; leaf < 2; leaf++)
                {
                    // `first` marks where this leaf's vertices begin, so the triangle loop below
                    // can index its rows.
                    int first = v.Count;
                    // There are eleven rows, s from 0 to 10, each with a left and a right vertex,
                    // giving ten quads per leaf.
                    for (int s = 0; s <= 10; s++)
                    {
                        float along = s / 10f;
                        // The width tapers from full at the holdfast to zero at the tip, with a
                        // ±15% ripple; at along = 0.5 the taper factor is 1 − 0.5^2.2 ≈ 0.78.
                        float halfWidth = half * (1f - Mathf.Pow(along, 2.2f)) * (0.85f + 0.15f * Mathf.Sin(along * 31f + b));
                        float heading = (winding + along * 70f) * Mathf.Deg2Rad;
                        // The 0.01 floor keeps the tip row two distinct points, because halfWidth
                        // reaches zero at along = 1.
                        Vector3 spread = new Vector3(Mathf.Cos(heading), 0f, Mathf.Sin(heading)) * Mathf.Max(0.01f, halfWidth);
                        // The normal lies flat and at right angles to the ribbon's width; the back
                        // leaf flips it.
                        Vector3 normal = new Vector3(-Mathf.Sin(heading), 0f, Mathf.Cos(heading)) * (leaf == 0 ? 1f : -1f);
                        // The centre line bows out along the normal by up to 0.15 near the middle
                        // of the blade. Because the normal is flipped, the two leaves bow opposite
                        // ways.
                        Vector3 c = at + new Vector3(0f, along * height, 0f) + normal * Mathf.Sin(along * 3f) * 0.15f;
                        v.Add(c - spread); v.Add(c + spread);
                        n.Add(normal); n.Add(normal);
                        uv.Add(new Vector2(0f, along)); uv.Add(new Vector2(1f, along));
                        uv1.Add(new Vector2(along * height, grow)); uv1.Add(new Vector2(along * height, grow));
                        // the back leaf a shade darker
                        var tint = (leaf == 0 ? Color.white : new Color(0.72f, 0.72f, 0.72f, 1f));
                        col.Add(tint); col.Add(tint);
                    }
                    for (int s = 0; s < 10; s++)
                    {
                        int q = first + s * 2;
                        // Row s has vertices q and q+1, and row s+1 has q+2 and q+3. The two
                        // leaves wind in opposite directions, so each shows on the side its normal
                        // faces.
                        if (leaf == 0) { tris.Add(q); tris.Add(q + 2); tris.Add(q + 1); tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 3); }
                        else { tris.Add(q); tris.Add(q + 1); tris.Add(q + 2); tris.Add(q + 1); tris.Add(q + 3); tris.Add(q + 2); }
                    }
                }
            }

            var mesh = new Mesh { name = "IoV_Kelp" };
            mesh.SetVertices(v); mesh.SetNormals(n); mesh.SetUVs(0, uv); mesh.SetUVs(1, uv1); mesh.SetColors(col);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();   // the sway moves vertices, and the culler trusts this box

            // The material and its gradient texture are made once and shared by every kelp bed.
            if (kelpMaterial == null)
            {
                kelpMaterial = new Material(ValhallaClouds.Find("Sprites/Default"));
                // a little gradient up the ribbon, across every blade (the mesh's colour
                // channel multiplies it): the holdfast darker than the fronds
                var stops = new Texture2D(2, 64, TextureFormat.RGBA32, false);
                // The texture is 2 wide and 64 tall, so the gradient runs along v, which matches
                // uv.y = along on each blade.
                stops.wrapMode = TextureWrapMode.Clamp;
                for (int i = 0; i < 64; i++)
                {
                    float t = i / 63f;
                    // The exponent 0.8 makes the colour brighten a little faster near the bottom
                    // than a straight blend would.
                    var c = Color.Lerp(new Color(0.05f, 0.1f, 0.05f), new Color(0.2f, 0.3f, 0.12f), Mathf.Pow(t, 0.8f));
                    stops.SetPixel(0, i, c); stops.SetPixel(1, i, c);
                }
                stops.Apply();
                kelpMaterial.mainTexture = stops;
                // Queue 3501 lies past Unity's Transparent queue of 3000.
                kelpMaterial.renderQueue = 3501;
            }

            // set a little into the seabed
            var go = Solid("IoV_KelpBed", mesh, kelpMaterial, new Vector3(x, SeabedAt(x, z) - 0.1f, z), Quaternion.identity);
            // The sway component and layer are added after Solid has created the object at the
            // bed's seabed height.
            go.AddComponent<KelpSway>();
            go.layer = LayerMask.NameToLayer("static_solid");
            var capsule = go.AddComponent<CapsuleCollider>();
            // The capsule reaches from the base to 4 up, covering the stems and not the full blade
            // height of up to 9.
            capsule.radius = 0.75f; capsule.height = 4f; capsule.center = new Vector3(0f, 2f, 0f);
            built++;
        }

        // A wreck set on the seabed, tilted; `at` gives its centre (x, z) and its reach.
        private static bool SeaWreck(string name, float x, float z, float yaw, out Vector3 at)
        {
            at = Vector3.zero;
            // The wreck is made at the origin with a fixed 4° pitch and −6° roll about its yaw;
            // Place then moves it.
            var b = SkyProp(name, Vector3.zero, new Vector3(4f, yaw, -6f), false);
            if (b == null) return false;
            // A wreck that cannot be placed is destroyed at once, so no unplaced copy remains;
            // `at` stays zero and the caller gets false.
            if (!Place(b, x, z, 0.12f, 2f, 1f)) { UnityEngine.Object.DestroyImmediate(b); Plugin.Debug("Ægir's hall: " + name + " left out, no room"); return false; }
            var bd = SkyBounds(b);
            // Three values are packed into one Vector3: x is the centre's x, y is the centre's z,
            // and z is the reach, the larger horizontal extent. SeaSpill and SeaLaid read `wreck`
            // this way.
            at = new Vector3(bd.center.x, bd.center.z, Mathf.Max(bd.extents.x, bd.extents.z));
            Plugin.Debug("Ægir's hall: " + name + " " + bd.size.ToString("F1") + " at " + at.x.ToString("F0") + ", " + at.y.ToString("F0"));
            return true;
        }

        // The cargo: a small heap of riches just past the wreck's reach.
        private static void SeaSpill(Vector3 by, Vector3 wreck, int count)
        {
            // Away from the wreck, past the piece's own reach.
            var outward = new Vector2(by.x - wreck.x, by.y - wreck.y);
            // When `by` sits within 0.1 of the wreck's centre there is no direction to push, so
            // the spill falls back to −x.
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : new Vector2(-1f, 0f);
            // The heap centre lies the piece's reach plus 1.1 out along that direction; for by =
            // (10, 5, 2) and a wreck at (10, 0), it lands at (10, 8.1).
            float gx = by.x + outward.x * (by.z + 1.1f), gz = by.y + outward.y * (by.z + 1.1f);
            // When FromPath is under 3 or FromPad is under 2, nothing is reserved or laid.
            if (FromPath(gx, gz) < 3f || FromPad(gx, gz) < 2f) return;
            // A radius-1 entry is added to `taken` before the pieces are laid.
            taken.Add(new Vector3(gx, gz, 1f));
            for (int i = 0; i < count; i++)
            {
                float ang = i * 2.39996f;
                // The square root spreads `count` pieces evenly over a disc of radius 0.95.
                float r = 0.95f * Mathf.Sqrt((i + 0.5f) / count);
                float bx = gx + Mathf.Cos(ang) * r, bz = gz + Mathf.Sin(ang) * r;
                // The pieces cycle through Riches in order, so a count larger than Riches.Length
                // repeats the same names.
                var purse = i % Riches.Length;
                // A missing prefab only skips its slot; the other pieces keep their spiral
                // positions.
                if (PrefabManager.Instance.GetPrefab(Riches[purse]) == null) continue;   // a prefab gone
                SkyProp(Riches[purse], new Vector3(bx, SeabedAt(bx, bz), bz), new Vector3(0f, i * 47f, 0f), false);
            }
        }

        // A piece laid beside a wreck, on its near side, wherever there is room.
        private static bool SeaLaid(string name, Vector3 wreck, float yaw, out Vector3 at)
        {
            at = Vector3.zero;
            var b = SkyProp(name, Vector3.zero, new Vector3(0f, yaw, 0f), false);
            if (b == null) return false;
            var bd = SkyBounds(b);
            float reach = Mathf.Max(bd.extents.x, bd.extents.z);
            // The start point is on the wreck's −x side: the wreck's centre x, minus its reach,
            // minus this piece's reach, minus a 0.6 gap. For a wreck (20, 5, 4) and a reach of
            // 1.5, x = 13.9 and z = 5.
            float x = wreck.x - wreck.z - reach - 0.6f, z = wreck.y;
            // FreeSpot may move x and z through `ref`; when it fails, the piece is destroyed and
            // false returned.
            if (!FreeSpot(ref x, ref z, reach, 0.2f, 5f)) { UnityEngine.Object.DestroyImmediate(b); return false; }
            Seat(b, x, z, 0.02f);
            at = new Vector3(x, z, reach);
            return true;
        }

        // A handful of one prefab scattered about the hall, from 12 to 56 paces out.
        private static void Strewn(string name, int count, System.Random dice)
        {
            // Each pass draws three values from `dice` in a set order (angle, radius, yaw), so the
            // same seed gives the same layout.
            for (int i = 0; i < count; i++)
            {
                float ang = (float)dice.NextDouble() * Mathf.PI * 2f;
                // Taking the square root of the uniform draw gives an even density over the ring
                // between 12 and 56 from the origin.
                float r = 12f + 44f * Mathf.Sqrt((float)dice.NextDouble());
                var b = SkyProp(name, Vector3.zero, new Vector3(0f, (float)dice.NextDouble() * 360f, 0f), false);
                // A null prop is skipped, and one that Place rejects is destroyed.
                if (b != null && !Place(b, Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, 0.05f, 3f, 1f))
                    UnityEngine.Object.DestroyImmediate(b);
            }
        }

        // The fish that circle the hall, some of them gilded, and the serpents around it all.
        private static void SeaLife()
        {
            var fish = new[] { "Fish1", "Fish2", "Fish3", "Fish5", "Fish6", "Fish8" };
            var shoals = new[] { new Vector2(0f, -12f), new Vector2(-34f, 22f), new Vector2(-26f, -12f), new Vector2(24f, 2f) };
            // Fourteen fish cycle through four shoal centres and six kinds. With i % 3 the radius
            // is 7, 9 or 11; for i = 5 the values come to r = 9, 4.5 + 1.5 = 6, and −0.09.
            for (int i = 0; i < 14; i++)
            {
                var around = shoals[i % shoals.Length];
                float r = 7f + (i % 3) * 2f;
                Swimmer(fish[i % fish.Length], null, 2f, r, r * 0.8f, 4.5f + (i * 1.1f) % 4f,
                    (0.07f + (i % 4) * 0.02f) * (i % 2 == 0 ? 1f : -1f), i * 0.9f, 0.5f, 0.6f, 9f, around, 3.5f, 3.6f, 1f, true);
            }

            // The second group of fourteen circles six points. Its fish index is shifted by 2,
            // every even i gets the gold palette, and each swimmer is passed to SeaGiven.Mark.
            var given = new[] { new Vector2(-24f, -8f), new Vector2(20f, -22f), new Vector2(34f, 12f), new Vector2(-18f, 8f), new Vector2(-8f, -24f), new Vector2(12f, -6f) };
            var gold = new HafgufaLooks.Palette
            {
                who = "IoV_HallFishGold",
                dark = new Color(0.22f, 0.12f, 0.02f), mid = new Color(0.82f, 0.56f, 0.12f),
                pale = new Color(1f, 0.88f, 0.5f), glow = new Color(1f, 0.8f, 0.35f),
                gloss = 0.7f, low = 0.05f, high = 0.98f, smooth = false, glowParts = false, keepLight = true,
                brightness = 1.15f, saturation = 1.3f
            };
            for (int i = 0; i < 14; i++)
            {
                var around = given[i % given.Length];
                float r = 6f + (i % 3) * 2f;
                // For the same i, the seventh argument has the opposite sign from the first group.
                SeaGiven.Mark(Swimmer(fish[(i + 2) % fish.Length], i % 2 == 0 ? gold : null, 2f, r, r * 0.8f, 3.5f + (i * 1.3f) % 4f,
                    (0.07f + (i % 4) * 0.02f) * (i % 2 == 0 ? -1f : 1f), i * 1.3f + 0.4f, 0.5f, 0.6f, 9f, around, 3.5f, 3.6f, 1f, true));
            }

            // Four serpents follow: two plain, one rust-coloured Serpent and one sea-green
            // BonemawSerpent, each with its own fixed values.
            Swimmer("Serpent", null, 1f, 45f, 56f, 14f, 0.014f, 0f, 0.6f, 3f, 5f, Vector2.zero, 4f, 0.7f, 1f, false);
            Swimmer("Serpent", new HafgufaLooks.Palette
            {
                who = "IoV_HallSerpentRust",
                dark = new Color(0.05f, 0.02f, 0.015f), mid = new Color(0.32f, 0.12f, 0.06f),
                pale = new Color(0.85f, 0.58f, 0.36f), glow = new Color(1f, 0.55f, 0.25f),
                gloss = 0.5f, glowParts = false
            }, 1f, 40f, 28f, 18f, -0.018f, 2.2f, 0.6f, 3f, 5f, new Vector2(0f, -20f), 4f, 0.75f, 1f, false);
            Swimmer("BonemawSerpent", null, 0.9f, 52f, 56f, 13f, -0.02f, 1.1f, 0.6f, 3f, 3f, Vector2.zero, 3f, 0.5f, 6f, false);
            Swimmer("BonemawSerpent", new HafgufaLooks.Palette
            {
                who = "IoV_HallBonemawSea",
                dark = new Color(0.015f, 0.07f, 0.055f), mid = new Color(0.12f, 0.38f, 0.3f),
                pale = new Color(0.7f, 0.95f, 0.85f), glow = new Color(0.5f, 1f, 0.8f),
                gloss = 0.55f
            }, 0.9f, 46f, 55f, 22f, 0.018f, 3.4f, 0.6f, 3f, 3f, Vector2.zero, 3f, 0.45f, 6f, false);
        }

        // The stones around the ring, each leaning in toward it, with her runes and three
        // pickings laid in front.
        private static void SeaDaughters()
        {
            // A 14.9-radius entry in `taken` is recorded before any stone is placed.
            taken.Add(new Vector3(RingAt.x, RingAt.y, 14.9f));   // the ring, kept clear
            for (int i = 0; i < DaughterNames.Length; i++)
            {
                float ang = DaughterAt[i] * Mathf.Deg2Rad;
                // Angle 0 points along +z and 90° along +x, since Sin feeds x and Cos feeds z;
                // DaughterAt holds degrees.
                float x = RingAt.x + Mathf.Sin(ang) * RingR, z = RingAt.y + Mathf.Cos(ang) * RingR;
                // Only the ninth stone is the altar, sized by 5.6 and 1.2.
                bool altar = i == 8;
                // Even stones list rock4_coast first and odd stones Rock_3; a null copy skips that
                // stone entirely.
                var b = Copy(new[] { i % 2 == 0 ? "rock4_coast" : "Rock_3", "Rock_3" }, Vector3.zero, 0f, true);
                if (b == null) continue;
                var ib = LocalBounds(b);
                // The other stones' reach is 3.9 + (i × 7 % 5) × 0.3, ranging from 3.9 to 5.1; i =
                // 1 gives 4.5 and i = 3 gives 4.2.
                float reach = altar ? 5.6f : 3.9f + (i * 7 % 5) * 0.3f;
                float thickness = altar ? 1.9f : 1.5f;
                float stature = altar ? 1.2f : 1f;
                // The current scale is multiplied by target ÷ local size on each axis, so the
                // stone ends up thickness × reach × stature in its local x, y and z. The 0.1 floor
                // guards against near-zero bounds.
                b.transform.localScale = Vector3.Scale(b.transform.localScale, new Vector3(thickness / Mathf.Max(0.1f, ib.size.x), reach / Mathf.Max(0.1f, ib.size.y), stature / Mathf.Max(0.1f, ib.size.z)));
                // Atan2(dx, dz) in degrees is the yaw that turns local +z toward the ring's
                // centre, using the same Sin/Cos convention as the placement.
                float lean = Mathf.Atan2(RingAt.x - x, RingAt.y - z) * Mathf.Rad2Deg;
                // Small per-stone offsets from SNoise, scaled by 5, 8 and 5, tilt each stone and
                // turn it off the exact inward yaw.
                b.transform.localRotation = Quaternion.Euler(SNoise(i, 5f) * 5f, lean + SNoise(i, 6f) * 8f, SNoise(i, 7f) * 5f);
                Seat(b, x, z, 0.1f);
                b.AddComponent<WaveDaughter>().which = i;
                var toRing = new Vector2(RingAt.x - x, RingAt.y - z).normalized;    // toward the ring's middle
                var runes = b.AddComponent<DaughterRunes>();
                runes.which = i;
                runes.angle = DaughterAt[i];
                runes.inward = new Vector3(toRing.x, 0f, toRing.y);
                // three pickings in front, between her and the ring
                int loot = (i * 3) % Riches.Length;
                // The first picking moves three places along Riches for each stone; a missing
                // prefab is left out without moving the others.
                for (int g = 0; g < 3; g++)
                {
                    // `side` is −0.55, 0 or 0.55 across the inward line, and the middle picking
                    // sits 0.25 farther in. (−toRing.y, toRing.x) is the sideways direction.
                    float side = (g - 1) * 0.55f;
                    float gx = x + toRing.x * (1.25f + (g % 2) * 0.25f) - toRing.y * side;
                    float gz = z + toRing.y * (1.25f + (g % 2) * 0.25f) + toRing.x * side;
                    var part = Riches[(loot + g) % Riches.Length];
                    if (PrefabManager.Instance.GetPrefab(part) != null)
                        SkyProp(part, new Vector3(gx, SeabedAt(gx, gz), gz), new Vector3(0f, i * 40f + g * 70f, 0f), false);
                }
            }
        }

        /// <summary>
        /// Tests a horizontal distance under 12.5 from RingAt, inside the 14.9 kept clear above.
        /// </summary>
        private static bool InRing(float x, float z) => new Vector2(x - RingAt.x, z - RingAt.y).magnitude < 12.5f;

        // ---- the net: built from strands, so it can sag --------------------------------------

        private static Vector3 NetAt(float across, float along) => netCentre + netTurn * new Vector3(across, 0f, along);

        // Rán's net, thrown over a rock and the dead, torn through in places, held out by floats,
        // with one of the drowned kneeling by it.
        private static void RansNet()
        {
            float x = -18f, z = 8f;
            // FreeSpot looks for room of 5 starting from (−18, 8); when it fails, nothing is built
            // and the net fields are left as they were.
            if (!FreeSpot(ref x, ref z, 5f, 1.5f, 14f))
            {
                Plugin.Debug("Ægir's hall: no room for Rán's net");
                return;
            }
            // These must be set before any NetAt call, since NetAt turns net-local (across, along)
            // into world space through them.
            netCentre = new Vector3(x, 0f, z);
            netTurn = Quaternion.Euler(0f, 25f, 0f);
            // Clearing `netOver` stops bounds from an earlier build lifting this net, because
            // NetUnder reads every entry.
            netOver.Clear();

            // what it lies over
            var rock = Copy(new[] { "Rock_3", "rock4_coast" }, new Vector3(0f, 40f, 0f), 2.4f, true);
            // The rock sits at net-local (0.9, 0.7); it and every NetBody add their world bounds
            // to `netOver`.
            if (rock != null)
            {
                var at = NetAt(0.9f, 0.7f);
                Seat(rock, at.x, at.z, 0.35f);
                netOver.Add(SkyBounds(rock));
            }
            NetBody("shipwreck_karve_bottomboards", -1.7f, -1f, 55f, 0.05f);
            NetBody("crypt_skeleton_laying", 2f, -1.5f, 10f, 0.02f);
            NetBody("Pickable_ForestCryptRemains01", -2.3f, 1.7f, 95f, 0.02f);
            NetBody("Pickable_ForestCryptRemains03", 2.8f, 1.5f, 200f, 0.02f);
            NetBody("bone_stack", 0.3f, -2.3f, 30f, 0.05f);

            // The heights: start on what is under, then relax toward the neighbours' mean, a
            // little lower each time, never below what is under.
            int nx = Mathf.RoundToInt(2f * NetA / NetGrid) + 1;
            int nz = Mathf.RoundToInt(6.6f / NetGrid) + 1;
            // The grid spans −NetA to NetA across and −3.3 to 3.3 along, spaced NetGrid apart;
            // `under` holds the height the net may not go below.
            var h = new float[nx, nz];
            var under = new float[nx, nz];
            for (int i = 0; i < nx; i++)
                for (int k = 0; k < nz; k++)
                {
                    var p = NetAt(-NetA + i * NetGrid, -3.3f + k * NetGrid);
                    under[i, k] = NetUnder(p.x, p.z);
                    h[i, k] = under[i, k];
                }
            // Four hundred passes update `h` in place, each point using neighbours already updated
            // this pass. Each point moves to its neighbours' mean minus 0.004, but never below
            // `under`. With under 0 and neighbours 1, 1, 0, 0, it becomes 0.496, so the net drapes
            // between high points and sinks in gaps.
            for (int pass = 0; pass < 400; pass++)
                for (int i = 0; i < nx; i++)
                    for (int k = 0; k < nz; k++)
                    {
                        float sum = 0f;
                        int count = 0;
                        if (i > 0) { sum += h[i - 1, k]; count++; }
                        if (i < nx - 1) { sum += h[i + 1, k]; count++; }
                        if (k > 0) { sum += h[i, k - 1]; count++; }
                        if (k < nz - 1) { sum += h[i, k + 1]; count++; }
                        h[i, k] = Mathf.Max(under[i, k], sum / count - 0.004f);
                    }

            var verts = new List<Vector3>();
            var uv = new List<Vector2>();
            var sway = new List<Vector2>();
            var tris = new List<int>();
            // The fixed seed 77 makes the missing, darker and loose strands the same on every
            // build.
            var dice = new System.Random(77);
            // The GameObject is placed at netCentre and turned by netTurn, so mesh points are
            // converted back into its local space.
            var back = Quaternion.Inverse(netTurn);
            Func<int, int, Vector3> local = (i, k) =>
            {
                var p = NetAt(-NetA + i * NetGrid, -3.3f + k * NetGrid);
                p.y = h[i, k];
                // netCentre.y is 0 and the turn is only about y, so local y keeps the absolute
                // height h.
                return back * (p - netCentre);
            };
            // Slack is 0 where the net rests on what is under it and reaches 1 at 1.2 or more
            // above; it becomes each strand end's sway weight.
            Func<int, int, float> slack = (i, k) => Mathf.Clamp01((h[i, k] - under[i, k]) / 1.2f);

            // Diagonal strands, so the mesh is diamonds; a few missing, a few darker, and where
            // the net is torn the loose ends float up.
            for (int i = 0; i < nx - 1; i++)
                for (int k = 0; k < nz; k++)
                {
                    // Only points with an even i + k start strands, each going to (i + 1, k ± 1),
                    // which makes the lattice of diamonds.
                    if ((i + k) % 2 != 0) continue;
                    for (int side = -1; side <= 1; side += 2)
                    {
                        int k2 = k + side;
                        if (k2 < 0 || k2 >= nz) continue;
                        double roll = dice.NextDouble();
                        // About 3% of strands are dropped; rolls from 0.03 up to 0.22 take colour
                        // 1, the darker strand.
                        if (roll < 0.03) continue;
                        int colour = roll < 0.22 ? 1 : 0;
                        bool goneA = NetGone(i, k, nx, nz);
                        bool goneB = NetGone(i + 1, k2, nx, nz);
                        if (goneA && goneB) continue;
                        var pa = local(i, k);
                        var pb = local(i + 1, k2);
                        // When exactly one end lies in a gone region, a loose end is drawn only
                        // for rolls of 0.6 or less.
                        if (goneA || goneB)
                        {
                            if (roll > 0.6) continue;
                            var root = goneA ? pb : pa;
                            var toward = (goneA ? pa : pb) - root;
                            // The tip reaches 60% of the way toward the missing knot and rises by
                            // 0.8 of the link's length; its sway weight of 1.2 against the root's
                            // 0.2 lets it move most.
                            var tip = root + new Vector3(toward.x * 0.6f, Vector3.Distance(pa, pb) * 0.8f, toward.z * 0.6f);
                            Strand(verts, uv, sway, tris, root, tip, back * Vector3.right, 0.028f, colour, 0.2f, 1.2f, (i + k) * 0.37f);
                        }
                        else
                        {
                            // The normal comes from the height grid's slope at the starting knot,
                            // so the quad lies along the draped surface.
                            var normal = NetNormal(h, i, k, nx, nz);
                            Strand(verts, uv, sway, tris, pa, pb, normal, 0.03f, colour, slack(i, k), slack(i + 1, k2), (i + k) * 0.37f);
                        }
                    }
                }

            // the floats, each on a line out from the edge
            foreach (var fl in NetFloats)
            {
                // Each float's net-local position is snapped to the nearest grid point, clamped
                // inside the grid.
                int fi = Mathf.Clamp(Mathf.RoundToInt((fl.x + NetA) / NetGrid), 0, nx - 1);
                int fk = Mathf.Clamp(Mathf.RoundToInt((fl.y + 3.3f) / NetGrid), 0, nz - 1);
                var edge = local(fi, fk);
                var outward = new Vector3(fl.x, 0f, fl.y).normalized;
                var rest = edge + outward * 0.7f;
                var world = netCentre + netTurn * rest;
                // The resting end's height is replaced by NetUnder at its world position, so the
                // line runs down to the seabed or whatever is under it.
                rest.y = NetUnder(world.x, world.z);
                // Float lines use colour 2 and sway weights of 0.
                Strand(verts, uv, sway, tris, edge + Vector3.up * 0.02f, rest + Vector3.up * 0.03f, Vector3.up, 0.035f, 2, 0f, 0f, (fi + fk) * 0.37f);
                Float(verts, uv, sway, tris, rest + outward * 0.22f + Vector3.up * 0.154f, 0.22f, 0f, (fi + fk) * 0.37f);
            }

            // both faces
            for (int count = tris.Count, i = 0; i < count; i += 3)
            {
                tris.Add(tris[i]);
                tris.Add(tris[i + 2]);
                tris.Add(tris[i + 1]);
            }

            var mesh = new Mesh { name = "IoV_RansNet" };
            // 16-bit indices reach only 65535, so large meshes switch to 32-bit.
            mesh.indexFormat = verts.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uv);
            mesh.SetUVs(1, sway);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();

            // The net material and its palette are made once and shared by every net.
            if (netMaterial == null)
            {
                netMaterial = new Material(ValhallaClouds.Find("Sprites/Default"));
                netMaterial.mainTexture = NetPalette();
                netMaterial.renderQueue = 3501;
            }

            var go = Solid("IoV_RansNet", mesh, netMaterial, netCentre, netTurn);
            go.AddComponent<RansNetSway>();
            var box = go.AddComponent<BoxCollider>();
            float ground = SeabedAt(netCentre.x, netCentre.z);
            // The ground height serves as the local y of the box centre, which holds because
            // netCentre.y is 0 and the turn is only about y.
            box.center = new Vector3(0f, ground + 0.8f, 0f);
            box.size = new Vector3(4.62f, 1.6f, 3.63f);
            go.layer = LayerMask.NameToLayer("piece_nonsolid");
            go.AddComponent<RansNetHover>();
            built++;
            Plugin.Debug("Ægir's hall: Rán's net at " + x.ToString("F0") + ", " + z.ToString("F0") + " (" + verts.Count + " points)");

            // one of the drowned, kneeling on the hall's side of it
            var inward = new Vector3(-netCentre.x, 0f, 0f).normalized;
            // `inward` uses only the x offset, so the drowned kneels 5.6 from the centre along x,
            // toward x = 0, facing back at the net.
            var kneel = netCentre + inward * 5.6f;
            AddDrowned(kneel.x, kneel.z, Yaw(-inward), 1, "kneel", "", default(Vector3));
        }

        // The top of the seabed and of whatever the net lies over, rounded off at the edges.
        private static float NetUnder(float x, float z)
        {
            // The floor sits 0.04 above the seabed so the net does not sink into it.
            float floor = SeabedAt(x, z) + 0.04f;
            float top = floor;
            foreach (var over in netOver)
            {
                // Each covered object gives an ellipse from its bounds, padded by 0.15; points
                // with r2 of 1 or more are outside it.
                float dx = (x - over.center.x) / (over.extents.x + 0.15f);
                float dz = (z - over.center.z) / (over.extents.z + 0.15f);
                float r2 = dx * dx + dz * dz;
                if (r2 >= 1f) continue;
                // The profile (1 − r2)^0.3 stays near the object's top over most of its footprint
                // and falls steeply at the rim; at r2 = 0.5 it reaches about 81% of the rise. The
                // highest object wins.
                top = Mathf.Max(top, floor + (over.max.y + 0.04f - floor) * Mathf.Pow(1f - r2, 0.3f));
            }
            return top;
        }

        // Past a ragged edge, or inside the tear.
        private static bool NetGone(int i, int k, int na, int nb)
        {
            float px = -NetA + i * NetGrid;
            float pz = -3.3f + k * NetGrid;
            // `edge` is 1 on the grid's border. The cut-off wanders between 0.9 and about 1.0 with
            // noise, which makes the outline ragged; na and nb are not read.
            float edge = Mathf.Max(Mathf.Abs(px) / NetA, Mathf.Abs(pz) / 3.3f);
            if (edge > 0.9f + 0.1f * Mathf.PerlinNoise(px * 0.9f + 5f, pz * 0.9f + 1f)) return true;
            // The tear is an ellipse centred at net-local (−1.4, 0.2) with radii 1.25 and 0.9, and
            // a noisy threshold from 0.7 to about 1.3.
            float hx = (px + 1.4f) / 1.25f;
            float hz = (pz - 0.2f) / 0.9f;
            return hx * hx + hz * hz < 0.7f + 0.6f * Mathf.PerlinNoise(px * 1.4f + 3f, pz * 1.4f + 9f);
        }

        private static Vector3 NetNormal(float[,] h, int i, int k, int na, int nb)
        {
            // These are central differences divided by a fixed 0.35; at the grid edges the index
            // is clamped, giving a one-sided difference.
            float dx = (h[Mathf.Min(i + 1, na - 1), k] - h[Mathf.Max(i - 1, 0), k]) / 0.35f;
            float dz = (h[i, Mathf.Min(k + 1, nb - 1)] - h[i, Mathf.Max(k - 1, 0)]) / 0.35f;
            // For a height field, (−dx, 1, −dz) points up and away from the slope.
            return new Vector3(-dx, 1f, -dz).normalized;
        }

        // Eight colours in a row: the strand, a darker strand, the float line, and the rest.
        private static Texture2D NetPalette()
        {
            // The palette texture is built once and then returned from the cache.
            if (netPalette != null) return netPalette;
            var colours = new[] {
                NetStrand, new Color(0.17f, 0.24f, 0.11f, 0.88f), new Color(0.2f, 0.17f, 0.11f, 1f),
                new Color(0.12f, 0.14f, 0.1f, 1f), new Color(0.36f, 0.4f, 0.3f, 1f),
                Color.black, Color.black, Color.black
            };
            netPalette = new Texture2D(8, 1, TextureFormat.RGBA32, false);
            netPalette.wrapMode = TextureWrapMode.Clamp;
            // Bilinear filtering is harmless because Pal samples texel centres, so neighbouring
            // colours do not blend in.
            netPalette.filterMode = FilterMode.Bilinear;
            for (int i = 0; i < 8; i++) netPalette.SetPixel(i, 0, colours[i]);
            netPalette.Apply();
            return netPalette;
        }

        /// <summary>
        /// Maps a palette index to its texel centre; index 2 gives u = 2.5 / 8 = 0.3125.
        /// </summary>
        private static Vector2 Pal(float at) => new Vector2((at + 0.5f) / 8f, 0.5f);

        /// <summary>
        /// Places a prop at a net-local spot and records its bounds for NetUnder; a null prop adds
        /// nothing.
        /// </summary>
        private static void NetBody(string name, float across, float along, float yaw, float sink)
        {
            var at = NetAt(across, along);
            var b = SkyProp(name, Vector3.zero, new Vector3(0f, yaw, 0f), false);
            if (b == null) return;
            Seat(b, at.x, at.z, sink);
            netOver.Add(SkyBounds(b));
        }

        // One strand: a flat quad from one knot to the next, across the given normal.
        private static void Strand(List<Vector3> v, List<Vector2> uv, List<Vector2> sway, List<int> t,
            Vector3 from, Vector3 to, Vector3 normal, float width, int colour, float wa, float wb, float phase)
        {
            // `across` is at right angles to both the strand and the given normal. When they are
            // parallel, it falls back to up, then to world right.
            var across = Vector3.Cross(to - from, normal);
            if (across.sqrMagnitude < 1e-08f) across = Vector3.Cross(to - from, Vector3.up);
            if (across.sqrMagnitude < 1e-08f) across = Vector3.right;
            // `width` is the full width, so each side gets half.
            across = across.normalized * width * 0.5f;
            int first = v.Count;
            v.Add(from - across); v.Add(from + across);
            v.Add(to - across); v.Add(to + across);
            for (int i = 0; i < 4; i++) uv.Add(Pal(colour));
            // The second UV channel holds the sway weight per end in x and a shared phase in y.
            sway.Add(new Vector2(wa, phase)); sway.Add(new Vector2(wa, phase));
            sway.Add(new Vector2(wb, phase)); sway.Add(new Vector2(wb, phase));
            // Only one face is written here; RansNet mirrors every triangle afterwards.
            t.Add(first); t.Add(first + 2); t.Add(first + 1);
            t.Add(first + 1); t.Add(first + 2); t.Add(first + 3);
        }
    }
}
