using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;
internal static partial class IsletBuilder
{
    /// <summary>
    /// A pier pointed outward from the plateau along <paramref name="deg"/>, with a ship moored where the
    /// water is deep enough under its whole hull, a landing where the shallows allow one, and souls that keep
    /// it. Returns the pier's foot, where it meets the plateau.
    /// </summary>
    private static Vector2 Pier(float deg, Transform top)
    {
        Vector2 u = Polar(deg, 1f);
        Vector2 side = new Vector2(-u.y, u.x);
        float yaw = Mathf.Atan2(u.x, u.y) * Mathf.Rad2Deg; // a piece's facing, out from the plateau
        float plateau = PlateauAt(deg); // what stands on this line, end to end

        // Outward along this line from the plateau, the last high ground before the water turns deep.
        for (float r = PlateauAt(deg); r < PlateauAt(deg) + 80f; r += 0.5f)
        {
            float h = Height(u.x * r, u.y * r);
            if (h > 0.9f) plateau = r;
            if (h < -2.5f) break;
        }
        plateau += 1f;

        Vector2 foot = u * (plateau - 2f);

        Transform save = parent;
        parent = groupAll;
        GameObject boat = SpProp(ShipNames, Vector3.zero, 0f, false); // measured, then taken down
        parent = save;
        // Fallback size when no ship piece is found: 20 m long, 5 m beam, lying along z.
        float shipLong = 20f, shipBeam = 5f;
        bool broadside = false;
        if (boat != null)
        {
            Bounds hull = LocalBounds(boat);
            // A hull longer in x is turned a further 90 degrees when moored, so its long side
            // always runs along the pier.
            broadside = hull.size.x > hull.size.z; // as the piece came, along z for most of them
            shipLong = Mathf.Max(hull.size.x, hull.size.z);
            shipBeam = Mathf.Min(hull.size.x, hull.size.z);
            UnityEngine.Object.DestroyImmediate(boat);
            // Undoes the count SpProp added, so the measuring copy leaves no trace. Both happen
            // only when a ship was found.
            built--;
        }

        // Puts the hull's near side 1.5 m off the pier's line, 0.45 m beyond the posts at 1.05. A
        // beam of 5 gives 4.0 m to the hull's center.
        float keep = 1.1f + shipBeam * 0.5f + 0.4f; // how far off the pier's line the hull's center lies

        // How far out the water is deep enough under the whole hull.
        float deepFrom = plateau + 4f;
        while (deepFrom < plateau + 150f && !Deep(u, side, deepFrom, shipLong, keep, shipBeam)) deepFrom += 0.5f;
        float center = deepFrom + shipLong * 0.5f; // the ship's own center
        // The pier runs at least 10 m out and reaches to 3 m short of the ship's far end.
        // Depth 30 and length 20 end it at 47.
        float end = Mathf.Max(plateau + 10f, deepFrom + shipLong - 3f);
        float land = -1f; // the landing, where the shallows are clear, if there is one
        // Tries plateau+1, +3, +5, +7 and +9; each needs a 5 by 6 m patch below 0.8, from r-1 to
        // r+3 along and 1 to 3 m either side. The first clear one wins; otherwise land stays -1.
        for (float r = plateau + 1f; r < plateau + 10f && land < 0f; r += 2f)
        {
            bool clear = true;
            foreach (float d in new[] { r - 1f, r, r + 1f, r + 2f, r + 3f })
                foreach (float s in new[] { -3f, -2f, -1f, 1f, 2f, 3f })
                {
                    Vector2 p = u * d + side * s;
                    if (Height(p.x, p.y) > 0.8f) clear = false;
                }

            if (clear) land = r;
        }

        Plugin.Debug($"Brim village: the pier from {plateau:F1} to {end:F1} m out, at {deg:F0} degrees; the ship {shipLong:F1} x {shipBeam:F1} m, from {deepFrom:F1} m out (deep enough: {Deep(u, side, deepFrom, shipLong, keep, shipBeam)}); the landing at {land:F1} m");

        // Rocks that stand where the pier and its ship want to go.
        for (int i = top.childCount - 1; i >= 0; i--)
        {
            Transform c = top.GetChild(i);
            if (c.name.IndexOf("rock", StringComparison.OrdinalIgnoreCase) < 0) continue;
            Bounds b = LocalBounds(c.gameObject);
            Vector2 flat = new Vector2(b.center.x, b.center.z);
            float along = Vector2.Dot(flat, u), across = Vector2.Dot(flat, side);
            float half = Mathf.Max(b.extents.x, b.extents.z);
            // A box from 8 m behind the plateau to 3 m past the end, 4 m to the bare side and 1 m
            // past the hull's far side, each widened by the rock's half size.
            if (along < plateau - 8f - half || along > end + 3f + half || across < -4f - half || across > keep + shipBeam * 0.5f + 1f + half) continue;
            Plugin.Debug($"Brim village: {c.name} cleared off the pier's way");
            UnityEngine.Object.DestroyImmediate(c.gameObject);
        }

        for (int band = 0; band < 3; band++)
        {
            parent = stageGroups[band];
            // Band 0 goes to stage 2, band 1 to stage 1, band 2 to stage 0.
            int stage = band == 0 ? 2 : band == 1 ? 1 : 0;
            int n = 0;

            // The deck along the line, and a post either side at every other board.
            for (float l = plateau + 1f; l < end; l += 2f)
            {
                // && binds tighter than ||: band 0 lays a board only on its first three steps,
                // each with a 0.6 chance, and draws from villageRandom only then. Adding or
                // dropping a draw shifts every later random placement.
                bool board = band > 0 || n < 3 && villageRandom.NextDouble() < 0.6; // a start is laid hard
                // Near the landing, from 0.5 m before it to 2.5 m past it, posts in bands 1
                // and 2 stand taller.
                bool mast = band > 0 && land > 0f && l > land - 0.5f && l < land + 2.5f;
                Vector2 m = u * l;
                if (board)
                {
                    SpProp(new[] { "wood_floor" }, new Vector3(m.x, 1.1f, m.y), yaw, true, stage);
                }

                // Posts on even steps only: every 4 m, from plateau+1.
                if (n % 2 == 0)
                {
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Vector2 q = m + side * s * 1.05f;
                        float ground = Height(q.x, q.y);
                        // A pole starts 0.3 m below ground and ends at this height. Band 0 with no
                        // board gets a stub no higher than the deck at 1.1.
                        float point = band == 0 && !board ? Mathf.Min(1.1f, ground + 1.2f) : mast ? 2.5f * 0.42f : 1.7f;
                        Pole(new Vector3(q.x, ground - 0.3f, q.y), point - ground + 0.3f, stage);
                    }
                }

                n++;
            }

            if (band == 0)
            {
                PlaceWreck(deg + 40f);

                // A barrel at the pier's foot, off to its side.
                Vector2 p = u * (plateau + 2f) + side * 4.5f;
                SpProp(new[] { "barrell" }, new Vector3(p.x, Height(p.x, p.y), p.y), 70f, false);
            }
            else
            {
                if (land > 0f)
                {
                    foreach (float l in new[] { land, land + 2f })
                        foreach (float s in new[] { -1f, 1f })
                        {
                            Vector2 m = u * l + side * s * 2f;
                            SpProp(new[] { "wood_floor" }, new Vector3(m.x, 1.1f, m.y), yaw, true, stage);
                        }

                    foreach (float l in new[] { land - 1f, land + 3f })
                        foreach (float s in new[] { -1f, 1f })
                        {
                            Vector2 m = u * l + side * s * 2.9f;
                            float ground = Height(m.x, m.y);
                            Pole(new Vector3(m.x, ground - 0.3f, m.y), 1.7f - ground + 0.3f, stage);
                        }

                    // Two barrels and a chest on the landing.
                    Vector2 barrel1 = u * (land - 0.3f) + side * 2.2f, barrel2 = u * (land + 0.8f) + side * 2.3f, chestAt = u * (land + 2.2f) + side * 2.2f;
                    SpProp(new[] { "barrell" }, new Vector3(barrel1.x, 1.1f, barrel1.y), 10f, false);
                    SpProp(new[] { "barrell" }, new Vector3(barrel2.x, 1.1f, barrel2.y), 50f, false);
                    SpProp(new[] { "piece_chest_wood" }, new Vector3(chestAt.x, 1.1f, chestAt.y), yaw + 90f, false);
                }

                // Torches at the pier's end, the moored ship, and the souls that keep the pier.
                if (band >= 2)
                {
                    Vector2 watch = u * (end - 1f);
                    foreach (float s in new[] { -1f, 1f })
                    {
                        Vector2 m = watch + side * s * 0.8f;
                        SpProp(new[] { "piece_groundtorch_wood" }, new Vector3(m.x, 1.1f, m.y), 0f, false, -1, true);
                    }

                    Vector2 b = u * center + side * keep;
                    float yawShip = yaw + (broadside ? 90f : 0f);
                    // Becalmed runs as the first step, before Strip and before the ship is moved
                    // by its bounds.
                    GameObject ship = SpProp(ShipNames, new Vector3(b.x, -1.3f, b.y), yawShip, false, -1, false, false, Becalmed);
                    if (ship != null)
                    {
                        float keelRaw = LocalBounds(ship).min.y, keelSolid = SolidBounds(ship).min.y;
                        // The ship went in at -1.3 and was fitted by its bounds; this shift brings
                        // its solid hull's lowest point to -0.9, whatever mesh hangs below it.
                        ship.transform.localPosition += Vector3.up * (-0.9f - keelSolid);
                        ship.AddComponent<BrimShip>();
                        Plugin.Debug($"Brim village: the ship's lowest mesh at {keelRaw:F2}, its hull at {keelSolid:F2}; the hull put at -0.90");
                    }

                    // A fisher near the pier's end, looking across it.
                    Vector2 fisherAt = u * (end - 2.6f) - side * 0.6f;
                    // Stands on the side away from the ship and faces further away from it.
                    SoulSpot attendant = SoulAt(new Vector3(fisherAt.x, 1.1f, fisherAt.y), new Vector3(-side.x, 0f, -side.y), "FishingRod");
                    Talks(attendant, "$iov_brimsoul_talk1", "$iov_brimsoul_fisher1", "$iov_brimsoul_talk4", "$iov_brimsoul_fisher2");
                    Vector2 hull = u * center + side * keep;
                    if (land > 0f)
                    {
                        Vector2 landingFisherAt = u * (land + 2.2f) - side * 2.4f;
                        SoulAt(new Vector3(landingFisherAt.x, 1.1f, landingFisherAt.y), new Vector3(-side.x, 0f, -side.y), "FishingRod");
                        Vector2 saevarAt = u * land - side * 1.4f;
                        SoulSpot saevar = SoulAt(new Vector3(saevarAt.x, 1.1f, saevarAt.y), new Vector3(hull.x - saevarAt.x, 0f, hull.y - saevarAt.y));
                        saevar.who = 2;
                        saevar.talks = true;
                    }
                    else
                    {
                        // No landing: the talker stands at the pier's foot, facing the ship.
                        Vector2 saevarAt = u * (plateau + 2f) - side * 0.6f;
                        SoulSpot saevar = SoulAt(new Vector3(saevarAt.x, 1.1f, saevarAt.y), new Vector3(hull.x - saevarAt.x, 0f, hull.y - saevarAt.y));
                        saevar.who = 2;
                        saevar.talks = true;
                    }
                }
            }
        }

        Taken(foot, 4f);
        // Circles every 3 m down the pier keep later pieces and posts off it.
        for (float r = plateau - 3f; r < end; r += 3f) Taken(u * r, 3.2f);
        if (land > 0f) Taken(u * (land + 1f), 4.5f);

        // A cleared way along the pier, wider at the landing.
        for (float r = plateau - 1f; r < end; r += 1.5f)
        {
            Vector2 m = u * r;
            // Stops at the first point under water.
            if (Height(m.x, m.y) < -0.5f) break;
            SpPaint(m.x, m.y, land > 0f && r > land - 1.5f && r < land + 3.5f ? 3.4f : 1.6f, TerrainModifier.PaintType.ClearVegetation);
        }

        return foot;
    }

    /// <summary>Deep enough under the keel either side for a boat that can cross the sea.</summary>
    private static bool Deep(Vector2 u, Vector2 side, float near, float length, float off, float beam)
    {
        // Every metre from bow to stern, the stern included despite float drift, under the near
        // side, the middle and the far side; any point above -2.2 fails.
        for (float k = 0; k <= length + 0.01f; k += 1f)
            foreach (float s in new[] { off - beam * 0.5f, off, off + beam * 0.5f })
            {
                Vector2 p = u * (near + k) + side * s;
                if (Height(p.x, p.y) > -2.2f) return false;
            }

        return true;
    }

    /// <summary>What the ship becomes before the first frame: no sail, no cloth, no particles and no sound.</summary>
    private static void Becalmed(GameObject ship)
    {
        Ship ctrl = ship.GetComponent<Ship>();
        if (ctrl != null && ctrl.m_sailObject != null) ctrl.m_sailObject.SetActive(false); // it never sails

        foreach (Cloth cloth in ship.GetComponentsInChildren<Cloth>(true)) cloth.gameObject.SetActive(false);

        // Any renderer named for a sail, or drawn with a sail material, is taken down.
        foreach (Renderer r in ship.GetComponentsInChildren<Renderer>(true))
        {
            bool sail = r.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0;

            if (!sail)
                foreach (Material mat in r.sharedMaterials)
                    if (mat != null && mat.name.IndexOf("sail", StringComparison.OrdinalIgnoreCase) >= 0) sail = true;

            if (sail)
            {
                Plugin.Debug("Brim village: the ship's " + r.name + " taken down");
                r.gameObject.SetActive(false);
            }
        }

        foreach (ParticleSystem fx in ship.GetComponentsInChildren<ParticleSystem>(true)) fx.gameObject.SetActive(false);
        foreach (AudioSource sfx in ship.GetComponentsInChildren<AudioSource>(true))
            UnityEngine.Object.DestroyImmediate(sfx);
    }

    /// <summary>Food on a cooking station's slots: for each slot, the first of the items (starting at an
    /// offset from <paramref name="k"/>) whose prefab has an attach point, shown on the slot.</summary>
    private static void MeatOn(GameObject station, string[] items, int k)
    {
        CookingStation c = station.GetComponent<CookingStation>();
        if (c == null || c.m_slots == null) return;
        for (int s = 0; s < c.m_slots.Length; s++)
        {
            Transform hook = c.m_slots[s];
            if (hook == null) continue;
            for (int t = 0; t < items.Length; t++)
            {
                // The start shifts by slot, so neighbouring slots show different food. An empty
                // list runs no loop, so there is no modulo by zero.
                GameObject piece = PrefabManager.Instance.GetPrefab(items[(k + s + t) % items.Length]);
                if (piece == null) continue;
                Transform attach = piece.transform.Find("attach_cook") ?? piece.transform.Find("attach");
                if (attach == null) continue;
                // Only the attach child is copied, zeroed onto the slot's hook.
                GameObject cooked = UnityEngine.Object.Instantiate(attach.gameObject, hook, false);
                cooked.transform.localPosition = Vector3.zero;
                cooked.transform.localRotation = Quaternion.identity;
                cooked.SetActive(true);
                break;
            }
        }
    }

    // --- Nature ---------

    private static void Trees(LargeKind kind)
    {
        string[] deciduous = { "Beech1", "Birch1", "Oak1" };
        for (int i = 0; i < 30; i++)
        {
            float deg = (float)(villageRandom!.NextDouble() * Math.PI * 2.0);

            // Between the plateau and the shore, well in from either edge.
            float r = kind.Plateau + 5f + (float)villageRandom.NextDouble() * Mathf.Max(2f, kind.Shore - kind.Plateau - 13f);
            Vector2 at = new Vector2(Mathf.Sin(deg) * r, Mathf.Cos(deg) * r);
            // A failed try is not retried, so at most 30 trees stand.
            if (Height(at.x, at.y) < 1.5f || !Free(at.x, at.y, 2.5f)) continue;

            // deg is in radians here and converted only for the facing.
            OnGround(new[] { deciduous[i % deciduous.Length] }, at, deg * Mathf.Rad2Deg, 0f, 0.05f, true);
        }
    }

    /// <summary>Rocks and bushes between the plateau and the shore, where the ground is free.</summary>
    private static void Slopes(LargeKind kind)
    {
        for (int i = 0; i < 22; i++)
        {
            float deg = (float)(villageRandom!.NextDouble() * Math.PI * 2.0);
            float r = kind.Plateau + 2f + (float)villageRandom.NextDouble() * Mathf.Max(2f, kind.Shore - kind.Plateau - 8f);
            Vector2 at = new Vector2(Mathf.Sin(deg) * r, Mathf.Cos(deg) * r);
            if (Height(at.x, at.y) < 1f || !Free(at.x, at.y, 2f)) continue;

            if (i % 2 == 0)
            {
                // Rocks on even tries, with 1.8, 2.4 or 3.0 as i cycles.
                OnGround(new[] { "Rock_3", "rock1" }, at, deg * 90f, 1.8f + i % 3f * 0.6f, 0.35f, true);
            }
            else
            {
                // Odd tries: i%4 of 1 gives a raspberry bush, 3 a plain one.
                SpPlant(i % 4 == 1 ? "RaspberryBush" : "Bush01", at.x, Height(at.x, at.y), at.y, deg * 90f, 0.10f);
            }
        }
    }

    /// <summary>
    /// A lane painted through the given points — paved for stone, dirt otherwise — and kept for dressing
    /// later. A lane that starts at the center begins 8.5 meters out along its first stretch, and is left
    /// out if that stretch is shorter than 9.5 meters.
    /// </summary>
    private static void Lane(int k, bool stone, params Vector2[] points)
    {
        List<Vector2> p = new List<Vector2>(points);
        if (p.Count < 2) return;
        if (p[0] == Vector2.zero)
        {
            Vector2 step = p[1] - p[0];
            // At least 1 m must remain past the 8.5 m start.
            if (step.magnitude < 9.5f) return;
            p[0] = step.normalized * 8.5f;
        }

        float width = stone ? 1.6f : 1.05f;
        float total = 0f;
        for (int j = 1; j < p.Count; j++) total += (p[j] - p[j - 1]).magnitude;

        for (int j = 1; j < p.Count; j++)
        {
            Vector2 a = p[j - 1], c = p[j];
            float len = (c - a).magnitude;
            // A dab about every 0.7 m of the stretch; a stretch under 1 m steps 0.7 in t.
            for (float t = 0f; t <= 1.001f; t += 0.7f / Mathf.Max(1f, len))
            {
                Vector2 m = Vector2.Lerp(a, c, t);
                SpPaint(m.x, m.y, width, stone ? TerrainModifier.PaintType.Paved : TerrainModifier.PaintType.Dirt);
                pathPoints.Add(m);
            }
        }

        lanes.Add(new LaneDef { K = k, Stone = stone, Points = p, Width = width, Total = total });
    }

    /// <summary>Each lane's posts, and its light.</summary>
    private static void DressLanes()
    {
        foreach (LaneDef l in lanes) DressLane(l.K, l.Stone, l.Points, l.Width, l.Total);
        // Cleared so each lane is dressed once.
        lanes.Clear();
    }

    private static void DressLane(int k, bool stone, List<Vector2> p, float width, float total)
    {
        Transform save = parent;

        if (!stone)
            for (int band = 0; band < 3; band++)
            {
                parent = stageGroups[band];
                int stage = band == 0 ? 2 : band == 1 ? 1 : 0;
                foreach (float side in new float[] { -1f, 1f })
                {
                    float along = 0f;
                    for (int j = 1; j < p.Count; j++)
                    {
                        Vector2 a = p[j - 1], c = p[j];
                        float len = (c - a).magnitude;
                        Vector2 forward = (c - a) / Mathf.Max(0.01f, len);
                        Vector2 across = new Vector2(-forward.y, forward.x);

                        // A post on each side every 2.5 meters, short of the lane's end and clear of what
                        // is taken and of the lanes themselves; a rail joins two posts in a row.
                        Vector2 prev = Vector2.zero;
                        bool lastPlaced = false;
                        // Posts every 2.5 m, 1.5 m into the first stretch and 1.2 m
                        // into later ones, stopping 1.2 m short of each stretch's end.
                        for (float l = j == 1 ? 1.5f : 1.2f; l <= len - 1.2f; l += 2.5f)
                        {
                            Vector2 pole = a + forward * l + across * side * (width + 0.6f);
                            // Keeps the lane's last 2.5 m free of posts, and posts off every
                            // painted lane.
                            bool ok = along + l < total - 2.5f && PostFree(pole.x, pole.y) && OffLanes(pole.x, pole.y, width + 0.35f);
                            bool here = ok && (band > 0 || villageRandom!.NextDouble() < 0.35);
                            if (here) Pole(new Vector3(pole.x, Height(pole.x, pole.y) - 0.1f, pole.y), 1.2f, stage);
                            // A rail only between two placed posts in a row within one stretch;
                            // prev resets per stretch, so no rail crosses a corner.
                            if (here && lastPlaced && band > 0) Rail(new Vector3(prev.x, Height(prev.x, prev.y) + 0.85f, prev.y), new Vector3(pole.x, Height(pole.x, pole.y) + 0.85f, pole.y), stage);
                            prev = pole;
                            lastPlaced = here;
                        }

                        along += len;
                    }
                }
            }

        // A light beside the middle of a lane's longest stretch, if that stretch is long enough.
        int best = 1;
        // Squared lengths compare the same; a tie keeps the earlier stretch. Lane rejects fewer
        // than two points, so p[1] exists.
        for (int j = 2; j < p.Count; j++) if ((p[j] - p[j - 1]).sqrMagnitude > (p[best] - p[best - 1]).sqrMagnitude) best = j;
        Vector2 s0 = p[best - 1], s1 = p[best];
        if ((s1 - s0).magnitude >= 6f)
        {
            parent = stageGroups[2];
            Vector2 f = (s1 - s0).normalized;
            // Set to the stretch's left, past the lane's edge.
            Vector2 mid = (s0 + s1) * 0.5f + new Vector2(-f.y, f.x) * (width + (stone ? 1f : 1.3f));
            if (PostFree(mid.x, mid.y))
            {
                SpProp(PathLights[k % PathLights.Length], new Vector3(mid.x, Height(mid.x, mid.y), mid.y), 0f, false, -1, true);
            }
        }

        parent = save;
    }

    private static bool OffLanes(float x, float z, float within)
    {
        // Squared distances, so no square root per point.
        foreach (Vector2 q in pathPoints) if ((x - q.x) * (x - q.x) + (z - q.y) * (z - q.y) < within * within) return false;
        return true;
    }

    /// <summary>
    /// A post stands only outside every taken circle and every occupied footprint so far.
    /// </summary>
    private static bool PostFree(float x, float z)
    {
        foreach (Vector3 t in takenCircles)
            if ((x - t.x) * (x - t.x) + (z - t.y) * (z - t.y) < t.z * t.z) return false;

        foreach (Footprint fp in occupied)
        {
            // Turned by -Yaw into the footprint's frame, where Half holds the half-width in x and
            // half-length in z.
            Vector3 o = Quaternion.Euler(0f, -fp.Yaw, 0f) * new Vector3(x - fp.At.x, 0f, z - fp.At.y); // into its own frame
            if (Mathf.Abs(o.x) < fp.Half.x && Mathf.Abs(o.z) < fp.Half.y) return false;
        }

        return true;
    }

    /// <summary>A terrain paint of the given type and radius at a point on the ground.</summary>
    private static void SpPaint(float x, float z, float radius, TerrainModifier.PaintType paint)
    {
        GameObject go = new GameObject("IoV_Paint");
        go.transform.SetParent(groupAll, false);
        go.transform.localPosition = new Vector3(x, Height(x, z), z);

        TerrainModifier paintTool = go.AddComponent<TerrainModifier>();

        // Paint only: no leveling, no smoothing.
        paintTool.m_level = false;
        paintTool.m_smooth = false;
        // Paints cleared ground too, and at any height.
        paintTool.m_paintCleared = true;
        paintTool.m_paintHeightCheck = false;
        paintTool.m_paintType = paint;
        paintTool.m_paintRadius = radius;
        built++;
    }

    /// <summary>
    /// The home's pieces, from their local pose, placed onto the islet by the home's pose.
    /// </summary>
    internal static void SpiritHomeToIslet()
    {
        // Rebuilt from scratch, so calling again does not double the pieces.
        HomePieces.Clear();
        Quaternion turn = Quaternion.Euler(0f, homePose.Yaw, 0f);
        foreach (HomePiece h in homeLocal)
            HomePieces.Add(new HomePiece { Prefab = h.Prefab, At = homePose.At + turn * h.At, Yaw = homePose.Yaw + h.Yaw, AlongZ = h.AlongZ });
    }

    /// <summary>A plant on the meadow; a pickable one is kept to be placed later instead.</summary>
    private static void MeadowPlant(string name, float x, float z, float yaw, float sink)
    {
        if (!pickable.Contains(name)) { SpPlant(name, x, Height(x, z), z, yaw, sink); return; }
        // The sink is applied now, so the later placement uses At as it stands.
        MeadowPickables.Add(new HomePiece { Prefab = new[] { name }, At = new Vector3(x, Height(x, z) - sink, z), Yaw = yaw, Scale = 1f });
    }

    /// <summary>A spot for a soul under <paramref name="under"/>, of the given kind, numbered in order.</summary>
    private static SoulSpot SoulMark(Transform under, int kind)
    {
        GameObject go = new GameObject("IoV_Soul");
        go.transform.SetParent(under, false);
        SoulSpot m = go.AddComponent<SoulSpot>();
        m.kind = kind;
        // Indices follow call order; moving a call renumbers every later soul.
        m.index = soulCount++;
        return m;
    }

    /// <summary>A spot at a seat piece's seating side, <paramref name="along"/> meters from its center.</summary>
    private static SoulSpot SoulOn(GameObject seat, float along, bool feast, string holds = "")
    {
        if (seat == null) return null;
        SoulSpot spot = SoulMark(seat.transform, feast ? 1 : 0);
        spot.along = along;
        spot.holds = holds;
        return spot;
    }

    /// <summary>Marks a spot as talking, with the lines it speaks.</summary>
    private static void Talks(SoulSpot s, params string[] lines)
    {
        if (s == null) return;
        s.talks = true;
        s.lines = lines;
    }

    /// <summary>
    /// A spot at a place — turned to look along <paramref name="look"/> — holding <paramref name="holds"/>,
    /// with <paramref name="every"/> as its interval when above zero.
    /// </summary>
    private static SoulSpot SoulAt(Vector3 at, Vector3 look, string holds = "", float every = 0f)
    {
        SoulSpot m = SoulMark(parent, every > 0f ? 3 : 2);
        m.transform.localPosition = at;
        look.y = 0f;
        // A near-zero look falls back to +z, since LookRotation has no direction to turn to.
        m.transform.localRotation = Quaternion.LookRotation(look.sqrMagnitude > 1e-3f ? look.normalized : Vector3.forward);
        m.holds = holds;
        m.every = every;
        return m;
    }

    /// <summary>A spot that walks to its waypoints, pausing at each, and may loop back round.</summary>
    private static SoulSpot SoulWalk(float speed, float rest, bool loop, params Vector2[] route)
    {
        SoulSpot m = SoulMark(stageGroups[2], 4);
        m.route = new Vector3[route.Length];
        // Heights are read from the ground as it is when the route is marked.
        for (int j = 0; j < route.Length; j++) m.route[j] = new Vector3(route[j].x, Height(route[j].x, route[j].y), route[j].y);
        m.speed = speed;
        m.rest = rest;
        m.loop = loop;
        return m;
    }

    /// <summary>The local z of the point <paramref name="along"/> meters along a bench's seat axis.</summary>
    private static float SeatZ(GameObject bench, float along)
    {
        GameObject prop = Find(new[] { "piece_bench01" });
        // The axis comes from piece_bench01 whatever bench is passed, with x when that piece is
        // missing.
        Vector3 axis = prop != null ? SpiritHuman.SeatAxis(prop) : Vector3.right;
        Quaternion r = bench.transform.localRotation;
        return bench.transform.localPosition.z + (r * axis * along).z;
    }

    private static float SoulPick(int i, int salt)
    {
        uint h = unchecked((uint)i * 2654435761u + (uint)salt * 40503u);
        h ^= h >> 15;
        h *= 2246822519u;
        h ^= h >> 13;
        // Always 0 to 1 inclusive in 1024 steps, the same for the same i and salt.
        return (h & 1023) / 1023f;
    }

    /// <summary>
    /// A plant on the ground, sunk by <paramref name="sink"/> and turned by <paramref name="yaw"/>.
    /// </summary>
    private static GameObject SpPlant(string name, float x, float ground, float z, float yaw, float sink)
    {
        return SkyPivot(name, new Vector3(x, ground - sink, z), Quaternion.Euler(0f, yaw, 0f));
    }

    /// <summary>
    /// A game prop of the village's, the first of <paramref name="names"/> found: worn if asked, lit or made
    /// cold, handed to <paramref name="first"/> before anything else, its crafting station signs hidden,
    /// stripped, and moved to <paramref name="at"/> by its bounds.
    /// </summary>
    private static GameObject SpProp(string[] names, Vector3 at, float yaw = 0f, bool byTop = false, int wear = -1, bool lit = false, bool cold = false, Action<GameObject> first = null)
    {
        GameObject prefab = Find(names);
        if (prefab == null) { missing++; Plugin.Debug("Brim village: none of " + string.Join(", ", names)); return null; }
        GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
        go.name = prefab.name;
        go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        if (wear >= 0) Wear(go, wear);
        if (lit) LightFires(go);
        else if (cold) Cold(go);
        first?.Invoke(go);
        foreach (CraftingStation station in go.GetComponentsInChildren<CraftingStation>(true))
            foreach (GameObject marker in new[] { station.m_areaMarker, station.m_inUseObject })
                if (marker != null) marker.SetActive(false); // a station's own sign and its in-use haze
        Strip(go);
        // Zeroed so the bounds are taken at the origin before Move sets the place.
        go.transform.localPosition = Vector3.zero;
        Move(go, LocalBounds(go), at, byTop);
        built++;
        return go;
    }

    /// <summary>
    /// A seat piece turned so its seat faces along <paramref name="look"/>, placed as <see cref="SpProp"/>
    /// places the rest.
    /// </summary>
    private static GameObject SpSeat(string[] names, Vector3 at, Vector3 look)
    {
        Vector3 seat = SeatFacing(Find(names));
        // Still placed, with the yaw YawFor gives for a zero facing.
        if (seat == Vector3.zero) Plugin.Debug("Brim village: " + names[0] + " has no seat to face by");
        return SpProp(names, at, YawFor(seat, look), false);
    }

    /// <summary>Moves a piece along <paramref name="out_"/> so its outer face stands just short of the
    /// plane at <paramref name="plane"/>.</summary>
    private static GameObject SpAgainst(GameObject go, Vector3 out_, float plane)
    {
        if (go == null) return null;
        Bounds b = LocalBounds(go);
        // The box's farthest reach along out_. With out_ along x, center 0.2 and extent 0.5, it is
        // 0.7; a plane at 3 moves it by 2.27, so the face sits at 2.97.
        float rim = Vector3.Dot(b.center, out_) + Vector3.Dot(b.extents, new Vector3(Mathf.Abs(out_.x), Mathf.Abs(out_.y), Mathf.Abs(out_.z)));
        go.transform.localPosition += out_ * (Mathf.Abs(plane) - 0.03f - rim);
        return go;
    }
}
