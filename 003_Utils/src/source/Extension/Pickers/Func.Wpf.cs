using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Utils
{
	// WPF helpers of Func: colors as 0xAARRGGBB, visual/logical tree search, text measuring.
	public static partial class Func
	{
		public static Color ToColor(uint argb)
		{
			return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
		}

		public static uint ToUint(Color c)
		{
			return ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;
		}

		public static SolidColorBrush ToSolidColorBrush(uint argb)
		{
			return new SolidColorBrush(ToColor(argb));
		}

		// First element under obj (depth first, obj excluded) that matches.
		public static DependencyObject FindVisualChild(this DependencyObject obj, Func<DependencyObject, bool> match)
		{
			if (obj == null)
				return null;
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
			{
				var child = VisualTreeHelper.GetChild(obj, i);
				if (match(child))
					return child;
				var found = FindVisualChild(child, match);
				if (found != null)
					return found;
			}
			return null;
		}

		public static DependencyObject FindVisualAncestor(this DependencyObject obj, Func<DependencyObject, bool> match)
		{
			for (var p = obj == null ? null : VisualTreeHelper.GetParent(obj); p != null; p = VisualTreeHelper.GetParent(p))
				if (match(p))
					return p;
			return null;
		}

		public static DependencyObject FindLogicalAncestor(this DependencyObject obj, Func<DependencyObject, bool> match)
		{
			for (var p = obj == null ? null : LogicalTreeHelper.GetParent(obj); p != null; p = LogicalTreeHelper.GetParent(p))
				if (match(p))
					return p;
			return null;
		}

		// Size of text drawn with the font of the given TextBlock.
		public static Size GetTextSize(TextBlock tb, string text)
		{
			var ft = new FormattedText(text, CultureInfo.CurrentCulture, tb.FlowDirection,
				new Typeface(tb.FontFamily, tb.FontStyle, tb.FontWeight, tb.FontStretch), tb.FontSize, Brushes.Black);
			return new Size(ft.Width, ft.Height);
		}

		// Lets the dispatcher run what is queued before going on.
		public static void DoEvents()
		{
			Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
		}

		// Loads the whole file so it is not kept open.
		public static BitmapImage BitmapImageFromFile(string path)
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			bmp.StreamSource = new MemoryStream(File.ReadAllBytes(path));
			bmp.EndInit();
			return bmp;
		}

		// Replaces the selection with text as one undo step and puts the caret after it.
		public static void InsertTextAtCursorPosUndoable(this TextBox tb, string text)
		{
			tb.SelectedText = text;
			tb.CaretIndex = tb.SelectionStart + tb.SelectionLength;
			tb.SelectionLength = 0;
		}

		public static IntPtr GetWindowHandle(this Window window)
		{
			return new WindowInteropHelper(window).Handle;
		}
	}
}
