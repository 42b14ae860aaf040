/*
 * The document-side work of the bar selection tools (SelectionToolBase.Run hands one to each
 * command): bars hosted in elements, bars sharing a shape, hiding and showing bars in a view,
 * turning area and path reinforcement sets into free bars, and the figures of a set of bars.
 * Lengths are read from each bar's total length, weights from RebarUtils.BarWeightPerMeter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Commands.RebarDetailing;
using RalnoVan.Helpers;

namespace RalnoVan.Services
{
    internal sealed class RebarService
    {
        private readonly Document _doc;

        public RebarService(Document doc) => _doc = doc;

        private IEnumerable<Rebar> Barras(IEnumerable<ElementId> ids) =>
            ids.Select(id => _doc.GetElement(id)).OfType<Rebar>();

        /// <summary>Bars hosted by the given elements, each once.</summary>
        public List<ElementId> CollectRebarsFromHosts(IEnumerable<ElementId> hosts) =>
            hosts.Select(id => _doc.GetElement(id))
                 .Where(e => e != null)
                 .Select(RebarHostData.GetRebarHostData)
                 .Where(h => h != null)
                 .SelectMany(h => h.GetRebarsInHost())
                 .Select(r => r.Id)
                 .Distinct()
                 .ToList();

        /// <summary>
        /// Every bar whose shape is one of the selected bars' shapes. With incluirSeleccion the
        /// selected bars stay in the answer; with soloMismoTipo the bar type must match too.
        /// </summary>
        public List<ElementId> SelectSameShape(List<ElementId> seleccion, bool incluirSeleccion, bool soloMismoTipo)
        {
            var modelos = Barras(seleccion).ToList();
            var formas = new HashSet<ElementId>(modelos.Select(r => r.GetShapeId()));
            var tipos = new HashSet<ElementId>(modelos.Select(r => r.GetTypeId()));
            var elegidas = new HashSet<ElementId>(seleccion);
            return new FilteredElementCollector(_doc).OfClass(typeof(Rebar)).Cast<Rebar>()
                .Where(r => formas.Contains(r.GetShapeId()))
                .Where(r => !soloMismoTipo || tipos.Contains(r.GetTypeId()))
                .Where(r => incluirSeleccion || !elegidas.Contains(r.Id))
                .Select(r => r.Id)
                .ToList();
        }

        /// <summary>Hides every other bar shown in the view; returns how many were hidden.</summary>
        public int IsolateInView(View vista, List<ElementId> visibles)
        {
            var quedan = new HashSet<ElementId>(visibles);
            var ocultar = new FilteredElementCollector(_doc, vista.Id).OfClass(typeof(Rebar))
                .Where(e => !quedan.Contains(e.Id) && !e.IsHidden(vista))
                .Select(e => e.Id)
                .ToList();
            if (ocultar.Count > 0) vista.HideElements(ocultar);
            return ocultar.Count;
        }

        /// <summary>Shows again every bar hidden in the view; returns how many came back.</summary>
        public int RevealInView(View vista)
        {
            var mostrar = new FilteredElementCollector(_doc).OfClass(typeof(Rebar))
                .Where(e => e.IsHidden(vista))
                .Select(e => e.Id)
                .ToList();
            if (mostrar.Count > 0) vista.UnhideElements(mostrar);
            return mostrar.Count;
        }

        /// <summary>
        /// Turns the area or path reinforcement behind the selected system bars into free bars;
        /// returns how many systems were turned.
        /// </summary>
        public int ExplodeSystemSet(List<ElementId> seleccion)
        {
            int sistemas = 0;
            var ids = seleccion.Select(id => _doc.GetElement(id)).OfType<RebarInSystem>()
                .Select(r => r.SystemId).Distinct().ToList();
            foreach (var id in ids)
            {
                switch (_doc.GetElement(id))
                {
                    case AreaReinforcement area:
                        AreaReinforcement.RemoveAreaReinforcementSystem(_doc, area);
                        sistemas++;
                        break;
                    case PathReinforcement path:
                        PathReinforcement.RemovePathReinforcementSystem(_doc, path);
                        sistemas++;
                        break;
                }
            }
            return sistemas;
        }

        /// <summary>Counts, total length (m), weight (kg), and the diameters, shapes and marks of the bars.</summary>
        public SelectionToolBase.RebarStats GetStats(List<ElementId> seleccion)
        {
            var stats = new SelectionToolBase.RebarStats();
            foreach (var r in Barras(seleccion))
            {
                int barras = Math.Max(1, r.NumberOfBarPositions);
                double longitudM = (r.get_Parameter(BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH)?.AsDouble() ?? 0) * 0.3048;
                double diametroMm = Math.Round(((_doc.GetElement(r.GetTypeId()) as RebarBarType)?.BarNominalDiameter ?? 0) * 304.8, 1);
                double kg = RebarUtils.BarWeightPerMeter(diametroMm) * longitudM;

                stats.Sets++;
                stats.Bars += barras;
                stats.TotalLengthM += longitudM;
                stats.WeightKg += kg;
                stats.ByDiameter.TryGetValue(diametroMm, out var acumulado);
                stats.ByDiameter[diametroMm] = (acumulado.bars + barras, acumulado.kg + kg);

                string forma = _doc.GetElement(r.GetShapeId())?.Name;
                if (!string.IsNullOrEmpty(forma) && !stats.Shapes.Contains(forma)) stats.Shapes.Add(forma);
                string marca = r.get_Parameter(BuiltInParameter.REBAR_NUMBER)?.AsString();
                if (!string.IsNullOrEmpty(marca) && !stats.Marks.Contains(marca)) stats.Marks.Add(marca);
            }
            return stats;
        }
    }
}
