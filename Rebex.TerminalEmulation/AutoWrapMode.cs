namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// AutoWrap mode allows to define how the long lines must be wrapped.
	/// </summary>
	/// <remarks>
	/// Different computers and terminal servers work in the different ways when it comes to 
	/// printing a long line. Some systems simply wait until the cursor reaches the end 
	/// of the line, wrap the cursor and continue printing. An other type wrap the whole word at the end of the line,
	/// even if some characters may not fit on the line. 
	/// </remarks>
	public enum AutoWrapMode
	{
		/// <summary>
		/// No wrapping. Characters that exceed the limit are not printed.
		/// </summary>
		Off = 0x0,

		/// <summary>
		/// Wrapping. The text is simply wrapped at the end of the line.
		/// </summary>
		On = 0x1,

		/// <summary>
		/// Wrapping. The whole word is wrapped if it does not fit on the line.
		/// </summary>
		Dos = 0x2
	}
}
