/*
 * Presents a CustomDialogData entry as a picker item. The display text and default status come
 * from the wrapped dialog's title and title font weight. Saving is passed on to the data, and the
 * constructor links the data back to this item.
 */
using System.Windows;

namespace Utils.Controls
{
	public class CustomDialogPickerItem : ItemBase
	{

		#region Properties

		#region Data

		public CustomDialogData Data { get; set; }

		public CustomDialogPickerBase Dialog
		{
			get { return Data.Dialog; }
			set { }
		}
		#endregion

		#region DisplayValue

		public override string DisplayValue
		{
			get { return Data.Dialog?.Title; }
		}

		#endregion

		#region IsDefault

		/// <summary>
		/// A null dialog yields false, because the lifted comparison of a null FontWeight never
		/// equals Normal.
		/// </summary>
		public override bool IsDefault => Data.Dialog?.TitleFontWeight == FontWeights.Normal;

		#endregion

		#endregion

		public CustomDialogPickerItem(CustomDialogData data)
		{
			Data = data;
			// Any construction, including Clone, repoints the shared data's PickerItem to the
			// newest item.
			Data.PickerItem = this;
		}

		public override void SaveToIni(IniFile ini)
		{
			Data.SaveToIni(ini);
		}

		public override ItemBase Clone()
		{
			CustomDialogPickerItem item = new CustomDialogPickerItem(Data) as CustomDialogPickerItem;
			item.Assign(this);
			return item;
		}

		protected override void Assign(ItemBase rhs)
		{
			base.Assign(rhs);
			CustomDialogPickerItem item = rhs as CustomDialogPickerItem;
			if (item != null)
			{
				// The copy shares the same Data object rather than duplicating it.
				this.Data = item.Data;
			}
		}
	}
}
