// Stand-in for the Unity engine (UnityEngine): logging, scenes, JSON, random numbers and the
// rendering objects, kept as plain data (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public bool isLoaded { get; internal set; }
        public bool IsValid() => !string.IsNullOrEmpty(name);
    }

    public static class SceneManager
    {
        static Scene _active = new Scene { name = "", isLoaded = false };
        static readonly List<Scene> _loaded = new List<Scene>();

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => _active;
        public static Scene GetSceneByName(string name) => _loaded.Find(s => s.name == name);

        /// <summary>Loads a scene as a single load does: the previous scene's objects (all but those
        /// kept by DontDestroyOnLoad) are destroyed, then sceneLoaded is raised.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, null);

        /// <summary>Host side: a single load whose scene objects are made by buildScene (their Awake runs
        /// before sceneLoaded, as for objects saved in a scene).</summary>
        public static void LoadScene(string sceneName, Action buildScene)
        {
            // Unlike Unity, where a scene load finishes only on the next frame, this stub destroys
            // the old scene's objects, builds the new one and raises sceneLoaded at once, inside
            // the call.
            Simulation.DestroySceneObjects();
            _loaded.Clear();
            _active = new Scene { name = sceneName, isLoaded = true };
            _loaded.Add(_active);
            buildScene?.Invoke();
            sceneLoaded?.Invoke(_active, LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        internal static void Raise(string message, string stack, LogType type) => logMessageReceived?.Invoke(message, stack, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message?.ToString() ?? "Null", "", LogType.Log);
        public static void LogWarning(object message) => Application.Raise(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Application.Raise(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) => Application.Raise(exception?.GetType().Name + ": " + exception?.Message, exception?.StackTrace ?? "", LogType.Exception);
    }

    public static class JsonUtility
    {
        /// <summary>
        /// These options also write and read public properties with getters and setters, which
        /// Unity's JsonUtility never serializes; it handles only public fields and fields marked
        /// for serialization.
        /// </summary>
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true };
        static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions { IncludeFields = true, IgnoreReadOnlyProperties = true, WriteIndented = true };

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Options);
        public static T FromJson<T>(string json) => string.IsNullOrEmpty(json) ? default : JsonSerializer.Deserialize<T>(json, Options);
    }

    public static class Random
    {
        static System.Random _rng = new System.Random(1234);
        public static void InitState(int seed) => _rng = new System.Random(seed);
        public static float value => (float)_rng.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);
        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * Mathf.PI * 2f, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }
    }

    public static class LayerMask
    {
        static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "FG_Critical", "BG_Critical", "Unoccluded", "Unpixelated" };
        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { ARGB32 = 5, RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>A texture as an array of pixels; LoadImage reads a PNG's size and, for 8-bit RGBA or RGB
    /// images, its pixels.</summary>
    public class Texture2D : Texture
    {
        Color32[] _pixels;
        public TextureFormat format { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        public void SetPixels32(int x, int y, int blockWidth, int blockHeight, Color32[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    if (x + i < width && y + j < height) _pixels[(y + j) * width + x + i] = colors[j * blockWidth + i];
        }
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        public bool LoadImage(byte[] data)
        {
            var png = Png.Decode(data);
            if (png == null) return false;
            width = png.Value.w;
            height = png.Value.h;
            _pixels = png.Value.pixels;
            return true;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, float> Globals = new Dictionary<string, float>();
        /// <summary>
        /// Any name gives a new shader in this stub, while Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalFloat(string name, float value) => Globals[name] = value;
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            mainTexture = source.mainTexture;
            name = source.name;
            foreach (var kv in source._floats) _floats[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public Color color { get; set; } = Color.white;
        public void SetFloat(string key, float value) => _floats[key] = value;
        public float GetFloat(string key) => _floats.TryGetValue(key, out var v) ? v : 0f;
        public void SetTexture(string key, Texture value) { if (key == "_MainTex") mainTexture = value; }
        public void SetColor(string key, Color value) { if (key == "_Color") color = value; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        /// <summary>
        /// Returns the shared material itself, unlike Unity, whose getter gives the renderer its
        /// own copy on first use.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => new[] { sharedMaterial }; set => sharedMaterial = value.Length > 0 ? value[0] : null; }
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        public int sortingOrder { get; set; }
    }

    public class MeshRenderer : Renderer { }

    public class Camera : Behaviour
    {
        public static Camera main { get; set; }
        public float orthographicSize { get; set; } = 8.4375f;
        /// <summary>
        /// ScreenToWorldPoint only divides by 16, ignoring the camera's position and size as Unity
        /// uses them, and ScreenToViewportPoint assumes a 480 by 270 screen instead of the real
        /// one.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position) => new Vector3(position.x / 16f, position.y / 16f, position.z);
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / 480f, position.y / 270f, position.z);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = Color.white;
            // Only # with 6 or 8 hex digits parses here; Unity also accepts 3 or 4 digit forms and
            // color names such as red.
            if (string.IsNullOrEmpty(htmlString) || htmlString[0] != '#') return false;
            var hex = htmlString.Substring(1);
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color32((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
            return true;
        }
        public static string ToHtmlStringRGB(Color c)
        {
            Color32 c32 = c;
            return c32.r.ToString("X2") + c32.g.ToString("X2") + c32.b.ToString("X2");
        }
    }
}
