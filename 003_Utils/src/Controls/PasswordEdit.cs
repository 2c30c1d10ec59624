using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Utils.Controls
{
	/// <summary>
	/// A password edit control that allows toggling clear text in place of the password field.
	/// </summary>
	public class PasswordEdit : TextBox
	{
		#region Private Fields

		/// <summary>
		/// _psw and _txt show the same value and only one is visible at a time. This control's own
		/// Text holds the clear value.
		/// </summary>
		private Button _btn;
		private PasswordBox _psw;
		private TextBox _txt;

		#endregion Private Fields

		#region Public Properties

		/// <summary>
		/// Gets or sets the fill color of the icon in visible state.
		/// </summary>
		public SolidColorBrush IconFill
		{
			get { return (SolidColorBrush)GetValue(IconFillProperty); }
			set { SetValue(IconFillProperty, value); }
		}
		public static readonly DependencyProperty IconFillProperty =
			DependencyProperty.Register
			(
				"IconFill",
				typeof(SolidColorBrush),
				typeof(PasswordEdit),
				new PropertyMetadata(Brushes.Green)
			);

		/// <summary>
		/// Gets or sets the fill color of the icon in hot state.
		/// </summary>
		public SolidColorBrush IconFillHot
		{
			get { return (SolidColorBrush)GetValue(IconFillHotProperty); }
			set { SetValue(IconFillHotProperty, value); }
		}

		public static readonly DependencyProperty IconFillHotProperty =
			DependencyProperty.Register
			(
				"IconFillHot",
				typeof(SolidColorBrush),
				typeof(PasswordEdit),
				new PropertyMetadata(Brushes.Red)
			);

		/// <summary>
		/// Gets or sets the fill color of the icon in disabled state.
		/// </summary>
		public SolidColorBrush IconFillDisabled
		{
			get { return (SolidColorBrush)GetValue(IconFillDisabledProperty); }
			set { SetValue(IconFillDisabledProperty, value); }
		}

		public static readonly DependencyProperty IconFillDisabledProperty =
			DependencyProperty.Register
			(
				"IconFillDisabled",
				typeof(SolidColorBrush),
				typeof(PasswordEdit),
				new PropertyMetadata(Brushes.Gray)
			);

		/// <summary>
		/// Gets or sets the image path of the closed eye
		/// </summary>
		public Geometry CloseIconPathData
		{
			get { return (Geometry)GetValue(CloseIconPathDataProperty); }
			set { SetValue(CloseIconPathDataProperty, value); }
		}

		public static readonly DependencyProperty CloseIconPathDataProperty =
			DependencyProperty.Register
			(
				"CloseIconPathData",
				typeof(Geometry),
				typeof(PasswordEdit),
				new PropertyMetadata(new RectangleGeometry(new Rect(0, 0, 16.0, 16.0)))
			);

		/// <summary>
		/// Gets or sets the image path of the open eye
		/// </summary>
		public Geometry OpenIconPathData
		{
			get { return (Geometry)GetValue(OpenIconPathDataProperty); }
			set { SetValue(OpenIconPathDataProperty, value); }
		}

		public static readonly DependencyProperty OpenIconPathDataProperty =
			DependencyProperty.Register
			(
				"OpenIconPathData",
				typeof(Geometry),
				typeof(PasswordEdit),
				new PropertyMetadata(new RectangleGeometry(new Rect(0, 0, 16.0, 16.0)))
			);

		/// <summary>
		/// Gets or sets the width / height ratio for the eye button.
		/// </summary>
		public double IconXYRatio
		{
			get { return (double)GetValue(IconXYRatioProperty); }
			set { SetValue(IconXYRatioProperty, value); }
		}

		public static readonly DependencyProperty IconXYRatioProperty =
			DependencyProperty.Register
			(
				"IconXYRatio",
				typeof(double),
				typeof(PasswordEdit),
				new PropertyMetadata(1.0)
			);

		/// <summary>
		/// Gets or sets left padding of the text.
		/// </summary>
		public double TextLeftPadding
		{
			get { return (double)GetValue(TextLeftPaddingProperty); }
			set { SetValue(TextLeftPaddingProperty, value); }
		}

		public static readonly DependencyProperty TextLeftPaddingProperty =
			DependencyProperty.Register
			(
				"TextLeftPadding",
				typeof(double),
				typeof(PasswordEdit),
				new PropertyMetadata(0.0 )
			);

		/// <summary>
		/// Gets or sets vertical padding of the eye button
		/// </summary>
		public double IconVertPadding
		{
			get { return (double)GetValue(IconVertPaddingProperty); }
			set { SetValue(IconVertPaddingProperty, value); }
		}

		public static readonly DependencyProperty IconVertPaddingProperty =
			DependencyProperty.Register
			(
				"IconVertPadding",
				typeof(double),
				typeof(PasswordEdit),
				new PropertyMetadata(3.0)
			);

		/// <summary>
		/// Gets or sets right padding of the eye button
		/// </summary>
		public double IconRightPadding
		{
			get { return (double)GetValue(IconRightPaddingProperty); }
			set { SetValue(IconRightPaddingProperty, value); }
		}

		public static readonly DependencyProperty IconRightPaddingProperty =
			DependencyProperty.Register
			(
				"IconRightPadding",
				typeof(double),
				typeof(PasswordEdit),
				new PropertyMetadata(3.0)
			);

		/// <summary>
		/// Gets or sets the event handler executed when the password changes.
		/// </summary>
		public RoutedEventHandler PasswordChanged
		{
			get { return (RoutedEventHandler)GetValue(PasswordProperty); }
			set { SetValue(PasswordProperty, value); }
		}

		/// <summary>
		/// Registered under the name "Password" but holds a handler, not a password. OnTextChanged
		/// invokes it with null event args.
		/// </summary>
		public static readonly DependencyProperty PasswordProperty =
			DependencyProperty.Register
			(
				"Password",
				typeof(RoutedEventHandler),
				typeof(PasswordEdit),
				new PropertyMetadata()
			);

		#endregion Public Properties

		#region Private Methods

		private void Eye_Click(object sender, RoutedEventArgs e)
		{
			// Switching to clear text: Text is filled from the password box before the boxes swap
			// visibility, and the caret is moved to the end.
			if (_psw.Visibility == Visibility.Visible)
			{
				Resources["IconPathData"] = Resources["OpenIconPathData"];
				Text = _psw.Password;
				_psw.Visibility = Visibility.Collapsed;
				_txt.Visibility = Visibility.Visible;
				_txt.CaretIndex = Text.Length;
				_txt.Focus();
			}
			else
			{
				Resources["IconPathData"] = Resources["CloseIconPathData"];
				_psw.Password = Text;
				_psw.Visibility = Visibility.Visible;
				_txt.Visibility = Visibility.Collapsed;
				// PasswordBox has no public caret or selection API, so its non-public Select
				// method is reached through reflection to put the selection at the end of the
				// text.
				_psw.GetType().GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_psw, new object[] { Text.Length, 1 });
				_psw.Focus();
			}
		}

		private void OnLoaded(object sender, EventArgs e)
		{
			// Init can return early in OnApplyTemplate if the part is not there yet, so it is
			// retried here before the boxes are synchronized.
			if (_psw == null)
				Init();

			_psw.Password = Text;
			_psw.PasswordChanged += OnPasswordChanged;
			_txt.TextChanged += OnTextChanged;
		}

		/// <summary>
		/// Override to initialize control parts. Part _psw is a mandatory one.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (_psw == null)
				Init();
			Loaded += OnLoaded;
		}

		private void Init()
		{
			// Psw_edt is the mandatory part. Without it Init stops here, leaving _txt and _btn
			// unset, and a later call retries.
			_psw = GetTemplateChild("Psw_edt") as PasswordBox;
			if (_psw == null)
				return;
			_txt = GetTemplateChild("Text_edt") as TextBox;
			_btn = GetTemplateChild("Btn_btn") as Button;

			_btn.Click += Eye_Click;
			// Brushes and geometries are copied into Resources only once, so changing these
			// properties after Init does not reach the template.
			Resources["IconFill"] = IconFill;
			Resources["IconFillHot"] = IconFillHot;
			Resources["IconFillDisabled"] = IconFillDisabled;
			Resources["IconPathData"] = CloseIconPathData;
			Resources["CloseIconPathData"] = CloseIconPathData;
			Resources["OpenIconPathData"] = OpenIconPathData;
			// Height must be set explicitly; with the default NaN, every derived size is NaN.
			// Example: Height 26, padding 3 and ratio 1.0 give h = 20 and w = 20. The text then
			// gets a right padding of 23, so it never runs under the button.
			double h = Height - 2.0 * IconVertPadding;
			double w = h * IconXYRatio;
			double iconw = 3.0 + w;
			Resources["IconWidth"] = w;
			Resources["IconHeight"] = h;
			Resources["IconRightMargin"] = new Thickness(0, 0, IconRightPadding, 0);
			_btn.Width = w;
			_btn.Height = h;
			Resources["TextPadding"] = new Thickness(TextLeftPadding, 0, iconw, 0);
		}

		/// <summary>
		/// Would be handy in situations when a descendant of String editor wraps this control in itself and wishes to set focus to the control on appropriate moment.
		/// </summary>
		public void SetFocus()
		{
			// Relies on Init having found both boxes.
			if (_psw.Visibility == Visibility.Visible)
				_psw.Focus();
			else
				_txt.Focus();
		}

		private void OnTextChanged(object sender, EventArgs e)
		{
			if (_psw.Visibility == Visibility.Visible)
			{
				// Detached during the write so that setting Password does not fire
				// OnPasswordChanged and write back into Text.
				_psw.PasswordChanged -= OnPasswordChanged;
				_psw.Password = _txt.Text;
				_psw.GetType().GetMethod("Select", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_psw, new object[] { Text.Length, 1 });
				_psw.PasswordChanged += OnPasswordChanged;
			}
			// Raised for every text change in either mode.
			PasswordChanged?.Invoke(sender, null);
		}

		private void OnPasswordChanged(object sender, EventArgs e)
		{
			// Only the visible box feeds Text. While clear text is shown, _txt is the source.
			if (_psw.Visibility == Visibility.Visible)
				Text = _psw.Password;
		}

		#endregion Private Methods
	}
}
