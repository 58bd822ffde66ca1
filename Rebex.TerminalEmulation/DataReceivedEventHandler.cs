namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Represents the method that handles the <see cref="VirtualTerminal.DataReceived">DataReceived</see> event of the terminal.
    /// </summary>
	/// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="DataReceivedEventArgs"/> that contains the event data.</param>
	/// <seealso cref="VirtualTerminal"/>
	public delegate void DataReceivedEventHandler(object sender, DataReceivedEventArgs e);
}
