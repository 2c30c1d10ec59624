/*
 * Builds property-grid rows for task settings: each Set overload is an extension on one parameter
 * type and adds editors to a PropertyItemList under a group, an INI section and a key name. Each
 * row is given the object's current value and, where one is passed, a default. List-box choices
 * are (label, int) tuples, and a "---" label marks a separator row. Dict2IniUIList and
 * GetCodepagesList produce such tuple lists. AddCoverPageTemplate builds a self-modifying combo
 * box whose list srSetCoverPageChoice edits as the user adds custom template files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
	public static partial class Tp_DataStructExtender
	{
		/// <summary>
		/// Returns negative keys first, then a "---" separator with value -666, then non-negative
		/// keys, each group in dictionary enumeration order. The separator is added even when a
		/// group is empty. For example, {-1:"Auto", 0:"A", 1:"B"} with exclude 0 gives
		/// [("Auto",-1), ("---",-666), ("B",1)].
		/// </summary>
		static public List<Tuple<string, int>> Dict2IniUIList(Dictionary<int, string> from, int? exclude)
		{
			List<Tuple<string, int>> ret = new List<Tuple<string, int>>(), retMore = new List<Tuple<string, int>>();
			foreach (var kvp in from)
			{
				// A null exclude skips nothing, and only the one matching key is dropped.
				if (exclude.HasValue && kvp.Key == exclude)
					continue;

				if (kvp.Key < 0)
					ret.Add(new Tuple<string, int>(kvp.Value, kvp.Key));
				else
					retMore.Add(new Tuple<string, int>(kvp.Value, kvp.Key));
			}
			ret.Add(new Tuple<string, int>("---", -666));
			ret.AddRange(retMore);
			return ret;
		}

#region Task parameter items

		static public CustomDialogPickerItem Set(this TaskProcessor.Communicator.Tp_Font f, PropertyItemList lst, string groupName, string section, string name, string displayName, TaskProcessor.Communicator.Tp_Font defFont)
		{
			// The numeric weight becomes a bold flag, so 400 and below is regular and 401 and
			// above is bold. A null displayName falls back to the localized "Font".
			return lst.AddFontPicker(groupName, section, name, displayName ?? T._("Font"), f.family, f.size, f.weight > 400, f.italic, f.underline, f.color, defFont, f.charSet);
		}

		static public CustomDialogPickerItem Set(this TaskProcessor.Communicator.Tp_WatermarkList p, PropertyItemList lst, string groupName, string section, string name, string displayName, object userData = null)
		{
			// The watermark list is written into a fresh in-memory INI with a null key name, and
			// the picker dialog edits that INI rather than the object.
			var ini = new IniFile();
			p.Set(ini, section, null);
			return lst.AddCustomDialogPicker(groupName, section, name, displayName, new CustomDialogData<WatermarkList_PickerControl>(ini, userData));
		}

		static public CustomDialogPickerItem Set(this TaskProcessor.Communicator.Tp_PagesCollage p, PropertyItemList lst, string groupName, string section, string name, object userData = null)
		{
			var ini = new IniFile();
			// The collage is serialized under the given name, but the picker row itself is added
			// with a null name and a fixed localized caption.
			p.Set(ini, section, name);
			return lst.AddCustomDialogPicker(groupName, section, null, T._("Multiple pages per sheet"), new CustomDialogData<MultiplePagesPerSheet_PickerControl>(ini, userData));
		}

		static public void Set(this TaskProcessor.Communicator.Tp_TextWatermark p, PropertyItemList lst, string groupName, string section, string name, TaskProcessor.Communicator.Tp_TextWatermark defaultWatermark)
		{
			lst.AddTextWatermarkPicker(groupName, section, name, T._("Text watermark settings"), p, defaultWatermark).HelpTooltip = T._("Configure text watermark. By default, it is set to \"{srcfilepageno}\" – a macro that adds page number to every page");
			// The embed-font flag is a separate checkbox in the same section, stored under
			// "EmbedFont" next to the picker's own key.
			lst.AddBool(groupName, section, "EmbedFont", T._("Embed font"), p.embedFont, false);
		}
		static public void Set(this TaskProcessor.Communicator.Tp_ImageWatermark p, PropertyItemList lst, string groupName, string section, string name)
		{
			lst.AddImageWatermarkPicker(groupName, section, name, T._("Image watermark settings"), p, null).HelpTooltip = T._("Configure image watermark");
		}

		static public void Set(this TaskProcessor.Communicator.Tp_WhatToDoWithExistingAttachments wtd, PropertyItemList lst, string groupName, string section)
		{
			// These labels are not passed through T._, so they appear untranslated. The stored
			// value is the action's integer: 0, 1 or 2.
			var values = new List<Tuple<string,int>>() { new Tuple<string, int>("Ignore", 0), new Tuple<string, int>("Keep", 1), new Tuple<string, int>("Delete all", 2) };
			lst.AddListBox(groupName, section, Tp_WhatToDoWithExistingAttachments.ActionEntryName, T._("What to do with existing attachments"), (int) wtd.action, 0, values).HelpTooltip = T._("Choose an action if the source file has attachment(s) (e.g., PDF, EML, MSG): \"Ignore\", \"Keep\", or \"Delete all\"");
		}

		static public void Set(this TaskProcessor.Communicator.Tp_RotatePages rot, PropertyItemList lst, string groupName, string section)
		{
			// The page range defaults to "all". The rotation defaults are an angle of 0 and
			// clockwise.
			lst.AddPageRangePicker(groupName, section, "PageRange", T._("Page range"), rot.pageRange, "all");
			lst.AddInt(groupName, section, "Angle", T._("Angle"), rot.angle, 0);
			lst.AddBool(groupName, section, "RotationClockwise", T._("Clockwise"), rot.rotationClockwise, true);
		}

		static public void Set(this TaskProcessor.Communicator.Tp_Scale s, PropertyItemList lst, string groupName, string section, Measurement.Unit[] neededUnits = null)
		{
			lst.AddPageRangePicker(groupName, section, "PageRange", T._("Page range"), s.pageRange, "all");

			var names = new List<Tuple<string, int>>();
			// Enum.GetValues returns members in ascending value order, so the list follows the
			// FitMode declaration values.
			foreach (FitMode i in Enum.GetValues(typeof(FitMode)))
			{
				string locName = "";
				switch (i)
				{
					case FitMode.FitInSize: locName = T._("Fit in rectangle"); break;
					case FitMode.Thumbnail: locName = T._("Thumbnail (fit rectangle and fill color)"); break;
					case FitMode.FitWidth: locName = T._("Fit width"); break;
					case FitMode.FitHeight: locName = T._("Fit height"); break;
					case FitMode.FillInSize: locName = T._("Fill in rectangle"); break;
					// A separator with value -2 is added before the Stretch entry, so Stretch sits
					// apart from the proportional modes.
					case FitMode.None_or_Stretch: names.Add(new Tuple<string,int>("---", -2)); locName = T._("Stretch (does not keep proportions)"); break;
					// An unexpected member fails the assertion in debug builds and is still
					// listed, with an empty label.
					default: System.Diagnostics.Debug.Assert(false); break;
				}
				names.Add(new Tuple<string, int>(locName, (int) i));
			}
			lst.AddListBox(groupName, section, "FitMode", T._("Fit mode"), (int) s.fitMode, (int) s.def_fitMode, names);

			// Width and height share the "Size" key, and SaveIndex 1 puts height in the second
			// slot of that value.
			lst.AddFloat(groupName, section, "Size", T._("Width"), s.width, null);
			lst.AddFloat(groupName, section, "Size", T._("Height"), s.height, null).SaveIndex = 1;
			// If the row just added is a LongItem, its SaveIndex is also set to 1.
			var lastItem = lst.Last() as LongItem;
			if (lastItem != null)
				lastItem.SaveIndex = 1;
			lst.AddFloat(groupName, section, "Dpi", T._("DPI"), s.dpi, null);

			names = new List<Tuple<string, int>>();

			// When no units are requested, or an empty array is given, only Pixel and Percent are
			// offered.
			if (neededUnits.IsNullOrEmpty())
				neededUnits = new Measurement.Unit[] { Measurement.Unit.Pixel, Measurement.Unit.Percent };
			foreach (var i in neededUnits)
				names.Add(new Tuple<string, int>(LocalizedEnums.GetNameOf_MeasurementUnit(i), (int)i));
			lst.AddListBox(groupName, section, "Units", T._("Units"), (int)s.units, (int)s.def_units, names);

			lst.AddBool(groupName, section, "Nozoom", T._("Don't zoom, if image smaller"), s.nozoom, false);
			// The default value 1 selects the Bilinear entry. The stored integers are 0, 1, 2 and
			// 8 as listed.
			lst.AddListBox(groupName, section, "ScaleType", T._("Scale method"), (int) s.scaleType, 1,
				new List<Tuple<string, int>> { new Tuple<string, int>(T._("Nearest neighbor"), 0), new Tuple<string, int>(T._("Bilinear"), 1), new Tuple<string, int>(T._("Bicubic"), 2), new Tuple<string, int>(T._("Lanczos"), 8) });

			// Alignment is stored as -1, 0 or 1, and the default of 0 is Center.
			lst.AddListBox(groupName, section, "FitAlign", T._("Fit alignment"), (int) s.fitAlign, 0,
				new List<Tuple<string, int>> { new Tuple<string, int>(T._("Left/Top"), -1), new Tuple<string, int>(T._("Center"), 0), new Tuple<string, int>(T._("Rignt/Bottom"), 1) });
			lst.AddColorPicker(groupName, section, "FillColor", T._("Fill color"), s.fillColor, uint.MaxValue);
			// The arguments after the value are the default 300, the range 54 to 16384 dpi and a
			// step of 150.
			lst.AddLongUpDown(groupName, section, "RasterizationResolution", T._("Rasterization resolution"), s.rasterizationResolution, 300, 54, 16384, 150, "{0} dpi");
			lst.AddBool(groupName, section, "UseAntialiasing", T._("Use rasterization anti-aliasing"), s.useAntialiasing, true);
		}

		static public void Set(this TaskProcessor.Communicator.Tp_CropSizeto s, PropertyItemList lst, string groupName, string section, Measurement.Unit[] neededUnits = null)
		{
			lst.AddPageRangePicker(groupName, section, "PageRange", T._("Page range"), s.pageRange, "all");

			// Left, top, width and height all share the "Rect" key, with SaveIndex 0 to 3 giving
			// each one's slot in that value.
			lst.AddFloat(groupName, section, "Rect", T._("Left"), s.left, null);
			lst.AddFloat(groupName, section, "Rect", T._("Top"), s.top, null).SaveIndex = 1;
			lst.AddFloat(groupName, section, "Rect", T._("Width"), s.width, null).SaveIndex = 2;
			lst.AddFloat(groupName, section, "Rect", T._("Height"), s.height, null).SaveIndex = 3;
			lst.AddFloat(groupName, section, "Dpi", T._("DPI"), s.dpi, null);

			var names = new List<Tuple<string, int>>();
			if (neededUnits.IsNullOrEmpty())
				neededUnits = new Measurement.Unit[] { Measurement.Unit.Pixel, Measurement.Unit.Percent };
			foreach (var i in neededUnits)
				names.Add(new Tuple<string, int>(LocalizedEnums.GetNameOf_MeasurementUnit(i), (int)i));
			lst.AddListBox(groupName, section, "Units", T._("Units"), (int)s.units, (int)s.def_units, names);

			lst.AddBool(groupName, section, "MarginsMode", T._("Margins mode"), s.marginsMode, true);
			// The default background is the all-ones 32-bit color converted to the 64-bit form
			// that this picker receives.
			lst.AddColorPicker(groupName, section, "BackgroundColor", T._("Background color"), s.backgroundColor, Gfx.Rgb.RGBA32_2_RGBA64(uint.MaxValue));
		}

		static public void Set(this TaskProcessor.Communicator.Tp_FtpSettings ftp, PropertyItemList lst, string groupName, string section)
		{
			lst.AddString(groupName, section, "HostName", T._("Host name"), ftp.hostName, null);
			lst.AddString(groupName, section, "UserName", T._("User name"), ftp.userName, null);
			// The password is edited in a masked field. Like most FTP rows it has no default
			// (null).
			lst.AddPasswordEdit(groupName, section, "Password", T._("Password"), ftp.password, null);
			lst.AddSeparator(groupName);

			var names = new List<Tuple<string, int>> { new Tuple<string, int>(T._("FTP - File Transfer Protocol"), 0), new Tuple<string, int>(T._("SFTP - SSH File Transfer Protocol"), 1) };
			// The protocol is stored as 0 for FTP and 1 for SFTP.
			lst.AddListBox(groupName, section, "Type", T._("Protocol type"), (int) ftp.type, null, names);

			// SFTP authentication is stored as 0 for password only, 1 for password plus key file
			// and 2 for key file only. The key file and its password rows follow.
			names = new List<Tuple<string, int>> { new Tuple<string, int>(T._("Username and password"), 0), new Tuple<string, int>(T._("Username, password and SSH private key file"), 1),
					new Tuple<string, int>(T._("Username and SSH private key file"), 2) };
			lst.AddListBox(groupName, section, "Authentication", T._("SFTP authentication"), (int) ftp.authentication, null, names);

			lst.AddFilePicker(groupName, section, "KeyFile", T._("SFTP SSH Key filepath"), ftp.keyFile, null, null);
			lst.AddPasswordEdit(groupName, section, "KeyFilePassword", T._("SFTP Key file password"), ftp.keyFilePassword, null);

			// The TLS/SSL mode is stored as 0 for none, 1 for implicit and 2 for explicit.
			names = new List<Tuple<string, int>> { new Tuple<string, int>(T._("None"), 0), new Tuple<string, int>(T._("Implicit (port 990)"), 1), new Tuple<string, int>(T._("Explicit"), 2) };
			lst.AddListBox(groupName, section, "SslMode", T._("TLS/SSL mode"), (int) ftp.sslMode, null, names);

			lst.AddInt(groupName, section, "Port", T._("Port"), ftp.port, null);
			lst.AddSeparator(groupName);

			lst.AddString(groupName, section, "StartFolder", T._("Start folder"), ftp.startFolder, null);
			lst.AddBool(groupName, section, "RecurseSubfolders", T._("Recurse subfolders"), ftp.recurseSubFolders, null);
			lst.AddBool(groupName, section, "MoveFiles", T._("Move files"), ftp.moveFiles, null);
			lst.AddBool(groupName, section, "DeleteEmptySubfolders", T._("Delete empty subfolders"), ftp.deleteEmptySubfolders, false)
				.HelpTooltip = T._("Delete unused empty subfolders from FTP");
			lst.AddBool(groupName, section, "KeepOriginalSubfolders", T._("Keep original sub folders structure"), ftp.keepOriginalSubfolders, true);
			lst.AddTextEditorPicker(groupName, section, "IncludeMask", T._("Include mask"), ftp.includeMasks);
			lst.AddTextEditorPicker(groupName, section, "ExcludeMask", T._("Exclude mask"), ftp.excludeMasks);

			// The labels and values come from the ExistingFileMode enum through its localizing
			// name function.
			lst.AddListBox(groupName, section, "ExistingFileActions", T._("Existing file action"), (int) ftp.existingFileMode, null,
				LocalizedEnums.NamesOf<ExistingFileMode>(LocalizedEnums.GetNameOf_ExistingFileMode));
		}

		/// <summary>
		/// This overload takes no group argument. It fills four fixed groups: server information,
		/// OAuth20, input filter and the actions for processed and failed messages.
		/// </summary>
		static public void Set(this TaskProcessor.Communicator.Tp_IncomingEMailSettings ims, PropertyItemList lst, string section)
		{
			string groupName = T._("Server information");
			lst.AddString(groupName, section, "Address", T._("Email address"), ims.address, null);
			// The account type is stored as 0 for POP3 and 1 for IMAP.
			lst.AddListBox(groupName, section, "ServerType", T._("Account type"), (int) ims.serverType, null, new List<Tuple<string, int>>() { new Tuple<string, int>("POP3", 0), new Tuple<string, int>("IMAP", 1) });

			lst.AddInt(groupName, section, "Port", T._("Port"), ims.port, null);
			// Unlike FTP, mail adds an "Auto" TLS/SSL choice, stored as -1.
			var names = new List<Tuple<string, int>> { new Tuple<string, int>(T._("None"), 0), new Tuple<string, int>(T._("Implicit"), 1), new Tuple<string, int>(T._("Explicit"), 2), new Tuple<string, int>(T._("Auto"), -1) };
			lst.AddListBox(groupName, section, "SslMode", T._("TLS/SSL mode"), (int) ims.sslMode, null, names);

			lst.AddString(groupName, section, "Server", T._("Incoming server"), ims.server, null);
			// Password login is stored as 4, and OAuth20 as that enum member's integer value.
			var names2 = new List<Tuple<string, int>> { new Tuple<string, int>(T._("Username and password"), 4), new Tuple<string, int>(T._("OAuth20"), (int)TaskProcessor.Communicator.Authentication.OAuth20) };
			lst.AddListBox(groupName, section, "Authentication", T._("Authentication"), (int) ims.authentication, null, names2);
			lst.AddString(groupName, section, "UserName", T._("User name"), ims.userName, null);
			lst.AddPasswordEdit(groupName, section, "Password", T._("Password"), ims.password, null);
			lst.AddString(groupName, section, "StartFolder", T._("Start folder"), ims.startFolder, null);

			// The OAuth20 group caption is not localized.
			groupName = "OAuth20";
			lst.AddString(groupName, section, "ClientId", T._("Client id"), ims.clientId, null);
			lst.AddPasswordEdit(groupName, section, "ClientSecretValue", T._("Client secret value"), ims.clientSecretValue, null);
			lst.AddString(groupName, section, "TenantId", T._("Tenant id"), ims.tenantId, null);

			groupName = T._("Input filter");
			lst.AddString(groupName, section, "From", T._("From"), ims.from, null);
			lst.AddString(groupName, section, "Subject", T._("Subject"), ims.subject, null);
			lst.AddTextEditorPicker(groupName, section, "HasTheWords", T._("Has the words"), ims.hasTheWords);
			lst.AddTextEditorPicker(groupName, section, "DoesntHaveWords", T._("Doesn't have"), ims.doesntHaveWords);
			lst.AddBool(groupName, section, "GetOnlyUnreadMessages", T._("Get only unread messages"), ims.getOnlyUnreadMessages, null);
			// The value is stored in ticks but edited in whole days from 1 to 32000. The cast
			// truncates fractions, so 36 hours shows as 1 day. On save, the ValueConverter turns
			// days back into ticks: 7 days becomes 6,048,000,000,000.
			lst.AddLongUpDown(groupName, section, "ArrivedSince", T._("Date within"), (long)TimeSpan.FromTicks(ims.arrivedSince).TotalDays, null, 1, 32000, 1, "{0} day(s)")
				.ValueConverter = item => (decimal)TimeSpan.FromDays((double)((UpDownItem)item).Value).Ticks;
			lst.AddListBox(groupName, section, "HasAttachment", T._("Has attachment"), (int) ims.hasAttachment, null,
				new List<Tuple<string, int>> { new Tuple<string, int>("Yes", 1), new Tuple<string, int>("No", 0), new Tuple<string, int>("Doesn't matter", -1) });
			lst.AddBool(groupName, section, "EnhancedFiltering", T._("Enhanced filtering"), ims.enhancedFiltering, false)
				.HelpTooltip = T._("When enabled, the application first retrieves emails and applies filters on the client side instead of relying solely on the mail server. This increases the accuracy of filter criteria application but may take more time. Enable this option if you encounter errors, need more precise results, or if it’s recommended by our support team");

			groupName = T._("Successfully processed messages");
			// Processed messages use -1 for none, 0 for delete and 1 for move. The move folder is
			// the "ProcessedFolder" row below.
			lst.AddListBox(groupName, section, "ProcessedFilesAction", T._("Action"), (int)ims.processedFilesAction, null, new List<Tuple<string, int>> { new Tuple<string, int>("None", -1), new Tuple<string, int>("Delete", 0), new Tuple<string, int>("Move to server folder (For IMAP only)", 1) });
			lst.AddBool(groupName, section, "ProcessedMarkAsRead", T._("Mark as read"), ims.processedMarkAsRead, null);
			lst.AddString(groupName, section, "ProcessedFolder", T._("Move to server folder"), ims.processedFolder, null);

			groupName = T._("Messages that failed to process");
			// Failed messages use the same value scheme, under their own Failed* keys.
			lst.AddListBox(groupName, section, "FailedFilesAction", T._("Action"), (int)ims.failedFilesAction, null, new List<Tuple<string, int>> { new Tuple<string, int>("None", -1), new Tuple<string, int>("Delete", 0), new Tuple<string, int>("Move to server folder (For IMAP only)", 1) });
			lst.AddBool(groupName, section, "FailedMarkAsRead", T._("Mark as read"), ims.failedMarkAsRead, null);
			lst.AddString(groupName, section, "FailedFolder", T._("Move to server folder"), ims.failedFolder, null);
		}

		static public void Set(this TaskProcessor.Communicator.Tp_SMTPServerSettings smtp, PropertyItemList lst, string groupName, string section)
		{
			// The timeout defaults to 1 minute and ranges from 1 to 60 in steps of 0.5.
			int def_Timeout = 1;
			lst.AddString(groupName, section, "Server", T._("SMTP server"), smtp.server, null);
			// For SMTP, authentication adds "None" as -1 ahead of the same password (4) and
			// OAuth20 values that mail input uses.
			var names = new List<Tuple<string, int>> { new Tuple<string, int>(T._("None"), -1), new Tuple<string, int>(T._("Username and password"), 4), new Tuple<string, int>(T._("OAuth20"), (int)TaskProcessor.Communicator.Authentication.OAuth20) };
			lst.AddListBox(groupName, section, "Authentication", T._("Authentication"), (int)smtp.authentication, null, names);

			lst.AddInt(groupName, section, "Port", T._("Port"), smtp.port, null);
			names = new List<Tuple<string, int>> { new Tuple<string, int>(T._("None"), 0), new Tuple<string, int>(T._("Implicit"), 1), new Tuple<string, int>(T._("Explicit"), 2), new Tuple<string, int>(T._("Auto"), -1) };
			lst.AddListBox(groupName, section, "SslMode", T._("TLS/SSL mode"), (int) smtp.sslMode, null, names);
			lst.AddFloatUpDown(groupName, section, "Timeout", T._("Timeout"), smtp.timeout, def_Timeout, 1, 60, 0.5m, "{0} min");
			lst.AddString(groupName, section, "UserName", T._("User name"), smtp.userName, null);
			lst.AddPasswordEdit(groupName, section, "Password", T._("Password"), smtp.password, null);
			lst.AddString(groupName, section, "FromAddress", T._("Sender address"), smtp.fromAddress, null);
			lst.AddString(groupName, section, "Person", T._("Person"), smtp.person, null);
			lst.AddString(groupName, section, "ToAddress", T._("Recipient address"), smtp.toAddress, null);
			lst.AddString(groupName, section, "ReplyToAddress", T._("Reply to address"), smtp.replyToAddress, null);
			lst.AddString(groupName, section, "Bcc", T._("BCC"), smtp.bcc, null);
			lst.AddString(groupName, section, "Subject", T._("Subject"), smtp.subject, null);
			// The body is edited as free text through a text-editor picker seeded with the current
			// body.
			lst.AddTextEditorPicker(groupName, section, "Body", T._("Body"), new EditableStringList_PickerControl.Data() { text = smtp.body });

			groupName = "OAuth20";
			lst.AddString(groupName, section, "ClientId", T._("Client id"), smtp.clientId, null);
			lst.AddPasswordEdit(groupName, section, "ClientSecretValue", T._("Client secret value"), smtp.clientSecretValue, null);
			lst.AddString(groupName, section, "TenantId", T._("Tenant id"), smtp.tenantId, null);
		}

		public static void Set(this TaskProcessor.Communicator.Tp_PrinterLoadBalancing plb, PropertyItemList lst, string groupName, string section, bool showExtendedSettings)
		{
			// The key names pass through CapitalizeFirstLetter before use. The Enabled checkbox
			// becomes the parent of the rows added below.
			BoolItem bi = lst.AddBool(groupName, section, "Enabled".CapitalizeFirstLetter(), T._("Enabled"), plb.enabled, false);
			bi.HelpTooltip = T._("Printer load balancing distributes the printing workload among two or more printers. When enabled, it automatically sends documents to the least busy printer. For systems with multiple printers, this feature efficiently manages sending print jobs across available devices. The system prioritizes printers as follows:\n\n• The least loaded printer\n• If printer load is equal, then each least loaded printer is chosen in turn sequentially \n\nTo apply printer load balancing, enable this feature and select a range of printers in the printer selection box on the program's main window.");
			ItemBase f_algorithm = lst.AddListBox(groupName, section, "Algorithm".CapitalizeFirstLetter(), T._("Algorithm"), (int)plb.algorithm, (int)Tp_PrinterLoadBalancing.Algorithm.LeastLoadedPrinter,
				new List<Tuple<string, int>> { new Tuple<string, int>("Sequential printing (Round robin)", (int)Tp_PrinterLoadBalancing.Algorithm.RoundRobin), new Tuple<string, int>("Least loaded printer", (int)Tp_PrinterLoadBalancing.Algorithm.LeastLoadedPrinter) });
			f_algorithm.HelpTooltip = T._("Select the algorithm of \"Printer load balancing\" – how the printer will be selected: \"Round robin\", \"Least loaded printer\"");
			// The algorithm row is registered as a dependency of Enabled, and so are the
			// save-settings row and, when shown, the multiple-select row.
			bi.AddDependencyItem(f_algorithm);

			var f_saveSettings = lst.AddBool(groupName, section, "SavePrinterSettings".CapitalizeFirstLetter(), T._("Save printer settings"), plb.savePrinterSettings, false);
			f_saveSettings.HelpTooltip = T._("Saves printer configurations set through the \"Properties\" button for future sessions.");
			bi.AddDependencyItem(f_saveSettings);

			// Without extended settings, only Enabled, Algorithm and Save printer settings are
			// added.
			if (!showExtendedSettings)
				return;

			var f_allowTheSamePrinterMultipleSelect = lst.AddBool(groupName, section, "AllowTheSamePrinterMultipleSelect".CapitalizeFirstLetter(), T._("Allow the same printer to be selected multiple times"), plb.allowTheSamePrinterMultipleSelect, false);
			f_allowTheSamePrinterMultipleSelect.HelpTooltip = T._("Allows sending print jobs to the same printer when you want to use the same printer but with different printer properties set through the \"Properties\" button.");
			bi.AddDependencyItem(f_allowTheSamePrinterMultipleSelect);
		}

		/// <summary>
		/// A disabled collage adds no rows at all.
		/// </summary>
		public static void Set(this TaskProcessor.Communicator.Tp_PagesCollage clg, PropertyItemList lst, string groupName, string section)
		{
			if (!clg.enabled)
				return;

			lst.AddBool(groupName, section, "startNextDocOnNewSheet", T._("Start the next document on a new sheet of paper"), clg.startNextDocOnNewSheet, true);
			// Booklet mode shows gaps and binding only, because the page grid rows belong to the
			// non-booklet branch. Gaps are shown as percent strings, so 0.5 is displayed as
			// "0.5%".
			if (clg.bookletMode)
			{
				lst.AddString(groupName, section, "horSpace", T._("Gaps between pages X"),
					String.Format("{0}%", clg.horSpace), "0.5%");
				lst.AddString(groupName, section, "verSpace", T._("Gaps between pages Y"),
					String.Format("{0}%", clg.verSpace), "0.5%");
				lst.AddString(groupName, section, "bookletBinding", T._("Booklet binding"), clg.bookletBinding.ToString(), null);
			}
			else
			{
				lst.AddString(groupName, section, "horPagesOnTheSheet", T._("Pages on the sheet X"),
					String.Format("{0}", clg.horPagesOnTheSheet), "1");
				lst.AddString(groupName, section, "verPagesOnTheSheet", T._("Pages on the sheet Y"),
					String.Format("{0}", clg.verPagesOnTheSheet), "1");
				lst.AddString(groupName, section, "horSpace", T._("Gaps between pages X"),
					String.Format("{0}%", clg.horSpace), "0.5%");
				lst.AddString(groupName, section, "verSpace", T._("Gaps between pages Y"),
					String.Format("{0}%", clg.verSpace), "0.5%");
			}
			lst.AddBool(groupName, section, "drawFrameRect", T._("Draw rectangular frame"), clg.drawFrameRect, true);
			lst.AddColorPicker(groupName, section, "frameRectColor", T._("Frame color"), clg.frameRectColor, 0xFF000000u);
			// Only the watermark's enabled flag is exposed here, as a checkbox.
			lst.AddBool(groupName, section, "AddTextWatermark", T._("Add text watermark"), clg.printTextWatermark.enabled, false);
		}

		static public List<Tuple<string, int>> GetCodepagesList(bool addSeparators)
		{
			List<Tuple<string, int>> ret = new List<Tuple<string, int>>();

			// The default entry is -1, and the label's tab separates the left column from the
			// description.
			ret.Add(new Tuple<string, int>(T._("Default\t(Current ANSI code page)"), -1));

			// The optional separator uses the value -100.
			if (addSeparators)
				ret.Add(new Tuple<string, int>("---", -100));

			// Encodings are sorted by display name, not by number. Each label is
			// "codepage<TAB>name", and the value is the code page.
			foreach (var i in Encoding.GetEncodings().ToArray().OrderBy(x => x.DisplayName))
			{
				// Code pages 1200 and 1201 get fixed labels instead of the system display name.
				if (i.CodePage == 1200)
					ret.Add(new Tuple<string, int>(i.CodePage + "\tUnicode (UTF-16)", i.CodePage));
				else if (i.CodePage == 1201)
					ret.Add(new Tuple<string, int>(i.CodePage + "\tUnicode (UTF-16 Big-Endian)", i.CodePage));
				else
					ret.Add(new Tuple<string, int>(string.Format("{0}\t{1}", i.CodePage, i.DisplayName), i.CodePage));
			}

			return ret;
		}
		#endregion Task parameter items

		#region Cover page templates
		/// <param name="parentWindow">Needed for dialog owner</param>
		public static SelfModifyingListTextItem AddCoverPageTemplate(this PropertyItemList lst, string groupName, string section, string name, string displayName, string selectedValue, string defaultValue,
			List<string> choices, Window parentWindow, string designerName = null, bool coverPageDesignerBlueTheme = false)
		{
			// Four callbacks drive the combo box: one fills the list, one handles picks of the
			// special entries, one writes the selection to the INI and one gives the display text.
			// selectedValue must not be null, since StartsWith is called on it.
			return lst.AddSelfModifyingListBox(groupName, section, name, displayName,
				lti =>
				{
					// Plain choices have no Tag, which is how the saver tells them apart from
					// custom file entries.
					if (choices != null)
						foreach (string i in choices)
						{
							var cbi = new ComboBoxItem { Content = i };
							lti.ListNames.Add(cbi);
							if (i == selectedValue)
								lti.SelectedValue = cbi;
							if (i == defaultValue)
								lti.DefaultValue = cbi;
						}

					// A leading "*" marks a custom file path. It is listed after a visible
					// separator tagged "1" with every leading '*' trimmed, and it is selected.
					if (selectedValue.StartsWith("*"))
					{
						lti.ListNames.Add(new Separator { Tag = "1" });
						var cbi = new ComboBoxItem { Content = selectedValue.TrimStart(new[] { '*' }), Tag = "*" };
						lti.ListNames.Add(cbi);
						lti.SelectedValue = cbi;
					}
					else
						lti.ListNames.Add(new Separator { Visibility = System.Windows.Visibility.Collapsed, Tag = "1" });

					// From here to the end the list has a fixed tail of five entries: separator,
					// browse, separator, designer and a disabled 3-pixel spacer.
					// srSetCoverPageChoice relies on this count.
					lti.ListNames.Add(new Separator());
					lti.ListNames.Add(new ComboBoxItem { Content = T._("-Browse for file-"), Tag = "brw" });
					lti.ListNames.Add(new Separator());
					if (designerName.IsNullOrEmpty())
						designerName = T._("-Open Service page Designer-");
					lti.ListNames.Add(new ComboBoxItem { Content = designerName, Tag = "cpd" });
					lti.ListNames.Add(new ComboBoxItem { Height = 3, IsEnabled = false });
				},
				(itemTag, lti) =>
				{
					// The callback returns false when the user cancels or declines, and true after
					// a new choice is set. Tags other than "brw" and "cpd" return true.
					switch (itemTag as string)
					{
						case "brw":
							{
								// CheckFileExists is off, so a typed name that does not yet exist
								// is still accepted.
								var ofd = new Microsoft.Win32.OpenFileDialog { Title = T._("Select file for printing as service page"), CheckFileExists = false };
								if (ofd.ShowDialog(parentWindow) != true)
									return false;
								srSetCoverPageChoice(ofd.FileName, lti);
								return true;
							}

						case "cpd":
							{
								string filepath;
								// The flag chooses which designer window opens modally over
								// parentWindow. Either one gives back the path of the file it
								// produced.
								if (coverPageDesignerBlueTheme)
								{
									var cpb = new Utils.Net.CoverPageDesignerBlueTheme(null, null) { Owner = parentWindow };
									cpb.ShowDialog();
									filepath = cpb.Filepath;
								}
								else
								{
									var cp = new Utils.CoverPageDesigner.CoverPageDesignerStandalone(null, null) { Owner = parentWindow };
									cp.ShowDialog();
									filepath = cp.Filepath;
								}
								// Only an existing file that the user confirms is added as a
								// choice.
								if (filepath.FileExists() && RichMsgBox.Result.Yes == RichMsgBox.Show(String.Format(T._("Do you want to set \"{0}\" as cover page template?"), filepath), T._("Confirm"), RichMsgBox.ButtonKind.YesNo, MessageBoxImage.Question))
								{
									srSetCoverPageChoice(filepath, lti);
									return true;
								}
								else
									return false;
							}
					}
					return true;
				},
				(ini, lti) =>
				{
					// Entries with a Tag are written with a "*" prefix, so a custom path
					// round-trips through the leading-'*' check above. Plain choices are written
					// as-is. Nothing is written when the selection is not a ComboBoxItem.
					var selCbi = lti.SelectedValue as ComboBoxItem;
					if (selCbi != null)
						ini.SetString(lti.Section, lti.Name, selCbi.Tag == null ? selCbi.Content as string : "*" + (selCbi.Content as string));
				},
				si =>
				{
					// Display text is the entry's string content. Anything else, such as a
					// separator, yields an empty string.
					var cbi = si as ComboBoxItem;
					if (cbi != null)
					{
						string s = cbi.Content as string;
						return s ?? "";
					}

					return "";
				});
		}

		/// <summary>
		/// Adds itemName as the newest custom ("*"-tagged) entry and selects it, keeping at most
		/// four custom entries.
		/// </summary>
		static void srSetCoverPageChoice(string itemName, SelfModifyingListTextItem lti)
		{
			var list = new List<object>();
			ComboBoxItem exSel = null;
			foreach (var i in lti.ListNames)
			{
				var sep = i as Separator;
				// Tagged separators are made visible here, because a custom entry is about to
				// exist.
				if (sep != null && sep.Tag != null)
				{
					sep.Visibility = Visibility.Visible;
					continue;
				}

				var cbi = i as ComboBoxItem;
				// Custom entries are collected in list order, and any entry equal to itemName is
				// remembered so the name appears only once.
				if (cbi != null && (cbi.Tag as string) == "*")
				{
					list.Add(i);
					if ((cbi.Content as string) == itemName)
						exSel = cbi;
				}
			}

			if (exSel != null)
				lti.ListNames.Remove(exSel);
			// With four or more custom entries, the first one found is dropped. For example, with
			// four entries and no duplicate, one is removed and one is added, leaving four.
			if (list.Count >= 4)
				lti.ListNames.Remove(list[0]);

			var ncbi = new ComboBoxItem { Content = itemName, Tag = "*" };
			// Inserting at Count - 5 places the entry just before the fixed five-entry tail, after
			// any existing custom entries.
			lti.ListNames.Insert(lti.ListNames.Count - 5, ncbi);
			lti.SelectedValue = ncbi;
		}
		#endregion Cover page templates
	}
}
