/*
 * Provides static IMGUI drawing helpers that tint a few procedurally built white textures through
 * GUI.color or GUI.contentColor. EnsureInitialized must run before any shape is drawn, because
 * Fill, Glow, Scanlines and the panel helpers draw from the cached textures. Frame, Line, Diamond,
 * Brackets and SegmentedBar are all built from Fill on the 1×1 solid texture, and Line reaches any
 * angle by rotating GUI.matrix. Each helper that changes GUI.color, GUI.contentColor or GUI.matrix
 * restores it before returning.
 */
using UnityEngine;

namespace Spacefight.UI
{
    /// <summary>
    /// HUD 的绘制原语（IMGUI）。
    ///
    /// 几何用旋转后的轴对齐矩形（钻石 = 四条旋转线段，任意倾角的线 = 旋转矩形），一套
    /// `Fill` 原语搭出所有形状。另外提供斜切角面板（9-slice）、扫描线、径向光晕、
    /// 四角取景框与分段进度条。贴图在 <see cref="EnsureInitialized"/> 里运行时生成。
    ///
    /// 文字用基于 GUI.skin.label 的 GUIStyle，颜色走 GUI.contentColor。
    /// </summary>
    public static class HudGfx
    {
        /// <summary>斜切宽度（GUI 像素），9-slice 四角的绘制尺寸。</summary>
        public const float Chamfer = 14f;

        // ------------------------------------------------------------------ 贴图资源

        private const int TexSize = 64;
        /// <summary>
        /// Corner size inside the 64 px chamfer textures. It equals Chamfer, so NineSlice draws
        /// corners at 1:1.
        /// </summary>
        private const int TexChamfer = 14;
        /// <summary>描边贴图的边缘环带厚度（贴图像素）。</summary>
        private const int TexEdge = 3;
        /// <summary>
        /// Rows per scanline period. Scanlines divides by this to work out how many times the
        /// texture repeats.
        /// </summary>
        private const int ScanlineHeight = 6;

        /// <summary>
        /// Created by EnsureInitialized and shared by every caller. HideAndDontSave keeps them out
        /// of the scene hierarchy and out of saved assets.
        /// </summary>
        private static Texture2D _solid;
        private static Texture2D _chamferFill;
        private static Texture2D _chamferEdge;
        private static Texture2D _scanline;
        private static Texture2D _glow;

        /// <summary>
        /// HUD 缩放系数：**以屏幕高度为准**、1080p = 1.0，限制在 0.7 ~ 2.5 之间。
        /// </summary>
        public static float UiScale
        {
            // At 720 rows, 720 / 1080 ≈ 0.67 clamps up to 0.7; at 2160 rows the scale is 2.0.
            get { return Mathf.Clamp(Screen.height / 1080f, 0.7f, 2.5f); }
        }

        /// <summary>
        /// 按当前 UI 缩放构造一套文字样式。
        /// </summary>
        public static GUIStyle MakeLabelStyle(int referenceFontSize, FontStyle fontStyle, TextAnchor anchor)
        {
            // Reads GUI.skin, so this must be called from inside OnGUI.
            GUIStyle s = new GUIStyle(GUI.skin.label);
            // Example: size 11 at 1440 rows gives 11 × 1.33 ≈ 14.7, which rounds to 15. Sizes
            // never drop below 6.
            s.fontSize = Mathf.Max(6, Mathf.RoundToInt(referenceFontSize * UiScale));
            s.fontStyle = fontStyle;
            s.alignment = anchor;
            s.richText = false;
            s.wordWrap = false;
            s.clipping = TextClipping.Clip;   // 超出文本盒的部分裁掉
            s.padding = new RectOffset(0, 0, 0, 0);
            s.normal.textColor = Color.white;          // 真实颜色运行时写进 GUI.contentColor
            return s;
        }

        /// <summary>用给定颜色与样式绘制文字（颜色走 GUI.contentColor，每次使用都会自行复位）。</summary>
        public static void Text(Rect rect, string content, GUIStyle style, Color color)
        {
            // Nearly transparent colours and empty strings draw nothing.
            if (color.a <= 0.002f || string.IsNullOrEmpty(content)) { return; }
            Color prev = GUI.contentColor;
            GUI.contentColor = color;
            GUI.Label(rect, content, style);
            GUI.contentColor = prev;
        }

        public static void EnsureInitialized()
        {
            // If any texture is missing, including one Unity has destroyed that now compares equal
            // to null, all five are rebuilt.
            if (_solid != null && _chamferFill != null && _chamferEdge != null && _scanline != null && _glow != null) { return; }
            _solid = BuildSolid();
            _chamferFill = BuildChamfer(false);
            _chamferEdge = BuildChamfer(true);
            _scanline = BuildScanline();
            _glow = BuildGlow();
        }

        // ------------------------------------------------------------------ 基础几何

        public static void Fill(Rect rect, Color color)
        {
            // Empty or negative rects and near-transparent colours are skipped. The white texture
            // takes its tint from GUI.color.
            if (rect.width <= 0f || rect.height <= 0f || color.a <= 0.002f) { return; }
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, _solid);
            GUI.color = prev;
        }

        public static void Frame(Rect rect, Color color, float width)
        {
            // Top and bottom span the full width while the sides are shortened by 2 × width, so
            // translucent edges do not overlap at the corners. A 12 px frame of width 1.4 gets
            // side bars 12 − 2.8 = 9.2 px tall.
            Fill(new Rect(rect.x, rect.y, rect.width, width), color);
            Fill(new Rect(rect.x, rect.yMax - width, rect.width, width), color);
            Fill(new Rect(rect.x, rect.y + width, width, rect.height - width * 2f), color);
            Fill(new Rect(rect.xMax - width, rect.y + width, width, rect.height - width * 2f), color);
        }

        /// <summary>任意朝向的实心线段（旋转矩形，绕端点 from 旋转）。</summary>
        public static void Line(Vector2 from, Vector2 to, float width, Color color)
        {
            Vector2 d = to - from;
            float length = d.magnitude;
            if (length < 0.01f || width <= 0f || color.a <= 0.002f) { return; }
            // Atan2 on GUI coordinates, where y points down, gives the angle that
            // RotateAroundPivot needs to lay a horizontal bar along from→to.
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            Matrix4x4 previous = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, from);
            // The bar starts at from and is centred on the line by shifting it up by half the
            // width. The matrix is restored right after.
            Fill(new Rect(from.x, from.y - width * 0.5f, length, width), color);
            GUI.matrix = previous;
        }

        /// <summary>四条线段组成的菱形线框（中心对称，顶点在上下左右）。</summary>
        public static void Diamond(Vector2 center, float radius, float width, Color color)
        {
            // radius is the distance from center to each vertex, so the diamond spans 2 × radius
            // on both axes.
            Vector2 top = new Vector2(center.x, center.y - radius);
            Vector2 right = new Vector2(center.x + radius, center.y);
            Vector2 bottom = new Vector2(center.x, center.y + radius);
            Vector2 left = new Vector2(center.x - radius, center.y);
            Line(top, right, width, color);
            Line(right, bottom, width, color);
            Line(bottom, left, width, color);
            Line(left, top, width, color);
        }

        /// <summary>
        /// 斜切角面板：足够大时用斜切贴图按 <see cref="Chamfer"/> 做 9-slice，分别画底色与描边；
        /// 小于 35px 时退化成实心矩形 + 1.5px 边框。
        /// </summary>
        public static void ChamferPanel(Rect rect, Color fill, Color edge)
        {
            // Two corners need 2 × Chamfer = 28 px, so below 35 px there is little room left for
            // edges and the flat fallback is used.
            if (rect.width < 35f || rect.height < 35f) { Fill(rect, fill); Frame(rect, edge, 1.5f); return; }
            NineSlice(rect, _chamferFill, fill);
            NineSlice(rect, _chamferEdge, edge);
        }

        public static void Scanlines(Rect rect, Color color, float spacing)
        {
            if (color.a <= 0.002f || spacing <= 0.05f || rect.height <= 0f) { return; }
            Color prev = GUI.color;
            GUI.color = color;
            // The v range sets the repeat count. A 120 px rect with spacing 1 repeats 120 / 6 = 20
            // times, giving one opaque row every 6 px; spacing 2 halves that to one every 12 px.
            GUI.DrawTextureWithTexCoords(rect, _scanline,
                new Rect(0f, 0f, 1f, rect.height / (ScanlineHeight * spacing)));
            GUI.color = prev;
        }

        /// <summary>径向柔边光晕，贴图拉伸到整个 rect。</summary>
        public static void Glow(Rect rect, Color color)
        {
            if (color.a <= 0.002f) { return; }
            Color prev = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, _glow);
            GUI.color = prev;
        }

        /// <summary>四角取景框。</summary>
        public static void Brackets(Rect rect, Color color, float length, float width)
        {
            // Each corner is an L made of one horizontal and one vertical bar, each length long
            // and width thick.
            Fill(new Rect(rect.x, rect.y, length, width), color);
            Fill(new Rect(rect.x, rect.y, width, length), color);
            Fill(new Rect(rect.xMax - length, rect.y, length, width), color);
            Fill(new Rect(rect.xMax - width, rect.y, width, length), color);
            Fill(new Rect(rect.x, rect.yMax - width, length, width), color);
            Fill(new Rect(rect.x, rect.yMax - length, width, length), color);
            Fill(new Rect(rect.xMax - length, rect.yMax - width, length, width), color);
            Fill(new Rect(rect.xMax - width, rect.yMax - length, width, length), color);
        }

        /// <summary>分段进度条：segments 段、段间留缝；每段先用 empty 填底，再按进度填 filled。</summary>
        public static void SegmentedBar(Rect rect, float fill, int segments, Color filled, Color empty, Color background)
        {
            Fill(rect, background);
            // A zero or negative count is treated as one segment.
            if (segments < 1) { segments = 1; }
            float gap = 2f;
            // Example: width 100 with 5 segments and 2 px gaps gives (100 − 8) / 5 = 18.4 px per
            // segment.
            float segWidth = (rect.width - gap * (segments - 1)) / segments;
            // When the gaps leave no room, the whole rect is filled with the filled colour
            // regardless of fill.
            if (segWidth <= 0.5f) { Fill(rect, filled); return; }
            float scaled = Mathf.Clamp01(fill) * segments;
            for (int i = 0; i < segments; i++)
            {
                // scaled − i is how much of segment i is covered. Fill 0.5 over 5 segments gives
                // 2.5, so segments 0 and 1 are full, segment 2 is half full, and 3 and 4 stay
                // empty.
                float part = Mathf.Clamp01(scaled - i);
                Rect seg = new Rect(rect.x + i * (segWidth + gap), rect.y, segWidth, rect.height);
                Fill(seg, empty);
                if (part > 0.01f)
                {
                    Fill(new Rect(seg.x, seg.y, seg.width * part, seg.height), filled);
                }
            }
        }

        /// <summary>
        /// 9-slice 绘制：四个角按 <see cref="Chamfer"/> 大小绘制，四条边只沿自己的方向拉伸，中心整体拉伸。
        /// </summary>
        private static void NineSlice(Rect rect, Texture2D texture, Color color)
        {
            if (color.a <= 0.002f) { return; }

            // Rounding to whole pixels makes neighbouring cells share exact boundaries.
            float x0 = Mathf.Round(rect.x);
            float x3 = Mathf.Round(rect.xMax);
            float y0 = Mathf.Round(rect.y);
            float y3 = Mathf.Round(rect.yMax);

            // Grid lines in GUI pixels: the outer edges plus one Chamfer in from each side, giving
            // three columns and three rows.
            float[] xs = { x0, x0 + Chamfer, x3 - Chamfer, x3 };
            float[] ys = { y0, y0 + Chamfer, y3 - Chamfer, y3 };
            // m = 14 / 64 = 0.21875, the corner width as a fraction of the texture, so each corner
            // cell samples exactly the texture's chamfered corner.
            float m = TexChamfer / (float)TexSize;
            // The same fractions serve both rows and columns because the texture is square and
            // symmetric.
            float[] us = { 0f, m, 1f - m, 1f };

            Color prev = GUI.color;
            GUI.color = color;
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    float w = xs[col + 1] - xs[col];
                    float h = ys[row + 1] - ys[row];
                    // When the rect is narrower than 2 × Chamfer, the middle cell gets a negative
                    // size and is skipped.
                    if (w <= 0f || h <= 0f) { continue; }
                    GUI.DrawTextureWithTexCoords(
                        new Rect(xs[col], ys[row], w, h),
                        texture,
                        new Rect(us[col], us[row], us[col + 1] - us[col], us[row + 1] - us[row]));
                }
            }
            GUI.color = prev;
        }

        // ------------------------------------------------------------------ 贴图构建

        private static Texture2D NewTexture(int width, int height, TextureWrapMode wrap)
        {
            // RGBA32 without mipmaps. Bilinear filtering smooths the chamfer and glow edges when
            // they are stretched.
            Texture2D t = new Texture2D(width, height, TextureFormat.RGBA32, false);
            t.wrapMode = wrap;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Texture2D BuildSolid()
        {
            Texture2D t = NewTexture(1, 1, TextureWrapMode.Clamp);
            // A single white pixel that every Fill tints through GUI.color.
            t.filterMode = FilterMode.Point;
            t.SetPixel(0, 0, Color.white);
            t.Apply();
            return t;
        }

        /// <summary>
        /// 斜切角贴图：edgeOnly 时只保留宽 <see cref="TexEdge"/> 的外缘环带，否则整块斜切形状填实。
        /// </summary>
        private static Texture2D BuildChamfer(bool edgeOnly)
        {
            Texture2D t = NewTexture(TexSize, TexSize, TextureWrapMode.Clamp);
            Color32[] pixels = new Color32[TexSize * TexSize];
            float innerSize = TexSize - 2 * TexEdge;            // 内轮廓与外缘平行、四边各内缩 TexEdge
            float innerChamfer = 12.2426f;   // 45° 斜边内缩 TexEdge 后的切角量：TexChamfer - TexEdge·(2-√2)
            for (int y = 0; y < TexSize; y++)
            {
                for (int x = 0; x < TexSize; x++)
                {
                    // Pixel centres are tested, hence the 0.5 offset.
                    float px = x + 0.5f;
                    float py = y + 0.5f;
                    bool inside = InsideChamfer(px, py, TexSize, TexChamfer);
                    if (inside && edgeOnly)
                    {
                        // Shifting by TexEdge moves the point into the frame of the 58 px inner
                        // shape. What remains inside is a band TexEdge wide along the outer
                        // outline.
                        inside = !InsideChamfer(px - TexEdge, py - TexEdge, innerSize, innerChamfer);
                    }
                    pixels[y * TexSize + x] = inside
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(255, 255, 255, 0);
                }
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }

        private static bool InsideChamfer(float x, float y, float size, float chamfer)
        {
            // Each test cuts one 45° corner by measuring x + y from that corner. The shape is
            // symmetric, so the texture's y-up orientation does not matter. Points outside the
            // size × size square are never inside.
            return x >= 0f && y >= 0f && x <= size && y <= size
                && x + y >= chamfer
                && size - x + y >= chamfer
                && x + (size - y) >= chamfer
                && size - x + (size - y) >= chamfer;
        }

        /// <summary>周期扫描线（每 6 行 1 行不透明），绘制时按 spacing 垂直平铺。</summary>
        private static Texture2D BuildScanline()
        {
            const int w = 4;
            Texture2D t = NewTexture(w, ScanlineHeight, TextureWrapMode.Repeat);
            Color32[] pixels = new Color32[w * ScanlineHeight];
            for (int row = 0; row < ScanlineHeight; row++)
            {
                // Only the first of the six rows is opaque, so with Repeat wrap the texture tiles
                // into evenly spaced lines.
                byte a = row == 0 ? (byte)255 : (byte)0;
                for (int col = 0; col < w; col++)
                {
                    pixels[row * w + col] = new Color32(255, 255, 255, a);
                }
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }

        /// <summary>径向柔边贴图：中心实白、边缘平滑衰减到 0，绘制时按需拉伸。</summary>
        private static Texture2D BuildGlow()
        {
            Texture2D t = NewTexture(TexSize, TexSize, TextureWrapMode.Clamp);
            Color32[] pixels = new Color32[TexSize * TexSize];
            float center = TexSize * 0.5f;
            for (int y = 0; y < TexSize; y++)
            {
                for (int x = 0; x < TexSize; x++)
                {
                    // dx and dy are normalised so that r = 1 at the middle of each edge. The
                    // corners lie beyond 1 and come out fully transparent.
                    float dx = (x + 0.5f - center) / center;
                    float dy = (y + 0.5f - center) / center;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - r);
                    // Cubing sharpens the falloff: at r = 0.5 alpha is 0.125, stored as byte 31
                    // after truncation.
                    a = a * a * a;
                    pixels[y * TexSize + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            t.SetPixels32(pixels);
            t.Apply();
            return t;
        }
    }
}
