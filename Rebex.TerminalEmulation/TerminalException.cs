using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The exception that is thrown when
	/// an error ocurres within <see cref="Rebex.TerminalEmulation.TerminalEmulator">TerminalEmulator</see> class methods.
	/// </summary>
	[Serializable]
	public class TerminalException : Exception
	{
		/// <summary>
		/// Status is kept through serialization under the key "status".
		/// </summary>
		private readonly TerminalExceptionStatus _status;

		/// <summary>
		/// Gets the <see cref="TerminalExceptionStatus">exception status code</see>.
		/// </summary>
		public TerminalExceptionStatus Status
		{
			get { return this._status; }
		}

		/// <devdoc>
		///    <para>
		///       Creates a new instance of the 
		/// <see cref='Rebex.TerminalEmulation.TerminalException'/> 
		///       class with serialized data.
		///    </para>
		/// </devdoc>
		protected TerminalException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			if (info == null)
				throw new ArgumentNullException("info");
			// The status must have been written by GetObjectData; if the key is absent,
			// construction fails.
			this._status = (TerminalExceptionStatus) info.GetValue("status", typeof(TerminalExceptionStatus));
		}

		/// <summary>
		/// Gets serialization data.
		/// </summary>
		/// <param name="info"><see cref="SerializationInfo"/> serialization data</param>
		/// <param name="context">a <see cref="StreamingContext"/> that indicates the source and destination of the serialized stream</param>
		[SecurityPermission(SecurityAction.Demand, SerializationFormatter=true)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null) {
				throw new ArgumentNullException("info");
			}

			// Base data is written first, then the status, matching the order used by the
			// serialization constructor.
			base.GetObjectData(info, context);
			info.AddValue("status", this._status);
		}

		internal TerminalException(TerminalExceptionStatus status, string message) : this(status, message, null)
		{
		}

		internal TerminalException(TerminalExceptionStatus status, string message, Exception inner) : base(message, inner)
		{
			this._status = status;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Rebex.TerminalEmulation.TerminalException">TerminalException</see> class.
		/// </summary>
		public TerminalException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Rebex.TerminalEmulation.TerminalException">TerminalException</see> class.
		/// </summary>
		/// <param name="message">error message</param>
		public TerminalException(string message) : base(message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Rebex.TerminalEmulation.TerminalException">TerminalException</see> class.
		/// </summary>
		/// <param name="message">error message</param>
		/// <param name="inner">original exception</param>
		public TerminalException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
