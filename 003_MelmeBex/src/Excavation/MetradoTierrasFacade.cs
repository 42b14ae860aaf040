using System.Linq;
using Autodesk.Revit.DB;

namespace Excavation
{
    /// <summary>Crea la tabla de metrado de las formas de movimiento de tierras.</summary>
    public static class MetradoTierrasFacade
    {
        /// <summary>Crea la tabla de modelos genéricos si aún no existe; devuelve cuántas tablas se crearon.</summary>
        public static int CrearTabla(Document doc)
        {
            var existe = new FilteredElementCollector(doc).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
                .Any(v => v.Name == EarthworkShapes.NombreVista);
            if (existe)
                return 0;
            using var t = new Transaction(doc, EarthworkShapes.NombreVista);
            t.Start();
            var tabla = ViewSchedule.CreateSchedule(doc, new ElementId(BuiltInCategory.OST_GenericModel));
            tabla.Name = EarthworkShapes.NombreVista;
            t.Commit();
            return 1;
        }
    }
}
