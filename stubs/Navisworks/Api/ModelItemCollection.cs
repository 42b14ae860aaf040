// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.ObjectModel;

namespace Autodesk.Navisworks.Api
{
    public class ModelItemCollection : Collection<ModelItem>
    {
        /// <summary>Items carry no geometry here, so the box of any collection is empty.</summary>
        public BoundingBox3D BoundingBox() => new BoundingBox3D();
    }
}
