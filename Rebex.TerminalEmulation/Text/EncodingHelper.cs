using System.Text;

namespace Rebex.TerminalEmulation.Text
{
	/// <summary>
	/// Helpers for the encodings used on a channel.
	/// </summary>
	internal static class EncodingHelper
	{
		/// <summary>
		/// Tells whether every character of the encoding takes exactly one byte.
		/// </summary>
		public static bool IsSingleByte(Encoding encoding)
		{
			return encoding.IsSingleByte;
		}
	}
}
