/*
 * Strips terminal control characters and escape sequences from a character stream, leaving only
 * the characters meant for display. ProcessChar passes one character at a time through a state
 * machine held in _state. It picks a Wyse 60 or a VT-style decoder from the current
 * TerminalOptions and returns true when the character is consumed. RemoveControlSequences runs a
 * whole string through ProcessChar. Because the state carries over between calls, a sequence split
 * across two strings is still removed. The body of the last CSI sequence is kept for the cursor
 * properties until the VT decoder reads its next character.
 */
using System;
using System.Globalization;
using System.Text;

namespace Rebex.TerminalEmulation.Decoding
{
	class ControlSequenceFilter
	{
		/// <summary>
		/// The VT decoder uses Data, EscapeSeen, OtherIntroducer, CSI, OSC, DCS, ST_Finish and, for
		/// Pick escapes, AwaitingNChars; the Wyse decoder uses Data, EscapeSeen and the three
		/// Awaiting states and throws on any other.
		/// </summary>
		enum DecoderState
		{
			Data = 0,
			EscapeSeen = 1,
			OtherIntroducer = 2,
			CSI = 3,
			OSC = 4,
			DCS = 6,
			ST_Finish = 7,
			AwaitingChar = 10,
			AwaitingChars = 11,
			AwaitingNChars = 12
		}

		private Rebex.TerminalEmulation.TerminalOptions _options;

		/// <summary>
		/// Set by SGR parameter 11 or 12 and cleared by 10; while set, the VT decoder returns every
		/// data-state character except ESC as text.
		/// </summary>
		private bool _displayControlCodes;
		/// <summary>
		/// Raised at a CSI final byte so the next VT character clears the buffer first, leaving the
		/// finished sequence readable in between.
		/// </summary>
		private bool _clearCachedData;
		/// <summary>
		/// Holds what follows the ESC [ or CSI introducer, final byte included; ESC [ 5 A leaves
		/// "5A".
		/// </summary>
		readonly StringBuilder _lastCsiSequence = new StringBuilder();
		private DecoderState _state;

		private char _awaitingChar;
		/// <summary>
		/// Either DEL or CR ends a Wyse ESC z sequence.
		/// </summary>
		private char[] _awaitingChars;
		/// <summary>
		/// Argument characters still to skip after a Wyse or Pick escape.
		/// </summary>
		private int _awaitingNChars;
		const char NUL_CHAR = '\0';
		const char ENQ_CHAR = '\u0005';
		const char BEL_CHAR = '\u0007';
		const char BS_CHAR = '\u0008';
		const char HT_CHAR = '\u0009';
		const char LF_CHAR = '\u000A';
		const char VT_CHAR = '\u000B';
		const char FF_CHAR = '\u000C';
		const char CR_CHAR = '\u000D';
		const char SO_CHAR = '\u000E';
		const char SI_CHAR = '\u000F';
		const char DC1_CHAR = '\u0011';
		const char DC3_CHAR = '\u0013';
		const char CAN_CHAR = '\u0018';
		const char SUB_CHAR = '\u001A';
		const char ESC_CHAR = '\u001B';
		const char DEL_CHAR = '\u007F';
		const char CSI_CHAR = '\u009B';
		const char CSI_CHAR2 = '[';
		const char OSC_CHAR = '\u009D';
		const char OSC_CHAR2 = ']';

		const char SS2_CHAR = '\u008E';
		const char SS2_CHAR2 = 'N';
		const char SS3_CHAR = '\u008F';
		const char SS3_CHAR2 = 'O';
		const char IND_CHAR = '\u0084';
		const char IND_CHAR2 = 'D';
		const char NEL_CHAR = '\u0085';
		const char NEL_CHAR2 = 'E';
		const char HTS_CHAR = '\u0088';
		const char HTS_CHAR2 = 'H';
		const char RI_CHAR = '\u008D';
		const char RI_CHAR2 = 'M';
		const char DCS_CHAR = '\u0090';
		const char DCS_CHAR2 = 'P';
		const char ST_CHAR = '\u009C';
		const char ST_CHAR2 = '\\';

		static readonly char[] CHARACTERS_DEL_CR = new char[] { DEL_CHAR, CR_CHAR };

		public ControlSequenceFilter(Rebex.TerminalEmulation.TerminalOptions options)
		{
			_options = options;
		}

		public bool LastWasCursorUp
		{
			get
			{
				return _lastCsiSequence.Length > 0 && _lastCsiSequence[_lastCsiSequence.Length - 1] == 'A';
			}
		}

		public int LastCursorUpCount
		{
			get
			{
				if (_lastCsiSequence.Length == 0 || _lastCsiSequence[_lastCsiSequence.Length - 1] != 'A')
				{
					// -1 means the last sequence was not cursor up, which a real count, always at
					// least 1, cannot be confused with.
					return -1;
				}
				return GetCsiParameter();
			}
		}

		public bool LastWasCursorForward
		{
			get
			{
				return _lastCsiSequence.Length > 0 && _lastCsiSequence[_lastCsiSequence.Length - 1] == 'C';
			}
		}

		public int LastCursorForwardCount
		{
			get
			{
				if (_lastCsiSequence.Length == 0 || _lastCsiSequence[_lastCsiSequence.Length - 1] != 'C')
				{
					return -1;
				}
				return GetCsiParameter();
			}
		}

		public bool LastWasCursorBackward
		{
			get
			{
				return _lastCsiSequence.Length > 0 && _lastCsiSequence[_lastCsiSequence.Length - 1] == 'D';
			}
		}

		public int LastCursorBackwardCount
		{
			get
			{
				if (_lastCsiSequence.Length == 0 || _lastCsiSequence[_lastCsiSequence.Length - 1] != 'D')
				{
					return -1;
				}
				return GetCsiParameter();
			}
		}

		/// <summary>
		/// Parses the count from a stored sequence such as "5A" (5) or "?12C" (12). A bare final
		/// letter, an empty, non-numeric or too large value, or 0 all give 1, the default repeat.
		/// For "A" the length is 1, so the result is 1 directly.
		/// </summary>
		private int GetCsiParameter()
		{
			if (_lastCsiSequence.Length == 1)
			{
				return 1;
			}
			int start = 0;
			int length = _lastCsiSequence.Length - 1;
			// A non-digit just before the final letter, such as the space in "5 A", is left out of
			// the parsed range.
			if (_lastCsiSequence[length - 1] < '0' || _lastCsiSequence[length - 1] > '9')
			{
				length--;
			}
			if (_lastCsiSequence[0] < '0' || _lastCsiSequence[0] > '9')
			{
				start = 1;
				length--;
			}
			// A marker and final letter alone, such as "?A", leave nothing to parse.
			if (length <= 0)
			{
				return 1;
			}
			try
			{
				// A field list such as "1;2" from "1;2A" throws FormatException and so gives 1.
				int result = int.Parse(_lastCsiSequence.ToString(start, length), CultureInfo.InvariantCulture);
				if (result >= 1)
				{
					return result;
				}
				return 1;
			}
			catch (FormatException)
			{
				return 1;
			}
			catch (OverflowException)
			{
				return 1;
			}
		}

		public void Reset()
		{
			_state = DecoderState.Data;
			// _displayControlCodes is not touched here, so an SGR 11 or 12 stays in force after
			// CAN or SUB.
			_lastCsiSequence.Length = 0;
		}

		public bool ProcessChar(char ch)
		{
			// The terminal type is read on every character, so changing it in the options switches
			// decoders mid-stream.
			if (_options.TerminalType == Rebex.TerminalEmulation.TerminalType.Wyse60)
			{
				return ProcessWyseChar(ch);
			}
			return ProcessVtChar(ch);
		}

		private bool ProcessVtChar(char ch)
		{
			if (_clearCachedData)
			{
				_clearCachedData = false;
				_lastCsiSequence.Length = 0;
			}
			// In the VT path, Pick escapes skip their argument characters here; after the last one
			// the decoder is back in the data state.
			if (_state == DecoderState.AwaitingNChars && _awaitingNChars > 0)
			{
				// This runs before the NUL, CAN, SUB and ESC cases, so those characters also count
				// as arguments and are swallowed.
				_awaitingNChars--;
				if (_awaitingNChars == 0)
				{
					_state = DecoderState.Data;
				}
				return true;
			}
			if (_displayControlCodes && _state == DecoderState.Data && ch != ESC_CHAR)
			{
				return false;
			}
			switch (ch)
			{
			default:
				{
					switch (_state)
					{
					case DecoderState.Data:
						switch (ch)
						{
						// Text and any C0 control not listed, such as CR, LF, BS or BEL, stay in
						// the output.
						default:
							return false;
						case ENQ_CHAR:
						case SO_CHAR:
						case SI_CHAR:
						case IND_CHAR:
						case NEL_CHAR:
						case RI_CHAR:
						case SS2_CHAR:
						case SS3_CHAR:
							return true;
						// The 8-bit introducers start the same states as their ESC forms.
						case DCS_CHAR:
							_state = DecoderState.DCS;
							return true;
						case CSI_CHAR:
							_state = DecoderState.CSI;
							return true;
						case OSC_CHAR:
							_state = DecoderState.OSC;
							return true;
						}
					case DecoderState.EscapeSeen:
						return ProcessEscapeChar(ch);
					// An escape with an intermediate byte takes exactly one more character, so ESC
					// ( B is removed whole.
					case DecoderState.OtherIntroducer:
						_state = DecoderState.Data;
						return true;
					case DecoderState.CSI:
					{
						_lastCsiSequence.Append(ch);
						// Bytes from '@' to '~' end the sequence; digits, ';' and '?' lie below
						// '@' and keep it open.
						if (ch >= '@' && ch <= '~')
						{
							if (ch == 'm')
							{
								// SGR parameters are matched as whole fields without the final
								// 'm': for "10;11m" the fields are "10" and "11".
								string[] sgrParameters = _lastCsiSequence.ToString(0, _lastCsiSequence.Length - 1).Split(';');
								for (int i = 0; i < sgrParameters.Length; i++)
								{
									// Only whole fields match, so "0" or an empty field leaves the
									// flag as it was.
									if (sgrParameters[i] == "10")
									{
										_displayControlCodes = false;
									}
									if (sgrParameters[i] == "11" || sgrParameters[i] == "12")
									{
										_displayControlCodes = true;
									}
								}
							}
							_state = DecoderState.Data;
							_clearCachedData = true;
						}
						return true;
					}
					case DecoderState.OSC:
					case DecoderState.DCS:
					{
						// Only BEL or an 8-bit ST ends the string here; ESC \ goes through
						// ST_Finish.
						if (ch == BEL_CHAR || ch == ST_CHAR)
						{
							_state = DecoderState.Data;
						}
						return true;
					}
					case DecoderState.ST_Finish:
						if (ch == ST_CHAR2)
						{
							_state = DecoderState.Data;
							return true;
						}
						// Any other character after ESC inside a string starts a new escape, so
						// ESC ] opens a fresh OSC.
						_state = DecoderState.EscapeSeen;
						return ProcessEscapeChar(ch);
					default:
						throw new Rebex.TerminalEmulation.TerminalException(Rebex.TerminalEmulation.TerminalExceptionStatus.InternalErrorTerminalEmulation, string.Format(CultureInfo.InvariantCulture, "Invalid decoder state ({0}).", 500));
					}
				}
			case NUL_CHAR:
				return true;
			// CAN and SUB abort any sequence in progress and are dropped themselves.
			case CAN_CHAR:
			case SUB_CHAR:
				Reset();
				return true;
			case ESC_CHAR:
				// A partial CSI sequence that ESC aborts is dropped too.
				_lastCsiSequence.Length = 0;
				// ESC inside an OSC or DCS string may begin the ESC \ terminator, so the string
				// state moves to ST_Finish.
				if (_state == DecoderState.DCS || _state == DecoderState.OSC)
				{
					_state = DecoderState.ST_Finish;
				}
				else
				{
					_state = DecoderState.EscapeSeen;
				}
				return true;
			}
		}

		private bool ProcessEscapeChar(char ch)
		{
			if (_options.TerminalType == Rebex.TerminalEmulation.TerminalType.Pick)
			{
				switch (ch)
				{
				case '*':
					_awaitingNChars = 1;
					_state = DecoderState.AwaitingNChars;
					return true;
				case '=':
					_awaitingNChars = 2;
					_state = DecoderState.AwaitingNChars;
					return true;
				}
			}
			else if (ch >= ' ' && ch <= '/')
			{
				_state = DecoderState.OtherIntroducer;
				return true;
			}
			switch (ch)
			{
			case CSI_CHAR2:
				_state = DecoderState.CSI;
				return true;
			case DCS_CHAR2:
				_state = DecoderState.DCS;
				return true;
			case OSC_CHAR2:
				_state = DecoderState.OSC;
				return true;
			// Any other character makes a two-character escape, removed whole.
			default:
				_state = DecoderState.Data;
				return true;
			}
		}

		private bool ProcessWyseChar(char ch)
		{
			// NUL is dropped in every Wyse state and does not count as an argument.
			if (ch == NUL_CHAR)
			{
				return true;
			}
			switch (_state)
			{
			case DecoderState.Data:
				// Unlike the VT path, CAN, SUB and the 8-bit introducers stay as text here.
				switch (ch)
				{
				default:
					return false;
				case ENQ_CHAR:
				case SO_CHAR:
				case SI_CHAR:
				case IND_CHAR:
				case NEL_CHAR:
				case RI_CHAR:
				case SS2_CHAR:
				case SS3_CHAR:
					return true;
				case ESC_CHAR:
					_state = DecoderState.EscapeSeen;
					return true;
				}
			case DecoderState.EscapeSeen:
				switch (ch)
				{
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
					_awaitingNChars = 1;
					_state = DecoderState.AwaitingNChars;
					return true;
				case '=':
				case 'A':
				case 'Z':
					_awaitingNChars = 2;
					_state = DecoderState.AwaitingNChars;
					return true;
				case '-':
				case 'C':
				case 'D':
					_awaitingNChars = 3;
					_state = DecoderState.AwaitingNChars;
					return true;
				// ESC F runs until CR and ESC a until 'C'; the terminator is consumed too.
				case 'F':
					_awaitingChar = CR_CHAR;
					_state = DecoderState.AwaitingChar;
					return true;
				case 'a':
					_awaitingChar = 'C';
					_state = DecoderState.AwaitingChar;
					return true;
				case 'z':
					_awaitingChars = CHARACTERS_DEL_CR;
					_state = DecoderState.AwaitingChars;
					return true;
				// A repeated ESC keeps the escape open, so ESC ESC G still takes one argument.
				case ESC_CHAR:
					return true;
				default:
					_state = ProcessWyseEscape(ch);
					return true;
				}
			case DecoderState.AwaitingNChars:
				// For ESC = with arguments 'A' and 'B', the count goes 2, 1, 0 and the decoder
				// returns to data.
				_awaitingNChars--;
				if (_awaitingNChars == 0)
				{
					_state = CompleteAwaitedChars();
				}
				return true;
			case DecoderState.AwaitingChar:
				// Characters before the terminator are dropped as well, so the whole run leaves
				// the output.
				if (_awaitingChar == ch)
				{
					_state = CompleteAwaitedChar(ch);
				}
				return true;
			case DecoderState.AwaitingChars:
				if (Array.IndexOf(_awaitingChars, ch) >= 0)
				{
					_state = CompleteAwaitedChar(ch);
				}
				return true;
			default:
				throw new Rebex.TerminalEmulation.TerminalException(Rebex.TerminalEmulation.TerminalExceptionStatus.InternalErrorTerminalEmulation, string.Format(CultureInfo.InvariantCulture, "Invalid decoder state ({0}).", 501));
			}
		}

		/// <summary>
		/// The last argument character of a Wyse escape ends it; the next character is data.
		/// </summary>
		private DecoderState CompleteAwaitedChars()
		{
			return DecoderState.Data;
		}

		/// <summary>
		/// The awaited terminator of a Wyse escape ends it; the next character is data.
		/// </summary>
		private DecoderState CompleteAwaitedChar(char ch)
		{
			return DecoderState.Data;
		}

		/// <summary>
		/// Any other Wyse escape is the ESC and one character; the next character is data.
		/// </summary>
		private DecoderState ProcessWyseEscape(char ch)
		{
			return DecoderState.Data;
		}

		private readonly StringBuilder _builder = new StringBuilder();
		public string RemoveControlSequences(string text)
		{
			_builder.Length = 0;
			for (int i = 0; i < text.Length; i++)
			{
				if (!ProcessChar(text[i]))
				{
					_builder.Append(text[i]);
				}
			}
			return _builder.ToString();
		}
	}
}
