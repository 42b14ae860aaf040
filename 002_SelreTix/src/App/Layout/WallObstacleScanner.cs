/*
 * Collects what obstructs each wall panel in a Revit document. Openings read from each host wall
 * become spans along every panel with a small margin, and furniture or casework close to a panel
 * becomes a span as well. Walls, inserts, furniture and columns are also gathered as plan outlines
 * in metres into one shared list. Panels keep their own obstacle lists, which the adding methods
 * append to. Every plan coordinate is converted from internal units to metres before it is
 * projected onto a panel. A separate check counts selected fixtures that have no host, sit on
 * another level or lie outside a footprint.
 */
using App.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using CompletenessCheck;
using Electrical.Catalog;
using System;
using System.Collections.Generic;
using System.Linq;

namespace App.Layout
{
    public static partial class WallObstacleScanner
    {
        // === Categorías que SON ESTORBOS — "lo que NO es la pila" ===
        private static readonly BuiltInCategory[] CategoriasMobiliario = new[]
        {
            BuiltInCategory.OST_Furniture,           // Muebles sueltos
            BuiltInCategory.OST_Casework,            // Muebles empotrados
            BuiltInCategory.OST_PlumbingFixtures,    // Aparatos sanitarios
            BuiltInCategory.OST_SpecialityEquipment, // Equipos especiales
        };

        private static readonly BuiltInCategory[] CategoriasEstructura = new[]
        {
            BuiltInCategory.OST_StructuralColumns,  // Columnas estructurales
            BuiltInCategory.OST_Columns,            // Columnas arquitectónicas
        };

        private const string MODULO = "SelreTix";
        /// <summary>
        /// Distances below are in metres and are compared against coordinates already converted
        /// with AMetros; DENTRO_DEL_MURO_M is converted back to internal units before use.
        /// </summary>
        private const double PEGADO_AL_MURO_M = 0.35;
        private const double MARGEN_VANO_M = 0.05;
        private const double PANO_DESPRECIABLE_M = 0.20;
        private const double DENTRO_DEL_MURO_M = 0.02;

        /// <summary>Último resultado revisado.</summary>
        public static LevelOptions? Revisado { get; private set; }

        /// <summary>
        /// Only the three listed placement types are supported, and any other family placement
        /// type, such as curve-based or view-based, maps to NoSoportado.
        /// </summary>
        private static PlacementMode ModoDeColocacion(FamilyPlacementType tipo) => tipo switch
        {
            FamilyPlacementType.OneLevelBased => PlacementMode.PorNivel,
            FamilyPlacementType.WorkPlaneBased => PlacementMode.PorCara,
            FamilyPlacementType.OneLevelBasedHosted => PlacementMode.PorAnfitrion,
            _ => PlacementMode.NoSoportado
        };

        // La normal del segmento AB. Si hay contorno, se queda con la que apunta hacia dentro de él,
        // probando un punto a 0.1 m del centro del segmento.
        private static Point2D NormalHaciaAfuera(Point2D a, Point2D b, Footprint? contorno)
        {
            double largo = a.DistanceTo(b);
            // A segment shorter than 1e-9 has no direction, so a fixed normal pointing to +Y is
            // returned instead of dividing by zero.
            if (largo < 1e-9) return new Point2D(0.0, 1.0);
            Point2D direccion = new Point2D((b.X - a.X) / largo, (b.Y - a.Y) / largo);
            // Rotating the direction 90 degrees counterclockwise gives the left-hand normal; for
            // a=(0,0), b=(2,0) it is (0,1).
            Point2D normal = new Point2D(-direccion.Y, direccion.X);
            if (contorno == null) return normal;
            Point2D medio = new Point2D((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
            Point2D prueba = new Point2D(medio.X + normal.X * 0.1, medio.Y + normal.Y * 0.1);
            // In that example the probe is (1, 0.1); if the contour holds it, (0,1) is kept,
            // otherwise the right-hand normal (0,-1) is returned.
            return contorno.ContainsPoint(prueba) ? normal : new Point2D(direccion.Y, -direccion.X);
        }

        /// <summary>
        /// Los paños de muro del ambiente: cada tramo de su contorno que es un muro y mide más
        /// que PANO_DESPRECIABLE_M, en metros, con su normal hacia el ambiente y los vanos del muro
        /// marcados como estorbos.
        /// </summary>
        public static List<Wall2> PanosEn(Document doc, Room ambiente, Footprint? contorno)
        {
            List<Wall2> panos = new List<Wall2>();
            foreach (IList<BoundarySegment> lazo in ambiente.GetBoundarySegments(new SpatialElementBoundaryOptions()) ?? new List<IList<BoundarySegment>>())
                foreach (BoundarySegment tramo in lazo)
                {
                    if (!(doc.GetElement(tramo.ElementId) is Wall muro)) continue;
                    Curve curva = tramo.GetCurve();
                    Point2D inicio = new Point2D(AMetros(curva.GetEndPoint(0).X), AMetros(curva.GetEndPoint(0).Y));
                    Point2D fin = new Point2D(AMetros(curva.GetEndPoint(1).X), AMetros(curva.GetEndPoint(1).Y));
                    if (inicio.DistanceTo(fin) < PANO_DESPRECIABLE_M) continue;
                    panos.Add(new Wall2 { MuroId = ElementIdConverter.ToLongId(muro.Id), Nombre = NombreDe(muro), Start = inicio, End = fin, Normal = NormalHaciaAfuera(inicio, fin, contorno) });
                }
            AgregarVanos(doc, panos);
            return panos;
        }

        /// <summary>
        /// Lo que se dibuja del ambiente en planta: sus muros, lo insertado en ellos, el mobiliario
        /// (marcado además como estorbo del paño al que está pegado) y las columnas.
        /// </summary>
        public static List<Solid2> SolidosEn(Document doc, Room ambiente, List<Wall2> panos)
        {
            List<Solid2> contornos = new List<Solid2>();
            Options opciones = new Options();
            AgregarMuros(doc, panos, opciones, contornos);
            AgregarInsertos(doc, panos, opciones, contornos);
            BoundingBoxXYZ caja = ambiente.get_BoundingBox(null);
            if (caja == null) return contornos;
            AgregarEstorbos(doc, caja, CategoriasMobiliario, panos, opciones, contornos, true);
            AgregarEstorbos(doc, caja, CategoriasEstructura, panos, opciones, contornos, false);
            return contornos;
        }

        /// <summary>Tipos de familia de tomacorriente cargados (aparatos eléctricos), con su forma de colocarse.</summary>
        public static List<FamilyTypeEntry> Disponibles(Document doc)
            => new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).OfCategory(BuiltInCategory.OST_ElectricalFixtures).Cast<FamilySymbol>()
                .Select(t => new FamilyTypeEntry
                {
                    Id = t.Id,
                    Familia = t.FamilyName,
                    Tipo = t.Name,
                    Modo = ModoDeColocacion(t.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid),
                    ModoRevit = (t.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid).ToString()
                })
                .OrderBy(t => t.Familia).ThenBy(t => t.Tipo).ToList();

        /// <summary>
        /// Coloca las tomas que se colocan de la propuesta, cada una con su tipo (o el elegido) a
        /// su altura sobre el nivel del ambiente: las de anfitrión en su muro, un poco dentro de
        /// él; las demás en el nivel. Revisa lo colocado (Revisado) y devuelve los ids nuevos.
        /// </summary>
        public static List<ElementId> Colocar(Document doc, Room ambiente, Layout2 plan, FamilyTypeEntry tipo, Footprint? contorno)
        {
            List<ElementId> nuevos = new List<ElementId>();
            Level? nivel = ambiente.Level ?? doc.GetElement(ambiente.LevelId) as Level;
            foreach (Outlet toma in plan.Tomas.Where(t => t.SeColoca))
            {
                ElementId tipoId = toma.TipoId != 0 ? ElementIdConverter.ToElementId(toma.TipoId) : tipo.Id;
                if (!(doc.GetElement(tipoId) is FamilySymbol simbolo)) continue;
                if (!simbolo.IsActive) simbolo.Activate();
                Wall2 pano = plan.Panos[toma.Pano];
                XYZ punto = new XYZ(DesdeMetros(toma.Position.X), DesdeMetros(toma.Position.Y), (nivel?.Elevation ?? 0) + DesdeMetros(toma.AlturaM));
                FamilyInstance instancia = ModoDeColocacion(simbolo.Family?.FamilyPlacementType ?? FamilyPlacementType.Invalid) == PlacementMode.PorAnfitrion
                    ? doc.Create.NewFamilyInstance(HaciaDentroDelMuro(punto, pano.Normal), simbolo, doc.GetElement(ElementIdConverter.ToElementId(pano.MuroId)), nivel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural)
                    : doc.Create.NewFamilyInstance(punto, simbolo, nivel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
                nuevos.Add(instancia.Id);
            }
            Revisado = RevisarSeleccion(doc, nuevos, nivel, contorno);
            return nuevos;
        }

        // Los vanos de cada muro se leen una sola vez y se marcan sobre cada paño con un margen.
        private static void AgregarVanos(Document doc, List<Wall2> panos)
        {
            // Several panels can belong to the same wall, so openings are cached by wall id and
            // VanosDelMuro runs once per wall.
            Dictionary<long, List<(Point2D, Point2D, string)>> vanosPorMuro = new Dictionary<long, List<(Point2D, Point2D, string)>>();
            foreach (Wall2 pano in panos)
            {
                if (!vanosPorMuro.TryGetValue(pano.MuroId, out List<(Point2D, Point2D, string)> vanos))
                {
                    vanos = VanosDelMuro(doc, pano.MuroId);
                    vanosPorMuro[pano.MuroId] = vanos;
                }
                foreach ((Point2D inicio, Point2D fin, string nombre) in vanos)
                {
                    // Openings whose projection onto this panel has no length are skipped.
                    if (!ProyectarSobrePano(pano, inicio, fin, out double desde, out double hasta)) continue;
                    // The margin widens the span on both sides and is not clamped, so an opening
                    // projecting to 1.20–2.10 m becomes a zone from 1.15 to 2.15 m.
                    pano.Estorbos.Add(new Zone
                    {
                        Clase = ObstacleKind.Vano,
                        Nombre = nombre,
                        Desde = desde - MARGEN_VANO_M,
                        Hasta = hasta + MARGEN_VANO_M
                    });
                }
            }
        }

        private static void AgregarMuros(Document doc, List<Wall2>? panos, Options opciones, List<Solid2> contornos)
        {
            if (panos == null) return;
            // Distinct ids stop a wall that is split into several panels from adding duplicate
            // outlines.
            foreach (long muroId in panos.Select(p => p.MuroId).Distinct())
            {
                Element muro = doc.GetElement(ElementIdConverter.ToElementId(muroId));
                // Walls that no longer resolve, or that yield no outline, are skipped without
                // error.
                if (muro == null) continue;
                Solid2? contorno = ContornoDeGeometria(muro, opciones);
                if (contorno == null) continue;
                contorno.Clase = SolidClass.Muro;
                contornos.Add(contorno);
            }
        }

        // Lo que está insertado en los muros de los paños (puertas, ventanas, aberturas), una vez cada uno.
        private static void AgregarInsertos(Document doc, List<Wall2>? panos, Options opciones, List<Solid2> contornos)
        {
            if (panos == null) return;
            // The same insert can be found from more than one wall, so ids already seen are
            // skipped and each outline is added once.
            HashSet<long> vistos = new HashSet<long>();
            foreach (long muroId in panos.Select(p => p.MuroId).Distinct())
            {
                Wall muro = doc.GetElement(ElementIdConverter.ToElementId(muroId)) as Wall;
                if (muro == null) continue;
                // The arguments include rectangular openings, exclude shadows, and include
                // embedded walls and shared embedded inserts.
                foreach (ElementId inserto in muro.FindInserts(true, false, true, true))
                {
                    if (!vistos.Add(ElementIdConverter.ToLongId(inserto))) continue;
                    Element objeto = doc.GetElement(inserto);
                    if (objeto == null) continue;
                    Solid2? contorno = ContornoDeGeometria(objeto, opciones) ?? ContornoDeCaja(objeto);
                    if (contorno == null) continue;
                    contorno.Clase = SolidClass.Vano;
                    contornos.Add(contorno);
                }
            }
        }

        // La lógica común del mobiliario y la estructura: todo lo que cae dentro de la caja se dibuja, y
        // sólo el mobiliario pegado a un paño se marca además como estorbo sobre ese paño.
        private static void AgregarEstorbos(Document doc, BoundingBoxXYZ caja, BuiltInCategory[] categorias, List<Wall2>? panos, Options opciones, List<Solid2> contornos, bool esMobiliario)
        {
            // Instances in the given categories are collected from the whole document, and the box
            // test below narrows them down.
            ElementMulticategoryFilter filtro = new ElementMulticategoryFilter(categorias.ToList());
            IList<Element> elementos = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(filtro)
                .ToElements();

            foreach (Element el in elementos)
            {
                BoundingBoxXYZ cajaElemento = el.get_BoundingBox(null);
                if (cajaElemento == null) continue;
                // Each axis is an interval-overlap test: an element is dropped only when it lies
                // wholly beyond the box on that axis, so boxes that merely touch are kept.
                if (cajaElemento.Max.Z < caja.Min.Z || cajaElemento.Min.Z > caja.Max.Z) continue;
                if (cajaElemento.Max.X < caja.Min.X || cajaElemento.Min.X > caja.Max.X) continue;
                if (cajaElemento.Max.Y < caja.Min.Y || cajaElemento.Min.Y > caja.Max.Y) continue;

                // With esMobiliario false every element is classed as structure and only drawn;
                // otherwise EsMeson separates counters from other furniture.
                SolidClass tipo = !esMobiliario ? SolidClass.Estructura : EsMeson(el) ? SolidClass.Meson : SolidClass.Mueble;
                Solid2? contorno = ContornoDeGeometria(el, opciones) ?? ContornoDeCaja(el);
                if (contorno == null) continue;
                contorno.Clase = tipo;
                contornos.Add(contorno);
                // Structure, and furniture when no panels are given, stop here once added to the
                // drawn outlines.
                if (!esMobiliario || panos == null) continue;

                // Spans use the axis-aligned bounding rectangle of the outline, not its exact
                // shape.
                Point2D esquinaMenor = new Point2D(contorno.Exterior.Min(p => p.X), contorno.Exterior.Min(p => p.Y));
                Point2D esquinaMayor = new Point2D(contorno.Exterior.Max(p => p.X), contorno.Exterior.Max(p => p.Y));
                Point2D centro = new Point2D((esquinaMenor.X + esquinaMayor.X) / 2.0, (esquinaMenor.Y + esquinaMayor.Y) / 2.0);

                foreach (Wall2 pano in panos)
                {
                    // A piece counts as near when its centre lies within 0.35 m plus half its
                    // diagonal. A 0.6 by 0.8 m piece has a 1.0 m diagonal, so its centre must be
                    // within 0.85 m.
                    if (pano.DistanceFromPoint(centro) > PEGADO_AL_MURO_M + MediaDiagonal(esquinaMenor, esquinaMayor)) continue;
                    // The same piece is marked on every panel it is near, once on each.
                    if (!ProyectarSobrePano(pano, esquinaMenor, esquinaMayor, out double desde, out double hasta)) continue;
                    pano.Estorbos.Add(new Zone
                    {
                        Clase = tipo == SolidClass.Meson ? ObstacleKind.Meson : ObstacleKind.Mueble,
                        Nombre = contorno.Nombre,
                        Desde = desde,
                        Hasta = hasta
                    });
                }
            }
        }

        // Puertas, ventanas y aberturas del muro: los dos extremos en planta de su caja, en metros, y su nombre.
        private static List<(Point2D, Point2D, string)> VanosDelMuro(Document doc, long muroId)
        {
            List<(Point2D, Point2D, string)> vanos = new List<(Point2D, Point2D, string)>();
            if (!(doc.GetElement(ElementIdConverter.ToElementId(muroId)) is Wall muro)) return vanos;
            foreach (ElementId id in muro.FindInserts(true, false, false, false))
            {
                Element vano = doc.GetElement(id);
                BoundingBoxXYZ caja = vano?.get_BoundingBox(null);
                if (caja == null) continue;
                vanos.Add((new Point2D(AMetros(caja.Min.X), AMetros(caja.Min.Y)), new Point2D(AMetros(caja.Max.X), AMetros(caja.Max.Y)), NombreDe(vano)));
            }
            return vanos;
        }

        // El contorno en planta de la geometría del elemento: la envolvente convexa de sus vértices, en metros.
        private static Solid2? ContornoDeGeometria(Element elemento, Options opciones)
        {
            GeometryElement geometria = elemento.get_Geometry(opciones);
            if (geometria == null) return null;
            List<Point2D> puntos = new List<Point2D>();
            AcumularVertices(geometria, puntos);
            List<Point2D> envolvente = Envolvente(puntos);
            if (envolvente.Count < 3) return null;
            return new Solid2 { Nombre = NombreDe(elemento), Exterior = envolvente };
        }

        private static void AcumularVertices(GeometryElement geometria, List<Point2D> puntos)
        {
            foreach (GeometryObject objeto in geometria)
            {
                if (objeto is GeometryInstance instancia) { AcumularVertices(instancia.GetInstanceGeometry(), puntos); continue; }
                if (!(objeto is Solid solido)) continue;
                foreach (Face cara in solido.Faces)
                    foreach (CurveLoop contorno in cara.GetEdgesAsCurveLoops())
                        foreach (Curve curva in contorno)
                            foreach (XYZ p in curva.Tessellate())
                                puntos.Add(new Point2D(AMetros(p.X), AMetros(p.Y)));
            }
        }

        // Envolvente convexa (cadena monótona), en sentido antihorario.
        private static List<Point2D> Envolvente(List<Point2D> puntos)
        {
            List<Point2D> p = puntos.OrderBy(q => q.X).ThenBy(q => q.Y).ToList();
            if (p.Count < 3) return p;
            double Cruz(Point2D o, Point2D u, Point2D v) => (u.X - o.X) * (v.Y - o.Y) - (u.Y - o.Y) * (v.X - o.X);
            List<Point2D> h = new List<Point2D>();
            foreach (Point2D q in p) { while (h.Count >= 2 && Cruz(h[h.Count - 2], h[h.Count - 1], q) <= 1e-12) h.RemoveAt(h.Count - 1); h.Add(q); }
            int inferior = h.Count + 1;
            for (int i = p.Count - 2; i >= 0; i--) { while (h.Count >= inferior && Cruz(h[h.Count - 2], h[h.Count - 1], p[i]) <= 1e-12) h.RemoveAt(h.Count - 1); h.Add(p[i]); }
            h.RemoveAt(h.Count - 1);
            return h;
        }

        // Los mesones son muebles de obra (categoría Casework).
        private static bool EsMeson(Element elemento) => elemento.Category != null && elemento.Category.Id.IntegerValue == (int)BuiltInCategory.OST_Casework;

        // Nombre para la lista: el del elemento o, si no tiene, el de su categoría.
        private static string NombreDe(Element elemento) =>
            !string.IsNullOrWhiteSpace(elemento.Name) ? elemento.Name : elemento.Category?.Name ?? StringTable.GetString56();

        // El contorno de respaldo: el rectángulo en planta de la caja del elemento, en metros.
        private static Solid2? ContornoDeCaja(Element elemento)
        {
            BoundingBoxXYZ caja = elemento.get_BoundingBox(null);
            // Elements without a bounding box give null.
            if (caja == null) return null;
            double minX = AMetros(caja.Min.X);
            double minY = AMetros(caja.Min.Y);
            double maxX = AMetros(caja.Max.X);
            double maxY = AMetros(caja.Max.Y);
            // The rectangle runs counterclockwise from the minimum corner and ignores rotation, so
            // a rotated element gets the larger axis-aligned box.
            return new Solid2
            {
                Nombre = NombreDe(elemento),
                Exterior = new List<Point2D>
                {
                    new Point2D(minX, minY),
                    new Point2D(maxX, minY),
                    new Point2D(maxX, maxY),
                    new Point2D(minX, maxY)
                }
            };
        }

        /// <summary>
        /// Solids with no faces are dropped, and geometry instances are searched recursively
        /// through GetInstanceGeometry, so nested family geometry is included at its placed
        /// position.
        /// </summary>
        private static IEnumerable<Solid> Solidos(GeometryElement geometria)
        {
            foreach (GeometryObject objeto in geometria)
            {
                Solid solid = objeto as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    yield return solid;
                }
                GeometryInstance geometryInstance = objeto as GeometryInstance;
                if (geometryInstance != null)
                {
                    foreach (Solid anidado in Solidos(geometryInstance.GetInstanceGeometry()))
                    {
                        yield return anidado;
                    }
                }
            }
            yield break;
        }

        // El perímetro en planta de un lazo de curvas, en metros, sin puntos repetidos.
        private static List<Point2D> Perimetro(CurveLoop lazo)
        {
            List<Point2D> puntos = new List<Point2D>();
            foreach (Curve curve in lazo)
            {
                IList<XYZ> teselados = curve.Tessellate();
                // The last tessellated point of each curve is skipped because the next curve
                // starts there, so for a closed loop the list never repeats its first point.
                for (int i = 0; i < teselados.Count - 1; i++)
                {
                    Point2D punto = new Point2D(AMetros(teselados[i].X), AMetros(teselados[i].Y));
                    // Points within 0.0001 m of the previous one are dropped, which removes
                    // duplicates at curve joins and very short segments.
                    if (puntos.Count > 0 && puntos[puntos.Count - 1].DistanceTo(punto) < 0.0001)
                    {
                        continue;
                    }
                    puntos.Add(punto);
                }
            }
            return puntos;
        }

        /// <summary>
        /// This is the area of the points' axis-aligned bounding box, not of the polygon; an empty
        /// list makes Min throw.
        /// </summary>
        private static double AreaDeCaja(List<Point2D> puntos)
        {
            double minX = puntos.Min((Point2D p) => p.X);
            double maxX = puntos.Max((Point2D p) => p.X);
            double minY = puntos.Min((Point2D p) => p.Y);
            double maxY = puntos.Max((Point2D p) => p.Y);
            return (maxX - minX) * (maxY - minY);
        }

        // La mitad de la distancia entre las puntas.
        private static double MediaDiagonal(Point2D a, Point2D b)
        {
            // For corners (0,0) and (0.6,0.8) this gives 0.5.
            return Math.Sqrt(Math.Pow(b.X - a.X, 2.0) + Math.Pow(b.Y - a.Y, 2.0)) / 2.0;
        }

        // El tramo que ocupan sobre el paño las cuatro esquinas del rectángulo de esquina a opuesta.
        private static bool ProyectarSobrePano(Wall2 pano, Point2D esquina, Point2D opuesta, out double desde, out double hasta)
        {
            // Both remaining corners are rebuilt from the two opposite points, so the whole
            // rectangle is projected whatever the panel's angle.
            Point2D[] esquinas = new Point2D[]
            {
                new Point2D(esquina.X, esquina.Y),
                new Point2D(opuesta.X, esquina.Y),
                new Point2D(opuesta.X, opuesta.Y),
                new Point2D(esquina.X, opuesta.Y)
            };
            // The span is the minimum and maximum Project value over the corners. If Project gives
            // the distance along a panel running +X from the origin, then (0,0)-(1,0.5) yields 0,
            // 1, 1, 0, so the span is 0 to 1.
            desde = esquinas.Min((Point2D corner) => pano.Project(corner));
            hasta = esquinas.Max((Point2D corner) => pano.Project(corner));
            // Spans of 0.0001 or less report false, and callers then ignore them.
            return hasta - desde > 0.0001;
        }

        private static LevelOptions RevisarSeleccion(Document doc, List<ElementId> seleccion, Level? nivel, Footprint? contorno)
        {
            // With no level, the name comes from StringTable and the level check below is skipped.
            LevelOptions revision = new LevelOptions
            {
                Nivel = nivel?.Name ?? StringTable.GetString56()
            };
            foreach (ElementId id in seleccion)
            {
                FamilyInstance instancia = doc.GetElement(id) as FamilyInstance;
                // Selected elements that are not family instances are ignored.
                if (instancia == null) continue;
                if (instancia.Host == null) revision.SinAnfitrion = true;
                // The flags become true as soon as any instance fails, while FueraDelAmbiente
                // counts every outside instance.
                if (nivel != null && instancia.LevelId != nivel.Id) revision.OtroNivel = true;
                if (contorno == null) continue;
                LocationPoint lugar = instancia.Location as LocationPoint;
                if (lugar == null || lugar.Point == null) continue;
                Point2D punto = new Point2D(AMetros(lugar.Point.X), AMetros(lugar.Point.Y));
                // An instance counts as outside only when it is both outside the footprint and
                // more than 0.3 m from its edge, so points just past the edge still pass;
                // instances without a location point are never counted.
                if (contorno.DistanceToEdge(punto) > 0.3 && !contorno.ContainsPoint(punto)) revision.FueraDelAmbiente++;
            }
            return revision;
        }

        // Mueve el punto DENTRO_DEL_MURO_M en sentido contrario a la normal.
        private static XYZ HaciaDentroDelMuro(XYZ punto, Point2D normal)
        {
            // Conversion is needed because the point is in Revit coordinates; with normal (0,1)
            // the point moves 0.02 m toward -Y and keeps its height.
            double distancia = DesdeMetros(DENTRO_DEL_MURO_M);
            return new XYZ(punto.X - normal.X * distancia, punto.Y - normal.Y * distancia, punto.Z);
        }

        /// <summary>
        /// Revit stores lengths in internal units (feet); this and DesdeMetros convert to and from
        /// metres.
        /// </summary>
        private static double AMetros(double a) => UnitUtils.ConvertFromInternalUnits(a, UnitTypeId.Meters);

        private static double DesdeMetros(double a) => UnitUtils.ConvertToInternalUnits(a, UnitTypeId.Meters);
    }
}
