using System.Collections.Generic;
using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// Hafgufa's glow breathes: the emission of every material wearing her painted glow
    /// texture swells and fades between a low and a high light, over a slow period.
    /// </summary>
    internal class HafgufaGlow : MonoBehaviour
    {
        internal const float Low = 0.35f;
        internal const float High = 0.95f;
        internal const float Period = 5f;

        private float refresh;
        private readonly List<Material> lit = new List<Material>();

        private void Update()
        {
            // Her glowing materials, looked up again every two seconds.
            refresh -= Time.deltaTime;
            // Rescanned every 2 s so materials swapped or added later are found; matched by the
            // glow texture's name suffix.
            if (refresh <= 0f)
            {
                refresh = 2f;
                lit.Clear();
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (r is ParticleSystemRenderer) continue;
                    foreach (Material material in r.sharedMaterials)
                        if (material != null && material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") != null
                            && material.GetTexture("_EmissionMap").name.EndsWith("_HafgufaGlow"))
                            lit.Add(material);
                }
            }

            // Swings from 0.35 to 0.95 and back every 5 s; at a quarter period it is at full 0.95.
            float glow = Mathf.Lerp(Low, High, 0.5f + 0.5f * Mathf.Sin(Time.time * Mathf.PI * 2f / Period));
            foreach (Material material in lit)
                if (material != null) material.SetColor("_EmissionColor", Color.white * glow);
        }
    }
}
