// Stand-in of the Unity engine, made for running the mods here: immediate-mode GUI that records
// what it draws, keys, player prefs, textures, the camera, and the audio and particle components.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// What one window showed in the last frame: its title, its lines in order (a button as
    /// [caption]) and its button captions.
    /// </summary>
    public class GUIWindow
    {
        public string title;
        public readonly List<string> lines = new List<string>();
        public readonly List<string> buttons = new List<string>();
    }

    public class GUISkin
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static readonly List<GUIWindow> windows = new List<GUIWindow>();
        internal static readonly List<string> clicks = new List<string>();

        public static GUISkin skin;

        /// <summary>
        /// The windows drawn in the last frame; for the host.
        /// </summary>
        public static IList<GUIWindow> Windows => windows.AsReadOnly();

        /// <summary>
        /// For the host: the button with this caption answers true in the next frame.
        /// </summary>
        public static void Click(string caption)
        {
            clicks.Add(caption);
        }

        public static void DragWindow()
        {
        }
    }

    public static class GUILayout
    {
        private static GUIWindow current;

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text)
        {
            current = new GUIWindow { title = text };
            GUI.windows.Add(current);
            func(id);
            current = null;
            return screenRect;
        }

        public static void Label(string text)
        {
            current?.lines.Add(text);
        }

        public static bool Button(string text)
        {
            current?.lines.Add("[" + text + "]");
            current?.buttons.Add(text);
            return GUI.clicks.Remove(text);
        }

        public static void Space(float pixels)
        {
        }

        public static void BeginVertical()
        {
        }

        public static void EndVertical()
        {
        }

        public static void BeginHorizontal()
        {
        }

        public static void EndHorizontal()
        {
        }
    }

    public enum KeyCode
    {
        Alpha1,
        Alpha2,
        Keypad1,
        Keypad2,
        LeftAlt,
        RightAlt
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        /// <summary>
        /// For the host: the keys are pressed down in the next frame and let go after it.
        /// </summary>
        public static void Press(params KeyCode[] keys)
        {
            held.UnionWith(keys);
        }

        internal static void Release()
        {
            held.Clear();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key);
    }

    /// <summary>
    /// Kept in memory for the run; Save writes nowhere.
    /// </summary>
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue)
        {
            int value;
            return ints.TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            ints[key] = value;
        }

        public static void Save()
        {
        }
    }

    public class Texture
    {
        public int width, height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Camera : Component
    {
        /// <summary>
        /// The first live camera.
        /// </summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault();
    }

    public class AudioSource : Component
    {
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }

        private void Awake()
        {
            isPlaying = playOnAwake;
        }

        public void Stop()
        {
            isPlaying = false;
        }
    }

    public class ParticleSystem : Component
    {
        private bool playsOnAwake = true;

        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        /// <summary>
        /// A view of its system, as in Unity: a copy sets the system's own value.
        /// </summary>
        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool playOnAwake
            {
                get { return system.playsOnAwake; }
                set { system.playsOnAwake = value; }
            }
        }

        private void Awake()
        {
            isPlaying = playsOnAwake;
        }

        public void Stop(bool withChildren)
        {
            isPlaying = false;
        }

        /// <summary>
        /// No particles are simulated here, so there are none to clear.
        /// </summary>
        public void Clear(bool withChildren)
        {
        }
    }
}
