/*
 * Shared skeleton for the typical-sheet commands. Subclasses declare the element category, an
 * optional pick filter, and the translation keys for the window, empty result, transaction and
 * completion dialog. They also supply two hooks: one turning the selected ids into grouped types,
 * and one turning those types into a TypicalSheetInput. Subclasses use LeerTodos to read elements
 * tolerantly, and Pie to build the footer shared by all sheets. Pie prints f'c with no decimals
 * and converts cover from mm to cm with at most one decimal, so 210 and 75 mm give "f'c = 210
 * kg/cm²" and "7.5 cm".
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.Commands.TypicalGenerator;

/// <summary>Eje comun del generador de laminas tipicas por tipo de elemento.
/// Cada subclase aporta la categoria, el filtro de seleccion, el agrupador de
/// tipos y la configuracion de la ENTRADA.</summary>
public abstract partial class CmdTipicoBase<TTipo> : IExternalCommand
{
    /// <summary>Categoria OST_* de los elementos del comando.</summary>
    protected abstract BuiltInCategory Categoria { get; }

    /// <summary>Clave de traduccion del titulo de la ventana de entrada.</summary>
    protected abstract string ClaveVentana { get; }

    /// <summary>Clave de traduccion del mensaje sin tipos leibles.</summary>
    protected abstract string ClaveSinDatos { get; }

    /// <summary>Clave de traduccion del nombre de la transaccion.</summary>
    protected abstract string ClaveTransaccion { get; }

    /// <summary>Clave de traduccion del dialogo de lamina generada.</summary>
    protected abstract string ClaveHecho { get; }

    /// <summary>Filtro de seleccion: restringe Pick a los elementos relevantes.
    /// Null si la categoria es suficiente sin filtrar.</summary>
    protected virtual Predicate<Element>? Filtro => null;

    /// <summary>Lee cada elemento seleccionado y agrupa por tipo.</summary>
    protected abstract IReadOnlyList<TTipo> LeerTipos(Document doc, IReadOnlyList<ElementId> ids);

    /// <summary>Construye la entrada de la ventana a partir de los tipos
    /// (representante, cortes, columnas exclusivas, secciones).</summary>
    protected abstract TypicalSheetInput Entrada(Document doc, IReadOnlyList<TTipo> tipos);

    /// <summary>Lee cada elemento hacia el tipo de la subclase y descarta los que
    /// no se pudieron leer (<paramref name="leer"/> devuelve null).</summary>
    protected static List<TLeido> LeerTodos<TLeido>(
        Document doc, IReadOnlyList<ElementId> ids, Func<Element, TLeido?> leer)
        where TLeido : class
    {
        // The capacity is set to the id count, which is the upper bound on the result size.
        var lista = new List<TLeido>(ids.Count);
        foreach (var id in ids)
        {
            var el = doc.GetElement(id);
            // Ids whose element no longer resolves in the document are skipped without ever
            // reaching leer.
            if (el == null) continue;
            var leido = leer(el);
            // The reader signals an unreadable element by returning null. Such elements leave no
            // trace, so the result can be shorter than ids, and is empty when nothing could be
            // read.
            if (leido != null) lista.Add(leido);
        }
        // Output order follows the order of ids, minus the skipped entries.
        return lista;
    }

    /// <summary>Pie comun de la ventana: concreto y recubrimiento.</summary>
    protected static IReadOnlyList<string> Pie(double fc, double recubrimientoMm)
        => new[]
        {
            $"f'c = {fc:0} kg/cm²" + "   ·   " +
                $"{Lang.Get("Typ_Cover")} = {recubrimientoMm / 10.0:0.#} cm",
            Lang.Get("Typ_UnitsCm"),
        };

}
