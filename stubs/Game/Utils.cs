// Stand-in for the host game's Utils: small helpers (XZ distance, prefab name of an instance, the main camera, fractal noise).
using UnityEngine;

public static class Utils
{
    public static Camera s_mainCamera;

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    // An instance's name up to the first "(" or space: "Wood(Clone)" and "Wood (1)" both give "Wood".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    private static int s_cameraLookAt = -1;

    public static Camera GetMainCamera()
    {
        // Looked for again only once objects have come, gone or changed since the last look.
        if (s_mainCamera == null && s_cameraLookAt != Object.engineChanges)
        {
            Camera[] cameras = Object.FindObjectsByType<Camera>(FindObjectsSortMode.None);
            s_mainCamera = cameras.Length > 0 ? cameras[0] : null;
            s_cameraLookAt = Object.engineChanges;
        }
        return s_mainCamera;
    }

    // Fractal Brownian motion over Perlin noise, from 0 to about 1.
    public static float Fbm(Vector3 p, int octaves, float lacunarity, float gain)
    {
        float sum = 0f, amplitude = 1f, total = 0f, frequency = 1f;
        for (int i = 0; i < octaves; i++)
        {
            sum += Mathf.PerlinNoise(p.x * frequency, p.z * frequency) * amplitude;
            total += amplitude;
            amplitude *= gain;
            frequency *= lacunarity;
        }
        return total > 0f ? sum / total : 0f;
    }
}
