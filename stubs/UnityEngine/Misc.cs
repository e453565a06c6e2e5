// Stand-in for Unity's ScriptableObject, Resources, ColorUtility and Cloth (UnityEngine).
namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public static class Resources
    {
        // Every live object of type T, active or not (Shader.Find's shaders among them).
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new System.Collections.Generic.List<T>();
            foreach (Object o in Object.AllLive)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }
    }

    public static class ColorUtility
    {
        // "RRGGBB" in upper-case hex, each channel clamped to 0-1.
        public static string ToHtmlStringRGB(Color color)
        {
            int r = Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f);
            int g = Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f);
            int b = Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
            return r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
        }
    }

    // Cloth simulation does not run here; it only holds whether it is on.
    public class Cloth : Component
    {
        public bool enabled = true;
    }
}
