namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// A data channel to a remote shell, created by an <see cref="IShellChannelFactory"/> and bound
	/// to a terminal.
	/// </summary>
	public abstract class ShellChannel
	{
		/// <summary>
		/// Waits up to the specified time (microseconds) for data to read.
		/// </summary>
		public abstract PollResult Poll(int microSeconds);

		/// <summary>
		/// Reads received data into the buffer; returns the number of bytes read, 0 when the channel is closed.
		/// </summary>
		public abstract int Receive(byte[] buffer, int offset, int count);

		/// <summary>
		/// Sends data to the remote side.
		/// </summary>
		public abstract void Send(byte[] buffer, int offset, int count);

		/// <summary>
		/// Closes the channel.
		/// </summary>
		public abstract void Close();

		/// <summary>
		/// Tells the remote side the new size of the terminal in columns and rows.
		/// </summary>
		public abstract void SetTerminalSize(int columns, int rows);

		/// <summary>
		/// Sends a break of the specified length.
		/// </summary>
		public abstract void SendBreak(int breakLength);

		/// <summary>
		/// Gets the width of the remote terminal in columns.
		/// </summary>
		public abstract int TerminalWidth { get; }

		/// <summary>
		/// Gets the height of the remote terminal in rows.
		/// </summary>
		public abstract int TerminalHeight { get; }

		/// <summary>
		/// Gets the kind of the channel.
		/// </summary>
		public abstract ShellChannelOptions Options { get; }

		/// <summary>
		/// Gets the exit code of a remote command.
		/// </summary>
		public abstract int ExitCode { get; }

		/// <summary>
		/// Gets or sets whether extended data (such as stderr) is received as normal data.
		/// </summary>
		public abstract bool TreatExtendedDataAsNormal { get; set; }

		/// <summary>
		/// Gets the state of the channel.
		/// </summary>
		public abstract ShellChannelState State { get; }

		/// <summary>
		/// Gets whether the channel is connected.
		/// </summary>
		public bool Connected
		{
			get { return State == ShellChannelState.Connected; }
		}
	}
}
