/*
 * Wraps a Revit UIDocument to select, show and temporarily isolate elements given as integer ids,
 * and to report the document's title and path. Every operation converts the ids with
 * ElementIdConverter first. Failures are caught and passed to ErrorLogger instead of being thrown,
 * so callers get no failure signal. Only isolation runs inside a transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ContractDocuments
{
    /// <summary>
    /// Helper para operaciones de selección en Revit API
    /// </summary>
    public class RevitElementSelector
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;

        public RevitElementSelector(UIDocument uiDoc)
        {
            _uiDoc = uiDoc;
            // The document is captured once here; later calls always act on it, not on whatever
            // document is active then.
            _doc = uiDoc.Document;
        }

        public void SelectElements(List<int> ids)
        {
            try
            {
                // Each int is widened to long before conversion; SetElementIds replaces the whole
                // current selection.
                var selectedIds = ids.Select(id => App.BrickEdges.ElementIdConverter.ToElementId((long)id)).ToList();
                _uiDoc.Selection.SetElementIds(selectedIds);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(App.Resources.StringTable.DecodedString210(), App.Resources.StringTable.CachedText3353(), App.Resources.StringTable.CachedText3354() + ex.Message, ex);
            }
        }

        public void ShowElements(List<int> ids)
        {
            try
            {
                var selectedIds = ids.Select(id => App.BrickEdges.ElementIdConverter.ToElementId((long)id)).ToList();
                // Selecting first leaves the shown elements highlighted as well as brought into
                // view.
                _uiDoc.Selection.SetElementIds(selectedIds);
                _uiDoc.ShowElements(selectedIds);
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(App.Resources.StringTable.DecodedString210(), App.Resources.StringTable.CachedText3355(), App.Resources.StringTable.CachedText3356() + ex.Message, ex);
            }
        }

        public void IsolateElements(List<int> ids)
        {
            try
            {
                // The view is read at call time, and isolation affects only that view.
                var activeView = _doc.ActiveView;
                var elementIds = ids.Select(id => App.BrickEdges.ElementIdConverter.ToElementId((long)id)).ToList();
                
                using (var trans = new Transaction(_doc, App.Resources.StringTable.CachedText3357()))
                {
                    trans.Start();
                    try
                    {
                        activeView.IsolateElementsTemporary(elementIds);
                        trans.Commit();
                    }
                    catch
                    {
                        // Rollback only when the transaction is still open, then rethrow so the
                        // outer handler logs it.
                        if (trans.GetStatus() == TransactionStatus.Started)
                            trans.RollBack();
                        throw;
                    }
                }
            }
            catch (Exception ex)
            {
                Diagnostics2.ErrorLogger.LogException(App.Resources.StringTable.DecodedString210(), App.Resources.StringTable.CachedText3358(), App.Resources.StringTable.CachedText3359() + ex.Message, ex);
            }
        }

        public (string, string) GetDocumentInfo()
        {
            // Only null is replaced by a string-table fallback; an empty title or path passes
            // through unchanged.
            var name = _doc.Title ?? App.Resources.StringTable.CachedText3360();
            var path = _doc.PathName ?? App.Resources.StringTable.DecodedString195();
            return (name, path);
        }

        /// <summary>
        /// Single-id forms wrap the id in a one-element list and share the batch error handling.
        /// </summary>
        public void SelectElement(int id) => SelectElements(new List<int> { id });

        public void ShowElement(int id) => ShowElements(new List<int> { id });
    }
}
