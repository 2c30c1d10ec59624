/*
 * Provides the dialog page for configuring a copy-attachments-by-mask task. Its OutputFolder,
 * OutputFilenameTemplate and Masks properties read and write straight into a
 * Tp_CopyAttachmentsByMask instance, which TpObj also exposes. Two further instances of the same
 * type act as snapshots. One is taken on Save and put back on Restore or when the output folder
 * cannot be created. The other protects the other fields while the folder browse button is in use.
 * The ini file fills the live data, and userData only supplies the values compared by IsDefault.
 */
namespace Utils.Controls
{
    using System;
    using System.Linq;
    using System.Timers;
    using System.Windows;
    using System.Windows.Threading;
    using System.Windows.Controls;
    using TaskProcessor.Communicator;
    using Localization = Utils.Localization;

    /// <summary>
    /// Interaction logic for CopyAttachmentsByMask_PickerControl.xaml
    /// </summary>
    public partial class CopyAttachmentsByMask_PickerControl : CustomDialogPickerBase
    {
        #region Properties

        public string OutputFolder
		{
			get { return data.outputFolder; }
			set { data.outputFolder = value; }
		}

		public string OutputFilenameTemplate
		{
			get { return data.outputFilenameTemplate; }
			set { data.outputFilenameTemplate = value; }
		}

		public string Masks
		{
			get { return data.masks; }
			set { data.masks = value; }
		}

        public override Tp_Base TpObj => data;

        #endregion Properties

        #region Fields 

        private readonly Tp_CopyAttachmentsByMask data = new Tp_CopyAttachmentsByMask();
        /// <summary>
        /// Snapshot for UpdateData: filled on Save, copied back on Restore or on a failed folder
        /// check.
        /// </summary>
        private readonly Tp_CopyAttachmentsByMask _s_data = new Tp_CopyAttachmentsByMask();
        /// <summary>
        /// Holds the data from just before the folder browse button runs, so
        /// AfterBrowseFolderBtnClick can bring back the other fields.
        /// </summary>
        private readonly Tp_CopyAttachmentsByMask _s2_data = new Tp_CopyAttachmentsByMask();
        private Tp_CopyAttachmentsByMask defaultData;

        #endregion Fields

        private bool IsFilledIn()
        {
            return !data.IsEmpty();
        }

        public CopyAttachmentsByMask_PickerControl()
        {
            InitializeComponent();
            OutputFolder_edt.MacrosList = MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, false, false).ToList();
        }

		/// <summary>
		/// Loaded can fire repeatedly, so this flag keeps the browse hooks from being subscribed
		/// more than once, which would make them run several times per click.
		/// </summary>
		private bool delegatesAdded = false;
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
			if (parent != null)
			{
				if (!delegatesAdded)
				{
					delegatesAdded = true;
					Folder_edt.OnFolderButtonClick_Hook1 += BeforeBrowseFolderBtnClick;
					Folder_edt.OnFolderButtonClick_Hook2 += AfterBrowseFolderBtnClick;
				}
				parent.ShowResizeGrip();
			}
		}

        private void BeforeBrowseFolderBtnClick()
        {
			_s2_data.Assign(data);
        }

        /// <summary>
        /// Every field is reverted to the pre-browse snapshot except the folder text, which is read
        /// first and written back afterwards so the browsed choice survives.
        /// </summary>
        private void AfterBrowseFolderBtnClick()
        {
            parent?.FastPopupOpen();
			var folder = Folder_edt.Text;
			data.Assign(_s2_data);

			Folder_edt.Text = folder;
            OnPropertyChanged();
        }


        #region Base overrides

        public override string Title => IsFilledIn() ? data.outputFolder : null;

        /// <summary>
        /// With no default data supplied through userData, the page always counts as default.
        /// </summary>
        public override bool IsDefault => defaultData?.Equals(data) ?? true;

        public override void Deserialize(IniFile ini, string section, string name)
        {
			if (ini != null)
				data.Get(ini, section, name);

            // Unlike the ini values, userData only sets the defaults that IsDefault compares
            // against and leaves the live data alone.
            if (userData is Tp_CopyAttachmentsByMask defdata)
            {
                defaultData = defdata;
            }
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
			data.Set(ini, section, name);
        }

        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
					_s_data.Assign(data);
                    OnPropertyChanged();
                    break;
                case ActualData.Restore:
					data.Assign(_s_data);
                    break;
                case ActualData.GetFromControls:
					// The folder is created only when it is missing. If it is missing and cannot
					// be created, a warning is shown and the data reverts to the last saved
					// snapshot.
					if (!OutputFolder.FolderExists() && !OutputFolder.CreateFolder())
					{
						RichMsgBox.Show(string.Format(Localization.T._("Unable to create output folder: \"{0}\""), OutputFolder),
							Localization.T._("Warning"), RichMsgBox.ButtonKind.OK, MessageBoxImage.Warning);
						data.Assign(_s_data);
					}
                    break;
            }
        }

        #endregion Base overrides
    }
}
