/*
 * Feeds ANSI output into a terminal bound to a test channel and checks rows, cells, captures and
 * replies. The cases cover cursor moves, erasing, editing, controls, charsets, private modes, SGR
 * attributes, scroll regions, alternate screens, status reports, remote resizing, and sequences
 * split across calls or unknown to the terminal. Rows and Cell read the screen back, and Image
 * renders it with the cursor drawn.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rebex.TerminalEmulation;
using Xunit;

/// <summary>
/// What the remote side prints lands on the screen as an ANSI terminal shows it.
/// </summary>
public class EscapeSequenceTests
{
	private static string Rows(VirtualTerminal terminal, int count)
	{
		// Joins rows with '|'; the expected strings carry no trailing blanks.
		return string.Join("|", Enumerable.Range(0, count).Select(terminal.Row));
	}

	private static TerminalCell Cell(VirtualTerminal terminal, int column, int row)
	{
		return terminal.Screen.GetRegion(column, row, 1, 1)[0, 0];
	}

	/// <summary>
	/// Trace: ESC[3;4H puts '1' at column 3, row 2. ESC[A moves up, '2' at 4,1. ESC[2B, '3' at 5,3.
	/// ESC[2D, '4' at 4,3. ESC[2C, '5' at 7,3. ESC[E, '6' at 0,4. ESC[2F, '7' at 0,2. ESC[9G, '8'
	/// at 8,2. ESC[1d, '9' at 9,0.
	/// </summary>
	[Fact]
	public void Cursor_movement_places_text()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 5))
		{
			TestChannel channel = terminal.BindTest();
			terminal.Receive(channel, "\u001b[3;4H1\u001b[A2\u001b[2B3\u001b[2D4\u001b[2C5\u001b[E6\u001b[2F7\u001b[9G8\u001b[1d9");
			// ESC[2a moves forward 2 columns, ESC[e down 1 row, and ESC[6` to column 6. ESC[99;99f
			// is clamped to the last cell, 9,4.
			terminal.Receive(channel, "\u001b[1;1H\u001b[2aa\u001b[eb\u001b[6`c\u001b[99;99fZ");
			Assert.Equal("  a      9|   b2c|7  1    8|    43 5|6        Z", Rows(terminal, 5));
		}
	}

	[Fact]
	public void Erasing_and_editing_sequences()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 6))
		{
			TestChannel channel = terminal.BindTest();
			terminal.Receive(channel, string.Join("\r\n", Enumerable.Repeat("0123456789", 6)));
			// Per row: 5 blanks inserted at column 2 push 5 chars off the end, 5 chars deleted, 2
			// chars blanked, erase to end of line, erase from start through the cursor column,
			// whole line.
			terminal.Receive(channel, "\u001b[1;3H\u001b[5@\u001b[2;3H\u001b[5P\u001b[3;3H\u001b[2X\u001b[4;5H\u001b[K\u001b[5;5H\u001b[1K\u001b[6;5H\u001b[2K");
			Assert.Equal("01     234|01789|01  456789|0123|     56789|", Rows(terminal, 6));

			// ESC[J clears from the cursor to the end of the screen; ESC[1J clears from the top
			// through the cursor, including the cursor cell.
			terminal.Receive(channel, "\u001b[3;4H\u001b[J");
			Assert.Equal("01     234|01789|01|||", Rows(terminal, 6));
			terminal.Receive(channel, "\u001b[2;3H\u001b[1J");
			Assert.Equal("|   89|01|||", Rows(terminal, 6));
			terminal.Receive(channel, "\u001b[2J");
			Assert.Equal("|||||", Rows(terminal, 6));
		}
	}

	/// <summary>
	/// The 2-row screen with history holds a and b in history and c and d on screen. ESC[3J blanks
	/// both without moving the cursor, so '!' lands at column 1 of row 1.
	/// </summary>
	[Fact]
	public void Erase_display_3_also_drops_the_history()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 2, 100))
		{
			TestChannel channel = terminal.BindTest();
			terminal.Receive(channel, "a\r\nb\r\nc\r\nd");
			Assert.Equal("a|b|c|d|", string.Join("|", terminal.Capture(TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory).Split('\n').Select(s => s.Trim())));
			terminal.Receive(channel, "\u001b[3J!");
			Assert.Equal("| !|", string.Join("|", terminal.Capture(TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory).Split('\n').Select(s => s.TrimEnd())));
		}
	}

	[Fact]
	public void Controls_and_escapes()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(20, 5))
		{
			List<RequestedAction> actions = new List<RequestedAction>();
			terminal.ActionRequested += (sender, e) => actions.Add(e.Action);
			TestChannel channel = terminal.BindTest();

			// Backspace lets c overwrite b, and the tab moves to column 8. A bare LF or VT keeps
			// the column. SO switches to G1, set to line drawing by ESC)0, so q and j become box
			// chars until SI. BEL raises one RingBell.
			terminal.Receive(channel, "ab\bc\tT\r\n1\n2\u000b3\u001b)0\u000eqj\u000fq\u0007");
			Assert.Equal("ac      T|1| 2|  3\u2500\u2518q", Rows(terminal, 4));
			Assert.Equal(RequestedAction.RingBell, Assert.Single(actions));

			// ESC 7 saves the position and the red color, and ESC 8 restores both after the reset,
			// so y is red. ESC(0 makes x a vertical line until ESC(B.
			terminal.Receive(channel, "\u001b[1;15H\u001b[31m\u001b7\u001b[0m\u001b[5;1Hx\u001b8y\u001b(0x\u001b(Bx");
			Assert.Equal(1, Cell(terminal, 14, 0).ForeColor);
			Assert.Equal('\u2502', Cell(terminal, 15, 0).Character);
			Assert.Equal('x', Cell(terminal, 16, 0).Character);
			Assert.Equal(7, Cell(terminal, 0, 4).ForeColor);

			// ESC D moves down one row in the same column; ESC E also returns to column 0.
			terminal.Receive(channel, "\u001b[2;1H\u001bDd\u001bEe");
			Assert.Equal('d', Cell(terminal, 0, 2).Character);
			Assert.Equal('e', Cell(terminal, 0, 3).Character);

			// ESC c clears the screen, homes the cursor and resets attributes, so z is in the
			// default color and not bold.
			terminal.Receive(channel, "\u001b[31;1m\u001bcz");
			Assert.Equal("z||||", Rows(terminal, 5));
			Assert.Equal(7, Cell(terminal, 0, 0).ForeColor);
			Assert.False(Cell(terminal, 0, 0).Bold);
		}
	}

	[Fact]
	public void Private_modes_drive_auto_wrap_and_cursor_visibility()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(4, 3))
		{
			TestChannel channel = terminal.BindTest();
			// With wrap off, chars past the last column overwrite it (abcf). With wrap on, the
			// fifth char moves to the next row, and the mode shows in Options.
			terminal.Receive(channel, "\u001b[?7labcdef\r\n\u001b[?7hwxyz!");
			Assert.Equal("abcf|wxyz|!", Rows(terminal, 3));
			Assert.Equal(AutoWrapMode.On, terminal.Options.AutoWrapMode);

			terminal.Receive(channel, "\u001b[H\u001b[?25l");
			using (Bitmap image = Image(terminal))
				Assert.NotEqual(Color.Lime.ToArgb(), image.GetPixel(1, 1).ToArgb());
			terminal.Receive(channel, "\u001b[?25h");
			using (Bitmap image = Image(terminal))
				Assert.Equal(Color.Lime.ToArgb(), image.GetPixel(1, 1).ToArgb());
		}
	}

	/// <summary>
	/// DoNotHideCursor draws the cursor when it is visible; the stream must be rewound before
	/// Bitmap reads it.
	/// </summary>
	private static Bitmap Image(VirtualTerminal terminal)
	{
		System.IO.MemoryStream output = new System.IO.MemoryStream();
		terminal.Save(output, TerminalCaptureFormat.Png, TerminalCaptureOptions.DoNotHideCursor);
		output.Position = 0;
		return new Bitmap(output);
	}

	[Fact]
	public void SGR_attributes_land_in_cells_and_captures()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 2))
		{
			TestChannel channel = terminal.BindTest();
			// C uses reverse with 256-color indices, so the cell stores them swapped. SGR 27
			// restores them, 21 gives a double underline, and SGR 2 leaves bold off. In E, 94 and
			// 103 are bright colors 12 and 11. In G the later 32 wins over the 24-bit color.
			terminal.Receive(channel, "\u001b[1;3;4;5;31;42mA\u001b[0mB\u001b[7;38;5;200;48;5;17mC\u001b[27;21;2mD\u001b[22;23;24;25;39;49;94;103mE\u001b[mF\u001b[38;2;1;2;3;32mG");

			TerminalCell a = Cell(terminal, 0, 0);
			Assert.True(a.Bold && a.Italic);
			Assert.Equal(ConsoleUnderline.Single, a.Underline);
			Assert.Equal(new[] { 1, 2 }, new[] { a.ForeColor, a.BackColor });

			TerminalCell b = Cell(terminal, 1, 0);
			Assert.False(b.Bold || b.Italic);
			Assert.Equal(new[] { 7, 0 }, new[] { b.ForeColor, b.BackColor });

			Assert.Equal(new[] { 17, 200 }, new[] { Cell(terminal, 2, 0).ForeColor, Cell(terminal, 2, 0).BackColor });
			TerminalCell d = Cell(terminal, 3, 0);
			Assert.Equal(new[] { 200, 17 }, new[] { d.ForeColor, d.BackColor });
			Assert.Equal(ConsoleUnderline.Double, d.Underline);
			Assert.False(d.Bold);

			TerminalCell e = Cell(terminal, 4, 0);
			Assert.Equal(new[] { 12, 11 }, new[] { e.ForeColor, e.BackColor });
			Assert.Equal(ConsoleUnderline.None, e.Underline);
			Assert.False(e.Italic);
			Assert.Equal(2, Cell(terminal, 6, 0).ForeColor);

			string ansi = terminal.Capture(TerminalCaptureFormat.Ansi);
			// The ANSI capture writes background, then foreground, then underline changes,
			// including 24 to turn off an underline carried over from the previous cell.
			Assert.StartsWith("\u001b[42;31;4mA\u001b[40;37;24mB\u001b[48;5;200;38;5;17mC\u001b[48;5;17;38;5;200;21mD\u001b[103;94;24mE", ansi);
			string html = terminal.Capture(TerminalCaptureFormat.Html);
			Assert.Contains("<span style=\"background-color: #008000; color: #800000\"><u>A", html);
		}
	}

	[Fact]
	public void ColorScheme_and_BlinkingText_change_a_capture_of_blinking_text()
	{
		// Every glyph fills the left 4 columns of all 16 rows, so right-half pixels such as 6,14
		// stay blank unless something else is drawn there.
		byte[] bits = new byte[4096];
		for (int i = 0; i < bits.Length; i++)
			bits[i] = 0xF0;
		using (TerminalFont font = TerminalFont.FromDosFont(bits, false))
		using (VirtualTerminal terminal = new VirtualTerminal(4, 1))
		{
			terminal.TerminalFont = font;
			TestChannel channel = terminal.BindTest();
			terminal.Receive(channel, "\u001b[5mX");
			Color grey = Color.FromArgb(0xC0, 0xC0, 0xC0);

			TerminalOptions options = new TerminalOptions();
			options.BlinkingText = BlinkingText.Underline;
			terminal.Options = options;
			using (Bitmap image = terminal.Image())
				Assert.Equal(grey.ToArgb(), image.GetPixel(6, 14).ToArgb());

			// LightColor under Monochrome draws the blinking text white with no underline, which
			// the black pixel at 6,14 shows.
			options.BlinkingText = BlinkingText.LightColor;
			options.ColorScheme = ColorScheme.Monochrome;
			terminal.Options = options;
			using (Bitmap image = terminal.Image())
			{
				Assert.Equal(Color.Black.ToArgb(), image.GetPixel(6, 14).ToArgb());
				Assert.Equal(Color.White.ToArgb(), image.GetPixel(1, 3).ToArgb());
			}

			// InverseColor swaps the halves: the glyph pixels turn black and the blank half grey.
			options.BlinkingText = BlinkingText.InverseColor;
			terminal.Options = options;
			using (Bitmap image = terminal.Image())
			{
				Assert.Equal(Color.Black.ToArgb(), image.GetPixel(1, 3).ToArgb());
				Assert.Equal(grey.ToArgb(), image.GetPixel(6, 3).ToArgb());
			}
		}
	}

	[Fact]
	public void Scroll_region_with_insert_delete_lines_and_reverse_index()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(5, 6, 10))
		{
			TestChannel channel = terminal.BindTest();
			// ESC[2;5r limits scrolling to rows 1 to 4; row 5 stays outside the region. An LF at
			// the region bottom drops row 1 without adding it to history.
			terminal.Receive(channel, "0\r\n1\r\n2\r\n3\r\n4\r\n5\u001b[2;5r");
			terminal.Receive(channel, "\u001b[5;1H\n");
			Assert.Equal("0|2|3|4||5", Rows(terminal, 6));
			terminal.Receive(channel, "\u001b[2;1H\u001bM");
			Assert.Equal("0||2|3|4|5", Rows(terminal, 6));
			terminal.Receive(channel, "\u001b[3;1H\u001b[L");
			Assert.Equal("0|||2|3|5", Rows(terminal, 6));
			terminal.Receive(channel, "\u001b[2M");
			Assert.Equal("0||3|||5", Rows(terminal, 6));
			// In the region, ESC[2T moves 3 down to the bottom, then ESC[S moves it back up one
			// row.
			terminal.Receive(channel, "\u001b[2T\u001b[S");
			Assert.Equal("0|||3||5", Rows(terminal, 6));
			Assert.Equal("0|||3||5|", string.Join("|", terminal.Capture(TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory).Split('\n').Select(s => s.Trim())));

			// ESC[r restores the full screen, so this LF scrolls 0 off the top, and that row does
			// go to history.
			terminal.Receive(channel, "\u001b[r\u001b[6;1H\nx");
			Assert.Equal("||3||5|x", Rows(terminal, 6));
			Assert.StartsWith("0", terminal.Capture(TerminalCaptureFormat.Text, TerminalCaptureOptions.SaveHistory));
		}
	}

	[Fact]
	public void Alternate_screen_is_left_with_the_main_screen_restored()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 3))
		{
			TestChannel channel = terminal.BindTest();
			// ESC[?1049h shows a blank alternate screen; the matching l restores the main screen
			// and the cursor after "main".
			terminal.Receive(channel, "main\u001b[?1049h");
			Assert.Equal("||", Rows(terminal, 3));
			terminal.Receive(channel, "\u001b[2;1Halt\u001b[?1049l!");
			Assert.Equal("main!||", Rows(terminal, 3));

			// ESC[?47 switches buffers without clearing, so the earlier "alt" reappears.
			terminal.Receive(channel, "\u001b[?47h");
			Assert.Equal("|alt|", Rows(terminal, 3));
			terminal.Receive(channel, "\u001b[?47l");
			Assert.Equal("main!||", Rows(terminal, 3));
		}
	}

	[Fact]
	public void Status_and_device_attribute_requests_are_answered()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 5))
		{
			TestChannel channel = terminal.BindTest();
			// The position report is 1-based, row then column.
			terminal.Receive(channel, "\u001b[3;7H\u001b[6n");
			Assert.Equal("\u001b[3;7R", channel.TakeSent());
			// Three requests come back as only two replies: an OK status and one device attributes
			// answer.
			terminal.Receive(channel, "\u001b[5n\u001b[c\u001b[>c");
			Assert.Equal("\u001b[0n\u001b[?1;2c", channel.TakeSent());
		}
	}

	[Fact]
	public void Remote_resize_request_raises_events_and_a_handler_can_resize()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(80, 25))
		{
			List<string> events = new List<string>();
			terminal.RemoteResize += (sender, e) => { events.Add("resize " + e.Columns + "x" + e.Rows); terminal.SetScreenSize(e.Columns, e.Rows); };
			terminal.ActionRequested += (sender, e) => events.Add(e.Action + " " + e.Number + "x" + e.Number2);
			TestChannel channel = terminal.BindTest();

			// ESC[8;30;100t asks for 30 rows by 100 columns. RemoteResize fires before
			// ActionRequested, whose Number is the column count. The handler resizes before "ok"
			// is printed.
			terminal.Receive(channel, "\u001b[8;30;100tok");
			Assert.Equal(new[] { "resize 100x30", "ResizeScreen 100x30" }, events);
			Assert.Equal(30, terminal.Capture(TerminalCaptureFormat.Text).Split('\n').Length - 1);
			Assert.Equal("ok", terminal.Row(0));
			// The channel learns the new size only when Process runs.
			terminal.Process();
			Assert.Equal(100, channel.Columns);
			Assert.Equal(30, channel.Rows);
		}
	}

	[Fact]
	public void Split_sequences_apply_and_unknown_ones_are_dropped()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(10, 2))
		{
			TestChannel channel = terminal.BindTest();
			// An escape split across calls is still applied, so R is red. OSC titles ending in ESC
			// \ or BEL, and unknown CSI, DCS and ESC # sequences, print nothing.
			terminal.Receive(channel, "\u001b");
			terminal.Receive(channel, "[3");
			terminal.Receive(channel, "1mR\u001b]0;title\u001b");
			terminal.Receive(channel, "\\S\u001b[5;5zX\u001bP1$r\u001b\\Y\u001b#8Z\u001b[?1;2$pW\u001b]2;t\u0007V");
			Assert.Equal("RSXYZWV", terminal.Row(0));
			Assert.Equal(1, Cell(terminal, 0, 0).ForeColor);
			// ReceivedData holds only the text of the latest call with sequences removed; R came
			// in an earlier call.
			Assert.Equal("SXYZWV", terminal.ReceivedData);
			// After SGR 11 the SO char is kept in ReceivedData; after SGR 10 it is not.
			terminal.Receive(channel, "\u001b[11mA\u000eB\u001b[0;10mC\u000eD");
			Assert.Equal("A\u000eBCD", terminal.ReceivedData);
		}
	}
}
