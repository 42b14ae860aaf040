/*
 * Checks, in this order, that a document is open, that it is a project rather than a family, that
 * it is not a linked document, and that it is writable. It stops at the first failing check with
 * its message.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.Helpers.Cuantificacion
{
    public class ProjectValidator
    {
        public (bool Exito, string Mensaje) Validate(Document doc)
        {
            if (doc == null)
                return (false, "No hay ningun proyecto de Revit abierto.");

            if (doc.IsFamilyDocument)
                return (false, "El documento actual es una familia. La cuantificacion solo funciona sobre proyectos.");

            if (doc.IsLinked)
                return (false, "El documento actual es un vinculo. Abra el proyecto principal para cuantificar.");

            if (doc.IsReadOnly)
                return (false, "El documento esta en modo solo lectura. Se requiere acceso de escritura para crear las tablas.");

            // Mensaje is null on success, so callers should show it only when Exito is false.
            return (true, null);
        }
    }
}
