namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Enumeration of possible commands (RI) sent by a host. Terminal can detect meanings of these commands and can implement default behaviour.
	/// </summary>
	public enum RequestedAction
	{
		/// <summary>
		/// Connection disconnection request.
		/// </summary>
		DisconnectRequest,

		/// <summary>
		/// Console bell request.
		/// </summary>
		RingBell,

		/// <summary>
		/// Screen resizing request.
		/// </summary>
		ResizeScreen,

		/// <summary>
		/// Request to execute a command.
		/// </summary>
		ExecuteCommand
	}
}
