using System;

namespace Rebex.TerminalEmulation.Utilities
{
	/// <summary>
	/// Creates the exceptions thrown for invalid arguments.
	/// </summary>
	internal static class ExceptionUtility
	{
		/// <summary>
		/// Returns an <see cref="ArgumentOutOfRangeException"/> for the argument; the caller throws it.
		/// </summary>
		public static ArgumentOutOfRangeException ArgumentOutOfRange(string name, object value, string message)
		{
			return new ArgumentOutOfRangeException(name, value, message);
		}
	}
}
