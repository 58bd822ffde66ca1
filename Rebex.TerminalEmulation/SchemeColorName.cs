namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Names of the colors in a color scheme.
	/// </summary>
	public enum SchemeColorName
	{
		/// <summary>
		/// Explicit values fix each name's position in a color scheme.
		/// </summary>
		Background = 0,
		Foreground = 1,
		Bold = 2,
		Faint = 3,
		Italic = 4,
		SingleUnderline = 5,
		DoubleUnderline = 6
	}
}
