/*
 * Binds the settings in Awake, adds the mod's always-running components and hooks two Jotunn
 * events, so registration of prefabs and then islet locations waits until the game's own are
 * loaded. Each of those handlers unsubscribes itself on its first call, so its registrations run
 * once per game session. Update drives the per-frame work of the existing-world pass, the spirits
 * islet and Valhalla. Debug is the shared log gate that the rest of the mod calls.
 */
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

namespace IslandsOfValheim;

/// <summary>
/// The mod's entry point: binds the configuration, adds the mod's components, registers its
/// prefabs and islet locations once the game's own are available, and applies the patches.
/// </summary>
[NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
[BepInPlugin(Guid, ModName, Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The same string is the Harmony id in Awake, so every patch this mod applies is grouped under
    /// it.
    /// </summary>
    public const string Guid = "IslandsOfValheim";
    public const string ModName = "IslandsOfValheim";
    public const string Version = "2.0.0";

    /// <summary>
    /// These two are the only values GroundStyle's AcceptableValueList allows, and Terrain is its
    /// default.
    /// </summary>
    internal const string GroundTerrain = "Terrain";
    internal const string GroundRock = "Rock";

    internal static ConfigEntry<string> GroundStyle;
    internal static ConfigEntry<int> SeaTraderIslets;
    internal static ConfigEntry<bool> PlaceInExistingWorlds;
    internal static ConfigEntry<int> LargeIslets;
    internal static ConfigEntry<bool> DebugLog;
    internal static ManualLogSource Log;
    internal static Plugin Instance;

    private void Awake()
    {
        Log = Logger;
        // Instance lets code outside the plugin run coroutines on this long-lived object, as
        // Ormr's fall does for the silence that follows his death.
        Instance = this;
        IsletTier.BindConfig(Config);

        GroundStyle = Config.Bind("1 - World generation", "GroundStyle", GroundTerrain,
            new ConfigDescription("How the islet ground looks: Terrain (like the game's own land: grass, sand, cliff rock) or Rock (bare stone). Needs a restart.",
                new AcceptableValueList<string>(GroundTerrain, GroundRock)));

        // At 0, OnVanillaLocations skips the harbour, the story islets and the spirits islet
        // together, not just the trader; at 6, RegisterHarbour is given 6 possible spots.
        SeaTraderIslets = Config.Bind("1 - World generation", "SeaTraderIslets", 6,
            new ConfigDescription("How many possible spots the game picks for the sea trader's harbour islet, in the Swamp and Plains waters. Like Haldor, only the first one somebody comes near is built; the others vanish. 0: no sea trader. Only used when locations are generated (new world or genloc).",
                new AcceptableValueRange<int>(0, 30)));

        LargeIslets = Config.Bind("1 - World generation", "LargeIsletsPerKind", 3,
            new ConfigDescription("How many large islets of each kind the game tries to place, in the same ring as that kind's small islets. 0 turns them off. Only used when locations are generated (a new world, genloc, or the existing-world pass). Needs a restart.",
                new AcceptableValueRange<int>(0, 10)));

        PlaceInExistingWorlds = Config.Bind("1 - World generation", "PlaceInExistingWorlds", true,
            "Once per world, the server (or the host) adds the islets an existing world is missing (one made before the mod, or before a kind of islet came out): where nobody has sailed yet, they appear when somebody gets there; if there's no room left there, a few are built in sailed ocean, away from anything players built. Sævar's harbour and the islets of his tale are added too. The console command iov_placeislets (devcommands) runs it again.");

        DebugLog = Config.Bind("2 - Debug", "DebugLog", false, "Writes how the islands were built and where they are to the BepInEx log. Useful when reporting a problem.");

        Texts.LoadOwn();
        gameObject.AddComponent<RestlessSea>();
        gameObject.AddComponent<ValhallaCall>();
        gameObject.AddComponent<ValhallaGifts>();

        // Both handlers remove themselves when first called, so a second raise of either event
        // registers nothing twice.
        PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        ZoneManager.OnVanillaLocationsAvailable += OnVanillaLocations;

        // PatchAll applies every Harmony patch class in this assembly, including nested ones such
        // as the music override patch.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
    }

    private void Update()
    {
        // These ticks run every frame, in this order.
        ExistingWorlds.Tick();
        SpiritsIslet.Tick();
        IsletBuilder.ValhallaTick();
    }

    private void OnVanillaPrefabs()
    {
        PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
        SeaChart.Register();
        SeafarerGear.Register();
        Story.Register();
        SeaTrader.Register();
        IsletPrefabs.Register();
        IsletBeacons.Register();
        IsletFishing.Register();
        IsletBuilder.RegisterLargePrefabs();
        SpiritHuman.Register();
        EinherjarFighter.Register();
        RanNet.Register();
        SpiritsIslet.Register();
        ValhallaGifts.Register();
    }

    private void OnVanillaLocations()
    {
        // Unsubscribing first keeps the islet registration to a single pass even if Jotunn raises
        // the event again.
        ZoneManager.OnVanillaLocationsAvailable -= OnVanillaLocations;
        // Every tier at each of its eight places; which of them the world gets is the game's own
        // roll. The large kinds are registered after the small ones.
        foreach (IsletTier tier in IsletTier.All)
            for (int place = 0; place < 8; place++)
                IsletBuilder.Register(tier, place);
        if (SeaTraderIslets.Value > 0)
        {
            IsletBuilder.RegisterHarbour(SeaTraderIslets.Value);
            IsletBuilder.RegisterStoryIslets();
            IsletBuilder.RegisterSpiritsIslet();
        }
        // Large islets and the Valhalla base are registered whatever the sea trader count is,
        // after the small tiers, the harbour and the tale islets.
        IsletBuilder.RegisterLargeIslets();
        IsletBuilder.RegisterValhallaBase();
    }

    internal static void Debug(string message)
    {
        // The caller still builds its message, including any string interpolation, even when
        // DebugLog is off; only the write to the BepInEx log is skipped.
        if (DebugLog.Value) Log.LogInfo(message);
    }
}
