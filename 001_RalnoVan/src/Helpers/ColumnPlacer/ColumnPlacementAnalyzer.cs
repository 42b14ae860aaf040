/*
 * Finds the structural columns already standing on the picked footings: a column belongs to the
 * footing whose plan holds its insertion point. Each is read as a placed design column: its
 * centre and width axis (the instance's hand direction), its type, and its section from the
 * type's size parameters (circular when a radius or diameter parameter measures it, else
 * rectangular with the longer size along the width axis).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public static class ColumnPlacementAnalyzer
    {
        public static IReadOnlyDictionary<long, List<ColumnaLeida>> Analyze(Document doc, IReadOnlyList<FootingData> zapatas)
        {
            var res = zapatas.ToDictionary(z => z.IdValue, _ => new List<ColumnaLeida>());
            foreach (FamilyInstance fi in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_StructuralColumns)
                         .WhereElementIsNotElementType().OfType<FamilyInstance>())
            {
                FootingData? z = ZapataDe(fi, zapatas);
                if (z != null && Leer(doc, fi, z.IdValue) is ColumnaLeida c) res[z.IdValue].Add(c);
            }
            return res;
        }

        /// <summary>La zapata cuya planta contiene el punto de la columna, o null.</summary>
        internal static FootingData? ZapataDe(FamilyInstance fi, IEnumerable<FootingData> zapatas)
        {
            if (fi.Location is not LocationPoint lp) return null;
            var p = new Pt2(lp.Point.X, lp.Point.Y);
            return zapatas.FirstOrDefault(z => z.Outline != null && z.Outline.Contains(p));
        }

        /// <summary>Columna existente leída como columna de diseño colocada.</summary>
        internal static ColumnaLeida? Leer(Document doc, FamilyInstance fi, long zapataId)
        {
            if (fi.Location is not LocationPoint lp) return null;
            var simbolo = doc.GetElement(fi.GetTypeId()) as FamilySymbol;
            ColumnSymbolInfo? info = simbolo != null ? ColumnFamilyDiscovery.Info(simbolo) : null;
            var tamanos = info?.SizeParameters ?? Array.Empty<ColumnSizeParameter>();
            var col = new ColumnaDiseno
            {
                ZapataId = zapataId,
                Estado = EstadoColumna.Existente,
                Centro = new Pt2(lp.Point.X, lp.Point.Y),
                EjeU = new Pt2(fi.HandOrientation.X, fi.HandOrientation.Y).Normalized(),
                SimboloBaseId = simbolo?.Id.Value ?? 0,
                Familia = simbolo?.FamilyName ?? string.Empty,
                Nombre = simbolo?.Name ?? string.Empty,
                ElementoId = fi.Id.Value,
            };
            if (SeccionesColumna.ParametroCircular(tamanos) is { } circ
                && tamanos.FirstOrDefault(p => p.Name == circ.nombre) is { } pr)
            {
                col.Forma = FormaColumna.Circular;
                col.Radio = circ.esDiametro ? pr.ValueFt / 2 : pr.ValueFt;
            }
            else
            {
                var (largo, corto) = SeccionesColumna.ParametrosRectangulares(tamanos);
                col.Forma = FormaColumna.Rectangular;
                col.B = tamanos.FirstOrDefault(p => p.Name == largo)?.ValueFt ?? 0;
                col.H = tamanos.FirstOrDefault(p => p.Name == corto)?.ValueFt ?? col.B;
            }
            long superior = fi.get_Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM)?.AsElementId().Value ?? 0;
            return new ColumnaLeida(col, info, superior);
        }
    }
}
