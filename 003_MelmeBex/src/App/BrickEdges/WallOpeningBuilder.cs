/*
 * Turns the pocket rectangles of one wall into a temporary void family and cuts the wall with it.
 * The constructor converts the pockets from metres to feet and groups them into courses by bottom
 * height. It widens pocket ends that touch the given solids along the wall axis, and stores the
 * boxes relative to an origin on the wall's location line at the alturaBanco height.
 * CreateFamilySymbol must run with no transaction open in the project, and it builds, saves, loads
 * and discards the family. InsertOpening needs an open transaction because it works inside a
 * SubTransaction, and IsOpeningCut rechecks its result later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using MelmeBex.Models.SmartBrick;
using Annotations;
using Addin.BrickPlacement;
using Diagnostics2;

namespace App.BrickEdges;

/// <summary>
/// Crea una familia de huecos SmartBrick y con ella corta un muro.
///
/// Generacion de la familia:
///  * NewFamilyDocument a partir de la plantilla de modelo generico.
///  * Category = GenericModel explicita.
///  * Siempre vertical = 1.
///  * Se borran las formas genericas que trae la plantilla.
///  * Geometria con FreeFormElement marcados como vacio.
///
/// Corte: la familia se coloca en el muro con NewFamilyInstance, se gira al eje
/// del muro y se corta con InstanceVoidCutUtils.AddInstanceVoidCut.
///
/// La familia solo se escribe en un directorio temporal y el archivo se borra
/// despues de cargarla.
/// </summary>
public sealed class WallOpeningBuilder
{
    public const string Prefijo = "CJ_SmartBrick_Huecos";
    private const double F2M = 0.3048;
    // Holgura perimetral: un cm, en pies de Revit.
    private const double Holgura = 0.03280839895013123;
    private const double Roce = 0.006561679790026246;           // 2 mm en pies

    /// <summary>
    /// Stays empty until a step fails, then holds the message of that failure.
    /// </summary>
    public string Error { get; private set; } = "";
    /// <summary>
    /// Set only after a cut has been verified and committed, so IsOpeningCut returns false before
    /// that.
    /// </summary>
    public ElementId? Instancia { get; private set; }

    private readonly Wall _muro;
    private readonly XYZ _origen;       // origen de la familia, en pies Revit
    private readonly double _angulo;    // giro de la X de la familia
    private readonly double _mitad;     // 1/2 espesor del muro +1 cm
    /// <summary>
    /// One list per course; each tuple is start and end along the axis and bottom and top above the
    /// origin, all in feet.
    /// </summary>
    private readonly List<List<(double, double, double, double)>> _hiladas = new();
    /// <summary>
    /// Static, so the template path is looked up once and reused by every builder; a failed lookup
    /// leaves it null and the next call tries again.
    /// </summary>
    private static string? _plantilla;

    public WallOpeningBuilder(Wall muro, List<Solid> bolsas,
        WallAxis eje, IEnumerable<(double P0, double P1, double Z0, double Z1)> bolsillos,
        double alturaBanco, double alturaVano)
    {
        _muro = muro;

        // The axis is flattened to plan so that a sloped direction cannot tilt the rotation or the
        // cross direction.
        XYZ u = new XYZ(eje.Direction.X, eje.Direction.Y, 0).Normalize();
        // u turned 90 degrees counter-clockwise in plan, pointing across the wall.
        XYZ vert = new XYZ(-u.Y, u.X, 0);
        XYZ pref = BrickWallBuilder.ToRevitXYZ(eje.Start);
        double anchura = 0;
        // Signed offset across the wall from the axis start to the start of the wall's location
        // line; it stays 0 when the wall has no location curve.
        if (muro.Location is LocationCurve lc && lc.Curve != null)
            anchura = (lc.Curve.GetEndPoint(0) - pref).DotProduct(vert);
        double zm = alturaBanco / F2M;
        double zt = alturaVano / F2M;
        // Moving only along vert keeps positions measured along u the same for the axis start and
        // this origin, so pocket positions and the positions found by icu share one reference.
        _origen = new XYZ(pref.X + vert.X * anchura, pref.Y + vert.Y * anchura,
                          zm);
        _angulo = System.Math.Atan2(u.Y, u.X);
        _mitad = muro.Width / 2 + Holgura;

        // Una hilada por cota inferior de los bolsillos.
        foreach (var g in bolsillos.GroupBy(b => System.Math.Round(b.Z0, 3)).OrderBy(g => g.Key))
        {
            var hilera = g.OrderBy(b => b.P0).ToList();
            // Mid-height of the course, from its lowest bottom and highest top; for 1.00 m and
            // 1.20 m it gives 1.10 m, about 3.609 ft, the height at which icu probes the solids.
            double pm = hilera.Min(b => b.Z0) + hilera.Max(b => b.Z1);
            pm = pm / 2 / F2M;
            // The probe covers the span of the course, from the smallest P0 to the largest P1, and
            // icu adds 3 ft at each end.
            var caras = icu(bolsas, _origen, u, pm, hilera.Min(b => b.P0) / F2M,
                                       hilera.Max(b => b.P1) / F2M);
            var cAbajo = caras.Item1;
            var cArriba = caras.Item2;
            var tronos = new List<(double, double, double, double)>();
            foreach (var b in hilera)
            {
                double p0 = b.P0 / F2M;
                double p1 = b.P1 / F2M;
                // A start lying up to 1 cm before a solid's start, or at most 2 mm past it, moves
                // to 1 cm before it; with a solid starting at 10.0 ft and p0 = 10.003 ft, p0
                // becomes about 9.967 ft.
                foreach (double c in cAbajo) if (p0 > c - Holgura && p0 <= c + Roce) p0 = c - Holgura;
                // The mirror rule for ends: an end near a solid's end moves to 1 cm beyond it.
                foreach (double c in cArriba) if (p1 < c + Holgura && p1 >= c - Roce) p1 = c + Holgura;
                // A bottom at or within 2 mm above the alturaBanco height extends 1 cm below the
                // family origin; any other bottom keeps its height above that origin.
                double a0 = b.Z0 / F2M <= zm + Roce ? -Holgura : b.Z0 / F2M - zm;
                // A top reaching the alturaVano height, or within 2 mm of it, is set 1 cm above
                // that height, measured from the origin.
                double a1 = b.Z1 / F2M >= zt - Roce ? zt - zm + Holgura : b.Z1 / F2M - zm;
                tronos.Add((p0, p1, a0, a1));
            }
            _hiladas.Add(tronos);
        }
    }

    #region hbd

    public FamilySymbol? CreateFamilySymbol(Document document)
    {
        // With no pockets there are no courses, so no empty family is built.
        if (_hiladas.Count == 0) { Error = "No hay bolsillos que cortar en este muro."; return null; }
        // The family must be built and loaded while the project has no open transaction, so the
        // method stops instead of starting one.
        if (document.IsModifiable) { Error = "Ya hay una transaccion abierta en el documento activo."; return null; }

        if (_plantilla == null)
        {
            _plantilla = VoidFamilyFactory.FindTemplatePath(document.Application, out string err);
            if (_plantilla == null) { Error = err; return null; }
        }

        // The wall id is the base name; GetUniqueFamilyName adds a suffix when a family with that
        // name is already loaded.
        string nombreBase = GetUniqueFamilyName(document, "" + _muro.Id.ElementIdToLong());
        // The path is computed before the try block so that the finally block can always delete
        // the file.
        string ruta = GetTempFamilyPath(nombreBase);
        Document? fdoc = null;
        try
        {
            fdoc = document.Application.NewFamilyDocument(_plantilla);
            using (var t = new Transaction(fdoc, "SmartBrick - generacion de la familia"))
            {
                t.Start();
                var cat = fdoc.Settings.Categories.get_Item(BuiltInCategory.OST_GenericModel);
                if (cat != null) fdoc.OwnerFamily.FamilyCategory = cat;

                // ---- Siempre vertical ----
                var fav = ((Element)fdoc.OwnerFamily).get_Parameter(BuiltInParameter.FAMILY_ALWAYS_VERTICAL);
                // Set returns false when the value is not accepted, so a read-only or missing
                // parameter and a refused write all roll back and end with an error.
                if (fav == null || fav.IsReadOnly || !fav.Set(1))
                {
                    t.RollBack();
                    Error = "No se pudo marcar la familia como siempre vertical (se pelearia con el muro).";
                    return null;
                }

                // ---- Sin las formas genericas que trae la plantilla ----
                var mps = new FilteredElementCollector(fdoc).OfClass(typeof(GenericForm)).ToElementIds();
                var quitar = mps.ToList();
                if (quitar.Count > 0) fdoc.Delete(quitar);

                BuildGeometry(fdoc);

                t.Commit();
            }

            // Overwriting replaces a leftover file of the same name in the temp folder.
            fdoc.SaveAs(ruta, new SaveAsOptions { OverwriteExistingFile = true });

            // Only the first type of the loaded family is used.
            var fam = fdoc.LoadFamily(document);
            var typeId = fam?.GetFamilySymbolIds().FirstOrDefault();
            if (typeId == null || document.GetElement(typeId) is not FamilySymbol sym)
            {
                Error = "La familia se cargo pero no se encontro su tipo.";
                return null;
            }
            return sym;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            return null;
        }
        finally
        {
            // Runs on every path, including early returns from inside the transaction block: the
            // family document is closed unsaved and the temp file is removed, and a failure to
            // close is logged so it does not replace the result.
            try { fdoc?.Close(saveModified: false); }
            catch (Exception ex) { ErrorLogger.LogException("boltnut@publicar", "cerrar el documento de familia", ex); }
            DeleteTempFile(ruta);
        }
    }

    /// <summary>
    /// Coloca la familia en el muro, la gira a su eje y despues corta el muro.
    /// El corte solo se acepta si existe y reduce el area del muro.
    /// </summary>
    public bool InsertOpening(Document document, FamilySymbol symbol)
    {
        // A SubTransaction can only start inside a transaction that the caller already has open;
        // every failure rolls it back, so a rejected opening leaves no instance behind.
        using var st = new SubTransaction(document);
        st.Start();
        try
        {
            // A symbol that is not active cannot be placed, so it is activated and the document
            // regenerated first.
            if (!symbol.IsActive) { symbol.Activate(); document.Regenerate(); }

            var nivel = document.GetElement(_muro.LevelId) as Level;
            var fi = nivel != null
                ? document.Create.NewFamilyInstance(_origen, symbol, nivel, StructuralType.NonStructural)
                : document.Create.NewFamilyInstance(_origen, symbol, StructuralType.NonStructural);
            document.Regenerate();

            // Verificacion: la instancia debe quedar en el origen calculado.
            if (fi.Location is LocationPoint lp && (_origen - lp.Point).GetLength() > 1e-9)
                ElementTransformUtils.MoveElement(document, fi.Id, _origen - lp.Point);

            // Alinear el eje X de la familia con el eje del tramo.
            if (System.Math.Abs(_angulo) > 1e-9)
                ElementTransformUtils.RotateElement(document, fi.Id,
                    Line.CreateBound(_origen, _origen + XYZ.BasisZ), _angulo);
            document.Regenerate();

            // The wall's computed area is read before and after the cut, with a regeneration in
            // between so the second reading includes the cut.
            double volAntes = GetWallArea(_muro);
            InstanceVoidCutUtils.AddInstanceVoidCut(document, _muro, fi);
            document.Regenerate();
            double dif = volAntes - GetWallArea(_muro);

            // Both tests must pass: Revit records the cut, and the area drops by more than 1e-9; a
            // missing area parameter reads as 0 on both sides and fails the second test.
            bool ok = InstanceVoidCutUtils.InstanceVoidCutExists(_muro, fi) && dif > 1e-9;
            if (!ok)
            {
                st.RollBack();
                Error = "La instancia no esta cortando (geometria negativa o sin pertenencia).";
                return false;
            }

            // The area removed is handed to WallOpeningStorage under the wall and the new
            // instance.
            WallOpeningStorage.SaveCutArea(_muro, fi.Id, dif);
            st.Commit();
            Instancia = fi.Id;
            return true;
        }
        catch (Exception ex)
        {
            if (st.HasStarted()) st.RollBack();
            Error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Indica si la instancia creada sigue cortando este muro.
    /// </summary>
    public bool IsOpeningCut(Document document)
    {
        if (Instancia == null) return false;
        // Returns false if the instance has since been deleted or is no longer a family instance.
        return document.GetElement(Instancia) is FamilyInstance fi
            && InstanceVoidCutUtils.InstanceVoidCutExists(_muro, fi);
    }

    /// <summary>
    /// Una <see cref="FreeFormElement"/> por hilada: las cajas de la hilada se unen
    /// en un solo solido; si la union falla, lo acumulado se persiste y se empieza
    /// un solido nuevo.
    /// </summary>
    private void BuildGeometry(Document fdoc)
    {
        foreach (var tronos in _hiladas)
        {
            Solid? acc = null;
            foreach (var (p0, p1, a0, a1) in tronos)
            {
                var caja = CreateBox(p0, p1, a0, a1);
                if (acc == null) { acc = caja; continue; }
                // The union changes acc in place; if it throws, acc is stored as its own void and
                // the current box starts a new solid, so one course can yield several elements.
                try { BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(acc, caja, BooleanOperationsType.Union); }
                catch { AddVoid(fdoc, acc); acc = caja; }
            }
            if (acc != null) AddVoid(fdoc, acc);
        }
    }

    /// <summary>
    /// Caja de un bolsillo en las coordenadas de la familia: X a lo largo del muro,
    /// Y a traves del espesor, Z en altura.
    /// </summary>
    private Solid CreateBox(double x0, double x1, double z0, double z1)
    {
        // The rectangle lies in the plane Y = -_mitad, and extruding it by 2 * _mitad along +Y
        // centres the box across the wall; with a 0.8 ft wall it spans about -0.433 to +0.433 ft.
        var lp = new CurveLoop();
        XYZ[] p = {
            new XYZ(x0, -_mitad, z0), new XYZ(x1, -_mitad, z0),
            new XYZ(x1, -_mitad, z1), new XYZ(x0, -_mitad, z1),
        };
        for (int i = 0; i < 4; i++) lp.Append(Line.CreateBound(p[i], p[(i + 1) % 4]));
        return GeometryCreationUtilities.CreateExtrusionGeometry(
            new List<CurveLoop> { lp }, XYZ.BasisY, 2 * _mitad);   // ya en +Y: sin trasladar
    }

    /// <summary>
    /// Materializa un solido como geometria de vacio de la familia.
    /// </summary>
    private static void AddVoid(Document fdoc, Solid solido)
    {
        var ff = FreeFormElement.Create(fdoc, solido);
        // Setting ELEMENT_IS_CUTTING to 1 turns the form into a void; when the parameter is absent
        // the solid stays as it is.
        ff.get_Parameter(BuiltInParameter.ELEMENT_IS_CUTTING)?.Set(1);
    }

    /// <summary>
    /// Posiciones, a lo largo del eje, donde los solidos dados cortan una recta
    /// trazada a la cota indicada. Se devuelven el inicio y el fin de cada tramo.
    /// </summary>
    private static (List<double> Abajo, List<double> Arriba) icu(List<Solid> solidos,
        XYZ origen, XYZ vert, double cota, double profMin, double profMax)
    {
        var abajo = new List<double>();
        var arriba = new List<double>();
        // La recta se alarga 3 pies por cada lado del tramo.
        var eje = new XYZ(origen.X, origen.Y, cota);
        Line rayo;
        // The line runs along the direction passed as vert; if Revit rejects it as too short, both
        // lists come back empty and no pocket end is moved.
        try { rayo = Line.CreateBound(eje + vert * (profMin - 3), eje + vert * (profMax + 3)); }
        catch { return (abajo, arriba); }
        foreach (var s in solidos)
        {
            try
            {
                var inter = s.IntersectWithCurve(rayo, new SolidCurveIntersectionOptions());
                for (int i = 0; i < inter.SegmentCount; i++)
                {
                    var seg = inter.GetCurveSegment(i);
                    // Segment ends are projected onto the direction from the probe base, which
                    // gives positions on the same scale as the pocket P0 and P1 values.
                    double q0 = (seg.GetEndPoint(0) - eje).DotProduct(vert);
                    double q1 = (seg.GetEndPoint(1) - eje).DotProduct(vert);
                    abajo.Add(System.Math.Min(q0, q1));
                    arriba.Add(System.Math.Max(q0, q1));
                }
            }
            catch (Exception ex) { ErrorLogger.LogException("boltnut@publicar", "interseccion del solido con el eje", ex); }
        }
        return (abajo, arriba);
    }

    #endregion

    /// <summary>
    /// Reads the computed host area, or 0 when the parameter is missing.
    /// </summary>
    private static double GetWallArea(Wall w) => w.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED)?.AsDouble() ?? 0;

    private static string GetUniqueFamilyName(Document document, string baseName)
    {
        var usados = new HashSet<string>(
            new FilteredElementCollector(document).OfClass(typeof(Family)).Select(e => e.Name),
            StringComparer.OrdinalIgnoreCase);
        string n = baseName;
        int i = 2;
        while (usados.Contains(n)) n = baseName + "_" + i++;
        return n;
    }

    /// <summary>
    /// The file goes into the system temp folder as the family name plus ".rfa".
    /// </summary>
    private static string GetTempFamilyPath(string baseName) =>
        System.IO.Path.Combine(System.IO.Path.GetTempPath(), baseName + ".rfa");

    private static void DeleteTempFile(string ruta)
    {
        // A failed delete is only logged, so it never changes the result of CreateFamilySymbol.
        try { if (System.IO.File.Exists(ruta)) System.IO.File.Delete(ruta); }
        catch (Exception ex) { ErrorLogger.LogException("boltnut@publicar", "borrar el archivo temporal", ex); }
    }

}
