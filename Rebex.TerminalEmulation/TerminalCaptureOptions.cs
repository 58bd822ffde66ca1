using System;

namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Flags that specify how the terminal screen is captured.
	/// </summary>
	[Flags]
	public enum TerminalCaptureOptions
	{
		/// <summary>
		/// Save only virtual terminal buffer using the default settings.
		/// </summary>
		None = 0,
	
		/// <summary>
		/// Do not hide cursor in the saved screen.
		/// </summary>
		DoNotHideCursor = 1,

		/// <summary>
		/// Save a screen with terminal resolution (number of rows and columns).
		/// </summary>
		SaveTerminalResolution = 2,

		/// <summary>
		/// Save a screen with all history.
		/// </summary>
		SaveHistory = 4
	}

}
