// Stand-in for Unity, written for this project: not Unity's code. Time, input, saved prefs,
// application and the built-in components the scripts use. Nothing is rendered, simulated or heard:
// components keep the state the scripts read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            realtimeSinceStartup += dt;
        }

        internal static void ResetClock()
        {
            time = deltaTime = unscaledDeltaTime = realtimeSinceStartup = 0f;
            timeScale = 1f;
        }
    }

    public enum KeyCode { None, Space, Return, A, D, LeftArrow, RightArrow }

    public static class Input
    {
        static FrameInput current = new FrameInput();

        internal static void Set(FrameInput input) => current = input;

        public static bool anyKeyDown => current.KeysDown.Count > 0 || current.MouseDown;
        public static bool GetKeyDown(KeyCode key) => current.KeysDown.Contains(key);
        /// <summary>
        /// Only button 0 is ever reported; other buttons always give false here, unlike Unity.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && current.MouseDown;
        public static bool GetMouseButtonUp(int button) => button == 0 && current.MouseUp;
        public static Vector3 mousePosition => current.MousePosition;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values; Unity reports the current window or display size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        public static void Quit() => Driver.QuitRequested = true;
    }

    // Kept in a JSON file; Driver sets the path (tests use a temporary one).
    public static class PlayerPrefs
    {
        static string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                          "unity-stand-in", "playerprefs.json");
        static Dictionary<string, int> values;

        internal static string FilePath
        {
            get => path;
            set { path = value; values = null; }
        }

        static Dictionary<string, int> Values => values ??= File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(path))
            : new Dictionary<string, int>();

        public static void SetInt(string key, int value) => Values[key] = value;
        public static int GetInt(string key, int defaultValue) => Values.TryGetValue(key, out int v) ? v : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void DeleteKey(string key) => Values.Remove(key);

        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, JsonSerializer.Serialize(Values));
        }
    }

    public static class RenderSettings
    {
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool allowSceneActivation { get; set; } = true;
        public float progress { get; internal set; }
        public bool isDone { get; internal set; }
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main =>
            Engine.FindAll<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
    }

    public enum LightType { Directional, Point }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Texture : Object { }
    public class Sprite : Object { }

    // Named colours and a texture; rendering itself is not done.
    public class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly HashSet<string> keywords = new HashSet<string>();

        internal Material() { }

        public Material(Material source)
        {
            name = source.name;
            foreach (var kv in source.colors) colors[kv.Key] = kv.Value;
            mainTexture = source.mainTexture;
            keywords.UnionWith(source.keywords);
        }

        internal static Material CreateDefault()
        {
            var m = new Material { name = "Default-Material" };
            m.colors["_Color"] = Color.white;
            m.colors["_EmissionColor"] = Color.black;
            return m;
        }

        public Texture mainTexture { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string property) => colors.ContainsKey(property);
        public Color GetColor(string property) => colors.TryGetValue(property, out var c) ? c : Color.clear;
        public void SetColor(string property, Color value) => colors[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        Material instance;

        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public int sortingLayerID { get; set; }
        public int sortingOrder { get; set; }

        // A per-renderer copy, made on first use, as Unity's Renderer.material.
        public Material material
        {
            get
            {
                if (instance == null && sharedMaterial != null)
                {
                    instance = new Material(sharedMaterial) { name = sharedMaterial.name + " (Instance)" };
                    sharedMaterial = instance;
                }
                return instance;
            }
            set { instance = value; sharedMaterial = value; }
        }

        internal override Component CloneFor(GameObject go)
        {
            var r = (Renderer)base.CloneFor(go);
            r.instance = null;
            return r;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float height { get; set; } = 2f;

        public void Move(Vector3 motion)
        {
            // Moves by the full motion with no collision and returns nothing; Unity's Move stops
            // at colliders, slides along them and returns CollisionFlags.
            if (enabled) transform.position += motion;
        }
    }

    public class AnimatorControllerParameter
    {
        public string name;
    }

    public class Animator : Behaviour
    {
        readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public bool applyRootMotion { get; set; }
        public AnimatorControllerParameter[] parameters => bools.Keys.Select(k => new AnimatorControllerParameter { name = k }).ToArray();
        public bool GetBool(string name) => bools.TryGetValue(name, out var b) && b;
        /// <summary>
        /// A name becomes a parameter once it is set, so parameters lists only the names set so
        /// far; Unity's parameters come from the controller asset, and an unknown name gives a
        /// warning and is not stored.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    // Plays in time only: isPlaying holds from Play until Stop or until the clip's length has passed.
    public class AudioSource : Behaviour
    {
        float startedAt;
        bool playing;
        float oneShotUntil = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying
        {
            get
            {
                float now = Time.realtimeSinceStartup;
                if (now < oneShotUntil) return true;
                if (playing && !loop && clip != null && now - startedAt >= clip.length) playing = false;
                return playing;
            }
        }

        public void Play()
        {
            if (clip == null) return;
            playing = true;
            startedAt = Time.realtimeSinceStartup;
        }

        public void Stop()
        {
            playing = false;
            oneShotUntil = float.NegativeInfinity;
        }

        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot != null) oneShotUntil = Math.Max(oneShotUntil, Time.realtimeSinceStartup + oneShot.length);
        }

        internal override Component CloneFor(GameObject go)
        {
            var a = (AudioSource)base.CloneFor(go);
            a.Stop();
            return a;
        }
    }
}
