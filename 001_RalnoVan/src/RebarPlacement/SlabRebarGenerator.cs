/*
 * Places the mesh of one slab for the automatic rebar job through SlabRebarBuilder, then counts
 * the bars it hosts that are new, by layer: above mid-thickness is the top layer, and a bar runs
 * along X when its line does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class SlabRebarGenerator
    {
        private const double MmToFeet = 0.0032808398950131233;

        private readonly Document _doc;
        private readonly SlabRebarBuilder _builder;

        public SlabRebarGenerator(Document doc)
        {
            _doc = doc;
            _builder = new SlabRebarBuilder(doc);
        }

        public SlabRebarResult Generate(Element slab, SlabRebarConfig config)
        {
            var resultado = new SlabRebarResult();
            BoundingBoxXYZ bb = slab.get_BoundingBox(null);
            if (bb == null) { resultado.SkipReasonKey = "Auto_SinGeometria"; return resultado; }
            // Covers that meet in the middle leave no room for a layer.
            if (2 * config.Cover * MmToFeet >= bb.Max.Z - bb.Min.Z)
            {
                resultado.CoverTooLarge = true;
                resultado.SkipReasonKey = "Auto_RecubrimientoExcesivo";
                return resultado;
            }

            var antes = new HashSet<ElementId>(Alojadas(_doc, slab).Select(r => r.Id));
            _builder.CreateSlabRebar(slab, config);

            double medio = (bb.Min.Z + bb.Max.Z) / 2;
            foreach (Rebar barra in Alojadas(_doc, slab).Where(r => !antes.Contains(r.Id)))
            {
                Curve c = barra.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0).FirstOrDefault();
                if (c == null) { resultado.Failed++; continue; }
                XYZ p = c.Evaluate(0.5, true), eje = c.GetEndPoint(1) - c.GetEndPoint(0);
                bool enX = Math.Abs(eje.X) >= Math.Abs(eje.Y);
                SlabLayer capa = p.Z > medio ? (enX ? SlabLayer.TopAlongX : SlabLayer.TopAlongY) : (enX ? SlabLayer.BotAlongX : SlabLayer.BotAlongY);
                resultado.Contar(capa, barra.NumberOfBarPositions);
                if (barra.NumberOfBarPositions > 1) resultado.Sets++;
            }
            return resultado;
        }

        /// <summary>The rebar elements hosted by an element.</summary>
        internal static List<Rebar> Alojadas(Document doc, Element host)
            => new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
                .Where(r => r.GetHostId() == host.Id).ToList();
    }
}
