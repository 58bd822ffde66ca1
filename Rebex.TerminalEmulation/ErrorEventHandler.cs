namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Represents the method that handles an error event.
	/// </summary>
	/// <param name="sender">The source of the event.</param>
	/// <param name="e">An <see cref="ErrorEventArgs"/> that contains the event data.</param>
	public delegate void ErrorEventHandler(object sender, ErrorEventArgs e);
}
