using System;
using System.IO;
using System.Text;
using Rebex.TerminalEmulation.Channels;
using Rebex.TerminalEmulation.Core;
using Rebex.TerminalEmulation.Decoding;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The core of the emulation: receives data from the channel, interprets it onto the console
	/// and sends the text and keys of the user.
	/// </summary>
	internal partial class TerminalProcessor
	{
		private readonly TerminalConsoleBase _console;
		private readonly ShellChannelAdapter _adapter = new ShellChannelAdapter();
		private readonly StringBuilder _input = new StringBuilder();
		private ControlSequenceFilter _filter;
		private TerminalOptions _options;
		private StringBuilder _receivedData;
		private TextWriter _recorder;

		public TerminalProcessor(TerminalConsoleBase console)
		{
			_console = console;
			Options = new TerminalOptions();
		}

		/// <summary>
		/// Occurs when data was received, with its raw and stripped text.
		/// </summary>
		public event DataReceivedEventHandler DataReceived;

		/// <summary>
		/// Gets or sets the options; the channel adapter and a new control sequence filter use them.
		/// </summary>
		public TerminalOptions Options
		{
			get { return _options; }
			set
			{
				_options = value;
				_adapter.SetOptions(value);
				_filter = new ControlSequenceFilter(value);
				ResetParser();
			}
		}

		/// <summary>
		/// Gets or sets the writer that receives the raw received text.
		/// </summary>
		public TextWriter Recorder
		{
			get { return _recorder; }
			set { _recorder = value; }
		}

		/// <summary>
		/// Sets the buffer the stripped received text is appended to.
		/// </summary>
		public void SetReceivedDataBuffer(StringBuilder buffer)
		{
			_receivedData = buffer;
		}

		/// <summary>
		/// Binds the channel to talk to; null unbinds.
		/// </summary>
		public void BindChannel(ShellChannel channel)
		{
			_adapter.SetChannel(channel);
		}

		/// <summary>
		/// Tells the channel the console's size when they differ.
		/// </summary>
		private void SynchronizeSize()
		{
			int width = _console.Width;
			int height = _console.Height;
			if (_adapter.TerminalWidth != width || _adapter.TerminalHeight != height)
				_adapter.SetTerminalSize(width, height);
		}

		/// <summary>
		/// Waits up to the specified time (milliseconds) for data: more than 0 when data is available,
		/// 0 when none came in time, less than 0 when the channel is closed.
		/// </summary>
		public int Poll(int maximumWaitTime)
		{
			SynchronizeSize();
			int stopTime = Environment.TickCount + Math.Max(maximumWaitTime, 0);
			while (true)
			{
				int result = _adapter.Poll();
				if (result != 0 || stopTime - Environment.TickCount <= 0)
					return result;
			}
		}

		/// <summary>
		/// Receives the available data and interprets it onto the console.
		/// </summary>
		public void Process()
		{
			_input.Length = 0;
			_adapter.Receive(_input);
			if (_input.Length == 0)
				return;

			string raw = _input.ToString();
			if (_recorder != null)
				_recorder.Write(raw);

			string stripped = _filter.RemoveControlSequences(raw);
			if (_receivedData != null)
				_receivedData.Append(stripped);

			DataReceivedEventHandler handler = DataReceived;
			if (handler != null)
				handler(this, new DataReceivedEventArgs(raw, stripped));

			_console.LockBuffer(AutoWrapLevel.Normal);
			try
			{
				Interpret(raw);
			}
			finally
			{
				_console.UnlockBuffer();
			}
		}

		/// <summary>
		/// Sends the text to the channel.
		/// </summary>
		public void Send(string text)
		{
			SynchronizeSize();
			_adapter.Send(text);
		}
	}
}
