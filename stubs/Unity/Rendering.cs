/*
 * STAND-IN for the Unity engine: renderers, textures, fonts, shader globals, property blocks,
 * RenderSettings (fog is a real store the monster reads back), and the UnityEngine.Rendering and
 * UnityEngine.Rendering.Universal types (post-process volumes, camera data, pipeline asset).
 * Nothing is drawn; every value set is stored and reads back.
 */
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Texture : Object { }
    public class Texture2D : Texture { }
    public class Font : Object { }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block;

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null) dest.CopyFrom(_block);
        }
    }

    public class MeshRenderer : Renderer { }

    public enum SkinQuality { Auto, Bone2 }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; } = new Transform[0];
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>
    /// Only colours are kept here, while Unity's MaterialPropertyBlock also holds floats, vectors,
    /// textures and matrices, none of which this stub can take.
    /// </summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color value) => _colors[id] = value;
        internal void Clear() => _colors.Clear();
        internal void CopyFrom(MaterialPropertyBlock b) { foreach (var kv in b._colors) _colors[kv.Key] = kv.Value; }
    }

    public enum FogMode { ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; }
        public static float fogDensity { get; set; } = 0.01f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum AmbientMode { Skybox, Trilight }
    public enum DefaultReflectionMode { Skybox }
    public enum ReflectionProbeClearFlags { Skybox = 1 }
    public enum ReflectionProbeMode { Baked, Realtime }
    public enum ReflectionProbeRefreshMode { OnAwake, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>Null: no pipeline asset is loaded in the stand-in.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    public class VolumeParameter<T>
    {
        public T value { get; set; }
        public VolumeParameter(T value) { this.value = value; }
        /// <summary>
        /// Override only stores the value here; in URP it also sets the parameter's overrideState
        /// to true, which this stub does not have.
        /// </summary>
        public void Override(T x) => value = x;
    }

    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v) : base(v) { } }
    /// <summary>
    /// The constructor takes no bounds and nothing is ever clamped, whereas URP's
    /// ClampedFloatParameter takes a min and a max and keeps every value between them.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { public ClampedFloatParameter(float v) : base(v) { } }
    /// <summary>
    /// No minimum is taken or kept here, whereas URP's MinFloatParameter keeps every value at or
    /// above the minimum it is built with.
    /// </summary>
    public class MinFloatParameter : VolumeParameter<float> { public MinFloatParameter(float v) : base(v) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }
    public class Vector4Parameter : VolumeParameter<Vector4> { public Vector4Parameter(Vector4 v) : base(v) { } }

    public class VolumeComponent : ScriptableObject { }

    public sealed class VolumeProfile : ScriptableObject
    {
        private readonly List<VolumeComponent> _components = new List<VolumeComponent>();

        /// <summary>
        /// The overrides argument is ignored and a second component of the same type is added,
        /// whereas URP's Add throws when the profile already has that type and, with overrides
        /// true, switches on every parameter's override.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            _components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; }
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum TonemappingMode { None, ACES }
    public enum FilmGrainLookup { Thin1, Medium3 }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }
    public enum AntialiasingQuality { High }

    public class TonemappingModeParameter : VolumeParameter<TonemappingMode> { public TonemappingModeParameter(TonemappingMode v) : base(v) { } }
    public class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup> { public FilmGrainLookupParameter(FilmGrainLookup v) : base(v) { } }

    public sealed class Tonemapping : VolumeComponent { public TonemappingModeParameter mode = new TonemappingModeParameter(TonemappingMode.None); }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f);
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f);
        public MinFloatParameter intensity = new MinFloatParameter(0f);
        public ClampedFloatParameter scatter = new ClampedFloatParameter(0.7f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f);
        public ClampedFloatParameter response = new ClampedFloatParameter(0.8f);
    }

    public sealed class ChromaticAberration : VolumeComponent { public ClampedFloatParameter intensity = new ClampedFloatParameter(0f); }
    public sealed class LensDistortion : VolumeComponent { public ClampedFloatParameter intensity = new ClampedFloatParameter(0f); }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; }
        public bool renderPostProcessing { get; set; }
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's data component, added when missing (as URP does).</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }
}
