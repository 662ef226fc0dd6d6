/*
 * Checks the per-frame rendering changes: fog is rescaled for the main camera only while it draws,
 * screen effects are switched off without touching the level's profile, and auto exposure is
 * scaled by the brightness multiplier. The level's main camera starts with linear fog 20/60,
 * density 0.02 and far clip 100, which the assertions expect back after each frame.
 * FogRenderOverride is also tested directly, through its Calculate function and through Begin/End
 * against a fake fog environment.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace ShaderEdit.Tests
{
    public class RenderTests : PluginTest
    {
        /// <summary>
        /// Printed when the mod is toggled off with F8 and every effect shows its profile state.
        /// </summary>
        private const string AllEffectsOn = "Bloom on Vignette on ColorGrading on LensDistortion on ChromaticAberration on";

        [Fact]
        public void Fog_DoubleDistanceScalesTheMainCameraRenderOnlyAndLogsOnce()
        {
            Load();

            string first = Frame();
            // DoubleDistance doubles 20/60 to 40/120, halves density 0.02 to 0.01, and sets far
            // clip to the new end plus one, 121.
            Assert.Contains("draw Main Camera: fog on Linear 40/120 density 0.01, far clip 121", first);
            Assert.Contains("Fog DoubleDistance prepared before post-processing: start/end 20/60 -> 40/120, fog True -> True, far clip 100 -> 121.", first);
            // After the frame the scene's fog and the camera clip are back to the level's values.
            Assert.Equal((true, 20f, 60f, 0.02f, 100f), (RenderSettings.fog, RenderSettings.fogStartDistance,
                RenderSettings.fogEndDistance, RenderSettings.fogDensity, Camera.main.farClipPlane));
            // The "prepared" log line appears only on the first frame.
            Assert.DoesNotContain("prepared", Frame());
            Assert.Contains("draw Main Camera: fog on Linear 20/60 density 0.02, far clip 100", Frame(KeyCode.F8));
        }

        [Fact]
        public void Fog_OffGoesThroughCameraPreCullWhenTheLayerIsDisabled()
        {
            Load("[Fog]\nDistance = Off\n");
            // With the layer disabled, the override has to run from the camera's pre-cull instead;
            // Off draws with fog disabled and clip 1000, then restores.
            Camera.main.GetComponent<PostProcessLayer>().enabled = false;

            Assert.Contains("draw Main Camera: fog off Linear 20/60 density 0.02, far clip 1000", Frame());
            Assert.Equal((true, 100f), (RenderSettings.fog, Camera.main.farClipPlane));
        }

        [Fact]
        public void ScreenEffects_OffSwitchesDisableTheBlendedCopyNeverTheProfile()
        {
            Load();

            Assert.Contains("Bloom off Vignette off ColorGrading off LensDistortion on ChromaticAberration off", Frame());
            // Effects are hidden in the blended copy only; every setting in the level profile
            // stays enabled.
            Assert.All(Level.Volume.profile.settings, s => Assert.True(s.enabled.value));
            Assert.Contains(AllEffectsOn, Frame(KeyCode.F8));
        }

        [Fact]
        public void Brightness_ScalesTheMainCameraKeyOnEveryFrameWithoutCompounding()
        {
            Load();
            var other = new GameObject("Second Camera");
            other.AddComponent<Camera>();
            other.AddComponent<PostProcessLayer>();

            // Two frames prove no compounding: the default multiplier 1.5 turns key 0.18 into 0.27
            // each time, not 0.405 on the second frame, and the second camera keeps 0.18.
            for (int i = 0; i < 2; i++)
            {
                var lines = Frame().Split('\n');
                Assert.Contains("AutoExposure on key 0.27 Progressive", lines.Single(l => l.StartsWith("draw Main Camera")));
                Assert.Contains("AutoExposure on key 0.18 Progressive", lines.Single(l => l.StartsWith("draw Second Camera")));
            }
        }

        [Fact]
        public void Brightness_SetsAFixedExposureWhereTheLevelHasAutoExposureOff()
        {
            // Auto exposure is switched off in the level before loading, so the plug-in enables it
            // with key 1.5, fixed mode and luminance 0/0.
            Level.Volume.profile.settings.OfType<AutoExposure>().Single().enabled.value = false;
            Load();

            Assert.Contains("AutoExposure on key 1.5 Fixed luminance 0/0", Frame());
        }

        [Fact]
        public void Brightness_MultiplierOneLeavesTheExposureAlone()
        {
            Load("[Brightness]\nMultiplier = 1.0\n");

            Assert.Contains("AutoExposure on key 0.18 Progressive", Frame());
        }

        /// <summary>
        /// Triple gives 60/180, density 0.02/3 and clip end+1 = 181; Quadruple on exponential fog
        /// gives 80/240, density 0.005 and clip 100×4 = 400; Off disables fog with clip 1000;
        /// Default leaves everything unchanged.
        /// </summary>
        [Theory]
        [InlineData("TripleDistance", FogMode.Linear, true, 60f, 180f, 0.02f / 3f, 181f)]
        [InlineData("QuadrupleDistance", FogMode.Exponential, true, 80f, 240f, 0.005f, 400f)]
        [InlineData("Off", FogMode.Linear, false, 20f, 60f, 0.02f, 1000f)]
        [InlineData("Default", FogMode.Linear, true, 20f, 60f, 0.02f, 100f)]
        public void FogCalculate_ScalesByModeWithTheClipPastLinearFog(string mode, FogMode fogMode, bool enabled, float start, float end, float density, float clip)
        {
            var fog = new FogValues { Enabled = true, Mode = (int)fogMode, Start = 20f, End = 60f, Density = 0.02f, FarClip = 100f };

            var result = FogRenderOverride.Calculate(fog, mode);

            Assert.Equal((enabled, start, end, density, clip), (result.Enabled, result.Start, result.End, result.Density, result.FarClip));
        }

        [Fact]
        public void FogEnd_KeepsWhatTheGameChangedAndWritesNothingIntoAnotherScene()
        {
            var scene = new FakeFog();
            var fogOverride = new FogRenderOverride();
            fogOverride.Begin(scene, "DoubleDistance");
            // The game moves the end to 70 between Begin and End, so End keeps 70 while restoring
            // the start to 20.
            scene.Fog.End = 70f;
            fogOverride.End();
            Assert.Equal((20f, 70f, 0.02f, 100f), (scene.Fog.Start, scene.Fog.End, scene.Fog.Density, scene.Fog.FarClip));

            fogOverride.Begin(scene, "DoubleDistance");
            // Changing the token marks a different scene, so End leaves the values Begin wrote,
            // 20/70 doubled to 40/140.
            scene.SceneToken = 2;
            fogOverride.End();
            Assert.Equal((40f, 140f, 100f), (scene.Fog.Start, scene.Fog.End, scene.Fog.FarClip));
        }

        /// <summary>
        /// SceneToken starts at 1 so a test can switch scenes by changing it.
        /// </summary>
        private sealed class FakeFog : IFogEnvironment
        {
            public FogValues Fog = new FogValues { Enabled = true, Mode = (int)FogMode.Linear, Start = 20f, End = 60f, Density = 0.02f, FarClip = 100f };
            public int SceneToken { get; set; } = 1;
            public bool HasCamera => true;
            public float FarClip { get => Fog.FarClip; set => Fog.FarClip = value; }
            public FogValues Read() => Fog;
            /// <summary>
            /// Only the enabled flag, start, end and density are taken from the written values;
            /// mode and far clip stay as stored, so the clip changes only through the FarClip
            /// setter.
            /// </summary>
            public void WriteFog(FogValues values) => Fog = new FogValues { Enabled = values.Enabled, Mode = Fog.Mode, Start = values.Start, End = values.End, Density = values.Density, FarClip = Fog.FarClip };
        }
    }
}
