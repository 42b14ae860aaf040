/*
 * Produces the strip-footing typical sheet. Each selected element, restricted by the strip-footing
 * filter, is read into a record, and the records are grouped into types. The types then become one
 * TypicalSheetInput with one cross-section per type. Each type's representative footing supplies
 * its own dimensions. The first type's representative also supplies the footer's concrete strength
 * and cover. Section drawing is deferred: each SectionGeometry holds a callback that the sheet
 * builder later invokes with its own sheet helper and scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;
using RalnoVan.Localization;

namespace RalnoVan.Commands.TypicalGenerator;

/// <summary>Genera la lamina de configuracion de zapatas corridas: un corte por
/// tipo, clasificadas por (b x h).</summary>
[Transaction(TransactionMode.Manual)]
public sealed class CmdStripFootingTypical : CmdTipicoBase<StripFootingType>
{
    /// <summary>Numero de lamina fijo.</summary>
    private const string NumeroLamina = "E-CC";

    /// <summary>Pies por milimetro.</summary>
    private const double FtPerMm = 0.0032808398950131233;

    protected override BuiltInCategory Categoria => BuiltInCategory.OST_StructuralFoundation;
    protected override string ClaveVentana => "Typical_ConfigStripFooting";
    protected override string ClaveSinDatos => "Typ_NoStripData";
    protected override string ClaveTransaccion => "Tx_StripFootingTypical";
    protected override string ClaveHecho => "Typ_DoneStrips";

    /// <summary>
    /// Each call builds a new StripFootingSelectionFilter and asks it, so this predicate accepts
    /// exactly what that filter accepts.
    /// </summary>
    protected override Predicate<Element>? Filtro => e => new StripFootingSelectionFilter().AllowElement(e);

    /// <summary>
    /// LeerTodos drops elements the reader cannot read, so AgruparTipos groups only the footings
    /// that were read successfully.
    /// </summary>
    protected override IReadOnlyList<StripFootingType> LeerTipos(
        Document doc, IReadOnlyList<ElementId> ids)
        => StripFootingReader.AgruparTipos(LeerTodos(doc, ids, new StripFootingReader(doc).Leer));

    protected override TypicalSheetInput Entrada(Document doc, IReadOnlyList<StripFootingType> tipos)
    {
        var colores = new ParamResolver(doc);
        // Precondition: tipos must be non-empty, because tipos[0] here and the Max calls below
        // throw on an empty list.
        var rep = tipos[0].Representante;

        var cortes = tipos.Select(t =>
        {
            var c = t.Representante;
            return new SectionGeometry(
                c.Id,
                (hojas, escala) =>
                {
                    // The callback keeps only the id and fetches the element again when it runs,
                    // rather than capturing the element object.
                    var zap = doc.GetElement(c.Id);
                    return hojas.CrearSeccionTransversal(
                        zap, t.Etiqueta + " " + Lang.Get("Typ_Section"),
                        c.AnchoMm * FtPerMm,
                        c.PeraltoMm * FtPerMm,
                        c.LateralFt, c.ZCentroFt, 10.0, escala);
                },
                null, null,
                StripFootingReader.Parametros(c, colores),
                c.AnchoMm);
        }).ToList();

        // The two Max values pass the largest width and the largest depth across all types. For
        // example, widths of 600 and 800 mm pass 800.
        return new TypicalSheetInput(
            Lang.Get("Typ_StripScheduleTitle"),
            NumeroLamina,
            Lang.Get("Typ_StripSheetName"),
            Lang.Get("Typ_StripPlanName"),
            TypicalKind.CimientoCorrido,
            // Columnas exclusivas del cimiento corrido.
            StripFootingReader.Columnas(),
            new[] { "b x h" },
            // Pie: concreto y recubrimiento.
            Pie(rep.FcKgCm2, rep.RecubrimientoMm),
            tipos.Max(t => t.Representante.AnchoMm),
            tipos.Max(t => t.Representante.PeraltoMm),
            StripFootingReader.Llenados(tipos, colores),
            tipos.Select(t => new TypicalQInput(t.Etiqueta, t.Instancias)).ToList(),
            cortes);
    }
}
