/*
 * Builds one beacon prefab per islet tier from a vanilla brazier and drives what happens when a
 * beacon is lit. Register strips the clone's fireplace, building and base behaviour and keeps only
 * its flame object, hidden; IsletBeacon shows that object while its ZDO's lit flag is set.
 * Lighting runs Interact on the client, which checks fuel, then RPC_Light on the owner, which sets
 * the flag and spawns the tier's wave, then RPC_Taken back on the asking client, which removes the
 * fuel and shows the flare. A player who stays near a lit beacon then sends RequestReward to the
 * server, whose OnRequest answers with nearby islet positions and the tier's tally; OnAnswer pins
 * new islets, clears fog and queues messages after the flare.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    // Every islet has a beacon: a brazier that takes its tier's fuel. Light it and the islet
    // wakes up: creatures from its own table come in from the shore or drop from the sky,
    // and the islets around it are put on the map.
    internal static class IsletBeacons
    {
        /// <summary>
        /// LightRpc and TakenRpc are per-object RPCs on each beacon's ZNetView; RequestRpc and
        /// AnswerRpc are routed RPCs between a client and the server.
        /// </summary>
        internal const string LightRpc = "IoV_BeaconLight";
        internal const string TakenRpc = "IoV_BeaconFuelTaken";
        private const string RequestRpc = "IoV_BeaconRequest";
        private const string AnswerRpc = "IoV_BeaconAnswer";
        /// <summary>
        /// ZDO bool written only by the beacon's owner in RPC_Light and read by every client to
        /// show flames and refuse further lighting.
        /// </summary>
        internal const string LitKey = "IoV_BeaconLit";
        internal const string FlamesName = "IoV_Flames";

        /// <summary>
        /// Islets farther than 60 and nearer than 700 units from the beacon are revealed, so the
        /// beacon's own islet, within 60, is left out.
        /// </summary>
        private const float RevealRadius = 700f;
        private const float OwnIsletRadius = 60f;
        /// <summary>
        /// Radius of map fog uncovered around the beacon in OnAnswer.
        /// </summary>
        private const float FogRadius = 300f;
        /// <summary>
        /// Used for the glow's range and for how close a player must stand to ask for the reward.
        /// </summary>
        internal const float VisitRadius = 30f;
        /// <summary>
        /// Seconds given to each message before the next is shown, counted from the flare.
        /// </summary>
        private const float MessageTime = 5f;

        /// <summary>
        /// Minimap.Explore(Vector3, float) is found once by reflection and invoked in OnAnswer to
        /// uncover fog.
        /// </summary>
        private static readonly MethodInfo explore = AccessTools.Method(typeof(Minimap), "Explore",
            new Type[] { typeof(Vector3), typeof(float) }, null);
        /// <summary>
        /// Time of the last local flare; starting at -100 makes the delays computed in OnAnswer
        /// negative before any flare, so messages show at once.
        /// </summary>
        private static float flaredAt = -100f;

        internal static string PrefabName(IsletTier tier) { return "IoV_Beacon_" + tier.Name; }

        internal static IsletTier TierOf(string prefabName)
        {
            foreach (IsletTier t in IsletTier.All)
            {
                // TierOf reverses PrefabName by trying every tier and returns null when no tier's
                // beacon name matches.
                if (PrefabName(t) == prefabName) { return t; }
            }
            return null;
        }

        internal static void Register()
        {
            foreach (IsletTier tier in IsletTier.All)
            {
                // Tries the tier's own brazier, then the standing brazier, and skips the tier when
                // neither exists.
                string source = tier.BeaconBrazier;
                if (PrefabManager.Instance.GetPrefab(source) == null) { source = "piece_brazierfloor01"; }
                if (PrefabManager.Instance.GetPrefab(source) == null)
                {
                    Plugin.Log.LogWarning("No vanilla brazier found, " + tier.Name + " islets get no beacons.");
                    continue;
                }

                GameObject beacon = PrefabManager.Instance.CreateClonedPrefab(PrefabName(tier), source);
                Fireplace clone = beacon.GetComponent<Fireplace>();
                bool hadFireplace = clone != null;
                bool hasFlames = false;
                // A source without a Fireplace yields a beacon with no flames, so IsletBeacon's
                // flames stays null and lighting shows no change.
                if (clone != null)
                {
                    // A brazier shows one of several objects by fuel. Only the lit one is
                    // kept, named, hidden until the beacon is lit.
                    GameObject[] stateArt = { clone.m_enabledObjectLow, clone.m_enabledObjectHigh,
                                              clone.m_halfObject, clone.m_emptyObject };
                    foreach (GameObject state in stateArt)
                    {
                        // Every other fuel state is turned off for good; the lit object is
                        // excluded because it is renamed and handled below.
                        if (state != null && state != clone.m_enabledObject) { state.SetActive(false); }
                    }
                    GameObject flames = clone.m_enabledObject;
                    if (flames != null)
                    {
                        hasFlames = true;
                        // Renamed so IsletBeacon.Find can locate it in each instance, since the
                        // Fireplace field that points to it is destroyed below.
                        flames.name = FlamesName;
                        flames.SetActive(false);
                        AddGlow(flames);
                    }

                    // A beacon is public: no player-base object and no fireplace behaviour.
                    if (clone.m_playerBaseObject != null) { UnityEngine.Object.DestroyImmediate(clone.m_playerBaseObject); }
                    // With the Fireplace gone the brazier no longer takes fuel or switches its own
                    // art; IsletBeacon takes over showing the flames.
                    UnityEngine.Object.DestroyImmediate(clone);
                }
                foreach (EffectArea effectArea in beacon.GetComponentsInChildren<EffectArea>(true))
                {
                    // Clears the PlayerBase and NoMonsters flags so a beacon neither counts as a
                    // player base nor keeps creatures, including its own wave, away; other flags
                    // stay.
                    effectArea.m_type &= ~(EffectArea.Type.PlayerBase | EffectArea.Type.NoMonsters);
                }
                // Without WearNTear and Piece the beacon cannot be damaged or deconstructed like a
                // built piece.
                foreach (WearNTear wear in beacon.GetComponentsInChildren<WearNTear>(true))
                {
                    UnityEngine.Object.DestroyImmediate(wear);
                }
                foreach (Piece crafted in beacon.GetComponentsInChildren<Piece>(true))
                {
                    UnityEngine.Object.DestroyImmediate(crafted);
                }
                // Persistent so the beacon's ZDO, with its lit flag, is saved with the world.
                beacon.GetComponent<ZNetView>().m_persistent = true;
                beacon.AddComponent<IsletBeacon>();
                PrefabManager.Instance.AddPrefab(new CustomPrefab(beacon, false));
                Plugin.Debug("Beacon " + beacon.name + " made from " + source +
                    (hadFireplace && hasFlames ? "" : " (no flames found)"));
            }
        }

        // A light of its own, so a lit beacon can be found by sight.
        private static void AddGlow(GameObject flames)
        {
            // The glow takes the brazier's own light colour when there is one, else a warm orange;
            // its range equals VisitRadius, so the lit area roughly matches where a player must
            // stand to be rewarded.
            Light source = flames.GetComponentInChildren<Light>(true);
            GameObject glow = new GameObject("IoV_BeaconGlow");
            glow.transform.SetParent(flames.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0.8f, 0f);
            Light light = glow.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = VisitRadius;
            light.intensity = 2.5f;
            light.color = source != null ? source.color : new Color(1f, 0.65f, 0.35f);
        }

        internal static string ItemName(string prefab)
        {
            // Converts a prefab name to the item's shared name, which CountItems and RemoveItem
            // match on; falls back to the prefab name when ObjectDB is not ready or the prefab is
            // unknown.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData.m_shared.m_name : prefab;
        }

        // The first alternative they can afford: a tier's list, then brim oil.
        internal static Cost[] Affordable(IsletTier tier, Inventory inventory)
        {
            // Options are tried in order and one counts only if every cost is met: with 5 coal and
            // 1 resin, an option of 5 coal and 2 resin fails and the next is tried. One brim oil
            // is offered after all of them, even for a tier with no fuel list; null means nothing
            // is affordable.
            foreach (Cost[] option in tier.BeaconFuel)
            {
                bool all = true;
                foreach (Cost cost in option)
                {
                    if (inventory.CountItems(ItemName(cost.Item)) < cost.Amount) { all = false; }
                }
                if (all) { return option; }
            }
            if (inventory.CountItems(ItemName("IoV_BrimOil")) > 0)
            {
                return new[] { new Cost { Item = "IoV_BrimOil", Amount = 1 } };
            }
            return null;
        }

        internal static string CostText(IsletTier tier)
        {
            // Items in an option are joined by commas and options are chained pairwise through the
            // iov_beacon_or text, so options A, B, C read as or(or(A, B), C); an empty fuel list
            // gives an empty string.
            List<string> options = new List<string>();
            foreach (Cost[] option in tier.BeaconFuel)
            {
                List<string> items = new List<string>();
                foreach (Cost cost in option) { items.Add(Texts.Amount(cost.Amount, ItemName(cost.Item))); }
                options.Add(string.Join(", ", items.ToArray()));
            }
            string text = options.Count > 0 ? options[0] : "";
            for (int i = 1; i < options.Count; i++) { text = Texts.Get("iov_beacon_or", text, options[i]); }
            // Brim oil is listed only once the iovstory_first_told story key is set.
            if (Story.Key("iovstory_first_told")) { text = Texts.Get("iov_beacon_or", text, Texts.Amount(1, ItemName("IoV_BrimOil"))); }
            return text;
        }

        // The tier's wave: from the shore where there is one, else around the beacon or
        // out of the sky.
        internal static void SpawnWave(IsletTier tier, Vector3 beacon)
        {
            // The shore is searched from the centre of the location holding the beacon, so the
            // ring covers the whole islet; without a location the beacon itself is the centre.
            Location location = Location.GetLocation(beacon, false);
            List<Vector3> shore = ShorePoints(location != null ? location.transform.position : beacon, beacon);
            int spawned = 0;
            foreach (WaveGroup group in tier.BeaconWave)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(group.Creature);
                if (prefab == null) { continue; }
                for (int i = 0; i < group.Count; i++)
                {
                    Vector3 pos;
                    // Sky creatures appear 15 to 22 units out and 12 units up; when no shore was
                    // found, ground creatures use the same ring at beacon height.
                    if (group.FromSky || shore.Count == 0)
                    {
                        Vector2 offset = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(15f, 22f);
                        pos = beacon + new Vector3(offset.x, group.FromSky ? 12f : 0f, offset.y);
                    }
                    else
                    {
                        // Each creature takes a random shore spot, so several may share one.
                        pos = shore[UnityEngine.Random.Range(0, shore.Count)];
                    }
                    Spawn(prefab, pos, beacon, tier, group.FromSky);
                    spawned++;
                }
            }
            Plugin.Debug("Beacon lit at " + beacon.ToString("F0") + ": " + spawned + " creatures came, " + shore.Count + " shore spots");
        }

        // Shallow water around the islet, one spot per direction: those at a fair distance
        // from the beacon if there are any, else whatever was found.
        private static List<Vector3> ShorePoints(Vector3 centre, Vector3 beacon)
        {
            // Casts 24 rays 15 degrees apart and steps outward from 10 to 35 units, casting down
            // from 30 above the water. Ground more than 1.2 above water moves the probe out a
            // unit; no hit or ground deeper than 1.5 below water ends that direction; anything
            // between is the shore, so each direction gives at most one spot. Example: ground at
            // water+0.5 at distance 18 gives a spot 0.2 higher, counted in the ring if 15 to 25
            // units from the beacon.
            float water = ZoneSystem.instance.m_waterLevel;
            int mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
            List<Vector3> ring = new List<Vector3>();
            List<Vector3> other = new List<Vector3>();
            for (int step = 0; step < 24; step++)
            {
                float angle = step * 15f * Mathf.Deg2Rad;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                for (float distance = 10f; distance < 36f; distance++)
                {
                    Vector3 from = centre + direction * distance;
                    from.y = water + 30f;
                    RaycastHit hit;
                    if (!Physics.Raycast(from, Vector3.down, out hit, 80f, mask)) { break; }
                    if (hit.point.y > water + 1.2f) { continue; }
                    if (hit.point.y < water - 1.5f) { break; }

                    Vector3 spot = hit.point + Vector3.up * 0.2f;
                    float fromBeacon = Utils.DistanceXZ(spot, beacon);
                    if (fromBeacon >= 15f && fromBeacon <= 25f) { ring.Add(spot); }
                    else { other.Add(spot); }
                    break;
                }
            }
            return ring.Count > 0 ? ring : other;
        }

        private static void Spawn(GameObject prefab, Vector3 pos, Vector3 beacon, IsletTier tier, bool fromSky)
        {
            // Faces the creature toward the beacon; a spawn almost on top of it keeps the default
            // rotation, since LookRotation needs a non-zero direction.
            Vector3 facing = new Vector3(beacon.x - pos.x, 0f, beacon.z - pos.z);
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, pos,
                facing.sqrMagnitude > 0.01f ? Quaternion.LookRotation(facing) : Quaternion.identity);
            Character character = spawned.GetComponent<Character>();
            if (character != null)
            {
                // MinLevel plus one with LevelUpChance percent odds, capped at MaxLevel: with
                // minimum 2, chance 25 and maximum 2 the level is always 2.
                int level = tier.MinLevel + (UnityEngine.Random.Range(0f, 100f) < tier.LevelUpChance ? 1 : 0);
                character.SetLevel(Mathf.Min(level, tier.MaxLevel));
            }
            BaseAI ai = spawned.GetComponent<BaseAI>();
            // Alerted at once so the wave comes for the players instead of idling.
            if (ai != null) { ai.Alert(); }
            Effect(fromSky ? "vfx_spawn" : "fx_WaterImpact_Big", pos);
            Effect("sfx_spawn", pos);
        }

        private static void Effect(string name, Vector3 pos)
        {
            GameObject fx = ZNetScene.instance.GetPrefab(name);
            if (fx != null) { UnityEngine.Object.Instantiate(fx, pos, Quaternion.identity); }
        }

        // Asks the server for the islets around a lit beacon and the tier's tally.
        internal static void RequestReward(Vector3 beacon, IsletTier tier)
        {
            // Sends the beacon position and the tier's index; a tier not in the list gives -1,
            // which the server treats as no tier.
            if (ZRoutedRpc.instance == null) { return; }
            ZPackage request = new ZPackage();
            request.Write(beacon);
            request.Write(IsletTier.All.IndexOf(tier));
            ZRoutedRpc.instance.InvokeRoutedRPC(SeaChart.ServerPeer(), RequestRpc, request);
        }

        private static void OnRequest(long sender, ZPackage request)
        {
            // Only the server answers; clients receiving this do nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) { return; }

            Vector3 beacon = request.ReadVector3();
            int index = request.ReadInt();
            IsletTier tier = index >= 0 && index < IsletTier.All.Count ? IsletTier.All[index] : null;
            int lit = 0;
            int needed = 0;
            if (tier != null)
            {
                // The tally's first entry is read as the lit count and its second is passed to
                // SeaBoons.Needed; for an unknown tier Check still runs, with both values 0.
                int[] tally = SeaBoons.Tally()[tier];
                lit = tally[0];
                needed = SeaBoons.Needed(tier, tally[1]);
            }
            SeaBoons.Check(tier, lit, needed);
            SeaBoons.ForgetTally();

            List<Vector3> around = new List<Vector3>();
            foreach (ZoneSystem.LocationInstance islet in Commands.Islets(null))
            {
                float distance = Commands.Distance(islet, beacon);
                // Example: an islet 650 units away is revealed, while one 40 units away, the
                // beacon's own, is not.
                if (distance > OwnIsletRadius && distance < RevealRadius) { around.Add(islet.m_position); }
            }

            // Written as beacon, count, positions, lit, needed, kept; OnAnswer reads in exactly
            // this order, so the two must change together.
            ZPackage answer = new ZPackage();
            answer.Write(beacon);
            answer.Write(around.Count);
            foreach (Vector3 position in around) { answer.Write(position); }
            answer.Write(lit);
            answer.Write(needed);
            answer.Write(tier != null && SeaBoons.IsKept(tier));
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        }

        private static void OnAnswer(long sender, ZPackage answer)
        {
            Player player = Player.m_localPlayer;
            // Without a local player or minimap the answer is dropped unread.
            if (player == null || Minimap.instance == null) { return; }

            Vector3 beacon = answer.ReadVector3();
            int count = answer.ReadInt();
            int pinned = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 position = answer.ReadVector3();
                // Islets that already have a pin are skipped, so pinned counts only new pins and
                // repeated rewards do not stack them.
                if (!SeaChart.HasPin(position))
                {
                    Minimap.instance.DiscoverLocation(position, Minimap.PinType.Icon3, "$iov_pin_islet", false);
                    pinned++;
                }
            }
            // Fog is cleared whether or not any new islet was pinned.
            explore.Invoke(Minimap.instance, new object[] { beacon, FogRadius });
            if (pinned > 0)
            {
                ((MonoBehaviour)Plugin.Instance).StartCoroutine(Say(Texts.Get("iov_beacon_reward", pinned.ToString()),
                    flaredAt + MessageTime - Time.time));
            }

            int lit = answer.ReadInt();
            int needed = answer.ReadInt();
            bool kept = answer.ReadBool();
            SeaBoons.AskTally();
            // The count appears only when the tier needs a number and is not kept; lit is capped,
            // so 7 of 5 shows as 5 of 5, and it is shown a further 5 seconds later when a reward
            // message came first.
            if (needed > 0 && !kept)
            {
                string text = Texts.Get("iov_beacon_count", Mathf.Min(lit, needed).ToString(), needed.ToString());
                ((MonoBehaviour)Plugin.Instance).StartCoroutine(Say(text,
                    flaredAt + MessageTime * (pinned > 0 ? 2f : 1f) - Time.time));
            }
            Plugin.Debug("Beacon at " + beacon.ToString("F0") + ": " + count + " islets around it, " + pinned + " new pins");
        }

        internal static void Flared(Player player)
        {
            // Records the flare time that OnAnswer uses to schedule its messages after this one.
            flaredAt = Time.time;
            player.Message(MessageHud.MessageType.Center, "$iov_beacon_flare");
            player.Message(MessageHud.MessageType.TopLeft, "$iov_beacon_flare");
        }

        private static IEnumerator Say(string message, float delay)
        {
            // The local player is looked up again after the wait, since it may be gone by then.
            if (delay > 0f) { yield return new WaitForSeconds(delay); }
            Player player = Player.m_localPlayer;
            if (player == null) { yield break; }
            player.Message(MessageHud.MessageType.Center, message);
            player.Message(MessageHud.MessageType.TopLeft, message);
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
                // Emptied at each game start so beacons can reward again in a new session.
                IsletBeacon.Rewarded.Clear();
            }
        }
    }

    internal class IsletBeacon : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// ZDO ids of beacons this client has already asked a reward for; static, so it outlives a
        /// beacon being unloaded and reloaded, and walking away and back does not ask again.
        /// </summary>
        internal static readonly HashSet<ZDOID> Rewarded = new HashSet<ZDOID>();

        private ZNetView nview;
        private IsletTier tier;
        private GameObject flames;
        private bool storyChecked;
        private bool asked;
        /// <summary>
        /// paidAt starts at -100 so the first press is not blocked by the 3 second pause; litSince
        /// of -1 means not yet seen lit.
        /// </summary>
        private float paidAt = -100f;
        private float litSince = -1f;

        private void Awake()
        {
            nview = GetComponent<ZNetView>();
            // Instances without a ZDO return here, leaving tier null so Interact refuses and Check
            // is never scheduled.
            if (nview == null || nview.GetZDO() == null) { return; }

            tier = IsletBeacons.TierOf(Utils.GetPrefabName(gameObject));
            Transform found = Find(transform, IsletBeacons.FlamesName);
            if (found != null) { flames = found.gameObject; }
            nview.Register(IsletBeacons.LightRpc, RPC_Light);
            nview.Register(IsletBeacons.TakenRpc, RPC_Taken);
            // Check runs every second, first after half a second.
            InvokeRepeating("Check", 0.5f, 1f);
        }

        private static Transform Find(Transform parent, string name)
        {
            // Depth-first search that includes the root and returns the first match.
            if (parent.name == name) { return parent; }
            foreach (Transform child in parent)
            {
                Transform found = Find(child, name);
                if (found != null) { return found; }
            }
            return null;
        }

        private bool Lit
        {
            get { return nview != null && nview.IsValid() && nview.GetZDO().GetBool(IsletBeacons.LitKey, false); }
        }

        private void Check()
        {
            if (nview == null || !nview.IsValid()) { return; }

            bool lit = Lit;
            // Flames follow the ZDO flag on every client, so a beacon lit by anyone shows as lit
            // everywhere.
            if (flames != null && flames.activeSelf != lit) { flames.SetActive(lit); }
            // The story hook runs at most once per instance, the first time the beacon is seen
            // lit, including beacons already lit when loaded.
            if (lit && !storyChecked)
            {
                storyChecked = true;
                if (Story.InOldHarbour(transform.position)) { Story.HarbourBeaconLit(transform.position); }
            }

            // A player near a beacon that has been lit a moment asks once for its reward.
            Player player = Player.m_localPlayer;
            if (!lit)
            {
                litSince = -1f;
                return;
            }
            // litSince resets whenever the beacon is seen unlit; since Check runs once a second,
            // the 2.5 second wait passes on the fourth lit tick, about 3 seconds after lighting.
            if (litSince < 0f) { litSince = Time.time; }
            if (Time.time - litSince < 2.5f) { return; }
            if (player == null || Utils.DistanceXZ(player.transform.position, transform.position) > IsletBeacons.VisitRadius) { return; }
            // HashSet.Add returns false for a beacon already recorded, so each client asks once
            // per beacon per session, and only while within VisitRadius.
            if (Rewarded.Add(nview.GetZDO().m_uid))
            {
                IsletBeacons.RequestReward(transform.position, tier);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Refuses hold presses, unknown tiers, lit beacons and presses within 3 seconds of
            // paying, which covers the time before the owner's flag reaches this client.
            if (hold || tier == null || Lit || Time.time - paidAt < 3f) { return false; }
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer) { return false; }

            Cost[] cost = IsletBeacons.Affordable(tier, player.GetInventory());
            // Returns true so the press counts as handled while the missing fuel is listed.
            if (cost == null)
            {
                string text = Texts.Get("iov_beacon_need", IsletBeacons.CostText(tier));
                player.Message(MessageHud.MessageType.Center, text);
                player.Message(MessageHud.MessageType.TopLeft, text);
                return true;
            }
            // Fuel is only checked here; asked marks this client as the payer so that RPC_Taken
            // removes fuel here and nowhere else.
            paidAt = Time.time;
            asked = true;
            // Sent to the beacon's owner, which alone sets the flag and spawns the wave.
            nview.InvokeRPC(IsletBeacons.LightRpc);
            return true;
        }

        private void RPC_Light(long sender)
        {
            // Requests reaching a non-owner, or arriving after the flag is set, are ignored, so
            // the wave spawns once and only the first payer gets a reply.
            if (!nview.IsOwner() || Lit) { return; }
            nview.GetZDO().Set(IsletBeacons.LitKey, true);
            IsletBeacons.SpawnWave(tier, transform.position);
            nview.InvokeRPC(sender, IsletBeacons.TakenRpc);
        }

        private void RPC_Taken(long sender)
        {
            Player player = Player.m_localPlayer;
            // Replies without a pending press from this client are ignored.
            if (!asked || player == null || tier == null) { return; }
            asked = false;
            // The option is chosen again from the current inventory, in the same order as in
            // Interact, and each of its items is removed by its shared name.
            Cost[] cost = IsletBeacons.Affordable(tier, player.GetInventory());
            if (cost != null)
            {
                foreach (Cost item in cost)
                {
                    player.GetInventory().RemoveItem(IsletBeacons.ItemName(item.Item), item.Amount);
                }
            }
            IsletBeacons.Flared(player);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        public string GetHoverText()
        {
            if (tier == null) { return ""; }
            // A lit beacon shows only its lit line; otherwise the use prompt is followed by the
            // fuel options from CostText.
            if (Lit) { return Localization.instance.Localize("$iov_beacon\n$iov_beacon_lit"); }
            return Localization.instance.Localize("$iov_beacon\n[<color=yellow><b>$KEY_Use</b></color>] $iov_beacon_light\n")
                + IsletBeacons.CostText(tier);
        }

        public string GetHoverName() { return Texts.Get("iov_beacon"); }

        public float GetHoverOffset() { return 0f; }
    }
}
