/*
 * Collects the counts, messages and element ids from a finishes modelling run and turns them into
 * display text. A run either fills the counters and sets Success, or is built through Failure with
 * only a message. Errors may be added in either case. BuildReport checks Success first, while
 * CrossingsSummary depends only on Verificado and the two crossing counts. All wording comes from
 * StringTable lookups.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using App.Resources;

namespace Finishes
{
    /// <summary>
    /// Resultado del proceso de modelado arquitectónico.
    /// Contiene estadísticas y elementos generados.
    /// </summary>
    public class FinishCheckResult
    {
        /// <summary>
        /// Defaults to false, so a run must be marked successful explicitly before BuildReport
        /// prints the counters.
        /// </summary>
        public bool Success { get; set; } = false;
        public string Message { get; set; } = string.Empty;
        public int FloorsCreated { get; set; } = 0;
        public int WallsCreated { get; set; } = 0;
        public int CeilingsCreated { get; set; } = 0;
        public List<ElementId> CreatedElementIds { get; set; } = new List<ElementId>();
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Avisos { get; set; } = new List<string>();
        public int AmbientesProcesados { get; set; } = 0;
        public int Techos { get; set; } = 0;
        public int CielosRasos { get; set; } = 0;
        public int VigasFondo { get; set; } = 0;
        public int VigasCostado { get; set; } = 0;
        public int Muros { get; set; } = 0;
        public int Columnas { get; set; } = 0;
        public int Zocalos { get; set; } = 0;
        public int Molduras { get; set; } = 0;
        public int Pisos { get; set; } = 0;
        public int Reemplazados { get; set; } = 0;

        /// <summary>True si se ejecutó la verificación de cruces de la envolvente.</summary>
        public bool Verificado { get; set; } = false;
        public int CrucesEntreAcabados { get; set; } = 0;
        public int CrucesConEstructura { get; set; } = 0;

        // Diagnóstico de análisis: ambientes que no pudieron resolver su
        // superficie de apoyo.
        public List<string> AmbientesSinLosa { get; set; } = new List<string>();
        public List<string> AmbientesSinTecho { get; set; } = new List<string>();

        /// <summary>
        /// Leaves every counter at zero and Errors empty; errors added later are counted in
        /// BuildReport's failure text.
        /// </summary>
        public static FinishCheckResult Failure(string mensaje)
        {
            return new FinishCheckResult { Success = false, Message = mensaje };
        }

        /// <summary>Resumen de la verificación de cruces, vacío si no se ejecutó.</summary>
        public string CrossingsSummary()
        {
            if (!Verificado) return string.Empty;
            // When both counts are zero, a single fixed message is returned instead of an empty
            // join.
            if (CrucesEntreAcabados == 0 && CrucesConEstructura == 0)
                return StringTable.LookupString6450();
            // Only positive counts add a part. For example, 2 finish crossings and 0 structural
            // ones give one formatted part, no separator, then the closing suffix.
            var partes = new List<string>();
            if (CrucesEntreAcabados > 0) partes.Add(string.Format(StringTable.LookupString6451(), CrucesEntreAcabados));
            if (CrucesConEstructura > 0) partes.Add(string.Format(StringTable.LookupString6452(), CrucesConEstructura));
            return string.Join(StringTable.GetString442(), partes) + StringTable.LookupString6453();
        }

        /// <summary>
        /// Genera una línea con los conteos del recorrido. Si no hay molduras,
        /// oculta esa parte.
        /// </summary>
        public string BuildReport()
        {
            if (!Success)
            {
                // With errors present, their count follows the message; with none, Message is
                // returned unchanged.
                int errores = Errors.Count;
                return errores > 0
                    ? string.Format(StringTable.LookupString6454(), Message, errores)
                    : Message;
            }

            // Bottom and side beams are reported as one total, e.g. 3 plus 4 gives 7.
            string lineaCeilings = string.Format(StringTable.LookupString6455(),
                Techos, CielosRasos, (VigasFondo + VigasCostado));
            string lineaLineas = string.Format(StringTable.LookupString6456(),
                Muros, Columnas, Zocalos, Pisos);
            // The lines are joined directly, so any spacing must come from the lookup strings;
            // mouldings appear only when Molduras is above zero.
            return lineaCeilings + lineaLineas
                 + (Molduras > 0 ? string.Format(StringTable.LookupString6457(), Molduras) : string.Empty);
        }
    }
}
