/*
 * Builds ProjectRecord rows holding an element's id, category, name, type name, workset name and a
 * link label, plus creator, owner and last editor in workshared models. BuildElementInfo does the
 * work. The other public methods feed it elements from an id list, from a picked reference that
 * may point into a linked model, or from a scan filtered by user. Each property read is guarded,
 * so a failing read yields an empty string instead of aborting the row.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using App.Resources;
using Diagnostics2;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    public static class ElementInfoBuilder
    {
        /// <summary>
        /// Returns null only for a null document or element. A null vinculo is stored as empty.
        /// </summary>
        public static ProjectRecord BuildElementInfo(Document doc, Element elem, string vinculo = "")
        {
            if (doc == null || elem == null) return null;

            var info = new ProjectRecord
            {
                Id = ElementIdConverter.ToLong(elem.Id),
                Categoria = SafeRead(() => elem.Category?.Name),
                Nombre = SafeRead(() => elem.Name),
                Tipo = GetTypeName(doc, elem),
                Workset = GetWorksetName(doc, elem),
                Vinculo = vinculo ?? string.Empty
            };

            // Tooltip data exists only in workshared models. If reading it throws, the three user
            // fields stay at their defaults and the rest of the row is still returned.
            if (doc.IsWorkshared)
            {
                try
                {
                    WorksharingTooltipInfo tip = WorksharingUtils.GetWorksharingTooltipInfo(doc, elem.Id);
                    info.Creador = tip?.Creator ?? string.Empty;
                    info.Propietario = tip?.Owner ?? string.Empty;
                    info.UltimoCambio = tip?.LastChangedBy ?? string.Empty;
                }
                catch (Exception ex)
                {
                    ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString557(), ex);
                }
            }
            return info;
        }

        public static List<ProjectRecord> BuildElementInfoList(Document doc, IEnumerable<ElementId> ids)
        {
            var lista = new List<ProjectRecord>();
            if (doc == null || ids == null) return lista;

            foreach (ElementId id in ids)
            {
                Element elem = doc.GetElement(id);
                if (elem == null) continue;

                // Ids that no longer resolve are skipped. Every row gets the same fixed link label
                // used for host elements throughout this class.
                ProjectRecord info = BuildElementInfo(doc, elem, StringTable.DecodedString195());
                if (info != null) lista.Add(info);
            }
            return lista;
        }

        public static ProjectRecord BuildElementInfoFromReference(Document doc, Reference referencia)
        {
            if (doc == null || referencia == null) return null;

            // elem is null when the reference's id does not resolve, and only the final return
            // checks for that.
            Element elem = doc.GetElement(referencia.ElementId);
            RevitLinkInstance vinculo = elem as RevitLinkInstance;
            // For a link instance, LinkedElementId names the element inside the linked document.
            // If the link is unloaded or that element is gone, the link instance itself is
            // described in the host instead.
            if (vinculo != null)
            {
                Document docVinculo = vinculo.GetLinkDocument();
                if (docVinculo == null) return BuildElementInfo(doc, elem, StringTable.DecodedString195());

                Element elemVinculado = docVinculo.GetElement(referencia.LinkedElementId);
                if (elemVinculado == null) return BuildElementInfo(doc, elem, StringTable.DecodedString195());

                return BuildElementInfo(docVinculo, elemVinculado, GetLinkTitle(docVinculo, vinculo));
            }

            return elem == null ? null : BuildElementInfo(doc, elem, StringTable.DecodedString195());
        }

        /// <summary>
        /// Needs a workshared model and a non-empty user, and ambito limits the scan to one view.
        /// It stops once maximo rows are kept, so a zero or negative maximo returns an empty list.
        /// Every element gets a full row, tooltip included, before it is matched.
        /// </summary>
        public static List<ProjectRecord> FindElementInfoByUser(Document doc, string usuario, bool porCreador, View ambito, int maximo)
        {
            var lista = new List<ProjectRecord>();
            if (doc == null || !doc.IsWorkshared || string.IsNullOrEmpty(usuario)) return lista;

            FilteredElementCollector col = ambito == null
                ? new FilteredElementCollector(doc)
                : new FilteredElementCollector(doc, ambito.Id);

            foreach (Element elem in col.WhereElementIsNotElementType())
            {
                if (lista.Count >= maximo) break;
                if (elem?.Category == null) continue;

                ProjectRecord info = BuildElementInfo(doc, elem, StringTable.DecodedString195());
                if (info == null) continue;

                string valor = porCreador ? info.Creador : info.UltimoCambio;
                // Only the stored value goes through NormalizeText. usuario is compared as given,
                // ignoring case under the current culture.
                if (string.Equals(ReportBuilder.NormalizeText(valor), usuario, StringComparison.CurrentCultureIgnoreCase))
                    lista.Add(info);
            }
            return lista;
        }

        /// <summary>
        /// Prefers the document title, then the instance name. Any exception gives an empty string.
        /// </summary>
        private static string GetLinkTitle(Document docVinculo, RevitLinkInstance vinculo)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(docVinculo.Title)) return docVinculo.Title;
                return vinculo.Name ?? string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString558(), ex);
                return string.Empty;
            }
        }

        private static string GetTypeName(Document doc, Element elem)
        {
            try
            {
                ElementId tipoId = elem.GetTypeId();
                // Elements whose type id is invalid get an empty type name.
                if (tipoId == null || tipoId == ElementId.InvalidElementId) return string.Empty;
                return doc.GetElement(tipoId)?.Name ?? string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString559(), ex);
                return string.Empty;
            }
        }

        public static string GetWorksetName(Document doc, Element elem)
        {
            try
            {
                if (!doc.IsWorkshared) return string.Empty;
                // The workset is found through the integer id held in the element's workset
                // parameter.
                Parameter p = elem.get_Parameter(BuiltInParameter.ELEM_PARTITION_PARAM);
                if (p == null) return string.Empty;
                Workset ws = doc.GetWorksetTable().GetWorkset(new WorksetId(p.AsInteger()));
                return ws?.Name ?? string.Empty;
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.GetString552(), StringTable.GetString560(), ex);
                return string.Empty;
            }
        }

        private static string SafeRead(Func<string> leer)
        {
            try
            {
                // Unlike the other helpers here, failures are swallowed without logging.
                return leer() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
