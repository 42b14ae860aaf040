/*
 * Describes an electrical panel's load per phase and how unevenly it is spread. PorFase holds one
 * load per phase, and the total, mean, imbalance percentage and heaviest or lightest phase are all
 * derived from it. Cumple compares the imbalance with LimitePct.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;

namespace CompletenessCheck
{
    public sealed class Panel
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        /// <summary>
        /// Must stay within 0 to 3, the length of PorFase. Higher values make the loops index past
        /// the array.
        /// </summary>
        public int NumeroDeFases { get; set; } = 3;
        public double[] PorFase { get; } = new double[3];
        public List<Circuit> Circuitos { get; } = new List<Circuit>();
        public double Total
        {
            // Sums all three entries, whatever NumeroDeFases says.
            get => PorFase.Sum();
        }
        public double Media
        {
            get => (NumeroDeFases <= 0) ? 0.0 : (Total / (double)NumeroDeFases);
        }
        public double DesbalancePct
        {
            get
            {
                double media = Media;
                if (media <= 0.0)
                {
                    return 0.0;
                }
                double desviacion = 0.0;
                for (int i = 0; i < NumeroDeFases; i++)
                {
                    desviacion = Math.Max(desviacion, Math.Abs(PorFase[i] - media));
                }
                return desviacion / media * 100.0;
            }
        }
        public double LimitePct { get; set; } = 10.0;
        public bool Cumple
        {
            get => DesbalancePct <= LimitePct;
        }
        public bool SinCarga
        {
            get => Total <= 0.0;
        }
        public string TotalTexto
        {
            get => Total.ToString(StringTable.GetString285(), CultureInfo.CurrentCulture) + StringTable.GetString299();
        }
        public string DesbalanceTexto
        {
            get => SinCarga ? StringTable.GetString268() : (DesbalancePct.ToString(StringTable.GetString271(), CultureInfo.CurrentCulture) + StringTable.GetString286());
        }
        public string FormatPhase(int fase) => PorFase[fase].ToString(StringTable.GetString285(), CultureInfo.CurrentCulture);
        /// <summary>
        /// Fraction of the total carried by phase fase. It is 0 when the panel has no load.
        /// </summary>
        public double PhaseShare(int fase) => (!(Total > 0.0)) ? 0.0 : (PorFase[fase] / Total);
        public int FaseMasCargada
        {
            get => ExtremePhase(true);
        }
        public int FaseMenosCargada
        {
            get => ExtremePhase(false);
        }
        private int ExtremePhase(bool highest)
        {
            // Starts at phase 0 and replaces it only on a strict improvement, so ties go to the
            // lowest index. With one phase or none, the result is 0.
            int extremo = 0;
            for (int i = 1; i < NumeroDeFases; i++)
            {
                if (highest ? (PorFase[i] > PorFase[extremo]) : (PorFase[i] < PorFase[extremo]))
                {
                    extremo = i;
                }
            }
            return extremo;
        }
    }
}
