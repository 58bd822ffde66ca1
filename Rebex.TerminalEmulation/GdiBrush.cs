using System;

namespace Rebex.TerminalEmulation {
    /// <summary>
    /// A GDI brush; disposing it deletes the handle.
    /// </summary>
    internal class GdiBrush : IDisposable {
        protected IntPtr _handle;

        public IntPtr Handle {
            get { return _handle; }
        }

        public void Dispose() {
            if (_handle != IntPtr.Zero) {
                NativeMethods.DeleteObject(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A monochrome pattern brush made from word-aligned rows of bits: 0 bits are drawn in the
    /// text color and 1 bits in the background color of the device context.
    /// </summary>
    internal class GdiPatternBrush : GdiBrush {
        public GdiPatternBrush(int width, int height, byte[] bits) {
            IntPtr bitmap = NativeMethods.CreateBitmap(width, height, 1, 1, bits);
            _handle = NativeMethods.CreatePatternBrush(bitmap);
            NativeMethods.DeleteObject(bitmap);
        }
    }

    /// <summary>
    /// A solid brush of one color.
    /// </summary>
    internal class GdiSolidBrush : GdiBrush {
        private readonly int _color;

        public GdiSolidBrush(System.Drawing.Color color) {
            _color = color.R | (color.G << 8) | (color.B << 16);
            _handle = NativeMethods.CreateSolidBrush(_color);
        }

        /// <summary>
        /// The color as a COLORREF (0x00BBGGRR).
        /// </summary>
        public int ColorRef {
            get { return _color; }
        }
    }
}
