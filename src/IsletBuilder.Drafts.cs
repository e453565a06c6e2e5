/*
 * Lays islet contents into the shared `parent` transform, which helpers swap for a while so that
 * nested builds land under optional or pick-one holders. Drafts are embedded JSON resources read
 * line by line into DraftEntry marks. BuildDraft and BuildSmallDraft pass each mark through
 * BuildEntries, which handles groups and chances before handing it to BuildEntry or SmallEntry.
 * Vanilla clones a game location through ZoneManager, moves its children under a new group, strips
 * unwanted parts and repoints shaders. The counters built, missing and draftLeft, and the flags
 * draftKeeper and smallWard, are shared state; each draft run resets the ones it reports on before
 * it starts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace IslandsOfValheim
{
    // Building the locations. Each islet is assembled out of vanilla structures and the mod's own pieces.
    internal static partial class IsletBuilder
    {
        // A guard spawner on the ridge, a little inside the plateau's edge.
        private static void RidgeGuard()
        {
            // The spot lies 19 degrees on from cliffDeg, and one unit inside the radius PlateauAt
            // gives for that bearing.
            float a = cliffDeg + 19f;
            // Uses the fifth entry of tier.Guards and lifts the spawner 0.3 above the sampled
            // ground.
            PlaceNetworked(new string[] { IsletTier.SpawnerName(tier.Guards[4]) }, Polar(a, PlateauAt(a) - 1f), 0f, 0.3f);
        }

        // Lays a build that only shows up with the given chance.
        private static void Optional(float chance, Action build)
        {
            // The holder carries a RandomSpawn whose chance is scaled by 100, so a chance of 0.25
            // is stored as 25.
            GameObject g = new GameObject("IoV_Optional");
            g.transform.SetParent(parent, false);
            g.AddComponent<RandomSpawn>().m_chanceToSpawn = chance * 100f;
            // Points `parent` at the holder so that everything build() places becomes its child,
            // then restores the previous parent.
            Transform p = parent; parent = g.transform;
            build();
            parent = p;
        }

        // Lays exactly one of several builds of the same place, each picked with equal odds -
        // not each with its own, so the places stay in proportion.
        private static void OneOf(params Action[] designs)
        {
            float[] weights = new float[designs.Length];
            // Every design gets weight 1, so with three designs each is picked one time in three.
            for (int i = 0; i < weights.Length; i++) weights[i] = 1f;
            OneOf(weights, designs);
        }

        // As OneOf, but each build is picked in proportion to its weight.
        private static void OneOf(float[] weights, params Action[] designs)
        {
            // Each design is built under its own child object, and the RandomObject entries pair
            // each child with its weight. `weights` must be at least as long as `designs`.
            GameObject g = new GameObject("IoV_OneOf");
            g.transform.SetParent(parent, false);
            RandomObject r = g.AddComponent<RandomObject>();
            r.m_objects = new List<RandomObject.ObjectEntry>();
            Transform p = parent;
            for (int i = 0; i < designs.Length; i++)
            {
                GameObject d = new GameObject("IoV_Design");
                d.transform.SetParent(g.transform, false);
                RandomObject.ObjectEntry e = new RandomObject.ObjectEntry();
                e.m_object = d;
                e.m_weight = weights[i];
                r.m_objects.Add(e);
                // Redirects placement into this design's child, so the design's pieces come and go
                // together with it.
                parent = d.transform;
                designs[i]();
            }
            // Restores the caller's parent after the last design has been built.
            parent = p;
        }

        // Places the first of several content prefabs that exists, lifted above the ground.
        private static void PlaceNetworked(string[] candidates, Vector2 at, float rotY, float lift)
        {
            // Falls back to the first name when none exists, so the inner call still reports it as
            // missing.
            string name = candidates[0];
            for (int i = 0; i < candidates.Length; i++) { if (PlantOrSelf(candidates[i]) != null) { name = candidates[i]; break; } }
            // The Vector2's y is the islet's z; the height comes from the ground at that spot plus
            // the lift.
            PlaceNetworked(name, new Vector3(at.x, Height(at.x, at.y) + lift, at.y), rotY);
        }

        // A content prefab, taken from its plant variant when it has one.
        private static GameObject PlantOrSelf(string name)
        {
            // The name IsletPrefabs.PlantName gives for `name` is looked up first; the plain
            // prefab is used only when that lookup returns null.
            GameObject pl = PrefabManager.Instance.GetPrefab(IsletPrefabs.PlantName(name));
            return pl != null ? pl : PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>
        /// Instantiates a content prefab under the current parent in local coordinates. An absent
        /// prefab increments `missing` and places nothing.
        /// </summary>
        private static void PlaceNetworked(string name, Vector3 pos, float rotY)
        {
            GameObject src = PlantOrSelf(name);
            if (src == null) { missing++; Plugin.Debug("Prefab " + name + " missing"); return; }
            GameObject go = UnityEngine.Object.Instantiate(src, parent, false);
            // Resets the name so it carries no "(Clone)" suffix.
            go.name = src.name;
            // Chests are recorded in IsletPrefabs.placedChests as they are placed.
            if (go.GetComponent<Container>() != null) IsletPrefabs.placedChests.Add(go.GetComponent<Container>());
            go.transform.localPosition = pos;
            // Only a yaw is applied; the piece stays upright.
            go.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);
            built++;
            Plugin.Debug("  " + name + " at " + pos.ToString("F1"));
        }

        /// <summary>
        /// Logs a material's shader properties only while debug logging is on: floats and ranges
        /// with their values, every other property with its type only.
        /// </summary>
        private static void LogProperties(Material m)
        {
            if (!Plugin.DebugLog.Value || m.shader == null) return;
            List<string> props = new List<string>();
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                string n = m.shader.GetPropertyName(i);
                var type = m.shader.GetPropertyType(i);
                if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                    props.Add(n + "=" + m.GetFloat(n));
                else props.Add(n + "(" + type + ")");
            }
            Plugin.Debug("Terrain shader " + m.shader.name + " keywords [" + string.Join(" ", m.shaderKeywords) + "] properties: " + string.Join(", ", props.ToArray()));
        }

        private static string Describe(Material m)
        {
            // Gives "none" for a missing material and "?" for a missing shader.
            if (m == null) return "none";
            return m.name + " (shader " + (m.shader != null ? m.shader.name : "?") + ")";
        }

        // A field of a draft line, or empty if the line has none.
        private static string Field(Dictionary<string, string> f, string key)
        {
            string v;
            // An absent key gives "", so callers can test `.Length > 0` rather than check for
            // null.
            return f.TryGetValue(key, out v) ? v : "";
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same on every locale; an absent or
        /// unparsable field gives the fallback.
        /// </summary>
        private static float Number(Dictionary<string, string> f, string key, float fallback)
        {
            string s;
            float n;
            return f.TryGetValue(key, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n) ? n : fallback;
        }

        // The marks of an embedded draft, or null if there isn't one.
        internal static List<DraftEntry> ReadDraft(string id)
        {
            Assembly asm = typeof(IsletBuilder).Assembly;
            // Resources are named "IoV.Drafts.<id>.json"; an id with no resource yields null
            // rather than an empty list.
            Stream s = asm.GetManifestResourceStream("IoV.Drafts." + id + ".json");
            if (s == null) return null;
            List<DraftEntry> entries = new List<DraftEntry>();
            // Disposing the reader also closes the resource stream.
            using (StreamReader reader = new StreamReader(s, Encoding.UTF8))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // A mark must sit whole on one line that holds a "kind" key; any other line is
                    // skipped.
                    if (!line.Contains("\"kind\":")) continue;
                    Dictionary<string, string> f = new Dictionary<string, string>();
                    foreach (Match fm in DraftField.Matches(line))
                        f[fm.Groups[1].Value] = fm.Groups[3].Success ? fm.Groups[3].Value.Replace("\\\"", "\"").Replace("\\\\", "\\") : fm.Groups[2].Value;
                    DraftEntry e = new DraftEntry();
                    e.Kind = Field(f, "kind");
                    e.Prefab = Field(f, "prefab");
                    e.Source = Field(f, "source");
                    e.X = Number(f, "x", 0f);
                    e.Z = Number(f, "z", 0f);
                    e.Above = Number(f, "aboveGround", 0f);
                    // qw defaults to 1, so a mark without rotation fields gets the identity
                    // rotation.
                    e.Rot = new Quaternion(Number(f, "qx", 0f), Number(f, "qy", 0f), Number(f, "qz", 0f), Number(f, "qw", 1f));
                    e.Scale = new Vector3(Number(f, "sx", 1f), Number(f, "sy", 1f), Number(f, "sz", 1f));
                    // Chance is clamped, so 1.5 becomes 1 and -0.2 becomes 0.
                    e.Chance = Mathf.Clamp01(Number(f, "chance", 1f));
                    e.Group = Field(f, "group");
                    // A radius of 0 makes Paint fall back to 1.5.
                    e.Radius = Number(f, "radius", 0f);
                    entries.Add(e);
                }
            }
            return entries;
        }

        // Lays a large place down from its embedded draft; false if it has none.
        private static bool BuildDraft(LargeKind kind)
        {
            // A null result means no resource exists; false tells the caller no draft was laid.
            List<DraftEntry> entries = ReadDraft(kind.DraftId);
            if (entries == null) return false;
            // Resets the flag and counter that BuildEntry updates during this run.
            draftKeeper = false;
            draftLeft = 0;
            BuildEntries(entries, (e, sources) => BuildEntry(kind, e, sources));
            bool keeper = draftKeeper;
            int left = draftLeft;
            // Without a KEEPER mark the keeper stands at the islet's origin, and a warning is
            // logged.
            if (!keeper) { Keeper(kind, Vector2.zero); Plugin.Log.LogWarning(locationName + ": its draft has no KEEPER mark; the keeper stands in the middle"); }
            PlaceHints();
            // Only hostile places get the guard outside.
            if (!kind.Peaceful) PlaceOutsideGuard();
            // Dvergr-outpost tiers always get the ward here, whatever the draft holds.
            if (tier.DvergrOutpost) PlaceDvergrWard();
            Plugin.Debug(locationName + ": draft " + kind.DraftId + ", " + entries.Count + " lines, " + left + " left out");
            return true;
        }

        // The small picks' places are laid down from their own drafts. The tier's ward rides
        // alongside, wherever the draft leaves a spot for it, else where PlaceDvergrWard puts it.
        private static void BuildSmallDraft(string id, List<DraftEntry> draft)
        {
            // smallWard is set only by a WARD mark, so clearing it first lets the check below know
            // whether the draft placed one.
            smallWard = false;
            draftLeft = 0;
            BuildEntries(draft, SmallEntry);
            // Places the ward the usual way only when the tier wants one and no WARD mark already
            // placed it.
            if (tier.DvergrOutpost && !smallWard) PlaceDvergrWard();
            Plugin.Debug(locationName + ": small design " + id + ", " + draft.Count + " lines, " + draftLeft + " left out");
        }

        /// <summary>
        /// Small places handle their own marks here. Paint marks are dropped, and every other kind
        /// goes to BuildEntry with no LargeKind. Markers never reach BuildEntry from here.
        /// </summary>
        private static void SmallEntry(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            if (e.Kind == "marker")
            {
                float gy = Height(e.X, e.Z);
                switch (e.Prefab)
                {
                    case "CHEST":
                        // The chest stands on the ground at the mark, turned by the mark's yaw.
                        PlaceNetworked(tier.ChestName, new Vector3(e.X, gy, e.Z), e.Yaw);
                        break;

                    case "GUARDS":
                        // Three spawners stand at guardSpots offsets turned by the mark's
                        // rotation. For example, an offset of (2, 0) under a 90 degree yaw turns
                        // to (0, -2), so at a mark at (10, 5) that spawner stands at (10, 3), 0.2
                        // above the ground there.
                        for (int i = 0; i < 3; i++)
                        {
                            Vector3 d = e.Rot * new Vector3(guardSpots[i].x, 0f, guardSpots[i].y);
                            float gx = e.X + d.x, gz = e.Z + d.z;
                            PlaceNetworked(IsletTier.SpawnerName(tier.Guards[i]), new Vector3(gx, Height(gx, gz) + 0.2f, gz), 0f);
                        }
                        break;

                    case "WARD":
                        // On tiers without an outpost the mark is skipped and is not counted as
                        // left out.
                        if (!tier.DvergrOutpost) break;

                        PlaceNetworked("IoV_DvergrWard", new Vector3(e.X, gy, e.Z), 0f);
                        smallWard = true;
                        break;

                    default:
                        draftLeft++;
                        Plugin.Log.LogWarning(locationName + ": unknown mark " + e.Prefab);
                        break;
                }
                return;
            }
            if (e.Kind == "paint") return;
            BuildEntry(null, e, sources);
        }

        // Marks sharing a group draw one of themselves; a chance below one makes a mark optional.
        private static void BuildEntries(List<DraftEntry> draft, Action<DraftEntry, Dictionary<string, GameObject>> one)
        {
            // `sources` caches one cloned template per vanilla structure for every locpart in this
            // draft; the templates are destroyed at the end.
            Dictionary<string, GameObject> sources = new Dictionary<string, GameObject>();
            Dictionary<string, List<DraftEntry>> groups = new Dictionary<string, List<DraftEntry>>();
            // Collects each group's marks in draft order, so the first mark of a group is the one
            // found first in the draft.
            foreach (DraftEntry e in draft) if (e.Group.Length > 0) { List<DraftEntry> l; if (!groups.TryGetValue(e.Group, out l)) { l = new List<DraftEntry>(); groups[e.Group] = l; } l.Add(e); }
            foreach (DraftEntry e in draft)
            {
                if (e.Group.Length > 0)
                {
                    // Only the group's first mark builds the group; the other members are built
                    // inside its OneOf.
                    if (groups[e.Group][0] != e) continue;
                    string g = e.Group;
                    Action optional = delegate
                    {
                        List<DraftEntry> grp = groups[g];
                        Action[] opts = new Action[grp.Count];
                        // Each delegate captures its own copy `oe`, so every option builds its own
                        // mark.
                        for (int j = 0; j < grp.Count; j++) { DraftEntry oe = grp[j]; opts[j] = delegate { one(oe, sources); }; }
                        OneOf(opts);
                    };
                    // The first mark's chance governs the whole group. With three marks and a
                    // chance of 0.5, nothing appears half the time, so each mark appears about one
                    // time in six.
                    if (e.Chance < 1f) Optional(e.Chance, optional); else optional();
                }
                else if (e.Chance < 1f && e.Kind != "marker") { float c = e.Chance; Action mine = delegate { one(e, sources); }; Optional(c, mine); }
                else one(e, sources);
            }
            // Null entries, left for structures that could not be cloned, are skipped.
            foreach (GameObject s in sources.Values) if (s != null) UnityEngine.Object.DestroyImmediate(s);
        }

        /// <summary>
        /// Builds a copy of the first listed vanilla location that exists, under a new group at the
        /// given spot, and returns that group, or null when nothing could be cloned.
        /// </summary>
        private static GameObject Vanilla(string[] sources, Vector2 at, float rotY, float above)
        {
            string name = FindLocation(sources);
            if (name == null)
            {
                missing++;
                Plugin.Log.LogWarning(locationName + ": none of the vanilla structures " + string.Join(", ", sources) + " exist.");
                return null;
            }

            // The running vanillaCount suffix gives each clone a distinct name.
            CustomLocation template = ZoneManager.Instance.CreateClonedLocation(locationName + "_Part" + vanillaCount++, name);
            if (template == null || template.Prefab == null)
                return null;

            GameObject group = new GameObject("IoV_Vanilla_" + name);
            group.transform.SetParent(parent, false);
            group.transform.localPosition = new Vector3(at.x, Height(at.x, at.y) + above, at.y);
            group.transform.localRotation = Quaternion.Euler(0f, rotY, 0f);

            // Children are collected first because reparenting them while walking the transform
            // would change what is being walked.
            List<Transform> kids = new List<Transform>();
            foreach (Transform child in template.Prefab.transform)
                kids.Add(child);
            foreach (Transform child in kids)
                child.SetParent(group.transform, false);

            // The terrain nudges would land where the clone stands, not where the islet does.
            int removed = 0;
            foreach (TerrainOp c in group.GetComponentsInChildren<TerrainOp>(true)) { UnityEngine.Object.DestroyImmediate(c.gameObject); removed++; }
            // Runestones, offering bowls, traders and dungeons don't come along either.
            foreach (Vegvisir v in group.GetComponentsInChildren<Vegvisir>(true)) { UnityEngine.Object.DestroyImmediate(v.gameObject); removed++; }
            foreach (OfferingBowl ob in group.GetComponentsInChildren<OfferingBowl>(true)) { UnityEngine.Object.DestroyImmediate(ob.gameObject); removed++; }
            foreach (Trader tr in group.GetComponentsInChildren<Trader>(true)) { UnityEngine.Object.DestroyImmediate(tr.gameObject); removed++; }
            foreach (DungeonGenerator dg in group.GetComponentsInChildren<DungeonGenerator>(true)) { UnityEngine.Object.DestroyImmediate(dg.gameObject); removed++; }
            // The mist makers go: the mist emitters, the misters, and the particle clouds.
            int fog = 0;
            foreach (MistEmitter mm in group.GetComponentsInChildren<MistEmitter>(true)) if (mm != null) { UnityEngine.Object.DestroyImmediate(mm.gameObject); fog++; }
            foreach (Mister mr in group.GetComponentsInChildren<Mister>(true)) if (mr != null) { UnityEngine.Object.DestroyImmediate(mr.gameObject); fog++; }
            foreach (ParticleSystem emitter in group.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (emitter == null) continue;
                string cloudName = emitter.gameObject.name.ToLowerInvariant();
                // Outside a large place, an emitter wide enough to cover a whole build is that
                // build's fog volume, whatever it is named.
                ParticleSystem.ShapeModule shape = emitter.shape;
                // A shape radius of 4, or a box scale of (5, 1, 7) whose larger side 7 exceeds 6,
                // counts as wide. In large places only the name test applies.
                bool wide = !buildingLarge && shape.enabled
                    && (shape.radius > 3f || Mathf.Max(shape.scale.x, shape.scale.z) > 6f);
                // Names are lowercased first, so "MistCloud" matches "mist".
                if (cloudName.Contains("mist") || cloudName.Contains("fog") || cloudName.Contains("cloud") || wide)
                {
                    Plugin.Debug(locationName + ": " + name + ": cloud " + emitter.gameObject.name + " left out");
                    UnityEngine.Object.DestroyImmediate(emitter.gameObject);
                    fog++;
                }
            }
            if (fog > 0) Plugin.Log.LogInfo(locationName + ": " + name + ": " + fog + " mist makers left out");
            // Adds the mist makers to the total that the final log reports.
            removed += fog;

            // Small places leave out the clone's chests, spawners, wards and ground paint.
            if (!buildingLarge)
            {
                foreach (Container cc in group.GetComponentsInChildren<Container>(true))
                    if (cc != null) { UnityEngine.Object.DestroyImmediate(cc.gameObject); removed++; }
                foreach (CreatureSpawner sp in group.GetComponentsInChildren<CreatureSpawner>(true))
                    if (sp != null) { UnityEngine.Object.DestroyImmediate(sp.gameObject); removed++; }
                foreach (SpawnArea sa in group.GetComponentsInChildren<SpawnArea>(true))
                    if (sa != null) { UnityEngine.Object.DestroyImmediate(sa.gameObject); removed++; }
                foreach (PrivateArea pa in group.GetComponentsInChildren<PrivateArea>(true))
                    if (pa != null) { UnityEngine.Object.DestroyImmediate(pa.gameObject); removed++; }
                // Only the TerrainModifier component is removed here, not its object.
                foreach (TerrainModifier tm in group.GetComponentsInChildren<TerrainModifier>(true))
                    if (tm != null) { UnityEngine.Object.DestroyImmediate(tm); removed++; }
                LogSpan(group, name);
            }

            // Creature spawners rebuilt around an islet's rim can stand where the water there is
            // deep: lift them onto the ground under them.
            foreach (CreatureSpawner sp in group.GetComponentsInChildren<CreatureSpawner>(true))
            {
                // Height takes islet-local coordinates, so the spawner's world position is taken
                // into the root's space first. With ground at 4.0, a spawner at 3.5 moves to 4.3,
                // while one at 4.25 stays where it is.
                Vector3 lp = root.transform.InverseTransformPoint(sp.transform.position);
                float gy = Height(lp.x, lp.z);
                if (lp.y < gy + 0.2f)
                    sp.transform.position = root.transform.TransformPoint(new Vector3(lp.x, gy + 0.3f, lp.z));
            }

            // With its children moved out, the cloned location is unregistered and its prefab is
            // destroyed.
            ZoneManager.Instance.DestroyCustomLocation(template.Name);
            if (template.Prefab != null)
                UnityEngine.Object.DestroyImmediate(template.Prefab);

            FixShaders(group, name);
            built++;
            // The parts count covers only the top-level children moved over, before anything was
            // stripped.
            Plugin.Debug(locationName + ": " + name + " at " + at.ToString("F0") + ", " + kids.Count + " parts, " + removed + " left out");
            return group;
        }

        // How far a clone reaches from the islet's middle, against the plateau's radius.
        private static void LogSpan(GameObject group, string source)
        {
            // Each of the four bits of the loop picks min or max for x and z. For x -3..4 and z
            // -2..5, the far corner (4, 5) gives a reach of about 6.4.
            Bounds b = LocalBounds(group);
            float reach = 0f;
            for (int i = 0; i < 4; i++)
            {
                float x = (i & 1) == 0 ? b.min.x : b.max.x;
                float z = (i & 2) == 0 ? b.min.z : b.max.z;
                reach = Mathf.Max(reach, Mathf.Sqrt(x * x + z * z));
            }
            string span = source + " spans x " + b.min.x.ToString("F1") + ".." + b.max.x.ToString("F1")
                + ", z " + b.min.z.ToString("F1") + ".." + b.max.z.ToString("F1")
                + ", height " + b.size.y.ToString("F1")
                + ", corners up to " + reach.ToString("F1") + " m from the middle (plateau " + plateauRadius.ToString("F1") + " m)";
            // Test small locations log at info level; all others log only when debug logging is
            // on.
            if (locationName.StartsWith("IoVTest_Small_")) { Plugin.Log.LogInfo(locationName + ": " + span); return; }
            Plugin.Debug(locationName + ": " + span);
        }

        // Points a clone's materials at the game's own shaders, and switches off the parts
        // whose shader the game can't draw.
        private static void FixShaders(GameObject group, string source)
        {
            int repointed = 0;
            int switchedOff = 0;
            // fixedMaterials persists across calls, so a material already found drawable is not
            // checked again.
            foreach (Renderer r in group.GetComponentsInChildren<Renderer>(true))
            {
                bool broken = false;
                foreach (Material m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null || fixedMaterials.Contains(m)) continue;
                    // Finds the loaded shader of the same name and points the material at it when
                    // it differs.
                    Shader s = Shader.Find(m.shader.name);
                    if (s != null && s != m.shader) { m.shader = s; repointed++; }
                    // A broken material is not added to fixedMaterials, so it is checked again on
                    // later clones.
                    if (!m.shader.isSupported || m.shader.name == "Hidden/InternalErrorShader")
                    {
                        broken = true;
                        Plugin.Log.LogWarning(locationName + ": " + source + "'s " + r.name + " has a shader the game can't draw (" + m.shader.name + "); left out");
                    }
                    else fixedMaterials.Add(m);
                }
                // One broken material is enough to switch off the whole renderer.
                if (broken) { r.enabled = false; switchedOff++; }
            }
            if (repointed + switchedOff > 0)
                Plugin.Log.LogInfo(locationName + ": " + source + ": " + repointed + " materials pointed at the game's shaders, " + switchedOff + " parts switched off");
        }

        private static bool DraftGround(Transform t)
        {
            // Walks up from `t` through its parents; true if it or any ancestor is a paint object
            // or a vanilla group.
            while (t != null) { string n = t.name; if (n == "IoV_Paint" || n.StartsWith("IoV_Vanilla_")) return true; t = t.parent; }
            return false;
        }

        /// <summary>
        /// Lays one draft mark according to its kind. Any kind not named here is treated as a
        /// prefab and goes to DraftObject.
        /// </summary>
        private static void BuildEntry(LargeKind kind, DraftEntry e, Dictionary<string, GameObject> sources)
        {
            Vector2 at = new Vector2(e.X, e.Z);
            switch (e.Kind)
            {
                case "vanilla":
                    Vanilla(new string[] { e.Prefab }, at, e.Yaw, e.Above);
                    break;

                case "marker":
                    // The bearing from the islet's middle in degrees: a mark at (0, 10) gives 90.
                    float bearing = Mathf.Atan2(e.Z, e.X) * Mathf.Rad2Deg;
                    switch (e.Prefab)
                    {
                        case "KEEPER":
                            // Only the first KEEPER mark counts; each later one is counted as left
                            // out.
                            if (draftKeeper) { draftLeft++; Plugin.Log.LogWarning(locationName + ": a second KEEPER mark, left out"); break; }
                            Keeper(kind, at);
                            draftKeeper = true;
                            break;

                        case "DOCK": PlaceDock(bearing); break;
                        case "WRECK": PlaceWreck(bearing); break;
                        case "FISHING": PlaceFishingGround(); break;
                        default:
                            draftLeft++;
                            Plugin.Log.LogWarning(locationName + ": unknown mark " + e.Prefab);
                            break;
                    }
                    break;

                case "paint":
                    Paint(e);
                    break;

                case "locpart":
                    // One part of a vanilla structure, copied out of a clone of it.
                    if (!DraftPart(e, sources)) draftLeft++;
                    break;

                case "creature":
                case "level":
                    // Creature and level marks are not built and only count as left out.
                    draftLeft++;
                    break;

                default:
                    DraftObject(e);
                    break;
            }
        }

        private static void Paint(DraftEntry e)
        {
            // Paints the ground without leveling or smoothing. "paved" and "cultivate" map to
            // their own paint types, and any other name paints dirt.
            GameObject o = new GameObject("IoV_Paint");
            o.transform.SetParent(parent, false);
            o.transform.localPosition = new Vector3(e.X, Height(e.X, e.Z), e.Z);
            TerrainModifier tm = o.AddComponent<TerrainModifier>();
            tm.m_level = false;
            tm.m_smooth = false;
            tm.m_paintCleared = true;
            tm.m_paintHeightCheck = false;
            tm.m_paintType = e.Prefab == "paved" ? TerrainModifier.PaintType.Paved : e.Prefab == "cultivate" ? TerrainModifier.PaintType.Cultivate : TerrainModifier.PaintType.Dirt;
            tm.m_paintRadius = e.Radius > 0f ? e.Radius : 1.5f;
            built++;
        }

        private static void DraftObject(DraftEntry e)
        {
            GameObject src = PlantOrSelf(e.Prefab);
            if (src == null) { missing++; Plugin.Log.LogWarning(locationName + ": the draft's " + e.Prefab + " doesn't exist"); return; }
            GameObject go = UnityEngine.Object.Instantiate(src, parent, false);
            go.name = src.name;
            float ty = Height(e.X, e.Z);
            go.transform.localPosition = new Vector3(e.X, ty + e.Above, e.Z);
            go.transform.localRotation = e.Rot;
            // A scale of exactly one is left untouched.
            if (e.Scale != Vector3.one) go.transform.localScale = e.Scale;
            // A built piece whose bottom stands just above the lowest ground under it is
            // sunk a little into that ground, so no gap shows beneath it.
            if (go.GetComponent<WearNTear>() != null)
            {
                Bounds b = SolidBounds(go);
                // The ground is sampled over 35% of the wider footprint side: a piece 4 wide and 2
                // deep samples within 1.4 of its spot.
                float gy = GroundMin(e.X, e.Z, 0.35f * Mathf.Max(b.size.x, b.size.z));
                // Pieces whose bottom is 0.1 or more below that ground, or 0.6 or more above
                // it, are left as they are. Inside that window the bottom ends 0.2 under the
                // ground: a bottom at 5.05 over a low point of 5.0 moves down 0.25 to 4.8.
                if (b.min.y > gy - 0.1f && b.min.y < gy + 0.6f)
                    go.transform.localPosition += Vector3.up * (gy - 0.2f - b.min.y);
            }
            built++;
        }

        private static bool DraftPart(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            // True when the part was found and placed.
            return DraftPartObject(e, sources) != null;
        }

        // The placed part of a vanilla structure, by its source path ("Name|child/child").
        private static GameObject DraftPartObject(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            int bar = e.Source.IndexOf('|');
            // A source without a bar names no part and places nothing.
            if (bar < 0) return null;
            string region = e.Source.Substring(0, bar);

            GameObject template; CustomLocation probe;
            // Each structure is cloned once per draft. A failed clone is cached as null, so later
            // parts of that structure warn without cloning again.
            if (!sources.TryGetValue(region, out template))
            {
                template = null;
                probe = ZoneManager.Instance.CreateClonedLocation(locationName + "_Part" + vanillaCount++, region);
                // The location is unregistered at once, but its prefab stays as the template until
                // BuildEntries destroys it.
                if (probe != null && probe.Prefab != null) { template = probe.Prefab; ZoneManager.Instance.DestroyCustomLocation(probe.Name); }
                sources[region] = template;
            }
            if (template == null)
            {
                Plugin.Log.LogWarning(locationName + ": no vanilla structure " + region);
                return null;
            }

            Transform cur = template.transform;
            foreach (string seg in e.Source.Substring(bar + 1).Split('/'))
            {
                // "Platform#2" is the third child named Platform: children sharing one name
                // are told apart by their order among themselves.
                string seek = seg; int nth = 0;
                int hash = seg.LastIndexOf('#');
                // Requiring `hash > 0` keeps a name that starts with '#' whole. A suffix that is
                // not a number leaves the whole segment as the name, with index 0.
                if (hash > 0 && int.TryParse(seg.Substring(hash + 1), out nth)) seek = seg.Substring(0, hash);
                Transform next = null; int hit = 0;
                // `hit` counts only children with the sought name, in child order.
                foreach (Transform c in cur) if (c.name == seek) { if (hit++ == nth) { next = c; break; } }
                if (next == null) { Plugin.Log.LogWarning(locationName + ": no part " + e.Source); return null; }
                cur = next;
            }

            GameObject go = UnityEngine.Object.Instantiate(cur.gameObject, parent, false);
            go.name = cur.name;
            foreach (ZNetView nv in go.GetComponentsInChildren<ZNetView>(true))
                if (nv != null && nv.gameObject != go) UnityEngine.Object.DestroyImmediate(nv.gameObject);
            go.transform.localPosition = new Vector3(e.X, Height(e.X, e.Z) + e.Above, e.Z);
            go.transform.localRotation = e.Rot;
            // Unlike DraftObject, the scale is always set.
            go.transform.localScale = e.Scale;
            built++;
            return go;
        }

        private static string FindLocation(string[] candidates)
        {
            // With no ZoneSystem yet, no structure can be found.
            if (ZoneSystem.instance == null) return null;
            // The order of the candidates decides the result: the first candidate present in the
            // game's location list wins.
            foreach (string name in candidates)
            {
                foreach (ZoneSystem.ZoneLocation l in ZoneSystem.instance.m_locations)
                {
                    if (l != null && l.m_prefabName == name)
                        return name;
                }
            }
            return null;
        }
    }
}
