using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	public static partial class Tp_DataStructExtender
	{
		// font picker item for a Tp_Font kept at <section>/<name>
		public static CustomDialogPickerItem Set(this Tp_Font font, PropertyItemList lst, string groupName, string section, string name, string displayName, Tp_Font defaultFont)
		{
			return lst.AddFontPicker(groupName, section, name, displayName ?? T._("Font"),
				font.family, font.size, font.IsBold, font.italic, font.underline, font.color, defaultFont, font.charSet);
		}
	}
}
