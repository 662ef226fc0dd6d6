/*
 * Binds every user setting in one pass with automatic saving paused, migrating values from retired
 * entries and deleting those entries before a single save. Old entries are bound first only so
 * their stored values can seed the defaults of their replacements; a new entry keeps any value
 * already stored under its own key. Screen effect switches sit in a dictionary keyed by
 * EffectNames, and IsEffectEnabled looks them up by post-processing type name.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ShaderEdit
{
    public sealed class ModSettings
    {
        public ConfigEntry<bool> Enabled { get; }
        public ConfigEntry<bool> EnableHotkey { get; }
        public ConfigEntry<string> Fog { get; }
        public ConfigEntry<float> Brightness { get; }
        public ConfigEntry<string> BeamAngle { get; }
        public ConfigEntry<string> BeamRange { get; }
        public ConfigEntry<bool> InstantAim { get; }
        public ConfigEntry<bool> KeepOnWhileCrouching { get; }

        /// <summary>
        /// These strings must equal the post-processing settings class names, because the plugin
        /// looks them up with typeof(T).Name.
        /// </summary>
        public static readonly string[] EffectNames = {
            "Bloom", "Vignette", "ColorGrading",
            "LensDistortion", "ChromaticAberration" };

        private readonly Dictionary<string, ConfigEntry<bool>> effects = new Dictionary<string, ConfigEntry<bool>>();
        public ModSettings(ConfigFile config)
        {
            // Saving is paused so the many Bind and Remove calls do not each rewrite the file; the
            // finally block restores the caller's setting even if a bind throws, and one Save
            // follows.
            bool deferSave = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;
            try
            {
                // Declare retired compatibility entries before the real ones.
                // Their retained values let an existing user keep their old layout.
                var legacyMode = config.Bind(
                    "General", "Mode", string.Empty,
                    new ConfigDescription("Legacy mode, migrated automatically.", null, "HideFromREPOConfig"));
                var legacyHotkey = config.Bind(
                    "General", "EnableCycleKey", true,
                    new ConfigDescription("Legacy hotkey setting.", null, "HideFromREPOConfig"));

                // An empty legacy mode, as on a fresh install, enables the mod; only a stored
                // value of Original makes the default off.
                Enabled = config.Bind("General", "ModEnabled", legacyMode.Value != "Original",
                    "MOD設定の適用。OFFで元の表示に戻ります。各エフェクトの設定は保持されます。F8でも切り替えられます。");
                EnableHotkey = config.Bind("General", "EnableHotkey", legacyHotkey.Value,
                    "ショートカットによるMOD全体のON/OFFを有効にします。初期キーはF8です。");
                Brightness = config.Bind("Brightness", "Multiplier", 1.50f,
                    new ConfigDescription("明るさ倍率。1.0=補正なし、2.0=露出2倍。ColorGradingがOFFでも使用できます。F8でMODをOFFにすると補正も解除します。 / Brightness multiplier, independent of color grading.",
                    new AcceptableValueRange<float>(1f, 5f)));
                Fog = config.Bind("Fog", "Distance", "DoubleDistance",
                    new ConfigDescription("Map fog distance: original, 2x, 3x, 4x, or off. / 霧までの距離を標準・2倍・3倍・4倍・オフから選べます。",
                    new AcceptableValueList<string>("Default", "DoubleDistance", "TripleDistance", "QuadrupleDistance", "Off")));
                BeamAngle = config.Bind("Flashlight", "BeamAngle", "Default",
                    new ConfigDescription("Local beam cone. Wide adds 20 degrees, VeryWide adds 40 and UltraWide adds 60. / 自分のライトの照射角。",
                    new AcceptableValueList<string>("Default", "Wide", "VeryWide", "UltraWide")));
                BeamRange = config.Bind("Flashlight", "Range", "Default",
                    new ConfigDescription("Local flashlight reach. / 自分のライトの照射距離。",
                    new AcceptableValueList<string>("Default", "DoubleDistance", "TripleDistance")));
                InstantAim = config.Bind("Flashlight", "InstantAim", false,
                    "Align the beam with your first-person view as you turn. / 視点を動かしたときの光の追従遅れをなくします。");
                KeepOnWhileCrouching = config.Bind("Flashlight", "KeepOnWhileCrouching", false,
                    "Keep your first-person flashlight out while crouching, sliding or crawling under furniture. / しゃがみ中、スライディング中、家具の下に隠れたときもライトをしまわずに使います。");
                // Each effect's default comes from the legacy mode, so a user who had chosen
                // NoBloom starts with Bloom off and the other effects chosen by LegacyAllows.
                foreach (string effect in EffectNames)
                    effects.Add(effect, config.Bind("Effects", effect, LegacyAllows(legacyMode.Value, effect),
                        "ON: ゲーム本来の設定に従います。OFF: このエフェクトを無効化します。 / ON: follow game settings; OFF: suppress this effect."));
                // Earlier releases exposed retired effect settings.
                // Keep removing their settings from existing config files so
                // the setting screen and cfg match the supported effect set.
                foreach (string retired in new[] { "Grain", "MotionBlur", "AmbientOcclusion",
                    "AutoExposure", "DepthOfField", "ScreenSpaceReflections" })
                {
                    // Binding a retired key moves its stored value into the registered entries, so
                    // removing it right after keeps the save below from writing that key again.
                    var entry = config.Bind("Effects", retired, true,
                        new ConfigDescription("Retired effect setting.", null, "HideFromREPOConfig"));
                    config.Remove(entry.Definition);
                }
                // The legacy entries are removed only after their values have seeded the defaults
                // above.
                config.Remove(legacyMode.Definition);
                config.Remove(legacyHotkey.Definition);
            }
            finally
            {
                config.SaveOnConfigSet = deferSave;
            }
            config.Save();
        }

        public bool IsEffectEnabled(string name)
        {
            ConfigEntry<bool> entry;
            // A name with no entry counts as enabled, so an unknown effect is never switched off.
            return !effects.TryGetValue(name, out entry) || entry.Value;
        }

        /// <summary>
        /// Maps a retired preset name to one effect's default. Examples: an empty mode gives true
        /// only for LensDistortion; NoColorGradingAndVignette gives false for ColorGrading,
        /// Vignette and ChromaticAberration and true for Bloom and LensDistortion;
        /// ChromaticAberration is false for every non-empty mode.
        /// </summary>
        private static bool LegacyAllows(string mode, string name)
        {
            if (string.IsNullOrEmpty(mode)) return name == "LensDistortion";
            if (name == "ChromaticAberration") return false;
            if (mode == "NoPostProcessingEffects") return false;
            if (name == "Bloom") return mode != "NoBloom" && mode != "NoBloomAndColorGrading";
            if (name == "ColorGrading") return mode != "NoColorGrading" && mode != "NoBloomAndColorGrading" && mode != "NoColorGradingAndVignette";
            return name != "Vignette" || (mode != "NoVignette" && mode != "NoColorGradingAndVignette");
        }
    }
}
