/*
 * A WPF dialog picker that edits SMTP server settings and can send a test email. All values live
 * in smtpData, which Deserialize fills from an IniFile and Serialize writes back. Either the
 * regular grid of text boxes or the advanced property grid feeds smtpData, depending on
 * isRegularView. _s_smtpData keeps a snapshot for Save and Restore. The Test button sends through
 * the Communicator on a background task when one is supplied, or otherwise through
 * SmtpClient.SendAsync; a second click while sending cancels.
 */
using System;
using System.Windows.Controls;
using System.Net;
using System.Net.Mail;
using System.Windows;
using System.Windows.Media;
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using TaskProcessor.Communicator;
using Utils.Localization;

namespace Utils.Controls
{
  /// <summary>
  /// Interaction logic for SMTPServerSettings_PickerControl.xaml
  /// </summary>
  public partial class SMTPServerSettings_PickerControl : CustomDialogPickerBase
  {
    /// <summary>
    /// Optional input passed in through userData; when present, Deserialize takes its communicator
    /// for test sends and its macro list for the subject and body editors and their context menus.
    /// </summary>
    public class Data
    {
      public Communicator tpc;
      public Tuple<string, object>[] additionalMacroList;
    }
    public Data data;

    /// <summary>
    /// Created on the first load and added to the parent's button panel; each click toggles between
    /// the regular and advanced views.
    /// </summary>
    Button advancedBtn;
    /// <summary>
    /// Chooses the source that UpdateData(GetFromControls), OnOk and the view toggle read from: the
    /// regular controls when true, the property grid when false.
    /// </summary>
    bool isRegularView = true;

    /// <summary>
    /// Working settings shared by every path: the views write into it, while TpObj, Serialize, the
    /// title and test sends read it.
    /// </summary>
    readonly Tp_SMTPServerSettings smtpData = new Tp_SMTPServerSettings();
    /// <summary>
    /// Snapshot taken on ActualData.Save and copied back into smtpData on ActualData.Restore.
    /// </summary>
    readonly Tp_SMTPServerSettings _s_smtpData = new Tp_SMTPServerSettings();

    /// <summary>
    /// Each combo item carries its enum value in Tag, next to the localized text shown to the user.
    /// </summary>
    public SMTPServerSettings_PickerControl()
    {
      InitializeComponent();

      Authentication_cbx.Items.Add(new ComboBoxItem() { Content = T._("None"), Tag = Authentication.None });
      Authentication_cbx.Items.Add(new ComboBoxItem() { Content = T._("Username and password"), Tag = Authentication.UsernamePassword });
      Authentication_cbx.Items.Add(new ComboBoxItem() { Content = "OAuth20", Tag = Authentication.OAuth20 });

      TlsSslMode_cbx.Items.Add(new ComboBoxItem() { Content = T._("None"), Tag = SslMode.None });
      TlsSslMode_cbx.Items.Add(new ComboBoxItem() { Content = T._("Implicit"), Tag = SslMode.Implicit });
      TlsSslMode_cbx.Items.Add(new ComboBoxItem() { Content = T._("Explicit"), Tag = SslMode.Explicit });
      TlsSslMode_cbx.Items.Add(new ComboBoxItem() { Content = T._("Auto"), Tag = SslMode.Auto });
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // Fixes the size measured at first layout, so later content such as a long test result
      // cannot widen the control.
      MaxWidth = ActualWidth;
      Height = ActualHeight;

      // The null check keeps repeated Loaded events from adding a second button; nothing is added
      // when the parent has no button panel.
      if (advancedBtn == null && parent.button_pnl != null)
      {
        advancedBtn = new Button()
        {
          Content = T._("Advanced settings"),
          Width = double.NaN,
          Height = 24,
          Margin = new Thickness(8, 0, 0, 0),
          Padding = new Thickness(16, 0, 16, 0)
        };
        advancedBtn.Click += OnAdvancedButton_Click;
        parent.button_pnl.Children.Add(advancedBtn);
        DockPanel.SetDock(advancedBtn, Dock.Left);
      }
    }

    public Communicator tpc;

    public override Tp_Base TpObj { get => smtpData; }

    /// <summary>
    /// A null ini leaves smtpData as it is; the controls are refilled from smtpData in either case.
    /// A userData that is not a Data leaves data and tpc as they were.
    /// </summary>
    public override void Deserialize(IniFile ini, string section, string name)
    {
      if (ini != null)
        smtpData.Get(ini, section, name);

      Data d = userData as Data;
      if (d != null)
      {
        data = d;
        tpc = data.tpc;

        ContextMenuMacrosHelper.AddMacroNamesTo(Body_edt.AddMacroName, data.additionalMacroList);
        ContextMenuMacrosHelper.AddMacroNamesTo(Subject_edt.AddMacroName, data.additionalMacroList);
      }

      RegularViewFromSmtpData();
    }

    public override void Serialize(IniFile ini, string section, string name)
    {
      smtpData.Set(ini, section, name);
    }

    /// <summary>
    /// The same button starts and cancels a test. With a communicator, a click while Busy sets
    /// Cancel and resets the UI at once, without waiting for the background send. Without one, a
    /// non-null smtp marks a pending send, and ExitFromSendMode disposes it.
    /// </summary>
    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
      if (tpc != null)
      {
        if (tpc.Busy)
        {
          tpc.Cancel = true;

          ExitFromSendMode();
          Result_edt.Foreground = Brushes.Red;
          Result_edt.Text = T._("Send canceled");
        }
        else
        {
          tpc.Cancel = false;
          // EnterToSendMode first copies the current view into smtpData, so the send uses what is
          // on screen.
          EnterToSendMode();

          // SendEMail runs on a thread-pool thread so the UI stays responsive; the await resumes
          // on the UI thread, which the Result_edt updates below need.
          RC rc = await Task.Run(() =>
          {
            var from = smtpData;
            List<string> failedAttachments = null;

            return tpc.SendEMail(in from, out failedAttachments);
          });

          // Clears the flag after the send, leaving the communicator uncanceled for its next use.
          tpc.Cancel = false;

          ExitFromSendMode();
          switch (rc)
          {
            case RC.Ok:
              Result_edt.Text = string.Format(T._("Test email was successfully sent to the address: {0}"), smtpData.toAddress);
              Result_edt.Foreground = Brushes.Green;
              break;

            default:
              Result_edt.Foreground = Brushes.Red;

              if (!tpc.ErrorDetails.IsNullOrEmpty())
                Result_edt.Text = rc.GetDescription() + ":\n\n" + tpc.ErrorDetails;
              else
                Result_edt.Text = $"Failed: " + rc.GetDescription();
              break;
          }

          // The connection summary is appended after both success and failure messages.
          Result_edt.Text += $"\n\n{ConnectionParams()}";
        }                  
      }
      else
      {
        if (smtp != null)
        {
          ExitFromSendMode();
          Result_edt.Foreground = Brushes.Red;
          Result_edt.Text = T._("Send canceled");
        }
        else
        {
          EnterToSendMode();
          TestSendMail(in smtpData);
        }
      }
    }
    /// <summary>
    /// Builds a three-line summary of server, port, resolved connection mode, authentication and
    /// username. Auto is resolved by port: 143 becomes Explicit, and any other port (for example
    /// 587) falls to default and becomes Implicit.
    /// </summary>
    string ConnectionParams()
    {
      var mode = smtpData.sslMode;

      if (mode == SslMode.Auto)
      {
        switch (smtpData.port)
        {
          case 143: mode = SslMode.Explicit; break;
          case 993: 
          default:  mode = SslMode.Implicit; break;
        }
      }

      // Stays empty if the mode is none of the three listed values.
      string modeStr = "";
      switch (mode)
      {
        case SslMode.None: modeStr = "None";                                    break;
        case SslMode.Implicit: modeStr = "Implicit (Secure to dedicated port (TLS))";  break;
        case SslMode.Explicit: modeStr = "Explicit (Secure to regular port (STARTTLS))"; break;
      }

      return $"Server: {smtpData.server}, Port: {smtpData.port}\n" +
             $"Connection: {modeStr}, Authentication: {smtpData.authentication}\n" +
             $"Username: {smtpData.userName}";      
    }

    /// <summary>
    /// Non-null only while a fallback test send is pending; ExitFromSendMode detaches, disposes and
    /// clears it.
    /// </summary>
    SmtpClient smtp;

    /// <summary>
    /// Returns at once if a send is already pending. Otherwise it builds an SmtpClient from the
    /// settings and starts SendAsync, and the outcome arrives in SendCompletedCallback. Exceptions
    /// thrown while building or starting the send are shown in full in Result_edt and end send
    /// mode.
    /// </summary>
    private void TestSendMail(in Tp_SMTPServerSettings from)
    {
      if (smtp != null)
        return;

      try
      {
        smtp = new SmtpClient(from.server, from.port)
        {
          EnableSsl = true,
          Credentials = new NetworkCredential(from.userName, from.password),
          Timeout = 5,
        };

        var mail = new MailMessage(from.fromAddress, from.toAddress)
        {
          Subject = from.subject,
          Body = from.body
        };
        mail.Headers.Add("User-Agent", "FolderMill Notification System");

        // The handler is attached before SendAsync starts, so the completion cannot be missed.
        smtp.SendCompleted += new SendCompletedEventHandler(SendCompletedCallback);
        smtp.SendAsync(mail, null);
      }
      catch (Exception e)
      {
        Result_edt.Foreground = Brushes.Red;
        Result_edt.Text = e.ToString();
        ExitFromSendMode();
      }
    }

    /// <summary>
    /// Raised by SmtpClient when the send finishes. ExitFromSendMode first detaches and disposes
    /// the client, then the result shows as canceled, as the full exception text, or as success.
    /// </summary>
    void SendCompletedCallback(object sender, AsyncCompletedEventArgs e)
    {     
      ExitFromSendMode();

      if (e.Cancelled)
      {
        Result_edt.Foreground = Brushes.Red;
        Result_edt.Text = T._("Send canceled");
      }
      else if (e.Error != null)
      {
        Result_edt.Foreground = Brushes.Red;
        Result_edt.Text = e.Error.ToString();
      }
      else
      {
        Result_edt.Text = T._("Successeed");
        Result_edt.Foreground = Brushes.Green;
      }
    }
    /// <summary>
    /// Pulls the current view's values into smtpData, clears the old result, shows the busy
    /// indicator and relabels the Test button as Cancel.
    /// </summary>
    private void EnterToSendMode()
    {
      UpdateData(ActualData.GetFromControls);

      Result_edt.Text = "";
      BusyIndicator_prg.Visibility = Visibility.Visible;
      Test_btn.Content = T._("Cancel");
    }
    /// <summary>
    /// Releases any pending SmtpClient and restores the idle UI. OnOk and OnCancel call it too, so
    /// closing the dialog also drops a pending fallback send.
    /// </summary>
    private void ExitFromSendMode()
    {
      if (smtp != null)
      {
        smtp.SendCompleted -= new SendCompletedEventHandler(SendCompletedCallback);
        smtp.Dispose();
        smtp = null;
      }

      BusyIndicator_prg.Visibility = System.Windows.Visibility.Hidden;
      Test_btn.Content = T._("Test");
    }

    /// <summary>
    /// Title summarizes server and addresses once the required fields are filled; otherwise it
    /// shows a prompt, which IsDefault and TitleColor mark with gray.
    /// </summary>
    public override string Title { get => IsDataFillIn ? (smtpData.server + ", from: " + smtpData.fromAddress + ", to: " + smtpData.toAddress) : T._("Enter SMTP settings here..."); }
    public override bool IsDefault { get => !IsDataFillIn; }
    public override Brush TitleColor { get => !IsDataFillIn ? Brushes.DimGray : null;}
    
    /// <summary>
    /// Reads the regular-view text boxes directly rather than smtpData, and needs the server, from
    /// and to fields all non-empty.
    /// </summary>
    public bool IsDataFillIn
    {
      get
      {
        if (Server_edt.Text.IsEmpty() || FromAddress_edt.Text.IsEmpty() || ToAddress_edt.Text.IsEmpty())
          return false;
        else
          return true;
      }

      set {; }
    }
    /// <summary>
    /// Save snapshots smtpData into _s_smtpData, refreshes the controls and raises a change.
    /// Restore copies the snapshot back without touching the controls. GetFromControls reads
    /// whichever view is active.
    /// </summary>
    public override void UpdateData(ActualData ad)
    {
      switch (ad)
      {
        case ActualData.Save: _s_smtpData.Assign(smtpData); RegularViewFromSmtpData(); OnPropertyChanged(); break;
        case ActualData.Restore: smtpData.Assign(_s_smtpData); break;
        case ActualData.GetFromControls:
          if (isRegularView)
            RegularViewToSmtpData();
          else
            smtpData.Get(ExtendedViewToIni(), "Settings", "");
          break;
      }
    }    
    /// <summary>
    /// Ends any pending send, then commits the active view into smtpData, so a later Serialize
    /// writes what the user sees.
    /// </summary>
    public override void OnOk()
    {
      ExitFromSendMode();

      if (isRegularView)
        RegularViewToSmtpData();
      else
      {
        IniFile ini = ExtendedViewToIni();
        smtpData.Get(ini, "Settings", "");
      }
    }    
    public override void OnCancel() { ExitFromSendMode(); }

    /// <summary>
    /// Any edit clears the stale test result and raises a property change, so Title and IsDefault
    /// get re-read.
    /// </summary>
    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      Result_edt.Text = "";
      OnPropertyChanged();
    }

    /// <summary>
    /// Switching views carries values across. Leaving the advanced view reads the property grid
    /// through an IniFile into smtpData and refills the controls. Entering it writes the controls
    /// into smtpData, serializes that into a fresh IniFile under section Settings, and builds the
    /// grid from it.
    /// </summary>
    void OnAdvancedButton_Click(object sender, RoutedEventArgs e)
    {
      isRegularView = !isRegularView;

      IniFile ini;

      if (isRegularView)
      {
        Regular_grd.Visibility = Visibility.Visible;
        Advanced_grd.Visibility = Visibility.Hidden;
        advancedBtn.Content = T._("Advanced settings");

        ini = ExtendedViewToIni();
        smtpData.Get(ini, "Settings", "");

        RegularViewFromSmtpData();
      }
      else
      {
        Regular_grd.Visibility = Visibility.Hidden;
        Advanced_grd.Visibility = Visibility.Visible;
        advancedBtn.Content = T._("General settings");

        RegularViewToSmtpData();

        ini = new IniFile();
        smtpData.Set(ini, "Settings", "");
        ExtendedViewFromIni(ini);
      }
    }

    /// <summary>
    /// A port that does not parse becomes 0, because int.TryParse writes 0 on failure.
    /// </summary>
    void RegularViewToSmtpData()
    {
      smtpData.server = Server_edt.Text;
      int.TryParse(Port_edt.Text, out smtpData.port);
      smtpData.authentication = (Authentication)Authentication_cbx.SelectedValue;
      smtpData.sslMode = (SslMode)TlsSslMode_cbx.SelectedValue;
      smtpData.userName = UserName_edt.Text;
      smtpData.password = Password_edt.Text;
      smtpData.fromAddress = FromAddress_edt.Text;
      smtpData.toAddress = ToAddress_edt.Text;
      smtpData.subject = Subject_edt.Text;
      smtpData.body = Body_edt.Text;
    }
    void RegularViewFromSmtpData()
    {
      Server_edt.Text = smtpData.server;
      Port_edt.Text = smtpData.port.ToString();
      Authentication_cbx.SelectedValue = smtpData.authentication;
      TlsSslMode_cbx.SelectedValue = smtpData.sslMode;
      UserName_edt.Text = smtpData.userName;
      Password_edt.Text = smtpData.password;
      FromAddress_edt.Text = smtpData.fromAddress;
      ToAddress_edt.Text = smtpData.toAddress;
      Subject_edt.Text = smtpData.subject;
      Body_edt.Text = smtpData.body;
      OnPropertyChanged();
    }

    IniFile ExtendedViewToIni()
    {
      return Extended_pg.ToIni();
    }
    /// <summary>
    /// Builds the property list from section Settings, then appends an AttachDocumentToEMail flag
    /// read straight from the ini, which defaults to false when absent.
    /// </summary>
    void ExtendedViewFromIni(IniFile ini)
    {
      PropertyItemList list = new PropertyItemList();
      var group = T._("SMTP");

      var extData = Tp_SMTPServerSettings.FromIni(ini, "Settings");
      Tp_DataStructExtender.Set(extData, list, group, "Settings");

      list.AddBool(group, "Settings", "AttachDocumentToEMail", 
                                      T._("Attach document to Email"), 
                                      ini.GetBool("Settings", "AttachDocumentToEMail", false));

      Extended_pg.FromList(list);
    }

    /// <summary>
    /// The macro submenu is added lazily on first opening, only while the menu's Tag is "empty" and
    /// data is set. Clearing Tag afterwards stops it from being added again. The submenu's Tag
    /// holds the editor, so a chosen item can find its target.
    /// </summary>
    void SubjectBody_edt_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
      var rt = sender as RichTextBoxWithMacros;
      if (rt != null && rt.ContextMenu.Tag is string s && s == "empty" &&  data != null)
      {
        var miMacros = new MenuItem() { Header = T._("Add macros"), Tag = rt };
        rt.ContextMenu.Items.Add(miMacros);
        ContextMenuMacrosHelper.AddMacrosToContextMenu(miMacros.Items, data.additionalMacroList, OnContextMenuItemSelected);
        rt.ContextMenu.Tag = null;
      }
    }

    /// <summary>
    /// A macro item is recognized by its string Tag. Its parent submenu's Tag supplies the editor,
    /// and the macro is converted to the local pattern before it is inserted at the selection or
    /// caret.
    /// </summary>
    void OnContextMenuItemSelected(object sender, System.Windows.RoutedEventArgs e)
    {
      var mi = sender as MenuItem;
      if (mi != null)
      {
        if (mi.Tag is string tag)
        {
          var miMacros = mi.Parent as MenuItem;
          if (miMacros != null)
          {
            var rt = miMacros.Tag as RichTextBoxWithMacros;
            if (rt != null)
            {
              rt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(tag));
            }
          }
        }
      }
    }
    
  }
}
