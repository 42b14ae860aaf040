/*
 * Returns the measurement standard label to report. A configured value wins; otherwise the
 * project's country code picks one of six fixed labels, and any other country gets a generic
 * label.
 */
using System;
using System.Globalization;

namespace MelmeBex.Helpers.Cuantificacion
{
    /// <summary>
    /// Resuelve la norma técnica de metrados vigente según el país del proyecto.
    /// </summary>
    public static class NormaMedicionHelper
    {
        public static string ODefecto(string configurada)
        {
            if (!string.IsNullOrWhiteSpace(configurada)) return configurada;

            // Asegura mapear a código ISO alfa-2 (PE, CL, US, etc)
            string isoPais = "PE"; // Fallback
            try 
            {
                var settings = MelmeBex.Models.Metrados.Regional.CountryDetectionService.LoadSettings();
                // A null settings object or a null CountryCode falls back to the machine's current
                // region. If LoadSettings throws, the error is logged and isoPais keeps "PE".
                isoPais = settings?.CountryCode ?? RegionInfo.CurrentRegion.TwoLetterISORegionName;
            }
            catch(Exception ex) { Diagnostics2.ErrorLogger.LogException("Cuantificacion", "NormaMedicionHelper.ODefecto", ex); }

            // Upper-casing lets "cl" match "CL". An empty code matches no case and gets the
            // generic label.
            switch ((isoPais ?? "PE").ToUpperInvariant())
            {
                case "PE": return "Norma Técnica de Metrados — R.D. N.° 073-2010/VIVIENDA";
                case "US": return "CSI MasterFormat / UniFormat II";
                case "ES": return "CTE / Eurocódigos — Mediciones UNE";
                case "MX": return "Catálogo CMIC — Normas de medición";
                case "CL": return "NCh 353 — Mediciones de obras de edificación";
                case "CO": return "NSR-10 — Mediciones de construcción";
                default:   return "Norma técnica local de metrados";
            }
        }
    }
}
