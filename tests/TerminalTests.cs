/*
 * Drives a VirtualTerminal whose remote side is a local shell. Most tests get their terminal from
 * Shell, send commands with SendToServer, and read results back through Expect, Process,
 * ReceivedData, events and the screen. The other tests use an unbound terminal or one bound to a
 * TestChannel, so argument checks, disposal and option copying can be checked without a shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using Rebex.TerminalEmulation;
using Stubs.LocalShell;
using TdParallelTransportApi;
using Xunit;

/// <summary>
/// The terminal's uses with the local shell stand-in as the remote side.
/// </summary>
public class TerminalTests
{
	/// <summary>
	/// Returns a terminal already connected to a fresh local shell and hands back the factory, so
	/// tests can inspect the channel it created.
	/// </summary>
	private static VirtualTerminal Shell(out LocalShellChannelFactory factory)
	{
		VirtualTerminal terminal = new VirtualTerminal(80, 25);
		factory = new LocalShellChannelFactory();
		terminal.Bind(factory);
		// Waits up to 10 s for the screen text to end in a "# " or "$ " prompt, so later commands
		// reach a ready shell instead of racing its startup.
		Assert.True(terminal.Expect(new Regex(@"[#$] $"), 10000).Success);
		return terminal;
	}

	[Fact]
	public void Constructor_rejects_sizes_outside_1_to_1023_and_negative_history()
	{
		// Columns and rows must each be 1..1023, so 0 and 1024 fail on either axis, and a negative
		// third argument fails too.
		Assert.Throws<ArgumentOutOfRangeException>(() => new VirtualTerminal(0, 25));
		Assert.Throws<ArgumentOutOfRangeException>(() => new VirtualTerminal(1024, 25));
		Assert.Throws<ArgumentOutOfRangeException>(() => new VirtualTerminal(80, 0));
		Assert.Throws<ArgumentOutOfRangeException>(() => new VirtualTerminal(80, 1024));
		Assert.Throws<ArgumentOutOfRangeException>(() => new VirtualTerminal(80, 25, -1));
		// Both bounds are inclusive, so the largest allowed size, with a history of 1000, must
		// construct and dispose.
		new VirtualTerminal(1023, 1023, 1000).Dispose();
	}

	[Fact]
	public void Bind_twice_throws_and_sending_while_unbound_throws()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(80, 25))
		{
			// With no channel bound, sending fails with status OperationFailure rather than with
			// an argument exception.
			TerminalException unbound = Assert.Throws<TerminalException>(() => terminal.SendToServer("x"));
			Assert.Equal(TerminalExceptionStatus.OperationFailure, unbound.Status);

			LocalShellChannelFactory factory = new LocalShellChannelFactory();
			terminal.Bind(factory);
			// Bind opens a channel through the factory and gives it the terminal's width of 80.
			Assert.Equal(80, factory.LastChannel.TerminalWidth);
			TerminalException twice = Assert.Throws<TerminalException>(() => terminal.Bind(new LocalShellChannelFactory()));
			Assert.Equal(TerminalExceptionStatus.OperationFailure, twice.Status);

			// Unbind closes the channel, after which Process reports Disconnected and key sends
			// fail, but the same factory can be bound again and reconnects.
			terminal.Unbind();
			Assert.False(factory.LastChannel.Connected);
			Assert.Equal(TerminalState.Disconnected, terminal.Process());
			Assert.Throws<TerminalException>(() => terminal.SendToServer(new ConsoleKeyInfo('a', ConsoleKey.A, false, false, false)));
			terminal.Bind(factory);
			Assert.True(factory.LastChannel.Connected);
		}
	}

	[Fact]
	public void SendToServer_bytes_checks_its_arguments_and_sends_them()
	{
		LocalShellChannelFactory factory;
		using (VirtualTerminal terminal = Shell(out factory))
		{
			// The leading and trailing "--" are padding that the offset/length call below cuts
			// off. The empty quote pair means the shell's echo of the line shows by""tes, so only
			// the command's output reads "bytes".
			byte[] command = Encoding.ASCII.GetBytes("--echo by\"\"tes\n--");
			Assert.Throws<ArgumentNullException>(() => terminal.SendToServer(null, 0, 1));
			Assert.Throws<ArgumentOutOfRangeException>(() => terminal.SendToServer(command, -1, 1));
			Assert.Throws<ArgumentOutOfRangeException>(() => terminal.SendToServer(command, 0, -1));
			// The buffer is 17 bytes long, so offset 3 plus length 17 runs past its end and is
			// rejected as a plain ArgumentException.
			Assert.Throws<ArgumentException>(() => terminal.SendToServer(command, 3, command.Length));

			// Offset 2 with length 13 sends exactly echo by""tes and the newline.
			terminal.SendToServer(command, 2, command.Length - 4);
			Assert.True(terminal.Expect("bytes", 10000));
		}
	}

	[Fact]
	public void SendBreak_interrupts_the_remote_command()
	{
		LocalShellChannelFactory factory;
		using (VirtualTerminal terminal = Shell(out factory))
		{
			// The trap prints only when the shell gets an interrupt, and wait keeps the shell
			// blocked on the background sleep. The split quotes stop the echoed command line from
			// matching GOT-INT.
			terminal.SendToServer("trap 'echo GOT-\"\"INT' INT; sleep 5 & wait\n");
			// Nothing matches within 500 ms, so the later match can only come from the break.
			Assert.False(terminal.Expect("GOT-INT", 500));
			terminal.SendBreak(0);
			Assert.True(terminal.Expect("GOT-INT", 4000));
		}
	}

	[Fact]
	public void Process_puts_output_on_screen_and_into_ReceivedData_event_and_recorder()
	{
		LocalShellChannelFactory factory;
		using (VirtualTerminal terminal = Shell(out factory))
		{
			StringWriter recorder = new StringWriter();
			StringBuilder raw = new StringBuilder();
			StringBuilder stripped = new StringBuilder();
			// The recorder gets the raw stream, and DataReceived gives each chunk both raw and
			// with escape sequences removed.
			terminal.Recorder = recorder;
			terminal.DataReceived += (sender, e) => { raw.Append(e.RawData); stripped.Append(e.StrippedData); };

			terminal.SendToServer("printf '\\033[1mBO''LD\\033[0m\\n'\n");
			StringBuilder received = new StringBuilder();
			Stopwatch watch = Stopwatch.StartNew();
			// Each Process(100) call waits up to 100 ms. ReceivedData is appended after every call
			// so that output arriving over several chunks is still seen. The loop gives up after
			// 10 s.
			while (!received.ToString().Contains("BOLD\r\n") && watch.ElapsedMilliseconds < 10000)
			{
				terminal.Process(100);
				received.Append(terminal.ReceivedData);
			}

			Assert.Contains("BOLD\r\n", received.ToString());
			// Raw data and the recorder keep the bold and reset sequences, while the stripped text
			// keeps only the characters and the CRLF.
			Assert.Contains("\u001b[1mBOLD\u001b[0m", raw.ToString());
			Assert.Contains("BOLD\r\n", stripped.ToString());
			Assert.DoesNotContain("\u001b", stripped.ToString());
			Assert.Contains("\u001b[1mBOLD", recorder.ToString());
			// Row 0 holds the prompt and the typed command, so the printed output is on row 1.
			Assert.Equal("BOLD", terminal.Row(1));
		}
	}

	[Fact]
	public void Expect_finds_text_and_patterns_times_out_and_keeps_the_rest_buffered()
	{
		LocalShellChannelFactory factory;
		using (VirtualTerminal terminal = Shell(out factory))
		{
			terminal.SendToServer("echo one\"\"two three\"\"four\n");
			// Expect consumes output only up to the match, so ReceivedData ends at onetwo and
			// threefour stays buffered for the next Expect.
			Assert.True(terminal.Expect("onetwo", 10000));
			Assert.EndsWith("onetwo", terminal.ReceivedData);

			Match match = terminal.Expect(new Regex(@"three\w+"), 1000);
			Assert.Equal("threefour", match.Value);

			Stopwatch watch = Stopwatch.StartNew();
			// Each failed Expect waits out its 300 ms, so the pair takes about 600 ms. The 500 ms
			// floor leaves slack for timer granularity.
			Assert.False(terminal.Expect("missing", 300));
			Assert.False(terminal.Expect(new Regex("missing"), 300).Success);
			Assert.InRange(watch.ElapsedMilliseconds, 500, 5000);
		}
	}

	[Fact]
	public void Process_returns_Disconnected_after_the_shell_exits()
	{
		LocalShellChannelFactory factory;
		using (VirtualTerminal terminal = Shell(out factory))
		{
			terminal.SendToServer("exit\n");
			Stopwatch watch = Stopwatch.StartNew();
			TerminalState state;
			// Polls every 100 ms for up to 10 s until the closed shell shows up as Disconnected;
			// after that, sending fails.
			do
				state = terminal.Process(100);
			while (state != TerminalState.Disconnected && watch.ElapsedMilliseconds < 10000);
			Assert.Equal(TerminalState.Disconnected, state);
			Assert.Throws<TerminalException>(() => terminal.SendToServer("x"));
		}
	}

	[Fact]
	public void SetScreenSize_resizes_the_screen_and_the_remote_terminal()
	{
		LocalShellChannelFactory factory;
		using (VirtualTerminal terminal = Shell(out factory))
		{
			// Resizing changes both the local screen and the channel's terminal size, so stty in
			// the shell prints rows then columns, 30 100. The 1024 check below uses the
			// constructor's limit.
			terminal.SetScreenSize(100, 30);
			Assert.Throws<ArgumentOutOfRangeException>(() => terminal.SetScreenSize(1024, 30));
			terminal.SendToServer("stty size\n");
			Assert.True(terminal.Expect("30 100", 10000));
			Assert.Equal(100, factory.LastChannel.TerminalWidth);
			// The text capture ends every row with a newline, so 30 rows split into 31 pieces.
			Assert.Equal(30, terminal.Capture(TerminalCaptureFormat.Text).Split('\n').Length - 1);
			Assert.Equal(100, terminal.Screen.GetRegion(0, 29, 100, 1).Width);
		}
	}

	[Fact]
	public void GetRegion_copies_printed_cells_and_rejects_cells_outside()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(20, 5))
		{
			terminal.RunLocal("printf 'abc\\ndef'");
			// This region starts at column 1 of row 0 and is 2 wide by 2 high, covering bc and ef.
			// Indexers take the column first, then the row.
			TerminalScreenRegion region = terminal.Screen.GetRegion(1, 0, 2, 2);
			Assert.Equal("bc", "" + region[0, 0] + region[1, 0]);
			Assert.Equal('f', region.GetCell(1, 1).Character);
			// Region indices are relative to the region, so column 2 lies outside its width of 2.
			Assert.Throws<ArgumentOutOfRangeException>(() => region[2, 0]);
			// Column 19 plus a width of 2 passes the 20 columns, and row 5 lies past the last row,
			// 4.
			Assert.Throws<ArgumentOutOfRangeException>(() => terminal.Screen.GetRegion(19, 0, 2, 1));
			Assert.Throws<ArgumentOutOfRangeException>(() => terminal.Screen.GetRegion(0, 5, 1, 1));
		}
	}

	[Fact]
	public void Options_and_Palette_setters_reject_null_and_copy_the_options()
	{
		using (VirtualTerminal terminal = new VirtualTerminal(80, 25))
		{
			Assert.Throws<ArgumentNullException>(() => terminal.Options = null);
			Assert.Throws<ArgumentNullException>(() => terminal.Palette = null);

			TerminalOptions options = new TerminalOptions();
			options.NewLineSequence = NewLineSequence.CRLF;
			// The setter stores a copy, so the getter returns a different object with the same
			// values.
			terminal.Options = options;
			Assert.NotSame(options, terminal.Options);
			Assert.Equal(NewLineSequence.CRLF, terminal.Options.NewLineSequence);

			TestChannel channel = terminal.BindTest();
			// Changing the caller's object after assigning it has no effect, so Enter still sends
			// CRLF.
			options.NewLineSequence = NewLineSequence.CR;
			terminal.SendToServer(new ConsoleKeyInfo('\r', ConsoleKey.Enter, false, false, false));
			Assert.Equal("\r\n", channel.TakeSent());
		}
	}

	[Fact]
	public void Dispose_makes_later_calls_throw()
	{
		VirtualTerminal terminal = new VirtualTerminal(80, 25);
		TestChannel channel = terminal.BindTest();
		// Dispose also disconnects the bound channel. After it, every call throws
		// ObjectDisposedException rather than TerminalException.
		terminal.Dispose();
		Assert.True(terminal.IsDisposed);
		Assert.Equal(ShellChannelState.NotConnected, channel.State);
		Assert.Throws<ObjectDisposedException>(() => terminal.Process());
		Assert.Throws<ObjectDisposedException>(() => terminal.SendToServer("x"));
		Assert.Throws<ObjectDisposedException>(() => terminal.Save(new MemoryStream(), TerminalCaptureFormat.Text));
		Assert.Throws<ObjectDisposedException>(() => terminal.SetScreenSize(10, 10));
		Assert.Throws<ObjectDisposedException>(() => terminal.Bind(new TestChannel()));
	}

	[Fact]
	public void TerminalException_keeps_its_status_through_serialization()
	{
		TerminalException exception;
		using (VirtualTerminal terminal = new VirtualTerminal(80, 25))
			exception = Assert.Throws<TerminalException>(() => terminal.SendToServer("x"));

		// A BinaryFormatter round trip must carry Status as well as Message.
		BinaryFormatter formatter = new BinaryFormatter();
		MemoryStream stream = new MemoryStream();
		formatter.Serialize(stream, exception);
		stream.Position = 0;
		TerminalException copy = (TerminalException)formatter.Deserialize(stream);
		Assert.Equal(TerminalExceptionStatus.OperationFailure, copy.Status);
		Assert.Equal(exception.Message, copy.Message);
	}

	[Fact]
	public void TdBulkConnection_keeps_its_values()
	{
		SecureString password = new SecureString();
		TdBulkConnection connection = new TdBulkConnection("host", "db", "user", password);
		Assert.Equal("host", connection.Server);
		Assert.Equal("db", connection.Database);
		Assert.Equal("user", connection.Username);
		// The password object is kept by reference, not copied.
		Assert.Same(password, connection.Password);
	}
}
