// Stand-in for BepInEx's Chainloader (BepInEx.Bootstrap): loads plug-in classes onto the manager object.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object the plug-ins live on, made by the first Load.</summary>
        public static GameObject ManagerObject { get; private set; }

        private static readonly ManualLogSource log = Logger.CreateLogSource("BepInEx");

        public static BepInPlugin GetMetadata(Type pluginType)
        {
            return pluginType.GetCustomAttribute<BepInPlugin>(false);
        }

        /// <summary>Stand-in API: loads one plug-in class as BepInEx does. Reads its BepInPlugin
        /// attribute, registers its PluginInfo, then adds it to the manager object (so its Awake
        /// runs). Returns the plug-in, or null when it is no plug-in or already loaded.</summary>
        public static BaseUnityPlugin Load(Type pluginType)
        {
            BepInPlugin metadata = GetMetadata(pluginType);
            if (metadata == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
            {
                log.LogError("Chainloader: " + pluginType.FullName + " is not a plug-in class.");
                return null;
            }
            if (PluginInfos.ContainsKey(metadata.GUID))
            {
                log.LogWarning("Chainloader: skipping " + metadata.GUID + ", a plug-in with that GUID is already loaded.");
                return null;
            }
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
            }
            PluginInfo info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            log.LogMessage("Loading [" + metadata.Name + " " + metadata.Version + "]");
            info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            return info.Instance;
        }

        /// <summary>Stand-in API: forgets every loaded plug-in and the manager object (between tests).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            ManagerObject = null;
        }
    }
}
