using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;

namespace MelmeBex.Commands.PuenteVersiones
{
    internal sealed partial class PuenteImportador
    {
        private sealed partial class Silenciador : IFailuresPreprocessor
        {
            /// <summary>Tipos de resolución que se aplican sin preguntar.</summary>
            private static readonly FailureResolutionType[] Seguras =
            {
                FailureResolutionType.SetValue,
                FailureResolutionType.QuitEditMode,
                FailureResolutionType.DetachElements,
                FailureResolutionType.MoveElements,
                FailureResolutionType.FixElements,
                FailureResolutionType.SaveDocument,
            };
        }
    }
}
