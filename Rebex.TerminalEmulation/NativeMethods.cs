/*
 * Declares the Win32 drawing entry points and the RECT struct they share, so screen rendering can
 * fill cell backgrounds, pick colors and brushes, and draw text runs on a device context by
 * handle. Each call works on handles the caller owns. Anything made with CreateSolidBrush,
 * CreateBitmap or CreatePatternBrush must be released with DeleteObject.
 */
using System;
using System.Runtime.InteropServices;

namespace Rebex.TerminalEmulation {
    /// <summary>
    /// GDI calls used to draw the screen on a device context. Off Windows they are served by the
    /// gdi32 stand-in in stubs/gdi32, mapped by the library's dllmap.
    /// </summary>
    internal static class NativeMethods {
        /// <summary>
        /// Sequential layout keeps the field order Left, Top, Right, Bottom, so the struct matches
        /// the native RECT when passed by ref.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// Turns a size into exclusive far edges: RECT(10, 20, 8, 16) gives Left 10, Top 20,
            /// Right 18, Bottom 36.
            /// </summary>
            public RECT(int x, int y, int width, int height) {
                Left = x;
                Top = y;
                Right = x + width;
                Bottom = y + height;
            }

            /// <summary>
            /// Moves the rectangle without changing its size, so the same RECT can be reused for
            /// the next cell or run.
            /// </summary>
            public void Offset(int dx, int dy) {
                Left += dx;
                Right += dx;
                Top += dy;
                Bottom += dy;
            }
        }

        [DllImport("gdi32")]
        public static extern int SetTextColor(IntPtr hdc, int color);

        [DllImport("gdi32")]
        public static extern int SetBkColor(IntPtr hdc, int color);

        /// <summary>
        /// FillRect comes from user32, not gdi32, although it draws on the same device context.
        /// </summary>
        [DllImport("user32")]
        public static extern int FillRect(IntPtr hdc, ref RECT rect, IntPtr brush);

        [DllImport("gdi32")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        /// <summary>
        /// The text is passed as a ref to its first char; count tells the native side how many
        /// chars to read from that point, so the buffer must hold at least count chars.
        /// </summary>
        [DllImport("gdi32", EntryPoint = "ExtTextOutW", CharSet = CharSet.Unicode)]
        public static extern bool ExtTextOut(IntPtr hdc, int x, int y, int options, ref RECT rect, ref char text, int count, IntPtr dx);

        [DllImport("gdi32")]
        public static extern int SetBkMode(IntPtr hdc, int mode);

        [DllImport("gdi32")]
        public static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32")]
        public static extern int SetTextAlign(IntPtr hdc, int align);

        [DllImport("gdi32")]
        internal static extern IntPtr CreateSolidBrush(int color);

        [DllImport("gdi32")]
        internal static extern IntPtr CreateBitmap(int width, int height, int planes, int bitsPerPixel, byte[] bits);

        [DllImport("gdi32")]
        internal static extern IntPtr CreatePatternBrush(IntPtr bitmap);
    }
}
