namespace Rebex.TerminalEmulation
{
	/// <summary>
    /// Specifies a terminal color scheme.
	/// </summary>
	/// <seealso cref="TerminalOptions"/>
	public enum ColorScheme
	{

		/// <summary>
		/// Color scheme which uses standard console colors.
		/// </summary>
		Color,


		/// <summary>
		/// White on black.
		/// </summary>
		Monochrome,


		/// <summary>
		/// Specifies a custom color scheme. The user sets his own colors.
		/// </summary>
		Custom

	}
}
