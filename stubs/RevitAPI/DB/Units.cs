// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
namespace Autodesk.Revit.DB
{
    public class Units
    {
        private readonly System.Collections.Generic.Dictionary<string, FormatOptions> _formatos = new System.Collections.Generic.Dictionary<string, FormatOptions>();
        public FormatOptions GetFormatOptions(ForgeTypeId specTypeId) => _formatos.TryGetValue(specTypeId.TypeId, out var f) ? f : new FormatOptions(null);
        public void SetFormatOptions(ForgeTypeId specTypeId, FormatOptions options) => _formatos[specTypeId.TypeId] = options;
    }
}
