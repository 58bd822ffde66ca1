namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Specifies the sequences sent by the function keys.
	/// </summary>
	public enum FunctionKeysMode
	{
		/// <summary>
		/// Explicit values keep each mode's number fixed if members are reordered.
		/// </summary>
		CommonExtended = 0,
		Common = 1,
		Linux = 2,
		XtermR6 = 3,
		VT400 = 4,
		VT100Plus = 5,
		Sco = 6,
		CommonAlternative = 7,
		VT52 = 8,
		LinuxAlternative = 9,
		ScoAlternative = 10,
		Wyse60 = 11,
		HpUx = 12,
		Pick = 13
	}
}
