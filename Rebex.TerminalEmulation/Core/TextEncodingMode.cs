namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Encoding of the text received from the remote terminal.
	/// </summary>
	internal enum TextEncodingMode
	{
		/// <summary>
		/// 8-bit encoding.
		/// </summary>
		EightBit = 0,

		/// <summary>
		/// UTF-8 encoding.
		/// </summary>
		UTF8 = 1,
	}
}
