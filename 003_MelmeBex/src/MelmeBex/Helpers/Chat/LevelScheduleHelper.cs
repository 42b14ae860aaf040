using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace MelmeBex.Helpers.Chat
{
    /// <summary>
    /// Resuelve el nivel de trabajo de una vista para los informes por nivel.
    /// </summary>
    public class LevelScheduleHelper
    {
        private readonly View _view;

        public LevelScheduleHelper(Document doc, UIDocument uidoc, View view) => _view = view;

        /// <summary>
        /// Nivel asociado a la vista (GenLevel); null cuando la vista no tiene nivel,
        /// por ejemplo en secciones, alzados o vistas 3D.
        /// </summary>
        public Level GetLevel() => _view?.GenLevel;
    }
}
