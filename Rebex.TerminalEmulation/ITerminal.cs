using Rebex.TerminalEmulation.Core;

using System;
using System.IO;
using System.Security.Permissions;
using System.Drawing;

namespace Rebex.TerminalEmulation
{
	/// <summary>
    /// Represents a virtual terminal.
	/// </summary>
	public interface ITerminal : IDisposable
	{
        #region Events


		/// <summary>
		/// Occurs when the positions on the screen moves because the remote terminal was resized.
		/// </summary>
		event RemoteResizeEventHandler RemoteResize;


		/// <summary>
		/// Occurs when the server requests some action.
		/// </summary>
		event ActionRequestEventHandler ActionRequested;

		#endregion


		#region Properties

		/// <summary>
		/// Indicates whether the object is disposed.
		/// </summary>
		bool IsDisposed { get; }


		/// <summary>
		/// Gets the width and height of a text character in the terminal. (read-only)
		/// </summary>
		Size CellSize { get; }


		/// <summary>
		/// Gets the screen buffer. (read-only)
		/// </summary>
		TerminalScreen Screen { get; }


		/// <summary>
		/// Gets or sets the screen font.
		/// </summary>
		TerminalFont TerminalFont { get; set; }


		/// <summary>
		/// Gets or sets colors used for rendering.
		/// </summary>
		/// <seealso cref="TerminalPalette"/>
		TerminalPalette Palette { get; set; }


		/// <summary>
		/// Gets or sets terminal options.
		/// </summary>
		/// <seealso cref="TerminalOptions"/>
		TerminalOptions Options { get; set; }


		/// <summary>
		/// Gets or sets output for the raw socket communication recording.
		/// </summary>
		TextWriter Recorder { get; set; }

		#endregion


		#region Methods

		/// <summary>
		/// Resize the terminal screen.
		/// </summary>
		/// <param name="columns">Width of the screen in columns.</param>
		/// <param name="rows">Height of the screen in rows.</param>
		void SetScreenSize(int columns, int rows);


		/// <summary>
		/// Assigns a connected data channel used for communication with remote host.
		/// </summary>
		/// <param name="factory">Factory that can create a new channel with given parameters.</param>
		void Bind(IShellChannelFactory factory);

		/// <summary>
		/// Releases the established connection.
		/// </summary>
		void Unbind();


		/// <summary>
		/// Sends the specified console-key to the remote terminal.
		/// </summary>
		/// <param name="key">Console-key.</param>
		/// <exception cref="TerminalException"></exception>
		void SendToServer(ConsoleKeyInfo key);


		/// <summary>
		/// Sends the specified function-key and specified modifier to the remote terminal.
		/// </summary>
		/// <param name="key">Function-key.</param>
		/// <param name="modifiers">Key modifier (SHIFT, ALT, CTRL).</param>
		/// <exception cref="TerminalException"></exception>
		void SendToServer(FunctionKey key, ConsoleModifiers modifiers);


		/// <summary>
		/// Sends the specified function-key to the remote terminal.
		/// </summary>
		/// <param name="key">Function-key.</param>
		/// <exception cref="TerminalException"></exception>
		void SendToServer(FunctionKey key);


		/// <summary>
		/// Sends the specified text to the remote terminal.
		/// </summary>
		/// <param name="text">Text to send.</param>
		/// <exception cref="TerminalException"></exception>
		void SendToServer(string text);


		/// <summary>
		/// Saves a screen of the terminal using the specified format to a file.
		/// </summary>
		/// <param name="path">The path to the captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		/// <exception cref="TerminalException"></exception>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		void Save(string path, TerminalCaptureFormat format);


		/// <summary>
		/// Saves a screen of the terminal using the specified format to a file.
		/// </summary>
		/// <param name="output">The captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		/// <exception cref="TerminalException"></exception>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		void Save(Stream output, TerminalCaptureFormat format);


		/// <summary>
		/// Saves a screen of the terminal using the specified options to a stream.
		/// </summary>
		/// <param name="path">The path to the captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		/// <param name="options">The options for the screen.</param>
		/// <exception cref="TerminalException"></exception>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		void Save(string path, TerminalCaptureFormat format, TerminalCaptureOptions options);


		/// <summary>
		/// Saves a screen of the terminal using the specified options to a stream.
		/// </summary>
		/// <param name="output">The captured screen.</param>
		/// <param name="format">The format for the captured image.</param>
		/// <param name="options">The options for the screen.</param>
		/// <exception cref="TerminalException"></exception>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		void Save(Stream output, TerminalCaptureFormat format, TerminalCaptureOptions options);

		#endregion

	}




}
