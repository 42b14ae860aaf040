/*
 * Builds the per-usage circuit records and Revit lookups that routing draws on. For each
 * electrical system, CircuitoDe makes one Circuit2 per usage, with an id derived from the system's
 * element id. BuscarTipo picks the first catalog type whose name matches the usage's keywords.
 * CategoriaDelUso gives the fixture category to query for a usage. The two converters move lengths
 * between Revit's internal units and meters.
 */
using System.Collections.Generic;
using System.Linq;
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using CompletenessCheck;

namespace Electrical.Catalog
{
    public static class CircuitSizer
    {
        private const string MODULO = "SelreTix";

        private const double HOLGURA_SOBRE_TECHO_M = 0.10;
        private const double COTA_RESERVA_M = 2.80;
        private const double MARGEN_OBSTACULO_M = 0.05;

        private static readonly BuiltInCategory[] CategoriasEstorbo = new[]
        {
            BuiltInCategory.OST_DuctCurves, BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_CableTray,  BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_PipeCurves,
        };

        /// <summary>Los dos usos.</summary>
        private static readonly LoadUsage[] Usos =
        { LoadUsage.Iluminacion, LoadUsage.Tomacorrientes };

        /// <summary>Circuito de un sistema para un uso (uno por uso de cada
        /// sistema).</summary>
        private static Circuit2 CircuitoDe(ElectricalSystem sistema, LoadUsage uso)
            => new Circuit2
            {
                Id = ElementIdConverter.ToLongId(sistema.Id) * 2L
                     + (int)uso,
                SistemaId = ElementIdConverter.ToLongId(sistema.Id),
                Panel = sistema.PanelName ?? StringTable.GetString56(),
                Nombre = sistema.Name ?? StringTable.GetString56(),
                Awg = 12,
                Categoria = uso
            };

        /// <summary>
        /// Busca el tipo del uso por palabra clave en la lista dada; null si no
        /// hay lista o ninguno coincide.
        /// </summary>
        public static ElementRef BuscarTipo(
            System.Collections.Generic.IReadOnlyList<ElementRef> tipos, LoadUsage uso) =>
            tipos == null ? null : tipos.FirstOrDefault(t => RouteHelper.MatchesKeywords(t.Nombre, uso));

        /// <summary>Tipos de conduit del documento, ordenados por nombre.</summary>
        public static List<ElementRef> ListarTiposConDuct(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(ConduitType)).Cast<Element>()
                .Select(t => new ElementRef { Id = t.Id, Nombre = t.Name })
                .OrderBy(t => t.Nombre).ToList();

        /// <summary>Tipos de bandeja del documento, ordenados por nombre.</summary>
        public static List<ElementRef> GetTrayTypes(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(CableTrayType)).Cast<Element>()
                .Select(t => new ElementRef { Id = t.Id, Nombre = t.Name })
                .OrderBy(t => t.Nombre).ToList();

        /// <summary>Posición en planta, en metros, de un elemento con punto de inserción.</summary>
        private static Point2D? PosicionDe(Element e)
            => e?.Location is LocationPoint lp
                ? new Point2D(FtAMetros(lp.Point.X), FtAMetros(lp.Point.Y))
                : (Point2D?)null;

        private static bool EnNivel(Element e, Level nivel) => nivel == null || e.LevelId == nivel.Id;

        /// <summary>
        /// Lee, en el nivel, un circuito por sistema y uso del alcance (origen en su tablero,
        /// nodos en sus aparatos), las salidas de esos usos sin circuito y los tableros.
        /// </summary>
        public static CircuitBundle Leer(Document doc, Level nivel, LoadScope alcance)
        {
            var lectura = new CircuitBundle();
            var enCircuito = new HashSet<long>();
            foreach (var sistema in new FilteredElementCollector(doc).OfClass(typeof(ElectricalSystem)).Cast<ElectricalSystem>())
            {
                foreach (var uso in Usos)
                {
                    if (!RouteHelper.MatchesUseKind(alcance, uso)) continue;
                    var circuito = CircuitoDe(sistema, uso);
                    foreach (var e in sistema.Elements)
                    {
                        if (e.Category == null || e.Category.BuiltInCategory != CategoriaDelUso(uso) || !EnNivel(e, nivel)) continue;
                        var p = PosicionDe(e);
                        if (p == null) continue;
                        enCircuito.Add(ElementIdConverter.ToLongId(e.Id));
                        circuito.Nodos.Add(new PanelRef { Id = ElementIdConverter.ToLongId(e.Id), Nombre = e.Name, Position = p.Value });
                    }
                    if (circuito.Nodos.Count == 0) continue;
                    var tablero = PosicionDe(sistema.BaseEquipment);
                    if (tablero != null)
                        circuito.Origen = new PanelRef { Id = ElementIdConverter.ToLongId(sistema.BaseEquipment.Id), Nombre = circuito.Panel, Position = tablero.Value };
                    lectura.Circuitos.Add(circuito);
                    if (!lectura.Paneles.Contains(circuito.Panel)) lectura.Paneles.Add(circuito.Panel);
                }
            }
            foreach (var uso in Usos)
            {
                if (!RouteHelper.MatchesUseKind(alcance, uso)) continue;
                foreach (var e in new FilteredElementCollector(doc).OfCategory(CategoriaDelUso(uso)).WhereElementIsNotElementType())
                {
                    var p = PosicionDe(e);
                    if (p == null || !EnNivel(e, nivel) || enCircuito.Contains(ElementIdConverter.ToLongId(e.Id))) continue;
                    lectura.Sueltas.Add(new Outlet { Id = ElementIdConverter.ToLongId(e.Id), Nombre = e.Name, Position = p.Value, Categoria = uso });
                }
            }
            return lectura;
        }

        /// <summary>Caja en planta (m) de los elementos del nivel que tienen caja.</summary>
        public static BoundingBox ExtentsDelNivel(Document doc, Level nivel)
        {
            BoundingBox caja = null;
            foreach (var e in new FilteredElementCollector(doc).WhereElementIsNotElementType())
            {
                var b = e.get_BoundingBox(null);
                if (b == null || nivel == null || e.LevelId != nivel.Id) continue;
                if (caja == null) caja = new BoundingBox { MinX = FtAMetros(b.Min.X), MinY = FtAMetros(b.Min.Y), MaxX = FtAMetros(b.Max.X), MaxY = FtAMetros(b.Max.Y) };
                caja.MinX = System.Math.Min(caja.MinX, FtAMetros(b.Min.X)); caja.MinY = System.Math.Min(caja.MinY, FtAMetros(b.Min.Y));
                caja.MaxX = System.Math.Max(caja.MaxX, FtAMetros(b.Max.X)); caja.MaxY = System.Math.Max(caja.MaxY, FtAMetros(b.Max.Y));
            }
            return caja;
        }

        /// <summary>
        /// Cota sobre el nivel (m): el cielo raso más bajo del nivel dentro de la caja más la holgura;
        /// sin cielo raso, la cota de reserva.
        /// </summary>
        public static double CotaSugerida(Document doc, Level nivel, BoundingBox caja)
        {
            if (nivel == null) return COTA_RESERVA_M;
            var alturas = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings).WhereElementIsNotElementType()
                .Where(c => c.LevelId == nivel.Id && c.get_BoundingBox(null) != null)
                .Where(c => caja == null || caja.ContainsWithMargin(new Point2D(FtAMetros((c.get_BoundingBox(null).Min.X + c.get_BoundingBox(null).Max.X) / 2), FtAMetros((c.get_BoundingBox(null).Min.Y + c.get_BoundingBox(null).Max.Y) / 2)), MARGEN_OBSTACULO_M))
                .Select(c => FtAMetros(c.get_BoundingBox(null).Min.Z - nivel.Elevation)).ToList();
            return alturas.Count == 0 ? COTA_RESERVA_M : alturas.Min() + HOLGURA_SOBRE_TECHO_M;
        }

        /// <summary>Estorbos del nivel (ductos, bandejas, conduit, vigas, tuberías) como cajas en planta (m), con margen.</summary>
        public static List<Zone> Estorbos(Document doc, Level nivel)
        {
            var zonas = new List<Zone>();
            foreach (var cat in CategoriasEstorbo)
                foreach (var e in new FilteredElementCollector(doc).OfCategory(cat).WhereElementIsNotElementType())
                {
                    var b = e.get_BoundingBox(null);
                    if (b == null || !EnNivel(e, nivel)) continue;
                    zonas.Add(new Zone { Nombre = e.Name, Caja = new BoundingBox {
                        MinX = FtAMetros(b.Min.X) - MARGEN_OBSTACULO_M, MinY = FtAMetros(b.Min.Y) - MARGEN_OBSTACULO_M,
                        MaxX = FtAMetros(b.Max.X) + MARGEN_OBSTACULO_M, MaxY = FtAMetros(b.Max.Y) + MARGEN_OBSTACULO_M } });
                }
            return zonas;
        }

        /// <summary>
        /// Crea un conduit por tramo creable, a la cota de las rutas sobre el nivel, con el tipo de su
        /// uso. Todo o nada: si un tramo falla se deshace la transacción y Fallidos lo cuenta.
        /// </summary>
        public static RouteStatistics Crear(Document doc, Level nivel, RouteSet rutas, IReadOnlyDictionary<LoadUsage, ElementRef> tipos, string nombreTransaccion)
        {
            var stats = new RouteStatistics();
            var z = (nivel?.Elevation ?? 0) + MetrosAFt(rutas.CotaM);
            using var tx = new Transaction(doc, nombreTransaccion);
            tx.Start();
            foreach (var t in rutas.Tramos.Where(t => t.SeCrea))
            {
                if (!tipos.TryGetValue(t.Categoria, out var tipo)) { stats.Fallidos++; continue; }
                var c = Conduit.Create(doc, tipo.Id, new XYZ(MetrosAFt(t.EndA.X), MetrosAFt(t.EndA.Y), z), new XYZ(MetrosAFt(t.EndB.X), MetrosAFt(t.EndB.Y), z), nivel?.Id ?? ElementId.InvalidElementId);
                stats.Nuevos.Add(c.Id);
                stats.TramosCreados++;
            }
            if (stats.Fallidos > 0) { tx.RollBack(); stats.TramosCreados = 0; stats.Nuevos.Clear(); }
            else tx.Commit();
            return stats;
        }

        /// <summary>Categoria de Revit de los aparatos de cada uso.</summary>
        private static BuiltInCategory CategoriaDelUso(LoadUsage uso)
            => uso == LoadUsage.Tomacorrientes
                ? BuiltInCategory.OST_ElectricalFixtures
                : BuiltInCategory.OST_LightingFixtures;

        /// <summary>
        /// UnitUtils treats the input as Revit internal length, in feet, so 1 ft returns 0.3048 m;
        /// MetrosAFt does the inverse.
        /// </summary>
        private static double FtAMetros(double ft) => UnitUtils.ConvertFromInternalUnits(ft, UnitTypeId.Meters);
        private static double MetrosAFt(double m)  => UnitUtils.ConvertToInternalUnits(m, UnitTypeId.Meters);
    }
}
