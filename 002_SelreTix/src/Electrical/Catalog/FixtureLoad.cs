using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    /// <summary>
    /// Carga de un aparato sanitario.
    /// </summary>
    public sealed class FixtureLoad
    {
        /// <summary>Aparato, tal como lo identifica Revit.</summary>
        public string Aparato { get; set; } = string.Empty;
        /// <summary>Tipo del aparato.</summary>
        public string Tipo { get; set; } = string.Empty;
        /// <summary>Total de unidades.</summary>
        public double Total { get; set; }
        /// <summary>Unidades aportadas por agua fría.</summary>
        public double Fria { get; set; }
        /// <summary>Unidades aportadas por agua caliente.</summary>
        public double Caliente { get; set; }
        /// <summary>Origen del valor.</summary>
        public string Fuente { get; set; } = string.Empty;

        /// <summary>Aparato y tipo.</summary>
        public string Etiqueta => string.IsNullOrEmpty(Tipo) ? Aparato : Aparato + StringTable.CachedString487() + Tipo;
    }

    /// <summary>
    /// Unidades de un aparato con tanque y válvula.
    /// </summary>
    public sealed class TankValveState
    {
        /// <summary>Unidades del aparato.</summary>
        public double Unidades { get; set; }
        /// <summary>Valor con tanque.</summary>
        public double? Tanque { get; set; }
        /// <summary>Valor con válvula.</summary>
        public double? Valvula { get; set; }

        /// <summary>Indica si falta alguno de los dos valores.</summary>
        public bool EnRevision => !Tanque.HasValue || !Valvula.HasValue;
    }
}
