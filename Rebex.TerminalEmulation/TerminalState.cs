namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Specifies return state of the <see cref="VirtualTerminal.Process(int)"/> method.
	/// </summary>
	/// <seealso cref="VirtualTerminal.Process(int)"/>
	public enum TerminalState
	{

		/// <summary>
		/// Data has been received.
		/// </summary>
		DataReceived,


		/// <summary>
		/// No data has been received.
		/// </summary>
		NoDataAvailable,


		/// <summary>
		/// The communication channel is disconnected. The query has been handled.
		/// </summary>
		Disconnected
	}
}
