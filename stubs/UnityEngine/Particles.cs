// Stand-in for the engine's particle systems (UnityEngine): a ParticleSystem keeps its modules (structs
// that write through to their system, as in the engine) and the particles it emits, by rate and by
// Emit, and moves them on with game time: start speed, EmitParams velocity, velocity over lifetime,
// force over lifetime, gravity and the velocity limit. Not simulated: noise, collisions (and so
// collision sub-emitters), bursts. The simulation is brought up to Time.time whenever the system or
// one of its modules is touched, so it needs no frame hook. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }
    public enum ParticleSystemNoiseQuality { Low, Medium, High }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemSubEmitterType { Birth, Collision, Death }
    [Flags] public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31, InheritColor = 1, InheritSize = 2 }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float sortingFudge { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // A value fixed or picked per particle between two constants.
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            /// <summary>
            /// Every mode but TwoConstants gives constantMax, so Curve and TwoCurves values never
            /// change over time here; the engine evaluates their curves at the given time.
            /// </summary>
            public float Evaluate(float time, float lerpFactor) =>
                mode == ParticleSystemCurveMode.TwoConstants ? constantMin + (constantMax - constantMin) * lerpFactor : constantMax;
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color;
            public Gradient gradient;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; color = Color.white; this.gradient = gradient; }
            public Color Evaluate(float time) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(time) : color;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            public float time;
            public short minCount, maxCount;
            public Burst(float time, short minCount, short maxCount) { this.time = time; this.minCount = minCount; this.maxCount = maxCount; }
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public uint randomSeed { get; set; }
            internal float pick;   // the per-particle pick between two constants
            public Color32 GetCurrentColor(ParticleSystem system) =>
                system.colorOn ? (Color)startColor * system.colorOverLife.Evaluate(1f - remainingLifetime / Mathf.Max(startLifetime, 1e-6f)) : startColor;
        }

        // What Emit(EmitParams, n) overrides; the rest comes from the modules.
        public struct EmitParams
        {
            Vector3 pos, vel; float size, life; Color32 col;
            internal bool posSet, velSet, sizeSet, lifeSet, colSet;
            public Vector3 position { get => pos; set { pos = value; posSet = true; } }
            public Vector3 velocity { get => vel; set { vel = value; velSet = true; } }
            public float startSize { get => size; set { size = value; sizeSet = true; } }
            public float startLifetime { get => life; set { life = value; lifeSet = true; } }
            public Color32 startColor { get => col; set { col = value; colSet = true; } }
            public bool applyShapeToPosition { get; set; }
        }

        // ---- the modules: each is a view onto its system's fields ----

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            /// <summary>
            /// loop is stored but never read, so a system here emits at its rate until it is
            /// stopped; the engine stops emitting from a non-looping system once its duration has
            /// passed.
            /// </summary>
            public bool loop { get => s.loop; set { s.Sync(); s.loop = value; } }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            /// <summary>
            /// Only World is told apart from the rest, so Custom is simulated as Local here; the
            /// engine simulates it in the transform set as its custom simulation space.
            /// </summary>
            public ParticleSystemSimulationSpace simulationSpace { get => s.space; set { s.Sync(); s.space = value; } }
            public ParticleSystemScalingMode scalingMode { get => s.scaling; set => s.scaling = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set { s.Sync(); s.startSpeed = value; } }
            public MinMaxCurve startSize { get => s.startSize; set { s.Sync(); s.startSize = value; } }
            public MinMaxCurve startLifetime { get => s.startLifetime; set { s.Sync(); s.startLifetime = value; } }
            public MinMaxCurve startRotation { get => s.startRotation; set { s.Sync(); s.startRotation = value; } }
            public MinMaxGradient startColor { get => s.startColor; set { s.Sync(); s.startColor = value; } }
            public MinMaxCurve gravityModifier { get => s.gravity; set { s.Sync(); s.gravity = value; } }
            public int maxParticles { get => s.maxParticles; set { s.Sync(); s.maxParticles = Math.Max(0, value); } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.emissionOn; set { s.Sync(); s.emissionOn = value; } }
            public MinMaxCurve rateOverTime { get => s.rate; set { s.Sync(); s.rate = value; } }
            public void SetBursts(Burst[] bursts) => s.bursts = (Burst[])bursts.Clone();
            public int burstCount => s.bursts.Length;
            public Burst GetBurst(int index) => s.bursts[index];
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.shapeOn; set { s.Sync(); s.shapeOn = value; } }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set { s.Sync(); s.shapeType = value; } }
            public Vector3 position { get => s.shapePosition; set { s.Sync(); s.shapePosition = value; } }
            public Vector3 rotation { get => s.shapeRotation; set { s.Sync(); s.shapeRotation = value; } }
            public Vector3 scale { get => s.shapeScale; set { s.Sync(); s.shapeScale = value; } }
            public float radius { get => s.shapeRadius; set { s.Sync(); s.shapeRadius = value; } }
        }

        // A velocity (x, y, z) in a space: added to each particle's own (velocity over lifetime) or
        // accelerating it (force over lifetime).
        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.drift.on; set { s.Sync(); s.drift.on = value; } }
            public ParticleSystemSimulationSpace space { get => s.drift.space; set { s.Sync(); s.drift.space = value; } }
            public MinMaxCurve x { get => s.drift.x; set { s.Sync(); s.drift.x = value; } }
            public MinMaxCurve y { get => s.drift.y; set { s.Sync(); s.drift.y = value; } }
            public MinMaxCurve z { get => s.drift.z; set { s.Sync(); s.drift.z = value; } }
        }

        public struct ForceOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ForceOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.force.on; set { s.Sync(); s.force.on = value; } }
            public ParticleSystemSimulationSpace space { get => s.force.space; set { s.Sync(); s.force.space = value; } }
            public MinMaxCurve x { get => s.force.x; set { s.Sync(); s.force.x = value; } }
            public MinMaxCurve y { get => s.force.y; set { s.Sync(); s.force.y = value; } }
            public MinMaxCurve z { get => s.force.z; set { s.Sync(); s.force.z = value; } }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.limitOn; set { s.Sync(); s.limitOn = value; } }
            public MinMaxCurve limit { get => s.limit; set { s.Sync(); s.limit = value; } }
            public float dampen { get => s.limitDampen; set { s.Sync(); s.limitDampen = value; } }
            public ParticleSystemSimulationSpace space { get => s.limitSpace; set { s.Sync(); s.limitSpace = value; } }
        }

        public struct InheritVelocityModule
        {
            readonly ParticleSystem s;
            internal InheritVelocityModule(ParticleSystem s) { this.s = s; }
            /// <summary>
            /// Stored only: no emitter velocity is ever passed on to particles here, unlike the
            /// engine's inherit-velocity module.
            /// </summary>
            public bool enabled { get => s.inheritOn; set => s.inheritOn = value; }
        }

        // Kept, not simulated.
        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.noiseData.on; set => s.noiseData.on = value; }
            public MinMaxCurve strength { get => s.noiseData.strength; set => s.noiseData.strength = value; }
            public float frequency { get => s.noiseData.frequency; set => s.noiseData.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s.noiseData.scroll; set => s.noiseData.scroll = value; }
            public bool damping { get => s.noiseData.damping; set => s.noiseData.damping = value; }
            public ParticleSystemNoiseQuality quality { get => s.noiseData.quality; set => s.noiseData.quality = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.colorOn; set => s.colorOn = value; }
            public MinMaxGradient color { get => s.colorOverLife; set => s.colorOverLife = value; }
        }

        // Kept, not simulated: there is no physics scene to collide with.
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.hit.on; set => s.hit.on = value; }
            public ParticleSystemCollisionType type { get => s.hit.type; set => s.hit.type = value; }
            public ParticleSystemCollisionMode mode { get => s.hit.mode; set => s.hit.mode = value; }
            public ParticleSystemCollisionQuality quality { get => s.hit.quality; set => s.hit.quality = value; }
            public int collidesWith { get => s.hit.mask; set => s.hit.mask = value; }
            public MinMaxCurve bounce { get => s.hit.bounce; set => s.hit.bounce = value; }
            public MinMaxCurve dampen { get => s.hit.dampen; set => s.hit.dampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.hit.loss; set => s.hit.loss = value; }
            public float radiusScale { get => s.hit.radiusScale; set => s.hit.radiusScale = value; }
            public bool sendCollisionMessages { get => s.hit.messages; set => s.hit.messages = value; }
            public int maxCollisionShapes { get => s.hit.shapes; set => s.hit.shapes = value; }
            public bool enableDynamicColliders { get => s.hit.dynamic; set => s.hit.dynamic = value; }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.subsOn; set => s.subsOn = value; }
            public int subEmittersCount => s.subs.Count;
            /// <summary>
            /// The properties argument is ignored, so a sub-emitter inherits nothing from its
            /// parent here, where the engine passes on colour, size and the rest as the flags ask.
            /// Setting subOf stops the sub-emitter's rate emission, and nothing here spawns its
            /// particles on the parent's births or deaths, so it emits only through Emit.
            /// </summary>
            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                s.subs.Add(new KeyValuePair<ParticleSystem, ParticleSystemSubEmitterType>(subEmitter, type));
                subEmitter.subOf = s;
            }
            public ParticleSystem GetSubEmitterSystem(int index) => s.subs[index].Key;
            public ParticleSystemSubEmitterType GetSubEmitterType(int index) => s.subs[index].Value;
        }

        sealed class Vel { public bool on; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z; }
        sealed class Noise { public bool on, damping = true; public MinMaxCurve strength = 1f, scroll = 0f; public float frequency = 0.5f; public ParticleSystemNoiseQuality quality = ParticleSystemNoiseQuality.High; }
        sealed class Hit
        {
            public bool on, messages, dynamic = true; public ParticleSystemCollisionType type; public ParticleSystemCollisionMode mode;
            public ParticleSystemCollisionQuality quality; public int mask = -1, shapes = 256; public float radiusScale = 1f;
            public MinMaxCurve bounce = 1f, dampen = 0f, loss = 0f;
        }

        // main
        bool loop = true, playOnAwake = true;
        ParticleSystemSimulationSpace space;
        ParticleSystemScalingMode scaling = ParticleSystemScalingMode.Local;
        MinMaxCurve startSpeed = 5f, startSize = 1f, startLifetime = 5f, startRotation = 0f, gravity = 0f;
        MinMaxGradient startColor = Color.white;
        int maxParticles = 1000;
        // emission
        bool emissionOn = true;
        MinMaxCurve rate = 10f;
        Burst[] bursts = new Burst[0];
        // shape
        bool shapeOn = true;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        Vector3 shapePosition, shapeRotation, shapeScale = Vector3.one;
        float shapeRadius = 1f;
        // the others
        readonly Vel drift = new Vel(), force = new Vel();
        bool limitOn, inheritOn, colorOn, subsOn;
        MinMaxCurve limit = 1f;
        float limitDampen;
        ParticleSystemSimulationSpace limitSpace;
        readonly Noise noiseData = new Noise();
        MinMaxGradient colorOverLife = new Gradient();
        readonly Hit hit = new Hit();
        readonly List<KeyValuePair<ParticleSystem, ParticleSystemSubEmitterType>> subs = new List<KeyValuePair<ParticleSystem, ParticleSystemSubEmitterType>>();
        ParticleSystem subOf;   // the system this one is a sub-emitter of: it emits only for that one

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        // ---- state and simulation ----

        readonly List<Particle> live = new List<Particle>();
        /// <summary>
        /// Every system starts from the same fixed seed, so two systems set up alike emit the same
        /// particles in the same order; the engine seeds each system randomly unless its automatic
        /// random seed is turned off.
        /// </summary>
        readonly System.Random luck = new System.Random(20240);
        bool playing, emitting, paused;
        float simulatedTo = float.NaN, owed;

        // Stand-in only: how many particles were ever emitted (by rate and by Emit).
        public int EmittedTotal { get; private set; }

        void Awake()
        {
            simulatedTo = Time.time;
            if (playOnAwake) { playing = emitting = true; }
        }

        public bool isPlaying { get { Sync(); return playing && !paused; } }
        public bool isEmitting { get { Sync(); return playing && emitting && !paused; } }
        public bool isStopped { get { Sync(); return !playing && live.Count == 0; } }
        public bool isPaused => paused;
        public int particleCount { get { Sync(); return live.Count; } }

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.Sync();
                p.playing = p.emitting = true; p.paused = false;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem p in Family(withChildren))
            {
                p.Sync();
                p.playing = p.emitting = false; p.owed = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.live.Clear();
            }
        }

        public void Pause(bool withChildren = true) { foreach (ParticleSystem p in Family(withChildren)) { p.Sync(); p.paused = true; } }

        public void Clear(bool withChildren = true) { foreach (ParticleSystem p in Family(withChildren)) { p.Sync(); p.live.Clear(); } }

        List<ParticleSystem> Family(bool withChildren)
        {
            var all = new List<ParticleSystem> { this };
            if (withChildren && gameObject != null)
                foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) all.Add(p);
            return all;
        }

        public void Emit(int count) { Sync(); for (int i = 0; i < count; i++) Spawn(default); }

        public void Emit(EmitParams emitParams, int count) { Sync(); for (int i = 0; i < count; i++) Spawn(emitParams); }

        // Copies the live particles (positions in the simulation space) into the array; answers how many.
        public int GetParticles(Particle[] particles)
        {
            Sync();
            int n = Math.Min(particles.Length, live.Count);
            for (int i = 0; i < n; i++) particles[i] = live[i];
            return n;
        }

        // Moves the simulation on to Time.time in steps of at most 50 ms (at most the last minute).
        internal void Sync()
        {
            float now = Time.time;
            if (float.IsNaN(simulatedTo) || now < simulatedTo) { simulatedTo = now; return; }
            float dt = now - simulatedTo;
            simulatedTo = now;
            if (paused || dead || dt <= 0f) return;
            dt = Math.Min(dt, 60f);
            while (dt > 1e-6f)
            {
                float step = Math.Min(dt, 0.05f);
                Step(step);
                dt -= step;
            }
        }

        void Step(float dt)
        {
            Quaternion toSim = space == ParticleSystemSimulationSpace.World || transform == null
                ? Quaternion.identity : Quaternion.Inverse(transform.rotation);
            Vector3 push = Vector3.zero;
            // Force takes constantMax for every particle, so a TwoConstants force is not picked
            // per particle as the engine does. Gravity on the next line reads gravityModifier the
            // same way.
            if (force.on) push += InSim(force.space, new Vector3(force.x.constantMax, force.y.constantMax, force.z.constantMax), toSim);
            // Gravity is fixed at -9.81 on y, where the engine scales the project's
            // Physics.gravity, so a changed gravity setting is not followed here.
            push += toSim * (new Vector3(0f, -9.81f, 0f) * gravity.constantMax);   // the engine's default gravity
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle p = live[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { live.RemoveAt(i); continue; }
                Vector3 v = p.velocity + push * dt;
                if (limitOn)
                {
                    float most = limit.Evaluate(0f, p.pick), speed = v.magnitude;
                    if (speed > most && speed > 0f) v *= Mathf.Lerp(1f, most / speed, Mathf.Clamp01(limitDampen));
                }
                p.velocity = v;
                Vector3 extra = drift.on
                    ? InSim(drift.space, new Vector3(drift.x.Evaluate(0f, p.pick), drift.y.Evaluate(0f, p.pick), drift.z.Evaluate(0f, p.pick)), toSim)
                    : Vector3.zero;
                p.position += (v + extra) * dt;
                live[i] = p;
            }
            if (playing && emitting && emissionOn && subOf == null)
            {
                // Only the rate's constantMax is used, so a TwoConstants or curve rate always
                // emits at its upper value. For example, a rate of 10 in 50 ms steps adds 0.5 to
                // owed each step and spawns one particle every second step.
                owed += rate.constantMax * dt;
                int due = (int)owed;
                owed -= due;
                for (int i = 0; i < due; i++) Spawn(default);
            }
        }

        Vector3 InSim(ParticleSystemSimulationSpace given, Vector3 v, Quaternion toSim) =>
            given == ParticleSystemSimulationSpace.World ? toSim * v : space == ParticleSystemSimulationSpace.World && transform != null ? transform.rotation * v : v;

        float Pick() => (float)luck.NextDouble();

        // One new particle: from the shape (in the emitter's frame), carried into the simulation space.
        void Spawn(EmitParams e)
        {
            if (live.Count >= maxParticles) return;
            float pick = Pick();
            Vector3 local = Vector3.zero, dir = Vector3.forward;
            if (shapeOn)
            {
                Vector3 r = new Vector3(Pick() - 0.5f, Pick() - 0.5f, Pick() - 0.5f);
                switch (shapeType)
                {
                    case ParticleSystemShapeType.Box:
                        local = Vector3.Scale(r, shapeScale);
                        break;
                    default:   // a sphere, or its +z half; a cone is taken as its mouth's sphere
                        Vector3 d = r.sqrMagnitude > 1e-8f ? r.normalized : Vector3.forward;
                        if (shapeType == ParticleSystemShapeType.Hemisphere && d.z < 0f) d.z = -d.z;
                        dir = d;
                        local = Vector3.Scale(d * (shapeRadius * Mathf.Pow(Pick(), 1f / 3f)), shapeScale);
                        break;
                }
                Quaternion turn = Quaternion.Euler(shapeRotation);
                local = turn * local + shapePosition;
                dir = turn * dir;
            }
            bool world = space == ParticleSystemSimulationSpace.World && transform != null;
            Vector3 pos;
            if (e.posSet) pos = e.position + (e.applyShapeToPosition && shapeOn ? (world ? transform.rotation * local : local) : Vector3.zero);
            else pos = world ? transform.TransformPoint(local) : local;
            Vector3 vel = e.velSet ? e.velocity : (world ? transform.rotation * dir : dir) * startSpeed.Evaluate(0f, Pick());
            float life = e.lifeSet ? e.startLifetime : startLifetime.Evaluate(0f, Pick());
            live.Add(new Particle
            {
                position = pos,
                velocity = vel,
                startLifetime = life,
                remainingLifetime = life,
                startSize = e.sizeSet ? e.startSize : startSize.Evaluate(0f, Pick()),
                startColor = e.colSet ? e.startColor : (Color32)startColor.Evaluate(Pick()),
                rotation = startRotation.Evaluate(0f, Pick()) * Mathf.Rad2Deg,
                randomSeed = (uint)luck.Next(),
                pick = pick,
            });
            EmittedTotal++;
        }
    }
}
