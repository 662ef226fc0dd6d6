/*
 * Binds the mod's configuration entries and migrates older keys into them. Legacy values are read
 * once to seed the defaults of the new entries, and then the legacy and retired entries are
 * removed. IsEffectEnabled is the per-effect query used during rendering, keyed by effect type
 * name.
 */
using BepInEx.Configuration; using System; using System.Collections.Generic;
namespace ShaderEdit; public sealed class ModSettings {
 public static readonly string[] EffectNames={"Bloom","Vignette","ColorGrading","LensDistortion","ChromaticAberration"};
 private readonly Dictionary<string,ConfigEntry<bool>> effects=new();
 public ConfigEntry<bool> Enabled { get; } public ConfigEntry<bool> EnableHotkey { get; } public ConfigEntry<string> Fog { get; } public ConfigEntry<float> Brightness { get; }
 /// <summary>
 /// Autosave is switched off while binding and removing entries, so the file is written only once,
 /// by the final Save, after all migrations. Retired effects are bound only so they can be removed,
 /// which drops them from the saved file.
 /// </summary>
 public ModSettings(ConfigFile config){ bool old=config.SaveOnConfigSet; config.SaveOnConfigSet=false;try{ var legacy=config.Bind("General","Mode","NoBloomAndColorGrading",new ConfigDescription("Legacy mode, migrated automatically.",null,"HideFromREPOConfig")); var legacyKey=config.Bind("General","EnableCycleKey",true,new ConfigDescription("Legacy hotkey setting.",null,"HideFromREPOConfig")); Enabled=config.Bind("General","ModEnabled",legacy.Value!="Original","MOD設定の適用。OFFで元の表示に戻ります。各エフェクトの設定は保持されます。F8でも切り替えられます。"); EnableHotkey=config.Bind("General","EnableHotkey",legacyKey.Value,"ショートカットによるMOD全体のON/OFFを有効にします。初期キーはF8です。"); Brightness=config.Bind("Brightness","Multiplier",2f,new ConfigDescription("明るさ倍率。1.0=補正なし、2.0=露出2倍。ColorGradingがOFFでも使用できます。F8でMODをOFFにすると補正も解除します。 / Brightness multiplier, independent of color grading.",new AcceptableValueRange<float>(1f,5f))); Fog=config.Bind("Fog","Distance","DoubleDistance",new ConfigDescription("霧: Default=デフォルト / DoubleDistance=プレイヤーから霧までの距離2倍 / Off=霧オフ。MOD全体がONのときに適用します。",new AcceptableValueList<string>("Default","DoubleDistance","Off"))); foreach(var name in EffectNames) effects.Add(name,config.Bind("Effects",name,LegacyAllows(legacy.Value,name),"ON: ゲーム本来の設定に従います。OFF: このエフェクトを無効化します。 / ON: follow game settings; OFF: suppress this effect.")); foreach(var name in new[]{"Grain","MotionBlur","AmbientOcclusion","AutoExposure","DepthOfField","ScreenSpaceReflections"}){var entry=config.Bind("Effects",name,true,new ConfigDescription("Retired effect setting.",null,"HideFromREPOConfig"));config.Remove(entry.Definition);} config.Remove(legacy.Definition);config.Remove(legacyKey.Definition); }finally{config.SaveOnConfigSet=old;}config.Save(); }
 /// <summary>
 /// Names not listed in EffectNames count as enabled, so unknown effect types are never suppressed.
 /// </summary>
 public bool IsEffectEnabled(string name)=>!effects.TryGetValue(name,out var entry)||entry.Value;
 /// <summary>
 /// Example: for the default legacy mode "NoBloomAndColorGrading", Bloom and ColorGrading are off
 /// and Vignette and LensDistortion are on. ChromaticAberration defaults to off under every mode.
 /// </summary>
 private static bool LegacyAllows(string mode,string name) { if(name=="ChromaticAberration") return false; if(mode=="NoPostProcessingEffects") return false; if(name=="Bloom") return mode!="NoBloom"&&mode!="NoBloomAndColorGrading"; if(name=="ColorGrading") return mode!="NoColorGrading"&&mode!="NoBloomAndColorGrading"&&mode!="NoColorGradingAndVignette"; return name!="Vignette"||(mode!="NoVignette"&&mode!="NoColorGradingAndVignette"); }
}
