/*
 * One InfoArmadura per rebar set: its host's name, category and level, the bar diameter rounded to
 * the nearest ISO size, the length of one bar in metres and the number of bars. Rebar in an area
 * or path system is read the same way.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Evvilin.Structural.Models.StructuralIntelligence;

namespace Core
{
    /// <summary>Names of the timed scopes of the rebar catalogue.</summary>
    internal static class IntelligenceCatalogTransactionNames
    {
        public const string ExtraerArmaduras = "IntelligenceCatalog.ExtraerArmaduras";
    }

    public sealed partial class ReinforcementAnalysisService
    {
        private InfoArmadura? ExtraerInfoRebar(Rebar rebar, Document doc) =>
            Info(rebar, doc.GetElement(rebar.GetHostId()), doc, rebar.Quantity, rebar.TotalLength);

        private InfoArmadura? ExtraerInfoRebarEnSistema(RebarInSystem rebar, Document doc) =>
            Info(rebar, doc.GetElement(rebar.GetHostId()), doc, rebar.Quantity, rebar.TotalLength);

        private static InfoArmadura? Info(Element barra, Element? host, Document doc, int cantidad, double longitudTotalFt)
        {
            if (cantidad <= 0) return null;
            var tipo = doc.GetElement(barra.GetTypeId()) as RebarBarType;
            return new InfoArmadura
            {
                ElementoId = barra.Id.ToLongValue(),
                NombreHost = host?.Name ?? barra.Name,
                CategoriaHost = host?.Category?.Name ?? string.Empty,
                NivelHost = host != null ? (doc.GetElement(host.LevelId) as Level)?.Name : null,
                DiametroMm = tipo != null ? RedondearAIsoc(tipo.BarNominalDiameter * SIConstants.PiesAMetros * 1000) : 0,
                LongitudM = longitudTotalFt * SIConstants.PiesAMetros / cantidad,
                Cantidad = cantidad,
                Forma = tipo?.Name
            };
        }
    }
}
