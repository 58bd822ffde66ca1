/*
 * Binds a virtual terminal to a local interactive shell, types two commands, and waits for their
 * output with Expect, first by plain text and then by regex. It then saves the screen as text,
 * HTML and PNG. Finally it builds a bulk connection from the command-line arguments, falling back
 * to defaults, and prints its settings.
 */
using System;
using System.IO;
using System.Security;
using System.Text.RegularExpressions;
using Rebex.TerminalEmulation;
using Stubs.LocalShell;
using TdParallelTransportApi;

// Binds a terminal to a local /bin/sh (the stand-in for a remote shell), runs two commands and
// saves the screen.
class Program
{
	static void Main(string[] args)
	{
		using (VirtualTerminal terminal = new VirtualTerminal(80, 25))
		{
			// The terminal must be bound before SendToServer, because the keystrokes go to this
			// channel.
			terminal.Bind(new LocalShellChannelFactory("/bin/sh -i"));

			terminal.SendToServer("echo hello from the shell | tr a-z A-Z\n");
			// Waits up to 5000 ms for the upper-cased text from tr and prints what Expect returns.
			Console.WriteLine("Expect string: {0}", terminal.Expect("HELLO FROM THE SHELL", 5000));
			Console.WriteLine("ReceivedData: {0}", terminal.ReceivedData.Trim());

			terminal.SendToServer("printf '\\033[1;31m%s\\033[0m\\n' $(expr 6 \\* 7)\n");
			// Multiline makes ^ and $ match per line, and \r? allows CRLF line ends. Only the bare
			// 42 that expr prints fills a line by itself.
			Match match = terminal.Expect(new Regex(@"^\d+\r?$", RegexOptions.Multiline), 5000);
			Console.WriteLine("Expect regex: {0} -> {1}", match.Success, match.Value.Trim());
			// Gives remaining output up to 500 ms to arrive before the screen is captured.
			terminal.Process(500);

			using (MemoryStream text = new MemoryStream())
			{
				terminal.Save(text, TerminalCaptureFormat.Text);
				Console.WriteLine("Screen:");
				Console.WriteLine(System.Text.Encoding.UTF8.GetString(text.ToArray()).TrimEnd());
			}
			terminal.Save("screen.html", TerminalCaptureFormat.Html);
			terminal.Save("screen.png", TerminalCaptureFormat.Png);
			Console.WriteLine("Saved screen.html and screen.png");
		}

		SecureString password = new SecureString();
		// The password comes from args[3] when at least four arguments are given, and is added to
		// the SecureString one char at a time.
		foreach (char c in (args.Length > 3 ? args[3] : "secret"))
			password.AppendChar(c);
		// Arguments 0 to 2 give server, database and user by position, each with its own default.
		TdBulkConnection connection = new TdBulkConnection(
			args.Length > 0 ? args[0] : "dbhost.example",
			args.Length > 1 ? args[1] : "sales",
			args.Length > 2 ? args[2] : "loader",
			password);
		Console.WriteLine("Bulk connection: server={0} database={1} user={2}", connection.Server, connection.Database, connection.Username);
	}
}
