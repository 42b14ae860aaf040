/*
 * RibbonItemSource pairs a factory for ribbon item data with an optional callback that fills a
 * pulldown after Revit has created the button. ReportTable groups the sources into titled columns
 * and drops empty arrays, so consumers never receive a zero-length column.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace CompletenessCheck
{
    internal sealed class RibbonItemSource
    {
        private readonly Func<RibbonItemData> _crear;
        private readonly Action<PulldownButton> _llenar;

        public RibbonItemSource(Func<RibbonItemData> crear, Action<PulldownButton> llenar = null)
        {
            _crear = crear;
            _llenar = llenar;
        }

        public RibbonItemData CreateRibbonItemData() => _crear();
        public void ApplyTo(RibbonItem item)
        {
            // The callback runs only when the created item really is a PulldownButton, and any
            // other item is left unchanged.
            if (_llenar != null && item is PulldownButton pb) _llenar(pb);
        }
    }

    internal sealed class ReportTable
    {
        public ReportTable(string titulo, params RibbonItemSource[][] columnas)
        {
            Titulo = titulo;
            // Empty arrays are filtered out here, so callers can pass optional columns without
            // checking their length.
            Columnas = new System.Collections.Generic.List<RibbonItemSource[]>(
                System.Linq.Enumerable.Where(columnas, c => c.Length > 0));
        }

        public string Titulo { get; }
        public System.Collections.Generic.IReadOnlyList<RibbonItemSource[]> Columnas { get; }
    }
}
