namespace Rebex.TerminalEmulation.Core
{
	/// <summary>
	/// Kind of a mouse event.
	/// </summary>
	internal enum MouseEventType
	{
		/// <summary>
		/// A button was pressed.
		/// </summary>
		Pressed = 0,

		/// <summary>
		/// A button was released.
		/// </summary>
		Released = 1,

		/// <summary>
		/// The mouse moved.
		/// </summary>
		Motion = 2,
	}
}
