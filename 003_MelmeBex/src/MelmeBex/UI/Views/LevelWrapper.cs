/*
 * Wraps a Revit Level so list controls show its name; ToString returns Name, which reads the
 * wrapped level on every call.
 */
using Autodesk.Revit.DB;

namespace MelmeBex.UI.Views
{
    /// <summary>
    /// Envoltorio de un nivel para mostrarlo por su nombre en listas.
    /// </summary>
    public class LevelWrapper
    {
        public Level Level { get; }

        public string Name => Level.Name;

        public LevelWrapper(Level level)
        {
            Level = level;
        }

        public override string ToString() => Name;
    }
}
