// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class CategorySet : IEnumerable<Category>
    {
        private readonly List<Category> _items = new List<Category>();
        public int Size => _items.Count;
        public bool IsEmpty => _items.Count == 0;
        public bool Insert(Category category) { if (category == null || _items.Contains(category)) return false; _items.Add(category); return true; }
        public bool Contains(Category category) => _items.Contains(category);
        public IEnumerator<Category> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
