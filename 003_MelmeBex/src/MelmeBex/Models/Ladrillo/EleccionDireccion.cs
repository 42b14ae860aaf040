using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.Ladrillo;

namespace MelmeBex.Models.Ladrillo
{
    /// <summary>
    /// Dirección de carga elegida para una losa.
    /// </summary>
    public sealed class EleccionDireccion
    {
        /// <summary>
        /// Dirección en que la losa carga.
        /// </summary>
        public (double, double) Direccion { get; set; }

        /// <summary>
        /// La luz en esa dirección.
        /// </summary>
        public double Luz { get; set; }

        /// <summary>
        /// Cómo quedó resuelta la elección, para el informe.
        /// </summary>
        public string Motivo { get; set; } = "";

        /// <summary>
        /// Si la elección se hizo a partir de apoyos.
        /// </summary>
        public bool ConApoyos { get; set; }
    }
}
