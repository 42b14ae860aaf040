/*
 * Chooses between two string tables by language code. The default code, also used when none is
 * given, selects the primary table, and every other code selects the fallback table. Translate
 * looks a key up in the chosen table, then in the fallback table, and finally returns the key
 * itself.
 */
using System.Collections.Generic;
using App.Resources;

namespace ContractDocuments;

/// <summary>
/// Resuelve la tabla de cadenas de un idioma y la traducción de una clave.
/// </summary>
public static class StringLookup
{
    /// <summary>
    /// Devuelve la tabla de cadenas del idioma indicado; sin idioma se usa el idioma por defecto
    /// y cualquier otro idioma recibe la tabla de respaldo.
    /// </summary>
    public static IReadOnlyDictionary<string, string> SelectTable(string? idioma)
    {
        string codigo = idioma ?? StringTable.DecodedString395();
        if (codigo == StringTable.DecodedString395())
            return PrimaryStrings.Strings;
        return FallbackStrings.Strings;
    }

    /// <summary>
    /// Traduce la clave al idioma indicado; si falta, usa la tabla de respaldo y, en último caso, la clave.
    /// </summary>
    public static string Translate(string? idioma, string clave)
    {
        IReadOnlyDictionary<string, string> diccionario = SelectTable(idioma);
        if (diccionario.TryGetValue(clave, out string? valor)) return valor;
        return FallbackStrings.Strings.TryGetValue(clave, out string? respaldo) ? respaldo : clave;
    }
}
