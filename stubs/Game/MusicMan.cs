// Stand-in for the host game's MusicMan: the named music pieces, and each frame the choice of what plays
// (an event's override, else the weather's music for the time of day). Nothing is heard.
using System.Collections.Generic;
using UnityEngine;

public class MusicMan : MonoBehaviour
{
    public class NamedMusic
    {
        public string m_name = "";
        public AudioClip[] m_clips = new AudioClip[0];
        public float m_fadeInTime = 3f;
        public bool m_loop;
    }

    // The game's pieces that the stand-in knows by name (each with a blank clip).
    public static readonly string[] s_baseMusic =
    {
        "menu", "home", "morning", "evening", "sailing", "combat",
        "boss_eikthyr", "boss_bonemass", "boss_moder", "boss_queen", "boss_fader", "boss_goblinking",
        "meadows", "swamp", "mistlands", "location_sunkencrypt", "frostcaves",
    };

    public static MusicMan instance;

    public List<NamedMusic> m_music = new List<NamedMusic>();
    public float m_musicFadeTime = 3f;
    public NamedMusic m_currentMusic;

    public void Awake()
    {
        instance = this;
        if (m_music.Count == 0)
            foreach (string name in s_baseMusic)
                m_music.Add(new NamedMusic { m_name = name, m_clips = new[] { new AudioClip { name = name } } });
    }

    public void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Update()
    {
        string wanted = RandEventSystem.instance != null ? RandEventSystem.instance.GetMusicOverride() : null;
        if (string.IsNullOrEmpty(wanted)) wanted = EnvironmentMusic();
        m_currentMusic = FindMusic(wanted);
    }

    public string EnvironmentMusic()
    {
        EnvSetup env = EnvMan.instance != null ? EnvMan.instance.GetCurrentEnvironment() : null;
        if (env == null) return null;
        float fraction = EnvMan.instance.GetDayFraction();
        if (fraction < 0.25f || fraction >= 0.75f) return env.m_musicNight;
        if (fraction < 0.35f) return env.m_musicMorning;
        if (fraction >= 0.65f) return env.m_musicEvening;
        return env.m_musicDay;
    }

    public NamedMusic FindMusic(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (NamedMusic music in m_music)
            if (music.m_name == name) return music;
        return null;
    }
}
