/*
 * Markup extension whose value is whatever Lang.Get returns for Key when XAML evaluates it.
 */
using System;
using System.Windows.Markup;

namespace SelreTix.Localization;

[MarkupExtensionReturnType(typeof(string))]
public class LangExtension : MarkupExtension
{
    public string Key { get; set; }

    /// <summary>
    /// Used when Key is set by name; Key is empty, not null, until then.
    /// </summary>
    public LangExtension() { Key = string.Empty; }
    public LangExtension(string key) { Key = key; }
    public override object ProvideValue(IServiceProvider serviceProvider) => Lang.Get(Key);
}
