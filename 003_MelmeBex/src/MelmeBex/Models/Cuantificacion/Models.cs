/*
 * Describes what a quantity export covers: a discipline holds categories, each category holds its
 * columns, and each column carries display and totalling flags. A category can carry a manually
 * assigned work item and turn it into a PartidaInfo. CampoConfig's static factories preset the
 * common column kinds: grouping key, computed count, summed measure, or a dimension that is not
 * summed. Callers of these factories pass only the Revit name and the display label.
 */
using System.Collections.Generic;

namespace MelmeBex.Models.Cuantificacion
{
    /// <summary>
    /// Información de una disciplina (Arquitectura, Estructuras, MEP)
    /// </summary>
    public class Disciplina
    {
        public string Nombre { get; set; } = string.Empty;
        public DisciplinaType Tipo { get; set; }
        public List<CategoriaConfig> Categorias { get; set; } = new List<CategoriaConfig>();
        public int TotalElementos { get; set; }
        public int TotalTipos { get; set; }

        /// <summary>
        /// N0 formats the count with the current culture's group separators and no decimals.
        /// </summary>
        public override string ToString() => $"{Nombre} [{TotalElementos:N0} elem.]";
    }

    /// <summary>
    /// Configuración de una categoría de Revit para exportación
    /// </summary>
    public class CategoriaConfig
    {
        public string Nombre { get; set; } = string.Empty;
        public string NombreRevit { get; set; } = string.Empty;
        public int BuiltInCategoryId { get; set; }
        public DisciplinaType Disciplina { get; set; }
        public string FiltroRevit { get; set; } = string.Empty;
        public List<CampoConfig> Campos { get; set; } = new List<CampoConfig>();
        /// <summary>
        /// New categories start selected.
        /// </summary>
        public bool Seleccionada { get; set; } = true;
        public int CantidadElementos { get; set; }
        public int CantidadTipos { get; set; }

        // Asignación manual de partida.
        public string PartidaCodigo { get; set; } = string.Empty;
        public string PartidaDescripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;

        /// <summary>
        /// Only the code decides whether a manual item is set; a description or unit without a code
        /// does not count.
        /// </summary>
        public bool TienePartidaExplicita =>
            !string.IsNullOrEmpty(PartidaCodigo);

        /// <summary>
        /// Mutates this instance and returns it, so the call can be chained right after
        /// construction.
        /// </summary>
        public CategoriaConfig ConPartida(string codigo, string descripcion, string unidad)
        {
            PartidaCodigo = codigo;
            PartidaDescripcion = descripcion;
            Unidad = unidad;
            return this;
        }

        /// <summary>
        /// Copies the three current fields as they are; an empty code gives a PartidaInfo with an
        /// empty code.
        /// </summary>
        public PartidaInfo ToPartidaInfo() =>
            new PartidaInfo { Codigo = PartidaCodigo, Descripcion = PartidaDescripcion, Unidad = Unidad };

        public override string ToString() => $"{Nombre} [{CantidadElementos:N0} elem. | {CantidadTipos} tipos]";
    }

    /// <summary>
    /// Configuración de un campo individual dentro de una categoría
    /// </summary>
    public class CampoConfig
    {
        public string NombreRevit { get; set; } = string.Empty;    // Display name en Revit
        public string NombreMostrar { get; set; } = string.Empty;  // Nombre editable del usuario
        public AlineacionTipo Alineacion { get; set; } = AlineacionTipo.Izquierda;
        public MagnitudTipo Magnitud { get; set; } = MagnitudTipo.Ninguna;

        /// <summary>
        /// Nombre visible en la tabla. Usa NombreMostrar si tiene valor, sino el de Revit.
        /// </summary>
        public string EtiquetaEfectiva =>
            !string.IsNullOrEmpty(NombreMostrar) ? NombreMostrar : NombreRevit;

        /// <summary>
        /// These flags are independent of one another; the factories below set the combination used
        /// for each column kind.
        /// </summary>
        public bool EsAgrupacion { get; set; }
        public bool EsOrden { get; set; }
        public bool EsOculto { get; set; }
        public bool EsCalculado { get; set; }
        public bool EsTotalizable { get; set; }

        public static CampoConfig Agrupacion(string nombreRevit, string mostrar) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar, EsAgrupacion = true };

        /// <summary>
        /// The count column uses the Revit name Count. It is marked computed rather than read, and
        /// it is centred and totalled.
        /// </summary>
        public static CampoConfig Cantidad() =>
            new CampoConfig { NombreRevit = "Count", NombreMostrar = "Cantidad",
                              EsCalculado = true, EsTotalizable = true, Alineacion = AlineacionTipo.Centro, Magnitud = MagnitudTipo.Conteo };

        public static CampoConfig Clave(string nombreRevit, string mostrar) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar, EsOrden = true };

        public static CampoConfig Piezas(string nombreRevit, string mostrar) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar, EsTotalizable = true,
                              Alineacion = AlineacionTipo.Derecha, Magnitud = MagnitudTipo.Conteo };

        public static CampoConfig Texto(string nombreRevit, string mostrar) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar };

        public static CampoConfig Medida(string nombreRevit, string mostrar, MagnitudTipo magnitud) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar, EsTotalizable = true,
                              Alineacion = AlineacionTipo.Derecha, Magnitud = magnitud };

        /// <summary>
        /// Identical to Medida except that EsTotalizable is false.
        /// </summary>
        public static CampoConfig Dimension(string nombreRevit, string mostrar, MagnitudTipo magnitud) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar, EsTotalizable = false,
                              Alineacion = AlineacionTipo.Derecha, Magnitud = magnitud };

        /// <summary>
        /// A section column is right-aligned and not totalled, and it always uses
        /// MagnitudTipo.Menor.
        /// </summary>
        public static CampoConfig Seccion(string nombreRevit, string mostrar) =>
            new CampoConfig { NombreRevit = nombreRevit, NombreMostrar = mostrar, EsTotalizable = false,
                              Alineacion = AlineacionTipo.Derecha, Magnitud = MagnitudTipo.Menor };

        /// <summary>
        /// Shows the effective label, the Revit name in brackets and a marker when the column is
        /// hidden.
        /// </summary>
        public override string ToString() => $"{EtiquetaEfectiva} [{NombreRevit}]{(EsOculto ? " (oculto)" : "")}";
    }
}
