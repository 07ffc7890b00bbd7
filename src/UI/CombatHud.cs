/*
 * Draws the combat HUD every frame with immediate-mode GUI, reading the player ship's health,
 * shield, cannon and missile launcher plus the enemy spawner and battle flow live on each repaint.
 * Awake and OnGUI call Resolve until it finds the player ship and caches all these references.
 * OnGUI then runs one drawing method per panel in a fixed order, with the result overlay last.
 * Every shape colour passes through Op and every text colour through Tx, so hudOpacity and
 * textBoost scale the whole HUD from one place. The battle flow's state-change event only stamps
 * _resultAt, which times the fade-in of the win/lose overlay.
 */
using UnityEngine;
using Spacefight.Ship;
using Spacefight.Core;
using Spacefight.Weapons;
using Spacefight.Game;
using Spacefight.Controls;

namespace Spacefight.UI
{
    /// <summary>
    /// 战斗 HUD —— 赛博末日风格。
    /// 全部由脚本代码绘制（DrawQuad 高清 2D + GUI 文字），
    /// 不依赖任何颜色 UI 贴图，全局透明度统一收口。
    ///
    /// 可显示：外框/准星/锁定框（带位置与距离）
    /// 生命值与护盾（霓虹分段条）/ 武器冷却与弹药格
    /// 当前第几波、总波数与剩余敌机 / 胜败结果面板
    /// </summary>
    [DisallowMultipleComponent]
    public class CombatHud : MonoBehaviour
    {
        // ----------------------------------------------------------------
        // 透明度（本 HUD 的统一收口点）
        // ----------------------------------------------------------------

        [Header("整体")]
        [Tooltip("开关 HUD 的按键")]
        [SerializeField] private KeyCode toggleKey = KeyCode.F3;

        /// <summary>
        /// Op multiplies every shape alpha by this value. With the default 0.5, a fill requested at
        /// 0.55 ends up at 0.275.
        /// </summary>
        [Tooltip("HUD 主透明度。0.5 = 50% 透明度（底色/边框/扫描线按它走）")]
        [Range(0.1f, 1f)]
        [SerializeField] private float hudOpacity = 0.5f;

        /// <summary>
        /// Tx multiplies text alpha by this on top of hudOpacity. With the defaults, text alpha is
        /// 0.5 × 1.7 = 0.85 of the requested value, so 0.95 becomes about 0.81.
        /// </summary>
        [Tooltip("文字透明度补偿。文字若也按 50% 走，压在星空上会看不清，所以额外乘这个倍率。想严格 50% 就调回 1")]
        [Range(1f, 2.5f)]
        [SerializeField] private float textBoost = 1.7f;

        [Tooltip("启动时是否显示 HUD")]
        [SerializeField] private bool visibleOnStart = true;

        [Tooltip("屏幕四角括号与上下装饰线")]
        [SerializeField] private bool showFrameDecor = true;

        [Header("准星")]
        [SerializeField] private bool showCrosshair = true;

        [Tooltip("准星四臂与中心的间距（像素）")]
        [SerializeField] private float crosshairGap = 8f;

        [Tooltip("准星四臂长度")]
        [SerializeField] private float crosshairLength = 12f;

        [Tooltip("全速飞行时准星额外张开的像素（速度越快越散，像 FPS 的动态准星）")]
        [SerializeField] private float crosshairSpread = 10f;

        [Tooltip("外圈旋转虚线圆的半径")]
        [SerializeField] private float crosshairRingRadius = 22f;

        [Header("锁定框")]
        [SerializeField] private bool showTargetMarker = true;

        [Tooltip("框相对目标屏幕半径的放大倍率")]
        [SerializeField] private float markerScale = 1.5f;

        /// <summary>
        /// DrawTargetMarker clamps the projected box size into this pixel range, so far targets
        /// stay visible and near ones do not fill the screen.
        /// </summary>
        [SerializeField] private float markerMinSize = 26f;
        [SerializeField] private float markerMaxSize = 240f;

        [Header("结果面板")]
        [Tooltip("胜/负时全屏压暗的程度。这是聚焦层而不是 HUD 元素，所以不乘 hudOpacity")]
        [Range(0f, 1f)]
        [SerializeField] private float resultVeilAlpha = 0.6f;

        [Header("调试")]
        [SerializeField] private bool logBinding;

        // ----------------------------------------------------------------
        // 运行时引用与样式
        // ----------------------------------------------------------------

        private Transform _player;
        /// <summary>
        /// These references are filled by the first Resolve call that finds a PlayerShipMotor.
        /// After that they are not looked up again, and each draw method handles its own null
        /// cases.
        /// </summary>
        private ShipController _ship;
        private Health _health;
        private Shield _shield;
        private CannonWeapon _cannon;
        private MissileLauncher _launcher;
        private BattleFlow _flow;
        private Spacefight.AI.EnemySpawner _spawner;
        private Camera _camera;

        /// <summary>
        /// _bound stops the StateChanged handler from being subscribed twice, and _resolved stops
        /// Resolve from running again once the player is found.
        /// </summary>
        private bool _bound;
        private bool _visible;
        private bool _resolved;
        private bool _stylesBuilt;
        /// <summary>
        /// _nextResolveTime throttles Resolve, and _resultAt is the Time.time from which the result
        /// overlay fades in.
        /// </summary>
        private float _nextResolveTime;
        private float _resultAt = -1f;

        /// <summary>
        /// The styles are built lazily on the first repaint, because they copy GUI.skin.label and
        /// GUI.skin is only usable inside OnGUI.
        /// </summary>
        private GUIStyle _caption;
        private GUIStyle _value;
        private GUIStyle _valueRight;
        private GUIStyle _anchorText;
        private GUIStyle _title;
        private GUIStyle _subtitle;

        // ================================================================
        // 生命周期
        // ================================================================

        private void Awake()
        {
            // Resolve may find nothing this early in startup; OnGUI keeps retrying it until it
            // succeeds.
            _visible = visibleOnStart;
            Resolve();
        }

        /// <summary>
        /// Unsubscribing keeps the battle flow's event from calling into this component after it is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_flow != null)
            {
                _flow.StateChanged -= HandleBattleStateChanged;
            }
        }

        private void Update()
        {
            // Only this flag changes here; OnGUI checks it first and skips all drawing while it is
            // off.
            if (InputReader.GetKeyDown(toggleKey))
            {
                _visible = !_visible;
            }
        }

        /// <summary>
        /// OnGUI runs several times per frame for layout and input events, so all drawing is
        /// limited to the Repaint pass below.
        /// </summary>
        private void OnGUI()
        {
            if (!_visible)
            {
                return;
            }

            // 座舱视角下隐藏 HUD
            if (Spacefight.Ship.CockpitInterior.Current != null)
            {
                return;
            }

            // 只在 Repaint 事件里绘制
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }

            // Until a player ship exists, nothing is drawn. Resolve's own 0.5 s throttle keeps
            // these retries from searching the scene on every repaint.
            if (!_resolved)
            {
                Resolve();
                if (!_resolved)
                {
                    return;
                }
            }

            HudGfx.EnsureInitialized();
            if (!_stylesBuilt)
            {
                BuildStyles();
                _stylesBuilt = true;
            }

            // Depth is raised only while drawing this HUD and is then restored, so any other OnGUI
            // code keeps its own depth.
            int previousDepth = GUI.depth;
            GUI.depth = 10;

            // Call order sets the layering: the decor goes at the bottom, and the result overlay
            // is drawn last so its veil darkens everything drawn before it.
            DrawScreenDecor();
            DrawTargetMarker();
            DrawCrosshair();
            DrawVitalsPanel();
            DrawWeaponsPanel();
            DrawWavePanel();
            DrawResultOverlay();

            GUI.depth = previousDepth;
        }

        // ----------------------------------------------------------------
        // 引用解析
        // ----------------------------------------------------------------

        private void Resolve()
        {
            // The first call passes, because _nextResolveTime starts at 0.
            if (Time.unscaledTime < _nextResolveTime)
            {
                return;
            }

            // 节流 0.5 秒重试
            _nextResolveTime = Time.unscaledTime + 0.5f;

            // Without a PlayerShipMotor the method returns before setting _resolved, so the next
            // attempt can come 0.5 s later.
            PlayerShipMotor motor = FindObjectOfType<PlayerShipMotor>();
            if (motor == null)
            {
                return;
            }

            // HUD 显示的是玩家操作的飞机（船体/护盾/武器）
            _player = motor.transform;
            _ship = _player.GetComponent<ShipController>();
            _health = _player.GetComponent<Health>();
            _shield = _player.GetComponent<Shield>();
            // The weapons are searched in child objects as well, while health, shield and ship
            // controller must sit on the motor's own object.
            _cannon = _player.GetComponentInChildren<CannonWeapon>();
            _launcher = _player.GetComponentInChildren<MissileLauncher>();
            _spawner = FindObjectOfType<Spacefight.AI.EnemySpawner>();

            // 没有 Camera.main 时回退到场景里任意一个 Camera
            _camera = Camera.main;
            if (_camera == null)
            {
                _camera = FindObjectOfType<Camera>();
            }

            _flow = FindObjectOfType<BattleFlow>();
            // _flow is looked up on every successful resolve, but the handler is attached only
            // once.
            if (_flow != null && !_bound)
            {
                _flow.StateChanged += HandleBattleStateChanged;
                // 胜败面板由本 HUD 绘制，关掉 BattleFlow 自己的横幅
                _flow.SetTemporaryBanner(false);
                // Stamping the bind time means that if the battle is already finished when the HUD
                // binds, the overlay still fades in from this moment.
                _resultAt = Time.time;
                _bound = true;
            }

            // This is set even if optional parts such as the shield, launcher or spawner were not
            // found, so the panels that need them simply stay empty for the rest of the session.
            _resolved = true;

            if (logBinding)
            {
                Debug.Log($"[HUD] 已绑定 {_player.name} | health={_health != null} shield={_shield != null} cannon={_cannon != null} missile={_launcher != null} flow={_flow != null} spawner={_spawner != null}", this);
            }
        }

        /// <summary>
        /// The new state is ignored. Only the time matters, because DrawResultOverlay reads the
        /// state directly from the flow.
        /// </summary>
        private void HandleBattleStateChanged(BattleFlow.BattleState state)
        {
            _resultAt = Time.time;
        }

        // ----------------------------------------------------------------
        // 透明度 / 样式
        // ----------------------------------------------------------------

        private Color Op(Color color, float alpha)

        {
            // Clamping keeps the product inside 0..1. For example, 0.95 × 0.5 gives 0.475.
            color.a = Mathf.Clamp01(alpha * hudOpacity);
            return color;
        }

        // HUD 文字按 textBoost 加力；形状（底色/边框/刻度/扫描线）走 Op 严格透光
        private Color Tx(Color color, float alpha)
        {
            // Without the clamp, boosted alphas could go above 1. At hudOpacity 1 and textBoost
            // 1.7, a requested 0.95 would be 1.615 and is clamped to 1.
            color.a = Mathf.Clamp01(alpha * hudOpacity * textBoost);
            return color;
        }

        private void BuildStyles()
        {
            _caption = MakeStyle(11, FontStyle.Bold, TextAnchor.UpperLeft);
            _value = MakeStyle(15, FontStyle.Normal, TextAnchor.UpperLeft);
            _valueRight = MakeStyle(15, FontStyle.Normal, TextAnchor.UpperRight);
            _anchorText = MakeStyle(13, FontStyle.Bold, TextAnchor.UpperCenter);
            _title = MakeStyle(46, FontStyle.Bold, TextAnchor.MiddleCenter);
            _subtitle = MakeStyle(16, FontStyle.Normal, TextAnchor.MiddleCenter);
        }

        private static GUIStyle MakeStyle(int fontSize, FontStyle fontStyle, TextAnchor anchor)
        {
            // Copying the skin's label style keeps its font, and the lines below override only
            // size, weight, alignment, padding and colour.
            GUIStyle style = new GUIStyle(GUI.skin.label);
            style.fontSize = fontSize;
            style.fontStyle = fontStyle;
            style.alignment = anchor;
            style.richText = false;
            style.wordWrap = false;
            style.clipping = TextClipping.Clip;
            style.padding = new RectOffset(0, 0, 0, 0);
            // The text colour stays white, so the tint applied through GUI.contentColor in
            // DrawText is what determines the final colour.
            style.normal.textColor = Color.white;
            return style;
        }

        private static void DrawText(Rect rect, string content, GUIStyle style, Color color)
        {
            // Text that has faded to almost nothing is skipped entirely; this is what keeps the
            // result hint hidden during its first 0.5 s.
            if (color.a <= 0.002f)
            {
                return;
            }

            // The previous content colour is restored afterwards so the tint does not leak into
            // later GUI calls.
            Color previous = GUI.contentColor;
            GUI.contentColor = color;
            GUI.Label(rect, content, style);
            GUI.contentColor = previous;
        }

        // ================================================================
        // 框体 / 准星 / 锁定框
        // ================================================================

        private void DrawScreenDecor()
        {
            if (!showFrameDecor)
            {
                return;
            }

            // Both colours go through Op, so with the defaults the brackets sit at 0.275 alpha and
            // the hairlines at 0.08.
            Color line = Op(CyberPalette.Cyan, 0.55f);
            Color hairline = Op(CyberPalette.Cyan, 0.16f);

            // 四角括号
            HudGfx.Brackets(new Rect(18, 18, Screen.width - 36, Screen.height - 36), line, 42f, 2f);

            // 上下装饰线避开中央模块
            float center = Screen.width * 0.5f;
            // Each top hairline stops 196 px from the centre, leaving room for the 360 px wave
            // panel with some margin on each side.
            float gap = 196f;
            float inset = 70f;
            float leftEnd = center - gap;
            // The top lines are drawn only when the left one would have a positive length, which
            // means Screen.width/2 > 266, so screens 532 px wide or less get no top lines.
            if (leftEnd > inset)
            {
                HudGfx.Fill(new Rect(inset, 18, leftEnd - inset, 2), hairline);
                // The right line ends at Screen.width − 70, which is the frame inset of 18 plus
                // the bracket length of 42 plus a 10 px margin.
                HudGfx.Fill(new Rect(center + gap, 18, (Screen.width - 18 - 42 - 10) - (center + gap), 2), hairline);
            }

            // The bottom hairline runs from 70 px in on the left to 70 px in on the right, 2 px
            // above the frame edge.
            HudGfx.Fill(new Rect(inset, Screen.height - 18 - 2, Screen.width - inset * 2, 2), hairline);
        }

        private void DrawCrosshair()
        {
            if (!showCrosshair)
            {
                return;
            }

            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;

            // 动态散布：速度越快准星四臂越外展。纯视觉，不牵动任何瞄准数学
            float speedRatio = 0f;
            // Requiring MaxSpeed above 1 avoids dividing by zero or near zero. speedRatio is clamped
            // to 0..1, so overspeed does not spread the arms past crosshairSpread.
            if (_ship != null && _ship.MaxSpeed > 1f)
            {
                speedRatio = Mathf.Clamp01(_ship.CurrentSpeed / _ship.MaxSpeed);
            }

            // The crosshair turns amber while the cannon is cooling down. If there is no cannon,
            // it counts as ready and stays cyan.
            Color tone = (_cannon == null || _cannon.IsReady) ? CyberPalette.Cyan : CyberPalette.Amber;
            // gap is the distance from the centre to the inner end of each arm. At half speed
            // with the defaults: 8 + 0.5 × 10 = 13, so the arms span 13 to 25 px.
            float gap = crosshairGap + speedRatio * crosshairSpread;
            // The arm length is fixed; only the gap widens with speed.
            float length = crosshairLength;
            const float thickness = 2f;

            // 四臂
            HudGfx.Fill(new Rect(cx - thickness * 0.5f, cy - gap - length, thickness, length), Tx(tone, 0.95f));
            // Each arm is a thin rectangle offset from the centre by gap, so the four arms move
            // out together.
            HudGfx.Fill(new Rect(cx - thickness * 0.5f, cy + gap, thickness, length), Tx(tone, 0.95f));
            HudGfx.Fill(new Rect(cx - gap - length, cy - thickness * 0.5f, length, thickness), Tx(tone, 0.95f));
            HudGfx.Fill(new Rect(cx + gap, cy - thickness * 0.5f, length, thickness), Tx(tone, 0.95f));

            // 中心光晕与亮点
            HudGfx.Glow(new Rect(cx - 11, cy - 11, 22, 22), Tx(tone, 0.3f));
            HudGfx.Fill(new Rect(cx - 1.5f, cy - 1.5f, 3f, 3f), Tx(CyberPalette.Paper, 0.9f));

            // 外圈旋转虚线参考圆
            float rr = gap + length + crosshairRingRadius;
            // The ring turns 26° per second on the scaled game clock, so it stops turning when
            // time is paused.
            float spin = Time.time * 26f;
            for (int i = 0; i < 4; i++)
            {
                // The four arc starts are 90° apart, and each arc covers 34°, leaving gaps of 56°
                // between them.
                float a0 = (spin + i * 90f) * Mathf.Deg2Rad;
                float a1 = a0 + 34f * Mathf.Deg2Rad; // 34° 弧段
                // Each arc is drawn as a single straight chord from its start point to its end
                // point.
                Vector2 p0 = new Vector2(cx + Mathf.Cos(a0) * rr, cy + Mathf.Sin(a0) * rr);
                Vector2 p1 = new Vector2(cx + Mathf.Cos(a1) * rr, cy + Mathf.Sin(a1) * rr);
                HudGfx.Line(p0, p1, 1.5f, Tx(tone, 0.5f));
            }
        }

        private void DrawTargetMarker()
        {
            // The marker appears only while the launcher reports a lock and a camera was found.
            if (!showTargetMarker || _launcher == null || !_launcher.HasLock || _camera == null)
            {
                return;
            }

            Transform target = _launcher.LockTarget;
            if (target == null)
            {
                return;
            }

            Vector3 world = target.position;

            Vector3 screenPos = _camera.WorldToScreenPoint(world);
            // A projected depth of 0.05 or less means the target is behind the camera or almost at
            // its near side, where the screen position is not usable.
            if (screenPos.z <= 0.05f)
            {
                return;
            }

            float x = screenPos.x;
            // WorldToScreenPoint measures y from the bottom of the screen, while GUI rects measure
            // it from the top.
            float y = Screen.height - screenPos.y; // GUI 坐标 Y 轴向下
            // 屏幕尺寸按目标自身碰撞体的半径放大，乘以 markerScale
            float worldRadius = 3f;
            Collider targetCollider = target.GetComponentInChildren<Collider>();
            if (targetCollider != null)
            {
                // The collider's bounds extents magnitude is the half-diagonal of its world
                // bounding box, so it covers the whole collider from its centre.
                worldRadius = targetCollider.bounds.extents.magnitude;
            }

            // The target's size on screen is measured by projecting two points one radius above
            // and below it along the camera's up axis. A 40 px span times 1.5 gives a 60 px box.
            Vector3 above = _camera.WorldToScreenPoint(world + _camera.transform.up * worldRadius);
            Vector3 below = _camera.WorldToScreenPoint(world - _camera.transform.up * worldRadius);
            float size = Mathf.Clamp(Mathf.Abs(above.y - below.y) * markerScale, markerMinSize, markerMaxSize);

            // 按锁定优先级切换色温：高优 = 洋红，普通 = 青
            bool highPriority = _launcher.LockPriority >= 10;
            Color markerColor = highPriority ? CyberPalette.Magenta : CyberPalette.Cyan;
            // The pulse swings between 0.44 and 1.0, about once per second (6.5 rad/s).
            float pulse = 0.72f + 0.28f * Mathf.Sin(Time.time * 6.5f);

            // The bracket arms are 34% of the box size, so they scale with the target.
            HudGfx.Brackets(new Rect(x - size * 0.5f, y - size * 0.5f, size, size), Tx(markerColor, pulse), size * 0.34f, 2.5f);

            // 中心十字
            HudGfx.Fill(new Rect(x - 7f, y - 1f, 14f, 2f), Tx(markerColor, pulse * 0.9f));
            HudGfx.Fill(new Rect(x - 1f, y - 7f, 2f, 14f), Tx(markerColor, pulse * 0.9f));
            // The diamond is 0.62 of the box size and has a fixed alpha that does not pulse.
            HudGfx.Diamond(new Vector2(x, y), size * 0.62f, 1.5f, Tx(markerColor, 0.32f));

            // 锁定信息标签（名称 + 距离），位于框体上方
            float labelX = x - 130f;
            float anchorTop = y - size * 0.5f;
            // The 260 px label is centred on the target's x position, and high-priority targets
            // have their name shown in upper case.
            DrawText(new Rect(labelX, anchorTop - 40, 260, 18), highPriority ? target.name.ToUpperInvariant() : target.name, _anchorText, Tx(markerColor, pulse));
            // The distance comes from the launcher rather than being computed here, and is rounded
            // to whole metres.
            DrawText(new Rect(labelX, anchorTop - 22, 260, 18), $"{_launcher.LockDistance:F0} m", _anchorText, Tx(CyberPalette.Steel, 0.9f));

            // 锁定目标的霓虹血条
            Health targetHealth = target.GetComponent<Health>();
            if (targetHealth != null)
            {
                // The target health bar is only drawn if the Health sits on the target's own
                // transform, and it is split into 10 segments below the box.
                HudGfx.SegmentedBar(new Rect(x - size * 0.5f - 6f, y + size * 0.5f + 9f, size + 12f, 5f), targetHealth.Normalized, 10,
                    Op(markerColor, 0.95f), Op(markerColor, 0.18f), Op(CyberPalette.Ink, 0.8f));
            }
        }

        // ================================================================
        // 左下：生命值 / 护盾
        // ================================================================

        private void DrawVitalsPanel()
        {
            // Without player health the whole left panel, including the shield section, is
            // skipped.
            if (_health == null)
            {
                return;
            }

            // The panel is 306 × 104 px, 28 px in from the bottom-left corner, and its bars use
            // 274 px after 16 px of padding on each side.
            Rect panel = new Rect(28, Screen.height - 28 - 104, 306, 104);
            float contentX = panel.x + 16;
            float barWidth = panel.width - 32;

            HudGfx.ChamferPanel(panel, Op(CyberPalette.Ink, 0.8f), Op(CyberPalette.Cyan, 0.85f));
            HudGfx.Scanlines(panel, Op(CyberPalette.Cyan, 0.05f), 1f);

            // ---------- 生命值 ----------
            float hullNorm = _health.Normalized;
            // Above 55% health the hull shows cyan, above 25% amber, and at or below 25% magenta.
            // A value of 0.4 gives amber.
            Color hullColor = hullNorm > 0.55f ? CyberPalette.Cyan : (hullNorm > 0.25f ? CyberPalette.Amber : CyberPalette.Magenta);

            DrawText(new Rect(contentX, panel.y + 7, 160, 18), "HULL", _caption, Tx(CyberPalette.Steel, 0.95f));
            DrawText(new Rect(panel.xMax - 16 - 160, panel.y + 7, 160, 18),
                     $"{_health.Current:F0} / {_health.Max:F0}", _valueRight, Tx(hullColor, 0.98f));

            Rect hullBar = new Rect(contentX, panel.y + 27, barWidth, 13);
            HudGfx.SegmentedBar(hullBar, hullNorm, 14, Op(hullColor, 0.95f), Op(hullColor, 0.14f), Op(CyberPalette.Ink, 0.85f));
            // The glow rect extends 4 px past the bar on each side and 5 px above and below it.
            HudGfx.Glow(new Rect(hullBar.x - 4, hullBar.y - 5, hullBar.width + 8, hullBar.height + 10), Op(hullColor, 0.1f));

            // ---------- 护盾 ----------
            string shieldValue;
            Color shieldColor;
            // A missing shield is handled first, so the later checks can use _shield without
            // testing for null.
            if (_shield == null)
            {
                shieldValue = "N/A";
                shieldColor = CyberPalette.Steel;
            }
            else if (_shield.IsBroken)
            {
                // While the shield is broken, its colour blends between dim and bright magenta
                // about 1.4 times per second (9 rad/s).
                float shieldPulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f);
                shieldColor = CyberPalette.Mix(CyberPalette.MagentaDim, CyberPalette.Magenta, shieldPulse);
                shieldValue = $"OFFLINE {_shield.RegenDelayRemaining:F1}s";
            }
            else if (_shield.IsRegenerating)
            {
                shieldColor = CyberPalette.Lime;
                shieldValue = "REGEN";
            }
            else
            {
                shieldColor = CyberPalette.Lime;
                shieldValue = $"{_shield.Current:F0} / {_shield.Max:F0}";
            }

            DrawText(new Rect(contentX, panel.y + 45, 160, 18), "SHIELD", _caption, Tx(shieldColor, 0.95f));
            DrawText(new Rect(panel.xMax - 16 - 160, panel.y + 45, 160, 18), shieldValue, _valueRight, Tx(shieldColor, 0.98f));

            Rect shieldBar = new Rect(contentX, panel.y + 64, barWidth, 13);
            // With no shield, the bar is drawn empty.
            float shieldNorm = _shield != null ? _shield.Normalized : 0f;
            HudGfx.SegmentedBar(shieldBar, shieldNorm, 14, Op(shieldColor, 0.9f), Op(CyberPalette.LimeDim, 0.5f), Op(CyberPalette.Ink, 0.85f));
            HudGfx.Glow(new Rect(shieldBar.x - 4, shieldBar.y - 5, shieldBar.width + 8, shieldBar.height + 10), Op(shieldColor, 0.09f));

            // ---------- 状态字 ----------
            string status;
            Color statusColor;
            // Status messages are checked in priority order, so a destroyed hull is reported
            // before a broken shield, and critical hull is reported only when the shield is
            // neither broken nor regenerating.
            if (_health.IsDead)
            {
                status = "HULL LOST";
                statusColor = CyberPalette.Magenta;
            }
            else if (_shield != null && _shield.IsBroken)
            {
                status = "SHIELD MATRIX DOWN";
                statusColor = CyberPalette.Magenta;
            }
            else if (_shield != null && _shield.IsRegenerating)
            {
                status = "SHIELD RECHARGING";
                statusColor = CyberPalette.Lime;
            }
            else if (hullNorm <= 0.25f)
            {
                status = "CRITICAL HULL DAMAGE";
                statusColor = CyberPalette.Magenta;
            }
            else
            {
                status = "ALL SYSTEMS NOMINAL";
                statusColor = CyberPalette.Steel;
            }

            DrawText(new Rect(contentX, panel.y + 84, barWidth, 16), status, _caption, Tx(statusColor, 0.9f));
        }

        // ================================================================
        // 右下：武器系统
        // ================================================================

        private void DrawWeaponsPanel()
        {
            // This panel mirrors the vitals panel at the bottom-right. It is drawn even with no
            // weapons, showing "N/A".
            Rect panel = new Rect(Screen.width - 28 - 306, Screen.height - 28 - 104, 306, 104);
            float contentX = panel.x + 16;
            float barWidth = panel.width - 32;

            HudGfx.ChamferPanel(panel, Op(CyberPalette.Ink, 0.8f), Op(CyberPalette.Amber, 0.85f));
            HudGfx.Scanlines(panel, Op(CyberPalette.Amber, 0.05f), 1f);

            // ---------- 炮弹 ----------
            bool cannonReady = _cannon == null || _cannon.IsReady;
            Color cannonColor = cannonReady ? CyberPalette.Cyan : CyberPalette.Amber;
            string cannonValue = _cannon == null
                ? "N/A"
                : (cannonReady ? "READY" : $"CYCLE {_cannon.CooldownRemaining:F2}s");

            DrawText(new Rect(contentX, panel.y + 7, 160, 18), "CANNON", _caption, Tx(CyberPalette.Steel, 0.95f));
            DrawText(new Rect(panel.xMax - 16 - 160, panel.y + 7, 160, 18), cannonValue, _valueRight, Tx(cannonColor, 0.98f));

            Rect cannonBar = new Rect(contentX, panel.y + 27, barWidth, 13);
            // Without a cannon, the bar is drawn full, matching the "ready" colour.
            float cannonNorm = _cannon != null ? _cannon.CooldownNormalized : 1f;
            HudGfx.SegmentedBar(cannonBar, cannonNorm, 20, Op(cannonColor, 0.9f), Op(cannonColor, 0.12f), Op(CyberPalette.Ink, 0.85f));
            HudGfx.Glow(new Rect(cannonBar.x - 4, cannonBar.y - 5, cannonBar.width + 8, cannonBar.height + 10), Op(cannonColor, 0.09f));

            // ---------- 导弹 ----------
            int ammo = _launcher != null ? _launcher.Ammo : 0;
            // If there is no launcher, the panel shows 6 empty slots. The magazine size is kept at
            // least 1 so the slot width division never divides by zero.
            int magazine = _launcher != null ? Mathf.Max(1, _launcher.MagazineSize) : 6;
            bool reloading = _launcher != null && _launcher.IsReloading;
            Color missileColor = reloading ? CyberPalette.Amber : CyberPalette.Magenta;
            string missileValue = _launcher == null
                ? "N/A"
                : (reloading ? $"RELOAD {_launcher.ReloadRemaining:F1}s" : $"{ammo} / {magazine}");

            DrawText(new Rect(contentX, panel.y + 45, 160, 18), "MISSILE", _caption, Tx(CyberPalette.Steel, 0.95f));
            DrawText(new Rect(panel.xMax - 16 - 160, panel.y + 45, 160, 18), missileValue, _valueRight, Tx(missileColor, 0.98f));

            // While reloading, the ammo slots and lock line are replaced by the progress bar and
            // message, and the method returns early.
            if (reloading)
            {
                // 换弹进度条：等着装弹时看得到还要等多久，对齐炮弹 CYCLE 的做法
                HudGfx.SegmentedBar(new Rect(contentX, panel.y + 64, barWidth, 13), _launcher.ReloadProgress, 24,
                    Op(CyberPalette.Amber, 0.85f), Op(CyberPalette.Amber, 0.12f), Op(CyberPalette.Ink, 0.85f));
                DrawText(new Rect(contentX, panel.y + 84, barWidth, 16), "LOADING MAGAZINE", _caption, Tx(CyberPalette.Amber, 0.9f));
                return;
            }

            // 弹药格
            float slotGap = 5f;
            // Slot width is the bar width shared evenly across the magazine and then clamped to
            // 5–16 px. For 6 rounds, (274 − 25) / 6 = 41.5, which is clamped to 16.
            float slotWidth = Mathf.Clamp((barWidth - slotGap * (magazine - 1)) / magazine, 5f, 16f);
            float slotX = contentX;
            for (int i = 0; i < magazine; i++)
            {
                Rect slot = new Rect(slotX, panel.y + 64, slotWidth, 13);
                // Slots below the ammo count are filled; the rest are drawn dark with a faint
                // outline.
                if (i < ammo)
                {
                    HudGfx.Fill(slot, Op(missileColor, 0.92f));
                }
                else
                {
                    HudGfx.Fill(slot, Op(CyberPalette.Ink, 0.9f));
                    HudGfx.Frame(slot, Op(missileColor, 0.35f), 1f);
                }

                slotX += slotWidth + slotGap;
            }

            // 锁定状态
            if (_launcher != null)
            {
                // This line is only reached when not reloading, so it shows the lock state below
                // the ammo slots.
                DrawText(new Rect(contentX, panel.y + 84, barWidth, 16),
                         $"LOCK {(_launcher.HasLock ? "ACQUIRED" : "SEARCHING")}",
                         _caption, Tx(_launcher.HasLock ? CyberPalette.Magenta : CyberPalette.Steel, 0.9f));
            }
        }

        // ================================================================
        // 顶部：波次 / 剩余敌机
        // ================================================================

        private void DrawWavePanel()
        {
            if (_spawner == null)
            {
                return;
            }

            // The panel is 360 × 44 px, centred horizontally 28 px below the top edge, inside the
            // gap left in the top hairlines.
            Rect panel = new Rect(Screen.width * 0.5f - 180, 28, 360, 44);
            HudGfx.ChamferPanel(panel, Op(CyberPalette.Ink, 0.8f), Op(CyberPalette.Cyan, 0.8f));

            float contentX = panel.x + 16;
            string waveText = _spawner.AllWavesCleared
                ? "WAVE COMPLETE"
                : $"WAVE {Mathf.Max(1, _spawner.WaveIndex)} / {_spawner.TotalWaves}";
            Color waveColor = _spawner.AllWavesCleared ? CyberPalette.Cyan : CyberPalette.Paper;

            // 剩余敌机数
            int alive = _spawner.AliveCount;
            // The enemy count turns magenta while any enemies are alive.
            Color aliveColor = alive > 0 ? CyberPalette.Magenta : CyberPalette.Steel;

            DrawText(new Rect(contentX, panel.y + 13, 200, 20), waveText, _value, Tx(waveColor, 0.98f));
            DrawText(new Rect(panel.xMax - 16 - 200, panel.y + 13, 200, 20), $"HOSTILES {alive}", _valueRight, Tx(aliveColor, 0.98f));

            // 两栏之间的细分隔
            HudGfx.Fill(new Rect(panel.x + panel.width * 0.5f - 0.5f, panel.y + 12, 1, 20), Op(CyberPalette.Cyan, 0.35f));
        }

        // ================================================================
        // 胜 / 负 结果面板
        // ================================================================

        private void DrawResultOverlay()
        {
            // The overlay appears only after the battle flow reports that the battle is finished.
            if (_flow == null || !_flow.IsFinished)
            {
                return;
            }

            // 淡入动画
            float fade = _resultAt < 0f ? 1f : Mathf.Clamp01((Time.time - _resultAt) / 0.35f);
            float eased = Mathf.SmoothStep(0f, 1f, fade);

            // Any finished state other than Victory is shown as defeat.
            bool victory = _flow.State == BattleFlow.BattleState.Victory;
            Color result = victory ? CyberPalette.Cyan : CyberPalette.Magenta;

            // 压暗的聚焦层是面板的一部分，不算 HUD 元素，所以不乘 hudOpacity
            HudGfx.Fill(new Rect(0, 0, Screen.width, Screen.height),
                        CyberPalette.Alpha(CyberPalette.Ink, resultVeilAlpha * eased));

            float cx = Screen.width * 0.5f;
            float centerY = Screen.height * 0.36f;
            // The banner opens out from 160 px to 620 px as the fade progresses.
            float width = Mathf.Lerp(160f, 620f, eased);

            Rect banner = new Rect(cx - width * 0.5f, centerY - 54, width, 152);
            HudGfx.ChamferPanel(banner, Op(result, 0.12f * eased), Op(result, 0.9f * eased));
            HudGfx.Scanlines(banner, Op(result, 0.07f * eased), 1f);

            // The title and subtitle rects have a fixed 640 px width, so only the banner behind
            // them grows.
            DrawText(new Rect(cx - 320, centerY - 34, 640, 60), victory ? "VICTORY" : "DEFEAT", _title, Tx(result, eased));
            DrawText(new Rect(cx - 320, centerY + 30, 640, 26), victory ? "ALL HOSTILES DESTROYED" : "HULL INTEGRITY LOST", _subtitle, Tx(CyberPalette.Paper, 0.85f * eased));

            // 标题两侧强调线
            float lineLength = Mathf.Lerp(0f, 140f, eased);
            // The accent lines are skipped until they are longer than 1 px, and they start 120 px
            // either side of the centre.
            if (lineLength > 1f)
            {
                Color lineColor = Op(result, 0.7f * eased);
                float lineY = centerY + 26f;
                HudGfx.Fill(new Rect(cx - lineLength - 120, lineY, lineLength, 2), lineColor);
                HudGfx.Fill(new Rect(cx + 120, lineY, lineLength, 2), lineColor);
            }

            // 底部提示小字
            float hintAlpha = Mathf.Clamp01((Time.time - _resultAt - 0.5f) * 2f);
            DrawText(new Rect(cx - 320, banner.yMax + 22, 640, 20),
                     victory ? "SECTOR SECURED" : "TAB FOR MOUSE FLIGHT   ·   F1 FOR TELEMETRY",
                     _subtitle, Tx(CyberPalette.Steel, 0.75f * hintAlpha));
        }
    }
}
