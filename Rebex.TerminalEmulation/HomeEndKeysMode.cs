namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies the sequences sent by the Home and End keys.
	/// </summary>
	public enum HomeEndKeysMode
	{
		/// <summary>
		/// Rxvt selects that terminal's Home/End sequences.
		/// </summary>
		Standard = 0,
		Rxvt = 1
	}
}
