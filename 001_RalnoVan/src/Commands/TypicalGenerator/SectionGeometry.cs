/*
 * One type's drawings on a typical sheet: its representative element, the cross section (drawn
 * later by the sheet builder at the sheet's scale), an optional elevation and detail drawn the same
 * way, the lines tagging the section and the type's width in mm (for the sheet's layout).
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RalnoVan.Commands.TypicalGenerator;

public sealed record SectionGeometry(
    ElementId ElementoId,
    Func<TypicalSheetBuilder, int, View?> Corte,
    Func<TypicalSheetBuilder, int, View?>? Alzado,
    Func<TypicalSheetBuilder, int, View?>? Detalle,
    IReadOnlyList<string> Parametros,
    double AnchoMm);
