/*
 * Display styles a view can use. The values follow declaration order, so Wireframe is 0 and the
 * default.
 */
namespace MelmeBex.Models.ViewTemplates
{
    public enum VisualStyle
    {
        Wireframe,         // Alambre
        HiddenLine,        // Líneas ocultas
        Shaded,            // Sombreado
        ShadedWithEdges,   // Sombreado con bordes
        Consistent,        // Colores consistentes
        Realistic,         // Realista
        RayTrace          // Renderizado con trazado de rayos
    }
}
