using System.Drawing;
using System.Globalization;
using Rebex.TerminalEmulation.Utilities;

namespace Rebex.TerminalEmulation
{
	/// <summary>
	/// Colors used for rendering, indexed by the 256 color numbers of the terminal: 0-15 are the
	/// ANSI colors in SGR order (normal, then bright), 16-231 a 6x6x6 color cube and 232-255 greys.
	/// </summary>
	public class TerminalPalette
	{
		private readonly Color[] _colors = new Color[256];

		private static readonly int[] _standard = {
			0x000000, 0x800000, 0x008000, 0x808000, 0x000080, 0x800080, 0x008080, 0xC0C0C0,
			0x808080, 0xFF0000, 0x00FF00, 0xFFFF00, 0x0000FF, 0xFF00FF, 0x00FFFF, 0xFFFFFF
		};

		/// <summary>
		/// Gets a new palette with the default ANSI colors.
		/// </summary>
		public static TerminalPalette Ansi
		{
			get { return new TerminalPalette(); }
		}

		/// <summary>
		/// Initializes a new palette with the default ANSI colors.
		/// </summary>
		public TerminalPalette()
		{
			for (int i = 0; i < 16; i++)
				_colors[i] = Color.FromArgb(_standard[i] | unchecked((int)0xFF000000));

			// The cube levels are 0, 95, 135, 175, 215 and 255.
			for (int i = 0; i < 216; i++)
				_colors[16 + i] = Color.FromArgb(CubeLevel(i / 36), CubeLevel(i / 6 % 6), CubeLevel(i % 6));

			for (int i = 0; i < 24; i++)
				_colors[232 + i] = Color.FromArgb(8 + i * 10, 8 + i * 10, 8 + i * 10);
		}

		private static int CubeLevel(int level)
		{
			return level == 0 ? 0 : 55 + level * 40;
		}

		/// <summary>
		/// Gets the color of the specified index (0-255).
		/// </summary>
		public Color GetColor(int index)
		{
			return _colors[index];
		}

		/// <summary>
		/// Sets the color of the specified index (0-255).
		/// </summary>
		public void SetColor(int index, Color color)
		{
			if (index < 0 || index > 255)
				throw ExceptionUtility.ArgumentOutOfRange("index", index, "Argument is out of range of valid values.");
			_colors[index] = color;
		}

		/// <summary>
		/// Returns the SGR parameter text that selects the color index as foreground or background.
		/// </summary>
		internal static string GetSgrParameter(int index, bool foreground)
		{
			if (index < 8)
				return ((foreground ? 30 : 40) + index).ToString(CultureInfo.InvariantCulture);
			if (index < 16)
				return ((foreground ? 90 : 100) + index - 8).ToString(CultureInfo.InvariantCulture);
			return (foreground ? "38;5;" : "48;5;") + index.ToString(CultureInfo.InvariantCulture);
		}
	}
}
