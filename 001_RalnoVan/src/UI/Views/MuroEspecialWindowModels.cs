/*
 * Two small data holders: TipoBarraMuro is an immutable name and diameter pair fixed in its
 * constructor, while MuroVista holds a settable name, GeometriaMuro and Invertido flag, starting
 * with an empty name and a new GeometriaMuro so neither is null.
 */
using System.Windows;
using Microsoft.Win32;
using RalnoVan.Services.MuroEspecial;
using Autodesk.Revit.UI;
using RalnoVan.Helpers;

namespace RalnoVan.UI.Views
{
    /// <summary>Nombre y diámetro de un tipo de barra.</summary>
    public sealed class TipoBarraMuro
    {
        public TipoBarraMuro(string nombre, double diametro) { Nombre = nombre; Diametro = diametro; }
        public string Nombre { get; }
        public double Diametro { get; }
    }

    public sealed class MuroVista
    {
        public string Nombre { get; set; } = "";
        public GeometriaMuro Geometria { get; set; } = new GeometriaMuro();
        public bool Invertido { get; set; }
    }
}
