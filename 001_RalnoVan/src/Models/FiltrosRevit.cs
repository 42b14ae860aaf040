/*
 * Plain internal data carriers for batch provisioning of view filters. They describe existing
 * filters, filterable categories and parameters, a parameter value that can hold any Revit
 * StorageType, the per-filter outcome of a creation transaction, graphic override options and
 * candidate target views. String and list members start empty. ResultadoCreacion.Id and
 * ValorParametro.IdElemento start at -1 rather than 0, and Cadena is the only member declared
 * nullable.
 */
using System;
using System.Collections.Generic;

namespace RalnoVan.Models
{
    /// <summary>
    /// Filtro de vista disponible para aprovisionar por lote.
    /// </summary>
    internal sealed class FiltroInfo
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public FiltroTipo Tipo { get; set; }
        public List<string> Categorias { get; set; } = new List<string>();
        public string Reglas { get; set; } = string.Empty;
        public bool EnVistaActiva { get; set; }
        public List<string> Vistas { get; set; } = new List<string>();
        public List<string> Plantillas { get; set; } = new List<string>();
        /// <summary>
        /// Counts entries in both lists. A filter used nowhere gives 0, and a repeated name in
        /// either list is counted each time it appears.
        /// </summary>
        public int Usos => Vistas.Count + Plantillas.Count;
    }

    /// <summary>
    /// Categoría representativa de un filtro, compatible con ParameterFilterUtilities.
    /// </summary>
    internal sealed class CategoriaFiltrable
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public int Elementos { get; set; }
    }

    /// <summary>
    /// Parámetro seleccionable y frecuencia de uso en los elementos de las categorías elegidas.
    /// </summary>
    internal sealed class ParametroFiltrable
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public bool Frecuente { get; set; }
        /// <summary>
        /// Returns Nombre, so anything that formats the object as text shows the parameter name.
        /// </summary>
        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Valor dinámico de parámetro, serializable hacia el webview y comparable en Revit.
    /// </summary>
    internal sealed class ValorParametro
    {
        /// <summary>
        /// Defaults to String. Changing it does not clear Cadena, Entero, Doble or IdElemento,
        /// which each keep whatever was last set.
        /// </summary>
        public Autodesk.Revit.DB.StorageType Almacen { get; set; } = Autodesk.Revit.DB.StorageType.String;
        public string Texto { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public string? Cadena { get; set; }
        public int Entero { get; set; }
        public double Doble { get; set; }
        /// <summary>
        /// Starts at -1, not 0, so an unset element id is distinct from a value of 0.
        /// </summary>
        public long IdElemento { get; set; } = -1;
        public bool Manual { get; set; }
    }

    /// <summary>
    /// Resultado por filtro durante la transacción.
    /// </summary>
    internal sealed class ResultadoCreacion
    {
        public bool Creado { get; set; }
        public bool Actualizado { get; set; }
        public bool Existia { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Starts at -1, not 0, so a result with no id set is distinct from a value of 0.
        /// </summary>
        public long Id { get; set; } = -1;
        public string Error { get; set; } = string.Empty;
    }

    /// <summary>
    /// Aspecto gráfico de superposición; Visible ON como default universal.
    /// </summary>
    internal sealed class OpcionesAspecto
    {
        public bool Visible { get; set; } = true;
        public bool Colorear { get; set; } = true;
        public bool ColorLineas { get; set; }
        public bool RellenoSuperficie { get; set; } = true;
        public bool RellenoCorte { get; set; } = true;
        /// <summary>
        /// An int with no clamp here, so any range limit is left to the code that applies the
        /// override.
        /// </summary>
        public int Transparencia { get; set; }
        public bool MedioTono { get; set; }
    }

    /// <summary>
    /// Disponibilidad y plantilla de una vista compatible.
    /// </summary>
    internal sealed class VistaDestino
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Tipo { get; set; } = string.Empty;
        public string Plantilla { get; set; } = string.Empty;
        public bool EsPlantilla { get; set; }
    }
}
