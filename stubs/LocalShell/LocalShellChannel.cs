// Stand-in for a remote shell channel (an SSH or Telnet shell that the library's caller would
// hand in): runs a local command under `script`, so that it has a terminal, and passes the bytes
// both ways. Used by the tests and the example.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Rebex.TerminalEmulation;

namespace Stubs.LocalShell
{
	/// <summary>
	/// Creates <see cref="LocalShellChannel"/> objects running one command.
	/// </summary>
	public class LocalShellChannelFactory : IShellChannelFactory
	{
		private readonly string _command;

		public LocalShellChannelFactory() : this("/bin/sh -i")
		{
		}

		public LocalShellChannelFactory(string command)
		{
			_command = command;
		}

		/// <summary>
		/// Gets the last channel created.
		/// </summary>
		public LocalShellChannel LastChannel { get; private set; }

		public ShellChannel CreateShellChannel(TerminalOptions options, int columns, int rows)
		{
			LastChannel = new LocalShellChannel(_command, options, columns, rows);
			return LastChannel;
		}
	}

	/// <summary>
	/// A shell channel to a local command running in a pseudo terminal made by `script`.
	/// </summary>
	public class LocalShellChannel : ShellChannel
	{
		private readonly Process _process;
		private readonly TerminalOptions _options;
		private readonly Queue<byte[]> _received = new Queue<byte[]>();
		private byte[] _current;
		private int _currentOffset;
		private bool _endOfData;
		private bool _closed;
		private int _columns;
		private int _rows;

		public LocalShellChannel(string command, TerminalOptions options, int columns, int rows)
		{
			_options = options;
			_columns = columns;
			_rows = rows;
			string inner = string.Format("stty cols {0} rows {1}; exec {2}", columns, rows, command);
			ProcessStartInfo info = new ProcessStartInfo("script", "-q -f -c \"" + inner.Replace("\"", "\\\"") + "\" /dev/null");
			info.UseShellExecute = false;
			info.RedirectStandardInput = true;
			info.RedirectStandardOutput = true;
			info.EnvironmentVariables["SHELL"] = "/bin/sh";
			info.EnvironmentVariables["TERM"] = options.TerminalType == TerminalType.Wyse60 ? "wy60" : "xterm";
			_process = Process.Start(info);
			Thread reader = new Thread(ReadOutput);
			reader.IsBackground = true;
			reader.Start();
		}

		private void ReadOutput()
		{
			Stream output = _process.StandardOutput.BaseStream;
			byte[] buffer = new byte[4096];
			while (true)
			{
				int count;
				try
				{
					count = output.Read(buffer, 0, buffer.Length);
				}
				catch (IOException)
				{
					count = 0;
				}
				lock (_received)
				{
					if (count <= 0)
					{
						_endOfData = true;
						Monitor.PulseAll(_received);
						return;
					}
					byte[] data = new byte[count];
					Array.Copy(buffer, data, count);
					_received.Enqueue(data);
					Monitor.PulseAll(_received);
				}
			}
		}

		private bool HasData
		{
			get { return _current != null || _received.Count > 0; }
		}

		public override PollResult Poll(int microSeconds)
		{
			lock (_received)
			{
				if (!HasData && !_endOfData && !_closed)
					Monitor.Wait(_received, TimeSpan.FromMilliseconds(microSeconds / 1000.0));
				if (HasData)
					return PollResult.DataAvailable;
				return (_endOfData || _closed) ? PollResult.Closed : PollResult.NoData;
			}
		}

		public override int Receive(byte[] buffer, int offset, int count)
		{
			lock (_received)
			{
				while (!HasData && !_endOfData && !_closed)
					Monitor.Wait(_received);
				int total = 0;
				while (total < count && HasData)
				{
					if (_current == null)
					{
						_current = _received.Dequeue();
						_currentOffset = 0;
					}
					int n = Math.Min(count - total, _current.Length - _currentOffset);
					Array.Copy(_current, _currentOffset, buffer, offset + total, n);
					total += n;
					_currentOffset += n;
					if (_currentOffset == _current.Length)
						_current = null;
				}
				return total;
			}
		}

		public override void Send(byte[] buffer, int offset, int count)
		{
			Stream input = _process.StandardInput.BaseStream;
			input.Write(buffer, offset, count);
			input.Flush();
		}

		public override void Close()
		{
			lock (_received)
			{
				if (_closed)
					return;
				_closed = true;
				Monitor.PulseAll(_received);
			}
			try
			{
				if (!_process.HasExited)
					_process.Kill();
				_process.WaitForExit(1000);
			}
			catch (SystemException)
			{
				// The command exited between the check and the kill.
			}
		}

		/// <summary>
		/// Sets the size of the pseudo terminal with stty on the terminal of the command.
		/// </summary>
		public override void SetTerminalSize(int columns, int rows)
		{
			if (_closed || _process.HasExited)
				return;
			_columns = columns;
			_rows = rows;
			string children = File.ReadAllText(string.Format("/proc/{0}/task/{0}/children", _process.Id)).Trim();
			if (children.Length == 0)
				return;
			string child = children.Split(' ')[0];
			Process stty = Process.Start("stty", string.Format("-F /proc/{0}/fd/0 cols {1} rows {2}", child, columns, rows));
			stty.WaitForExit();
		}

		/// <summary>
		/// Sends the control code that the options' break sequence names; Ctrl+C, the terminal's
		/// interrupt, for the others.
		/// </summary>
		public override void SendBreak(int breakLength)
		{
			byte code;
			switch (_options.BreakSequence)
			{
				case BreakSequence.ControlX:
					code = 0x18;
					break;
				case BreakSequence.ControlZ:
					code = 0x1A;
					break;
				default:
					code = 0x03;
					break;
			}
			Send(new byte[] { code }, 0, 1);
		}

		public override int TerminalWidth
		{
			get { return _columns; }
		}

		public override int TerminalHeight
		{
			get { return _rows; }
		}

		public override ShellChannelOptions Options
		{
			get { return ShellChannelOptions.Shell | ShellChannelOptions.Terminal; }
		}

		public override int ExitCode
		{
			get { return _process.HasExited ? _process.ExitCode : 0; }
		}

		public override bool TreatExtendedDataAsNormal { get; set; }

		public override ShellChannelState State
		{
			get
			{
				lock (_received)
					return (_closed || (_endOfData && !HasData)) ? ShellChannelState.NotConnected : ShellChannelState.Connected;
			}
		}
	}
}
