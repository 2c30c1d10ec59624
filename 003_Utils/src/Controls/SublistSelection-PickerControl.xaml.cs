/*
 * Two-list picker in which the user moves (label, value) tuples from Available into an ordered
 * Selected list, reorders them and removes them. Both ObservableCollections back Available_lbx and
 * Selected_lbx, and the Enabled and SelectedIsEmpty properties read the listboxes' current state,
 * so OnPropertyChanged(null) after selection changes and moves re-evaluates them. Contents come
 * from userData as a Tp_Sublist through TryGetFromUserData, which Deserialize calls, and go back
 * through TrySetToUserData. UpdateData snapshots both lists into _s_data on Save and rebuilds them
 * on Restore. MoveFromLeft decides whether Add moves or copies an item and which of MoveLeft or
 * Delete is shown.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;
using Utils.Localization;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for SublistSelection_PickerControl.xaml
	/// </summary>
	public partial class SublistSelection_PickerControl : CustomDialogPickerBase
	{
		/// <summary>
		/// The default label texts are localized once, when the dependency properties are
		/// registered.
		/// </summary>
		public static readonly DependencyProperty NoSelectedItems_TextProperty = DependencyProperty.Register("NoSelectedItems_Text", typeof(string), typeof(SublistSelection_PickerControl), new UIPropertyMetadata(T._("No selected items", "msgs")));
		public static readonly DependencyProperty Available_TextProperty       = DependencyProperty.Register("Available_Text",       typeof(string), typeof(SublistSelection_PickerControl), new UIPropertyMetadata(T._("Available", "msgs")));
		public static readonly DependencyProperty Selected_TextProperty        = DependencyProperty.Register("Selected_Text",        typeof(string), typeof(SublistSelection_PickerControl), new UIPropertyMetadata(T._("Selected", "msgs")));
		public static readonly DependencyProperty Placeholder_TextProperty     = DependencyProperty.Register("Placeholder_Text",     typeof(string), typeof(SublistSelection_PickerControl), new UIPropertyMetadata(T._("Empty", "msgs")));

		/// <summary>
		/// Defaults to true; the callback swaps the MoveLeft and Delete buttons each time the value
		/// changes.
		/// </summary>
		public static readonly DependencyProperty MoveFromLeftProperty         = DependencyProperty.Register("MoveFromLeft",         typeof(bool),   typeof(SublistSelection_PickerControl), new UIPropertyMetadata(true, new PropertyChangedCallback(MoveFromLeft_Changed)));

		public ObservableCollection<Tuple<string, object>> Available { get; set; } = new ObservableCollection<Tuple<string, object>>();

		public ObservableCollection<Tuple<string, object>> Selected  { get; set; } = new ObservableCollection<Tuple<string, object>>();
		
		public bool AddEnabled
		{
			get
			{
				return Available_lbx.SelectedIndex >= 0;
			}
		}
		public bool RemoveEnabled
		{
			get
			{
				return Selected_lbx.SelectedIndex >= 0;
			}
		}
		public bool UpEnabled
		{
			get
			{
				// The first item cannot move up, so index 0 disables Up; Down excludes the last
				// item, e.g. with 3 items index 2 gives false.
				return Selected_lbx.SelectedIndex > 0;
			}
		}
		public bool DownEnabled
		{
			get
			{
				return Selected_lbx.SelectedIndex >= 0 && Selected_lbx.SelectedIndex < (Selected_lbx.Items.Count - 1);
			}
		}
		public bool DeleteEnabled
		{
			get
			{
				return Selected_lbx.SelectedIndex >= 0;
			}
		}
		public Visibility SelectedIsEmpty
		{
			get
			{
				// Hidden rather than Collapsed, so the placeholder keeps its layout space.
				return Selected_lbx.Items.Count == 0 ? Visibility.Visible : Visibility.Hidden;
			}
		}

		/// <summary>
		/// Snapshot of both lists used by Save and Restore.
		/// </summary>
		private readonly Tp_Sublist _s_data = new Tp_Sublist();

		public SublistSelection_PickerControl()
		{
			InitializeComponent();
			// The change callback runs only when MoveFromLeft changes, so the button layout for
			// the initial value is applied here.
			SetView(MoveFromLeft);
		}
		
		private void CustomDialogPickerBase_Loaded(object sender, RoutedEventArgs e)
		{
			// The selection handlers refresh every bound property so the button enabled states
			// follow the current selection.
			parent.ShowResizeGrip();
			Available_lbx.SelectionChanged += (s, a) => OnPropertyChanged(null);
			Selected_lbx.SelectionChanged  += (s, b) => OnPropertyChanged(null);
			OnPropertyChanged(null);
		}

		private void SetView(bool moveFromLeft)
		{
			if (moveFromLeft)
			{
				Delete_btn.Visibility = Visibility.Collapsed;
				MoveLeft_btn.Visibility = Visibility.Visible;
			}
			else
			{
				Delete_btn.Visibility = Visibility.Visible;
				MoveLeft_btn.Visibility = Visibility.Collapsed;
			}
		}
		    
		public override void Deserialize(IniFile ini, string section, string name)
		{
			// The ini arguments are not used; contents come only from userData, and Serialize
			// writes nothing.
			TryGetFromUserData();
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					_s_data.Assign(Available, Selected);
					break;

				case ActualData.Restore:
					// Restore empties and refills the same collection instances, so the bound
					// listboxes pick up the change.
					Available.Clear();
					for (int i = 0; i < _s_data.available.Count; i++) Available.Add(_s_data.available[i]);

					Selected.Clear();
					for (int i = 0; i < _s_data.selected.Count; i++) Selected.Add(_s_data.selected[i]);
					break;
			}
		}

		private void Clear()
		{
			Available.Clear();
			Selected.Clear();

			// Also empties the snapshot, so a Restore that follows without a Save yields empty
			// lists.
			_s_data.Clear();
		}

		public void TryGetFromUserData()
		{
			// When userData is not a Tp_Sublist, both lists and the snapshot stay empty.
			Clear();

			var ud = userData as Tp_Sublist;
			if (ud != null)
			{
				if (!ud.available.IsNullOrEmpty()) for (int i = 0; i < ud.available.Count; i++) Available.Add(ud.available[i]);
				if (!ud.selected .IsNullOrEmpty()) for (int i = 0; i < ud.selected .Count; i++) Selected .Add(ud.selected [i]);

				// Taking the snapshot here lets a Restore before any Save return to the loaded
				// state.
				_s_data.Assign(ud);
			}
		}

		public void TrySetToUserData()
		{
			var ud = userData as Tp_Sublist;
			if (ud != null)
			{
				ud.Assign(Available, Selected);
			}
		}

		private void Add_btn_Click(object sender, RoutedEventArgs e)
		{
			var selItem = Available_lbx.SelectedItem as Tuple<string, object>;
			if (selItem != null)
			{
				Selected.Add(selItem);
				// The newly added last item is selected so Up and Delete act on it at once.
				Selected_lbx.SelectedIndex = Selected_lbx.Items.Count - 1;
				// With MoveFromLeft false the item stays in Available and can be added again, so
				// Selected may hold the same tuple more than once.
				if (MoveFromLeft) Available.Remove(selItem);
			}
		}

		private void MoveLeft_btn_Click(object sender, RoutedEventArgs e)
		{
			var selItem = Selected_lbx.SelectedItem as Tuple<string, object>;
			if (selItem != null)
			{
				Available.Add(selItem);
				// A returned item goes to the end of Available, not back to its former position.
				Selected.Remove(selItem);
			}
		}

		private void MoveUp_btn_Click(object sender, RoutedEventArgs e)
		{
			if (Selected_lbx.SelectedIndex > 0)
			{
				// Move shifts the same tuple by one position; the notification re-evaluates Up and
				// Down for its new index.
				Selected.Move(Selected_lbx.SelectedIndex, Selected_lbx.SelectedIndex - 1);
				OnPropertyChanged(null);
			}
		}

		private void MoveDown_btn_Click(object sender, RoutedEventArgs e)
		{
			if (Selected_lbx.SelectedIndex >= 0 && Selected_lbx.SelectedIndex < Selected.Count - 1)
			{
				Selected.Move(Selected_lbx.SelectedIndex, Selected_lbx.SelectedIndex + 1);
				OnPropertyChanged(null);
			}
		}

		private void Delete_btn_Click(object sender, RoutedEventArgs e)
		{
			if (Selected_lbx.SelectedIndex >= 0)
			{
				// Removes from Selected only; the item is not returned to Available.
				Selected.RemoveAt(Selected_lbx.SelectedIndex);
				OnPropertyChanged(null);
			}
		}

		public override string Title
		{
			get
			{
				// Items are joined as quoted labels, e.g. a and b give "\"a\", \"b\""; the length
				// is checked after each item, so once it passes 256 characters an ellipsis is
				// added and the rest are dropped.
				if (Selected.IsEmpty()) return NoSelectedItems_Text;

				string _title = null;

				for (int i = 0; i < Selected.Count; i++)
				{
					_title += "\"" + Selected[i].Item1 + "\"";

					if (_title.Length > 256)
					{
						_title += "…";
						break;
					}

					if (i < Selected.Count - 1) _title += ", ";
				}

				return _title;
			}
		}

		public override System.Windows.Media.Brush TitleColor
		{
			get
			{
				// Dim gray marks the empty-list text; otherwise null is returned.
				return Selected.IsEmpty() ? Brushes.DimGray : (Brush)null;
			}
		}

		public string NoSelectedItems_Text
		{
			get { return (string)this.GetValue(NoSelectedItems_TextProperty); }
			set { this.SetValue(NoSelectedItems_TextProperty, value); }
		}
		public string Available_Text
		{
			get { return (string)this.GetValue(Available_TextProperty); }
			set { this.SetValue(Available_TextProperty, value); }
		}
		public string Selected_Text
		{
			get { return (string)this.GetValue(Selected_TextProperty); }
			set { this.SetValue(Selected_TextProperty, value); }
		}
		public string Placeholder_Text
		{
			get { return (string)this.GetValue(Placeholder_TextProperty); }
			set { this.SetValue(Placeholder_TextProperty, value); }
		}

		public bool MoveFromLeft
		{
			get { return (bool)this.GetValue(MoveFromLeftProperty); }
			set { this.SetValue(MoveFromLeftProperty, value); }
		}

		private static void MoveFromLeft_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var dp = d as SublistSelection_PickerControl;

			if (dp != null)
			{
				// Non-bool values are ignored.
				if (e.NewValue is bool v) dp.SetView(v);
			}
		}
	}
}
