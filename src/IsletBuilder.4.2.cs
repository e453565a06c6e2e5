using System;
using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Builds an islet: vanilla structures cloned in place, the entries of a draft, and the
    /// level stamps a structure carries in its own prefab.
    /// </summary>
    internal static partial class IsletBuilder
    {
        /// <summary>
        /// Clones a vanilla structure from the first of its candidate locations that exists and sets
        /// it on the islet. Its terrain operations, signs, altars, traders, dungeons and mist are
        /// left out; off a large build so are its chests, spawners, wards and terrain modifiers.
        /// </summary>
        private static GameObject Vanilla(string[] sources, Vector2 at, float rotY, float above)
        {
            string source = FindLocation(sources);
            if (source == null)
            {
                missing++;
                Plugin.Log.LogWarning(locationName + ": none of the vanilla structures " + string.Join(", ", sources) + " exist.");
                return null;
            }

            CustomLocation copy = ZoneManager.Instance.CreateClonedLocation(
                locationName + "_Part" + vanillaCount++, source);
            if (copy == null || copy.Prefab == null) return null;

            GameObject group = new GameObject("IoV_Vanilla_" + source);
            group.transform.SetParent(parent, false);
            group.transform.localPosition = new Vector3(at.x, Height(at.x, at.y) + above, at.y);
            group.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);

            var parts = new List<Transform>();
            // The children are gathered into a list first because reparenting them while
            // enumerating the prefab's transform would change the set being walked.
            foreach (Transform part in copy.Prefab.transform) parts.Add(part);
            foreach (Transform part in parts) part.SetParent(group.transform, false);

            int left = 0;
            foreach (TerrainOp op in group.GetComponentsInChildren<TerrainOp>(true)) { UnityEngine.Object.DestroyImmediate(op.gameObject); left++; }
            foreach (Vegvisir sign in group.GetComponentsInChildren<Vegvisir>(true)) { UnityEngine.Object.DestroyImmediate(sign.gameObject); left++; }
            foreach (OfferingBowl bowl in group.GetComponentsInChildren<OfferingBowl>(true)) { UnityEngine.Object.DestroyImmediate(bowl.gameObject); left++; }
            foreach (Trader trader in group.GetComponentsInChildren<Trader>(true)) { UnityEngine.Object.DestroyImmediate(trader.gameObject); left++; }
            foreach (DungeonGenerator dungeon in group.GetComponentsInChildren<DungeonGenerator>(true)) { UnityEngine.Object.DestroyImmediate(dungeon.gameObject); left++; }
            int mist = 0;
            foreach (MistEmitter mister in group.GetComponentsInChildren<MistEmitter>(true))
                if (mister != null) { UnityEngine.Object.DestroyImmediate(mister.gameObject); mist++; }
            foreach (Mister mister in group.GetComponentsInChildren<Mister>(true))
                if (mister != null) { UnityEngine.Object.DestroyImmediate(mister.gameObject); mist++; }
            // Particles named for mist, fog or cloud go; off a large build a big emitter shape goes too.
            foreach (ParticleSystem cloud in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (cloud == null) continue;
                string n = cloud.gameObject.name.ToLowerInvariant();
                var sh = cloud.shape;
                // A shape counts as big when its radius passes 3 m or its wider horizontal scale
                // passes 6 m; on a large build only the name decides.
                bool big = !buildingLarge && sh.enabled && (sh.radius > 3f || Mathf.Max(sh.scale.x, sh.scale.z) > 6f);
                if (n.Contains("mist") || n.Contains("fog") || n.Contains("cloud") || big)
                {
                    Plugin.Debug(locationName + ": " + source + ": cloud " + cloud.gameObject.name + " left out");
                    UnityEngine.Object.DestroyImmediate(cloud.gameObject);
                    mist++;
                }
            }
            if (mist > 0) Plugin.Log.LogInfo(locationName + ": " + source + ": " + mist + " mist makers left out");
            left += mist;

            if (!buildingLarge)
            {
                foreach (Container chest in group.GetComponentsInChildren<Container>(true))
                    if (chest != null) { UnityEngine.Object.DestroyImmediate(chest.gameObject); left++; }
                foreach (CreatureSpawner spawner in group.GetComponentsInChildren<CreatureSpawner>(true))
                    if (spawner != null) { UnityEngine.Object.DestroyImmediate(spawner.gameObject); left++; }
                foreach (SpawnArea area in group.GetComponentsInChildren<SpawnArea>(true))
                    if (area != null) { UnityEngine.Object.DestroyImmediate(area.gameObject); left++; }
                foreach (PrivateArea area in group.GetComponentsInChildren<PrivateArea>(true))
                    if (area != null) { UnityEngine.Object.DestroyImmediate(area.gameObject); left++; }
                foreach (TerrainModifier tm in group.GetComponentsInChildren<TerrainModifier>(true))
                    if (tm != null) { UnityEngine.Object.DestroyImmediate(tm); left++; }
                LogSpan(group, source);
            }
            // Spawners left under the ground are lifted onto it.
            foreach (CreatureSpawner spawner in group.GetComponentsInChildren<CreatureSpawner>(true))
            {
                // Ground height is measured in the root's local frame, so the spawner's world
                // position is brought into that frame before comparing and carried back after.
                Vector3 local = root.transform.InverseTransformPoint(spawner.transform.position);
                float ground = Height(local.x, local.z);
                // Anything less than 0.2 m above the ground counts as buried and is set 0.3 m
                // above it, so a spawner just above the line is not moved.
                if (local.y < ground + 0.2f)
                    spawner.transform.position = root.transform.TransformPoint(new Vector3(local.x, ground + 0.3f, local.z));
            }
            // The cloned location is only a source for the parts; once they are moved into the
            // group it is unregistered and its emptied prefab destroyed, so it never spawns as a
            // location of its own.
            ZoneManager.Instance.DestroyCustomLocation(copy.Name);
            if (copy.Prefab != null) UnityEngine.Object.DestroyImmediate(copy.Prefab);

            FixShaders(group, source);

            built++;
            Plugin.Debug(locationName + ": " + source + " at " + at.ToString("F0") + ", " + parts.Count + " parts, " + left + " left out");
            return group;
        }

        /// <summary>
        /// Logs what the vanilla structure spans once it is on the islet and how far its corners
        /// reach from the middle.
        /// </summary>
        private static void LogSpan(GameObject group, string source)
        {
            Bounds b = LocalBounds(group);
            float corner = 0f;
            for (int k = 0; k < 4; k++)
            {
                // Bits 0 and 1 of k pick min or max on x and z, walking the four corners of the
                // footprint.
                float cx = (k & 1) == 0 ? b.min.x : b.max.x;
                float cz = (k & 2) == 0 ? b.min.z : b.max.z;
                corner = Mathf.Max(corner, Mathf.Sqrt(cx * cx + cz * cz));
            }
            string span = source + " spans x " + b.min.x.ToString("F1") + ".." + b.max.x.ToString("F1")
                + ", z " + b.min.z.ToString("F1") + ".." + b.max.z.ToString("F1")
                + ", height " + b.size.y.ToString("F1") + ", corners up to " + corner.ToString("F1")
                + " m from the middle (plateau " + plateauRadius.ToString("F1") + " m)";
            if (locationName.StartsWith("IoVTest_Small_")) Plugin.Log.LogInfo(locationName + ": " + span);
            else Plugin.Debug(locationName + ": " + span);
        }

        /// <summary>
        /// A vanilla part is copied whole, its materials still carrying their original
        /// shaders. Each material is pointed at the game's shader of the same name; a part
        /// with a shader the game can't draw is switched off rather than left pink.
        /// </summary>
        private static void FixShaders(GameObject group, string source)
        {
            int repointed = 0;
            int switchedOff = 0;
            foreach (Renderer renderer in group.GetComponentsInChildren<Renderer>(true))
            {
                bool lost = false;
                foreach (Material material in renderer.sharedMaterials)
                {
                    // A material already repaired is skipped, so a material shared by many
                    // renderers is looked up and counted once.
                    if (material == null || material.shader == null || fixedMaterials.Contains(material)) continue;
                    Shader wanted = Shader.Find(material.shader.name);
                    if (wanted != null && wanted != material.shader)
                    {
                    material.shader = wanted;
                        repointed++;
                    }
                    // The check runs after repointing, so a material is only given up when even
                    // the game's shader of that name cannot draw it.
                    if (!material.shader.isSupported || material.shader.name == "Hidden/InternalErrorShader")
                    {
                        lost = true;
                        Plugin.Log.LogWarning(locationName + ": " + source + "'s " + renderer.name + " has a shader the game can't draw (" + material.shader.name + "); left out");
                    }
                    else fixedMaterials.Add(material);
                }
                if (lost)
                {
                    // One undrawable material is enough to hide the whole renderer, since its
                    // other materials would be drawn around a pink slot.
                    renderer.enabled = false;
                    switchedOff++;
                }
            }
            if (repointed + switchedOff > 0)
                Plugin.Log.LogInfo(locationName + ": " + source + ": " + repointed + " materials pointed at the game's shaders, " + switchedOff + " parts switched off");
        }
        /// <summary>True inside something given a design: its paint and its vanilla parts.</summary>
        private static bool DraftGround(Transform t)
        {
            for (; t != null; t = t.parent)
                if (t.name == "IoV_Paint" || t.name.StartsWith("IoV_Vanilla_")) return true;
            return false;
        }

        private static void BuildEntry(LargeKind kind, DraftEntry e, Dictionary<string, GameObject> sources)
        {
            Vector2 at = new Vector2(e.X, e.Z);
            switch (e.Kind)
            {
                case "vanilla":
                    Vanilla(new[] { e.Prefab }, at, e.Yaw, e.Above);
                    break;
                case "marker":
                    // The angle from the plateau's middle to the mark, in degrees; a mark at (0,
                    // 5) gives 90.
                    float towardsSea = Mathf.Atan2(e.Z, e.X) * Mathf.Rad2Deg;
                    switch (e.Prefab)
                    {
                        case "KEEPER":
                            // Only the first KEEPER mark is built; later ones are counted as left
                            // out.
                            if (draftKeeper) { draftLeft++; Plugin.Log.LogWarning(locationName + ": a second KEEPER mark, left out"); break; }
                            Keeper(kind, at);
                            draftKeeper = true;
                            break;
                        case "DOCK": PlaceDock(towardsSea); break;
                        case "WRECK": PlaceWreck(towardsSea); break;
                        case "FISHING": PlaceFishingGround(); break;
                        default: draftLeft++; Plugin.Log.LogWarning(locationName + ": unknown mark " + e.Prefab); break;
                    }
                    break;
                case "paint":
                    Paint(e);
                    break;
                case "locpart":
                    if (!DraftPart(e, sources)) draftLeft++;
                    break;
                case "creature":
                // Creature and level entries are not built here and only count as left out.
                case "level":
                    draftLeft++;
                    break;
                default:
                    DraftObject(e);
                    break;
            }
        }

        /// <summary>
        /// One paint spot as a TerrainModifier: paved, cultivated or dirt.
        /// </summary>
        private static void Paint(DraftEntry e)
        {
            var group = new GameObject("IoV_Paint");
            group.transform.SetParent(parent, false);
            group.transform.localPosition = new Vector3(e.X, Height(e.X, e.Z), e.Z);
            var paint = group.AddComponent<TerrainModifier>();
            paint.m_level = false;
            paint.m_smooth = false;
            paint.m_paintCleared = true;
            paint.m_paintHeightCheck = false;
            paint.m_paintType = e.Prefab == "paved" ? TerrainModifier.PaintType.Paved
                : e.Prefab == "cultivate" ? TerrainModifier.PaintType.Cultivate
                : TerrainModifier.PaintType.Dirt;
            // A radius of zero or less falls back to 1.5 m.
            paint.m_paintRadius = e.Radius > 0f ? e.Radius : 1.5f;
            built++;
        }

        /// <summary>
        /// One prefab as the draft has it, at its ground height plus what is marked above. A building
        /// piece whose base rests just above the ground under it is settled into the ground.
        /// </summary>
        private static void DraftObject(DraftEntry e)
        {
            GameObject prefab = PlantOrSelf(e.Prefab);
            if (prefab == null)
            {
                missing++;
                Plugin.Log.LogWarning(locationName + ": the draft's " + e.Prefab + " doesn't exist");
                return;
            }
            GameObject inst = UnityEngine.Object.Instantiate(prefab, parent, false);
            inst.name = prefab.name;
            float ground = Height(e.X, e.Z);
            inst.transform.localPosition = new Vector3(e.X, ground + e.Above, e.Z);
            inst.transform.localRotation = e.Rot;
            if (e.Scale != Vector3.one) inst.transform.localScale = e.Scale;
            if (inst.GetComponent<WearNTear>() != null)
            {
                Bounds solid = SolidBounds(inst);
                // The lowest ground is sampled over 35% of the piece's wider side, so a 4 m wide
                // piece looks 1.4 m around its spot.
                float low = GroundMin(e.X, e.Z, 0.35f * Mathf.Max(solid.size.x, solid.size.z));
                // Only a base between 0.1 m under that ground and FloorRise above it is moved; it
                // ends 0.2 m into the ground so no gap shows under it.
                if (solid.min.y > low - 0.1f && solid.min.y < low + FloorRise)
                    inst.transform.localPosition += Vector3.up * (low - 0.2f - solid.min.y);
            }
            built++;
        }

        /// <summary>A vanilla structure clipped out of a location prefab by its path.</summary>
        private static bool DraftPart(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            return DraftPartObject(e, sources) != null;
        }

        /// <summary>
        /// A vanilla location's part at a recorded transform: the source names the location, a '|',
        /// and the chain from its root (slash-separated; "#n" picks the child of that name at index n,
        /// counted from 0). The copy loses the network views of its children. No source, no part.
        /// </summary>
        private static GameObject DraftPartObject(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            int bar = e.Source.IndexOf('|');
            if (bar < 0) return null;
            string location = e.Source.Substring(0, bar);
            GameObject copy; CustomLocation made;
            // Each location is cloned once per sources map and reused for later parts; a failed
            // clone is stored as null so it is not tried again.
            if (!sources.TryGetValue(location, out copy))
            {
                copy = null;
                made = ZoneManager.Instance.CreateClonedLocation(locationName + "_Part" + vanillaCount++, location);
                // The location is unregistered at once but its prefab is kept in sources to copy
                // parts from.
                if (made != null && made.Prefab != null) { copy = made.Prefab; ZoneManager.Instance.DestroyCustomLocation(made.Name); }
                sources[location] = copy;
            }
            if (copy == null) { Plugin.Log.LogWarning(locationName + ": no vanilla structure " + location); return null; }
            Transform t = copy.transform;
            foreach (string step in e.Source.Substring(bar + 1).Split('/'))
            {
                string part = step;
                int index = 0;
                int mark = step.LastIndexOf('#');
                // A '#' at the very start is read as part of the name, and a suffix that is not a
                // number leaves the whole step as the name with index 0.
                if (mark > 0 && int.TryParse(step.Substring(mark + 1), out index)) part = step.Substring(0, mark);
                Transform next = null;
                int seen = 0;
                foreach (Transform child in t)
                    if (child.name == part) { if (seen++ == index) { next = child; break; } }
                if (next == null) { Plugin.Log.LogWarning(locationName + ": no part " + e.Source); return null; }
                t = next;
            }
            GameObject inst = UnityEngine.Object.Instantiate(t.gameObject, parent, false);
            inst.name = t.name;
            foreach (var net in inst.GetComponentsInChildren<ZNetView>(true))
                if (net != null && net.gameObject != inst) UnityEngine.Object.DestroyImmediate(net.gameObject);
            inst.transform.localPosition = new Vector3(e.X, Height(e.X, e.Z) + e.Above, e.Z);
            inst.transform.localRotation = e.Rot;
            inst.transform.localScale = e.Scale;
            built++;
            return inst;
        }

        private static string FindLocation(string[] candidates)
        {
            if (ZoneSystem.instance == null) return null;
            // The candidates are tried in the order given, so an earlier name wins even when later
            // ones also exist.
            foreach (string want in candidates)
                foreach (var location in ZoneSystem.instance.m_locations)
                    if (location != null && location.m_prefabName == want) return want;
            return null;
        }

        /// <summary>How far the stamps reach from the plateau's middle, their blending included.</summary>
        private static float CutsReach()
        {
            float reach = 0f;
            // A stamp at (3, 4) with Smooth 6 reaches 5 + 6 = 11 m.
            foreach (TerrainCut c in cuts) reach = Mathf.Max(reach, Mathf.Sqrt(c.X * c.X + c.Z * c.Z) + c.Smooth);
            return reach;
        }

        /// <summary>
        /// Reads every level stamp from a structure's own prefab, placed where the structure will
        /// stand on the plateau, in the order the game applies them. A deep square stamp is narrowed
        /// to the widest reach of the structure's meshes inside it. When a wide stamp lies near the
        /// plateau's height, all stamps are raised so that one lands on the plateau, and those then
        /// at the plateau's height are dropped.
        /// </summary>
        private static void ReadCuts(string source, Vector2 at, float rotY, string tag)
        {
            cuts.Clear();
            CustomLocation read = ZoneManager.Instance.CreateClonedLocation(tag + "_Terrain", source);
            if (read == null || read.Prefab == null) return;
            Transform t = read.Prefab.transform;
            Quaternion rot = Quaternion.Euler(0f, rotY, 0f);
            // The stamps are based 0.05 m under the plateau's height.
            Vector3 centre = new Vector3(at.x, PlateauHeight - 0.05f, at.y);
            float deepest = float.MaxValue;
            foreach (TerrainModifier tm in read.Prefab.GetComponentsInChildren<TerrainModifier>(true))
            {
                // Only stamps that level the ground are read; paint-only modifiers are skipped.
                if (!tm.m_level) continue; // only levelling stamps are read
                Vector3 p = centre + rot * t.InverseTransformPoint(tm.transform.position);
                var c = new TerrainCut { X = p.x, Z = p.z, Y = p.y + tm.m_levelOffset };
                c.Level = tm.m_levelRadius;
                // The blend always reaches at least 0.5 m past the levelled radius, so the
                // smoothstep in ApplyCuts never divides by zero.
                c.Smooth = tm.m_smooth ? Mathf.Max(tm.m_smoothRadius, tm.m_levelRadius + 0.5f) : tm.m_levelRadius + 0.5f;
                c.Square = tm.m_square;
                // The stamp's yaw relative to the prefab root, plus the structure's own turn on
                // the islet.
                c.Yaw = (Quaternion.Inverse(t.rotation) * tm.transform.rotation).eulerAngles.y + rotY;
                c.Order = tm.m_sortOrder;
                cuts.Add(c);
                deepest = Mathf.Min(deepest, c.Y);
                Plugin.Debug("  " + tag + ": ground levelled to " + c.Y.ToString("F1") + " within " + c.Level.ToString("F1")
                    + " m (blending out to " + c.Smooth.ToString("F1") + ")" + (c.Square ? ", square" : "")
                    + " at (" + c.X.ToString("F1") + ", " + c.Z.ToString("F1") + ")");
            }
            // Sorting by the game's sort order makes ApplyCuts lay later stamps over earlier ones
            // as the game does.
            cuts.Sort((a, b) => a.Order.CompareTo(b.Order));
            // A deep square stamp is narrowed to the largest horizontal reach of any mesh corner
            // within its height, measured in the stamp's own frame.
            foreach (TerrainCut c in cuts)
            {
                // Only a square stamp at least 3 m below the plateau is narrowed.
                if (!c.Square || PlateauHeight - c.Y < 3f) continue; // shallow stamps stay as they are
                // Points are turned by minus the stamp's yaw so the square distance is measured
                // along the stamp's own sides.
                float yaw = -c.Yaw * Mathf.Deg2Rad;
                float cs = Mathf.Cos(yaw), sn = Mathf.Sin(yaw);
                float reach = 0f;
                foreach (MeshFilter mf in read.Prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh == null) continue;
                    Bounds b = mf.sharedMesh.bounds;
                    for (int k = 0; k < 8; k++)
                    {
                        Vector3 corner = b.center + Vector3.Scale(b.extents,
                            new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                        Vector3 w = centre + rot * t.InverseTransformPoint(mf.transform.TransformPoint(corner));
                        if (w.y > 500f || w.y > PlateauHeight + 1f || w.y < c.Y - 1f) continue; // stray, or above or below the stamp
                        float fx = w.x - c.X, fz = w.z - c.Z;
                        float d = Mathf.Max(Mathf.Abs(fx * cs - fz * sn), Mathf.Abs(fx * sn + fz * cs));
                        // Corners more than 1 m beyond the stamp's edge belong to something else
                        // and do not widen the reach.
                        if (d <= c.Level + 1f) reach = Mathf.Max(reach, d);
                    }
                }
                // The stamp is only ever shrunk, and not below 1 m; its blend then reaches 0.3 m
                // past the walls.
                if (reach > 1f && reach < c.Level)
                {
                    Plugin.Debug("  " + tag + ": shaft cut to its walls, " + reach.ToString("F1") + " m instead of " + c.Level.ToString("F1"));
                    c.Level = reach;
                    c.Smooth = reach + 0.3f;
                }
            }
            // The widest stamp near the plateau's height is raised onto the plateau, the others with
            // it; stamps that then sit at the plateau's height are dropped.
            dungeonShift = 0f;
            {
                TerrainCut drop = null;
                foreach (TerrainCut c in cuts)
                    if (c.Level >= 7f && Mathf.Abs(c.Y - PlateauHeight) < 3.5f && (drop == null || c.Level > drop.Level)) drop = c;
                if (drop != null)
                {
                    dungeonShift = PlateauHeight - drop.Y;
                    foreach (TerrainCut c in cuts) c.Y += dungeonShift;
                    // Stamps within 0.4 m of the plateau's height after the shift would change
                    // nothing and are dropped.
                    cuts.RemoveAll(c => Mathf.Abs(c.Y - PlateauHeight) < 0.4f);
                    deepest += dungeonShift;
                    Plugin.Debug("  " + tag + ": raised " + dungeonShift.ToString("F1") + " m so it stands on the plateau; "
                        + cuts.Count + " levellings left");
                }
                // Below 0.5 m the levelled ground counts as under the sea.
                if (cuts.Count > 0 && deepest < 0.5f)
                    Plugin.Log.LogWarning(tag + ": its ground goes down to " + deepest.ToString("F1") + " m, under the sea; the plateau should be higher.");
                ZoneManager.Instance.DestroyCustomLocation(read.Name);
            }
        }

        /// <summary>
        /// A point and the heights the stamps carry it to.
        /// </summary>
        private static float ApplyCuts(float x, float z, float h)
        {
            foreach (TerrainCut c in cuts)
            {
                float dx = x - c.X, dz = z - c.Z, d;
                if (c.Square)
                {
                    float rad = -c.Yaw * Mathf.Deg2Rad;
                    float cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
                    d = Mathf.Max(Mathf.Abs(dx * cs - dz * sn), Mathf.Abs(dx * sn + dz * cs));
                }
                else d = Mathf.Sqrt(dx * dx + dz * dz);
                // Stamps apply in list order, each working on the height left by the one before,
                // so a later stamp overrides an earlier one where they overlap.
                if (d <= c.Level) h = c.Y;
                else if (d < c.Smooth)
                {
                    float k = (d - c.Level) / (c.Smooth - c.Level);
                    // Smoothstep blend: halfway across the band (k 0.5) the height is the mean of
                    // the stamp's and the incoming height.
                    h = Mathf.Lerp(c.Y, h, k * k * (3f - 2f * k));
                }
            }
            return h;
        }

        /// <summary>
        /// Adds a structure that carries a dungeon, with the overload's last option off.
        /// </summary>
        private static DungeonInterior AddDungeon(string source, Vector2 at, float rotY, string tag)
        {
            return AddDungeon(source, at, rotY, tag, false);
        }
    }
}
