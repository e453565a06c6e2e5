/*
 * Builds one beacon prefab per islet tier by cloning a brazier and stripping it down to a plain
 * flames object, then handles what follows when a beacon is lit. Lighting spawns the tier's wave
 * around the beacon, preferring shallow-water spots found by raycasting outward from the islet. It
 * also asks the server for nearby islets. The server answers with islet positions in a distance
 * band around the beacon; the client pins those it lacks, uncovers fog around the beacon and, if
 * anything was new, shows a reward message timed after the flare message. The two RPC handlers are
 * registered after every Game.Start, which also empties the rewarded set.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>The beacons on the islets: lit with fuel, they call a wave and reveal the islets around them.</summary>
    internal static class IsletBeacons
    {
        internal const string LightRpc = "IoV_BeaconLight";
        private const string RequestRpc = "IoV_BeaconRequest";
        private const string AnswerRpc = "IoV_BeaconAnswer";
        internal const string LitKey = "IoV_BeaconLit";
        /// <summary>
        /// Register renames each brazier's enabled object to this.
        /// </summary>
        internal const string FlamesName = "IoV_Flames";
        /// <summary>
        /// Islets at or beyond this distance from the beacon are not returned by OnRequest.
        /// </summary>
        private const float RevealRadius = 700f;
        /// <summary>
        /// Islets within this distance count as the beacon's own islet and are excluded from the
        /// reveal.
        /// </summary>
        private const float OwnIsletRadius = 60f;
        private const float FogRadius = 300f;
        /// <summary>
        /// Also used as the glow light's range and as the height above water that ShorePoints casts
        /// from.
        /// </summary>
        internal const float VisitRadius = 30f;
        /// <summary>
        /// The reward message is held back until this many seconds after the last flare.
        /// </summary>
        private const float MessageTime = 5f;

        /// <summary>
        /// Looked up once by reflection and invoked in OnAnswer to uncover the map around the
        /// beacon.
        /// </summary>
        private static readonly MethodInfo explore = AccessTools.Method(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) });
        /// <summary>
        /// Starts far in the past so that, with no flare yet, OnAnswer's delay is negative and the
        /// message shows at once, e.g. -100 + 5 - 50 = -145 s at game time 50.
        /// </summary>
        private static float flaredAt = -100f;

        internal static string PrefabName(IsletTier tier)
        {
            return "IoV_Beacon_" + tier.Name;
        }

        /// <summary>
        /// The reverse of PrefabName, found by a linear search over all tiers; returns null when no
        /// tier's beacon has that name.
        /// </summary>
        internal static IsletTier TierOf(string prefabName)
        {
            foreach (IsletTier tier in IsletTier.All)
            {
                if (PrefabName(tier) == prefabName) return tier;
            }
            return null;
        }

        internal static void Register()
        {
            foreach (IsletTier tier in IsletTier.All)
            {
                // Falls back to the floor brazier when the tier's own brazier is missing; if that
                // is missing too, the tier gets no beacon.
                string source = PrefabManager.Instance.GetPrefab(tier.BeaconBrazier) != null ? tier.BeaconBrazier : "piece_brazierfloor01";
                if (PrefabManager.Instance.GetPrefab(source) == null)
                {
                    Plugin.Log.LogWarning("No vanilla brazier found, " + tier.Name + " islets get no beacons.");
                    continue;
                }
                GameObject beacon = PrefabManager.Instance.CreateClonedPrefab(PrefabName(tier), source);
                Fireplace fireplace = beacon.GetComponent<Fireplace>();
                bool hasFlames = false;
                if (fireplace != null)
                {
                    // Of the fireplace's visual states only m_enabledObject is kept; the others
                    // are hidden so the beacon shows a single look.
                    GameObject[] others = new GameObject[] { fireplace.m_enabledObjectLow, fireplace.m_enabledObjectHigh, fireplace.m_halfObject, fireplace.m_emptyObject };
                    foreach (GameObject other in others)
                    {
                        if (other != null && other != fireplace.m_enabledObject)
                            other.SetActive(false);
                    }
                    GameObject flames = fireplace.m_enabledObject;
                    if (flames != null)
                    {
                        hasFlames = true;
                        flames.name = FlamesName;
                        // Flames start inactive, so a freshly placed beacon shows unlit.
                        flames.SetActive(false);
                        AddGlow(flames);
                    }
                    if (fireplace.m_playerBaseObject != null)
                        Object.DestroyImmediate(fireplace.m_playerBaseObject);
                    // The Fireplace component and its player-base object are removed, leaving the
                    // flames object without the fireplace's own fuel logic.
                    Object.DestroyImmediate(fireplace);
                }
                foreach (EffectArea area in beacon.GetComponentsInChildren<EffectArea>(true))
                {
                    // Clearing these flags keeps the beacon from counting as a player base or
                    // keeping monsters out, so the wave can reach it.
                    area.m_type &= ~(EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters);
                }
                // Removing WearNTear and Piece stops the beacon from taking structural damage or
                // acting as a build piece.
                foreach (WearNTear wear in beacon.GetComponentsInChildren<WearNTear>(true))
                {
                    Object.DestroyImmediate(wear);
                }
                foreach (Piece piece in beacon.GetComponentsInChildren<Piece>(true))
                {
                    Object.DestroyImmediate(piece);
                }
                // Persistent, so the beacon's network object is kept in the world save.
                beacon.GetComponent<ZNetView>().m_persistent = true;
                beacon.AddComponent<IsletBeacon>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(beacon, false));
                Plugin.Debug("Beacon " + beacon.name + " made from " + source + (hasFlames ? "" : " (no flames found)"));
            }
        }

        /// <summary>
        /// Adds a point light 0.8 m above the flames with a 30 m range; it takes the colour of any
        /// light already in the flames, or a warm orange otherwise.
        /// </summary>
        private static void AddGlow(GameObject flames)
        {
            Light original = flames.GetComponentInChildren<Light>(true);
            GameObject glow = new GameObject("IoV_BeaconGlow");
            glow.transform.SetParent(flames.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = VisitRadius;
            light.intensity = 2.5f;
            light.color = original != null ? original.color : new Color(1f, 0.65f, 0.35f);
        }

        /// <summary>
        /// Maps a prefab name to the item's display token, which CountItems matches on. It falls
        /// back to the prefab name when ObjectDB is not ready or the prefab has no ItemDrop.
        /// </summary>
        internal static string ItemName(string prefab)
        {
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            if (drop == null) return prefab;
            return drop.m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Returns the first fuel option, in the tier's order, that the inventory fully covers. For
        /// example, with options [10 wood] and [5 coal] and 4 wood and 6 coal held, the coal option
        /// is returned. Failing all options, it returns one IoV_BrimOil if any is held, otherwise
        /// null.
        /// </summary>
        internal static Cost[] Affordable(IsletTier tier, Inventory inventory)
        {
            foreach (Cost[] fuel in tier.BeaconFuel)
            {
                bool enough = true;
                foreach (Cost cost in fuel)
                {
                    if (inventory.CountItems(ItemName(cost.Item), -1, true) < cost.Amount)
                        enough = false;
                }
                if (enough) return fuel;
            }
            if (inventory.CountItems(ItemName("IoV_BrimOil"), -1, true) > 0)
                return new Cost[] { new Cost { Item = "IoV_BrimOil", Amount = 1 } };
            return null;
        }

        /// <summary>
        /// Each option's costs are joined with commas, and the options are folded pairwise through
        /// the "or" text. Three options A, B, C become or(or(A, B), C), and no options give an
        /// empty string. Brim oil is appended as a last alternative only once the story key is set.
        /// </summary>
        internal static string CostText(IsletTier tier)
        {
            List<string> options = new List<string>();
            foreach (Cost[] fuel in tier.BeaconFuel)
            {
                List<string> parts = new List<string>();
                foreach (Cost cost in fuel)
                {
                    parts.Add(Texts.Amount(cost.Amount, ItemName(cost.Item)));
                }
                options.Add(string.Join(", ", parts.ToArray()));
            }
            string text = options.Count > 0 ? options[0] : "";
            for (int i = 1; i < options.Count; i++)
            {
                text = Texts.Get("iov_beacon_or", new string[] { text, options[i] });
            }
            if (Story.Key("iovstory_first_told"))
                text = Texts.Get("iov_beacon_or", new string[] { text, Texts.Amount(1, ItemName("IoV_BrimOil")) });
            return text;
        }

        /// <summary>
        /// Shore spots are searched around the location's centre, or around the beacon when it is
        /// in no location. Creatures whose prefab is missing are skipped. A random shore spot may
        /// be reused by several creatures.
        /// </summary>
        internal static void SpawnWave(IsletTier tier, Vector3 beacon)
        {
            Location location = Location.GetLocation(beacon, false);
            List<Vector3> shore = ShorePoints(location != null ? location.transform.position : beacon, beacon);
            int count = 0;
            foreach (WaveGroup group in tier.BeaconWave)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(group.Creature);
                if (prefab == null) continue;
                for (int i = 0; i < group.Count; i++)
                {
                    Vector3 at;
                    if (group.FromSky || shore.Count == 0)
                    {
                        // Sky groups, or any group when no shore spot exists, land on a ring 15 to
                        // 22 m from the beacon, 12 m up if they come from the sky.
                        Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(15f, 22f);
                        at = beacon + new Vector3(offset.x, group.FromSky ? 12f : 0f, offset.y);
                    }
                    else
                    {
                        at = shore[UnityEngine.Random.Range(0, shore.Count)];
                    }
                    Spawn(prefab, at, beacon, tier, group.FromSky);
                    count++;
                }
            }
            Plugin.Debug("Beacon lit at " + beacon.ToString("F0") + ": " + count + " creatures came, " + shore.Count + " shore spots");
        }

        /// <summary>Shallow water around the islet, one spot per bearing; those at wave distance from the
        /// beacon are preferred.</summary>
        private static List<Vector3> ShorePoints(Vector3 centre, Vector3 beacon)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            List<Vector3> inReach = new List<Vector3>();
            List<Vector3> farther = new List<Vector3>();
            // 24 bearings at 15 degree steps cover the full circle.
            for (int step = 0; step < 24; step++)
            {
                float angle = step * 15f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                // Walks outward from 10 m to 35 m in 1 m steps; the first shallow hit ends the
                // bearing.
                for (float distance = 10f; distance < 36f; distance++)
                {
                    Vector3 from = centre + direction * distance;
                    from.y = water + VisitRadius;
                    RaycastHit hit;
                    // With nothing hit within 80 m below, the bearing is given up.
                    if (!Physics.Raycast(from, Vector3.down, out hit, 80f, mask)) break;
                    // Ground more than 1.2 m above water is still land, so the walk continues
                    // outward.
                    if (hit.point.y > water + 1.2f) continue;
                    // Deeper than 1.5 m below water means the shallows were passed, so the bearing
                    // is given up.
                    if (hit.point.y < water - 1.5f) break;
                    Vector3 point = hit.point + Vector3.up * 0.2f;
                    float fromBeacon = Utils.DistanceXZ(point, beacon);
                    if (fromBeacon >= 15f && fromBeacon <= 25f)
                        inReach.Add(point);
                    else
                        farther.Add(point);
                    break;
                }
            }
            // Spots outside the 15 to 25 m band are used only when no spot falls inside it.
            return inReach.Count > 0 ? inReach : farther;
        }

        /// <summary>
        /// Each creature faces the beacon on the horizontal plane. With no horizontal offset it
        /// keeps the identity rotation.
        /// </summary>
        private static void Spawn(GameObject prefab, Vector3 pos, Vector3 beacon, IsletTier tier, bool fromSky)
        {
            Vector3 toBeacon = new Vector3(beacon.x - pos.x, 0f, beacon.z - pos.z);
            GameObject creature = Object.Instantiate(prefab, pos, toBeacon.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toBeacon) : Quaternion.identity);
            Character character = creature.GetComponent<Character>();
            if (character != null)
            {
                // Gets MinLevel, plus one with LevelUpChance percent odds, capped at MaxLevel. For
                // example, with min 2, chance 30 and max 2, the result is always 2.
                int level = tier.MinLevel + (UnityEngine.Random.Range(0f, 100f) < tier.LevelUpChance ? 1 : 0);
                character.SetLevel(Mathf.Min(level, tier.MaxLevel));
            }
            BaseAI ai = creature.GetComponent<BaseAI>();
            if (ai != null)
                ai.Alert();
            Effect(fromSky ? "vfx_spawn" : "fx_WaterImpact_Big", pos);
            Effect("sfx_spawn", pos);
        }

        private static void Effect(string name, Vector3 pos)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null)
                Object.Instantiate(prefab, pos, Quaternion.identity);
        }

        /// <summary>
        /// Sends the beacon position to the server peer; it does nothing before routed RPCs exist.
        /// </summary>
        internal static void RequestReward(Vector3 beacon)
        {
            if (ZRoutedRpc.instance == null) return;
            ZPackage request = new ZPackage();
            request.Write(beacon);
            ZRoutedRpc.instance.InvokeRoutedRPC(SeaChart.ServerPeer(), RequestRpc, new object[] { request });
        }

        private static void OnRequest(long sender, ZPackage request)
        {
            // Answers only on the server. The reply's order (beacon, count, then positions) is the
            // order OnAnswer reads it back.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;
            Vector3 beacon = request.ReadVector3();
            List<Vector3> found = new List<Vector3>();
            foreach (ZoneSystem.LocationInstance islet in Commands.Islets(null))
            {
                float distance = Commands.Distance(islet, beacon);
                if (distance > OwnIsletRadius && distance < RevealRadius)
                    found.Add(islet.m_position);
            }
            ZPackage answer = new ZPackage();
            answer.Write(beacon);
            answer.Write(found.Count);
            foreach (Vector3 position in found)
            {
                answer.Write(position);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, new object[] { answer });
        }

        private static void OnAnswer(long sender, ZPackage answer)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null) return;
            Vector3 beacon = answer.ReadVector3();
            int count = answer.ReadInt();
            int pinned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 position = answer.ReadVector3();
                // Positions already pinned are skipped, so only new islets count towards the
                // reward.
                if (!SeaChart.HasPin(position))
                {
                    Minimap.instance.DiscoverLocation(position, Minimap.PinType.Icon3, "$iov_pin_islet", false);
                    pinned++;
                }
            }
            explore.Invoke(Minimap.instance, new object[] { beacon, FogRadius });
            // The delay lets the reward follow the flare message. A flare at 100 s and an answer
            // at 101.2 s give a wait of 3.8 s.
            if (pinned > 0)
                Plugin.Instance.StartCoroutine(Say(Texts.Get("iov_beacon_reward", new string[] { pinned.ToString() }), flaredAt + MessageTime - Time.time));
            Plugin.Debug("Beacon at " + beacon.ToString("F0") + ": " + count + " islets around it, " + pinned + " new pins");
        }

        /// <summary>
        /// Records the flare time that OnAnswer uses to delay the reward message.
        /// </summary>
        internal static void Flared(Player player)
        {
            flaredAt = Time.time;
            player.Message(MessageHud.MessageType.Center, "$iov_beacon_flare", 0, null, false);
            player.Message(MessageHud.MessageType.TopLeft, "$iov_beacon_flare", 0, null, false);
        }

        private static IEnumerator Say(string message, float delay)
        {
            if (delay > 0f)
                yield return new WaitForSeconds(delay);
            // The local player is read again after the wait because it may be gone by then.
            Player player = Player.m_localPlayer;
            if (player == null) yield break;
            player.Message(MessageHud.MessageType.Center, message, 0, null, false);
            player.Message(MessageHud.MessageType.TopLeft, message, 0, null, false);
        }

        /// <summary>
        /// After every Game.Start, the request and answer handlers are registered on the fresh
        /// routed RPC instance, and the rewarded set is emptied.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
                IsletBeacon.Rewarded.Clear();
            }
        }
    }
}
