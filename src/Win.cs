/*
 * Declares the desk interface that Companion reads through, along with the Win32 constants, struct
 * layouts and imports the program calls. The structs are passed to user32, gdi32, kernel32,
 * shell32, shcore and dwmapi, so their field order, sizes and packing must match the native
 * layouts. Two helpers turn a point into a DPI scale factor and unpack a point from a message's
 * lParam.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace TaskbarTails {
    /// <summary>
    /// Gathers the clock, idle time, pointer, button state, clipboard counter and clipboard read
    /// behind one interface, so Companion's step logic makes no native calls for them. TryReadFind
    /// returns false when the clipboard could not be read and should be tried again.
    /// </summary>
    internal interface IDesk {
        double Now { get; }
        uint IdleMs { get; }
        Point Pointer { get; }
        bool LeftDown { get; }
        uint ClipboardRevision { get; }
        bool TryReadFind(out FindKind result);
    }

    internal static class Win {
        public const int WS_POPUP = unchecked((int)0x80000000);
        /// <summary>
        /// The message numbers and extended window styles keep their native values. TRAY is the
        /// message that the tray icon sends back to the pet window.
        /// </summary>
        public const int WsExTopmost = 0x00000008, WsExTransparent = 0x00000020, WsExToolWindow = 0x00000080,
            WsExLayered = 0x00080000, WsExNoActivate = 0x08000000, MOUSEACTIVATE = 0x0021,
            LBUTTONDOWN = 0x0201, LBUTTONUP = 0x0202, MOUSEMOVE = 0x0200, RBUTTONUP = 0x0205,
            CLIPBOARDUPDATE = 0x031D, TRAY = 0x8041, CLOSE = 0x10, DISPLAYCHANGE = 0x007E,
            DwmWindowCornerPreference = 33;

        [StructLayout(LayoutKind.Sequential)] public struct Pt { public int X, Y;
            public Pt(int x, int y) { X = x; Y = y; }
            public Pt(Point p) { X = p.X; Y = p.Y; }
            public Point Point { get { return new Point(X, Y); } } }
        [StructLayout(LayoutKind.Sequential)] public struct Dim { public int Width, Height; public Dim(int w, int h) { Width = w; Height = h; } }
        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, as the native blend function expects.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] public struct Blend { public byte Operation, Flags, Opacity, Alpha; }
        [StructLayout(LayoutKind.Sequential)] public struct DibInfo {
            public int Size, Width, Height; public ushort Planes, BitCount; public int Compression;
            public int SizeImage, XPels, YPels, ColorsUsed, ColorsImportant;
        }
        /// <summary>
        /// Size must be set to 8, the struct's byte size, before the query.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] public struct LastInput { public uint Size, Tick; }
        /// <summary>
        /// Tip, Info and InfoTitle are fixed-length inline character arrays, so the struct's size
        /// includes them, and TrayIcon takes its Size from Marshal.SizeOf.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct Notify {
            public int Size;
            public IntPtr Window;
            public uint Id, Flags, Callback;
            public IntPtr Icon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
            public uint State, StateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
            public uint Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
            public uint InfoFlags; public Guid Guid; public IntPtr BalloonIcon;
        }

        /// <summary>
        /// Copies a prepared memory bitmap onto a layered window at pos, with the given size and
        /// blend, in one call.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)] public static extern bool UpdateLayeredWindow(IntPtr hwnd, IntPtr dest,
            ref Pt pos, ref Dim size, IntPtr src, ref Pt origin, int key, ref Blend blend, int flags);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr dc, ref DibInfo header, int usage,
            out IntPtr bits, IntPtr section, int offset);
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr dc, IntPtr item);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("user32.dll")] public static extern bool ShowWindow(IntPtr hwnd, int how);
        [DllImport("user32.dll")] public static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y,
            int w, int h, uint flags);
        [DllImport("user32.dll")] public static extern IntPtr SetCapture(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool ReleaseCapture();
        [DllImport("user32.dll")] public static extern IntPtr GetCapture();
        [DllImport("user32.dll")] public static extern bool ClientToScreen(IntPtr hwnd, ref Pt pt);
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern IntPtr WindowFromPoint(Pt where);
        [DllImport("user32.dll")] public static extern int GetWindowLong(IntPtr hwnd, int idx);
        [DllImport("user32.dll")] public static extern bool GetCursorPos(out Pt pt);
        /// <summary>
        /// The high bit of the result is set while the key is down, which makes the short negative.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int key);
        [DllImport("user32.dll")] public static extern bool GetLastInputInfo(ref LastInput input);
        [DllImport("user32.dll")] public static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern uint GetClipboardSequenceNumber();
        [DllImport("user32.dll")] public static extern bool OpenClipboard(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool CloseClipboard();
        [DllImport("user32.dll")] public static extern bool IsClipboardFormatAvailable(uint format);
        [DllImport("user32.dll")] public static extern IntPtr GetClipboardData(uint format);
        [DllImport("kernel32.dll")] public static extern IntPtr GlobalLock(IntPtr block);
        [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(IntPtr block);
        [DllImport("kernel32.dll")] public static extern UIntPtr GlobalSize(IntPtr block);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
        /// <summary>
        /// The first argument selects add (0), modify (1) or delete (2), as TrayIcon uses them.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] public static extern bool Shell_NotifyIcon(uint msg, ref Notify info);
        [DllImport("user32.dll")] public static extern IntPtr MonitorFromPoint(Pt point, int flags);
        [DllImport("shcore.dll")] public static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr SendMessage(IntPtr hwnd, int message, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wp, IntPtr lp);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr FindWindow(string cls, string title);
        [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        public static double ScaleAt(Point point) {
            uint x, y;
            // Effective DPI divided by the 96 baseline gives the scale, so 144 DPI yields 1.5. A
            // failed query falls back to 1, and flag 2 picks the nearest monitor when the point
            // lies off every screen.
            return GetDpiForMonitor(MonitorFromPoint(new Pt(point), 2), 0, out x, out y) == 0 ? x / 96.0 : 1;
        }

        public static Point MessagePoint(IntPtr lp) {
            long value = lp.ToInt64();
            // Each 16-bit half is cast to short so that positions left of or above the window come
            // out negative; a low word of 0xFFFB becomes -5.
            return new Point((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
        }
    }
}
