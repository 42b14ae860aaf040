// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class TriangulatedSolidOrShell
    {
        public System.Collections.Generic.List<TriangulatedShellComponent> Components { get; } = new System.Collections.Generic.List<TriangulatedShellComponent>();
        public int ShellComponentCount => Components.Count;
        public TriangulatedShellComponent GetShellComponent(int component) => Components[component];
    }
}
