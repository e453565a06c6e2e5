/*
 * Plugin entry point: Awake sets up the shared statics, binds the config, loads translations,
 * attaches helper components and applies every Harmony patch in the assembly. Content registration
 * waits for Jotunn's events: prefabs once the vanilla prefabs exist, locations once the vanilla
 * locations exist. Each handler unsubscribes itself before doing any work, so it runs only once.
 * Update then drives several static tickers every frame, and Debug gates info logging on the
 * DebugLog setting.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace IslandsOfValheim
{
    // Islands of Valheim adds ready-made islets scattered through the oceans, in several kinds
    // and sizes. It also adds a sea trader's harbour, the islets of Sævar's tale and the halls
    // beyond them.
    [BepInPlugin(Guid, ModName, Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "IslandsOfValheim";
        public const string ModName = "IslandsOfValheim";
        public const string Version = "2.3.0";

        // While somebody carries a fragment of Sævar's tale, the sea answers. There are three
        // levels, and Full is the default. StormOnly keeps the storm and leaves out the serpents.
        // Off keeps both out.
        internal const string RestlessFull = "Full";
        internal const string RestlessStormOnly = "StormOnly";
        internal const string RestlessOff = "Off";

        internal const string GroundTerrain = "Terrain";
        internal const string GroundRock = "Rock";

        internal static ConfigEntry<string> GroundStyle;
        internal static ConfigEntry<int> SeaTraderIslets;
        internal static ConfigEntry<bool> PlaceInExistingWorlds;
        internal static ConfigEntry<int> LargeIslets;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<string> RestlessSeaMode;
        internal static ConfigEntry<float> SerpentMinutes;
        internal static ConfigEntry<float> LootMultiplier;
        internal static ManualLogSource Log;
        internal static Plugin Instance;

        private void Awake()
        {
            // Log and Instance are set before anything else because other classes rely on them,
            // for example OrmrFight starting a coroutine through Plugin.Instance, and Debug
            // writing through Log.
            Log = Logger;
            Instance = this;
            // IsletTier binds its own entries into the same config file before the entries below
            // are bound.
            IsletTier.BindConfig(Config);

            GroundStyle = Config.Bind("1 - World generation", "GroundStyle", GroundTerrain,
                new ConfigDescription("How the islet ground looks: Terrain (like the game's own land: grass, sand, cliff rock) or Rock (bare stone). Needs a restart.",
                new AcceptableValueList<string>(GroundTerrain, GroundRock)));
            // The range is 0 to 30. Zero switches off more than the harbour; see the check in
            // OnVanillaLocations.
            SeaTraderIslets = Config.Bind("1 - World generation", "SeaTraderIslets", 6,
                new ConfigDescription("How many possible spots the game picks for the sea trader's harbour islet, in the Swamp and Plains waters. Like Haldor, only the first one somebody comes near is built; the others vanish. 0: no sea trader. Only used when locations are generated (new world or genloc).",
                new AcceptableValueRange<int>(0, 30)));
            LargeIslets = Config.Bind("1 - World generation", "LargeIsletsPerKind", 3,
                new ConfigDescription("How many large islets of each kind the game tries to place, in the same ring as that kind's small islets. 0 turns them off. Only used when locations are generated (a new world, genloc, or the existing-world pass). Needs a restart.",
                new AcceptableValueRange<int>(0, 10)));
            PlaceInExistingWorlds = Config.Bind("1 - World generation", "PlaceInExistingWorlds", true,
                "Once per world, the server (or the host) adds the islets an existing world is missing (one made before the mod, or before a kind of islet came out): where nobody has sailed yet, they appear when somebody gets there; if there's no room left there, a few are built in sailed ocean, away from anything players built. Sævar's harbour and the islets of his tale are added too. The console command iov_placeislets (devcommands) runs it again.");
            DebugLog = Config.Bind("2 - Debug", "DebugLog", false,
                "Writes how the islands were built and where they are to the BepInEx log. Useful when reporting a problem.");

            // One attributes object is shared by all three gameplay entries, so each is marked
            // admin-only for a configuration manager.
            var admin = new ConfigurationManagerAttributes { IsAdminOnly = true };

            RestlessSeaMode = Config.Bind("3 - Gameplay", "RestlessSea", RestlessFull,
                new ConfigDescription("While you carry a fragment of Sævar's tale the sea turns against you. Full: a storm over you and serpents that come looking. StormOnly: the storm, no serpents. Off: neither.",
                    new AcceptableValueList<string>(RestlessFull, RestlessStormOnly, RestlessOff), admin));
            // Clamped to between 1 and 30 minutes.
            SerpentMinutes = Config.Bind("3 - Gameplay", "RestlessSeaSerpentMinutes", 2f,
                new ConfigDescription("With RestlessSea on Full: how often, in minutes, the sea may send a serpent after you while you sail (each time, one in two).",
                    new AcceptableValueRange<float>(1f, 30f), admin));
            LootMultiplier = Config.Bind("3 - Gameplay", "ChestLootMultiplier", 1f,
                new ConfigDescription("How much the islets' chests give: the stacks of every chest, small, hidden and large, times this. Only chests on islets nobody has come near yet (a chest's treasure is put in when its islet is first reached).",
                    new AcceptableValueRange<float>(0.25f, 4f), admin));
            // Changes made while the game runs go straight to the prefabs and to the chests of the
            // islets nobody has reached yet. Islets already reached keep what they were given.
            LootMultiplier.SettingChanged += (s, e) => IsletPrefabs.ApplyLootMultiplier();

            // Read our own translation files (Texts.LoadOwn) before Jotunn registers the language
            Texts.LoadOwn();

            // These components sit on the plugin's own GameObject, so they live as long as the
            // plugin does, alongside this class's Update.
            gameObject.AddComponent<RestlessSea>();
            gameObject.AddComponent<SeaBoonsTicker>();
            gameObject.AddComponent<ValhallaCall>();
            gameObject.AddComponent<ValhallaGifts>();
            gameObject.AddComponent<RanPrice>();

            // The prefabs register once the vanilla prefabs are in, and the locations once the
            // vanilla locations are in
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
            ZoneManager.OnVanillaLocationsAvailable += OnVanillaLocations;
            // PatchAll applies every [HarmonyPatch] class in the assembly, nested private ones
            // included, such as RanMusic.OverridePatch.
            new Harmony("IslandsOfValheim").PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// Each frame runs these static tickers in a fixed order.
        /// </summary>
        private void Update()
        {
            ExistingWorlds.Tick();
            SpiritsIslet.Tick();
            IsletBuilder.ValhallaTick();
            IsletBuilder.AegirTick();
            DwarfWork.Tick();
        }

        private void OnVanillaPrefabs()
        {
            // The handler removes itself first, so a later raise of the event does not register
            // everything a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            SeaChart.Register();
            SeafarerGear.Register();
            Hermod.Register();
            Story.Register();
            SeaTrader.Register();
            SeaBoons.Register();
            IsletPrefabs.Register();
            IsletBeacons.Register();
            IsletFishing.Register();
            IsletBuilder.RegisterLargePrefabs();
            // This call comes after IsletPrefabs.Register. The same method is hooked to
            // SettingChanged in Awake, so the multiplier applies both at start and after later
            // edits.
            IsletPrefabs.ApplyLootMultiplier();
            SpiritHuman.Register();
            EinherjarFighter.Register();
            RanNet.Register();
            Kolga.Register();
            SpiritsIslet.Register();
            ValhallaGifts.Register();
            ValhallaFeast.Register();
            DwarfWork.Register();
        }

        private void OnVanillaLocations()
        {
            // The handler removes itself first, just as OnVanillaPrefabs does.
            ZoneManager.OnVanillaLocationsAvailable -= OnVanillaLocations;
            // Every tier registers indices 0 through 7, so the number of registrations is eight
            // times the number of tiers in IsletTier.All.
            foreach (IsletTier tier in IsletTier.All)
                for (int i = 0; i < 8; i++) IsletBuilder.Register(tier, i);

            // A SeaTraderIslets value of 0 drops the harbour, the story islets and the spirits
            // islet together, since all three registrations sit inside this check. Everything
            // after the block is registered whatever the value.
            if (SeaTraderIslets.Value > 0)
            {
                // The configured count goes straight through as the number of possible harbour
                // spots.
                IsletBuilder.RegisterHarbour(SeaTraderIslets.Value);
                IsletBuilder.RegisterStoryIslets();     // the islets of Sævar's tale
                IsletBuilder.RegisterSpiritsIslet();
            }
            IsletBuilder.RegisterLargeIslets();     // the large kinds
            IsletBuilder.RegisterValhallaBase();
            IsletBuilder.RegisterAegirHall();
        }

        internal static void Debug(string message)
        {
            // The setting is read again on every call, so toggling DebugLog while the game runs
            // takes effect at once. Messages are dropped while it is false.
            if (DebugLog.Value) Log.LogInfo(message);
        }
    }
}
