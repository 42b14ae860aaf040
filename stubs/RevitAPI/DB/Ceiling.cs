// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class Ceiling : Element
    {
        public IList<CurveLoop> Profile { get; private set; } = new List<CurveLoop>();
    
        /// <summary>Stand-in: puts a ceiling holding its profile into the document.</summary>
        public static Ceiling Create(Document document, IList<CurveLoop> profile, ElementId ceilingTypeId, ElementId levelId)
        {
            var ceiling = document.Add(new Ceiling { Profile = profile, LevelId = levelId });
            ceiling.Category = new Category { Id = new ElementId(BuiltInCategory.OST_Ceilings) };
            return ceiling;
        }
    }
}
