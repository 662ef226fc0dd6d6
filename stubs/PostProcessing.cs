/*
 * Stand-in for Unity's Post Processing package (UnityEngine.Rendering.PostProcessing): a plain
 * replacement with only the members the plug-in and the level call. Volumes state the effects; on
 * each OnPreCull a layer asks the manager to rebuild its blended copies from fresh defaults and
 * the parameters that enabled volumes override, so an edit to a copy never reaches a profile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.FormattableString;

namespace UnityEngine.Rendering.PostProcessing
{
    public abstract class ParameterOverride
    {
        public bool overrideState;
        internal abstract void CopyFrom(ParameterOverride other);
    }

    public sealed class ParameterOverride<T> : ParameterOverride
    {
        public T value;
        public ParameterOverride(T value) { this.value = value; }
        internal override void CopyFrom(ParameterOverride other) => value = ((ParameterOverride<T>)other).value;
    }

    public enum EyeAdaptation { Progressive, Fixed }

    public abstract class PostProcessEffectSettings : ScriptableObject
    {
        public ParameterOverride<bool> enabled = new ParameterOverride<bool>(false);

        internal IEnumerable<ParameterOverride> Parameters => GetType().GetFields().Select(f => f.GetValue(this)).OfType<ParameterOverride>();
    }

    public sealed class Bloom : PostProcessEffectSettings { }
    public sealed class Vignette : PostProcessEffectSettings { }
    public sealed class ColorGrading : PostProcessEffectSettings { }
    public sealed class LensDistortion : PostProcessEffectSettings { }
    public sealed class ChromaticAberration : PostProcessEffectSettings { }

    public sealed class AutoExposure : PostProcessEffectSettings
    {
        public ParameterOverride<float> keyValue = new ParameterOverride<float>(1f);
        public ParameterOverride<float> minLuminance = new ParameterOverride<float>(-9f);
        public ParameterOverride<float> maxLuminance = new ParameterOverride<float>(9f);
        public ParameterOverride<EyeAdaptation> eyeAdaptation = new ParameterOverride<EyeAdaptation>(EyeAdaptation.Progressive);
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile;
        public float weight = 1f;
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        /// <summary>
        /// This layer's blended copy of each effect, rebuilt by PostProcessManager.UpdateSettings.
        /// </summary>
        internal readonly Dictionary<Type, PostProcessEffectSettings> blended = new Dictionary<Type, PostProcessEffectSettings>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnPreCull() => PostProcessManager.instance.UpdateSettings(this, GetComponent<Camera>());

        public T GetSettings<T>() where T : PostProcessEffectSettings => (T)blended[typeof(T)];

        internal string Describe()
        {
            var exposure = GetSettings<AutoExposure>();
            return string.Join(" ", blended.Values.Where(s => s != exposure).Select(s => s.GetType().Name + (s.enabled.value ? " on" : " off"))) +
                Invariant($", AutoExposure {(exposure.enabled.value ? "on" : "off")} key {exposure.keyValue.value} {exposure.eyeAdaptation.value} luminance {exposure.minLuminance.value}/{exposure.maxLuminance.value}");
        }
    }

    public sealed class PostProcessManager
    {
        private static readonly Type[] effects = { typeof(Bloom), typeof(Vignette), typeof(ColorGrading), typeof(LensDistortion), typeof(ChromaticAberration), typeof(AutoExposure) };

        public static PostProcessManager instance { get; } = new PostProcessManager();

        /// <summary>
        /// Fresh defaults, then each parameter whose overrideState is set in an enabled volume of
        /// weight above 0.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void UpdateSettings(PostProcessLayer postProcessLayer, Camera camera)
        {
            foreach (var type in effects) postProcessLayer.blended[type] = (PostProcessEffectSettings)Activator.CreateInstance(type);
            foreach (var volume in Behaviour.live.OfType<PostProcessVolume>())
            {
                // Each volume with weight above 0 counts here in full and for every layer; the
                // package instead blends each override by the volume's weight and only takes
                // volumes on the layer's volume mask that are global or reach the camera.
                if (!volume.isActiveAndEnabled || volume.weight <= 0f || !volume.profile) continue;
                foreach (var setting in volume.profile.settings)
                    foreach (var (from, to) in setting.Parameters.Zip(postProcessLayer.blended[setting.GetType()].Parameters))
                        if (from.overrideState) to.CopyFrom(from);
            }
        }
    }
}
