/*
 * Lets XAML look up a localized string by key through Lang.Get.
 */
using System;
using System.Windows.Markup;

namespace RalnoVan.Localization
{
    /// <summary>
    /// XAML markup extension that returns the localized text for <see cref="Key"/>.
    /// </summary>
    [MarkupExtensionReturnType(typeof(string))]
    public class LangExtension : MarkupExtension
    {
        public string Key { get; set; }

        public LangExtension() => Key = string.Empty;

        public LangExtension(string key) => Key = key;

        /// <summary>
        /// Returns a plain string, not a binding, so the text is resolved once, when the XAML sets
        /// the value.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => Lang.Get(Key);
    }
}
