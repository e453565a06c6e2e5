using UnityEngine;

namespace IslandsOfValheim
{
    /// <summary>
    /// A carried item's own light, breathing: its intensity swells and fades around its strength at the given speed, or
    /// stays at the strength when the speed is zero.
    /// </summary>
    internal class ItemGlow : MonoBehaviour
    {
        [SerializeField] internal float speed;
        [SerializeField] internal float strength = 1f;

        private Light light;
        private float offset;

        private void Awake()
        {
            light = GetComponent<Light>();
            // A random phase per light, so several lures don't pulse in step.
            offset = Random.Range(0f, 10f);
        }

        private void Start()
        {
            // The status log is limited to the first six lights across all instances.
            if (light == null || ItemGlow.told >= 6) return;
            ItemGlow.told++;
            Plugin.Debug($"Item light on {(base.transform.parent != null ? base.transform.parent.name : base.name)}: " +
                $"{(light.enabled && base.gameObject.activeInHierarchy ? "on" : "OFF")}, " +
                $"{light.intensity} at {light.range} m, {light.renderMode}, culling {light.cullingMask}");
        }

        private void Update()
        {
            if (light == null) return;
            // Intensity swings between 0.1 and 1.0 times the strength.
            light.intensity = speed > 0f
                ? strength * (0.55f + 0.45f * Mathf.Sin((Time.time + offset) * speed))
                : strength;
        }

        private static int told;
    }
}
