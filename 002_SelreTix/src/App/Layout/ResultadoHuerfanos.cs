/*
 * OrphanFinder holds the categories that are checked for loose runs, and a separate set of
 * categories that count as fixtures. OrphanRun describes one group of elements: its ids, level,
 * system name and length, and whether a fixture and a system were found. A group is an orphan when
 * either of the two is missing. Motivo picks the reason, and MotivoTexto turns it into localized
 * text through Lang.Get.
 */
using App.Text;
using Autodesk.Revit.DB;
using SelreTix.Localization;
using System.Collections.Generic;
using System.Diagnostics;

namespace App.Layout {

    /// <summary>Detector local de huérfanos.</summary>
    public static class OrphanFinder {

        private const string MODULO = "SelreTix";

        /// <summary>Categorías que se revisan.</summary>
        public static readonly BuiltInCategory[] Categorias = new[] {
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers
        };

        /// <summary>
        /// Mechanical equipment counts as a fixture here even though it is not listed in
        /// Categorias.
        /// </summary>
        private static readonly HashSet<BuiltInCategory> Aparatos = new HashSet<BuiltInCategory> {
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_MechanicalEquipment
        };

        /// <summary>
        /// Groups the given elements into networks by following their connectors (through any
        /// element they reach), and returns, numbered from 1, the networks that are orphans: no
        /// fixture or no system.
        /// </summary>
        public static List<OrphanRun> Buscar(Document doc, IEnumerable<Element> elementos) {
            var huerfanas = new List<OrphanRun>();
            var vistos = new HashSet<long>();
            foreach (Element inicio in elementos) {
                if (inicio == null || !vistos.Add(inicio.Id.Value)) continue;
                var red = new OrphanRun();
                var pendientes = new Queue<Element>();
                pendientes.Enqueue(inicio);
                while (pendientes.Count > 0) {
                    Element e = pendientes.Dequeue();
                    Anotar(doc, red, e);
                    foreach (Connector c in ConnectorTracer.Connectors(e)) {
                        if (!red.TieneSistema && c.MEPSystem != null) { red.TieneSistema = true; red.Sistema = c.MEPSystem.Name; }
                        if (!c.IsConnected) continue;
                        foreach (Connector otro in c.AllRefs) {
                            Element? dueno = otro.Owner;
                            if (dueno != null && vistos.Add(dueno.Id.Value)) pendientes.Enqueue(dueno);
                        }
                    }
                }
                if (!red.EsHuerfana) continue;
                red.Numero = huerfanas.Count + 1;
                huerfanas.Add(red);
            }
            return huerfanas;
        }

        /// <summary>Adds one element of a network: its id, fixture, system, level and length.</summary>
        private static void Anotar(Document doc, OrphanRun red, Element e) {
            red.Ids.Add(e.Id);
            if (e.Category != null && Aparatos.Contains((BuiltInCategory)e.Category.Id.IntegerValue)) red.TieneAparato = true;
            if (e is MEPCurve curva) {
                if (!red.TieneSistema && curva.MEPSystem != null) { red.TieneSistema = true; red.Sistema = curva.MEPSystem.Name; }
                if (curva.Location is LocationCurve lc && lc.Curve != null)
                    red.LongitudM += UnitUtils.ConvertFromInternalUnits(lc.Curve.Length, UnitTypeId.Meters);
            }
            if (red.Ids.Count == 1 && doc?.GetElement(e.LevelId) is Level nivel) red.Nivel = nivel.Name;
        }
    }

    /// <summary>Elemento suelto del modelo activo.</summary>
    public sealed class OrphanRun {

        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private readonly List<ElementId> ids = new List<ElementId>();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string sistema = StringTable.GetString56();
        [DebuggerBrowsable(DebuggerBrowsableState.Never)] private string nivel = StringTable.GetString56();

        public int Numero { get; set; }
        /// <summary>
        /// No setter is given, so callers fill this list in place.
        /// </summary>
        public List<ElementId> Ids => ids;
        public bool TieneAparato { get; set; }
        public bool TieneSistema { get; set; }
        public string Sistema { get => sistema; set => sistema = value; }
        public string Nivel { get => nivel; set => nivel = value; }
        public double LongitudM { get; set; }

        /// <summary>
        /// For example, a group with a fixture but no system is an orphan, with reason SinSistema.
        /// </summary>
        public bool EsHuerfana => !TieneAparato || !TieneSistema;
        /// <summary>
        /// Both flags missing is tested first, so that case gets its own reason instead of falling
        /// into one of the single cases.
        /// </summary>
        public OrphanReason Motivo =>
            !TieneAparato && !TieneSistema ? OrphanReason.SinAparatoNiSistema :
            !TieneAparato ? OrphanReason.SinAparato : OrphanReason.SinSistema;

        public string MotivoTexto {
            get {
                switch (Motivo) {
                    case OrphanReason.SinAparato: return Lang.Get(StringTable.CachedString680());
                    case OrphanReason.SinSistema: return Lang.Get(StringTable.CachedString681());
                    // The default branch is reached for SinAparatoNiSistema.
                    default: return Lang.Get(StringTable.CachedString682());
                }
            }
        }
    }
}
