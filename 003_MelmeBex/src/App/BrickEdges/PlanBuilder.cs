/*
 * Builds a proposal of drawing views from a Revit document and only reads the model.
 * BuildLevelData sorts the levels by elevation and counts per-level signals such as rooms, walls,
 * slabs, ceilings, foundations and beams. PisosDelEdificio then groups those levels into floors
 * and slab levels. BuildSheetPlan classifies piping system types, reads every printable view into
 * ViewCandidate records and counts MEP elements per floor by elevation. It then adds floor plans,
 * slab plans and box-dependent special views, all numbered from one shared counter. Each proposal
 * is scored against the existing candidates through AplicarEstado, so a matched view is marked for
 * reuse instead of creation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Annotations;
using App.Resources;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using ContractDocuments;
using Diagnostics2;
using ViewTemplateDefaults;

using MelmeBex.Models.ViewTemplates;

namespace App.BrickEdges
{
    /// <summary>
    /// Diagnostica los niveles, los pisos y las instalaciones del modelo y propone las vistas
    /// que necesita cada piso, reconociendo las que ya existen. Diagnostica y propone; no aplica.
    /// </summary>
    public static class PlanBuilder
    {
        /// <summary>Cantidad mínima de elementos de una instalación para proponer su planta.</summary>
        private const int MinimoMep = 3;

        /// <summary>
        /// Returns levels sorted by ascending elevation, with elevations in meters and ids as long
        /// integers. Floors and slab levels are derived from those levels plus the signal counts,
        /// so both depend on Senales being filled first.
        /// </summary>
        public static LevelCatalog BuildLevelData(Document doc)
        {
            LevelCatalog niveles = new LevelCatalog();
            niveles.Niveles.AddRange(new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>()
                .OrderBy(l => l.Elevation)
                .Select(l => new NivelDato(ModelExtensions.ElementIdToLong(l.Id), l.Name, UnitConversion2.ToMeters(l.Elevation))));
            // With no levels, Senales, Pisos and Losas stay empty; BuildSheetPlan checks this
            // empty level list to stop early with a warning.
            if (niveles.Niveles.Count == 0) return niveles;

            foreach (KeyValuePair<long, SenalesDeNivel> par in CollectLevelSignals(doc))
                niveles.Senales[par.Key] = par.Value;

            // Levels that received no signal at all give null here rather than an empty signal
            // set.
            Func<long, SenalesDeNivel> senalesDe = id =>
                niveles.Senales.TryGetValue(id, out SenalesDeNivel? s) ? s : null;
            niveles.Pisos.AddRange(PisosDelEdificio.Detectar(niveles.Niveles, senalesDe));
            // Slab levels are computed after the floors because NivelesDeLosa takes the detected
            // floors as input.
            niveles.Losas.AddRange(PisosDelEdificio.NivelesDeLosa(niveles.Niveles, senalesDe, niveles.Pisos));
            return niveles;
        }

        /// <summary>
        /// Proposals are added as floor plans in floor order, then one slab plan per structural
        /// level, then sections, elevations and 3D views. Every proposal takes the next value of
        /// one counter, so the position of each Add call decides the view order.
        /// </summary>
        public static PlanDelJuego BuildSheetPlan(Document doc)
        {
            PlanDelJuego plan = new PlanDelJuego { Documento = doc.Title };

            // Sin niveles no hay planta alguna; se avisa.
            LevelCatalog niveles = BuildLevelData(doc);
            if (niveles.Niveles.Count == 0)
            {
                plan.Avisos.Add(StringTable.GetString457());
                return plan;
            }
            plan.Pisos.AddRange(niveles.Pisos);
            // The box stays null when no wall, floor, roof, column, framing, foundation or stair
            // element has a bounding box; every section, elevation and 3D proposal below requires
            // it.
            plan.Caja = ComputeBuildingBox(doc);

            // Must run before CountFixturesByFloor, which maps pipe system types to groups through
            // the plan.SistemasDeTuberia entries filled here.
            ClassifyPipingSystems(doc, plan);
            // Existing views are read once and shared by every AddLevelPlan and AddSpecialView
            // call below.
            List<ViewCandidate> existentes = CollectExistingViews(doc);
            // Counts are keyed by floor; a floor with nothing counted has no entry.
            Dictionary<Piso, FixtureCounts> señales = CountFixturesByFloor(doc, plan);

            // Incremented before each use, so the first proposed view gets 1 and numbers stay
            // consecutive across floors, slabs and special views.
            int orden = 0;
            foreach (Piso piso in plan.Pisos)
            {
                // A foundation floor only gets the structural foundation plan; continue skips its
                // architectural and MEP plans.
                if (piso.Tipo == TipoPiso.Cimentacion)
                {
                    // Prefers the structural level and falls back to the architectural one.
                    NivelDato nCim = piso.NivelEstructura ?? piso.NivelArquitectura;
                    // The lowest foundation bottom on this floor is passed to the range so the
                    // view can reach below the level; null when no foundation on the floor has a
                    // bounding box.
                    double? baseLosa = GetFoundationBottom(doc, piso);
                    RangoPlano cim = RangoProfesional.Calcular(
                        PropositoPlano.Cimentacion, nCim.Elevacion, piso.Base, piso.BaseSiguiente, false,
                        baseLosa, null);
                    AddLevelPlan(plan, existentes, PlanPurpose.EstCimentacion, piso, nCim,
                        PropositoPlano.Cimentacion, cim, ++orden,
                        NombresDelJuego.TituloDePlanta(PlanPurpose.EstCimentacion, piso, null));
                    continue;
                }

                // Ordinary floors and roofs get an architectural plan; a roof swaps the purpose
                // for the roof-plan purpose but keeps the ArqPlanta key.
                if (piso.Tipo == TipoPiso.Piso || piso.Tipo == TipoPiso.Azotea)
                {
                    PropositoPlano propArq = piso.Tipo == TipoPiso.Azotea
                        ? PropositoPlano.Azotea : PropositoPlano.Distribucion;
                    AddLevelPlan(plan, existentes, PlanPurpose.ArqPlanta, piso, piso.NivelArquitectura, propArq,
                        ComputeRange(propArq, piso.NivelArquitectura, piso), ++orden,
                        NombresDelJuego.TituloDePlanta(PlanPurpose.ArqPlanta, piso, null));

                    // The reflected ceiling plan is added only when at least one ceiling element
                    // was counted for the floor.
                    if (piso.Senales[SenalNivel.Cielos] > 0)
                    {
                        AddLevelPlan(plan, existentes, PlanPurpose.ArqCieloRaso, piso, piso.NivelArquitectura,
                            PropositoPlano.CieloRaso,
                            ComputeRange(PropositoPlano.CieloRaso, piso.NivelArquitectura, piso), ++orden,
                            NombresDelJuego.TituloDePlanta(PlanPurpose.ArqCieloRaso, piso, null));
                    }
                }

                FixtureCounts cuenta;
                // A floor with no counted electrical, plumbing, pipe or duct element gets no MEP
                // plan at all.
                if (!señales.TryGetValue(piso, out cuenta)) continue;
                // Three lights are enough on their own, or fewer when a panel shares the floor:
                // two lights plus one panel qualify, two lights and no panel do not. && binds
                // tighter than ||, so the second test is the light-and-panel pair.
                if (cuenta.Alumbrado >= MinimoMep || cuenta.Alumbrado > 0 && cuenta.Tableros > 0)
                    AddFloorPlan(plan, existentes, PlanPurpose.IeAlumbrado, PropositoPlano.Electricas, piso, ++orden);
                if (cuenta.Tomas >= MinimoMep || cuenta.Tomas > 0 && cuenta.Tableros > 0)
                    AddFloorPlan(plan, existentes, PlanPurpose.IeTomacorrientes, PropositoPlano.Electricas, piso, ++orden);
                // Communications and climate have no panel exception and need the full minimum of
                // three.
                if (cuenta.Comunicaciones >= MinimoMep)
                    AddFloorPlan(plan, existentes, PlanPurpose.IeComunicaciones, PropositoPlano.Electricas, piso, ++orden);
                // Plumbing fixtures and pipes without a classified system count toward both water
                // and drainage. With one fixture, one unassigned pipe and one water pipe, water
                // reaches 3 and gets a plan while drainage reaches 2 and does not.
                if (cuenta.Agua + cuenta.Aparatos + cuenta.TuberiaSinSistema >= MinimoMep)
                    AddFloorPlan(plan, existentes, PlanPurpose.IsAgua, PropositoPlano.Sanitarias, piso, ++orden);
                if (cuenta.Desague + cuenta.Aparatos + cuenta.TuberiaSinSistema >= MinimoMep)
                    AddFloorPlan(plan, existentes, PlanPurpose.IsDesague, PropositoPlano.Sanitarias, piso, ++orden);
                if (cuenta.Clima >= MinimoMep)
                    AddFloorPlan(plan, existentes, PlanPurpose.MecClimatizacion, PropositoPlano.Mecanicas, piso, ++orden);
            }

            // Una planta de losa por cada nivel estructural.
            List<NivelDato> losas = niveles.Losas;
            // Slab plans pass null as floor, so their naming and matching rest on the slab level
            // alone.
            foreach (NivelDato losa in losas)
            {
                // Null when no framing on this level is deeper than 0.05 m.
                double? espesor = GetBeamDepth(doc, losa.Id);
                // A slab range uses the slab elevation as both the cut level and the base, with no
                // next floor.
                RangoPlano losaEsp = RangoProfesional.Calcular(
                    PropositoPlano.Losa, losa.Elevacion, losa.Elevacion, null, false,
                    null, espesor);
                AddLevelPlan(plan, existentes, PlanPurpose.EstLosas, null, losa, PropositoPlano.Losa, losaEsp, ++orden,
                    NombresDelJuego.TituloDePlanta(PlanPurpose.EstLosas, null,
                        PisosDelEdificio.TituloDeLosa(plan.Pisos, losa)));
            }

            // Sections and elevations need at least one ordinary floor plus a building box.
            // Structural 3D needs a slab level or a foundation floor, and the isometric needs
            // enough plumbing on some floor.
            bool hayPisos = plan.Pisos.Any(p => p.Tipo == TipoPiso.Piso);
            bool hayEstructura = losas.Count > 0 || plan.Pisos.Any(p => p.Tipo == TipoPiso.Cimentacion);
            bool hayArq = hayPisos && plan.Caja != null;

            // El isométrico solo entra si algún piso tiene instalación sanitaria suficiente.
            bool alguno3D = señales.Values.Any(k => k.Agua + k.Desague + k.Aparatos + k.TuberiaSinSistema
                >= MinimoMep);
            // Sections come first, then the four elevations, then the 3D views; each one is
            // matched on its own against the existing views.
            if (hayArq && plan.Caja != null)
                AddSpecialView(plan, existentes, VistaEspecial.CorteLongitudinal, PlanPurpose.ArqCorte, ++orden);
            if (hayArq && plan.Caja != null)
                AddSpecialView(plan, existentes, VistaEspecial.CorteTransversal, PlanPurpose.ArqCorte, ++orden);
            if (hayArq && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.ElevacionNorte, PlanPurpose.ArqElevacion, ++orden);
            if (hayArq && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.ElevacionSur, PlanPurpose.ArqElevacion, ++orden);
            if (hayArq && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.ElevacionEste, PlanPurpose.ArqElevacion, ++orden);
            if (hayArq && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.ElevacionOeste, PlanPurpose.ArqElevacion, ++orden);
            if (hayArq && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.Vista3D, PlanPurpose.Arq3D, ++orden);
            // The three 3D proposals share VistaEspecial.Vista3D and are told apart only by their
            // key, which also makes their Clave strings differ.
            if (hayEstructura && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.Vista3D, PlanPurpose.Est3D, ++orden);
            if (alguno3D && plan.Caja != null) AddSpecialView(plan, existentes, VistaEspecial.Vista3D, PlanPurpose.IsIsometrico, ++orden);

            // Added when no floor is an ordinary floor, as with a model holding only a foundation
            // and a roof; views already proposed are kept.
            if (plan.Pisos.All(p => p.Tipo != TipoPiso.Piso))
                plan.Avisos.Add(StringTable.GetString458());

            return plan;
        }

        /// <summary>Rango de vista de una planta en un nivel.</summary>
        private static RangoPlano ComputeRange(PropositoPlano proposito, NivelDato nivel, Piso piso) =>
            RangoProfesional.Calcular(
                proposito, nivel.Elevacion, piso.Base, piso.BaseSiguiente, piso.EsElMasBajo, null, null);

        /// <summary>Planta de un piso en su nivel arquitectónico.</summary>
        private static void AddFloorPlan(
            PlanDelJuego plan, List<ViewCandidate> existentes, PlanPurpose clave, PropositoPlano proposito, Piso piso, int orden)
        {
            // MEP plans always use the floor's architectural level, even where the floor also has
            // a structural level.
            NivelDato nivel = piso.NivelArquitectura;
            AddLevelPlan(plan, existentes, clave, piso, nivel, proposito,
                ComputeRange(proposito, nivel, piso), orden,
                NombresDelJuego.TituloDePlanta(clave, piso, null));
        }

        /// <summary>Planta por nivel. Una vista por (disciplina, nivel): la que ya exista gana.</summary>
        private static void AddLevelPlan(
            PlanDelJuego plan, List<ViewCandidate> existentes,
            PlanPurpose clave, Piso? piso, NivelDato nivel, PropositoPlano proposito, RangoPlano rango, int orden, string titulo)
        {
            // The template definition supplies the discipline and view family used both for
            // matching and for the proposal.
            ViewTemplate def = ViewTemplateCatalog.FindTemplate(clave);
            // With a floor, the search group is every level of that floor, so a view on any of
            // them can match. Without a floor, the level is grouped on its own through Agrupar.
            List<long> grupo = (piso == null ? null : piso.Niveles.Select(n => n.Id).ToList()) ??
                               PisosDelEdificio.Agrupar(new[] { nivel }, 0.3).SelectMany(g => g).Select(n => n.Id).ToList();
            // Las losas se buscan solo en su propio nivel estructural.
            if (clave == PlanPurpose.EstLosas) grupo = new List<long> { nivel.Id };

            // The highest score wins; equal scores keep collection order because OrderByDescending
            // is a stable sort.
            ViewCandidate igual = existentes
                .Where(v => v.MatchesPlanView(def, grupo))
                .OrderByDescending(v => v.ScoreForPlan(nivel.Id, clave))
                .FirstOrDefault();

            // Clave joins the key and the level id, so the same key on two levels yields two
            // distinct proposals.
            VistaPropuesta vista = new VistaPropuesta
            {
                Clave = clave + StringTable.GetString459() + nivel.Id,
                Plantilla = clave,
                Especialidad = def.Especialidad,
                Nombre = NombresDelJuego.NombreDePlanta(clave, piso, nivel.Nombre),
                Titulo = titulo,
                NivelId = nivel.Id,
                NivelNombre = nivel.Nombre,
                Proposito = proposito,
                Rango = rango,
                Orden = orden
            };
            AplicarEstado(vista, igual);
            plan.Vistas.Add(vista);
        }

        /// <summary>
        /// Adds one section, elevation or 3D proposal, matched by view direction instead of level.
        /// Callers must have set plan.Caja, which is read with the null-forgiving operator.
        /// </summary>
        private static void AddSpecialView(
            PlanDelJuego plan, List<ViewCandidate> existentes, VistaEspecial especial, PlanPurpose clave, int orden)
        {
            ViewTemplate def = ViewTemplateCatalog.FindTemplate(clave);
            CajaEdificio caja = plan.Caja!;
            // Picks the long horizontal axis: a box 30 m wide and 12 m deep gives true, so the
            // longitudinal section tests a direction along Y and the transversal one along X.
            // Equal width and depth count as long in X.
            bool largoEnX = caja.Ancho >= caja.Fondo;

            // Elevations need a direction toward one signed compass axis. Sections accept either
            // sign along their axis, and any other special view only needs a 3D view of the same
            // discipline.
            Func<ViewCandidate, bool> criterio = especial switch
            {
                VistaEspecial.ElevacionNorte => a => a.MatchesElevation(def, 0, 1),
                VistaEspecial.ElevacionSur => a => a.MatchesElevation(def, 0, -1),
                VistaEspecial.ElevacionEste => a => a.MatchesElevation(def, 1, 0),
                VistaEspecial.ElevacionOeste => a => a.MatchesElevation(def, -1, 0),
                VistaEspecial.CorteLongitudinal => a => a.MatchesSection(def,
                    largoEnX ? 0 : 1, largoEnX ? 1 : 0),
                VistaEspecial.CorteTransversal => a => a.MatchesSection(def,
                    largoEnX ? 1 : 0, largoEnX ? 0 : 1),
                _ => a => a.MatchesSpecialty(def)
            };

            // Views whose name starts with the excluded prefix are dropped before the criterion.
            // Level 0 turns off the level bonus, so name, sheet placement and template decide the
            // score.
            ViewCandidate igual = existentes
                .Where(a => !a.Nombre.StartsWith(StringTable.CachedStringAt7200(), StringComparison.Ordinal) && criterio(a))
                .OrderByDescending(v => v.ScoreForPlan(0, clave))
                .FirstOrDefault();

            VistaPropuesta vista = new VistaPropuesta
            {
                Clave = clave + StringTable.GetString459() + especial,
                Plantilla = clave,
                Especialidad = def.Especialidad,
                Nombre = NombresDelJuego.NombreEspecial(especial, def.Especialidad),
                Titulo = NombresDelJuego.TituloEspecial(especial, def.Especialidad),
                Especial = especial,
                Orden = orden
            };
            AplicarEstado(vista, igual);
            plan.Vistas.Add(vista);
        }

        /// <summary>
        /// With no match the proposal is new and selected. Otherwise it records the matched view's
        /// name and id and is left unselected, so the existing view is reused.
        /// </summary>
        private static void AplicarEstado(VistaPropuesta vista, ViewCandidate? igual)
        {
            if (igual == null)
            {
                vista.Estado = EstadoPropuesta.Nueva;
                vista.Seleccionada = true;
            }
            else
            {
                vista.Estado = EstadoPropuesta.Existe;
                vista.Existente = igual.Nombre;
                vista.ExistenteId = igual.Id;
                vista.Seleccionada = false;
            }
        }

        /// <summary>Lee cada vista imprimible del modelo sin tocarla.</summary>
        private static List<ViewCandidate> CollectExistingViews(Document doc)
        {
            List<ViewCandidate> lista = new List<ViewCandidate>();
            // Ids of views placed on sheets through viewports, gathered once so each candidate is
            // flagged by a set lookup.
            HashSet<long> laminadas = new HashSet<long>(
                new FilteredElementCollector(doc).OfClass(typeof(Viewport)).Cast<Viewport>()
                    .Select(v => ModelExtensions.ElementIdToLong(v.ViewId)));

            foreach (View vista in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
            {
                // A failure while reading one view is logged and skips only that view.
                try
                {
                    if (vista.IsTemplate || !vista.CanBePrinted) continue;
                    // A view with a primary view is a dependent copy of another view and is not
                    // offered as a match.
                    if (vista.GetPrimaryViewId() != ElementId.InvalidElementId) continue; // recortada de otra
                    if (IsExcludedView(vista)) continue;

                    // Discipline defaults to 1 when the parameter is missing or empty; matching
                    // compares it with the template's Especialidad as an integer.
                    int disciplina = 1;
                    Parameter? pDis = vista.get_Parameter((BuiltInParameter)(-1005163));
                    if (pDis != null && pDis.HasValue) disciplina = pDis.AsInteger();

                    ViewCandidate candidata = new ViewCandidate
                    {
                        Id = ModelExtensions.ElementIdToLong(vista.Id),
                        Nombre = vista.Name,
                        Tipo = vista.ViewType,
                        Disciplina = disciplina,
                        EnLamina = laminadas.Contains(ModelExtensions.ElementIdToLong(vista.Id)),
                        ConPlantilla = vista.ViewTemplateId != ElementId.InvalidElementId
                    };

                    // Only plan views with a generating level get NivelId; all other views keep 0.
                    if (vista is ViewPlan planta && planta.GenLevel != null)
                        candidata.NivelId = ModelExtensions.ElementIdToLong(planta.GenLevel.Id);
                    // If reading the direction fails, the candidate keeps a zero direction. That
                    // gives a dot product of 0, so it fails every elevation and section test.
                    try
                    {
                        XYZ dir = vista.ViewDirection;
                        candidata.DirX = dir.X;
                        candidata.DirY = dir.Y;
                        candidata.DirZ = dir.Z;
                    }
                    catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString460(), ex); }

                    lista.Add(candidata);
                }
                catch (Exception ex) { ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString461(), ex); }
            }
            return lista;
        }

        /// <summary>
        /// Plantas, detalles y secciones con el parámetro de vista padre lleno no cuentan como
        /// vistas propias; las secciones nunca se excluyen.
        /// </summary>
        internal static bool IsExcludedView(View vista)
        {
            // Only floor, engineering, ceiling, detail and section views are checked for the
            // parent value; any other view type is never excluded.
            bool candidata = vista.ViewType == ViewType.FloorPlan
                          || vista.ViewType == ViewType.EngineeringPlan
                          || vista.ViewType == ViewType.CeilingPlan
                          || vista.ViewType == ViewType.Detail
                          || vista.ViewType == ViewType.Section;
            if (!candidata) return false;
            Parameter? pPadre = vista.get_Parameter((BuiltInParameter)(-1006612));
            if (pPadre == null || !pPadre.HasValue) return false;
            string? valor = pPadre.AsString();
            // A filled, non-blank value excludes the view, except for sections, which are kept
            // even though they passed the type test.
            return !string.IsNullOrWhiteSpace(valor) && vista.ViewType != ViewType.Section;
        }

        /// <summary>Cuenta, nivel a nivel, habitaciones, puertas, muros, losas, cielos, cimentación y vigas.</summary>
        private static Dictionary<long, SenalesDeNivel> CollectLevelSignals(Document doc)
        {
            // The struct holds only a dictionary reference, and AddSignal takes it by ref, so
            // every call adds to the same dictionary.
            SignalAccumulator s;
            s.senales = new Dictionary<long, SenalesDeNivel>();

            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_Rooms))
            {
                // Rooms with area zero or less add no signal.
                if (elemento is SpatialElement espacio && espacio.Area > 0)
                    AddSignal(espacio.LevelId, SenalNivel.Habitaciones, ref s);
            }

            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_Doors))
                AddSignal(elemento.LevelId, SenalNivel.Puertas, ref s);

            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_Walls))
            {
                if (elemento is not Wall muro) continue;
                // Walls whose type name carries the exclusion prefix add no signal.
                if (HasTypeWithPrefix(doc, muro)) continue;

                // Walls count on the level from the same parameter that wall foundations read
                // below, not on LevelId; a missing parameter gives null, which AddSignal ignores.
                AddSignal(muro.get_Parameter((BuiltInParameter)(-1001107))?.AsElementId(),
                    SenalNivel.MurosArquitectura, ref s);
            }

            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_Floors))
            {
                if (elemento is not Floor firmeza) continue;
                if (HasTypeWithPrefix(doc, firmeza)) continue;

                // A floor whose parameter reads 1 counts under LosasEstructurales; any other value or a
                // missing parameter counts under SuelosArquitectura.
                bool cubierta = firmeza.get_Parameter((BuiltInParameter)(-1001954))?.AsInteger() == 1;
                AddSignal(firmeza.LevelId, cubierta ? SenalNivel.LosasEstructurales : SenalNivel.SuelosArquitectura, ref s);
            }

            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_Ceilings))
                AddSignal(elemento.LevelId, SenalNivel.Cielos, ref s);

            // Foundations go through GetElementLevel because their own LevelId may be invalid.
            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_StructuralFoundation))
                AddSignal(GetElementLevel(doc, elemento), SenalNivel.Cimentacion, ref s);

            foreach (Element elemento in CollectElementsByCategory(doc, BuiltInCategory.OST_StructuralFraming))
            {
                // Framing uses the level from that parameter when present, falling back to
                // LevelId.
                ElementId? nivel = elemento.get_Parameter((BuiltInParameter)(-1001383))?.AsElementId()
                                   ?? elemento.LevelId;
                AddSignal(nivel, SenalNivel.Vigas, ref s);
            }

            return s.senales;
        }

        private struct SignalAccumulator
        {
            public Dictionary<long, SenalesDeNivel> senales;
        }

        /// <summary>Suma una unidad de la señal en el nivel indicado.</summary>
        private static void AddSignal(ElementId? nivel, SenalNivel clase, ref SignalAccumulator s)
        {
            // Null or invalid ids are dropped, so elements without a resolvable level add nothing.
            if (nivel == null || nivel == ElementId.InvalidElementId) return;
            long id = ModelExtensions.ElementIdToLong(nivel);
            // A level's signal set is created on first use and added to by later calls.
            if (!s.senales.TryGetValue(id, out SenalesDeNivel? señal))
                s.senales[id] = señal = new SenalesDeNivel();
            señal.Sumar(clase, 1);
        }

        /// <summary>Indica si el tipo del elemento lleva el prefijo de exclusión.</summary>
        internal static bool HasTypeWithPrefix(Document doc, Element el)
        {
            // An element whose type cannot be found is never excluded.
            Element? tipo = doc.GetElement(el.GetTypeId());
            return tipo != null && tipo.Name.StartsWith(StringTable.GetString462(),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Nivel al que pertenece un elemento estructural.</summary>
        internal static ElementId GetElementLevel(Document doc, Element elemento)
        {
            // Lookup order is own LevelId, then the three parameters in listed order, then a wall
            // foundation's wall level; the first valid id wins.
            if (elemento.LevelId != null && elemento.LevelId != ElementId.InvalidElementId)
                return elemento.LevelId;

            // Un elemento sin nivel propio se cuelga del que dice su parámetro de restricción.
            foreach (BuiltInParameter bip in new[] { (BuiltInParameter)(-1001352), (BuiltInParameter)(-1002062), (BuiltInParameter)(-1001383) })
            {
                Parameter? p = elemento.get_Parameter(bip);
                // Only parameters that store an element id are read; others are skipped.
                if (p != null && p.StorageType == StorageType.ElementId)
                {
                    ElementId id = p.AsElementId();
                    if (id != null && id != ElementId.InvalidElementId) return id;
                }
            }

            // Una zapata corrida toma el nivel base de su muro.
            if (elemento is WallFoundation zapata && doc.GetElement(zapata.WallId) is Wall muro)
                return muro.get_Parameter((BuiltInParameter)(-1001107))?.AsElementId()
                       ?? ElementId.InvalidElementId;

            // An invalid id makes AddSignal ignore the element; GetFoundationBottom tests the
            // floor against that id's numeric value instead.
            return ElementId.InvalidElementId;
        }

        /// <summary>Agrupa los tipos de sistema de tubería del modelo según su nombre y clasificación.</summary>
        private static void ClassifyPipingSystems(Document doc, PlanDelJuego plan)
        {
            foreach (PipingSystemType tipo in new FilteredElementCollector(doc).OfClass(typeof(PipingSystemType)).Cast<PipingSystemType>())
            {
                // The group comes from the type name and the text of its classification enum;
                // types placed in Otro are not recorded.
                PipeSystem grupo = ViewTemplateCatalog.ClassifyPipeSystem(tipo.Name, tipo.SystemClassification.ToString());
                if (grupo == PipeSystem.Otro) continue;

                if (!plan.SistemasDeTuberia.TryGetValue(grupo, out List<long>? ids))
                    plan.SistemasDeTuberia[grupo] = ids = new List<long>();
                ids.Add(ModelExtensions.ElementIdToLong(tipo.Id));
            }
        }

        /// <summary>Cuenta los aparatos y las tuberías que hay en cada piso, por instalación.</summary>
        private static Dictionary<Piso, FixtureCounts> CountFixturesByFloor(Document doc, PlanDelJuego plan)
        {
            Dictionary<Piso, FixtureCounts> conteo = new Dictionary<Piso, FixtureCounts>();

            // Inverts the group lists into a lookup from system type id to group; an id listed
            // under two groups keeps the last one enumerated.
            Dictionary<long, PipeSystem> grupoDeSistema = new Dictionary<long, PipeSystem>();
            foreach (KeyValuePair<PipeSystem, List<long>> grupo in plan.SistemasDeTuberia)
            {
                foreach (long tipo in grupo.Value) grupoDeSistema[tipo] = grupo.Key;
            }

            // Finds the counter of the floor holding the element's mid elevation, creating it on
            // first use. Elements without an elevation, or outside every floor, return null and
            // are not counted.
            FixtureCounts? FindFixtureCounts(Element el)
            {
                double? cota = GetMidElevation(el);
                if (cota == null) return null;

                Piso? piso = PisosDelEdificio.PisoDeCota(plan.Pisos, cota.Value);
                if (piso == null) return null;

                if (!conteo.TryGetValue(piso, out FixtureCounts? k)) conteo[piso] = k = new FixtureCounts();
                return k;
            }

            void ForEachCategory(BuiltInCategory bic, Action<FixtureCounts, Element> accion)
            {
                foreach (Element el in CollectElementsByCategory(doc, bic))
                {
                    FixtureCounts? k = FindFixtureCounts(el);
                    if (k != null) accion(k, el);
                }
            }

            void CountPipeSystem(FixtureCounts k, Element el)
            {
                // An unreadable parameter, or a system type missing from the lookup, counts the
                // pipe under TuberiaSinSistema; types grouped as Otro were never added, so they
                // land there too.
                ElementId? tipo = el.get_Parameter((BuiltInParameter)(-1140334))?.AsElementId();
                if (tipo != null && grupoDeSistema.TryGetValue(ModelExtensions.ElementIdToLong(tipo), out PipeSystem g))
                {
                    // A pipe whose group is neither water/fire nor drainage/vent adds to no count.
                    if (ViewTemplateCatalog.IsWaterOrFireLine(g)) k.Agua++;
                    else if (ViewTemplateCatalog.IsDrainageOrVentLine(g)) k.Desague++;
                }
                else k.TuberiaSinSistema++;
            }

            // Lighting fixtures and lighting devices both add to Alumbrado; electrical fixtures
            // add to Tomas and electrical equipment to Tableros.
            ForEachCategory(BuiltInCategory.OST_LightingFixtures, (k, _) => k.Alumbrado++);
            ForEachCategory(BuiltInCategory.OST_LightingDevices, (k, _) => k.Alumbrado++);
            ForEachCategory(BuiltInCategory.OST_ElectricalFixtures, (k, _) => k.Tomas++);
            ForEachCategory(BuiltInCategory.OST_ElectricalEquipment, (k, _) => k.Tableros++);
            // All six device categories add to the same Comunicaciones count.
            foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_DataDevices, BuiltInCategory.OST_CommunicationDevices,
                                                    BuiltInCategory.OST_TelephoneDevices, BuiltInCategory.OST_SecurityDevices,
                                                    BuiltInCategory.OST_FireAlarmDevices, BuiltInCategory.OST_NurseCallDevices })
                ForEachCategory(bic, (k, _) => k.Comunicaciones++);
            ForEachCategory(BuiltInCategory.OST_PlumbingFixtures, (k, _) => k.Aparatos++);
            ForEachCategory(BuiltInCategory.OST_PipeCurves, CountPipeSystem);
            // Ducts, duct terminals and flexible ducts all add to Clima.
            foreach (BuiltInCategory bic in new[] { BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctTerminal,
                                                    BuiltInCategory.OST_FlexDuctCurves })
                ForEachCategory(bic, (k, _) => k.Clima++);

            return conteo;
        }

        /// <summary>Cota z del elemento, en metros, o <c>null</c> si no puede decirse.</summary>
        private static double? GetMidElevation(Element el)
        {
            // En un tramo de tubería manda el punto medio de su curva.
            if (el.Location is LocationCurve curva && curva.Curve != null)
                return (double)UnitConversion2.ToMeters(curva.Curve.Evaluate(0.5, true).Z);

            // Without a location curve, the middle of the bounding box height is used: a box with
            // Z from 2.8 to 3.2 in model units gives 3.0 before conversion.
            BoundingBoxXYZ? caja = el.get_BoundingBox(null);
            if (caja != null) return (double)UnitConversion2.ToMeters((caja.Min.Z + caja.Max.Z) / 2.0);

            // A location point is used only when the element has no bounding box.
            if (el.Location is LocationPoint punto) return (double)UnitConversion2.ToMeters(punto.Point.Z);
            return null;
        }

        /// <summary>
        /// Cota de la cara inferior de la cimentación del piso, en metros, o
        /// <c>null</c> si no hay cimentación que consultar.
        /// </summary>
        private static double? GetFoundationBottom(Document doc, Piso piso)
        {
            // double.MaxValue marks "nothing found"; the lowest box bottom among this floor's
            // foundations replaces it.
            double cota = double.MaxValue;
            foreach (Element el in CollectElementsByCategory(doc, BuiltInCategory.OST_StructuralFoundation))
            {
                BoundingBoxXYZ? caja = el.get_BoundingBox(null);
                if (caja == null) continue;
                // Foundations are assigned to floors through the same level lookup used for the
                // signals.
                if (!piso.Contiene(ModelExtensions.ElementIdToLong(GetElementLevel(doc, el))))
                    continue;
                cota = Math.Min(cota, caja.Min.Z);
            }
            // The minimum is kept in model units and converted to meters only once, at the end.
            return cota == double.MaxValue ? (double?)null : UnitConversion2.ToMeters(cota);
        }

        /// <summary>Peralte máximo de las vigas de un nivel, en metros, limitado a 1,5 m.</summary>
        private static double? GetBeamDepth(Document doc, long idNivel)
        {
            // Starting at zero, the loop keeps the tallest framing bounding box on the level.
            double cota = 0;
            foreach (Element el in CollectElementsByCategory(doc, BuiltInCategory.OST_StructuralFraming))
            {
                // Same level lookup as the framing signal, so the beams measured here are those
                // counted on this level.
                ElementId? a = el.get_Parameter((BuiltInParameter)(-1001383))?.AsElementId() ?? el.LevelId;
                if (a == null || ModelExtensions.ElementIdToLong(a) != idNivel) continue;

                BoundingBoxXYZ? caja = el.get_BoundingBox(null);
                if (caja == null) continue;
                cota = Math.Max(cota, UnitConversion2.ToMeters(caja.Max.Z - caja.Min.Z));
            }
            // Depths of 0.05 m or less give null, larger ones are capped: 2.0 m becomes 1.5 m
            // while 0.6 m stays 0.6 m.
            return cota > 0.05 ? Math.Min(cota, 1.5) : (double?)null;
        }

        /// <summary>Elementos de una categoría que pasan el filtro de diseño principal.</summary>
        internal static IEnumerable<Element> CollectElementsByCategory(Document doc, BuiltInCategory bic)
        {
            // As an iterator, the collector runs on first enumeration, not at the call. A
            // collector error is logged and ends the sequence with no elements.
            IList<Element> todas;
            try
            {
                todas = new FilteredElementCollector(doc)
                    .OfCategory(bic).WhereElementIsNotElementType().ToElements();
            }
            catch (Exception ex)
            {
                ErrorLogger.LogException(StringTable.DecodedString269(), StringTable.GetString7825(), ex);
                yield break;
            }

            foreach (Element e in todas)
            {
                // Only elements that pass IsPrimaryDesignElement are yielded.
                if (ElementFilter2.IsPrimaryDesignElement(e)) yield return e;
            }
        }

        /// <summary>Caja del edificio, para el diagnóstico y el volumen 3D. Sin geometría no hay caja.</summary>
        private static CajaEdificio? ComputeBuildingBox(Document doc)
        {
            // Bounds start at opposite extremes so the first box sets them; hay records whether
            // any box was seen.
            double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
            double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
            bool hay = false;

            BuiltInCategory[] categorias =
            {
                BuiltInCategory.OST_Walls, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Roofs,
                BuiltInCategory.OST_StructuralColumns, BuiltInCategory.OST_StructuralFraming,
                BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Stairs
            };

            foreach (BuiltInCategory bic in categorias)
            {
                foreach (Element el in CollectElementsByCategory(doc, bic))
                {
                    BoundingBoxXYZ? caja = el.get_BoundingBox(null);
                    if (caja == null) continue;
                    hay = true;
                    minX = Math.Min(minX, caja.Min.X); minY = Math.Min(minY, caja.Min.Y); minZ = Math.Min(minZ, caja.Min.Z);
                    maxX = Math.Max(maxX, caja.Max.X); maxY = Math.Max(maxY, caja.Max.Y); maxZ = Math.Max(maxZ, caja.Max.Z);
                }
            }

            if (!hay) return null;
            // Bounds are converted to meters and passed as minimum X, Y, Z, then maximum X, Y, Z.
            return new CajaEdificio(UnitConversion2.ToMeters(minX), UnitConversion2.ToMeters(minY), UnitConversion2.ToMeters(minZ),
                UnitConversion2.ToMeters(maxX), UnitConversion2.ToMeters(maxY), UnitConversion2.ToMeters(maxZ));
        }

        /// <summary>
        /// Per-floor counters filled by CountFixturesByFloor and compared with MinimoMep in
        /// BuildSheetPlan.
        /// </summary>
        private sealed class FixtureCounts
        {
            public int Alumbrado, Tomas, Comunicaciones, Tableros, Aparatos, Agua, Desague, TuberiaSinSistema, Clima;
        }

        /// <summary>Una vista de Revit, en la forma en que las compara el juego.</summary>
        private sealed class ViewCandidate
        {
            public long Id;
            public string Nombre = string.Empty;
            public ViewType Tipo;
            public int Disciplina;
            /// <summary>
            /// Generating level id for plan views; 0 for every other view.
            /// </summary>
            public long NivelId;
            /// <summary>
            /// View direction components; all zero when the direction could not be read.
            /// </summary>
            public double DirX, DirY, DirZ;
            public bool EnLamina;
            public bool ConPlantilla;

            /// <summary>
            /// Adds 4 for the same level, 4 when the name mentions the key, 2 when on a sheet and 1
            /// with a template. A same-level, matching-name view on a sheet without a template
            /// scores 10. Passing 0 as the level skips the level bonus.
            /// </summary>
            public int ScoreForPlan(long nivel, PlanPurpose clave)
            {
                int p = 0;
                if (nivel != 0 && NivelId == nivel) p += 4;
                if (NombresDelJuego.MencionaPropio(clave, Nombre)) p += 4;
                if (EnLamina) p += 2;
                if (ConPlantilla) p += 1;
                return p;
            }

            /// <summary>
            /// A plan matches only when its level is in the group, its discipline equals the
            /// template's, its view type fits the template family and its name covers the key's MEP
            /// purpose. Families other than plan, roof and ceiling never match.
            /// </summary>
            public bool MatchesPlanView(ViewTemplate def, IList<long> grupo)
            {
                if (!grupo.Contains(NivelId)) return false;
                if (Disciplina != (int)def.Especialidad) return false;
                switch (def.Familia)
                {
                    case FamilyKind.Plano:
                    case FamilyKind.Cubierta:
                        if (Tipo != ViewType.FloorPlan && Tipo != ViewType.EngineeringPlan) return false;
                        break;
                    case FamilyKind.CieloRaso:
                        if (Tipo != ViewType.CeilingPlan) return false;
                        break;
                    default:
                        return false;
                }
                return NombresDelJuego.CubrePropositoMep(def.Clave, Nombre);
            }

            /// <summary>
            /// The direction must be nearly horizontal, with Z magnitude under 0.2, and its dot
            /// product with the signed axis must exceed 0.95. Direction (0, 0.98, 0) matches north
            /// (0, 1) but not south (0, -1).
            /// </summary>
            public bool MatchesElevation(ViewTemplate def, double nx, double ny) =>
                Tipo == ViewType.Elevation && Disciplina == (int)def.Especialidad
                && Math.Abs(DirZ) < 0.2 && DirX * nx + DirY * ny > 0.95;

            /// <summary>
            /// The absolute dot product lets directions (0, 1) and (0, -1) both match the axis (0,
            /// 1).
            /// </summary>
            public bool MatchesSection(ViewTemplate def, double ax, double ay) =>
                Tipo == ViewType.Section && Disciplina == (int)def.Especialidad
                && Math.Abs(DirZ) < 0.2 && Math.Abs(DirX * ax + DirY * ay) > 0.95;

            /// <summary>
            /// Any 3D view of the template's discipline matches, whatever its direction.
            /// </summary>
            public bool MatchesSpecialty(ViewTemplate def) =>
                Tipo == ViewType.ThreeD && Disciplina == (int)def.Especialidad;
        }
    }
}
