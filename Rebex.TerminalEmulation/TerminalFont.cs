/*
 * Draws terminal character cells onto a Windows device context. It works either from a 256-glyph
 * bitmap font, turned into one pattern brush per code, or from four GDI+ font styles converted to
 * GDI font handles. Construction fixes the cell size (from the bitmap's row count or by measuring
 * sample text) and the 3x3 grid used for box-drawing lines; DrawChar then paints one cell per
 * call, and FillCells fills runs of cells. Text colour, background colour and the selected font
 * are cached across calls, so ResetState must run before painting on a device context whose state
 * is unknown.
 */
using System;
using System.Drawing;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Represents the terminal's active font.
	/// </summary>
	public sealed class TerminalFont : IDisposable
	{
		private Rectangle _size;
		private bool _raster;
		private bool _undisposable;
		private System.Drawing.Font[] _font;
		private IntPtr[] _hfont;
		private GdiBrush[] _chars;
		private System.Text.Encoding _encoding;
		private char[] _charBuffer;
		private byte[] _byteBuffer;
		private int[] _lineX;
		private int[] _lineY;
		private int _lastFont;
		private int _fore;
		private int _back;
		
		/// <summary>
		/// Built from the generic monospace family at size 10 and marked undisposable, so Dispose
		/// on this shared instance does nothing; if that family lacks any of the four styles, the
		/// constructor throws inside the static initializer and the first use of the class fails.
		/// </summary>
		private static readonly TerminalFont _default = new TerminalFont(true);

		internal static TerminalFont Default { get { return _default; } }

		/// <summary>
		/// Bitmap fonts never set _font, so this returns null for them.
		/// </summary>
		internal System.Drawing.Font RegularFont
		{
			get {
				if (_font == null)
					return null;

				if (_font.Length > 0)
					return _font[0];

				return null;
			}
		}

		/// <summary>
		/// Gets the width of a character cell.
		/// </summary>
		public int Width
		{
			get { return this._size.Width; }
		}

		/// <summary>
		/// Gets the height of a character cell.
		/// </summary>
		public int Height
		{
			get { return this._size.Height; }
		}

		//---
		// Brushes
		//---
		private static GdiBrush[] _brush;

		/// <summary>
		/// Each of the 8 rows takes 2 bytes, with only the first byte filled and the second left
		/// zero, giving a word-aligned monochrome pattern; even rows get one bit pattern and odd
		/// rows the other, which yields the three shade densities built in Initialize.
		/// </summary>
		private static GdiBrush CreatePatternBrush(byte evenRows, byte oddRows)
		{
			byte[] bits = new byte[8 * 2];
			for (int row = 0; row < 8; row++) {
				if ((row & 1) == 0)
					bits[row * 2] = evenRows;
				else
					bits[row * 2] = oddRows;
			}
			return new GdiPatternBrush(8, 8, bits);
		}

		/// <summary>
		/// Creates terminal font from a raw MS-DOS (CP437) font.
		/// </summary>
		/// <param name="font">Font bitmap.</param>
		/// <returns>The resulting <see cref="TerminalFont"/>.</returns>
		public static TerminalFont FromDosFont(byte[] font)
		{
			return new TerminalFont(font, true);
		}

		/// <summary>
		/// Creates terminal font from a raw MS-DOS (CP437) font.
		/// </summary>
		/// <param name="font">Font bitmap.</param>
		/// <param name="spacing">False to make all characters 8 pixels wide, true to make them 9 pixels wide (line graphics extended into the 9th column).</param>
		/// <returns>The resulting <see cref="TerminalFont"/>.</returns>
		public static TerminalFont FromDosFont(byte[] font, bool spacing)
		{
			return new TerminalFont(font, spacing);
		}

		/// <summary>
		/// Accepts exactly 256 glyphs of 8 or 16 rows, one byte per row, so the length must be 2048
		/// or 4096 bytes and the cell height is length / 256.
		/// </summary>
		private TerminalFont(byte[] font, bool spacing)
		{
			if (font == null)
				throw new System.ArgumentNullException("font");
			if (font.Length != ((8 * 2) * 256) && font.Length != ((8 * 1) * 256))
				throw new System.ArgumentException("Unrecognized font format.", "font");

			_raster = true;
			
			_size = new Rectangle(0, 0,
				(spacing) ? (9) : (8),
				(font.Length / 256)
			);

			_chars = new GdiBrush[256];

			// Sized for the largest case, 16 rows of 2 bytes; with 8-row fonts only the first 16
			// bytes are written, and the buffer is reused for every glyph.
			byte[] glyph = new byte[16 * 2];
			for (int ch = 0; ch < 256; ch++) {
				for (int row = 0; row < _size.Height; row++) {
					byte line = font[ch * _size.Height + row];
					// Font bits are stored inverted, so the pattern's cleared bits mark the
					// glyph's pixels; the colours they take come from SetColors, which DrawChar
					// calls before filling with the brush.
					glyph[row * 2] = (byte) ~line;
					if (_size.Width == 9) {
						if ((ch & 0xE0) == 0xC0)
							glyph[row * 2 + 1] = (byte) ~(line << 7);
						else
							glyph[row * 2 + 1] = 0xFF;
					}
				}
				_chars[ch] = new GdiPatternBrush(_size.Width, _size.Height, glyph);
			}

			// Used by DrawChar to map characters outside printable ASCII to a glyph index.
			_encoding = System.Text.Encoding.GetEncoding("IBM437");
			_charBuffer = new char[1];
			_byteBuffer = new byte[1];
		}

		// creates 'generic' font, for internal use only
		private TerminalFont(bool undisposable) : this(FontFamily.GenericMonospace, 10)
		{
			// Set after the chained constructor has built the font, so only the Default instance
			// ignores Dispose.
			_undisposable = undisposable;
		}

		// search for a FF
		private static System.Drawing.FontFamily FindFamily(string familyName)
		{
			// Compares names case-insensitively with the invariant culture against every installed
			// family and returns null when none matches.
			if (familyName == null)
				throw new System.ArgumentNullException("familyName");
			foreach (System.Drawing.FontFamily family in System.Drawing.FontFamily.Families) {
				if (string.Compare(familyName, family.Name, true, System.Globalization.CultureInfo.InvariantCulture) == 0)
					return family;
			}
			return null;
		}

		/// <summary>
		/// Tells whether the font family is supported.
		/// </summary>
		/// <param name="familyName">Name of the <see cref="FontFamily"/> object, case insensitive.</param>
		/// <returns>true if style is supported; otherwise, false.</returns>
		public static bool IsSupportedFamily(string familyName)
		{
			FontFamily family = FindFamily(familyName);
			if (family == null)
				return false;
			return IsSupportedFamily(family);
		}

		/// <summary>
		/// Tells whether the font family is supported.
		/// </summary>
		/// <param name="family">The <see cref="FontFamily"/> object to check.</param>
		/// <returns>true if style is supported; otherwise, false.</returns>
		public static bool IsSupportedFamily(FontFamily family)
		{
			if (family == null)
				throw new System.ArgumentNullException("family");

			// A family counts as supported only if it has all four styles the font creates.
			return family.IsStyleAvailable(FontStyle.Regular) && family.IsStyleAvailable(FontStyle.Bold)
				&& family.IsStyleAvailable(FontStyle.Italic) && family.IsStyleAvailable(FontStyle.Bold | FontStyle.Italic);
		}

		/// <summary>
		/// Creates <see cref="TerminalFont"/> object from <see cref="Font"/> object.
		/// </summary>
		/// <param name="font">Object to use as font.</param>
		internal TerminalFont(System.Drawing.Font font)
		{
			// Unlike the public constructors, this one runs no IsSupportedFamily check before
			// creating the four styles.
			System.Drawing.FontFamily family = font.FontFamily;
			float size = font.Size;
			System.Drawing.Font[] fonts = new System.Drawing.Font[4];
			fonts[0] = new System.Drawing.Font(family, size, System.Drawing.FontStyle.Regular);
			fonts[1] = new System.Drawing.Font(family, size, System.Drawing.FontStyle.Bold);
			fonts[2] = new System.Drawing.Font(family, size, System.Drawing.FontStyle.Italic);
			fonts[3] = new System.Drawing.Font(family, size, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
			Initialize(fonts);
		}

		/// <summary>
		/// Creates <see cref="TerminalFont"/> object from <see cref="FontFamily"/>.
		/// </summary>
		/// <param name="familyName">Name of the <see cref="FontFamily"/> object, case insensitive.</param>
		/// <param name="emSize">Size, in em units, of this <see cref="Font"/>.</param>
		public TerminalFont(string familyName, float emSize)
		{
			FontFamily family = FindFamily(familyName);
			if (family == null)
				throw new System.ArgumentException("Font family not found.", "familyName");
			if (!IsSupportedFamily(family))
				throw new System.ArgumentException("Unsupported font family.", "familyName");

			System.Drawing.Font[] fonts = new System.Drawing.Font[4];
			fonts[0] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Regular);
			fonts[1] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Bold);
			fonts[2] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Italic);
			fonts[3] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
			Initialize(fonts);
		}

		/// <summary>
		/// Creates <see cref="TerminalFont"/> object from <see cref="FontFamily"/>.
		/// </summary>
		/// <param name="family">The <see cref="FontFamily"/> object to create this font.</param>
		/// <param name="emSize">Size, in em units, of this <see cref="Font"/>.</param> 
		public TerminalFont(FontFamily family, float emSize)
		{
			if (!IsSupportedFamily(family))
				throw new System.ArgumentException("Unsupported font family.", "family");
			System.Drawing.Font[] fonts = new System.Drawing.Font[4];
			fonts[0] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Regular);
			fonts[1] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Bold);
			fonts[2] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Italic);
			fonts[3] = new System.Drawing.Font(family, emSize, System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic);
			Initialize(fonts);
		}

		/// <summary>
		/// The four fonts must be in Regular, Bold, Italic, Bold|Italic order, because DrawChar
		/// picks a handle by the low two FontStyle bits (Bold = 1, Italic = 2).
		/// </summary>
		private void Initialize(System.Drawing.Font[] fonts)
		{
			_font = fonts;
			_hfont = new IntPtr[4];
			for (int index = 0; index < 4; index++)
				_hfont[index] = _font[index].ToHfont();
			// The shade brushes are static, created by the first instance to initialize and then
			// shared by all later ones.
			if (_brush == null) {
				_brush = new GdiBrush[3];
				_brush[0] = CreatePatternBrush(0xEE, 0xBB);
				_brush[1] = CreatePatternBrush(0x55, 0xAA);
				_brush[2] = CreatePatternBrush(0x11, 0x44);
			}

			int charWidth, charHeight;
			using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(32, 32)) {
				using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bitmap)) {
					string text = "WMH";
					// Measures with the bold italic font, so the cell fits the style that tends to
					// be widest.
					SizeF measured = graphics.MeasureString(text, _font[3]);
					// Averages three wide letters and subtracts half a pixel before truncating: a
					// measured width of 30.9 gives 30.9 / 3 - 0.5 = 9.8, so 9; a height of 16.2
					// gives 15.7, so 15.
					charWidth = (int) (measured.Width / text.Length - 0.5f);
					charHeight = (int) (measured.Height - 0.5f);
					_size = new Rectangle(0, 0, charWidth, charHeight);
				}
			}

			int lineWidth;
			// Line thickness grows by one step per 7 pixels of cell width, with a minimum of 1.
			lineWidth = charWidth / 7;
			if (lineWidth <= 0)
				lineWidth = 1;

			// Column bounds of the 3x3 line grid; the middle band is 2 * lineWidth - 1 wide. For
			// width 9 (lineWidth 1) the bounds are 0, 3, 4, 9; for width 14 (lineWidth 2) they are
			// 0, 5, 8, 14.
			_lineX = new int[4];
			_lineX[0] = 0;
			_lineX[1] = charWidth / 2 - lineWidth;
			_lineX[2] = charWidth / 2 + lineWidth - 1;
			_lineX[3] = charWidth;

			// Row bounds follow the same rule as the columns, applied to the cell height.
			_lineY = new int[4];
			_lineY[0] = 0;
			_lineY[1] = charHeight / 2 - lineWidth;
			_lineY[2] = charHeight / 2 + lineWidth - 1;
			_lineY[3] = charHeight;
		}

		//---
		// Painting
		//---

		internal void ResetState()
		{
			// -1 differs from every colour and style value, so the next SetColors and text draw
			// issue the GDI calls again. Without this, a new instance starts with a cache of 0 and
			// would skip setting colour 0 or selecting the regular font.
			_lastFont = -1;
			_fore = -1;
			_back = -1;
		}

		private void SetColors(IntPtr hdc, int foreColor, int backColor)
		{
			// Only calls GDI when a colour changed since the last call; the cache stays valid only
			// while the same device context keeps its state.
			if (_fore != foreColor) {
				NativeMethods.SetTextColor(hdc, foreColor);
				_fore = foreColor;
			}
			if (_back != backColor) {
				NativeMethods.SetBkColor(hdc, backColor);
				_back = backColor;
			}
		}

		internal void FillCells(IntPtr hdc, int left, int top, int count, GdiSolidBrush brush)
		{
			// Covers count cells side by side starting at (left, top), e.g. 10 cells of width 9
			// make a 90-pixel-wide rectangle.
			NativeMethods.RECT rect = new NativeMethods.RECT(left, top, _size.Width * count, _size.Height);
			NativeMethods.FillRect(hdc, ref rect, brush.Handle);
		}

		internal void DrawChar(IntPtr hdc, System.Char ch, int x, int y, System.Drawing.FontStyle style, GdiSolidBrush fore, GdiSolidBrush back)
		{
			NativeMethods.RECT rect = new NativeMethods.RECT(x, y, _size.Width, _size.Height);

			// Bitmap fonts paint every character from its glyph brush except a plain space, which
			// takes the space case below, and the full block, which is filled solid with the
			// foreground.
			if (_raster && (ch != ' ' || (style & System.Drawing.FontStyle.Underline) != 0) && (ch != (char) 0x2588)) {
				byte code;
				// Printable ASCII equals its code page 437 code; anything else goes through the
				// encoder, and the byte is cleared first so that a conversion that writes nothing
				// leaves glyph 0.
				if ((ch >= ' ') && (ch < 127)) {
					code = (byte) ch;
				} else {
					_byteBuffer[0] = (byte) '\0';
					_charBuffer[0] = ch;
					_encoding.GetBytes(_charBuffer, 0, 1, _byteBuffer, 0);
					code = _byteBuffer[0];
				}

				// Must come before the fill, since the glyph brush takes its two colours from the
				// device context.
				SetColors(hdc, fore.ColorRef, back.ColorRef);
				NativeMethods.FillRect(hdc, ref rect, _chars[code].Handle);

				if ((style & System.Drawing.FontStyle.Underline) != 0) {
					// A one-pixel line at 14/16 of the cell height: row 14 for 16-row cells, row 7
					// for 8-row cells.
					rect = new NativeMethods.RECT(x, y + _size.Height * 14 / 16, _size.Width, 1);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
				}
				return;
			}

			switch (ch) {

				// space
				case ' ':
					// The background fill is all a plain space needs; with underline the default
					// branch adds the underline but, because ch is a space, draws no glyph.
					NativeMethods.FillRect(hdc, ref rect, back.Handle);
					if ((style & (System.Drawing.FontStyle.Underline | System.Drawing.FontStyle.Strikeout)) == 0)
						return;
					goto default;

				// upper half block
				case (char) 0x2580:
					rect = new NativeMethods.RECT(
						0, 0,
						_size.Width, _size.Height / 2
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
					rect = new NativeMethods.RECT(
						0, _size.Height / 2,
						_size.Width, _size.Height - _size.Height / 2
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, back.Handle);
					return;

				// lower 1-7/8 blocks
				case (char) 0x2581:
				case (char) 0x2582:
				case (char) 0x2583:
				case (char) 0x2584:
				case (char) 0x2585:
				case (char) 0x2586:
				case (char) 0x2587:
					// The lower 1/8 to 7/8 blocks run up to 0x2588, so 0x2588 - ch counts the
					// eighths left empty at the top. For 0x2584 with height 16, top = 4 * 16 / 8 =
					// 8, so the upper 8 rows get the background and the lower 8 the foreground.
					int top = 0x2588 - ch;
					top = top * _size.Height / 8;

					rect = new NativeMethods.RECT(
						0, 0,
						_size.Width, top
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, back.Handle);

					rect = new NativeMethods.RECT(
						0, top,
						_size.Width, _size.Height - top
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
					return;

				// full block
				case (char) 0x2588:
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
					return;

				// left 7-1/8 blocks
				case (char) 0x2589:
				case (char) 0x258A:
				case (char) 0x258B:
				case (char) 0x258C:
				case (char) 0x258D:
				case (char) 0x258E:
				case (char) 0x258F:
					// Counts eighths of width from the left edge: 0x258C with width 9 gives 4 * 9
					// / 8 = 4 foreground pixels and 5 background pixels.
					int width = 0x2590 - ch;
					width = width * _size.Width / 8;

					rect = new NativeMethods.RECT(
						0, 0,
						width, _size.Height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);

					rect = new NativeMethods.RECT(
						width, 0,
						_size.Width - width, _size.Height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, back.Handle);
					return;

				// right half block
				case (char) 0x2590:
					rect = new NativeMethods.RECT(
						0, 0,
						_size.Width / 2, _size.Height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, back.Handle);

					rect = new NativeMethods.RECT(
						_size.Width / 2, 0,
						_size.Width - _size.Width / 2, _size.Height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
					return;

				// light, medium and dark shade patterns
				case (char) 0x2591:
				case (char) 0x2592:
				case (char) 0x2593:
					// The shade brushes are patterns, so both colours must be set on the device
					// context before filling; ch - 0x2591 selects brush 0, 1 or 2.
					SetColors(hdc, fore.ColorRef, back.ColorRef);
					NativeMethods.FillRect(hdc, ref rect, _brush[ch - 0x2591].Handle);
					return;

				// upper 1/8 block
				case (char) 0x2594:
					int height = 1;
					// One eighth of the height, truncated: height 15 gives 1 row.
					height = height * _size.Height / 8;

					rect = new NativeMethods.RECT(
						0, 0,
						_size.Width, height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);

					rect = new NativeMethods.RECT(
						0, height,
						_size.Width, _size.Height - height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, back.Handle);
					return;

				// right 1/8 block
				case (char) 0x2595:
					int left = 8 - 1;
					// The left seven eighths of the width, truncated, take the background: width 9
					// gives 7, leaving 2 foreground pixels on the right.
					left = left * _size.Width / 8;

					rect = new NativeMethods.RECT(
						0, 0,
						left, _size.Height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, back.Handle);

					rect = new NativeMethods.RECT(
						left, 0,
						_size.Width - left, _size.Height
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
					return;

				// quadrant pattern
				case (char) 0x2596:
				case (char) 0x2597:
				case (char) 0x2598:
				case (char) 0x2599:
				case (char) 0x259A:
				case (char) 0x259B:
				case (char) 0x259C:
				case (char) 0x259D:
				case (char) 0x259E:
				case (char) 0x259F:
					// Each entry of _quadrants is a mask over the four bits tested below: 1 upper
					// left, 2 upper right, 4 lower left, 8 lower right.
					int quadrants = _quadrants[ch - 0x2596];

					// The right and lower quadrants take width - w and height - h, so odd cell
					// sizes still cover every pixel.
					int w = _size.Width / 2;
					int h = _size.Height / 2;

					for (int bit = 1; bit <= 8; bit <<= 1) {
						IntPtr pattern;
						if ((quadrants & bit) != 0)
							pattern = fore.Handle;
						else
							pattern = back.Handle;

						switch (bit) {
							// upper left
							case 1:
								rect = new NativeMethods.RECT(
									0, 0,
									w, h
								);
								rect.Offset(x, y);
								NativeMethods.FillRect(hdc, ref rect, pattern);
								break;
							// upper right
							case 2:
								rect = new NativeMethods.RECT(
									w, 0,
									_size.Width - w, h
								);
								rect.Offset(x, y);
								NativeMethods.FillRect(hdc, ref rect, pattern);
								break;
							// lower left
							case 4:
								rect = new NativeMethods.RECT(
									0, h,
									w, _size.Height - h
								);
								rect.Offset(x, y);
								NativeMethods.FillRect(hdc, ref rect, pattern);
								break;
							// lower right
							case 8:
								rect = new NativeMethods.RECT(
									w, h,
									_size.Width - w, _size.Height - h
								);
								rect.Offset(x, y);
								NativeMethods.FillRect(hdc, ref rect, pattern);
								break;
						}
					}
					return;

				// black square
				case (char) 0x25A0:
					// Fills the cell with the background, then a foreground square of half the
					// cell's width and height whose top-left corner sits a quarter of the cell in
					// from each edge.
					NativeMethods.FillRect(hdc, ref rect, back.Handle);
					rect = new NativeMethods.RECT(
						_size.Width / 4, _size.Height / 4,
						_size.Width / 2, _size.Height / 2
					);
					rect.Offset(x, y);
					NativeMethods.FillRect(hdc, ref rect, fore.Handle);
					return;

				// lines
				case (char) 0x2500:
				case (char) 0x2501:
				case (char) 0x2502:
				case (char) 0x2503:
				case (char) 0x2504:
				case (char) 0x2505:
				case (char) 0x2506:
				case (char) 0x2507:
				case (char) 0x2508:
				case (char) 0x2509:
				case (char) 0x250A:
				case (char) 0x250B:
				case (char) 0x250C:
				case (char) 0x250D:
				case (char) 0x250E:
				case (char) 0x250F:
				case (char) 0x2510:
				case (char) 0x2511:
				case (char) 0x2512:
				case (char) 0x2513:
				case (char) 0x2514:
				case (char) 0x2515:
				case (char) 0x2516:
				case (char) 0x2517:
				case (char) 0x2518:
				case (char) 0x2519:
				case (char) 0x251A:
				case (char) 0x251B:
				case (char) 0x251C:
				case (char) 0x251D:
				case (char) 0x251E:
				case (char) 0x251F:
				case (char) 0x2520:
				case (char) 0x2521:
				case (char) 0x2522:
				case (char) 0x2523:
				case (char) 0x2524:
				case (char) 0x2525:
				case (char) 0x2526:
				case (char) 0x2527:
				case (char) 0x2528:
				case (char) 0x2529:
				case (char) 0x252A:
				case (char) 0x252B:
				case (char) 0x252C:
				case (char) 0x252D:
				case (char) 0x252E:
				case (char) 0x252F:
				case (char) 0x2530:
				case (char) 0x2531:
				case (char) 0x2532:
				case (char) 0x2533:
				case (char) 0x2534:
				case (char) 0x2535:
				case (char) 0x2536:
				case (char) 0x2537:
				case (char) 0x2538:
				case (char) 0x2539:
				case (char) 0x253A:
				case (char) 0x253B:
				case (char) 0x253C:
				case (char) 0x253D:
				case (char) 0x253E:
				case (char) 0x253F:
				case (char) 0x2540:
				case (char) 0x2541:
				case (char) 0x2542:
				case (char) 0x2543:
				case (char) 0x2544:
				case (char) 0x2545:
				case (char) 0x2546:
				case (char) 0x2547:
				case (char) 0x2548:
				case (char) 0x2549:
				case (char) 0x254A:
				case (char) 0x254B:
				case (char) 0x254C:
				case (char) 0x254D:
				case (char) 0x254E:
				case (char) 0x254F:
				case (char) 0x2550:
				case (char) 0x2551:
				case (char) 0x2552:
				case (char) 0x2553:
				case (char) 0x2554:
				case (char) 0x2555:
				case (char) 0x2556:
				case (char) 0x2557:
				case (char) 0x2558:
				case (char) 0x2559:
				case (char) 0x255A:
				case (char) 0x255B:
				case (char) 0x255C:
				case (char) 0x255D:
				case (char) 0x255E:
				case (char) 0x255F:
				case (char) 0x2560:
				case (char) 0x2561:
				case (char) 0x2562:
				case (char) 0x2563:
				case (char) 0x2564:
				case (char) 0x2565:
				case (char) 0x2566:
				case (char) 0x2567:
				case (char) 0x2568:
				case (char) 0x2569:
				case (char) 0x256A:
				case (char) 0x256B:
				case (char) 0x256C:
				case (char) 0x256D:
				case (char) 0x256E:
				case (char) 0x256F:
				case (char) 0x2570:
				case (char) 0x2571:
				case (char) 0x2572:
				case (char) 0x2573:
				case (char) 0x2574:
				case (char) 0x2575:
				case (char) 0x2576:
				case (char) 0x2577:
				case (char) 0x2578:
				case (char) 0x2579:
				case (char) 0x257A:
				case (char) 0x257B:
				case (char) 0x257C:
				case (char) 0x257D:
				case (char) 0x257E:
				case (char) 0x257F:
					// The entry in _lines for this character is tested against each grid cell's
					// mask in _segments; a cell sharing any bit with it is painted in the
					// foreground, all others in the background.
					int segments = _lines[ch - 0x2500];

					// Columns are the outer loop, so the grid cell at (column, row) reads
					// _segments[column * 3 + row].
					int index = 0;
					for (int column = 0; column < 3; column++) {
						for (int row = 0; row < 3; row++) {
							IntPtr pattern;
							if ((_segments[index] & segments) != 0)
								pattern = fore.Handle;
							else
								pattern = back.Handle;
							// The cell spans the grid bounds from Initialize, so the nine
							// rectangles tile the whole cell without gaps.
							rect = new NativeMethods.RECT(
								_lineX[column], _lineY[row],
								_lineX[column + 1] - _lineX[column], _lineY[row + 1] - _lineY[row]
							);
							rect.Offset(x, y);
							NativeMethods.FillRect(hdc, ref rect, pattern);
							index++;
						}
					}
					return;

				// text
				default:
					if ((ch >= (char) 0x2500) && (ch <= (char) 0x257F)) {
						goto case (char) 0x2500;
					}

					SetColors(hdc, fore.ColorRef, back.ColorRef);
					// ExtTextOut gets the middle of the cell as its x position, while rect still
					// spans the whole cell for the opaque fill and the clipping.
					x += _size.Width / 2;

					int styleBits = (int) style;
					// Bold and Italic are the two low FontStyle bits, so Bold|Underline (5)
					// selects handle 1, the bold font.
					int fontIndex = styleBits & 0x03;
					if (ch != ' ') {
						// The cache holds every style bit, underline included, so a change in
						// underline alone also reselects the font.
						if (_lastFont != styleBits) {
							_lastFont = styleBits;
							NativeMethods.SelectObject(hdc, _hfont[fontIndex]);
						}
						// Option 6 combines ETO_OPAQUE and ETO_CLIPPED: the cell is filled with
						// the background colour and the glyph is clipped to the cell.
						NativeMethods.ExtTextOut(hdc, x, y, 6, ref rect, ref ch, 1, IntPtr.Zero);
					}

					// Underline: two underscores are drawn with the regular font,
					// shifted a fifth of the cell left and right, so the stroke covers the cell.
					if ((style & FontStyle.Underline) != 0) {
						// Updates the cache before switching fonts, so the comparison below and
						// the restore after drawing refer to the current style.
						_lastFont = styleBits;
						if (_lastFont != 0)
							NativeMethods.SelectObject(hdc, _hfont[0]);
						// Transparent background mode (1) stops the two underscores from clearing
						// the glyph just drawn; mode 2 puts opaque mode back afterwards. The later
						// calls use option 4, clipping only, so they add no fill of their own.
						NativeMethods.SetBkMode(hdc, 1);
						ch = '_';
						int offset = _size.Width / 5;
						x -= offset;
						NativeMethods.ExtTextOut(hdc, x, y, 4, ref rect, ref ch, 1, IntPtr.Zero);
						x += offset * 2;
						NativeMethods.ExtTextOut(hdc, x, y, 4, ref rect, ref ch, 1, IntPtr.Zero);
						NativeMethods.SetBkMode(hdc, 2);
						if (_lastFont != 0)
							NativeMethods.SelectObject(hdc, _hfont[fontIndex]);
					}
					return;
			}
		}

		//---
		// Cleanup
		//---
		private void Cleanup(bool disposing)
		{
			// GDI+ font objects are disposed only on an explicit Dispose, while GDI font handles
			// are deleted from the finalizer as well; released slots are cleared, so a second call
			// does nothing.
			for (int index = 0; index < 4; index++) {
				if (disposing && _font != null && _font[index] != null) {
					_font[index].Dispose();
					_font[index] = null;
				}
				if (_hfont != null && _hfont[index] != IntPtr.Zero) {
					NativeMethods.DeleteObject(_hfont[index]);
					_hfont[index] = IntPtr.Zero;
				}
			}
			// Raster fonts own the 256 glyph brushes; the array is set to null so they are
			// released only once.
			if (_chars != null) {
				for (int i = 0; i < _chars.Length; i++)
					_chars[i].Dispose();
				_chars = null;
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting managed resources.
		/// </summary>
		public void Dispose()
		{
			// Keeps the shared Default font usable after callers dispose it.
			if (_undisposable)
				return;
			Cleanup(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Destroys this <see cref="TerminalFont"/> object.
		/// </summary>
		~TerminalFont()
		{
			// Passes false so that managed Font objects, which may already have been finalized,
			// are not touched.
			Cleanup(false);
		}

		//---
		// Quadrant patterns
		//---
		private static byte[] _quadrants = {
			0x4, 0x8, 0x1, 0xD, 0x9, 0x7, 0xB, 0x2, 0x6, 0xE
		};

		//---
		// Line patterns
		//---
		private static byte[] _lines = {
			0x05, 0x05, 0x0A, 0x0A, 0x05, 0x05, 0x0A, 0x0A,
			0x05, 0x05, 0x0A, 0x0A, 0x09, 0x09, 0x09, 0x09,
			0x0C, 0x0C, 0x0C, 0x0C, 0x03, 0x03, 0x03, 0x03,
			0x06, 0x06, 0x06, 0x06, 0x0B, 0x0B, 0x0B, 0x0B,
			0x0B, 0x0B, 0x0B, 0x0B, 0x0E, 0x0E, 0x0E, 0x0E,
			0x0E, 0x0E, 0x0E, 0x0E, 0x0D, 0x0D, 0x0D, 0x0D,
			0x0D, 0x0D, 0x0D, 0x0D, 0x07, 0x07, 0x07, 0x07,
			0x07, 0x07, 0x07, 0x07, 0x0F, 0x0F, 0x0F, 0x0F,
			0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F, 0x0F,
			0x0F, 0x0F, 0x0F, 0x0F, 0x05, 0x05, 0x0A, 0x0A,
			0x55, 0xAA, 0x19, 0x89, 0x99, 0x4C, 0x8C, 0xCC,
			0x13, 0x23, 0x33, 0x46, 0x26, 0x56, 0x1B, 0xAB,
			0xBB, 0x4E, 0xAE, 0xEE, 0x5D, 0x8D, 0xDD, 0x57,
			0x27, 0x77, 0x5F, 0xAF, 0xFF, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x04, 0x02, 0x01, 0x08,
			0x04, 0x02, 0x01, 0x08, 0x05, 0x0A, 0x05, 0x0A
		};

		/// <summary>
		/// Masks for the 3x3 line grid, read at column * 3 + row; the centre mask has all four bits
		/// and each edge cell has one, so a line entry paints the centre together with the arms
		/// whose bits it sets.
		/// </summary>
		private static byte[] _segments = { 
			0x00, 0x04, 0x00,
			0x02, 0x0F, 0x08,
			0x00, 0x01, 0x00
		};
	}
}
