/*
 * What the grid window reads from the model and sends back: the axes of each family with their
 * position in metres along the grid frame, the request built from the rows, and the result of
 * applying it.
 */
using System.Collections.Generic;

namespace RalnoVan.Helpers.NivelesRejillas
{
    /// <summary>Un eje del modelo: id, nombre y posición (m) en el marco de la rejilla.</summary>
    public sealed class EjeExistente
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public double PosicionM { get; set; }
    }

    /// <summary>Lo leído del modelo: ejes de cada familia, ordenados por posición, y el marco.</summary>
    public sealed class LecturaRejillas
    {
        public List<EjeExistente> Verticales { get; } = new List<EjeExistente>();
        public List<EjeExistente> Horizontales { get; } = new List<EjeExistente>();
        /// <summary>Nombres de los ejes que no pertenecen a ninguna de las dos familias.</summary>
        public List<string> NombresAjenos { get; } = new List<string>();
        /// <summary>Extensión (m) de los ejes existentes de cada familia a lo largo de su línea.</summary>
        public RangoEje? LargoVerticales { get; set; }
        public RangoEje? LargoHorizontales { get; set; }
        /// <summary>Ángulo (rad) del marco de la rejilla respecto al eje X del proyecto.</summary>
        public double Angulo { get; set; }
    }

    /// <summary>Un eje pedido: Id null es un eje nuevo.</summary>
    public sealed class EjeSolicitado
    {
        public long? Id { get; set; }
        public string Etiqueta { get; set; } = "";
        public string? NombreOriginal { get; set; }
        public double PosicionM { get; set; }
    }

    public sealed class PeticionRejillas
    {
        public double DiametroM { get; set; }
        public bool AmbosExtremos { get; set; }
        public List<EjeSolicitado> Verticales { get; } = new List<EjeSolicitado>();
        public List<EjeSolicitado> Horizontales { get; } = new List<EjeSolicitado>();
        public List<EjeTrazado> TrazosVerticales { get; } = new List<EjeTrazado>();
        public List<EjeTrazado> TrazosHorizontales { get; } = new List<EjeTrazado>();
        public List<long> Eliminados { get; } = new List<long>();
    }

    public sealed class ResultadoRejillas
    {
        public bool Guardado { get; set; }
        public int Creados { get; set; }
        public int Modificados { get; set; }
        public int Eliminados { get; set; }
        public List<string> Avisos { get; } = new List<string>();
    }
}
