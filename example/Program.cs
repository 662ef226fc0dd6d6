/*
 * The host's part, as the loader and the game play it: loads the game's stand-in level, adds the
 * plug-in to a new GameObject as the loader does, then runs one frame for each line of standard
 * input. The words on a line are the keys pressed in that frame (F8), or crouch: the local player
 * crouches during that frame. At the end of input the plug-in is destroyed, as when the game
 * quits, and one more frame runs. After each frame a line shows the scene's own fog, far clip and
 * flashlight.
 */
using System;
using System.Linq;
using UnityEngine;
using static System.FormattableString;

Level.Load();
var plugin = new GameObject("BepInEx_Manager").AddComponent<ShaderEdit.Plugin>();
int frame = 0;
for (string line; (line = Console.ReadLine()) != null;) RunFrame(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
UnityEngine.Object.Destroy(plugin);
RunFrame(new string[0]);

void RunFrame(string[] words)
{
    Console.WriteLine($"-- frame {++frame}: {string.Join(" ", words)}");
    PlayerAvatar.instance.isCrouching = words.Contains("crouch");
    Engine.RunFrame(words.Where(w => w != "crouch").Select(w => Enum.Parse<KeyCode>(w, true)).ToArray());
    PlayerAvatar.instance.isCrouching = false;
    var light = FlashlightController.Instance.spotlight;
    Console.WriteLine(Invariant($"scene: {RenderSettings.Describe()}, far clip {Camera.main.farClipPlane}, flashlight {(light.enabled ? "on" : "off")} {light}"));
}
