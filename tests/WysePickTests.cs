/*
 * Checks Wyse 60 and Pick emulation by feeding raw control sequences through a TestChannel and
 * reading the screen back. Terminal sets the type through fresh options before binding. Rows joins
 * the first rows with bars, so blank rows show as empty slots.
 */
using System.Linq;
using Rebex.TerminalEmulation;
using Xunit;

/// <summary>
/// The Wyse 60 and Pick terminal types.
/// </summary>
public class WysePickTests
{
	private static VirtualTerminal Terminal(TerminalType type, int columns, int rows, out TestChannel channel)
	{
		VirtualTerminal terminal = new VirtualTerminal(columns, rows);
		TerminalOptions options = new TerminalOptions();
		options.TerminalType = type;
		terminal.Options = options;
		channel = terminal.BindTest();
		return terminal;
	}

	private static string Rows(VirtualTerminal terminal, int count)
	{
		return string.Join("|", Enumerable.Range(0, count).Select(terminal.Row));
	}

	[Fact]
	public void Wyse60_addressing_and_attributes_land_on_the_screen_and_are_stripped_from_the_text()
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(TerminalType.Wyse60, 10, 5, out channel))
		{
			// The control characters after XY move the cursor about, so that Z starts row 1 and W
			// lands beside XY on row 0.
			terminal.Receive(channel, "\u001eXY\b\b\nZ\u000b\u000cW");
			Assert.Equal("XYW|Z|||", Rows(terminal, 5));

			// ESC = takes row and column as characters offset by 32, so '"' and '%' put A at row
			// 2, column 5. ESC a 04R02C counts from one, so it puts B at row 3, column 1. The msg
			// and abc text reach neither the screen nor ReceivedData.
			terminal.Receive(channel, "\u001b=\"%A\u001ba04R02CB\u001bG4R\u001bG0\u001bF msg\rN\u001bz0abc\u007fM");
			Assert.Equal("XYW|Z|     A| BRNM|", Rows(terminal, 5));
			Assert.Equal("ABRNM", terminal.ReceivedData);
			TerminalCell reverse = terminal.Screen.GetRegion(2, 3, 1, 1)[0, 0];
			// Reverse video gives R foreground 0 on background 7, and after the reset N is back to
			// foreground 7.
			Assert.Equal(new[] { 0, 7 }, new[] { reverse.ForeColor, reverse.BackColor });
			Assert.Equal(7, terminal.Screen.GetRegion(3, 3, 1, 1)[0, 0].ForeColor);
		}
	}

	[Fact]
	public void Wyse60_clears_inserts_and_deletes()
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(TerminalType.Wyse60, 10, 5, out channel))
		{
			terminal.Receive(channel, "\u001e" + string.Join("\r\n", Enumerable.Repeat("0123456789", 5)));
			// Starting from all digits: row 0 is cleared from column 2, row 1 gets a blank at
			// column 2 and loses its 9, row 2 loses column 2, and a blank line is inserted at row
			// 3, pushing the last row off.
			terminal.Receive(channel, "\u001ba01R03C\u001bT\u001ba02R03C\u001bQ\u001ba03R03C\u001bW\u001ba04R01C\u001bE");
			Assert.Equal("01|01 2345678|013456789||0123456789", Rows(terminal, 5));
			terminal.Receive(channel, "\u001ba02R01C\u001bR");
			Assert.Equal("01|013456789||0123456789|", Rows(terminal, 5));
			terminal.Receive(channel, "\u001ba02R05C\u001bY");
			Assert.Equal("01|0134|||", Rows(terminal, 5));
			// ESC + and the ^Z character both clear the whole screen.
			terminal.Receive(channel, "\u001b+H");
			Assert.Equal("H||||", Rows(terminal, 5));
			terminal.Receive(channel, "\u001a");
			Assert.Equal("||||", Rows(terminal, 5));
		}
	}

	[Fact]
	public void Pick_addresses_the_cursor_and_keeps_the_ANSI_sequences()
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(TerminalType.Pick, 10, 3, out channel))
		{
			// Pick uses the same offset-32 addressing, so P lands at row 2, column 3. It still
			// obeys ANSI colour 31, which the screen stores as colour 1.
			terminal.Receive(channel, "abc\u001b=\"#P\u001b[31mQ");
			Assert.Equal("abc||   PQ", Rows(terminal, 3));
			Assert.Equal(1, terminal.Screen.GetRegion(4, 2, 1, 1)[0, 0].ForeColor);
			Assert.Equal("abcPQ", terminal.ReceivedData);

			// Two spaces address the home position. The results show that ESC *4 erases only row
			// 0, while ESC *1 clears the whole screen.
			terminal.Receive(channel, "\u001b=  \u001b*4x");
			Assert.Equal("x||   PQ", Rows(terminal, 3));
			terminal.Receive(channel, "\u001b*1y");
			Assert.Equal("y||", Rows(terminal, 3));
		}
	}
}
