using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Utils.Controls
{
	// A drop-down of check boxes: ItemsSource maps shown names to values, SelectedItems holds the checked ones; the closed box lists their names.
	public class MultiSelectComboBox : Control
	{
		public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(Dictionary<string, object>),
			typeof(MultiSelectComboBox), new PropertyMetadata(null, (d, e) => ((MultiSelectComboBox)d).Fill()));
		public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register("SelectedItems", typeof(Dictionary<string, object>),
			typeof(MultiSelectComboBox), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((MultiSelectComboBox)d).Fill()));
		public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(MultiSelectComboBox));

		public Dictionary<string, object> ItemsSource
		{
			get { return (Dictionary<string, object>)GetValue(ItemsSourceProperty); }
			set { SetValue(ItemsSourceProperty, value); }
		}

		public Dictionary<string, object> SelectedItems
		{
			get { return (Dictionary<string, object>)GetValue(SelectedItemsProperty); }
			set { SetValue(SelectedItemsProperty, value); }
		}

		public string Text
		{
			get { return (string)GetValue(TextProperty); }
			set { SetValue(TextProperty, value); }
		}

		private static ControlTemplate template;
		private StackPanel items_pnl;

		public MultiSelectComboBox()
		{
			// The template is parsed once and shared by all instances through the static field.
			Template = template ??= (ControlTemplate)XamlReader.Parse(
				"<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'><Grid>" +
				"<ToggleButton x:Name='Toggle_btn' HorizontalContentAlignment='Left'><TextBlock Text='{Binding Text, RelativeSource={RelativeSource TemplatedParent}}' " +
				"TextTrimming='CharacterEllipsis'/></ToggleButton><Popup StaysOpen='False' Placement='Bottom' PlacementTarget='{Binding ElementName=Toggle_btn}' " +
				"IsOpen='{Binding IsChecked, ElementName=Toggle_btn, Mode=TwoWay}'><Border BorderBrush='Gray' BorderThickness='1' Background='White'>" +
				"<ScrollViewer MaxHeight='300' VerticalScrollBarVisibility='Auto'><StackPanel x:Name='Items_pnl' Margin='4'/></ScrollViewer></Border></Popup></Grid></ControlTemplate>");
		}

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			items_pnl = GetTemplateChild("Items_pnl") as StackPanel;
			Fill();
		}

		private void Fill()
		{
			// Text is refreshed even before the template is applied. The panel is filled later, in
			// OnApplyTemplate.
			Text = SelectedItems == null ? "" : string.Join(", ", SelectedItems.Keys);
			if (items_pnl == null)
				return;
			items_pnl.Children.Clear();
			if (ItemsSource == null)
				return;
			foreach (var kv in ItemsSource)
			{
				var cb = new CheckBox { Content = kv.Key, IsChecked = SelectedItems?.ContainsKey(kv.Key) == true, Margin = new Thickness(2) };
				cb.Checked += (s, e) =>
				{
					// Assigning a new dictionary goes through the dependency property. It
					// therefore runs Fill and rebuilds every check box.
					if (SelectedItems == null)
						SelectedItems = new Dictionary<string, object> { [kv.Key] = kv.Value };
					else
						SelectedItems[kv.Key] = kv.Value;
					Text = string.Join(", ", SelectedItems.Keys);
				};
				cb.Unchecked += (s, e) =>
				{
					// With no dictionary there is nothing to remove, and Text becomes empty.
					SelectedItems?.Remove(kv.Key);
					Text = SelectedItems == null ? "" : string.Join(", ", SelectedItems.Keys);
				};
				items_pnl.Children.Add(cb);
			}
		}
	}
}
