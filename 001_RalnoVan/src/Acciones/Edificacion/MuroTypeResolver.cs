/*
 * The wall type of a given thickness, for walls read off a drawing. The thickness is rounded to the
 * step (in centimetres) the resolver is made with, so faces drawn a few millimetres apart share one
 * type. A basic wall type of that total width is reused; otherwise the chosen type is duplicated as
 * "<type> <width> mm" and its structural layer (the widest one when none is structural) takes up
 * the difference. Types must be made inside an open transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace RalnoVan.Acciones.Edificacion
{
    public sealed class MuroTypeResolver
    {
        private const double MmPorPie = 304.8;
        private readonly Document _doc;
        private readonly double _pasoMm;
        private readonly List<string> _avisos = new List<string>();

        public MuroTypeResolver(Document doc, int pasoCm)
        {
            _doc = doc;
            _pasoMm = Math.Max(1, pasoCm) * 10.0;
        }

        public int Creados { get; private set; }
        public IReadOnlyList<string> Avisos => _avisos;

        public WallType Resolve(WallType baseType, double anchoMm)
        {
            double mm = Math.Round(anchoMm / _pasoMm) * _pasoMm;
            if (mm <= 0) return baseType;
            double ft = mm / MmPorPie;

            var igual = new FilteredElementCollector(_doc).OfClass(typeof(WallType)).Cast<WallType>()
                .FirstOrDefault(w => w.Kind == WallKind.Basic && Math.Abs(Ancho(w) - ft) < 0.5 / MmPorPie);
            if (igual != null) return igual;

            var capas = (baseType.GetCompoundStructure()?.GetLayers() ?? new List<CompoundStructureLayer>())
                .Select(c => new CompoundStructureLayer(c.Width, c.Function, c.MaterialId)).ToList();
            if (capas.Count == 0)
            {
                Avisar($"{baseType.Name}: sin capas, no admite otro espesor");
                return baseType;
            }
            var nucleo = capas.FirstOrDefault(c => c.Function == MaterialFunctionAssignment.Structure)
                         ?? capas.OrderByDescending(c => c.Width).First();
            nucleo.Width += ft - capas.Sum(c => c.Width);
            if (nucleo.Width <= 0)
            {
                Avisar($"{baseType.Name}: sus acabados ya superan {mm:0} mm");
                return baseType;
            }

            var nuevo = (WallType)baseType.Duplicate($"{baseType.Name} {mm:0} mm");
            nuevo.SetCompoundStructure(CompoundStructure.CreateSimpleCompoundStructure(capas));
            Creados++;
            return nuevo;
        }

        private static double Ancho(WallType w)
        {
            var cs = w.GetCompoundStructure();
            return cs != null && cs.LayerCount > 0 ? cs.GetWidth() : w.Width;
        }

        private void Avisar(string aviso)
        {
            if (!_avisos.Contains(aviso)) _avisos.Add(aviso);
        }
    }
}
