using System;
using System.ComponentModel;
using System.Windows.Controls;

namespace Utils.Controls
{
	// One row of a PropertyGrid: an INI entry (Section/Name) with its shown name and value.
	public abstract class ItemBase : INotifyPropertyChanged
	{
		// Replaces the item's own behaviour for a verb (e.g. "SaveToIni", param = the IniFile); returns true when done.
		public delegate bool CustomizableBehaviorEventHandler(UserControl sender, string verb, object param, out object result);

		public event PropertyChangedEventHandler PropertyChanged;

		public string GroupName { get; set; }
		public string SubGroup1 { get; set; }
		public string Section { get; set; }
		public string Name { get; set; }
		public string DisplayName { get; set; }
		public string Format { get; set; }
		public string HelpTooltip { get; set; }
		public int SaveIndex { get; set; }
		public bool SaveDefaultValueToo { get; set; } = true; // false: PropertyGrid.ToIni skips the item while it IsDefault

		private bool _enabled = true;
		public bool Enabled { get { return _enabled; } set { if (_enabled != value) { _enabled = value; OnPropertyChanged(nameof(Enabled)); } } }

		// Converts the entered value into the value saved to the INI file.
		public Func<ItemBase, object> ValueConverter { get; set; }
		public CustomizableBehaviorEventHandler CustomizableBehavior { get; set; }

		public virtual string DisplayValue => "";
		/// <summary>
		/// Items that don't override this count as default, so with SaveDefaultValueToo false they
		/// are skipped.
		/// </summary>
		public virtual bool IsDefault => true;

		public abstract void SaveToIni(IniFile ini);
		public abstract ItemBase Clone();

		/// <summary>
		/// Copies every base setting. The delegates (ValueConverter, CustomizableBehavior) are
		/// shared with the source, not duplicated. Subclasses call this first, then copy their own
		/// fields.
		/// </summary>
		protected virtual void Assign(ItemBase rhs)
		{
			GroupName = rhs.GroupName;
			SubGroup1 = rhs.SubGroup1;
			Section = rhs.Section;
			Name = rhs.Name;
			DisplayName = rhs.DisplayName;
			Format = rhs.Format;
			HelpTooltip = rhs.HelpTooltip;
			SaveIndex = rhs.SaveIndex;
			SaveDefaultValueToo = rhs.SaveDefaultValueToo;
			Enabled = rhs.Enabled;
			ValueConverter = rhs.ValueConverter;
			CustomizableBehavior = rhs.CustomizableBehavior;
		}

		/// <summary>
		/// Public so other items can refresh this one. A null or empty name tells WPF bindings that
		/// every property changed.
		/// </summary>
		public void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
