/*
 * Translates UI text keys for the language Revit runs in. Init is called with Revit's language and
 * swaps in one shared dictionary plus a short language code. Get then reads from that dictionary.
 * It falls back to English, then to a bracketed key, so a lookup never fails just because text is
 * missing.
 */
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace RalnoVan.Localization
{
    /// <summary>
    /// Sistema de traducción estático.
    /// Los diccionarios son estáticos — no se crean en runtime por llamada.
    /// </summary>
    public static class Lang
    {
        /// <summary>
        /// Starts empty, so Get called before Init still returns English text through the fallback.
        /// Init replaces the whole reference rather than editing entries, and volatile lets other
        /// threads see the new dictionary.
        /// </summary>
        private static volatile Dictionary<string, string> _strings = new Dictionary<string, string>();
        /// <summary>
        /// Stays "en" until Init runs, and is set separately from the dictionary.
        /// </summary>
        public static string CurrentLang { get; private set; } = "en";

        /// <summary>
        /// Selecciona el diccionario según el idioma de Revit.
        /// </summary>
        public static void Init(Autodesk.Revit.ApplicationServices.LanguageType revitLang)
        {
            // Both Chinese variants share LangZh, and any language not listed gets LangEn.
            _strings = revitLang switch
            {
                Autodesk.Revit.ApplicationServices.LanguageType.Spanish    => LangEs.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.French     => LangFr.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.German     => LangDe.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Italian    => LangIt.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Brazilian_Portuguese => LangPt.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Japanese   => LangJa.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Korean     => LangKo.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Simplified => LangZh.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Traditional => LangZh.Strings,
                Autodesk.Revit.ApplicationServices.LanguageType.Russian => LangRu.Strings,
                _ => LangEn.Strings
            };

            // This must mirror the cases above so the code matches the dictionary. For example,
            // Chinese_Traditional yields "zh".
            CurrentLang = revitLang switch
            {
                Autodesk.Revit.ApplicationServices.LanguageType.Spanish => "es",
                Autodesk.Revit.ApplicationServices.LanguageType.French  => "fr",
                Autodesk.Revit.ApplicationServices.LanguageType.German  => "de",
                Autodesk.Revit.ApplicationServices.LanguageType.Italian => "it",
                Autodesk.Revit.ApplicationServices.LanguageType.Brazilian_Portuguese => "pt",
                Autodesk.Revit.ApplicationServices.LanguageType.Japanese    => "ja",
                Autodesk.Revit.ApplicationServices.LanguageType.Korean      => "ko",
                Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Simplified or
                Autodesk.Revit.ApplicationServices.LanguageType.Chinese_Traditional => "zh",
                Autodesk.Revit.ApplicationServices.LanguageType.Russian => "ru",
                _ => "en"
            };
        }

        public static string Get(string key)
        {
            // A null key makes TryGetValue throw ArgumentNullException.
            if (_strings.TryGetValue(key, out var val)) return val;
            // Fallback a inglés si la clave no existe en el idioma activo
            if (LangEn.Strings.TryGetValue(key, out var eng)) return eng;
            // A key missing from every dictionary, such as "Foo", shows up as "[Foo]" instead of
            // throwing.
            return $"[{key}]";
        }
    }
}
