// Stand-in for the Navisworks host API (see README, 'Stand-ins'): only what the plug-in calls.
using System.Collections.Generic;

namespace Autodesk.Navisworks.Api
{
    /// <summary>A node of a model's item tree with its property categories. Items carry no geometry here.</summary>
    public class ModelItem
    {
        public string DisplayName { get; set; } = string.Empty;
        public ModelItem Parent { get; private set; }
        public PropertyCategoryCollection PropertyCategories { get; } = new PropertyCategoryCollection();

        private readonly List<ModelItem> _children = new List<ModelItem>();

        public IEnumerable<ModelItem> Children => _children;

        /// <summary>Hangs a child under this item (how the host builds the tree when it loads a file).</summary>
        public ModelItem AddChild(ModelItem child)
        {
            child.Parent = this;
            _children.Add(child);
            return child;
        }

        /// <summary>This item, then its parent, up to the root.</summary>
        public IEnumerable<ModelItem> AncestorsAndSelf
        {
            get
            {
                for (var i = this; i != null; i = i.Parent) yield return i;
            }
        }

        public IEnumerable<ModelItem> DescendantsAndSelf
        {
            get
            {
                yield return this;
                foreach (var c in _children)
                    foreach (var d in c.DescendantsAndSelf) yield return d;
            }
        }
    }
}
