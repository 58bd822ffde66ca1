using System;

namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Flags that distinguish how the text will be rendered.
	/// </summary>
	[Flags]
	public enum BlinkingText
	{

	   /// <summary>
	   /// Light Color.
	   /// </summary>
		LightColor = 1,

		/// <summary>
		/// Italic font.
		/// </summary>
		Italic = 2,

		/// <summary>
		/// Underlined font
		/// </summary>
		Underline = 4,

		/// <summary>
		/// Bold font
		/// </summary>
		Bold = 8,
		
		/// <summary>
		/// Inverse Color.
		/// </summary>
		InverseColor = 16,
	}

}
