/*
 * Reads what the automatic rebar job needs from the model: the bar sizes the document holds, the
 * plan section of a column (rectangle, L, T or another shape, from its solid's profile) and the
 * measures of one piece, in mm, as FormaDeRefuerzo lays them out for each kind of piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RalnoVan.Helpers
{
    public static class Lectura
    {
        private const double FtToMm = 304.8;

        /// <summary>Plan section of a column: its shape and its gross area in mm².</summary>
        public sealed class Perfil
        {
            public TipoDeSeccion Tipo { get; set; }
            public double AreaMm2 { get; set; }
        }

        /// <summary>
        /// Every bar type of the document with a diameter, once per name, thinnest first.
        /// </summary>
        public static IReadOnlyList<BarSize> Barras(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
                .Where(t => t.BarNominalDiameter > 0 && !string.IsNullOrWhiteSpace(t.Name))
                .GroupBy(t => t.Name).Select(g => g.First())
                .Select(t => new BarSize { Name = t.Name, DiameterMm = Math.Round(t.BarNominalDiameter * FtToMm, 1) })
                .OrderBy(b => b.DiameterMm).ThenBy(b => b.Name)
                .ToList();

        /// <summary>
        /// The column's plan profile read from its solid: 4 corners make a rectangle, 6 an L, 8 a
        /// T; any other count is Otra. Null when no profile can be read.
        /// </summary>
        public static Perfil? Seccion(Element columna)
        {
            List<XYZ> perfil = RebarUtils.GetColumnProfile(columna);
            if (perfil.Count < 3) return null;
            var tipo = perfil.Count switch
            {
                4 => TipoDeSeccion.Rectangular,
                6 => TipoDeSeccion.L,
                8 => TipoDeSeccion.T,
                _ => TipoDeSeccion.Otra
            };
            // Shoelace area of the closed profile, in ft², turned into mm².
            double area = 0;
            for (int i = 0; i < perfil.Count; i++)
            {
                XYZ a = perfil[i], b = perfil[(i + 1) % perfil.Count];
                area += a.X * b.Y - b.X * a.Y;
            }
            return new Perfil { Tipo = tipo, AreaMm2 = Math.Abs(area) / 2 * FtToMm * FtToMm };
        }

        /// <summary>The recognised section replaces the bounding-box reading of the column.</summary>
        public static void AplicarSeccion(FormaDeRefuerzo datos, Perfil perfil)
        {
            datos.Seccion = perfil.Tipo;
            if (perfil.AreaMm2 > 0) datos.AreaMm2 = perfil.AreaMm2;
        }

        /// <summary>
        /// Measures of one piece from its bounding box and location line; a piece without a
        /// bounding box reads as zero measures, which no rule can reinforce.
        /// </summary>
        public static FormaDeRefuerzo Datos(Document doc, Element pieza, TipoDePieza tipo, IReadOnlyList<BarSize> barras)
        {
            var datos = new FormaDeRefuerzo { Tipo = tipo, Barras = barras };
            BoundingBoxXYZ? caja = pieza.get_BoundingBox(null);
            if (caja is null) return datos;

            double dx = (caja.Max.X - caja.Min.X) * FtToMm;
            double dy = (caja.Max.Y - caja.Min.Y) * FtToMm;
            double dz = (caja.Max.Z - caja.Min.Z) * FtToMm;
            double menor = Math.Min(dx, dy), mayor = Math.Max(dx, dy);
            double largoEje = (pieza.Location as LocationCurve)?.Curve?.Length * FtToMm ?? mayor;

            switch (tipo)
            {
                case TipoDePieza.Columna:
                case TipoDePieza.Pilote:
                    datos.AnchoMm = menor; datos.PeraltoMm = mayor; datos.LargoMm = dz;
                    break;
                case TipoDePieza.Viga:
                    datos.AnchoMm = Math.Min(menor, MarcoPieza.De(pieza)?.LargoY * FtToMm ?? menor); datos.PeraltoMm = dz; datos.LargoMm = largoEje;
                    break;
                case TipoDePieza.Zapata:
                case TipoDePieza.Losa:
                    datos.AnchoMm = menor; datos.LargoMm = mayor; datos.PeraltoMm = dz;
                    break;
                case TipoDePieza.Muro:
                    datos.AnchoMm = pieza is Wall m && m.Width > 0 ? m.Width * FtToMm : menor;
                    datos.PeraltoMm = dz; datos.LargoMm = largoEje;
                    break;
                case TipoDePieza.Placa:
                    datos.AnchoMm = largoEje; datos.LargoMm = dz;
                    datos.PeraltoMm = pieza is Wall p && p.Width > 0 ? p.Width * FtToMm : menor;
                    break;
                case TipoDePieza.Escalera:
                    // The waist follows the project's own rule for the flight's horizontal span.
                    datos.AnchoMm = menor; datos.LargoMm = mayor;
                    datos.PeraltoMm = AceroECuantias.EspesorFt(new StairRebarConfig(), mayor / FtToMm) * FtToMm;
                    break;
            }
            datos.AreaMm2 = datos.AnchoMm * datos.PeraltoMm;
            return datos;
        }
    }
}
