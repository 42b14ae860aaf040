/*
 * Adds dimension chains to a plan or to an elevation or section view. Acotar checks the view,
 * collects the keys of dimensions that already exist, and opens one transaction. It then sends the
 * view to AcotarEjes for grids or to AcotarNiveles for levels. Both routines turn each datum's
 * line into a Dato with two endpoints, and the shared Acotar overload places up to two chains per
 * group. Crear builds each dimension and records its key in the shared set, so a chain is never
 * created twice in one run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.VelteTec.Services
{
    /// <summary>
    /// Acotado de entrega de la Ficha Técnica (Cotas).
    /// </summary>
    public partial class DimensionService : Interfaces.IDimensionService
    {
        #region Constantes

        /// <summary>Diez líneas de papel, la franja de la primera cadena.</summary>
        private const double PapelTotalMm = 8;
        /// <summary>Papel entre una cadena y la siguiente.</summary>
        private const double PapelEntreLineasMm = 8;

        #endregion

        #region Campos

        private readonly Logging.ILogger _logger = Logging.Logger.Instance;

        #endregion

        #region Comportamiento

        /// <summary>
        /// Acota una planta (ejes) o un alzado (niveles). Una dimensión por
        /// cada tanda de ejes paralelos, con dos cadenas: ejes contiguos y
        /// extremo a extremo. Una cota que ya exista no se repite.
        /// </summary>
        public Interfaces.AcotadoInfo Acotar(Document doc, View view)
        {
            // The result object is filled step by step, and every path returns it; the outer catch
            // turns any exception into an Error result with the exception's message instead of
            // throwing it.
            Interfaces.AcotadoInfo info = new Interfaces.AcotadoInfo();
            if (doc == null || view == null) return info;
            bool esPlanta = EsPlanta(view);
            bool esVertical = EsVertical(view);
            if (view.IsTemplate || (!esPlanta && !esVertical))
            {
                info.Resultado = Interfaces.ResultadoAcotado.VistaNoAdmite;
                return info;
            }
            info.Niveles = esVertical;
            try
            {
                // Crear compares keys built by Clave against this set and adds every new key to
                // it, so later groups see the chains created earlier in the same run.
                HashSet<string> existentes = CotasExistentes(doc, view);
                // A scale of zero or less falls back to 100, so the paper-to-model spacing is
                // never computed from an invalid scale.
                int escala = view.Scale > 0 ? view.Scale : 100;
                using (Transaction tx = new Transaction(doc,
                    esVertical ? "Acotar niveles (SDM)" : "Acotar ejes (SDM)"))
                {
                    tx.Start();
                    try
                    {
                        bool referencias = esVertical
                            ? AcotarNiveles(doc, view, escala, existentes, info)
                            : AcotarEjes(doc, view, escala, existentes, info);
                        // False means fewer than two usable datums, or no group of at least two
                        // parallel grids, so nothing was attempted.
                        if (!referencias)
                        {
                            tx.RollBack();
                            info.Resultado = Interfaces.ResultadoAcotado.SinReferencias;
                            return info;
                        }
                        // The transaction is committed only when at least one dimension was
                        // created; otherwise the rollback leaves the document unchanged.
                        if (info.Creadas > 0) tx.Commit(); else tx.RollBack();
                    }
                    catch
                    {
                        // The transaction is rolled back before the exception is rethrown, so the
                        // outer catch never sees an open transaction.
                        if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack();
                        throw;
                    }
                }
                // Created wins over existing, and a run that neither created nor found any chain
                // is reported as SinReferencias.
                info.Resultado = info.Creadas > 0
                    ? Interfaces.ResultadoAcotado.Correcto
                    : info.Existentes > 0
                        ? Interfaces.ResultadoAcotado.Existente
                        : Interfaces.ResultadoAcotado.SinReferencias;
                _logger.Information("DimensionService", string.Format(
                    "Cotas creadas: {0}, ya existentes: {1} ({2})",
                    info.Creadas, info.Existentes, esVertical ? "niveles" : "ejes"));
                return info;
            }
            catch (Exception ex)
            {
                _logger.Error("DimensionService", "Error al acotar", ex);
                info.Resultado = Interfaces.ResultadoAcotado.Error;
                info.Detalle = ex.Message;
                return info;
            }
        }

        /// <summary>
        /// Acota en planta: una dimensión por tanda de ejes paralelos, con
        /// dos cadenas. Devuelve false si no hubo ejes que tratar.
        /// </summary>
        private bool AcotarEjes(Document doc, View view, int escala,
            HashSet<string> existentes, Interfaces.AcotadoInfo info)
        {
            List<Dato> datos = new List<Dato>();
            foreach (Grid eje in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Grid)).Cast<Grid>())
            {
                // The view-specific extent is used when there is one, and the grid's model curve
                // otherwise; arc grids give no Line and are skipped.
                Line linea = LineaEnVista(eje, view) ?? eje.Curve as Line;
                if (linea == null) continue;
                datos.Add(new Dato { Elemento = eje,
                    P0 = linea.GetEndPoint(0), P1 = linea.GetEndPoint(1) });
            }
            if (datos.Count < 2) return false;
            List<(double dx, double dy)> direcciones = datos
                .Select(d => (d.P1.X - d.P0.X, d.P1.Y - d.P0.Y)).ToList();
            // Group indices refer to positions in datos, and only groups with two or more parallel
            // grids are kept.
            List<List<int>> tandas = Logica.ReglasVelteTec
                .AgruparParalelas(direcciones, 0.5)
                .Where(g => g.Count >= 2).ToList();
            if (tandas.Count == 0) return false;
            // Plan chains are placed at the elevation of the plan's level, or at the Z of the
            // first grid's start point when there is no level.
            double cota = (view as ViewPlan)?.GenLevel?.ProjectElevation ?? datos[0].P0.Z;
            foreach (List<int> tanda in tandas)
            {
                List<Dato> grupo = tanda.Select(i => datos[i]).ToList();
                XYZ dir = new XYZ(grupo[0].P1.X - grupo[0].P0.X,
                    grupo[0].P1.Y - grupo[0].P0.Y, 0).Normalize();
                // The normal is the in-plane perpendicular to the group's direction, so projecting
                // a grid on it measures its spacing from the others.
                XYZ normal = new XYZ(-dir.Y, dir.X, 0);
                try
                {
                    Acotar(doc, view, grupo, dir, normal, cota,
                        escala, existentes, info);
                }
                catch (Exception ex)
                {
                    // A failure in one group is only logged, so the other groups still get their
                    // chains; anything already created for that group stays counted.
                    _logger.Warning("DimensionService",
                        "No se pudo acotar un grupo de ejes: " + ex.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// Acota en alzado o sección: una dimensión vertical con la
        /// elevación de cada nivel visible. Se apoya en la curva del nivel
        /// dentro de la vista.
        /// </summary>
        private bool AcotarNiveles(Document doc, View view, int escala,
            HashSet<string> existentes, Interfaces.AcotadoInfo info)
        {
            List<Dato> datos = new List<Dato>();
            foreach (Level nivel in new FilteredElementCollector(doc, view.Id)
                .OfClass(typeof(Level)).Cast<Level>())
            {
                // Only levels with a view-specific line in this view are used; a level without one
                // is left out of the chain.
                Line linea = LineaEnVista(nivel, view);
                if (linea == null) continue;
                datos.Add(new Dato { Elemento = nivel,
                    P0 = linea.GetEndPoint(0), P1 = linea.GetEndPoint(1) });
            }
            if (datos.Count < 2) return false;
            XYZ derecha = view.RightDirection;
            // RightDirection is flattened to the horizontal plane; if nothing is left, as in a
            // view with no horizontal right direction, there is no direction to measure along.
            derecha = new XYZ(derecha.X, derecha.Y, 0);
            if (derecha.GetLength() < 1e-9) return false;
            derecha = derecha.Normalize();
            try
            {
                // For levels the normal is world Z, so each datum's position is its elevation, and
                // the chain runs vertically.
                Acotar(doc, view, datos, derecha, XYZ.BasisZ, 0, escala, existentes, info);
            }
            catch (Exception ex)
            {
                _logger.Warning("DimensionService",
                    "No se pudieron acotar los niveles: " + ex.Message);
            }
            return true;
        }

        private void Acotar(Document doc, View view, List<Dato> grupo,
            XYZ dir, XYZ normal, double z, int escala,
            HashSet<string> existentes, Interfaces.AcotadoInfo info)
        {
            // Posicion is the datum's offset along the normal. Sorting by it puts the datums in
            // spatial order for the chain.
            foreach (Dato d in grupo) d.Posicion = d.P0.DotProduct(normal);
            grupo = grupo.OrderBy(d => d.Posicion).ToList();
            // Datums en la misma posición cuentan una sola vez.
            List<Dato> unicos = new List<Dato>();
            // Because the list is sorted, only neighbours are compared; the first datum at a
            // position within 0.0001 is kept, and the coincident ones after it are dropped.
            foreach (Dato d in grupo)
                if (unicos.Count == 0 || Math.Abs(d.Posicion
                    - unicos[unicos.Count - 1].Posicion) > 0.0001)
                    unicos.Add(d);
            grupo = unicos;
            if (grupo.Count < 2) return;
            double MedioEnEje(Dato d) => (d.P0.DotProduct(dir) + d.P1.DotProduct(dir)) / 2;
            // Tramo común a todos los datums; si no lo hay, su centro medio.
            double min = double.MinValue, max = double.MaxValue;
            int izq = 0, der = 0;
            foreach (Dato d in grupo)
            {
                double a = d.P0.DotProduct(dir), b = d.P1.DotProduct(dir);
                min = Math.Max(min, Math.Min(a, b));
                max = Math.Min(max, Math.Max(a, b));
                // The end with the larger projection on dir counts toward izq and the other end
                // toward der; which end that is depends on how the datum's line was drawn.
                DatumEnds haciaFuera = b >= a ? DatumEnds.End1 : DatumEnds.End0;
                DatumEnds haciaDentro = b >= a ? DatumEnds.End0 : DatumEnds.End1;
                if (Burbuja(d.Elemento, haciaFuera, view)) izq++;
                if (Burbuja(d.Elemento, haciaDentro, view)) der++;
            }
            // Disjoint spans collapse to one point at the mean midpoint. ancho then becomes 0, the
            // check below sets both spacings to 0, and both chains sit at that point.
            if (max <= min)
            {
                double c = grupo.Average(MedioEnEje);
                min = max = c;
            }
            // El lado de las cadenas depende del extremo con más burbujas.
            bool centroEnDerecha = izq >= der;
            // The paper spacing is converted to a model distance and multiplied by the same factor
            // EncuadreVelteTec names PiesPorMetro.
            double papel = Logica.ReglasVelteTec.PapelAModeloM(PapelEntreLineasMm, escala) * 3.280839895013123;
            double resto = Logica.ReglasVelteTec.PapelAModeloM(PapelEntreLineasMm, escala) * 3.280839895013123;
            double ancho = max - min;
            // Short spans shrink both offsets. Example: spans [0,10] and [2,12] give min 2, max 10
            // and ancho 8; if the two offsets exceed 3.6 each becomes 1.2, so on the max side the
            // first chain sits at 8.8 and the other at 7.6.
            if (papel + resto > ancho * 0.45) { papel = ancho * 0.15; resto = ancho * 0.15; }
            double alturaPrimera = centroEnDerecha ? max - papel : min + papel;
            double alturaCota = centroEnDerecha ? alturaPrimera - resto : alturaPrimera + resto;
            // La segunda cadena solo si cabe más de una dimensión.
            bool hayDos = grupo.Count >= 3;
            if (!hayDos) alturaCota = alturaPrimera;
            XYZ p0 = grupo[0].P0;
            double fuera = p0.DotProduct(dir.CrossProduct(normal));
            XYZ tercero = dir.CrossProduct(normal);
            // t runs along dir and n along the normal. The third axis keeps the first datum's
            // offset, so the dimension line lies in the datums' plane.
            XYZ Punto(double t, double n)
            {
                XYZ p = dir * t + normal * n + tercero * fuera;
                // En planta la cota se lleva a la elevación indicada.
                return normal.IsAlmostEqualTo(XYZ.BasisZ) ? p
                    : new XYZ(p.X, p.Y, z);
            }
            double posIni = grupo[0].Posicion;
            double posFin = grupo[grupo.Count - 1].Posicion;
            // The chain through every datum goes on the inner line and the end-to-end chain on the
            // outer one. A duplicate key is counted in Existentes instead of being created.
            if (Crear(doc, view, grupo, Punto(alturaCota, posIni), Punto(alturaCota, posFin),
                existentes)) info.Creadas++; else info.Existentes++;
            if (hayDos)
            {
                List<Dato> bordes = new List<Dato> { grupo[0], grupo[grupo.Count - 1] };
                if (Crear(doc, view, bordes, Punto(alturaPrimera, posIni), Punto(alturaPrimera, posFin), existentes))
                    info.Creadas++; else info.Existentes++;
            }
        }

        /// <summary>
        /// Crea la dimensión sobre los datums indicados. Si ya existe una
        /// cota con los mismos datums, no se crea y devuelve false.
        /// </summary>
        private bool Crear(Document doc, View view, List<Dato> datos,
            XYZ a, XYZ b, HashSet<string> existentes)
        {
            // The key depends only on the set of element ids, so a chain over the same datums
            // matches whatever its position or direction.
            string clave = Clave(datos.Select(d => d.Elemento.Id));
            if (existentes.Contains(clave)) return false;
            ReferenceArray referencias = new ReferenceArray();
            foreach (Dato d in datos) referencias.Append(new Reference(d.Elemento));
            Dimension cota = doc.Create.NewDimension(view,
                Line.CreateBound(a, b), referencias);
            // A null result is turned into an exception so the caller's catch logs it. The key is
            // recorded only after a successful creation.
            if (cota == null)
                throw new InvalidOperationException("NewDimension devolvió null");
            existentes.Add(clave);
            return true;
        }

        /// <summary>
        /// Ids are made unique and sorted ordinally, so the same datums in any order give one key,
        /// for example "12,345,7".
        /// </summary>
        private static string Clave(IEnumerable<ElementId> ids) =>
            string.Join(",", ids.Select(i => i.ToString()).Distinct()
                .OrderBy(s => s, StringComparer.Ordinal));

        /// <summary>
        /// Holds a datum with the two endpoints of its line in the view. Posicion is filled in by
        /// Acotar just before sorting.
        /// </summary>
        private sealed class Dato
        {
            public DatumPlane Elemento;
            public XYZ P0, P1;
            public double Posicion;
        }

        /// <summary>Línea contenida en la vista, si el datum la tiene.</summary>
        private static Line LineaEnVista(DatumPlane dato, View view)
        {
            try
            {
                // Only the first straight curve is used; a null result or any API exception means
                // the datum has no usable line here.
                var curvas = dato.GetCurvesInView(DatumExtentType.ViewSpecific, view);
                return curvas == null ? null
                    : curvas.OfType<Line>().FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>True si la burbuja de ese extremo del datum es visible en la vista.</summary>
        private static bool Burbuja(DatumPlane dato, DatumEnds extremo, View view)
        {
            // An API exception counts as a hidden bubble, so it only shifts the bubble tally.
            try { return dato.IsBubbleVisibleInView(extremo, view); }
            catch { return false; }
        }

        /// <summary>Vista en planta.</summary>
        private static bool EsPlanta(View view)
        {
            switch (view.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Vista vertical en la que se acotan los niveles: alzado o sección.</summary>
        private static bool EsVertical(View view) =>
            view.ViewType == ViewType.Section
            || view.ViewType == ViewType.Elevation;

        #endregion
    }
}
