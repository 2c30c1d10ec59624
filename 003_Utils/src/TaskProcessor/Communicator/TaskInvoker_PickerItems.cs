using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace TaskProcessor.Communicator
{
	public partial class TaskInvoker
	{
		/////////////////////////////////////////
		// property items of the [General] settings that LoadCommunicatorSetting reads
		public void Set_GeneralSection_PIL(PropertyItemList lst, in IniFile from, string group, params string[] entries)
		/////////////////////////////////////////
		{
			// Every entry in this call is read from and written to [General], except
			// PrintPlaceholderInsteadOfAttachmentMask, which lives in [Attachments].
			const string sect = "General";
			// Entry names that no case matches are skipped without a picker or an error, so
			// callers choose and order the rows shown.
			foreach (string entry in entries)
			{
				switch (entry)
				{
				case "PageRange":
					// A missing entry reads as "all", which is also the picker's default.
					lst.AddPageRangePicker(group, sect, entry, T._("Page range"), from.GetString(sect, entry, "all"), "all")
						.HelpTooltip = T._("Specify a page, specific pages, or a range of pages to be processed");
					break;
				case "SkipRepeatedPages":
					lst.AddBool(group, sect, entry, T._("Skip repeated pages"), from.GetBool(sect, entry, false), false);
					break;
				case "DisabledHelpers":
					// A missing list becomes an empty list, so the picker never gets null.
					lst.AddTextEditorPicker(group, sect, entry, T._("Disabled engines"), from.GetStringList(sect, entry, null) ?? new List<string>(), "")
						.HelpTooltip = T._("Names of the engines that must not be used");
					break;
				case "KillHangingProcesses":
					lst.AddBool(group, sect, entry, T._("Kill hanging processes"), from.GetBool(sect, entry, true), true);
					break;
				case "UseInternalEnginesWheneverPossible":
					lst.AddBool(group, sect, entry, T._("Use internal engines whenever possible"), from.GetBool(sect, entry, false), false);
					break;
				case "RasterizationResolution":
					// The value read falls back to 300 dpi, which is also the picker's default.
					lst.AddLongUpDown(group, sect, entry, T._("Rasterization resolution"), from.GetInt(sect, entry, 300), 300L, 54L, 16384L, 150L, "{0} dpi");
					break;
				case "UseAntialiasing":
					lst.AddBool(group, sect, entry, T._("Use antialiasing"), from.GetBool(sect, entry, true), true);
					break;
				case "SortAttachments":
					// The enum is stored as its int value and the list shows localized names.
					lst.AddListBox(group, sect, entry, T._("Sort attachments"), from.GetInt(sect, entry, (int)SortAttachments.Name), (int)SortAttachments.Name,
						LocalizedEnums.NamesOf<SortAttachments>(LocalizedEnums.GetNameOf_SortAttachments));
					break;
				case "UnknownAttachmentAction":
					lst.AddListBox(group, sect, entry, T._("Unknown attachment action"), from.GetInt(sect, entry, (int)UnknownAttachmentAction.Ignore), (int)UnknownAttachmentAction.Ignore,
						LocalizedEnums.NamesOf<UnknownAttachmentAction>(x => x.ToString().SplitToWordsByCamelCase()));
					break;
				case "PlaceholderPath":
					lst.AddListBox(group, sect, entry, T._("Placeholder"), from.GetString(sect, entry, "Filename"), "Filename",
						EnumPlaceholderFiles()?.ToList() ?? new List<string> { "Filename" });
					break;
				case "PrintPlaceholderInsteadOfAttachmentMask":
					// Section "Attachments" is used for both the picker and the read, so the value
					// round-trips there and not under [General].
					lst.AddTextEditorPicker(group, "Attachments", entry, T._("Print placeholder instead of attachment by file mask"),
						from.GetStringList("Attachments", entry, null) ?? new List<string>(), "");
					break;
				case "ExtractIncludeMask":
					// Unlike the exclude mask, a missing include mask defaults to "*.*", which
					// matches every attachment.
					lst.AddTextEditorPicker(group, sect, entry, T._("Include attachments by mask"), from.GetStringList(sect, entry, new List<string> { "*.*" }), "*.*");
					break;
				case "ExtractExcludeMask":
					lst.AddTextEditorPicker(group, sect, entry, T._("Exclude attachments by mask"), from.GetStringList(sect, entry, null) ?? new List<string>(), "");
					break;
				case "SrcPwd":
					// Passwords are read with the encrypted-list accessor, and the default is null
					// rather than an empty list.
					lst.AddPasswordListPicker(group, sect, entry, T._("Source file passwords"), from.GetEncryptedStringList(sect, entry, null), null);
					break;
				case "UseCopyOfTheSourceFile":
					lst.AddBool(group, sect, entry, T._("Use a copy of the source file"), from.GetBool(sect, entry, false), false);
					break;
				case "TempFolderPath":
					lst.AddFolderPicker(group, sect, entry, T._("Temporary folder"), from.GetString(sect, entry, ""), "", null);
					break;
				}
			}
		}
	}

	// A node of the settings editor tree: a named page of property items and its sub-pages
	public class PrEdNode
	{
		/// <summary>
		/// Title of this page in the settings editor tree.
		/// </summary>
		public string name;
		public PropertyItemList pil;
		public List<PrEdNode> nodes = new List<PrEdNode>();

		/// <summary>
		/// Appends a child page and returns it, so deeper pages can be chained from the result.
		/// </summary>
		public PrEdNode Add(string name, PropertyItemList pil)
		{
			var node = new PrEdNode { name = name, pil = pil };
			nodes.Add(node);
			return node;
		}
	}
}
