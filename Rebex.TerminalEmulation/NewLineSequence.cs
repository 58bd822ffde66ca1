namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies the sequence sent to the remote terminal as a new line.
	/// </summary>
	public enum NewLineSequence
	{
		/// <summary>
		/// CR sends a carriage return only; CRLF adds a line feed.
		/// </summary>
		CR,
		CRLF
	}
}
