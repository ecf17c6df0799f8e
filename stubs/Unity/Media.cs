/*
 * STAND-IN for the Unity engine: audio (sources, listener), animation (Animator, controllers), particle
 * systems with their modules, gradients and curves, and the UnityEngine.Audio and UnityEngine.SceneManagement
 * namespaces. Nothing sounds, animates or emits: values set are stored, and an AudioSource plays from Play
 * until Stop or, unless it loops, until its clip's length has passed.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        /// <summary>
        /// time stays at what was last set here and does not advance while playing, unlike Unity,
        /// where it tracks the playback position.
        /// </summary>
        public float time { get; set; }
        private bool _playing;
        private float _playedAt;
        /// <summary>
        /// Playback is taken to end after clip.length seconds whatever the pitch, unlike Unity,
        /// where a pitch of 2 ends a clip in half its length.
        /// </summary>
        public bool isPlaying => _playing && clip != null && (loop || Time.unscaledTime - _playedAt < clip.length);

        public void Play() { _playing = true; _playedAt = Time.unscaledTime; time = 0f; }
        public void Stop() { _playing = false; time = 0f; }
    }

    public sealed class AudioListener : Behaviour { }

    public class RuntimeAnimatorController : Object { }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public struct AnimatorStateInfo
    {
        public int shortNameHash { get; internal set; }
    }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;

        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) { }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer) { }
        public void Play(string stateName, int layer, float normalizedTime) { }
        /// <summary>
        /// This always gives a default state info with shortNameHash 0. Unity reports the state
        /// actually playing on that layer.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo();
    }

    public class AnimationCurve
    {
        /// <summary>
        /// The arguments are ignored and the curve has no keys, unlike Unity, which builds a
        /// two-key straight line.
        /// </summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }

    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemScalingMode { Hierarchy }
    public enum ParticleSystemShapeType { Sphere }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public struct MainModule
        {
            public float duration { get; set; }
            public bool loop { get; set; }
            public bool playOnAwake { get; set; }
            public int maxParticles { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxGradient startColor { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }

        public struct EmissionModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve rateOverTime { get; set; }
        }

        public struct ShapeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemShapeType shapeType { get; set; }
            public float radius { get; set; }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startSize { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        /// <summary>
        /// Each module here is a fresh value with no link to this system, so settings written
        /// through it are lost. Unity's module structs write straight into the particle system.
        /// </summary>
        public MainModule main => new MainModule();
        public EmissionModule emission => new EmissionModule();
        public ShapeModule shape => new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule();

        public void Play() { }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { }
        public void Emit(EmitParams emitParams, int count) { }
    }
}

namespace UnityEngine.Audio
{
    /// <summary>Present so that the namespace exists; the game mixes through AudioSource volumes.</summary>
    public class AudioMixer : Object { }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>Present so that the namespace exists; the game is built in code in one scene.</summary>
    public static class SceneManager { }
}
