using System.Text;

namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Parser-side state kept apart from screen drawing. SetInputLog receives the builder that
	/// collects partly parsed escape sequences.
	/// </summary>
	internal interface ITerminalParser
	{
		/// <summary>
		/// Changes terminal options used for the terminal emulation.
		/// </summary>
		Rebex.TerminalEmulation.TerminalOptions Options { get; set; }


		/// <summary>
		/// Gets current mouse tracking mode.
		/// </summary>
		MouseTrackingMode MouseTrackingMode { get; }


		/// <summary>
		/// Gets a value indicating whether the user is not allowed to change the screen size of the screen, 
		/// e.g. using a control sequence.
		/// </summary>
		bool IsScreenSizeLocked { get; }


		/// <summary>
		/// Gets server extensions escape sequences that were proceded during the life-time of this processor.
		/// </summary>
		string ServerExtensions { get; }


		/// <summary>
		/// Sets a inputBuffer log for partially parsed escape sequences.
		/// </summary>
		/// <param name="buffer">Text buffer.</param>
		void SetInputLog( System.Text.StringBuilder buffer );
	}
}
