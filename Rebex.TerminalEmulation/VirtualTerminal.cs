using Rebex.TerminalEmulation.Core;
using Rebex.TerminalEmulation.Utilities;
using System;
using System.Drawing;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Permissions;
using System.Diagnostics;
using System.Threading;


namespace Rebex.TerminalEmulation
{

	/// <summary>
	/// Implementation of the <see cref="ITerminal"/> interface for usage in a Windows Forms application.
	/// </summary>
	public sealed class VirtualTerminal : ITerminal
	{

        #region Private members

		/// <summary>
		/// Indicates whether the terminal is disposed and cannot be used.
		/// </summary>
		private bool _disposed = false;


		/// <summary>
		/// Parser of escape sequences which is the core pf the emulation.
		/// </summary>
		private TerminalProcessor _processor;


		/// <summary>
		/// The class that performs the terminal emulation.
		/// </summary>
		private TerminalConsole _console;


		/// <summary>
		/// The current visible screen.
		/// </summary>
		private TerminalScreen _buffer;


		/// <summary>
		/// Text that was received but not processed yet. 
		/// </summary>
		private readonly System.Text.StringBuilder _receivedBuffer;


		/// <summary>
		/// Text received from the last call to <see cref="Process()"/> methods.
		/// </summary>
		private string _receivedData;


		/// <summary>
		/// The connected data channel or null if disconnected.
		/// </summary>
		private ShellChannel _channel;

       
		/// <summary>
		/// The font used for emulating the terminal screen.
		/// </summary>
		private TerminalFont _font;

		
		/// <summary>
		/// The terminal options.
		/// </summary>
		private TerminalOptions _options;


		/// <summary>
		/// For sharing with view class.
		/// </summary>
		class TerminalConsole : TerminalConsoleBase
		{
			/// <summary>
			/// Back reference to the owning terminal, so remote resize and action requests raised
			/// by the console reach the public events.
			/// </summary>
			private VirtualTerminal _window;


			/// <summary>
			/// The window must be non-null; both overrides dereference it without a check.
			/// </summary>
			public TerminalConsole(int width, int height, VirtualTerminal window)
				: base(width, height)
			{
				_window = window;
			}


			protected override void OnRemoteResize(int width, int height)
			{
				// The public event is raised before the base handling, so subscribers see the
				// request before the console applies the new size.
				_window.OnRemoteResize(new RemoteResizeEventArgs(width, height));
				base.OnRemoteResize(width, height);
			}

			protected override void OnRemoteCommand(ActionRequestEventArgs args)
			{
				// The base implementation is not called, so the owning terminal's ActionRequested
				// event is the only handler for remote commands.
				_window.OnActionRequested(args);
			}
		}
		#endregion


		#region Construction

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualTerminal"/> class.
		/// </summary>
		public VirtualTerminal(int columns, int rows)
			: this(columns, rows, 0)
		{ 
		}

        /// <summary>
        /// Shared successful match returned by a plain-text Expect, which has no Regex of its own
        /// to produce one; callers should read only its Success.
        /// </summary>
        Match Success = new Regex("1").Match("1");

		/// <summary>
		/// Initializes a new instance of the <see cref="VirtualTerminal"/> class.
		/// </summary>
		public VirtualTerminal(int columns, int rows, int historyMaxLength)
		{
			// Columns and rows must each be in 1..1023; SetScreenSize applies the same limits.
			if ((columns <= 0) || (columns >= 1024))
				throw ExceptionUtility.ArgumentOutOfRange("columns", columns, "Argument is out of range of valid values.");

			if ((rows <= 0) || (rows >= 1024))
				throw ExceptionUtility.ArgumentOutOfRange("rows", rows, "Argument is out of range of valid values.");

			if (historyMaxLength < 0)
				throw ExceptionUtility.ArgumentOutOfRange("historyMaxLength", historyMaxLength, "Argument is out of range of valid values.");

			// A history longer than 1000 lines is clamped silently rather than rejected.
			if (historyMaxLength > 1000)
				historyMaxLength = 1000;

			// create the objects
			_console = new TerminalConsole(columns, rows, this);
			// The history limit is set before the processor and screen are built on top of this
			// console.
			_console.HistoryMaxLength = historyMaxLength;
			_processor = new TerminalProcessor(_console);
			_buffer = new TerminalScreen(_console, _processor);
			_receivedBuffer = new System.Text.StringBuilder();
			// The processor appends decoded incoming text to this builder; Expect and Process
			// drain it into ReceivedData.
			_processor.SetReceivedDataBuffer(_receivedBuffer);
            
			// apply the default options
			_options = _processor.Options;
			// The console is reset with the processor's own default options so both start from the
			// same settings.
			_console.Reset(_options);

			// apply the default font
			_font = TerminalFont.Default;
		}


		/// <summary>
		/// Check the 'disposed' flag and throws exception if the object is disposed.
		/// </summary>
		private void CheckDisposed()
		{
			if (_disposed)
				throw new ObjectDisposedException("VirtualTerminal");
		}
		#endregion


		#region ITerminal Members

		/// <summary>
		/// Indicates whether this object was disposed.
		/// </summary>
		public bool IsDisposed
		{
			get { return _disposed; }
		}


		/// <summary>
		/// Stops the socket communication and releases all resources used by that terminal.
		/// </summary>
		public void Dispose()
		{
			// A second Dispose skips the release steps, so the console and channel are closed only
			// once.
			if (!_disposed)
			{
				_disposed = true;
				_console.Dispose();

				// release the socket
				if (_channel != null)
				{
					// The processor is detached before the channel is closed so that it no longer
					// polls a closed channel.
					_processor.BindChannel(null);
					_channel.Close();
					_channel = null;
				}
			}

			GC.SuppressFinalize(this); 
		}


		#region Properties

		/// <summary>
		/// Gets the width and height of a text character in the terminal. (read-only)
		/// </summary>
		public System.Drawing.Size CellSize
		{
			get { return new Size(_font.Width, _font.Height); }
		}


		/// <summary>
		/// Gets the screen buffer. (read-only)
		/// </summary>
		public TerminalScreen Screen
		{
			get { return _buffer; }
		}


		/// <summary>
		/// Gets or sets the screen font.
		/// </summary>
		public TerminalFont TerminalFont
		{
			get
			{
				return _font;
			}
			set
			{
				// Null is rejected before the disposed check, so a null value throws
				// ArgumentNullException even after Dispose.
				if (value == null)
					throw new ArgumentNullException("value");

				CheckDisposed();
                
				_font = value;
			}
		}


		/// <summary>
		/// Gets or sets colors used for rendering.
		/// </summary>
		public TerminalPalette Palette
		{
			get
			{
				return _console.Palette;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				CheckDisposed();
				_console.Palette = value;
			}
		}



		/// <summary>
		/// Gets or sets terminal options.
		/// </summary>
		/// <seealso cref="TerminalOptions"/>
		public TerminalOptions Options
		{
			get
			{
				return _options;
			}
			set
			{
				if (value == null)
					throw new ArgumentNullException("value");

				CheckDisposed();

				// Assigning the instance already held is a no-op; any other value is cloned, so
				// later changes to the caller's object have no effect until it is assigned again.
				if (value == _options)
					return;

				_options = value.Clone();
				_processor.Options = _options;
				// Changing options resets the console so the new settings apply to the screen.
				_console.Reset(_options);
			}
		}


		/// <summary>
		/// Gets or sets output for the raw socket communication recording.
		/// </summary>
		public TextWriter Recorder
		{
			get { return _processor.Recorder; }
			set { _processor.Recorder = value; }
		}


		/// <summary>
		/// Gets text received from the last call to <see cref="Process()"/> methods. (read-only)
		/// </summary>
		public string ReceivedData
		{
			get { return _receivedData; }
		}

		#endregion


		#region Methods

		/// <summary>
		/// Resize the terminal screen.
		/// </summary>
		/// <param name="columns">Width of the screen in columns.</param>
		/// <param name="rows">Height of the screen in rows.</param>
		public void SetScreenSize(int columns, int rows)
		{
			if ((columns <= 0) || (columns >= 1024))
				throw ExceptionUtility.ArgumentOutOfRange("columns", columns, "Argument is out of range of valid values.");

			if ((rows <= 0) || (rows >= 1024))
				throw ExceptionUtility.ArgumentOutOfRange("rows", rows, "Argument is out of range of valid values.");

			CheckDisposed();
			_console.Resize(columns, rows);
		}


		/// <summary>
		/// Assigns a connected data channel used for communication with remote host.
		/// </summary>
		/// <param name="factory">Factory that can create a new channel with given parameters.</param>
		public void Bind(IShellChannelFactory factory)
		{
			if (factory == null)
				throw new ArgumentNullException("factory");

			CheckDisposed();

			// Only one channel may be bound at a time; Unbind must be called before binding again.
			if (_channel != null)
			{
				throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "The terminal is already bound to a channel.");
			}

			// The channel is created with the current screen size, so a resize done before Bind is
			// what the remote side sees first.
			_channel = factory.CreateShellChannel(_options, _console.Width, _console.Height);
			_processor.BindChannel(_channel);
		}

		/// <summary>
		/// Releases the established connection.
		/// </summary>
		public void Unbind()
		{
			CheckDisposed();
			if (_channel != null)
			{
				_processor.BindChannel(null);
				_channel.Close();
				_channel = null;
			}
		}


		/// <summary>
		/// Tries to find the specified text in the received data. 
		/// </summary>
		/// <param name="response">The text.</param>
		/// <param name="maximumWaitTime">Maximum wait time (milliseconds).</param>
		/// <returns>false if the specified text was not found in the received data.</returns>
		public bool Expect(string response, int maximumWaitTime)
		{
			if (response == null)
				throw new ArgumentNullException("response");

			// The plain-text overload returns only a success flag because its match is the shared
			// object, not a real match on the received data.
			return ExpectPrivate(response, null, maximumWaitTime).Success;
		}


		/// <summary>
		/// Tries to match the regular expression pattern to the received data. 
		/// </summary>
		/// <param name="pattern">The regular expression pattern to match.</param>
		/// <param name="maximumWaitTime">Maximum wait time (milliseconds).</param>
		/// <returns>An empty match if the regular expression does not match the received data. If the regular expression matched the received data, pattern match object is returned.</returns>
		public Match Expect(Regex pattern, int maximumWaitTime)
		{
			if (pattern == null)
				throw new ArgumentNullException("pattern");

			return ExpectPrivate(null, pattern, maximumWaitTime);
		}


		/// <summary>
		/// Waits for a text or regular expression.
		/// </summary>
		/// <param name="text">Text to expect.</param>
		/// <param name="pattern">Regular expression.</param>
		/// <param name="maximumWaitTime">Maximum time (milliseconds) to wait for data.</param>
		/// <returns>Regular expression match.</returns>
		private Match ExpectPrivate(string text, Regex pattern, int maximumWaitTime)
		{
			CheckDisposed();
			// Each Expect starts with empty ReceivedData; text received before the call is still
			// waiting in the received buffer and is checked first.
			_receivedData = string.Empty;

			// Data already buffered is checked before any polling, so an immediate match needs no
			// wait even when the channel is unbound.
			Match match = ExpectPrivate(text, pattern, false);
			if (match.Success)
				return match;

			// With no channel nothing more can arrive, so an unmatched search fails at once.
			if (_channel == null)
				return Match.Empty;

			// validate the maximum wait time
			if (maximumWaitTime < 0)
				maximumWaitTime = 0;

			// enable waiting for data
			int stopTime = Environment.TickCount + maximumWaitTime;

			// process the data
			do
			{
				// The remaining time is recomputed on each pass so repeated polls never exceed the
				// total budget; TickCount subtraction keeps this correct across its wraparound.
				int currentWaitTime = stopTime - Environment.TickCount;
				int result = _processor.Poll(currentWaitTime);

				// handle the polling result
				if (result <= 0)
				{
					// A negative poll result means the channel was closed; the terminal unbinds
					// itself without calling Close.
					if (result < 0)
					{
						// socket closed
						_channel = null;
						_processor.BindChannel(null);
					}

					// Both timeout and disconnect return an empty match; only ReceivedData shows
					// what arrived.
					return Match.Empty;
				}


				// proceed the response
				_processor.Process();

				// match
				match = ExpectPrivate(text, pattern, true);
			}

			while (!match.Success);
			return match;
		}


		/// <summary>
		/// Looks for a text or regular expression in the received data.
		/// </summary>
		/// <param name="text">The text.</param>
		/// <param name="pattern">The regular expression pattern.</param>
		/// <param name="partial">The data is still a part of incoming data.</param>
		/// <returns>Regular expression match.</returns>
		private Match ExpectPrivate(string text, Regex pattern, bool partial)
		{
			// append the received data
			if (_receivedBuffer.Length > 0)
			{
				_receivedData += _receivedBuffer.ToString();
				_receivedBuffer.Length = 0;
			}
			else
			{
				// While waiting, a pass with no new text cannot change the result, so the search
				// is skipped.
				if (partial)
					return Match.Empty;
			}

			int index, matchLength;

			// match text
			if (text != null)
			{
				// This uses the culture-sensitive IndexOf overload.
				index = _receivedData.IndexOf(text);
				if (index >= 0)
				{
					// matchLength is the end of the match, not its length: "ab" found at 3 in
					// "xyzabq" gives 5.
					matchLength = index + text.Length;

					// make the _received data shorter if needed
					if (matchLength < _receivedData.Length)
					{
						// Text after the match is pushed back into the received buffer so the next
						// Expect or Process sees it; ReceivedData ends right after the match.
						_receivedBuffer.Append(_receivedData.Substring(matchLength));
						_receivedData = _receivedData.Remove(matchLength);
					}
                    
					// return success match
					return Success;
				}

				return Match.Empty;
			}

			// match regex
			Match match = pattern.Match(_receivedData);
            
			if (match.Success)
			{
				// make the _received data shorter if needed
				int len = match.Index + match.Length;
				// Same trimming as for plain text: anything after the regex match stays buffered
				// for the next call.
				if (len < _receivedData.Length)
				{
					_receivedBuffer.Append(_receivedData.Substring(len));
					_receivedData = _receivedData.Remove(len);
				}
			}
			
			return match;
		}


		/// <summary>
		/// Process remote output. This method is a connection between the command sending, see <see cref="DataReceived"/> and virtual terminal.
		/// </summary>
		/// <param name="maximumWaitTime">Maximum wait time (milliseconds) for the data.</param>
		/// <returns>Result of processing.</returns>
		public TerminalState Process(int maximumWaitTime)
		{
			CheckDisposed();
			// ReceivedData holds only the text from this call; it is cleared even when the
			// terminal is disconnected.
			_receivedData = string.Empty;

			if (_channel == null)
				return TerminalState.Disconnected;

			int result = _processor.Poll(maximumWaitTime);

			// data arrived
			if (result > 0)
			{
				_processor.Process();

				// All buffered text is moved to ReceivedData, including any left over by a
				// previous Expect.
				if (_receivedBuffer.Length > 0)
				{
					_receivedData += _receivedBuffer.ToString();
					_receivedBuffer.Length = 0;
				}

				return TerminalState.DataReceived;
			}

			// connection closed
			if (result < 0)
			{
				_channel = null;
				_processor.BindChannel(null);
				return TerminalState.Disconnected;
			}

			// no data available
			Thread.Sleep(10);
			return TerminalState.NoDataAvailable;
		}

		/// <summary>
		/// Process remote output. The wait time is limited to one hour.
		/// </summary>
		/// <param name="maximumWaitTime">Maximum wait time for the data.</param>
		/// <returns>Result of processing.</returns>
		public TerminalState Process(TimeSpan maximumWaitTime)
		{
			double totalMilliseconds = maximumWaitTime.TotalMilliseconds;
			int milliSeconds;

			// Wait times are clamped to 0..3600000 ms (one hour) so that the int conversion cannot
			// overflow.
			if (totalMilliseconds >= 3600000)
				milliSeconds = 3600000;
			else if (totalMilliseconds <= 0)
				milliSeconds = 0;
			else
				milliSeconds = (int)totalMilliseconds;

			return Process(milliSeconds);
		}

		/// <summary>
		/// Process remote output without waiting for the data.
		/// </summary>
		/// <returns>Result of processing.</returns>
		public TerminalState Process()
		{
			return Process(0);
		}


		/// <summary>
		/// Sends the specified console-key to the remote terminal.
		/// </summary>
		/// <param name="key">Console-key.</param>
		public void SendToServer(ConsoleKeyInfo key)
		{
			CheckDisposed();

            if (_channel == null)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send data because the terminal is not bound to a channel.");
            }
            // Sending requires both a bound channel and a live connection; each case throws its
            // own TerminalException.
            if (!_channel.Connected)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send data because the underlying channel is not connected.");
            }
            _processor.Send(key);
		}


		/// <summary>
		/// Sends the specified function-key and specified modifier to the remote terminal.
		/// </summary>
		/// <param name="key">Function-key.</param>
		/// <param name="modifiers">Key modifier (SHIFT, ALT, CTRL).</param>
		public void SendToServer(FunctionKey key, ConsoleModifiers modifiers)
		{
			// A function key is sent as a ConsoleKeyInfo with no character; the FunctionKey values
			// match the ConsoleKey codes of the same keys.
			SendToServer(new ConsoleKeyInfo(
				'\0',
				(ConsoleKey)key,
				(modifiers & ConsoleModifiers.Shift) == ConsoleModifiers.Shift,
				(modifiers & ConsoleModifiers.Alt) == ConsoleModifiers.Alt,
				(modifiers & ConsoleModifiers.Control) == ConsoleModifiers.Control));
		}


		/// <summary>
		/// Sends the specified function-key to the remote terminal.
		/// </summary>
		/// <param name="key">Function-key.</param>
		public void SendToServer(FunctionKey key)
		{
			SendToServer(key, 0);
		}



		/// <summary>
		/// Sends the specified text to the remote terminal.
		/// </summary>
		/// <param name="text">Text to send.</param>
		public void SendToServer(string text)
		{
			if (text == null)
				throw new ArgumentNullException("text");

			CheckDisposed();

            if (_channel == null)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send data because the terminal is not bound to a channel.");
            }
            if (!_channel.Connected)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send data because the underlying channel is not connected.");
            }
            _processor.Send(text);
		}


		/// <summary>
		/// Writes the specified data to the remote terminal.
		/// </summary>
		/// <param name="data">The byte array containing the data to write.</param>
		/// <param name="offset">The zero-based byte offset in buffer at which to begin writing.</param>
		/// <param name="count">The number of bytes to write.</param>
		public void SendToServer(byte[] data, int offset, int count)
		{
			if (data == null)
				throw new ArgumentNullException("data");

			if (offset < 0)
				throw new ArgumentOutOfRangeException("offset");

			if (count < 0)
				throw new ArgumentOutOfRangeException("count");

			// The sum can overflow for very large offset and count values and then pass this
			// check.
			if (offset + count > data.Length)
				throw new ArgumentException("The sum of offset and count is larger than the buffer length.");

			CheckDisposed();

            if (_channel == null)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send data because the terminal is not bound to a channel.");
            }
            if (!_channel.Connected)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send data because the underlying channel is not connected.");
            }
            
            // Raw bytes go straight to the channel and skip the processor's key translation.
            _channel.Send(data, offset, count);
		}

		/// <summary>
		/// Sends a break to the remote terminal.
		/// </summary>
		/// <param name="breakLength">Length of the break.</param>
		public void SendBreak(int breakLength)
		{
			CheckDisposed();

            if (_channel == null)
            {
                throw new TerminalException(
                    TerminalExceptionStatus.OperationFailure,
                    "Cannot send a break because the terminal is not bound to a channel.");
            }
			_channel.SendBreak(breakLength);
		}


		/// <summary>
		/// Saves a screen of the terminal using the specified options to a stream.
		/// </summary>
		/// <param name="output">The captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		/// <param name="options">The options for the screen.</param>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public void Save(Stream output, TerminalCaptureFormat format, TerminalCaptureOptions options)
		{
			if (output == null)
				throw new ArgumentNullException("output");

			CheckDisposed();
			// Only the main screen buffer is captured.
			_console.SaveConsoleToStream(output, format, options, _font, BufferType.Buffer);
		}


		/// <summary>
		/// Saves a screen of the terminal using the specified options to a stream.
		/// </summary>
		/// <param name="path">The path to the captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		/// <param name="options">The options for the screen.</param>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public void Save(string path, TerminalCaptureFormat format, TerminalCaptureOptions options)
		{
			if (path == null)
				throw new ArgumentNullException("path");

			CheckDisposed();

			// The file is created or overwritten before capturing; a failed capture may leave it
			// partly written.
			using (Stream output = File.Create(path))
				Save(output, format, options);
		}


		/// <summary>
		/// Saves a screen of the terminal using the specified format to a file.
		/// </summary>
		/// <param name="output">The path to the captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public void Save(Stream output, TerminalCaptureFormat format)
		{
			Save(output, format, TerminalCaptureOptions.None);
		}


		/// <summary>
		/// Saves a screen of the terminal using the specified format to a file.
		/// </summary>
		/// <param name="path">The path to the captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public void Save(string path, TerminalCaptureFormat format)
		{
			Save(path, format, TerminalCaptureOptions.None);
		}
		#endregion


		#region Events

		/// <summary>
		/// Occurs when the positions on the screen moves because the remote terminal was resized.
		/// </summary>
		public event RemoteResizeEventHandler RemoteResize;

		/// <summary>
		/// Raises the <see cref="RemoteResize"/> event.
		/// </summary>
		private void OnRemoteResize(RemoteResizeEventArgs e)
		{
			// The handler is copied to a local so that an unsubscribe on another thread between
			// the check and the call cannot cause a null call.
			RemoteResizeEventHandler handler = RemoteResize;
			if (handler != null)
				handler(this, e);
		}


		/// <summary>
		/// Occurs when the server requests some action.
		/// </summary>
		public event ActionRequestEventHandler ActionRequested;

		/// <summary>
		/// Raises the <see cref="ActionRequested"/> event.
		/// </summary>
		private void OnActionRequested(ActionRequestEventArgs e)
		{
			ActionRequestEventHandler handler = ActionRequested;
			if (handler != null)
				handler(this, e);
		}


		/// <summary>
		/// Occurs when data is received from server and is ready for processing.
		/// </summary>
		/// <remarks>
		/// This event is only way for obtaining single incoming commands from remote server.
		/// </remarks>
		public event DataReceivedEventHandler DataReceived
		{
			// Subscriptions are forwarded to the processor, so the handlers are stored there and
			// not on this terminal.
			add { _processor.DataReceived += value; }
			remove { _processor.DataReceived -= value; }
		}

		#endregion

		#endregion
	}




}
