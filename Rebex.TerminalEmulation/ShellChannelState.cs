namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// State of a shell channel.
	/// </summary>
	public enum ShellChannelState
	{
		/// <summary>
		/// Zero is NotConnected, so an uninitialized state reads as disconnected.
		/// </summary>
		NotConnected = 0,
		Connected = 1
	}
}
