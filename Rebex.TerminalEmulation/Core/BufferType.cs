using System;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Selects which screen buffer a capture or operation reads. VirtualTerminal.Save always passes
	/// Buffer.
	/// </summary>
	internal enum BufferType
	{

		/// <summary>
		/// Contains the visible part of the text being currently received. The screen is usually set up this way
		/// i.e. exactly one screen buffer screen, smooth scrolling, and that's all.
		/// </summary>
		Buffer=0,


		/// <summary>
		/// Contains the old current screen buffer, copied to the beginning of Buffer (probably scrolled off).
		/// When receiving data from the server, any new lines scrolling off the top are also stored here.
		/// </summary>
		BackBuffer=1
	}
}
