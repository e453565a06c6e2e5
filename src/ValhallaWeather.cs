using System;
using HarmonyLib;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Valhalla, two weathers of its own, clear and hazy: copies of the game's Clear
    /// weather with a warm sun, cool nights, light fog and northern lights, added to the
    /// game's list when its weather manager wakes.
    /// </summary>
    [HarmonyPatch( typeof( EnvMan ), "Awake" )]
    internal static class ValhallaWeather
    {
        internal const string Name = "IoV_Valhalla", Hazy = "IoV_Valhalla_Haze";

        private static void Postfix( EnvMan __instance )
        {
            EnvSetup clear = null, north = null;
            // If several weathers share a name, the last one wins.
            foreach ( var env in __instance.m_environments )
                if ( env != null && env.m_name == "Clear" ) clear = env;
                else if ( env != null && env.m_name == "Twilight_Clear" ) north = env;
            // Without Clear nothing is added; the rest of Valhalla's weather depends on it.
            if ( clear == null ) { Plugin.Log.LogWarning( "Valhalla: the game's Clear weather wasn't found" ); return; }

            __instance.AppendEnvironment( Make( clear, north, Name, false ) );
            __instance.AppendEnvironment( Make( clear, north, Hazy, true ) );
            Plugin.Debug( "Valhalla: weathers IoV_Valhalla and IoV_Valhalla_Haze added (from Clear" + ( north != null
                    ? "; the northern lights' colours from Twilight_Clear, whose lights are " + north.m_auroraIntensityNight.ToString( "F2" ) + " at night, " + north.m_auroraIntensityEvening.ToString( "F2" ) + " at dusk"
                    : "; Twilight_Clear not found, the northern lights' colours are its own" ) + ")" );
        }

        /// <summary>
        /// One of Valhalla's weathers, cloned from Clear: never wet, cold or dark, with its
        /// own light, fog, wind and cloud; the hazy one dimmer and foggier.
        /// </summary>
        /// <param name="north">Twilight_Clear, for its northern lights' colours; may be null.</param>
        private static EnvSetup Make( EnvSetup clear, EnvSetup north, string name, bool hazy )
        {
            // Every field not set below keeps Clear's value.
            var env = clear.Clone();
            env.m_name = name;
            env.m_default = false;
            env.m_isWet = env.m_isFreezing = env.m_isFreezingAtNight = env.m_isCold = env.m_isColdAtNight = env.m_alwaysDark = false;
            env.m_snowBuildup = 0f;

            env.m_ambColorDay = hazy ? new Color( 0.6f, 0.53f, 0.55f ) : new Color( 0.55f, 0.48f, 0.56f );
            env.m_ambColorNight = hazy ? new Color( 0.3f, 0.29f, 0.4f ) : new Color( 0.26f, 0.28f, 0.44f );
            env.m_sunColorMorning = new Color( 1f, 0.72f, 0.66f );
            env.m_sunColorDay = new Color( 1f, 0.9f, 0.72f );
            env.m_sunColorEvening = new Color( 1f, 0.82f, 0.6f );
            env.m_sunColorNight = new Color( 0.55f, 0.62f, 0.9f );
            env.m_lightIntensityDay = hazy ? 0.95f : 1.15f;
            env.m_lightIntensityNight = hazy ? 0.5f : 0.6f;
            env.m_fogColorMorning = new Color( 0.86f, 0.66f, 0.72f );
            env.m_fogColorDay = new Color( 0.82f, 0.72f, 0.66f );
            env.m_fogColorEvening = new Color( 0.8f, 0.64f, 0.68f );
            env.m_fogColorNight = new Color( 0.17f, 0.18f, 0.32f );
            env.m_fogColorSunMorning = new Color( 1f, 0.72f, 0.66f );
            env.m_fogColorSunDay = new Color( 1f, 0.88f, 0.7f );
            env.m_fogColorSunEvening = new Color( 1f, 0.8f, 0.56f );
            env.m_fogColorSunNight = new Color( 0.32f, 0.38f, 0.6f );
            env.m_fogDensityMorning = env.m_fogDensityEvening = hazy ? 0.0021f : 0.0012f;
            env.m_fogDensityDay = hazy ? 0.0018f : 0.0011f;
            env.m_fogDensityNight = hazy ? 0.0016f : 0.001f;
            env.m_windMin = 0.05f;
            env.m_windMax = hazy ? 0.15f : 0.22f;
            env.m_cloudOpacityMorning = env.m_cloudOpacityDay = env.m_cloudOpacityEvening = env.m_cloudOpacityNight = hazy ? 0.7f : 0.45f;

            // Northern lights, strongest at night and gone by day; their colours taken
            // from Twilight_Clear if it's there, else its own.
            if ( north != null && north.m_auroraColors != null ) env.m_auroraColors = north.m_auroraColors;
            else env.m_auroraColors = Lights();
            env.m_auroraIntensityNight = hazy ? 0.55f : 1.0f;
            env.m_auroraIntensityEvening = hazy ? 0.1f : 0.25f;
            env.m_auroraIntensityMorning = hazy ? 0.05f : 0.15f;
            env.m_auroraIntensityDay = 0f;

            // An empty array, not null, so there are no particle systems to spawn.
            env.m_psystems = new GameObject[ 0 ];
            env.m_envObject = null;
            env.m_rainCloudAlpha = 0;
            env.m_musicMorning = env.m_musicDay = env.m_musicEvening = env.m_musicNight = "";
            return env;
        }

        /// <summary>Northern lights' colours of its own: green through cyan to violet.</summary>
        private static Gradient Lights()
        {
            var gradient = new Gradient();
            gradient.SetKeys( new[] { new GradientColorKey( new Color( 0.2f, 1.0f, 0.55f ), 0 ), new GradientColorKey( new Color( 0.2f, 0.85f, 0.9f ), 0.5f ), new GradientColorKey( new Color( 0.65f, 0.35f, 1.0f ), 1 ) },
                new[] { new GradientAlphaKey( 1, 0 ), new GradientAlphaKey( 1, 1 ) } );
            return gradient;
        }

        /// <summary>Whether a weather is one of Valhalla's own.</summary>
        internal static bool Mine( string name ) => name == Name || name == Hazy;

        /// <summary>
        /// Valhalla's sky runs through a cycle of parts, from golden dusk round to the day,
        /// each with its span of the time of day and its length in seconds.
        /// </summary>
        private static readonly float[] Turns = { 0.70f, 0.745f, 0.90f, 1.08f, 1.25f, 1.30f, 1.70f };
        /// <summary>
        /// One more turn than takes: part i runs from Turns[i] to Turns[i+1]. The whole cycle is 34
        /// minutes (2040 s).
        /// </summary>
        private static readonly float[] Takes = { 7 * 60, 4 * 60, 8 * 60, 4 * 60, 6 * 60, 5 * 60 };
        internal static readonly string[] TurnNames = { "golden dusk", "sunset", "night, northern lights", "before dawn", "rosy dawn", "the day" };

        /// <summary>Set by iov_sky while it pulls the time round itself; else -1, never touched.</summary>
        internal static float heldTime = -1f;
        internal static string heldWeather;

        /// <summary>
        /// Where Valhalla's sky is now, from the world's clock - the same time for everyone:
        /// the time of day (0 to 1), the weather, hazy in about two cycles out of five, and
        /// the name of the cycle's part.
        /// </summary>
        internal static void Now( out float time, out string weather, out string part )
        {
            // Without the network clock it falls back to local time, which is not shared.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.time;
            float span = 0;
            foreach ( float take in Takes ) span += take;
            // Floor keeps the cycle number correct for negative times too.
            long cycle = (long)Math.Floor( now / span );
            // If passed ends beyond every part through float error, it keeps the last turn and
            // part name.
            float passed = (float)( now - cycle * (double)span ), at = Turns[ Turns.Length - 1 ];
            part = TurnNames[ TurnNames.Length - 1 ];
            for ( int i = 0; i < Takes.Length; i++ )
                if ( passed < Takes[ i ] ) { at = Mathf.Lerp( Turns[ i ], Turns[ i + 1 ], passed / Takes[ i ] ); part = TurnNames[ i ]; break; }
                else passed -= Takes[ i ];
            // Times past 1.5 are the next day's morning, so they take the next cycle's weather.
            long pick = cycle + ( at >= 1.5f ? 1 : 0 );
            // Multiplying by 2654435761 scatters neighbouring cycles; the cast keeps the low 32
            // bits.
            uint seed = (uint)( pick * 2654435761L );
            // Bits from 13 up, taken mod 100, fall under 40 about two times in five.
            bool hazy = ( seed >> 13 ) % 100u < 40u;
            // Turns run past 1, so only the fractional part is used; 1.08 becomes 0.08.
            time = at - Mathf.Floor( at );
            weather = hazy ? Hazy : Name;
            // Held values override the clock whenever they are set.
            if ( heldTime >= 0f ) { time = heldTime; part = "held by iov_sky"; }
            if ( heldWeather != null ) { weather = heldWeather; }
        }
    }
}
