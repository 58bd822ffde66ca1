namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies how the terminal data are processed.
	/// </summary>
	public enum TerminaProcessingMode
	{
		/// <summary>
		/// Zero is None, so processing is off unless set.
		/// </summary>
		None = 0,
		Automatic = 1
	}
}
