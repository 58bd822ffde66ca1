using System;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Flags that distinguish how the text will be blinked.
	/// </summary>
	internal enum TextBlinkMode
	{
		/// <summary>
		/// No blinking text.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// Slow blinking.
		/// </summary>
		Slow = 0x1,

		/// <summary>
		/// Rapid blinking.
		/// </summary>
		Rapid = 0x2
	}
}
