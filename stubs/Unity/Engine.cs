// Stand-in for the rest of the Unity engine the plug-in touches: Time, Input, Cursor, Screen,
// Debug, Application, SystemInfo, renderers and materials, sprites and textures, canvases, and
// AssetBundle (which reads the plain-text placeholder bundle the plug-in ships).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = PlayerLoop.FrameTime;

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            unscaledTime += dt;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> next = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);

        /// <summary>The host presses a key: it reads as down during the next frame.</summary>
        public static void PressKey(KeyCode key) => next.Add(key);

        internal static void BeginFrame()
        {
            pressed.Clear();
            pressed.UnionWith(next);
            next.Clear();
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>Logs go to the standard error stream, so the host's standard output shows only what the player sees.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine("[Info   :   Unity] " + message);
        public static void LogWarning(object message) => Console.Error.WriteLine("[Warning:   Unity] " + message);
        public static void LogError(object message) => Console.Error.WriteLine("[Error  :   Unity] " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("[Error  :   Unity] " + exception);
    }

    public static class Application
    {
        /// <summary>Setting BRC_PERSISTENT_DATA; by default a folder beside the host program.</summary>
        public static string persistentDataPath => Environment.GetEnvironmentVariable("BRC_PERSISTENT_DATA") is string path && path.Length > 0
            ? path
            : Path.Combine(AppContext.BaseDirectory, "persistent");
    }

    public static class SystemInfo
    {
        /// <summary>Setting BRC_DEVICE_ID; by default a hash of the machine's name, the same at every start.</summary>
        public static string deviceUniqueIdentifier => Environment.GetEnvironmentVariable("BRC_DEVICE_ID") is string id && id.Length > 0
            ? id
            : Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Environment.MachineName))).ToLowerInvariant();
    }

    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Material : Object
    {
        public Color color { get; set; } = Color.white;

        public Material(string name) => this.name = name;
    }

    public class Renderer : Component
    {
        public Material[] materials { get; set; } = new Material[0];

        internal override Component CloneFor(GameObject owner)
        {
            Renderer clone = (Renderer)base.CloneFor(owner);
            // Like Unity's instanced materials: a copy gets its own, named with " (Instance)".
            clone.materials = materials.Select(m => new Material(m.name + " (Instance)") { color = m.color }).ToArray();
            return clone;
        }
    }

    public class Texture2D : Object
    {
        private readonly Color[] pixels;
        public int width { get; }
        public int height { get; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    /// <summary>
    /// Reads a plain-text bundle: one asset a line, "GameObject NAME [MATERIAL, ...]" (a blank object
    /// with a Renderer holding those materials) or "Sprite NAME"; lines starting with # are comments.
    /// </summary>
    public sealed class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            AssetBundle bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (string line in File.ReadAllLines(path))
            {
                string[] parts = line.Trim().Split(new[] { ' ', '\t' }, 3, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2 || parts[0].StartsWith("#")) continue;
                if (parts[0] == "Sprite")
                {
                    bundle.assets.Add(new Sprite { name = parts[1] });
                }
                else if (parts[0] == "GameObject")
                {
                    GameObject go = GameObject.CreateAsset(parts[1]);
                    if (parts.Length > 2)
                        go.AddComponent<Renderer>().materials = parts[2].Split(',').Select(m => new Material(m.Trim())).ToArray();
                    bundle.assets.Add(go);
                }
            }
            return bundle;
        }

        public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().ToArray();

        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
    }
}
