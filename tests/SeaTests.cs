using System.Collections.Generic;
using System.Linq;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 6-10: beacons, kept waters and Njörðr's statue, fishing grounds, the Sea Chart, Dvergr outposts.</summary>
    public class SeaTests
    {
        private static List<ZoneSystem.LocationInstance> Instances(string prefix) =>
            ZoneSystem.instance.m_locationInstances.Values.Where(l => l.m_location.m_prefabName.StartsWith(prefix))
                .OrderBy(l => l.m_position.magnitude).ToList();

        // Takes the player to the locations of a kind, nearest the centre first, until one is built with
        // the component wanted (and that passes the test).
        private static T Visit<T>(Player player, string prefix, System.Func<T, bool> test = null) where T : Component
        {
            foreach (ZoneSystem.LocationInstance place in Instances(prefix))
            {
                player.transform.position = place.m_position + Vector3.up * 5f;
                Engine.RunFrames(2);
                T found = Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                    .FirstOrDefault(c => Utils.DistanceXZ(c.transform.position, place.m_position) < 90f && (test == null || test(c)));
                if (found != null) return found;
            }
            return null;
        }

        private static void Give(Player player, string item, int amount) =>
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), amount);

        private static int Count(Player player, string item) =>
            player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        private static List<string> Shown() => MessageHud.instance.m_shown.Select(m => m.Value).ToList();

        private static int Around(Vector3 at, string name, float radius) =>
            Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                .Count(c => Utils.GetPrefabName(c.gameObject) == name && Utils.DistanceXZ(c.transform.position, at) < radius);

        private static void NoExceptions() => Assert.Empty(Engine.Exceptions);

        // Job 6: E on a beacon, without and with its fuel, then standing by it.
        [Fact]
        public void LightingABeaconTakesItsFuelCallsItsWaveAndPinsTheIsletsAround()
        {
            Player player = World.Start();
            // A Meadows islet whose beacon has other islets 60-700 m around it.
            IsletBeacon beacon = Visit<IsletBeacon>(player, "IoV_Islet_Meadows", b =>
                Commands.Islets(null).Any(i => Commands.Distance(i, b.transform.position) is > 60f and < 700f));
            Assert.NotNull(beacon);
            Vector3 at = beacon.transform.position;
            int around = Commands.Islets(null).Count(i => Commands.Distance(i, at) is > 60f and < 700f);
            player.transform.position = at + new Vector3(3f, 0f, 0f);

            string hover = beacon.GetHoverText();
            Assert.Contains("10 " + Localization.instance.Localize("$item_wood"), hover);
            Assert.Contains("5 " + Localization.instance.Localize("$item_resin"), hover);

            // Without the fuel: what it needs, and nothing lit.
            Assert.True(beacon.Interact(player, false, false));
            Assert.Equal(Texts.Get("iov_beacon_need", IsletBeacons.CostText(IsletTier.All[0])), Shown().Last());
            Engine.RunFrames(2);
            Assert.False(beacon.GetComponent<ZNetView>().GetZDO().GetBool(IsletBeacons.LitKey, false));
            Assert.Equal(0, Around(at, "Neck", 40f));

            Give(player, "Wood", 12);
            Give(player, "Resin", 5);
            Assert.True(beacon.Interact(player, false, false));
            Assert.True(beacon.GetComponent<ZNetView>().GetZDO().GetBool(IsletBeacons.LitKey, false));
            Assert.Equal(4, Around(at, "Neck", 40f));
            Assert.Equal(2, Count(player, "Wood"));
            Assert.Equal(0, Count(player, "Resin"));
            Assert.Contains(Localization.instance.Localize("$iov_beacon_flare"), Shown());
            // Lit, it can't be lit again.
            Assert.False(beacon.Interact(player, false, false));

            // Standing by it a moment: the islets around are pinned, fog cleared, and the news told.
            Engine.RunFor(12f, 0.1f);
            Assert.Equal(around, Minimap.instance.m_pins.Count(p => p.m_name == "$iov_pin_islet"));
            Assert.Contains(Minimap.instance.m_explored, e => e.Key == at && e.Value == 300f);
            Assert.Contains(Texts.Get("iov_beacon_reward", around.ToString()), Shown());
            // Of twenty Meadows islets, a third of them 60% lit: four.
            Assert.Contains(Texts.Get("iov_beacon_count", "1", "4"), Shown());
            Assert.Contains(Localization.instance.Localize("$iov_beacon_lit"), beacon.GetHoverText());
            // The compass page, from the server's tally.
            Assert.Contains(Texts.Get("iov_kept_line", Localization.instance.Localize(SeaBoons.Waters(IsletTier.All[0])), "1", "4"),
                player.m_knownTexts["$iov_kept_page"]);
            NoExceptions();
        }

        // Job 6: the beacon of the Old Harbour tells the tale it was lit.
        [Fact]
        public void TheOldHarbourBeaconSetsItsStoryKey()
        {
            Player player = World.Start();
            IsletBeacon beacon = Visit<IsletBeacon>(player, "IoV_Story_OldHarbour");
            Assert.NotNull(beacon);
            player.transform.position = beacon.transform.position + new Vector3(2f, 0f, 0f);
            Give(player, "Wood", 10);
            Give(player, "Resin", 5);
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovstory_harbour_lit"));
            Assert.True(beacon.Interact(player, false, false));
            World.Run(2f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovstory_harbour_lit"));
            Assert.Contains(Localization.instance.Localize("$iov_story_lit"), Shown());
            NoExceptions();
        }

        // A ship at a spot out at sea, the player aboard or not.
        private static Ship ShipAt(Vector3 at)
        {
            at.y = ZoneSystem.instance.m_waterLevel;
            return Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity).GetComponent<Ship>();
        }

        private static float Hit(Ship ship, float blunt)
        {
            WearNTear hull = ship.GetComponent<WearNTear>();
            float before = hull.GetHealth();
            HitData hit = new HitData();
            hit.m_damage.m_blunt = blunt;
            hull.Damage(hit);
            return before - hull.GetHealth();
        }

        // Job 7: with five Meadows islets a single lit beacon keeps their waters.
        [Fact]
        public void ABeaconBringingATierToItsQuotaKeepsItsWatersAndHalvesShipDamageThere()
        {
            Player player = World.Start("[1 - World generation]", "MeadowsIslets = 5");
            IsletTier meadows = IsletTier.All[0];
            IsletBeacon beacon = Visit<IsletBeacon>(player, "IoV_Islet_Meadows");
            Assert.NotNull(beacon);
            player.transform.position = beacon.transform.position + new Vector3(2f, 0f, 0f);
            Assert.False(SeaBoons.IsKept(meadows));
            Give(player, "Wood", 10);
            Give(player, "Resin", 5);
            Assert.True(beacon.Interact(player, false, false));
            World.Run(8f);

            Assert.True(ZoneSystem.instance.GetGlobalKey("iovkeptmeadows"));
            string waters = Localization.instance.Localize(SeaBoons.Waters(meadows));
            Assert.Single(Shown(), m => m == Texts.Get("iov_kept_now", waters));
            // Every islet of the tier on the map, and the compass page telling of it.
            foreach (ZoneSystem.LocationInstance islet in Commands.Islets(meadows))
                Assert.NotNull(Minimap.instance.GetClosestPin(islet.m_position, 1f, false));
            Assert.Contains(Texts.Get("iov_kept_line_done", waters), player.m_knownTexts["$iov_kept_page"]);
            // Told once.
            World.Run(4f);
            Assert.Single(Shown(), m => m == Texts.Get("iov_kept_now", waters));

            // Aboard a ship in the kept waters: the effect, and half the damage to its hull.
            Vector3 sea = beacon.transform.position.normalized * 1000f;
            Ship kept = ShipAt(sea);
            player.transform.position = kept.transform.position + Vector3.up;
            World.Run(3f);
            Assert.True(player.GetSEMan().HaveStatusEffect(SeaBoons.KeptHash));
            Assert.Equal(20f, Hit(kept, 40f), 3);
            // Out in the Swamp's waters, not kept: full damage, and the effect goes.
            Ship wild = ShipAt(beacon.transform.position.normalized * 3000f);
            player.transform.position = wild.transform.position + Vector3.up;
            World.Run(3f);
            Assert.False(player.GetSEMan().HaveStatusEffect(SeaBoons.KeptHash));
            Assert.Equal(40f, Hit(wild, 40f), 3);
            NoExceptions();
        }

        // Job 7: the statue at the harbour takes a starred fish for a boon, by the fish.
        [Fact]
        public void NjordsStatueTakesAStarredFishForWindCalmOrBounty()
        {
            Player player = World.Start();
            NjordStatue statue = Visit<NjordStatue>(player, "IoV_SeaHarbour");
            Assert.NotNull(statue);
            player.transform.position = statue.transform.position + new Vector3(2f, 0f, 0f);
            SEMan se = player.GetSEMan();

            // A fish with no star isn't enough.
            Give(player, "Fish1", 1);
            Assert.True(statue.Interact(player, false, false));
            Assert.Equal(Localization.instance.Localize("$iov_njord_need"), Shown().Last());
            Assert.Equal(1, Count(player, "Fish1"));

            // E offers the best starred fish: a two-star Fish2 gives the wind for 45 minutes.
            Give(player, "Fish2", 1);
            player.GetInventory().GetItem("$item_fish2").m_quality = 3;
            World.Run(2f);
            Assert.True(statue.Interact(player, false, false));
            Assert.Equal(0, Count(player, "Fish2"));
            Assert.True(se.HaveStatusEffect(SeaBoons.WindHash));
            Assert.Equal(2700f, se.GetStatusEffect(SeaBoons.WindHash).m_ttl);
            Assert.Equal(Texts.Get("iov_njord_taken", Localization.instance.Localize("$item_fish2")), Shown().Last());

            // A fish used on it: Fish7 gives the calm, which replaces the wind; one star lasts 30 minutes.
            Give(player, "Fish7", 1);
            ItemDrop.ItemData calm = player.GetInventory().GetItem("$item_fish7");
            calm.m_quality = 2;
            World.Run(2f);
            Assert.True(statue.UseItem(player, calm));
            Assert.True(se.HaveStatusEffect(SeaBoons.CalmHash));
            Assert.False(se.HaveStatusEffect(SeaBoons.WindHash));
            Assert.Equal(1800f, se.GetStatusEffect(SeaBoons.CalmHash).m_ttl);

            // Any other fish gives the bounty; three stars, an hour.
            Give(player, "Fish11", 1);
            ItemDrop.ItemData other = player.GetInventory().GetItem("$item_fish11");
            other.m_quality = 4;
            World.Run(2f);
            Assert.True(statue.UseItem(player, other));
            Assert.True(se.HaveStatusEffect(SeaBoons.BountyHash));
            Assert.False(se.HaveStatusEffect(SeaBoons.CalmHash));
            Assert.Equal(3600f, se.GetStatusEffect(SeaBoons.BountyHash).m_ttl);
            // The unstarred Fish1, used on it, isn't taken either.
            World.Run(2f);
            Assert.True(statue.UseItem(player, player.GetInventory().GetItem("$item_fish1")));
            Assert.Equal(Localization.instance.Localize("$iov_njord_need"), Shown().Last());
            Assert.Equal(1, Count(player, "Fish1"));
            NoExceptions();
        }

        // A fish of the game's, swimming at a spot; from a Meadows ground when tagged.
        private static Fish FishAt(Vector3 at, bool fromGround)
        {
            Fish fish = Object.Instantiate(ZNetScene.instance.GetPrefab("Fish1"), at, Quaternion.identity).GetComponent<Fish>();
            if (fromGround) fish.GetComponent<ZNetView>().GetZDO().Set(IsletFishing.GroundKey, 1);
            return fish;
        }

        private static FishingFloat FloatAt(Vector3 at, string bait, Player owner)
        {
            FishingFloat ff = new GameObject("FishingFloat").AddComponent<FishingFloat>();
            ff.transform.position = at;
            ff.m_bait = bait;
            ff.m_owner = owner;
            return ff;
        }

        private static List<Fish> GroundFish(Vector3 at, float radius) =>
            Object.FindObjectsByType<Fish>(FindObjectsSortMode.None)
                .Where(f => Utils.DistanceXZ(f.transform.position, at) <= radius && f.GetComponent<ZNetView>().GetZDO().GetInt(IsletFishing.GroundKey, 0) > 0)
                .ToList();

        // Job 8: a ground keeps ten of its tier's fish, and puts back the missing ones one every 90 s.
        [Fact]
        public void AFishingGroundStocksItsFishAndPutsBackOneEveryNinetySeconds()
        {
            Player player = World.Start();
            FishingGround ground = Visit<FishingGround>(player, "IoV_Islet_Meadows");
            Assert.NotNull(ground);
            Vector3 at = ground.transform.position;
            player.transform.position = at + new Vector3(0f, 0f, 10f);
            World.Run(8f);
            List<Fish> fish = GroundFish(at, IsletFishing.Radius);
            Assert.Equal(IsletFishing.MaxFish, fish.Count);
            Assert.All(fish, f => Assert.Contains(Utils.GetPrefabName(f.gameObject), new[] { "Fish1", "Fish2" }));
            Assert.All(fish, f => Assert.Equal(1, f.GetComponent<ZNetView>().GetZDO().GetInt(IsletFishing.GroundKey, 0)));
            Assert.All(fish, f => Assert.InRange(f.GetComponent<ItemDrop>().m_itemData.m_quality, 1, 2));

            // Three caught: one is back after 90 s, not all three.
            foreach (Fish taken in fish.Take(3)) ZNetScene.instance.Destroy(taken.gameObject);
            Engine.RunFor(60f, 1f);
            Assert.Equal(7, GroundFish(at, IsletFishing.Radius).Count);
            Engine.RunFor(40f, 1f);
            Assert.Equal(8, GroundFish(at, IsletFishing.Radius).Count);
            // Nobody near: nothing comes back.
            player.transform.position = at + new Vector3(0f, 0f, 200f);
            Engine.RunFor(100f, 1f);
            Assert.Equal(8, GroundFish(at, IsletFishing.Radius).Count);

            // Back beside them, a float with the game's bait is soon taken and its catch landed.
            player.transform.position = at + new Vector3(0f, 0f, 10f);
            FishingFloat line = FloatAt(GroundFish(at, IsletFishing.Radius)[0].transform.position + Vector3.forward, "FishingBait", player);
            Engine.RunFor(10f, 0.5f);
            Assert.True(line == null);
            Assert.NotEmpty(player.GetInventory().GetAllItems());
            NoExceptions();
        }

        // Job 8: fish of a ground bite more, reel in easier, and now and then turn out a pouch.
        [Fact]
        public void GroundFishBiteMoreReelEasierAndSometimesArePouches()
        {
            Player player = World.Start();
            Vector3 sea = new Vector3(500f, ZoneSystem.instance.m_waterLevel - 1f, 0f);
            player.transform.position = sea + Vector3.up * 2f;
            Fish plain = FishAt(sea, false);
            Fish tagged = FishAt(sea + Vector3.right, true);
            FishingFloat ff = FloatAt(sea + Vector3.forward * 2f, "FishingBait", player);

            UnityEngine.Random.InitState(7);
            int plainBites = Enumerable.Range(0, 2000).Count(_ => plain.TestBate(ff));
            int groundBites = Enumerable.Range(0, 2000).Count(_ => tagged.TestBate(ff));
            // The game's own roll, 50%, and a ground fish a second one: 75%.
            Assert.InRange(plainBites, 900, 1100);
            Assert.InRange(groundBites, 1400, 1600);
            // Bait not on its list: no bite either way.
            FishingFloat other = FloatAt(sea, "FishingBaitOcean", player);
            Assert.DoesNotContain(Enumerable.Range(0, 200), _ => tagged.TestBate(other));

            Assert.Equal(plain.GetStaminaUse() * 0.67f, tagged.GetStaminaUse(), 3);

            // Pickups: 7% become pouches, 21% with Njörðr's bounty.
            int Pouches(int fish)
            {
                int pouches = 0;
                for (int i = 0; i < fish; i++)
                {
                    player.GetInventory().RemoveAll();
                    Fish caught = FishAt(sea, true);
                    Assert.True(caught.Interact(player, false, false));
                    if (Count(player, "Fish1") == 0)
                    {
                        pouches++;
                        Assert.True(Count(player, "Coins") > 0);
                    }
                }
                return pouches;
            }
            int without = Pouches(600);
            player.GetSEMan().AddStatusEffect(SeaBoons.BountyHash, true);
            int with = Pouches(600);
            Assert.InRange(without, 24, 60);
            Assert.InRange(with, 95, 160);

            // Reeled in on a float, a pouch is what the fisher is told of.
            for (int i = 0; i < 200; i++)
            {
                player.GetInventory().RemoveAll();
                FishingFloat line = FloatAt(sea, "FishingBait", player);
                line.Hook(FishAt(sea, true));
                string told = line.Catch();
                if (Count(player, "Fish1") > 0) continue;
                Assert.StartsWith(Texts.Get("iov_pouch_caught", "").Substring(0, 4), told);
                Assert.DoesNotContain("$msg_fishing", told);
                break;
            }
            NoExceptions();
        }

        // Job 8: the Ancient Lure only takes ground fish, sometimes a star better, and draws them from 35 m.
        [Fact]
        public void TheAncientLureTakesOnlyGroundFishAndDrawsThemFromAfar()
        {
            Player player = World.Start();
            Vector3 sea = new Vector3(500f, ZoneSystem.instance.m_waterLevel - 1f, 0f);
            player.transform.position = sea + Vector3.up * 2f;
            FishingFloat lure = FloatAt(sea, SeafarerGear.Lure, player);
            UnityEngine.Random.InitState(3);

            Fish plain = FishAt(sea + Vector3.right, false);
            Assert.DoesNotContain(Enumerable.Range(0, 200), _ => plain.TestBate(lure));

            List<Fish> school = Enumerable.Range(0, 300).Select(i => FishAt(sea + Vector3.right, true)).ToList();
            List<Fish> bit = school.Where(f => f.TestBate(lure)).ToList();
            Assert.InRange(bit.Count, 230, 280);
            int starred = bit.Count(f => f.GetComponent<ItemDrop>().m_itemData.m_quality == 2);
            Assert.InRange(starred, (int)(bit.Count * 0.5f), (int)(bit.Count * 0.7f));
            // Once a fish: more bites give no more stars.
            foreach (Fish f in bit) for (int i = 0; i < 5; i++) f.TestBate(lure);
            Assert.Equal(starred, bit.Count(f => f.GetComponent<ItemDrop>().m_itemData.m_quality == 2));
            Assert.DoesNotContain(bit, f => f.GetComponent<ItemDrop>().m_itemData.m_quality > 2);
            foreach (Fish f in school) Object.Destroy(f.gameObject);
            Object.Destroy(plain.gameObject);
            Engine.RunFrame();

            // 30 m off: a ground fish comes for the lure, a plain one doesn't, nor for plain bait.
            Fish far = FishAt(sea + new Vector3(30f, 0f, 0f), true);
            Fish farPlain = FishAt(sea + new Vector3(0f, 0f, 30f), false);
            Assert.Same(lure, far.FindFloat());
            Assert.Null(farPlain.FindFloat());
            lure.m_bait = "FishingBait";
            Assert.Null(far.FindFloat());
            NoExceptions();
        }

        private static ItemDrop.ItemData Charts(Player player, int count)
        {
            Give(player, SeaChart.PrefabName, count);
            return player.GetInventory().GetItem("$iov_seachart");
        }

        // Job 9: a chart read pins the nearest islet still holding loot, spends itself and opens the map.
        [Fact]
        public void ASeaChartPinsTheNearestOpenIsletAndIsSpent()
        {
            Player player = World.Start();
            Vector3 from = new Vector3(150f, 31f, -200f);
            List<ZoneSystem.LocationInstance> byDistance = Commands.Islets(null).OrderBy(i => Commands.Distance(i, from)).ToList();
            // The nearest islet visited and its chests emptied: it is passed over.
            player.transform.position = byDistance[0].m_position + Vector3.up * 5f;
            Engine.RunFrames(2);
            string[] chests = { IsletTier.All[0].ChestName, IsletTier.All[0].HoardName };
            List<Container> looted = Object.FindObjectsByType<Container>(FindObjectsSortMode.None)
                .Where(c => chests.Contains(Utils.GetPrefabName(c.gameObject)) && Utils.DistanceXZ(c.transform.position, byDistance[0].m_position) < 90f).ToList();
            Assert.NotEmpty(looted);
            foreach (Container chest in looted)
            {
                Assert.True(chest.Interact(player, false, false));
                chest.GetInventory().RemoveAll();
            }
            List<ZoneSystem.LocationInstance> nearest = byDistance.Skip(1).ToList();
            player.transform.position = from;
            ItemDrop.ItemData chart = Charts(player, 3);
            player.UseItem(player.GetInventory(), chart, true);
            World.Run(1f);
            Assert.Equal(2, Count(player, SeaChart.PrefabName));
            Minimap.PinData pin = Assert.Single(Minimap.instance.m_pins);
            Assert.Equal(SeaChart.PinName, pin.m_name);
            Assert.Equal(nearest[0].m_position, pin.m_pos);
            Assert.Equal(nearest[0].m_position, Minimap.instance.m_shownPoint);
            Assert.Equal(Localization.instance.Localize("$iov_seachart_found"), Shown().Last());

            // Read again: that one is on the map, so the next nearest.
            player.UseItem(player.GetInventory(), player.GetInventory().GetItem("$iov_seachart"), true);
            World.Run(1f);
            Assert.Equal(1, Count(player, SeaChart.PrefabName));
            Assert.Equal(nearest[1].m_position, Minimap.instance.m_pins.Last().m_pos);
            NoExceptions();
        }

        // Job 9: islets at least as far out as the reader come first; with every one on the map, "none".
        [Fact]
        public void ASeaChartPrefersIsletsFurtherOutAndSaysNoneWhenAllAreKnown()
        {
            Player player = World.Start();
            // Just past the Meadows ring, by its outermost islet: that one is nearest, but lies in an inner band.
            ZoneSystem.LocationInstance edge = Commands.Islets(IsletTier.All[0]).OrderBy(i => i.m_position.magnitude).Last();
            Vector3 from = edge.m_position.normalized * 2230f;
            from.y = 31f;
            player.transform.position = from;
            List<ZoneSystem.LocationInstance> byDistance = Commands.Islets(null).OrderBy(i => Commands.Distance(i, from)).ToList();
            Assert.True(Commands.Is(byDistance[0], IsletTier.All[0]));
            ZoneSystem.LocationInstance outer = byDistance.First(i => !Commands.Is(i, IsletTier.All[0]));

            player.UseItem(player.GetInventory(), Charts(player, 2), true);
            World.Run(1f);
            Assert.Equal(outer.m_position, Assert.Single(Minimap.instance.m_pins).m_pos);

            // Every islet already on the map: nothing to pin, the chart is kept.
            foreach (ZoneSystem.LocationInstance islet in Commands.Islets(null))
                Minimap.instance.AddPin(islet.m_position, Minimap.PinType.Icon3, "", true, false);
            int pins = Minimap.instance.m_pins.Count;
            player.UseItem(player.GetInventory(), player.GetInventory().GetItem("$iov_seachart"), true);
            World.Run(1f);
            Assert.Equal(Localization.instance.Localize("$iov_seachart_none"), Shown().Last());
            Assert.Equal(1, Count(player, SeaChart.PrefabName));
            Assert.Equal(pins, Minimap.instance.m_pins.Count);
            NoExceptions();
        }

        private static BaseAI DvergrAt(Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab("Dverger"), at, Quaternion.identity).GetComponent<BaseAI>();

        // Job 10: opening an outpost's chest angers the dvergr within 40 m, and so does damaging its pieces.
        [Fact]
        public void RaidingADvergrOutpostAngersTheDvergrNearIt()
        {
            Player player = World.Start();
            Container chest = Visit<Container>(player, "IoV_Islet_Dvergr", c => Utils.GetPrefabName(c.gameObject) == IsletTier.All[4].ChestName);
            Assert.NotNull(chest);
            Vector3 at = chest.transform.position;
            player.transform.position = at + new Vector3(2f, 0f, 0f);
            BaseAI near = DvergrAt(at + new Vector3(25f, 0f, 0f));
            BaseAI far = DvergrAt(at + new Vector3(0f, 0f, 60f));
            Engine.RunFrames(2);
            Assert.False(near.IsAggravated());

            // Another tier's chest: nobody minds.
            Container plain = Object.Instantiate(ZNetScene.instance.GetPrefab(IsletTier.All[0].ChestName), at + Vector3.right, Quaternion.identity).GetComponent<Container>();
            Assert.True(plain.Interact(player, false, false));
            Assert.False(near.IsAggravated());

            Assert.True(chest.Interact(player, false, false));
            Assert.True(near.IsAggravated());
            Assert.False(far.IsAggravated());

            // A piece of the outpost hit by the player: its ward angers the dvergr in its circle.
            PrivateArea ward = Object.FindObjectsByType<PrivateArea>(FindObjectsSortMode.None)
                .First(w => Utils.GetPrefabName(w.gameObject) == DvergrOutposts.Ward && Utils.DistanceXZ(w.transform.position, at) < 90f);
            WearNTear wall = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .First(w => Utils.GetPrefabName(w.gameObject) == "IoV_dvergrprops_wood_wall" && Utils.DistanceXZ(w.transform.position, ward.transform.position) < 25f);
            BaseAI guard = DvergrAt(ward.transform.position + new Vector3(0f, 0f, 5f));
            Engine.RunFrames(2);
            HitData hit = new HitData();
            hit.m_damage.m_blunt = 5f;
            hit.SetAttacker(player);
            wall.Damage(hit);
            Assert.True(guard.IsAggravated());
            NoExceptions();
        }

        private static IsletBeacon BeaconAt(string tier, Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab("IoV_Beacon_" + tier), at, Quaternion.identity).GetComponent<IsletBeacon>();

        // Job 6: a tier's fuel options are tried in order, only one is taken, and brim oil stands in for any.
        [Fact]
        public void ABeaconTakesTheFirstFuelOptionCarriedOrBrimOil()
        {
            Player player = World.Start();
            Vector3 at = new Vector3(6400f, 40f, 0f);
            player.transform.position = at;
            Engine.RunFrames(2);
            IsletBeacon first = BeaconAt("Mistlands", at + new Vector3(2f, 0f, 0f));
            IsletBeacon second = BeaconAt("Mistlands", at + new Vector3(-2f, 0f, 0f));
            IsletBeacon third = BeaconAt("Mistlands", at + new Vector3(0f, 0f, 2f));
            Engine.RunFrames(2);

            // Brim oil is offered in the hover only once Sævar has told of it.
            string oil = Localization.instance.Localize("$iov_brimoil");
            Assert.DoesNotContain(oil, first.GetHoverText());
            ZoneSystem.instance.SetGlobalKey("iovstory_first_told");
            Assert.Contains(oil, first.GetHoverText());

            Give(player, "BlackCore", 1);
            Give(player, "SurtlingCore", 3);
            Give(player, "IoV_BrimOil", 1);
            Assert.True(first.Interact(player, false, false));
            Assert.Equal(0, Count(player, "BlackCore"));
            Assert.Equal(3, Count(player, "SurtlingCore"));
            Assert.Equal(1, Count(player, "IoV_BrimOil"));

            World.Run(3.5f);
            Assert.True(second.Interact(player, false, false));
            Assert.Equal(0, Count(player, "SurtlingCore"));
            Assert.Equal(1, Count(player, "IoV_BrimOil"));

            World.Run(3.5f);
            Assert.True(third.Interact(player, false, false));
            Assert.Equal(0, Count(player, "IoV_BrimOil"));
            Assert.True(third.GetComponent<ZNetView>().GetZDO().GetBool(IsletBeacons.LitKey, false));
            NoExceptions();
        }

        // Job 7: with twenty Meadows islets the quota is four lit beacons; three don't keep the waters.
        [Fact]
        public void MeadowsWatersAreKeptAtTheFourthLitBeaconNotTheThird()
        {
            Player player = World.Start();
            IsletTier meadows = IsletTier.All[0];
            Vector3 at = new Vector3(0f, 35f, 1000f);
            for (int i = 0; i < 4; i++)
            {
                IsletBeacon beacon = BeaconAt("Meadows", at + new Vector3(i * 80f, 0f, 0f));
                player.transform.position = beacon.transform.position + new Vector3(2f, 0f, 0f);
                Engine.RunFrames(2);
                Give(player, "Wood", 10);
                Give(player, "Resin", 5);
                Assert.True(beacon.Interact(player, false, false));
                Engine.RunFor(5f, 0.1f);
                Assert.Equal(i == 3, SeaBoons.IsKept(meadows));
            }
            Assert.Contains(Texts.Get("iov_beacon_count", "3", "4"), Shown());
            NoExceptions();
        }
    }
}
