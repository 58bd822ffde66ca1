namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// A factory that can create a shell channel from specified terminal parameters.
	/// </summary>
	public interface IShellChannelFactory
	{

		/// <summary>
		/// Creates a <see cref="ShellChannel"/> with given options.
		/// </summary>
		/// <param name="options">Terminal options.</param>
		/// <param name="columns">Width of the screen in columns.</param>
		/// <param name="rows">Height of the screen in rows.</param>
		/// <returns>Shell channel.</returns>
		ShellChannel CreateShellChannel(TerminalOptions options, int columns, int rows);
	}
}
