/*
 * Holds the shared named colours for the UI plus small helpers that set or scale alpha and blend
 * two colours, with all results clamped to 0..1. The base colours are built with the
 * three-argument Color constructor, so each has alpha 1 until a helper changes it.
 */
using UnityEngine;

namespace Spacefight.UI
{
    /// <summary>
    /// 赛博末日（Cyberpunk）风格的配色令牌。
    /// HUD 颜色由此取得，透明度由各 HUD 自己的 Opacity 统一控制。
    /// </summary>
    public static class CyberPalette
    {
        // --------------------------------------------------------
        // 基础色（可直接赋值，但推荐通过下面的方法乘透明度）
        // --------------------------------------------------------
        public static readonly Color Cyan = new Color(0.00f, 0.93f, 1.00f);   // 主信息色 电青
        public static readonly Color CyanDim = new Color(0.00f, 0.34f, 0.44f);   // 青色暗部
        public static readonly Color Magenta = new Color(1.00f, 0.15f, 0.57f);   // 强调色 霓虹洋红
        public static readonly Color MagentaDim = new Color(0.38f, 0.05f, 0.22f);  // 洋红暗部
        public static readonly Color Amber = new Color(1.00f, 0.80f, 0.08f);   // 警告色 琥珀
        public static readonly Color AmberDim = new Color(0.40f, 0.30f, 0.02f);
        public static readonly Color Lime = new Color(0.35f, 1.00f, 0.32f);   // 护盾/安全色
        public static readonly Color LimeDim = new Color(0.09f, 0.32f, 0.11f);
        public static readonly Color Violet = new Color(0.62f, 0.28f, 1.00f);   // 紫
        public static readonly Color Ink = new Color(0.015f, 0.03f, 0.055f);  // 面板底色墨黑
        public static readonly Color Steel = new Color(0.52f, 0.70f, 0.78f);   // 次级文字 冷灰
        public static readonly Color Paper = new Color(0.90f, 0.98f, 1.00f);   // 主文字 冷白

        /// <summary>
        /// 按倍率缩放颜色自身的 alpha。
        /// </summary>
        public static Color Fade(Color color, float multiplier)
        {
            // Because the base colours have alpha 1, Fade(Cyan, 0.5) returns alpha 0.5, while
            // applying Fade again to that result with 0.5 gives 0.25.
            color.a = Mathf.Clamp01(color.a * multiplier);
            return color;
        }

        /// <summary>直接用绝对 alpha</summary>
        public static Color Alpha(Color color, float alpha)
        {
            // Any existing alpha is ignored; CombatHud uses this for the result veil so the value
            // is not affected by HUD opacity.
            color.a = Mathf.Clamp01(alpha);
            return color;
        }

        /// <summary>
        /// 层级透明度 = 基础 alpha × 全局 opacity。
        /// </summary>
        public static Color Level(Color color, float opacity, float baseAlpha)
        {
            // This gives the same result as CombatHud's Op with the opacity passed in explicitly.
            // For example, baseAlpha 0.8 at opacity 0.5 gives 0.4.
            color.a = Mathf.Clamp01(baseAlpha * opacity);
            return color;
        }

        public static Color Mix(Color a, Color b, float t)
        {
            // t is clamped to 0..1 here. A t of 0 returns a and 1 returns b.
            return Color.Lerp(a, b, Mathf.Clamp01(t));
        }
    }
}
