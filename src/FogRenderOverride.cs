/*
 * Scales or removes scene fog for one camera's render, then undoes the change. Begin snapshots the
 * environment's fog and far clip, writes the values from Calculate and remembers them. End then
 * reverts only the fields that still hold those written values, so changes the game made during
 * the render survive. IFogEnvironment keeps this logic apart from the engine's global fog
 * settings.
 */
using System;
using UnityEngine;

namespace ShaderEdit
{
    public struct FogValues
    {
        public bool Enabled;
        public int Mode;
        public float Start, End, Density, FarClip;
    }

    public interface IFogEnvironment
    {
        /// <summary>
        /// Identifies the active scene; End compares it with the token taken in Begin so an old
        /// scene's fog is never written into a new one.
        /// </summary>
        int SceneToken { get; }
        bool HasCamera { get; }
        float FarClip { get; set; }
        FogValues Read();
        void WriteFog(FogValues values);
    }

    public sealed class FogRenderOverride
    {
        private IFogEnvironment environment;
        private FogValues original;
        private int sceneToken;
        private FogValues applied;

        public void Begin(IFogEnvironment target, string mode)
        {
            // Any earlier override is closed first, so at most one snapshot is live.
            End();
            if (mode == "Default" || !target.HasCamera) return;
            original = target.Read();
            // With fog already off there is nothing to scale, and environment stays null so End
            // does nothing.
            if (!original.Enabled) return;
            applied = Calculate(original, mode);
            sceneToken = target.SceneToken;
            environment = target;
            target.WriteFog(applied);
            if (applied.FarClip != original.FarClip) target.FarClip = applied.FarClip;
        }

        public void End()
        {
            if (environment == null) return;
            var target = environment;
            environment = null;
            if (target.SceneToken == sceneToken)
            {
                var current = target.Read();
                // Each field is compared separately: a value the game changed mid-render no longer
                // equals the applied one and is kept.
                if (current.Enabled == applied.Enabled) current.Enabled = original.Enabled;
                if (current.Start == applied.Start) current.Start = original.Start;
                if (current.End == applied.End) current.End = original.End;
                if (current.Density == applied.Density) current.Density = original.Density;
                target.WriteFog(current);
            }
            // Far clip belongs to the camera, so it is restored outside the scene check, and only
            // if nothing else changed it since Begin.
            if (applied.FarClip != original.FarClip && target.HasCamera && target.FarClip == applied.FarClip)
                target.FarClip = original.FarClip;
        }

        public static FogValues Calculate(FogValues value, string mode)
        {
            if (!value.Enabled) return value;
            float multiplier;
            switch (mode)
            {
                case "DoubleDistance": multiplier = 2f; break;
                case "TripleDistance": multiplier = 3f; break;
                case "QuadrupleDistance": multiplier = 4f; break;
                case "Off":
                    // Off disables fog and raises the far clip to at least 1000, for example 300
                    // becomes 1000.
                    value.Enabled = false;
                    value.FarClip = Math.Max(value.FarClip, 1000f);
                    return value;
                // Default and unknown modes return the input unchanged.
                default: return value;
            }
            value.Start *= multiplier;
            value.End *= multiplier;
            value.Density /= multiplier;
            // Linear fog needs the clip just past the new end, other modes scale the clip.
            // Example: linear 20 to 60 with clip 100, doubled, gives 40 to 120 and clip 121;
            // exponential density 0.02 doubled gives 0.01 and clip 200.
            value.FarClip = Math.Max(value.FarClip, value.Mode == (int)FogMode.Linear ? value.End + 1f : value.FarClip * multiplier);
            return value;
        }
    }
}
