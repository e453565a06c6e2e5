// Stand-in for BepInEx's BaseUnityPlugin (BepInEx): the MonoBehaviour every plug-in derives from.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        /// <summary>The plug-in's own config file, Paths.ConfigPath/&lt;GUID&gt;.cfg.</summary>
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = Chainloader.GetMetadata(GetType());
            if (metadata == null)
            {
                throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
            }
            // Loaded through the chainloader, the info is already registered; otherwise made here.
            if (Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info))
            {
                Info = info;
            }
            else
            {
                Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            }
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
