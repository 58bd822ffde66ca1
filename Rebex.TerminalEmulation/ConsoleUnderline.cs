using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Flags that distinguish how the text will be underlined.
	/// </summary>
	public enum ConsoleUnderline
	{
		/// <summary>
		/// No underlining.
		/// </summary>
		None = 0x0,

		/// <summary>
		/// Single underlining.
		/// </summary>
		Single = 0x1,

		/// <summary>
		/// Double underlining. Other colors (than black and blue) may be used in this case.
		/// </summary>
		Double = 0x2
	}
}
