using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // How far from the middle the levellings reach, blending included.
        private static float CutsReach()
        {
            float reach = 0f;
            foreach (TerrainCut c in cuts)
            {
                // Smooth is where the blend ends, so this is how far a levelling changes the
                // ground. For example, a levelling at (3, 4) with Smooth 6 reaches 11. With no
                // levellings the reach is 0.
                reach = Mathf.Max(reach, Mathf.Sqrt(c.X * c.X + c.Z * c.Z) + c.Smooth);
            }
            return reach;
        }

        // Reads the levellings of the vanilla location, placed as the dungeon will be placed. A square shaft
        // deep under the plateau is narrowed to the walls that stand in it, and the widest levelling near the
        // plateau sets how far the whole dungeon is raised (dungeonShift).
        private static void ReadCuts(string source, Vector2 at, float rotY, string tag)
        {
            // Cleared first, so a failed clone leaves no levellings from an earlier dungeon
            // behind.
            cuts.Clear();
            var terrain_loc = ZoneManager.Instance.CreateClonedLocation(tag + "_Terrain", source);
            if (terrain_loc == null || terrain_loc.Prefab == null)
            {
                return;
            }

            Transform theirs = terrain_loc.Prefab.transform;
            Quaternion turn = Quaternion.Euler(0, rotY, 0);
            Vector3 origin = new Vector3(at.x, PlateauHeight - 0.05f, at.y);
            float lowest = float.MaxValue;
            foreach (TerrainModifier mod in terrain_loc.Prefab.GetComponentsInChildren<TerrainModifier>(true))
            {
                if (!mod.m_level) continue;
                // The position is taken in the prefab's own frame, then turned by rotY and moved
                // to `origin`, which is the same placement AddDungeon gives the dungeon group.
                Vector3 p = origin + turn * theirs.InverseTransformPoint(mod.transform.position);
                var c = new TerrainCut();
                c.X = p.x;
                c.Z = p.z;
                c.Y = p.y + mod.m_levelOffset;
                c.Level = mod.m_levelRadius;
                // Smooth is always at least Level + 0.5, so the blend band in ApplyCuts never has
                // zero width. For example, Level 4 with no smoothing gives 4.5, and Level 4 with
                // m_smoothRadius 3 also gives 4.5.
                c.Smooth = mod.m_smooth ? Mathf.Max(mod.m_smoothRadius, mod.m_levelRadius + 0.5f) : mod.m_levelRadius + 0.5f;
                c.Square = mod.m_square;
                c.Yaw = (Quaternion.Inverse(theirs.rotation) * mod.transform.rotation).eulerAngles.y + rotY;
                c.Order = mod.m_sortOrder;
                cuts.Add(c);
                lowest = Mathf.Min(lowest, c.Y);
                Plugin.Debug("  " + tag + ": ground levelled to " + c.Y.ToString("F1") + " within " + c.Level.ToString("F1")
                    + " m (blending out to " + c.Smooth.ToString("F1") + ")" + (c.Square ? ", square" : "")
                    + " at (" + c.X.ToString("F1") + ", " + c.Z.ToString("F1") + ")");
            }
            // List.Sort is not stable, so levellings with the same m_sortOrder may be applied in
            // either order. ApplyCuts goes down this list and each later levelling overrides the
            // ones before it.
            cuts.Sort((one, other) => one.Order.CompareTo(other.Order));

            // A square shaft well below the plateau is only as wide as the walls that stand in it.
            foreach (TerrainCut c in cuts)
            {
                if (!c.Square || PlateauHeight - c.Y < 3f) continue;
                float rad = -c.Yaw * Mathf.Deg2Rad;
                float cos = Mathf.Cos(rad);
                float sin = Mathf.Sin(rad);
                float walls = 0f;
                foreach (MeshFilter part in terrain_loc.Prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (part.sharedMesh == null) continue;
                    Bounds b = part.sharedMesh.bounds;
                    for (int i = 0; i < 8; i++)
                    {
                        // The three low bits of i pick the minus or plus side on each axis, which
                        // gives the eight corners of the mesh bounds.
                        Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                        Vector3 there = origin + turn * theirs.InverseTransformPoint(part.transform.TransformPoint(corner));
                        // Corners parked far above, corners above the plateau and corners under
                        // the shaft's floor are not the shaft's walls.
                        if (there.y > 500f || there.y > PlateauHeight + 1f || there.y < c.Y - 1f) continue;
                        float dx = there.x - c.X;
                        float dz = there.z - c.Z;
                        // This is the distance in the levelling's own turned axes, taken as the
                        // larger of the two offsets, so a square levelling covers a square turned
                        // by its Yaw. ApplyCuts uses the same formula.
                        float d = Mathf.Max(Mathf.Abs(dx * cos - dz * sin), Mathf.Abs(dx * sin + dz * cos));
                        // Only corners within a metre of the shaft's edge count as its walls.
                        if (d <= c.Level + 1f)
                        {
                            walls = Mathf.Max(walls, d);
                        }
                    }
                }
                // The shaft is only narrowed when walls were found and they stand inside it. The
                // short 0.3 m blend keeps the ground close to the walls. For example, Level 6 with
                // walls at 4.2 becomes Level 4.2 and Smooth 4.5.
                if (walls > 1f && walls < c.Level)
                {
                    Plugin.Debug("  " + tag + ": shaft cut to its walls, " + walls.ToString("F1") + " m instead of " + c.Level.ToString("F1"));
                    c.Level = walls;
                    c.Smooth = walls + 0.3f;
                }
            }

            // The widest levelling near the plateau is the dungeon's floor: everything is raised so it meets it.
            dungeonShift = 0f;
            TerrainCut floor = null;
            foreach (TerrainCut c in cuts)
            {
                // The floor must be at least 7 m wide and within 3.5 m of the plateau. On equal
                // widths the first one in sort order is kept, because the test is strictly
                // greater.
                if (c.Level >= 7f && Mathf.Abs(c.Y - PlateauHeight) < 3.5f && (floor == null || c.Level > floor.Level))
                {
                    floor = c;
                }
            }
            // With no such floor, dungeonShift stays 0 and the levellings keep the heights read
            // from the prefab.
            if (floor != null)
            {
                // The levelling's Y already includes the 0.05 m drop in `origin`. For example,
                // with the plateau at 30 and the floor at 28.45, the shift is 1.55 and every
                // levelling rises by 1.55.
                dungeonShift = PlateauHeight - floor.Y;
                foreach (TerrainCut c in cuts)
                {
                    c.Y += dungeonShift;
                }
                // The floor itself now sits exactly at PlateauHeight, so this drops it, along with
                // any levelling that would leave the plateau within 0.4 m of where it already is.
                cuts.RemoveAll(left => Mathf.Abs(left.Y - PlateauHeight) < 0.4f);
                // `lowest` was taken before the shift, so it is raised with the rest and the
                // warning reports the height that will really be built.
                lowest += dungeonShift;
                Plugin.Debug("  " + tag + ": raised " + dungeonShift.ToString("F1") + " m so it stands on the plateau; " + cuts.Count + " levellings left");
            }
            // The count check also covers the case where nothing was read and `lowest` is still
            // float.MaxValue.
            if (cuts.Count > 0 && lowest < 0.5f)
            {
                Plugin.Log.LogWarning(tag + ": its ground goes down to " + lowest.ToString("F1") + " m, under the sea; the plateau should be higher.");
            }
            // Only plain values are kept in `cuts`, so the clone can go once it has been read.
            ZoneManager.Instance.DestroyCustomLocation(terrain_loc.Name);
        }

        // The height `h` at (x, z) once the levellings are applied, in their own order.
        private static float ApplyCuts(float x, float z, float h)
        {
            // With no levellings, `h` comes back unchanged.
            foreach (TerrainCut c in cuts)
            {
                float dx = x - c.X;
                float dz = z - c.Z;
                float d;
                if (c.Square)
                {
                    float rad = -c.Yaw * Mathf.Deg2Rad;
                    float cos = Mathf.Cos(rad);
                    float sin = Mathf.Sin(rad);
                    d = Mathf.Max(Mathf.Abs(dx * cos - dz * sin), Mathf.Abs(dx * sin + dz * cos));
                }
                else
                {
                    d = Mathf.Sqrt(dx * dx + dz * dz);
                }
                if (d <= c.Level)
                {
                    h = c.Y;
                }
                else if (d < c.Smooth)
                {
                    // t runs from 0 at Level to 1 at Smooth, and smoothstep eases from the cut's
                    // height to the incoming one. For example, with Level 4, Smooth 6 and d 5, t
                    // is 0.5 and the height lands halfway.
                    float t = (d - c.Level) / (c.Smooth - c.Level);
                    h = Mathf.Lerp(c.Y, h, t * t * (3f - 2f * t));
                }
            }
            return h;
        }

        private static DungeonInterior AddDungeon(string source, Vector2 at, float rotY, string tag)
        {
            return AddDungeon(source, at, rotY, tag, false);
        }

        // `shaped` raises the dungeon by the shift ReadCuts found, so it stands where its levellings were moved.
        private static DungeonInterior AddDungeon(string source, Vector2 at, float rotY, string tag, bool shaped)
        {
            var source_loc = ZoneManager.Instance.CreateClonedLocation(tag + "_Source", source);
            if (source_loc == null || source_loc.Prefab == null)
            {
                Plugin.Log.LogWarning(tag + ": couldn't clone the vanilla location " + source);
                return null;
            }

            GameObject theirs = source_loc.Prefab;
            Location source_location = theirs.GetComponent<Location>();

            Plugin.Debug(tag + ": dungeon from " + source + ":\n" + DescribeTree(theirs.transform, 0, 3));

            var group = new GameObject("IoV_Dungeon");
            group.transform.SetParent(parent, false);
            // This uses the same 0.05 m drop as `origin` in ReadCuts, so the dungeon and its moved
            // levellings line up. With `shaped`, dungeonShift is whatever the last ReadCuts call
            // left, so ReadCuts must run first for this same dungeon and spot.
            group.transform.localPosition = new Vector3(at.x, PlateauHeight - 0.05f + (shaped ? dungeonShift : 0), at.y);
            group.transform.localRotation = Quaternion.Euler(0, rotY, 0);

            var moved = new List<Transform>();
            // The children are gathered first, because reparenting while walking the transform
            // changes what is being walked.
            foreach (Transform child in theirs.transform)
            {
                moved.Add(child);
            }
            foreach (Transform child in moved)
            {
                child.SetParent(group.transform, false);
            }

            // Their terrain changes are left out: moved here they would dig into the plateau. What they level
            // is read beforehand (ReadCuts).
            int cut = 0;
            // DestroyImmediate removes the object at once, so the searches below no longer find
            // it. The whole object carrying the modifier goes, not only the component.
            foreach (TerrainModifier marks in group.GetComponentsInChildren<TerrainModifier>(true))
            {
                UnityEngine.Object.DestroyImmediate(marks.gameObject);
                cut++;
            }
            foreach (TerrainOp dig in group.GetComponentsInChildren<TerrainOp>(true))
            {
                UnityEngine.Object.DestroyImmediate(dig.gameObject);
                cut++;
            }

            // A spawner under its own ground line is put back a little above it.
            foreach (CreatureSpawner one in group.GetComponentsInChildren<CreatureSpawner>(true))
            {
                // Height is asked with root-local coordinates, so the spawner is measured in
                // root's space.
                Vector3 local = root.transform.InverseTransformPoint(one.transform.position);
                if (local.y > 1000f) continue;
                float ground = Height(local.x, local.z);
                // Spawners at least 0.2 m above the ground are left alone. The others are set 0.3
                // m above it.
                if (local.y >= ground + 0.2f) continue;
                one.transform.position = root.transform.TransformPoint(new Vector3(local.x, ground + 0.3f, local.z));
                Plugin.Debug("  " + tag + ": spawner " + one.name + " raised to the ground");
            }

            DungeonGenerator generator = group.GetComponentInChildren<DungeonGenerator>(true);
            Plugin.Debug(tag + ": " + moved.Count + " parts moved, " + cut + " terrain changes left out, generator "
                + (generator != null ? generator.name + " at " + generator.transform.localPosition.ToString("F0") : "none"));
            var interior = new DungeonInterior();
            // How far the entrance's meshes reach from its middle.
            foreach (MeshFilter part in group.GetComponentsInChildren<MeshFilter>(true))
            {
                if (part.sharedMesh == null || !ActiveBelow(part.transform, group.transform)) continue;
                Bounds b = part.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Corners are measured in the group's own frame, so the footprint does not
                    // depend on rotY. For example, a corner at (3, 4) reaches 5.
                    Vector3 there = group.transform.InverseTransformPoint(part.transform.TransformPoint(corner));
                    if (there.y > 500f) continue;
                    interior.Footprint = Mathf.Max(interior.Footprint, new Vector2(there.x, there.z).magnitude);
                }
            }
            // The way in, from its teleport triggers.
            foreach (Teleport trigger in group.GetComponentsInChildren<Teleport>(true))
            {
                Vector3 local = root.transform.InverseTransformPoint(trigger.transform.position);
                if (local.y > 500f) continue; // hidden in the prefab's own spares
                Vector3 toward = root.transform.InverseTransformDirection(trigger.transform.forward);
                // The angle is measured from root's +X toward +Z and already includes rotY. A
                // trigger facing +Z gives 90.
                interior.DoorDeg = Mathf.Atan2(toward.z, toward.x) * Mathf.Rad2Deg;
            }
            Plugin.Debug(tag + ": the entrance reaches " + interior.Footprint.ToString("F1")
                + " m from its middle, its way in faces " + (float.IsNaN(interior.DoorDeg) ? "?" : interior.DoorDeg.ToString("0")) + " degrees");
            // Without a Location on the prefab, the interior keeps its defaults, with HasInterior
            // false.
            if (source_location != null)
            {
                interior.ExteriorRadius = source_location.m_exteriorRadius;
                interior.HasInterior = source_location.m_hasInterior;
                interior.Radius = source_location.m_interiorRadius;
                interior.Environment = source_location.m_interiorEnvironment;
                interior.InteriorTransform = source_location.m_interiorTransform;
                interior.UseCustomTransform = source_location.m_useCustomInteriorTransform;
                // The location's own generator comes first, and the one found among the moved
                // parts is the fallback.
                interior.Generator = source_location.m_generator != null ? source_location.m_generator : generator;
                interior.InteriorPrefab = source_location.m_interiorPrefab;
                interior.NoBuild = source_location.m_noBuild;
            }
            built++;
            // The moved parts already belong to `group`, so destroying the prefab and its clone
            // does not take them along.
            ZoneManager.Instance.DestroyCustomLocation(source_loc.Name);
            if (theirs != null)
            {
                UnityEngine.Object.DestroyImmediate(theirs);
            }
            return interior;
        }

        private static string DescribeTree(Transform t, int depth, int maxDepth)
        {
            var sb = new StringBuilder();
            sb.Append(' ', depth * 2).Append(t.name).Append(" @").Append(t.localPosition.ToString("F0")).Append(':');
            foreach (Component c in t.GetComponents<Component>())
            {
                // A component whose script is missing comes back null and is skipped.
                if (c != null && !(c is Transform))
                {
                    sb.Append(' ').Append(c.GetType().Name);
                }
            }
            sb.Append('\n');
            if (depth < maxDepth)
            {
                foreach (Transform child in t)
                {
                    sb.Append(DescribeTree(child, depth + 1, maxDepth));
                }
            }
            return sb.ToString();
        }

        // THE DVERGR CAMP
        // A black marble floor, their walls and stakes, a table with a stein and a lantern, beds, barrels and crates.
        private static void DvergrCamp()
        {
            // The courtyard: four black marble tiles.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int z = -1; z <= 1; z += 2)
                {
                    At("blackmarble_floor", new Vector3(x, FloorTop, z), Vector3.zero, true);
                }
            }
            float floor = FloorTop - 0.05f;
            float ground = PlateauHeight - 0.05f;

            // A wing of their wooden walls.
            At("dvergrprops_wood_wall", new Vector3(-1.2f, ground, 3.2f), Vector3.zero, false);
            At("dvergrprops_wood_wall", new Vector3(1.4f, ground, 3.2f), Vector3.zero, false);
            At("dvergrprops_wood_wall", new Vector3(3.2f, ground, 1.2f), new Vector3(0, 90, 0), false);

            // Fence off the rest with their wall of stakes.
            foreach (float deg in new[] { 160f, 200f, 235f, 305f, 340f, 20f })
            {
                Vector2 at = Polar(deg, 11f - 5f);
                // Sunk 0.1 m into the ground and turned with their angle, so each section follows
                // the ring.
                At("dvergrprops_wood_stakewall", new Vector3(at.x, Height(at.x, at.y) - 0.1f, at.y), new Vector3(0, -deg - 90, 0), false);
            }

            // Their tables stand on the floor and the stein and lantern go on them.
            GameObject table = At("dvergrprops_table", new Vector3(1f, floor, -1.3f), Vector3.zero, false);
            OnTop(table, "Pickable_DvergrStein", -0.4f, 0f, 30f);
            OnTop(table, "Pickable_DvergrLantern", 0.45f, 0.1f, 0f);
            At("dvergrprops_chair", new Vector3(-0.3f, floor, -1.3f), new Vector3(0, 90, 0), false);
            At("dvergrprops_stool", new Vector3(2.4f, floor, -1.5f), Vector3.zero, false);
            At("dvergrprops_bed", new Vector3(-3.0f, ground, 1.6f), Vector3.zero, false);
            At("dvergrprops_bed", new Vector3(-3.0f, ground, -1.2f), Vector3.zero, false);
            At("dvergrprops_barrel", new Vector3(2.6f, ground, -2.6f), Vector3.zero, false);
            At("dvergrprops_barrel", new Vector3(-2.4f, ground, -3.2f), new Vector3(0, 40, 0), false);
            At("dvergrprops_crate", new Vector3(2.4f, ground, 2.4f), new Vector3(0, 15, 0), false);
            At("dvergrprops_crate_long", new Vector3(-0.4f, ground, 4.3f), Vector3.zero, false);
            At("dvergrprops_lantern_standing", new Vector3(1.6f, ground, -3.6f), Vector3.zero, false);
            At("dvergrprops_lantern_standing", new Vector3(-2.2f, ground, 3.8f), Vector3.zero, false);
            CourtyardGuardsAndChest(FloorTop, new Vector3(0.6f, FloorTop, 2.0f), 180f);
        }

        // THE DVERGR DIG SITE
        // A stone forge, two crane posts with a beam across, the black core stand in the middle, and their
        // crates, barrel and lanterns around it.
        private static void DvergrDigSite()
        {
            float ground = PlateauHeight - 0.05f;

            // The forge: two blocks of black marble, one on the other.
            var forge_floor = new string[] { "blackmarble_2x2x1", "blackmarble_2x1x1" };
            float forge = Top(At(forge_floor[0], new Vector3(-3f, ground, 2.5f), Vector3.zero, false), ground + 1f);
            At(forge_floor[1], new Vector3(-3f, forge, 2.5f), Vector3.zero, false);

            // The workshop blocks.
            At("blackmarble_2x2x1", new Vector3(-0.8f, ground, 3.4f), new Vector3(0, 10f, 0), false);
            At("blackmarble_2x2x1", new Vector3(3.6f, ground, 2.8f), new Vector3(0, 35, 0), false);

            // Two crane posts with a beam across at the lower of their tops, and the black core stand between them.
            float post_a = Top(At("dvergrprops_wood_pole", new Vector3(-1.6f, ground, -0.4f), Vector3.zero, false), ground + 2f);
            float post_b = Top(At("dvergrprops_wood_pole", new Vector3(1.6f, ground, -0.4f), Vector3.zero, false), ground + 2f);
            // The beam rests at the lower of the two post tops, so it meets both.
            Across("dvergrprops_wood_beam", new Vector3(0f, Mathf.Min(post_a, post_b), -0.4f));
            PlaceNetworked("Pickable_BlackCoreStand", new Vector3(0f, PlateauHeight, -0.4f), 0f);

            // Their pickaxe, laid by the forge.
            Prop(new[] { "dvergrprops_pickaxe" }, new Vector2(-2.2f, 1f), 70f, 0.05f);

            // A crate with a lantern on it, a long crate, a barrel and two standing lanterns.
            GameObject crate = At("dvergrprops_crate", new Vector3(2.4f, ground, -2.6f), new Vector3(0, 20, 0), false);
            OnTop(crate, "Pickable_DvergrLantern", 0, 0, 0);
            At("dvergrprops_crate_long", new Vector3(3.4f, ground, 0.2f), new Vector3(0, 90f, 0), false);
            At("dvergrprops_barrel", new Vector3(-3.2f, ground, -2.4f), Vector3.zero, false);
            At("dvergrprops_lantern_standing", new Vector3(-2.8f, ground, -0.6f), Vector3.zero, false);
            At("dvergrprops_lantern_standing", new Vector3(2.8f, ground, 1.6f), Vector3.zero, false);

            CourtyardGuardsAndChest(PlateauHeight, new Vector3(-1.2f, PlateauHeight, 2.2f), 180f);
        }

        // THE DVERGR WATCH POST: a lookout on the ridge
        // A stake wall, a lantern, a crate and a barrel on a spot along the ridge.
        private static void DvergrWatch()
        {
            Vector2 at;
            Quaternion rot;
            float floor;
            RidgeSpot(2f, out at, out rot, out floor);
            Local("dvergrprops_wood_stakewall", at, rot, 0, 1.3f, floor, 0f);
            Local("dvergrprops_lantern_standing", at, rot, -1.3f, 0, floor, 0f);
            Local("dvergrprops_crate", at, rot, 1.1f, -0.4f, floor, 20f);
            Local("dvergrprops_barrel", at, rot, 1.7f, 0.7f, floor, 0f);
        }

        // THE DVERGR WARD, in the middle of the plateau.
        private static void PlaceDvergrWard()
        {
            PlaceNetworked("IoV_DvergrWard", new Vector3(0f, PlateauHeight, 0f), 0);
        }

        // THE RAIDERS
        // Sometimes one spawner for each raider of the tier, spread along the shore.
        private static void PlaceRaiders()
        {
            Optional(0.3f, delegate
            {
                for (int i = 0; i < tier.Raiders.Length; i++)
                {
                    // The spawners start 215 degrees past the cliff and sit 14 degrees apart, 4 m
                    // inside the shore. Three raiders stand at +215, +229 and +243.
                    float deg = cliffDeg + 215 + i * 14;
                    PlaceNetworked(new[] { IsletTier.SpawnerName(tier.Raiders[i]) }, Polar(deg, ShoreAt(deg) - 4), 0, 0.3f);
                }
            });
        }

        // A pickable set on top of a prop.
        private static void OnTop(GameObject under, string pickable, float dx, float dz, float rotY)
        {
            if (under == null) return; // the prop was missing, so the pickable would hang mid-air

            // Where the prop's model really is, not where its pivot is.
            Bounds box = SolidBounds(under);
            // The pickable rests on the top of the model's bounds.
            PlaceNetworked(pickable, new Vector3(box.center.x + dx, box.max.y, box.center.z + dz), rotY);
        }

        // A prop laid across the X axis: if it is longer along Z, it is turned a quarter and set back on `pos`.
        private static void Across(string name, Vector3 pos)
        {
            GameObject piece = At(name, pos, Vector3.zero, false);
            if (piece == null) return;
            Bounds box = SolidBounds(piece);
            // A prop already longer along X, or as long along X as along Z, is left as placed.
            if (box.size.z <= box.size.x) return;
            piece.transform.localRotation = Quaternion.Euler(0, 90, 0);
            // The bounds are measured again after the turn, because turning moves the model
            // relative to its pivot.
            Move(piece, SolidBounds(piece), pos, false);
        }

        // THE FISHING GROUND
        // Seven times in ten, the tier's fishing spot in the middle of the plateau.
        private static void PlaceFishingGround()
        {
            Optional(0.7f, delegate
            {
                PlaceNetworked(IsletFishing.PrefabName(tier), new Vector3(0f, PlateauHeight, 0f), 0);
            });
        }

        // THE FROZEN KEEP
        // A floor of their mountain tiles with walls around it, ice shards outside and frozen dead within.
        private static void FrostKeep()
        {
            // Three by three tiles with one corner left out makes eight tiles.
            for (int x = -2; x <= 2; x += 2)
            {
                for (int z = -2; z <= 2; z += 2)
                {
                    if (x == -2 && z == -2) continue; // that corner stays open
                    At("MountainKit_int_floor_2x2", new Vector3(x, FloorTop, z), Vector3.zero, true);
                }
            }
            float floor = FloorTop - 0.05f;
            At("MountainKit_int_wall_4x4", new Vector3(0f, floor, 3.4f), Vector3.zero, false);
            At("MountainKit_int_wall_4x2", new Vector3(-3.4f, floor, 1f), new Vector3(0, 90, 0), false);
            At("MountainKit_int_wall_2x4", new Vector3(3.4f, floor, 2f), new Vector3(0, 90, 0), false);
            At("MountainKit_int_wall_2x4", new Vector3(-2f, floor, -3.4f), Vector3.zero, false);
            // A fallen wall at the cliff end, tipped over and set a little under the plateau.
            At("MountainKit_int_wall_4x2", new Vector3(4.6f, PlateauHeight - 0.2f, -2.5f), new Vector3(0, 30, 85f), false);
            Ice(new Vector2(4.8f, 0.6f), 20, 2.8f);
            Ice(new Vector2(-4.6f, -3.2f), 140, 2.4f);
            Ice(new Vector2(-4.4f, 3.9f), 250, 2.2f);

            // A frozen skeleton, a frozen body and a lantern.
            PropAtMost("FrozenSkeleton_Pose1", new Vector2(1.8f, -0.6f), 200f, 0.05f, 2.2f);
            PropAtMost("FrozenGD", new Vector2(-1.8f, -1.6f), 40f, 0.05f, 2f);
            Prop(new[] { "deepnorth_lantern_standing", "dvergrprops_lantern_standing" }, new Vector2(1.6f, -4.4f), 0, 0.05f);
            CourtyardGuardsAndChest(FloorTop, new Vector3(-2f, FloorTop, 1.4f), 90f);
        }

        // THE FROZEN CAMP
        // A lean-to of plank walls by a fire pit, a bed, two frozen skeletons and ice shards around it.
        private static void FrozenCamp()
        {
            float floorTop = PlateauHeight - 0.05f;
            // The roof sits on the lower of the two back walls.
            float roof = Mathf.Min(Top(At(Planks, new Vector3(-1f, floorTop, 3f), Vector3.zero, false), floorTop + 2f),
                Top(At(Planks, new Vector3(1f, floorTop, 3f), Vector3.zero, false), floorTop + 2f));
            At(Planks, new Vector3(-2f, floorTop, 2f), new Vector3(0, 90, 0), false);
            At(Planks, new Vector3(2f, floorTop, 2f), new Vector3(0, 90, 0), false);
            At("wood_roof", new Vector3(0, roof, 2f), new Vector3(0, 180, 0), false);
            At("wood_roof", new Vector3(0.4f, floorTop, 0.8f), new Vector3(12, 15, 0), false);

            Prop(new[] { "fire_pit" }, new Vector2(0, -1.6f), 0, 0.05f);
            Prop(new[] { "wood_frost_stack", "wood_stack" }, new Vector2(-3.4f, 2.6f), 90, 0.05f); // covered by the lean-to roof
            // A bed in the shelter and two skeletons by the fire.
            PropAtMost("prop_bed02", new Vector2(-0.8f, 2f), 90f, 0.05f, 2.4f);
            PropAtMost("FrozenSkeleton_Pose2", new Vector2(1.4f, -2.4f), 300f, 0.05f, 2f);
            PropAtMost("FrozenSkeleton_Pose1", new Vector2(-1.5f, -2.2f), 60f, 0.05f, 2.2f);
            Ice(new Vector2(4.2f, 2.8f), 70, 2.6f);
            Ice(new Vector2(-4.5f, -2.5f), 190, 2.2f);
            Ice(new Vector2(3.6f, -4.2f), 310, 2f);
            CourtyardGuardsAndChest(PlateauHeight, new Vector3(0.9f, PlateauHeight, 2.1f), 180f);
        }

        // THE FROZEN GRAVES
        // A line of grave stones up on the ridge, a skeleton beside them and a shard of ice.
        private static void FrozenGraves()
        {
            Vector2 at;
            Quaternion rot;
            float floor;
            RidgeSpot(2.5f, out at, out rot, out floor);
            float[,] stones = { { -1.4f, 0 }, { 0f, 0.3f }, { 1.4f, -0.1f } };
            for (int i = 0; i < stones.GetLength(0); i++)
            {
                Vector3 p = rot * new Vector3(stones[i, 0], 0, stones[i, 1]);
                // The offsets are turned with the ridge spot, and each stone is turned 9 degrees
                // more than the one before.
                Prop(new[] { "MountainGraveStone01", "marker01" }, new Vector2(at.x + p.x, at.y + p.z), rot.eulerAngles.y + i * 9, 0.15f);
            }
            Vector3 sleeping = rot * new Vector3(0.6f, 0, -1.4f);
            PropAtMost("FrozenSkeleton_Pose2", new Vector2(at.x + sleeping.x, at.y + sleeping.z), rot.eulerAngles.y + 180, 0.05f, 2f);
            Vector3 ice = rot * new Vector3(-1.8f, 0, 1.2f);
            Ice(new Vector2(at.x + ice.x, at.y + ice.z), rot.eulerAngles.y, 2.4f);
        }

        // An ice shard of at most `size`, picked by where it stands.
        private static void Ice(Vector2 at, float rotY, float size)
        {
            // The position picks the shard, so the same spot always gets the same one. Abs comes
            // before %, because C# % keeps the sign. For example, (1, 2) gives 7 + 26 = 33, and
            // then 33 % the count.
            int i = Mathf.Abs(Mathf.RoundToInt(at.x * 7 + at.y * 13)) % iceShards.Length;
            PropAtMost(iceShards[i], at, rotY, 0.2f, size);
        }

        internal static void RegisterHarbour(int count)
        {
            tier = IsletTier.All[0];
            locationName = HarbourName;
            SetVariant(0);
            seed = 911f;

            plateauRadius = 11f;
            shoreRadius = 11f + 12f;
            maxRadius = shoreRadius + 26f;

            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            built = 0;
            missing = 0;

            float cliff = cliffDeg + 229;
            Frame(cliff);

            // The ground is raised around the gate so it meets the plateau.
            riseAt = GateSpot;
            riseRadius = 3.6f;
            riseFade = 3f;
            riseTo = PlateauHeight + 0.1f;
            Material path;
            try
            {
                path = BuildGround();
                HarbourRocks();      // their own rock first, so the walls and sheds stand on the floor
                PlaceHarbour(cliff);
                ClearPlants(GateSpot, 5f);
                ClearPlants(StatueSpot, 3f);
            }
            finally
            {
                // This is reset in `finally`, so a failure while building cannot leave the raise
                // active for the next location.
                riseRadius = 0;
            }
            // This runs outside the try, so it only happens when the building step did not throw.
            Pave(path, PavedPath(cliff), 0.8f); // laid once the ground is built

            Plugin.Debug(locationName + " built: " + built + " parts, " + missing + " prefabs not found");

            var cfg = new LocationConfig();
            cfg.Biome = Heightmap.Biome.Ocean;
            cfg.BiomeArea = Heightmap.BiomeArea.Median;
            cfg.Quantity = count;
            cfg.Priotized = true;
            cfg.Unique = true;
            cfg.IconPlaced = true;
            cfg.SnapToWater = true;
            cfg.RandomRotation = true;
            cfg.ClearArea = false;
            cfg.ExteriorRadius = 34f;
            cfg.MinAltitude = -1000;
            cfg.MaxAltitude = -6;
            cfg.MinTerrainDelta = 0;
            cfg.MaxTerrainDelta = 1000f;
            // The harbour may appear anywhere from the second tier's minimum distance to the third
            // tier's maximum.
            cfg.MinDistance = IsletTier.All[1].MinDistance;
            cfg.MaxDistance = IsletTier.All[2].MaxDistance;
            cfg.Group = HarbourName;
            cfg.MinDistanceFromSimilar = 1000;

            var comp = root.AddComponent<Location>();
            comp.m_applyRandomDamage = false;
            comp.m_noBuild = true;
            comp.m_noBuildRadiusOverride = NoBuildRadius;
            Dome();

            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, cfg));
            Plugin.Log.LogInfo("Registered location " + locationName + " (" + count + " possible spots, one is kept)");
        }
    }
}
