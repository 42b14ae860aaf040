/*
 * Builds the geometry and types of a beam or column family document from mesh data. Construir
 * groups the elements by type, slices one mesh per type into closed section loops with Corte, and
 * then, inside one transaction, either fits the template's own rectangular form or draws one
 * extrusion per section. Viga works along X between the member end planes, and Pilar works along Z
 * between the lowest and highest levels. Tipos then creates or reuses one family type per section
 * and writes its values, so it always runs after the geometry steps. Any failure leaves a reason
 * in Motivo and rolls the transaction back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Diagnostics2;

namespace MelmeBex.Commands.PuenteVersiones
{
    /// <summary>
    /// Motivo is overwritten by whichever step fails, so it should be read right after Construir
    /// returns false.
    /// </summary>
    internal sealed class PuenteSecciones
    {
        private readonly Autodesk.Revit.ApplicationServices.Application _app;
        /// <summary>
        /// Geometrias is keyed by the element's GeoId; each entry is a list of meshes that Corte
        /// slices and Material also scans.
        /// </summary>
        private readonly PaqueteModelo _paq;
        /// <summary>
        /// Types keyed by the elements' TipoId; elements whose type is not here are skipped, not
        /// reported.
        /// </summary>
        private readonly Dictionary<long, TipoDto> _tipos;
        private readonly ArchivoCompartidoTemporal _sp;
        private readonly Func<Document, string, ElementId> _material;

        // Geometría de cada tipo, ya cortada en el espacio de su sección.
        private sealed class Seccion
        {
            public TipoDto Tipo;
            /// <summary>
            /// Loops in section coordinates: X and Y hold the two in-plane axes, and Z is always 0
            /// as produced by Corte.
            /// </summary>
            public List<List<XYZ>> Bucles = new List<List<XYZ>>();
            /// <summary>
            /// Width, height and centre; null unless the section is a single axis-aligned
            /// four-corner loop.
            /// </summary>
            public (double b, double h, double cx, double cy)? Rect;
        }

        /// <summary>
        /// Stays empty until a step fails.
        /// </summary>
        public string Motivo { get; private set; } = "";

        public PuenteSecciones(Autodesk.Revit.ApplicationServices.Application app,
            PaqueteModelo paq, Dictionary<long, TipoDto> tipos,
            ArchivoCompartidoTemporal sp, Func<Document, string, ElementId> material)
        {
            _app = app; _paq = paq; _tipos = tipos; _sp = sp; _material = material;
        }

        /// <summary>
        /// A null definition or any other placement gives false.
        /// </summary>
        public static bool Aplica(FamiliaDefDto def)
        {
            return def != null && (def.Colocacion == "CurveDrivenStructural"
                || def.Colocacion == "TwoLevelsBased");
        }

        /// <summary>
        /// Each list holds three alternative template names. Curve-driven placement gets beam
        /// templates, the OST_Columns category gets the non-structural column templates, and any
        /// other two-level category gets structural column templates.
        /// </summary>
        public static string[] Plantillas(FamiliaDefDto def)
        {
            if (def.Colocacion == "CurveDrivenStructural")
                return new[] { "Metric Structural Framing - Beams and Braces.rft",
                    "Armazón estructural métrico - Vigas y tirantes.rft",
                    "Structural Framing - Beams and Braces.rft" };
            if (def.CategoriaId == (long)BuiltInCategory.OST_Columns)
                return new[] { "Metric Column.rft", "Pilar métrico.rft", "Column.rft" };
            return new[] { "Metric Structural Column.rft",
                "Pilar estructural métrico.rft", "Structural Column.rft" };
        }

        /// <summary>
        /// Returns true only after a committed transaction; on false, Motivo holds the reason and
        /// the family document has no half-built geometry left from this call.
        /// </summary>
        public bool Construir(Document fdoc, FamiliaDefDto def, List<ElementoDto> elementos)
        {
            bool viga = def.Colocacion == "CurveDrivenStructural";

            // 1) Planta de cada tipo y, con ella, su sección.
            var secciones = new List<Seccion>();
            // One representative element per type: the first whose GeoId has stored meshes. Types
            // with no usable geometry are skipped, but a type whose slice yields no closed loop
            // aborts the whole family.
            foreach (var g in elementos.GroupBy(e => e.TipoId))
            {
                TipoDto tipo;
                if (!_tipos.TryGetValue(g.Key, out tipo)) continue;
                ElementoDto el = g.FirstOrDefault(e => e.GeoId != null
                                        && _paq.Geometrias.ContainsKey(e.GeoId));
                if (el == null) continue;
                var bucles = Corte(_paq.Geometrias[el.GeoId], viga);
                if (bucles.Count == 0) { Motivo = "no se pudo obtener la sección del tipo " + tipo.Nombre; return false; }
                secciones.Add(new Seccion { Tipo = tipo, Bucles = bucles, Rect = Rectangulo(bucles) });
            }
            if (secciones.Count == 0) { Motivo = "sin geometría de sección"; return false; }

            var tx = new Transaction(fdoc, "Evvilin: sección " + def.Nombre);
            try
            {
                // The failure preprocessor is attached before Start so that it also handles
                // warnings raised during Commit.
                var fho = tx.GetFailureHandlingOptions();
                fho.SetFailuresPreprocessor(new SilenciadorFamilia());
                fho.SetClearAfterRollback(true);
                tx.SetFailureHandlingOptions(fho);
                tx.Start();
                try
                {
                    // The category is set before any geometry or parameter is created; if it
                    // fails, nothing else is attempted.
                    if (!PuenteFamilias.AsignarCategoria(fdoc, def.CategoriaId))
                    { Motivo = "su categoría no admite familias cargables"; tx.RollBack(); return false; }
                    var fm = fdoc.FamilyManager;

                    // Planes and non-template views are collected once and handed to Viga or
                    // Pilar, which look them up by name or direction.
                    var planos = new FilteredElementCollector(fdoc).OfClass(typeof(ReferencePlane)).Cast<ReferencePlane>().ToList();
                    var vistas = new FilteredElementCollector(fdoc).OfClass(typeof(View)).Cast<View>()
                                    .Where(v => !v.IsTemplate).ToList();

                    // Parámetros de cada tipo: se crean o se reutilizan por nombre.
                    var fps = new Dictionary<string, FamilyParameter>(StringComparer.OrdinalIgnoreCase);
                    // Only unbound, non-built-in, writable parameters are carried over. The first
                    // section that names a parameter wins, names match without regard to case, and
                    // an existing family parameter with that name is reused. Names whose parameter
                    // cannot be created are left out, so Tipos later skips them.
                    foreach (var pd in secciones.SelectMany(s => s.Tipo.Parametros)
                                                 .Where(x => x.IsUnbound && x.BuiltInId == null && !x.IsReadOnly))
                    {
                        if (fps.ContainsKey(pd.Name)) continue;
                        var fp = fm.get_Parameter(pd.Name) ?? PuenteFamilias.AgregarParametro(fm, pd, false, _sp);
                        if (fp != null) fps[pd.Name] = fp;
                    }

                    // Rectangle mode needs every section to be a rectangle centred on the origin
                    // within 0.001. For example, a 0.3 × 0.5 section centred at (0, 0.0005)
                    // passes, but one centred at (0, 0.01) sends every section down the general
                    // path.
                    bool rect = secciones.All(s => s.Rect.HasValue
                                && Math.Abs(s.Rect.Value.cx) < 0.001 && Math.Abs(s.Rect.Value.cy) < 0.001);
                    bool ok = viga ? Viga(fdoc, fm, planos, vistas, secciones, fps, rect)
                                   : Pilar(fdoc, fm, planos, vistas, secciones, fps, rect);
                    // Viga and Pilar set Motivo themselves before returning false.
                    if (!ok) { tx.RollBack(); return false; }

                    // Una familia con varias secciones nace con tipos de plantilla que
                    // sobran: se borran los que no corresponden a ninguna sección.
                    var nombres = new HashSet<string>(secciones.Select(s => string.IsNullOrWhiteSpace(s.Tipo.Nombre) ? "Tipo" : s.Tipo.Nombre), StringComparer.OrdinalIgnoreCase);
                    // The list is built first so that deleting types does not disturb the
                    // enumeration. A type that cannot be deleted is only logged.
                    foreach (var ft in fm.Types.Cast<FamilyType>().Where(x => !nombres.Contains(x.Name)).ToList())
                    {
                        try { fm.CurrentType = ft; fm.DeleteCurrentType(); }
                        catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.TipoPlantilla", ex); }
                    }

                    if (tx.Commit() != TransactionStatus.Committed) { Motivo = "Revit no aceptó la familia de sección"; return false; }
                    return true;
                }
                catch (Exception ex) { if (tx.HasStarted() && !tx.HasEnded()) tx.RollBack(); Motivo = ex.Message; return false; }
            }
            finally { tx.Dispose(); }
        }

        // ---------------------------------------------------------------------
        // Viga — la sección cambia a lo largo de X
        // ---------------------------------------------------------------------

        private bool Viga(Document fdoc, FamilyManager fm, List<ReferencePlane> planos, List<View> vistas,
            List<Seccion> secciones, Dictionary<string, FamilyParameter> fps, bool rect)
        {
            // Plane names are matched in English or Spanish. The end planes give the beam its
            // length, and the elevation view must look along X so that section dimensions can be
            // drawn in it.
            ReferencePlane pIzq = planos.FirstOrDefault(p => p.Name == "Member Left" || p.Name == "Izquierda de elemento");
            ReferencePlane pDer = planos.FirstOrDefault(p => p.Name == "Member Right" || p.Name == "Derecha de elemento");
            View pAlz = vistas.FirstOrDefault(v => v.ViewType == ViewType.Elevation && Math.Abs(v.ViewDirection.X) > 0.9);
            View pPla = vistas.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan);
            if (pIzq == null || pDer == null || pAlz == null || pPla == null)
            { Motivo = "la plantilla de viga no tiene sus planos"; return false; }

            // Only the X of each bubble end is used; the extrusion later spans x0 to x1.
            double x0 = pIzq.BubbleEnd.X, x1 = pDer.BubbleEnd.X;

            var gfs = new FilteredElementCollector(fdoc).OfClass(typeof(GenericForm)).Cast<GenericForm>().ToList();

            // Vigas rectangulares de la plantilla: se ajustan su anchura y su
            // canto con los parámetros de tipo. Si a la plantilla le falta algún
            // plano, se dibuja de cero como en la viga compuesta.
            if (rect && gfs.Count == 1 && gfs[0] is Extrusion)
            {
                // The side planes of the template are unnamed or generically named, so they are
                // told apart by normal and side. rN and rS are the planes at +Y and −Y, and rW and
                // rB are the planes at +Z and −Z.
                var planosR = planos.Where(p => p.Name == "Plano de referencia" || p.Name == "Reference Plane"
                    || string.IsNullOrEmpty(p.Name)).ToList();
                var rN = planosR.FirstOrDefault(p => Math.Abs(p.Normal.Y) > 0.9 && p.BubbleEnd.Y > 0);
                var rS = planosR.FirstOrDefault(p => Math.Abs(p.Normal.Y) > 0.9 && p.BubbleEnd.Y < 0);
                var rW = planosR.FirstOrDefault(p => Math.Abs(p.Normal.Z) > 0.9 && p.BubbleEnd.Z > 0);
                var rB = planosR.FirstOrDefault(p => Math.Abs(p.Normal.Z) > 0.9 && p.BubbleEnd.Z < 0);
                var rC = planos.FirstOrDefault(p => p.Name == "Center (Front/Back)" || p.Name == "Centro (Frontal/Posterior)");
                var rCe = planos.FirstOrDefault(p => p.Name == "Center Elevation" || p.Name == "Elevación de centro" || p.Name == "Centro de elevación");
                if (rN != null && rS != null && rW != null && rB != null && rC != null && rCe != null)
                {
                    // Width and height parameters are reused from the imported types when all of
                    // them already share one, otherwise taken from or added to the template (see
                    // ParametroDe).
                    var pAncho = ParametroDe(fm, fps, secciones, s => s.Rect.Value.b, "b");
                    var pAlto = ParametroDe(fm, fps, secciones, s => s.Rect.Value.h, "h");
                    double xc = pAlz.Origin.X;
                    // The two-plane dimensions are labelled and drive width and height. The
                    // three-plane dimensions through the centre planes are made equal so that the
                    // form stays centred as it resizes. Dimension lines are placed at fixed
                    // offsets around the view origin.
                    Cota(fdoc, pAlz, new[] { rS, rN }, new XYZ(xc, -1, 2), new XYZ(xc, 1, 2), pAncho, false);
                    Cota(fdoc, pAlz, new[] { rS, rC, rN }, new XYZ(xc, -1, 2.5), new XYZ(xc, 1, 2.5), null, true);
                    Cota(fdoc, pAlz, new[] { rB, rW }, new XYZ(xc, 1.5, -1), new XYZ(xc, 1.5, 1), pAlto, false);
                    Cota(fdoc, pAlz, new[] { rB, rCe, rW }, new XYZ(xc, 2, -1), new XYZ(xc, 2, 1), null, true);

                    // valores de cada tipo
                    Tipos(fm, secciones, fps, (ft, s) => { fm.Set(pAncho, s.Rect.Value.b); fm.Set(pAlto, s.Rect.Value.h); });
                    return true;
                }
            }
            // Reached for non-rectangular or multi-section beams and when a rectangular template
            // lacks a plane. Every existing form is removed so that only the new extrusions
            // remain.
            foreach (var ex in gfs) fdoc.Delete(ex.Id);

            // Sketch plane at the left end with its normal along X, so section point (X, Y)
            // becomes model point (x0, X, Y).
            var plN = SketchPlane.Create(fdoc, Plane.CreateByNormalAndOrigin(XYZ.BasisX, new XYZ(x0, 0, 0)));

            var visPorSeccion = new Dictionary<Seccion, FamilyParameter>();
            for (int i = 0; i < secciones.Count; i++)
            {
                var s = secciones[i];
                // Example: section point (0.15, −0.25) is drawn at (x0, 0.15, −0.25).
                var cc = Perfil(s.Bucles.Select(b => b.Select(p => new XYZ(x0, p.X, p.Y)).ToList()));
                var ex = fdoc.FamilyCreate.NewExtrusion(true, cc, plN, x1 - x0);
                // Regenerate gives the new extrusion faces with references, which Bloquear needs
                // to find the end faces.
                fdoc.Regenerate();
                // The −X face is locked to the left plane and the +X face to the right plane, so
                // the extrusion follows the member ends when the beam is placed.
                Bloquear(fdoc, pPla, ex, pIzq, -XYZ.BasisX);
                Bloquear(fdoc, pPla, ex, pDer, XYZ.BasisX);
                Material(fdoc, ex);
                visPorSeccion[s] = Visibilidad(fdoc, fm, ex, secciones.Count, i);
            }

            // In each type only its own section's form is visible: its parameter is set to 1,
            // every other one to 0.
            Tipos(fm, secciones, fps, (ft, s) =>
            {
                foreach (var kv in visPorSeccion) if (kv.Value != null)
                        fm.Set(kv.Value, kv.Key == s ? 1 : 0);
            });
            return true;
        }

        // ---------------------------------------------------------------------
        // Pilar — la sección cambia a lo largo de Z
        // ---------------------------------------------------------------------

        private bool Pilar(Document fdoc, FamilyManager fm, List<ReferencePlane> planos, List<View> vistas,
            List<Seccion> secciones, Dictionary<string, FamilyParameter> fps, bool rect)
        {
            // Levels are sorted by elevation; the lowest and highest bound the column, and at
            // least two are required.
            var niveles = new FilteredElementCollector(fdoc).OfClass(typeof(Level)).Cast<Level>().OrderBy(l => l.Elevation).ToList();
            if (niveles.Count < 2) { Motivo = "la plantilla de pilar no tiene sus niveles"; return false; }
            var nInf = niveles[0]; var nSup = niveles[niveles.Count - 1];

            View pPla = vistas.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan);
            // The elevation must look along Y for the level locks of the top and bottom faces.
            View pAlz = vistas.FirstOrDefault(v => v.ViewType == ViewType.Elevation && Math.Abs(v.ViewDirection.Y) > 0.9);
            if (pPla == null || pAlz == null) { Motivo = "la plantilla de pilar no tiene sus vistas"; return false; }

            // The profile is drawn on the lower level and extruded by the level difference.
            var plN = SketchPlane.Create(fdoc, Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(0, 0, nInf.Elevation)));
            double alto = nSup.Elevation - nInf.Elevation;

            // Un pilar rectangular deja de ser una extrusión libre: sus lados
            // dependen de los planos, y lo que define cada medida es el
            // parámetro del plano, no una cota suelta.
            ReferencePlane pIz = planos.FirstOrDefault(p => p.Name == "Left" || p.Name == "Izquierda");
            ReferencePlane pDe = planos.FirstOrDefault(p => p.Name == "Right" || p.Name == "Derecha");
            ReferencePlane pFr = planos.FirstOrDefault(p => p.Name == "Front" || p.Name == "Frontal");
            ReferencePlane pAt = planos.FirstOrDefault(p => p.Name == "Back" || p.Name == "Posterior");
            // Template width and depth parameters are looked up in English or Spanish; rectangle
            // mode needs both of them and all four side planes.
            var pAnchoPl = fm.get_Parameter("Width") ?? fm.get_Parameter("Anchura");
            var pFondoPl = fm.get_Parameter("Depth") ?? fm.get_Parameter("Profundidad");
            if (rect && pIz != null && pDe != null && pFr != null && pAt != null && pAnchoPl != null && pFondoPl != null)
            {
                var s0 = secciones[0];
                // Half-sizes of the first section; rectangle mode guarantees it is centred on the
                // origin, so the corners are ±x0, ±y0.
                double x0 = s0.Rect.Value.b / 2, y0 = s0.Rect.Value.h / 2;
                var bucle = new List<List<XYZ>> { new List<XYZ> {
                    new XYZ(-x0, -y0, nInf.Elevation), new XYZ(x0, -y0, nInf.Elevation),
                    new XYZ(x0, y0, nInf.Elevation), new XYZ(-x0, y0, nInf.Elevation) } };
                var cc = Perfil(bucle);
                // Los planos de la plantilla se llevan a la medida de la primera sección
                // antes de extruir, para que la forma nazca sobre ellos.
                if (fm.CurrentType == null)
                    fm.CurrentType = fm.Types.Cast<FamilyType>().FirstOrDefault() ?? fm.NewType(s0.Tipo.Nombre);
                fm.Set(pAnchoPl, s0.Rect.Value.b); fm.Set(pFondoPl, s0.Rect.Value.h);
                fdoc.Regenerate();
                var ex = fdoc.FamilyCreate.NewExtrusion(true, cc, plN, alto);
                fdoc.Regenerate();
                // Each side face is locked to its plane by the direction of its normal. A face
                // that cannot be found or locked is only logged, so that side stays free.
                Bloquear(fdoc, pPla, ex, pIz, -XYZ.BasisX);
                Bloquear(fdoc, pPla, ex, pDe, XYZ.BasisX);
                Bloquear(fdoc, pPla, ex, pFr, -XYZ.BasisY);
                Bloquear(fdoc, pPla, ex, pAt, XYZ.BasisY);
                BloquearNivel(fdoc, pAlz, ex, nInf, -XYZ.BasisZ);
                BloquearNivel(fdoc, pAlz, ex, nSup, XYZ.BasisZ);
                Material(fdoc, ex);
                // Los parámetros de la plantilla toman el nombre que los tipos ya dan a esa medida.
                var pAncho = Renombrar(fm, pAnchoPl, NombreDe(fps, secciones, s => s.Rect.Value.b));
                var pFondo = Renombrar(fm, pFondoPl, NombreDe(fps, secciones, s => s.Rect.Value.h));
                // These entries replace any fps entries of the same name, which may point at a
                // parameter Renombrar just removed.
                fps[pAncho.Definition.Name] = pAncho; fps[pFondo.Definition.Name] = pFondo;
                // ancho y fondo vienen del rectángulo de cada tipo, no del perfil único
                Tipos(fm, secciones, fps, (ft, s) =>
                {
                    fm.Set(pAncho, s.Rect.Value.b); fm.Set(pFondo, s.Rect.Value.h);
                });
                return true;
            }

            // Cada sección es una forma aparte, visible sólo en su tipo.
            var porSeccion = new Dictionary<Seccion, FamilyParameter>();
            // General path: one extrusion per section, locked only to the levels, with its sides
            // following the imported outline.
            for (int i = 0; i < secciones.Count; i++)
            {
                var s = secciones[i];
                var cc = Perfil(s.Bucles.Select(b => b.Select(p => new XYZ(p.X, p.Y, nInf.Elevation)).ToList()));
                var ex = fdoc.FamilyCreate.NewExtrusion(true, cc, plN, alto);
                fdoc.Regenerate();
                BloquearNivel(fdoc, pAlz, ex, nInf, -XYZ.BasisZ);
                BloquearNivel(fdoc, pAlz, ex, nSup, XYZ.BasisZ);
                Material(fdoc, ex);
                porSeccion[s] = Visibilidad(fdoc, fm, ex, secciones.Count, i);
            }

            Tipos(fm, secciones, fps, (ft, s) =>
            {
                foreach (var kv in porSeccion) if (kv.Value != null)
                        fm.Set(kv.Value, kv.Key == s ? 1 : 0);
                // Width and depth come from the bounding box of all loop points. For example, a
                // circle of radius 0.2 gives 0.4 and 0.4; a zero extent is raised to 0.01.
                // Formula-driven template parameters are left alone, and errors are only logged.
                var pts = s.Bucles.SelectMany(b => b).ToList();
                try
                {
                    if (pAnchoPl != null && !pAnchoPl.IsDeterminedByFormula)
                        fm.Set(pAnchoPl, Math.Max(0.01, pts.Max(p => p.X) - pts.Min(p => p.X)));
                    if (pFondoPl != null && !pFondoPl.IsDeterminedByFormula)
                        fm.Set(pFondoPl, Math.Max(0.01, pts.Max(p => p.Y) - pts.Min(p => p.Y)));
                }
                catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.Caja", ex); }
            });
            return true;
        }

        /// <summary>
        /// Sections are processed in order. A blank name becomes "Tipo", names match without regard
        /// to case, and two sections with the same name share one type, with the later section's
        /// values winning. The geometry callback runs before the imported values are written.
        /// </summary>
        private void Tipos(FamilyManager fm, List<Seccion> secciones, Dictionary<string, FamilyParameter> fps,
            Action<FamilyType, Seccion> geometria)
        {
            foreach (var s in secciones)
            {
                string nombre = string.IsNullOrWhiteSpace(s.Tipo.Nombre) ? "Tipo" : s.Tipo.Nombre;
                var ft = fm.Types.Cast<FamilyType>().FirstOrDefault(x => string.Equals(x.Name, nombre, StringComparison.OrdinalIgnoreCase))
                         ?? fm.NewType(nombre);
                fm.CurrentType = ft;
                geometria(ft, s);
                foreach (var pd in s.Tipo.Parametros.Where(x => x.IsUnbound && x.BuiltInId == null && !x.IsReadOnly))
                {
                    // Parameters that are missing from fps or driven by a formula are skipped.
                    // Each storage type writes only when the imported value is present, and other
                    // storage types are ignored.
                    if (!fps.TryGetValue(pd.Name, out var fp) || fp.IsDeterminedByFormula || !string.IsNullOrEmpty(fp.Formula)) continue;
                    try
                    {
                        switch (fp.StorageType)
                        {
                            case StorageType.Double: if (pd.DoubleValue.HasValue) fm.Set(fp, pd.DoubleValue.Value); break;
                            case StorageType.Integer: if (pd.IntegerValue.HasValue) fm.Set(fp, pd.IntegerValue.Value); break;
                            case StorageType.String: if (pd.Txt != null) fm.Set(fp, pd.Txt); break;
                        }
                    }
                    catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.Valor", ex); }
                }
            }
        }

        // ---------------------------------------------------------------------
        // Parámetros y cotas
        // ---------------------------------------------------------------------

        // El nombre que el tipo ya le da a ese valor en todas las secciones; null si ninguno lo comparte.
        private static string NombreDe(Dictionary<string, FamilyParameter> fps, List<Seccion> secciones,
            Func<Seccion, double> medida)
        {
            // Keys are tried in dictionary order; the first one whose value matches the measure
            // within 0.001 in every section wins. Example: widths 0.3 and 0.4, with "b" = 0.3 and
            // 0.4 in the two types, returns "b".
            foreach (string n in fps.Keys)
                if (secciones.All(s =>
                {
                    var pd = s.Tipo.Parametros.FirstOrDefault(x => x.Name == n && x.IsUnbound && x.DoubleValue.HasValue);
                    return pd != null && Math.Abs(pd.DoubleValue.Value - medida(s)) < 0.001;
                })) return n;
            return null;
        }

        private static FamilyParameter ParametroDe(FamilyManager fm, Dictionary<string, FamilyParameter> fps,
            List<Seccion> secciones, Func<Seccion, double> medida, string porDefecto)
        {
            // Three choices in order: a shared Double parameter already in fps; the default-named
            // parameter from fps when nothing is shared and no type has its own parameter of that
            // name; otherwise a new Length parameter.
            string compartido = NombreDe(fps, secciones, medida);
            if (compartido != null && fps.TryGetValue(compartido, out var conocido)
                && conocido.StorageType == StorageType.Double) return conocido;
            if (fps.TryGetValue(porDefecto, out var plantilla) && plantilla.StorageType == StorageType.Double
                && compartido == null
                && !secciones.Any(s => s.Tipo.Parametros.Any(x => x.Name == porDefecto)))
                return plantilla;
            // The new name gets a numeric suffix until it is unused: "b", then "b2", "b3", and so
            // on.
            string nombre = porDefecto; int n = 2;
            while (fm.get_Parameter(nombre) != null) nombre = porDefecto + (n++);
            var nuevo = fm.AddParameter(nombre, GroupTypeId.Geometry, SpecTypeId.Length, false);
            fps[nombre] = nuevo;
            return nuevo;
        }

        private static FamilyParameter Renombrar(FamilyManager fm, FamilyParameter fp, string nombre)
        {
            // A null or identical name leaves the parameter as it is.
            if (nombre == null || string.Equals(fp.Definition.Name, nombre, StringComparison.OrdinalIgnoreCase)) return fp;
            var otro = fm.get_Parameter(nombre);
            try
            {
                // A different parameter already holding the name is removed first so that the
                // rename can take it. A failure is only logged, and the parameter comes back under
                // whatever name it ends with.
                if (otro != null && otro.Id != fp.Id) fm.RemoveParameter(otro);
                fm.RenameParameter(fp, nombre);
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.Renombrar", ex); }
            return fp;
        }

        // Cota atada a los planos de referencia; la etiqueta decide si manda el parámetro o si se sigue el modelo.
        private static void Cota(Document fdoc, View vista, ReferencePlane[] planos, XYZ a, XYZ b,
            FamilyParameter etiqueta, bool iguales)
        {
            // The planes are referenced in array order, and the dimension line runs from a to b in
            // the given view.
            var refs = new ReferenceArray();
            foreach (var p in planos) refs.Append(p.GetReference());
            var dim = fdoc.FamilyCreate.NewDimension(vista, Line.CreateBound(a, b), refs);
            // A label makes the parameter drive the distance; iguales marks all segments as equal.
            if (etiqueta != null) dim.FamilyLabel = etiqueta;
            if (iguales) dim.AreSegmentsEqual = true;
        }

        private static void Bloquear(Document fdoc, View vista, GenericForm forma, ReferencePlane plano, XYZ normal)
        {
            // When no face has the requested normal, nothing is aligned and nothing is logged.
            var cara = Cara(forma, normal); if (cara == null) return;
            try { fdoc.FamilyCreate.NewAlignment(vista, plano.GetReference(), cara.Reference).IsLocked = true; }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.Bloquear", ex); }
        }

        private static void BloquearNivel(Document fdoc, View vista, GenericForm forma, Level nivel, XYZ normal)
        {
            var cara = Cara(forma, normal); if (cara == null) return;
            try { fdoc.FamilyCreate.NewAlignment(vista, nivel.GetPlaneReference(), cara.Reference).IsLocked = true; }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.BloquearNivel", ex); }
        }

        private static PlanarFace Cara(GenericForm forma, XYZ normal)
        {
            // ComputeReferences is required, or faces have no Reference to align to. Only planar
            // solid faces are checked, and the first one whose normal matches within 1e-6 is
            // returned.
            var geo = forma.get_Geometry(new Options { ComputeReferences = true }); if (geo == null) return null;
            foreach (GeometryObject o in geo)
            {
                var s = o as Solid; if (s == null) continue;
                foreach (Face f in s.Faces)
                {
                    var pl = f as PlanarFace;
                    if (pl != null && pl.FaceNormal.IsAlmostEqualTo(normal, 1e-6) && pl.Reference != null) return pl;
                }
            }
            return null;
        }

        // El material de la forma queda atado al material estructural de la familia.
        private void Material(Document fdoc, GenericForm forma)
        {
            try
            {
                string nombre = _paq.Geometrias.Values.SelectMany(m => m).Select(m => m.Material).FirstOrDefault(m => m != null);
                // The form's material parameter is tied to the family's structural material;
                // nothing happens if either parameter is absent.
                var pm = forma.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM);
                var fm = fdoc.FamilyManager; var fpm = fm.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM);
                if (pm != null && fpm != null) fm.AssociateElementParameterToFamilyParameter(pm, fpm);
                if (nombre != null && fpm != null)
                {
                    var id = _material(fdoc, nombre);
                    if (id != null && id != ElementId.InvalidElementId) fm.Set(fpm, id);
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("MelmeBex", "PuenteSecciones.Material", ex); }
        }

        // Con varias secciones, cada forma se muestra sólo en su tipo.
        private static FamilyParameter Visibilidad(Document fdoc, FamilyManager fm,
            GenericForm forma, int total, int i)
        {
            // With a single section, no visibility parameter is made and the form is always shown.
            if (total < 2) return null;
            // Yes/No parameters are numbered from 1 in section order, one per form.
            var vis = fm.AddParameter("Evvilin sección " + (i + 1), GroupTypeId.Visibility,
                SpecTypeId.Boolean.YesNo, false);
            fm.AssociateElementParameterToFamilyParameter(
                forma.get_Parameter(BuiltInParameter.IS_VISIBLE_PARAM), vis);
            return vis;
        }

        // ---------------------------------------------------------------------
        // Geometría de la sección
        // ---------------------------------------------------------------------

        private static CurveArrArray Perfil(IEnumerable<List<XYZ>> bucles)
        {
            // Each loop becomes one CurveArray, in the order given.
            var cc = new CurveArrArray();
            foreach (var b in bucles)
            {
                var arco = new CurveArray();
                var si = Circulo(b);
                if (si.HasValue)
                {
                    // Un círculo se dibuja con dos arcos, no con sus segmentos.
                    var (centro, radio, eje) = si.Value;
                    // Basis u points at the first point and v = axis × u, so the two half-arcs
                    // start at that point and together cover the full circle.
                    var u = (b[0] - centro).Normalize();
                    var v = eje.CrossProduct(u);
                    arco.Append(Arc.Create(centro, radio, 0, Math.PI, u, v));
                    arco.Append(Arc.Create(centro, radio, Math.PI, 2 * Math.PI, u, v));
                }
                else
                {
                    // El último segmento vuelve al primer punto.
                    for (int i = 0; i < b.Count; i++)
                    {
                        var p = b[i]; var q = b[(i + 1) % b.Count];
                        // Segments shorter than TOL are dropped, which also skips a repeated
                        // closing point.
                        if (p.DistanceTo(q) > TOL) arco.Append(Line.CreateBound(p, q));
                    }
                }
                cc.Append(arco);
            }
            return cc;
        }

        // Centro, radio y eje si los puntos describen un círculo completo.
        private static (XYZ centro, double radio, XYZ eje)? Circulo(List<XYZ> b)
        {
            // Fewer than 12 points is never treated as a circle.
            if (b.Count < 12) return null;
            // El centro es el promedio de los puntos.
            var c = new XYZ(b.Average(p => p.X), b.Average(p => p.Y), b.Average(p => p.Z));
            double r = b.Average(p => p.DistanceTo(c));
            // Todos los puntos deben quedar a la distancia media del centro.
            if (r < TOL || b.Any(p => Math.Abs(p.DistanceTo(c) - r) > 0.01 * r + TOL)) return null;
            const double tolCuerda = 1e-9;
            // The normal comes from the first point and the one a quarter of the way round; for 16
            // evenly spaced points these are 90° apart, which gives a length of 0.25. A collinear
            // pair rejects the circle.
            var n = (b[0] - c).CrossProduct(b[b.Count / 4] - c);
            if (n.GetLength() < tolCuerda) return null;
            return (c, r, n.Normalize());
        }

        private static (double b, double h, double cx, double cy)? Rectangulo(List<List<XYZ>> bucles)
        {
            // Only a single loop that simplifies to exactly four points, each lying on the minimum
            // or maximum X and Y within TOL, counts. Example: (−0.15, −0.25), (0.15, −0.25),
            // (0.15, 0.25), (−0.15, 0.25) gives (0.3, 0.5, 0, 0).
            if (bucles.Count != 1) return null;
            var pts = Simplificar(bucles[0]);
            if (pts.Count != 4) return null;
            double x0 = pts.Min(p => p.X), x1 = pts.Max(p => p.X), y0 = pts.Min(p => p.Y), y1 = pts.Max(p => p.Y);
            if (!pts.All(p => (Math.Abs(p.X - x0) < TOL || Math.Abs(p.X - x1) < TOL)
                          && (Math.Abs(p.Y - y0) < TOL || Math.Abs(p.Y - y1) < TOL))) return null;
            return (x1 - x0, y1 - y0, (x1 + x0) / 2, (y1 + y0) / 2);
        }

        // Quita los puntos alineados con sus vecinos.
        private static List<XYZ> Simplificar(List<XYZ> b)
        {
            // Works on a copy, so the section's loop is not changed.
            var r = new List<XYZ>(b);
            bool quito = true;
            // One point is removed per pass and the scan restarts. A point counts as aligned when
            // its turn, measured by the cross product, is tiny relative to the span between its
            // neighbours. The loop never drops below three points.
            while (quito && r.Count > 3)
            {
                quito = false;
                for (int i = 0; i < r.Count; i++)
                {
                    var a = r[(i - 1 + r.Count) % r.Count];
                    var m = r[i];
                    var d = r[(i + 1) % r.Count];
                    if ((m - a).CrossProduct(d - m).GetLength()
                        < 1e-6 * Math.Max(1e-6, (d - a).GetLength())) { r.RemoveAt(i); quito = true; break; }
                }
            }
            return r;
        }

        // Corta las mallas con un plano algo por encima de la mitad de su largo
        // (X en viga, Z en pilar) y cose los segmentos en bucles cerrados.
        internal static List<List<XYZ>> Corte(List<MallaDto> mallas, bool viga)
        {
            // Vertices are flat x, y, z triples; stepping by 3 from offset 0 (X, beam) or 2 (Z,
            // column) scans the length axis.
            int iz = viga ? 0 : 2;
            double zmin = double.MaxValue, zmax = double.MinValue;
            foreach (var m in mallas) for (int i = iz; i < m.Vertices.Count; i += 3)
                {
                    zmin = Math.Min(zmin, m.Vertices[i]);
                    zmax = Math.Max(zmax, m.Vertices[i]);
                }
            // An empty or flat mesh along that axis yields no loops, which Construir reports as a
            // failed section.
            if (zmax <= zmin) return new List<List<XYZ>>();

            // Example: with zmin = 0 and zmax = 10, the plane sits at 5 + 0.137 = 5.137.
            double corte = (zmin + zmax) / 2 + (zmax - zmin) * 0.0137;
            // The two remaining axes become section X and Y: Y and Z for a beam, X and Y for a
            // column.
            int ia = viga ? 1 : 0, io = viga ? 2 : 1;

            var segs = new List<(XYZ, XYZ)>();
            foreach (var m in mallas)
            {
                for (int t = 0; t + 2 < m.Triangles.Count; t += 3)
                {
                    var v = new[] { m.Triangles[t], m.Triangles[t + 1], m.Triangles[t + 2] }
                        .Select(k => new[] { m.Vertices[3 * k], m.Vertices[3 * k + 1], m.Vertices[3 * k + 2] }).ToArray();
                    var pts = new List<XYZ>();
                    for (int e = 0; e < 3; e++)
                    {
                        var p = v[e]; var q = v[(e + 1) % 3];
                        double dp = p[iz] - corte, dq = q[iz] - corte;
                        // Only edges whose ends lie strictly on opposite sides count; a vertex
                        // exactly on the plane contributes nothing.
                        if (dp * dq >= 0) continue;
                        // Linear interpolation along the edge: dp = 2 and dq = −1 give t2 = 2/3,
                        // two thirds of the way from p to q.
                        double t2 = dp / (dp - dq);
                        pts.Add(new XYZ(p[ia] + t2 * (q[ia] - p[ia]), p[io] + t2 * (q[io] - p[io]), 0));
                    }
                    // A crossing triangle yields exactly two points; near-zero segments are
                    // discarded.
                    if (pts.Count == 2 && pts[0].DistanceTo(pts[1]) > 1e-7) segs.Add((pts[0], pts[1]));
                }
            }

            // Cosido de segmentos en bucles.
            var bucles = new List<List<XYZ>>();
            var restantes = new List<(XYZ, XYZ)>(segs);
            while (restantes.Count > 0)
            {
                // A chain grows from the tail by taking any remaining segment with an end within
                // 1e-5 of it, in either orientation. It is closed when the next point meets the
                // start. Open chains and loops of fewer than three points are dropped, and their
                // segments are consumed.
                var bucle = new List<XYZ> { restantes[0].Item1, restantes[0].Item2 };
                restantes.RemoveAt(0);
                bool avance = true, cerrado = false;
                while (avance)
                {
                    avance = false;
                    var o = bucle[bucle.Count - 1];
                    for (int i = 0; i < restantes.Count; i++)
                    {
                        XYZ n = restantes[i].Item1.DistanceTo(o) < 1e-5 ? restantes[i].Item2
                              : restantes[i].Item2.DistanceTo(o) < 1e-5 ? restantes[i].Item1 : null;
                        if (n == null) continue;
                        restantes.RemoveAt(i);
                        if (n.DistanceTo(bucle[0]) < 1e-5) { avance = false; cerrado = true; break; }
                        bucle.Add(n); avance = true; break;
                    }
                }
                if (cerrado && bucle.Count >= 3) bucles.Add(bucle);
            }
            return bucles;
        }

        /// <summary>
        /// Length tolerance shared by Perfil, Circulo, Rectangulo and Simplificar's callers.
        /// </summary>
        private const double TOL = 1e-4;
    }
}
