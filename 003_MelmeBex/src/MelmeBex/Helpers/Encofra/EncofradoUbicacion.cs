/*
 * Gives a Revit element a readable label and a grid location. MarcaDe returns the first non-blank
 * of the model Mark, the type name and the element name. EjeDe takes the centre of the element's
 * model bounding box and measures, through DatosDeRejilla, its plan distance to every Grid in the
 * document. Grids running mostly along X and those running mostly along Y are kept in separate
 * lists. MasCercano picks the nearest grid in each list, and the two names are joined into one
 * label. Any failure gives an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Encofra
{
    public static class EncofradoUbicacion
    {
        
        /// <summary>
        /// Returns trimmed text, or empty when no source has non-whitespace text or an API call
        /// throws.
        /// </summary>
        public static string MarcaDe(Element elem)
        {
            if (elem == null) return string.Empty;
            try
            {
                Parameter p = elem.get_Parameter(BuiltInParameter.ALL_MODEL_MARK);
                string m = p?.AsString();
                if (!string.IsNullOrWhiteSpace(m)) return m.Trim();
                // The type name is read only when the mark is blank; a null Document or a missing
                // type falls through to the element name.
                string typeName = elem.Document?.GetElement(elem.GetTypeId())?.Name;
                if (!string.IsNullOrWhiteSpace(typeName)) return typeName.Trim();
                string n = elem.Name;
                return !string.IsNullOrWhiteSpace(n) ? n.Trim() : string.Empty;
            }
            catch { return string.Empty; }
        }

        
        public static string EjeDe(Document doc, Element elem)
        {
            if (doc == null || elem == null) return string.Empty;
            try
            {
                // A null view gives the model bounding box; an element without one gets no
                // location.
                BoundingBoxXYZ bb = elem.get_BoundingBox(null);
                if (bb == null) return string.Empty;
                // Midpoint of the box, e.g. Min (0,0,0) and Max (10,4,3) give (5,2,1.5).
                XYZ c = (bb.Min + bb.Max) * 0.5;
                return EjeDe(doc, c);
            }
            catch { return string.Empty; }
        }

        
        
        public static string EjeDe(Document doc, XYZ punto)
        {
            if (doc == null || punto == null) return string.Empty;

            try
            {
                List<Grid> rejillas = new FilteredElementCollector(doc)
                    .OfClass(typeof(Grid))
                    .Cast<Grid>()
                    .ToList();
                if (rejillas.Count == 0) return string.Empty;

                List<(string Nombre, double Dist, XYZ Dir)> ejes =
                    new List<(string, double, XYZ)>();
                List<(string Nombre, double Dist, XYZ Dir)> letras =
                    new List<(string, double, XYZ)>();

                foreach (Grid g in rejillas)
                {
                    if (!DatosDeRejilla(g, punto, out string nombre, out double distancia, out XYZ dir))
                        continue;
                    
                    // Absolute values make the grid's drawing direction irrelevant; a 45-degree
                    // grid has equal components and goes to ejes.
                    if (Math.Abs(dir.X) >= Math.Abs(dir.Y))
                        ejes.Add((nombre, distancia, dir));
                    else
                        letras.Add((nombre, distancia, dir));
                }

                
                string mejorEje = MasCercano(ejes);
                
                string mejorLetra = MasCercano(letras);

                // The Y-running name comes first, e.g. nearest Y-running grid "A" and X-running
                // grid "2" give "A-2"; if only one group has grids, that name is returned alone.
                if (mejorEje.Length > 0 && mejorLetra.Length > 0)
                    return mejorLetra + "-" + mejorEje; 

                return mejorEje.Length > 0 ? mejorEje : mejorLetra;
            }
            catch { return string.Empty; }
        }

        private static string MasCercano(
            List<(string Nombre, double Dist, XYZ Dir)> ejes)
        {
            if (ejes.Count == 0) return string.Empty;
            string mejor = string.Empty;
            double mejorDist = double.MaxValue;
            // Strict less-than keeps the first grid found when distances tie.
            foreach (var t in ejes)
                if (t.Dist < mejorDist) { mejorDist = t.Dist; mejor = t.Nombre; }
            return mejor;
        }

        
        private static bool DatosDeRejilla(Grid g, XYZ punto,
            out string nombre, out double distancia, out XYZ direccion)
        {
            nombre = string.Empty;
            distancia = 0;
            // These defaults are what the caller receives on false, and EjeDe then skips that
            // grid.
            direccion = XYZ.BasisX;
            try
            {
                Curve c = g.Curve;
                if (c == null) return false;
                XYZ p0 = c.GetEndPoint(0), p1 = c.GetEndPoint(1);

                
                // Z is dropped so only plan position counts; a vertical or zero-length curve fails
                // the length check.
                XYZ dir = new XYZ(p1.X - p0.X, p1.Y - p0.Y, 0);
                if (dir.GetLength() < 1e-9) return false;
                direccion = dir.Normalize();

                nombre = string.IsNullOrWhiteSpace(g.Name)
                    ? string.Empty : g.Name.Trim();
                if (nombre.Length == 0) return false;

                
                
                // Distance is to the infinite line through the two end points, and for an arc only
                // to its chord: e.g. p0 (0,0), direction (1,0), point (20,3) give t 20 and
                // distance 3, even past the end point.
                XYZ v = new XYZ(punto.X - p0.X, punto.Y - p0.Y, 0);
                double t = v.DotProduct(direccion);
                XYZ perp = v - direccion * t;
                distancia = perp.GetLength();
                return true;
            }
            catch { return false; }
        }
    }
}
