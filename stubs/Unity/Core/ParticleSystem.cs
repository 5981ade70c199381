// Stand-in for UnityEngine.ParticleSystem (engine): module settings kept as data (modules write through to the system); no particles.
using System.Collections.Generic;

namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        Dictionary<string, object> m_Values = new Dictionary<string, object>();
        internal List<float> m_SubProbabilities = new List<float>();

        internal T Get<T>(string key, T fallback) => m_Values.TryGetValue(key, out var v) && v is T t ? t : fallback;
        internal void Set(string key, object value) => m_Values[key] = value;
        internal override void CopiedFrom(Object original)
        {
            var o = (ParticleSystem)original;
            m_Values = new Dictionary<string, object>(o.m_Values);
            m_SubProbabilities = new List<float>(o.m_SubProbabilities);
        }

        public bool isPlaying { get; private set; }
        public void Play() => Play(true);
        /// <summary>
        /// Play only sets isPlaying on this system and, with children, on every ParticleSystem
        /// below it, inactive ones included; unlike Unity, nothing is emitted or simulated.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; if (withChildren) foreach (var c in Children()) c.isPlaying = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored, so isPlaying goes false either way, whereas Unity's
        /// StopEmittingAndClear also removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (withChildren) foreach (var c in Children()) c.isPlaying = false; }
        /// <summary>
        /// Both Clear overloads are empty because this stub holds no particles; Unity removes all
        /// live particles.
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
        IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public LightsModule lights => new LightsModule(this);

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMax = value; constantMin = value; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Gradient gradient { get; set; }
            public MinMaxGradient(Color color) : this() { this.color = color; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; color = Color.white; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public Burst(float time, short count) : this() { this.time = time; this.count = count; }
        }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public float duration { get => ps.Get("main.duration", 5f); set => ps.Set("main.duration", value); }
            public bool loop { get => ps.Get("main.loop", true); set => ps.Set("main.loop", value); }
            public bool playOnAwake { get => ps.Get("main.playOnAwake", true); set => ps.Set("main.playOnAwake", value); }
            public int maxParticles { get => ps.Get("main.maxParticles", 1000); set => ps.Set("main.maxParticles", value); }
            public MinMaxCurve gravityModifier { get => ps.Get("main.gravityModifier", new MinMaxCurve(0f)); set => ps.Set("main.gravityModifier", value); }
            public MinMaxCurve startLifetime { get => ps.Get("main.startLifetime", new MinMaxCurve(5f)); set => ps.Set("main.startLifetime", value); }
            public MinMaxCurve startSize { get => ps.Get("main.startSize", new MinMaxCurve(1f)); set => ps.Set("main.startSize", value); }
            public MinMaxCurve startSpeed { get => ps.Get("main.startSpeed", new MinMaxCurve(5f)); set => ps.Set("main.startSpeed", value); }
            public MinMaxGradient startColor { get => ps.Get("main.startColor", new MinMaxGradient(Color.white)); set => ps.Set("main.startColor", value); }
            public ParticleSystemScalingMode scalingMode { get => ps.Get("main.scalingMode", ParticleSystemScalingMode.Local); set => ps.Set("main.scalingMode", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.Get("main.simulationSpace", ParticleSystemSimulationSpace.Local); set => ps.Set("main.simulationSpace", value); }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("emission.enabled", true); set => ps.Set("emission.enabled", value); }
            public MinMaxCurve rateOverTime { get => ps.Get("emission.rateOverTime", new MinMaxCurve(10f)); set => ps.Set("emission.rateOverTime", value); }
            public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set { var c = rateOverTime; c.constantMax = value; rateOverTime = c; } }
            public MinMaxCurve rateOverDistance { get => ps.Get("emission.rateOverDistance", new MinMaxCurve(0f)); set => ps.Set("emission.rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constantMax; set { var c = rateOverDistance; c.constantMax = value; rateOverDistance = c; } }
            public void SetBursts(Burst[] bursts) => ps.Set("emission.bursts", (Burst[])bursts.Clone());
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("shape.enabled", true); set => ps.Set("shape.enabled", value); }
            public ParticleSystemShapeType shapeType { get => ps.Get("shape.shapeType", ParticleSystemShapeType.Cone); set => ps.Set("shape.shapeType", value); }
            public float radius { get => ps.Get("shape.radius", 1f); set => ps.Set("shape.radius", value); }
            public Vector3 position { get => ps.Get("shape.position", Vector3.zero); set => ps.Set("shape.position", value); }
            public Vector3 rotation { get => ps.Get("shape.rotation", Vector3.zero); set => ps.Set("shape.rotation", value); }
            public Vector3 scale { get => ps.Get("shape.scale", Vector3.one); set => ps.Set("shape.scale", value); }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem ps;
            internal SubEmittersModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("subEmitters.enabled", false); set => ps.Set("subEmitters.enabled", value); }
            /// <summary>
            /// Sub-emitters are only emit probabilities in m_SubProbabilities here, with no
            /// emitting systems behind them.
            /// </summary>
            public int subEmittersCount => ps.m_SubProbabilities.Count;
            public float GetSubEmitterEmitProbability(int index) => ps.m_SubProbabilities[index];
            public void SetSubEmitterEmitProbability(int index, float prob) => ps.m_SubProbabilities[index] = prob;
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("colorOverLifetime.enabled", false); set => ps.Set("colorOverLifetime.enabled", value); }
            public MinMaxGradient color { get => ps.Get("colorOverLifetime.color", new MinMaxGradient(Color.white)); set => ps.Set("colorOverLifetime.color", value); }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem ps;
            internal CollisionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("collision.enabled", false); set => ps.Set("collision.enabled", value); }
        }

        public struct LightsModule
        {
            readonly ParticleSystem ps;
            internal LightsModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.Get("lights.enabled", false); set => ps.Set("lights.enabled", value); }
        }
    }
}
