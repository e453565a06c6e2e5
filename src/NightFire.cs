using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    // A camp fire that's lit only at night: its lights and particles are switched off by day and back
    // on at nightfall, on each player's machine.
    internal class NightFire : MonoBehaviour
    {
        private void Start()
        {
            // Every child object with a light or a particle system, but the fire itself.
            foreach (Light light in GetComponentsInChildren<Light>(true))
            {
                // The root is left out, because switching it off would stop this component's own
                // InvokeRepeating.
                if (light.gameObject != gameObject)
                {
                    parts.Add(light.gameObject);
                }
            }

            foreach (ParticleSystem particles in GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles.gameObject != gameObject && !parts.Contains(particles.gameObject))
                {
                    parts.Add(particles.gameObject);
                }
            }

            Plugin.Debug($"Night fire with {parts.Count} flame parts");
            InvokeRepeating(nameof(Check), Random.Range(0f, 2f), 4f);
        }

        private void Check()
        {
            bool night = EnvMan.instance != null && EnvMan.IsNight();
            // Lit starts true, because the parts begin switched on; the first daytime check turns
            // them off.
            if (night == lit)
            {
                return;
            }

            lit = night;
            foreach (GameObject part in parts)
            {
                // A part destroyed since Start is skipped.
                if (part == null)
                {
                    continue;
                }

                part.SetActive(night);
                if (night)
                {
                    // Particle systems are played again once reactivated.
                    foreach (ParticleSystem particles in part.GetComponentsInChildren<ParticleSystem>())
                    {
                        particles.Play();
                    }
                }
            }
        }

        private readonly List<GameObject> parts = new List<GameObject>();
        private bool lit = true;
    }
}
