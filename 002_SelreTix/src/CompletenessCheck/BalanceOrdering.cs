/*
 * Lists the element categories this balance check covers, namely duct terminals, and balances the
 * air of each space from the flows of its terminals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;

namespace CompletenessCheck
{
    public static class BalanceOrdering
    {
        private const string MODULO = "SelreTix";

        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[1]
        {
            BuiltInCategory.OST_DuctTerminal
        };

        /// <summary>Pies cúbicos por segundo (unidad interna del caudal) en litros por segundo.</summary>
        private const double LITROS_POR_PIE3 = 28.316846592;

        /// <summary>
        /// El balance de cada espacio: suma el caudal de sus difusores y rejillas según el sistema
        /// al que pertenecen (impulsión, retorno o extracción) y da el veredicto con la tolerancia.
        /// Los terminales que no caen en ningún espacio no entran.
        /// </summary>
        public static List<BalanceEntry> Balance(Document doc, IEnumerable<Element> terminales, double toleranciaPct)
        {
            var porEspacio = new Dictionary<long, BalanceEntry>();
            foreach (FamilyInstance terminal in (terminales ?? Enumerable.Empty<Element>()).OfType<FamilyInstance>())
            {
                SpatialElement espacio = (SpatialElement)terminal.Space ?? terminal.Room;
                if (espacio == null) continue;
                if (!porEspacio.TryGetValue(espacio.Id.Value, out BalanceEntry fila))
                    porEspacio[espacio.Id.Value] = fila = new BalanceEntry
                    {
                        Id = espacio.Id,
                        Nombre = string.IsNullOrEmpty(espacio.Number) ? espacio.Name : espacio.Number + " " + espacio.Name,
                        Nivel = espacio.Level?.Name ?? StringTable.GetString56(),
                        ToleranciaPct = toleranciaPct
                    };
                fila.Difusores++;
                double caudal = (terminal.get_Parameter(BuiltInParameter.RBS_DUCT_FLOW_PARAM)?.AsDouble() ?? 0) * LITROS_POR_PIE3;
                switch (Clasificacion(doc, terminal))
                {
                    case MEPSystemClassification.SupplyAir: fila.ImpulsionLs += caudal; break;
                    case MEPSystemClassification.ReturnAir: fila.RetornoLs += caudal; break;
                    case MEPSystemClassification.ExhaustAir: fila.ExtraccionLs += caudal; break;
                }
            }
            foreach (BalanceEntry fila in porEspacio.Values)
                fila.Veredicto = fila.ImpulsionLs <= 0 && fila.SalidaLs <= 0 ? AirVerdict.SinAire
                    : Math.Abs(fila.DiferenciaPct) <= toleranciaPct ? AirVerdict.Equilibrado
                    : fila.DiferenciaLs > 0 ? AirVerdict.EnPresion
                    : AirVerdict.EnDepresion;
            return porEspacio.Values.OrderBy(f => f.Nivel).ThenBy(f => f.Nombre).ToList();
        }

        private static MEPSystemClassification Clasificacion(Document doc, FamilyInstance terminal)
        {
            var gestor = terminal.MEPModel?.ConnectorManager;
            if (gestor == null) return MEPSystemClassification.UndefinedSystemClassification;
            foreach (Connector c in gestor.Connectors)
                if (c.MEPSystem != null && doc.GetElement(c.MEPSystem.GetTypeId()) is Autodesk.Revit.DB.Mechanical.MechanicalSystemType tipo)
                    return tipo.SystemClassification;
            return MEPSystemClassification.UndefinedSystemClassification;
        }
    }
}
