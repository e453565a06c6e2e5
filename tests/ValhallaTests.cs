/*
 * Tests Valhalla after the final tale: the server opening it on a later day, the gates between the
 * sea harbour and the sky realm, and the realm's weather, name, build ban and fall catch. It also
 * covers the realm's speakers, the ring duel, the timed bouts between fighters, and the gifts that
 * follow (Odin's blessing, the oath, the drowned mending a hull, the trader's lower prices).
 * Global keys set on ZoneSystem drive each stage. Time is moved on by raising ZNet.m_startTime
 * rather than by waiting. The engine runs in coarse frames through the second argument of
 * Engine.RunFor. The helpers localize tokens, check chat lines, put the player on Valhalla's rock
 * and look up speakers by their who number.
 */
using System.Linq;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ValhallaTests
    {
        /// <summary>
        /// Tokens are compared in their localized form, so the checks hold for any text that is
        /// applied.
        /// </summary>
        private static string Word(string token) => Localization.instance.Localize(token);

        /// <summary>
        /// A chat line counts as said when it ends with ": " plus the localized text, whoever the
        /// speaker is.
        /// </summary>
        private static bool Said(string token) => Chat.instance.m_said.Any(l => l.EndsWith(": " + Word(token)));

        /// <summary>A world after the tale, with Valhalla open and placed by the server's tick, and the
        /// player standing on its rock. Frames there are many and slow, so they are run coarse.</summary>
        private static Player InValhalla(params string[] keys)
        {
            Player player = World.Start();
            // Any extra keys are set before the keys for the tale's end and for Valhalla being
            // open.
            foreach (string key in keys) ZoneSystem.instance.SetGlobalKey(key);
            ZoneSystem.instance.SetGlobalKey("iovstory_final_done");
            ZoneSystem.instance.SetGlobalKey("iovvalhallaopen");
            // The server's tick places it within its next round.
            Vector3 at;
            // The loop waits up to 60 rounds of 2 seconds for the server to place Valhalla. The
            // assert after it fails the test if Valhalla was never placed.
            for (int i = 0; i < 60 && !IsletBuilder.FindValhalla(out at); i++) Engine.RunFor(2f, 0.5f);
            Assert.True(IsletBuilder.FindValhalla(out at));
            // The target lies at Valhalla's x and at gate z + 3 along z. Its height is water level
            // + 2000 + the sky ground at local (0, gate z + 3), plus 0.3 so the player stands just
            // above the rock in front of the gate.
            player.TeleportTo(new Vector3(at.x, ZoneSystem.instance.m_waterLevel + 2000f + IsletBuilder.SkyGround(0f, IsletBuilder.ValhallaGateZ + 3f) + 0.3f, at.z + IsletBuilder.ValhallaGateZ + 3f), Quaternion.identity, true);
            Engine.RunFor(1f, 0.1f);
            Assert.True(ValhallaSky.Here);
            return player;
        }

        /// <summary>
        /// First throws if no loaded speaker has that who number.
        /// </summary>
        private static ValhallaSpeaker Speaker(int who) =>
            Object.FindObjectsOfType<ValhallaSpeaker>().First(s => s.who == who);

        [Fact]
        public void TheMorningAfterTheTaleTheHarbourGateLeadsToValhallaAndBack()
        {
            Player player = World.Start();
            ZoneSystem.instance.SetGlobalKey("iovstory_final_done");
            Engine.RunFor(2f, 0.1f);
            // Two seconds after the tale's end, on the same day, the realm is not yet open.
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovvalhallaopen"));
            // The next day, a quarter gone.
            ZNet.instance.m_startTime += EnvMan.instance.m_dayLengthSec;
            Engine.RunFor(2f, 0.1f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovvalhallaopen"));
            // Opening it also adds a temporary Raven text with the call's topic.
            Assert.Contains(Raven.m_tempTexts, t => t.m_topic == "$iov_call_topic");

            Vector3 harbour = ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == "IoV_SeaHarbour").m_position;
            player.TeleportTo(harbour + Vector3.up * 5f, Quaternion.identity, true);
            Engine.RunFor(1f, 0.1f);
            // At the harbour exactly one gate is on the world side, and the call's light beam
            // stands at its position.
            ValhallaGate gate = ValhallaGate.All.Single(g => !g.valhallaSide);
            CallLight beam = Object.FindObjectsOfType<CallLight>().Single();
            Assert.Equal(gate.transform.position, beam.transform.position);

            // Stepping into the gate's way through.
            player.transform.position = gate.GetComponentInChildren<ValhallaGateTrigger>().transform.position;
            Engine.RunFor(1f, 0.1f);
            Assert.True(IsletBuilder.FindValhalla(out Vector3 valhalla));
            // Valhalla stands about 2000 above the water level, so a height over 1900 and a spot
            // within 150 across the ground of its centre show that the player was sent there.
            Assert.True(player.transform.position.y > ZoneSystem.instance.m_waterLevel + 1900f);
            Assert.InRange(Vector2.Distance(new Vector2(player.transform.position.x, player.transform.position.z), new Vector2(valhalla.x, valhalla.z)), 0f, 150f);
            // The fall is measured from where he lands.
            Assert.Equal(player.transform.position.y, player.m_maxAirAltitude, 1);
            Assert.True(ValhallaSky.Here);
            Engine.RunFor(1f, 0.2f);
            // Passed through: the beam is out.
            Assert.Empty(Object.FindObjectsOfType<CallLight>());

            Engine.RunFor(4f, 0.2f);
            ValhallaGate back = ValhallaGate.All.Single(g => g.valhallaSide);
            player.transform.position = back.GetComponentInChildren<ValhallaGateTrigger>().transform.position;
            Engine.RunFor(1f, 0.2f);
            // The way back lands the player within 8 units of the harbour gate, again with the
            // fall measured from the landing.
            Assert.InRange(Vector3.Distance(player.transform.position, gate.transform.position), 0f, 8f);
            Assert.Equal(player.transform.position.y, player.m_maxAirAltitude, 1);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OdinCallsOnlyOnALaterDayOnceAQuarterOfItHasGoneAndTheGateStaysShutTillThen()
        {
            Player player = World.Start();
            ZoneSystem.instance.SetGlobalKey("iovstory_final_done");
            // The end is seen late on a day: the call waits past midnight until the quarter.
            ZNet.instance.m_startTime = EnvMan.instance.m_dayLengthSec * 5 + EnvMan.instance.m_dayLengthSec * 0.9 - Time.timeAsDouble;
            // Before the call the harbour's gate is unlit and sends no one.
            Vector3 harbour = ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == "IoV_SeaHarbour").m_position;
            player.TeleportTo(harbour + Vector3.up * 5f, Quaternion.identity, true);
            Engine.RunFor(1f, 0.1f);
            ValhallaGate gate = ValhallaGate.All.Single(g => !g.valhallaSide);
            Assert.Empty(Object.FindObjectsOfType<CallLight>());
            player.transform.position = gate.GetComponentInChildren<ValhallaGateTrigger>().transform.position;
            Engine.RunFor(0.5f, 0.1f);
            Assert.False(IsletBuilder.FindValhalla(out _));
            // A height between 0 and 100 shows that the player stayed at the harbour and was not
            // sent up.
            Assert.InRange(player.transform.position.y, 0f, 100f);

            // +0.2 of a day gives day 6 at 0.1, which is past midnight but short of the quarter,
            // so the realm stays shut. The next +0.2 gives day 6 at 0.3, past the quarter, and the
            // call comes.
            ZNet.instance.m_startTime += EnvMan.instance.m_dayLengthSec * 0.2;
            Engine.RunFor(1.5f, 0.1f);
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovvalhallaopen"));
            ZNet.instance.m_startTime += EnvMan.instance.m_dayLengthSec * 0.2;
            Engine.RunFor(1.5f, 0.1f);
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovvalhallaopen"));
        }

        [Fact]
        public void TheRealmHasItsWeatherAndNameForbidsBuildingAndCatchesAFall()
        {
            // As in a fresh process: parts cached from the vanilla locations of an earlier game in this
            // test process are gone with that game, so the cache goes too.
            ((System.Collections.IDictionary)typeof(IsletBuilder).GetField("skySources", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
            Player player = InValhalla();
            EnvMan env = EnvMan.instance;
            // The forced environment is the realm's own weather or its hazy variant, and that
            // environment is registered with EnvMan.
            Assert.Contains(env.m_forceEnv, new[] { ValhallaWeather.Name, ValhallaWeather.Hazy });
            Assert.NotNull(env.GetEnv(ValhallaWeather.Name));
            // The realm uses EnvMan's debug time of day. Moving the world clock 480 s changes that
            // time, so the sky follows the world clock.
            Assert.True(env.m_debugTimeOfDay);
            float before = env.m_debugTime;
            ZNet.instance.m_startTime += 8 * 60;
            Engine.RunFor(1.2f, 0.2f);
            Assert.NotEqual(before, env.m_debugTime);
            Assert.Equal(Word("$iov_valhalla"), Minimap.instance.m_biomeNameSmall.text);
            // A spot 10 units off the player on the rock is inside a no-build location, while a
            // point above the world origin is not.
            Assert.True(Location.IsInsideNoBuildLocation(player.transform.position + new Vector3(10f, 0f, 10f)));
            Assert.False(Location.IsInsideNoBuildLocation(new Vector3(0f, 30f, 0f)));

            // Its runestone reads.
            ValhallaRune rune = Object.FindObjectsOfType<ValhallaRune>().First();
            Assert.True(rune.Interact(player, false, false));
            Assert.Equal(Word(rune.text), TextViewer.instance.m_text);
            Assert.True(TextViewer.instance.m_visible);

            float rock = player.transform.position.y;
            // Dropped 90 units below the rock, the player is back within 20 units of its height
            // after 0.2 s, with the fall measured from there.
            player.transform.position += Vector3.down * 90f;
            Engine.RunFor(0.2f, 0.1f);
            Assert.InRange(player.transform.position.y, rock - 20f, rock + 20f);
            Assert.Equal(player.transform.position.y, player.m_maxAirAltitude, 1);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void SaevarWelcomesThenPointsOnwardAndOdinStaysSilent()
        {
            Player player = InValhalla();
            ValhallaSpeaker saevar = Speaker(ValhallaSpeaker.Saevar);
            // The first talk sets the welcomed key, adds the scattered-lore page and says the
            // welcome. Later talks move on to the ring line, and then to the won line once the
            // duel key is set.
            Assert.True(saevar.Interact(player, false, false));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovvalhallawelcomed"));
            Assert.Contains(player.GetKnownTexts(), t => t.Key == "$iov_lore_scattered");
            Assert.True(Said("$iov_valsaevar_welcome"));
            saevar.Interact(player, false, false);
            Assert.True(Said("$iov_valsaevar_ring"));
            ZoneSystem.instance.SetGlobalKey("iovvalhalladuelwon");
            saevar.Interact(player, false, false);
            Assert.True(Said("$iov_valsaevar_won"));

            int said = Chat.instance.m_said.Count;
            // Until iovvalhalladone is set, Odin's Interact returns false and adds no chat line.
            Assert.False(Speaker(ValhallaSpeaker.Odin).Interact(player, false, false));
            Assert.Equal(said, Chat.instance.m_said.Count);
            foreach (int who in new[] { ValhallaSpeaker.Bragi, ValhallaSpeaker.Guard, ValhallaSpeaker.Valkyrie, ValhallaSpeaker.Brokkr })
                Assert.True(Speaker(who).Interact(player, false, false));
            // The four other speakers each add exactly one chat line.
            Assert.Equal(said + 4, Chat.instance.m_said.Count);
            ZoneSystem.instance.SetGlobalKey("iovvalhalladone");
            Assert.True(Speaker(ValhallaSpeaker.Odin).Interact(player, false, false));
            Assert.True(Said("$iov_odin_done"));
            Assert.Empty(Engine.Exceptions);
        }

        /// <summary>
        /// Builds a slash-only blow with its attacker set. The bout and duel tests vary only the
        /// attacker to tell a fighter's blow from an outsider's.
        /// </summary>
        private static HitData Blow(Character from, float slash)
        {
            var hit = new HitData();
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(from);
            return hit;
        }

        private static Vector3 RingCentre()
        {
            // The ring stands at (40, 6) on the rock.
            return ValhallaDuel.Current.transform.TransformPoint(new Vector3(40f, IsletBuilder.SkyGround(40f, 6f), 6f));
        }

        private static System.Collections.Generic.List<Character> DuelFighters() =>
            EinherjarFighter.Duelling.Where(f => f != null && f.Body != null && !f.yielded).Select(f => f.Body).ToList();

        [Fact]
        public void TheRingDuelRunsThreeRoundsAtTheLatestBossesTierAndAWinSetsItsKey()
        {
            // Eikthyr and Bonemass beaten makes Bonemass the latest boss, which sets the duel's
            // tier.
            Player player = InValhalla("iovvalhallawelcomed", "defeated_eikthyr", "defeated_bonemass");
            ValhallaSpeaker master = Speaker(ValhallaSpeaker.RingMaster);
            Assert.True(master.Interact(player, false, false));
            Assert.True(ValhallaDuel.Active);
            player.transform.position = RingCentre() + Vector3.up * 0.1f;
            int[] counts = new int[3];
            for (int round = 0; round < 3; round++)
            {
                // Each round waits up to 40 half-second steps for its fighters to appear.
                for (int i = 0; i < 40 && DuelFighters().Count == 0; i++) Engine.RunFor(0.5f, 0.5f);
                Engine.RunFrame(0.1f);
                var fighters = DuelFighters();
                counts[round] = fighters.Count;
                // Health by the tier of the latest boss beaten (Bonemass: 400).
                float full = round == 0 ? 400f : round == 1 ? 280f : 1000f;
                Assert.All(fighters, f => Assert.Equal(full, f.GetMaxHealth(), 1));
                // The first round's sword by that tier too: iron.
                if (round == 0) Assert.Contains(((Humanoid)fighters[0]).GetInventory().GetAllItems(), i => i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron");
                // A 5000 slash does not kill: each fighter ends alive, and the next round follows.
                foreach (Character f in fighters) f.Damage(Blow(player, 5000f));
                Assert.All(fighters, f => Assert.False(f.IsDead()));
                Engine.RunFor(0.6f, 0.2f);
            }
            Assert.Equal(new[] { 1, 2, 1 }, counts);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == Word("$iov_duel_won"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("iovvalhalladuelwon"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LeavingTheRingLosesTheDuelAndLowHealthLosesItToo()
        {
            Player player = InValhalla("iovvalhallawelcomed");
            Speaker(ValhallaSpeaker.RingMaster).Interact(player, false, false);
            player.transform.position = RingCentre();
            for (int i = 0; i < 40 && DuelFighters().Count == 0; i++) Engine.RunFor(0.5f, 0.5f);
            Assert.Single(DuelFighters());
            // Tier 0 (no boss beaten): the weakest fighter.
            Assert.Equal(120f, DuelFighters()[0].GetMaxHealth(), 1);
            // 20 units from the centre counts as out of the ring. The fled message shows within 3
            // s, and the duel ends without the won key.
            player.transform.position = RingCentre() + new Vector3(20f, 0f, 0f);
            Engine.RunFor(3f, 0.2f);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == Word("$iov_duel_fled"));
            Engine.RunFor(5f, 0.5f);
            Assert.False(ValhallaDuel.Active);
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovvalhalladuelwon"));

            // Again, and a blow that would kill: held at a quarter's health, and lost.
            player.transform.position = RingCentre();
            Speaker(ValhallaSpeaker.RingMaster).Interact(player, false, false);
            for (int i = 0; i < 40 && DuelFighters().Count == 0; i++) Engine.RunFor(0.5f, 0.5f);
            // A 10000 slash from the duel's fighter leaves the player alive at exactly a quarter
            // of full health, and the duel counts as lost.
            player.Damage(Blow(DuelFighters()[0], 10000f));
            Assert.False(player.IsDead());
            Assert.Equal(player.GetMaxHealth() * 0.25f, player.GetHealth(), 1);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == Word("$iov_duel_lost"));
            Assert.False(ZoneSystem.instance.GetGlobalKey("iovvalhalladuelwon"));
        }

        [Fact]
        public void ABoutComesEveryHundredSecondsWithBluntedBlowsAndEndsInTime()
        {
            Player player = InValhalla();
            // The start of a round of the world clock.
            double now = ZNet.instance.GetTimeSeconds();
            // now % 100 is the time into the 100-second round. For example, now = 1234.5 adds 100
            // - 34.5 + 1 = 66.5, giving 1301, one second into the next round.
            ZNet.instance.m_startTime += 100d - now % 100d + 1d;
            for (int i = 0; i < 30 && EinherjarFighter.Battle.Count < 2; i++) Engine.RunFor(1f, 0.5f);
            var pair = EinherjarFighter.Battle.Keys.ToList();
            Assert.Equal(2, pair.Count);
            Character a = pair[0], b = pair[1];

            // An outsider's blow does nothing; a fighter's is blunted to about 26.
            float before = a.GetHealth();
            // The player is not one of the pair, so his 500 slash leaves health unchanged.
            a.Damage(Blow(player, 500f));
            Assert.Equal(before, a.GetHealth());
            a.Damage(Blow(b, 500f));
            // The same 500 slash from the other fighter takes between 1 and 60 health.
            Assert.InRange(before - a.GetHealth(), 1f, 60f);

            // Past 91 s into the round the bout is over and the fighters go.
            ZNet.instance.m_startTime += 92d - ZNet.instance.GetTimeSeconds() % 100d;
            Engine.RunFor(1.5f, 0.25f);
            Assert.Empty(EinherjarFighter.Battle);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void BragiSingsOdinBlessesEitriMendsTheCookServesAndHermodSells()
        {
            Player player = InValhalla("iovvalhallawelcomed", "iovvalhalladone", "iovp3called");
            // Bragi: one deed is too few for a saga; two make one, kept as a page.
            ValhallaSpeaker bragi = Speaker(ValhallaSpeaker.Bragi);
            // With iovvalhalladone removed only one deed is left, so Bragi gives the none line and
            // no saga page.
            ZoneSystem.instance.RemoveGlobalKey("iovvalhalladone");
            bragi.Interact(player, false, true);
            Assert.True(Said("$iov_saga_none"));
            Assert.DoesNotContain(player.GetKnownTexts(), t => t.Key == "$iov_saga_page");
            ZoneSystem.instance.SetGlobalKey("iovvalhalladone");
            // Done, duel won and two bosses make enough deeds for the saga page. The page's text
            // starts with the localized intro.
            ZoneSystem.instance.SetGlobalKey("iovvalhalladuelwon");
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            bragi.Interact(player, false, true);
            Assert.Contains(player.GetKnownTexts(), t => t.Key == "$iov_saga_page" && t.Value.StartsWith(Word("$iov_saga_page_intro")));

            // Odin: his word, then his blessing; the page follows his speech.
            ValhallaSpeaker odin = Speaker(ValhallaSpeaker.Odin);
            Skills skills = player.GetSkills();
            skills.RaiseSkill(Skills.SkillType.Swords, 0.1f);
            // The first talk gives Odin's word and the second his blessing, which is recorded as
            // the seen tutorial "iovodinblessed". The blessing page arrives after the 10 s run.
            Assert.True(odin.Interact(player, false, false));
            Assert.True(odin.Interact(player, false, false));
            Assert.True(player.HaveSeenTutorial("iovodinblessed"));
            Engine.RunFor(10f, 0.5f);
            Assert.Contains(player.GetKnownTexts(), t => t.Key == "$iov_blessing_page");
            skills.RaiseSkill(Skills.SkillType.Swords, 0.1f);
            // 0.1 was gained before the blessing and 0.11 after it, for 0.21 in all, so the
            // blessing adds a tenth to skill gain.
            Assert.Equal(0.21f, skills.GetSkill(Skills.SkillType.Swords).m_accumulator, 4);

            // Eitri: a worn sword made whole, kept whole while the work lasts; once a day.
            ItemDrop.ItemData sword = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone();
            player.GetInventory().AddItem(sword);
            player.EquipItem(sword);
            sword.m_durability = 10f;
            ValhallaSpeaker eitri = Speaker(ValhallaSpeaker.Eitri);
            eitri.Interact(player, false, true);
            // Eitri restores full durability. A frame later a 5-point loss has been undone again,
            // and a second visit the same day gives only the "later" line.
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            Engine.RunFrame(0.1f);
            sword.m_durability -= 5f;
            Engine.RunFrame(0.1f);
            Assert.Equal(sword.GetMaxDurability(), sword.m_durability);
            sword.m_durability = 10f;
            eitri.Interact(player, false, true);
            Assert.True(Said("$iov_eitri_later"));

            // The cook: Sæhrímnir at the tier of two bosses, once a day.
            ValhallaSpeaker cook = Speaker(ValhallaSpeaker.Cook);
            cook.Interact(player, false, true);
            // The meat is looked up by name, falling back to a search by drop prefab.
            ItemDrop.ItemData meat = player.GetInventory().GetItem("IoV_SaehrimnirMeat", -1, true) ?? player.GetInventory().GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "IoV_SaehrimnirMeat");
            // Two bosses beaten: 35 + 2 × 7.5 = 50 food.
            Assert.Equal(35f + 2 * 7.5f, meat.m_shared.m_food);
            cook.Interact(player, false, true);
            Assert.True(Said("$iov_cook_later"));
            // The refused second serving leaves a total stack of one.
            Assert.Equal(1, player.GetInventory().GetAllItems().Where(i => i.m_shared == meat.m_shared).Sum(i => i.m_stack));

            // Hermóðr: his wares in the store.
            Speaker(ValhallaSpeaker.Hermod).Interact(player, false, true);
            // Hermóðr opens the store with three wares priced 1000, 500 and 300.
            Assert.Equal(new[] { 1000, 500, 300 }, StoreGui.instance.m_trader.m_items.Select(i => i.m_price).ToArray());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OdinsBlessingKeepsMoreSkillOnDeathAndIsRemindedIfHisWordsWereCut()
        {
            Player player = World.Start();
            Skills skills = player.GetSkills();
            skills.GetSkill(Skills.SkillType.Swords).m_level = 20f;
            skills.GetSkill(Skills.SkillType.Axes).m_level = 20f;
            skills.LowerAllSkills(0.1f);
            // Lowering skills by 0.1 takes level 20 to 18.
            Assert.Equal(18f, skills.GetSkillLevel(Skills.SkillType.Swords), 3);
            player.SetSeenTutorial("iovodinblessed");
            skills.LowerAllSkills(0.1f);
            // Once blessed, the same call takes only 7.5%: 18 × 0.925 = 16.65.
            Assert.Equal(18f * (1f - 0.075f), skills.GetSkillLevel(Skills.SkillType.Axes), 3);

            // Blessed without Odin's words having ended (he was gone mid-speech): reminded a while later.
            Engine.RunFor(11f, 0.25f);
            // Blessed without Odin's speech having run, the player still gets the page and the
            // blessing message within 11 s.
            Assert.Contains(player.GetKnownTexts(), t => t.Key == "$iov_blessing_page");
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == Word("$iov_blessing_given"));
        }

        [Fact]
        public void TheOathBringsStarkadrAtLowHealthWithAFoeNearOnceADay()
        {
            Player player = World.Start();
            ZoneSystem.instance.SetGlobalKey("iovvalhalladuelwon");
            // Told of the gift after a while, with its page.
            Engine.RunFor(10f, 0.25f);
            // The duel-won key alone brings the oath page within 10 s.
            Assert.Contains(player.GetKnownTexts(), t => t.Key == "$iov_oath_page");

            player.SetHealth(player.GetMaxHealth() * 0.2f);
            // At 20% health with no foe near, no ally comes.
            Engine.RunFor(1f, 0.25f);
            // No foe near: no aid, and the day is kept.
            Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name.StartsWith("IoV_StarkadrAlly"));
            Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), player.transform.position + new Vector3(8f, 0f, 0f), Quaternion.identity);
            Engine.RunFor(2f, 0.25f);
            Character him = Character.GetAllCharacters().Single(c => c.name.StartsWith("IoV_StarkadrAlly"));
            // With a Greydwarf 8 units away, Starkaðr's ally appears within 5 units of the player,
            // and the oath status effect is on.
            Assert.InRange(Vector3.Distance(him.transform.position, player.transform.position), 0f, 5f);
            Assert.True(player.GetSEMan().HaveStatusEffect(ValhallaGifts.oathHash));

            // Not twice the same day.
            player.SetHealth(player.GetMaxHealth() * 0.2f);
            Engine.RunFor(2f, 0.25f);
            Assert.Single(Character.GetAllCharacters(), c => c.name.StartsWith("IoV_StarkadrAlly"));
            // The next day he comes again.
            ZNet.instance.m_startTime += EnvMan.instance.m_dayLengthSec;
            player.SetHealth(player.GetMaxHealth() * 0.2f);
            Engine.RunFor(2f, 0.25f);
            Assert.Equal(2, Character.GetAllCharacters().Count(c => c.name.StartsWith("IoV_StarkadrAlly")));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheDrownedMendALowHullOnceADay()
        {
            Player player = World.Start();
            ZoneSystem.instance.SetGlobalKey("iovt3done");
            Ship ship = Object.Instantiate(ZNetScene.instance.GetPrefab("Karve"), player.transform.position, Quaternion.identity).GetComponent<Ship>();
            ship.m_players.Add(player);
            WearNTear hull = ship.GetComponent<WearNTear>();
            ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
            // The iovt3done key is set, and the ship's stored health is set to 20% with the player
            // aboard.
            zdo.Set(ZDOVars.s_health, hull.m_health * 0.2f);
            Engine.RunFor(6f, 0.1f);
            // Within 6 s the hull is raised to half health, and the debt rise message is shown.
            Assert.Equal(hull.m_health * 0.5f, zdo.GetFloat(ZDOVars.s_health, hull.m_health), 1);
            Assert.Contains(MessageHud.instance.m_shown, m => m.Value == Word("$iov_debt_rise"));

            // Struck again the same day: they don't come.
            zdo.Set(ZDOVars.s_health, hull.m_health * 0.2f);
            Engine.RunFor(6f, 0.1f);
            // A second low hull the same day stays at 20%. The debt page comes later, within the
            // following 12 s.
            Assert.Equal(hull.m_health * 0.2f, zdo.GetFloat(ZDOVars.s_health, hull.m_health), 1);
            Engine.RunFor(12f, 0.5f);
            Assert.Contains(player.GetKnownTexts(), t => t.Key == "$iov_debt_page");
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void OnceValhallasTaleIsDoneTheSeaTraderSellsAtFourFifths()
        {
            Player player = World.Start();
            Vector3 harbour = ZoneSystem.instance.GetLocationList().First(l => l.m_location.m_prefabName == "IoV_SeaHarbour").m_position;
            player.TeleportTo(harbour + Vector3.up * 5f, Quaternion.identity, true);
            Engine.RunFor(1f, 0.1f);
            Trader saevar = Object.FindObjectsOfType<Trader>().First(t => SeaTrader.IsOurs(t));
            int[] before = saevar.GetAvailableItems().Select(i => i.m_price).ToArray();
            Assert.NotEmpty(before);
            ZoneSystem.instance.SetGlobalKey("iovvalhalladone");
            int[] after = saevar.GetAvailableItems().Select(i => i.m_price).ToArray();
            // Each available price becomes max(1, round(p × 0.8)); for example, 10 gives 8 and 1
            // stays 1.
            Assert.Equal(before.Select(p => Mathf.Max(1, Mathf.RoundToInt(p * 0.8f))).ToArray(), after);
            // The trader's own list keeps its prices.
            Assert.Equal(before, saevar.m_items.Where(i => string.IsNullOrEmpty(i.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(i.m_requiredGlobalKey)).Select(i => i.m_price).ToArray());
        }
    }
}
