/*
 * Binds one-way to the TranslationSource indexer, with the key in brackets; a non-empty context
 * makes the key name|context.
 */
namespace Utils.Localization
{
    using System;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Markup;

    public class LocExtension : Binding
    {
        public LocExtension(string name) : base("[" + EscapeSpecChars(name) + "]")
        {
            this.Mode = BindingMode.OneWay;
            this.Source = TranslationSource.Instance;
        }

        public LocExtension(string name, string context) : base(context.IsNullOrEmpty() ? "[" + EscapeSpecChars(name) + "]" : "[" + EscapeSpecChars(name) + "|" + EscapeSpecChars(context) + "]")
        {
            this.Mode = BindingMode.OneWay;
            this.Source = TranslationSource.Instance;
        }

        /// <summary>
        /// A bare comma would split the indexer path into several arguments, so it is written as ^,
        /// to stay inside the key.
        /// </summary>
        static string EscapeSpecChars(string name)
        {
            return name.Replace(",", "^,");
        }
    }
}
