/*
 * Extends the WPF ToggleButton with five styling dependency properties: an image and a background
 * for the unchecked look, an image and a background for the checked look, and a corner radius. The
 * class holds no logic beyond storing these values and loading its paired markup in the
 * constructor. None of the properties declares a change callback, so setting one only updates the
 * stored value that bindings, styles or triggers read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Utils.Controls
{
	public partial class Toggle2ImagesButton : System.Windows.Controls.Primitives.ToggleButton
	{
		/// <summary>
		/// Registered without metadata, so an unset Image reads as null.
		/// </summary>
		public static readonly DependencyProperty ImageProperty = DependencyProperty.Register("Image", typeof(Image), typeof(Toggle2ImagesButton));
		public Image Image
		{
			get { return (Image)GetValue(ImageProperty); }
			set { SetValue(ImageProperty, value); }
		}
		public static readonly DependencyProperty Background0Property = DependencyProperty.Register("Background0", typeof(Brush), typeof(Toggle2ImagesButton), new FrameworkPropertyMetadata());
		public Brush Background0
		{
			get { return (Brush)GetValue(Background0Property); }
			set { SetValue(Background0Property, value); }
		}
		public static readonly DependencyProperty ImageCheckedProperty = DependencyProperty.Register("ImageChecked", typeof(Image), typeof(Toggle2ImagesButton));
		public Image ImageChecked
		{
			get { return (Image)GetValue(ImageCheckedProperty); }
			set { SetValue(ImageCheckedProperty, value); }
		}
		public static readonly DependencyProperty BackgroundCheckedProperty = DependencyProperty.Register("BackgroundChecked", typeof(Brush), typeof(Toggle2ImagesButton), new FrameworkPropertyMetadata());
		public Brush BackgroundChecked
		{
			get { return (Brush)GetValue(BackgroundCheckedProperty); }
			set { SetValue(BackgroundCheckedProperty, value); }
		}
		/// <summary>
		/// Empty metadata leaves the default as a CornerRadius with all four radii zero.
		/// </summary>
		public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(Toggle2ImagesButton), new PropertyMetadata());
		public CornerRadius CornerRadius
		{
			get { return (CornerRadius)GetValue(CornerRadiusProperty); }
			set { SetValue(CornerRadiusProperty, value); }
		}
		public Toggle2ImagesButton()
		{
			// Loads the markup paired with this partial class.
			InitializeComponent();
		}
	}
}
