using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using Rebex.TerminalEmulation;
using Stubs.LocalShell;

/// <summary>
/// A channel whose remote side is the test: Feed gives the terminal data, Sent holds what the
/// terminal sent.
/// </summary>
internal sealed class TestChannel : ShellChannel, IShellChannelFactory
{
	private readonly Queue<byte[]> _incoming = new Queue<byte[]>();
	private readonly MemoryStream _sent = new MemoryStream();
	private bool _closed;

	public int Columns { get; private set; }
	public int Rows { get; private set; }

	public ShellChannel CreateShellChannel(TerminalOptions options, int columns, int rows)
	{
		Columns = columns;
		Rows = rows;
		return this;
	}

	public void Feed(string text)
	{
		_incoming.Enqueue(Encoding.UTF8.GetBytes(text));
	}

	/// <summary>
	/// The bytes sent so far, one char per byte; clears them.
	/// </summary>
	public string TakeSent()
	{
		string text = Encoding.GetEncoding(28591).GetString(_sent.ToArray());
		_sent.SetLength(0);
		return text;
	}

	public override PollResult Poll(int microSeconds)
	{
		if (_incoming.Count > 0)
			return PollResult.DataAvailable;
		return _closed ? PollResult.Closed : PollResult.NoData;
	}

	public override int Receive(byte[] buffer, int offset, int count)
	{
		if (_incoming.Count == 0)
			return 0;
		byte[] data = _incoming.Dequeue();
		Array.Copy(data, 0, buffer, offset, data.Length);
		return data.Length;
	}

	public override void Send(byte[] buffer, int offset, int count) { _sent.Write(buffer, offset, count); }
	public override void Close() { _closed = true; }
	public override void SetTerminalSize(int columns, int rows) { Columns = columns; Rows = rows; }
	public override void SendBreak(int breakLength) { }
	public override int TerminalWidth { get { return Columns; } }
	public override int TerminalHeight { get { return Rows; } }
	public override ShellChannelOptions Options { get { return ShellChannelOptions.Shell; } }
	public override int ExitCode { get { return 0; } }
	public override bool TreatExtendedDataAsNormal { get; set; }
	public override ShellChannelState State { get { return _closed ? ShellChannelState.NotConnected : ShellChannelState.Connected; } }
}

internal static class Terminals
{
	/// <summary>
	/// Binds the terminal to a test channel.
	/// </summary>
	public static TestChannel BindTest(this VirtualTerminal terminal)
	{
		TestChannel channel = new TestChannel();
		terminal.Bind(channel);
		return channel;
	}

	/// <summary>
	/// Feeds the text and processes it.
	/// </summary>
	public static void Receive(this VirtualTerminal terminal, TestChannel channel, string text)
	{
		channel.Feed(text);
		terminal.Process();
	}

	/// <summary>
	/// Binds the terminal to the local stand-in running the command and processes its output
	/// until it exits.
	/// </summary>
	public static void RunLocal(this VirtualTerminal terminal, string command)
	{
		terminal.Bind(new LocalShellChannelFactory(command));
		DateTime stop = DateTime.Now.AddSeconds(20);
		while (terminal.Process(100) != TerminalState.Disconnected && DateTime.Now < stop)
		{
		}
	}

	/// <summary>
	/// The text of a screen row without trailing spaces.
	/// </summary>
	public static string Row(this VirtualTerminal terminal, int row)
	{
		return terminal.Capture(TerminalCaptureFormat.Text).Split('\n')[row].TrimEnd();
	}

	public static string Capture(this VirtualTerminal terminal, TerminalCaptureFormat format, TerminalCaptureOptions options = TerminalCaptureOptions.None)
	{
		using (MemoryStream output = new MemoryStream())
		{
			terminal.Save(output, format, options);
			return Encoding.UTF8.GetString(output.ToArray());
		}
	}

	public static Bitmap Image(this VirtualTerminal terminal, TerminalCaptureFormat format = TerminalCaptureFormat.Png)
	{
		MemoryStream output = new MemoryStream();
		terminal.Save(output, format);
		output.Position = 0;
		return new Bitmap(output);
	}

	/// <summary>
	/// Counts the pixels of a cell that are not of the given color.
	/// </summary>
	public static int CountOther(this Bitmap image, Size cell, int column, int row, Color color)
	{
		int count = 0;
		for (int y = row * cell.Height; y < (row + 1) * cell.Height; y++)
			for (int x = column * cell.Width; x < (column + 1) * cell.Width; x++)
				if (image.GetPixel(x, y).ToArgb() != color.ToArgb())
					count++;
		return count;
	}
}
