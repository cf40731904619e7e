/*
 * Shared drawing helpers: a fixed palette, quality settings for a Graphics, rounded-rectangle
 * paths and filled boxes, thin lines, text laid out in a rectangle, and a set of small line-art
 * glyphs picked by name. Each helper creates and disposes its own pens, brushes, fonts and formats
 * within the call, so callers pass only colours and geometry. Prepare leaves its settings on the
 * Graphics it is given. Glyph changes the transform but saves and restores the Graphics state
 * around its drawing, so callers' transforms are unaffected.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace TaskbarTails {
    internal static class Ink {
        /// <summary>
        /// Opaque RGB colours; Glyph reuses Cream at partial alpha for the biscuit crumbs.
        /// </summary>
        public static readonly Color Paper = Color.FromArgb(250, 247, 236), Cream = Color.FromArgb(255, 251, 240),
            Forest = Color.FromArgb(38, 61, 44), Rust = Color.FromArgb(176, 84, 46), Dark = Color.FromArgb(30, 38, 31),
            Honey = Color.FromArgb(232, 180, 82), Sage = Color.FromArgb(222, 231, 207), Line = Color.FromArgb(221, 219, 201),
            Muted = Color.FromArgb(112, 124, 106);

        /// <summary>
        /// These settings stay on g after the call, so every later shape, string and scaled image
        /// drawn on it is smoothed.
        /// </summary>
        public static void Prepare(Graphics g) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        public static GraphicsPath Round(float x, float y, float w, float h, float radius) {
            // d is the corner diameter, capped by the shorter side so opposite arcs cannot
            // overlap: w=100, h=30, radius=20 gives d=min(40,30)=30, which turns the short ends
            // into full half circles.
            float d = Math.Min(radius * 2, Math.Min(w, h));
            GraphicsPath path = new GraphicsPath();
            // The arcs run clockwise from the top-left (180°) through top-right (270°),
            // bottom-right (0°) and bottom-left (90°). The path joins consecutive arcs with
            // straight edges, and CloseFigure adds the last left edge.
            path.AddArc(x, y, d, d, 180, 90);
            path.AddArc(x + w - d, y, d, d, 270, 90);
            path.AddArc(x + w - d, y + h - d, d, d, 0, 90);
            path.AddArc(x, y + h - d, d, d, 90, 90);
            path.CloseFigure();
            // The caller owns the returned path and must dispose it, as Box does.
            return path;
        }

        public static void Box(Graphics g, float x, float y, float w, float h, float radius, Color fill, Color border) {
            using (GraphicsPath path = Round(x, y, w, h, radius)) {
                using (Brush b = new SolidBrush(fill)) g.FillPath(b, path);
                // The outline is skipped only when the border alpha is 0, so passing
                // Color.Transparent gives a fill with no edge.
                if (border.A > 0) using (Pen p = new Pen(border)) g.DrawPath(p, path);
            }
        }

        public static void Rule(Graphics g, Color color, float x1, float y1, float x2, float y2) {
            using (Pen p = new Pen(color, 1)) g.DrawLine(p, x1, y1, x2, y2);
        }

        /// <summary>
        /// sizePx is in pixels, not points, because of GraphicsUnit.Pixel. The text is always
        /// centred vertically in the rectangle, and align sets only its horizontal placement.
        /// </summary>
        public static void Text(Graphics g, string text, float x, float y, float w, float h, float sizePx, Color color,
            string family, FontStyle style = FontStyle.Regular, StringAlignment align = StringAlignment.Near, bool wrap = false) {
            using (Font f = new Font(family, sizePx, style, GraphicsUnit.Pixel))
            using (Brush b = new SolidBrush(color))
            using (StringFormat format = new StringFormat()) {
                format.Alignment = align; format.LineAlignment = StringAlignment.Center;
                // Without wrap, NoWrap keeps the string on a single line however narrow w is.
                if (!wrap) format.FormatFlags = StringFormatFlags.NoWrap;
                g.DrawString(text, f, b, new RectangleF(x, y, w, h), format);
            }
        }

        /// <summary>
        /// Draws on a 24-unit grid scaled into the size-by-size box at (x, y).
        /// </summary>
        public static void Glyph(Graphics g, string name, float x, float y, float size, Color color) {
            // The state is saved first so that the translate, the scale and any extra transform a
            // case adds, such as the leaf's rotation, are all undone by the Restore at the end.
            GraphicsState saved = g.Save();
            // One grid unit becomes size/24 pixels. With size 48, each unit is 2 px and the 2.2
            // pen draws 4.4 px wide.
            g.TranslateTransform(x, y); g.ScaleTransform(size / 24f, size / 24f);
            using (Pen p = new Pen(color, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (Brush b = new SolidBrush(color)) {
                // A name with no matching case draws nothing, and the state is still restored.
                switch (name) {
                    case "paw":
                        g.FillEllipse(b, 6, 11, 12, 11);
                        g.FillEllipse(b, 2, 6, 5, 6); g.FillEllipse(b, 7, 1, 5, 6);
                        g.FillEllipse(b, 12, 1, 5, 6); g.FillEllipse(b, 17, 6, 5, 6); break;
                    case "close": g.DrawLine(p, 4, 4, 20, 20); g.DrawLine(p, 20, 4, 4, 20); break;
                    case "leaf":
                        // The stem is drawn first. The origin then moves to (14,10) and turns
                        // -45°, so the 20×10 ellipse centred there lies along the diagonal.
                        g.DrawLine(p, 3, 21, 10, 14); g.TranslateTransform(14, 10); g.RotateTransform(-45);
                        g.FillEllipse(b, -10, -5, 20, 10); break;
                    case "mouse":
                        g.DrawArc(p, 5, 2, 14, 20, 0, 360); g.DrawLine(p, 12, 3, 12, 10); break;
                    case "clock":
                        g.DrawEllipse(p, 2, 2, 20, 20); g.DrawLines(p, new[] { new PointF(12, 6), new PointF(12, 12), new PointF(16, 15) }); break;
                    case "arrow": g.DrawLine(p, 5, 19, 19, 5); g.DrawLines(p, new[] { new PointF(8, 5), new PointF(19, 5), new PointF(19, 16) }); break;
                    case "biscuit":
                        g.FillEllipse(b, 2, 2, 20, 20);
                        // Alpha 140 of 255 lets the biscuit fill show through the crumbs.
                        using (Brush crumb = new SolidBrush(Color.FromArgb(140, Cream))) {
                            g.FillEllipse(crumb, 8, 7, 3, 3); g.FillEllipse(crumb, 14, 10, 3, 3); g.FillEllipse(crumb, 9, 14, 3, 3);
                        }
                        break;
                    case "sun":
                        g.FillEllipse(b, 7, 7, 10, 10);
                        // Eight rays at 45° steps run from radius 8 to 11 around (12,12). For
                        // example, i=2 gives a=π/2, a ray from (12,20) to (12,23).
                        for (int i = 0; i < 8; i++) {
                            double a = i * Math.PI / 4;
                            g.DrawLine(p, 12 + (float)Math.Cos(a) * 8, 12 + (float)Math.Sin(a) * 8, 12 + (float)Math.Cos(a) * 11, 12 + (float)Math.Sin(a) * 11);
                        }
                        break;
                    case "moon":
                        using (GraphicsPath disc = new GraphicsPath(), bite = new GraphicsPath()) {
                            disc.AddEllipse(3, 3, 18, 18); bite.AddEllipse(10, 0, 15, 15);
                            // Excluding the offset top-right circle from the disc leaves a
                            // crescent, which is filled as a region.
                            using (Region moon = new Region(disc)) { moon.Exclude(bite); g.FillRegion(b, moon); }
                        }
                        break;
                    case "book":
                        g.DrawLines(p, new[] { new PointF(12, 6), new PointF(3, 4), new PointF(3, 19), new PointF(12, 21), new PointF(21, 19), new PointF(21, 4), new PointF(12, 6) });
                        g.DrawLine(p, 12, 6, 12, 21); break;
                    case "exit":
                        g.DrawLines(p, new[] { new PointF(10, 3), new PointF(3, 3), new PointF(3, 21), new PointF(10, 21) });
                        g.DrawLine(p, 9, 12, 21, 12); g.DrawLines(p, new[] { new PointF(17, 8), new PointF(21, 12), new PointF(17, 16) }); break;
                }
            }
            g.Restore(saved);
        }
    }
}
