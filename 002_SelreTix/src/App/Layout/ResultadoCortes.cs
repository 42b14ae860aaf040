/*
 * Holds the result of planning cuts. Each CutPlan records one run, where it is cut, the leftover
 * piece and its state. CutSettings holds the stock length and the leftover length below which a
 * warning is raised. CutSummary totals only the plans in the Cortar state, and it works out every
 * count again from Planes each time one is read, so it always reflects the current list.
 */
using App.Text;
using System.Collections.Generic;
using System.Linq;

namespace App.Layout {

    /// <summary>Ficha de un tubo con su plan de corte.</summary>
    public sealed class CutPlan {

        public PipeRunInfo Tubo { get; set; }
        public List<double> Cortes { get; set; } = new List<double>();
        public double SobranteM { get; set; }
        public bool SobranteCorto { get; set; }             // sobrante < 10 cm → aviso
        public CutState Estado { get; set; } = CutState.SinCambios;
        public string Motivo { get; set; } = StringTable.GetString56();

        /// <summary>
        /// A run counts as cuts plus one pieces only when it is to be cut, so two cuts give three
        /// pieces; any other state counts as one whole piece.
        /// </summary>
        public int Piezas => Estado == CutState.Cortar ? Cortes.Count + 1 : 1;
    }

    /// <summary>Parámetros del corte.</summary>
    public sealed class CutSettings {

        /// <summary>Largo de tubo estándar.</summary>
        public double LongitudM { get; set; } = PipeCutter.LARGO_POR_DEFECTO_M;

        /// <summary>Sobrante bajo el cual se avisa.</summary>
        public double SobranteMinimoM { get; set; } = PipeCutter.SOBRANTE_MINIMO_M;
    }

    /// <summary>Resultado total del corte.</summary>
    public sealed class CutSummary {

        public List<CutPlan> Planes { get; set; } = new List<CutPlan>();

        /// <summary>
        /// This is a lazy filter, so each total below walks Planes again.
        /// </summary>
        public IEnumerable<CutPlan> Cortables => Planes.Where(plan => plan.Estado == CutState.Cortar);

        public int Cortes => Cortables.Sum(plan => plan.Cortes.Count);
        public int Piezas => Cortables.Sum(plan => plan.Piezas);
        public int Tubos => Cortables.Count();
        public int SinCambios => Planes.Count(plan => plan.Estado == CutState.SinCambios);
        public int NoCortables => Planes.Count(plan => plan.Estado == CutState.NoCortable);
        public int Avisos => Cortables.Count(plan => plan.SobranteCorto);

        /// <summary>
        /// The summary is valid only when at least one cut exists; runs that stay unchanged or
        /// can't be cut never make it valid.
        /// </summary>
        public bool Valido => Cortes > 0;
    }
}
