using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// The village's furniture, tables, lights and square, built out of the
/// game's own pieces.
/// </summary>
internal static partial class IsletBuilder
{
    /// <summary>
    /// Which way the game's sconce leans out from its wall, measured once off
    /// a spawned copy: toward its flame, or else away from the middle of its
    /// snap points.
    /// </summary>
    private static Vector3 SconceLean()
    {
        if (sconceMeasured)
        {
            return sconceLean;
        }

        // Set before any measuring, so a missing or failed sconce is never measured again and
        // later calls just get the zero lean.
        sconceMeasured = true;
        GameObject exemplar = Find(SconceNames);
        if (exemplar == null)
        {
            Plugin.Log.LogWarning("Brim village: the game has no sconce (piece_walltorch); standing torches by the walls instead");
            return sconceLean;
        }

        // Anywhere, measured and destroyed again -- the lean falls out of which
        // bits are where, nothing to do with where it stands.
        Transform was = parent;
        // The clone is spawned under groupAll and the old parent is put back after, so the
        // measuring never lands in whichever house is being built.
        parent = groupAll;
        GameObject exemplarClone = SpProp(SconceNames, Vector3.zero, 0f, false, -1, true, false, null);
        parent = was;
        if (exemplarClone == null)
        {
            return sconceLean;
        }

        // All bounds and points below are in root space, so flame and bracket offsets are taken
        // against this same centre.
        Bounds body = LocalBounds(exemplarClone);

        // Where its flame is, out from its middle.
        Vector3 flame = Vector3.zero;
        Vector3 bracket = Vector3.zero;
        Light flameLight = exemplarClone.GetComponentInChildren<Light>(true);
        if (flameLight != null)
        {
            flame = root.transform.InverseTransformPoint(flameLight.transform.position) - body.center;
        }

        // Only the horizontal lean matters, so a flame high above the body doesn't count toward
        // it.
        flame.y = 0f;

        // Failing that, out from the middle of its snap points to its own middle.
        List<Vector3> points = SnapPoints(exemplar);
        // Snap points are read off the prefab, not the clone, then carried into root space through
        // the clone's transform.
        if (points.Count > 0)
        {
            Vector3 middle = Vector3.zero;
            foreach (Vector3 point in points)
            {
                middle += point;
            }

            middle /= points.Count;
            // This points from the snap points' middle, on the wall, out to the body's middle,
            // which is the way it sticks out.
            bracket = body.center - root.transform.InverseTransformPoint(exemplarClone.transform.TransformPoint(middle));
            bracket.y = 0f;
        }

        UnityEngine.Object.DestroyImmediate(exemplarClone);
        // The clone was counted as built when spawned; this takes it back off, since it's gone.
        built--;

        // Offsets under 5 cm are treated as no direction. The flame wins when both are clear, and
        // a zero lean means torches stand instead.
        sconceLean = flame.magnitude > 0.05f ? flame.normalized :
            bracket.magnitude > 0.05f ? bracket.normalized : Vector3.zero;
        Plugin.Debug($"Brim village: the sconce is {body.size:F2}; out from its middle to its flame {flame:F2}, " +
            $"from its {points.Count} snap points to its middle {bracket:F2}; leans out along {sconceLean:F2}");
        if (sconceLean == Vector3.zero)
        {
            Plugin.Log.LogWarning("Brim village: can't tell which way the sconce leans; standing torches by the walls instead");
        }

        return sconceLean;
    }

    /// <summary>Lays a thing along the x length instead of the z it's modelled on.</summary>
    private static void SpAlongX(GameObject go, Vector3 at)
    {
        if (go == null)
        {
            return;
        }

        Bounds b = LocalBounds(go);
        // Already at least as wide in x as in z, so it's left as it is.
        if (b.size.z <= b.size.x)
        {
            return;
        }

        // Turned a quarter, then zeroed and moved so it is re-based on its turned bounds rather
        // than the old ones.
        go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
        go.transform.localPosition = Vector3.zero;
        Move(go, LocalBounds(go), at, false);
    }

    /// <summary>Lays things back along one side wall from `from`, stopping before `to`.</summary>
    private static void Along(Thing[] things, float wall, float side, float from, float to)
    {
        // Back from each wall's door, table or bench outward.
        float back = from;
        // Counts tables only; each one's k is this plus 7, so tables along one wall are laid
        // differently from each other.
        int dishIndex = 0;
        foreach (Thing thing in things)
        {
            // The table's own yaw is ignored; SpAlongZ turns it to run along the wall instead.
            Vector3 start = new Vector3(wall * (side - 1f), 0f, back - 1f);
            GameObject go = SpProp(thing.Names, start, thing.Table ? 0f : thing.Yaw, false, -1,
                false, false, null);
            if (go == null)
            {
                continue;
            }

            if (thing.Table)
            {
                SpAlongZ(go, start);
            }

            // Against the wall, then back until its inner end is clear of
            // whatever came before it.
            SpAgainst(go, new Vector3(wall, 0f, 0f), side - 0.15f);
            Bounds b = LocalBounds(go);
            // Slides it so its inner end sits right at `back`.
            go.transform.localPosition += new Vector3(0f, 0f, back - b.max.z);
            b = LocalBounds(go);
            // Once a piece would reach past `to`, it and everything after it are left out. The
            // loop breaks, so a smaller later thing is never tried.
            if (b.min.z < to)
            {
                UnityEngine.Object.DestroyImmediate(go);
                built--;
                break;
            }

            // The next piece starts 0.35 m before this one's far end.
            back = b.min.z - 0.35f;

            // A table is laid, and gets a bench on its side away from the
            // wall, facing it.
            if (thing.Table)
            {
                SpLaid(go, dishIndex++ + 7);
                // The bench goes 0.7 m beyond the table's own width out from the wall, level with
                // its middle, facing the wall.
                SpSeat(new[] { "piece_bench01" },
                    new Vector3(wall * (side - 0.15f) - wall * (b.size.x + 0.7f), 0f, b.center.z),
                    new Vector3(wall, 0f, 0f));
            }
        }
    }

    /// <summary>What's out before each trade's building, by how it's got on.</summary>
    private static void Outside(Trade trade, int stage, float length, float width)
    {
        // Homes and buildings without a trade, and any at stage 0, get nothing outside.
        if (trade == Trade.None || trade == Trade.Home || stage == 0)
        {
            return;
        }

        // 0.15 m out from the house's half width. Pieces start 1 m further out, and Out then
        // pushes them flush to it.
        float wall = width * 0.5f + 0.15f;
        if (stage == 1)
        {
            // Just a woodpile by the wall while it's going up.
            Out(SpProp(new[] { "wood_stack" }, new Vector3(wall + 1f, 0f, 1f), 0f, false, -1,
                false, false, null), 1f, wall);
            return;
        }

        switch (trade)
        {
            case Trade.Smith:
                Out(SpProp(new[] { "wood_stack" }, new Vector3(wall + 1f, 0f, 1.5f), 0f, false, -1,
                    false, false, null), 1f, wall);
                Out(SpProp(new[] { "wood_core_stack", "wood_stack" }, new Vector3(wall + 1f, 0f, -1.4f), 0f, false, -1,
                    false, false, null), 1f, wall);
                break;
            case Trade.Weaver:
                // Beehives go on the other side (-1) from every other trade's pieces.
                Out(SpProp(new[] { "piece_beehive" }, new Vector3(-wall - 1f, 0f, 1.5f), 90f, false, -1,
                    false, false, null), -1f, wall);
                Out(SpProp(new[] { "piece_beehive" }, new Vector3(-wall - 1f, 0f, -0.5f), 90f, false, -1,
                    false, false, null), -1f, wall);
                break;
            case Trade.Fisher:
                Out(SpProp(new[] { "barrell" }, new Vector3(wall + 1f, 0f, -1.5f), 0f, false, -1,
                    false, false, null), 1f, wall);
                Out(SpProp(new[] { "wood_stack" }, new Vector3(wall + 1f, 0f, 1.2f), 90f, false, -1,
                    false, false, null), 1f, wall);
                break;
            case Trade.Brewer:
                foreach (float z in new[] { -2f, -0.8f, 0.4f })
                {
                    // Each barrel is turned by its own z, so the three stand at -80, -32 and 16
                    // degrees.
                    Out(SpProp(new[] { "barrell" }, new Vector3(wall + 1f, 0f, z), z * 40f, false, -1,
                        false, false, null), 1f, wall);
                }

                break;
        }
    }

    /// <summary>
    /// Pushes a piece out past the wall on its side, then down onto the
    /// ground under it, by the floor of the house it belongs to.
    /// </summary>
    private static void Out(GameObject go, float side, float wall)
    {
        if (go == null)
        {
            return;
        }

        Bounds b = LocalBounds(go);
        // The edge nearest the house: its min x on the +x side, its max x (mirrored) on the -x
        // side.
        float edge = side > 0f ? b.min.x : -b.max.x;
        // Leaves 0.12 m between that edge and the wall line.
        go.transform.localPosition += new Vector3(side * (wall + 0.12f - edge), 0f, 0f);

        // Down onto the ground under it, measured off the frame of the house
        // it's built with.
        foreach (FramePose pose in frames)
        {
            // Only the frame of the house now being built gives the ground; with no match the
            // piece stays at the house's floor height.
            if (pose.Frame != parent)
            {
                continue;
            }

            Bounds b2 = LocalBounds(go);
            // The piece's centre, carried from house space into world space by the frame's
            // position and yaw.
            Vector3 n = pose.At + Quaternion.Euler(0f, pose.Yaw, 0f) *
                        new Vector3(b2.center.x, 0f, b2.center.z);
            // The lowest ground within 0.4 of its longest side, sunk 5 cm, so no corner floats on
            // a slope. For a 2 m pile that's a 0.8 m radius.
            float floor = GroundMin(n.x, n.z, 0.4f * Mathf.Max(b2.size.x, b2.size.z)) - 0.05f;
            // How far its base has to move, relative to the frame's height, to sit on that ground;
            // a negative value drops it.
            float fall = floor - pose.At.y - b2.min.y;
            go.transform.localPosition += Vector3.up * fall;
            Plugin.Debug($"Brim village: {go.name} outside a house set on the ground, {fall:F2} m");
            break;
        }
    }

    /// <summary>What goes in a home, laid out against its walls.</summary>
    private static void HomePlan(float length, float width)
    {
        float along = length * 0.5f - 0.15f;
        float wall = width * 0.5f - 0.15f;
        // The plan is rebuilt from empty on every call.
        homeLocal.Clear();

        // A bed in under each side wall at the far end, and two chests along
        // one side.
        Vector3 bed = HomeSize("bed");
        Vector3 chest = HomeSize("piece_chest");
        // Beds are set in by their short side across and their long side along, whichever way the
        // model runs.
        float small = Mathf.Min(bed.x, bed.z);
        float big = Mathf.Max(bed.x, bed.z);
        foreach (float side in new[] { -1f, 1f })
        {
            homeLocal.Add(new HomePiece
            {
                Prefab = new[] { "bed" },
                At = new Vector3(side * (wall - small * 0.5f - 0.05f), 0f, along - big * 0.5f - 0.05f),
                AlongZ = true, Yaw = 180f
            });
        }

        // A chest with no real depth (5 cm or less) is treated as 0.8 m wide.
        float chestWidth = chest.z > 0.05f ? chest.z : 0.8f;
        // The first chest sits at FloorRise along the house and the second at -1.2 m.
        foreach (float depth in new[] { FloorRise, -1.2f })
        {
            homeLocal.Add(new HomePiece
            {
                Prefab = new[] { "piece_chest", "piece_chest_wood" },
                At = new Vector3(wall - chestWidth * 0.5f - 0.05f, 0f, depth),
                Yaw = -90f
            });
        }
    }

    /// <summary>A prefab's own width, or something a man's size if the game hasn't one.</summary>
    private static Vector3 HomeSize(string name)
    {
        GameObject prefab = Find(new[] { name });
        // With no prefab this falls back to a fixed 1.4 x 1 x 2.4 size.
        return prefab != null ? SpiritsIslet.OwnSize(prefab) : new Vector3(1.4f, 1f, 2.4f);
    }

    /// <summary>
    /// A light out before the door: one either side of a wide one, one on
    /// its outer side of a narrow one.
    /// </summary>
    private static void Doorway(float length, string[] light, bool lit)
    {
        if (light == null)
        {
            return;
        }

        // Doors over 3 m wide get two lights; a narrower one gets one, on the side its offset
        // already leans to, -1 when it's at 0.
        bool wide = doorWide > 3f;
        foreach (float side in wide ? new[] { -1f, 1f } : new[] { doorAt <= 0f ? -1f : 1f })
        {
            // Each light stands 0.7 m beyond the door's edge and 0.8 m out past the front wall.
            SpProp(light, new Vector3(doorAt + side * (doorWide * 0.5f + 0.7f), 0f, -length * 0.5f - 0.8f), 0f, false, -1,
                lit, !lit, null);
        }
    }

    /// <summary>`n` rocks, piles and bushes scattered over the floor, the same way each time.</summary>
    private static void Rubble(float length, float width, int n)
    {
        for (int i = 0; i < n; i++)
        {
            // All three draws come from villageRandom, so the same seed gives the same scatter.
            // Each spot is kept 1 m in from the walls.
            float x = (float)(villageRandom.NextDouble() - 0.5) * (width - 2f);
            float z = (float)(villageRandom.NextDouble() - 0.5) * (length - 2f);
            float yaw = (float)villageRandom.NextDouble() * 360f;
            // Cycles rock, pile, bush. Bushes fall on i = 2, 5, 8..., so i % 2 swaps between the
            // two bushes.
            switch (i % 3)
            {
                case 0:
                    // Sunk a little into the floor.
                    Sized(SpProp(new[] { "Rock_3", "rock1" }, new Vector3(x, -0.3f, z), yaw, false, -1,
                            false, false, null),
                        1.1f, new Vector3(x, -0.3f, z));
                    break;
                case 1:
                    SpProp(new[] { "wood_stack", "stone_pile" }, new Vector3(x, 0f, z), yaw, false, 2,
                        false, false, null);
                    break;
                default:
                    SpPlant(i % 2 == 0 ? "Bush01" : "Bush02_en", x, 0f, z, yaw, 0.1f);
                    break;
            }
        }
    }

    /// <summary>A woodpile in a back corner and a stone pile by the other side wall.</summary>
    private static void Piles(float length, float width)
    {
        SpProp(new[] { "wood_stack" }, new Vector3(-width * 0.5f + 1.2f, 0f, length * 0.5f - 1.5f), 90f, false, -1,
            false, false, null);
        SpProp(new[] { "stone_pile" }, new Vector3(width * 0.5f - 1.3f, 0f, 0f), 0f, false, -1,
            false, false, null);
    }

    /// <summary>Scales a thing so its longest side is `size`, its base on a point.</summary>
    private static void Sized(GameObject go, float size, Vector3 at)
    {
        if (go == null)
        {
            return;
        }

        Bounds b = LocalBounds(go);
        // The longest of all three sides, height included. Anything under 1 cm is left unscaled so
        // it never divides by near zero.
        float long_ = Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z));
        if (long_ > 0.01f)
        {
            go.transform.localScale *= size / long_;
        }

        // Re-based on the scaled mesh.
        go.transform.localPosition = Vector3.zero;
        Move(go, LocalBounds(go), at, false);
    }

    /// <summary>
    /// Lays one of the game's tables, whichever way along it stands: a feast
    /// down the middle of a long one and tankards round it, or on every other
    /// long one just rows of tankards. `k` paces what goes where so the
    /// tables come out different from each other.
    /// </summary>
    private static void SpLaid(GameObject table, int k)
    {
        if (table == null)
        {
            return;
        }

        Bounds bounds = LocalBounds(table);
        // Things sit on the solid top, which can be lower than the full bounds' top.
        float surface = SolidBounds(table).max.y;
        bool alongZ = bounds.size.z >= bounds.size.x;
        float run = Mathf.Max(bounds.size.x, bounds.size.z);
        float width = Mathf.Min(bounds.size.x, bounds.size.z);
        Vector3 middle = new Vector3(bounds.center.x, surface, bounds.center.z);

        // Every other long table gets two rows of tankards down its whole
        // length and nothing else.
        if (run >= 3f && k % 2 == 1)
        {
            int n = 0;
            for (float a = -run * 0.5f + 0.5f; a < run * 0.5f - 0.3f; a += 0.75f)
            {
                foreach (float c in new[] { -0.3f, 0.3f })
                {
                    Vector3 at = middle + (alongZ ? new Vector3(c * width, 0f, a) : new Vector3(a, 0f, c * width));
                    // Roughly one in five is the second tankard, with the first as its fallback
                    // when that one is missing.
                    SpQuiet(SpProp(new[] { (n + k) % 5 == 2 ? TankardNames[1] : TankardNames[0], TankardNames[0] },
                        at, k * 31f + n * 67f, false, -1, false, false, null));
                    n++;
                }
            }

            return;
        }

        // The feast down the table's middle when it's long enough, turned to
        // run along the table.
        if (run >= 3f)
        {
            string food = FeastNames[k % FeastNames.Length];
            if (Find(new[] { food }) == null)
            {
                // A feast the game lacks falls back to the first one.
                food = FeastNames[0];
            }

            GameObject fed = SpProp(new[] { food }, middle, 0f, false, -1, false, false, FullFeast);
            Bounds table1 = fed != null ? LocalBounds(fed) : new Bounds();
            // Turned a quarter when the feast's long side doesn't run the same way as the table's.
            if (fed != null && (table1.size.z >= table1.size.x) != alongZ)
            {
                fed.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * fed.transform.localRotation;
                fed.transform.localPosition = Vector3.zero;
                Move(fed, LocalBounds(fed), middle, false);
            }

            SpQuiet(fed);
        }

        // Tankards toward the ends on both sides, clear of the feast, thinned
        // on a short table.
        float outer = Mathf.Min(2.2f, run * 0.5f - 0.5f);
        // Up to 0.45 m out to either side, kept 0.3 m in from the table's edge.
        float side = Mathf.Min(0.45f, width * 0.5f - 0.3f);
        int i = 0;
        foreach (float end in new[] { -outer, outer })
        {
            foreach (float row in new[] { -side, side })
            {
                // On a short table, i = 1 and 3 are skipped, leaving two tankards on opposite
                // sides at opposite ends.
                if (run < 3f && i % 2 == 1)
                {
                    // A short table takes every other one only.
                    i++;
                    continue;
                }

                Vector3 at = middle + (alongZ ? new Vector3(row, 0f, end) : new Vector3(end, 0f, row));
                SpQuiet(SpProp(new[] { (i + k) % 4 == 3 ? TankardNames[1] : TankardNames[0], TankardNames[0] },
                    at, k * 47f + i * 83f, false, -1, false, false, null));
                i++;
            }
        }
    }

    /// <summary>
    /// A hall's table set with its feast down the middle, dishes and
    /// tankards beyond it toward either end, and tankards down the long sides
    /// where there's room beside the feast.
    /// </summary>
    private static void SpFeastTable(GameObject table, int k)
    {
        if (table == null)
        {
            return;
        }

        Bounds bounds = LocalBounds(table);
        float surface = SolidBounds(table).max.y;
        bool alongZ = bounds.size.z >= bounds.size.x;
        float run = Mathf.Max(bounds.size.x, bounds.size.z);
        float width = Mathf.Min(bounds.size.x, bounds.size.z);
        Vector3 middle = new Vector3(bounds.center.x, surface, bounds.center.z);

        // The feast down the middle, set along the table's long way; its own
        // size says how much room is left round it.
        string food = FeastNames[k % FeastNames.Length];
        if (Find(new[] { food }) == null)
        {
            food = FeastNames[0];
        }

        GameObject fed = SpProp(new[] { food }, middle, 0f, false, -1, false, false, FullFeast);
        // Used when the feast fails to spawn: a 3.5 m by 1 m space kept clear.
        float half = 1.75f;
        float across = 0.5f;
        if (fed != null)
        {
            Bounds b = LocalBounds(fed);
            if ((b.size.z >= b.size.x) != alongZ)
            {
                fed.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * fed.transform.localRotation;
                fed.transform.localPosition = Vector3.zero;
                Move(fed, LocalBounds(fed), middle, false);
                b = LocalBounds(fed);
            }

            // Half lengths, taken after any turn, so they follow the table's own axes.
            half = alongZ ? b.extents.z : b.extents.x;
            across = alongZ ? b.extents.x : b.extents.z;
            SpQuiet(fed);
        }

        float end = run * 0.5f - 0.2f;
        float row = width * 0.5f - 0.12f;
        // Dishes go up to 0.35 m off the middle line; tankards, further out, up to 0.45 m.
        float pitch = Mathf.Min(0.35f, row - 0.25f);
        float cup = Mathf.Min(0.45f, row - 0.1f);
        int i = 0;
        foreach (float end_ in new[] { -1f, 1f })
        {
            // Dishes just past the feast's ends, tankards past them, each
            // only where the table still reaches.
            float seat = half + 0.4f;
            // Dishes go 0.4 m past the feast's end and tankards 0.65 m past those. Each is placed
            // only if it still clears the table's end, with 0.25 or 0.1 m to spare.
            float wing = seat + 0.65f;
            if (seat + 0.25f < end)
            {
                foreach (float s in new[] { -pitch, pitch })
                {
                    SpQuiet(SpProp(TableFood[(k * 3 + i) % TableFood.Length], OnBoard(middle, alongZ, end_ * seat, s),
                        k * 53f + i * 71f, false, -1, false, false, null));
                    i++;
                }
            }

            if (wing + 0.1f < end)
            {
                foreach (float s in new[] { -cup, cup })
                {
                    SpQuiet(SpProp(new[] { (i + k) % 4 == 3 ? TankardNames[1] : TankardNames[0], TankardNames[0] },
                        OnBoard(middle, alongZ, end_ * wing, s), k * 47f + i * 83f, false, -1, false, false, null));
                    i++;
                }
            }
        }

        // Tankards down both long sides, in the room left between the feast
        // and the table's edge.
        float free = row - across;
        if (free > 0.2f)
        {
            // Every 0.8 m along the feast from 0.4 m in at each end. A 3.5 m feast gives z =
            // -1.35, -0.55, 0.25, 1.05.
            for (float z = -half + 0.4f; z <= half - 0.39f; z += 0.8f)
            {
                foreach (float s in new[] { -1f, 1f })
                {
                    SpQuiet(SpProp(new[] { TankardNames[0] }, OnBoard(middle, alongZ, z, s * (across + free * 0.5f)),
                        k * 29f + i * 61f, false, -1, false, false, null));
                    i++;
                }
            }
        }

        Plugin.Debug($"Brim village: a hall table {run:F1} x {width:F1} m, its feast {half * 2f:F1} x {across * 2f:F1} m, " +
            $"{i} dishes and drinks round it");
    }

    /// <summary>A point on a table's deck, `along` along it and `across` it, on whichever way round the table stands.</summary>
    private static Vector3 OnBoard(Vector3 middle, bool alongZ, float along, float across)
    {
        return middle + (alongZ ? new Vector3(across, 0f, along) : new Vector3(along, 0f, across));
    }

    /// <summary>
    /// Shows the first of `names` that has an attach point on one of the
    /// game's item stands against a wall: `n` points from the middle to the
    /// wall, `inner` is how far out the wall's face is, `y` the height and
    /// `along` how far along the wall.
    /// </summary>
    private static GameObject SpOnStand(string[] names, Vector3 n, float inner, float y, float along)
    {
        Transform itemAttach = null;
        string chosen = null;
        foreach (string name in names)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            // Only a prefab with an "attach" child can be shown; the first that has one is chosen.
            itemAttach = (prefab != null ? prefab.transform.Find("attach") : null);
            if (itemAttach != null)
            {
                chosen = name;
                break;
            }
        }

        if (itemAttach == null)
        {
            Plugin.Debug($"Brim village: none of {string.Join(", ", names)} can be shown on a stand");
            return null;
        }

        // Along the wall is z for a side wall (n along x) and x for a front or back wall.
        Vector3 along_ = Mathf.Abs(n.x) > 0.5f ? Vector3.forward : Vector3.right;
        Transform attach = null;
        Vector3 at = n * (inner - 0.06f) + along_ * along + Vector3.up * y;
        // The stand's attach point is read while it spawns. It stays null if the spawned thing has
        // no ItemStand.
        GameObject stand = SpProp(new[] { "itemstand" }, at, 0f, false, -1, false, false, go =>
        {
            ItemStand add = go.GetComponent<ItemStand>();
            if (add != null)
            {
                attach = add.m_attachOther;
            }
        });
        if (stand == null)
        {
            return null;
        }

        // Turned a quarter round when it reaches further out from the wall
        // than it runs along it.
        Bounds own = LocalBounds(stand);
        // How far it reaches out from the wall, set against how far it runs along the wall, to
        // decide the quarter turn.
        float widthAcross = Vector3.Dot(own.size, Abs(n));
        Bounds item = LocalBounds(stand);
        if (widthAcross > Vector3.Dot(item.size, along_))
        {
            stand.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) *
                                            stand.transform.localRotation;
            stand.transform.localPosition = Vector3.zero;
            Move(stand, LocalBounds(stand), at, false);
        }

        // Turned about when its attach point is on the wall's side of it, so
        // what it shows faces into the room.
        if (attach != null)
        {
            Vector3 local = root.transform.InverseTransformPoint(attach.position);
            Bounds s = LocalBounds(stand);
            // An attach point lying toward the wall means the stand faces it, so it is turned half
            // round and re-based at the same spot.
            if (Vector3.Dot(local - s.center, n) > 0f)
            {
                stand.transform.localRotation = Quaternion.Euler(0f, 180f, 0f) * stand.transform.localRotation;
                stand.transform.localPosition = Vector3.zero;
                Move(stand, LocalBounds(stand), at, false);
            }
        }

        Bounds item2 = LocalBounds(stand);
        // Pushes it along n until the wall-side face of its bounds sits exactly at `inner`.
        stand.transform.localPosition += n * (inner - (Vector3.Dot(item2.center, n) + Vector3.Dot(item2.extents, Abs(n))));
        string hung = n.x > 0.5f ? "right" : n.x < -0.5f ? "left" : n.z > 0.5f ? "back" : "front";

        // A copy of the item's own attach model, hung on the stand's attach
        // point, or just before the stand when it has none.
        Transform host = attach != null ? attach : stand.transform;
        // The item's "attachobj" model when it has one, else the whole attach child.
        Transform shown = itemAttach.Find("attachobj");
        GameObject piece = UnityEngine.Object.Instantiate(
            shown != null ? shown.gameObject : itemAttach.gameObject, host, false);
        // Without an attach point the copy hangs 0.15 m before the stand's own origin.
        piece.transform.localPosition = attach != null ? itemAttach.localPosition : new Vector3(0f, 0f, 0.15f);
        piece.transform.localRotation = itemAttach.localRotation;
        piece.transform.localScale = itemAttach.localScale;
        piece.SetActive(true);
        // The copy is stripped and quietened so it's only for show and takes no hits or effects.
        Strip(piece);
        SpQuiet(piece);
        piece.name = "IoV_OnStand:" + chosen;
        // Counted by hand because it was instantiated directly, not through SpProp.
        built++;
        Plugin.Debug($"Brim village: {chosen} on a stand by the hall's {hung} wall, {along:F1} m along");
        return piece;
    }

    private static Vector3 Abs(Vector3 v)
    {
        return new Vector3(Mathf.Abs(v.x), Mathf.Abs(v.y), Mathf.Abs(v.z));
    }

    /// <summary>A banner flat against a wall, its top at `top`, `along` along the wall.</summary>
    private static GameObject SpBannerOn(string name, Vector3 n, float inner, float top, float along)
    {
        Vector3 alongWall = Mathf.Abs(n.x) > 0.5f ? Vector3.forward : Vector3.right;
        Vector3 at = n * (inner - 0.1f) + alongWall * along + Vector3.up * top;
        // Falls back to the first game banner when `name` is missing.
        GameObject banner = SpProp(new[] { name, "piece_banner01" }, at, 0f, true, -1, false, false, null);
        if (banner == null)
        {
            return null;
        }

        // Turned a quarter round when it stands out from the wall rather
        // than along it, then back against the wall.
        Bounds b = LocalBounds(banner);
        if (Vector3.Dot(b.size, Abs(n)) > Vector3.Dot(LocalBounds(banner).size, alongWall))
        {
            banner.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * banner.transform.localRotation;
            banner.transform.localPosition = Vector3.zero;
            Move(banner, LocalBounds(banner), at, true);
        }

        Bounds placed = LocalBounds(banner);
        // Its wall-side face goes flush at `inner`, as with the item stand.
        banner.transform.localPosition += n * (inner - (Vector3.Dot(placed.center, n) + Vector3.Dot(placed.extents, Abs(n))));
        return banner;
    }

    /// <summary>A lit hearth laid along z.</summary>
    private static GameObject Hearth(Vector3 at)
    {
        GameObject hearth = SpProp(new[] { "hearth" }, at, 0f, false, -1, true, false, null);
        SpAlongZ(hearth, at);
        return hearth;
    }

    /// <summary>
    /// A cooking station over a fire, its meat put on as it's spawned --
    /// `items` when given, else the usual. It runs along the fire, or along
    /// z when `alongZ`.
    /// </summary>
    private static void SpSpit(GameObject fire, int k, string[] items = null, bool alongZ = false)
    {
        if (fire == null)
        {
            return;
        }

        Bounds bounds = LocalBounds(fire);
        Vector3 at = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);

        // An iron station over a hearth, the plain one over anything else.
        bool iron = fire.name.StartsWith("hearth");
        GameObject piece = SpProp(iron ? new[] { "piece_cookingstation_iron", "piece_cookingstation" } :
            new[] { "piece_cookingstation" }, at, 0f, false, -1, false, false, go =>
        {
            // The meat goes on in the spawn callback, during spawning rather than after.
            if (items == null)
            {
                Meat(go, k);
            }
            else
            {
                MeatOn(go, items, k);
            }
        });
        if (piece == null)
        {
            return;
        }

        // Turned a quarter round when its long side doesn't already run the
        // way it should.
        Bounds pieceBounds = LocalBounds(piece);
        // With alongZ it's turned whenever it's wider in x. Otherwise it's turned when its long
        // way differs from the fire's.
        bool width = alongZ ? pieceBounds.size.x > pieceBounds.size.z :
            (pieceBounds.size.x > pieceBounds.size.z) != (bounds.size.x > bounds.size.z);
        if (width)
        {
            piece.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * piece.transform.localRotation;
            piece.transform.localPosition = Vector3.zero;
            Move(piece, LocalBounds(piece), at, false);
        }
    }

    /// <summary>Takes a shown thing's colliders away and stops its particles.</summary>
    private static void SpQuiet(GameObject go)
    {
        if (go == null)
        {
            return;
        }

        // Removed now, not at frame end, so the colliders are gone before anything later measures
        // or places around them.
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            UnityEngine.Object.DestroyImmediate(c);
        }

        foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Both emission and the renderer are switched off, so particles already alive stop
            // showing too.
            var e = p.emission;
            e.enabled = false;
            ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
            if (r != null)
            {
                r.enabled = false;
            }
        }
    }

    /// <summary>
    /// The village square: a paved stone floor, bushes round it at the first
    /// stage, and from the third a lit bonfire ringed by benches with a few
    /// folk sitting on them. Returns the floor's height.
    /// </summary>
    private static float Square()
    {
        // Stone floors on the paving, raised a little off the lowest ground
        // under them.
        parent = groupAll;
        // Paints an 8 m area; the floor tiles cover 6 x 6 m of it.
        SpPaint(0f, 0f, 8f, TerrainModifier.PaintType.Paved);
        // Lowest ground within 3.5 m, so no tile corner hangs in the air; the top is raised 0.3 m
        // off it.
        float from = GroundMin(0f, 0f, 3.5f);
        float top = from + 0.3f;
        // x and z step -2, 0, 2, which makes nine 2 x 2 m tiles centred on the square. The 2.01
        // bound keeps the last step from dropping out to float error.
        for (float x = -2f; x <= 2.01f; x += 2f)
        {
            for (float z = -2f; z <= 2.01f; z += 2f)
            {
                SpProp(new[] { "stone_floor_2x2" }, new Vector3(x, top, z), 0f, true, -1, false, false, null);
            }
        }

        for (int stage = 0; stage < 3; stage++)
        {
            // Each stage's pieces go into their own group.
            parent = stageGroups[stage];
            if (stage == 0)
            {
                // Bushes round the square, on the ground.
                for (int i = 0; i < 5; i++)
                {
                    // Five bushes, 72 degrees apart, 6 m out, turned 20 degrees off the axes.
                    float angle = i * 72f + 20f;
                    Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 6f);
                    at.y = Height(at.x, at.z);
                    SpPlant(i % 2 == 0 ? "Bush01" : "Bush02_en", at.x, at.y, at.z, angle, 0.1f);
                }
            }

            if (stage >= 2)
            {
                // The town's fire, a bit bigger than the game's own, re-set
                // on its own bounds after scaling.
                GameObject fire = SpProp(new[] { "bonfire", "fire_pit" }, new Vector3(0f, top, 0f), 0f, false, -1, true,
                    false, null);
                if (fire != null)
                {
                    // Scaled 1.4 times, then re-based so it stays on the paving at `top`.
                    fire.transform.localScale *= 1.4f;
                    fire.transform.localPosition = Vector3.zero;
                    Move(fire, LocalBounds(fire), new Vector3(0f, top, 0f), false);
                }

                // Eight benches round it facing in, some with folk on them.
                for (int k = 0; k < 8; k++)
                {
                    // Benches 45 degrees apart, 5.5 m out, offset 22.5 degrees so none sits on an
                    // axis.
                    float angle = k * 45f + 22.5f;
                    Vector3 at = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, 5.5f);
                    at.y = Height(at.x, at.z);
                    // Each faces the fire at the middle.
                    GameObject bench = SpSeat(new[] { "piece_bench01" }, at, -at.normalized);
                    if (k == 0)
                    {
                        // Only the first bench's soul talks, with these two lines.
                        SoulSpot talker = SoulOn(bench, 0f, false, "");
                        if (talker != null)
                        {
                            talker.talks = true;
                            talker.lines = new[] { "$iov_brimsoul_talk5", "$iov_brimsoul_talk2" };
                        }
                    }

                    if (k == 3)
                    {
                        SoulOn(bench, 0f, false, "Tankard");
                    }

                    if (k == 6)
                    {
                        // Two folk share this bench, 0.55 m either side of its middle.
                        SoulOn(bench, -0.55f, false, "");
                        SoulOn(bench, 0.55f, false, "");
                    }
                }
            }
        }

        return top;
    }
}
