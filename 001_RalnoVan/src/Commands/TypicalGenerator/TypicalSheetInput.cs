/*
 * What a typical sheet holds: the table's title, the sheet's number and name, the plan's name, the
 * kind of element, the table's columns and rows, the dimension names its sections show, the footer
 * lines, the largest width and depth among the types (mm, for the automatic scale), the quantity
 * lines and one section per type.
 */
using System.Collections.Generic;

namespace RalnoVan.Commands.TypicalGenerator;

public sealed record TypicalSheetInput(
    string TituloCuadro,
    string NumeroLamina,
    string NombreLamina,
    string NombrePlanta,
    TypicalKind Tipo,
    IReadOnlyList<string> Columnas,
    IReadOnlyList<string> Cotas,
    IReadOnlyList<string> Pie,
    double AnchoMaxMm,
    double AltoMaxMm,
    IReadOnlyList<IReadOnlyList<string>> Filas,
    IReadOnlyList<TypicalQInput> Cantidades,
    IReadOnlyList<SectionGeometry> Cortes);
