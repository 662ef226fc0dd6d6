/*
 * Loads the settings, toggles the whole mod from a shortcut, and installs three Harmony patches
 * plus two global camera callbacks. Each frame, Update clears any leftover fog and flashlight
 * snapshot and reads the hotkey. For each camera, pre-cull starts the flashlight override; fog is
 * prepared from the post-processing layer's pre-cull, or without an active layer from the global
 * callback; the blended volume settings are edited after UpdateSettings; and post-render undoes
 * fog and flashlight. A static instance lets the static patch methods reach this component's
 * settings and overrides.
 */
using BepInEx;
using BepInEx.Configuration;
using System.Collections.Generic;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using HarmonyLib;

namespace ShaderEdit
{
    [BepInPlugin("local.repo.playervieweffects", "ShaderEdit", "1.1.0")]
    [BepInProcess("REPO.exe")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private ModSettings settings;
        private ConfigEntry<KeyboardShortcut> toggleKey;
        private UnityFogEnvironment fogEnvironment;
        /// <summary>
        /// Last seen value of Enabled, so a change from either the hotkey or the config screen
        /// shows the notice once.
        /// </summary>
        private bool lastEnabled;
        /// <summary>
        /// Unscaled time until which OnGUI shows the notice, so a paused game still counts it down.
        /// </summary>
        private float noticeUntil;
        private static Plugin instance;
        private Harmony harmony;
        /// <summary>
        /// Fog mode last logged; the before-and-after line is written again only when the mode or
        /// the camera changes.
        /// </summary>
        private string lastFogDiagnostic;

        private readonly FogRenderOverride fogOverride = new FogRenderOverride();
        private readonly FlashlightRenderOverride flashlightOverride = new FlashlightRenderOverride();
        private void Awake()
        {
            settings = new ModSettings(Config);
            // Same paused-save pattern as the settings constructor: the legacy shortcut seeds the
            // new key's default, is removed, and one save follows.
            bool deferSave = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                // Declare the compatibility entry before the real shortcut so
                // an existing shortcut carries over.
                var legacyCycleKey = Config.Bind("General", "CycleKey",
                    new KeyboardShortcut(KeyCode.F8),
                    new ConfigDescription("Legacy shortcut.", null, "HideFromREPOConfig"));
                toggleKey = Config.Bind("General", "ToggleKey", legacyCycleKey.Value,
                    new ConfigDescription(
                        "Toggle between original rendering and configured mod effects. Edit this shortcut in the cfg file.",
                        null, "HideFromREPOConfig"));
                Config.Remove(legacyCycleKey.Definition);
            }
            finally
            {
                Config.SaveOnConfigSet = deferSave;
            }
            Config.Save();
            // Seeding this avoids a notice on the first frame.
            lastEnabled = settings.Enabled.Value;
            instance = this;
            // Each patch has its own try block, so one method that cannot be found or matched
            // leaves the other two working.
            harmony = new Harmony("local.repo.playervieweffects.fog-render-order");
            try
            {
                var preCull = AccessTools.Method(typeof(PostProcessLayer), "OnPreCull");
                // First priority runs this prefix ahead of other prefixes, so fog is written
                // before the layer's own OnPreCull setup reads it.
                harmony.Patch(preCull, prefix: new HarmonyMethod(typeof(Plugin), nameof(BeforePostProcessSetup)) { priority = Priority.First });
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not install the fog preparation hook. Fog changes on post-processed cameras are skipped. " + e);
            }
            try
            {
                var updateSettings = AccessTools.Method(typeof(PostProcessManager), "UpdateSettings");
                // Last priority runs these edits after other postfixes on the freshly blended
                // settings.
                harmony.Patch(updateSettings, postfix: new HarmonyMethod(typeof(Plugin), nameof(AfterVolumeBlend)) { priority = Priority.Last });
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not install the screen effects and brightness hook. " + e);
            }
            try
            {
                var update = AccessTools.Method(typeof(FlashlightController), "Update");
                harmony.Patch(update, transpiler: new HarmonyMethod(typeof(Plugin), nameof(PatchFlashlightCrouch)));
            }
            catch (System.Exception e)
            {
                Logger.LogError("Could not install the crouching flashlight option. " + e);
            }
            Logger.LogInfo($"ShaderEdit {Info.Metadata.Version} loaded.");
        }

        /// <summary>
        /// Finds the one load of PlayerAvatar.isCrouching directly followed by a branch-if-true and
        /// inserts a load of this and a call to FilterFlashlightCrouch between them. The stack goes
        /// from the flag, to the flag and the controller, to the filtered flag, which the branch
        /// then tests.
        /// </summary>
        private static IEnumerable<CodeInstruction> PatchFlashlightCrouch(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var crouch = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
            int index = code.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, crouch));
            // Throwing when the load is absent, not followed by the branch, or present twice makes
            // the Patch call fail, so Awake logs it and Update runs unchanged.
            if (index < 0 || index + 1 >= code.Count ||
                (code[index + 1].opcode != OpCodes.Brtrue && code[index + 1].opcode != OpCodes.Brtrue_S) ||
                code.FindIndex(index + 1, i => i.opcode == OpCodes.Ldfld && Equals(i.operand, crouch)) >= 0)
                throw new System.InvalidOperationException("Unrecognized flashlight crouch check.");
            code.Insert(index + 1, new CodeInstruction(OpCodes.Ldarg_0));
            code.Insert(index + 2, new CodeInstruction(OpCodes.Call,
                AccessTools.Method(typeof(Plugin), nameof(FilterFlashlightCrouch))));
            return code;
        }

        private static bool FilterFlashlightCrouch(bool crouching, FlashlightController controller)
        {
            // With the plugin gone or disabled, null settings make StowForCrouch return the flag
            // unchanged.
            var plugin = instance;
            return FlashlightRenderOverride.StowForCrouch(crouching, controller,
                plugin && plugin.isActiveAndEnabled ? plugin.settings : null);
        }

        private void OnEnable()
        {
            // Subscribed here and removed in OnDisable so the callbacks stop with the component.
            Camera.onPreCull += BeforeCameraRender;
            Camera.onPostRender += AfterCameraRender;
        }

        private void Update()
        {
            // Remove a stale snapshot if Unity skips a callback during an
            // unusual active-camera transition, for example a world swap.
            fogOverride.End();
            flashlightOverride.Reset();
            if (settings == null) return;
            // The flag is changed through the config entry, so the toggle follows the config's
            // save setting like any other change.
            if (settings.EnableHotkey.Value && toggleKey.Value.IsDown()) settings.Enabled.Value = !settings.Enabled.Value;
            if (lastEnabled != settings.Enabled.Value)
            {
                lastEnabled = settings.Enabled.Value;
                noticeUntil = Time.unscaledTime + 4f;
                Logger.LogInfo(lastEnabled ? "Configured effects applied." : "Original rendering restored.");
            }
        }

        private void BeforeCameraRender(Camera camera)
        {
            // Runs for every camera; the flashlight override itself filters to the main camera.
            flashlightOverride.Begin(camera, settings);
            // Post Processing normally performs the early pass from its own
            // OnPreCull hook. Use this global callback only as a fallback for
            // a camera without an active post-processing layer.
            if (camera != Camera.main) return;
            var layer = camera.GetComponent<PostProcessLayer>();
            if (!layer || !layer.isActiveAndEnabled) ApplyFogBeforeSetup(camera);
        }

        // Prepare the RenderSettings fog before Post Processing sets up this
        // camera, without changing the post-processing profile assets.
        private static void BeforePostProcessSetup(PostProcessLayer __instance)
        {
            // Nothing is written while the component is disabled, because its post-render
            // callback, which undoes the fog, is then unhooked.
            if (instance && instance.isActiveAndEnabled) instance.ApplyFogBeforeSetup(__instance.GetComponent<Camera>());
        }

        private static void AfterVolumeBlend(PostProcessLayer __0, Camera __1)
        {
            var plugin = instance;
            // With the mod off, the blended settings stay as the volumes produced them.
            if (!plugin || !plugin.isActiveAndEnabled || plugin.settings == null || !plugin.settings.Enabled.Value) return;
            // GetSettings returns the layer's blended copy, which UpdateSettings rebuilds, so
            // these switches are redone on every run and never reach the profile assets.
            plugin.ApplyEffectSwitch<Bloom>(__0);
            plugin.ApplyEffectSwitch<Vignette>(__0);
            plugin.ApplyEffectSwitch<ColorGrading>(__0);
            plugin.ApplyEffectSwitch<LensDistortion>(__0);
            plugin.ApplyEffectSwitch<ChromaticAberration>(__0);

            // Apply only to the same main camera used by the fog path. Other
            // cameras may share this hook and must not receive this correction.
            if (__1 != Camera.main || plugin.settings.Brightness.Value <= 1f) return;
            var exposure = __0.GetSettings<AutoExposure>();
            if (!exposure) return;

            // Brightness is above 1 here; for example 1.5 turns an active key value of 0.18 into
            // 0.27, or becomes the key itself of a fixed exposure when AutoExposure was off.
            float brightness = plugin.settings.Brightness.Value;
            if (exposure.enabled.value)
            {
                // If the current level already outputs AutoExposure, scale
                // its measured key without changing the limits or speed.
                exposure.keyValue.value *= brightness;
            }
            else
            {
                // Some maps disable AutoExposure for the level. Add it
                // transiently so the brightness setting works
                // independently. Fixed exposure skips histogram compute work.
                exposure.enabled.value = true;
                // Min and max luminance both 0 collapse the measured range to one value, so the
                // key alone sets the exposure.
                exposure.minLuminance.value = 0f;
                exposure.maxLuminance.value = 0f;
                exposure.keyValue.value = brightness;
                exposure.eyeAdaptation.value = EyeAdaptation.Fixed;
            }
        }

        private void ApplyEffectSwitch<T>(PostProcessLayer layer) where T : PostProcessEffectSettings
        {
            // Only disabling happens here; an enabled switch leaves the game's own choice for that
            // effect.
            if (!settings.IsEffectEnabled(typeof(T).Name))
                layer.GetSettings<T>().enabled.value = false;
        }

        private void ApplyFogBeforeSetup(Camera camera)
        {
            // Fog changes only for the main camera, with the mod on and a mode other than Default.
            if (!camera || settings == null || !settings.Enabled.Value || settings.Fog.Value == "Default" || camera != Camera.main) return;
            // A new environment per main camera; clearing the diagnostic makes the first call for
            // that camera log again.
            if (fogEnvironment == null || fogEnvironment.Camera != camera)
            {
                fogEnvironment = new UnityFogEnvironment(camera);
                lastFogDiagnostic = null;
            }
            string mode = settings.Fog.Value;
            // An already-logged mode skips the two extra reads used only for the log line.
            if (lastFogDiagnostic == mode)
            {
                fogOverride.Begin(fogEnvironment, mode);
                return;
            }
            var original = fogEnvironment.Read();
            fogOverride.Begin(fogEnvironment, mode);
            var current = fogEnvironment.Read();
            Logger.LogInfo(string.Format("Fog {0} prepared before post-processing: start/end {1}/{2} -> {3}/{4}, fog {5} -> {6}, far clip {7} -> {8}.",
                mode, original.Start, original.End, current.Start, current.End, original.Enabled, current.Enabled, original.FarClip, current.FarClip));
            lastFogDiagnostic = mode;
        }

        private void AfterCameraRender(Camera camera)
        {
            // Flashlight End ignores cameras it did not start, and fog is ended only for the
            // camera the environment wraps.
            flashlightOverride.End(camera, settings);
            if (fogEnvironment != null && fogEnvironment.Camera == camera) fogOverride.End();
        }

        private void OnGUI()
        {
            // Shown for four seconds after any change of Enabled.
            if (settings != null && Time.unscaledTime < noticeUntil) GUI.Box(new Rect(20f, 20f, 480f, 38f), "ShaderEdit: " + (settings.Enabled.Value ? "MOD settings applied" : "Original"));
        }

        private void OnDisable()
        {
            // Unhooking first, then restoring, leaves no modified light or fog behind once the
            // component stops.
            Camera.onPreCull -= BeforeCameraRender;
            Camera.onPostRender -= AfterCameraRender;
            flashlightOverride.Reset();
            fogOverride.End();
        }

        private void OnDestroy()
        {
            // Removes every patch made under this Harmony id.
            if (harmony != null) harmony.UnpatchSelf();
            // Cleared only while it still points here, so a newer instance stays reachable.
            if (instance == this) instance = null;
        }

        private sealed class UnityFogEnvironment : IFogEnvironment
        {
            public Camera Camera { get; }
            public UnityFogEnvironment(Camera camera) { Camera = camera; }
            /// <summary>
            /// Active scene handle, which FogRenderOverride.End compares so fog is not restored
            /// across a scene change.
            /// </summary>
            public int SceneToken { get { return SceneManager.GetActiveScene().handle; } }
            /// <summary>
            /// Unity's bool conversion is false for a destroyed camera.
            /// </summary>
            public bool HasCamera { get { return (bool)Camera; } }
            public float FarClip
            {
                get { return Camera.farClipPlane; }
                set { Camera.farClipPlane = value; }
            }
            /// <summary>
            /// FarClip reads as 0 when the camera is gone.
            /// </summary>
            public FogValues Read()
            {
                return new FogValues
                {
                    Enabled = RenderSettings.fog,
                    Mode = (int)RenderSettings.fogMode,
                    Start = RenderSettings.fogStartDistance,
                    End = RenderSettings.fogEndDistance,
                    Density = RenderSettings.fogDensity,
                    FarClip = HasCamera ? FarClip : 0f
                };
            }
            /// <summary>
            /// Mode is read but never written; only enabled, start, end and density change.
            /// </summary>
            public void WriteFog(FogValues value)
            {
                RenderSettings.fog = value.Enabled;
                RenderSettings.fogStartDistance = value.Start;
                RenderSettings.fogEndDistance = value.End;
                RenderSettings.fogDensity = value.Density;
            }
        }
    }
}
