/*
 * Plays the later stages of the mod's story through a simulated game and checks what each step
 * leaves behind. Every test calls Begin first, which resets the mod's static fields by reflection,
 * starts a world and sets the global keys that stand for stages already done. The test then moves
 * the player onto a location found by prefab name, interacts with story objects or deals HitData
 * blows, runs game time, and asserts on global keys, chat lines, hud messages and nearby
 * characters. Each test ends by requiring Engine.Exceptions to be empty, so an exception recorded
 * there during the run fails it even when every other assert held.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit makes a new instance of this class for each test, which does not reset static fields;
    /// that is why Begin clears them itself.
    /// </summary>
    public class LaterTalesTests
    {
        // As in a fresh process: what the mod keeps in statics from an earlier game is gone.
        private static void FreshProcess()
        {
            // AccessTools.Field finds these private static fields by name, so a renamed field
            // gives null and the SetValue or GetValue call throws before the test starts.
            AccessTools.Field(typeof(RanVoice), "speaking").SetValue(null, false);
            // The collection's static type is not needed here: Clear is looked up on the value's
            // runtime type and invoked with no arguments.
            object waiting = AccessTools.Field(typeof(RanVoice), "waiting").GetValue(null);
            waiting.GetType().GetMethod("Clear").Invoke(waiting, null);
            // Times are reset to -100 and the paid stage to -1, not to 0, so every test sees the
            // same starting values whatever the test before it did.
            AccessTools.Field(typeof(RanNet), "shieldSaidAt").SetValue(null, -100f);
            AccessTools.Field(typeof(SigrunsNecklace), "caught").SetValue(null, 0);
            ((Dictionary<string, int>)AccessTools.Field(typeof(TaleCaptains), "turns").GetValue(null)).Clear();
            AccessTools.Field(typeof(SpiritAltar), "paidStage").SetValue(null, -1);
            AccessTools.Field(typeof(SpiritAltar), "paidAt").SetValue(null, -100f);
            // Ahead has a public setter, so it needs no reflection.
            SpiritStages.Ahead = 0;
        }

        /// <summary>
        /// FreshProcess runs before World.Start, so the world starts on reset statics; the keys are
        /// set afterwards, each one standing for a stage the test treats as done, so a test can
        /// begin mid-story.
        /// </summary>
        private static Player Begin(params string[] keys)
        {
            FreshProcess();
            Player player = World.Start();
            // Frames of a quarter second, physics stepped as often: long runs stay quick.
            Time.fixedDeltaTime = 0.25f;
            foreach (string key in keys) ZoneSystem.instance.SetGlobalKey(key);
            return player;
        }

        /// <summary>
        /// Steps the engine in 0.25-second frames, so Run(8f) is 32 frames; each length passed to
        /// it is the wait a step gets before its result is checked.
        /// </summary>
        private static void Run(float seconds) => Engine.RunFor(seconds, 0.25f);

        /// <summary>
        /// Asserts compare against localized text, so they hold whatever the tokens translate to.
        /// </summary>
        private static string L(string token) => Localization.instance.Localize(token);

        // The server has placed Valhalla (its key set); the player steps onto the rock.
        private static Vector3 ToValhalla(Player player)
        {
            ZoneSystem.instance.SetGlobalKey("iovvalhallaopen");
            // A failed placement fails here; without a placed location, First below would throw
            // InvalidOperationException instead.
            Assert.True(IsletBuilder.PlaceValhalla());
            Vector3 at = ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == "IoVTest_Base_Valhalla").m_position;
            // The player goes 2005 units above the location's recorded position, and three frames
            // run so the world has updated with the player in place before the caller interacts.
            player.transform.position = at + Vector3.up * 2005f;
            Engine.RunFrames(3);
            return at;
        }

        // The player sails to the first islet of that name.
        private static Vector3 ToIslet(Player player, string name)
        {
            // Takes the first match in GetLocationList order; First throws if no location with
            // that prefab name was placed.
            Vector3 at = ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == name).m_position;
            player.transform.position = at + Vector3.up * 5f;
            Engine.RunFrames(2);
            return at;
        }

        /// <summary>
        /// Nearest T whose horizontal XZ distance to at is under range, height ignored; null when
        /// there is none. Example: an object 30 m off sideways and 500 m up is found with range
        /// 100.
        /// </summary>
        private static T Near<T>(Vector3 at, float range) where T : Component =>
            Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => Utils.DistanceXZ(c.transform.position, at) < range)
                .OrderBy(c => Utils.DistanceXZ(c.transform.position, at)).FirstOrDefault();

        /// <summary>
        /// Single throws unless exactly one captain has this id, so every call also checks that no
        /// id is used twice.
        /// </summary>
        private static ValhallaSpeaker Captain(string id) =>
            Object.FindObjectsByType<ValhallaSpeaker>(FindObjectsSortMode.None).Single(s => s.who == ValhallaSpeaker.Captain && s.captain == id);

        /// <summary>
        /// Last throws on an empty chat; callers match with EndsWith, so text ahead of the
        /// localized line does not matter.
        /// </summary>
        private static string Said() => Chat.instance.m_said.Last();

        /// <summary>
        /// Counts characters with this prefab name within range on the XZ plane; tests take one
        /// count before a step and compare against it after.
        /// </summary>
        private static int CountNear(string prefab, Vector3 at, float range) =>
            Character.GetAllCharacters().Count(c => Utils.GetPrefabName(c.gameObject) == prefab && Utils.DistanceXZ(c.transform.position, at) < range);

        [Fact]
        public void T2TheCaptainsAreFreedByTheirTokens()
        {
            // These keys put the player past the welcome and the first duel, the state in which
            // each captain's first word is his wish.
            Player player = Begin("iovvalhallawelcomed", "iovvalhalladuelwon");
            ToValhalla(player);
            // Each captain's first word gives his wish line and adds his page to the player's
            // known texts.
            foreach (string id in TaleCaptains.All)
            {
                Assert.True(Captain(id).Interact(player, false, false));
                Assert.EndsWith(L("$iov_t2_" + id + "_wish"), Said());
                Assert.True(player.m_knownTexts.ContainsKey("$iov_t2_" + id + "_page"));
            }

            // Hrafn's stone, raised, wakes draugr.
            Vector3 ketill = ToIslet(player, "IoV_Story_Ketill");
            // Counts are taken before each wake-up so the later asserts measure how many came, not
            // how many were already there.
            int draugr = CountNear("Draugr_Ranged", ketill, 120f);
            Assert.True(Near<HrafnStone>(ketill, 100f).Interact(player, false, false));
            // Ormr's last stone, read, wakes seekers.
            Vector3 ormr = ToIslet(player, "IoV_Story_Ormr");
            int seekers = CountNear("SeekerBrood", ormr, 120f);
            Assert.True(Near<OrmrsStone>(ormr, 100f).Interact(player, false, false));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt2ormrfound"));
            // Grímr's toy, taken, wakes wolves.
            Vector3 arena = ToIslet(player, "IoV_Story_Arena");
            Assert.True(Near<GrimrsWolf>(arena, 150f).Interact(player, false, false));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt2grimrfound"));
            // Sigrún's necklace comes up with a fish of her waters, the third at the latest; goblins wake.
            Vector3 sigrun = ToIslet(player, "IoV_Story_Sigrun");
            // 32 frames at 0.25 s pass before the shamans are counted and fish are searched for
            // near the islet.
            Run(8f);
            int shamans = CountNear("GoblinShaman", sigrun, 150f);
            // At most three fish within 150 m; the player is moved onto each, and once the found
            // key is set the rest are passed over, so a necklace on the first or second fish also
            // passes. With fewer fish the loop runs fewer times and the key check below fails if
            // none gave it.
            foreach (Fish fish in Object.FindObjectsByType<Fish>(FindObjectsSortMode.None).Where(f => Utils.DistanceXZ(f.transform.position, sigrun) < 150f).Take(3))
            {
                player.transform.position = fish.transform.position + Vector3.up;
                if (!ZoneSystem.instance.GetGlobalKey("iovt2sigrunfound")) Assert.True(fish.Interact(player, false, false));
            }
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt2sigrunfound"));
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_t2_sigrun_caught"));
            Run(4f);
            // Ketill's key is checked only here, four seconds after his stone was raised, so its
            // setting is allowed to lag the interaction.
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt2ketillfound"));
            // Draugr, seekers and shamans are checked relative to the earlier counts, but Ulv
            // against an absolute 4, so the arena must hold no Ulv before Grímr's toy is taken.
            Assert.Equal(draugr + 1, CountNear("Draugr_Ranged", ketill, 120f));
            Assert.Equal(seekers + 2, CountNear("SeekerBrood", ormr, 120f));
            Assert.Equal(4, CountNear("Ulv", arena, 150f));
            Assert.Equal(shamans + 1, CountNear("GoblinShaman", sigrun, 150f));

            // Back in Valhalla each captain's next word frees him; Grímr speaks for Ormr.
            ToValhalla(player);
            // Order matters: Ormr is freed only once Grímr has spoken for him, and Grímr's word
            // here is his hears line, so his free line comes from the second Grímr interaction, in
            // the loop below.
            Captain("ormr").Interact(player, false, false);
            Assert.EndsWith(L("$iov_t2_ormr_tellhim"), Said());
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovt2ormrfreed"));
            Captain("grimr").Interact(player, false, false);
            Assert.EndsWith(L("$iov_t2_grimr_hears"), Said());
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt2ormrfreed"));
            foreach (string id in new[] { "ketill", "sigrun", "grimr" })
            {
                Captain(id).Interact(player, false, false);
                Assert.EndsWith(L("$iov_t2_" + id + "_free"), Said());
                Assert.True(ZoneSystem.instance.GetGlobalKey("iovt2" + id + "freed"));
            }
            // All four free: T3 begins, and Sævar hands over the graveyard's chart.
            ValhallaSpeaker saevar = Object.FindObjectsByType<ValhallaSpeaker>(FindObjectsSortMode.None).Single(s => s.who == ValhallaSpeaker.Saevar);
            Assert.True(saevar.Interact(player, false, false));
            Assert.EndsWith(L("$iov_valsaevar_t3"), Said());
            Assert.True(player.m_knownTexts.ContainsKey("$iov_t3_page"));
            // Exactly one chart, counted through the item's shared name as Count looks it up.
            Assert.Equal(1, Count(player, "IoV_StoryMapGraveyard"));
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Pure slash damage with the player set as attacker; the tests vary only the amount.
        /// </summary>
        private static HitData Blow(Player player, float damage)
        {
            HitData hit = new HitData();
            hit.m_damage.m_slash = damage;
            hit.SetAttacker(player);
            return hit;
        }

        /// <summary>
        /// First living Hafgufa or null, so the same helper can also prove she has not risen.
        /// </summary>
        private static Character Hafgufa() =>
            Character.GetAllCharacters().FirstOrDefault(c => Utils.GetPrefabName(c.gameObject) == "IoV_Hafgufa" && !c.IsDead());

        [Fact]
        public void T3HafgufaRisesAtTheGraveyardAndHerDeathTearsTheNet()
        {
            // All four freed keys and nothing else: the graveyard's precondition, without T2 being
            // played.
            Player player = Begin("iovt2ketillfreed", "iovt2sigrunfreed", "iovt2ormrfreed", "iovt2grimrfreed");
            Vector3 graveyard = ToIslet(player, "IoV_Story_Graveyard");
            GraveyardStand stand = Near<GraveyardStand>(graveyard, 100f);
            Assert.NotNull(stand);
            // The stand's X and Z at water level: the centre used for the ship, the player and the
            // drowned-soul count.
            Vector3 middle = new Vector3(stand.transform.position.x, ZoneSystem.instance.m_waterLevel, stand.transform.position.z);
            // A ship of the player's near the graveyard.
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("VikingShip"), middle + new Vector3(60f, 0f, 0f), Quaternion.identity).GetComponent<Ship>();
            player.transform.position = middle + new Vector3(50f, 1f, 0f);
            Run(13f);

            // She rises, 2.5 times a Serpent's size, with three of Rán's knots around her.
            Character her = Hafgufa();
            Assert.NotNull(her);
            // Scale is compared to two decimal places; 3000 is her m_health field, while the
            // shield checks below read GetHealth.
            Assert.Equal(2.5f, her.transform.localScale.x, 2);
            Assert.Equal(3000f, her.m_health);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_ran_rise"));
            // Fog and a boss's music follow the fight.
            Assert.Equal("Misty", EnvMan.instance.m_forceEnv);
            Assert.Equal("boss_queen", MusicMan.instance.m_currentMusic.m_name);
            // Every RanKnot in the scene, taken as its Destructible; the count of 3 means no other
            // knot may exist anywhere in the world.
            List<Destructible> knots = Object.FindObjectsByType<RanKnot>(FindObjectsSortMode.None).Select(k => k.GetComponent<Destructible>()).ToList();
            Assert.Equal(3, knots.Count);

            // While a knot stands, blows at her come to nothing.
            float full = her.GetHealth();
            // 500 damage must leave her health exactly unchanged while any knot stands.
            her.Damage(Blow(player, 500f));
            Assert.Equal(full, her.GetHealth());
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_ran_shielded"));

            // Each blow at a knot takes 26-36% of it, whatever the blow.
            knots[0].Damage(Blow(player, 1f));
            Assert.InRange(knots[0].GetHealth() / knots[0].m_health, 0.64f, 0.74f);
            // Up to four more blows per knot, stopping once the knot counts as destroyed; if each
            // blow takes at least 26 percent of full health, four take at least 104 percent,
            // enough even for a knot not hit before.
            foreach (Destructible knot in knots)
                for (int i = 0; i < 4 && knot; i++) knot.Damage(Blow(player, 1f));
            Engine.RunFrames(2);
            Assert.Empty(Object.FindObjectsByType<RanKnot>(FindObjectsSortMode.None));

            // Unshielded, she is hurt; at half health she shines and the drowned rise.
            her.Damage(Blow(player, full * 0.55f));
            Assert.True(her.GetHealthPercentage() < 0.5f);
            // Eight seconds for the stage change, the two drowned souls within 220 m and the
            // switch of music and weather.
            Run(8f);
            Assert.Equal(1, her.GetComponent<HafgufaFight>().CurrentStage);
            Assert.Equal(2, CountNear("IoV_DrownedSoul", middle, 220f));
            Assert.Equal("boss_fader", MusicMan.instance.m_currentMusic.m_name);
            Assert.Equal("LightRain", EnvMan.instance.m_forceEnv);

            // A ship near the graveyard keeps a fifth of its health, however hard it is hit.
            WearNTear hull = ship.GetComponent<WearNTear>();
            // Three times the hull's m_health in one blow still leaves a fifth: with 1000 it stays
            // at 200, compared to one decimal place.
            hull.Damage(Blow(player, hull.m_health * 3f));
            Assert.Equal(hull.m_health * 0.2f, hull.GetHealth(), 1);

            // Her death tears the net: the key, the beam and the freed souls.
            her.Damage(Blow(player, full));
            Assert.True(her.IsDead());
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt3done"));
            // StartsWith lets the beam object's name carry a suffix.
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name.StartsWith("IoV_HafgufaEndBeam"));
            // Find gives null when that child is absent, and the gameObject access then throws.
            GameObject souls = stand.transform.Find("IoV_GraveyardSouls").gameObject;
            Assert.True(souls.activeSelf);
            // The torn message is looked for only after 14 more seconds, when the souls are also
            // expected to be inactive again.
            Run(14f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_ran_torn"));
            // The souls, set free, go out; the game's own music comes back.
            Assert.False(souls.activeSelf);
            // No current music counts as a pass: the null check turns a missing track into an
            // empty name.
            Assert.DoesNotContain("boss_", MusicMan.instance.m_currentMusic?.m_name ?? "");
            Assert.Empty(Engine.Exceptions);
        }

        private static void Give(Player player, string prefab, int amount) =>
            Assert.True(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));

        private static int Count(Player player, string prefab) =>
            player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        [Fact]
        public void T4TheSpiritsRebuildTheBrimVillage()
        {
            // No keys, so T3 is not done yet, which the silent altar below depends on.
            Player player = Begin();
            // Near Sævar's harbour the server places the spirits' islet 300-520 m off.
            Vector3 harbour = ToIslet(player, "IoV_SeaHarbour");
            // Eleven seconds near the harbour for the spirits' islet to be placed; Single then
            // also requires that exactly one was.
            Run(11f);
            ZoneSystem.LocationInstance islet = ZoneSystem.instance.GetLocationList().Single(l => l.m_location.m_prefabName == "IoV_Story_Spirits");
            Assert.InRange(Utils.DistanceXZ(islet.m_position, harbour), 300f, 520f);

            Vector3 village = ToIslet(player, "IoV_Story_Spirits");
            Run(4f);
            SpiritAltar altar = Near<SpiritAltar>(village, 120f);
            Assert.NotNull(altar);
            // Building is barred on the islet but for the yard.
            Vector3 yard = Object.FindObjectsByType<SpiritYard>(FindObjectsSortMode.None).Single().transform.position;
            Assert.False(Location.IsInsideNoBuildLocation(yard + new Vector3(2f, 0f, 0f)));
            Assert.True(Location.IsInsideNoBuildLocation(altar.transform.position));
            player.transform.position = altar.transform.position + new Vector3(2f, 0f, 0f);
            // Forty-nine wood is one short of the first stage's 50, as the hover text checks;
            // stone and resin are given in full.
            Give(player, "Wood", 49);
            Give(player, "Stone", 50);
            Give(player, "Resin", 20);
            // Before Rán's net is torn the altar is silent.
            Assert.False(altar.Interact(player, false, false));
            Assert.Contains(L("$iov_t4_altar_silent"), altar.GetHoverText());

            ZoneSystem.instance.SetGlobalKey("iovt3done");
            // One wood short of the first stage's cost: "short", and nothing is taken.
            Assert.Contains("49/50 " + L("$item_wood"), altar.GetHoverText());
            // Interact returns true even when short; the refusal shows as the last message, and a
            // second later no wood is gone and the stage key is still unset.
            Assert.True(altar.Interact(player, false, false));
            Assert.Equal(L("$iov_t4_short"), MessageHud.instance.m_shown.Last().Value);
            Run(1f);
            Assert.Equal(49, Count(player, "Wood"));
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovt4stage1"));
            // The fiftieth wood makes the first stage affordable.
            Give(player, "Wood", 1);
            // The doors wait for the first stage.
            Door door = Near<Door>(village, 120f);
            Assert.NotNull(door);
            // The door's renderer stays disabled until stage 1 is built.
            Assert.False(door.GetComponentInChildren<Renderer>().enabled);
            Assert.True(altar.Interact(player, false, false));
            Run(1f);
            // Wood and resin are both used up after one second; the stone count is not checked.
            Assert.Equal(0, Count(player, "Wood"));
            Assert.Equal(0, Count(player, "Resin"));
            // Spirit workers come and build.
            Assert.Contains(Object.FindObjectsByType<SpiritHuman>(FindObjectsSortMode.None), h => Utils.DistanceXZ(h.transform.position, village) < 120f);
            // Thirteen seconds for the workers to finish stage 1, which sets its key, shows its
            // message and enables the door.
            Run(13f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt4stage1"));
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_t4_stage1"));
            Assert.True(door.GetComponentInChildren<Renderer>().enabled);

            // The second stage costs more; without it, "short".
            Assert.True(altar.Interact(player, false, false));
            Assert.Equal(L("$iov_t4_short"), MessageHud.instance.m_shown.Last().Value);
            Give(player, "YggdrasilWood", 30);
            Give(player, "BlackMarble", 30);
            Give(player, "IronNails", 50);
            Assert.True(altar.Interact(player, false, false));
            // Sixteen seconds for stage 2 to be built; all 50 nails are used.
            Run(16f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt4stage2"));
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_t4_stage2"));
            Assert.Equal(0, Count(player, "IronNails"));

            // The player's home stands, and can be neither damaged nor removed.
            List<WearNTear> home = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Where(w => w.GetComponent<ZNetView>().GetZDO().GetBool(SpiritsIslet.HomeKey)).ToList();
            Assert.NotEmpty(home);
            float health = home[0].GetHealth();
            // 10000 damage must leave the piece's health unchanged.
            home[0].Damage(Blow(player, 10000f));
            Assert.Equal(health, home[0].GetHealth());
            // Home parts without a Piece are skipped; every one with a Piece must refuse removal.
            Assert.All(home.Select(w => w.GetComponent<Piece>()).Where(p => p != null), p => Assert.False(p.CanBeRemoved()));
            // The meadow has things to pick.
            Assert.Contains(Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => Utils.DistanceXZ(p.transform.position, village) < 120f);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void T5HafdisChallengesOnceTheVillageStandsAndHerDuelEndsTheTale()
        {
            // Stage 1 of the village is done but not stage 2, so Hafdis is not ready to challenge
            // yet.
            Player player = Begin("iovvalhallawelcomed", "iovvalhalladuelwon", "iovt3done", "iovt4stage1");
            ToValhalla(player);
            ValhallaSpeaker hafdis = Object.FindObjectsByType<ValhallaSpeaker>(FindObjectsSortMode.None).Single(s => s.who == ValhallaSpeaker.Hafdis);
            // Before the village's second stage stands she waits alone.
            Assert.True(hafdis.Interact(player, false, false));
            Assert.EndsWith(L("$iov_t5_alone"), Said());
            Assert.False(player.m_knownTexts.ContainsKey("$iov_t5_page"));

            ZoneSystem.instance.SetGlobalKey("iovt4stage2");
            // First her page, then her challenge.
            Assert.True(hafdis.Interact(player, false, false));
            Assert.EndsWith(L("$iov_t5_meet"), Said());
            Assert.True(player.m_knownTexts.ContainsKey("$iov_t5_page"));
            Assert.True(hafdis.Interact(player, false, false));
            Assert.EndsWith(L("$iov_t5_challenge"), Said());
            Assert.Equal(L("$iov_t5_wait"), MessageHud.instance.m_shown.Last().Value);

            // She comes into the ring; the player steps in and the bout begins.
            Run(7f);
            Character her = Character.GetAllCharacters().Single(c => Utils.GetPrefabName(c.gameObject) == "IoV_HafdisDuelist");
            // Two metres from her, then one second, to start the bout.
            player.transform.position = her.transform.position + new Vector3(2f, 0f, 0f);
            Run(1f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_t5_bout"));

            // Beaten, she yields: the duel is won and Valhalla's tale is done.
            her.Damage(Blow(player, her.GetMaxHealth() * 2f));
            Assert.False(her.IsDead());
            Run(1f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_t5_won"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovt5duelwon"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovvalhalladone"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BeforeTheTalesBeginNoTokenIsTakenAndTheGraveyardSleeps()
        {
            // No keys at all, so none of the T2 tokens may respond.
            Player player = Begin();
            Vector3 ketill = ToIslet(player, "IoV_Story_Ketill");
            HrafnStone stone = Near<HrafnStone>(ketill, 100f);
            int draugr = CountNear("Draugr_Ranged", ketill, 120f);
            // The stone refuses, and its hover text offers no raise.
            Assert.False(stone.Interact(player, false, false));
            Assert.DoesNotContain(L("$iov_t2_raise"), stone.GetHoverText());
            Vector3 ormr = ToIslet(player, "IoV_Story_Ormr");
            OrmrsStone last = Near<OrmrsStone>(ormr, 100f);
            Assert.False(last.Interact(player, false, false));
            Assert.Equal(L("$iov_t2_ormr_stone_worn"), last.GetHoverText());
            Vector3 arena = ToIslet(player, "IoV_Story_Arena");
            Assert.False(Near<GrimrsWolf>(arena, 150f).Interact(player, false, false));
            Vector3 sigrun = ToIslet(player, "IoV_Story_Sigrun");
            // Six seconds for fish, then up to three are tried; ToList fixes the set before the
            // player is moved, and Interact's result is not asserted, since only the keys and
            // spawns afterwards count.
            Run(6f);
            foreach (Fish fish in Object.FindObjectsByType<Fish>(FindObjectsSortMode.None).Where(f => Utils.DistanceXZ(f.transform.position, sigrun) < 150f).Take(3).ToList())
            {
                player.transform.position = fish.transform.position + Vector3.up;
                fish.Interact(player, false, false);
            }
            // Ketill's key came only after a wait in the T2 test, so three seconds run before the
            // keys are checked.
            Run(3f);
            foreach (string id in TaleCaptains.All) Assert.False(ZoneSystem.instance.GetGlobalKey("iovt2" + id + "found"));
            Assert.Equal(draugr, CountNear("Draugr_Ranged", ketill, 120f));
            Assert.DoesNotContain(MessageHud.instance.m_shown, m => m.Value == L("$iov_t2_sigrun_caught"));

            // Nor does the graveyard wake before the captains are free.
            Vector3 graveyard = ToIslet(player, "IoV_Story_Graveyard");
            GraveyardStand stand = Near<GraveyardStand>(graveyard, 100f);
            // Twenty metres from the stand for seven seconds: without the freed keys no Hafgufa
            // rises and the waiting message shows.
            player.transform.position = stand.transform.position + new Vector3(20f, 0f, 0f);
            Run(7f);
            Assert.Null(Hafgufa());
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == L("$iov_t3_waiting"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void RansKnotShieldsHafgufaOnlyWithin250Metres()
        {
            Player player = Begin();
            // A point at water level 900 m along X; the player stands 10 m beyond it, 1 m up.
            Vector3 sea = new Vector3(900f, ZoneSystem.instance.m_waterLevel, 0f);
            player.transform.position = sea + new Vector3(10f, 1f, 0f);
            Engine.RunFrames(2);
            Character her = Object.Instantiate(ZNetScene.instance.GetPrefab("IoV_Hafgufa"), sea, Quaternion.identity).GetComponent<Character>();
            // The knot is 240 m from her, inside the 250 m shield range.
            GameObject knot = Object.Instantiate(ZNetScene.instance.GetPrefab("IoV_RanBuoy"), sea + new Vector3(240f, 0f, 0f), Quaternion.identity);
            Engine.RunFrames(2);
            float full = her.GetHealth();
            // A 100 blow does nothing while she is shielded.
            her.Damage(Blow(player, 100f));
            Assert.Equal(full, her.GetHealth());
            // Said once in six seconds, however many blows.
            her.Damage(Blow(player, 100f));
            Assert.Single(MessageHud.instance.m_shown, m => m.Value == L("$iov_ran_shielded"));

            // Moved to 260 m with no frame run in between, so the blow must see the knot's current
            // position; now the 100 damage lands, compared to one decimal place.
            knot.transform.position = sea + new Vector3(260f, 0f, 0f);
            her.Damage(Blow(player, 100f));
            Assert.Equal(full - 100f, her.GetHealth(), 1);
            Assert.Empty(Engine.Exceptions);
        }
    }
}
