/*
 * Places wire ties at rebar crossings as DirectShape instances in the Generic Model category.
 * Colocar turns the longitudinal and transverse bars into straight segments in millimetres and
 * lets Reparto work out the tie positions and apply the configured pattern. It then creates or
 * reuses one DirectShapeType per distinct tie key and places one instance per position, with
 * take-off data written into ApplicationDataId. AmarrarPiezas depends on an order of calls: the
 * caller takes a BarrasDelModelo snapshot before a split, and afterwards any bar missing from that
 * snapshot is treated as a new piece. Helper geometry is always in millimetres, and Mm and Pie
 * convert to and from the API's internal feet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using RalnoVan.Helpers;
using RalnoVan.Localization;
using RalnoVan.Models;
using AjustesDeAmarre = RalnoVan.Services.AmarreConfig;
using AmarrarA = RalnoVan.Services.AmarreAlambre.TipoAmarre;
using CaminosCanonicos = RalnoVan.Services.AmarreAlambre;
using CalibresDeAlambre = RalnoVan.Services.EspecificacionAlambre;

namespace RalnoVan.Services
{
    /// <summary>
    /// Coloca amarres de alambre en los cruces de las barras de armado, como formas
    /// directas cuyo tipo se comparte entre los amarres de la misma clase.
    /// </summary>
    public static class WireTieService
    {
        /// <summary>
        /// Stamped on every tie as ApplicationId; AmarrarPiezas finds earlier ties by this value.
        /// </summary>
        public const string Aplicacion = "RalnoVan";
        /// <summary>
        /// Leading field of every tie's ApplicationDataId record.
        /// </summary>
        public const string Marca = "Amarre";

        /// <summary>
        /// Reach passed to Reparto.Cierre when building closing geometry for transverse bars.
        /// </summary>
        const double AlcanceCierre = 120.0;   // mm

        /// <summary>
        /// Millimetres per foot, the factor between the helpers' millimetres and Revit's internal
        /// feet.
        /// </summary>
        const double FtMm = 304.8;
        const string NombreMaterial = "ZENRERIX Alambre negro recocido";

        /// <summary>
        /// Coloca los amarres en los cruces entre las barras longitudinales y las
        /// transversales y devuelve cuántos se han colocado. <paramref name="host"/> sólo
        /// sirve para anotar el huésped en los datos de cada amarre.
        /// </summary>
        public static int Colocar(Document doc, IEnumerable<Rebar> longitudinales, IEnumerable<Rebar> transversales, Element host = null)
        {
            var ajustes = AjustesDeAmarre.Cargar();
            var calibre = CalibresDeAlambre.Obtener(ajustes.Calibre);

            // Recolocar runs first, then a regeneration so bar geometry is current before
            // ParticionDeBarras.Aplicar; a failed regeneration is only logged.
            ArmaduraSegura.Recolocar(doc);

            try { doc.Regenerate(); }
            catch (Exception ex) { Log.Debug("Regenerar antes del aparejo: " + ex.Message); }

            ParticionDeBarras.Aplicar(doc, false);

            // One counter shared by both Segmentos calls, so bar positions are numbered uniquely
            // across both lists: three longitudinal positions take 0–2 and transverse ones start
            // at 3.
            int siguiente = 0;
            var largo = Segmentos(longitudinales, ref siguiente, false);
            // Transverse bars pass reales = true, the only case in which Segmentos computes
            // closing geometry.
            var traves = Segmentos(transversales, ref siguiente, true);
            // Only the longitudinal list is checked; with no transverse bars, Reparto.Extremos can
            // still supply end ties.
            if (largo.Count == 0)
            {
                Log.Info(WireTieLang.Sin_barras_a_amarrar);
                return 0;
            }

            var amarres = Reparto.Calcular(largo, traves);

            amarres.AddRange(Reparto.Extremos(largo));
            amarres = Reparto.Repartir(amarres, ajustes.Patron);

            if (amarres.Count == 0)
            {
                Log.Info(WireTieLang.Sin_sitio_para_amarres);
                return 0;
            }

            // Instalar receives the tie origins in feet and the ids of every bar that supplied a
            // segment.
            ParticionDeBarras.Instalar(doc, amarres.Select(a => Pie(a.Origen)).ToList(),
                new HashSet<long>(largo.Concat(traves).Select(s => s.Elemento)));

            var material = Material(doc);
            var categoria = new ElementId(BuiltInCategory.OST_GenericModel);
            // Cache from tie key to type id and wire path length in mm, so each distinct tie
            // builds its geometry and length only once per call.
            var tipos = new Dictionary<string, (ElementId id, double totalMm)>();
            // The host id as an invariant string, or the localized placeholder when no host is
            // given.
            var huésped = host?.Id.Valor().ToString(CultureInfo.InvariantCulture) ?? WireTieLang.Sin_huésped;
            int colocados = 0, fallidos = 0;
            string primerFallo = null;

            foreach (var amarre in amarres)
            {
                try
                {
                    var tipo = ajustes.Tipo;
                    // Slack rounded to whole millimetres, so ties that differ by fractions share a
                    // type.
                    var hol = Math.Round(amarre.Holgura);
                    var clase = Clase(amarre, tipo);
                    // The key joins class, gauge number, both bar diameters, slack, wire diameter
                    // and, for hooks only, width and depth rounded to the nearest 0.5 mm (7.3 →
                    // 14.6 → 15 → 7.5); other ties write 0 for both.
                    var clave = string.Format(CultureInfo.InvariantCulture,
                        "{0}|d{1}|c{2:F0}|l{3:F0}|h{4:F0}|D{5:F1}|g{6:F1}|p{7:F1}",
                        clase, calibre.Numero, 2 * amarre.Ra, 2 * amarre.Rb, hol, calibre.DiametroMm,
                        amarre.Gancho ? 2 * amarre.Ancho : 0,
                        amarre.Gancho ? Math.Round(amarre.Profundidad * 2) / 2 : 0);

                    if (!tipos.TryGetValue(clave, out var entrada))
                    {
                        // A lap takes precedence over a hook; any other tie uses the
                        // circumferential path of the configured tie type.
                        var caminos = amarre.Traslape
                            ? CaminosCanonicos.Traslape(amarre.Ra, amarre.Rb, calibre.DiametroMm, hol)
                            : amarre.Gancho
                                ? CaminosCanonicos.Gancho(amarre.Ra, amarre.Rb, calibre.DiametroMm, amarre.Ancho, Math.Round(amarre.Profundidad * 2) / 2)
                                : CaminosCanonicos.Circunferencial(tipo, amarre.Ra, amarre.Rb, calibre.DiametroMm, hol);

                        var id = TipoDeGeometria(doc, clave, Nombre(amarre, clase, calibre, hol), caminos, calibre.DiametroMm / 2, material, categoria);
                        // A key whose geometry cannot be built is skipped and left out of the
                        // cache, so the next tie with that key tries again; it counts as neither
                        // placed nor failed.
                        if (id == ElementId.InvalidElementId) continue;
                        entrada = (id, CaminosCanonicos.Longitud(caminos));
                        tipos[clave] = entrada;
                    }

                    // Origin is converted to feet and each basis vector is normalized by Dir, so
                    // the tie's axes need only the right direction.
                    var trans = Transform.Identity;
                    trans.Origin = Pie(amarre.Origen);
                    trans.BasisX = Dir(amarre.EjeX);
                    trans.BasisY = Dir(amarre.EjeY);
                    trans.BasisZ = Dir(amarre.EjeZ);

                    // The key is also the definition id registered in the shape library by
                    // TipoDeGeometria.
                    var ds = DirectShape.CreateElementInstance(doc, entrada.id, categoria, clave, trans);
                    ds.SetTypeId(entrada.id);
                    ds.ApplicationId = Aplicacion;

                    // Length goes from mm to metres and weight is metres times kg per metre: a 350
                    // mm path at 0.02 kg/m gives 0.350 m and 0.007 kg.
                    var metros = entrada.totalMm / 1000.0;
                    // The final field lists the two tied bar ids through Conjunto.Escribir;
                    // AmarrarPiezas reads it back with Conjunto.Leer to find ties on split bars.
                    ds.ApplicationDataId = string.Format(CultureInfo.InvariantCulture,
                        Marca + "|{0}|{1}|{2}|{3:F3}|{4:F3}|{5}|{6}|{7}|{8}",
                        "amarre", clase, calibre.Numero, calibre.DiametroMm, metros, metros * calibre.KgPorMetro, huésped,
                        WireTieLang.Piezas, Conjunto.Escribir(new[] { amarre.ElementoA, amarre.ElementoB }));

                    // The comments parameter is written only when it exists and is writable.
                    var marca = ds.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
                    if (marca != null && !marca.IsReadOnly) marca.Set(string.Format(Lang.Get(WireTieLang.Marca_formato), calibre.Numero, Lang.Get(WireTieLang.Tipo_lío + clase)));

                    colocados++;
                }
                catch (Exception ex) { fallidos++; primerFallo ??= ex.Message; } // un fallo no aborta el resto
            }

            // Failures are reported once, as a count plus the first message.
            if (fallidos > 0) Log.Warn(string.Format(WireTieLang.No_colocó, fallidos, primerFallo));

            Log.Info(string.Format(WireTieLang.Resumen, colocados, ajustes.Tipo, calibre.Numero, amarres.Count, amarres.Count(a => a.Gancho)));
            return colocados;
        }

        // -------------- Vinculación al recolocar ---------------

        /// <summary>
        /// Conjunto de barras del modelo, para diferenciar las que llegan de fuera tras un
        /// recolocado de las que eran ya del modelo.
        /// </summary>
        public static HashSet<ElementId> BarrasDelModelo(Document doc)
        {
            // Call before the split and pass the result to AmarrarPiezas as antes.
            return new HashSet<ElementId>(new FilteredElementCollector(doc).OfClass(typeof(Rebar)).ToElementIds());
        }

        /// <summary>
        /// Tras un corte: si había amarres sobre las barras cortadas, se colocan amarres
        /// sobre las piezas nuevas y las barras que las rodean.
        /// </summary>
        public static int AmarrarPiezas(Document doc, IEnumerable<ElementId> cortadas, HashSet<ElementId> antes)
        {
            try
            {
                var ids = new HashSet<long>(cortadas.Select(e => e.Valor()));

                // Returns early unless at least one tie placed here lists a split bar among its
                // tied bars.
                var amarres = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_GenericModel)
                    .OfClass(typeof(DirectShape))
                    .Cast<DirectShape>()
                    .Any(ds => ds.ApplicationId == Aplicacion && Conjunto.Leer(ds.ApplicationDataId).Any(ids.Contains));
                if (!amarres) return 0;

                // New pieces are the rebars that were not in the pre-split snapshot.
                var piezas = new FilteredElementCollector(doc).OfClass(typeof(Rebar)).Cast<Rebar>()
                    .Where(r => !antes.Contains(r.Id)).ToList();
                if (piezas.Count == 0) return 0;

                try { doc.Regenerate(); }
                catch (Exception ex) { Log.Debug(WireTieLang.no_regeneró + ex.Message); }

                var bordes = piezas.Select(r => r.get_BoundingBox(null)).Where(b => b != null).ToList();
                if (bordes.Count == 0) return 0;

                // Margin in internal feet, about 61 mm, added on every side of the union of the
                // pieces' bounding boxes.
                var margen = 0.2;
                var caja = new Outline(
                    new XYZ(bordes.Min(b => b.Min.X) - margen, bordes.Min(b => b.Min.Y) - margen, bordes.Min(b => b.Min.Z) - margen),
                    new XYZ(bordes.Max(b => b.Max.X) + margen, bordes.Max(b => b.Max.Y) + margen, bordes.Max(b => b.Max.Z) + margen));

                var nuevas = new HashSet<ElementId>(piezas.Select(r => r.Id));
                // Existing bars whose boxes touch that enlarged box become the transverse partners
                // of the new pieces.
                var nuevasVista = new FilteredElementCollector(doc).OfClass(typeof(Rebar))
                    .WherePasses(new BoundingBoxIntersectsFilter(caja)).Cast<Rebar>()
                    .Where(r => !nuevas.Contains(r.Id)).ToList();

                // The new pieces are the longitudinal bars, and the host of the first piece is
                // recorded as the host.
                return Colocar(doc, piezas, nuevasVista, doc.GetElement(piezas[0].GetHostId()));
            }
            catch (Exception ex)
            {
                // Any failure ends the whole operation with 0 ties.
                Log.Warn(WireTieLang.no_amarró + ex.Message);
                return 0;
            }
        }

        // -------------------- Segmentos -----------------------

        static List<Seg> Segmentos(IEnumerable<Rebar> barras, ref int siguiente, bool reales)
        {
            var salida = new List<Seg>();

            foreach (var barra in barras)
            {
                if (barra == null || !barra.IsValidObject) continue;

                double radio;
                int posiciones;
                long id = barra.Id.Valor();
                try
                {
                    var tipo = barra.Document.GetElement(barra.GetTypeId()) as RebarBarType;
                    // Bar diameter in feet converted to a radius in mm; a missing bar type gives
                    // 0, so the bar is dropped below.
                    radio = tipo != null ? tipo.BarDiameterFt() * FtMm / 2.0 : 0.0;
                    // A single bar reports at least one position.
                    posiciones = Math.Max(1, barra.NumberOfBarPositions);
                }
                catch (Exception ex) { Log.Debug(WireTieLang.sin_datos + ex.Message); continue; }

                if (radio <= 0) continue;   // sin diámetro no hay nudo que formar

                for (int p = 0; p < posiciones; p++)
                {
                    IList<Curve> visibles, curvas;
                    try
                    {
                        // In a bar set, absent positions are skipped before a number is taken, so
                        // numbering stays gap-free.
                        if (posiciones > 1 && !barra.DoesBarExistAtPosition(p)) continue;
                        visibles = RefuerzoDePieza.CurvasEnPosicion(barra, p, true, MultiplanarOption.IncludeOnlyPlanarCurves);
                        // Real curves are read only for transverse bars, and the visible curves
                        // are used when the real ones are empty.
                        curvas = reales ? RefuerzoDePieza.CurvasEnPosicion(barra, p, false, MultiplanarOption.IncludeOnlyPlanarCurves) : visibles;
                        if (curvas.Count == 0) curvas = visibles;
                    }
                    catch (Exception ex) { Log.Debug(string.Format(WireTieLang.no_describirla, p, ex.Message)); continue; }

                    // Every segment of this position shares one number, which identifies the bar
                    // position downstream.
                    int numero = siguiente++;
                    var tramos = Tramos(curvas);

                    // The centre comes from the visible segments; when Reparto.Centro finds none,
                    // the position gets no closing geometry.
                    var centro = reales ? Reparto.Centro(Tramos(visibles).Select(t => (t.a, t.b)).ToList(), radio) : null;
                    var geometria = centro.HasValue
                        ? new GeometriaCierre(centro.Value, Reparto.Cierre(tramos.Select(t => (t.a, t.b)), centro.Value, AlcanceCierre))
                        : null;

                    foreach (var v in tramos)
                    {
                        // With closing geometry, segments from curves in the first half of the
                        // curve list are Unida, those in the second half are Andada, and the exact
                        // middle curve is Pivote. With 5 curves, indices 0–1 are Unida, 2 is
                        // Pivote and 3–4 are Andada; with 4 curves there is no Pivote. Without
                        // closing geometry every segment is Pivote.
                        var relación = geometria == null ? Relacion.Pivote
                            : 2 * v.indice < curvas.Count - 1 ? Relacion.Unida
                            : 2 * v.indice > curvas.Count - 1 ? Relacion.Andada
                            : Relacion.Pivote;

                        salida.Add(new Seg(v.a, v.b, radio, numero, id, geometria, relación));
                    }
                }
            }

            return salida;
        }

        /// <summary>Segmentos rectos de una barra, incluidos los codos y los ganchos.</summary>
        static List<(PuntoMm a, PuntoMm b, int indice)> Tramos(IList<Curve> curvas)
        {
            // Lines longer than 1e-3 ft are kept whole, and other curves are tessellated into
            // chords with near-zero steps dropped. Each segment keeps the index of its source
            // curve, and a curve that cannot be tessellated is skipped.
            var salida = new List<(PuntoMm, PuntoMm, int)>();
            for (int i = 0; i < curvas.Count; i++)
            {
                var c = curvas[i];
                if (c is Line recta)
                {
                    if (recta.Length > 1e-3) salida.Add((Mm(recta.GetEndPoint(0)), Mm(recta.GetEndPoint(1)), i));
                    continue;
                }

                IList<XYZ> puntos;
                try { puntos = c.Tessellate(); }
                catch (Exception ex) { Log.Debug(WireTieLang.sin_puntos + ex.Message); continue; }

                for (int k = 1; k < puntos.Count; k++)
                    if (puntos[k].DistanceTo(puntos[k - 1]) > 1e-3) salida.Add((Mm(puntos[k - 1]), Mm(puntos[k]), i));
            }
            return salida;
        }

        // -------------------- Tipo de familia -----------------

        /// <summary>
        /// Un <see cref="DirectShapeType"/> por cada clase de amarre, buscado por nombre o
        /// creado con la geometría del alambre, y registrado en la biblioteca de formas
        /// con su clave.
        /// </summary>
        static ElementId TipoDeGeometria(Document doc, string clave, string nombre,
            List<List<PuntoMm>> caminos, double radioMm, ElementId material,
            ElementId categoria)
        {
            // An existing type is matched only by name, so its stored geometry is reused as it is.
            var existente = new FilteredElementCollector(doc).OfClass(typeof(DirectShapeType)).Cast<DirectShapeType>()
                .FirstOrDefault(t => t.Name == nombre);

            ElementId id;
            if (existente != null)
            {
                id = existente.Id;
            }
            else
            {
                // Paths are swept with the wire radius; when no solid results, the caller gets an
                // invalid id.
                var geometria = Nodos.Barridos(caminos, radioMm, material);
                if (geometria.Count == 0) return ElementId.InvalidElementId;

                var tipo = DirectShapeType.Create(doc, nombre, categoria);
                tipo.SetShape(geometria);
                id = tipo.Id;
            }

            // Registration runs for both reused and new types; a failure is only logged, and the
            // type id is still returned.
            try { DirectShapeLibrary.GetDirectShapeLibrary(doc).AddDefinitionType(clave, id); }
            catch (Exception ex) { Log.Debug(WireTieLang.sin_registro + ex.Message); }

            return id;
        }

        // --------------------- Etiquetas ----------------------

        static string Clase(Amarre u, AmarrarA tipo) => u.Traslape ? "solape" : u.Gancho ? "gancho" : tipo.ToString();

        /// <summary>
        /// Hooks append width and depth, other ties append slack when it is above zero, and the
        /// no-host placeholder text is used otherwise.
        /// </summary>
        static string Nombre(Amarre u, string clase, CalibresDeAlambre calibre, double hol) =>
            string.Format(CultureInfo.InvariantCulture, "{0} d{1} c{2:F0}x{3:F0} {4}", Lang.Get(WireTieLang.Tipo_lío + clase), calibre.Numero, 2 * u.Ra, 2 * u.Rb,
                u.Gancho ? string.Format(WireTieLang.Gancho_formato, 2 * u.Ancho, Math.Round(u.Profundidad * 2) / 2)
                : hol > 0 ? string.Format(WireTieLang.Holgura_formato, hol) : WireTieLang.Sin_huésped);

        /// <summary>
        /// Nombre del tipo de amarre, traducido según el idioma actual.
        /// </summary>
        public static string NombreTipo(bool traslape, AmarrarA tipo) => Lang.Get(traslape ? WireTieLang.Enlazar : WireTieLang.Tipo_lío + tipo.ToString());

        // ----------------------- Material ---------------------

        /// <summary>Material del alambre recocido; si no existe, se crea.</summary>
        static ElementId Material(Document doc)
        {
            try
            {
                // The material is found by its localized name, so a different language looks for,
                // and may create, another material.
                var existente = new FilteredElementCollector(doc).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == WireTieLang.Material_común);
                if (existente != null) return existente.Id;

                var id = Autodesk.Revit.DB.Material.Create(doc, WireTieLang.Material_común);
                // Appearance is set only on a newly created material; an existing one is left as
                // it is.
                if (doc.GetElement(id) is Material nuevo)
                {
                    nuevo.Color = new Color(62, 62, 66); // el recocido es más oscuro que el metal nuevo
                    nuevo.Shininess = 40;
                    nuevo.Smoothness = 60;
                }
                return id;
            }
            catch (Exception ex) { Log.Debug(WireTieLang.sin_material + ex.Message); return ElementId.InvalidElementId; }
        }

        // ------------------------ Puros -----------------------

        static PuntoMm Mm(XYZ p) => new PuntoMm(p.X * FtMm, p.Y * FtMm, p.Z * FtMm);
        /// <summary>
        /// Pie turns millimetres into feet; Dir only normalizes, because direction vectors carry no
        /// unit.
        /// </summary>
        static XYZ Pie(PuntoMm p) => new XYZ(p.X / FtMm, p.Y / FtMm, p.Z / FtMm);
        static XYZ Dir(PuntoMm p) => new XYZ(p.X, p.Y, p.Z).Normalize();
    }
}
