using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using J = Jotunn.Managers.PrefabManager;

namespace IslandsOfValheim
{
  internal static partial class IsletBuilder
  {
    // A dark-wood pole stood at its foot and scaled to the given height.
    private static GameObject Pillar(Vector3 foot, float height)
    {
      GameObject pole = SkyProp("darkwood_pole4", foot, Vector3.zero, false); if (pole == null) return null;
      Bounds bounds = SkyBounds(pole);
      // Divides by the bounds' height, floored at 0.1 so a flat or empty bounds can't blow the
      // scale up. Put then sets the foot again, because scaling about the pivot moves the base.
      pole.transform.localScale *= height / Mathf.Max(0.1f, bounds.size.y);
      Put(pole, foot, false);
      return pole;
    }

    // The roof: rows of shingles on both sides from the beams' top outer edge up towards the middle,
    // spaced by the pitch read from the shingle's snap points, and a row of caps along the ridge.
    // Falls back to a fixed grid where the shingle has too few snap points.  Returns the top of the
    // caps, or NaN where none were placed.
    private static float Roof(float beamTop, float beamOuter, float start = 4f, float end = 40f, string shingle = DarkRoof, string capName = DarkCap, float cx = 0f)
    {
      float top = float.NaN;
      GameObject src = J.Instance.GetPrefab(shingle), cap = J.Instance.GetPrefab(capName);
      if (src == null) return top;
      List<Vector3> snaps = SnapPoints(src);
      Vector3 down = Downhill(src), bySnaps = SnapDownhill(snaps);
      // For any shingle but DarkRoof, the snap points decide the downhill way when the collider
      // gives none or points more than about 45 degrees away (dot below 0.7).
      if (shingle != DarkRoof && bySnaps != Vector3.zero && (down == Vector3.zero || Vector3.Dot(down, bySnaps) < 0.7f))
      {
        Plugin.Debug("Valhalla: " + shingle + " runs down " + bySnaps.ToString("F2") + " by its snap points (its collider said " + down.ToString("F2") + ")");
        down = bySnaps;
      }
      // With no downhill way known, the sides take a fixed yaw of 90 and -90.
      float yawL = down != Vector3.zero ? YawFor(down, Vector3.left) : 90f;
      float yawR = down != Vector3.zero ? YawFor(down, Vector3.right) : -90f;
      // With fewer than four snap points, no lower and upper edge can be told apart. The grid also
      // lays its own caps, but still returns NaN.
      if (snaps.Count < 4)
      {
        Plugin.Log.LogWarning("Valhalla: the shingle has " + snaps.Count + " snap points; roof by the grid");
        RoofByGrid(beamTop + 0.3f, yawL, yawR, start, end, beamOuter);
        return top;
      }
      int rows = 0; float slope = 1f, along = 2f, up = 2f, run = 2f;
      foreach (float side in new float[] { -1f, 1f })
      {
        Quaternion turn = Quaternion.Euler(0f, side < 0f ? yawL : yawR, 0f);
        Vector3 lower, upper; float width;
        Edges(snaps, turn, out lower, out upper, out width);
        Vector3 rise = upper - lower;
        // Run, rise and width are read again for each side, so the log and the ridge below use the
        // right side's values.
        run = Mathf.Abs(rise.x); up = rise.y; along = width;
        if (run < 0.2f || up < 0.2f || along < 0.2f) { Plugin.Log.LogWarning("Valhalla: the shingle's snap points don't make a slope"); return top; }
        slope = up / run;
        // Enough rows to climb from the eave to the middle, e.g. beamOuter 4 and run 1.5 give
        // round(2.67) = 3 rows.
        rows = Mathf.Max(1, Mathf.RoundToInt(beamOuter / run));
        // Each row starts one unit before start and ends past end, e.g. start 4, end 40 and along
        // 2 give z = 4, 6, ... 40, which is 19 pieces.
        for (int r = 0; r < rows; r++)
          for (float z = start - 1f + along * 0.5f; z < end + 1f; z += along)
          {
            // Row r steps in by run and up by up from the eave at (cx ± beamOuter, beamTop), so
            // each row's lower edge meets the row below at its upper edge.
            Vector3 at = new Vector3(cx + side * beamOuter, beamTop, z) + new Vector3(-side * run, up, 0f) * r;
            // Takes off the turned lower-edge centre, so the shingle's lower snap points sit at
            // the spot rather than its pivot.
            SkyPivot(shingle, at - turn * Mid(snaps, true), turn);
          }
      }
      Plugin.Debug("Valhalla: roof by snap points: " + rows + " rows a side, each " + run.ToString("F2") + " in and " + up.ToString("F2") + " up, " + along.ToString("F2") + " along; from the beams' top outer edge at " + beamOuter.ToString("F2") + ", " + beamTop.ToString("F2"));
      List<Vector3> capSnaps = cap != null ? SnapPoints(cap) : new List<Vector3>();
      if (capSnaps.Count < 2) return top;
      Quaternion capTurn = Quaternion.Euler(0f, yawL, 0f);
      Vector3 capLow = Mid(capSnaps, true);
      float half = 0f;
      // The cap's half-span across the ridge is the farthest reach of its snap points from its
      // lower centre, measured after the turn.
      foreach (Vector3 p in capSnaps) half = Mathf.Max(half, Mathf.Abs((capTurn * p).x - (capTurn * capLow).x));
      // The slope's height at half from the middle, e.g. beamTop 5, beamOuter 4, half 0.5 and
      // slope 1 give a ridge at 8.5.
      float ridge = beamTop + (beamOuter - half) * slope;
      for (float z = start - 1f + along * 0.5f; z < end + 1f; z += along)
      {
        GameObject piece = SkyPivot(capName, new Vector3(cx, ridge, z) - capTurn * capLow, capTurn);
        if (piece != null) top = float.IsNaN(top) ? SkyBounds(piece).max.y : Mathf.Max(top, SkyBounds(piece).max.y);
      }
      return top;
    }

    // The shingle's downhill way, flat, from its highest snap points to its lowest, or zero where
    // it has too few snap points or they don't run apart.
    private static Vector3 SnapDownhill(List<Vector3> snaps)
    {
      if (snaps.Count < 4) return Vector3.zero;
      // Lowest centre minus highest centre, flattened. Points less than 0.3 apart are taken as no
      // direction.
      Vector3 span = Mid(snaps, true) - Mid(snaps, false); span.y = 0f;
      return span.magnitude > 0.3f ? span.normalized : Vector3.zero;
    }

    // The turned piece's lower and upper edges (the centres of its lowest and highest snap points)
    // and the width of its lower edge.
    private static void Edges(List<Vector3> snaps, Quaternion turn, out Vector3 lower, out Vector3 upper, out float width)
    {
      float ll = float.MaxValue, hh = float.MinValue;
      // Heights are taken after the turn. Points within 0.1 of the lowest or highest count as that
      // edge.
      foreach (Vector3 p in snaps) { float height = (turn * p).y; ll = Mathf.Min(ll, height); hh = Mathf.Max(hh, height); }
      Vector3 a = Vector3.zero, b = Vector3.zero; int na = 0, nb = 0;
      float lo = float.MaxValue, hi = float.MinValue;
      foreach (Vector3 p in snaps)
      {
        Vector3 q = turn * p;
        if (q.y < ll + 0.1f) { a += q; na++; lo = Mathf.Min(lo, q.z); hi = Mathf.Max(hi, q.z); }
        if (q.y > hh - 0.1f) { b += q; nb++; }
      }
      lower = na > 0 ? a / na : Vector3.zero;
      upper = nb > 0 ? b / nb : Vector3.zero;
      // The width is the z spread of the lower edge only. It is zero where those points share a z.
      width = hi - lo;
    }

    // The centre of the lowest (or highest) snap points.
    private static Vector3 Mid(List<Vector3> snaps, bool lowest)
    {
      float at = lowest ? float.MaxValue : float.MinValue;
      foreach (Vector3 p in snaps) at = lowest ? Mathf.Min(at, p.y) : Mathf.Max(at, p.y);
      Vector3 s = Vector3.zero; int n = 0;
      // Points within 10 cm of the extreme height are averaged. An empty list gives zero.
      foreach (Vector3 p in snaps) if (Mathf.Abs(p.y - at) < 0.1f) { s += p; n++; }
      return n > 0 ? s / n : Vector3.zero;
    }

    private static List<Vector3> SnapPoints(GameObject prefab)
    {
      var points = new List<Vector3>();
      foreach (Transform child in prefab.GetComponentsInChildren<Transform>(true))
        if (child != prefab.transform && child.CompareTag("snappoint")) points.Add(prefab.transform.InverseTransformPoint(child.position));
      return points;
    }

    // A fixed grid over whatever the roofing doesn't say about itself
    private static void RoofByGrid(float eave, float yawL, float yawR, float start, float end, float halfWidth)
    {
      GameObject example = SkyProp(DarkRoof, Vector3.zero, new Vector3(0f, yawL, 0f), false);
      if (example == null) return;
      Bounds b = SkyBounds(example);
      // The sample piece is only measured, so it is removed and taken off the built count.
      Object.DestroyImmediate(example); built--;
      float run = Grid(b.size.x), space = Grid(b.size.y), along = Grid(b.size.z);
      // Pair p sits at offset - run*(p+0.5), e.g. halfWidth 4 and run 2 give pairs 2, offset 5,
      // and x = 4 then 2.
      int pairs = Mathf.Max(1, Mathf.RoundToInt(halfWidth / run)); float offset = pairs * run + 1f;
      for (int p = 0; p < pairs; p++)
        for (float z = start - 1f + along * 0.5f; z < end + 1f; z += along)
          foreach (float side in new float[] { -1f, 1f })
          {
            float sign = side;
            SkyProp(DarkRoof, new Vector3(sign * (offset - run * (p + 0.5f)), eave + space * p, z), new Vector3(0f, sign < 0f ? yawL : yawR, 0f), false);
          }
      for (float z = start - 1f + along * 0.5f; z < end + 1f; z += along) SkyProp(DarkCap, new Vector3(0f, eave + space * pairs - 0.4f, z), new Vector3(0f, yawL, 0f), false);
    }

    #region Building in the far world

    // A prefab placed with its own pivot at the given place and turn, under the build parent.
    private static GameObject SkyPivot(string name, Vector3 origin, Quaternion turn, Action<GameObject> first = null)
    {
      GameObject src = J.Instance.GetPrefab(name);
      if (src == null) { missing++; Plugin.Debug("Valhalla: no " + name); return null; }
      usedNames.Add(name);
      // Placed in the parent's space, not the world's. Setting the name drops the clone suffix.
      GameObject go = Object.Instantiate(src, parent, false); go.name = src.name;
      go.transform.localRotation = turn;
      go.transform.localPosition = origin;
      // The callback runs before LightFires and Strip, so it sees the piece as it was made.
      if (first != null) first(go);
      LightFires(go); Strip(go); built++;
      return go;
    }

    // Yaw the piece a quarter turn where it is longer in x than in z, so it runs along z
    private static void AlongZ(GameObject go, Vector3 at)
    {
      if (go == null) return;
      Bounds b = SkyBounds(go);
      if (b.size.x <= b.size.z) return;
      // The quarter turn is put before the piece's own turn. Put then places it again, since
      // turning about the pivot moves its box.
      go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
      Put(go, at, false);
    }

    // Lays a table: a feast in its middle and four drinks near its corners.
    private static void Laid(GameObject table, int k)
    {
      if (table == null) return;
      Bounds b = SkyBounds(table);
      Bounds solid = SkySolid(table);
      float floor = solid.max.y;
      Vector3 at = new Vector3(b.center.x, floor, b.center.z);
      string feast = FeastNames[k % FeastNames.Length];
      // A missing feast prefab falls back to the first name.
      if (J.Instance.GetPrefab(feast) == null) feast = FeastNames[0];
      GameObject meal = SkyProp(feast, at, Vector3.zero, false, FullFeast);
      AlongZ(meal, at);
      // The cup offsets are capped at 2.2 along and 0.45 across, and kept in from the table's ends
      // and sides.
      float dz = Mathf.Min(2.2f, b.size.z * 0.5f - 0.6f), dx = Mathf.Min(0.45f, b.size.x * 0.5f - 0.35f);
      int n = 0;
      foreach (float ze in new float[] { -dz, dz }) foreach (float xe in new float[] { -dx, dx })
        { string cup = (n + k) % 4 == 3 ? TankardNames[1] : TankardNames[0]; // one cup in four the second kind
          // The yaw varies with both table and corner, so no two cups line up.
          SkyProp(cup, new Vector3(b.center.x + xe, floor, b.center.z + ze), new Vector3(0f, k * 47f + n * 83f, 0f), false); n++; }
    }

    // Shows every part of a feast as full: each part's above-object on, its below-object off.
    private static void FullFeast(GameObject go)
    {
      Feast set = go.GetComponent<Feast>();
      if (set == null) { Plugin.Debug("Valhalla: " + go.name + " has no feast in it"); return; }
      // The parts are private, so they are read by field name. Anything that isn't an IList is
      // left as it is.
      System.Collections.IList parts = Traverse.Create(set).Field("m_feastParts").GetValue() as System.Collections.IList;
      if (parts == null) return;
      foreach (object part in parts)
      {
        Traverse p = Traverse.Create(part);
        GameObject above = p.Field("m_onAboveEquals").GetValue<GameObject>(), below = p.Field("m_onBelow").GetValue<GameObject>();
        if (above != null) above.SetActive(true); if (below != null) below.SetActive(false);
      }
    }

    // Meat on a spit.
    private static void Spit(GameObject hearth, float floor, int k)
    {
      if (hearth == null) return;
      Bounds hb = SkyBounds(hearth);
      Vector3 at = new Vector3(hb.center.x, floor, hb.center.z);
      GameObject spit = SkyProp("piece_cookingstation_iron", at, Vector3.zero, false, go => Meat(go, k));
      if (spit == null) return;
      Bounds sb = SkyBounds(spit);
      if (sb.size.x > sb.size.z != hb.size.x > hb.size.z) // long axis the same way as the hearth's
      { spit.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * spit.transform.localRotation; Put(spit, at, false); }
    }

    // Puts a cooked item's attach model in each slot of the cooking station.
    private static void Meat(GameObject station, int k)
    {
      CookingStation cooking = station.GetComponent<CookingStation>();
      if (cooking == null || cooking.m_slots == null) { Plugin.Debug("Valhalla: " + station.name + " has no places for meat"); return; }
      int n = 0;
      for (int i = 0; i < cooking.m_slots.Length; i++)
      {
        // Slot i of table k takes cooked item k+i, so neighbouring slots and spits differ.
        Transform slot = cooking.m_slots[i]; GameObject src = J.Instance.GetPrefab(CookedNames[(k + i) % CookedNames.Length]);
        if (slot == null || src == null) continue;
        // A child named attach_cook is preferred over attach.
        Transform attach = src.transform.Find("attach_cook") ?? src.transform.Find("attach");
        if (attach == null) continue;
        GameObject piece = Object.Instantiate(attach.gameObject, slot, false);
        piece.transform.localPosition = Vector3.zero; piece.transform.localRotation = Quaternion.identity;
        // The copy is switched on whatever its source child's state was.
        piece.SetActive(true); n++;
      }
      Plugin.Debug("Valhalla: " + n + " of " + cooking.m_slots.Length + " places on " + station.name + " with meat");
    }

    // The path from the arrival to the gate: black marble tiles, the gate, lamps at each side every
    // eight metres with spear-and-shield displays between them, and birches further out.
    private static void Way()
    {
      // The tiles at x ±1 make a path two tiles wide from just before the arrival up to z = 2.
      for (float z = ValhallaArrival.z - 3f; z < 2f; z += 2f)
        foreach (float side in new float[] { -1f, 1f })
          SkyProp("blackmarble_tile_floor_2x2", new Vector3(side, 0f, z), Vector3.zero, false);
      foreach (float side in new float[] { -3f, 3f }) foreach (float z in new float[] { ValhallaArrival.z - 2f, ValhallaArrival.z + 2f })
        SkyProp("blackmarble_tile_floor_2x2", new Vector3(side, 0f, z), Vector3.zero, false);
      Gate(new Vector3(0f, G(0f, ValhallaGateZ), ValhallaGateZ), 0f, true);

      int n = 0;
      for (float z = ValhallaArrival.z + 6f; z < 0f; z += 8f)
      {
        foreach (float side in new float[] { -1f, 1f })
        {
          // Braziers stand on the first and last lamp rows and torches in between. The equality
          // holds because z starts at exactly that value.
          bool end = z == ValhallaArrival.z + 6f || z + 8f >= 0f;
          Lamp(end ? "piece_brazierfloor01" : "piece_groundtorch", "piece_brazierfloor01", new Vector3(side * 3.2f, 0f, z));
          // No display is set past the last lamps, near the gate.
          if (z + 4f >= 0f) continue;
          // Displays stand halfway between lamps, 4.6 out, facing in towards the path.
          Planted(new Vector3(side * 4.6f, 0f, z + 4f), new Vector3(-side, 0f, 0f), n++);
        }
      }
      // Birches at the path's sides, past the lamp rows, one in three of the second kind
      int k = 0;
      for (float z = ValhallaArrival.z + 6f; z <= -10f; z += 8f)
      {
        // Both sides are skipped where either side is near the memorial, so the rows stay paired.
        if (NearMemorial(-7.5f, z, 3f) || NearMemorial(7.5f, z, 3f)) continue;
        foreach (float side in new float[] { -1f, 1f })
          SkyPlant(k++ % 3 == 1 ? "Birch2_aut" : "Birch1_aut", side * 7.5f, z, k * 71f, 0.1f);
      }
    }

    // A spear stood in the ground with a readable shield leaning on it, set down onto the ground.
    private static void Planted(Vector3 at, Vector3 face, int n)
    {
      at.y = G(at.x, at.z);
      // The spear's foot goes 0.3 behind the shield's spot and half a metre into the ground.
      Vector3 dock = at + new Vector3(0f, -0.5f, 0f) - face * 0.3f; dock.y = G(dock.x, dock.z) - 0.5f;
      GameObject spear = SkyItem(SpearNames[n % SpearNames.Length], dock, face, Vector3.up, false, true);
      float tip = spear != null ? SkySolid(spear).center.x : dock.x;
      Vector3 lean = (face + Vector3.up * 0.26f).normalized;
      Vector3 rest = at + new Vector3(0f, -0.05f, 0f);
      string shield = ShieldNames[(n * 3 + 1) % ShieldNames.Length];
      // Steps through the shields until a readable one is found. If none is, the last one tried is
      // used.
      for (int k = 0; k < ShieldNames.Length && !Readable(shield); shield = ShieldNames[(n * 3 + 2 + k) % ShieldNames.Length], k++) { }
      GameObject wood = SkyItem(shield, rest, lean, Vector3.up, false, false);
      PutAgainst(wood, rest, -face, tip + face.x * 0.04f);
      if (wood != null && spear != null) RestOn(wood, spear, -face);
      // Settled after resting, so the move against the spear doesn't lift the shield off the
      // ground.
      if (wood != null) Settle(wood);
    }

    // Moves the piece up or down so its lowest point sits two centimetres into the ground.
    private static void Settle(GameObject go)
    {
      List<Vector3> pts = SkyPoints(go, null);
      Vector3 low;
      if (pts.Count > 0) { low = pts[0]; foreach (Vector3 p in pts) if (p.y < low.y) low = p; }
      else { Bounds b = SkyBounds(go); low = new Vector3(b.center.x, b.min.y, b.center.z); }
      // Two centimetres down keeps the lowest point from hovering.
      float set = G(low.x, low.z) - 0.02f - low.y;
      go.transform.localPosition += new Vector3(0f, set, 0f);
      if (Mathf.Abs(set) > 0.05f) Plugin.Debug("Valhalla: " + go.name + " set down " + (-set).ToString("F2") + " m onto the ground");
    }

    // Moves the leaning piece so its far tip rests against the support at the tip's height; where
    // that would take more than 0.6, it is left where it is and noted.
    private static void RestOn(GameObject leaning, GameObject support, Vector3 toward)
    {
      toward = new Vector3(toward.x, 0f, toward.z).normalized;
      Vector3 across = Vector3.Cross(Vector3.up, toward);
      List<Vector3> tops = SkyPoints(leaning, null);
      Vector3 hi; string how;
      if (tops.Count > 0)
      {
        float far = float.MinValue; foreach (Vector3 p in tops) far = Mathf.Max(far, Vector3.Dot(p, toward));
        hi = Vector3.zero; int n = 0;
        // The tip is the average of points within 1 cm of the farthest reach.
        foreach (Vector3 p in tops) if (Vector3.Dot(p, toward) > far - 0.01f) { hi += p; n++; }
        hi /= n; how = "its shape";
      }
      else { hi = ItemTip(leaning, toward); how = "its size"; }
      List<Vector3> cut = new List<Vector3>(); SkyPoints(support, cut, hi.y);
      float along; Vector3 centre; string find;
      if (cut.Count > 0)
      {
        along = float.MaxValue; centre = Vector3.zero;
        foreach (Vector3 p in cut) { along = Mathf.Min(along, Vector3.Dot(p, toward)); centre += p; }
        // Stops 8 mm short of the shaft's near face.
        centre /= cut.Count; along += 0.008f; how += ", the shaft's shape";
      }
      else { Bounds b = SkyBounds(support); centre = b.center; along = Vector3.Dot(centre, toward); how += ", the shaft's middle"; }
      // Moves along the way onto the face, and sideways to line up with the shaft's centre.
      Vector3 set = toward * (along - Vector3.Dot(hi, toward)) + across * Vector3.Dot(centre - hi, across);
      if (set.magnitude > 0.6f) { checks.Add(leaning.name + ": would have to move " + set.magnitude.ToString("F2") + " m to rest on " + support.name + " (by " + how + "); left by its box"); return; }
      leaning.transform.localPosition += set;
      Plugin.Debug("Valhalla: " + leaning.name + " rests on " + support.name + " at " + hi.y.ToString("F2") + " m up, by " + how + " (moved " + set.magnitude.ToString("F3") + ")");
    }

    // Whether the prefab has active meshes and all of them are readable, remembered by name.
    private static bool Readable(string name)
    {
      bool ok;
      // Results, including false ones, are kept by name.
      if (readable.TryGetValue(name, out ok)) return ok;
      GameObject prefab = J.Instance.GetPrefab(name);
      int meshes = 0;
      ok = prefab != null;
      if (prefab != null)
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
          if (filter.sharedMesh == null || !ActiveBelow(filter.transform, prefab.transform)) continue;
          meshes++;
          if (!filter.sharedMesh.isReadable) ok = false;
        }
      // A prefab with no active meshes counts as unreadable, since it would give no points.
      ok = ok && meshes > 0;
      readable[name] = ok;
      return ok;
    }

    // The far tip of the piece along the given way, from its own bounds, in builder space.
    private static Vector3 ItemTip(GameObject go, Vector3 toward)
    {
      Bounds bounds = OwnBounds(go); int thin, along; float sign; ItemAxes(bounds, false, out thin, out along, out sign);
      Vector3 best = Vector3.zero; float far = float.MinValue;
      foreach (float side in new float[] { bounds.min[thin], bounds.max[thin] })
      {
        Vector3 corner = bounds.center; corner[along] = sign > 0f ? bounds.max[along] : bounds.min[along]; corner[thin] = side;
        Vector3 mark = root.transform.InverseTransformPoint(go.transform.TransformPoint(corner));
        // Builder space leaves out SkyHeight, as SkyPoints does.
        mark.y -= SkyHeight;
        if (Vector3.Dot(mark, toward) > far) { far = Vector3.Dot(mark, toward); best = mark; }
      }
      return best;
    }

    private static void ItemAxes(Bounds b, bool otherEndUp, out int thin, out int along, out float sign)
    {
      Vector3 size = b.size;
      // The thinnest axis, with ties going to x, then y.
      thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
      int o1 = (thin + 1) % 3, o2 = (thin + 2) % 3;
      along = size[o1] >= size[o2] ? o1 : o2;
      // +1 where the max end reaches farther from the pivot, reversed by otherEndUp.
      sign = (Mathf.Abs(b.max[along]) >= Mathf.Abs(b.min[along])) != otherEndUp ? 1f : -1f;
    }

    // The points of the piece's active, readable meshes in builder space; with a section list, the
    // points where the meshes' edges cross the given height, added to that list instead.
    private static List<Vector3> SkyPoints(GameObject go, List<Vector3> section, float at = 0f)
    {
      List<Vector3> all = new List<Vector3>();
      foreach (MeshFilter filter in go.GetComponentsInChildren<MeshFilter>(true))
      {
        Mesh mesh = filter.sharedMesh; if (mesh == null || !mesh.isReadable || !ActiveBelow(filter.transform, go.transform)) continue;
        Vector3[] vs = mesh.vertices;
        // The vertex array is a copy, so moving its points leaves the mesh unchanged.
        for (int i = 0; i < vs.Length; i++) { vs[i] = root.transform.InverseTransformPoint(filter.transform.TransformPoint(vs[i])); vs[i].y -= SkyHeight; }
        if (section == null) { all.AddRange(vs); continue; }
        int[] flat = mesh.triangles;
        for (int t = 0; t + 2 < flat.Length; t += 3)
          for (int k = 0; k < 3; k++)
          {
            Vector3 a = vs[flat[t + k]], b = vs[flat[t + (k + 1) % 3]];
            // Skips edges that don't cross the height, and level edges, which would divide by
            // zero.
            if ((a.y - at) * (b.y - at) > 0f || Mathf.Approximately(a.y, b.y)) continue;
            section.Add(Vector3.Lerp(a, b, (at - a.y) / (b.y - a.y)));
          }
      }
      // With a section list, the list given is returned.
      return section ?? all;
    }
    #endregion
  }
}
