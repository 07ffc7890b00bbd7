/*
 * Static helpers that draw cockpit dashboard elements through HudGfx immediate-mode calls. Each
 * one derives its geometry from the passed rect and draws nothing when that rect is too small.
 * Every colour passes through CyberPalette.Level with the caller's opacity, so a single value
 * fades a whole element. ClusterPanel draws the frame, scanlines and screws, then returns an inset
 * rect for the caller's content. Screws reuses Led for its bolt heads. Within each method, later
 * draws land on top of earlier ones, so the order of calls sets the layering.
 */
using UnityEngine;

namespace Spacefight.UI
{
    /// <summary>
    /// Drawing primitives specific to the cockpit dashboard visual language: bolted/stepped panel
    /// frames, soft layered glow, hazard strips, arc gauges with segmented fill, illuminated toggle
    /// switches, LED indicators and instrument meter rows. Colours resolve through
    /// <see cref="CyberPalette.Level"/> so opacity remains a central switch.
    /// </summary>
    public static class CockpitGfx
    {
        /// <summary>Inner layout margin of a cockpit panel, as a fraction of panel height.</summary>
        public const float PanelPadding = 0.1f;

        /// <summary>Chamfered, screw-bolted, faintly scanned instrument panel; returns the inner content rect.</summary>
        public static Rect ClusterPanel(Rect rect, Color edge, float opacity)
        {
            // A panel this small gets no frame and comes back unchanged, so the caller can still
            // lay content into it.
            if (rect.width < 24f || rect.height < 18f)
            {
                return rect;
            }

            HudGfx.ChamferPanel(rect, CyberPalette.Level(CyberPalette.Ink, opacity, 0.62f), CyberPalette.Level(edge, opacity, 0.85f));
            HudGfx.Scanlines(rect, CyberPalette.Level(edge, opacity, 0.035f), 2f);
            Screws(rect, CyberPalette.Level(CyberPalette.Steel, opacity, 0.45f));

            // One inset taken from the height is applied to all four sides. For example, a 200×100
            // panel gives an inset of 10 and a 180×80 content rect starting at (x+10, y+10).
            float inset = rect.height * PanelPadding;
            return new Rect(rect.x + inset, rect.y + inset, Mathf.Max(1f, rect.width - inset * 2f), Mathf.Max(1f, rect.height - inset * 2f));
        }

        /// <summary>Four corner machine-screws.</summary>
        public static void Screws(Rect rect, Color color)
        {
            if (rect.width < 46f || rect.height < 30f || color.a <= 0.01f)
            {
                return;
            }

            // The radius follows UiScale with a floor of 1.6. At scale 1, r is 2.2 and inset is
            // 5.72, so with the 7-pixel margin each screw centre sits about 12.7 pixels in from
            // both edges.
            float r = Mathf.Max(1.6f, 2.2f * HudGfx.UiScale);
            float inset = r * 2.6f;
            float margin = 7f;
            // Screws are drawn as LEDs, so they also get Led's halo and its skip for
            // near-transparent colours.
            Led(new Vector2(rect.x + inset + margin, rect.y + inset + margin), r, color);
            Led(new Vector2(rect.xMax - inset - margin, rect.y + inset + margin), r, color);
            Led(new Vector2(rect.x + inset + margin, rect.yMax - inset - margin), r, color);
            Led(new Vector2(rect.xMax - inset - margin, rect.yMax - inset - margin), r, color);
        }

        /// <summary>Striped caution/hazard strip.</summary>
        public static void HazardStrip(Rect rect, Color color, float opacity)
        {
            if (rect.width < 8f || rect.height < 3f)
            {
                return;
            }

            Color amber = CyberPalette.Level(color, opacity, 0.55f);
            Color ink = CyberPalette.Level(CyberPalette.Ink, opacity, 0.85f);
            HudGfx.Fill(rect, ink);
            // The stripe period is 2.2 panel heights and each amber band fills 42% of it. Starting
            // one height left of the rect shifts the phase. With height 10, the first band would
            // run from x−10 to x−0.76, so it clips to nothing and is skipped. The next band covers
            // x+12 to x+21.24.
            float stripe = rect.height * 2.2f;
            float start = rect.x - rect.height;
            while (start < rect.xMax)
            {
                float width = stripe * 0.42f;
                // Bands are clamped to the rect, so partial stripes at either end stay inside it.
                float x0 = Mathf.Max(rect.x, start);
                float x1 = Mathf.Min(rect.xMax, start + width);
                if (x1 > x0)
                {
                    HudGfx.Fill(new Rect(x0, rect.y, x1 - x0, rect.height), amber);
                }
                start += stripe;
            }
        }

        /// <summary>
        /// 200-degree arc gauge: segmented tick arc, glowing track fraction, needle and a small
        /// hub with label/value set under the arc.
        /// </summary>
        public static void ArcGauge(Rect rect, float fill, string label, string value, Color color, Color dim, float opacity, float textBoost, GUIStyle labelStyle, GUIStyle valueStyle)
        {
            if (rect.width < 18f || rect.height < 18f)
            {
                return;
            }

            fill = Mathf.Clamp01(fill);
            // The pivot sits at 62% of the height so the arc's upper bulge and the text below both
            // fit. The radius is limited by whichever of width or height is tighter.
            Vector2 center = new Vector2(rect.center.x, rect.y + rect.height * 0.62f);
            float radius = Mathf.Min(rect.width * 0.46f, rect.height * 0.58f);
            float lineWidth = Mathf.Max(2f, rect.height * 0.055f);
            int segments = 22;
            const float startAngle = 170f; // left-down, degrees measured clockwise from +x axis going down
            // The sweep ends at 370°, just below the right horizontal. Because GUI y grows
            // downward, the arc passes 270° at the top.
            const float sweep = 200f;
            // The lit segment count is rounded: fill 0.5 lights 11 of 22. The needle below uses
            // the unrounded fill, so it can point mid-segment.
            int lit = Mathf.RoundToInt(fill * segments);

            for (int i = 0; i < segments; i++)
            {
                float t0 = startAngle + sweep * (i / (float)segments);
                float t1 = startAngle + sweep * ((i + 1) / (float)segments);
                Vector2 p0 = center + new Vector2(Mathf.Cos(t0 * Mathf.Deg2Rad), Mathf.Sin(t0 * Mathf.Deg2Rad)) * radius;
                Vector2 p1 = center + new Vector2(Mathf.Cos(t1 * Mathf.Deg2Rad), Mathf.Sin(t1 * Mathf.Deg2Rad)) * radius;
                Color c = i < lit ? CyberPalette.Level(color, opacity, 0.95f) : CyberPalette.Level(dim, opacity, 0.55f);
                HudGfx.Line(p0, p1, lineWidth, c);
            }

            // Tick rings.
            int ticks = 9;
            // The inclusive loop draws 10 ticks, about 22.2° apart. They sit just outside the arc,
            // between 1.08 and 1.22 radii.
            for (int i = 0; i <= ticks; i++)
            {
                float t = startAngle + sweep * (i / (float)ticks);
                Vector2 d = new Vector2(Mathf.Cos(t * Mathf.Deg2Rad), Mathf.Sin(t * Mathf.Deg2Rad));
                Vector2 inner = center + d * (radius * 1.08f);
                Vector2 outer = center + d * (radius * 1.22f);
                HudGfx.Line(inner, outer, Mathf.Max(1f, lineWidth * 0.4f), CyberPalette.Level(CyberPalette.Steel, opacity, 0.6f));
            }

            // Needle.
            float nt = (startAngle + sweep * fill) * Mathf.Deg2Rad;
            Vector2 nd = new Vector2(Mathf.Cos(nt), Mathf.Sin(nt));
            HudGfx.Line(center + nd * (radius * 0.18f), center + nd * (radius * 0.92f), Mathf.Max(1.6f, lineWidth * 0.55f), CyberPalette.Level(CyberPalette.Paper, opacity, 0.95f));
            // The hub is a square 1.4 line widths across, centred on the pivot.
            HudGfx.Fill(new Rect(center.x - lineWidth * 0.7f, center.y - lineWidth * 0.7f, lineWidth * 1.4f, lineWidth * 1.4f), CyberPalette.Level(CyberPalette.Steel, opacity, 0.9f));

            // The label occupies the band from 70% to 86% of the height. The value is placed below
            // it, starting at 84%.
            if (labelStyle != null)
            {
                HudGfx.Text(new Rect(rect.x, rect.yMax - rect.height * 0.3f, rect.width, rect.height * 0.16f), label, labelStyle, CyberPalette.Level(CyberPalette.Steel, opacity, 0.95f));
            }
            if (valueStyle != null)
            {
                HudGfx.Text(new Rect(rect.x, rect.yMax - rect.height * 0.16f, rect.width, rect.height * 0.18f), value, valueStyle, CyberPalette.Level(color, opacity, 0.98f));
            }
        }

        /// <summary>Illuminated rocker switch with a glowing cap when on and a recessed seat when off.</summary>
        public static void ToggleSwitch(Rect rect, bool on, string label, Color color, float opacity, float textBoost, GUIStyle labelStyle)
        {
            if (rect.width < 10f || rect.height < 14f)
            {
                return;
            }

            Color dim = CyberPalette.Level(CyberPalette.Steel, opacity, 0.3f);
            Color onColor = CyberPalette.Level(color, opacity, 0.92f);

            // Outer bezel.
            HudGfx.Fill(rect, CyberPalette.Level(CyberPalette.Ink, opacity, 0.9f));
            // A lit switch gets a border in its accent colour; an unlit one gets a faint steel
            // border. Border thickness is 6% of the width, at least one pixel.
            HudGfx.Frame(rect, CyberPalette.Level(on ? color : CyberPalette.Steel, opacity, on ? 0.85f : 0.35f), Mathf.Max(1f, rect.width * 0.06f));

            // Cap — sits up when on, recessed below when off.
            float capHeight = rect.height * 0.44f;
            // The cap is 76% wide and centred, since there is a 12% margin on each side. When on,
            // it sits 8% below the top; when off, its bottom sits 8% above the bezel's bottom.
            Rect cap = new Rect(
                rect.x + rect.width * 0.12f,
                on ? rect.y + rect.height * 0.08f : rect.yMax - capHeight - rect.height * 0.08f,
                rect.width * 0.76f,
                capHeight);
            HudGfx.Fill(cap, on ? onColor : dim);
            if (on)
            {
                // The halo is a square 1.8 widths across, centred on the switch, and sized from
                // the width on both axes.
                HudGfx.Glow(new Rect(rect.center.x - rect.width * 0.9f, rect.center.y - rect.width * 0.9f, rect.width * 1.8f, rect.width * 1.8f), CyberPalette.Level(color, opacity, 0.22f));
            }

            if (labelStyle != null)
            {
                // The label is drawn below the rect, 1 pixel under it and widened 15% on each
                // side, so callers must leave that room free.
                HudGfx.Text(new Rect(rect.x - rect.width * 0.15f, rect.yMax + 1f, rect.width * 1.3f, rect.height * 0.5f), label, labelStyle, CyberPalette.Level(on ? CyberPalette.Paper : CyberPalette.Steel, opacity, on ? 0.95f : 0.6f));
            }
        }

        /// <summary>Indicator LED with a soft glow around a brighter core.</summary>
        public static void Led(Vector2 center, float radius, Color color)
        {
            // A tiny radius or near-zero alpha draws nothing.
            if (radius <= 0.2f || color.a <= 0.01f)
            {
                return;
            }

            // The halo square spans 2.6 radii around the centre at 45% of the colour's alpha. The
            // solid core is a 2r square drawn over it.
            HudGfx.Glow(new Rect(center.x - radius * 2.6f, center.y - radius * 2.6f, radius * 5.2f, radius * 5.2f), CyberPalette.Alpha(color, color.a * 0.45f));
            HudGfx.Fill(new Rect(center.x - radius, center.y - radius, radius * 2f, radius * 2f), color);
        }

        /// <summary>Instrument meter row: label, value and a segmented bar with a soft layered glow.</summary>
        public static void MeterRow(Rect rect, string label, string value, float fill, int segments, Color color, float opacity, float textBoost, GUIStyle labelStyle, GUIStyle valueStyle)
        {
            if (rect.height < 10f)
            {
                return;
            }

            // Bar and text heights have pixel floors. For a 40-pixel row, text is 13.6 and the bar
            // is 12, starting at y+15.6.
            float barHeight = Mathf.Max(9f, rect.height * 0.30f);
            float textHeight = Mathf.Max(10f, rect.height * 0.34f);
            if (labelStyle != null)
            {
                // The label takes the left half of the row and the value the right half.
                HudGfx.Text(new Rect(rect.x, rect.y, rect.width * 0.5f, textHeight), label, labelStyle, CyberPalette.Level(color, opacity, 0.95f));
            }
            if (valueStyle != null)
            {
                HudGfx.Text(new Rect(rect.x + rect.width * 0.5f, rect.y, rect.width * 0.5f, textHeight), value, valueStyle, CyberPalette.Level(CyberPalette.Paper, opacity, 0.95f));
            }

            Rect bar = new Rect(rect.x, rect.y + textHeight + 2f, rect.width, barHeight);
            // The bar gets a bright lit colour, a 13% track for unlit segments and an ink
            // background.
            HudGfx.SegmentedBar(bar, fill, segments, CyberPalette.Level(color, opacity, 0.95f), CyberPalette.Level(color, opacity, 0.13f), CyberPalette.Level(CyberPalette.Ink, opacity, 0.85f));
            // The glow is drawn after the bar, over a rect extended 3 pixels on every side.
            HudGfx.Glow(new Rect(bar.x - 3f, bar.y - 3f, bar.width + 6f, bar.height + 6f), CyberPalette.Level(color, opacity, 0.10f));
        }
    }
}
