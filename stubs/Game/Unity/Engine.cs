/*
 * Stand-in for UnityEngine's clock, keyboard and scenes. Time and Input are driven by the host one
 * frame at a time; SceneManager.LoadScene destroys every root object not kept by DontDestroyOnLoad
 * and names the new active scene.
 */
namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>The host's frame step: game time and real time both move by dt.</summary>
        public static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            realtimeSinceStartup += dt;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new();

        /// <summary>True during the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>The host's keyboard: these keys go down in the coming frame.</summary>
        public static void SetKeysDown(IEnumerable<KeyCode> keys)
        {
            _down.Clear();
            _down.UnionWith(keys);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active = new() { name = "", buildIndex = -1 };

        public static Scene GetActiveScene() => _active;

        public static void LoadScene(string sceneName)
        {
            foreach (var go in Object.Live.OfType<GameObject>().ToArray())
                if (go && go.transform.parent == null && !go.Persistent) Object.Destroy(go);
            _active = new Scene { name = sceneName, buildIndex = _active.buildIndex + 1 };
        }
    }
}
