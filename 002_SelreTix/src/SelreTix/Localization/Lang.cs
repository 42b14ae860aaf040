/*
 * Selects the interface string table from Revit's language and looks up texts by key, falling back
 * to English.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace SelreTix.Localization;

public static class Lang
{
	/// <summary>
	/// Volatile so a table swapped in by Init is seen by other threads; it stays empty until Init
	/// runs, so Get then answers from English.
	/// </summary>
	private static volatile Dictionary<string, string> _strings = new Dictionary<string, string>();

	public static string CurrentLang { get; private set; } = "en";

	public static void Init(LanguageType revitLang)
	{
		_strings = revitLang switch
		{
			LanguageType.Spanish => LangEs.Strings,
			LanguageType.French => LangFr.Strings,
			LanguageType.German => LangDe.Strings,
			_ => LangEn.Strings,
		};
		CurrentLang = revitLang switch
		{
			LanguageType.Spanish => "es",
			LanguageType.French => "fr",
			LanguageType.German => "de",
			_ => "en",
		};
	}

	public static string Get(string key)
	{
		// Missing keys come back as "[key]", which makes them visible in the interface.
		return _strings.TryGetValue(key, out var value) ? value : (LangEn.Strings.TryGetValue(key, out var english) ? english : ("[" + key + "]"));
	}
}
