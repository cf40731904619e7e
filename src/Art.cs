using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;

namespace TaskbarTails {
    /// <summary>
    /// The pictures, loaded once from the PNGs that the build embeds from src/Art.
    /// </summary>
    internal sealed class Art {
        private readonly Dictionary<string, Bitmap> sprites = new Dictionary<string, Bitmap>();
        public Bitmap Clearing { get; private set; }

        public Art() {
            foreach (string key in new[] { "stride", "step", "lift", "nap", "biscuit", "scout", "count", "debug", "read" })
                sprites[key] = Load(key);
            Clearing = Load("clearing");
        }

        private static Bitmap Load(string name) {
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("TaskbarTails.Art." + name + ".png"))
                return new Bitmap(stream);
        }

        public Bitmap this[string key] { get { return sprites[key]; } }

        /// <summary>
        /// Draws the sprite with its bottom centre at (x, baseY), at 0.272 times scale, turned to
        /// Pip's facing when face is set, and squashed for a fifth of a second after a landing.
        /// </summary>
        public void DrawPip(Graphics g, Pip pip, float x, float baseY, float scale, bool face) {
            Bitmap sprite = this[pip.Sprite];
            float squash = (float)Pip.Clamp(0.2 - (pip.Time - pip.LandedAt), 0, 0.2) * 0.6f;
            float w = sprite.Width * 0.272f * scale * (1 + squash), h = sprite.Height * 0.272f * scale * (1 - squash);
            GraphicsState saved = g.Save();
            g.TranslateTransform(x, baseY);
            if (face && !pip.FacesRight) g.ScaleTransform(-1, 1);
            g.DrawImage(sprite, -w / 2, -h, w, h);
            g.Restore(saved);
        }
    }
}
