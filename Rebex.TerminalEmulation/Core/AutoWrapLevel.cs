namespace Rebex.TerminalEmulation.Core
{
    /// <summary>
    /// Specifies the autowrapping level of the printed text.
    /// </summary>
	internal enum AutoWrapLevel
	{
        /// <summary>
		/// No autowrap.
		/// </summary>
		None = 0,


		/// <summary>
		/// Always autowrap.
		/// </summary>
		Low,


		/// <summary>
		/// Autowrap of the <see cref="TextEncodingMode.UTF8"/> text is allowed only.
		/// </summary>
		Normal,


		/// <summary>
		/// Automatic autowrap.
		/// </summary>
		Auto
	}
}
