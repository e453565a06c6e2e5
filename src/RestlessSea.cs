using UnityEngine;

namespace IslandsOfValheim
{
    // While a story piece is carried and not calmed, the weather worsens step by step and serpents
    // come on the open sea; when it is no longer carried the calm returns the same way. The
    // RestlessSea config says how much of it: Full both, StormOnly no serpents, Off neither.
    //
    // Weather is pushed through EnvMan's forced environment; "" restores the zone's own.
    internal class RestlessSea : MonoBehaviour
    {
        private const float SerpentNear = 120f;
        private const float SerpentChance = 0.5f;
        private const float SerpentDistance = 45f;

        // One step every twenty seconds, each blended over at least twelve.
        private const float StepSeconds = 20f;
        private const float Blend = 12f;

        /// <summary>
        /// Index 0 is the world's own weather, the last the full storm.
        /// </summary>
        private static readonly string[] Steps = { "", "LightRain", "Rain", "ThunderStorm" };

        private bool active;
        private int level;
        private int wanted;
        private float nextStep;
        private float nextSerpent;
        /// <summary>
        /// Below zero means the world's transition time is not being held.
        /// </summary>
        private float savedTransition = -1f;

        private void Start() { InvokeRepeating(nameof(Tick), 2f, 2f); }

        private void Tick()
        {
            Player player = Player.m_localPlayer;
            // The tale's fragments are tracked on the same beat: found days, duplicates, an owed heart.
            Story.Track(player);
            bool carried = player != null && !player.IsDead() && Story.CarriesPiece(player)
                           && !Story.Calmed(player) && Plugin.RestlessSeaMode.Value != Plugin.RestlessOff;

            // A death drops the piece, and with it the watching.
            if (carried != active)
            {
                active = carried;
                // Carried aims at the last step, not carried at index 0; either way it is reached
                // one step at a time.
                wanted = active ? Steps.Length - 1 : 0;
                nextStep = 0f;
                if (player != null) player.Message(MessageHud.MessageType.Center,
                    active ? "$iov_sea_restless" : "$iov_sea_calm");
                // The first serpent chance comes a minute after the change, not at once.
                nextSerpent = Time.time + 60f;
                Plugin.Debug("Restless sea " + (active ? "on" : "off"));
            }

            if (level != wanted && Time.time >= nextStep)
            {
                // Example: from 0 towards 3, one step every twenty seconds, so a full storm after
                // about a minute.
                level += wanted > level ? 1 : -1;

                // Intermediate environments that do not exist here are skipped.
                while (level > 0 && level < Steps.Length - 1 && !Exists(Steps[level]))
                    level += wanted > level ? 1 : -1;

                Weather(level == 0 ? "" : Steps[level]);
                nextStep = Time.time + StepSeconds;
            }
            else if (level == wanted && savedTransition >= 0f && Time.time >= nextStep && EnvMan.instance != null)
            {
                // The world's own transition time is restored once the change is done.
                EnvMan.instance.m_transitionDuration = savedTransition;
                savedTransition = -1f;
            }

            if (!active || Time.time < nextSerpent || Plugin.RestlessSeaMode.Value == Plugin.RestlessStormOnly) return;
            // One roll every RestlessSeaSerpentMinutes (2 by default), half of them sending a serpent.
            nextSerpent = Time.time + Plugin.SerpentMinutes.Value * 60f;

            // Not sent to a player warded against serpents.
            if (Random.value < SerpentChance && !Story.SerpentWarded(player)) SendSerpent(player);
        }

        private static bool Exists(string environment)
        {
            if (EnvMan.instance == null) return false;
            foreach (EnvSetup env in EnvMan.instance.m_environments)
            {
                if (env != null && env.m_name == environment) return true;
            }
            return false;
        }

        private void Weather(string environment)
        {
            EnvMan env = EnvMan.instance;
            if (env == null) return;
            // Saved only the first time, so the raised value is never kept as the world's own.
            if (savedTransition < 0f) savedTransition = env.m_transitionDuration;

            // No faster than the world's own transitions, and at least the blend.
            env.m_transitionDuration = Mathf.Max(savedTransition, Blend);
            env.SetForceEnvironment(environment);
            Plugin.Debug("Restless sea weather: " + (environment == "" ? "the world's own" : environment));
        }

        private static void SendSerpent(Player player)
        {
            if (ZoneSystem.instance == null || ZNetScene.instance == null || WorldGenerator.instance == null) return;
            // Only on a ship or while swimming.
            if (Ship.GetLocalShip() == null && !player.IsSwimming()) return;

            Vector3 near = player.transform.position;
            if (WorldGenerator.instance.GetBiome(near) != Heightmap.Biome.Ocean) return;

            foreach (Character c in Character.GetAllCharacters())
            {
                // Any serpent within 120 metres stops another.
                if (c.m_name == "$enemy_serpent" && Vector3.Distance(c.transform.position, near) < SerpentNear) return;
            }

            GameObject serpent = ZNetScene.instance.GetPrefab("Serpent");
            if (serpent == null) return;

            float sea = ZoneSystem.instance.m_waterLevel;
            // Eight tries 45 metres out; if none finds deep open sea, no serpent comes this time.
            for (int i = 0; i < 8; i++)
            {
                float angle = Random.Range(0f, Mathf.PI * 2f);
                Vector3 at = near + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * SerpentDistance;
                if (WorldGenerator.instance.GetBiome(at) != Heightmap.Biome.Ocean) continue;
                // The ground there must lie at least twelve metres under the sea.
                if (ZoneSystem.instance.GetGroundHeight(at) > sea - 12f) continue;

                Object.Instantiate(serpent, new Vector3(at.x, sea - 1f, at.z), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                Plugin.Debug("Restless sea: a serpent at " + at.ToString("F0"));
                return;
            }
        }
    }
}
