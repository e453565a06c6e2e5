/*
 * Drives the islands' story quest: it registers the quest items, bosses, chests, pickables,
 * markers and rune stones, and it tracks progress through world global keys. Talking to the trader
 * (Talk) checks those keys in a fixed order. It hands out the map for the current step and takes
 * in that step's fragment; the last step runs the timed Ending that gives the Heart of the Sea.
 * Using a story map sends a request to the server (OnRequest), which picks the best matching
 * location and answers with a pin point; OnAnswer pins it, uses up the map and records where it
 * pointed so NeedsMap can later tell whether a new copy is needed. Fragments that were found but
 * never returned are tracked by day in extra global keys, and Talk gives them again on a later
 * day; Harmony patches add the consumables' effects, boss deaths and the ash pickable's ambush.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Collections;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    internal static class Story
    {
        /// <summary>
        /// Location prefab names of the story islets; OnRequest and InLocation compare them against
        /// placed location prefab names.
        /// </summary>
        internal const string OldHarbour = "IoV_Story_OldHarbour";
        internal const string KetillIslet = "IoV_Story_Ketill";
        internal const string SigrunIslet = "IoV_Story_Sigrun";
        internal const string OrmrIslet = "IoV_Story_Ormr";
        internal const string DvergrHold = "IoV_Story_Dvergr";
        internal const string AshIslet = "IoV_Story_Ashes";
        internal const string HiddenIslet = "IoV_Story_Hidden";
        internal const string Arena = "IoV_Story_Arena";

        /// <summary>
        /// Item prefab names of the story maps, one per islet in the order of Islets; Maps ties
        /// each one to its location.
        /// </summary>
        internal const string Map1 = "IoV_StoryMap1";
        internal const string Map2 = "IoV_StoryMap2";
        internal const string Map3 = "IoV_StoryMap3";
        internal const string Map4 = "IoV_StoryMap4";
        internal const string Map5 = "IoV_StoryMap5";
        internal const string Map6 = "IoV_StoryMap6";
        internal const string Map7 = "IoV_StoryMap7";

        /// <summary>
        /// Item prefab names of the six fragments, one per entry of Steps, plus the Heart reward
        /// and the ash pickable.
        /// </summary>
        internal const string Piece1 = "IoV_BrimPiece1";
        internal const string Piece2 = "IoV_BrimPiece2";
        internal const string Piece3 = "IoV_BrimPiece3";
        internal const string Piece4 = "IoV_BrimPiece4";
        internal const string Piece5 = "IoV_BrimPiece5";
        internal const string Piece6 = "IoV_BrimPiece6";
        internal const string BrimHeart = "IoV_BrimHeart";
        internal const string AshPiece = "IoV_Story_AshPiece";

        /// <summary>
        /// The three keeper bosses and the two marker prefabs that carry the final fight
        /// components.
        /// </summary>
        internal const string Grimr = "IoV_Grimr";
        internal const string OrmrBoss = "IoV_Ormr";
        internal const string Hafdis = "IoV_Hafdis";
        internal const string FinalStand = "IoV_Story_FinalStand";
        internal const string ArenaStand = "IoV_Story_ArenaStand";

        /// <summary>
        /// Prefab names of consumables, the harpoon, Ketill and his spawner, Ormr's chest, its
        /// guard spawner, the rune pickable and Sigrún's waters marker.
        /// </summary>
        internal const string BrimOil = "IoV_BrimOil";
        internal const string StormGlass = "IoV_StormGlass";
        internal const string GullFeather = "IoV_GullFeather";
        internal const string Harpoon = "IoV_BrimHarpoon";
        internal const string SerpentCharm = "IoV_SerpentCharm";
        internal const string AshTar = "IoV_AshTar";
        internal const string Ketill = "IoV_Ketill";
        internal const string KetillSpawner = "IoV_Spawner_IoV_Ketill";
        internal const string OrmrChest = "IoV_Story_OrmrChest";
        internal const string OrmrGuard = "IoV_Spawner_OrmrGuard";
        internal const string RunePiece = "IoV_Story_RunePiece";
        internal const string SigrunWaters = "IoV_Story_SigrunWaters";

        /// <summary>
        /// World global keys that record story progress; Key and Set read and write them, so they
        /// are shared by everyone in the world.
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
        /// Quest steps after the first, in the order Talk walks them: the key set when the step is
        /// done, the fragment that finishes it, the map leading to its islet, the trader's line
        /// prefix and the lore page shown. Index 0 is the second quest, so log messages print i +
        /// 2.
        /// </summary>
        private static readonly Step[] Steps =
        {
            new Step { Done = KetillDone, Piece = Piece1, Map = Map2, Lines = "iov_story_q2_", Lore = "iov_lore_ketill" },
            new Step { Done = SigrunDone, Piece = Piece2, Map = Map3, Lines = "iov_story_q3_", Lore = "iov_lore_sigrun" },
            new Step { Done = OrmrDone, Piece = Piece3, Map = Map4, Lines = "iov_story_q4_", Lore = "iov_lore_ormr" },
            new Step { Done = DvergrDone, Piece = Piece4, Map = Map5, Lines = "iov_story_q5_", Lore = "iov_lore_dvergr" },
            new Step { Done = AshesDone, Piece = Piece5, Map = Map6, Lines = "iov_story_q6_", Lore = "iov_lore_hafdis" },
            new Step { Done = FinalDone, Piece = Piece6, Map = Map7, Lines = "iov_story_q7_", Lore = "iov_lore_light", Last = true },
        };

        /// <summary>
        /// Each row holds the map item prefab, the location prefab it points to, the pin label, and
        /// the localization token for the item. OnRequest matches on column 0 and searches for
        /// column 1; OnAnswer labels the pin with column 2.
        /// </summary>
        private static readonly string[][] Maps =
        {
            new[] { Map1, OldHarbour, "$iov_storypin1", "iov_storymap1" },
            new[] { Map2, KetillIslet, "$iov_storypin2", "iov_storymap2" },
            new[] { Map3, SigrunIslet, "$iov_storypin3", "iov_storymap3" },
            new[] { Map4, OrmrIslet, "$iov_storypin4", "iov_storymap4" },
            new[] { Map5, DvergrHold, "$iov_storypin5", "iov_storymap5" },
            new[] { Map6, AshIslet, "$iov_storypin6", "iov_storymap6" },
            new[] { Map7, Arena, "$iov_storypin7", "iov_storymap7" },
            new[] { "IoV_StoryMapGraveyard", "IoV_Story_Graveyard", "$iov_t3_pin", "iov_t3_map" },
            new[] { "IoV_StoryMapBrim", "IoV_Story_Spirits", "$iov_t4_pin", "iov_t4_map" },
        };

        /// <summary>
        /// Islet location names in story order, from the Old Harbour to the Arena.
        /// </summary>
        internal static readonly string[] Islets =
            { OldHarbour, KetillIslet, SigrunIslet, OrmrIslet, DvergrHold, AshIslet, Arena };

        /// <summary>
        /// Each row holds the new rune stone prefab, the base-game stone it is cloned from, and the
        /// text token; RegisterStone falls back to RuneStone_Meadows when the base stone is
        /// missing.
        /// </summary>
        internal static readonly string[][] Stones =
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
            new[] { "IoV_StoryStone_Hidden", "RuneStone_DeepNorth", "iov_stone_hidden" },
        };

        /// <summary>
        /// One row of Steps. Lines is a prefix that Talk and Reminder complete with "done", "give"
        /// or "wait"; Lore is a token without its "$".
        /// </summary>
        private class Step
        {
            internal string Done;
            internal string Piece;
            internal string Map;
            internal string Lines;
            internal string Lore;
            /// <summary>
            /// Marks the step whose hand-in starts the Ending sequence instead of just showing the
            /// lore page.
            /// </summary>
            internal bool Last;
        }

        /// <summary>
        /// Settings for one keeper boss clone; Down is the global key set when it dies, and Lines
        /// is the prefix of its death line.
        /// </summary>
        internal class Keeper
        {
            internal string Prefab;
            internal string Body;
            internal string Name;
            internal string Down;
            internal string Lines;
            internal int Level;
            internal float Health;
            /// <summary>
            /// Filled in by RegisterKeeper with the faction of the cloned body, taken before Hafdís
            /// is moved to the Dverger faction.
            /// </summary>
            internal Character.Faction Faction;
        }

        /// <summary>
        /// The order of this array is the order in which NextKeeper offers the keepers.
        /// </summary>
        internal static readonly Keeper[] Keepers =
        {
            new Keeper { Prefab = Grimr, Body = "JotunWarrior", Name = "$iov_grimr", Level = 2,
                Health = 1500f, Down = GrimrDown, Lines = "iov_grimr_" },
            new Keeper { Prefab = OrmrBoss, Body = "Fenring_Cultist", Name = "$iov_ormr", Level = 3,
                Health = 1200f, Down = OrmrDown, Lines = "iov_ormr_" },
            new Keeper { Prefab = Hafdis, Body = "FallenValkyrie", Name = "$iov_hafdis", Level = 2,
                Health = 2500f, Down = HafdisDown, Lines = "iov_hafdis_" },
        };

        /// <summary>
        /// Name hashes of the registered status effects; zero until Register runs, and the checks
        /// treat zero as "not available".
        /// </summary>
        private static int calmEffect;
        private static int wardEffect;
        private static int heartEffect;
        private static int tarEffect;
        /// <summary>
        /// The Heart's status effect object itself, kept so AwakenHeart and SleepHeart can change
        /// its swim modifiers and tooltip.
        /// </summary>
        private static SE_Stats heartTemplate;
        /// <summary>
        /// Whether the Heart currently has its stronger values; it guards AwakenHeart and
        /// SleepHeart against running twice.
        /// </summary>
        private static bool awake;
        /// <summary>
        /// True while the Ending coroutine runs, so Track does not hand out the owed Heart before
        /// the sequence gives it.
        /// </summary>
        private static bool ending;

        /// <summary>
        /// The Hidden islet and the Arena are the two story places reported as hidden; OnRequest
        /// also accepts the Hidden islet when asked for the Arena.
        /// </summary>
        internal static bool IsHidden(string prefabName)
        {
            return prefabName == HiddenIslet || prefabName == Arena;
        }

        /// <summary>
        /// Fragments are registered before the spawner, chest, pickables and keepers that look them
        /// up by name and skip their drop when the lookup is null.
        /// </summary>
        internal static void Register()
        {
            // Every entry of Maps, including the two extra maps, becomes a single-stack Misc item.
            foreach (string[] map in Maps)
            {
                CustomItem item = SeafarerGear.Simple(map[0], new[] { "LeatherScraps", "TrollHide" }, map[3],
                    stackSize: 1, weight: 0.1f, shift: Recolor.ToHue(0.09f, 0.30f, 1.35f));
                if (item != null)
                {
                    item.ItemDrop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
                }
            }

            // Each fragment gets its own colour shift, so the six can be told apart in the
            // inventory.
            Fragment(Piece1, "iov_piece1", Recolor.ToHue(0.13f, 0.75f, 1.25f));
            Fragment(Piece2, "iov_piece2", Recolor.ToHue(0.12f, 0.30f, 1.40f));
            Fragment(Piece3, "iov_piece3", Recolor.ToHue(0.75f, 0.35f, 0.55f));
            Fragment(Piece4, "iov_piece4", Recolor.ToHue(0.50f, 0.55f, 1.10f));
            Fragment(Piece5, "iov_piece5", Recolor.ToHue(0.03f, 0.80f, 0.90f));
            Fragment(Piece6, "iov_piece6", Recolor.ToHue(0.58f, 0.15f, 1.30f));

            // The oil is made from Honey, so the food values and consume effect that come with the
            // base item are zeroed, and it is set to Material so it is not eaten.
            CustomItem oil = SeafarerGear.Simple(BrimOil, new[] { "Honey" }, "iov_brimoil", stackSize: 10,
                weight: 0.5f, shift: Recolor.ToHue(0.07f, 0.8f, 0.7f));
            if (oil != null)
            {
                ItemDrop.ItemData.SharedData shared = oil.ItemDrop.m_itemData.m_shared;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
                shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
                shared.m_consumeStatusEffect = null;
            }

            SeafarerGear.Glow(BrimOil, new Color(1f, 0.62f, 0.28f), 2.2f, 1.5f, 2.6f);

            // Storm Glass gives a 600-second calm effect; its hash is kept for Calmed.
            SE_Stats calm = SeafarerGear.Effect("IoV_SE_StormGlass", "iov_se_calm", breaksSleep: false);
            calm.m_ttl = 600f;
            Consumable(StormGlass, new[] { "Crystal" }, "iov_stormglass", 0.3f,
                Recolor.ToHue(0.55f, 0.5f, 1.1f), calm);
            SeafarerGear.Glow(StormGlass, new Color(0.60f, 0.82f, 1.00f), 1.6f, 0.9f, 1.2f);
            calmEffect = calm.NameHash();

            // The feather gives the base game's TailWind attribute for 300 seconds; no hash is
            // kept because nothing here checks for it.
            SE_Stats wind = SeafarerGear.Effect("IoV_SE_Tailwind", "iov_se_tailwind", breaksSleep: false);
            wind.m_ttl = 300f;
            wind.m_attributes = StatusEffect.StatusAttribute.TailWind;
            Consumable(GullFeather, new[] { "Feathers" }, "iov_gullfeather", 0.1f,
                new Recolor.Shift(SeafarerGear.GullWhite), wind);

            // The harpoon is a chitin spear with 30% more pierce, no upgrades (max quality 1, no
            // per-level damage) and no durability loss.
            CustomItem spear = SeafarerGear.Clone(Harpoon, new[] { "SpearChitin" }, "iov_harpoon",
                BossKit.Cast(new Color(0.62f, 0.66f, 0.68f), 0.4f, 0.95f));
            if (spear != null)
            {
                ItemDrop.ItemData.SharedData shared = spear.ItemDrop.m_itemData.m_shared;
                shared.m_damages.m_pierce *= 1.3f;
                shared.m_damagesPerLevel = new HitData.DamageTypes();
                shared.m_maxQuality = 1;
                shared.m_useDurability = false;
            }

            // The serpent ward lasts 600 seconds; SerpentWarded checks its hash.
            SE_Stats ward = SeafarerGear.Effect("IoV_SE_SerpentWard", "iov_se_serpentward", breaksSleep: false);
            ward.m_ttl = 600f;
            Consumable(SerpentCharm, new[] { "SerpentScale" }, "iov_serpentcharm", weight: 0.2f,
                Recolor.ToHue(0.45f, 0.5f, 0.9f), ward);
            wardEffect = ward.NameHash();

            // The tar lasts 600 seconds; AshTarPatch checks its hash to spare the ship from
            // Ashlands damage.
            SE_Stats tar = SeafarerGear.Effect("IoV_SE_AshTar", "iov_se_ashtar", breaksSleep: false);
            tar.m_ttl = 600f;
            Consumable(AshTar, new[] { "Tar" }, "iov_ashtar", weight: 1f,
                Recolor.ToHue(0.04f, 0.7f, 0.55f), tar);
            SeafarerGear.Glow(AshTar, new Color(1f, 0.32f, 0.1f), 3f, 2.4f, 1.7f, 0.45f);
            tarEffect = tar.NameHash();

            // The Heart's effect starts at +0.3 swim speed and −0.3 swim stamina use; AwakenHeart
            // later raises both to 0.5.
            SE_Stats heart = SeafarerGear.Effect("IoV_SE_BrimHeart", "iov_se_brimheart", breaksSleep: false);
            heart.m_swimSpeedModifier = 0.3f;
            heart.m_swimStaminaUseModifier = -0.3f;
            CustomItem heartItem = SeafarerGear.Clone(BrimHeart, new[] { "TrinketChitinSwim", "TrinketSilverResist" },
                "iov_brimheart", Recolor.ToHue(0.13f, 0.7f, 1.3f));
            if (heartItem != null)
            {
                ItemDrop.ItemData.SharedData shared = heartItem.ItemDrop.m_itemData.m_shared;
                // The Heart works as equipment through its equip status effect, cannot be upgraded
                // and may pass through portals.
                shared.m_equipStatusEffect = heart;
                shared.m_maxQuality = 1;
                shared.m_teleportable = true;
                SeafarerGear.Reskin(heartItem.ItemPrefab, shared, "TrinketSilverResist", Recolor.ToHue(0.13f, 0.6f, 1.25f));

                // A small point light attached to the Heart's prefab, with no shadows and forced
                // per-pixel rendering.
                GameObject glow = new GameObject("IoV_HeartGlow");
                glow.transform.SetParent(heartItem.ItemPrefab.transform, false);
                glow.transform.localPosition = Vector3.up * 0.15f;
                Light light = glow.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.85f, 0.55f);
                light.range = 1.8f;
                light.intensity = 0.9f;
                light.shadows = LightShadows.None;
                light.renderMode = LightRenderMode.ForcePixel;

                // The effect borrows the item's icon, which only exists once the item clone is
                // made, so this stays inside the null check.
                heart.m_icon = heartItem.ItemDrop.m_itemData.GetIcon();
            }
            // The hash and template are set even when the item could not be made; the effect
            // object then exists but no item carries it.
            heartEffect = heart.NameHash();
            heartTemplate = heart;

            // Ketill and his spawner, then Ormr's chest and the two guards that spawn near it.
            RegisterKetill();
            RegisterOrmrChest();
            IsletPrefabs.AddSpawner("SeekerBrute", OrmrGuard, 2, 2, 0f, 0f, true, 30f);
            // The rune piece aggravates creatures within 40 m when picked, while the ash piece
            // uses 0; both borrow their pick effects from the Dvergr lantern.
            RegisterStoryPickable(RunePiece, Piece4, 40f, "Pickable_DvergrLantern");
            RegisterStoryPickable(AshPiece, Piece5, 0f, "Pickable_DvergrLantern");
            foreach (Keeper keeper in Keepers)
            {
                RegisterKeeper(keeper);
            }
            // The markers are empty networked objects; their behaviour comes from the components
            // added here.
            RegisterMarker(FinalStand).AddComponent<FinalStand>();
            RegisterMarker(ArenaStand).AddComponent<FinalArena>();
            RegisterMarker(SigrunWaters).AddComponent<SigrunWatersMarker>();
            // Every row of Stones becomes one rune stone prefab.
            foreach (string[] stone in Stones)
            {
                RegisterStone(stone[0], stone[1], stone[2]);
            }
        }

        /// <summary>
        /// Fragments are Misc items that cannot go through portals, so they must be sailed back to
        /// the trader.
        /// </summary>
        private static void Fragment(string name, string token, Recolor.Shift shift)
        {
            CustomItem item = SeafarerGear.Simple(name,
                new[] { "Thunderstone", "AmberPearl" }, token, stackSize: 1, weight: 0.5f, shift: shift);
            if (item == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            shared.m_teleportable = false;
            // Turns off auto-destroy so a fragment dropped in the world is not removed by the
            // item's despawn timer.
            item.ItemDrop.m_autoDestroy = false;
        }

        /// <summary>
        /// Turns an item cloned from the given bases into a stackable consumable (10 per stack)
        /// that applies the given effect and gives that effect the item's icon. If the clone fails,
        /// the effect keeps no icon and no item applies it.
        /// </summary>
        private static void Consumable(string name, string[] bases, string token, float weight, Recolor.Shift shift,
            SE_Stats effect)
        {
            CustomItem item = SeafarerGear.Simple(name, bases, token, stackSize: 10, weight: weight, shift: shift);
            if (item == null)
            {
                return;
            }

            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = shared.m_foodRegen = 0f;
            shared.m_consumeStatusEffect = effect;
            effect.m_icon = item.ItemDrop.m_itemData.GetIcon();
        }

        /// <summary>
        /// Ketill is a clone of the elite draugr; if that base prefab is missing, neither Ketill
        /// nor his spawner is registered.
        /// </summary>
        private static void RegisterKetill()
        {
            if (PrefabManager.Instance.GetPrefab("Draugr_Elite") == null)
            {
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(Ketill, "Draugr_Elite");
            Humanoid human = clone.GetComponent<Humanoid>();
            if (human != null)
            {
                human.m_name = "$iov_ketill";
                // Boss flag with an empty boss event, so no raid-style event is tied to him.
                human.m_boss = true;
                human.m_bossEvent = "";
            }
            KetillBoss.Setup(clone);
            CharacterDrop drops = clone.GetComponent<CharacterDrop>();
            GameObject fragment = PrefabManager.Instance.GetPrefab(Piece1);
            if (drops != null && fragment != null)
            {
                // A guaranteed single first fragment, not scaled by the creature's star level.
                drops.m_drops.Add(new CharacterDrop.Drop
                {
                    m_prefab = fragment,
                    m_amountMin = 1,
                    m_amountMax = 1,
                    m_chance = 1f,
                    m_levelMultiplier = false,
                });
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            // Two-star Ketill spawner; the arguments mirror the OrmrGuard spawner in Register.
            IsletPrefabs.AddSpawner(Ketill, KetillSpawner, 2, 2, 0f, 0f, true, 30f);
        }

        /// <summary>
        /// Ormr's chest holds the third fragment and, when the Coins prefab exists, 80 to 140
        /// coins.
        /// </summary>
        private static void RegisterOrmrChest()
        {
            GameObject fragment = PrefabManager.Instance.GetPrefab(Piece3);
            GameObject coins = PrefabManager.Instance.GetPrefab("Coins");
            // Prefers the Dvergr tower chest as the body and falls back to the meadows chest.
            string chestBody = PrefabManager.Instance.GetPrefab("TreasureChest_dvergrtower") != null
                ? "TreasureChest_dvergrtower"
                : "TreasureChest_meadows";
            if (fragment == null || PrefabManager.Instance.GetPrefab(chestBody) == null)
            {
                return;
            }

            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(OrmrChest, chestBody);
            Container chest = clone.GetComponent<Container>();
            chest.m_name = "$iov_ormrchest";
            chest.m_checkGuardStone = false;
            DropTable table = new DropTable();
            table.m_dropChance = 1f;
            // One of each entry, with dropMin and dropMax set to the entry count, so every entry
            // lands in the chest once: with coins present that is 2 drops, the fragment and one
            // coin stack.
            table.m_oneOfEach = true;
            table.m_drops = new List<DropTable.DropData>
            {
                new DropTable.DropData { m_item = fragment, m_stackMin = 1, m_stackMax = 1, m_weight = 1f },
            };
            if (coins != null)
            {
                table.m_drops.Add(new DropTable.DropData
                {
                    m_item = coins, m_stackMin = 80, m_stackMax = 140, m_weight = 1f,
                });
            }
            table.m_dropMin = table.m_dropMax = table.m_drops.Count;
            chest.m_defaultItems = table;
            Piece piece = clone.GetComponent<Piece>();
            if (piece != null)
            {
                // The chest cannot be removed by the player.
                piece.m_canBeRemoved = false;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        }

        /// <summary>
        /// Turns a fragment item into a fixed world pickable that gives that fragment once. The
        /// clone is made from the fragment prefab itself, so its item, floating and physics parts
        /// must be removed or it would act as a loose dropped item.
        /// </summary>
        private static void RegisterStoryPickable(string name, string piece, float aggravate, string effectsFrom)
        {
            GameObject source = PrefabManager.Instance.GetPrefab(piece);
            if (source == null)
            {
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, piece);
            foreach (Floating floating in clone.GetComponentsInChildren<Floating>(true))
            {
                UnityEngine.Object.DestroyImmediate(floating);
            }
            foreach (ItemDrop drop in clone.GetComponentsInChildren<ItemDrop>(true))
            {
                UnityEngine.Object.DestroyImmediate(drop);
            }
            foreach (ZSyncTransform sync in clone.GetComponentsInChildren<ZSyncTransform>(true))
            {
                UnityEngine.Object.DestroyImmediate(sync);
            }
            foreach (Rigidbody rigidbody in clone.GetComponentsInChildren<Rigidbody>(true))
            {
                UnityEngine.Object.DestroyImmediate(rigidbody);
            }
            ZNetView view = clone.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent so the pickable and its picked state are saved with the world.
                view.m_persistent = true;
            }
            Pickable pickable = clone.AddComponent<Pickable>();
            pickable.m_itemPrefab = source;
            pickable.m_amount = 1;
            pickable.m_dontScale = true;
            // A respawn time of zero means it is not regrown, so each placed pickable gives its
            // fragment once.
            pickable.m_respawnTimeMinutes = 0f;
            pickable.m_aggravateRange = aggravate;
            pickable.m_defaultEnabled = true;
            pickable.m_useInteractAnimation = true;
            // Pick sound and effects are copied from an existing pickable when that prefab exists;
            // otherwise none are set.
            GameObject scene = PrefabManager.Instance.GetPrefab(effectsFrom);
            Pickable reference = scene != null ? scene.GetComponent<Pickable>() : null;
            if (reference != null)
            {
                pickable.m_pickEffector = reference.m_pickEffector;
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        }

        /// <summary>
        /// The ash pickable's ambush: two melee, one archer and one mage, placed around the pole by
        /// AshPiecePatch.
        /// </summary>
        private static readonly string[] Crew =
        {
            "Charred_Melee", "Charred_Melee", "Charred_Archer", "Charred_Mage",
        };
        /// <summary>
        /// Reflection handle to Pickable's private picked flag, read before Interact to tell a
        /// first pick from a later one.
        /// </summary>
        private static readonly FieldInfo pickedField = AccessTools.Field(typeof(Pickable), "m_picked");
        /// <summary>
        /// Time of the last map request; starting at −100 lets the first use pass the 3-second wait
        /// at once, and OnAnswer resets it so a new request can follow the answer straight away.
        /// </summary>
        private static float waitingSince = -100f;
        /// <summary>
        /// Ten minutes in TimeSpan ticks (100 ns each), that is 6,000,000,000, compared with ZNet
        /// time ticks in MayCome.
        /// </summary>
        private static readonly long Again = TimeSpan.FromMinutes(10).Ticks;
        /// <summary>
        /// Prefix of the ZDO long on a marker that stores when a keeper last came; the keeper
        /// prefab name is appended.
        /// </summary>
        private const string CameKey = "IoV_KeeperCame_";

        /// <summary>
        /// Clones the keeper's body, makes it a boss with the keeper's name and health, and runs
        /// the fight setup that matches its prefab. If the body is missing, it logs and registers
        /// nothing, and NextKeeper then passes over this keeper.
        /// </summary>
        private static void RegisterKeeper(Keeper keeper)
        {
            if (PrefabManager.Instance.GetPrefab(keeper.Body) == null)
            {
                Plugin.Log.LogWarning(keeper.Body + " not found: " + keeper.Prefab +
                    " is left out, and the hidden islet's fights skip it.");
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(keeper.Prefab, keeper.Body);
            Humanoid human = clone.GetComponent<Humanoid>();
            Character character = clone.GetComponent<Character>();
            if (character == null)
            {
                return;
            }
            character.m_name = keeper.Name;
            character.m_boss = true;
            character.m_bossEvent = "";
            character.m_health = keeper.Health;
            // Saves the faction of the body as cloned; for Hafdís this is read before the Dverger
            // override below.
            keeper.Faction = character.m_faction;
            BaseAI ai = clone.GetComponent<BaseAI>();
            if (ai != null)
            {
                // Clears the base creature's spawn and death messages; KeeperDeathPatch shows the
                // keeper's own death line instead.
                ai.m_spawnMessage = "";
                ai.m_deathMessage = "";
            }
            // Hafdís joins the Dverger faction and can be aggravated; her flight band is capped at
            // 3 and 7 m, and Mathf.Min keeps a lower base value if there is one.
            if (keeper.Prefab == Hafdis)
            {
                character.m_faction = Character.Faction.Dverger;
                if (ai != null)
                {
                    ai.m_aggravatable = true;
                    Plugin.Debug("Hafdís flies at " + ai.m_flyAltitudeMin + "-" + ai.m_flyAltitudeMax + " m in vanilla");
                    ai.m_flyAltitudeMin = Mathf.Min(ai.m_flyAltitudeMin, 3f);
                    ai.m_flyAltitudeMax = Mathf.Min(ai.m_flyAltitudeMax, 7f);
                }
                // Hafdís drops the sixth fragment, one per kill at any level.
                CharacterDrop drops = clone.GetComponent<CharacterDrop>();
                GameObject fragment = PrefabManager.Instance.GetPrefab(Piece6);
                if (drops != null && fragment != null)
                {
                    drops.m_drops.Add(new CharacterDrop.Drop
                    {
                        m_prefab = fragment,
                        m_amountMin = 1,
                        m_amountMax = 1,
                        m_chance = 1f,
                        m_levelMultiplier = false,
                    });
                }
            }
            // Each keeper gets its own fight behaviour, chosen by prefab name.
            if (keeper.Prefab == Grimr)
            {
                GrimrBoss.Setup(clone);
            }
            if (keeper.Prefab == OrmrBoss)
            {
                OrmrBossFight.Setup(clone);
            }
            if (keeper.Prefab == Hafdis)
            {
                HafdisBoss.Setup(clone);
            }
            Plugin.Debug("Keeper " + keeper.Prefab + " made from " + keeper.Body +
                (human != null ? " (humanoid)" : ""));
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        }

        /// <summary>
        /// Makes an invisible networked marker. The renderer, mesh and collider are removed so it
        /// cannot be seen or bumped into, and it is persistent so it stays in the saved world.
        /// </summary>
        private static GameObject RegisterMarker(string name)
        {
            GameObject clone = PrefabManager.Instance.CreateEmptyPrefab(name, true);
            UnityEngine.Object.DestroyImmediate(clone.GetComponent<MeshRenderer>());
            UnityEngine.Object.DestroyImmediate(clone.GetComponent<MeshFilter>());
            UnityEngine.Object.DestroyImmediate(clone.GetComponent<Collider>());
            // Assumes the empty prefab was created with a ZNetView, as the true argument above
            // asks for.
            clone.GetComponent<ZNetView>().m_persistent = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
            return clone;
        }

        /// <summary>
        /// Clones a base rune stone and points it at fixed story text. For example, the token
        /// iov_stone_harbour gives the label and topic "$iov_stone_harbour_label" and the text
        /// "$iov_stone_harbour".
        /// </summary>
        private static void RegisterStone(string name, string vanilla, string token)
        {
            if (PrefabManager.Instance.GetPrefab(vanilla) == null)
            {
                vanilla = "RuneStone_Meadows";
            }
            if (PrefabManager.Instance.GetPrefab(vanilla) == null)
            {
                return;
            }
            GameObject clone = PrefabManager.Instance.CreateClonedPrefab(name, vanilla);
            // Removes StaticPhysics from the clone and all its children.
            foreach (StaticPhysics physics in clone.GetComponentsInChildren<StaticPhysics>(true))
            {
                UnityEngine.Object.DestroyImmediate(physics);
            }
            RuneStone stone = clone.GetComponentInChildren<RuneStone>(true);
            if (stone != null)
            {
                if (stone.m_randomTexts != null)
                {
                    // Clearing the random texts leaves the stone with only the fixed text set
                    // below.
                    stone.m_randomTexts.Clear();
                }
                stone.m_label = "$" + token + "_label";
                stone.m_topic = "$" + token + "_label";
                stone.m_text = "$" + token;
                // An empty location name, so reading the stone does not name a place.
                stone.m_locationName = "";
            }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(clone, false));
        }

        /// <summary>
        /// False when no world is loaded, so story checks fail closed before the zone system
        /// exists.
        /// </summary>
        internal static bool Key(string key)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        /// <summary>
        /// Writes the key only when missing; the debug line is logged every time, including
        /// repeats.
        /// </summary>
        internal static void Set(string key)
        {
            if (ZoneSystem.instance != null && !ZoneSystem.instance.GetGlobalKey(key))
            {
                ZoneSystem.instance.SetGlobalKey(key);
            }
            Plugin.Debug("Story: " + key);
        }

        /// <summary>
        /// Inventory lookups match on the item's shared display name, not the prefab, so any item
        /// with the same name counts.
        /// </summary>
        internal static bool Has(Player player, string prefab)
        {
            return Find(player, prefab) != null;
        }

        /// <summary>
        /// Same lookup as Has, but returns the item and accepts a null player.
        /// </summary>
        internal static ItemDrop.ItemData Item(Player player, string prefab)
        {
            return player != null ? Find(player, prefab) : null;
        }

        /// <summary>
        /// Unequips first so an equipped item such as the Heart is not left worn after removal;
        /// returns whether the inventory removal worked.
        /// </summary>
        internal static bool Take(Player player, string prefab)
        {
            ItemDrop.ItemData item = Find(player, prefab);
            if (item == null)
            {
                return false;
            }
            if (item.m_equipped)
            {
                player.UnequipItem(item, false);
            }
            return player.GetInventory().RemoveItem(item);
        }

        internal static bool HeartAwake
        {
            get { return awake; }
        }

        internal static int HeartEffect
        {
            get { return heartEffect; }
        }

        /// <summary>
        /// Makes the Heart stronger (+0.5 swim speed, −0.5 stamina use) with the awake tooltip by
        /// changing the shared template object; it does nothing if already awake or if the Heart
        /// was never registered.
        /// </summary>
        internal static void AwakenHeart()
        {
            if (awake || heartTemplate == null)
            {
                return;
            }
            awake = true;
            heartTemplate.m_swimSpeedModifier = 0.5f;
            heartTemplate.m_swimStaminaUseModifier = -0.5f;
            heartTemplate.m_tooltip = "$iov_se_brimheart_awake_tooltip";
            Plugin.Log.LogInfo("Rán's price: the Heart of the Sea awake");
        }

        /// <summary>
        /// Puts back the starting values that AwakenHeart changed; it does nothing unless the Heart
        /// is awake.
        /// </summary>
        internal static void SleepHeart()
        {
            if (!awake || heartTemplate == null)
            {
                return;
            }
            awake = false;
            heartTemplate.m_swimSpeedModifier = 0.3f;
            heartTemplate.m_swimStaminaUseModifier = -0.3f;
            heartTemplate.m_tooltip = "$iov_se_brimheart_tooltip";
        }

        /// <summary>
        /// Finds the player's first stack of the prefab's item by shared name, of any quality; null
        /// when ObjectDB is not ready or the prefab is unknown.
        /// </summary>
        private static ItemDrop.ItemData Find(Player player, string prefab)
        {
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (prefabObject == null)
            {
                return null;
            }
            return player.GetInventory().GetItem(prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name,
                -1, false);
        }

        /// <summary>
        /// Puts one of the prefab into the inventory, or drops it 1 m above the player when there
        /// is no room, and returns the item's name token for messages; null when the prefab cannot
        /// be found.
        /// </summary>
        private static string Hand(Player player, string prefab)
        {
            GameObject prefabObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (prefabObject == null)
            {
                return null;
            }
            Inventory inventory = player.GetInventory();
            if (inventory.CanAddItem(prefabObject, 1))
            {
                inventory.AddItem(prefabObject, 1);
            }
            else
            {
                UnityEngine.Object.Instantiate(prefabObject,
                    player.transform.position + Vector3.up, Quaternion.identity);
            }
            return prefabObject.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }

        /// <summary>
        /// Hand plus a centre-screen "received" message; nothing is shown if the item could not be
        /// made.
        /// </summary>
        internal static void Give(Player player, string prefab)
        {
            string name = Hand(player, prefab);
            if (name != null)
            {
                player.Message(MessageHud.MessageType.Center, Texts.Get("iov_story_received", name));
            }
        }

        /// <summary>
        /// Adds the lore pages the world has already reached to this player's known texts, so a
        /// player joining late, or one whose pages are missing, gets every page the global keys
        /// unlock.
        /// </summary>
        private static void LearnPages(Player player)
        {
            if (Key(FirstTold))
            {
                player.AddKnownText("$iov_lore_brim", "$iov_lore_brim_text");
            }
            foreach (Step step in Steps)
            {
                if (Key(step.Done))
                {
                    player.AddKnownText("$" + step.Lore, "$" + step.Lore + "_text");
                }
            }
        }

        /// <summary>
        /// Adds the page to the player's known texts and, when the viewer exists, opens it in rune
        /// style at once.
        /// </summary>
        internal static void Tell(Player player, string label, string text)
        {
            player.AddKnownText(label, text);
            if (TextViewer.instance != null)
            {
                TextViewer.instance.ShowText(TextViewer.Style.Rune, label, text, true);
            }
        }

        /// <summary>
        /// Runs one conversation and returns true when the trader said or gave something. Steps are
        /// checked in order and only the first unfinished one is handled: hand in its fragment if
        /// carried, otherwise give its map if needed, otherwise give back a lost fragment.
        /// </summary>
        internal static bool Talk(Player player, SeaTraderNpc npc)
        {
            LearnPages(player);
            // After the last step the trader has nothing more to say on the story.
            if (Key(FinalDone))
            {
                return false;
            }
            // First quest: once the harbour beacon is lit, the trader tells the first lore and
            // gives the map to Ketill's islet; before that, he gives the harbour map to anyone who
            // needs it.
            if (!Key(FirstTold))
            {
                if (Key(HarbourLit))
                {
                    npc.Say("$iov_story_q1_done");
                    Set(FirstTold);
                    Tell(player, "$iov_lore_brim", "$iov_lore_brim_text");
                    Give(player, Map2);
                    return true;
                }
                if (NeedsMap(player, Map1))
                {
                    npc.Say("$iov_story_q1_give");
                    Give(player, Map1);
                    return true;
                }
                return false;
            }
            // Example: with FirstTold, KetillDone and SigrunDone set, the loop stops at index 2
            // (Ormr) and only the third fragment or the fourth map matters.
            for (int i = 0; i < Steps.Length; i++)
            {
                Step step = Steps[i];
                if (!Key(step.Done))
                {
                    ItemDrop.ItemData piece = Find(player, step.Piece);
                    if (piece != null)
                    {
                        // Only one fragment is taken; extra copies are left for Track to clear
                        // once the step is done.
                        player.GetInventory().RemoveOneItem(piece);
                        npc.Say("$" + step.Lines + "done");
                        Set(step.Done);
                        if (step.Last)
                        {
                            player.AddKnownText("$" + step.Lore, "$" + step.Lore + "_text");
                            // The Heart is owed before the sequence starts, so Track can still
                            // hand it out if the coroutine never finishes.
                            player.m_customData[HeartOwed] = "1";
                            ending = true;
                            npc.Hold();
                            // The ending sequence runs on the plugin's coroutine host because this
                            // class is static.
                            Plugin.Instance.StartCoroutine(Ending(player, npc, "$" + step.Lore));
                            Plugin.Debug("Story: the tale is told");
                        }
                        else
                        {
                            Tell(player, "$" + step.Lore, "$" + step.Lore + "_text");
                        }
                        return true;
                    }
                    // The map is given only when NeedsMap finds the player lacks it and its pin.
                    if (NeedsMap(player, step.Map))
                    {
                        npc.Say("$" + step.Lines + "give");
                        Give(player, step.Map);
                        return true;
                    }
                    // A fragment seen in the world on an earlier day but not brought back is given
                    // again; on the day it was found, the trader only says to wait.
                    if (Lost(i))
                    {
                        npc.Say("$iov_story_lost_give");
                        Give(player, step.Piece);
                        Plugin.Log.LogInfo("Story: the fragment of step " + (i + 2) +
                            " was found on day " + FoundDay(i) + " and never brought back; Sævar gives it again");
                        return true;
                    }
                    if (FoundDay(i) != int.MaxValue)
                    {
                        npc.Say("$iov_story_lost_wait");
                    }
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Earliest day recorded for a step's fragment, or int.MaxValue when none is recorded.
        /// Records are global keys such as "iovfound2d14" for step index 2 found on day 14; the day
        /// is parsed from the text after the prefix.
        /// </summary>
        private static int FoundDay(int step)
        {
            int day = int.MaxValue;
            if (ZoneSystem.instance == null)
            {
                return day;
            }
            // Safe with at most ten steps: the prefix "iovfound1d" cannot match a key for step 10,
            // because "d" sits right after the index.
            string prefix = FoundKey + step + "d";
            foreach (string key in ZoneSystem.instance.GetGlobalKeys())
            {
                if (!key.StartsWith(prefix))
                {
                    continue;
                }
                int value;
                // Keys whose tail does not parse as a number are skipped, and the smallest parsed
                // day wins when several exist.
                if (int.TryParse(key.Substring(prefix.Length).Trim(), out value))
                {
                    day = Mathf.Min(day, value);
                }
            }
            return day;
        }

        /// <summary>
        /// Lost only once a later day has begun: a fragment found on day 14 counts as lost from day
        /// 15 on.
        /// </summary>
        private static bool Lost(int step)
        {
            int found = FoundDay(step);
            return found != int.MaxValue && EnvMan.instance != null && EnvMan.instance.GetDay() > found;
        }

        /// <summary>
        /// Records today as the found day for the unfinished step that uses this fragment, unless a
        /// day is already recorded, so the first record stays and Lost measures from it.
        /// </summary>
        private static void MarkFound(string piece)
        {
            if (ZoneSystem.instance == null || EnvMan.instance == null)
            {
                return;
            }
            for (int i = 0; i < Steps.Length; i++)
            {
                if (Steps[i].Piece == piece && !Key(Steps[i].Done) && FoundDay(i) == int.MaxValue)
                {
                    ZoneSystem.instance.SetGlobalKey(FoundKey + i + "d" + EnvMan.instance.GetDay());
                    Plugin.Debug("Story: the fragment of step " + (i + 2) + " is out in the world, on day " +
                        EnvMan.instance.GetDay());
                }
            }
        }

        /// <summary>
        /// Ending timeline: a light beam over the trader after 3 s, the trader leaves at 12 s, and
        /// at 15 s the Heart and the final lore page are given. Each npc step checks for null
        /// because the trader may be gone by then.
        /// </summary>
        private static IEnumerator Ending(Player player, SeaTraderNpc npc, string lore)
        {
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
            ending = false;
            // The Heart is given only when the owed flag is still set, so whichever of this and
            // Track removes the flag first is the one that gives it.
            if (player != null && player == Player.m_localPlayer)
            {
                if (player.m_customData.Remove(HeartOwed))
                {
                    Give(player, BrimHeart);
                }
                if (TextViewer.instance != null)
                {
                    TextViewer.instance.ShowText(TextViewer.Style.Rune, lore, lore + "_text", true);
                }
            }
        }

        /// <summary>
        /// Keeps fragment state in line with the world on each call: it hands over an owed Heart
        /// when no ending is running, removes fragments of steps already done, and records the
        /// found day of carried fragments that have none yet.
        /// </summary>
        internal static void Track(Player player)
        {
            if (player == null || ZoneSystem.instance == null || EnvMan.instance == null)
            {
                return;
            }
            if (!ending && player.m_customData.ContainsKey(HeartOwed))
            {
                player.m_customData.Remove(HeartOwed);
                Give(player, BrimHeart);
                Plugin.Log.LogInfo("Story: the heart was still owed (the game closed during the tale's end); given now");
            }
            for (int i = 0; i < Steps.Length; i++)
            {
                ItemDrop.ItemData piece = Find(player, Steps[i].Piece);
                if (piece == null)
                {
                    continue;
                }
                // RemoveItem here takes away the whole stack found.
                if (Key(Steps[i].Done))
                {
                    player.GetInventory().RemoveItem(piece);
                    Plugin.Debug("Story: a second fragment of step " + (i + 2) + " (done already) is gone");
                    continue;
                }
                // Carrying a fragment counts as finding it, which also covers fragments brought in
                // by means other than the pickables and boss kills that call MarkFound.
                if (FoundDay(i) == int.MaxValue)
                {
                    ZoneSystem.instance.SetGlobalKey(FoundKey + i + "d" + EnvMan.instance.GetDay());
                    Plugin.Debug("Story: the fragment of step " + (i + 2) + " is found, on day " +
                        EnvMan.instance.GetDay());
                }
            }
        }

        /// <summary>
        /// The trader's reminder line for the first unfinished step, or the "later" line once
        /// everything is done.
        /// </summary>
        internal static string Reminder()
        {
            if (!Key(FirstTold))
            {
                return "$iov_story_q1_wait";
            }
            foreach (Step step in Steps)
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

        /// <summary>
        /// True when the point lies inside a placed location whose prefab name equals the given
        /// one.
        /// </summary>
        private static bool InLocation(Vector3 point, string location)
        {
            Location place = Location.GetLocation(point, false);
            return place != null && Utils.GetPrefabName(place.gameObject) == location;
        }

        /// <summary>
        /// Sets the harbour key once for the world; the notice is shown only to a local player
        /// within 60 m of the beacon.
        /// </summary>
        internal static void HarbourBeaconLit(Vector3 beacon)
        {
            if (Key(HarbourLit))
            {
                return;
            }
            Set(HarbourLit);
            Player player = Player.m_localPlayer;
            if (player != null && Vector3.Distance(player.transform.position, beacon) < 60f)
            {
                player.Message(MessageHud.MessageType.TopLeft, "$iov_story_lit");
            }
        }

        /// <summary>
        /// Catches counted toward Sigrún's fragment; this static counter is not saved, so it starts
        /// again from zero after a restart.
        /// </summary>
        private static int fishCaught;
        private const float FishChance = 0.35f;
        private const int FishAtMost = 3;

        /// <summary>
        /// Returns true when the catch was taken over by the story, either by the necklace handler
        /// or because the fish held the fragment. Only the local player's catches near Sigrún's
        /// waters marker or inside her islet count.
        /// </summary>
        internal static bool FromFish(Fish fish, Humanoid fisher)
        {
            Player player = fisher as Player;
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            bool near = SigrunWatersMarker.Near(fish.transform.position) || InLocation(player.transform.position, SigrunIslet) ||
                InLocation(fish.transform.position, SigrunIslet);
            if (!near)
            {
                return false;
            }
            bool swallowed;
            // The necklace handler gets the first look; when it claims the catch, its swallowed
            // result is returned and no fragment roll happens.
            if (SigrunsNecklace.Caught(fish, player, out swallowed))
            {
                return swallowed;
            }
            // No second fragment while one is carried or the step is done.
            if (Key(SigrunDone) || Has(player, Piece2))
            {
                Plugin.Debug("Story: a fish from Sigrún's waters, but her fragment " +
                    (Key(SigrunDone) ? "is already with Sævar" : "is already in your bag"));
                return false;
            }
            fishCaught++;
            Plugin.Debug("Story: fish " + fishCaught + " from Sigrún's waters");
            // Each catch has a 35% chance, and the third counted catch always gives it: catches 1
            // and 2 roll, and catch 3 fails the fishCaught < 3 test and falls through.
            if (fishCaught < FishAtMost && UnityEngine.Random.value >= FishChance)
            {
                return false;
            }
            fishCaught = 0;
            string name = Hand(player, Piece2);
            if (name != null)
            {
                IsletFishing.Say(player, Texts.Get("iov_story_swallowed", name));
            }
            Plugin.Debug("Story: the fish had Sigrún's fragment");
            return true;
        }

        /// <summary>
        /// Skips the base Ashlands ship damage for the local player's own ship while that player
        /// has the tar effect; other ships and players are unaffected.
        /// </summary>
        [HarmonyPatch(typeof(Ship), "TakeAshlandsDamage")]
        private static class AshTarPatch
        {
            private static bool Prefix(Ship __instance)
            {
                Player player = Player.m_localPlayer;
                return player == null || tarEffect == 0 || Ship.GetLocalShip() != __instance ||
                    !player.GetSEMan().HaveStatusEffect(tarEffect);
            }
        }

        internal static bool IsMap(ItemDrop.ItemData item)
        {
            return MapOf(item) != null;
        }

        /// <summary>
        /// The Maps row whose item prefab name matches the item's drop prefab, or null for any
        /// other item.
        /// </summary>
        private static string[] MapOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_dropPrefab == null)
            {
                return null;
            }
            foreach (string[] map in Maps)
            {
                if (item.m_dropPrefab.name == map[0])
                {
                    return map;
                }
            }
            return null;
        }

        /// <summary>
        /// Story maps are never used up by the base UseItem: the prefix returns false for them. The
        /// local player's use sends a request to the server at most once every 3 seconds unless an
        /// answer came back.
        /// </summary>
        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UseMapPatch
        {
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                string[] map = MapOf(item);
                if (map == null)
                {
                    return true;
                }
                if (__instance == Player.m_localPlayer && Time.time - waitingSince > 3f &&
                    ZRoutedRpc.instance != null)
                {
                    waitingSince = Time.time;
                    ZPackage ask = new ZPackage();
                    ask.Write(map[0]);
                    // The player's position goes with the request so the server can choose the
                    // nearest matching location.
                    ask.Write(__instance.transform.position);
                    ZRoutedRpc.instance.InvokeRoutedRPC(SeaChart.ServerPeer(), RequestRpc, ask);
                }
                return false;
            }
        }

        /// <summary>
        /// Names of the two routed calls: the client asks with map name and position, and the
        /// server answers with the map name, a found flag and, if found, a pin point.
        /// </summary>
        private const string RequestRpc = "IoV_StoryMapRequest";
        private const string AnswerRpc = "IoV_StoryMapAnswer";
        /// <summary>
        /// Prefix of the found-day global keys read by FoundDay and written by MarkFound and Track.
        /// </summary>
        private const string FoundKey = "iovfound";
        /// <summary>
        /// Key in the player's custom data that marks the Heart as owed after the final hand-in.
        /// </summary>
        private const string HeartOwed = "IoV_HeartOwed";

        /// <summary>
        /// Both handlers are registered on every peer when the game starts; OnRequest then ignores
        /// calls on peers that are not the server.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class RpcPatch
        {
            private static void Postfix()
            {
                ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
                ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
            }
        }

        /// <summary>
        /// Server side of a map request: it finds a matching location instance and answers the
        /// sender with a point near it. Unknown map names get no answer at all, so waitingSince is
        /// not reset for them.
        /// </summary>
        private static void OnRequest(long sender, ZPackage request)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null)
            {
                return;
            }
            string map = request.ReadString();
            Vector3 player = request.ReadVector3();
            string[] wanted = null;
            // If a map name appeared twice in Maps, the last row would win.
            foreach (string[] candidate in Maps)
            {
                if (candidate[0] == map)
                {
                    wanted = candidate;
                }
            }
            if (wanted == null)
            {
                return;
            }
            bool found = false;
            ZoneSystem.LocationInstance best = new ZoneSystem.LocationInstance();
            foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
            {
                if (instance.m_location == null)
                {
                    continue;
                }
                string prefab = instance.m_location.m_prefabName;
                // A request for the Arena map also accepts the Hidden islet's location.
                if (prefab != wanted[1] && (wanted[1] != Arena || prefab != HiddenIslet))
                {
                    continue;
                }
                // The first match is always taken; after that, placed instances beat unplaced
                // ones, and between equals the one nearer the player wins.
                if (!found || (instance.m_placed && !best.m_placed) ||
                    (instance.m_placed == best.m_placed &&
                     Commands.Distance(instance, player) < Commands.Distance(best, player)))
                {
                    best = instance;
                }
                found = true;
            }
            ZPackage answer = new ZPackage();
            answer.Write(map);
            answer.Write(found);
            if (found)
            {
                // The pin is moved 70 m from the location in a direction taken from the stable
                // hash of the location name, so it is the same in every world. Example: a masked
                // hash of 16384 gives about π/2, so the point lies 70 m along +z.
                float angle = (StringExtensionMethods.GetStableHashCode(wanted[1]) & 0xFFFF) / 65535f *
                    Mathf.PI * 2f;
                answer.Write(best.m_position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 70f);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
        }

        /// <summary>
        /// Client side of the answer. It pins the point unless a pin is already there, uses up the
        /// map, records that it was read and where it pointed, and then shows the point on the map.
        /// </summary>
        private static void OnAnswer(long sender, ZPackage answer)
        {
            // Reset first, so the 3-second wait is lifted even if the answer ends early below.
            waitingSince = -100f;
            string map = answer.ReadString();
            Player player = Player.m_localPlayer;
            if (player == null || Minimap.instance == null)
            {
                return;
            }
            if (!answer.ReadBool())
            {
                player.Message(MessageHud.MessageType.Center, "$iov_story_nomap");
                return;
            }
            Vector3 where = answer.ReadVector3();
            string label = "";
            foreach (string[] candidate in Maps)
            {
                if (candidate[0] == map)
                {
                    label = candidate[2];
                }
            }
            if (!SeaChart.HasPin(where))
            {
                Minimap.instance.DiscoverLocation(where, Minimap.PinType.Icon3, label, false);
            }
            player.Message(MessageHud.MessageType.Center, "$iov_story_mapped");
            // Only a map really taken from the inventory is recorded as read, with its x and z
            // stored in round-trip invariant format as "x;z" for NeedsMap.
            if (Take(player, map))
            {
                player.SetSeenTutorial(ReadKey(map));
                player.m_customData[ReadKey(map)] = where.x.ToString("R", CultureInfo.InvariantCulture) + ";" +
                    where.z.ToString("R", CultureInfo.InvariantCulture);
            }
            // The inventory is closed so the map can be shown; ShowLater waits 0.3 s before
            // showing it.
            if (InventoryGui.IsVisible())
            {
                InventoryGui.instance.Hide();
            }
            Plugin.Instance.StartCoroutine(ShowLater(where));
        }

        /// <summary>
        /// Read flags are per map and per world. For example, Map2 in a world with UID 123 gives
        /// "iovmapread_iov_storymap2123"; without ZNet there is no UID suffix.
        /// </summary>
        private static string ReadKey(string map)
        {
            return "iovmapread_" + map.ToLowerInvariant() + (ZNet.instance != null ? ZNet.instance.GetWorldUID().ToString() : "");
        }

        /// <summary>
        /// Uses the player's seen-tutorial list as storage for the read flag.
        /// </summary>
        internal static bool MapRead(Player player, string map)
        {
            return player != null && player.HaveSeenTutorial(ReadKey(map));
        }

        /// <summary>
        /// A map is needed when the player does not carry it and has never read it in this world,
        /// or has read it but its pin is gone. Missing or malformed stored coordinates count as not
        /// needed.
        /// </summary>
        internal static bool NeedsMap(Player player, string map)
        {
            if (player == null || Has(player, map))
            {
                return false;
            }
            if (!MapRead(player, map))
            {
                return true;
            }
            // Example: a stored "1200.5;-340" gives x 1200.5 and z −340; y is not stored, so the
            // pin check uses 0.
            string stored;
            if (!player.m_customData.TryGetValue(ReadKey(map), out stored) || Minimap.instance == null)
            {
                return false;
            }
            string[] parts = stored.Split(';');
            float x;
            float z;
            if (parts.Length != 2 ||
                !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
            {
                return false;
            }
            return !SeaChart.HasPin(new Vector3(x, 0f, z));
        }

        /// <summary>
        /// Skips showing the point if the inventory was opened again during the wait.
        /// </summary>
        private static IEnumerator ShowLater(Vector3 where)
        {
            yield return new WaitForSeconds(0.3f);
            if (Minimap.instance != null && !InventoryGui.IsVisible())
            {
                Minimap.instance.ShowPointOnMap(where);
            }
        }

        /// <summary>
        /// True when any of the six step fragments is carried; the Heart and the pickable prefabs
        /// are not checked.
        /// </summary>
        internal static bool CarriesPiece(Player player)
        {
            foreach (Step step in Steps)
            {
                if (Has(player, step.Piece))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Zero means Register has not set the hash, and then no player counts as calmed.
        /// </summary>
        internal static bool Calmed(Player player)
        {
            return calmEffect != 0 && player.GetSEMan().HaveStatusEffect(calmEffect);
        }

        /// <summary>
        /// Any one of the serpent charm, the Heart, or the sea boon's calm effect protects against
        /// serpents.
        /// </summary>
        internal static bool SerpentWarded(Player player)
        {
            SEMan seMan = player.GetSEMan();
            return (wardEffect != 0 && seMan.HaveStatusEffect(wardEffect)) ||
                (heartEffect != 0 && seMan.HaveStatusEffect(heartEffect)) ||
                (SeaBoons.CalmHash != 0 && seMan.HaveStatusEffect(SeaBoons.CalmHash));
        }

        /// <summary>
        /// Halves damage from serpents to the local player while warded; other attackers are
        /// matched out by their name token.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class SerpentWardPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                Player victim = __instance as Player;
                if (victim == null || victim != Player.m_localPlayer || hit == null || !SerpentWarded(victim))
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                if (attacker != null && attacker.m_name == "$enemy_serpent")
                {
                    hit.ApplyModifier(0.5f);
                }
            }
        }

        /// <summary>
        /// Pairs a Prefix and Postfix around Pickable.Interact: the prefix passes the prefab name
        /// on only for a first, non-repeat interaction with an unpicked rune or ash piece, and the
        /// postfix then records the fragment as found.
        /// </summary>
        [HarmonyPatch(typeof(Pickable), "Interact")]
        private static class AshPiecePatch
        {
            private static void Prefix(Pickable __instance, bool repeat, out string __state)
            {
                string name = Utils.GetPrefabName(__instance.gameObject);
                // The picked flag must be read before Interact runs, because the pick changes it.
                __state = !repeat && (name == AshPiece || name == RunePiece) && pickedField != null &&
                    !(bool)pickedField.GetValue(__instance) ? name : null;
            }

            private static void Postfix(Pickable __instance, Humanoid character, string __state)
            {
                if (__state == null)
                {
                    return;
                }
                // Only the ash piece wakes a crew, and only for the local player who picked it.
                MarkFound(__state == AshPiece ? Piece5 : Piece4);
                if (__state != AshPiece || character != Player.m_localPlayer || ZNetScene.instance == null)
                {
                    return;
                }
                Vector3 pole = __instance.transform.position;
                for (int i = 0; i < Crew.Length; i++)
                {
                    GameObject prefab = ZNetScene.instance.GetPrefab(Crew[i]);
                    if (prefab == null)
                    {
                        continue;
                    }
                    // The four crew stand at 45°, 135°, 225° and 315°, 5 m from the pole and 1.5 m
                    // up, each facing the pole, at level 2. For example, i = 1 gives 135°, about
                    // (−3.54, 1.5, 3.54) from the pole.
                    float angle = (i * 90f + 45f) * Mathf.Deg2Rad;
                    Vector3 at = pole + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 5f + Vector3.up * 1.5f;
                    GameObject clone = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(pole - at));
                    Character actual = clone.GetComponent<Character>();
                    if (actual != null)
                    {
                        actual.SetLevel(2);
                    }
                }
                character.Message(MessageHud.MessageType.Center, "$iov_story_ashes");
                Plugin.Debug("Story: Hafdís's crew wakes");
            }
        }

        /// <summary>
        /// Looks up the keeper row for a creature by prefab name; Ketill is not a keeper and
        /// returns null.
        /// </summary>
        internal static Keeper KeeperOf(Character character)
        {
            if (character == null)
            {
                return null;
            }
            string prefab = Utils.GetPrefabName(character.gameObject);
            foreach (Keeper keeper in Keepers)
            {
                if (keeper.Prefab == prefab)
                {
                    return keeper;
                }
            }
            return null;
        }

        /// <summary>
        /// Runs on each peer where the death is handled: it records the found fragment for Ketill
        /// and Hafdís, then, for keepers, sets their Down key, tells the final stand a keeper fell,
        /// and shows the death line to a local player within 60 m.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class KeeperDeathPatch
        {
            private static void Prefix(Character __instance)
            {
                string prefab = __instance != null ? Utils.GetPrefabName(__instance.gameObject) : "";
                if (prefab == Ketill)
                {
                    MarkFound(Piece1);
                }
                else if (prefab == Hafdis)
                {
                    MarkFound(Piece6);
                }
                Keeper keeper = KeeperOf(__instance);
                if (keeper == null)
                {
                    return;
                }
                Set(keeper.Down);
                IslandsOfValheim.FinalStand.Fallen();
                Player player = Player.m_localPlayer;
                if (player != null && Vector3.Distance(player.transform.position, __instance.transform.position) < 60f)
                {
                    player.Message(MessageHud.MessageType.Center, Texts.Get("iov_story_says", keeper.Name, "$" + keeper.Lines + "death"));
                }
            }
        }

        /// <summary>
        /// A keeper's hits on the local player push with a quarter of their usual force.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class KeeperPushPatch
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance != Player.m_localPlayer || KeeperOf(hit.GetAttacker()) == null)
                {
                    return;
                }
                hit.m_pushForce *= 0.25f;
            }
        }

        /// <summary>
        /// The first registered keeper, in array order, whose Down key is not set; null when all
        /// are down or none were registered.
        /// </summary>
        internal static Keeper NextKeeper()
        {
            foreach (Keeper keeper in Keepers)
            {
                if (!Key(keeper.Down) && PrefabManager.Instance.GetPrefab(keeper.Prefab) != null)
                {
                    return keeper;
                }
            }
            return null;
        }

        /// <summary>
        /// Only the current next keeper may come, and only if this marker never recorded it or the
        /// last visit was more than 10 minutes of network time ago.
        /// </summary>
        internal static bool MayCome(ZNetView marker, Keeper keeper)
        {
            if (keeper == null || Key(keeper.Down) || NextKeeper() != keeper || marker == null ||
                !marker.IsValid() || ZNet.instance == null)
            {
                return false;
            }
            // The visit time is stored on the marker's ZDO per keeper, so it is shared with other
            // peers and saved with the marker.
            long came = marker.GetZDO().GetLong(CameKey + keeper.Prefab, 0);
            return came == 0 || ZNet.instance.GetTime().Ticks - came > Again;
        }

        /// <summary>
        /// Records now as the keeper's last visit on this marker, which starts the 10-minute wait
        /// in MayCome.
        /// </summary>
        internal static void Came(ZNetView marker, Keeper keeper)
        {
            if (marker != null && marker.IsValid() && ZNet.instance != null)
            {
                marker.GetZDO().Set(CameKey + keeper.Prefab, ZNet.instance.GetTime().Ticks);
            }
        }
    }
}
