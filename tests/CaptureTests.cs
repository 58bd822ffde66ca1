/*
 * Checks that screen captures render correctly in every text and image format, including history
 * capture and its limit. It covers DOS bitmap fonts and family-name fonts, and how palettes and
 * color schemes change the colors drawn. HalfFont and AssertCell make pixel checks simple: every
 * glyph fills the left half of its cell, so one pixel on each side shows the foreground and
 * background colors.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Rebex.TerminalEmulation;
using Xunit;

/// <summary>
/// Screen captures, fonts and colors.
/// </summary>
public class CaptureTests
{
	/// <summary>
	/// A DOS font whose glyphs set the left four pixels of every row, so a printed cell is exactly
	/// half foreground and half background.
	/// </summary>
	private static TerminalFont HalfFont()
	{
		// 4096 bytes is 256 glyphs of 16 rows. The false argument gives 8-pixel-wide cells, which
		// AssertCell depends on.
		byte[] font = new byte[4096];
		for (int i = 0; i < font.Length; i++)
			font[i] = 0xF0;
		return TerminalFont.FromDosFont(font, false);
	}

	private static void AssertCell(Bitmap image, int column, Color fore, Color back)
	{
		// x = column * 8 + 1 lies in the lit left half and + 6 in the blank right half; row 3 is
		// inside every glyph row.
		Assert.Equal(fore.ToArgb(), image.GetPixel(column * 8 + 1, 3).ToArgb());
		Assert.Equal(back.ToArgb(), image.GetPixel(column * 8 + 6, 3).ToArgb());
	}

	/// <summary>
	/// Row 0 of the text capture is padded to all 20 columns, and each of the 4 rows ends with a
	/// newline.
	/// </summary>
	[Fact]
	public void Save_writes_every_format_to_streams_and_paths()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(20, 4))
		{
			terminal.RunLocal("printf 'Hi <&>'");
			Assert.Equal("Hi <&>              \n", terminal.Capture(TerminalCaptureFormat.Text).Split('\n')[0] + "\n");
			Assert.Equal(4, terminal.Capture(TerminalCaptureFormat.Text).Split('\n').Length - 1);
			// SaveTerminalResolution puts the width and height sequences in front of the content;
			// without it the capture starts straight with the colors.
			Assert.StartsWith("\u001b[20$|\u001b[4*|\u001b[40;37mHi <&>", terminal.Capture(TerminalCaptureFormat.Ansi, TerminalCaptureOptions.SaveTerminalResolution));
			Assert.StartsWith("\u001b[40;37mHi", terminal.Capture(TerminalCaptureFormat.Ansi));
			// HTML writes the space as &nbsp; and < & > as numeric entities.
			Assert.Contains(">Hi&nbsp;&#60;&#38;&#62;", terminal.Capture(TerminalCaptureFormat.Html));

			Size cell = terminal.CellSize;
			TerminalCaptureFormat[] formats = { TerminalCaptureFormat.Bmp, TerminalCaptureFormat.Jpeg, TerminalCaptureFormat.Png, TerminalCaptureFormat.Gif, TerminalCaptureFormat.Tiff };
			ImageFormat[] imageFormats = { ImageFormat.Bmp, ImageFormat.Jpeg, ImageFormat.Png, ImageFormat.Gif, ImageFormat.Tiff };
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".img");
			try
			{
				// Every format is written to the same temp path in turn. Its format GUID and a
				// size of 20 by 4 cells are checked, and finally removes the file even when an
				// assertion fails.
				for (int i = 0; i < formats.Length; i++)
				{
					terminal.Save(path, formats[i]);
					using (Image image = Image.FromFile(path))
					{
						Assert.Equal(imageFormats[i].Guid, image.RawFormat.Guid);
						Assert.Equal(new Size(20 * cell.Width, 4 * cell.Height), image.Size);
					}
				}
			}
			finally
			{
				File.Delete(path);
			}

			using (Bitmap png = terminal.Image())
			{
				Assert.Equal(ImageFormat.Png.Guid, png.RawFormat.Guid);
				// Cell 0,0 holds 'H' and must have lit pixels, while the empty cell 10,0 and the
				// empty row 1 must be all black.
				Assert.True(png.CountOther(cell, 0, 0, Color.Black) > 0);
				Assert.Equal(0, png.CountOther(cell, 10, 0, Color.Black));
				Assert.Equal(0, png.CountOther(cell, 0, 1, Color.Black));
			}
		}
	}

	/// <summary>
	/// With 3 rows, seq 1200 leaves 1199, 1200 and an empty cursor row on screen. That makes 1201
	/// lines in all, so 1198 go to history; clamped to the last 1000, history begins at 199.
	/// </summary>
	[Fact]
	public void SaveHistory_includes_rows_scrolled_off_and_history_is_clamped_to_1000()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 3, 100))
		{
			terminal.RunLocal("seq 5");
			// The screen shows only 4, 5 and the empty cursor row; the final empty field comes
			// from the trailing newline.
			Assert.Equal("4,5,,", string.Join(",", terminal.Capture(TerminalCaptureFormat.Text).Replace(" ", "").Split('\n')));
			Assert.Equal("1,2,3,4,5,,", string.Join(",", terminal.Capture(TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory).Replace(" ", "").Split('\n')));
		}
		using (VirtualTerminal terminal = new VirtualTerminal(10, 3, 5000))
		{
			terminal.RunLocal("seq 1200");
			string[] lines = terminal.Capture(TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory).Split('\n');
			Assert.Equal(1000 + 3, lines.Length - 1);
			Assert.Equal("199", lines[0].Trim());
		}
	}

	[Fact]
	public void DOS_fonts_of_4096_and_2048_bytes_draw_their_glyphs()
	{
		// Only 2048 or 4096 bytes are accepted, as 256 glyphs of 8 or 16 rows.
		Assert.Throws<ArgumentException>(() => TerminalFont.FromDosFont(new byte[4000]));
		Assert.Throws<ArgumentNullException>(() => TerminalFont.FromDosFont(null));

		byte[] small = new byte[2048];
		// Byte 'A' * 8 + 2 = 522 is row 2 of glyph 'A', set to a full line of 8 pixels.
		small['A' * 8 + 2] = 0xFF;
		using (TerminalFont font = TerminalFont.FromDosFont(small, false))
		using (VirtualTerminal terminal = new VirtualTerminal(4, 2))
		{
			terminal.TerminalFont = font;
			// 8 rows per glyph and the false argument give an 8 x 8 cell, so 4 x 2 cells render as
			// 32 x 16.
			Assert.Equal(new Size(8, 8), terminal.CellSize);
			terminal.RunLocal("printf A");
			using (Bitmap image = terminal.Image())
			{
				Assert.Equal(new Size(32, 16), image.Size);
				// Only row 2 is lit, in the default grey foreground; row 3 below it stays black.
				Assert.Equal(Color.FromArgb(0xC0, 0xC0, 0xC0).ToArgb(), image.GetPixel(5, 2).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), image.GetPixel(5, 3).ToArgb());
				Assert.Equal(8, image.CountOther(new Size(8, 8), 0, 0, Color.Black));
			}
		}

		byte[] large = new byte[4096];
		using (TerminalFont font = TerminalFont.FromDosFont(large))
		using (VirtualTerminal terminal = new VirtualTerminal(4, 2))
		{
			terminal.TerminalFont = font;
			// With default arguments, a 4096-byte font gives 9 x 16 cells.
			Assert.Equal(new Size(9, 16), terminal.CellSize);
		}
	}

	[Fact]
	public void Fonts_by_family_name()
	{
		string family = FontFamily.GenericMonospace.Name;
		// The family check ignores case; an unknown family is rejected by the check and by the
		// constructor.
		Assert.True(TerminalFont.IsSupportedFamily(family.ToUpperInvariant()));
		Assert.False(TerminalFont.IsSupportedFamily("No Such Family 123"));
		Assert.Throws<ArgumentException>(() => new TerminalFont("No Such Family 123", 10));

		using (VirtualTerminal terminal = new VirtualTerminal(10, 2))
		using (TerminalFont small = new TerminalFont(family, 8))
		using (TerminalFont large = new TerminalFont(family, 20))
		{
			Assert.Throws<ArgumentNullException>(() => terminal.TerminalFont = null);
			terminal.TerminalFont = small;
			Size smallCell = terminal.CellSize;
			terminal.TerminalFont = large;
			// The cell size follows the font, and the image width follows the cell size.
			Assert.True(terminal.CellSize.Width > smallCell.Width && terminal.CellSize.Height > smallCell.Height);
			terminal.RunLocal("printf W");
			using (Bitmap image = terminal.Image())
			{
				Assert.Equal(10 * terminal.CellSize.Width, image.Width);
				Assert.True(image.CountOther(terminal.CellSize, 0, 0, Color.Black) > 0);
			}
		}
	}

	[Fact]
	public void A_palette_with_other_colors_changes_Html_and_image_colors()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(4, 2))
		{
			terminal.TerminalFont = HalfFont();
			terminal.RunLocal("printf A");
			// Index 7 is the default foreground and index 0 the default background; indices stop
			// at 255.
			TerminalPalette palette = new TerminalPalette();
			palette.SetColor(7, Color.FromArgb(0x12, 0x34, 0x56));
			palette.SetColor(0, Color.FromArgb(0xAB, 0xCD, 0xEF));
			Assert.Throws<ArgumentOutOfRangeException>(() => palette.SetColor(256, Color.Red));

			Assert.Contains("background-color: #000000; color: #c0c0c0", terminal.Capture(TerminalCaptureFormat.Html));
			// Until the palette is assigned, captures keep the default colors. Assigning it
			// changes both the HTML styles and the drawn pixels.
			terminal.Palette = palette;
			Assert.Contains("background-color: #abcdef; color: #123456", terminal.Capture(TerminalCaptureFormat.Html));
			using (Bitmap image = terminal.Image())
				AssertCell(image, 0, Color.FromArgb(0x12, 0x34, 0x56), Color.FromArgb(0xAB, 0xCD, 0xEF));
		}
	}

	/// <summary>
	/// R is red (SGR 31) on blue (SGR 44), B adds bold, and U is underlined after a reset. So cell
	/// 2 is grey on black.
	/// </summary>
	[Fact]
	public void Monochrome_and_Custom_color_schemes_change_image_colors()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(4, 2))
		{
			terminal.TerminalFont = HalfFont();
			terminal.RunLocal("printf '\\033[31;44mR\\033[1mB\\033[0;4mU'");
			using (Bitmap image = terminal.Image())
			{
				AssertCell(image, 0, Color.FromArgb(0x80, 0, 0), Color.FromArgb(0, 0, 0x80));
				AssertCell(image, 2, Color.FromArgb(0xC0, 0xC0, 0xC0), Color.Black);
			}

			// Options are changed on a clone and take effect only when assigned back to
			// terminal.Options.
			TerminalOptions options = terminal.Options.Clone();
			options.ColorScheme = ColorScheme.Monochrome;
			terminal.Options = options;
			using (Bitmap image = terminal.Image())
			{
				// Monochrome ignores the SGR colors: plain text is grey on black and bold text is
				// white.
				AssertCell(image, 0, Color.FromArgb(0xC0, 0xC0, 0xC0), Color.Black);
				AssertCell(image, 1, Color.White, Color.Black);
			}

			// Custom maps each role to a palette index: 4 navy background, 2 green foreground, 9
			// red for bold and 14 cyan for single underline. The SGR colors are ignored here as
			// well.
			options.ColorScheme = ColorScheme.Custom;
			options.SetSchemeColor(SchemeColorName.Background, 4);
			options.SetSchemeColor(SchemeColorName.Foreground, 2);
			options.SetSchemeColor(SchemeColorName.Bold, 9);
			options.SetSchemeColor(SchemeColorName.SingleUnderline, 14);
			terminal.Options = options;
			using (Bitmap image = terminal.Image())
			{
				AssertCell(image, 0, Color.FromArgb(0, 0x80, 0), Color.FromArgb(0, 0, 0x80));
				AssertCell(image, 1, Color.Red, Color.FromArgb(0, 0, 0x80));
				// Cell 2 (U) takes the underline color; the empty cell 3 shows only the scheme
				// background.
				Assert.Equal(Color.Cyan.ToArgb(), image.GetPixel(2 * 8 + 1, 3).ToArgb());
				Assert.Equal(Color.FromArgb(0, 0, 0x80).ToArgb(), image.GetPixel(3 * 8 + 6, 3).ToArgb());
			}
		}
	}
}
