namespace Utils
{
	// Colors kept as uint are ARGB: 0xAARRGGBB (0xFF000000 - opaque black)
	public static partial class Func
	{
		/// <summary>
		/// Example: 0x80FF0000 gives A=128, R=255, G=0, B=0. The byte casts keep only the low 8
		/// bits of each shift.
		/// </summary>
		public static System.Windows.Media.Color ToColor(this uint argb)
		{
			return System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}

		public static System.Windows.Media.Color ToWpfColor(this uint argb) => ToColor(argb);

		public static uint ToUint(this System.Windows.Media.Color color)
		{
			// This is the reverse of ToColor, so ToUint(ToColor(x)) == x for every x.
			return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
		}

		public static System.Windows.Media.SolidColorBrush ToSolidColorBrush(this uint argb) => new System.Windows.Media.SolidColorBrush(ToColor(argb));

		/// <summary>
		/// The int cast keeps the same bits, and System.Drawing reads them as the same 0xAARRGGBB
		/// layout.
		/// </summary>
		public static System.Drawing.Color ToSystemDrawingColor(this uint argb) => System.Drawing.Color.FromArgb((int)argb);
	}
}
