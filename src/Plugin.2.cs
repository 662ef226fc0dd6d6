/*
 * Turns the mod's settings into rendering changes, with F8 toggling all of them. While enabled,
 * LateUpdate rescans post-process volumes once a second and forces unwanted effects off, saving
 * their prior state so it can be restored. Fog is changed just before the main camera renders and
 * reverted after it renders. Brightness is applied by raising auto exposure once the post-process
 * settings for the frame are updated.
 */
using BepInEx; using BepInEx.Configuration; using HarmonyLib; using System; using System.Collections.Generic; using System.Reflection; using UnityEngine; using UnityEngine.Rendering.PostProcessing;
namespace ShaderEdit; [BepInPlugin(GUID,NAME,VERSION)][BepInProcess("REPO.exe")]
public sealed class Plugin : BaseUnityPlugin {
 private const string GUID="local.repo.playervieweffects",NAME="ShaderEdit",VERSION="1.0.1";
 /// <summary>
 /// restoreRequested defers restoring effects to LateUpdate. lastEnabled detects toggles for the
 /// on-screen notice, and nextScan is the next time volumes are rescanned.
 /// </summary>
 private ModSettings settings; private ConfigEntry<KeyboardShortcut> toggleKey; private UnityFogEnvironment fogEnvironment; private bool restoreRequested,lastEnabled; private float nextScan,noticeUntil; private static Plugin instance; private Harmony harmony;
 private sealed class UnityFogEnvironment : IFogEnvironment {
  public Camera Camera { get; } public UnityFogEnvironment(Camera camera)=>Camera=camera;
  /// <summary>
  /// IsValid uses Unity's object truthiness, so it turns false once the camera is destroyed.
  /// </summary>
  public int SceneToken=>(int)UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle; public bool IsValid=>(bool)Camera;
  public FogValues Read() => new FogValues{Enabled=RenderSettings.fog,Mode=(int)RenderSettings.fogMode,Start=RenderSettings.fogStartDistance,End=RenderSettings.fogEndDistance,Density=RenderSettings.fogDensity,FarClip=Camera.farClipPlane};
  public void Write(FogValues value) { RenderSettings.fog=value.Enabled;RenderSettings.fogStartDistance=value.Start;RenderSettings.fogEndDistance=value.End;RenderSettings.fogDensity=value.Density;Camera.farClipPlane=value.FarClip; }
 }
 private void Awake()
 {
  settings=new ModSettings(Config);
  // Migrates the old CycleKey shortcut into ToggleKey in the same batched way, with a single save.
  bool oldSave=Config.SaveOnConfigSet; Config.SaveOnConfigSet=false; var legacyKey=Config.Bind("General","CycleKey",new KeyboardShortcut(KeyCode.F8),new ConfigDescription("Legacy shortcut.",null,"HideFromREPOConfig")); toggleKey=Config.Bind("General","ToggleKey",legacyKey.Value,new ConfigDescription("Toggle between original rendering and configured mod effects. Edit this shortcut in the cfg file.",null,"HideFromREPOConfig")); Config.Remove(legacyKey.Definition); Config.SaveOnConfigSet=oldSave; Config.Save();
  Config.SettingChanged += OnSettingChanged; lastEnabled=settings.Enabled.Value;
  instance=this;
  harmony=new Harmony("local.repo.playervieweffects.fog-render-order");
  // The prefix runs first so that fog is set before OnPreCull reads it. If patching fails, cameras
  // with an active post-process layer get no fog change.
  try{ var fogHook=AccessTools.Method(typeof(PostProcessLayer),"OnPreCull"); harmony.Patch(fogHook,prefix:new HarmonyMethod(typeof(Plugin),nameof(BeforePostProcessSetup)){priority=Priority.First});}catch(Exception exception){Logger.LogError("Could not install the fog preparation hook. Fog changes on post-processed cameras are skipped. "+exception);} 
  // Runs last among postfixes, so other patches have already changed the settings that this one
  // scales.
  try{ var brightnessHook=AccessTools.Method(typeof(PostProcessManager),"UpdateSettings"); harmony.Patch(brightnessHook,postfix:new HarmonyMethod(typeof(Plugin),nameof(AfterVolumeBlend)){priority=Priority.Last});}catch(Exception exception){Logger.LogError("Could not install the independent brightness hook. "+exception);} 
  Logger.LogInfo($"{NAME} {VERSION} loaded. F8 toggles all configured adjustments.");
 }
 /// <summary>
 /// Any setting change requests a restore so removed suppressions come back before the current
 /// choices are reapplied. Update also reverts any fog override still active.
 /// </summary>
 private void OnSettingChanged(object sender,SettingChangedEventArgs args){ restoreRequested=true; lastFogDiagnostic=null; } private void OnEnable(){Camera.onPreCull+=BeforeCameraRender;Camera.onPostRender+=AfterCameraRender;nextScan=0f;} private void Update() { fogOverride.End(); if(settings==null) return; if(settings.EnableHotkey.Value&&toggleKey.Value.IsDown()) settings.Enabled.Value=!settings.Enabled.Value; }
 private void LateUpdate()
 {
  if(settings==null) return;
  // Resetting nextScan forces an immediate rescan after restoring.
  if(restoreRequested){RestoreEffects();restoreRequested=false;nextScan=0f;}
  if(lastEnabled!=settings.Enabled.Value){lastEnabled=settings.Enabled.Value;noticeUntil=Time.unscaledTime+4f;Logger.LogInfo(lastEnabled?"Configured effects applied.":"Original rendering restored.");}
  if(!settings.Enabled.Value) return;
  // Inactive volumes are included and skipped below, so they are handled as soon as they become
  // active, without waiting for a rescan.
  if(Time.unscaledTime>=nextScan){volumes=FindObjectsByType<PostProcessVolume>(FindObjectsInactive.Include,FindObjectsSortMode.None);nextScan=Time.unscaledTime+1f;}
  // Drops saved entries whose settings objects Unity has destroyed.
  stale.Clear();foreach(var pair in saved)if(!pair.Key)stale.Add(pair.Key);foreach(var key in stale)saved.Remove(key);
  foreach(var volume in volumes) {
   if(!volume||!volume.isActiveAndEnabled||volume.weight<=0f) continue; var profile=volume.profile; if(!profile) continue;
   // Effects are matched by settings class name against the configured names.
   foreach(var setting in profile.settings) if(setting&&!settings.IsEffectEnabled(setting.GetType().Name)) {
    // The state is saved only the first time, so later frames don't record the forced false as the
    // original.
    if(!saved.ContainsKey(setting))saved.Add(setting,new SavedState{Value=setting.enabled.value,Override=setting.enabled.overrideState});
    // The override flag is set so the forced false value is used in blending instead of being
    // ignored.
    setting.enabled.overrideState=true;setting.enabled.value=false;
   }
  }
 }
 private readonly Dictionary<PostProcessEffectSettings,SavedState> saved=new();
 private readonly List<PostProcessEffectSettings> stale=new();
 private PostProcessVolume[] volumes=[];
 private readonly FogRenderOverride fogOverride=new FogRenderOverride();
 /// <summary>
 /// Cameras with an active post-process layer are handled by the Harmony prefix instead, so fog is
 /// prepared once per camera.
 /// </summary>
 private void BeforeCameraRender(Camera camera) { var layer=camera.GetComponent<PostProcessLayer>(); if(!layer||!layer.isActiveAndEnabled) ApplyFogBeforeSetup(camera); }
 private static void BeforePostProcessSetup(PostProcessLayer __instance) { if(instance&&instance.isActiveAndEnabled) instance.ApplyFogBeforeSetup(__instance.GetComponent<Camera>()); }
 private static void AfterVolumeBlend(PostProcessLayer __0,Camera __1) { var plugin=instance;
  // Applies only to the main camera and only for multipliers above 1.
  if(!plugin||!plugin.isActiveAndEnabled||plugin.settings==null||!plugin.settings.Enabled.Value||__1!=Camera.main||plugin.settings.Brightness.Value<=1f)return;
  var exposure=__0.GetSettings<AutoExposure>(); if(!exposure)return;float multiplier=plugin.settings.Brightness.Value;
  // Example: with exposure already on and key value 1, a multiplier of 2 gives 2. Otherwise fixed
  // exposure is switched on with the key set to the multiplier.
  if(exposure.enabled.value)exposure.keyValue.value*=multiplier;
  else{exposure.enabled.value=true;exposure.minLuminance.value=0f;exposure.maxLuminance.value=0f;exposure.keyValue.value=multiplier;exposure.eyeAdaptation.value=EyeAdaptation.Fixed;}
 }
 /// <summary>
 /// The fog environment is rebuilt when the main camera changes. The before and after values are
 /// logged once per mode.
 /// </summary>
 private void ApplyFogBeforeSetup(Camera camera) { if(!camera||settings==null||!settings.Enabled.Value||settings.Fog.Value=="Default"||camera!=Camera.main) return; if(fogEnvironment==null||fogEnvironment.Camera!=camera){fogEnvironment=new UnityFogEnvironment(camera);lastFogDiagnostic=null;} var before=fogEnvironment.Read(); fogOverride.Begin(fogEnvironment,settings.Fog.Value); if(lastFogDiagnostic!=settings.Fog.Value){var after=fogEnvironment.Read();Logger.LogInfo($"Fog {settings.Fog.Value} prepared before post-processing: start/end {before.Start}/{before.End} -> {after.Start}/{after.End}, fog {before.Enabled} -> {after.Enabled}, far clip {before.FarClip} -> {after.FarClip}.");lastFogDiagnostic=settings.Fog.Value;} }
 /// <summary>
 /// Reverts fog after the overridden camera has rendered, so other cameras and the next frame see
 /// the original values.
 /// </summary>
 private void AfterCameraRender(Camera camera){if(fogEnvironment!=null&&fogEnvironment.Camera==camera)fogOverride.End();} private string lastFogDiagnostic;
 /// <summary>
 /// Only live settings are restored, but the saved states are cleared either way.
 /// </summary>
 private void RestoreEffects(){foreach(var pair in saved)if(pair.Key){pair.Key.enabled.value=pair.Value.Value;pair.Key.enabled.overrideState=pair.Value.Override;}saved.Clear();}
 private struct SavedState{public bool Value,Override;}
 private void OnGUI(){if(settings!=null&&Time.unscaledTime<noticeUntil)GUI.Box(new Rect(20,20,480,38),"ShaderEdit: "+(settings.Enabled.Value?"MOD settings applied":"Original"));}
 /// <summary>
 /// OnDestroy reuses OnDisable to revert fog and effects, then removes the Harmony patches.
 /// </summary>
 private void OnDisable(){Camera.onPreCull-=BeforeCameraRender;Camera.onPostRender-=AfterCameraRender;fogOverride.End();RestoreEffects();} private void OnDestroy(){Config.SettingChanged-=OnSettingChanged;OnDisable();harmony?.UnpatchSelf();if(instance==this)instance=null;}
}
