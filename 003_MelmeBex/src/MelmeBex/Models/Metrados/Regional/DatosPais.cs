/*
 * Maps two-letter country codes to a steel standard, a default tax and a metric flag through a
 * fixed table that ignores case. The constructor is private, so the only instances are the table's
 * own. De looks up a code and returns null for anything not listed.
 */
using System;
using System.Collections.Generic;

namespace MelmeBex.Models.Metrados.Regional
{
    /// <summary>
    /// Datos regionales: norma de acero + impuesto por país (ámbito).
    /// </summary>
    public sealed class DatosPais
    {
        public NormaAcero Acero { get; }
        /// <summary>Impuesto con su tasa por defecto (estándar reutilizable).</summary>
        public ITaxStandard Impuesto { get; }
        public bool Metrico { get; }
        /// <summary>
        /// The tax is built from its name, a rate in percent (16 means 16 %) and soloUtilidad;
        /// every shown entry leaves metrico at true.
        /// </summary>
        DatosPais(NormaAcero acero, string impuesto, double tasaPct, bool metrico = true, bool soloUtilidad = false)
        { Acero = acero; Impuesto = new TaxStandard { Name = impuesto, DefaultRatePct = tasaPct, SoloSobreUtilidad = soloUtilidad }; Metrico = metrico; }

        /// <summary>
        /// Several countries share another country's steel standard; for example, PY and UY use the
        /// Argentina one. CO is the only entry passing soloUtilidad as true, and BR carries a rate
        /// of 0.
        /// </summary>
        static readonly Dictionary<string, DatosPais> _porPais = new Dictionary<string, DatosPais>(StringComparer.OrdinalIgnoreCase)
        {
            ["MX"] = new DatosPais(NormasAcero.Mexico, "IVA", 16), ["CO"] = new DatosPais(NormasAcero.Colombia, "IVA", 19, true, true),
            ["CL"] = new DatosPais(NormasAcero.Chile, "IVA", 19), ["AR"] = new DatosPais(NormasAcero.Argentina, "IVA", 21),
            ["BR"] = new DatosPais(NormasAcero.Brasil, "Impostos", 0), ["EC"] = new DatosPais(NormasAcero.Ecuador, "IVA", 15),
            ["BO"] = new DatosPais(NormasAcero.Bolivia, "IVA", 13), ["PY"] = new DatosPais(NormasAcero.Argentina, "IVA", 10),
            ["UY"] = new DatosPais(NormasAcero.Argentina, "IVA", 22), ["VE"] = new DatosPais(NormasAcero.AstmLatino, "IVA", 16),
            ["CR"] = new DatosPais(NormasAcero.AstmLatino, "IVA", 13), ["PA"] = new DatosPais(NormasAcero.AstmLatino, "ITBMS", 7),
            ["DO"] = new DatosPais(NormasAcero.AstmLatino, "ITBIS", 18), ["GT"] = new DatosPais(NormasAcero.AstmLatino, "IVA", 12),
            ["SV"] = new DatosPais(NormasAcero.AstmLatino, "IVA", 13), ["HN"] = new DatosPais(NormasAcero.AstmLatino, "ISV", 15),
            ["NI"] = new DatosPais(NormasAcero.AstmLatino, "IVA", 15), ["CA"] = new DatosPais(NormasAcero.Canada, "GST", 5),
            ["GB"] = new DatosPais(NormasAcero.ReinoUnido, "VAT", 20), ["IE"] = new DatosPais(NormasAcero.ReinoUnido, "VAT", 23),
            ["PT"] = new DatosPais(NormasAcero.Europa, "IVA", 23), ["FR"] = new DatosPais(NormasAcero.Europa, "TVA", 20),
            ["IT"] = new DatosPais(NormasAcero.Europa, "IVA", 22), ["DE"] = new DatosPais(NormasAcero.Europa, "MwSt", 19),
        };

        public static IEnumerable<string> Codigos => _porPais.Keys;

        /// <summary>
        /// The code is trimmed but not uppercased, and the comparer makes uppercasing unnecessary:
        /// " mx " and "Mx" both find MX, while null, PE or any unlisted code returns null.
        /// </summary>
        public static DatosPais De(string countryCode)
            => countryCode != null && _porPais.TryGetValue(countryCode.Trim(), out var d) ? d : null;
    }
}
