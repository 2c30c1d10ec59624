/*
 * Edits the settings for a signer certificate and its visible signature: where the certificate
 * comes from (a file or a Windows store location and store name), the thumbprint, password and
 * PIN, where the signature sits on the page, and labels, image and font. Every property reads and
 * writes one of two shared objects: `data` for certificate and placement settings, `data2` for
 * appearance. `Tp_Mixed` wraps both objects and is exposed as `TpObj`. `Deserialize` and
 * `Serialize` move both objects to and from an ini section, and `UpdateData` saves a snapshot or
 * restores one. `Title`, `TitleColor` and `IsDefault` are derived from the current contents.
 */
using System;
using System.CodeDom.Compiler;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Utils.Security;
using Tp_Base = TaskProcessor.Communicator.Tp_Base;
using Tp_SignerData = TaskProcessor.Communicator.Tp_SignerData;
using Tp_SignerCustomAppearance = TaskProcessor.Communicator.Tp_SignerCustomAppearance;
using static Utils.Localization.T;

namespace Utils.Controls
{
	public partial class SignerData_PickerControl
	{
		/// <summary>
		/// Holds the certificate and placement settings behind most properties; the same instance
		/// goes into `Tp_Mixed`, so writes through the properties are seen through `TpObj`.
		/// </summary>
		private readonly Tp_SignerData data = new Tp_SignerData();
		/// <summary>
		/// Snapshot of `data` taken on `ActualData.Save` and copied back on `ActualData.Restore`.
		/// </summary>
		private readonly Tp_SignerData _s_data = new Tp_SignerData();
		/// <summary>
		/// Holds the appearance settings (image, labels, visibility, font) behind the later
		/// properties; it is also shared with `Tp_Mixed`.
		/// </summary>
		private readonly Tp_SignerCustomAppearance data2 = new Tp_SignerCustomAppearance();
		private readonly Tp_SignerCustomAppearance _s_data2 = new Tp_SignerCustomAppearance();

		public Tp_SignerData.CertSource SertSource
		{
			get { return data.certSource; }
			set { data.certSource = value; }
		}

		public string CertFilepath
		{
			get { return data.certFilepath; }
			set { data.certFilepath = value; }
		}
		
		public string Password
		{
			get { return data.password; }
			set { data.password = value; }
		}

		public string CertThumbprint
		{
			get
			{
				string error;
				// The error text is discarded; any failed lookup just yields an empty result
				// below.
				var cert = CertificateHelper.FindCertificateByThumbprint(data.certThumbprint, StoreLocation, StoreName, false, out error);
				// The setter stores a raw thumbprint, but the getter returns the simple name of
				// the matching certificate in the store set by `StoreLocation` and `StoreName`, or
				// "" when no certificate matches, so reading does not give back what was written.
				if (cert == null)
					return "";
				return GetSimpleName( cert );
			}
			set { data.certThumbprint = value; }
		}
		
		public StoreName StoreName
		{
			get { return data.storeName; }
			set { data.storeName = value; }
		}
		
		public StoreLocation StoreLocation
		{
			get { return data.storeLocation; }
			set { data.storeLocation = value; }
		}
		
		public string Pin
		{
			get { return data.pin; }
			set { data.pin = value; }
		}
		
        public Position AlignX
        {
            get { return data.horPos; }
            set { data.horPos = value; }
        }

        public Position AlignY
        {
            get { return data.verPos; }
            set { data.verPos = value; }
        }
        
        public decimal OffsetX
        {
            get { return data.horOffset; }
            set { data.horOffset = value; }
        }

        public decimal OffsetY
        {
            get { return data.verOffset; }
            set { data.verOffset = value; }
        }

        public decimal RectWidth
        {
            get { return data.width; }
            set { data.width = value; }
        }

        public decimal RectHeight
        {
            get { return data.height; }
            set { data.height = value; }
        }

        public string ContactInfo
        {
            get { return data.contactInfo; }
            set { data.contactInfo = value; }
        }

        public string Location
        {
            get { return data.location; }
            set { data.location = value; }
        }

        public string Reason
        {
            get { return data.reason; }
            set { data.reason = value; }
        }
        
        /// <summary>
        /// Not backed by `data`; only `SetAllPages` derives it, from `pageRange`.
        /// </summary>
        public bool AllPages { get; set; }

        public string PageRange
        {
            get { return data.pageRange; }
            set { data.pageRange = value; }
        }

        public string SignatureImage
        {
            get { return data2.signatureImage; }
            set { data2.signatureImage = value; }
        }

        public string ContactInfoLabel
        {
            get { return data2.contactInfoLabel; }
            set { data2.contactInfoLabel = value; }
        }

        public string DigitalSignedLabel
        {
            get { return data2.digitalSignedLabel; }
            set { data2.digitalSignedLabel = value; }
        }

        public string LocationLabel
        {
            get { return data2.locationLabel; }
            set { data2.locationLabel = value; }
        }

        public string ReasonLabel
        {
            get { return data2.reasonLabel; }
            set { data2.reasonLabel = value; }
        }

        public bool ShowProperties
        {
            get { return data2.showProperties; }
            set { data2.showProperties = value; }
        }

        public bool IsVisible2
        {
	        get { return data2.isVisible; }
            set { data2.isVisible = value; }
        }
        
        //-------------

        private bool IsFilledIn()
        {
            // Only the field that belongs to the chosen source counts: a file source needs a
            // non-blank path, a store source needs a non-blank thumbprint, and any other source is
            // treated as not filled in.
            if (data.certSource == Tp_SignerData.CertSource.StandaloneCertificateFile)
                return !data.certFilepath.IsNullOrWhiteSpace();
            if (data.certSource == Tp_SignerData.CertSource.WindowsCertificateStore)
                return !data.certThumbprint.IsNullOrWhiteSpace();
            return false;
        }

		/// <summary>
		/// Returns the wrapper around the same `data` and `data2` instances, not copies.
		/// </summary>
		public override Tp_Base TpObj => mixed;
		private readonly Tp_Mixed mixed;

		public SignerData_PickerControl()
		{
			// Created first, so `mixed` shares the two objects before anything can read `TpObj`.
			mixed = new Tp_Mixed(data, data2);

			parentMargin = new Thickness(0, 4, 0, 0);
			
			InitializeComponent();
			
            // Each item's Tag carries the enum value and its Content the localized text; only
            // these two sources are offered.
            CertSource_cbx.Items.Add(new ComboBoxItem { Content = Localization.T._("Certificate file", ""), Tag = Tp_SignerData.CertSource.StandaloneCertificateFile });
            CertSource_cbx.Items.Add(new ComboBoxItem { Content = Localization.T._("Windows certificate store", ""), Tag = Tp_SignerData.CertSource.WindowsCertificateStore });

            foreach (StoreLocation storeLocation in Enum.GetValues(typeof(StoreLocation)))
            {
                // Display text is the enum name passed through `SplitToWordsByCamelCase`, and the
                // Tag keeps the enum value.
                StoreLocation_cbx.Items.Add(new ComboBoxItem { Content = storeLocation.ToString().SplitToWordsByCamelCase(), Tag = storeLocation });
            }

            foreach (StoreName storeName in Enum.GetValues(typeof(StoreName)))
            {
                // The display name is computed once and shared by both location combos.
                var name = CertificateHelper.GetCertmgrDisplayName(storeName);
                // A store is listed under a location only when `HasCertificatesForSigning` reports
                // true for that location and store pair.
                if (HasCertificatesForSigning(StoreLocation.LocalMachine, storeName))
                {
                    StoreName_LocalMachine_cbx.Items.Add(new ComboBoxItem { Content = name, Tag = storeName });
                }
                if (HasCertificatesForSigning(StoreLocation.CurrentUser, storeName))
                {
                    StoreName_CurrentUser_cbx.Items.Add(new ComboBoxItem { Content = name, Tag = storeName });
                }
            }
            // An empty combo is made editable so its Text can show the message, then it is
            // disabled so nothing can be picked.
            if (StoreName_LocalMachine_cbx.Items.IsEmpty)
            {
	            StoreName_LocalMachine_cbx.IsEditable = true;
	            StoreName_LocalMachine_cbx.Text = _("No certificates found suitable for signing", "");
                StoreName_LocalMachine_cbx.SelectedIndex = 0;
                StoreName_LocalMachine_cbx.IsEnabled = false;
            }
            if (StoreName_CurrentUser_cbx.Items.IsEmpty)
            {
                StoreName_CurrentUser_cbx.IsEditable = true;
                StoreName_CurrentUser_cbx.Text = _("No certificates found suitable for signing", "");
                StoreName_CurrentUser_cbx.SelectedIndex = 0;
                StoreName_CurrentUser_cbx.IsEnabled = false;
            }
            
            // Each tuple gives the localized text (`Item1`) and the position value stored as Tag
            // (`Item2`).
            LocalizedEnums.GetNamesOf_HorizontalPosition_T().ForEach( x => AlignX_cbx.Items.Add(new ComboBoxItem {Content = x.Item1,  Tag = x.Item2}) );
            LocalizedEnums.GetNamesOf_VerticalPosition_T  ().ForEach( x => AlignY_cbx.Items.Add(new ComboBoxItem {Content = x.Item1,  Tag = x.Item2}) );
            
			// Hook1 runs before the file picker opens; Hook2 runs after it closes, then reopens
			// the parent popup if there is a parent.
			FileTextBox_edt.OnFileButtonClick_Hook1 += () => BeforeOpenModalDialog();
			FileTextBox_edt.OnFileButtonClick_Hook2 += has => { AfterCloseModalDialog(); parent?.FastPopupOpen(); };

			SignImage_edt  .OnFileButtonClick_Hook1 += () => BeforeOpenModalDialog();
			SignImage_edt  .OnFileButtonClick_Hook2 += has => { AfterCloseModalDialog(); parent?.FastPopupOpen(); };
            

            // Runs `DoTest`. When the certificate is not reported ready, it switches back to the
            // first tab and returns false.
            OnOkBtnClicked = () =>
            {
                bool has;
                DoTest(out has);
                if (!has)
                    Tab_cnt.SelectedIndex = 0;
                return has;
            };
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// Fixes the size at the first laid-out width and height, so later content such as the
			// result text cannot make the control grow.
			MaxWidth = ActualWidth;
			Height = ActualHeight;

			// When no store under either location has signing certificates, the dialog is closed
			// with false and a warning is shown.
			if (StoreName_LocalMachine_cbx.Items.IsEmpty && StoreName_CurrentUser_cbx.Items.IsEmpty)
			{
				CloseDialog(false);
				RichMsgBox.Show(_("No certificates found suitable for signing", ""), _("Warning", ""), RichMsgBox.ButtonKind.OK, MessageBoxImage.Exclamation, null, RichMsgBox.Flags.None);
			}
		}
		
		private bool HasCertificatesForSigning(StoreLocation storeLocation, StoreName storeName)
		{
			return false;
		}

		private void SetAllPages()
		{
			// Normalises "all" to empty. For example, "all" becomes "" and `AllPages` is true,
			// while "1-3" stays unchanged and `AllPages` is false.
			if (data.pageRange == "all")
				data.pageRange = "";

			AllPages = data.pageRange.IsNullOrEmpty();
		}

		private void StoreLocation_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Skips the work until the control has a layout size, for example while selections are
			// set during initialization.
			if (ActualWidth > 0 && ActualHeight > 0)
			{
				CertThumbprint_edt.Text = "";
				bool enabled = true;
				// Reads the `StoreLocation` property, which is `data.storeLocation`, not the combo
				// directly. The thumbprint box and the Browse button are disabled when the store
				// list for that location is empty.
				if (StoreLocation == StoreLocation.LocalMachine && StoreName_LocalMachine_cbx.Items.IsEmpty ||
				    StoreLocation == StoreLocation.CurrentUser && StoreName_CurrentUser_cbx.Items.IsEmpty)
					enabled = false;

				CertThumbprint_edt.IsEnabled = enabled;
				Browse_btn.IsEnabled = enabled;
			}
		}
		
		
		//-------------

		private Tp_SignerData defaultData;
		/// <summary>
		/// `defaultData` and `defaultData2` are the baselines `IsDefault` compares against; while
		/// either is null, that part counts as matching.
		/// </summary>
		private Tp_SignerCustomAppearance defaultData2;

		public override void Deserialize(IniFile ini, string section, string name)
		{
			// The default baseline comes from `userData` only when it is a `Tp_SignerData`.
			if (userData is Tp_SignerData settings)
				defaultData = settings;

			// With a null ini, the data stays as it is, but the font picker sync and the
			// page-range step below still run.
			if (ini != null)
			{
				data.Get(ini, section, name);
				data2.Get(ini, section, name);
			}

			if (FontParent.Dialog is Font_PickerControl fontPicker)
				fontPicker.Data = data2.font;

			SetAllPages();
		}

		public override void Serialize(IniFile ini, string section, string name)
		{
			// The font is pulled from the font picker first, so it is written out together with
			// `data2`.
			if (FontParent.Dialog is Font_PickerControl fontPicker)
				data2.font = fontPicker.Data;
			
			data.Set(ini, section, name);
			data2.Set(ini, section, name);
		}

		public override void UpdateData(ActualData ad)
		{
			switch (ad)
			{
				case ActualData.Save:
					// Save snapshots both objects, clears the test output, recomputes `AllPages`,
					// moves the axis thumb, and raises `PropertyChanged` with null so every
					// binding refreshes.
					_s_data.Assign(data);
					_s_data2.Assign(data2);
					ClearResult();
					SetAllPages();
					AxisGridXY_cntl.UpdateThumbPosition();
					OnPropertyChanged(null);
					break;
				case ActualData.Restore:
					// Restore copies the snapshot back without raising any change notification.
					data.Assign(_s_data);
					data2.Assign(_s_data2);
					break;
				case ActualData.GetFromControls:
					break;
			}
		}

		public override string Title
		{
			get
			{
				if (!IsFilledIn())
					return _("Select signing certificate", "");

				// A null file path shows as an empty title.
				if (data.certSource == Tp_SignerData.CertSource.StandaloneCertificateFile)
					return data.certFilepath??"";

				// Reading `CertThumbprint` searches the store on each call. A LocalMachine/My
				// certificate whose simple name is "Signer" gives "LocalMachine\My\Signer".
				return $"{data.storeLocation}\\{data.storeName}\\{CertThumbprint}";
			}
		}
		

		/// <summary>
		/// Grey marks a title that still asks for a certificate; null leaves the default colour.
		/// </summary>
		public override Brush TitleColor => IsFilledIn() ? null : Brushes.Gray;

		public override bool IsDefault
		{
			get
			{
				// Returns false only when a non-null baseline differs from the current data; a
				// null baseline counts as equal.
				if (!(defaultData?.Equals(data) ?? true))
					return false;

				if (!(defaultData2?.Equals(data2) ?? true))
					return false;
				
				return true;
			}
		}
		//-------------

		private bool inTestingMode;

		/// <summary>
		/// The result is discarded; only `OnOkBtnClicked` acts on it.
		/// </summary>
		private async void Test_btn_Click(object sender, RoutedEventArgs e) => DoTest(out bool _);

		private void DoTest(out bool certIsReadyForSigning)
		{
			certIsReadyForSigning = false;
		}
		//-------------

		private void Error(string message, bool addToContent)
		{
			// Both colours come from the Error palette. With `addToContent` the message is
			// appended, otherwise it replaces the text; each message ends with a newline.
			Result_edt.Background = LogStatusExtensions.GetColors(LogStatus.Error, false).Background.ToSolidColorBrush();
			Result_edt.Foreground = LogStatusExtensions.GetColors(LogStatus.Error, false).Foreground.ToSolidColorBrush();
			if (addToContent)
				Result_edt.Text += message + '\n';
			else
				Result_edt.Text = message + '\n';
		}
		
		private void Ok(string message, bool addToContent)
		{
			// Same as `Error`, but uses the Success palette.
			Result_edt.Background = LogStatusExtensions.GetColors(LogStatus.Success, false).Background.ToSolidColorBrush();
			Result_edt.Foreground = LogStatusExtensions.GetColors(LogStatus.Success, false).Foreground.ToSolidColorBrush();
			if (addToContent)
				Result_edt.Text += message + '\n';
			else
				Result_edt.Text = message + '\n';
		}		

		private void Warning(string message, bool addToContent)
		{
			// Same as `Error`, but uses the Warning palette.
			Result_edt.Background = LogStatusExtensions.GetColors(LogStatus.Warning, false).Background.ToSolidColorBrush();
			Result_edt.Foreground = LogStatusExtensions.GetColors(LogStatus.Warning, false).Foreground.ToSolidColorBrush();
			if (addToContent)
				Result_edt.Text += message + '\n';
			else
				Result_edt.Text = message + '\n';
		}

		private void Info(string message, bool addToContent)
		{
			// Resource references to the system window brushes follow theme changes, unlike the
			// fixed brushes used by the other status methods.
			Result_edt.SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
			Result_edt.SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
			if (addToContent)
				Result_edt.Text += message + '\n';
			else
				Result_edt.Text = message + '\n';
		}

		private void EnterToTestMode()
		{
			// Shows the result box, locks the tabs behind the busy indicator, and sets
			// `inTestingMode`.
			Result_edt.Visibility = Visibility.Visible;
			Info(_("Trying to check the certificate…", ""), false);
			Tab_cnt.IsEnabled = false;
			BusyIndicator_grd.Visibility = Visibility.Visible;
			inTestingMode = true;
		}

		private void ExitFromTestMode()
		{
			// Undoes the locking from `EnterToTestMode` but leaves the result box visible.
			Tab_cnt.IsEnabled = true;
			BusyIndicator_grd.Visibility = Visibility.Hidden;
			inTestingMode = false;
		}

		private void ClearResult()
		{
			Result_edt.SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
			Result_edt.SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
			Result_edt.Text = "";
			// A null property name refreshes every binding after the reset.
			OnPropertyChanged(null);
		}
		//-------------

		private void BrowseButton_Click(object sender, RoutedEventArgs e) { }

		private void OnMenuItemClick(object sender, RoutedEventArgs e)
		{
			// Only a `MenuItem` whose Tag is a string is handled; that string is taken as the
			// thumbprint.
			if (sender is MenuItem mi && mi.Tag is string thumbprint)
			{
				CertThumbprint = thumbprint;
				OnPropertyChanged(null);
			}
		}

		private string GetSimpleName(X509Certificate2 cert)
		{
			try
			{
				// Any exception while reading the name is swallowed, and "" is returned instead.
				return cert.GetNameInfo(X509NameType.SimpleName, false);
			}
			catch { }

			return "";
		}

		//---------------------
		

		internal class Tp_Mixed : Tp_Base
		{
			/// <summary>
			/// Same instances as the control's own `data` and `data2`.
			/// </summary>
			private readonly Tp_SignerData data;
			private readonly Tp_SignerCustomAppearance data2;
			internal Tp_Mixed(Tp_SignerData data, Tp_SignerCustomAppearance data2)
			{
				this.data = data;
				this.data2 = data2;
			}

			public override bool? EnabledForDisplay
			{
				// A null value counts as enabled, so the wrapper is enabled when either part is.
				// For example, `data` false and `data2` null gives true, and only both false gives
				// false. Setting the property writes the same value to both parts.
				get => (data.EnabledForDisplay ?? true) || (data2.EnabledForDisplay ?? true);
				set
				{
					data .EnabledForDisplay = value;
					data2.EnabledForDisplay = value;
				}
			}
		}
	}
}
