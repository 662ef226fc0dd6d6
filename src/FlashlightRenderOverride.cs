/*
 * Changes the local player's spotlight only while the main camera renders, then puts it back.
 * Begin runs from the global pre-cull callback and End from the post-render callback. They share
 * one snapshot of the touched light with its old angle, range and local rotation, plus a stack of
 * cameras that began while an adjustment was live. Reset drops both; the plugin calls it once per
 * frame and on disable. StowForCrouch stands apart: it filters the crouch flag that the flashlight
 * controller reads each frame.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ShaderEdit
{
    // The official flashlight controller reasserts its selected cone and range
    // every frame. Temporarily apply the additional local beam only for the
    // main first-person camera and restore after that camera renders.
    internal sealed class FlashlightRenderOverride
    {
        // A nested camera render always finishes before its parent. Track the
        // active cameras so the enclosing camera's adjustment can be reapplied.
        private readonly Stack<Camera> cameras = new Stack<Camera>();
        /// <summary>
        /// The light changed by the last Apply, or null when nothing is modified; RestoreLight
        /// writes the old values back only while this still refers to a live light.
        /// </summary>
        private Light light;
        /// <summary>
        /// Each old value is set only when its option changed that property, so RestoreLight writes
        /// back exactly what Apply touched and nothing else.
        /// </summary>
        private float? oldAngle;
        private float? oldRange;
        private Quaternion? oldLocalRotation;

        public void Begin(Camera camera, ModSettings settings)
        {
            // A Post Processing layer may hop through another camera and return
            // to the main pass before this camera finishes. Restore the current
            // modified light first instead of stacking another adjustment.
            RestoreLight();
            Apply(camera, settings);
            // A camera is pushed only when Apply took hold or an enclosing camera is already
            // stacked, so an unrelated top-level camera is never tracked and its End returns at
            // once.
            if (light || cameras.Count > 0) cameras.Push(camera);
        }

        public void End(Camera camera, ModSettings settings)
        {
            // Non-participating cameras also trigger the global callback, so
            // match only the camera that owns the stored snapshot.
            if (cameras.Count == 0 || cameras.Peek() != camera) return;

            RestoreLight();
            cameras.Pop();

            // Reapply the adjustment for an enclosing camera that is still
            // rendering.
            if (cameras.Count > 0) Apply(cameras.Peek(), settings);
        }

        public void Reset()
        {
            // Runs every Update and on disable, so a skipped post-render callback leaves the light
            // modified for at most one frame and never leaves a stale camera on the stack.
            RestoreLight();
            cameras.Clear();
        }

        private void Apply(Camera camera, ModSettings settings)
        {
            // Every early return here leaves light null, so Begin pushes nothing unless an
            // enclosing camera is already stacked.
            if (settings == null || !settings.Enabled.Value) return;
            var angle = settings.BeamAngle.Value;
            var range = settings.BeamRange.Value;
            bool instant = settings.InstantAim.Value;
            if (angle == "Default" && range == "Default" && !instant) return;
            // Only Camera.main gets the wider beam; reflection, UI and other cameras see the
            // game's own light.
            if (!camera || camera != Camera.main) return;

            var controller = FlashlightController.Instance;
            if (!IsLocalFirstPerson(controller)) return;

            var spot = controller.spotlight;
            if (!spot || !spot.isActiveAndEnabled || spot.type != LightType.Spot) return;

            light = spot;
            if (angle != "Default")
            {
                oldAngle = spot.spotAngle;
                // Example: a 50 degree cone with VeryWide becomes 90, while 150 with UltraWide
                // would reach 210 and is clamped to 179, Unity's largest spot angle.
                float add = angle == "Wide" ? 20f : angle == "VeryWide" ? 40f : angle == "UltraWide" ? 60f : 0f;
                spot.spotAngle = Mathf.Min(179f, spot.spotAngle + add);
            }
            if (range != "Default")
            {
                oldRange = spot.range;
                // Any non-Default value other than DoubleDistance triples the range, for example
                // 10 becomes 30.
                spot.range *= range == "DoubleDistance" ? 2f : 3f;
            }
            // Rotate the beam directly instead of turning the entire flashlight
            // and every carried model; this removes visible follow delay.
            if (instant)
            {
                // The local rotation is saved while the world rotation is written, so the restore
                // puts the beam back relative to its parent wherever the parent has moved
                // meanwhile.
                oldLocalRotation = spot.transform.localRotation;
                spot.transform.rotation = camera.transform.rotation;
            }
        }

        /// <summary>
        /// Returns the crouch flag the controller should see. With the option off the input passes
        /// through unchanged; with it on, a crouching local first-person player reports false so
        /// the light stays out, while other controllers or a missing player still report true.
        /// </summary>
        internal static bool StowForCrouch(bool crouching, FlashlightController controller, ModSettings settings)
        {
            if (!crouching || settings == null || !settings.Enabled.Value || !settings.KeepOnWhileCrouching.Value) return crouching;
            return !IsLocalFirstPerson(controller) || !PlayerController.instance;
        }

        /// <summary>
        /// True only for the singleton controller owned by this client's own avatar, not a mirror
        /// copy, not on the layer named Triggers, and not while spectating.
        /// </summary>
        private static bool IsLocalFirstPerson(FlashlightController controller) =>
            controller && controller == FlashlightController.Instance && !controller.mirrorClient &&
            controller.PlayerAvatar && controller.PlayerAvatar == PlayerAvatar.instance &&
            controller.gameObject.layer != LayerMask.NameToLayer("Triggers") && !SemiFunc.IsSpectating();

        /// <summary>
        /// All fields are cleared even when the light was destroyed, so the next Apply starts from
        /// a fresh snapshot, and a second call does nothing further.
        /// </summary>
        private void RestoreLight()
        {
            if (light)
            {
                if (oldAngle.HasValue) light.spotAngle = oldAngle.Value;
                if (oldRange.HasValue) light.range = oldRange.Value;
                if (oldLocalRotation.HasValue) light.transform.localRotation = oldLocalRotation.Value;
            }
            light = null;
            oldAngle = oldRange = null;
            oldLocalRotation = null;
        }
    }
}
