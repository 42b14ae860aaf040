/*
 * Applies the program's version of a bar to Revit. AplicarBarra finds the family instance and
 * moves it to the program's coordinates, converted from metres to feet. It then swaps the
 * instance's type for a sibling type in the same family whose equivalent section name matches.
 * Each step reports separately, so a bar can be moved without a type change, or be flagged as
 * having no equivalent type. Borrar deletes only ids that still resolve to elements. Every method
 * here changes the document, so Revit requires an open transaction around the calls.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using App.BrickEdges;
using MelmeBex.Helpers.RevitETABS;
using MelmeBex.Models.RevitETABS;

namespace MelmeBex.Services.RevitETABS
{
    /// <summary>
    /// Cambios a mano en el modelo de Revit: mover una viga, un pilar o un arriostramiento
    /// a otras coordenadas y cambiarle el tipo para que tome la sección de ETABS.
    /// </summary>
    internal static class CsiRevit
    {
        /// <summary>Lo que se ha podido cambiar de una barra.</summary>
        public readonly struct ResultadoBarra
        {
            public ResultadoBarra(bool movido, bool tipoCambiado, bool sinTipo)
            {
                Movido = movido;
                TipoCambiado = tipoCambiado;
                SinTipoEquivalente = sinTipo;
            }
            public bool Movido { get; }
            public bool TipoCambiado { get; }
            public bool SinTipoEquivalente { get; }
        }

        /// <summary>Las coordenadas del CSI están en metros y Revit trabaja en pies.</summary>
        private const double PieM = 0.3048;

        /// <summary>
        /// Vuelve a poner la barra en el sitio indicado (cualquier elemento de Revit que
        /// lleve seccion, es decir, vigas, pilares y arriostramientos) y, si su forma ya no
        /// es la que tenia, le pone el tipo que le corresponde.
        /// </summary>
        public static ResultadoBarra AplicarBarra(Document doc, long idRevit, CsiBarra barra)
        {
            var fi = doc.GetElement(ElementIdConverter.ToElementId(idRevit)) as FamilyInstance;
            // An id that does not resolve to a family instance gives the default result, with all
            // three flags false.
            if (fi == null) return default(ResultadoBarra);

            bool movido = Mover(fi, barra);
            (bool cambiado, bool sinTipo) = CambiarTipo(fi, barra.Seccion);
            return new ResultadoBarra(movido, cambiado, sinTipo);
        }

        /// <summary>
        /// Divides each coordinate by 0.3048, so 3.048 m becomes 10 ft.
        /// </summary>
        private static XYZ Pies(double x, double y, double z)
            => new XYZ(x / PieM, y / PieM, z / PieM);

        /// <summary>
        /// Desplaza la barra entera o, si no tiene curva, su punto de insercion.
        /// </summary>
        private static bool Mover(FamilyInstance fi, CsiBarra barra)
        {
            XYZ p1 = Pies(barra.X1, barra.Y1, barra.Z1);
            XYZ p2 = Pies(barra.X2, barra.Y2, barra.Z2);
            const double tolPies = 0.03280839895013123; // 10 mm

            if (fi.Location is LocationCurve lc && lc.Curve != null)
            {
                XYZ a0 = lc.Curve.GetEndPoint(0);
                XYZ a1 = lc.Curve.GetEndPoint(1);
                // La misma barra puede tener los extremos al reves.
                if (a0.DistanceTo(p2) + a1.DistanceTo(p1) < a0.DistanceTo(p1) + a1.DistanceTo(p2))
                { var t = p1; p1 = p2; p2 = t; }

                // Both ends must lie within 10 mm to count as the same. A program bar shorter than
                // 10 mm is ignored rather than turned into a near zero-length line.
                bool misma = a0.DistanceTo(p1) <= tolPies && a1.DistanceTo(p2) <= tolPies;
                bool degenerada = p1.DistanceTo(p2) < tolPies;
                if (misma || degenerada) return false;

                // Replaces the location curve with a straight bound line, so a curved Revit member
                // becomes straight.
                lc.Curve = Line.CreateBound(p1, p2);
                return true;
            }

            // Sin curva se mueve en planta su punto de inserción.
            if (fi.Location is LocationPoint lp)
            {
                // Takes the lower program end, such as a column's base, and keeps the current
                // elevation, so only X and Y change. A shift of 10 mm or less in plan is ignored.
                XYZ baja = p1.Z <= p2.Z ? p1 : p2;
                var destino = new XYZ(baja.X, baja.Y, lp.Point.Z);
                if (new XYZ(lp.Point.X, lp.Point.Y, 0).DistanceTo(new XYZ(destino.X, destino.Y, 0)) <= tolPies)
                    return false;
                lp.Point = destino;
                return true;
            }

            // Instances with neither a curve nor a point location are left where they are.
            return false;
        }

        /// <summary>
        /// Pone al elemento un tipo de su misma familia cuya seccion equivalente sea la
        /// SECCION de ETABS asignada. Si no existe ese tipo, la barra conserva el suyo.
        /// </summary>
        private static (bool tipoCambiado, bool sinTipoEquivalente) CambiarTipo(FamilyInstance fi, string seccion)
        {
            // With an empty section or no symbol there is nothing to compare, so neither flag is
            // set.
            if (string.IsNullOrEmpty(seccion) || fi.Symbol == null) return (false, false);

            bool acero = fi.StructuralMaterialType == StructuralMaterialType.Steel;
            // La seccion equivalente al tipo actual, para no cambiarle el tipo a quien ya esta bien.
            string actual = CsiExtractor.SeccionDeSimbolo(fi.Symbol, fi.Name, acero).ETABSSectionName;
            if (string.Equals(actual, seccion, StringComparison.OrdinalIgnoreCase)) return (false, false);

            Document doc = fi.Document;
            // Only types of the element's own family are considered, and the first one whose
            // equivalent section matches, ignoring case, is taken.
            var tipo = fi.Symbol.Family.GetFamilySymbolIds()
                .Select(id => doc.GetElement(id) as FamilySymbol)
                .FirstOrDefault(s => s != null
                    && string.Equals(CsiExtractor.SeccionDeSimbolo(s, s.Name, acero).ETABSSectionName,
                                     seccion, StringComparison.OrdinalIgnoreCase));
            if (tipo == null) return (false, true);

            // A type not yet used in the document has to be activated before an instance can be
            // assigned to it.
            if (!tipo.IsActive) tipo.Activate();
            fi.Symbol = tipo;
            return (true, false);
        }

        /// <summary>
        /// Borra los elementos de Revit indicados que sigan existiendo y devuelve cuántos.
        /// </summary>
        public static int Borrar(Document doc, IEnumerable<long> ids)
        {
            // Ids that no longer resolve are dropped, so the returned count covers only the
            // elements actually passed to Delete.
            var existentes = ids.Select(ElementIdConverter.ToElementId).Where(i => doc.GetElement(i) != null).ToList();
            if (existentes.Count == 0) return 0;

            doc.Delete(existentes);
            return existentes.Count;
        }
    }
}
