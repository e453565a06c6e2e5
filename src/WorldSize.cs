using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace IslandsOfValheim;

/// <summary>
/// Reads Expand World Size's radius when that mod is installed, so the islands sit against the
/// generated edge of the world whatever size it has been told to be.
/// </summary>
internal static class WorldSize
{
    /// <summary>The vanilla world radius, and what is used when nothing else is known.</summary>
    private const float VanillaRadius = 10000f;
    private const string ExpandWorldSize = "expand_world_size";

    /// <summary>How much bigger the world is than the vanilla one.</summary>
    internal static float Scale => Radius / VanillaRadius;

    /// <summary>The world's radius according to Expand World Size, or the vanilla radius when
    /// that mod isn't installed.</summary>
    internal static float Radius
    {
        get
        {
            // Looked up by that mod's plugin id; a listed but unloaded plugin has no Instance.
            if (!Chainloader.PluginInfos.TryGetValue(ExpandWorldSize, out PluginInfo info) ||
                info.Instance == null)
            {
                return VanillaRadius;
            }

            // Section and key as that mod names them; if they differ, the vanilla radius is used.
            ConfigDefinition definition = new ConfigDefinition("1. General", "World radius");
            if (!info.Instance.Config.ContainsKey(definition))
            {
                return VanillaRadius;
            }

            BepInEx.Configuration.ConfigEntryBase entry = info.Instance.Config[definition];
            // Parsed from its text with the invariant culture, so any numeric entry type works.
            // Zero, negative or unparsable values fall back to 10000.
            if (entry.BoxedValue != null &&
                float.TryParse(entry.BoxedValue.ToString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float value) && value > 0f)
            {
                // A radius of 20000 makes Scale 2.
                return value;
            }
            return VanillaRadius;
        }
    }
}
