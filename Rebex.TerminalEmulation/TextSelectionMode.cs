namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies how the text is selected.
	/// </summary>
	public enum TextSelectionMode
	{
		/// <summary>
		/// Standard text selection mode.
		/// </summary>
		Standard = 0x0,

		/// <summary>
		/// MultiLine Selection Mode.
		/// </summary>
		Block = 0x1,
	}

}
