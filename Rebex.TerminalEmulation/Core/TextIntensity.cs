using System;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Flags that distinguish how the text will be rendered.
	/// </summary>
	internal enum TextIntensity
	{
        /// <summary>
        /// Normal text without blinking.
        /// </summary>
		Normal = 0x0,


        /// <summary>
        /// Bold font
        /// </summary>
        Bold = 0x1,


        /// <summary>
        /// Blink faint - half-intensity.
        /// </summary>
        Faint = 0x2

	}
}
