/*
 * XAML markup extension whose Key, given by name or as its only positional argument, is turned
 * into text by Lang.Get.
 */
using System;
using System.Windows.Markup;

namespace MelmeBex.Localization
{
    [MarkupExtensionReturnType(typeof(string))]
    public class LangExtension : MarkupExtension
    {
        public string Key { get; set; } = "";

        public LangExtension()                       { Key = string.Empty; }
        public LangExtension(string key)             { Key = key; }

        /// <summary>
        /// Returns a plain string rather than a binding, so the text is fixed when the XAML loads.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => Lang.Get(Key);
    }
}
