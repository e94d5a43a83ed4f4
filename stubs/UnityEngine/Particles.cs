// Plain stand-in for the Unity engine's ParticleSystem: its modules are plain settable objects, nothing is drawn;
// particleCount follows emission rate, lifetime and the cap over game time since Play or Clear.
using System;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2,
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        Edge = 12,
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5,
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public sealed class MainModule
        {
            public bool loop = true;
            public bool prewarm;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        }

        public sealed class EmissionModule
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
        }

        public sealed class ShapeModule
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
            public MinMaxCurve y;
        }

        public sealed class NoiseModule
        {
            public bool enabled;
            public MinMaxCurve strength = 1f;
            public float frequency = 0.5f;
        }

        private MainModule _main = new MainModule();
        private EmissionModule _emission = new EmissionModule();
        private ShapeModule _shape = new ShapeModule();
        private VelocityOverLifetimeModule _velocity = new VelocityOverLifetimeModule();
        private NoiseModule _noise = new NoiseModule();
        private bool _playing = true;
        private float _since;      // game time of the last Play/Clear
        private bool _cleared;     // a prewarmed system starts full until it is first cleared

        public MainModule main => _main;
        public EmissionModule emission => _emission;
        public ShapeModule shape => _shape;
        public VelocityOverLifetimeModule velocityOverLifetime => _velocity;
        public NoiseModule noise => _noise;
        public bool isPlaying => _playing && gameObject.activeInHierarchy;

        public int particleCount
        {
            get
            {
                if (!_playing || !gameObject.activeInHierarchy || !_emission.enabled) return 0;
                float life = _main.startLifetime.constantMax;
                float t = _main.prewarm && _main.loop && !_cleared ? life : Math.Min(Time.time - _since, life);
                if (!_main.loop) t = Math.Min(t, _main.duration);
                int n = (int)(_emission.rateOverTime.constantMax * Math.Max(0f, t));
                return Math.Min(n, _main.maxParticles);
            }
        }

        public void Play()
        {
            if (_playing) return;
            _playing = true;
            _cleared = false;
            _since = Time.time;
        }

        /// <summary>
        /// particleCount drops to 0 as soon as this runs. Unity's default Stop only stops emitting,
        /// and particles already alive keep going until their lifetime ends.
        /// </summary>
        public void Stop() => _playing = false;

        public void Clear() => Clear(true);

        /// <summary>
        /// withChildren is ignored, and only this system's timer resets. Unity's Clear(true) also
        /// clears the particles of child particle systems.
        /// </summary>
        public void Clear(bool withChildren)
        {
            _cleared = true;
            _since = Time.time;
        }

        internal override void ResetForClone()
        {
            _main = (MainModule)Copy(_main);
            _emission = (EmissionModule)Copy(_emission);
            _shape = (ShapeModule)Copy(_shape);
            _velocity = (VelocityOverLifetimeModule)Copy(_velocity);
            _noise = (NoiseModule)Copy(_noise);
            _since = Time.time;
        }

        private static readonly System.Reflection.MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        private static object Copy(object o) => CloneMethod.Invoke(o, null);
    }
}
