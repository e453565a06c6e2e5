using System.Linq;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Rán's price (jobs 30-32): Kólga's call at sea, the fight with her, the dive to Ægir's hall
    /// and Rán's choice there.</summary>
    public class RansPriceTests
    {
        // Deep open ocean, far from every body of land.
        private static readonly Vector3 Sea = new Vector3(3000f, 30f, 0f);

        private static Player Begin(params string[] keys)
        {
            Player player = World.Start();
            // The mod's statics outlive a world in this process, where the host would keep its plug-in object: Rán's
            // voice queue (left marked speaking when the last world went mid-line) ...
            const System.Reflection.BindingFlags Hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            typeof(RanVoice).GetField("speaking", Hidden).SetValue(null, false);
            object waiting = typeof(RanVoice).GetField("waiting", Hidden).GetValue(null);
            waiting.GetType().GetMethod("Clear").Invoke(waiting, null);
            // ... and the choice made this session, kept for a world of the same id (every test world has id 1).
            RanPrice.ForgetChoice();
            RanPrice.echoing = false;
            foreach (string key in keys) ZoneSystem.instance.SetGlobalKey(key);
            return player;
        }

        /// <summary>A Karve on the water with the player aboard, under way northwards at 3 m/s.</summary>
        private static Ship Aboard(Player player, Vector3 at)
        {
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), at, Quaternion.identity).GetComponent<Ship>();
            player.TeleportTo(at + Vector3.up, Quaternion.identity, true);
            ship.m_body.velocity = new Vector3(0f, 0f, 3f);
            return ship;
        }

        /// <summary>Frames pass while the host's physics moves the ship by its body's speed, the player aboard.</summary>
        private static void Sail(Ship ship, Player player, float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds; t += dt)
            {
                Engine.RunFrame(dt);
                if (ship == null) continue;
                Vector3 step = ship.m_body.velocity * dt;
                ship.transform.position += step;
                player.transform.position += step;
            }
        }

        private static float Speed(Ship ship) => new Vector2(ship.m_body.velocity.x, ship.m_body.velocity.z).magnitude;

        private static string Said(string token) => Localization.instance.Localize(token);

        private static bool Shown(string token) =>
            MessageHud.instance.m_shown.Any(m => m.Value == Said(token));

        private static string Page(Player player) =>
            player.m_knownTexts.TryGetValue("$iov_p3_page", out string text) ? text : "";

        private static void NoThrows() => Assert.Empty(Engine.Exceptions);

        [Fact]
        public void KolgaCallsBesideTheShipOnTheOpenSeaFromTheDayAfterValhalla()
        {
            Player player = Begin("iovvalhalladone");
            Ship ship = Aboard(player, Sea);
            Sail(ship, player, 2f);
            // The same day as the folk were seen home: no call yet.
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovp3called"));

            // A day goes by.
            ZNet.instance.m_startTime += EnvMan.instance.m_dayLengthSec;
            Sail(ship, player, 1.5f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovp3called"));
            // The sea holds the ship while she rises and speaks.
            ship.m_body.velocity = new Vector3(0f, 0f, 3f);
            Sail(ship, player, 1f);
            Assert.True(Speed(ship) < 0.1f);

            Sail(ship, player, 25f, 0.05f);
            Assert.True(Shown("$iov_p3_kolga1") && Shown("$iov_p3_kolga2") && Shown("$iov_p3_kolga3"));
            Assert.StartsWith("$iov_p3_page_text", Page(player));
            // Free again once she is gone.
            ship.m_body.velocity = new Vector3(0f, 0f, 3f);
            Sail(ship, player, 1f);
            Assert.Equal(3f, Speed(ship), 2);
            NoThrows();
        }

        [Fact]
        public void TheCallNeedsTheShipUnderWayOnDeepOceanAndComesOnce()
        {
            Player player = Begin("iovvalhalladone", "iovp3day0");
            // Under way, but in the shallows off the meadows.
            Ship ship = Aboard(player, new Vector3(300f, 30f, 0f));
            Sail(ship, player, 2f);
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovp3called"));

            // On deep ocean, but drifting at 1 m/s.
            ship.transform.position = Sea;
            player.TeleportTo(Sea + Vector3.up, Quaternion.identity, true);
            ship.m_body.velocity = new Vector3(0f, 0f, 1f);
            Sail(ship, player, 2f);
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovp3called"));

            // Without the folk seen home nothing comes, even under way on the deep.
            ZoneSystem.instance.RemoveGlobalKey("iovvalhalladone");
            ship.m_body.velocity = new Vector3(0f, 0f, 3f);
            Sail(ship, player, 2f);
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovp3called"));

            ZoneSystem.instance.SetGlobalKey("iovvalhalladone");
            Sail(ship, player, 30f, 0.05f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovp3called"));
            int lines = MessageHud.instance.m_shown.Count(m => m.Value == Said("$iov_p3_kolga1"));
            // Seen through once, she doesn't call again.
            Sail(ship, player, 5f, 0.05f);
            Assert.Equal(1, lines);
            Assert.Equal(lines, MessageHud.instance.m_shown.Count(m => m.Value == Said("$iov_p3_kolga1")));
            NoThrows();
        }

        [Fact]
        public void OnceKolgaHasCalledHermodStandsInValhallaTellsWhoHeIsAndAfterTheEchoesWhatTheyMean()
        {
            Player player = Begin("iovvalhalladone", "iovp3day0", "iovp3called", "iovstory_final_done", "iovvalhallaopen");
            player.SetSeenTutorial(RanPrice.CallSeenKey);
            Vector3 at;
            for (int i = 0; i < 60 && !IsletBuilder.FindValhalla(out at); i++) Engine.RunFor(2f, 0.5f);
            Assert.True(IsletBuilder.FindValhalla(out at));
            player.TeleportTo(new Vector3(at.x, ZoneSystem.instance.m_waterLevel + 2000f + IsletBuilder.SkyGround(0f, IsletBuilder.ValhallaGateZ + 3f) + 0.3f, at.z + IsletBuilder.ValhallaGateZ + 3f), Quaternion.identity, true);
            Engine.RunFor(2f, 0.5f);
            ValhallaSpeaker hermod = Object.FindObjectsByType<ValhallaSpeaker>(FindObjectsSortMode.None).Single(s => s.who == ValhallaSpeaker.Hermod);

            // His first talk: who he is, line after line; then the page tells of him.
            Assert.True(hermod.Interact(player, false, false));
            Engine.RunFor(28f, 0.5f);
            foreach (string line in new[] { "$iov_p3_hermod1", "$iov_p3_hermod2", "$iov_p3_hermod3", "$iov_p3_hermod4" })
                Assert.Contains(Chat.instance.m_said, l => l.EndsWith(Said(line)));
            Assert.Contains("$iov_p3_page_hermod", Page(player));
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovp3hermodtold"));

            // With both echoes seen, he tells what they mean, and Kólga may come.
            RanPrice.See(player, "iovp3echo1");
            RanPrice.See(player, "iovp3echo2");
            hermod.Interact(player, false, false);
            Engine.RunFor(22f, 0.5f);
            Assert.Contains(Chat.instance.m_said, l => l.EndsWith(Said("$iov_p3_hermod_after3")));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovp3hermodtold"));

            // Once the Heart is given, his after-choice line, said once.
            ZoneSystem.instance.SetGlobalKey("iovp3gave");
            Engine.RunFor(4f, 0.5f);
            hermod = Object.FindObjectsByType<ValhallaSpeaker>(FindObjectsSortMode.None).Single(s => s.who == ValhallaSpeaker.Hermod);
            hermod.Interact(player, false, false);
            hermod.Interact(player, false, false);
            Assert.Single(Chat.instance.m_said, l => l.EndsWith(Said("$iov_p3_hermod_gave")));
            NoThrows();
        }

        /// <summary>The player at an echo spot of a story islet, brought there by the console's goto.</summary>
        private static EchoSpot ToEcho(Player player, string islet, int which)
        {
            Example.Host.Type("iov_goto " + islet);
            EchoSpot spot = null;
            for (int i = 0; i < 20 && spot == null; i++)
            {
                Engine.RunFor(0.5f, 0.1f);
                spot = Object.FindObjectsByType<EchoSpot>(FindObjectsSortMode.None).FirstOrDefault(e => e.which == which);
            }
            Assert.NotNull(spot);
            player.TeleportTo(spot.transform.position + Vector3.up * 0.2f, Quaternion.identity, true);
            return spot;
        }

        [Fact]
        public void TheEchoesOnTheShoresPlayInTurnWithTheHeartAndOnlyHintWithoutIt()
        {
            Player player = Begin("iovvalhalladone", "iovp3day0", "iovp3called");
            player.SetSeenTutorial(RanPrice.CallSeenKey);
            // Hermóðr has been met in Valhalla.
            RanPrice.See(player, "iovp3met");

            // The second echo isn't due before the first: nothing at the dwarves' shore yet.
            ToEcho(player, "story5", 2);
            Engine.RunFor(2f, 0.1f);
            Assert.False(Shown("$iov_p3_echo_heart"));

            // At Hafdís's shore without the Heart: only the hint.
            ToEcho(player, "story6", 1);
            Engine.RunFor(2f, 0.1f);
            Assert.True(Shown("$iov_p3_echo_heart"));
            Assert.False(RanPrice.echoing);

            // With the Heart her echo plays, and the page grows by it.
            player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("IoV_BrimHeart"), 1);
            Engine.RunFor(1f, 0.1f);
            Assert.True(RanPrice.echoing);
            Engine.RunFor(32f, 0.1f);
            Assert.False(RanPrice.echoing);
            Assert.Contains(Chat.instance.m_said, l => l.EndsWith(Said("$iov_p3_echo1_4")));
            Assert.Contains("$iov_p3_page_echo1", Page(player));
            Assert.DoesNotContain("$iov_p3_page_echo2", Page(player));

            // Then Ormr's, on the dwarves' shore.
            ToEcho(player, "story5", 2);
            Engine.RunFor(30f, 0.1f);
            Assert.Contains(Chat.instance.m_said, l => l.EndsWith(Said("$iov_p3_echo2_3")));
            Assert.Contains("$iov_p3_page_echo2", Page(player));
            NoThrows();
        }

        /// <summary>Past the call and Hermóðr's telling, with the call seen, out at sea: Kólga rises ahead.</summary>
        private static Player ToKolga(out Ship ship, out KolgaFight kolga)
        {
            Player player = Begin("iovvalhalladone", "iovp3day0", "iovp3called", "iovp3hermodtold");
            player.SetSeenTutorial(RanPrice.CallSeenKey);
            ship = Aboard(player, Sea);
            Sail(ship, player, 6f);
            kolga = Object.FindObjectsByType<KolgaFight>(FindObjectsSortMode.None).FirstOrDefault();
            return player;
        }

        private static HitData Blow(Vector3 at, float damage, Character from = null)
        {
            HitData hit = new HitData();
            hit.m_damage.m_blunt = damage;
            hit.m_point = at;
            if (from != null) hit.SetAttacker(from);
            return hit;
        }

        [Fact]
        public void KolgaRisesAheadFightsAndDrawsBackLeavingThePoolThatLeadsDownToAegirsHallAndOut()
        {
            Player player = ToKolga(out Ship ship, out KolgaFight kolga);
            Assert.NotNull(kolga);
            // Some 60 m ahead of the ship's bow, under the water.
            Vector3 ahead = kolga.transform.position - ship.transform.position;
            Assert.InRange(ahead.z, 35f, 65f);
            Assert.InRange(Mathf.Abs(ahead.x), 0f, 6f);
            Assert.True(kolga.transform.position.y < ZoneSystem.instance.m_waterLevel);
            Assert.Equal(7500f, kolga.GetComponent<Character>().GetMaxHealth());

            // Her attacks while the ship is near her: the telegraphed blow on the deck, the cold wave, the held sea.
            ship.m_body.velocity = Vector3.zero;
            ship.transform.position = kolga.transform.position + new Vector3(0f, 0f, -8f);
            ship.transform.position = new Vector3(ship.transform.position.x, 30f, ship.transform.position.z);
            player.transform.position = ship.transform.position + Vector3.up;
            // A well-fed player.
            player.SetMaxHealth(400f);
            player.SetHealth(400f);
            float full = player.GetHealth();
            // Each second the ship is pushed on at 3 m/s (and put back by her); while the sea holds it, it stops.
            bool held = false;
            for (int i = 0; i < 24; i++)
            {
                ship.transform.position = new Vector3(kolga.transform.position.x, 30f, kolga.transform.position.z - 8f);
                player.transform.position = ship.transform.position + Vector3.up;
                ship.m_body.velocity = new Vector3(0f, 0f, 3f);
                Sail(ship, player, 1f);
                held |= Speed(ship) < 0.1f;
            }
            Assert.True(held);
            Assert.True(player.GetHealth() < full);
            ship.m_body.velocity = Vector3.zero;

            // A ship near her keeps a fifth of its hull; one far off does not.
            WearNTear hull = ship.GetComponent<WearNTear>();
            hull.Damage(Blow(ship.transform.position, 10000f));
            Assert.Equal(hull.m_health * 0.2f, hull.GetHealth(), 1);
            Ship far = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), Sea + new Vector3(0f, 0f, -400f), Quaternion.identity).GetComponent<Ship>();
            far.GetComponent<WearNTear>().Damage(Blow(far.transform.position, 10000f));
            Engine.RunFrame();
            Assert.True(far == null || far.GetComponent<WearNTear>().GetHealth() <= 0f);

            // Brought to no health, she draws back and the pool is left where she went down.
            Character her = kolga.GetComponent<Character>();
            her.Damage(Blow(her.transform.position, 100000f, player));
            Assert.False(her.IsDead());
            Sail(ship, player, 15f, 0.05f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovp3kolgadone"));
            Assert.True(Kolga.PoolAt(out Vector3 pool));
            Assert.True(Minimap.instance.m_pins.Any(p => p.m_name == Said("$iov_p3_pool") && Utils.DistanceXZ(p.m_pos, pool) < 1f),
                string.Join(", ", Minimap.instance.m_pins.Select(p => p.m_name + p.m_pos)) + " pool " + pool + " hp " + player.GetHealth() + " dead " + player.IsDead() + " at " + player.transform.position + " exc " + string.Join("; ", Engine.Exceptions.Select(e => e.Message)));
            Assert.DoesNotContain("$iov_p3_page_kolga", Page(player));
            Sail(ship, player, 15f, 0.05f);
            Assert.Contains("$iov_p3_page_kolga", Page(player));

            // The server has placed the hall under the pool.
            Assert.True(IsletBuilder.FindAegirHall(pool, out Vector3 hall));
            Assert.True(AegirHallHere.Under(pool));

            // Swimming into the pool without Rán's Blessing throws him out.
            player.TeleportTo(pool + new Vector3(1f, 0f, 0f), Quaternion.identity, true);
            player.m_swimming = true;
            Engine.RunFor(1.2f);
            Assert.True(Shown("$iov_p3_pool_thrown"));
            Assert.True(player.transform.position.y < 100f);

            // With the blessing drunk he is taken down.
            Inventory bag = player.GetInventory();
            bag.AddItem(ZNetScene.instance.GetPrefab("IoV_RansBlessing"), 1);
            player.ConsumeItem(bag, bag.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "IoV_RansBlessing"));
            player.TeleportTo(pool + new Vector3(1f, 0f, 0f), Quaternion.identity, true);
            player.m_swimming = true;
            Engine.RunFor(4.5f, 0.05f);
            player.m_swimming = false;
            Assert.True(player.transform.position.y > 4000f);
            Engine.RunFor(3f, 0.05f);
            // The hall's own weather, its name for a biome, and no building in it.
            Assert.True(AegirHallHere.Here);
            Assert.StartsWith("IoV_AegirHall", EnvMan.instance.m_forceEnv);
            Assert.Equal(Said("$iov_p3_hall"), Minimap.instance.m_biomeNameSmall.text);
            Assert.True(Location.IsInsideNoBuildLocation(player.transform.position));
            Assert.False(Location.IsInsideNoBuildLocation(Sea + new Vector3(0f, 0f, -2000f)));

            // The way out, at the end of the path, takes him back up beside his ship.
            AegirExit exit = Object.FindObjectsByType<AegirExit>(FindObjectsSortMode.None).Single();
            player.TeleportTo(exit.transform.position + Vector3.up, Quaternion.identity, true);
            Assert.True(exit.Interact(player, false, false));
            Assert.InRange(player.transform.position.y, 29f, 32f);
            Assert.True(Vector3.Distance(player.transform.position, ship.transform.position) < 8f);
            Engine.RunFor(2f, 0.05f);
            Assert.False(AegirHallHere.Here);
            Assert.Equal("", EnvMan.instance.m_forceEnv);
            NoThrows();
        }

        /// <summary>Kólga done and her pool on the sea, the Heart of the Sea in the bag, and the player taken
        /// down into Ægir's hall through the pool with Rán's Blessing.</summary>
        private static AegirScene IntoTheHall(Player player)
        {
            Inventory bag = player.GetInventory();
            bag.AddItem(ObjectDB.instance.GetItemPrefab("IoV_BrimHeart"), 1);
            bag.AddItem(ZNetScene.instance.GetPrefab("IoV_RansBlessing"), 1);
            player.ConsumeItem(bag, bag.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "IoV_RansBlessing"));
            Assert.True(Kolga.PoolAt(out Vector3 pool));
            player.TeleportTo(pool + new Vector3(1f, 0f, 0f), Quaternion.identity, true);
            // The server places the hall within its ten-second round.
            Engine.RunFor(12f, 0.25f);
            // He swims in the pool until taken down (the way down waits a few seconds between tries).
            for (int i = 0; i < 60 && !AegirHallHere.Here; i++)
            {
                if (player.transform.position.y < 100f) player.m_swimming = true;
                Engine.RunFor(0.5f, 0.05f);
                if (player.transform.position.y > 100f) player.m_swimming = false;
            }
            Engine.RunFor(2f, 0.1f);
            Assert.True(AegirHallHere.Here);
            return Object.FindObjectsByType<AegirScene>(FindObjectsSortMode.None).Single();
        }

        private static void Stand(Player player, AegirScene scene, float x, float z) =>
            player.TeleportTo(scene.transform.TransformPoint(new Vector3(x, scene.plinth + 0.3f, z)), Quaternion.identity, true);

        private static YesNoPopup Asked() => UnifiedPopup.Current as YesNoPopup;

        private const string Done = "iovvalhalladone,iovp3day0,iovp3called,iovp3hermodtold,iovp3kolgadone,iovp3poolx3000z40";

        [Fact]
        public void TheHallsSceneWithHuginPlaysOnceAndRanTakesTheHeartBackOverTheThrone()
        {
            Player player = Begin(Done.Split(','));
            player.SetSeenTutorial(RanPrice.CallSeenKey);
            AegirScene scene = IntoTheHall(player);
            // In the hall, near Rán.
            Stand(player, scene, 1.6f, 37f);
            Engine.RunFor(110f, 0.2f);
            Assert.True(RanPrice.Seen(player, AegirScene.SeenBase));
            // Hugin, one of Odin's ravens, circles over the hook.
            Assert.Contains(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None), t => t.name == "IoV_OdinRaven" && t.IsChildOf(scene.transform));

            // Alt+E on Rán asks; yes gives the Heart back.
            ValhallaSpeaker ran = scene.GetComponentsInChildren<ValhallaSpeaker>().Single(v => v.altDo != null);
            Assert.True(ran.Interact(player, false, true));
            Assert.Equal(Said("$iov_p3_give_confirm"), Asked().m_text);
            Asked().Yes();
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovp3gave"));
            Assert.False(Story.Has(player, "IoV_BrimHeart"));
            Engine.RunFor(20f, 0.25f);
            // The Heart hangs over the throne.
            Transform heart = scene.transform.Find("IoV_HungHeart");
            Assert.NotNull(heart);
            Assert.True(heart.localPosition.y > scene.plinth + 5f && heart.localPosition.z > 40f);
            Assert.Contains("$iov_p3_page_gave", Page(player));
            // Neither the scene nor the choice comes again.
            Assert.False(ran.Interact(player, false, true) && UnifiedPopup.IsVisible());
            NoThrows();
        }

        [Fact]
        public void KeepingTheHeartIsAskedTwiceAtTheHallsFrontDoorAndWakesIt()
        {
            Player player = Begin(Done.Split(','));
            player.SetSeenTutorial(RanPrice.CallSeenKey);
            AegirScene scene = IntoTheHall(player);
            // The scene was seen on an earlier visit.
            RanPrice.See(player, AegirScene.SeenBase);
            Engine.RunFor(2f, 0.1f);
            HallDoor door = scene.transform.parent.GetComponentsInChildren<HallDoor>().First();
            // From the hall's front side of the shut door.
            player.TeleportTo(door.transform.position + door.transform.forward * 1.5f, Quaternion.identity, true);

            // No at the first question: nothing is chosen and the door stays shut.
            Assert.True(door.Interact(player, false, false));
            Assert.Equal(Said("$iov_p3_keep_ask"), Asked().m_text);
            Asked().No();
            Assert.False(UnifiedPopup.IsVisible());
            Assert.False(door.IsOpen);
            Assert.False(RanPrice.Chosen);

            // Yes, then no at the second: still nothing.
            door.Interact(player, false, false);
            Asked().Yes();
            Assert.Equal(Said("$iov_p3_keep_confirm"), Asked().m_text);
            Asked().No();
            Assert.False(RanPrice.Chosen);

            // Yes twice: the Heart is kept and wakes.
            door.Interact(player, false, false);
            Asked().Yes();
            Asked().Yes();
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovp3kept"));
            Assert.True(RanPrice.Kept);
            Assert.True(Story.Has(player, "IoV_BrimHeart"));
            Engine.RunFor(2f, 0.1f);
            Assert.True(Story.HeartAwake);
            Assert.Contains("$iov_p3_page_kept", Page(player));
            // Chosen, the door just opens.
            Assert.True(door.Interact(player, false, false));
            Assert.False(UnifiedPopup.IsVisible());
            NoThrows();
        }

        [Fact]
        public void TheBrimShipStaysAtItsPierUntilTheHeartIsGivenThenSailsRoundItsIslet()
        {
            // The Brim village built up by the earlier tales.
            Player player = Begin("iovvalhalladone", "iovp3day0", "iovp3called", "iovt4stage1", "iovt4stage2");
            player.SetSeenTutorial(RanPrice.CallSeenKey);
            // The server places the Brim village near Sævar's harbour once that has been sailed to.
            Example.Host.Type("iov_goto trader");
            for (int i = 0; i < 15 && !Console.instance.m_chatBuffer.Any(l => l.Contains("(IoV_Story_Spirits)")); i++)
            {
                Engine.RunFor(2f, 0.5f);
                Example.Host.Type("iov_goto village");
            }
            BrimShip ship = null;
            for (int i = 0; i < 20 && ship == null; i++)
            {
                Engine.RunFor(0.5f, 0.1f);
                ship = Object.FindObjectsByType<Location>(FindObjectsSortMode.None).Where(l => l.name.StartsWith("IoV_Story_Spirits"))
                    .Select(l => l.GetComponentInChildren<BrimShip>(true)).FirstOrDefault(b => b != null);
            }
            Assert.True(ship != null, "at " + player.transform.position + " " + string.Join(", ", Object.FindObjectsByType<Location>(FindObjectsSortMode.None).Select(l => l.name + l.transform.position)) + " log " + string.Join(" | ", BepInEx.Logging.Logger.Lines.Where(l => l.Contains("Brim") || l.Contains("Teleport") || l.Contains("village")).Take(10)) + string.Join(" | ", Console.instance.m_chatBuffer.TakeLast(3)));
            Vector3 pier = ship.transform.position;
            Engine.RunFor(6f, 0.1f);
            Assert.Equal(-1f, ship.Round);
            Assert.Equal(pier, ship.transform.position);

            // Given (the key the choice sets): a few seconds on, she sails her round with her crew.
            ZoneSystem.instance.SetGlobalKey("iovp3gave");
            Engine.RunFor(6f, 0.1f);
            Assert.True(ship.Round > 0f, "active " + ship.isActiveAndEnabled + " " + string.Join(" / ", BepInEx.Logging.Logger.Lines.Where(l => l.Contains("Brim")).TakeLast(4)));
            Vector3 was = ship.transform.position;
            Engine.RunFor(3f, 0.1f);
            Assert.InRange(Vector3.Distance(was, ship.transform.position), 10f, 20f);
            Assert.True(ship.GetComponentsInChildren<SpiritHuman>().Length > 0);
            NoThrows();
        }
    }
}
