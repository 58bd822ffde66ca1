namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Enumeration of read poll results.
	/// </summary>
	public enum PollResult
	{
		/// <summary>
		/// No data is available.
		/// </summary>
		NoData,

		/// <summary>
		/// Some data is already available for reading.
		/// </summary>
		DataAvailable,

		/// <summary>
		/// Communication channel closed.
		/// </summary>
		Closed
	}
}
