/*
 * Parses a Wyse 60 byte stream one char at a time as a small state machine kept in _state. Ground
 * chars either join the pending text run or, for cursor controls, flush it first and act on the
 * console. ESC switches to the Escape state, and WyseEscapeStart decides how many argument chars
 * follow. CollectArgument gathers them into _sequence, then WyseEscape runs the command with them.
 * WyseAttributes turns the ESC G code into blink, reverse, underline and dim, then reapplies
 * colors.
 */
using Rebex.TerminalEmulation.Core;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The Wyse 60 parser. Each escape consumes its argument characters exactly as
	/// ControlSequenceFilter counts them.
	/// </summary>
	internal partial class TerminalProcessor
	{
		private void InterpretWyse(char c)
		{
			// Escape and argument states are served first, so a printable char inside a sequence
			// never reaches the text run.
			switch (_state)
			{
				case ParserState.Escape:
					WyseEscapeStart(c);
					return;
				case ParserState.Arguments:
				case ParserState.ArgumentsUntil:
					// CollectArgument returns true only once the expected count or terminator has
					// been seen; until then each char is just stored.
					if (CollectArgument(c))
						WyseEscape(_escape, _sequence.ToString());
					return;
			}

			// Anything from space upward except DEL is printable and only buffered; drawing
			// happens when the run is flushed.
			if (c >= ' ' && c != '\u007f')
			{
				_run.Append(c);
				return;
			}
			switch (c)
			{
				case ESC:
					_state = ParserState.Escape;
					return;
				// These five controls stay in the run in order with the text around them, so
				// nothing needs flushing for them.
				case '\a':
				case '\b':
				case '\t':
				case '\n':
				case '\r':
					_run.Append(c);
					return;
			}
			// Pending text must be written before the cursor is read below; otherwise VT and FF
			// would start from where the run began.
			Flush();
			int x = _console.CursorColumn;
			int y = _console.CursorRow;
			switch (c)
			{
				// VT (0x0B) moves up one row and FF (0x0C) moves right one column. Any other
				// control below space falls through and is dropped after the flush.
				case '\u000b':
					_console.MoveCursor(x, y - 1);
					break;
				case '\u000c':
					_console.MoveCursor(x + 1, y);
					break;
				case '\u001e':
					_console.MoveCursor(0, 0);
					break;
				case '\u001a':
					_console.Clear(false);
					break;
			}
		}

		private void WyseEscapeStart(char c)
		{
			// Ground is the default, so an escape with no arguments ends the sequence here unless
			// a case below changes the state.
			_state = ParserState.Ground;
			_escape = c;
			_sequence.Length = 0;
			switch (c)
			{
				// Each of these takes exactly one argument char, for example ESC G n or ESC ` n.
				case '.':
				case 'G':
				case 'H':
				case '^':
				case '`':
				case 'c':
				case 'd':
				case 'e':
				case 'w':
				case 'x':
				case '~':
					_state = ParserState.Arguments;
					_argumentCount = 1;
					return;
				case '=':
				case 'A':
				case 'Z':
					_state = ParserState.Arguments;
					_argumentCount = 2;
					return;
				case '-':
				case 'C':
				case 'D':
					_state = ParserState.Arguments;
					_argumentCount = 3;
					return;
				// These read until a terminator instead of a fixed count; _argumentEnd holds the
				// terminator chars for CollectArgument.
				case 'F':
					_state = ParserState.ArgumentsUntil;
					_argumentEnd = "\r";
					return;
				case 'a':
					_state = ParserState.ArgumentsUntil;
					_argumentEnd = "C";
					return;
				case 'z':
					_state = ParserState.ArgumentsUntil;
					_argumentEnd = "\u007f\r";
					return;
				// ESC after ESC starts over, so the first ESC is ignored.
				case ESC:
					_state = ParserState.Escape;
					return;
			}
			// A no-argument escape acts on the screen, so text already buffered has to be drawn
			// first.
			Flush();
			WyseEscape(c, string.Empty);
		}

		private void WyseEscape(char escape, string arguments)
		{
			int width = _console.Width;
			int x = _console.CursorColumn;
			int y = _console.CursorRow;
			switch (escape)
			{
				// ESC = row column: both chars are offset by 32, and MoveCursor takes column
				// first. For example, arguments "!#" move to column 3, row 1.
				case '=':
					_console.MoveCursor(arguments[1] - 32, arguments[0] - 32);
					break;
				case 'a':
					// ESC a rr R ccc C: row and column in decimal, counted from 1.
					int r = arguments.IndexOf('R');
					// The arguments still end with the terminator 'C', so the column length drops
					// it: "12R40C" gives r = 2, row 12, column "40", and the cursor goes to column
					// 39, row 11.
					int row, column;
					if (r > 0 && int.TryParse(arguments.Substring(0, r), out row)
						&& int.TryParse(arguments.Substring(r + 1, arguments.Length - r - 2), out column))
						_console.MoveCursor(column - 1, row - 1);
					break;
				case '*':
				case '+':
				case ';':
					_console.Clear(false);
					break;
				// Erases from the cursor column to the end of the current row only.
				case 'T':
				case 't':
					_console.EraseArea(x, y, width - x, 1);
					break;
				case 'Y':
				case 'y':
					EraseDisplay(0, x, y, width, _console.Height);
					break;
				case 'E':
					InsertLines(1);
					break;
				case 'R':
					DeleteLines(1);
					break;
				case 'Q':
					InsertCharacters(1);
					break;
				case 'W':
					DeleteCharacters(1);
					break;
				case 'G':
					WyseAttributes(arguments[0]);
					break;
				case '`':
					// Only '0' (hide) and '1' (show) change the cursor; any other argument is
					// ignored.
					if (arguments[0] == '0' || arguments[0] == '1')
						_console.CursorVisible = arguments[0] == '1';
					break;
			}
		}

		/// <summary>
		/// ESC G n: the bits of n - '0' are 2 blink, 4 reverse and 8 underline; n from 'p' on adds dim.
		/// </summary>
		private void WyseAttributes(char code)
		{
			int bits;
			// '0' to '?' map to bits 0 to 15. 'p' to DEL map to the same low bits plus 0x40 for
			// dim, so 't' gives 4 | 0x40, which is reverse and dim. Other codes leave the
			// attributes as they are.
			if (code >= '0' && code <= '?')
				bits = code - '0';
			else if (code >= 'p' && code <= '\u007f')
				bits = (code - 'p') | 0x40;
			else
				return;
			// All four attributes are set on every call, so a bit that is clear switches its
			// attribute off.
			_console.Blinking = (bits & 2) != 0 ? TextBlinkMode.Slow : TextBlinkMode.None;
			_inverse = (bits & 4) != 0;
			_console.Underline = (bits & 8) != 0 ? ConsoleUnderline.Single : ConsoleUnderline.None;
			_console.Intensity = (bits & 0x40) != 0 ? TextIntensity.Faint : TextIntensity.Normal;
			// Reverse is only stored in _inverse, and ApplyColors turns it into the real colors,
			// so it has to run last.
			ApplyColors();
		}
	}
}
