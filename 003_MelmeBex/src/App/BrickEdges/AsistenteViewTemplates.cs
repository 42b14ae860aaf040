/*
 * Applies a selection of proposed views in two transactions inside one transaction group. The
 * first transaction turns each distinct template definition into a view template through
 * ViewApplier, which uses ParameterFilterFactory to create or reuse the parameter filters those
 * templates reference. The second transaction creates new views with their template or assigns the
 * template to views already in the model. The template map filled in the first pass is the only
 * link between the two, so templates must exist before any view is handled. Failures are counted
 * and logged per template or per view, and never abort the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Annotations;
using App.Resources;
using ContractDocuments;
using MelmeBex.Models.ViewTemplates;
using ViewTemplateDefaults;

namespace App.BrickEdges
{
    public static class ViewTemplateBuilder
    {
        /// <summary>
        /// Aplica el plan: crea o actualiza primero las plantillas y luego crea/asigna las
        /// vistas, de modo que cada vista nueva recibe su plantilla al crearse.
        /// El avance se reporta por vista.
        /// </summary>
        public static TemplateRunStats SyncViewTemplates(Document doc, PlanDelJuego plan, TemplateOptions opciones, Action<int, int, string> avance = null)
        {
            var resultado = new TemplateRunStats();
            // Only selected views are applied, in Orden order, which also fixes the order of
            // progress callbacks; with none selected, empty stats return before any transaction
            // opens.
            var vistas = plan.Vistas.Where(v => v.Seleccionada).OrderBy(v => v.Orden).ToList();
            if (vistas.Count == 0) return resultado;

            // The group lets both transactions be kept or undone together at the end.
            using (var txG = new TransactionGroup(doc, StringTable.GetString463()))
            {
                txG.Start();

                // Diagrama -> plantilla obtenida; la usa el paso de vistas.
                var porDiagrama = new Dictionary<PlanPurpose, View>();

                // 1) Plantillas
                using (var tx = new Transaction(doc, StringTable.GetString464()))
                {
                    tx.Start(); WarningDismisser.ApplyWarningHandling(tx);
                    var builder = new ParameterFilterFactory(doc, plan);
                    var maestro = new ViewApplier(doc, builder);
                    // Views sharing a definition trigger one lookup: five views over two
                    // definitions give two FindOrCreateView calls.
                    var diagramasDistintos = vistas.Select(v => v.Plantilla).Distinct();
                    foreach (var def in diagramasDistintos)
                    {
                        try
                        {
                            // A null result adds no map entry, so views using this definition
                            // later get a null template.
                            View plantilla = maestro.FindOrCreateView(ViewTemplateCatalog.FindTemplate(def), opciones.ActualizarPlantillas, out var creada, out var actualizada);
                            if (plantilla == null) continue;
                            porDiagrama[def] = plantilla;
                            if (creada) { resultado.PlantillasCreadas++; resultado.Creados.Add(plantilla.Id); resultado.Detalle.Add(StringTable.GetString465() + plantilla.Name); }
                            if (actualizada) resultado.PlantillasActualizadas++;
                        }
                        catch (Exception ex) { resultado.Errores++; resultado.Detalle.Add(StringTable.GetString466() + ViewTemplateCatalog.FindTemplate(def).Nombre + StringTable.DecodedString180() + ex.Message); }
                    }
                    // Filters created while building templates are reported after the template
                    // ids.
                    resultado.Creados.AddRange(builder.Creados);
                    tx.Commit();
                }

                // 2) Vistas: cada una nace con su plantilla asignada.
                using (var tx = new Transaction(doc, StringTable.GetString467()))
                {
                    tx.Start(); WarningDismisser.ApplyWarningHandling(tx);
                    var creador = new ViewBuilder(doc, plan);
                    int hechas = 0;

                    foreach (var v in vistas)
                    {
                        // Progress is reported before the view is processed, with a 1-based count,
                        // so the callback sees every index from 1 to the total even for skipped or
                        // failing views.
                        avance?.Invoke(++hechas, vistas.Count, v.Nombre);
                        // tpl stays null when the definition failed in the first pass; existing
                        // views are then skipped and new views are built with a null template.
                        porDiagrama.TryGetValue(v.Plantilla, out View tpl);
                        try
                        {
                            if (v.Estado == EstadoPropuesta.Existe)
                            {
                                // La vista ya está en el modelo: se le asigna su plantilla.
                                if (!v.ExistenteId.HasValue || tpl == null) continue;
                                // A missing element, a non-view element or a template the view
                                // does not accept is skipped without counting an error.
                                var existente = doc.GetElement(ViewBuilder.ToElementId(doc, v.ExistenteId.Value)) as View;
                                if (existente != null && existente.IsValidViewTemplate(tpl.Id))
                                {
                                    existente.ViewTemplateId = tpl.Id;
                                    resultado.VistasAsignadas++;
                                    resultado.Detalle.Add(StringTable.GetString465() + existente.Name + StringTable.GetString468() + tpl.Name);
                                }
                            }
                            else
                            {
                                View nueva = creador.CreateView(v, tpl);
                                // A null view counts as an error and its detail line carries only
                                // the view name, with no exception message.
                                if (nueva == null) { resultado.Errores++; resultado.Detalle.Add(StringTable.GetString466() + v.Nombre); continue; }
                                resultado.VistasCreadas++;
                                resultado.Creados.Add(nueva.Id);
                                resultado.Detalle.Add(StringTable.GetString465() + nueva.Name);
                            }
                        }
                        catch (Exception ex) { resultado.Errores++; resultado.Detalle.Add(StringTable.GetString466() + v.Nombre + StringTable.DecodedString180() + ex.Message); }
                    }
                    // Extra elements the view builder made along the way are reported as created
                    // too.
                    resultado.Creados.AddRange(creador.Auxiliares);
                    tx.Commit();
                }

                // The group is kept only if a template or view was created, updated or assigned;
                // otherwise everything rolls back, including any filters made, and errors alone
                // never keep it.
                if (resultado.PlantillasCreadas + resultado.PlantillasActualizadas + resultado.VistasCreadas + resultado.VistasAsignadas > 0) txG.Assimilate(); else txG.RollBack();
            }
            return resultado;
        }
    }

    /// <summary>
    /// Crea (o reutiliza) los filtros de parámetro (ParameterFilterElement) que usan
    /// las plantillas de vista.
    /// </summary>
    internal sealed class ParameterFilterFactory
    {
        private readonly Document _doc;
        private readonly PlanDelJuego _plan;
        /// <summary>
        /// Cache keyed by filter name, ignoring case; it also stores invalid ids, so a filter that
        /// failed is not retried within one run.
        /// </summary>
        private readonly Dictionary<string, ElementId> _hechos = new Dictionary<string, ElementId>(StringComparer.OrdinalIgnoreCase);
        private readonly List<ElementId> _creados = new List<ElementId>();

        internal ParameterFilterFactory(Document doc, PlanDelJuego plan)
        {
            _doc = doc;
            _plan = plan;
        }

        internal List<ElementId> Creados => _creados;

        internal ElementId GetOrCreateFilter(LayerItem filtro)
        {
            // Dos plantillas pueden referenciar el mismo filtro: se crea una sola vez y se
            // reutiliza.
            string nombre = filtro.Nombre;
            // A cached name returns at once, even when the cached id is invalid.
            if (_hechos.TryGetValue(nombre, out ElementId hecho)) return hecho;

            ElementId id = ElementId.InvalidElementId;
            var categorias = new List<BuiltInCategory>();
            ElementFilter regla = null;

            switch (filtro.Tipo)
            {
                case FilterKind.MurosEstructurales:
                case FilterKind.MurosNoEstructurales:
                    categorias.Add(BuiltInCategory.OST_Walls);
                    var estructura = new ElementId(BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT);
                    // Structural walls match a parameter value greater than 0, non-structural
                    // walls a value equal to 0.
                    regla = new ElementParameterFilter(filtro.Tipo == FilterKind.MurosEstructurales
                        ? ParameterFilterRuleFactory.CreateGreaterRule(estructura, 0)
                        : ParameterFilterRuleFactory.CreateEqualsRule(estructura, 0));
                    break;

                case FilterKind.SuelosNoEstructurales:
                    categorias.Add(BuiltInCategory.OST_Floors);
                    // Only floors whose structural flag equals 0 match.
                    regla = new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(new ElementId(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL), 0));
                    break;

                case FilterKind.AcabadosEvvilin:
                    categorias.AddRange(new[] { BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Ceilings });
                    // Walls, floors and ceilings match when their type mark begins with a fixed
                    // prefix taken from the string table.
                    regla = new ElementParameterFilter(ModelExtensions.CreateBeginsWithFilter(new ElementId(BuiltInParameter.ALL_MODEL_TYPE_MARK), StringTable.GetString462()));
                    break;

                // Filtro por sistema de tubería: una regla por cada sistema del grupo.
                case FilterKind.Sistema:
                    // Without a group, or with a group that has no piping systems, the invalid id
                    // is cached and returned, so no filter is made.
                    if (!filtro.Grupo.HasValue
                        || !_plan.SistemasDeTuberia.TryGetValue(filtro.Grupo.Value, out var sistemas)
                        || sistemas.Count == 0)
                    { _hechos[filtro.Nombre] = ElementId.InvalidElementId; return ElementId.InvalidElementId; }
                    foreach (string nombreCategoria in ViewTemplateCatalog.CategoriasDeTuberia)
                        if (Enum.TryParse(nombreCategoria, out BuiltInCategory df)) categorias.Add(df);
                    var sistema = new ElementId(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM);
                    // One equals rule per system id; three systems give a LogicalOrFilter of three
                    // rules, while one system uses its rule directly.
                    var reglasZona = sistemas.Select(idSistema => (ElementFilter)new ElementParameterFilter(ParameterFilterRuleFactory.CreateEqualsRule(sistema, ViewBuilder.ToElementId(_doc, idSistema)))).ToList();
                    regla = reglasZona.Count == 1 ? reglasZona[0] : new LogicalOrFilter(reglasZona);
                    break;
            }
            // A kind with no case leaves the rule null, so the id stays invalid.
            if (regla != null)
            {
                var unidas = new List<ElementId>();
                foreach (BuiltInCategory bic in categorias)
                {
                    // Categories absent from the document are skipped.
                    Category cat = Category.GetCategory(_doc, bic);
                    if (cat == null) continue;
                    try
                    {
                        // A category is kept only if the document accepts the rule for it; a
                        // throwing check is logged and that category is left out.
                        if (ParameterFilterElement.ElementFilterIsAcceptableForParameterFilterElement(_doc, new HashSet<ElementId> { cat.Id }, regla))
                            unidas.Add(cat.Id);
                    }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString469(), ex); /* filtro ilegal */ }
                }
                // With no accepted category, no filter is made and the invalid id is cached.
                if (unidas.Count > 0)
                {
                    // A filter with the same name, ignoring case, is overwritten with the new
                    // categories and rule and is not reported as created.
                    var existente = new FilteredElementCollector(_doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>().FirstOrDefault(f => string.Equals(f.Name, nombre, StringComparison.OrdinalIgnoreCase));
                    if (existente != null) { existente.SetCategories(unidas); existente.SetElementFilter(regla); id = existente.Id; }
                    else { var f = ParameterFilterElement.Create(_doc, nombre, unidas, regla); id = f.Id; _creados.Add(f.Id); }
                }
            }
            // The result is cached whether or not it is valid.
            _hechos[filtro.Nombre] = id;
            return id;
        }
    }
}
