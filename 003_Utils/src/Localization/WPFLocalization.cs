
/*
 * Switches the UI language and fills a language picker. SetLanguage refreshes all translated
 * bindings only after T.SetLanguage succeeds, and both methods swallow any exception and report it
 * by returning false.
 */
namespace Utils.Localization
{
    public static class WPFLocalization
    {
        public static bool SetLanguage(string lid, string localizationSubfolder= "Localization")
        {
            try
            {
                // The current thread's UI culture is published afterwards, which triggers the
                // refresh.
                if(T.SetLanguage(lid, localizationSubfolder))
                {
                    TranslationSource.Instance.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                    return true;
                }
            }
            catch
            {
            }
            return false;
        }

        public static bool FillCombobox(System.Windows.Controls.ComboBox cbx, string selectedLang)
        {
            try
            {
                // Always reads the Localization subfolder, whatever subfolder SetLanguage was
                // given; each item shows Item3 and is tagged with Item1.
                var languages= T.GetLanguages("Localization");
                cbx.Items.Clear();
                foreach (var lang in languages)
                {
                    var index= cbx.Items.Add(new System.Windows.Controls.ComboBoxItem()
                    {
                        Content= lang.Item3,
                        Tag= lang.Item1
                    });
                    // A null selectedLang throws here, so the method returns false with the items
                    // added so far left in the box.
                    if (selectedLang.Equals(lang.Item1, System.StringComparison.InvariantCultureIgnoreCase))
                    {
                        cbx.SelectedIndex= index;
                    }
                }
                return true;
            }
            catch
            {
            }
            return false;
        }
    }
}
