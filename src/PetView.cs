/*
 * Draws Pip's state into two overlay windows each frame. One is sized to his sprite and anchored
 * at his feet. The other is shared by the sleep z's and the speech bubble, and it is hidden when
 * neither applies. Coordinates inside both drawings are in unscaled units, and the DPI scale is
 * applied by a transform or by multiplying sizes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaskbarTails {
    internal sealed class PetView : IDisposable {
        public const string WindowTitle = "Taskbar Tails | Pip the raccoon";
        public readonly Overlay Pet = new Overlay(WindowTitle, false);
        public readonly Overlay Speech = new Overlay("Pip's field notes", true);
        private readonly Art art;

        public PetView(Art art) { this.art = art; }

        public void Render(Pip pip) {
            float s = (float)pip.Scale;
            int w = (int)Math.Ceiling(162f * s), h = (int)Math.Ceiling(148f * s);
            // The box is placed so its bottom sits 4*s below Pip's feet point, and drawing happens
            // at that same point. With s = 1.5 the window is 243 by 222 and its top is Y - 216.
            Pet.Paint(new Rectangle((int)Math.Round(pip.X - w / 2f), (int)Math.Round(pip.Y - h + 4f * s), w, h),
                g => art.DrawPip(g, pip, w / 2f, h - 4f * s, s, true), 255);
            if (pip.State == Mood.Nap) DrawZs(pip, s);
            else if (pip.LineUntil > pip.Time && !String.IsNullOrEmpty(pip.Line)) DrawLine(pip, s);
            else Speech.Hide();
        }

        private void DrawZs(Pip pip, float s) {
            int width = (int)Math.Ceiling(63f * s), height = (int)Math.Ceiling(52f * s);
            int x = (int)Pip.Clamp(pip.X + (pip.FacesRight ? 20 : -72) * s, pip.Meadow.Left, pip.Meadow.Right - width);
            Speech.Paint(new Rectangle(x, (int)(pip.Y - 123f * s), width, height), g => {
                g.ScaleTransform(s, s);
                for (int i = 0; i < 3; i++) {
                    // Each z runs a cycle of about 3.1 s of Age, offset by a third from the next.
                    // It rises from y 29 to 0 while it drifts right, grows, and fades in and out
                    // along a sine.
                    double phase = (pip.Age * 0.32 + i / 3.0) % 1.0;
                    float z = (float)(3 + phase * 31), y = (float)(29 - phase * 29), type = (float)(10 + phase * 7);
                    int alpha = (int)(235 * Math.Sin(phase * Math.PI));
                    Ink.Box(g, z, y, type + 7, type + 7, 7f, Color.FromArgb(alpha, Ink.Paper), Color.Transparent);
                    Ink.Text(g, "z", z, y - 1, type + 7, type + 7, type, Color.FromArgb(alpha, Ink.Forest),
                        "Georgia", FontStyle.Italic, StringAlignment.Center, false);
                }
            }, 255);
        }

        private void DrawLine(Pip pip, float s) {
            int width;
            using (Font f = new Font("Segoe UI", 13f, FontStyle.Regular, GraphicsUnit.Pixel))
                width = TextRenderer.MeasureText(pip.Line, f, Size.Empty, TextFormatFlags.SingleLine | TextFormatFlags.NoPadding).Width + 33;
            int w = (int)Math.Ceiling(width * s), h = (int)Math.Ceiling(41f * s);
            // The bubble fades out over its last quarter second, so with 0.1 s left the opacity is
            // 102.
            double fade = Pip.Clamp((pip.LineUntil - pip.Time) * 4, 0, 1);
            float top = art[pip.Sprite].Height * 0.272f * s;
            // The bubble stays 3 pixels inside the meadow's sides and, on the next line, never
            // rises above its top.
            int x = (int)Pip.Clamp(pip.X - w / 2, pip.Meadow.Left + 3, pip.Meadow.Right - w - 3);
            int y = (int)Math.Max(pip.Meadow.Top, pip.Y - top - h - 6f * s);
            Speech.Paint(new Rectangle(x, y, w, h), g => {
                g.ScaleTransform(s, s);
                // The tail follows Pip's x within the bubble and is kept between 12 and width-18,
                // so it stays under the straight part of the border.
                float tail = (float)Pip.Clamp((pip.X - x) / s + 10, 12, width - 18);
                PointF[] t = { new PointF(tail - 7, 29), new PointF(tail + 2, 39), new PointF(tail + 5, 29) };
                using (Brush b = new SolidBrush(Ink.Cream)) g.FillPolygon(b, t);
                using (Pen pen = new Pen(Ink.Forest, 1.3f)) g.DrawLines(pen, t);
                Ink.Box(g, 1, 1, width - 2, 30, 12, Ink.Cream, Ink.Forest);
                // This is painted after the border so that the border line is erased where the
                // tail joins the box.
                using (Brush c = new SolidBrush(Ink.Cream)) g.FillRectangle(c, tail - 4.8f, 29, 9, 3);
                using (Brush r = new SolidBrush(Ink.Rust)) g.FillEllipse(r, 12, 13, 5, 5);
                Ink.Text(g, pip.Line, 23, 0, width - 27, 31, 13, Ink.Dark, "Segoe UI",
                    FontStyle.Regular, StringAlignment.Near, false);
            }, (byte)(255 * fade));
        }

        public void Dispose() { Speech.Dispose(); Pet.Dispose(); }
    }
}
