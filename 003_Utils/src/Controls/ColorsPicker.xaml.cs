/*
 * Wraps a color picker in a user control that exposes SelectedColor, DefaultColor,
 * HexColorTextVisibility and ButtonBarVisibility as WPF dependency properties so markup can set or
 * bind them. It also implements INotifyPropertyChanged. Get_Colors_PickerControl hands callers the
 * inner picker dialog, which does the actual picking.
 */
namespace Utils.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Controls;
    using System.ComponentModel;
    using Utils.Gfx;

    public partial class ColorsPicker : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When called with no argument, propertyName stays null, which under the
        /// INotifyPropertyChanged convention tells listeners that every property may have changed.
        /// The null-conditional invoke skips the call when nothing is subscribed.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName = null) 
        { 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); 
        }

        public static readonly DependencyProperty HexColorTextVisibilityProperty = DependencyProperty.Register(nameof(HexColorTextVisibility),
            typeof(Visibility), typeof(ColorsPicker), new UIPropertyMetadata(Visibility.Visible));

        /// <summary>
        /// Uses the same default that Colors_PickerControl registers for its SelectedColorProperty,
        /// built by Func.ToColor from 0xFF_00_00_00.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(nameof(SelectedColor),
            typeof(Color), typeof(ColorsPicker), new UIPropertyMetadata(Func.ToColor(0xFF_00_00_00)));

        public static readonly DependencyProperty DefaultColorProperty = DependencyProperty.Register(nameof(DefaultColor),
            typeof(Color), typeof(ColorsPicker), new UIPropertyMetadata(Func.ToColor(0xFF_00_00_00)));

        public static readonly DependencyProperty ButtonBarVisibilityProperty = DependencyProperty.Register(nameof(ButtonBarVisibility),
            typeof(Visibility), typeof(ColorsPicker), new UIPropertyMetadata(Visibility.Visible));
        
        public ColorsPicker()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Casts whatever Colors_PickerControl.Dialog holds to the picker type. A null value passes
        /// through, but an object of any other type makes the explicit cast throw
        /// InvalidCastException.
        /// </summary>
        public Colors_PickerControl Get_Colors_PickerControl()
        {
            return (Colors_PickerControl)Colors_PickerControl.Dialog;
        }

		public Visibility HexColorTextVisibility
		{
			get { return (Visibility)GetValue(HexColorTextVisibilityProperty); }
			set { SetValue(HexColorTextVisibilityProperty, value); }
		}

		public Color SelectedColor
        {
            get { return (Color)GetValue(SelectedColorProperty); }
            set { SetValue(SelectedColorProperty, value); }
        }

        public Color DefaultColor
        {
            get { return (Color)GetValue(DefaultColorProperty); }
            set { SetValue(DefaultColorProperty, value); }
        }

        public Visibility ButtonBarVisibility
        {
            get { return (Visibility)GetValue(ButtonBarVisibilityProperty); }
            set { SetValue(ButtonBarVisibilityProperty, value); }
        }


    }
}
