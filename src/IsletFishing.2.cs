using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    // Fishing grounds off the isles: each tier gets a ground prefab that puts fish back in the water,
    // and a fish caught from a ground now and then turns into a pouch of the tier's loot.
    internal static class IsletFishing
    {
        // The ground a fish was put back by: its tier's index plus one.
        internal const string GroundKey = "IoV_FishGround";

        // When the last fish was put back, in ticks of the world's time.
        internal const string LastFishKey = "IoV_LastFish";

        /// <summary>
        /// MaxFish is the most fish a ground keeps within Radius. RespawnSeconds is how much world
        /// time passes per fish put back.
        /// </summary>
        internal const int MaxFish = 6;
        internal const float RespawnSeconds = 180f;
        internal const float ActiveRange = 70f;
        internal const float Radius = 55f;
        private const float PouchChance = 0.05f;
        private const float ShardChance = 0.15f;

        internal static string PrefabName(IsletTier tier)
        {
            return "IoV_FishingGround_" + tier.Name;
        }

        internal static int TierIndex(string prefabName)
        {
            for (int i = 0; i < IsletTier.All.Count; i++)
            {
                if (PrefabName(IsletTier.All[i]) == prefabName)
                {
                    return i;
                }
            }

            return -1;
        }

        internal static void Register()
        {
            foreach (IsletTier tier in IsletTier.All)
            {
                GameObject prefab = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(PrefabName(tier), true);
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
                UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
                // Persistent, so a ground and its LastFishKey clock survive a save and reload.
                prefab.GetComponent<ZNetView>().m_persistent = true;
                prefab.AddComponent<FishingGround>();

                Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));

                if (Plugin.DebugLog.Value)
                {
                    foreach (FishKind fish in tier.Fishes)
                    {
                        GameObject fishPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(fish.Prefab);
                        Fish seen = fishPrefab != null ? fishPrefab.GetComponent<Fish>() : null;
                        List<string> baits = new List<string>();
                        if (seen != null && seen.m_baits != null)
                        {
                            foreach (Fish.BaitSetting b in seen.m_baits)
                            {
                                if (b.m_bait != null)
                                {
                                    baits.Add($"{b.m_bait.name} {b.m_chance:0.##}");
                                }
                            }
                        }

                        Plugin.Debug($"Fishing ground {tier.Name}: {fish.Prefab}" +
                            (seen != null ? $" ({seen.m_name}) baits: {string.Join(", ", baits.ToArray())}" : " not found"));
                    }
                }
            }
        }

        // True while a catch is being made, so what is said then replaces the catch's own message.
        private static bool inCatch;

        private static string pouchText;

        private static ZDOID lastTaken = ZDOID.None;

        // A pouch: a share of the tier's coins, one of its other loot by weight, and now and then a chart.
        private static string GivePouch(IsletTier tier, Humanoid fisher)
        {
            List<string> parts = new List<string>();
            Loot coins = null;
            List<Loot> others = new List<Loot>();
            float total = 0f;
            foreach (Loot loot in tier.Loot)
            {
                if (loot.Item == "Coins")
                {
                    coins = loot;
                }
                else
                {
                    others.Add(loot);
                    total += loot.Weight;
                }
            }

            if (coins != null)
            {
                // One third of a roll in [Min, Max], plus one. For example, Min 10 and Max 30 roll
                // 10 to 30 and give 4 to 11 coins, never zero.
                Give(fisher, "Coins", Random.Range(coins.Min, coins.Max + 1) / 3 + 1, parts);
            }

            // This is a weighted pick. If the tier has no loot besides coins, total is 0 and
            // nothing beyond the coins is given.
            float roll = Random.Range(0f, total);
            foreach (Loot loot in others)
            {
                roll -= loot.Weight;
                if (roll <= 0f)
                {
                    // The item is always given at its minimum amount.
                    Give(fisher, loot.Item, loot.Min, parts);
                    break;
                }
            }

            if (Random.value < ShardChance)
            {
                Give(fisher, "IoV_SeaChart", 1, parts);
            }

            return Texts.Get("iov_pouch_caught", string.Join(", ", parts.ToArray()));
        }

        // Into the inventory, or dropped at the fisher's feet when it is full.
        private static void Give(Humanoid fisher, string item, int amount, List<string> parts)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(item) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            // An unknown item or an amount of zero is skipped, and it is not listed in the message
            // either.
            if (drop == null || amount <= 0)
            {
                return;
            }

            Inventory inventory = fisher.GetInventory();
            if (inventory.CanAddItem(prefab, amount))
            {
                inventory.AddItem(prefab, amount);
            }
            else
            {
                GameObject dropped = UnityEngine.Object.Instantiate(prefab, fisher.transform.position + Vector3.up, Quaternion.identity);
                dropped.GetComponent<ItemDrop>().SetStack(amount);
            }

            parts.Add(Texts.Amount(amount, drop.m_itemData.m_shared.m_name));
        }

        // Told in the middle of the screen - or, during a catch, in place of the catch's own message.
        internal static void Say(Character to, string text)
        {
            if (to == null || string.IsNullOrEmpty(text))
            {
                return;
            }

            if (Localization.instance != null)
            {
                text = Localization.instance.Localize(text);
            }

            if (inCatch)
            {
                // Several finds at one catch are told together.
                pouchText = pouchText == null ? text : pouchText + "\n" + text;
                return;
            }

            to.Message(MessageHud.MessageType.Center, text, 0, null);
        }

        // A fish from a ground picked up by the local player: now and then a pouch instead of the fish.
        private static bool Taken(Fish fish, Humanoid character)
        {
            ZNetView nview = fish.GetComponent<ZNetView>();
            if (character == null || character != Player.m_localPlayer || nview == null || !nview.IsValid())
            {
                return false;
            }

            // Zero means the fish did not come from a ground. A value above the tier count is
            // rejected, so the index minus one is always valid.
            int index = nview.GetZDO().GetInt(GroundKey, 0);
            if (index <= 0 || index > IsletTier.All.Count)
            {
                return false;
            }

            // ItemDrop.Pickup and Fish.Pickup may both run for the same fish.
            if (nview.GetZDO().m_uid == lastTaken)
            {
                return false;
            }

            lastTaken = nview.GetZDO().m_uid;

            Plugin.Debug($"Fishing: {fish.name} from a {IsletTier.All[index - 1].Name} ground picked up at {fish.transform.position:F0}");

            // A story find takes precedence, and the fish stays a normal fish.
            if (Story.FromFish(fish, character))
            {
                return false;
            }

            // Only 5% of fish from a ground become a pouch.
            if (Random.value >= PouchChance)
            {
                return false;
            }

            string text = GivePouch(IsletTier.All[index - 1], character);
            Say(character, text);

            // Own it, or destroying it leaves it alive in the world.
            nview.ClaimOwnership();
            ZNetScene.instance.Destroy(fish.gameObject);
            Plugin.Debug($"Fishing: a pouch instead of a fish ({text})");
            return true;
        }

        [HarmonyPatch(typeof(FishingFloat), "Catch")]
        private static class CatchPatch
        {
            private static void Prefix()
            {
                // These flags are static, so Prefix and Postfix must pair up. A catch that throws
                // leaves inCatch set until the next catch.
                inCatch = true;
                pouchText = null;
            }

            private static void Postfix(ref string __result)
            {
                inCatch = false;
                if (pouchText != null)
                {
                    __result = pouchText;
                }

                pouchText = null;
            }
        }

        [HarmonyPatch(typeof(ItemDrop), "Pickup")]
        private static class ItemPickupPatch
        {
            private static bool Prefix(ItemDrop __instance, Humanoid character)
            {
                Fish fish = __instance != null ? __instance.GetComponent<Fish>() : null;
                // Returning false skips the original pickup, so the fish is not added to the
                // inventory as well.
                return fish == null || !Taken(fish, character);
            }
        }

        [HarmonyPatch(typeof(Fish), "Pickup")]
        private static class PickupPatch
        {
            private static bool Prefix(Fish __instance, Humanoid character, ref bool __result)
            {
                // A fish that has an ItemDrop is already handled by ItemPickupPatch.
                if (__instance == null || __instance.GetComponent<ItemDrop>() != null)
                {
                    return true;
                }

                if (!Taken(__instance, character))
                {
                    return true;
                }

                // The pickup is reported as done while the original is skipped.
                __result = true;
                return false;
            }
        }
    }
}
