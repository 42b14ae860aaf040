/*
 * Holds the per-element clearance result, priced budget lines and summary rows used by the
 * clearance check, and wraps calls into an external suite found among the loaded assemblies.
 * ElementClearance gathers the obstructing faces found for one element and derives face-by-face
 * and overall compliance from that list alone. BudgetLine turns a quantity and an optional unit
 * price into a rounded partial total and culture-formatted text. FacadeBridge looks up public
 * static facade methods by name through reflection and maps their array results into tuples,
 * falling back to fixed values when a result is missing or too short.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using SelreTix.Helpers;
using SelreTix.Localization;

namespace Electrical.Catalog
{
    /// <summary>
    /// Result of the clearance check for one element: identity, the rule applied and every
    /// obstruction recorded against it.
    /// </summary>
    public sealed class ElementClearance
    {
        /// <summary>
        /// Defaults to the invalid id, so an entry never bound to a model element can be
        /// recognised.
        /// </summary>
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public string Nombre { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public string Nivel { get; set; } = string.Empty;
        public ClearanceRule Criterio { get; set; } = new ClearanceRule();
        /// <summary>
        /// Get-only and created once, so callers add obstructions to this list but cannot replace
        /// it, and it is never null.
        /// </summary>
        public List<CeilingFaceInfo> Invasores { get; } = new List<CeilingFaceInfo>();

        /// <summary>
        /// Each face flag looks only at entries on its own side, so a blocked top leaves the front
        /// and side flags true.
        /// </summary>
        public bool FrenteLibre => !Invasores.Any(a => a.Cara == FaceSide.Frente);
        public bool LadosLibres => !Invasores.Any(a => a.Cara == FaceSide.Lado);
        public bool ArribaLibre => !Invasores.Any(a => a.Cara == FaceSide.Arriba);
        /// <summary>
        /// Requires the list to be completely empty, so any recorded obstruction, whatever its
        /// face, fails the element.
        /// </summary>
        public bool Cumple => Invasores.Count == 0;
    }

    public static class Quantifier
    {
        private const string MODULO = "SelreTix";
        private const double TOQUE = 0.01;

        /// <summary>
        /// Reads the region again on every call, so a region change is picked up the next time
        /// rules are loaded.
        /// </summary>
        public static List<ClearanceRule> LoadElements() => SizingTables.GetSpaceClearances(SizingTables.ActiveStandard());

        /// <summary>
        /// Categories whose elements are checked for clearance.
        /// </summary>
        public static readonly BuiltInCategory[] Categorias = new BuiltInCategory[]
        {
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_PlumbingFixtures
        };

        /// <summary>
        /// El espacio de servicio de cada equipo con criterio para su categoría: delante (hacia
        /// donde mira), a los lados y encima, con las distancias del criterio. Todo elemento
        /// estorbo cuya caja entra en alguno de esos espacios lo invade por esa cara.
        /// </summary>
        public static List<ElementClearance> Check(Document doc, IEnumerable<Element> equipos, IList<ClearanceRule> criterios)
        {
            var resultado = new List<ElementClearance>();
            List<Element> estorbos = new FilteredElementCollector(doc).WhereElementIsNotElementType()
                .WherePasses(new ElementMulticategoryFilter(Estorbos)).ToList();
            foreach (FamilyInstance equipo in (equipos ?? Enumerable.Empty<Element>()).OfType<FamilyInstance>())
            {
                ClearanceRule criterio = criterios?.FirstOrDefault(c => equipo.Category != null && c.CategoriaId == equipo.Category.Id.IntegerValue);
                BoundingBoxXYZ caja = equipo.get_BoundingBox(null);
                if (criterio == null || caja == null) continue;
                var ficha = new ElementClearance
                {
                    Id = equipo.Id,
                    Nombre = equipo.Name,
                    Categoria = equipo.Category?.Name ?? string.Empty,
                    Nivel = (doc.GetElement(equipo.LevelId) as Level)?.Name ?? string.Empty,
                    Criterio = criterio
                };
                XYZ frente = equipo.FacingOrientation ?? XYZ.BasisY;
                bool haciaX = Math.Abs(frente.X) >= Math.Abs(frente.Y);
                double signo = (haciaX ? frente.X : frente.Y) >= 0 ? 1 : -1;
                var zonas = new List<(FaceSide, XYZ, XYZ)>();
                double f = Pies(criterio.FrenteM), l = Pies(criterio.LadosM), a = Pies(criterio.ArribaM);
                void Zona(FaceSide cara, bool enX, double lado, double d)
                {
                    var (min, max) = Desplazar(caja.Min, caja.Max, enX, lado, d);
                    zonas.Add((cara, min, max));
                }
                if (f > 0) Zona(FaceSide.Frente, haciaX, signo, f);
                if (l > 0) { Zona(FaceSide.Lado, !haciaX, 1, l); Zona(FaceSide.Lado, !haciaX, -1, l); }
                if (a > 0) zonas.Add((FaceSide.Arriba, new XYZ(caja.Min.X, caja.Min.Y, caja.Max.Z), new XYZ(caja.Max.X, caja.Max.Y, caja.Max.Z + a)));
                foreach (Element otro in estorbos)
                {
                    if (otro.Id == equipo.Id) continue;
                    BoundingBoxXYZ suya = otro.get_BoundingBox(null);
                    if (suya == null) continue;
                    foreach (var (cara, min, max) in zonas)
                    {
                        if (!Solapan(min, max, suya)) continue;
                        ficha.Invasores.Add(new CeilingFaceInfo { Id = otro.Id, Nombre = otro.Name, Categoria = otro.Category?.Name ?? string.Empty, Cara = cara });
                        break;
                    }
                }
                resultado.Add(ficha);
            }
            return resultado;
        }

        /// <summary>La franja de ancho d pegada a la caja por el lado indicado del eje X (o Y).</summary>
        private static (XYZ, XYZ) Desplazar(XYZ min, XYZ max, bool enX, double signo, double d)
        {
            if (enX)
                return signo > 0 ? (new XYZ(max.X, min.Y, min.Z), new XYZ(max.X + d, max.Y, max.Z)) : (new XYZ(min.X - d, min.Y, min.Z), new XYZ(min.X, max.Y, max.Z));
            return signo > 0 ? (new XYZ(min.X, max.Y, min.Z), new XYZ(max.X, max.Y + d, max.Z)) : (new XYZ(min.X, min.Y - d, min.Z), new XYZ(max.X, min.Y, max.Z));
        }

        /// <summary>Se solapan si se meten más de TOQUE (en metros) en cada eje: tocarse no invade.</summary>
        private static bool Solapan(XYZ min, XYZ max, BoundingBoxXYZ otra)
        {
            double t = Pies(TOQUE);
            return otra.Min.X < max.X - t && otra.Max.X > min.X + t
                && otra.Min.Y < max.Y - t && otra.Max.Y > min.Y + t
                && otra.Min.Z < max.Z - t && otra.Max.Z > min.Z + t;
        }

        private static double Pies(double metros) => UnitUtils.ConvertToInternalUnits(metros, UnitTypeId.Meters);

        private static readonly BuiltInCategory[] Estorbos = new BuiltInCategory[]
        {
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_CableTray
        };
    }

    // ========================================================================
    //  PARTIDAS
    // ========================================================================
    public sealed class BudgetLine
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descripcion { get; set; } = string.Empty;
        public string Unidad { get; set; } = string.Empty;
        public double Cantidad { get; set; }
        public int Elementos { get; set; }
        public string Categoria { get; set; } = string.Empty;
        public string Riesgo { get; set; } = string.Empty;

        /// <summary>
        /// Always shows at least two decimals and at most three in the current culture, so 3.5
        /// becomes 3.50 and 1.2345 becomes 1.235.
        /// </summary>
        public string CantidadTexto => Cantidad.ToString("0.00#", CultureInfo.CurrentCulture);

        public decimal? PrecioUnitario { get; set; }
        public string Moneda { get; set; } = string.Empty;

        public decimal? Parcial
        {
            // Null while no unit price is set. Otherwise the quantity is converted to decimal,
            // multiplied and rounded to cents with midpoints going away from zero: 0.25 times 0.5
            // gives 0.125, which becomes 0.13, not 0.12.
            get => PrecioUnitario.HasValue ? Math.Round(PrecioUnitario.Value * (decimal)Cantidad, 2, MidpointRounding.AwayFromZero) : (decimal?)null;
        }

        /// <summary>
        /// Shows a dash instead of a number while no price, and therefore no partial, is set.
        /// </summary>
        public string PrecioTexto => PrecioUnitario.HasValue ? PrecioUnitario.Value.ToString("0.00#", CultureInfo.CurrentCulture) : "\u2014";
        public string ParcialTexto => Parcial.HasValue ? Parcial.Value.ToString("0.00#", CultureInfo.CurrentCulture) : "\u2014";
        public string RiesgoTexto
        {
            get
            {
                // Matching is exact and case-sensitive, so lower-case or unknown codes, and null,
                // give an empty label.
                switch (Riesgo)
                {
                    case "LEVE": return Lang.Get("MepConjorsErrorBoundaryLevel");
                    case "MEDIO": return Lang.Get("MepConjorsErrorBoundaryHigh");
                    case "GRAVE": return Lang.Get("MepConjorsErrorBoundaryCritical");
                    default: return string.Empty;
                }
            }
        }
    }

    public sealed class SummaryRow
    {
        public string Disciplina { get; set; } = string.Empty;
        public string Categoria { get; set; } = string.Empty;
        public string NombreTabla { get; set; } = string.Empty;
        public int Elementos { get; set; }
        public string Unidad { get; set; } = string.Empty;
    }

    // ========================================================================
    //  CLIENTE INTERNO DE LA FACHADA
    // ========================================================================
    public static partial class FacadeBridge
    {
        private const string AssemblySuite = "MelmeBex";
        private const string Fachada = "MelmeBex.Services.Cuantificacion.MetradoMepFacade";

        public const string Electrico = "ELECTRICO";
        public const string Sanitario = "SANITARIO";
        public const string ContraIncendios = "CONTRAINCENDIOS";

        public static (int elem, int lineas, int movidos, int borrados) GetQuantities(UIApplication app, string nombre, out string warn)
        {
            int[] r = Invocar<int[]>("ComprobarFrontera", new object[] { app, nombre }, out warn);
            // A null or short result maps to an element count of -1 with zeros elsewhere, which
            // keeps a failed call apart from a real count of zero.
            return (r == null || r.Length < 4) ? (-1, 0, 0, 0) : (r[0], r[1], r[2], r[3]);
        }

        public static (int charting, int acotados, int faltantes) GetCounts(UIApplication app, out string warn)
        {
            int[] r = Invocar<int[]>("GenerarActaFrontera", new object[] { app }, out warn);
            // Here the fallback is all zeros, so a failed call looks the same as a result with no
            // items.
            return (r == null || r.Length < 3) ? (0, 0, 0) : (r[0], r[1], r[2]);
        }

        public static (bool empty, string texto) GetStatus(UIApplication app, string titulo, out string warn)
        {
            string[] r = Invocar<string[]>("SeleccionarFrontera", new object[] { app, titulo }, out warn);
            // Only the exact string "1" in the first slot means empty; a null or short result
            // gives false with empty text.
            return (r == null || r.Length < 2) ? (false, string.Empty) : (r[0] == "1", r[1]);
        }

        /// <summary>Abre Cuantificación en la suite; false, con el motivo en warn, si la fachada no lo ofrece.</summary>
        public static bool OpenQuantities(UIApplication app, out string warn)
        {
            Invocar<object>("AbrirCuantificacion", new object[] { app }, out warn);
            return string.IsNullOrEmpty(warn);
        }

        /// <summary>
        /// Returns the named public static facade method, or null with a localized warning and a
        /// log entry; warn starts empty, so a successful lookup leaves it empty.
        /// </summary>
        private static MethodInfo Invocar(string nombre, out string warn)
        {
            warn = string.Empty;
            // Searches only assemblies already loaded into the current domain by simple name and
            // never loads the suite itself.
            Assembly suite = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == AssemblySuite);
            if (suite == null)
            {
                warn = string.Format(Lang.Get("MepEvvilinFacadeMissing"), AssemblySuite);
                Log.Warn("MetradoMepFacade no está disponible.");
                return null;
            }

            // The null-conditional makes a missing facade type report the same warning as a
            // missing method.
            MethodInfo metodo = suite.GetType(Fachada)?.GetMethod(nombre, BindingFlags.Public | BindingFlags.Static);
            if (metodo == null)
            {
                warn = string.Format(Lang.Get("MepLATSECResultMethodMissing"), Fachada + "." + nombre, AssemblySuite);
                Log.Warn("MetradoMepFacade." + nombre + " no está disponible.");
            }
            return metodo;
        }

        /// <summary>
        /// Calls the facade method with the arguments and returns its result as T; default when
        /// the method is missing, throws, or answers with another type, with the reason in warn.
        /// </summary>
        private static T Invocar<T>(string nombre, object[] argumentos, out string warn)
        {
            MethodInfo metodo = Invocar(nombre, out warn);
            if (metodo == null) return default;
            try
            {
                return metodo.Invoke(null, argumentos) is T valor ? valor : default;
            }
            catch (TargetInvocationException ex)
            {
                warn = (ex.InnerException ?? ex).Message;
                Log.Error("MetradoMepFacade." + nombre, ex.InnerException ?? ex);
                return default;
            }
        }
    }

    public sealed class RegionEntry
    {
        public Region Region { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Anything that renders the entry as text, such as a list control, shows its name.
        /// </summary>
        public override string ToString() => Nombre;
    }
}
