/*
 * Finds the model items nothing uses, for the purge window. Families and their types count as used
 * when some element is of one of their types; views when they stand on a sheet or are the active
 * view; view templates when some view names them; filters when some view or template holds them.
 * Sheets and the active view are never offered. DeleteElements removes the chosen ids one by one
 * in one transaction, so an id the host refuses leaves the others deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Excavation
{
    public static class UnusedElementFinder
    {
        /// <summary>
        /// False: the search follows the references itself rather than asking the host for its own
        /// list of unused elements.
        /// </summary>
        public static bool UsaMotorDeRevit => false;

        public static List<PurgeItem> CollectUnused(Document doc, UIDocument uidoc, PurgeOptions op, Func<string, string> t)
        {
            var lista = new List<PurgeItem>();
            if (doc == null || op == null) return lista;
            t = t ?? (k => k);

            var vistas = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().ToList();

            if (op.Familias)
            {
                // Types in use: the type of every element that is not itself a type.
                var tiposUsados = new HashSet<ElementId>(new FilteredElementCollector(doc).WhereElementIsNotElementType()
                    .Select(e => e.GetTypeId()).Where(id => id != null && id != ElementId.InvalidElementId));
                foreach (Family fam in new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>())
                {
                    if (fam.IsInPlace) continue;
                    var simbolos = fam.GetFamilySymbolIds();
                    string categoria = fam.FamilyCategory?.Name ?? string.Empty;
                    if (!simbolos.Any(tiposUsados.Contains))
                    {
                        lista.Add(new PurgeItem { Id = fam.Id, Tipo = UnusedKinds.ItemKind.Familia, Categoria = categoria,
                            Nombre = fam.Name, Detalle = simbolos.Count.ToString(), Motivo = t("PM_ReasonNoInstances") });
                        continue;
                    }
                    foreach (var id in simbolos.Where(id => !tiposUsados.Contains(id)))
                    {
                        var simbolo = doc.GetElement(id);
                        if (simbolo == null) continue;
                        lista.Add(new PurgeItem { Id = id, Tipo = UnusedKinds.ItemKind.Tipo, Categoria = categoria,
                            Nombre = simbolo.Name, Detalle = fam.Name, Motivo = t("PM_ReasonNoInstances") });
                    }
                }
            }

            if (op.Vistas)
            {
                var enHojas = new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Viewport))
                    .Cast<Viewport>().Select(vp => vp.ViewId));
                ElementId activa = uidoc?.ActiveView?.Id ?? doc.ActiveView?.Id;
                foreach (var v in vistas)
                {
                    if (v.IsTemplate || v is ViewSheet || enHojas.Contains(v.Id) || v.Id == activa) continue;
                    lista.Add(new PurgeItem { Id = v.Id, Tipo = UnusedKinds.ItemKind.Vista, Categoria = v.ViewType.ToString(),
                        Nombre = v.Name, Detalle = v.ViewType.ToString(), Motivo = t("PM_ReasonNotOnSheet"),
                        Disciplina = t("PM_Disc" + v.Discipline) });
                }
            }

            if (op.Plantillas)
            {
                var usadas = new HashSet<ElementId>(vistas.Where(v => !v.IsTemplate).Select(v => v.ViewTemplateId));
                foreach (var v in vistas.Where(v => v.IsTemplate && !usadas.Contains(v.Id)))
                    lista.Add(new PurgeItem { Id = v.Id, Tipo = UnusedKinds.ItemKind.PlantillaVista, Categoria = v.ViewType.ToString(),
                        Nombre = v.Name, Detalle = v.ViewType.ToString(), Motivo = t("PM_ReasonTemplateUnused") });
            }

            if (op.Filtros)
            {
                var usados = new HashSet<ElementId>(vistas.SelectMany(v => v.GetFilters()));
                foreach (var f in new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Where(f => !usados.Contains(f.Id)))
                    lista.Add(new PurgeItem { Id = f.Id, Tipo = UnusedKinds.ItemKind.Filtro, Categoria = t("PM_Filter"),
                        Nombre = f.Name, Motivo = t("PM_ReasonFilterUnused") });
            }
            return lista;
        }

        /// <summary>
        /// Deletes the ids and returns how many went and how many of them are still in the document.
        /// </summary>
        public static (int borrados, int quedan) DeleteElements(Document doc, List<ElementId> ids)
        {
            if (doc == null || ids == null || ids.Count == 0) return (0, 0);
            int borrados = 0;
            using (var tx = new Transaction(doc, "Purgar modelo"))
            {
                tx.Start();
                foreach (var id in ids)
                {
                    if (doc.GetElement(id) == null) continue;
                    try { doc.Delete(id); borrados++; }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("PurgaModelo", "UnusedElementFinder.DeleteElements", ex); }
                }
                tx.Commit();
            }
            return (borrados, ids.Count(id => doc.GetElement(id) != null));
        }
    }
}
