/*
 * Holds one fixture's seal result, made of the connection, the measured evidence, the verdict and
 * the allowed range, together with flags derived from them.
 */
#nullable enable
using App.Text;

namespace App.Layout
{
    public sealed class Finding
    {
        public PlumbingConnection? Punto { get; set; }

        public SealRecord Evidencia { get; set; } = new SealRecord();

        public Verdict2 Veredicto { get; set; } = Verdict2.NoVerificable;

        public double SelloMinM { get; set; }

        public double SelloMaxM { get; set; }

        public string Fuente { get; set; } = StringTable.GetString56();

        public bool Cumple => Veredicto == Verdict2.SelloVerificado;

        public bool EsError => Veredicto == Verdict2.SelloFueraDeNorma || Veredicto == Verdict2.SinConexion;

        /// <summary>
        /// Only measurable evidence can be short or high. With limits of 0.05 and 0.1, a 0.04 m
        /// seal is Corto and a 0.12 m seal is Alto.
        /// </summary>
        public bool Corto => Evidencia.Medible && Evidencia.SelloM < SelloMinM;

        public bool Alto => Evidencia.Medible && Evidencia.SelloM > SelloMaxM;
    }
}
