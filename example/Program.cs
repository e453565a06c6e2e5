// The start: does the host game's part and no more. It brings up the game stand-in (the world and
// the local player), loads Plugin through the BepInEx stand-in, lets the stand-ins raise their
// events, runs frames, and takes each line of standard input as a line typed into the game's
// console. The console, the message HUD and the log print what they show.
using System.Collections.Generic;
using BepInEx.Bootstrap;
using HarmonyLib;
using IslandsOfValheim;
using Jotunn.Managers;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        /// <summary>The game starting: BepInEx loads the plug-in, then the start screen shows.</summary>
        public static void Boot()
        {
            // A fresh game in this process: nothing of a previous run stays.
            new Harmony("host").UnpatchAll();
            Engine.Reset();
            WorldGenerator.Deinitialize();
            Jotunn.Main.Reset();
            Chainloader.Reset();
            Terminal.commands.Clear();
            Terminal.m_terminalInitialized = false;
            Localization.Initialize();

            Chainloader.Load(typeof(Plugin));
            new GameObject("FejdStartup").AddComponent<FejdStartup>();
            // The start screen shows for a frame before a world is entered.
            Engine.RunFrame();
        }

        /// <summary>Entering a world: the game's systems, its prefabs and locations, the HUD, the
        /// console and the local player, then the first frames.</summary>
        public static Player EnterWorld(int seed = 12345)
        {
            Object.Destroy(FejdStartup.instance.gameObject);
            new WorldGenerator(seed);
            GameObject main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            PrefabManager.RaiseVanillaPrefabsAvailable();
            main.AddComponent<ZoneSystem>();
            ZoneManager.RaiseVanillaLocationsAvailable();
            main.AddComponent<EnvMan>();
            main.AddComponent<MusicMan>();
            main.AddComponent<AudioMan>();
            main.AddComponent<RandEventSystem>();
            main.AddComponent<ClutterSystem>();
            main.AddComponent<GameCamera>();

            GameObject hud = new GameObject("_GameGui");
            hud.AddComponent<MessageHud>();
            hud.AddComponent<Minimap>();
            hud.AddComponent<Chat>();
            hud.AddComponent<TextViewer>();
            hud.AddComponent<Hud>();
            hud.AddComponent<EnemyHud>();
            hud.AddComponent<InventoryGui>();
            hud.AddComponent<StoreGui>();
            hud.AddComponent<TextsDialog>();
            // A host has the dev commands on.
            Terminal.m_cheat = true;
            hud.AddComponent<Console>();

            main.AddComponent<Game>();
            Player player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f), Quaternion.identity).GetComponent<Player>();
            Player.m_localPlayer = player;
            Engine.RunFrames(10);
            return player;
        }

        /// <summary>A line typed into the game's console, then a second of play.</summary>
        public static void Type(string line)
        {
            global::Console.instance.TryRunCommand(line);
            Engine.RunFor(1f);
        }
    }

    public static class Program
    {
        public static void Main()
        {
            Host.Boot();
            Host.EnterWorld();
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                Host.Type(line);
            }
        }
    }
}
