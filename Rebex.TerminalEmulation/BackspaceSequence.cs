namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies the sequence sent to the remote terminal by the backspace key.
	/// </summary>
	public enum BackspaceSequence
	{
		/// <summary>
		/// Selects which control character the backspace key sends.
		/// </summary>
		Backspace = 0,
		Del = 1
	}
}
