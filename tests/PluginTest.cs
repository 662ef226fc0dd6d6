using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// Engine statics and Harmony patches are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShaderEdit.Tests
{
    /// <summary>
    /// Loads the game's level with the loader's cfg folder in a fresh temporary folder; Load then
    /// creates the plug-in as the loader does.
    /// </summary>
    public abstract class PluginTest : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "shaderedit-" + Guid.NewGuid().ToString("N"));
        protected Plugin plugin;

        protected PluginTest()
        {
            Paths.ConfigPath = folder;
            Level.Load();
        }

        protected string CfgPath => Path.Combine(folder, "local.repo.playervieweffects.cfg");

        protected Plugin Load(string cfg = null)
        {
            if (cfg != null)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(CfgPath, cfg);
            }
            return plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// Runs one frame and returns what the engine drew and logged in it, a line each.
        /// </summary>
        protected static string Frame(params KeyCode[] keys)
        {
            Engine.RunFrame(keys);
            return string.Join("\n", Engine.Printed);
        }

        /// <summary>
        /// The methods patched under the plug-in's Harmony id.
        /// </summary>
        protected static IEnumerable<MethodBase> PatchedByPlugin() =>
            Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("local.repo.playervieweffects.fog-render-order"));

        public void Dispose()
        {
            // Destroys the plug-in, which removes its patches and callbacks.
            SceneManager.LoadScene("Empty");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
