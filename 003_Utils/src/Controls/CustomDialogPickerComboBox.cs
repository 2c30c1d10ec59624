using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Utils.Controls
{
	// A combo-like button that shows Dialog.Title; a click drops Dialog down in a popup with OK / Cancel buttons.
	public class CustomDialogPickerComboBox : Control, INotifyPropertyChanged
	{
		// Indexes of the values a color picker saves in one INI entry.
		public enum KeysForColor { SelectedColor, DefaultColor, PixelType }

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// The changed callback keeps the dialog's parent field in step with this property.
		/// </summary>
		public static readonly DependencyProperty DialogProperty = DependencyProperty.Register("Dialog", typeof(CustomDialogPickerBase),
			typeof(CustomDialogPickerComboBox), new PropertyMetadata(null, (d, e) => ((CustomDialogPickerComboBox)d).OnDialogChanged(e)));

		public CustomDialogPickerBase Dialog
		{
			get { return (CustomDialogPickerBase)GetValue(DialogProperty); }
			set { SetValue(DialogProperty, value); }
		}

		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(CustomDialogPickerComboBox));

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent("ValueChanged", RoutingStrategy.Bubble,
			typeof(RoutedEventHandler), typeof(CustomDialogPickerComboBox));

		// Raised when OK has taken new data from the dialog.
		public event RoutedEventHandler ValueChanged
		{
			add { AddHandler(ValueChangedEvent, value); }
			remove { RemoveHandler(ValueChangedEvent, value); }
		}

		public ToggleButton toggle;
		public DockPanel button_pnl;
		internal TextBlock TitleTextBlock;
		internal bool ModalDialogOpen;		// a modal window of the dialog is open: the popup closing is no Cancel
		private Popup popup;
		private ContentPresenter dialog_cp;
		private PopupResizeGrip grip;
		/// <summary>
		/// closing marks a close started by ClosePopup, so Closed does not run Cancel. reopening
		/// marks an open from FastPopupOpen, so Opened does not take a new copy.
		/// </summary>
		private bool closing, reopening;

		// The control whose template holds the parts (Button_pnl, ToggleButtonDataGrid_grd, …).
		public CustomDialogPickerComboBox CustomDialogPickerCombo => this;

		/// <summary>
		/// The names looked up in OnApplyTemplate must match this template. IsOpen is bound two-way
		/// to the toggle, so checking it opens the popup. StaysOpen='False' closes it on a click
		/// outside, which goes through Closed as a Cancel. The buttons dock right in order, so they
		/// read OK, Cancel, grip from left to right. Enter clicks OK.
		/// </summary>
		private const string TemplateXaml =
			"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' " +
			"xmlns:local='clr-namespace:Utils.Controls;assembly=Utils' TargetType='local:CustomDialogPickerComboBox'><Grid>" +
			"<ToggleButton x:Name='Toggle_btn' HorizontalContentAlignment='Stretch'><Grid x:Name='ToggleButtonDataGrid_grd'>" +
			"<TextBlock x:Name='Title_txt' Text='{TemplateBinding Text}' TextTrimming='CharacterEllipsis'/></Grid></ToggleButton>" +
			"<Popup x:Name='Popup_pp' StaysOpen='False' Placement='Bottom' PlacementTarget='{Binding ElementName=Toggle_btn}' " +
			"IsOpen='{Binding IsChecked, ElementName=Toggle_btn, Mode=TwoWay}'><Border BorderThickness='1' BorderBrush='Gray' Background='White'>" +
			"<DockPanel><DockPanel x:Name='Button_pnl' DockPanel.Dock='Bottom' LastChildFill='False' Margin='4'>" +
			"<local:PopupResizeGrip x:Name='Grip' DockPanel.Dock='Right' Visibility='Collapsed'/>" +
			"<Button x:Name='Cancel_btn' DockPanel.Dock='Right' Content='Cancel' MinWidth='75' Margin='4,0'/>" +
			"<Button x:Name='Ok_btn' DockPanel.Dock='Right' Content='OK' MinWidth='75' Margin='4,0' IsDefault='True'/></DockPanel>" +
			"<ContentPresenter x:Name='Dialog_cp' Content='{TemplateBinding Dialog}'/></DockPanel></Border></Popup></Grid></ControlTemplate>";

		/// <summary>
		/// Parsed once and shared by every instance.
		/// </summary>
		private static ControlTemplate defaultTemplate;

		public CustomDialogPickerComboBox()
		{
			// Set in the constructor so that OnApplyTemplate finds the named parts.
			Template = defaultTemplate ??= (ControlTemplate)XamlReader.Parse(TemplateXaml);
			Loaded += (s, e) =>
			{
				Dialog?.OnParentLoaded?.Invoke(this);
				RefreshGUI();
			};
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			toggle = GetTemplateChild("Toggle_btn") as ToggleButton;
			button_pnl = GetTemplateChild("Button_pnl") as DockPanel;
			TitleTextBlock = GetTemplateChild("Title_txt") as TextBlock;
			popup = GetTemplateChild("Popup_pp") as Popup;
			dialog_cp = GetTemplateChild("Dialog_cp") as ContentPresenter;
			grip = GetTemplateChild("Grip") as PopupResizeGrip;
			((Button)GetTemplateChild("Ok_btn")).Click += (s, e) => ClickOk();
			((Button)GetTemplateChild("Cancel_btn")).Click += (s, e) => CloseDialog(false);
			popup.Opened += (s, e) =>
			{
				// After a modal window the first copy stays, so Cancel still goes back to the
				// state before the popup first opened.
				if (reopening)
					reopening = false;
				else if (Dialog != null)
				{
					dialog_cp.Margin = Dialog.parentMargin;
					UpdateDialogData(CustomDialogPickerBase.ActualData.Save);
				}
			};
			popup.Closed += (s, e) =>
			{
				// Any other close, such as a click outside the popup, counts as a Cancel.
				if (!closing && !ModalDialogOpen)
					Cancel();
			};
			RefreshGUI();
		}

		private void OnDialogChanged(DependencyPropertyChangedEventArgs e)
		{
			if (e.OldValue is CustomDialogPickerBase old)
				old.parent = null;
			if (e.NewValue is CustomDialogPickerBase dlg)
				dlg.parent = this;
			RefreshGUI();
		}

		private void UpdateDialogData(CustomDialogPickerBase.ActualData ad)
		{
			// The hook runs before the dialog's own step.
			Dialog.BeforeUpdateData?.Invoke(ad);
			Dialog.UpdateData(ad);
		}

		private void ClosePopup()
		{
			// The flag is set only around the IsChecked change that closes the popup.
			closing = true;
			if (toggle != null)
				toggle.IsChecked = false;
			closing = false;
		}

		private void Cancel()
		{
			if (Dialog != null)
			{
				// Data is restored before OnCancel runs.
				UpdateDialogData(CustomDialogPickerBase.ActualData.Restore);
				Dialog.OnCancel();
			}
			RefreshGUI();
		}

		public void ClickOk()
		{
			if (Dialog != null)
			{
				// Only an explicit false stops. The popup stays open and ValueChanged is not
				// raised.
				if (Dialog.OnOkBtnClicked?.Invoke() == false)
					return;
				UpdateDialogData(CustomDialogPickerBase.ActualData.GetFromControls);
				Dialog.OnOk();
			}
			// Closed after the data is taken, and via ClosePopup, so the close is not treated as a
			// Cancel.
			ClosePopup();
			RefreshGUI();
			// Raised even when no dialog is set.
			RaiseEvent(new RoutedEventArgs(ValueChangedEvent, this));
		}

		public void CloseDialog(bool ok)
		{
			if (ok)
				ClickOk();
			else
			{
				// Closing through ClosePopup suppresses the Closed handler's Cancel, so Cancel
				// runs once, here.
				ClosePopup();
				Cancel();
			}
		}

		// Opens the popup again (after a modal window) without taking a new copy of the data.
		public void FastPopupOpen()
		{
			// Does nothing while the popup is open, so reopening is never left set.
			if (toggle != null && toggle.IsChecked != true)
			{
				reopening = true;
				toggle.IsChecked = true;
			}
		}

		public void ShowResizeGrip()
		{
			if (grip != null)
				grip.Visibility = Visibility.Visible;
		}

		public void HideButtonBar()
		{
			if (button_pnl != null)
				button_pnl.Visibility = Visibility.Collapsed;
		}

		// Shows the dialog's title, color and weight on the closed combo.
		public void RefreshGUI()
		{
			// The combo shows nothing until a dialog is set.
			if (Dialog == null)
				return;
			Text = Dialog.Title;
			if (TitleTextBlock != null)
			{
				if (Dialog.TitleColor != null)
					TitleTextBlock.Foreground = Dialog.TitleColor;
				else
					TitleTextBlock.ClearValue(TextBlock.ForegroundProperty);
				TitleTextBlock.FontWeight = Dialog.TitleFontWeight;
			}
			Dialog.pickerItem?.OnPropertyChanged(null);
			OnPropertyChanged(null);
		}

		public void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
