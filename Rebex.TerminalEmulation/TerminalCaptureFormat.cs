namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Format of a captured terminal screen.
	/// </summary>
	public enum TerminalCaptureFormat
	{
		/// <summary>
		/// Image formats start at 20, apart from the text formats 0..2.
		/// </summary>
		Text = 0,
		Ansi = 1,
		Html = 2,
		Bmp = 20,
		Jpeg = 21,
		Png = 22,
		Gif = 23,
		Tiff = 24
	}
}
