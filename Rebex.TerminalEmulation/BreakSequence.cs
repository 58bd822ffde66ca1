namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies the sequence sent to the remote terminal as a break.
	/// </summary>
	public enum BreakSequence
	{
		/// <summary>
		/// Default leaves the break sequence up to the channel.
		/// </summary>
		Default,
		TelnetBreakCommand,
		TelnetBreakCode,
		SshBreakCommand,
		ControlC,
		ControlX,
		ControlZ
	}

}
