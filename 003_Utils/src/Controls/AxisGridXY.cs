using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Utils.Controls
{
	// A small square with axes and a thumb at (X, Y), each from -1 to 1 (the center is 0, 0); dragging the thumb sets X and Y.
	public class AxisGridXY : Canvas
	{
		public static readonly DependencyProperty XProperty = DependencyProperty.Register("X", typeof(double), typeof(AxisGridXY),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((AxisGridXY)d).UpdateThumbPosition()));
		public static readonly DependencyProperty YProperty = DependencyProperty.Register("Y", typeof(double), typeof(AxisGridXY),
			new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((AxisGridXY)d).UpdateThumbPosition()));

		public double X { get { return (double)GetValue(XProperty); } set { SetValue(XProperty, value); } }
		public double Y { get { return (double)GetValue(YProperty); } set { SetValue(YProperty, value); } }

		private readonly Thumb thumb = new Thumb { Width = 8, Height = 8 };
		private readonly Line axisX = new Line { Stroke = Brushes.Gray }, axisY = new Line { Stroke = Brushes.Gray };

		public AxisGridXY()
		{
			Width = Height = 48;
			Background = Brushes.White;
			Children.Add(axisX);
			Children.Add(axisY);
			Children.Add(thumb);
			thumb.DragDelta += (s, e) =>
			{
				// Drag deltas are in pixels, and the full width spans two units (-1 to 1), so with
				// a width of 48 a 12-pixel drag adds 0.5. The result is clamped to [-1, 1].
				X = Math.Max(-1, Math.Min(1, X + 2 * e.HorizontalChange / ActualWidth));
				Y = Math.Max(-1, Math.Min(1, Y + 2 * e.VerticalChange / ActualHeight));
			};
			// ActualWidth and ActualHeight are 0 until layout runs, so positions are recomputed
			// whenever the size changes.
			SizeChanged += (s, e) => UpdateThumbPosition();
		}

		// Puts the axes and the thumb where X and Y are in the current size.
		public void UpdateThumbPosition()
		{
			double w = ActualWidth, h = ActualHeight;
			axisX.X1 = 0; axisX.X2 = w; axisX.Y1 = axisX.Y2 = h / 2;
			axisY.Y1 = 0; axisY.Y2 = h; axisY.X1 = axisY.X2 = w / 2;
			// Maps -1..1 onto 0..w and centres the thumb on that point: X = 0 and w = 48 give 24 -
			// 4 = 20.
			SetLeft(thumb, (X + 1) / 2 * w - thumb.Width / 2);
			SetTop(thumb, (Y + 1) / 2 * h - thumb.Height / 2);
		}
	}
}
