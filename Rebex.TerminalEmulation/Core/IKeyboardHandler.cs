using System;
using System.Windows.Forms;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Keyboard handler.
	/// </summary>
	internal interface IKeyboardHandler
	{
		/// <summary>
		/// The translations depend on these options, so changing them changes the sequences
		/// produced for the same key.
		/// </summary>
		Rebex.TerminalEmulation.TerminalOptions Options { get; set; }


		/// <summary>
		/// Creates a string with escape sequence prepared for sending to the server
		/// from .NET key-code.
		/// </summary>
		/// <param name="key">.Net key-code.</param>
		string TranslateKey(ConsoleKeyInfo key);


		/// <summary>
		/// Creates a string with escape sequence prepared for sending to the server
		/// from .NET key-code.
		/// </summary>
		/// <param name="key">.Net key-code.</param>
		string TranslateKey(string key);
	}
}
