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

namespace DrainVent
{
    // ============================================================
    //  ETAPA 44 - ESTRUCTURAS COMPARTIDAS  (parte 1 de 2)
    // ============================================================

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
    }
}
