/*
 * A WPF picker shows and changes the logon account of a Windows service, either LocalSystem or a
 * user name with a password. The service name and an optional elevation callback come from a tuple
 * in userData. FillDataFromUserData queries the service's current account and stores a snapshot in
 * private fields, and IsModified compares the live values against that snapshot. Apply changes the
 * account directly when the process is elevated; otherwise it passes the work to the RunAsAdmin
 * callback. A success refreshes the snapshot, and a failed OK reverts the live values to it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static Utils.Controls.ServiceLogon_PickerControl;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for ServiceLogon_PickerControl.xaml
    /// </summary>
    public partial class ServiceLogon_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// A local delegate shape with an out parameter, which System.Func cannot express; inside
        /// this class it hides System.Func for the same generic arity.
        /// </summary>
        public delegate TResult Func<T1, T2, T3, T4, out TResult>(T1 arg1, T2 arg2, T3 arg3, out T4 arg4);
        /// <summary>
        /// Account name the service reports and receives for the built-in system account.
        /// </summary>
        const string LocalSystem = "LocalSystem";
        /// <summary>
        /// Snapshot of the last read or applied values, used by IsModified and RevertServiceData.
        /// </summary>
        bool _isLocalSystem;
        string _userName;
        string _password;
        string serviceName;
        /// <summary>
        /// Called as (service name, account, password, out status) and returns success; it is set
        /// from userData.
        /// </summary>
        public Func<string, string, string, string, bool> RunAsAdmin;

        public bool IsLocalSystem { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Switching between LocalSystem and a user account always counts as modified; while on
        /// LocalSystem, changes to user name or password are ignored. The setter discards values.
        /// </summary>
        public bool IsModified
        {
            get
            {
                if (IsLocalSystem != _isLocalSystem) return true;
                if (IsLocalSystem) return false;
                return UserName != _userName || Password != _password;
            }
            set
            {
            }
        }

        public ServiceLogon_PickerControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Caps the width at the first laid-out size so later message text cannot widen the panel.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            this.MaxWidth = this.ActualWidth;
        }

        private void SetModifiedFalse()
        {
            _isLocalSystem = IsLocalSystem;
            _userName = UserName;
            _password = Password;

            OnPropertyChanged(null);
        }

        private void RevertServiceData()
        {
            IsLocalSystem = _isLocalSystem;
            UserName = _userName;
            Password = _password;

            OnPropertyChanged(null);
        }

        /// <summary>
        /// The ini is not used; the data always comes from the live service.
        /// </summary>
        public override void Deserialize(IniFile ini, string section, string name)
        {
            FillDataFromUserData();
        }

        public override void Serialize(IniFile ini, string section, string name)
        {
        }

        private void FillDataFromUserData()
        {
            // Only a tuple of service name and callback is accepted; otherwise the previous
            // service name and callback are kept.
            if(userData is Tuple<string, Func<string, string, string, string, bool>> tuple)
            {
                serviceName = tuple.Item1;
                RunAsAdmin = tuple.Item2;
            }

            // On success, a service running as LocalSystem gets ".\" plus the current Windows user
            // name prefilled as a suggested account; the password always starts empty.
            if (ServiceHelper.GetServiceInfoAsLocalUser(serviceName, out string error, out NativeMethods.QUERY_SERVICE_CONFIG config, out string __))
            {
                IsLocalSystem = config.lpServiceStartName == LocalSystem;
                UserName = IsLocalSystem ? ".\\" + System.Environment.UserName : config.lpServiceStartName;
                Password = "";
            }
            else
            {
                // If the query fails, the panel falls back to LocalSystem and shows the error in
                // red.
                IsLocalSystem = true;
                UserName = Password = "";

                Result_edt.Foreground = Brushes.Red;
                Result_edt.Text = error;
            }

            // Whatever was read becomes the unmodified baseline.
            SetModifiedFalse();
        }
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.Save:
                    // Save re-reads the service on every call, so the panel always starts from the
                    // account the service reports; Restore has no case here.
                    FillDataFromUserData();
                    OnPropertyChanged(null);
                    break;
                case ActualData.GetFromControls:
                    UserName = UserName_edt.Text;
                    Password = Password_edt.Text;
                    break;
            }
        }


        public override string Title
        {
            get
            {
                return string.Format(Utils.Localization.T._("Log on as \"{0}\"", ""), IsLocalSystem ? LocalSystem : UserName);
            }
        }

        public override bool IsDefault
        {
            get
            {
                return IsLocalSystem;
            }
        }

        private void ApplyButton_Click(object sender, RoutedEventArgs e)
        {
            Apply(false);
        }

        /// <summary>
        /// Applies only when something changed; if applying fails, the fields return to the last
        /// good snapshot.
        /// </summary>
        public override void OnOk()
        {
            if (IsModified && !Apply(true))
            {
                RevertServiceData();
            }
            ClearInfoText();
        }

        public override void OnCancel()
        {
            ClearInfoText();
        }

        /// <summary>
        /// Reads the controls first so the latest text is used. A non-elevated process without a
        /// callback fails with a fixed message. With a callback, the panel's popup is reopened
        /// through the parent, and when close is true the snapshot is updated or reverted before
        /// the parent's OK is clicked. An elevated process calls ChangeAccount itself and sends a
        /// null password for LocalSystem.
        /// </summary>
        bool Apply(bool close)
        {
            ClearInfoText();
            UpdateData(ActualData.GetFromControls);
            string status;
            bool success;
            if (!Win32.IsRunAsAdmin())
            {
                if (RunAsAdmin == null)
                {
                    status = "Administrator rights are required to complete the request";
                    success = false;
                }
                else
                {
                    success = RunAsAdmin(serviceName, IsLocalSystem ? LocalSystem : UserName, Password, out status);
                    parent.FastPopupOpen();
                    if (close)
                    {
                        if (success) 
                        {
                            SetModifiedFalse();
                        }
                        else 
                        {
                            RevertServiceData();
                        }
                        parent.ClickOk();
                    }
                }
            }
            else
            {
                success = IsLocalSystem ?
                    ServiceHelper.ChangeAccount(serviceName, LocalSystem, null, out status) :
                    ServiceHelper.ChangeAccount(serviceName, UserName, Password, out status);
            }

            // Success shows the message in green and makes the applied values the new baseline;
            // failure shows the returned status in red.
            if (success)
            {
                Result_edt.Text = Utils.Localization.T._("The logon credentials were successfully applied to FolderMill Service Properties", "");
                Result_edt.Foreground = Brushes.Green;
                SetModifiedFalse();
            }
            else
            {
                Result_edt.Foreground = Brushes.Red;
                Result_edt.Text = status;
            }
            return success;
        }

        void ClearInfoText()
        {
            Result_edt.Text = "";
        }

        /// <summary>
        /// Any edit clears the last result message and refreshes the bound state.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            OnPropertyChanged(null);
            ClearInfoText();
        }

        private void TextData_Changed(object sender, TextChangedEventArgs e)
        {
            OnPropertyChanged(null);
            ClearInfoText();
        }
    }
}
