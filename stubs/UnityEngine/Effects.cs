// Stand-in: Unity's particle systems, lights, audio, curves and gradients (they hold their values; nothing is drawn or played) - a plain stand-in of the Unity engine, not the real one.
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    /// <summary>
    /// Only Local is defined in this stub, while Unity's ParticleSystemSimulationSpace also has
    /// World (1) and Custom (2).
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local = 0 }
    /// <summary>
    /// Only Local (1) is defined in this stub, while Unity also has Hierarchy (0) and Shape (2).
    /// The zero default of this enum has no name here, which is why the particle system's field
    /// starts at Local explicitly.
    /// </summary>
    public enum ParticleSystemScalingMode { Local = 1 }
    /// <summary>
    /// Only Cone (4) is defined in this stub, while Unity's ParticleSystemShapeType has many more
    /// shapes, such as Sphere (0) and Box.
    /// </summary>
    public enum ParticleSystemShapeType { Cone = 4 }
    /// <summary>
    /// Only Point (2) is defined in this stub, while Unity's LightType also has Spot (0),
    /// Directional (1) and area types.
    /// </summary>
    public enum LightType { Point = 2 }
    /// <summary>
    /// Unity's LightShadows also has Soft (2), which this stub leaves out.
    /// </summary>
    public enum LightShadows { None = 0, Hard = 1 }
    /// <summary>
    /// Empty in this stub, so only the zero default exists, while Unity's LightRenderMode has Auto
    /// (0), ForcePixel (1) and ForceVertex (2).
    /// </summary>
    public enum LightRenderMode { }
    /// <summary>
    /// Only Custom (2) is defined in this stub, while Unity also has Logarithmic (0) and Linear
    /// (1). An AudioSource's rolloff therefore starts at an unnamed zero here.
    /// </summary>
    public enum AudioRolloffMode { Custom = 2 }
    /// <summary>
    /// Only CustomRolloff (0) is defined in this stub, while Unity also has SpatialBlend,
    /// ReverbZoneMix and Spread (1 to 3). Those are the four slots that AudioSource keeps for
    /// curves.
    /// </summary>
    public enum AudioSourceCurveType { CustomRolloff = 0 }

    public struct Keyframe
    {
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        public Keyframe[] keys { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; set; } = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys { get; set; } = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    // The modules are views that write through to their system, as Unity's.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        internal bool _playing;
        internal bool _loop = true, _playOnAwake = true;
        internal ParticleSystemSimulationSpace _space;
        internal ParticleSystemScalingMode _scaling = ParticleSystemScalingMode.Local;
        internal MinMaxCurve _lifetime = 5f, _speed = 5f, _size = 1f, _gravity = 0f;
        internal int _maxParticles = 1000;
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white);
        internal bool _shapeOn = true;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal float _angle = 25f, _radius = 1f;
        internal Vector3 _shapeRot;
        internal bool _emOn = true;
        internal MinMaxCurve _rate = 10f;
        internal bool _solOn;
        internal MinMaxCurve _sol = 1f;
        internal bool _colOn;
        internal MinMaxGradient _col = new MinMaxGradient(Color.white);
        internal bool _subOn;
        internal List<ParticleSystem> _subs = new List<ParticleSystem>();

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isPlaying => _playing && _live;
        public void Play(bool withChildren = true) { foreach (var p in Systems(withChildren)) if (p._live) p._playing = true; }
        public void Stop(bool withChildren = true) { foreach (var p in Systems(withChildren)) p._playing = false; }
        public void Clear(bool withChildren = true) { } // no particles are simulated, so none are left to clear

        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        // Play on Awake starts the system when its object becomes active; it stops when the object goes.
        internal override void LiveChanged(bool on) { _playing = on && _playOnAwake; }

        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get { return constantMax; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; gradient = null; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        /// <summary>
        /// Every property in this stub's MainModule can only be set, while Unity's MainModule also
        /// lets each value be read back.
        /// </summary>
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public bool loop { set { s._loop = value; } }
            public bool playOnAwake { set { s._playOnAwake = value; } }
            public ParticleSystemSimulationSpace simulationSpace { set { s._space = value; } }
            public ParticleSystemScalingMode scalingMode { set { s._scaling = value; } }
            public MinMaxCurve startLifetime { set { s._lifetime = value; } }
            public MinMaxCurve startSpeed { set { s._speed = value; } }
            public MinMaxCurve startSize { set { s._size = value; } }
            public MinMaxCurve gravityModifier { set { s._gravity = value; } }
            public int maxParticles { set { s._maxParticles = value; } }
            public MinMaxGradient startColor { set { s._startColor = value; } }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { set { s._shapeOn = value; } }
            public ParticleSystemShapeType shapeType { set { s._shapeType = value; } }
            public float angle { set { s._angle = value; } }
            public float radius { get { return s._radius; } set { s._radius = value; } }
            public Vector3 rotation { set { s._shapeRot = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { set { s._emOn = value; } }
            public MinMaxCurve rateOverTime { get { return s._rate; } set { s._rate = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { set { s._solOn = value; } }
            public MinMaxCurve size { set { s._sol = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { set { s._colOn = value; } }
            public MinMaxGradient color { set { s._col = value; } }
        }

        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get { return s._subOn; } set { s._subOn = value; } }
            /// <summary>
            /// This stub gives no way to add sub-emitters, so the list stays empty and the count is
            /// always 0, while Unity reports the sub-emitters that have been set up.
            /// </summary>
            public int subEmittersCount => s._subs.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => s._subs[index];
        }
    }

    public sealed class Light : Behaviour
    {
        internal LightType _type = LightType.Point;
        internal LightShadows _shadows;
        internal Color _color = Color.white;
        internal float _range = 10f, _intensity = 1f;
        internal int _mask = -1;
        internal LightRenderMode _renderMode;
        public LightType type { set { _type = value; } }
        public LightShadows shadows { get { return _shadows; } set { _shadows = value; } }
        public Color color { get { return _color; } set { _color = value; } }
        public float range { get { return _range; } set { _range = value; } }
        public float intensity { get { return _intensity; } set { _intensity = value; } }
        public int cullingMask { get { return _mask; } set { _mask = value; } }
        public LightRenderMode renderMode { get { return _renderMode; } set { _renderMode = value; } }
    }

    public sealed class AudioClip : Object
    {
        int _samples, _frequency;
        AudioClip() { }
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { _name = name ?? "", _samples = lengthSamples, _frequency = frequency };
        public float length => _frequency > 0 ? (float)_samples / _frequency : 0f;
    }

    // Plays by the clock only: a clip without loop ends after its length of game time.
    public sealed class AudioSource : Behaviour
    {
        internal AudioClip _clip;
        internal AudioMixerGroup _group;
        internal bool _loop, _playOnAwake = true, _playing;
        internal float _volume = 1f, _spatial, _minD = 1f, _maxD = 500f, _doppler = 1f, _spread, _startedAt;
        internal int _priority = 128;
        internal AudioRolloffMode _rolloff;
        internal AnimationCurve[] _curves = new AnimationCurve[4];

        public AudioClip clip { get { return _clip; } set { _clip = value; } }
        public AudioMixerGroup outputAudioMixerGroup { get { return _group; } set { _group = value; } }
        public bool loop { set { _loop = value; } }
        public bool playOnAwake { set { _playOnAwake = value; } }
        public float volume { set { _volume = Mathf.Clamp01(value); } }
        public int priority { get { return _priority; } set { _priority = value; } }
        public float spatialBlend { get { return _spatial; } set { _spatial = value; } }
        public float minDistance { get { return _minD; } set { _minD = value; } }
        public float maxDistance { get { return _maxD; } set { _maxD = value; } }
        public float dopplerLevel { get { return _doppler; } set { _doppler = value; } }
        public float spread { get { return _spread; } set { _spread = value; } }
        public AudioRolloffMode rolloffMode { get { return _rolloff; } set { _rolloff = value; } }

        // Unset, a curve reads as a falling line from 1 to 0.
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            _curves[(int)type] ?? new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve)
        {
            _curves[(int)type] = curve ?? throw new ArgumentNullException(nameof(curve));
        }

        public bool isPlaying => _playing && _live && _clip != null && (_loop || Time.time - _startedAt < _clip.length);
        public void Play() { if (_live && _clip != null) { _playing = true; _startedAt = Time.time; } }
        public void Stop() { _playing = false; }

        internal override void LiveChanged(bool on)
        {
            _playing = on && _playOnAwake && _clip != null;
            _startedAt = Time.time;
        }
    }
}
