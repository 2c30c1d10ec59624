/*
 * Keeps a page range as a string bound two-way to a text box, and checks it with a validation rule
 * whose accepted syntax comes from the ValidationRule dependency property. An empty string or
 * "all" means every page. Title shows either as all pages, IsDefault treats the two alike,
 * Serialize writes "all" for blank text, and Save turns "all" back into empty text and selects the
 * matching radio button. Deserialize takes the text and its default from a string pair in
 * userData, or otherwise reads the text from the INI file. PRC_PageRangeValidationRule routes the
 * binding's checks back to this control's Validate.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Data;
using TaskProcessor.Communicator;

namespace Utils.Controls
{
    /// <summary>
    /// Interaction logic for PageRange_PickerControl.xaml
    /// </summary>
    public partial class PageRange_PickerControl : CustomDialogPickerBase
    {
        /// <summary>
        /// Both equals Regular combined with MsWord, but Validate matches each value as a separate
        /// case rather than testing bits.
        /// </summary>
        [Flags]
        public enum ValidationRuleType
        {
            Regular = 1,
            MsWord = 2,
            Both = 3,
            None = -1,
        }

        #region Fields : Private
            /// <summary>
            /// text is the current range, _s_text is the snapshot taken on Save, and defaultText is
            /// the value IsDefault compares against.
            /// </summary>
            string text,
                _s_text,
                defaultText;

            /// <summary>
            /// The default is Regular, so only the regular syntax is accepted unless the property
            /// is set.
            /// </summary>
            public static readonly DependencyProperty ValidationRuleProperty =
                DependencyProperty.Register("ValidationRule", typeof(ValidationRuleType), typeof(PageRange_PickerControl), new UIPropertyMetadata(ValidationRuleType.Regular));
        #endregion
        #region Properties
            #region Public
                public ValidationRuleType ValidationRule
                {
                    get { return (ValidationRuleType)GetValue(ValidationRuleProperty); }
                    set { SetValue(ValidationRuleProperty, value); }
                }

                public bool Validate ( string str )
                {
                    // Null or empty input returns false, even for None; the validation rule skips
                    // empty strings before calling, so blank text still passes in the text box.
                    // Regular calls FromString with int.MaxValue as its numeric argument, MsWord
                    // calls the Word-style parser, and Both tries FromString first.
                    if ( !str.IsNullOrEmpty() )
                    {
                        switch ( ValidationRule )
                        {
                            case ValidationRuleType.Regular:
                                if ( PageRangeWrapper.FromString ( str, int.MaxValue, out _ ) )
                                    return true ;
                                break ;
                            case ValidationRuleType.MsWord:
                                if ( PageRangeWrapper.TryParseWordPageRange ( str, null, out _, out _ ) )
                                    return true ;
                                break ;
                            case ValidationRuleType.Both:
                                if ( PageRangeWrapper.FromString ( str, int.MaxValue, out _ ) )
                                    return true ;
                                if ( PageRangeWrapper.TryParseWordPageRange ( str, null, out _, out _ ) )
                                    return true ;
                                break ;
                            case ValidationRuleType.None:
                                return true ;
                        }
                    }

                    return false ;
                }
            #endregion
            #region Internal
                public string Text
                {
                    get 
                    { 
                        return text;
                    }
                    set 
                    { 
                        // The setter raises "Text" so the bound text box and Title update. Writing
                        // the field directly, as Deserialize and UpdateData do, skips this
                        // notification.
                        text = value;
                        OnPropertyChanged("Text") ;
                    }
                }
            #endregion
            #region Overrides
                public override string Title
                {
                    get
                    {
                        // For example, "" or "all" shows the localized all-pages text, while
                        // "1-3,5" is shown as typed.
                        return string.IsNullOrWhiteSpace(text) || text == "all"
                                   ? Localization.T._("All pages")
                                   : text;
                    }
                }

                public override bool IsDefault
                {
                    get
                    {
                        // When the default means all pages, blank or "all" text counts as default
                        // even if the strings differ. Otherwise exact string equality decides, so
                        // "1" against a default of "1 " is not default.
                        if (string.IsNullOrWhiteSpace(defaultText) || defaultText == "all")
                            if (string.IsNullOrWhiteSpace(text) || text == "all")
                                return true;
                        return text == defaultText;
                    }
                }
            #endregion
        #endregion
        #region Constructors
            public PageRange_PickerControl()
            {
                InitializeComponent();
            }
        #endregion
        #region Actions
            #region Events
                private void UserControl_Loaded(object sender, RoutedEventArgs e)
                {
                    // The binding is built in code at load time. It finds the nearest UserControl
                    // ancestor of the text box and binds its Text two-way, updating on every
                    // keystroke. The rule runs before a value reaches the source, so a rejected
                    // entry leaves text unchanged.
                    Binding tmp = new Binding("Text");
                    tmp.RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(UserControl), 1);
                    tmp.Mode = BindingMode.TwoWay;
                    tmp.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
                    
                    tmp.ValidationRules.Add(new PRC_PageRangeValidationRule(this));

                    PageRange_edt.SetBinding(TextBox.TextProperty, tmp);
                }

                public void Refresh()
                {
                    // A null name refreshes every bound property, including Title.
                    OnPropertyChanged(null);
                }
            #endregion
            #region Overrides
                public override void Deserialize ( IniFile ini, string section, string name )
                {
                    // A Pair supplies both the current text and its default and takes priority
                    // over the INI file. A plain string in userData supplies only the default.
                    var val = userData as Pair<string,string> ;
                    if( val != null )
                    {
                        text = val.Item1 ;
                        defaultText = val.Item2 ;
                    }
                    else if( ini != null )
                    {
                        // A missing key gives empty text, which means all pages.
                        text = ini.GetString( section, name, "" ) ;
                        if( userData is string )
                            defaultText = userData as string ;
                    }
                }

                public override void Serialize ( IniFile ini, string section, string name )
                {
                    // Blank text is stored as "all", and the field itself is also left holding
                    // "all".
                    if (string.IsNullOrWhiteSpace(text))
                        text = "all";
                    ini.SetString( section, name, text ) ;
                }

                public override void UpdateData(ActualData ad)
                {
                    switch(ad)
                    {
                            default:
                                return;
                            case ActualData.Save:
                                // "all" is normalized to empty so the radio buttons and the
                                // snapshot agree. For example, text of "all" selects AllPages_rbt
                                // and snapshots "".
                                if (text == "all")
                                    text = "";
                                if (text == "")
                                    AllPages_rbt.IsChecked = true;
                                else
                                    PageRange_rbt.IsChecked = true;
                                _s_text = text;
                                OnPropertyChanged(null);
                                break;
                            case ActualData.Restore:
                                // Restore writes the field directly, so no notification is raised.
                                text = _s_text;
                                break;
                            case ActualData.GetFromControls:
                                break;
                        }
                }
            #endregion
            private void AllPages_rbt_Click ( object sender, RoutedEventArgs e )
            {
                // Assigning through Text rather than the field notifies the binding, which clears
                // the text box.
                Text = "" ;
            }
        #endregion
    }

    /// <summary>
    /// Connects WPF binding validation to the owner's Validate, so the check always follows the
    /// owner's current ValidationRule.
    /// </summary>
    public class PRC_PageRangeValidationRule : ValidationRule
    {
        #region Fields : Private
            readonly PageRange_PickerControl owner;
        #endregion

        //------------------------------------------------------------------

        #region Constructors
            public PRC_PageRangeValidationRule(PageRange_PickerControl owner)
            {
                this.owner = owner;
            }
        #endregion

        //------------------------------------------------------------------

        #region Actions
            #region Events
                public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
                {
                    // Non-string and empty values pass. Only a non-empty string that the owner
                    // rejects fails, and the failure carries no error content.
                    if ( value is string str )
                        if ( !str.IsNullOrEmpty() )
                            if ( !owner.Validate ( str ) )
                                return new ValidationResult ( false, null);

                    return new ValidationResult ( true, null ) ;
                }
            #endregion
        #endregion
    }
}
