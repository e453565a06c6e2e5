// Stand-in for BepInEx's Paths (BepInEx): where the config files live.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The folder of the .cfg files: "BepInEx/config" under the current directory
        /// unless set elsewhere (tests and the example point it at their own folder).</summary>
        public static string ConfigPath { get; set; } =
            Path.Combine(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx"), "config");
    }
}
