/*
 * Describes one toolbar item lazily: the factory builds its item data when the panel is filled,
 * and an optional callback fills the item afterwards if it is a pulldown.
 */
using Autodesk.Revit.UI;
using System;

namespace App.BrickEdges
{
    internal sealed class RibbonItemSpec
    {
        private readonly Func<RibbonItemData> _crear;
        private readonly Action<PulldownButton>? _llenar;
        public RibbonItemSpec(Func<RibbonItemData> a, Action<PulldownButton>? llenar = null)
        {
            _crear = a;
            _llenar = llenar;
        }
        public RibbonItemData CreateItemData()
        {
            return _crear();
        }
        /// <summary>
        /// Does nothing when there is no callback, when the item is null, or when it is any other
        /// kind of item.
        /// </summary>
        public void PopulatePulldown(RibbonItem? a)
        {
            if (_llenar != null && a is PulldownButton b)
                _llenar(b);
        }
    }
}
