/*
 * Checks a two-element selection and plans an orthogonal route between the two connectors at a
 * chosen height; it also builds per-sector totals of linear services and counted elements and
 * exports them as tab-separated text. AnalyzeSelection runs first and fills a RouteAnalysis with
 * connector points, outward directions, system, level and type options. It sets Valida only when
 * every check passes. BuildRouteSegments then turns that analysis and a height in metres into
 * numbered RouteSegment legs. On the summary side, ByScopeBoxes and ByLevels split the elements
 * into sectors, AddElement adds each element into a SectorSummary, BuildTotal sums the sectors,
 * and ToTsv writes the header plus one row per summary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using App.Text;
using CompletenessCheck;

namespace App.Layout
{
    /// <summary>
    /// Pairs an element id with a display name, for use as an entry in a type list. A new instance
    /// holds InvalidElementId and the string-table default name until both are assigned.
    /// </summary>
    public sealed class TypeOption
    {
        public Autodesk.Revit.DB.ElementId Id
        {
            get => id;
            set => id = value;
        }

        public System.String Nombre
        {
            get => nombre;
            set => nombre = value;
        }

        /// <summary>
        /// Returns only the name, so a list control bound to these objects shows the name and not
        /// the type name.
        /// </summary>
        public override System.String ToString() => Nombre;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.ElementId id = Autodesk.Revit.DB.ElementId.InvalidElementId;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.String nombre = StringTable.GetString56();
    }

    /// <summary>
    /// One straight leg of a planned route, from A to B, in Revit internal units. Both points start
    /// at the origin, and Orden stays 0 until BuildRouteSegments numbers the legs.
    /// </summary>
    public sealed class RouteSegment
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 orden;

        public System.Int32 Orden
        {
            get => orden;
            set => orden = value;
        }

        public Autodesk.Revit.DB.XYZ A
        {
            get => puntoA;
            set => puntoA = value;
        }

        public Autodesk.Revit.DB.XYZ B
        {
            get => puntoB;
            set => puntoB = value;
        }

        /// <summary>Longitud de la tirada en metros.</summary>
        public System.Double LongitudM
        {
            // A.DistanceTo(B) is in internal feet and is converted to metres here. A leg 1 ft long
            // reports 0.3048; a leg whose points are both still the origin reports 0.
            get => Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(A.DistanceTo(B), Autodesk.Revit.DB.UnitTypeId.Meters);
        }

        public System.String OrdenTexto
        {
            get => Orden.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        public System.String LongitudTexto
        {
            // Formats with a string-table format pattern and the current culture, so the decimal
            // separator follows the user's locale.
            get => LongitudM.ToString(StringTable.GetString267(), System.Globalization.CultureInfo.CurrentCulture);
        }

        public System.String Direccion
        {
            get
            {
                // Picks the dominant axis of B − A. The leg is vertical only when |Z| is strictly
                // greater than both |X| and |Y|; ties between X and Y go to the X label. For v =
                // (1, 1, 1), Z is not strictly larger, so the X label is returned.
                Autodesk.Revit.DB.XYZ v = B - A;
                System.Double aX = System.Math.Abs(v.X);
                System.Double aY = System.Math.Abs(v.Y);
                System.Double aZ = System.Math.Abs(v.Z);

                if (aZ > aX && aZ > aY) return v.Z > 0 ? SelreTix.Localization.Lang.Get(StringTable.CachedString701()) : SelreTix.Localization.Lang.Get(StringTable.CachedString700());
                if (aX >= aY) return SelreTix.Localization.Lang.Get(StringTable.CachedString702());
                return SelreTix.Localization.Lang.Get(StringTable.CachedString703());
            }
        }

        public System.String Flecha
        {
            get
            {
                // Uses the same axis test as Direccion but also reads the sign. Upward and
                // downward vertical legs get separate symbols. For horizontal legs, the sign of
                // the dominant component (X, or Y when |Y| > |X|) chooses between the positive and
                // negative symbols.
                Autodesk.Revit.DB.XYZ v = B - A;
                System.Double aX = System.Math.Abs(v.X);
                System.Double aY = System.Math.Abs(v.Y);
                System.Double aZ = System.Math.Abs(v.Z);

                if (aZ > aX && aZ > aY) return v.Z > 0 ? StringTable.CachedString705() : StringTable.CachedString704();
                if (aX >= aY) return v.X > 0 ? StringTable.CachedString707() : StringTable.CachedString706();
                return v.Y > 0 ? StringTable.CachedString707() : StringTable.CachedString706();
            }
        }

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.XYZ puntoA = Autodesk.Revit.DB.XYZ.Zero;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.XYZ puntoB = Autodesk.Revit.DB.XYZ.Zero;
    }

    /// <summary>
    /// Resultado de analizar los dos elementos seleccionados. El motivo alimenta el aviso
    /// cuando la seleccion no es valida.
    /// </summary>
    public sealed class RouteAnalysis
    {
        /// <summary>
        /// Stays false unless AnalyzeSelection reaches its final step, so any early return leaves
        /// the analysis marked invalid with Motivo set.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Boolean valida;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.String motivo = StringTable.GetString56();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private RouteDomain dominio;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.ElementId idA = Autodesk.Revit.DB.ElementId.InvalidElementId;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.ElementId idB = Autodesk.Revit.DB.ElementId.InvalidElementId;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.String nombreA = StringTable.GetString56();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.String nombreB = StringTable.GetString56();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.XYZ puntoA = Autodesk.Revit.DB.XYZ.Zero;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.XYZ puntoB = Autodesk.Revit.DB.XYZ.Zero;

        /// <summary>
        /// Both outward directions default to +Z until AnalyzeSelection fills them from the
        /// connectors.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.XYZ direccionA = Autodesk.Revit.DB.XYZ.BasisZ;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.XYZ direccionB = Autodesk.Revit.DB.XYZ.BasisZ;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.ElementId sistemaId = Autodesk.Revit.DB.ElementId.InvalidElementId;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private Autodesk.Revit.DB.ElementId nivelId = Autodesk.Revit.DB.ElementId.InvalidElementId;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Double radioPies;

        /// <summary>
        /// Read-only reference; callers add to this list and never replace it. An empty list makes
        /// AnalyzeSelection reject the selection.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Collections.Generic.List<TypeOption> tipos = new System.Collections.Generic.List<TypeOption>();

        public System.Boolean Valida
        {
            get => valida;
            set => valida = value;
        }

        public System.String Motivo
        {
            get => motivo;
            set => motivo = value;
        }

        public RouteDomain Dominio
        {
            get => dominio;
            set => dominio = value;
        }

        public Autodesk.Revit.DB.ElementId IdA
        {
            get => idA;
            set => idA = value;
        }

        public Autodesk.Revit.DB.ElementId IdB
        {
            get => idB;
            set => idB = value;
        }

        public System.String NombreA
        {
            get => nombreA;
            set => nombreA = value;
        }

        public System.String NombreB
        {
            get => nombreB;
            set => nombreB = value;
        }

        public Autodesk.Revit.DB.XYZ PuntoA
        {
            get => puntoA;
            set => puntoA = value;
        }

        public Autodesk.Revit.DB.XYZ PuntoB
        {
            get => puntoB;
            set => puntoB = value;
        }

        public Autodesk.Revit.DB.XYZ DireccionA
        {
            get => direccionA;
            set => direccionA = value;
        }

        public Autodesk.Revit.DB.XYZ DireccionB
        {
            get => direccionB;
            set => direccionB = value;
        }

        public Autodesk.Revit.DB.ElementId SistemaId
        {
            get => sistemaId;
            set => sistemaId = value;
        }

        public Autodesk.Revit.DB.ElementId NivelId
        {
            get => nivelId;
            set => nivelId = value;
        }

        /// <summary>Radio del primer conector, en pies.</summary>
        public System.Double RadioPies
        {
            get => radioPies;
            set => radioPies = value;
        }

        public System.Collections.Generic.List<TypeOption> Tipos
        {
            get => tipos;
        }

        /// <summary>Cota por defecto, en metros: la mayor de los dos conectores.</summary>
        public System.Double CotaSugeridaM
        {
            // Takes the higher of the two connector Z values, in feet, and converts it to metres.
            // With points at Z = 3.28 ft and Z = 9.8425 ft, the result is about 3.0.
            get => Autodesk.Revit.DB.UnitUtils.ConvertFromInternalUnits(System.Math.Max(PuntoA.Z, PuntoB.Z), Autodesk.Revit.DB.UnitTypeId.Meters);
        }
    }

    /// <summary>
    /// Counts and lists for reporting what was created: straight runs, elbows made and elbows that
    /// failed, the ids of created elements, and error texts. The two lists are read-only references
    /// to be filled in place.
    /// </summary>
    public sealed class CreationReport
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 tramosCreados;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 codosCreados;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 codosFallidos;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> creados = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Collections.Generic.List<System.String> errores = new System.Collections.Generic.List<System.String>();

        public System.Int32 TramosCreados
        {
            get => tramosCreados;
            set => tramosCreados = value;
        }

        public System.Int32 CodosCreados
        {
            get => codosCreados;
            set => codosCreados = value;
        }

        public System.Int32 CodosFallidos
        {
            get => codosFallidos;
            set => codosFallidos = value;
        }

        public System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> Creados
        {
            get => creados;
        }

        public System.Collections.Generic.List<System.String> Errores
        {
            get => errores;
        }
    }

    public static partial class RouteBuilder
    {
        private const System.String MODULO = "SelreTix";

        /// <summary>Tramo de salida desde cada conector, en metros.</summary>
        private const System.Double SALIDA_M = 0.300;

        /// <summary>Tramos mas cortos que esto, en metros, no se dibujan.</summary>
        private const System.Double MINIMO_M = 0.020;

        /// <summary>
        /// Validates the current selection step by step. Each failing check sets a localized Motivo
        /// and returns at once, with Valida still false. Only when all checks pass and at least one
        /// type option exists is Valida set to true. The order matters: element and connector data
        /// are gathered only after the count and domain checks, and the type list depends on the
        /// domain already chosen.
        /// </summary>
        public static RouteAnalysis AnalyzeSelection(Autodesk.Revit.DB.Document doc, Autodesk.Revit.UI.UIDocument uidoc)
        {
            RouteAnalysis result = new RouteAnalysis();

            // A null document or UI document cannot be read, so the analysis is returned as
            // invalid with its own message.
            if (doc == null || uidoc == null)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.GetString400());
                return result;
            }

            // Exactly two selected ids are required; one id, three ids or none all give the same
            // message.
            System.Collections.Generic.ICollection<Autodesk.Revit.DB.ElementId> ids = uidoc.Selection.GetElementIds();
            if (ids.Count != 2)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.CachedString708());
                return result;
            }

            // Ids that no longer resolve to an element are dropped, so the count is checked again.
            System.Collections.Generic.List<Autodesk.Revit.DB.Element> elements = ids.Select(doc.GetElement).Where(element => element != null).ToList();

            if (elements.Count != 2)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.CachedString708());
                return result;
            }

            // Connector lookup runs for each element separately. If either one has no usable
            // connector, the selection is rejected before any geometry is read.
            Autodesk.Revit.DB.Connector first = Conector(elements[0]);
            Autodesk.Revit.DB.Connector second = Conector(elements[1]);

            if (first == null || second == null)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.CachedString709());
                return result;
            }

            // Both connectors must belong to the same domain, for example both piping. A
            // piping-to-HVAC pair is refused here.
            if (first.Domain != second.Domain)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.CachedString710());
                return result;
            }

            // Dominio is written before the domain check, so a selection rejected there may still
            // carry HvacDuctFlex. Callers must test Valida before reading Dominio. Only piping and
            // HVAC domains pass the check.
            result.Dominio = first.Domain == Autodesk.Revit.DB.Domain.DomainPiping ? RouteDomain.Piping : RouteDomain.HvacDuctFlex; if (first.Domain != Autodesk.Revit.DB.Domain.DomainPiping && first.Domain != Autodesk.Revit.DB.Domain.DomainHvac)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.CachedString711());
                return result;
            }
            result.IdA = elements[0].Id;
            result.IdB = elements[1].Id;
            result.NombreA = elements[0].Name;
            result.NombreB = elements[1].Name;
            // Points and outward directions come from both connectors and are what
            // BuildRouteSegments later offsets and routes between.
            result.PuntoA = first.Origin;
            result.PuntoB = second.Origin;
            result.DireccionA = GetOutwardDirection(first);
            result.DireccionB = GetOutwardDirection(second);

            // Radius, system and level are all taken from the first element and its connector,
            // never from the second.
            result.RadioPies = GetRadius(first);
            result.SistemaId = GetSystemId(doc, first, elements[0], result.Dominio);

            result.NivelId = GetLevelId(doc, elements[0]);

            // Type options depend on the domain chosen above, so this step must follow the domain
            // assignment.
            foreach (TypeOption option in GetTypeOptions(doc, result.Dominio))
                result.Tipos.Add(option);

            // Everything else is already filled, but without a type to build with the analysis
            // stays invalid.
            if (result.Tipos.Count == 0)
            {
                result.Motivo = SelreTix.Localization.Lang.Get(StringTable.CachedString712());
                return result;
            }

            result.Valida = true;
            return result;
        }

        /// <summary>
        /// Construye la tirada entre los dos conectores a la cota indicada. Los tramos
        /// por debajo del minimo se descartan para no dejar tubos de longitud casi cero.
        /// </summary>
        public static System.Collections.Generic.List<RouteSegment> BuildRouteSegments(RouteAnalysis analysis, System.Double cotaM)
        {
            System.Collections.Generic.List<RouteSegment> segments = new System.Collections.Generic.List<RouteSegment>();
            // An absent or invalid analysis gives an empty list instead of an exception.
            if (analysis == null || !analysis.Valida) return segments;

            // SALIDA_M and the target height are converted from metres to internal feet, so every
            // point below is in the same units as the connector origins.
            System.Double salida = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(SALIDA_M, Autodesk.Revit.DB.UnitTypeId.Meters);
            System.Double cota = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(cotaM, Autodesk.Revit.DB.UnitTypeId.Meters);

            Autodesk.Revit.DB.XYZ start = analysis.PuntoA;
            // Each end first steps SALIDA_M out along its connector's outward direction, so the
            // route leaves and enters each connector along that direction before turning.
            Autodesk.Revit.DB.XYZ startOut = start + (analysis.DireccionA * salida);
            Autodesk.Revit.DB.XYZ end = analysis.PuntoB;
            Autodesk.Revit.DB.XYZ endOut = end + (analysis.DireccionB * salida);

            // Sale del conector, sube en vertical a la cota indicada, recorre en X y luego en Y
            // hasta la vertical de la llegada y baja hasta ella. Los tramos con distancia
            // inferior al minimo se omiten.
            Autodesk.Revit.DB.XYZ upStart = new Autodesk.Revit.DB.XYZ(startOut.X, startOut.Y, cota);
            // The route runs along X first and then along Y. The corner takes X from the far end
            // and Y from the near end, and all three of these points lie at the chosen height.
            Autodesk.Revit.DB.XYZ corner = new Autodesk.Revit.DB.XYZ(endOut.X, startOut.Y, cota);
            Autodesk.Revit.DB.XYZ overEnd = new Autodesk.Revit.DB.XYZ(endOut.X, endOut.Y, cota);

            // Six legs are tried: out, vertical to the height, along X, along Y, vertical back
            // down, and in. Example in metres: A at (0,0,1) facing +X, B at (3,2,1) facing −X,
            // height 2.5. The legs are 0.3, 1.5, 2.4, 2.0, 1.5 and 0.3. With height 1, the two
            // vertical legs have zero length and are dropped, leaving four.
            AddSegment(segments, start, startOut);
            AddSegment(segments, startOut, upStart);
            AddSegment(segments, upStart, corner);
            AddSegment(segments, corner, overEnd);
            AddSegment(segments, overEnd, endOut);
            AddSegment(segments, endOut, end);

            // Numbering happens after short legs are dropped, so Orden always runs 1..n with no
            // gaps. In the four-leg example, the X leg becomes number 2.
            for (System.Int32 i = 0; i < segments.Count; i++) segments[i].Orden = i + 1;

            return segments;
        }

        /// <summary>
        /// Adds a leg only when it is at least MINIMO_M long. A leg exactly at the minimum is kept,
        /// because only a strictly shorter distance is skipped.
        /// </summary>
        /// <summary>
        /// Dibuja el recorrido: un tubo recto por tramo, del tipo elegido, en el sistema y nivel del
        /// análisis, y un codo entre cada par de tramos seguidos (si Revit no lo puede poner, queda
        /// contado como fallido).
        /// </summary>
        public static CreationReport CreateRoute(Document doc, RouteAnalysis analysis, IList<RouteSegment> tramos, ElementId tipoId)
        {
            var informe = new CreationReport();
            Autodesk.Revit.DB.Plumbing.Pipe anterior = null;
            foreach (RouteSegment tramo in tramos ?? new List<RouteSegment>())
            {
                try
                {
                    var tubo = Autodesk.Revit.DB.Plumbing.Pipe.Create(doc, analysis.SistemaId, tipoId, analysis.NivelId, tramo.A, tramo.B);
                    if (analysis.RadioPies > 0) tubo.Diameter = analysis.RadioPies * 2;
                    informe.TramosCreados++;
                    informe.Creados.Add(tubo.Id);
                    if (anterior != null)
                    {
                        try
                        {
                            var codo = doc.Create.NewElbowFitting(Conector(anterior, tramo.A), Conector(tubo, tramo.A));
                            informe.CodosCreados++;
                            informe.Creados.Add(codo.Id);
                        }
                        catch (Exception ex) { informe.CodosFallidos++; informe.Errores.Add(ex.Message); }
                    }
                    anterior = tubo;
                }
                catch (Exception ex) { informe.Errores.Add(ex.Message); }
            }
            return informe;
        }

        /// <summary>The element's first free connector, or its first one when all are joined; null if it has none.</summary>
        internal static Connector Conector(Element elemento)
        {
            List<Connector> todos = Conectores(elemento);
            return todos.FirstOrDefault(c => !c.IsConnected) ?? todos.FirstOrDefault();
        }

        /// <summary>The run's connector nearest to the point; null if it has none.</summary>
        internal static Connector Conector(MEPCurve tramo, XYZ punto) =>
            Conectores(tramo).OrderBy(c => c.Origin.DistanceTo(punto)).FirstOrDefault();

        private static List<Connector> Conectores(Element elemento)
        {
            ConnectorManager gestor = (elemento as MEPCurve)?.ConnectorManager ?? (elemento as FamilyInstance)?.MEPModel?.ConnectorManager;
            return gestor?.Connectors.Cast<Connector>().ToList() ?? new List<Connector>();
        }

        /// <summary>Direction in which a run leaves the connector: its Z axis.</summary>
        private static XYZ GetOutwardDirection(Connector conector) => conector.CoordinateSystem?.BasisZ ?? XYZ.BasisZ;

        private static System.Double GetRadius(Connector conector)
        {
            try { return conector.Radius; }
            catch (Exception) { return 0; }
        }

        /// <summary>System type of the connector's system, which the new runs take; invalid when it has none.</summary>
        private static ElementId GetSystemId(Document doc, Connector conector, Element elemento, RouteDomain dominio)
        {
            MEPSystem sistema = conector.MEPSystem ?? (elemento as MEPCurve)?.MEPSystem;
            return sistema?.GetTypeId() ?? ElementId.InvalidElementId;
        }

        /// <summary>The element's level, or the lowest level of the model when it has none.</summary>
        private static ElementId GetLevelId(Document doc, Element elemento)
        {
            if (elemento.LevelId != null && elemento.LevelId != ElementId.InvalidElementId) return elemento.LevelId;
            Level nivel = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).FirstOrDefault();
            return nivel?.Id ?? ElementId.InvalidElementId;
        }

        /// <summary>Pipe types for piping, flexible duct types for ducts, ordered by name.</summary>
        private static IEnumerable<TypeOption> GetTypeOptions(Document doc, RouteDomain dominio)
        {
            System.Type clase = dominio == RouteDomain.Piping ? typeof(Autodesk.Revit.DB.Plumbing.PipeType) : typeof(Autodesk.Revit.DB.Mechanical.FlexDuctType);
            return new FilteredElementCollector(doc).OfClass(clase).OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                .Select(t => new TypeOption { Id = t.Id, Nombre = t.Name });
        }

        private static void AddSegment(System.Collections.Generic.List<RouteSegment> segments, Autodesk.Revit.DB.XYZ from, Autodesk.Revit.DB.XYZ to)
        {
            // The threshold is converted to feet on each call so it can be compared with
            // DistanceTo, which works in internal units.
            System.Double minimo = Autodesk.Revit.DB.UnitUtils.ConvertToInternalUnits(MINIMO_M, Autodesk.Revit.DB.UnitTypeId.Meters);
            if (from.DistanceTo(to) < minimo) return;

            segments.Add(new RouteSegment { A = from, B = to });
        }
    }

    /// <summary>
    /// Resumen por sector: los metros de cada servicio y el número de aparatos.
    /// </summary>
    public sealed class SectorSummary
    {
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.String sector = StringTable.GetString56();

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Double tuberiaM;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Double ductoM;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Double conduitM;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Double bandejaM;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 equipos;

        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 aparatos;

        /// <summary>
        /// Count of every element added to this sector, whatever its category. It therefore
        /// includes the linear elements as well as Equipos and Aparatos.
        /// </summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private System.Int32 total;

        /// <summary>Identificadores de todo lo contado.</summary>
        [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
        private readonly System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> ids = new System.Collections.Generic.List<Autodesk.Revit.DB.ElementId>();

        public System.String Sector
        {
            get => sector;
            set => sector = value;
        }

        /// <summary>Metros de tubería.</summary>
        public System.Double TuberiaM
        {
            get => tuberiaM;
            set => tuberiaM = value;
        }

        /// <summary>Metros de conducto de aire.</summary>
        public System.Double DuctoM
        {
            get => ductoM;
            set => ductoM = value;
        }

        /// <summary>Metros de tubería de cableado (conduit).</summary>
        public System.Double ConduitM
        {
            get => conduitM;
            set => conduitM = value;
        }

        /// <summary>Metros de bandeja de cable.</summary>
        public System.Double BandejaM
        {
            get => bandejaM;
            set => bandejaM = value;
        }

        /// <summary>Equipos mecánicos y eléctricos.</summary>
        public System.Int32 Equipos
        {
            get => equipos;
            set => equipos = value;
        }

        /// <summary>Resto de elementos contados: aparatos sanitarios, rociadores y terminales de aire.</summary>
        public System.Int32 Aparatos
        {
            get => aparatos;
            set => aparatos = value;
        }

        public System.Int32 Total
        {
            get => total;
            set => total = value;
        }

        public System.Collections.Generic.List<Autodesk.Revit.DB.ElementId> Ids
        {
            get => ids;
        }

        public System.String TuberiaTexto
        {
            get => FormatMeters(TuberiaM);
        }

        public System.String DuctoTexto
        {
            get => FormatMeters(DuctoM);
        }

        public System.String ConduitTexto
        {
            get => FormatMeters(ConduitM);
        }

        public System.String BandejaTexto
        {
            get => FormatMeters(BandejaM);
        }

        /// <summary>
        /// Zero and negative lengths both give the string-table placeholder instead of a number.
        /// Positive values use a string-table format with the current culture.
        /// </summary>
        private static System.String FormatMeters(System.Double metros) => metros <= 0 ? StringTable.GetString268() : metros.ToString(StringTable.CachedString733(), System.Globalization.CultureInfo.CurrentCulture);

        public System.String EquiposTexto
        {
            // A zero count shows the same placeholder as an empty length, so an empty column reads
            // the same across lengths and counts.
            get => Equipos == 0 ? StringTable.GetString268() : Equipos.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        public System.String AparatosTexto
        {
            get => Aparatos == 0 ? StringTable.GetString268() : Aparatos.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }
    }

    /// <summary>
    /// Cuenta tuberia, conducto de aire, conduit, bandeja y aparatos por sector del edificio.
    /// </summary>
    public static partial class SummaryBuilder
    {
        private const System.String MODULO = "SelreTix";

        /// <summary>Las categorias que se cuentan.</summary>
        public static readonly Autodesk.Revit.DB.BuiltInCategory[] Categorias = new Autodesk.Revit.DB.BuiltInCategory[]
        {
            Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves,
            Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves,

            Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves,
            Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves,

            Autodesk.Revit.DB.BuiltInCategory.OST_Conduit,
            Autodesk.Revit.DB.BuiltInCategory.OST_CableTray,

            Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment,
            Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment,

            Autodesk.Revit.DB.BuiltInCategory.OST_PlumbingFixtures,
            Autodesk.Revit.DB.BuiltInCategory.OST_Sprinklers,
            Autodesk.Revit.DB.BuiltInCategory.OST_DuctTerminal,
        };

        /// <summary>
        /// Sums every field of the given sectors into a new summary labelled with a localized total
        /// name. An empty sequence gives a row of zeros with an empty id list.
        /// </summary>
        private static SectorSummary BuildTotal(System.Collections.Generic.IEnumerable<SectorSummary> sectors)
        {
            SectorSummary total = new SectorSummary { Sector = SelreTix.Localization.Lang.Get(StringTable.CachedString737()) };

            foreach (SectorSummary sector in sectors)
            {
                total.TuberiaM += sector.TuberiaM;
                total.DuctoM += sector.DuctoM;
                total.ConduitM += sector.ConduitM;
                total.BandejaM += sector.BandejaM;
                total.Equipos += sector.Equipos;
                total.Aparatos += sector.Aparatos;
                total.Total += sector.Total;
                // Ids are appended sector after sector, so an element counted in two sectors
                // appears twice in the total.
                total.Ids.AddRange(sector.Ids);
            }

            return total;
        }

        /// <summary>El resumen en texto separado por tabuladores.</summary>
        public static System.String ToTsv(System.Collections.Generic.IList<SectorSummary> summaries)
        {
            // Writes a header of eight tab-separated localized column names, ended by '\n'. Each
            // data row below has the same eight columns in the same order.
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(SelreTix.Localization.Lang.Get(StringTable.CachedString738())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString739())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString740())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString741())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString742())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString743())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString744())).Append('\t')
              .Append(SelreTix.Localization.Lang.Get(StringTable.CachedString745())).Append('\n');

            // Rows appear in list order. Any total row is written only if the caller has included
            // it in the list; a null list throws when iterated.
            foreach (SectorSummary summary in summaries)
            {
                // Raw numeric values are written here, not the *Texto forms, so zeros come out
                // through the same format as other values. The current culture sets the decimal
                // separator; tabs keep a comma decimal separator from splitting columns.
                sb.Append(summary.Sector).Append('\t')
                  .Append(summary.TuberiaM.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture)).Append('\t')
                  .Append(summary.DuctoM.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture)).Append('\t')
                  .Append(summary.ConduitM.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture)).Append('\t')
                  .Append(summary.BandejaM.ToString(StringTable.GetString271(), System.Globalization.CultureInfo.CurrentCulture)).Append('\t')
                  .Append(summary.Equipos.ToString(System.Globalization.CultureInfo.CurrentCulture)).Append('\t')
                  .Append(summary.Aparatos.ToString(System.Globalization.CultureInfo.CurrentCulture)).Append('\t')
                  .Append(summary.Total.ToString(System.Globalization.CultureInfo.CurrentCulture)).Append('\n');
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reparto por cajas de referencia: cada elemento va a la caja que contiene su centro, no a
        /// la que su caja toca, así un tramo largo no se cuenta dos veces. Una fila por caja, en el
        /// orden de sus nombres; lo que no cae en ninguna va a "sin sector"; al final, el total.
        /// </summary>
        public static List<SectorSummary> ByScopeBoxes(Document doc, IEnumerable<Element> elementos)
        {
            var cajas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_VolumeOfInterest).WhereElementIsNotElementType()
                .Select(c => (c.Name, Caja: c.get_BoundingBox(null))).Where(c => c.Caja != null)
                .OrderBy(c => c.Name, StringComparer.CurrentCulture).ToList();
            return Distribute(elementos, cajas.Select(c => c.Name), e =>
            {
                XYZ centro = GetCentre(e);
                return centro == null ? null : cajas.FirstOrDefault(c => Contains(c.Caja, centro)).Name;
            });
        }

        /// <summary>
        /// Reparto por niveles: una fila por nivel, de abajo arriba; lo que no tiene nivel va a
        /// "sin sector"; al final, el total.
        /// </summary>
        public static List<SectorSummary> ByLevels(Document doc, IEnumerable<Element> elementos)
        {
            var niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(n => n.Elevation).Select(n => n.Name);
            return Distribute(elementos, niveles, e => (doc.GetElement(e.LevelId) as Level)?.Name);
        }

        private static List<SectorSummary> Distribute(IEnumerable<Element> elementos, IEnumerable<string> sectores, Func<Element, string> sectorDe)
        {
            var porNombre = new Dictionary<string, SectorSummary>();
            var filas = new List<SectorSummary>();
            foreach (string nombre in sectores)
            {
                if (porNombre.ContainsKey(nombre)) continue;
                porNombre[nombre] = new SectorSummary { Sector = nombre };
                filas.Add(porNombre[nombre]);
            }
            var sinSector = new SectorSummary { Sector = SelreTix.Localization.Lang.Get("Sec_SinSector") };
            foreach (Element elemento in elementos ?? Enumerable.Empty<Element>())
            {
                string nombre = sectorDe(elemento);
                AddElement(nombre != null && porNombre.TryGetValue(nombre, out SectorSummary fila) ? fila : sinSector, elemento);
            }
            if (sinSector.Total > 0) filas.Add(sinSector);
            filas.Add(BuildTotal(filas));
            return filas;
        }

        /// <summary>Centro de la caja del elemento; sin caja, su punto o el medio de su curva.</summary>
        private static XYZ GetCentre(Element elemento)
        {
            BoundingBoxXYZ caja = elemento.get_BoundingBox(null);
            if (caja != null) return caja.Transform.OfPoint((caja.Min + caja.Max) / 2);
            if (elemento.Location is LocationPoint punto) return punto.Point;
            return (elemento.Location as LocationCurve)?.Curve?.Evaluate(0.5, true);
        }

        private static bool Contains(BoundingBoxXYZ caja, XYZ punto)
        {
            XYZ p = caja.Transform.Inverse.OfPoint(punto);
            return p.X >= caja.Min.X && p.X <= caja.Max.X && p.Y >= caja.Min.Y && p.Y <= caja.Max.Y && p.Z >= caja.Min.Z && p.Z <= caja.Max.Z;
        }

        private static System.Double GetLengthMeters(Element elemento)
        {
            Curve curva = (elemento.Location as LocationCurve)?.Curve;
            return curva == null ? 0 : UnitUtils.ConvertFromInternalUnits(curva.Length, UnitTypeId.Meters);
        }

        private static void AddElement(SectorSummary summary, Autodesk.Revit.DB.Element element)
        {
            // An element with no category is mapped to −1, which matches no case and falls to the
            // default branch.
            Autodesk.Revit.DB.BuiltInCategory categoria = (Autodesk.Revit.DB.BuiltInCategory)(element.Category != null ? (System.Int32)element.Category.GetBuiltInCategory() : -1);

            // Total and the id list grow for every element, before and regardless of the category
            // branch below.
            summary.Total++;
            summary.Ids.Add(element.Id);
            switch (categoria)
            {
                case Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves:
                case Autodesk.Revit.DB.BuiltInCategory.OST_FlexPipeCurves:
                    // Lengths of rigid and flexible pipe are added together into one piping
                    // figure; ducts below are combined the same way.
                    summary.TuberiaM += GetLengthMeters(element);
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_FlexDuctCurves:
                case Autodesk.Revit.DB.BuiltInCategory.OST_DuctCurves:
                    summary.DuctoM += GetLengthMeters(element);
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_Conduit:
                    summary.ConduitM += GetLengthMeters(element);
                    break;
                case Autodesk.Revit.DB.BuiltInCategory.OST_CableTray:
                    summary.BandejaM += GetLengthMeters(element);
                    break;
                // Mechanical and electrical equipment share one count and add no length.
                case Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment:
                case Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment:
                    summary.Equipos++;
                    break;
                // Every other category, including a missing category, is counted as Aparatos. This
                // covers plumbing fixtures, sprinklers and air terminals.
                default:
                    summary.Aparatos++;
                    break;
            }
        }
    }
}
