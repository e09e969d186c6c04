// Stand-in for Unity, written for this project: not Unity's code. Driver is this stand-in's own
// API (not Unity's): the host and the tests register scenes and run frames with it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The input of one frame, as a player gives it.
    public class FrameInput
    {
        public List<KeyCode> KeysDown = new List<KeyCode>();
        public bool MouseDown, MouseUp;
        public Vector2 MousePosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
    }

    public static class Driver
    {
        public static readonly List<string> Logs = new List<string>();
        public static event Action<string> LogWritten;
        public static bool QuitRequested { get; internal set; }
        public static string SceneName => SceneManager.activeName;

        // Where PlayerPrefs are kept; tests point it at a temporary file.
        public static string PlayerPrefsPath { get => PlayerPrefs.FilePath; set => PlayerPrefs.FilePath = value; }

        internal static void Write(string level, object message)
        {
            string line = level == "Log" ? $"{message}" : $"{level}: {message}";
            Logs.Add(line);
            LogWritten?.Invoke(line);
        }

        // A scene builder creates the scene's objects; they awake after it returns, as a loaded scene does.
        public static void RegisterScene(string name, Action build) => SceneManager.builders[name] = build;

        // Loads the first scene at once.
        public static void Start(string scene)
        {
            SceneManager.LoadScene(scene);
            SceneManager.SwitchIfPending();
        }

        public static void Frame(float deltaTime, FrameInput input = null)
        {
            Time.Advance(deltaTime);
            Input.Set(input ?? new FrameInput());
            Engine.Frame();
            Input.Set(new FrameInput { MousePosition = Input.mousePosition });
        }

        // Runs frames of deltaTime until the given time has passed.
        public static void Run(float seconds, float deltaTime = 1f / 60f)
        {
            int frames = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4));
            for (int i = 0; i < frames && !QuitRequested; i++) Frame(deltaTime);
        }

        public static List<T> FindAll<T>() => Engine.FindAll<T>().ToList();

        public static Material CreateMaterial(string name, Color color)
        {
            var m = Material.CreateDefault();
            m.name = name;
            m.color = color;
            return m;
        }

        public static Sprite CreateSprite(string name) => new Sprite { name = name };

        // Destroys every object and starts time, input and logs anew; registered scenes stay.
        public static void Reset()
        {
            Engine.DestroyAll();
            SceneManager.Clear();
            Time.ResetClock();
            Input.Set(new FrameInput());
            Logs.Clear();
            QuitRequested = false;
            RenderSettings.ambientLight = new Color(0.2f, 0.2f, 0.2f);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        /// <summary>
        /// This Scene carries only a name, whereas Unity's Scene also exposes members such as
        /// buildIndex, path and isLoaded.
        /// </summary>
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        internal static string activeName;
        static string pendingName;
        static AsyncOperation pendingOp;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        public static void LoadScene(string sceneName)
        {
            if (!Known(sceneName)) return;
            pendingName = sceneName;
            pendingOp = null;
        }

        /// <summary>
        /// The mode is ignored: every load replaces the old scene and sceneLoaded always reports
        /// Single, whereas Unity's Additive mode keeps the open scenes and adds the new one.
        /// </summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!Known(sceneName)) return null;
            pendingName = sceneName;
            pendingOp = new AsyncOperation();
            return pendingOp;
        }

        static bool Known(string sceneName)
        {
            if (sceneName != null && builders.ContainsKey(sceneName)) return true;
            Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            return false;
        }

        internal static void SwitchIfPending()
        {
            if (pendingName == null) return;
            if (pendingOp != null && !pendingOp.allowSceneActivation) { pendingOp.progress = 0.9f; return; }
            string name = pendingName;
            var op = pendingOp;
            pendingName = null;
            pendingOp = null;

            Engine.DestroyAll(keepMarked: true);
            activeName = name;
            int first = Engine.objects.Count;
            Engine.Loading = true;
            try { builders[name](); }
            finally { Engine.Loading = false; }
            Engine.ActivateAll(Engine.objects.Skip(first).Where(g => g.transform.parent == null).ToList());
            if (op != null) { op.progress = 1f; op.isDone = true; }
            sceneLoaded?.Invoke(new Scene { name = name }, LoadSceneMode.Single);
        }

        internal static void Clear()
        {
            activeName = pendingName = null;
            pendingOp = null;
            sceneLoaded = null;
        }
    }
}
