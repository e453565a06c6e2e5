using System;
using System.IO;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Starts the mod the way example/ does, in a config folder of the test's own.</summary>
    internal static class World
    {
        internal static string ConfigFolder;

        /// <summary>A fresh game: the plug-in loaded and the world entered, with the given lines
        /// written to the plug-in's .cfg first.</summary>
        internal static Player Start(params string[] configLines)
        {
            ConfigFolder = Path.Combine(Path.GetTempPath(), "iov-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigFolder);
            Paths.ConfigPath = ConfigFolder;
            if (configLines.Length > 0) File.WriteAllLines(Path.Combine(ConfigFolder, "IslandsOfValheim.cfg"), configLines);
            Host.Boot();
            return Host.EnterWorld();
        }

        /// <summary>Runs the game for a while.</summary>
        internal static void Run(float seconds) => Engine.RunFor(seconds);
    }
}
