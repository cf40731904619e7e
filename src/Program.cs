/*
 * Starts one instance and runs the message loop around a Companion, which owns Pip's model, his
 * windows, both menus and the tray icon. A 16 ms timer drives Step, which polls the desk for
 * drags, clipboard changes and idle time, then advances Pip and repaints. Window messages from the
 * pet overlay and the tray arrive in OnMessage, and menu and guide choices come back through
 * Execute. The desk is passed in as an IDesk, so Step reads time and input through it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TaskbarTails {
    internal enum Command { Feed, Bed, Guide, Exit, Close, Link, Number, Code, Story }

    internal static class Program {
        [STAThread]
        private static void Main() {
            // A running Pip is found by his window's title, and a second start ends at once.
            if (Win.FindWindow(null, PetView.WindowTitle) != IntPtr.Zero) return;
            using (new Companion(new Desktop())) Application.Run();
        }
    }

    /// <summary>
    /// Joins Pip, his windows, the desk he reads, the tray icon and the commands of both pages.
    /// </summary>
    internal sealed class Companion : IDisposable {
        private readonly IDesk desk;
        private readonly Icon icon;
        /// <summary>
        /// This gives about sixty steps a second. Step uses the measured time between calls, so a
        /// late tick only makes a larger step.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 16 };
        /// <summary>
        /// The shell broadcasts this message when the taskbar is recreated, and the icon has to be
        /// added again then.
        /// </summary>
        private readonly uint taskbarCreated = Win.RegisterWindowMessage("TaskbarCreated");
        private uint revision;
        private double last;
        internal readonly Pip Pip;
        internal readonly PetView View;
        internal readonly CareMenu Menu;
        internal readonly FieldGuide Guide;
        internal readonly TrayIcon Tray;

        public Companion(IDesk desk) {
            this.desk = desk;
            Art art = new Art();
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            Pip = new Pip(work, Win.ScaleAt(work.Location));
            View = new PetView(art);
            Menu = new CareMenu(Pip, art, Execute);
            Guide = new FieldGuide(Pip, art, Execute);
            icon = Icon.FromHandle(art["stride"].GetHicon());
            Tray = new TrayIcon(View.Pet.Handle, icon);
            View.Pet.Handler = OnMessage;
            // The clipboard as it is at start counts as read.
            revision = desk.ClipboardRevision; last = desk.Now;
            timer.Tick += delegate { Step(); };
            Step(); timer.Start();
        }

        internal void Step() {
            double now = desk.Now;
            // A button-up that never reached Pip's window still releases him.
            if (Pip.State == Mood.Held) {
                // Drag is polled every frame while held, so Pip follows the pointer even without
                // mouse-move messages.
                if (desk.LeftDown) Pip.Drag(desk.Pointer, now); else Pip.Release(desk.Pointer, now);
            }
            uint seen = desk.ClipboardRevision;
            FindKind kind;
            // A failed read leaves the revision unread, so it is tried again on the next step.
            if (seen != revision && desk.TryReadFind(out kind)) { revision = seen; Pip.Find(kind); }
            Pip.Advance(now - last, desk.IdleMs); last = now;
            View.Render(Pip);
            Tray.SetStatus(Pip.Activity);
            if (Guide.Visible) Guide.Invalidate();
        }

        private bool OnPip(Message m) {
            Point at = Win.MessagePoint(m.LParam);
            // The hit point is in window coordinates. A click counts only where AlphaAt reports
            // nonzero alpha, so clicks beside Pip's outline are not his.
            return new Rectangle(Point.Empty, View.Pet.Bounds.Size).Contains(at) && View.Pet.AlphaAt(at.X, at.Y) > 0;
        }

        private bool OnMessage(ref Message m) {
            switch (m.Msg) {
                case Win.LBUTTONDOWN:
                    if (!OnPip(m)) return false;
                    // Capture keeps the button-up coming to this window even after the pointer
                    // leaves it.
                    Pip.Grab(desk.Pointer, desk.Now); Win.SetCapture(View.Pet.Handle); return true;
                case Win.LBUTTONUP:
                    // Release does nothing unless Pip is held, so a stray button-up has no effect.
                    Pip.Release(desk.Pointer, desk.Now);
                    if (Win.GetCapture() == View.Pet.Handle) Win.ReleaseCapture();
                    return true;
                case Win.RBUTTONUP:
                    if (!OnPip(m)) return false;
                    Menu.Present(desk.Pointer, false); return true;
                case Win.TRAY:
                    // The low word of lParam carries the mouse message for the tray icon.
                    int mouse = (int)(m.LParam.ToInt64() & 0xFFFF);
                    if (mouse == Win.RBUTTONUP) Menu.Present(desk.Pointer, false);
                    else if (mouse == Win.LBUTTONUP) Guide.Present(desk.Pointer, true);
                    return true;
                case Win.DISPLAYCHANGE:
                    Rectangle work = Screen.PrimaryScreen.WorkingArea;
                    // Returning false leaves the message to default handling as well.
                    Pip.Terrain(work, Win.ScaleAt(work.Location)); return false;
                case Win.CLOSE:
                    Execute(Command.Exit); return true;
            }
            if (m.Msg != taskbarCreated) return false;
            Tray.Add(); return true;
        }

        private void Execute(Command c) {
            switch (c) {
                case Command.Feed: Pip.Feed(); break;
                case Command.Bed: if (Pip.State == Mood.Nap) Pip.Wake(); else Pip.Sleep(true); break;
                case Command.Guide: Guide.Present(desk.Pointer, true); break;
                case Command.Exit: Application.Exit(); break;
                // The sample commands pick their text by offset from Command.Link, so Link,
                // Number, Code and Story map to Samples in order and go through the same Classify
                // path as real clipboard text.
                default: Pip.Find(Finds.Classify(Finds.Samples[c - Command.Link])); break;
            }
        }

        public void Dispose() {
            // The timer goes first so that no Step runs against disposed windows, and the tray
            // icon is deleted while the window it names still exists.
            timer.Dispose(); Tray.Dispose();
            View.Dispose(); Menu.Dispose(); Guide.Dispose(); icon.Dispose();
        }
    }
}
