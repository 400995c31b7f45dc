// Stand-in for the engine (Unity): time, screen, input, cursor, scenes, and the player loop that
// calls Awake, Update, LateUpdate and OnGUI by name and runs coroutines. Engine is the stand-in's own
// entry point, driven by the host program (stubs/Game); the other types carry the engine's names.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>Keys with the engine's numbers (the plug-in compares them: JoystickButton0 and up are pad buttons).</summary>
    public enum KeyCode
    {
        /// <summary>
        /// Only some of the engine's keys are listed, each with Unity's own number, so a key that
        /// is not listed has no name here.
        /// </summary>
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329,
        JoystickButton0 = 330,
        JoystickButton1 = 331,
        JoystickButton2 = 332,
        JoystickButton3 = 333,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// The lock mode and visibility are only stored, unlike Unity, where setting them locks,
        /// frees, shows or hides the real cursor.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Starts at 1920 by 1080 and changes only through Engine.SetScreen, unlike Unity, where
        /// the size follows the game window.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => Engine.Down.Contains(key);
        public static bool GetKey(KeyCode key) => Engine.Held.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        /// <summary>Pixels from the bottom-left corner, as in the engine.</summary>
        public static Vector3 mousePosition => new Vector3(Engine.Mouse.x, Screen.height - Engine.Mouse.y, 0);
    }

    /// <summary>The stand-in's player loop and input feed.</summary>
    public static class Engine
    {
        public const float FrameTime = 1f / 64f;   // exact in binary, so times add up exactly
        internal const string DontDestroyScene = "DontDestroyOnLoad";
        internal static readonly List<Object> Objects = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), Down = new HashSet<KeyCode>(), Up = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> _press = new HashSet<KeyCode>(), _release = new HashSet<KeyCode>(), _releaseLater = new HashSet<KeyCode>();
        static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        static Vector2 _prevMouse;
        internal static string ActiveScene = "", PendingScene;

        /// <summary>Builds a scene's objects when it loads: the game's scenes are made in code.</summary>
        public static Action<string> SceneBuilder;
        /// <summary>Mouse position in top-left, y-down pixels, as IMGUI sees it.</summary>
        public static Vector2 Mouse;
        /// <summary>What IMGUI drew in the last Repaint: text (or "" for a texture), rect and colour.</summary>
        public static readonly List<(string Text, Rect Rect, Color Color)> Drawn = new List<(string, Rect, Color)>();

        /// <summary>Destroys every object and clears the input, scenes and screen. Time goes on.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
            foreach (Object o in Objects.ToList()) o.destroyed = true;
            Objects.Clear(); Coroutines.Clear(); Drawn.Clear();
            Held.Clear(); Down.Clear(); Up.Clear(); _press.Clear(); _release.Clear(); _releaseLater.Clear();
            ActiveScene = ""; PendingScene = null; SceneBuilder = null;
            SceneManager.sceneLoaded = null;
            Screen.width = 1920; Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            GUI.Reset();
        }

        /// <summary>The key goes down on the next frame and up on the one after.</summary>
        public static void Press(KeyCode key) { _press.Add(key); _releaseLater.Add(key); }
        public static void Hold(KeyCode key, bool held) => (held ? _press : _release).Add(key);
        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        public static void Frame()
        {
            Time.frameCount++;
            // Each frame adds exactly FrameTime to unscaledTime, unlike Unity, where it follows
            // the real clock, so here one second is always 64 frames.
            Time.unscaledTime += FrameTime;
            Down.Clear(); Up.Clear();
            foreach (KeyCode k in _press) if (Held.Add(k)) Down.Add(k);
            foreach (KeyCode k in _release) if (Held.Remove(k)) Up.Add(k);
            _press.Clear(); _release.Clear();
            _release.UnionWith(_releaseLater); _releaseLater.Clear();

            if (PendingScene != null) LoadPendingScene();
            Broadcast("Update");
            foreach (Coroutine co in Coroutines.ToList()) co.Step();
            Coroutines.RemoveAll(c => c.done);
            Broadcast("LateUpdate");

            // Only the left mouse button makes mouse events, and no keyboard events are sent,
            // unlike Unity, whose IMGUI also passes the other buttons and the keys to OnGUI.
            var events = new List<EventType> { EventType.Layout };
            if (Down.Contains(KeyCode.Mouse0)) events.Add(EventType.MouseDown);
            else if (Held.Contains(KeyCode.Mouse0) && Mouse != _prevMouse) events.Add(EventType.MouseDrag);
            if (Up.Contains(KeyCode.Mouse0)) events.Add(EventType.MouseUp);
            events.Add(EventType.Repaint);
            bool shift = Held.Contains(KeyCode.LeftShift) || Held.Contains(KeyCode.RightShift);
            foreach (EventType type in events)
            {
                Event.current = new Event { type = type, rawType = type, mousePosition = Mouse, delta = Mouse - _prevMouse, shift = shift };
                if (type == EventType.Repaint) Drawn.Clear();
                Broadcast("OnGUI");
            }
            _prevMouse = Mouse;
        }

        static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Objects.OfType<MonoBehaviour>().ToList())
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
        }

        /// <summary>Calls a message method (any visibility, no parameters) if the object's class has one.</summary>
        internal static void Call(object target, string message)
        {
            Type type = target.GetType();
            if (!_messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = m;
            }
            try { m?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Exception] {type.Name}.{message}: {e.InnerException}"); }
        }

        static void LoadPendingScene()
        {
            string name = PendingScene;
            PendingScene = null;
            foreach (GameObject go in Objects.OfType<GameObject>().Where(g => g.transform.parent == null && g.sceneName != DontDestroyScene).ToList())
                Object.Destroy(go);
            ActiveScene = name;
            SceneBuilder?.Invoke(name);
            SceneManager.sceneLoaded?.Invoke(new Scene(name), LoadSceneMode.Single);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public Scene(string name) { this.name = name; }
        public string name { get; }
    }

    public static class SceneManager
    {
        public static UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);
        /// <summary>Loads on the next frame, as the engine does.</summary>
        public static void LoadScene(string sceneName) => Engine.PendingScene = sceneName;
    }
}
