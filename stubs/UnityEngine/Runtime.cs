// Stand-in for Unity's engine API (not Unity): time, input, screen, cursor, Debug and Application.
// The host (Host.cs) advances time by fixed frames and feeds the keys and mouse.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public static class Time
    {
        private static double _time, _fixedTime, _unscaledTime;
        private static float _deltaTime, _unscaledDeltaTime;
        private static double _frameStartTime;
        private static float _frameDelta;

        public static float time => (float)_time;
        public static float deltaTime => _deltaTime;
        public static float fixedTime => (float)_fixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime => _unscaledDeltaTime;
        internal static int frameCount { get; private set; }

        internal static double timeAsDouble => _time;

        internal static void BeginFrame(float delta)
        {
            frameCount++;
            _frameDelta = delta;
            _frameStartTime += delta;
            _time = _frameStartTime;
            _deltaTime = delta;
            // There is no timeScale here, so the scaled and unscaled clocks always advance by the
            // same delta. Unity scales time and deltaTime by Time.timeScale.
            _unscaledTime += delta;
            _unscaledDeltaTime = delta;
        }

        /// <summary>True while another fixed step fits before the frame's time.</summary>
        internal static bool NextFixedStep()
        {
            if (_fixedTime + fixedDeltaTime > _frameStartTime + 1e-7)
            {
                _time = _frameStartTime;
                _deltaTime = _frameDelta;
                return false;
            }
            // Inside FixedUpdate, time is the fixed clock and deltaTime the fixed step.
            _fixedTime += fixedDeltaTime;
            _time = _fixedTime;
            _deltaTime = fixedDeltaTime;
            return true;
        }

        internal static void Reset()
        {
            _time = _fixedTime = _unscaledTime = _frameStartTime = 0.0;
            _deltaTime = _unscaledDeltaTime = _frameDelta = 0f;
            frameCount = 0;
            fixedDeltaTime = 0.02f;
        }
    }

    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27,
        Space = 32,
        A = 97,
        D = 100,
        E = 101,
        Q = 113,
        R = 114,
        S = 115,
        V = 118,
        W = 119,
        X = 120,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        F3 = 284,
        F4 = 285,
        RightControl = 305,
        LeftControl = 306
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pressQueue = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _releaseQueue = new HashSet<KeyCode>();
        private static float _mouseX, _mouseY;

        public static bool GetKey(KeyCode key) => _held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        public static float GetAxisRaw(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return _mouseX;
                case "Mouse Y": return _mouseY;
                default: throw new ArgumentException($"Input Axis {axisName} is not setup.");
            }
        }

        internal static void Press(KeyCode key) => _pressQueue.Add(key);
        internal static void Release(KeyCode key) => _releaseQueue.Add(key);

        /// <summary>
        /// The values stay until the host sets them again, so a single mouse event keeps turning
        /// the view every frame. In Unity, the mouse axes report only the current frame's movement
        /// and drop to zero when the mouse stops.
        /// </summary>
        internal static void SetMouse(float dx, float dy)
        {
            _mouseX = dx;
            _mouseY = dy;
        }

        /// <summary>
        /// Queued presses and releases become this frame's key state. A key both pressed and
        /// released since the last frame is held for this frame and released in the next.
        /// </summary>
        internal static void BeginFrame()
        {
            _down.Clear();
            var later = new List<KeyCode>();
            foreach (KeyCode key in _releaseQueue)
            {
                if (_pressQueue.Contains(key)) later.Add(key);
                else _held.Remove(key);
            }
            foreach (KeyCode key in _pressQueue)
                if (_held.Add(key)) _down.Add(key);
            _pressQueue.Clear();
            _releaseQueue.Clear();
            _releaseQueue.UnionWith(later);
        }

        internal static void Reset()
        {
            _held.Clear();
            _down.Clear();
            _pressQueue.Clear();
            _releaseQueue.Clear();
            _mouseX = _mouseY = 0f;
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public enum CursorLockMode
    {
        None = 0,
        Locked = 1
    }

    public static class Cursor
    {
        /// <summary>
        /// Setting Locked here only stores the value. Unity also keeps a locked cursor invisible
        /// whatever visible says.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        public static bool isPlaying { get; internal set; }
    }

    /// <summary>Each line goes to standard output with the game time in front.</summary>
    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context argument is ignored. Unity uses it to point the editor at that object.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        internal static void LogException(Exception e) => Write("Exception: ", e);

        private static void Write(string kind, object message)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "[{0,8:F2}] {1}{2}", Time.time, kind, message);
            Console.WriteLine(line);
        }
    }
}
