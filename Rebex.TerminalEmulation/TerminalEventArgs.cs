/*
 * Carries the data the terminal passes to its event handlers: a requested action with optional
 * text and two numbers, a remote resize to a column and row count, an error wrapped with a Handled
 * flag, and received data in raw and stripped form. Most values are read-only and set by internal
 * constructors, while the resize sizes and the inherited Handled flag can be changed.
 */
using System;
using System.ComponentModel;

namespace Rebex.TerminalEmulation
{
	[Serializable]
	public class ActionRequestEventArgs : EventArgs
	{
		private RequestedAction _action;
		private string _text;
		private int _number;
		private int _number2;

		public RequestedAction Action { get { return _action; } }
		public string Text { get { return _text; } }
		public int Number { get { return _number; } }
		public int Number2 { get { return _number2; } }

		/// <summary>
		/// Text stays null and both numbers stay zero when only the action is given; the other
		/// constructors chain here so the action is always stored first.
		/// </summary>
		internal ActionRequestEventArgs(RequestedAction action)
		{
			_action = action;
		}

		internal ActionRequestEventArgs(RequestedAction action, string text) : this(action)
		{
			_text = text;
		}

		internal ActionRequestEventArgs(RequestedAction action, string text, int number, int number2) : this(action)
		{
			_text = text;
			_number = number;
			_number2 = number2;
		}
	}

	[Serializable]
	public class RemoteResizeEventArgs : EventArgs
	{
		private int _columns;
		private int _rows;

		public int Columns
		{
			get { return _columns; }
			set { _columns = value; }
		}

		public int Rows
		{
			get { return _rows; }
			set { _rows = value; }
		}

		public RemoteResizeEventArgs(int columns, int rows)
		{
			this._columns = columns;
			this._rows = rows;
		}
	}

	[Serializable]
	public class ErrorEventArgs : HandledEventArgs
	{
		private Exception _exception;

		public Exception Exception{ get { return _exception; } }

		public ErrorEventArgs (Exception exception) : this(exception, false) 
		{
		}

		/// <summary>
		/// The one-argument constructor passes false, so an error starts unhandled unless the
		/// caller chooses otherwise.
		/// </summary>
		public ErrorEventArgs (Exception exception, bool defaultHandledValue)
		{
			_exception = exception;
			Handled = defaultHandledValue;
		}
	}


	[Serializable]
	public class DataReceivedEventArgs : EventArgs
	{
		private string _rawData;
		private string _strippedData;

		public string RawData { get { return _rawData; } }
		public string StrippedData { get { return _strippedData; } }

		internal DataReceivedEventArgs(string rawData, string strippedData)
		{
			_rawData = rawData;
			_strippedData = strippedData;
		}
	}
}
