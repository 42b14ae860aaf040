/*
 * Lists the user worksets of a workshared document with element counts, changes which one is
 * active, and moves elements between worksets by writing each element's built-in workset
 * parameter. GetWorksets makes a single counting pass over all element instances, then joins those
 * counts to the worksets by their integer id. TrySetActiveWorkset and MoveElementsToWorkset take
 * that same integer id. The methods keep no shared state, and all of them do nothing when the
 * document is null or not workshared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using App.Resources;
using MelmeBex.Localization;
using Diagnostics2;

namespace App.BrickEdges
{
    /// <summary>
    /// Lógica compartida del gestor de worksets colaborativos. Permite
    /// listar los worksets del modelo, fijar cuál está activo y mover
    /// elementos entre ellos editándoles el parámetro integrado de Workset.
    /// </summary>
    public static class WorksetHelper
    {
        public static List<WorksetInfo> GetWorksets(Document doc)
        {
            var lista = new List<WorksetInfo>();
            // A null or non-workshared document yields an empty list rather than an exception.
            if (doc == null || !doc.IsWorkshared) return lista;

            var tabla      = doc.GetWorksetTable();
            var idActivo   = tabla.GetActiveWorksetId();
            // Counts are gathered once before the loop, so every workset is looked up in one
            // dictionary instead of triggering a collector pass of its own.
            var conteos    = ContarElementosPorWorkset(doc);

            foreach (var ws in new FilteredWorksetCollector(doc).OfKind(WorksetKind.UserWorkset))
            {
                int id = ws.Id.IntegerValue;
                // When a workset holds no counted elements, TryGetValue leaves n at 0.
                conteos.TryGetValue(id, out int n);
                lista.Add(new WorksetInfo
                {
                    Id          = id,
                    Nombre      = ws.Name,
                    Elementos   = n,
                    Activo      = ws.Id == idActivo,
                    Abierto     = ws.IsOpen,
                    Propietario = ws.Owner ?? string.Empty,
                });
            }

            // Sorting ignores case under the current culture, so "beams" sorts before "Columns".
            return lista.OrderBy(w => w.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        private static Dictionary<int, int> ContarElementosPorWorkset(Document doc)
        {
            var dic = new Dictionary<int, int>();
            try
            {
                // Only element instances are counted, because element types are excluded.
                var colector = new FilteredElementCollector(doc).WhereElementIsNotElementType();
                foreach (var el in colector)
                {
                    var p = el?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (p == null) continue;
                    int key = p.AsInteger();
                    // Adds one to the key's count, or starts it at 1. For example, three walls
                    // whose parameter reads 5 leave dic[5] equal to 3.
                    dic[key] = dic.TryGetValue(key, out var actual) ? actual + 1 : 1;
                }
            }
            catch (Exception ex)
            {
                // If collection throws partway through, the counts gathered so far are still
                // returned.
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString574(), ex);
            }
            return dic;
        }

        /// <summary>Establece el workset activo del modelo.</summary>
        /// <param name="worksetId">Id entero del workset (use WorksetInfo.Id).</param>
        public static bool TrySetActiveWorkset(Document doc, int worksetId, out string previoNombre, out string nuevoNombre)
        {
            previoNombre = string.Empty;
            nuevoNombre  = string.Empty;
            if (doc == null || !doc.IsWorkshared) return false;

            var tabla  = doc.GetWorksetTable();
            var id     = new WorksetId(worksetId);
            var target = tabla.GetWorkset(id);
            // A missing workset or a non-user workset returns false without changing anything, and
            // both names stay empty.
            if (target == null || target.Kind != WorksetKind.UserWorkset) return false;

            var actualId = tabla.GetActiveWorksetId();
            var actual   = tabla.GetWorkset(actualId);
            // The previous name is read before the switch so the caller can report the change from
            // one workset to the other.
            previoNombre = actual?.Name ?? string.Empty;

            tabla.SetActiveWorksetId(id);
            nuevoNombre = target.Name;
            return true;
        }

        /// <summary>
        /// Mueve una lista de elementos al workset indicado modificando el
        /// parámetro integrado <c>ELEM_PARTITION_PARAM</c>.
        /// </summary>
        public static ParameterMoveResult MoveElementsToWorkset(Document doc, IEnumerable<ElementId> ids, int targetWorksetId)
        {
            var resultado = new ParameterMoveResult();
            // Invalid input returns a fresh result without opening a transaction.
            if (doc == null || ids == null || !doc.IsWorkshared) return resultado;

            var tx = new Transaction(doc, StringTable.GetString575() + Lang.Get(StringTable.GetString576()));
            try
            {
                tx.Start();
                foreach (var id in ids)
                {
                    var el = doc.GetElement(id);
                    // The checks run in order, so each id adds to exactly one counter.
                    if (el == null) { resultado.Fallidos++; continue; }

                    var p = el.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                    if (p == null)        { resultado.SinParametro++; continue; }
                    if (p.IsReadOnly)     { resultado.SoloLectura++;  continue; }

                    int workId = p.AsInteger();
                    // An element that is already in the target workset is counted apart and is not
                    // written again.
                    if (workId == targetWorksetId) { resultado.YaEstaban++; continue; }

                    try
                    {
                        // A Set call that returns false counts as a failure, just as an exception
                        // does.
                        if (p.Set(targetWorksetId)) resultado.Movidos++;
                        else resultado.Fallidos++;
                    }
                    catch (Exception ex)
                    {
                        ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString577(), ex);
                        resultado.Fallidos++;
                    }
                }

                // The transaction is committed only if something moved. For example, if all three
                // ids were already in the target, YaEstaban is 3 and the transaction is rolled
                // back.
                if (resultado.Movidos > 0) tx.Commit(); else tx.RollBack();
                return resultado;
            }
            finally
            {
                // The transaction is disposed even when an exception escapes the loop.
                tx?.Dispose();
            }
        }

        /// <summary>Devuelve el workset de un elemento (en qué workset está asignado).</summary>
        public static int GetWorksetId(Document doc, Element el)
        {
            try
            {
                var p = el?.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                // Returns -1 when the element or its parameter is null, and also on an exception.
                return p?.AsInteger() ?? -1;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString578(), ex);
                return -1;
            }
        }
    }
}
