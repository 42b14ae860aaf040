using System.Collections.Generic;

namespace MelmeBex.Models.Metrados
{
    /// <summary>
    /// Optional filter the discipline services take: empty lists and empty strings let everything
    /// through; the waste override is used only when CalcularDesperdicio is on (WasteResolver).
    /// </summary>
    public class FiltroMetradoDto
    {
        public List<string> Niveles { get; set; } = new List<string>();
        public List<string> TiposElemento { get; set; } = new List<string>();
        public string ResistenciaConcreto { get; set; } = string.Empty;
        public string TipoEncofrado { get; set; } = string.Empty;
        public string TipoLadrillo { get; set; } = string.Empty;
        public string TipoAparejo { get; set; } = string.Empty;
        public string DiametroAcero { get; set; } = string.Empty;
        public string GradoAcero { get; set; } = string.Empty;
        public string TipoPiso { get; set; } = string.Empty;
        public int NumeroManos { get; set; } = 2;
        public bool CalcularDesperdicio { get; set; }
        public double? PorcentajeDesperdicio { get; set; }
    }
}
