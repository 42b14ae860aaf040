/*
 * Classifies a picked set of structural elements, plans reinforcement for each class from saved
 * preferences, and places it after the user confirms. Execute asks for a selection filtered by
 * ClaseDe, groups the unique elements by class, and runs each Fase's Planear delegate under a busy
 * overlay. Planear builds Unidad objects, each holding its pieces and a deferred Generar closure.
 * Planning only reads the model and fills each Fase's Resumen, which feeds the confirmation text
 * from Propuesta. Ejecutar then runs one phase's closures inside one transaction, in the order
 * Fases lists them, and collects a result line plus warnings for the final report. The static
 * ClasesLeidas cache and the shared Contexto are the state that ties selection, planning and
 * generation together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using RalnoVan.UI.Views;
using RebarPlacement;
using BeamSelectionFilter = RalnoVan.Helpers.BeamSelectionFilter;

namespace RalnoVan.Commands.GenerateRebar
{
    /// <summary>
    /// Armado automático: con una sola selección arma lo que reconoce su forma y cuenta
    /// lo demás. Agrupa por tipo y pide confirmación antes de tocar el modelo.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public sealed class CmdArmadoAutomatico : IExternalCommand
    {
        /// <summary>
        /// Caps how many distinct proposal lines each phase shows in the confirmation. With 9
        /// distinct lines, the 6 most frequent appear and one extra line reports the remaining 3.
        /// </summary>
        private const int MaxLineas = 6;
        /// <summary>
        /// Caps the warnings listed in both the confirmation and the final report. The report adds
        /// a line counting the overflow; the confirmation just drops the rest.
        /// </summary>
        private const int MaxAvisos = 8;

        /// <summary>
        /// Filter instances shared by every classification. Clasificar only calls their
        /// AllowElement, so one instance serves all elements.
        /// </summary>
        private static readonly RectangularColumnFilter EsColumna = new();
        private static readonly CircularColumnFilter EsCircular = new();
        private static readonly BeamSelectionFilter EsViga = new();

        // La clase se lee una vez por elemento y se recuerda: el filtro de selección y el
        // agrupado preguntan por los mismos elementos.
        private static readonly Dictionary<long, Clase> ClasesLeidas = new Dictionary<long, Clase>();

        /// <summary>
        /// Kind of piece as decided by Clasificar. Each Fase handles exactly one value, while
        /// Ninguna and SinForma have no phase.
        /// </summary>
        private enum Clase
        {
            /// <summary>
            /// Anything not recognised. PiezaArmableFilter rejects it, and if such an element still
            /// reaches grouping it matches no phase and is neither planned nor counted.
            /// </summary>
            Ninguna,
            Columna,
            ColumnaCircular,
            ColumnaL,
            ColumnaT,
            /// <summary>
            /// Columns that pass the rectangular filter but whose section reads as
            /// TipoDeSeccion.Otra. They are never planned, but their count is added to the
            /// unreinforced total shown to the user.
            /// </summary>
            SinForma,
            Viga,
            Zapata,
            Pilote,
            Losa,
            Muro,
            Placa,
            Escalera
        }

        /// <summary>Lo que se le puede pedir al usuario. Solo lo que se reconoce.</summary>
        private sealed class PiezaArmableFilter : ISelectionFilter
        {
            /// <summary>
            /// When picking uses this filter, each element it is asked about is classified and
            /// cached, so grouping later reads the cached class instead of classifying again.
            /// </summary>
            public bool AllowElement(Element elem) => ClaseDe(elem) != Clase.Ninguna;

            /// <summary>
            /// Rejecting every reference limits the pick to whole elements, never faces or edges.
            /// </summary>
            public bool AllowReference(Reference reference, XYZ position) => false;
        }

        /// <summary>
        /// Returns the cached class, or classifies the element and stores the answer. Elements with
        /// no category get Ninguna without being cached. Keys are numeric element ids, which only
        /// identify elements within one document, so Execute clears the cache before each pick.
        /// </summary>
        private static Clase ClaseDe(Element? e)
        {
            if (e?.Category is null) return Clase.Ninguna;

            long id = e.Id.Valor();
            return ClasesLeidas.TryGetValue(id, out var hecho) ? hecho : ClasesLeidas[id] = Clasificar(e);
        }

        /// <summary>
        /// Decides the class from the element's runtime type, its category and its geometry. Any
        /// exception while reading is logged and turns into Ninguna, which ClaseDe then caches like
        /// any other answer.
        /// </summary>
        private static Clase Clasificar(Element e)
        {
            try
            {
                // Stairs are tested by type before the category switch, so a stair element is
                // never classified by its category.
                if (e is Stairs or StairsRun or StairsLanding) return Clase.Escalera;

                switch ((BuiltInCategory)e.Category!.Id.Valor())
                {
                    case BuiltInCategory.OST_StructuralColumns:
                        // The circular filter is asked first; a column that passes it never
                        // reaches the section reading below.
                        if (EsCircular.AllowElement(e)) return Clase.ColumnaCircular;
                        if (!EsColumna.AllowElement(e)) return Clase.Ninguna;
                        // A null section, or any section type other than L, T or Otra, falls to
                        // the default arm and yields a plain Columna.
                        var forma = Lectura.Seccion(e)?.Tipo;
                        return forma switch
                        {
                            TipoDeSeccion.L => Clase.ColumnaL,
                            TipoDeSeccion.T => Clase.ColumnaT,
                            TipoDeSeccion.Otra => Clase.SinForma,
                            _ => Clase.Columna
                        };
                    case BuiltInCategory.OST_StructuralFraming:
                        return EsViga.AllowElement(e) ? Clase.Viga : Clase.Ninguna;
                    case BuiltInCategory.OST_Walls:
                        // Un muro cortina no se arma; el resto, solo si está marcado como estructural.
                        if (e is not Wall wall || wall.CurtainGrid != null || !Marcado(e, BuiltInParameter.WALL_STRUCTURAL_SIGNIFICANT))
                            return Clase.Ninguna;
                        // Only the Shear and Combined usages count as structural for the plate
                        // decision. Criterios.EsPlaca also receives the wall type name, which may
                        // be null.
                        var uso = wall.StructuralUsage;
                        bool estructural = uso is StructuralWallUsage.Shear or StructuralWallUsage.Combined;
                        return Criterios.EsPlaca(estructural, wall.WallType?.Name) ? Clase.Placa : Clase.Muro;
                    case BuiltInCategory.OST_Floors:
                        // Floors in this category need the structural flag to become slabs.
                        return e is Floor && Marcado(e, BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL)
                            ? Clase.Losa
                            : Clase.Ninguna;
                    case BuiltInCategory.OST_StructuralFoundation:
                        // A Floor placed in the structural foundation category becomes a Losa
                        // without any flag check and is reinforced by the slab phase.
                        if (e is Floor) return Clase.Losa;
                        if (e is not FamilyInstance piezaFund) return Clase.Ninguna;
                        // Por forma, no por nombre: se compara el alto con el ancho en planta.
                        var caja = piezaFund.get_BoundingBox(null);
                        // Height is the Z extent and plan width is the larger of the X and Y
                        // extents. A 1 × 3 footprint that is 12 high passes height 12 and width 3
                        // to Criterios.EsPilote. A missing bounding box makes the element a
                        // Zapata.
                        return caja is not null && Criterios.EsPilote(caja.Max.Z - caja.Min.Z, Math.Max(caja.Max.X - caja.Min.X, caja.Max.Y - caja.Min.Y)) ? Clase.Pilote : Clase.Zapata;
                    default:
                        return Clase.Ninguna;
                }
            }
            catch (Exception ex)
            {
                Log.Debug($"CmdArmadoAutomatico.ClaseDe: {ex.GetType().Name}: {ex.Message}");
                return Clase.Ninguna;
            }
        }

        /// <summary>
        /// True only when the parameter exists and reads 1. A missing parameter gives a null
        /// comparison and therefore false.
        /// </summary>
        private static bool Marcado(Element e, BuiltInParameter parametro) => e.get_Parameter(parametro)?.AsInteger() == 1;

        /// <summary>Una unidad de trabajo: las piezas que una sola colocación arma.</summary>
        private sealed class Unidad
        {
            /// <summary>
            /// The pieces counted as armadas or fallidas when Generar runs. One unit may hold a
            /// single element or a whole run of columns, beams or plate walls.
            /// </summary>
            public List<Element> Piezas = new();
            /// <summary>
            /// Runs inside the phase transaction and reports whether anything was placed. The
            /// default placeholder reports failure.
            /// </summary>
            public Func<bool> Generar = () => false;
        }

        /// <summary>Resumen de un tipo, con lo que pasa a la propuesta.</summary>
        private sealed class Resumen
        {
            /// <summary>
            /// Pieces that could not get a valid configuration while planning. Execute sums these
            /// across all phases.
            /// </summary>
            public int SinArmado;
            /// <summary>
            /// Maps proposal text to piece count. It is filled through Contar, so identical
            /// proposals merge into one counted line.
            /// </summary>
            public Dictionary<string, int> Lineas = new();
            /// <summary>
            /// Warnings from inference. They are shown in the confirmation and again in the report,
            /// after duplicates are removed.
            /// </summary>
            public List<string> Avisos = new();
        }

        private sealed class Fase
        {
            public Clase Clase;
            /// <summary>
            /// Passed to ColocacionDeAcero and written in log lines. All four column classes share
            /// GrupoArmado.Columna.
            /// </summary>
            public GrupoArmado Grupo;
            /// <summary>
            /// Counts pieces over all units, so a continuous run of four columns counts as four
            /// pieces but one unit.
            /// </summary>
            public int Piezas => Unidades.Sum(u => u.Piezas.Count);
            public string Nombre = "";
            public string Transaccion = "";
            public List<Unidad> Unidades = new();
            public Resumen Resumen = new();
            /// <summary>
            /// Takes element ids and a Resumen to fill. Execute calls it once while planning, and
            /// Ejecutar may call it again with a fresh Resumen after the review removes pieces.
            /// </summary>
            public Func<List<ElementId>, Resumen, List<Unidad>> Planear = (_, _) => new List<Unidad>();
        }

        private sealed class Contexto
        {
            /// <summary>
            /// Set by Execute before any phase is built. The planning closures capture this context
            /// and reuse it during generation.
            /// </summary>
            public Document Doc = null!;
            /// <summary>
            /// Bar sizes read from the document. Execute stops before planning when this list is
            /// empty.
            /// </summary>
            public IReadOnlyList<BarSize> Barras = Array.Empty<BarSize>();
            public string Estribos = "";
            /// <summary>Avisos de lo generado. No cuentan piezas sin armado.</summary>
            public List<string> AvisosDeObra = new();
        }

        /// <summary>
        /// Drives the whole command: it checks the document and the service, then picks, groups,
        /// plans, confirms, executes each phase and reports. It returns Succeeded only when at
        /// least one phase placed something, and Cancelled for every early exit or refusal.
        /// Unexpected errors return Failed with the exception message.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uiDoc = commandData.Application.ActiveUIDocument;
            if (uiDoc?.Document is null)
            {
                EvvilinDialog.Show("RalnoVan", Lang.Get("Common_NoDocument"));
                return Result.Cancelled;
            }
            Document doc = uiDoc.Document;

            try
            {
                // When the service is inactive, the portal is shown once and the state is checked
                // again. Activating the service there lets the command continue.
                if (!App.IsServiceActive)
                {
                    App.ShowServicePortal();
                    if (!App.IsServiceActive) return Result.Cancelled;
                }

                // The cache is static and would otherwise keep classes from an earlier run or
                // another document that reuses the same ids.
                ClasesLeidas.Clear();
                var pickedRefs = SeleccionPrevia.Pedir(uiDoc, new PiezaArmableFilter(), Lang.Get("Auto_Sel"));
                if (pickedRefs.Count == 0) return Result.Cancelled;

                var ctx = new Contexto
                {
                    Doc = doc,
                    Barras = Lectura.Barras(doc),
                    Estribos = Lang.Get("Auto_Estribos")
                };
                // Without bar sizes no proposal can name a bar, so the command stops before
                // reading any element.
                if (ctx.Barras.Count == 0)
                {
                    EvvilinDialog.Show(Lang.Get("Auto_Titulo"), Lang.Get("Auto_SinBarras"));
                    return Result.Cancelled;
                }

                // Resolves the ids, drops elements that no longer exist, keeps one element per id,
                // then groups by the cached class. For example, picking the same beam twice plus
                // one footing gives {Viga: [beam], Zapata: [footing]}.
                var grupos = pickedRefs
                    .Select(r => doc.GetElement(r.ElementId)).Where(e => e is not null)
                    .GroupBy(e => e!.Id).Select(g => g.First())
                    .GroupBy(ClaseDe)
                    .ToDictionary(g => g.Key, g => g.Select(e => e!.Id).ToList());

                // El plan va bajo un velo con avance: sin él la ventana se queda en blanco mientras lee.
                List<Fase> fases;
                using (BusyOverlay.Show(Lang.Get("Busy_Working")))
                {
                    // The phases are built inside the overlay because Fases loads every preference
                    // set and creates the column generators.
                    fases = Fases(ctx);

                    foreach (var fase in fases)
                    {
                        // Classes with nothing selected keep an empty unit list and are later left
                        // out of the confirmation.
                        if (!grupos.TryGetValue(fase.Clase, out var ids) || ids.Count == 0) continue;
                        fase.Unidades = fase.Planear(ids, fase.Resumen);
                    }
                }

                // Lo que no se pudo armar y lo que no tiene forma reconocida se cuentan juntos.
                int enBlanco = fases.Sum(f => f.Resumen.SinArmado) + (grupos.TryGetValue(Clase.SinForma, out var sinForma) ? sinForma.Count : 0);

                // Solo los tipos con trabajo se nombran.
                var conTrabajo = fases.Where(f => f.Unidades.Count > 0).ToList();
                // When every phase came out empty, the user only sees the unreinforced count,
                // possibly zero, and the model is untouched.
                if (conTrabajo.Count == 0)
                {
                    EvvilinDialog.Show(Lang.Get("Auto_Titulo"), string.Format(Lang.Get("Auto_SinArmado"), enBlanco));
                    return Result.Cancelled;
                }

                // Declining here returns before any transaction starts, so planning leaves no
                // trace in the model.
                if (!EvvilinDialog.Confirm(Lang.Get("Auto_Titulo"), Propuesta(conTrabajo, enBlanco), Lang.Get("Btn_Generate"), Lang.Get("Btn_Cancel")))
                    return Result.Cancelled;

                var informe = new List<string>();
                bool algoArmado = false;
                // The non-short-circuit |= makes every phase run even after one has succeeded.
                // Each Ejecutar closes its own transaction independently of the others.
                foreach (var fase in conTrabajo)
                    algoArmado |= Ejecutar(doc, fase, informe);

                // The report is skipped only when no phase added a line, which happens when every
                // review in Ejecutar refused.
                if (informe.Count > 0)
                {
                    // Unreinforced pieces are added only when there is a report to show.
                    if (enBlanco > 0) informe.Add(string.Format(Lang.Get("Auto_SinArmado"), enBlanco));

                    // Los avisos van juntos y sin repetir.
                    var avisos = conTrabajo.SelectMany(f => f.Resumen.Avisos).Concat(ctx.AvisosDeObra).Distinct().ToList();
                    // Warnings include both planning warnings and those gathered by the Generar
                    // closures in ctx.AvisosDeObra. With 11 distinct warnings, 8 are listed and a
                    // final line reports 3 more.
                    informe.AddRange(avisos.Take(MaxAvisos).Select(a => "  - " + a));
                    if (avisos.Count > MaxAvisos) informe.Add("  - " + string.Format(Lang.Get("Acero_YMas"), avisos.Count - MaxAvisos));

                    EvvilinDialog.Show(Lang.Get("Auto_Titulo"), string.Join("\n", informe));
                }

                // Success depends only on some phase reporting placed pieces. Phases that closed
                // with zero pieces placed still lead to Cancelled.
                return algoArmado ? Result.Succeeded : Result.Cancelled;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                // Raised when the user aborts the pick; it is treated as a plain cancel rather
                // than an error.
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and its message goes back to Revit through the ref
                // parameter.
                Log.Error("CmdArmadoAutomatico failed", ex);
                message = ex.Message;
                return Result.Failed;
            }
        }

        /// <summary>
        /// Las fases, una por tipo, con las preferencias guardadas de cada uno.
        /// </summary>
        private static List<Fase> Fases(Contexto ctx)
        {
            var doc = ctx.Doc;

            // Las preferencias se cargan una vez para todos los tipos.
            var prefColumna = EvvilinSettings.Load<ColumnRebarConfig>();
            var prefCircular = EvvilinSettings.Load<RoundColumnRebarConfig>();
            var prefViga = EvvilinSettings.Load<BeamRebarConfig>();
            var prefZapata = EvvilinSettings.Load<FootingRebarConfig>();
            var prefLosa = EvvilinSettings.Load<SlabRebarConfig>();
            var prefMuro = EvvilinSettings.Load<WallRebarConfig>();
            var prefL = EvvilinSettings.Load<LColumnRebarConfig>();
            var prefT = EvvilinSettings.Load<TColumnRebarConfig>();
            var prefPlaca = EvvilinSettings.Load<PlacaRebarConfig>();
            var prefPilote = EvvilinSettings.Load<BorePileRebarConfig>();
            var prefEscalera = EvvilinSettings.Load<StairStraightConfig>();

            // Column generators are created once and shared by every closure of their phase,
            // including closures built again if Ejecutar re-plans.
            var genColumna = new ColumnRebarGenerator(doc);
            var genCircular = new RoundColumnRebarGenerator(doc);
            var genL = new LColumnRebarGenerator(doc);
            var genT = new TColumnRebarGenerator(doc);

            // The adjustment for rectangular columns: their data is used exactly as read.
            static void sinAjuste(Element _, FormaDeRefuerzo __) { }
            // La sección de la columna, si se reconoce, pasa a los datos del armado.
            void conForma(Element columna, FormaDeRefuerzo datos)
            {
                // Used for L and T columns so the recognised profile reaches the inference. A
                // column whose section cannot be read keeps its data unchanged.
                var perfil = Lectura.Seccion(columna);
                if (perfil is not null) Lectura.AplicarSeccion(datos, perfil);
            }

            // Copies only the steel choices (cover, main bars, stirrups, spacing, start hook) and
            // leaves other fields of destino, such as IsTopColumn, as they are. PlanearColumnas
            // uses these copies to give a continuous run the steel of its own section.
            static void copiarColumna(ColumnRebarConfig destino, ColumnRebarConfig origen)
            {
                destino.Cover = origen.Cover;
                destino.MainBarType = origen.MainBarType;
                destino.NumberOfBars = origen.NumberOfBars;
                destino.StirrupBarType = origen.StirrupBarType;
                destino.StirrupSpacing = origen.StirrupSpacing;
                destino.UseStartHook = origen.UseStartHook;
                destino.StartHookMm = origen.StartHookMm;
            }
            // Same as copiarColumna, but copies SpiralBarType in place of the stirrup bar type.
            static void copiarCircular(RoundColumnRebarConfig destino, RoundColumnRebarConfig origen)
            {
                destino.Cover = origen.Cover;
                destino.MainBarType = origen.MainBarType;
                destino.NumberOfBars = origen.NumberOfBars;
                destino.SpiralBarType = origen.SpiralBarType;
                destino.StirrupSpacing = origen.StirrupSpacing;
                destino.UseStartHook = origen.UseStartHook;
                destino.StartHookMm = origen.StartHookMm;
            }
            // The L and T copies mirror copiarColumna field by field for their own config types.
            static void copiarL(LColumnRebarConfig destino, LColumnRebarConfig origen)
            {
                destino.Cover = origen.Cover;
                destino.MainBarType = origen.MainBarType;
                destino.NumberOfBars = origen.NumberOfBars;
                destino.StirrupBarType = origen.StirrupBarType;
                destino.StirrupSpacing = origen.StirrupSpacing;
                destino.UseStartHook = origen.UseStartHook;
                destino.StartHookMm = origen.StartHookMm;
            }
            static void copiarT(TColumnRebarConfig destino, TColumnRebarConfig origen)
            {
                destino.Cover = origen.Cover;
                destino.MainBarType = origen.MainBarType;
                destino.NumberOfBars = origen.NumberOfBars;
                destino.StirrupBarType = origen.StirrupBarType;
                destino.StirrupSpacing = origen.StirrupSpacing;
                destino.UseStartHook = origen.UseStartHook;
                destino.StartHookMm = origen.StartHookMm;
            }

            // List order is execution order. Execute keeps it when filtering and Ejecutar runs the
            // phases one after another, so footings and piles are placed before columns, walls,
            // beams, slabs and stairs.
            return new List<Fase>
            {
                new() { Clase = Clase.Zapata, Grupo = GrupoArmado.Zapata, Nombre = Lang.Get("Auto_N_Zapatas"), Transaccion = Lang.Get("Tx_FootingRebar"),
                    Planear = (ids, r) => PlanearZapatas(ctx, ids, r, prefZapata) },
                new() { Clase = Clase.Pilote, Grupo = GrupoArmado.Pilote, Nombre = Lang.Get("Auto_N_Pilotes"), Transaccion = Lang.Get("Tx_BorePileRebar"),
                    Planear = (ids, r) => PlanearPilotes(ctx, ids, r, prefPilote) },
                new() { Clase = Clase.Columna, Grupo = GrupoArmado.Columna, Nombre = Lang.Get("Auto_N_Columnas"), Transaccion = Lang.Get("Tx_ColumnRebar"),
                    Planear = (ids, r) => PlanearColumnas<ColumnRebarConfig>(ctx, ids, r, sinAjuste, prefColumna.StackContinuous, prefColumna.IncludeLinkedModels, s => Criterios.Configurar(s, prefColumna), copiarColumna, (tramo, cfg) => genColumna.Generate(tramo, cfg)) },
                new() { Clase = Clase.ColumnaCircular, Grupo = GrupoArmado.Columna, Nombre = Lang.Get("Auto_N_Circulares"), Transaccion = Lang.Get("Tx_RoundColumnRebar"),
                    Planear = (ids, r) => PlanearColumnas<RoundColumnRebarConfig>(ctx, ids, r, (_, datos) => datos.Circular = true, prefCircular.StackContinuous, prefColumna.IncludeLinkedModels, s => Criterios.Configurar(s, prefCircular), copiarCircular, (tramo, cfg) => genCircular.Generate(tramo, cfg)) },
                new() { Clase = Clase.ColumnaL, Grupo = GrupoArmado.Columna, Nombre = Lang.Get("Auto_N_ColumnasL"), Transaccion = Lang.Get("Tx_LColumnRebar"),
                    Planear = (ids, r) => PlanearColumnas<LColumnRebarConfig>(ctx, ids, r, conForma, prefL.StackContinuous, prefColumna.IncludeLinkedModels, s => Criterios.Configurar(s, prefL), copiarL, (tramo, cfg) => genL.Generate(tramo, cfg)) },
                new() { Clase = Clase.ColumnaT, Grupo = GrupoArmado.Columna, Nombre = Lang.Get("Auto_N_ColumnasT"), Transaccion = Lang.Get("Tx_TColumnRebar"),
                    Planear = (ids, r) => PlanearColumnas<TColumnRebarConfig>(ctx, ids, r, conForma, prefT.StackContinuous, prefColumna.IncludeLinkedModels, s => Criterios.Configurar(s, prefT), copiarT, (tramo, cfg) => genT.Generate(tramo, cfg)) },
                new() { Clase = Clase.Placa, Grupo = GrupoArmado.Muro, Nombre = Lang.Get("Auto_N_Placas"), Transaccion = Lang.Get("Tx_Placa"),
                    Planear = (ids, r) => PlanearPlacas(ctx, ids, r, prefPlaca) },
                new() { Clase = Clase.Muro, Grupo = GrupoArmado.Muro, Nombre = Lang.Get("Auto_N_Muros"), Transaccion = Lang.Get("Tx_WallRebar"),
                    Planear = (ids, r) => PlanearMuros(ctx, ids, r, prefMuro) },
                new() { Clase = Clase.Viga, Grupo = GrupoArmado.Viga, Nombre = Lang.Get("Auto_N_Vigas"), Transaccion = Lang.Get("Tx_BeamRebar"),
                    Planear = (ids, r) => PlanearVigas(ctx, ids, r, prefViga) },
                new() { Clase = Clase.Losa, Grupo = GrupoArmado.Losa, Nombre = Lang.Get("Auto_N_Losas"), Transaccion = Lang.Get("Tx_SlabRebar"),
                    Planear = (ids, r) => PlanearLosas(ctx, ids, r, prefLosa) },
                new() { Clase = Clase.Escalera, Grupo = GrupoArmado.Escalera, Nombre = Lang.Get("Auto_N_Escaleras"), Transaccion = Lang.Get("Tx_StairRebar"),
                    Planear = (ids, r) => PlanearEscaleras(ctx, ids, r, prefEscalera) }
            };
        }

        /// <summary>
        /// Resolves ids and drops those whose element no longer exists, so a phase may plan fewer
        /// pieces than it was given.
        /// </summary>
        private static List<Element> Elementos(Document doc, IEnumerable<ElementId> ids)
            => ids.Select(id => doc.GetElement(id)).Where(e => e is not null).ToList()!;

        /// <summary>
        /// Plan de las columnas: se agrupan en pilas contiguas, cada pila se parte por sección y
        /// cada tramo se arma con la propuesta que gobierna entre sus columnas.
        /// </summary>
        private static List<Unidad> PlanearColumnas<T>(Contexto ctx, List<ElementId> ids, Resumen resumen, Action<Element, FormaDeRefuerzo> ajustar, bool continuo, bool vinculados, Func<ShapeSnapshot, T?> crear, Action<T, T> ponerAcero, Action<List<Element>, T> generar) where T : class, IColumnaApilable, new()
        {
            // Each column is read, adjusted and inferred separately, and the governing proposal of
            // a section run then decides one config for the whole run. ajustar marks circular
            // columns or applies the L/T profile, crear turns a proposal into T, ponerAcero copies
            // steel between configs, and generar places the bars.
            var doc = ctx.Doc;
            var unidades = new List<Unidad>();
            foreach (var pila in ColumnRebarSmart.GroupColumnsIntoStacks(doc, ids))
            {
                // An empty split means the stack cannot be divided by section, so every column of
                // the stack is counted as unreinforced.
                var tramos = PilasDeColumnas.PartirPorSeccion(pila);
                if (tramos.Count == 0) { resumen.SinArmado += pila.Count; continue; }

                var plan = new List<(List<Element> Tramo, T Cfg)>();
                foreach (var tramo in tramos)
                {
                    List<FormaDeRefuerzo> datos = tramo.Select(c => { var s = Lectura.Datos(doc, c, TipoDePieza.Columna, ctx.Barras); ajustar(c, s); return s; }).ToList();
                    // Criterios.Gobernante picks one proposal among the run's columns. The
                    // description in the summary line comes from the first column's data.
                    var gobernante = Criterios.Gobernante(datos.Select(Inferencia.Columna));
                    var cfg = gobernante is null ? null : crear(gobernante);
                    // A missing or invalid config drops the whole run, not just one column. Other
                    // runs of the same stack can still be planned.
                    if (cfg is null || gobernante is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado += tramo.Count; Log.Warn($"CmdArmadoAutomatico: columna {tramo[0].Id} sin armado posible"); continue; }
                    plan.Add((tramo, cfg));
                    // For example, two runs of three columns with the same description and text
                    // add up to one line counted 6.
                    Contar(resumen.Lineas, Criterios.Describir(datos[0]) + ":  " + Criterios.Texto(gobernante, ctx.Estribos) + Fuente(gobernante.Fuente), tramo.Count);
                    if (!string.IsNullOrWhiteSpace(gobernante.Advertencia)) resumen.Avisos.Add(gobernante.Advertencia);
                }
                // Nothing in this stack could be planned, and its columns are already counted.
                if (plan.Count == 0) continue;

                // Only columns of planned runs take part, so the search above starts from the
                // highest planned column.
                var todas = plan.SelectMany(p => p.Tramo).ToList();
                // hayArriba is true when HayColumnaEncima finds no other column above, and only
                // then does a column get IsTopColumn.
                bool hayArriba = !HayColumnaEncima(doc, todas, vinculados);

                // Non-continuous mode makes one unit per column. Each gets its own copy of its
                // run's config, so setting IsTopColumn on one column never changes its neighbours.
                if (!continuo)
                {
                    foreach (var (tramo, elegida) in plan)
                        foreach (var pieza in tramo)
                        {
                            var cfg = new T();
                            CopiaDeConfig.Copiar(cfg, elegida);
                            // Only the column that is last in todas can be marked as the top one.
                            cfg.IsTopColumn = hayArriba && pieza.Id == todas[todas.Count - 1].Id;
                            var sola = new List<Element> { pieza };
                            // sola and cfg are declared inside the loop, so each closure keeps its
                            // own column and config.
                            unidades.Add(new Unidad { Piezas = sola, Generar = () => { generar(sola, cfg); return true; } });
                        }
                    continue;
                }

                // Pila continua: la primera configuración se reparte por tramos y cada tramo toma el acero del suyo.
                var primera = plan[0].Cfg;
                // primera is the config object crear produced for the first run. Clearing
                // IsTopColumn before the split means the runs derived from it start unmarked.
                primera.IsTopColumn = false;
                // PilasDeColumnas.Tramos redivides all planned columns and returns each run
                // together with its config.
                var tramos2 = PilasDeColumnas.Tramos(doc, todas, primera);
                for (int i = 0; i < tramos2.Count; i++)
                {
                    var (tramo, cfgTramo) = tramos2[i];
                    // A run takes the steel of the planned section that contains its first column.
                    // Copying is skipped when the run already holds that same config object, and
                    // the first match ends the search.
                    foreach (var (piezas, elegida) in plan)
                    {
                        if (piezas.Any(c => c.Id == tramo[0].Id) && !ReferenceEquals(elegida, cfgTramo))
                        {
                            ponerAcero(cfgTramo, elegida);
                            break;
                        }
                    }
                    // Only the last run can be the top one, and only when nothing was found above
                    // the stack.
                    if (i == tramos2.Count - 1 && hayArriba) cfgTramo.IsTopColumn = true;
                    // tramo and cfgTramo are declared inside the loop body, so every unit's
                    // closure generates its own run.
                    unidades.Add(new Unidad { Piezas = tramo, Generar = () => { generar(tramo, cfgTramo); return true; } });
                }
            }
            return unidades;
        }

        /// <summary>
        /// Plans beams by section runs. Each run takes the governing proposal among its beams, gets
        /// one config from the preferences, and becomes one unit placed with a single generator
        /// call.
        /// </summary>
        private static List<Unidad> PlanearVigas(Contexto ctx, List<ElementId> ids, Resumen resumen, BeamRebarConfig preferencias)
        {
            var doc = ctx.Doc;
            // Una sola instancia para toda la fase.
            var generador = new BeamRebarGenerator(doc, false);
            var unidades = new List<Unidad>();
            // One unit is made per run returned by BeamRebarGenerator.PartirPorSeccion.
            foreach (var tramo in BeamRebarGenerator.PartirPorSeccion(Elementos(doc, ids)))
            {
                var lecturas = new List<(FormaDeRefuerzo Datos, PropuestaViga Propuesta)>();
                foreach (var viga in tramo)
                {
                    var datos = Lectura.Datos(doc, viga, TipoDePieza.Viga, ctx.Barras);
                    // The maximum leg is probed with a config that carries only the beam cover. A
                    // value of 0 means unknown and leaves PataMaximaMm as it was read.
                    double pata = PataMaxima(generador, viga, new BeamRebarConfig { Cover = datos.Recubrimiento(TipoDePieza.Viga) });
                    if (pata > 0) datos.PataMaximaMm = pata;
                    lecturas.Add((datos, Inferencia.Viga(datos)));
                }
                var gobierna = Criterios.Gobernante(lecturas.Select(l => l.Propuesta));
                // The governing proposal is matched by reference to recover the data it came from.
                // When no proposal governs, the default tuple gives null data, but cfg is then
                // null as well.
                var datosGobierna = lecturas.FirstOrDefault(l => ReferenceEquals(l.Propuesta, gobierna)).Datos;
                var cfg = gobierna is null ? null : Criterios.Configurar(gobierna, preferencias, datosGobierna);
                // A failing run adds all of its beams to SinArmado.
                if (cfg is null || gobierna is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado += tramo.Count; Log.Warn($"CmdArmadoAutomatico: viga {tramo[0].Id} sin armado posible"); continue; }

                // La pata a medida no pasa de lo que cabe en la viga más corta del tramo.
                if (cfg.UseCustomLeg)
                {
                    // For example, a custom leg of 300 mm with beams fitting 250 and 400 mm
                    // becomes 250. Beams whose leg cannot be computed are ignored, and if none can
                    // be computed the leg stays as configured.
                    double minima = tramo.Select(v => PataMaxima(generador, v, cfg)).Where(p => p > 0).DefaultIfEmpty(0).Min();
                    if (minima > 0) cfg.CustomLegMm = Math.Min(cfg.CustomLegMm, minima);
                }

                // As with columns, equal texts from different runs merge into one counted line.
                Contar(resumen.Lineas, Criterios.Describir(lecturas[0].Datos) + ":  " + Criterios.Texto(cfg, gobierna, ctx.Estribos) + Fuente(gobierna.Fuente), tramo.Count);
                if (!string.IsNullOrWhiteSpace(gobierna.Advertencia)) resumen.Avisos.Add(gobierna.Advertencia);
                // Generar reports true unless Generate throws; in that case Ejecutar counts the
                // whole run as failed.
                unidades.Add(new Unidad { Piezas = tramo, Generar = () => { generador.Generate(tramo, cfg); return true; } });
            }
            return unidades;
        }

        /// <summary>
        /// Makes one unit per footing. A failed configuration is only counted, with no log or
        /// warning, and the proposal shows just the bottom layer.
        /// </summary>
        private static List<Unidad> PlanearZapatas(Contexto ctx, List<ElementId> ids, Resumen resumen, FootingRebarConfig preferencias)
        {
            var generador = new FootingRebarGenerator(ctx.Doc);
            var unidades = new List<Unidad>();
            foreach (var zapata in Elementos(ctx.Doc, ids))
            {
                var datos = Lectura.Datos(ctx.Doc, zapata, TipoDePieza.Zapata, ctx.Barras);
                var propuesta = Inferencia.Zapata(datos);
                var cfg = Criterios.Configurar(propuesta, preferencias);
                if (cfg is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado++; continue; }
                Contar(resumen.Lineas, Criterios.Describir(datos) + ":  " + Criterios.Texto(propuesta.Inferior), 1);
                // The closure ignores anything Generate returns and reports success whenever the
                // call completes.
                unidades.Add(new Unidad { Piezas = new List<Element> { zapata }, Generar = () => { generador.Generate(zapata, cfg); return true; } });
            }
            return unidades;
        }

        /// <summary>
        /// Uses the same per-piece plan as footings, but failures are logged and the proposal's
        /// warning reaches the summary.
        /// </summary>
        private static List<Unidad> PlanearPilotes(Contexto ctx, List<ElementId> ids, Resumen resumen, BorePileRebarConfig preferencias)
        {
            var generador = new BorePileRebarGenerator(ctx.Doc);
            var unidades = new List<Unidad>();
            foreach (var pilote in Elementos(ctx.Doc, ids))
            {
                var datos = Lectura.Datos(ctx.Doc, pilote, TipoDePieza.Pilote, ctx.Barras);
                var propuesta = Inferencia.Pilote(datos);
                var cfg = Criterios.Configurar(propuesta, preferencias);
                if (cfg is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado++; Log.Warn($"CmdArmadoAutomatico: pilote {pilote.Id} sin armado posible"); continue; }
                Contar(resumen.Lineas, Criterios.Describir(datos) + ":  " + Criterios.Describir(propuesta, ctx.Estribos), 1);
                if (!string.IsNullOrWhiteSpace(propuesta.Advertencia)) resumen.Avisos.Add(propuesta.Advertencia);
                unidades.Add(new Unidad { Piezas = new List<Element> { pilote }, Generar = () => { generador.Generate(pilote, cfg); return true; } });
            }
            return unidades;
        }

        /// <summary>
        /// Las placas: los muros de una misma placa se arman juntos, con la lectura del más ancho.
        /// </summary>
        private static List<Unidad> PlanearPlacas(Contexto ctx, List<ElementId> ids, Resumen resumen, PlacaRebarConfig preferencias)
        {
            var doc = ctx.Doc;
            // Elements that are not walls are dropped here without being counted.
            var muros = Elementos(doc, ids).Where(e => e is Wall).ToList();
            // Una sola instancia para todos los muros del lote: su conjunto es el lote entero.
            var generador = new PlacaRebarGenerator(doc) { Conjunto = muros };
            var unidades = new List<Unidad>();
            // Walls already placed in an earlier group are skipped, so one plate is never planned
            // twice.
            var yaArmados = new HashSet<ElementId>();
            string borde = Lang.Get("Auto_Borde"), alma = Lang.Get("Auto_Alma");
            foreach (var muro in muros)
            {
                if (yaArmados.Contains(muro.Id)) continue;

                // The plate's walls are limited to those in the selection. If none are returned,
                // the wall stands alone.
                var grupo = generador.PiezasDeLaPlaca(muro).Where(m => muros.Any(x => x.Id == m.Id)).ToList();
                if (grupo.Count == 0) grupo.Add(muro);
                foreach (var pieza in grupo) yaArmados.Add(pieza.Id);

                // Every wall of the group is read and the widest one is kept, so the whole group
                // is reinforced from its widest wall's data.
                var datos = grupo.Select(m => Lectura.Datos(doc, m, TipoDePieza.Placa, ctx.Barras)).OrderByDescending(d => d.AnchoMm).First();
                var propuesta = Inferencia.Placa(datos);
                var cfg = Criterios.Configurar(propuesta, preferencias);
                // A failure counts every wall of the group as unreinforced.
                if (cfg is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado += grupo.Count; Log.Warn($"CmdArmadoAutomatico: placa {muro.Id} sin armado posible"); continue; }

                Contar(resumen.Lineas, Criterios.Describir(datos) + ":  " + Criterios.Texto(propuesta, borde, alma), grupo.Count);
                // principal is the wall that opened the group, and it is the only wall passed to
                // Generate.
                var principal = muro;
                unidades.Add(new Unidad { Piezas = grupo, Generar = () =>
                {
                    // Issues accumulates across calls on the shared generator. With 4 issues
                    // before the call and 6 after it, only the last 2 are copied.
                    var antes = generador.Issues.Count;
                    generador.Generate(principal, cfg);
                    // Se recoge solo lo que agregó esta llamada.
                    ctx.AvisosDeObra.AddRange(generador.Issues.Skip(antes));
                    return true;
                } });
            }
            return unidades;
        }

        /// <summary>
        /// Plans stairs per resolved piece. StairRebarCommandHelper turns the selection into
        /// element pairs and writes its resolution warnings into the summary, and each pair becomes
        /// its own unit.
        /// </summary>
        private static List<Unidad> PlanearEscaleras(Contexto ctx, List<ElementId> ids, Resumen resumen, StairRebarConfig preferencias)
        {
            var doc = ctx.Doc;
            var unidades = new List<Unidad>();
            var avisos = new List<string>();
            var piezas = StairRebarCommandHelper.ResolverPiezas(doc, Elementos(doc, ids), avisos);
            resumen.Avisos.AddRange(avisos);
            string longitudinal = Lang.Get("Auto_Long"), reparto = Lang.Get("Auto_Reparto");
            foreach (var pieza in piezas)
            {
                // Only the first element of the pair is read for data and listed as the unit's
                // piece.
                var datos = Lectura.Datos(doc, pieza.Item1, TipoDePieza.Escalera, ctx.Barras);
                var propuesta = Inferencia.Escalera(datos);
                var cfg = Criterios.Configurar(propuesta, datos, preferencias);
                if (cfg is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado++; Log.Warn($"CmdArmadoAutomatico: escalera {pieza.Item1.Id} sin armado posible"); continue; }

                // The distribution text appears only when the config enables distribution bars.
                string texto = longitudinal + " " + Criterios.Texto(propuesta.Longitudinal) + (cfg.EnableDistribution ? " / " + reparto + " " + Criterios.Texto(propuesta.Reparto) : "");
                Contar(resumen.Lineas, Criterios.Describir(datos) + ":  " + texto, 1);
                var una = new List<(Element, Element)> { pieza };
                unidades.Add(new Unidad { Piezas = new List<Element> { pieza.Item1 }, Generar = () =>
                {
                    // A new generator is created for each unit, and success needs at least one bar
                    // or one set.
                    var resultado = new AceroECuantias(doc).GeneratePorPieza(una, cfg);
                    ctx.AvisosDeObra.AddRange(resultado.Notas);
                    return resultado.Barras + resultado.Conjuntos > 0;
                } });
            }
            return unidades;
        }

        /// <summary>
        /// Plans one unit per slab. The top-layer text appears only when the config enables that
        /// layer.
        /// </summary>
        private static List<Unidad> PlanearLosas(Contexto ctx, List<ElementId> ids, Resumen resumen, SlabRebarConfig preferencias)
        {
            var generador = new SlabRebarGenerator(ctx.Doc);
            var unidades = new List<Unidad>();
            string inferior = Lang.Get("Auto_Inf"), superior = Lang.Get("Auto_Sup");
            foreach (var losa in Elementos(ctx.Doc, ids))
            {
                var datos = Lectura.Datos(ctx.Doc, losa, TipoDePieza.Losa, ctx.Barras);
                var propuesta = Inferencia.Losa(datos);
                var cfg = Criterios.Configurar(propuesta, datos, preferencias);
                if (cfg is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado++; continue; }

                string texto = inferior + " " + Criterios.Texto(propuesta.Inferior) + (cfg.EnableTopLayer ? " / " + superior + " " + Criterios.Texto(propuesta.Superior) : "");
                Contar(resumen.Lineas, Criterios.Describir(datos) + ":  " + texto, 1);
                unidades.Add(new Unidad { Piezas = new List<Element> { losa }, Generar = () =>
                {
                    var resultado = generador.Generate(losa, cfg);
                    ctx.AvisosDeObra.AddRange(resultado.Notas);
                    // A skipped slab adds its localized reason to the report warnings, and Ok
                    // decides whether its piece counts as placed.
                    if (!resultado.Ok && resultado.SkipReasonKey is not null) ctx.AvisosDeObra.Add(Lang.Get(resultado.SkipReasonKey));
                    return resultado.Ok;
                } });
            }
            return unidades;
        }

        /// <summary>
        /// Los muros: cada uno se arma por separado, quitando antes el acero que ya aloja.
        /// </summary>
        private static List<Unidad> PlanearMuros(Contexto ctx, List<ElementId> ids, Resumen resumen, WallRebarConfig preferencias)
        {
            var doc = ctx.Doc;
            var generador = new WallRebarGenerator(doc);
            string horiz = Lang.Get("Auto_Horiz"), vert = Lang.Get("Auto_Vert");
            var unidades = new List<Unidad>();
            // Elements that are not walls are skipped without being counted.
            foreach (var muro in Elementos(doc, ids).OfType<Wall>())
            {
                var datos = Lectura.Datos(doc, muro, TipoDePieza.Muro, ctx.Barras);
                var propuesta = Inferencia.Muro(datos);
                var cfg = Criterios.Configurar(propuesta, preferencias);
                if (cfg is null || ConfigValidator.Validate(cfg).Count > 0) { resumen.SinArmado++; continue; }

                // With both directions disabled, the line shows only the description.
                var partes = new List<string>();
                if (cfg.EnableHorizontal) partes.Add(horiz + " " + Criterios.Texto(propuesta.Horizontal));
                if (cfg.EnableVertical) partes.Add(vert + " " + Criterios.Texto(propuesta.Vertical));
                Contar(resumen.Lineas, Criterios.Describir(datos) + ":  " + string.Join(" / ", partes), 1);
                unidades.Add(new Unidad { Piezas = new List<Element> { muro }, Generar = () =>
                {
                    // Deletion happens inside the phase transaction started by Ejecutar, right
                    // before this wall is regenerated, never during planning.
                    QuitarAceroDelMuro(doc, muro.Id);
                    var resultado = generador.Generate(muro, cfg);
                    // Each issue is localized from its key and formatted with its arguments.
                    foreach (var aviso in resultado.Issues) ctx.AvisosDeObra.Add(string.Format(Lang.Get(aviso.Key), aviso.Args));
                    if (!resultado.Ok && resultado.SkipReasonKey is not null) ctx.AvisosDeObra.Add(Lang.Get(resultado.SkipReasonKey));
                    return resultado.Ok;
                } });
            }
            return unidades;
        }

        /// <summary>
        /// Borra el acero que el muro ya aloja, antes de volver a armarlo.
        /// </summary>
        private static void QuitarAceroDelMuro(Document doc, ElementId muro)
        {
            // Errors are logged and swallowed, so failing to clear old bars never stops the new
            // placement.
            try
            {
                // Null host data means the element cannot host rebar, and nothing is deleted.
                var host = RebarHostData.GetRebarHostData(doc.GetElement(muro));
                var armaduraVieja = host?.GetRebarsInHost().Select(r => r.Id).ToList();
                if (armaduraVieja is not null && armaduraVieja.Count > 0) doc.Delete(armaduraVieja);
            }
            catch (Exception ex) { Log.Warn($"CmdArmadoAutomatico.QuitarAceroDelMuro: {ex.Message}"); }
        }

        /// <summary>
        /// Pata que cabe en una viga; 0 si no se puede calcular.
        /// </summary>
        private static double PataMaxima(BeamRebarGenerator generador, Element viga, BeamRebarConfig cfg)
        {
            // Any exception becomes 0, which the callers treat as an unknown leg.
            try { return generador.PataMaximaEn(viga, cfg); }
            catch (Exception ex) { Log.Debug("CmdArmadoAutomatico.PataMaxima: " + ex.GetType().Name + ": " + ex.Message); return 0; }
        }

        /// <summary>
        /// Busca otra columna justo encima de la más alta de la pila, en el modelo y, si se pide,
        /// en los vinculados. Ante la duda responde que sí.
        /// </summary>
        private static bool HayColumnaEncima(Document doc, List<Element> pila, bool vinculados)
        {
            // Picks the planned column with the highest bounding-box top. With no bounding box at
            // all, the method answers true, which counts as a column above.
            var superior = pila.Where(e => e.get_BoundingBox(null) is not null).OrderByDescending(e => e.get_BoundingBox(null).Max.Z).FirstOrDefault();
            var caja = superior?.get_BoundingBox(null);
            if (caja is null) return true;

            try
            {
                // The search box is centred on the column in plan and is half the column's width
                // across, with at least 0.05 ft on each side of the centre. Vertically it spans
                // from 0.3 to 3 ft above the top. For example, a 2 × 1 ft column topping at 10
                // gives X centre ± 0.5, Y centre ± 0.25 and Z from 10.3 to 13.
                double centroX = (caja.Min.X + caja.Max.X) / 2;
                double centroY = (caja.Min.Y + caja.Max.Y) / 2;
                double medioX = Math.Max(0.05, (caja.Max.X - caja.Min.X) / 4);
                double medioY = Math.Max(0.05, (caja.Max.Y - caja.Min.Y) / 4);
                var min = new XYZ(centroX - medioX, centroY - medioY, caja.Max.Z + 0.3);
                var max = new XYZ(centroX + medioX, centroY + medioY, caja.Max.Z + 3);

                // Columns of the stack itself are excluded, so a column of the same stack is never
                // taken as the one above.
                var propias = new HashSet<ElementId>(pila.Select(e => e.Id));
                bool encima = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_StructuralColumns)
                    .WhereElementIsNotElementType()
                    .WherePasses(new BoundingBoxIntersectsFilter(new Outline(min, max)))
                    .Any(e => !propias.Contains(e.Id));
                // Linked models are searched only when requested and when nothing was found in the
                // host model.
                if (encima || !vinculados) return encima;

                return ColumnRebarSmart.CollectFromLinks(doc, BuiltInCategory.OST_StructuralColumns, new BoundingBoxXYZ { Min = min, Max = max }, 0).Count > 0;
            }
            catch (Exception ex)
            {
                Log.Debug("CmdArmadoAutomatico.HayColumnaEncima: " + ex.GetType().Name + ": " + ex.Message);
                // Errors count as a column above, so the top column of an uncertain stack is not
                // marked as top.
                return true;
            }
        }

        /// <summary>
        /// Places one phase. The review may drop pieces, a re-plan follows if it did, and then
        /// every unit runs in one transaction closed through CierreDeTransaccion. It adds one
        /// report line unless the review refused, and returns true only when some pieces were
        /// placed.
        /// </summary>
        private static bool Ejecutar(Document doc, Fase fase, List<string> informe)
        {
            // Disposed when the method ends, after the finally block has disposed the transaction.
            using var colocacion = ColocacionDeAcero.Iniciar(doc, fase.Grupo);

            // Si la revisión deja fuera piezas, se vuelve a planear con las que quedan.
            var ids = fase.Unidades.SelectMany(u => u.Piezas).Select(e => e.Id).ToList();
            var enGrupo = ids.Count;
            // A refused review ends the phase before any transaction starts, and no report line is
            // added.
            if (!colocacion.Revisar(ref ids)) return false;
            // Only a changed count triggers re-planning. The fresh Resumen is discarded, so the
            // confirmation already shown keeps its original numbers.
            var unidades = ids.Count == enGrupo ? fase.Unidades : fase.Planear(ids, new Resumen());

            // Una transacción por tipo: deshace solo lo suyo y un fallo no tira lo ya armado.
            var trans = new Transaction(doc, fase.Transaccion);
            try
            {
                var opts = trans.GetFailureHandlingOptions();
                // The failure preprocessor is set before Start, so it handles the failures raised
                // when this transaction closes.
                opts.SetFailuresPreprocessor(new RalnoVan.Helpers.RebarFailureHandler());
                trans.SetFailureHandlingOptions(opts);
                trans.Start();

                int armadas = 0, fallidas = 0;
                using (BusyOverlay.Show(Lang.Get("Busy_Working"), fase.Nombre))
                {
                    foreach (var unidad in unidades)
                    {
                        try
                        {
                            // A false result or an exception counts all the unit's pieces as
                            // failed, and the loop goes on with the next unit.
                            if (unidad.Generar()) armadas += unidad.Piezas.Count;
                            else fallidas += unidad.Piezas.Count;
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"CmdArmadoAutomatico: {fase.Grupo} {unidad.Piezas[0].Id} fallo - {ex.Message}");
                            fallidas += unidad.Piezas.Count;
                        }
                    }

                    // A failed close reports zero placed and every reviewed piece as failed,
                    // whatever the units reported.
                    if (!CierreDeTransaccion.Cerrar(trans, "CmdArmadoAutomatico", colocacion))
                    {
                        informe.Add(string.Format(Lang.Get("Auto_Hecho"), fase.Nombre, 0, ids.Count));
                        return false;
                    }
                }

                // The text from ArmaduraSegura.Incidencias is appended to the phase's result line.
                informe.Add(string.Format(Lang.Get("Auto_Hecho"), fase.Nombre, armadas, fallidas) + ArmaduraSegura.Incidencias());
                Log.Info($"CmdArmadoAutomatico: {fase.Grupo} - {armadas} ok, {fallidas} con fallo");
                return armadas > 0;
            }
            finally { trans?.Dispose(); }
        }

        /// <summary>
        /// Builds the confirmation text. It starts with a criteria header, then gives each phase
        /// its name, piece and unit counts and its most frequent proposal lines. It ends with the
        /// unreinforced count and up to MaxAvisos distinct warnings.
        /// </summary>
        private static string Propuesta(List<Fase> fases, int sinArmado)
        {
            var lineas = new List<string> { Lang.Get("Auto_Criterio") };
            foreach (var fase in fases)
            {
                lineas.Add("");
                lineas.Add(string.Format(Lang.Get("Auto_Resumen"), fase.Nombre, fase.Piezas, fase.Unidades.Count));
                // Lines are ordered by how many pieces share them, so with counts 5, 3 and 1 the
                // line for 5 comes first.
                foreach (var linea in fase.Resumen.Lineas.OrderByDescending(p => p.Value).Take(MaxLineas))
                    lineas.Add("  " + linea.Value + " x  " + linea.Key);
                if (fase.Resumen.Lineas.Count > MaxLineas)
                    lineas.Add("  " + string.Format(Lang.Get("Acero_YMas"), fase.Resumen.Lineas.Count - MaxLineas));
            }
            if (sinArmado > 0)
            {
                lineas.Add("");
                lineas.Add(string.Format(Lang.Get("Auto_SinArmado"), sinArmado));
            }
            // Only planning warnings appear here, because generation warnings exist only after
            // placement.
            foreach (var aviso in fases.SelectMany(f => f.Resumen.Avisos).Distinct().Take(MaxAvisos))
                lineas.Add("  ! " + aviso);

            return string.Join("\n", lineas);
        }

        /// <summary>
        /// Adds to an existing count or starts a new one; summing by key is what merges identical
        /// proposals across runs.
        /// </summary>
        private static void Contar(Dictionary<string, int> conteo, string clave, int cuantas)
            => conteo[clave] = (conteo.TryGetValue(clave, out int actual) ? actual : 0) + cuantas;

        /// <summary>
        /// An empty source gives no suffix; otherwise it becomes two spaces and the source in
        /// brackets after the text.
        /// </summary>
        private static string Fuente(string fuente) => string.IsNullOrWhiteSpace(fuente) ? "" : "  [" + fuente + "]";
    }
}
