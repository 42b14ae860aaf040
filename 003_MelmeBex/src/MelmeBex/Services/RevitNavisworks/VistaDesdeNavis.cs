/*
 * Builds or reuses a Revit 3D view from a viewpoint given in metres. Crear chooses between the
 * inverse of the project location transform and the identity by checking which one brings the
 * target nearer the centre of the model's walls, floors, columns and framing. It then turns eye,
 * direction and up into a ViewOrientation3D. A non-template 3D view with the same cleaned name is
 * reused when its perspective mode matches; otherwise a new one is created in the same
 * transaction. The optional section box uses the chosen transform, and the view is activated after
 * commit.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Evvilin.Bridge;

namespace MelmeBex.Services.RevitNavisworks
{
    /// <summary>
    /// Convierte una vista guardada por el puente Navisworks en una vista 3D de Revit.
    ///
    /// Los datos llegan en metros y en el sistema compartido. Se usa la inversa de
    /// <c>ProjectLocation.GetTotalTransform()</c> si acerca el objetivo al centro del modelo (o si no hay
    /// modelo con qué comparar); si no, los datos se toman tal cual.
    /// </summary>
    internal static class VistaDesdeNavis
    {
        /// <summary>
        /// Metres per foot: dividing by it turns incoming metre values into Revit's internal feet,
        /// so 3.048 m becomes 10 ft.
        /// </summary>
        private const double PieM = 0.3048;

        /// <summary>
        /// Returns the name of the view shown. Returns an empty string when uiDoc is null, belongs
        /// to another document, or no 3D view family type exists.
        /// </summary>
        public static string Crear(UIDocument uiDoc, Document doc, VistaNavis v)
        {
            if (uiDoc == null || uiDoc.Document != doc) return string.Empty;

            var t       = doc.ActiveProjectLocation.GetTotalTransform();
            var inv     = t.Inverse;
            var centro  = CentroDelModelo(doc);
            var objetivo = ToRevitPoint(v.Objetivo());

            // Se usa la inversa si acerca el Objetivo al modelo (o si no hay modelo); si no, la identidad.
            var telescopio = centro == null || inv.OfPoint(objetivo).DistanceTo(centro) <= objetivo.DistanceTo(centro)
                             ? inv : Transform.Identity;

            // The eye is a point, so it takes the full telescopio including translation; direction
            // and up are vectors and take only its rotation.
            var ojo       = telescopio.OfPoint(ToRevitPoint(v.Ojo));
            var direccion = telescopio.OfVector(ToRevitVector(v.Direccion)).Normalize();
            var arriba    = telescopio.OfVector(ToRevitVector(v.Arriba));
            // Removes the part of up that lies along the direction so the two are perpendicular.
            // For example, direction (0,0,-1) and up (0,1,1) give a dot product of -1, and up
            // becomes (0,1,0).
            arriba = arriba - direccion.Multiply(arriba.DotProduct(direccion));
            // When up was parallel to the direction almost nothing is left, so world Z with its
            // part along the direction removed is used instead, or world Y when Z is parallel too.
            if (arriba.GetLength() < 1e-6)
                arriba = XYZ.BasisZ - direccion.Multiply(direccion.Z);
            if (arriba.GetLength() < 1e-6)
                arriba = XYZ.BasisY - direccion.Multiply(direccion.Y);
            arriba = arriba.Normalize();

            // Always the same cleaned name for a given viewpoint, so repeating it finds the
            // earlier view.
            var nombre = NombreValido("Navisworks - " + v.Nombre);
            var existente = new FilteredElementCollector(doc)
                .OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(x => !x.IsTemplate && x.Name == nombre);

            using (var tx = new Transaction(doc, "EVVILIN: vista de Navisworks"))
            {
                tx.Start();

                // A view is reused only when its perspective mode matches the viewpoint's;
                // otherwise a new view is created and the old one keeps its name.
                if (existente == null || existente.IsPerspective != v.Perspectiva)
                {
                    var tipo = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                        .FirstOrDefault(x => x.ViewFamily == ViewFamily.ThreeDimensional);
                    if (tipo == null) { tx.RollBack(); return string.Empty; }

                    // El nombre viejo no se toca: borrarlo rompería una vista abierta.
                    if (existente != null) nombre = NombreValido(nombre.Substring(0, Math.Min(nombre.Length, 113)) + " " + DateTime.Now.ToString("HHmmss"));

                    existente = v.Perspectiva
                        ? View3D.CreatePerspective(doc, tipo.Id)
                        : View3D.CreateIsometric(doc, tipo.Id);
                    existente.Name = nombre;
                }

                // Applied to reused and new views alike, so a reused view moves to the new eye and
                // direction.
                existente.SetOrientation(new ViewOrientation3D(ojo, arriba, direccion));

                if (v.CajaMin != null && v.CajaMax != null)
                {
                    // Box corners are converted to feet like the eye, and Transform set to
                    // telescopio puts them in the same frame as the camera.
                    var caja = new BoundingBoxXYZ
                    {
                        Min       = ToRevitPoint(v.CajaMin),
                        Max       = ToRevitPoint(v.CajaMax),
                        Transform = telescopio
                    };
                    existente.IsSectionBoxActive = true;
                    existente.SetSectionBox(caja);
                }

                tx.Commit();
            }

            // Runs after commit; if switching views fails it is only logged, and the created
            // view's name is still returned.
            try { uiDoc.ActiveView = existente; }
            catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("RevitNavisworks", "VistaDesdeNavis.ActiveView", ex); }

            return existente.Name;
        }

        /// <summary>
        /// Centro de la caja que envuelve los elementos de modelo (muros, losas, columnas y vigas), sin
        /// terreno ni entorno; null si no hay ninguno o si falla la consulta.
        /// </summary>
        private static XYZ CentroDelModelo(Document doc)
        {
            try
            {
                var categoriasDeModelo = new ElementMulticategoryFilter(new[]
                {
                    BuiltInCategory.OST_Walls,             BuiltInCategory.OST_Floors,
                    BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                    BuiltInCategory.OST_Columns
                });
                XYZ min = null, max = null;
                foreach (var e in new FilteredElementCollector(doc).WherePasses(categoriasDeModelo).WhereElementIsNotElementType())
                {
                    // A null view asks for the element's model-space box; elements without one are
                    // skipped.
                    var bb = e.get_BoundingBox(null);
                    if (bb == null) continue;
                    // Grows one box by componentwise min and max. For example, (0,0,0)-(10,5,3)
                    // and (-2,1,0)-(4,8,6) give (-2,0,0)-(10,8,6), with centre (4,4,3).
                    min = min == null ? bb.Min : new XYZ(Math.Min(min.X, bb.Min.X), Math.Min(min.Y, bb.Min.Y), Math.Min(min.Z, bb.Min.Z));
                    max = max == null ? bb.Max : new XYZ(Math.Max(max.X, bb.Max.X), Math.Max(max.Y, bb.Max.Y), Math.Max(max.Z, bb.Max.Z));
                }
                return min == null || max == null ? null : (min + max) / 2.0;
            }
            catch { return null; }
        }

        private static string NombreValido(string s)
        {
            // Each listed character becomes a hyphen, and the result is cut to 120 characters.
            const string Prohibidos = "{}[]|;<>?`~:\\";
            foreach (var c in Prohibidos) s = s.Replace(c, '-');
            return s.Length > 120 ? s.Substring(0, 120) : s;
        }

        /// <summary>
        /// Each array needs at least three entries. Points are scaled from metres to feet, while
        /// vectors keep their values because both direction and up are normalized later.
        /// </summary>
        internal static XYZ ToRevitPoint(double[] a)  => new XYZ(a[0] / PieM, a[1] / PieM, a[2] / PieM);
        internal static XYZ ToRevitVector(double[] a) => new XYZ(a[0], a[1], a[2]);
    }
}
