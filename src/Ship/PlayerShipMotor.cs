/*
 * Turns player input into one command per physics step for the sibling ShipController. Each
 * FixedUpdate applies either the brake or the thrust axis. It then builds an attitude vector from
 * keyboard input plus the scaled mouse-stick deflection. When no roll is commanded, the roll
 * component is replaced by a correction proportional to the controller's bank angle. The mouse
 * stick is found on the same object, and it can be reassigned through SetStick or looked up again
 * at a throttled rate.
 */
using UnityEngine;

namespace Spacefight.Ship {

    /// <summary>把鼠标飞行杆、键位输入与自稳合成成一帧指令，交给 ShipController。</summary>
    [RequireComponent(typeof(ShipController))]
    public class PlayerShipMotor : MonoBehaviour {

        [Header("制动")]
        [Tooltip("按住刹车（X）时的制动强度倍率")]
        [SerializeField, Range(0.5f, 5f)] private float brakeStrength = 2.5f;

        [Header("瞄准参考")]
        [Tooltip("瞄准点取机头正前方该距离处，供武器/自动瞄准系统使用")]
        [SerializeField] private float aimDistance = 600f;

        /// <summary>
        /// Scales MouseFlightStick.Deflection before it is added to the attitude. A value of 0
        /// removes the mouse's contribution entirely.
        /// </summary>
        [Header("鼠标飞行")]
        [Tooltip("鼠标舵量的总倍率。留在这里是为了能整体收小鼠标的影响而不动 MouseFlightStick 的灵敏度")]
        [SerializeField, Range(0f, 2f)] private float mouseSensitivity = 1f;

        public const float RollLevelStrengthDefault = 0.6f;
        public const float RollLevelFullAngleDefault = 45f;

        [Header("滚转自稳")]
        [Tooltip("机身横滚自动回正的强度。1 = 达到满舵角度就用满舵回正；0 = 关掉（回到纯 6DOF：滚过去就一直侧着飞）")]
        [SerializeField, Range(0f, 1f)] private float rollLevelStrength = RollLevelStrengthDefault;

        [Tooltip("横滚到多少度就用满舵回正（度）。越小回得越急")]
        [SerializeField, Range(10f, 90f)] private float rollLevelFullAngle = RollLevelFullAngleDefault;

        private ShipController _controller;
        private Controls.MouseFlightStick _stick;

        // 瞄准方向永远等于机头朝向，不需要额外维护一个可能跑偏的目标点
        public Vector3 AimPoint {
            get { return transform.position + transform.forward * aimDistance; }
        }

        public bool HasAimPoint {
            get { return true; }
        }

        public ShipController Controller { get { return _controller; } }
        public float MouseGain { get { return mouseSensitivity; } }

        /// <summary>
        /// The earliest unscaled time at which a missing stick may be looked up again.
        /// </summary>
        private float _nextStickLookup;

        /// <summary>鼠标飞行杆组件。丢了引用就现找一次——不然一旦只挂了 Motor 没挂杆，鼠标会永远收不到输入。</summary>
        public Controls.MouseFlightStick Stick {
            get {
                if (_stick != null) return _stick;
                // While the stick is missing, GetComponent runs at most once every 0.5 s of
                // unscaled time, so the check also works while the game is paused.
                if (Time.unscaledTime < _nextStickLookup) return null;
                _nextStickLookup = Time.unscaledTime + 0.5f;
                _stick = GetComponent<Controls.MouseFlightStick>();
                return _stick;
            }
        }

        /// <summary>
        /// The controller is cached here and used without null checks in FixedUpdate;
        /// RequireComponent ensures it is present.
        /// </summary>
        private void Awake() {
            _controller = GetComponent<ShipController>();
            _stick = GetComponent<Controls.MouseFlightStick>();
            SanitizeStability();
        }

        private void SanitizeStability() {
            // 旧 Prefab 里可能序列化着 rollLevelFullAngle=0，这里兜底，避免除零
            if (rollLevelFullAngle <= 0f) {
                // A full angle of zero or less resets both settings to the defaults, not just the
                // angle.
                rollLevelStrength = RollLevelStrengthDefault;
                rollLevelFullAngle = RollLevelFullAngleDefault;
            }
            rollLevelStrength = Mathf.Clamp01(rollLevelStrength);
            rollLevelFullAngle = Mathf.Clamp(rollLevelFullAngle, 10f, 90f);
        }

        /// <summary>
        /// OnValidate runs in the editor when inspector values change, so the same clamping applies
        /// there as at runtime.
        /// </summary>
        private void OnValidate() {
            SanitizeStability();
        }

        private void FixedUpdate() {
            float dt = Time.fixedDeltaTime;

            // Braking replaces thrust for this step: while the brake is held, the thrust axis is
            // ignored.
            if (Controls.InputReader.GetBrake()) {
                _controller.ApplyBrake(brakeStrength);
            }
            else {
                _controller.ApplyThrust(Controls.InputReader.GetThrust(), dt);
            }

            Vector3 attitude = ComposeAttitude();
            _controller.ApplyAttitude(attitude, dt);
        }

        /// <summary>
        /// 把键盘姿态命令和鼠标飞行杆合成成一帧姿态指令，并可选滚转自稳。
        /// </summary>
        private Vector3 ComposeAttitude() {
            // The x and y components receive the mouse deflection, and z carries roll, which
            // ApplyRollLevel may overwrite.
            Vector3 attitude = Controls.InputReader.GetAttitude();

            Controls.MouseFlightStick stick = Stick;
            if (stick != null) {
                Vector2 d = stick.Deflection * mouseSensitivity;
                // The stick's vertical deflection goes into attitude.x and its horizontal
                // deflection into attitude.y.
                attitude.x += d.y;
                attitude.y += d.x;
                // 滚转轴故意不碰：左右滚有自己的键位。
            }

            // The commanded roll is read after the mouse has been added, but the mouse never
            // changes z, so this is still the keyboard roll.
            ApplyRollLevel(ref attitude, attitude.z);
            return attitude;
        }

        /// <summary>
        /// 玩家滚时让位、松手时自动把机身扶正。
        /// </summary>
        private void ApplyRollLevel(ref Vector3 attitude, float commandedRoll) {
            // The correction is skipped when the strength is effectively 0, or when the roll input
            // magnitude is 0.01 or more.
            if (rollLevelStrength <= 0.0001f) return;
            // 玩家还在滚：什么都不做，让位给玩家。
            if (Mathf.Abs(commandedRoll) >= 0.01f) return;

            // 回正量只取决于当前机身滚转角，并被钳到合法舵量范围内。
            float bank = _controller.BankAngleDeg;
            // For example, with bank 30° and full angle 45°: level = 0.667, and z = 0.667 × 0.6 =
            // 0.4. A bank of 90° clamps to 1, giving z = 0.6. Max(1, …) stops the divisor from
            // ever reaching zero.
            float level = Mathf.Clamp(bank / Mathf.Max(1f, rollLevelFullAngle), -1f, 1f);
            attitude.z = level * rollLevelStrength;
        }

        // —— 只读属性供 HUD / 自动化 / 诊断使用 ——
        public float BankAngleDeg { get { return _controller != null ? _controller.BankAngleDeg : 0f; } }
        public float RollLevelStrength { get { return rollLevelStrength; } }
        public float RollLevelFullAngle { get { return rollLevelFullAngle; } }

        /// <summary>一键恢复内置的自稳默认值。</summary>
        public void ApplyRecommendedStability() {
            // These defaults already lie within the ranges that SanitizeStability enforces.
            rollLevelStrength = RollLevelStrengthDefault;
            rollLevelFullAngle = RollLevelFullAngleDefault;
        }

        /// <summary>
        /// Overrides the cached stick. Passing null makes the Stick property fall back to its
        /// throttled lookup.
        /// </summary>
        public void SetStick(Controls.MouseFlightStick stick) { _stick = stick; }
    }
}
