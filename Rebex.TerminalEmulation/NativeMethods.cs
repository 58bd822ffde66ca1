using System;
using System.Runtime.InteropServices;

namespace cYRlxwZ {
    /// <summary>
    /// GDI calls used to draw the screen on a device context. Off Windows they are served by the
    /// gdi32 stand-in in stubs/gdi32, mapped by the library's dllmap.
    /// </summary>
    internal static class bkdGQFZ {
        [StructLayout(LayoutKind.Sequential)]
        public struct bbdNOc {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public bbdNOc(int x, int y, int width, int height) {
                Left = x;
                Top = y;
                Right = x + width;
                Bottom = y + height;
            }

            public void Offset(int dx, int dy) {
                Left += dx;
                Right += dx;
                Top += dy;
                Bottom += dy;
            }
        }

        [DllImport("gdi32", EntryPoint = "SetTextColor")]
        public static extern int BRVpBw(IntPtr hdc, int color);

        [DllImport("gdi32", EntryPoint = "SetBkColor")]
        public static extern int BReWSy(IntPtr hdc, int color);

        [DllImport("user32", EntryPoint = "FillRect")]
        public static extern int CnYEbN(IntPtr hdc, ref bbdNOc rect, IntPtr brush);

        [DllImport("gdi32", EntryPoint = "SelectObject")]
        public static extern IntPtr blzwUK(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32", EntryPoint = "ExtTextOutW", CharSet = CharSet.Unicode)]
        public static extern bool bOEphdZ(IntPtr hdc, int x, int y, int options, ref bbdNOc rect, ref char text, int count, IntPtr dx);

        [DllImport("gdi32", EntryPoint = "SetBkMode")]
        public static extern int BkxQfb(IntPtr hdc, int mode);

        [DllImport("gdi32", EntryPoint = "DeleteObject")]
        public static extern bool cKxGVz(IntPtr obj);

        [DllImport("gdi32", EntryPoint = "SetTextAlign")]
        public static extern int CHDqSt(IntPtr hdc, int align);

        [DllImport("gdi32", EntryPoint = "CreateSolidBrush")]
        internal static extern IntPtr CreateSolidBrush(int color);

        [DllImport("gdi32", EntryPoint = "CreateBitmap")]
        internal static extern IntPtr CreateBitmap(int width, int height, int planes, int bitsPerPixel, byte[] bits);

        [DllImport("gdi32", EntryPoint = "CreatePatternBrush")]
        internal static extern IntPtr CreatePatternBrush(IntPtr bitmap);
    }
}
