/*
 * Places one wall's bars for the automatic rebar job through WallRebarPlacer, then counts the new
 * bars by direction (vertical ones are the longitudinal bars) and removes those of a direction the
 * settings turn off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Models;

namespace RebarPlacement
{
    public class WallRebarGenerator
    {
        private readonly Document _doc;
        private readonly WallRebarPlacer _placer;

        public WallRebarGenerator(Document doc)
        {
            _doc = doc;
            _placer = new WallRebarPlacer(doc);
        }

        public WallRebarResult Generate(Wall wall, WallRebarConfig config)
        {
            var resultado = new WallRebarResult();
            // With both directions off there is nothing to place, so the wall is skipped before
            // any lookup.
            if (!config.EnableHorizontal && !config.EnableVertical) { resultado.SkipReasonKey = "Auto_SinCapas"; return resultado; }
            // A missing bar type is reported as an issue with the type name, not as a skip reason.
            if (DialogExtensions.FindRebarBarType(_doc, config.Diameter) == null)
            {
                resultado.Issues.Add(new WallIssue("Auto_SinTipoDeBarra", config.Diameter));
                return resultado;
            }
            if (!(wall.Location is LocationCurve lc) || !(lc.Curve is Line))
            {
                resultado.SkipReasonKey = "Auto_MuroNoRecto";
                return resultado;
            }

            // Ids of bars the wall already hosts are recorded first. The loop below then counts or
            // deletes only bars this call created.
            var antes = new HashSet<ElementId>(SlabRebarGenerator.Alojadas(_doc, wall).Select(r => r.Id));
            _placer.PlaceRebarInWall(wall, config);

            var sobran = new List<ElementId>();
            foreach (Rebar barra in SlabRebarGenerator.Alojadas(_doc, wall).Where(r => !antes.Contains(r.Id)))
            {
                // A bar without a centre line is neither counted nor deleted.
                Curve c = barra.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0).FirstOrDefault();
                if (c == null) continue;
                XYZ eje = c.GetEndPoint(1) - c.GetEndPoint(0);
                // Vertical means the Z part is over 90% of the length. For example, axis (0, 0.3,
                // 2.9) has length ≈2.915 and ratio ≈0.995, so it is vertical. A zero-length axis
                // counts as horizontal.
                bool vertical = eje.GetLength() > 0 && Math.Abs(eje.Z) / eje.GetLength() > 0.9;
                // && binds tighter than ||, so a bar is dropped when its own direction is
                // disabled.
                if (vertical && !config.EnableVertical || !vertical && !config.EnableHorizontal) { sobran.Add(barra.Id); continue; }
                if (vertical) resultado.LongBars += barra.NumberOfBarPositions;
                else resultado.TransBars += barra.NumberOfBarPositions;
            }
            if (sobran.Count > 0) _doc.Delete(sobran);

            // The curtain count is set only for a direction that ended up with bars.
            int cortinas = config.TwoLayers ? 2 : 1;
            if (resultado.LongBars > 0) resultado.LongCurtains = cortinas;
            if (resultado.TransBars > 0) resultado.TransCurtains = cortinas;
            if (resultado.Total == 0) resultado.SkipReasonKey = "Auto_MuroSinAcero";
            return resultado;
        }
    }
}
