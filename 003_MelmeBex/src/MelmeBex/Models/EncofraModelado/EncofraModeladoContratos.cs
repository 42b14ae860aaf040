/*
 * Plain data exchanged between the modeler interface and the modeling step: document type entries
 * for selection lists, the chosen settings, and the counts, area and messages reported back.
 * Nothing here holds logic beyond defaults and a display name.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace MelmeBex.Models.EncofraModelado
{
    /// <summary>Tipo de muro o suelo del documento.</summary>
    public sealed class EncofraTipoItem
    {
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Stays invalid until a real type is assigned.
        /// </summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public double EspesorPies { get; set; }
        /// <summary>
        /// List controls that show items through ToString display the name.
        /// </summary>
        public override string ToString() => Nombre;
    }

    /// <summary>Parámetros tomados de la interfaz del modelador.</summary>
    public sealed class EncofraModeladoSettings
    {
        public EncofraModo Modo { get; set; } = EncofraModo.Elementos;
        public EncofraCategoria Categoria { get; set; } = EncofraCategoria.Columnas;
        public ElementId TipoMuroId { get; set; }
        public ElementId TipoSueloId { get; set; }
        public double EspesorMuroPies { get; set; }
        public double EspesorSueloPies { get; set; }
        public bool ReemplazarExistente { get; set; } = true;
        public bool ModeloGenerico { get; set; }
        public bool PermitirUnion { get; set; }
        public bool IncluirVinculos { get; set; }
        public double AlturaMaximaPies { get; set; }
    }

    public sealed class EncofraModeladoResultado
    {
        public bool Exito { get; set; }
        public int ChoquesDetectados { get; set; }
        public int RestasFallidas { get; set; }
        public int Reemplazadas { get; set; }
        public int Creados { get; set; }
        public int CarasLiberadas { get; set; }
        public int ObstaculosOmitidos { get; set; }
        public int ChoquesResueltos { get; set; }
        public int Duplicadas { get; set; }
        public int ChoquesPendientes { get; set; }
        public int CarasOmitidas { get; set; }
        public int Recortes { get; set; }
        public double AreaTotalM2 { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        /// <summary>
        /// Get-only, so callers add warnings to this list rather than replacing it.
        /// </summary>
        public List<string> Avisos { get; } = new List<string>();
    }
}
