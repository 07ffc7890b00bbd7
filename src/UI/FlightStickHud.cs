/*
 * Draws the mouse-flight stick overlay with IMGUI, but only during repaint events. OnGUI first
 * finds the player ship through a throttled scene search and hides the overlay once its Health
 * reports death. It then builds the label styles once and hands the stick to Draw. Draw either
 * prints an engage hint, or scales the deflection by the motor's gain into a marker offset from
 * screen centre. It picks cyan or amber by saturation and lays out the limit ticks, readout and
 * key hints relative to that same centre and range.
 */
using System;
using Spacefight.Controls;
using Spacefight.Core;
using Spacefight.Ship;
using UnityEngine;

namespace Spacefight.UI
{
    /// <summary>
    /// 鼠标飞行模式的**偏移指示器**：把鼠标舵杆的偏移量画在屏幕中心周围。
    ///
    ///   * 屏幕中心的小方框 = 机头当前的方向；
    ///   * 菱形标记 = 舵量（偏移 × <see cref="PlayerShipMotor.MouseGain"/>）指向的方向，离中心越远舵量越大；
    ///   * 标记从中心拉出的连线 = 舵量大小一目了然；
    ///   * 四个十字刻度 = 舵量上下左右的上限；
    ///   * 舵量达到 saturationLevel 时标记变琥珀色、提示文字出现 `AT LIMIT` = 已打到底。
    ///
    /// 只读取 <see cref="MouseFlightStick"/> 与 <see cref="PlayerShipMotor"/> 的状态，不改动飞控。
    /// 玩家阵亡时不显示；鼠标飞行关闭时只显示开启提示。
    /// 字号按 1080p 归一换算（见 <see cref="HudGfx.UiScale"/>）。
    /// </summary>
    [DisallowMultipleComponent]
    public class FlightStickHud : MonoBehaviour
    {
        [Header("显示")]
        [Tooltip("进入 Play 就显示。关掉后可用 SetVisible 手动控制")]
        [SerializeField] private bool visibleOnStart = true;

        /// <summary>以屏幕中心为原点、这个比例（占屏幕**短边**）处 = 舵量达到上限。
        /// 0.26 大约是屏幕高度的四分之一，圆心处的菱形不会被遮住。</summary>
        [Tooltip("指示器能走多远，占屏幕**短边**的比例。0.26 大约是屏幕高度的四分之一")]
        [Range(0.08f, 0.45f)]
        [SerializeField] private float markerRange = 0.26f;

        /// <summary>舵量超过该大小才显示数值读数，避免回正时数字乱跳。</summary>
        [Tooltip("舵量超过该大小才显示数值读数，避免回正时数字乱跳")]
        [Range(0f, 0.5f)]
        [SerializeField] private float readoutThreshold = 0.06f;

        /// <summary>舵量超过该大小就把颜色转成琥珀色，提示「已经推到底了，再推没有更多」。</summary>
        [Tooltip("舵量超过该大小就把颜色转成琥珀色，提示「已经推到底了，再推没有更多」")]
        [Range(0.5f, 1f)]
        [SerializeField] private float saturationLevel = 0.94f;

        /// <summary>
        /// References cached by ResolveStick. _motor also supplies MouseGain in Draw.
        /// </summary>
        private PlayerShipMotor _motor;
        private MouseFlightStick _stick;
        private Health _health;
        private bool _visible;
        private bool _stylesBuilt;
        /// <summary>
        /// Unscaled time before which ResolveStick will not search the scene again.
        /// </summary>
        private float _nextResolveTime;

        private GUIStyle _caption;
        private GUIStyle _value;
        private GUIStyle _center;

        public bool Visible { get { return _visible; } }

        public void SetVisible(bool on) { _visible = on; }

        private void Awake()
        {
            _visible = visibleOnStart;
        }

        private void OnGUI()
        {
            if (!_visible) { return; }
            // Layout and input events are ignored, so all drawing happens in the repaint pass.
            if (Event.current.type != EventType.Repaint) { return; }

            MouseFlightStick stick = ResolveStick();
            if (stick == null) { return; }
            if (_health != null && _health.IsDead) { return; }

            HudGfx.EnsureInitialized();
            // Styles are built lazily here because MakeLabelStyle reads GUI.skin, which is only
            // usable inside OnGUI. They are built only once, so font sizes follow the screen
            // height at the first draw.
            if (!_stylesBuilt)
            {
                BuildStyles();
                _stylesBuilt = true;
            }

            int oldDepth = GUI.depth;
            // Lower GUI.depth values draw on top of other OnGUI scripts. The previous value is
            // restored after drawing.
            GUI.depth = 9;
            Draw(stick);
            GUI.depth = oldDepth;
        }

        /// <summary>
        /// 舵杆或生命组件还没拿到时，低频（每 0.5 秒）在场景里找一次玩家飞船，
        /// 再从它身上取舵杆与生命组件。
        /// </summary>
        private MouseFlightStick ResolveStick()
        {
            // Once both references are cached, the search is skipped for good. While either is
            // missing, the scene is searched at most every 0.5 s of unscaled time, and the cached
            // stick (possibly null) is returned in between.
            if (_stick != null && _health != null) { return _stick; }
            if (Time.unscaledTime < _nextResolveTime) { return _stick; }
            _nextResolveTime = Time.unscaledTime + 0.5f;

            if (_motor == null) { _motor = FindObjectOfType<PlayerShipMotor>(); }
            if (_motor == null) { return null; }
            // A motor without Health leaves _health null. Later calls then keep retrying every
            // half second while still returning the stick, and the overlay is never hidden for
            // death.
            if (_health == null) { _health = _motor.GetComponent<Health>(); }
            if (_stick == null) { _stick = _motor.Stick; }
            return _stick;
        }

        private void BuildStyles()
        {
            _caption = HudGfx.MakeLabelStyle(11, FontStyle.Bold, TextAnchor.MiddleCenter);
            _value = HudGfx.MakeLabelStyle(13, FontStyle.Bold, TextAnchor.MiddleLeft);
            _center = HudGfx.MakeLabelStyle(12, FontStyle.Bold, TextAnchor.MiddleCenter);
        }

        private void Draw(MouseFlightStick stick)
        {
            if (!stick.Engaged)
            {
                DrawDisengagedHint(stick);
                return;
            }

            // Worked example: at 1920×1080 with markerRange 0.26, range = 1080 × 0.26 = 280.8 px
            // from centre marks full deflection.
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float range = Mathf.Min(Screen.width, Screen.height) * markerRange;

            // Deflection (0.5, 0.2) with a gain of 2 gives (1.0, 0.4), with length about 1.08.
            // Magnitude clamps to 1, so atLimit is true, and the marker sits at the unit vector
            // (0.93, 0.37) × 280.8 ≈ (261, 104) px from centre. GUI y grows downward, so a
            // positive y puts the marker below centre.
            Vector2 deflection = stick.Deflection * _motor.MouseGain;
            float magnitude = Mathf.Clamp01(deflection.magnitude);
            Vector2 marker = center + Vector2.ClampMagnitude(deflection, 1f) * range;
            bool atLimit = magnitude >= saturationLevel;
            Color active = atLimit ? CyberPalette.Amber : CyberPalette.Cyan;

            DrawLimits(center, range, active, magnitude);

            // 机头当前实际瞄准的方向 —— 屏幕中心。
            HudGfx.Frame(new Rect(center.x - 6, center.y - 6, 12, 12), CyberPalette.Alpha(CyberPalette.Steel, 0.55f), 1.4f);

            // Below 0.01 the stick counts as centred and no connecting line is drawn. Otherwise
            // the line's alpha rises from 0.35 toward 0.75 with magnitude.
            if (magnitude > 0.01f)
            {
                HudGfx.Line(center, marker, 1.6f, CyberPalette.Alpha(active, 0.35f + 0.4f * magnitude));
            }

            HudGfx.Glow(new Rect(marker.x - 16, marker.y - 16, 32, 32), CyberPalette.Alpha(active, 0.22f + 0.3f * magnitude));
            HudGfx.Diamond(marker, 9f, 2.2f, CyberPalette.Alpha(active, 0.95f));
            HudGfx.Fill(new Rect(marker.x - 1.5f, marker.y - 1.5f, 3, 3), CyberPalette.Alpha(CyberPalette.Paper, 0.9f));

            if (magnitude > readoutThreshold)
            {
                // Signs are written separately from the absolute values, so zero shows as +0.00
                // and both axes keep a fixed shape.
                string readout = string.Format("YAW {0}{1:0.00}   PITCH {2}{3:0.00}",
                    deflection.x >= 0 ? "+" : "-", Mathf.Abs(deflection.x),
                    deflection.y >= 0 ? "+" : "-", Mathf.Abs(deflection.y));
                HudGfx.Text(new Rect(marker.x + 16, marker.y - 9, 220, 20), readout, _value,
                    CyberPalette.Alpha(CyberPalette.Paper, 0.75f));
            }
            else
            {
                // Shown instead of the readout while magnitude stays at or below readoutThreshold.
                HudGfx.Text(new Rect(center.x - 90, center.y + range * 0.34f, 180, 18), "STICK CENTERED", _caption,
                    CyberPalette.Alpha(CyberPalette.Steel, 0.5f));
            }

            if (stick.AutoCentering)
            {
                HudGfx.Text(new Rect(center.x - 110, center.y - range * 0.72f, 220, 18),
                    "AUTO-CENTER  ·  MOUSE IDLE", _caption,
                    CyberPalette.Alpha(CyberPalette.Amber, 0.8f));
            }

            // The release hint appears only when the stick has a positive auto-centre time;
            // otherwise the suffix is empty.
            string autoCenterSuffix = stick.AutoCenterFullSeconds > 0.01f
                ? "   ·   RELEASE = " + stick.AutoCenterFullSeconds.ToString("0.0") + "s AUTO-CENTER" : "";
            string hint = atLimit
                ? "STICK AT LIMIT   ·   " + KeyName(stick.RecenterKey) + " = CENTER" + autoCenterSuffix
                : KeyName(stick.RecenterKey) + " = CENTER STICK   ·   " + KeyName(stick.EngageKey) + " = MOUSE FLIGHT OFF" + autoCenterSuffix;
            // Both hint variants sit 18 px below the lowest tick, centred in a 600 px wide box.
            HudGfx.Text(new Rect(center.x - 300, center.y + range + 18, 600, 20), hint, _caption,
                CyberPalette.Alpha(CyberPalette.Steel, 0.65f));
        }

        /// <summary>四个十字刻度 = 上下左右的舵量上限。</summary>
        private void DrawLimits(Vector2 center, float reach, Color accent, float magnitude)
        {
            Color tick = CyberPalette.Alpha(CyberPalette.Steel, 0.28f);
            Color active = CyberPalette.Alpha(accent, 0.3f + 0.45f * magnitude);
            for (int i = 0; i < 4; i++)
            {
                // i = 0 to 3 gives 0°, 90°, 180° and 270°, which are right, down, left and up in
                // GUI space.
                float angle = i * 90f * Mathf.Deg2Rad;
                Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                Vector2 tip = center + direction * reach;
                // side is direction turned by 90°, so each tick is a 14 px bar laid across the
                // direction and centred on the tip.
                Vector2 side = new Vector2(-direction.y, direction.x);
                // Ticks stay dim steel while the stick is centred and take the accent colour as
                // soon as it moves.
                HudGfx.Line(tip - side * 7, tip + side * 7, 2f, magnitude > 0.01f ? active : tick);
            }
        }

        private void DrawDisengagedHint(MouseFlightStick stick)
        {
            Vector2 center = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            float range = Mathf.Min(Screen.width, Screen.height) * markerRange;
            HudGfx.Text(new Rect(center.x - 220, center.y + range + 18, 440, 20),
                "MOUSE FLIGHT OFF   ·   " + KeyName(stick.EngageKey) + " TO ENGAGE", _caption,
                CyberPalette.Alpha(CyberPalette.Amber, 0.7f));
        }

        private static string KeyName(KeyCode key)
        {
            // KeyCode.None is shown as a dash, so an unbound key does not print as NONE.
            return key == KeyCode.None ? "-" : key.ToString().ToUpperInvariant();
        }
    }
}
