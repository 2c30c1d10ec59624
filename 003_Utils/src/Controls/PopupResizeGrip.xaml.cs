/*
 * Lets the user resize the nearest Popup among this control's logical ancestors by dragging
 * thumbs. The thumb's cursor picks the axis, and each drag step adds its distance to the popup's
 * size, clamped to its min and max.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for PopupResizeGrip.xaml.
	/// </summary>
	public partial class PopupResizeGrip : UserControl
	{
		#region Private Fields

		private Popup popup;

		#endregion Private Fields

		#region Public Constructors

		/// <summary>
		/// Initializes the class.
		/// </summary>
		public PopupResizeGrip()
		{
			InitializeComponent();
		}

		#endregion Public Constructors

		#region Private Methods

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			popup = Func.FindLogicalAncestor(this, x => x is Popup) as Popup;
		}

		private void ThumbDragDelta(object sender, DragDeltaEventArgs e)
		{
			if (popup == null)
				return;
			if (sender is Thumb thumb)
			{
				if (thumb.Cursor == System.Windows.Input.Cursors.SizeWE || thumb.Cursor == System.Windows.Input.Cursors.SizeNWSE)
				{
					// An unset width is NaN and would stay NaN after adding the change, so it
					// starts at 200.
					if (double.IsNaN(popup.Width))
						popup.Width = 200.0;
					// Example: width 300, drag +50, MaxWidth 320 gives min(320, max(350,
					// MinWidth)) = 320.
					popup.Width = Math.Min(popup.MaxWidth, Math.Max(popup.Width + e.HorizontalChange, popup.MinWidth));
				}
				// SizeNWSE thumbs pass both checks, so they resize both axes.
				if (thumb.Cursor == System.Windows.Input.Cursors.SizeNS || thumb.Cursor == System.Windows.Input.Cursors.SizeNWSE)
				{
					if (double.IsNaN(popup.Height))
						popup.Height = 200.0;
					popup.Height = Math.Min(popup.MaxHeight, Math.Max(popup.Height + e.VerticalChange, popup.MinHeight));
				}
			}
		}

		#endregion Private Methods
	}
}
