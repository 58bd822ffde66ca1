using System;
using System.Globalization;
using System.Text;
using Rebex.TerminalEmulation.Core;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The ANSI (VT100 / xterm) parser. Its state is kept between calls, so a sequence split between
	/// two reads is still applied; unknown sequences are dropped.
	/// </summary>
	internal partial class TerminalProcessor
	{
		private enum ParserState
		{
			Ground,
			Escape,
			EscapeIntermediate,
			Csi,
			String,
			StringEscape,
			Arguments,
			ArgumentsUntil
		}

		/// <summary>
		/// Cursor position and attributes kept by save cursor (ESC 7, CSI s).
		/// </summary>
		private struct SavedCursor
		{
			public int X, Y, Foreground, Background;
			public bool Inverse, Italic, LineDrawingG0, LineDrawingG1, ShiftOut;
			public ConsoleUnderline Underline;
			public TextIntensity Intensity;
			public TextBlinkMode Blink;
		}

		private const char ESC = '\u001b';

		private ParserState _state;
		private readonly StringBuilder _run = new StringBuilder();
		private readonly StringBuilder _sequence = new StringBuilder();
		private readonly int[] _parameters = new int[16];
		private int _parameterCount;
		private char _escape;
		private int _argumentCount;
		private string _argumentEnd;
		private bool _lineDrawingG0;
		private bool _lineDrawingG1;
		private bool _shiftOut;
		private bool _applicationCursorKeys;
		private bool _applicationKeypad;
		private int _foreground = 7;
		private int _background;
		private bool _inverse;
		private SavedCursor _saved;

		/// <summary>
		/// Returns the parser to its initial state; called when the options change and on a full reset.
		/// </summary>
		private void ResetParser()
		{
			_state = ParserState.Ground;
			_applicationCursorKeys = _options.CursorKeyMode == CursorKeyMode.Application;
		}

		/// <summary>
		/// Interprets received text onto the console, which must be locked.
		/// </summary>
		private void Interpret(string text)
		{
			bool wyse = _options.TerminalType == TerminalType.Wyse60;
			for (int i = 0; i < text.Length; i++)
			{
				if (wyse)
					InterpretWyse(text[i]);
				else
					InterpretAnsi(text[i]);
			}
			Flush();
		}

		/// <summary>
		/// Prints the collected printable text and the controls the console handles itself.
		/// </summary>
		private void Flush()
		{
			if (_run.Length > 0)
			{
				_console.Print(_run.ToString());
				_run.Length = 0;
			}
		}

		private void InterpretAnsi(char c)
		{
			switch (_state)
			{
				case ParserState.String:
					// OSC and DCS strings end on BEL or ST and are ignored.
					if (c == '\a' || c == '\u009c' || c == '\u0018' || c == '\u001a')
						_state = ParserState.Ground;
					else if (c == ESC)
						_state = ParserState.StringEscape;
					return;
				case ParserState.StringEscape:
					_state = ParserState.Ground;
					if (c != '\\')
					{
						_state = ParserState.Escape;
						InterpretAnsi(c);
					}
					return;
				case ParserState.Arguments:
					if (CollectArgument(c))
						PickEscape(_escape, _sequence.ToString());
					return;
			}

			if (c < ' ' || (c >= '\u0080' && c < '\u00a0'))
			{
				Control(c);
				return;
			}

			switch (_state)
			{
				case ParserState.Ground:
					Print(c);
					return;
				case ParserState.Escape:
					_state = ParserState.Ground;
					EscapeSequence(c);
					return;
				case ParserState.EscapeIntermediate:
					if (c >= ' ' && c <= '/')
						return;
					_state = ParserState.Ground;
					// ESC ( 0 and ESC ) 0 select DEC line drawing for G0 and G1, anything else ASCII.
					if (_escape == '(')
						_lineDrawingG0 = c == '0';
					else if (_escape == ')')
						_lineDrawingG1 = c == '0';
					return;
				case ParserState.Csi:
					if (c >= '@' && c <= '~')
					{
						_state = ParserState.Ground;
						Flush();
						ControlSequence(c);
					}
					else if (c != '\u007f')
					{
						_sequence.Append(c);
					}
					return;
			}
		}

		/// <summary>
		/// Collects an argument character of an escape; returns true when the escape is complete,
		/// after its count of characters or at one of its end characters.
		/// </summary>
		private bool CollectArgument(char c)
		{
			_sequence.Append(c);
			if (_state == ParserState.Arguments ? _sequence.Length < _argumentCount : _argumentEnd.IndexOf(c) < 0)
				return false;
			_state = ParserState.Ground;
			Flush();
			return true;
		}

		private void Print(char c)
		{
			// DEC line drawing: j..x are the corners, crossings and lines of the box-drawing block.
			if ((_shiftOut ? _lineDrawingG1 : _lineDrawingG0) && c >= 'j' && c <= 'x')
				c = "\u2518\u2510\u250c\u2514\u253c\u2594\u2500\u2500\u2500\u2581\u251c\u2524\u2534\u252c\u2502"[c - 'j'];
			_run.Append(c);
		}

		/// <summary>
		/// C0 and C1 controls; they act inside escape sequences too.
		/// </summary>
		private void Control(char c)
		{
			switch (c)
			{
				case ESC:
					_state = ParserState.Escape;
					return;
				case '\u0018':
				case '\u001a':
					_state = ParserState.Ground;
					return;
				case '\a':
				case '\b':
				case '\t':
				case '\n':
				case '\r':
					_run.Append(c);
					return;
				case '\u000b':
				case '\u000c':
					_run.Append('\n');
					return;
				case '\u000e':
					_shiftOut = true;
					return;
				case '\u000f':
					_shiftOut = false;
					return;
				case '\u009b':
					_state = ParserState.Csi;
					_sequence.Length = 0;
					return;
				case '\u0090':
				case '\u009d':
					_state = ParserState.String;
					return;
			}
		}

		private void EscapeSequence(char c)
		{
			if (_options.TerminalType == TerminalType.Pick && (c == '=' || c == '*'))
			{
				// Pick: ESC = row column and ESC * code take argument characters.
				_state = ParserState.Arguments;
				_escape = c;
				_argumentCount = c == '=' ? 2 : 1;
				_sequence.Length = 0;
				return;
			}
			if (c >= ' ' && c <= '/')
			{
				_state = ParserState.EscapeIntermediate;
				_escape = c;
				return;
			}
			switch (c)
			{
				case '[':
					_state = ParserState.Csi;
					_sequence.Length = 0;
					return;
				case ']':
				case 'P':
				case 'X':
				case '^':
				case '_':
					_state = ParserState.String;
					return;
				case '=':
					_applicationKeypad = true;
					return;
				case '>':
					_applicationKeypad = false;
					return;
			}
			Flush();
			switch (c)
			{
				case '7':
					SaveCursor();
					break;
				case '8':
					RestoreCursor();
					break;
				case 'D':
					_console.Print("\n");
					break;
				case 'E':
					_console.Print("\r\n");
					break;
				case 'M':
					ReverseIndex();
					break;
				case 'c':
					FullReset();
					break;
			}
		}

		/// <summary>
		/// Splits the collected parameters; returns the private marker ('?', '>', ...) or '\0', and
		/// false when the sequence has intermediate bytes.
		/// </summary>
		private bool ParseParameters(out char marker)
		{
			marker = '\0';
			_parameterCount = 0;
			int start = 0;
			if (_sequence.Length > 0 && _sequence[0] >= '<' && _sequence[0] <= '?')
			{
				marker = _sequence[0];
				start = 1;
			}
			int value = 0;
			bool any = false;
			for (int i = start; i < _sequence.Length; i++)
			{
				char c = _sequence[i];
				if (c >= '0' && c <= '9')
				{
					value = Math.Min(value * 10 + (c - '0'), 99999);
					any = true;
				}
				else if (c == ';' || c == ':')
				{
					AddParameter(value);
					value = 0;
					any = true;
				}
				else
				{
					return false;
				}
			}
			if (any)
				AddParameter(value);
			return true;
		}

		private void AddParameter(int value)
		{
			if (_parameterCount < _parameters.Length)
				_parameters[_parameterCount++] = value;
		}

		/// <summary>
		/// Returns the parameter, or the default value when it is missing or 0.
		/// </summary>
		private int Parameter(int index, int defaultValue)
		{
			int value = index < _parameterCount ? _parameters[index] : 0;
			return value == 0 ? defaultValue : value;
		}

		private void ControlSequence(char final)
		{
			char marker;
			if (!ParseParameters(out marker))
				return;

			int width = _console.Width;
			int height = _console.Height;
			int x = _console.CursorColumn;
			int y = _console.CursorRow;
			int n = Parameter(0, 1);

			if (marker != '\0')
			{
				if (marker == '?' && (final == 'h' || final == 'l'))
					SetPrivateModes(final == 'h');
				return;
			}

			switch (final)
			{
				case 'A':
					_console.MoveCursor(x, Math.Max(y - n, y >= _console.ScrollRegionTop ? _console.ScrollRegionTop : 0));
					break;
				case 'B':
				case 'e':
					_console.MoveCursor(x, Math.Min(y + n, y <= _console.ScrollRegionBottom ? _console.ScrollRegionBottom : height - 1));
					break;
				case 'C':
				case 'a':
					_console.MoveCursor(x + n, y);
					break;
				case 'D':
					_console.MoveCursor(x - n, y);
					break;
				case 'E':
					_console.MoveCursor(0, y + n);
					break;
				case 'F':
					_console.MoveCursor(0, y - n);
					break;
				case 'G':
				case '`':
					_console.MoveCursor(n - 1, y);
					break;
				case 'H':
				case 'f':
					_console.MoveCursor(Parameter(1, 1) - 1, n - 1);
					break;
				case 'd':
					_console.MoveCursor(x, n - 1);
					break;
				case 'J':
					EraseDisplay(Parameter(0, 0), x, y, width, height);
					break;
				case 'K':
					switch (Parameter(0, 0))
					{
						case 0:
							_console.EraseArea(x, y, width - x, 1);
							break;
						case 1:
							_console.EraseArea(0, y, x + 1, 1);
							break;
						case 2:
							_console.EraseArea(0, y, width, 1);
							break;
					}
					break;
				case 'X':
					_console.EraseArea(x, y, Math.Min(n, width - x), 1);
					break;
				case '@':
					InsertCharacters(n);
					break;
				case 'P':
					DeleteCharacters(n);
					break;
				case 'L':
					InsertLines(n);
					break;
				case 'M':
					DeleteLines(n);
					break;
				case 'S':
					ScrollRegion(_console.ScrollRegionTop, n, true);
					break;
				case 'T':
					ScrollRegion(_console.ScrollRegionTop, n, false);
					break;
				case 'r':
					int top = Parameter(0, 1) - 1;
					int bottom = Parameter(1, height) - 1;
					if (top < bottom && bottom < height)
					{
						_console.SetScrollRegion(top, bottom);
						_console.MoveCursor(0, 0);
					}
					break;
				case 's':
					SaveCursor();
					break;
				case 'u':
					RestoreCursor();
					break;
				case 'm':
					SelectGraphicRendition();
					break;
				case 'n':
					if (Parameter(0, 0) == 5)
						_adapter.Send("\u001b[0n");
					else if (Parameter(0, 0) == 6)
						_adapter.Send(string.Format(CultureInfo.InvariantCulture, "\u001b[{0};{1}R", y + 1, x + 1));
					break;
				case 'c':
					if (Parameter(0, 0) == 0)
						_adapter.Send("\u001b[?1;2c");
					break;
				case 't':
					// CSI 8 ; rows ; columns t asks for a new size; 0 or a missing value keeps the current one.
					if (Parameter(0, 0) == 8)
						_console.RequestResize(Parameter(2, width), Parameter(1, height));
					break;
			}
		}

		private void SetPrivateModes(bool set)
		{
			for (int i = 0; i < _parameterCount; i++)
			{
				switch (_parameters[i])
				{
					case 1:
						_applicationCursorKeys = set;
						break;
					case 7:
						if (!set)
							_options.AutoWrapMode = AutoWrapMode.Off;
						else if (_options.AutoWrapMode == AutoWrapMode.Off)
							_options.AutoWrapMode = AutoWrapMode.On;
						break;
					case 25:
						_console.CursorVisible = set;
						break;
					case 47:
					case 1047:
						_console.SetBufferMode(set ? ScreenBufferMode.Alternate : ScreenBufferMode.Normal, set && _parameters[i] == 1047);
						break;
					case 1049:
						if (set)
						{
							SaveCursor();
							_console.SetBufferMode(ScreenBufferMode.Alternate, true);
						}
						else
						{
							_console.SetBufferMode(ScreenBufferMode.Normal, false);
							RestoreCursor();
						}
						break;
				}
			}
		}

		private void EraseDisplay(int mode, int x, int y, int width, int height)
		{
			switch (mode)
			{
				case 0:
					_console.EraseArea(x, y, width - x, 1);
					_console.EraseArea(0, y + 1, width, height - y - 1);
					break;
				case 1:
					_console.EraseArea(0, 0, width, y);
					_console.EraseArea(0, y, x + 1, 1);
					break;
				case 2:
					_console.EraseArea(0, 0, width, height);
					break;
				case 3:
					// Clears the screen and drops the history; the history is cleared with the
					// buffer unlocked, as the console requires.
					_console.UnlockBuffer();
					try
					{
						_console.Clear(true);
					}
					finally
					{
						_console.LockBuffer(AutoWrapLevel.Normal);
					}
					_console.MoveCursor(x, y);
					break;
			}
		}

		private void InsertCharacters(int count)
		{
			int x = _console.CursorColumn;
			int y = _console.CursorRow;
			int rest = _console.Width - x;
			if (count < rest)
				_console.MoveArea(x, y, rest - count, 1, x + count, y);
			_console.EraseArea(x, y, Math.Min(count, rest), 1);
		}

		private void DeleteCharacters(int count)
		{
			int x = _console.CursorColumn;
			int y = _console.CursorRow;
			int rest = _console.Width - x;
			if (count < rest)
				_console.MoveArea(x + count, y, rest - count, 1, x, y);
			count = Math.Min(count, rest);
			_console.EraseArea(x + rest - count, y, count, 1);
		}

		/// <summary>
		/// Scrolls the part of the scroll region from the top row down to its bottom by the count:
		/// up moves the rows up and blanks the bottom ones, down the other way. The move erases only
		/// the rows it uncovers, so the freed rows are blanked here.
		/// </summary>
		private void ScrollRegion(int top, int count, bool up)
		{
			int width = _console.Width;
			int rows = _console.ScrollRegionBottom - top + 1;
			if (rows <= 0)
				return;
			count = Math.Min(count, rows);
			if (count < rows)
			{
				if (up)
					_console.MoveArea(0, top + count, width, rows - count, 0, top);
				else
					_console.MoveArea(0, top, width, rows - count, 0, top + count);
			}
			_console.EraseArea(0, up ? top + rows - count : top, width, count);
		}

		private void InsertLines(int count)
		{
			int y = _console.CursorRow;
			if (y < _console.ScrollRegionTop || y > _console.ScrollRegionBottom)
				return;
			ScrollRegion(y, count, false);
			_console.MoveCursor(0, y);
		}

		private void DeleteLines(int count)
		{
			int y = _console.CursorRow;
			if (y < _console.ScrollRegionTop || y > _console.ScrollRegionBottom)
				return;
			ScrollRegion(y, count, true);
			_console.MoveCursor(0, y);
		}

		private void ReverseIndex()
		{
			int y = _console.CursorRow;
			if (y == _console.ScrollRegionTop)
				ScrollRegion(y, 1, false);
			else
				_console.MoveCursor(_console.CursorColumn, y - 1);
		}

		private void SelectGraphicRendition()
		{
			if (_parameterCount == 0)
				AddParameter(0);
			for (int i = 0; i < _parameterCount; i++)
			{
				int p = _parameters[i];
				switch (p)
				{
					case 0:
						ResetAttributes();
						break;
					case 1:
						_console.Intensity = TextIntensity.Bold;
						break;
					case 2:
						_console.Intensity = TextIntensity.Faint;
						break;
					case 22:
						_console.Intensity = TextIntensity.Normal;
						break;
					case 3:
					case 23:
						_console.Italic = p == 3;
						break;
					case 4:
						_console.Underline = ConsoleUnderline.Single;
						break;
					case 21:
						_console.Underline = ConsoleUnderline.Double;
						break;
					case 24:
						_console.Underline = ConsoleUnderline.None;
						break;
					case 5:
						_console.Blinking = TextBlinkMode.Slow;
						break;
					case 6:
						_console.Blinking = TextBlinkMode.Rapid;
						break;
					case 25:
						_console.Blinking = TextBlinkMode.None;
						break;
					case 7:
					case 27:
						_inverse = p == 7;
						break;
					case 39:
						_foreground = 7;
						break;
					case 49:
						_background = 0;
						break;
					case 38:
					case 48:
						// 38;5;n and 48;5;n select one of the 256 colors; 38;2;r;g;b is skipped.
						if (i + 2 < _parameterCount && _parameters[i + 1] == 5)
						{
							if (_parameters[i + 2] < 256)
							{
								if (p == 38)
									_foreground = _parameters[i + 2];
								else
									_background = _parameters[i + 2];
							}
							i += 2;
						}
						else if (i + 1 < _parameterCount && _parameters[i + 1] == 2)
						{
							i += 4;
						}
						break;
					default:
						if (p >= 30 && p <= 37)
							_foreground = p - 30;
						else if (p >= 40 && p <= 47)
							_background = p - 40;
						else if (p >= 90 && p <= 97)
							_foreground = p - 90 + 8;
						else if (p >= 100 && p <= 107)
							_background = p - 100 + 8;
						break;
				}
			}
			ApplyColors();
		}

		private void ResetAttributes()
		{
			_foreground = 7;
			_background = 0;
			_inverse = false;
			_console.Intensity = TextIntensity.Normal;
			_console.Italic = false;
			_console.Underline = ConsoleUnderline.None;
			_console.Blinking = TextBlinkMode.None;
		}

		/// <summary>
		/// Inverse video swaps the two color indices.
		/// </summary>
		private void ApplyColors()
		{
			_console.ForeColor = _inverse ? _background : _foreground;
			_console.BackColor = _inverse ? _foreground : _background;
		}

		private void SaveCursor()
		{
			_saved.X = _console.CursorColumn;
			_saved.Y = _console.CursorRow;
			_saved.Foreground = _foreground;
			_saved.Background = _background;
			_saved.Inverse = _inverse;
			_saved.Italic = _console.Italic;
			_saved.Underline = _console.Underline;
			_saved.Intensity = _console.Intensity;
			_saved.Blink = _console.Blinking;
			_saved.LineDrawingG0 = _lineDrawingG0;
			_saved.LineDrawingG1 = _lineDrawingG1;
			_saved.ShiftOut = _shiftOut;
		}

		private void RestoreCursor()
		{
			_foreground = _saved.Foreground;
			_background = _saved.Background;
			_inverse = _saved.Inverse;
			_console.Italic = _saved.Italic;
			_console.Underline = _saved.Underline;
			_console.Intensity = _saved.Intensity;
			_console.Blinking = _saved.Blink;
			_lineDrawingG0 = _saved.LineDrawingG0;
			_lineDrawingG1 = _saved.LineDrawingG1;
			_shiftOut = _saved.ShiftOut;
			ApplyColors();
			_console.MoveCursor(_saved.X, _saved.Y);
		}

		private void FullReset()
		{
			ResetAttributes();
			ApplyColors();
			_saved = new SavedCursor();
			_saved.Foreground = 7;
			_lineDrawingG0 = _lineDrawingG1 = _shiftOut = false;
			ResetParser();
			_applicationKeypad = false;
			_console.SetBufferMode(ScreenBufferMode.Normal, false);
			_console.SetScrollRegion(-1, -1);
			_console.CursorVisible = true;
			_console.Clear(false);
		}

		/// <summary>
		/// Pick: ESC = row column (each +32) addresses the cursor; ESC * code acts as Pick's @(-code)
		/// screen functions: 1 clears the screen, 2 homes the cursor, 3 clears to the end of the
		/// screen and 4 to the end of the line.
		/// </summary>
		private void PickEscape(char escape, string arguments)
		{
			if (escape == '=')
			{
				_console.MoveCursor(arguments[1] - 32, arguments[0] - 32);
				return;
			}
			int x = _console.CursorColumn;
			int y = _console.CursorRow;
			switch (arguments[0])
			{
				case '1':
					_console.Clear(false);
					break;
				case '2':
					_console.MoveCursor(0, 0);
					break;
				case '3':
					EraseDisplay(0, x, y, _console.Width, _console.Height);
					break;
				case '4':
					_console.EraseArea(x, y, _console.Width - x, 1);
					break;
			}
		}
	}
}
