namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Mouse tracking mode.
	/// </summary>
	internal enum MouseTrackingMode
	{
		/// <summary>
		/// Disabled.
		/// </summary>
		Normal = 1,

		/// <summary>
		/// Press and release.
		/// </summary>
		Hilite = 2,

		/// <summary>
		/// Press.
		/// </summary>
		ButtonEvent = 4,

		/// <summary>
		/// All moves.
		/// </summary>
		AnyEvent = 8,
	}
}
