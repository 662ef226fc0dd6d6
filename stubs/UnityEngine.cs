/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.SceneManagement): a plain replacement
 * that lets the plug-in run outside the game, with only the members the plug-in, the other
 * stand-ins and the host call. Messages (Awake, OnEnable, Update, OnPreCull, OnGUI, OnDisable,
 * OnDestroy) are methods found by name, as the engine does. The host drives frames through
 * Engine.RunFrame; the stand-in "draws" by printing one line a camera render or GUI box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.Rendering.PostProcessing;
using UnityEngine.SceneManagement;
using static System.FormattableString;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        /// <summary>
        /// False for a null or destroyed object, as in the engine.
        /// </summary>
        public static implicit operator bool(Object obj) => obj is not null && !obj.destroyed;

        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is Behaviour behaviour)
            {
                if (behaviour.enabled) behaviour.Send("OnDisable");
                behaviour.Send("OnDestroy");
                Behaviour.live.Remove(behaviour);
            }
            obj.destroyed = true;
        }
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Runs Awake, then OnEnable, on a new behaviour.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                Behaviour.live.Add(behaviour);
                behaviour.Send("Awake");
                if (behaviour.enabled) behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault(c => c);
        internal IEnumerable<Behaviour> Behaviours => components.OfType<Behaviour>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Every behaviour of the scene that is not destroyed, in the order they were added.
        /// </summary>
        internal static readonly List<Behaviour> live = new List<Behaviour>();
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this) Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => this && isEnabled;

        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        public Transform parent { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        /// <summary>
        /// The world rotation: the parent's rotation times the local one.
        /// </summary>
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>
        /// Degrees about z, then x, then y, as the engine turns.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z) => Turn(0f, 1f, 0f, y) * Turn(1f, 0f, 0f, x) * Turn(0f, 0f, 1f, z);

        private static Quaternion Turn(float ax, float ay, float az, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float sin = (float)Math.Sin(half);
            return new Quaternion(ax * sin, ay * sin, az * sin, (float)Math.Cos(half));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public override string ToString() => Invariant($"({x:F3}, {y:F3}, {z:F3}, {w:F3})");
    }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;
        public float farClipPlane = 1000f;

        /// <summary>
        /// The first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => live.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");

        /// <summary>
        /// Pre-cull callback, OnPreCull on the camera's behaviours, one printed draw line, then the
        /// post-render callback.
        /// </summary>
        public void Render()
        {
            onPreCull?.Invoke(this);
            Engine.SendAll(gameObject.Behaviours, "OnPreCull");
            var text = new StringBuilder(Invariant($"draw {name}: {RenderSettings.Describe()}, far clip {farClipPlane}"));
            foreach (var light in live.OfType<Light>())
                if (light.isActiveAndEnabled) text.Append(", light ").Append(light.ToString());
            var layer = GetComponent<PostProcessLayer>();
            if (layer && layer.isActiveAndEnabled) text.Append(", ").Append(layer.Describe());
            Engine.Print(text.ToString());
            onPostRender?.Invoke(this);
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2 }

    public sealed class Light : Behaviour
    {
        public LightType type;
        public float spotAngle = 30f;
        public float range = 10f;

        public override string ToString() => Invariant($"{type} {spotAngle} deg range {range} rotation {transform.rotation}");
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog;
        public static FogMode fogMode;
        public static float fogStartDistance;
        public static float fogEndDistance;
        public static float fogDensity;

        public static string Describe() =>
            Invariant($"fog {(fog ? "on" : "off")} {fogMode} {fogStartDistance}/{fogEndDistance} density {fogDensity}");
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Input
    {
        internal static HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class GUI
    {
        public static void Box(Rect position, string text) => Engine.Print("GUI box: " + text);
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => a < b ? a : b;
    }

    public static class LayerMask
    {
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Water", "UI", "Player", "Triggers" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    /// <summary>
    /// The engine's frame loop, which the host drives, and the one place the stand-in prints.
    /// </summary>
    public static class Engine
    {
        /// <summary>
        /// What was printed since the current frame, or the last scene load, began.
        /// </summary>
        public static readonly List<string> Printed = new List<string>();

        public static void Print(string line)
        {
            Printed.Add(line);
            Console.WriteLine(line);
        }

        /// <summary>
        /// Update on every enabled behaviour, a render of every enabled camera, then OnGUI, with the
        /// given keys down; unscaled time then moves on one second.
        /// </summary>
        public static void RunFrame(params KeyCode[] keys)
        {
            Printed.Clear();
            Input.pressed = new HashSet<KeyCode>(keys);
            SendAll(Behaviour.live, "Update");
            foreach (var camera in Behaviour.live.OfType<Camera>().ToArray())
                if (camera.isActiveAndEnabled) camera.Render();
            SendAll(Behaviour.live, "OnGUI");
            Input.pressed.Clear();
            Time.unscaledTime += 1f;
        }

        /// <summary>
        /// Sends the message to each of the behaviours that is enabled when its turn comes.
        /// </summary>
        internal static void SendAll(IEnumerable<Behaviour> behaviours, string message)
        {
            foreach (var behaviour in behaviours.ToArray())
                if (behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene active;

        public static Scene GetActiveScene() => active;

        /// <summary>
        /// Destroys every object of the scene and makes a new, empty, active scene.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (var behaviour in Behaviour.live.ToArray()) Object.Destroy(behaviour);
            active = new Scene { handle = active.handle + 1 };
            Engine.Printed.Clear();
        }
    }
}
