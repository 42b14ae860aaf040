/*
 * Data passed from services to the interface: the project location state with its QA notices, and
 * the card of the selected element. The card includes the nearest grid axes, the assigned partida
 * fields as preformatted text, and the parameter list. NivelDifiere and EjeDifiere compare the
 * computed level and axes with what the element currently has written.
 */
using System.Collections.Generic;

namespace RalnoVan.Models
{
    // ── PARAMETRIZADOR ──────────────────────────────────────────────────────
    // Datos que viajan de los servicios a la interfaz: el estado del proyecto
    // con sus avisos de QA, y la ficha del elemento seleccionado.

    public enum AvisoNivel { Info, Advertencia, Error }

    /// <summary>Un aviso de la revisión.</summary>
    public sealed class AvisoQA
    {
        /// <summary>
        /// New notices default to Info.
        /// </summary>
        public AvisoNivel Nivel  { get; set; } = AvisoNivel.Info;
        public string     Titulo { get; set; } = string.Empty;
        public string     Detalle { get; set; } = string.Empty;
    }
    

    public sealed class EstadoUbicacionProyecto
    {
        public bool   Configurado { get; set; }
        public double Este { get; set; }
        public double Norte { get; set; }
        public double Elevacion { get; set; }
        public double AnguloNorte { get; set; }   // radianes
        public bool   PuntoBaseFijado { get; set; }
        public bool   PuntoTopograficoFijado { get; set; }
        public List<AvisoQA> Avisos { get; set; } = new List<AvisoQA>();
    }

    public sealed class EjesCercanos
    {
        public string Primario   { get; set; } = string.Empty;
        public string Secundario { get; set; } = string.Empty;

        /// <summary>
        /// DistanciaPrimario and DistanciaSecundario are stored alongside the axis names.
        /// </summary>
        public double DistanciaPrimario   { get; set; }
        public double DistanciaSecundario { get; set; }

        /// <summary>Solo el primario si no hay secundario.</summary>
        public string Etiqueta => Secundario.Length > 0 ? Primario + " / " + Secundario : Primario;
    }

    public sealed class FichaElemento
    {
        /// <summary>
        /// Stays -1 until an element is loaded.
        /// </summary>
        public long   ElementId { get; set; } = -1;
        public string Categoria { get; set; } = string.Empty;
        public string Familia   { get; set; } = string.Empty;
        public string Tipo      { get; set; } = string.Empty;
        public string Marca     { get; set; } = string.Empty;

        public string      Nivel    { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to Ninguno, which goes with an empty Nivel.
        /// </summary>
        public OrigenNivel NivelOrigen { get; set; } = OrigenNivel.Ninguno;
        /// <summary>Elevación del nivel.</summary>
        public double NivelElevacion { get; set; }

        public double Este { get; set; }
        public double Norte { get; set; }
        public double Elevacion { get; set; }
        public bool   TieneCoordenadas { get; set; }

        public EjesCercanos Ejes { get; set; } = new EjesCercanos();

        /// <summary>
        /// The partida fields are kept as display strings, empty when nothing is assigned.
        /// </summary>
        public string CodigoPartida      { get; set; } = string.Empty;
        public string DescripcionPartida { get; set; } = string.Empty;
        public string UnidadPartida      { get; set; } = string.Empty;
        public string CantidadPartida    { get; set; } = string.Empty;
        public string PrecioPartida      { get; set; } = string.Empty;
        public string FasePartida        { get; set; } = string.Empty;

        public List<ParametroFicha> Parametros { get; set; } = new List<ParametroFicha>();
        public List<AvisoQA>        Avisos     { get; set; } = new List<AvisoQA>();

        // Lo que el elemento trae escrito hoy.
        public string NivelEscrito { get; set; } = string.Empty;
        public string EjeEscrito   { get; set; } = string.Empty;

        /// <summary>
        /// False whenever Nivel is empty. The comparison is ordinal, so Nivel "N2" against
        /// NivelEscrito "n2" or "" counts as differing.
        /// </summary>
        public bool NivelDifiere => Nivel.Length > 0 && !string.Equals(Nivel, NivelEscrito, System.StringComparison.Ordinal);
        /// <summary>
        /// Compares the full label, e.g. Primario "A" and Secundario "3" give "A / 3"; with no axes
        /// found the label is empty and this stays false.
        /// </summary>
        public bool EjeDifiere   => Ejes.Etiqueta.Length > 0 && !string.Equals(Ejes.Etiqueta, EjeEscrito, System.StringComparison.Ordinal);
    }

    public sealed class ParametroFicha
    {
        public string Nombre     { get; set; } = string.Empty;
        public string Valor      { get; set; } = string.Empty;
        public string Grupo      { get; set; } = string.Empty;
        public bool   SoloLectura { get; set; }
    }
}
