/*
 * Builds the items, creatures, markers and rune stones of a multi-step island tale and drives that
 * tale through world-wide global keys. Register creates every prefab at load and stores the hashes
 * of the status effects it makes, which the damage and ship patches later check. Talk, given a
 * player and a trader, walks the ordered Steps table: the first step whose key is unset decides
 * whether a carried fragment is taken in exchange for that key and a lore page, or the step's map
 * is handed out. Using a map item is intercepted and sent as a routed RPC to the server, which
 * picks a placed location and answers with a pin position for the client to mark. Further Harmony
 * patches set a keeper's key on its death, wake a crew when the ash piece is picked, and scale or
 * skip damage while the stored effects are active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static class Story
    {
        /// <summary>
        /// Location prefab names. HiddenIslet and Arena both count as hidden in IsHidden, and a
        /// request for the Arena map also accepts a placed HiddenIslet.
        /// </summary>
        internal const string OldHarbour = "IoV_Story_OldHarbour";
        internal const string KetillIslet = "IoV_Story_Ketill";
        internal const string SigrunIslet = "IoV_Story_Sigrun";
        internal const string OrmrIslet = "IoV_Story_Ormr";
        internal const string DvergrHold = "IoV_Story_Dvergr";
        internal const string AshIslet = "IoV_Story_Ashes";
        /// <summary>
        /// HiddenIslet is not part of the Islets array below, unlike the other location names.
        /// </summary>
        internal const string HiddenIslet = "IoV_Story_Hidden";
        internal const string Arena = "IoV_Story_Arena";

        // The old tale's maps.
        internal const string Map1 = "IoV_StoryMap1";
        /// <summary>
        /// Map1 is handed out before the first step and leads to OldHarbour; Map2 to Map7 are
        /// handed by the steps, each leading to the islet where that step's own fragment is found.
        /// </summary>
        internal const string Map2 = "IoV_StoryMap2";
        internal const string Map3 = "IoV_StoryMap3";
        internal const string Map4 = "IoV_StoryMap4";
        internal const string Map5 = "IoV_StoryMap5";
        internal const string Map6 = "IoV_StoryMap6";
        internal const string Map7 = "IoV_StoryMap7";
        /// <summary>
        /// Fragments one to six, one per step: Piece1 drops from Ketill, Piece3 lies in Ormr's
        /// chest, Piece4 and Piece5 come from the story pickables, Piece6 drops from Hafdís, and
        /// Piece2 comes from fishing.
        /// </summary>
        internal const string Piece1 = "IoV_BrimPiece1";
        internal const string Piece2 = "IoV_BrimPiece2";
        internal const string Piece3 = "IoV_BrimPiece3";
        internal const string Piece4 = "IoV_BrimPiece4";
        internal const string Piece5 = "IoV_BrimPiece5";
        internal const string Piece6 = "IoV_BrimPiece6";
        /// <summary>
        /// The trinket given by Ending once the last fragment is handed in.
        /// </summary>
        internal const string BrimHeart = "IoV_BrimHeart";
        internal const string AshPiece = "IoV_Story_AshPiece";

        // The bosses.
        internal const string Grimr = "IoV_Grimr";
        internal const string OrmrBoss = "IoV_Ormr";
        internal const string Hafdis = "IoV_Hafdis";
        /// <summary>
        /// Names of invisible marker prefabs that Register builds and fits with the final stand and
        /// arena components.
        /// </summary>
        internal const string FinalStand = "IoV_Story_FinalStand";
        internal const string ArenaStand = "IoV_Story_ArenaStand";

        // Finds and gifts.
        internal const string BrimOil = "IoV_BrimOil";
        internal const string StormGlass = "IoV_StormGlass";
        internal const string GullFeather = "IoV_GullFeather";
        internal const string Harpoon = "IoV_BrimHarpoon";
        internal const string SerpentCharm = "IoV_SerpentCharm";
        internal const string AshTar = "IoV_AshTar";

        // Prefabs of the story.
        internal const string Ketill = "IoV_Ketill";
        /// <summary>
        /// Spawner name built by appending Ketill's prefab name, so it changes if Ketill is
        /// renamed.
        /// </summary>
        internal const string KetillSpawner = "IoV_Spawner_" + Ketill;
        internal const string OrmrChest = "IoV_Story_OrmrChest";
        internal const string OrmrGuard = "IoV_Spawner_OrmrGuard";
        internal const string RunePiece = "IoV_Story_RunePiece";
        internal const string SigrunWaters = "IoV_Story_SigrunWaters";

        /// <summary>
        /// Global key names, kept in the world through ZoneSystem: HarbourLit comes from the
        /// beacon, FirstTold from the first talk, the Done keys from handing in fragments and the
        /// Down keys from keeper deaths.
        /// </summary>
        internal const string HarbourLit = "iovstory_harbour_lit";
        internal const string FirstTold = "iovstory_first_told";
        internal const string KetillDone = "iovstory_ketill_done";
        internal const string SigrunDone = "iovstory_sigrun_done";
        internal const string OrmrDone = "iovstory_ormr_done";
        internal const string DvergrDone = "iovstory_dvergr_done";
        internal const string AshesDone = "iovstory_ashes_done";
        internal const string GrimrDown = "iovstory_grimr_down";
        internal const string OrmrDown = "iovstory_ormr_down";
        internal const string HafdisDown = "iovstory_hafdis_down";
        internal const string FinalDone = "iovstory_final_done";

        /// <summary>
        /// The seven tale locations; HiddenIslet is not listed.
        /// </summary>
        internal static readonly string[] Islets = new[]
        {
            OldHarbour, KetillIslet, SigrunIslet, OrmrIslet, DvergrHold, AshIslet, Arena
        };

        // The order of the tale.
        private class Step
        {
            /// <summary>
            /// Done is the key set once Piece is handed in; Map is handed out when the player lacks
            /// it; Lines prefixes the trader's give, done and wait lines; Lore prefixes the page
            /// label and its _text; Last starts the ending.
            /// </summary>
            internal string Done;
            internal string Piece;
            internal string Map;
            internal string Lines;
            internal string Lore;
            internal bool Last;
        }

        /// <summary>
        /// Order is binding: Talk and Reminder both stop at the first step whose Done key is unset,
        /// so the steps can only be completed in this order. The last step's key is FinalDone, the
        /// same key that makes Talk stop early.
        /// </summary>
        private static readonly Step[] Steps = new[]
        {
            new Step { Done = KetillDone, Piece = Piece1, Map = Map2,
                Lines = "iov_story_q2_", Lore = "iov_lore_ketill" },
            new Step { Done = SigrunDone, Piece = Piece2, Map = Map3,
                Lines = "iov_story_q3_", Lore = "iov_lore_sigrun" },
            new Step { Done = OrmrDone, Piece = Piece3, Map = Map4,
                Lines = "iov_story_q4_", Lore = "iov_lore_ormr" },
            new Step { Done = DvergrDone, Piece = Piece4, Map = Map5,
                Lines = "iov_story_q5_", Lore = "iov_lore_dvergr" },
            new Step { Done = AshesDone, Piece = Piece5, Map = Map6,
                Lines = "iov_story_q6_", Lore = "iov_lore_hafdis" },
            new Step { Done = FinalDone, Piece = Piece6, Map = Map7,
                Lines = "iov_story_q7_", Lore = "iov_lore_light", Last = true }
        };

        // The tale's maps: the item, the location it leads to, the pin's name and the item's text.
        private static readonly string[][] Maps = new[]
        {
            new[] { Map1, OldHarbour, "$iov_storypin1", "iov_storymap1" },
            new[] { Map2, KetillIslet, "$iov_storypin2", "iov_storymap2" },
            new[] { Map3, SigrunIslet, "$iov_storypin3", "iov_storymap3" },
            new[] { Map4, OrmrIslet, "$iov_storypin4", "iov_storymap4" },
            new[] { Map5, DvergrHold, "$iov_storypin5", "iov_storymap5" },
            new[] { Map6, AshIslet, "$iov_storypin6", "iov_storymap6" },
            new[] { Map7, Arena, "$iov_storypin7", "iov_storymap7" },
            new[] { "IoV_StoryMapGraveyard", "IoV_Story_Graveyard", "$iov_t3_pin", "iov_t3_map" },
            new[] { "IoV_StoryMapBrim", "IoV_Story_Spirits", "$iov_t4_pin", "iov_t4_map" }
        };

        // The bosses' bodies, their levels and health.
        internal class Keeper
        {
            /// <summary>
            /// Prefab is the new creature name and Body the vanilla creature it is cloned from.
            /// Down is the global key set on death, and Lines prefixes the keeper's text keys.
            /// </summary>
            internal string Prefab;
            internal string Body;
            internal string Name;
            internal int Level;
            /// <summary>
            /// Written into the clone's Character health at registration; Level is not applied
            /// anywhere in this class.
            /// </summary>
            internal float Health;
            internal string Down;
            internal string Lines;
            /// <summary>
            /// Filled during RegisterKeeper with the body's own faction, read before Hafdís is
            /// switched to Dverger, so for her it holds the faction she had before that change.
            /// </summary>
            internal Character.Faction Faction;
        }

        // The tale's rune stones, and the vanilla stone each is cloned from.
        internal static readonly string[][] Stones = new[]
        {
            new[] { "IoV_StoryStone_Harbour", "RuneStone_Meadows", "iov_stone_harbour" },
            new[] { "IoV_StoryStone_Ketill1", "RuneStone_Swamps", "iov_stone_ketill1" },
            new[] { "IoV_StoryStone_Ketill2", "RuneStone_Swamps", "iov_stone_ketill2" },
            new[] { "IoV_StoryStone_Ketill3", "RuneStone_Swamps", "iov_stone_ketill3" },
            new[] { "IoV_StoryStone_Sigrun1", "RuneStone_Plains", "iov_stone_sigrun1" },
            new[] { "IoV_StoryStone_Sigrun2", "RuneStone_Plains", "iov_stone_sigrun2" },
            new[] { "IoV_StoryStone_Sigrun3", "RuneStone_Plains", "iov_stone_sigrun3" },
            new[] { "IoV_StoryStone_Ormr1", "RuneStone_Mistlands", "iov_stone_ormr1" },
            new[] { "IoV_StoryStone_Ormr2", "RuneStone_Mistlands", "iov_stone_ormr2" },
            new[] { "IoV_StoryStone_Ormr3", "RuneStone_Mistlands", "iov_stone_ormr3" },
            new[] { "IoV_StoryStone_Hafdis1", "RuneStone_Ashlands", "iov_stone_hafdis1" },
            new[] { "IoV_StoryStone_Hafdis2", "RuneStone_Ashlands", "iov_stone_hafdis2" },
            new[] { "IoV_StoryStone_Hafdis3", "RuneStone_Ashlands", "iov_stone_hafdis3" },
            new[] { "IoV_StoryStone_Hidden", "RuneStone_DeepNorth", "iov_stone_hidden" }
        };

        /// <summary>
        /// The order here is the order in which NextKeeper offers the keepers.
        /// </summary>
        internal static readonly Keeper[] Keepers = new[]
        {
            new Keeper { Prefab = Grimr, Body = "JotunWarrior", Name = "$iov_grimr",
                Level = 2, Health = 1500f, Down = GrimrDown, Lines = "iov_grimr_" },
            new Keeper { Prefab = OrmrBoss, Body = "Fenring_Cultist", Name = "$iov_ormr",
                Level = 3, Health = 1200f, Down = OrmrDown, Lines = "iov_ormr_" },
            new Keeper { Prefab = Hafdis, Body = "FallenValkyrie", Name = "$iov_hafdis",
                Level = 2, Health = 2500f, Down = HafdisDown, Lines = "iov_hafdis_" }
        };

        /// <summary>
        /// Time of the last map request. Starting at -100 lets the first request through the
        /// 3-second throttle, and OnAnswer puts it back to -100 so the next map can be read at
        /// once.
        /// </summary>
        private static float waitingSince = -100f;

        /// <summary>
        /// Hashes of the effects made in Register; they stay 0 until Register runs, and each check
        /// treats 0 as "no effect".
        /// </summary>
        private static int calmEffect;
        private static int wardEffect;
        private static int heartEffect;
        private static int tarEffect;
        /// <summary>
        /// Fish caught in Sigrún's waters since the last fragment. It is held in memory only, so it
        /// restarts at 0 with every session.
        /// </summary>
        private static int fishCaught;

        /// <summary>
        /// True for the two locations treated as hidden; every other name, including null, gives
        /// false.
        /// </summary>
        internal static bool IsHidden(string prefabName)
        {
            return prefabName == HiddenIslet || prefabName == Arena;
        }

        internal static void Register()
        {
            // One hue shift, reused for every map item.
            var olive = Recolor.ToHue(0.09f, 0.30f, 1.35f);
            foreach (var map in Maps)
            {
                // Each map is a one-per-stack item weighing 0.1 built from the listed base items;
                // when the helper gives back null, that map is skipped.
                var map1 = SeafarerGear.Simple(map[0], new[] { "LeatherScraps", "TrollHide" }, map[3], 1, 0.1f, olive);
                if (map1 != null)
                {
                    // Set to Misc so that, like the fragments, the maps are kept as plain carried
                    // items.
                    map1.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                }
            }

            // One fragment per step, each with its own hue so the six can be told apart.
            Fragment(Piece1, "iov_piece1", Recolor.ToHue(0.13f, 0.75f, 1.25f));
            Fragment(Piece2, "iov_piece2", Recolor.ToHue(0.12f, 0.3f, 1.4f));
            Fragment(Piece3, "iov_piece3", Recolor.ToHue(0.75f, 0.35f, 0.55f));
            Fragment(Piece4, "iov_piece4", Recolor.ToHue(0.50f, 0.55f, 1.1f));
            Fragment(Piece5, "iov_piece5", Recolor.ToHue(0.03f, 0.8f, 0.9f));
            Fragment(Piece6, "iov_piece6", Recolor.ToHue(0.58f, 0.15f, 1.3f));

            // Brim oil is based on Honey, stacks to 10 and weighs 0.5.
            var oil = SeafarerGear.Simple(BrimOil, new[] { "Honey" }, "iov_brimoil", 10, 0.5f,
                Recolor.ToHue(0.07f, 0.8f, 0.7f));
            if (oil != null)
            {
                var shared = oil.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                // Food values and consume effect are cleared, turning the honey clone into a
                // material that cannot be eaten.
                shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = null;
            }
            SeafarerGear.Glow(BrimOil, new Color(1f, 0.62f, 0.28f), 2.2f, 1.5f, 2.6f);

            // Effects are made before their items, because Consumable takes the effect as the
            // item's consume effect and sets its icon.
            var calm = SeafarerGear.Effect("IoV_SE_StormGlass", "iov_se_calm");
            calm.m_ttl = 600f;
            Consumable(StormGlass, new[] { "Crystal" }, "iov_stormglass", 0.3f,
                Recolor.ToHue(0.55f, 0.5f, 1.1f), calm);
            SeafarerGear.Glow(StormGlass, new Color(0.6f, 0.82f, 1f), 1.6f, 0.9f, 1.2f);
            // The hash is kept for Calmed, which checks for this effect on the player.
            calmEffect = calm.NameHash();

            var tailwind = SeafarerGear.Effect("IoV_SE_Tailwind", "iov_se_tailwind");
            tailwind.m_ttl = 300f;
            // The tailwind carries only the SailingPower attribute for its 300 seconds; its hash
            // is not stored.
            tailwind.m_attributes = StatusEffect.StatusAttribute.SailingPower;
            Consumable(GullFeather, new[] { "Feathers" }, "iov_gullfeather", 0.1f,
                new Recolor.Shift(SeafarerGear.GullWhite), tailwind);

            // The harpoon is a clone of the chitin spear.
            var harpoon = SeafarerGear.Clone(Harpoon, new[] { "SpearChitin" }, "iov_harpoon",
                BossKit.Cast(new Color(0.62f, 0.66f, 0.68f), 0.4f, 0.95f));
            if (harpoon != null)
            {
                var shared = harpoon.ItemDrop.m_itemData.m_shared;
                // Pierce is raised by 30%: a pierce of 30 becomes 39. Zeroing the per-level damage
                // and capping quality at 1 means it never upgrades.
                shared.m_damages.m_pierce *= 1.3f;
                shared.m_damagesPerLevel = new HitData.DamageTypes();
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
            }

            var ward = SeafarerGear.Effect("IoV_SE_SerpentWard", "iov_se_serpentward");
            ward.m_ttl = 600f;
            Consumable(SerpentCharm, new[] { "SerpentScale" }, "iov_serpentcharm", 0.2f,
                Recolor.ToHue(0.45f, 0.5f, 0.9f), ward);
            wardEffect = ward.NameHash();

            var tar = SeafarerGear.Effect("IoV_SE_AshTar", "iov_se_ashtar");
            tar.m_ttl = 600f;
            Consumable(AshTar, new[] { "Tar" }, "iov_ashtar", 1f,
                Recolor.ToHue(0.04f, 0.7f, 0.55f), tar);
            SeafarerGear.Glow(AshTar, new Color(1f, 0.32f, 0.1f), 3f, 2.4f, 1.7f, 0.45f);
            tarEffect = tar.NameHash();

            // The heart's effect gives +0.3 swim speed and -0.3 swim stamina use; it is worn as
            // the trinket's equip effect, not consumed.
            var heart = SeafarerGear.Effect("IoV_SE_BrimHeart", "iov_se_brimheart");
            heart.m_swimSpeedModifier = 0.3f;
            heart.m_swimStaminaUseModifier = -0.3f;
            var trinket = SeafarerGear.Clone(BrimHeart,
                new[] { "TrinketChitinSwim", "TrinketSilverResist" }, "iov_brimheart",
                Recolor.ToHue(0.13f, 0.7f, 1.3f));
            if (trinket != null)
            {
                var shared = trinket.ItemDrop.m_itemData.m_shared;
                shared.m_equipStatusEffect = heart;
                shared.m_maxQuality = 1;
                // Unlike the fragments, the heart can go through portals.
                shared.m_teleportable = true;
                SeafarerGear.Reskin(trinket.ItemPrefab, shared, "TrinketSilverResist",
                    Recolor.ToHue(0.13f, 0.6f, 1.25f));

                // A small point light parented to the item prefab, 0.15 m above its origin, so
                // every dropped copy glows.
                var candle = new GameObject("IoV_HeartGlow");
                candle.transform.SetParent(trinket.ItemPrefab.transform, false);
                candle.transform.localPosition = Vector3.up * 0.15f;
                var glow = candle.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = new Color(1f, 0.85f, 0.55f);
                glow.range = 1.8f;
                glow.intensity = 0.9f;
                glow.shadows = LightShadows.None;
                glow.renderMode = LightRenderMode.ForcePixel;

                // The effect gets the trinket's icon only when the trinket was built; otherwise it
                // has none.
                heart.m_icon = trinket.ItemDrop.m_itemData.GetIcon();
            }
            // Hashed even when the trinket failed, so SerpentWarded can still test for it.
            heartEffect = heart.NameHash();

            // The foe holding the first fragment.
            RegisterKetill();

            // Ormr's islet: the chest and the guard around it.
            RegisterOrmrChest();
            // Spawner for Ormr's guard, with the same spawn arguments as Ketill's spawner.
            IsletPrefabs.AddSpawner("SeekerBrute", OrmrGuard, 2, 2, 0f, 0f, true, 30f);

            // The findable pickables.
            RegisterStoryPickable(RunePiece, Piece4, 40f, "Pickable_DvergrLantern");
            // The rune piece wakes creatures within 40 m when picked, the ash piece within 0 m;
            // the ash piece's crew is spawned by AshPiecePatch instead.
            RegisterStoryPickable(AshPiece, Piece5, 0f, "Pickable_DvergrLantern");

            // The three keepers: Grímr, Ormr and Hafdís.
            foreach (var keeper in Keepers)
            {
                // A keeper whose body is missing is logged and left out; the others still
                // register.
                RegisterKeeper(keeper);
            }

            // RegisterMarker returns the registered prefab, so the component added here is on the
            // prefab itself and comes with every spawned copy.
            RegisterMarker(FinalStand).AddComponent<IslandsOfValheim.FinalStand>();
            RegisterMarker(ArenaStand).AddComponent<FinalArena>();

            RegisterMarker(SigrunWaters).AddComponent<SigrunWatersMarker>();

            foreach (var stone in Stones)
            {
                // Each row gives the new name, the vanilla stone to clone and the text token.
                RegisterStone(stone[0], stone[1], stone[2]);
            }
        }

        /// <summary>
        /// Builds a fragment from two base items: one per stack, weight 0.5.
        /// </summary>
        private static void Fragment(string name, string token, Recolor.Shift shift)
        {
            var item = SeafarerGear.Simple(name, new[] { "Thunderstone", "AmberPearl" }, token, 1, 0.5f, shift);
            if (item == null)
            {
                return;
            }
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // Fragments cannot be teleported, so each one has to be carried back by ship.
            shared.m_teleportable = false;
        }

        /// <summary>
        /// Stacks to 10 and strips any food values from the base item, so eating the clone only
        /// applies the given effect.
        /// </summary>
        private static void Consumable(string name, string[] bases, string token, float weight,
            Recolor.Shift shift, SE_Stats effect)
        {
            var item = SeafarerGear.Simple(name, bases, token, 10, weight, shift);
            if (item == null)
            {
                return;
            }
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
            shared.m_consumeStatusEffect = effect;
            // Needs the item to exist: when it failed, the effect keeps no icon and is not
            // attached to anything.
            effect.m_icon = item.ItemDrop.m_itemData.GetIcon();
        }

        // Ketill's remnant: an elite draugr.
        private static void RegisterKetill()
        {
            // Without the elite draugr, neither Ketill nor its spawner is registered, so the first
            // fragment cannot drop.
            if (PrefabManager.Instance.GetPrefab("Draugr_Elite") == null)
            {
                return;
            }
            var prefab = PrefabManager.Instance.CreateClonedPrefab(Ketill, "Draugr_Elite");
            var humanoid = prefab.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = "$iov_ketill";
                humanoid.m_boss = true;
                // An empty boss event means no boss event is tied to Ketill, while m_boss still
                // marks him as a boss.
                humanoid.m_bossEvent = "";
            }
            KetillBoss.Setup(prefab);
            var drop = prefab.GetComponent<CharacterDrop>();
            var fragment = PrefabManager.Instance.GetPrefab(Piece1);
            if (drop != null && fragment != null)
            {
                // A certain drop of exactly one Piece1, unaffected by Ketill's level.
                var drops = new CharacterDrop.Drop();
                drops.m_prefab = fragment;
                drops.m_amountMin = drops.m_amountMax = 1;
                drops.m_chance = 1f;
                drops.m_levelMultiplier = false;
                drop.m_drops.Add(drops);
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            // The spawner is added after the prefab it refers to has been registered.
            IsletPrefabs.AddSpawner(Ketill, KetillSpawner, 2, 2, 0f, 0f, true, 30f);
        }

        private static void RegisterOrmrChest()
        {
            // The chest falls back to the meadows chest when the dvergr tower chest is missing;
            // without the fragment or either chest, nothing is registered.
            var fragment = PrefabManager.Instance.GetPrefab(Piece3);
            var coins = PrefabManager.Instance.GetPrefab("Coins");
            // The dvergr tower's chest, or the meadows' one where it is missing.
            var original = PrefabManager.Instance.GetPrefab("TreasureChest_dvergrtower") != null
                ? "TreasureChest_dvergrtower" : "TreasureChest_meadows";
            if (fragment == null || PrefabManager.Instance.GetPrefab(original) == null)
            {
                return;
            }
            var prefab = PrefabManager.Instance.CreateClonedPrefab(OrmrChest, original);
            var container = prefab.GetComponent<Container>();
            container.m_name = "$iov_ormrchest";
            // The chest can be opened inside another player's ward.
            container.m_checkGuardStone = false;
            var drops = new DropTable();
            drops.m_dropChance = 1f;
            // With oneOfEach and dropMin equal to dropMax equal to the entry count, every entry
            // drops once: the fragment and 80–140 coins, or just the fragment when Coins is
            // missing.
            drops.m_oneOfEach = true;
            drops.m_drops = new List<DropTable.DropData>();
            drops.m_drops.Add(new DropTable.DropData { m_item = fragment, m_stackMin = 1, m_stackMax = 1, m_weight = 1f });
            if (coins != null)
            {
                drops.m_drops.Add(new DropTable.DropData { m_item = coins, m_stackMin = 80, m_stackMax = 140, m_weight = 1f });
            }
            drops.m_dropMin = drops.m_dropMax = drops.m_drops.Count;
            container.m_defaultItems = drops;

            var piece = prefab.GetComponent<Piece>();
            if (piece != null)
            {
                // The chest cannot be removed, so the fragment inside cannot be lost that way.
                piece.m_canBeRemoved = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        // A pickable made from an item's own prefab, stripped.
        private static void RegisterStoryPickable(string name, string piece, float aggravate,
            string effectsFrom)
        {
            // The fragment item must already exist, so Fragment has to run before this.
            var item = PrefabManager.Instance.GetPrefab(piece);
            if (item == null)
            {
                return;
            }
            // The pickable is a clone of the fragment itself, so it looks like the item it hands
            // out.
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, piece);
            // Floating, ItemDrop and ZSyncTransform are removed so the clone is no longer an item
            // that can be picked up or that drifts and syncs its position.
            foreach (var floating in prefab.GetComponentsInChildren<Floating>(true))
            {
                UnityEngine.Object.DestroyImmediate(floating);
            }
            foreach (var drop in prefab.GetComponentsInChildren<ItemDrop>(true))
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }
            foreach (var zsync in prefab.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(zsync);
            }
            // The clone's physics are stripped: pickables stand still.
            foreach (var body in prefab.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(body);
            }
            var view = prefab.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent, so a picked piece keeps its state in the saved world.
                view.m_persistent = true;
            }
            var pickable = prefab.AddComponent<Pickable>();
            pickable.m_itemPrefab = item;
            pickable.m_amount = 1;
            pickable.m_dontScale = true;
            // No respawn and a single copy: each placed pickable gives its fragment once.
            pickable.m_respawnTimeMinutes = 0f;
            pickable.m_aggravateRange = aggravate;
            pickable.m_defaultEnabled = true;
            pickable.m_useInteractAnimation = true;

            // The pick effects of another pickable.
            var effects = PrefabManager.Instance.GetPrefab(effectsFrom);
            var model = effects != null ? effects.GetComponent<Pickable>() : null;
            if (model != null)
            {
                // Only the pick effects are copied; when the model pickable is missing, picking
                // plays none.
                pickable.m_pickEffector = model.m_pickEffector;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private static void RegisterKeeper(Keeper keeper)
        {
            // A missing body leaves the keeper unregistered; NextKeeper checks the prefab, so it
            // skips that keeper too.
            if (PrefabManager.Instance.GetPrefab(keeper.Body) == null)
            {
                Plugin.Log.LogWarning(keeper.Body + " not found: " + keeper.Prefab
                    + " is left out, and the hidden islet's fights skip it.");
                return;
            }

            var prefab = PrefabManager.Instance.CreateClonedPrefab(keeper.Prefab, keeper.Body);
            var humanoid = prefab.GetComponent<Humanoid>();
            var character = prefab.GetComponent<Character>();
            // Without a Character nothing is registered, and the clone is not added.
            if (character == null)
            {
                return;
            }
            character.m_name = keeper.Name;
            character.m_boss = true;
            character.m_bossEvent = "";
            // Sets the base health from the table, for example 2500 for Hafdís.
            character.m_health = keeper.Health;

            // Read before the Hafdís branch changes it, so Keeper.Faction records the body's
            // original faction.
            keeper.Faction = character.m_faction;

            var ai = prefab.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Empty spawn and death messages keep the vanilla creature's texts from showing.
                ai.m_spawnMessage = "";
                ai.m_deathMessage = "";
            }
            if (keeper.Prefab == Hafdis)
            {
                // Hafdís joins the Dverger faction and can be aggravated.
                character.m_faction = Character.Faction.Dverger;
                if (ai != null)
                {
                    ai.m_aggravatable = true;
                    Plugin.Debug("Hafdís flies at " + ai.m_flyAltitudeMin + "-" + ai.m_flyAltitudeMax + " m in vanilla");
                    // Flight height is only ever lowered: a body flying at 10–20 m would fly at
                    // 3–7 m, one already below those caps keeps its values.
                    ai.m_flyAltitudeMin = Mathf.Min(ai.m_flyAltitudeMin, 3f);
                    ai.m_flyAltitudeMax = Mathf.Min(ai.m_flyAltitudeMax, 7f);
                }
                // Hafdís drops the last fragment.
                var drop = prefab.GetComponent<CharacterDrop>();
                // Hafdís drops exactly one Piece6, unaffected by her level.
                var fragment = PrefabManager.Instance.GetPrefab(Piece6);
                if (drop != null && fragment != null)
                {
                    var drops = new CharacterDrop.Drop();
                    drops.m_prefab = fragment;
                    drops.m_amountMin = drops.m_amountMax = 1;
                    drops.m_chance = 1f;
                    drops.m_levelMultiplier = false;
                    drop.m_drops.Add(drops);
                }
            }
            if (keeper.Prefab == Grimr)
            {
                // Each keeper gets its own fight setup before the prefab is registered.
                GrimrBoss.Setup(prefab);
            }
            if (keeper.Prefab == OrmrBoss)
            {
                OrmrBossFight.Setup(prefab);
            }
            if (keeper.Prefab == Hafdis)
            {
                HafdisBoss.Setup(prefab);
            }

            Plugin.Debug("Keeper " + keeper.Prefab + " made from " + keeper.Body
                + (humanoid != null ? " (humanoid)" : ""));
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        private static GameObject RegisterMarker(string name)
        {
            // An empty networked prefab; removing the mesh, filter and collider makes it invisible
            // and lets it block nothing.
            var prefab = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(prefab.GetComponent<Collider>());
            // Persistent, so placed markers stay in the saved world.
            prefab.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            return prefab;
        }

        // A vanilla rune stone with another inscription.
        private static void RegisterStone(string name, string vanilla, string token)
        {
            // A missing vanilla stone falls back to the meadows stone; if that is missing too, the
            // stone is not made.
            if (PrefabManager.Instance.GetPrefab(vanilla) == null)
            {
                vanilla = "RuneStone_Meadows";
            }
            if (PrefabManager.Instance.GetPrefab(vanilla) == null)
            {
                return;
            }
            var prefab = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            // The StaticPhysics components are removed from the clone.
            foreach (var physics in prefab.GetComponentsInChildren<StaticPhysics>(true))
            {
                UnityEngine.Object.DestroyImmediate(physics);
            }
            var stone = prefab.GetComponentInChildren<RuneStone>(true);
            if (stone != null)
            {
                if (stone.m_randomTexts != null)
                {
                    // Clearing the random texts leaves only the inscription set below.
                    stone.m_randomTexts.Clear();
                }
                // Label and topic share the same key; the text is the token itself, all as $
                // localisation keys.
                stone.m_label = "$" + token + "_label";
                stone.m_topic = "$" + token + "_label";
                stone.m_text = "$" + token;
                stone.m_locationName = "";
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
        }

        // ---- global keys ----

        internal static bool Key(string key)
        {
            // False whenever there is no ZoneSystem, for example before a world has loaded.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        internal static void Set(string key)
        {
            // Sets the key only if it is unset and a ZoneSystem exists; the debug line is written
            // either way.
            if (ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(key))
            {
                ZoneSystem.instance.SetGlobalKey(key);
            }
            Plugin.Debug("Story: " + key);
        }

        // ---- inventory ----

        internal static bool Has(Player player, string prefab)
        {
            return Find(player, prefab) != null;
        }

        private static ItemDrop.ItemData Find(Player player, string prefab)
        {
            // Matches by the item's shared name, so any carried item with the same name counts as
            // the prefab.
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null)
            {
                return null;
            }
            return player.GetInventory().GetItem(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        // Hands an item over and returns its name, or null when none could be made.
        private static string Hand(Player player, string prefab)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null)
            {
                return null;
            }
            var inventory = player.GetInventory();
            // When the inventory is full, the item is spawned 1 m above the player instead.
            if (inventory.CanAddItem(item, 1))
            {
                inventory.AddItem(item, 1);
            }
            else
            {
                UnityEngine.Object.Instantiate(item, player.transform.position + Vector3.up, Quaternion.identity);
            }
            // The name is returned in both cases, so Give reports the item as received even when
            // it was dropped.
            return item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        internal static void Give(Player player, string prefab)
        {
            var name = Hand(player, prefab);
            if (name != null)
            {
                // Shows the received message only when the prefab was found.
                player.Message(MessageHud.MessageType.Center, Texts.Get("iov_story_received", name));
            }
        }

        // ---- the tale's pages ----

        // A wandering player learns the pages of the tale as they are earned.
        private static void LearnPages(Player player)
        {
            // Re-adds every page whose key is already set in the world, so a player who was absent
            // when a step was done still learns it.
            if (Key(FirstTold))
            {
                player.AddKnownText("$iov_lore_brim", "$iov_lore_brim_text");
            }
            foreach (var step in Steps)
            {
                if (Key(step.Done))
                {
                    player.AddKnownText("$" + step.Lore, "$" + step.Lore + "_text");
                }
            }
        }

        internal static void Tell(Player player, string label, string text)
        {
            // The page is learned even when no viewer is open to show it.
            player.AddKnownText(label, text);
            if (TextViewer.instance != null)
            {
                TextViewer.instance.ShowText(TextViewer.Style.Normal, label, text, true);
            }
        }

        // ---- the harbour ----

        private static readonly string[] Crew = new[]
        {
            "Charred_Melee", "Charred_Melee", "Charred_Archer", "Charred_Mage"
        };

        /// <summary>
        /// True when the trader handled the conversation (said a line, gave or took something);
        /// false when there was nothing to do.
        /// </summary>
        internal static bool Talk(Player player, SeaTraderNpc npc)
        {
            LearnPages(player);
            // Once the tale is over, the trader has nothing more to say about it.
            if (Key(FinalDone))
            {
                return false;
            }

            if (!Key(FirstTold))
            {
                // The first phase: a lit harbour beacon completes it and hands Map2; otherwise
                // Map1 is given until the player carries it.
                if (Key(HarbourLit))
                {
                    npc.Say("$iov_story_q1_done");
                    Set(FirstTold);
                    Tell(player, "$iov_lore_brim", "$iov_lore_brim_text");
                    Give(player, Map2);
                    return true;
                }
                if (!Has(player, Map1))
                {
                    npc.Say("$iov_story_q1_give");
                    Give(player, Map1);
                    return true;
                }
                // False while the player holds Map1 and the beacon is still unlit.
                return false;
            }

            // Only the first step whose key is unset is considered; the loop returns in every
            // branch of that step.
            foreach (var step in Steps)
            {
                if (Key(step.Done))
                {
                    continue;
                }
                // Handing in removes one fragment, sets the step's key and shows its page.
                var piece = Find(player, step.Piece);
                if (piece != null)
                {
                    player.GetInventory().RemoveOneItem(piece);
                    npc.Say("$" + step.Lines + "done");
                    Set(step.Done);
                    if (step.Last)
                    {
                        player.AddKnownText("$" + step.Lore, "$" + step.Lore + "_text");
                        // For the last step the trader is held and the ending runs; its page is
                        // learned but shown later by Ending.
                        npc.Hold();
                        Plugin.Instance.StartCoroutine(Ending(player, npc, "$" + step.Lore));
                        Plugin.Debug("Story: the tale is told");
                    }
                    else
                    {
                        Tell(player, "$" + step.Lore, "$" + step.Lore + "_text");
                    }
                    return true;
                }
                // A player without the fragment is given the step's map if they lack it.
                if (!Has(player, step.Map))
                {
                    npc.Say("$" + step.Lines + "give");
                    Give(player, step.Map);
                    return true;
                }
                // The player has the map but not the fragment: nothing to do yet.
                return false;
            }
            return false;
        }

        // The end of the tale: a light over the trader, who leaves, and then the gift.
        private static System.Collections.IEnumerator Ending(Player player, SeaTraderNpc npc,
            string lore)
        {
            // Timeline: the beam after 3 s, the trader leaves after 12 s and the heart is given
            // after 15 s; each step checks that its object still exists.
            yield return new WaitForSeconds(3f);
            if (npc != null)
            {
                LightBeam.Over(npc.transform.position, 15f);
            }
            yield return new WaitForSeconds(9f);
            if (npc != null)
            {
                npc.Leave(true);
            }
            yield return new WaitForSeconds(3f);
            if (player != null)
            {
                Give(player, BrimHeart);
                if (TextViewer.instance != null)
                {
                    TextViewer.instance.ShowText(TextViewer.Style.Normal, lore, lore + "_text", true);
                }
            }
        }

        internal static string Reminder()
        {
            // Follows the same order as Talk: the first unset key picks the wait line, and once
            // all are set the later line is used.
            if (!Key(FirstTold))
            {
                return "$iov_story_q1_wait";
            }
            foreach (var step in Steps)
            {
                if (!Key(step.Done))
                {
                    return "$" + step.Lines + "wait";
                }
            }
            return "$iov_story_later";
        }

        internal static bool InOldHarbour(Vector3 point)
        {
            return InLocation(point, OldHarbour);
        }

        private static bool InLocation(Vector3 point, string location)
        {
            // Compares the location's prefab name at the point with the given name; false when no
            // location is found.
            var found = Location.GetLocation(point);
            return found != null && Utils.GetPrefabName(found.gameObject) == location;
        }

        internal static void HarbourBeaconLit(Vector3 beacon)
        {
            // Sets the key once; only a local player within 60 m of the beacon sees the message.
            if (Key(HarbourLit))
            {
                return;
            }
            Set(HarbourLit);
            var player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(player.transform.position, beacon) < 60f)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$iov_story_lit");
            }
        }

        // ---- the chart ----

        private const float FishChance = 0.35f;
        /// <summary>
        /// A fish from Sigrún's waters gives the fragment with chance 0.35, and the third fish
        /// always does.
        /// </summary>
        private const int FishAtMost = 3;

        // A fish caught in Sigrún's waters may carry her fragment.
        internal static bool FromFish(Fish fish, Humanoid fisher)
        {
            // Only the local player's catches count.
            var player = fisher as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            // Sigrún's waters: near their marker or on her islet.
            var water = SigrunWatersMarker.Near(fish.transform.position)
                || InLocation(player.transform.position, SigrunIslet)
                || InLocation(fish.transform.position, SigrunIslet);
            if (!water)
            {
                return false;
            }
            bool yours;
            // When SigrunsNecklace handles the catch, its answer is returned and the fragment
            // logic below is skipped.
            if (SigrunsNecklace.Caught(fish, player, out yours))
            {
                return yours;
            }
            // No second fragment while it is carried or already handed in.
            if (Key(SigrunDone) || Has(player, Piece2))
            {
                Plugin.Debug("Story: a fish from Sigrún's waters, but her fragment "
                    + (Key(SigrunDone) ? "is already with Sævar" : "is already in your bag"));
                return false;
            }
            // Trace: the first and second fish each pass the check only when the random value is
            // below 0.35; on the third, fishCaught is 3, 3 < 3 fails and the fragment is handed.
            fishCaught += 1;
            Plugin.Debug("Story: fish " + fishCaught + " from Sigrún's waters");
            if (fishCaught < FishAtMost && UnityEngine.Random.value >= FishChance)
            {
                return false;
            }
            // Reset so the count starts again for any later fragment.
            fishCaught = 0;
            var name = Hand(player, Piece2);
            if (name != null)
            {
                IsletFishing.Say(player, Texts.Get("iov_story_swallowed", name));
            }
            Plugin.Debug("Story: the fish had Sigrún's fragment");
            // True once the fragment has been handed to the player.
            return true;
        }

        internal static bool IsMap(ItemDrop.ItemData item)
        {
            return MapOf(item) != null;
        }

        private static string[] MapOf(ItemDrop.ItemData item)
        {
            // Compares the drop prefab's name with each map item; null for an item without one.
            if (item == null || item.m_dropPrefab == null)
            {
                return null;
            }
            foreach (var map in Maps)
            {
                if (item.m_dropPrefab.name == map[0])
                {
                    return map;
                }
            }
            return null;
        }

        // Asks the server's copy of the world where a map leads: every copy of a
        // location carries the same name, only one of them is placed.
        private const string RequestRpc = "IoV_StoryMapRequest";
        /// <summary>
        /// Names of the two routed RPCs, registered on every peer in Game.Start.
        /// </summary>
        private const string AnswerRpc = "IoV_StoryMapAnswer";

        private static void OnRequest(long sender, ZPackage request)
        {
            // Only the server answers; every other peer ignores the request.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
            {
                return;
            }
            var asked = request.ReadString();
            var from = request.ReadVector3();
            string[] map = null;
            // Finds the Maps row for the asked item; an unknown item gets no answer at all.
            foreach (var candidate in Maps)
            {
                if (candidate[0] == asked)
                {
                    map = candidate;
                }
            }
            if (map == null)
            {
                return;
            }
            var found = false;
            var where = new ZoneSystem.LocationInstance();
            // Among matching locations, a placed one wins over an unplaced one, and among equals
            // the one nearer the asking player wins; the first match is kept only until a better
            // one is seen.
            foreach (var placed in ZoneSystem.instance.GetLocationList())
            {
                if (placed.m_location == null)
                {
                    continue;
                }
                var name = placed.m_location.m_prefabName;
                // The Arena map also accepts a HiddenIslet location.
                if (name != map[1] && !(map[1] == Arena && name == HiddenIslet))
                {
                    continue;
                }
                // Several copies of a tale's islet may stand in the world: the one the
                // map leads to is the placed one closest to the player.
                if (!found || (placed.m_placed && !where.m_placed)
                    || (placed.m_placed == where.m_placed && Commands.Distance(placed, from) < Commands.Distance(where, from)))
                {
                    where = placed;
                }
                found = true;
            }
            var answer = new ZPackage();
            answer.Write(asked);
            answer.Write(found);
            if (found)
            {
                // The pin lies 70 m off the islet, in a direction given by its name.
                var angle = (StringExtensionMethods.GetStableHashCode(map[1]) & 0xffff) / 65535f
                    * Mathf.PI * 2f;
                var offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 70f;
                answer.Write(where.m_position + offset);
            }
            // The answer goes back only to the asking peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        }

        private static void OnAnswer(long sender, ZPackage answer)
        {
            // Any answer clears the throttle, so another map can be read at once.
            waitingSince = -100f;
            var which = answer.ReadString();
            var player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null)
            {
                return;
            }
            if (!answer.ReadBool())
            {
                // Reports that no such islet exists in this world.
                player.Message(MessageHud.MessageType.Center, "$iov_story_nomap");
                return;
            }
            var where = answer.ReadVector3();
            var name = "";
            // The pin name comes from the Maps row; an unknown item gives an empty name.
            foreach (var candidate in Maps)
            {
                if (candidate[0] == which)
                {
                    name = candidate[2];
                }
            }
            // No second pin is added where one already stands.
            if (!SeaChart.HasPin(where))
            {
                Minimap.instance.DiscoverLocation(where, Minimap.PinType.Icon3, name, false);
            }
            player.Message(MessageHud.MessageType.Center, "$iov_story_mapped");
            // The inventory is closed first, and the map opens a moment later.
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            Plugin.Instance.StartCoroutine(ShowLater(where));
        }

        // Opens the map at the pin a moment later, once the inventory is closed.
        private static System.Collections.IEnumerator ShowLater(Vector3 where)
        {
            // Waits 0.3 s, and opens the map only if the inventory is still closed.
            yield return new WaitForSeconds(0.3f);
            if (Minimap.instance != null && !InventoryGui.IsVisible())
            {
                Minimap.instance.ShowPointOnMap(where);
            }
        }

        internal static bool CarriesPiece(Player player)
        {
            // Checks fragments one to six only; the maps and the heart do not count.
            foreach (var step in Steps)
            {
                if (Has(player, step.Piece))
                {
                    return true;
                }
            }
            return false;
        }

        // Reading a map asks the server where its islet stands; the answer adds the
        // pin and opens the map.
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UseMapPatch
        {
            /// <summary>
            /// Any non-map item is passed through to the vanilla UseItem.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                var map = MapOf(item);
                if (map == null)
                {
                    return true;
                }
                // Only the local player sends a request, at most once every 3 s.
                if (__instance == Player.m_localPlayer
                    && Time.time - waitingSince > 3f
                    && ZRoutedRpc.instance != null)
                {
                    waitingSince = Time.time;
                    var request = new ZPackage();
                    request.Write(map[0]);
                    request.Write(__instance.transform.position);
                    // The request carries the map's item name and the player's position, which the
                    // server uses to choose the nearest location.
                    ZRoutedRpc.instance.InvokeRoutedRPC(SeaChart.ServerPeer(), RequestRpc, request);
                }
                // Returning false skips the vanilla UseItem for every map, whoever uses it, so
                // maps are never consumed or equipped.
                return false;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                // Both handlers are registered on every peer; OnRequest itself returns unless it
                // runs on the server.
                ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
            }
        }

        // ---- Hafdís ----

        private static readonly System.Reflection.FieldInfo pickedField =
            AccessTools.Field(typeof(Pickable), "m_picked");

        // Picking up the ash piece wakes Hafdís's crew around it.
        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class AshPiecePatch
        {
            /// <summary>
            /// The state is read before Interact runs, so it is true only for a first, non-repeated
            /// interaction with an unpicked ash piece.
            /// </summary>
            private static void Prefix(Pickable __instance, bool repeat, out bool __state)
            {
                __state = !repeat
                    && Utils.GetPrefabName(__instance.gameObject) == AshPiece
                    && pickedField != null && !(bool)pickedField.GetValue(__instance);
            }

            /// <summary>
            /// Only the local player who picked it up wakes the crew, so it is spawned once.
            /// </summary>
            private static void Postfix(Pickable __instance, Humanoid character, bool __state)
            {
                if (!__state || character != Player.m_localPlayer || ZNetScene.instance == null)
                {
                    return;
                }
                var at = __instance.transform.position;
                for (var i = 0; i < Crew.Length; i++)
                {
                    var prefab = ZNetScene.instance.GetPrefab(Crew[i]);
                    if (prefab == null)
                    {
                        continue;
                    }
                    // The four crew stand at 45°, 135°, 225° and 315°, 5 m out and 1.5 m up, each
                    // facing the piece.
                    var angle = (i * 90f + 45f) * Mathf.Deg2Rad;
                    var spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f + Vector3.up * 1.5f;
                    var instance = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.LookRotation(at - spot));
                    var individual = instance.GetComponent<Character>();
                    if (individual != null)
                    {
                        // Each crew member is set to level 2.
                        individual.SetLevel(2);
                    }
                }
                character.Message(MessageHud.MessageType.Center, "$iov_story_ashes");
                Plugin.Debug("Story: Hafdís's crew wakes");
            }
        }

        // A keeper's death sets its key and tells the final stand.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class KeeperDeathPatch
        {
            /// <summary>
            /// Runs for every death; only characters made from a keeper prefab go further.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                var keeper = KeeperOf(__instance);
                if (keeper == null)
                {
                    return;
                }
                Set(keeper.Down);
                // The final stand is told of every keeper death.
                IslandsOfValheim.FinalStand.Fallen();
                var player = Player.m_localPlayer;
                // Only a local player within 60 m sees the keeper's last words.
                if (player != null && Vector3.Distance(player.transform.position, __instance.transform.position) < 60f)
                {
                    player.Message(MessageHud.MessageType.Center, Texts.Get("iov_story_says", keeper.Name, "$" + keeper.Lines + "death"));
                }
            }
        }

        internal static Keeper KeeperOf(Character character)
        {
            if (character == null)
            {
                return null;
            }
            // Matched by prefab name, so only spawned copies of the keeper prefabs are found.
            var name = Utils.GetPrefabName(character.gameObject);
            foreach (var keeper in Keepers)
            {
                if (keeper.Prefab == name)
                {
                    return keeper;
                }
            }
            return null;
        }

        // The first keeper that is not yet down and whose prefab exists.
        internal static Keeper NextKeeper()
        {
            // Keepers come in table order, Grímr, Ormr, then Hafdís; null once all are down or
            // missing.
            foreach (var keeper in Keepers)
            {
                if (!Key(keeper.Down) && PrefabManager.Instance.GetPrefab(keeper.Prefab) != null)
                {
                    return keeper;
                }
            }
            return null;
        }

        // A keeper's hits push the local player only a quarter as far.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class KeeperPushPatch
        {
            /// <summary>
            /// Applies when the local player is hit by a keeper.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance != Player.m_localPlayer
                    || KeeperOf(hit.GetAttacker()) == null)
                {
                    return;
                }
                // The push force is cut to a quarter: a push of 100 becomes 25.
                hit.m_pushForce *= 0.25f;
            }
        }

        // The serpent charm or the Brim's heart halves a serpent's hits on the wearer.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class SerpentWardPatch
        {
            /// <summary>
            /// Only for the local player, and only while the charm or heart effect is active.
            /// </summary>
            private static void Prefix(Character __instance, HitData hit)
            {
                var player = __instance as Player;
                if (player == null || player != Player.m_localPlayer || hit == null
                    || !SerpentWarded(player))
                {
                    return;
                }
                var attacker = hit.GetAttacker();
                // Serpents are recognised by their name token, and their hit is halved; the charm
                // and heart together still halve it only once.
                if (attacker != null && attacker.m_name == "$enemy_serpent")
                {
                    hit.ApplyModifier(0.5f);
                }
            }
        }

        [HarmonyPatch(typeof(Ship), "TakeAshlandsDamage")]
        private static class AshTarPatch
        {
            /// <summary>
            /// Returning false skips the Ashlands damage to the local player's own ship while the
            /// tar effect is active; every other ship and every other case takes damage as usual.
            /// </summary>
            private static bool Prefix(Ship __instance)
            {
                var player = Player.m_localPlayer;
                return player == null || tarEffect == 0
                    || Ship.GetLocalShip() != __instance
                    || !player.GetSEMan().HaveStatusEffect(tarEffect);
            }
        }

        internal static bool Calmed(Player player)
        {
            // False before Register has stored the calm effect's hash.
            return calmEffect != 0 && player.GetSEMan().HaveStatusEffect(calmEffect);
        }

        internal static bool SerpentWarded(Player player)
        {
            // Either the charm's effect or the heart's equip effect counts as a ward.
            var seMan = player.GetSEMan();
            return (wardEffect != 0 && seMan.HaveStatusEffect(wardEffect))
                || (heartEffect != 0 && seMan.HaveStatusEffect(heartEffect));
        }
    }
}
