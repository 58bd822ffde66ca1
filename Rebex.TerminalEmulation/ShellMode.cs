/*
 * Declares the public shell mode enum with two values.
 */
namespace Rebex.TerminalEmulation
{
	#region Important related enums 

	/// <summary>
	/// By declaration order, Prompt is 0 and WellKnownShell is 1.
	/// </summary>
	public enum ShellMode { Prompt, WellKnownShell }
	#endregion
}
