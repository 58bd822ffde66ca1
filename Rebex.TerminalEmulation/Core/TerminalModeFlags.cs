using System;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// The possibilities that define behaviour of the cursor while typing and behaving.
	/// </summary>
	[Flags]
	internal enum TerminalModeFlags
	{
		/// <summary>
		/// Flag that defines using the Automatic word wrap while printing a long line.
		/// </summary>
		AutoWrap = 0x1,


		/// <summary>
		/// Flag that defines using the Automatic word wrap and linefeed while printing a long line.
		/// </summary>
		DosWrap = 0x2,


		/// <summary>
		/// Flag that defines using Vt52 process of the escape sequences.
		/// </summary>
		VT52 = 0x4,


		/// <summary>
		/// Flag that defines using the Application mode while inputting the cursor keys. Otherwise Normal mode is being used.
		/// </summary>
		CursorKeyApplication = 0x8,


		/// <summary>
		/// Flag that defines using the Application mode while inputting the keypad numeric keys. Otherwise Normal mode is being used.
		/// </summary>
		KeypadApplication = 0x10,

		/// <summary>
		/// Prevents the user from any output to the screen.
		/// </summary>
		KeyboardLocked = 0x20
	}
}
