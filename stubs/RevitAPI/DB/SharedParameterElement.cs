// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class SharedParameterElement : Element
    {
        public Definition Definition { get; set; }
        public InternalDefinition GetDefinition() => Definition as InternalDefinition;
        public System.Guid GuidValue { get; set; }
        public static SharedParameterElement Lookup(Document document, System.Guid guid) =>
            new FilteredElementCollector(document).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
    }
}
