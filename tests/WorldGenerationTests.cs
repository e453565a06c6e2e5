/*
 * xUnit tests that start a world through the test host, drive it by typing console commands and
 * running the engine clock, then check what the mod left behind. They look at location instances,
 * scene objects, characters, the console buffer and the log. Distances are measured on the
 * horizontal plane only, so height never counts. Log checks read only lines written after a mark
 * taken earlier, and the pass for existing worlds is tracked through the global key
 * ExistingWorlds.DoneKey. Every test ends by asserting that the engine recorded no exceptions.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IslandsOfValheim;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 1-5 and 35-37: islets placed in the world and built as the player comes near, the pass
    /// for existing worlds, the chests' loot multiplier and the console commands.</summary>
    public class WorldGenerationTests
    {
        /// <summary>
        /// The name hides the global Console class, so the game's own class needs the global::
        /// prefix. This is the live chat buffer: Clear() empties it, and later indexes then count
        /// from the next command's output.
        /// </summary>
        private static List<string> Console => global::Console.instance.m_chatBuffer;

        /// <summary>
        /// Prefix match: "IoV_" takes every location of the mod, while a tier prefix also takes its
        /// numbered variants, such as "IoV_Islet_Meadows5".
        /// </summary>
        private static List<ZoneSystem.LocationInstance> Instances(string prefix) =>
            ZoneSystem.instance.GetLocationList().Where(i => i.m_location.m_prefabName.StartsWith(prefix)).ToList();

        // The log lines written since the mark (a count of lines taken earlier).
        private static List<string> LogSince(int mark) => BepInEx.Logging.Logger.Lines.Skip(mark).ToList();

        /// <summary>
        /// Horizontal distance from the world origin, with height ignored: (300, 80, 400) gives
        /// 500.
        /// </summary>
        private static float FromCentre(Vector3 p) => new Vector2(p.x, p.z).magnitude;

        /// <summary>
        /// Horizontal distance only, so the height the player is teleported to does not count
        /// against the radius checks.
        /// </summary>
        private static float Apart(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

        // The names of the objects that stand (active) within the radius of a point.
        private static List<string> BuiltAround(Vector3 p, float radius) =>
            Object.FindObjectsOfType<Transform>().Where(t => Apart(t.position, p) < radius).Select(t => t.name).ToList();

        // The islet the player was just sent to, once its zone has been made.
        private static ZoneSystem.LocationInstance Reached(Player player) =>
            ZoneSystem.instance.GetLocationList().OrderBy(i => Apart(i.m_position, player.transform.position)).First();

        // As World.Start, but the start screen runs a frame before the world is entered, as the host's menu does.
        private static Player StartFromTheMenu(params string[] configLines)
        {
            // A new folder for each call, named with a GUID, so a config file written by one test
            // is never read by another.
            World.ConfigFolder = Path.Combine(Path.GetTempPath(), "iov-tests-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(World.ConfigFolder);
            // BepInEx is pointed at the same folder, so the plugin reads the file written on the
            // next line.
            BepInEx.Paths.ConfigPath = World.ConfigFolder;
            // With no lines given, no file is written and the plugin runs on its defaults.
            if (configLines.Length > 0) File.WriteAllLines(Path.Combine(World.ConfigFolder, "IslandsOfValheim.cfg"), configLines);
            Example.Host.Boot();
            Engine.RunFrame();
            return Example.Host.EnterWorld();
        }

        // A world made before the mod: none of its locations were placed.
        private static void ForgetTheIslets()
        {
            // The matches are copied with ToList first, because removing keys from the dictionary
            // while enumerating it would throw.
            foreach (var pair in ZoneSystem.instance.m_locationInstances.Where(p => p.Value.m_location.m_prefabName.StartsWith("IoV_")).ToList())
                ZoneSystem.instance.m_locationInstances.Remove(pair.Key);
        }

        // The pass waits ten seconds after the world is up, then works over a number of frames.
        private static void PassTheWait()
        {
            // Eleven seconds covers the ten-second wait with one to spare; the 150 frames then
            // give the pass room to finish.
            Engine.RunFor(11f, 0.5f);
            Engine.RunFrames(150);
        }

        [Fact]
        public void SmallIsletsStandInTheirRingsAndAreBuiltWithBeaconChestAndGuardsWhenThePlayerComesNear()
        {
            // With the default config, every tier's islets are registered at start, but none is
            // built yet.
            Player player = World.Start();
            foreach (IsletTier tier in IsletTier.All)
            {
                var islets = Instances(tier.LocationPrefix);
                Assert.Equal(tier.Count.Value, islets.Count);
                Assert.All(islets, i => Assert.InRange(FromCentre(i.m_position), tier.MinDistance, tier.MaxDistance));
                // m_placed stays false until a player's approach makes the islet's zone.
                Assert.All(islets, i => Assert.False(i.m_placed));
            }

            // Meadows islets one after another until one has its beacon tower (a third of them do).
            List<string> built = null;
            // Up to ten visits, stopping as soon as a beacon is found. Each goto goes to a new
            // islet, so every visit tests a different one.
            for (int visit = 0; visit < 10 && (built == null || !built.Contains("IoV_Beacon_Meadows")); visit++)
            {
                Example.Host.Type("iov_goto meadows");
                World.Run(1f);
                ZoneSystem.LocationInstance islet = Reached(player);
                Assert.StartsWith("IoV_Islet_Meadows", islet.m_location.m_prefabName);
                // Reaching the islet is what marks it placed.
                Assert.True(islet.m_placed);
                built = BuiltAround(islet.m_position, 70f);
            }
            Assert.Contains("IoV_Beacon_Meadows", built);
            Assert.Contains("IoV_Ground", built);
            Assert.Contains("IoV_TreasureChest_Meadows", built);
            Assert.Contains(built, n => n.StartsWith("IoV_Spawner_Greydwarf"));
            Assert.Contains(built, n => n.StartsWith("IoV_Pickable_") || n.StartsWith("IoV_Bush") || n.StartsWith("IoV_Beech"));
            // The islet's guards come out of their spawners.
            Assert.Contains(Character.GetAllCharacters(), c => c.name.StartsWith("Greydwarf") && Apart(c.transform.position, player.transform.position) < 70f);
            // GroundStyle Terrain (the default): the islet's ground takes the zones' terrain look.
            Assert.Equal("IoV_IsletTerrain", Object.FindObjectsOfType<MeshRenderer>()
                .Single(r => r.name == "IoV_Ground" && Apart(r.transform.position, player.transform.position) < 70f).sharedMaterial.name);

            // Dvergr islets: some have raiders on their shore.
            bool raiders = false;
            // Up to eight Dvergr visits, stopping at the first islet whose built objects include
            // the SeekerBrute spawner.
            for (int visit = 0; visit < 8 && !raiders; visit++)
            {
                Example.Host.Type("iov_goto dvergr");
                World.Run(1f);
                raiders = BuiltAround(Reached(player).m_position, 70f).Contains(IsletTier.SpawnerName("SeekerBrute"));
            }
            Assert.True(raiders);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void ALargeIsletStandsOnItsOwnGroundAndItsKeeperPutsOutItsGarrisonOnceThenBringsAnimalsBack()
        {
            Player player = World.Start();
            // Each large kind has exactly one land location registered.
            foreach (IsletBuilder.LargeKind kind in IsletBuilder.LargeKinds)
                Assert.Single(Instances(kind.LandName), i => i.m_location.m_prefabName == kind.LandName);

            Example.Host.Type("iov_goto large_meadows");
            // A longer run than the one second given to small islets, so that the keeper has time
            // to put out its garrison.
            Engine.RunFor(8f, 0.25f);
            ZoneSystem.LocationInstance islet = Reached(player);
            Assert.Equal("IoV_Large_Meadows_Land", islet.m_location.m_prefabName);
            // Out at sea, the baked ground raises the terrain over the water.
            Assert.True(ZoneSystem.instance.GetGroundHeight(islet.m_position) > ZoneSystem.instance.m_waterLevel + 2f);
            List<string> built = BuiltAround(islet.m_position, 120f);
            Assert.Contains("IoV_LargeKeeper_Meadows_Land1", built);

            List<Character> around = Character.GetAllCharacters().Where(c => Apart(c.transform.position, islet.m_position) < 120f).ToList();
            // The guardian (the village's spawners may add more of its kind, at level 1).
            Assert.Contains(around, c => c.name.StartsWith("Greydwarf_Elite") && c.GetLevel() >= 2);
            // Exactly three deer and three boars make up the garrison.
            Assert.Equal(3, around.Count(c => c.name.StartsWith("Deer")));
            Assert.Equal(3, around.Count(c => c.name.StartsWith("Boar")));
            GameObject chest = Object.FindObjectsOfType<Container>().Select(c => c.gameObject).Single(g => g.name.StartsWith("IoV_LargeChest_Meadows_0"));
            // The chest must sit above the water level, on the raised ground.
            Assert.True(chest.transform.position.y > ZoneSystem.instance.m_waterLevel);

            // A deer killed comes back after four minutes, and the garrison is not put out again.
            Character deer = around.First(c => c.name.StartsWith("Deer"));
            // Damage large enough to kill the deer outright.
            HitData hit = new HitData();
            hit.m_damage.m_damage = 100000f;
            deer.Damage(hit);
            Engine.RunFor(15f, 0.25f);
            // After fifteen seconds only two deer are alive: the dead one is not yet back.
            Assert.Equal(2, Character.GetAllCharacters().Count(c => c.name.StartsWith("Deer") && !c.IsDead() && Apart(c.transform.position, islet.m_position) < 120f));
            // Four minutes on the world's clock (a shortcut for the wait itself).
            ZNet.instance.m_startTime += 240.0;
            Engine.RunFor(6f, 0.25f);
            // Once the clock has moved on, the third deer is back. The next checks show that the
            // elite guardian and the chest were not put out a second time.
            Assert.Equal(3, Character.GetAllCharacters().Count(c => c.name.StartsWith("Deer") && !c.IsDead() && Apart(c.transform.position, islet.m_position) < 120f));
            Assert.Single(Character.GetAllCharacters(), c => c.name.StartsWith("Greydwarf_Elite") && c.GetLevel() >= 2);
            Assert.Single(Object.FindObjectsOfType<Container>(), c => c.name.StartsWith("IoV_LargeChest_"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void IsletsKeepApartTheSidedOnesKeepToTheirHalfAndWhatSettlesOnIsletGroundStaysUp()
        {
            Player player = World.Start();
            var ours = Instances("IoV_");
            // Every pair is checked once, since j starts past i. The gap must be 230 when either
            // islet is large, otherwise 130.
            for (int i = 0; i < ours.Count; i++)
                for (int j = i + 1; j < ours.Count; j++)
                {
                    bool large = ours[i].m_location.m_prefabName.StartsWith("IoV_Large_") || ours[j].m_location.m_prefabName.StartsWith("IoV_Large_");
                    Assert.True(Apart(ours[i].m_position, ours[j].m_position) >= (large ? 230f : 130f),
                        ours[i].m_location.m_prefabName + " and " + ours[j].m_location.m_prefabName + " too close");
                }
            // Sided tiers: z at or below zero is the south half, and z above zero is the north.
            Assert.All(Instances("IoV_Islet_Ashlands").Concat(Instances("IoV_Large_Ashlands")), i => Assert.True(i.m_position.z <= 0f));
            Assert.All(Instances("IoV_Islet_DeepNorth").Concat(Instances("IoV_Large_DeepNorth")), i => Assert.True(i.m_position.z > 0f));
            Assert.All(Instances("IoV_Story_Ashes"), i => Assert.True(i.m_position.z <= 0f));
            Assert.All(Instances("IoV_Story_Graveyard"), i => Assert.True(i.m_position.z > 0f));

            Example.Host.Type("iov_goto meadows");
            World.Run(1f);
            Vector3 at = Reached(player).m_position;
            // A ray cast from 100 above the islet's centre, 200 long, against static solids only,
            // with triggers ignored. The first solid it hits must be the islet ground.
            Assert.True(Physics.Raycast(at + Vector3.up * 100f, Vector3.down, out RaycastHit ground, 200f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore));
            Assert.Equal("IoV_Ground", ground.collider.name);

            // A stone the host drops there: it settles shortly after it appears.
            GameObject stone = new GameObject("Stone");
            // The stone starts right at the hit point on the islet ground.
            stone.transform.position = ground.point;
            stone.AddComponent<StaticPhysics>();
            World.Run(1f);
            // Checked to two decimal places: after a second the stone rests at the islet ground's
            // height.
            Assert.Equal(ground.point.y, stone.transform.position.y, 2);
            // The terrain here lies more than five metres below the islet ground, so the stone is
            // held up by the islet ground and not by the terrain.
            Assert.True(ZoneSystem.instance.GetGroundHeight(at) < ground.point.y - 5f);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheAutomaticPassAddsWhatAWorldMadeWithoutIsletsIsMissing_OncePerWorld()
        {
            StartFromTheMenu();
            // The mark is taken before the pass, so the pass's log line falls in range.
            int mark = BepInEx.Logging.Logger.Lines.Count;
            ForgetTheIslets();
            PassTheWait();
            Assert.True(ZoneSystem.instance.GetGlobalKey(ExistingWorlds.DoneKey));
            // Single: the pass logs exactly one summary line.
            string line = LogSince(mark).Single(l => l.Contains("Islets in existing worlds: added"));
            // The count in the line must equal every IoV_ location that now exists.
            Assert.Contains("added " + Instances("IoV_").Count + " islets", line);
            foreach (IsletTier tier in IsletTier.All)
                Assert.Equal(tier.Count.Value, Instances(tier.LocationPrefix).Count);
            foreach (IsletBuilder.LargeKind kind in IsletBuilder.LargeKinds)
                Assert.Single(Instances(kind.LandName), i => i.m_location.m_prefabName == kind.LandName);

            // Not again in this world.
            ForgetTheIslets();
            PassTheWait();
            Assert.Empty(Instances("IoV_"));
            Assert.Single(LogSince(mark), l => l.Contains("Islets in existing worlds: added"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void TheAutomaticPassSkipsAWorldThatHadItsPass()
        {
            StartFromTheMenu();
            // Setting DoneKey before the islets are removed makes the pass treat the world as
            // done.
            ZoneSystem.instance.SetGlobalKey(ExistingWorlds.DoneKey);
            ForgetTheIslets();
            PassTheWait();
            Assert.Empty(Instances("IoV_"));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void PlaceIsletsAddsTheMissingIsletsAndSaysSoInTheConsoleAndTheLog()
        {
            // Config lines are written as a section header followed by its keys.
            World.Start("[1 - World generation]", "PlaceInExistingWorlds = false");
            int mark = BepInEx.Logging.Logger.Lines.Count;
            ForgetTheIslets();
            // With PlaceInExistingWorlds off, the world is left as it is.
            PassTheWait();
            Assert.Empty(Instances("IoV_"));
            Assert.False(ZoneSystem.instance.GetGlobalKey(ExistingWorlds.DoneKey));
            Example.Host.Type("iov_info");
            Assert.Contains(Console, l => l.StartsWith("This world has no islets."));

            // The manual command adds islets even though automatic placement is off, and it sets
            // DoneKey too.
            Example.Host.Type("iov_placeislets");
            World.Run(3f);
            Assert.Contains("Looking for missing islets... (the result shows here and in the log)", Console);
            string line = Console.Single(l => l.StartsWith("Islets in existing worlds: added"));
            // The console line appears in the log word for word, after the Info level and the
            // plugin's name.
            Assert.Contains("[Info:IslandsOfValheim] " + line, LogSince(mark));
            Assert.Contains("IoV_Islet_Meadows5 5", line);
            foreach (IsletTier tier in IsletTier.All)
                Assert.Equal(tier.Count.Value, Instances(tier.LocationPrefix).Count);
            Assert.True(ZoneSystem.instance.GetGlobalKey(ExistingWorlds.DoneKey));

            // Run again, there is nothing left to add.
            Example.Host.Type("iov_placeislets");
            World.Run(3f);
            Assert.Contains("Islets in existing worlds: the world already had every islet; nothing added.", Console);
            Assert.Empty(Engine.Exceptions);
        }

        // A first stack times the factor, as the players should find it: at least one, the most at least the least;
        // a Sea Chart as it was.
        private static Vector2Int Scaled(Vector2Int first, float factor, bool chart)
        {
            // Sea Chart drops keep their stacks. For the rest, the minimum is floored at one and
            // the maximum never drops below the minimum: (1,3) at factor 2 gives (2,6), and (1,2)
            // at 0.3 gives (1,1).
            if (chart) return first;
            int min = Mathf.Max(1, Mathf.RoundToInt(first.x * factor));
            return new Vector2Int(min, Mathf.Max(min, Mathf.RoundToInt(first.y * factor)));
        }

        [Fact]
        public void ChestLootIsScaledFromTheFirstStacksAtStartAndOnEveryChangeWithoutCompounding()
        {
            // The mark is taken before start, so the log line from startup is counted.
            int mark = BepInEx.Logging.Logger.Lines.Count;
            World.Start("[3 - Gameplay]", "ChestLootMultiplier = 2");
            Assert.Contains(LogSince(mark), l => l.Contains("Islet chests: their stacks times 2 (ChestLootMultiplier)"));
            DropTable Table() => ZNetScene.instance.GetPrefab("IoV_TreasureChest_Meadows").GetComponent<Container>().m_defaultItems;
            List<Vector2Int> Stacks() => Table().m_drops.Select(d => new Vector2Int(d.m_stackMin, d.m_stackMax)).ToList();
            // These are the stacks under the multiplier 2 from the config.
            List<Vector2Int> doubled = Stacks();

            // Going back to 1 must restore the first stacks, which shows they are kept and scaled
            // from, not taken from the current values.
            Plugin.LootMultiplier.Value = 1f;
            List<Vector2Int> first = Stacks();
            Assert.Equal(first.Select((s, i) => Scaled(s, 2f, Table().m_drops[i].m_item == SeaChart.Prefab)), doubled);
            // At least one stack has a maximum above one, so a change of scale can be seen.
            Assert.Contains(first, s => s.y > 1);

            Plugin.LootMultiplier.Value = 3f;
            List<Vector2Int> tripled = Stacks();
            // Going from 3 to 1.5 and back to 3 must give the same stacks as setting 3 directly; a
            // repeated change would otherwise multiply twice.
            Plugin.LootMultiplier.Value = 1.5f;
            Plugin.LootMultiplier.Value = 3f;
            Assert.Equal(tripled, Stacks());
            Assert.Equal(first.Select((s, i) => Scaled(s, 3f, Table().m_drops[i].m_item == SeaChart.Prefab)), tripled);
            Assert.Contains(Table().m_drops, d => d.m_item == SeaChart.Prefab);

            // An islet nobody had reached gets the stacks of the change: its chest is its location's own copy.
            Player player = Player.m_localPlayer;
            Example.Host.Type("iov_goto meadows");
            World.Run(1f);
            Container chest = Object.FindObjectsOfType<Container>()
                .Single(c => c.name == "IoV_TreasureChest_Meadows" && Apart(c.transform.position, player.transform.position) < 70f);
            // The chest built on a newly reached islet carries the tripled stacks.
            Assert.Equal(tripled, chest.m_defaultItems.m_drops.Select(d => new Vector2Int(d.m_stackMin, d.m_stackMax)));
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void LargeIsletsPerKindZeroLeavesThemOutAndRockGroundIsNotTerrain()
        {
            // No large islets are requested, and the ground is set to Rock.
            Player player = World.Start("[1 - World generation]", "LargeIsletsPerKind = 0", "GroundStyle = Rock");
            Assert.Empty(Instances("IoV_Large_"));
            // The large kinds are not even registered as locations, let alone placed.
            Assert.DoesNotContain(ZoneSystem.instance.m_locations, l => l.m_prefabName.StartsWith("IoV_Large_"));
            Example.Host.Type("iov_goto swamp");
            World.Run(1f);
            GameObject ground = Object.FindObjectsOfType<MeshRenderer>().Select(r => r.gameObject)
                .Single(g => g.name == "IoV_Ground" && Apart(g.transform.position, player.transform.position) < 70f);
            // With Rock, the islet ground does not use the terrain material.
            Assert.NotEqual("IoV_IsletTerrain", ground.GetComponent<MeshRenderer>().sharedMaterial.name);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void InfoCountsTheIsletsOfEachTierAndNamesTheClosestOnesAndTheHarbours()
        {
            Player player = World.Start();
            Example.Host.Type("iov_goto meadows");
            World.Run(1f);
            // Clearing first makes the indexes below count from the info output alone.
            Console.Clear();
            Example.Host.Type("iov_info");
            Assert.Equal("Meadows: 20 islets (1 already generated); beacons burning 0 of the 4 its waters need", Console[0]);
            Assert.Equal("Ashlands: 15 islets (0 already generated, south half); beacons burning 0 of the 3 its waters need", Console[5]);
            Assert.Equal("DeepNorth: 15 islets (0 already generated, north half); beacons burning 0 of the 3 its waters need", Console[6]);
            Assert.Equal("Closest:", Console[7]);
            Assert.Matches(@"^  Meadows, \d+ m away at \(-?\d+, -?\d+\), generated$", Console[8]);
            // Five indented lines: the entries of the Closest list.
            Assert.Equal(5, Console.Count(l => l.StartsWith("  ")));
            Assert.Equal("Sea trader: 6 possible harbours, nobody has found one yet", Console[13]);
            Assert.Equal("Teleport to the closest new one: iov_goto [tier] (needs devcommands)", Console[14]);

            Example.Host.Type("iov_goto trader");
            World.Run(1f);
            Console.Clear();
            Example.Host.Type("iov_info");
            // After the trader visit, exactly one harbour is placed, and info reports its
            // coordinates rounded to whole numbers.
            ZoneSystem.LocationInstance harbour = Instances("IoV_SeaHarbour").Single(i => i.m_placed);
            Assert.Contains($"Sea trader: his harbour is at ({harbour.m_position.x:0}, {harbour.m_position.z:0})", Console);
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void GotoTakesATierTheTraderTheTalesPlacesTheLargeIsletsAndRefusesAnUnknownWord()
        {
            Player player = World.Start();
            Vector3 from = player.transform.position;
            // The expected target is the Plains islet nearest the start position.
            ZoneSystem.LocationInstance nearest = Instances("IoV_Islet_Plains").OrderBy(i => Apart(i.m_position, from)).First();
            // The tier word is typed capitalised here; tiers are typed in lower case elsewhere.
            Example.Host.Type("iov_goto Plains");
            Assert.Equal($"Teleporting {Apart(nearest.m_position, from):0} m to a new Plains islet.", Console.Last());
            // The player lands at the islet's x and z, at height 36.
            Assert.Equal(new Vector3(nearest.m_position.x, 36f, nearest.m_position.z), player.transform.position);

            Example.Host.Type("iov_goto story1");
            // story1 names the first entry of Story.Islets.
            Assert.Matches(@"^Teleporting \d+ m to Sævar's tale \(" + Story.Islets[0] + @"\)\.$", Console.Last());
            Example.Host.Type("iov_goto graveyard");
            Assert.Matches(@"^Teleporting \d+ m to Sævar's tale \(IoV_Story_Graveyard\)\.$", Console.Last());
            Example.Host.Type("iov_goto large_swamp_2");
            Assert.Matches(@"^Teleporting \d+ m to Sævar's tale \(IoV_Large_Swamp_Land2\)\.$", Console.Last());
            Vector3 large = Instances("IoV_Large_Swamp_Land2").Single().m_position;
            // For a large islet, only the horizontal position is checked, and it must match
            // exactly.
            Assert.Equal(new Vector2(large.x, large.z), new Vector2(player.transform.position.x, player.transform.position.z));
            // The Brim village is set down near the harbour once somebody has reached it.
            Example.Host.Type("iov_goto village");
            // The village does not exist until somebody has reached the harbour.
            Assert.StartsWith("This world has no Sævar's tale location", Console.Last());
            Example.Host.Type("iov_goto trader");
            Assert.Matches(@"^Teleporting \d+ m to the sea trader's harbour \(IoV_SeaHarbour\)\.$", Console.Last());
            // Six seconds at the harbour, after which the village location exists.
            World.Run(6f);
            Example.Host.Type("iov_goto village");
            Assert.Matches(@"^Teleporting \d+ m to Sævar's tale \(IoV_Story_Spirits\)\.$", Console.Last());

            Vector3 before = player.transform.position;
            Example.Host.Type("iov_goto swampy");
            Assert.Equal("Unknown tier swampy. Use one of: Meadows, Swamp, Plains, Mistlands, Dvergr, Ashlands, DeepNorth.", Console.Last());
            // A word that is not known leaves the player where they were.
            Assert.Equal(before, player.transform.position);

            // Once every islet of a tier has been generated, none is left to go to.
            foreach (Vector2s zone in ZoneSystem.instance.m_locationInstances.Where(p => p.Value.m_location.m_prefabName.StartsWith("IoV_Islet_Dvergr")).Select(p => p.Key).ToList())
                ZoneSystem.instance.CreateZone(zone);
            Example.Host.Type("iov_goto dvergr");
            Assert.Equal("No islet left that hasn't been generated yet.", Console.Last());
            Assert.Empty(Engine.Exceptions);
        }

        [Fact]
        public void GotoTheTraderInAWorldWithoutHimSaysThereIsNone()
        {
            // With no sea trader islets, trader and story2 both report that no such location
            // exists.
            World.Start("[1 - World generation]", "SeaTraderIslets = 0");
            Example.Host.Type("iov_goto trader");
            Assert.StartsWith("This world has no the sea trader's harbour location", Console.Last());
            Example.Host.Type("iov_goto story2");
            Assert.StartsWith("This world has no Sævar's tale location", Console.Last());
            Assert.Empty(Engine.Exceptions);
        }
    }
}
