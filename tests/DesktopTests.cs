/*
 * Tests against real windows and the Desktop class: an Overlay reading back the alpha of pixels it
 * painted, clipboard text classified by Desktop, and the sizes PetView gives its pet and speech
 * windows for talking, napping and quiet Pip.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace TaskbarTails.Tests {
    public class DesktopTests {
        [Fact]
        public void OverlayReadsBackWhatItPainted() {
            Overlay overlay = new Overlay("Paint test", false);
            try {
                // The 5×5 red square is drawn at the overlay's own origin. (2,2) falls inside the
                // square, and (12,7) lies within the 20×10 overlay but outside the square.
                overlay.Paint(new Rectangle(10, 10, 20, 10), g => g.FillRectangle(Brushes.Red, 0, 0, 5, 5), 255);
                Assert.Equal(255, overlay.AlphaAt(2, 2));
                Assert.Equal(0, overlay.AlphaAt(12, 7));
            } finally { overlay.Dispose(); }
        }

        [Fact]
        public void DesktopClassifiesTheClipboardText() {
            string path = Path.GetTempFileName();
            // The variable is set before Desktop is constructed. The test then expects writing to
            // that file to change the revision.
            Environment.SetEnvironmentVariable("WIN32_CLIPBOARD", path);
            Desktop desk = new Desktop();
            FindKind kind;
            uint before = desk.ClipboardRevision;
            File.WriteAllText(path, "https://example.org/ünder?q=1");
            Assert.NotEqual(before, desk.ClipboardRevision);
            Assert.True(desk.TryReadFind(out kind));
            Assert.Equal(FindKind.Link, kind);
            // After the file is deleted, reading still succeeds but yields None.
            File.Delete(path);
            Assert.True(desk.TryReadFind(out kind));
            Assert.Equal(FindKind.None, kind);
        }

        [Fact]
        public void RenderShowsTheBubbleOrTheZsOrNothing() {
            Pip pip = new Pip(new Rectangle(0, 0, 1280, 800), 1);
            PetView view = new PetView(new Art());
            try {
                view.Render(pip);
                Assert.True(Messages.Field<bool>(view.Speech, "shown"));
                Assert.Equal(41, view.Speech.Bounds.Height);
                Assert.Equal(new Size(162, 148), view.Pet.Bounds.Size);
                pip.Sleep(true);
                view.Render(pip);
                Assert.Equal(new Size(63, 52), view.Speech.Bounds.Size);
                pip.Wake();
                pip.Advance(5, 0);
                view.Render(pip);
                Assert.False(Messages.Field<bool>(view.Speech, "shown"));
            } finally { view.Dispose(); }
        }
    }
}
