using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ShaderEdit.Tests
{
    public class FlashlightAndUnloadTests : PluginTest
    {
        /// <summary>
        /// The level's beam is 50 degrees and 10 long; with these options the main camera's draw
        /// shows 90 degrees and range 30, three times 10.
        /// </summary>
        private const string BeamCfg = "[Flashlight]\nBeamAngle = VeryWide\nRange = TripleDistance\nInstantAim = true\nKeepOnWhileCrouching = true\n";
        private static Light Spotlight => FlashlightController.Instance.spotlight;

        /// <summary>
        /// FlashlightController.Update reads isCrouching during the frame, so the flag is set for
        /// just this one frame and cleared after it, leaving later frames upright.
        /// </summary>
        private static string CrouchFrame()
        {
            PlayerAvatar.instance.isCrouching = true;
            string frame = Frame();
            PlayerAvatar.instance.isCrouching = false;
            return frame;
        }

        [Fact]
        public void Beam_WidensLengthensAndAimsTheSpotlightOnlyWhileTheMainCameraRenders()
        {
            // Taken before loading, so the check after the frame can show the aim was put back on
            // the hand's own local rotation.
            var localRotation = Spotlight.transform.localRotation;
            Load(BeamCfg);

            // InstantAim makes the light's world rotation equal the main camera's while that
            // camera draws.
            Assert.Contains($"light Spot 90 deg range 30 rotation {Camera.main.transform.rotation}", Frame());
            // Once the frame ends, angle, range and local rotation are the scene's own again, so
            // the game's own code never sees the widened beam.
            Assert.Equal((50f, 10f, localRotation), (Spotlight.spotAngle, Spotlight.range, Spotlight.transform.localRotation));
            // F8 turns the mod off, so the draw shows the scene's 50 degrees, range 10 and the
            // hand's own rotation.
            Assert.Contains($"light Spot 50 deg range 10 rotation {Spotlight.transform.rotation}", Frame(KeyCode.F8));
        }

        [Fact]
        public void Beam_UltraWideStopsAt179Degrees()
        {
            // FlashlightController.Update copies this onto the spotlight each frame, so the
            // widening starts from 150, and the result is held at 179 degrees.
            FlashlightController.Instance.spotAngle = 150f;
            Load("[Flashlight]\nBeamAngle = UltraWide\n");

            Assert.Contains("light Spot 179 deg range 10", Frame());
        }

        [Fact]
        public void Beam_IsReappliedForTheEnclosingCameraWhenANestedCameraEnds()
        {
            Load(BeamCfg);
            // Disabled so the frame loop never renders it on its own and Camera.main never picks
            // it; Render itself does not check enabled, so the callback can still draw it.
            var nested = new GameObject("Nested Camera").AddComponent<Camera>();
            nested.enabled = false;
            // Draws the nested camera from inside the main camera's pre-cull, after the beam has
            // been widened, so its draw must show the scene's 50 degrees and the main draw the
            // widened 90.
            Camera.CameraCallback renderNested = c => { if (c == Camera.main) nested.Render(); };
            Camera.onPreCull += renderNested;
            try
            {
                var lines = Frame().Split('\n');
                Assert.Contains("light Spot 50 deg", lines.Single(l => l.StartsWith("draw Nested Camera")));
                Assert.Contains("light Spot 90 deg", lines.Single(l => l.StartsWith("draw Main Camera")));
            }
            finally
            {
                // onPreCull is static, so the callback is taken off even when an assertion fails,
                // keeping it out of later tests.
                Camera.onPreCull -= renderNested;
            }
        }

        [Fact]
        public void Crouch_KeepsTheLightOutOnlyWithTheOptionOnAndTheModOn()
        {
            Load("[Flashlight]\nKeepOnWhileCrouching = true\n");

            // With the option on and the mod on, the lit spotlight still shows in the draw line
            // while crouching.
            Assert.Contains("light Spot", CrouchFrame());
            Assert.True(Spotlight.enabled);
            // Turns the mod off; crouching then stows the light as the scene does.
            Frame(KeyCode.F8);
            Assert.DoesNotContain("light Spot", CrouchFrame());
            Assert.False(Spotlight.enabled);
        }

        [Fact]
        public void Crouch_StowsTheLightWithTheOptionOff()
        {
            // No cfg, so KeepOnWhileCrouching keeps its default and the scene's crouch behaviour
            // holds.
            Load();

            CrouchFrame();
            Assert.False(Spotlight.enabled);
        }

        /// <summary>
        /// Each case sets one of the two conditions alone; either must stow the light even with
        /// KeepOnWhileCrouching on.
        /// </summary>
        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void Crouch_StowsTheLightOfAMirrorCopyOrWhileSpectating(bool mirror, bool spectating)
        {
            Load("[Flashlight]\nKeepOnWhileCrouching = true\n");
            FlashlightController.Instance.mirrorClient = mirror;
            PlayerAvatar.instance.isSpectating = spectating;

            CrouchFrame();
            Assert.False(Spotlight.enabled);
        }

        [Fact]
        public void CrouchPatch_RefusesCodeWithoutExactlyOneCrouchCheckBeforeABranchIfTrue()
        {
            // Invoked with DoNotWrapExceptions so Assert.Throws sees the InvalidOperationException
            // itself and not a TargetInvocationException.
            var transpiler = typeof(Plugin).GetMethod("PatchFlashlightCrouch", BindingFlags.NonPublic | BindingFlags.Static);
            var load = new CodeInstruction(OpCodes.Ldfld, AccessTools.Field(typeof(PlayerAvatar), "isCrouching"));
            var branch = new CodeInstruction(OpCodes.Brtrue_S, null);
            var nop = new CodeInstruction(OpCodes.Nop);
            // Three refused shapes: no crouch load, a load not right before the branch, and two
            // load-and-branch pairs.
            foreach (var code in new[] { new[] { nop, branch }, new[] { load, nop, branch }, new[] { load, branch, load, branch } })
                Assert.Throws<InvalidOperationException>(() =>
                    transpiler.Invoke(null, BindingFlags.DoNotWrapExceptions, null, new object[] { code.ToList() }, null));
        }

        [Fact]
        public void Unload_DestroyRemovesThePatchesAndLeavesTheScenesOwnRendering()
        {
            Load(BeamCfg);
            Frame();

            // Destroy sends OnDisable, then OnDestroy, as when the game quits.
            UnityEngine.Object.Destroy(plugin);

            Assert.Empty(PatchedByPlugin());
            // These are the values Level.Load sets: fog 20/60 at density 0.02, far clip 100 and
            // the 50-degree, range 10 beam.
            Assert.Contains("draw Main Camera: fog on Linear 20/60 density 0.02, far clip 100, light Spot 50 deg range 10", Frame());
            CrouchFrame();
            Assert.False(Spotlight.enabled);
        }

        [Fact]
        public void Unload_DisablingLeavesFogLightAndCrouchAloneAndEnablingResumes()
        {
            Load(BeamCfg);

            // Disabling leaves the component alive; the frame must still show the scene's own fog,
            // far clip and beam, and crouching must stow the light.
            plugin.enabled = false;
            Assert.Contains("draw Main Camera: fog on Linear 20/60 density 0.02, far clip 100, light Spot 50 deg range 10", Frame());
            CrouchFrame();
            Assert.False(Spotlight.enabled);
            plugin.enabled = true;
            // Enabling again brings the edits back: fog distances doubled from 20/60 to 40/120,
            // density halved from 0.02 to 0.01, and the 90-degree, range 30 beam.
            Assert.Contains("draw Main Camera: fog on Linear 40/120 density 0.01, far clip 121, light Spot 90 deg range 30", Frame());
        }
    }
}
