using System;

namespace Rebex.TerminalEmulation.Core
{
    /// <summary>
    /// Flags that defines which screen buffer is being used.
    /// </summary>
	internal enum ScreenBufferMode
	{
        /// <summary>
        /// Defines the primary screen buffer.
        /// </summary>
        Normal = 0x0,


        /// <summary>
        /// Defines the alternative buffer being used e.g. in the full-screen mode with some programs.
        /// </summary>
        Alternate
	}
}
