/*
 * Holds the switches for which sections a PDF budget report includes, plus a logo path and company
 * details. The first five sections are on by default and the last four are off.
 */
using Budgeting;

namespace ContractDocuments
{
    /// <summary>
    /// Configuración de secciones a incluir en el informe PDF profesional
    /// </summary>
    public class ReportOptions
    {
        // SECCIONES A INCLUIR
        public bool IncluirCaratula { get; set; } = true;
        public bool IncluirResumenEjecutivo { get; set; } = true;
        public bool IncluirPresupuestoDetallado { get; set; } = true;
        public bool IncluirAPUs { get; set; } = true;
        public bool IncluirListaInsumos { get; set; } = true;
        public bool IncluirMetrados { get; set; } = false;
        public bool IncluirCronograma { get; set; } = false;
        public bool IncluirFormulaPolinomica { get; set; } = false;
        public bool IncluirGraficos { get; set; } = false;
        
        // PERSONALIZACIÓN
        public string LogoPath { get; set; } = string.Empty;
        /// <summary>
        /// Starts as a new CompanyInfo, so report code can read it without a null check unless a
        /// caller assigns null.
        /// </summary>
        public CompanyInfo Empresa { get; set; } = new CompanyInfo();
    }
}
