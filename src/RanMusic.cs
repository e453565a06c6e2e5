using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    // Music for the fights and for Ægir's hall. Each list holds the game's own pieces in order
    // of preference, and the first one the game has is played.
    internal static class RanMusic
    {
        internal static readonly string[] Beast = { "boss_queen", "boss_bonemass", "boss_eikthyr" };
        internal static readonly string[] Storm = { "boss_fader", "boss_moder", "boss_goblinking" };
        internal static readonly string[] KolgaCold = { "boss_moder", "boss_frozenking", "boss_eikthyr" };
        internal static readonly string[] KolgaFierce = { "boss_frozenking", "boss_goblinking", "boss_moder" };
        internal static readonly string[] AegirHall = { "location_sunkencrypt", "sunkencrypt", "dungeon_sunkencrypt", "mistlands", "swamp" };
        internal static readonly string[] AegirGave = { "menu", "home" };
        internal static readonly string[] AegirKept = { "deepnorth_windingtunnels", "frostcaves" };

        /// <summary>
        /// Compared by reference: only these arrays count, and a copy with the same names would
        /// not.
        /// </summary>
        private static bool Hall(string[] list) { return list == AegirHall || list == AegirGave || list == AegirKept; }

        // The shortest fade-in for Kolga's and the hall's music, so it comes in softly
        private const float SoftFade = 4f;
        private static string[] wanted;
        private static string playing;
        private static MusicMan.NamedMusic softened;
        private static float softenedFrom;
        private static bool softenedLoop;

        internal static void Want(string[] list)
        {
            // Also by reference, so wanting the same list every frame doesn't soften again.
            if (list == wanted) return;
            wanted = list;
            // A null list, or none of its pieces found, leaves the game's own music.
            playing = list != null ? First(list) : null;
            Plugin.Debug("T3: music " + (playing ?? "the game's own"));
            // The game's pieces go to the log, so the lists can be checked from the log alone
            if (list == AegirHall && MusicMan.instance != null && MusicMan.instance.m_music != null)
            {
                List<string> have = new List<string>();
                foreach (MusicMan.NamedMusic m in MusicMan.instance.m_music) { if (m != null) have.Add(m.m_name); }
                Plugin.Debug("Ægir's hall: music " + (playing ?? "none") + "; the game's pieces: " + string.Join(", ", have.ToArray()));
            }
            // Only Kolga's and the hall's pieces are softened, and only the hall's loop. Any other
            // call still puts back the last change.
            Soften(list == KolgaCold || list == KolgaFierce || Hall(list) ? playing : null, Hall(list));
        }

        // First puts back whatever was changed last, then lengthens the fade-in of the named
        // piece (and loops it, if asked)
        private static void Soften(string name, bool loop = false)
        {
            if (softened != null)
            {
                // Puts back the game's own values, so no piece stays changed after its use.
                softened.m_fadeInTime = softenedFrom;
                softened.m_loop = softenedLoop;
                softened = null;
            }
            if (name == null || MusicMan.instance == null || MusicMan.instance.m_music == null) return;
            foreach (MusicMan.NamedMusic n in MusicMan.instance.m_music)
                if (n != null && n.m_name == name)
                {
                    softened = n;
                    softenedFrom = n.m_fadeInTime;
                    softenedLoop = n.m_loop;
                    // Never shortens the fade: 2 s becomes 4, 6 stays 6.
                    n.m_fadeInTime = Mathf.Max(n.m_fadeInTime, SoftFade);
                    if (loop) n.m_loop = true;
                    return;
                }
        }

        private static string First(string[] list)
        {
            MusicMan mm = MusicMan.instance;
            // Before the music manager is ready, the first name is taken unchecked.
            if (mm == null || mm.m_music == null) return list[0];
            foreach (string want in list)
                foreach (MusicMan.NamedMusic have in mm.m_music)
                    if (have != null && have.m_name == want && have.m_clips != null && have.m_clips.Length > 0) return want;
            Plugin.Debug("T3: none of " + string.Join(", ", list) + " is in the game");
            return null;
        }

        // The wanted piece plays wherever no event brings music of its own
        [HarmonyPatch(typeof(RandEventSystem), "GetMusicOverride")]
        private static class OverridePatch
        {
            private static void Postfix(ref string __result)
            {
                // Fills in only when no event has music of its own, so events win.
                if (string.IsNullOrEmpty(__result) && playing != null) __result = playing;
            }
        }
    }
}
