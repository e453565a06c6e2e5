using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    // A kingdom won is not only a map pin. Keep enough of a tier's beacons burning and
    // that tier's waters count as kept. Next to each Isletward post stands a Njörðr
    // statue. Offering it a starred fish turns that fish's wind, calm, or bounty to you
    // for half an hour or longer.
    //
    // The quota is 33% of the tier's islets, 60% of those lit.
    internal static class SeaBoons
    {
        internal const string KeptEffect = "IoV_SE_Kept";
        internal const string WindEffect = "IoV_SE_NjordWind";
        internal const string CalmEffect = "IoV_SE_NjordCalm";
        internal const string BountyEffect = "IoV_SE_NjordBounty";
        private const string KeptRequestRpc = "IoV_KeptRequest";
        private const string KeptAnswerRpc = "IoV_KeptAnswer";
        private const string TallyRequestRpc = "IoV_BeaconTallyRequest";
        private const string TallyAnswerRpc = "IoV_BeaconTallyAnswer";

        // The compass asks the server for the beacon tally every TallyEvery seconds.
        // The server reuses its count for TallyKeep seconds, so it does not count every
        // beacon again for every player.
        private const float TallyEvery = 120f;
        private const float TallyKeep = 45f;
        private static float tallyAskedAt = -1000f;
        private static int[] tallyLit;
        private static int[] tallyNeeded;
        private static ZNet tallyWorld;
        private static float servedAt = -1000f;
        private static int[] servedLit;
        private static int[] servedNeeded;
        private static ZNet servedWorld;

        // The name hashes of the status effects, filled in by Register() below.
        internal static int KeptHash, WindHash, CalmHash, BountyHash;

        internal static void Register()
        {
            // One status effect per boon. An offering replaces the other boons rather
            // than stacking them.
            SE_Stats kept = SeafarerGear.Effect(KeptEffect, "iov_se_kept", false);
            kept.m_icon = Icon("IoV_BrimOil", "Torch");
            KeptHash = kept.NameHash();

            SE_Stats wind = SeafarerGear.Effect(WindEffect, "iov_se_njordwind", false);
            // This is only a default. Offer sets the real duration from the fish's stars.
            wind.m_ttl = 1800f;
            wind.m_attributes = StatusEffect.StatusAttribute.SailingPower;
            wind.m_icon = Icon("IoV_GullFeather", "Feathers");
            WindHash = wind.NameHash();

            SE_Stats calm = SeafarerGear.Effect(CalmEffect, "iov_se_njordcalm", false);
            calm.m_ttl = 1800f;
            calm.m_icon = Icon("IoV_SerpentCharm", "SerpentScale");
            CalmHash = calm.NameHash();

            SE_Stats bounty = SeafarerGear.Effect(BountyEffect, "iov_se_njordbounty", false);
            bounty.m_ttl = 1800f;
            bounty.m_icon = Icon("IoV_AncientLure", "FishingBait");
            BountyHash = bounty.NameHash();
        }

        // The first of these item prefabs that loaded is the icon. The custom items
        // (brim oil, gull feather, serpent charm, ancient lure) come first; the vanilla
        // ones (torch, feathers, scale, bait) are the fallback.
        // Null when none of them did: the effect then has no icon of its own.
        private static Sprite Icon(params string[] items)
        {
            foreach (string item in items)
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.GetIcon() != null)
                    return drop.m_itemData.GetIcon();
            }

            return null;
        }

        internal static bool Has(Character who, int effect)
        {
            SEMan se = who != null ? who.GetSEMan() : null;
            // A hash of 0 means Register has not run yet, and Has then reports false.
            return se != null && effect != 0 && se.HaveStatusEffect(effect);
        }

        internal static string KeptKey(IsletTier tier)
        {
            // The key is built from the tier name, so renaming a tier loses its kept state.
            return "iovkept" + tier.Name.ToLowerInvariant();
        }

        internal static bool IsKept(IsletTier tier)
        {
            return Story.Key(KeptKey(tier));
        }

        // The waters have their own names, not "troll isles tier".
        internal static string Waters(IsletTier tier)
        {
            return "$iov_waters_" + tier.Name.ToLowerInvariant();
        }

        // The quota: a third of the tier's islets, 60% of them lit, always at least one.
        // It never exceeds the beacons that exist plus a third of the islets not yet
        // placed, so the goal stays reachable.
        internal static int Needed(IsletTier tier, int beacons)
        {
            int count = tier.Count != null ? tier.Count.Value : tier.DefaultCount;
            // Worked example: 30 islets give 30 × 0.33 × 0.6 = 5.94, rounded to 6 lit beacons.
            // Five islets give 0.99, rounded to 1. The Max keeps a tiny tier from needing zero.
            int enough = Mathf.Max(1, Mathf.RoundToInt(count * 0.33f * 0.6f));

            int free = 0;
            foreach (ZoneSystem.LocationInstance loc in Commands.Islets(tier))
            {
                if (loc.m_placed)
                    continue;
                free++;
            }

            // Beacons plus a third of the unplaced islets, rounded down. With 4 beacons and 10
            // unplaced islets that is 4 + 3 = 7, so a quota of 6 stands and a quota of 9 would
            // drop to 7.
            int reachable = beacons + Mathf.FloorToInt(free * 0.33f);

            // When there are no beacons and no unplaced islets, reachable is 0, and the inner Max
            // still keeps the quota at 1.
            return Mathf.Clamp(enough, 1, Mathf.Max(1, reachable));
        }

        // The kept tier whose band and waters hold this point, or null.
        internal static IsletTier KeptAt(Vector3 p)
        {
            // The band is picked by horizontal distance from the world origin. Height is ignored.
            int band = IsletTier.BandAt(new Vector2(p.x, p.z).magnitude);
            IsletTier kept = null;
            foreach (IsletTier t in IsletTier.All)
            {
                // When several tiers match, the first in IsletTier.All wins.
                if (t.Band == band && t.Allows(p) && IsKept(t))
                {
                    kept = t;
                    break;
                }
            }

            return kept;
        }

        private static readonly string[] WindFish = { "Fish1", "Fish2", "Fish5", "Fish6" };
        private static readonly string[] CalmFish = { "Fish3", "Fish7", "Fish8", "Fish9" };

        // The beacons each tier has and how many are burning, read off the ZDOs in a
        // single pass: index 0 is lit, index 1 is all.
        internal static Dictionary<IsletTier, int[]> Tally()
        {
            Dictionary<int, int[]> bytype = new Dictionary<int, int[]>();
            Dictionary<IsletTier, int[]> bytier = new Dictionary<IsletTier, int[]>();
            foreach (IsletTier tier in IsletTier.All)
            {
                // The same array sits in both dictionaries, so counting through bytype also fills
                // bytier.
                int[] count = new int[2];
                // The key is the stable hash of the beacon prefab name, the same value
                // ZDO.GetPrefab() returns for that prefab.
                bytype[IsletBeacons.PrefabName(tier).GetStableHashCode()] = count;
                bytier[tier] = count;
            }

            foreach (ZDO zdo in SeaChart.AllZdos())
            {
                int[] count;
                if (!bytype.TryGetValue(zdo.GetPrefab(), out count))
                    continue;

                count[1]++;
                if (zdo.GetBool("IoV_BeaconLit", false))
                    count[0]++;
            }

            return bytier;
        }

        // The one place a tier is recorded as kept: whoever has a beacon count in hand
        // calls in here, and the first to see it reach the quota records it.
        internal static void Check(IsletTier tier, int lit, int needed)
        {
            // This only ever sets the key. A later, lower count does not undo it.
            if (tier == null || IsKept(tier) || lit < needed)
                return;

            Story.Set(KeptKey(tier));
            Plugin.Log.LogInfo("Kept waters: " + tier.Name + " (" + lit + " beacons burning)");
        }

        // The client asks the server once, when the kingdom turns, for every islet of
        // the tier, so they can be pinned on the map.
        private static void RequestIslets(IsletTier tier)
        {
            if (ZRoutedRpc.instance == null)
                return;

            ZPackage req = new ZPackage();
            // The tier is sent as its index in IsletTier.All. The server reads it back against its
            // own list and ignores an index out of range.
            req.Write(IsletTier.All.IndexOf(tier));
            ZRoutedRpc.instance.InvokeRoutedRPC(SeaChart.ServerPeer(), KeptRequestRpc, req);
        }

        private static void OnKeptRequest(long sender, ZPackage request)
        {
            // Only the server answers. Clients that receive this return at once.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
                return;

            int ti = request.ReadInt();
            if (ti < 0 || ti >= IsletTier.All.Count)
                return;

            List<ZoneSystem.LocationInstance> islets = Commands.Islets(IsletTier.All[ti]);
            ZPackage answer = new ZPackage();
            answer.Write(islets.Count);
            foreach (ZoneSystem.LocationInstance loc in islets)
                answer.Write(loc.m_position);

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, KeptAnswerRpc, answer);
        }

        private static void OnKeptAnswer(long sender, ZPackage answer)
        {
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null)
                return;

            // Reads in the order the server wrote: the count, then one position per islet.
            int n = answer.ReadInt();
            int added = 0;
            for (int i = 0; i < n; ++i)
            {
                Vector3 pos = answer.ReadVector3();
                // Positions that are already pinned are skipped, so nothing is pinned twice and
                // the message counts only new pins.
                if (SeaChart.HasPin(pos))
                    continue;
                Minimap.instance.DiscoverLocation(pos, Minimap.PinType.Icon3, "$iov_pin_islet", false);
                added++;
            }

            if (added > 0)
                player.Message(MessageHud.MessageType.TopLeft, Texts.Get("iov_beacon_reward", added.ToString()));
        }

        // Asks the server for the beacon count per tier and how many burn now. The
        // compass keeps showing the last answer while a fresh one is on its way.
        internal static void AskTally()
        {
            if (ZRoutedRpc.instance == null)
                return;

            tallyAskedAt = Time.time;
            ZRoutedRpc.instance.InvokeRoutedRPC(SeaChart.ServerPeer(), TallyRequestRpc, new ZPackage());
        }

        // Drops the server's saved count so the next request counts afresh.
        internal static void ForgetTally()
        {
            // servedWorld is left alone. A null servedLit is already enough to force a recount.
            servedLit = null;
            servedNeeded = null;
        }

        // The server counts, records which tiers turned, and answers with the lit count
        // and the quota per tier. Within TallyKeep seconds it answers from the last count.
        private static void OnTallyRequest(long sender, ZPackage request)
        {
            // Only the server counts. A client receiving this request ignores it.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
                return;

            // Count afresh when nothing is saved, when the ZNet instance has changed since the
            // last count, or when the count is older than TallyKeep.
            if (servedLit == null || servedWorld != ZNet.instance || Time.time - servedAt > TallyKeep)
            {
                Dictionary<IsletTier, int[]> tally = Tally();
                servedLit = new int[IsletTier.All.Count];
                servedNeeded = new int[IsletTier.All.Count];
                for (int i = 0; i < IsletTier.All.Count; ++i)
                {
                    IsletTier t = IsletTier.All[i];

                    servedLit[i] = tally[t][0];
                    servedNeeded[i] = Needed(t, tally[t][1]);
                    // A tier can only be recorded as kept here when a fresh count is made, not
                    // when a saved count is served.
                    Check(t, servedLit[i], servedNeeded[i]);
                }

                servedAt = Time.time;
                servedWorld = ZNet.instance;
            }

            ZPackage answer = new ZPackage();
            // The length sent is the server's tier count. The reader keeps only as many pairs as
            // it has tiers.
            answer.Write(servedLit.Length);
            for (int i = 0; i < servedLit.Length; ++i)
            {
                answer.Write(servedLit[i]);
                answer.Write(servedNeeded[i]);
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(sender, TallyAnswerRpc, answer);
        }

        private static void OnTallyAnswer(long sender, ZPackage answer)
        {
            // Reads in the order OnTallyRequest wrote: the count, then lit and quota per tier.
            int n = answer.ReadInt();
            int[] lit = new int[IsletTier.All.Count];
            int[] need = new int[IsletTier.All.Count];
            for (int i = 0; i < n; ++i)
            {
                int l = answer.ReadInt();
                int q = answer.ReadInt();
                // Extra pairs are still read so the stream stays aligned, then dropped. Tiers the
                // server did not send stay at 0.
                if (i < lit.Length)
                {
                    lit[i] = l;
                    need[i] = q;
                }
            }

            tallyLit = lit;
            tallyNeeded = need;
        }

        // When a tier turns, it is told once per world.
        private static string ToldKey(IsletTier tier)
        {
            // The world UID is appended so each world announces once per player. It is stored
            // through the tutorial-seen flags.
            return "iovkepttold" + tier.Name.ToLowerInvariant()
                + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "");
        }

        private static readonly System.Reflection.FieldInfo knownTexts = AccessTools.Field(typeof(Player), "m_knownTexts");

        internal static void Tick(Player player)
        {
            if (player == null || player.IsDead())
                return;

            // A new world tells a new truth: the numbers never answered a world before
            // this one.
            if (tallyWorld != ZNet.instance)
            {
                tallyWorld = ZNet.instance;
                tallyLit = null;
                tallyNeeded = null;
                // With -1000 the check below asks at once on this tick.
                tallyAskedAt = -1000f;
            }

            if (Time.time - tallyAskedAt > TallyEvery)
                AskTally();

            string page = null;
            string detail = "";
            bool any = false;
            for (int i = 0; i < IsletTier.All.Count; ++i)
            {
                IsletTier t = IsletTier.All[i];
                string name = Localization.instance != null ? Localization.instance.Localize(Waters(t)) : t.Name;
                if (IsKept(t))
                {
                    detail += "\n• " + Texts.Get("iov_kept_line_done", name);
                    any = true;
                }
                else if (tallyLit != null)
                {
                    detail += "\n• " + Texts.Get("iov_kept_line",
                        name, Mathf.Min(tallyLit[i], tallyNeeded[i]).ToString(), tallyNeeded[i].ToString());
                    // A tier that is not kept only makes the page show once at least one of its
                    // beacons burns.
                    if (tallyLit[i] > 0)
                        any = true;
                }
            }

            if (any)
            {
                page = "$iov_kept_page_text" + detail;
            }

            foreach (IsletTier t in IsletTier.All)
            {
                if (!IsKept(t))
                    continue;

                string told = ToldKey(t);

                if (!player.HaveSeenTutorial(told))
                {
                    player.SetSeenTutorial(told);
                    string name = Localization.instance != null ? Localization.instance.Localize(Waters(t)) : t.Name;
                    player.Message(MessageHud.MessageType.Center, Texts.Get("iov_kept_now", name));
                    // The islets are requested only once, together with the one-time announcement.
                    RequestIslets(t);
                }
            }

            // The compass page: a line per tier below the summary. An existing page is
            // changed in place rather than removed and added again, so it does not pop
            // up anew on every refresh.
            Dictionary<string, string> known = knownTexts != null ? knownTexts.GetValue(player) as Dictionary<string, string> : null;
            string had;
            // Looked up before any change, so the removal below only applies to a page that was
            // already listed.
            bool listed = known != null && known.TryGetValue("$iov_kept_page", out had);
            if (page != null)
            {
                if (known != null && known.TryGetValue("$iov_kept_page", out had))
                {
                    if (had != page)
                        known["$iov_kept_page"] = page;
                }
                else
                    player.AddKnownText("$iov_kept_page", page);
            }
            else if (listed && tallyLit != null)
            {
                known.Remove("$iov_kept_page");
            }

            Ship ship = Ship.GetLocalShip();
            bool within = ship != null && KeptAt(ship.transform.position) != null;
            SEMan se = player.GetSEMan();
            // Judged from the local ship only. With no ship the kept effect is removed.
            if (within && !se.HaveStatusEffect(KeptHash))
                se.AddStatusEffect(KeptHash, true, 0, 0f, -1);
            else if (!within && se.HaveStatusEffect(KeptHash))
                se.RemoveStatusEffect(KeptHash, true);
        }

        // Offering a fish: the best starred fish from the inventory when none is picked,
        // or the one in hand when it has at least one star. The boon lasts longer the
        // more stars the fish has. Offering again replaces the boon.
        internal static void Offer(Player player, Vector3 at, ItemDrop.ItemData chosen)
        {
            ItemDrop.ItemData fish = null;
            if (chosen != null)
            {
                if (chosen.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Fish && chosen.m_quality >= 2)
                    fish = chosen;
            }
            else
            {
                List<ItemDrop.ItemData> all = new List<ItemDrop.ItemData>();
                player.GetInventory().GetAllItems(ItemDrop.ItemData.ItemType.Fish, all);
                foreach (ItemDrop.ItemData i in all)
                    if (i.m_quality >= 2 && (fish == null || i.m_quality > fish.m_quality))
                        fish = i;
            }

            if (fish == null)
            {
                player.Message(MessageHud.MessageType.Center, "$iov_njord_need");
                return;
            }

            string prefab = fish.m_dropPrefab != null ? fish.m_dropPrefab.name : "";
            // m_quality 1 has no star. Only quality 2 and up get this far, so stars is at least 1.
            int stars = fish.m_quality - 1;
            // A fish on neither list, including one with no drop prefab, gives the bounty.
            int want = System.Array.IndexOf(WindFish, prefab) >= 0 ? WindHash
                     : System.Array.IndexOf(CalmFish, prefab) >= 0 ? CalmHash : BountyHash;

            string name = Localization.instance != null ? Localization.instance.Localize(fish.m_shared.m_name) : fish.m_shared.m_name;
            player.GetInventory().RemoveOneItem(fish);

            SEMan se = player.GetSEMan();
            // Only the other boons are removed. Offering the same kind again leaves it in place
            // and re-adds it.
            foreach (int other in new[] { WindHash, CalmHash, BountyHash })
                if (other != want && se.HaveStatusEffect(other))
                    se.RemoveStatusEffect(other, true);
            se.AddStatusEffect(want, true, 0, 0f, -1);

            StatusEffect on = se.GetStatusEffect(want);
            if (on != null)
                on.m_ttl = stars <= 1 ? 1800f : stars == 2 ? 2700f : 3600f;

            RanPrice.LocalFx("fx_guardstone_activate", at + Vector3.up * 1.2f);
            LightBeam.Over(at, 3.5f, 1.2f, 0.6f, 1.6f, true);
            player.Message(MessageHud.MessageType.Center, Texts.Get("iov_njord_taken", name));
            Plugin.Debug("Njörðr: " + prefab + " (" + stars + " stars) offered for "
                + (want == WindHash ? "the wind" : want == CalmHash ? "the calm" : "the bounty"));
        }

        // The RPCs are registered when Game starts.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                // Every peer registers all four handlers. The handlers themselves decide who acts.
                ZRoutedRpc.instance.Register<ZPackage>(KeptRequestRpc, OnKeptRequest);
                ZRoutedRpc.instance.Register<ZPackage>(KeptAnswerRpc, OnKeptAnswer);
                ZRoutedRpc.instance.Register<ZPackage>(TallyRequestRpc, OnTallyRequest);
                ZRoutedRpc.instance.Register<ZPackage>(TallyAnswerRpc, OnTallyAnswer);
            }
        }

        // A ship in kept waters takes half the damage.
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class KeptShipPatch
        {
            /// <summary>
            /// The ship's own position decides, not the player's. The hit is scaled before
            /// RPC_Damage applies it.
            /// </summary>
            private static void Prefix(WearNTear __instance, HitData hit)
            {
                if (hit == null
                    || __instance.GetComponent<Ship>() == null
                    || KeptAt(__instance.transform.position) == null)
                    return;

                // 0.5 halves every damage type in the hit.
                hit.ApplyModifier(0.5f);
            }
        }
    }

    // Keeps the HUD honest. The tick is cheap and only looks at the local player.
    internal class SeaBoonsTicker : MonoBehaviour
    {
        private void Start()
        {
            // The first tick comes 3 seconds after start, then one every 2 seconds.
            InvokeRepeating("Tick", 3f, 2f);
        }

        private void Tick()
        {
            if (ZNet.instance == null || ZoneSystem.instance == null)
                return;

            SeaBoons.Tick(Player.m_localPlayer);
        }
    }

    // Njörðr's statue at the foot of each Isletward post. E offers the finest starred
    // fish for its weather — the wind, the calm, or the bounty; using a fish on it
    // offers that one.
    internal class NjordStatue : MonoBehaviour, Hoverable, Interactable
    {
        private float usedAt = -10f;

        public string GetHoverText()
        {
            return Localization.instance.Localize("$iov_njord_statue\n[<color=yellow><b>$KEY_Use</b></color>] $iov_njord_offer");
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$iov_njord_statue");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Holding the key does nothing. Only the local player can offer, at most once every
            // 1.5 seconds.
            if (hold || player == null || player != Player.m_localPlayer || Time.time - usedAt < 1.5f)
                return false;

            usedAt = Time.time;
            SeaBoons.Offer(player, base.transform.position, null);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            Player player = user as Player;
            if (player == null || player != Player.m_localPlayer
                || item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Fish)
                return false;

            // Within the cooldown the use reports handled but offers nothing.
            if (Time.time - usedAt < 1.5f)
                return true;

            usedAt = Time.time;
            SeaBoons.Offer(player, base.transform.position, item);
            return true;
        }
    }
}
