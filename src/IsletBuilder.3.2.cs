using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;

namespace IslandsOfValheim
{
    internal static partial class IsletBuilder
    {
        // ---- prefab-relative bounds of an object and what it parents: walking the tree with each
        // ---- object's own transform matrix is far sturdier than tracking recursive bound sizes ----
        private static Bounds SolidBounds(GameObject go)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (var c in go.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger || !ActiveBelow(c.transform, go.transform)) continue;
                Bounds box;
                var box3 = c as BoxCollider;
                var caps = c as CapsuleCollider;
                var hull = c as MeshCollider;
                if (box3 != null)
                    box = new Bounds(box3.center, box3.size);
                else if (hull != null && hull.sharedMesh != null)
                    box = hull.sharedMesh.bounds;
                // a sphere or the capsule on the troll and fallen valkyrie still defines where
                // the body stands: without it their bounds were a knee tall and buried
                // anything built around them, a crypt carved into a troll poured over it
                else if (caps != null)
                    box = new Bounds(caps.center, new Vector3(
                        caps.direction == 0 ? caps.height : caps.radius * 2f,
                        caps.direction == 1 ? caps.height : caps.radius * 2f,
                        caps.direction == 2 ? caps.height : caps.radius * 2f));
                else
                {
                    var sph = c as SphereCollider;
                    if (sph == null) continue;
                    box = new Bounds(sph.center, Vector3.one * (sph.radius * 2f));
                }
                // The eight corners of the box: bits 0, 1 and 2 of i pick the sign on x, y and z.
                // For i = 5 the signs are (+, -, +).
                for (int i = 0; i < 8; i++)
                {
                    Vector3 s = box.center + Vector3.Scale(box.extents, new Vector3(
                        (i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 local = root.transform.InverseTransformPoint(c.transform.TransformPoint(s));
                    if (!any) { b = new Bounds(local, Vector3.zero); any = true; }
                    else b.Encapsulate(local);
                }
            }
            // With no active, non-trigger collider of a supported shape, the bounds come from
            // LocalBounds instead.
            return any ? b : LocalBounds(go);
        }

        private static bool ActiveBelow(Transform t, Transform top)
        {
            // The walk stops at top, so top's own active flag is never checked. Only objects
            // strictly below it can hide a collider.
            for (; t != null && t != top; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // ---- features ----
        private static void PlaceRocks()
        {
            // a rock band of oversized stones around the beach crest
            float[] deg = { 159f, 209f, 249f, 304f, 354f, 29f, 84f, 124f };
            float[] scale = { 7f, 4.5f, 6f, 5f, 9f, 7.5f, 6f, 4f };
            for (int i = 0; i < deg.Length; i++)
            {
                float d = cliffDeg + deg[i];
                // The rocks sit 2 units inside the shore line and turn with their angle, with d *
                // 3 as the yaw.
                OnGround(tier.BigRocks, Polar(d, ShoreAt(d) - 2f), d * 3f, scale[i], 0.4f);
            }
            // tall spires halfway between the plateau and the shore
            float[] spire = { 120f, 185f, 215f, 265f, 20f };
            float[] sScale = { 4f, 5f, 4.5f, 3.5f, 3f };
            for (int i = 0; i < spire.Length; i++)
            {
                // The spires stand at the midpoint between the plateau edge and the shore at that
                // angle.
                float d = (PlateauAt(spire[i]) + ShoreAt(spire[i])) * 0.5f;
                OnGround(tier.BigRocks, Polar(spire[i], d), spire[i] * 2f, sScale[i], 0.5f);
            }
            // and smaller ones further down towards the ocean
            float[] small = { 40f, 75f, 170f, 250f, 310f, 345f };
            for (int i = 0; i < small.Length; i++)
            {
                // The index is copied so that each lambda keeps its own value.
                int k = i;
                Optional(FloorRise, () => OnGround(tier.SmallRocks,
                    Polar(small[k], ShoreAt(small[k]) - 4f - k % 3),
                    small[k], 1.2f + (k % 3) * 0.6f, 0.3f));
            }
            // a couple of ice chunks along the shore, where the tier has them
            if (tier.ShoreIce == null) return;
            float[] ice = { 95f, 200f, 280f, 330f };
            for (int i = 0; i < ice.Length; i++)
            {
                int k = i;
                Optional(0.7f, () => OnGround(tier.ShoreIce, Polar(cliffDeg + ice[k], ShoreAt(cliffDeg + ice[k]) - 0.5f),
                    ice[k] * 4f, 2f + (k % 2) * 1.2f, 0.35f));
            }
        }

        private static void PlaceDock(float deg)
        {
            // a landing at the ocean crest: two floor pieces along the radius, and pairs of
            // poles under them stacked from the ground up to the floor
            float shoreD = ShoreAt(deg);
            Vector2 rad = Polar(deg, 1f), tan = new Vector2(-rad.y, rad.x);
            float rot = 90f - deg;
            Vector2 tip = rad * (shoreD - 2f);
            // match the shore: the floor never sits lower than the ground near its tip
            float port = Mathf.Max(0.9f, GroundMin(tip.x, tip.y, 1f) + 0.1f);
            for (int s = 0; s < 2; s++)
            {
                // The two floor pieces are centred at shoreD - 1 and shoreD + 1 along the radius.
                Vector2 bar = rad * (shoreD - 1f + s * 2f);
                At(tier.JettyFloor, new Vector3(bar.x, port, bar.y), new Vector3(0, rot, 0), true);
            }
            // three rows of poles, one on either side of the floor
            float[] strides = { shoreD + 0.1f, shoreD + 1.9f, shoreD + 3.9f };
            for (int b = 0; b < strides.Length; b++)
                for (int side = -1; side <= 1; side += 2)
                {
                    Vector2 bar = rad * strides[b] + tan * (0.9f * side);
                    // Only the outermost row reaches above the floor. On that row the side at -1
                    // stands 0.25 higher and the side at +1 stands 0.25 lower.
                    float top = b == 2 ? port + FloorRise - side * 0.25f : port;
                    float ground = GroundMin(bar.x, bar.y, 0.2f);
                    float bottom = ground - 0.3f;
                    // Poles are stacked in 2-unit courses from 0.3 below the ground. For example,
                    // top 3.0 with ground 0.2 gives (3.0 + 0.1) / 2, rounded up to 2 courses, at
                    // 1.0 and 3.0. There is always at least one course.
                    int courses = Mathf.Max(1, Mathf.CeilToInt((top - bottom) / 2f));
                    for (int c = 0; c < courses; c++)
                    {
                        float plat = top - 2f * (courses - 1 - c);
                        // A course that would sit more than 0.25 below the ground is dropped, so
                        // the lowest poles never end up buried.
                        if (plat < ground - 0.25f) continue;
                        At(tier.JettyPole, new Vector3(bar.x, plat, bar.y), new Vector3(0, rot, 0), true);
                    }
                }
        }

        private static void PlaceWreck(float deg)
        {
            // the scuttled ship: the bow foremost, then a hull plank and a broken prow heaved after it
            OnGround(new[] { tier.Wreck[0] }, Polar(deg - 8f, ShoreAt(deg - 8f) - 3f), deg + 88f, 0f, 0.25f);
            OnGround(new[] { tier.Wreck[1] }, Polar(deg + 8f, ShoreAt(deg + 8f) - 1.5f), deg + 128f, 0f, 0.3f);
            OnGround(new[] { tier.Wreck[2] }, Polar(deg, ShoreAt(deg) - LargeScale), deg + 108f, 0f, 0.2f);
        }

        private static void PlaceHoard()
        {
            // a rare hidden stash between two big rocks, and the rune stone standing behind the court
            Optional(0.125f, () =>
            {
                float deg = cliffDeg + 95f;
                float d = (PlateauAt(deg) + ShoreAt(deg)) * 0.5f;
                Vector2 at = Polar(deg, d);
                OnGround(tier.BigRocks, Polar(deg - 9f, d + 0.5f), deg * 2f, SpiritsHeight, 0.45f);
                OnGround(tier.BigRocks, Polar(deg + 9f, d - 0.5f), deg * 3f, 3.5f, 0.45f);
                // The hoard stands on the lowest ground around its spot. The two rocks are set 9
                // degrees to either side of it.
                PlaceNetworked(tier.HoardName, new Vector3(at.x, GroundMin(at.x, at.y, FloorRise), at.y), 90f - deg);
                Prop(new[] { "treasure_pile" }, Polar(deg + 3f, d + 1.3f), 0f, 0.1f);
                Prop(new[] { "treasure_stack" }, Polar(deg - 3f, d - 1.2f), 40f, 0.05f);
            });
            Optional(0.3f, () => PlaceNetworked(new[] { tier.RuneStone }, Polar(cliffDeg + 250f, PlateauAt(cliffDeg + 250f) + 1.5f), cliffDeg, 0f));
        }

        private static void PlacePlants()
        {
            // bushes scattered across the heights
            float[] angles = { 60f, 110f, 170f, 235f, 280f, 345f };
            for (int i = 0; i < angles.Length; i++)
            {
                int k = i;
                Optional(0.7f, () => OnGround(tier.Bushes, Polar(angles[k], PlateauAt(angles[k]) + 1.5f + k % 2), angles[k] * 5f, 0f, 0.15f, false));
            }
            // a tree towards the northwest
            Optional(0.8f, () => OnGround(tier.Trees, Polar(320f, PlateauAt(320f) + 0.5f), 45f, 0f, 0.05f, false));
            // another on the southern shoulder
            Optional(FloorRise, () => OnGround(tier.Trees, Polar(CragAx, PlateauAt(CragAx) + 2f), 160f, 0f, 0.05f, false));
            // a little copse of the site's smaller trees
            Optional(0.7f, () => OnGround(tier.SmallTrees, Polar(140f, PlateauAt(140f) + 1f), 200f, 0f, 0.05f, false));
        }

        private static void PlacePickables()
        {
            // berry bushes and mushroom patches on the plateau
            Optional(0.8f, () => PlaceNetworked(tier.Berries, Polar(80f, PlateauAt(80f) + 1f), CragAx, 0f));
            Optional(0.8f, () => PlaceNetworked(tier.Berries, Polar(255f, PlateauAt(255f) + 2f), 200f, 0f));
            Optional(FloorRise, () => PlaceNetworked(tier.Berries, Polar(170f, PlateauAt(170f) + 1.5f), 90f, 0f));
            Optional(0.7f, () => PlaceNetworked(tier.Mushrooms, Polar(130f, PlateauAt(130f) + 0.5f), 0f, 0f));
            Optional(0.7f, () => PlaceNetworked(tier.Mushrooms, Polar(300f, PlateauAt(300f) + 1.5f), 0f, 0f));
            // scatter pickables along the shore too: flint and stones showing on the lower slopes
            float[] shore = { NoBuildRadius, 105f, 160f, 245f, 315f };
            for (int i = 0; i < shore.Length; i++)
            {
                int k = i;
                Optional(0.75f, () => PlaceNetworked(new[] { k % 2 == 0 ? "Pickable_Flint" : "Pickable_Stone" }, Polar(shore[k], ShoreAt(shore[k]) - 3f), shore[k], 0f));
            }
            // a stick lying about on the shore
            Optional(0.7f, () => PlaceNetworked(new[] { "Pickable_Branch" }, Polar(25f, ShoreAt(25f) - 4f), 80f, 0f));
            // and one more up on the plateau
            Optional(0.7f, () => PlaceNetworked(new[] { "Pickable_Branch" }, Polar(185f, PlateauAt(185f) + 2f), DuelRadius, 0f));
        }

        // ---- the three courtyard guards and the starter chest ----
        private static void CourtyardGuardsAndChest(float floor, Vector3 chest, float chestRotY)
        {
            float gy = floor + 0.2f;
            string[] camp = tier.Guards;
            // The tier needs at least three guard names here. The outside and ridge watchers use
            // indices 3 and 4.
            PlaceNetworked(IsletTier.SpawnerName(camp[0]), new Vector3(1.5f, gy, 0.5f), 0f);
            PlaceNetworked(IsletTier.SpawnerName(camp[1]), new Vector3(-1f, gy, -1.5f), 0f);
            PlaceNetworked(IsletTier.SpawnerName(camp[2]), new Vector3(0f, gy, 1.5f), 0f);
            PlaceNetworked(tier.ChestName, chest, chestRotY);  // the starter stock, on view as you land
        }

        // ---- the shore and ridge watchers of a full set ----
        private static void PlaceOutsideGuard()
        {
            // a watcher at the outer beach
            float deg = cliffDeg + 194f;
            PlaceNetworked(new[] { IsletTier.SpawnerName(tier.Guards[3]) }, Polar(deg, ShoreAt(deg) - 6f), 0f, 0.3f);
        }
        private static void RidgeGuard()
        {
            float deg = cliffDeg + CragRim;
            PlaceNetworked(new[] { IsletTier.SpawnerName(tier.Guards[4]) }, Polar(deg, PlateauAt(deg) - 1f), 0f, 0.3f);
        }

        // ---- optional features ----
        private static void Optional(float chance, Action build)
        {
            var go = new GameObject("IoV_Optional");
            go.transform.SetParent(parent, false);
            // RandomSpawn takes a percentage, so a chance of 0.7 becomes 70.
            go.AddComponent<RandomSpawn>().m_chanceToSpawn = chance * 100f;
            // The shared parent is swapped so that everything build() places lands under the
            // optional holder, then it is restored. Nested calls stack the same way, and each one
            // restores its own outer parent.
            var old = parent;
            parent = go.transform;
            build();
            parent = old;
        }

        private static void OneOf(params Action[] designs)
            // one of the designs, every one equally likely
        {
            // Equal weights of 1 give each design the same share, for example 1/3 each for three
            // designs.
            var weights = new float[designs.Length];
            for (int i = 0; i < weights.Length; i++) weights[i] = 1f;
            OneOf(weights, designs);
        }

        private static void OneOf(float[] weights, params Action[] designs)
            // one of the designs, picked by weight
        {
            // Each design goes under its own child of the roll, and the RandomObject keeps one of
            // those children. The weights must have at least as many entries as there are designs.
            var roll = new GameObject("IoV_OneOf");
            roll.transform.SetParent(parent, false);
            var pick = roll.AddComponent<RandomObject>();
            pick.m_objects = new List<RandomObject.ObjectEntry>();
            var outer = parent;
            for (int i = 0; i < designs.Length; i++)
            {
                var design = new GameObject("IoV_Design");
                design.transform.SetParent(roll.transform, false);
                pick.m_objects.Add(new RandomObject.ObjectEntry { m_object = design, m_weight = weights[i] });
                // Placements made while a design runs land under that design. The outer parent is
                // put back only after the last design.
                parent = design.transform;
                designs[i]();
            }
            parent = outer;
        }

        // ---- placement ----
        private static void PlaceNetworked(string[] candidates, Vector2 at, float rotY, float lift)
        {
            // The first candidate that resolves to a prefab is used. If none resolves, the first
            // name is kept and the lookup below counts it as missing.
            string name = candidates[0];
            foreach (var c in candidates)
                if (PlantOrSelf(c) != null) { name = c; break; }
            PlaceNetworked(name, new Vector3(at.x, Height(at.x, at.y) + lift, at.y), rotY);
        }

        // prefabs already moulded from this build wait behind their placeholder names
        private static GameObject PlantOrSelf(string name)
        {
            // The plant name is tried before the plain name, so a prefab already moulded in this
            // build wins over the stock one.
            var plant = PrefabManager.Instance.GetPrefab(IsletPrefabs.PlantName(name));
            return plant != null ? plant : PrefabManager.Instance.GetPrefab(name);
        }

        private static void PlaceNetworked(string name, Vector3 pos, float rotY)
        {
            var prefab = PlantOrSelf(name);
            // A missing prefab is counted and logged and nothing is placed, so building goes on.
            if (prefab == null) { missing++; Plugin.Debug("Prefab " + name + " missing"); return; }
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            // Instantiate appends "(Clone)" to the name, so the prefab's own name is restored.
            go.name = prefab.name;                               // clean ids in the world file
            go.transform.localPosition = pos;
            go.transform.localRotation = Quaternion.Euler(0, rotY, 0);
            built++;
            Plugin.Debug("  " + name + " at " + pos.ToString("F1"));
        }
        private static void LogProperties(Material m)
        {
            // Properties are only read when debug logging is on and the material has a shader.
            if (!Plugin.DebugLog.Value || m.shader == null) return;
            var props = new List<string>();
            for (int i = 0; i < m.shader.GetPropertyCount(); i++)
            {
                string name = m.shader.GetPropertyName(i);
                var t = m.shader.GetPropertyType(i);
                if (t == UnityEngine.Rendering.ShaderPropertyType.Float || t == UnityEngine.Rendering.ShaderPropertyType.Range)
                    props.Add(name + "=" + m.GetFloat(name));
                else
                    props.Add(name + "(" + t + ")");
            }
            Plugin.Debug("Terrain shader " + m.shader.name + " keywords [" + string.Join(" ", m.shaderKeywords) +
                "] properties: " + string.Join(", ", props.ToArray()));
        }

        // ---- the draft route: a place rebuilt from material its design was drawn with ----
        private static string Describe(Material m) =>
            m == null ? "none" : m.name + " (shader " + (m.shader != null ? m.shader.name : "?") + ")";

        // the embedded draft, one entry per line; the fields the builder uses, unknown ones ignored
        // the file carries the wire format's double quotes escaped with a backslash
        internal static List<DraftEntry> ReadDraft(string id)
        {
            var asm = typeof(IsletBuilder).Assembly;
            var stream = asm.GetManifestResourceStream("IoV.Drafts." + id + ".json");
            // No embedded resource under this id gives null, which BuildDraft reports as false.
            if (stream == null) return null;
            var entries = new List<DraftEntry>();
            using (var reader = new StreamReader(stream, Encoding.UTF8))
                for (string line; (line = reader.ReadLine()) != null; )
                {
                    // Only lines holding a kind key count as entries. Every other line of the file
                    // is skipped.
                    if (!line.Contains("\"kind\":")) continue;
                    var fields = new Dictionary<string, string>();
                    foreach (Match m in DraftField.Matches(line))
                        fields[m.Groups[1].Value] = m.Groups[3].Success
                            ? m.Groups[3].Value.Replace("\\\"", "\"").Replace("\\\\", "\\")
                            : m.Groups[2].Value;
                    entries.Add(new DraftEntry
                    {
                        Kind = Field(fields, "kind"),
                        Prefab = Field(fields, "prefab"),
                        Source = Field(fields, "source"),
                        X = Number(fields, "x", 0f), Z = Number(fields, "z", 0f),
                        Above = Number(fields, "aboveGround", 0f),
                        Rot = new Quaternion(Number(fields, "qx", 0f), Number(fields, "qy", 0f),
                                            Number(fields, "qz", 0f), Number(fields, "qw", 1f)),
                        Scale = new Vector3(Number(fields, "sx", 1f), Number(fields, "sy", 1f), Number(fields, "sz", 1f)),
                        Chance = Mathf.Clamp01(Number(fields, "chance", 1f)),
                        Group = Field(fields, "group"),
                        Radius = Number(fields, "radius", 0f),
                    });
                }
            return entries;
        }

        private static string Field(Dictionary<string, string> f, string key) => f.TryGetValue(key, out var v) ? v : "";
        /// <summary>
        /// The invariant culture keeps a decimal point parsing the same on every locale. A missing
        /// or unparseable value gives the fallback.
        /// </summary>
        private static float Number(Dictionary<string, string> f, string key, float fallback) =>
            f.TryGetValue(key, out var v) && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : fallback;

        // the whole design: its entries, then the hints, the outside watcher and the ward
        private static bool BuildDraft(LargeKind kind)
        {
            var draft = ReadDraft(kind.DraftId);
            if (draft == null) return false;
            // These flags are static and BuildEntry sets them. They are reset first so that one
            // draft's marks never carry over into the next.
            draftKeeper = false;
            draftLeft = 0;
            BuildEntries(draft, (e, sources) => BuildEntry(kind, e, sources));
            bool keeper = draftKeeper;
            int withheld = draftLeft;
            // Without a keeper mark, the keeper is placed at the centre of the site.
            if (!keeper)
            {
                Keeper(kind, Vector2.zero);
                Plugin.Log.LogWarning(locationName + ": its draft has no KEEPER mark; the keeper stands in the middle");
            }
            // the signposts and the bay board belong to every large set
            PlaceHints();
            if (!kind.Peaceful) PlaceOutsideGuard();                  // the AGGRESSIVE watcher outside the court
            if (tier.DvergrOutpost) PlaceDvergrWard();                // the attuned machinery ward at the back
            Plugin.Debug(locationName + ": draft " + kind.DraftId + ", " + draft.Count + " lines, " + withheld + " left out");
            return true;
        }

        // the modest sites have no full-site layout: what their drafts bring is built on
        // the layout they already have
        private static void BuildSmallDraft(string id, List<DraftEntry> draft)
        {
            smallWard = false;
            draftLeft = 0;
            BuildEntries(draft, SmallEntry);
            // The ward is added only when no WARD mark has already placed one, so at most one is
            // built.
            if (tier.DvergrOutpost && !smallWard) PlaceDvergrWard();
            Plugin.Debug(locationName + ": small design " + id + ", " + draft.Count + " lines, " + draftLeft + " left out");
        }

        private static void SmallEntry(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            if (e.Kind == "marker")
            {
                float y = Height(e.X, e.Z);
                if (e.Prefab == "CHEST") PlaceNetworked(tier.ChestName, new Vector3(e.X, y, e.Z), e.Yaw);
                else if (e.Prefab == "GUARDS")
                    for (int i = 0; i < 3; i++)
                    {
                        // The guard offsets are turned by the marker's rotation, and each guard is
                        // set 0.2 above its own ground height.
                        var rel = e.Rot * new Vector3(guardSpots[i].x, 0f, guardSpots[i].y);
                        float guardX = e.X + rel.x, guardZ = e.Z + rel.z;
                        PlaceNetworked(IsletTier.SpawnerName(tier.Guards[i]),
                            new Vector3(guardX, Height(guardX, guardZ) + 0.2f, guardZ), 0f);
                    }
                else if (e.Prefab == "WARD")
                {
                    if (tier.DvergrOutpost)
                    {
                        PlaceNetworked("IoV_DvergrWard", new Vector3(e.X, y, e.Z), 0f);
                        smallWard = true;
                    }
                }
                // every other mark is unknown to a small site
                else { draftLeft++; Plugin.Log.LogWarning(locationName + ": unknown mark " + e.Prefab); }
                // Markers never reach BuildEntry.
                return;
            }
            // paint is left out on the small sites; everything else is built as drawn
            if (e.Kind == "paint") return;
            BuildEntry(null, e, sources);
        }

        // one draft's entries in order, with its alternative-designs groups rolled (the
        // small sites' groups, the large sites' designs kept whole); shared by every draft
        // site, large and small alike
        private static void BuildEntries(List<DraftEntry> draft, Action<DraftEntry, Dictionary<string, GameObject>> one)
        {
            // One sources map is shared by all entries of this draft, including those built inside
            // Optional and OneOf wrappers.
            var sources = new Dictionary<string, GameObject>();
            var groups = new Dictionary<string, List<DraftEntry>>();
            foreach (var e in draft)
                if (e.Group.Length > 0)
                {
                    if (!groups.TryGetValue(e.Group, out var g)) groups[e.Group] = g = new List<DraftEntry>();
                    g.Add(e);
                }
            foreach (var e in draft)
            {
                if (e.Group.Length > 0)
                {
                    // A group is built once, at the place of its first member, and that build
                    // rolls every member. Later members are skipped here so that no member is
                    // built twice or outside its roll.
                    if (groups[e.Group][0] != e) continue;     // whole groups from their first member
                    string group = e.Group;
                    Action roll = () =>
                    {
                        var members = groups[group];
                        var builds = new Action[members.Count];
                        for (int i = 0; i < members.Count; i++) { var child = members[i]; builds[i] = () => one(child, sources); }
                        OneOf(builds);
                    };
                    // The group's chance comes from its first member. A group below 1 is wrapped
                    // as a whole, then one member is picked inside it.
                    if (e.Chance < 1f) Optional(e.Chance, roll); else roll();
                }
                else if (e.Chance < 1f && e.Kind != "marker")
                {
                    float chance = e.Chance;
                    Action come = () => one(e, sources);
                    Optional(chance, come);
                }
                else one(e, sources);
            }
            // Objects gathered in the shared sources map live until every entry has run, so later
            // entries can use what earlier ones left. They are destroyed only at the end.
            foreach (var go in sources.Values)
                if (go != null) UnityEngine.Object.DestroyImmediate(go);
        }
    }
}
