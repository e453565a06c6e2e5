/*
 * Builds the final arena and the small islets as game locations and registers them through
 * Jotunn's ZoneManager. The arena's ground is a function: CragHeight gives an oval crag that falls
 * off to the sea bed, and ArenaHeight cuts the hollows and gorges into it. ArenaShore marches
 * outward over that function, and BakedGround turns it into terrain. Both registration paths first
 * set the shared static state (tier, locationName, variant fields, root, parent and the built and
 * missing counters), then place parts under parent, then attach a LocationConfig and hand the
 * container to AddCustomLocation.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Builds the islets and the final arena as locations, out of parts the game already has.
    /// </summary>
    internal static partial class IsletBuilder
    {
        /// <summary>Perlin noise between -1 and 1.</summary>
        private static float CragNoise(float x, float z, float scale, float shift)
        {
            // PerlinNoise is centred on 0.5, so subtracting 0.5 and doubling spreads it around
            // zero. Each shift offsets x and z by different amounts (shift and 0.7 times shift),
            // so callers that pass different shifts get unrelated patterns from the same
            // coordinates.
            return (Mathf.PerlinNoise(x * scale + shift, z * scale + shift * 0.7f) - 0.5f) * 2f;
        }

        private static float CragHeight(float x, float z)
        {
            // a and b are the point's coordinates in units of the oval's half axes: CragAx across
            // x, and 54 along z from a centre moved to z = -2, so b reaches 1 at z = 52.
            float a = x / CragAx, b = (z - -2f) / 54f;
            float t = Mathf.Atan2(b, a);
            // radial is the oval distance (1 on the rim), bent by two sine terms on the bearing t.
            // This gives the outline lobes instead of a clean ellipse, up to about 10 percent in
            // or out.
            float radial = Mathf.Sqrt(a * a + b * b) * (1f + 0.06f * Mathf.Sin(t * 3f + 1.3f) + 0.04f * Mathf.Sin(t * 7f + 0.4f));
            // behind the court the yard takes over, just above its floor
            float crag = CragRim + 2.5f * CragNoise(x, z, 0.09f, 31f);
            // The blend weight is 0 up to z = 27 and 1 from z = 35, with 0.5 at z = 31. Beyond the
            // court, the crag's top sinks to half a metre above hollow 3's floor, with ±0.6 of its
            // own noise.
            crag = Mathf.Lerp(crag, ArenaHollows[3].w + 0.5f + 0.6f * CragNoise(x, z, 0.25f, 77f),
                Mathf.Clamp01((z - 27f) / 8f));
            // Within 0.82 of the rim, the ground is just the noisy crag top.
            if (radial <= 0.82f)
            {
                return crag;
            }

            if (radial <= 1f)
            {
                // k runs 0..1 across the rim band and s is its smoothstep. For example, k = 0.25
                // gives s = 0.156 and k = 0.5 gives s = 0.5, so the slope starts and ends level.
                float k = (radial - 0.82f) / 0.18f, s = k * k * (3f - 2f * k);
                // The noise is scaled by sin(πk), which is zero at both ends of the band, so it
                // adds bumps to the slope without moving the heights where the band meets the top
                // or the shelf.
                return Mathf.Lerp(crag, -1.5f, s) + 1.5f * CragNoise(x, z, 0.3f, 13f) * Mathf.Sin(Mathf.PI * k);
            }

            // reach is the distance past the rim converted back to metres along x. The first 6 m
            // shelve at 0.8 per metre, so reach 3 gives -3.9. Further out, the sea bed drops 4 per
            // metre and is held at Bottom.
            float reach = (radial - 1f) * CragAx;
            return reach <= 6f ? -1.5f - reach * 0.8f : Mathf.Max(Bottom, -6f - (reach - 6f) * 4f);
        }

        /// <summary>
        /// The arena's ground: the crag terrain with its hollows cut out of it,
        /// their calm floors and the sea-ward walls up to each one's reach.
        /// </summary>
        internal static float ArenaHeight(float x, float z)
        {
            // Every cut below can only lower this height, because each one is combined with
            // Mathf.Min.
            float height = CragHeight(x, z);
            for (int i = 0; i < ArenaHollows.Length; i++)
            {
                Vector4 h = ArenaHollows[i];
                // Each hollow is packed in a Vector4: x and y are its centre on the ground's x and
                // z, z is its radius, and w is its floor height.
                float d = Mathf.Sqrt((x - h.x) * (x - h.x) + (z - h.y) * (z - h.y));
                // Each hollow's outline wobbles by up to 8 percent of its radius. The shift 5 +
                // 17i gives every hollow its own wobble.
                float reach = h.z * (1f + 0.08f * CragNoise(x, z, 0.3f, 5f + i * 17f));
                // The floor is flat out to reach, and past that it is a wall rising 3.5 per metre.
                // For example, a floor at 5 with reach 8, at distance 10, gives 5 + 2 × 3.5 = 12,
                // and the crag wins wherever it is lower.
                height = Mathf.Min(height, h.w + Mathf.Max(0f, d - reach) * 3.5f);
            }

            // the gorges' floors
            for (int i = 0; i < Gorges.Length; i++)
            {
                // A gorge is a polyline whose points hold ground x and z in x and y, and the floor
                // height at that point in z.
                Vector3[] c = Gorges[i];
                float best = float.MaxValue, tAt = 0f;
                for (int j = 0; j + 1 < c.Length; j++)
                {
                    float t;
                    float d = SegmentDistance(x, z, c[j], c[j + 1], out t);
                    if (d < best)
                    {
                        best = d;
                        // The floor height is taken from the closest segment, interpolated at the
                        // point's projection onto it, so a gorge can slope from one point to the
                        // next.
                        tAt = Mathf.Lerp(c[j].z, c[j + 1].z, t);
                    }
                }

                // The floor is flat across half the gorge's width, with walls rising 4 per metre
                // beyond. For example, width 6 at 5 m from the line gives the floor plus 8.
                height = Mathf.Min(height, tAt + Mathf.Max(0f, best - GorgeWidths[i] * 0.5f) * 4f);
            }

            // roughen wherever a hollow or a gorge cuts below the crag
            if (height < CragHeight(x, z))
            {
                // Only carved ground gets this fine ±0.2 noise. The untouched crag keeps the
                // height CragHeight gives it.
                height = height + 0.2f * CragNoise(x, z, 0.8f, 3f);
            }

            return height;
        }

        private static float SegmentDistance(float x, float z, Vector3 a, Vector3 b, out float t)
        {
            // The segment's x and z are read from the Vector3's x and y, the same packing the
            // gorges use.
            float ex = b.x - a.x, ez = b.y - a.y;
            float sq = ex * ex + ez * ez;
            // t is the point's projection onto the segment, clamped to its ends. A zero-length
            // segment yields t = 0 and the distance to a. For example, from (0,0) to (10,0), the
            // point (4,3) gives t = 0.4 and distance 3.
            t = sq > 0f ? Mathf.Clamp01(((x - a.x) * ex + (z - a.y) * ez) / sq) : 0f;
            float dx = a.x + ex * t - x, dz = a.y + ez * t - z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// How far along a compass bearing the arena's ground is still above the
        /// sea: where the crag's own shore line stands along that bearing.
        /// </summary>
        private static float ArenaShore(float degrees)
        {
            Vector2 dir = Polar(degrees, 1f);
            // Steps out in 0.25 m increments from 4 m, so the first 4 m around the centre are
            // never tested. The result is the first sampled distance whose ground is below zero.
            for (float d = 4f; d < ArenaReach; d += 0.25f)
            {
                if (ArenaHeight(dir.x * d, dir.y * d) < 0f)
                {
                    return d;
                }
            }

            // No sample below the sea before ArenaReach, so the whole reach counts as land on that
            // bearing.
            return ArenaReach;
        }

        /// <summary>Builds the final arena as the game's to place.</summary>
        private static void FinalArena()
        {
            FinalArenaOf("IoV_Story_Arena", false);
        }

        /// <summary>The final arena, its name and whether it is a bare test copy without its gates and summit.</summary>
        private static void FinalArenaOf(string name, bool bare)
        {
            // The arena takes its tier settings from IsletTier.All[6] and the variant-0 shape
            // fields that SetVariant fills in, including cliffDeg and seed.
            tier = IsletTier.All[6];
            locationName = name;
            SetVariant(0);
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            // The counters are shared with every placing helper and are only reported after the
            // build.
            built = 0;
            missing = 0;
            // These fields stay set only while ArenaParts runs. The finally block clears them even
            // when the build throws, so a later islet build does not inherit the arena's ground.
            heightOverride = ArenaHeight;
            shoreOverride = ArenaShore;
            try
            {
                ArenaParts();
            }
            catch (Exception e)
            {
                // The failure is logged and not rethrown, so the location is still registered with
                // whatever parts were placed before the exception.
                Plugin.Log.LogError($"The final arena failed: {e}");
            }
            finally
            {
                heightOverride = null;
                shoreOverride = null;
            }

            Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found");

            LocationConfig config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.BiomeArea = Heightmap.BiomeArea.Median;
            // a bare test copy is never placed by the game on its own
            config.Quantity = bare ? 0 : 3;
            config.Priotized = !bare;
            config.Unique = !bare;
            config.SnapToWater = true;
            config.RandomRotation = true;
            config.ClearArea = false;
            config.ExteriorRadius = ArenaReach;
            config.MinAltitude = -1000f;
            // Only spots where the ground is at least 8 m under the sea qualify, since MinAltitude
            // leaves the lower bound open.
            config.MaxAltitude = -8f;
            config.MinTerrainDelta = 0f;
            config.MaxTerrainDelta = 1000f;
            // the islets' distance band, pushed further out
            config.MinDistance = tier.MinDistance + 600f;
            config.MaxDistance = tier.MaxDistance;
            config.Group = locationName;
            config.MinDistanceFromSimilar = 600f;

            Location footprint = root.AddComponent<Location>();
            footprint.m_applyRandomDamage = false;
            // The component's exterior radius matches the config's, so both use the arena's full
            // reach.
            footprint.m_exteriorRadius = ArenaReach;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            if (bare)
            {
                Plugin.Log.LogInfo($"Registered test location {locationName} (the arena without its summit, for its draft)");
            }
            else
            {
                Plugin.Log.LogInfo($"Registered location {locationName} ({config.Quantity} possible spots, one is kept)");
            }
        }

        private static void ArenaParts()
        {
            // the crag and its floors
            GameObject ground = new GameObject("IoV_BakedGround");
            ground.transform.SetParent(root.transform, false);
            // 54 matches the crag's half axis along z in CragHeight. The baked ground samples
            // ArenaHeight, so it follows the hollows and gorges as well as the crag.
            BakedGround.Bake(ground, ArenaReach, 54f, tier.Biome, ArenaHeight);

            // each floor's pavement, a few pieces on what each is
            for (int i = 1; i < ArenaHollows.Length; i++)
            {
                Vector4 h = ArenaHollows[i];
                // One disc of 0.55 radius in the middle, then six discs at 60-degree steps on a
                // ring of 0.62 radius, each 0.45 radius wide. For a radius of 10, the ring discs
                // reach out to about 10.7 from the centre.
                Paved(h.x, h.y, h.z * 0.55f);
                for (int k = 0; k < 6; k++)
                {
                    Vector2 at = new Vector2(h.x, h.y) + Polar(k * 60f + 15f, h.z * 0.62f);
                    Paved(at.x, at.y, h.z * 0.45f);
                }
            }

            // each gorge's own path
            for (int g = 0; g < Gorges.Length; g++)
            {
                for (int i = 0; i + 1 < Gorges[g].Length; i++)
                {
                    Vector3 a = Gorges[g][i], b = Gorges[g][i + 1];
                    float len = Vector2.Distance(new Vector2(a.x, a.y), new Vector2(b.x, b.y));
                    // Discs are laid every 2.5 metres along each segment from its start, so
                    // 2.5 has to be above zero or this loop never ends.
                    for (float d = 0f; d <= len; d += 2.5f)
                    {
                        // A zero-length segment still gets one disc at its start instead of
                        // dividing by zero. For example, a 10 m segment gets discs at 0, 2.5, 5,
                        // 7.5 and 10.
                        float t = len > 0f ? d / len : 0f;
                        Paved(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), GorgeWidths[g] * 0.75f);
                    }
                }
            }

            // parts of vanilla's own locations, cloned once per location and
            // destroyed again when the rooms are done
            Dictionary<string, GameObject> sources = new Dictionary<string, GameObject>();
            // Everything ArenaRooms cloned into sources is destroyed in the finally block, even if
            // a room throws.
            try
            {
                ArenaRooms(sources);
            }
            finally
            {
                foreach (GameObject go in sources.Values)
                {
                    if (go != null)
                    {
                        UnityEngine.Object.DestroyImmediate(go);
                    }
                }
            }

            // trees across the ground
            Vector2[] trees = {
                new Vector2(-18f, 0f),
                new Vector2(20f, 8f), new Vector2(-20f, 10f), new Vector2(20f, 20f), new Vector2(-16f, 32f),
            };
            for (int i = 0; i < trees.Length; i++)
            {
                // Trees are skipped wherever the ground is below 12 m, for example inside the
                // hollows and gorges.
                if (ArenaHeight(trees[i].x, trees[i].y) < 12f)
                {
                    continue;
                }

                // n is a fresh copy for each pass, so the lambda uses this pass's index and not
                // the loop variable's later value.
                int n = i;
                Optional(0.85f, () =>
                {
                    // Even indices take the tier's full trees and odd ones its small trees. The
                    // yaw is the index times 71 degrees.
                    OnGround(n % 2 == 0 ? tier.Trees : tier.SmallTrees, trees[n], n * 71f, 0f, 0.05f, false);
                });
            }

            // This reads the arenaBare field, not a parameter, so whatever sets that field decides
            // whether gates, toy, summit and stand are built.
            if (arenaBare)
            {
                // a bare test copy: no gates and no stand
                return;
            }

            // Each gate sits halfway along the second segment of its gorge, and its key string is
            // what the gate's component is given.
            GorgeGate(Gorges[1][1], Gorges[1][2], 0.5f, "iovstory_grimr_down");
            GorgeGate(Gorges[2][1], Gorges[2][2], 0.5f, "iovstory_ormr_down");
            PlaceNetworked("IoV_Story_ArenaStand", Vector3.zero, 0f);
        }

        private static void ArenaRooms(Dictionary<string, GameObject> sources)
        {
            // A dock on the 266-degree bearing, a hidden story stone and a pair of fires south of
            // the plateau come before the vanilla parts.
            PlaceDock(266f);
            PlaceNetworked(new[] { "IoV_StoryStone_Hidden" }, new Vector2(3.2f, -43f), 0f, 0f);
            Brazier(new Vector2(-3f, -40.5f));
            Brazier(new Vector2(3f, -40.5f));

            Vector4 grimr = ArenaHollows[1];
            Vector2 g = new Vector2(grimr.x, grimr.y);

            // the gate down from the plateau, with a fire on each side
            StaticPart(sources, "MorkBorg", "exterior/Morkhalla_jotun_gate", new Vector2(0f, -7.6f), 0f, DoorScale, false, -0.4f);
            Brazier(new Vector2(-2.8f, -12f));
            Brazier(new Vector2(2.8f, -12f));
            foreach (float a in new[] { 55f, 125f, 240f, 300f })
            {
                string[] rock = { "Rock_7_deepnorth", "Rock_4_deepnorth" };
                // Two names are given for each rock. Rocks on bearings under 180 stand 11.4 m from
                // the hollow's centre and the rest stand 10.5 m, each turned by twice its bearing
                // plus 30.
                OnGround(rock, g + Polar(a, a < 180f ? 11.4f : 10.5f), a * 2f + 30f, 5f, 0.1f);
            }

            // frost trolls' remains in the crag
            StaticPart(sources, "DN_gammeltrollFrac01", "TrollFrost_Frac_legs", new Vector2(19f, -28f), 0f, 1f, true, 4.8f);
            StaticPart(sources, "DN_gammeltrollFrac02", "TrollFrost_Frac_arm", new Vector2(-19f, -16f), 90f, 1f, true, 4.6f);
            if (!arenaBare)
            {
                GrimrsToy(new Vector2(0.8f, -10.8f), 160f, Height(0.8f, -10.8f), new Vector3(g.x, Height(g.x, g.y + 1f), g.y + 1f));
            }

            // the second court: the altar's centre, its offering altar and fires
            Vector4 ormr = ArenaHollows[2];
            Vector2 o = new Vector2(ormr.x, ormr.y);
            // The centre is shrunk to 0.88 and set by its top 0.45 m above the court's ground, so
            // most of it sits below.
            StaticPart(sources, "FaderLocation", "center", o, 0f, 0.88f, true, 0.45f);
            StaticPart(sources, "GDKing", "offeraltar_gdking", o + new Vector2(0f, 5.6f), 180f, 1.2f, false, 0.3f);
            foreach (float a in new[] { 45f, 135f, 225f, 315f })
            {
                Brazier(o + Polar(a, 7.8f));
            }

            // quietProps is on only while the three skeletons are placed and is switched off right
            // after.
            quietProps = true;
            foreach (float a in new[] { 90f, 200f, 270f })
            {
                // The skeleton at 200 degrees uses the second pose and the other two use the
                // first. The yaw 270 - a turns each one by its own bearing.
                Prop(new[] { a == 200f ? "FrozenSkeleton_Pose2" : "FrozenSkeleton_Pose1" }, o + Polar(a, 7.6f), 270f - a, 0.05f);
            }

            quietProps = false;
            if (!arenaBare)
            {
                SummitDraft();
            }
        }

        /// <summary>
        /// The summit's own draft: its entries are placed on the crag's ground,
        /// and every stone pillar without a giant sword beside it gets a fire on top.
        /// </summary>
        private static void SummitDraft()
        {
            List<DraftEntry> entries = ReadDraft(SummitDraftId);
            if (entries == null)
            {
                Plugin.Log.LogWarning($"{locationName}: no draft {SummitDraftId}; the summit is bare");
                return;
            }

            // Both are reset here because SummitEntry adds to them while BuildEntries walks the
            // draft.
            draftLeft = 0;
            summitPillars.Clear();
            BuildEntries(entries, SummitEntry);
            foreach (GameObject pillar in summitPillars)
            {
                Bounds bounds = LocalBounds(pillar);
                bool hasSword = false;
                foreach (DraftEntry e in entries)
                {
                    // A pillar counts as having a sword when any giant_sword entry in the whole
                    // draft lies within 3 m of the pillar's bounds centre on x and z. Height is
                    // not compared.
                    if (e.Prefab.StartsWith("giant_sword") && Vector2.Distance(new Vector2(e.X, e.Z), new Vector2(bounds.center.x, bounds.center.z)) < 3f)
                    {
                        hasSword = true;
                    }
                }

                if (hasSword)
                {
                    continue;
                }

                GameObject fire = Copy(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, Vector3.zero, 0f, true);
                if (fire == null)
                {
                    // If neither brazier prefab can be copied, the remaining pillars get no fire
                    // either.
                    break;
                }

                // The brazier's foot is set 0.05 m below the pillar's top, centred on it.
                Move(fire, LocalBounds(fire), new Vector3(bounds.center.x, bounds.max.y - 0.05f, bounds.center.z), false);
                Plugin.Log.LogInfo($"{locationName}: fire on the pillar at {bounds.center.x.ToString("F1")}, {bounds.center.z.ToString("F1")}, {(bounds.max.y - Height(bounds.center.x, bounds.center.z)).ToString("F1")} m up");
                built++;
            }

            // Cleared again so the list holds no objects from this build afterward.
            summitPillars.Clear();
            Plugin.Debug($"{locationName}: summit draft, {entries.Count} lines, {draftLeft} left out");
        }

        private static void SummitEntry(DraftEntry e, Dictionary<string, GameObject> sources)
        {
            Vector2 at = new Vector2(e.X, e.Z);
            switch (e.Kind)
            {
                case "marker":
                    if (e.Prefab == "KEEPER")
                    {
                        // The KEEPER mark places nothing. It moves ArenaSpots[2] to the mark's
                        // spot.
                        ArenaSpots[2] = at;
                        return;
                    }

                    // Any other mark is counted in draftLeft and skipped.
                    draftLeft++;
                    Plugin.Log.LogWarning($"{locationName}: the summit's draft has a mark {e.Prefab}, left out");
                    return;
                case "paint":
                    Paint(e);
                    return;
                case "vanilla":
                    {
                        GameObject go = Vanilla(new[] { e.Prefab }, at, e.Yaw, e.Above);
                        if (go != null)
                        {
                            LightFires(go);
                            Strip(go);
                        }

                        return;
                    }
                case "locpart":
                    {
                        GameObject go = DraftPartObject(e, sources);
                        if (go == null)
                        {
                            draftLeft++;
                            return;
                        }

                        LightFires(go);
                        Strip(go);
                        if (e.Prefab == "StonePillar")
                        {
                            summitPillars.Add(go);
                        }

                        return;
                    }
                // Creatures and levels are not built on the summit and only count as left out.
                case "creature":
                case "level":
                    draftLeft++;
                    return;
            }

            // Any kind not matched above falls through to here, and its Prefab is instantiated
            // directly.
            GameObject prefab = PlantOrSelf(e.Prefab);
            if (prefab == null)
            {
                missing++;
                Plugin.Log.LogWarning($"{locationName}: the summit's draft has {e.Prefab}, which doesn't exist");
                return;
            }

            GameObject copy = UnityEngine.Object.Instantiate(prefab, parent, false);
            copy.name = prefab.name;
            LightFires(copy);
            Strip(copy);
            // Entries sit at the ground height of their spot plus their Above offset, so the
            // draft's own heights are not used.
            copy.transform.localPosition = new Vector3(e.X, Height(e.X, e.Z) + e.Above, e.Z);
            copy.transform.localRotation = e.Rot;
            // The scale is only written when it differs from one, so a prefab keeps its own scale
            // otherwise.
            if (e.Scale != Vector3.one)
            {
                copy.transform.localScale = e.Scale;
            }

            built++;
        }

        /// <summary>
        /// Copies one part out of a vanilla location, set on the ground at the
        /// given spot by its foot or, with byTop, by its top.
        /// </summary>
        private static GameObject StaticPart(Dictionary<string, GameObject> sources, string location, string path, Vector2 at, float yaw, float scale, bool byTop, float y)
        {
            GameObject source;
            // A location name is looked up at most once per sources dictionary. A failed lookup is
            // stored as null, so it is not retried and every later part from it counts as missing.
            if (!sources.TryGetValue(location, out source))
            {
                source = null;
                if (FindLocation(new[] { location }) != null)
                {
                    // vanillaCount++ makes each clone's name unique. The clone's custom location
                    // is removed right away, and only its prefab is kept, in sources, for later
                    // parts.
                    CustomLocation clone = ZoneManager.Instance.CreateClonedLocation(locationName + "_Part" + vanillaCount++, location);
                    if (clone != null && clone.Prefab != null)
                    {
                        source = clone.Prefab;
                        ZoneManager.Instance.DestroyCustomLocation(clone.Name);
                    }
                }

                sources[location] = source;
            }

            // path is a child path below the location's root, as Transform.Find takes it.
            Transform part = source != null ? source.transform.Find(path) : null;
            if (part == null)
            {
                missing++;
                Plugin.Log.LogWarning($"{locationName}: no {location}/{path}");
                return null;
            }

            GameObject copy = UnityEngine.Object.Instantiate(part.gameObject, parent, false);
            copy.name = part.name;
            Strip(copy);
            // The part keeps its rotation relative to the source's root, with the requested yaw
            // turned in on top.
            copy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f) * (Quaternion.Inverse(source.transform.rotation) * part.rotation);
            copy.transform.localPosition = Vector3.zero;
            // lossyScale carries the part's world scale from inside the source, then the scale
            // argument multiplies it.
            copy.transform.localScale = part.lossyScale * scale;
            Bounds bounds = LocalBounds(copy);
            // The copy is first built at the origin, and its bounds there decide the offset. Move
            // then sets its foot, or its top when byTop is set, at ground + y.
            Move(copy, bounds, new Vector3(at.x, Height(at.x, at.y) + y, at.y), byTop);
            Bounds placed = LocalBounds(copy);
            built++;
            Plugin.Log.LogInfo($"{locationName}: {location}/{path} placed at {at.ToString("F1")}, spans x {placed.min.x.ToString("F1")}..{placed.max.x.ToString("F1")} z {placed.min.z.ToString("F1")}..{placed.max.z.ToString("F1")} y {placed.min.y.ToString("F1")}..{placed.max.y.ToString("F1")} (ground {Height(at.x, at.y).ToString("F1")})");
            return copy;
        }

        /// <summary>Shows every fireplace under the object as burning.</summary>
        private static void LightFires(GameObject go)
        {
            // Passing true includes inactive children, so fireplaces switched off in the prefab
            // are found too.
            foreach (Fireplace fire in go.GetComponentsInChildren<Fireplace>(true))
            {
                foreach (GameObject off in new[] { fire.m_enabledObjectLow, fire.m_halfObject, fire.m_emptyObject })
                {
                    // An unlit object that is also one of the lit ones is left alone here, so the
                    // loop below is not undone.
                    if (off != null && off != fire.m_enabledObject && off != fire.m_enabledObjectHigh)
                    {
                        off.SetActive(false);
                    }
                }

                // Lit objects are switched on after the unlit ones are switched off, so the fire
                // is shown burning.
                foreach (GameObject on in new[] { fire.m_enabledObject, fire.m_enabledObjectHigh })
                {
                    if (on != null)
                    {
                        on.SetActive(true);
                    }
                }
            }
        }

        private static void Brazier(Vector2 at)
        {
            // The blue brazier is named first and the plain one second, 0.05 m into the ground.
            Prop(new[] { "MountainKit_brazier_blue", "MountainKit_brazier" }, at, 0f, 0.05f);
        }

        private static void Paved(float x, float z, float radius)
        {
            GameObject paint = new GameObject("IoV_Paint");
            paint.transform.SetParent(parent, false);
            paint.transform.localPosition = new Vector3(x, Height(x, z), z);
            // Only painting is used: no levelling or smoothing, and the height check is off. The
            // disc changes the ground's look, not its height.
            TerrainModifier modifier = paint.AddComponent<TerrainModifier>();
            modifier.m_level = false;
            modifier.m_smooth = false;
            modifier.m_paintCleared = true;
            modifier.m_paintHeightCheck = false;
            modifier.m_paintType = TerrainModifier.PaintType.Paved;
            modifier.m_paintRadius = radius;
        }

        private static void StonePillar(Vector2 at, int blocks)
        {
            // The stack starts 0.3 m below GroundMin at the spot, so the bottom block is sunk into
            // the ground.
            float y = GroundMin(at.x, at.y, 0.5f) - 0.3f;
            for (int i = 0; i < blocks; i++)
            {
                GameObject block = Copy(new[] { "stone_pillar" }, Vector3.zero, 0f, true);
                if (block == null)
                {
                    return;
                }

                Bounds bounds = LocalBounds(block);
                Move(block, bounds, new Vector3(at.x, y, at.y), false);
                // Each block overlaps the one below by 0.05 m. For example, blocks 2 m tall start
                // at y, y + 1.95 and y + 3.9.
                y += bounds.size.y - 0.05f;
            }
        }

        /// <summary>An ice wall across a gorge, opened by its key.</summary>
        private static void GorgeGate(Vector3 a, Vector3 b, float t, string key)
        {
            Vector2 at = new Vector2(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t));
            // along is the gorge's direction on x and z. across is along turned a quarter turn,
            // for spreading the ice pieces sideways.
            Vector2 along = new Vector2(b.x - a.x, b.y - a.y).normalized;
            Vector2 across = new Vector2(along.y, -along.x);
            // The yaw points the wall's local z along the gorge. For example, along (1, 0) gives
            // 90 degrees, so the 6 m wide box spans the gorge.
            float yaw = Mathf.Atan2(along.x, along.y) * Mathf.Rad2Deg;

            GameObject gate = new GameObject("IoV_IceGate");
            gate.transform.SetParent(parent, false);
            GameObject ice = new GameObject("Ice");
            ice.transform.SetParent(gate.transform, false);
            GameObject wall = new GameObject("IoV_IceWall");
            wall.transform.SetParent(ice.transform, false);
            wall.layer = LayerMask.NameToLayer("static_solid");
            float ground = Height(at.x, at.y);
            wall.transform.localPosition = new Vector3(at.x, ground + 1.6f, at.y);
            wall.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            BoxCollider box = wall.AddComponent<BoxCollider>();
            // The box's centre is 1.6 m above the ground and it is 3.4 m tall, so its bottom
            // reaches 0.1 m below the ground.
            box.size = new Vector3(6f, 3.4f, 1.6f);

            FinalArenaGate control = gate.AddComponent<FinalArenaGate>();
            control.key = key;
            // The gate component gets the key and the wall's position relative to the gate object.
            control.middle = wall.transform.localPosition;

            Transform saved = parent;
            // parent is swapped so the OnGround copies end up under the Ice child, next to the
            // wall. It is restored right after the loop.
            parent = ice.transform;
            for (int i = -1; i <= 1; i++)
            {
                // Three pieces sit 1.6 m apart across the gorge, the middle one 0.3 m further
                // along. They are turned 10, 60 and 110 degrees from the gorge's yaw.
                OnGround(tier.ShoreIce, at + across * (i * 1.6f) + along * (i == 0 ? 0.3f : 0f), yaw + 60f + i * 50f, 3f, 0.2f);
            }

            parent = saved;
        }

        private static void PlaceBeaconTower()
        {
            // A third of the time, a beacon tower stands 28 degrees from the cliff, 2.5 m
            // beyond the plateau's edge, each level on top of the one below.
            Optional(0.33f, () =>
            {
                float angle = cliffDeg - 28f;
                float radius = PlateauAt(angle) + 2.5f;
                Vector2 at = Polar(angle, radius);
                Vector3 rot = new Vector3(0f, 90f - angle, 0f);
                float y = GroundMin(at.x, at.y, 1f) - 0.3f;
                // Each level is set on the height Top returns for the one below, with y + 1 and
                // top + 2 passed alongside.
                float top = Top(At(tier.BeaconBase, new Vector3(at.x, y, at.y), rot, false), y + 1f);
                top = Top(At(tier.BeaconPillar, new Vector3(at.x, top, at.y), rot, false), top + 2f);
                At(IsletBeacons.PrefabName(tier), new Vector3(at.x, top, at.y), rot, false);

                Vector2 rubble = Polar(angle + 8f, radius + 2.2f);
                // Two rubble pieces lie just off the tower: one 8 degrees further and 2.2 m
                // further out, the other 9 degrees back and 1.6 m inside. They are sunk 0.15 and
                // 0.1 m.
                At(tier.BeaconRubble, new Vector3(rubble.x, Height(rubble.x, rubble.y) - 0.15f, rubble.y), new Vector3(10f, angle * 2f, 80f), false);
                Vector2 rubble2 = Polar(angle - 9f, radius - 1.6f);
                At(tier.BeaconRubble, new Vector3(rubble2.x, Height(rubble2.x, rubble2.y) - 0.1f, rubble2.y), new Vector3(0f, angle, 0f), false);
            });
        }

        private static float FloorTop
        {
            get { return PlateauHeight + 0.25f; }
        }

        private static void SetVariant(int variant)
        {
            // The seed moves by 53 per variant, so every variant of a tier draws different noise.
            seed = tier.Seed + variant * 53f;
            float size = 1f;
            stretchX = stretchZ = 1f;
            // These stay NaN unless variant 2 sets a cove or another variant number sets a hill.
            coveDeg = hillDeg = float.NaN;
            switch (variant)
            {
                case 0:
                    cliffDeg = 206f;
                    break;
                case 1:
                    size = 1.1f;
                    stretchX = 1.3f;
                    stretchZ = 0.82f;
                    cliffDeg = 20f;
                    break;
                case 2:
                    size = 1.05f;
                    cliffDeg = 300f;
                    coveDeg = cliffDeg + 140f;
                    break;
                // Variant 3 and any other number take this shape.
                default:
                    size = 0.95f;
                    stretchX = 0.85f;
                    stretchZ = 1.2f;
                    cliffDeg = 110f;
                    hillDeg = cliffDeg + 170f;
                    break;
            }

            // For example, variant 0 has plateau 9.5, shore 20 and maxRadius 20 × 1 + 26 = 46.
            plateauRadius = 9.5f * size;
            shoreRadius = 20f * size;
            // For example, variant 1 has shore 22 and a widest stretch of 1.3, giving 28.6 plus
            // 26.
            maxRadius = shoreRadius * Mathf.Max(stretchX, stretchZ) + 26f;
        }

        internal static void Register(IsletTier islet, int variant)
        {
            // Plain locations pass design 0.
            RegisterSmall(islet, variant, islet.LocationName(variant), 0);
        }

        /// <summary>One test location for every small design draft of every tier.</summary>
        internal static void RegisterSmallTests()
        {
            foreach (IsletTier islet in IsletTier.All)
            {
                // Designs are counted from 1 until ReadDraft returns null for the next id, so a
                // gap in the numbering ends a tier's tests.
                for (int design = 1; ReadDraft(SmallDraftId(islet, design)) != null; design++)
                {
                    // Test designs cycle through the templated variants 4 to 7. For example,
                    // design 5 uses variant 4 again.
                    RegisterSmall(islet, 4 + (design - 1) % 4, SmallTestName(islet, design), design);
                }
            }
        }

        internal static string SmallTestName(IsletTier islet, int design)
        {
            return $"IoVTest_Small_{islet.Name}_{design}";
        }

        private static string SmallDraftId(IsletTier islet, int design)
        {
            return $"Small_{islet.Name}_{design}";
        }

        /// <summary>The templated location that takes the place of a plain one, or null.</summary>
        internal static string TemplatedName(string prefabName)
        {
            // The hidden story location maps to the arena.
            if (prefabName == "IoV_Story_Hidden")
            {
                return "IoV_Story_Arena";
            }

            foreach (IsletTier islet in IsletTier.All)
            {
                for (int variant = 0; variant < 4; variant++)
                {
                    if (prefabName == islet.LocationName(variant))
                    {
                        // Plain variant names 0 to 3 map to the templated names of the same shape,
                        // 4 to 7.
                        return islet.LocationName(variant + 4);
                    }
                }
            }

            return null;
        }

        private static void RegisterSmall(IsletTier islet, int variant, string name, int onlyDesign)
        {
            tier = islet;
            locationName = name;
            // Variants 4 to 7 are templated builds of shapes 0 to 3.
            bool templated = variant >= 4;
            SetVariant(variant % 4);
            root = ZoneManager.Instance.CreateLocationContainer(locationName);
            parent = root.transform;
            built = 0;
            missing = 0;

            Material groundMaterial = BuildGround();
            PlaceRocks();
            if (templated)
            {
                // onlyDesign is passed through. It is 0 for the live templated locations and a
                // design number for test copies.
                PlaceTemplates(onlyDesign);
            }
            else
            {
                PlaceRuins();
                if (tier.DvergrOutpost)
                {
                    PlaceDvergrWard();
                }
            }

            if (tier.Raiders != null)
            {
                PlaceRaiders();
            }

            PlaceHints();
            PlaceBeaconTower();
            PlaceFishingGround();
            // Weights 0.35, 0.35 and 0.3 choose between two dock bearings or no dock, all measured
            // from cliffDeg.
            OneOf(new[] { 0.35f, 0.35f, 0.3f }, new Action[]
            {
                () => PlaceDock(cliffDeg + 229f),
                () => PlaceDock(cliffDeg + 140f),
                () => { },
            });
            OneOf(new[] { 0.35f, 0.3f, 0.35f }, new Action[]
            {
                () => PlaceWreck(cliffDeg + 194f),
                () => PlaceWreck(cliffDeg + 60f),
                () => { },
            });
            // The later Place calls run for every build, templated or not.
            PlaceHoard();
            PlacePlants();
            PlacePickables();
            PlaceOutsideGuard();

            if (templated)
            {
                int removed = 0;
                // On templated builds, every TerrainModifier is removed after all placement,
                // including the paving that helpers such as Paved add.
                foreach (TerrainModifier modifier in root.GetComponentsInChildren<TerrainModifier>(true))
                {
                    if (modifier != null)
                    {
                        UnityEngine.Object.DestroyImmediate(modifier);
                        removed++;
                    }
                }

                foreach (TerrainOp op in root.GetComponentsInChildren<TerrainOp>(true))
                {
                    if (op != null)
                    {
                        // TerrainOp components are removed with their whole object, unlike
                        // modifiers, where only the component is destroyed.
                        UnityEngine.Object.DestroyImmediate(op.gameObject);
                        removed++;
                    }
                }

                if (removed > 0)
                {
                    Plugin.Debug($"{locationName}: removed {removed} terrain modifiers");
                }
            }

            Plugin.Debug($"{locationName} built: {built} parts, {missing} prefabs not found. Ground material: {Describe(groundMaterial)}");

            LocationConfig config = new LocationConfig();
            config.Biome = Heightmap.Biome.Ocean;
            config.BiomeArea = Heightmap.BiomeArea.Median;
            int shape = variant % 4;
            // Plain and test builds get quantity 0. Templated builds share the tier's count across
            // the four shapes, and the first Count % 4 shapes get one more. For example, a count
            // of 10 gives shapes 0 and 1 three each and shapes 2 and 3 two each.
            config.Quantity = !templated || onlyDesign > 0 ? 0 : tier.Count.Value / 4 + (shape < tier.Count.Value % 4 ? 1 : 0);
            config.Priotized = true;
            config.SnapToWater = true;
            // Test copies keep their rotation, so they can be compared with their drafts.
            config.RandomRotation = onlyDesign <= 0;
            config.ClearArea = false;
            config.ExteriorRadius = 30f;
            config.MinAltitude = -1000f;
            config.MaxAltitude = -6f;
            config.MinTerrainDelta = 0f;
            config.MaxTerrainDelta = 1000f;
            config.MinDistance = tier.MinDistance;
            config.MaxDistance = tier.MaxDistance;
            config.Group = Group;
            config.MinDistanceFromSimilar = 300f;
            // Random damage follows the tier's Ruined setting.
            root.AddComponent<Location>().m_applyRandomDamage = tier.Ruined;
            ZoneManager.Instance.AddCustomLocation(new CustomLocation(root, false, config));
            Plugin.Log.LogInfo($"Registered location {locationName} (quantity {config.Quantity})");
        }
    }
}
