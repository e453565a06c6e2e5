/*
 * Each test starts a world through World.Start and moves the player with Reach and StandBy. It
 * then advances time with World.Run or Engine.RunFor and asserts on game singletons such as
 * ZoneSystem, StoreGui, Chat, MessageHud and the player's SEMan. Tale progress is read and set
 * through global keys, so tests clear ZoneSystem.instance.m_globalKeys to look at one key at a
 * time. Chat lines are matched through Said, which adds the trader's speaker prefix, and messages
 * through Shown. Every test ends with NoExceptions, so any exception Engine collected during the
 * run fails it.
 */
using System.Collections.Generic;
using System.Linq;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The sea trader's harbour and shop, the seafarer gear, Sævar's tale with its charts,
    /// the restless sea and the tale's consumables, all driven from the start.</summary>
    public class TaleTests
    {
        // ---- job 11: the harbour

        [Fact]
        public void OnlyTheFirstHarbourReachedIsBuiltWithSaevarHisChestTheSealAndTheMapIcons()
        {
            // Six harbour instances exist before any is reached, matching the SeaTraderIslets
            // value of 6 that StartTests finds in the config file.
            Player player = World.Start();
            Assert.Equal(6, ZoneSystem.instance.m_locationInstances.Values.Count(l => l.m_location.m_prefabName == "IoV_SeaHarbour"));

            // Reach takes the first candidate in m_locationInstances and runs two seconds there,
            // which the assertions below rely on for the harbour to be built.
            Vector3 harbour = Reach(player, "IoV_SeaHarbour");

            // The other candidate spots are gone; this one is placed.
            ZoneSystem.LocationInstance kept = ZoneSystem.instance.m_locationInstances.Values.Single(l => l.m_location.m_prefabName == "IoV_SeaHarbour");
            Assert.True(kept.m_placed);
            SeaTraderNpc saevar = Saevar();
            // Only nearness is checked: Sævar must stand within 40 m of the reached spot, not at a
            // fixed offset.
            Assert.True(Vector3.Distance(saevar.transform.position, harbour) < 40f);
            Transform chest = saevar.transform.Find(SeaTrader.ChestChild);
            Assert.NotNull(chest);
            // The chest child exists from the start but stays inactive while Sævar is present; the
            // Valhalla key switches it on below.
            Assert.False(chest.gameObject.activeSelf);
            Assert.Equal(Localization.instance.Localize("$iov_trader_name"), saevar.GetHoverName());

            HarbourSeal seal = Object.FindObjectsOfType<HarbourSeal>().Single();
            StandBy(player, seal);
            // StandBy puts the player 1.5 m to the side so the seal is in reach; a true return
            // means the seal handled the interaction.
            Assert.True(seal.Interact(player, false, false));
            Assert.True(Shown("$iov_seal_pet"));

            // Single demands exactly one icon entry per name, so a duplicate registration fails
            // here just as a missing one does.
            Minimap.LocationSpriteData anchor = Minimap.instance.m_locationIcons.Single(i => i.m_name == "IoV_SeaHarbour");
            Assert.NotNull(anchor.m_icon);
            Assert.NotNull(Minimap.instance.m_locationIcons.Single(i => i.m_name == "IoV_Story_Spirits").m_icon);

            // Once Valhalla is done he goes; his chest stays and still opens the store.
            ZoneSystem.instance.SetGlobalKey("iovvalhalladone");
            // One second is run so the new key is noticed before the chest and hover name are
            // checked.
            World.Run(1f);
            Assert.True(chest.gameObject.activeSelf);
            Assert.Equal(Localization.instance.Localize("$iov_saevarchest"), saevar.GetHoverName());
            StandBy(player, saevar);
            // The return value is ignored; what matters is that the store opens on his own Trader
            // component.
            saevar.Interact(player, false, false);
            Assert.True(StoreGui.IsVisible());
            Assert.Same(saevar.GetComponent<Trader>(), StoreGui.instance.m_trader);
            NoExceptions();
        }

        // ---- job 11: the shop

        [Fact]
        public void SaevarTalksFirstThenOpensAStoreThatBuysNothing()
        {
            Player player = World.Start();
            Reach(player, "IoV_SeaHarbour");
            SeaTraderNpc saevar = Saevar();
            StandBy(player, saevar);
            // After a second beside him he greets, and the last chat line must be one of the three
            // greeting variants.
            World.Run(1f);
            Assert.Contains(LastSaid(), new[] { 1, 2, 3 }.Select(i => Said("$iov_trader_greet" + i)));

            // First the tale: the first chart, no store.
            Assert.True(saevar.Interact(player, false, false));
            Assert.False(StoreGui.IsVisible());
            Assert.Equal(Said("$iov_story_q1_give"), LastSaid());
            Assert.Equal(1, Count(player, Story.Map1));

            // Nothing more to tell: the store, with the goods no key holds back.
            saevar.Interact(player, false, false);
            Assert.True(StoreGui.IsVisible());
            // Each entry is formatted as prefab, stack and price; these three are offered without
            // any key.
            Assert.Equal(new[] { "IoV_SeaChart 1 150", "IoV_AncientLure 10 40", "IoV_SeafarerCape 1 250" },
                StoreGui.instance.m_itemList.Select(i => i.m_prefab.name + " " + i.m_stack + " " + i.m_price));
            // The sell button is hidden outright.
            Assert.False(StoreGui.instance.m_sellButton.gameObject.activeSelf);

            // An item any other trader would buy is not sellable here.
            Give(player, "Amber", 5);
            ItemDrop.ItemData amber = Item(player, "Amber");
            int value = amber.m_shared.m_value;
            // Amber's value is raised to 10 so that by value alone it would be sellable, yet
            // GetSellableItem must still return null. The finally restores the value even if the
            // assertion fails, so the changed shared data does not outlive this check.
            amber.m_shared.m_value = 10;
            try { Assert.Null(StoreGui.instance.GetSellableItem()); }
            finally { amber.m_shared.m_value = value; }

            // Buying the chart takes 150 coins.
            Give(player, "Coins", 200);
            StoreGui.instance.SelectItem(StoreGui.instance.m_itemList[0]);
            // The first list entry is the chart at 150; with 200 coins given, buying it leaves 200
            // − 150 = 50.
            Assert.True(StoreGui.instance.BuyItem());
            Assert.Equal(1, Count(player, "IoV_SeaChart"));
            Assert.Equal(50, Count(player, "Coins"));
            NoExceptions();
        }

        [Fact]
        public void EachKeyUnlocksItsGoodsAndValhallaDoneTakesAFifthOff()
        {
            Player player = World.Start();
            Reach(player, "IoV_SeaHarbour");
            SeaTraderNpc saevar = Saevar();
            StandBy(player, saevar);
            Trader trader = saevar.GetComponent<Trader>();
            // Goods reads the trader's current offer as prefab, stack and price, so each call
            // reflects the global keys set at that moment.
            string[] Goods() => trader.GetAvailableItems().Select(i => i.m_prefab.name + " " + i.m_stack + " " + i.m_price).ToArray();

            string[] always = { "IoV_SeaChart 1 150", "IoV_AncientLure 10 40", "IoV_SeafarerCape 1 250" };
            Assert.Equal(always, Goods());
            ZoneSystem.instance.SetGlobalKey("defeated_bonemass");
            Assert.Equal(always.Concat(new[] { "IoV_CaulkingKit 3 150", "IoV_CaptainHat 1 350", "IoV_SaltedFish 5 45" }), Goods());
            // Keys are cleared between checks so each boss key is seen on its own; otherwise goods
            // from earlier keys would pile up in the list.
            ZoneSystem.instance.m_globalKeys.Clear();
            ZoneSystem.instance.SetGlobalKey("defeated_dragon");
            Assert.Equal(always.Concat(new[] { "IoV_SeafarerVest 1 650", "IoV_DeckhandTrousers 1 550", "IoV_StormMead 3 120", "IoV_Hardtack 5 70" }), Goods());
            ZoneSystem.instance.m_globalKeys.Clear();
            ZoneSystem.instance.SetGlobalKey("defeated_goblinking");
            Assert.Equal(always.Concat(new[] { "IoV_RansBlessing 2 200" }), Goods());

            // The tale's steps, each its own.
            ZoneSystem.instance.m_globalKeys.Clear();
            // Steps and tale are paired by index: each tale key adds exactly one good to the three
            // fixed ones.
            string[] steps = { Story.FirstTold, Story.KetillDone, Story.SigrunDone, Story.OrmrDone, Story.DvergrDone, Story.AshesDone };
            string[] tale = { "IoV_BrimOil 1 60", "IoV_StormGlass 1 120", "IoV_GullFeather 3 100", "IoV_BrimHarpoon 1 600", "IoV_SerpentCharm 2 150", "IoV_AshTar 1 200" };
            for (int i = 0; i < steps.Length; i++)
            {
                ZoneSystem.instance.m_globalKeys.Clear();
                ZoneSystem.instance.SetGlobalKey(steps[i]);
                Assert.Equal(always.Concat(new[] { tale[i] }), Goods());
            }

            // Valhalla done: 80 %, rounded; the store shows the same, and his own prices stay.
            ZoneSystem.instance.SetGlobalKey("iovvalhalladone");
            // The loop left AshesDone set, so the list is the three fixed goods plus Ash Tar, each
            // at 80 %: 150→120, 40→32, 250→200, 200→160.
            Assert.Equal(new[] { "IoV_SeaChart 1 120", "IoV_AncientLure 10 32", "IoV_SeafarerCape 1 200", "IoV_AshTar 1 160" }, Goods());
            World.Run(1f);
            saevar.Interact(player, false, false);
            // The open store must list the same discounted prices. m_items[0] still reads 150, so
            // the discount is computed for the listing rather than written back into m_items.
            Assert.Equal(new[] { 120, 32, 200, 160 }, StoreGui.instance.m_itemList.Select(i => i.m_price));
            Assert.Equal(150, trader.m_items[0].m_price);
            NoExceptions();
        }

        // ---- job 12: seafarer gear, food and the Caulking Kit

        [Fact]
        public void TheSeafarerGearFoodAndCaulkingKitDoWhatTheySay()
        {
            Player player = World.Start();
            // UseItem on a piece that is not worn puts it on; the same call on a worn piece later
            // takes it off, which the steps below use to break the set.
            foreach (string piece in new[] { SeafarerGear.Hat, SeafarerGear.Vest, SeafarerGear.Trousers, SeafarerGear.Cape })
            {
                Give(player, piece);
                player.UseItem(null, Item(player, piece), true);
            }
            SEMan seman = player.GetSEMan();
            // The lure prefab must carry an ItemGlow, inactive children included.
            Assert.NotNull(ObjectDB.instance.GetItemPrefab(SeafarerGear.Lure).GetComponentInChildren<ItemGlow>(true));
            // Fishing must read 10 once all four pieces are worn.
            Assert.Equal(10f, player.GetSkills().GetSkillLevel(Skills.SkillType.Fishing));
            Assert.Equal(-0.25f, ((SE_Stats)Effect(player, "IoV_SE_SeafarerVest")).m_swimStaminaUseModifier);
            // The full set: swim +25 %, and rain leaves the wearer dry; the cape keeps the cold off.
            Assert.Equal(0.25f, seman.GetSpeedModifier(true), 3);
            // Rain is forced and half a second run. With the full set, wet must not appear, and
            // AddStatusEffect for cold returns null because it is refused.
            EnvMan.instance.SetForceEnvironment("Rain");
            World.Run(0.5f);
            Assert.False(seman.HaveStatusEffect(SEMan.s_statusEffectWet));
            Assert.Null(seman.AddStatusEffect(SEMan.s_statusEffectCold, true));

            // The trousers alone: wet, for half the usual time.
            player.UseItem(null, Item(player, SeafarerGear.Hat), true);
            Assert.False(seman.HaveStatusEffect(Effect(player, "IoV_SE_ChildOfTheSea")?.NameHash() ?? 0));
            World.Run(0.5f);
            // With the trousers still on, wet lasts 60 s; once they are off it is re-applied at
            // 120 s, so the trousers halve it.
            Assert.Equal(60f, seman.GetStatusEffect(SEMan.s_statusEffectWet).m_ttl);
            player.UseItem(null, Item(player, SeafarerGear.Cape), true);
            // Without the cape, cold is accepted again.
            Assert.NotNull(seman.AddStatusEffect(SEMan.s_statusEffectCold, true));
            player.UseItem(null, Item(player, SeafarerGear.Trousers), true);
            // Wet is removed first so the next rain tick applies a fresh effect whose ttl reflects
            // the trousers being off.
            seman.RemoveStatusEffect(SEMan.s_statusEffectWet);
            World.Run(0.5f);
            Assert.Equal(120f, seman.GetStatusEffect(SEMan.s_statusEffectWet).m_ttl);

            // Storm Mead: both off, and kept off for ten minutes.
            Give(player, SeafarerGear.StormMead);
            player.UseItem(null, Item(player, SeafarerGear.StormMead), true);
            // The mead's effect lasts 600 s, the ten minutes.
            Assert.Equal(600f, Effect(player, "IoV_SE_StormMead").m_ttl);
            World.Run(0.5f);
            Assert.False(seman.HaveStatusEffect(SEMan.s_statusEffectWet));
            Assert.Null(seman.AddStatusEffect(SEMan.s_statusEffectCold, true));
            Assert.False(seman.HaveStatusEffect(SEMan.s_statusEffectCold));
            // The forced environment is reset so rain does not carry into the checks that follow.
            EnvMan.instance.SetForceEnvironment("");

            // Rán's Blessing: swim +40 %, swim stamina -40 %, ten minutes.
            Give(player, SeafarerGear.RansBlessing);
            player.UseItem(null, Item(player, SeafarerGear.RansBlessing), true);
            SE_Stats ran = (SE_Stats)Effect(player, "IoV_SE_RansBlessing");
            Assert.Equal((0.4f, -0.4f, 600f), (ran.m_swimSpeedModifier, ran.m_swimStaminaUseModifier, ran.m_ttl));

            // The foods.
            Give(player, SeafarerGear.SaltedFish);
            Give(player, SeafarerGear.Hardtack);
            player.UseItem(null, Item(player, SeafarerGear.SaltedFish), true);
            player.UseItem(null, Item(player, SeafarerGear.Hardtack), true);
            // Each tuple is health, stamina and burn time in seconds, in eating order: Salted Fish
            // 25/50 for 2400 s, Hardtack 35/35 for 3600 s.
            Assert.Equal(new[] { (25f, 50f, 2400f), (35f, 35f, 3600f) },
                player.GetFoods().Select(f => (f.m_health, f.m_stamina, f.m_item.m_shared.m_foodBurnTime)));
            // Max health is 25 that does not come from food, plus the foods' 25 and 35, giving 85.
            Assert.Equal(25f + 25f + 35f, player.GetMaxHealth());

            // The Caulking Kit: no ship, a whole ship, a worn one.
            Give(player, SeafarerGear.Caulk, 2);
            // Two kits are given. With no ship near, and with a whole ship, no kit is used up;
            // only the worn-ship repair consumes one, leaving 1.
            player.UseItem(null, Item(player, SeafarerGear.Caulk), true);
            Assert.True(Shown("$iov_caulk_noship"));
            // A Karve is spawned on the player's position and given 0.2 s before the kit looks for
            // a ship.
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), player.transform.position, Quaternion.identity).GetComponent<Ship>();
            World.Run(0.2f);
            player.UseItem(null, Item(player, SeafarerGear.Caulk), true);
            Assert.True(Shown("$iov_caulk_fine"));
            WearNTear hull = ship.GetComponent<WearNTear>();
            // 200 damage leaves the hull worn; the kit must bring its health percentage back to 1.
            hull.ApplyDamage(200f);
            player.UseItem(null, Item(player, SeafarerGear.Caulk), true);
            Assert.True(Shown("$iov_caulk_done"));
            Assert.Equal(1f, hull.GetHealthPercentage());
            Assert.Equal(1, Count(player, SeafarerGear.Caulk));
            NoExceptions();
        }

        // ---- job 13: Sævar's tale

        [Fact]
        public void SaevarsTaleRunsItsSevenStepsToTheHeartOfTheSea()
        {
            Player player = World.Start();
            Reach(player, "IoV_SeaHarbour");
            SeaTraderNpc saevar = Saevar();
            StandBy(player, saevar);
            // The first talk hands over Map1, the chart whose pin lies by the old harbour.
            saevar.Interact(player, false, false);
            Assert.Equal(1, Count(player, Story.Map1));

            // 1: the beacon of the old harbour, lit with its islet's fuel, then back to Sævar.
            Reach(player, Story.OldHarbour);
            // Reach went to the first OldHarbour instance, and the beacon nearest the player is
            // taken as that islet's.
            IsletBeacon beacon = Object.FindObjectsOfType<IsletBeacon>().OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)).First();
            // The fuel comes from the beacon's own tier, looked up by its prefab name, using the
            // first BeaconFuel entry; each Cost gives an item and an amount.
            foreach (Cost cost in IsletBeacons.TierOf(Utils.GetPrefabName(beacon.gameObject)).BeaconFuel[0]) Give(player, cost.Item, cost.Amount);
            StandBy(player, beacon);
            Assert.True(beacon.Interact(player, false, false));
            // Two seconds are run for the beacon to light and the HarbourLit key to be set.
            World.Run(2f);
            Assert.True(Story.Key(Story.HarbourLit));
            Assert.True(Shown("$iov_story_lit"));
            StandBy(player, saevar);
            // Back at Sævar, the lit harbour closes step one: the done line, the FirstTold key,
            // the Brim lore in the text viewer and Map2 must all follow.
            saevar.Interact(player, false, false);
            Assert.Equal(Said("$iov_story_q1_done"), LastSaid());
            Assert.True(Story.Key(Story.FirstTold));
            Assert.Equal(Localization.instance.Localize("$iov_lore_brim"), TextViewer.instance.m_topic);
            Assert.Equal(1, Count(player, Story.Map2));

            // 2-4: Ketill's, Sigrún's and Ormr's fragments (their own fights and catches bring them).
            HandIn(player, saevar, Story.Piece1, "iov_story_q2_", Story.KetillDone, "$iov_lore_ketill", Story.Map3);
            HandIn(player, saevar, Story.Piece2, "iov_story_q3_", Story.SigrunDone, "$iov_lore_sigrun", Story.Map4);
            HandIn(player, saevar, Story.Piece3, "iov_story_q4_", Story.OrmrDone, "$iov_lore_ormr", Story.Map5);

            // 5: the Dvergr hold's pole gives its fragment.
            Reach(player, Story.DvergrHold);
            // Exactly one pickable of the RunePiece prefab may exist in the scene.
            Pickable rune = Object.FindObjectsOfType<Pickable>().Single(p => Utils.GetPrefabName(p.gameObject) == Story.RunePiece);
            StandBy(player, rune);
            Assert.True(rune.Interact(player, false, false));
            // The player is moved onto the pole's spot for half a second so the fragment it yields
            // reaches the inventory.
            player.transform.position = rune.transform.position;
            World.Run(0.5f);
            Assert.Equal(1, Count(player, Story.Piece4));
            // The fragment is already held, so HandIn gets null and gives nothing itself.
            HandIn(player, saevar, null, "iov_story_q5_", Story.DvergrDone, "$iov_lore_dvergr", Story.Map6);

            // 6: the Ashes' pole wakes four Charred.
            Reach(player, Story.AshIslet);
            Pickable ash = Object.FindObjectsOfType<Pickable>().Single(p => Utils.GetPrefabName(p.gameObject) == Story.AshPiece);
            StandBy(player, ash);
            // Charred already present are counted first, so exactly the four the pole wakes are
            // measured.
            int charred = Object.FindObjectsOfType<Character>().Count(c => c.m_name.StartsWith("$enemy_charred"));
            Assert.True(ash.Interact(player, false, false));
            Assert.Equal(charred + 4, Object.FindObjectsOfType<Character>().Count(c => c.m_name.StartsWith("$enemy_charred")));
            Assert.True(Shown("$iov_story_ashes"));
            player.transform.position = ash.transform.position;
            World.Run(0.5f);
            Assert.Equal(1, Count(player, Story.Piece5));
            HandIn(player, saevar, null, "iov_story_q6_", Story.AshesDone, "$iov_lore_hafdis", Story.Map7);

            // 7: Hafdís's fragment ends the tale: the beam, Sævar leaving, the Heart.
            Give(player, Story.Piece6);
            saevar.Interact(player, false, false);
            Assert.Equal(Said("$iov_story_q7_done"), LastSaid());
            Assert.True(Story.Key(Story.FinalDone));
            // After 3.5 s the beam must stand within 0.1 m of Sævar, while the Heart is still not
            // given.
            World.Run(3.5f);
            LightBeam beam = Object.FindObjectsOfType<LightBeam>().Single();
            Assert.True(Vector3.Distance(beam.transform.position, saevar.transform.position) < 0.1f);
            Assert.Equal(0, Count(player, Story.BrimHeart));
            // Twelve more seconds in 0.25 s steps let Sævar leave: the chest shows, the Heart
            // arrives and the light lore opens.
            Engine.RunFor(12f, 0.25f);
            Assert.True(saevar.transform.Find(SeaTrader.ChestChild).gameObject.activeSelf);
            Assert.Equal(1, Count(player, Story.BrimHeart));
            Assert.Equal(Localization.instance.Localize("$iov_lore_light"), TextViewer.instance.m_topic);
            // Interact now returns false yet the store opens, the way the chest behaves in the
            // harbour test.
            Assert.False(saevar.Interact(player, false, false));
            Assert.True(StoreGui.IsVisible());
            NoExceptions();
        }

        [Fact]
        public void TheTaleTakesFragmentsInOrderGivesALostOneBackNextDayAndDropsDuplicates()
        {
            Player player = World.Start();
            Reach(player, "IoV_SeaHarbour");
            SeaTraderNpc saevar = Saevar();
            StandBy(player, saevar);
            // HarbourLit is set directly, so the first talk closes step one and sets FirstTold
            // without lighting a beacon.
            ZoneSystem.instance.SetGlobalKey(Story.HarbourLit);
            saevar.Interact(player, false, false);
            Assert.True(Story.Key(Story.FirstTold));

            // Ormr's fragment waits while Ketill's step is open: no hand-in, the store opens.
            Give(player, Story.Piece3);
            // A false return with the store open means the out-of-turn fragment was not taken.
            Assert.False(saevar.Interact(player, false, false));
            Assert.False(Story.Key(Story.OrmrDone));
            Assert.Equal(1, Count(player, Story.Piece3));
            // The store is hidden so the next interaction does not start with it already open.
            StoreGui.instance.Hide();

            // Ketill's fragment, carried a while (its day is noted), then lost.
            Give(player, Story.Piece1);
            // The fragment is carried for 2.5 s so the day it was held gets noted before it is
            // removed.
            Engine.RunFor(2.5f, 0.1f);
            player.GetInventory().RemoveItem(Item(player, Story.Piece1));
            Assert.False(saevar.Interact(player, false, false));
            Assert.Contains(Said("$iov_story_lost_wait"), Chat.instance.m_said);
            Assert.Equal(0, Count(player, Story.Piece1));
            StoreGui.instance.Hide();
            // The next day he gives it again.
            ZNet.instance.m_startTime += EnvMan.instance.m_dayLengthSec;
            // The first talk on the new day hands the fragment back, and the second hands it in.
            Assert.True(saevar.Interact(player, false, false));
            Assert.Equal(Said("$iov_story_lost_give"), LastSaid());
            Assert.Equal(1, Count(player, Story.Piece1));
            Assert.True(saevar.Interact(player, false, false));
            Assert.True(Story.Key(Story.KetillDone));

            // A second fragment of a done step goes; the next step's chart comes before Ormr's turn.
            Give(player, Story.Piece1);
            // A second fragment for a step already done must be gone within 2.5 s.
            Engine.RunFor(2.5f, 0.1f);
            Assert.Equal(0, Count(player, Story.Piece1));
            // The next talk gives Map3 for Sigrún's step. The one after returns false because
            // Ormr's fragment still waits, and it stays in the inventory.
            Assert.True(saevar.Interact(player, false, false));
            Assert.Equal(1, Count(player, Story.Map3));
            Assert.False(saevar.Interact(player, false, false));
            Assert.False(Story.Key(Story.OrmrDone));
            Assert.Equal(1, Count(player, Story.Piece3));
            NoExceptions();
        }

        /// <summary>Hands a fragment in (given first when named), then asks for the next chart.</summary>
        private static void HandIn(Player player, SeaTraderNpc saevar, string piece, string lines, string done, string lore, string nextMap)
        {
            if (piece != null) Give(player, piece);
            StandBy(player, saevar);
            Assert.True(saevar.Interact(player, false, false));
            Assert.Equal(Said("$" + lines + "done"), LastSaid());
            Assert.True(Story.Key(done));
            Assert.Equal(Localization.instance.Localize(lore), TextViewer.instance.m_topic);
            Assert.Contains(lore, player.m_knownTexts.Keys);
            Assert.True(saevar.Interact(player, false, false));
            Assert.Equal(1, Count(player, nextMap));
        }

        // ---- job 14: tale charts

        [Fact]
        public void ReadingATaleChartPinsItsPlaceAndADeletedPinBringsTheChartBack()
        {
            Player player = World.Start();
            Reach(player, "IoV_SeaHarbour");
            SeaTraderNpc saevar = Saevar();
            StandBy(player, saevar);
            saevar.Interact(player, false, false);

            // Reading Map1 uses it up and pins its place.
            player.UseItem(null, Item(player, Story.Map1), true);
            World.Run(0.5f);
            Minimap.PinData pin = Minimap.instance.m_pins.Single(p => p.m_name == "$iov_storypin1");
            // The pin must lie 70 m, give or take 0.5 m, from some OldHarbour instance on the
            // horizontal plane, so it sits off the spot rather than on it.
            Assert.Contains(ZoneSystem.instance.m_locationInstances.Values.Where(l => l.m_location.m_prefabName == Story.OldHarbour),
                l => Mathf.Abs(Utils.DistanceXZ(l.m_position, pin.m_pos) - 70f) < 0.5f);
            Assert.True(Shown("$iov_story_mapped"));
            Assert.Equal(0, Count(player, Story.Map1));
            // The minimap's shown point equals the pin, so the map was opened on it.
            Assert.Equal(pin.m_pos, Minimap.instance.m_shownPoint);

            // Read and pinned: not given again, until the pin is deleted.
            Assert.False(saevar.Interact(player, false, false));
            StoreGui.instance.Hide();
            Minimap.instance.RemovePin(pin);
            Assert.True(saevar.Interact(player, false, false));
            Assert.Equal(1, Count(player, Story.Map1));
            NoExceptions();
        }

        [Fact]
        public void AChartOfAPlaceThisWorldLacksSaysNoMapAndStays()
        {
            // World.Start is given a section and a setting line; with SeaTraderIslets at 0, the
            // place this chart points to is expected to be absent.
            Player player = World.Start("[1 - World generation]", "SeaTraderIslets = 0");
            Give(player, Story.Map2);
            player.UseItem(null, Item(player, Story.Map2), true);
            World.Run(0.5f);
            Assert.True(Shown("$iov_story_nomap"));
            // No pin is added, and the chart is kept with a count of 1.
            Assert.Empty(Minimap.instance.m_pins);
            Assert.Equal(1, Count(player, Story.Map2));
            NoExceptions();
        }

        // ---- job 15: the restless sea

        [Fact]
        public void AFragmentCarriedAtSeaBringsTheStormStepByStepAndSerpentsAndTheCalmReturns()
        {
            // Serpent rolls are set to every 1.5 minutes, which is 90 s.
            Player player = World.Start("[3 - Gameplay]", "RestlessSeaSerpentMinutes = 1.5");
            Ship ship = OnDeepSea(player);
            // The transition duration is saved here so it can be compared once the sea calms.
            float transition = EnvMan.instance.m_transitionDuration;

            Give(player, Story.Piece1);
            var weathers = new List<(string, double)>();
            var serpents = new List<double>();
            double start = -1;
            // At most 1200 half-second steps, 600 s, are run; the loop stops as soon as two
            // serpents have been seen.
            for (int i = 0; i < 1200; i++)
            {
                Engine.RunFor(0.5f, 0.5f);
                // start is the time the restless message first shows, and serpent times are
                // measured from it.
                if (start < 0 && Shown("$iov_sea_restless")) start = Time.timeAsDouble;
                // An entry is added only when m_forceEnv changes, so the list holds each weather
                // once along with the time it began.
                if (weathers.Count == 0 || weathers[^1].Item1 != EnvMan.instance.m_forceEnv) weathers.Add((EnvMan.instance.m_forceEnv, Time.timeAsDouble));
                foreach (Character serpent in Character.GetAllCharacters().Where(c => c.m_name == "$enemy_serpent").ToList())
                {
                    // Each serpent must appear 40 to 50 m from the player. It is destroyed once
                    // logged so the next roll is seen as a new one.
                    Assert.InRange(Vector3.Distance(serpent.transform.position, player.transform.position), 40f, 50f);
                    serpents.Add(Time.timeAsDouble - start);
                    ZNetScene.instance.Destroy(serpent.gameObject);
                }
                if (serpents.Count >= 2) break;
            }
            Assert.True(start >= 0);
            Assert.Equal(new[] { "", "LightRain", "Rain", "ThunderStorm" }, weathers.Select(w => w.Item1));
            // Each weather step must follow the one before after 19.5 to 22.5 s, leaving room for
            // half-second sampling.
            Assert.InRange(weathers[2].Item2 - weathers[1].Item2, 19.5, 22.5);
            Assert.InRange(weathers[3].Item2 - weathers[2].Item2, 19.5, 22.5);
            // Rolls come a minute after the change, then every 1.5 minutes.
            Assert.Equal(2, serpents.Count);
            // With 90 s rolls the first serpent is due at 60 s and the second at 150 s, and (150 −
            // 60) % 90 = 0. Up to 2.6 s late or 0.1 s early is allowed for sampling.
            foreach (double at in serpents) Assert.InRange((at - 60.0) % 90.0, -0.1, 2.6);

            // Set down: calm, and the weather steps back the same way.
            player.GetInventory().RemoveItem(Item(player, Story.Piece1));
            weathers.Clear();
            // 160 half-second steps, 80 s, are enough for three steps back at the same pace of
            // about 20 s each.
            for (int i = 0; i < 160; i++)
            {
                Engine.RunFor(0.5f, 0.5f);
                if (weathers.Count == 0 || weathers[^1].Item1 != EnvMan.instance.m_forceEnv) weathers.Add((EnvMan.instance.m_forceEnv, Time.timeAsDouble));
            }
            Assert.True(Shown("$iov_sea_calm"));
            Assert.Equal(new[] { "ThunderStorm", "Rain", "LightRain", "" }, weathers.Select(w => w.Item1));
            // m_transitionDuration must match what it was before the storm.
            Assert.Equal(transition, EnvMan.instance.m_transitionDuration);
            Assert.NotNull(ship);
            NoExceptions();
        }

        [Theory]
        [InlineData("StormOnly", "ThunderStorm")]
        [InlineData("Off", "")]
        public void TheRestlessSeaSettingLeavesOutTheSerpentsOrAllOfIt(string mode, string weather)
        {
            // With rolls every minute, 300 one-second steps give several chances for a serpent, so
            // seeing none means the mode left them out.
            Player player = World.Start("[3 - Gameplay]", "RestlessSea = " + mode, "RestlessSeaSerpentMinutes = 1");
            OnDeepSea(player);
            Give(player, Story.Piece1);
            bool serpent = false;
            for (int i = 0; i < 300; i++)
            {
                Engine.RunFor(1f, 1f);
                serpent |= Character.GetAllCharacters().Any(c => c.m_name == "$enemy_serpent");
            }
            Assert.Equal(weather, EnvMan.instance.m_forceEnv);
            // The restless message shows in StormOnly but not in Off.
            Assert.Equal(mode != "Off", Shown("$iov_sea_restless"));
            Assert.False(serpent);
            NoExceptions();
        }

        /// <summary>A ship on deep open sea, with the player aboard.</summary>
        private static Ship OnDeepSea(Player player)
        {
            WorldGenerator world = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // A point counts as deep when its biome is Ocean and the ground lies more than 20 m
            // below the water level.
            bool Deep(float x, float z) => world.GetBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.Ocean && world.GetHeight(x, z) < water - 20f;
            // Sixteen points on a 60 m ring, one every 22.5° (π/8), plus the centre when k is 16,
            // must all be deep.
            return Aboard(player, p => Enumerable.Range(0, 17).All(k => k == 16 ? Deep(p.x, p.z) : Deep(p.x + 60f * Mathf.Cos(k * Mathf.PI / 8f), p.z + 60f * Mathf.Sin(k * Mathf.PI / 8f))));
        }

        /// <summary>A ship at the first sea spot (ring by ring out from the centre) that suits, with the player aboard.</summary>
        private static Ship Aboard(Player player, System.Func<Vector3, bool> suits)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            // Rings run from 1500 m to under 10 000 m in 100 m steps. The angle step 100 / r keeps
            // about 100 m of arc between tries; at 1500 m that is 0.0667 rad, about 94 tries.
            for (float r = 1500f; r < 10000f; r += 100f)
                for (float a = 0f; a < 2f * Mathf.PI; a += 100f / r)
                {
                    Vector3 at = new Vector3(r * Mathf.Cos(a), water, r * Mathf.Sin(a));
                    if (!suits(at)) continue;
                    player.transform.position = at;
                    Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity).GetComponent<Ship>();
                    // One second is run so the player counts as aboard, and GetLocalShip must then
                    // return this ship.
                    Engine.RunFor(1f, 0.1f);
                    Assert.Same(ship, Ship.GetLocalShip());
                    return ship;
                }
            // If no spot in any ring suits, the calling test fails here.
            throw new Xunit.Sdk.XunitException("no such sea");
        }

        // ---- job 18: the tale's consumables and the Heart of the Sea

        [Fact]
        public void TheTalesConsumablesAndTheHeartWorkAsTold()
        {
            Player player = World.Start();
            SEMan seman = player.GetSEMan();

            // Brim Oil feeds a beacon.
            Reach(player, Story.OldHarbour);
            IsletBeacon beacon = Object.FindObjectsOfType<IsletBeacon>().OrderBy(b => Vector3.Distance(b.transform.position, player.transform.position)).First();
            // Two Brim Oil are given and one is left after lighting, so the beacon took exactly
            // one.
            Give(player, Story.BrimOil, 2);
            StandBy(player, beacon);
            Assert.True(beacon.Interact(player, false, false));
            World.Run(1f);
            Assert.True(Story.Key(Story.HarbourLit));
            Assert.Equal(1, Count(player, Story.BrimOil));

            // Storm Glass: ten minutes of calm, so a carried fragment stirs nothing.
            Use(player, Story.StormGlass);
            Assert.Equal(600f, Effect(player, "IoV_SE_StormGlass").m_ttl);
            Give(player, Story.Piece1);
            // 25 s is longer than the gap between weather steps seen in the restless-sea test, yet
            // neither the message nor a forced weather may appear.
            Engine.RunFor(25f, 0.5f);
            Assert.False(Shown("$iov_sea_restless"));
            Assert.Equal("", EnvMan.instance.m_forceEnv);
            player.GetInventory().RemoveItem(Item(player, Story.Piece1));

            // Gull Feather: a tailwind for five minutes.
            Use(player, Story.GullFeather);
            StatusEffect wind = Effect(player, "IoV_SE_Tailwind");
            // The effect must carry the TailWind attribute and last 300 s.
            Assert.Equal((StatusEffect.StatusAttribute.TailWind, 300f), (wind.m_attributes, wind.m_ttl));

            // Harpoon: a chitin spear's pierce × 1.3, and it can't be bettered.
            ItemDrop.ItemData.SharedData harpoon = ObjectDB.instance.GetItemPrefab(Story.Harpoon).GetComponent<ItemDrop>().m_itemData.m_shared;
            float spear = ObjectDB.instance.GetItemPrefab("SpearChitin").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_pierce;
            // The spear's pierce must be above zero for the ×1.3 comparison to mean anything.
            Assert.True(spear > 0f);
            Assert.Equal(spear * 1.3f, harpoon.m_damages.m_pierce, 3);
            // A max quality of 1 and no per-level damage mean the harpoon has no upgrade levels.
            Assert.Equal(1, harpoon.m_maxQuality);
            Assert.Equal(0f, harpoon.m_damagesPerLevel.GetTotalDamage());

            // Ash Tar: no Ashlands hull damage to the ship you are on while it lasts (this world has
            // no Ashlands, so the hot water's burn is called as the host calls it there).
            Ship ship = OnDeepSea(player);
            // A second ship 30 m away is not the one the player is aboard, so it must still burn.
            Ship other = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), player.transform.position + Vector3.right * 30f, Quaternion.identity).GetComponent<Ship>();
            World.Run(0.1f);
            // Burnt returns the hull health lost across a single TakeAshlandsDamage call.
            float Burnt(Ship burning)
            {
                WearNTear hull = burning.GetComponent<WearNTear>();
                float before = hull.GetHealth();
                burning.TakeAshlandsDamage();
                return before - hull.GetHealth();
            }
            // Before the tar, the ship underfoot loses its full m_ashlandsDamage.
            Assert.Equal(ship.m_ashlandsDamage, Burnt(ship));
            Use(player, Story.AshTar);
            Assert.Equal(600f, Effect(player, "IoV_SE_AshTar").m_ttl);
            Assert.Equal(0f, Burnt(ship));
            Assert.Equal(other.m_ashlandsDamage, Burnt(other));

            // The Heart: swim +30 %, swim stamina -30 %, and a ward against serpents.
            Give(player, Story.BrimHeart);
            player.UseItem(null, Item(player, Story.BrimHeart), true);
            SE_Stats heart = (SE_Stats)Effect(player, "IoV_SE_BrimHeart");
            Assert.Equal((0.3f, -0.3f), (heart.m_swimSpeedModifier, heart.m_swimStaminaUseModifier));
            // Story.SerpentWarded must report the ward once the Heart's effect is on.
            Assert.True(Story.SerpentWarded(player));
            NoExceptions();
        }

        [Fact]
        public void AWardedPlayerTakesHalfASerpentsHitAndAllOfAnyOtherHit()
        {
            Player player = World.Start();
            Character serpent = Object.Instantiate(ZNetScene.instance.GetPrefab("Serpent"), player.transform.position + Vector3.forward * 30f, Quaternion.identity).GetComponent<Character>();
            Character draugr = Object.Instantiate(ZNetScene.instance.GetPrefab("Draugr"), player.transform.position + Vector3.back * 30f, Quaternion.identity).GetComponent<Character>();
            World.Run(0.2f);
            // Lost refills health first, so each call measures one 10-point blunt hit from the
            // given attacker alone.
            float Lost(Character attacker)
            {
                player.SetHealth(player.GetMaxHealth());
                HitData hit = new HitData();
                hit.m_damage.m_blunt = 10f;
                hit.SetAttacker(attacker);
                player.Damage(hit);
                return player.GetMaxHealth() - player.GetHealth();
            }

            // Unwarded, the serpent's hit costs the full 10; with the charm it costs 5, while the
            // draugr's hit still costs 10.
            Assert.Equal(10f, Lost(serpent), 3);
            Use(player, Story.SerpentCharm);
            Assert.Equal(600f, Effect(player, "IoV_SE_SerpentWard").m_ttl);
            Assert.Equal(5f, Lost(serpent), 3);
            Assert.Equal(10f, Lost(draugr), 3);
            NoExceptions();
        }

        // ---- job 38: iov_light

        [Fact]
        public void IovLightShowsSaevarsBeamInFrontOfThePlayerForFifteenSeconds()
        {
            Player player = World.Start();
            // A yaw of 90° turns the player to face +X, so the beam is expected 5 m along
            // Vector3.right.
            player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Example.Host.Type("iov_light");
            LightBeam beam = Object.FindObjectsOfType<LightBeam>().Single();
            Assert.True(Vector3.Distance(player.transform.position + Vector3.right * 5f, beam.transform.position) < 0.01f);
            // The beam is made of four renderers plus one Light.
            Assert.Equal(4, beam.GetComponentsInChildren<Renderer>().Length);
            Light glow = beam.GetComponentInChildren<Light>();
            // Seven seconds in, the glow must exceed 2.9 in intensity; after 15.6 s in all, just
            // past fifteen seconds, the beam must be gone.
            Engine.RunFor(7f, 0.1f);
            Assert.True(glow.intensity > 2.9f);
            Engine.RunFor(8.6f, 0.1f);
            Assert.Empty(Object.FindObjectsOfType<LightBeam>());
            NoExceptions();
        }

        // ---- helpers

        /// <summary>The player arrives at the first candidate spot of a location and stays a moment.</summary>
        private static Vector3 Reach(Player player, string location)
        {
            // This is the first instance of that prefab in m_locationInstances, not the nearest.
            // The player is placed 5 m above it and 2 s are run in 0.1 s steps.
            Vector3 at = ZoneSystem.instance.m_locationInstances.Values.First(l => l.m_location.m_prefabName == location).m_position;
            player.transform.position = at + Vector3.up * 5f;
            Engine.RunFor(2f, 0.1f);
            return at;
        }

        private static void StandBy(Player player, Component thing)
        {
            // The player is placed 1.5 m along +X from the thing, then 0.2 s is run before any
            // interaction.
            player.transform.position = thing.transform.position + new Vector3(1.5f, 0f, 0f);
            World.Run(0.2f);
        }

        private static void Give(Player player, string prefab, int amount = 1) =>
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        private static void Use(Player player, string prefab)
        {
            Give(player, prefab);
            player.UseItem(null, Item(player, prefab), true);
        }

        /// <summary>
        /// Items are matched by drop prefab name, and items without a drop prefab are skipped;
        /// returns null when nothing matches.
        /// </summary>
        private static ItemDrop.ItemData Item(Player player, string prefab) =>
            player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);

        /// <summary>
        /// Stacks of every matching item are summed, so split stacks count together; the result is
        /// 0 when none is held.
        /// </summary>
        private static int Count(Player player, string prefab) =>
            player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        /// <summary>
        /// True if any shown message contains the localized text, so a token also matches inside a
        /// longer message.
        /// </summary>
        private static bool Shown(string token) =>
            MessageHud.instance.m_shown.Any(m => m.Value.Contains(Localization.instance.Localize(token)));

        /// <summary>
        /// Chat lines are expected with the IoV_SeaTrader speaker prefix before the localized text.
        /// </summary>
        private static string Said(string token) => "IoV_SeaTrader: " + Localization.instance.Localize(token);

        /// <summary>
        /// Returns an empty string when nothing has been said, so comparisons fail rather than
        /// throw.
        /// </summary>
        private static string LastSaid() => Chat.instance.m_said.LastOrDefault() ?? "";

        private static SeaTraderNpc Saevar() => Object.FindObjectsOfType<SeaTraderNpc>().Single();

        /// <summary>
        /// Matched on the status effect's object name; returns null when the player has none by
        /// that name.
        /// </summary>
        private static StatusEffect Effect(Player player, string name) =>
            player.GetSEMan().GetStatusEffects().FirstOrDefault(se => se.name == name);

        private static void NoExceptions() => Assert.Empty(Engine.Exceptions);
    }
}
