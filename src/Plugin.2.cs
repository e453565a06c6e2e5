/*
 * Queues centre-screen lines for the local player and shows them one at a time, and adds a
 * sea-chart shard that asks the server for islets and pins one on the minimap. Say and SayIfQuiet
 * feed a static queue that a single Speak coroutine drains, and lines longer than 4.5 seconds are
 * faded by hand through reflected HUD fields. Using a shard is caught by a Harmony prefix and
 * sends the player's position to the server in a routed RPC. The server replies with up to eight
 * islets sorted by distance, and the client spends one shard on the first islet that is not pinned
 * yet. Both RPC handlers are registered in a Game.Start postfix.
 */
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Uses static state shared by every caller: the queue and the speaking flag keep at most one
    /// Speak coroutine running.
    /// </summary>
    internal static class RanVoice
    {
        private struct Line
        {
            internal string Text;
            internal float Seconds;
        }

        private static readonly Queue<Line> waiting = new Queue<Line>();
        /// <summary>
        /// Set only inside Speak and cleared only once the queue is empty, so Say starts a new
        /// coroutine just when no earlier one is still running.
        /// </summary>
        private static bool speaking;
        /// <summary>
        /// Reflected private HUD fields; if a lookup finds nothing, the field is null and the hand
        /// fade is skipped.
        /// </summary>
        private static readonly System.Reflection.FieldInfo fades =
            AccessTools.Field(typeof(MessageHud), "_crossFadeTextBuffer");
        private static readonly System.Reflection.FieldInfo centreText =
            AccessTools.Field(typeof(MessageHud), "m_messageCenterText");

        /// <summary>
        /// A null player is ignored, and a player other than the local one gets the message at once
        /// without queueing. If Plugin.Instance is null, the line stays queued until a later Say
        /// can start the coroutine.
        /// </summary>
        internal static void Say(Player player, string text, float seconds)
        {
            if (player == null)
                return;
            if (player != Player.m_localPlayer)
            {
                player.Message(MessageHud.MessageType.Center, text, 0, null);
                return;
            }
            waiting.Enqueue(new Line { Text = text, Seconds = seconds });
            if (!speaking && Plugin.Instance != null)
                Plugin.Instance.StartCoroutine(Speak());
        }

        /// <summary>
        /// Drops the line instead of queueing it whenever something is showing or waiting.
        /// </summary>
        internal static void SayIfQuiet(Player player, string text, float seconds)
        {
            if (speaking || waiting.Count > 0)
                return;
            Say(player, text, seconds);
        }

        /// <summary>
        /// Each line holds the screen for its seconds plus 0.3. For example, lines of 3 and 6
        /// seconds show at 0 and 3.3, and speaking clears at 9.6. A line whose player is gone still
        /// uses up its time.
        /// </summary>
        private static System.Collections.IEnumerator Speak()
        {
            speaking = true;
            while (waiting.Count > 0)
            {
                Line line = waiting.Dequeue();
                Player player = Player.m_localPlayer;
                if (player != null)
                    Show(player, line.Text, line.Seconds);
                yield return new WaitForSeconds(line.Seconds + 0.3f);
            }
            speaking = false;
        }

        /// <summary>
        /// Lines of 4.5 seconds or less keep the game's own fade.
        /// </summary>
        private static void Show(Player player, string text, float seconds)
        {
            player.Message(MessageHud.MessageType.Center, text, 0, null);

            // A long line drops the game's own fade for it and is faded out by hand once its time is up.
            if (seconds <= 4.5f || MessageHud.instance == null || fades == null)
                return;
            System.Collections.IList all = fades.GetValue(MessageHud.instance) as System.Collections.IList;
            if (all == null || all.Count == 0)
                return;
            // Removes the buffer's last entry, taken to be the one the Message call just above
            // added.
            all.RemoveAt(all.Count - 1);

            // The label holds localized text, so FadeLater compares against the localized form.
            string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
            // Starts fading two seconds before the end: an 8-second line begins fading at 6 and is
            // gone at 8.
            Plugin.Instance.StartCoroutine(FadeLater(shown, seconds - 2f));
        }

        private static System.Collections.IEnumerator FadeLater(string shown, float after)
        {
            yield return new WaitForSeconds(after);
            if (MessageHud.instance == null || centreText == null)
                yield break;
            Component label = centreText.GetValue(MessageHud.instance) as Component;
            if (label == null)
                yield break;
            // The label's text property and CrossFadeAlpha are looked up by name on its runtime
            // type, and each step stops quietly if a lookup fails.
            System.Reflection.PropertyInfo textOf = label.GetType().GetProperty("text");
            string now = textOf != null ? textOf.GetValue(label, null) as string : null;
            // If a new line has taken the place, its fade is its own business; an old fade fading it
            // out two seconds early would take the new line with it.
            if (now != shown)
                yield break;
            System.Reflection.MethodInfo fade = label.GetType().GetMethod("CrossFadeAlpha",
                new[] { typeof(float), typeof(float), typeof(bool) });
            if (fade != null)
                fade.Invoke(label, new object[] { 0f, 2f, false });
        }
    }

    /// <summary>
    ///  A shard that will find an islet of the diver's own band, on the chart.
    /// </summary>
    internal static class SeaChart
    {
        internal const string PrefabName = "IoV_SeaChart";
        /// <summary>
        /// The item's shared name: IsShard recognises shards by it, and OnAnswer finds one in the
        /// inventory with it.
        /// </summary>
        private const string Token = "$iov_seachart";

        private const string RequestRpc = "IoV_SeaChartRequest";
        private const string AnswerRpc = "IoV_SeaChartAnswer";
        private const int Candidates = 8;
        /// <summary>
        /// An islet with a minimap pin within 60 units counts as already charted.
        /// </summary>
        private const float PinnedRadius = 60f;
        internal const string PinName = "$iov_pin_islet";

        /// <summary>
        /// Stays null if Register could not build the item.
        /// </summary>
        internal static GameObject Prefab;

        private static readonly System.Reflection.MethodInfo serverPeerId =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        private static readonly System.Reflection.MethodInfo closestPin =
            AccessTools.Method(typeof(Minimap), "GetClosestPin",
                new[] { typeof(Vector3), typeof(float), typeof(bool) });
        // The server answers with several islets so the asker can pick one that is not pinned yet.
        // A shard used again within a few seconds of asking is ignored until the answer comes.
        private static float waitingSince = -100f;

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UsePatch
        {
            /// <summary>
            /// Returns false for every shard, so the game's own use never runs for any humanoid,
            /// but only the local player sends a request.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!IsShard(item))
                    return true;
                if (__instance == Player.m_localPlayer)
                    Use();
                return false; // the shard is spent only once an islet has been found
            }
        }

        internal static void Register()
        {
            ItemConfig config = new ItemConfig();
            config.Name = Token;
            config.Description = "$iov_seachart_desc";
            config.Weight = 0.2f;
            config.StackSize = 10;
            // Clones the vegvisir shard prefab; when the clone has no ItemDrop, nothing is added
            // and Prefab stays null.
            CustomItem item = new CustomItem(PrefabName, "VegvisirShard_Bonemass", config);
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogWarning("Could not make the sea vegvisir shard; island chests won't have any.");
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_teleportable = true;

            ItemManager.Instance.AddItem(item);
            Prefab = item.ItemPrefab;
        }

        internal static long ServerPeer()
        {
            return (long)serverPeerId.Invoke(ZRoutedRpc.instance, null);
        }

        internal static bool HasPin(Vector3 islet)
        {
            return closestPin.Invoke(Minimap.instance, new object[] { islet, PinnedRadius, false }) != null;
        }

        internal static void RegisterRpcs()
        {
            // Both handlers are registered on every peer, and OnRequest itself returns unless it
            // runs on the server.
            ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
        }

        internal static bool IsShard(ItemDrop.ItemData item)
        {
            return item != null && item.m_shared != null && item.m_shared.m_name == Token;
        }

        private static void Use()
        {
            // A repeat use within 5 seconds is dropped, while an answer resets waitingSince so the
            // next use goes through at once.
            if (Time.time - waitingSince < 5f || ZRoutedRpc.instance == null)
                return;
            waitingSince = Time.time;
            ZPackage request = new ZPackage();
            request.Write(Player.m_localPlayer.transform.position);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), RequestRpc, new object[] { request });
        }

        private static void OnRequest(long sender, ZPackage request)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
                return;
            Vector3 from = request.ReadVector3();
            Vector2 flat = new Vector2(from.x, from.z);

            // Islets of the asker's band or above come first; only when there are none do the others count.
            int band = IsletTier.BandAt(flat.magnitude);
            List<ZoneSystem.LocationInstance> all = new List<ZoneSystem.LocationInstance>();
            List<ZoneSystem.LocationInstance> inBand = new List<ZoneSystem.LocationInstance>();
            foreach (ZoneSystem.LocationInstance instance in Commands.Islets(null))
            {
                // Islets already placed are left out, so the pool holds only those not placed yet.
                if (instance.m_placed)
                    continue;
                all.Add(instance);
                if (Band(instance) >= band)
                    inBand.Add(instance);
            }
            // With the asker in band 2 and islets of bands 1 and 3, only band 3 is kept; if every
            // islet is band 1, all of them are used.
            List<ZoneSystem.LocationInstance> pool = inBand.Count > 0 ? inBand : all;
            pool.Sort(delegate(ZoneSystem.LocationInstance a, ZoneSystem.LocationInstance b)
            { return Commands.Distance(a, from).CompareTo(Commands.Distance(b, from)); });

            ZPackage answer = new ZPackage();
            // The count is capped at eight and is zero when nothing qualifies, which makes the
            // client report none.
            int count = Mathf.Min(Candidates, pool.Count);
            answer.Write(count);
            for (int i = 0; i < count; i++)
                answer.Write(pool[i].m_position);
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, new object[] { answer });
            Plugin.Debug("Sea chart: sent " + count + " islets to " + sender);
        }

        /// <summary>
        /// Returns the band of the first matching tier, or 0 when none match, so untiered islets
        /// enter inBand only when the asker's band is 0 or less.
        /// </summary>
        private static int Band(ZoneSystem.LocationInstance instance)
        {
            foreach (IsletTier tier in IsletTier.All)
                if (Commands.Is(instance, tier))
                    return tier.Band;
            return 0;
        }

        private static System.Collections.IEnumerator ShowLater(Vector3 islet)
        {
            // Waits 0.3 seconds after the inventory is hidden, and shows nothing if it is open
            // again.
            yield return new WaitForSeconds(0.3f);
            if (Minimap.instance != null && !InventoryGui.IsVisible())
                Minimap.instance.ShowPointOnMap(islet);
        }

        private static void OnAnswer(long sender, ZPackage answer)
        {
            waitingSince = -100f;
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null)
                return;

            // Reads the count and then the positions in the order OnRequest wrote them, nearest
            // first.
            int count = answer.ReadInt();
            for (int i = 0; i < count; i++)
            {
                Vector3 islet = answer.ReadVector3();
                if (HasPin(islet))
                    continue; // already on the chart
                ItemDrop.ItemData shard = player.GetInventory().GetItem(Token);
                // With no shard left, it returns without any message.
                if (shard == null)
                    return;
                player.GetInventory().RemoveOneItem(shard);

                Minimap.instance.DiscoverLocation(islet, Minimap.PinType.Icon3, PinName, false);
                player.Message(MessageHud.MessageType.Center, "$iov_seachart_found");
                if (InventoryGui.IsVisible())
                    InventoryGui.instance.Hide();
                Plugin.Instance.StartCoroutine(ShowLater(islet));
                return;
            }
            // Reached when every islet is already pinned or none was sent; the shard is kept.
            player.Message(MessageHud.MessageType.Center, "$iov_seachart_none");
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            /// <summary>
            /// Registers the RPCs as each game starts.
            /// </summary>
            private static void Postfix()
            {
                RegisterRpcs();
            }
        }
    }
}
