using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Utils.Controls
{
	// A number box: shows Value through FormatString ("{0} minutes"); typed text is read back on Enter or focus loss; Up/Down keys and the wheel step by 1.
	public class DecimalUpDown : TextBox
	{
		/// <summary>
		/// Two-way by default. Every change of Value re-renders Text.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(decimal), typeof(DecimalUpDown),
			new FrameworkPropertyMetadata(0m, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((DecimalUpDown)d).ShowValue()));

		public decimal Value
		{
			get { return (decimal)GetValue(ValueProperty); }
			set { SetValue(ValueProperty, value); }
		}

		public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(DecimalUpDown),
			new PropertyMetadata("{0}", (d, e) => ((DecimalUpDown)d).ShowValue()));

		public string FormatString
		{
			get { return (string)GetValue(FormatStringProperty); }
			set { SetValue(FormatStringProperty, value); }
		}

		/// <summary>
		/// Takes the first number and accepts either '.' or ',' as the decimal mark. Group
		/// separators are not accepted.
		/// </summary>
		private static readonly Regex number = new Regex(@"-?\d+(?:[.,]\d+)?");

		public DecimalUpDown()
		{
			ShowValue();
		}

		private void ShowValue()
		{
			Text = string.Format(CultureInfo.CurrentCulture, string.IsNullOrEmpty(FormatString) ? "{0}" : FormatString, Value);
		}

		// Takes the number typed in the text into Value.
		public void ForceRefreshValue()
		{
			var m = number.Match(Text ?? "");
			var nf = CultureInfo.CurrentCulture.NumberFormat;
			// This is the current culture's grouped form. In en-US, "1,234.5" matches it as
			// 1234.5, while the simple pattern alone would stop at "1,234" and read it as 1.234.
			// The grouped form is used only when both matches start at the same place.
			var grouped = Regex.Match(Text ?? "", @"-?\d{1,3}(?:" + Regex.Escape(nf.NumberGroupSeparator) + @"\d{3})+(?:" + Regex.Escape(nf.NumberDecimalSeparator) + @"\d+)?");
			if (m.Success && grouped.Success && grouped.Index == m.Index && decimal.TryParse(grouped.Value, NumberStyles.Number, CultureInfo.CurrentCulture, out decimal g))
				Value = g;
			else if (m.Success && decimal.TryParse(m.Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v))
				Value = v;
			// Always re-renders, so text that cannot be parsed reverts to the current Value even
			// when Value did not change.
			ShowValue();
		}

		protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
		{
			ForceRefreshValue();
			base.OnLostKeyboardFocus(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
				ForceRefreshValue();
			else if (e.Key == Key.Up || e.Key == Key.Down)
			{
				// Parses any typed text first, so the step applies to what is shown rather than a
				// stale Value.
				ForceRefreshValue();
				Value += e.Key == Key.Up ? 1 : -1;
				e.Handled = true;
			}
			base.OnPreviewKeyDown(e);
		}

		protected override void OnMouseWheel(MouseWheelEventArgs e)
		{
			// The wheel only steps while the box has focus, so scrolling past it leaves the value
			// alone.
			if (IsKeyboardFocusWithin)
			{
				ForceRefreshValue();
				Value += e.Delta > 0 ? 1 : -1;
				e.Handled = true;
			}
			base.OnMouseWheel(e);
		}
	}
}
