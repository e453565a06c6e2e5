// Stand-in for Unity's Light, Camera, RenderSettings and SystemInfo (UnityEngine): plain holders of what is set on them.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point, Area }

    public enum LightShadows { None, Hard, Soft }

    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f;
        public float range = 10f;
        public LightShadows shadows = LightShadows.None;
        public LightRenderMode renderMode = LightRenderMode.Auto;
        public int cullingMask = -1;
    }

    // Only its transform is used (where the view is).
    public class Camera : Behaviour
    {
    }

    public static class RenderSettings
    {
        public static bool fog;
        public static float fogDensity = 0.01f;
    }

    public static class SystemInfo
    {
        // The stand-in reports a graphics device so that texture and mesh work runs (on the CPU);
        // set Null to run as a headless server.
        public static GraphicsDeviceType graphicsDeviceType = GraphicsDeviceType.Direct3D11;
    }
}
