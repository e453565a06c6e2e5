using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        /// <summary>The marked sockets of a vanilla wagon or siege engine, as offsets from its origin — the tag is how the game means it, so this is as true as where the model's pivot sits.</summary>
        private static List<Vector3> SnapPoints(GameObject prefab)
        {
            List<Vector3> points = new List<Vector3>();
            foreach (Transform snap in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (snap != prefab.transform && snap.CompareTag("snappoint"))
                {
                    points.Add(prefab.transform.InverseTransformPoint(snap.position));
                }
            }
            return points;
        }

        /// <summary>The shed roofs, laid on the roof piece's own grid — the piece is measured once at the origin, rows of it are stacked up both sides, and the ridge caps run along the top.</summary>
        private static void RoofByGrid(float eave, float yawL, float yawR, float start, float end, float halfWidth)
        {
            // The probe is put at the origin only to measure the roof piece, then destroyed, and
            // the built count is taken back down so it counts placed pieces only.
            GameObject probe = SkyProp(DarkRoof, Vector3.zero, new Vector3(0f, yawL, 0f), false);
            if (probe == null) return;
            Bounds cone = SkyBounds(probe);
            UnityEngine.Object.DestroyImmediate(probe);
            built--;

            float sideX = Grid(cone.size.x);
            // At least one row per side; with halfWidth 4 and a grid width of 2 there are two.
            int levels = Mathf.Max(1, Mathf.RoundToInt(halfWidth / sideX));
            // The outer edge sits a metre past the rows, and each row steps in by one grid width
            // from it, upward by one grid height.
            float outer = levels * sideX + 1f;
            for (int level = 0; level < levels; level++)
            {
                // Pieces start half a piece in from a metre before start and go on until a metre
                // past end, so the ends overhang.
                for (float z = start - 1f + Grid(cone.size.z) * 0.5f; z < end + 1f;
                     z += Grid(cone.size.z) * 1f)
                {
                    foreach (float side in new[] { -1f, 1f })
                    {
                        SkyProp(DarkRoof,
                            new Vector3((outer - sideX * (level + 0.5f)) * side,
                                eave + Grid(cone.size.y) * level, z),
                            new Vector3(0f, side < 0f ? yawL : yawR, 0f), false);
                    }
                }
            }
            for (float z = start - 1f + Grid(cone.size.z) * 0.5f; z < end + 1f;
                 z += Grid(cone.size.z) * 1f)
            {
                // The caps sit 0.4 below the top of the highest row so they cover the ridge gap.
                SkyProp(DarkCap, new Vector3(0f, eave + Grid(cone.size.y) * levels - 0.4f, z),
                    new Vector3(0f, yawL, 0f), false);
            }
        }

        /// <summary>A piece set by its own pivot: turned first, then placed, so it sits the way vanilla places it.</summary>
        private static GameObject SkyPivot(string name, Vector3 origin, Quaternion turn,
            Action<GameObject> first = null)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) { missing++; Plugin.Debug("Valhalla: no " + name); return null; }
            usedNames.Add(name);
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = prefab.name;
            // The rotation is set before the position so the piece turns about its own pivot.
            go.transform.localRotation = turn;
            go.transform.localPosition = origin;
            // The callback runs before fires are lit and the piece is stripped, so it sees the
            // prefab's full parts.
            first?.Invoke(go);
            LightFires(go);
            Strip(go);
            built++;
            return go;
        }

        /// <summary>Lying along the axis it is wider in — a piece wider across x than along z is turned a quarter round and set again.</summary>
        private static void AlongZ(GameObject go, Vector3 at)
        {
            if (go == null) return;
            Bounds b = SkyBounds(go);
            if (b.size.x <= b.size.z) return;
            // The quarter turn goes before the current rotation, so it is about the island's up
            // axis; Put then places it again at the same point.
            go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
            Put(go, at, false);
        }

        /// <summary>A feast down the length of a table, with a cup set at each of its four corners.</summary>
        private static void Laid(GameObject table, int k)
        {
            if (table == null) return;
            Bounds b = SkyBounds(table);
            float top = SkySolid(table).max.y;
            Vector3 at = new Vector3(b.center.x, top, b.center.z);
            string fullName = FeastNames[k % FeastNames.Length];
            // When the picked feast prefab is missing, the first name is used instead.
            if (PrefabManager.Instance.GetPrefab(fullName) == null) fullName = FeastNames[0];
            GameObject full = SkyProp(fullName, at, Vector3.zero, false, FullFeast);
            AlongZ(full, at);

            // The cups stay at most 2.2 m from the middle along the table and 0.45 m across,
            // pulled in further on a small table; a very short table can make these negative,
            // which only swaps the corners.
            float halfLength = Mathf.Min(2.2f, b.size.z * 0.5f - FloorRise);
            float halfWidth = Mathf.Min(0.45f, b.size.x * 0.5f - 0.35f);
            int n = 0;
            foreach (float along in new[] { -halfLength, halfLength })
            {
                foreach (float across in new[] { -halfWidth, halfWidth })
                {
                    // One cup in four is the second tankard, and which corner gets it moves with
                    // k.
                    string cup = (n + k) % 4 == 3 ? TankardNames[1] : TankardNames[0];
                    SkyProp(cup, new Vector3(b.center.x + across, top,
                            b.center.z + along), new Vector3(0f, k * 47f + n * 83f, 0f), false);
                    n++;
                }
            }
        }

        /// <summary>Every plate and cup up and full, through the feast's own parts: the full models shown, the empty ones hidden.</summary>
        private static void FullFeast(GameObject go)
        {
            Feast feast = go.GetComponent<Feast>();
            if (feast == null) { Plugin.Debug("Valhalla: " + go.name + " has no feast in it"); return; }
            // The parts list is read by reflection; anything that is not a list gives null and the
            // feast is left as it is.
            var parts = Traverse.Create(feast).Field("m_feastParts").GetValue() as System.Collections.IList;
            if (parts == null) return;
            foreach (object part in parts)
            {
                Traverse p = Traverse.Create(part);
                GameObject full = p.Field("m_onAboveEquals").GetValue<GameObject>();
                GameObject empty = p.Field("m_onBelow").GetValue<GameObject>();
                if (full != null) full.SetActive(true);
                if (empty != null) empty.SetActive(false);
            }
        }

        /// <summary>An iron cooking spit over an embers bed, its ends along the width the bed is wider in, with meat on it already.</summary>
        private static void Spit(GameObject hearth, float floor, int k)
        {
            if (hearth == null) return;
            Bounds b = SkyBounds(hearth);
            Vector3 at = new Vector3(b.center.x, floor, b.center.z);
            GameObject spit = SkyProp("piece_cookingstation_iron", at, Vector3.zero, false,
                go => Meat(go, k));
            if (spit == null) return;
            Bounds s = SkyBounds(spit);
            // Turned a quarter when the spit's long side and the bed's long side disagree, so they
            // run the same way.
            if (s.size.x > s.size.z != b.size.x > b.size.z)
            {
                spit.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * spit.transform.localRotation;
                Put(spit, at, false);
            }
        }

        /// <summary>Cooked meat on every slot of a station: each meat's own attach model copied onto the slot, with none of the station's cooking run for it.</summary>
        private static void Meat(GameObject station, int k)
        {
            CookingStation cs = station.GetComponent<CookingStation>();
            if (cs == null || cs.m_slots == null)
            {
                Plugin.Debug("Valhalla: " + station.name + " has no places for meat");
                return;
            }
            int laid = 0;
            for (int i = 0; i < cs.m_slots.Length; i++)
            {
                Transform slot = cs.m_slots[i];
                GameObject meat = PrefabManager.Instance.GetPrefab(CookedNames[(k + i) % CookedNames.Length]);
                if (slot == null || meat == null) continue;
                // The cooking attach model is used, falling back to the plain one; meat with
                // neither is skipped.
                Transform at = meat.transform.Find("attach_cook") ?? meat.transform.Find("attach");
                if (at == null) continue;
                // Only the attach model is copied onto the slot, so the station holds no item and
                // runs no cooking.
                GameObject cut = UnityEngine.Object.Instantiate(at.gameObject, slot, false);
                cut.transform.localPosition = Vector3.zero;
                cut.transform.localRotation = Quaternion.identity;
                cut.SetActive(true);
                laid++;
            }
            Plugin.Debug("Valhalla: " + laid + " of " + cs.m_slots.Length + " places on " + station.name + " with meat");
        }

        /// <summary>The way in from the arrival point: its floor, the gate, lamps down both sides, planted spears and shields, and birches beyond them.</summary>
        private static void Way()
        {
            // A marble floor two tiles wide from behind the arrival point up to the levelled ground.
            for (float z = ValhallaArrival.z - 3f; z < 2f; z += 2f)
            {
                foreach (float x in new[] { -1f, 1f })
                {
                    SkyProp("blackmarble_tile_floor_2x2", new Vector3(x, 0f, z), Vector3.zero, false);
                }
            }

            // The entrance — tiles out to either side of the arrival point, and the gate in it.
            foreach (float x in new[] { -3f, 3f })
            {
                foreach (float z in new[] { ValhallaArrival.z - 2f, ValhallaArrival.z + 2f })
                {
                    SkyProp("blackmarble_tile_floor_2x2", new Vector3(x, 0f, z), Vector3.zero, false);
                }
            }
            Gate(new Vector3(0f, G(0f, ValhallaGateZ), ValhallaGateZ), 0f, true);

            // Lamps down both sides of the way in — braziers at the first and last pair, torches between.
            int n = 0;
            for (float z = ValhallaArrival.z + 6f; z < 0f; z += 8f)
            {
                foreach (float et in new[] { -1f, 1f })
                {
                    // The first and last pair get braziers; the last is the one whose next step
                    // would reach z 0.
                    bool pair = z == ValhallaArrival.z + 6f || z + 8f >= 0f;
                    Lamp(pair ? "piece_brazierfloor01" : "piece_groundtorch", "piece_brazierfloor01",
                        new Vector3(et * 3.2f, 0f, z));
                    // Spear and shield beside the way, facing it, short of the levelled ground.
                    if (z + 4f >= 0f) continue;
                    Planted(new Vector3(et * 4.6f, 0f, z + 4f), new Vector3(-et, 0f, 0f), n++);
                }
            }
            // Birches to either side of the way in, kept off the memorial way.
            int at = 0;
            // Rows stop at z -10, so the birches end well short of the levelled ground.
            for (float z = ValhallaArrival.z + 6f; z <= -10f; z += 8f)
            {
                if (NearMemorial(-7.5f, z, 3f) || NearMemorial(7.5f, z, 3f)) continue;
                foreach (float sx in new[] { -1f, 1f })
                {
                    // The index rises before the angle is read, so the first tree is turned 71
                    // degrees, not 0.
                    SkyPlant(at++ % 3 == 1 ? "Birch2_aut" : "Birch1_aut",
                        sx * 7.5f, z, at * 71f, 0.1f);
                }
            }
        }

        /// <summary>Spear and shield — the spear planted in the ground, the shield leaned back against it, then both settled onto the ground.</summary>
        private static void Planted(Vector3 at, Vector3 face, int n)
        {
            at.y = G(at.x, at.z);
            Vector3 butt = at + new Vector3(0f, -0.5f, 0f) - face * 0.3f;
            // The butt goes half a metre under the ground at its own spot, so the spear stands
            // planted rather than resting on the surface.
            butt.y = G(butt.x, butt.z) - 0.5f;
            // with its tip up
            GameObject spear = SkyItem(SpearNames[n % SpearNames.Length], butt, face, Vector3.up, false, true);
            // The head's x is read off the placed spear's solid box, falling back to the butt's x
            // when the spear could not be made.
            float headX = spear != null ? SkySolid(spear).center.x : butt.x;
            Vector3 lean = (face + Vector3.up * Thin).normalized;
            Vector3 left = at + new Vector3(0f, -0.05f, 0f);
            // the first shield in turn whose mesh can be read
            string first = ShieldNames[(n * 3 + 1) % ShieldNames.Length];
            // Steps through the shields in turn from the one this n starts at, trying each at most
            // once; if none can be read, the last one tried is used anyway.
            for (int s = 0; s < ShieldNames.Length && !Readable(first); first = ShieldNames[(n * 3 + 2 + s) % ShieldNames.Length], s++) { }
            GameObject shield = SkyItem(first, left, lean, Vector3.up, false, false);
            // backed against the spear's head, so the two lean on each other at the top instead of standing on the same spot
            PutAgainst(shield, left, -face, headX + face.x * 0.04f);
            if (shield != null && spear != null) RestOn(shield, spear, -face);
            // sat down onto the ground, so nothing hangs in the air
            if (shield != null) Settle(shield);
        }

        /// <summary>Rests an item's lowest point on the ground — laid down where its shape is, and where the box is only when it has no readable mesh.</summary>
        private static void Settle(GameObject go)
        {
            List<Vector3> shape = SkyPoints(go, null);
            Vector3 lowest;
            if (shape.Count > 0)
            {
                lowest = shape[0];
                foreach (Vector3 p in shape) if (p.y < lowest.y) lowest = p;
            }
            else
            {
                Bounds m = SkyBounds(go);
                lowest = new Vector3(m.center.x, m.min.y, m.center.z);
            }
            // The lowest point is set 2 cm under the ground so no gap shows; for example, a point
            // at 0.30 above ground 0.10 gives a drop of -0.22.
            float drop = G(lowest.x, lowest.z) - 0.02f - lowest.y;
            go.transform.localPosition += new Vector3(0f, drop, 0f);
            if (Mathf.Abs(drop) > 0.05f)
                Plugin.Debug("Valhalla: " + go.name + " set down " + (-drop).ToString("F2") + " m onto the ground");
        }

        /// <summary>Leans one item on another: its front at its foremost point is pushed up against the support's face at that height, read from the meshes where they can be read and from the boxes where not.  A push too far is left undone and noted.</summary>
        private static void RestOn(GameObject leaning, GameObject support, Vector3 toward)
        {
            // Only the level part of the direction counts, so the push never lifts or sinks the
            // item.
            toward = new Vector3(toward.x, 0f, toward.z).normalized;
            Vector3 across = Vector3.Cross(Vector3.up, toward);

            // where its front comes to — its mesh's farthest-forward points, or its tip by its box
            List<Vector3> headPoints = SkyPoints(leaning, null);
            Vector3 head;
            string method;
            if (headPoints.Count > 0)
            {
                float far = float.MinValue;
                foreach (Vector3 p in headPoints) far = Mathf.Max(far, Vector3.Dot(p, toward));
                head = Vector3.zero; int n = 0;
                foreach (Vector3 p in headPoints)
                    if (Vector3.Dot(p, toward) > far - 0.01f) { head += p; n++; }
                // n is at least one here, because the foremost point itself always passes the
                // test.
                head /= n;
                method = "its shape";
            }
            else
            {
                head = ItemTip(leaning, toward);
                method = "its size";
            }

            // where the support's face is at that height — the cut through its mesh, or its box's middle
            List<Vector3> facePoints = new List<Vector3>();
            SkyPoints(support, facePoints, head.y);
            float face;
            Vector3 faceAt;
            if (facePoints.Count > 0)
            {
                face = float.MaxValue;
                faceAt = Vector3.zero;
                foreach (Vector3 p in facePoints)
                {
                    face = Mathf.Min(face, Vector3.Dot(p, toward));
                    faceAt += p;
                }
                faceAt /= facePoints.Count;
                // The face is the nearest cut point toward the leaning item's side; moving it out
                // by 8 mm keeps the two meshes from overlapping.
                face += 0.008f;        // a little to spare, so the edges never cut into each other
                method += ", the shaft's shape";
            }
            else
            {
                Bounds seat = SkyBounds(support);
                faceAt = seat.center;
                face = Vector3.Dot(faceAt, toward);
                method += ", the shaft's middle";
            }

            // pressed up against the face, and lined up with it sideways
            Vector3 shove = toward * (face - Vector3.Dot(head, toward)) +
                            across * Vector3.Dot(faceAt - head, across);
            // A move over 0.6 m means the readings disagree too much to trust, so the item stays
            // where its box put it and a note goes into checks.
            if (shove.magnitude > 0.6f)
            {
                checks.Add(leaning.name + ": would have to move " + shove.magnitude.ToString("F2") +
                           " m to rest on " + support.name + " (by " + method + "); left by its box");
                return;
            }
            leaning.transform.localPosition += shove;
            Plugin.Debug("Valhalla: " + leaning.name + " rests on " + support.name + " at " +
                         head.y.ToString("F2") + " m up, by " + method + " (moved " + shove.ToString("F3") + ")");
        }

        /// <summary>Whether a prefab has at least one active mesh and every one of them can be read back — remembered per name.</summary>
        private static bool Readable(string name)
        {
            if (readable.TryGetValue(name, out bool known)) return known;
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            int meshes = 0;
            bool ok = prefab != null;
            if (prefab != null)
            {
                foreach (MeshFilter f in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (f.sharedMesh == null || !ActiveBelow(f.transform, prefab.transform)) continue;
                    meshes++;
                    if (!f.sharedMesh.isReadable) ok = false;
                }
            }
            // A prefab with no active mesh, or none found, counts as unreadable, so callers fall
            // back to boxes.
            ok &= meshes > 0;
            // The answer is kept per name, found or not, so each prefab is searched only once.
            readable[name] = ok;
            return ok;
        }

        /// <summary>The farthest-out corner of an item's box at the end of its long axis, toward a direction — for an item with nothing readable in it, its box is the only answer.</summary>
        private static Vector3 ItemTip(GameObject go, Vector3 toward)
        {
            Bounds b = OwnBounds(go);
            ItemAxes(b, false, out int thin, out int along, out float sign);
            Vector3 tip = Vector3.zero;
            float far = float.MinValue;
            foreach (float across in new[] { b.min[thin], b.max[thin] })
            {
                Vector3 p = b.center;
                p[along] = sign > 0 ? b.max[along] : b.min[along];
                p[thin] = across;
                // The box corner is taken through the item's own transform into island space and
                // lowered by SkyHeight, like the mesh points.
                Vector3 point = root.transform.InverseTransformPoint(go.transform.TransformPoint(p));
                point.y -= SkyHeight;
                if (Vector3.Dot(point, toward) > far) { far = Vector3.Dot(point, toward); tip = point; }
            }
            return tip;
        }

        /// <summary>An item's shape read the way its mesh lies — thin, long way along, and which end the set draws out.</summary>
        private static void ItemAxes(Bounds b, bool otherEndUp, out int thin, out int along, out float sign)
        {
            Vector3 s = b.size;
            // The thin axis is the smallest of the three sizes, with ties going to x, then y.
            thin = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
            int a = (thin + 1) % 3, c = (thin + 2) % 3;
            // The long axis is the larger of the other two, with ties going to the first of them.
            along = s[a] >= s[c] ? a : c;
            // The long axis is signed toward whichever end lies farther from the pivot, and
            // otherEndUp turns it round: with min -0.2 and max 0.9 along it, the sign is 1.
            sign = Mathf.Abs(b.max[along]) >= Mathf.Abs(b.min[along]) != otherEndUp ? 1f : -1f;
        }

        /// <summary>An item's own shape, from its readable active meshes, relative to the island: an empty list when none of them can be read. Given a list, only the cut through it at the given height, added to that list.</summary>
        private static List<Vector3> SkyPoints(GameObject go, List<Vector3> section, float at = 0f)
        {
            List<Vector3> points = new List<Vector3>();
            foreach (MeshFilter f in go.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = f.sharedMesh;
                if (mesh == null || !mesh.isReadable || !ActiveBelow(f.transform, go.transform)) continue;
                // mesh.vertices hands back a copy, so changing it here leaves the shared mesh
                // alone.
                Vector3[] verts = mesh.vertices;
                for (int i = 0; i < verts.Length; i++)
                {
                    // Vertices are moved from mesh space into the island root's space and then
                    // lowered by SkyHeight, so they compare with the ground heights G gives.
                    verts[i] = root.transform.InverseTransformPoint(f.transform.TransformPoint(verts[i]));
                    verts[i].y -= SkyHeight;
                }
                if (section == null) { points.AddRange(verts); continue; }
                int[] tris = mesh.triangles;
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    for (int k = 0; k < 3; k++)    // each side of the triangle
                    {
                        Vector3 a = verts[tris[i + k]], b = verts[tris[i + (k + 1) % 3]];
                        // Edges lying wholly above or below the cut are skipped, as are level
                        // edges, because a level edge would divide by zero in the lerp below; an
                        // edge with one end exactly at the height still counts.
                        if ((a.y - at) * (b.y - at) > 0f || Mathf.Approximately(a.y, b.y)) continue;
                        // The fraction along the edge where it crosses the height: with a.y 1, b.y
                        // 3 and at 2, t is 0.5 and the point is the edge's middle.
                        section.Add(Vector3.Lerp(a, b, (at - a.y) / (b.y - a.y)));
                    }
                }
            }
            // Given a list, the cut points go into it and the same list comes back; without one,
            // every vertex of every readable mesh comes back.
            return section ?? points;
        }

        /// <summary>The duelling ring: ten columns round it with a brazier on each, five blue torches between, the ring master's floor with braziers beside it, and three shields leaned at its edge.</summary>
        private static void Ring()
        {
            for (int i = 0; i < 10; i++)
            {
                float a = i * Mathf.PI * 2f / 10f;
                Vector3 at = new Vector3(DuelRing.x + Mathf.Cos(a) * 10f, 0f, DuelRing.y + Mathf.Sin(a) * 10f);
                GameObject column = SkyProp("blackmarble_column_3", at,
                    new Vector3(0f, -a * Mathf.Rad2Deg, 0f), false);
                if (column != null)
                {
                    Bounds shaft = SkyBounds(column);
                    Lamp("piece_brazierfloor02", "MountainKit_brazier_blue",
                        new Vector3(at.x, shaft.max.y, at.z));
                }
            }
            for (int i = 0; i < 5; i++)
            {
                // Torches go at odd tenths of a turn, (4i+1)π/10, each halfway between two columns
                // and a little farther out.
                float a = (i * 4 + 1) * Mathf.PI / 10f;
                Lamp("piece_groundtorch_blue", "MountainKit_brazier",
                    new Vector3(DuelRing.x + Mathf.Cos(a) * 11.5f, 0f, DuelRing.y + Mathf.Sin(a) * 11.5f));
            }

            // The ring master's floor, with a brazier to either side of it facing the ring.
            Vector2 stood = RingMasterAt;
            Block(new Vector3(stood.x, G(stood.x, stood.y), stood.y), 2.6f, 0.45f, 2.6f);
            Vector2 towardRing = (DuelRing - stood).normalized;
            Vector2 acrossWay = new Vector2(-towardRing.y, towardRing.x);
            foreach (float across in new[] { -1f, 1f })
            {
                // The braziers stand 2.1 m to either side and 0.3 m toward the ring, clear of the
                // 2.6 m floor.
                Vector2 p = stood + acrossWay * across * 2.1f + towardRing * 0.3f;
                SkyProp("piece_brazierfloor01", new Vector3(p.x, G(p.x, p.y), p.y), Vector3.zero, false);
            }

            // Three shields leaned back just inside the ring's edge.
            for (int n = 0; n < 3; n++)
            {
                float wayAngle = (n * 3 + 1) * Mathf.PI * 2f / 10f;
                Vector3 spokeOut = new Vector3(-Mathf.Cos(wayAngle), 0f, -Mathf.Sin(wayAngle));
                // Shields sit 0.8 m in from the columns, on the column lines 1, 4 and 7.
                Vector3 wallAt = new Vector3(DuelRing.x, 0f, DuelRing.y) - spokeOut * (10f - 0.8f);
                SkyItem(ShieldNames[(n * 2) % ShieldNames.Length], wallAt,
                    (spokeOut + Vector3.up * Thin).normalized, Vector3.up, false, false);
            }
        }

        /// <summary>The meadow: scattered trees, a grove round the yard, a spiral of dandelions, and a grid of shrubs, herbs, rocks and flowers over the rest of the ground.</summary>
        private static void Meadow()
        {
            Vector2[] scattered =
            {
                new Vector2(-56f, 22f), new Vector2(-47f, 32f), new Vector2(Bottom, 28f),
                new Vector2(-62f, 4f), new Vector2(-24f, 12f), new Vector2(-58f, -14f),
                new Vector2(-36f, -22f), new Vector2(26f, 46f), new Vector2(50f, 34f),
                new Vector2(-22f, 50f), new Vector2(70f, 8f)
            };
            string[] species = { "Birch1_aut", "Birch2_aut", "Birch1_aut", "Oak1", "Birch2_aut" };
            for (int i = 0; i < scattered.Length; i++)
            {
                Vector2 at = scattered[i];
                // Each tree is planted only if there is rock for 12 m round its spot.
                if (OnRock(at.x, at.y, 12f)) SkyPlant(species[i % species.Length], at.x, at.y, i * 67f, 0.1f);
            }

            Vector3[] grove =
            {
                new Vector3(Yard.x + 15f, 0f, Yard.y + 6f), new Vector3(Yard.x + 16f, 0f, Yard.y - 5f),
                new Vector3(Yard.x + 7f, 0f, Yard.y - 13f), new Vector3(Yard.x - 6f, 0f, Yard.y - 13.5f),
                new Vector3(Yard.x - 15f, 0f, Yard.y - 8f)
            };
            string[] trees = { "Oak1", "Beech1", "Birch1", "Beech_small1", "Beech_small2" };
            for (int i = 0; i < grove.Length; i++)
            {
                Vector3 at = grove[i];
                // Only where there is rock all round, and off the memorial way.
                if (OnRock(at.x, at.z, DuelRadius) && !NearMemorial(at.x, at.z, 4f))
                    SkyPlant(trees[i], at.x, at.z, i * 113f + 20f, 0.1f);
            }

            // Dandelions in a spiral through the meadow, off the pads — placed by fixed numbers, so every build lays them the same.
            for (int i = 0; i < 160; i++)
            {
                // An angle step of about 137.5 degrees keeps the spiral from lining up in spokes.
                float a = i * 2.39996f;
                // The radius runs through thirteen rings from 12 to 60 m, jittered by up to three
                // metres.
                float r = 12f + (i % 13) * 4f + 3f * Noise(i * 0.7f, 2f);
                float x = -36f + Mathf.Cos(a) * r * 0.9f, z = 2f + Mathf.Sin(a) * r;
                if (ValhallaPads(x, z) > 0.2f || !OnRock(x, z, 6f)) continue;
                SkyPlant("Pickable_Dandelion", x, z, i * 41f, 0f);
            }

            // The rest of the ground on a jittered grid — shrubs, wild flax, thistle, rocks, mushrooms and dandelions by patch — kept off the pads, the memorial way and the route.
            string[] shrubs = { "Bush01", "Bush02_en", "shrub_2" };
            for (float gx = -90f; gx <= 90f; gx += 6f)
                for (float gz = -90f; gz <= 90f; gz += 6f)
                {
                    // Each grid point moves by up to three metres with noise, so the six-metre
                    // grid does not show.
                    float x = gx + 3f * Noise(gx * 0.31f, gz * 0.17f);
                    float z = gz + 3f * Noise(gz * 0.23f, gx * 0.29f);
                    if (!OnRock(x, z, 5f) || ValhallaPads(x, z) > 0.1f || NearMemorial(x, z, 3f) ||
                        NearHartRoute(x, z, 3.5f)) continue;
                    float clump = Mathf.PerlinNoise(x * 0.05f + 300f, z * 0.05f + 77f);
                    float pick = Mathf.PerlinNoise(x * 0.9f + 11f, z * 0.9f + 3f);
                    // About a third of spots are left bare by the fine noise; the coarse noise
                    // picks the kind by patch.
                    if (pick < 0.35f) continue;                 // some spots left bare
                    string plant; float sink = 0f;
                    if (clump < 0.32f) { plant = shrubs[(int)(pick * 10f) % shrubs.Length]; sink = 0.1f; }
                    else if (clump < 0.50f) plant = "Pickable_Flax_Wild";
                    else if (clump < 0.58f) plant = "Pickable_Thistle";
                    else if (clump < 0.65f) { plant = pick > 0.6f ? "Rock_4" : "Rock_7_meadows"; sink = 0.15f; }
                    else if (clump < 0.72f) plant = "Pickable_Mushroom";
                    else plant = "Pickable_Dandelion";
                    // The turn comes from the spot itself, so every build gives the same result.
                    SkyPlant(plant, x, z, Mathf.Repeat(x * 37f + z * 11f, 360f), sink);
                    if (plant == "Pickable_Flax_Wild" || plant == "Pickable_Dandelion")
                    {
                        // a few more close round each cluster, none onto the pads
                        for (int k = 0; k < 3; k++)
                        {
                            float nx = x + 1.3f * Mathf.Cos(k * 2.1f + pick * 6f),
                                  nz = z + 1.3f * Mathf.Sin(k * 2.1f + pick * 6f);
                            if (ValhallaPads(nx, nz) > 0.1f) continue;
                            SkyPlant(plant, nx, nz, k * 97f, sink);
                        }
                    }
                }
        }

        /// <summary>Whether a point lies within a distance of the route's line.</summary>
        private static bool NearHartRoute(float x, float z, float within)
        {
            Vector2 at = new Vector2(x, z);
            for (int i = 0; i + 1 < HartRoute.Length; i++)
            {
                Vector2 a = HartRoute[i], d = HartRoute[i + 1] - a;
                // The point's position along each segment is clamped to its ends; a segment with
                // both ends the same divides zero by zero, and that gives no match.
                float t = Mathf.Clamp01(Vector2.Dot(at - a, d) / d.sqrMagnitude);
                if ((a + d * t - at).sqrMagnitude < within * within) return true;
            }
            return false;
        }

        /// <summary>Whether a point lies within a distance of the memorial way — for keeping trees and plants off it.</summary>
        private static bool NearMemorial(float x, float z, float within)
        {
            for (int i = 0; i <= 40; i++)
                if ((MemorialAt(i / 40f) - new Vector2(x, z)).sqrMagnitude < within * within) return true;
            return false;
        }

        /// <summary>A point on the memorial way's centre line, from beside the arrival point at 0 to past the feast at 1.</summary>
        internal static Vector2 MemorialAt(float t)
        {
            // Runs from beside the arrival point at t 0 to past the feast at t 1.
            return Bezier(new Vector2(-6f, ValhallaArrival.z + 4f),
                          new Vector2(-34f, -46f), new Vector2(Feast.x + 9f, Feast.y - 12f), t);
        }
    }
}
