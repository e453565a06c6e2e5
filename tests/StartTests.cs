/*
 * Checks which location prefab names are registered with ZoneSystem after World.Start, and that
 * values edited in the config file take effect on a fresh boot. The second test reads the config
 * file found in World.ConfigFolder and rewrites two values in it. It then points BepInEx at that
 * folder and boots and enters the world again.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IslandsOfValheim;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void TheStartRegistersEveryIsletTheHarbourTheTalesAndTheHalls()
        {
            World.Start();
            HashSet<string> names = ZoneSystem.instance.m_locations.Select(l => l.m_prefabName).ToHashSet();
            // Every tier must register eight names, for indices 0 to 7.
            foreach (IsletTier tier in IsletTier.All)
                for (int i = 0; i < 8; i++) Assert.Contains(tier.LocationName(i), names);
            Assert.Contains("IoV_SeaHarbour", names);
            foreach (string islet in Story.Islets) Assert.Contains(islet, names);
            Assert.Contains("IoV_Story_Spirits", names);
            foreach (IsletBuilder.LargeKind kind in IsletBuilder.LargeKinds) Assert.Contains(kind.LandName, names);
            Assert.Contains("IoVTest_Base_Valhalla", names);
            Assert.Contains("IoV_AegirHall", names);
        }

        [Fact]
        public void AValueWrittenToTheConfigFileIsReadOnTheNextStart()
        {
            World.Start();
            string file = Path.Combine(World.ConfigFolder, "IslandsOfValheim.cfg");
            string text = File.ReadAllText(file);
            Assert.Contains("SeaTraderIslets = 6", text);
            // Each Replace only matches the exact default text, and the Contains check above
            // guards the first one. Setting 0 islets should drop the harbour, and 40 exercises the
            // range limit.
            File.WriteAllText(file, text.Replace("SeaTraderIslets = 6", "SeaTraderIslets = 0").Replace("LargeIsletsPerKind = 3", "LargeIsletsPerKind = 40"));

            BepInEx.Paths.ConfigPath = World.ConfigFolder;
            Example.Host.Boot();
            Example.Host.EnterWorld();
            Assert.Equal(0, Plugin.SeaTraderIslets.Value);
            // Outside its range 0-10, so held to 10.
            Assert.Equal(10, Plugin.LargeIslets.Value);
            Assert.DoesNotContain(ZoneSystem.instance.m_locations, l => l.m_prefabName == "IoV_SeaHarbour");
        }
    }
}
