using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Utils
{
	// WPF helpers
	public static partial class Func
	{
		/// <summary>Lets the dispatcher of this thread (if it has one) process its pending (UI) work</summary>
		public static void DoEvents()
		{
			// The Invoke is synchronous at Background priority, so it returns only after queued
			// work of higher priority has run. It does nothing on a thread without a dispatcher.
			Dispatcher.FromThread(Thread.CurrentThread)?.Invoke(DispatcherPriority.Background, new Action(delegate { }));
		}

		/// <summary>First element of the visual tree below parent (depth first) that matches</summary>
		public static DependencyObject? FindVisualChild(this DependencyObject parent, Predicate<DependencyObject> match)
		{
			// Pre-order search. Each child is tested before its own descendants, and parent itself
			// is never tested.
			for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
			{
				var child = VisualTreeHelper.GetChild(parent, i);
				if (match(child))
					return child;
				var found = child.FindVisualChild(match);
				if (found != null)
					return found;
			}
			return null;
		}

		public static DependencyObject? FindVisualAncestor(this DependencyObject element, Predicate<DependencyObject> match)
		{
			// Starts at the parent, so element itself is never tested. Returns null at the root.
			for (var p = VisualTreeHelper.GetParent(element); p != null; p = VisualTreeHelper.GetParent(p))
				if (match(p))
					return p;
			return null;
		}

		public static DependencyObject? FindLogicalAncestor(this DependencyObject element, Predicate<DependencyObject> match)
		{
			// Same walk as FindVisualAncestor, but up the logical tree, which can differ from the
			// visual one.
			for (var p = LogicalTreeHelper.GetParent(element); p != null; p = LogicalTreeHelper.GetParent(p))
				if (match(p))
					return p;
			return null;
		}

		/// <summary>Size of the text drawn with the font of the text block</summary>
		public static Size GetTextSize(TextBlock textBlock, string text)
		{
			// The brush has no effect on the size. PixelsPerDip matches the measurement to the
			// monitor DPI of the text block.
			var ft = new FormattedText(text, CultureInfo.CurrentCulture, textBlock.FlowDirection,
				new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch),
				textBlock.FontSize, Brushes.Black, VisualTreeHelper.GetDpi(textBlock).PixelsPerDip);
			return new Size(ft.Width, ft.Height);
		}

		/// <summary>Loads the image fully, so the file is not kept open</summary>
		public static BitmapImage BitmapImageFromFile(string filepath)
		{
			var bmp = new BitmapImage();
			bmp.BeginInit();
			// OnLoad decodes the whole file at EndInit, so the file is not locked afterwards and
			// may be moved or deleted.
			bmp.CacheOption = BitmapCacheOption.OnLoad;
			// A relative path throws here, because the Uri must be absolute.
			bmp.UriSource = new Uri(filepath, UriKind.Absolute);
			bmp.EndInit();
			return bmp;
		}
	}
}
