/*
 * Supplies, from XAML, the text that Lang.Get returns for Key.
 */
using System;
using System.Windows.Markup;

namespace Evvilin.Structural.Localization
{
    /// <summary>
    /// Extensión de marcado que devuelve el texto traducido de una clave.
    /// </summary>
    public class LangExtension : MarkupExtension
    {
        public string Key { get; set; } = "";

        public LangExtension() => Key = string.Empty;

        public LangExtension(string key) => Key = key;

        /// <summary>
        /// Runs once, when the markup loads, and returns a plain value rather than a binding.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => Lang.Get(Key);
    }
}
