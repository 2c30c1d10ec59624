/*
 * Holds a task's PDF output options and moves them between three places: an IniFile section (Get
 * reads it, Set writes it), another settings object (Assign copies from it) and a property list
 * for editing (Set_Format_PIL builds it). Each of these methods first lets the base class handle
 * the shared options and then handles the PDF-specific ones. Most of the key names used in the
 * property list match the ones Get and Set use. Metadata pairs use numbered keys and files to
 * attach use numbered sub-sections, and Get stops reading either sequence at its first gap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Controls;
using Utils.FileFormat;
using Utils.Localization;

namespace TaskProcessor.Communicator
{
    public class Pdf_SaveSettings : FormatSaveSettings
    {
        /// <summary>
        /// Stored in the ini as its integer value, so reordering these members would change the
        /// meaning of saved settings.
        /// </summary>
        public enum ImageEncoding { Unchanged, Jpeg, Flate, Jpeg2000 };

        public override FileType FileType { get; protected set; } = FileType.Pdf;

        public PDF.FileVersion PdfFileVersion { get; set; } = PDF.FileVersion.v15;

        public PDF.Format FileFormat { get; set; } = PDF.Format.PDF_Regular;

        public ImageEncoding RasterImageEncoding { get; set; } = ImageEncoding.Jpeg;
        /// <summary>
        /// The defaults 200 and 75 match the fallbacks in Get; Set_Format_PIL in this class adds no
        /// item for these two or for RasterImageEncoding.
        /// </summary>
        public int MaxResolution { get; set; } = 200;
        public int ImageQuality { get; set; } = 75;

        public bool Rasterize { get; set; }
        public bool Text2Curves { get; set; }
        public bool RemoveUnusedObjects { get; set; } = true;
        /// <summary>
        /// Stays null until Get finds an FFA sub-section or Assign copies a non-empty list; Set
        /// skips it when it is null or empty.
        /// </summary>
        public List<Tp_FileForAttachmentData> filesForAttaching;
        /// <summary>
        /// Readonly, so Get and Assign update this one instance in place rather than replacing it.
        /// </summary>
        public readonly Tp_WhatToDoWithExistingAttachments whatToDoWithExistingAttachments = new();
        /// <summary>
        /// -1 is the default here, as the Get fallback and as the reset value in the property list.
        /// </summary>
        public decimal PageCreationWidth { get; set; } = -1;
        public decimal PageCreationHeight { get; set; } = -1;
        public bool KeepBookmarks { get; set; } = true;
        public string NewFileBookmarksTitleTemplate { get; set; }
        public List<string> BookmarkForSplit { get; set; }
        public List<Tuple<int, List<Tp_SignerData>>> listPagesToSign;
        public string timeStampServerUrl, basicAuthCredentials;
        public bool UseAnnotationInsteadOfWatermark { get; set; }
        public List<Tuple<string, string>> Metadata { get; set; }

        public Pdf_SaveSettings()
        {
            // Both the default and the current combined file name start as Combined.pdf.
            DefaultCombineFile = CombineFile = "Combined.pdf";
        }
        public override void Get(IniFile ini, string section)
        {
            base.Get(ini, section);

            // Stored as the enum's integer value; v15 is used when the key is missing.
            PdfFileVersion = (PDF.FileVersion)ini.GetInt(section, "PdfFileVersion", (int)PDF.FileVersion.v15);
            // A true PdfA key takes priority and forces PDF/A-1B, and FileFormat is not read at
            // all; Set writes only FileFormat.
            if (ini.GetBool(section, "PdfA", false))
                FileFormat = PDF.Format.PDF_A_1B;
            else FileFormat = (PDF.Format)ini.GetInt(section, "FileFormat", (int)PDF.Format.PDF_Regular/*-10 by default*/);
            Text2Curves = ini.GetBool(section, "Text2Curves", false);
            Rasterize = ini.GetBool(section, "Rasterize", false);
            RemoveUnusedObjects = ini.GetBool(section, "RemoveUnusedObjects", true);
            // Floats from the ini are stored in decimal properties; -1 is used when the key is
            // absent.
            PageCreationWidth = ini.GetFloat(section, "PageCreationWidth", -1);
            PageCreationHeight = ini.GetFloat(section, "PageCreationHeight", -1);
            KeepBookmarks = ini.GetBool(section, "KeepBookmarks", true);
            NewFileBookmarksTitleTemplate = ini.GetString(section, "NewFileBookmarksTitleTemplate", null);
            BookmarkForSplit = ini.GetStringList(section, "BookmarkForSplit");
            UseAnnotationInsteadOfWatermark = ini.GetBool(section, "UseAnnotationInsteadOfWatermark", false);
            RasterImageEncoding = (ImageEncoding)ini.GetInt(section, "RasterImageEncoding", (int)ImageEncoding.Jpeg);
            MaxResolution = ini.GetInt(section, "MaxResolution", 200);
            ImageQuality = ini.GetInt(section, "ImageQuality", 75);
            // When the count is zero or less, Metadata is left exactly as it was before this call.
            int metadataCount = ini.GetInt(section, "MetadataCount");
            if (metadataCount > 0)
            {
                // An existing list is reused but cleared, so the loaded pairs replace earlier ones
                // rather than extending them.
                Metadata ??= new List<Tuple<string, string>>();
                Metadata.Clear();
                for (int i = 0; i < metadataCount; i++)
                {
                    // Key and value are the first and second strings stored under the single key
                    // M_i, the same pair Set writes with SetStrings; the index argument 1 selects
                    // the second string.
                    string key = ini.GetString(section, $"M_{i}"),
                        value = ini.GetString(section, $"M_{i}", null, 1);
                    // Reading stops at the first pair with an empty key or value, so with
                    // MetadataCount=3 and M_1 empty, only M_0 is kept.
                    if (key.IsNullOrEmpty() || value.IsNullOrEmpty()) break;
                    Metadata.Add(new Tuple<string, string>(key, value));
                }
            }
            whatToDoWithExistingAttachments.Get(ini, section);
            // The list is emptied, not set to null, so a list that already exists stays non-null
            // even when no sections are found.
            filesForAttaching?.Clear();
            // Because n++ sits inside the name, the first section tried is FFA_0. The loop ends at
            // the first missing index: with FFA_0 and FFA_1 present and FFA_2 absent, two files
            // load even if FFA_3 exists.
            for (int n = 0; ;)
            {
                string sec = $"{section}.FFA_{n++}";
                if (!ini.SectionExists(sec)) break;
                Tp_FileForAttachmentData td = new();
                td.Get(ini, sec);
                // Created only when needed, so a null list stays null when there is no FFA_0
                // section.
                filesForAttaching ??= new List<Tp_FileForAttachmentData>();
                filesForAttaching.Add(td);
            }
        }
        public override void Set(IniFile ini, string section)
        {
            base.Set(ini, section);

            ini.SetInt(section, "PdfFileVersion", (int)PdfFileVersion);
            ini.SetInt(section, "FileFormat", (int)FileFormat);
            ini.SetBool(section, "Text2Curves", Text2Curves);
            ini.SetBool(section, "Rasterize", Rasterize);
            ini.SetBool(section, "RemoveUnusedObjects", RemoveUnusedObjects);
            ini.SetFloat(section, "PageCreationWidth", PageCreationWidth);
            ini.SetFloat(section, "PageCreationHeight", PageCreationHeight);
            ini.SetBool(section, "KeepBookmarks", KeepBookmarks);
            ini.SetString(section, "NewFileBookmarksTitleTemplate", NewFileBookmarksTitleTemplate);
            ini.SetStringList(section, "BookmarkForSplit", BookmarkForSplit);
            ini.SetBool(section, "UseAnnotationInsteadOfWatermark", UseAnnotationInsteadOfWatermark);
            ini.SetInt(section, "RasterImageEncoding", (int)RasterImageEncoding);
            ini.SetInt(section, "MaxResolution", MaxResolution);
            ini.SetInt(section, "ImageQuality", ImageQuality);
            // MetadataCount and the M_i keys are written only for a non-empty list, in the same
            // two-string form Get reads back.
            if (Metadata.IsNullOrEmpty() == false)
            {
                ini.SetInt(section, "MetadataCount", Metadata.Count);
                for (int i = 0; i < Metadata.Count; i++)
                    ini.SetStrings(section, $"M_{i}", new[] { Metadata[i].Item1, Metadata[i].Item2 });
            }
            whatToDoWithExistingAttachments.Set(ini, section);
            // Sub-section names follow the FFA_i pattern that Get walks and are numbered from 0
            // with no gaps, so every written entry can be read back.
            if (filesForAttaching.IsNullOrEmpty() == false)
            {
                int i = 0;
                foreach (Tp_FileForAttachmentData td in filesForAttaching)
                    td.Set(ini, $"{section}.FFA_{i++}");
            }
        }

        public override void Assign(FormatSaveSettings rhs)
        {
            // A null argument or self-assignment does nothing.
            if (rhs == null || ReferenceEquals(this, rhs)) return;

            base.Assign(rhs);

            // Only another Pdf_SaveSettings supplies the PDF fields; any other FormatSaveSettings
            // contributes just the shared base values.
            if (rhs is Pdf_SaveSettings pss)
            {
                PdfFileVersion = pss.PdfFileVersion;
                FileFormat = pss.FileFormat;
                RasterImageEncoding = pss.RasterImageEncoding;
                MaxResolution = pss.MaxResolution;
                ImageQuality = pss.ImageQuality;
                Rasterize = pss.Rasterize;
                Text2Curves = pss.Text2Curves;
                RemoveUnusedObjects = pss.RemoveUnusedObjects;
                PageCreationWidth = pss.PageCreationWidth;
                PageCreationHeight = pss.PageCreationHeight;
                KeepBookmarks = pss.KeepBookmarks;
                NewFileBookmarksTitleTemplate = pss.NewFileBookmarksTitleTemplate;
                // ToList gives this object its own list, so later edits to either list do not
                // affect the other. An empty source list becomes null here.
                BookmarkForSplit = pss.BookmarkForSplit.IsNullOrEmpty() ? null : pss.BookmarkForSplit.ToList();
                UseAnnotationInsteadOfWatermark = pss.UseAnnotationInsteadOfWatermark;
                // A null source stays null, but unlike the other two lists, an empty source is
                // copied as an empty list.
                Metadata = pss.Metadata?.ToList();
                // Copies into the existing readonly instance instead of replacing it.
                whatToDoWithExistingAttachments?.Assign(pss.whatToDoWithExistingAttachments);
                // Same rule as BookmarkForSplit: an empty source becomes null; otherwise a new
                // list is made that holds the same Tp_FileForAttachmentData objects.
                filesForAttaching = pss.filesForAttaching.IsNullOrEmpty() ? null : pss.filesForAttaching.ToList();
            }
        }

        public override void Set_Format_PIL(PropertyItemList lst, in IniFile from, string section, string g = null)
        {
            base.Set_Format_PIL(lst, in from, section, g);

            // The picker is backed by a fresh Pdf_SaveSettings and the incoming ini. It is created
            // with the normal add call, removed from the end of the list, and then put in the slot
            // of an existing MinSize item, if there is one, instead of staying appended.
            CustomDialogPickerItem ci = lst.AddCustomDialogPicker(g, section, T._("Minimize file size"),
                new CustomDialogData<PdfSaveSettings_PickerControl>(in from, new Pdf_SaveSettings()));
            lst.RemoveAt(lst.Count - 1);
            lst.TryReplaceItem(section, "MinSize", ci);

            // Split mode values: 0 splits by pages, 1 by bookmarks, and 0 is the default.
            List<Tuple<string, int>> lt = new() { Tuple.Create("By pages", 0),
                Tuple.Create("By bookmarks", 1) };
            lst.AddListBox(g, section, "SplitMode", T._("Split mode"), from.GetInt(section, "SplitMode", 0), 0, lt);
            // Number of pages per output file, from 1 up to int.MaxValue, default 1.
            lst.AddLongUpDown(g, section, "SplitStep", T._("Split multipage PDF by"), from.GetInt(section, "SplitStep", 1), 1, 1, int.MaxValue, 1, T._("{0} page(s) per file")).
                HelpTooltip = T._("Splitting can be done into single pages (by default) or a defined number of pages you need. " +
                "For example: Split multipage PDF by: 5 pages per file");

            // lt is reused for the version names; v15 serves as both the ini fallback and the
            // reset default.
            lt = PDF.GetVersionNameTuples();
            lst.AddListBox(g, section, "PdfFileVersion", T._("File version"), from.GetInt(section, "PdfFileVersion", (int)PDF.FileVersion.v15), (int)PDF.FileVersion.v15, lt).
                HelpTooltip = T._("Select the version of PDF format from a range of v13 - v17, v20");

            lt = PDF.GetFormatNameTuples();
            lst.AddListBox(g, section, "FileFormat", T._("PDF file format"), from.GetInt(section, "FileFormat", (int)PDF.Format.PDF_Regular), (int)PDF.Format.PDF_Regular, lt).
                HelpTooltip = T._("Select the PDF file format, for example, PDF/A or standard PDF");

            lst.AddBool(g, section, "Rasterize", T._("Flatten PDF (non-searchable text)"), from.GetBool(section, "Rasterize", false), false).
                HelpTooltip = T._("Flattening a PDF merges all content layers (text, graphics, annotations, etc.) into a single image layer using rasterization. " +
                "As a result, any text in the document becomes non-searchable and cannot be selected or copied. " +
                "The output is a rasterized PDF (also known as a bitmap or image-based PDF)");

            // The text-to-curves option appears only when useABC is set.
            if (useABC)
            {
                lst.AddBool(g, section, "Text2Curves", T._("Text to curves"), from.GetBool(section, "Text2Curves", false), false).
                    HelpTooltip = T._("Convert text to curves to prevent documents with sensitive data from editing (the output PDF will be non-searchable)");
            }

            lst.AddBool(g, section, "RemoveUnusedObjects", T._("Remove unused objects"), from.GetBool(section, "RemoveUnusedObjects", true), true).
                HelpTooltip = T._("Remove unused objects from PDF file");

            lst.AddFloat(g, section, "PageCreationWidth", T._("Page creation width"), from.GetFloat(section, "PageCreationWidth", -1), -1);
            lst.AddFloat(g, section, "PageCreationHeight", T._("Page creation height"), from.GetFloat(section, "PageCreationHeight", -1), -1);

            lst.AddBool(g, section, "KeepBookmarks", T._("Keep source file's bookmarks"), from.GetBool(section, "KeepBookmarks", true), true).
                HelpTooltip = T._("Keep bookmarks if they are present in the source files. " +
                "If your Word files, for example, already have bookmarks, the program will keep them when converting to PDF");

            // The start value falls back to an empty string here, while Get falls back to null for
            // the same key.
            lst.AddMacrosPicker(g, section, "NewFileBookmarksTitleTemplate", T._("New file bookmarks title template"),
                from.GetString(section, "NewFileBookmarksTitleTemplate", ""), "",
                MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, false, false)).
                HelpTooltip = T._("Use the filenames of source files as bookmarks");

            lst.AddBool(g, section, "UseAnnotationInsteadOfWatermark", T._("Use annotation instead of watermark"),
                from.GetBool(section, "UseAnnotationInsteadOfWatermark", false), false).
                HelpTooltip = T._("Use annotation instead of watermark where possible");

            // Attachment options are read from the same section into a new instance, which adds
            // its own items to the list.
            Tp_WhatToDoWithExistingAttachments.FromIni(from, section).Set(lst, g, section);
        }
    }
}
