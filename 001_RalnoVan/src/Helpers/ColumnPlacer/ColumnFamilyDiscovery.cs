/*
 * The family types the Smart Column panel offers: Discover lists the structural column types and
 * Preferred the structural foundation types (the footing editor's choices), each with its size
 * parameters: the type's length parameters, in centimetres.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Helpers.ColumnPlacer
{
    public static class ColumnFamilyDiscovery
    {
        public static List<ColumnSymbolInfo> Discover(Document doc) => Tipos(doc, BuiltInCategory.OST_StructuralColumns);

        public static List<ColumnSymbolInfo> Preferred(Document doc) => Tipos(doc, BuiltInCategory.OST_StructuralFoundation);

        private static List<ColumnSymbolInfo> Tipos(Document doc, BuiltInCategory cat)
            => new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsElementType()
                .OfType<FamilySymbol>()
                .OrderBy(s => s.FamilyName).ThenBy(s => s.Name)
                .Select(Info).ToList();

        internal static ColumnSymbolInfo Info(FamilySymbol s) => new ColumnSymbolInfo
        {
            SymbolIdValue = s.Id.Value,
            FamilyName = s.FamilyName,
            TypeName = s.Name,
            SizeParameters = Tamanos(s),
        };

        /// <summary>Parámetros de longitud del tipo, en cm (los de sólo lectura, marcados).</summary>
        internal static List<ColumnSizeParameter> Tamanos(Element tipo)
            => tipo.Parameters.Cast<Parameter>()
                .Where(p => p.StorageType == StorageType.Double && p.Definition != null
                            && SpecTypeId.Length.Equals(p.Definition.GetDataType()))
                .Select(p => new ColumnSizeParameter
                {
                    Name = p.Definition.Name,
                    ValueCm = ColumnSizeParameter.FeetToCm(p.AsDouble()),
                    IsReadOnly = p.IsReadOnly,
                }).ToList();
    }
}
