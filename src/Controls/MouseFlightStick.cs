/*
 * Turns mouse motion into a held two-axis steering deflection while the stick is engaged. Update
 * first handles the engage key and Esc, and disengages on death or when the cursor lock is lost.
 * It then adds each frame's mouse delta to the raw deflection, clamps it, and applies the recenter
 * key, optional recentering and the idle auto-stop. Finally the dead zone, pitch inversion and
 * smoothing produce Deflection. SetEngaged is the one place that locks or frees the cursor. Awake
 * sanitizes the tuning before Start engages.
 */
using Spacefight.Core;
using UnityEngine;

namespace Spacefight.Controls
{
    /// <summary>
    /// 鼠标 = 飞船的一根虚拟摇杆（推荐手感在 <see cref="ApplyRecommendedFeel"/>）。
    ///
    /// 为什么是「保持式」而不是「偏离中心就转」：那种模式下鼠标只要在屏幕中心外就会让船
    /// 一直转——游戏给自己造了一个「光标卡住船就转不动」的假象（MOUSE_FLIGHT_RULES.md）。
    /// 所以鼠标要一直保持被锁定（见 <see cref="Engaged"/>），
    /// 用位移累积成舵量，手一停、有一个衰减停转的安全阀。
    ///
    /// 这是独立脚本、不挂进 Player prefab：鼠标飞行是一个可开关的「操作方式」，挂在
    /// PlayerInput 上就退不掉了。要试它：
    /// 切换键（默认 Tab）或 <see cref="ApplyRecommendedFeel"/> 后 <see cref="SetEngaged"/>(true)。
    /// PlayerInput 通过 <see cref="EngageKey"/> 拿到同一个切换键，确保「开=读鼠标、关=读键盘」
    /// 只有一份真相。
    ///
    /// 开着它就没必要再插 WASD 手柄——两者会争舵。开关语义见 <see cref="Engaged"/>。
    /// </summary>
    [DisallowMultipleComponent]
    public class MouseFlightStick : MonoBehaviour
    {
        // ---------------------------------------------------------------
        // 推荐手感 —— 与 Editor/CombatTestSceneBuilder.CreateBasicTestCamera 同步。
        // 改这里会影响「ApplyRecommendedFeel」和「2 - 搭建测试场景」生成的相机。
        // ---------------------------------------------------------------

        [Header("开关")]
        [Tooltip("切换鼠标飞行（同时锁定/释放指针）。设为 None 可关掉切换，只留 Esc 解锁")]
        [SerializeField] private KeyCode engageKey = KeyCode.Tab;
        [Tooltip("进入 Play 就自动锁定指针并开始鼠标飞行。关闭时需按 engageKey 手动进入")]
        [SerializeField] private bool engageOnStart = true;

        /// <summary>
        /// A mouse move of 100 pixels to the right adds 0.5 to x at the default 200; the divisor
        /// never drops below 20.
        /// </summary>
        [Header("手感（推荐值见 ApplyRecommendedFeel）")]
        [Tooltip("鼠标划过多少**像素**把虚拟摇杆推到底。越小越灵敏。200 像素是可以在屏幕上量出来的数，比抽象系数好调")]
        [Range(40f, 900f)]
        [SerializeField] private float pixelsForFullDeflection = 200f;
        /// <summary>
        /// Applied to the raw deflection at this many units per second, before the idle auto-stop
        /// and the dead zone.
        /// </summary>
        [Tooltip("舵量自动回中的速度（归一化舵量/秒）。0 = 不回中（默认）：鼠标停在哪，舵量就停在哪，船持续朝那边转。2.4 是旧版的松手回中手感，满舵约 0.42 秒回正")]
        [Range(0f, 12f)]
        [SerializeField] private float recenterSpeed;
        [Tooltip("按一下就把舵量归零的键。保持式摇杆下这是「停止转向」最快的手段")]
        [SerializeField] private KeyCode recenterKey = KeyCode.R;
        /// <summary>
        /// The output is rescaled so it rises from 0 at the edge of the dead zone to 1 at full
        /// deflection.
        /// </summary>
        [Tooltip("死区：小于该舵量一律当 0，滤掉鼠标的微小抖动")]
        [Range(0f, 0.4f)]
        [SerializeField] private float deadZone = 0.04f;
        [Tooltip("俯仰反向。默认开 ⇒ 鼠标上推 = 机头**向上**（看的方向）。关掉则回到飞行摇杆约定（上推 = 低头），与键盘 ↑ 一致")]
        [SerializeField] private bool invertPitch = true;
        [Tooltip("舵量平滑时间（秒）。0 = 不平滑。留一点点能滤掉鼠标的逐帧抖动，但太大会明显感觉「打舵有延迟」")]
        [Range(0f, 0.3f)]
        [SerializeField] private float smoothing = 0.015f;

        /// <summary>
        /// With the defaults, a full deflection starts shrinking 0.25 s after the mouse drops below
        /// 60 px/s and reaches 0 about 2.2 s later.
        /// </summary>
        [Header("静止停转（保持式的安全阀）")]
        [Tooltip("鼠标静止多少秒之后开始自动归零。0 = 立刻开始")]
        [Range(0f, 2f)]
        [SerializeField] private float idleStopDelay = IdleStopDelayDefault;
        [Tooltip("自动归零速率（归一化舵量/秒）。0.45 ⇒ 满舵约 2.2 秒归零。0 = 关掉这道安全阀（回到纯保持式：松手后船会一直转）")]
        [Range(0f, 4f)]
        [SerializeField] private float idleStopSpeed = IdleStopSpeedDefault;
        [Tooltip("鼠标速度低于该值（像素/秒）就算静止。用速度而不是逐帧位移，手感不随帧率漂移")]
        [Range(1f, 400f)]
        [SerializeField] private float idleSpeedThreshold = IdleSpeedThresholdDefault;

        public const float IdleStopDelayDefault = 0.25f;
        public const float IdleStopSpeedDefault = 0.45f;
        public const float IdleSpeedThresholdDefault = 60f;

        // ---------------------------------------------------------------

        private Health _health;

        // 未平滑的鼠标舵量；平滑后的版本另存，避免帧率变化带来手感差异
        private Vector2 _deflect;
        /// <summary>
        /// _deflect is the raw held value that mouse motion moves; _smoothed trails it and is what
        /// Deflection exposes.
        /// </summary>
        private Vector2 _smoothed;

        /// <summary>
        /// When no Health was found, IsDead retries GetComponent at most once every 0.5 s of
        /// unscaled time.
        /// </summary>
        private float _nextHealthLookup;
        private float _lastMoveTime;

        /// <summary>
        /// 指针是否被本组件锁定、鼠标飞行是否生效。
        ///
        /// 这是全游戏**唯一**的「是否锁定指针」开关；其他脚本必须通过 <see cref="SetEngaged"/>
        /// 而不是直接改 Cursor.lockState，否则这里会和别处争抢（见 MOUSE_FLIGHT_RULES.md 时序链）。
        /// </summary>
        public bool Engaged { get; private set; }

        /// <summary>当前平滑后的舵量。x = 左右、y = 俯仰（已含 invertPitch）。</summary>
        public Vector2 Deflection { get { return _smoothed; } }

        /// <summary>切换键。给 PlayerInput 用它判断「松手要不要回中」。</summary>
        public KeyCode EngageKey { get { return engageKey; } }

        /// <summary>手动归零键。给采集脚本区分「玩家主动打的正舵量」用。</summary>
        public KeyCode RecenterKey { get { return recenterKey; } }

        /// <summary>鼠标已静止的秒数。</summary>
        public float IdleSeconds { get; private set; }

        /// <summary>当前是否正处于自动归零安全阀的作用区间。</summary>
        public bool AutoCentering { get; private set; }

        /// <summary>
        /// 满舵在自动归零安全阀下回到 0 需要的秒数。安全阀关闭时为 0。
        /// </summary>
        public float AutoCenterFullSeconds
        {
            get
            {
                // At 0.45 per second this gives 1 / 0.45 ≈ 2.22 s from full deflection to zero.
                if (idleStopSpeed <= 0.0001f) return 0f;
                return 1f / idleStopSpeed;
            }
        }

        public float IdleStopDelaySeconds { get { return idleStopDelay; } }

        // ---------------------------------------------------------------

        /// <summary>鼠标飞行的推荐手感。</summary>
        public void ApplyRecommendedFeel()
        {
            engageKey = KeyCode.Tab;
            engageOnStart = true;
            pixelsForFullDeflection = 200f;
            recenterSpeed = 0f; // 不回中：保持式本来只靠「衰减归零」安全阀，不靠松手回正
            recenterKey = KeyCode.R;
            deadZone = 0.04f;
            invertPitch = true;
            smoothing = 0.015f;
            idleStopDelay = IdleStopDelayDefault;
            idleStopSpeed = IdleStopSpeedDefault;
            idleSpeedThreshold = IdleSpeedThresholdDefault;
        }

        /// <summary>锁定/释放指针。本仓唯一指针开关：ExplorationDemoScene、ShipHUD 都必须走这里。</summary>
        public void SetEngaged(bool on)
        {
            // A call with the current state changes nothing, leaving the idle timer and deflection
            // untouched.
            if (Engaged == on) return;
            Engaged = on;
            if (on)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // Resetting the move time keeps the auto-stop from firing on the first engaged
                // frame.
                _lastMoveTime = Time.unscaledTime; // 刚进入时不算「静止已久」
            }
            else
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                // Both the raw and smoothed values are cleared, so a later engage starts centred.
                _deflect = Vector2.zero;
                _smoothed = Vector2.zero;
            }
            AutoCentering = false;
            IdleSeconds = 0f;
        }

        // ---------------------------------------------------------------

        private void Awake()
        {
            _health = GetComponent<Health>();
            Sanitize();
        }

        private void Start()
        {
            if (engageOnStart) SetEngaged(true);
        }

        private void OnDisable()
        {
            SetEngaged(false); // 禁用时不能让鼠标残留锁定
        }

        private void Update()
        {
            float dt = Time.deltaTime;

            HandleToggle();

            // ----- 不该继续锁定指针的情况 -----
            if (Engaged && IsDead()) SetEngaged(false);
            if (Engaged && Cursor.lockState != CursorLockMode.Locked)
            {
                // 若被找不到锁，转成「不接管输入」，只保留键盘，避免进入空转状态
                SetEngaged(false);
            }

            if (!Engaged) return;

            // ----- 1) 鼠标位移 → 舵量（保持式：没有位移就不会往 0 移）-----
            Vector2 delta = InputReader.GetMouseDelta();
            // Speed is in pixels per second: a 2-pixel move in a 1/60 s frame is 120 px/s, above
            // the default 60, so it counts as movement.
            float speed = delta.magnitude / Mathf.Max(0.0001f, dt);
            if (speed > idleSpeedThreshold) _lastMoveTime = Time.unscaledTime;

            _deflect += delta / Mathf.Max(20f, pixelsForFullDeflection);
            // Keeps the combined deflection within the unit circle; a raw (1, 1) becomes about
            // (0.707, 0.707).
            _deflect = Vector2.ClampMagnitude(_deflect, 1f);

            if (recenterKey != KeyCode.None && InputReader.GetKeyDown(recenterKey))
            {
                // Zeroing the smoothed value too makes the stop immediate instead of easing out.
                _deflect = Vector2.zero;
                _smoothed = Vector2.zero;
            }

            // ----- 2) 可选回中（默认关）-----
            if (recenterSpeed > 0f)
            {
                _deflect = Vector2.MoveTowards(_deflect, Vector2.zero, recenterSpeed * dt);
            }

            // ----- 3) 静止停转安全阀：手停住就慢慢归零 -----
            IdleSeconds = Time.unscaledTime - _lastMoveTime;
            AutoCentering = idleStopSpeed > 0f
                && IdleSeconds >= idleStopDelay
                && _deflect.sqrMagnitude > 1e-7f; // 已经是 0 就别报「正在归零」
            if (AutoCentering)
            {
                // Moves straight toward zero at idleStopSpeed units per second, so the turn keeps
                // its direction while it fades.
                _deflect = Vector2.MoveTowards(_deflect, Vector2.zero, idleStopSpeed * dt);
            }

            // ----- 4) 死区 → 平滑 -----
            Vector2 shaped = ApplyDeadZone(_deflect);
            // Inversion comes after the dead zone, so only the sign of the shaped pitch flips.
            if (invertPitch) shaped.y = -shaped.y;

            // At the default 0.015 s and 60 fps, a = 1 − e^(−1.11) ≈ 0.67, so most of a change
            // shows within one frame.
            float a = smoothing <= 0.0001f ? 1f : 1f - Mathf.Exp(-dt / smoothing);
            _smoothed = Vector2.Lerp(_smoothed, shaped, a);
        }

        private bool IsDead()
        {
            if (_health == null)
            {
                if (Time.unscaledTime < _nextHealthLookup) return false;
                _nextHealthLookup = Time.unscaledTime + 0.5f;
                _health = GetComponent<Health>();
                if (_health == null) return false;
            }

            return _health.IsDead;
        }

        private void HandleToggle()
        {
            // 切换键仍然优先：它用于测试输入和非鼠标操作来源，不能在开着鼠标飞行时失效。
            if (engageKey != KeyCode.None && InputReader.GetKeyDown(engageKey))
            {
                // Returning here keeps an Esc press in the same frame from acting on the state
                // just toggled.
                SetEngaged(!Engaged);
                return;
            }

            // Esc 是安全阀：它只能释放鼠标视角采集，不能转手柄轴。
            if (Engaged && InputReader.GetKeyDown(KeyCode.Escape))
            {
                SetEngaged(false);
            }
        }

        private Vector2 ApplyDeadZone(Vector2 v)
        {
            float mag = v.magnitude;
            // The second test avoids dividing by a near-zero magnitude. With deadZone 0.04, a raw
            // magnitude of 0.52 becomes (0.52 − 0.04) / 0.96 = 0.5.
            if (mag <= deadZone || mag <= 0.0001f) return Vector2.zero;

            return v * ((mag - deadZone) / (1f - deadZone) / mag);
        }

        /// <summary>防止把参数调成会让飞船失控的奇怪值（比如像素灵敏度 ≤ 0）。</summary>
        private void Sanitize()
        {
            // A divisor of 1 pixel or less falls back to 200.
            if (pixelsForFullDeflection <= 1f) pixelsForFullDeflection = 200f;
            if (recenterSpeed < 0f) recenterSpeed = 0f;
            // A non-positive speed threshold resets all three idle-stop settings together, not
            // just the threshold.
            if (idleSpeedThreshold <= 0f)
            {
                idleStopDelay = IdleStopDelayDefault;
                idleStopSpeed = IdleStopSpeedDefault;
                idleSpeedThreshold = IdleSpeedThresholdDefault;
            }
            if (idleStopDelay < 0f) idleStopDelay = 0f;
            if (idleStopSpeed < 0f) idleStopSpeed = 0f;
        }

        private void OnValidate()
        {
            // Also runs on Inspector edits, so out-of-range values are corrected while tuning.
            Sanitize();
        }
    }
}
