/*
 * Supplies the live desktop readings that Companion polls each frame: a clock in seconds, input
 * idle time, pointer position, left-button state and the clipboard's change counter, plus a read
 * of clipboard text that is classified into a FindKind. TrayIcon keeps one notification-area icon
 * for a window handle. It adds the icon, rewrites its tip when Pip's activity changes and deletes
 * it on dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TaskbarTails {
    internal sealed class Desktop : IDesk {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        public double Now { get { return clock.Elapsed.TotalSeconds; } }

        public uint IdleMs {
            get {
                Win.LastInput current = new Win.LastInput { Size = 8 };
                // The unsigned subtraction wraps, so idle time stays right when the tick count
                // rolls over. A failed query reports 0, which reads as recent input and keeps Pip
                // awake.
                return Win.GetLastInputInfo(ref current) ? (uint)Environment.TickCount - current.Tick : 0;
            }
        }

        public Point Pointer {
            get { Win.Pt point; Win.GetCursorPos(out point); return point.Point; }
        }

        public bool LeftDown { get { return Win.GetAsyncKeyState(1) < 0; } }
        public uint ClipboardRevision { get { return Win.GetClipboardSequenceNumber(); } }

        public bool TryReadFind(out FindKind result) {
            result = FindKind.None;
            // With no text of format 13 on the clipboard there is nothing to classify, so the
            // change counts as read.
            if (!Win.IsClipboardFormatAvailable(13)) return true;
            if (!Win.OpenClipboard(IntPtr.Zero)) return false;
            string sample;
            try { if (!ReadUnicodeBlock(Win.GetClipboardData(13), out sample)) return false; }
            finally { Win.CloseClipboard(); }
            result = Finds.Classify(sample);
            return true;
        }

        internal static bool ReadUnicodeBlock(IntPtr block, out string sample) {
            sample = null;
            // A null handle yields a null sample, which Classify turns into FindKind.None.
            if (block == IntPtr.Zero) return true;
            // GlobalSize gives bytes and each UTF-16 character takes two, so a 100-byte block
            // allows 50 characters, and no read goes past 8192.
            int maximum = (int)Math.Min(8192UL, Win.GlobalSize(block).ToUInt64() / 2);
            IntPtr text = Win.GlobalLock(block);
            if (text == IntPtr.Zero) return false;
            try {
                sample = Marshal.PtrToStringUni(text, maximum); int stop = sample.IndexOf('\0');
                if (stop >= 0) sample = sample.Substring(0, stop); return true;
            } finally { Win.GlobalUnlock(block); }
        }
    }

    internal sealed class TrayIcon : IDisposable {
        private Win.Notify data;
        public bool Installed { get; private set; }

        public TrayIcon(IntPtr handle, Icon icon) {
            data = new Win.Notify();
            data.Size = Marshal.SizeOf(typeof(Win.Notify)); data.Window = handle; data.Id = 1;
            data.Flags = 1 | 2 | 4; data.Callback = Win.TRAY; data.Icon = icon.Handle;
            data.Tip = "Pip - Taskbar Tails"; Add();
        }
        public void Add() { Installed = Win.Shell_NotifyIcon(0, ref data); }

        public void SetStatus(string activity) {
            string text = "Pip - " + activity + "\nTaskbar Tails";
            // Step calls this every frame, so an unchanged tip skips the shell call. A failed
            // update marks the icon as missing until Add runs again.
            if (data.Tip == text) return;
            data.Tip = text; if (Installed) Installed = Win.Shell_NotifyIcon(1, ref data);
        }

        public void Dispose() { Win.Shell_NotifyIcon(2, ref data); Installed = false; }
    }
}
