using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim;

/// <summary>
/// Ran's theme while her event is on (T3): the game's own music override returns one of the base
/// game's boss tracks, picked from the lists below, for as long as the event runs.
/// </summary>
internal static class RanMusic
{
    private static string[] wanted;
    private static string playing;

    /// <summary>Sets the event's songs, or null when it has ended: plays one of them, picking again only when the list changes.</summary>
    internal static void Want(string[] list)
    {
        // Compares references, so passing Beast or Storm again keeps the track already picked.
        if (list == wanted) return;
        wanted = list;
        // Null ends the event music and gives control back to the game.
        playing = list != null ? First(list) : null;
        Plugin.Debug($"T3: music {playing ?? "the game's own"}");
    }

    /// <summary>The first of these that is in the game's music list with clips. The first of the list if the music manager is not there yet; null, so the game's music plays, if none is found.</summary>
    private static string First(string[] list)
    {
        MusicMan music = MusicMan.instance;
        // With no music manager yet, the first name is trusted without checking it has clips.
        if (music == null || music.m_music == null) return list[0];
        foreach (string name in list)
            foreach (MusicMan.NamedMusic track in music.m_music)
                if (track != null && track.m_name == name && track.m_clips != null && track.m_clips.Length > 0)
                    return name;
        Plugin.Debug("T3: none of " + string.Join(", ", list) + " is in the game");
        // Null here makes the override patch leave the game's music alone.
        return null;
    }

    internal static readonly string[] Beast = { "boss_queen", "boss_bonemass", "boss_eikthyr" };
    internal static readonly string[] Storm = { "boss_fader", "boss_moder", "boss_goblinking" };

    /// <summary>Fills in the event music only when nothing else has set an override.</summary>
    [HarmonyPatch(typeof(RandEventSystem), "GetMusicOverride")]
    private static class OverridePatch
    {
        private static void Postfix(ref string __result)
        {
            // Another override already set, such as a game event's own, is left as it is.
            if (string.IsNullOrEmpty(__result) && playing != null)
                __result = playing;
        }
    }
}
