/*
 * The furniture families the placer builds itself when no project type fits a model: named with
 * the add-in's prefix and the model's key, in the model's category, as a box of its width, depth
 * and height raised by its base height. An existing family of that name is reused. The model's
 * shape and colour are not modelled: the box carries only its size.
 */
using System;
using System.Linq;
using Addin.BrickPlacement;
using App.Resources;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Floorplan
{
    internal static class FurnitureFamilyBuilder
    {
        private const double MetrosAPies = 1 / 0.3048;

        /// <summary>La categoría con ese nombre ("OST_Furniture"...); mobiliario si no se reconoce.</summary>
        public static BuiltInCategory ParseBuiltInCategory(string categoria)
            => Enum.TryParse((categoria ?? string.Empty).Trim(), true, out BuiltInCategory bic) && bic != BuiltInCategory.INVALID
                ? bic : BuiltInCategory.OST_Furniture;

        private static string NombreFamilia(FurnitureItem modelo) => StringTable.LookupString6594() + modelo.Clave;

        /// <summary>El tipo de la familia del modelo: la ya cargada o una construida ahora; null con el motivo en nota.</summary>
        public static FamilySymbol ResolveFamilySymbol(Application app, Document doc, FurnitureItem modelo, out string nota)
        {
            nota = string.Empty;
            string nombre = NombreFamilia(modelo);
            var existente = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>()
                .FirstOrDefault(f => string.Equals(f.Name, nombre, StringComparison.OrdinalIgnoreCase))
                ?.GetFamilySymbolIds().Select(doc.GetElement).OfType<FamilySymbol>().FirstOrDefault();
            if (existente != null) return existente;
            if (modelo.Ancho <= 0 || modelo.Fondo <= 0 || modelo.Alto <= 0) { nota = modelo.Medidas; return null; }

            // Caja centrada en X, con el frente en Y = 0 y el fondo hacia +Y, elevada su altura base.
            double a = modelo.Ancho * MetrosAPies / 2, z = Math.Max(0, modelo.AlturaBase) * MetrosAPies;
            var simbolo = VoidFamilyFactory.BuildBoxFamily(app, doc, nombre, ParseBuiltInCategory(modelo.Categoria),
                new XYZ(-a, 0, z), new XYZ(a, modelo.Fondo * MetrosAPies, z + modelo.Alto * MetrosAPies), out string error);
            if (simbolo == null) nota = error;
            return simbolo;
        }
    }
}
