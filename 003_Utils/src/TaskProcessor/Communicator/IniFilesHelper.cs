/*
 * Maps several settings objects to and from INI entries and provides helpers for the sections and
 * lists that hold them. Each Tp_ class derives from Tp_Base and overrides Get and Set as a pair
 * over the same names and item positions, so what Set writes, Get reads back. Where a static
 * FromIni exists, it creates the object and calls Get. Some FromIni methods return null when a
 * required value is missing, and the list readers use that null to stop. HelperListWrapper,
 * EditOperationsHelper and IniFileHelper build on these to handle helper lists by file type,
 * numbered edit-operation sections, converted-file lists and custom texts.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace TaskProcessor.Communicator
{
    /// <summary>
    /// Holds a destination path and a source file name, both stored under a single entry name, at
    /// item 0 and item 1.
    /// </summary>
    public class Tp_ConvertedFile : Tp_Base
    {
        public string dstFilePath;
        public string srcFileName;

        /*---------- from ini file ----------*/
        public static Tp_ConvertedFile FromIni(IniFile ini, string section, string name)
        {
            Tp_ConvertedFile c = new Tp_ConvertedFile();
            c.Get(ini, section, name);
            // An empty destination path makes FromIni return null. GetConvertedFileList relies on
            // this null to stop its F_0, F_1, ... scan.
            return !c.dstFilePath.IsNullOrEmpty() ? c : null;
        }

        public override void Get(IniFile ini, string section, string name)
        {
            // The call without a position reads the first item of the entry. The next line reads
            // item 1 of the same entry, with null as its default.
            dstFilePath = ini.GetString(section, name);
            srcFileName = ini.GetString(section, name, null, 1);
        }

        /*---------- to ini file ----------*/

        public override void Set(IniFile ini, string section, string name)
        {
            // Set writes to the same positions that Get reads, so a Set followed by a Get restores
            // both fields.
            ini.SetString(section, name, dstFilePath);
            ini.SetString(section, name, srcFileName, 1);
        }
    }

    /*--------------------------------------------------*/
    public class Tp_SourceFileFormatSettings : Tp_Base
    {
        /// <summary>
        /// The format starts as Unknown. FromIni returns null when the format read from the entry
        /// is Unknown.
        /// </summary>
        public FileType format = FileType.Unknown;
        public bool uploadingFileToInternet;


        /*--------- from ini file ---------*/

        public static Tp_SourceFileFormatSettings FromIni(IniFile ini, string section, string name)
        {
            Tp_SourceFileFormatSettings s = new Tp_SourceFileFormatSettings();
            s.Get(ini, section, name);
            return s.format != FileType.Unknown ? s : null;
        }

        public override void Get(IniFile ini, string section, string name)
        {
            // The stored integer is cast straight to FileType, and the upload flag comes from item
            // 1 of the same entry.
            format = (FileType)ini.GetInt(section, name, -1);
            uploadingFileToInternet = ini.GetBool(section, name, false, 1);
        }

        /*--------- to ini file ---------*/

        public override void Set(IniFile ini, string section, string name)
        {
            ini.SetInt(section, name, (int)format);
            ini.SetBool(section, name, uploadingFileToInternet, 1);
        }
    }

    /*--------------------------------------------------*/
    public class Tp_SignerData : Tp_Base
    {
        /// <summary>
        /// Get replaces these initial values with its own defaults when entries are absent: 0 for
        /// offsets and sizes, 1 for positions and units, and 0 for certSource. The initializers
        /// therefore hold only for objects that have not been loaded from an ini.
        /// </summary>
        public string pageRange = "all";
        public CertSource certSource;
        public string certFilepath;
        public string password;
        public string certThumbprint;
        public System.Security.Cryptography.X509Certificates.StoreName storeName = System.Security.Cryptography.X509Certificates.StoreName.My;
        public System.Security.Cryptography.X509Certificates.StoreLocation storeLocation = System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser;
        public string pin;
        public Position horPos = Position.super, verPos = Position.super;
        public decimal horOffset = -3, verOffset = -3, width = 7, height = 7;
        public Measurement.Unit units = Measurement.Unit.Percent;
        public string contactInfo, location, reason;

        /*--------- from ini file ---------*/

        public static Tp_SignerData FromIni(IniFile ini, string section)
        {
            Tp_SignerData d = new Tp_SignerData();
            // Passing null as the name works because Get and Set use fixed entry names inside the
            // section, so the section alone identifies the signer.
            d.Get(ini, section, null);
            return d;
        }

        public void Assign(Tp_SignerData rhs)
        {
            // Skips a null source and self-assignment. It copies the base-class state through
            // TpBaseAssign first, then copies every field of this class.
            if (rhs != null && this != rhs)
            {
                Tp_Base b = rhs;
                this.TpBaseAssign(in b);

                /*---------------------*/
                pageRange = rhs.pageRange;
                certSource = rhs.certSource;
                certFilepath = rhs.certFilepath;
                password = rhs.password;
                certThumbprint = rhs.certThumbprint;
                storeName = rhs.storeName;
                storeLocation = rhs.storeLocation;
                pin = rhs.pin;
                horPos = rhs.horPos;
                verPos = rhs.verPos;
                horOffset = rhs.horOffset;
                verOffset = rhs.verOffset;
                width = rhs.width;
                height = rhs.height;
                units = rhs.units;
                contactInfo = rhs.contactInfo;
                location = rhs.location;
                reason = rhs.reason;
            }
        }

        public override void Get(IniFile ini, string section, string name)
        {
            // The base class reads its own entries before the signer-specific ones. Set mirrors
            // this by calling base.Set first.
            base.Get(ini, section, name);
            /*--------------------*/
            pageRange = ini.GetString(section, "PageRange", "all");
            certSource = (CertSource)ini.GetInt(section, "certSource", 0);
            certFilepath = ini.GetString(section, "certFilepath", "");
            // The password and the pin go through the encrypted get/set pair. Set must keep using
            // SetEncryptedString for both, or Get will not read them back.
            password = ini.GetEncryptedString(section, "password", "");
            certThumbprint = ini.GetString(section, "certThumbprint", "");
            storeName = (System.Security.Cryptography.X509Certificates.StoreName)ini.GetInt(section, "storeName", (int)System.Security.Cryptography.X509Certificates.StoreName.My);
            storeLocation = (System.Security.Cryptography.X509Certificates.StoreLocation)ini.GetInt(section, "storeLocation", (int)System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            pin = ini.GetEncryptedString(section, "pin", "");
            // The single "Position" entry packs seven items. Item 0 is horPos, 1 is verPos, 2 is
            // horOffset, 3 is verOffset, 4 is width, 5 is height and 6 is units. Keep Get and Set
            // on this same layout.
            horPos = (Position)ini.GetInt(section, "Position", 1);
            verPos = (Position)ini.GetInt(section, "Position", 1, 1);
            horOffset = ini.GetFloat(section, "Position", 0m, 2);
            verOffset = ini.GetFloat(section, "Position", 0m, 3);
            width = ini.GetFloat(section, "Position", 0m, 4);
            height = ini.GetFloat(section, "Position", 0m, 5);
            units = (Measurement.Unit)ini.GetInt(section, "Position", 1, 6);
            contactInfo = ini.GetString(section, "contactInfo", "");
            location = ini.GetString(section, "location", "");
            reason = ini.GetString(section, "reason", "");
        }

        /*--------- to ini file ---------*/

        public override void Set(IniFile ini, string section, string name)
        {
            base.Set(ini, section, name);
            /*---------------*/
            ini.SetString(section, "PageRange", pageRange);
            ini.SetInt(section, "certSource", (int)certSource);
            ini.SetString(section, "certFilepath", certFilepath);
            ini.SetEncryptedString(section, "password", password);
            ini.SetString(section, "certThumbprint", certThumbprint);
            ini.SetInt(section, "storeName", (int)storeName);
            ini.SetInt(section, "storeLocation", (int)storeLocation);
            ini.SetEncryptedString(section, "pin", pin);
            // Items 0 and 1 are written together by SetInts. Items 2 to 6 are then written one by
            // one by index, matching the layout Get reads.
            ini.SetInts(section, "Position", new int[] { (int)horPos, (int)verPos });
            ini.SetFloat(section, "Position", horOffset, 2);
            ini.SetFloat(section, "Position", verOffset, 3);
            ini.SetFloat(section, "Position", width, 4);
            ini.SetFloat(section, "Position", height, 5);
            ini.SetInt(section, "Position", (int)units, 6);
            ini.SetString(section, "contactInfo", contactInfo);
            ini.SetString(section, "location", location);
            ini.SetString(section, "reason", reason);
        }

        /// <summary>
        /// The enum is stored as its integer, 0 to 2 in declaration order, and a missing entry
        /// reads as 0, which is StandaloneCertificateFile. Reordering the members would change the
        /// meaning of saved files.
        /// </summary>
        public enum CertSource:int
        {
            StandaloneCertificateFile,
            WindowsCertificateStore,
            CryptographicServiceProvider
        }
    }

    /*--------------------------------------------------*/
    public class Tp_SignerCustomAppearance : Tp_Base
    {
        public string signatureImage;
        public bool isVisible = true;
        public string contactInfoLabel;
        public string digitalSignedLabel;
        public string locationLabel;
        public string reasonLabel;
        /// <summary>
        /// Each instance creates its own Tp_Font. Assign copies values into that object rather than
        /// replacing the reference, so two appearances never share one font.
        /// </summary>
        public Tp_Font font = new Tp_Font { family = "Arial", size = 8 };
        public bool showProperties;


        /*--------- from ini file ---------*/

        public static Tp_SignerCustomAppearance FromIni(IniFile ini, string section)
        {
            Tp_SignerCustomAppearance s = new Tp_SignerCustomAppearance();
            s.Get(ini, section, null);
            return s;
        }

        public void Assign(Tp_SignerCustomAppearance rhs)
        {
            // Skips a null source and self-assignment, copies the base-class state, then copies
            // the labels, flags and font.
            if (rhs != null && this != rhs)
            {
                Tp_Base b = rhs;
                this.TpBaseAssign(in b);

                /*---------------------*/
                signatureImage = rhs.signatureImage;
                contactInfoLabel = rhs.contactInfoLabel;
                digitalSignedLabel = rhs.digitalSignedLabel;
                locationLabel = rhs.locationLabel;
                reasonLabel = rhs.reasonLabel;
                showProperties = rhs.showProperties;
                isVisible = rhs.isVisible;
                font.Assign(in rhs.font);
            }
        }

        public override void Get(IniFile ini, string section, string name)
        {
            base.Get(ini, section, name);
            /*--------------------*/
            signatureImage = ini.GetString(section, "signatureImage", "");
            contactInfoLabel = ini.GetString(section, "contactInfoLabel", "");
            digitalSignedLabel = ini.GetString(section, "digitalSignedLabel", "");
            locationLabel = ini.GetString(section, "locationLabel", "");
            reasonLabel = ini.GetString(section, "reasonLabel", "");
            showProperties = ini.GetBool(section, "showProperties", false);
            // A missing isVisible entry reads as true, which matches the field's initial value.
            isVisible = ini.GetBool(section, "isVisible", true);
            // The font is read through the entry name "font" inside the same section as the
            // appearance.
            font.Get(ini, section, "font");
        }

        /*--------- to ini file ---------*/

        public override void Set(IniFile ini, string section, string name)
        {
            base.Set(ini, section, name);
            /*---------------*/
            ini.SetString(section, "signatureImage", signatureImage);
            ini.SetString(section, "contactInfoLabel", contactInfoLabel);
            ini.SetString(section, "digitalSignedLabel", digitalSignedLabel);
            ini.SetString(section, "locationLabel", locationLabel);
            ini.SetString(section, "reasonLabel", reasonLabel);
            ini.SetBool(section, "showProperties", showProperties);
            ini.SetBool(section, "isVisible", isVisible);
            // The font's EnabledForDisplay is copied from this object just before writing, so the
            // saved font entries carry the parent's flag.
            font.EnabledForDisplay = EnabledForDisplay;
            font.Set(ini, section, "font");
        }
    }

    /****************************************************************************/

    public static class HelperListWrapper
    {
        /// <summary>
        /// Reads entries named prefix plus extension, for example prefix "Helper_" with the entry
        /// "Helper_docx". It builds the dummy file name "A.docx" and asks fileInfo for its
        /// FileType. It then collects the helper names stored at items 0, 1, ... of that entry
        /// until the first empty item. Names that do not parse, and entries whose extension is not
        /// recognized, are dropped. It returns true only when at least one file type got a helper;
        /// otherwise helperList stays null.
        /// </summary>
        public static bool Get(in IniFile from, string section, string prefix, FilesInfo fileInfo, out Dictionary<FileType, List<HelperId>> helperList)
        {
            helperList = null;
            /*-------------*/
            List<string> namesList = from.EnumNames(section, prefix);
            if(namesList != null)
            {
                /*--- dummy file names to obtain file types (all file types but pdf) ---*/
                foreach (string valueName in namesList)
                {
                    // An entry equal to the prefix alone has no extension and is skipped.
                    if(valueName.Length > prefix.Length)
                    {
                        string ext = valueName.Substring(prefix.Length);
                        /*---------------------------*/
                        if (fileInfo.GetFileType("A." + ext, out FileType ft, false) == 0)
                        {
                            List<HelperId> helperIdList = new List<HelperId>();
                            for (int i = 0; true; i++)
                            {
                                string helperName = from.GetString(section, valueName, null, i);
                                if (helperName.IsNullOrEmpty())
                                    break;
                                /*---- valid helper ids only ----*/
                                HelperId id = helperName.TryEnumParse<HelperId>(HelperId.Unknown, true);
                                if (id != HelperId.Unknown)
                                    helperIdList.Add(id);
                            }

                            // When two extensions map to the same FileType, their helper lists are
                            // appended under that one key.
                            if (!helperIdList.IsEmpty())
                            {
                                if (helperList == null)
                                    helperList = new Dictionary<FileType, List<HelperId>>();
                                /*------------------*/
                                if (helperList.ContainsKey(ft))
                                    helperList[ft].AddRange(helperIdList);
                                else
                                    helperList[ft] = helperIdList;
                            }
                        }
                    }
                }
            }
            return !helperList.IsNullOrEmpty();
        }

        /// <summary>
        /// Writes each helper at item i of the entry named prefix plus the FileType name. Get
        /// treats that same suffix as a file extension, so reading it back depends on fileInfo
        /// recognizing the enum name as one. A null or empty dictionary writes nothing.
        /// </summary>
        public static void Set(IniFile to, string section, string prefix, Dictionary<FileType, List<HelperId>> helperList)
        {
            if (helperList.IsNullOrEmpty())
                return;

            foreach (KeyValuePair<FileType, List<HelperId>> pair in helperList)
            {
                /*---- fileSet: 1, 2, 3 etc.  ----*/
                for (int i = 0; i < pair.Value.Count; i++)
                    to.SetString(section, prefix + pair.Key.ToString(), pair.Value[i].ToString(), i);
            }
        }
    }

    /****************************************************************************/

    public static class EditOperationsHelper
    {
        /// <summary>
        /// Parses the ProcId from the text after the second underscore. For a name built by
        /// MakeSectionName, such as EditOper_3_PageRotate, that text is PageRotate. Any exception,
        /// for example from a null name, is caught and gives false.
        /// </summary>
        public static bool TryGetProcId(string sectionName, out ProcId procId)
        {
            procId = ProcId.Undefined;
            try
            {
                if(Enum.TryParse(sectionName.Substring(sectionName.IndexOfNth("_", 2) + 1), out procId))
                    return true;
            }
            catch { }
            /*-------------------*/
            return false;
        }

        /*--------- has to be compatible with the engine; ----------*/
        /*---- the sections names have to be sortable (from 1) -----*/
        public static string MakeSectionName(int idx, ProcId pid)
        {
            // idx is zero-based and the section number is one-based. For example, idx 0 with
            // PageRotate gives EditOper_1_PageRotate.
            return string.Format("EditOper_{0}_{1}", idx + 1, pid);
        }

        /*-------------------*/
        public static void EnumAllEditOperations(IniFile from, Func<ProcId, string, int, Tp_Base, bool> someAction, bool sort = false, string prefix = "EditOper_")
        {
            // Calls someAction once per section whose ProcId parses and appears in the switch
            // below. The callback receives the ProcId, the section name, the section's position in
            // the enumerated list, and the settings object from the matching FromIni. A false
            // return from someAction ends the whole enumeration at once.
            if (from == null)
                return;

            List<string> list = from.EnumSections(prefix);
            if(list != null)
            {
                // Without sort, sections are visited in the order EnumSections returns them.
                if(sort)
                    list.Sort();
                /*---------*/
                int i = 0;
                foreach (string section in list)
                {
                    // Sections with no parsable ProcId, or with a ProcId not handled below, get no
                    // callback.
                    if (TryGetProcId(section, out ProcId pid))
                    {
                        switch(pid)
                        {
                            case ProcId.PageAutoRotate:
                                if (!someAction(pid, section, i, Tp_AutoRotatePages.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.AddTextWatermark:
                            case ProcId.AddTextAnnotation:
                                if (!someAction(pid, section, i, Tp_TextWatermark.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.AddImageWatermark:
                                if (!someAction(pid, section, i, Tp_ImageWatermark.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageResize:
                                if (!someAction(pid, section, i, Tp_Scale.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageRotate:
                                if (!someAction(pid, section, i, Tp_RotatePages.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageGrayscale:
                                if (!someAction(pid, section, i, Tp_GrayscalePages.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PagePainter:
                                if (!someAction(pid, section, i, Tp_PagePainter.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageAutoCrop:
                                if (!someAction(pid, section, i, Tp_AutoCrop.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.AddBarcode:
                                if (!someAction(pid, section, i, Tp_BarcodeWatermark.FromIni(from, section)))
                                    return;
                                break;
                            // PageCropMargins and PageCanvasRectangle both load their settings as
                            // Tp_CropSizeto.
                            case ProcId.PageCropMargins:
                                if (!someAction(pid, section, i, Tp_CropSizeto.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageCanvasRectangle:
                                if (!someAction(pid, section, i, Tp_CropSizeto.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.InsertBlankPages:
                                if (!someAction(pid, section, i, Tp_InsertBlankPages.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageRasterize:
                                if (!someAction(pid, section, i, Tp_Rasterization.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageReplaceColor:
                                if (!someAction(pid, section, i, Tp_ReplaceColor.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.PageTextRemove:
                                if (!someAction(pid, section, i, Tp_RemoveText.FromIni(from, section)))
                                    return;
                                break;
                            case ProcId.InsertPageFromFile:
                                if (!someAction(pid, section, i, Tp_InsertPageFromFile.FromIni(from, section)))
                                    return;
                                break;
                        }
                    }
                    // i is advanced for every section, including skipped ones, so it is the
                    // position in the list, not a count of callbacks.
                    i++;
                }
            }
        }

        /// <summary>
        /// Returns the names of EditOper_ sections whose EnabledForDisplay is true. A section
        /// without that entry counts as enabled, and the result is null when no section qualifies.
        /// </summary>
        public static List<string> EnumEnabledOnlyEditOpers(IniFile from)
        {
            if(from.IsNullOrEmpty())
                return null;

            List<string> newList = null;
            List<string> list = from.EnumSections("EditOper_");
            if (!list.IsNullOrEmpty())
            {
                foreach (string section in list)
                {
                    if (from.GetBool(section, "EnabledForDisplay", true))
                    {
                        if (newList == null)
                            newList = new List<string>();
                        /*--------------*/
                        newList.Add(section);
                    }
                }
            }
            return newList;
        }

        /// <summary>
        /// Copies each enabled section into a new IniFile. A null prefix falls back to "EditOper_",
        /// and the result is null when no section is enabled or the source is null or empty.
        /// </summary>
        public static IniFile CloneEnabledOnlyEditOpers(IniFile from, string prefix = "EditOper_")
        {
            if(from.IsNullOrEmpty())
                return null;

            IniFile newFile = null;
            List<string> list = from.EnumSections(prefix ?? "EditOper_");
            if (!list.IsNullOrEmpty())
            {
                foreach (string section in list)
                {
                    if (from.GetBool(section, "EnabledForDisplay", true))
                    {
                        if (newFile == null)
                        {
                            newFile = new IniFile();
                        }

                        newFile.Add(from.Clone(section));
                    }
                }
            }
            return newFile;
        }
    }

    public static class IniFileHelper
    {
        public static void RemoveSecurityInfo(this IniFile ini)
        {
            // Entries with these names are removed. The null section argument is passed unchanged
            // to RemoveEntries.
            string[] names = new string[] {"Password", "KeyFilePassword", "ClientId", "ClientSecretValue", "TenantId", "SrcPwd", "DstPwd" };
            ini.RemoveEntries(null, names);
        }

        /// <summary>
        /// Reads F_0, F_1, ... in order and stops at the first entry whose destination path is
        /// empty. A gap therefore ends the list, and the result is null when F_0 is missing.
        /// </summary>
        public static List<Tp_ConvertedFile> GetConvertedFileList(this IniFile ini, string section)
        {
            List<Tp_ConvertedFile> list = null;
            for (int i = 0; true; i++)
            {
                string name = string.Format("F_{0}", i);
                Tp_ConvertedFile c = Tp_ConvertedFile.FromIni(ini, section, name);
                if (c == null)
                    break;

                /*------*/
                if (list == null)
                    list = new List<Tp_ConvertedFile>();
                list.Add(c);
            }
            return list;
        }

        /*-----------------*/
        public static Dictionary<int, string> CustomTextsFromIni(IniFile ini, string section)
        {
            Dictionary<int, string> dictionary = null;
            // Collects entries named CustomText_<n> into a dictionary keyed by n. For example,
            // CustomText_4 is stored under key 4.
            List<string> list = ini.EnumNames(section, "CustomText_");
            if (!list.IsNullOrEmpty()) //ini file can contain other name/value pairs than CustomText_<n>
            {
                // The bare name "CustomText" is removed before parsing, so only suffixed names are
                // considered.
                list.Remove("CustomText");
                foreach (string name in list)
                {
                    // Names whose suffix is not an integer are skipped. If two names parse to the
                    // same number, the later one overwrites the earlier value.
                    if (int.TryParse(name.TrimStart("CustomText_", true), out int n))
                    {
                        if (dictionary == null)
                            dictionary = new Dictionary<int, string>();
                        dictionary[n] = ini.GetString(section, name);
                    }
                }
            }
            // The result is null when no name parses.
            return dictionary;
        }

        /// <summary>
        /// Writes the items as F_0, F_1, ... in list order, the same names GetConvertedFileList
        /// reads. A null or empty list writes nothing.
        /// </summary>
        public static void SetConvertedFileList(this IniFile ini, List<Tp_ConvertedFile> list, string section)
        {
            if (list.IsNullOrEmpty())
                return;

            for (int i = 0; i < list.Count; i++)
            {
                /*-----------------*/
                list[i].Set(ini, section, string.Format("F_{0}", i));
            }
        }
    }
}
