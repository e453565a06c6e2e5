// Stand-in for Unity's UnityEngine.Rendering enums (shadow casting, index format, graphics device, shader property types).
namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum IndexFormat { UInt16, UInt32 }

    // The mod checks for Null (a headless server).
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4 }

    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
