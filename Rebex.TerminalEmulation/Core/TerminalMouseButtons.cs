using System;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Flags that distinguish which mouse buttons are pressed.
	/// </summary>
	[Flags]
	internal enum TerminalMouseButtons
	{
		/// <summary>
		/// No button.
		/// </summary>
		None = 0,

		/// <summary>
		/// Left button.
		/// </summary>
		Left = 1,

		/// <summary>
		/// Right button.
		/// </summary>
		Right = 2,

		/// <summary>
		/// Middle button.
		/// </summary>
		Middle = 4,

		/// <summary>
		/// All buttons.
		/// </summary>
		All = 7,
	}
}
