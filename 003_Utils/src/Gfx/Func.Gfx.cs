namespace Utils
{
	// Colors kept as uint are ARGB: 0xAARRGGBB (0xFF000000 - opaque black)
	public static partial class Func
	{
		public static System.Windows.Media.Color ToColor(uint argb)
		{
			return System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}

		public static System.Windows.Media.Color ToWpfColor(uint argb) => ToColor(argb);

		public static uint ToUint(System.Windows.Media.Color color)
		{
			return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
		}

		public static System.Windows.Media.SolidColorBrush ToSolidColorBrush(uint argb) => new System.Windows.Media.SolidColorBrush(ToColor(argb));

		public static System.Drawing.Color ToSystemDrawingColor(uint argb) => System.Drawing.Color.FromArgb((int)argb);

		/// loads the whole file at once, so the file stays free
		public static System.Windows.Media.Imaging.BitmapImage BitmapImageFromFile(string filepath)
		{
			var bmp = new System.Windows.Media.Imaging.BitmapImage();
			bmp.BeginInit();
			bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
			bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
			bmp.UriSource = new System.Uri(filepath);
			bmp.EndInit();
			return bmp;
		}

		/// size of text drawn with the font of the text block
		public static System.Windows.Size GetTextSize(System.Windows.Controls.TextBlock textBlock, string text)
		{
			var ft = new System.Windows.Media.FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, textBlock.FlowDirection,
				new System.Windows.Media.Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
				textBlock.FontSize, System.Windows.Media.Brushes.Black, System.Windows.Media.VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
			return new System.Windows.Size(ft.Width, ft.Height);
		}
	}
}
