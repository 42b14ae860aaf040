// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>The document's shape definitions by id: a plain map.</summary>
    public class DirectShapeLibrary
    {
        private static readonly ConditionalWeakTable<Document, DirectShapeLibrary> Libraries = new ConditionalWeakTable<Document, DirectShapeLibrary>();
        private readonly Dictionary<string, ElementId> _types = new Dictionary<string, ElementId>();

        public static DirectShapeLibrary GetDirectShapeLibrary(Document doc) => Libraries.GetOrCreateValue(doc);
        public void AddDefinitionType(string id, ElementId typeId) => _types[id] = typeId;
    }
}
