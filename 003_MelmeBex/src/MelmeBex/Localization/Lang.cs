/*
 * Serves interface strings in the language Revit runs in. Init picks a dictionary and a language
 * code, and Get looks keys up there, then in English, then returns the key in brackets. Tax labels
 * have their IGV text swapped for the current region's tax name.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;

namespace MelmeBex.Localization;

public static class Lang
{
    public static string CurrentLang { get; private set; } = "en";

    public static void Init(LanguageType revitLang)
    {
        _strings = revitLang switch
        {
            LanguageType.Spanish => LangEs.Strings,
            LanguageType.French  => LangFr.Strings,
            LanguageType.German  => LangDe.Strings,
            _                    => LangEn.Strings,
        };

        CurrentLang = revitLang switch
        {
            LanguageType.Spanish => "es",
            LanguageType.French  => "fr",
            LanguageType.German  => "de",
            _                    => "en",
        };
    }

    public static string Get(string key)
    {
        // Both hits pass through the tax substitution, so English fallback texts get it too.
        if (_strings.TryGetValue(key, out string? s)) return ConImpuestoDelPais(key, s);
        if (LangEn.Strings.TryGetValue(key, out s)) return ConImpuestoDelPais(key, s);
        return $"[{key}]";
    }

    /// <summary>The text for the key with its placeholders filled in.</summary>
    public static string Format(string key, params object[] args) => string.Format(Get(key), args);

    private static string ConImpuestoDelPais(string key, string texto)
    {
        // Only keys starting with Costos_Tax whose text contains IGV are rewritten; all others
        // return unchanged.
        if (!key.StartsWith("Costos_Tax", StringComparison.Ordinal) || texto.IndexOf("IGV", StringComparison.Ordinal) < 0)
            return texto;

        try
        {
            string impuesto = Models.Metrados.Regional.RegionProfileContext.Current.Tax.Name;
            // A blank tax name keeps the text as is, and any failure reading the region profile
            // below also returns the text unchanged.
            return string.IsNullOrWhiteSpace(impuesto) ? texto : texto.Replace("IGV", impuesto);
        }
        catch
        {
            return texto;
        }
    }

    // Diccionario efectivo — por defecto Ingles hasta confirmar el idioma de Revit. El campo
    // es volatil porque <see cref="Init"/> redirige a otro diccionario estatico cuando
    // Revit arranca traducido (ES/FR/DE); sin esto, otro hilo podria ver una referencia vieja
    // y mostrar los textos en ingles aunque Revit ya este localizado.
    private static volatile Dictionary<string, string> _strings = new();
}
