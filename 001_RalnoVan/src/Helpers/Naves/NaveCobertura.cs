/*
 * Describes a roof or wall sheet product by name, nominal thickness, self weight, useful width and
 * translucency, and keeps four fixed catalogues of them: roof, wall, translucent and insulation.
 * Entries are built once by a short factory and shared as read-only lists, so every caller gets
 * the same instances. The default pick matches a preferred name ignoring case and falls back to
 * the first entry, which requires a non-empty list. Sizes are stored in millimetres and converted
 * on demand to feet, the length unit the Revit API works in.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalnoVan.Helpers.Naves
{
    /// <summary>
    /// Un producto de cubierta o cerramiento vertical.
    /// </summary>
    public sealed class NaveCobertura
    {
        /// <summary>Pies en un milímetro.</summary>
        private const double Ft = 0.0032808398950131233;

        /// <summary>Nombre del producto (p.ej. "TR4 e=0.5 mm").</summary>
        public string Nombre { get; set; } = string.Empty;
        /// <summary>Espesor nominal del panel en milímetros.</summary>
        public double EspesorMm { get; set; }
        /// <summary>Peso propio del panel en kgf/m².</summary>
        public double KgPorM2 { get; set; }
        /// <summary>Verdadero si el panel es translúcido (policarbonato y similares).</summary>
        public bool Traslucida { get; set; }
        /// <summary>Ancho útil de la plancha en milímetros.</summary>
        public double AnchoUtilMm { get; set; } = 1050;

        /// <summary>
        /// Converted on every read, so a change to EspesorMm shows at once. For example, 40 mm
        /// gives about 0.131 ft.
        /// </summary>
        public double EspesorFt => EspesorMm * Ft;
        /// <summary>
        /// The default 1050 mm gives about 3.445 ft.
        /// </summary>
        public double AnchoUtilFt => AnchoUtilMm * Ft;

        /// <summary>
        /// The weight is shown with one decimal, so "TR4 e=0.5 mm" reads "TR4 e=0.5 mm  ·  4.5
        /// kg/m²".
        /// </summary>
        public string Descripcion => $"{Nombre}  ·  {KgPorM2:0.0} kg/m²";

        /// <summary>
        /// Returns only the name, so lists that display items through ToString show the bare
        /// product name.
        /// </summary>
        public override string ToString() => Nombre;
    }

    /// <summary>
    /// Catálogo de cubiertas y cerramientos.
    /// </summary>
    public static class NaveCoberturaCatalogo
    {
        /// <summary>
        /// Factory for catalogue rows. Translucency defaults to false, and only the translucent
        /// list passes true.
        /// </summary>
        private static NaveCobertura C(string n, double espesor, double kg, double ancho, bool trans = false)
            => new NaveCobertura { Nombre = n, EspesorMm = espesor, KgPorM2 = kg, AnchoUtilMm = ancho, Traslucida = trans };

        /// <summary>El producto con el nombre preferido o, si no está, el primero de la lista.</summary>
        public static NaveCobertura Predeterminada(IReadOnlyList<NaveCobertura> lista, string preferida)
            => lista.FirstOrDefault(c => string.Equals(c.Nombre, preferida, StringComparison.OrdinalIgnoreCase)) ?? lista[0];

        /// <summary>Productos para cubierta.</summary>
        public static IReadOnlyList<NaveCobertura> Techo { get; } = new List<NaveCobertura>
        {
            C("TR4 e=0.5 mm",      40,   4.50, 1050), C("TR4 e=0.7 mm",      40,   6.30, 1050),
            C("TR6 e=0.7 mm",      60,   6.60, 1000), C("Teja andina e=5 mm", 50,   9.00, 1080),
            C("Panel sándwich 50 mm", 50, 10.50, 1000), C("Panel sándwich 75 mm", 75, 11.80, 1000),
        };

        /// <summary>Chapa plegada y panel sándwich para paramento.</summary>
        public static IReadOnlyList<NaveCobertura> Muro { get; } = new List<NaveCobertura>
        {
            C("TR4 e=0.5 mm",      40,  4.50, 1050), C("TR4 e=0.7 mm",      40, 6.30, 1050),
            C("Panel sándwich 50 mm", 50, 10.50, 1000), C("Onda 63 e=0.5 mm", 18, 4.20, 900),
        };

        /// <summary>Paneles translúcidos.</summary>
        public static IReadOnlyList<NaveCobertura> Traslucidas { get; } = new List<NaveCobertura>
        {
            C("Policarbonato 1.2 mm", 40, 1.6, 1050, true),
            C("Fibra de vidrio 1.5 mm", 40, 2.5, 1050, true),
            C("Policarbonato alveolar 8 mm", 8, 1.5, 1050, true),
        };

        /// <summary>Mantas y espumas aislantes.</summary>
        public static IReadOnlyList<NaveCobertura> Aislamientos { get; } = new List<NaveCobertura>
        {
            C("Lana de vidrio 50 mm", 50, 0.8, 1200), C("Lana de vidrio 75 mm", 75, 1.2, 1200),
            C("Espuma PIR 30 mm",     30, 1.0, 1200), C("Manta aluminizada 10 mm", 10, 0.4, 1200),
        };
    }
}
