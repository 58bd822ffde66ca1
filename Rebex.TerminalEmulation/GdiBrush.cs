using System;

namespace cYRlxwZ {
    /// <summary>
    /// A GDI brush; disposing it deletes the handle.
    /// </summary>
    internal class bHDvsZ : IDisposable {
        protected IntPtr _handle;

        public IntPtr BXYNhq {
            get { return _handle; }
        }

        public void Dispose() {
            if (_handle != IntPtr.Zero) {
                bkdGQFZ.cKxGVz(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A monochrome pattern brush made from word-aligned rows of bits: 0 bits are drawn in the
    /// text color and 1 bits in the background color of the device context.
    /// </summary>
    internal class baidpeZ : bHDvsZ {
        public baidpeZ(int width, int height, byte[] bits) {
            IntPtr bitmap = bkdGQFZ.CreateBitmap(width, height, 1, 1, bits);
            _handle = bkdGQFZ.CreatePatternBrush(bitmap);
            bkdGQFZ.cKxGVz(bitmap);
        }
    }

    /// <summary>
    /// A solid brush of one color.
    /// </summary>
    internal class BUPnemZ : bHDvsZ {
        private readonly int _color;

        public BUPnemZ(System.Drawing.Color color) {
            _color = color.R | (color.G << 8) | (color.B << 16);
            _handle = bkdGQFZ.CreateSolidBrush(_color);
        }

        /// <summary>
        /// The color as a COLORREF (0x00BBGGRR).
        /// </summary>
        public int YVQSnZ {
            get { return _color; }
        }
    }
}
