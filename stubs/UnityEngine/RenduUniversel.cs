// Tient lieu du moteur Unity (stand-in) : le pipeline de rendu universel (son asset de
// réglages, ses passes facultatives), les volumes d'effets, leurs profils et leurs paramètres.
// Rien n'est rendu : chacun garde les réglages qu'on lui donne.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using UnityEngine.Rendering.Universal;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>L'asset du pipeline du projet : une œuvre absente, laissée à ses valeurs de départ.</summary>
        public static RenderPipelineAsset currentRenderPipeline { get; } = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    /// <summary>Le gestionnaire des volumes : prêt d'emblée, aucun pipeline n'ayant à démarrer.</summary>
    public sealed class VolumeManager
    {
        public static VolumeManager instance { get; } = new VolumeManager();
        public bool isInitialized => true;
    }

    public sealed class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public VolumeProfile sharedProfile { get; set; }
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        readonly List<VolumeComponent> _composants = new List<VolumeComponent>();

        /// <summary>Ajoute l'effet ; overrides vrai active tous ses paramètres.</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            // Adding a type the profile already holds appends a second instance here, unlike
            // Unity, which throws an InvalidOperationException. TryGet then returns the first
            // instance added.
            T c = CreateInstance<T>();
            foreach (VolumeParameter p in c.parameters) p.overrideState = overrides;
            _composants.Add(c);
            return c;
        }

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent c in _composants)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
    }

    public abstract class VolumeComponent : ScriptableObject
    {
        /// <summary>Les paramètres de l'effet : ses champs publics de paramètre, dans leur ordre.</summary>
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                var l = new List<VolumeParameter>();
                foreach (FieldInfo f in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    if (f.GetValue(this) is VolumeParameter p) l.Add(p);
                return l.AsReadOnly();
            }
        }
    }

    public abstract class VolumeParameter
    {
        /// <summary>Vrai quand la valeur du paramètre s'impose aux volumes de moindre priorité.</summary>
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        T _valeur;
        public VolumeParameter(T value) { _valeur = value; }
        public virtual T value { get => _valeur; set => _valeur = value; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    public sealed class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value) : base(value) { }
    }

    /// <summary>Un réel gardé entre ses bornes.</summary>
    public sealed class ClampedFloatParameter : VolumeParameter<float>
    {
        readonly float _min, _max;
        public ClampedFloatParameter(float value, float min, float max) : base(value) { _min = min; _max = max; }
        public override float value { get => base.value; set => base.value = Mathf.Clamp(value, _min, _max); }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, FSR }
    public enum MotionBlurQuality { Low, Medium, High }

    /// <summary>Les réglages du rendu universel : échelle, ombres, anticrénelage, plage dynamique.</summary>
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
        public UpscalingFilterSelection upscalingFilter { get; set; }
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
    }

    /// <summary>Une passe facultative du rendu, qu'on allume ou éteint.</summary>
    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
    }

    public sealed class MotionBlurQualityParameter : VolumeParameter<MotionBlurQuality>
    {
        public MotionBlurQualityParameter(MotionBlurQuality value) : base(value) { }
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
        public ClampedFloatParameter scale = new ClampedFloatParameter(1f, 0.01f, 5f);
    }

    public sealed class MotionBlur : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public MotionBlurQualityParameter quality = new MotionBlurQualityParameter(MotionBlurQuality.Low);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(new Color(0.5f, 0.5f, 0.5f));
        public ColorParameter highlights = new ColorParameter(new Color(0.5f, 0.5f, 0.5f));
        public ClampedFloatParameter balance = new ClampedFloatParameter(0f, -100f, 100f);
    }
}
