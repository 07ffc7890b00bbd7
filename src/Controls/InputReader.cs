using UnityEngine;

namespace Spacefight.Controls
{
    /// <summary>
    /// Single source of truth for raw keyboard/mouse input.
    /// </summary>
    public static class InputReader
    {
        // Raw "Mouse X/Y" axis values are divided by this factor.
        private const float MouseAxisSensitivity = 0.1f;

        /// <summary>W/S → forward/back.</summary>
        public static Vector3 GetThrust()
        {
            // W and S held together cancel to 0. X and Y are always 0.
            float z = 0f;
            if (GetKey(KeyCode.W)) z += 1f;
            if (GetKey(KeyCode.S)) z -= 1f;
            return new Vector3(0f, 0f, z);
        }

        /// <summary>
        /// Attitude input: ↑/↓ = pitch, Q/E = yaw, A/D and ←/→ = roll.
        /// Returns pitch=x, yaw=y, roll=z, each clamped to [-1,1].
        /// </summary>
        public static Vector3 GetAttitude()
        {
            // Only roll has two keys per direction. A plus ← sums to 2 before the clamp, and A
            // plus → cancels to 0. Pitch and yaw never leave [-1,1].
            float pitch = 0f, yaw = 0f, roll = 0f;
            if (GetKey(KeyCode.UpArrow))    pitch += 1f;
            if (GetKey(KeyCode.DownArrow))  pitch -= 1f;
            if (GetKey(KeyCode.Q))          yaw   -= 1f;
            if (GetKey(KeyCode.E))          yaw   += 1f;
            if (GetKey(KeyCode.A))          roll  += 1f;
            if (GetKey(KeyCode.D))          roll  -= 1f;
            if (GetKey(KeyCode.LeftArrow))  roll  += 1f;
            if (GetKey(KeyCode.RightArrow)) roll  -= 1f;
            return new Vector3(
                Mathf.Clamp(pitch, -1f, 1f),
                Mathf.Clamp(yaw,   -1f, 1f),
                Mathf.Clamp(roll,  -1f, 1f));
        }

        /// <summary>Space = PRIMARY fire HOLD.</summary>
        public static bool GetFirePrimary()
        {
            return GetKey(KeyCode.Space);
        }

        /// <summary>Either Ctrl = SECONDARY missile single-shot (edge per press, never a hold).</summary>
        public static bool GetFireSecondaryDown()
        {
            // True only on the frame the key went down, so read it from Update, since a
            // FixedUpdate read can miss presses. Both Ctrls pressed in one frame still give a
            // single true.
            return GetKeyDown(KeyCode.LeftControl) || GetKeyDown(KeyCode.RightControl);
        }

        /// <summary>Edge-triggered key press (KeyDown, non-repeat) — thin wrapper over
        /// Input.GetKeyDown so keyboard reads stay centralised here.</summary>
        public static bool GetKeyDown(KeyCode key)
        {
            return Input.GetKeyDown(key);
        }

        /// <summary>X = brake.</summary>
        public static bool GetBrake()
        {
            return GetKey(KeyCode.X);
        }

        /// <summary>
        /// Horizontal/vertical raw mouse delta, divided by MouseAxisSensitivity.
        /// </summary>
        public static Vector2 GetMouseDelta()
        {
            // Dividing by 0.1 multiplies by 10: raw 0.3 becomes 3. The Input Manager must define
            // "Mouse X" and "Mouse Y" or GetAxisRaw throws.
            return new Vector2(Input.GetAxisRaw("Mouse X"),
                               Input.GetAxisRaw("Mouse Y")) / MouseAxisSensitivity;
        }

        private static bool GetKey(KeyCode key)
        {
            return Input.GetKey(key);
        }
    }
}
