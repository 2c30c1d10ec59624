/*
 * Hosts a text-watermark picker and keeps its Data and DefaultData dependency properties in step
 * with the picker's dialog. RefreshData clones the given watermarks, hands them to the dialog
 * through SetData and refreshes the picker, and loading the control pushes the data again. In the
 * other direction, each change of the picker's value copies the dialog's edited object back into
 * Data.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	public partial class TextWatermarkPicker : UserControl, INotifyPropertyChanged
	{
		#region DependencyProperties

		public static readonly DependencyProperty DataProperty =
			DependencyProperty.Register(nameof(Data), typeof(Tp_TextWatermark), typeof(TextWatermarkPicker),
				new UIPropertyMetadata());

		public Tp_TextWatermark Data
		{
			get
			{
				return (Tp_TextWatermark)GetValue(TextWatermarkPicker.DataProperty);
			}
			set
			{
				SetValue(TextWatermarkPicker.DataProperty, value);
			}
		}

		public static readonly DependencyProperty DefaultDataProperty =
			DependencyProperty.Register(nameof(DefaultData), typeof(Tp_TextWatermark), typeof(TextWatermarkPicker),
				new UIPropertyMetadata());

		public Tp_TextWatermark DefaultData
		{
			get
			{
				return (Tp_TextWatermark)GetValue(TextWatermarkPicker.DefaultDataProperty);
			}
			set
			{
				SetValue(TextWatermarkPicker.DefaultDataProperty, value);
			}
		}

		#endregion DependencyProperties

		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;
		protected virtual void OnPropertyChanged(string propertyName = null)
		{
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion INotifyPropertyChanged
		
		public TextWatermarkPicker()
		{
			InitializeComponent();

			this.TextWatermark_PickerControl.ValueChanged += (s, e) => {
				// Data is replaced only when it was already set and the dialog yields a
				// Tp_TextWatermark, so an unset control stays unset.
				if (this.Data != null)
				{
					var content = (this.TextWatermark_PickerControl.Dialog as TextWatermark_PickerControl).TpObj as Tp_TextWatermark;
					if (content != null)
						this.Data = content;
				}
			};
		}

		public void RefreshData(Tp_TextWatermark twmr, Tp_TextWatermark defwmr)
		{
			// Both arguments must be non-null, as Clone is called on each.
			this.Data = twmr.Clone();
			this.DefaultData = defwmr.Clone();
			this.SetData();
			this.TextWatermark_PickerControl.RefreshGUI();
			// With no name given, the notification tells listeners that every property may have
			// changed.
			this.OnPropertyChanged();
		}

		private void SetData()
		{
			if (this.Data != null)
			{
				var d = this.TextWatermark_PickerControl.Dialog as TextWatermark_PickerControl;
				// The dialog gets the current and default watermark as one pair in userData, and
				// Deserialize is then called without an ini file.
				d.userData = new Pair<Tp_TextWatermark, Tp_TextWatermark>(this.Data, this.DefaultData);
				d.Deserialize(null, "", "");
			}
		}

		private void TextWatermarkPicker_Loaded(object sender, RoutedEventArgs e)
		{
			SetData();
		}
	}
}
