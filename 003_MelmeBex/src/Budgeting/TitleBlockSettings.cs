/*
 * Title-block settings of the documents (company, tax id, address, logo), moved out of ProjectStorage
 * so the reports can use them without the terrain storage helpers. CreateDefault reads the
 * configuration first, then applies its fallbacks, and finally sets the tax-ID label by country
 * through GetTaxIdLabel.
 */
using System;
using System.IO;
using App.Resources;
using Diagnostics2;

namespace Budgeting
{
    public sealed class TitleBlockSettings
    {
        public string Empresa { get; set; } = StringTable.DecodedString195();
        public string EtiquetaIdFiscal { get; set; } = StringTable.GetString2453();
        public string IdFiscal { get; set; } = StringTable.DecodedString195();
        public string Direccion { get; set; } = StringTable.DecodedString195();
        public string Telefono { get; set; } = StringTable.DecodedString195();
        public string Email { get; set; } = StringTable.DecodedString195();
        public string Web { get; set; } = StringTable.DecodedString195();
        public string Eslogan { get; set; } = StringTable.DecodedString195();
        public string LogoPath { get; set; }
        public string TituloDocumento { get; set; } = StringTable.DecodedString195();
        public string Proyecto { get; set; } = StringTable.DecodedString195();
        public string Codigo { get; set; } = StringTable.DecodedString195();
        public string Revision { get; set; } = StringTable.GetCachedString939();
        public string Fecha { get; set; } = StringTable.DecodedString195();
        public string LblPagina { get; set; } = StringTable.LookupString1762();
        public string LblDe { get; set; } = StringTable.DecodedString409();
        public string LblCodigo { get; set; } = StringTable.GetCachedString1008();
        public string LblRevision { get; set; } = StringTable.GetString1576();
        public string Acento { get; set; } = StringTable.GetString2463();

        /// <summary>
        /// Any failure while reading the configuration is logged and the property defaults are
        /// kept, so this method always returns settings.
        /// </summary>
        public static TitleBlockSettings CreateDefault(string tituloDocumento = null, string rutaLogo = null, string pais = null)
        {
            var m = new TitleBlockSettings();
            try
            {
                var e = new ConfigManager().GetConfig().Empresa;
                m.Empresa = e.Nombre?.Trim() ?? StringTable.DecodedString195();
                m.IdFiscal = e.RUC?.Trim() ?? StringTable.DecodedString195();
                m.Direccion = e.Direccion?.Trim() ?? StringTable.DecodedString195();
                m.Telefono = e.Telefono?.Trim() ?? StringTable.DecodedString195();
                m.Email = e.Email?.Trim() ?? StringTable.DecodedString195();
                m.Web = e.Web?.Trim() ?? StringTable.DecodedString195();
                m.Eslogan = e.Eslogan?.Trim() ?? StringTable.DecodedString195();
                // A configured logo is used only if the file exists at call time.
                if (!string.IsNullOrWhiteSpace(e.LogoPath) && File.Exists(e.LogoPath)) m.LogoPath = e.LogoPath;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString2434(), StringTable.GetString2435(), ex);
            }
            // Because && binds tighter than ||, the profile counts as empty when the company name
            // is blank, or when it matches the GetString164 value and no tax ID was found.
            var vacio = string.IsNullOrWhiteSpace(m.Empresa) || string.Equals(m.Empresa, StringTable.DecodedString164(), StringComparison.OrdinalIgnoreCase) && m.IdFiscal.Length == 0;
            // With an empty profile, the document title stands in as the company name unless it
            // equals the GetString564 value.
            if (vacio && !string.IsNullOrWhiteSpace(tituloDocumento) && tituloDocumento != StringTable.GetString564()) m.Empresa = tituloDocumento.Trim();
            // An existing rutaLogo file takes precedence over the configured logo.
            if (!string.IsNullOrWhiteSpace(rutaLogo) && File.Exists(rutaLogo)) m.LogoPath = rutaLogo;
            if (vacio && m.Eslogan == StringTable.GetString2436()) m.Eslogan = StringTable.DecodedString195();
            // The label is always recomputed from pais, so the property default is overwritten
            // here.
            m.EtiquetaIdFiscal = GetTaxIdLabel(pais);
            return m;
        }

        public static string GetTaxIdLabel(string pais)
        {
            // Trimming and upper-casing first makes the comparisons insensitive to case and
            // padding, so " pe " and "PE" match the same branch.
            var p = (pais ?? StringTable.DecodedString195()).Trim().ToUpperInvariant();
            if (p.Length == 0 || p == StringTable.GetString436() || p == StringTable.GetString2437() || p == StringTable.GetString2448())
                return StringTable.GetString2453();
            if (p == StringTable.GetString2438())
                return StringTable.GetString2454();
            if (p == StringTable.GetString2439() || p == StringTable.GetString2440() || p == StringTable.GetString2441()
                || p == StringTable.GetString2442() || p == StringTable.GetString2443() || p == StringTable.GetString2444())
                return StringTable.GetString2455();
            if (p == StringTable.GetString2445())
                return StringTable.GetString2456();
            if (p == StringTable.GetString2446() || p == StringTable.GetString2447())
                return StringTable.GetString2457();
            if (p == StringTable.GetString2449())
                return StringTable.GetString2458();
            if (p == StringTable.GetString2450())
                return StringTable.GetString2459();
            if (p == StringTable.GetString2451())
                return StringTable.GetString2460();
            if (p == StringTable.GetString2452())
                return StringTable.GetString2461();
            // Any country not matched above falls through to this generic label.
            return StringTable.GetString2462();
        }
    }
}
