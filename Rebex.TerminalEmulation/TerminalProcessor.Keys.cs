using System;
using System.Globalization;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Translation of keys into the text sent to the remote side, as the options name it.
	/// </summary>
	internal partial class TerminalProcessor
	{
		/// <summary>
		/// The numbers of the VT220 "CSI n ~" sequences of F1..F20.
		/// </summary>
		private static readonly int[] _tildeCodes = { 11, 12, 13, 14, 15, 17, 18, 19, 20, 21, 23, 24, 25, 26, 28, 29, 31, 32, 33, 34 };

		/// <summary>
		/// SCO console: F1..F12 plain, with Shift, with Ctrl and with both.
		/// </summary>
		private const string ScoKeys = "MNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz@[\\]^_`{";

		/// <summary>
		/// Sends the key translated into its character or sequence.
		/// </summary>
		public void Send(ConsoleKeyInfo key)
		{
			string text = TranslateKey(key);
			if (text.Length > 0)
				Send(text);
		}

		private string TranslateKey(ConsoleKeyInfo key)
		{
			bool shift = (key.Modifiers & ConsoleModifiers.Shift) != 0;
			bool control = (key.Modifiers & ConsoleModifiers.Control) != 0;
			string text = TranslateSpecialKey(key.Key, shift, control);
			if (text == null)
			{
				char c = key.KeyChar;
				if (control && key.Key >= ConsoleKey.A && key.Key <= ConsoleKey.Z)
					text = ((char)(key.Key - ConsoleKey.A + 1)).ToString();
				else if (control && c != '\0' && "@[\\]^_".IndexOf(c) >= 0)
					text = ((char)(c & 0x1f)).ToString();
				else
					text = c == '\0' ? string.Empty : c.ToString();
			}
			// Alt sends ESC before the key's sequence.
			if ((key.Modifiers & ConsoleModifiers.Alt) != 0 && text.Length > 0)
				text = "\u001b" + text;
			return text;
		}

		/// <summary>
		/// Returns the sequence of a key that has no plain character, or null.
		/// </summary>
		private string TranslateSpecialKey(ConsoleKey key, bool shift, bool control)
		{
			bool wyse = _options.TerminalType == TerminalType.Wyse60;
			bool vt52 = _options.FunctionKeysMode == FunctionKeysMode.VT52;
			string cursor = vt52 ? "\u001b" : (_applicationCursorKeys ? "\u001bO" : "\u001b[");
			switch (key)
			{
				case ConsoleKey.Enter:
					return _options.NewLineSequence == NewLineSequence.CRLF ? "\r\n" : "\r";
				case ConsoleKey.Backspace:
					return _options.BackspaceSequence == BackspaceSequence.Del ? "\u007f" : "\b";
				case ConsoleKey.Tab:
					return shift ? "\u001b[Z" : "\t";
				case ConsoleKey.Escape:
					return "\u001b";
				case ConsoleKey.UpArrow:
					return wyse ? "\u000b" : cursor + "A";
				case ConsoleKey.DownArrow:
					return wyse ? "\n" : cursor + "B";
				case ConsoleKey.RightArrow:
					return wyse ? "\u000c" : cursor + "C";
				case ConsoleKey.LeftArrow:
					return wyse ? "\b" : cursor + "D";
				case ConsoleKey.Home:
					if (wyse)
						return "\u001e";
					return _options.HomeEndKeysMode == HomeEndKeysMode.Rxvt ? "\u001b[H" : "\u001b[1~";
				case ConsoleKey.End:
					return _options.HomeEndKeysMode == HomeEndKeysMode.Rxvt ? "\u001bOw" : "\u001b[4~";
				case ConsoleKey.Insert:
					return "\u001b[2~";
				case ConsoleKey.Delete:
					return "\u001b[3~";
				case ConsoleKey.PageUp:
					return "\u001b[5~";
				case ConsoleKey.PageDown:
					return "\u001b[6~";
			}
			if (key >= ConsoleKey.NumPad0 && key <= ConsoleKey.NumPad9 && _applicationKeypad)
				return "\u001bO" + (char)('p' + (key - ConsoleKey.NumPad0));
			if (key >= ConsoleKey.F1 && key <= ConsoleKey.F20)
			{
				int n = key - ConsoleKey.F1;
				return (wyse ? WyseFunctionKey(n, shift) : FunctionKey(n, shift, control)) ?? TildeKey(n, 0);
			}
			return null;
		}

		private static string TildeKey(int n, int modifiers)
		{
			if (modifiers == 0)
				return "\u001b[" + _tildeCodes[n].ToString(CultureInfo.InvariantCulture) + "~";
			return string.Format(CultureInfo.InvariantCulture, "\u001b[{0};{1}~", _tildeCodes[n], modifiers + 1);
		}

		private static string Pf(int n)
		{
			return "\u001bO" + (char)('P' + n);
		}

		/// <summary>
		/// Wyse 60: F1..F16 send SOH @..O CR, with Shift SOH `..o CR.
		/// </summary>
		private static string WyseFunctionKey(int n, bool shift)
		{
			if (n >= 16)
				return null;
			return "\u0001" + (char)((shift ? '`' : '@') + n) + "\r";
		}

		/// <summary>
		/// Returns the function key's sequence in the options' mode, or null where the mode has none,
		/// so that the Common one is sent.
		/// </summary>
		private string FunctionKey(int n, bool shift, bool control)
		{
			switch (_options.FunctionKeysMode)
			{
				case FunctionKeysMode.Common:
					// VT220: CSI n ~ for every key.
					return TildeKey(n, 0);
				case FunctionKeysMode.CommonExtended:
					// VT220 with Shift and Ctrl added as the xterm modifier parameter: CSI n ; m ~.
					return TildeKey(n, (shift ? 1 : 0) + (control ? 4 : 0));
				case FunctionKeysMode.CommonAlternative:
					// VT220 with the alternative F1..F4 of the VT100 keypad: SS3 P..S.
					return n < 4 ? Pf(n) : null;
				case FunctionKeysMode.Linux:
					// Linux console: F1..F5 CSI [ A..E.
					return n < 5 ? "\u001b[[" + (char)('A' + n) : null;
				case FunctionKeysMode.LinuxAlternative:
					// Linux console with the alternative F1..F5 of SS3 P..T.
					return n < 5 ? Pf(n) : null;
				case FunctionKeysMode.XtermR6:
					// X11R6 xterm: F1..F4 SS3 P..S, with Shift SS3 2 P..S.
					return n < 4 ? (shift ? "\u001bO2" + (char)('P' + n) : Pf(n)) : null;
				case FunctionKeysMode.VT400:
					// VT400: F1..F4 SS3 P..S; F11, F12 and F13 are ESC, BS and LF.
					if (n < 4)
						return Pf(n);
					return n >= 10 && n <= 12 ? "\u001b\b\n".Substring(n - 10, 1) : null;
				case FunctionKeysMode.VT100Plus:
					// VT100+: F1..F12 SS3 P..[.
					return n < 12 ? Pf(n) : null;
				case FunctionKeysMode.Sco:
				case FunctionKeysMode.ScoAlternative:
					// SCO console: CSI M..X for F1..F12, then the Shift, Ctrl and Ctrl+Shift rows;
					// F13..F20 are Shift+F1..F8. The alternative sends SS3 instead of CSI.
					int row = (shift ? 1 : 0) + (control ? 2 : 0);
					if (n >= 12)
					{
						n -= 12;
						row |= 1;
					}
					string introducer = _options.FunctionKeysMode == FunctionKeysMode.Sco ? "\u001b[" : "\u001bO";
					return introducer + ScoKeys[row * 12 + n];
				case FunctionKeysMode.VT52:
					// VT52: F1..F4 are the PF keys ESC P..S.
					return n < 4 ? "\u001b" + (char)('P' + n) : null;
				case FunctionKeysMode.Wyse60:
					// Wyse 60: SOH code CR.
					return WyseFunctionKey(n, shift);
				case FunctionKeysMode.HpUx:
					// HP terminals: F1..F8 ESC p..w.
					return n < 8 ? "\u001b" + (char)('p' + n) : null;
				case FunctionKeysMode.Pick:
					// Pick: the single bytes 0x81..0x94, passed unencoded (U+E000 + byte).
					return ((char)(0xE081 + n)).ToString();
			}
			return null;
		}
	}
}
