// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.UI
{
    public class PushButtonData : ButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name, text)
        {
            AssemblyName = assemblyName;
            ClassName = className;
        }

        /// <summary>Path of the assembly holding the command.</summary>
        public string AssemblyName { get; set; }
        /// <summary>Full name of the IExternalCommand class the button runs.</summary>
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
    }
}
