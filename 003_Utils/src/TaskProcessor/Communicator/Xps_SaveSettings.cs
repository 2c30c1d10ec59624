/*
 * Save settings for XPS output that set the OCR, multipage, split, insert and combine options to
 * null and add a Text2Curves flag, which is read from and written to the same INI section after
 * the base settings and shown in a property list.
 */
using System;

using Utils;
using Utils.Controls;
using Utils.Localization;

using T = Utils.Localization.T;

namespace TaskProcessor.Communicator
{
	public class Xps_SaveSettings : FormatSaveSettings
	{
		public override FileType FileType { get; protected set; } = FileType.Xps;

		public bool Text2Curves { get; set; }

		public Xps_SaveSettings()
		{
			Ocr = null;
			MultipageType = null;
			SplitMode = null;
			SplitStep = null;
			InsertTo = null;
			CombineFile = null;
		}

		public override void Get(IniFile ini, string section)
		{
			base.Get(ini, section);

			// A missing key reads as false.
			Text2Curves = ini.GetBool(section, nameof(Text2Curves), false);
		}

		public override void Set(IniFile ini, string section)
		{
			base.Set(ini, section);

			ini.SetBool(section, nameof(Text2Curves), Text2Curves);
		}

		public override void Set_Format_PIL(PropertyItemList lst, in IniFile from, string section, string g = null)
		{
			base.Set_Format_PIL(lst, from, section, g);

			// The editor's starting value comes from the given INI, not this object's property,
			// and is false when the key is absent.
			lst.AddBool(g, section, nameof(Text2Curves), T._("Convert text to curves"), from.GetBool(section, nameof(Text2Curves), false), false);
		}
	}
}
