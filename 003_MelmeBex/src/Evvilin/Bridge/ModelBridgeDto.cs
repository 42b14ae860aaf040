/*
 * Builds per-element design envelopes from a stream of analysis results. Agregar is called once
 * per element and combination with that row's forces. For each positive id it keeps only the
 * largest compression, tension, shears, torsion and moments seen so far, plus the combination that
 * set some of them. Resultado then copies the envelopes and the count of distinct combination
 * names into a ResultadosModelo. No per-case rows are kept, so memory grows with the number of
 * elements, not rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Evvilin.Bridge
{
    /// <summary>Fuerzas envolventes de ETABS para un elemento.</summary>
    public sealed class EnvolventeElemento
    {
        public long Id;
        public string Etiqueta = string.Empty;
        /// <summary>
        /// Every envelope value starts at 0 and only grows, so an element that never sees
        /// compression keeps PuCompresionKN at 0.
        /// </summary>
        public double PuCompresionKN;
        public double PuTraccionKN;
        public double Vu2KN;
        public double Vu3KN;
        /// <summary>
        /// Shear is the larger of the two directions; Vu2 40 and Vu3 55 give 55.
        /// </summary>
        public double VuKN => Math.Max(Vu2KN, Vu3KN);
        public double MuPositivoKNm;
        public double MuNegativoKNm;
        public double Mu2KNm;
        public double TuKNm;
        /// <summary>
        /// Combination names are recorded only for compression, V2 shear and negative moment; the
        /// other maxima carry no combination.
        /// </summary>
        public string ComboMomento = string.Empty;
        public string ComboCortante = string.Empty;
        public string ComboAxial = string.Empty;
    }

    /// <summary>Resultado completo de lectura de un modelo de análisis.</summary>
    public sealed class ResultadosModelo
    {
        public string Programa = "ETABS";
        public string ArchivoAnalisis = string.Empty;
        public DateTime FechaUtc = DateTime.UtcNow;
        public int Combinaciones;
        public Dictionary<long, EnvolventeElemento> Elementos = new Dictionary<long, EnvolventeElemento>();
    }

    /// <summary>Acumulador incremental de la envolvente. No guarda los resultados por caso.</summary>
    public sealed class AcumuladorEnvolvente
    {
        private readonly Dictionary<long, EnvolventeElemento> _e = new Dictionary<long, EnvolventeElemento>();
        /// <summary>
        /// Combination names are compared case-insensitively, so "COMB1" and "comb1" count once.
        /// </summary>
        private readonly HashSet<string> _combos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Agregar(long id, string etiqueta, string combo, double p, double v2, double v3,
                            double t, double m2, double m3)
        {
            // Ids of zero or less are ignored, and their combination is not counted either.
            if (id <= 0) return;
            _combos.Add(combo ?? string.Empty);
            if (!_e.TryGetValue(id, out var r))
                _e[id] = r = new EnvolventeElemento { Id = id, Etiqueta = etiqueta ?? string.Empty };
            // Compression is a negative p. With p = -500 the envelope stores 500 and its combo,
            // and a later p = -300 leaves both unchanged. A tie keeps the earlier combo.
            if (-p > r.PuCompresionKN) { r.PuCompresionKN = -p; r.ComboAxial = combo ?? string.Empty; }
            if (p > r.PuTraccionKN) r.PuTraccionKN = p;
            if (Math.Abs(v2) > r.Vu2KN) { r.Vu2KN = Math.Abs(v2); r.ComboCortante = combo ?? string.Empty; }
            if (Math.Abs(v3) > r.Vu3KN) r.Vu3KN = Math.Abs(v3);
            if (Math.Abs(t) > r.TuKNm) r.TuKNm = Math.Abs(t);
            if (Math.Abs(m2) > r.Mu2KNm) r.Mu2KNm = Math.Abs(m2);
            // Positive and negative m3 are tracked apart: m3 = 80 raises MuPositivoKNm, and m3 =
            // -120 stores 120 in MuNegativoKNm.
            if (m3 > r.MuPositivoKNm) r.MuPositivoKNm = m3;
            if (-m3 > r.MuNegativoKNm) { r.MuNegativoKNm = -m3; r.ComboMomento = combo ?? string.Empty; }
        }

        /// <summary>
        /// Copies the dictionary but shares the EnvolventeElemento objects, so later Agregar calls
        /// still change elements inside an earlier result.
        /// </summary>
        public ResultadosModelo Resultado(string programa, string archivo) => new ResultadosModelo
        {
            Programa = programa, ArchivoAnalisis = archivo ?? string.Empty, FechaUtc = DateTime.UtcNow,
            Combinaciones = _combos.Count, Elementos = new Dictionary<long, EnvolventeElemento>(_e)
        };
    }
}
