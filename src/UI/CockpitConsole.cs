/*
 * Draws a three-column cockpit console from a caller-built State snapshot, which the caller is
 * expected to rebuild each frame. The left column shows hull and shield meters. The middle column
 * shows throttle and velocity arc gauges, three system switches and a status line. The right
 * column shows a cannon meter, missile cells or a reload bar, and a wave/hostile line. Draw checks
 * the size, prepares HudGfx and the cached styles, and frames the panel with
 * CockpitGfx.ClusterPanel. It then splits the returned body into three equal columns separated by
 * thin dividers and hands each column to its drawer.
 */
using UnityEngine;

namespace Spacefight.UI
{
    // 飞行模式「一体化飞船控制台」核心区三列：
    //   HULL/VITALS · SYSTEMS（THR/VEL 仪表 + 开关）· FIRE/MISSILE
    // 列宽由面板宽度推导；纯静态绘制，由调用方逐帧喂状态。
    public static class CockpitConsole
    {
        /// <summary>
        /// Label styles shared by every column; EnsureStyles assigns all seven together, so they
        /// stay in step when the UI scale changes.
        /// </summary>
        private static GUIStyle _caption;
        private static GUIStyle _valueSmall;
        private static GUIStyle _valueBig;
        private static GUIStyle _tiny;
        private static GUIStyle _status;
        private static GUIStyle _arcLabel;
        private static GUIStyle _arcValue;

        /// <summary>
        /// Read-only input for one Draw call; texts and colors arrive already formatted and picked,
        /// and the console only lays them out.
        /// </summary>
        public struct State
        {
            // HULL · VITALS
            public float Hull;
            public string HullText;
            public Color HullColor;
            public float ShieldLevel;
            public string ShieldStatus;
            public Color ShieldColor;
            /// <summary>
            /// Selects the integer argument the SHIELD meter gets: 16 when true, 1 when false.
            /// </summary>
            public bool ShieldOnline;

            // FIRE · MISSILE
            public bool CannonAvailable;
            /// <summary>
            /// Ignored while CannonAvailable is false; the cannon meter is then fed 0.
            /// </summary>
            public float CannonCharge;
            public string CannonStatus;
            public Color CannonColor;
            public bool LauncherAvailable;
            /// <summary>
            /// Clamped into 0..Magazine when cells are drawn, so a negative or oversized count
            /// cannot add or remove cells.
            /// </summary>
            public int Ammo;
            /// <summary>
            /// Number of cells drawn; values below 1 still draw one cell.
            /// </summary>
            public int Magazine;
            /// <summary>
            /// When true, the missile cells are replaced by a bar filled from ReloadProgress.
            /// </summary>
            public bool Reloading;
            public float ReloadProgress;
            public string MissileStatus;
            public Color MissileColor;

            // SYSTEMS
            public bool ShieldSystemOn;
            public bool WeaponSystemOn;
            public bool EngineSystemOn;

            // THR · VEL
            public float Throttle;   // 0~1
            /// <summary>
            /// Drives the VEL arc, while SpeedValue is only the printed number, so the two can come
            /// from different scales.
            /// </summary>
            public float SpeedRatio; // 0~1（相对最大速度）
            public float SpeedValue; // 显示速度数值

            // WAVE · STATUS
            public string WaveText;
            public string HostileText;
            public Color MissionColor;
            public string StatusLine;
            public Color StatusColor;
        }

        /// <summary>
        /// Three early exits protect the layout: a raw panel under 60x40, a framed body under
        /// 40x24, or columns under 20 wide. Returning after ClusterPanel leaves the frame drawn
        /// with empty contents.
        /// </summary>
        public static void Draw(Rect panel, State state, float opacity, float textBoost)
        {
            if (panel.width < 60 || panel.height < 40)
            {
                return;
            }

            HudGfx.EnsureInitialized();
            EnsureStyles();

            var body = CockpitGfx.ClusterPanel(panel, CyberPalette.Cyan, opacity);
            if (body.width < 40 || body.height < 24)
            {
                return;
            }

            // Each gap is 2.2% of the body width, and two gaps plus three columns fill it exactly;
            // for a 300-wide body, gap = 6.6 and colW = (300 - 13.2) / 3 = 95.6.
            var gap = body.width * 0.022f;
            var colW = (body.width - gap * 2f) / 3f;
            if (colW < 20)
            {
                return;
            }

            var left = new Rect(body.x, body.y, colW, body.height);
            var mid = new Rect(left.xMax + gap, body.y, colW, body.height);
            var right = new Rect(mid.xMax + gap, body.y, colW, body.height);

            // 列分隔细线
            DrawDivider(new Rect(left.xMax + gap * 0.5f, body.y, Mathf.Max(1f, gap * 0.16f), body.height), opacity);
            // Each divider starts at the middle of its gap and is 16% of the gap wide, never under
            // one pixel; with gap 6.6 that is about 1.06.
            DrawDivider(new Rect(mid.xMax + gap * 0.5f, body.y, Mathf.Max(1f, gap * 0.16f), body.height), opacity);

            DrawVitals(left, state, opacity, textBoost);
            DrawSystems(mid, state, opacity, textBoost);
            DrawWeapons(right, state, opacity, textBoost);
        }

        // ---------------------------- HULL / VITALS ----------------------------

        private static void DrawVitals(Rect column, State s, float opacity, float textBoost)
        {
            // Two equal rows with 8% of the height between them; for height 100, gap = 8 and row =
            // 46, so the SHIELD row starts 54 below the top.
            var gap = column.height * 0.08f;
            var row = (column.height - gap) * 0.5f;

            CockpitGfx.MeterRow(new Rect(column.x, column.y, column.width, row),
                "HULL", s.HullText, s.Hull, 16, s.HullColor, opacity, textBoost, _caption, _valueBig);

            // HULL always passes 16 here, while SHIELD passes 16 or 1 depending on ShieldOnline.
            CockpitGfx.MeterRow(new Rect(column.x, column.y + row + gap, column.width, row),
                "SHIELD", s.ShieldStatus, s.ShieldLevel, s.ShieldOnline ? 16 : 1, s.ShieldColor, opacity, textBoost, _caption, _valueBig);
        }

        // ---------------------------- SYSTEMS · THR / VEL ---------------------

        private static void DrawSystems(Rect column, State s, float opacity, float textBoost)
        {
            // 双仪表（半圆弧盘）+ 三枚拨动开关 + 遥测行
            var gaugeH = column.height * 0.46f;
            // Both gauges are half the column wide and 46% tall; the second is placed from the
            // right edge so the pair meets in the middle.
            var halfW = column.width * 0.5f;

            // F0 rounds to a whole percent, for example Throttle 0.42 prints "42%".
            CockpitGfx.ArcGauge(new Rect(column.x, column.y, halfW, gaugeH),
                s.Throttle, "THR", $"{s.Throttle * 100f:F0}%", CyberPalette.Amber, CyberPalette.AmberDim, opacity, textBoost, _arcLabel, _arcValue);
            // SpeedValue 183.6 prints "184"; the arc fill comes from SpeedRatio instead.
            CockpitGfx.ArcGauge(new Rect(column.xMax - halfW, column.y, halfW, gaugeH),
                s.SpeedRatio, "VEL", $"{s.SpeedValue:F0}", CyberPalette.Cyan, CyberPalette.CyanDim, opacity, textBoost, _arcLabel, _arcValue);

            // 三枚拨动开关（均分）
            var switchY = column.y + column.height * 0.54f;
            var switchH = column.height * 0.26f;
            var padRow = column.width * 0.06f;
            var cellW = (column.width - padRow * 2f) / 3f;
            // All three switches are skipped together when cells would be 8 or narrower or 10 or
            // shorter.
            if (cellW > 8f && switchH > 10f)
            {
                CockpitGfx.ToggleSwitch(new Rect(column.x, switchY, cellW, switchH), s.ShieldSystemOn, "SHLD", CyberPalette.Lime, opacity, textBoost, _tiny);
                CockpitGfx.ToggleSwitch(new Rect(column.x + cellW + padRow, switchY, cellW, switchH), s.WeaponSystemOn, "WPN", CyberPalette.Magenta, opacity, textBoost, _tiny);
                CockpitGfx.ToggleSwitch(new Rect(column.x + (cellW + padRow) * 2f, switchY, cellW, switchH), s.EngineSystemOn, "ENG", CyberPalette.Cyan, opacity, textBoost, _tiny);
            }

            // 底部遥测状态行
            var statusY = column.y + column.height * 0.86f;
            // The status line uses the bottom 14% of the column, starting at 86%.
            HudGfx.Text(new Rect(column.x, statusY, column.width, column.height * 0.14f),
                s.StatusLine, _status, CyberPalette.Level(s.StatusColor, opacity, 0.95f));
        }

        // ---------------------------- FIRE / MISSILE ---------------------------

        private static void DrawWeapons(Rect column, State s, float opacity, float textBoost)
        {
            // Same two-row split as DrawVitals; the cannon meter gets 20 as its integer argument
            // and a charge of 0 whenever CannonAvailable is false.
            var gap = column.height * 0.08f;
            var row = (column.height - gap) * 0.5f;

            // 炮：读数行
            CockpitGfx.MeterRow(new Rect(column.x, column.y, column.width, row),
                "CANNON", s.CannonStatus, s.CannonAvailable ? s.CannonCharge : 0f, 20, s.CannonColor, opacity, textBoost, _caption, _valueSmall);

            // 导弹：弹药格 + 装填进度 + 波次
            var ry = column.y + row + gap;
            // The missile row is cut by height fractions: label and status in the top 34%, cells
            // from 38% to 64%, and the wave/hostile text from 70% to 98%.
            var missileRow = new Rect(column.x, ry, column.width, row);
            HudGfx.Text(new Rect(missileRow.x, missileRow.y, missileRow.width * 0.5f, missileRow.height * 0.34f),
                "MISSILE", _caption, CyberPalette.Level(CyberPalette.Steel, opacity, 0.95f));
            HudGfx.Text(new Rect(missileRow.x + missileRow.width * 0.5f, missileRow.y, missileRow.width * 0.5f, missileRow.height * 0.34f),
                s.MissileStatus, _valueSmall, CyberPalette.Level(s.MissileColor, opacity, 0.98f));

            // 弹匣格（装填中显示进度条，否则已装弹实心、空位描边）
            var cellsRect = new Rect(missileRow.x, missileRow.y + missileRow.height * 0.38f, missileRow.width, missileRow.height * 0.26f);
            // While reloading, a 22-segment amber bar filled by ReloadProgress takes the place of
            // the ammo cells.
            if (s.Reloading)
            {
                HudGfx.SegmentedBar(cellsRect, s.ReloadProgress, 22,
                    CyberPalette.Level(CyberPalette.Amber, opacity, 0.85f), CyberPalette.Level(CyberPalette.Amber, opacity, 0.12f), CyberPalette.Level(CyberPalette.Ink, opacity, 0.85f));
            }
            else
            {
                DrawAmmoCells(cellsRect, s, opacity);
            }

            // 波次 / 威胁
            HudGfx.Text(new Rect(missileRow.x, missileRow.y + missileRow.height * 0.70f, missileRow.width, missileRow.height * 0.28f),
                $"WAVE {s.WaveText}   HOSTILES {s.HostileText}", _status, CyberPalette.Level(s.MissionColor, opacity, 0.92f));
        }

        /// <summary>
        /// Cells are laid left to right with a gap of at least 1.5, or 18% of the height. Each cell
        /// width is clamped to 4..22, so a few cells may not span the rect and many cells run past
        /// its right edge. For width 120, height 10 and Magazine 6: gap 1.8, cellW = (120 - 9) / 6
        /// = 18.5. With Magazine 30 the raw width 2.26 becomes 4, and the row spans 172.2.
        /// </summary>
        private static void DrawAmmoCells(Rect rect, State s, float opacity)
        {
            var magazine = Mathf.Max(1, s.Magazine);
            var loaded = Mathf.Clamp(s.Ammo, 0, magazine);
            var gapCell = Mathf.Max(1.5f, rect.height * 0.18f);
            var cellW = Mathf.Clamp((rect.width - gapCell * (magazine - 1)) / magazine, 4f, 22f);
            var x = rect.x;
            for (var i = 0; i < magazine; i++)
            {
                var cell = new Rect(x, rect.y, cellW, rect.height);
                // The first `loaded` cells are solid in the missile color, and the rest are dark
                // with a faint outline; Ammo 2 of Magazine 4 gives two solid cells and two hollow
                // ones.
                if (i < loaded)
                {
                    HudGfx.Fill(cell, CyberPalette.Level(s.MissileColor, opacity, 0.92f));
                }
                else
                {
                    HudGfx.Fill(cell, CyberPalette.Level(CyberPalette.Ink, opacity, 0.9f));
                    HudGfx.Frame(cell, CyberPalette.Level(s.MissileColor, opacity, 0.35f), 1f);
                }

                x += cellW + gapCell;
            }
        }

        private static void DrawDivider(Rect rect, float opacity)
        {
            HudGfx.Fill(rect, CyberPalette.Level(CyberPalette.Cyan, opacity, 0.28f));
        }

        // ---------------------------- styles -----------------------------------

        private static void EnsureStyles()
        {
            // Styles are rebuilt on the first call, while _caption is still null, or when
            // HudGfx.UiScale has moved by 0.01 or more since the last build.
            var scale = HudGfx.UiScale;
            if (_caption != null && Mathf.Abs(scale - _styledScale) < 0.01f)
            {
                return;
            }

            _styledScale = scale;
            _caption = HudGfx.MakeLabelStyle(11, FontStyle.Bold, TextAnchor.UpperLeft);
            _valueSmall = HudGfx.MakeLabelStyle(13, FontStyle.Normal, TextAnchor.UpperRight);
            _valueBig = HudGfx.MakeLabelStyle(19, FontStyle.Bold, TextAnchor.UpperRight);
            _tiny = HudGfx.MakeLabelStyle(9, FontStyle.Bold, TextAnchor.UpperCenter);
            _status = HudGfx.MakeLabelStyle(11, FontStyle.Normal, TextAnchor.UpperLeft);
            _arcLabel = HudGfx.MakeLabelStyle(9, FontStyle.Bold, TextAnchor.UpperCenter);
            _arcValue = HudGfx.MakeLabelStyle(14, FontStyle.Bold, TextAnchor.UpperCenter);
        }

        /// <summary>
        /// -1 is a scale no real UI uses, so it only marks styles that have never been built; the
        /// null check on _caption already forces that first build.
        /// </summary>
        private static float _styledScale = -1f;
    }
}
