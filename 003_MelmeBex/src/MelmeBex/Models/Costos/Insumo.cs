using System;
using Newtonsoft.Json;

namespace MelmeBex.Models.Costos
{
    /// <summary>
    /// Representa un insumo de construcción (material, mano de obra, equipo, etc.)
    /// </summary>
    public class Insumo
    {
        /// <summary>
        /// ID único del insumo
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        /// <summary>
        /// Código del insumo
        /// </summary>
        public string Codigo { get; set; } = "";

        /// <summary>
        /// Descripción del insumo
        /// </summary>
        public string Descripcion { get; set; } = "";

        /// <summary>
        /// Unidad de medida (M³, kg, mi, hh, etc.)
        /// </summary>
        public string Unidad { get; set; } = "";

        /// <summary>
        /// Tipo de insumo (Material, Mano de obra, Equipo)
        /// </summary>
        public TipoInsumo Tipo { get; set; }

        /// <summary>
        /// Categoría del insumo (Concretos, Aceros, Encofrados, etc.)
        /// </summary>
        public string Categoria { get; set; } = "";

        /// <summary>
        /// Precio unitario del insumo
        /// </summary>
        public decimal PrecioUnitario { get; set; }

        /// <summary>
        /// Marca del producto (opcional)
        /// </summary>
        public string Marca { get; set; } = "";

        /// <summary>
        /// Proveedor del insumo (opcional)
        /// </summary>
        public string Proveedor { get; set; } = "";

        /// <summary>
        /// Especificaciones adicionales
        /// </summary>
        public string Especificaciones { get; set; } = "";

        /// <summary>
        /// Fecha de última actualización del precio
        /// </summary>
        public DateTime FechaActualizacion { get; set; } = DateTime.Now;

        /// <summary>
        /// Indica si el insumo está activo
        /// </summary>
        public bool Activo { get; set; } = true;

        // NO serializar la abreviatura calculada: en Newtonsoft.Json [JsonIgnore] la respeta, pero
        // JsonSerializerOptions (System.Text.Json) —usado para cargar la librería embebida de
        // insumos certificados— la ignora y detona una InvalidOperationException al no tener
        // setter. Esta propiedad solo se usa para mostrar; el tipo real ya va en el campo Tipo.
        [JsonIgnore]
        public string TipoAbreviado => Tipo switch
        {
            TipoInsumo.ManoObra => "M.O.",
            TipoInsumo.Material => "MAT",
            TipoInsumo.Equipo => "EQ",
            TipoInsumo.Subcontrato => "SC",
            _ => "???"
        };
    }
}
