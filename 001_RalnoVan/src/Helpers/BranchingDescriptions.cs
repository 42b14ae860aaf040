/*
 * Reads the rebar a host element carries and copies it to other hosts of the same kind. A copy is
 * moved by the offset between the two hosts' insertion points (location point, start of the
 * location curve, or else the corner of the bounding box), keeps its bar type and style, and may
 * first clear the target's own rebar. Targets that are missing, the source itself, or of another
 * category are skipped and counted.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace RalnoVan.Helpers
{
    public sealed class ResultadoReplicacion
    {
        /// <summary>Targets that received bars.</summary>
        public int Elementos { get; set; }
        /// <summary>Bar sets created.</summary>
        public int Barras { get; set; }
        /// <summary>Bar sets of the targets deleted before copying.</summary>
        public int Reemplazadas { get; set; }
        /// <summary>Targets skipped.</summary>
        public int Omitidos { get; set; }
    }

    public static class BranchingDescriptions
    {
        /// <summary>The rebar sets hosted by the element.</summary>
        public static List<Rebar> ForHost(Element host)
        {
            Document? doc = host?.Document;
            if (doc == null) return new List<Rebar>();
            return new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
                .Where(r => r.GetHostId() == host!.Id).ToList();
        }

        public static ResultadoReplicacion Replicar(Document doc, Element origen, IList<ElementId> destinos, bool reemplazar)
        {
            var resultado = new ResultadoReplicacion();
            List<Rebar> fuente = ForHost(origen);
            XYZ? anclaOrigen = Ancla(origen);
            foreach (ElementId id in destinos)
            {
                Element? destino = doc.GetElement(id);
                XYZ? ancla = destino == null ? null : Ancla(destino);
                if (destino == null || destino.Id == origen.Id || ancla == null || anclaOrigen == null
                    || destino.Category?.Id != origen.Category?.Id)
                {
                    resultado.Omitidos++;
                    continue;
                }
                if (reemplazar)
                    foreach (Rebar viejo in ForHost(destino))
                    {
                        doc.Delete(viejo.Id);
                        resultado.Reemplazadas++;
                    }

                Transform mover = Transform.CreateTranslation(ancla - anclaOrigen);
                int creadas = 0;
                foreach (Rebar barra in fuente)
                {
                    var tipo = doc.GetElement(barra.GetTypeId()) as RebarBarType;
                    IList<Curve> curvas = barra.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
                    if (tipo == null || curvas.Count == 0) continue;
                    List<Curve> movidas = curvas.Select(c => c.CreateTransformed(mover)).ToList();
                    Rebar.CreateFromCurves(doc, barra.Style, tipo, null, null, destino, Normal(movidas), movidas,
                        barra.GetHookOrientation(0), barra.GetHookOrientation(1), true, true);
                    creadas++;
                }
                if (creadas > 0) resultado.Elementos++;
                resultado.Barras += creadas;
            }
            return resultado;
        }

        private static XYZ? Ancla(Element e)
        {
            if (e.Location is LocationPoint lp) return lp.Point;
            if (e.Location is LocationCurve lc) return lc.Curve.GetEndPoint(0);
            return e.get_BoundingBox(null)?.Min;
        }

        /// <summary>Normal of the bar's plane: across its first two legs, or across its only leg and the vertical.</summary>
        private static XYZ Normal(IList<Curve> curvas)
        {
            XYZ d0 = (curvas[0].GetEndPoint(1) - curvas[0].GetEndPoint(0)).Normalize();
            if (curvas.Count > 1)
            {
                XYZ d1 = (curvas[1].GetEndPoint(1) - curvas[1].GetEndPoint(0)).Normalize();
                XYZ n = d0.CrossProduct(d1);
                if (!n.IsZeroLength()) return n.Normalize();
            }
            XYZ m = d0.CrossProduct(XYZ.BasisZ);
            if (m.IsZeroLength()) m = d0.CrossProduct(XYZ.BasisX);
            return m.Normalize();
        }
    }
}
