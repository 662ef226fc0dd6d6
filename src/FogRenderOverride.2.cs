/*
 * Temporarily overrides fog and camera far-clip values: Begin snapshots them and writes values
 * from Calculate, and End writes the snapshot back.
 */
using System;
namespace ShaderEdit; public struct FogValues { public bool Enabled; public int Mode; public float Start,End,Density,FarClip; }
public interface IFogEnvironment { int SceneToken { get; } bool IsValid { get; } FogValues Read(); void Write(FogValues values); }
public sealed class FogRenderOverride {
 private IFogEnvironment environment; private FogValues original; private int sceneToken;
 public void Begin(IFogEnvironment target,string mode) { End(); if(mode=="Default"||!target.IsValid) return; original=target.Read(); sceneToken=target.SceneToken; environment=target; target.Write(Calculate(original,mode)); }
 /// <summary>
 /// The field is cleared before writing, so repeated calls do nothing; nothing is written back once
 /// the camera is gone or the scene has changed.
 /// </summary>
 public void End() { if(environment==null) return; var current=environment; environment=null; if(current.IsValid&&current.SceneToken==sceneToken) current.Write(original); }
 /// <summary>
 /// Example: linear fog (mode 1) with start 10, end 50, density 0.02 and far clip 40 becomes 20,
 /// 100, 0.01 and max(40, 101) = 101.
 /// </summary>
 public static FogValues Calculate(FogValues value,string mode) { if(!value.Enabled) return value; if(mode=="DoubleDistance"){ value.Start*=2; value.End*=2; value.Density*=.5f; value.FarClip=Math.Max(value.FarClip,value.Mode==1?value.End+1:value.FarClip*2);} else if(mode=="Off"){ value.Enabled=false; value.FarClip=Math.Max(value.FarClip,1000);} return value; }
}
