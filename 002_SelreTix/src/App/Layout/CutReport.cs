/*
 * Reports what applying the cuts did: counts of cuts, runs and couplings, the ids of new elements,
 * and any error text.
 */
using App.Text;
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Layout {

    /// <summary>Resultado de aplicar los cortes.</summary>
    public sealed class CutReport {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string error = StringTable.GetString56();

        public int Cortes { get; set; }
        public int Tubos { get; set; }
        public int Acoples { get; set; }
        public string Error { get => error; set => error = value; }
        public List<ElementId> Nuevos { get; set; } = new List<ElementId>();

        /// <summary>
        /// The report is done only while Error is null or empty, so setting any error text marks it
        /// failed.
        /// </summary>
        public bool Hecho => string.IsNullOrEmpty(Error);
    }
}
