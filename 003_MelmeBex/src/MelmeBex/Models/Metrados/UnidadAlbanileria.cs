/*
 * Maps free-text type or material names from the model to a masonry unit name in a regional
 * catalog, and picks a wall bond from the wall thickness. Reconocer first tries fixed keywords
 * that point to known unit names. A keyword hit counts only if the catalog has a unit whose
 * normalized name matches. Otherwise ReconocerPorCatalogo looks for catalog names in the text and
 * then for block sizes. All comparisons run on text passed through
 * ClasificadorMaterial.Normalizar.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using MelmeBex.Models.Metrados.Regional;

namespace MelmeBex.Models.Metrados;

public static class UnidadAlbanileria
{
    /// <summary>
    /// Mapea el nombre de "tipo"/material de un elemento del modelo al nombre exacto de una unidad del
    /// catálogo regional, o <c>null</c> si no se reconoce. Primero busca por palabras clave y, si nada
    /// encaja, por los propios nombres del catálogo.
    /// </summary>
    public static string? Reconocer(string? texto, IMasonryCatalog catalogo)
    {
        string n = ClasificadorMaterial.Normalizar(texto);
        // Text that is empty after normalization returns null without looking at the catalog.
        if (n.Length == 0) return null;

        // Más específicos primero: "pandereta", "artesanal" y "solido" antes que el King Kong genérico;
        // "hueco" solo si no se trata de un King Kong.
        string? candidata =
            n.Contains("pandereta")                                                                            ? "Pandereta" :
            n.Contains("artesanal")                                                                            ? "King Kong Artesanal" :
            n.Contains("solido")                                                                               ? "King Kong Solido" :
            n.Contains("king kong") || n.Contains("kingkong") || n.Contains("18h") || n.Contains("18 huecos")
               || n.Contains(" kk") || n.StartsWith("kk")                                                       ? "King Kong 18H" :
            n.Contains("hueco")                                                                                ? "Hueco 15" :
            (n.Contains("bloque") || n.Contains("block") || n.Contains("cmu"))                                 ? "Bloque Concreto" :
            null;

        // A keyword hit that the catalog lacks is not returned; the text then goes to the
        // catalog-based fallback.
        MasonryUnit? unidad = candidata is null
            ? null
            : catalogo.Units.FirstOrDefault(u => ClasificadorMaterial.Normalizar(u.Name) == ClasificadorMaterial.Normalizar(candidata));
        return unidad?.Name ?? ReconocerPorCatalogo(n, catalogo);
    }

    /// <summary>
    /// Respaldo basado en el catálogo: busca el nombre de una unidad dentro del texto (los nombres más largos
    /// primero). Si no aparece ninguno y el texto habla de bloques o termoarcilla, elige entre esas unidades
    /// por la medida en pulgadas, o la única candidata; si hay duda devuelve <c>null</c>.
    /// </summary>
    private static string? ReconocerPorCatalogo(string textoNormalizado, IMasonryCatalog catalogo)
    {
        // Longer names are tried first, so a name that contains a shorter one wins over it, e.g.
        // "King Kong Solido" over "King Kong".
        foreach (var u in catalogo.Units.OrderByDescending(u => u.Name.Length))
        {
            string nn = ClasificadorMaterial.Normalizar(u.Name);
            if (nn.Length > 0 && textoNormalizado.Contains(nn)) return u.Name;
        }
        bool esLadrillo = textoNormalizado.Contains("bloque") || textoNormalizado.Contains("block") || textoNormalizado.Contains("cmu")
                          || textoNormalizado.Contains("termoarcilla");
        // The size-based pick applies only to block, CMU or termoarcilla text; other unmatched
        // text returns null.
        if (!esLadrillo) return null;

        var candidatas = catalogo.Units
            .Where(u =>
            {
                string nn = ClasificadorMaterial.Normalizar(u.Name);
                return nn.Contains("bloque") || nn.Contains("block") || nn.Contains("cmu") || nn.Contains("termoarcilla");
            })
            .ToList();

        // Con "termoarcilla" en el texto se toma la primera unidad de termoarcilla del catálogo.
        if (textoNormalizado.Contains("termoarcilla"))
            return candidatas.FirstOrDefault(u => ClasificadorMaterial.Normalizar(u.Name).Contains("termoarcilla"))?.Name;

        foreach (var u in candidatas)
        {
            // The size is the digits before an inch mark in the unit name. The text must hold the
            // same number, not preceded by another digit and followed by a quote, "in" or "inch".
            // So a unit named Bloque 6" matches "block 6 in" but not 16".
            var m = Regex.Match(u.Name, @"(\d+)\s*""");
            if (m.Success && Regex.IsMatch(textoNormalizado, @"(^|\D)" + m.Groups[1].Value + @"\s*(""|in\b|inch)"))
                return u.Name;
        }
        // With no size match, only a sole block unit is chosen; several candidates leave the
        // result undecided as null.
        return candidatas.Count == 1 ? candidatas[0].Name : null;
    }

    /// <summary>
    /// Aparejo según el espesor de la pared: cabeza desde 0.20 m, soga desde 0.115 m, canto para espesores
    /// menores; sin espesor, soga.
    /// </summary>
    public static string AparejoPorEspesor(double espesorAlbanileriaM)
        => espesorAlbanileriaM >= .200 ? "Cabeza"
         : espesorAlbanileriaM >= .115 ? "Soga"
         : espesorAlbanileriaM > 0     ? "Canto"
                                      : "Soga";
}
