using System;
using Rebex.TerminalEmulation.Utilities;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// The screen buffer of a terminal.
	/// </summary>
	public class TerminalScreen
	{
		private readonly TerminalConsoleBase _console;
		private readonly TerminalProcessor _processor;

		internal TerminalScreen(TerminalConsoleBase console, TerminalProcessor processor)
		{
			_console = console;
			_processor = processor;
		}

		/// <summary>
		/// Returns a copy of the cells of the specified area of the visible screen.
		/// </summary>
		/// <param name="column">The first column of the area.</param>
		/// <param name="row">The first row of the area.</param>
		/// <param name="width">The width of the area in columns.</param>
		/// <param name="height">The height of the area in rows.</param>
		public TerminalScreenRegion GetRegion(int column, int row, int width, int height)
		{
			int columns = _console.Width;
			int rows = _console.Height;
			if (column < 0 || column >= columns)
				throw ExceptionUtility.ArgumentOutOfRange("column", column, "Argument is out of range of valid values.");
			if (row < 0 || row >= rows)
				throw ExceptionUtility.ArgumentOutOfRange("row", row, "Argument is out of range of valid values.");
			if (width < 0 || column + width > columns)
				throw ExceptionUtility.ArgumentOutOfRange("width", width, "Argument is out of range of valid values.");
			if (height < 0 || row + height > rows)
				throw ExceptionUtility.ArgumentOutOfRange("height", height, "Argument is out of range of valid values.");

			TerminalScreenRegion region = new TerminalScreenRegion(width, height);
			TerminalCell[] cells = _console.Cells;
			for (int y = 0; y < height; y++)
				Array.Copy(cells, (row + y) * columns + column, region.Cells, y * width, width);
			return region;
		}
	}
}
