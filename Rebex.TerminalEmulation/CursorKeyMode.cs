namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies the mode of the cursor keys.
	/// </summary>
	public enum CursorKeyMode
	{
		/// <summary>
		/// Application mode makes the cursor keys send application sequences instead of normal
		/// ones.
		/// </summary>
		Normal = 0,
		Application = 1
	}
}
