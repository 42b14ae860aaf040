/*
 * The cover-spacer (dado) families: one family per side, height and bar diameter, named from a
 * fixed prefix and a dimension key. The family must already be loaded; its type for the key is
 * reused or duplicated from the family's first type.
 */
using System;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace Addin.BrickPlacement
{
    public static class CladdingDadoFamily
    {
        private const string PrefijoFamilia = "TELVIVIO Dado";

        /// <summary>Side by height in centimetres, e.g. 5x2.5.</summary>
        public static string BuildDimensionKey(double lado, double alto) =>
            string.Format(CultureInfo.InvariantCulture, "{0:0.#}x{1:0.#}", lado * 100, alto * 100);

        public static bool IsCladdingFamilyName(string nombre) =>
            nombre != null && nombre.StartsWith(PrefijoFamilia, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The spacer type for the side, height and diameter (with wire or not): the type named by
        /// the key in a loaded spacer family, else a duplicate of the first spacer type. Null, with
        /// the family prefix as error, when no spacer family is loaded.
        /// </summary>
        public static FamilySymbol GetOrCreateFamilySymbol(Application app, Document doc, double lado, double alto,
            double diametro, bool alambre, out string error)
        {
            error = null;
            string nombre = BuildDimensionKey(lado, alto)
                + string.Format(CultureInfo.InvariantCulture, " d{0:0.#}", diametro * 1000) + (alambre ? " w" : "");
            var tipos = new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .Where(s => IsCladdingFamilyName(s.Family?.Name)).ToList();
            FamilySymbol simbolo = tipos.FirstOrDefault(s => s.Name == nombre);
            if (simbolo != null) return simbolo;
            if (tipos.Count == 0) { error = PrefijoFamilia; return null; }
            try
            {
                return (FamilySymbol)tipos[0].Duplicate(nombre);
            }
            catch (Exception ex)
            {
                error = nombre + ": " + ex.Message;
                return null;
            }
        }
    }
}
