// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class ElementMulticlassFilter : ElementFilter
    {
        private readonly IList<Type> _types;
        public ElementMulticlassFilter(IList<Type> typeList) { _types = typeList; }
        public override bool PassesFilter(Element element) => element != null && _types.Any(t => t.IsInstanceOfType(element));
    }
}
