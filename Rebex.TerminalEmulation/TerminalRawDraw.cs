/*
 * Holds a snapshot of terminal screen cells: TerminalCell carries one character with its colours
 * and attributes, and TerminalScreenRegion stores width × height cells in one row-major array with
 * bounds-checked reads.
 */
using System;

namespace Rebex.TerminalEmulation
{
	[Serializable]
	public struct TerminalCell
	{
		private char _char;
		private int _fore;
		private int _back;
		private ConsoleUnderline _underline;
		private bool _italic;
		private bool _bold;
		private bool _blink;

		public char Character { get { return _char; } set { _char = value; } }
		public int ForeColor { get { return _fore; } set { _fore = value; } }
		public int BackColor { get { return _back; } set { _back = value; } }
		public ConsoleUnderline Underline { get { return _underline; } set { _underline = value; } }
		public bool Italic { get { return _italic; } set { _italic = value; } }
		public bool Bold { get { return _bold; } set { _bold = value; } }

		internal bool Blink
		{ 
			get { return _blink; }
			set { _blink = value; }
		}

		/// <summary>
		/// Returns a <see cref="System.String"></see>
		/// that represents the current <see cref="TerminalCell"/>.
		/// </summary>
		/// <returns>A <see cref="System.String"></see>
		/// that represents the current <see cref="TerminalCell"/>.</returns>
		public override string ToString()
		{
			return _char.ToString();
		}
	}

	[Serializable]
	public class TerminalScreenRegion
	{
		private TerminalCell[] _cells;
		private int _width;
		private int _height;

		internal TerminalCell[] Cells { get { return _cells; } }

		public int Width { get { return _width; } }
		public int Height { get { return _height; } }

		public TerminalCell this[int column, int row]
		{
			get { return GetCell(column, row); }
		}

		/// <summary>
		/// Cells are stored row by row, so with width 80 the cell at column 5, row 2 sits at index
		/// 2 * 80 + 5 = 165; since TerminalCell is a struct, the caller gets a copy and changing it
		/// leaves the region unchanged.
		/// </summary>
		public TerminalCell GetCell(int column, int row)
		{
			CheckPosition(column, row);
			return _cells[row * _width + column];
		}

		/// <summary>
		/// Both indices are checked separately because the flat index alone could land inside the
		/// array for an out-of-range column: column 80, row 0 of an 80-wide region would read the
		/// first cell of row 1.
		/// </summary>
		private void CheckPosition(int column, int row)
		{
			if (column < 0 || column >= _width)
				throw new ArgumentOutOfRangeException("column", column, "Argument is out of range of valid values.");
			if (row < 0 || row >= _height)
				throw new ArgumentOutOfRangeException("row", row, "Argument is out of range of valid values.");
		}

		internal TerminalScreenRegion(int width, int height)
		{
			_width = width;
			_height = height;
			// Cells start zeroed: the character is '\0', both colours are 0, the underline takes
			// its zero value and every flag is false.
			_cells = new TerminalCell[width * height];
		}
	}
}
