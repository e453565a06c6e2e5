/*
 * Builds and runs a story village on a sea islet. It registers an altar prefab cloned from an
 * existing prefab, places the village location in open ocean around a placed harbour location, and
 * spawns house pieces, doors and meadow pickables laid out relative to the altar. Tick runs on the
 * server and calls Place until the PlacedKey global key is set. Spawned pieces are marked in their
 * ZDO, and Harmony patches on Awake read those marks after every load to reapply protection, door
 * scale and bed turning; other patches block damage and removal of marked pieces. Two stage keys
 * pick the donation cost and the dialogue token, and Dev changes the same state from the console.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static class SpiritsIslet
    {
        internal const string AltarName = "IoV_SpiritAltar";
        /// <summary>
        /// ZDO flag on every door spawned by BuildDoors; VillageDoorPatch checks it on each load to
        /// restore the door's scale and SpiritDoor component.
        /// </summary>
        private const string DoorKey = "IoV_T4Door";
        /// <summary>
        /// Holds only the x component of the spawned door's local scale, so the restore in
        /// VillageDoorPatch assumes uniform scale.
        /// </summary>
        private const string DoorScaleKey = "IoV_T4DoorScale";
        /// <summary>
        /// Cleared on the altar's ZDO by the reset console command.
        /// </summary>
        internal const string DoorsKey = "IoV_T4Doors";

        internal const string Map = "IoV_StoryMapBrim";
        /// <summary>
        /// Read through Story.Key by Stage; Stage2Key wins even when this one is unset.
        /// </summary>
        internal const string Stage1Key = "iovt4stage1";
        internal const string Stage2Key = "iovt4stage2";
        /// <summary>
        /// Global key set once the village location exists or has been registered; once set, Tick
        /// stops trying to place it.
        /// </summary>
        private const string PlacedKey = "iovt4placed";

        /// <summary>
        /// Stage 0 donation cost as pairs of item prefab name and amount, with the amount kept as
        /// text.
        /// </summary>
        private static readonly string[][] Clearing = new string[][]
        {
            new string[] { "Wood", "50" }, new string[] { "Stone", "50" }, new string[] { "Resin", "20" },
        };

        /// <summary>
        /// Cost for stages 1 and 2.
        /// </summary>
        private static readonly string[][] Rebuilding = new string[][]
        {
            new string[] { "YggdrasilWood", "30" }, new string[] { "BlackMarble", "30" }, new string[] { "IronNails", "50" },
        };

        /// <summary>
        /// Seconds left before Tick next calls Place: the first try comes after 10 s, later tries
        /// every 5 s, or after 120 s when a search found no spot.
        /// </summary>
        private static float wait = 10.0f;
        /// <summary>
        /// Reflection handles to private ZoneSystem members; generatedZones is null-checked where
        /// it is used.
        /// </summary>
        private static readonly MethodInfo registerLocation = AccessTools.Method(typeof(ZoneSystem), "RegisterLocation");
        private static readonly MethodInfo spawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        private static readonly FieldInfo generatedZones = AccessTools.Field(typeof(ZoneSystem), "m_generatedZones");

        /// <summary>
        /// Tutorial-seen key on the player, so the first-visit page and map are handed out in full
        /// only once per player.
        /// </summary>
        private const string ToldKey = "iovt4told";

        /// <summary>
        /// ZDO flag on house pieces and doors; Home() tests it, and the damage and removal patches
        /// act only on objects that carry it.
        /// </summary>
        internal const string HomeKey = "IoV_T4Home";
        /// <summary>
        /// Stored on the altar's ZDO through HomeBuilt and read by IsHomeBuilt.
        /// </summary>
        private const string HomeBuiltKey = "IoV_T4HomeBuilt";

        internal const string MeadowKey = "IoV_T4Meadow";
        /// <summary>
        /// ZDO flag meaning a bed no longer needs its 180° turn; set on beds spawned here and after
        /// TurnBed, so no bed is turned twice.
        /// </summary>
        private const string BedTurnedKey = "IoV_T4BedTurned";

        /// <summary>
        /// Cached result of DarkGate; while it stays null, each call scans the prefab list again.
        /// </summary>
        private static GameObject darkGate;
        /// <summary>
        /// Counts calls that reach the finished branch of SaevarLine, so the two finished lines
        /// alternate, starting with the first.
        /// </summary>
        private static int doneTurn;

        /// <summary>
        /// Transforms of house pieces other than doors that exist in this session, filled by Spawn
        /// and by HomeWearPatch; destroyed entries are pruned lazily by InBrimHome and TurnBeds.
        /// </summary>
        private static readonly List<Transform> homePieces = new List<Transform>();

        /// <summary>
        /// Returns the first scene prefab with a Door component whose prefab name or piece name
        /// contains both "dark" and "gate" in any case, for example one named "darkwood_gate". It
        /// returns null while ZNetScene is not ready, and when nothing matches it logs the full
        /// door list again on every call.
        /// </summary>
        internal static GameObject DarkGate()
        {
            if (darkGate != null || ZNetScene.instance == null) return darkGate;
            List<string> doors = new List<string>();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Door>() == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                string pieceName = piece != null ? piece.m_name : "";
                // The collected names are used only for the debug line after the loop.
                doors.Add(prefab.name + " (" + pieceName + ")");
                string lowName = prefab.name.ToLowerInvariant();
                string lowPiece = pieceName.ToLowerInvariant();
                bool dark = lowName.Contains("dark") || lowPiece.Contains("dark");
                bool gate = lowName.Contains("gate") || lowPiece.Contains("gate");
                if (dark && gate && darkGate == null) darkGate = prefab;
            }
            Plugin.Debug("Brim village: the game's doors: " + string.Join(", ", doors.ToArray()) + "; the hall's gate: " + (darkGate != null ? darkGate.name : "none found"));
            return darkGate;
        }

        internal static int Stage
        {
            get
            {
                // Checked from the highest stage down, so the result is 2, 1 or 0.
                if (Story.Key(Stage2Key)) return 2;
                if (Story.Key(Stage1Key)) return 1;
                return 0;
            }
        }

        /// <summary>
        /// Clones the first of the three candidate prefabs that exists, strips it to a static,
        /// persistent object with a light and a SpiritAltar, and adds it as AltarName. If no
        /// candidate exists, nothing is registered and the altar prefab is absent.
        /// </summary>
        internal static void Register()
        {
            string source = null;
            foreach (string candidate in new string[] { "piece_offerbowl", "fire_pit_iron", "fire_pit" })
            {
                if (PrefabManager.Instance.GetPrefab(candidate) != null) { source = candidate; break; }
            }
            if (source == null)
            {
                Plugin.Log.LogWarning("Brim village: no altar to make; its donations are left out.");
                return;
            }

            GameObject altar = PrefabManager.Instance.CreateClonedPrefab(AltarName, source);
            Fireplace fire = altar.GetComponent<Fireplace>();
            if (fire != null)
            {
                // Hides the lit variants so the clone shows its unlit look; the empty-state object
                // stays active even when it is also one of the listed objects.
                foreach (GameObject o in new GameObject[] { fire.m_enabledObject, fire.m_enabledObjectLow, fire.m_enabledObjectHigh, fire.m_halfObject })
                    if (o != null && o != fire.m_emptyObject) o.SetActive(false);
                if (fire.m_playerBaseObject != null) UnityEngine.Object.DestroyImmediate(fire.m_playerBaseObject);
            }
            // Several passes, because Unity refuses to destroy a component while another on the
            // object still requires it; each pass removes the dependents, so the next can remove
            // what they needed. ZNetView is kept for networking.
            for (int pass = 0; pass < 4; pass++)
            {
                foreach (MonoBehaviour mb in altar.GetComponentsInChildren<MonoBehaviour>(true))
                    if (!(mb is ZNetView)) UnityEngine.Object.DestroyImmediate(mb);
            }
            // Removing every Rigidbody keeps the clone out of physics simulation.
            foreach (Rigidbody rb in altar.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(rb);
            // Persistent, so the altar's ZDO and its HomeBuilt and DoorsKey flags are saved with
            // the world.
            altar.GetComponent<ZNetView>().m_persistent = true;

            GameObject glow = new GameObject("IoV_AltarGlow");
            glow.transform.SetParent(altar.transform, false);
            // A point light 1.2 units above the altar's root, with a 6 unit range and no shadows.
            glow.transform.localPosition = new Vector3(0f, 1.2f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = RanNet.SoulColour;
            light.range = 6f;
            light.intensity = 1.2f;
            light.shadows = LightShadows.None;

            // SpiritAltar is added only after the stripping loop, which would otherwise destroy
            // it.
            altar.AddComponent<SpiritAltar>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(altar, false));
            Plugin.Debug("Brim village: the altar made from " + source);
        }

        internal static string[][] Cost(int stage)
        {
            // Stage 0 gets Clearing, and any other stage gets Rebuilding; callers receive the
            // shared arrays themselves.
            return stage != 0 ? Rebuilding : Clearing;
        }

        internal static string ItemName(string prefab)
        {
            // Null when ObjectDB is not ready or the prefab is unknown; otherwise it returns the
            // item's shared display name token, which needs an ItemDrop on the prefab.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null) return null;
            return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        internal static void BuildHome(Transform altar)
        {
            // House pieces get the HomeKey mark, so they are protected and tracked in homePieces.
            int count = Spawn(altar, IsletBuilder.HomePieces, HomeKey, false);
            Plugin.Debug("Brim village: the player's house furnished, " + count + " pieces");
        }

        internal static void BuildDoors(Transform altar)
        {
            // Doors get HomeKey as well, plus the door flags, but they are left out of homePieces.
            int count = Spawn(altar, IsletBuilder.DoorPieces, HomeKey, true);
            Plugin.Debug("Brim village: " + count + " doors put in");
        }

        internal static void BuildMeadow(Transform altar)
        {
            // With no mark, meadow pickables are neither protected nor tracked.
            int count = Spawn(altar, IsletBuilder.MeadowPickables, null, false);
            Plugin.Debug("Brim village: " + count + " things to pick put in the meadow");
        }

        /// <summary>
        /// Lays the pieces out around the altar. The layout origin is the altar's position less its
        /// layout offset turned by the altar's rotation: an unrotated altar at (100,30,200) with
        /// SpiritAltarAt (5,0,0) gives origin (95,30,200), and a piece at (0,0,3) lands at
        /// (95,30,203). Returns how many pieces were spawned.
        /// </summary>
        private static int Spawn(Transform altar, List<IsletBuilder.HomePiece> pieces, string mark, bool doors = false)
        {
            Quaternion turn = altar.rotation;
            Vector3 origin = altar.position - turn * IsletBuilder.SpiritAltarAt;
            int count = 0;
            foreach (IsletBuilder.HomePiece piece in pieces)
            {
                GameObject prefab = null;
                // Prefab names are fallbacks tried in order; the token "@darkgate" resolves
                // through DarkGate, and a substitute for the first name is logged as a warning.
                foreach (string name in piece.Prefab)
                {
                    prefab = name == "@darkgate" ? DarkGate() : ZNetScene.instance.GetPrefab(name);
                    if (prefab != null) break;
                }
                if (prefab != null && piece.Prefab.Length > 1 && prefab.name != piece.Prefab[0])
                    Plugin.Log.LogWarning("Brim village: " + piece.Prefab[0] + " not found, " + prefab.name + " in its place");
                if (prefab == null)
                {
                    Plugin.Log.LogWarning("Brim village: none of " + string.Join(", ", piece.Prefab) + " for the player's house");
                    continue;
                }

                Vector3 at = origin + turn * piece.At;
                Quaternion rotation = turn * Quaternion.Euler(0f, piece.Yaw, 0f);
                // For AlongZ pieces, a prefab whose mesh footprint is wider in x than in z is
                // turned 90° so its long side runs along the layout's z axis.
                if (piece.AlongZ)
                {
                    Vector3 size = OwnSize(prefab);
                    if (size.x > size.z) rotation *= Quaternion.Euler(0f, 90f, 0f);
                }
                GameObject go = UnityEngine.Object.Instantiate(prefab, at, rotation);
                // A scale of zero or below, or within 0.01 of 1, leaves the prefab's own scale.
                if (piece.Scale > 0f && Mathf.Abs(piece.Scale - 1f) > 0.01f)
                    go.transform.localScale = Vector3.one * piece.Scale;

                // Shifts the piece so the combined bounds of its enabled non-particle renderers
                // are centred on the target horizontally and rest on it: with at.y 30 and b.min.y
                // 29.5 the piece rises 0.5. With no such renderer it stays at its pivot.
                Bounds b = new Bounds(); bool any = false;
                foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
                    if (!(r is ParticleSystemRenderer) && r.enabled) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
                if (any)
                    go.transform.position += new Vector3(at.x - b.center.x, at.y - b.min.y, at.z - b.center.z);

                ZNetView v = go.GetComponent<ZNetView>();
                if (v != null && v.IsValid())
                {
                    // The ZDO is updated after the shift so the saved position and rotation match
                    // where the piece now stands.
                    v.GetZDO().SetPosition(go.transform.position);
                    v.GetZDO().SetRotation(go.transform.rotation);
                    if (mark != null) v.GetZDO().Set(mark, true);
                    // Beds spawned here are already facing as laid out, so they are flagged and
                    // TurnBed leaves them alone.
                    if (go.GetComponent<Bed>() != null) v.GetZDO().Set(BedTurnedKey, true);
                    if (doors)
                    {
                        v.GetZDO().Set(DoorKey, true);
                        v.GetZDO().Set(DoorScaleKey, go.transform.localScale.x);
                    }
                }
                // Added outside the ZDO check so doors get SpiritDoor even without a valid view;
                // VillageDoorPatch adds it again on later loads.
                if (doors && go.GetComponent<SpiritDoor>() == null) go.AddComponent<SpiritDoor>();
                // Keep changes only runtime fields, which the HomeWearPatch and HomeFirePatch
                // reapply when the piece is re-created from its prefab.
                if (mark != null) Keep(go);
                if (mark != null && !doors) homePieces.Add(go.transform);
                count++;
            }
            return count;
        }

        private static void RegisterDoor(string name, string source)
        {
            if (PrefabManager.Instance.GetPrefab(source) == null)
            {
                Plugin.Log.LogWarning("Brim village: no " + source + "; " + name + " left out.");
                return;
            }
            GameObject door = PrefabManager.Instance.CreateClonedPrefab(name, source);
            foreach (WearNTear w in door.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(w);
            foreach (Piece p in door.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(p);
            door.GetComponent<ZNetView>().m_persistent = true;
            door.GetComponent<ZNetView>().m_syncInitialScale = true;
            door.AddComponent<SpiritDoor>();
            PrefabManager.Instance.AddPrefab(new CustomPrefab(door, false));
        }

        /// <summary>
        /// Returns the size of the box around every mesh's bounds corners, measured in the prefab
        /// root's local space and including inactive children, so the root's own rotation and scale
        /// do not count. Each of the 8 corners takes its sign per axis from one bit: corner 5
        /// (binary 101) is +x, −y, +z. With no mesh it returns a zero size.
        /// </summary>
        internal static Vector3 OwnSize(GameObject prefab)
        {
            bool any = false;
            Bounds b = new Bounds();
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Bounds mesh = mf.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = mesh.center + Vector3.Scale(mesh.extents, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    Vector3 point = prefab.transform.InverseTransformPoint(mf.transform.TransformPoint(local));
                    if (!any) { b = new Bounds(point, Vector3.zero); any = true; }
                    else b.Encapsulate(point);
                }
            }
            return b.size;
        }

        /// <summary>
        /// Sets the two wear fields false, makes the piece unremovable and gives any fireplace
        /// endless fuel.
        /// </summary>
        private static void Keep(GameObject go)
        {
            WearNTear w = go.GetComponent<WearNTear>();
            if (w != null)
            {
                w.m_noRoofWear = false;
                w.m_noSupportWear = false;
            }
            Piece p = go.GetComponent<Piece>();
            if (p != null) p.m_canBeRemoved = false;
            Fireplace f = go.GetComponent<Fireplace>();
            if (f != null) f.m_infiniteFuel = true;
        }

        private static bool Home(Component c)
        {
            // True only when the object's ZDO carries HomeKey, which BuildHome and BuildDoors both
            // set.
            ZNetView v = c.GetComponent<ZNetView>();
            return v != null && v.IsValid() && v.GetZDO().GetBool(HomeKey);
        }

        internal static void HomeBuilt(ZNetView altar, bool built)
        {
            // Ignored when the altar view is null or invalid, and IsHomeBuilt then reports false.
            if (altar != null && altar.IsValid()) altar.GetZDO().Set(HomeBuiltKey, built);
        }

        internal static bool IsHomeBuilt(ZNetView altar)
        {
            return altar != null && altar.IsValid() && altar.GetZDO().GetBool(HomeBuiltKey);
        }

        /// <summary>
        /// True when the point is under 6 m from any tracked piece's pivot: a piece at (0,0,0) and
        /// a point at (4,0,4), about 5.66 m apart, give true.
        /// </summary>
        internal static bool InBrimHome(Vector3 p)
        {
            homePieces.RemoveAll(t => t == null);
            foreach (Transform t in homePieces) if (Vector3.Distance(t.position, p) < 6f) return true;
            return false;
        }

        internal static void TurnBeds()
        {
            homePieces.RemoveAll(t => t == null);
            foreach (Transform t in homePieces)
            {
                WearNTear w = t.GetComponent<WearNTear>();
                ZNetView v = t.GetComponent<ZNetView>();
                if (w == null || v == null || !v.IsValid() || t.GetComponent<Bed>() == null || v.GetZDO().GetBool(BedTurnedKey)) continue;
                // Ownership is claimed first, because TurnBed does nothing unless this peer owns
                // the bed.
                if (!v.IsOwner()) v.ClaimOwnership();
                TurnBed(w);
            }
        }

        /// <summary>
        /// Turns a marked house bed 180° about a vertical axis through the centre of its renderer
        /// bounds, so it stays in its own footprint. The turn is then written to the ZDO and
        /// flagged. Called on Awake by HomeWearPatch and from TurnBeds; it acts only for the owner
        /// of an unflagged bed with at least one visible renderer.
        /// </summary>
        private static void TurnBed(WearNTear piece)
        {
            ZNetView v = piece.GetComponent<ZNetView>();
            if (piece.GetComponent<Bed>() == null || v == null || !v.IsValid() || !v.IsOwner() || v.GetZDO().GetBool(BedTurnedKey)) return;
            Bounds b = new Bounds(); bool any = false;
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>())
                if (!(r is ParticleSystemRenderer) && r.enabled) { if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds); }
            if (any == false) return;
            piece.transform.RotateAround(b.center, Vector3.up, 180f);
            v.GetZDO().SetPosition(piece.transform.position);
            v.GetZDO().SetRotation(piece.transform.rotation);
            v.GetZDO().Set(BedTurnedKey, true);
            Plugin.Debug("Brim village: a bed of the player's house turned the right way round");
        }

        internal static void Tick()
        {
            // Only the server places the village.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            wait -= Time.deltaTime;
            if (wait > 0f) return;
            // Reset before calling Place, so the 120 s that Place sets after a failed search is
            // the value that remains.
            wait = 5f;
            if (ZoneSystem.instance.GetGlobalKey(PlacedKey)) return;
            Place(null);
        }

        /// <summary>
        /// Finds a spot for the village location and registers it once; context is optional and
        /// gets status lines for the console. It returns true when the village already exists or
        /// has just been placed, and false when the location is not registered, the harbour is not
        /// placed yet, or no spot suits.
        /// </summary>
        internal static bool Place(Terminal context)
        {
            ZoneSystem zs = ZoneSystem.instance;
            ZoneSystem.ZoneLocation location = null;
            foreach (ZoneSystem.ZoneLocation l in zs.m_locations)
            {
                if (l.m_prefabName == "IoV_Story_Spirits") { location = l; break; }
            }
            if (location == null)
            {
                if (context != null) context.AddString("The Brim village isn't registered (no sea trader islets?).");
                return false;
            }

            Vector3 harbour = Vector3.zero;
            bool found = false;
            List<ZoneSystem.LocationInstance> others = new List<ZoneSystem.LocationInstance>();
            foreach (ZoneSystem.LocationInstance li in zs.GetLocationList())
            {
                if (li.m_location == null) continue;
                // An existing instance only sets the key, so the village is never registered
                // twice.
                if (li.m_location.m_prefabName == "IoV_Story_Spirits")
                {
                    zs.SetGlobalKey(PlacedKey);
                    if (context != null) context.AddString("The Brim village is already at " + li.m_position.ToString("F0"));
                    return true;
                }
                if (li.m_location.m_prefabName == "IoV_SeaHarbour" && li.m_placed)
                {
                    harbour = li.m_position;
                    found = true;
                }
                // Every other location instance, including the harbour itself, is kept for the
                // clearance test in Suits.
                others.Add(li);
            }
            if (!found)
            {
                if (context != null) context.AddString("Sævar's harbour isn't placed yet (sail near it first).");
                return false;
            }

            // A start angle from the seed's low byte, from 0 to 357°: a low byte of 100 starts at
            // 140°, so the 24 tries per ring go 140°, 155° and so on round the full circle.
            float start = (WorldGenerator.instance.GetSeed() & 255) * 1.4f;
            // Ring radii in the order tried, beginning at 340 m and ending at 520 m.
            foreach (float distance in new float[] { 340f, 300f, 380f, 420f, 460f, 520f })
            {
                for (int k = 0; k < 24; k++)
                {
                    float angle = (start + k * 15f) * Mathf.Deg2Rad;
                    Vector3 spot = harbour + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * distance;
                    if (!Suits(spot, others)) continue;

                    // The spot is registered at sea level.
                    spot.y = zs.m_waterLevel;
                    Vector2s zone = ZoneSystem.GetZone(spot);
                    HashSet<Vector2s> generated = generatedZones != null ? generatedZones.GetValue(zs) as HashSet<Vector2s> : null;
                    // A zone that has already been generated will not spawn new locations by
                    // itself, so the village is spawned at once. Its forward axis points from the
                    // harbour towards the spot.
                    bool built = generated != null && generated.Contains(zone);
                    registerLocation.Invoke(zs, new object[] { location, spot, built });
                    if (built)
                    {
                        Vector3 facing = spot - harbour;
                        Quaternion rotation = Quaternion.Euler(0f, Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg, 0f);
                        spawnLocation.Invoke(zs, new object[] { location, WorldGenerator.instance.GetSeed() ^ 1457, spot, rotation, ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
                    }
                    // The key is set whether or not the location was spawned now, which ends
                    // Tick's retries.
                    zs.SetGlobalKey(PlacedKey);
                    string line = "Brim village placed " + distance.ToString("F0") + " m from Sævar's harbour, at " + spot.ToString("F0") + (built ? " (built now: that sea had been sailed)" : "");
                    Plugin.Log.LogInfo(line);
                    if (context != null) context.AddString(line);
                    return true;
                }
            }

            Plugin.Log.LogWarning("Brim village: no open sea round Sævar's harbour within 520 m; tried again later.");
            if (context != null) context.AddString("No open sea round the harbour within 520 m.");
            wait = 120f;
            return false;
        }

        /// <summary>
        /// A spot suits when it is ocean with the seabed at least 6 m below water. It also needs 36
        /// probes, 12 directions 30° apart at 45, 95 and 112 m, to be ocean at least 2 m deep.
        /// Last, it must clear every other location horizontally by the larger of its two radii
        /// plus 100 m, or at least 250 m for "IoV_Large_" prefabs: radii 20 and 10 need 120 m, so
        /// one at 110 m rejects the spot.
        /// </summary>
        private static bool Suits(Vector3 p, List<ZoneSystem.LocationInstance> others)
        {
            WorldGenerator wg = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            if (wg.GetBiome(p) != Heightmap.Biome.Ocean || wg.GetHeight(p.x, p.z) > water - 6f) return false;

            foreach (float radius in new float[] { 45f, 95f, 112f })
            {
                for (int e = 0; e < 12; e++)
                {
                    float angle = e * Mathf.PI / 6f;
                    Vector3 q = p + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    if (wg.GetBiome(q) != Heightmap.Biome.Ocean || wg.GetHeight(q.x, q.z) > water - 2f) return false;
                }
            }

            foreach (ZoneSystem.LocationInstance other in others)
            {
                float clear = Mathf.Max(other.m_location.m_exteriorRadius, other.m_location.m_interiorRadius) + 100f;
                if (other.m_location.m_prefabName.StartsWith("IoV_Large_")) clear = Mathf.Max(clear, 250f);
                if (new Vector2(other.m_position.x - p.x, other.m_position.z - p.z).sqrMagnitude < clear * clear) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a dialogue token. At stage 2 or more, the line depends on two story keys. Before
        /// that, the first talk marks ToldKey, tells the page and gives the map. Later talks add
        /// the page text again and give the map only if the player lacks it.
        /// </summary>
        internal static string SaevarLine(Player player)
        {
            if (Stage >= 2)
            {
                if (Story.Key("iovvalhalladone"))
                    return doneTurn++ % 2 != 0 ? "$iov_valsaevar_done2" : "$iov_valsaevar_done";
                return Story.Key("iovt5duelwon") ? "$iov_valsaevar_t5won" : "$iov_valsaevar_t5";
            }
            if (!player.HaveSeenTutorial(ToldKey))
            {
                player.SetSeenTutorial(ToldKey);
                Story.Tell(player, "$iov_t4_page", "$iov_t4_page_text");
                Story.Give(player, Map);
                return "$iov_valsaevar_t4";
            }
            player.AddKnownText("$iov_t4_page", "$iov_t4_page_text");
            if (!Story.Has(player, Map)) Story.Give(player, Map);
            return "$iov_valsaevar_t4remind";
        }

        /// <summary>
        /// Console subcommands for the village; most branches write to context, so it must be
        /// non-null, and nothing happens while ZoneSystem is missing.
        /// </summary>
        internal static void Dev(string what, string arg, Terminal context)
        {
            Player player = Player.m_localPlayer;
            ZoneSystem zs = ZoneSystem.instance;
            if (zs == null) return;

            switch (what)
            {
                case "stage":
                    int stage;
                    if (!int.TryParse(arg, out stage) || stage < 0 || stage > 2)
                    {
                        context.AddString("iov_t4 stage 0|1|2");
                        return;
                    }
                    // Keys are cumulative: stage 1 sets Stage1Key and removes Stage2Key, and stage
                    // 0 removes both.
                    if (stage >= 1) Story.Set(Stage1Key); else zs.RemoveGlobalKey(Stage1Key);
                    if (stage >= 2) Story.Set(Stage2Key); else zs.RemoveGlobalKey(Stage2Key);
                    break;
                case "reset":
                    zs.RemoveGlobalKey(Stage1Key);
                    zs.RemoveGlobalKey(Stage2Key);
                    if (player != null) RemoveSeen(player, ToldKey);
                    // Finds only objects in the loaded scene, so house pieces and doors in
                    // unloaded zones stay. Marked pieces and SpiritDoor objects are destroyed,
                    // while altars keep their object but have their flags cleared.
                    foreach (ZNetView v in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
                    {
                        if (v == null || !v.IsValid()) continue;
                        if (v.GetZDO().GetBool(HomeKey))
                        {
                            v.ClaimOwnership();
                            v.Destroy();
                        }
                        else if (v.GetComponent<SpiritDoor>() != null)
                        {
                            v.ClaimOwnership();
                            v.Destroy();
                        }
                        else if (v.GetComponent<SpiritAltar>() != null)
                        {
                            v.ClaimOwnership();
                            HomeBuilt(v, false);
                            v.GetZDO().Set(DoorsKey, false);
                        }
                    }
                    break;
                case "place":
                    Place(context);
                    // Place writes its own status, so the summary line is skipped.
                    return;
                case "map":
                    if (player != null) Story.Give(player, Map);
                    break;
                default:
                    context.AddString("iov_t4 stage 0|1|2 | reset | place | map");
                    return;
            }
            // Summary of the resulting stage, with a note when RanNet.Done is false.
            context.AddString("T4 " + what + ": the village is " + (Stage == 2 ? "rebuilt" : Stage == 1 ? "cleared" : "ruined") + (RanNet.Done ? "" : " (the net isn't torn yet: its altar is silent)"));
        }

        private static void RemoveSeen(Player player, string key)
        {
            // Removes the key from the player's private tutorial set by reflection; nothing
            // happens if the field is absent.
            FieldInfo field = AccessTools.Field(typeof(Player), "m_shownTutorials");
            HashSet<string> shown = field != null ? field.GetValue(player) as HashSet<string> : null;
            if (shown != null) shown.Remove(key);
        }

        /// <summary>
        /// On every door's Awake, a door flagged by BuildDoors gets its saved scale back, unless
        /// the stored value is 0.1 or less, and gets SpiritDoor if it lacks one, since neither
        /// comes from the prefab.
        /// </summary>
        [HarmonyPatch(typeof(Door), "Awake")]
        private static class VillageDoorPatch
        {
            private static void Postfix(Door __instance)
            {
                ZNetView v = __instance.GetComponent<ZNetView>();
                if (v == null || !v.IsValid() || !v.GetZDO().GetBool(DoorKey)) return;
                float scale = v.GetZDO().GetFloat(DoorScaleKey, 1f);
                if (scale > 0.1f) __instance.transform.localScale = Vector3.one * scale;
                if (__instance.GetComponent<SpiritDoor>() == null) __instance.gameObject.AddComponent<SpiritDoor>();
            }
        }

        /// <summary>
        /// When a marked piece wakes after a load, it gets its protection back, rejoins homePieces
        /// and has its bed turned if still unflagged.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Awake")]
        private static class HomeWearPatch
        {
            private static void Postfix(WearNTear __instance)
            {
                if (!Home(__instance)) return;
                Keep(__instance.gameObject);
                homePieces.Add(__instance.transform);
                TurnBed(__instance);
            }
        }

        /// <summary>
        /// Also covers marked fireplaces, which get endless fuel and the other Keep settings again.
        /// </summary>
        [HarmonyPatch(typeof(Fireplace), "Awake")]
        private static class HomeFirePatch
        {
            private static void Postfix(Fireplace __instance)
            {
                if (Home(__instance)) Keep(__instance.gameObject);
            }
        }

        /// <summary>
        /// Positive damage to a marked piece is cut to zero before the game applies it.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class HomeDamagePatch
        {
            private static void Prefix(WearNTear __instance, ref float damage)
            {
                if (damage > 0f && Home(__instance)) damage = 0f;
            }
        }

        /// <summary>
        /// Marked pieces always report that they cannot be removed.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static class HomeRemovePatch
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                if (__result && Home(__instance)) __result = false;
            }
        }

        /// <summary>
        /// A point that SpiritYard.Covers is reported as outside any no-build location, even when
        /// it lies in one.
        /// </summary>
        [HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
        private static class YardPatch
        {
            private static void Postfix(Vector3 point, ref bool __result)
            {
                if (__result && SpiritYard.Covers(point)) __result = false;
            }
        }
    }
}
