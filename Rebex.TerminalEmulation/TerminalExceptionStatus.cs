using System;

namespace Rebex.TerminalEmulation
{
	#region TerminalExceptionStatus enum

	/// <summary>
	/// Status of the <see cref="TerminalException"/> object.
	/// </summary>
	/// <seealso cref="TerminalException"/>
	public enum TerminalExceptionStatus
	{
		/// <summary>
		/// An error that cannot be classified into other categories has occurred.
		/// </summary>
		/// <remarks>
		/// This ensures forward compatibility for situations where the underlying
		/// Error Object can provide additional information about the cause of an exception.
		/// </remarks>
		UnclassifiableError,

		/// <summary>
		/// An operation violates the requirements.
		/// </summary>
		OperationFailure,

		/// <summary>
		/// While receiving the notification a problem occurred.
		/// </summary>
		/// <remarks>
		/// An unexpected data was received.
		/// </remarks>
		ReceivingError,

		/// <summary>
		/// Received content is invalid.
		/// </summary>
		/// <remarks>
		/// An unexpected data was received.
		/// </remarks>
		ProcessingError,

		/// <summary>
		/// An operation timed out.
		/// </summary>
		Timeout,

		/// <summary>
		/// The terminal emulation reached an invalid internal state.
		/// </summary>
		InternalErrorTerminalEmulation,
	}
	#endregion
}
