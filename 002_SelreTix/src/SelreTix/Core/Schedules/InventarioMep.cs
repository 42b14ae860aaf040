/*
 * The MEP inventory behind the schedule and Excel export windows: one table per discipline and
 * category (the disciplines' keys are FacadeBridge's), with the model's element count and the
 * unit the table measures in. Generar creates one Revit schedule per row, grouped by family and
 * type, with the length or the count as quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Electrical.Catalog;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace SelreTix.Core.Schedules
{
    public static class InventarioMep
    {
        public const string Hvac = "HVAC";

        /// <summary>Tablas por disciplina: categoría y si se mide por longitud (m) o por unidad.</summary>
        public static readonly (string Disciplina, BuiltInCategory Categoria, bool Lineal)[] Tablas =
        {
            (FacadeBridge.Electrico, BuiltInCategory.OST_Conduit, true),
            (FacadeBridge.Electrico, BuiltInCategory.OST_ConduitFitting, false),
            (FacadeBridge.Electrico, BuiltInCategory.OST_CableTray, true),
            (FacadeBridge.Electrico, BuiltInCategory.OST_CableTrayFitting, false),
            (FacadeBridge.Electrico, BuiltInCategory.OST_Wire, true),
            (FacadeBridge.Electrico, BuiltInCategory.OST_ElectricalFixtures, false),
            (FacadeBridge.Electrico, BuiltInCategory.OST_LightingFixtures, false),
            (FacadeBridge.Electrico, BuiltInCategory.OST_ElectricalEquipment, false),
            (FacadeBridge.Sanitario, BuiltInCategory.OST_PipeCurves, true),
            (FacadeBridge.Sanitario, BuiltInCategory.OST_PipeFitting, false),
            (FacadeBridge.Sanitario, BuiltInCategory.OST_PipeAccessory, false),
            (FacadeBridge.Sanitario, BuiltInCategory.OST_PlumbingFixtures, false),
            (FacadeBridge.ContraIncendios, BuiltInCategory.OST_Sprinklers, false),
            (Hvac, BuiltInCategory.OST_DuctCurves, true),
            (Hvac, BuiltInCategory.OST_DuctFitting, false),
            (Hvac, BuiltInCategory.OST_DuctTerminal, false),
            (Hvac, BuiltInCategory.OST_MechanicalEquipment, false)
        };

        public static string Unidad(bool lineal) => lineal ? "m" : "und";

        public static string NombreTabla(string disciplina, string categoria) => "MEP - " + disciplina + " - " + categoria;

        /// <summary>Una fila por tabla con elementos en el modelo; las categorías vacías no salen.</summary>
        public static List<SummaryRow> Cargar(Document doc)
        {
            var filas = new List<SummaryRow>();
            foreach (var (disciplina, bic, lineal) in Tablas)
            {
                int n = new FilteredElementCollector(doc).OfCategory(bic).WhereElementIsNotElementType().GetElementCount();
                if (n == 0) continue;
                string categoria = Category.GetCategory(doc, bic)?.Name ?? bic.ToString();
                filas.Add(new SummaryRow
                {
                    Disciplina = disciplina,
                    Categoria = categoria,
                    NombreTabla = NombreTabla(disciplina, categoria),
                    Elementos = n,
                    Unidad = Unidad(lineal)
                });
            }
            return filas;
        }

        /// <summary>
        /// Crea una tabla de planificación por fila en una transacción; devuelve las creadas y las
        /// que fallaron (cada fallo queda en el log).
        /// </summary>
        public static (int creadas, int errores) Generar(Document doc, IList<SummaryRow> filas)
        {
            int creadas = 0, errores = 0;
            using (var t = new Transaction(doc, Lang.Get("GenerarSchedules_Title")))
            {
                t.Start();
                foreach (SummaryRow fila in filas)
                {
                    try
                    {
                        var (_, bic, lineal) = Tablas.First(x => x.Disciplina == fila.Disciplina
                            && NombreTabla(x.Disciplina, Category.GetCategory(doc, x.Categoria)?.Name ?? x.Categoria.ToString()) == fila.NombreTabla);
                        ViewSchedule tabla = ViewSchedule.CreateSchedule(doc, new ElementId(bic));
                        tabla.Name = fila.NombreTabla;
                        ScheduleDefinition def = tabla.Definition;
                        IList<SchedulableField> campos = def.GetSchedulableFields();
                        SchedulableField tipo = campos.FirstOrDefault(c => c.ParameterId == new ElementId(BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM));
                        if (tipo != null) def.AddSortGroupField(new ScheduleSortGroupField(def.AddField(tipo).FieldId));
                        SchedulableField longitud = lineal ? campos.FirstOrDefault(c => c.ParameterId == new ElementId(BuiltInParameter.CURVE_ELEM_LENGTH)) : null;
                        def.AddField(ScheduleFieldType.Count);
                        if (longitud != null) def.AddField(longitud);
                        def.IsItemized = false;
                        def.ShowGrandTotal = true;
                        creadas++;
                    }
                    catch (Exception ex)
                    {
                        Log.Error("GenerarSchedules: " + fila.NombreTabla, ex);
                        errores++;
                    }
                }
                t.Commit();
            }
            return (creadas, errores);
        }
    }
}
