/*
 * Immutable record of one view placed on a sheet, created only inside this assembly and read
 * through getters. The axis accessors pick the U or V bounds by index.
 */
using Autodesk.Revit.DB;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    /// <summary>
    /// Colocación de una vista en una hoja: ventana, vista, vista de origen, recorte,
    /// mapa de coordenadas y límites en el plano de la hoja.
    /// </summary>
    public sealed class ViewportPlacement
    {
        /// <summary>
        /// Values are stored as given, with no check that each minimum is below its maximum.
        /// </summary>
        internal ViewportPlacement(Viewport ventana, View vista, View fuente, bool comoDependiente, ViewSheet plano, BoundingBoxXYZ recorte, AffineFrame mapa, double minU, double maxU, double minV, double maxV)
        {
            Ventana = ventana;
            Vista = vista;
            Fuente = fuente;
            ComoDependiente = comoDependiente;
            Plano = plano;
            Recorte = recorte;
            Mapa = mapa;
            MinU = minU;
            MaxU = maxU;
            MinV = minV;
            MaxV = maxV;
        }

        public Viewport Ventana { get; }
        public View Vista { get; }
        public View Fuente { get; }
        public bool ComoDependiente { get; }
        public ViewSheet Plano { get; }
        public BoundingBoxXYZ Recorte { get; }
        public AffineFrame Mapa { get; }
        /// <summary>
        /// These bounds are read through GetMinCoordinate and GetMaxCoordinate, where axis 0 means
        /// U and any other index, such as 1 or -1, means V.
        /// </summary>
        public double MinU { get; }
        public double MaxU { get; }
        public double MinV { get; }
        public double MaxV { get; }

        /// <summary>Límite inferior del eje indicado (0 = U, otro = V).</summary>
        public double GetMinCoordinate(int eje) => eje == 0 ? MinU : MinV;

        /// <summary>Límite superior del eje indicado (0 = U, otro = V).</summary>
        public double GetMaxCoordinate(int eje) => eje == 0 ? MaxU : MaxV;
    }
}
