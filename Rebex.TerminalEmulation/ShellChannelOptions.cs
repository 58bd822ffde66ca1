using System;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Flags that specify the kind of a shell channel.
	/// </summary>
	[Flags]
	public enum ShellChannelOptions
	{
		/// <summary>
		/// Flag values are powers of two so they can be combined.
		/// </summary>
		Shell = 1,
		Terminal = 2,
		RemoteExecute = 4,
		AwaitingPrompt = 8,
		None = 0
	}
}
