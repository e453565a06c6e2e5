/*
 * Turns a consumable item into a request for the nearest unlooted islet. Using the item sends the
 * player's position to the server. The server scans every world object for island chests that were
 * never filled or still hold items, keeps the islets near them, sorts them by distance from the
 * caller and returns up to 64 positions. The client pins the first position without an existing
 * map pin, spends one chart and shows that spot on the map. A shared timestamp throttles requests
 * until an answer arrives or the cooldown runs out; both RPCs are registered when the game starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

namespace IslandsOfValheim
{
    /// <summary>
    /// The Sea Chart. Using one asks the server for the islets whose chests have not been emptied.
    /// Islets at least as far out as the user are preferred, and the nearest of them are sent back.
    /// The client pins the first one not already on its map and uses up one chart.
    /// </summary>
    internal static class SeaChart
    {
        internal const string PrefabName = "IoV_SeaChart";

        private const string Token = "$iov_seachart";
        internal const string PinName = "$iov_pin_islet";

        private const string RequestRpc = "IoV_SeaChartRequest";
        private const string AnswerRpc = "IoV_SeaChartAnswer";

        // how many of the nearest islets the server names; the client pins the first one not
        // already on its map
        private const int Candidates = 64;

        // an islet with a map pin within this distance is already on the map
        private const float PinnedRadius = 60f;

        // an islet counts as still open while a chest within this distance was never filled or
        // still holds items
        private const float LootReach = 60f;

        // seconds a client waits for an answer before it may ask again
        private const float RequestCooldown = 5f;

        internal static GameObject Prefab;

        /// <summary>
        /// Starts far in the past so the first use passes the cooldown check at once; OnAnswer sets
        /// it back to the same value so the next use is not held up.
        /// </summary>
        private static float waitingSince = -100f;

        internal static void Register()
        {
            ItemConfig config = new ItemConfig();
            config.Name = Token;
            config.Description = "$iov_seachart_desc";
            config.Weight = 0.2f;
            config.StackSize = 10;

            // Clones the Bonemass vegvisir shard; if the clone has no ItemDrop the item is never
            // added and Prefab stays null.
            CustomItem item = new CustomItem(PrefabName, "VegvisirShard_Bonemass", config);
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogWarning("Could not make the sea vegvisir shard; island chests won't have any.");
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemType.Misc;
            shared.m_teleportable = true;

            ItemManager.Instance.AddItem(item);
            Prefab = item.ItemPrefab;
        }

        /// <summary>
        /// Looked up once by reflection; ServerPeer invokes it on the current ZRoutedRpc instance
        /// and unboxes the returned long.
        /// </summary>
        private static readonly MethodInfo serverPeerId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        internal static long ServerPeer()
        {
            return (long)serverPeerId.Invoke(ZRoutedRpc.instance, null);
        }

        private static readonly MethodInfo closestPin = AccessTools.Method(typeof(Minimap), "GetClosestPin",
            new[] { typeof(Vector3), typeof(float), typeof(bool) });

        private static readonly FieldInfo zdosByID = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");

        // the client's guess at whether a chart's islet is already on the map
        internal static bool HasPin(Vector3 islet)
        {
            // Any pin within 60 units of the islet counts, whatever its name or type.
            return closestPin.Invoke(Minimap.instance, new object[] { islet, PinnedRadius, false }) != null;
        }

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
        }

        internal static bool IsShard(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == Token;
        }

        private static void Use()
        {
            // Example: a use at t=10 sets waitingSince to 10; another use at t=13 gives 3 < 5 and
            // is ignored, while one at t=15.1 sends again even if no answer came.
            if (Time.time - waitingSince < RequestCooldown || ZRoutedRpc.instance == null) return;
            waitingSince = Time.time;

            ZPackage request = new ZPackage();
            request.Write(Player.m_localPlayer.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), RequestRpc, request);
        }

        // server side: the nearest open islets, preferring those at least as far out as the caller
        private static void OnRequest(long sender, ZPackage request)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null) return;

            Vector3 from = request.ReadVector3();
            // The band comes from the caller's horizontal distance from the world origin; height
            // is ignored.
            int band = IsletTier.BandAt(new Vector2(from.x, from.z).magnitude);

            List<ZoneSystem.LocationInstance> open = new List<ZoneSystem.LocationInstance>();
            List<ZoneSystem.LocationInstance> farEnough = new List<ZoneSystem.LocationInstance>();
            List<Vector3> loot = ChestsWithLoot();
            foreach (ZoneSystem.LocationInstance islet in Commands.Islets(null))
            {
                // A placed islet is dropped unless a loot-holding chest lies within 60 horizontal
                // units of it; islets not yet placed are always kept.
                if (islet.m_placed && !Near(loot, islet.m_position, LootReach)) continue;
                open.Add(islet);
                if (Band(islet) >= band) farEnough.Add(islet);
            }

            // Falls back to all open islets when none is far enough out; if both lists are empty,
            // count is 0 and the client shows its 'none' message.
            List<ZoneSystem.LocationInstance> pool = farEnough.Count > 0 ? farEnough : open;
            pool.Sort((a, b) => Commands.Distance(a, from).CompareTo(Commands.Distance(b, from)));

            ZPackage answer = new ZPackage();
            int count = Mathf.Min(Candidates, pool.Count);
            answer.Write(count);
            for (int i = 0; i < count; i++)
            {
                answer.Write(pool[i].m_position);
            }
            // The answer goes only to the peer that asked.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
            Plugin.Debug("Sea chart: sent " + count + " islets to " + sender);
        }

        // positions of island chests that were never filled or still hold items
        private static List<Vector3> ChestsWithLoot()
        {
            List<Vector3> positions = new List<Vector3>();
            HashSet<int> chestPrefabs = new HashSet<int>();
            foreach (IsletTier tier in IsletTier.All)
            {
                chestPrefabs.Add(tier.ChestName.GetStableHashCode());
                chestPrefabs.Add(tier.HoardName.GetStableHashCode());
            }

            // One 8 by 8 scratch inventory is reused for every chest and cleared before each Load.
            Inventory scratch = new Inventory("", null, 8, 8);
            foreach (ZDO zdo in AllZdos())
            {
                if (!chestPrefabs.Contains(zdo.GetPrefab())) continue;

                // A chest whose default items were never added still holds its loot; only filled
                // chests have their saved items read.
                bool hasLoot = !zdo.GetBool("addedDefaultItems", false);
                if (!hasLoot)
                {
                    byte[] items = zdo.GetByteArray("items", null);
                    if (items != null && items.Length > 0)
                    {
                        try
                        {
                            scratch.RemoveAll();
                            scratch.Load(new ZPackage(items));
                            hasLoot = scratch.NrOfItems() > 0;
                        }
                        catch (Exception)
                        {
                            // Item data that cannot be read counts as loot, so the islet stays
                            // open.
                            hasLoot = true;
                        }
                    }
                }
                if (hasLoot) positions.Add(zdo.GetPosition());
            }
            return positions;
        }

        private static bool Near(List<Vector3> points, Vector3 at, float reach)
        {
            foreach (Vector3 point in points)
            {
                // Compares squared horizontal distances: a reach of 60 gives a limit of 3600, so a
                // chest 50 east and 40 north (2500 + 1600 = 4100) is not near.
                if (new Vector2(point.x - at.x, point.z - at.z).sqrMagnitude < reach * reach) return true;
            }
            return false;
        }

        private static IEnumerator ShowLater(Vector3 islet)
        {
            // The short wait lets the inventory close first; the map is not moved if the inventory
            // is open again by then.
            yield return new WaitForSeconds(0.3f);
            if (Minimap.instance != null && !InventoryGui.IsVisible())
            {
                Minimap.instance.ShowPointOnMap(islet);
            }
        }

        private static int Band(ZoneSystem.LocationInstance instance)
        {
            foreach (IsletTier tier in IsletTier.All)
            {
                if (Commands.Is(instance, tier)) return tier.Band;
            }
            // Islets matching no tier get band 0, so they join the far-enough pool only when the
            // caller's band is 0 or lower.
            return 0;
        }

        // client side: pin the first islet not already on the map, spending one chart
        private static void OnAnswer(long sender, ZPackage answer)
        {
            // Any answer clears the cooldown, even one that pins nothing.
            waitingSince = -100f;
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null) return;

            int count = answer.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Vector3 islet = answer.ReadVector3();
                // Already pinned positions are skipped, so the first new one on the server's
                // distance order wins.
                if (HasPin(islet)) continue;

                ItemDrop.ItemData chart = player.GetInventory().GetItem(Token, -1, false);
                // With no chart left in the inventory the client stops quietly, without pinning or
                // a message.
                if (chart == null) return;

                player.GetInventory().RemoveOneItem(chart);
                Minimap.instance.DiscoverLocation(islet, Minimap.PinType.Icon3, PinName, false);
                player.Message(MessageHud.MessageType.Center, "$iov_seachart_found", 0, null, false);
                // The inventory is hidden so the map can be shown; ShowLater then points the map
                // at the islet.
                if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
                Plugin.Instance.StartCoroutine(ShowLater(islet));
                return;
            }
            player.Message(MessageHud.MessageType.Center, "$iov_seachart_none", 0, null, false);
        }

        internal static IEnumerable<ZDO> AllZdos()
        {
            // Reads the manager's object dictionary by reflection and yields nothing when the
            // field or the manager is missing.
            IDictionary objects = zdosByID != null && ZDOMan.instance != null
                ? zdosByID.GetValue(ZDOMan.instance) as IDictionary
                : null;
            if (objects == null) yield break;

            foreach (object value in objects.Values)
            {
                ZDO zdo = value as ZDO;
                if (zdo != null) yield return zdo;
            }
        }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UsePatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Returning false skips the game's own UseItem for shards on any humanoid, but
                // only the local player sends a request.
                if (!IsShard(item)) return true;
                if (__instance == Player.m_localPlayer) Use();
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                // Runs after Game.Start so both handlers exist on the routed RPC instance before
                // charts are used.
                RegisterRpcs();
            }
        }
    }
}
