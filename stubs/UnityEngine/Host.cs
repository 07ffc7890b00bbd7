// Not Unity's API: the host side of this stand-in. It starts the game the way Unity does after a
// scene loads, steps frames of game time, feeds keys and mouse, and reads back the drawn text.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        /// <summary>Game time of one frame: the host runs at 60 frames a second.</summary>
        public const float FrameTime = 1f / 60f;

        /// <summary>
        /// Resets the engine, seeds Random, then calls the game's [RuntimeInitializeOnLoadMethod]
        /// methods: BeforeSceneLoad ones first, then AfterSceneLoad ones. Without a game assembly
        /// the scene starts empty.
        /// </summary>
        public static void Start(Assembly game = null, int seed = 0, int screenWidth = 1920, int screenHeight = 1080)
        {
            Reset();
            Random.InitState(seed);
            Screen.width = screenWidth;
            Screen.height = screenHeight;
            Application.isPlaying = true;
            if (game == null) return;
            MethodInfo[] methods = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                .ToArray();
            foreach (RuntimeInitializeLoadType when in new[] { RuntimeInitializeLoadType.BeforeSceneLoad, RuntimeInitializeLoadType.AfterSceneLoad })
            {
                foreach (MethodInfo m in methods.Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>().loadType == when))
                    m.Invoke(null, null);
            }
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Engine.RunFrame(FrameTime);
        }

        public static void RunSeconds(float seconds) => Step(Mathf.RoundToInt(seconds / FrameTime));

        /// <summary>Held from the next frame on; GetKeyDown is true in that frame only.</summary>
        public static void KeyDown(KeyCode key) => Input.Press(key);

        /// <summary>Released from the next frame on. A key pressed and released before one frame is a tap.</summary>
        public static void KeyUp(KeyCode key) => Input.Release(key);

        /// <summary>The raw "Mouse X" and "Mouse Y" values of every frame until changed.</summary>
        public static void SetMouse(float dx, float dy) => Input.SetMouse(dx, dy);

        /// <summary>Text drawn by labels in the last frame's Repaint pass, with its rectangle.</summary>
        public static IReadOnlyList<KeyValuePair<Rect, string>> DrawnText => GUI.drawnText.ToArray();

        /// <summary>Destroys every object and puts time, input, cursor and screen back to their start.</summary>
        public static void Reset()
        {
            Engine.Clear();
            Time.Reset();
            Input.Reset();
            GUI.drawnText.Clear();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            Screen.width = 1920;
            Screen.height = 1080;
            Application.isPlaying = false;
        }
    }
}
