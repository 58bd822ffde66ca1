namespace Rebex.TerminalEmulation
{

	/// <summary>
    /// Represents the method that handles the <see cref="VirtualTerminal.ActionRequested">ActionRequested</see> event of the terminal.
	/// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">An <see cref="ActionRequestEventArgs"/> that contains the event data.</param>
	/// <seealso cref="VirtualTerminal"/>
	/// <seealso cref="RequestedAction"/>
	public delegate void ActionRequestEventHandler(object sender, ActionRequestEventArgs e);
}
