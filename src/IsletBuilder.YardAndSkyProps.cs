/*
 * Builds the Valhalla islet's training yard, memorial path and shelter by placing game prefabs,
 * and pieces cut out of game locations, under a shared parent. Props go through SkyProp or
 * SkyPart, which instantiate, strip and then call Put; Put measures the object's bounds and moves
 * it onto a target point. Bounds are read through SkyBounds and SkySolid, which take heights from
 * floorHeight. Several pieces of shared state persist across calls: the counters built and
 * missing, the usedNames set, the checks list, and the found and skySources caches. LogCatalogue
 * and LogChecks later report from usedNames and checks. Orientation helpers find a piece's own
 * front, seat direction or slope from its meshes and colliders, so it can be turned before it is
 * put down.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        private static void EinherjarYard()
        {
            // The value Block returns is used as the floor height for everything placed in the
            // yard.
            float y = Block(new Vector3(Yard.x, 0f, Yard.y), 18f, 0.25f, 14f);
            // clearance sits 0.25 on the yard side of the wall's centre at Yard.y − 6.4; each
            // shield is slid back until its solid side touches it.
            float clearance = Yard.y - 6.4f + 0.25f;
            float wallTop = Block(new Vector3(Yard.x, y, Yard.y - 6.4f), 15f, 1.1f, 0.5f);

            // Six shields stand 2.4 apart from Yard.x − 6 to Yard.x + 6, tilted a little upward.
            // The name index is (i·3+2) modulo the name count, so i = 0, 1, 2 give 2, 5, 8 before
            // wrapping.
            for (int i = 0; i < 6; i++)
            {
                var at = new Vector3(Yard.x - 6f + i * 2.4f, y, Yard.y - 5.6f);
                var shield = SkyItem(ShieldNames[(i * 3 + 2) % ShieldNames.Length], at,
                    (Vector3.forward + Vector3.up * 0.27f).normalized, Vector3.up, false, false);
                // PutAgainst keeps what Put gave along x and height and moves the shield only
                // along z.
                PutAgainst(shield, at, Vector3.back, clearance);
            }

            // Four dummies stand 4 apart from Yard.x − 6, alternating the two models. Each is
            // turned 12° more than the last from 180°: 180, 192, 204, 216.
            for (int i = 0; i < 4; i++)
                SkyProp(i % 2 == 0 ? "Morkhalla_Trainingdummy1" : "Morkhalla_Trainingdummy2",
                    new Vector3(Yard.x - 6f + i * 4f, y, Yard.y + 4f), new Vector3(0f, 180f + i * 12f, 0f));

            // dx moves the stands along x. The stand at −8 turns 90° and the one at +8 turns −90°,
            // so both face the middle.
            foreach (float dx in new[] { -8f, 8f })
                SkyProp("ArmorStand_Male", new Vector3(Yard.x + dx, y, Yard.y),
                    new Vector3(0f, dx < 0f ? 90f : -90f, 0f));

            // Two poles 4.3 apart carry a beam laid 1.4 above the yard floor. AlongX turns the
            // beam if its long side runs along z.
            foreach (float dx in new[] { -2.15f, 2.15f })
                SkyProp("darkwood_pole", new Vector3(Yard.x + dx, y, Yard.y - 1f), Vector3.zero);
            var rackAt = new Vector3(Yard.x, y + 1.4f, Yard.y - 1f);
            var rack = SkyProp("darkwood_beam4x4", rackAt, Vector3.zero);
            AlongX(rack, rackAt);
            // rackFace is the placed beam's +z face. If the beam prefab is missing, a face 0.15 in
            // front of its intended centre is used so the spears still line up.
            float rackFace = rack != null ? SkyBounds(rack).max.z : rackAt.z + 0.15f;
            // Spears stand at 1 m steps from Yard.x − 1.5 to Yard.x + 1.5, pointing forward with
            // their up leaning 0.12 toward −z. otherEndUp is passed on to ItemAxes. Each spear is
            // slid back until its solid side reaches rackFace.
            for (int i = 0; i < 4; i++)
            {
                var at = new Vector3(Yard.x - 1.5f + i * 1f, y, Yard.y - 0.4f);
                var spear = SkyItem(SpearNames[i % SpearNames.Length], at, Vector3.forward,
                    (Vector3.up + Vector3.back * 0.12f).normalized, false, true);
                PutAgainst(spear, at, Vector3.back, rackFace);
            }
            Plugin.Debug("Valhalla: the yard's wall top at " + wallTop.ToString("F2"));
        }

        private static void MemorialPath()
        {
            // The path is a quadratic Bézier from just past the arrival point to beside the feast,
            // pulled toward the fixed bend point.
            var from = new Vector2(-6, ValhallaArrival.z + 4);
            var to = new Vector2(Feast.x + 9, Feast.y - 12);
            var bend = new Vector2(-34, -46);
            // n counts tiles laid. runeCount counts rune stones only and drives their alternating
            // facing.
            int n = 0, runeCount = 0;
            var comingIn = new List<GameObject>();
            var goingOut = new List<GameObject>();
            float t;
            // t steps by 0.035 from 0 to 0.98, since the next step, 1.015, exceeds 1.001, so 29
            // tiles are laid. Each tile is sunk 0.05 under G and turned t·400°, which is 14° more
            // per step.
            for (t = 0f; t <= 1.001f; t += 0.035f)
            {
                var p = Bezier(from, bend, to, t);
                SkyProp("blackmarble_tile_floor_1x1", new Vector3(p.x, G(p.x, p.y) - 0.05f, p.y),
                    new Vector3(0f, t * 400f, 0f));
                // The test runs before n increments, so markers go at tiles 2, 6, 10…, every
                // fourth tile, 2.6 to either side of the path.
                if (n++ % 4 == 2)
                {
                    // The direction is taken toward a point 0.02 further along the curve, clamped
                    // at t = 1. across is its perpendicular in the ground plane.
                    var along = (Bezier(from, bend, to, Mathf.Min(1f, t + 0.02f)) - p).normalized;
                    var across = new Vector2(-along.y, along.x).normalized;
                    foreach (float side in new[] { -1f, 1f })
                    {
                        var q = p + across * side * 2.6f;
                        var foot = new Vector3(q.x, G(q.x, q.y) - 0.2f, q.y);
                        // After the increment, n is 3, 7, 11…, so n/4 is 0, 1, 2…. Adding 1 for
                        // the +1 side makes the two sides differ and swap at each station. For
                        // example, station 0 has a pillar at side −1 and a rune stone at +1.
                        bool pillar = (n / 4 + (side > 0f ? 1 : 0)) % 2 == 0;
                        var piece = pillar
                            ? SkyPart("GDKing", "platforms/StonePillarTall/StonePillar", "",
                                new Vector3(q.x, G(q.x, q.y) - 0.3f, q.y), n * 31f, 0.7f)
                            : SkyPart("Runestone_Meadows", "", "runestone", foot, 0f, 1f);
                        // When the rune stone can't be cut out, a pillar stands in its place but
                        // gets no brazier. A missing pillar leaves its spot empty.
                        if (piece == null && !pillar)
                        {
                            SkyPart("GDKing", "platforms/StonePillarTall/StonePillar", "",
                                new Vector3(q.x, G(q.x, q.y) - 0.3f, q.y), n * 31f, 0.7f);
                        }
                        else if (pillar)
                        {
                            // The brazier sits at the pillar's top, read from its bounds after
                            // placement. The blue brazier is used only if the first prefab doesn't
                            // exist.
                            if (piece != null)
                                Lamp("piece_brazierfloor02", "MountainKit_brazier_blue",
                                    new Vector3(q.x, SkyBounds(piece).max.y, q.y));
                        }
                        else
                        {
                            // Rune stones alternate: even ones face back toward the start
                            // (−along), odd ones toward the far end. Subtracting
                            // across·side·0.6 also turns each one toward the path's middle.
                            bool inward = runeCount++ % 2 == 0;
                            var look = (inward ? -along : along) - across * side * 0.6f;
                            FaceRune(piece, new Vector3(look.x, 0f, look.y), foot);
                            (inward ? comingIn : goingOut).Add(piece);
                        }
                    }
                }
            }
            // Both lists hold only stones that were built. Coming-in stones get RunesIn in
            // placement order, wrapping when stones outnumber texts. Going-out stones are taken
            // from the list's end, so RunesOut[0] goes on the stone placed last, nearest the end
            // of the path.
            for (int i = 0; i < comingIn.Count; i++)
                Readable(comingIn[i], RunesIn[i % RunesIn.Length]);
            for (int i = 0; i < goingOut.Count; i++)
                Readable(goingOut[goingOut.Count - 1 - i], RunesOut[i % RunesOut.Length]);
            Plugin.Debug("Valhalla: " + comingIn.Count + " rune stones to read coming in, "
                + goingOut.Count + " going out");
        }

        /// <summary>
        /// front is the negative of the stone's thinner horizontal axis in its own bounds: −x if x
        /// is no wider than z, else −z. That is the normal of one broad face. It is carried through
        /// the current rotation and flattened, and the signed angle to look about the vertical is
        /// applied as a yaw in front of the existing rotation, so any tilt is kept. Put then
        /// re-seats the stone on foot, because turning shifts its bounds.
        /// </summary>
        private static void FaceRune(GameObject stone, Vector3 look, Vector3 foot)
        {
            var b = OwnBounds(stone);
            var front = (b.size.x <= b.size.z ? Vector3.right : Vector3.forward) * -1f;
            var facing = stone.transform.localRotation * front;
            facing.y = 0f;
            float yaw = Vector3.SignedAngle(facing, look, Vector3.up);
            stone.transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * stone.transform.localRotation;
            Put(stone, foot, false);
        }

        /// <summary>
        /// The rune text is kept on a ValhallaRune component added to the stone itself.
        /// </summary>
        private static void Readable(GameObject stone, string text)
        {
            var rune = stone.AddComponent<ValhallaRune>();
            rune.text = text;
        }

        /// <summary>
        /// Quadratic Bézier: it gives a at t = 0 and c at t = 1. At t = 0.5 it gives 0.25a + 0.5b +
        /// 0.25c, so the curve bends toward b without passing through it.
        /// </summary>
        private static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, float t)
            => (1 - t) * (1 - t) * a + 2 * (1 - t) * t * b + t * t * c;

        /// <summary>
        /// Cuts one piece out of a game location. The location is cloned through Jotunn's
        /// ZoneManager under a unique name (locationName + "_Part" + counter), its prefab is kept
        /// in skySources, and the cloned custom location is removed again. The cache also stores
        /// null, so a location that can't be found or cloned is tried once; later calls for it only
        /// count a miss.
        /// </summary>
        private static GameObject SkyPart(string location, string path, string word,
            Vector3 at, float yaw, float scale)
        {
            GameObject source;
            if (!skySources.TryGetValue(location, out source))
            {
                source = null;
                if (FindLocation(new[] { location }) != null)
                {
                    var loc = Jotunn.Managers.ZoneManager.Instance.CreateClonedLocation(
                        locationName + "_Part" + (vanillaCount++), location);
                    if (loc != null && loc.Prefab != null)
                    {
                        source = loc.Prefab;
                        Jotunn.Managers.ZoneManager.Instance.DestroyCustomLocation(loc.Name);
                    }
                }
                skySources[location] = source;
            }
            if (source == null)
            {
                missing++;
                return null;
            }
            // A non-empty path finds the child exactly with Transform.Find. Otherwise Named
            // searches for a descendant whose name contains word.
            var t = path.Length > 0 ? source.transform.Find(path) : Named(source.transform, word);
            if (t == null)
            {
                missing++;
                Plugin.Log.LogWarning("Valhalla: no " + location + "/" + (path.Length > 0 ? path : "*" + word + "*"));
                return null;
            }
            // The piece is instantiated under parent with worldPositionStays false. Its rotation
            // is the part's rotation relative to the location root with yaw added in front. Its
            // scale is the part's world scale times scale.
            var go = UnityEngine.Object.Instantiate(t.gameObject, parent, false);
            go.name = t.name;
            Strip(go);
            go.transform.localRotation =
                Quaternion.Euler(0f, yaw, 0f) *
                (Quaternion.Inverse(source.transform.rotation) * t.rotation);
            go.transform.localScale = Vector3.Scale(t.lossyScale, new Vector3(scale, scale, scale));
            Put(go, at, false);
            built++;
            return go;
        }

        /// <summary>
        /// Depth-first search: each child is tested before its own children. A child matches only
        /// if it or something under it has a MeshFilter, inactive ones included, so an empty node
        /// whose name contains word is passed over. The starting transform itself is never tested,
        /// and null means nothing matched.
        /// </summary>
        private static Transform Named(Transform t, string word)
        {
            foreach (Transform c in t)
            {
                if (c.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0 &&
                    c.GetComponentInChildren<MeshFilter>(true) != null)
                    return c;
                var deeper = Named(c, word);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// Turns a piece a quarter turn about the vertical when its drawn z extent exceeds its x
        /// extent, then re-puts it at the same point. A null piece is ignored.
        /// </summary>
        private static void AlongX(GameObject go, Vector3 at)
        {
            if (go == null) return;
            var b = SkyBounds(go);
            if (b.size.x >= b.size.z) return; // reads as lying that way already
            go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f) * go.transform.localRotation;
            Put(go, at, false);
        }

        /// <summary>
        /// Returns the horizontal direction a Chair's attach point faces, in the prefab's own
        /// frame. It returns zero when there is no chair, no attach point, or the flattened
        /// direction's squared length is 0.01 or less, i.e. it points almost straight up or down.
        /// </summary>
        private static Vector3 SeatFacing(GameObject prefab)
        {
            var chair = prefab != null ? prefab.GetComponentInChildren<Chair>(true) : null;
            if (chair == null || chair.m_attachPoint == null)
                return Vector3.zero;
            var dir = prefab.transform.InverseTransformDirection(chair.m_attachPoint.forward);
            dir.y = 0;
            return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero;
        }

        /// <summary>
        /// A zero own direction means no known front and gives no turn.
        /// </summary>
        private static float YawFor(Vector3 own, Vector3 want)
        {
            return own == Vector3.zero ? 0f : Vector3.SignedAngle(own, want, Vector3.up);
        }

        /// <summary>
        /// Turns a seat prefab so its chair faces along look. A prefab without a chair is placed
        /// unturned and noted in the debug log.
        /// </summary>
        private static GameObject SkySeat(string name, Vector3 at, Vector3 look)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            Vector3 facing = SeatFacing(prefab);
            if (facing == Vector3.zero)
                Plugin.Debug("Valhalla: " + name + " has no seat to face by");
            return SkyProp(name, at, new Vector3(0f, YawFor(facing, look), 0f));
        }

        /// <summary>
        /// ItemAxes picks, from the item's own bounds, which axis is its front and which axis and
        /// sign is its top. The rotation maps that own front onto face and that own top onto up.
        /// Before that, up is made perpendicular to face; if it is parallel to face, forward is
        /// used instead. The result goes to SkyProp as Euler angles, with byTop passed on.
        /// </summary>
        private static GameObject SkyItem(string name, Vector3 at, Vector3 face, Vector3 up,
            bool byTop = false, bool otherEndUp = false)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                missing++;
                return null;
            }
            var b = OwnBounds(prefab);
            int front, top;
            float topSign;
            ItemAxes(b, otherEndUp, out front, out top, out topSign);
            var ownFront = Vector3.zero;
            var ownTop = Vector3.zero;
            ownFront[front] = 1f;
            ownTop[top] = topSign;
            var flatUp = Vector3.ProjectOnPlane(up, face);
            if (flatUp.sqrMagnitude < 0.001f)
                flatUp = Vector3.ProjectOnPlane(Vector3.forward, face);
            var turn = Quaternion.LookRotation(face, flatUp) *
                Quaternion.Inverse(Quaternion.LookRotation(ownFront, ownTop));
            return SkyProp(name, at, turn.eulerAngles, byTop);
        }

        /// <summary>
        /// Builds a box in the prefab's own frame around every mesh that is set and passes
        /// ActiveBelow. Bits 0, 1 and 2 of i choose − or + on x, y and z for each of a mesh's 8
        /// bounds corners. Each corner is carried into the root's space and enclosed, so rotated
        /// children are still fully covered. With no such mesh, the default zero-size box at the
        /// origin is returned.
        /// </summary>
        private static Bounds OwnBounds(GameObject prefab)
        {
            bool any = false;
            var b = default(Bounds);
            foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null || !ActiveBelow(mf.transform, prefab.transform)) continue;
                var toLocal = prefab.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                var mb = mf.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    var corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    var p = toLocal.MultiplyPoint3x4(corner);
                    if (!any)
                    {
                        b = new Bounds(p, Vector3.zero);
                        any = true;
                    }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        /// <summary>
        /// Finds the direction a sloped surface falls toward. The largest solid BoxCollider is
        /// chosen by its biggest face area after world scale. Its thinnest axis is taken as the
        /// surface normal in the prefab's frame and flipped to point up; e.g. a 45° normal of
        /// (0.71, 0.71, 0) gives (1, 0, 0). Near-flat or near-vertical boxes, whose horizontal part
        /// or height is 0.2 or less, return zero, as do prefabs with no solid box.
        /// </summary>
        private static Vector3 Downhill(GameObject prefab)
        {
            BoxCollider biggest = null;
            float area = 0f;
            foreach (var box in prefab.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box.isTrigger) continue;
                var size = Vector3.Scale(box.size, box.transform.lossyScale);
                float face = Mathf.Max(size.x * size.y, Mathf.Max(size.y * size.z, size.x * size.z));
                if (face > area)
                {
                    biggest = box;
                    area = face;
                }
            }
            if (biggest == null) return Vector3.zero;
            var s = Vector3.Scale(biggest.size, biggest.transform.lossyScale);
            int thin = s.x <= s.y && s.x <= s.z ? 0 : s.y <= s.z ? 1 : 2;
            var axis = Vector3.zero;
            axis[thin] = 1f;
            var normal = prefab.transform.InverseTransformDirection(biggest.transform.TransformDirection(axis));
            if (normal.y < 0f) normal = -normal;
            var flat = new Vector3(normal.x, 0f, normal.z);
            if (!(flat.magnitude > 0.2f) || !(normal.y > 0.2f)) return Vector3.zero;
            return flat.normalized;
        }

        /// <summary>
        /// After Put places the piece at at, it is slid along x or z, whichever dominates in
        /// toward, until the solid box's face on the toward side sits at contact. For example,
        /// toward (0, 0, −1) moves it by contact − solid min z. The drawn face on that side is then
        /// compared with contact, and a gap over 0.08 m either way is recorded in checks as short
        /// or past.
        /// </summary>
        private static void PutAgainst(GameObject go, Vector3 at, Vector3 toward,
            float contact)
        {
            if (go == null) return;
            Put(go, at, false);
            var a = SkySolid(go); var p0 = go.transform.localPosition;
            bool along_x = Mathf.Abs(toward.x) > 0.5f;
            float s = along_x ? Mathf.Sign(toward.x) : Mathf.Sign(toward.z);
            float solidSide = along_x ? (s > 0 ? a.max.x : a.min.x) : (s > 0 ? a.max.z : a.min.z);
            if (along_x) p0.x += contact - solidSide; else p0.z += contact - solidSide;
            go.transform.localPosition = p0;
            var shown = SkyBounds(go);
            float reach = along_x ? (s > 0 ? shown.max.x : shown.min.x) : (s > 0 ? shown.max.z : shown.min.z);
            float gap = (contact - reach) * s;
            if (Mathf.Abs(gap) > 0.08f)
                checks.Add(go.name + " at " + p0.ToString("F1") + ": its solid side touches; its drawn side " +
                    (gap > 0 ? "stops " + gap.ToString("F2") + " m short" : "reaches " + (-gap).ToString("F2") + " m past"));
        }

        /// <summary>
        /// Rounds a size down to an even number with 0.1 of slack, never returning less than 1: 3.9
        /// gives 4, 3.8 gives 2, and 0.5 gives 1.
        /// </summary>
        private static float Grid(float size)
        {
            return Mathf.Max(1f, Mathf.Floor(size / 2f + 0.05f) * 2f);
        }

        /// <summary>
        /// SolidBounds with y taken from floorHeight, the same frame as SkyBounds, so PutAgainst
        /// can compare the two directly.
        /// </summary>
        private static Bounds SkySolid(GameObject go)
        {
            var b = SolidBounds(go);
            b.center -= new Vector3(0, floorHeight, 0);
            return b;
        }

        /// <summary>
        /// Logs one line per prefab name placed by SkyProp, in sorted order. Each line gives the
        /// drawn size and extent, up to 3 non-trigger colliders (box size, centre in the prefab's
        /// frame, rotation), the seat facing, the downhill direction and up to 8 snap points. Names
        /// with no prefab are skipped.
        /// </summary>
        private static void LogCatalogue()
        {
            var names = new List<string>(usedNames);
            names.Sort();
            foreach (var n in names)
            {
                var prefab = PrefabManager.Instance.GetPrefab(n);
                if (prefab == null) continue;
                var drawn = OwnBounds(prefab);
                var snaps = SnapPoints(prefab);
                string snapTxt = "";
                for (int i = 0; i < snaps.Count && i < 8; i++)
                    snapTxt += (i > 0 ? " " : "") + snaps[i].ToString("F2");
                var solid = new List<string>();
                foreach (var col in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (col.isTrigger || solid.Count >= 3) continue;
                    var box = col as BoxCollider;
                    solid.Add(col.GetType().Name + (box != null
                        ? " " + Vector3.Scale(box.size, box.transform.lossyScale).ToString("F2")
                          + " at " + prefab.transform.InverseTransformPoint(
                                box.transform.TransformPoint(box.center)).ToString("F2")
                          + " turned " + box.transform.rotation.eulerAngles.ToString("F0")
                        : ""));
                }
                var seat = SeatFacing(prefab);
                var runs = Downhill(prefab);
                Plugin.Log.LogInfo("Valhalla piece " + n + ": drawn " + drawn.size.ToString("F2")
                    + " from " + drawn.min.ToString("F2") + " to " + drawn.max.ToString("F2")
                    + (solid.Count > 0 ? "; solid " + string.Join(", ", solid.ToArray()) : "; nothing solid")
                    + (seat != Vector3.zero ? "; seat looks " + seat.ToString("F2") : "")
                    + (runs != Vector3.zero ? "; runs down " + runs.ToString("F2") : "")
                    + (snaps.Count > 0 ? "; " + snaps.Count + " snap points " + snapTxt : ""));
            }
        }

        private static void LogChecks()
        {
            // Reports what PutAgainst recorded; an empty list gives a single all-clear line.
            if (checks.Count == 0) Plugin.Log.LogInfo("Valhalla check: everything that leans touches what it leans on");
            else
            {
                Plugin.Log.LogInfo("Valhalla check: " + checks.Count + " to look at");
                foreach (var c in checks) Plugin.Log.LogInfo("Valhalla check: " + c);
            }
        }

        /// <summary>
        /// The order matters here. The rotation is set first, then the optional first callback runs
        /// on the raw instance, before LightFires and Strip. Put comes last, so it measures the
        /// final shape. A missing prefab counts in missing and returns null.
        /// </summary>
        private static GameObject SkyProp(string name, Vector3 at, Vector3 euler = default,
            bool byTop = false, Action<GameObject> first = null)
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                missing++;
                Plugin.Debug("Valhalla: no " + name);
                return null;
            }
            usedNames.Add(name);
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = prefab.name;
            go.transform.localRotation = Quaternion.Euler(euler);
            if (first != null) first(go);
            LightFires(go);
            Strip(go);
            // Item prefabs get their solid colliders moved to the static_solid layer. Their
            // particle systems are silenced: child ones are switched off, and the root one is
            // stopped from playing, emitting or drawing.
            if (prefab.GetComponent<ItemDrop>() != null)
                foreach (var col in go.GetComponentsInChildren<Collider>(true))
                    if (!col.isTrigger)
                        col.gameObject.layer = LayerMask.NameToLayer("static_solid");
            if (prefab.GetComponent<ItemDrop>() != null)
                foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps.gameObject != go) { ps.gameObject.SetActive(false); continue; }
                    var main = ps.main; main.playOnAwake = false;
                    var emission = ps.emission; emission.enabled = false;
                    var rend = ps.GetComponent<ParticleSystemRenderer>();
                    if (rend != null) rend.enabled = false;
                }
            Put(go, at, byTop);
            built++;
            return go;
        }

        private static GameObject Lamp(string name, string otherwise, Vector3 at)
        {
            // otherwise is used only when name has no prefab. If neither exists, SkyProp returns
            // null.
            var picked = PrefabManager.Instance.GetPrefab(name) != null ? name : otherwise;
            return SkyProp(picked, at, Vector3.zero);
        }

        private static void Put(GameObject go, Vector3 at, bool byTop = false)
        {
            // Resetting localPosition before measuring keeps the bounds handed to Move independent
            // of where the object already was.
            go.transform.localPosition = Vector3.zero;
            Move(go, SkyBounds(go), at, byTop);
        }

        private static Bounds SkyBounds(GameObject go)
        {
            // LocalBounds with heights counted from floorHeight rather than from the parent's
            // origin.
            var b = LocalBounds(go);
            b.center -= new Vector3(0, floorHeight, 0);
            return b;
        }

        /// <summary>
        /// Returns the first entry in names that exists as a prefab. Otherwise it returns the first
        /// ZNetScene prefab whose lowercased name contains every part and none of those marked with
        /// a leading "!", so "ashwood", "pole", "!1m" rejects any name containing "1m". The answer,
        /// null included, is cached per names-and-parts key.
        /// </summary>
        private static string Prefab(string[] names, params string[] parts)
        {
            var key = string.Join("|", names) + "#" + string.Join("|", parts);
            if (found.TryGetValue(key, out var hit)) return hit;
            hit = null;
            foreach (var n in names)
                if (PrefabManager.Instance.GetPrefab(n) != null) { hit = n; break; }
            if (hit == null && ZNetScene.instance != null)
                foreach (var p in ZNetScene.instance.m_prefabs)
                {
                    if (p == null) continue;
                    var low = p.name.ToLowerInvariant();
                    bool all = true;
                    foreach (var s in parts)
                        if (s.StartsWith("!") ? low.Contains(s.Substring(1)) : !low.Contains(s)) { all = false; break; }
                    if (all) { hit = p.name; break; }
                }
            found[key] = hit;
            Plugin.Debug("Valhalla: shelter piece " + key + " -> " + (hit ?? "none"));
            return hit;
        }

        /// <summary>
        /// Builds an open shelter on two rows of posts at c.x ± px, one pair for each offset in zs.
        /// Each post runs from 0.15 under the lower of floor and G up to floor + height. Side beams
        /// run 0.4 past the end posts, and cross beams join each pair and reach 0.3 beyond them.
        /// </summary>
        private static void Shelter(Vector2 c, float floor, float px, float[] zs,
            int rows, float height)
        {
            var poleN = Prefab(new[] { "Ashwood_pole_2m", "ashwood_pole_2m" },
                new[] { "ashwood", "pole", "!1m" });
            var beamN = Prefab(new[] { "Ashwood_beam_2m", "ashwood_beam_2m" },
                new[] { "ashwood", "beam", "2m" });
            if (poleN == null) poleN = "wood_pole2";
            if (beamN == null) beamN = "wood_beam";
            float eaveY = floor + height;
            float zMin = float.MaxValue, zMax = float.MinValue;
            foreach (var z in zs) { zMin = Mathf.Min(zMin, z); zMax = Mathf.Max(zMax, z); }

            foreach (var side in new[] { -1f, 1f })
            {
                foreach (var zo in zs)
                {
                    float px0 = c.x + side * px;
                    Stick(poleN, new Vector3(px0, Mathf.Min(floor, G(px0, c.y + zo)) - 0.15f, c.y + zo),
                          new Vector3(px0, eaveY, c.y + zo), 0.32f);
                }
                Stick(beamN, new Vector3(c.x + side * px, eaveY - 0.13f, c.y + zMin - 0.4f),
                             new Vector3(c.x + side * px, eaveY - 0.13f, c.y + zMax + 0.4f), Thin);
            }
            foreach (var zo in zs)
                Stick(beamN, new Vector3(c.x - px - 0.3f, eaveY - 0.39f, c.y + zo),
                             new Vector3(c.x + px + 0.3f, eaveY - 0.39f, c.y + zo), Thin);

            // If Slope can't measure the thatch, the posts and beams stay up with no roof.
            if (!Slope(Thatch, out float run, out float slope))
            {
                Plugin.Log.LogWarning("Valhalla: no wood_roof_45 to roof the shelter with");
                return;
            }
            // The roof's eave edge lies halfSpan out from the centre, and bearerY is lowered so
            // the slope crosses eaveY right above the posts. For example, rows 2, run 1.4, px 2.2,
            // slope 1 and eaveY 3 give halfSpan 2.8 and bearerY 2.4.
            float halfSpan = rows * run;
            float bearerY = eaveY - (halfSpan - px) * slope;
            float ridge = Roof(bearerY, halfSpan, c.y + zMin, c.y + zMax, Thatch, ThatchCap, c.x);
            // Runner beams stand 1.12 beyond the end posts at both gables. Each rises from an
            // eave, 0.22 above the roof line, to 0.9 past the centre. Because its run is halfSpan
            // + overhang and its rise is (halfSpan + overhang)·slope, it keeps the roof's slope.
            const float miss = 0.22f, overhang = 0.9f, runnerSkin = 0.12f;
            float rT = c.y + zMin - 1f - runnerSkin, rB = c.y + zMax + 1f + runnerSkin;
            foreach (var rz in new[] { rT, rB })
                foreach (float ox in new[] { -1f, 1f })
                {
                    var lowEnd = new Vector3(c.x + ox * halfSpan, bearerY + miss, rz);
                    var highEnd = new Vector3(c.x - ox * overhang, bearerY + (halfSpan + overhang) * slope + miss, rz);
                    Stick(beamN, lowEnd, highEnd, Thin * 0.9f);
                }

            Plugin.Debug("Valhalla: shelter at " + c + ": " + (zs.Length * 2) + " " + poleN + " posts to "
                + eaveY.ToString("F2") + ", eaves " + (halfSpan * 2f).ToString("F1") + " m apart at "
                + bearerY.ToString("F2") + " (run " + run.ToString("F2") + ", slope " + slope.ToString("F2")
                + "), ridge at " + ridge.ToString("F2"));
        }
    }
}
