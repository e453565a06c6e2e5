using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim;

// The buildings of the village on the Brim island, laid from Valheim's own pieces.
internal static partial class IsletBuilder
{
    // Stone footings along the border of a rotated rectangle, stacked down to the ground below it.
    private static void Footing(float length, float width, Vector3 pose, Quaternion turn)
    {
        Vector3 piece = Size(Stone);
        List<Vector3> spots = new();
        for (float z = -length * 0.5f + piece.x * 0.5f; z < length * 0.5f; z += piece.x)
        {
            spots.Add(new Vector3(-width * 0.5f, 0f, z));
            spots.Add(new Vector3(width * 0.5f, 0f, z));
        }
        for (float x = -width * 0.5f + piece.x * 0.5f; x < width * 0.5f; x += piece.x)
        {
            spots.Add(new Vector3(x, 0f, -length * 0.5f));
            spots.Add(new Vector3(x, 0f, length * 0.5f));
        }

        foreach (Vector3 spot in spots)
        {
            Vector3 point = pose + turn * spot;
            float gap = pose.y - Height(point.x, point.z);
            // Level ground needs no footing, and no more run than the ground actually misses.
            if (gap < 0.12f) continue;
            bool side = Mathf.Abs(Mathf.Abs(spot.x) - width * 0.5f) < 0.01f;
            // Pieces go down until the ground is covered. With gap 0.5 and rise 1, one piece sits
            // at -1.
            for (float drop = -piece.y; drop > -gap - piece.y; drop -= piece.y)
                Wall(Stone, piece, new Vector3(spot.x, drop, spot.z), Inward(spot.x, spot.z, side), 0, piece.x, piece.y);
        }
    }

    private static GameObject Pole(Vector3 foot, float height, int wear)// A pole (one of Valheim's own), grounded at its foot.
    {
        string[] one = new[] { "darkwood_pole4", "wood_pole4" };
        GameObject m = SpProp(one, foot, 0f, false, wear, false, false);
        if (m == null) return null;
        Bounds from = LocalBounds(m);// Stretched to the height: the pole keeps its girth.
        // The 0.1 floor stops a flat or empty mesh from dividing by nothing.
        m.transform.localScale = Vector3.Scale(m.transform.localScale, new Vector3(1f, height / Mathf.Max(0.1f, from.size.y), 1f));
        m.transform.localPosition = Vector3.zero;
        Move(m, LocalBounds(m), foot);
        return m;
    }

    // The yaw of a wall piece: the long sides face outward (+-x), the ends face across the plot.
    private static float Inward(float x, float z, bool side) => side ? (x > 0f ? 90f : -90f) : (z < 0f ? 180f : 0f);

    private static GameObject Wall(string name, Vector3 size, Vector3 at, float yaw, int wear, float w, float h)
    {
        GameObject m = SpProp(new[] { name }, at, yaw, false, wear, false, false);
        if (m == null) return null;
        // Thicker pieces are squashed to Thin; thinner ones keep their depth.
        float depth = size.z > Thin + 0.04f ? Thin / size.z : 1f;
        // A piece that already fits keeps its own scale and place.
        if (Mathf.Abs(w - size.x) < 0.01f && Mathf.Abs(h - size.y) < 0.01f && depth >= 1f) return m;
        m.transform.localScale = new Vector3(w / size.x, h / size.y, depth);
        m.transform.localPosition = Vector3.zero;
        // Scaling shifts the bounds off the point, so they are measured again and set back on it.
        Move(m, LocalBounds(m), at);
        return m;
    }

    private static void Walls(float length, float width, string[] rows, int stage)
    {
        // Stage 1 gets wear 1, stage 0 wear 2, and any other stage none.
        int wear = stage == 1 ? 1 : stage == 0 ? 2 : 0;
        float at = 0f;
        float left = doorAt - doorWide * 0.5f, right = doorAt + doorWide * 0.5f;// The doorway's edges.
        for (int course = 0; course < rows.Length; course++)
        {
            Vector3 size = Size(rows[course]);// The run and the rise come from the piece itself.
            double drop = stage == 0
                ? (course == 0 ? 0.10 : course == rows.Length - 1 ? 0.55 : 0.30)
                : 0.0;// Only stage 0 leaves random gaps, most of them in the top course.
            foreach (float side in new[] { -width * 0.5f, width * 0.5f })// The long sides
                for (float z = -length * 0.5f + size.x * 0.5f; z < length * 0.5f; z += size.x)
                    if (villageRandom.NextDouble() >= drop)
                        Wall(rows[course], size, new Vector3(side, at, z), Inward(side, z, true), wear, size.x, size.y);

            foreach (float face in new[] { -length * 0.5f, length * 0.5f })       
                for (float x = -width * 0.5f + size.x * 0.5f; x < width * 0.5f; x += size.x)//The ends
                {                    
                    float x0 = x - size.x * 0.5f, x1 = x + size.x * 0.5f;
                    // Only the end at -length/2 has the door, and only courses that start below
                    // its top.
                    bool open = face < 0f && at < doorHigh - 0.05f && x1 > left + 0.01f && x0 < right - 0.01f;
                    if (!open) { if (villageRandom.NextDouble() >= drop) Wall(rows[course], size, new Vector3(x, at, face), Inward(x, face, false), wear, size.x, size.y); continue; }
                    
                    // For x0 -1 and left -0.5, the part is 0.5 wide and centred at -0.75. Pieces
                    // that meet the doorway never get random gaps.
                    if (left - x0 > 0.05f)//The piece over the doorway is cut down to what lies beside it, each part stretched to fill its gap
                        Wall(rows[course], size, new Vector3((x0 + left) / 2f, at, face), Inward(x, face, false), wear, left - x0, size.y);
                    if (x1 - right > 0.05f)
                        Wall(rows[course], size, new Vector3((right + x1) / 2f, at, face), Inward(x, face, false), wear, x1 - right, size.y);
                    
                    float upper = at + size.y;// and the lintel fills what is left above the doorway.
                    if (upper > doorHigh + 0.05f)
                    { float lo = Mathf.Max(x0, left), hi = Mathf.Min(x1, right);
                        Wall(rows[course], size, new Vector3((lo + hi) / 2f, doorHigh, face), Inward(x, face, false), wear, hi - lo, upper - doorHigh); }
                }
            at += size.y;
        }
    }

    private static float DoorX(float width, float piece)// The piece centre nearest the middle of the width.
    {
        float at = 0f, best = float.MaxValue;
        for (float x = -width * 0.5f + piece * 0.5f; x < width * 0.5f; x += piece)
            if (Mathf.Abs(x) < best - 0.01f) { best = Mathf.Abs(x); at = x; }
        return at;
    }

    // Plank gables on both ends, laid in narrow strips that rise towards the middle.
    private static void Gables(float length, float width, float wallTop, int wear)
    {
        float reach = width * 0.5f + 0.15f, piece = 0.5f;
        Vector3 plankSize = Size(Planks);
        foreach (float end in new[] { -length * 0.5f, length * 0.5f })
            for (float x = -reach + piece * 0.5f; x < reach; x += piece)
            {
                // The strips fall 0.5 per 0.5 step, a 45° slope. For width 4, reach is 2.15 and
                // the strip at -1.4 rises 0.6, while the outermost strip (0.1) is dropped.
                float rise = reach - (Mathf.Abs(x) + piece * 0.5f) + 0.10f;
                if (rise < 0.15f) continue;
                Wall(Planks, plankSize, new Vector3(x, wallTop, end), Inward(x, end, false), wear, piece, rise);
            }
    }

    private static void SpRoof(string shingle, string capName, float beamTop, float beamOuter, float start, float end)
    {
        GameObject one = Find(new[] { shingle });
        GameObject capPiece = Find(new[] { capName });
        if (one == null) return;
        Vector3 fall = Downhill(one);
        // Turns the piece's downhill direction to face outward on each side; with no downhill
        // found, ±90 is assumed.
        float left = fall != Vector3.zero ? YawFor(fall, Vector3.left) : 90f;
        float right = fall != Vector3.zero ? YawFor(fall, Vector3.right) : -90f;
        List<Vector3> edges = SnapPoints(one);
        if (edges.Count < 4) { Plugin.Log.LogWarning("Brim village: " + shingle + " has " + edges.Count + " snap points; no roof"); return; }

        float run = 1f, spacing = 2f;

        float first = start, last = end;

        foreach (float side in new[] { -1f, 1f })
        {
            Quaternion look = Quaternion.Euler(0f, side < 0f ? left : right, 0f);
            Edges(edges, look, out Vector3 low, out Vector3 high, out float far);
            Vector3 across = high - low;
            float reach = Mathf.Abs(across.x), rise = across.y;
            // A piece too small to measure ends the whole roof, cap included, not just this side.
            if (reach < 0.2f || rise < 0.2f || far < 0.2f) return;
            spacing = far; run = rise / reach;
            // The rows centre on the span plus a metre of eave each end. For start -3, end 3 and
            // spacing 2, (6 + 2) / 2 gives 4 rows at -3, -1, 1, 3; the -0.01 keeps an exact fit
            // from adding a fifth.
            int rows = Mathf.Max(1, Mathf.CeilToInt((end - start + 2f) / spacing - 0.01f)); // The rows centre on the length plus the eaves.
            first = (start + end) * 0.5f - (rows - 1) * spacing * 0.5f;
            // Last sits half a spacing past the final centre, so float drift in the loops below
            // neither drops nor adds a row.
            last = first + (rows - 0.5f) * spacing;
            int courses = Mathf.Max(1, Mathf.RoundToInt(beamOuter / reach));// Laid over the rise: one course starts at the beam, and a deep slope goes up in several.
            // Each course steps in by the piece's reach and up by its rise; the rotated snap
            // midpoint is subtracted so that midpoint, not the pivot, lands on the spot.
            for (int course = 0; course < courses; course++)

                for (float at = first; at < last; at += spacing)
                    SkyPivot(shingle, new Vector3(side * beamOuter, beamTop, at) + new Vector3(-side * reach, rise, 0f) * course - look * Mid(edges, true), look);
        }

        List<Vector3> capEdges = capPiece != null ? SnapPoints(capPiece) : new List<Vector3>();
        if (capEdges.Count < 2) return;// No cap piece to lay along the ridge.

        Quaternion ridge = Quaternion.Euler(0f, left, 0f);
        Vector3 seam = Mid(capEdges, true);
        float half = 0f;
        foreach (Vector3 cap in capEdges) half = Mathf.Max(half, Mathf.Abs((ridge * cap).x - (ridge * seam).x));
        // The slope is carried on from the beam to within the cap's half width of the ridge, so
        // the cap sits on the top shingles.
        float height = beamTop + (beamOuter - half) * run;
        for (float at = first; at < last; at += spacing)
            SkyPivot(capName, new Vector3(0f, height, at) - ridge * seam, ridge);
    }

    private static Thing T(float yaw, params string[] names) => new Thing { Names = names, Yaw = yaw };
    private static Thing Table(params string[] names) => new Thing { Names = names, Table = true };
}
