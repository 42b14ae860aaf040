/*
 * Reinforces a placa (a structural wall) from a PlacaRebarConfig: its main bars and perimeter ties
 * as a column of the wall's section (EmisorColumna, which also feeds the preview), and, when the
 * web is on, a mesh of vertical and horizontal web bars at the web spacing, in two curtains one
 * cover inside each face or in one at the wall's centre line. Each wall is its own placa. Walls
 * whose web can't be laid (no straight location line) are listed in Issues; Resumen gets one line
 * per wall with its counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Emisores;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Controls;
using Pt2 = RalnoVan.Helpers.ColumnPlacer.Pt2;

namespace RalnoVan.Helpers
{
    public sealed class PlacaRebarEngine : IColumnSource
    {
        private readonly Document _doc;
        private readonly EmisorColumna _columna;

        public PlacaRebarEngine(Document doc)
        {
            _doc = doc;
            _columna = new EmisorColumna(doc);
        }

        /// <summary>The settings the preview draws from (the window edits this same object).</summary>
        public PlacaRebarConfig? Preview
        {
            get => _columna.Preview as PlacaRebarConfig;
            set => _columna.Preview = value;
        }

        /// <summary>The walls picked for this run.</summary>
        public List<Element> Conjunto { get; set; } = new List<Element>();

        /// <summary>What could not be placed, one line each.</summary>
        public List<string> Issues { get; } = new List<string>();

        /// <summary>One line per reinforced wall.</summary>
        public List<string> Resumen { get; } = new List<string>();

        public void Apply(Element placa, PlacaRebarConfig cfg)
        {
            int antes = Barras();
            _columna.Draw(placa, cfg);
            int principales = Barras() - antes;
            int malla = Malla(placa, cfg);
            Resumen.Add(string.Format(Lang.Get("Placa_Resumen"), placa.Name, principales, malla));
        }

        /// <summary>The walls reinforced together with this one: each wall is its own placa.</summary>
        public List<Element> ElementosPlaca(Element placa) => new List<Element> { placa };

        public List<Pt2>? OrientarPatas(IReadOnlyList<Pt2> bars, List<double> hookDirX, List<double> hookDirY, XYZ? footingCenter)
            => _columna.PosicionarBarras(bars, hookDirX, hookDirY, footingCenter);

        public ColumnPreviewData? BuildPreviewData(Element column) => _columna.BuildPreviewData(column);
        public List<ColumnStory> BuildPreviewData(List<Element> stack) => _columna.BuildPreviewData(stack);
        public List<double> ReadOffsets(Element column) => _columna.ReadOffsets(column);
        public List<(double Abajo, double ArribaTope)> ReadTraslapes(Element column) => _columna.ReadTraslapes(column);

        private int Barras() => new FilteredElementCollector(_doc).OfClass(typeof(Rebar)).GetElementCount();

        /// <summary>Lays the web mesh and returns how many web bars it placed.</summary>
        private int Malla(Element placa, PlacaRebarConfig cfg)
        {
            if (!cfg.WebEnabled) return 0;
            RebarBarType? tipo = RebarUtils.FindBarType(_doc, cfg.WebBarType);
            BoundingBoxXYZ? bb = placa.get_BoundingBox(null);
            if (tipo == null || bb == null || cfg.WebSpacingMm <= 0) return 0;
            if (placa is not Wall muro || (muro.Location as LocationCurve)?.Curve is not Line eje)
            {
                Issues.Add(string.Format(Lang.Get("Placa_SinEje"), placa.Id));
                return 0;
            }

            double c = cfg.Cover * RebarUtils.MmToFt;
            double paso = cfg.WebSpacingMm * RebarUtils.MmToFt;
            XYZ p0 = eje.GetEndPoint(0), p1 = eje.GetEndPoint(1);
            XYZ u = (p1 - p0).Normalize();
            XYZ n = u.CrossProduct(XYZ.BasisZ).Normalize();
            double largo = p0.DistanceTo(p1);
            double medio = muro.Width / 2 - c;
            var cortinas = cfg.WebTwoCurtains && medio > 0 ? new[] { -medio, medio } : new[] { 0.0 };
            double zBot = bb.Min.Z + c, zTop = bb.Max.Z - c;

            int puestas = 0;
            foreach (double off in cortinas)
            {
                foreach (double s in Repartir(c, largo - c, paso))
                {
                    XYZ b = p0 + u * s + n * off;
                    puestas += Barra(placa, tipo, new XYZ(b.X, b.Y, bb.Min.Z), new XYZ(b.X, b.Y, bb.Max.Z), n);
                }
                foreach (double z in Repartir(zBot, zTop, paso))
                {
                    XYZ a = p0 + u * c + n * off, b = p1 - u * c + n * off;
                    puestas += Barra(placa, tipo, new XYZ(a.X, a.Y, z), new XYZ(b.X, b.Y, z), XYZ.BasisZ);
                }
            }
            return puestas;
        }

        private int Barra(Element host, RebarBarType tipo, XYZ a, XYZ b, XYZ normal)
        {
            if (a.DistanceTo(b) < 0.01) return 0;
            Rebar.CreateFromCurves(_doc, RebarStyle.Standard, tipo, null, null, host, normal,
                new List<Curve> { Line.CreateBound(a, b) }, RebarHookOrientation.Left, RebarHookOrientation.Left, true, true);
            return 1;
        }

        /// <summary>
        /// Equal steps from desde to hasta, both ends included, the step the nearest to paso; for
        /// example 0 to 1 at 0.3 gives 3 steps of 0.333 and 4 positions.
        /// </summary>
        private static List<double> Repartir(double desde, double hasta, double paso)
        {
            if (hasta < desde) return new List<double>();
            int pasos = Math.Max(1, (int)Math.Round((hasta - desde) / paso));
            return Enumerable.Range(0, pasos + 1).Select(i => desde + (hasta - desde) * i / pasos).ToList();
        }
    }
}
