/*
 * Checks the exact chars that reach the test channel for each key press, under each terminal
 * option and each mode set by the remote side. Terminal applies the options before binding, and
 * Send presses each key in order, then collects everything sent with TakeSent. The cases cover
 * printable keys, control and Alt keys, Enter and Backspace, cursor and keypad modes, all function
 * key modes with modifiers, and the raw byte output used by Pick and Wyse60.
 */
using System;
using System.Linq;
using Rebex.TerminalEmulation;
using Xunit;

/// <summary>
/// Keys and function keys as the bytes that reach the channel.
/// </summary>
public class KeyTests
{
	private static ConsoleKeyInfo Key(char c, ConsoleKey key, bool shift = false, bool alt = false, bool control = false)
	{
		return new ConsoleKeyInfo(c, key, shift, alt, control);
	}

	private static string Send(VirtualTerminal terminal, TestChannel channel, params ConsoleKeyInfo[] keys)
	{
		foreach (ConsoleKeyInfo key in keys)
			terminal.SendToServer(key);
		// TakeSent returns what was sent since the last call, so each Send result covers only its
		// own keys.
		return channel.TakeSent();
	}

	private static string Send(VirtualTerminal terminal, TestChannel channel, ConsoleModifiers modifiers, params FunctionKey[] keys)
	{
		foreach (FunctionKey key in keys)
			terminal.SendToServer(key, modifiers);
		return channel.TakeSent();
	}

	private static VirtualTerminal Terminal(Action<TerminalOptions> configure, out TestChannel channel)
	{
		VirtualTerminal terminal = new VirtualTerminal(80, 25);
		TerminalOptions options = new TerminalOptions();
		configure(options);
		terminal.Options = options;
		channel = terminal.BindTest();
		return terminal;
	}

	[Fact]
	public void Printable_control_and_Alt_keys_Enter_and_Backspace()
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(o => { }, out channel))
		{
			// Ctrl+C gives 0x03, Ctrl+[ gives ESC and Ctrl+Shift+@ gives NUL. Alt puts ESC before
			// the key's normal sequence, including ESC[A for Up.
			Assert.Equal("aA\u0003\u001b\u0000\u001bx\u001b\u001b[A", Send(terminal, channel,
				Key('a', ConsoleKey.A), Key('A', ConsoleKey.A, shift: true), Key('c', ConsoleKey.C, control: true),
				Key('[', ConsoleKey.Oem4, control: true), Key('@', ConsoleKey.D2, shift: true, control: true),
				Key('x', ConsoleKey.X, alt: true), Key('\0', ConsoleKey.UpArrow, alt: true)));
			Assert.Equal("\r\b", Send(terminal, channel, Key('\r', ConsoleKey.Enter), Key('\b', ConsoleKey.Backspace)));
			// The Applications key sends nothing.
			Assert.Equal("", Send(terminal, channel, Key('\0', ConsoleKey.Applications)));

			TerminalOptions options = terminal.Options.Clone();
			options.NewLineSequence = NewLineSequence.CRLF;
			options.BackspaceSequence = BackspaceSequence.Del;
			terminal.Options = options;
			Assert.Equal("\r\n\u007f", Send(terminal, channel, Key('\r', ConsoleKey.Enter), Key('\b', ConsoleKey.Backspace)));
		}
	}

	[Fact]
	public void Cursor_editing_and_keypad_keys_follow_their_modes()
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(o => { }, out channel))
		{
			FunctionKey[] arrows = { FunctionKey.UpArrow, FunctionKey.DownArrow, FunctionKey.RightArrow, FunctionKey.LeftArrow };
			Assert.Equal("\u001b[A\u001b[B\u001b[C\u001b[D", Send(terminal, channel, 0, arrows));
			// ESC[?1h switches the arrows to ESC O form, and ESC[?1l switches them back.
			terminal.Receive(channel, "\u001b[?1h");
			Assert.Equal("\u001bOA\u001bOB\u001bOC\u001bOD", Send(terminal, channel, 0, arrows));
			terminal.Receive(channel, "\u001b[?1l");
			Assert.Equal("\u001b[A", Send(terminal, channel, 0, FunctionKey.UpArrow));

			Assert.Equal("\u001b[1~\u001b[4~\u001b[2~\u001b[3~\u001b[5~\u001b[6~", Send(terminal, channel, 0,
				FunctionKey.Home, FunctionKey.End, FunctionKey.Insert, FunctionKey.Delete, FunctionKey.PageUp, FunctionKey.PageDown));
			Assert.Equal("\t\u001b[Z\u001b", Send(terminal, channel, Key('\t', ConsoleKey.Tab), Key('\t', ConsoleKey.Tab, shift: true), Key('\u001b', ConsoleKey.Escape)));

			// ESC= turns on application keypad mode, so NumPad5 sends ESC O u; ESC> restores the
			// digit.
			terminal.Receive(channel, "\u001b=");
			Assert.Equal("\u001bOu", Send(terminal, channel, Key('5', ConsoleKey.NumPad5)));
			terminal.Receive(channel, "\u001b>");
			Assert.Equal("5", Send(terminal, channel, Key('5', ConsoleKey.NumPad5)));
		}
		// CursorKeyMode.Application starts the arrows in ESC O form without a remote request. Rxvt
		// sends ESC[H for Home and ESC O w for End.
		using (VirtualTerminal terminal = Terminal(o => { o.CursorKeyMode = CursorKeyMode.Application; o.HomeEndKeysMode = HomeEndKeysMode.Rxvt; }, out channel))
			Assert.Equal("\u001bOA\u001b[H\u001bOw", Send(terminal, channel, 0, FunctionKey.UpArrow, FunctionKey.Home, FunctionKey.End));
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = FunctionKeysMode.VT52, out channel))
			Assert.Equal("\u001bA\u001bD", Send(terminal, channel, 0, FunctionKey.UpArrow, FunctionKey.LeftArrow));
	}

	/// <summary>
	/// Each row lists F1, F5, F12, Shift+F5 and F20. Modes without shifted sequences repeat plain
	/// F5, and F20 falls back to ESC[34~ where the mode has no code of its own. In Pick, Fn is the
	/// single char 0x80 + n, for example F12 is 0x8C.
	/// </summary>
	[Theory]
	[InlineData(FunctionKeysMode.CommonExtended, "\u001b[11~|\u001b[15~|\u001b[24~|\u001b[15;2~|\u001b[34~")]
	[InlineData(FunctionKeysMode.Common, "\u001b[11~|\u001b[15~|\u001b[24~|\u001b[15~|\u001b[34~")]
	[InlineData(FunctionKeysMode.Linux, "\u001b[[A|\u001b[[E|\u001b[24~|\u001b[[E|\u001b[34~")]
	[InlineData(FunctionKeysMode.LinuxAlternative, "\u001bOP|\u001bOT|\u001b[24~|\u001bOT|\u001b[34~")]
	[InlineData(FunctionKeysMode.XtermR6, "\u001bOP|\u001b[15~|\u001b[24~|\u001b[15~|\u001b[34~")]
	[InlineData(FunctionKeysMode.VT400, "\u001bOP|\u001b[15~|\b|\u001b[15~|\u001b[34~")]
	[InlineData(FunctionKeysMode.VT100Plus, "\u001bOP|\u001bOT|\u001bO[|\u001bOT|\u001b[34~")]
	[InlineData(FunctionKeysMode.Sco, "\u001b[M|\u001b[Q|\u001b[X|\u001b[c|\u001b[f")]
	[InlineData(FunctionKeysMode.ScoAlternative, "\u001bOM|\u001bOQ|\u001bOX|\u001bOc|\u001bOf")]
	[InlineData(FunctionKeysMode.CommonAlternative, "\u001bOP|\u001b[15~|\u001b[24~|\u001b[15~|\u001b[34~")]
	[InlineData(FunctionKeysMode.VT52, "\u001bP|\u001b[15~|\u001b[24~|\u001b[15~|\u001b[34~")]
	[InlineData(FunctionKeysMode.Wyse60, "\u0001@\r|\u0001D\r|\u0001K\r|\u0001d\r|\u001b[34~")]
	[InlineData(FunctionKeysMode.HpUx, "\u001bp|\u001bt|\u001b[24~|\u001bt|\u001b[34~")]
	[InlineData(FunctionKeysMode.Pick, "\u0081|\u0085|\u008c|\u0085|\u0094")]
	public void Function_keys_send_the_sequences_of_each_mode(FunctionKeysMode mode, string expected)
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = mode, out channel))
		{
			string[] sent = {
				Send(terminal, channel, 0, FunctionKey.F1),
				Send(terminal, channel, 0, FunctionKey.F5),
				Send(terminal, channel, 0, FunctionKey.F12),
				Send(terminal, channel, ConsoleModifiers.Shift, FunctionKey.F5),
				Send(terminal, channel, 0, FunctionKey.F20)
			};
			Assert.Equal(expected, string.Join("|", sent));
		}
	}

	[Fact]
	public void Modifiers_select_the_shifted_sequences_where_the_mode_has_them()
	{
		TestChannel channel;
		// In SCO mode Shift+F1 is the same as F13 (ESC[Y), and Control and Control+Shift pick
		// their own codes.
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = FunctionKeysMode.Sco, out channel))
			Assert.Equal("\u001b[Y\u001b[k\u001b[w\u001b[Y", Send(terminal, channel, ConsoleModifiers.Shift, FunctionKey.F1)
				+ Send(terminal, channel, ConsoleModifiers.Control, FunctionKey.F1)
				+ Send(terminal, channel, ConsoleModifiers.Control | ConsoleModifiers.Shift, FunctionKey.F1)
				+ Send(terminal, channel, 0, FunctionKey.F13));
		// CommonExtended encodes Control as ;5 in the sequence, while Alt only puts ESC before
		// plain F5.
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = FunctionKeysMode.CommonExtended, out channel))
			Assert.Equal("\u001b[15;5~\u001b\u001b[15~", Send(terminal, channel, ConsoleModifiers.Control, FunctionKey.F5)
				+ Send(terminal, channel, ConsoleModifiers.Alt, FunctionKey.F5));
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = FunctionKeysMode.XtermR6, out channel))
			Assert.Equal("\u001bO2P", Send(terminal, channel, ConsoleModifiers.Shift, FunctionKey.F1));
	}

	[Fact]
	public void Pick_sends_raw_bytes_and_Wyse60_has_its_own_keys()
	{
		TestChannel channel;
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = FunctionKeysMode.Pick, out channel))
		{
			Assert.Equal("\u0081", Send(terminal, channel, 0, FunctionKey.F1));
			// Text is sent as its UTF-8 bytes, one char per byte: é becomes C3 A9.
			terminal.SendToServer("\u00e9");
			Assert.Equal("\u00c3\u00a9", channel.TakeSent());
		}
		// A private-use char is also sent as its three UTF-8 bytes.
		using (VirtualTerminal terminal = Terminal(o => o.FunctionKeysMode = FunctionKeysMode.Common, out channel))
			Assert.Equal("\u00ee\u0080\u0081", SendText(terminal, channel, "\ue001"));
		// The Wyse60 type sends VT, LF, FF, BS and RS for Up, Down, Right, Left and Home, the same
		// controls its parser reads for cursor moves. F1 is SOH @ CR, and Shift+F1 is SOH ` CR.
		using (VirtualTerminal terminal = Terminal(o => o.TerminalType = TerminalType.Wyse60, out channel))
			Assert.Equal("\u000b\n\u000c\b\u001e\u0001@\r\u0001`\r", Send(terminal, channel, 0,
				FunctionKey.UpArrow, FunctionKey.DownArrow, FunctionKey.RightArrow, FunctionKey.LeftArrow, FunctionKey.Home, FunctionKey.F1)
				+ Send(terminal, channel, ConsoleModifiers.Shift, FunctionKey.F1));
	}

	private static string SendText(VirtualTerminal terminal, TestChannel channel, string text)
	{
		terminal.SendToServer(text);
		return channel.TakeSent();
	}
}
