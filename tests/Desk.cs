using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace TaskbarTails.Tests {
    /// <summary>
    /// The user's pointer, button, idle time and clipboard, as the tests set them.
    /// </summary>
    internal sealed class FakeDesk : IDesk {
        public double Now { get; set; }
        public uint IdleMs { get; set; }
        public Point Pointer { get; set; }
        public bool LeftDown { get; set; }
        public uint ClipboardRevision { get; set; }
        public FindKind Clipboard;
        public bool Readable = true;
        public bool TryReadFind(out FindKind result) { result = Clipboard; return Readable; }

        /// <summary>
        /// Moves time on by one step of the controller.
        /// </summary>
        public void Step(Companion companion, double seconds = 1 / 60.0) { Now += seconds; companion.Step(); }
    }

    internal static class Messages {
        /// <summary>
        /// Hands a window message to a page's or an overlay's own WndProc.
        /// </summary>
        public static void Send(object window, int msg, Point client, int wParam = 0) {
            IntPtr handle = window is Control ? ((Control)window).Handle : ((NativeWindow)window).Handle;
            object[] args = { Message.Create(handle, msg, new IntPtr(wParam), new IntPtr(client.Y << 16 | client.X & 0xFFFF)) };
            window.GetType().GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args);
        }

        public static void Click(PaperWindow page, Command c) {
            Send(page, Win.LBUTTONDOWN, page.ButtonCenter(c), 1);
            Send(page, Win.LBUTTONUP, page.ButtonCenter(c));
        }

        public static T Field<T>(object owner, string name) {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }
    }
}
