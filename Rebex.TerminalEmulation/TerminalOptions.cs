using System;
using System.Drawing;
using System.Text;
using Rebex.TerminalEmulation.Utilities;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Settings of the terminal emulation: the emulated terminal, the sequences sent by keys and
	/// how the screen is rendered.
	/// </summary>
	/// <seealso cref="VirtualTerminal"/>
	public class TerminalOptions
	{
		private Encoding _encoding = Encoding.UTF8;
		private TerminalType _terminalType = TerminalType.Ansi;
		private FunctionKeysMode _functionKeysMode = FunctionKeysMode.CommonExtended;
		private ColorScheme _colorScheme = ColorScheme.Color;
		private AutoWrapMode _autoWrapMode = AutoWrapMode.On;
		private BackspaceSequence _backspaceSequence = BackspaceSequence.Backspace;
		private NewLineSequence _newLineSequence = NewLineSequence.CR;
		private HomeEndKeysMode _homeEndKeysMode = HomeEndKeysMode.Standard;
		private CursorKeyMode _cursorKeyMode = CursorKeyMode.Normal;
		private BreakSequence _breakSequence = BreakSequence.Default;
		private BlinkingText _blinkingText = BlinkingText.LightColor;

		/// <summary>
		/// Palette indices of the <see cref="ColorScheme.Custom"/> colors, indexed by <see cref="SchemeColorName"/>.
		/// </summary>
		private int[] _schemeColors = { 0, 7, 15, 8, 7, 7, 7 };

		/// <summary>
		/// Gets or sets the encoding of the text exchanged with the remote side.
		/// </summary>
		public Encoding Encoding
		{
			get { return _encoding; }
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");
				_encoding = value;
			}
		}

		/// <summary>
		/// Gets or sets the type of the emulated terminal.
		/// </summary>
		public TerminalType TerminalType
		{
			get { return _terminalType; }
			set { _terminalType = value; }
		}

		/// <summary>
		/// Gets or sets the sequences sent by the function keys.
		/// </summary>
		public FunctionKeysMode FunctionKeysMode
		{
			get { return _functionKeysMode; }
			set { _functionKeysMode = value; }
		}

		/// <summary>
		/// Gets or sets the color scheme used for rendering.
		/// </summary>
		public ColorScheme ColorScheme
		{
			get { return _colorScheme; }
			set { _colorScheme = value; }
		}

		/// <summary>
		/// Gets or sets how long lines are wrapped.
		/// </summary>
		public AutoWrapMode AutoWrapMode
		{
			get { return _autoWrapMode; }
			set { _autoWrapMode = value; }
		}

		/// <summary>
		/// Gets or sets the sequence sent by the backspace key.
		/// </summary>
		public BackspaceSequence BackspaceSequence
		{
			get { return _backspaceSequence; }
			set { _backspaceSequence = value; }
		}

		/// <summary>
		/// Gets or sets the sequence sent by the enter key.
		/// </summary>
		public NewLineSequence NewLineSequence
		{
			get { return _newLineSequence; }
			set { _newLineSequence = value; }
		}

		/// <summary>
		/// Gets or sets the sequences sent by the Home and End keys.
		/// </summary>
		public HomeEndKeysMode HomeEndKeysMode
		{
			get { return _homeEndKeysMode; }
			set { _homeEndKeysMode = value; }
		}

		/// <summary>
		/// Gets or sets the initial mode of the cursor keys.
		/// </summary>
		public CursorKeyMode CursorKeyMode
		{
			get { return _cursorKeyMode; }
			set { _cursorKeyMode = value; }
		}

		/// <summary>
		/// Gets or sets the sequence a channel sends as a break.
		/// </summary>
		public BreakSequence BreakSequence
		{
			get { return _breakSequence; }
			set { _breakSequence = value; }
		}

		/// <summary>
		/// Gets or sets how blinking text is rendered, since a captured screen cannot blink.
		/// </summary>
		public BlinkingText BlinkingText
		{
			get { return _blinkingText; }
			set { _blinkingText = value; }
		}

		/// <summary>
		/// Sets the palette index (0-255) used for the specified color of the custom color scheme.
		/// </summary>
		public void SetSchemeColor(SchemeColorName name, int paletteIndex)
		{
			if (paletteIndex < 0 || paletteIndex > 255)
				throw ExceptionUtility.ArgumentOutOfRange("paletteIndex", paletteIndex, "Argument is out of range of valid values.");
			_schemeColors[(int)name] = paletteIndex;
		}

		/// <summary>
		/// Creates a copy of these options.
		/// </summary>
		public TerminalOptions Clone()
		{
			TerminalOptions options = (TerminalOptions)MemberwiseClone();
			options._schemeColors = (int[])_schemeColors.Clone();
			return options;
		}

		/// <summary>
		/// Auto-wrap is on.
		/// </summary>
		internal bool AutoWrap
		{
			get { return _autoWrapMode != AutoWrapMode.Off; }
		}

		/// <summary>
		/// The cursor wraps as soon as it passes the right edge instead of waiting for the next character.
		/// </summary>
		internal bool WrapImmediately
		{
			get { return _autoWrapMode == AutoWrapMode.Dos; }
		}

		/// <summary>
		/// A backspace at column 0 moves to the end of the row above.
		/// </summary>
		internal bool BackspaceWraps
		{
			get { return _autoWrapMode == AutoWrapMode.Dos; }
		}

		/// <summary>
		/// Returns the font style of a cell; blinking text adds the styles that <see cref="BlinkingText"/> names.
		/// </summary>
		internal FontStyle GetFontStyle(bool italic, ConsoleUnderline underline, bool bold, bool blink)
		{
			if (blink)
			{
				bold |= (_blinkingText & BlinkingText.Bold) != 0;
				italic |= (_blinkingText & BlinkingText.Italic) != 0;
				if ((_blinkingText & BlinkingText.Underline) != 0 && underline == ConsoleUnderline.None)
					underline = ConsoleUnderline.Single;
			}
			FontStyle style = FontStyle.Regular;
			if (bold)
				style |= FontStyle.Bold;
			if (italic)
				style |= FontStyle.Italic;
			if (underline != ConsoleUnderline.None)
				style |= FontStyle.Underline;
			return style;
		}

		/// <summary>
		/// Maps the colors and style of a cell under the Monochrome (white on black) and Custom color
		/// schemes; blinking text is then changed as <see cref="BlinkingText"/> says.
		/// </summary>
		internal void ApplyColorScheme(TerminalPalette palette, bool italic, ConsoleUnderline underline, bool bold, bool blink, ref int foreground, ref int background, out FontStyle style)
		{
			style = GetFontStyle(italic, underline, bold, blink);
			if (_colorScheme == ColorScheme.Monochrome)
			{
				foreground = bold ? 15 : 7;
				background = 0;
			}
			else if (_colorScheme == ColorScheme.Custom)
			{
				SchemeColorName name = SchemeColorName.Foreground;
				if (bold)
					name = SchemeColorName.Bold;
				else if (underline == ConsoleUnderline.Double)
					name = SchemeColorName.DoubleUnderline;
				else if (underline == ConsoleUnderline.Single)
					name = SchemeColorName.SingleUnderline;
				else if (italic)
					name = SchemeColorName.Italic;
				foreground = _schemeColors[(int)name];
				background = _schemeColors[(int)SchemeColorName.Background];
			}
			if (!blink)
				return;
			if ((_blinkingText & BlinkingText.LightColor) != 0 && foreground < 8)
				foreground += 8;
			if ((_blinkingText & BlinkingText.InverseColor) != 0)
			{
				int temp = foreground;
				foreground = background;
				background = temp;
			}
		}
	}
}
