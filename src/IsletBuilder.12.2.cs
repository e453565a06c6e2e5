using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        private static void Lookout()
        {
            // Four tiers of stone, each smaller than the one below, with a
            // stair up every side.
            float z = LookoutZ;
            // Each tier is three metres narrower than the one below, so every tier leaves a 1.5 m
            // ledge on each side for the stairs that climb onto it.
            float[] sides = { 14f, 11f, 8f, 5f };
            // Running height of the top of the tier built so far; each tier starts where the
            // previous one ended.
            float toTop = 0f;
            float[] tops = new float[sides.Length];
            int i;
            for (i = 0; i < sides.Length; i++)
            {
                // Block returns the height of its top face, which becomes this tier's stair target
                // and the next tier's base.
                tops[i] = Block(new Vector3(0f, toTop, z), sides[i], FloorRise, sides[i]);
                float edge = sides[i] / 2f;
                // The two flights along Z sit on the tier's front and back edges, and the two
                // along X on its left and right, each leading outward by the sign given.
                Stair(0f, toTop, tops[i], z - edge, -1f, 3f);
                Stair(0f, toTop, tops[i], z + edge, 1f, 3f);
                StairAlongX(z, toTop, tops[i], -edge, -1f, 3f);
                StairAlongX(z, toTop, tops[i], edge, 1f, 3f);
                toTop = tops[i];
            }
            // The seat and its braziers stand on the topmost tier, whatever height the four floor
            // rises add up to.
            float top = toTop;
            // The high seat on the top tier, with a brazier at each corner.
            GameObject throne = SkySeat(
                "piece_blackmarble_throne", new Vector3(0f, top, z), Vector3.forward);
            // The braziers stand 1.9 m from the middle on each axis, so they stay inside the 5 m
            // top tier, whose edge is at 2.5 m.
            foreach (float side in new[] { -1.9f, 1.9f })
            {
                foreach (float far in new[] { -1.9f, 1.9f })
                {
                    SkyProp("piece_brazierfloor01",
                        new Vector3(side, top, z + far), Vector3.zero);
                }
            }
            // A missing seat is only logged; the rest of the lookout is still built around where
            // it would have stood.
            if (throne == null)
            {
                Plugin.Log.LogWarning("Valhalla: no high seat on Hlidskjalf");
            }

            // The hall's frame: four six metre pillars on the first tier,
            // beams along both sides and a roof above them.
            float hall = tops[0] + 6f;
            // The pillars stand at 6.1 m from the middle, inside the first tier's 7 m half-width
            // and outside the second tier's 5.5 m.
            foreach (float across in new[] { -6.1f, 6.1f })
            {
                foreach (float along in new[] { -6.1f, 6.1f })
                {
                    Pillar(new Vector3(across, tops[0], z + along), 6f);
                }
            }
            // Fallback roof height and overhang, used when no beam can be measured.
            float roofLevel = hall + 0.3f;
            float roofOut = 6.25f;
            // Beams are laid at -4, 0 and 4 along Z, a row of three beams on each side of the
            // frame.
            for (float run = -4f; run <= 4f; run += 4f)
            {
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 at = new Vector3(side * 6.1f, hall, z + run);
                    GameObject beam = SkyProp(
                        "darkwood_beam4x4", at, Vector3.zero);
                    AlongZ(beam, at);
                    // Only beams on the positive side are measured; the last one measured sets the
                    // roof's height and reach, on the assumption that the frame mirrors across the
                    // middle.
                    if (beam != null && side > 0f)
                    {
                        Bounds covers = SkyBounds(beam);
                        roofLevel = covers.max.y;
                        roofOut = covers.max.x;
                    }
                }
            }
            // Roof returns NaN when it builds nothing, and the ravens are then left out, since
            // there is no ridge for them to sit on.
            float ridge = Roof(roofLevel, roofOut, z - 6f, z + 6f);
            if (float.IsNaN(ridge))
            {
                return;
            }
            // The raven at the far end faces forward and the one at the near end is turned half
            // round, so both look away from the middle.
            foreach (float end in new[] { 1f, -1f })
            {
                // A raven at each end of the ridge, facing outward.
                SkyPivot("darkwood_raven", new Vector3(
                    0f, ridge + 0.24f, z + end * 5.8f),
                    Quaternion.Euler(0f, end > 0f ? 0f : 180f, 0f));
            }
        }

        /// <summary>
        /// A climb that runs along the flight's own line, made of one step
        /// for every twenty-five centimetres the way rises.
        /// </summary>
        private static void StairAlongX(float zMiddle, float from, float to,
            float edge, float way, float width)
        {
            // A rise under 15 cm needs no stair and gets none.
            float rise = to - from;
            if (rise < 0.15f)
            {
                return;
            }
            // One step per 25 cm of rise, but never fewer than two; a rise of 1 m gives 4 steps.
            int steps = Mathf.Max(2, Mathf.CeilToInt(rise / 0.25f));
            for (int step = 1; step <= steps; step++)
            {
                // Each step is 0.45 m deep, and the first is furthest out; step k of n is
                // (k/(n+1)) of the rise tall, so the last stays below the top and never stands
                // proud of the tier.
                Block(new Vector3(
                    edge + way * (0.45f * (steps - step) + 0.225f),
                    from, zMiddle),
                    0.45f, rise * step / (steps + 1), width);
            }
        }

        /// <summary>
        /// The feast: two rows of tables with a bench at either side of
        /// each, a firepit between the rows and torches around it.
        /// </summary>
        private static void BrimFeast()
        {
            // The two rows of tables stand 4.2 m either side of the feast's middle.
            foreach (float across in new[] { Feast.x - 4.2f, Feast.x + 4.2f })
            {
                // The small allowance keeps the third table from being lost to float error, giving
                // tables at -6, 0 and +6.
                for (float along = Feast.y - 6f; along <= Feast.y + 6f + 0.01f; along += 6f)
                {
                    Vector3 at = new Vector3(across, 0f, along);
                    GameObject table = SkyProp("piece_table_oak", at, Vector3.zero);
                    AlongZ(table, at);
                    foreach (float side in new[] { -1.4f, 1.4f })
                    {
                        // A bench on each side of the table faces in toward it, so its facing is
                        // the opposite of its offset.
                        SkySeat("piece_bench01",
                            new Vector3(across + side, 0f, along),
                            new Vector3(-Mathf.Sign(side), 0f, 0f));
                    }
                    // Every table takes the next value of the shared meals counter, so each laid
                    // table differs from the last.
                    Laid(table, meals++);
                }
            }

            SkyProp("fire_pit_iron", new Vector3(Feast.x, 0f, Feast.y),
                Vector3.zero);
            foreach (float across in new[] { -8f, 8f })
            {
                // The back torches stand at DuelRadius from the middle, not at a fixed distance.
                foreach (float along in new[] { -10f, DuelRadius })
                {
                    SkyProp("piece_groundtorch_wood",
                        new Vector3(Feast.x + across, 0f, Feast.y + along),
                        Vector3.zero);
                }
            }
        }

        /// <summary>
        /// The training yard: a floor, a low wall along its south side with
        /// shields leaning on it, training dummies, an armour stand at each
        /// end and a spear stand.
        /// </summary>
        private static void EinherjarYard()
        {
            // The floor's top height is where everything else in the yard stands.
            float floor = Block(new Vector3(Yard.x, 0f, Yard.y), 18f, 0.25f, 14f);
            float wall = Block(new Vector3(Yard.x, floor, Yard.y - 6.4f),
                NoBuildRadius, 1.1f, 0.5f);
            // The wall's inner face, which the shields lean against.
            float wallHead = Yard.y - 6.4f + 0.25f;

            for (int i = 0; i < 6; i++)
            {
                // Six shields 2.4 m apart, from 6 m left of the middle, stand 0.8 m in front of
                // the wall's middle line.
                Vector3 at = new Vector3(Yard.x - 6f + i * 2.4f, floor, Yard.y - 5.6f);
                // The index steps through the shield names three at a time from the third, so
                // neighbouring shields differ.
                string item = ShieldNames[(i * 3 + 2) % ShieldNames.Length];
                // Each shield faces forward and leans back slightly, then slides back until it
                // meets the wall's inner face.
                PutAgainst(SkyItem(item, at,
                    (Vector3.forward + Vector3.up * 0.27f).normalized, Vector3.up, false), at,
                    Vector3.back, wallHead);
            }

            for (int i = 0; i < 4; i++)
            {
                // The dummies alternate between the two kinds and are turned 12° more each one
                // along, so they do not stand in a row all facing the same way.
                SkyProp(i % 2 == 0
                        ? "Morkhalla_Trainingdummy1" : "Morkhalla_Trainingdummy2",
                    new Vector3(Yard.x - 6f + i * 4f, floor, Yard.y + 4f),
                    new Vector3(0f, 180f + i * 12f, 0f));
            }

            foreach (float side in new[] { -8f, 8f })
            {
                // An armour stand at each end, turned toward the middle.
                SkyProp("ArmorStand_Male",
                    new Vector3(Yard.x + side, floor, Yard.y),
                    new Vector3(0f, side < 0f ? 90f : -90f, 0f));
            }

            // The spear stand: two posts, and a beam laid across them at
            // chest height for the spears to lean against.
            foreach (float side in new[] { -2.15f, 2.15f })
            {
                SkyProp("darkwood_pole", new Vector3(Yard.x + side, floor,
                    Yard.y - 1f), Vector3.zero);
            }
            Vector3 beam = new Vector3(Yard.x, floor + 1.4f, Yard.y - 1f);
            GameObject log = SkyProp("darkwood_beam4x4", beam, Vector3.zero);
            AlongX(log, beam);
            // Without a beam, its far face is taken as 15 cm behind where it would have stood.
            float backOfLog = log != null ? SkyBounds(log).max.z : beam.z + 0.15f;
            for (int i = 0; i < 4; i++)
            {
                // Four spears 1 m apart, just in front of the beam, each leaning back by about 7°
                // and slid back until it meets the beam's far face.
                Vector3 at = new Vector3(Yard.x - 1.5f + i * 1f, floor, Yard.y - 0.4f);
                PutAgainst(SkyItem(SpearNames[i % SpearNames.Length], at,
                    Vector3.forward, (Vector3.up + Vector3.back * 0.12f).normalized,
                    false, true), at, Vector3.back, backOfLog);
            }

            // Only the wall's top height is logged; nothing else uses it.
            Plugin.Debug(
                $"Valhalla: the yard's wall top at {wall:F2}");
        }

        /// <summary>
        /// A path of pale tiles laid along a curve from the arrival toward
        /// the feast, with a pair of stones beside every fourth tile: lit
        /// pillars on one side, readable rune stones on the other.
        /// </summary>
        private static void MemorialPath()
        {
            Vector2 from = new Vector2(
                Yard.x - 6f, ValhallaArrival.z + 4f);
            Vector2 to = new Vector2(
                Feast.x + 9f, Feast.y - 12f);
            // The curve bends through a fixed point in islet coordinates, not one taken from the
            // yard or the feast.
            Vector2 control = new Vector2(-34f, -46f);
            int pairing = 0;
            int quay = 0;
            var inStones = new List<GameObject>();
            var outStones = new List<GameObject>();
            // A step of 0.035 gives 29 tiles; the small allowance lets the last one land at the
            // curve's end, despite float error.
            for (float t = 0f; t <= 1.001f; t += 0.035f)
            {
                Vector2 at = Bezier(from, control, to, t);
                SkyProp("blackmarble_tile_floor_1x1", new Vector3(
                    at.x, G(at.x, at.y) - 0.05f, at.y), new Vector3(0f, t * 400f, 0f));
                // Stones stand beside every fourth tile, starting from the third.
                if (pairing++ % 4 != 2)
                {
                    continue;
                }
                // The direction ahead is read a little further along the curve; at the end, it
                // falls back to the end point itself.
                Vector2 tangent = (Bezier(from, control, to, Mathf.Min(1f, t + 0.02f)) - at).normalized;
                Vector2 across = new Vector2(-tangent.y, tangent.x).normalized;
                foreach (float side in new[] { -1f, 1f })
                {
                    // The stones stand 2.6 m to either side of the tile.
                    Vector2 spot = at + across * side * 2.6f;
                    Vector3 standing = new Vector3(
                        spot.x, G(spot.x, spot.y) - 0.2f, spot.y);
                    // Each time four rune stones have been set, the sides swap, so the pillars and
                    // rune stones change sides along the way.
                    bool inward = (quay / 4 + (side > 0f ? 1 : 0)) % 2 == 0;
                    GameObject stone = inward
                        ? SkyPart("GDKing",
                            "platforms/StonePillarTall/StonePillar", "",
                            new Vector3(spot.x, G(spot.x, spot.y) - 0.3f, spot.y),
                            pairing * 31f, 0.7f)
                        : SkyPart("Runestone_Meadows", "", "runestone", standing, 0f, 1f);
                    // A rune stone that could not be made is replaced by a
                    // pillar rather than left out.
                    if (stone == null && !inward)
                    {
                        SkyPart("GDKing",
                            "platforms/StonePillarTall/StonePillar", "",
                            new Vector3(spot.x, G(spot.x, spot.y) - 0.3f, spot.y),
                            pairing * 31f, 0.7f);
                    }
                    else if (inward)
                    {
                        if (stone != null)
                        {
                            Lamp("piece_brazierfloor02", "MountainKit_brazier_blue",
                                new Vector3(spot.x, SkyBounds(stone).max.y, spot.y));
                        }
                    }
                    else
                    {
                        // Rune stones alternate between facing those who come in and those who go
                        // out, and are listed apart for the two directions.
                        bool odd = quay++ % 2 == 0;
                        // The reader's direction is turned slightly toward the path, by the floor
                        // rise, so that the face looks at someone walking on the tiles.
                        Vector2 reader = (odd ? -tangent : tangent) - across * side * FloorRise;
                        FaceRune(stone, new Vector3(reader.x, 0f, reader.y), standing);
                        (odd ? inStones : outStones).Add(stone);
                    }
                }
            }
            for (int i = 0; i < inStones.Count; i++)
            {
                Readable(inStones[i], RunesIn[i % RunesIn.Length]);
            }
            for (int i = 0; i < outStones.Count; i++)
            {
                // Those going out read their stones from the far end back, so they start at the
                // first of their texts.
                Readable(outStones[outStones.Count - 1 - i], RunesOut[i % RunesOut.Length]);
            }
            Plugin.Debug($"Valhalla: {inStones.Count} rune stones to read coming in, "
                + $"{outStones.Count} going out");
        }

        /// <summary>
        /// Turns the stone so its reading face looks toward where the player
        /// will be when he comes along the way, and stands it at its foot.
        /// </summary>
        private static void FaceRune(GameObject stone, Vector3 look, Vector3 foot)
        {
            Bounds own = OwnBounds(stone);
            // The face of the stone is taken as its broad side: along X when the stone is thinner
            // in X, along Z otherwise, on its negative side.
            Vector3 face = (own.size.x <= own.size.z
                ? Vector3.right : Vector3.forward) * -1f;
            Vector3 now = stone.transform.localRotation * face;
            // Only the turn about the vertical is wanted, so any tilt in the face's direction is
            // dropped.
            now.y = 0f;
            float turn = Vector3.SignedAngle(now, look, Vector3.up);
            // The turn is added before the existing rotation, so the stone keeps its tilt and only
            // turns about the world's vertical.
            stone.transform.localRotation = Quaternion.Euler(0f, turn, 0f)
                * stone.transform.localRotation;
            Put(stone, foot, false);
        }

        private static void Readable(GameObject stone, string text)
        {
            ValhallaRune reading = stone.AddComponent<ValhallaRune>();
            reading.text = text;
        }

        private static Vector2 Bezier(Vector2 a, Vector2 b, Vector2 c, float t)
        {
            float s = 1f - t;
            return s * s * a + 2f * s * t * b + t * t * c;
        }

        /// <summary>
        /// One part of another location cloned in, found by its path or by a
        /// word in its name, scaled and turned to stand alone.
        /// </summary>
        private static GameObject SkyPart(string location, string path,
            string word, Vector3 at, float yaw, float scale)
        {
            // Every location is looked up once; a failure is cached as null, so it is not tried
            // again.
            if (!skySources.TryGetValue(location, out GameObject source))
            {
                source = null;
                if (FindLocation(new[] { location }) != null)
                {
                    // The location is cloned to reach its prefab, and the cloned location is then
                    // removed, while its prefab is kept as the source for parts.
                    CustomLocation instance = Jotunn.Managers.ZoneManager.Instance
                        .CreateClonedLocation(
                            $"{locationName}_Part{vanillaCount++}", location);
                    if (instance != null && instance.Prefab != null)
                    {
                        source = instance.Prefab;
                        Jotunn.Managers.ZoneManager.Instance
                            .DestroyCustomLocation(instance.Name);
                    }
                }
                skySources[location] = source;
            }
            if (source == null)
            {
                missing++;
                return null;
            }
            // A path finds one exact part; otherwise the first part whose name holds the word is
            // taken.
            Transform part = path.Length > 0
                ? source.transform.Find(path) : Named(source.transform, word);
            if (part == null)
            {
                missing++;
                Plugin.Log.LogWarning(
                    $"Valhalla: no {location}/{(path.Length > 0 ? path : "*" + word + "*")}");
                return null;
            }
            GameObject go = UnityEngine.Object.Instantiate(
                part.gameObject, parent, false);
            go.name = part.name;
            Strip(go);
            // The part keeps the rotation it had within its location, with the yaw given added on
            // top.
            go.transform.localRotation = Quaternion.Euler(0f, yaw, 0f)
                * (Quaternion.Inverse(source.transform.rotation) * part.rotation);
            // The part keeps its scale within its location, times the scale given.
            go.transform.localScale = part.lossyScale * scale;
            Put(go, at, false);
            built++;
            return go;
        }

        /// <summary>
        /// The first transform whose name mentions the word and which carries
        /// a mesh, searched depth first among everything a location carries.
        /// </summary>
        private static Transform Named(Transform t, string word)
        {
            foreach (Transform child in t)
            {
                // A node only counts when it or something below it carries a mesh, so empty groups
                // whose names match are passed over.
                if (child.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0
                    && child.GetComponentInChildren<MeshFilter>(true) != null)
                {
                    return child;
                }
                Transform found = Named(child, word);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Turns a piece a quarter round when it is longer along Z than
        /// along X, so that it runs along X.
        /// </summary>
        private static void AlongX(GameObject go, Vector3 at)
        {
            if (go == null)
            {
                return;
            }
            Bounds own = SkyBounds(go);
            // A piece already as long along X as along Z stays as it is.
            if (own.size.x >= own.size.z)
            {
                return;
            }
            go.transform.localRotation = Quaternion.Euler(0f, 90f, 0f)
                * go.transform.localRotation;
            // The turn moves its bounds, so the piece is set down again at its spot.
            Put(go, at, false);
        }

        /// <summary>
        /// Which way a piece's seat attachment point faces, read off the
        /// prefab's own Chair component.
        /// </summary>
        private static Vector3 SeatFacing(GameObject prefab)
        {
            // No prefab, or no seat point, gives zero, which means "place unturned".
            Chair chair = prefab != null ? prefab.GetComponentInChildren<Chair>(true) : null;
            if (chair == null || chair.m_attachPoint == null)
            {
                return Vector3.zero;
            }
            Vector3 local = prefab.transform.InverseTransformDirection(
                chair.m_attachPoint.forward);
            local.y = 0f;
            // An attach point facing nearly straight up or down gives no usable facing.
            return local.sqrMagnitude > 0.01f ? local.normalized : Vector3.zero;
        }

        private static float YawFor(Vector3 own, Vector3 want)
        {
            // Zero for a piece with no known front, so it is placed unturned.
            return own == Vector3.zero ? 0f
                : Vector3.SignedAngle(own, want, Vector3.up);
        }

        /// <summary>
        /// A seat turned to face a direction, by its own measured front
        /// rather than a guessed yaw; a seat with no declared facing is
        /// placed unturned.
        /// </summary>
        private static GameObject SkySeat(string name, Vector3 at, Vector3 look)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            Vector3 own = SeatFacing(prefab);
            if (own == Vector3.zero)
            {
                Plugin.Debug($"Valhalla: {name} has no seat to face by");
            }
            return SkyProp(name, at, new Vector3(0f, YawFor(own, look), 0f));
        }

        /// <summary>
        /// A portable item turned so its flat side faces the given way and
        /// its length points up along the given direction.
        /// </summary>
        /// <param name="byTop">Stand the piece by its own topmost edge rather
        /// than its lowest.</param>
        /// <param name="otherEndUp">Put the other end of the item up.</param>
        private static GameObject SkyItem(string name, Vector3 at,
            Vector3 face, Vector3 up, bool byTop, bool otherEndUp = false)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                missing++;
                return null;
            }
            Bounds own = OwnBounds(prefab);
            // ItemAxes finds the item's thin axis and its long axis, and which way along the long
            // axis counts as up.
            ItemAxes(own, otherEndUp, out int thick, out int up_base, out float signUp);
            Vector3 ownThick = Vector3.zero, ownUp = Vector3.zero;
            ownThick[thick] = 1f;
            ownUp[up_base] = signUp;
            Vector3 uprightHint = Vector3.ProjectOnPlane(up, face);
            // When the up given runs along the facing, forward is used to settle the turn instead.
            if (uprightHint.sqrMagnitude < 0.001f)
            {
                uprightHint = Vector3.ProjectOnPlane(Vector3.forward, face);
            }
            // The item's own thin and long axes are turned onto the facing and the upright.
            Quaternion orient = Quaternion.LookRotation(face, uprightHint)
                * Quaternion.Inverse(Quaternion.LookRotation(ownThick, ownUp));
            return SkyProp(name, at, orient.eulerAngles, byTop);
        }

        /// <summary>
        /// Bounds of one loaded prefab's own meshes alone, corners
        /// transformed through its local matrix: the prefab keeps every
        /// selection gizmo GameObject at identity inside an enormous
        /// bounds, so reading it off the root's own transform measures
        /// that helper rather than the item as a player sees it.
        /// </summary>
        private static Bounds OwnBounds(GameObject prefab)
        {
            bool any = false;
            // A prefab with no meshes gives empty bounds at the origin.
            Bounds total = new Bounds();
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                // Meshes under an inactive object do not count, since a player would not see them.
                if (filter.sharedMesh == null || !ActiveBelow(filter.transform, prefab.transform))
                {
                    continue;
                }
                Matrix4x4 local = prefab.transform.worldToLocalMatrix
                    * filter.transform.localToWorldMatrix;
                Bounds own = filter.sharedMesh.bounds;
                // All eight corners are taken through the matrix, so a rotated mesh still fits
                // inside the bounds.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = own.center + Vector3.Scale(own.extents, new Vector3(
                        (corner & 1) == 0 ? -1f : 1f,
                        (corner & 2) == 0 ? -1f : 1f,
                        (corner & 4) == 0 ? -1f : 1f));
                    Vector3 seen = local.MultiplyPoint3x4(point);
                    if (!any)
                    {
                        total = new Bounds(seen, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        total.Encapsulate(seen);
                    }
                }
            }
            return total;
        }

        /// <summary>
        /// Which way a prefab's largest collider runs: what "down the hill"
        /// means on a kit location cast onto a slope. Vector3.zero when none
        /// runs on it measurably.
        /// </summary>
        private static Vector3 Downhill(GameObject prefab)
        {
            BoxCollider biggest = null;
            float area = 0f;
            foreach (BoxCollider box in prefab.GetComponentsInChildren<BoxCollider>(true))
            {
                // Trigger colliders are not solid, so they are not counted.
                if (box.isTrigger)
                {
                    continue;
                }
                Vector3 size = Vector3.Scale(box.size, box.transform.lossyScale);
                // A box's largest face decides how big it is.
                float patch = Mathf.Max(size.x * size.y,
                    Mathf.Max(size.y * size.z, size.x * size.z));
                if (patch > area)
                {
                    biggest = box;
                    area = patch;
                }
            }
            if (biggest == null)
            {
                return Vector3.zero;
            }
            Vector3 sizes = Vector3.Scale(biggest.size, biggest.transform.lossyScale);
            // The box's thinnest axis is the normal to its broad face.
            int along = sizes.x <= sizes.y && sizes.x <= sizes.z ? 0
                : sizes.y <= sizes.z ? 1 : 2;
            Vector3 axis = Vector3.zero;
            axis[along] = 1f;
            Vector3 seen = prefab.transform.InverseTransformDirection(
                biggest.transform.TransformDirection(axis));
            // The normal is taken pointing up so that its level part always points the same way
            // down the slope.
            if (seen.y < 0f)
            {
                seen = -seen;
            }
            Vector3 flat = new Vector3(seen.x, 0f, seen.z);
            // Only a face tilted measurably counts: both its level part and its upward part must
            // be over 0.2.
            return flat.magnitude > 0.2f && seen.y > 0.2f ? flat.normalized : Vector3.zero;
        }

        /// <summary>
        /// Sets a piece down, then slides it toward a face until its solid
        /// side touches that face; where its drawn side misses the face by
        /// more than eight centimetres, a check is noted.
        /// </summary>
        private static void PutAgainst(GameObject go, Vector3 at, Vector3 toward, float contact)
        {
            if (go == null)
            {
                return;
            }
            // Setting down first gives the starting point from which the slide is measured.
            Put(go, at, false);
            Bounds solid = SkySolid(go);
            Vector3 position = go.transform.localPosition;
            // Only the major axis of the direction given counts: X when it clearly leans that way,
            // otherwise Z.
            bool alongX = Mathf.Abs(toward.x) > 0.5f;
            float way = alongX ? Mathf.Sign(toward.x) : Mathf.Sign(toward.z);
            float reach = alongX
                ? (way > 0f ? solid.max.x : solid.min.x)
                : (way > 0f ? solid.max.z : solid.min.z);
            if (alongX)
            {
                // The piece moves by the distance between its solid side and the face, so it
                // touches exactly.
                position.x += contact - reach;
            }
            else
            {
                position.z += contact - reach;
            }
            go.transform.localPosition = position;
            Bounds drawn = SkyBounds(go);
            float drawnReach = alongX
                ? (way > 0f ? drawn.max.x : drawn.min.x)
                : (way > 0f ? drawn.max.z : drawn.min.z);
            // A positive gap means the visible side stops short of the face, a negative one that
            // it goes past.
            float gap = (contact - drawnReach) * way;
            if (Mathf.Abs(gap) > 0.08f)
            {
                checks.Add(go.name + " at " + position.ToString("F1")
                    + ": its solid side touches; its drawn side "
                    + (gap > 0f ? "stops " + gap.ToString("F2") + " m short"
                        : "reaches " + (-gap).ToString("F2") + " m past"));
            }
        }

        /// <summary>
        /// A size rounded down to whole two metre steps, never below one metre.
        /// </summary>
        private static float Grid(float size)
        {
            // The 0.05 lets a size just below a whole step count as reaching it: 3.9 gives 2, 4.0
            // gives 4, and 1.8 gives 1.
            return Mathf.Max(1f, Mathf.Floor(size / 2f + 0.05f) * 2f);
        }

        /// <summary>
        /// The solid bounds of a piece, in sky coordinates.
        /// </summary>
        private static Bounds SkySolid(GameObject go)
        {
            Bounds solid = SolidBounds(go);
            // Solid bounds are read at the sky height and moved down by it, into the islet's own
            // coordinates.
            solid.center -= new Vector3(0f, SkyHeight, 0f);
            return solid;
        }

        /// <summary>
        /// A prefab instantiated under the islet, turned, and set in place.
        /// </summary>
        private static GameObject SkyProp(string name, Vector3 at, Vector3 euler,
            bool byTop = false, Action<GameObject> first = null)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                missing++;
                Plugin.Debug($"Valhalla: no {name}");
                return null;
            }
            // Names are recorded for the catalogue logged afterward.
            usedNames.Add(name);
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = prefab.name;
            go.transform.localRotation = Quaternion.Euler(euler);
            // The rotation must stand before anything is measured.
            first?.Invoke(go);
            // Fires are lit and pieces stripped before being set down, so that the bounds measured
            // are the pieces' final form.
            LightFires(go);
            Strip(go);
            // Items get solid colliders on the static layer and their
            // particle effects switched off.
            if (prefab.GetComponent<ItemDrop>() != null)
            {
                foreach (Collider collider in go.GetComponentsInChildren<Collider>(true))
                {
                    if (!collider.isTrigger)
                    {
                        collider.gameObject.layer = LayerMask.NameToLayer("static_solid");
                    }
                }
                foreach (ParticleSystem particle in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Effects on children are switched off whole; on the root they are only
                    // silenced, since switching it off would hide the item itself.
                    if (particle.gameObject != go)
                    {
                        particle.gameObject.SetActive(false);
                        continue;
                    }
                    ParticleSystem.MainModule main = particle.main;
                    main.playOnAwake = false;
                    ParticleSystem.EmissionModule emission = particle.emission;
                    emission.enabled = false;
                    ParticleSystemRenderer cloud = particle.GetComponent<ParticleSystemRenderer>();
                    if (cloud != null)
                    {
                        cloud.enabled = false;
                    }
                }
            }
            Put(go, at, byTop);
            built++;
            return go;
        }

        /// <summary>
        /// A brazier, falling back to another prefab when the name is not a
        /// registered prefab.
        /// </summary>
        private static GameObject Lamp(string name, string otherwise, Vector3 at)
        {
            return SkyProp(
                PrefabManager.Instance.GetPrefab(name) != null ? name : otherwise,
                at, Vector3.zero);
        }

        private static void Put(GameObject go, Vector3 at, bool byTop)
        {
            // A piece is measured from the islet's origin, so earlier positions do not enter into
            // where it is moved.
            go.transform.localPosition = Vector3.zero;
            Move(go, SkyBounds(go), at, byTop);
        }

        /// <summary>
        /// A piece's local bounds, shifted down by the sky height into sky
        /// coordinates.
        /// </summary>
        private static Bounds SkyBounds(GameObject go)
        {
            Bounds local = LocalBounds(go);
            local.center -= new Vector3(0f, SkyHeight, 0f);
            return local;
        }

        private static void LogCatalogue()
        {
            // The dimensions, colliders, seat facing and snap points of every
            // piece the build placed.
            List<string> prefabs = new List<string>(usedNames);
            prefabs.Sort();
            foreach (string name in prefabs)
            {
                GameObject instance = PrefabManager.Instance.GetPrefab(name);
                if (instance == null)
                {
                    continue;
                }
                Bounds size = OwnBounds(instance);
                List<Vector3> points = SnapPoints(instance);
                string snaps = "";
                // Only the first eight snap points are printed, although their count is given in
                // full.
                for (int j = 0; j < points.Count && j < 8; j++)
                {
                    snaps += (j > 0 ? " " : "") + points[j].ToString("F2");
                }
                List<string> solid = new List<string>();
                foreach (Collider collider in instance.GetComponentsInChildren<Collider>(true))
                {
                    // At most three solid colliders are listed for each piece.
                    if (collider.isTrigger || solid.Count >= 3)
                    {
                        continue;
                    }
                    BoxCollider box = collider as BoxCollider;
                    solid.Add(collider.GetType().Name
                        + (box != null ? " " + Vector3.Scale(box.size, box.transform.lossyScale).ToString("F2")
                            + " at " + instance.transform.InverseTransformPoint(
                                box.transform.TransformPoint(box.center)).ToString("F2")
                            + " turned " + box.transform.rotation.eulerAngles.ToString("F0") : ""));
                }
                Vector3 faces = SeatFacing(instance);
                Vector3 down = Downhill(instance);
                Plugin.Log.LogInfo($"Valhalla piece {name}: drawn {size.size.ToString("F2")}"
                    + $" from {size.min.ToString("F2")} to {size.max.ToString("F2")}"
                    + (solid.Count > 0 ? "; solid " + string.Join(", ", solid.ToArray())
                        : "; nothing solid")
                    + (faces != Vector3.zero ? "; seat looks " + faces.ToString("F2") : "")
                    + (down != Vector3.zero ? "; runs down " + down.ToString("F2") : "")
                    + (points.Count > 0 ? $"; {points.Count} snap points " + snaps : ""));
            }
        }

        private static void LogChecks()
        {
            if (checks.Count == 0)
            {
                Plugin.Log.LogInfo("Valhalla check: everything that leans touches what it leans on");
            }
            else
            {
                Plugin.Log.LogInfo($"Valhalla check: {checks.Count} to look at");
                foreach (string finding in checks)
                {
                    Plugin.Log.LogInfo($"Valhalla check: {finding}");
                }
            }
        }
    }
}
