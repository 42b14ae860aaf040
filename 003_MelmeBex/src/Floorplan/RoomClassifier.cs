/*
 * Maps a room name to a TipoAmbiente by normalizing the name and matching it against ordered
 * keyword lists taken from StringTable. ClassifyRoom calls NormalizeText once, then walks Reglas
 * in declaration order and each rule's keys in order. It tests every key both as a whole word and
 * against the name with its separators removed, and the first hit decides. Both keyword arrays are
 * static readonly fields, so the StringTable lookups run once, when the class is initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using App.Resources;
using MelmeBex.Syneno.Motor;

namespace Floorplan;

/// <summary>Clasificación de ambientes a partir del nombre del cuarto en REVIT.</summary>
public static class RoomClassifier
{
    /// <summary>
    /// The first rule maps to SinClasificar. A name matching one of its keys is left unclassified
    /// even if it also contains a key from a later rule.
    /// </summary>
    private static readonly RoomRule[] Reglas =
    {
        new(TipoAmbiente.SinClasificar, new[]
        {
            StringTable.GetString6835(), StringTable.GetString6836(), StringTable.GetCachedString3878(), StringTable.GetString6837(),
            StringTable.GetString6838(), StringTable.GetString6839(), StringTable.GetString6840(), StringTable.GetString6841(),
            StringTable.GetString6842(), StringTable.GetString6843(), StringTable.GetString6844(), StringTable.GetString6845(),
            StringTable.GetString6846(), StringTable.GetString6847()
        }),
        new(TipoAmbiente.SalaComedor, new[] { StringTable.GetString6848(), StringTable.GetString6849(), StringTable.GetString6850(), StringTable.GetString6851(), StringTable.GetString6852() }),
        new(TipoAmbiente.CocinaComedor, new[] { StringTable.GetString6853(), StringTable.GetString6854(), StringTable.GetString6855(), StringTable.GetString6856() }),
        new(TipoAmbiente.Bano, new[]
        {
            StringTable.GetString6857(), StringTable.GetString6858(), StringTable.GetString6859(), StringTable.LookupString6663(),
            StringTable.GetString6860(), StringTable.GetString6861(), StringTable.GetString6862(), StringTable.GetString6863(),
            StringTable.GetString6864(), StringTable.LookupString6664(), StringTable.GetString6865()
        }),
        new(TipoAmbiente.Lavanderia, new[]
        {
            StringTable.GetString6866(), StringTable.GetString6867(), StringTable.GetString6868(), StringTable.GetString6869(),
            StringTable.GetString6870(), StringTable.GetString6871(), StringTable.GetString6872()
        }),
        new(TipoAmbiente.Vestidor, new[] { StringTable.GetString6873(), StringTable.GetString6874(), StringTable.GetString6875(), StringTable.GetString6876(), StringTable.LookupString6611() }),
        new(TipoAmbiente.Cocina, new[] { StringTable.GetString6877(), StringTable.GetString6878(), StringTable.GetString6879(), StringTable.GetString6880() }),
        new(TipoAmbiente.Comedor, new[] { StringTable.GetString6881(), StringTable.GetString6882(), StringTable.GetString6883() }),
        new(TipoAmbiente.Dormitorio, new[]
        {
            StringTable.GetString6884(), StringTable.GetString6885(), StringTable.GetString6886(), StringTable.GetString6887(),
            StringTable.GetString6888(), StringTable.GetString6889(), StringTable.LookupString6604(), StringTable.GetString6890(),
            StringTable.GetString6891(), StringTable.GetString6892(), StringTable.GetString6893(), StringTable.GetString6894()
        }),
        new(TipoAmbiente.Sala, new[]
        {
            StringTable.GetString6895(), StringTable.GetString6896(), StringTable.GetString6897(), StringTable.GetString6898(),
            StringTable.GetString6899(), StringTable.GetString6900(), StringTable.GetString6901()
        }),
        new(TipoAmbiente.Oficina, new[]
        {
            StringTable.GetString6902(), StringTable.GetString6903(), StringTable.GetString6904(), StringTable.GetString6905(),
            StringTable.GetString6906(), StringTable.GetString6907(), StringTable.GetString6908(), StringTable.GetString6909()
        }),
        new(TipoAmbiente.Cochera, new[] { StringTable.GetString6910(), StringTable.GetString6911(), StringTable.GetString6912(), StringTable.GetString6913(), StringTable.GetString6914() }),
        new(TipoAmbiente.Terraza, new[]
        {
            StringTable.GetString6915(), StringTable.GetString6916(), StringTable.GetString6917(), StringTable.GetString6918(),
            StringTable.GetString6919(), StringTable.GetString6920(), StringTable.GetString6921()
        }),
        new(TipoAmbiente.Hall, new[]
        {
            StringTable.GetString6922(), StringTable.GetString6923(), StringTable.GetString6924(), StringTable.GetString6925(),
            StringTable.GetString6926(), StringTable.GetString6927(), StringTable.GetString6928(), StringTable.GetString6929()
        }),
        new(TipoAmbiente.Deposito, new[]
        {
            StringTable.GetString6930(), StringTable.GetString6931(), StringTable.GetString6932(), StringTable.GetString6933(),
            StringTable.GetString6934(), StringTable.GetString6935()
        })
    };

    /// <summary>
    /// Consulted only after a Dormitorio key has matched. On its own it classifies nothing.
    /// </summary>
    private static readonly string[] ClavesPrincipal =
    {
        StringTable.GetString6936(), StringTable.GetString6937(), StringTable.GetString6938(), StringTable.GetString6939(), StringTable.GetString6940()
    };

    /// <summary>
    /// El orden de las reglas importa: gana la primera clave que aparezca como palabra en el
    /// nombre normalizado (o que coincida con el nombre sin espacios). Un dormitorio que además
    /// contenga una clave de principal se clasifica como dormitorio principal.
    /// </summary>
    public static TipoAmbiente ClassifyRoom(string? nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return TipoAmbiente.SinClasificar;
        var texto = NormalizeText(nombre!);
        // A name made only of digits or punctuation normalizes to an empty string and is left
        // unclassified.
        if (texto.Length == 0) return TipoAmbiente.SinClasificar;
        // Removes every occurrence of the separator NormalizeText joins items with. This yields
        // the whole name as one run of letters.
        var sinEspacios = texto.Replace(StringTable.DecodedString199(), string.Empty);

        foreach (var regla in Reglas)
            foreach (var clave in regla.Claves)
            {
                // && binds tighter than ||. A key without spaces may also match the whole
                // concatenated name exactly, so a name typed in pieces still matches a one-word
                // key.
                bool contiene = ContainsWord(texto, clave) || clave.IndexOf(' ') < 0 && sinEspacios.Equals(clave, StringComparison.Ordinal);
                if (!contiene) continue;

                if (regla.Tipo == TipoAmbiente.Dormitorio && ClavesPrincipal.Any(p => ContainsWord(texto, p)))
                    return TipoAmbiente.DormitorioPrincipal;

                return regla.Tipo;
            }
        return TipoAmbiente.SinClasificar;
    }

    /// <summary>Palabra exacta delimitada por espacios, nunca subcadena.</summary>
    private static bool ContainsWord(string texto, string clave)
    {
        int desde = 0;

        while (true)
        {
            // Example: searching for key "ab" in "abc ab" first finds index 0, but the next
            // character is 'c'. The search resumes at index 1, finds index 4, which is bounded by
            // a space and the end, and returns true.
            int at = texto.IndexOf(clave, desde, StringComparison.Ordinal);
            if (at < 0) return false;
            
            bool inicio = at == 0 || texto[at - 1] == ' ';
            int fin = at + clave.Length;
            bool final = fin >= texto.Length || texto[fin] == ' ';
            if (inicio && final) return true;
            // Advancing by one rather than by the key's length also catches overlapping
            // occurrences.
            desde = at + 1;
        }
    }

    public static string NormalizeText(string nombre)
    {
        // Se quitan los acentos, se pasa a minúsculas y todo lo que no es letra separa palabras.
        var descompuesto = nombre.Normalize(NormalizationForm.FormD);
        // FormD splits accented letters into a base letter plus combining marks. Dropping the
        // NonSpacingMark characters then keeps only the base letter.
        var normalizado = new StringBuilder(descompuesto.Length);

        foreach (var c in descompuesto)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Digits and punctuation become spaces, so they split words instead of joining them.
            normalizado.Append(char.IsLetter(c) ? char.ToLowerInvariant(c) : ' ');
        }

        var texto = normalizado.ToString();
        // RemoveEmptyEntries collapses runs of separators, and a string with no letters gives zero
        // tokens.
        var tokens = texto.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        var items = new List<string>(tokens.Length);
        var letras = new StringBuilder();

        foreach (var token in tokens)
        {
            // Single-letter tokens are buffered so a run of them becomes one item: x, y, z becomes
            // xyz. The one letter equal to StringTable.GetCachedString6289 stays a separate token.
            bool aislado = token.Length == 1 && token != StringTable.GetCachedString6289();

            if (aislado)
            {
                letras.Append(token);
                continue;
            }

            // A longer token ends the current letter run. The run is emitted before the token so
            // word order is kept.
            if (letras.Length > 0)
            {
                items.Add(letras.ToString());
                letras.Clear();
            }

            items.Add(token);
        }

        // Flushes a letter run at the end of the name. The items are then filtered against three
        // StringTable values and joined with the separator that ClassifyRoom later removes.
        if (letras.Length > 0) items.Add(letras.ToString());

        // Las letras sueltas consecutivas se unieron en una palabra; se descartan las palabras vacías de sentido.
        texto = string.Join(StringTable.DecodedString199(), items.Where(tok => tok != StringTable.GetCachedString6289() && tok != StringTable.GetString9204() && tok != StringTable.GetString9205()));
        return texto;
    }

    /// <summary>
    /// Pairs a result type with the keys that select it. Keys are compared ordinally against
    /// normalized text, so they only match if they are already lowercase and unaccented.
    /// </summary>
    private sealed record RoomRule(TipoAmbiente Tipo, string[] Claves);
}
