/*
 * Rebuilds the package's documentation inside an open Revit project and reports on it. Igual
 * decides whether an element already in the project stands for a package element: unhosting walls,
 * floors and ceilings are compared by computed area, and everything else by bounding box within a
 * size-scaled margin. Documentacion runs its steps through Paso in a fixed order. CrearVistas
 * fills the _vistas map, and LimpiarPlantilla runs last so that this map and the viewports placed
 * by then protect views from deletion. Informe is static and only formats counts from the package
 * and the import result.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelmeBex.Commands.PuenteVersiones
{
    // Receta que construye en el proyecto lo que traía el paquete, por el mismo orden de siempre: vistas, anotaciones,
    // tablas, planos y grupos. Identifica a cada cosa por un número y no por su nombre, que es con el único con el que una
    // planificación remite a sus vistas o los planos exclusivos a las suyas. Vive dentro de una transacción abierta fuera.
    internal sealed partial class PuenteImportador
    {
        /// <summary>
        /// Returns true when el is taken to match e. Most checks that lack data to compare fall
        /// back to true, so false comes mainly from a measured mismatch.
        /// </summary>
        private bool Igual(ElementoDto e, Element el)
        {
            if (SinGeometria(e)) return true;
            // Built once from every package element's AnfitrionId, where negative values mean no
            // host. Later calls reuse this set.
            if (_anfitriones == null)
                _anfitriones = new HashSet<long>(package.Elementos.Where(x => x.AnfitrionId >= 0).Select(x => x.AnfitrionId));

            // Muros, suelos y techos que no alojan nada del paquete se comparan por su área.
            var cuelgaDelMuro = e.Clase == "Wall" || e.Clase == "Floor" || e.Clase == "Ceiling";
            if (cuelgaDelMuro && !_anfitriones.Contains(e.Id))
            {
                // Null when the package element carries no computed-area parameter. The match is
                // by BuiltInId cast to int.
                var area = e.Parametros.FirstOrDefault(p => p.BuiltInId == (int)BuiltInParameter.HOST_AREA_COMPUTED)?.DoubleValue;
                var areaEncontrada = el.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble();
                // The check against 1e-6 keeps a zero area, where a 5% tolerance would be
                // meaningless, out of the area comparison.
                if (area.HasValue && areaEncontrada.HasValue && area.Value > 1e-6)
                {
                    // The tolerance is 5% of the package area with a floor of 0.5. For area 4 the
                    // margin is 0.5, so 4.4 matches; for area 100 it is 5, so 104 matches and 106
                    // does not.
                    if (Math.Abs(areaEncontrada.Value - area.Value) <= Math.Max(area.Value * 0.05, 0.5)) return true;
                    // When the areas differ, only walls get a second test through MuroEquivalente;
                    // floors and ceilings are then a mismatch.
                    return el is Wall w && MuroEquivalente(e, w);
                }
                // Sin área con qué comparar se dan por iguales.
                return true;
            }

            // Walls that host package elements skip the area test and come straight here. They
            // fall through to the box test if MuroEquivalente says no.
            if (e.Clase == "Wall" && el is Wall muro && MuroEquivalente(e, muro)) return true;

            // A package element without a stored box cannot be compared and counts as a match.
            if (e.CajaMin == null || e.CajaMax == null) return true;
            // Passing null asks for the model bounding box, not one tied to a view.
            var encontrada = el.get_BoundingBox(null);
            if (encontrada == null) return false;                 // sin caja no se compara, se deja entrar
            var min = PuenteGeometria.ToXyz(e.CajaMin); var max = PuenteGeometria.ToXyz(e.CajaMax);

            // Tolerancia proporcional al tamaño, con un mínimo.
            var margen = Math.Max(0.05, 0.02 * min.DistanceTo(max));
            // Both corners must lie within the margin. For a diagonal of 10 the margin is 0.2; for
            // a diagonal of 1 it is 0.02, which is raised to the 0.05 floor.
            if (encontrada.Min.DistanceTo(min) <= margen && encontrada.Max.DistanceTo(max) <= margen) return true;

            // Las familias basadas en línea se aceptan con más holgura en planta y con poca en altura.
            if (el is FamilyInstance adhoc && adhoc.Location is LocationCurve)
                return Math.Abs(encontrada.Min.Z - min.Z) <= 0.15 && Math.Abs(encontrada.Max.Z - max.Z) <= 0.15
                    && Math.Abs(encontrada.Min.X - min.X) <= 2.5 && Math.Abs(encontrada.Min.Y - min.Y) <= 2.5
                    && Math.Abs(encontrada.Max.X - max.X) <= 2.5 && Math.Abs(encontrada.Max.Y - max.Y) <= 2.5;

            // Anything else whose box misses the margin is a mismatch.
            return false;
        }

        // Sin vistas en el paquete: una planta por cada nivel que no la tenga y una vista 3D.
        private void Vistas()
        {
            // Only the first ViewFamilyType of each family is used, in whatever order the
            // collector returns them.
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
            var tPlanta = tipos.FirstOrDefault(t => t.ViewFamily == ViewFamily.FloorPlan);
            var t3d = tipos.FirstOrDefault(t => t.ViewFamily == ViewFamily.ThreeDimensional);

            // Levels that already have a non-template plan are skipped, so repeated runs do not
            // duplicate plans.
            var conPlanta = new HashSet<ElementId>(new FilteredElementCollector(_doc).OfClass(typeof(ViewPlan)).Cast<ViewPlan>()
                .Where(v => !v.IsTemplate && v.GenLevel != null).Select(v => v.GenLevel.Id));

            // Distinct is applied because several package levels can map to the same project
            // level. Without a floor-plan type, no plan is made.
            if (tPlanta != null)
                foreach (var nivelId in _niveles.Values.Distinct().Where(id => !conPlanta.Contains(id)))
                    try
                    {
                        var plano = ViewPlan.Create(_doc, tPlanta.Id, nivelId);
                        // A failed rename, for example when the name is already taken, is only
                        // logged; the plan itself stays.
                        try { plano.Name = _doc.GetElement(nivelId).Name; }
                        catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.NombreVista", ex); }
                    }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Planta", ex); }

            if (t3d != null)
            {
                try
                {
                    // If setting the name throws, the detail level and display style are skipped,
                    // but the view already created remains.
                    var vista = View3D.CreateIsometric(_doc, t3d.Id);
                    vista.Name = "3D - " + package.Titulo;
                    vista.DetailLevel = ViewDetailLevel.Fine;
                    vista.DisplayStyle = DisplayStyle.ShadingWithEdges;
                }
                catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.Vista3D", ex); }
            }
        }

        /// <summary>
        /// The arguments must keep this order, indices 0 to 12, to match the placeholders in the
        /// localized Puente_Informe text.
        /// </summary>
        public static string Informe(PaqueteModelo paq, ResultadoImportacion r, int parametros)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Format(Localization.Lang.Get("Puente_Informe"),
                paq.Titulo, paq.VersionOrigen, paq.Exportado, paq.Elementos.Count,
                r.Nativos, r.Familias, r.Formas, r.Habitaciones, r.Niveles, r.Ejes, r.Materiales, parametros, r.Fallidos));
            if (r.FamiliasOriginales > 0)
                sb.AppendLine($"Familias originales cargadas desde la carpeta del proyecto o la biblioteca de Revit: {r.FamiliasOriginales}");
            if (r.FamiliasCreadas > 0) sb.AppendLine(string.Format(Localization.Lang.Get("Puente_InfFamilias"), r.FamiliasCreadas));
            if (paq.Omitidos.Count > 0)
            { sb.AppendLine(); sb.AppendLine(Localization.Lang.Get("Puente_InfOmitidos")); foreach (var o in paq.Omitidos) sb.AppendLine("  " + o); }
            if (r.Detalle.Count > 0)
            { sb.AppendLine(); sb.AppendLine(Localization.Lang.Get("Puente_InfDetalle")); foreach (var d in r.Detalle.Take(200)) sb.AppendLine("  " + d); }
            return sb.ToString();
        }

        /// <summary>
        /// Passes through the count kept by _param.
        /// </summary>
        public int ParametrosCreados => _param.ParametrosCreados;

        /// <summary>
        /// All family symbols are collected on first use and then cached. Symbols loaded after that
        /// first call are not in the list.
        /// </summary>
        private List<FamilySymbol> SimbolosAnotacion() => _simbolosAnotacion ?? (_simbolosAnotacion = new FilteredElementCollector(_doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>().ToList());
        private void Documentacion()
        {
            // Si el paquete no trae vistas ni planos, basta con una planta por nivel y una vista 3D.
            if (package.Vistas.Count == 0 && package.Planos.Count == 0) { Paso("Vistas", Vistas, true); return; }

            // The order matters: later steps look up views created here, and the cleanup step must
            // come last.
            Paso("Vistas del origen", CrearVistas, true);
            Paso("Anotaciones", CrearAnotaciones, true);
            Paso("Tablas de planificación", CrearTablas, true);
            Paso("Planos", CrearPlanos, true);
            Paso("Grupos", CrearGrupos, true);
            // Runs after Planos so that views already placed on sheets are found by the viewport
            // scan and kept.
            Paso("Navegador de proyectos", LimpiarPlantilla, true);
        }
        // Lo que trajo la plantilla y no existía en el origen: se quitan las vistas y tablas que ni se han recreado ni están
        // en un plano; los planos no se tocan.
        private void LimpiarPlantilla()
        {
            // Names are compared case-insensitively. Null table names are replaced so the set
            // never receives null.
            var nombres = new HashSet<string>(package.Vistas.Select(v => v.Nombre).Concat(package.Tablas.Select(t => t.Nombre ?? "")), StringComparer.OrdinalIgnoreCase);
            // These are the project views that CrearVistas made from package views.
            var creadas = new HashSet<ElementId>(_vistas.Values);
            // Views shown through a viewport and schedules placed on a sheet are protected even
            // when the template brought them.
            var enPlanos = new HashSet<ElementId>(new FilteredElementCollector(_doc).OfClass(typeof(Viewport)).Cast<Viewport>().Select(v => v.ViewId)
                .Concat(new FilteredElementCollector(_doc).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Select(s => s.ScheduleId)));

            // Only these view types are candidates. Sheets and any other view types are never
            // removed here.
            var quitar = new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                .Where(v => !v.IsTemplate
                    && (v.ViewType == ViewType.FloorPlan || v.ViewType == ViewType.CeilingPlan || v.ViewType == ViewType.Elevation
                        || v.ViewType == ViewType.ThreeD || v.ViewType == ViewType.Schedule || v.ViewType == ViewType.DraftingView
                        || v.ViewType == ViewType.EngineeringPlan || v.ViewType == ViewType.AreaPlan || v.ViewType == ViewType.Section))
                // La que registra las revisiones en el cajetín no se borra.
                .Where(v => !(v is ViewSchedule sched) || !sched.IsTitleblockRevisionSchedule)
                .Where(v => !creadas.Contains(v.Id) && !enPlanos.Contains(v.Id) && !nombres.Contains(v.Name))
                .Select(v => v.Id).ToList();

            if (package.Plantillas.Count > 0)
            {
                // Plantillas de vista que no traía el origen y que ninguna vista usa.
                var delOrigen = new HashSet<string>(package.Plantillas.Select(p => p.Nombre), StringComparer.OrdinalIgnoreCase);
                // Collects every view's assigned template, so templates still in use are kept.
                var enUso = new HashSet<ElementId>(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>().Select(v => v.ViewTemplateId));
                quitar.AddRange(new FilteredElementCollector(_doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => v.IsTemplate && !delOrigen.Contains(v.Name) && !enUso.Contains(v.Id)).Select(v => v.Id));
            }

            var borradas = 0;
            // Each deletion is tried on its own, so one failure does not stop the rest. borradas
            // counts only the ids asked for.
            foreach (var id in quitar)
                try { _doc.Delete(id); borradas++; } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.LimpiarVista", ex); }
            if (borradas > 0) result.Detalle.Add($"Navegador de proyectos: se quitaron {borradas} vistas y tablas de la plantilla que no existían en el original.");

            // Lo mismo con las fases: solo se quitan las que ningún elemento y ninguna vista usan, después de todo lo que se
            // ha importado.
            var usadas = new HashSet<ElementId>(_param.Fases.Values);
            // With no phases mapped by _param, the scan is skipped and the check below removes no
            // phase at all.
            if (usadas.Count > 0)
            {
                // Goes over every non-type element. The try sits inside the loop so that one
                // element throwing on its phase properties does not end the scan.
                foreach (var e in new FilteredElementCollector(_doc).WhereElementIsNotElementType())
                {
                    try
                    {
                        if (e.CreatedPhaseId != ElementId.InvalidElementId) usadas.Add(e.CreatedPhaseId);
                        if (e.DemolishedPhaseId != ElementId.InvalidElementId) usadas.Add(e.DemolishedPhaseId);
                        // Views count their phase parameter as a use, so a phase that only a view
                        // shows is kept.
                        if (e is View v && v.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() is ElementId p && p != ElementId.InvalidElementId) usadas.Add(p);
                    }
                    catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.FaseEnUso", ex); }
                }
            }
            // The ids are copied with ToList before deleting. Deletions that Revit rejects are
            // logged and skipped.
            if (usadas.Count > 0)
                foreach (var id in _doc.Phases.Cast<Phase>()
                    .Where(f => !usadas.Contains(f.Id)).Select(f => f.Id).ToList())
                    try { _doc.Delete(id); } catch (Exception ex) { Diagnostics2.ErrorLogger.LogException("MelmeBex", "Puente.QuitarFase", ex); }
        }

        // Recrea las vistas del paquete, cada una con un tipo de vista de su familia.
        private void CrearVistas()
        {
            // The list is handed to every FindOrDuplicateViewFamilyType call below.
            var tipos = new FilteredElementCollector(_doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();

            // Filtros del paquete que falten en el destino.
            _filtrosVista = PuenteVisibilidad.CrearFiltros(_doc, package.FiltrosVista.Values, result.Detalle);

            // Counts only views whose subtransaction committed.
            var hechas = 0;
            // Cada vista en su propia subtransacción: un plano de sección que no encuentre el contorno o una vista 3D sin caja
            // no es motivo para que se vayan también todas las que ya estaban bien.
            foreach (var dto in package.Vistas)
            {
                // A SubTransaction needs the outer transaction that is already open.
                using (var st = new SubTransaction(_doc))
                {
                    st.Start();
                    try
                    {
                        View vista = null;
                        // Engineering plans are mapped to Revit's StructuralPlan family in the
                        // branch below.
                        var esPlanta = dto.Tipo == "FloorPlan" || dto.Tipo == "CeilingPlan" || dto.Tipo == "EngineeringPlan";
                        // Un "Detail" con nivel se recrea como planta; sin él, como sección.
                        if ((esPlanta || (dto.Tipo == "Detail" && dto.NivelId >= 0)) && _niveles.TryGetValue(dto.NivelId, out var nivelNuevo))
                        {
                            // Example: Tipo "CeilingPlan" gives CeilingPlan, "EngineeringPlan"
                            // gives StructuralPlan, and "FloorPlan" or a leveled "Detail" gives
                            // FloorPlan.
                            var fam = dto.Tipo == "CeilingPlan" ? ViewFamily.CeilingPlan : dto.Tipo == "EngineeringPlan" ? ViewFamily.StructuralPlan : ViewFamily.FloorPlan;
                            var tipo = FindOrDuplicateViewFamilyType(fam, dto.TipoVista, tipos);
                            if (tipo != null) vista = ViewPlan.Create(_doc, tipo.Id, nivelNuevo);
                        }
                        else if ((dto.Tipo == "Section" || dto.Tipo == "Elevation" || dto.Tipo == "Detail")
                            && dto.CajaMin != null && dto.CajaMax != null && dto.CajaTransformacion != null)
                        {
                            var tipo = FindOrDuplicateViewFamilyType(ViewFamily.Section, dto.TipoVista, tipos);
                            // Only reached when a min, a max and a transform were all exported;
                            // CajaSeccion builds the section box from them.
                            if (tipo != null) vista = ViewSection.CreateSection(_doc, tipo.Id, CajaSeccion(dto.CajaMin, dto.CajaMax, dto.CajaTransformacion));
                        }
                        else if (dto.Tipo == "ThreeD")
                        {
                            var tipo = FindOrDuplicateViewFamilyType(ViewFamily.ThreeDimensional, dto.TipoVista, tipos);
                            if (tipo != null)
                            {
                                // A non-perspective package view named "{3D}" reuses the project's
                                // existing "{3D}" view if there is one. Any other case creates a
                                // new perspective or isometric view.
                                var vista3d = (dto.Nombre == "{3D}" && !dto.Perspectiva
                                        ? new FilteredElementCollector(_doc).OfClass(typeof(View3D)).Cast<View3D>()
                                            .FirstOrDefault(x => !x.IsTemplate && x.Name == "{3D}") : null)
                                    ?? (dto.Perspectiva ? View3D.CreatePerspective(_doc, tipo.Id) : View3D.CreateIsometric(_doc, tipo.Id));
                                // Orientation is applied only when all three vectors are present;
                                // otherwise the default orientation stays.
                                if (dto.Ojo != null && dto.Arriba != null && dto.Adelante != null)
                                    vista3d.SetOrientation(new ViewOrientation3D(PuenteGeometria.ToXyz(dto.Ojo), PuenteGeometria.ToXyz(dto.Arriba), PuenteGeometria.ToXyz(dto.Adelante)));
                                if (dto.SeccionMin != null && dto.SeccionMax != null && dto.SeccionTransformacion != null)
                                {
                                    // The section box is switched on before its extent is set.
                                    vista3d.IsSectionBoxActive = true;
                                    vista3d.SetSectionBox(Caja(dto.SeccionMin, dto.SeccionMax, dto.SeccionTransformacion));
                                }
                                vista = vista3d;
                            }
                        }
                        else if (dto.Tipo == "DraftingView")
                        {
                            var tipo = FindOrDuplicateViewFamilyType(ViewFamily.Drafting, dto.TipoVista, tipos);
                            if (tipo != null) vista = ViewDrafting.Create(_doc, tipo.Id);
                        }
                        // A view with no matching branch, an unmapped level, a missing box or no
                        // view type is rolled back silently. It adds no detail line but still
                        // lowers the final count.
                        if (vista == null) { st.RollBack(); continue; }

                        // Renaming is skipped when the name already matches, for example a reused
                        // "{3D}" view.
                        if (vista.Name != dto.Nombre) Nombrar(vista, dto.Nombre);
                        Propiedades(vista, dto);
                        // Maps the package view id to the new view. LimpiarPlantilla reads this
                        // map to keep the view.
                        _vistas[dto.Id] = vista.Id;
                        hechas++;
                        st.Commit();
                    }
                    catch (Exception ex) { st.RollBack(); result.Detalle.Add("Vista " + dto.Nombre + ": " + ex.Message); }
                }
            }
            // For example, "Vistas recreadas: 7 de 9." when two views were rolled back or failed.
            result.Detalle.Add($"Vistas recreadas: {hechas} de {package.Vistas.Count}.");

            // Runs after the loop and outside any of its subtransactions.
            CrearPlantillas();
        }

        // Patrón de relleno del paquete por su clave; sin él, ninguno.
        private ElementId Relleno(string clave)
            => clave != null && package.Patrones.TryGetValue(clave, out var p) ? PuenteMateriales.PatronEn(_doc, p) : ElementId.InvalidElementId;
    }
}
