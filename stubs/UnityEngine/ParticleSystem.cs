// Stand-in for Unity's ParticleSystem (UnityEngine): settings kept on the system; the module structs read and write them through, as in Unity. No particles are simulated.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }

    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }

    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        /// <summary>
        /// A plain field that only Play and Stop change. In Unity, isPlaying is read-only, and a
        /// system with playOnAwake starts playing when its object becomes active. Here, playOnAwake
        /// is only stored, and isPlaying stays false until Play is called.
        /// </summary>
        public bool isPlaying;

        // Main module.
        public float duration = 5f;
        public bool loop = true;
        public bool prewarm;
        public bool playOnAwake = true;
        public int maxParticles = 1000;
        public MinMaxCurve startLifetime = 5f;
        public MinMaxCurve startSpeed = 5f;
        public MinMaxCurve startSize = 1f;
        public MinMaxGradient startColor = Color.white;
        public MinMaxCurve gravityModifier = 0f;
        public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
        public ParticleSystemCullingMode cullingMode = ParticleSystemCullingMode.Automatic;

        // Emission module.
        public bool emissionEnabled = true;
        public MinMaxCurve rateOverTime = 10f;

        // Shape module.
        public bool shapeEnabled = true;
        public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        public float shapeRadius = 1f;
        public float shapeAngle = 25f;
        public Vector3 shapeScale = Vector3.one;
        public Vector3 shapeRotation = Vector3.zero;

        // Colour over lifetime module.
        public bool colorOverLifetimeEnabled;
        public MinMaxGradient colorOverLifetimeColor = Color.white;

        // Velocity over lifetime module.
        public bool velocityOverLifetimeEnabled;
        public ParticleSystemSimulationSpace velocitySpace = ParticleSystemSimulationSpace.Local;
        public MinMaxCurve velocityX = 0f;
        public MinMaxCurve velocityY = 0f;
        public MinMaxCurve velocityZ = 0f;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        // Play and Stop reach the systems below this one too, as Unity's default withChildren does.
        public void Play()
        {
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) ps.isPlaying = true;
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // stopBehavior is never read: with no particles there is nothing to clear, so both
            // behaviours only set isPlaying to false.
            if (!withChildren)
            {
                isPlaying = false;
                return;
            }
            foreach (ParticleSystem ps in GetComponentsInChildren<ParticleSystem>()) ps.isPlaying = false;
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            public MainModule(ParticleSystem system) { this.system = system; }

            public float duration { get => system.duration; set => system.duration = value; }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool prewarm { get => system.prewarm; set => system.prewarm = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public MinMaxCurve gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => system.scalingMode; set => system.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => system.cullingMode; set => system.cullingMode = value; }

            public float startSizeMultiplier
            {
                get => system.startSize.curveMultiplier;
                set { MinMaxCurve c = system.startSize; c.curveMultiplier = value; system.startSize = c; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            public EmissionModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }

            public float rateOverTimeMultiplier
            {
                get => system.rateOverTime.curveMultiplier;
                set { MinMaxCurve c = system.rateOverTime; c.curveMultiplier = value; system.rateOverTime = c; }
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            public ShapeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.shapeEnabled; set => system.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => system.shapeType; set => system.shapeType = value; }
            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
            public float angle { get => system.shapeAngle; set => system.shapeAngle = value; }
            public Vector3 scale { get => system.shapeScale; set => system.shapeScale = value; }
            public Vector3 rotation { get => system.shapeRotation; set => system.shapeRotation = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem system;

            public ColorOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.colorOverLifetimeEnabled; set => system.colorOverLifetimeEnabled = value; }
            public MinMaxGradient color { get => system.colorOverLifetimeColor; set => system.colorOverLifetimeColor = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem system;

            public VelocityOverLifetimeModule(ParticleSystem system) { this.system = system; }

            public bool enabled { get => system.velocityOverLifetimeEnabled; set => system.velocityOverLifetimeEnabled = value; }
            public ParticleSystemSimulationSpace space { get => system.velocitySpace; set => system.velocitySpace = value; }
            public MinMaxCurve x { get => system.velocityX; set => system.velocityX = value; }
            public MinMaxCurve y { get => system.velocityY; set => system.velocityY = value; }
            public MinMaxCurve z { get => system.velocityZ; set => system.velocityZ = value; }
        }

        // A constant or a random value between two constants.
        public struct MinMaxCurve
        {
            /// <summary>
            /// mode can be set to Curve or TwoCurves, but only the two constants exist behind it.
            /// Unity's MinMaxCurve also keeps curveMin and curveMax for those modes.
            /// </summary>
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
            }

            public float constant { get => constantMax; set { constantMin = value; constantMax = value; } }

            // The largest value; setting it scales the range so that it keeps its proportions.
            public float curveMultiplier
            {
                get => constantMax;
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant || constantMax == 0f) { constant = value; return; }
                    constantMin *= value / constantMax;
                    constantMax = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // A colour, a gradient, or a random colour between two.
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            /// <summary>
            /// One gradient serves every gradient mode. Unity's MinMaxGradient keeps gradientMin
            /// and gradientMax for TwoGradients, and its gradient property reads gradientMax.
            /// </summary>
            public Gradient gradient;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
                gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }

            public Color color { get => colorMax; set { colorMin = value; colorMax = value; } }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);

            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }
}
