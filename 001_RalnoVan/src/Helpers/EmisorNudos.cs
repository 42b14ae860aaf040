/*
 * Places the stirrups of beam-column joints. For each column the joints are the height bands that
 * RebarUtils.FindBeamExclusions gives, the bands the column's own stirrups skip. The column's
 * existing stirrup outside every joint is the template: its bar type and its loop, moved to each
 * height, make the joint stirrups. With Reemplazar, column stirrups lying wholly
 * inside a joint are deleted first. The spacing is the manual one, or in automatic mode the
 * smallest of the template set's spacing, a quarter of the column's smaller side and 150 mm.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Services.Nudos;

namespace RalnoVan.Helpers
{
    /// <summary>Estribos de nudo viga-columna a partir del estribo de la propia columna.</summary>
    public sealed class EmisorNudos
    {
        private const double FtMm = 304.8;
        /// <summary>Tope de la separación automática (mm).</summary>
        private const double MaximoAutoMm = 150.0;
        private const double MinimoMm = 40.0;
        private const double Tol = 1.0 / FtMm;

        private readonly Document _doc;

        public EmisorNudos(Document doc)
        {
            _doc = doc ?? throw new ArgumentNullException(nameof(doc));
        }

        /// <summary>Los nudos de todas las columnas, en una sola cuenta.</summary>
        public ResultadoNudos GenerarMuchos(IList<ElementId> columnas, NudoOpciones opciones)
        {
            var resultado = new ResultadoNudos();
            foreach (var id in columnas)
                if (_doc.GetElement(id) is Element columna)
                    Generar(columna, opciones, resultado);

            ArmaduraSegura.Recolocar(_doc);
            return resultado;
        }

        private void Generar(Element columna, NudoOpciones opciones, ResultadoNudos resultado)
        {
            BoundingBoxXYZ? caja = columna.get_BoundingBox(null);
            if (caja == null) { resultado.SinViga++; return; }

            var nudos = RebarUtils.FindBeamExclusions(_doc, columna, caja);
            if (nudos.Count == 0) { resultado.SinViga++; return; }

            var estribos = Estribos(columna);
            var plantilla = estribos
                .Where(e => !e.Alturas.Any(z => DentroDeAlguno(z, nudos)))
                .OrderBy(e => e.Separacion > 0 ? e.Separacion : double.MaxValue)
                .FirstOrDefault();
            var tipo = plantilla == null ? null : _doc.GetElement(plantilla.Barra.GetTypeId()) as RebarBarType;
            if (plantilla == null || tipo == null || plantilla.Lazo.Count == 0) { resultado.SinPlantilla++; return; }

            if (opciones.Reemplazar)
            {
                var viejos = estribos.Where(e => e != plantilla && e.Alturas.All(z => DentroDeAlguno(z, nudos))).ToList();
                foreach (var (z0, z1) in nudos)
                    if (viejos.Any(e => e.Alturas.All(z => z >= z0 - Tol && z <= z1 + Tol)))
                        resultado.Reemplazados++;
                foreach (var e in viejos) _doc.Delete(e.Barra.Id);
            }

            double s = Separacion(opciones, plantilla, columna) / FtMm;
            double recubrimiento = ReglasBase.Recubrimiento(TipoElemento.Columna) / FtMm;
            double zLazo = plantilla.Lazo.Min(c => Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z));

            foreach (var (z0, z1) in nudos)
            {
                // Cover applies only where the joint reaches an end of the column.
                double desde = z0 <= caja.Min.Z + Tol ? z0 + recubrimiento : z0;
                double hasta = z1 >= caja.Max.Z - Tol ? z1 - recubrimiento : z1;
                var alturas = Alturas(desde, hasta, s);
                if (alturas.Count == 0) continue;

                var sets = StirrupSets.Build(_doc, columna, tipo, alturas, XYZ.BasisZ, false, 0, 0,
                    (z, _) => plantilla.Lazo
                        .Select(c => c.CreateTransformed(Transform.CreateTranslation(new XYZ(0, 0, z - zLazo))))
                        .ToList());
                if (sets.Count == 0) continue;

                resultado.Nudos++;
                resultado.Estribos += sets.Sum(r => r.NumberOfBarPositions);
            }
        }

        /// <summary>
        /// Alturas equidistantes estrictamente dentro de [desde, hasta]: tantos huecos como hagan
        /// falta para no pasar la separación, y al menos un estribo.
        /// </summary>
        private static List<double> Alturas(double desde, double hasta, double separacion)
        {
            var alturas = new List<double>();
            double largo = hasta - desde;
            if (largo <= Tol || separacion <= 0) return alturas;

            int huecos = Math.Max(2, (int)Math.Ceiling(largo / separacion - 1e-9));
            double paso = largo / huecos;
            for (int i = 1; i < huecos; i++) alturas.Add(desde + paso * i);
            return alturas;
        }

        private static double Separacion(NudoOpciones opciones, Estribo plantilla, Element columna)
        {
            if (!opciones.Automatico) return Math.Max(MinimoMm, opciones.SeparacionMm);

            double s = MaximoAutoMm;
            if (plantilla.Separacion > 0) s = Math.Min(s, plantilla.Separacion * FtMm);
            var marco = MarcoPieza.De(columna);
            if (marco != null) s = Math.Min(s, Math.Min(marco.LargoX, marco.LargoY) * FtMm / 4);
            return Math.Max(MinimoMm, s);
        }

        private static bool DentroDeAlguno(double z, List<(double Z0, double Z1)> nudos) =>
            nudos.Any(n => z > n.Z0 + Tol && z < n.Z1 - Tol);

        /// <summary>Los estribos alojados en la columna, con la altura de cada posición.</summary>
        private static List<Estribo> Estribos(Element columna)
        {
            var lista = new List<Estribo>();
            var datos = RebarHostData.GetRebarHostData(columna);
            if (datos == null) return lista;

            foreach (var barra in datos.GetRebarsInHost().Where(r => r.Style == RebarStyle.StirrupTie))
            {
                var lazo = RefuerzoDePieza.CurvasEnPosicion(barra, 0, true, MultiplanarOption.IncludeOnlyPlanarCurves);
                if (lazo.Count == 0) continue;
                var alturas = new List<double>();
                for (int i = 0; i < Math.Max(1, barra.NumberOfBarPositions); i++)
                {
                    var curvas = i == 0 ? lazo : RefuerzoDePieza.CurvasEnPosicion(barra, i, true, MultiplanarOption.IncludeOnlyPlanarCurves);
                    if (curvas.Count > 0) alturas.Add(curvas.Min(c => Math.Min(c.GetEndPoint(0).Z, c.GetEndPoint(1).Z)));
                }

                double separacion = 0;
                if (barra.IsRebarShapeDriven() && barra.NumberOfBarPositions > 1)
                    separacion = barra.GetShapeDrivenAccessor().Spacing;
                lista.Add(new Estribo(barra, lazo, alturas, separacion));
            }
            return lista;
        }

        private sealed class Estribo
        {
            public Estribo(Rebar barra, IList<Curve> lazo, List<double> alturas, double separacion)
            {
                Barra = barra;
                Lazo = lazo;
                Alturas = alturas;
                Separacion = separacion;
            }

            public Rebar Barra { get; }
            public IList<Curve> Lazo { get; }
            public List<double> Alturas { get; }
            public double Separacion { get; }
        }
    }
}
