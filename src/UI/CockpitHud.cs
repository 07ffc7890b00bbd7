/*
 * Draws the cockpit HUD on each repaint. It finds the player ship's parts and the battle objects,
 * then builds one CockpitConsole.State snapshot. Using that snapshot and the anchor rectangles
 * from CockpitInterior, it draws the canopy overlays, the dashboard console and, once the battle
 * ends, a result panel. BuildState must run before the draw methods each frame, because the
 * crosshair and the warning strip read the snapshot. Component lookups are retried at most twice a
 * second until the player ship is found, and then they are kept. A subscription to
 * BattleFlow.StateChanged only records when the result panel should start fading in.
 */
using Spacefight.AI;
using Spacefight.Audio;
using Spacefight.Core;
using Spacefight.Controls;
using Spacefight.Game;
using Spacefight.Ship;
using Spacefight.Weapons;
using UnityEngine;

namespace Spacefight.UI
{
    /// <summary>
    /// 座舱 HUD——把飞行状态画在舱内控制台与透明风挡上，
    /// 锁定目标框也在这里画出。
    ///
    /// 位置与座舱对象对齐，全部由 CockpitInterior 登记的锚点矩形给出，
    /// 换舱型后这里不用改任何数字。
    ///
    /// 读数全部取业务类型自己暴露的只读属性（Health.Normalized、
    /// Shield.IsRegenerating、CannonWeapon.CooldownNormalized …），不读私有字段。
    ///
    /// 绘制统一走 HudGfx，面板配色见 CyberPalette / CockpitConsole。
    /// </summary>
    [DisallowMultipleComponent]
    public class CockpitHud : MonoBehaviour
    {
        [Header("整体")]
        [Tooltip("开关 HUD 的按键。与 CombatHud 用同一个键，两边始终同步")]
        [SerializeField] private KeyCode toggleKey = KeyCode.F3;
        [Tooltip("仪表台的不透明度。座舱面板本身已是深色实体，这里给高一点更清楚")]
        [Range(0.2f, 1f)] [SerializeField] private float consoleOpacity = 0.92f;
        [Tooltip("文字亮度补偿。压在深色舱壁上，稍微提亮一点更耐看")]
        [Range(1f, 2.5f)] [SerializeField] private float textBoost = 1.25f;
        /// <summary>
        /// Awake copies this into _visible, and the toggle key flips it after that.
        /// </summary>
        [SerializeField] private bool visibleOnStart = true;

        [Header("调试")]
        [SerializeField] private bool logBinding;

        [Header("风挡")]
        [SerializeField] private bool showCrosshair = true;
        [SerializeField] private bool showTargetMarker = true;
        [Tooltip("波次 / 速度 / 敌机数等读数")]
        [SerializeField] private bool showCanopyReadouts = true;
        [Tooltip("准星四臂与中心的间距（像素，1080p 基准）")]
        [SerializeField] private float crosshairGap = 9f;
        [SerializeField] private float crosshairLength = 16f;
        [Tooltip("全速飞行时准星额外张开的像素")]
        [SerializeField] private float crosshairSpread = 12f;
        /// <summary>
        /// This distance is added beyond the outer end of the arms. At rest with scale 1 the ring
        /// sits at 9 + 16 + 26 = 51 px.
        /// </summary>
        [SerializeField] private float crosshairRingRadius = 26f;

        [Header("仪表台")]
        [SerializeField] private bool showConsole = true;

        [Header("锁定框")]
        [SerializeField] private float markerScale = 1.5f;
        [SerializeField] private float markerMinSize = 30f;
        [SerializeField] private float markerMaxSize = 240f;

        [Header("结果面板")]
        [Range(0f, 1f)] [SerializeField] private float resultVeilAlpha = 0.55f;

        /// <summary>
        /// Resolve fills these fields. Any of them may stay null, and every reader below checks for
        /// that.
        /// </summary>
        private CockpitInterior _interior;
        private Transform _player;
        private ShipController _ship;
        private Health _health;
        private Shield _shield;
        private CannonWeapon _cannon;
        private MissileLauncher _launcher;
        private BattleFlow _flow;
        private EnemySpawner _spawner;
        private Camera _camera;
        /// <summary>
        /// Makes sure StateChanged is subscribed only once, even if Resolve finds BattleFlow again.
        /// </summary>
        private bool _bound;
        private bool _visible;
        /// <summary>
        /// Becomes true only after a player ship is found. Until then OnGUI draws nothing.
        /// </summary>
        private bool _resolved;
        private float _nextResolveTime;
        /// <summary>
        /// Time.time of the last battle state change, or of binding. The value -1 means it was
        /// never set, and then the result panel appears with no fade-in.
        /// </summary>
        private float _resultAt = -1f;

        private GUIStyle _caption;
        private GUIStyle _readout;
        private GUIStyle _readoutRight;
        private GUIStyle _markerText;
        private GUIStyle _warning;
        private GUIStyle _title;
        private GUIStyle _subtitle;
        /// <summary>
        /// The UiScale the styles were built for. The check on _readout also forces the first
        /// build.
        /// </summary>
        private float _styledScale = -1f;

        /// <summary>
        /// Replaced as a whole by BuildState on every repaint.
        /// </summary>
        private CockpitConsole.State _state;

        private void Awake()
        {
            _visible = visibleOnStart;
            // Resolve may fail here if the player ship does not exist yet. OnGUI keeps retrying
            // later.
            Resolve();
        }

        private void OnDestroy()
        {
            if (_flow != null)
                _flow.StateChanged -= HandleBattleStateChanged;
        }

        private void Update()
        {
            // Update runs once per frame, while OnGUI can run several times per frame, so the key
            // flips visibility once per press here.
            if (InputReader.GetKeyDown(toggleKey)) _visible = !_visible;
        }

        private void OnGUI()
        {
            if (!_visible) return;
            // 只在重绘那帧绘制。
            if (Event.current.type != EventType.Repaint) return;
            // The retry is limited by Resolve's own half-second gate, so most unresolved frames
            // return at once.
            if (!_resolved) { Resolve(); if (!_resolved) return; }
            HudGfx.EnsureInitialized();
            EnsureStyles();

            // In IMGUI a higher depth draws further back, so other OnGUI scripts at the default
            // depth 0 draw on top of this HUD. The depth a script leaves set is the one it is
            // sorted by, so it is not put back.
            GUI.depth = 10;
            DrawAll();
        }

        private void Resolve()
        {
            // Unscaled time keeps the retry going while the game is paused with timeScale at 0.
            if (Time.unscaledTime < _nextResolveTime) return;
            _nextResolveTime = Time.unscaledTime + 0.5f;

            if (_interior == null) _interior = GetComponent<CockpitInterior>();

            PlayerShipMotor player = FindObjectOfType<PlayerShipMotor>();
            // Returning here leaves _resolved false, so OnGUI tries again after the gate opens.
            if (player == null) return;

            _player = player.transform;
            _ship = _player.GetComponent<ShipController>();
            _health = _player.GetComponent<Health>();
            _shield = _player.GetComponent<Shield>();
            // The weapons are searched among the children of the player, not only on its root
            // object.
            _cannon = _player.GetComponentInChildren<CannonWeapon>();
            _launcher = _player.GetComponentInChildren<MissileLauncher>();
            _spawner = FindObjectOfType<EnemySpawner>();
            // Prefers the cockpit's own camera and falls back to the main camera for projecting
            // the target marker.
            _camera = _interior != null ? _interior.Cam : null;
            if (_camera == null) _camera = Camera.main;

            _flow = FindObjectOfType<BattleFlow>();
            if (_flow != null && !_bound)
            {
                _flow.StateChanged += HandleBattleStateChanged;
                // Setting _resultAt now gives the result panel a fade start time even if no state
                // change event comes later.
                _flow.SetTemporaryBanner(false);  // UI 接手后关掉大字横幅，避免重叠
                _resultAt = Time.time;
                _bound = true;
            }

            // OnGUI never calls Resolve again after this, so the references found here stay in
            // use.
            _resolved = true;

            if (logBinding)
                Debug.Log($"[CockpitHud] 已绑定 {_player.name} | interior={_interior != null} health={_health != null} "
                          + $"shield={_shield != null} cannon={_cannon != null} missile={_launcher != null} flow={_flow != null}", this);
        }

        /// <summary>
        /// Each state change restarts the result panel's fade-in and hint delay.
        /// </summary>
        private void HandleBattleStateChanged(BattleFlow.BattleState state) { _resultAt = Time.time; }

        private bool TryGetAnchor(CockpitInterior.AnchorId id, out Rect rect)
        {
            if (_interior != null && _interior.TryGetRect(id, out rect)) return true;
            // On failure the rectangle is zero-sized; callers skip drawing instead of using it.
            rect = new Rect(0f, 0f, 0f, 0f);
            return false;
        }

        private void DrawAll()
        {
            // The two anchors are independent; a missing one only removes its own part of the HUD.
            var dashAvailable = TryGetAnchor(CockpitInterior.AnchorId.Dash, out Rect dashRect);
            var hasCanopy = TryGetAnchor(CockpitInterior.AnchorId.Canopy, out Rect canopyRect);

            // Must come before the draw calls, because DrawCrosshair reads _state.SpeedRatio and
            // DrawWarningStrip reads _state.Reloading.
            BuildState();

            if (hasCanopy)
            {
                // The marker is placed by camera projection, not by the canopy rectangle, but it
                // is still only drawn when a canopy anchor exists.
                DrawTargetMarker();
                if (showCrosshair) DrawCrosshair(canopyRect);
                if (showCanopyReadouts) DrawCanopyReadouts(canopyRect);
            }
            else if (showCrosshair)  // 旧舱型兜底
            {
                DrawCrosshair(new Rect(0f, 0f, Screen.width, Screen.height));
            }

            if (showConsole && dashAvailable)
                CockpitConsole.Draw(dashRect, _state, consoleOpacity, textBoost);

            // Drawn last and outside the anchor checks, so the result panel covers everything
            // else.
            DrawResultOverlay();
        }

        // ------------------------------------------------------------ state

        private void BuildState()
        {
            // A fresh struct each call means no field carries over from an earlier frame when a
            // component goes missing.
            var s = new CockpitConsole.State();

            float hp = _health != null ? _health.Normalized : 0f;
            s.Hull = hp;
            // Uses strict greater-than. Health 0.6 gives cyan, exactly 0.55 gives amber, and 0.25
            // or below gives magenta.
            s.HullColor = hp > 0.55f ? CyberPalette.Cyan : (hp > 0.25f ? CyberPalette.Amber : CyberPalette.Magenta);
            s.HullText = _health != null ? $"{_health.Current:F0} / {_health.Max:F0}" : "N/A";

            if (_shield == null)
            {
                s.ShieldLevel = 0f; s.ShieldOnline = false;
                s.ShieldColor = CyberPalette.Steel; s.ShieldStatus = "N/A";
            }
            else if (_shield.IsBroken)
            {
                // A sine wave from 0 to 1 at 9 rad/s, about 1.4 cycles per second, blends the two
                // magentas.
                float blink = 0.5f + 0.5f * Mathf.Sin(Time.time * 9f);
                s.ShieldLevel = _shield.Normalized; s.ShieldOnline = false;
                s.ShieldColor = CyberPalette.Mix(CyberPalette.MagentaDim, CyberPalette.Magenta, blink);
                s.ShieldStatus = $"OFFLINE {_shield.RegenDelayRemaining:F1}s";
            }
            else if (_shield.IsRegenerating)
            {
                s.ShieldLevel = _shield.Normalized; s.ShieldOnline = true;
                s.ShieldColor = CyberPalette.Lime; s.ShieldStatus = "REGEN";
            }
            else
            {
                s.ShieldLevel = _shield.Normalized; s.ShieldOnline = true;
                s.ShieldColor = CyberPalette.Lime;
                s.ShieldStatus = $"{_shield.Current:F0} / {_shield.Max:F0}";
            }

            // When there is no cannon, this counts as ready, so the crosshair stays cyan; the
            // status still shows N/A.
            bool cannonReady = _cannon == null || _cannon.IsReady;
            s.CannonAvailable = _cannon != null;
            s.CannonCharge = _cannon != null ? _cannon.CooldownNormalized : 0f;
            s.CannonColor = cannonReady ? CyberPalette.Cyan : CyberPalette.Amber;
            s.CannonStatus = _cannon == null ? "N/A" : (cannonReady ? "READY" : $"CYCLE {_cannon.CooldownRemaining:F2}s");

            s.LauncherAvailable = _launcher != null;
            s.Ammo = _launcher != null ? _launcher.Ammo : 0;
            // Never less than 1. Without a launcher it is 6, so the console still has a magazine
            // count to show.
            s.Magazine = _launcher != null ? Mathf.Max(1, _launcher.MagazineSize) : 6;
            s.Reloading = _launcher != null && _launcher.IsReloading;
            s.ReloadProgress = _launcher != null ? _launcher.ReloadProgress : 0f;
            s.MissileColor = s.Reloading ? CyberPalette.Amber : CyberPalette.Magenta;
            s.MissileStatus = _launcher == null ? "N/A"
                : (s.Reloading ? $"RELOAD {_launcher.ReloadRemaining:F1}s" : $"{s.Ammo} / {s.Magazine}");

            s.ShieldSystemOn = _shield != null && !_shield.IsBroken;
            // The weapon light is on when any cannon exists, or when the launcher still has
            // missiles.
            s.WeaponSystemOn = _cannon != null || (_launcher != null && s.Ammo > 0);
            // When no Health component is found, the ship counts as alive for the engine light.
            s.EngineSystemOn = _ship != null && !(_health != null && _health.IsDead);

            if (_ship != null)
            {
                ShipMotionSettings m = _ship.Motion;
                // Max(1) keeps both divisors positive. For example, with min 20, max 120, current
                // 60 and target 70, SpeedRatio = 60 / 120 = 0.5 and Throttle = (70 − 20) / 100 =
                // 0.5.
                float topSpeed = Mathf.Max(1f, m.maxSpeed);
                float speedRange = Mathf.Max(1f, m.maxSpeed - m.minSpeed);
                s.SpeedValue = _ship.CurrentSpeed;
                s.SpeedRatio = Mathf.Clamp01(_ship.CurrentSpeed / topSpeed);
                s.Throttle = Mathf.Clamp01((_ship.TargetSpeed - m.minSpeed) / speedRange);
            }

            if (_spawner != null)
            {
                // The wave number is shown as at least 1, so WaveIndex 0 of 5 reads "1/5".
                s.WaveText = _spawner.AllWavesCleared ? "CLEAR" : $"{Mathf.Max(1, _spawner.WaveIndex)}/{_spawner.TotalWaves}";
                s.HostileText = _spawner.AliveCount.ToString();
                // Cyan when all waves are cleared, magenta while enemies are alive, and steel
                // between waves.
                s.MissionColor = _spawner.AllWavesCleared ? CyberPalette.Cyan
                    : (_spawner.AliveCount > 0 ? CyberPalette.Magenta : CyberPalette.Steel);
            }
            else { s.WaveText = "-"; s.HostileText = "-"; s.MissionColor = CyberPalette.Steel; }

            // The first matching case wins. With no Health, hp is 0, so the chain reaches the
            // critical hull line unless a shield case matches first.
            if (_health != null && _health.IsDead) { s.StatusLine = "HULL LOST"; s.StatusColor = CyberPalette.Magenta; }
            else if (_shield != null && _shield.IsBroken) { s.StatusLine = "SHIELD MATRIX DOWN"; s.StatusColor = CyberPalette.Magenta; }
            else if (_shield != null && _shield.IsRegenerating) { s.StatusLine = "SHIELD RECHARGING"; s.StatusColor = CyberPalette.Lime; }
            else if (hp <= 0.25f) { s.StatusLine = "CRITICAL HULL DAMAGE"; s.StatusColor = CyberPalette.Magenta; }
            else { s.StatusLine = "ALL SYSTEMS NOMINAL"; s.StatusColor = CyberPalette.Steel; }

            _state = s;
        }

        // --------------------------------------------------------- canopy

        private void DrawCanopyReadouts(Rect canopy)
        {
            // Sizes follow the canopy with pixel minimums. For a 1000×400 canopy: pad 12, row
            // height 34, and side margins 40 px.
            float pad = Mathf.Max(6f, canopy.height * 0.030f);
            float h = Mathf.Max(15f, canopy.height * 0.085f);
            float left = canopy.x + canopy.width * 0.040f;
            float right = canopy.xMax - canopy.width * 0.040f;
            float top = canopy.y + pad;

            HudGfx.Text(new Rect(left, top, canopy.width * 0.300f, h),
                        $"WAVE {_state.WaveText}", _readout, CyberPalette.Level(CyberPalette.Paper, consoleOpacity, 0.95f));
            HudGfx.Text(new Rect(right - canopy.width * 0.300f, top, canopy.width * 0.300f, h),
                        $"HOSTILES {_state.HostileText}", _readoutRight, CyberPalette.Level(_state.MissionColor, consoleOpacity, 0.98f));

            // 速度读数放在风挡顶部居中。
            string spd = _ship != null ? $"{_ship.CurrentSpeed:F0} m/s" : "--";
            // Starts 15% of the width left of centre and is 30% wide, so the speed sits centred.
            HudGfx.Text(new Rect(canopy.center.x - canopy.width * 0.150f, top, canopy.width * 0.300f, h),
                        spd, _readout, CyberPalette.Level(CyberPalette.Cyan, consoleOpacity, 0.95f));

            // 读数下方一条细发光分隔线。
            HudGfx.Fill(new Rect(canopy.x + canopy.width * 0.10f, top + h + pad * 0.35f, canopy.width * 0.80f, Mathf.Max(1f, 1.4f * HudGfx.UiScale)),
                        CyberPalette.Level(CyberPalette.Cyan, consoleOpacity, 0.28f));

            // Placed under the separator line, as a full-width row of the same height.
            DrawWarningStrip(new Rect(canopy.x, top + h + pad * 1.2f, canopy.width, h));
        }

        private void DrawWarningStrip(Rect rect)
        {
            // The first matching case wins. If none matches, msg stays null and nothing is drawn.
            string msg = null;
            Color col = CyberPalette.Magenta;

            if (_health != null && _health.IsDead) { msg = "!! HULL INTEGRITY LOST !!"; col = CyberPalette.Magenta; }
            else if (_shield != null && _shield.IsBroken) { msg = $"!! SHIELD OFFLINE — {_shield.RegenDelayRemaining:F1}s !!"; col = CyberPalette.Magenta; }
            else if (!_state.Reloading && _launcher != null && _launcher.Ammo <= 0) { msg = "!! MISSILE MAGAZINE EMPTY !!"; col = CyberPalette.Amber; }
            else if (GameAudio.Muted) { msg = "AUDIO MUTED"; col = CyberPalette.Steel; }

            if (string.IsNullOrEmpty(msg)) return;

            // Varies between 0.1 and 1.0 at 7.5 rad/s.
            float blink = 0.55f + 0.45f * Mathf.Sin(Time.time * 7.5f);
            HudGfx.Text(rect, msg, _warning, CyberPalette.Level(col, consoleOpacity, blink));
        }

        // ------------------------------------------------------ crosshair

        private void DrawCrosshair(Rect area)
        {
            // The crosshair is always centred on the whole screen; the area argument does not
            // affect where it goes.
            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;
            float s = HudGfx.UiScale;
            float speedRatio = _state.SpeedRatio;

            Color baseCol = (_cannon == null || _cannon.IsReady) ? CyberPalette.Cyan : CyberPalette.Amber;

            // 四臂与中心的间距随速度张开。
            float g = (crosshairGap + speedRatio * crosshairSpread) * s;
            float len = crosshairLength * s;
            // The thickness never drops below 1.5 px, so the arms stay visible at small UI scales.
            float th = Mathf.Max(1.5f, 2f * s);

            HudGfx.Fill(new Rect(cx - th * 0.5f, cy - g - len, th, len), CyberPalette.Level(baseCol, consoleOpacity, 0.95f));
            HudGfx.Fill(new Rect(cx - th * 0.5f, cy + g, th, len), CyberPalette.Level(baseCol, consoleOpacity, 0.95f));
            HudGfx.Fill(new Rect(cx - g - len, cy - th * 0.5f, len, th), CyberPalette.Level(baseCol, consoleOpacity, 0.95f));
            HudGfx.Fill(new Rect(cx + g, cy - th * 0.5f, len, th), CyberPalette.Level(baseCol, consoleOpacity, 0.95f));

            // 发光的中心瞄准点。
            float dot = Mathf.Max(8f, 11f * s);
            HudGfx.Glow(new Rect(cx - dot, cy - dot, dot * 2f, dot * 2f), CyberPalette.Level(baseCol, consoleOpacity, 0.28f));
            HudGfx.Fill(new Rect(cx - 1.5f * s, cy - 1.5f * s, 3f * s, 3f * s),
                        CyberPalette.Level(CyberPalette.Paper, consoleOpacity, 0.9f));

            // 外圈四段旋转的短线，中间留缺口，不闭合成整圆。
            float ringR = g + len + crosshairRingRadius * s;
            float t = Time.time * 26f;
            for (int i = 0; i < 4; i++)
            {
                float a0 = (t + i * 90f) * Mathf.Deg2Rad;
                float a1 = a0 + 34f * Mathf.Deg2Rad;
                Vector2 p0 = new Vector2(cx + Mathf.Cos(a0) * ringR, cy + Mathf.Sin(a0) * ringR);
                Vector2 p1 = new Vector2(cx + Mathf.Cos(a1) * ringR, cy + Mathf.Sin(a1) * ringR);
                HudGfx.Line(p0, p1, Mathf.Max(1f, 1.5f * s), CyberPalette.Level(baseCol, consoleOpacity, 0.50f));
            }
        }

        // --------------------------------------------------- target marker

        private void DrawTargetMarker()
        {
            // Every condition needed for the marker is checked here, so the code below can assume
            // a lock and a camera.
            if (!showTargetMarker || _launcher == null || !_launcher.HasLock || _camera == null) return;
            Transform target = _launcher.LockTarget;
            if (target == null) return;
            Vector3 worldPos = target.position;

            Vector3 screen = _camera.WorldToScreenPoint(worldPos);
            // Points behind the camera or almost on its plane would project mirrored or unstable,
            // so they are skipped.
            if (screen.z <= 0.05f) return;
            float sx = screen.x;
            // WorldToScreenPoint measures y from the bottom, but GUI rectangles measure from the
            // top.
            float sy = Screen.height - screen.y;

            // The collider's half-diagonal gives the target's size. Without a collider, 3 world
            // units are used.
            float radius = 3f;
            Collider col = target.GetComponentInChildren<Collider>();
            if (col != null) radius = col.bounds.extents.magnitude;

            Vector3 up = _camera.transform.up;
            // Projects two points one radius above and below along the camera's up direction. With
            // a 40 px gap and scale 1.5 that gives 60, inside the 30–240 range at UiScale 1.
            Vector3 s0 = _camera.WorldToScreenPoint(worldPos + up * radius);
            Vector3 s1 = _camera.WorldToScreenPoint(worldPos - up * radius);
            float s = HudGfx.UiScale;
            float size = Mathf.Clamp(Mathf.Abs(s0.y - s1.y) * markerScale, markerMinSize * s, markerMaxSize * s);

            // Locks with priority 10 or more turn magenta and show the name in upper case.
            bool highPriority = _launcher.LockPriority >= 10;
            Color tCol = highPriority ? CyberPalette.Magenta : CyberPalette.Cyan;
            // Varies between 0.44 and 1.0 and drives the brackets, the cross and the name.
            float pulse = 0.72f + 0.28f * Mathf.Sin(Time.time * 6.5f);

            HudGfx.Brackets(new Rect(sx - size * 0.5f, sy - size * 0.5f, size, size),
                            CyberPalette.Level(tCol, consoleOpacity, pulse), size * 0.34f, 2.5f * s);

            // 中心一个小十字 + 外圈菱形。
            float cs = 7f * s;
            HudGfx.Fill(new Rect(sx - cs, sy - 1f * s, cs * 2f, 2f * s), CyberPalette.Level(tCol, consoleOpacity, pulse * 0.9f));
            HudGfx.Fill(new Rect(sx - 1f * s, sy - cs, 2f * s, cs * 2f), CyberPalette.Level(tCol, consoleOpacity, pulse * 0.9f));
            HudGfx.Diamond(new Vector2(sx, sy), size * 0.62f, 1.5f * s, CyberPalette.Level(tCol, consoleOpacity, 0.32f));

            // The name and the distance sit 40 and 22 scaled pixels above the box, in a 260-wide
            // centred strip.
            float w = 260f * s;
            float left = sx - w * 0.5f;
            float top0 = sy - size * 0.5f;
            HudGfx.Text(new Rect(left, top0 - 40f * s, w, 18f * s),
                        highPriority ? target.name.ToUpperInvariant() : target.name, _markerText, CyberPalette.Level(tCol, consoleOpacity, pulse));
            HudGfx.Text(new Rect(left, top0 - 22f * s, w, 18f * s),
                        $"{_launcher.LockDistance:F0} m", _markerText, CyberPalette.Level(CyberPalette.Steel, consoleOpacity, 0.9f));

            // Only targets with their own Health component get the ten-segment bar under the box.
            var targetHealth = target.GetComponent<Health>();
            if (targetHealth != null)
                HudGfx.SegmentedBar(new Rect(sx - size * 0.5f - 6f * s, sy + size * 0.5f + 9f * s, size + 12f * s, 5f * s),
                                    targetHealth.Normalized, 10,
                                    CyberPalette.Level(tCol, consoleOpacity, 0.95f),
                                    CyberPalette.Level(tCol, consoleOpacity, 0.18f),
                                    CyberPalette.Level(CyberPalette.Ink, consoleOpacity, 0.8f));
        }

        // ---------------------------------------------------- result panel

        private void DrawResultOverlay()
        {
            // No overlay is drawn until BattleFlow reports the battle as finished.
            if (_flow == null || !_flow.IsFinished) return;

            // The fade-in takes 0.35 s. At 0.175 s, age is 0.5, and SmoothStep gives 0.5 as well.
            float age = _resultAt < 0f ? 1f : Mathf.Clamp01((Time.time - _resultAt) / 0.35f);
            float ease = Mathf.SmoothStep(0f, 1f, age);

            bool victory = _flow.State == BattleFlow.BattleState.Victory;
            Color stateCol = victory ? CyberPalette.Cyan : CyberPalette.Magenta;

            // 暗场：把注意力收在中央面板上。
            HudGfx.Fill(new Rect(0f, 0f, Screen.width, Screen.height),
                        CyberPalette.Alpha(CyberPalette.Ink, resultVeilAlpha * ease));

            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.34f;
            // The panel grows from 160 to 620 px wide while its height stays 152.
            float w = Mathf.Lerp(160f, 620f, ease);
            var panel = new Rect(cx - w * 0.5f, cy - 54f, w, 152f);
            HudGfx.ChamferPanel(panel, CyberPalette.Level(stateCol, consoleOpacity, 0.12f * ease),
                                CyberPalette.Level(stateCol, consoleOpacity, 0.9f * ease));
            HudGfx.Scanlines(panel, CyberPalette.Level(stateCol, consoleOpacity, 0.07f * ease), 1f);

            HudGfx.Text(new Rect(cx - 320f, cy - 34f, 640f, 60f),
                        victory ? "VICTORY" : "DEFEAT", _title, CyberPalette.Level(stateCol, consoleOpacity, ease));
            HudGfx.Text(new Rect(cx - 320f, cy + 30f, 640f, 26f),
                        victory ? "ALL HOSTILES DESTROYED" : "HULL INTEGRITY LOST", _subtitle,
                        CyberPalette.Level(CyberPalette.Paper, consoleOpacity, 0.85f * ease));

            // The hint starts 0.5 s after the state change and is fully shown at 1.0 s. With
            // _resultAt at -1 it is shown at once.
            float hintAge = Mathf.Clamp01((Time.time - _resultAt - 0.5f) * 2f);
            HudGfx.Text(new Rect(cx - 320f, panel.yMax + 22f, 640f, 20f),
                        "TAB FOR MOUSE FLIGHT   ·   V FOR CHASE VIEW   ·   F1 FOR TELEMETRY", _subtitle,
                        CyberPalette.Level(CyberPalette.Steel, consoleOpacity, 0.75f * hintAge));
        }

        // ---------------------------------------------------------- style

        private void EnsureStyles()
        {
            float s = HudGfx.UiScale;
            // Styles are rebuilt only when UiScale changes by 0.01 or more, or on the first call.
            if (_readout != null && Mathf.Abs(s - _styledScale) < 0.01f) return;
            _styledScale = s;

            _caption = HudGfx.MakeLabelStyle(11, FontStyle.Bold, TextAnchor.UpperLeft);
            _readout = HudGfx.MakeLabelStyle(15, FontStyle.Bold, TextAnchor.UpperLeft);
            _readoutRight = HudGfx.MakeLabelStyle(15, FontStyle.Bold, TextAnchor.UpperRight);
            _markerText = HudGfx.MakeLabelStyle(13, FontStyle.Bold, TextAnchor.UpperCenter);
            _warning = HudGfx.MakeLabelStyle(16, FontStyle.Bold, TextAnchor.UpperCenter);
            _title = HudGfx.MakeLabelStyle(46, FontStyle.Bold, TextAnchor.MiddleCenter);
            _subtitle = HudGfx.MakeLabelStyle(16, FontStyle.Normal, TextAnchor.MiddleCenter);
        }
    }
}
