namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Represents the method that handles the <see cref="VirtualTerminal.RemoteResize">RemoteResize</see> event of the terminal.
	/// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="RemoteResizeEventArgs"/> that contains the event data.</param>
	public delegate void RemoteResizeEventHandler(object sender, RemoteResizeEventArgs e);
}
