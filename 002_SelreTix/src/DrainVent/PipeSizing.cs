/*
 * Defines the small value types that the routing screens bind to (level, named system, size
 * option, picked point and per-conduit result) and the shared helpers that list diameters and join
 * two runs at a shared point. GetSizes builds a sorted, duplicate-free list of diameters, trying
 * the model's own sources first and a fixed series last. ConectarCodoYCaja finds each run's
 * connector at the shared point, tries an elbow and then a junction box, and writes every outcome
 * into the RouteResult it receives. The remaining helpers convert between Revit's internal feet
 * and the metre-based Point3.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using App.Layout;
using App.Text;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.DB.Plumbing;
using Electrical.Catalog;
using SelreTix.Localization;

namespace DrainVent
{
    /// <summary>Nivel de Revit al que se cuelgan los conduits nuevos.</summary>
    public sealed class LevelChoice
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        /// <summary>
        /// The default name comes from the string table, and ToString returns Nombre so list
        /// controls show it directly.
        /// </summary>
        public string Nombre { get; set; } = StringTable.GetString56();
        public double CotaM { get; set; }
        public override string ToString() { return Nombre; }
    }

    /// <summary>Sistema de tuberías/conductos de Revit (para poder asignarlo al nuevo tramo).</summary>
    public sealed class NamedChoice
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = StringTable.GetString56();
        public override string ToString() { return Nombre; }
    }

    /// <summary>Una opción de tamaño (DN).</summary>
    public sealed class PipeSize
    {
        public double Mm { get; set; }
        /// <summary>
        /// The label is rebuilt from Mm on every read with current-culture formatting plus a
        /// suffix, so changing Mm changes the text shown.
        /// </summary>
        public string Nombre { get { return Mm.ToString(StringTable.GetString314(), System.Globalization.CultureInfo.CurrentCulture) + StringTable.GetString270(); } }
        public override string ToString() { return Nombre; }
    }

    /// <summary>
    /// Un punto del recorrido elegido a mano. Si viene de un equipo, lleva el Id de Revit
    /// del equipo.
    /// </summary>
    public sealed class EquipmentLink
    {
        public Point3 Punto { get; set; }
        /// <summary>
        /// Zero means the point was picked by hand; any non-zero id makes DesdeEquipo true.
        /// </summary>
        public long IdEquipo { get; set; }
        public bool DesdeEquipo { get { return IdEquipo != 0; } }
    }

    /// <summary>Resultado de crear un conduit, para mostrarlo en la lista.</summary>
    public sealed class RouteResult
    {
        public MEPCurve Conduit { get; set; }
        /// <summary>
        /// The list reference never changes and starts empty; callers add the ids of every element
        /// they create for this conduit.
        /// </summary>
        public List<ElementId> Nuevos { get; } = new List<ElementId>();
        public bool Codo { get; set; }
        public bool Caja { get; set; }
        public bool CodoFallido { get; set; }
        public bool SinCaja { get; set; }
        public bool Enganchado { get; set; }
        public string Error { get; set; } = StringTable.GetString56();
        /// <summary>
        /// True only when Error is null or empty and a conduit was actually created.
        /// </summary>
        public bool Hecho { get { return string.IsNullOrEmpty(Error) && Conduit != null; } }
    }

    /// <summary>Utilidades compartidas por las dos pesta\u00f1as.</summary>
    public static partial class PipeSizing
    {
        private const string MODULO = "SelreTix";
        /// <summary>
        /// Fallback diameters that GetSizes uses only when neither model source yields a value, in
        /// the same unit as PipeSize.Mm.
        /// </summary>
        private static readonly double[] SerieMetrica = new[] { 16.0, 21.0, 27.0, 35.0, 41.0, 53.0, 63.0, 78.0, 91.0, 103.0 };
        private static readonly double[] SerieSanitaria = new[] { 25.0, 32.0, 40.0, 50.0, 63.0, 75.0, 90.0, 110.0, 160.0, 200.0 };
        private static readonly BuiltInCategory[] CategoriasCaja = new[]
        {
            BuiltInCategory.OST_ElectricalFixtures, BuiltInCategory.OST_ElectricalEquipment, BuiltInCategory.OST_ConduitFitting
        };

        private static readonly string[] PalabrasCaja = new[]
        {
            StringTable.GetString944(), StringTable.GetString945(), StringTable.GetString946(), StringTable.GetString947(), StringTable.GetString948(), StringTable.GetString949(),
            StringTable.GetString950(), StringTable.GetString951(), StringTable.GetString952(), StringTable.GetString953(), StringTable.GetString954(), StringTable.GetString955(), StringTable.GetString956()
        };

        /// <summary>
        /// Drops Z and returns the plan direction as a unit vector, so (3, 4, 7) becomes (0.6, 0.8,
        /// 0); plan lengths under 1e-6 return the zero vector instead of normalising noise.
        /// </summary>
        private static Point3 LimpiarPlano(XYZ p)
        {
            Point3 v = new Point3(p.X, p.Y, 0);
            if (v.Largo < 1e-6) return new Point3(0, 0, 0);
            return v.Normalized();
        }

        /// <summary>
        /// Diámetros que pondrá la columna "Tamaño" de cada pestaña: de los tipos definidos en el
        /// modelo si los hay; si no, la serie habitual.
        /// </summary>
        public static List<PipeSize> GetSizes(Document doc, ElementId sistemaId)
        {
            // A SortedSet keeps values ascending and drops duplicates, so sources giving 21, 16
            // and 21 produce 16, 21.
            SortedSet<double> medidas = new SortedSet<double>();
            MedidasDeLosTipos(doc, sistemaId, medidas);
            // Each source is consulted only while the set is still empty, so model values are
            // never mixed with the fixed series.
            if (medidas.Count == 0) SistemasDePlano(doc, medidas);
            if (medidas.Count == 0) { foreach (double v in SerieMetrica) medidas.Add(v); }
            List<PipeSize> salida = new List<PipeSize>();
            foreach (double v in medidas) salida.Add(new PipeSize { Mm = v });
            return salida;
        }

        /// <summary>Medidas (mm) de los tramos del modelo que son de ese tipo.</summary>
        private static void MedidasDeLosTipos(Document doc, ElementId sistemaId, SortedSet<double> medidas)
        {
            if (doc == null || sistemaId == null || sistemaId == ElementId.InvalidElementId) return;
            foreach (MEPCurve tramo in new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).Cast<MEPCurve>())
                if (tramo.GetTypeId() == sistemaId) AgregarMedida(tramo, medidas);
        }

        /// <summary>Medidas (mm) de todos los tramos dibujados en el modelo.</summary>
        private static void SistemasDePlano(Document doc, SortedSet<double> medidas)
        {
            if (doc == null) return;
            foreach (MEPCurve tramo in new FilteredElementCollector(doc).OfClass(typeof(MEPCurve)).Cast<MEPCurve>())
                AgregarMedida(tramo, medidas);
        }

        private static void AgregarMedida(MEPCurve tramo, SortedSet<double> medidas)
        {
            double pies = tramo.Diameter > 0 ? tramo.Diameter : tramo.Width;
            if (pies > 0) medidas.Add(Math.Round(MmDe(pies), 1));
        }

        /// <summary>Un codo entre los dos conectores; false si Revit no lo puede poner.</summary>
        private static bool ConectarCodo(Document doc, Connector ce, Connector cn)
        {
            try
            {
                return doc.Create.NewElbowFitting(ce, cn) != null;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Una caja de derivación en el punto compartido. Sin familia de caja cargada queda marcado
        /// SinCaja; false si no se pudo colocar.
        /// </summary>
        private static bool ConectarConCaja(Document doc, XYZ punto, Level level, FamilySymbol caja, RouteResult r)
        {
            if (caja == null)
            {
                r.SinCaja = true;
                return false;
            }
            try
            {
                if (!caja.IsActive) caja.Activate();
                FamilyInstance instancia = doc.Create.NewFamilyInstance(punto, caja, level, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                r.Nuevos.Add(instancia.Id);
                r.Caja = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static double MmDe(double ft)
        {
            // Revit stores lengths in feet internally; this converts them to millimetres.
            return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Millimeters);
        }

        /// <summary>
        /// Une dos tramos en el punto compartido: con un codo si se puede; si no, con una
        /// caja de derivación.
        /// </summary>
        private static void ConectarCodoYCaja(Document doc, MEPCurve existente, MEPCurve nuevo,
            XYZ puntoCompartido, Level level, FamilySymbol caja, RouteResult r)
        {
            Connector ce = RouteBuilder.Conector(existente, puntoCompartido);
            Connector cn = RouteBuilder.Conector(nuevo, puntoCompartido);
            // Without a connector on either run at that point, neither an elbow nor a box is
            // attempted and the result is marked as failed.
            if (ce == null || cn == null)
            {
                r.CodoFallido = true;
                return;
            }

            // Already joined runs return without setting any flag, so Codo, Caja and CodoFallido
            // keep their earlier values.
            if (ce.IsConnectedTo(cn)) return;
            if (ConectarCodo(doc, ce, cn))
            {
                r.Codo = true;
                return;
            }

            // El codo no se pudo poner: caja derivación
            if (ConectarConCaja(doc, puntoCompartido, level, caja, r)) return;

            // Reached only when both the elbow and the box have failed.
            r.CodoFallido = true;
        }

        private static Point3 RevitAMetrosXyz(XYZ p)
        {
            // Converts each coordinate from feet to metres; MetrosARevitXyz is the inverse, so a
            // round trip restores the point up to floating-point error.
            return new Point3(MetrosDe(p.X), MetrosDe(p.Y), MetrosDe(p.Z));
        }

        private static XYZ MetrosARevitXyz(Point3 p)
        {
            return new XYZ(PiesDe(p.X), PiesDe(p.Y), PiesDe(p.Z));
        }

        private static double MetrosDe(double ft)
        {
            return UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters);
        }

        private static double PiesDe(double m)
        {
            return UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
        }

        /// <summary>Tipos de tubería del modelo, ordenados por nombre.</summary>
        public static List<ElementRef> GetPipeTypes(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(PipeType)).Cast<Element>()
                .Select(t => new ElementRef { Id = t.Id, Nombre = t.Name })
                .OrderBy(t => t.Nombre).ToList();

        /// <summary>Diámetros de las tuberías de ese tipo en el modelo; si no hay ninguna, la serie sanitaria.</summary>
        public static List<PipeSize> GetPipeSizes(Document doc, ElementId tipoId)
        {
            SortedSet<double> medidas = new SortedSet<double>();
            MedidasDeLosTipos(doc, tipoId, medidas);
            if (medidas.Count == 0) { foreach (double v in SerieSanitaria) medidas.Add(v); }
            return medidas.Select(v => new PipeSize { Mm = v }).ToList();
        }

        /// <summary>Pendiente mínima (%) de la norma activa para el diámetro: la primera fila que lo alcanza, o la última.</summary>
        public static double MinimumSlope(double diametroMm)
        {
            List<DrainSlopeRule> reglas = SizingTables.GetSlopeRules(SizingTables.ActiveStandard()).OrderBy(r => r.HastaDiametroMm).ToList();
            if (reglas.Count == 0) return 0;
            return (reglas.FirstOrDefault(r => diametroMm <= r.HastaDiametroMm) ?? reglas[reglas.Count - 1]).PendienteMinPct;
        }

        /// <summary>Niveles del modelo por cota, para la cota de los tramos verticales.</summary>
        public static List<LevelChoice> GetLevels(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation)
                .Select(l => new LevelChoice { Id = l.Id, Nombre = l.Name, CotaM = MetrosDe(l.Elevation) }).ToList();

        /// <summary>Sistemas de tubería del modelo, ordenados por nombre.</summary>
        public static List<NamedChoice> GetPipingSystems(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(Autodesk.Revit.DB.Plumbing.PipingSystemType)).Cast<Element>()
                .Select(t => new NamedChoice { Id = t.Id, Nombre = t.Name })
                .OrderBy(t => t.Nombre).ToList();

        /// <summary>Ejes de la vista en planta: derecha y adelante pegados a los ejes del mundo.</summary>
        public static ViewAxes EjesDe(View vista)
            => RouteMath.HorizontalView(new ViewAxes { Derecha = LimpiarPlano(vista.RightDirection), Adelante = LimpiarPlano(vista.UpDirection) });

        /// <summary>El nivel más cercano por debajo de la cota (m); si no hay ninguno debajo, el más bajo.</summary>
        public static Level NivelMasCercano(Document doc, View vista, double cotaM)
        {
            List<Level> niveles = new FilteredElementCollector(doc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            return niveles.LastOrDefault(l => MetrosDe(l.Elevation) <= cotaM + 1e-6) ?? niveles.FirstOrDefault();
        }

        /// <summary>El punto de arranque en un equipo: su conector libre, o su punto de inserción.</summary>
        public static EquipmentLink EquipoADatos(Document doc, ElementId id)
        {
            Element equipo = doc.GetElement(id);
            XYZ punto = RouteBuilder.Conector(equipo)?.Origin ?? (equipo?.Location as LocationPoint)?.Point;
            return punto == null ? null : new EquipmentLink { Punto = RevitAMetrosXyz(punto), IdEquipo = id.Value };
        }

        /// <summary>Plano de trabajo horizontal a la cota del nivel de la vista, donde se marcan los puntos.</summary>
        public static Plane AlcanceQueConvieneEn(Document doc, View vista)
            => Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, vista?.GenLevel?.Elevation ?? 0));

        /// <summary>Pone el plano de trabajo en la vista y devuelve el que tenía, para devolverlo al terminar.</summary>
        public static SketchPlane EmpezarSinVuelos(Document doc, View vista, Plane plano)
        {
            SketchPlane previo = vista.SketchPlane;
            using (Transaction t = new Transaction(doc, Lang.Get("Tub_Plano")))
            {
                t.Start();
                vista.SketchPlane = SketchPlane.Create(doc, plano);
                t.Commit();
            }
            return previo;
        }

        /// <summary>Devuelve a la vista el plano de trabajo que tenía; nada si no tenía.</summary>
        public static void ElegirAlcance(Document doc, View vista, SketchPlane previo)
        {
            if (previo == null) return;
            using (Transaction t = new Transaction(doc, Lang.Get("Tub_Plano")))
            {
                t.Start();
                vista.SketchPlane = previo;
                t.Commit();
            }
        }

        /// <summary>
        /// Crea un tramo: una tubería con su sistema o una bandeja, del tipo y diámetro elegidos, en
        /// el nivel; lo une al tramo anterior con un codo o, si no se puede, con una caja de paso.
        /// Sin tramo anterior y arrancando en un equipo, lo engancha al conector del equipo.
        /// </summary>
        public static RouteResult CrearTramo(Document doc, Segment tramo, PipeFamily familia, ElementId tipoId, ElementId sistemaId,
            double diametroMm, Level nivel, MEPCurve anterior, EquipmentLink inicio)
        {
            RouteResult r = new RouteResult();
            XYZ a = MetrosARevitXyz(tramo.Start);
            try
            {
                MEPCurve nuevo = familia == PipeFamily.Tuberia
                    ? (MEPCurve)Autodesk.Revit.DB.Plumbing.Pipe.Create(doc, sistemaId, tipoId, nivel.Id, a, MetrosARevitXyz(tramo.End))
                    : Autodesk.Revit.DB.Electrical.CableTray.Create(doc, tipoId, a, MetrosARevitXyz(tramo.End), nivel.Id);
                if (diametroMm > 0 && familia == PipeFamily.Tuberia) nuevo.Diameter = PiesDe(diametroMm / 1000);
                else if (diametroMm > 0) nuevo.Width = PiesDe(diametroMm / 1000);
                r.Conduit = nuevo;
                r.Nuevos.Add(nuevo.Id);
                r.Error = string.Empty;
                if (anterior != null) ConectarCodoYCaja(doc, anterior, nuevo, a, nivel, BuscarCaja(doc), r);
                else if (inicio != null && inicio.DesdeEquipo) r.Enganchado = Enganchar(doc, nuevo, inicio, a);
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
            }
            return r;
        }

        /// <summary>Une el tramo al conector libre del equipo de arranque; false si no se pudo.</summary>
        private static bool Enganchar(Document doc, MEPCurve nuevo, EquipmentLink inicio, XYZ punto)
        {
            Connector ce = RouteBuilder.Conector(doc.GetElement(new ElementId(inicio.IdEquipo)));
            Connector cn = RouteBuilder.Conector(nuevo, punto);
            if (ce == null || cn == null) return false;
            try
            {
                ce.ConnectTo(cn);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>El primer tipo de familia de caja de paso cargado: de las categorías de caja y con una palabra de caja en el nombre.</summary>
        private static FamilySymbol BuscarCaja(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.Category != null && CategoriasCaja.Contains((BuiltInCategory)s.Category.Id.IntegerValue)
                    && PalabrasCaja.Any(p => (s.FamilyName + " " + s.Name).IndexOf(p, StringComparison.CurrentCultureIgnoreCase) >= 0));
    }
}
