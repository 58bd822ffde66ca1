namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Type of the emulated terminal.
	/// </summary>
	public enum TerminalType
	{
		/// <summary>
		/// Zero is Ansi, so it is the default type.
		/// </summary>
		Ansi = 0,
		Wyse60 = 1,
		Pick = 2
	}
}
