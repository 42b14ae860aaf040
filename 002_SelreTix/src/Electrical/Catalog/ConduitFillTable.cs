/*
 * Holds conduit-fill reference data: three percentages, two source labels, and rows giving how
 * many AWG 14, 12, 10 and 8 wires fit a conduit of each diameter in millimetres. Create fills
 * every field, while the property initializers give the same percentages with no rows.
 * FindClosestRow picks the row nearest a measured diameter within ToleranciaMm. GetWireCount asks
 * that row for a gauge's count, or gives 0 when no row qualifies. CircuitBundle and
 * RouteStatistics are plain containers for a panel's circuits and for the results of placing runs.
 */
using System.Collections.Generic;
using App.Text;
using Autodesk.Revit.DB;
using CompletenessCheck;

namespace Electrical.Catalog
{
    /// <summary>
    /// Porcentajes de referencia y tabla de cantidad de conductores por calibre (AWG)
    /// según el diámetro del conducto. Create devuelve los valores predeterminados.
    /// </summary>
    public sealed class ConduitFillTable
    {
        /// <summary>
        /// The flag only chooses which source labels are stored. The rows are listed by ascending
        /// diameter, and FindClosestRow relies on that order only to break ties.
        /// </summary>
        public static ConduitFillTable Create(bool aMano) => new ConduitFillTable
        {
            PorcentajeUno = 53, PorcentajeDos = 31, PorcentajeVarios = 40,
            FuentePorcentaje = aMano ? StringTable.GetString357() : StringTable.GetString56(),
            FuenteTabla      = aMano ? StringTable.GetString358() : StringTable.GetString56(),
            Filas = new List<WireGauge>
            {
                new WireGauge { Designacion = StringTable.GetString359(), DiametroMm = 16, Awg14 = 12, Awg12 =  9, Awg10 = 5, Awg8 = 3 },
                new WireGauge { Designacion = StringTable.GetString360(), DiametroMm = 21, Awg14 = 22, Awg12 = 16, Awg10 = 10, Awg8 = 6 },
                new WireGauge { Designacion = StringTable.GetString361(), DiametroMm = 27, Awg14 = 35, Awg12 = 26, Awg10 = 16, Awg8 = 9 },
                new WireGauge { Designacion = StringTable.GetString362(), DiametroMm = 35, Awg14 = 61, Awg12 = 45, Awg10 = 28, Awg8 = 16 },
                new WireGauge { Designacion = StringTable.GetString363(), DiametroMm = 41, Awg14 = 84, Awg12 = 61, Awg10 = 38, Awg8 = 22 },
                new WireGauge { Designacion = StringTable.GetString364(), DiametroMm = 53, Awg14 = 138, Awg12 = 101, Awg10 = 63, Awg8 = 36 },
            },
        };

        public int PorcentajeUno { get; set; } = 53;
        public int PorcentajeDos { get; set; } = 31;
        public int PorcentajeVarios { get; set; } = 40;
        /// <summary>
        /// Stays empty unless Create or a caller fills it, and then every lookup returns null or 0.
        /// </summary>
        public List<WireGauge> Filas { get; set; } = new List<WireGauge>();
        public string FuentePorcentaje { get; set; } = StringTable.GetString56();
        public string FuenteTabla { get; set; } = StringTable.GetString56();
        /// Distancia en milímetros que se tolera entre el diámetro de la fila y el
        /// diámetro real del conducto al elegir fila.
        public double ToleranciaMm { get; set; } = 3d;

        /// Fila del conducto cuyo diámetro más se aproxima — dentro de ToleranciaMm — al real;
        /// null si NINGUNA fila cae dentro de esa ventana.
        public WireGauge FindClosestRow(double diametroMm)
        {
            WireGauge best     = null;
            // Seeding the best distance with the tolerance makes the loop reject any row farther
            // than ToleranciaMm, so no separate range check is needed.
            double    bestDist = ToleranciaMm;
            foreach (var f in Filas)
            {
                double d = System.Math.Abs(f.DiametroMm - diametroMm);
                // Equal distances pass this test, so on a tie the later row wins. With the default
                // 3 mm, a 24 mm conduit is 3 mm from both the 21 and 27 rows and gets the 27 row.
                // A 45 mm conduit is 4 mm from the nearest row, so the method returns null.
                if (d > bestDist) continue;
                bestDist = d;
                best     = f;
            }
            return best;
        }
        /// <summary>
        /// With the default table, 30 mm matches the 27 mm row, and AWG 12 then reads that row
        /// through ForGauge. A diameter outside every row's tolerance yields 0.
        /// </summary>
        public int GetWireCount(double diametroMm, int instaladosAwg) => FindClosestRow(diametroMm)?.ForGauge(instaladosAwg) ?? 0;
    }

    /// <summary>Circuitos de un panel, salidas sueltas y paneles asociados.</summary>
    public sealed class CircuitBundle
    {
        public List<Circuit2> Circuitos { get; } = new List<Circuit2>();
        /// Salidas sueltas, que no pertenecen a ningún circuito.
        public List<Outlet> Sueltas { get; } = new List<Outlet>();
        public List<string> Paneles { get; } = new List<string>();
    }

    /// <summary>Conteos y error de una colocación de tramos.</summary>
    public sealed class RouteStatistics
    {
        public int TramosCreados { get; set; }
        public int CodosCreados { get; set; }
        public int CodosFallidos { get; set; }
        public int Fallidos { get; set; }
        public string Error { get; set; } = StringTable.GetString56();
        /// Ids de los elementos creados.
        public List<ElementId> Nuevos { get; set; } = new List<ElementId>();
    }
}
