/*
 * Serves as the single binding source for translated strings: its indexer passes each bracket key
 * to T._XAML, and a change of CurrentCulture raises PropertyChanged with an empty name so every
 * binding to it reads its text again.
 */
using System.ComponentModel;
using System.Windows.Markup;

namespace Utils.Localization
{
    public class TranslationSource : INotifyPropertyChanged
    {
        private static readonly TranslationSource instance =new TranslationSource();
        public static TranslationSource Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// A name|context key reaches T._XAML as one string.
        /// </summary>
        public string this[string key]
        {
            get { return T._XAML(key); }
        }

        private System.Globalization.CultureInfo currentCulture = null;
        public System.Globalization.CultureInfo CurrentCulture
        {
            get { return this.currentCulture; }
            set
            {
                // Assigning the same culture raises no event, so no binding is refreshed.
                if (this.currentCulture != value)
                {
                    this.currentCulture = value;
                    // an empty property name refreshes all bindings to this source
                    PropertyChangedEventHandler handler = this.PropertyChanged;
                    if (handler != null)
                        handler(this, new PropertyChangedEventArgs(""));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
