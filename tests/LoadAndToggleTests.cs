/*
 * Checks how the plug-in migrates, rewrites and defaults its cfg file on load, and how the toggle
 * key flips it at runtime. Each test seeds optional cfg text through PluginTest.Load, then reads
 * the rewritten file back from CfgPath or runs frames and inspects what was printed. Expected
 * lines are wrapped in a leading "\n" and a trailing Environment.NewLine, so each key matches only
 * as a whole line of the rewritten file.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ShaderEdit.Tests
{
    public class LoadAndToggleTests : PluginTest
    {
        [Fact]
        public void Load_MigratesEarlierCfgRemovesRetiredKeysAndInstallsThreePatches()
        {
            Load("[General]\nMode = NoBloom\nEnableCycleKey = false\nCycleKey = F9\n\n[Effects]\nGrain = false\n");

            string cfg = File.ReadAllText(CfgPath);
            // EnableCycleKey = false and CycleKey = F9 reappear as EnableHotkey = false and
            // ToggleKey = F9, while Mode = NoBloom turns into ModEnabled = true with the effect
            // switches listed here.
            foreach (string line in new[] { "ModEnabled = true", "EnableHotkey = false", "ToggleKey = F9", "Bloom = false",
                "Vignette = true", "ColorGrading = true", "LensDistortion = true", "ChromaticAberration = false" })
                Assert.Contains("\n" + line + Environment.NewLine, cfg);
            // Mode is matched with its line start and " =" so only that key counts, not other text
            // containing the word.
            foreach (string key in new[] { "\nMode =", "EnableCycleKey", "CycleKey", "Grain" })
                Assert.DoesNotContain(key, cfg);
            Assert.Contains("[Info: ShaderEdit] ShaderEdit 1.1.0 loaded.", Engine.Printed);
            // Names are sorted so the check does not depend on the order in which patches were
            // installed, and it demands exactly these three.
            var patched = PatchedByPlugin().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n);
            Assert.Equal(new[] { "FlashlightController.Update", "PostProcessLayer.OnPreCull", "PostProcessManager.UpdateSettings" }, patched);
        }

        [Fact]
        public void Load_WritesDefaultsWhenCfgIsMissing()
        {
            Load();

            string cfg = File.ReadAllText(CfgPath);
            // Without a cfg file every key is written with its default, including F8 as the toggle
            // key used by the later tests.
            foreach (string line in new[] { "ModEnabled = true", "EnableHotkey = true", "ToggleKey = F8", "Multiplier = 1.5",
                "Distance = DoubleDistance", "BeamAngle = Default", "KeepOnWhileCrouching = false", "Bloom = false", "LensDistortion = true" })
                Assert.Contains("\n" + line + Environment.NewLine, cfg);
        }

        /// <summary>
        /// Each row gives a legacy Mode, the ModEnabled it must produce, and effect lines that must
        /// appear; only "Original" switches the mod off.
        /// </summary>
        [Theory]
        [InlineData("Original", false, "Bloom = true", "Vignette = true", "ColorGrading = true", "ChromaticAberration = false")]
        [InlineData("NoColorGradingAndVignette", true, "Bloom = true", "Vignette = false", "ColorGrading = false", "LensDistortion = true")]
        [InlineData("NoPostProcessingEffects", true, "Bloom = false", "Vignette = false", "LensDistortion = false", "ChromaticAberration = false")]
        public void Load_SeedsModEnabledAndEffectsFromLegacyMode(string mode, bool enabled, params string[] effects)
        {
            Load("[General]\nMode = " + mode + "\n");

            string cfg = File.ReadAllText(CfgPath);
            Assert.Contains("\nModEnabled = " + (enabled ? "true" : "false"), cfg);
            foreach (string line in effects) Assert.Contains("\n" + line + Environment.NewLine, cfg);
        }

        [Fact]
        public void Toggle_F8FlipsModEnabledSavesLogsAndShowsNoticeForFourFrames()
        {
            Load();

            string first = Frame(KeyCode.F8);
            Assert.Contains("[Info: ShaderEdit] Original rendering restored.", first);
            Assert.Contains("ModEnabled = false", File.ReadAllText(CfgPath));
            // The notice is drawn on the key frame and the next three, and is gone on the fifth.
            var shown = new[] { first, Frame(), Frame(), Frame(), Frame() }.Select(f => f.Contains("GUI box: ShaderEdit: Original"));
            Assert.Equal(new[] { true, true, true, true, false }, shown);
            string back = Frame(KeyCode.F8);
            Assert.Contains("[Info: ShaderEdit] Configured effects applied.", back);
            Assert.Contains("GUI box: ShaderEdit: MOD settings applied", back);
        }

        [Fact]
        public void Toggle_F8DoesNothingWhileHotkeyIsDisabled()
        {
            // With the hotkey off, pressing F8 draws no notice and leaves ModEnabled true in the
            // file.
            Load("[General]\nEnableHotkey = false\n");

            string frame = Frame(KeyCode.F8);
            Assert.DoesNotContain("GUI box", frame);
            Assert.Contains("ModEnabled = true", File.ReadAllText(CfgPath));
        }
    }
}
